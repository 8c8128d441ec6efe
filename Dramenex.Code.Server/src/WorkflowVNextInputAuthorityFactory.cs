/*
 * Builds the authority that a workflow run uses to resolve the provider, resource and secret
 * references in its input values. CreateAsync walks the graph's instance input schema, and the
 * migrated run schema when asked, pairing each property with its supplied value or schema default
 * and turning provider, resource and secret inputs into InputReference records. Provider accounts
 * are admitted through the workflow runtime application's grants. Resources must be an unambiguous
 * project, workspace or target found in the account's tables. Secret handles go to a separate
 * authority from WorkflowVNextInputSecretService, and CompositeInputAuthority routes each lookup
 * to one of the two by kind.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Workflow;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Broker;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextInputAuthorityFactory
{
    /// <summary>
    /// Used only when CreateAsync is given no open context; the context it creates is disposed
    /// there.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> contextFactory;
    private readonly BundledLocalDataStore profiles;
    private readonly InstalledLlmProviderRegistry providers;
    private readonly IInstalledPackageDirectory packages;
    private readonly IExtensionCapabilityBroker broker;
    private readonly IAppEntitlementStore entitlements;
    /// <summary>
    /// Queried for grants held by the app.dramenex-workflow-runtime application, both to admit
    /// providers and to mark lapsed ones as revoked.
    /// </summary>
    private readonly IProviderApplicationGrantStore providerGrants;
    private readonly WorkflowVNextInputSecretService inputSecrets;
    /// <summary>
    /// Caps both the deduplicated reference count and the number of distinct provider and secret
    /// ids. Going over either makes CreateAsync return an authority with nothing added, with no
    /// secret authority attached.
    /// </summary>
    private const int MaxRequestedReferences = 256;

    public WorkflowVNextInputAuthorityFactory(
        IDbContextFactory<CellDbContext> contextFactory,
        BundledLocalDataStore profiles,
        InstalledLlmProviderRegistry providers,
        IInstalledPackageDirectory packages,
        IExtensionCapabilityBroker broker,
        IAppEntitlementStore entitlements,
        IProviderApplicationGrantStore providerGrants,
        WorkflowVNextInputSecretService inputSecrets)
    {
        this.contextFactory = contextFactory;
        this.profiles = profiles;
        this.providers = providers;
        this.packages = packages;
        this.broker = broker;
        this.entitlements = entitlements;
        this.providerGrants = providerGrants;
        this.inputSecrets = inputSecrets;
    }

    /// <summary>
    /// Resolves everything in one pass: collect references, filter and check them, then fill the
    /// in-memory authority before wrapping it. When currentContext is supplied, the resource
    /// queries run on it and it is left open for the caller. Otherwise a context is created and
    /// disposed before returning.
    /// </summary>
    public async Task<IWorkflowVNextInputAuthority> CreateAsync(
        string accountId, string definitionId, string versionId, JsonElement graph,
        JsonElement? instanceValues, JsonElement? runValues, bool includeRunInputs,
        CellDbContext? currentContext,
        CancellationToken cancellationToken)
    {
        var references = CollectReferences(graph, instanceValues, runValues, includeRunInputs);
        // Computed from the full list before the size check, so an id used with conflicting kinds
        // is already excluded here.
        var supportedResources = UnambiguousSupportedResources(references);
        // Holds provider-account and secret-handle references; only these count toward the
        // distinct-id cap.
        var externalReferences = references.Where(reference => reference.Kind != "resource").ToArray();
        if (references.Count > MaxRequestedReferences ||
            externalReferences.DistinctBy(reference => reference.Id, StringComparer.Ordinal).Count()
                > MaxRequestedReferences)
            return new InMemoryWorkflowVNextInputAuthority();
        var requestedProviders = externalReferences
            .Where(reference => reference.Kind == "provider-account")
            .Select(reference => reference.Id)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // A provider is blocked if any of its references is incompatible, even when another
        // reference to the same id is compatible.
        var blockedProviders = externalReferences
            .Where(reference => reference.Kind == "provider-account" && !reference.Compatible)
            .Select(reference => reference.Id)
            .ToHashSet(StringComparer.Ordinal);
        // A provider is eligible only when the workflow runtime application holds a live grant for
        // it and none of its references is blocked.
        var eligibleProviders = new HashSet<string>(StringComparer.Ordinal);
        foreach (var providerId in requestedProviders.Where(id => !blockedProviders.Contains(id)))
            if (await providerGrants.HasGrantAsync(accountId, providerId, "app.dramenex-workflow-runtime",
                    cancellationToken: cancellationToken).ConfigureAwait(false))
                eligibleProviders.Add(providerId);
        // Holds resources and secret handles; only the secret handles are taken from it.
        var externalResources = references.Where(reference => reference.Kind != "provider-account")
            .ToArray();
        var secretReferences = externalResources.Where(reference => reference.Kind == "secret-handle")
            .ToArray();
        // The secret service is called only when at least one secret handle was collected;
        // otherwise an authority with nothing added stands in.
        IWorkflowVNextInputAuthority secretAuthority = secretReferences.Length == 0
            ? new InMemoryWorkflowVNextInputAuthority()
            : inputSecrets.CreateAuthority(accountId, definitionId, versionId, graph);
        // Secret handles resolve through the secret authority (see CompositeInputAuthority).
        var authority = new InMemoryWorkflowVNextInputAuthority();
        // Eligible providers are added without a revoked flag; the ones left over are handled
        // next.
        foreach (var providerId in eligibleProviders) authority.Add("provider-account", providerId, accountId);
        await AddUnavailableProviderStatesAsync(
            accountId, requestedProviders, eligibleProviders, authority,
            currentContext, cancellationToken).ConfigureAwait(false);
        var resources = supportedResources.Where(reference => reference.Kind == "resource")
            .ToArray();
        // A fresh context is created even when there are no resources to look up.
        var context = currentContext ?? await contextFactory.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        // Null when the caller supplied the context, so await using disposes only a context
        // created here.
        await using var ownedContext = currentContext == null ? context : null;
        await AddResourcesAsync(context, accountId, resources, authority, cancellationToken)
            .ConfigureAwait(false);
        return new CompositeInputAuthority(authority, secretAuthority);
    }

    private async Task AddUnavailableProviderStatesAsync(
        string accountId, IReadOnlyList<string> providerIds,
        IReadOnlySet<string> eligibleIds,
        InMemoryWorkflowVNextInputAuthority authority,
        CellDbContext? currentContext,
        CancellationToken cancellationToken)
    {
        // These are requested providers that were blocked or had no live grant.
        var unresolvedIds = providerIds.Where(id => !eligibleIds.Contains(id)).ToArray();
        if (unresolvedIds.Length == 0) return;
        // ExpiresAt is compared against the current Unix time in seconds, so a grant expiring at
        // this exact second counts as expired.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The account's grants are listed once and filtered in memory to the runtime application
        // and the unresolved ids, rather than queried per provider.
        var grants = (await providerGrants.ListAsync(accountId, cancellationToken: cancellationToken)
            .ConfigureAwait(false))
            .Where(grant => unresolvedIds.Contains(grant.ProviderAccountId, StringComparer.Ordinal) &&
                grant.ApplicationId == "app.dramenex-workflow-runtime")
            .ToArray();
        foreach (var providerId in unresolvedIds)
        {
            // A blocked provider whose grant is still enabled and unexpired gets no entry at all.
            var grant = grants.FirstOrDefault(candidate => candidate.ProviderAccountId == providerId);
            // No grant leaves the provider missing (not installed). A disabled or expired grant
            // resolves as revoked, so the input reports that the provider needs authorizing again.
            if (grant is not null && (!grant.Enabled || grant.ExpiresAt <= now))
                authority.Add("provider-account", providerId, accountId, revoked: true);
        }
    }

    /// <summary>
    /// Runs up to three queries, one each for projects, workspaces and execution environments. Each
    /// query is scoped to accountId, so an id that exists under another account is never added.
    /// </summary>
    private static async Task AddResourcesAsync(
        CellDbContext context, string accountId,
        IReadOnlyList<InputReference> references,
        InMemoryWorkflowVNextInputAuthority authority,
        CancellationToken cancellationToken)
    {
        var supportedIds = references.Where(reference => reference.ResourceKind == "project")
            .Select(reference => reference.Id).ToArray();
        // The query is skipped when no reference of this kind was collected.
        var projectIds = supportedIds.Length == 0 ? [] :
            await context.Projects.Where(project => project.AccountId == accountId &&
                    supportedIds.Contains(project.Id))
                .Select(project => project.Id)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var handle in projectIds) authority.Add("resource", handle, accountId);
        supportedIds = references.Where(reference => reference.ResourceKind == "workspace")
            .Select(reference => reference.Id).ToArray();
        var workspaceIds = supportedIds.Length == 0 ? [] :
            await context.Workspaces.Where(workspace => workspace.AccountId == accountId &&
                    supportedIds.Contains(workspace.Id))
                .Select(workspace => workspace.Id).ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        foreach (var handle in workspaceIds) authority.Add("resource", handle, accountId);
        supportedIds = references.Where(reference => reference.ResourceKind == "target")
            .Select(reference => reference.Id).ToArray();
        // A target is an execution environment of the account.
        var targetIds = supportedIds.Length == 0 ? [] :
            await context.ExecutionEnvironments.Where(target => target.AccountId == accountId &&
                    supportedIds.Contains(target.Id))
                .Select(target => target.Id).ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var id in targetIds) authority.Add("resource", id, accountId);
    }

    /// <summary>
    /// Instance values are read as given, while run values are first unwrapped from a "run" member
    /// when present.
    /// </summary>
    private static List<InputReference> CollectReferences(
        JsonElement graph, JsonElement? instanceValues, JsonElement? runValues,
        bool includeRunInputs)
    {
        var references = new List<InputReference>();
        if (graph.ValueKind == JsonValueKind.Object &&
            graph.TryGetProperty("instanceInputSchema", out var instanceSchema))
            CollectSchemaReferences(instanceSchema, instanceValues, references);
        if (includeRunInputs &&
            WorkflowVNextInputs.MigrateManualInputSchema(graph) is { } runSchema)
            CollectSchemaReferences(runSchema, UnwrapRunValues(runValues), references);
        // Distinct uses record value equality. Identical references from both schemas collapse,
        // but the same id with a different kind or compatibility stays as a separate entry.
        return references.Distinct().ToList();
    }

    private static void CollectSchemaReferences(
        JsonElement schema, JsonElement? values, ICollection<InputReference> references)
    {
        if (schema.ValueKind != JsonValueKind.Object ||
            !schema.TryGetProperty("properties", out var properties) ||
            properties.ValueKind != JsonValueKind.Object) return;
        // When values is absent or not an object, valueObject stays undefined, so only schema
        // defaults can supply values.
        var valueObject = values is { ValueKind: JsonValueKind.Object } actual
            ? actual : default;
        foreach (var property in properties.EnumerateObject())
        {
            var spec = property.Value;
            JsonElement declared = default;
            var hasDeclaredValue = valueObject.ValueKind == JsonValueKind.Object &&
                valueObject.TryGetProperty(property.Name, out declared);
            var isSecret = IsSecretSpec(spec);
            // Secret inputs never fall back to the schema default, so a secret handle is collected
            // only when a value was supplied.
            if (!hasDeclaredValue && !isSecret && spec.TryGetProperty("default", out var fallback))
            {
                declared = fallback;
                hasDeclaredValue = true;
            }
            // An explicitly supplied null counts as no value and does not fall back to the
            // default, because hasDeclaredValue is already true.
            if (!hasDeclaredValue || declared.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                continue;
            var valueKind = StringProp(spec, "x-dramenex", "valueKind");
            var widget = StringProp(spec, "x-ui", "widget");
            // A secret input adds its handle as a secret-handle reference, whatever its valueKind
            // or widget; the secret authority resolves it.
            if (isSecret)
            {
                // Only an object value with a string handle member yields a reference; a bare
                // string secret value is ignored.
                if (StringProp(declared, "handle") is { } handle)
                    references.Add(new("secret-handle", handle, null));
                continue;
            }
            if (widget == "folder")
            {
                // A folder widget is not a valid provider picker, so the reference is added as
                // incompatible, which puts the provider in blockedProviders.
                if (valueKind == "provider-account")
                {
                    var id = ReadProviderId(declared);
                    if (id is not null)
                        references.Add(new(
                            "provider-account", id, null, false));
                    continue;
                }
                // A folder resource is recorded with kind "folder" and as incompatible. This
                // excludes its id from UnambiguousSupportedResources even if another input names
                // it as a project.
                var resourceId = ReadResourceId(declared);
                if (resourceId is not null) references.Add(new(
                    "resource", resourceId, "folder", false));
                continue;
            }
            // The reference is compatible unless the value is an object whose kind is something
            // other than "provider-account".
            if (valueKind == "provider-account" ||
                widget == "provider-account")
            {
                var id = ReadProviderId(declared);
                if (id is not null)
                    references.Add(new("provider-account", id, null,
                        HasExpectedKind(declared, "provider-account")));
                continue;
            }
            // Inputs that are neither provider nor resource inputs add no reference.
            if (valueKind != "resource" &&
                widget is not ("folder" or "resource-reference" or "resource")) continue;
            var resourceKind = widget == "folder" ? "folder" : null;
            // A kind under x-dramenex takes precedence over a top-level resourceKind on the spec.
            resourceKind = StringProp(spec, "x-dramenex", "resourceKind") ??
                StringProp(spec, "resourceKind") ?? resourceKind;
            var declaredKind = declared.ValueKind == JsonValueKind.Object
                ? StringProp(declared, "resourceKind") ?? resourceKind : resourceKind;
            var resourceReferenceId = ReadResourceId(declared);
            if (resourceReferenceId is null) continue;
            // Example: a spec with resourceKind "project" and the value
            // {"resourceId":"p1","resourceKind":"workspace"} gives declaredKind "workspace". That
            // makes expectedKind false, so ("resource", "p1", "workspace", false) is added and p1
            // will not resolve.
            var expectedKind = HasExpectedKind(declared, "resource") &&
                !string.IsNullOrWhiteSpace(resourceKind) &&
                string.Equals(resourceKind, declaredKind, StringComparison.Ordinal);
            references.Add(new(
                "resource", resourceReferenceId,
                declaredKind ?? resourceKind, expectedKind));
        }
    }

    /// <summary>
    /// Keeps one reference per resource id, and only when the id has no incompatible reference, its
    /// kind is project, workspace or target, and all its references agree on that kind.
    /// </summary>
    private static List<InputReference> UnambiguousSupportedResources(
        IReadOnlyList<InputReference> references)
    {
        var resourceReferences = references.Where(reference =>
            reference.Kind == "resource").ToArray();
        var idsWithSharedUnsupportedKinds = resourceReferences.Where(reference =>
            !reference.Compatible).Select(reference => reference.Id).ToHashSet(StringComparer.Ordinal);
        // Example: p1 as a project and p1 as a workspace form one group with two kinds and are
        // dropped. Two project references to p1 leave one.
        return resourceReferences.Where(reference => reference.Compatible &&
                !idsWithSharedUnsupportedKinds.Contains(reference.Id) && reference.ResourceKind is
                    "project" or "workspace" or "target")
            .GroupBy(reference => reference.Id, StringComparer.Ordinal)
            .Where(group => group.Select(reference => reference.ResourceKind)
                .Distinct(StringComparer.Ordinal).Count() == 1)
            .Select(group => group.First()).ToList();
    }

    private static JsonElement? UnwrapRunValues(JsonElement? snapshot)
    {
        // Non-object snapshots, including null, are returned unchanged and later read as having no
        // values.
        if (snapshot is not { ValueKind: JsonValueKind.Object } actual) return snapshot;
        // An object without an object-valued "run" member is treated as the run values itself.
        return actual.TryGetProperty("run", out var run) &&
            run.ValueKind == JsonValueKind.Object ? run : snapshot;
    }

    private static bool IsSecretSpec(JsonElement spec)
    {
        // Any of these markers makes an input secret: x-secret true, x-oauth true, the valueKind
        // "secret-handle", or the widget "secret" or "secret-handle".
        return spec.ValueKind == JsonValueKind.Object &&
            (spec.TryGetProperty("x-secret", out var secret) && secret.ValueKind == JsonValueKind.True ||
                spec.TryGetProperty("x-oauth", out var oauth) && oauth.ValueKind == JsonValueKind.True ||
                StringProp(spec, "x-dramenex", "valueKind") == "secret-handle" ||
                StringProp(spec, "x-ui", "widget") is "secret" or "secret-handle");
    }

    /// <summary>
    /// Reads root[objectName][propertyName]. Null is returned when any level is missing or has the
    /// wrong JSON type, rather than throwing.
    /// </summary>
    private static string? StringProp(JsonElement root, string objectName, string propertyName)
    {
        return root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty(objectName, out var obj) && obj.ValueKind == JsonValueKind.Object &&
            obj.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
    }

    private static string? StringProp(JsonElement root, string propertyName)
    {
        return root.ValueKind == JsonValueKind.Object && root.TryGetProperty(propertyName, out var value) &&
            value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// A bare string is the id itself; for an object, providerAccountId is tried before id.
    /// </summary>
    private static string? ReadProviderId(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString() :
        StringProp(value, "providerAccountId") ?? StringProp(value, "id");

    /// <summary>
    /// A bare string is the id itself; for an object, resourceId is tried first, then handle, then
    /// id.
    /// </summary>
    private static string? ReadResourceId(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString() :
        StringProp(value, "resourceId") ?? StringProp(value, "handle") ?? StringProp(value, "id");

    /// <summary>
    /// True for bare values and for objects with no kind member. A kind that is present but not a
    /// string fails the check.
    /// </summary>
    private static bool HasExpectedKind(JsonElement value, string expected) =>
        value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("kind", out var kind) ||
        kind.ValueKind == JsonValueKind.String && string.Equals(
            kind.GetString(), expected, StringComparison.Ordinal);

    private sealed class CompositeInputAuthority : IWorkflowVNextInputAuthority
    {
        private readonly IWorkflowVNextInputAuthority resourceAuthority;
        private readonly IWorkflowVNextInputAuthority secretAuthority;

        public CompositeInputAuthority(
            IWorkflowVNextInputAuthority resourceAuthority,
            IWorkflowVNextInputAuthority secretAuthority)
        {
            this.resourceAuthority = resourceAuthority;
            this.secretAuthority = secretAuthority;
        }

        /// <summary>
        /// Only the exact ordinal kind "secret-handle" reaches the secret authority; every other
        /// kind goes to the resource authority.
        /// </summary>
        public WorkflowVNextInputRefResolution Resolve(string accountId, string kind, string id)
        {
            return string.Equals(kind, "secret-handle", StringComparison.Ordinal)
                ? secretAuthority.Resolve(accountId, kind, id)
                : resourceAuthority.Resolve(accountId, kind, id);
        }
    }

    /// <summary>
    /// Compatible defaults to true, so secret-handle references, and resources whose constructor
    /// call passes no flag, count as compatible.
    /// </summary>
    private sealed record InputReference(
        string Kind, string Id, string? ResourceKind, bool Compatible = true);
}
