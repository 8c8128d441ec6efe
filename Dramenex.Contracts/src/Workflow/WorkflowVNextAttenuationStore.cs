/*
 * Keeps an in-memory set of attenuation grants, each handing a child principal a narrowed slice of
 * a parent's refs, resources and capabilities. Delegate checks a request against either a stored
 * parent grant or parent scope passed inline, mints handle ids and stores the grant. Use later
 * resolves a handle to its grant and authorizes one resource and capability against it, while
 * ReturnValues, RecordLog and ExportArtifact screen data flowing out of a grant. Revoke and Cancel
 * change a grant's status along with every grant chained below it. Each public path takes the one
 * _gate lock, so both dictionaries and the counter change together.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed class WorkflowVNextAttenuationStore
{
    /// <summary>
    /// Single lock for all state; the private helpers EscalationReason, ResourceOwnedByParent and
    /// Descendants take no lock and are only reached from code already holding it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Grants keyed by grant id with ordinal comparison; status changes replace the stored record
    /// with a copy rather than mutating it.
    /// </summary>
    private readonly Dictionary<string, AttenuationGrant> _grants = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each minted handle id to the grant that owns it, so Use can find a grant from a handle
    /// alone; Emit writes entries here while Delegate is still running.
    /// </summary>
    private readonly Dictionary<string, string> _handleIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared by generated grant ids and handle ids; pre-incremented, so the first value is 1 and
    /// formats as 00000001.
    /// </summary>
    private int _seq;

    public AttenuationGrant? Get(string grantId)
    {
        lock (_gate)
        {
            // Unknown ids yield null rather than a deny decision.
            return _grants.TryGetValue(grantId, out var grant) ? grant : null;
        }
    }

    public IReadOnlyList<AttenuationGrant> ListByParentRun(string parentRunId)
    {
        lock (_gate)
        {
            // Materialized to an array so the caller can enumerate the result after the lock is
            // released.
            return _grants.Values.Where(item => item.ParentRunId == parentRunId).ToArray();
        }
    }

    /// <summary>
    /// Returns the first deny reason hit, in this order: secret screening, child principal, parent
    /// grant liveness and tenant, scope subset checks, capability checks, expiry, then minting and
    /// parameter rewriting.
    /// </summary>
    public AttenuationDecision Delegate(AttenuationDelegateRequest input)
    {
        lock (_gate)
        {
            var now = input.Now;
            // Null ids become empty strings so the later checks compare strings and never null.
            var accountId = input.AccountId?.Trim() ?? "";
            var parentRunId = input.ParentRunId?.Trim() ?? "";
            var parentNodeId = input.ParentNodeId?.Trim() ?? "";
            // A blank parent principal falls back to the literal "wprin_parent", the same prefix
            // EscalationReason treats as a parent identity.
            var parentPrincipalId = string.IsNullOrWhiteSpace(input.ParentPrincipalId)
                ? "wprin_parent"
                : input.ParentPrincipalId!.Trim();
            var childPrincipalId = input.ChildPrincipalId?.Trim() ?? "";
            var parentGrantId = string.IsNullOrWhiteSpace(input.ParentGrantId) ? null : input.ParentGrantId!.Trim();

            // Screening runs before any lookup, so a secret-looking id is reported as
            // secret_in_input even when other checks would also fail.
            if (
                WorkflowVNextAttenuation.LooksLikeSecret(accountId) ||
                WorkflowVNextAttenuation.LooksLikeSecret(parentRunId) ||
                WorkflowVNextAttenuation.LooksLikeSecret(parentNodeId) ||
                WorkflowVNextAttenuation.LooksLikeSecret(childPrincipalId) ||
                WorkflowVNextAttenuation.LooksLikeSecret(parentPrincipalId)
            ) return WorkflowVNextAttenuation.Deny("secret_in_input");
            // Input and Parameters both map to secret_in_input, Graph to secret_in_graph and Logs
            // to secret_in_log.
            if (input.Graph.HasValue && WorkflowVNextAttenuation.ContainsSecretValue(input.Graph.Value)) return WorkflowVNextAttenuation.Deny("secret_in_graph");
            if (input.Input.HasValue && WorkflowVNextAttenuation.ContainsSecretValue(input.Input.Value)) return WorkflowVNextAttenuation.Deny("secret_in_input");
            if (input.Logs.HasValue && WorkflowVNextAttenuation.ContainsSecretValue(input.Logs.Value)) return WorkflowVNextAttenuation.Deny("secret_in_log");
            if (input.Parameters.HasValue && WorkflowVNextAttenuation.ContainsSecretValue(input.Parameters.Value)) return WorkflowVNextAttenuation.Deny("secret_in_input");

            // The equality test runs after the default is applied, so with no parent principal
            // given a child named "wprin_parent" is also denied as parent_escalation.
            if (string.IsNullOrWhiteSpace(childPrincipalId) || !WorkflowVNextAttenuation.IsValidHandle(childPrincipalId)) return WorkflowVNextAttenuation.Deny("missing_child_principal");
            if (childPrincipalId == parentPrincipalId) return WorkflowVNextAttenuation.Deny("parent_escalation");

            AttenuationGrant? parent = null;
            // Chained delegation: the named parent grant must exist and be active at now, and when
            // both sides carry an account id they must match; a blank account on either side skips
            // the tenant test.
            if (parentGrantId is not null)
            {
                if (!_grants.TryGetValue(parentGrantId, out parent)) return WorkflowVNextAttenuation.Deny("undelegated_handle");
                var parentStatus = WorkflowVNextAttenuation.LiveStatus(parent, now);
                if (parentStatus != "active") return WorkflowVNextAttenuation.Deny(WorkflowVNextAttenuation.ReasonForStatus(parentStatus));
                if (!string.IsNullOrWhiteSpace(parent.AccountId) && !string.IsNullOrWhiteSpace(accountId) && parent.AccountId != accountId) return WorkflowVNextAttenuation.Deny("foreign_tenant");
            }

            // With a stored parent, scope comes from its minted handles and allowed resources;
            // otherwise from input.ParentRefs, with ParentResources falling back to resources
            // built from those refs when null.
            var parentRefs = parent is null
                ? WorkflowVNextAttenuation.ReadRefs(input.ParentRefs)
                : parent.Handles.Select(item => new AttenuationRef(item.Kind, item.SourceId, item.ResourceKind)).ToArray();
            var parentResources = parent is null
                ? WorkflowVNextAttenuation.NormalizeResources(input.ParentResources ?? parentRefs.Select(item => new AttenuationResource(item.Kind, item.SourceId, item.ResourceKind)).ToArray())
                : parent.AllowedResources;
            // Capabilities follow the same split; an inline request with none gives an empty
            // parent set.
            var parentCapabilities = parent is null ? (input.ParentCapabilities ?? Array.Empty<AgentPermission>()) : parent.Capabilities;
            var requestedResources = WorkflowVNextAttenuation.NormalizeResources(input.AllowedResources);
            // Wildcard and unknown-kind resources are rejected up front, before any subset
            // comparison.
            if (requestedResources.Any(item => WorkflowVNextAttenuation.IsWildcardResource(item.Kind, item.Id))) return WorkflowVNextAttenuation.Deny("wildcard_resource_set");
            if (requestedResources.Any(item => !WorkflowVNextAttenuation.IsKnownKind(item.Kind))) return WorkflowVNextAttenuation.Deny("invalid_scoped_ref");

            // Explicit Refs win; only when Refs is null are refs read from parameter values, and
            // unreadable values are skipped here but rejected later in the parameter loop.
            var declaredRefs = WorkflowVNextAttenuation.ReadRefs(input.Refs ?? ReadParameterRefs(input.Parameters));
            // A request must name at least one ref or resource.
            if (declaredRefs.Count == 0 && requestedResources.Count == 0) return WorkflowVNextAttenuation.Deny("invalid_scoped_ref");

            // A parent with no refs and no resources cannot delegate anything.
            var parentKeys = parentRefs.Select(WorkflowVNextAttenuation.RefKey).ToHashSet(StringComparer.Ordinal);
            var parentResourceKeys = parentResources.Select(WorkflowVNextAttenuation.ResourceKey).ToHashSet(StringComparer.Ordinal);
            if (parentKeys.Count == 0 && parentResourceKeys.Count == 0) return WorkflowVNextAttenuation.Deny("parent_escalation");
            // Each declared ref must be a known kind with a valid, non-secret source id, and must
            // appear in the parent scope either by ref key or by resource key; either match is
            // enough.
            foreach (var item in declaredRefs)
            {
                if (!WorkflowVNextAttenuation.IsKnownKind(item.Kind) || !WorkflowVNextAttenuation.IsValidHandle(item.SourceId) || WorkflowVNextAttenuation.LooksLikeSecret(item.SourceId)) return WorkflowVNextAttenuation.Deny("invalid_scoped_ref");
                var resource = new AttenuationResource(item.Kind, item.SourceId, item.ResourceKind);
                if (!parentKeys.Contains(WorkflowVNextAttenuation.RefKey(item)) && !parentResourceKeys.Contains(WorkflowVNextAttenuation.ResourceKey(resource))) return WorkflowVNextAttenuation.Deny("parent_escalation");
            }
            // Requested resources get the same checks with the two lookups in the opposite order,
            // so a resource covered only by a parent ref still passes.
            foreach (var item in requestedResources)
            {
                if (!WorkflowVNextAttenuation.IsKnownKind(item.Kind) || !WorkflowVNextAttenuation.IsValidHandle(item.Id) || WorkflowVNextAttenuation.LooksLikeSecret(item.Id)) return WorkflowVNextAttenuation.Deny("invalid_scoped_ref");
                var sibling = new AttenuationRef(item.Kind, item.Id, item.ResourceKind);
                if (!parentResourceKeys.Contains(WorkflowVNextAttenuation.ResourceKey(item)) && !parentKeys.Contains(WorkflowVNextAttenuation.RefKey(sibling)))
                    return WorkflowVNextAttenuation.Deny("parent_escalation");
            }

            // When resources were requested, every declared ref must also be one of them. Example:
            // refs {doc:a} with resources {doc:b} gives undelegated_resource even if the parent
            // holds both. With no requested resources this loop never denies.
            var childResourceKeys = requestedResources.Select(WorkflowVNextAttenuation.ResourceKey).ToHashSet(StringComparer.Ordinal);
            foreach (var item in declaredRefs)
            {
                var key = WorkflowVNextAttenuation.ResourceKey(new AttenuationResource(item.Kind, item.SourceId, item.ResourceKind));
                if (childResourceKeys.Count > 0 && !childResourceKeys.Contains(key)) return WorkflowVNextAttenuation.Deny("undelegated_resource");
            }

            // The wildcard test also covers the parent's capabilities, so a broad parent
            // permission blocks delegation even when the child asks for something narrow.
            var requestedCapabilities = input.Capabilities ?? Array.Empty<AgentPermission>();
            if (requestedCapabilities.Any(item => WorkflowVNextAgents.IsBroadPermission(item.Name) || item.Scope == "*") || parentCapabilities.Any(item => WorkflowVNextAgents.IsBroadPermission(item.Name) || item.Scope == "*"))
                return WorkflowVNextAttenuation.Deny("wildcard_resource_set");
            // Requesting no capabilities yields a grant with none, and ChildPermissionsGranted is
            // not consulted in that case.
            var childCapabilities = requestedCapabilities.Count == 0 ? Array.Empty<AgentPermission>() : WorkflowVNextAttenuation.AttenuateCapabilities(parentCapabilities, requestedCapabilities);
            if (requestedCapabilities.Count > 0 && !WorkflowVNextAgents.ChildPermissionsGranted(parentCapabilities.ToArray(), requestedCapabilities.ToArray()))
                return WorkflowVNextAttenuation.Deny("parent_escalation");

            // Expiry is clamped to the parent's. Example: parent expires at 500 and the request
            // asks 800 or nothing, so 500 is kept; a request of 300 stays 300.
            long? expiresAt = input.ExpiresAt;
            if (parent?.ExpiresAt is { } parentExpiresAt && (!expiresAt.HasValue || expiresAt.Value > parentExpiresAt)) expiresAt = parentExpiresAt;
            // The test is strict, so now equal to the expiry still delegates.
            if (expiresAt is { } due && now > due) return WorkflowVNextAttenuation.Deny("expired_handle");

            // A generated id consumes a counter value only when no id is supplied; a duplicate id
            // is denied rather than overwriting the stored grant.
            var grantId = string.IsNullOrWhiteSpace(input.GrantId) ? $"wgrant_{NextSeq():D8}" : input.GrantId!.Trim();
            if (_grants.ContainsKey(grantId)) return WorkflowVNextAttenuation.Deny("invalid_scoped_ref");
            var handles = new List<AttenuationHandle>();
            var parameters = new Dictionary<string, AttenuationScopedRef>(StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Deduplicates by RefKey against handles already minted for this grant and returns the
            // existing one, so a parameter that names a declared ref shares that ref's handle.
            AttenuationHandle Emit(AttenuationRef item)
            {
                var key = WorkflowVNextAttenuation.RefKey(item);
                var existing = handles.FirstOrDefault(handle => WorkflowVNextAttenuation.RefKey(new AttenuationRef(handle.Kind, handle.SourceId, handle.ResourceKind)) == key);
                if (existing is not null) return existing;
                seen.Add(key);
                // A ref of kind "resource" with no resource kind defaults its resource kind to
                // "resource"; other kinds keep null.
                var handle = new AttenuationHandle($"wref_{NextSeq():D8}", item.Kind, item.SourceId, item.ResourceKind ?? (item.Kind == "resource" ? "resource" : null));
                handles.Add(handle);
                _handleIndex[handle.HandleId] = grantId;
                return handle;
            }
            // Declared refs are emitted first, so their handle numbers come before those of
            // resource-only entries.
            foreach (var item in declaredRefs) Emit(item);
            // A resource already covered by a declared ref with the same kind and id is skipped;
            // others are emitted with ResourceKind falling back to the kind.
            foreach (var resource in requestedResources) if (!declaredRefs.Any(item => item.Kind == resource.Kind && item.SourceId == resource.Id)) Emit(new AttenuationRef(resource.Kind, resource.Id, resource.ResourceKind ?? resource.Kind));
            // Each parameter must avoid value-copy and forbidden error-field names, parse as a
            // ref, and sit inside the parent scope; the child then receives a scoped ref to a
            // handle instead of the raw value.
            if (input.Parameters is { } parameterObject && parameterObject.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in parameterObject.EnumerateObject())
                {
                    if (WorkflowVNextAttenuation.ValueCopyKeys.Contains(property.Name) || WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name)) return WorkflowVNextAttenuation.Deny("secret_in_input");
                    var parameterRef = WorkflowVNextAttenuation.TryReadRef(property.Value);
                    if (parameterRef is null) return WorkflowVNextAttenuation.Deny("invalid_scoped_ref");
                    var parameterResource = new AttenuationResource(parameterRef.Kind, parameterRef.SourceId, parameterRef.ResourceKind);
                    if (!parentKeys.Contains(WorkflowVNextAttenuation.RefKey(parameterRef)) && !parentResourceKeys.Contains(WorkflowVNextAttenuation.ResourceKey(parameterResource))) return WorkflowVNextAttenuation.Deny("parent_escalation");
                    var handle = Emit(parameterRef);
                    parameters[property.Name] = WorkflowVNextAttenuation.ScopedRef(handle.Kind, handle.HandleId);
                }
            }
            // Stored as active, issued at now, with the clamped expiry and no revoke or cancel
            // times.
            var grant = new AttenuationGrant(grantId, accountId, parentRunId, parentNodeId, parentPrincipalId, childPrincipalId, string.IsNullOrWhiteSpace(input.ChildRunId) ? null : input.ChildRunId!.Trim(), parentGrantId, handles, requestedResources.ToArray(), childCapabilities.ToArray(), parameters, "active", now, expiresAt, null, null, "subflow-attenuation-grant");
            _grants[grantId] = grant;
            // The parameter map is returned so the caller can hand the child handles in place of
            // its raw inputs.
            return WorkflowVNextAttenuation.Allow("delegated", grant, null, parameters);
        }
    }

    /// <summary>
    /// Order of checks: principal present, secret screening, handle present, grant lookup, tenant,
    /// liveness, principal match, handle ownership, resource scope, then the optional capability.
    /// </summary>
    public AttenuationDecision Use(AttenuationUseRequest input)
    {
        lock (_gate)
        {
            var now = input.Now;
            var principalId = input.PrincipalId?.Trim() ?? "";
            var handleId = input.HandleId?.Trim() ?? "";
            var accountId = input.AccountId?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(principalId)) return WorkflowVNextAttenuation.Deny("missing_child_principal");
            if (WorkflowVNextAttenuation.LooksLikeSecret(principalId) || WorkflowVNextAttenuation.LooksLikeSecret(handleId) || WorkflowVNextAttenuation.LooksLikeSecret(accountId)) return WorkflowVNextAttenuation.Deny("secret_in_input");
            if (string.IsNullOrWhiteSpace(handleId)) return WorkflowVNextAttenuation.Deny("undelegated_handle");
            AttenuationGrant? grant = null;
            // An explicit GrantId is used as given and takes precedence over the handle index.
            if (!string.IsNullOrWhiteSpace(input.GrantId)) _grants.TryGetValue(input.GrantId, out grant);
            if (grant is null && _handleIndex.TryGetValue(handleId, out var indexedGrantId)) _grants.TryGetValue(indexedGrantId, out grant);
            // With no grant found, a caller who passes a raw source id held in some grant where
            // they are the child is denied as parent_escalation; other cases are classified by
            // EscalationReason.
            if (grant is null)
            {
                var sibling = _grants.Values.FirstOrDefault(row => row.Handles.Any(item => item.SourceId == handleId));
                if (sibling is not null && principalId == sibling.ChildPrincipalId) return WorkflowVNextAttenuation.Deny("parent_escalation");
                return WorkflowVNextAttenuation.Deny(EscalationReason(null, principalId, handleId));
            }
            if (!string.IsNullOrWhiteSpace(accountId) && !string.IsNullOrWhiteSpace(grant.AccountId) && !string.Equals(accountId, grant.AccountId, StringComparison.Ordinal)) return WorkflowVNextAttenuation.Deny("foreign_tenant");
            var status = WorkflowVNextAttenuation.LiveStatus(grant, now);
            if (status != "active") return WorkflowVNextAttenuation.Deny(WorkflowVNextAttenuation.ReasonForStatus(status));
            // A mismatched principal is sorted into parent, sibling or undelegated by
            // EscalationReason.
            if (principalId != grant.ChildPrincipalId) return WorkflowVNextAttenuation.Deny(EscalationReason(grant, principalId, handleId));
            var handle = grant.Handles.FirstOrDefault(item => item.HandleId == handleId);
            if (handle is null)
            {
                // Presenting a raw source id of this grant instead of its minted handle id counts
                // as parent_escalation.
                if (grant.Handles.Any(item => item.SourceId == handleId)) return WorkflowVNextAttenuation.Deny("parent_escalation");
                return WorkflowVNextAttenuation.Deny("undelegated_handle");
            }
            // Without an explicit resource the handle's own resource is checked. It passes if its
            // key is allowed, or if it names the handle's kind and id and the handle's resource
            // key is allowed; an empty allowed set skips the test.
            var resource = input.Resource ?? new AttenuationResource(handle.Kind, handle.SourceId, handle.ResourceKind);
            var allowedResourceKeys = grant.AllowedResources.Select(WorkflowVNextAttenuation.ResourceKey).ToHashSet(StringComparer.Ordinal);
            var resourceKey = WorkflowVNextAttenuation.ResourceKey(resource);
            var handleResourceKey = WorkflowVNextAttenuation.ResourceKey(new AttenuationResource(handle.Kind, handle.SourceId, handle.ResourceKind));
            if (allowedResourceKeys.Count > 0 && !allowedResourceKeys.Contains(resourceKey) && !(allowedResourceKeys.Contains(handleResourceKey) && resource.Kind == handle.Kind && resource.Id == handle.SourceId))
                return WorkflowVNextAttenuation.Deny(ResourceOwnedByParent(grant, resource) ? "parent_escalation" : "undelegated_resource");
            // The capability is optional; when given it must be non-wildcard and covered by the
            // grant's attenuated capabilities.
            if (input.Capability is { } capability)
            {
                if (WorkflowVNextAgents.IsBroadPermission(capability.Name) || capability.Scope == "*") return WorkflowVNextAttenuation.Deny("wildcard_resource_set");
                if (!WorkflowVNextAgents.ChildPermissionsGranted(grant.Capabilities, new[] { capability })) return WorkflowVNextAttenuation.Deny("parent_escalation");
            }
            return WorkflowVNextAttenuation.Allow("authorized", grant, WorkflowVNextAttenuation.ScopedRef(handle.Kind, handle.HandleId));
        }
    }

    /// <summary>
    /// Both default now to 0, which is written as the revoke or cancel time.
    /// </summary>
    public AttenuationDecision Revoke(string grantId, long now = 0) => MutateStatus(grantId, "revoked", now);
    public AttenuationDecision Cancel(string grantId, long now = 0) => MutateStatus(grantId, "cancelled", now);

    /// <summary>
    /// The principal is optional; when given it must be the grant's child. Values are scanned as a
    /// whole first, then each top-level property name and value.
    /// </summary>
    public AttenuationDecision ReturnValues(string grantId, JsonElement values, string? principalId = null, long now = 0)
    {
        lock (_gate)
        {
            if (!_grants.TryGetValue(grantId, out var grant)) return WorkflowVNextAttenuation.Deny("undelegated_handle");
            var status = WorkflowVNextAttenuation.LiveStatus(grant, now);
            if (status != "active") return WorkflowVNextAttenuation.Deny(WorkflowVNextAttenuation.ReasonForStatus(status));
            if (!string.IsNullOrWhiteSpace(principalId) && principalId != grant.ChildPrincipalId) return WorkflowVNextAttenuation.Deny(EscalationReason(grant, principalId, null));
            if (WorkflowVNextAttenuation.ContainsSecretValue(values)) return WorkflowVNextAttenuation.Deny("secret_in_export");
            var allowedHandleIds = grant.Handles.Select(item => item.HandleId).ToHashSet(StringComparer.Ordinal);
            if (values.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in values.EnumerateObject())
                {
                    if (WorkflowVNextAttenuation.ValueCopyKeys.Contains(property.Name) || WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name) || WorkflowVNextAttenuation.LooksLikeSecret(property.Name)) return WorkflowVNextAttenuation.Deny("secret_in_export");
                    if (property.Value.ValueKind == JsonValueKind.Object)
                    {
                        // Only top-level objects are inspected; any handle they carry must be one
                        // minted for this grant.
                        var handle = WorkflowVNextAttenuation.StringProp(property.Value, "handle") ?? WorkflowVNextAttenuation.StringProp(property.Value, "handleId");
                        if (handle is not null && !allowedHandleIds.Contains(handle)) return WorkflowVNextAttenuation.Deny("parent_escalation");
                    }
                    if (property.Value.ValueKind == JsonValueKind.String && WorkflowVNextAttenuation.LooksLikeSecret(property.Value.GetString())) return WorkflowVNextAttenuation.Deny("secret_in_export");
                }
            }
            // The snapshot rewrites each handle-bearing object to kind, handle and configured
            // only, dropping its other fields, with kind defaulting to "secret-handle"; other
            // values are copied verbatim.
            var exportValues = WorkflowVNextAgents.SnapshotObject(writer =>
            {
                writer.WriteStartObject();
                writer.WriteBoolean("immutable", true);
                writer.WriteString("redaction", "none-required");
                writer.WritePropertyName("values");
                writer.WriteStartObject();
                if (values.ValueKind == JsonValueKind.Object)
                    foreach (var property in values.EnumerateObject())
                        if (property.Value.ValueKind == JsonValueKind.Object && (WorkflowVNextAttenuation.StringProp(property.Value, "handle") ?? WorkflowVNextAttenuation.StringProp(property.Value, "handleId")) is { } redactedHandle)
                        {
                            writer.WritePropertyName(property.Name);
                            writer.WriteStartObject();
                            writer.WriteString("kind", WorkflowVNextAttenuation.StringProp(property.Value, "kind") ?? "secret-handle");
                            writer.WriteString("handle", redactedHandle);
                            writer.WriteBoolean("configured", true);
                            writer.WriteEndObject();
                        }
                        else { writer.WritePropertyName(property.Name); property.Value.WriteTo(writer); }
                writer.WriteEndObject();
                writer.WriteEndObject();
            });
            return WorkflowVNextAttenuation.Allow("returned", grant, null, null, exportValues);
        }
    }

    /// <summary>
    /// Checks only that the grant exists and that the record, including its message property,
    /// passes secret screening; grant status is not consulted and the record is not stored.
    /// </summary>
    public AttenuationDecision RecordLog(string grantId, JsonElement record)
    {
        lock (_gate)
        {
            if (!_grants.TryGetValue(grantId, out var grant)) return WorkflowVNextAttenuation.Deny("undelegated_handle");
            if (WorkflowVNextAttenuation.ContainsSecretValue(record) || WorkflowVNextAttenuation.LooksLikeSecret(WorkflowVNextAttenuation.StringProp(record, "message"))) return WorkflowVNextAttenuation.Deny("secret_in_log");
            return WorkflowVNextAttenuation.Allow("logged", grant);
        }
    }

    /// <summary>
    /// No status check, so revoked or cancelled grants still export, with their status in the
    /// record. Handles are written without source ids and resources without ResourceKind, and the
    /// finished snapshot is screened again before release.
    /// </summary>
    public AttenuationDecision ExportArtifact(string grantId)
    {
        lock (_gate)
        {
            if (!_grants.TryGetValue(grantId, out var grant)) return WorkflowVNextAttenuation.Deny("undelegated_handle");
            var safeRecord = WorkflowVNextAgents.SnapshotObject(writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("recordKind", "subflow-attenuation-grant");
                writer.WriteString("grantId", grant.GrantId);
                writer.WriteString("accountId", grant.AccountId);
                writer.WriteString("parentRunId", grant.ParentRunId);
                writer.WriteString("parentNodeId", grant.ParentNodeId);
                writer.WriteString("parentPrincipalId", grant.ParentPrincipalId);
                writer.WriteString("childPrincipalId", grant.ChildPrincipalId);
                if (grant.ChildRunId is { } childRunId) writer.WriteString("childRunId", childRunId);
                if (grant.ParentGrantId is { } parentGrantId) writer.WriteString("parentGrantId", parentGrantId);
                writer.WriteString("status", grant.Status);
                if (grant.ExpiresAt is { } grantExpiresAt) writer.WriteNumber("expiresAt", grantExpiresAt);
                writer.WritePropertyName("handles");
                writer.WriteStartArray();
                foreach (var handle in grant.Handles)
                {
                    writer.WriteStartObject();
                    writer.WriteString("kind", handle.Kind);
                    writer.WriteString("handle", handle.HandleId);
                    writer.WriteBoolean("configured", true);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WritePropertyName("allowedResources");
                writer.WriteStartArray();
                foreach (var resource in grant.AllowedResources)
                {
                    writer.WriteStartObject();
                    writer.WriteString("kind", resource.Kind);
                    writer.WriteString("id", resource.Id);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WritePropertyName("capabilities");
                writer.WriteStartArray();
                foreach (var capability in grant.Capabilities)
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", capability.Name);
                    if (capability.Scope is { } capabilityScope) writer.WriteString("scope", capabilityScope);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WritePropertyName("parameters");
                writer.WriteStartObject();
                foreach (var (name, parameterRef) in grant.Parameters)
                {
                    writer.WritePropertyName(name);
                    writer.WriteStartObject();
                    writer.WriteString("kind", parameterRef.Kind);
                    writer.WriteString("handle", parameterRef.Handle);
                    writer.WriteBoolean("configured", true);
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
                writer.WriteString("redaction", "none-required");
                writer.WriteEndObject();
            });
            if (WorkflowVNextAttenuation.ContainsSecretValue(safeRecord)) return WorkflowVNextAttenuation.Deny("secret_in_export");
            return WorkflowVNextAttenuation.Allow("exported", grant, null, null, null, safeRecord);
        }
    }

    /// <summary>
    /// Applies to the grant and every descendant, leaving cancelled rows cancelled when revoking.
    /// Example: chain A, B, C with B cancelled; Revoke(A) revokes A and C, and changed is [A, C].
    /// </summary>
    private AttenuationDecision MutateStatus(string grantId, string status, long now)
    {
        lock (_gate)
        {
            if (!_grants.ContainsKey(grantId)) return WorkflowVNextAttenuation.Deny("undelegated_handle");
            var changed = new List<string>();
            // Descendants returns a finished list, so replacing entries in _grants inside this
            // loop does not disturb the enumeration.
            foreach (var row in Descendants(grantId))
            {
                if (row.Status == "cancelled" && status == "revoked") continue;
                var updated = row with { Status = status, RevokedAt = status == "revoked" ? now : row.RevokedAt, CancelledAt = status == "cancelled" ? now : row.CancelledAt };
                _grants[updated.GrantId] = updated;
                changed.Add(updated.GrantId);
            }
            return WorkflowVNextAttenuation.Allow(status, _grants[grantId], null, null, null, null, changed);
        }
    }

    /// <summary>
    /// Tried in order: the grant's parent principal, the same principal holding another grant (any
    /// grant when none is given, otherwise a different grant under the same parent run), the
    /// mismatched-principal split, then a handle id that matches some grant's raw source id.
    /// </summary>
    private string EscalationReason(AttenuationGrant? grant, string principalId, string? handleId)
    {
        if (grant is not null && principalId == grant.ParentPrincipalId) return "parent_escalation";
        if (_grants.Values.Where(row => grant is null ? row.ChildPrincipalId == principalId : row.ParentRunId == grant.ParentRunId && row.GrantId != grant.GrantId && row.ChildPrincipalId == principalId).ToArray().Length > 0) return "sibling_escalation";
        if (grant is not null && principalId != grant.ChildPrincipalId)
            return principalId == grant.ParentPrincipalId || principalId.StartsWith("wprin_parent", StringComparison.Ordinal)
                ? "parent_escalation"
                : "sibling_escalation";
        if (!string.IsNullOrWhiteSpace(handleId) && _grants.Values.Any(row => row.Handles.Any(item => item.SourceId == handleId))) return "parent_escalation";
        return "undelegated_handle";
    }

    /// <summary>
    /// False when the grant has no parent or the parent is no longer stored; otherwise true when
    /// the parent allows the resource key or holds a handle with the same kind and source id.
    /// </summary>
    private bool ResourceOwnedByParent(AttenuationGrant grant, AttenuationResource resource)
    {
        if (grant.ParentGrantId is null || !_grants.TryGetValue(grant.ParentGrantId, out var parent)) return false;
        var key = WorkflowVNextAttenuation.ResourceKey(resource);
        return parent.AllowedResources.Any(item => WorkflowVNextAttenuation.ResourceKey(item) == key) || parent.Handles.Any(item => item.Kind == resource.Kind && item.SourceId == resource.Id);
    }

    /// <summary>
    /// Depth-first, root first, with each child visited before later siblings; the found check
    /// stops repeat visits if parent links form a loop.
    /// </summary>
    private IReadOnlyList<AttenuationGrant> Descendants(string grantId)
    {
        var found = new List<AttenuationGrant>();
        void Visit(string id)
        {
            if (!_grants.TryGetValue(id, out var grant) || found.Contains(grant)) return;
            found.Add(grant);
            foreach (var child in _grants.Values.Where(item => item.ParentGrantId == id).ToArray()) Visit(child.GrantId);
        }
        Visit(grantId);
        return found;
    }

    /// <summary>
    /// Non-object parameters give no refs, and values that do not parse as refs are skipped.
    /// </summary>
    private IReadOnlyList<AttenuationRef> ReadParameterRefs(JsonElement? parameters)
    {
        if (!parameters.HasValue || parameters.Value.ValueKind != JsonValueKind.Object) return Array.Empty<AttenuationRef>();
        var refs = new List<AttenuationRef>();
        foreach (var property in parameters.Value.EnumerateObject())
        {
            var item = WorkflowVNextAttenuation.TryReadRef(property.Value);
            if (item is not null) refs.Add(item);
        }
        return refs;
    }

    private int NextSeq() => ++_seq;
}
