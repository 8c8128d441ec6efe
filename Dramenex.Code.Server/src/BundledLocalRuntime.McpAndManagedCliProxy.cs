/*
 * Backs the bundled local runtime's MCP, machine and managed CLI proxy endpoints. It checks client
 * MCP session configs against stored credential profiles and scopes MCP connection tests to the
 * account's own servers. It keeps session folders inside the workspace, parses daemon directory
 * listings and merges local machine descriptors with account memberships. It reads and cleans up
 * managed CLI proxy runtimes from daemon replies, and projects provider families and execution
 * host capabilities into anonymous JSON-ready objects.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Daemon.Mcp;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Builds a SecureMcpResolution from an optional JSON config; the third value is an error code,
    /// and the fourth is always null on every path here. Any rejected server aborts the whole
    /// config with empty bindings, so a partial binding list is never returned.
    /// </summary>
    private static SecureMcpResolution ResolveSecureMcpConfig(
        BundledLocalDataStore store,
        string accountId,
        JsonElement? element)
    {
        // A missing element, or a JSON undefined or null value, means no MCP was requested: no
        // config, no bindings and no error.
        if (!element.HasValue || element.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return new(null, Array.Empty<McpCredentialBinding>(), null, null);
        McpSessionConfig config;
        try
        {
            // The null fallback keeps config non-null for the checks below, while malformed JSON
            // becomes an invalid_mcp_config error.
            config = element.Value.Deserialize<McpSessionConfig>(JsonOptions) ?? new McpSessionConfig();
        }
        catch (JsonException)
        {
            return new(null, Array.Empty<McpCredentialBinding>(), "invalid_mcp_config", null);
        }
        // At most 32 servers are accepted; a config with 33 is rejected as a whole.
        if (config.Servers.Count > 32)
            return new(null, Array.Empty<McpCredentialBinding>(), "invalid_mcp_config", null);
        var bindings = new List<McpCredentialBinding>();
        // Tracks credential account ids across all servers with an ordinal comparison, so one
        // stored profile can back at most one server.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (name, server) in config.Servers)
        {
            // Raw env vars or headers on any server reject the whole config, so secrets can only
            // reach a server through a stored profile; blank names and names over 100 characters
            // are rejected too.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 100 || server.Env.Count > 0 || server.Headers.Count > 0)
                return new(null, Array.Empty<McpCredentialBinding>(), "raw_mcp_credentials_forbidden", null);
            // Only servers with no provider bindings and a credential account id are checked and
            // bound; all other servers pass through without producing a binding.
            if (server.ProviderBindings.Length == 0 && !string.IsNullOrWhiteSpace(server.CredentialAccountId))
            {
                if (!seen.Add(server.CredentialAccountId))
                    return new(null, Array.Empty<McpCredentialBinding>(), "duplicate_mcp_credential_binding", null);
                var profile = store.GetMcpCredentialProfile(accountId, server.CredentialAccountId);
                // A server named " GitHub " yields "mcp-github", which must equal the profile's
                // provider ignoring case.
                var normalizedProvider = "mcp-" + name.Trim().ToLowerInvariant();
                // A profile counts as owned only if it has a matching provider and a non-blank
                // "token" secret, and the server's URL matches the endpoint tied to that profile.
                var owned = profile is not null
                    && string.Equals(profile.Provider, normalizedProvider, StringComparison.OrdinalIgnoreCase)
                    && profile.Secrets.TryGetValue("token", out var token)
                    && !string.IsNullOrWhiteSpace(token)
                    && McpCredentialEndpointMatches(name, server.Url, profile.Secrets);
                if (profile is null || !owned)
                    return new(null, Array.Empty<McpCredentialBinding>(), "invalid_mcp_credential_binding", null);
                // Uses the same trimmed, lowercased name, so the binding key for " GitHub " is
                // "mcp:github".
                bindings.Add(new(server.CredentialAccountId, "mcp:" + name.Trim().ToLowerInvariant()));
            }
        }
        return new(config, bindings, null, null);
    }

    /// <summary>Resolves one account's enabled user-owned user MCP servers; an unwired host means none.</summary>
    private static async Task<IReadOnlyDictionary<string, McpServerConfig>> LoadUserOwnedMcpAsync(
        HttpContext http, string accountId)
    {
        // A host without UserMcpServerService registered yields an empty ordinal dictionary
        // instead of failing the request.
        if (http.RequestServices.GetService<UserMcpServerService>() is not { } userMcp)
            return new Dictionary<string, McpServerConfig>(StringComparer.Ordinal);
        return await userMcp.ResolveEnabledAsync(accountId, http.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>
    /// Scopes a no-persist connection test payload to one account's enabled user-owned servers.
    /// </summary>
    private static async Task<(JsonElement? Body, IResult? Rejection)> ScopeMcpTestAsync(
        HttpContext http, string accountId, JsonElement? body)
    {
        var owned = await LoadUserOwnedMcpAsync(http, accountId).ConfigureAwait(false);
        // A policy error becomes a 400 JSON response carrying error and detail, and the scoped
        // body is then null; on success the rejection is null.
        var scoped = UserOwnedMcpPolicy.ScopeTest(body, owned);
        return scoped.Error is null
            ? (scoped.Body, null)
            : (null, Results.Json(new { error = scoped.Error, detail = scoped.Detail }, statusCode: 400));
    }

    internal static bool McpCredentialEndpointMatches(
        string serverName,
        string configuredUrl,
        IReadOnlyDictionary<string, string> secrets)
    {
        if (!Uri.TryCreate(configuredUrl, UriKind.Absolute, out var server) || !IsSafeMcpCredentialEndpoint(server))
            return false;
        // Any other name maps to null, and Uri.TryCreate fails on null, so the method returns
        // false.
        string? expected = serverName.Trim().ToLowerInvariant() switch
        {
            "github" => "https://api.githubcopilot.com/mcp/",
            "gitlab" => secrets.GetValueOrDefault("mcpUrl"),
            _ => null,
        };
        return Uri.TryCreate(expected, UriKind.Absolute, out var endpoint)
            && IsSafeMcpCredentialEndpoint(endpoint)
            && Uri.Compare(
                server,
                endpoint,
                UriComponents.HttpRequestUrl,
                UriFormat.SafeUnescaped,
                StringComparison.OrdinalIgnoreCase) == 0;
    }

    private static bool IsSafeMcpCredentialEndpoint(Uri endpoint)
    {
        return (string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || (string.Equals(endpoint.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    && endpoint.IsLoopback))
            && string.IsNullOrEmpty(endpoint.UserInfo)
            && string.IsNullOrEmpty(endpoint.Query)
            && string.IsNullOrEmpty(endpoint.Fragment);
    }

    /// <summary>
    /// Checks run in this order and stop at the first failure, each setting a user-facing message
    /// in error. resolvedCwd should be read only when true is returned.
    /// </summary>
    internal static bool TryResolveSessionWorkspaceCwd(
        string workspaceRoot,
        string requestedCwd,
        out string resolvedCwd,
        out string? error)
    {
        resolvedCwd = string.Empty;
        error = null;
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            error = "The selected workspace has no folder.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(requestedCwd))
        {
            error = "A session working folder is required.";
            return false;
        }
        if (!Dramenex.Auth.ExecutionTargetPathPolicy.TryNormalizeAbsolute(
                workspaceRoot,
                out var normalizedRoot))
        {
            error = "The selected workspace folder is invalid.";
            return false;
        }
        // Containment is decided by ExecutionTargetPathPolicy.TryResolveWithin, which also
        // produces the resolved path written to resolvedCwd.
        if (!Dramenex.Auth.ExecutionTargetPathPolicy.TryResolveWithin(
                workspaceRoot,
                requestedCwd,
                out resolvedCwd))
        {
            error = "The session working folder must stay inside the selected workspace.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Keeps every object entry whatever its type, labels it "directory" and keeps the daemon's
    /// order. An entry missing a name or path is dropped, and a reply without an "entries" array
    /// yields an empty list.
    /// </summary>
    private static IReadOnlyList<MachineBrowseRoot> ParseMachineBrowseRoots(JsonElement? response)
    {
        if (!response.HasValue ||
            response.Value.ValueKind != JsonValueKind.Object ||
            !response.Value.TryGetProperty("entries", out var entries) ||
            entries.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<MachineBrowseRoot>();
        }
        return entries.EnumerateArray()
            .Where(entry => entry.ValueKind == JsonValueKind.Object)
            .Select(entry => new MachineBrowseRoot(
                entry.TryGetProperty("name", out var name) ? name.GetString() ?? string.Empty : string.Empty,
                entry.TryGetProperty("path", out var path) ? path.GetString() ?? string.Empty : string.Empty,
                "directory"))
            .Where(entry => entry.Name.Length > 0 && entry.Path.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// Unlike the roots parser, keeps only entries whose type is exactly "directory" and sorts them
    /// by name ignoring case.
    /// </summary>
    private static IReadOnlyList<MachineBrowseRoot> ParseMachineBrowseDirectories(JsonElement? response)
    {
        if (!response.HasValue ||
            response.Value.ValueKind != JsonValueKind.Object ||
            !response.Value.TryGetProperty("entries", out var entries) ||
            entries.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<MachineBrowseRoot>();
        }
        return entries.EnumerateArray()
            .Where(entry => entry.ValueKind == JsonValueKind.Object &&
                            entry.TryGetProperty("type", out var type) &&
                            string.Equals(type.GetString(), "directory", StringComparison.Ordinal))
            .Select(entry => new MachineBrowseRoot(
                entry.TryGetProperty("name", out var name) ? name.GetString() ?? string.Empty : string.Empty,
                entry.TryGetProperty("path", out var path) ? path.GetString() ?? string.Empty : string.Empty,
                "directory"))
            .Where(entry => entry.Name.Length > 0 && entry.Path.Length > 0)
            .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Checks the trimmed name, so " a " is judged as "a". Null, blank, ".", "..", names over 255
    /// characters, path separators, control characters and a trailing dot are rejected on every
    /// platform.
    /// </summary>
    internal static bool IsSafeDirectoryName(string? value)
    {
        var name = value?.Trim();
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name is "." or "..") return false;
        if (name.Contains('/', StringComparison.Ordinal) ||
            name.Contains('\\', StringComparison.Ordinal) ||
            name.Any(char.IsControl)) return false;
        if (name.EndsWith(".", StringComparison.Ordinal)) return false;
        if (OperatingSystem.IsWindows())
        {
            // The rest applies only on Windows: reserved punctuation and device names are refused
            // there.
            if (name.IndexOfAny(['<', '>', ':', '"', '|', '?', '*']) >= 0) return false;
            // The stem is the text before the first dot, so "aux.tar.gz" gives "AUX" and is
            // rejected. "COM1" through "COM9" and "LPT1" through "LPT9" are refused, but "COM0"
            // and "COM10" pass the length and digit test.
            var stem = name.Split('.', 2)[0].ToUpperInvariant();
            if (stem is "CON" or "PRN" or "AUX" or "NUL" ||
                (stem.Length == 4 && stem[3] is >= '1' and <= '9' &&
                 stem[..3] is "COM" or "LPT"))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Builds one view per unrevoked membership, in membership order. A machine with a local
    /// descriptor reuses it with the membership's priority and identity fields; any other machine
    /// gets a view built only from membership data.
    /// </summary>
    internal static IReadOnlyList<object> BuildMachineViews(
        string homeDir,
        string accountId,
        IReadOnlyList<MachineListItem> memberships,
        RemoteDaemonControlBroker daemonControl)
    {
        // Local descriptors are keyed by machine id; account membership decides which machines are shown.
        var localByRuntimeAndId = new Dictionary<string, LocalMachineView>(StringComparer.Ordinal);
        foreach (var runtimeHomeDir in LocalDaemonProbe.ListRuntimeHomes(homeDir))
        {
            foreach (var machine in LocalDaemonProbe.ListMachines(runtimeHomeDir))
            {
                // When a machine id appears under several runtime homes, the one listed last
                // overwrites the others.
                localByRuntimeAndId[machine.Id] = machine;
            }
        }
        return memberships
            .Where(machine => !machine.RevokedAtMs.HasValue)
            .Select<MachineListItem, object>(machine =>
            {
                if (localByRuntimeAndId.TryGetValue(machine.MachineId, out var local))
                {
                    return local with
                    {
                        Priority = machine.Priority,
                        Metadata = AddMachineIdentityMetadata(local.Metadata, machine)
                    };
                }
                var createdAtMs = machine.CreatedAtMs;
                // A machine never seen falls back to its creation time, so lastSeenAtMs,
                // updatedAtMs and lastPrunedAtMs are never null.
                var lastSeenAtMs = machine.LastSeenAtMs ?? createdAtMs;
                // An active daemon control connection decides both online and whether a launcher
                // with canWakeDaemon is offered; otherwise launcher is null.
                var control = daemonControl.IsActive(accountId, machine.MachineId);
                object metadata;
                try
                {
                    using var parsed = JsonDocument.Parse(machine.CapabilitiesJson);
                    // Clone copies the root out of the document before the using block disposes
                    // it; malformed capabilities JSON becomes an empty array instead of an error.
                    metadata = parsed.RootElement.Clone();
                }
                catch (JsonException)
                {
                    metadata = Array.Empty<object>();
                }
                return new
                {
                    id = machine.MachineId,
                    online = control,
                    lastSeenAtMs,
                    connectedAtMs = createdAtMs,
                    updatedAtMs = lastSeenAtMs,
                    priority = machine.Priority,
                    identity = new
                    {
                        name = string.IsNullOrWhiteSpace(machine.Label)
                            ? machine.MachineId
                            : machine.Label,
                        projectRoot = machine.ProjectRoot,
                        platform = machine.Platform,
                        capabilities = metadata,
                        signingPublicKey = machine.SigningPublicKey,
                        keyExchangePublicKey = machine.KeyExchangePublicKey,
                        hostInstanceId = machine.HostInstanceId,
                    },
                    launcher = control ? new { canWakeDaemon = true } : null,
                    descriptorCount = 1,
                    stalePruneCount = 0,
                    lastPrunedAtMs = lastSeenAtMs,
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Non-object metadata is dropped entirely. For object metadata
    /// {"os":"linux","projectRoot":"/a"}, "os" is kept and projectRoot takes the membership value,
    /// even when that value is null.
    /// </summary>
    private static object AddMachineIdentityMetadata(object metadata, MachineListItem membership)
    {
        // Additive: descriptor metadata is kept, but the account-owned identity values win on collision.
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        var source = JsonSerializer.SerializeToElement(metadata, JsonOptions);
        if (source.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in source.EnumerateObject())
            {
                values[property.Name] = property.Value.Clone();
            }
        }
        values["projectRoot"] = membership.ProjectRoot;
        values["signingPublicKey"] = membership.SigningPublicKey;
        values["keyExchangePublicKey"] = membership.KeyExchangePublicKey;
        values["hostInstanceId"] = membership.HostInstanceId;
        return values;
    }

    /// <summary>
    /// Parses the daemon's success envelope conservatively.
    /// </summary>
    internal static bool TryReadManagedCliProxyConnection(
        JsonElement? daemonResponse,
        out Dictionary<string, string> credentialValues,
        out string runtimeId,
        out string? accountHandle,
        out string? detail)
    {
        credentialValues = new Dictionary<string, string>(StringComparer.Ordinal);
        runtimeId = string.Empty;
        accountHandle = null;
        detail = null;
        // The out values are reset first, so a false return leaves an empty runtimeId and a null
        // handle; credentialValues may still be partly filled, so callers must rely on the return
        // value.
        if (!daemonResponse.HasValue || daemonResponse.Value.ValueKind != JsonValueKind.Object)
            return false;
        // Detail is read before the ok check, so a failed reply can still carry a message through
        // SafeProviderDiscoveryError.
        if (daemonResponse.Value.TryGetProperty("detail", out var responseDetail) &&
            responseDetail.ValueKind == JsonValueKind.String)
            detail = SafeProviderDiscoveryError(responseDetail.GetString());
        // Only the literal true counts as success; "ok": "true" or 1 is treated as failure.
        if (!daemonResponse.Value.TryGetProperty("ok", out var ok) ||
            ok.ValueKind != JsonValueKind.True ||
            !daemonResponse.Value.TryGetProperty("credentials", out var credentials) ||
            credentials.ValueKind != JsonValueKind.Object)
            return false;
        // Keeps only non-blank string credentials, trimmed; numbers, objects and blank strings are
        // silently dropped.
        foreach (var property in credentials.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(property.Value.GetString()))
                credentialValues[property.Name] = property.Value.GetString()!.Trim();
        }
        // Success needs a baseUrl accepted by the loopback check, a non-blank apiKey and a
        // managedRuntimeId of 32 lowercase hex characters.
        if (!credentialValues.TryGetValue("baseUrl", out var baseUrl) ||
            !ManagedCliProxyAccountService.IsSafeLoopbackBaseUrl(baseUrl) ||
            !credentialValues.TryGetValue("apiKey", out var managementKey) ||
            string.IsNullOrWhiteSpace(managementKey) ||
            !credentialValues.TryGetValue("managedRuntimeId", out var managedRuntimeId) ||
            !IsManagedCliProxyRuntimeId(managedRuntimeId))
            return false;
        runtimeId = managedRuntimeId;
        // The account handle is optional; leaving it out does not fail the read.
        if (daemonResponse.Value.TryGetProperty("accountHandle", out var returnedHandle) &&
            returnedHandle.ValueKind == JsonValueKind.String)
            accountHandle = returnedHandle.GetString()?.Trim();
        return true;
    }

    /// <summary>
    /// Cleanup path: every exception is swallowed and the daemon's result ignored, so a failed
    /// removal never masks the caller's own outcome.
    /// </summary>
    private static async Task RemoveManagedCliProxyRuntimeBestEffortAsync(
        DaemonLoopbackApiEndpoint daemonApi,
        string runtimeId)
    {
        try
        {
            _ = await RemoveManagedCliProxyRuntimeAsync(daemonApi, runtimeId).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private static async Task<bool> RemoveManagedCliProxyRuntimeAsync(
        DaemonLoopbackApiEndpoint daemonApi,
        string runtimeId)
    {
        // Posts the runtime id to the daemon's remove route without a caller cancellation token.
        var result = await DaemonLoopbackApiProxy.PostJsonAsync(
            daemonApi,
            "/llm/cliproxy/runtime/remove",
            null,
            JsonSerializer.SerializeToElement(new { managedRuntimeId = runtimeId }, JsonOptions),
            30_000,
            default).ConfigureAwait(false);
        // True only when the call succeeded and the daemon replied with an object whose "ok" is
        // the literal true.
        return result.Success &&
               result.Json is { ValueKind: JsonValueKind.Object } response &&
               response.TryGetProperty("ok", out var ok) &&
               ok.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Exact, case-sensitive match against three provider ids; the same ids are the only ones
    /// NativeCliProxyProviderKey accepts.
    /// </summary>
    private static bool IsManagedCliProxyProvider(string providerId)
    {
        return string.Equals(providerId, "cliproxy-gemini-oauth", StringComparison.Ordinal) ||
               string.Equals(providerId, "cliproxy-anthropic-oauth", StringComparison.Ordinal) ||
               string.Equals(providerId, "cliproxy-openai-oauth", StringComparison.Ordinal);
    }

    /// <summary>
    /// Lowercase hex only: "0123456789abcdef0123456789abcdef" passes, but the same value in
    /// uppercase or with 31 characters fails.
    /// </summary>
    private static bool IsManagedCliProxyRuntimeId(string value)
    {
        return value.Length == 32 && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Any other id throws ArgumentException, so callers should check IsManagedCliProxyProvider
    /// first.
    /// </summary>
    private static string NativeCliProxyProviderKey(string id) => id switch
    {
        "cliproxy-gemini-oauth" => "gemini",
        "cliproxy-anthropic-oauth" => "anthropic",
        "cliproxy-openai-oauth" => "openai",
        _ => throw new ArgumentException("Unsupported CLIProxy provider."),
    };

    private static object ProjectProviderFamily(
        Dramenex.ServiceCatalog.LlmProviderFamilyContribution family)
    {
        // The href drops the first seven characters, the length of "sha256:", without checking
        // them. A digest "sha256:ab12" gives "/v1/llm/provider-family-assets/ab12", and a digest
        // shorter than seven characters throws.
        static object ProjectAsset(
            Dramenex.ServiceCatalog.LlmProviderAssetReference asset) => new
            {
                path = asset.Path,
                mediaType = asset.MediaType,
                digest = asset.Digest,
                href = "/v1/llm/provider-family-assets/"
                    + asset.Digest[("sha256:".Length)..]
            };
        return new
        {
            id = family.Id,
            extensionId = family.ExtensionId,
            localId = family.LocalId,
            label = family.Label,
            description = family.Description,
            branding = new
            {
                monochromeSvg = ProjectAsset(family.Branding.MonochromeSvg),
                colorPng = ProjectAsset(family.Branding.ColorPng),
                accentColor = family.Branding.AccentColor
            }
        };
    }

    private static object[] BuildProviderExecutionHosts(bool nativeLiteRtAvailable = false)
    {
        // An Android target is detected either from the OS or from DRAMENEX_ANDROID_NATIVE_TARGET
        // set exactly to "1".
        var android = OperatingSystem.IsAndroid() ||
                      string.Equals(
                          Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_NATIVE_TARGET"), "1",
                          StringComparison.Ordinal);
        var executionCapabilities = new List<string>
        {
            "llm.execution.server",
            "network.https-egress"
        };
        // On Android, on-device execution is advertised only when a LiteRT token is attached, and
        // nativeLiteRtAvailable is ignored there. Elsewhere the flag adds on-device execution plus
        // local model download and the LiteRT runtime.
        if (android && AndroidLiteRtEndpoints.HasAttachedToken())
        {
            executionCapabilities.Add("llm.execution.on-device");
        }
        else if (!android && nativeLiteRtAvailable)
        {
            executionCapabilities.Add("llm.execution.on-device");
            executionCapabilities.Add("builtin.llm/local-model-download");
            executionCapabilities.Add("builtin.llm/local-litert-runtime");
        }
        return
        [
            new
            {
                // A single host entry is always returned, located on the server, with its name
                // chosen by the Android check.
                host = android ? "android-companion" : "code-web-server",
                location = "server",
                executionCapabilities
            }
        ];
    }
}
