/*
 * Immutable record of a lifecycle hold on one work item of a workflow instance.
 */
namespace Dramenex.Code.Server;

using System.Text.Json;

internal sealed record WorkflowVNextLifecycleHoldRecord(string Id, string InstanceId, string WorkKind, string WorkId, string HoldKind, string Status, string Action, JsonElement? Cursor, long? DueAt, long CreatedAt, long UpdatedAt);
