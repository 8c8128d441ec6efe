/*
 * Records for reporting one workflow instance's timers as JSON: a per-timer item and a response
 * wrapping the list with contract metadata.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Code.Server;

/// <summary>
/// ResumedAt and CancelledAt default to null and are then left out of the JSON.
/// </summary>
internal sealed record WorkflowVNextTimerItem(
    string Id,
    string InstanceId,
    string RunId,
    string NodeId,
    string WaitKind,
    long DueAt,
    string Status,
    string Timezone,
    string Clock,
    long CreatedAt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ResumedAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? CancelledAt = null);

internal sealed record WorkflowVNextInstanceTimersResponse(
    string Contract,
    int ContractVersion,
    string DocumentKind,
    string InstanceId,
    IReadOnlyList<WorkflowVNextTimerItem> Timers);
