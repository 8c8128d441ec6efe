/*
 * Gathers remembered text from up to three sources into one flat list of AgentMemoryEntry records:
 * markdown sections of the workspace memory pack, run digests read through a ProjectMemoryStore,
 * and hits from a SemanticMemoryClient. Both public list and search pairs go through CollectAsync.
 * It picks sources from the query's Source and Scope filters and reads them in a fixed order. It
 * then scrubs secrets, drops blank or too-old entries and sorts newest first. A listing with a
 * cursor reads only the shared store, while a search matches terms locally and sends the query
 * text to the shared store. A failing source contributes no entries, while cancellation is
 * rethrown from the run-log and shared-store reads.
 */
using System.Text.Json;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Extensions.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.CodeAgent.Memory;

/// <summary>
/// Unified multi-source read of everything the agent has remembered,
/// without the LLM reconstructing JSON paths:
/// <list type="bullet">
///   <item><description><c>workspace_pack</c>: the seeded <c>memory/*.md</c> sections.</description></item>
///   <item><description><c>runs_log</c>: project run digests.</description></item>
///   <item><description><c>shared_memory</c> + <c>code_note</c>: the cross-client semantic store.</description></item>
/// </list>
/// Shared-store failures degrade to an empty shared section with an
/// unavailable status.
/// </summary>
public sealed class AgentMemoryQueryService
{
    /// <summary>
    /// Upper bound for the limit: CollectAsync clamps every requested limit into the range 1 to 200
    /// before any source is read.
    /// </summary>
    private const int MaxLimit = 200;
    /// <summary>
    /// Used when the query's Limit is zero or negative, so a Limit of -1 becomes 50 while a Limit
    /// of 500 is clamped to 200.
    /// </summary>
    private const int DefaultLimit = 50;

    private readonly string _workingDirectory;
    private readonly WorkspaceMemoryPack? _memoryPack;
    /// <summary>
    /// These three are normalized in the constructor so they are either a real non-blank value or
    /// null, never whitespace.
    /// </summary>
    private readonly string? _workspaceId;
    private readonly string? _serverUrl;
    private readonly string? _bearerToken;
    /// <summary>
    /// When null, ReadSharedMemoryAsync creates and disposes its own 15-second client for each
    /// call; a supplied client is shared with the stores and never disposed here.
    /// </summary>
    private readonly HttpClient? _httpClient;
    private readonly CodeAgentMemoryOptions _memoryOptions;

    public AgentMemoryQueryService(
        string workingDirectory,
        WorkspaceMemoryPack? memoryPack = null,
        string? workspaceId = null,
        string? serverUrl = null,
        string? bearerToken = null,
        HttpClient? httpClient = null,
        CodeAgentMemoryOptions? memoryOptions = null)
    {
        // Only the working directory is mandatory, because the project store built for run digests
        // is rooted at it.
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        _workingDirectory = workingDirectory;
        _memoryPack = memoryPack;
        _workspaceId = string.IsNullOrWhiteSpace(workspaceId) ? null : workspaceId;
        _serverUrl = string.IsNullOrWhiteSpace(serverUrl) ? null : serverUrl.TrimEnd('/');
        _bearerToken = string.IsNullOrWhiteSpace(bearerToken) ? null : bearerToken;
        _httpClient = httpClient;
        // A default options instance is used when none is given, so both stores always receive
        // non-null options.
        _memoryOptions = memoryOptions ?? new CodeAgentMemoryOptions();
    }

    /// <summary>
    /// Lists entries by filter only (no query). Workspace-pack sections and
    /// project run digests are enumerated and filtered locally; the shared
    /// store is only consulted when the filter could match it (shared/note
    /// sources, or no source filter at all). Kept for back-compatible
    /// callers; new code should prefer <see cref="ListWithOutcomeAsync"/>.
    /// </summary>
    public async Task<IReadOnlyList<AgentMemoryEntry>> ListAsync(
        AgentMemoryQuery query,
        CancellationToken ct)
    {
        // Discards the health and cursor metadata and returns only the merged entries.
        var result = await ListWithOutcomeAsync(query, ct).ConfigureAwait(false);
        return result.Entries;
    }

