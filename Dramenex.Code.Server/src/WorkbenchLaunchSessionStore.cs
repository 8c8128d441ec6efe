/*
 * Declares immutable positional records for workbench recovery: a launch intent, a snapshot
 * pairing it with dispatch state and an optional receipt, a bind result with a replay flag, and a
 * session policy.
 */
using System.Collections.Generic;

namespace Dramenex.Code.Server;

/// <summary>
/// LaunchSettingsJson defaults to an empty JSON object when callers omit it.
/// </summary>
internal sealed record WorkbenchRecoveryIntent(string AccountId, string ProjectId, string WorkspaceId, string ExecutionEnvironmentId,
    string SessionId, string WorkItemId, long OriginalReviewedWorkRevision, long CurrentWorkRevision, long PlanRevision, int MaxAgents,
    string InitialLocalId, string Prompt, string ScopeDigest, IReadOnlyList<WorkbenchLaunchStepHead> StepHeads,
    string LaunchSettingsJson = "{}");
/// <summary>
/// ReceiptId and ReceiptSeq are nullable, so a snapshot can be built before any receipt exists.
/// </summary>
internal sealed record WorkbenchRecoverySnapshot(WorkbenchRecoveryIntent Intent, string IntentIdentity, string DispatchState, string? ReceiptId, long? ReceiptSeq);
internal sealed record WorkbenchRecoveryBindResult(WorkbenchRecoverySnapshot Snapshot, bool Replayed);
internal sealed record WorkbenchSessionPolicy(string AccountId, string ProjectId, string WorkspaceId, string SessionId, string WorkItemId, long PlanRevision, int MaxAgents);
