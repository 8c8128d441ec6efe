/*
 * Defines the data shapes for reading agent memory: constants for the source kinds, an entry
 * record with text and its origin details, a query record with filters, a limit and a cursor, and
 * a result that pairs entries with health reports on shared-memory search and listing.
 */
using System.Runtime.CompilerServices;

namespace Dramenex.CodeAgent.Memory;

public static class AgentMemorySources
{
    public const string WorkspacePack = "workspace_pack";
    public const string RunsLog = "runs_log";
    public const string SharedMemory = "shared_memory";
    public const string CodeNote = "code_note";

    /// <summary>
    /// Lists the four source constants in declaration order.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        WorkspacePack,
        RunsLog,
        SharedMemory,
        CodeNote,
    ];
}

public sealed record AgentMemoryEntry(
    string Text,
    string Source,
    string WorkspaceId,
    string RepoRoot,
    string SessionRunId,
    string TurnId,
    DateTimeOffset? CreatedAt,
    string Writer,
    string? Id = null,
    string? SourceId = null,
    string? Provider = null,
    AgentMemoryScope? Scope = null);

/// <summary>
/// Limit defaults to 50 when not given.
/// </summary>
public sealed record AgentMemoryQuery(
    string? Source = null,
    AgentMemoryScope? Scope = null,
    DateTimeOffset? SinceUtc = null,
    int Limit = 50,
    string? Cursor = null);

public sealed record AgentMemoryQueryResult(
    IReadOnlyList<AgentMemoryEntry> Entries,
    SharedMemorySearchHealth SharedMemorySearch,
    SharedMemoryListHealth? SharedMemoryList = null,
    bool IsSharedMemoryContinuation = false);

public sealed record SharedMemorySearchHealth(
    Dramenex.CodeAgent.Runtime.SemanticMemorySearchStatus Status,
    TimeSpan Latency);

/// <summary>
/// Reports status and latency of a shared-memory listing, plus a more-results flag and a nullable
/// next cursor.
/// </summary>
public sealed record SharedMemoryListHealth(
    Dramenex.CodeAgent.Runtime.SemanticMemoryListStatus Status,
    TimeSpan Latency,
    bool HasMore,
    string? NextCursor);
