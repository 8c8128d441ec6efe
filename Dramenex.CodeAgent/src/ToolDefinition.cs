/*
 * Defines records for tool artifacts and child or delegated sessions, the tool definition type,
 * and a provider with a fixed tool list. A ToolDefinition pairs a JSON parameter schema with an
 * async Execute delegate that takes the call arguments and a ToolCallContext and returns text.
 * StaticCodeAgentToolProvider copies the definitions once and returns that list from every
 * GetTools call.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dramenex.Contracts;

namespace Dramenex.CodeAgent;

public sealed record CodeAgentToolArtifact(
    string FilePath,
    string MediaType,
    string? DisplayName = null,
    int? Width = null,
    int? Height = null);

public sealed record CodeAgentPublishedArtifact(
    string Ref,
    string Name,
    long Size,
    string MediaType,
    int? Width = null,
    int? Height = null,
    string? Url = null);

/// <summary>Per-turn sink flipped to signal `isError` for the whole tool result.</summary>
public sealed class ToolErrorSink { public bool IsError { get; set; } }

public sealed record ChildSessionRequest(string Task, string Orchestrator = "none");
public sealed record ChildSessionResult(string SessionId, string DeepLink);
public sealed record DelegatedTaskRequest(string Task, int MaxRounds = 6);
public sealed record DelegatedTaskResult(string Summary);
public sealed class ToolDefinition
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required JsonElement ParametersSchema { get; init; }
    /// <summary>True when the tool does not modify the workspace.</summary>
    public required bool ReadOnly { get; init; }
    /// <summary>What the tool does. When unset, derived from ReadOnly.</summary>
    public ToolEffectKind? Effect { get; init; }
    /// <summary>
    /// With Effect unset, ReadOnly true yields ToolEffectKind.ReadOnly and false yields
    /// WorkspaceWrite; a set Effect always wins.
    /// </summary>
    public ToolEffectKind EffectiveEffect => Effect ?? (ReadOnly ? ToolEffectKind.ReadOnly : ToolEffectKind.WorkspaceWrite);
    public bool Silent { get; init; }
    public Func<JsonElement, string>? TitleFactory { get; init; }
    public required Func<JsonElement, ToolCallContext, Task<string>> Execute { get; init; }
}

public sealed class StaticCodeAgentToolProvider(IEnumerable<ToolDefinition> tools) : ICodeAgentToolProvider
{
    /// <summary>
    /// ToArray enumerates the source once, so later changes to it go unseen.
    /// </summary>
    private readonly IReadOnlyList<ToolDefinition> _tools = tools.ToArray();
    public IReadOnlyList<ToolDefinition> GetTools() => _tools;
}
