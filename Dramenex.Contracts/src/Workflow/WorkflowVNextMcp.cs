/*
 * Immutable records describing a catalog of sources, each grouping collections, plus a tool
 * binding whose schemas are kept as raw JSON elements.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Top of the catalog, holding its sources as a read-only list.
/// </summary>
public sealed record WorkflowVNextMcpCatalog(IReadOnlyList<WorkflowVNextMcpSource> Sources);

/// <summary>
/// Every field except Collections is a required string.
/// </summary>
public sealed record WorkflowVNextMcpSource(
    string Kind,
    string Id,
    string DisplayName,
    string Status,
    string ProviderAccountId,
    string Adapter,
    IReadOnlyList<WorkflowVNextMcpCollection> Collections);

/// <summary>
/// Only Name is required; omitted flags default to false and other fields to null.
/// </summary>
public sealed record WorkflowVNextMcpToolBinding(
    string Name,
    string? Description = null,
    JsonElement? InputSchema = null,
    IReadOnlyList<string>? IdentityFields = null,
    bool Subscribe = false,
    bool Stream = false,
    JsonElement? OutputSchema = null,
    bool ReadOnly = false,
    JsonElement? ObservationProfile = null);
