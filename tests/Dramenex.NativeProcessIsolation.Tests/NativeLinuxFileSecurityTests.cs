using Dramenex.NativeProcessIsolation;
using Xunit;

namespace Dramenex.NativeProcessIsolation.Tests;

public sealed class NativeLinuxFileSecurityTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("dramenex-anchor-").FullName;
    private readonly string _outside = Directory.CreateTempSubdirectory("dramenex-outside-").FullName;

    public void Dispose()
    {
        Directory.Delete(_root, recursive: true);
        Directory.Delete(_outside, recursive: true);
    }

    [Fact]
    public void ReadsRegularFileUnderAnchorAndRefusesSymlinkLeavingIt()
    {
        if (!OperatingSystem.IsLinux()) return;
        Directory.CreateDirectory(Path.Combine(_root, "sub"));
        File.WriteAllText(Path.Combine(_root, "sub", "a.txt"), "inside");
        File.WriteAllText(Path.Combine(_outside, "secret.txt"), "outside");
        // The link sits inside the anchor but points at a file outside it.
        File.CreateSymbolicLink(Path.Combine(_root, "escape.txt"), Path.Combine(_outside, "secret.txt"));

        using var anchor = NativeLinuxDirectoryAnchor.Open(_root);

        // Paths are resolved relative to the anchor, not the current directory.
        Assert.Equal("inside"u8.ToArray(), NativeLinuxFileSecurity.ReadRegularFile(anchor, "sub/a.txt", 1024));
        // The read is refused even though the link's target is a regular file.
        Assert.ThrowsAny<IOException>(() => NativeLinuxFileSecurity.ReadRegularFile(anchor, "escape.txt", 1024));
        // "inside" is 6 bytes, so a 3-byte cap must throw rather than truncate.
        Assert.ThrowsAny<IOException>(() => NativeLinuxFileSecurity.ReadRegularFile(anchor, "sub/a.txt", 3));
    }
}
