/*
 * Calls the installer's rules directly, without a child process. RuntimeCheck.FindAt runs on
 * copies of the runtime tree from stubs/runtime. Other tests cover the path forms
 * Installation.Executable accepts, Commit's rollback, CheckPath's refusal of symbolic links, and
 * WaitForRelease's polling and cancellation. Each test works in fresh scratch folders, so every
 * tree it alters is its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class RuleTests
{
    /// <summary>
    /// Path of one Microsoft.NETCore.App version folder under a dotnet root.
    /// </summary>
    static string Core(string root, string version)
    {
        return Path.Combine(root, "shared", "Microsoft.NETCore.App", version);
    }

    /// <summary>
    /// Copies the runtime tree from stubs/runtime into a new scratch folder so a test may add,
    /// alter or delete files in it.
    /// </summary>
    static string StandInRuntime()
    {
        string root = Path.Combine(Stand.Scratch(), "dotnet");
        Stand.CopyTree(Path.Combine(Stand.Runtime, "dotnet"), root);
        return root;
    }

    [Fact]
    public void FindAtChoosesTheLatest10_0Runtime()
    {
        string root = StandInRuntime();
        Stand.CopyTree(Core(root, "10.0.13"), Core(root, "10.0.20"));
        Stand.CopyTree(Core(root, "10.0.13"), Core(root, "11.0.1"));
        Stand.CopyTree(Core(root, "10.0.13"), Core(root, "10.0.21.1"));
        Assert.Equal(Core(root, "10.0.20"), RuntimeCheck.FindAt(root).Core);
    }

    [Theory]
    [InlineData("x86")]
    [InlineData("facade")]
    [InlineData("desktop newer than core")]
    public void FindAtRefusesAnUnusableRuntime(string fault)
    {
        string root = StandInRuntime();
        // The unaltered copy must be found, so a null at the end comes from the single fault
        // added.
        Assert.NotNull(RuntimeCheck.FindAt(root));
        if (fault == "x86")
        {
            // For the x86 case, two bytes of the copied dotnet.exe are overwritten, and FindAt
            // must then refuse the runtime.
            byte[] dotnet = File.ReadAllBytes(Path.Combine(root, "dotnet.exe"));
            dotnet[68] = 0x4c;
            dotnet[69] = 0x01;
            File.WriteAllBytes(Path.Combine(root, "dotnet.exe"), dotnet);
        }
        // Removes the third name in Facades from the core folder.
        if (fault == "facade") File.Delete(Path.Combine(Core(root, "10.0.13"), RuntimeCheck.Facades[2] + ".dll"));
        if (fault == "desktop newer than core")
        {
            string desktop = Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App");
            // A WindowsDesktop.App 10.0.14 beside a core of only 10.0.13 must make FindAt refuse.
            Stand.CopyTree(Path.Combine(desktop, "10.0.13"), Path.Combine(desktop, "10.0.14"));
        }
        Assert.Null(RuntimeCheck.FindAt(root));
    }

    [Fact]
    public void ExecutableAcceptsTheClientsForms()
    {
        string root = Stand.Scratch();
        string client = Stand.Client(Path.Combine(root, "Application"));
        // The client root, its Application folder, the exe, and the exe quoted with spaces around
        // it must all resolve to the same exe; ClientRoot maps the exe back to root, one level
        // above Application; an empty folder must throw.
        foreach (string input in new[] { root, Path.GetDirectoryName(client), client, " \"" + client + "\" " })
            Assert.Equal(client, Installation.Executable(input));
        Assert.Equal(root, Installation.ClientRoot(client));
        Assert.Throws<InvalidOperationException>(delegate { Installation.Executable(Stand.Scratch()); });
    }

    [Fact]
    public void CommitPutsTheOldPluginBackWhenTheMoveFails()
    {
        string dir = Stand.Scratch();
        string staging = Path.Combine(dir, "staging"), target = Path.Combine(dir, "target");
        Directory.CreateDirectory(staging);
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "mobile-version.txt"), "0.1.3");
        int checks = 0;
        Assert.Throws<PendingUpdateException>(delegate
        {
            // The check passed to Commit throws on its second call, during the move; Commit must
            // then restore target with its 0.1.3 file, leave no backup folder and keep staging.
            Installation.Commit(staging, target, Path.Combine(dir, "backup"), delegate
            {
                if (++checks == 2) throw new PendingUpdateException("xPilot started");
            });
        });
        Assert.Equal("0.1.3", File.ReadAllText(Path.Combine(target, "mobile-version.txt")));
        Assert.False(Directory.Exists(Path.Combine(dir, "backup")));
        Assert.True(Directory.Exists(staging));
    }

    [Fact]
    public void CheckPathRefusesALinkedFolder()
    {
        string dir = Stand.Scratch();
        string link = Path.Combine(dir, "link");
        // Runs ln to make a symbolic link to another scratch folder; a Plugins path through a real
        // folder passes CheckPath, while one through the link must throw IOException.
        Process.Start("ln", "-s \"" + Stand.Scratch() + "\" \"" + link + "\"").WaitForExit();
        Installation.CheckPath(Path.Combine(dir, "Plugins"));
        Assert.Throws<IOException>(delegate { Installation.CheckPath(Path.Combine(link, "Plugins")); });
    }

    [Fact]
    public async Task WaitForReleaseWaitsWhileBusyAndStopsOnCancel()
    {
        string plugin = Stand.Scratch();
        var shown = new List<string>();
        int polls = 0;
        // The poll reports busy twice, then free; the test expects one message per busy poll, two
        // in all.
        await Installation.WaitForRelease(plugin, shown.Add, CancellationToken.None, delegate { return ++polls < 3; });
        Assert.Equal(2, shown.Count);

        // With a poll that always reports busy, only the token's cancellation after 1.5 s can end
        // the wait, and it must surface as OperationCanceledException or a subclass.
        using (var cancel = new CancellationTokenSource(1500))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(delegate
            {
                return Installation.WaitForRelease(plugin, shown.Add, cancel.Token, delegate { return true; });
            });
    }
}
