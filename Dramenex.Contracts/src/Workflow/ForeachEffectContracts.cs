/*
 * Immutable records holding an output's type, cardinality and optionality, and a status with
 * optional JSON output.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowVNextForeachOutputShape(
    string ValueType,
    string Cardinality,
    bool IsOptional,
    string? ItemType = null,
    string? MetadataValueType = null);

/// <summary>
/// A null Output differs from a JSON null element.
/// </summary>
public sealed record ForeachEffectClaim(
    string Status,
    bool Skipped,
    JsonElement? Output = null,
    string? Control = null,
    string? FencingToken = null);