    /// <summary>
    /// Like <see cref="ListAsync(AgentMemoryQuery,CancellationToken)"/> but
    /// also reports structured shared-memory health and cursor metadata.
    /// </summary>
    public Task<AgentMemoryQueryResult> ListWithOutcomeAsync(
        AgentMemoryQuery query,
        CancellationToken ct)
        => CollectAsync(searchQuery: null, query, ct);

    /// <summary>
    /// Searches everything by fuzzy substring (case-insensitive, any term
    /// may match). The shared store participates through the semantic
    /// memory client; the local/project sources search locally.
    /// Kept for back-compatible callers; new code should prefer
    /// <see cref="SearchWithOutcomeAsync"/>.
    /// </summary>
    public async Task<IReadOnlyList<AgentMemoryEntry>> SearchAsync(
        string query,
        AgentMemoryQuery filters,
        CancellationToken ct)
    {
        var result = await SearchWithOutcomeAsync(query, filters, ct).ConfigureAwait(false);
        return result.Entries;
    }

    /// <summary>
    /// Like <see cref="SearchAsync(string,AgentMemoryQuery,CancellationToken)"/>
    /// but also reports structured shared-memory health including provider
    /// failures.
    /// </summary>
    public Task<AgentMemoryQueryResult> SearchWithOutcomeAsync(
        string query,
        AgentMemoryQuery filters,
        CancellationToken ct)
    {
        // A blank query is rejected here because CollectAsync reads a null search query as list
        // mode.
        ArgumentException.ThrowIfNullOrWhiteSpace(query);
        return CollectAsync(query, filters, ct);
    }

    private async Task<AgentMemoryQueryResult> CollectAsync(
        string? searchQuery,
        AgentMemoryQuery query,
        CancellationToken ct)
    {
        // Limit 0 becomes 50 and Limit 1000 becomes 200. The same value bounds each source
        // separately, so a merged listing page can hold more than limit entries.
        var limit = Math.Clamp(query.Limit <= 0 ? DefaultLimit : query.Limit, 1, MaxLimit);
        var entries = new List<AgentMemoryEntry>();
        SharedMemorySearchHealth? sharedMemorySearch = null;
        SharedMemoryListHealth? sharedMemoryList = null;

        // Listing (no query) continues from a shared-store cursor, so the
        // bounded local sources (pack sections and run digests) are read on
        // the first page only to keep paging from duplicating them.
        var isContinuation = searchQuery is null && !string.IsNullOrWhiteSpace(query.Cursor);

        // Pack sections are workspace-scoped, so they are read only when the scope filter is
        // absent or Workspace; Take stops the lazy reader once limit sections have matched.
        if (!isContinuation && WantsSource(query, "workspace_pack") &&
            WantsScope(query, AgentMemoryScope.Workspace))
        {
            entries.AddRange(ReadWorkspacePack(searchQuery).Take(limit));
        }

        if (!isContinuation && WantsSource(query, "runs_log"))
        {
            // Run digests are always project (or session-transcript) scope.
            if (WantsScope(query, AgentMemoryScope.Project) ||
                WantsScope(query, AgentMemoryScope.Session))
            {
                entries.AddRange(await ReadRunLogAsync(searchQuery, limit, ct).ConfigureAwait(false));
            }
        }

        // The shared store is consulted only when no scope or the Session or Project scope is
        // asked, so a Workspace filter skips it entirely.
        var wantsSharedSource = query.Scope is null || query.Scope is AgentMemoryScope.Session or AgentMemoryScope.Project;
        // A Source of shared_memory or code_note alone still makes a single shared call; the two
        // flags then split its hits by entity type.
        var wantsShared = WantsSource(query, "shared_memory") && wantsSharedSource;
        var wantsNotes = WantsSource(query, "code_note") && wantsSharedSource;
        if (wantsShared || wantsNotes)
        {
            var (sharedEntries, searchOutcome, listOutcome) = await ReadSharedMemoryAsync(
                    searchQuery,
                    query.Cursor,
                    limit,
                    wantsShared,
                    wantsNotes,
                    query.Scope,
                    ct)
                .ConfigureAwait(false);
            entries.AddRange(sharedEntries);
            // Health is reported only for the mode actually run, so at most one of the search and
            // list health values is non-null.
            if (searchOutcome is not null)
            {
                sharedMemorySearch = new SharedMemorySearchHealth(
                    searchOutcome.Status,
                    searchOutcome.Latency);
            }

            if (listOutcome is not null)
            {
                sharedMemoryList = new SharedMemoryListHealth(
                    listOutcome.Status,
                    listOutcome.Latency,
                    listOutcome.HasMore,
                    listOutcome.NextCursor);
            }
        }

        // Secrets are scrubbed from every source's text before anything leaves this service.
        // Entries without CreatedAt survive a SinceUtc filter.
        var filtered = entries
            .Select(e => e with { Text = MemorySecretFilter.Scrub(e.Text) })
            .Where(e => !string.IsNullOrWhiteSpace(e.Text))
            .Where(e => query.SinceUtc is null || e.CreatedAt is null || e.CreatedAt >= query.SinceUtc)
            .ToList();

        // Undated entries sort last via MinValue. Ties break by source, then by the first non-null
        // of Id, TurnId, RepoRoot or the text, compared ordinally, so the order is repeatable.
        var ordered = filtered
            .OrderByDescending(e => e.CreatedAt ?? DateTimeOffset.MinValue)
            .ThenBy(e => e.Source, StringComparer.Ordinal)
            .ThenBy(e => e.Id ?? e.TurnId ?? e.RepoRoot ?? e.Text, StringComparer.Ordinal)
            .ToArray();

        // Search results are capped to the limit; a listing page returns
        // everything merged.
        var capped = searchQuery is null ? ordered : ordered.Take(limit);

        // The continuation flag tells callers that pack sections and run digests were left out of
        // this page.
        return new AgentMemoryQueryResult(capped.ToArray(), sharedMemorySearch, sharedMemoryList, isContinuation);
    }

