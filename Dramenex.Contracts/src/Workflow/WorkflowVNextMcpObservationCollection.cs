using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Explicit polling and pagination limits advertised before a durable MCP observation source
/// is activated. These are authored contract limits, not poll responses.
/// </summary>
public sealed record WorkflowVNextMcpPollingLimits(
    int MinIntervalMs,
    int MaxIntervalMs,
    int MaxPageSize,
    int MaxPagesPerTick);

/// <summary>
/// Provider-agnostic guarantee envelope for one durable MCP observation
/// change kind.
/// </summary>
public sealed record WorkflowVNextMcpChangeGuarantee(
    string Identity,
    string Classification,
    string Delivery,
    bool Native);

/// <summary>
/// Catalog projection of an authored MCP observation collection.
/// </summary>
public sealed record WorkflowVNextMcpCollection(
    string Id,
    string Label,
    string Observation,
    string BindingKind,
    string BindingName,
    IReadOnlyList<string> SupportedChangeKinds,
    IReadOnlyList<string> SuggestedChangeKinds,
    IReadOnlyList<string> IdentityFields,
    IReadOnlyList<string> BindProperties,
    IReadOnlyList<string> ItemProperties,
    IReadOnlyList<string> FilterableProperties,
    string ProviderAccountId,
    WorkflowVNextMcpPollingLimits Polling,
    WorkflowVNextMcpChangeGuarantee Guarantees,
    string Limitations,
    string Adapter,
    string SourceId,
    string SourceStatus,
    string SourceKind = "mcp",
    JsonElement? BindingSchema = null,
    JsonElement? ItemSchema = null,
    JsonElement? ObservationProfile = null,
    string? IdentityNamespace = null);
