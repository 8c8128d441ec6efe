/*
 * Serves tool calls that search, list, read and write agent memory, manage execution environments
 * over HTTP, and read the current project-intelligence claims, returning each result as plain text
 * or a JSON string. Memory tools first pass the call's args through ResolveContext, which reads
 * the reserved "__dramenex" keys, may register the workspace memory root, and builds per-call
 * stores and clients. Environment tools first pass through ResolveExecutionEnvironmentScopeAsync,
 * which checks the bearer token and the session, workspace and environment rows, then send the
 * request via SendLifecycleRequestAsync. No mutable state is kept between calls; each call opens
 * its own database context and store objects, sharing only the injected services.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using Dramenex.Auth;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.ServiceCatalog;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Exposes memory and execution-environment tools. Each call reads its trusted context from
/// reserved "__dramenex" keys in args. Environment and project-intelligence calls re-verify that
/// context against the database before doing anything.
/// </summary>
internal sealed class LanvedorMcpMemoryService
{
    /// <summary>
    /// Default and ceiling for BuildQuery's result count; SearchRepoAsync uses its own default of
    /// 10 and ceiling of 50.
    /// </summary>
    private const int DefaultLimit = 25;
    private const int MaxLimit = 200;

    /// <summary>
    /// Supplies HomeDir for memory-root resolution and the registry, and the optional
    /// RecoveryKeyPath.
    /// </summary>
    private readonly LanvedorMcpMemoryOptions _options;
    /// <summary>
    /// One HttpClient is shared by the repo store, query service, note client and every lifecycle
    /// request.
    /// </summary>
    private readonly HttpClient _http;
    private readonly DeviceAuthService _auth;
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly ExecutionEnvironmentStore _environments;
    private readonly ProjectIntelligenceStore _projectIntelligence;
    private readonly ProjectIntelligenceReadGrantService _projectIntelligenceReadGrants;
    private readonly ILogger<LanvedorMcpMemoryService> _logger;

    public LanvedorMcpMemoryService(
        LanvedorMcpMemoryOptions options,
        HttpClient http,
        DeviceAuthService auth,
        IDbContextFactory<CellDbContext> contextFactory,
        ExecutionEnvironmentStore environments,
        ProjectIntelligenceStore projectIntelligence,
        ProjectIntelligenceReadGrantService projectIntelligenceReadGrants,
        ILogger<LanvedorMcpMemoryService> logger)
    {
        _options = options;
        _http = http;
        _auth = auth;
        _contextFactory = contextFactory;
        _environments = environments;
        _projectIntelligence = projectIntelligence;
        _projectIntelligenceReadGrants = projectIntelligenceReadGrants;
        _logger = logger;
    }

    /// <summary>
    /// Searches repository memory through a new ProjectMemoryStore and returns its text unchanged.
    /// </summary>
    public async Task<string> SearchRepoAsync(
        string query,
        int? limit,
        IDictionary<string, JsonElement>? args,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(query);
        var ctx = ResolveContext(args);
        // The shared memory server URL is passed only when a workspace id is present; without one
        // the store gets a null server URL.
        var store = new ProjectMemoryStore(
            ctx.WorkingDirectory,
            string.IsNullOrWhiteSpace(ctx.WorkspaceId) ? null : ctx.SharedMemoryServerUrl,
            ctx.SharedMemoryBearerToken,
            _http,
            ctx.MemoryPack,
            memoryOptions: ctx.Memory,
            workspaceId: ctx.WorkspaceId,
            sessionId: ctx.SessionId);

        // ClampLimit maps null to 10 and holds the count in 1..50, so 0 becomes 1 and 80 becomes
        // 50.
        var text = await store.SearchAsync(query, ClampLimit(limit, 10, 50), ct).ConfigureAwait(false);
        return text;
    }

    /// <summary>
    /// Reuses the repository search with fixed search words put before the ticket id and a limit of
    /// 8.
    /// </summary>
    public Task<string> GetTicketBriefAsync(
        string ticketId,
        IDictionary<string, JsonElement>? args,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ticketId);
        return SearchRepoAsync("ticket issue tracker " + ticketId, 8, args, ct);
    }

    /// <summary>
    /// Searches saved memory entries and renders them as a bulleted text list.
    /// </summary>
    public async Task<string> SearchMemoryAsync(
        string query,
        string? source,
        string? scope,
        int? limit,
        IDictionary<string, JsonElement>? args,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(query);
        var ctx = ResolveContext(args);
        // A "user" scope lets BuildQueryService pass the server URL even when no workspace id is
        // set.
        var queryService = BuildQueryService(ctx, allowUserScope: IsUserScope(scope));
        var entries = await queryService.SearchAsync(query, BuildQuery(source, scope, limit), ct).ConfigureAwait(false);
        return RenderEntries(entries);
    }

    /// <summary>
    /// Same flow as SearchMemoryAsync but lists entries without a query text, so only source, scope
    /// and limit filter the result.
    /// </summary>
    public async Task<string> ListMemoryAsync(
        string? source,
        string? scope,
        int? limit,
        IDictionary<string, JsonElement>? args,
        CancellationToken ct)
    {
        var ctx = ResolveContext(args);
        var queryService = BuildQueryService(ctx, allowUserScope: IsUserScope(scope));
        var entries = await queryService.ListAsync(BuildQuery(source, scope, limit), ct).ConfigureAwait(false);
        return RenderEntries(entries);
    }

    /// <summary>
    /// Returns one section of the workspace memory pack after the secret filter has run over it.
    /// </summary>
    public Task<string> GetWorkspaceMemoryAsync(
        string section,
        IDictionary<string, JsonElement>? args,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(section);
        var ctx = ResolveContext(args);
        var pack = ctx.MemoryPack;
        // The pack check comes before slug validation, so a malformed section name returns this
        // message rather than throwing when no pack exists.
        if (pack is null)
        {
            return Task.FromResult("No workspace memory pack is available for this session.");
        }

        var slug = section.Trim();
        // The trimmed name must match the pack's slug pattern; only then is it turned into a file
        // path.
        if (!WorkspaceMemoryPack.SlugPattern.IsMatch(slug))
        {
            throw new ArgumentException($"`section` must match {WorkspaceMemoryPack.SlugPattern}.");
        }

        var path = pack.Root.MemoryFile(slug);
        // ContainsPath keeps the resolved file inside the pack root, and a missing file gives a
        // message instead of an exception.
        if (!pack.Root.ContainsPath(path) || !File.Exists(path))
        {
            return Task.FromResult($"Workspace memory section `{slug}` does not exist.");
        }

        return ReadScrubbedFileAsync(path, slug, ct);
    }

    /// <summary>
    /// Returns the project's current claims and rules as JSON after checking the machine token, the
    /// session/workspace/environment chain in the database and a read grant token.
    /// </summary>
    public async Task<string> GetProjectIntelligenceCurrentClaimsAsync(
        IDictionary<string, JsonElement>? args,
        CancellationToken ct)
    {
        // The token arrives under the shared-memory key and is checked with a "Bearer " prefix
        // added, because ValidateBearer takes a full header value.
        var token = GetString(args, "__dramenexSharedMemoryBearerToken");
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("trusted_daemon_context_required");
        }

        DeviceAuthClaims claims;
        // Any DeviceAuthException becomes a short error code, so the caller sees no validation
        // detail.
        try { claims = _auth.ValidateBearer("Bearer " + token); }
        catch (DeviceAuthException) { throw new InvalidOperationException("trusted_daemon_context_invalid"); }
        // Only a machine principal with a machine id and the ordinal "code:daemon" scope passes; a
        // user token with the same scopes is rejected.
        if (!string.Equals(claims.PrincipalKind, "machine", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(claims.MachineId)
            || !claims.Scopes.Contains("code:daemon", StringComparer.Ordinal))
        {
            throw new InvalidOperationException("trusted_machine_principal_required");
        }

        var sessionId = GetString(args, "__dramenexSessionId");
        var workspaceId = GetString(args, "__dramenexWorkspaceId");
        // The grant token may be null here; ValidateAsync decides what a missing token means.
        var grantToken = GetString(args, "__dramenexProjectIntelligenceReadGrantToken");
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(workspaceId))
        {
            throw new InvalidOperationException("trusted_session_workspace_required");
        }

        await using var context = await _contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // SingleOrDefaultAsync matches account, session id and workspace id together, so a session
        // from another workspace or account yields null; it throws if more than one row matches.
        var session = await context.Sessions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == claims.AccountId
                && row.Id == sessionId
                && row.WorkspaceId == workspaceId, ct).ConfigureAwait(false);
        if (session is null || string.IsNullOrWhiteSpace(session.ExecutionEnvironmentId))
        {
            throw new InvalidOperationException("trusted_session_workspace_mismatch");
        }

        // Unlike the environment path, this loads the workspace row because its ProjectId is
        // needed to compare against the grant.
        var workspace = await context.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == claims.AccountId
                && row.Id == workspaceId
                && row.ExecutionEnvironmentId == session.ExecutionEnvironmentId, ct).ConfigureAwait(false);
        if (workspace is null || string.IsNullOrWhiteSpace(workspace.ProjectId))
        {
            throw new InvalidOperationException("trusted_session_workspace_mismatch");
        }

        // Ties the session's environment to the calling machine; a token from another machine on
        // the same account fails here.
        var environment = await _environments.ResolveAsync(claims.AccountId, session.ExecutionEnvironmentId, ct)
            .ConfigureAwait(false);
        if (!string.Equals(environment.MachineId, claims.MachineId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("trusted_session_machine_mismatch");
        }

        ProjectIntelligenceReadGrantScope grant;
        try
        {
            // Grant failures are mapped to InvalidOperationException carrying the grant service's
            // own error code.
            grant = await _projectIntelligenceReadGrants.ValidateAsync(claims, grantToken, sessionId, workspaceId, ct)
                .ConfigureAwait(false);
        }
        catch (ProjectIntelligenceReadGrantException error)
        {
            throw new InvalidOperationException(error.Code);
        }

        // The grant must be for the same project as the workspace, even when session and workspace
        // ids already matched.
        if (grant.ProjectId != workspace.ProjectId)
        {
            throw new InvalidOperationException("grant_project_mismatch");
        }
        // Builds an account context for the store call that carries the grant's session id and the
        // token's machine id and holds only the "projects.read" permission.
        var accountContext = new AuthorizedAccountContext(
            claims.AccountId,
            "pi-mcp-grant:" + grant.SessionId,
            "project-intelligence-grant",
            null,
            claims.MachineId,
            1,
            1,
            1,
            new HashSet<string>(StringComparer.Ordinal) { "projects.read" },
            "app.dramenex-pi-mcp-grant",
            "project-intelligence-mcp-grant",
            "internal-service",
            new HashSet<string>(StringComparer.Ordinal) { "account", "project" });

        var result = await _projectIntelligence.GetCurrentContextAsync(
                accountContext, workspace.ProjectId, null, ct)
            .ConfigureAwait(false);
        // A store failure is returned as JSON with ok=false and the store's code instead of being
        // thrown.
        if (!result.Ok)
        {
            return JsonSerializer.Serialize(new { ok = false, error = result.Code });
        }

        // Snapshot is taken as non-null whenever Ok is true; generation in the output is the
        // snapshot's KnowledgeRevision.
        var snapshot = result.Snapshot!;
        return JsonSerializer.Serialize(new { ok = true, generation = snapshot.KnowledgeRevision, claims = snapshot.Claims, rules = snapshot.Rules });
    }

    /// <summary>
    /// Writes a note to the semantic memory providers and turns their per-provider results into one
    /// status message.
    /// </summary>
    public async Task<string> RememberFactAsync(
        string note,
        IDictionary<string, JsonElement>? args,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(note);
        var ctx = ResolveContext(args);
        // Without a workspace id nothing is sent, and a message is returned instead of an
        // exception.
        if (string.IsNullOrWhiteSpace(ctx.WorkspaceId))
        {
            return "A trusted workspace ID is required to save memory; no note was persisted.";
        }

        var trimmed = note.Trim();
        var client = new SemanticMemoryClient(
            _http,
            ctx.SharedMemoryServerUrl,
            ctx.SharedMemoryBearerToken,
            ctx.Memory,
            ctx.WorkspaceId,
            ctx.SessionId,
            _logger);

        // The note is sent trimmed and with the workspace id from the call context; an empty
        // result list is reported as an unknown outcome.
        var results = await client.WriteNoteAsync(trimmed, ctx.WorkspaceId, ct).ConfigureAwait(false);
        if (results.Count == 0)
        {
            return "Memory write outcome unknown; no provider result was returned.";
        }

        // Checks run in order: all indexed, then any unknown, then any failed, else pending.
        // Example: [success "indexed", success "queued"] gives pending; [failure "failed"] gives
        // failed; [failure "timeout"] gives unknown, since a failure with a status other than
        // "failed" counts as unknown.
        var status = results.All(r => r.Success && r.Status == "indexed")
            ? "Memory indexed"
            : results.Any(r => r.Status == "outcome_unknown" || (!r.Success && r.Status is not "failed" and not "outcome_unknown"))
                ? "Memory write outcome unknown"
                : results.Any(r => !r.Success || r.Status == "failed")
                    ? "Memory write failed or partially failed"
                    : "Memory accepted; indexing pending";
        var summary = string.Join(Environment.NewLine, results.Select(r => r.ToToolMessage()));
        // The preview label follows the pending status, and the preview is capped at 120
        // characters.
        var preview = (status == "Memory accepted; indexing pending"
            ? "Accepted by provider"
            : "Remembered")
            + ": " + Preview(trimmed, 120);
        // The note preview is appended only when every provider reported success.
        return $"{status}{Environment.NewLine}{summary}{(results.All(r => r.Success) ? Environment.NewLine + preview : string.Empty)}";
    }

    /// <summary>
    /// Appends a titled decision to the workspace memory pack and reports the size
    /// AppendDecisionAsync returns.
    /// </summary>
    public async Task<string> RecordDecisionAsync(
        string title,
        string summary,
        IDictionary<string, JsonElement>? args,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(summary);
        var ctx = ResolveContext(args);
        // Needs both a pack and a root that ResolveContext registered; a pack alone, which exists
        // without account or workspace ids, is not enough.
        if (ctx.MemoryPack is not { } pack || !ctx.MemoryRootRegistered)
        {
            return "A trusted, registered workspace memory root is unavailable for this session; decision not persisted.";
        }

        // Formats the decision as a Markdown level-three heading, a blank line and the summary; a
        // title of " Cache policy " becomes "### Cache policy".
        var entry = $"### {title.Trim()}{Environment.NewLine}{Environment.NewLine}{summary.Trim()}";
        var newSize = await pack.AppendDecisionAsync(entry, ct).ConfigureAwait(false);
        return $"Appended decision `{title.Trim()}` to workspace memory ({newSize} bytes total).";
    }

    /// <summary>
    /// Lists the environments visible to the caller and flags the one bound to the session.
    /// </summary>
    public async Task<string> ListExecutionEnvironmentsAsync(
        IDictionary<string, JsonElement>? args,
        CancellationToken ct)
    {
        var scope = await ResolveExecutionEnvironmentScopeAsync(args, ct).ConfigureAwait(false);
        var payload = await SendLifecycleRequestAsync(
            scope,
            HttpMethod.Get,
            "/v1/execution-environments/daemon/tooling",
            null,
            ct).ConfigureAwait(false);
        // Rows are cloned so they stay usable apart from the parsed document; a missing
        // "executionEnvironments" or "id" property throws.
        using var document = JsonDocument.Parse(payload);
        var rows = document.RootElement.GetProperty("executionEnvironments").EnumerateArray()
            .Select(row => row.Clone()).ToArray();
        // Each output item wraps the server's row unchanged under "row" beside the selected flag,
        // which compares ids ordinally.
        return JsonSerializer.Serialize(new
        {
            workspaceId = scope.WorkspaceId,
            selectedExecutionEnvironmentId = scope.ExecutionEnvironmentId,
            executionEnvironments = rows.Select(row => new
            {
                row,
                selectedExecutionEnvironment = string.Equals(
                    row.GetProperty("id").GetString(),
                    scope.ExecutionEnvironmentId,
                    StringComparison.Ordinal)
            })
        });
    }

    /// <summary>
    /// Fetches one environment's status, defaulting to the session's environment when no id is
    /// given.
    /// </summary>
    public async Task<string> GetExecutionEnvironmentStatusAsync(
        string? environmentId,
        IDictionary<string, JsonElement>? args,
        CancellationToken ct)
    {
        var scope = await ResolveExecutionEnvironmentScopeAsync(args, ct).ConfigureAwait(false);
        var targetId = ResolveTargetEnvironmentId(scope, environmentId);
        var payload = await SendLifecycleRequestAsync(
            scope,
            HttpMethod.Get,
            "/v1/execution-environments/daemon/tooling/" + Uri.EscapeDataString(targetId),
            null,
            ct).ConfigureAwait(false);
        using var document = JsonDocument.Parse(payload);
        return JsonSerializer.Serialize(new
        {
            executionEnvironment = document.RootElement.GetProperty("executionEnvironment").Clone(),
            selectedExecutionEnvironment = string.Equals(
                targetId,
                scope.ExecutionEnvironmentId,
                StringComparison.Ordinal),
            workspaceId = scope.WorkspaceId
        });
    }

    /// <summary>
    /// Forwards a create request; the server's response body is returned as is.
    /// </summary>
    public async Task<string> CreateExecutionEnvironmentAsync(
        string name,
        bool? isDefault,
        JsonElement? resourceLimits,
        IDictionary<string, JsonElement>? args,
        CancellationToken ct)
    {
        var scope = await ResolveExecutionEnvironmentScopeAsync(args, ct).ConfigureAwait(false);
        return await SendLifecycleRequestAsync(
            scope,
            HttpMethod.Post,
            "/v1/execution-environments/daemon/tooling",
            JsonContent.Create(new { name, isDefault, resourceLimits }),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a lifecycle action on an environment and returns the server's response body.
    /// </summary>
    public async Task<string> RunExecutionEnvironmentActionAsync(
        string action,
        string? environmentId,
        IDictionary<string, JsonElement>? args,
        CancellationToken ct)
    {
        // The action is checked with exact, case-sensitive matches before any token or database
        // work, so "Start" is rejected.
        if (action != "start" && action != "stop" && action != "repair" && action != "destroy")
        {
            throw new InvalidOperationException("invalid_environment_action");
        }

        var scope = await ResolveExecutionEnvironmentScopeAsync(args, ct).ConfigureAwait(false);
        var targetId = ResolveTargetEnvironmentId(scope, environmentId);
        return await SendLifecycleRequestAsync(
            scope,
            HttpMethod.Post,
            "/v1/execution-environments/daemon/tooling/" + Uri.EscapeDataString(targetId) + "/" + action,
            JsonContent.Create(new { }),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A blank id selects the session's environment; any other id is only trimmed and used as
    /// given.
    /// </summary>
    private static string ResolveTargetEnvironmentId(
        LanvedorExecutionEnvironmentScope scope,
        string? environmentId)
    {
        return string.IsNullOrWhiteSpace(environmentId)
            ? scope.ExecutionEnvironmentId
            : environmentId.Trim();
    }

    /// <summary>
    /// Sends an authorized request to the scope's server and returns the body on success or throws
    /// with an error code.
    /// </summary>
    private async Task<string> SendLifecycleRequestAsync(
        LanvedorExecutionEnvironmentScope scope,
        HttpMethod method,
        string path,
        HttpContent? content,
        CancellationToken ct)
    {
        // TrimEnd avoids a double slash, since the stored URL comes from Uri.ToString, which ends
        // a bare host with "/".
        using var request = new HttpRequestMessage(method, scope.ServerUrl.TrimEnd('/') + path)
        {
            Content = content
        };
        // The same bearer token that passed validation is forwarded to the server.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", scope.BearerToken);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var payload = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return payload;
        }

        // A JSON body with a non-blank string "error" is rethrown as that code; this throw is not
        // a JsonException, so it is not swallowed below.
        try
        {
            using var error = JsonDocument.Parse(payload);
            if (error.RootElement.TryGetProperty("error", out var errorCode)
                && errorCode.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(errorCode.GetString()))
            {
                throw new InvalidOperationException(errorCode.GetString());
            }
        }
        catch (JsonException)
        {
            // Preserve the bounded HTTP failure below.
        }

        // Reached for non-JSON bodies, including empty ones, or JSON without a usable "error";
        // example: a 502 with an HTML page gives "execution_environment_api_failed:502:" plus its
        // first 300 characters.
        throw new InvalidOperationException(
            $"execution_environment_api_failed:{(int)response.StatusCode}:{Preview(payload, 300)}");
    }

    /// <summary>
    /// Checks the caller and builds the scope used by every environment tool; each failure throws
    /// InvalidOperationException with a short code.
    /// </summary>
    private async Task<LanvedorExecutionEnvironmentScope> ResolveExecutionEnvironmentScopeAsync(
        IDictionary<string, JsonElement>? args,
        CancellationToken ct)
    {
        var bearer = GetString(args, "__dramenexSharedMemoryBearerToken");
        if (string.IsNullOrWhiteSpace(bearer))
        {
            throw new InvalidOperationException("trusted_daemon_context_required");
        }

        DeviceAuthClaims claims;
        try { claims = _auth.ValidateBearer("Bearer " + bearer); }
        catch (DeviceAuthException) { throw new InvalidOperationException("trusted_daemon_context_invalid"); }
        if (!string.Equals(claims.PrincipalKind, "machine", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(claims.MachineId)
            || !claims.Scopes.Contains("code:daemon", StringComparer.Ordinal))
        {
            throw new InvalidOperationException("trusted_machine_principal_required");
        }

        var sessionId = GetString(args, "__dramenexSessionId");
        var workspaceId = GetString(args, "__dramenexWorkspaceId");
        // Unlike the memory tools, the server URL is required here and must be absolute http or
        // https.
        var serverUrl = GetString(args, "__dramenexSharedMemoryServerUrl");
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(workspaceId))
        {
            throw new InvalidOperationException("trusted_session_workspace_required");
        }

        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var serverUri)
            || serverUri.Scheme is not ("http" or "https"))
        {
            throw new InvalidOperationException("trusted_dramenex_server_required");
        }

        await using var context = await _contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var session = await context.Sessions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == claims.AccountId
                && row.Id == sessionId
                && row.WorkspaceId == workspaceId, ct).ConfigureAwait(false);
        if (session is null || string.IsNullOrWhiteSpace(session.ExecutionEnvironmentId))
        {
            throw new InvalidOperationException("trusted_session_workspace_mismatch");
        }

        // Existence is enough here: the workspace must belong to the same account and to the
        // session's environment.
        var workspaceBelongsToEnvironment = await context.Workspaces.AsNoTracking()
            .AnyAsync(row => row.AccountId == claims.AccountId
                && row.Id == workspaceId
                && row.ExecutionEnvironmentId == session.ExecutionEnvironmentId, ct).ConfigureAwait(false);
        if (!workspaceBelongsToEnvironment)
        {
            throw new InvalidOperationException("trusted_session_workspace_mismatch");
        }

        var environment = await _environments.ResolveAsync(claims.AccountId, session.ExecutionEnvironmentId, ct)
            .ConfigureAwait(false);
        if (!string.Equals(environment.MachineId, claims.MachineId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("trusted_session_machine_mismatch");
        }

        // The URL is stored in its parsed, normalized form, and the original bearer is kept for
        // forwarding.
        return new LanvedorExecutionEnvironmentScope(
            claims.AccountId,
            claims.MachineId,
            sessionId,
            workspaceId,
            session.ExecutionEnvironmentId,
            serverUri.ToString(),
            bearer);
    }

    /// <summary>
    /// Builds a query service over the local pack and, when a workspace id exists or user scope was
    /// requested, the shared server.
    /// </summary>
    private AgentMemoryQueryService BuildQueryService(LanvedorMcpMemoryCallContext ctx, bool allowUserScope = false)
    {
        return new AgentMemoryQueryService(
            ctx.WorkingDirectory,
            memoryPack: ctx.MemoryPack,
            workspaceId: ctx.WorkspaceId,
            serverUrl: !string.IsNullOrWhiteSpace(ctx.WorkspaceId) || allowUserScope ? ctx.SharedMemoryServerUrl : null,
            bearerToken: ctx.SharedMemoryBearerToken,
            httpClient: _http,
            memoryOptions: ctx.Memory);
    }

    /// <summary>
    /// Matches "user" after trimming and ignoring case, so " User " counts; null is not user scope.
    /// </summary>
    private static bool IsUserScope(string? scope)
    {
        return string.Equals(scope?.Trim(), "user", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the per-call memory context from args; pack resolution errors are logged and leave
    /// the pack null instead of failing the call.
    /// </summary>
    private LanvedorMcpMemoryCallContext ResolveContext(IDictionary<string, JsonElement>? args)
    {
        var cwd = GetString(args, "__dramenexCwd");
        if (string.IsNullOrWhiteSpace(cwd))
        {
            // Without a cwd key the server process's own working directory is used.
            cwd = Directory.GetCurrentDirectory();
        }

        cwd = Path.GetFullPath(cwd);
        var sessionId = GetString(args, "__dramenexSessionId");
        var memoryRoot = GetString(args, "__dramenexMemoryRoot");
        var workspaceId = GetString(args, "__dramenexWorkspaceId");
        // The memory key is the session id or else the cwd's last folder name; "/src/app/" gives
        // "app".
        var projectMemoryKey = !string.IsNullOrWhiteSpace(sessionId)
            ? sessionId
            : Path.GetFileName(cwd.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        WorkspaceMemoryPack? pack = null;
        var rootRegistered = false;
        try
        {
            // The root key is the workspace id, else the memory key, else "mcp-session"; a cwd of
            // "/" gives an empty folder name and so "mcp-session".
            var root = WorkspaceMemoryRoot.Resolve(
                string.IsNullOrWhiteSpace(workspaceId)
                    ? string.IsNullOrWhiteSpace(projectMemoryKey) ? "mcp-session" : projectMemoryKey!
                    : workspaceId,
                cwd,
                memoryRoot,
                _options.HomeDir);
            var scopedAccount = GetString(args, "__dramenexAccountId");
            // Registration needs both an account id and a workspace id; otherwise the pack is
            // built without registration and RecordDecisionAsync stays unavailable.
            if (!string.IsNullOrWhiteSpace(scopedAccount) && !string.IsNullOrWhiteSpace(workspaceId))
            {
                if (!Directory.Exists(root.Root))
                {
                    Directory.CreateDirectory(root.Root);
                }

                // Unknown or missing kinds fall back to Workspace; matching ignores case.
                var bindingKind = (GetString(args, "__dramenexMemoryRootBindingKind")?.ToLowerInvariant()) switch
                {
                    "project" => ExtensionStateMemoryRootBindingKind.Project,
                    "repository" => ExtensionStateMemoryRootBindingKind.Repository,
                    _ => ExtensionStateMemoryRootBindingKind.Workspace
                };
                var bindingId = GetString(args, "__dramenexMemoryRootBindingId");
                if (string.IsNullOrWhiteSpace(bindingId)) bindingId = workspaceId;
                // Opens the recovery key at the configured path or the default one; its key is
                // passed to the registry for the verified snapshot read.
                using var recovery = ExtensionStateRecoveryKeyStore.OpenOrCreate(_options.RecoveryKeyPath ?? ExtensionStateRecoveryKeyStore.DefaultPath());
                using var registry = new ExtensionStateMemoryRootRegistry(_options.HomeDir, recovery.Key.Span);
                // Async registry calls are waited on synchronously because this method is not
                // async.
                var snapshot = registry.ReadVerifiedSnapshotAsync().GetAwaiter().GetResult();
                // Paths are compared ignoring case on Windows and exactly elsewhere;
                // SingleOrDefault throws if two entries share a path, which the catch below
                // absorbs.
                var existing = snapshot.Roots.SingleOrDefault(item =>
                    string.Equals(item.CanonicalRootPath, Path.GetFullPath(root.Root), OperatingSystem.IsWindows()
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal));
                if (existing is not null)
                {
                    // A root already bound to another account or binding throws, and the catch
                    // leaves the pack null.
                    EnsureExistingRootBindingMatches(existing, scopedAccount, bindingKind, bindingId);
                }
                else
                {
                    registry.RegisterAsync(new(
                        scopedAccount,
                        bindingKind,
                        bindingId,
                        Path.GetFullPath(root.Root))).GetAwaiter().GetResult();
                }
                // The flag is set before the pack is built, so a failing pack constructor leaves
                // the flag true with a null pack.
                rootRegistered = true;
            }
            pack = new WorkspaceMemoryPack(root);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Unable to resolve MCP memory pack for cwd {Cwd}.", cwd);
        }

        // Memory options are a new default instance on every call.
        return new LanvedorMcpMemoryCallContext(
            cwd,
            pack,
            projectMemoryKey,
            sessionId,
            GetString(args, "__dramenexWorkspaceId"),
            GetString(args, "__dramenexSharedMemoryServerUrl"),
            GetString(args, "__dramenexSharedMemoryBearerToken"),
            new CodeAgentMemoryOptions(),
            rootRegistered);
    }

    /// <summary>
    /// Throws unless account id, binding kind and binding id all match the registered entry
    /// exactly.
    /// </summary>
    internal static void EnsureExistingRootBindingMatches(
        ExtensionStateMemoryRootEntry existing,
        string accountId,
        ExtensionStateMemoryRootBindingKind bindingKind,
        string bindingId)
    {
        ArgumentNullException.ThrowIfNull(existing);
        if (!string.Equals(existing.AccountId, accountId, StringComparison.Ordinal) ||
            existing.BindingKind != bindingKind ||
            !string.Equals(existing.BindingId, bindingId, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("The memory root is registered to a different account or binding.");
        }
    }

    /// <summary>
    /// Turns optional source, scope and limit strings into a query; blank or unknown scopes both
    /// become null.
    /// </summary>
    private static AgentMemoryQuery BuildQuery(string? source, string? scope, int? limit)
    {
        AgentMemoryScope? parsedScope = string.IsNullOrWhiteSpace(scope)
            ? null
            : scope.Trim().ToLowerInvariant() switch
            {
                "user" => AgentMemoryScope.User,
                "workspace" => AgentMemoryScope.Workspace,
                "project" => AgentMemoryScope.Project,
                "session" => AgentMemoryScope.Session,
                _ => null
            };

        return new AgentMemoryQuery(
            Source: string.IsNullOrWhiteSpace(source) ? null : source.Trim(),
            Scope: parsedScope,
            Limit: ClampLimit(limit, DefaultLimit, MaxLimit));
    }

    /// <summary>
    /// Reads the section file, removes secrets with MemorySecretFilter and trims; text that is
    /// blank afterwards yields a fixed message.
    /// </summary>
    private static async Task<string> ReadScrubbedFileAsync(string path, string slug, CancellationToken ct)
    {
        var raw = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        var scrubbed = MemorySecretFilter.Scrub(raw).Trim();
        return string.IsNullOrWhiteSpace(scrubbed)
            ? $"Workspace memory section `{slug}` is empty."
            : scrubbed;
    }

    /// <summary>
    /// Renders one line per entry, such as "- repo [session] id=7 via x: text", skipping each blank
    /// optional field.
    /// </summary>
    private static string RenderEntries(IReadOnlyList<AgentMemoryEntry> entries)
    {
        if (entries.Count == 0)
        {
            return "No saved memory entries matched.";
        }

        var sb = new StringBuilder();
        sb.Append("Found ").Append(entries.Count).AppendLine(" saved memory entries:");
        foreach (var entry in entries)
        {
            sb.Append("- ").Append(entry.Source);
            if (entry.Scope is not null)
            {
                sb.Append(" [").Append(entry.Scope.Value.ToString().ToLowerInvariant()).Append(']');
            }

            if (!string.IsNullOrWhiteSpace(entry.Id))
            {
                sb.Append(" id=").Append(entry.Id);
            }

            if (!string.IsNullOrWhiteSpace(entry.SourceId))
            {
                sb.Append(" source_id=").Append(entry.SourceId);
            }

            if (!string.IsNullOrWhiteSpace(entry.Provider))
            {
                sb.Append(" via ").Append(entry.Provider);
            }

            if (entry.CreatedAt is { } created)
            {
                // Times are shown in UTC to the minute using the fixed "yyyy-MM-dd HH:mm" format.
                sb.Append(" @ ").Append(created.UtcDateTime.ToString("yyyy-MM-dd HH:mm")).Append(" UTC");
            }

            if (!string.IsNullOrWhiteSpace(entry.Writer))
            {
                sb.Append(" by ").Append(entry.Writer);
            }

            // Each entry's text is collapsed to one line and capped at 500 characters.
            sb.Append(": ").AppendLine(Preview(entry.Text, 500));
        }

        // TrimEnd drops the final line break that AppendLine leaves.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Reads an arg as text: strings trimmed, numbers as raw JSON (42 gives "42"), booleans as
    /// "true"/"false"; null, objects, arrays and missing keys give null.
    /// </summary>
    private static string? GetString(IDictionary<string, JsonElement>? args, string key)
    {
        if (args is null || !args.TryGetValue(key, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }

    /// <summary>
    /// Example: limit null with fallback 10 gives 10; limit -3 gives 1; limit 500 with max 200
    /// gives 200.
    /// </summary>
    private static int ClampLimit(int? limit, int fallback, int max)
        => Math.Clamp(limit ?? fallback, 1, max);

    /// <summary>
    /// Replaces CR and LF with spaces and trims; longer text is cut to max characters plus "...",
    /// so 130 characters with max 120 returns 123.
    /// </summary>
    private static string Preview(string value, int max = 120)
    {
        var single = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return single.Length <= max ? single : single[..max] + "...";
    }
}
