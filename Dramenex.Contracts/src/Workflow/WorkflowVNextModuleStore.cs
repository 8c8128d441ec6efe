/*
 * Keeps immutable, digest-stamped module versions, the module versions each parent version has
 * locked, and debug views of finished module runs, all in dictionaries guarded by one lock.
 * Publish validates a graph, rejects reference cycles and reused ids or version numbers, then also
 * registers the version with the agent store. LockParent and Import check that an account's
 * references match a stored version's digest. Invoke resolves a module node against those records
 * and parent locks, applies recursion, depth and permission limits, and runs the version through
 * the agent store as a sub-workflow. It then recursively invokes the module nodes nested in that
 * version's graph.
 */
namespace Dramenex.Contracts.Workflow;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

using static WorkflowVNextModules;

/// <summary>Immutable module packages, parent locks, and bounded reusable-sub-flow execution.</summary>
public sealed class WorkflowVNextModuleStore
{
    private readonly WorkflowVNextAgentStore _agents;
    /// <summary>
    /// Counter behind NewHandle; only read or incremented under _gate.
    /// </summary>
    private int _seq;
    /// <summary>
    /// Guards every dictionary below and _seq; each access to them here happens inside a lock on
    /// it, except the reads in Walk.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, ModuleVersionRecord> _versions = new(StringComparer.Ordinal);
    /// <summary>
    /// Module id to its version ids, kept in the order they were published, which is not
    /// necessarily version-number order when numbers are supplied.
    /// </summary>
    private readonly Dictionary<string, List<string>> _byModule = new(StringComparer.Ordinal);
    /// <summary>
    /// Parent version id to the locks taken from its graph; a later LockParent for the same parent
    /// replaces the whole list.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<ModuleLock>> _parentLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Debug views from successful Invoke calls, keyed by the agent store's handle id, for Inspect.
    /// </summary>
    private readonly Dictionary<string, ModuleDebugView> _debug = new(StringComparer.Ordinal);

    public WorkflowVNextModuleStore(WorkflowVNextAgentStore? agents = null)
    {
        // Without an explicit store a fresh one is created, so versions published here are only
        // visible to sub-workflow calls made through this instance's Agents.
        _agents = agents ?? WorkflowVNextAgents.CreateStore();
    }

    /// <summary>The agent store that also resolves sub-workflow nodes for the same workflows.</summary>
    public WorkflowVNextAgentStore Agents => _agents;

