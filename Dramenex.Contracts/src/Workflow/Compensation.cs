/*
 * Declares an internal exception that carries a code, path and numeric status alongside its
 * message, plus immutable records that hold compensation work items, evaluation results, plan
 * steps, classifications and semantics, with no behavior of their own.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

internal sealed class WorkflowVNextClientException : Exception
{
    /// <summary>
    /// The message goes to the base Exception, while code, path and status are kept as get-only
    /// properties.
    /// </summary>
    public WorkflowVNextClientException(string code, string message, string path, int status)
        : base(message)
    {
        Code = code;
        Path = path;
        Status = status;
    }

    public string Code { get; }
    public string Path { get; }
    public int Status { get; }
}

/// <summary>
/// TargetNode may be null even though TargetNodeId is always required.
/// </summary>
public sealed record CompensationWork(
    string RunId,
    string NodeId,
    JsonElement Node,
    JsonElement? TargetNode,
    string TargetNodeId,
    int AttemptNumber,
    string Phase,
    JsonElement? Receipt);

/// <summary>
/// Only Outcome must be given; the other fields default to null.
/// </summary>
public sealed record CompensationEvalResult(
    string Outcome,
    JsonElement? Output = null,
    JsonElement? Error = null,
    string? ExternalRef = null);

public sealed record CompensationPlanStep(string NodeId, string TargetNodeId);

public sealed record CompensationClassification(
    string Classification,
    string CompensationStatus,
    bool Visible,
    bool Retryable);

public sealed record CompensationSemantics(
    string Model,
    bool Transactional,
    bool Acid,
    string Summary);
