/*
 * Loads the configuration assets a package's manifest record declares, checking each one before it
 * is returned. Read parses the record JSON and needs a verified publisher signature only when a
 * "configurations" property exists. For each entry it loads the schema file, and the UI-hints file
 * when given, through ReadAsset, which enforces path containment, size, digest and JSON form. It
 * then passes each parsed document to a shape validator. Any failure throws
 * InvalidOperationException with a short code, so no partial list is returned.
 */
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Ui, UiPath and UiDigest are either all null or all set, because Read fills them together only
/// when a "ui" path string is present.
/// </summary>
public sealed record InstalledConfigurationAsset(
    string Id,
    string Scope,
    string SchemaPath,
    string SchemaDigest,
    JsonElement Schema,
    string? UiPath,
    string? UiDigest,
    JsonElement? Ui);

public static partial class InstalledConfigurationAssets
{
    /// <summary>
    /// Upper bound in bytes (1 MiB) for a single schema or UI-hints file; ReadAsset also refuses
    /// empty files.
    /// </summary>
    private const int MaxAssetBytes = 1048576;

    /// <summary>Configuration assets are honoured only from a package whose publisher signature verified at install.</summary>
    public static void VerifySignedPackage(VerifiedPackageAuthority authority)
    {
        ArgumentNullException.ThrowIfNull(authority);
        // The comparison is ordinal and exact, so any other spelling or casing of the trust status
        // counts as unsigned.
        if (!string.Equals(authority.State.Artifact.TrustStatus, "verified", StringComparison.Ordinal))
            throw new InvalidOperationException("configuration-assets-unsigned-package");
    }

