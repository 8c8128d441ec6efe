/*
 * Asks the local server over HTTP to create a child agent session under the current one.
 * CreateAsync posts the task, orchestrator, model and reasoning effort with fixed creator and
 * reason values, authenticates with the bearer token, and returns the new session id with its
 * relative path. The parent's project-intelligence read-grant token is forwarded only when
 * GetChildDelegationToken finds the grant enabled, unexpired, allowed for children and bound to
 * this parent session and workspace. Server errors and a missing session id both surface as
 * InvalidOperationException.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Creates a child session by delegating to the local server.
/// </summary>
public sealed class ServerChildSessionController : IChildSessionController
{
    private readonly HttpClient http;
    private readonly string serverUrl;
    private readonly string bearerToken;
    private readonly string parentSessionId;
    private readonly string? model;
    private readonly string? reasoningEffort;
    private readonly string? parentWorkspaceId;
    /// <summary>
    /// Both are invoked at each CreateAsync call rather than read once, so the setting and grant in
    /// effect at creation time are the ones used.
    /// </summary>
    private readonly Func<bool?>? getProjectIntelligenceEnabled;
    private readonly Func<CodeAgentProjectIntelligenceReadGrant?>? getProjectIntelligenceReadGrant;

    public ServerChildSessionController(
        HttpClient http,
        string serverUrl,
        string bearerToken,
        string parentSessionId,
        string? model,
        string? reasoningEffort,
        string? parentWorkspaceId = null,
        Func<bool?>? getProjectIntelligenceEnabled = null,
        Func<CodeAgentProjectIntelligenceReadGrant?>? getProjectIntelligenceReadGrant = null)
    {
        this.http = http;
        this.serverUrl = serverUrl;
        this.bearerToken = bearerToken;
        this.parentSessionId = parentSessionId;
        this.model = model;
        this.reasoningEffort = reasoningEffort;
        this.parentWorkspaceId = parentWorkspaceId;
        this.getProjectIntelligenceEnabled = getProjectIntelligenceEnabled;
        this.getProjectIntelligenceReadGrant = getProjectIntelligenceReadGrant;
    }

    public async Task<ChildSessionResult> CreateAsync(ChildSessionRequest request, CancellationToken ct)
    {
        // Trimming trailing slashes keeps the path from gaining a doubled slash when serverUrl
        // ends with one.
        var endpoint = serverUrl.TrimEnd('/') + "/v1/agent-sessions";
        var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["parent_session_id"] = parentSessionId,
            ["created_by_agent_id"] = "agent_root",
            ["spawn_reason"] = "agent_handoff",
            ["initial_prompt"] = request.Task,
            ["orchestrator"] = request.Orchestrator,
            ["model"] = model,
            ["reasoning_effort"] = reasoningEffort,
        };
        var delegationToken = GetChildDelegationToken();
        if (delegationToken is not null)
        {
            payload["parent_project_intelligence_read_grant"] = delegationToken;
        }
        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(payload),
        };
        message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
        using var response = await http.SendAsync(message, ct).ConfigureAwait(false);
        // The body is parsed before the status check, so a non-JSON body, on success or failure,
        // makes Parse throw JsonException here.
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        if (!response.IsSuccessStatusCode)
        {
            var root = document.RootElement;
            // Prefers a string "message" property, then a string "error" property, then the bare
            // status code, such as "HTTP 500".
            var error = root.TryGetProperty("message", out var errorMessage) && errorMessage.ValueKind == JsonValueKind.String
                ? errorMessage.GetString()
                : root.TryGetProperty("error", out var code) && code.ValueKind == JsonValueKind.String
                    ? code.GetString()
                    : $"HTTP {(int)response.StatusCode}";
            throw new InvalidOperationException("Child session could not be created: " + error);
        }
        var sessionId = document.RootElement.TryGetProperty("session_id", out var value) ? value.GetString() : null;
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new InvalidOperationException("Child session response did not contain a session id.");
        }
        // The id is escaped for the path, so an id "a b" gives "/sessions/a%20b".
        return new ChildSessionResult(sessionId, "/sessions/" + Uri.EscapeDataString(sessionId));
    }

    /// <summary>
    /// Returns the grant token only when every condition holds, otherwise null. Expiry is compared
    /// with the current UTC time in Unix milliseconds, so a grant expiring exactly now is refused.
    /// A blank parentWorkspaceId refuses delegation even when the grant is otherwise valid.
    /// </summary>
    private string? GetChildDelegationToken()
    {
        // Nested delegation requires the ordinary session grant to be explicitly enabled.
        if (getProjectIntelligenceEnabled?.Invoke() != true) return null;
        var grant = getProjectIntelligenceReadGrant?.Invoke();
        return grant is not null && grant.AllowsChildSessions &&
            !string.IsNullOrWhiteSpace(grant.Token) &&
            grant.ExpiresAtUnixMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() &&
            string.Equals(grant.SessionId, parentSessionId, StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(grant.ProjectId) &&
            !string.IsNullOrWhiteSpace(parentWorkspaceId) &&
            string.Equals(grant.WorkspaceId, parentWorkspaceId, StringComparison.Ordinal)
            ? grant.Token
            : null;
    }
}
