/*
 * Installs a plugin payload into a client's plugin folder, either scripted through command-line
 * modes or through a Windows Forms setup window. Main first loads an embedded manifest whose first
 * line is the SHA-256 of the full archive and whose later lines list downloadable parts. The
 * window downloads those parts, joins them into one zip and checks it with VerifyArchive, then
 * waits until the client releases its plugin folder before calling Install. Install checks the
 * client and version, extracts into a staging folder and hands it to Installation.Commit. Named
 * mutexes keyed by the client root stop two installers from writing the same client at once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Installer
{
    /// <summary>
    /// The part file name is appended directly, so any override must end with a path separator, as
    /// the default does.
    /// </summary>
    static readonly string BaseUrl = Environment.GetEnvironmentVariable("XPILOT_MOBILE_DOWNLOADS") ??
        "https://companion-downloads.example/downloads/";
    /// <summary>
    /// Index 0 holds the expected lowercase hex hash of the joined zip; every later row is
    /// "name|hash|size". RemoveEmptyEntries drops blank lines, so a trailing newline adds no row.
    /// </summary>
    static string[] manifest;

    [STAThread]
    static int Main(string[] args)
    {
        // Loaded before any argument is looked at, because the verify, install and download paths
        // all read manifest.
        using (var reader = new StreamReader(
            Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.txt")))
            manifest = reader.ReadToEnd().Split(
                new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // Exit code 2 means no suitable runtime was found and 0 means one was.
        if (args.Length == 1 && args[0] == "--check-runtime")
            return RuntimeCheck.Find() == null ? 2 : 0;
        // Any failure, from a hash mismatch to an unreadable zip, becomes exit code 1.
        if (args.Length == 2 && args[0] == "--verify-local")
        {
            try
            {
                VerifyArchive(args[1]);
                return 0;
            }
            catch { return 1; }
        }
        // Runs the full install without a window; on failure the exception text overwrites one
        // fixed log file in the temp folder.
        if (args.Length == 3 && args[0] == "--install-local")
        {
            try { Install(args[1], args[2]); return 0; }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "xpilot-mobile-installer-test.log"),
                    ex.ToString());
                return 1;
            }
        }
        // Reached only when no scripted mode matched its exact argument count.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        string input = null;
        bool wait = false;
        // A lone "--xpilot" with no value falls through to the final branch, like any unknown
        // token, and exits with 2; "--xpilot C:\x --wait-for-exit" sets both input and wait.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--xpilot" && i + 1 < args.Length) input = args[++i];
            else if (args[i] == "--wait-for-exit") wait = true;
            else return 2;
        }
        // Wait mode starts Run as soon as the form is shown, so it needs an explicit client path.
        if (wait && string.IsNullOrWhiteSpace(input)) return 2;
        Application.Run(new SetupForm(input, wait));
        return 0;
    }

    /// <summary>
    /// Gives 64 lowercase hex characters without dashes, the same form as the manifest, because
    /// comparisons are ordinal string equality.
    /// </summary>
    static string Hash(string path)
    {
        using (var stream = File.OpenRead(path))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Checks the whole-file hash first, then requires the listed entries, then rejects any entry
    /// name containing "..", a colon, or a leading slash or backslash, so extraction into staging
    /// cannot leave that folder.
    /// </summary>
    static void VerifyArchive(string zip)
    {
        if (Hash(zip) != manifest[0])
            throw new InvalidDataException("安装包校验失败，请重新下载。");
        using (var archive = ZipFile.OpenRead(zip))
        {
            // GetEntry needs an exact stored name, so nested entries must use forward slashes as
            // written here.
            if (archive.GetEntry("XpilotMobileCompanion.dll") == null ||
                archive.GetEntry("Bridge/XpilotMobileBridge.exe") == null ||
                archive.GetEntry("Bridge/XpilotMobileBridge.runtimeconfig.json") == null ||
                archive.GetEntry("Bridge/XpilotMobileBridge.dll") == null ||
                archive.GetEntry("RuntimeCheck.cs") == null ||
                archive.GetEntry("Installation.cs") == null)
                throw new InvalidDataException("安装包不完整。");
            foreach (var entry in archive.Entries)
            {
                if (entry.FullName.Contains("..") || entry.FullName.StartsWith("/") ||
                    entry.FullName.Contains(":") || entry.FullName.StartsWith("\\"))
                    throw new InvalidDataException("安装包路径无效。");
            }
        }
    }

    /// <summary>
    /// Client checks and VerifyArchive all run before any folder is created. The archive is
    /// verified again here because the --install-local mode enters directly, without the window's
    /// download step.
    /// </summary>
    static void Install(string zip, string input)
    {
        string executable = Installation.Executable(input);
        Installation.ValidateClient(executable);
        Installation.RequireStopped();
        Installation.RequireNoDuplicatePlugins(executable);
        VerifyArchive(zip);
        RuntimeLocation runtime = RuntimeCheck.Find();
        if (runtime == null)
            throw new InvalidOperationException("请先安装 .NET 10 Desktop Runtime（Windows x64），再重新运行安装器。");

        string root = Installation.ClientRoot(executable);
        string plugins = Path.Combine(root, "Plugins");
        string final = Installation.PluginDirectory(executable);
        Installation.CheckPath(root);
        Directory.CreateDirectory(plugins);
        Installation.CheckTree(final);
        string backupRoot = Path.Combine(root, "MobileBackups");
        Installation.CheckPath(backupRoot);
        Directory.CreateDirectory(backupRoot);
        // One GUID serves both folder names, so the staging and backup folders of a single run
        // share a suffix.
        string stem = Guid.NewGuid().ToString("N");
        string staging = Path.Combine(backupRoot, "install-" + stem);
        string backup = Path.Combine(backupRoot, "previous-" + stem);

        // Refuses downgrades only: with 1.3 installed and Installation.Version at 1.2 it throws.
        // An equal version, a missing file or unparsable text lets the install go ahead.
        string versionPath = Path.Combine(final, "mobile-version.txt");
        Version existing;
        if (File.Exists(versionPath) &&
            Version.TryParse(File.ReadAllText(versionPath).Trim(), out existing) &&
            existing > new Version(Installation.Version))
            throw new InvalidOperationException("已安装更新版本，请下载最新版安装器。");

        // Lowercasing the root makes paths that differ only in case contend for the same mutex.
        // The hash keeps backslashes out of the part after the Local\ prefix.
        string mutexName = @"Local\xpilot-mobile-install-" + HashText(root.ToLowerInvariant());
        using (Mutex gate = new Mutex(false, mutexName))
        {
        bool acquired = false;
        try
        {
            // A zero timeout means a busy installer fails at once instead of blocking. An
            // abandoned mutex still grants ownership to the caller, so it counts as acquired.
            try { acquired = gate.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired)
                throw new IOException("另一个 xPilot Mobile 安装器正在写入，请稍后重试。");
            // staging has a fresh GUID name and does not exist yet; extraction creates it.
            ZipFile.ExtractToDirectory(zip, staging);
            RuntimeCheck.CopyFacades(runtime, staging);
            // Written into staging so that the committed folder holds the version file that later
            // runs read through versionPath.
            File.WriteAllText(Path.Combine(staging, "mobile-version.txt"), Installation.Version);
            // The Bridge subfolder exists here because VerifyArchive required entries under
            // Bridge/.
            File.WriteAllText(Path.Combine(staging, "Bridge", "client-path.txt"), executable);
            Installation.Commit(staging, final, backup, Installation.RequireStopped);
            // A failure to remember the client path is ignored, so the install still counts as a
            // success.
            try { Installation.Remember(executable); } catch { }
        }
        finally
        {
            // Whether the block above finished or threw, any staging folder still present is
            // removed.
            if (Directory.Exists(staging))
            {
                Installation.CheckTree(staging);
                Directory.Delete(staging, true);
            }
            // Releasing a mutex the thread does not own throws, so release happens only after a
            // successful acquire.
            if (acquired) gate.ReleaseMutex();
        }
        }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of text into lowercase hex; used only to build mutex names.
    /// </summary>
    static string HashText(string text)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text)))
                .Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Creates a Start menu Programs shortcut to the bridge executable through the late-bound
    /// WScript.Shell COM object. Every failure is swallowed, so the shortcut is optional, and the
    /// finally block releases whichever COM objects were created.
    /// </summary>
    static void CreateShortcut(string executable)
    {
        object shell = null;
        object shortcut = null;
        try
        {
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            shell = Activator.CreateInstance(shellType);
            string bridge = Installation.BridgeExecutable(executable);
            string link = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                "xPilot Mobile.lnk");
            // No interop types are referenced, so the method and each property are reached by name
            // through InvokeMember.
            shortcut = shellType.InvokeMember(
                "CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
            Type shortcutType = shortcut.GetType();
            shortcutType.InvokeMember(
                "TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { bridge });
            shortcutType.InvokeMember(
                "WorkingDirectory", BindingFlags.SetProperty, null, shortcut,
                new object[] { Path.GetDirectoryName(bridge) });
            shortcutType.InvokeMember(
                "Description", BindingFlags.SetProperty, null, shortcut,
                new object[] { "xPilot Mobile 配对二维码" });
            shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, new object[0]);
        }
        catch { }
        finally
        {
            if (shortcut != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(shortcut);
            if (shell != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
        }
    }

    /// <summary>
    /// running is true while Run owns the window, isWaiting while it waits for the client to exit,
    /// and complete after a successful install; together they drive the button and closing
    /// behaviour.
    /// </summary>
    sealed class SetupForm : Form
    {
        readonly Label label;
        readonly ProgressBar progress;
        readonly Button button;
        readonly Button pairing;
        readonly Button runtimeDownload;
        readonly Button browse;
        readonly Button cancel;
        readonly ComboBox location;
        /// <summary>
        /// Created only after the download succeeds; it is cancelled by the cancel button or by
        /// closing, then disposed and set to null in Run's finally.
        /// </summary>
        CancellationTokenSource waiting;
        string executable;
        bool complete, running, isWaiting;

        public SetupForm(string input, bool wait)
        {
            Text = "xPilot Mobile " + Installation.Version + " 安装 / 更新";
            ClientSize = new System.Drawing.Size(650, 360);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new System.Drawing.Font("Microsoft YaHei UI", 10F);
            var lbl = new Label { Text = "xPilot.exe 路径（也可输入安装文件夹）", AutoSize = true,
                Left = 22, Top = 20 };
            location = new ComboBox { Left = 22, Top = 49, Width = 492, Height = 32,
                DropDownStyle = ComboBoxStyle.DropDown };
            foreach (string candidate in Installation.Candidates())
                location.Items.Add(candidate);
            // The command-line path wins; otherwise the first candidate is used, otherwise the box
            // stays empty.
            location.Text = !string.IsNullOrWhiteSpace(input)
                ? input
                : (location.Items.Count > 0 ? Convert.ToString(location.Items[0]) : "");
            browse = new Button { Text = "浏览…", Left = 526, Top = 46, Width = 102, Height = 34 };
            browse.Click += delegate
            {
                using (OpenFileDialog dlg = new OpenFileDialog
                {
                    Title = "选择 xPilot.exe", Filter = "xPilot 客户端 (xPilot.exe)|xPilot.exe",
                    CheckFileExists = true
                })
                {
                    if (dlg.ShowDialog() == DialogResult.OK) location.Text = dlg.FileName;
                }
            };
            label = new Label { Left = 22, Top = 99, Width = 606, Height = 118 };
            label.Text = wait
                ? "更新将下载并校验组件，然后等待 xPilot 和 Mobile 正常退出。"
                : "确认路径后点击安装。若 xPilot 正在运行，会先下载并等待，退出后自动安装。";
            progress = new ProgressBar { Left = 22, Top = 228, Width = 606, Height = 20 };
            button = new Button { Text = "安装", Left = 492, Top = 294, Width = 136, Height = 38 };
            // After success the same button closes the form instead of starting another run.
            button.Click += async delegate
            {
                if (complete) { Close(); return; }
                await Run();
            };
            pairing = new Button { Text = "启动 xPilot 并显示配对二维码", Left = 22,
                Top = 294, Width = 340, Height = 38, Visible = false };
            pairing.Click += delegate
            {
                // Uses the executable field set by Run; this button is shown only after
                // completion, so the field is set by then.
                Process.Start(new ProcessStartInfo(Installation.BridgeExecutable(executable)) { UseShellExecute = true });
            };
            runtimeDownload = new Button { Text = "下载 .NET 10.0.13 Desktop · x64", Left = 22,
                Top = 294, Width = 340, Height = 38, Visible = false };
            runtimeDownload.Click += delegate
            {
                Process.Start(new ProcessStartInfo(RuntimeCheck.DownloadUrl) { UseShellExecute = true });
            };
            cancel = new Button { Text = "取消等待", Left = 22, Top = 294, Width = 160, Height = 38,
                Visible = false };
            cancel.Click += delegate { if (waiting != null) waiting.Cancel(); };
            Controls.AddRange(new Control[] { lbl, location, browse, label, progress, button,
                pairing, runtimeDownload, cancel });
            if (wait) Shown += async delegate { await Run(); };
            // Closing is refused while Run is active. During the wait phase it also cancels the
            // wait, so the user can close again once Run's finally has cleared running.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (running)
                {
                    if (isWaiting && waiting != null) waiting.Cancel();
                    e.Cancel = true;
                }
            };
        }

        /// <summary>
        /// Called from the download thread, so updates are posted through BeginInvoke. IsDisposed
        /// is checked both before posting and inside the delegate because the form can close in
        /// between. The percentage is clamped to the bar's 0–100 range.
        /// </summary>
        void Status(string text, int percent)
        {
            if (IsDisposed) return;
            BeginInvoke(new Action(delegate
            {
                if (IsDisposed) return;
                label.Text = text;
                progress.Value = Math.Max(0, Math.Min(100, percent));
            }));
        }

        async System.Threading.Tasks.Task Run()
        {
            Action<string> showPending = null;
            // Guards against a second start, for example from the Shown handler together with a
            // click.
            if (running) return;
            string work = null;
            Mutex gate = null;
            bool acquired = false;
            try
            {
                runtimeDownload.Visible = false;
                // Returns before any mutex or work folder exists when the runtime is missing;
                // finally still runs and finds gate null.
                RuntimeLocation runtime = RuntimeCheck.Find();
                if (runtime == null)
                {
                    label.Text = "需要 .NET 10.0.13 Desktop Runtime（Windows x64）。\r\n" +
                        "下方按钮直接下载微软官方安装文件，装好后重新检测。\r\n" +
                        "无需 SDK / x86 / ASP.NET Core；已包含普通 Runtime。";
                    runtimeDownload.Visible = true;
                    button.Text = "重新检测";
                    return;
                }
                executable = Installation.Executable(location.Text);
                Installation.ValidateClient(executable);
                location.Text = executable;
                // The setup prefix differs from Install's install prefix, so this window holds its
                // own mutex for the whole run while Install takes the other one inside it.
                gate = new Mutex(false,
                    @"Local\xpilot-mobile-setup-" + HashText(
                        Installation.ClientRoot(executable).ToLowerInvariant()));
                try { acquired = gate.WaitOne(0); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) throw new IOException("此客户端已有安装 / 更新窗口正在工作，请切换到那个窗口。");
                running = true;
                button.Enabled = location.Enabled = browse.Enabled = false;
                // A unique temp work folder per run; finally deletes it and ignores any error.
                work = Path.Combine(Path.GetTempPath(), "xpilot-mobile-setup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(work);
                string zip = Path.Combine(work, "payload.zip");
                // Download and verification run on the thread pool; progress reaches the UI only
                // through Status.
                await System.Threading.Tasks.Task.Run(delegate
                {
                    Download(zip, work);
                    VerifyArchive(zip);
                });
                waiting = new CancellationTokenSource();
                // Each pass waits for the plugin folder to be released, then tries Install. A
                // PendingUpdateException returns to the waiting state and, after a one-second
                // delay, to another wait; any other exception leaves the loop for the outer
                // handlers.
                while (true)
                {
                    isWaiting = true;
                    cancel.Visible = true;
                    string folder = Installation.PluginDirectory(executable);
                    if (showPending == null) showPending = s =>
                        label.Text = "更新已下载并校验。\r\n" + s + "\r\n" +
                            "完成飞行后正常关闭 xPilot；Mobile 窗口的 × 只是隐藏到托盘。";
                    await Installation.WaitForRelease(folder, showPending, waiting.Token, Installation.IsBusy);
                    // Turns a cancel during the wait into OperationCanceledException even when
                    // WaitForRelease returned normally.
                    waiting.Token.ThrowIfCancellationRequested();
                    isWaiting = false;
                    cancel.Visible = false;
                    label.Text = "正在安装；旧 Mobile 版本将备份…";
                    progress.Value = 90;
                    try
                    {
                        await System.Threading.Tasks.Task.Run(delegate { Install(zip, executable); });
                        break;
                    }
                    catch (PendingUpdateException e)
                    {
                        label.Text = e.Message;
                        isWaiting = true; cancel.Visible = true;
                    }
                    // If cancelled, the delay throws TaskCanceledException, which the
                    // OperationCanceledException handler catches.
                    await System.Threading.Tasks.Task.Delay(1000, waiting.Token);
                }
                CreateShortcut(executable);
                complete = true;
                label.Text = "安装 / 更新完成。\r\n目标：" + Installation.PluginDirectory(executable) +
                    "\r\n点击下方按钮启动 xPilot，Mobile 将显示配对二维码。";
                progress.Value = 100;
                button.Text = "完成";
                pairing.Visible = true;
            }
            catch (OperationCanceledException)
            {
                label.Text = "已取消等待，未安装此次更新。";
                button.Text = "重试";
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps wrapping exceptions so the innermost message is shown.
                label.Text = ex.GetBaseException().Message;
                button.Text = "重试";
            }
            finally
            {
                if (work != null && Directory.Exists(work)) try { Directory.Delete(work, true); } catch { }
                if (acquired) gate.ReleaseMutex();
                if (gate != null) gate.Dispose();
                if (waiting != null) waiting.Dispose();
                // Resets the flags so the button can start a retry; after success the location box
                // and browse button stay disabled.
                waiting = null; running = isWaiting = false;
                cancel.Visible = false; button.Enabled = true;
                location.Enabled = browse.Enabled = !complete;
            }
        }

        /// <summary>
        /// Each part is streamed into its own file, checked against its declared size during and
        /// after the transfer, then checked against its hash and appended to the zip in manifest
        /// order. Progress fills only 85% of the bar; the install step then sets 90.
        /// </summary>
        void Download(string zip, string work)
        {
            long total = 0, current = 0;
            for (int i = 1; i < manifest.Length; i++)
                total += long.Parse(manifest[i].Split('|')[2]);
            // Sets TLS 1.2 for the whole process before any request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (var output = File.Create(zip))
                for (int i = 1; i < manifest.Length; i++)
                {
                    string[] row = manifest[i].Split('|');
                    // The name must match this strict pattern before it is used as both a file
                    // path under work and a URL suffix.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(
                        row[0], @"^xpilot-mobile-[a-f0-9]{64}-part[0-9]+\.bin$"))
                        throw new InvalidDataException("Invalid manifest");
                    string part = Path.Combine(work, row[0]);
                    var request = (HttpWebRequest)WebRequest.Create(BaseUrl + row[0]);
                    request.Timeout = 45000;
                    request.ReadWriteTimeout = 45000;
                    using (var response = request.GetResponse())
                    using (var input = response.GetResponseStream())
                    using (var file = File.Create(part))
                    {
                        byte[] buffer = new byte[65536];
                        int read;
                        long received = 0;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            received += read;
                            // Aborts as soon as more bytes arrive than declared, without writing
                            // the extra data.
                            if (received > long.Parse(row[2]))
                                throw new InvalidDataException("下载大小不匹配。");
                            file.Write(buffer, 0, read);
                            current += read;
                            Status("正在下载并校验 xPilot Mobile…", (int)(current * 85 / total));
                        }
                        // Catches a stream that ended early, which the size check inside the loop
                        // cannot detect.
                        if (received != long.Parse(row[2])) throw new IOException("下载未完成。");
                    }
                    if (Hash(part) != row[1])
                        throw new InvalidDataException("下载校验失败。");
                    // Joining the verified parts rebuilds the zip, whose hash VerifyArchive then
                    // compares with manifest[0].
                    using (var piece = File.OpenRead(part)) piece.CopyTo(output);
                }
        }
    }
}
