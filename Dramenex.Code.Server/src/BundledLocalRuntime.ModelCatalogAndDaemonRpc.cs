/*
 * Reads JSON replies from the daemon loopback API, turns them into HTTP results or command
 * outcomes, finds which runtime home and daemon endpoint serve a machine, and builds the model
 * list a provider profile offers. ValidateWorkspaceEnsureAsync and the DaemonMachineRpc helpers
 * share one rule for success: the HTTP exchange succeeded and the JSON body carries "success":
 * true. ProbeProviderModelCatalogAsync takes the models the provider probe found and appends
 * user-defined ids. It then narrows listability and passes each model through AnnotateModelOptions
 * and ApplyCatalog, which merge limits and pricing from the profile's catalog. LookupCatalogEntry
 * also feeds ResolveCatalogAnalyticsRates with prices. BindGitProjectOperation checks a Git
 * request against its session and project and pins the request to the project's stored repository
 * and connection.
 */
using Dramenex.Analytics.Db;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.Code.Server;
using Dramenex.CodeAgent.Memory;
using Dramenex.Daemon;
using Dramenex.Daemon.Mcp;
using Dramenex.Daemon.Sessions;
using Dramenex.Extensions.Broker;
using Dramenex.Roaming;
using Dramenex.ServiceCatalog;
using Dramenex.Wire;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Channels;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Returns null when the daemon reports success, so the caller can go on; any other value is
    /// the response to send. Transport failures become a retryable 503, and a reply without
    /// "success": true becomes a 409 carrying domainErrorCode and the daemon's error text.
    /// </summary>
    internal static async Task<IResult?> ValidateWorkspaceEnsureAsync(
        Func<Task<DaemonLoopbackApiProxy.ForwardJsonResponse>> invoke,
        CancellationToken requestAborted = default,
        string domainErrorCode = "execution_environment_root_unavailable")
    {
        DaemonLoopbackApiProxy.ForwardJsonResponse remote;
        try
        {
            remote = await invoke().ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            // HttpRequestException means the loopback call itself failed, so the client is told
            // the daemon is unavailable and may retry.
            return Results.Json(
                new { error = "daemon_runtime_unavailable", retryable = true },
                statusCode: StatusCodes.Status503ServiceUnavailable
            );
        }
        catch (TaskCanceledException) when (!requestAborted.IsCancellationRequested)
        {
            // A cancellation that did not come from the caller's own abort, such as an HttpClient
            // timeout, is treated like an unreachable daemon; when requestAborted is signalled the
            // exception propagates instead.
            return Results.Json(
                new { error = "daemon_runtime_unavailable", retryable = true },
                statusCode: StatusCodes.Status503ServiceUnavailable
            );
        }

        return DaemonMachineRpcSucceeded(remote)
            ? null
            : Results.Json(
                new { error = domainErrorCode, message = DaemonMachineRpcError(remote) },
                statusCode: StatusCodes.Status409Conflict
            );
    }

    /// <summary>
    /// Both the loopback HTTP status and the body must agree. A missing "success" field, a string
    /// "true" or a non-object body all count as failure.
    /// </summary>
    private static bool DaemonMachineRpcSucceeded(DaemonLoopbackApiProxy.ForwardJsonResponse response)
    {
        if (!response.Success || response.Json is not { ValueKind: JsonValueKind.Object } body)
        {
            return false;
        }

        return body.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// A non-blank "error" string in the body wins even when HTTP failed. Otherwise an HTTP success
    /// that reported failure gives "daemon_machine_rpc_failed", and a failed exchange with status
    /// 500 gives "daemon_loopback_http_500".
    /// </summary>
    private static string DaemonMachineRpcError(DaemonLoopbackApiProxy.ForwardJsonResponse response)
    {
        if (response.Json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("error", out var error)
            && error.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(error.GetString()))
        {
            return error.GetString()!;
        }

        return response.Success ? "daemon_machine_rpc_failed" : $"daemon_loopback_http_{response.StatusCode}";
    }

    /// <summary>
    /// Checks run in a fixed order: caller-driven cancellation, then timedOut, then daemon-reported
    /// cancellation, then success or failure. A success with no exitCode yields ("succeeded", 0,
    /// null, …). A failure with neither exitCode nor error yields ("failed", 1, "command_failed",
    /// …).
    /// </summary>
    private static (
        string Terminal,
        int? ExitCode,
        string? ErrorCode,
        string? Stdout,
        string? Stderr
    ) ClassifyDaemonCommand(DaemonLoopbackApiProxy.ForwardJsonResponse response, bool cancelled, bool callerAborted)
    {
        // Only when the cancellation was both local and requested by the caller is the response
        // left unread, so stdout, stderr and the exit code are all null.
        if (cancelled && callerAborted)
        {
            return ("cancelled", null, "cancelled", null, null);
        }

        var json = response.Json;
        var stdout = ReadJsonString(json, "stdout");
        var stderr = ReadJsonString(json, "stderr");
        var error = ReadJsonString(json, "error");
        int? exitCode = null;
        // exitCode stays null unless the property is a number that fits in an Int32.
        if (json is { ValueKind: JsonValueKind.Object }
            && json.Value.TryGetProperty("exitCode", out var exit)
            && exit.TryGetInt32(out var code))
        {
            exitCode = code;
        }

        var timedOut = json is { ValueKind: JsonValueKind.Object }
            && json.Value.TryGetProperty("timedOut", out var timeout)
            && timeout.ValueKind == JsonValueKind.True;
        var cancelReported = json is { ValueKind: JsonValueKind.Object }
            && json.Value.TryGetProperty("cancelled", out var cancel)
            && cancel.ValueKind == JsonValueKind.True;
        // If the daemon sets both timedOut and cancelled, the command is reported as timed out.
        if (timedOut)
        {
            return ("timed_out", exitCode, "timed_out", stdout, stderr);
        }

        if (cancelReported)
        {
            return ("cancelled", exitCode, "cancelled", stdout, stderr);
        }

        return DaemonMachineRpcSucceeded(response)
            ? ("succeeded", exitCode ?? 0, null, stdout, stderr)
            : ("failed", exitCode ?? 1, error ?? "command_failed", stdout, stderr);
    }

    /// <summary>
    /// Yields null for a missing body, a non-object body, an absent property, or a value that is
    /// not a JSON string, including JSON null.
    /// </summary>
    private static string? ReadJsonString(JsonElement? json, string name) =>
        json is { ValueKind: JsonValueKind.Object } value
        && value.TryGetProperty(name, out var property)
        && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;

    /// <summary>
    /// Rebuilds the same JSON shape a live daemon reply has from a stored execution, so callers
    /// read identical fields either way. success, timedOut and cancelled are derived only from
    /// snapshot.State.
    /// </summary>
    private static async Task<IResult> ProjectDurableExecutionResultAsync(
        DurableExecutionStore executions,
        DurableExecutionSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        var output = await executions.ReadOutputAsync(snapshot.AccountId, snapshot.Id, 0, cancellationToken).ConfigureAwait(false);
        // Chunks are joined in the order the store returns them, split by their Stream tag. A
        // chunk tagged anything other than "stdout" or "stderr" appears in neither string.
        var stdout = string.Concat(output.Chunks.Where(chunk => chunk.Stream == "stdout").Select(chunk => chunk.Text));
        var stderr = string.Concat(output.Chunks.Where(chunk => chunk.Stream == "stderr").Select(chunk => chunk.Text));
        return Results.Json(
            new
            {
                success = snapshot.State == "succeeded",
                stdout,
                stderr,
                exitCode = snapshot.ExitCode,
                error = snapshot.ErrorCode,
                timedOut = snapshot.State == "timed_out",
                cancelled = snapshot.State == "cancelled",
                executionId = snapshot.Id,
            },
            JsonOptions
        );
    }

    /// <summary>
    /// Passes the daemon body through unchanged whenever HTTP succeeded and a body exists. Unlike
    /// DaemonMachineRpcSucceeded, it does not look at the body's "success" field.
    /// </summary>
    private static IResult DaemonMachineRpcResult(DaemonLoopbackApiProxy.ForwardJsonResponse response) =>
        response.Success && response.Json is { } json
            ? Results.Json(json, JsonOptions)
            : DaemonMachineRpcFailure(response);

    /// <summary>
    /// Keeps the daemon's body if it sent one; otherwise it builds {success:false, error}. An HTTP
    /// success with no body becomes 502. A failed exchange keeps the daemon's status, so a 404 with
    /// no body returns 404 with error "daemon_loopback_http_404".
    /// </summary>
    private static IResult DaemonMachineRpcFailure(DaemonLoopbackApiProxy.ForwardJsonResponse response) =>
        Results.Json(
            response.Json
            ?? JsonSerializer.SerializeToElement(
                new { success = false, error = response.Success ? "daemon_machine_rpc_empty_response" : $"daemon_loopback_http_{response.StatusCode}" },
                JsonOptions
            ),
            JsonOptions,
            statusCode: response.Success ? StatusCodes.Status502BadGateway : response.StatusCode
        );

    /// <summary>
    /// GetRequiredService throws if the credential registry is not registered in the request's
    /// service provider.
    /// </summary>
    private static bool TryResolveRequestAccountDaemonLoopbackApiEndpoint(HttpContext http, string accountId, out DaemonLoopbackApiEndpoint? endpoint) =>
        TryResolveAccountDaemonLoopbackApiEndpoint(
            http.RequestServices.GetRequiredService<BundledLocalMachineCredentialRegistry>(),
            accountId,
            out endpoint
        );

    /// <summary>
    /// Runtime homes are tried in the order ListRuntimeHomes yields them, and the first one that
    /// resolves the machine wins. On a miss the outputs are an empty string and null.
    /// </summary>
    private static bool TryResolveMachineRuntime(string rootHome, string machineId, out string runtimeHome, out LocalMachineView? machine)
    {
        foreach (var candidate in LocalDaemonProbe.ListRuntimeHomes(rootHome))
        {
            if (LocalDaemonProbe.TryResolveMachine(candidate, machineId, out machine))
            {
                runtimeHome = candidate;
                return true;
            }
        }

        runtimeHome = string.Empty;
        machine = null;
        return false;
    }

    internal static bool TryResolveMachineRuntimeHome(
        string rootHome,
        string machineId,
        out string runtimeHome) =>
        TryResolveMachineRuntime(rootHome, machineId, out runtimeHome, out _);

    /// <summary>
    /// A machine found under rootHome itself uses TryGetDaemonLoopbackApiEndpoint. One found under
    /// any other runtime home goes through the Live variant.
    /// </summary>
    internal static bool TryResolveLocalDaemonEndpoint(
        string rootHome,
        string machineId,
        out DaemonLoopbackApiEndpoint? endpoint)
    {
        endpoint = null;
        if (!TryResolveMachineRuntime(rootHome, machineId, out var runtimeHome, out _))
        {
            return false;
        }

        return PathEquals(rootHome, runtimeHome)
            ? LocalDaemonProbe.TryGetDaemonLoopbackApiEndpoint(runtimeHome, out endpoint)
            : LocalDaemonProbe.TryGetLiveDaemonLoopbackApiEndpoint(runtimeHome, out endpoint);
    }

    /// <summary>
    /// Compares absolute paths after trimming one trailing separator, so "/a/b/" equals "/a/b".
    /// Case is ignored only on Windows. A path that GetFullPath rejects makes the result false
    /// instead of throwing.
    /// </summary>
    private static bool PathEquals(string left, string right)
    {
        try
        {
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
                comparison);
        }
        catch (Exception exception) when (exception
            is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Trims the value; null, empty or whitespace-only input becomes null.
    /// </summary>
    private static string? NormalizeOptionalString(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Returns the text before the first '/'. "ext/key" gives "ext", while "/key" and "key" give
    /// null because the separator must come after index 0.
    /// </summary>
    private static string? ExtensionIdFromScope(string? secretScope)
    {
        if (string.IsNullOrWhiteSpace(secretScope))
        {
            return null;
        }

        var separator = secretScope.IndexOf('/');
        return separator > 0 ? secretScope[..separator] : null;
    }

    /// <summary>
    /// Keeps primary's order and appends each extra id not already present, comparing
    /// case-insensitively. Duplicates inside primary are kept. When extra is empty, the primary
    /// list instance itself is returned.
    /// </summary>
    private static IReadOnlyList<string> MergeModels(IReadOnlyList<string> primary, IReadOnlyList<string> extra)
    {
        if (extra.Count == 0)
        {
            return primary;
        }

        var seen = new HashSet<string>(primary, StringComparer.OrdinalIgnoreCase);
        var merged = new List<string>(primary);
        foreach (var model in extra)
        {
            if (seen.Add(model))
            {
                merged.Add(model);
            }
        }

        return merged;
    }

    /// <summary>
    /// Extra ids are trimmed, blank ones are skipped, and each new option uses its id as its label.
    /// Primary ids go into the seen set untrimmed, so a clash is checked only against their exact
    /// text, ignoring case.
    /// </summary>
    private static IReadOnlyList<ServedModelOption> MergeModelOptions(
        IReadOnlyList<ServedModelOption> primary,
        IReadOnlyList<string> extra)
    {
        if (extra.Count == 0)
        {
            return primary;
        }

        var seen = new HashSet<string>(primary.Select(model => model.Id), StringComparer.OrdinalIgnoreCase);
        var merged = new List<ServedModelOption>(primary);
        foreach (var trimmed in extra.Select(model => model?.Trim()))
        {
            if (!string.IsNullOrWhiteSpace(trimmed) && seen.Add(trimmed))
            {
                merged.Add(new ServedModelOption(trimmed, trimmed));
            }
        }

        return merged;
    }

    /// <summary>
    /// Trims each id and drops null or blank ones; duplicates are not removed.
    /// </summary>
    private static IReadOnlyList<ServedModelOption> ModelOptionsFromIds(IReadOnlyList<string> ids) =>
        ids.Select(id => id?.Trim())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Cast<string>()
            .Select(id => new ServedModelOption(id, id))
            .ToArray();

    /// <summary>
    /// The first option for each id wins, comparing case-insensitively; options with blank ids are
    /// dropped.
    /// </summary>
    private static IReadOnlyList<ServedModelOption> DeduplicateServedModelOptions(IEnumerable<ServedModelOption> models)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var deduplicated = new List<ServedModelOption>();
        foreach (var model in models)
        {
            if (!string.IsNullOrWhiteSpace(model.Id) && seen.Add(model.Id))
            {
                deduplicated.Add(model);
            }
        }

        return deduplicated;
    }

    /// <summary>
    /// The discovery flag, error and usage limits pass straight through from the provider probe;
    /// only the model list is reshaped here.
    /// </summary>
    internal static async Task<(
        IReadOnlyList<ServedModelOption> Models,
        bool CanListModels,
        string? Error,
        ProviderUsageLimitStatus UsageLimits
    )> ProbeProviderModelCatalogAsync(
        BundledLocalDataStore.LlmCredentialProfile profile,
        InstalledLlmProviderRegistry registry,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        // The extension id handed to the probe is the prefix of the profile's secret scope before
        // its first '/'.
        var (discovered, discovery, error, usageLimits) = await LlmProviderModelProbe.ListModelsAsync(
            profile,
            registry,
            ExtensionIdFromScope(profile.SecretScope),
            forceRefresh,
            cancellationToken);
        // User models are appended after discovered ones, so a discovered model wins a
        // case-insensitive clash. Listable is ANDed with DiscoveredChatModelPolicy.IsEligible,
        // which gets no raw metadata (a default JsonElement). ApplyCatalog can clear it further
        // but never set it again.
        var runtimeModels = AnnotateModelOptions(
            MergeModelOptions(discovered, registry.ReadUserModels(profile.Provider))
                .Select(model => model with { Listable = model.Listable && DiscoveredChatModelPolicy.IsEligible(model.Id, default(JsonElement), profile.Adapter) }),
            profile.Provider, profile.ProviderLabel, profile.ModelCatalog);
        return (runtimeModels, discovery, error, usageLimits);
    }

    /// <summary>
    /// Provider id and label are filled in only where the model leaves them blank, then catalog
    /// data is applied to each model.
    /// </summary>
    private static IReadOnlyList<ServedModelOption> AnnotateModelOptions(
        IEnumerable<ServedModelOption> models,
        string? providerId,
        string? providerLabel,
        IReadOnlyDictionary<string, ModelCatalogEntry>? catalog = null) =>
        models.Select(model => ApplyCatalog(
            model with {
                ProviderId = string.IsNullOrWhiteSpace(model.ProviderId) ? providerId : model.ProviderId,
                ProviderLabel = string.IsNullOrWhiteSpace(model.ProviderLabel) ? providerLabel : model.ProviderLabel,
            },
            catalog)).ToArray();

    /// <summary>
    /// Catalog values override the model's for modality, context window, max output and each price.
    /// The model's own capability list is kept when present. Reasoning is only ever raised to true,
    /// when either side lists "thinking" or the model lists "reasoning"; otherwise it keeps the
    /// model's value.
    /// </summary>
    private static ServedModelOption ApplyCatalog(ServedModelOption model, IReadOnlyDictionary<string, ModelCatalogEntry>? catalog)
    {
        var entry = LookupCatalogEntry(catalog, model.Id);
        if (entry is null)
        {
            return model;
        }
        var thinkingSupported = entry.Capabilities.Contains("thinking", StringComparer.OrdinalIgnoreCase);

        return model with {
            CatalogMetadataAvailable = true,
            Modality = entry.Modality ?? model.Modality,
            Listable = model.Listable && entry.Listable,
            ContextWindow = entry.Context ?? model.ContextWindow,
            MaxOutput = entry.MaxOutput ?? model.MaxOutput,
            InputPricePerMTok = entry.Pricing?.Input ?? model.InputPricePerMTok,
            OutputPricePerMTok = entry.Pricing?.Output ?? model.OutputPricePerMTok,
            CacheReadPricePerMTok = entry.Pricing?.CacheRead ?? model.CacheReadPricePerMTok,
            CacheWritePricePerMTok = entry.Pricing?.CacheWrite ?? model.CacheWritePricePerMTok,
            Capabilities = model.Capabilities ?? (entry.Capabilities.Count > 0 ? entry.Capabilities : null),
            Reasoning = model.Reasoning
                ?? (thinkingSupported || model.Capabilities?.Contains("thinking", StringComparer.OrdinalIgnoreCase) == true
                        || model.Capabilities?.Contains("reasoning", StringComparer.OrdinalIgnoreCase) == true
                    ? true
                    : null),
        };
    }

    /// <summary>
    /// An exact key lookup, using the dictionary's own comparer, comes first. Otherwise both ids
    /// are reduced to their last path segment, and a catalog entry matches if it is equal ignoring
    /// case or is the base of a dated variant.
    /// </summary>
    private static ModelCatalogEntry? LookupCatalogEntry(IReadOnlyDictionary<string, ModelCatalogEntry>? catalog, string modelId)
    {
        if (catalog is null || catalog.Count == 0 || string.IsNullOrWhiteSpace(modelId))
        {
            return null;
        }

        if (catalog.TryGetValue(modelId, out var exact))
        {
            return exact;
        }

        ModelCatalogEntry? longestMatch = null;
        var longestMatchLength = 0;
        foreach (var (catalogId, entry) in catalog)
        {
            var catalogModelId = UnqualifiedModelId(catalogId);
            var served = UnqualifiedModelId(modelId);
            var exactMatch = string.Equals(served, catalogModelId, StringComparison.OrdinalIgnoreCase);
            // The longest matching catalog id wins, and only a strictly longer one replaces the
            // current pick, so among equal lengths the first enumerated stays. For a served
            // "model-a-YYYY-MM-DD", catalog id "model-a" matches, but "model" does not, because
            // what follows it, "-a-YYYY-MM-", is not a date.
            if (catalogModelId.Length > longestMatchLength && (exactMatch || IsDatedModelVariant(served, catalogModelId)))
            {
                longestMatch = entry;
                longestMatchLength = catalogModelId.Length;
            }
        }

        return longestMatch;
    }

    /// <summary>
    /// Returns the text after the last '/': "a/b/c" gives "c". An id with no slash, or ending in
    /// one like "a/", is returned unchanged.
    /// </summary>
    private static string UnqualifiedModelId(string modelId)
    {
        var separator = modelId.LastIndexOf('/');
        return separator < 0 || separator + 1 >= modelId.Length ? modelId : modelId[(separator + 1)..];
    }

    /// <summary>
    /// The model id must start with the catalog id, ignoring case, followed by '-' and a valid
    /// yyyy-MM-dd date. Text may follow the date, so "m-YYYY-MM-DD-preview" still counts as a
    /// variant of "m".
    /// </summary>
    private static bool IsDatedModelVariant(string modelId, string catalogId)
    {
        if (!modelId.StartsWith(catalogId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var suffix = modelId.AsSpan(catalogId.Length);
        return suffix.Length >= 11
            && suffix[0] == '-'
            && DateOnly.TryParseExact(
                suffix.Slice(1, 10),
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out _);
    }

    /// <summary>
    /// Rates come from the catalog of the provider route tied to the model's integration. Both
    /// input and output prices are required or the result is null, while cache prices are optional.
    /// Negative prices are clamped to 0. The trimmed model id is used only for the catalog lookup.
    /// </summary>
    internal static AnalyticsRates? ResolveCatalogAnalyticsRates(
        BundledLocalDataStore store,
        string accountId,
        string? model)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return null;
        }

        var integrationKey = ResolveIntegrationForModel(store, accountId, legacyRouteId: null, model).IntegrationKey;
        var route = store.GetProviderRouteForIntegration(accountId, integrationKey);
        var pricing = LookupCatalogEntry(route?.ModelCatalog, model.Trim())?.Pricing;
        if (pricing?.Input is not { } input || pricing.Output is not { } output)
        {
            return null;
        }

        return new AnalyticsRates(
            Math.Max(0, input),
            Math.Max(0, output),
            pricing.CacheRead is { } cacheRead ? Math.Max(0, cacheRead) : null,
            pricing.CacheWrite is { } cacheWrite ? Math.Max(0, cacheWrite) : null);
    }

    /// <summary>
    /// projectId repeats workspaceId. scope is the enum name in lower case, or null when the hit
    /// has no scope.
    /// </summary>
    internal static object ToMemoryHitResponse(AccountMemoryHit hit) => new
    {
        id = hit.Id,
        entityType = hit.EntityType,
        workspaceId = hit.WorkspaceId,
        projectId = hit.WorkspaceId,
        sourceId = hit.SourceId,
        scope = hit.Scope?.ToString().ToLowerInvariant(),
        preview = hit.Preview,
        similarity = hit.Similarity,
        createdAt = hit.CreatedAt,
        provider = hit.Provider,
    };

    /// <summary>
    /// The route's handler is GitOperationEndpoint (BundledLocalRuntime.DeviceHeartbeatAndGitOperation.cs): it binds the operation to the
    /// session's project, seals the provider credential for the machine and asks the daemon for
    /// "git.operation", the Git RPC the daemon serves.
    /// </summary>
    internal static void MapGitOperationRoutes(WebApplication app, string homeDir)
    {
        // One endpoint instance, holding homeDir, serves every request on this route.
        var endpoint = new GitOperationEndpoint { homeDir = homeDir };
        app.MapPost("/v1/machines/{machineId}/git-operation", endpoint.HandleGitOperation);
    }

    /// <summary>
    /// Throws GitProviderException with a binding-mismatch code unless the request fits its session
    /// and project. The returned copy always carries the project's id.
    /// </summary>
    internal static GitOperationBody BindGitProjectOperation(CellProjectRow project, CellSessionRow session, GitOperationBody body)
    {
        // Since && binds tighter than ||, a body without a ProjectId passes this check; only the
        // session's project or a differing explicit ProjectId fails it.
        if (session.ProjectId != project.Id || body.ProjectId is not null && body.ProjectId != project.Id)
        {
            throw new Dramenex.Extensions.Abstractions.Git.GitProviderException(
                "git_project_binding_mismatch", "The Git operation does not match its authorized project.");
        }

        // A clone from a machine-control session into the machine's system project skips the
        // repository checks; only ProjectId is pinned.
        if (body.Operation == "clone" && session.Kind == "machine-control" && BundledLocalDataStore.IsMachineSystemProject(project))
        {
            return body with { ProjectId = project.Id };
        }

        // Every other machine-control request is rejected. The project must have a repository URL,
        // the request's URL must match it under CredentialFreeRemoteUrl.Equivalent, and the
        // connection id must match exactly, including case.
        if (session.Kind == "machine-control"
            || string.IsNullOrWhiteSpace(project.RepositoryUrl)
            || !CredentialFreeRemoteUrl.Equivalent(body.RepositoryUrl ?? "", project.RepositoryUrl)
            || !string.Equals(body.ConnectionId, project.GitConnectionId, StringComparison.Ordinal))
        {
            throw new Dramenex.Extensions.Abstractions.Git.GitProviderException(
                "git_repository_binding_mismatch", "Use the repository and account selected for this project.");
        }

        // URL and connection are replaced with the project's stored values, so the forwarded
        // operation uses those rather than the caller's spelling.
        return body with { ProjectId = project.Id, RepositoryUrl = project.RepositoryUrl, ConnectionId = project.GitConnectionId };
    }
}
