/*
 * Two positional records describe a retry of a workflow node: one full record carrying run,
 * idempotency key and release flag, and one smaller set of fields for writing a retry.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Wire;
namespace Dramenex.Code.Server;

internal sealed record WorkflowVNextRetryScheduleRecord(string Id,string RunId,string NodeId,string TargetNodeId,int AttemptNumber,int MaxAttempts,string Status,bool Released,string IdempotencyKey,string EffectStatus,long DueAt,long FirstAttemptAt,long? DeadlineAt,string AttemptId,string? Reason,JsonElement? Error,JsonElement? Policy,string? FailedNodeId=null,string? FailedAttemptId=null);
/// <summary>
/// Policy and Error are mutable JsonNode values here, unlike the JsonElement values in the full
/// record.
/// </summary>
internal sealed record WorkflowVNextRetryWrite(string NodeId,string TargetNodeId,int AttemptNumber,int MaxAttempts,long DueAt,long FirstAttemptAt,JsonNode? Policy=null,JsonNode? Error=null,string? AttemptId=null,long? DeadlineAt=null,string Status="scheduled",string EffectStatus="none",string? Reason=null);
