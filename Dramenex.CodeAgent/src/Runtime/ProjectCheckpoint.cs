using Dramenex.CodeAgent.Runtime.Compaction;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Where in the conversation a checkpoint was taken: the turn and, when known, the transcript
/// item it follows. Stored with the checkpoint and returned in listings.
/// </summary>
public sealed record CheckpointConversationAnchor(string? TurnId = null, string? ItemId = null);

/// <summary>metadata.json of one checkpoint under the workspace's checkpoint root.</summary>
public sealed class ProjectCheckpoint
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string TurnId { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public string? WorkingDirectory { get; init; }
    public string? SessionId { get; init; }
    public string? GitHead { get; init; }
    public string? GitBranch { get; init; }
    public bool HasDiff { get; init; }
    public bool HasAgentState { get; init; }
    public CheckpointConversationAnchor? ConversationAnchor { get; init; }
    public string? ActiveGoal { get; init; }
    public bool GoalStillActive { get; init; }
    public string? Note { get; init; }
}

/// <summary>One row of a structured checkpoint listing.</summary>
public sealed record CheckpointListItem(
    string Id,
    string Label,
    string TurnId,
    string GitHead,
    bool HasDiff,
    bool HasAgentState,
    DateTimeOffset CreatedAt,
    CheckpointConversationAnchor? ConversationAnchor);

/// <summary>Checkpoints of a session, newest first.</summary>
public sealed record CheckpointListResponse(IReadOnlyList<CheckpointListItem> Checkpoints);

/// <summary>The agent state (agent-state.json) a checkpoint restores.</summary>
public sealed record ProjectAgentCheckpointState(
    IReadOnlyList<ChatMessage> History,
    CompactionProjectionState? CompactionProjection,
    string? ActiveGoal,
    bool GoalStillActive);
