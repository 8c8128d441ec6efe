using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Portable packages: the source of a draft or published version, the exports registered from
/// published versions (workflow_package_exports) and the imports staged and applied in a
/// workspace (workflow_package_imports).
/// </summary>
internal sealed partial class WorkflowVNextStore
{
    /// <summary>A finite job graph: an object whose executionProfile is absent or "job".</summary>
    public static bool IsPackageJobGraph(string graphJson)
    {
        // Malformed JSON throws instead of returning false. The document is disposed on return, so
        // the root element is read only inside this method.
        using var document = JsonDocument.Parse(graphJson);
        var graph = document.RootElement;
        if (graph.ValueKind != JsonValueKind.Object) return false;
        // A missing executionProfile counts as a job. A present one must be exactly the string
        // "job", so a null or non-string value means it is not a job.
        return !graph.TryGetProperty("executionProfile", out var profile)
            || profile.ValueKind == JsonValueKind.String && profile.GetString() == "job";
    }

    /// <summary>A composite descriptor whose context is a finite job.</summary>
    public static bool IsPackageFiniteJobDescriptor(JsonElement descriptor) =>
        descriptor.ValueKind == JsonValueKind.Object
        && descriptor.TryGetProperty("kind", out var kind) && kind.GetString() == "composite"
        && descriptor.TryGetProperty("context", out var context) && context.ValueKind == JsonValueKind.Object
        && context.TryGetProperty("kind", out var contextKind) && contextKind.GetString() == "job"
        && context.TryGetProperty("lifetime", out var lifetime) && lifetime.GetString() == "finite";

