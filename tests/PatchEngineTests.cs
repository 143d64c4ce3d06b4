/*
 * Tests PatchEngine.PatchAsync end to end against a TestServer, pointing the static
 * Zen2Settings.GameDirectory at a fresh temp folder each time. The first test serves the patch
 * folder copied beside the test binaries and starts from one matching file, one stale file and one
 * missing nested file. The second checks that a hash mismatch, a path outside the game folder and
 * an unknown schema each throw InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DraveVio.Tests;

public sealed class PatchEngineTests
{
    /// <summary>
    /// Records every progress report in order so that the last one can be inspected.
    /// </summary>
    private sealed class Reports : List<PatchProgress>, IProgress<PatchProgress>
    {
        public void Report(PatchProgress value) => Add(value);
    }

    [Fact]
    public async Task PatchAsync_BringsTheGameFolderUpToDate()
    {
        var served = Path.Combine(AppContext.BaseDirectory, "patch");
        using var server = new TestServer(served);
        Zen2Settings.GameDirectory = Directory.CreateTempSubdirectory().FullName;
        // An exact copy matches its manifest entry, so it must not be downloaded.
        File.Copy(Path.Combine(served, "config.exe"), Path.Combine(Zen2Settings.GameDirectory, "config.exe"));
        File.WriteAllText(Path.Combine(Zen2Settings.GameDirectory, "Dranenex Ver.26.1.exe"), "old client");
        var reports = new Reports();

        await new PatchEngine().PatchAsync(reports, CancellationToken.None);

        foreach (var file in new[] { "Dranenex Ver.26.1.exe", "config.exe", "data/Dranenex Data.txt" })
            Assert.Equal(File.ReadAllText(Path.Combine(served, file)), File.ReadAllText(Path.Combine(Zen2Settings.GameDirectory, file)));
        Assert.DoesNotContain("config.exe", server.Requested);
        Assert.Contains("data/Dranenex Data.txt", server.Requested);
        Assert.Equal(100, reports[^1].Full);
    }

    [Fact]
    public async Task PatchAsync_RefusesWhatTheManifestDoesNotVouchFor()
    {
        using var server = new TestServer(Directory.CreateTempSubdirectory().FullName);
        Zen2Settings.GameDirectory = Directory.CreateTempSubdirectory().FullName;
        var local = Path.Combine(Zen2Settings.GameDirectory, "client.dat");

        // A served file whose hash does not match: refused, the old file stays.
        server.Publish("manifest.json", "client.dat", "new");
        // Overwrites the published bytes after their hash went into the manifest. Both strings are
        // three bytes long, so only the hash check catches the change.
        File.WriteAllText(Path.Combine(server.Folder, "client.dat"), "bad");
        File.WriteAllText(local, "old");
        await Assert.ThrowsAsync<InvalidDataException>(() => new PatchEngine().PatchAsync(new Reports(), CancellationToken.None));
        Assert.Equal("old", File.ReadAllText(local));
        // DownloadAsync deleted the rejected .part file.
        Assert.False(File.Exists(local + ".part"));

        // A path out of the game folder: refused, nothing written outside.
        File.WriteAllText(Path.Combine(server.Folder, "manifest.json"),
            """{"schema":1,"files":[{"path":"../outside.txt","size":3,"sha256":"00"}]}""");
        // SafePaths rejects the entry before anything is checked or downloaded.
        await Assert.ThrowsAsync<InvalidDataException>(() => new PatchEngine().PatchAsync(new Reports(), CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(Zen2Settings.GameDirectory, "..", "outside.txt")));

        // A manifest of another schema: refused.
        File.WriteAllText(Path.Combine(server.Folder, "manifest.json"), """{"schema":2,"files":[]}""");
        await Assert.ThrowsAsync<InvalidDataException>(() => new PatchEngine().PatchAsync(new Reports(), CancellationToken.None));
    }
}
