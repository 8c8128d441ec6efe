/*
 * Two immutable positional records define request payloads: one carries parent and child
 * identifiers with optional ref, resource and permission lists for each side, the other pairs a
 * principal and handle with one optional resource and permission.
 */
using System.Text.Json;
namespace Dramenex.Contracts.Workflow;
/// <summary>
/// Only the four leading identifiers are required; the JsonElement fields hold arbitrary JSON, and
/// Now defaults to 0 when omitted.
/// </summary>
public sealed record AttenuationDelegateRequest(string AccountId, string ParentRunId, string ParentNodeId, string ChildPrincipalId, string? ParentPrincipalId = null, string? ChildRunId = null, string? ParentGrantId = null, string? GrantId = null, IReadOnlyList<AttenuationRef>? Refs = null, IReadOnlyList<AttenuationResource>? AllowedResources = null, IReadOnlyList<AgentPermission>? Capabilities = null, IReadOnlyList<AttenuationRef>? ParentRefs = null, IReadOnlyList<AttenuationResource>? ParentResources = null, IReadOnlyList<AgentPermission>? ParentCapabilities = null, JsonElement? Parameters = null, JsonElement? Graph = null, JsonElement? Input = null, JsonElement? Logs = null, long? ExpiresAt = null, long Now = 0);
/// <summary>
/// Resource and Capability are single optional values rather than lists, and GrantId and AccountId
/// may be null.
/// </summary>
public sealed record AttenuationUseRequest(string PrincipalId, string HandleId, string? GrantId = null, string? AccountId = null, AttenuationResource? Resource = null, AgentPermission? Capability = null, long Now = 0);
