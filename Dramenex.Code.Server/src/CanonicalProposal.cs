/*
 * Turns a canonical proposal JSON string into an McpServerProposal, or returns null when the text
 * does not parse or lacks the required base fields. TryRead parses the document once and passes
 * its root element to small reader helpers. Each helper handles a missing or wrongly typed
 * property by returning null, an empty collection or a default string. Fields beyond the base set
 * are read only when "v" is 2 and stay null for version 1. The document is disposed when TryRead
 * returns, so the one element kept on the result is cloned first.
 */
using System.Text.Json;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

// Reads the canonical proposal JSON. Version 1 carries the base fields; version 2 adds the
// channelized settings, argument settings, provider bindings and selections.
internal static class CanonicalProposal
{
    public static McpServerProposal? TryRead(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A missing or non-integer "v" yields 0, which the check below rejects, so only an
            // explicit version 1 or 2 is accepted.
            var version = root.TryGetProperty("v", out var vElement) && vElement.TryGetInt32(out var v) ? v : 0;
            // All four base values must be JSON strings. An empty string still passes; only an
            // absent property or a non-string type fails.
            if (ReadString("source", root) is not { } source
                || ReadString("sourceName", root) is not { } sourceName
                || ReadString("sourceVersion", root) is not { } sourceVersion
                || ReadString("transport", root) is not { } transport
                || version is not (1 or 2))
            {
                return null;
            }

            // ReadSettings returns an empty list rather than null when the array is missing. For
            // version 2 these are therefore never null, and the name fallbacks below apply only to
            // version 1.
            var environmentSettings = version == 2 ? ReadSettings("environmentSettings", root) : null;
            var headerSettings = version == 2 ? ReadSettings("headerSettings", root) : null;
            // Example: a version 2 document with envNames ["A"] but no environmentSettings yields
            // no environment names, because the empty settings list wins over the legacy array.
            var environmentNames = environmentSettings?.Select(item => item.Name).ToArray() ?? ReadStringArray("envNames", root);
            var headerNames = headerSettings?.Select(item => item.Name).ToArray() ?? ReadStringArray("headerNames", root);
            // Some optional fields keep absent and empty apart. runtimeArgumentPrefix is null when
            // the property is absent but an empty list when it is present and not an array.
            // ArgumentSettings and ArgumentValues are null when absent, while ProviderBindings and
            // ProviderAccountSelections come back empty.
            return new McpServerProposal(
                source,
                sourceName,
                sourceVersion,
                ReadString("sourceDigest", root),
                transport,
                ReadString("command", root),
                ReadStringArray("args", root),
                ReadString("url", root),
                environmentNames,
                headerNames)
            {
                EnvironmentSettings = environmentSettings,
                HeaderSettings = headerSettings,
                ArgumentSettings = version == 2 ? ReadArgumentSettings(root) : null,
                RuntimeArgumentPrefix = version == 2 && root.TryGetProperty("runtimeArgumentPrefix", out _) ? ReadStringArray("runtimeArgumentPrefix", root) : null,
                PackageSpec = version == 2 ? ReadString("packageSpec", root) : null,
                ProviderBindings = version == 2 ? ReadProviderBindings(root) : null,
                ProviderAccountSelections = version == 2 ? ReadProviderAccounts(root) : null,
                ArgumentValues = version == 2 ? ReadArgumentValues(root) : null,
                CanonicalVersion = version
            };
        }
        catch (JsonException)
        {
            // Malformed JSON text is reported the same way as a document that lacks its base
            // fields.
            return null;
        }
    }

    /// <summary>
    /// This does the same check as the (name, value) overload further down; the argument order at
    /// the call site picks which one runs. A property holding JSON null or a number reads as null.
    /// </summary>
    private static string? ReadString(System.Text.Json.JsonElement value, string name)
    {
        return value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    /// <summary>
    /// Only a literal JSON true counts. False, a missing property and a string such as "true" all
    /// read as false.
    /// </summary>
    private static bool ReadBoolean(System.Text.Json.JsonElement value, string name)
        => value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Non-string elements are dropped, so ["a", 1, null] becomes ["a"]; unlike ReadStringArray,
    /// this does not keep positions.
    /// </summary>
    private static IReadOnlyList<string> ReadStringList(System.Text.Json.JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return property.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToArray();
    }

    /// <summary>
    /// Entries that lack a non-blank string name are skipped, and a missing format defaults to
    /// "string". Each has* flag is read separately from its value, so the result carries both the
    /// value and whether the document marked it as set.
    /// </summary>
    private static IReadOnlyList<McpServerArgumentVariableSetting> ReadArgumentVariables(System.Text.Json.JsonElement argument)
    {
        if (!argument.TryGetProperty("variables", out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(name.GetString()))
            .Select(item => new McpServerArgumentVariableSetting(
                ReadString(item, "name"),
                ReadString(item, "description"),
                ReadBoolean(item, "required"),
                ReadString(item, "format") ?? "string",
                ReadString(item, "value"),
                ReadBoolean(item, "hasValue"),
                ReadBoolean(item, "secret"),
                ReadString(item, "defaultValue"),
                ReadBoolean(item, "hasDefaultValue"),
                ReadString(item, "placeholder"),
                ReadBoolean(item, "hasPlaceholder"),
                ReadStringList(item, "choices"),
                ReadString(item, "policyCode")))
            .ToArray();
    }

    private static string? ReadString(string name, System.Text.Json.JsonElement value)
    {
        return value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    /// <summary>
    /// JSON null elements become empty strings, so the result keeps the source length: ["x", null]
    /// gives ["x", ""]. A missing or non-array property gives an empty array.
    /// </summary>
    private static string[] ReadStringArray(string name, System.Text.Json.JsonElement value)
    {
        if (!value.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return property.EnumerateArray().Select(item => item.GetString() ?? "").ToArray();
    }

    /// <summary>
    /// Only objects with a non-blank string name are kept, so GetProperty("name") in the projection
    /// always finds it. A missing kind defaults to "environment" and a missing type to "string",
    /// for header settings as well as environment settings.
    /// </summary>
    private static IReadOnlyList<McpServerSetting> ReadSettings(string name, System.Text.Json.JsonElement value)
    {
        if (!value.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return property.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("name", out var settingName)
                && settingName.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(settingName.GetString()))
            .Select(item => new McpServerSetting(
                item.GetProperty("name").GetString(),
                ReadString(item, "kind") ?? "environment",
                ReadString(item, "description"),
                ReadBoolean(item, "required"),
                ReadBoolean(item, "secret"),
                ReadString(item, "type") ?? "string",
                ReadString(item, "defaultValue"),
                ReadBoolean(item, "hasDefaultValue"),
                ReadStringList(item, "choices"),
                ReadString(item, "templateBinding")))
            .ToArray();
    }

    /// <summary>
    /// Each id, providerId and resourceType defaults to an empty string while the binding is built,
    /// and the final filter then drops any binding where one of them is empty. observationProfile
    /// is cloned so it outlives the disposed document. A JSON null there still yields an element of
    /// kind Null, not a C# null.
    /// </summary>
    private static IReadOnlyList<McpProviderResourceBinding> ReadProviderBindings(JsonElement value)
    {
        if (!value.TryGetProperty("providerBindings", out var bindings) || bindings.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return bindings.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).Select(item => new McpProviderResourceBinding(
            ReadString(item, "id") ?? "",
            ReadString(item, "providerId") ?? "",
            ReadString(item, "resourceType") ?? "",
            ReadBoolean(item, "required"),
            ReadString(item, "headerName"),
            ReadString(item, "headerValuePrefix") ?? "",
            ReadStringList(item, "requiredScopes"),
            ReadString(item, "audience"),
            ReadString(item, "credentialBinding"),
            item.TryGetProperty("observationProfile", out var profile) ? profile.Clone() : null))
            .Where(item => item.Id.Length > 0 && item.ProviderId.Length > 0 && item.ResourceType.Length > 0).ToArray();
    }

    /// <summary>
    /// Unlike ReadProviderBindings, an absent array yields null, and entries are not filtered by
    /// name, so items with no type or name are kept. format defaults to "string" and target to
    /// "runtime"; nested variables are read through ReadArgumentVariables.
    /// </summary>
    private static IReadOnlyList<McpServerArgumentSetting>? ReadArgumentSettings(JsonElement value)
    {
        if (!value.TryGetProperty("argumentSettings", out var settings) || settings.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        return settings.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).Select(item => new McpServerArgumentSetting(
                ReadString(item, "type"),
                ReadString(item, "name"),
                ReadString(item, "valueHint"),
                ReadString(item, "description"),
                ReadBoolean(item, "required"),
                ReadString(item, "format") ?? "string",
                ReadString(item, "value"),
                ReadBoolean(item, "hasValue"),
                ReadBoolean(item, "secret"),
                ReadString(item, "defaultValue"),
                ReadBoolean(item, "hasDefaultValue"),
                ReadString(item, "placeholder"),
                ReadBoolean(item, "hasPlaceholder"),
                ReadStringList(item, "choices"),
                ReadBoolean(item, "isRepeated"),
                ReadArgumentVariables(item),
                ReadString(item, "target") ?? "runtime",
                ReadString(item, "policyCode")))
            .ToArray();
    }

    /// <summary>
    /// Keys are kept with ordinal (case-sensitive) comparison, and entries whose value is not a
    /// JSON string are skipped. An absent or non-object property gives an empty dictionary rather
    /// than null.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadProviderAccounts(JsonElement value)
    {
        if (!value.TryGetProperty("providerAccounts", out var accounts) || accounts.ValueKind != JsonValueKind.Object)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
        return accounts.EnumerateObject().Where(item => item.Value.ValueKind == JsonValueKind.String)
            .ToDictionary(item => item.Name, item => item.Value.GetString() ?? "", StringComparer.Ordinal);
    }

    /// <summary>
    /// This has the same shape as ReadProviderAccounts, except that an absent or non-object
    /// property yields null.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ReadArgumentValues(JsonElement value)
    {
        if (!value.TryGetProperty("argumentValues", out var values) || values.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return values.EnumerateObject()
            .Where(item => item.Value.ValueKind == JsonValueKind.String)
            .ToDictionary(item => item.Name, item => item.Value.GetString() ?? "", StringComparer.Ordinal);
    }
}
