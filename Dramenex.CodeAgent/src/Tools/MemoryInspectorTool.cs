/*
 * Read-only agent tool that lists or searches saved memory and renders the result as Markdown
 * text. Local sources (workspace pack, run log) and shared account memory (semantic memory, code
 * notes) are read together. Build declares the schema and title. ExecuteAsync checks how the
 * cursor combines with the other inputs, builds an AgentMemoryQueryService from the call context,
 * and runs a list when no query is given or a search otherwise. List output keeps local entries
 * apart from the shared page and reports paging state. Search output reports shared-search health
 * alongside the matches.
 */
using System.Text;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Runtime;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// <c>memory_inspector_list_saved_memory</c> — exposes exactly the durable
/// memory the agent has saved (not ephemeral recent turns, not live user
/// config). Useful for auditing what the agent remembers, debugging wrong
/// behaviour, and disclosing memory use to the user. Strictly read-only:
/// never mutates memory, never exposes secrets, cannot be used to write
/// into a project/user/session scope.
/// </summary>
public static class MemoryInspectorTool
{
    /// <summary>
    /// Public so callers can refer to the tool by name; Build also uses it as the definition's
    /// Name.
    /// </summary>
    public const string ToolName = "memory_inspector_list_saved_memory";

    public static ToolDefinition Build()
    {
        // The limit bounds and the cursor maxLength are hints to the model only: ExecuteAsync
        // re-checks the cursor length itself, and it does not clamp limit.
        var schema = JsonSchemas.Parse(
            """
            {
              "type": "object",
              "properties": {
                "query": {
                  "type": "string",
                  "description": "Optional keyword/semantic search across available sources. Omit to list a local snapshot and one page of shared account memory."
                },
                "source": {
                  "type": "string",
                  "enum": ["workspace_pack", "runs_log", "shared_memory", "code_note"],
                  "description": "Restrict to a single source. Omit for all sources."
                },
                "scope": {
                  "type": "string",
                  "enum": ["user", "workspace", "project", "session"],
                  "description": "Restrict to a scope: user (semantic memory + code notes), workspace (memory pack), project (run log), session (run log for one run)."
                },
                "limit": {
                  "type": "integer",
                  "minimum": 1,
                  "maximum": 100,
                  "description": "Maximum entries per source/page. Default 50, max 100."
                },
                "cursor": {
                  "type": "string",
                  "maxLength": 8192,
                  "description": "Shared-memory continuation cursor from a previous list response. Use only when query is omitted. It continues shared account memory; local sources are shown only on the first page. Keep source and scope filters unchanged between pages because filters are applied after each page is fetched."
                }
              }
            }
            """);

        return new ToolDefinition
        {
            Name = ToolName,
            Description = "Inspect available saved memory entries from the workspace memory pack, per-repo run log, semantic memory, and code_remember notes, with provenance (source, scope, timestamp, writer). Read-only. Provide `query` to search, or omit it to list a local source snapshot and a page of shared account memory. A returned `nextCursor` continues shared memory only; local sources are included on the first page. Keep source and scope filters unchanged while paging because they are applied after the shared page is fetched. Secrets are never returned.",
            ParametersSchema = schema,
            ReadOnly = true,
            TitleFactory = input =>
            {
                // A missing or empty query gives the generic title, matching the list path that
                // ExecuteAsync takes for the same input.
                var q = JsonSchemas.GetString(input, "query");
                return string.IsNullOrEmpty(q) ? "inspect saved memory" : $"inspect memory: {q}";
            },
            Execute = ExecuteAsync,
        };
    }

