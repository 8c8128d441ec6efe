using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// The cell's store of vNext workflow records: definitions with their draft, immutable published
/// versions, configured instances and their runs. Every record is scoped to an account; a record
/// of another account reads as missing. Writes that carry an If-Match tag refuse a stale tag with
/// <see cref="WorkflowVNextConflictException"/>; records are checked by <see cref="WorkflowVNextContract"/>.
/// </summary>
internal sealed partial class WorkflowVNextStore
{
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly WorkflowVNextTypeScriptPublication? _typeScript;
    private readonly TimeProvider _time;
    private readonly WorkflowVNextInputAuthorityFactory? _inputAuthorities;

    /// <summary>
    /// Callers pass optional collaborators after the factory (often all null); of these the store
    /// reads the TypeScript publication (publish compiles TypeScript nodes through it), the
    /// clock and the input authorities (run inputs' secret handles and references resolve through
    /// them), and the rest wait for the members that need them.
    /// </summary>
    public WorkflowVNextStore(
        IDbContextFactory<CellDbContext> contextFactory,
        WorkflowVNextCodeArtifactStore? codeArtifacts = null,
        WorkflowVNextTypeScriptPublication? typeScript = null,
        WorkflowRuntimeOptions? runtimeOptions = null,
        ILogger<WorkflowVNextStore>? logger = null,
        TimeProvider? time = null,
        WorkflowVNextInputAuthorityFactory? inputAuthorities = null)
    {
        _contextFactory = contextFactory;
        _typeScript = typeScript;
        _time = time ?? TimeProvider.System;
        _inputAuthorities = inputAuthorities;
    }

    /// <summary>
    /// Unix milliseconds from the injected clock; a supplied TimeProvider fixes every timestamp the
    /// store writes.
    /// </summary>
    private long Now() => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// The prefix is followed by a GUID as 32 lowercase hex digits without hyphens, e.g. "wdef_"
    /// plus 32 digits.
    /// </summary>
    private static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// A weak tag built from kind, id and revision. Example: kind "draft", id "wdraft_1", revision
    /// 3 give W/"draft:wdraft_1:3". Any write that bumps the revision invalidates earlier tags.
    /// </summary>
    private static string ETag(string recordKind, string id, long token) => $"W/\"{recordKind}:{id}:{token}\"";

    /// <summary>
    /// Published versions build their tag from the content hash instead of a revision number.
    /// </summary>
    private static string ETag(string recordKind, string id, string token) => $"W/\"{recordKind}:{id}:{token}\"";

    private static JsonElement Element(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    private static JsonElement? OptionalElement(string? json) => json is null ? null : Element(json);

    /// <summary>
    /// A null If-Match means the write is unconditional. A present tag must match exactly, with
    /// ordinal comparison and the W/ prefix included.
    /// </summary>
    private static void RequireMatch(string? ifMatch, string current)
    {
        if (ifMatch is not null && !string.Equals(ifMatch, current, StringComparison.Ordinal))
        {
            throw new WorkflowVNextConflictException("workflow_vnext_etag_mismatch", current);
        }
    }

    /// <summary>
    /// The record is serialized with web defaults (camelCase, nulls omitted) before contract
    /// validation. Only diagnostics of severity "error" refuse the record; the others are dropped.
    /// </summary>
    private static void Validate(object record)
    {
        var result = WorkflowVNextContract.Validate(JsonSerializer.SerializeToElement(record, RecordJson));
        var errors = result.Diagnostics.Where(item => item.Severity == "error").ToArray();
        if (errors.Length > 0) throw new WorkflowVNextValidationException(errors);
    }

    private static readonly JsonSerializerOptions RecordJson = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// <summary>The workspace of the account; a missing one throws <see cref="WorkflowVNextNotFoundException"/>.</summary>
    public async Task<CellWorkspace> RequireWorkspaceAsync(string accountId, string workspaceId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == workspaceId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
    }

    public async Task<IReadOnlyList<WorkflowVNextDefinitionRecord>> ListDefinitionsAsync(string accountId, string workspaceId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Archived definitions are listed; only deleted ones are hidden.
        var rows = await db.WorkflowVNextDefinitions.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.LifecycleStatus != "deleted")
            .OrderBy(row => row.Slug)
            .ToListAsync(cancellationToken);
        return rows.Select(ToRecord).ToArray();
    }

