/*
 * Defines a workflow event record, a candidate that bundles an activation with its instance and
 * version, and helpers that build weak ETag strings and enforce If-Match preconditions.
 */
using System.Text.Json;
using Dramenex.Analytics.Db;

namespace Dramenex.Code.Server;

internal sealed record WorkflowVNextServiceEventRecord(
    string Contract,
    int ContractVersion,
    string RecordKind,
    string Id,
    string? ActivationId,
    string InstanceId,
    string EventType,
    JsonElement? Payload,
    JsonElement? Cursor,
    string? DeliveryKey,
    string? HandlerRunId,
    long CreatedAt);

internal sealed record WorkflowVNextServiceSupervisorCandidate(
    WorkflowVNextServiceActivationRecord Activation,
    WorkflowVNextInstanceRecord Instance,
    WorkflowVNextVersionRecord Version);

internal static class WorkflowVNextETags
{
    /// <summary>
    /// Revision-based tag; for example, kind "draft", id "a1" and revision 3 give W/"draft:a1:3".
    /// </summary>
    public static string Mutable(string recordKind, string id, int revision)
        => "W/\"" + recordKind + ":" + id + ":" + revision.ToString() + "\"";

    /// <summary>
    /// Keyed on the content hash instead of a revision.
    /// </summary>
    public static string Published(string id, string contentHash)
        => "W/\"published-version:" + id + ":" + contentHash + "\"";

    public static void Demand(string? ifMatch, string current)
    {
        // A blank or absent header fails with its own code.
        if (string.IsNullOrWhiteSpace(ifMatch)) throw new WorkflowVNextConflictException("missing_if_match", current);
        // Only surrounding whitespace is trimmed, and the comparison is ordinal, so the W/ prefix
        // and case must match exactly.
        if (!string.Equals(ifMatch.Trim(), current, StringComparison.Ordinal)) throw new WorkflowVNextConflictException("etag_conflict", current);
    }
}
