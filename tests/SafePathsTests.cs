/*
 * Checks that SafePaths.Resolve maps a nested relative path under the root. It also checks that
 * Resolve rejects a direct '..' escape, an escape hidden behind a normalised subfolder, and an
 * absolute path inside the root.
 */
using System.IO;
using Xunit;

namespace DraveVio.Tests;

public sealed class SafePathsTests
{
    [Fact]
    public void Resolve_KeepsPathsInsideTheirFolder()
    {
        var root = Path.GetFullPath(Path.GetTempPath());
        Assert.Equal(Path.Combine(root, "data", "Dranenex Data.txt"), SafePaths.Resolve(root, "data/Dranenex Data.txt"));
        Assert.Throws<InvalidDataException>(() => SafePaths.Resolve(root, "../outside.txt"));
        Assert.Throws<InvalidDataException>(() => SafePaths.Resolve(root, "data/../../outside.txt"));
        Assert.Throws<InvalidDataException>(() => SafePaths.Resolve(root, Path.Combine(root, "rooted.txt")));
    }
}
