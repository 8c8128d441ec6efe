/*
 * Declares immutable records for workflow debugging: a command request, an idempotency analysis
 * result and an inspection snapshot. They only hold data and have no behaviour of their own.
 */
using System.Collections.Generic;
using System.Text.Json;
namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Only Kind is required. Omitted arguments default to null or false, except AtDurableBoundary
/// (true), ParallelBranchCount (1) and Now (0).
/// </summary>
public sealed record WorkflowVNextDebugCommand(string Kind, string? CommandId=null,string? DebuggerId=null,string? NodeId=null,string? NodeKind=null,string? HttpMethod=null,string? AttemptState=null,IReadOnlyList<string>? UnsafeTargets=null,bool AtDurableBoundary=true,bool InFlight=false,bool ConfirmSideEffects=false,string? ConfirmationToken=null,string? EffectStatus=null,bool ServiceActivation=false,int ParallelBranchCount=1,int? GraphRevision=null,System.Text.Json.JsonElement? Values=null,System.Text.Json.JsonElement? Variables=null,System.Text.Json.JsonElement? Ports=null,long Now=0,bool InteractivePermission=false,string? RunKind=null,bool RunCancelled=false);
public sealed record WorkflowVNextIdempotencyAnalysis(string Classification,bool ConfirmationRequired,string Warning,string ConfirmationToken,bool ReplaySilentForbidden);
/// <summary>
/// Each JSON section is nullable, so an absent section stays distinct from an empty JSON value,
/// while Redaction is required.
/// </summary>
public sealed record WorkflowVNextDebugInspect(System.Text.Json.JsonElement? Values,System.Text.Json.JsonElement? Variables,System.Text.Json.JsonElement? Ports,string Redaction);
