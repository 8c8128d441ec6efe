/*
 * Defines the request and result records for a workbench retry, where a result counts as
 * successful only when its code is "accepted".
 */
namespace Dramenex.Code.Server;
internal sealed record ProjectIntelligenceWorkbenchRetryRequest(string SessionId, string WorkspaceId, string ExecutionEnvironmentId, long ExpectedRevision);
/// <summary>
/// Ok compares Code case-sensitively and ignores the other fields, which default to null, with
/// Replayed defaulting to false.
/// </summary>
internal sealed record ProjectIntelligenceWorkbenchRetryResult(string Code, string? ProjectId = null, string? WorkItemId = null, string? SessionId = null, long? Revision = null, bool Replayed = false) { public bool Ok => Code == "accepted"; }
