using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Runtime;

namespace Dramenex.CodeAgent;

/// <summary>One successful agent run as kept in the project's run log.</summary>
public sealed record ProjectMemoryRun(
    [property: JsonPropertyName("turnId")] string TurnId,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("user")] string User,
    [property: JsonPropertyName("assistant")] string Assistant,
    [property: JsonPropertyName("tools")] IReadOnlyList<string> Tools);

/// <summary>
/// The project's memory as the agent modes read it: the workspace memory pack's context and the
/// run log (.dramenex/memory/runs.jsonl under the project root), one digest per successful run.
/// </summary>
public sealed class ProjectMemoryStore : IDisposable
{
    /// <summary>
    /// Applies to the user text and the answer separately: a 5,000-character answer is stored as
    /// its first 2,000 characters. The tool list is not capped.
    /// </summary>
    private const int MaxRunTextChars = 2_000;
    private readonly WorkspaceMemoryPack? _workspacePack;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ProjectMemoryStore(
        string root,
        string? serverUrl,
        string? apiKey,
        HttpClient? httpClient,
        WorkspaceMemoryPack? workspacePack,
        ExtensionSkillContext? skillContext = null,
        CodeAgentMemoryOptions? memoryOptions = null,
        string? workspaceId = null,
        string? sessionId = null,
        string? dramenexHomeDir = null)
    {
        // A blank root falls back to the current directory. The full path keeps RunsPath absolute,
        // so it does not depend on a later change of working directory.
        RepoRoot = Path.GetFullPath(string.IsNullOrWhiteSpace(root) ? Directory.GetCurrentDirectory() : root);
        _workspacePack = workspacePack;
        WorkspaceId = workspaceId;
        SessionId = sessionId;
    }

    public string RepoRoot { get; }

    public string? WorkspaceId { get; }

    public string? SessionId { get; }

    private string RunsPath => Path.Combine(RepoRoot, ".dramenex", "memory", "runs.jsonl");

    /// <summary>The system text the modes add once per session; null when there is nothing.</summary>
    public async Task<string?> LoadContextAsync(CancellationToken ct)
    {
        var sections = new List<string>();
        var pack = _workspacePack?.BuildSystemContext();
        if (!string.IsNullOrWhiteSpace(pack))
            sections.Add(pack);
        // Only the five newest runs reach the system text, newest first. DescribeContextAsync uses
        // the same limit, so the two views match.
        var runs = await ReadRunDigestsAsync(5, ct).ConfigureAwait(false);
        if (runs.Count > 0)
        {
            var log = new StringBuilder("Recent runs in this project:");
            foreach (var run in runs)
                log.Append("\n- ").Append(OneLine(run.User)).Append(" -> ").Append(OneLine(run.Assistant));
            sections.Add(log.ToString());
        }

        return sections.Count == 0 ? null : string.Join("\n\n", sections);
    }

    /// <summary>The durable context items, as the turn memory snapshot shows them.</summary>
    public async Task<IReadOnlyList<InContextMemoryItem>> DescribeContextAsync(CancellationToken ct)
    {
        var items = new List<InContextMemoryItem>();
        var pack = _workspacePack?.BuildSystemContext();
        if (!string.IsNullOrWhiteSpace(pack))
            items.Add(TurnMemoryContextBuilder.DurableItem("memory_pack", "workspace", "Workspace memory", pack));
        var runs = await ReadRunDigestsAsync(5, ct).ConfigureAwait(false);
        foreach (var run in runs)
            items.Add(TurnMemoryContextBuilder.DurableItem("runs_log", "project_memory", OneLine(run.User), run.Assistant));
        return items;
    }

    /// <summary>Appends the digest of a finished run: the user text, the last answer and the tools used.</summary>
    public async Task AppendSuccessfulRunAsync(CodeAgentTurn turn, IReadOnlyList<CodeAgentRuntimeEvent> events, CancellationToken ct)
    {
        // Every text event is joined in order with no separator, so streamed fragments rebuild the
        // full answer text.
        var answer = string.Concat(events.OfType<CodeAgentTextEvent>().Select(static e => e.Text));
        // Each tool name appears once, in order of first use, compared ordinally.
        var tools = events.OfType<CodeAgentToolStartEvent>().Select(static e => e.Name).Distinct(StringComparer.Ordinal).ToArray();
        var run = new ProjectMemoryRun(
            turn.Id,
            DateTimeOffset.UtcNow,
            Cap(MemorySecretFilter.Scrub(turn.SourceUserText ?? turn.Text)),
            Cap(MemorySecretFilter.Scrub(answer)),
            tools);
        // The gate only orders appends made through this instance. Each run must land on its own
        // line, and the reader depends on that.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Creates .dramenex/memory on the first append. Nothing creates it beforehand.
            Directory.CreateDirectory(Path.GetDirectoryName(RunsPath)!);
            // One JSON object per line, ending in "\n". ReadRunDigestsAsync parses line by line.
            await File.AppendAllTextAsync(RunsPath, JsonSerializer.Serialize(run) + "\n", ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The newest runs first, at most <paramref name="limit"/>.</summary>
    public async Task<IReadOnlyList<ProjectMemoryRun>> ReadRunDigestsAsync(int limit, CancellationToken ct)
    {
        // A zero or negative limit, or a log not yet written, returns an empty list without
        // touching the file.
        if (limit <= 0 || !File.Exists(RunsPath))
            return Array.Empty<ProjectMemoryRun>();
        var lines = await File.ReadAllLinesAsync(RunsPath, ct).ConfigureAwait(false);
        var runs = new List<ProjectMemoryRun>();
        // Walks from the last line, so results come newest first. Blank, unparsable and null lines
        // do not count toward the limit.
        for (var i = lines.Length - 1; i >= 0 && runs.Count < limit; i--)
        {
            if (string.IsNullOrWhiteSpace(lines[i]))
                continue;
            try
            {
                if (JsonSerializer.Deserialize<ProjectMemoryRun>(lines[i]) is { } run)
                    runs.Add(run);
            }
            catch (JsonException)
            {
                // A torn last line from an interrupted append is skipped.
            }
        }

        return runs;
    }

    /// <summary>Plain-text search over the run log: every query word must appear.</summary>
    public async Task<string> SearchAsync(string query, int limit, CancellationToken ct)
    {
        // Words are split on spaces only. An empty query matches every run, because All over no
        // words is true.
        var words = (query ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Reads the whole log. Hits stay newest first, so Take keeps the most recent matches.
        var hits = (await ReadRunDigestsAsync(int.MaxValue, ct).ConfigureAwait(false))
            .Where(r => words.All(w => (r.User + " " + r.Assistant).Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Take(limit)
            .Select(r => $"- {OneLine(r.User)} -> {OneLine(r.Assistant)}")
            .ToList();
        return hits.Count == 0 ? "No matching project memory." : string.Join("\n", hits);
    }

    public void Dispose() => _gate.Dispose();

    /// <summary>
    /// Keeps each digest on a single bullet line in the context text and the search results.
    /// </summary>
    private static string OneLine(string text) => text.ReplaceLineEndings(" ").Trim();

    private static string Cap(string text) => text.Length <= MaxRunTextChars ? text : text[..MaxRunTextChars];
}