    private static async Task<string> ExecuteAsync(System.Text.Json.JsonElement input, ToolCallContext ctx)
    {
        var query = JsonSchemas.GetString(input, "query");
        var source = JsonSchemas.GetString(input, "source");
        // Scope matching ignores case; absent or unrecognised values become null, which means no
        // scope filter.
        var scope = ParseScope(JsonSchemas.GetString(input, "scope"));
        // A missing or non-integer limit falls back to 50 entries per source or page.
        var limit = JsonSchemas.GetInt(input, "limit") ?? 50;
        var cursor = JsonSchemas.GetString(input, "cursor");
        // This mirrors the schema's 8192 maxLength. A whitespace-only cursor counts as absent here
        // and in the next two checks.
        if (!string.IsNullOrWhiteSpace(cursor) && cursor.Length > 8192)
            return "The shared-memory cursor is too long. Start a new list without a cursor.";
        // Cursors page a plain listing only, so a cursor combined with a search query is refused
        // before any memory is read.
        if (!string.IsNullOrWhiteSpace(cursor) && !string.IsNullOrWhiteSpace(query))
            return "A shared-memory cursor can continue a list only; omit `query` when using it.";
        // The cursor advances shared memory only. Filters that can select nothing but local data
        // (the workspace_pack or runs_log source, or Session or Project scope) are refused with a
        // message.
        if (!string.IsNullOrWhiteSpace(cursor) &&
            (source is "workspace_pack" or "runs_log" ||
             scope is AgentMemoryScope.Session or AgentMemoryScope.Project))
        {
            return "This cursor continues shared account memory. Remove the local-only source or scope filter.";
        }

        // Without a workspace id, the shared-memory URL is kept only for User scope. For example,
        // with WorkspaceId empty and scope null, serverUrl is null; with scope User, the
        // configured URL is passed.
        var reader = new AgentMemoryQueryService(
            ctx.WorkingDirectory,
            ctx.MemoryPack,
            ctx.WorkspaceId,
            serverUrl: string.IsNullOrWhiteSpace(ctx.WorkspaceId) && scope != AgentMemoryScope.User ? null : ctx.SharedMemoryServerUrl,
            ctx.SharedMemoryBearerToken,
            ctx.SharedMemoryHttpClient,
            ctx.Memory);

        // A blank source becomes null, meaning all sources. No time lower bound is applied.
        var options = new AgentMemoryQuery(
            string.IsNullOrWhiteSpace(source) ? null : source,
            scope,
            SinceUtc: null,
            Limit: limit,
            Cursor: cursor);
        // The same blank-query test picks both the query method and the render mode, so a list
        // result is always rendered as a list.
        var result = string.IsNullOrWhiteSpace(query)
            ? await reader.ListWithOutcomeAsync(options, ctx.CancellationToken).ConfigureAwait(false)
            : await reader.SearchWithOutcomeAsync(query, options, ctx.CancellationToken).ConfigureAwait(false);
        return Render(result, isList: string.IsNullOrWhiteSpace(query));
    }

    /// <summary>
    /// Examples: "Project" maps to Project; "global" or null maps to null, so no scope filter is
    /// applied.
    /// </summary>
    private static AgentMemoryScope? ParseScope(string? scope) => scope?.ToLowerInvariant() switch
    {
        "user" => AgentMemoryScope.User,
        "workspace" => AgentMemoryScope.Workspace,
        "project" => AgentMemoryScope.Project,
        "session" => AgentMemoryScope.Session,
        _ => null,
    };

