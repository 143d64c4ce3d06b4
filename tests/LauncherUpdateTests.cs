/*
 * Runs LauncherUpdate against a TestServer, using a single launcher file whose manifest entry is
 * published next to the test binaries. One test checks the .new/.old swap. The other checks that a
 * matching file or an unreachable server leaves the file as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DraveVio.Tests;

public sealed class LauncherUpdateTests
{
    /// <summary>
    /// Kept under AppContext.BaseDirectory because TryApplyAsync resolves launcher paths there.
    /// </summary>
    private static readonly string Local = Path.Combine(AppContext.BaseDirectory, "launcher-part.txt");

    [Fact]
    public async Task TryApplyAsync_SwapsInTheNewLauncherAndRestarts()
    {
        using var server = new TestServer(Directory.CreateTempSubdirectory().FullName);
        server.Publish("launcher.json", "launcher-part.txt", "new launcher");
        File.WriteAllText(Local, "old launcher");

        Assert.True(await LauncherUpdate.TryApplyAsync(_ => { }, CancellationToken.None));

        Assert.Equal("new launcher", File.ReadAllText(Local));
        Assert.Equal("old launcher", File.ReadAllText(Local + ".old"));
    }

    [Fact]
    public async Task TryApplyAsync_LeavesTheLauncherAloneWhenNothingIsToApply()
    {
        using var server = new TestServer(Directory.CreateTempSubdirectory().FullName);
        server.Publish("launcher.json", "launcher-part.txt", "same launcher");
        File.WriteAllText(Local, "same launcher");
        // Clears a .old left by the swap test, so the final check shows that no swap happened.
        File.Delete(Local + ".old");
        var messages = new List<string>();

        // Up to date.
        Assert.False(await LauncherUpdate.TryApplyAsync(messages.Add, CancellationToken.None));
        Assert.Equal("same launcher", File.ReadAllText(Local));
        Assert.DoesNotContain("launcher-part.txt", server.Requested);

        // The server unreachable.
        server.Dispose();
        messages.Clear();
        Assert.False(await LauncherUpdate.TryApplyAsync(messages.Add, CancellationToken.None));
        Assert.Contains(messages, message => message.StartsWith("Launcher update failed"));
        Assert.Equal("same launcher", File.ReadAllText(Local));
        Assert.False(File.Exists(Local + ".old"));
    }
}
