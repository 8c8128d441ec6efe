/*
 * Defines the JSON wire records for reading and searching a device's repo memory, and the reply
 * sent back. Read and search requests carry an optional workspace, working directory, memory root,
 * source, time floor and limit, plus a required scope. Search also requires a query, and both
 * requests implement IAgentMemoryRequest. A reply is built by passing AgentMemoryEntry values
 * through AgentMemoryResponse.From, which maps each one to a flat DTO.
 */
using System.Text.Json.Serialization;
using Dramenex.CodeAgent.Memory;

namespace Dramenex.Daemon.Sessions;

/// <summary>Read a device's own repo memory.</summary>
public sealed record AgentMemoryReadRequest(
    [property: JsonPropertyName("workspaceId")] string? WorkspaceId,
    [property: JsonPropertyName("cwd")] string? Cwd,
    [property: JsonPropertyName("memoryRoot")] string? MemoryRoot,
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("scope")] string Scope,
    [property: JsonPropertyName("sinceUtcMs")] long? SinceUtcMs,
    [property: JsonPropertyName("limit")] int? Limit) : IAgentMemoryRequest;

/// <summary>Search a device's own repo memory.</summary>
public sealed record AgentMemorySearchRequest(
    [property: JsonPropertyName("workspaceId")] string? WorkspaceId,
    [property: JsonPropertyName("cwd")] string? Cwd,
    [property: JsonPropertyName("memoryRoot")] string? MemoryRoot,
    [property: JsonPropertyName("query")] string Query,
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("scope")] string Scope,
    [property: JsonPropertyName("sinceUtcMs")] long? SinceUtcMs,
    [property: JsonPropertyName("limit")] int? Limit) : IAgentMemoryRequest;

/// <summary>Response envelope for a memory read or search (always mobile-shaped).</summary>
public sealed record AgentMemoryResponse(
    [property: JsonPropertyName("entries")] IReadOnlyList<AgentMemoryEntryDto> Entries,
    [property: JsonPropertyName("error")] string? Error = null)
{
    /// <summary>
    /// Maps the entries in their given order and copies them into an array, so the response holds
    /// no deferred query. Error stays null, so this path only builds replies without an error, and
    /// an empty list gives an empty entries array.
    /// </summary>
    public static AgentMemoryResponse From(IReadOnlyList<AgentMemoryEntry> entries) =>
        new(entries.Select(AgentMemoryEntryDto.From).ToArray());
}

/// <summary>One memory entry, mobile-shaped (<c>createdAtMs</c> not DateTimeOffset).</summary>
public sealed record AgentMemoryEntryDto(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("workspaceId")] string? WorkspaceId,
    [property: JsonPropertyName("repoRoot")] string? RepoRoot,
    [property: JsonPropertyName("sessionRunId")] string? SessionRunId,
    [property: JsonPropertyName("turnId")] string? TurnId,
    [property: JsonPropertyName("createdAtMs")] long? CreatedAtMs,
    [property: JsonPropertyName("writer")] string Writer)
{
    /// <summary>
    /// CreatedAt becomes Unix milliseconds, and a null CreatedAt stays null rather than becoming
    /// zero; for example, one second after the Unix epoch in UTC gives 1000.
    /// </summary>
    public static AgentMemoryEntryDto From(AgentMemoryEntry e) =>
        new(e.Text, e.Source, e.WorkspaceId, e.RepoRoot, e.SessionRunId, e.TurnId,
            e.CreatedAt?.ToUnixTimeMilliseconds(), e.Writer);
}
