using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// A canonical <c>sha256:</c>&lt;64 lowercase hex&gt; artifact digest (native dependency
/// runtime v0.1 &#167;6.2, &#167;9.1, &#167;9.4, &#167;11): the anchor a catalog entry and a
/// revocation are matched against.
///
/// <para>A bare 64-character hex string is normalized to this one shape at the boundary,
/// never compared naively at use. Equality is ordinal.</para>
/// </summary>
public readonly record struct PackageDigest
{
    /// <summary>Canonical digest prefix.</summary>
    public const string Prefix = "sha256:";

    /// <summary>
    /// The canonical form requires lowercase hex after the prefix. A prefixed uppercase value fails
    /// TryParse outright, while bare hex in either case is accepted and lowercased.
    /// </summary>
    private static readonly Regex Pattern = new("^sha256:[0-9a-f]{64}$", RegexOptions.Compiled);

    /// <summary>Full canonical digest value (<c>sha256:</c> + 64 lowercase hex chars).</summary>
    public string Value { get; }

    /// <summary>The 64 lowercase hex characters without the prefix.</summary>
    public string Hex => Value is not null && Value.Length > Prefix.Length ? Value[Prefix.Length..] : "";

    /// <summary>
    /// The constructor is private, so every Value passes the pattern or FromHex.
    /// default(PackageDigest) has a null Value, which is why Hex, ToString and GetHashCode guard
    /// against it.
    /// </summary>
    private PackageDigest(string value) => Value = value;

    /// <summary>True when <paramref name="value"/> is already a canonical digest.</summary>
    public static bool IsCanonical(string? value) =>
        !string.IsNullOrWhiteSpace(value) && Pattern.IsMatch(value!);

    /// <summary>
    /// Parse a canonical digest or a bare 64-character hex string; the bare form is
    /// accepted in either case and normalized to lowercase.
    /// </summary>
    public static bool TryParse(string? value, out PackageDigest digest)
    {
        digest = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Surrounding whitespace is removed before matching, so " sha256:… " parses.
        var trimmed = value.Trim();
        if (Pattern.IsMatch(trimmed)) { digest = new PackageDigest(trimmed); return true; }
        // Uri.IsHexDigit accepts both cases, and FromHex lowercases the result.
        if (trimmed.Length == 64 && trimmed.All(Uri.IsHexDigit)) { digest = FromHex(trimmed); return true; }
        return false;
    }

    /// <summary>Parse or throw <see cref="FormatException"/>.</summary>
    public static PackageDigest Parse(string? value) =>
        TryParse(value, out var result) ? result
            : throw new FormatException("Digest must be sha256:<64 hex> or a 64-character hex SHA-256.");

    /// <summary>Create from exactly 64 hex characters (case-insensitive input, lowercase output).</summary>
    public static PackageDigest FromHex(string hex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hex);
        if (hex.Length != 64 || !hex.All(Uri.IsHexDigit))
            throw new FormatException("SHA-256 hex must be 64 hexadecimal characters.");
        return new PackageDigest(Prefix + hex.ToLowerInvariant());
    }

    /// <summary>Compute the digest of raw bytes (SHA-256, emitted as canonical lowercase hex).</summary>
    public static PackageDigest Compute(ReadOnlySpan<byte> bytes)
    {
        // A SHA-256 hash is 32 bytes, giving 64 hex digits.
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(bytes, hash);
        return FromHex(Convert.ToHexString(hash).ToLowerInvariant());
    }

    /// <summary>Compute the digest of a UTF-8 string.</summary>
    public static PackageDigest Compute(string? text) =>
        Compute(Encoding.UTF8.GetBytes(text ?? ""));

    /// <summary>
    /// Compute the digest of a file's bytes, streamed from disk without first
    /// loading the whole file into memory.
    /// </summary>
    public static async Task<PackageDigest> ComputeFileAsync(
        string path,
        CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return FromHex(Convert.ToHexString(hash).ToLowerInvariant());
    }

    /// <summary>
    /// Compute a deterministic digest over every file under <paramref name="directory"/>
    /// (relative path sorted with ordinal string compare, then a 0x0a separator + the
    /// file's bytes concatenated in that order, SHA-256, canonical lowercase hex). The
    /// relative path uses <c>/</c> separators regardless of the host OS so the same tree
    /// digests identically on every platform.
    /// </summary>
    public static async Task<PackageDigest> ComputeDirectoryAsync(
        string directory,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var root = Path.GetFullPath(directory);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Paths are made relative and use "/" before sorting, so ordering and hashed bytes are the
        // same on every OS. Empty directories add nothing, and a tree with no files hashes empty
        // input.
        var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(root, path).Replace('\\', '/'))
            .Order(StringComparer.Ordinal)
            .ToArray();
        foreach (var rel in files)
        {
            // Cancellation is observed before each file and during each read.
            ct.ThrowIfCancellationRequested();
            // Each file contributes its UTF-8 relative path, a newline, then its raw bytes.
            sha.AppendData(Encoding.UTF8.GetBytes(rel));
            sha.AppendData(new byte[] { 0x0a });
            // The "/" form is converted back to the host separator only to open the file; the
            // hashed path keeps "/".
            var abs = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
            await using var stream = File.OpenRead(abs);
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                sha.AppendData(buffer.AsSpan(0, read));
        }
        return FromHex(Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant());
    }

    /// <summary>
    /// Equality compares the full canonical Value ordinally, which is sound because every
    /// constructed value is already lowercase.
    /// </summary>
    public bool Equals(PackageDigest other) =>
        string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value ?? "");

    /// <inheritdoc />
    public override string ToString() => Value ?? "";
}
