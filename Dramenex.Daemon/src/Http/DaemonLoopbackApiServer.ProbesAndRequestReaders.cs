/*
 * Validates JSON request bodies for the loopback API and runs concurrent TCP reachability probes
 * against host:port targets. The field readers try each alias name in order and return the first
 * usable value; the Require variants throw LocalHttpBadRequestException naming the first alias.
 * Workflow caller checks are layered: the specific checks pin exact action sets, resource-kind
 * sets and principal formats, and RequireWorkflowCaller matches the declared caller against its
 * registered application and demands the action and resources. Each authority failure throws
 * UnauthorizedAccessException carrying a short code string. The import and distill parsers build
 * request records and skip malformed entries.
 */
using Dramenex.Hosting.Abstractions;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using JsonValueKind = System.Text.Json.JsonValueKind;
using Dramenex.Auth;
using Dramenex.Contracts;
using Dramenex.Contracts.Workflow;
using Dramenex.CodeAgent;
using Dramenex.Crypto;
using Dramenex.Daemon.Browser;
using Dramenex.Daemon.Import;
using Dramenex.Daemon.Import.Distill;
using Dramenex.Daemon.Mcp;
using Dramenex.Daemon.Sessions;
using Dramenex.PlatformServices;
using Dramenex.ServiceCatalog;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.AI;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Security.Cryptography;
using Dramenex.Wire;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
    /// <summary>
    /// Every parsed target is probed at the same time with the same timeout, and the result is
    /// keyed "host:port". DistinctBy uses a case-insensitive key, so "Host:443" and "host:443" are
    /// both probed but only the first result is kept, which keeps ToDictionary from throwing on a
    /// duplicate key. An absent or empty hosts array yields ok with an empty targets map.
    /// </summary>
    private async Task<object?> IntegrationProbeAsync(JsonElement body, CancellationToken ct)
    {
        var targets = ParseProbeTargets(body);
        // The default is 3000 ms, and a supplied value is clamped to the range 100–30000, e.g. 50
        // becomes 100 and 60000 becomes 30000. A fractional value such as 2.5 fails TryGetInt32
        // and leaves the default in place.
        var timeoutMs = 3000;
        if (body.TryGetProperty("timeoutMs", out var timeoutProp)
            && timeoutProp.ValueKind == JsonValueKind.Number
            && timeoutProp.TryGetInt32(out var parsedTimeout))
        {
            timeoutMs = Math.Clamp(parsedTimeout, 100, 30000);
        }
        var timeout = TimeSpan.FromMilliseconds(timeoutMs);
        // ProbeTargetAsync turns every exception into a result, so one failing host does not fault
        // WhenAll or hide the results for the other hosts.
        var results = await Task.WhenAll(targets.Select(target => ProbeTargetAsync(target, timeout, ct))).ConfigureAwait(false);
        return new
        {
            ok = true,
            targets = results.DistinctBy(item => $"{item.Target.Host}:{item.Target.Port}", StringComparer.OrdinalIgnoreCase).ToDictionary(
                item => $"{item.Target.Host}:{item.Target.Port}",
                item => new
                {
                    reachable = item.Result.Reachable,
                    latencyMs = item.Result.LatencyMs,
                    error = item.Result.Error,
                },
                StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Each element of "hosts" is either a string holding a comma-separated list or an object with
    /// host and an optional port. A missing or non-array "hosts" yields no targets. In the object
    /// form, a port that is missing or outside 1–65535 falls back to 443, e.g.
    /// {"host":"h","port":70000} becomes h:443.
    /// </summary>
    private static IReadOnlyList<ProbeHostPort> ParseProbeTargets(JsonElement body)
    {
        if (!body.TryGetProperty("hosts", out var hostsProp) || hostsProp.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        var targets = new List<ProbeHostPort>();
        foreach (var item in hostsProp.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                targets.AddRange(ParseHostList(item.GetString() ?? ""));
                continue;
            }
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("host", out var hostValue)
                || hostValue.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            var host = hostValue.GetString();
            if (string.IsNullOrWhiteSpace(host))
            {
                continue;
            }
            var port = 443;
            if (item.TryGetProperty("port", out var portValue)
                && portValue.ValueKind == JsonValueKind.Number
                && portValue.TryGetInt32(out var parsedPort)
                && parsedPort is > 0 and <= 65535)
            {
                port = parsedPort;
            }
            targets.Add(new ProbeHostPort(host, port));
        }
        return targets;
    }

    /// <summary>
    /// The string form is stricter than the object form: "a, b:8080, c:bad, d:0" gives a:443 and
    /// b:8080, and drops c and d because they carry an explicit but invalid port.
    /// </summary>
    private static IReadOnlyList<ProbeHostPort> ParseHostList(string csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
        {
            return [];
        }
        var targets = new List<ProbeHostPort>();
        foreach (var part in csv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // The split is capped at two pieces, so "h:1:2" gives "h" and "1:2". That port fails
            // to parse and the entry is dropped. An IPv6 literal such as "::1" yields an empty
            // host and is skipped.
            var segments = part.Split(':', 2, StringSplitOptions.TrimEntries);
            if (segments.Length == 0 || string.IsNullOrWhiteSpace(segments[0]))
            {
                continue;
            }
            var port = 443;
            if (segments.Length == 2 && int.TryParse(segments[1], out var parsedPort) && parsedPort is > 0 and <= 65535)
            {
                port = parsedPort;
            }
            else if (segments.Length == 2)
            {
                continue;
            }
            targets.Add(new ProbeHostPort(segments[0], port));
        }
        return targets;
    }

    /// <summary>
    /// The stopwatch starts before ConnectAsync, so the latency includes host-name resolution as
    /// well as the TCP handshake. The cast truncates fractions, e.g. 12.9 ms is reported as 12.
    /// </summary>
    private static async Task<(ProbeHostPort Target, ProbeResult Result)> ProbeTargetAsync(
        ProbeHostPort target,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient();
            // The linked source fires either on the caller's cancellation or after the per-target
            // timeout. The exception filter below uses this to tell the two cases apart.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            await client.ConnectAsync(target.Host, target.Port, timeoutCts.Token).ConfigureAwait(false);
            sw.Stop();
            return (target, new ProbeResult(Reachable: true, LatencyMs: Math.Max(0, (long)sw.Elapsed.TotalMilliseconds), Error: null));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            sw.Stop();
            return (target, new ProbeResult(Reachable: false, LatencyMs: Math.Max(0, (long)sw.Elapsed.TotalMilliseconds), Error: "timeout"));
        }
        catch (Exception ex)
        {
            sw.Stop();
            return (target, new ProbeResult(Reachable: false, LatencyMs: Math.Max(0, (long)sw.Elapsed.TotalMilliseconds), Error: ex.Message));
        }
    }

    /// <summary>
    /// The scope is read before the delegate runs, so a missing identifier fails the request
    /// without touching the shared _browserSessions manager.
    /// </summary>
    private async Task<object?> BrowserTabsAsync(JsonElement body, CancellationToken ct,
        Func<BrowserSessionManager, BrowserScope, CancellationToken, Task<IReadOnlyList<BrowserTabInfo>>> operation)
    {
        var scope = ReadBrowserScope(body);
        return await operation(_browserSessions, scope, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// All four identifiers are required, each under a camelCase or snake_case name. They are read
    /// in argument order, so the first missing one is the one named in the error.
    /// </summary>
    private static BrowserScope ReadBrowserScope(JsonElement body) => new(
        RequireString(body, "browserSessionId", "browser_session_id"),
        RequireString(body, "accountId", "account_id"),
        RequireString(body, "machineId", "machine_id"),
        RequireString(body, "sessionId", "session_id"));

    /// <summary>
    /// The value is trimmed and lower-cased before matching, so " Managed-Chrome " maps to
    /// ManagedChrome. Any other value is a bad request.
    /// </summary>
    private static BrowserSessionKind ParseBrowserKind(string value) => value.Trim().ToLowerInvariant() switch
    {
        "dramenex" => BrowserSessionKind.Dramenex,
        "managed-chrome" => BrowserSessionKind.ManagedChrome,
        _ => throw new LocalHttpBadRequestException("kind must be dramenex or managed-chrome"),
    };

    /// <summary>
    /// An alias that is present but non-numeric or non-finite does not stop the search, and the
    /// next alias is tried. The error names only names[0].
    /// </summary>
    private static double RequireNumber(JsonElement body, params string[] names)
    {
        foreach (var name in names)
        {
            if (body.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetDouble(out var parsed)
                && double.IsFinite(parsed))
            {
                return parsed;
            }
        }
        throw new LocalHttpBadRequestException($"{names[0]} is required");
    }

    /// <summary>
    /// Only JSON numbers that fit an Int32 are accepted. 1.5, 3000000000 and the string "5" all
    /// count as missing, unlike GetOptionalInt, which accepts numeric strings.
    /// </summary>
    private static int RequireInt(JsonElement body, params string[] names)
    {
        foreach (var name in names)
        {
            if (body.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out var parsed))
            {
                return parsed;
            }
        }
        throw new LocalHttpBadRequestException($"{names[0]} is required");
    }

    private static string? GetOptionalString(JsonElement body, params string[] names) => GetString(body, names);

    /// <summary>
    /// Empty or whitespace-only strings are treated as absent, so the next alias is tried. A value
    /// that is returned is not trimmed, so " x " comes back as it was given.
    /// </summary>
    private static string? GetString(JsonElement body, params string[] names)
    {
        foreach (var name in names)
        {
            if (body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            {
                var parsed = value.GetString();
                if (!string.IsNullOrWhiteSpace(parsed))
                {
                    return parsed;
                }
            }
        }
        return null;
    }

    internal static string RequireString(JsonElement body, params string[] names)
        => GetString(body, names) ?? throw new LocalHttpBadRequestException($"{names[0]} is required");

    /// <summary>
    /// Declaring even one action or resource kind beyond exactly machine.terminal.use over
    /// workspace and target is rejected as expanded authority, even when the registered application
    /// would allow it. ReadCallerValues removes duplicates first, so
    /// ["workspace","workspace","target"] still matches.
    /// </summary>
    private static void RequireNativeWorkCaller(JsonElement body, string accountId, string workspaceId, string targetId)
    {
        if (!body.TryGetProperty("caller", out var caller)) throw new UnauthorizedAccessException("workflow_caller_required");
        var actions = ReadCallerValues(caller, "allowedActions").ToHashSet(StringComparer.Ordinal);
        var resourceKinds = ReadCallerValues(caller, "allowedResourceKinds").ToHashSet(StringComparer.Ordinal);
        if (!actions.SetEquals(["machine.terminal.use"]) || !resourceKinds.SetEquals(["workspace", "target"]))
        {
            throw new UnauthorizedAccessException("workflow_caller_expanded_authority");
        }
        RequireWorkflowCaller(body, accountId, "machine.terminal.use", [
            AuthorizationResource.ForWorkspace(accountId, workspaceId),
            AuthorizationResource.ForTarget(accountId, targetId)
        ]);
    }
    /// <summary>
    /// The caller's accountId must equal the route account, principalKind must be "workflow",
    /// principalId must start with "workflow-vnext:", and applicationId must be the fixed runtime
    /// id. Every declared action and resource kind must lie within the registered application's
    /// sets, and empty lists are rejected. The resulting context grants only what the caller
    /// declared, and the action and each resource are then demanded against it.
    /// </summary>
    private static AuthorizedAccountContext RequireWorkflowCaller(JsonElement body, string accountId, string action, params AuthorizationResource[] resources)
    {
        if (!body.TryGetProperty("caller", out var caller) || caller.ValueKind != JsonValueKind.Object) throw new UnauthorizedAccessException("workflow_caller_required");
        var callerAccount = GetString(caller, "accountId");
        var principalId = GetString(caller, "principalId");
        var principalKind = GetString(caller, "principalKind");
        var applicationId = GetString(caller, "applicationId");
        // The IsNullOrWhiteSpace test comes before StartsWith, so a missing principalId is
        // rejected here instead of throwing a null dereference.
        if (!string.Equals(callerAccount, accountId, StringComparison.Ordinal) || !string.Equals(principalKind, "workflow", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(principalId) || !principalId.StartsWith("workflow-vnext:", StringComparison.Ordinal)
            || !string.Equals(applicationId, "app.dramenex-workflow-runtime", StringComparison.Ordinal)) throw new UnauthorizedAccessException("workflow_caller_invalid");
        RegisteredApplication application;
        // Any lookup failure maps to the same invalid-caller code, so the request never sees the
        // registry's own exception.
        try { application = RegisteredApplications.Get(applicationId); } catch (Exception) { throw new UnauthorizedAccessException("workflow_caller_invalid"); }
        var actions = ReadCallerValues(caller, "allowedActions");
        var resourceKinds = ReadCallerValues(caller, "allowedResourceKinds");
        if (actions.Count == 0 || actions.Any(value => !application.Actions.Contains(value)) || resourceKinds.Count == 0 || resourceKinds.Any(value => !application.ResourceKinds.Contains(value))) throw new UnauthorizedAccessException("workflow_caller_expanded_authority");
        // Allowed actions and resource kinds come from the caller's declaration, not from the
        // application, so Demand below checks the narrower set.
        var context = new AuthorizedAccountContext(accountId, principalId, principalKind, null, null, 1, 1, 1,
            new HashSet<string>(actions, StringComparer.Ordinal), application.Id, application.Profile, application.Audience, new HashSet<string>(resourceKinds, StringComparer.Ordinal));
        // AccountAuthorizationException is rewrapped with its own code, so every authority failure
        // leaves this method as UnauthorizedAccessException.
        try { context.Demand(action); foreach (var resource in resources) context.DemandResource(resource); }
        catch (AccountAuthorizationException ex) { throw new UnauthorizedAccessException(ex.Code, ex); }
        return context;
    }

    /// <summary>
    /// The general check runs first, so its codes take precedence. The typed caller must then agree
    /// with both the context and the expected values. For instance i1, run r1 and version v1, the
    /// principal must be "workflow-vnext:i1:r1:v1". Actions must be exactly the single entry
    /// sessions.execute, and resource kinds exactly the seven listed. operationKey is recomputed
    /// from run, node, attempt and "effect", and turnId is recomputed from operationKey. Any
    /// mismatch yields a single code.
    /// </summary>
    private static void RequireWorkflowSessionTurnCaller(JsonElement body, string accountId, string machineId,
        WorkflowAgentEventCaller? caller, WorkflowVNextSessionTurnTarget target, string workflowId, string instanceId,
        string versionId, string runId, string nodeId, int attemptNumber, string executionOwner,
        long writerFencingToken, string operationKey, string turnId)
    {
        var context = RequireWorkflowCaller(body, accountId, "sessions.execute",
            AuthorizationResource.ForProject(accountId, target.ProjectId),
            AuthorizationResource.ForWorkspace(accountId, target.WorkspaceId),
            AuthorizationResource.ForTarget(accountId, target.TargetId));
        var expectedPrincipal = $"workflow-vnext:{instanceId}:{runId}:{versionId}";
        var resourceKinds = new HashSet<string>(["account", "project", "workspace", "target", "workflow", "execution", "session"], StringComparer.Ordinal);
        if (caller is null || caller.AccountId != accountId || caller.AccountId != context.AccountId
            || caller.PrincipalId != expectedPrincipal || caller.PrincipalId != context.PrincipalId
            || caller.PrincipalKind != "workflow" || caller.PrincipalKind != context.PrincipalKind
            || caller.ApplicationId != "app.dramenex-workflow-runtime" || caller.ApplicationId != context.ApplicationId
            || caller.AllowedActions is null || !caller.AllowedActions.SequenceEqual(["sessions.execute"], StringComparer.Ordinal)
            || !context.AllowedActions.SetEquals(caller.AllowedActions)
            || caller.AllowedResourceKinds is null || !resourceKinds.SetEquals(caller.AllowedResourceKinds)
            || context.AllowedResourceKinds is null || !context.AllowedResourceKinds.SetEquals(caller.AllowedResourceKinds)
            || string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(target.SessionId)
            || string.IsNullOrWhiteSpace(workflowId) || string.IsNullOrWhiteSpace(executionOwner)
            || attemptNumber < 1 || writerFencingToken < 1
            || operationKey != WorkflowVNextReceipts.OperationKey(runId, nodeId, attemptNumber, "effect")
            || turnId != WorkflowVNextSessionTurnPolicy.ComputeTurnId(operationKey))
        {
            throw new UnauthorizedAccessException("workflow_session_turn_authority_invalid");
        }
    }

    /// <summary>
    /// The identity parts are joined with ':' into the expected principal, so a colon inside one
    /// part could let different ids give the same string. For example, instance "a:b" with
    /// activation "c" would collide with instance "a" with activation "b:c". Blank parts are
    /// rejected for the same reason.
    /// </summary>
    private static AuthorizedAccountContext RequireWorkflowActivationCaller(JsonElement body, string accountId,
        string workspaceId, string workflowId, string instanceId, string activationId, string versionId)
    {
        if (new[] { workspaceId, workflowId, instanceId, activationId, versionId }
            .Any(value => string.IsNullOrWhiteSpace(value) || value.Contains(':')))
        {
            throw new UnauthorizedAccessException("workflow_activation_identity_invalid");
        }
        if (!body.TryGetProperty("caller", out var caller) || caller.ValueKind != JsonValueKind.Object)
        {
            throw new UnauthorizedAccessException("workflow_caller_required");
        }
        // This principal also starts with "workflow-vnext:", which lets it pass the prefix check
        // in RequireWorkflowCaller below.
        var expectedPrincipal = $"workflow-vnext:service:{instanceId}:{activationId}:{versionId}";
        if (!string.Equals(GetString(caller, "principalId"), expectedPrincipal, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("workflow_activation_principal_mismatch");
        }
        var actions = ReadCallerValues(caller, "allowedActions");
        var resourceKinds = ReadCallerValues(caller, "allowedResourceKinds");
        var allowedActions = new HashSet<string>(["integrations.read"], StringComparer.Ordinal);
        var allowedResourceKinds = new HashSet<string>(["account", "workspace", "workflow"], StringComparer.Ordinal);
        // SetEquals requires an exact match. Omitting account or adding a fourth kind both fail
        // here, before the general check runs.
        if (!allowedActions.SetEquals(actions) || !allowedResourceKinds.SetEquals(resourceKinds))
        {
            throw new UnauthorizedAccessException("workflow_activation_authority_expanded");
        }
        return RequireWorkflowCaller(body, accountId, "integrations.read", [
            AuthorizationResource.ForAccount(accountId),
            AuthorizationResource.ForWorkspace(accountId, workspaceId),
            AuthorizationResource.ForWorkflow(accountId, workflowId, null, workspaceId)
        ]);
    }

    /// <summary>
    /// A missing or non-array property yields an empty list. Non-string and blank entries are
    /// dropped and duplicates are removed with ordinal comparison. An empty result makes
    /// RequireWorkflowCaller reject the caller.
    /// </summary>
    private static IReadOnlyList<string> ReadCallerValues(JsonElement caller, string name)
    {
        if (!caller.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array) return [];
        return array.EnumerateArray()
            .Where(value => value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
            .Select(value => value.GetString()!).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Both separators are checked on every platform. "src/a.txt" and "a//b" pass, because empty
    /// segments are removed. "./a", "src/../x", "/etc" and "\\x" fail. A lone "." passes only when
    /// allowCurrentDirectory is set.
    /// </summary>
    private static bool IsWorkspaceRelativePath(string path, bool allowCurrentDirectory = false) =>
        !string.IsNullOrWhiteSpace(path) && !Path.IsPathRooted(path) && path[0] is not ('/' or '\\') && !path.Contains('\0') &&
        ((allowCurrentDirectory && path == ".") ||
        path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
            .All(segment => segment != "." && segment != ".."));

    /// <summary>
    /// Both separator kinds are mapped to the platform separator, so "a/b\\c" becomes "a/b/c" on
    /// Linux. Nothing is validated here, so IsWorkspaceRelativePath is the check for unsafe
    /// segments.
    /// </summary>
    private static string NormalizeWorkspacePath(string path) =>
        path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);

    /// <summary>
    /// Values saturate instead of overflowing, e.g. 5000000000 becomes 2147483647. Negative and
    /// missing values become 0.
    /// </summary>
    private static int GetNonNegativeInt(JsonElement body, params string[] names)
    {
        var value = GetNonNegativeLong(body, names);
        return value <= int.MaxValue ? (int)value : int.MaxValue;
    }

    /// <summary>
    /// Numbers and numeric strings are both accepted. Unlike the non-negative readers, negatives
    /// pass through unchanged. An alias that is present but unparsable is skipped, and if no alias
    /// parses the fallback is returned.
    /// </summary>
    private static int GetOptionalInt(JsonElement body, int fallback, params string[] names)
    {
        foreach (var name in names)
        {
            if (!body.TryGetProperty(name, out var value))
            {
                continue;
            }
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed))
            {
                return parsed;
            }
            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out parsed))
            {
                return parsed;
            }
        }
        return fallback;
    }

    /// <summary>
    /// A negative value such as "-5" clamps to 0, and a missing value also gives 0, so the caller
    /// cannot tell absence from zero.
    /// </summary>
    private static long GetNonNegativeLong(JsonElement body, params string[] names)
    {
        foreach (var name in names)
        {
            if (!body.TryGetProperty(name, out var value))
            {
                continue;
            }
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var parsed))
            {
                return Math.Max(0, parsed);
            }
            if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out parsed))
            {
                return Math.Max(0, parsed);
            }
        }
        return 0;
    }

    /// <summary>
    /// JSON booleans and the strings "true" or "false" are accepted, and bool.TryParse ignores
    /// case. Values such as 1 or "yes" are skipped, and the default is false.
    /// </summary>
    private static bool GetBool(JsonElement body, params string[] names)
    {
        foreach (var name in names)
        {
            if (!body.TryGetProperty(name, out var value))
            {
                continue;
            }
            if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return value.GetBoolean();
            }
            if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed))
            {
                return parsed;
            }
        }
        return false;
    }

    /// <summary>
    /// createMissingProjects defaults to false when it is absent or not a boolean.
    /// </summary>
    private static ImportRunRequest ParseImportRunRequest(JsonElement body)
        => new(ParseImportSelection(body),
            ParseImportProjectDecisions(body),
            GetBool(body, "createMissingProjects", "create_missing_projects"));

    /// <summary>
    /// A source entry needs both tool, parsed case-insensitively as ImportSourceTool, and sourceId.
    /// Entries missing either, or with an unknown tool, are dropped without an error.
    /// </summary>
    private static DistillRunRequest ParseDistillRunRequest(JsonElement body)
    {
        var sources = new List<DistillSourceRef>();
        if (body.TryGetProperty("sources", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var toolValue = GetString(item, "tool");
                var sourceId = GetString(item, "sourceId", "source_id");
                if (string.IsNullOrWhiteSpace(toolValue) || string.IsNullOrWhiteSpace(sourceId) ||
                    !Enum.TryParse<ImportSourceTool>(toolValue, ignoreCase: true, out var tool))
                {
                    continue;
                }
                sources.Add(new DistillSourceRef(
                    tool,
                    sourceId,
                    GetString(item, "title"),
                    GetString(item, "cwd")));
            }
        }
        // The fallback also applies when "sources" exists but every entry in it was rejected.
        if (sources.Count == 0)
        {
            // Fall back to the import `selection` shape so a client can reuse
            // the same candidate payload for both routes.
            foreach (var selected in ParseImportSelection(body))
            {
                sources.Add(new DistillSourceRef(selected.Tool, selected.SourceId, selected.Title, selected.Cwd));
            }
        }
        // The mode is trimmed and lower-cased, and any unrecognised value means Facts. So "PACK "
        // gives Pack and "summary" gives Facts.
        var modeText = GetString(body, "mode") ?? "facts";
        var mode = modeText.Trim().ToLowerInvariant() switch
        {
            "pack" => DistillMode.Pack,
            "both" => DistillMode.Both,
            _ => DistillMode.Facts,
        };
        return new DistillRunRequest(
            sources,
            GetString(body, "projectId", "project_id"),
            GetString(body, "workspaceId", "workspace_id"),
            GetString(body, "projectGroupId", "project_group_id"),
            mode);
    }

    /// <summary>
    /// The run id is required under any of three aliases. A fact without an id is skipped, and a
    /// missing or unparsable status becomes Proposed. Text is optional and may be null.
    /// </summary>
    private static DistillCommitRequest ParseDistillCommitRequest(JsonElement body)
    {
        var runId = RequireString(body, "distillRunId", "runId", "run_id");
        var facts = new List<DistillFactCommit>();
        if (body.TryGetProperty("facts", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var id = GetString(item, "id");
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }
                var statusText = GetString(item, "status") ?? "proposed";
                if (!Enum.TryParse<DistillFactStatus>(statusText, ignoreCase: true, out var status))
                {
                    status = DistillFactStatus.Proposed;
                }
                facts.Add(new DistillFactCommit(id, status, GetString(item, "text")));
            }
        }
        return new DistillCommitRequest(runId, facts, GetString(body, "workspaceId", "workspace_id"));
    }

    /// <summary>
    /// Entries follow the same tool and sourceId rules as distill sources. messageCount saturates
    /// at int.MaxValue, approxBytes is clamped to be non-negative, and both default to 0 when
    /// absent.
    /// </summary>
    private static IReadOnlyList<ImportSelection> ParseImportSelection(JsonElement body)
    {
        var selection = new List<ImportSelection>();
        if (!body.TryGetProperty("selection", out var list) || list.ValueKind != JsonValueKind.Array)
        {
            return selection;
        }

        foreach (var item in list.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var toolValue = GetString(item, "tool");
            var sourceId = GetString(item, "sourceId", "source_id");
            if (string.IsNullOrWhiteSpace(toolValue) || string.IsNullOrWhiteSpace(sourceId) ||
                !Enum.TryParse<ImportSourceTool>(toolValue, ignoreCase: true, out var tool))
            {
                continue;
            }
            selection.Add(new ImportSelection(
                tool,
                sourceId,
                GetString(item, "title"),
                GetString(item, "cwd"),
                GetNonNegativeInt(item, "messageCount", "message_count"),
                GetNonNegativeLong(item, "approxBytes", "approx_bytes"),
                GetString(item, "projectGroupId", "project_group_id")));
        }
        return selection;
    }
}