    public IReadOnlyDictionary<string, ModuleVersionRecord> Versions
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy taken under the lock, so callers can enumerate it while other
                // threads publish.
                return _versions.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
            }
        }
    }

    public ModuleVersionRecord Publish(
        string id,
        string packageId,
        string moduleId,
        string accountId,
        string workspaceId,
        JsonElement graph,
        IReadOnlyList<ModuleLocalVariable>? locals = null,
        IReadOnlyList<AgentPermission>? capabilities = null,
        string? recursion = null,
        int? maxDepth = null,
        string? semVer = null,
        int? versionNumber = null,
        JsonElement? output = null,
        string? slug = null,
        long publishedAt = 0)
    {
        List<WorkflowDiagnostic> diagnostics = [];
        // Any policy not in RecursionPolicies, including null, becomes "forbid".
        string policy = recursion is not null && RecursionPolicies.Contains(recursion) ? recursion : "forbid";
        // Defaults to 8 for "bounded" and 1 otherwise, then clamps to 1..8; e.g. maxDepth 20 gives
        // 8 and maxDepth 0 gives 1.
        int depth = Math.Clamp(maxDepth ?? (policy == "bounded" ? 8 : 1), 1, 8);
        // A new module starts at 1; otherwise it is one above the highest existing number, e.g.
        // versions 1 and 4 give 5.
        int number = versionNumber ?? NextNumber(moduleId);
        string resolvedSemVer = ResolveSemVer(semVer, number);
        IReadOnlyList<ModuleLocalVariable> locs = locals ?? Array.Empty<ModuleLocalVariable>();
        IReadOnlyList<AgentPermission> caps = capabilities ?? Array.Empty<AgentPermission>();
        ValidatePublishedGraph(graph, "/graph", moduleId, policy, diagnostics);
        ValidateLocals(locs, "/localVariables", diagnostics);
        // Any wildcard scope or broad permission name rejects the whole publish.
        if (caps.Any(item => WorkflowVNextAgents.IsBroadPermission(item.Name) || item.Scope == "*"))
        {
            diagnostics.Add(Error("broad_client_profile", "Module capabilities cannot be wildcards.", "/capabilities"));
        }

        DetectPublishCycle(moduleId, graph, policy, diagnostics);
        // All checks run before throwing so the exception carries every diagnostic, with the first
        // one's code as its code.
        if (diagnostics.Count > 0)
        {
            throw new WorkflowVNextModuleException(diagnostics[0].Code, diagnostics);
        }

        JsonElement inputSchema = SchemaFromGraph(graph, "runInputSchema");
        JsonElement outputSchema = SchemaFromGraph(graph, "outputSchema");
        // The digest covers identity, numbering, graph, schemas, locals, capabilities and
        // recursion limits, so changing any of them yields a different digest that locked parents
        // will reject.
        string digest = ComputeDigest(packageId, moduleId, number, resolvedSemVer, graph, inputSchema, outputSchema, locs, caps, policy, depth);
        ModuleVersionRecord record = new(
            id,
            packageId,
            moduleId,
            slug ?? moduleId,
            number,
            resolvedSemVer,
            accountId,
            workspaceId,
            digest,
            graph.Clone(),
            inputSchema,
            outputSchema,
            locs,
            caps,
            policy,
            depth,
            true,
            output?.Clone(),
            publishedAt);
        lock (_gate)
        {
            // The id and number checks repeat under the lock that stores the record, so two
            // publishes cannot both take the same id or number.
            if (_versions.ContainsKey(id))
            {
                throw new WorkflowVNextModuleException("immutable_module_version", [Error("immutable_module_version", "Module versions are immutable.", "/id")]);
            }

            if (_byModule.TryGetValue(moduleId, out List<string>? existing) && existing.Select(item => _versions[item]).Any(item => item.VersionNumber == number))
            {
                throw new WorkflowVNextModuleException("immutable_module_version", [Error("immutable_module_version", "Module version numbers cannot be reused.", "/versionNumber")]);
            }

            _versions[id] = record;
            if (!_byModule.TryGetValue(moduleId, out List<string>? versions))
            {
                versions = [];
                _byModule[moduleId] = versions;
            }

            versions.Add(id);
            // Registration happens inside the same lock so a version is never in _versions without
            // being resolvable by the agent store's sub-workflow call that Invoke makes.
            _agents.RegisterVersion(id, accountId, workspaceId, record.Graph, caps, record.Output);
        }

        return record;
    }

    public WorkflowVNextModuleStore LockParent(string parentVersionId, string accountId, JsonElement graph)
    {
        List<WorkflowDiagnostic> diagnostics = [];
        // Diagnostics from graph validation and from every lock are gathered before throwing, so
        // one call reports all bad locks.
        ValidateGraph(graph, "/graph", diagnostics);
        IReadOnlyList<ModuleLock> locks = LocksFromGraph(graph);
        foreach (ModuleLock item in locks)
        {
            if (!TryGetVersion(item.VersionId, out ModuleVersionRecord? record))
            {
                diagnostics.Add(Error("unknown_module", "Locked module version is missing.", "/graph"));
                continue;
            }

            // A foreign version is reported only as foreign; its digest is compared only when the
            // account matches.
            if (!string.Equals(record.AccountId, accountId, StringComparison.Ordinal))
            {
                diagnostics.Add(Error("foreign_module", "Parents cannot lock another account's module.", "/graph"));
            }
            else if (!string.Equals(record.Digest, NormalizeDigest(item.LockedDigest), StringComparison.Ordinal))
            {
                diagnostics.Add(Error("locked_digest_mismatch", "lockedDigest must match the immutable module version.", "/graph"));
            }
        }

        if (diagnostics.Count > 0)
        {
            throw new WorkflowVNextModuleException(diagnostics[0].Code, diagnostics);
        }

        lock (_gate)
        {
            _parentLocks[parentVersionId] = locks;
        }

        // Returns this so calls can be chained; nothing is stored when any check fails.
        return this;
    }

    public ModuleVersionRecord Import(string accountId, JsonElement envelope)
    {
        List<WorkflowDiagnostic> diagnostics = [];
        ValidateImportEnvelope(envelope, "/import", diagnostics);
        if (diagnostics.Count > 0)
        {
            throw new WorkflowVNextModuleException(diagnostics[0].Code, diagnostics);
        }

        string? id = StringProp(envelope, "versionId");
        // "digest" wins over "lockedDigest" when both are present; both are normalized before
        // comparison with the stored digest.
        string expected = NormalizeDigest(StringProp(envelope, "digest") ?? StringProp(envelope, "lockedDigest"));
        // The null-forgiving id relies on ValidateImportEnvelope having rejected envelopes without
        // a versionId.
        if (!TryGetVersion(id!, out ModuleVersionRecord? record))
        {
            throw new WorkflowVNextModuleException("unknown_module", [Error("unknown_module", "Imported module version is missing.", "/import/versionId")]);
        }

        if (!string.Equals(record.AccountId, accountId, StringComparison.Ordinal))
        {
            throw new WorkflowVNextModuleException("foreign_module", [Error("foreign_module", "Cannot import a module from another account.", "/import")]);
        }

        if (!string.Equals(record.Digest, expected, StringComparison.Ordinal))
        {
            throw new WorkflowVNextModuleException("locked_digest_mismatch", [Error("locked_digest_mismatch", "Import digest does not match the immutable version.", "/import/digest")]);
        }

        // Import only verifies and returns the existing record; it never stores anything.
        return record;
    }

    public ModuleUpdatePreview PreviewUpdate(string parentVersionId, string moduleId)
    {
        if (!TryGetParentLocks(parentVersionId, out IReadOnlyList<ModuleLock>? locks))
        {
            throw new WorkflowVNextModuleException("unknown_module", [Error("unknown_module", "Parent has no locked modules.", "/parent")]);
        }

        ModuleLock locked = locks.FirstOrDefault(item => item.ModuleId == moduleId)
            ?? throw new WorkflowVNextModuleException("unknown_module", [Error("unknown_module", "Parent does not lock this module.", "/moduleId")]);
        if (!TryGetVersion(locked.VersionId, out ModuleVersionRecord? lockedVersion))
        {
            throw new WorkflowVNextModuleException("unknown_module", [Error("unknown_module", "Locked module version is missing.", "/versionId")]);
        }

        // With no published versions for the module, the locked version is compared with itself
        // and so shows no breaks.
        ModuleVersionRecord latest = Latest(moduleId) ?? lockedVersion;
        IReadOnlyList<string> breaks = CompatibilityBreaks(lockedVersion, latest);
        bool outputCompatible = breaks.Count == 0;
        // The action is always "keep-locked"; only the compatibility flag, the first break as
        // reason and the latest version's details vary.
        return new(
            outputCompatible,
            "keep-locked",
            outputCompatible ? null : breaks[0],
            locked,
            latest.Id,
            latest.Digest,
            latest.SemVer,
            breaks);
    }

    /// <summary>Executes a <c>kind: "module"</c> node; nested child activity is visible in <see cref="ModuleExecutionResult.Nested"/>.</summary>
    public ModuleExecutionResult Invoke(JsonElement node, ModuleExecuteRequest request)
    {
        List<WorkflowDiagnostic> diagnostics = [];
        ValidateNode(node, "/nodes/0", diagnostics);
        if (diagnostics.Count > 0)
        {
            WorkflowDiagnostic first = diagnostics[0];
            // Only private-store, broad-profile and foreign-module codes count as authorization
            // denials; every other validation code is a failed validation.
            string outcome = first.Code is "code_private_store" or "broad_client_profile" or "foreign_module" ? "denied" : "failed";
            return Fail(first.Code, outcome, outcome == "denied" ? "authorization" : "validation", true);
        }

        if (!node.TryGetProperty("module", out JsonElement control) || control.ValueKind != JsonValueKind.Object)
        {
            return Fail("missing_module", "denied", "validation");
        }

        string moduleId = StringProp(control, "moduleId")!;
        string versionId = StringProp(control, "versionId")!;
        string lockedDigest = NormalizeDigest(StringProp(control, "lockedDigest"));
        // The request's pin policy overrides the node's, and "locked" is the default.
        string pin = request.PinPolicy ?? StringProp(control, "pinPolicy") ?? "locked";

        if (!string.IsNullOrWhiteSpace(request.ParentPublishedVersionId) && TryGetParentLocks(request.ParentPublishedVersionId, out IReadOnlyList<ModuleLock>? locks))
        {
            ModuleLock? lockedParent = locks.FirstOrDefault(item => item.ModuleId == moduleId);
            // When the published parent locked this module, the node must name the same version
            // and the same digest it locked; a parent with no lock for the module is not
            // restricted here.
            if (lockedParent is not null && (lockedParent.VersionId != versionId || lockedParent.LockedDigest != lockedDigest))
            {
                return Fail("locked_digest_mismatch");
            }
        }

        if (!TryGetVersion(versionId, out ModuleVersionRecord? version))
        {
            return Fail("unknown_module", "denied", "not-found");
        }

        if (!string.Equals(version.AccountId, request.AccountId, StringComparison.Ordinal))
        {
            return Fail("foreign_module", "denied", "authorization");
        }

        // Workspace is checked only when the request names one; the account check above always
        // applies.
        if (!string.IsNullOrWhiteSpace(request.WorkspaceId) && !string.Equals(version.WorkspaceId, request.WorkspaceId, StringComparison.Ordinal))
        {
            return Fail("foreign_module", "denied", "authorization");
        }

        if (version.Digest != lockedDigest)
        {
            return Fail("locked_digest_mismatch");
        }

        // Under "latest" a newer version never runs: a compatible one yields
        // published_parent_locked and an incompatible one incompatible_upgrade, so execution
        // continues only when the locked version is already the latest.
        if (pin == "latest")
        {
            ModuleVersionRecord? latest = Latest(moduleId);
            if (latest is not null && latest.Id != version.Id)
            {
                bool compatible = CompatibilityBreaks(version, latest).Count == 0;
                return Fail(compatible ? "published_parent_locked" : "incompatible_upgrade");
            }
        }

        // Correlation id comes from the request, then the incoming causation, then a new handle
        // such as "wcorr_00000001".
        string correlationId = request.CorrelationId ?? request.Causation?.CorrelationId ?? NewHandle("wcorr_");
        AgentCausation causation = request.Causation ?? new AgentCausation(
            request.ParentRunId,
            request.ParentNodeId,
            request.ParentVersionId,
            null,
            0,
            request.ParentVersionId is null ? Array.Empty<string>() : [request.ParentVersionId],
            correlationId);
        // Keeps an incoming causation but fills its correlation id when it had none.
        causation = causation with { CorrelationId = causation.CorrelationId ?? correlationId };

        string policy = StringProp(control, "recursion") ?? version.RecursionPolicy;
        int maxDepth = version.MaxDepth;
        // The node may only lower the version's depth limit; e.g. version 8 with node 3 gives 3,
        // and node 20 leaves 8.
        if (control.TryGetProperty("maxDepth", out JsonElement maxElement) && maxElement.TryGetInt32(out int requestedMax))
        {
            maxDepth = Math.Min(maxDepth, requestedMax);
        }

        // Counts path entries naming either the module id or the version id, i.e. how many times
        // this module already appears above this call.
        int occurrences = causation.Path.Count(item => item == version.ModuleId || item == version.Id);
        if (policy == "forbid" && occurrences > 0)
        {
            return Fail("module_cycle");
        }

        // E.g. bounded with maxDepth 3: two earlier occurrences proceed, a third is refused as
        // recursion.
        if (policy == "bounded" && occurrences >= maxDepth)
        {
            return Fail("module_recursion", "denied", "rate-limit");
        }

        // Independent of the module's own policy, no chain of module calls may go deeper than 8
        // causation levels.
        if (causation.Depth >= 8)
        {
            return Fail("causation_depth", "denied", "rate-limit");
        }

        JsonElement? child = ResolveInput(request.Input, control);
        // The secret scan only looks at object inputs and only at their top-level properties.
        if (child is { ValueKind: JsonValueKind.Object } childObject)
        {
            List<WorkflowDiagnostic> secretDiagnostics = [];
            RejectInvokeSecrets(childObject, secretDiagnostics);
            if (secretDiagnostics.Count > 0)
            {
                return Fail("secret_in_input");
            }
        }

        WorkflowVNextInputEvaluation input = WorkflowVNextInputs.EvaluateRun(
            version.Graph,
            null,
            child,
            request.AccountId,
            request.Authority);
        if (!input.Ok)
        {
            return Fail(input.Diagnostics[0].Code, "failed", "validation");
        }

        IReadOnlyList<AgentPermission> permissions = version.Capabilities;
        JsonElement permissionOverride = control.TryGetProperty("capabilities", out JsonElement overrideElement) ? overrideElement : default;
        IReadOnlyList<AgentPermission> narrowed = WorkflowVNextAgents.ReadPermissions(permissionOverride);
        // The node's capabilities narrow the version's by intersection only when the node lists
        // some; an empty list leaves the version's capabilities untouched.
        if (narrowed.Count > 0)
        {
            permissions = WorkflowVNextAgents.IntersectPermissions(permissions, narrowed).ToArray();
        }

        IReadOnlyList<AgentPermission> parentPermissions = request.ParentPermissions ?? Array.Empty<AgentPermission>();
        // The parent check is skipped when either side is empty.
        if (parentPermissions.Count > 0 && permissions.Count > 0 && !WorkflowVNextAgents.ChildPermissionsGranted(parentPermissions, permissions))
        {
            return Fail("permission_denied", "denied", "authorization");
        }

        // The child path gets the parent version first, then this version's provenance label and
        // module id, each added only if absent, so later Invoke calls see this module in the path
        // count.
        List<string> path = [.. causation.Path];
        if (request.ParentVersionId is not null && !path.Contains(request.ParentVersionId, StringComparer.Ordinal))
        {
            path.Insert(0, request.ParentVersionId);
        }

        string provenance = ProvenanceLabel(version);
        if (!path.Contains(provenance, StringComparer.Ordinal))
        {
            path.Add(provenance);
        }

        if (!path.Contains(version.ModuleId, StringComparer.Ordinal))
        {
            path.Add(version.ModuleId);
        }

        AgentCausation childCausation = new(
            request.ParentRunId ?? causation.ParentRunId,
            request.ParentNodeId ?? causation.ParentNodeId,
            request.ParentVersionId ?? causation.ParentVersionId,
            causation.ParentInstanceId,
            causation.Depth + 1,
            path,
            correlationId);
        // Under "bounded" the version id is removed from the path passed to the agent store, while
        // the occurrence count still finds the module id; for other policies the path is passed
        // unchanged.
        string[] trimmedPath = childCausation.Path.Where(item => item != version.Id || policy != "bounded").ToArray();
        AgentCausation finalCausation = childCausation with { Path = trimmedPath };
        using JsonDocument subDocument = JsonDocument.Parse($$"""{"id":"module","kind":"sub-workflow","subWorkflow":"{{version.Id}}"}""");
        // The ParentPermissions passed on are the parent's when present, otherwise the module's
        // own effective permissions.
        AgentExecutionResult child2 = _agents.InvokeSubWorkflow(
            subDocument.RootElement,
            new AgentExecuteRequest(
                request.AccountId,
                request.Authority,
                request.WorkspaceId,
                CorrelationId: correlationId,
                ParentRunId: request.ParentRunId,
                ParentNodeId: request.ParentNodeId,
                ParentVersionId: request.ParentVersionId,
                ParentPermissions: parentPermissions.Count > 0 ? parentPermissions : permissions,
                Input: child,
                Causation: finalCausation,
                Now: request.Now));
        if (child2.Outcome != "success")
        {
            // A sub-workflow cycle from the agent store is reported as module_cycle; other reasons
            // pass through, with "failed" when none is given, and the category is read from the
            // child's error object, defaulting to "validation".
            string reason = child2.Reason == "subworkflow_cycle" ? "module_cycle" : child2.Reason ?? "failed";
            string outcome = child2.Outcome == "denied" ? "denied" : "failed";
            string category = child2.Error is { } errorElement && errorElement.TryGetProperty("category", out JsonElement categoryElement)
                ? categoryElement.GetString() ?? "validation"
                : "validation";
            return Fail(reason, outcome, category);
        }

        List<ModuleDebugView> nested = [];
        // Each module node inside the version's graph is invoked recursively with the untrimmed
        // child causation, pin forced to "locked" and no request input, so each nested node takes
        // its input from its own "inputs" or "input".
        foreach (JsonElement sub in ModuleNodes(version.Graph))
        {
            ModuleExecutionResult nestedResult = Invoke(
                sub,
                request with
                {
                    Causation = childCausation,
                    CorrelationId = correlationId,
                    ParentRunId = child2.ChildRunId ?? request.ParentRunId,
                    ParentNodeId = StringProp(sub, "id") ?? request.ParentNodeId,
                    PinPolicy = "locked",
                    Input = null,
                });
            if (nestedResult.Outcome != "success")
            {
                // The first failing nested module aborts this call and its failure is returned as
                // is, even though the child run already succeeded.
                return nestedResult;
            }

            if (nestedResult.Debug is not null)
            {
                nested.Add(nestedResult.Debug);
            }

            if (nestedResult.Nested is { Count: > 0 } deeper)
            {
                // Nested debug views are flattened into one list: each nested module's own view
                // followed by the views it collected.
                nested.AddRange(deeper);
            }
        }

        JsonElement localSnapshot = SnapshotLocals(version.LocalVariables);
        ModuleDebugView debug = DebugView(childCausation, version, child2.ChildRunId, child2.InputSnapshot, child2.Output ?? version.Output, localSnapshot);
        lock (_gate)
        {
            // Debug is stored only when the agent store returned a handle id; otherwise Inspect
            // cannot find this run.
            if (child2.HandleId is not null)
            {
                _debug[child2.HandleId] = debug;
            }
        }

        // The output falls back to the version's published output when the child run produced
        // none.
        return new(
            true,
            "module",
            "success",
            "succeeded",
            HandleId: child2.HandleId,
            ChildRunId: child2.ChildRunId,
            VersionId: version.Id,
            Output: child2.Output ?? version.Output,
            InputSnapshot: child2.InputSnapshot,
            Causation: CausationJson(childCausation),
            Debug: debug,
            Nested: nested);
    }

    public ModuleDebugView? Inspect(string handleId)
    {
        lock (_gate)
        {
            // Returns null for unknown handles, including every run that failed or had no handle.
            return _debug.TryGetValue(handleId, out ModuleDebugView? debug) ? debug : null;
        }
    }

    /// <summary>Latest published version for <paramref name="moduleId"/> (highest version number).</summary>
    public ModuleVersionRecord? Latest(string moduleId)
    {
        lock (_gate)
        {
            if (!_byModule.TryGetValue(moduleId, out List<string>? ids) || ids.Count == 0)
            {
                return null;
            }

            // Chooses by version number, not by publish order, so a later-published version 2 does
            // not outrank an earlier version 5.
            return ids.Select(id => _versions[id]).OrderByDescending(item => item.VersionNumber).First();
        }
    }

    private int NextNumber(string moduleId)
    {
        lock (_gate)
        {
            // Numbering starts at 1 for a module with no versions.
            if (!_byModule.TryGetValue(moduleId, out List<string>? ids) || ids.Count == 0)
            {
                return 1;
            }

            return ids.Max(id => _versions[id].VersionNumber) + 1;
        }
    }

    private void DetectPublishCycle(string moduleId, JsonElement graph, string recursion, List<WorkflowDiagnostic> diagnostics)
    {
        HashSet<string> visiting = new(StringComparer.Ordinal);
        // The set holds module ids on the current walk path; finding one again means a reference
        // cycle.
        Walk(moduleId, graph, recursion, visiting, diagnostics, isRoot: true);
    }

    private void Walk(string moduleId, JsonElement graph, string recursion, HashSet<string> visiting, List<WorkflowDiagnostic> diagnostics, bool isRoot)
    {
        // Re-entering a module already on the path records module_cycle and stops that branch.
        if (!visiting.Add(moduleId))
        {
            diagnostics.Add(Error("module_cycle", "Module package graphs cannot contain reference cycles.", "/graph"));
            return;
        }

        foreach (JsonElement sub in ModuleNodes(graph))
        {
            if (!sub.TryGetProperty("module", out JsonElement control) || control.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            string? child = StringProp(control, "moduleId");
            if (string.IsNullOrWhiteSpace(child))
            {
                continue;
            }

            // A direct self-reference is allowed when the policy is "bounded": the publish policy
            // at the root, the latest stored version's policy below it.
            if (child == moduleId && (isRoot ? recursion : LookupPolicy(moduleId)) == "bounded")
            {
                continue;
            }

            if (child == moduleId)
            {
                diagnostics.Add(Error("module_cycle", "Module package graphs cannot contain reference cycles.", "/graph"));
                continue;
            }

            string? childVersion = StringProp(control, "versionId");
            // An exact versionId is followed when stored; otherwise the most recently published
            // version of the child module is walked, and unknown modules are skipped.
            if (_versions.TryGetValue(childVersion ?? "", out ModuleVersionRecord? record))
            {
                Walk(record.ModuleId, record.Graph, record.RecursionPolicy, visiting, diagnostics, isRoot: false);
            }
            else if (_byModule.TryGetValue(child, out List<string>? ids) && ids.Count > 0)
            {
                // ids[^1] is the last id added to the list, which is not necessarily the highest
                // version number.
                ModuleVersionRecord latest = _versions[ids[^1]];
                Walk(latest.ModuleId, latest.Graph, latest.RecursionPolicy, visiting, diagnostics, isRoot: false);
            }
        }

        // Removing the id on the way out lets two branches reach the same module without a cycle
        // being reported.
        visiting.Remove(moduleId);
    }

    private string LookupPolicy(string moduleId)
    {
        // Unknown modules count as "forbid".
        return Latest(moduleId)?.RecursionPolicy ?? "forbid";
    }

    private bool TryGetVersion(string id, [NotNullWhen(true)] out ModuleVersionRecord? record)
    {
        lock (_gate)
        {
            return _versions.TryGetValue(id, out record);
        }
    }

    private bool TryGetParentLocks(string parentVersionId, [NotNullWhen(true)] out IReadOnlyList<ModuleLock>? locks)
    {
        lock (_gate)
        {
            return _parentLocks.TryGetValue(parentVersionId, out locks);
        }
    }

    private static JsonElement? ResolveInput(JsonElement? requestInput, JsonElement control)
    {
        // Precedence is the request's input, then the node's "inputs", then its "input"; null and
        // undefined values are skipped, and null comes back when none has a value.
        if (requestInput.HasValue && requestInput.Value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
        {
            return requestInput;
        }

        if (control.TryGetProperty("inputs", out JsonElement inputs) && inputs.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
        {
            return inputs;
        }

        if (control.TryGetProperty("input", out JsonElement input) && input.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
        {
            return input;
        }

        return null;
    }

    private static void RejectInvokeSecrets(JsonElement input, List<WorkflowDiagnostic> diagnostics)
    {
        foreach (JsonProperty property in input.EnumerateObject())
        {
            // A property is flagged when its name is a forbidden error field or looks like a
            // secret, or when its string value looks like a secret; each flagged property gives
            // one diagnostic.
            if (!WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name)
                && !WorkflowVNextInputs.LooksLikePlaintextSecret(property.Name)
                && !(property.Value.ValueKind == JsonValueKind.String && WorkflowVNextInputs.LooksLikePlaintextSecret(property.Value.GetString())))
            {
                continue;
            }

            diagnostics.Add(Error("secret_in_input", "Module input cannot contain plaintext secrets.", $"/input/{property.Name}"));
        }
    }

    private static JsonElement CausationJson(AgentCausation causation)
    {
        // Parent ids and correlation id are written only when present; parent version and instance
        // ids are not written.
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            if (causation.ParentRunId is not null)
            {
                writer.WriteString("parentRunId", causation.ParentRunId);
            }

            if (causation.ParentNodeId is not null)
            {
                writer.WriteString("parentNodeId", causation.ParentNodeId);
            }

            writer.WriteNumber("depth", causation.Depth);
            writer.WritePropertyName("path");
            writer.WriteStartArray();
            foreach (string item in causation.Path)
            {
                writer.WriteStringValue(item);
            }

            writer.WriteEndArray();
            if (causation.CorrelationId is not null)
            {
                writer.WriteString("correlationId", causation.CorrelationId);
            }

            writer.WriteEndObject();
        });
    }

    private string NewHandle(string prefix)
    {
        lock (_gate)
        {
            // Pads the counter to eight digits, so the first handle with prefix "wcorr_" is
            // "wcorr_00000001".
            return prefix + (++_seq).ToString("D8");
        }
    }
}
