/*
 * Immutable snapshot tying one node of a project's workflow definition to a specific extension
 * package contribution, with its schemas, configuration, etags and draft revision.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>
/// Record equality compares BoundProperties with the list's own Equals, which for arrays and
/// List&lt;T&gt; is reference identity.
/// </summary>
internal sealed record WorkflowExtensionNodeBindingRecord(
    string BindingId,
    string AccountId,
    string ProjectId,
    string DefinitionId,
    string NodeId,
    string PackageId,
    string PackageVersion,
    string PackageDigest,
    string ContributionId,
    JsonElement InputSchema,
    JsonElement OutputSchema,
    JsonElement Configuration,
    JsonElement SecretSlots,
    string ConfigurationEtag,
    long DraftRevision,
    string DraftEtag,
    IReadOnlyList<string> BoundProperties);
