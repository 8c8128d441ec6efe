/*
 * Exposes three GitLab CI tools to the agent: a one-shot pipeline status query, a permission-gated
 * pipeline trigger, and a background pipeline watch, all built on the shared helpers in
 * GitLabToolSupport. Each tool's ExecuteAsync follows the same path. It resolves a client from the
 * session's 'gitlab' integration credential, then resolves the project path from the input or the
 * working tree's origin remote, then looks up or creates a pipeline and returns a JSON snapshot of
 * it and its jobs. Failures set ctx.ErrorSink.IsError and return a plain message as the tool
 * result, and GitLabApiException is the only exception type converted that way. The trigger and
 * watch tools may register a background watch whose id is embedded in the snapshot.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.CodeAgent.Integrations;
using Dramenex.CodeAgent.Integrations.GitLab;
using Dramenex.CodeAgent.Watch;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// GitLab CI tooling. The GitLab connection (token + host URL) is taken from the
/// session's connected MCP server — the one named <see cref="McpServerName"/> — so the
/// user configures it once under Settings → Integrations → Configure and the pipeline UI
/// reuses that token. <see cref="ToolCallContext.ResolveIntegration"/> resolves that credential.
/// </summary>
internal static class GitLabToolSupport
{
    /// <summary>The MCP server name this feature keys off.</summary>
    public const string McpServerName = "gitlab";

    /// <summary>
    /// Resolves a <see cref="GitLabClient"/> from the connected GitLab MCP server's
    /// credential, or fills <paramref name="error"/> (and returns null) when there is no
    /// connected server / no token / no host URL.
    /// </summary>
    public static GitLabClient? ResolveClient(ToolCallContext ctx, out string error)
    {
        // Starts empty so that callers get an empty error string whenever a client is returned.
        error = "";
        // ResolveIntegration itself may be null on the context; the null-conditional call sends
        // that case into the same "not connected" branch as a session with no server named gitlab.
        var cred = ctx.ResolveIntegration?.Invoke(McpServerName);
        if (cred is null)
        {
            error = "GitLab is not connected for this session: there is no MCP server named " +
                    "'gitlab'. Add it under Settings → Integrations → Configure (GitLab). The " +
                    "pipeline tools reuse that server's token — a PAT entered only in Connected " +
                    "Accounts is NOT used here.";
            return null;
        }
        // The checks run in a fixed order (credential, then token, then host), so the message
        // names the first missing piece rather than all of them.
        if (string.IsNullOrWhiteSpace(cred.Token))
        {
            error = "GitLab MCP server is present but has no token. Put your PAT in the " +
                    "'gitlab' MCP server's Authorization header (Settings → Integrations → Configure).";
            return null;
        }
        if (string.IsNullOrWhiteSpace(cred.BaseUrl))
        {
            error = "GitLab MCP server has a token but no host URL. For gitlab.com leave the " +
                    "default; for a self-hosted instance set the server URL to your host (e.g. " +
                    "https://gitlab.mycorp.com).";
            return null;
        }
        // The null-forgiving operators rely on the two whitespace checks above. The client is
        // handed the context's shared HttpClient instead of creating its own.
        return new GitLabClient(cred.BaseUrl!, cred.Token!, ctx.SharedMemoryHttpClient);
    }

    /// <summary>
    /// Resolves the target project path: the explicit <c>project</c> input if given,
    /// otherwise the working tree's origin remote. Returns null when neither is available.
    /// </summary>
    public static async Task<string?> ResolveProjectAsync(JsonElement input, ToolCallContext ctx,
        CancellationToken ct)
    {
        var explicitProject = JsonSchemas.GetString(input, "project");
        // An explicit project wins and is trimmed. A whitespace-only value counts as absent and
        // falls back to the origin remote, whose lookup can itself return null.
        if (!string.IsNullOrWhiteSpace(explicitProject)) return explicitProject.Trim();
        return await GitLabRepo.ResolveProjectPathAsync(ctx.WorkingDirectory, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves the pipeline to report on: the explicit id if given, otherwise the latest
    /// pipeline for the explicit <c>sha</c>/<c>ref</c> (or, failing that, the current HEAD
    /// commit). Returns null when no pipeline is found.
    /// </summary>
    public static async Task<GitLabPipeline?> ResolvePipelineAsync(GitLabClient client, string projectId,
        JsonElement input, ToolCallContext ctx, CancellationToken ct)
    {
        var pipelineId = JsonSchemas.GetInt(input, "pipeline_id");
        // An explicit id skips the sha/ref lookup entirely, even when sha or ref are also
        // supplied.
        if (pipelineId is int exact)
            return await client.GetPipelineAsync(projectId, exact, ct).ConfigureAwait(false);

        var sha = JsonSchemas.GetString(input, "sha");
        var refName = JsonSchemas.GetString(input, "ref");
        // HEAD is consulted only when both sha and ref are blank. If either one is given, both are
        // passed through unchanged, so the client may receive one of them null or empty.
        if (string.IsNullOrWhiteSpace(sha) && string.IsNullOrWhiteSpace(refName))
            sha = await GitLabRepo.HeadShaAsync(ctx.WorkingDirectory, ct).ConfigureAwait(false);

        return await client.GetLatestPipelineAsync(projectId, sha, refName, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Web defaults give camelCase property names. WhenWritingNull drops null members such as
    /// WatchId from the result, so an unwatched snapshot simply has no watchId key.
    /// </summary>
    internal static readonly JsonSerializerOptions ResultJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Serialises a pipeline + its jobs as the tool result (rendered as the live
    /// status control in chat).</summary>
    public static async Task<string> BuildSnapshotJsonAsync(GitLabClient client, string projectPath,
        GitLabPipeline pipeline, CancellationToken ct, string? watchId = null)
    {
        // Starts as an empty list so that a failed job fetch still yields a snapshot with the
        // pipeline and zero jobs. The bare catch swallows every exception here, cancellation
        // included.
        IReadOnlyList<GitLabJob> jobs = [];
        try { jobs = await client.GetPipelineJobsAsync(projectPath, pipeline.Id, ct).ConfigureAwait(false); }
        catch { /* jobs are best-effort */ }

        // Watching is derived from watchId rather than passed in separately, so it is true exactly
        // when a watch id was supplied.
        var snap = new GitLabPipelineSnapshot
        {
            ProjectPath = projectPath,
            Pipeline = pipeline,
            Jobs = jobs,
            WatchId = watchId,
            Watching = watchId is not null
        };
        return JsonSerializer.Serialize(snap, ResultJson);
    }

    /// <summary>Reads the optional <c>variables</c> object input into a name→value map.</summary>
    public static IReadOnlyDictionary<string, string>? ReadVariables(JsonElement input)
    {
        // A missing variables property, or one that is not a JSON object (for example an array or
        // a string), yields null, meaning no variables are sent.
        if (!input.TryGetProperty("variables", out var vars) || vars.ValueKind != JsonValueKind.Object)
            return null;
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var prop in vars.EnumerateObject())
            map[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.GetRawText();
        // An empty object is reported as null, the same as having no variables input at all.
        return map.Count == 0 ? null : map;
    }

    /// <summary>
    /// Registers a background <see cref="GitLabPipelineProbe"/> watch that re-queries
    /// the pipeline state and notifies through the session's emitter.
    /// </summary>
    public static async Task<WatchHandle?> RegisterWatchAsync(ToolCallContext ctx, GitLabClient client,
        string projectPath, long pipelineId, int? intervalSeconds, CancellationToken cancellationToken)
    {
        // Returns null without reporting an error when the session has no watch registry. The
        // trigger tool then still succeeds, just without a watch id.
        if (ctx.Watches is null) return null;
        var probe = new GitLabPipelineProbe(client, projectPath, projectPath, pipelineId);
        // The interval defaults to 15 s and is clamped to 5–300 s, so 2 becomes 5 and 900 becomes
        // 300. The timeout is fixed at 120 minutes. Notification settings (server URL, bearer
        // token, session id, emitter) are copied from the context at registration time.
        var req = new WatchRequest
        {
            Probe = probe,
            Interval = TimeSpan.FromSeconds(Math.Clamp(intervalSeconds ?? 15, 5, 300)),
            Timeout = TimeSpan.FromMinutes(120),
            NotifyServerUrl = ctx.SharedMemoryServerUrl,
            NotifyBearerToken = ctx.SharedMemoryBearerToken,
            SessionId = ctx.SessionId,
            NotificationEmitter = ctx.Session.NotificationEmitter
        };
        return await ctx.Watches.RegisterAsync(req, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// <c>gitlab_pipeline_status</c> — one-shot query of a pipeline + its jobs, rendered as a
/// live status control.
/// </summary>
public static class GitLabPipelineStatusTool
{
    public static ToolDefinition Build()
    {
        var schema = JsonSchemas.Parse(
            """
            {
              "type": "object",
              "properties": {
                "pipeline_id": { "type": "integer", "description": "Specific pipeline id. If omitted, the latest pipeline for `sha`/`ref` (or the current HEAD commit) is used." },
                "sha":         { "type": "string",  "description": "Commit SHA to find the latest pipeline for." },
                "ref":         { "type": "string",  "description": "Branch/tag to find the latest pipeline for." },
                "project":     { "type": "string",  "description": "GitLab project path 'group/project'. Defaults to the origin remote of the session repo." }
              }
            }
            """);

        return new ToolDefinition
        {
            Name = "gitlab_pipeline_status",
            Description = "Get the current status of a GitLab CI pipeline and its jobs, rendered as a live status control. Defaults to the latest pipeline for the current commit.",
            ParametersSchema = schema,
            ReadOnly = true,
            TitleFactory = static _ => "GitLab pipeline status",
            Execute = ExecuteAsync
        };
    }

    /// <summary>
    /// Resolves the client, then the project, then the pipeline. Each failure flags the error sink
    /// and returns its message as the tool result.
    /// </summary>
    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        var ct = ctx.CancellationToken;

        var client = GitLabToolSupport.ResolveClient(ctx, out var error);
        if (client is null)
        {
            ctx.ErrorSink.IsError = true;
            return error;
        }

        var project = await GitLabToolSupport.ResolveProjectAsync(input, ctx, ct).ConfigureAwait(false);
        if (project is null)
        {
            ctx.ErrorSink.IsError = true;
            return "Could not determine the GitLab project (no parseable origin remote). Pass `project`.";
        }

        // Only GitLabApiException is turned into a tool error here; any other exception from the
        // client or the repo lookups propagates to the caller.
        try
        {
            var pipeline = await GitLabToolSupport.ResolvePipelineAsync(client, project, input, ctx, ct)
                                  .ConfigureAwait(false);
            // A null result means no pipeline matched the id or the sha/ref/HEAD lookup. This is
            // reported as an error rather than as an empty snapshot.
            if (pipeline is null)
            {
                ctx.ErrorSink.IsError = true;
                return $"No pipeline found for {project}.";
            }
            return await GitLabToolSupport.BuildSnapshotJsonAsync(client, project, pipeline, ct).ConfigureAwait(false);
        }
        catch (GitLabApiException ex)
        {
            ctx.ErrorSink.IsError = true;
            return ex.Message;
        }
    }
}

/// <summary>
/// <c>gitlab_pipeline_trigger</c> — triggers a new pipeline on a ref, gated by a
/// per-call permission prompt, and (by default) starts a watch so the user is notified
/// when it finishes.
/// </summary>
public static class GitLabPipelineTriggerTool
{
    public static ToolDefinition Build()
    {
        var schema = JsonSchemas.Parse(
            """
            {
              "type": "object",
              "properties": {
                "ref":       { "type": "string",  "description": "Branch or tag to run the pipeline on. Defaults to the session repo's current branch." },
                "variables": { "type": "object",  "description": "Optional CI/CD variables, e.g. {\"DEPLOY\":\"true\"}.", "additionalProperties": { "type": "string" } },
                "project":   { "type": "string",  "description": "GitLab project path 'group/project'. Defaults to the origin remote." },
                "watch":     { "type": "boolean", "description": "Also watch the new pipeline and push a notification when it finishes. Default true." }
              }
            }
            """);

        return new ToolDefinition
        {
            Name = "gitlab_pipeline_trigger",
            Description = "Trigger a new GitLab CI pipeline on a branch/tag. Requires user permission. By default also starts a background watch that notifies the user when the pipeline finishes.",
            ParametersSchema = schema,
            ReadOnly = false,
            TitleFactory = static input =>
            {
                // The title shows the ref only when the input carries one explicitly; the
                // current-branch fallback is not resolved at title time.
                var r = JsonSchemas.GetString(input, "ref");
                return string.IsNullOrEmpty(r) ? "Trigger GitLab pipeline" : $"Trigger GitLab pipeline ({r})";
            },
            Execute = ExecuteAsync
        };
    }

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        var ct = ctx.CancellationToken;

        var client = GitLabToolSupport.ResolveClient(ctx, out var error);
        if (client is null)
        {
            ctx.ErrorSink.IsError = true;
            return error;
        }

        var project = await GitLabToolSupport.ResolveProjectAsync(input, ctx, ct).ConfigureAwait(false);
        if (project is null)
        {
            ctx.ErrorSink.IsError = true;
            return "Could not determine the GitLab project (no parseable origin remote). Pass `project`.";
        }

        var refName = JsonSchemas.GetString(input, "ref");
        // Falls back to the working tree's current branch. If that is also blank, the tool fails
        // before any permission prompt is shown.
        if (string.IsNullOrWhiteSpace(refName))
            refName = await GitLabRepo.CurrentBranchAsync(ctx.WorkingDirectory, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(refName))
        {
            ctx.ErrorSink.IsError = true;
            return "Could not determine a branch/tag to run on. Pass `ref`.";
        }

        // Permission gate — triggering a pipeline is an externally-visible act.
        var permission = await ctx.Session.WaitPermissionAsync(new PermissionRequest
        {
            Id = $"code:gitlab_trigger:{ctx.TurnId ?? string.Empty}:{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
            ToolName = "gitlab_pipeline_trigger",
            Description = $"Trigger GitLab pipeline on '{refName}' in {project}",
            Input = JsonSchemas.ToDictionary(input),
            AgentId = ctx.AgentId,
            TurnId = ctx.TurnId,
            IsOrchestrated = ctx.IsOrchestrated
        }, ct).ConfigureAwait(false);
        // Deny and Abort both refuse, and any other decision proceeds to the trigger. The prompt's
        // id above joins the turn id (empty when absent) with the current Unix time in
        // milliseconds, so repeated prompts within one turn get distinct ids.
        if (permission.Decision is PermissionDecision.Deny or PermissionDecision.Abort)
        {
            ctx.ErrorSink.IsError = true;
            // The user's reason, when present, is appended after a colon, e.g. "Pipeline trigger
            // denied by user: not now".
            return "Pipeline trigger denied by user" + (permission.Reason is not null ? ": " + permission.Reason : "");
        }

        try
        {
            // Variables are read only after permission is granted; a null map means the trigger
            // sends none.
            var variables = GitLabToolSupport.ReadVariables(input);
            var pipeline = await client.TriggerPipelineAsync(project, refName, variables, ct).ConfigureAwait(false);

            // Watch defaults to true when absent. The trigger schema has no interval input, so
            // null is passed and the 15 s default applies. In a session without a watch registry
            // the handle is null and the trigger still succeeds.
            var watch = JsonSchemas.GetBool(input, "watch") ?? true;
            var handle = watch
                ? await GitLabToolSupport.RegisterWatchAsync(ctx, client, project, pipeline.Id, null, ct)
                                 .ConfigureAwait(false)
                : null;

            // The snapshot is built from the pipeline object returned by the trigger call, plus a
            // job list fetched afterwards.
            return await GitLabToolSupport.BuildSnapshotJsonAsync(client, project, pipeline, ct, handle?.Id)
                         .ConfigureAwait(false);
        }
        catch (GitLabApiException ex)
        {
            ctx.ErrorSink.IsError = true;
            return ex.Message;
        }
    }
}