    public static IReadOnlyList<InstalledConfigurationAsset> Read(VerifiedPackageAuthority authority)
    {
        ArgumentNullException.ThrowIfNull(authority);
        using var document = JsonDocument.Parse(authority.Record.Json);
        // A manifest with no "configurations" property returns an empty list before the signature
        // check runs; declaring the property at all, even as an empty array, requires a verified
        // package.
        if (!document.RootElement.TryGetProperty("configurations", out var configurations)) return Array.Empty<InstalledConfigurationAsset>();
        VerifySignedPackage(authority);
        if (configurations.ValueKind != JsonValueKind.Array) throw new InvalidOperationException("configuration-assets-invalid");
        var assets = new List<InstalledConfigurationAsset>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in configurations.EnumerateArray())
        {
            // Ids must be non-empty and unique by ordinal comparison, so a repeated id throws.
            // scope and schema must be non-empty, while schemaDigest only has to be a string here
            // because ReadAsset judges its form.
            if (item.ValueKind != JsonValueKind.Object || item.GetProperty("id").GetString() is not { Length: > 0 } id || !ids.Add(id) || item.GetProperty("scope").GetString() is not { Length: > 0 } scope || item.GetProperty("schema").GetString() is not { Length: > 0 } schemaPath || item.GetProperty("schemaDigest").GetString() is not { } schemaDigest) throw new InvalidOperationException("configuration-assets-invalid");
            // The schema's digest is checked while reading, before its shape is validated.
            var schema = ReadAsset(authority.InstallRoot, schemaPath, schemaDigest);
            if (!ValidateConfigurationSchema(schema)) throw new InvalidOperationException("configuration-schema-invalid");
            // A "ui" value that is not a string, such as a number, is treated as absent rather
            // than rejected.
            string? uiPath = item.TryGetProperty("ui", out var uiElement) && uiElement.ValueKind == JsonValueKind.String ? uiElement.GetString() : null;
            string? uiDigest = null;
            JsonElement? ui = null;
            if (uiPath is not null)
            {
                // A uiDigest is required only when a UI path was given, and it must be a string.
                if (!item.TryGetProperty("uiDigest", out var uiDigestElement) || uiDigestElement.ValueKind != JsonValueKind.String || uiDigestElement.GetString() is not { } digest) throw new InvalidOperationException("configuration-ui-digest-missing");
                uiDigest = digest;
                ui = ReadAsset(authority.InstallRoot, uiPath, digest);
                if (!ValidateUiHints(ui.Value)) throw new InvalidOperationException("configuration-ui-invalid");
            }
            assets.Add(new InstalledConfigurationAsset(id, scope, schemaPath, schemaDigest, schema, uiPath, uiDigest, ui));
        }
        return assets;
    }

    /// <summary>
    /// Accepts only flat object schemas: "type" must be "object", with at most 256 properties, each
    /// declaring a scalar type. For example,
    /// {"type":"object","properties":{"port":{"type":"integer"}},"required":["port"]} passes, but
    /// required ["host"] fails because no such property exists.
    /// </summary>
    private static bool ValidateConfigurationSchema(JsonElement schema)
    {
        if (schema.ValueKind != JsonValueKind.Object
            || !schema.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || type.GetString() != "object"
            || !schema.TryGetProperty("properties", out var properties) || properties.ValueKind != JsonValueKind.Object
            || properties.EnumerateObject().Count() > 256)
            return false;
        foreach (var property in properties.EnumerateObject())
        {
            // Property names must be 1 to 128 characters long, and nested object or array types
            // are refused.
            if (property.Name.Length > 128 || property.Name.Length == 0 || property.Value.ValueKind != JsonValueKind.Object || !property.Value.TryGetProperty("type", out var valueType) || valueType.ValueKind != JsonValueKind.String || valueType.GetString() is not ("string" or "integer" or "number" or "boolean")) return false;
        }
        if (schema.TryGetProperty("required", out var required))
        {
            if (required.ValueKind != JsonValueKind.Array) return false;
            foreach (var item in required.EnumerateArray())
                if (item.ValueKind != JsonValueKind.String || item.GetString() is not { Length: > 0 } name || !properties.TryGetProperty(name, out _)) return false;
        }
        // additionalProperties may be absent; if present it must be a JSON boolean, so an
        // object-valued schema there fails.
        return !schema.TryGetProperty("additionalProperties", out var additional) || additional.ValueKind is JsonValueKind.True or JsonValueKind.False;
    }

    /// <summary>
    /// Every level uses a closed set of keys, so any unrecognised key rejects the whole document.
    /// Groups, fields and visibleWhen are each checked against their own allowed list.
    /// </summary>
    private static bool ValidateUiHints(JsonElement ui)
    {
        if (ui.ValueKind != JsonValueKind.Object || ui.EnumerateObject().Any(item => item.Name is not ("schemaVersion" or "groups" or "fields"))) return false;
        // schemaVersion is optional but must be an integer of at least 1 that fits in Int32; 1.5
        // or 0 fails.
        if (ui.TryGetProperty("schemaVersion", out var version) && (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var value) || value < 1)) return false;
        // Collects group ids so that a second group with the same id is rejected.
        var groupIds = new HashSet<string>(StringComparer.Ordinal);
        if (ui.TryGetProperty("groups", out var groups))
        {
            if (groups.ValueKind != JsonValueKind.Array || groups.GetArrayLength() > 64) return false;
            foreach (var item in groups.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object || item.EnumerateObject().Any(value => value.Name is not ("id" or "label" or "labelKey" or "order")) || !item.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String || id.GetString() is not { } idText || idText.Length is < 1 or > 128 || !groupIds.Add(idText) || !ValidOptionalString(item, "label") || !ValidOptionalString(item, "labelKey") || !ValidOptionalOrder(item)) return false;
            }
        }
        // A hints file with no "fields" property is valid once its groups have passed.
        if (!ui.TryGetProperty("fields", out var fields)) return true;
        if (fields.ValueKind != JsonValueKind.Object || fields.EnumerateObject().Count() > 256) return false;
        foreach (var item in fields.EnumerateObject())
        {
            if (item.Name.Length is < 1 or > 128 || item.Value.ValueKind != JsonValueKind.Object || item.Value.EnumerateObject().Any(value => value.Name is not ("order" or "group" or "label" or "labelKey" or "help" or "helpKey" or "widget" or "placeholder" or "visibleWhen" or "placeholderKey")) || !ValidOptionalOrder(item.Value)) return false;
            foreach (var name in new[] { "group", "label", "labelKey", "help", "helpKey", "placeholder", "placeholderKey" })
                if (!ValidOptionalString(item.Value, name)) return false;
            if (item.Value.TryGetProperty("widget", out var widget) && (widget.ValueKind != JsonValueKind.String || widget.GetString() is not ("string" or "number" or "select" or "secret" or "multiline" or "boolean" or "integer" or "enum" or "oauth" or "provider-account" or "resource-reference"))) return false;
            // visibleWhen must contain both "field" and "equals" and nothing else. equals must be
            // a string, number or boolean, since objects, arrays and null are refused.
            if (item.Value.TryGetProperty("visibleWhen", out var visible) && (visible.ValueKind != JsonValueKind.Object || visible.EnumerateObject().Any(value => value.Name is not ("field" or "equals")) || !visible.TryGetProperty("field", out var field) || field.ValueKind != JsonValueKind.String || field.GetString() is not { } fieldName || fieldName.Length is < 1 or > 128 || !visible.TryGetProperty("equals", out var comparison) || comparison.ValueKind is JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Null)) return false;
        }
        return true;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, an absent property passes, and a present one must
    /// be a string of 1 to 512 characters.
    /// </summary>
    private static bool ValidOptionalString(JsonElement parent, string name) => !parent.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 and <= 512 };
    /// <summary>
    /// order is optional; when present it must be a JSON number readable as Int32, so 2.5 fails.
    /// </summary>
    private static bool ValidOptionalOrder(JsonElement parent) => !parent.TryGetProperty("order", out var value) || value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out _);

    /// <summary>
    /// Checks run in a fixed order: digest form, containment of the path under the install root,
    /// existence, and no escape through reparse points. Then come size, hash match and JSON parse.
    /// The ".json" extension is checked only after parsing, so a valid non-.json file is still
    /// hashed and parsed before it is refused.
    /// </summary>
    private static JsonElement ReadAsset(string installRoot, string relativePath, string expectedDigest)
    {
        // Every path or digest-form failure maps to the same error code.
        if (!PackageDigest.IsCanonical(expectedDigest) || !ModuleOwnedPathGuard.TryResolveRelative(installRoot, relativePath, out var path, out var _) || !File.Exists(path) || ModuleOwnedPathGuard.EscapesViaReparse(installRoot, path)) throw new InvalidOperationException("configuration-asset-path-refused");
        var info = new FileInfo(path);
        // The length comes from file metadata before reading, so oversized files are never loaded
        // into memory.
        if (info.Length is <= 0 or > MaxAssetBytes) throw new InvalidOperationException("configuration-asset-size-refused");
        var bytes = File.ReadAllBytes(path);
        var digest = PackageDigest.Compute(bytes);
        // The expected digest must match the computed value exactly under ordinal comparison.
        if (!string.Equals(digest.Value, expectedDigest, StringComparison.Ordinal)) throw new InvalidOperationException("configuration-asset-digest-mismatch");
        JsonDocument document;
        // Nesting deeper than 32 levels makes the parser throw, which is reported as invalid JSON.
        try { document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 }); }
        catch (JsonException) { throw new InvalidOperationException("configuration-asset-json-invalid"); }
        using (document)
            if (relativePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return document.RootElement.Clone();
        throw new InvalidOperationException("configuration-asset-media-type-refused");
    }
}
