using System;
using System.IO;
using System.Text.Json;

namespace DraveVio;

/// <summary>
/// Zen2Settings.json beside the executable is read the first time this class is used. A missing
/// file or key fails that use.
/// </summary>
internal static class Zen2Settings
{
    // The launcher is installed in the game's folder.
    public static string GameDirectory { get; set; } = AppContext.BaseDirectory;

    // Base address of the patch server, ending with '/'.
    public static string PatchServer { get; set; } = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Zen2Settings.json")))
        .RootElement.GetProperty("patchServer").GetString()!;
}
