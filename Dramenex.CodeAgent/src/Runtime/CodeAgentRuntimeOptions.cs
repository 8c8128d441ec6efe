using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Values start at 1, so default(TaskComplexity) is 0 and matches no named member.
/// </summary>
public enum TaskComplexity
{
    Trivial = 1,
    Normal = 2,
    Hard = 3,
    VeryHard = 4,
}

/// <summary>
/// Possible pending states for the durable semantic memory write path.
/// </summary>
public static class MemoryWriteStatuses
{
    /// <summary>
    /// These are strings rather than an enum, so changing a spelling changes any value already
    /// stored or compared against it.
    /// </summary>
    public const string Indexed = "indexed";
    public const string Pending = "pending";
    public const string Failed = "failed";
    public const string OutcomeUnknown = "outcome_unknown";
}

/// <summary>
/// Cursor-paginated list outcome from the workspace's document-backend.
/// `MalformedResponse` and `InvalidCursor` are surfaced separately from
/// generic availability failures so an operator can tell that the
/// contract took a hit (response shape drift, stale cursor) rather than
/// the backend being empty or unavailable.
/// </summary>
public enum SemanticMemoryListStatus
{
    /// <summary>
    /// Available is 0, so an unset list status reads as Available.
    /// </summary>
    Available = 0,
    NotConfigured = 1,
    Unsupported = 2,
    Unavailable = 3,
    /// <summary>2xx response, but the wire shape didn't match the Agent's
    /// expectation. ResultsUnavailableReason carries the parser detail.</summary>
    MalformedResponse = 4,
    /// <summary>400 invalid_cursor — the operator passed a cursor that the
    /// backend has rejected (expired or tampered).</summary>
    InvalidCursor = 5,
}

/// <summary>
/// The numbering differs from SemanticMemoryListStatus: Unavailable is 2 here and 3 there, so the
/// two enums cannot be converted into each other by value.
/// </summary>
public enum SemanticMemorySearchStatus
{
    Available = 0,
    NotConfigured = 1,
    Unavailable = 2,
    /// <summary>2xx response, but the wire shape didn't match the Agent's
    /// expectation. ErrorMessage carries the parser detail.</summary>
    MalformedResponse = 3,
}

internal enum ProjectIntelligenceWriteDisposition
{
    Skipped = 0,
    Saved = 1,
    Failed = 2,
}

/// <summary>
/// None is the zero value, so a default GoalEvaluatorFailure means no failure.
/// </summary>
internal enum GoalEvaluatorFailure
{
    None = 0,
    Transport = 1,
    InvalidResult = 2,
}

public interface ICodeAgentCheckpointControl
{
    CodeAgentCheckpointCapabilities Capabilities { get; }

    Task<string> ListAsync(CancellationToken ct);

    Task<CheckpointListResponse> ListCheckpointsAsync(CancellationToken ct);

    Task<string> SaveAsync(string label, CancellationToken ct);

    /// <summary>
    /// This overload also records a conversation anchor with the checkpoint.
    /// </summary>
    Task<string> SaveAsync(string label, CheckpointConversationAnchor conversationAnchor, CancellationToken ct);

    /// <summary>
    /// There are three revert variants: agent state only, code only, or both in one call.
    /// </summary>
    Task<string> RevertAgentStateAsync(string checkpointId, CancellationToken ct);

    Task<string> RevertCodeAsync(string checkpointId, CancellationToken ct);

    Task<string> RevertAgentStateAndCodeAsync(string checkpointId, CancellationToken ct);
}

public interface ICodeAgentMode
{
    string Name { get; }

    IAsyncEnumerable<CodeAgentRuntimeEvent> RunTurnAsync(CodeAgentTurn turn, CancellationToken ct);
}

public interface ICodeAgentRuntime
{
    Task RunAsync(CancellationToken ct);
}
