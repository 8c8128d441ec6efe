using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Installation.Products;

/// <summary>
/// What the installer does after the copy. The first six flags are the signed ones (the
/// attestation's canonical manifest covers them); the templates also name the older flags that
/// follow, which the signature does not cover.
/// </summary>
public sealed record ProductPostInstallManifest(
    bool InitializeDatabase = false,
    bool StartBundledStack = false,
    bool LaunchCellHost = false,
    bool LaunchDesktopApp = false,
    bool ConfigureAutostart = false,
    bool CreateDesktopShortcut = false,
    bool InstallService = false,
    bool StartServiceAfterInstall = false,
    bool CreateHomeDirectory = false,
    bool CreateShortcuts = false,
    bool RegisterProtocolHandlers = false,
    bool VerifyAfterInstall = false);

/// <summary>
/// The artifact the product launches through and the identity its protocol handoff carries. The
/// signed fields are ApplicationId, ArtifactId, LaunchEntryPointId and HandoffProtocol; the
/// templates name the entry point Id and its scheme SchemeScript, which stand in for them when
/// they are not given.
/// </summary>
public sealed record ProductLaunchEntryPointManifest(
    string ArtifactId,
    string? Id = null,
    string? FileName = null,
    string? SchemeScript = null,
    string? ApplicationId = null,
    string? LaunchEntryPointId = null,
    string? HandoffProtocol = null);

/// <summary>Reads product.json: camelCase names, enums as strings.</summary>
public static class ProductInstallManifestReader
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static ProductInstallManifest ReadJson(string json) =>
        JsonSerializer.Deserialize<ProductInstallManifest>(json, JsonOptions)
        ?? throw new InvalidDataException("product_manifest_empty");

    public static ProductInstallManifest ReadFile(string path) => ReadJson(File.ReadAllText(path));

    /// <summary>Null when the folder is blank or holds no product.json.</summary>
    public static ProductInstallManifest? TryReadFromDirectory(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return null;
        var path = Path.Combine(directory, ProductInstallManifest.ManifestFileName);
        return File.Exists(path) ? ReadFile(path) : null;
    }
}

/// <summary>The protocol identity a signed product registers: who it is, which artifact it launches, which scheme.</summary>
public sealed record ProductProtocolBinding(
    string ProductId,
    string ApplicationId,
    string ArtifactId,
    string LaunchEntryPointId,
    string Scheme);

public static class ProductProtocolBindings
{
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>The binding of a manifest's launch entry point; a manifest without a complete one throws.</summary>
    public static ProductProtocolBinding Resolve(ProductInstallManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var entry = manifest.LaunchEntryPoint ?? throw new InvalidDataException("signed_product_launch_entrypoint_missing");
        var binding = new ProductProtocolBinding(
            manifest.Id,
            entry.ApplicationId ?? manifest.Id,
            entry.ArtifactId,
            entry.LaunchEntryPointId ?? entry.Id ?? string.Empty,
            entry.HandoffProtocol ?? entry.SchemeScript ?? string.Empty);
        if (string.IsNullOrWhiteSpace(binding.ProductId) || string.IsNullOrWhiteSpace(binding.ArtifactId)
            || string.IsNullOrWhiteSpace(binding.LaunchEntryPointId) || !IsScheme(binding.Scheme))
            throw new InvalidDataException("signed_product_protocol_binding_invalid");
        return binding;
    }

    public static string NormalizeInstallRoot(string installDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        if (!Path.IsPathFullyQualified(installDirectory))
            throw new InvalidDataException("product_install_root_not_absolute");
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
    }

    /// <summary>The installed path of the verified binary artifact the binding launches.</summary>
    public static string ResolveLaunchExecutable(ProductProtocolBinding binding, string installRoot, IReadOnlyList<VerifiedProductArtifact> artifacts)
    {
        var artifact = artifacts.SingleOrDefault(a => string.Equals(a.ArtifactId, binding.ArtifactId, StringComparison.Ordinal));
        if (artifact is null || artifact.Kind != ProductArtifactKind.Binary)
            throw new InvalidDataException("signed_product_launch_artifact_invalid");
        var root = NormalizeInstallRoot(installRoot);
        var executable = Path.GetFullPath(Path.Combine(root, artifact.InstallRelativePath));
        if (!IsUnder(root, executable))
            throw new InvalidDataException("signed_product_launch_artifact_invalid");
        return executable;
    }

    public static bool PathsEqual(string? left, string? right) =>
        left is not null && right is not null
        && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)), PathComparison);

    /// <summary>True when path lies strictly inside root.</summary>
    public static bool IsUnder(string root, string path)
    {
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(prefix, PathComparison);
    }

    private static bool IsScheme(string scheme) =>
        scheme.Length > 0 && char.IsAsciiLetter(scheme[0])
        && scheme.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.');
}
