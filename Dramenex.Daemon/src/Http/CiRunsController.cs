/*
 * Exposes CI run operations (list, get, cancel, retry and watch) for a session against GitHub or
 * GitLab, reading a JSON body and returning anonymous objects for serialization. Each entry point
 * calls Resolve, which validates the body through Parse, looks up the session's integration
 * credential and builds a provider adapter over a factory-created HttpClient. Cancel and retry
 * share MutateAsync and differ only in the adapter call they pass in. No exception leaves a public
 * method: each one catches everything and maps it through Error into an error and detail object.
 */
using System.Net.Http;
using System.Text.Json;
using Dramenex.CodeAgent.Integrations.Ci;
using Dramenex.CodeAgent.Integrations.GitLab;
using Dramenex.Daemon.Mcp;
using Dramenex.Daemon.Watch;

namespace Dramenex.Daemon.Http;

public sealed class CiRunsController
{
    private readonly McpHostService _mcpHost;
    private readonly IHttpClientFactory _httpFactory;
    private readonly BackgroundWatchService _watches;
    public CiRunsController(McpHostService mcpHost, IHttpClientFactory httpFactory, BackgroundWatchService watches) { _mcpHost = mcpHost; _httpFactory = httpFactory; _watches = watches; }

    /// <summary>
    /// Only provider and repository are required here; ref may be null, and limit falls back to 20
    /// when it is absent.
    /// </summary>
    public async Task<object> ListAsync(string sessionId, JsonElement body, CancellationToken ct)
    {
        try { var (adapter, request) = Resolve(sessionId, body); return new { runs = await adapter.ListRunsAsync(new CiRunQuery(request.Repository, request.Ref, request.Limit), ct).ConfigureAwait(false) }; }
        catch (Exception ex) { return Error(ex); }
    }
    public async Task<object> GetAsync(string sessionId, JsonElement body, CancellationToken ct)
    {
        // A null run from the adapter becomes a run_not_found error object instead of an
        // exception, whereas WatchAsync throws for the same case.
        try { var (adapter, request) = Resolve(sessionId, body, requireRunId: true); var run = await adapter.GetRunAsync(request.Repository, request.RunId!, ct).ConfigureAwait(false); return run is null ? new { error = "run_not_found" } : new { run }; }
        catch (Exception ex) { return Error(ex); }
    }
    public Task<object> CancelAsync(string sessionId, JsonElement body, CancellationToken ct) => MutateAsync(sessionId, body, (adapter, repository, runId, token) => adapter.CancelRunAsync(repository, runId, token), ct);
    public Task<object> RetryAsync(string sessionId, JsonElement body, CancellationToken ct) => MutateAsync(sessionId, body, (adapter, repository, runId, token) => adapter.RetryRunAsync(repository, runId, token), ct);
    public async Task<object> WatchAsync(string sessionId, JsonElement body, CancellationToken ct)
    {
        try
        {
            var (adapter, request) = Resolve(sessionId, body, requireRunId: true);
            var run = await adapter.GetRunAsync(request.Repository, request.RunId!, ct).ConfigureAwait(false) ?? throw new CiRunOperationException("run_not_found", "CI run was not found.");
            // Capabilities.CanWatch gates registration, so a run the adapter reports as not
            // watchable is refused before any watch is created.
            if (!run.Capabilities.CanWatch) throw new CiRunOperationException("not_watchable", "This CI run is already terminal.");
            // Parse has already normalised the policy, so only off, failures or terminal can reach
            // this check; "off" is refused rather than registering a watch that would never
            // notify.
            if (request.NotificationPolicy == "off") throw new CiRunOperationException("notifications_disabled", "Enable CI run notifications before watching a run.");
            // "failures" turns off both success and cancel notifications, while "terminal" keeps
            // them on; for example, a run watched under "failures" is registered with
            // NotifyOnSuccess false.
            var failuresOnly = request.NotificationPolicy == "failures";
            // The 15 second interval and 6 hour timeout are fixed here and cannot be changed by
            // the request.
            var watch = await _watches.RegisterAsync(new Dramenex.CodeAgent.Watch.WatchRequest { Probe = new CiRunProbe(adapter, request.Repository, request.RunId!), SessionId = sessionId, Interval = TimeSpan.FromSeconds(15), Timeout = TimeSpan.FromHours(6), NotifyOnSuccess = !failuresOnly, NotifyOnCanceled = !failuresOnly }, ct).ConfigureAwait(false);
            return new { watchId = watch.Id, kind = watch.Kind, title = watch.Title };
        }
        catch (Exception ex) { return Error(ex); }
    }
    /// <summary>
    /// operation receives the adapter, repository, run id and token, and success is reported as ok
    /// plus the run it returns.
    /// </summary>
    private async Task<object> MutateAsync(string sessionId, JsonElement body, Func<ICiRunsProviderAdapter, string, string, CancellationToken, Task<CiRun>> operation, CancellationToken ct)
    {
        try { var (adapter, request) = Resolve(sessionId, body, requireRunId: true); var run = await operation(adapter, request.Repository, request.RunId!, ct).ConfigureAwait(false); return new { ok = true, run }; }
        catch (Exception ex) { return Error(ex); }
    }
    private (ICiRunsProviderAdapter Adapter, CiRequest Request) Resolve(string sessionId, JsonElement body, bool requireRunId = false)
    {
        // Parse runs before the credential lookup, so malformed input is reported without touching
        // the integration, and a null credential also fails the IsConfigured != true test.
        var request = Parse(body, requireRunId); var credential = _mcpHost.ResolveIntegration(sessionId, request.Provider);
        if (credential?.IsConfigured != true) throw new CiRunOperationException("integration_not_configured", $"Configure the {request.Provider} integration for this session first.");
        // A new client is created from the factory for each request under this class's name, then
        // wrapped by the provider client together with the credential's base URL and token.
        var client = _httpFactory.CreateClient(nameof(CiRunsController));
        ICiRunsProviderAdapter adapter = request.Provider switch
        {
            "gitlab" => new GitLabCiRunsAdapter(new GitLabClient(credential.BaseUrl, credential.Token, client)),
            "github" => new GitHubActionsAdapter(new GitHubActionsClient(credential.BaseUrl, credential.Token, client)),
            _ => throw new CiRunOperationException("unsupported_provider", "Unsupported CI provider.")
        };
        return (adapter, request);
    }
    private static CiRequest Parse(JsonElement body, bool requireRunId)
    {
        // Reads a property only when it is a JSON string and trims it; numbers, missing properties
        // and other kinds all yield null.
        string? Text(string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()?.Trim() : null;
        var provider = Text("provider")?.ToLowerInvariant(); if (!CiProviders.IsSupported(provider)) throw new CiRunOperationException("unsupported_provider", "Provider must be github or gitlab.");
        // Rejects empty paths, paths over 512 characters and any path containing "..", so
        // "group/../other" fails with invalid_repository.
        var repository = Text("repository"); if (string.IsNullOrWhiteSpace(repository) || repository.Length > 512 || repository.Contains("..", StringComparison.Ordinal)) throw new CiRunOperationException("invalid_repository", "A valid repository path is required.");
        // Run ids are checked only when required and must be 1 to 64 ASCII digits: "123" passes,
        // while "12a" or "-5" fail. List calls ignore a bad runId.
        var runId = Text("runId"); if (requireRunId && (string.IsNullOrWhiteSpace(runId) || runId.Length > 64 || runId.Any(c => !char.IsAsciiDigit(c)))) throw new CiRunOperationException("invalid_run_id", "A numeric run id is required.");
        // Integer limits are clamped to 1–50, so 100 becomes 50 and 0 becomes 1; a missing,
        // non-numeric or non-integer value such as 2.5 gives 20.
        var limit = body.TryGetProperty("limit", out var l) && l.ValueKind == JsonValueKind.Number && l.TryGetInt32(out var n) ? Math.Clamp(n, 1, 50) : 20;
        // Any missing or unknown policy falls back to "terminal".
        var notificationPolicy = Text("notificationPolicy")?.ToLowerInvariant(); if (notificationPolicy is not ("off" or "failures" or "terminal")) notificationPolicy = "terminal";
        return new CiRequest(provider!, repository, Text("ref"), runId, limit, notificationPolicy);
    }
    /// <summary>
    /// Cases are tried in order and the first match wins, and OperationCanceledException also
    /// catches its subclasses. Only CiRunOperationException passes its own message through; every
    /// other case gets fixed text.
    /// </summary>
    private static object Error(Exception exception) => exception switch
    { CiRunOperationException ex => new { error = ex.Code, detail = ex.Message }, GitLabApiException => new { error = "provider_request_failed", detail = "GitLab CI request failed." }, HttpRequestException => new { error = "provider_unavailable", detail = "The CI provider could not be reached." }, OperationCanceledException => new { error = "request_cancelled", detail = "CI request was cancelled." }, _ => new { error = "ci_request_failed", detail = "CI request failed." } };
    private sealed record CiRequest(string Provider, string Repository, string? Ref, string? RunId, int Limit, string NotificationPolicy);
}