    /// <summary>
    /// Lazy iterator that yields one entry per present, non-blank pack section matching the search,
    /// so files are read only as far as the caller's Take consumes.
    /// </summary>
    private IEnumerable<AgentMemoryEntry> ReadWorkspacePack(string? searchQuery)
    {
        if (_memoryPack is null)
        {
            yield break;
        }

        MemoryPackStatus status;
        try
        {
            // A pack whose status cannot be read contributes no entries instead of failing the
            // whole query.
            status = _memoryPack.ReadStatus();
        }
        catch
        {
            yield break;
        }

        var environment = _memoryPack.Environment;
        foreach (var section in status.Sections)
        {
            if (section.State != MemoryItemState.Present)
            {
                continue;
            }

            string raw;
            try
            {
                // An unreadable section file is skipped, and the remaining sections are still
                // yielded.
                raw = File.ReadAllText(_memoryPack.Root.MemoryFile(section.Slug));
            }
            catch
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            // The text is passed through the pack environment's Resolve before matching, so a
            // search sees the resolved text. A section that is empty after trimming is dropped.
            var resolved = environment.Resolve(raw).Trim();
            if (resolved.Length == 0)
            {
                continue;
            }

            if (searchQuery is not null && !MatchesQuery(resolved, searchQuery))
            {
                continue;
            }

            // The section title is prefixed, as in "[Build] ...". The pack root and the section's
            // LastModified time are attached.
            yield return new AgentMemoryEntry(
                "[" + section.Title + "] " + resolved,
                "workspace_pack",
                _workspaceId,
                _memoryPack.Root.Root,
                null,
                null,
                section.LastModified,
                "memory_pack",
                null,
                null,
                null,
                AgentMemoryScope.Workspace);
        }
    }