    /// <summary>
    /// Creates a definition and its draft. Without a graph the draft starts as a blank manual job
    /// named after the definition. A slug already used in the workspace is a conflict.
    /// </summary>
    public async Task<WorkflowVNextDefinitionRecord> CreateDefinitionAsync(string accountId, string workspaceId, string slug, string name, string? description, JsonNode? graph, string? templateId, CancellationToken cancellationToken)
    {
        var workspace = await RequireWorkspaceAsync(accountId, workspaceId, cancellationToken);
        var now = Now();
        var definition = new CellWorkflowVNextDefinition
        {
            Id = NewId("wdef_"),
            AccountId = accountId,
            ProjectId = workspace.ProjectId,
            WorkspaceId = workspace.Id,
            Slug = slug,
            Name = name,
            Description = description,
            TemplateId = templateId,
            LifecycleStatus = "active",
            Revision = 1,
            CreatedAt = now,
            UpdatedAt = now,
        };
        // The record is validated before anything is stored, so nothing is written when it fails.
        var record = ToRecord(definition);
        Validate(record);
        if (string.IsNullOrWhiteSpace(name)) throw new WorkflowVNextValidationException([new WorkflowDiagnostic("error", "missing_name", "A definition needs a name.", "/name")]);
        // DeepClone leaves the caller's node untouched. The default graph is a blank manual job
        // with no nodes or edges.
        var graphNode = graph?.DeepClone() ?? new JsonObject
        {
            ["name"] = name,
            ["executionProfile"] = "job",
            ["trigger"] = new JsonObject { ["kind"] = "manual" },
            ["nodes"] = new JsonArray(),
            ["edges"] = new JsonArray(),
        };
        // A supplied graph that is an array or a plain value is refused. The default graph is
        // always an object.
        if (graphNode is not JsonObject) throw new WorkflowVNextValidationException([new WorkflowDiagnostic("error", "graph_not_object", "The draft graph must be an object.", "/graph")]);
        var draft = new CellWorkflowVNextDraft
        {
            Id = NewId("wdraft_"),
            AccountId = accountId,
            ProjectId = workspace.ProjectId,
            WorkspaceId = workspace.Id,
            DefinitionId = definition.Id,
            GraphJson = graphNode.ToJsonString(),
            Revision = 1,
            CreatedAt = now,
            UpdatedAt = now,
        };
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The slug check ignores lifecycle state, so a slug stays taken after its definition is
        // archived or deleted.
        if (await db.WorkflowVNextDefinitions.AnyAsync(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.Slug == slug, cancellationToken))
        {
            throw new WorkflowVNextConflictException("workflow_vnext_slug_taken", null);
        }
        // The definition, its draft and the first draft revision are written in one SaveChanges.
        db.WorkflowVNextDefinitions.Add(definition);
        db.WorkflowVNextDrafts.Add(draft);
        db.WorkflowVNextDraftRevisions.Add(DraftRevision(draft));
        await db.SaveChangesAsync(cancellationToken);
        return record;
    }

