/*
 * Turns the contributes.storageProviders array of a module manifest into typed
 * StorageProviderContribution records. Read looks up the "contributes" entry in the manifest's
 * Extensions map and hands it to ReadContributions, which walks the array and builds each record
 * using helper readers for credential fields, OAuth settings and string lists. Malformed JSON is
 * tolerated rather than reported: non-object entries and entries missing a required string are
 * dropped, and absent or wrong-typed optional values fall back to null, false, a default or an
 * empty list.
 */
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Reads a module's storage-provider contributions out of its manifest's
/// <c>contributes.storageProviders</c> array. Reads the entry <i>shape</i> only —
/// contract resolution at runtime is the caller's concern, so this stays file-system-
/// and runtime-free.
/// </summary>
public static class StorageProviderContributionReader
{
    /// <summary>Reads the storage-provider contributions declared by <paramref name="manifest"/>,
    /// filling <see cref="StorageProviderContribution.ExtensionId"/> from the manifest's own id.
    /// Returns an empty list if the manifest has no <c>contributes</c> block or no
    /// <c>storageProviders</c> array under it.</summary>
    public static IReadOnlyList<StorageProviderContribution> Read(ModuleManifest manifest)
    {
        // manifest.Id becomes the extension id, so a null or whitespace Id makes the overload
        // below throw ArgumentException.
        return Read(manifest, manifest.Id);
    }

    /// <summary>Same as <see cref="Read(Dramenex.ServiceCatalog.ModuleManifest)"/>, but with the extension id
    /// supplied explicitly.</summary>
    public static IReadOnlyList<StorageProviderContribution> Read(ModuleManifest manifest, string extensionId)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(extensionId);

        // A missing Extensions map and a missing "contributes" key both give an empty list; a
        // contributes value of the wrong kind is left for ReadContributions to reject.
        if (manifest.Extensions is null || !manifest.Extensions.TryGetValue("contributes", out var contributes))
            return Array.Empty<StorageProviderContribution>();

        return ReadContributions(contributes, extensionId);
    }

    /// <summary>Reads the storage-provider contributions out of an already-isolated
    /// <c>contributes</c> JSON element. Each contribution carries a clone of its raw entry,
    /// so the result can outlive the source document.</summary>
    public static IReadOnlyList<StorageProviderContribution> ReadContributions(JsonElement contributions, string extensionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(extensionId);

        // Each of these three shape failures returns an empty list instead of throwing, e.g.
        // "storageProviders": {} yields no contributions.
        if (contributions.ValueKind != JsonValueKind.Object ||
            !contributions.TryGetProperty("storageProviders", out var providers) ||
            providers.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<StorageProviderContribution>();
        }

        var list = new List<StorageProviderContribution>();
        foreach (var provider in providers.EnumerateArray())
        {
            // Strings, numbers or nulls inside the array are skipped one by one, so a bad item
            // does not discard its valid siblings.
            if (provider.ValueKind != JsonValueKind.Object)
                continue;

            var id = GetString(provider, "id");
            var label = GetString(provider, "label");
            var contractId = GetString(provider, "contractId");
            var implementationId = GetString(provider, "implementationId");
            // All four values must be non-blank JSON strings; "id": 5 reads as null through
            // GetString and drops the entry. These required values are trimmed below, while
            // description and icon keep their original spacing.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(label) ||
                string.IsNullOrWhiteSpace(contractId) || string.IsNullOrWhiteSpace(implementationId))
            {
                continue;
            }

            // SecretScope joins the trimmed extension id and provider id with a slash, e.g.
            // extension "ext" and id " drive " give "ext/drive". Raw is a clone so it stays usable
            // after the source JsonDocument is disposed.
            list.Add(new StorageProviderContribution
            {
                ExtensionId = extensionId,
                Id = id.Trim(),
                Label = label.Trim(),
                Description = GetString(provider, "description"),
                Icon = GetString(provider, "icon"),
                ContractId = contractId.Trim(),
                ImplementationId = implementationId.Trim(),
                SecretScope = extensionId.Trim() + "/" + id.Trim(),
                CredentialFields = ReadCredentialFields(provider),
                Capabilities = ReadStringArray(provider, "capabilities"),
                OAuth = ReadOAuth(provider),
                Raw = provider.Clone()
            });
        }

        return list;
    }

    private static IReadOnlyList<StorageProviderCredentialField> ReadCredentialFields(JsonElement provider)
    {
        // An absent or non-array credentialFields property gives an empty list, not null.
        if (!provider.TryGetProperty("credentialFields", out var fields) || fields.ValueKind != JsonValueKind.Array)
            return Array.Empty<StorageProviderCredentialField>();

        var list = new List<StorageProviderCredentialField>();
        foreach (var field in fields.EnumerateArray())
        {
            if (field.ValueKind != JsonValueKind.Object)
                continue;

            var id = GetString(field, "id");
            var label = GetString(field, "label");
            var type = GetString(field, "type");
            // A field needs non-blank id, label and type; helpText and defaultValue are copied
            // untrimmed, and required/secret are true only for a literal JSON true.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(type))
                continue;

            list.Add(new StorageProviderCredentialField
            {
                Id = id.Trim(),
                Label = label.Trim(),
                Type = type.Trim(),
                Required = GetBool(field, "required"),
                Secret = GetBool(field, "secret"),
                HelpText = GetString(field, "helpText"),
                DefaultValue = GetString(field, "defaultValue")
            });
        }

        return list;
    }

    private static StorageProviderOAuth? ReadOAuth(JsonElement provider)
    {
        // Returning null when oauth is absent or not an object lets callers tell "no OAuth" apart
        // from an OAuth block with empty scopes.
        if (!provider.TryGetProperty("oauth", out var oauth) || oauth.ValueKind != JsonValueKind.Object)
            return null;

        // A blank or missing redirectPath falls back to the default callback path. Pkce stays true
        // unless the property is present and literally false, so "pkce": null or "pkce": "no"
        // still yields true.
        return new StorageProviderOAuth
        {
            AuthorizationUrl = GetString(oauth, "authorizationUrl")!,
            TokenUrl = GetString(oauth, "tokenUrl")!,
            Scopes = ReadStringArray(oauth, "scopes"),
            DefaultClientId = GetString(oauth, "defaultClientId"),
            RedirectPath = GetString(oauth, "redirectPath")?.Trim() is { Length: > 0 } path
                ? path
                : "/v1/storage/oauth/callback",
            Pkce = !oauth.TryGetProperty("pkce", out var pkce) || pkce.ValueKind is not JsonValueKind.False
        };
    }

    private static IReadOnlyList<string> ReadStringArray(JsonElement element, string property)
    {
        // Trimmed strings are kept and everything else is dropped, e.g. ["read", " ", 3, " write
        // "] gives ["read", "write"].
        if (!element.TryGetProperty(property, out var array) || array.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();

        var list = new List<string>();
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var value = item.GetString()?.Trim();
                if (!string.IsNullOrWhiteSpace(value))
                    list.Add(value);
            }
        }

        return list;
    }

    /// <summary>
    /// Missing properties and non-string values such as numbers or booleans both read as null, so
    /// callers treat them as absent.
    /// </summary>
    private static string? GetString(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only the JSON literal true counts; "true" as a string, 1, or a missing property all give
    /// false.
    /// </summary>
    private static bool GetBool(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;
}
