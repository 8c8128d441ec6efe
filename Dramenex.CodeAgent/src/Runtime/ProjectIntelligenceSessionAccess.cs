using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>Whether the host has Project Intelligence switched on for agent sessions.</summary>
internal static class ProjectIntelligenceAvailability
{
    /// <summary>Off only when DRAMENEX_PROJECT_INTELLIGENCE is 0/false/off; the session checks follow.</summary>
    public static bool Enabled =>
        Environment.GetEnvironmentVariable("DRAMENEX_PROJECT_INTELLIGENCE")?.Trim().ToLowerInvariant() is not ("0" or "false" or "off");
}

/// <summary>Automatic triage sessions: the session purpose that marks them and their context.</summary>
public static class ProjectIntelligenceTriageRuntime
{
    /// <summary>
    /// IsProjectTriagePurpose compares against this value after trimming, ignoring case.
    /// </summary>
    public const string ProjectTriagePurpose = "project-intelligence-triage";

    public static bool IsProjectTriagePurpose(string? purpose)
        => string.Equals(purpose?.Trim(), ProjectTriagePurpose, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The triage turn reads the project's current context; the notice explains a missing one.
    /// </summary>
    public static async Task<(ChatMessage? Message, string? Notice)> LoadContextAsync(
        CodeAgentRunOptions options,
        CodeAgentTurn turn,
        ILogger logger,
        CancellationToken ct)
    {
        var context = await ProjectIntelligenceSessionContextProvider.LoadAsync(options, logger, ct).ConfigureAwait(false);
        // A missing context always carries a notice, falling back to the generic one when the
        // server gave none. A present context keeps any notice the server gave.
        return string.IsNullOrWhiteSpace(context.PromptContext)
            ? (null, context.AvailabilityNotice ?? "Project Intelligence context is unavailable for this triage run.")
            : (new ChatMessage(ChatRole.System, context.PromptContext), context.AvailabilityNotice);
    }
}

/// <summary>Reads the session's current Project Intelligence context from the Dramenex server.</summary>
internal static class ProjectIntelligenceSessionContextProvider
{
    /// <summary>
    /// Cap, in characters, on the response body copied into the prompt.
    /// </summary>
    private const int MaxPromptChars = 24_000;

    public static async Task<ProjectIntelligenceSessionContextResult> LoadAsync(
        CodeAgentRunOptions options,
        ILogger logger,
        CancellationToken ct,
        bool requireGraphBinding = false,
        string? requiredSelectedWorkItemId = null,
        bool hydrateCurrentSnapshot = false,
        string? selectedWorkItemId = null)
    {
        // The required id wins, and the selected id is its fallback. Either one makes the selected
        // work item required, which decides the notices below.
        var required = requiredSelectedWorkItemId ?? selectedWorkItemId;
        // When disabled, a notice is returned only if a work item was asked for; otherwise the
        // result is silent and empty.
        if (!ProjectIntelligenceSessionGrantAccess.IsEnabled(options))
            return new ProjectIntelligenceSessionContextResult(string.Empty, required is null ? string.Empty : "Project Intelligence is not enabled for this session.");
        var readGrant = options.GetProjectIntelligenceReadGrant?.Invoke();
        var executionGrant = options.GetProjectIntelligenceExecutionGrant?.Invoke();
        // Either grant is enough for the read. When both are held, both headers are sent.
        if (readGrant is null && executionGrant is null)
            return new ProjectIntelligenceSessionContextResult(string.Empty, requireGraphBinding ? "This session holds no Project Intelligence grant." : string.Empty);

        // IsEnabled has already rejected a blank server URL or session id, so both values here are
        // non-blank.
        using var request = new HttpRequestMessage(HttpMethod.Get, ProjectIntelligenceSessionGrantAccess.SessionUri(options.DramenexServerUrl!, options.SessionId!, "current-context"));
        if (!string.IsNullOrWhiteSpace(options.DramenexServerToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.DramenexServerToken);
        if (readGrant is not null)
            request.Headers.TryAddWithoutValidation("X-Dramenex-Project-Intelligence-Read-Grant", readGrant.Token);
        if (executionGrant is not null)
            request.Headers.TryAddWithoutValidation("X-Dramenex-Project-Intelligence-Execution-Grant", executionGrant.Token);
        // These failures become a notice only while the caller's token is not cancelled. After the
        // caller cancels, even an HttpRequestException propagates.
        try
        {
            using var response = await ProjectIntelligenceSessionGrantAccess.Http(options.SharedMemoryHttpClient).SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new ProjectIntelligenceSessionContextResult(string.Empty, $"Project Intelligence context is unavailable (HTTP {(int)response.StatusCode}).");
            // The whole body is parsed and checked before the cut below, so the selection check
            // sees the complete JSON. A malformed body lands in the JsonException catch.
            using var document = JsonDocument.Parse(body);
            // True when nothing is required. Otherwise selectedWorkItem must be an object whose
            // workItemId matches exactly, case-sensitive.
            var selectedAvailable = required is null
                || (document.RootElement.TryGetProperty("selectedWorkItem", out var selected)
                    && selected.ValueKind == JsonValueKind.Object
                    && selected.TryGetProperty("workItemId", out var id)
                    && string.Equals(id.GetString(), required, StringComparison.Ordinal));
            // A plain character cut. Example: a 30,000-character body keeps its first 24,000
            // characters.
            var prompt = body.Length <= MaxPromptChars ? body : body[..MaxPromptChars];
            return new ProjectIntelligenceSessionContextResult(
                "Project Intelligence current context (JSON):\n" + prompt,
                selectedAvailable ? string.Empty : "The selected Project Intelligence work item is not in the current context.",
                selectedAvailable);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogDebug(ex, "Project Intelligence context read failed.");
            return new ProjectIntelligenceSessionContextResult(string.Empty, "Project Intelligence context could not be read.");
        }
    }
}

/// <summary>The answer of an execution-grant call: confirmed, disabled or failed with the server's code.</summary>
internal sealed record ProjectIntelligenceExecutionResult(
    bool Confirmed,
    bool Disabled,
    string? Error,
    string? Code,
    JsonDocument? Document,
    JsonElement? CurrentSteps,
    long? CurrentWorkRevision = null);

/// <summary>
/// Calls the session-scoped Project Intelligence routes with the session's execution grant
/// (/v1/sessions/{sessionId}/project-intelligence/{kind}).
/// </summary>
internal static class ProjectIntelligenceSessionGrantAccess
{
    /// <summary>
    /// Used whenever the options supply no client. It is one static instance with a 30-second
    /// timeout, reused for every call.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    internal static HttpClient Http(HttpClient? client) => client ?? SharedHttp;

