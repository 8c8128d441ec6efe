using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

/// <summary>
/// The compiled configuration assets of the built-in LLM and storage providers. Each built-in
/// provider contribution declares one account-scoped configuration under its own id, whose schema
/// holds the provider's credential fields (secret fields marked x-secret, OAuth fields x-oauth).
/// </summary>
internal static class BuiltInConfigurationAssets
{
    public static bool TryResolve(
        string packageId,
        string contributionId,
        string configurationId,
        string scope,
        out JsonElement schema,
        out JsonElement? ui)
    {
        schema = default;
        ui = null;
        if (!string.Equals(scope, "account", StringComparison.Ordinal) ||
            !string.Equals(contributionId, configurationId, StringComparison.Ordinal))
            return false;
        var fields = BuiltInLlmDescriptors.All
            .Where(provider => Owns(provider.ExtensionId, provider.Id, packageId, contributionId))
            .Select(provider => provider.CredentialFields.Select(field => (field.Id, field.Label, field.Required, field.Secret, field.Type)))
            .Concat(BuiltInStorageDescriptors.Contributions
                .Where(provider => Owns(provider.ExtensionId, provider.Id, packageId, contributionId))
                .Select(provider => provider.CredentialFields.Select(field => (field.Id, field.Label, field.Required, field.Secret, field.Type))))
            .FirstOrDefault();
        if (fields is null)
            return false;

        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var field in fields)
        {
            var property = new JsonObject { ["type"] = "string", ["description"] = field.Label };
            if (field.Secret)
                property["x-secret"] = true;
            if (string.Equals(field.Type, "oauth", StringComparison.Ordinal))
                property["x-oauth"] = true;
            properties[field.Id] = property;
            if (field.Required)
                required.Add(field.Id);
        }
        var document = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = required,
            ["additionalProperties"] = false,
        };
        schema = JsonSerializer.SerializeToElement(document);
        return true;
    }

    private static bool Owns(string extensionId, string providerId, string packageId, string contributionId) =>
        string.Equals(providerId, contributionId, StringComparison.Ordinal) &&
        (string.Equals(extensionId, packageId, StringComparison.Ordinal) ||
            string.Equals(extensionId + "/" + providerId, packageId, StringComparison.Ordinal));
}
