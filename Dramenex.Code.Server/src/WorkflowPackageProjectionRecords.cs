using System.Collections.Generic;
using System.Text.Json;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>Project-local extension package dependency identity and surface projection.</summary>
internal sealed record WorkflowPackageExtensionCandidate(
	string Kind,
	string SelectionId,
	System.Text.Json.JsonElement Identity,
	string PackageId,
	string PackageVersion,
	string PackageDigest,
	string ContributionId,
	string Title,
	string Description,
	System.Text.Json.JsonElement InputSchema,
	System.Text.Json.JsonElement OutputSchema);

/// <summary>A mutable composite's single project-local output and snapshot identity.</summary>
internal sealed record WorkflowPackageCompositeCandidate(
	string Kind,
	string ExportId,
	System.Text.Json.JsonElement Identity,
	System.Text.Json.JsonElement Descriptor,
	string PublishedVersionId,
	IReadOnlyList<WorkflowPackageInstanceCandidate> Instances);

/// <summary>Project-local runtime primitive identity without embedding mutable primitive settings.</summary>
internal sealed record WorkflowPackagePrimitiveCandidate(
	string Kind,
	System.Text.Json.JsonElement Identity);

/// <summary>Published long-lived composite instance identity.</summary>
internal sealed record WorkflowPackageInstanceCandidate(
	string InstanceId,
	string VersionId,
	string Slug);

/// <summary>Bounded owner-visible dependency resolution result.</summary>
internal sealed record WorkflowPackageDependencyResolution(
	string NodeId,
	string Kind,
	string Status,
	System.Text.Json.JsonElement Identity,
	IReadOnlyList<object> Candidates,
	WorkflowDiagnostic? Diagnostic);
