/*
 * Immutable records that carry a package import preview: the import and package digest, dependency
 * resolutions, resource placeholders grouped by owner, an apply flag and diagnostics. The file
 * holds data only, with no behavior.
 */
using System.Text.Json;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// Resource decision displayed by the preview before the user can proceed.
/// </summary>
internal sealed record WorkflowPackageResourcePlaceholder(
    string Name,
    string ResourceKind,
    bool Required,
    string Status,
    IReadOnlyList<WorkflowPackageResourceChoice> Choices,
    WorkflowDiagnostic Diagnostic);

/// <summary>
/// Groups the resource placeholders that share one owner string; the preview lists one of these per
/// entry in Resources.
/// </summary>
internal sealed record WorkflowPackageResourceOwner(
    string Owner,
    IReadOnlyList<WorkflowPackageResourcePlaceholder> Placeholders);

/// <summary>
/// CanApply and Diagnostics are stored exactly as given, because nothing here derives them from the
/// rows.
/// </summary>
internal sealed record WorkflowPackageResolutionPreview(
    string ImportId,
    string PackageDigest,
    IReadOnlyList<WorkflowPackageDependencyResolution> Dependencies,
    IReadOnlyList<WorkflowPackageResourceOwner> Resources,
    bool CanApply,
    IReadOnlyList<WorkflowDiagnostic> Diagnostics);

/// <summary>
/// One option offered in a placeholder's Choices list.
/// </summary>
internal sealed record WorkflowPackageResourceChoice(
    string ChoiceId,
    string Label,
    string ResourceKind);

/// <summary>
/// Mapping decision nested inside a capability dependency row.
/// </summary>
internal sealed record WorkflowPackageMappingChoice(
    string NodeId,
    string LocalKind,
    string ChoiceId,
    JsonElement Descriptor,
    string Status,
    string Title,
    WorkflowDiagnostic Diagnostic);
