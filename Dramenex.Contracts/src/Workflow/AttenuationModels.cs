#nullable enable

namespace Dramenex.Contracts.Workflow;

using System.Collections.Generic;
using System.Text.Json;

/// <summary>A bounded attenuation grant returned to the narrowing parent.</summary>
public sealed record AttenuationGrant(
    string GrantId,
    string AccountId,
    string ParentRunId,
    string ParentNodeId,
    string ParentPrincipalId,
    string ChildPrincipalId,
    string ChildRunId,
    string ParentGrantId,
    IReadOnlyList<AttenuationHandle> Handles,
    IReadOnlyList<AttenuationResource> AllowedResources,
    IReadOnlyList<AgentPermission> Capabilities,
    IReadOnlyDictionary<string, AttenuationScopedRef> Parameters,
    string Status,
    long CreatedAt,
    long? ExpiresAt,
    long? RevokedAt,
    long? CancelledAt,
    string RecordKind = "subflow-attenuation-grant");

/// <summary>The decision envelope returned by attenuation operations.</summary>
public sealed record AttenuationDecision(
    bool Ok,
    string Decision,
    string? Reason = null,
    string Outcome = "success",
    AttenuationGrant? Grant = null,
    AttenuationScopedRef? Handle = null,
    IReadOnlyDictionary<string, AttenuationScopedRef>? Parameters = null,
    JsonElement? Returns = null,
    JsonElement? Artifact = null,
    JsonElement? Error = null,
    IReadOnlyList<string>? TornDown = null);
