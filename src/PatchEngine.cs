/*
 * Brings the game folder in line with the server's manifest.json. Each listed file is resolved
 * inside the game directory and kept if its size and SHA-256 already match. Otherwise it is
 * downloaded to a .part file, verified and moved over the old one. ReadManifestAsync, MatchesAsync
 * and DownloadAsync are shared with the launcher update, and all requests go through one static
 * HttpClient against Zen2Settings.PatchServer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DraveVio;

internal sealed class PatchEngine
{
    private static readonly HttpClient Http = new();

    public async Task PatchAsync(IProgress<PatchProgress> progress, CancellationToken cancellationToken)
    {
        var manifest = await ReadManifestAsync("manifest.json", cancellationToken);
        var done = 0;
        foreach (var file in manifest.Files)
        {
            // Overall percent counts finished files: with three files it reads 0, 33 and 66, and
            // the final report gives 100. An empty list never reaches this division.
            var full = done * 100 / manifest.Files.Count;
            var local = SafePaths.Resolve(Zen2Settings.GameDirectory, file.Path);
            progress.Report(new PatchProgress(full, 0, "Checking", file.Path));
            if (!await MatchesAsync(local, file, cancellationToken))
            {
                await DownloadAsync(file, local + ".part", percent => progress.Report(new PatchProgress(full, percent, "Downloading", file.Path)), cancellationToken);
                // The old file is replaced only after the download has passed verification.
                File.Move(local + ".part", local, true);
            }
            done++;
        }
        progress.Report(new PatchProgress(100, 100, "Done", ""));
    }

    internal static async Task<Manifest> ReadManifestAsync(string name, CancellationToken cancellationToken)
    {
        var manifest = await Http.GetFromJsonAsync<Manifest>(Zen2Settings.PatchServer + name, cancellationToken);
        // A body of JSON null also fails here, because null?.Schema is not 1.
        if (manifest?.Schema != 1) throw new InvalidDataException($"Unsupported {name} schema.");
        return manifest;
    }

    internal static async Task<bool> MatchesAsync(string path, PatchFile file, CancellationToken cancellationToken)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString yields upper case, so the manifest's hash may be written in either
        // case.
        return Convert.ToHexString(hash).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    // Downloads the manifest's file to target and verifies it; a file that does not match is deleted.
    internal static async Task DownloadAsync(PatchFile file, string target, Action<int> reportPercent, CancellationToken cancellationToken)
    {
        var address = Zen2Settings.PatchServer + string.Join('/', file.Path.Split('/').Select(Uri.EscapeDataString));
        using (var response = await Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var output = File.Create(target);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                // For an 81920-byte file, 40960 bytes received reports 50.
                reportPercent((int)(received * 100 / file.Size));
            }
        }
        // Runs after the using block, so the output stream is closed and the hash reads the whole
        // written file.
        if (!await MatchesAsync(target, file, cancellationToken))
        {
            File.Delete(target);
            throw new InvalidDataException($"Downloaded file does not match the manifest: {file.Path}");
        }
    }
}