/// <summary>
/// <c>gitlab_pipeline_watch</c> — fire-and-forget background watch: polls the pipeline and
/// pushes a notification when it reaches a terminal state.
/// </summary>
public static class GitLabPipelineWatchTool
{
    public static ToolDefinition Build()
    {
        var schema = JsonSchemas.Parse(
            """
            {
              "type": "object",
              "properties": {
                "pipeline_id":      { "type": "integer", "description": "Pipeline id to watch. If omitted, the latest pipeline for `sha`/`ref` (or current HEAD) is used." },
                "sha":              { "type": "string",  "description": "Commit SHA to find the pipeline for." },
                "ref":              { "type": "string",  "description": "Branch/tag to find the pipeline for." },
                "project":          { "type": "string",  "description": "GitLab project path 'group/project'. Defaults to the origin remote." },
                "interval_seconds": { "type": "integer", "minimum": 5, "maximum": 300, "description": "Poll interval. Default 15s." }
              }
            }
            """);

        return new ToolDefinition
        {
            Name = "gitlab_pipeline_watch",
            Description = "Watch a GitLab pipeline in the background and push a notification to the user when it finishes (success/failed/canceled). Fire-and-forget: works even after the chat session is closed. Returns the pipeline's current status immediately.",
            ParametersSchema = schema,
            ReadOnly = true,
            TitleFactory = static _ => "Watch GitLab pipeline",
            Execute = ExecuteAsync
        };
    }

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        var ct = ctx.CancellationToken;

