/*
 * Locates an x64 .NET 10 desktop runtime and an xPilot client, then installs a plugin folder into
 * that client with guarded directory swaps. RuntimeCheck.Find or FindAt yields a RuntimeLocation
 * whose Core folder supplies the facade DLLs that CopyFacades copies. Installation resolves any
 * user input to xPilot.exe through Executable, and every path helper derives from it. Installs go
 * through Commit. Commit relies on CheckPath, CheckTree and RequireUnlocked, and signals a
 * retryable wait with PendingUpdateException. WaitForRelease loops on that exception until files
 * are free.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

/// <summary>
/// Holds the dotnet root plus the chosen shared Core and Desktop version folders; FindAt only
/// builds one after every check passes.
/// </summary>
public sealed class RuntimeLocation
{
	public RuntimeLocation(string root, string core, string desktop)
	{
		Root = root;
		Core = core;
		Desktop = desktop;
	}

	public string Root, Core, Desktop;
}

public static class RuntimeCheck
{
	public const string DownloadUrl = "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/10.0.13/windowsdesktop-runtime-10.0.13-win-x64.exe";
	/// <summary>
	/// FindAt requires each of these names as a DLL in the Core folder, and CopyFacades copies
	/// exactly this set.
	/// </summary>
	public static readonly string[] Facades = { "System.Reflection.Emit", "System.Threading.Thread", "System.Threading.ThreadPool", "System.Reflection.Emit.Lightweight", "System.Reflection.Emit.ILGeneration", "System.Reflection.Primitives" };

	// RegistryView.Registry64 is required; WOW64 redirection otherwise hides 64-bit entries.
	public static RuntimeLocation Find()
	{
		string installed = null;
		try
		{
			using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
			using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64"))
				if (key != null) installed = key.GetValue("InstallLocation") as string;
		}
		catch { }
		// Program Files is tried only when the registry value is absent or empty; a registry
		// location that fails FindAt yields null without a fallback.
		if (!string.IsNullOrEmpty(installed)) return FindAt(installed);
		// ProgramW6432 names the 64-bit Program Files even from a 32-bit process; the special
		// folder is the fallback when it is unset.
		string root = Environment.GetEnvironmentVariable("ProgramW6432");
		if (string.IsNullOrEmpty(root)) root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
		return FindAt(Path.Combine(root, "dotnet"));
	}

	/// <summary>
	/// Returns true only for a PE image whose machine field is AMD64; unreadable or truncated files
	/// return false.
	/// </summary>
	public static bool IsX64(string file)
	{
		try
		{
			using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
			{
				if (reader.ReadUInt16() != 0x5a4d) return false; // MZ
				// 0x3c is the PE header offset field of the DOS header.
				reader.BaseStream.Position = 0x3c;
				int peOffset = reader.ReadInt32();
				// Keeps the 4-byte signature and 2-byte machine field inside the file before
				// seeking there.
				if (peOffset < 64 || peOffset > reader.BaseStream.Length - 6) return false;
				reader.BaseStream.Position = peOffset;
				return reader.ReadUInt32() == 0x00004550 && reader.ReadUInt16() == 0x8664; // PE64/AMD64
			}
		}
		catch { return false; }
	}

	/// <summary>
	/// Picks the highest 10.0.x folder under shared/framework that contains the marker file, or
	/// null if none qualifies.
	/// </summary>
	static string Latest(string root, string framework, string marker)
	{
		string shared = Path.Combine(root, "shared", framework);
		string found = null;
		Version best = null;
		if (!Directory.Exists(shared)) return null;
		foreach (string dir in Directory.GetDirectories(shared))
		{
			string name = Path.GetFileName(dir);
			Version version;
			if (Version.TryParse(name, out version) && version.Major == 10 && version.Minor == 0
				&& version.Build >= 0 && version.Revision < 0 && File.Exists(Path.Combine(dir, marker)) && (best == null || version > best))
			{
				best = version;
				found = dir;
			}
		}
		return found;
	}

	/// <summary>
	/// Any exception, including a malformed root, returns null, so callers see only found or not
	/// found.
	/// </summary>
	public static RuntimeLocation FindAt(string root)
	{
		try
		{
			root = Path.GetFullPath(root);
			if (!IsX64(Path.Combine(root, "dotnet.exe"))) return null;
			string core = Latest(root, "Microsoft.NETCore.App", "System.Private.CoreLib.dll");
			string desktop = Latest(root, "Microsoft.WindowsDesktop.App", "System.Windows.Forms.dll");
			if (core == null || desktop == null || !IsX64(Path.Combine(core, "coreclr.dll"))) return null;
			foreach (string facade in Facades)
				if (!File.Exists(Path.Combine(core, facade + ".dll"))) return null;
			// Avoid restoring an old host if Desktop was added without Core in a user's side-by-side runtime.
			if (new Version(Path.GetFileName(core)) < new Version(Path.GetFileName(desktop))) return null;
			return new RuntimeLocation(root, core, desktop);
		}
		catch { return null; }
	}

	public static void CopyFacades(RuntimeLocation runtime, string destination)
	{
		// A null runtime means no qualifying install was found, and the message asks the user to
		// install the desktop runtime.
		if (runtime == null) throw new InvalidOperationException("请先安装 Microsoft .NET 10 Desktop Runtime（Windows x64），再重试。");
		foreach (string facade in Facades)
			File.Copy(Path.Combine(runtime.Core, facade + ".dll"), Path.Combine(destination, facade + ".dll"), true);
	}
}

/// <summary>
/// Marks a wait condition rather than a failure: WaitForRelease reports its message and retries,
/// while other exceptions end the wait.
/// </summary>
public sealed class PendingUpdateException : IOException
{
	public PendingUpdateException(string message) : base(message) { }
}

public static class Installation
{
	public const string Version = "0.1.4";
	public const string ExpectedClientVersion = "4.0.0-beta.9+aa059bedb71d95834cfddbffaf306401940740d4";

	public static string StateDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "xpilot-mobile"); } }

	/// <summary>
	/// Accepts a folder or a file. For a folder, Application\xPilot.exe is preferred over
	/// xPilot.exe at its top. The result must be named xPilot.exe and must exist.
	/// </summary>
	public static string Executable(string input)
	{
		if (string.IsNullOrWhiteSpace(input)) throw new InvalidOperationException("请选择 xPilot.exe 或 xPilot 安装文件夹。");
		string start = Path.GetFullPath(input.Trim().Trim('"'));
		if (Directory.Exists(start))
		{
			string nested = Path.Combine(start, "Application", "xPilot.exe");
			start = File.Exists(nested) ? nested : Path.Combine(start, "xPilot.exe");
		}
		if (!string.Equals(Path.GetFileName(start), "xPilot.exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(start))
			throw new InvalidOperationException("所选位置没有 xPilot.exe。可选择安装根目录、Application 目录或 xPilot.exe。");
		return start;
	}

	/// <summary>
	/// For C:\X\Application\xPilot.exe this returns C:\X; otherwise it returns the executable's own
	/// folder.
	/// </summary>
	public static string ClientRoot(string executable)
	{
		string application = Path.GetDirectoryName(Executable(executable)) ?? "";
		if (!string.Equals(Path.GetFileName(application), "Application", StringComparison.OrdinalIgnoreCase)) return application;
		return Path.GetDirectoryName(application) ?? application;
	}

	public static string PluginDirectory(string executable) { return Path.Combine(ClientRoot(executable), "Plugins", "XpilotMobileCompanion"); }
	public static string BridgeExecutable(string executable) { return Path.Combine(PluginDirectory(executable), "Bridge", "XpilotMobileBridge.exe"); }

	public static void ValidateClient(string executable)
	{
		string version = FileVersionInfo.GetVersionInfo(Executable(executable)).ProductVersion;
		if (version != ExpectedClientVersion) throw new InvalidOperationException("所选客户端不是已验证的 xPilot 4.0.0-beta.9，请选择正确版本。");
	}

	/// <summary>
	/// Gathers xPilot.exe paths from the remembered path, running processes, uninstall entries in
	/// both hives and views, and the per-user default folder. Duplicates are dropped ignoring case,
	/// and any source that fails is skipped.
	/// </summary>
	public static string[] Candidates()
	{
		List<string> results = new List<string>();
		Action<string> add = delegate(string input)
		{
			if (string.IsNullOrWhiteSpace(input)) return;
			try
			{
				string exe = Executable(input);
				if (!results.Exists(delegate(string x) { return string.Equals(x, exe, StringComparison.OrdinalIgnoreCase); })) results.Add(exe);
			}
			catch { }
		};
		try { add(File.ReadAllText(Path.Combine(StateDirectory, "installation-path.txt"))); }
		catch { }
		foreach (Process process in Process.GetProcessesByName("xPilot"))
			using (process) try { ProcessModule module = process.MainModule; if (module != null) add(module.FileName); } catch { }
		foreach (RegistryHive hive in new RegistryHive[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
			foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
				try
				{
					using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
					using (RegistryKey uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
					{
						if (uninstall == null) continue;
						foreach (string name in uninstall.GetSubKeyNames())
							using (RegistryKey key = uninstall.OpenSubKey(name))
							{
								if (key == null || (Convert.ToString(key.GetValue("DisplayName")) ?? "").IndexOf("xPilot", StringComparison.OrdinalIgnoreCase) < 0) continue;
								add(Convert.ToString(key.GetValue("InstallLocation")) ?? "");
								string icon = Convert.ToString(key.GetValue("DisplayIcon")) ?? "";
								// A quoted DisplayIcon such as "C:\X\xPilot.exe",0 yields the text
								// between the quotes.
								if (icon.StartsWith("\""))
								{
									int end = icon.IndexOf('"', 1);
									if (end > 1) add(icon.Substring(1, end - 1));
								}
								else if (icon.Length > 0)
								{
									// An unquoted value such as C:\X\xPilot.exe,0 drops the icon
									// index after the last comma.
									int comma = icon.LastIndexOf(',');
									add(comma < 0 ? icon : icon.Substring(0, comma));
								}
							}
					}
				}
				catch { }
		add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "org.vatsim.xpilot"));
		return results.ToArray();
	}

	/// <summary>
	/// Each Process object is disposed; any single match makes the result true.
	/// </summary>
	public static bool IsBusy()
	{
		bool busy = false;
		foreach (string name in new string[] { "xPilot", "XpilotMobileBridge" })
			foreach (Process process in Process.GetProcessesByName(name))
				using (process) busy = true;
		return busy;
	}

	/// <summary>
	/// Looks where plugins sit: top-level DLLs and Plugins\Name\Name.dll. It reads only assembly
	/// metadata, so any other XpilotMobileCompanion assembly besides the expected path throws.
	/// Non-.NET DLLs are skipped.
	/// </summary>
	public static void RequireNoDuplicatePlugins(string executable)
	{
		string plugins = Path.Combine(ClientRoot(executable), "Plugins");
		string expected = Path.Combine(PluginDirectory(executable), "XpilotMobileCompanion.dll");
		CheckPath(plugins);
		if (!Directory.Exists(plugins)) return;
		List<string> candidates = new List<string>(Directory.GetFiles(plugins, "*.dll", SearchOption.TopDirectoryOnly));
		foreach (string directory in Directory.GetDirectories(plugins))
		{
			string candidate = Path.Combine(directory, Path.GetFileName(directory) + ".dll");
			if (File.Exists(candidate)) candidates.Add(candidate);
		}
		foreach (string candidate in candidates)
		{
			if (string.Equals(Path.GetFullPath(candidate), expected, StringComparison.OrdinalIgnoreCase)) continue;
			string name;
			try { name = AssemblyName.GetAssemblyName(candidate).Name ?? ""; }
			catch (BadImageFormatException) { continue; }
			catch (FileLoadException) { continue; }
			if (name == "XpilotMobileCompanion") throw new IOException("发现另一份会被 xPilot 加载的 Mobile 插件，请先移出 Plugins：" + candidate);
		}
	}

	public static void RequireStopped()
	{
		if (IsBusy()) throw new PendingUpdateException("等待整个 xPilot 和 Mobile 退出；更新已保留，将在退出后自动安装。");
	}

	/// <summary>
	/// Walks from the path up to the drive root; missing ancestors are skipped, so a path not yet
	/// created can still pass.
	/// </summary>
	public static void CheckPath(string path)
	{
		for (DirectoryInfo cursor = new DirectoryInfo(Path.GetFullPath(path)); cursor != null; cursor = cursor.Parent)
			if (cursor.Exists && (cursor.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("安装目录不能包含目录链接：" + cursor.FullName);
	}

	public static void CheckTree(string directory)
	{
		CheckPath(directory);
		if (!Directory.Exists(directory)) return;
		foreach (string entry in Directory.GetFileSystemEntries(directory))
		{
			// Attributes describe the entry itself, and the reparse check runs before recursion,
			// so links are never descended.
			FileAttributes attributes = File.GetAttributes(entry);
			if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("插件目录不能包含文件或目录链接。");
			if ((attributes & FileAttributes.Directory) != 0) CheckTree(entry);
		}
	}

	public static void RequireUnlocked(string directory)
	{
		CheckTree(directory);
		if (!Directory.Exists(directory)) return;
		foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
		{
			// Opening with FileShare.None fails if any other handle is open, which detects files
			// still in use.
			try { using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None)) { } }
			catch (IOException error)
			{
				// A sharing or lock violation, Win32 codes 32 and 33, becomes a retryable wait;
				// other IO errors propagate.
				if (IsSharingViolation(error)) throw new PendingUpdateException("等待文件释放：" + Path.GetFileName(file) + "；释放后将自动更新。");
				throw;
			}
		}
	}

	public static bool IsSharingViolation(IOException error)
	{
		// IOException.HResult is Win32 + 0x80070000 on Windows; mask to the real code.
		return ((error.HResult & 0xffff) == 32 || (error.HResult & 0xffff) == 33);
	}

	public static async Task WaitForRelease(string directory, Action<string> status, CancellationToken cancel, Func<bool> busy)
	{
		while (true)
		{
			cancel.ThrowIfCancellationRequested();
			try
			{
				if (busy()) throw new PendingUpdateException("等待整个 xPilot 和 Mobile 退出；更新已保留，将在退出后自动安装。");
				RequireUnlocked(directory);
				return;
			}
			catch (PendingUpdateException error) { status(error.Message); }
			// Polls once a second; cancellation aborts the delay as well as the next pass.
			await Task.Delay(1000, cancel);
		}
	}

	/// <summary>
	/// Swaps staging into target and returns the backup path, or an empty string when no previous
	/// target existed.
	/// </summary>
	public static string Commit(string staging, string target, string backup, Action requireStopped)
	{
		CheckTree(staging);
		CheckTree(target);
		CheckPath(backup);
		// Checking stopped and unlocked before any move keeps a running client from holding
		// half-replaced files.
		requireStopped();
		RequireUnlocked(target);
		bool moved = false;
		try
		{
			if (Directory.Exists(target))
			{
				Directory.Move(target, backup);
				moved = true;
			}
			try
			{
				// Rechecked after the first move, because the client could start between the two
				// moves.
				requireStopped();
				Directory.Move(staging, target);
			}
			catch
			{
				// Puts the old folder back when the new one did not land, so a failed swap leaves
				// the original install in place.
				if (moved && !Directory.Exists(target)) Directory.Move(backup, target);
				throw;
			}
		}
		catch (IOException error)
		{
			// Sharing violations from either move become retryable waits; the catch also sees the
			// rethrow from the inner block.
			if (IsSharingViolation(error)) throw new PendingUpdateException("等待插件文件释放，随后自动继续更新。");
			throw;
		}
		return moved ? backup : string.Empty;
	}

	/// <summary>
	/// Stores the normalized executable path that Candidates reads back first on later runs.
	/// </summary>
	public static void Remember(string executable) { Directory.CreateDirectory(StateDirectory); File.WriteAllText(Path.Combine(StateDirectory, "installation-path.txt"), Executable(executable)); }
}
