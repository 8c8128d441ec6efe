/*
 * Builds and resolves the catalog of event sources an account can subscribe to from workflows. It
 * draws on three sources: extension-declared events that still match the current publisher
 * declaration and carry an account publish grant, three fixed application events, and custom
 * events declared by emit-event nodes in the account's active, immutable published workflow
 * versions. ListAsync gathers all three kinds, then removes duplicates and sorts them.
 * TryResolveAsync looks up a single source by kind, id, event type and schema version.
 * MatchesEnvelope checks an incoming envelope's account, type, version and provenance against a
 * resolved source. The graph helpers are shared by discovery and validation, so both read an
 * emit-event node the same way.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Extensions;
using Dramenex.Contracts.Workflow;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Events;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// The injected services supply published extension declarations, account capability grants and
/// installed package metadata. The DbContext factory provides a short-lived context for each query
/// method.
/// </summary>
internal sealed class WorkflowVNextEventSourceCatalog(
    IDbContextFactory<CellDbContext> contextFactory,
    IWorkflowPublisherEventAuthority publisherEvents,
    IExtensionCapabilityGrantReader accountGrants,
    IInstalledPackageDirectory packages)
{
    /// <summary>
    /// IsWorkflowEventType requires this exact prefix followed by at least one more character.
    /// </summary>
    private const string WorkflowEventPrefix = "workflow.custom.";
    /// <summary>
    /// Serves as the Id of every code source and also as the ProducerId and ExecutorApplicationId
    /// that MatchesEnvelope expects in code provenance.
    /// </summary>
    private const string CodeSourceId = "app.dramenex-code";
    /// <summary>
    /// Built once when the type initializes. Each entry has kind "code", scope "account", no
    /// package digest, and a closed payload schema parsed from fixed JSON.
    /// </summary>
    private static readonly IReadOnlyList<WorkflowVNextEventSource> CodeSources =
    [
        new("code", CodeSourceId, "conversation.updated", 1, "account", "Dramenex Code conversation updated", "application", CodeSourceId, null, ParseConversationPayloadSchema()),
        new("code", CodeSourceId, "message.ingested", 1, "account", "Dramenex Code message ingested", "application", CodeSourceId, null, ParseMessagePayloadSchema()),
        new("code", CodeSourceId, "execution.updated", 1, "account", "Dramenex Code execution updated", "application", CodeSourceId, null, ParseCodePayloadSchema())
    ];

    /// <summary>
    /// Uses exact string equality on all three keys and returns null for any other id. Because the
    /// three event types are distinct, at most one entry can match.
    /// </summary>
    internal static WorkflowVNextEventSource? ResolveCodeSource(
        string id,
        string eventType,
        int schemaVersion) =>
        CodeSources.SingleOrDefault(source =>
            source.Id == id && source.EventType == eventType && source.SchemaVersion == schemaVersion);

    /// <summary>
    /// Results are assembled from extensions first, then code sources, then workflow versions.
    /// DistinctBy keeps the first entry it sees for each key, so this order decides which entry
    /// survives a collision.
    /// </summary>
    public async Task<IReadOnlyList<WorkflowVNextEventSource>> ListAsync(
        string accountId,
        string? workspaceId = null,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace account id throws ArgumentException instead of returning an
        // empty list.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        var sources = new List<WorkflowVNextEventSource>();
        // Authority publish grants constrain which declarations are usable, but grants
        // never create a synthetic extension subscription source.
        foreach (var binding in publisherEvents.ListPublishedEvents())
        {
            // A listed binding is skipped unless it has a package id and digest and re-resolves to
            // a current declaration. SamePublisher must match that declaration, including the
            // digest. The account must also hold a publish grant for it.
            if (string.IsNullOrWhiteSpace(binding.PackageId)
                || string.IsNullOrWhiteSpace(binding.PackageDigest)
                || !publisherEvents.TryResolve(binding.PackageId, binding.EventType, binding.SchemaVersion, out var current)
                || !SamePublisher(binding, current)
                || !await HasAccountPublishGrantAsync(
                    accountId,
                    current,
                    cancellationToken).ConfigureAwait(false))
            {
                continue;
            }
            // The display name is "packageId — eventType". The "ext." + packageId producer id is
            // the same value MatchesEnvelope expects in extension provenance.
            sources.Add(new(
                "extension",
                current.PackageId,
                current.EventType,
                current.SchemaVersion,
                current.Scope,
                $"{current.PackageId} — {current.EventType}",
                "extension",
                "ext." + current.PackageId,
                current.PackageDigest));
        }
        // Code sources are added for every account, with no grant or database check.
        sources.AddRange(CodeSources);
        // A new context is created for each call and disposed asynchronously when the method
        // returns.
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Only immutable versions owned by the account whose definition exists and is "active" can
        // contribute workflow sources.
        IQueryable<Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedVersion> query =
            context.WorkflowVNextPublishedVersions.AsNoTracking()
                .Include(row => row.Definition)
                .Where(row => row.AccountId == accountId && row.Immutable
                    && row.Definition != null
                    && row.Definition.LifecycleStatus == "active");
        // Without a workspace id, versions from all of the account's workspaces are included.
        if (!string.IsNullOrWhiteSpace(workspaceId))
        {
            query = query.Where(row => row.WorkspaceId == workspaceId);
        }
        // Projects each row into a snapshot carrying the graph JSON. The database ordering only
        // fixes which duplicate survives, because the final order is computed below.
        var versions = await query
            .OrderBy(row => row.Definition.Name).ThenBy(row => row.VersionNumber)
            .Select(row => new WorkflowVersionSourceSnapshot(
                row.AccountId,
                row.Id,
                row.WorkspaceId,
                row.Definition.Name,
                row.VersionNumber,
                row.GraphJson))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Each version's graph is parsed separately. A malformed graph contributes nothing and
        // does not stop the others.
        foreach (var version in versions)
        {
            sources.AddRange(DiscoverWorkflowSources(version));
        }
        // The dedupe key is (Kind, Id, EventType, SchemaVersion). Sorting is ordinal, so kinds
        // come out as "code", "extension", "workflow", then by display name, event type and
        // version.
        return sources
            .DistinctBy(source => (source.Kind, source.Id, source.EventType, source.SchemaVersion))
            .OrderBy(source => source.Kind, StringComparer.Ordinal)
            .ThenBy(source => source.DisplayName, StringComparer.Ordinal)
            .ThenBy(source => source.EventType, StringComparer.Ordinal)
            .ThenBy(source => source.SchemaVersion)
            .ToArray();
    }

    /// <summary>
    /// Returns null instead of throwing for any request that cannot be resolved, apart from a blank
    /// account id.
    /// </summary>
    public async Task<WorkflowVNextEventSource?> TryResolveAsync(
        string accountId,
        string? workspaceId,
        string kind,
        string id,
        string eventType,
        int schemaVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // Missing keys, or a schema version below 1 such as 0, yield null before any lookup runs.
        if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(id)
            || string.IsNullOrWhiteSpace(eventType) || schemaVersion < 1)
        {
            return null;
        }
        // The resolved binding must echo the requested package id, event type and version exactly,
        // and its scope must be "account". Unlike ListAsync, this path does not compare the result
        // against an earlier listed binding.
        if (string.Equals(kind, "extension", StringComparison.Ordinal))
        {
            if (!publisherEvents.TryResolve(
                    id,
                    eventType,
                    schemaVersion,
                    out var binding)
                || !string.Equals(binding.PackageId, id, StringComparison.Ordinal)
                || !string.Equals(binding.EventType, eventType, StringComparison.Ordinal)
                || binding.SchemaVersion != schemaVersion
                || !string.Equals(binding.Scope, "account", StringComparison.Ordinal)
                || !await HasAccountPublishGrantAsync(
                    accountId,
                    binding,
                    cancellationToken).ConfigureAwait(false))
            {
                return null;
            }
            // The grant authorizes publishing this declaration; it never creates or
            // authorizes a synthetic extension subscription source.
            return new(
                "extension",
                binding.PackageId,
                binding.EventType,
                binding.SchemaVersion,
                binding.Scope,
                $"{binding.PackageId} — {binding.EventType}",
                "extension",
                "ext." + binding.PackageId,
                binding.PackageDigest);
        }
        // Code sources are resolved from the static list alone, without consulting the account or
        // workspace.
        if (string.Equals(kind, "code", StringComparison.Ordinal))
        {
            return ResolveCodeSource(id, eventType, schemaVersion);
        }
        // Any kind other than extension, code or workflow is unknown and resolves to null.
        if (!string.Equals(kind, "workflow", StringComparison.Ordinal))
        {
            return null;
        }
        // For workflow sources, id is a published version id and is filtered with the same
        // account, immutability and active-definition rules as ListAsync. When a workspace is
        // supplied, it must also match.
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await context.WorkflowVNextPublishedVersions.AsNoTracking()
            .Include(value => value.Definition)
            .SingleOrDefaultAsync(value =>
                value.AccountId == accountId && value.Id == id && value.Immutable
                && value.Definition != null
                && value.Definition.LifecycleStatus == "active"
                && (string.IsNullOrWhiteSpace(workspaceId) || value.WorkspaceId == workspaceId),
                cancellationToken).ConfigureAwait(false);
        if (row is null)
        {
            return null;
        }
        // Reusing DiscoverWorkflowSources keeps resolution consistent with listing: a contract
        // that is not selectable in the list cannot be resolved here either.
        var snapshot = new WorkflowVersionSourceSnapshot(
            row.AccountId,
            row.Id,
            row.WorkspaceId,
            row.Definition.Name,
            row.VersionNumber,
            row.GraphJson);
        // Discovery already collapses each (eventType, schemaVersion) pair into at most one entry.
        // A contract dropped for conflicting schemas therefore yields zero matches here and
        // resolves to null.
        var declarations = DiscoverWorkflowSources(snapshot)
            .Where(source => source.EventType == eventType && source.SchemaVersion == schemaVersion)
            .ToArray();
        return declarations.Length == 1 ? declarations[0] : null;
    }

    /// <summary>
    /// A null source or envelope, a different account, type or schema version, or provenance JSON
    /// that fails to parse all make the envelope non-matching.
    /// </summary>
    public static bool MatchesEnvelope(string accountId, WorkflowVNextEventSource source, DomainEventEnvelope envelope)
    {
        if (source is null || envelope is null
            || !string.Equals(envelope.AccountId, accountId, StringComparison.Ordinal)
            || !string.Equals(envelope.Type, source.EventType, StringComparison.Ordinal)
            || envelope.SchemaVersion != source.SchemaVersion
            || !EventProvenance.TryParse(envelope.ProvenanceJson, out var provenance)
            || provenance is null)
        {
            return false;
        }
        // Extension events must use the account itself as their subject. The producer can be the
        // package directly, with matching package id and "ext." id, or the extension host service
        // publishing on that package's behalf.
        if (source.Kind == "extension")
        {
            return envelope.Subject.Kind == "account" && string.Equals(envelope.Subject.Id, accountId, StringComparison.Ordinal)
                && ((provenance.ProducerKind == "extension"
                     && provenance.ProducerPackageId == source.Id
                     && provenance.ProducerId == "ext." + source.Id)
                    || (provenance.ProducerKind == "extension-service"
                        && provenance.ProducerId == "app.dramenex-extension-host"
                        && provenance.SourcePackageId == source.Id));
        }
        // Each code event type maps to the resource kind its subject must carry. For example,
        // "message.ingested" requires subject kind "message", and the subject id must equal the
        // provenance ResourceId.
        if (source.Kind == "code")
        {
            var resourceKind = source.EventType switch
            {
                "execution.updated" => "execution",
                "conversation.updated" => "conversation",
                "message.ingested" => "message",
                _ => null
            };
            return resourceKind is not null && provenance.ProducerKind == "application"
                && provenance.ProducerId == CodeSourceId && provenance.ExecutorApplicationId == CodeSourceId
                && provenance.ResourceKind == resourceKind && provenance.ResourceId == envelope.Subject.Id
                && envelope.Subject.Kind == resourceKind;
        }
        // For workflow sources, source.Id is the published version id that produced the event.
        return source.Kind == "workflow"
            && HasValidWorkflowProducerProvenance(envelope, provenance, source.Id);
    }

    /// <summary>
    /// For version id "v7", this requires ProducerId "workflow:v7", the designer executor, resource
    /// kind "workflow-version" with id "v7", and a subject of the same kind and id.
    /// </summary>
    internal static bool HasValidWorkflowProducerProvenance(
        DomainEventEnvelope envelope,
        EventProvenance provenance,
        string versionId) =>
        provenance.ProducerKind == "workflow"
        && provenance.ProducerId == "workflow:" + versionId
        && provenance.ExecutorApplicationId == "app.dramenex-workflow-designer"
        && provenance.ResourceKind == "workflow-version"
        && provenance.ResourceId == versionId
        && envelope.Subject.Kind == "workflow-version"
        && envelope.Subject.Id == versionId;

    /// <summary>
    /// Scans only the top-level nodes array; foreach bodies are visited by
    /// ValidateEmitterDeclarations but not here. Any JsonException yields an empty list.
    /// </summary>
    internal static IReadOnlyList<WorkflowVNextEventSource> DiscoverWorkflowSources(
        WorkflowVersionSourceSnapshot version)
    {
        try
        {
            using var document = JsonDocument.Parse(version.GraphJson);
            // A root that is not an object, or that lacks a nodes array, declares no events.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("nodes", out var nodes)
                || nodes.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            var declarations = new List<WorkflowVNextEventSource>();
            foreach (var node in nodes.EnumerateArray())
            {
                // A node counts as a declaration only if it is an emit-event with a valid custom
                // event type and an acceptable schemaVersion. A missing schemaVersion defaults to
                // 1.
                if (node.ValueKind == JsonValueKind.Object
                    && node.TryGetProperty("kind", out var kind)
                    && kind.ValueKind == JsonValueKind.String
                    && kind.GetString() == "emit-event"
                    && node.TryGetProperty("eventType", out var eventTypeElement)
                    && eventTypeElement.ValueKind == JsonValueKind.String
                    && IsWorkflowEventType(eventTypeElement.GetString())
                    && TrySchemaVersion(node, out var schemaVersion))
                {
                    // Only object schemas are kept. The element is cloned because the parsed
                    // document is disposed when the method returns.
                    JsonElement? payloadSchema = null;
                    if (node.TryGetProperty("payloadSchema", out var schema)
                        && schema.ValueKind == JsonValueKind.Object)
                    {
                        payloadSchema = schema.Clone();
                    }
                    var eventType = eventTypeElement.GetString()!;
                    // Workflow declarations always have scope "account". The "workflow:" +
                    // versionId producer value matches what HasValidWorkflowProducerProvenance
                    // checks.
                    declarations.Add(new(
                        "workflow",
                        version.VersionId,
                        eventType,
                        schemaVersion,
                        "account",
                        $"{version.DefinitionName} v{version.VersionNumber} — {eventType}",
                        "workflow",
                        "workflow:" + version.VersionId,
                        null,
                        payloadSchema));
                }
            }
            // Destinations must receive the graph's exact current contract; conflicting
            // declarations are retained for validation but are not selectable list entries.
            var selectable = new List<WorkflowVNextEventSource>();
            // Declarations of one contract survive only if their schemas are canonically equal.
            // For example, {"a":1,"b":2} and {"b":2,"a":1} merge into one entry. An object schema
            // paired with an absent one does not, so that contract is dropped, while two absent
            // schemas compare equal.
            foreach (var group in declarations.GroupBy(source => (source.EventType, source.SchemaVersion)))
            {
                var declarationsForContract = group.ToArray();
                var canonicalSchema = CanonicalSchema(declarationsForContract[0].PayloadSchema);
                if (!declarationsForContract.Skip(1).Any(declaration =>
                        !JsonNode.DeepEquals(canonicalSchema, CanonicalSchema(declaration.PayloadSchema))))
                {
                    // The surviving entry carries the canonical, key-sorted schema rather than the
                    // first node's original text.
                    selectable.Add(declarationsForContract[0] with { PayloadSchema = ToSchemaElement(canonicalSchema) });
                }
            }
            return selectable;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Round-trips the element through its raw text into a mutable node tree that can be rebuilt in
    /// sorted form.
    /// </summary>
    private static JsonNode? CanonicalSchema(JsonElement? schema) =>
        schema is { } value ? CanonicalizeSchema(JsonNode.Parse(value.GetRawText())!) : null;

    /// <summary>
    /// Object keys are sorted ordinally at every depth while array order is preserved. Leaf values
    /// are deep-cloned because a JsonNode can belong to only one parent. A JSON null property value
    /// arrives here as null and stays null.
    /// </summary>
    private static JsonNode? CanonicalizeSchema(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            var result = new JsonObject();
            foreach (var property in obj.OrderBy(property => property.Key, StringComparer.Ordinal))
            {
                result[property.Key] = CanonicalizeSchema(property.Value!);
            }
            return result;
        }
        if (node is JsonArray array)
        {
            var result = new JsonArray();
            foreach (var item in array)
            {
                result.Add(CanonicalizeSchema(item!));
            }
            return result;
        }
        return node?.DeepClone();
    }

    /// <summary>
    /// Serializes the canonical tree and re-parses it, cloning the root so the element outlives the
    /// disposed document.
    /// </summary>
    private static JsonElement? ToSchemaElement(JsonNode? schema)
    {
        if (schema is null)
        {
            return null;
        }
        using var document = JsonDocument.Parse(schema.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Reports errors for each emit-event node, including nodes nested in foreach bodies, at paths
    /// such as "/nodes/2/foreach/body/nodes/0/eventType".
    /// </summary>
    internal static IReadOnlyList<WorkflowDiagnostic> ValidateEmitterDeclarations(JsonElement graph)
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        void Visit(JsonElement scope, string path)
        {
            if (scope.ValueKind != JsonValueKind.Object
                || !scope.TryGetProperty("nodes", out var nodes)
                || nodes.ValueKind != JsonValueKind.Array)
            {
                return;
            }
            var index = 0;
            foreach (var node in nodes.EnumerateArray())
            {
                // The index advances for every array element, including skipped non-objects, so
                // each path names the element's real position.
                var nodePath = $"{path}/nodes/{index++}";
                if (node.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                if (WorkflowVNextAgents.StringProp(node, "kind") == "emit-event")
                {
                    if (!IsWorkflowEventType(WorkflowVNextAgents.StringProp(node, "eventType")))
                    {
                        diagnostics.Add(new("event_node_invalid", "Workflow event types must start with workflow.custom. and contain a valid event name.", "error", nodePath + "/eventType"));
                    }
                    if (!TrySchemaVersion(node, out _))
                    {
                        diagnostics.Add(new("event_schema_version_invalid", "Workflow event schemaVersion must be a positive whole number.", "error", nodePath + "/schemaVersion"));
                    }
                    // An absent or null payloadSchema is allowed. Any other non-object value is
                    // reported at the payloadSchema path itself, while an object is reported at
                    // the path FindUnsupported returns, if any.
                    if (node.TryGetProperty("payloadSchema", out var schema)
                        && schema.ValueKind != JsonValueKind.Null)
                    {
                        var unsupportedPath = schema.ValueKind == JsonValueKind.Object
                            ? ExtensionConfigurationValidation.FindUnsupported(schema, nodePath + "/payloadSchema")
                            : nodePath + "/payloadSchema";
                        if (unsupportedPath is not null)
                        {
                            diagnostics.Add(new("event_payload_schema_invalid", "Workflow event payload schemas must use the supported bounded JSON Schema subset.", "error", unsupportedPath));
                        }
                    }
                }
                // Recursion into foreach bodies builds the body path from the parent node's path.
                if (node.TryGetProperty("foreach", out var forEach)
                    && forEach.ValueKind == JsonValueKind.Object
                    && forEach.TryGetProperty("body", out var body))
                {
                    Visit(body, nodePath + "/foreach/body");
                }
            }
        }
        Visit(graph, "");
        return diagnostics;
    }

    /// <summary>
    /// For example, "workflow.custom.order_done" passes. "workflow.custom." fails because nothing
    /// follows the prefix, "workflow.custom.Order" fails on the uppercase letter, and any string
    /// longer than 200 characters fails.
    /// </summary>
    internal static bool IsWorkflowEventType(string? eventType) =>
        eventType is not null
        && eventType.StartsWith(WorkflowEventPrefix, StringComparison.Ordinal)
        && eventType.Length > WorkflowEventPrefix.Length && eventType.Length <= 200
        && eventType[WorkflowEventPrefix.Length..]
            .All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.');

    /// <summary>
    /// A missing schemaVersion succeeds with 1. A present one must be a JSON number that fits in an
    /// Int32 and is positive, so 2.5, "2" or 0 fail. Callers read the out value only after success.
    /// </summary>
    internal static bool TrySchemaVersion(JsonElement node, out int schemaVersion)
    {
        schemaVersion = 1;
        return !node.TryGetProperty("schemaVersion", out var value)
            || (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out schemaVersion) && schemaVersion > 0);
    }

    /// <summary>
    /// The installed package must match the binding's id and digest and have at least one
    /// contribution. Active grants are queried for each contribution in turn, and the first
    /// events.publish grant whose scope allows the binding succeeds.
    /// </summary>
    private async Task<bool> HasAccountPublishGrantAsync(string accountId,
        WorkflowPublisherEventBinding binding, CancellationToken cancellationToken)
    {
        var package = packages.Resolve(binding.PackageId).Package;
        if (package is null || package.PackageId != binding.PackageId
            || package.PackageDigest != binding.PackageDigest || package.ContributionIds.Count == 0)
        {
            return false;
        }
        // One timestamp is taken up front so every contribution query evaluates activity at the
        // same instant.
        var nowUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var contributionId in package.ContributionIds)
        {
            var grants = await accountGrants.ListActiveAsync(accountId, package.PackageId,
                package.PackageDigest, contributionId, nowUnixMilliseconds, cancellationToken).ConfigureAwait(false);
            if (grants.Any(grant => grant.Capability == "events.publish"
                && PublisherGrantScopeAllows(grant.ScopeJson, binding)))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Each constraint present in the scope must pass; absent constraints are ignored. For example,
    /// {"types":["workflow.custom.x"],"schemaVersion":2} allows that type at versions 1 and 2 but
    /// rejects version 3. Invalid JSON, or a root that is not an object, rejects the grant.
    /// </summary>
    private static bool PublisherGrantScopeAllows(string scopeJson, WorkflowPublisherEventBinding binding)
    {
        if (string.IsNullOrWhiteSpace(scopeJson))
        {
            // Compatible grants may be unscoped. Contribution, package, and installed
            // digest matching above provide the authorization provenance.
            return true;
        }
        try
        {
            using var document = JsonDocument.Parse(scopeJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // When present, "types" must be an array containing the event type as a string.
            if (document.RootElement.TryGetProperty("types", out var types)
                && (types.ValueKind != JsonValueKind.Array || !types.EnumerateArray()
                    .Any(item => item.ValueKind == JsonValueKind.String
                        && item.GetString() == binding.EventType)))
            {
                return false;
            }
            if (document.RootElement.TryGetProperty("type", out var type)
                && (type.ValueKind != JsonValueKind.String || type.GetString() != binding.EventType))
            {
                return false;
            }
            // A scope schemaVersion acts as a maximum; a value that is not an integer rejects the
            // grant.
            if (document.RootElement.TryGetProperty("schemaVersion", out var schemaVersion)
                && (schemaVersion.ValueKind != JsonValueKind.Number
                    || !schemaVersion.TryGetInt32(out var maximum) || binding.SchemaVersion > maximum))
            {
                return false;
            }
            // When present, publisherPackageId must be a string equal to the binding's package id.
            return !document.RootElement.TryGetProperty("publisherPackageId", out var publisher)
                || (publisher.ValueKind == JsonValueKind.String
                    && publisher.GetString() == binding.PackageId);
        }
        catch (JsonException)
        {
            return false;
        }
    }
    /// <summary>
    /// Execution events carry a closed object with string executionId and state plus an integer
    /// occurredAt. The clone outlives the disposed document.
    /// </summary>
    private static JsonElement ParseCodePayloadSchema()
    {
        using var document = JsonDocument.Parse("""{"type":"object","additionalProperties":false,"required":["executionId","state","occurredAt"],"properties":{"executionId":{"type":"string"},"state":{"type":"string"},"occurredAt":{"type":"integer"}}}""");
        return document.RootElement.Clone();
    }
    /// <summary>
    /// Conversation events require conversationId, an integer lastMessageSequence and occurredAt,
    /// and allow no other properties.
    /// </summary>
    private static JsonElement ParseConversationPayloadSchema()
    {
        using var document = JsonDocument.Parse("""{"type":"object","additionalProperties":false,"required":["conversationId","lastMessageSequence","occurredAt"],"properties":{"conversationId":{"type":"string"},"lastMessageSequence":{"type":"integer"},"occurredAt":{"type":"integer"}}}""");
        return document.RootElement.Clone();
    }
    /// <summary>
    /// Message events require messageId, conversationId, an integer sequence and occurredAt, and
    /// allow no other properties.
    /// </summary>
    private static JsonElement ParseMessagePayloadSchema()
    {
        using var document = JsonDocument.Parse("""{"type":"object","additionalProperties":false,"required":["messageId","conversationId","sequence","occurredAt"],"properties":{"messageId":{"type":"string"},"conversationId":{"type":"string"},"sequence":{"type":"integer"},"occurredAt":{"type":"integer"}}}""");
        return document.RootElement.Clone();
    }
    /// <summary>A package can switch between two authority versions at the same version number;
    /// publish authority must remain bound to the exact current provenance, not just declarations.</summary>
    private static bool SamePublisher(WorkflowPublisherEventBinding declared, WorkflowPublisherEventBinding current) =>
        declared.PackageId == current.PackageId
        && declared.PackageDigest == current.PackageDigest
        && declared.EventType == current.EventType
        && declared.SchemaVersion == current.SchemaVersion
        && declared.Scope == current.Scope;

    /// <summary>Minimal immutable version facts needed for on-demand source discovery.</summary>
    internal sealed record WorkflowVersionSourceSnapshot(
        string AccountId, string VersionId, string WorkspaceId, string DefinitionName,
        long VersionNumber, string GraphJson);
}
