using System.Text.Json;
using Dramenex.ControlPlane;

namespace Dramenex.ServiceCatalog;

/// <summary>Reads a module manifest file in the control-plane JSON shape.</summary>
public static class ModuleManifestReader
{
    public static async Task<ModuleManifest> ReadFileAsync(string manifestPath, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(manifestPath);
        // A document holding only the JSON literal null deserializes to null. It is turned into a
        // JsonException, so callers catch one failure type for unusable manifests.
        return await JsonSerializer.DeserializeAsync<ModuleManifest>(stream, ControlPlaneJson.Options, ct).ConfigureAwait(false)
            ?? throw new JsonException("Manifest is empty.");
    }

    /// <summary>
    /// Same null rule as ReadFileAsync, for manifests already held as a string.
    /// </summary>
    public static ModuleManifest ReadJson(string json) =>
        JsonSerializer.Deserialize<ModuleManifest>(json, ControlPlaneJson.Options)
            ?? throw new JsonException("Manifest is empty.");
}

public static partial class ModuleManifestCompatibility
{
    /// <summary>Only protocol "0" is served by this version, compared case-insensitively.</summary>
    public static bool IsSupportedProtocolVersion(ModuleManifest manifest) =>
        string.Equals(manifest.ProtocolVersion, "0", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Preview-only catalog entries and placeholder checksums.</summary>
public static class ModuleManifestStubDetector
{
    /// <summary>True when extensions.catalog is an object whose "stub" is the JSON literal true.</summary>
    public static bool IsCatalogStub(ModuleManifest manifest) =>
        manifest.Extensions is not null &&
        manifest.Extensions.TryGetValue("catalog", out var catalog) &&
        catalog.ValueKind == JsonValueKind.Object &&
        catalog.TryGetProperty("stub", out var stub) &&
        stub.ValueKind == JsonValueKind.True;

    /// <summary>A "dev…" placeholder or an all-zero digest stands for a checksum not yet computed.</summary>
    public static bool IsDevelopmentChecksum(string? sha256)
    {
        // Null or blank input is not a placeholder and returns false. The validator reports a
        // missing artifact sha256 as its own error.
        if (string.IsNullOrWhiteSpace(sha256)) return false;
        // The "sha256:" prefix is 7 characters long and is matched case-insensitively, so
        // "SHA256:dev1" and "dev1" both end up checked as "dev1".
        var value = sha256.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? sha256[7..] : sha256;
        // Only a 64-character run of '0' counts as a placeholder. A shorter string of zeros
        // returns false.
        return value.StartsWith("dev", StringComparison.OrdinalIgnoreCase) ||
               (value.Length == 64 && value.All(c => c == '0'));
    }
}

/// <summary>Structural checks of a module manifest; each error names the field it is about.</summary>
public sealed class ModuleManifestValidator
{
    /// <summary>
    /// These are matched as prefixes of the text after "relationalDb.", so "relationalDb.sqlServer"
    /// is forbidden as well.
    /// </summary>
    private static readonly string[] ForbiddenSharedDbSuffixes = ["shared", "readModel", "sql"];

    public ManifestValidationResult Validate(ModuleManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var errors = new List<ManifestValidationError>();
        // Every check runs and its errors are added to the list, so one call reports all problems
        // rather than only the first.
        if (manifest.ManifestVersion != ModuleManifest.CurrentManifestVersion)
            errors.Add(new("manifestVersion", $"Unsupported manifest version {manifest.ManifestVersion}."));
        if (string.IsNullOrWhiteSpace(manifest.Id))
            errors.Add(new("id", "Module id is required."));
        else if (manifest.Id.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_')) || manifest.Id.Contains(".."))
            errors.Add(new("id", "Module id may hold only letters, digits, '.', '-' and '_'."));
        if (string.IsNullOrWhiteSpace(manifest.Name))
            errors.Add(new("name", "Module name is required."));
        if (string.IsNullOrWhiteSpace(manifest.Version))
            errors.Add(new("version", "Module version is required."));
        // A null Runtime is reported the same way as a blank kind.
        if (string.IsNullOrWhiteSpace(manifest.Runtime?.Kind))
            errors.Add(new("runtime.kind", "Runtime kind is required."));
        for (var i = 0; i < manifest.Artifacts.Count; i++)
        {
            var artifact = manifest.Artifacts[i];
            if (string.IsNullOrWhiteSpace(artifact.Rid))
                errors.Add(new($"artifacts[{i}].rid", "Artifact rid is required."));
            if (string.IsNullOrWhiteSpace(artifact.Url))
                errors.Add(new($"artifacts[{i}].url", "Artifact url is required."));
            if (string.IsNullOrWhiteSpace(artifact.Sha256))
                errors.Add(new($"artifacts[{i}].sha256", "Artifact sha256 is required."));
        }
        foreach (var requirement in manifest.Requires)
        {
            if (IsForbiddenSharedDbRequirement(requirement))
                errors.Add(new("requires:" + requirement, "Shared SQL / read-model access is not part of the public module SDK."));
        }
        foreach (var field in manifest.Config.Fields)
        {
            if (string.IsNullOrWhiteSpace(field.Key))
                errors.Add(new("config.fields", "Configuration field key is required."));
        }
        // The result is valid exactly when no error was collected.
        return new ManifestValidationResult(errors.Count == 0, errors);
    }

    /// <summary>relationalDb.shared, relationalDb.readModel and relationalDb.sql reach outside the module's own database.</summary>
    public static bool IsForbiddenSharedDbRequirement(string requirement)
    {
        // Only the text before the first dot is the namespace. A requirement with no dot is never
        // forbidden, and "RelationalDB.Shared" matches.
        var dot = requirement.IndexOf('.');
        if (dot < 0 || !string.Equals(requirement[..dot], "relationalDb", StringComparison.OrdinalIgnoreCase))
            return false;
        var suffix = requirement[(dot + 1)..];
        return ForbiddenSharedDbSuffixes.Any(s => suffix.StartsWith(s, StringComparison.OrdinalIgnoreCase));
    }
}