    /// <summary>
    /// List results go to RenderList. Search results are rendered here, with the shared-search
    /// status line when the result carries one.
    /// </summary>
    private static string Render(AgentMemoryQueryResult result, bool isList)
    {
        var entries = result.Entries;
        if (isList)
            return RenderList(result);

        // health is null when the result holds no shared-search outcome; in that case no status
        // line is printed.
        var health = result.SharedMemorySearch;
        var sharedStatus = health is null ? null : DescribeSharedMemorySearch(health);

        if (entries.Count == 0)
        {
            // When shared search worked, or was not part of the result, a plain no-match message
            // is returned. Otherwise the status comes first, so the failure is read before the
            // empty local result.
            if (health is null || health.Status == SemanticMemorySearchStatus.Available)
                return sharedStatus is null
                    ? "No saved memory entries matched."
                    : $"No saved memory entries matched.\n{sharedStatus}";

            return $"{sharedStatus}\nNo matching local entries were returned.";
        }

        var sb = new StringBuilder();
        // The count covers every entry in the result, local and shared together.
        sb.Append("Found ").Append(entries.Count).AppendLine(" available saved memory entries:");
        sb.AppendLine();
        foreach (var e in entries)
        {
            sb.Append("- **").Append(e.Source).Append("**");
            // Timestamps are converted to UTC at minute precision; entries without CreatedAt show
            // no time.
            if (e.CreatedAt is { } at)
                sb.Append(" · ").Append(at.UtcDateTime.ToString("yyyy-MM-dd HH:mm")).Append(" UTC");
            if (!string.IsNullOrWhiteSpace(e.Writer))
                sb.Append(" · by `").Append(e.Writer).Append('`');
            if (!string.IsNullOrWhiteSpace(e.TurnId))
                sb.Append(" · turn `").Append(e.TurnId).Append('`');
            sb.AppendLine();
            // Each entry is flattened to one line: carriage returns are dropped, newlines become
            // spaces and the ends are trimmed.
            var text = e.Text.Replace("\r", string.Empty).Replace('\n', ' ').Trim();
            // Example: 620 characters become the first 500 plus "…", 501 in total.
            if (text.Length > 500) text = text[..500] + "…";
            sb.Append("  ").AppendLine(text);
        }

        // The shared-search status always follows the entries, separated by a blank line.
        if (sharedStatus is not null)
        {
            sb.AppendLine();
            sb.Append(sharedStatus);
        }

        // TrimEnd drops the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    private static string RenderList(AgentMemoryQueryResult result)
    {
        // Entries with source shared_memory or code_note form the shared page; every other source
        // counts as local.
        var local = result.Entries.Where(static entry => entry.Source is not "shared_memory" and not "code_note").ToArray();
        var shared = result.Entries.Where(static entry => entry.Source is "shared_memory" or "code_note").ToArray();
        var sb = new StringBuilder();
        // The header states whether the local snapshot is absent because this is a continuation
        // page, is present, or came back empty.
        if (result.IsSharedMemoryContinuation)
            sb.AppendLine("Local source snapshot is omitted on continuation pages.");
        else if (local.Length > 0)
            sb.AppendLine("Local source snapshot (not paginated by the shared-memory cursor):");
        else if (!result.IsSharedMemoryContinuation)
            sb.AppendLine("No local source entries were returned.");

        if (local.Length > 0)
            AppendEntries(sb, local);
        if (shared.Length > 0)
        {
            // A blank line is added only when text already precedes the section, so output never
            // starts with an empty line.
            if (sb.Length > 0) sb.AppendLine();
            sb.AppendLine("Shared account-memory page:");
            AppendEntries(sb, shared);
        }

        // The page status, including any next cursor, is printed whenever the result carries list
        // health, even if no entries were returned.
        if (result.SharedMemoryList is { } page)
        {
            if (sb.Length > 0) sb.AppendLine();
            sb.Append(DescribeSharedMemoryList(page));
        }
        else if (shared.Length == 0 && local.Length == 0)
        {
            sb.Append("No local saved memory entries matched.");
        }

        return sb.Length == 0 ? "No saved memory entries matched." : sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Uses the same line format as the search output, but shows the entry id instead of the turn
    /// id.
    /// </summary>
    private static void AppendEntries(StringBuilder sb, IReadOnlyList<AgentMemoryEntry> entries)
    {
        foreach (var entry in entries)
        {
            sb.Append("- **").Append(entry.Source).Append("**");
            if (entry.CreatedAt is { } at)
                sb.Append(" · ").Append(at.UtcDateTime.ToString("yyyy-MM-dd HH:mm")).Append(" UTC");
            if (!string.IsNullOrWhiteSpace(entry.Writer))
                sb.Append(" · by `").Append(entry.Writer).Append('`');
            if (!string.IsNullOrWhiteSpace(entry.Id))
                sb.Append(" · id `").Append(entry.Id).Append('`');
            sb.AppendLine();
            var text = entry.Text.Replace("\r", string.Empty).Replace('\n', ' ').Trim();
            if (text.Length > 500) text = text[..500] + "…";
            sb.Append("  ").AppendLine(text);
        }
    }

    private static string DescribeSharedMemoryList(SharedMemoryListHealth page)
    {
        // Invariant culture with "0.##" prints 12.345 ms as "12.35" and 12 ms as "12".
        var latency = page.Latency.TotalMilliseconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        // The continuation cursor is shown only when HasMore is true. Each failure status says
        // that local results stand on their own.
        return page.Status switch
        {
            SemanticMemoryListStatus.Available =>
                page.HasMore
                    ? $"Shared-memory list: available ({latency} ms); hasMore=true. Continue with cursor: `{page.NextCursor}`. The cursor advances shared account memory only; keep source and scope filters unchanged between pages."
                    : $"Shared-memory list: available ({latency} ms); hasMore=false.",
            SemanticMemoryListStatus.NotConfigured =>
                "Shared-memory list: not configured; only local sources can be shown.",
            SemanticMemoryListStatus.Unsupported =>
                "Shared-memory list: unsupported by the configured provider; shared results are not exhaustive.",
            SemanticMemoryListStatus.InvalidCursor =>
                "Shared-memory list cursor is invalid for this account or workspace. Start a new list without a cursor.",
            SemanticMemoryListStatus.MalformedResponse =>
                $"Shared-memory list: malformed response ({latency} ms); local results remain independent.",
            _ =>
                $"Shared-memory list: unavailable ({latency} ms); local results remain independent.",
        };
    }

    /// <summary>
    /// Statuses not listed here fall back to a generic "unavailable" line without latency.
    /// </summary>
    private static string DescribeSharedMemorySearch(SharedMemorySearchHealth outcome)
    {
        var latency = outcome.Latency.TotalMilliseconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        return outcome.Status switch
        {
            SemanticMemorySearchStatus.Available => $"Shared memory search: available ({latency} ms).",
            SemanticMemorySearchStatus.NotConfigured => "Shared memory search: not configured.",
            SemanticMemorySearchStatus.Unavailable => $"Shared memory search: unavailable ({latency} ms); local results are shown independently when requested.",
            SemanticMemorySearchStatus.MalformedResponse => $"Shared memory search: malformed response ({latency} ms); local results are shown independently when requested.",
            _ => "Shared memory search: unavailable.",
        };
    }
}
