/*
 * Gives tests a real HTTP patch server: an HttpListener on a free loopback port serves files from
 * Folder, logs each unescaped request path and answers 404 for missing files. Because it rewrites
 * the static Zen2Settings.PatchServer, the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraveVio.Tests;

// Serves a folder over HTTP on 127.0.0.1 and points Zen2Settings.PatchServer at it.
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Folder { get; }
    public ConcurrentQueue<string> Requested { get; } = new();

    public TestServer(string folder)
    {
        Folder = folder;
        // Port 0 lets the system pick a free port, which is read and then released for
        // HttpListener to take.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        Zen2Settings.PatchServer = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        _listener.Prefixes.Add(Zen2Settings.PatchServer);
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            // Unescaped so that Requested holds paths such as data/Dranenex Data.txt, which is the
            // form the tests compare against.
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
            Requested.Enqueue(path);
            var file = Path.Combine(Folder, path);
            // The 404 makes EnsureSuccessStatusCode in PatchEngine throw.
            if (File.Exists(file)) await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    // Serves content at path, listed with its size and SHA-256 in the manifest of the given name.
    public void Publish(string manifest, string path, string content)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        File.WriteAllBytes(Path.Combine(Folder, path), bytes);
        File.WriteAllText(Path.Combine(Folder, manifest),
            $$"""{"schema":1,"version":1,"files":[{"path":"{{path}}","size":{{bytes.Length}},"sha256":"{{Convert.ToHexString(SHA256.HashData(bytes))}}"}]}""");
    }

    /// <summary>
    /// After closing, requests to the address fail, and the unreachable-server test relies on that.
    /// </summary>
    public void Dispose() => _listener.Close();
}