        // Checked before any network call, so a session without a watch registry fails here
        // instead of returning an unwatched snapshot, which RegisterWatchAsync alone would allow.
        if (ctx.Watches is null)
        {
            ctx.ErrorSink.IsError = true;
            return "Background watching is not available in this session.";
        }

        var client = GitLabToolSupport.ResolveClient(ctx, out var error);
        if (client is null)
        {
            ctx.ErrorSink.IsError = true;
            return error;
        }

        var project = await GitLabToolSupport.ResolveProjectAsync(input, ctx, ct).ConfigureAwait(false);
        if (project is null)
        {
            ctx.ErrorSink.IsError = true;
            return "Could not determine the GitLab project (no parseable origin remote). Pass `project`.";
        }

        try
        {
            var pipeline = await GitLabToolSupport.ResolvePipelineAsync(client, project, input, ctx, ct)
                                  .ConfigureAwait(false);
            if (pipeline is null)
            {
                ctx.ErrorSink.IsError = true;
                return $"No pipeline found for {project} to watch.";
            }

            // Already finished — no point registering a watch.
            var state = GitLabClient.MapState(pipeline.Status);
            // A pipeline already in a terminal state gets a snapshot with no watch id, so Watching
            // is false and nothing is registered.
            if (state is WatchState.Succeeded or WatchState.Failed or WatchState.Canceled)
                return await GitLabToolSupport.BuildSnapshotJsonAsync(client, project, pipeline, ct)
                             .ConfigureAwait(false);

            // The input may be null, which gives the 15 s default, or out of the schema's 5–300
            // range; RegisterWatchAsync clamps it either way.
            var interval = JsonSchemas.GetInt(input, "interval_seconds");
            var handle = await GitLabToolSupport.RegisterWatchAsync(ctx, client, project, pipeline.Id, interval, ct)
                             .ConfigureAwait(false);

            // If registration returns null, the snapshot is still returned, but without a watch
            // id.
            return await GitLabToolSupport.BuildSnapshotJsonAsync(client, project, pipeline, ct, handle?.Id)
                         .ConfigureAwait(false);
        }
        catch (GitLabApiException ex)
        {
            ctx.ErrorSink.IsError = true;
            return ex.Message;
        }
    }
}
