/*
 * Runs workflow triggers that watch an MCP source. It resolves the account's MCP server grants,
 * asks the gateway for source inventory or an observation page, and turns the outcome into an
 * observe result with a rewritten checkpoint. The catalog listings and the observation path both
 * pass gateway inventory through AttachTrustedObservationProfiles, so a tool's observation profile
 * survives only when it equals exactly one declaration in that server's grant.
 * ObserveServiceSourceAsync runs a fixed chain of checks and returns at the first failure with a
 * disabled, degraded or backoff result. For native-event collections, the page is reconciled
 * against a stored resource digest so that only content changes emit an item under a
 * generation-numbered cursor.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextMcpObserver
{
    /// <summary>
    /// Checkpoint key for the authority hash recorded by Refused. RefusalReason compares it with
    /// the current hash, Backoff nulls it, and the final observe result keeps it only for a
    /// disabled auth_expired outcome.
    /// </summary>
    private const string RefusedAuthorityProperty = "refusedAuthorityHash";

    /// <summary>
    /// Gateway used for listing sources, the authoring inventory, observation pages and stopping an
    /// observation.
    /// </summary>
    private IWorkflowMachineGateway gateway;

    private UserMcpServerService serverConfigurations;

    public WorkflowVNextMcpObserver(IWorkflowMachineGateway gateway, UserMcpServerService serverConfigurations)
    {
        this.gateway = gateway;
        this.serverConfigurations = serverConfigurations;
    }

    /// <summary>
    /// With no grants the gateway is not called and an empty catalog is built. Otherwise inventory
    /// for every grant has its tool profiles checked against the grants before the catalog is
    /// built.
    /// </summary>
    public async Task<WorkflowVNextMcpCatalog> ListSourcesAsync(string accountId, string workspaceId, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<WorkflowMcpServerGrant> grants = await serverConfigurations.ResolveWorkflowGrantsAsync(accountId, cancellationToken);
        if (grants.Count == 0)
        {
            return WorkflowVNextMcpSources.BuildCatalog(Array.Empty<WorkflowVNextMcpServerInventory>());
        }

        IReadOnlyList<WorkflowVNextMcpServerInventory> inventory = AttachTrustedObservationProfiles(await gateway.ListWorkflowMcpSourcesAsync(accountId, workspaceId, grants, cancellationToken), grants);
        return WorkflowVNextMcpSources.BuildCatalog(inventory);
    }

    /// <summary>
    /// Tool servers are returned as the gateway reports them. Only the source inventory goes
    /// through the profile check. No grants gives empty tool servers and an empty catalog without a
    /// gateway call.
    /// </summary>
    public async Task<WorkflowVNextMcpAuthoringCatalog> ListAuthoringCatalogAsync(string accountId, string workspaceId, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<WorkflowMcpServerGrant> grants = await serverConfigurations.ResolveWorkflowGrantsAsync(accountId, cancellationToken).ConfigureAwait(false);
        if (grants.Count == 0)
        {
            return new WorkflowVNextMcpAuthoringCatalog(
                Array.Empty<InstalledMcpServer>(),
                WorkflowVNextMcpSources.BuildCatalog(Array.Empty<WorkflowVNextMcpServerInventory>()));
        }

        WorkflowMcpAuthoringInventory authoring = await gateway
            .ListMcpAuthoringInventoryAsync(accountId, workspaceId, grants, cancellationToken)
            .ConfigureAwait(false);
        return new WorkflowVNextMcpAuthoringCatalog(
            authoring.ToolServers,
            WorkflowVNextMcpSources.BuildCatalog(
                AttachTrustedObservationProfiles(authoring.Sources, grants)));
    }

    public async Task<WorkflowVNextMcpObserveResult> ObserveServiceSourceAsync(
        WorkflowVNextServiceSupervisorCandidate candidate,
        JsonElement checkpoint,
        CancellationToken cancellationToken = default)
    {
        // A trigger without an object "source" whose "kind" is exactly "mcp" stops here. Disabled
        // maps this reason to status "degraded", not "disabled".
        if (!candidate.Instance.Trigger.TryGetProperty("source", out JsonElement source)
            || source.ValueKind != JsonValueKind.Object
            || !string.Equals(ReadString(source, "kind"), "mcp", StringComparison.Ordinal))
        {
            return Disabled(checkpoint, "unsupported_source");
        }

        string accountId = candidate.Activation.Owner.AccountId;
        string workspaceId = candidate.Activation.Owner.WorkspaceId;
        string? sourceId = ReadString(source, "id");
        string? collectionId = ReadString(source, "collection");
        if (string.IsNullOrWhiteSpace(sourceId) || string.IsNullOrWhiteSpace(collectionId))
        {
            return Disabled(checkpoint, "missing_mcp_source");
        }

        IReadOnlyList<WorkflowMcpServerGrant> grants = await serverConfigurations.ResolveWorkflowGrantsAsync(accountId, cancellationToken);
        // Matching is by exact, ordinal source id. If more than one grant shares the id,
        // SingleOrDefault throws instead of choosing one.
        WorkflowMcpServerGrant? grant = grants.SingleOrDefault(item => string.Equals(item.SourceId, sourceId, StringComparison.Ordinal));
        if (grant is null)
        {
            return Disabled(checkpoint, "source_unavailable");
        }

        string? providerAccountId = ReadString(source, "providerAccountId");
        // string.Equals treats two nulls as equal, so a source with no providerAccountId matches a
        // grant whose ProviderAccountId is null.
        if (!string.Equals(providerAccountId, grant.ProviderAccountId, StringComparison.Ordinal))
        {
            return Disabled(checkpoint, "provider_account_mismatch");
        }

        // The hash covers account, activation, version, source, provider account, proposal digest
        // and grant revision. Revising any of them gives a new hash, so an earlier refusal no
        // longer matches.
        string authorityHash = AuthorityHash(accountId, candidate, sourceId, grant);
        // A "starting" activation skips the stored refusal and always probes the source again.
        // Later states return the remembered refusal without calling the gateway.
        if (candidate.Activation.ObservedState != "starting")
        {
            string? refusal = RefusalReason(checkpoint, authorityHash);
            if (refusal is not null) return Refused(checkpoint, refusal, authorityHash);
        }

        // Only the matched grant is sent, so the inventory and its profile check cover just this
        // one server.
        IReadOnlyList<WorkflowVNextMcpServerInventory> inventory = AttachTrustedObservationProfiles(await gateway.ListWorkflowMcpSourcesAsync(accountId, workspaceId, new[] { grant }, cancellationToken), new[] { grant });
        WorkflowVNextMcpServerInventory? server = inventory.FirstOrDefault(item => string.Equals(item.Id, sourceId, StringComparison.Ordinal));
        // A missing or offline server backs off with status "backoff". Other failures below back
        // off with status "degraded".
        if (server is null || server.Status == "offline")
        {
            return Backoff(checkpoint, "backoff", "offline");
        }

        if (server.Status == "unauthorized")
        {
            return Refused(checkpoint, "source_unauthorized", authorityHash);
        }

        if (server.Status is "error" or "disabled")
        {
            return Backoff(checkpoint, "degraded", "source_unavailable");
        }

        // The catalog is rebuilt from the trusted inventory. A missing source propagates null
        // through ?. and lands in the same collection-unavailable backoff.
        WorkflowVNextMcpCatalog catalog = WorkflowVNextMcpSources.BuildCatalog(inventory);
        WorkflowVNextMcpSource? authoritativeSource = catalog.Sources.SingleOrDefault(item =>
            item.Kind == "mcp" && item.Id == sourceId);
        WorkflowVNextMcpCollection? collection = authoritativeSource?.Collections.SingleOrDefault(item => item.Id == collectionId);
        if (collection is null)
        {
            return Backoff(checkpoint, "degraded", "source_collection_unavailable");
        }

        string? observation = ReadString(source, "observation");
        string? changeKind = ReadString(source, "changeKind");
        IReadOnlyList<WorkflowDiagnostic> enablement = WorkflowVNextMcpSources.ValidateSourceEnablement(
            collection,
            observation,
            changeKind,
            authoritativeSource.Status,
            grant.ProviderAccountId);
        // Only the first diagnostic's code becomes the reason. Any further diagnostics are
        // dropped.
        if (enablement.Count > 0)
        {
            return Backoff(checkpoint, "degraded", enablement[0].Code);
        }

        // "binding" wins over "bind" when both are present. Clone detaches the value from the
        // trigger's document so it can be kept and passed on.
        JsonElement? binding = source.TryGetProperty("binding", out JsonElement rawBinding)
            ? rawBinding.Clone()
            : source.TryGetProperty("bind", out JsonElement alias) ? alias.Clone() : null;
        // The pointer names the binding's location for diagnostics, even when the value came from
        // the "bind" alias.
        IReadOnlyList<WorkflowDiagnostic> bindingDiagnostics = WorkflowVNextMcpSources.ValidateSourceBinding(
            collection,
            binding,
            "/trigger/source/binding");
        if (bindingDiagnostics.Count > 0)
        {
            return Backoff(checkpoint, "degraded", bindingDiagnostics[0].Code);
        }
        // On success, collection is replaced by the version with the identity namespace bound. The
        // fingerprint and every later call use the replaced collection, not the catalog entry.
        if (!WorkflowVNextMcpSources.TryBindObservationIdentityNamespace(
            collection,
            binding,
            out collection))
        {
            return Backoff(checkpoint, "degraded", "invalid_observation_scope");
        }

        // The fingerprint mixes grant revision, collection, observation settings, binding and
        // filter into the checkpoint before the cursor and prior hash are read from it.
        checkpoint = WorkflowVNextMcpSources.ApplySourceFingerprint(
            checkpoint,
            SourceFingerprint(accountId, sourceId, grant, collection, observation!, changeKind!, binding,
                candidate.Instance.Trigger.TryGetProperty("filter", out JsonElement sourceFilter)
                    && sourceFilter.ValueKind == JsonValueKind.Object
                    ? sourceFilter
                    : null));
        // A null or undefined cursor counts as absent, so the gateway receives no cursor at all.
        JsonElement? cursor = checkpoint.TryGetProperty("cursor", out JsonElement priorCursor) && priorCursor.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? priorCursor.Clone()
            : null;
        string workflowDefinitionId = candidate.Version.DefinitionId;
        string workflowInstanceId = candidate.Instance.Id;
        string workflowVersionId = candidate.Version.Id;
        string activationId = candidate.Activation.Id;
        Dramenex.Auth.AuthorizedAccountContext auth = WorkflowAuthContext.ForServiceActivation(candidate);
        // The prior resource digest goes to the gateway, and ReconcileNativeResourcePage reads the
        // same "hash" key.
        string? priorResourceHash = ReadString(checkpoint, "hash");
        WorkflowMcpObservationPage observed = await gateway.ObserveWorkflowMcpSourceAsync(
            new WorkflowMcpObserveRequest(
                accountId,
                workspaceId,
                workflowDefinitionId,
                workflowInstanceId,
                workflowVersionId,
                activationId,
                auth,
                grant,
                collection,
                binding,
                cursor,
                priorResourceHash,
                true),
            cancellationToken);
        // Unsupported reasons other than auth_expired and source_unavailable come out as
        // "degraded" through Disabled.
        if (observed.Unsupported)
        {
            return Disabled(checkpoint, observed.Reason ?? "unsupported_source");
        }
        // Only native-event collections with a page are reconciled. A reconcile failure returns
        // the fingerprinted checkpoint with no events and no backoff stamp.
        if (collection.Observation == "native_event"
            && observed.Page is not null)
        {
            (JsonElement resourceCheckpoint, WorkflowMcpObservationPage resourcePage, string? resourceReason) =
                ReconcileNativeResourcePage(checkpoint, observed, accountId, sourceId, collection.Id);
            if (resourceReason is not null)
            {
                return new(Array.Empty<WorkflowVNextMcpObservedEvent>(), checkpoint, "degraded",
                    resourceReason);
            }
            checkpoint = resourceCheckpoint;
            observed = resourcePage;
        }
        // The error object is built only when there is no page but there is a reason. auth_expired
        // becomes a non-retryable "authentication" error. Every other reason becomes a retryable
        // "unavailable" error.
        JsonElement? error = observed.Page is null && observed.Reason is not null
            ? JsonSerializer.SerializeToElement(new { kind = observed.Reason == "auth_expired" ? "authentication" : "unavailable", message = observed.Reason, retryable = observed.Reason != "auth_expired" })
            : null;
        // The filter is re-read here and cloned. Non-object filters are treated as absent, the
        // same rule the fingerprint uses.
        JsonElement? filter = candidate.Instance.Trigger.TryGetProperty("filter", out JsonElement workflowFilter) && workflowFilter.ValueKind == JsonValueKind.Object
            ? workflowFilter.Clone()
            : null;
        WorkflowVNextMcpObserveResult result = WorkflowVNextMcpSources.Observe(
            collection,
            checkpoint,
            observed.Page,
            error,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            null,
            changeKind,
            filter);
        // Only a disabled auth_expired result keeps the authority hash, so the next non-starting
        // run refuses early. Every other result sets the key to null if it was present.
        return result is { Status: "disabled", Reason: "auth_expired" }
            ? result with { Checkpoint = WithAuthorityHash(result.Checkpoint, authorityHash) }
            : result with { Checkpoint = WithAuthorityHash(result.Checkpoint, null) };
    }

    /// <summary>
    /// Stopping needs only the activation's identity and auth context. No grant or checkpoint is
    /// consulted.
    /// </summary>
    public Task StopServiceSourceAsync(WorkflowVNextServiceSupervisorCandidate candidate, CancellationToken cancellationToken = default)
    {
        WorkflowVNextServiceActivationRecord activation = candidate.Activation;
        return gateway.StopWorkflowMcpObservationAsync(new(
            activation.Owner.AccountId,
            activation.Owner.WorkspaceId,
            candidate.Version.DefinitionId,
            candidate.Instance.Id,
            candidate.Version.Id,
            activation.Id,
            WorkflowAuthContext.ForServiceActivation(candidate)), cancellationToken);
    }


    /// <summary>
    /// Turns a native-event page into a resource-change page. It hashes the resource, emits at most
    /// one item when the digest changed, and tags that item with a cursor made of a lineage hash
    /// and a generation counter. A non-null Reason means the page could not be read, and the caller
    /// then discards the returned checkpoint and page.
    /// </summary>
    internal static (JsonElement Checkpoint, WorkflowMcpObservationPage Page, string? Reason) ReconcileNativeResourcePage(
        JsonElement checkpoint, WorkflowMcpObservationPage page, string accountId, string sourceId, string collectionId)
    {
        // Non-object pages pass through untouched with no reason.
        if (page.Page is not { ValueKind: JsonValueKind.Object } value)
        {
            return (checkpoint, page, null);
        }
        // The generation comes from the stored checkpoint cursor. The sequence comes from the new
        // page's nextCursor. Either one being unreadable rejects the page.
        if (!TryReadResourceGeneration(checkpoint, out long generation))
        {
            return (checkpoint, page, "invalid_native_resource_cursor");
        }
        if (!TryReadSequence(value, out long sequence))
        {
            return (checkpoint, page, "invalid_native_resource_cursor");
        }
        JsonElement? latestChange = null;
        JsonElement resource;
        // A baseline page carries the whole resource under "resource". A change page carries it as
        // the payload of the first item. Only items[0] is considered.
        if (page.Baseline)
        {
            if (!value.TryGetProperty("resource", out resource))
            {
                return (checkpoint, page, "invalid_native_resource_page");
            }
        }
        else if (value.TryGetProperty("items", out JsonElement items)
            && items.ValueKind == JsonValueKind.Array
            && items.GetArrayLength() > 0)
        {
            if (items[0].ValueKind != JsonValueKind.Object
                || !items[0].TryGetProperty("payload", out resource))
            {
                return (checkpoint, page, "invalid_native_resource_page");
            }
            latestChange = items[0].Clone();
        }
        else
        {
            // A non-baseline page with no items leaves the digest alone and only carries the
            // generation forward into nextCursor.
            return (checkpoint, PreserveResourceGeneration(page, sequence, generation), null);
        }
        string digest = WorkflowVNextMcpSources.HashResource(resource);
        string? priorDigest = ReadString(checkpoint, "hash");
        // With no stored digest, a baseline only records the digest and does not count as a
        // change, while a first change page does count. Example: hash null plus baseline gives
        // changed=false, so the generation stays and items is emptied.
        bool changed = priorDigest is null
            ? !page.Baseline
            : !string.Equals(priorDigest, digest, StringComparison.Ordinal);
        // The guard stops the increment below from overflowing. The page is rejected instead.
        if (changed && generation == long.MaxValue)
        {
            return (checkpoint, page, "native_resource_generation_exhausted");
        }
        if (changed) generation++;
        string? sourceFingerprint = ReadString(checkpoint, "sourceFingerprint") ?? string.Empty;
        // The lineage is lowercase hex SHA-256 of account, source, collection and fingerprint
        // joined by newlines. Changing any of them changes the cursor prefix. Example: generation
        // 4 with a change gives "resource:<lineage>:5".
        string lineageBasis = string.Join('\n', accountId, sourceId, collectionId, sourceFingerprint);
        string lineage = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lineageBasis))).ToLowerInvariant();
        string cursor = $"resource:{lineage}:{generation.ToString(CultureInfo.InvariantCulture)}";
        // The page is copied so its other fields survive. Its items are then replaced wholesale by
        // at most one item.
        JsonObject replacement = JsonNode.Parse(value.GetRawText()) as JsonObject ?? new JsonObject();
        JsonArray replacementItems = new();
        if (changed)
        {
            // A changed baseline gets a synthesized item: identity is the collection id,
            // changeKind is collection_changed, and the payload is the resource. A change page
            // reuses its first item.
            JsonObject item = page.Baseline
                ? new JsonObject { ["identity"] = collectionId, ["changeKind"] = "collection_changed", ["payload"] = JsonNode.Parse(resource.GetRawText()) }
                : latestChange is { ValueKind: JsonValueKind.Object } change
                    ? JsonNode.Parse(change.GetRawText()) as JsonObject ?? new JsonObject()
                    : new JsonObject();
            item["cursor"] = cursor;
            replacementItems.Add(item);
        }
        replacement["items"] = replacementItems;
        // Writes nextCursor in the object shape that TryReadResourceGeneration and TryReadSequence
        // accept.
        replacement["nextCursor"] = new JsonObject { ["sequence"] = sequence, ["resourceGeneration"] = generation };
        using JsonDocument document = JsonDocument.Parse(replacement.ToJsonString());
        // The digest is stored even when unchanged, so the next page is compared against the
        // latest content.
        JsonElement persisted = SetResourceDigest(checkpoint, digest);
        // Clone lets the page element outlive the document disposed at the end of this method.
        return (persisted, page with { Page = document.RootElement.Clone() }, null);
    }

    /// <summary>
    /// Rewrites only nextCursor so an empty change page keeps the current generation. A non-object
    /// page is returned as is.
    /// </summary>
    private static WorkflowMcpObservationPage PreserveResourceGeneration(
        WorkflowMcpObservationPage page, long sequence, long generation)
    {
        if (page.Page is not { ValueKind: JsonValueKind.Object } value)
        {
            return page;
        }

        JsonObject replacement = JsonNode.Parse(value.GetRawText()) as JsonObject ?? new JsonObject();
        replacement["nextCursor"] = new JsonObject
        {
            ["sequence"] = sequence,
            ["resourceGeneration"] = generation,
        };
        using JsonDocument document = JsonDocument.Parse(replacement.ToJsonString());
        return page with { Page = document.RootElement.Clone() };
    }

    /// <summary>
    /// Reads the generation from the stored cursor. An absent or null cursor, a plain non-negative
    /// number or digit string, or an object without resourceGeneration all give 0 and true.
    /// Examples: {"sequence":7,"resourceGeneration":3} gives 3, and "12" gives true with 0. A
    /// negative number, a missing sequence or a non-integer gives false.
    /// </summary>
    private static bool TryReadResourceGeneration(JsonElement checkpoint, out long generation)
    {
        generation = 0;
        if (!checkpoint.TryGetProperty("cursor", out JsonElement cursor)
            || cursor.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return true;
        }
        if (cursor.ValueKind is JsonValueKind.String or JsonValueKind.Number)
        {
            // NumberStyles.None rejects signs and whitespace, so "-1" or " 5" fails to parse.
            return cursor.ValueKind == JsonValueKind.Number
                ? cursor.TryGetInt64(out _) && cursor.GetInt64() >= 0
                : long.TryParse(cursor.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out _)
                    && long.Parse(cursor.GetString()!, NumberStyles.None, CultureInfo.InvariantCulture) >= 0;
        }
        if (cursor.ValueKind != JsonValueKind.Object
            || !cursor.TryGetProperty("sequence", out JsonElement sequence)
            || sequence.ValueKind != JsonValueKind.Number
            || !sequence.TryGetInt64(out _)
            || sequence.GetInt64() < 0)
        {
            return false;
        }
        if (!cursor.TryGetProperty("resourceGeneration", out JsonElement value))
        {
            return true;
        }
        if (value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out generation)
            || generation < 0)
        {
            // Resets the value TryGetInt64 may have written, so a failed read reports 0.
            generation = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reads the page's nextCursor as a non-negative integer, a digit string or an object with
    /// "sequence". An absent nextCursor fails, unlike an absent checkpoint cursor.
    /// </summary>
    private static bool TryReadSequence(JsonElement page, out long sequence)
    {
        sequence = 0;
        if (!page.TryGetProperty("nextCursor", out JsonElement cursor))
        {
            return false;
        }
        if (cursor.ValueKind == JsonValueKind.Number)
        {
            return cursor.TryGetInt64(out sequence) && sequence >= 0;
        }
        if (cursor.ValueKind == JsonValueKind.String)
        {
            return long.TryParse(cursor.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out sequence) && sequence >= 0;
        }
        if (cursor.ValueKind != JsonValueKind.Object || !cursor.TryGetProperty("sequence", out JsonElement value)
            || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out sequence) || sequence < 0)
        {
            sequence = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Copies the checkpoint, or starts a new object when it is not one, sets "hash" and passes the
    /// result through PersistCheckpoint.
    /// </summary>
    private static JsonElement SetResourceDigest(JsonElement checkpoint, string digest)
    {
        JsonObject node = checkpoint.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(checkpoint.GetRawText()) as JsonObject ?? new JsonObject()
            : new JsonObject();
        node["hash"] = digest;
        using JsonDocument document = JsonDocument.Parse(node.ToJsonString());
        return WorkflowVNextMcpSources.PersistCheckpoint(document.RootElement.Clone());
    }

    /// <summary>
    /// Hashes the canonical form of every setting that defines what is observed. The result is a
    /// "sha256:"-prefixed lowercase hex string. A missing binding hashes as {} and a missing
    /// profile or filter as null, so equal settings always give the same fingerprint.
    /// </summary>
    private static string SourceFingerprint(
        string accountId,
        string sourceId,
        WorkflowMcpServerGrant grant,
        WorkflowVNextMcpCollection collection,
        string observation,
        string changeKind,
        JsonElement? binding,
        JsonElement? filter)
    {
        JsonObject payload = new()
        {
            ["accountId"] = accountId,
            ["sourceId"] = sourceId,
            ["providerAccountId"] = grant.ProviderAccountId,
            ["proposalDigest"] = grant.ProposalDigest,
            ["revision"] = grant.Revision,
            ["collection"] = collection.Id,
            ["bindingKind"] = collection.BindingKind,
            ["bindingName"] = collection.BindingName,
            ["observationProfile"] = collection.ObservationProfile is { } profile
                ? JsonNode.Parse(profile.GetRawText())
                : null,
            ["identityNamespace"] = collection.IdentityNamespace,
            ["observation"] = observation,
            ["changeKind"] = changeKind,
            ["binding"] = binding is { ValueKind: JsonValueKind.Object } selection
                ? JsonNode.Parse(selection.GetRawText())
                : new JsonObject(),
            ["filter"] = filter is { ValueKind: JsonValueKind.Object } sourceFilter
                ? JsonNode.Parse(sourceFilter.GetRawText())
                : null,
        };
        string canonical = Canonical(payload);
        return "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>
    /// Applies daemon-owned observation profiles. Duplicate, changed, or
    /// undeclared trigger entries are kept opaque so their canonical collection
    /// digest cannot validate.
    /// </summary>
    private static IReadOnlyList<WorkflowVNextMcpServerInventory> AttachTrustedObservationProfiles(
        IReadOnlyList<WorkflowVNextMcpServerInventory> inventory,
        IReadOnlyList<WorkflowMcpServerGrant> grants)
    {
        // Grants sharing a SourceId are dropped entirely, so their server is handled as ungranted
        // below.
        Dictionary<string, WorkflowMcpServerGrant> grantsByServer = grants
            .GroupBy(item => item.SourceId, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);
        using JsonDocument invalidDocument = JsonDocument.Parse("{}");
        // Cloned so the placeholder remains usable after invalidDocument is disposed. The same
        // element is shared by every tool it replaces.
        JsonElement invalidProfile = invalidDocument.RootElement.Clone();
        WorkflowVNextMcpServerInventory[] result = new WorkflowVNextMcpServerInventory[inventory.Count];

        for (int serverIndex = 0; serverIndex < inventory.Count; serverIndex++)
        {
            WorkflowVNextMcpServerInventory server = inventory[serverIndex];
            // Servers without a tool list pass through unchanged.
            if (server.Tools is null)
            {
                result[serverIndex] = server;
                continue;
            }
            if (!grantsByServer.TryGetValue(server.Id, out WorkflowMcpServerGrant? grant))
            {
                // An ungranted server must not acquire a polling proposal from
                // daemon memory. Preserve its discovered facts while closing the
                // trusted profile slot.
                result[serverIndex] = server with
                {
                    Tools = server.Tools.Select(tool => tool with
                    {
                        ObservationProfile = HasObservationProfileValue(tool.ObservationProfile)
                            ? invalidProfile
                            : null,
                    }).ToArray(),
                };
                continue;
            }

            // Each grant binding with a profile becomes a declaration keyed by the tool name that
            // TryGetProfileTool extracts. Unreadable ones are kept and marked invalid.
            var declarations = grant.Config.ProviderBindings
                .Where(binding => binding.ObservationProfile is not null)
                .Select(binding => WorkflowVNextMcpSources.TryGetProfileTool(binding.ObservationProfile, out string? tool)
                    ? (Tool: tool!, Profile: binding.ObservationProfile, Valid: true)
                    : (Tool: "", Profile: binding.ObservationProfile, Valid: false))
                .ToArray();
            // A single unreadable declaration makes every tool on this server invalid, not just
            // the tool it names.
            bool invalidDeclaration = declarations.Any(item => !item.Valid);
            result[serverIndex] = server with
            {
                Tools = server.Tools.Select(tool =>
                {
                    // Two valid declarations naming the same tool make it ambiguous, so that tool
                    // gets the placeholder.
                    var matches = declarations.Where(item => item.Valid && string.Equals(item.Tool, tool.Name, StringComparison.Ordinal)).ToArray();
                    if (invalidDeclaration || matches.Length > 1)
                    {
                        return tool with { ObservationProfile = invalidProfile };
                    }
                    if (matches.Length == 1)
                    {
                        JsonElement? declared = matches[0].Profile;
                        // The declared profile replaces the reported one only when the two are
                        // equal. A mismatch gets the placeholder.
                        return WorkflowVNextMcpSources.ObservationProfilesEqual(tool.ObservationProfile, declared)
                            ? tool with { ObservationProfile = declared!.Value.Clone() }
                            : tool with { ObservationProfile = invalidProfile };
                    }
                    // An undeclared tool keeps null only if it reported no profile. Any reported
                    // profile gets the placeholder.
                    return HasObservationProfileValue(tool.ObservationProfile)
                        ? tool with { ObservationProfile = invalidProfile }
                        : tool with { ObservationProfile = null };
                }).ToArray(),
            };
        }
        return result;
    }

    /// <summary>
    /// JSON null reports absence. Only nontrivial material may close the
    /// profile slot.
    /// </summary>
    private static bool HasObservationProfileValue(JsonElement? profile) =>
        profile is { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined };

    /// <summary>
    /// Produces whitespace-free JSON with object keys sorted ordinally and arrays kept in order, so
    /// equal content gives equal hashes whatever the property order. Keys go through JsonSerializer
    /// so they are escaped. Scalars use their own JSON text.
    /// </summary>
    private static string Canonical(JsonNode? node)
    {
        if (node is null) return "null";
        if (node is JsonValue) return node.ToJsonString();
        if (node is JsonArray array) return "[" + string.Join(',', array.Select(Canonical)) + "]";
        if (node is JsonObject obj)
        {
            return "{" + string.Join(',', obj.Select(property => property.Key).Order(StringComparer.Ordinal)
                .Select(key => JsonSerializer.Serialize(key) + ":" + Canonical(obj[key]))) + "}";
        }
        return node.ToJsonString();
    }

    /// <summary>
    /// Stamps no reason and no backoff. The checkpoint is only persisted. The status is "disabled"
    /// for auth_expired and source_unavailable and "degraded" for every other reason.
    /// </summary>
    private static WorkflowVNextMcpObserveResult Disabled(JsonElement checkpoint, string reason)
    {
        string status = reason is "auth_expired" or "source_unavailable" ? "disabled" : "degraded";
        return new(Array.Empty<WorkflowVNextMcpObservedEvent>(), WorkflowVNextMcpSources.PersistCheckpoint(checkpoint), status, reason);
    }

    private static WorkflowVNextMcpObserveResult Backoff(JsonElement checkpoint, string status, string reason)
    {
        // Now plus 30,000 milliseconds. The same value is stored as both the backoff deadline and
        // the next observation time.
        long next = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 30_000;
        JsonObject payload = StampedCheckpoint(checkpoint, reason);
        payload["backoffUntil"] = next;
        payload["nextObservationAt"] = next;
        // The key is set to null only when it already exists, so checkpoints without a refusal
        // gain no new key.
        if (payload.ContainsKey(RefusedAuthorityProperty)) payload[RefusedAuthorityProperty] = null;
        return new(Array.Empty<WorkflowVNextMcpObservedEvent>(), PersistedCheckpoint(payload), status, reason);
    }

    private static WorkflowVNextMcpObserveResult Refused(JsonElement checkpoint, string reason, string authorityHash)
    {
        // Keep no next poll. An exact non-starting supervisor retry may revisit
        // this one bounded authority after it has been revised.
        JsonObject payload = StampedCheckpoint(checkpoint, reason);
        payload["backoffUntil"] = null;
        payload["nextObservationAt"] = null;
        payload[RefusedAuthorityProperty] = authorityHash;
        return new(Array.Empty<WorkflowVNextMcpObservedEvent>(), PersistedCheckpoint(payload), "disabled", reason);
    }

    /// <summary>
    /// Unlike SourceFingerprint, the result is bare lowercase hex with no prefix. The versioned
    /// "kind" value keeps this payload distinct from other hashed payloads.
    /// </summary>
    private static string AuthorityHash(
        string accountId,
        WorkflowVNextServiceSupervisorCandidate candidate,
        string sourceId,
        WorkflowMcpServerGrant grant)
    {
        JsonObject payload = new()
        {
            ["kind"] = "workflow-mcp-refusal-authority/v1",
            ["accountId"] = accountId,
            ["activationId"] = candidate.Activation.Id,
            ["versionId"] = candidate.Version.Id,
            ["sourceId"] = sourceId,
            ["providerAccountId"] = grant.ProviderAccountId,
            ["proposalDigest"] = grant.ProposalDigest,
            ["revision"] = grant.Revision,
        };
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Canonical(payload)))).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the stored reason only when it is source_unauthorized or auth_expired and the
    /// recorded hash matches the current one, ignoring case. Otherwise it returns null and
    /// observation continues.
    /// </summary>
    private static string? RefusalReason(JsonElement checkpoint, string authorityHash)
    {
        if (checkpoint.ValueKind != JsonValueKind.Object) return null;
        string? reason = ReadString(checkpoint, "reason");
        bool currentAuthority = string.Equals(
            ReadString(checkpoint, RefusedAuthorityProperty),
            authorityHash,
            StringComparison.OrdinalIgnoreCase);
        return currentAuthority && reason is "source_unauthorized" or "auth_expired" ? reason : null;
    }

    /// <summary>
    /// Leaves the checkpoint as is when there is nothing to set or clear. Clearing writes JSON null
    /// rather than removing the key.
    /// </summary>
    private static JsonElement WithAuthorityHash(JsonElement checkpoint, string? authorityHash)
    {
        if (checkpoint.ValueKind != JsonValueKind.Object) return checkpoint;
        if (authorityHash is null && ReadString(checkpoint, RefusedAuthorityProperty) is null) return checkpoint;
        JsonObject payload = JsonNode.Parse(checkpoint.GetRawText()) as JsonObject ?? new JsonObject();
        payload[RefusedAuthorityProperty] = authorityHash;
        return PersistedCheckpoint(payload);
    }

    /// <summary>
    /// Copies the checkpoint, or starts a new object when it is not one, and overwrites "reason".
    /// The caller adds its own fields before persisting.
    /// </summary>
    private static JsonObject StampedCheckpoint(JsonElement checkpoint, string reason)
    {
        JsonObject payload = checkpoint.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(checkpoint.GetRawText()) as JsonObject ?? new JsonObject()
            : new JsonObject();
        payload["reason"] = reason;
        return payload;
    }

    /// <summary>
    /// Reparses the node so PersistCheckpoint receives a detached element that outlives the
    /// disposed document.
    /// </summary>
    private static JsonElement PersistedCheckpoint(JsonObject node)
    {
        using JsonDocument document = JsonDocument.Parse(node.ToJsonString());
        return WorkflowVNextMcpSources.PersistCheckpoint(document.RootElement.Clone());
    }

    /// <summary>
    /// Returns null for a missing property or a non-string value, so a numeric or null field reads
    /// the same as an absent one.
    /// </summary>
    private static string? ReadString(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
