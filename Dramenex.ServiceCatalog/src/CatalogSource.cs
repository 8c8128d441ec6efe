/*
 * Describes a catalog source as a JSON-serialized record and builds normalized instances of it
 * from user input. Create trims the inputs and derives a missing name from the URL's last segment.
 * It derives a missing id from a SHA-256 hash of the lower-cased URL. It then passes the kind to
 * CatalogSourceKinds.Normalize, which maps aliases to canonical kinds or infers a kind from the
 * URL's shape. Two further records pair a source with the result of a scan or of a local checkout.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Dramenex.ControlPlane;

namespace Dramenex.ServiceCatalog;

public sealed record CatalogSource
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("url")]
    public string Url { get; init; } = "";

    [JsonPropertyName("branch")]
    public string? Branch { get; init; }

    [JsonPropertyName("subfolder")]
    public string? Subfolder { get; init; }

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = CatalogSourceKinds.Auto;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; } = true;

    [JsonPropertyName("channel")]
    public UpdateChannel Channel { get; init; } = UpdateChannel.Stable;

    [JsonPropertyName("lastChecked")]
    public DateTimeOffset? LastChecked { get; init; }

    [JsonPropertyName("status")]
    public CatalogSourceStatus Status { get; init; } = CatalogSourceStatus.Unknown;

    [JsonPropertyName("statusMessage")]
    public string? StatusMessage { get; init; }

    public static CatalogSource Create(
        string name,
        string url,
        string? branch = null,
        string? subfolder = null,
        UpdateChannel channel = UpdateChannel.Stable,
        string? kind = null,
        string? id = null,
        bool enabled = true)
    {
        // The URL is checked first, so name inference, hashing and kind inference always receive
        // non-blank text.
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        var trimmedName = string.IsNullOrWhiteSpace(name) ? InferName(url) : name.Trim();
        var trimmedUrl = url.Trim();

        return new CatalogSource
        {
            Id = string.IsNullOrWhiteSpace(id) ? "src-" + ShortHash(trimmedUrl.ToLowerInvariant()) : id.Trim(),
            Name = trimmedName,
            Url = trimmedUrl,
            Branch = string.IsNullOrWhiteSpace(branch) ? null : branch.Trim(),
            Subfolder = string.IsNullOrWhiteSpace(subfolder) ? null : subfolder.Trim().TrimStart('/', '\\'),
            Channel = channel,
            Kind = CatalogSourceKinds.Normalize(kind, trimmedUrl),
            Enabled = enabled
        };
    }

    private static string InferName(string url)
    {
        var tail = url.Trim().TrimEnd('/', '\\').Split('/', '\\').LastOrDefault();
        if (string.IsNullOrWhiteSpace(tail))
        {
            // This is reached when the URL holds only separators, such as "/", because the split
            // then leaves a single empty segment.
            return "Dramenex extension source";
        }

        return tail.EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            ? tail[..^4]
            : tail;
    }

    private static string ShortHash(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        // Only the first 8 of the 32 hash bytes are used, which gives 16 hex characters.
        // Convert.ToHexString emits uppercase, hence the lower-casing.
        return Convert.ToHexString(bytes, 0, 8).ToLowerInvariant();
    }
}

public static class CatalogSourceKinds
{
    public const string Auto = "auto";
    public const string LocalFolder = "localFolder";
    public const string LocalDevelopment = "local-development";
    public const string Git = "git";
    public const string Zip = "zip";
    public const string HostedCatalog = "hostedCatalog";

    /// <summary>
    /// Matching is case-sensitive: canonical kinds pass through unchanged, the listed aliases map
    /// to canonical kinds, and blank, "auto" or unknown kinds fall back to inference. For example,
    /// "Git" is inferred from the URL rather than accepted.
    /// </summary>
    public static string Normalize(string? kind, string url)
    {
        var normalized = string.IsNullOrWhiteSpace(kind) ? Auto : kind.Trim();
        return normalized switch
        {
            Auto => Infer(url),
            LocalFolder or LocalDevelopment or Git or Zip or HostedCatalog => normalized,
            "local" or "folder" => LocalFolder,
            "localDevelopment" or "synthetic" => LocalDevelopment,
            "gitRepository" => Git,
            "archive" => Zip,
            "catalog" => HostedCatalog,
            _ => Infer(url)
        };
    }

    private static string Infer(string url)
    {
        var trimmed = url.Trim();
        if (LooksLikeZip(trimmed))
        {
            return Zip;
        }

        if (LooksLikeGit(trimmed))
        {
            return Git;
        }

        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
        {
            return HostedCatalog;
        }

        return LocalFolder;
    }

    private static bool LooksLikeZip(string value)
    {
        if (value.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.LocalPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeGit(string value)
    {
        return value.EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("git@", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// PackageCount stays 0 unless the caller passes a count.
/// </summary>
public sealed record CatalogSourceScanSummary(
    CatalogSource Source,
    CatalogSourceStatus Status,
    string FriendlyMessage,
    DateTimeOffset CheckedAt,
    int PackageCount = 0);

public sealed record CatalogSourceCheckout(
    CatalogSource Source,
    string LocalPath,
    string FriendlyMessage)
{
    /// <summary>
    /// This has no default and is set only through an object initializer, so the constructor alone
    /// leaves it null.
    /// </summary>
    public IReadOnlyList<string> ManifestPaths { get; init; }
}