    /// <summary>
    /// The trailing slash of the server URL is dropped and the session id is escaped as a path
    /// segment. The kind is inserted unescaped, so it must already be a valid route segment.
    /// </summary>
    internal static Uri SessionUri(string serverUrl, string sessionId, string kind)
        => new($"{serverUrl.TrimEnd('/')}/v1/sessions/{Uri.EscapeDataString(sessionId)}/project-intelligence/{kind}");

    /// <summary>Enabled when the host allows it and the session can reach the server.</summary>
    public static bool IsEnabled(CodeAgentRunOptions options)
        => ProjectIntelligenceAvailability.Enabled
           && options.GetProjectIntelligenceEnabled?.Invoke() != false
           && !string.IsNullOrWhiteSpace(options.DramenexServerUrl)
           && !string.IsNullOrWhiteSpace(options.SessionId);

    /// <summary>
    /// The session's execution grant, optionally bound to <paramref name="grant"/> (a work item id).
    /// </summary>
    public static bool TryGetExecutionGrant(
        CodeAgentRunOptions options,
        string? grant,
        out CodeAgentProjectIntelligenceExecutionGrant? executionGrant,
        out string? error,
        bool requireMatchingWorkItem = false,
        bool executionBindingRequired = false)
    {
        // The checks run in this order and the first failure sets the error. The out grant is set
        // only when every check passes.
        executionGrant = null;
        if (!IsEnabled(options))
        {
            error = "Project Intelligence is not enabled for this session.";
            return false;
        }

        var current = options.GetProjectIntelligenceExecutionGrant?.Invoke();
        if (current is null || string.IsNullOrWhiteSpace(current.Token))
        {
            error = "the session holds no Project Intelligence execution grant.";
            return false;
        }
        // A grant whose expiry equals the current millisecond already counts as expired.
        if (current.ExpiresAtUnixMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
        {
            error = "the session's Project Intelligence execution grant has expired.";
            return false;
        }
        if (!string.Equals(current.SessionId, options.SessionId, StringComparison.Ordinal))
        {
            error = "the execution grant belongs to another session.";
            return false;
        }
        // An explicit id takes precedence. The selected work item is checked only when
        // requireMatchingWorkItem is set, and with neither, a grant for any work item passes.
        var expectedWorkItem = grant ?? (requireMatchingWorkItem ? options.SelectedProjectIntelligenceWorkItemId : null);
        if (expectedWorkItem is not null && !string.Equals(current.WorkItemId, expectedWorkItem, StringComparison.Ordinal))
        {
            error = "the execution grant is bound to a different work item.";
            return false;
        }
        if (executionBindingRequired && string.IsNullOrWhiteSpace(current.ExecutionEnvironmentId))
        {
            error = "the execution grant is not bound to an execution environment.";
            return false;
        }

        executionGrant = current;
        error = null;
        return true;
    }

    public static Task<ProjectIntelligenceExecutionResult> PostExecutionAsync(
        CodeAgentRunOptions options,
        string kind,
        CodeAgentProjectIntelligenceExecutionGrant grant,
        JsonElement payload,
        CancellationToken cancellationToken)
    {
        // SendAsync takes ownership of the request and disposes it.
        var request = new HttpRequestMessage(HttpMethod.Post, SessionUri(options.DramenexServerUrl!, options.SessionId!, kind))
        {
            Content = new StringContent(payload.GetRawText(), Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrWhiteSpace(options.DramenexServerToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.DramenexServerToken);
        return SendAsync(options.SharedMemoryHttpClient, request, grant, cancellationToken);
    }

    public static Task<ProjectIntelligenceExecutionResult> GetExecutionAsync(
        string? serverUrl,
        string? sessionId,
        HttpClient? httpClient,
        string kind,
        CodeAgentProjectIntelligenceExecutionGrant grant,
        CancellationToken cancellationToken)
    {
        // Reported with Disabled set and no code, the same flag the server's
        // project_intelligence_disabled answer sets.
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(sessionId))
            return Task.FromResult(new ProjectIntelligenceExecutionResult(false, true, "Project Intelligence is not reachable from this session.", null, null, null));
        return SendAsync(httpClient, new HttpRequestMessage(HttpMethod.Get, SessionUri(serverUrl, sessionId, kind)), grant, cancellationToken);
    }

    private static async Task<ProjectIntelligenceExecutionResult> SendAsync(
        HttpClient? httpClient,
        HttpRequestMessage request,
        CodeAgentProjectIntelligenceExecutionGrant grant,
        CancellationToken cancellationToken)
    {
        using (request)
        {
            request.Headers.TryAddWithoutValidation("X-Dramenex-Project-Intelligence-Execution-Grant", grant.Token);
            try
            {
                using var response = await Http(httpClient).SendAsync(request, cancellationToken).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                JsonDocument? document = null;
                try
                {
                    // An empty or blank body gives no document. A successful status with such a
                    // body still counts as confirmed.
                    document = string.IsNullOrWhiteSpace(body) ? null : JsonDocument.Parse(body);
                }
                catch (JsonException)
                {
                    // A non-JSON body only loses the detail, not the status.
                }

                var root = document?.RootElement;
                if (!response.IsSuccessStatusCode)
                {
                    // The error code and message are read only from an object root. A non-JSON
                    // body falls back to the HTTP status text.
                    var code = root is { ValueKind: JsonValueKind.Object } r && r.TryGetProperty("error", out var e) ? e.GetString() : null;
                    var message = root is { ValueKind: JsonValueKind.Object } m && m.TryGetProperty("message", out var msg) ? msg.GetString() : null;
                    // The document is disposed here on failure. On success it moves into the
                    // result, and the result's holder must dispose it.
                    document?.Dispose();
                    return new ProjectIntelligenceExecutionResult(false, code == "project_intelligence_disabled", message ?? $"HTTP {(int)response.StatusCode}", code, null, null);
                }

                // Cloned so the steps stay readable after the document is disposed.
                JsonElement? steps = root is { ValueKind: JsonValueKind.Object } ok && ok.TryGetProperty("currentSteps", out var s) ? s.Clone() : null;
                // A missing or non-integer revision reads as null.
                long? revision = root is { ValueKind: JsonValueKind.Object } rev && rev.TryGetProperty("currentWorkRevision", out var w) && w.TryGetInt64(out var value) ? value : null;
                return new ProjectIntelligenceExecutionResult(true, false, null, null, document, steps, revision);
            }
            catch (HttpRequestException ex)
            {
                // Only transport errors become a failed result. A timeout or cancellation surfaces
                // as TaskCanceledException and propagates to the caller.
                return new ProjectIntelligenceExecutionResult(false, false, ex.Message, null, null, null);
            }
        }
    }
}
