/*
 * Resolves a manifest path against a root folder and throws InvalidDataException for rooted paths
 * or for paths whose relative form climbs out with '..'.
 */
using System.IO;

namespace DraveVio;

internal static class SafePaths
{
    public static string Resolve(string root, string relative)
    {
        var full = Path.GetFullPath(relative, Path.GetFullPath(root));
        var inside = Path.GetRelativePath(root, full);
        if (Path.IsPathRooted(relative) || inside == ".." || inside.StartsWith(".." + Path.DirectorySeparatorChar))
            throw new InvalidDataException($"Path leaves its folder: {relative}");
        return full;
    }
}