    /// <summary>An input schema a workflow tool node can project: a JSON object schema of type "object".</summary>
    public static void ValidateWorkflowToolInputSchema(JsonElement schema)
    {
        // The schema must be an object whose type is the string "object". A missing type, a type
        // given as an array, or a non-object schema is refused with the same code.
        if (schema.ValueKind != JsonValueKind.Object
            || !schema.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || type.GetString() != "object")
            throw new InvalidOperationException("workflow_tool_input_schema_unsupported");
        // properties may be absent. When present it must be an object, so an array or null value
        // is refused.
        if (schema.TryGetProperty("properties", out var properties) && properties.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("workflow_tool_input_schema_unsupported");
    }

    /// <summary>
    /// Unlike the input check, this does not inspect properties; only the top-level object type is
    /// required.
    /// </summary>
    public static void ValidateWorkflowToolOutputSchema(JsonElement schema)
    {
        if (schema.ValueKind != JsonValueKind.Object
            || !schema.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || type.GetString() != "object")
            throw new InvalidOperationException("workflow_tool_output_schema_unsupported");
    }

    /// <summary>
    /// The stored configuration of an extension node, kept to the properties the tool's input
    /// schema declares and the node does not bind from its inputs, as canonical JSON.
    /// </summary>
    public static string CanonicalizeSafeExtensionConfiguration(JsonElement inputSchema, JsonElement configuration, JsonElement inputBindings)
    {
        // A missing or null configuration is stored as the canonical empty object instead of
        // failing.
        if (configuration.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return WorkflowPortablePackageContract.SerializeCanonical(JsonSerializer.SerializeToElement(new JsonObject()));
        // Any other non-object value, such as an array or a string, is refused.
        if (configuration.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("workflow_extension_configuration_invalid");
        // declared stays default (Undefined) when the schema has no object-valued properties.
        // Every configuration property then fails as undeclared.
        var declared = inputSchema.ValueKind == JsonValueKind.Object && inputSchema.TryGetProperty("properties", out var properties)
            && properties.ValueKind == JsonValueKind.Object ? properties : default;
        var safe = new JsonObject();
        foreach (var property in configuration.EnumerateObject())
        {
            // Every property must be declared, even one the input bindings will drop. A single
            // undeclared property refuses the whole configuration.
            if (declared.ValueKind != JsonValueKind.Object || !declared.TryGetProperty(property.Name, out _))
                throw new InvalidOperationException("workflow_extension_configuration_undeclared");
            // A property that is bound from the node's inputs is left out of the stored
            // configuration. Example: configuration {a:1,b:2} with bindings {b:…} stores {a:1}.
            if (inputBindings.ValueKind == JsonValueKind.Object && inputBindings.TryGetProperty(property.Name, out _)) continue;
            // The value is copied through its raw text, so the new node does not depend on the
            // configuration's document. A repeated name keeps its last value.
            safe[property.Name] = JsonNode.Parse(property.Value.GetRawText());
        }
        return WorkflowPortablePackageContract.SerializeCanonical(JsonSerializer.SerializeToElement(safe));
    }

    /// <summary>
    /// The source of a package: the draft of a definition (definitionId) or a published version
    /// (versionId), scoped to the account. Null when neither is found.
    /// </summary>
    public async Task<WorkflowPackageSourceData?> GetPackageSourceAsync(string accountId, string? definitionId, string? versionId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // versionId takes precedence, and definitionId is then ignored. A version that is not
        // found returns null; there is no fallback to the draft.
        if (versionId is not null)
        {
            var version = await db.WorkflowVNextPublishedVersions.AsNoTracking()
                .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == versionId, cancellationToken);
            if (version is null) return null;
            // The owning definition is looked up without a lifecycle filter, so a version whose
            // definition is deleted still resolves.
            var owner = await db.WorkflowVNextDefinitions.AsNoTracking()
                .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == version.DefinitionId, cancellationToken);
            if (owner is null) return null;
            return new WorkflowPackageSourceData("published-version",
                new WorkflowPackageExportDefinition(owner.Id, owner.Name, owner.Description!, ParseElement(version.GraphJson)),
                version.WorkspaceId, version.Id, ParseOptional(version.RunInputSchemaJson), ParseOptional(version.OutputSchemaJson), version.ContentHash);
        }
        // For a draft, a deleted definition reads as missing, while an archived one still
        // resolves. When both ids are null, nothing matches and the result is null.
        var definition = await db.WorkflowVNextDefinitions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == definitionId && row.LifecycleStatus != "deleted", cancellationToken);
        if (definition is null) return null;
        var draft = await db.WorkflowVNextDrafts.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.DefinitionId == definition.Id, cancellationToken);
        if (draft is null) return null;
        // A draft source has no version id, schemas or content hash; those slots are null.
        return new WorkflowPackageSourceData("draft",
            new WorkflowPackageExportDefinition(definition.Id, definition.Name, definition.Description!, ParseElement(draft.GraphJson)),
            definition.WorkspaceId, null!, null, null, null!);
    }

    /// <summary>
    /// For a definition created by an applied import, the resource bindings the package's root
    /// descriptor declared, by name; the graph is returned as it stands.
    /// </summary>
    public async Task<WorkflowPackageResourceReprojection> ReprojectImportedPackageResourcesAsync(string accountId, string workspaceId, string definitionId, JsonElement graph, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Several applied imports may name the same definition. Only the most recently updated one
        // is read.
        var import = await db.WorkflowPackageImports.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.AppliedDefinitionId == definitionId && row.Status == "applied")
            .OrderByDescending(row => row.UpdatedAt)
            .FirstOrDefaultAsync(cancellationToken);
        var declared = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // A definition that no applied import created yields no declared bindings and no
        // diagnostic.
        if (import is null) return new(graph, declared, null);
        var root = ParseElement(import.RootDescriptorJson);
        // A root descriptor without a resourceBindings array declares no bindings.
        if (root.TryGetProperty("resourceBindings", out var bindings) && bindings.ValueKind == JsonValueKind.Array)
        {
            foreach (var binding in bindings.EnumerateArray())
            {
                // The first binding that is not an object with a string name stops the scan. The
                // bindings gathered before it are returned together with the error diagnostic.
                if (binding.ValueKind != JsonValueKind.Object || !binding.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String)
                    return new(graph, declared, new WorkflowDiagnostic("portable_resource_binding_invalid", "The imported package declares a resource binding without a name.", "error", "/interfaces/resourceBindings"));
                // A repeated name keeps the last binding. Clone detaches the element from root.
                declared[name.GetString()!] = binding.Clone();
            }
        }
        return new(graph, declared, null);
    }

    /// <summary>The local resources of one kind ("project", "workspace", "target") the account may bind.</summary>
    public async Task<IReadOnlyList<WorkflowPackageResourceChoice>> ListPackageResourceChoicesAsync(string accountId, string resourceKind, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // An unknown kind yields an empty list, not an error. Targets are the distinct execution
        // environment ids of the account's workspaces, and each id also serves as the title.
        return resourceKind switch
        {
            "project" => await db.Projects.AsNoTracking().Where(row => row.AccountId == accountId).OrderBy(row => row.Id)
                .Select(row => new WorkflowPackageResourceChoice(row.Id, row.Title, "project")).ToArrayAsync(cancellationToken),
            "workspace" => await db.Workspaces.AsNoTracking().Where(row => row.AccountId == accountId).OrderBy(row => row.Id)
                .Select(row => new WorkflowPackageResourceChoice(row.Id, row.Title, "workspace")).ToArrayAsync(cancellationToken),
            "target" => await db.Workspaces.AsNoTracking().Where(row => row.AccountId == accountId).OrderBy(row => row.ExecutionEnvironmentId)
                .Select(row => row.ExecutionEnvironmentId).Distinct()
                .Select(id => new WorkflowPackageResourceChoice(id, id, "target")).ToArrayAsync(cancellationToken),
            _ => [],
        };
    }

    // ---- exports ----

    /// <summary>Every export of the workspace, active and revoked, as stored rows.</summary>
    public async Task<IReadOnlyList<CellWorkflowPackageExport>> ListPackageExportAuthorityAsync(string accountId, string workspaceId, CancellationToken cancellationToken)
    {
        // Revoked rows are included. Ordering by creation time, with ties broken by id, gives a
        // stable order.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.WorkflowPackageExports.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.WorkspaceId == workspaceId)
            .OrderBy(row => row.CreatedAt).ThenBy(row => row.Id)
            .ToArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the same rows as ListPackageExportAuthorityAsync, revoked exports included.
    /// </summary>
    public Task<IReadOnlyList<CellWorkflowPackageExport>> ListPackageExportsAsync(string accountId, string workspaceId, CancellationToken cancellationToken) =>
        ListPackageExportAuthorityAsync(accountId, workspaceId, cancellationToken);

    /// <summary>Stores the package built from a published version as an active export of its workspace.</summary>
    public async Task<CellWorkflowPackageExport> RegisterPackageExportAsync(string accountId, string versionId, WorkflowPackageExportRequest request, JsonElement package, JsonElement rootDescriptor, string? sourceImportId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The version is found by account only. The export goes to the version's own workspace and
        // project.
        var version = await db.WorkflowVNextPublishedVersions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == versionId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        // rootDescriptor must carry identity.digest. GetProperty throws KeyNotFoundException when
        // either is missing, and GetString throws when the digest is not a string or null.
        var identity = rootDescriptor.GetProperty("identity");
        // A null, empty or whitespace visibility becomes "workspace".
        var visibility = string.IsNullOrWhiteSpace(request.Visibility) ? "workspace" : request.Visibility;
        var digest = identity.GetProperty("digest").GetString()!;
        // The parts are joined with colons. Example: workspace ws1, package pkg, version 1.0.0,
        // export main, interface 2 give "ws1:pkg:1.0.0:main:2".
        var scopeKey = $"{version.WorkspaceId}:{request.PackageId}:{request.Version}:{request.ExportName}:{request.InterfaceVersion}";
        // Only an active export blocks the key, so a key whose export was revoked can be
        // registered again.
        if (await db.WorkflowPackageExports.AnyAsync(row => row.AccountId == accountId && row.ScopeKey == scopeKey && row.State == "active", cancellationToken))
            throw new WorkflowVNextConflictException("workflow_package_export_exists", scopeKey);
        // One timestamp serves as both CreatedAt (Unix milliseconds) and ExportedAt (the same
        // instant as ISO 8601 round-trip text).
        var now = Now();
        var row = new CellWorkflowPackageExport
        {
            Id = NewId("wpexport_"),
            AccountId = accountId,
            WorkspaceId = version.WorkspaceId,
            ProjectId = version.ProjectId,
            DefinitionId = version.DefinitionId,
            VersionId = version.Id,
            PackageId = request.PackageId,
            PackageVersion = request.Version,
            ExportName = request.ExportName,
            InterfaceVersion = request.InterfaceVersion,
            IdentityDigest = digest,
            Visibility = visibility,
            ScopeKey = scopeKey,
            State = "active",
            DescriptorJson = rootDescriptor.GetRawText(),
            PackageJson = package.GetRawText(),
            ExportedAt = DateTimeOffset.FromUnixTimeMilliseconds(now).ToString("O"),
            CreatedAt = now,
            SourceImportId = sourceImportId,
        };
        db.WorkflowPackageExports.Add(row);
        await db.SaveChangesAsync(cancellationToken);
        return row;
    }

    /// <summary>
    /// Identity is read again from the stored descriptor JSON. A descriptor without identity throws
    /// KeyNotFoundException.
    /// </summary>
    public static WorkflowPackageExportRegistration ToPackageExportRegistration(CellWorkflowPackageExport row)
    {
        var descriptor = ParseElement(row.DescriptorJson);
        return new(row.Id, row.WorkspaceId, row.Visibility, descriptor.GetProperty("identity").Clone(), descriptor,
            row.VersionId, row.CreatedAt, row.DefinitionId, row.PackageId, row.PackageVersion, row.ExportName,
            row.InterfaceVersion, row.IdentityDigest, row.State, row.SourceImportId!, row.RevokedAt);
    }

    /// <summary>One export with its package, or null outside the account and workspace.</summary>
    public async Task<WorkflowPackageExportResponse?> GetPackageExportAsync(string accountId, string workspaceId, string exportId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowPackageExports.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.WorkspaceId == workspaceId && item.Id == exportId, cancellationToken);
        // An export outside the account or workspace returns null rather than throwing.
        return row is null ? null : new WorkflowPackageExportResponse(ToPackageExportRegistration(row), ParseElement(row.PackageJson));
    }

    /// <summary>Marks an export revoked (once); null when there is no such export.</summary>
    public async Task<CellWorkflowPackageExport?> RevokePackageExportAsync(string accountId, string workspaceId, string exportId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // This query is tracked because the row may be updated below.
        var row = await db.WorkflowPackageExports
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.WorkspaceId == workspaceId && item.Id == exportId, cancellationToken);
        if (row is null) return null;
        // Revoking an export that is already revoked writes nothing and keeps the first RevokedAt.
        if (row.State != "revoked")
        {
            row.State = "revoked";
            row.RevokedAt = Now();
            await db.SaveChangesAsync(cancellationToken);
        }
        return row;
    }

    // ---- imports ----

    public async Task<IReadOnlyList<WorkflowPackageImportSummary>> ListPackageImportsAsync(string accountId, string workspaceId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await db.WorkflowPackageImports.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.WorkspaceId == workspaceId)
            .OrderBy(row => row.CreatedAt).ThenBy(row => row.Id)
            .ToArrayAsync(cancellationToken);
        // Each row goes through the full record conversion, which parses the stored descriptor and
        // package. Malformed stored JSON therefore throws for the whole list.
        return rows.Select(row =>
        {
            var record = ToPackageImportRecord(row);
            return new WorkflowPackageImportSummary(record.Id, record.WorkspaceId, record.Status, record.PackageName, record.PackageDigest,
                record.RootIdentity, record.Revision, record.Etag, record.CreatedAt, record.UpdatedAt, record.DefinitionId);
        }).ToArray();
    }

    public async Task<WorkflowPackageImportRecord?> GetPackageImportAsync(string accountId, string workspaceId, string importId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowPackageImports.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.WorkspaceId == workspaceId && item.Id == importId, cancellationToken);
        return row is null ? null : ToPackageImportRecord(row);
    }

    /// <summary>The graph an applied import created its definition with.</summary>
    public async Task<string?> GetAppliedPackageImportGraphAsync(string accountId, string workspaceId, string importId, string definitionId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Returns null unless the import is applied and its applied definition matches. A staged
        // import, or one applied to another definition, reads as missing.
        return await db.WorkflowPackageImports.AsNoTracking()
            .Where(item => item.AccountId == accountId && item.WorkspaceId == workspaceId && item.Id == importId
                && item.Status == "applied" && item.AppliedDefinitionId == definitionId)
            .Select(item => item.AppliedGraphJson)
            .SingleOrDefaultAsync(cancellationToken);
    }

    /// <summary>Parses and stores a package in the workspace as a "staged" import.</summary>
    public async Task<WorkflowPackageImportRecord> StagePackageImportAsync(string accountId, string workspaceId, JsonElement package, CancellationToken cancellationToken)
    {
        // The workspace is checked first, so a missing workspace throws not-found before the
        // package is parsed.
        var workspace = await RequireWorkspaceAsync(accountId, workspaceId, cancellationToken);
        // An invalid package throws a validation exception before anything is written.
        var parsed = ParsePackage(package);
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var now = Now();
        var row = new CellWorkflowPackageImport
        {
            Id = NewId("wpimport_"),
            AccountId = accountId,
            WorkspaceId = workspace.Id,
            ProjectId = workspace.ProjectId,
            Status = "staged",
            Revision = 1,
            StagedAt = DateTimeOffset.FromUnixTimeMilliseconds(now).UtcDateTime,
            CreatedAt = now,
        };
        // SetPackage builds the ETag from Id and Revision, so both must already be set.
        SetPackage(row, parsed, now);
        db.WorkflowPackageImports.Add(row);
        await db.SaveChangesAsync(cancellationToken);
        return ToPackageImportRecord(row);
    }

    /// <summary>Replaces the package of a staged import under If-Match.</summary>
    public async Task<WorkflowPackageImportRecord> UpdatePackageImportAsync(string accountId, string workspaceId, string importId, string? ifMatch, JsonElement package, CancellationToken cancellationToken)
    {
        // The package is parsed before the row is read. An invalid package is therefore refused
        // even when the import is missing or the tag is stale.
        var parsed = ParsePackage(package);
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowPackageImports
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.WorkspaceId == workspaceId && item.Id == importId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        // A null If-Match skips the tag check. A stale tag fails before the status is checked.
        RequireMatch(ifMatch, row.ETag);
        if (row.Status != "staged") throw new WorkflowVNextConflictException("workflow_package_import_already_applied", row.ETag);
        // The revision must be bumped before SetPackage so that the new ETag carries it.
        row.Revision++;
        SetPackage(row, parsed, Now());
        await db.SaveChangesAsync(cancellationToken);
        return ToPackageImportRecord(row);
    }

    /// <summary>
    /// Creates a new definition under the request's slug in the import's workspace from the
    /// package's definition (name, description, graph) and marks the import "applied". Each
    /// portable node is lowered to the local target chosen for it: a composite to a sub-workflow
    /// node calling the chosen instance at its version, an extension to a workflow-extension-node
    /// bound to the chosen installed contribution.
    /// </summary>
    public async Task<WorkflowPackageApplyResult> ApplyPackageImportAsync(string accountId, string workspaceId, string importId, string? ifMatch, string slug,
        IReadOnlyDictionary<string, WorkflowPackageApplyDependency> dependencies, IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> resourceMappings, CancellationToken cancellationToken)
    {
        // The tag and status are checked on an untracked read. The row is read again later, in a
        // new context, for the update.
        var current = await GetPackageImportAsync(accountId, workspaceId, importId, cancellationToken) ?? throw new WorkflowVNextNotFoundException();
        RequireMatch(ifMatch, current.Etag);
        if (current.Status != "staged") throw new WorkflowVNextConflictException("workflow_package_import_already_applied", current.Etag);
        var definition = current.Package.GetProperty("definition");
        // A missing or non-string name falls back to the name stored at staging. That name is ""
        // when the package had none, and CreateDefinitionAsync refuses a blank name.
        var name = definition.TryGetProperty("name", out var rawName) && rawName.ValueKind == JsonValueKind.String ? rawName.GetString()! : current.PackageName;
        var description = definition.TryGetProperty("description", out var rawDescription) && rawDescription.ValueKind == JsonValueKind.String ? rawDescription.GetString() : null;
        // graph must be present, or GetProperty throws. The graph is copied into a mutable node
        // tree so that its nodes can be rewritten.
        var graph = JsonNode.Parse(definition.GetProperty("graph").GetRawText())!;
        // A graph without a nodes array rewrites nothing, and entries that are not objects are
        // skipped.
        foreach (var node in (graph["nodes"] as JsonArray ?? []).OfType<JsonObject>())
        {
            // Only nodes whose id is a key in dependencies are rewritten; all others stay as
            // packaged. An id that is not a JSON string makes GetValue<string> throw.
            if (node["id"]?.GetValue<string>() is not { } nodeId || !dependencies.TryGetValue(nodeId, out var dependency)) continue;
            node.Remove("portableNode");
            // Any dependency kind other than "composite" becomes a workflow-extension-node.
            node["kind"] = dependency.Kind == "composite" ? "sub-workflow" : "workflow-extension-node";
            if (dependency.Kind != "composite") continue;
            // A composite node names the instance twice, as subWorkflow and as instanceId, and
            // pins the published version.
            node["subWorkflow"] = dependency.InstanceId;
            node["instanceId"] = dependency.InstanceId;
            node["versionId"] = dependency.PublishedVersionId;
        }
        // The definition, each extension binding and the import update are saved separately. A
        // failure after this point leaves the new definition in place while the import stays
        // staged.
        var created = await CreateDefinitionAsync(accountId, workspaceId, slug, name, description, graph, null, cancellationToken);
        // Only extension dependencies are bound here. InputSchema and OutputSchema must be set,
        // since .Value throws on null.
        foreach (var (nodeId, dependency) in dependencies.Where(item => item.Value.Kind == "extension"))
            await BindExtensionNodeAsync(accountId, created.Id, nodeId, null, dependency.PackageId!, dependency.PackageVersion!, dependency.PackageDigest!,
                dependency.ContributionId!, dependency.InputSchema!.Value, dependency.OutputSchema!.Value, cancellationToken);
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowPackageImports
            .SingleAsync(item => item.AccountId == accountId && item.WorkspaceId == workspaceId && item.Id == importId, cancellationToken);
        // The draft is read after the bindings are made. AppliedGraphJson is therefore the draft
        // as it stands then, not the rewritten package graph.
        var draft = await db.WorkflowVNextDrafts.AsNoTracking()
            .SingleAsync(item => item.AccountId == accountId && item.DefinitionId == created.Id, cancellationToken);
        var now = Now();
        row.Status = "applied";
        row.AppliedDefinitionId = created.Id;
        row.AppliedGraphJson = draft.GraphJson;
        // The package's node ids are kept as they are in the created definition.
        var nodeIds = new JsonObject();
        // The map is built from the rewritten graph. Example: nodes "a" and "b" give
        // {"a":"a","b":"b"}.
        if (graph["nodes"] is JsonArray nodes)
            foreach (var id in nodes.OfType<JsonObject>().Select(node => node["id"]?.GetValue<string>()).OfType<string>())
                nodeIds[id] = id;
        row.AppliedNodeIdMapJson = nodeIds.ToJsonString();
        row.AppliedAt = DateTimeOffset.FromUnixTimeMilliseconds(now).UtcDateTime;
        // Bumping the revision and rebuilding the ETag makes any tag taken while the import was
        // staged stop matching.
        row.Revision++;
        row.UpdatedAt = now;
        row.ETag = ETag("package-import", row.Id, row.Revision);
        await db.SaveChangesAsync(cancellationToken);
        return new WorkflowPackageApplyResult(ToPackageImportRecord(row), created, ToRecord(draft));
    }

    /// <summary>The active instances in the workspace that run the given published version.</summary>
    public async Task<IReadOnlyList<WorkflowPackageInstanceCandidate>> ListPackageInstancesAsync(string accountId, string workspaceId, string versionId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Only active instances pinned to exactly this version are listed, ordered by slug.
        return await db.WorkflowVNextInstances.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.VersionId == versionId && row.LifecycleStatus == "active")
            .OrderBy(row => row.Slug)
            .Select(row => new WorkflowPackageInstanceCandidate(row.Id, row.VersionId, row.Slug))
            .ToArrayAsync(cancellationToken);
    }

    private static WorkflowPortablePackageResult ParsePackage(JsonElement package)
    {
        // The package size is capped at the contract's MaximumBytes.
        var parsed = WorkflowPortablePackageContract.TryParse(package, WorkflowPortablePackageContract.MaximumBytes);
        // A failure that comes with no diagnostics still throws, carrying a generic
        // workflow_package_invalid diagnostic at /package.
        if (!parsed.IsValid || parsed.RootDescriptor is null || parsed.Package is null)
            throw new WorkflowVNextValidationException(parsed.Diagnostics.Count > 0 ? parsed.Diagnostics
                : [new WorkflowDiagnostic("workflow_package_invalid", "The package is not a portable workflow package.", "error", "/package")]);
        return parsed;
    }

    /// <summary>
    /// The caller must have set Id and Revision first, because the ETag is built from them.
    /// </summary>
    private static void SetPackage(CellWorkflowPackageImport row, WorkflowPortablePackageResult parsed, long now)
    {
        var root = parsed.RootDescriptor!.Value;
        var definition = parsed.Package!.Value.GetProperty("definition");
        row.PackageJson = parsed.Package.Value.GetRawText();
        row.RootDescriptorJson = root.GetRawText();
        row.PackageDigest = root.GetProperty("identity").GetProperty("digest").GetString()!;
        // A package without a string name is stored with name "".
        row.PackageName = definition.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString()! : "";
        row.RootIdentityKey = parsed.RootIdentityKey;
        row.UpdatedAt = now;
        row.ETag = ETag("package-import", row.Id, row.Revision);
    }

    /// <summary>
    /// The stored descriptor and package are parsed on every call, and the descriptor must contain
    /// identity.
    /// </summary>
    private static WorkflowPackageImportRecord ToPackageImportRecord(CellWorkflowPackageImport row)
    {
        var root = ParseElement(row.RootDescriptorJson);
        return new(row.Id, row.WorkspaceId, row.Status, row.PackageName, row.PackageDigest, root.GetProperty("identity").Clone(),
            row.Revision, row.ETag, row.CreatedAt, row.UpdatedAt, row.AppliedDefinitionId!, ParseElement(row.PackageJson));
    }

    /// <summary>
    /// Clone copies the root out of the document, which is disposed on return, so the returned
    /// element stays valid.
    /// </summary>
    private static JsonElement ParseElement(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Null text stays null rather than becoming a JSON null element.
    /// </summary>
    private static JsonElement? ParseOptional(string? json) => json is null ? null : ParseElement(json);
}
