using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Daemon.Mcp;

namespace Dramenex.Code.Server;

/// <summary>
/// Decides which requested MCP servers a session or test call may use, based on the owned entries
/// the caller passes in.
/// </summary>
internal static class UserOwnedMcpPolicy
{
    public const string NotConsented = "mcp_command_not_consented";
    public const string InvalidConfig = "invalid_mcp_config";
    /// <summary>
    /// Web defaults match JSON property names without regard to case and write camelCase, so the
    /// test body's config object binds whether or not its keys are capitalised.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns a config, or an error with the offending server name in Detail; the first
    /// unconsented server ends the whole request.
    /// </summary>
    public static SessionOutcome ApplyToSession(
        McpSessionConfig? requested,
        IReadOnlyDictionary<string, McpServerConfig> owned)
    {
        ArgumentNullException.ThrowIfNull(owned);
        var servers = new Dictionary<string, McpServerConfig>(StringComparer.Ordinal);
        var disabled = new HashSet<string>(StringComparer.Ordinal);
        // A null request iterates an empty dictionary, so only the owned entries end up in the
        // result.
        foreach (var (name, requestedConfig) in requested?.Servers ?? new Dictionary<string, McpServerConfig>())
        {
            if (!McpBuiltInPresets.IsStdio(requestedConfig))
            {
                // A non-stdio server with no provider bindings and no descriptor digest is kept
                // exactly as requested.
                if (requestedConfig.ProviderBindings.Length == 0 &&
                    string.IsNullOrWhiteSpace(requestedConfig.ProviderDescriptorDigest))
                {
                    servers[name] = requestedConfig;
                    continue;
                }
                // A bound server must match an owned entry of the same name binding for binding.
                // Only its Disabled flag is taken from the request; the owned config replaces it
                // in the final loop.
                if (!owned.TryGetValue(name, out var adopted) ||
                    !SameProviderBindings(requestedConfig, adopted))
                    return new(null, NotConsented, name);
                if (requestedConfig.Disabled) disabled.Add(name);
                continue;
            }
            // Stdio entries need the same command and argument list as the owned entry of that
            // name; otherwise only a built-in preset gets through.
            if (owned.TryGetValue(name, out var adoptedStdio) && SameCommand(requestedConfig, adoptedStdio))
            {
                if (requestedConfig.Disabled) disabled.Add(name);
                continue;
            }
            if (McpBuiltInPresets.IsBuiltInStdio(name, requestedConfig))
            {
                servers[name] = requestedConfig;
                continue;
            }
            return new(null, NotConsented, name);
        }
        // Owned entries overwrite any pass-through entry of the same name and are added even when
        // not requested, keeping the request's Disabled flag where one was set.
        foreach (var (name, config) in owned)
            servers[name] = disabled.Contains(name) ? config with { Disabled = true } : config;
        // For example, a null request with no owned entries yields (null, null, null), while an
        // empty request yields an empty config.
        return (requested is null && servers.Count == 0) ? new(null, null, null)
            : new(new McpSessionConfig { Servers = servers }, null, null);
    }

