using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Installs start a process named xPilot or wait on one: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Stand
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Root = FindRoot(Bin);
    public static readonly string Runtime = Path.Combine(Root, "stubs", "runtime");

    static Stand()
    {
        // The remembered client path goes here, for this process and the installers it starts.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Scratch());
    }

    static string FindRoot(string dir)
    {
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }

    public static string Scratch()
    {
        // A fresh folder on each call keeps tests from sharing files.
        string dir = Path.Combine(Path.GetTempPath(), "xpilot-mobile-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Client(string dir)
    {
        Directory.CreateDirectory(dir);
        string exe = Path.Combine(dir, "xPilot.exe");
        // File.Copy throws if xPilot.exe already exists there, so each folder gets one client.
        File.Copy(Path.Combine(Bin, "xPilot.exe"), exe);
        return exe;
    }

    // The stand-in payload's parts, joined as the window's download joins them.
    public static string Payload()
    {
        string zip = Path.Combine(Scratch(), "payload.zip");
        using (var output = File.Create(zip))
            foreach (string part in Directory.GetFiles(Path.Combine(Root, "stubs", "downloads")).OrderBy(p => p))
                using (var input = File.OpenRead(part)) input.CopyTo(output);
        return zip;
    }

    public static Process Start(string[] args, string runtime = null, string downloads = null)
    {
        var info = new ProcessStartInfo(Path.Combine(Bin, "Installer.exe"),
            string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        info.EnvironmentVariables["ProgramW6432"] = runtime ?? Runtime;
        if (downloads != null) info.EnvironmentVariables["XPILOT_MOBILE_DOWNLOADS"] = downloads;
        return Process.Start(info);
    }

    public static int Run(params string[] args)
    {
        return Exit(Start(args));
    }

    public static int Exit(Process started)
    {
        using (Process process = started)
        {
            // A hung installer fails the test after 60 s instead of blocking the run.
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    // Under Mono a managed xPilot.exe is listed as mono: a native program named xPilot stands in for a running client.
    public static Process RunningXPilot()
    {
        string file = Path.Combine(Scratch(), "xPilot");
        // A copy of sleep running as xPilot lasts 120 s unless it is killed.
        File.Copy("/bin/sleep", file);
        return Process.Start(file, "120");
    }

    public static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(from)) CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
    }
}
