/*
 * Immutable records that carry workflow package export data: a definition with its graph kept as
 * raw JSON, one version's source data, the gathered export context, and the caller's request.
 */
using System.Text.Json;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal sealed record WorkflowPackageExportDefinition(string Id, string Name, string Description, JsonElement Graph);

/// <summary>
/// Both schemas are nullable JsonElement values, so an absent schema differs from a JSON null.
/// </summary>
internal sealed record WorkflowPackageSourceData(
    string Source,
    WorkflowPackageExportDefinition Definition,
    string WorkspaceId,
    string VersionId,
    JsonElement? RunInputSchema,
    JsonElement? OutputSchema,
    string ContentHash);

internal sealed record WorkflowPackageExportContext(
    string Source,
    WorkflowPackageExportDefinition Definition,
    string VersionId,
    JsonElement? RootInterface,
    IReadOnlyList<JsonElement> Dependencies,
    IReadOnlyList<WorkflowPackageMappingChoice> MappingChoices,
    IReadOnlyList<WorkflowPackageResourceOwner> Resources,
    IReadOnlyList<WorkflowDiagnostic> Diagnostics);

/// <summary>
/// Visibility and SourceImportId default to null when omitted.
/// </summary>
internal sealed record WorkflowPackageExportRequest(
    string PackageId,
    string Version,
    string ExportName,
    int InterfaceVersion,
    IReadOnlyDictionary<string, string> ApprovedMappings,
    string? Visibility = null,
    string? SourceImportId = null);