    public static TestOutcome ScopeTest(JsonElement? body, IReadOnlyDictionary<string, McpServerConfig> owned)
    {
        ArgumentNullException.ThrowIfNull(owned);
        // Non-object bodies, bodies without an object config, and non-stdio configs are all
        // returned untouched.
        if (body is not { ValueKind: JsonValueKind.Object } value) return new(body, null, null);
        var requestBody = ((JsonObject)JsonNode.Parse(value.GetRawText())!);
        // Keys are found without regard to case, taking the first match in document order.
        var nameKey = requestBody.Select(static pair => pair.Key).FirstOrDefault(static key => string.Equals(key, "name", StringComparison.OrdinalIgnoreCase));
        var configKey = requestBody.Select(static pair => pair.Key).FirstOrDefault(static key => string.Equals(key, "config", StringComparison.OrdinalIgnoreCase));
        if (configKey is null || requestBody[configKey] is not JsonObject child) return new(body, null, null);
        McpServerConfig? config;
        try { config = JsonSerializer.Deserialize<McpServerConfig>(child, Web); }
        catch (JsonException) { return new(default, InvalidConfig, null); }
        if (config is null || !McpBuiltInPresets.IsStdio(config)) return new(body, null, null);
        var requestedName = nameKey is not null && requestBody[nameKey] is JsonValue named && named.TryGetValue<string>(out var text) ? text : null;
        // A stdio test with no string name is rejected with a null Detail, since there is no name
        // to report.
        if (requestedName is null) return new(default, NotConsented, null);
        if (owned.TryGetValue(requestedName, out var template) && SameCommand(config, template))
        {
            // The config is rebuilt from the owned command and args. Of the request's own fields,
            // only Disabled is kept and the others are dropped.
            requestBody[configKey] = JsonSerializer.SerializeToNode(new McpServerConfig
            {
                Transport = "stdio",
                Command = template.Command,
                Args = template.Args,
                Disabled = config.Disabled
            }, Web);
            return new(JsonSerializer.SerializeToElement(requestBody), null, null);
        }
        return McpBuiltInPresets.IsBuiltInStdio(requestedName, config)
            ? new(body, null, null)
            : new(default, NotConsented, requestedName);
    }

    /// <summary>
    /// Argument order matters, so ["-a","-b"] and ["-b","-a"] do not match.
    /// </summary>
    private static bool SameCommand(McpServerConfig requested, McpServerConfig adopted)
        => string.Equals(requested.Command, adopted.Command, StringComparison.Ordinal) &&
           requested.Args.SequenceEqual(adopted.Args, StringComparer.Ordinal);

    private static bool SameProviderBindings(McpServerConfig requested, McpServerConfig adopted)
    {
        // The digest and the binding count must match before any binding is compared one by one.
        if (!string.Equals(requested.ProviderDescriptorDigest,
                adopted.ProviderDescriptorDigest,
                StringComparison.Ordinal) ||
            requested.ProviderBindings.Length != adopted.ProviderBindings.Length)
            return false;

        // ToDictionary throws if two adopted bindings share a ResourceBindingId.
        var adoptedByResource = adopted.ProviderBindings.ToDictionary(
            binding => binding.ResourceBindingId,
            StringComparer.Ordinal);

        foreach (var requestedBinding in requested.ProviderBindings)
        {
            if (!adoptedByResource.TryGetValue(
                    requestedBinding.ResourceBindingId,
                    out var adoptedBinding) ||
                !string.Equals(requestedBinding.ProviderId,
                    adoptedBinding.ProviderId,
                    StringComparison.Ordinal) ||
                !string.Equals(requestedBinding.ResourceType,
                    adoptedBinding.ResourceType,
                    StringComparison.Ordinal) ||
                !string.Equals(requestedBinding.IntegrationAccountId,
                    adoptedBinding.IntegrationAccountId,
                    StringComparison.Ordinal) ||
                !string.Equals(requestedBinding.HeaderName,
                    adoptedBinding.HeaderName,
                    StringComparison.Ordinal) ||
                !string.Equals(requestedBinding.HeaderValuePrefix,
                    adoptedBinding.HeaderValuePrefix,
                    StringComparison.Ordinal) ||
                !string.Equals(requestedBinding.CredentialBinding,
                    adoptedBinding.CredentialBinding,
                    StringComparison.Ordinal) ||
                !string.Equals(requestedBinding.Audience,
                    adoptedBinding.Audience,
                    StringComparison.Ordinal) ||
                requestedBinding.Required != adoptedBinding.Required ||
                !requestedBinding.RequiredScopes
                    .Order(StringComparer.Ordinal)
                    .SequenceEqual(adoptedBinding.RequiredScopes
                        .Order(StringComparer.Ordinal)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// A null Error means success. Detail carries the name of the rejected server when one is
    /// known.
    /// </summary>
    internal sealed record SessionOutcome(McpSessionConfig? Config, string? Error, string? Detail);
    internal sealed record TestOutcome(JsonElement? Body, string? Error, string? Detail);
}
