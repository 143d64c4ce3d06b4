/*
 * Updates the launcher's own files from the server's launcher.json manifest and reports status
 * through the given callback. Files under the application folder whose size or SHA-256 differ are
 * downloaded first and then swapped in. After the swap a new copy of the running executable is
 * started, and true means that restart was issued.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DraveVio;

internal static class LauncherUpdate
{
    public static async Task<bool> TryApplyAsync(Action<string> report, CancellationToken cancellationToken)
    {
        try
        {
            report("Checking the launcher for updates...");
            var manifest = await PatchEngine.ReadManifestAsync("launcher.json", cancellationToken);
            var changed = new List<(PatchFile File, string Local)>();
            foreach (var file in manifest.Files)
            {
                var local = SafePaths.Resolve(AppContext.BaseDirectory, file.Path);
                if (!await PatchEngine.MatchesAsync(local, file, cancellationToken)) changed.Add((file, local));
            }
            if (changed.Count == 0) return false;

            report("Updating the launcher...");
            // Every download completes before any rename, so a failed or mismatched download
            // throws into the catch before any installed file is touched.
            foreach (var (file, local) in changed)
                await PatchEngine.DownloadAsync(file, local + ".new", _ => { }, cancellationToken);
            // Windows lets a running exe be renamed, not overwritten.
            foreach (var (_, local) in changed)
            {
                // Overwriting replaces a .old left by an earlier update; a file that is new to the
                // manifest skips this step.
                if (File.Exists(local)) File.Move(local, local + ".old", true);
                File.Move(local + ".new", local);
            }
            Process.Start(Environment.ProcessPath!);
            return true;
        }
        catch (Exception e)
        {
            report($"Launcher update failed: {e.Message}");
            return false;
        }
    }
}
