/*
 * Defines JSON-serializable records whose property names are fixed by JsonPropertyName attributes,
 * plus WorkflowRunInputs, which resolves a run's input values from a WorkflowSpec. Build walks the
 * declared spec.Inputs first, then appends any undeclared supplied entries. The result is one
 * case-insensitive string map.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Memory.Workflows;

// Control-flow events crossing executor boundaries are serializable contract types.
/// <summary>Persisted MAF gate request.</summary>
public sealed record WorkflowMafGateRequest(
    [property: JsonPropertyName("stepId")] string StepId,
    [property: JsonPropertyName("stepPath")] string StepPath,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("correlationId")] string CorrelationId,
    [property: JsonPropertyName("risk")] string Risk,
    [property: JsonPropertyName("effect")] string Effect);

/// <summary>Operator approval verdict crossing the MAF external-request boundary.</summary>
public sealed record WorkflowMafGateResponse(
    [property: JsonPropertyName("correlationId")] string CorrelationId,
    [property: JsonPropertyName("approved")] bool Approved,
    [property: JsonPropertyName("note")] string? Note);

/// <summary>Terminal workflow outcome emitted as the final workflow output.</summary>
public sealed record WorkflowMafFinished(
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("stepOutputs")] Dictionary<string, string> StepOutputs);

/// <summary>Loop-back signal. Carries the envelope, the target step and the iteration count.</summary>
public sealed record WorkflowMafLoopBack(
    [property: JsonPropertyName("envelope")] WorkflowMafEnvelope Envelope,
    [property: JsonPropertyName("targetStepId")] string TargetStepId,
    [property: JsonPropertyName("iteration")] int Iteration);

/// <summary>Continuation to a target step.</summary>
public sealed record WorkflowMafContinue(
    [property: JsonPropertyName("envelope")] WorkflowMafEnvelope Envelope,
    [property: JsonPropertyName("targetStepId")] string TargetStepId);

public sealed record WorkflowRunInputs(IReadOnlyDictionary<string, string> Values)
{
    /// <summary>
    /// Throws ArgumentException when a required input is neither supplied nor given a non-blank
    /// default. A null supplied map is treated as empty.
    /// </summary>
    public static WorkflowRunInputs Build(WorkflowSpec spec, IReadOnlyDictionary<string, string>? supplied)
    {
        // Keys are compared case-insensitively, so "Branch" and "branch" resolve to one entry.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, input) in spec.Inputs)
        {
            // A supplied value wins over the default even when it is empty. For example, default
            // "main" with supplied "" yields "".
            if (supplied is not null && supplied.TryGetValue(name, out var value))
            {
                values[name] = value ?? string.Empty;
            }
            else if (!string.IsNullOrWhiteSpace(input.Default))
            {
                values[name] = input.Default!;
            }
            else if (input.Required)
            {
                throw new ArgumentException($"Required workflow input '{name}' is missing.");
            }
            else
            {
                values[name] = string.Empty;
            }
        }
        // Pass through any extra supplied inputs not declared in spec.inputs.
        if (supplied is not null)
        {
            // Lookups in supplied use that map's own comparer, but ContainsKey here is
            // case-insensitive. An extra key that differs only in case from an existing entry is
            // dropped, and the first occurrence wins.
            foreach (var (name, value) in supplied)
            {
                if (!values.ContainsKey(name))
                {
                    values[name] = value ?? string.Empty;
                }
            }
        }
        return new WorkflowRunInputs(values);
    }

    /// <summary>
    /// Returns the same Values instance, not a copy.
    /// </summary>
    public IReadOnlyDictionary<string, string> AsDictionary() => Values;
}
