using System.Text.Json;

namespace Dramenex.ServiceCatalog;

/// <summary>What an inspection of an installed manifest of record found. Anything but NotRequired or Bound blocks activation.</summary>
public sealed record ManifestAuthorityStatus(ManifestAuthorityKind Kind, string? Code = null, string? Message = null, ManifestAuthorityRepair? Repair = null)
{
    public bool Blocks => Kind is not (ManifestAuthorityKind.NotRequired or ManifestAuthorityKind.Bound);
}

/// <summary>What an operator does to clear a blocking manifest of record.</summary>
public sealed record ManifestAuthorityRepair(string Summary);

/// <summary>Outcome of persisting the manifest of record into a staged install: its digest and origin, or an error.</summary>
public sealed record PersistedManifest(string? Digest, string Origin, string? Error = null);

/// <summary>
/// The v2 manifest a package ships (dramenex.extension.json) is its manifest of record: its digest is
/// stored in install state at install time and every later read is checked against it.
/// </summary>
public static class InstalledManifestOfRecord
{
    public const string FileName = "dramenex.extension.json";
    private static readonly ManifestAuthorityRepair Repair = new("Reinstall the extension from its source.");

    /// <summary>Installs whose state names a shipped or converted v2 manifest are bound to it.</summary>
    public static bool IsRequired(ModuleInstallState state) =>
        string.Equals(state.ManifestOrigin, ManifestOrigins.ShippedV2, StringComparison.OrdinalIgnoreCase)
        || string.Equals(state.ManifestOrigin, ManifestOrigins.CompatV1Conversion, StringComparison.OrdinalIgnoreCase);

    public static ManifestAuthorityStatus Inspect(ModuleInstallState state, string installRoot)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!IsRequired(state)) return new ManifestAuthorityStatus(ManifestAuthorityKind.NotRequired);
        try
        {
            ReadVerified(state, installRoot);
            return new ManifestAuthorityStatus(ManifestAuthorityKind.Bound);
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            var kind = error.Message switch
            {
                "manifest-of-record-unbound" => ManifestAuthorityKind.Unbound,
                "manifest-of-record-missing" => ManifestAuthorityKind.Missing,
                "manifest-of-record-tampered" => ManifestAuthorityKind.Tampered,
                "manifest-of-record-mismatch" => ManifestAuthorityKind.Mismatch,
                _ => ManifestAuthorityKind.Invalid
            };
            var code = kind == ManifestAuthorityKind.Invalid ? "manifest-of-record-invalid" : error.Message;
            return new ManifestAuthorityStatus(kind, code, "The installed manifest of record cannot be trusted (" + code + ").", Repair);
        }
    }

    public static ManifestOfRecord? TryReadVerified(ModuleInstallState state, string installRoot)
    {
        try { return ReadVerified(state, installRoot); }
        catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Reads the manifest of record and checks its digest and identity against install state.</summary>
    public static ManifestOfRecord ReadVerified(ModuleInstallState state, string installRoot)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!PackageDigest.IsCanonical(state.ManifestDigest)) throw new InvalidOperationException("manifest-of-record-unbound");
        var path = Path.Combine(installRoot, FileName);
        if (!File.Exists(path)) throw new InvalidOperationException("manifest-of-record-missing");
        var bytes = File.ReadAllBytes(path);
        var digest = PackageDigest.Compute(bytes);
        if (!digest.Equals(PackageDigest.Parse(state.ManifestDigest))) throw new InvalidOperationException("manifest-of-record-tampered");
        var json = System.Text.Encoding.UTF8.GetString(bytes);
        string id, version;
        JsonElement contributions;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            id = root.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.String ? idElement.GetString()! : "";
            version = root.TryGetProperty("version", out var versionElement) && versionElement.ValueKind == JsonValueKind.String ? versionElement.GetString()! : "";
            contributions = root.TryGetProperty("contributions", out var found) ? found.Clone() : JsonSerializer.SerializeToElement(new { });
        }
        catch (JsonException) { throw new InvalidOperationException("manifest-of-record-invalid"); }
        if (!string.Equals(id, state.ModuleId, StringComparison.Ordinal)) throw new InvalidOperationException("manifest-of-record-mismatch");
        return new ManifestOfRecord(id, version, digest.Value, contributions, json);
    }

    /// <summary>
    /// Binds the staged install to the v2 manifest it ships. A package without one keeps no manifest of
    /// record (origin unknown); one whose id or version differ from the package's is refused.
    /// </summary>
    public static async Task<PersistedManifest> PersistAsync(
        string installDirectory,
        string packageId,
        string version,
        ModuleManifest? manifest,
        IReadOnlyList<ModuleComponentInstallState> components,
        CancellationToken ct)
    {
        var path = Path.Combine(installDirectory, FileName);
        if (!File.Exists(path)) return new PersistedManifest(null, ManifestOrigins.Unknown);
        var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            if (!root.TryGetProperty("schemaVersion", out var schema) || schema.ValueKind != JsonValueKind.Number || schema.GetInt32() != 2)
                return new PersistedManifest(null, ManifestOrigins.Unknown);
            var id = root.TryGetProperty("id", out var idElement) ? idElement.GetString() : null;
            var shippedVersion = root.TryGetProperty("version", out var versionElement) ? versionElement.GetString() : null;
            if (!string.Equals(id, packageId, StringComparison.Ordinal) || !string.Equals(shippedVersion, version, StringComparison.Ordinal))
                return new PersistedManifest(null, ManifestOrigins.ShippedV2, "manifest-of-record-mismatch");
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            return new PersistedManifest(null, ManifestOrigins.ShippedV2, "manifest-of-record-invalid");
        }
        return new PersistedManifest(PackageDigest.Compute(bytes).Value, ManifestOrigins.ShippedV2);
    }

    /// <summary>The world each WASM component declares in a shipped v2 manifest, by component id.</summary>
    public static IReadOnlyDictionary<string, string> ShippedComponentWorlds(string manifestText)
    {
        var worlds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var document = JsonDocument.Parse(manifestText);
            if (!document.RootElement.TryGetProperty("components", out var components) || components.ValueKind != JsonValueKind.Array) return worlds;
            foreach (var component in components.EnumerateArray())
            {
                if (component.ValueKind == JsonValueKind.Object
                    && component.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                    && component.TryGetProperty("world", out var world) && world.ValueKind == JsonValueKind.String)
                    worlds.TryAdd(id.GetString()!, world.GetString()!);
            }
        }
        catch (JsonException) { }
        return worlds;
    }
}
