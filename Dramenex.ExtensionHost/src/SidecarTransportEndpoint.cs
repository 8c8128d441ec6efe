namespace Dramenex.ExtensionHost;

/// <summary>A transport rendezvous name minted privately for one sidecar — never guessable.</summary>
/// <remarks>
/// Randomness carries the privacy claim. A name chosen by a pid, a counter, a clock or a path would let
/// another process guess it and rendezvous as the sidecar, so the name is 128 random bits under a
/// platform convention instead. On a Unix socket the bits live in a private directory the host removes
/// when the attempt ends, not in the file name.
/// </remarks>
internal sealed class SidecarTransportEndpoint : IDisposable
{
    /// <summary>
    /// 0700: only the owning user may list, enter or create the socket in the directory.
    /// </summary>
    private const UnixFileMode PrivateMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    private readonly string? _directory;
    /// <summary>
    /// An int rather than a bool, because Interlocked.Exchange needs one.
    /// </summary>
    private int _disposed;

    private SidecarTransportEndpoint(string name, string? directory = null)
    {
        Name = name;
        _directory = directory;
    }

    /// <summary>The name the binary is handed on its command line.</summary>
    public string Name { get; }

    /// <summary>Mints an endpoint carrying a 128-bit name. <paramref name="prefix"/> is for diagnostics only.</summary>
    public static SidecarTransportEndpoint Create(string prefix = "")
    {
        // Letters, digits and hyphens are valid in both pipe names and paths. The length cap
        // bounds the name: 13 + 1 + 16 + 1 + 32 = 63 characters at most.
        if (prefix.Length > 16 || prefix.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
        {
            throw new ArgumentException("An endpoint prefix must be at most 16 ASCII letters, digits or hyphens.", nameof(prefix));
        }

        var basis = prefix.Length == 0 ? "dramenex-ext" : $"dramenex-ext-{prefix}";
        if (OperatingSystem.IsWindows())
        {
            // Holds no rendezvous until the binary creates the pipe; the random bits keep
            // concurrent hosts apart and deny every other process a guessable name.
            return new SidecarTransportEndpoint($"{basis}-{Guid.NewGuid():N}");
        }

        // A Unix socket address holds 108 bytes on Linux and 104 elsewhere, the terminating nul
        // included. When the temp root leaves too little room, /tmp is used instead.
        var capacity = OperatingSystem.IsLinux() ? 108 : 104;
        // The random part lives in the directory name, so the socket file inside can stay the
        // fixed "s".
        var directory = $"{basis}-{Guid.NewGuid():N}";
        var tempRoot = Path.GetTempPath();
        var tail = SelectUnixDirectory(tempRoot, directory, capacity);

        var name = Path.Combine(tail, "s");
        // The check is >= rather than >, because the terminating nul also needs one byte.
        if (System.Text.Encoding.UTF8.GetByteCount(name) >= capacity)
        {
            throw new IOException("Unix endpoint exceeds socket address capacity.");
        }

        // An existing path is refused so that an object placed there in advance is never adopted.
        if (Path.Exists(tail))
        {
            throw new IOException("Endpoint directory already exists.");
        }

        var createdInfo = Directory.CreateDirectory(tail, PrivateMode);
        // The checks run after creation: the directory must not be a link and its mode must be
        // exactly 0700.
        if (createdInfo.LinkTarget is not null || File.GetUnixFileMode(tail) != PrivateMode)
        {
            throw new IOException("Endpoint directory is not private.");
        }

        return new SidecarTransportEndpoint(name, tail);
    }

    internal static string SelectUnixDirectory(string tempRoot, string leaf, int capacity)
    {
        var child = Path.Combine(tempRoot, leaf);
        // On Linux with an empty prefix, a 60-byte temp root plus "/" + 45-byte leaf + "/s" gives
        // 108 bytes, which does not fit, so /tmp is chosen.
        if (System.Text.Encoding.UTF8.GetByteCount(Path.Combine(child, "s")) >= capacity)
        {
            return Path.Combine("/tmp", leaf);
        }

        return child;
    }

    /// <summary>Removes the endpoint's directory. Safe to call once after the attempt has ended.</summary>
    public void Dispose()
    {
        // Exchange makes a second or concurrent Dispose a no-op. A Windows endpoint has no
        // directory to remove.
        if (Interlocked.Exchange(ref _disposed, 1) != 0 || _directory is null)
        {
            return;
        }

        try
        {
            // A directory replaced by a link is left alone, so a delete never follows it
            // elsewhere.
            if (new DirectoryInfo(_directory).LinkTarget is null)
            {
                File.Delete(Name);
                // This non-recursive delete fails if anything else is inside. Like any IO failure
                // here, that is swallowed, so cleanup is best effort.
                Directory.Delete(_directory);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
