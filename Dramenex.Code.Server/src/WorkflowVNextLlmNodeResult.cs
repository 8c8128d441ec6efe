/*
 * Immutable record pairing an LLM node's JSON output with its model, elapsed milliseconds, token
 * counts and cost.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

/// <summary>
/// Token counts and cost are nullable, so each may be absent independently.
/// </summary>
internal sealed record WorkflowVNextLlmNodeResult(
    JsonNode Output,
    string Model,
    long DurationMs,
    long? PromptTokens,
    long? CompletionTokens,
    long? TotalTokens,
    bool UsageEstimated,
    decimal? CostUsd);