    public async Task<WorkflowVNextDefinitionRecord?> GetDefinitionAsync(string accountId, string definitionId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowVNextDefinitions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == definitionId && item.LifecycleStatus != "deleted", cancellationToken);
        return row is null ? null : ToRecord(row);
    }

    /// <summary>Renames or re-describes an active definition; null fields stay as they are.</summary>
    public async Task<WorkflowVNextDefinitionRecord> UpdateDefinitionAsync(string accountId, string definitionId, string? ifMatch, string? name, string? description, string? slug, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await RequireDefinitionAsync(db, accountId, definitionId, cancellationToken);
        // The tag is checked before the lifecycle state, so a stale tag on an archived definition
        // reports a tag mismatch.
        RequireMatch(ifMatch, ETag("definition", row.Id, row.Revision));
        if (row.LifecycleStatus != "active") throw new WorkflowVNextConflictException("workflow_definition_archived", ETag("definition", row.Id, row.Revision));
        // A changed slug must be free in the workspace among definitions of any lifecycle state.
        // Keeping the same slug skips the query.
        if (slug is not null && slug != row.Slug
            && await db.WorkflowVNextDefinitions.AnyAsync(item => item.AccountId == accountId && item.WorkspaceId == row.WorkspaceId && item.Slug == slug, cancellationToken))
        {
            throw new WorkflowVNextConflictException("workflow_vnext_slug_taken", ETag("definition", row.Id, row.Revision));
        }
        // A null argument leaves its field unchanged, so this method can set the description to ""
        // but never to null.
        row.Name = name ?? row.Name;
        row.Description = description ?? row.Description;
        row.Slug = slug ?? row.Slug;
        row.Revision++;
        // UpdatedAt never falls below CreatedAt, even when the clock is behind the stored value.
        row.UpdatedAt = Math.Max(Now(), row.CreatedAt);
        var record = ToRecord(row);
        // The record is validated after the change but before saving; on failure nothing is saved.
        Validate(record);
        await db.SaveChangesAsync(cancellationToken);
        return record;
    }

    public async Task<WorkflowVNextDefinitionRecord> ArchiveDefinitionAsync(string accountId, string definitionId, string? ifMatch, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await RequireDefinitionAsync(db, accountId, definitionId, cancellationToken);
        RequireMatch(ifMatch, ETag("definition", row.Id, row.Revision));
        // Archiving a definition that is not active is a no-op, and the definition comes back with
        // its current tag.
        if (row.LifecycleStatus == "active")
        {
            var now = Math.Max(Now(), row.CreatedAt);
            row.LifecycleStatus = "archived";
            row.ArchivedAt = now;
            row.UpdatedAt = now;
            row.Revision++;
            await db.SaveChangesAsync(cancellationToken);
        }
        return ToRecord(row);
    }

    public async Task<WorkflowVNextDraftRecord?> GetDraftAsync(string accountId, string definitionId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowVNextDrafts.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.DefinitionId == definitionId, cancellationToken);
        return row is null ? null : ToRecord(row);
    }

    /// <summary>Replaces the draft graph and keeps the former one as a draft revision.</summary>
    public async Task<WorkflowVNextDraftRecord> SaveDraftAsync(string accountId, string definitionId, string? ifMatch, JsonNode? graph, CancellationToken cancellationToken)
    {
        // A null or non-object graph is refused before any read.
        if (graph is not JsonObject) throw new WorkflowVNextValidationException([new WorkflowDiagnostic("error", "graph_not_object", "The draft graph must be an object.", "/graph")]);
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var definition = await RequireDefinitionAsync(db, accountId, definitionId, cancellationToken);
        if (definition.LifecycleStatus != "active") throw new WorkflowVNextConflictException("workflow_definition_archived", null);
        var row = await db.WorkflowVNextDrafts
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.DefinitionId == definitionId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        RequireMatch(ifMatch, ETag("draft", row.Id, row.Revision));
        row.GraphJson = graph.ToJsonString();
        row.Revision++;
        row.UpdatedAt = Math.Max(Now(), row.CreatedAt);
        // The revision row is taken after the update, so it holds the new graph at the new
        // revision. The former graph stays in the row written at its own revision.
        db.WorkflowVNextDraftRevisions.Add(DraftRevision(row));
        await db.SaveChangesAsync(cancellationToken);
        return ToRecord(row);
    }

    public async Task<IReadOnlyList<WorkflowVNextVersionRecord>> ListVersionsAsync(string accountId, string definitionId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Newest version first.
        var rows = await db.WorkflowVNextPublishedVersions.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.DefinitionId == definitionId)
            .OrderByDescending(row => row.VersionNumber)
            .ToListAsync(cancellationToken);
        return rows.Select(ToRecord).ToArray();
    }

    /// <summary>
    /// Publishes the current draft as the next immutable version. The If-Match tag names the draft
    /// that was reviewed; the version must pass the published-version contract, which is stricter
    /// than a draft (at least one node, one trigger, an execution profile).
    /// </summary>
    public async Task<WorkflowVNextVersionRecord> PublishSupportedVersionAsync(string accountId, string definitionId, string? ifMatch, JsonNode? runtime, JsonNode? permissions, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var definition = await RequireDefinitionAsync(db, accountId, definitionId, cancellationToken);
        if (definition.LifecycleStatus != "active") throw new WorkflowVNextConflictException("workflow_definition_archived", null);
        var draft = await db.WorkflowVNextDrafts.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.DefinitionId == definitionId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        // A null If-Match publishes whatever draft is current.
        RequireMatch(ifMatch, ETag("draft", draft.Id, draft.Revision));
        // TypeScript custom-code nodes are compiled before the version is stored; a type error
        // refuses the publish with the compiler's diagnostics, and the runtime carries the manifest
        // of the stored components.
        var graph = JsonNode.Parse(draft.GraphJson) as JsonObject ?? new JsonObject();
        // Without a TypeScript publication, a draft holding a TypeScript custom-code node is
        // refused. Any other graph keeps the runtime it was given.
        if (_typeScript is not null)
        {
            // The runtime returned by PrepareAsync replaces the given one and is what the version
            // stores.
            try { runtime = await _typeScript.PrepareAsync(accountId, graph, runtime, cancellationToken); }
            catch (WorkflowVNextTypeScriptPublicationException exception)
            {
                throw new WorkflowVNextValidationException([new WorkflowDiagnostic(exception.Code, "The TypeScript nodes could not be published.", "error", "/nodes")]);
            }
        }
        else if (graph["nodes"] is JsonArray graphNodes && graphNodes.OfType<JsonObject>().Any(node =>
            node["kind"]?.GetValue<string>() == "custom-code" && node["codeLanguage"]?.GetValue<string>() == "typescript"))
        {
            throw new WorkflowVNextValidationException([new WorkflowDiagnostic("workflow_typescript_runtime_unavailable", "This server does not have the Workflow TypeScript toolchain installed.", "error", "/nodes")]);
        }
        // Each bound workflow-extension-node keeps a snapshot of its binding in the version graph
        // ("publishedExtensionBindings"), so the version is read against the binding it was
        // published with, not against later draft state.
        var graphJson = draft.GraphJson;
        // Text reads a property only when it is a JSON string, so a kind or id of any other type
        // never matches.
        var extensionNodes = ((graph["nodes"] as JsonArray)?.OfType<JsonObject>() ?? [])
            .Where(node => Text(node, "kind") == "workflow-extension-node").ToArray();
        static string? Text(JsonObject node, string property) =>
            node[property]?.GetValueKind() == JsonValueKind.String ? node[property]!.GetValue<string>() : null;
        var snapshots = new JsonArray();
        foreach (var binding in await db.WorkflowVNextExtensionNodeBindings.AsNoTracking()
            .Where(item => item.AccountId == accountId && item.DefinitionId == definitionId)
            .OrderBy(item => item.NodeId)
            .ToListAsync(cancellationToken))
        {
            // A binding is snapshotted only when a node in this draft has its node id and names
            // its binding id. Bindings whose node is gone are left out. Empty secret slots are
            // snapshotted as {}.
            if (!extensionNodes.Any(node => Text(node, "id") == binding.NodeId && Text(node, "bindingId") == binding.Id)) continue;
            snapshots.Add(new JsonObject
            {
                ["nodeId"] = binding.NodeId,
                ["bindingId"] = binding.Id,
                ["accountId"] = binding.AccountId,
                ["projectId"] = binding.ProjectId,
                ["definitionId"] = binding.DefinitionId,
                ["packageId"] = binding.PackageId,
                ["packageVersion"] = binding.PackageVersion,
                ["packageDigest"] = binding.PackageDigest,
                ["contributionId"] = binding.ContributionId,
                ["inputSchema"] = JsonNode.Parse(binding.InputSchemaJson),
                ["outputSchema"] = JsonNode.Parse(binding.OutputSchemaJson),
                ["configuration"] = JsonNode.Parse(binding.ConfigurationJson),
                ["secretSlots"] = JsonNode.Parse(string.IsNullOrWhiteSpace(binding.SecretSlotsJson) ? "{}" : binding.SecretSlotsJson),
            });
        }
        // With no snapshot, the draft text is stored as it is. With snapshots, the graph is
        // serialized again, and the hash covers that new text.
        if (snapshots.Count > 0)
        {
            graph["publishedExtensionBindings"] = snapshots;
            graphJson = graph.ToJsonString();
        }
        // The next version number is the highest so far plus one, so the first version is 1.
        var last = await db.WorkflowVNextPublishedVersions
            .Where(row => row.AccountId == accountId && row.DefinitionId == definitionId)
            .MaxAsync(row => (long?)row.VersionNumber, cancellationToken) ?? 0;
        // ContentHash is the SHA-256 of the stored graph's UTF-8 text as 64 lowercase hex digits.
        // The version's tag is built from it.
        var row = new CellWorkflowVNextPublishedVersion
        {
            Id = NewId("wver_"),
            AccountId = accountId,
            ProjectId = definition.ProjectId,
            WorkspaceId = definition.WorkspaceId,
            DefinitionId = definitionId,
            VersionNumber = last + 1,
            Immutable = true,
            GraphJson = graphJson,
            ContentHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(graphJson))).ToLowerInvariant(),
            RuntimeJson = runtime?.ToJsonString(),
            PermissionsJson = permissions?.ToJsonString(),
            CreatedAt = Now(),
        };
        var record = ToRecord(row);
        Validate(record);
        db.WorkflowVNextPublishedVersions.Add(row);
        await db.SaveChangesAsync(cancellationToken);
        return record;
    }

    public async Task<WorkflowVNextVersionRecord?> GetVersionAsync(string accountId, string versionId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowVNextPublishedVersions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == versionId, cancellationToken);
        return row is null ? null : ToRecord(row);
    }

    /// <summary>Deletes a version that no instance and no run refers to.</summary>
    public async Task DeleteVersionAsync(string accountId, string versionId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Any instance, run or instance-version binding blocks deletion, whatever its lifecycle
        // state.
        var row = await db.WorkflowVNextPublishedVersions
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == versionId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        if (await db.WorkflowVNextInstances.AnyAsync(item => item.AccountId == accountId && item.VersionId == versionId, cancellationToken)
            || await db.WorkflowVNextRuns.AnyAsync(item => item.AccountId == accountId && item.VersionId == versionId, cancellationToken)
            || await db.WorkflowVNextInstanceVersionBindings.AnyAsync(item => item.AccountId == accountId && item.VersionId == versionId, cancellationToken))
        {
            throw new WorkflowVNextConflictException("workflow_version_referenced", ETag("published-version", row.Id, row.ContentHash));
        }
        db.WorkflowVNextPublishedVersions.Remove(row);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<WorkflowVNextInstanceRecord>> ListInstancesAsync(string accountId, string workspaceId, string? definitionId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Deleted instances are hidden. A null or empty definitionId lists the instances of every
        // definition.
        var query = db.WorkflowVNextInstances.AsNoTracking().Include(row => row.Trigger)
            .Where(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.LifecycleStatus != "deleted");
        if (!string.IsNullOrEmpty(definitionId)) query = query.Where(row => row.DefinitionId == definitionId);
        var rows = await query.OrderBy(row => row.Slug).ToListAsync(cancellationToken);
        return rows.Select(ToRecord).ToArray();
    }

    /// <summary>
    /// Binds a published version of the definition as a configured instance with its trigger. An
    /// extension event trigger keeps the publisher binding and the consent of the authorizing
    /// application and principal.
    /// </summary>
    public async Task<WorkflowVNextInstanceRecord> CreateInstanceAsync(
        string accountId,
        string definitionId,
        string versionId,
        string slug,
        JsonNode trigger,
        JsonNode? instanceInputs = null,
        JsonNode? concurrency = null,
        string desiredState = "configured",
        string? legacyWorkflowId = null,
        CancellationToken token = default,
        string existingOperationId = "bind",
        WorkflowPublisherEventBinding? publisherBinding = null,
        string? authorizingApplicationId = null,
        string? authorizingPrincipalId = null,
        string? projectId = null,
        string? workspaceId = null,
        string ownershipMode = "configured",
        string? sourceInstallation = null)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(token);
        var definition = await RequireDefinitionAsync(db, accountId, definitionId, token);
        if (definition.LifecycleStatus != "active") throw new WorkflowVNextConflictException("workflow_definition_archived", null);
        // The version must belong to this definition; a version of another definition reads as
        // missing.
        var version = await db.WorkflowVNextPublishedVersions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == versionId && item.DefinitionId == definitionId, token)
            ?? throw new WorkflowVNextNotFoundException();
        var now = Now();
        // A trigger without a kind is stored with an empty kind.
        var kind = trigger["kind"]?.GetValue<string>() ?? string.Empty;
        var row = new CellWorkflowVNextInstance
        {
            Id = NewId("winst_"),
            AccountId = accountId,
            ProjectId = projectId ?? definition.ProjectId,
            WorkspaceId = workspaceId ?? definition.WorkspaceId,
            DefinitionId = definitionId,
            VersionId = version.Id,
            Slug = slug,
            InstanceInputsJson = instanceInputs?.ToJsonString(),
            ConcurrencyJson = concurrency?.ToJsonString(),
            LegacyWorkflowId = legacyWorkflowId,
            LifecycleStatus = "active",
            DesiredState = desiredState,
            Revision = 1,
            CreatedAt = now,
            UpdatedAt = now,
        };
        // A schedule trigger keeps its cron, timezone and full JSON, and an event trigger keeps
        // its full JSON as source config. The consent fields are filled only when a publisher
        // binding is given; otherwise the authorizing ids are dropped.
        row.Trigger = new CellWorkflowVNextInstanceTrigger
        {
            Id = NewId("witrig_"),
            AccountId = accountId,
            InstanceId = row.Id,
            Kind = kind,
            Cron = kind == "schedule" ? trigger["cron"]?.GetValue<string>() : null,
            Timezone = kind == "schedule" ? trigger["timezone"]?.GetValue<string>() : null,
            ScheduleJson = kind == "schedule" ? trigger.ToJsonString() : null,
            SourceKind = trigger["source"]?["kind"]?.GetValue<string>(),
            SourceId = trigger["source"]?["id"]?.GetValue<string>(),
            SourceConfigJson = kind == "event" ? trigger.ToJsonString() : null,
            PublisherPackageId = publisherBinding?.PackageId,
            PublisherEventType = publisherBinding?.EventType,
            PublisherSchemaVersion = publisherBinding?.SchemaVersion,
            PublisherScope = publisherBinding?.Scope,
            PublisherPackageDigest = publisherBinding?.PackageDigest,
            ConsentApplicationId = publisherBinding is null ? null : authorizingApplicationId,
            ConsentedByPrincipalId = publisherBinding is null ? null : authorizingPrincipalId,
            ConsentedAt = publisherBinding is null ? null : now,
            CreatedAt = now,
            UpdatedAt = now,
        };
        var record = ToRecord(row);
        Validate(record);
        // Slug uniqueness counts instances of any lifecycle state in the target workspace, which
        // may be the override rather than the definition's.
        if (await db.WorkflowVNextInstances.AnyAsync(item => item.AccountId == accountId && item.WorkspaceId == row.WorkspaceId && item.Slug == slug, token))
        {
            throw new WorkflowVNextConflictException("workflow_vnext_slug_taken", null);
        }
        db.WorkflowVNextInstances.Add(row);
        // Every instance starts with a binding row to its version, with existingOperationId stored
        // as the binding kind. That row also blocks deleting the version.
        db.WorkflowVNextInstanceVersionBindings.Add(new CellWorkflowVNextInstanceVersionBinding
        {
            Id = NewId("wbind_"),
            AccountId = accountId,
            InstanceId = row.Id,
            VersionId = version.Id,
            BindingKind = existingOperationId,
            BoundAt = now,
        });
        await db.SaveChangesAsync(token);
        return record;
    }

    public async Task<WorkflowVNextInstanceRecord?> GetInstanceAsync(string accountId, string instanceId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowVNextInstances.AsNoTracking().Include(item => item.Trigger)
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == instanceId && item.LifecycleStatus != "deleted", cancellationToken);
        return row is null ? null : ToRecord(row);
    }

    /// <summary>
    /// Queues a run of the instance's bound version with the given run inputs. A paused or stopping
    /// instance admits no new run.
    /// </summary>
    public async Task<WorkflowVNextRunRecord> CreateRunAsync(string accountId, string instanceId, JsonNode? inputs, string cause, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // This read is tracked because LastRunNumber on the instance is incremented.
        var instance = await db.WorkflowVNextInstances.Include(item => item.Trigger)
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == instanceId && item.LifecycleStatus == "active", cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        if (!WorkflowVNextLifecycle.AdmitsCreateRun(instance.DesiredState, instance.ObservedState))
        {
            throw new WorkflowVNextConflictException("workflow_instance_not_admitting_runs", ETag("configured-instance", instance.Id, instance.Revision));
        }
        var now = Now();
        // Run numbers count per instance from 1. The incremented counter and the new run are saved
        // together.
        instance.LastRunNumber++;
        // A missing or empty trigger kind records the run as manual. The instance inputs are
        // copied into the run, so later edits to the instance do not change it.
        var run = new CellWorkflowVNextRun
        {
            Id = NewId("wrun_"),
            AccountId = accountId,
            ProjectId = instance.ProjectId,
            WorkspaceId = instance.WorkspaceId,
            InstanceId = instance.Id,
            VersionId = instance.VersionId,
            ExecutionSourceKind = "published-version",
            ExecutionSourceId = instance.VersionId,
            RunNumber = instance.LastRunNumber,
            State = "queued",
            TriggerKind = instance.Trigger?.Kind is { Length: > 0 } kind ? kind : "manual",
            Cause = cause,
            InputSnapshotJson = inputs?.ToJsonString(),
            InstanceInputsSnapshotJson = instance.InstanceInputsJson,
            Revision = 1,
            CreatedAt = now,
            UpdatedAt = now,
        };
        var record = ToRecord(run);
        Validate(record);
        db.WorkflowVNextRuns.Add(run);
        await db.SaveChangesAsync(cancellationToken);
        return record;
    }

    public async Task<WorkflowVNextRunRecord?> GetRunAsync(string accountId, string runId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == runId, cancellationToken);
        return row is null ? null : ToRecord(row);
    }

    public async Task<IReadOnlyList<WorkflowVNextRunRecord>> ListRunsAsync(string accountId, string instanceId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Highest run number first.
        var rows = await db.WorkflowVNextRuns.AsNoTracking()
            .Where(item => item.AccountId == accountId && item.InstanceId == instanceId)
            .OrderByDescending(item => item.RunNumber)
            .ToListAsync(cancellationToken);
        return rows.Select(ToRecord).ToArray();
    }

    /// <summary>
    /// This query is tracked. Archived definitions are returned, and deleted ones throw not-found.
    /// </summary>
    private static async Task<CellWorkflowVNextDefinition> RequireDefinitionAsync(CellDbContext db, string accountId, string definitionId, CancellationToken cancellationToken)
        => await db.WorkflowVNextDefinitions
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == definitionId && item.LifecycleStatus != "deleted", cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();

    /// <summary>
    /// Built from the draft's current graph, revision and UpdatedAt, so it must be called after
    /// those are set.
    /// </summary>
    private static CellWorkflowVNextDraftRevision DraftRevision(CellWorkflowVNextDraft draft) => new()
    {
        Id = NewId("wdrev_"),
        AccountId = draft.AccountId,
        DefinitionId = draft.DefinitionId,
        DraftId = draft.Id,
        GraphJson = draft.GraphJson,
        Revision = draft.Revision,
        CreatedAt = draft.UpdatedAt,
    };

    /// <summary>
    /// checked throws OverflowException when the revision exceeds the int range.
    /// </summary>
    private static WorkflowVNextDefinitionRecord ToRecord(CellWorkflowVNextDefinition row) => new(
        WorkflowVNext.Contract, WorkflowVNext.ContractVersion, "definition", row.Id, row.Slug, row.Name, row.Description ?? string.Empty,
        new WorkflowVNextOwner(row.AccountId, row.ProjectId, row.WorkspaceId), ETag("definition", row.Id, row.Revision), checked((int)row.Revision),
        row.TemplateId ?? string.Empty, row.LegacyCatalogId ?? string.Empty, row.LifecycleStatus, row.CreatedAt, row.UpdatedAt, row.ArchivedAt);

    private static WorkflowVNextDraftRecord ToRecord(CellWorkflowVNextDraft row) => new(
        WorkflowVNext.Contract, WorkflowVNext.ContractVersion, "draft", row.Id, row.DefinitionId, checked((int)row.Revision),
        ETag("draft", row.Id, row.Revision), Element(row.GraphJson), row.CreatedAt, row.UpdatedAt);

    private static WorkflowVNextVersionRecord ToRecord(CellWorkflowVNextPublishedVersion row) => new(
        WorkflowVNext.Contract, WorkflowVNext.ContractVersion, "published-version", row.Id, row.DefinitionId, checked((int)row.VersionNumber),
        row.ContentHash, ETag("published-version", row.Id, row.ContentHash), row.Immutable, Element(row.GraphJson),
        OptionalElement(row.RuntimeJson), OptionalElement(row.PermissionsJson), row.CreatedAt);

    /// <summary>
    /// The trigger is read from the schedule JSON, then the event config, then a {"kind":…} object
    /// that says manual when there is no trigger row. A null ObservedState reads as the desired
    /// state.
    /// </summary>
    private static WorkflowVNextInstanceRecord ToRecord(CellWorkflowVNextInstance row) => new(
        WorkflowVNext.Contract, WorkflowVNext.ContractVersion, "configured-instance", row.Id, row.Slug, row.DefinitionId, row.VersionId,
        new WorkflowVNextOwner(row.AccountId, row.ProjectId, row.WorkspaceId), ETag("configured-instance", row.Id, row.Revision), checked((int)row.Revision),
        Element(row.Trigger?.ScheduleJson ?? row.Trigger?.SourceConfigJson ?? new JsonObject { ["kind"] = row.Trigger?.Kind ?? "manual" }.ToJsonString()),
        OptionalElement(row.InstanceInputsJson), OptionalElement(row.ConcurrencyJson), row.LifecycleStatus, row.DesiredState,
        row.ObservedState ?? row.DesiredState, row.LegacyWorkflowId, row.CreatedAt, row.UpdatedAt);

    /// <summary>
    /// A null instance id, version id, source id or cause reads as an empty string.
    /// </summary>
    private static WorkflowVNextRunRecord ToRecord(CellWorkflowVNextRun row) => new(
        WorkflowVNext.Contract, WorkflowVNext.ContractVersion, "run", row.Id, row.InstanceId ?? string.Empty, row.VersionId ?? string.Empty,
        row.ExecutionSourceKind, row.ExecutionSourceId ?? string.Empty, new WorkflowVNextOwner(row.AccountId, row.ProjectId, row.WorkspaceId),
        row.State, row.TriggerKind, OptionalElement(row.InputSnapshotJson), row.Cause ?? string.Empty, ETag("run", row.Id, row.Revision),
        row.CreatedAt, row.UpdatedAt, row.FinishedAt, row.ParentActivationId, row.Outcome, OptionalElement(row.ErrorJson),
        OptionalElement(row.ResultJson), row.RunNumber);
}
