/*
 * Describes the shape of the JSON patch manifest: a schema number, a version and a list of files.
 * Each file carries a path, a byte size and a SHA-256 string. Attributes map each one to a
 * lowercase JSON name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;

namespace DraveVio;

internal sealed class Manifest
{
    [JsonPropertyName("schema")] public int Schema { get; set; }
    [JsonPropertyName("version")] public long Version { get; set; }
    [JsonPropertyName("files")] public List<PatchFile> Files { get; set; }
}

internal sealed class PatchFile
{
    [JsonPropertyName("path")] public string Path { get; set; }
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; }
}