    /// <summary>
    /// Reads up to limit digests and then filters them by the search terms, so a search can return
    /// fewer than limit run entries even when more matching runs exist.
    /// </summary>
    private async Task<IEnumerable<AgentMemoryEntry>> ReadRunLogAsync(
        string? searchQuery,
        int limit,
        CancellationToken ct)
    {
        // Inspect/list/search must never initialize the repository: a fresh
        // path must report "no memory" rather than write global state.
        var store = new ProjectMemoryStore(
            _workingDirectory,
            _serverUrl,
            _bearerToken,
            _httpClient,
            _memoryPack,
            skillContext: null,
            _memoryOptions,
            _workspaceId);

        IReadOnlyList<ProjectMemoryRun> digests;
        try
        {
            digests = await store.ReadRunDigestsAsync(limit, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller's token is honoured; any other store failure
            // yields no run entries.
            throw;
        }
        catch
        {
            return Array.Empty<AgentMemoryEntry>();
        }

        var entries = new List<AgentMemoryEntry>(digests.Count);
        foreach (var run in digests)
        {
            // Only the user question, final assistant answer and tool names -
            // never the raw transcript or tool arguments.
            var toolSuffix = run.Tools is { Count: > 0 }
                ? " · tools: " + string.Join(", ", run.Tools)
                : string.Empty;
            // For User "fix\nbuild" and Tools [grep, edit], the text is "user: fix build", a
            // newline, then "result: ... · tools: grep, edit".
            var text = $"user: {OneLine(run.User)}\nresult: {OneLine(run.Assistant)}{toolSuffix}";

            if (searchQuery is not null && !MatchesQuery(text, searchQuery))
            {
                continue;
            }

            // The turn id fills both id slots. These entries always carry Project scope, even when
            // they were included because the filter asked for Session.
            entries.Add(new AgentMemoryEntry(
                text,
                "runs_log",
                _workspaceId,
                store.RepoRoot,
                run.TurnId,
                run.TurnId,
                run.CreatedAt,
                "project_memory",
                null,
                null,
                null,
                AgentMemoryScope.Project));
        }

        return entries;
    }

    /// <summary>
    /// Makes exactly one list or search call, converts the hits into entries, and returns the
    /// outcome for the mode used. Any failure other than cancellation becomes an Unavailable
    /// outcome with no hits and zero latency.
    /// </summary>
    private async Task<(
        IReadOnlyList<AgentMemoryEntry> Entries,
        SemanticMemorySearchOutcome? SearchOutcome,
        SemanticMemoryListOutcome? ListOutcome)> ReadSharedMemoryAsync(
            string? searchQuery,
            string? cursor,
            int limit,
            bool wantsShared,
            bool wantsNotes,
            AgentMemoryScope? scopeFilter,
            CancellationToken ct)
    {
        // Own a bounded HttpClient when the caller did not supply one: a
        // hung store should never block a live query for long.
        var ownedHttp = _httpClient is null
            ? new HttpClient { Timeout = TimeSpan.FromSeconds(15) }
            : null;

        try
        {
            // A shared client is used if one was supplied, otherwise the locally owned one. The
            // client gets an empty session id and a no-op logger.
            var semanticClient = new SemanticMemoryClient(
                _httpClient ?? ownedHttp!,
                _serverUrl,
                _bearerToken,
                _memoryOptions,
                workspaceId: _workspaceId,
                sessionId: string.Empty,
                logger: NullLoggerInstance.Value);

            SemanticMemorySearchOutcome? searchOutcome = null;
            SemanticMemoryListOutcome? listOutcome = null;
            IReadOnlyList<MemoryHit> hits;
            try
            {
                if (searchQuery is null)
                {
                    // The store is asked for at most 100 hits even though CollectAsync allows 200.
                    // The cursor resumes from the page the caller last received.
                    listOutcome = await semanticClient
                        .ListWithOutcomeAsync(Math.Clamp(limit, 1, 100), cursor, ct)
                        .ConfigureAwait(false);
                    hits = listOutcome.Hits;
                }
                else
                {
                    // Search uses the same 100-hit cap and passes a similarity threshold of 0.
                    searchOutcome = await semanticClient
                        .SearchWithOutcomeAsync(searchQuery, Math.Clamp(limit, 1, 100), minSimilarity: 0, ct: ct)
                        .ConfigureAwait(false);
                    hits = searchOutcome.Hits;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                if (searchQuery is null)
                {
                    listOutcome = new SemanticMemoryListOutcome(
                        SemanticMemoryListStatus.Unavailable,
                        Array.Empty<MemoryHit>(),
                        false,
                        null,
                        TimeSpan.Zero);
                    hits = Array.Empty<MemoryHit>();
                }
                else
                {
                    searchOutcome = new SemanticMemorySearchOutcome(
                        SemanticMemorySearchStatus.Unavailable,
                        Array.Empty<MemoryHit>(),
                        TimeSpan.Zero);
                    hits = Array.Empty<MemoryHit>();
                }
            }

            var results = new List<AgentMemoryEntry>(hits.Count);
            foreach (var hit in hits)
            {
                if (string.IsNullOrWhiteSpace(hit.Text))
                {
                    continue;
                }

                // When a scope filter is set, hits of any other scope are dropped, so a Project
                // filter excludes Session hits.
                if (scopeFilter is { } wantedScope && hit.Scope != wantedScope)
                {
                    continue;
                }

                // Any entity type containing "note" in any letter case, such as "CodeNote", is
                // treated as a code note.
                var isNote = hit.EntityType.Contains("note", StringComparison.OrdinalIgnoreCase);
                if (isNote && !wantsNotes)
                {
                    continue;
                }

                if (!isNote && !wantsShared)
                {
                    continue;
                }

                // Notes get the kind code_remember. Other hits keep their entity type as the kind,
                // or shared_memory when it is blank.
                results.Add(new AgentMemoryEntry(
                    hit.Text,
                    isNote ? "code_note" : "shared_memory",
                    hit.WorkspaceId,
                    null,
                    null,
                    null,
                    hit.CreatedAt,
                    isNote ? "code_remember" : (string.IsNullOrWhiteSpace(hit.EntityType)
                        ? "shared_memory"
                        : hit.EntityType),
                    hit.Id,
                    hit.SourceId,
                    hit.Provider,
                    hit.Scope));
            }

            return (results, searchOutcome, listOutcome);
        }
        finally
        {
            // Only a client created in this call is disposed; a client supplied by the caller
            // stays open.
            ownedHttp?.Dispose();
        }
    }

    /// <summary>
    /// A null Source accepts every source. Names compare case-insensitively, so "Runs_Log" selects
    /// runs_log.
    /// </summary>
    private static bool WantsSource(AgentMemoryQuery query, string source) =>
        query.Source is null || string.Equals(query.Source, source, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null Scope accepts every scope; otherwise only an exact match passes.
    /// </summary>
    private static bool WantsScope(AgentMemoryQuery query, AgentMemoryScope scope) =>
        query.Scope is null || query.Scope == scope;

    /// <summary>
    /// One matching term is enough: the query "build flaky" matches text that contains only
    /// "Flaky". A query made only of whitespace splits to no terms and matches everything.
    /// </summary>
    private static bool MatchesQuery(string text, string query)
    {
        var terms = query.Split(
            [' ', '\t', '\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (terms.Length == 0)
        {
            return true;
        }

        return terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private static string OneLine(string? text)
    {
        // Line breaks become spaces, and text over 600 characters is cut and ends with an
        // ellipsis. Missing or blank text is shown as "(none)".
        var collapsed = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (collapsed.Length == 0)
        {
            return "(none)";
        }

        return collapsed.Length <= 600 ? collapsed : collapsed[..600] + "…";
    }
}

/// <summary>
/// Holds the single no-op logger that ReadSharedMemoryAsync hands to each semantic client it
/// builds.
/// </summary>
internal static class NullLoggerInstance
{
    public static readonly ILogger Value = NullLogger.Instance;
}
