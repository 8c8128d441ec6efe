using System.Collections.Generic;
using System.Text.Json;
namespace Dramenex.Code.Server;
/// <summary>Caller request for applying a cached package and seeding a VNext draft.</summary>
/// <param name="ExtensionSelections">Optional bundle selection override to installed extension instance.</param>
/// <param name="CompositeInstances">Optional exact composite instance for an extension contribution selected from a multi-instance catalogue.</param>
/// <param name="ResourceMappings">Optional extension bound resource slot to granted package resource key.</param>
internal sealed record WorkflowPackageApplyRequest(string Slug, IReadOnlyDictionary<string, string>? ExtensionSelections = null, IReadOnlyDictionary<string, string>? CompositeInstances = null, IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? ResourceMappings = null);
/// <summary>Resolved generated dependency. Extension dependencies must include exact instance identity.</summary>
internal sealed record WorkflowPackageApplyDependency(string ChoiceId, string Kind, string DescriptorJson, string? SelectionId = null, string? PackageId = null, string? PackageVersion = null, string? PackageDigest = null, string? ContributionId = null, JsonElement? InputSchema = null, JsonElement? OutputSchema = null, string? ExportId = null, string? PublishedVersionId = null, string? InstanceId = null);
/// <summary>
/// Result of applying a cached package: the import record, the VNext definition and the draft
/// seeded from it, all declared non-nullable. Equality compares the three records by their own
/// equality, so results from separate applies match only if those records do.
/// </summary>
internal sealed record WorkflowPackageApplyResult(WorkflowPackageImportRecord Import, WorkflowVNextDefinitionRecord Definition, WorkflowVNextDraftRecord Draft);
