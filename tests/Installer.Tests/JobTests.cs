/*
 * Runs the built Installer.exe as a child process through Stand and checks its exit codes, the
 * files it leaves and the log it writes for each command-line mode: --check-runtime,
 * --verify-local, --install-local, and the --xpilot/--wait-for-exit update window. Each test
 * builds its own scratch folders and payload zip, so no test depends on another's files. Where a
 * test needs a running client, a process named xPilot is started. A local HTTP listener serves
 * stubs/downloads to the update-window test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class JobTests
{
    [Fact]
    public void CheckRuntimeFindsTheRuntimeOrExits2()
    {
        // With the default ProgramW6432, which points at stubs/runtime, the check must exit 0;
        // with an empty scratch folder as ProgramW6432 it finds no runtime and must exit 2.
        Assert.Equal(0, Stand.Run("--check-runtime"));
        Assert.Equal(2, Stand.Exit(Stand.Start(new[] { "--check-runtime" }, Stand.Scratch())));
    }

    [Fact]
    public void VerifyLocalAcceptsOnlyTheManifestsPayload()
    {
        string zip = Stand.Payload();
        Assert.Equal(0, Stand.Run("--verify-local", zip));
        byte[] bytes = File.ReadAllBytes(zip);
        // Flipping the lowest bit of the middle byte changes the zip's content but keeps its
        // length, so a size check alone would still pass it and the second run must exit 1.
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(zip, bytes);
        Assert.Equal(1, Stand.Run("--verify-local", zip));
    }

    [Fact]
    public void InstallLocalInstallsThePluginAndBacksUpTheOldOne()
    {
        string root = Stand.Scratch();
        string client = Stand.Client(Path.Combine(root, "Application"));
        string zip = Stand.Payload();
        // The install is given root, whose exe lives in root/Application, so the plugin must land
        // in root/Plugins and client-path.txt must hold the exe's full path.
        Assert.Equal(0, Stand.Run("--install-local", zip, root));

        string plugin = Path.Combine(root, "Plugins", "XpilotMobileCompanion");
        Assert.True(File.Exists(Path.Combine(plugin, "XpilotMobileCompanion.dll")));
        Assert.True(File.Exists(Path.Combine(plugin, "Bridge", "XpilotMobileBridge.exe")));
        Assert.Equal("0.1.4", File.ReadAllText(Path.Combine(plugin, "mobile-version.txt")));
        Assert.Equal(client, File.ReadAllText(Path.Combine(plugin, "Bridge", "client-path.txt")));
        foreach (string facade in RuntimeCheck.Facades)
            Assert.True(File.Exists(Path.Combine(plugin, facade + ".dll")));
        // The client must also become a remembered candidate; Stand points XDG_DATA_HOME at a
        // scratch folder, so this record stays out of the user's own data folder.
        Assert.Contains(client, Installation.Candidates());

        // A second install, now given the exe itself, must replace the plugin and move the
        // previous one into exactly one root/MobileBackups/previous-* folder.
        Assert.Equal(0, Stand.Run("--install-local", zip, client));
        string[] backups = Directory.GetDirectories(Path.Combine(root, "MobileBackups"), "previous-*");
        Assert.True(File.Exists(Path.Combine(Assert.Single(backups), "mobile-version.txt")));
    }

    /// <summary>
    /// Each reason sets up one condition the install must refuse with exit 1, logging the given
    /// message and leaving no plugin dll in the plugin folder.
    /// </summary>
    [Theory]
    [InlineData("version", "4.0.0-beta.9")]
    [InlineData("newer", "已安装更新版本")]
    [InlineData("duplicate", "另一份")]
    [InlineData("running", "等待整个 xPilot")]
    public void InstallLocalRefusesAndLogsWhy(string reason, string message)
    {
        string root = Stand.Scratch();
        string client = Stand.Client(root);
        string zip = Stand.Payload();
        string plugins = Path.Combine(root, "Plugins");
        // The plugin folder exists in every case; for "newer" it gets a version file of 0.2.0,
        // above the payload's 0.1.4.
        Directory.CreateDirectory(Path.Combine(plugins, "XpilotMobileCompanion"));
        // For "version" the client exe is replaced by Installer.exe, so the product version read
        // is another assembly's and the log must name 4.0.0-beta.9.
        if (reason == "version") File.Copy(Path.Combine(Stand.Bin, "Installer.exe"), client, true);
        if (reason == "newer")
            File.WriteAllText(Path.Combine(plugins, "XpilotMobileCompanion", "mobile-version.txt"), "0.2.0");
        // For "duplicate" the payload's plugin dll is extracted under another name straight into
        // Plugins, giving a second copy of that assembly outside its folder.
        if (reason == "duplicate")
            using (ZipArchive archive = ZipFile.OpenRead(zip))
                archive.GetEntry("XpilotMobileCompanion.dll").ExtractToFile(Path.Combine(plugins, "Old.dll"));
        string log = Path.Combine(Path.GetTempPath(), "xpilot-mobile-installer-test.log");
        // Deleting the log first means any message found afterwards comes from this run.
        File.Delete(log);
        // Only the "running" case starts a process named xPilot, and finally kills it even when
        // the assertion fails.
        Process running = reason == "running" ? Stand.RunningXPilot() : null;
        try { Assert.Equal(1, Stand.Run("--install-local", zip, client)); }
        finally { if (running != null) running.Kill(); }
        Assert.Contains(message, File.ReadAllText(log));
        Assert.False(File.Exists(Path.Combine(plugins, "XpilotMobileCompanion", "XpilotMobileCompanion.dll")));
    }

    [Fact]
    public void UpdateWindowDownloadsWaitsForXPilotAndInstalls()
    {
        // Binding port 0 lets the system choose a free port; the probe is stopped at once so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        int served = 0;
        var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        // Serves each request from stubs/downloads by file name alone, counting files served and
        // answering 404 for unknown names; once the listener stops, the exception that ends the
        // loop is swallowed and the background thread ends.
        new Thread(delegate()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = server.GetContext();
                    string file = Path.Combine(Stand.Root, "stubs", "downloads",
                        Path.GetFileName(context.Request.Url.AbsolutePath));
                    if (File.Exists(file))
                    {
                        byte[] body = File.ReadAllBytes(file);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        Interlocked.Increment(ref served);
                    }
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();

        string root = Stand.Scratch();
        string client = Stand.Client(root);
        string version = Path.Combine(root, "Plugins", "XpilotMobileCompanion", "mobile-version.txt");
        Process running = Stand.RunningXPilot();
        // XPILOT_MOBILE_DOWNLOADS points the window at this listener, and --wait-for-exit makes it
        // wait while xPilot runs.
        Process window = Stand.Start(new[] { "--xpilot", client, "--wait-for-exit" }, downloads: url);
        try
        {
            // Polls up to 600 × 100 ms = 60 s for both downloaded parts; 2 s later the version
            // file must still be missing, since xPilot is still running.
            for (int i = 0; i < 600 && served < 2; i++) Thread.Sleep(100);
            Assert.Equal(2, served);
            Thread.Sleep(2000);
            Assert.False(File.Exists(version));
            // Only after the client is killed may the install finish and write 0.1.4, again within
            // 60 s.
            running.Kill();
            for (int i = 0; i < 600 && !File.Exists(version); i++) Thread.Sleep(100);
            Assert.Equal("0.1.4", File.ReadAllText(version));
        }
        finally
        {
            // Cleanup runs whether or not the asserts pass, so no xPilot process, window or
            // listener outlives the test.
            if (!running.HasExited) running.Kill();
            if (!window.HasExited) window.Kill();
            server.Stop();
        }
    }

    [Fact]
    public void BadArgumentsExit2()
    {
        // An unknown switch, and --wait-for-exit without --xpilot, must both exit 2.
        Assert.Equal(2, Stand.Run("--bogus"));
        Assert.Equal(2, Stand.Run("--wait-for-exit"));
    }
}
