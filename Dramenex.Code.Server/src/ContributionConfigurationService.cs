/*
 * Keeps per-account configuration rows for installed package contributions. Secret fields live in
 * a host secret store, and the database row holds only redacted slot metadata. Every read or
 * mutation loads a row filtered by the caller's account, then runs the same chain before returning
 * a redacted snapshot: capability demand, installation-instance check, application entitlement
 * against the active package, and a canonical comparison of the stored schema with the declared
 * one. Writes bump Revision and ETag, add a revision row and an audit event, commit once, retire
 * native credential bindings and then publish a domain event. Migrations run under a semaphore and
 * a home-directory file lock, and use pending-migration marker rows that recovery deletes together
 * with their copied secret slots.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Dramenex.Auth;

using Microsoft.EntityFrameworkCore;

using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Code.Server.NativeServices;
using Dramenex.Contracts.Extensions;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// Every public entry point returns a ContributionConfigurationResult, or a list of snapshots,
/// instead of throwing for expected refusals. The private helpers return null for "passed" and a
/// failed result for the first check that refuses, so callers can chain them with early returns.
/// </summary>
internal sealed class ContributionConfigurationService
{
    /// <summary>
    /// Domain event type that PublishAsync attaches to every configuration change it appends.
    /// </summary>
    public const string EventType = "extension.configuration.updated";
    /// <summary>
    /// Anchored on both ends, so it accepts only the literal prefix followed by exactly 64
    /// lowercase hex digits. Uppercase hex, surrounding whitespace or a shorter hash fails, and the
    /// write is refused with invalid_digest.
    /// </summary>
    private static readonly Regex DigestPattern = new("^sha256:[0-9a-f]{64}$", RegexOptions.Compiled);

    /// <summary>
    /// Each operation creates its own context from this factory and disposes it at the end, so no
    /// tracked entities are shared between calls.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    /// <summary>
    /// Holds secret values keyed by SecretKey strings. Rows store only the
    /// configured/version/revoked/kind metadata that mirrors this store.
    /// </summary>
    private readonly IHostSecretService _secrets;
    /// <summary>
    /// Resolves package ids to the currently active installed package, and provides the host
    /// instance id and home directory used by installation scope and the migration lock.
    /// </summary>
    private readonly IInstalledPackageDirectory _packages;
    /// <summary>
    /// The only dependency the constructor null-checks. Every application authorization path goes
    /// through IsEntitledAsync on this store.
    /// </summary>
    private readonly IAppEntitlementStore _entitlements;
    /// <summary>
    /// When null, PublishAsync returns without appending anything.
    /// </summary>
    private readonly DomainEventStore? _events;
    /// <summary>
    /// When null, ApplySemantic falls back to the no-op validator instance.
    /// </summary>
    private readonly IContributionSemanticValidator? _semanticValidator;
    private readonly IExtensionAccountGrantStore? _accountGrants;
    /// <summary>
    /// When null, writes commit without retiring any native credential binding for the changed row.
    /// </summary>
    private readonly NativeServiceBindingActivationCoordinator? _nativeBindings;
    /// <summary>
    /// One-slot semaphore that serializes MigrateAsync and RecoverPendingMigrationsAsync on this
    /// service instance. The home-directory file lock taken right after it adds a second gate keyed
    /// on a path.
    /// </summary>
    private readonly SemaphoreSlim _migrationGate = new(1, 1);

    /// <summary>
    /// Optional collaborators default to null and are stored as passed. Only entitlements throws
    /// ArgumentNullException when missing.
    /// </summary>
    public ContributionConfigurationService(
        IDbContextFactory<CellDbContext> contextFactory,
        IHostSecretService secrets,
        IInstalledPackageDirectory packages,
        IAppEntitlementStore entitlements,
        DomainEventStore? events = null,
        IContributionSemanticValidator? semantic = null,
        IExtensionAccountGrantStore? accountGrants = null,
        NativeServiceBindingActivationCoordinator? nativeBindings = null)
    {
        _contextFactory = contextFactory;
        _secrets = secrets;
        _packages = packages;
        _entitlements = entitlements ?? throw new ArgumentNullException(nameof(entitlements));
        _events = events;
        _semanticValidator = semantic;
        _accountGrants = accountGrants;
        _nativeBindings = nativeBindings;
    }

    /// <summary>
    /// Read view of one row. It runs the shared check chain with read capabilities, for example
    /// projects.read for a project-scoped row.
    /// </summary>
    public Task<ContributionConfigurationResult> GetAsync(
        AuthorizedAccountContext actor,
        string id,
        CancellationToken cancellationToken = default)
    {
        return GetCoreAsync(actor, id, write: false, cancellationToken);
    }

    /// <summary>
    /// Runs the same chain as GetAsync but demands write capabilities, such as integrations.manage
    /// for account scope. A caller preparing a credential change therefore needs manage or execute
    /// rights, not just read.
    /// </summary>
    internal Task<ContributionConfigurationResult> GetForCredentialMutationAsync(
        AuthorizedAccountContext actor,
        string id,
        CancellationToken cancellationToken = default)
    {
        return GetCoreAsync(actor, id, write: true, cancellationToken);
    }

    /// <summary>
    /// Checks run in a fixed order: account-filtered lookup, capability demand, migration marker,
    /// installation instance, entitlement, stored-schema match. The first refusal is returned as
    /// is. The row is loaded without tracking because nothing is saved here.
    /// </summary>
    private async Task<ContributionConfigurationResult> GetCoreAsync(
        AuthorizedAccountContext actor,
        string id,
        bool write,
        CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The filter includes the caller's account, so an id that belongs to another account gives
        // configuration_not_found rather than a forbidden code. SingleOrDefaultAsync throws if the
        // id matched more than one row.
        var row = await context.ContributionConfigurations
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == id && item.AccountId == actor.AccountId, cancellationToken);
        if (row is null)
        {
            return ContributionConfigurationResult.Fail("configuration_not_found");
        }

        var demand = DemandLoaded(actor, row, write);
        if (demand is not null)
        {
            return demand;
        }

        // Rows in this state are unfinished migration targets. Reads refuse them until the
        // migration finalizes them or recovery deletes them.
        if (row.ValidationState == "pending-migration")
        {
            return ContributionConfigurationResult.Fail("configuration_migration_pending");
        }

        // Only installation-scoped rows can fail here: their ResourceId must equal the current
        // host instance id.
        var instance = await DemandCurrentInstanceAsync(row, cancellationToken).ConfigureAwait(false);
        if (instance is not null)
        {
            return instance;
        }

        // Entitlement is checked against the row's own digest. After the package is upgraded to a
        // new digest, a row still pinned to the old one fails with digest_not_active until it is
        // migrated.
        var authorized = await AuthorizeApplicationAsync(
            actor,
            row.PackageId,
            row.PackageDigest,
            row.ContributionId,
            cancellationToken);
        if (authorized is not null)
        {
            return authorized;
        }
        // The schema saved on the row must canonically equal the schema the active package
        // declares now. Any drift gives configuration_schema_mismatch.
        var stored = ValidateStoredConfiguration(row);
        if (stored is not null)
        {
            return stored;
        }

        // ToSnapshot reads live slot metadata from the secret store instead of trusting the row's
        // stored slot JSON for declared secret fields.
        return Ok(ToSnapshot(row));
    }

    /// <summary>
    /// Rows that fail any check are silently skipped instead of failing the whole list. A blank
    /// scope or packageId means no filter on that column. Results are ordered by UpdatedAt
    /// ascending, oldest change first.
    /// </summary>
    public async Task<IReadOnlyList<ContributionConfigurationSnapshot>> ListAsync(
        AuthorizedAccountContext actor,
        string? scope = null,
        string? packageId = null,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        IQueryable<CellContributionConfiguration> query = context.ContributionConfigurations
            .AsNoTracking()
            .Where(row => row.AccountId == actor.AccountId);
        if (!string.IsNullOrWhiteSpace(scope))
        {
            query = query.Where(row => row.Scope == scope);
        }

        if (!string.IsNullOrWhiteSpace(packageId))
        {
            query = query.Where(row => row.PackageId == packageId);
        }

        var rows = await query
            .OrderBy(row => row.UpdatedAt)
            .ToListAsync(cancellationToken);

        var snapshots = new List<ContributionConfigurationSnapshot>();
        foreach (var row in rows)
        {
            // Unfinished migration targets never appear in listings.
            if (row.ValidationState == "pending-migration")
            {
                continue;
            }

            // A row the caller cannot read is dropped, for example a user-scoped row owned by
            // another principal.
            if (DemandLoaded(actor, row, write: false) is not null)
            {
                continue;
            }

            // The || short-circuits, so the stored-schema check runs only for rows that pass the
            // instance check. Here it runs before entitlement, unlike GetCoreAsync, but since any
            // failure skips the row the listed set is the same.
            if (await DemandCurrentInstanceAsync(row, cancellationToken).ConfigureAwait(false) is not null
                || ValidateStoredConfiguration(row) is not null)
            {
                continue;
            }

            var authorized = await AuthorizeApplicationAsync(
                actor,
                row.PackageId,
                row.PackageDigest,
                row.ContributionId,
                cancellationToken);
            if (authorized is not null)
            {
                continue;
            }

            snapshots.Add(ToSnapshot(row));
        }

        return snapshots;
    }

    /// <summary>
    /// Dry run with no actor and no entitlement check; ValidateAsync adds the entitlement check.
    /// The client's schema and UI are replaced by the declared ones. The values are evaluated as a
    /// fresh write, and the preview is checked so that no secret text can come back out.
    /// </summary>
    public ContributionConfigurationResult Validate(ContributionConfigurationWrite write)
    {
        if (!ResolveAuthoritativeConfiguration(write, out var asset, out var lookupFailure))
        {
            return lookupFailure!;
        }

        // Whatever schema, declaration or UI the client sent is discarded. Only the installed
        // declaration, or the built-in catalog entry, decides what is valid.
        write = write with
        {
            Schema = asset.Schema,
            Declaration = null,
            Ui = asset.Ui
        };
        var diagnostic = DiagnoseWrite(write);
        if (diagnostic is not null)
        {
            return diagnostic;
        }

        // No existing row is passed, so secret fields the client omits are not filled with the
        // configured placeholder. They are evaluated as absent.
        var evaluation = EvaluateWrite(write, null);
        if (!evaluation.Ok)
        {
            return ContributionConfigurationResult.Fail(evaluation.Code ?? "invalid_configuration");
        }

        // The preview carries the evaluator's read view and enriched slot metadata. Either one
        // holding a secret value refuses the result.
        var preview = Preview(write, evaluation);
        if (ExtensionConfigurationValidation.ContainsSecretValue(preview.Values)
            || ExtensionConfigurationValidation.ContainsSecretValue(preview.SecretSlots))
        {
            return ContributionConfigurationResult.Fail("secret_on_read");
        }

        // A null semantic result means no blocking diagnostics, and the preview comes back with
        // its event payload.
        var semanticFailure = ApplySemantic(write, preview);
        return semanticFailure ?? Ok(preview, EventPayload(preview));
    }

    /// <summary>
    /// Checks entitlement for the caller's application first, then delegates to Validate, which
    /// resolves the package a second time to get the authoritative schema.
    /// </summary>
    public async Task<ContributionConfigurationResult> ValidateAsync(
        AuthorizedAccountContext actor,
        ContributionConfigurationWrite write,
        CancellationToken cancellationToken = default)
    {
        var authorized = await AuthorizeApplicationAsync(
            actor,
            write.PackageId,
            write.PackageDigest,
            write.ContributionId,
            cancellationToken).ConfigureAwait(false);
        if (authorized is not null)
        {
            return authorized;
        }

        return Validate(write);
    }

    /// <summary>
    /// Returns the declared schema and UI for a contribution/configuration pair without reading any
    /// database row. The caller supplies no digest: entitlement is checked against the active
    /// installed digest, so the contract always describes the current package.
    /// </summary>
    public async Task<ContributionConfigurationResult> ResolveContractAsync(
        AuthorizedAccountContext actor,
        string packageId,
        string contributionId,
        string configurationId,
        string scope,
        string? kind = null,
        CancellationToken cancellationToken = default)
    {
        // Any blank identifier gives configuration_not_declared before the package is resolved.
        if (string.IsNullOrWhiteSpace(packageId)
            || string.IsNullOrWhiteSpace(contributionId)
            || string.IsNullOrWhiteSpace(configurationId)
            || string.IsNullOrWhiteSpace(scope))
        {
            return ContributionConfigurationResult.Fail("configuration_not_declared");
        }

        var resolution = _packages.Resolve(packageId);
        var installed = resolution.Package;
        if (installed is null)
        {
            return ContributionConfigurationResult.Fail(
                resolution.Code ?? "package_not_active");
        }
        if (!installed.ContributionIds.Contains(contributionId))
        {
            return ContributionConfigurationResult.Fail("contribution_not_declared");
        }

        // SingleOrDefault throws InvalidOperationException if the manifest declares the same id
        // and scope twice. A null asset list counts as not declared.
        var asset = installed.ConfigurationAssets?.SingleOrDefault(item =>
            string.Equals(item.Id, configurationId, StringComparison.Ordinal)
            && string.Equals(item.Scope, scope, StringComparison.Ordinal));
        if (asset is null)
        {
            return ContributionConfigurationResult.Fail("configuration_not_declared");
        }

        // A blank kind accepts a binding under any contribution kind in the manifest. A given kind
        // must match the key under "contributions" exactly.
        var declared = string.IsNullOrWhiteSpace(kind)
            ? ContributionBindsConfigurationAnyKind(installed, contributionId, configurationId)
            : ContributionBindsConfiguration(installed, kind, contributionId, configurationId);
        if (!declared)
        {
            return ContributionConfigurationResult.Fail("configuration_not_bound");
        }

        var authorized = await AuthorizeApplicationAsync(
            actor,
            packageId,
            installed.PackageDigest,
            contributionId,
            cancellationToken).ConfigureAwait(false);
        if (authorized is not null)
        {
            return authorized;
        }

        // Result fields are positional. Only the success flag, the code and the final contract
        // slot are filled here, and the snapshot, diff and payload positions stay null.
        return new ContributionConfigurationResult(
            true,
            "ok",
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            new ContributionConfigurationContract(
                installed.PackageId,
                installed.PackageDigest,
                contributionId,
                configurationId,
                scope,
                asset.Schema,
                asset.Ui));
    }

    /// <summary>
    /// Actor-driven invocation. The account comes from the authenticated actor, and the core later
    /// applies entitlement and capability demands because the actor is non-null.
    /// </summary>
    public Task<ContributionInvocationConfigurationResult> ResolveInvocationConfigurationAsync(
        AuthorizedAccountContext actor,
        string packageId,
        string packageDigest,
        string contributionId,
        CancellationToken cancellationToken = default)
    {
        return ResolveInvocationConfigurationCoreAsync(
            actor,
            execution: null,
            actor.AccountId,
            packageId,
            packageDigest,
            contributionId,
            cancellationToken);
    }

    /// <summary>
    /// Host-driven invocation. Authorization requires all three: a host-assigned calling identity,
    /// an account that is not a synthetic host account, and an entitlement for the calling
    /// application. Because &amp;&amp; short-circuits, the entitlement store is not queried when
    /// either of the first two fails.
    /// </summary>
    public async Task<ContributionInvocationConfigurationResult> ResolveExecutionConfigurationAsync(
        ExtensionExecutionContext execution,
        string packageId,
        string packageDigest,
        string contributionId,
        CancellationToken cancellationToken = default)
    {
        var callingApplicationAuthorized =
            InvokeCallingIdentity.HasHostAssigned(
                execution.IdentitySource,
                execution.CallingApplicationId,
                execution.CallingPrincipalKind,
                execution.CallingPrincipalId)
            && !ExtensionExecutionContext.IsSyntheticHostAccount(execution.AccountId)
            && await _entitlements.IsEntitledAsync(
                execution.AccountId,
                execution.CallingApplicationId,
                packageId,
                "configuration",
                packageDigest,
                contributionId,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!callingApplicationAuthorized)
        {
            return ContributionInvocationConfigurationResult.Fail("application_mismatch");
        }

        // With a null actor the core skips AuthorizeApplicationAsync and DemandLoaded. The check
        // above is the only caller authorization on this path.
        return await ResolveInvocationConfigurationCoreAsync(
            null,
            execution,
            execution.AccountId,
            packageId,
            packageDigest,
            contributionId,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds the one account-scoped row bound to the contribution and returns its values plus
    /// revealed secrets. Secrets are revealed only after the row, its slot metadata and the secret
    /// store all agree. The re-evaluated values must then reproduce the stored JSON byte for byte
    /// in canonical form.
    /// </summary>
    private async Task<ContributionInvocationConfigurationResult> ResolveInvocationConfigurationCoreAsync(
        AuthorizedAccountContext? actor,
        ExtensionExecutionContext? execution,
        string accountId,
        string packageId,
        string packageDigest,
        string contributionId,
        CancellationToken cancellationToken)
    {
        // A blank package id, digest or contribution id is refused before any lookup.
        if (string.IsNullOrWhiteSpace(packageId) || string.IsNullOrWhiteSpace(packageDigest)
            || string.IsNullOrWhiteSpace(contributionId))
        {
            return ContributionInvocationConfigurationResult.Fail("configuration_not_declared");
        }

        if (actor is not null)
        {
            var authorized = await AuthorizeApplicationAsync(
                actor,
                packageId,
                packageDigest,
                contributionId,
                cancellationToken).ConfigureAwait(false);
            if (authorized is not null)
            {
                return ContributionInvocationConfigurationResult.Fail(authorized.Code);
            }
        }

        var resolution = _packages.Resolve(packageId);
        var installed = resolution.Package;
        if (installed is null)
        {
            return ContributionInvocationConfigurationResult.Fail(resolution.Code ?? "package_not_active");
        }
        // The caller's digest must be the active one exactly. Invoking an older digest gives
        // digest_not_active even if its row still exists.
        if (!string.Equals(installed.PackageDigest, packageDigest, StringComparison.Ordinal))
        {
            return ContributionInvocationConfigurationResult.Fail("digest_not_active");
        }
        if (!installed.ContributionIds.Contains(contributionId))
        {
            return ContributionInvocationConfigurationResult.Fail("contribution_not_declared");
        }

        // The configuration id comes from the manifest, not from the caller, so a contribution can
        // only read the configuration it declares.
        if (!TryResolveInvocationConfigurationId(
                installed,
                contributionId,
                out var resolvedConfigurationId,
                out var invocationFailureCode))
        {
            return ContributionInvocationConfigurationResult.Fail(invocationFailureCode);
        }
        var configurationId = resolvedConfigurationId;
        // Only an account-scope asset is accepted here. Zero matching assets, or more than one,
        // gives configuration_scope_invalid.
        var assets = installed.ConfigurationAssets?.Where(asset =>
            string.Equals(asset.Id, configurationId, StringComparison.Ordinal)
            && string.Equals(asset.Scope, "account", StringComparison.Ordinal)).ToArray()
            ?? [];
        if (assets.Length != 1)
        {
            return ContributionInvocationConfigurationResult.Fail("configuration_scope_invalid");
        }
        var asset = assets[0];

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // For account scope ResolveResourceAsync stores the account id as ResourceId, so this
        // filter matches only rows created through that path.
        var rows = await context.ContributionConfigurations
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.Scope == "account"
                && row.ResourceId == accountId
                && row.PackageId == packageId
                && row.PackageDigest == installed.PackageDigest
                && row.ContributionId == contributionId
                && row.ConfigurationId == configurationId)
            .ToListAsync(cancellationToken);
        if (rows.Count == 0)
        {
            return ContributionInvocationConfigurationResult.Fail("configuration_not_found");
        }

        // More than one row for the same key is refused as ambiguous rather than choosing one.
        if (rows.Count != 1)
        {
            return ContributionInvocationConfigurationResult.Fail("configuration_ambiguous");
        }

        var row = rows[0];
        if (actor is not null)
        {
            var demand = DemandLoaded(actor, row, write: false);
            if (demand is not null)
            {
                return ContributionInvocationConfigurationResult.Fail(demand.Code);
            }
        }
        if (row.ValidationState == "pending-migration")
        {
            return ContributionInvocationConfigurationResult.Fail("configuration_migration_pending");
        }
        // Only valid or rolled-back rows can serve an invocation. A reset that left the row
        // invalid, or a superseded row, is refused with configuration_state_invalid.
        if (row.ValidationState is not ("valid" or "rolled-back"))
        {
            return ContributionInvocationConfigurationResult.Fail("configuration_state_invalid");
        }

        var instance = await DemandCurrentInstanceAsync(row, cancellationToken).ConfigureAwait(false);
        if (instance is not null)
        {
            return ContributionInvocationConfigurationResult.Fail(instance.Code);
        }
        var stored = ValidateStoredConfiguration(row);
        if (stored is not null)
        {
            return ContributionInvocationConfigurationResult.Fail(stored.Code);
        }

        try
        {
            // Malformed stored JSON throws JsonException here or in the parses below, and the
            // handler at the end maps it to configuration_state_invalid.
            using var valuesDocument = JsonDocument.Parse(row.NormalizedJson);
            if (valuesDocument.RootElement.ValueKind != JsonValueKind.Object)
            {
                return ContributionInvocationConfigurationResult.Fail("configuration_values_invalid");
            }

            var values = JsonNode.Parse(row.NormalizedJson) as JsonObject;
            var slots = JsonNode.Parse(row.SecretSlotsJson) as JsonObject;
            // Stored values must never hold secret text; secrets live only in the secret store.
            if (values is null || ExtensionConfigurationValidation.ContainsSecretValue(values))
            {
                return ContributionInvocationConfigurationResult.Fail("configuration_values_invalid");
            }

            if (slots is null)
            {
                return ContributionInvocationConfigurationResult.Fail("configuration_secret_metadata_invalid");
            }

            // Without an object-valued "properties" there is no way to tell which fields are
            // secret, so the configuration is refused.
            if (asset.Schema.ValueKind != JsonValueKind.Object
                || !asset.Schema.TryGetProperty("properties", out var schemaProperties)
                || schemaProperties.ValueKind != JsonValueKind.Object)
            {
                return ContributionInvocationConfigurationResult.Fail("configuration_schema_invalid");
            }

            var declaredSecretNames = new List<string>();
            var secretValues = new Dictionary<string, string>(StringComparer.Ordinal);
            // Working copy in which each revealed secret is replaced by "*". Re-evaluation then
            // sees a configured placeholder without the secret text entering the evaluator.
            var materializedValues = values.DeepClone().AsObject();
            var declaredSecretNameSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in schemaProperties.EnumerateObject())
            {
                if (!ExtensionConfigurationValidation.IsSecret(property.Value))
                {
                    continue;
                }

                var field = property.Name;
                declaredSecretNames.Add(field);
                declaredSecretNameSet.Add(field);
                // A secret field must not appear among the stored non-secret values.
                if (values.ContainsKey(field))
                {
                    return ContributionInvocationConfigurationResult.Fail("configuration_values_invalid");
                }

                // The slot must parse with all four metadata fields, and its kind must equal the
                // kind the schema declares for that field. A missing slot, bad metadata or a kind
                // change refuses the invocation.
                if (slots[field] is not JsonObject slot
                    || !TryReadSlotMetadata(slot, out var configured, out var version, out var revoked, out var kind)
                    || !string.Equals(kind, ExtensionConfigurationValidation.SecretSlotKind(property.Value), StringComparison.Ordinal))
                {
                    return ContributionInvocationConfigurationResult.Fail("secret_slot_metadata_invalid");
                }

                // Same key layout that PutAsync used to store the value, because both derive it
                // from account, scope, resource, package, digest, contribution, configuration and
                // field.
                var secretKey = SecretKey(accountId, row, field);
                var current = _secrets.Metadata(secretKey);
                if (configured)
                {
                    // Revocation recorded anywhere wins: in the row's metadata, in the store, or
                    // as a stored health of "revoked". A non-string health value makes GetValue
                    // throw InvalidOperationException, which the handler below maps to
                    // secret_slot_metadata_invalid.
                    if (revoked
                        || current.Revoked
                        || string.Equals(slot["health"]?.GetValue<string>(), "revoked", StringComparison.OrdinalIgnoreCase))
                    {
                        return ContributionInvocationConfigurationResult.Fail("credential_revoked");
                    }
                    // Row metadata and store must agree on the version. For example, a row
                    // recording version 3 while the store holds version 4 gives
                    // secret_slot_unavailable until the row's slot metadata is refreshed.
                    if (!current.Configured || current.Version < 1 || current.Version != version)
                    {
                        return ContributionInvocationConfigurationResult.Fail("secret_slot_unavailable");
                    }

                    // Expiry is checked only after the slot is known to be present and current.
                    if (string.Equals(slot["health"]?.GetValue<string>(), "expired", StringComparison.OrdinalIgnoreCase))
                    {
                        return ContributionInvocationConfigurationResult.Fail("credential_expired");
                    }

                    // An empty or whitespace secret counts as unavailable, just like a failed
                    // reveal.
                    if (!_secrets.TryReveal(secretKey, out var secret) || string.IsNullOrWhiteSpace(secret))
                    {
                        return ContributionInvocationConfigurationResult.Fail("secret_slot_unavailable");
                    }

                    // Metadata is read again after the reveal. If the secret was revoked or
                    // rotated in between, the revealed text is discarded and the matching failure
                    // code is returned.
                    var postReveal = _secrets.Metadata(secretKey);
                    if (!postReveal.Configured || postReveal.Revoked || postReveal.Version != version)
                    {
                        return ContributionInvocationConfigurationResult.Fail(
                            postReveal.Revoked ? "credential_revoked" : "secret_slot_unavailable");
                    }

                    secretValues.Add(field, secret);
                    // The placeholder stands in for the secret during re-evaluation; the real text
                    // goes only into secretValues.
                    materializedValues[field] = JsonValue.Create("*")!;
                }
                else if (version != 0 || revoked || current.Configured)
                {
                    return ContributionInvocationConfigurationResult.Fail("secret_slot_metadata_invalid");
                }
            }

            // Slot metadata for a name the schema does not declare as secret is refused.
            if (slots.Any(item => !declaredSecretNameSet.Contains(item.Key)))
            {
                return ContributionInvocationConfigurationResult.Fail("secret_slot_metadata_invalid");
            }

            // The placeholder-bearing values go through the evaluator, and the persistable part of
            // the normalized result must canonically equal the stored values. That proves the row
            // is exactly what the current schema would produce.
            using var vectorDocument = JsonDocument.Parse(
                materializedValues.ToJsonString());
            var evaluation = ExtensionConfigurationValidation.Evaluate(BuildVector(asset.Schema, vectorDocument.RootElement));
            if (!evaluation.Ok || evaluation.Normalized is null)
            {
                return ContributionInvocationConfigurationResult.Fail("configuration_values_invalid");
            }
            var readable = ExtensionConfigurationValidation.PersistableValues(evaluation.Normalized, asset.Schema);
            if (!string.Equals(
                    DramenexExtCli.CanonicalJson(readable),
                    DramenexExtCli.CanonicalJson(values),
                    StringComparison.Ordinal))
            {
                return ContributionInvocationConfigurationResult.Fail("configuration_values_invalid");
            }

            // Returns the stored values without placeholders, the declared secret names in schema
            // order, the revealed secrets by field name, and the row id and revision.
            return new ContributionInvocationConfigurationResult(
                true,
                "ok",
                new ContributionInvocationConfiguration(
                    configurationId,
                    values,
                    declaredSecretNames,
                    secretValues,
                    row.Id,
                    row.Revision));
        }
        catch (JsonException)
        {
            // Any JSON parse failure in the stored row ends up here.
            return ContributionInvocationConfigurationResult.Fail("configuration_state_invalid");
        }
        catch (InvalidOperationException)
        {
            // Thrown by typed reads of slot metadata, such as a health value that is not a string.
            return ContributionInvocationConfigurationResult.Fail("secret_slot_metadata_invalid");
        }
    }

    /// <summary>
    /// Create-or-update. The order is: capability demand, resource resolution, entitlement,
    /// authoritative schema, diagnostics, row lookup, concurrency check, schema compatibility,
    /// evaluation, semantic check, secret persistence, then one commit followed by binding
    /// retirement and publishing.
    /// </summary>
    public async Task<ContributionConfigurationResult> PutAsync(
        AuthorizedAccountContext actor,
        ContributionConfigurationWrite write,
        CancellationToken cancellationToken = default)
    {
        // Capabilities are checked against the client's claimed project, workspace or session
        // before any of those ids is verified to exist.
        var demand = DemandWrite(actor, write);
        if (demand is not null)
        {
            return demand;
        }

        // Confirms that the referenced project, workspace or session belongs to the account and
        // returns the canonical resource ids. A failure result is returned as is.
        var resource = await ResolveResourceAsync(actor, write, cancellationToken);
        if (!resource.Ok)
        {
            return resource;
        }

        var authorized = await AuthorizeApplicationAsync(
            actor,
            write.PackageId,
            write.PackageDigest,
            write.ContributionId,
            cancellationToken);
        if (authorized is not null)
        {
            return authorized;
        }

        // From here on the write carries only the declared schema and UI, whatever the client
        // sent.
        if (!ResolveAuthoritativeConfiguration(write, out var asset, out var lookupFailure))
        {
            return lookupFailure!;
        }
        write = write with
        {
            Schema = asset.Schema,
            Declaration = null,
            Ui = asset.Ui
        };
        var diagnostic = DiagnoseWrite(write);
        if (diagnostic is not null)
        {
            return diagnostic;
        }
        // Resource fields from the client are replaced by the resolved ones. For workspace scope,
        // for example, ProjectId comes from the stored workspace, not from the request.
        write = write with
        {
            ResourceId = resource.Configuration!.ResourceId,
            ProjectId = resource.Configuration.ProjectId,
            WorkspaceId = resource.Configuration.WorkspaceId,
            SessionId = resource.Configuration.SessionId,
            PrincipalId = resource.Configuration.PrincipalId
        };

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The lookup includes the digest, so a put under a new package digest creates a new row
        // instead of updating the row pinned to the old digest.
        var existing = await FindAsync(context, actor.AccountId, write, resource.Configuration, cancellationToken);
        if (existing?.ValidationState == "pending-migration")
        {
            return ContributionConfigurationResult.Fail("configuration_migration_pending");
        }
        // Optimistic concurrency. A stale ExpectedRevision or If-Match gives revision_conflict
        // without touching secrets.
        if (existing is not null && HasConflict(existing, write))
        {
            return ContributionConfigurationResult.Fail("revision_conflict");
        }

        // Schema compatibility is checked only when the client sends a SchemaVersion different
        // from the stored one. The stored schema is diffed against the declared schema, and an
        // incompatible diff is returned with the current snapshot.
        if (existing is not null && write.SchemaVersion is int update
            && update != existing.SchemaVersion)
        {
            using var storedSchema = JsonDocument.Parse(existing.SchemaJson);
            var diff = ExtensionConfigurationValidation.Diff(storedSchema.RootElement, write.Schema);
            if (!diff.Compatible)
            {
                return new ContributionConfigurationResult(
                    false,
                    diff.Code ?? "incompatible_schema",
                    ToSnapshot(existing),
                    diff);
            }
        }

        // Passing the existing row makes configured secret fields the client left out count as
        // "*", so an update that omits a secret keeps it.
        var evaluation = EvaluateWrite(write, existing);
        if (!evaluation.Ok)
        {
            return ContributionConfigurationResult.Fail(evaluation.Code ?? "invalid_configuration");
        }

        var preview = Preview(write, evaluation);
        var semanticFailure = ApplySemantic(write, preview);
        // Of the semantic outcomes, only secret_on_read stops the put here.
        if (semanticFailure?.Code == "secret_on_read")
        {
            return semanticFailure;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var origin = NormalizeOrigin(write.Origin, write.PackageId);
        // Secret values go to the secret store before the row is saved. Slots keep the existing
        // version when the client sent "*" or nothing, and take the new version from Put when the
        // client sent a replacement.
        var secretSlots = PersistSecrets(actor.AccountId, write, evaluation, existing);
        var persistedValues = evaluation.Normalized is null
            ? new JsonObject()
            : ExtensionConfigurationValidation.PersistableValues(evaluation.Normalized, write.Schema);
        // Last gate before any database change: stored values, read view and slot metadata must
        // all be free of secret text.
        if (ExtensionConfigurationValidation.ContainsSecretValue(persistedValues)
            || ExtensionConfigurationValidation.ContainsSecretValue(evaluation.Read)
            || ExtensionConfigurationValidation.ContainsSecretValue(secretSlots))
        {
            return ContributionConfigurationResult.Fail("secret_on_read");
        }
        // A new row gets an id made of the ccf_ prefix and 32 hex digits from a fresh GUID, with
        // the account and creation time.
        var row = existing ?? new CellContributionConfiguration
        {
            Id = $"ccf_{Guid.NewGuid():N}",
            AccountId = actor.AccountId,
            CreatedAt = now
        };
        if (existing is null)
        {
            // Scope and resource ids are set only on creation. An existing row already matched
            // them in FindAsync.
            ApplyResource(row, resource.Configuration!);
            context.ContributionConfigurations.Add(row);
        }
        row.PackageId = write.PackageId.Trim();
        row.PackageDigest = write.PackageDigest.Trim();
        row.ContributionId = write.ContributionId.Trim();
        row.ConfigurationId = write.ConfigurationId.Trim();
        // Keeps the stored version when the client sent none. A missing or non-positive result
        // ends as 1.
        row.SchemaVersion = write.SchemaVersion ?? row.SchemaVersion;
        if (row.SchemaVersion < 1)
        {
            row.SchemaVersion = 1;
        }
        row.SchemaJson = write.Schema.GetRawText();
        row.NormalizedJson = persistedValues.ToJsonString();
        row.SecretSlotsJson = secretSlots.ToJsonString();
        row.Origin = origin;
        // New rows start at revision 1. Updates add one, for example 4 becomes 5 with ETag rev:5.
        row.Revision = existing is null ? 1 : existing.Revision + 1;
        row.ETag = $"rev:{row.Revision}";
        row.ValidationState = "valid";
        row.UpdatedAt = now;

        // The revision entry and audit event are added to the same context, so the single
        // SaveChangesAsync commits them with the row.
        await AppendRevisionAsync(context, row, actor.PrincipalId, cancellationToken);
        await AuditAsync(context, actor, "extension_configuration.put", row, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        // Bindings are retired only when an existing row changed, and only after the commit, so
        // running bindings pick up the new revision.
        if (existing is not null && _nativeBindings is not null)
        {
            await _nativeBindings
                .RetireCredentialAsync(actor.AccountId, row.Id)
                .ConfigureAwait(false);
        }
        var snapshot = ToSnapshot(row);
        // Publishing happens after the commit. User and installation scopes are skipped inside
        // PublishAsync.
        await PublishAsync(actor.AccountId, snapshot, cancellationToken);
        return Ok(snapshot, EventPayload(snapshot));
    }

    /// <summary>
    /// Clears a row back to schema defaults. It deletes every declared secret from the store,
    /// empties slot metadata and records a new revision with origin reset.
    /// </summary>
    public async Task<ContributionConfigurationResult> ResetAsync(
        AuthorizedAccountContext actor,
        string id,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // This row is tracked, unlike in the read paths, because it is modified and saved below.
        var row = await context.ContributionConfigurations
            .SingleOrDefaultAsync(item => item.Id == id && item.AccountId == actor.AccountId, cancellationToken);
        if (row is null)
        {
            return ContributionConfigurationResult.Fail("configuration_not_found");
        }

        var demand = DemandLoaded(actor, row, write: true);
        if (demand is not null)
        {
            return demand;
        }

        if (row.ValidationState == "pending-migration")
        {
            return ContributionConfigurationResult.Fail("configuration_migration_pending");
        }

        var instance = await DemandCurrentInstanceAsync(row, cancellationToken).ConfigureAwait(false);
        if (instance is not null)
        {
            return instance;
        }

        var authorized = await AuthorizeApplicationAsync(
            actor,
            row.PackageId,
            row.PackageDigest,
            row.ContributionId,
            cancellationToken);
        if (authorized is not null)
        {
            return authorized;
        }
        var stored = ValidateStoredConfiguration(row);
        if (stored is not null)
        {
            return stored;
        }

        // The stored schema, not the current declaration, drives the reset;
        // ValidateStoredConfiguration above has already required the two to be canonically equal.
        var schemaText = row.SchemaJson;
        using var schema = JsonDocument.Parse(schemaText);
        using var empty = JsonDocument.Parse("{}");
        var write = new ContributionConfigurationWrite(
            row.PackageId,
            row.PackageDigest,
            row.ContributionId,
            row.ConfigurationId,
            row.Scope,
            schema.RootElement.Clone(),
            null,
            empty.RootElement.Clone(),
            row.ResourceId,
            row.ProjectId,
            row.WorkspaceId,
            row.SessionId,
            row.PrincipalId,
            Origin: "reset");
        // Empty values are evaluated against the schema, so defaults fill in. If the schema
        // requires a field without a default, the row is saved as invalid rather than refused;
        // invocation later rejects invalid rows.
        var evaluation = ExtensionConfigurationValidation.Evaluate(BuildVector(write.Schema, write.Values));
        // Secrets are deleted from the store before the row is saved.
        DeleteSecrets(actor.AccountId, row, schema.RootElement);
        var normalizedJson = evaluation.Normalized is null
            ? new JsonObject()
            : ExtensionConfigurationValidation.PersistableValues(evaluation.Normalized, schema.RootElement);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        row.NormalizedJson = normalizedJson.ToJsonString();
        // Slot metadata is cleared completely, since no secret remains configured.
        row.SecretSlotsJson = "{}";
        row.Origin = "reset";
        row.Revision += 1;
        row.ETag = $"rev:{row.Revision}";
        row.ValidationState = evaluation.Ok ? "valid" : "invalid";
        row.UpdatedAt = now;
        await AppendRevisionAsync(context, row, actor.PrincipalId, cancellationToken);
        await AuditAsync(context, actor, "extension_configuration.reset", row, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        // Unlike PutAsync, reset retires bindings whenever a binding coordinator exists, since
        // every reset changes the row.
        if (_nativeBindings is not null)
        {
            await _nativeBindings
                .RetireCredentialAsync(actor.AccountId, row.Id)
                .ConfigureAwait(false);
        }
        var snapshot = ToSnapshot(row);
        await PublishAsync(actor.AccountId, snapshot, cancellationToken);
        return Ok(snapshot, EventPayload(snapshot));
    }

    /// <summary>
    /// Refreshes the row's slot metadata from the secret store after a credential changed outside
    /// this service. Values stay the same, but the revision increments, so ETags and invocation
    /// version checks see the change.
    /// </summary>
    internal async Task<ContributionConfigurationResult> TouchCredentialRevisionAsync(
        AuthorizedAccountContext actor,
        string id,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await context.ContributionConfigurations
            .SingleOrDefaultAsync(item => item.Id == id && item.AccountId == actor.AccountId, cancellationToken)
            .ConfigureAwait(false);
        if (row is null)
        {
            return ContributionConfigurationResult.Fail("configuration_not_found");
        }
        var demand = DemandLoaded(actor, row, write: true);
        if (demand is not null)
        {
            return demand;
        }
        if (row.ValidationState == "pending-migration")
        {
            return ContributionConfigurationResult.Fail("configuration_migration_pending");
        }
        var instance = await DemandCurrentInstanceAsync(row, cancellationToken).ConfigureAwait(false);
        if (instance is not null)
        {
            return instance;
        }
        var authorized = await AuthorizeApplicationAsync(
            actor,
            row.PackageId,
            row.PackageDigest,
            row.ContributionId,
            cancellationToken).ConfigureAwait(false);
        if (authorized is not null)
        {
            return authorized;
        }
        var stored = ValidateStoredConfiguration(row);
        if (stored is not null)
        {
            return stored;
        }

        using var schema = JsonDocument.Parse(row.SchemaJson);
        var slots = new JsonObject();
        // Only declared secret fields get slots. Stored slots for names the schema no longer marks
        // as secret are dropped from the row.
        if (schema.RootElement.TryGetProperty("properties", out var properties)
            && properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in properties.EnumerateObject())
            {
                if (!ExtensionConfigurationValidation.IsSecret(property.Value))
                {
                    continue;
                }
                // Configured, version and revoked come straight from the store, so the row matches
                // what invocation will compare against.
                var metadata = _secrets.Metadata(SecretKey(actor.AccountId, row, property.Name));
                slots[property.Name] = SlotMetadata(
                    metadata.Configured,
                    metadata.Version,
                    metadata.Revoked,
                    ExtensionConfigurationValidation.SecretSlotKind(property.Value));
            }
        }
        // The new slot JSON is written before the revision entry is added, because
        // AppendRevisionAsync copies the row's current fields.
        row.SecretSlotsJson = slots.ToJsonString();
        row.Revision++;
        row.ETag = $"rev:{row.Revision}";
        row.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await AppendRevisionAsync(context, row, actor.PrincipalId, cancellationToken).ConfigureAwait(false);
        await AuditAsync(context, actor, "extension_configuration.credential_changed", row, cancellationToken).ConfigureAwait(false);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        if (_nativeBindings is not null)
        {
            await _nativeBindings.RetireCredentialAsync(actor.AccountId, row.Id).ConfigureAwait(false);
        }
        var snapshot = ToSnapshot(row);
        await PublishAsync(actor.AccountId, snapshot, cancellationToken).ConfigureAwait(false);
        return Ok(snapshot, EventPayload(snapshot));
    }

    /// <summary>
    /// Read-only comparison of the row's stored schema with the currently declared schema. Ok
    /// mirrors diff.Compatible, and the code defaults to ok when the diff gives none. No data
    /// changes.
    /// </summary>
    public async Task<ContributionConfigurationResult> DiffAsync(
        AuthorizedAccountContext actor,
        string id,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.ContributionConfigurations
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == id && item.AccountId == actor.AccountId, cancellationToken);
        if (row is null)
        {
            return ContributionConfigurationResult.Fail("configuration_not_found");
        }

        var demand = DemandLoaded(actor, row, write: false);
        if (demand is not null)
        {
            return demand;
        }

        if (row.ValidationState == "pending-migration")
        {
            return ContributionConfigurationResult.Fail("configuration_migration_pending");
        }

        var instance = await DemandCurrentInstanceAsync(row, cancellationToken).ConfigureAwait(false);
        if (instance is not null)
        {
            return instance;
        }

        var authorized = await AuthorizeApplicationAsync(
            actor,
            row.PackageId,
            row.PackageDigest,
            row.ContributionId,
            cancellationToken);
        if (authorized is not null)
        {
            return authorized;
        }
        var stored = ValidateStoredConfiguration(row);
        if (stored is not null)
        {
            return stored;
        }

        // Resolves the row's asset again to get the current declared schema to diff against.
        if (!TryResolveRowAsset(row, out var current, out var lookupFailure))
        {
            return lookupFailure!;
        }
        using var previous = JsonDocument.Parse(row.SchemaJson);
        var diff = ExtensionConfigurationValidation.Diff(previous.RootElement, current.Schema);
        return new ContributionConfigurationResult(
            diff.Compatible,
            diff.Code ?? "ok",
            ToSnapshot(row),
            diff);
    }

    /// <summary>
    /// Entry point for schema migration and rollback. It holds the semaphore and the home-directory
    /// lock for the whole operation and clears leftover pending markers first. It then chooses one
    /// of three paths: rollback, in-place migration when the row already carries the active digest
    /// (or is built-in), or rebinding to a new row for the active digest.
    /// </summary>
    public async Task<ContributionConfigurationResult> MigrateAsync(
        AuthorizedAccountContext actor,
        string id,
        string? strategy,
        CancellationToken cancellationToken = default)
    {
        // If the wait is cancelled it throws before the try block, so Release is not called for a
        // slot that was never taken.
        await _migrationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Null when no host home directory is configured; awaiting the disposal of a null lock
            // does nothing.
            await using var homeLock = await AcquireMigrationHomeLockAsync(cancellationToken)
                .ConfigureAwait(false);

            // A rollback diagnostic may have observed an earlier coordinator write
            // race after Cell commit. Recovery is serialized on this same mutation
            // gate, so resolve that marker before creating another target.
            await RecoverPendingMigrationsCoreAsync(cancellationToken).ConfigureAwait(false);

            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Revisions are included because the rollback path reads earlier revision entries from
            // the row.
            var row = await context.ContributionConfigurations
                .Include(item => item.Revisions)
                .SingleOrDefaultAsync(item => item.Id == id && item.AccountId == actor.AccountId, cancellationToken);
            if (row is null)
            {
                return ContributionConfigurationResult.Fail("configuration_not_found");
            }

            var demand = DemandLoaded(actor, row, write: true);
            if (demand is not null)
            {
                return demand;
            }

            if (row.ValidationState == "pending-migration")
            {
                return ContributionConfigurationResult.Fail("configuration_migration_pending");
            }

            var instance = await DemandCurrentInstanceAsync(row, cancellationToken).ConfigureAwait(false);
            if (instance is not null)
            {
                return instance;
            }

            // Only the exact lowercase "rollback" chooses rollback. Any other strategy value,
            // including null, falls through to migration.
            if (string.Equals(strategy, "rollback", StringComparison.Ordinal))
            {
                var rollbackAuthorization = await AuthorizeApplicationAsync(
                    actor,
                    row.PackageId,
                    row.PackageDigest,
                    row.ContributionId,
                    cancellationToken);
                if (rollbackAuthorization is not null)
                {
                    return rollbackAuthorization;
                }
                var rollbackStored = ValidateStoredConfiguration(row);
                if (rollbackStored is not null)
                {
                    return rollbackStored;
                }

                return await RollbackAsync(context, actor, row, cancellationToken);
            }

            if (IsNativeBuiltin(row.PackageId))
            {
                // Native catalogs version on SHELL binaries, while Cell
                // configuration rows are pinned to ordinary package digests.
                // Rebinding an identical built-in schema to the current native
                // catalog is the explicit migration for this authority; no WASM
                // executable or native bridge authority is delegated here.
                return await MigrateCurrentDigestAsync(context, actor, row, cancellationToken)
                    .ConfigureAwait(false);
            }
            // A missing active package is reported with the resolver's code, plus an authority
            // diagnostic pointing at /packageId when the resolver supplies one.
            var activeResolution = _packages.Resolve(row.PackageId);
            var installed = activeResolution.Package;
            if (installed is null)
            {
                var code = activeResolution.Code ?? "package_not_active";
                return new ContributionConfigurationResult(
                    false,
                    code,
                    null,
                    null,
                    null,
                    activeResolution.AuthorityCode is null
                        ? null
                        : [new SemanticConfigurationDiagnostic(
                            activeResolution.AuthorityCode,
                            "/packageId",
                            activeResolution.Message)]);
            }
            // Same digest: the row is rewritten in place. Different digest: a new row is created
            // for the active digest and the old rows are superseded.
            if (string.Equals(row.PackageDigest, installed.PackageDigest, StringComparison.Ordinal))
            {
                return await MigrateCurrentDigestAsync(context, actor, row, cancellationToken).ConfigureAwait(false);
            }

            return await MigrateToActiveDigestAsync(
                context,
                actor,
                row,
                installed,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _migrationGate.Release();
        }
    }

    /// <summary>
    /// Public recovery pass. It takes the same semaphore and home lock as MigrateAsync, so it
    /// cannot interleave with a migration in this service.
    /// </summary>
    public async Task RecoverPendingMigrationsAsync(CancellationToken cancellationToken = default)
    {
        await _migrationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var homeLock = await AcquireMigrationHomeLockAsync(cancellationToken)
                .ConfigureAwait(false);
            await RecoverPendingMigrationsCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _migrationGate.Release();
        }
    }

    /// <summary>
    /// Deletes every pending-migration row across all accounts. Copied secret slots for each marker
    /// are rolled back first, and then the rows are removed in one save. It returns early without
    /// saving when none exist.
    /// </summary>
    private async Task RecoverPendingMigrationsCoreAsync(CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var pendingRows = await context.ContributionConfigurations
            .Where(row => row.ValidationState == "pending-migration")
            .ToListAsync(cancellationToken);
        if (pendingRows.Count == 0)
        {
            return;
        }

        foreach (var pending in pendingRows)
        {
            // Slots are rolled back before the markers are deleted, so a marker is not removed
            // while copied slots for it remain.
            _secrets.RollbackCopiedSlots(pending.Id);
        }
        context.ContributionConfigurations.RemoveRange(pendingRows);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lock file path is home/locks/module-install-state.lock. It returns null and takes no lock
    /// when no home directory is configured.
    /// </summary>
    private async Task<InstalledPackageFileLock?> AcquireMigrationHomeLockAsync(
        CancellationToken cancellationToken)
    {
        var home = _packages.HostHomeDirectory;
        if (string.IsNullOrWhiteSpace(home))
        {
            return null;
        }

        var lockPath = Path.Combine(home, "locks", "module-install-state.lock");
        return await InstalledPackageFileLock.AcquireAsync(lockPath, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// In-place migration for a row already on the active digest or a built-in package. The stored
    /// schema must diff as compatible with the declared one. Stored values are reshaped to the new
    /// schema, and secrets for removed secret fields are deleted.
    /// </summary>
    private async Task<ContributionConfigurationResult> MigrateCurrentDigestAsync(
        CellDbContext context,
        AuthorizedAccountContext actor,
        CellContributionConfiguration row,
        CancellationToken cancellationToken)
    {
        var authorization = await AuthorizeApplicationAsync(
            actor,
            row.PackageId,
            row.PackageDigest,
            row.ContributionId,
            cancellationToken).ConfigureAwait(false);
        if (authorization is not null)
        {
            return authorization;
        }
        var stored = ValidateStoredConfiguration(row);
        if (stored is not null)
        {
            return stored;
        }
        if (!TryResolveRowAsset(row, out var current, out var lookupFailure))
        {
            return lookupFailure!;
        }
        // Compatibility is judged from the row's stored schema to the current declaration. An
        // incompatible diff is returned with the unchanged snapshot.
        using var previous = JsonDocument.Parse(row.SchemaJson);
        var diff = ExtensionConfigurationValidation.Diff(previous.RootElement, current.Schema);
        if (!diff.Compatible)
        {
            return new ContributionConfigurationResult(
                false,
                diff.Code ?? "incompatible_schema",
                ToSnapshot(row),
                diff);
        }
        using var storedValues = JsonDocument.Parse(row.NormalizedJson);
        // The evaluator reshapes the stored values to fit the current schema; the result is
        // written back without another Evaluate pass.
        var migratedValues = ExtensionConfigurationValidation.ApplyCompatibleMigration(
            storedValues.RootElement,
            current.Schema);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        row.SchemaJson = current.Schema.GetRawText();
        row.NormalizedJson = migratedValues.ToJsonString();
        row.Origin = "migration";
        row.Revision++;
        row.ETag = $"rev:{row.Revision}";
        row.ValidationState = "valid";
        row.UpdatedAt = now;
        // Deletes from the secret store any field that was secret in the old schema and has no
        // same-named property in the new one. This happens before the save.
        PruneRemovedSecretSlots(
            actor.AccountId,
            row,
            previous.RootElement,
            current.Schema);
        await AppendRevisionAsync(context, row, actor.PrincipalId, cancellationToken);
        await AuditAsync(context, actor, "extension_configuration.migrate", row, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        if (_nativeBindings is not null)
        {
            await _nativeBindings
                .RetireCredentialAsync(actor.AccountId, row.Id)
                .ConfigureAwait(false);
        }
        var snapshot = ToSnapshot(row);
        await PublishAsync(actor.AccountId, snapshot, cancellationToken);
        return Ok(snapshot, EventPayload(snapshot), diff);
    }

    /// <summary>
    /// Rebinds a row from an older digest to the active one by creating a new target row. The
    /// target starts as a pending-migration marker so reads ignore it. Secrets are copied from the
    /// source slots, and then the source and related rows are marked superseded and the target made
    /// valid in one commit. Any exception removes the target and rolls back copied slots.
    /// </summary>
    private async Task<ContributionConfigurationResult> MigrateToActiveDigestAsync(
        CellDbContext context,
        AuthorizedAccountContext actor,
        CellContributionConfiguration source,
        InstalledPackage installed,
        CancellationToken cancellationToken)
    {
        // Names of the secret fields queued for copying.
        var copiedSecretNames = new List<string>();
        // Declared outside the try so the catch can tell whether a target exists that needs
        // cleaning up.
        CellContributionConfiguration? target = null;
        try
        {
            var authorized = await AuthorizeApplicationAsync(
                actor,
                source.PackageId,
                source.PackageDigest,
                source.ContributionId,
                cancellationToken);
            if (authorized is not null)
            {
                return authorized;
            }

            var sourceStored = ValidateStoredConfiguration(source);
            if (sourceStored is not null)
            {
                return sourceStored;
            }
            // The asset comes from the newly active package and must match the source's
            // configuration id and scope exactly once.
            var sourceAssets = installed.ConfigurationAssets?.Where(item =>
                item.Id == source.ConfigurationId && item.Scope == source.Scope).ToArray() ?? [];
            if (sourceAssets.Length != 1)
            {
                return ContributionConfigurationResult.Fail("configuration_not_declared");
            }

            var sourceAsset = sourceAssets[0];
            using var sourceSchema = JsonDocument.Parse(source.SchemaJson);
            // Compatibility runs from the source's stored schema to the new declaration.
            var diff = ExtensionConfigurationValidation.Diff(sourceSchema.RootElement, sourceAsset.Schema);
            if (!diff.Compatible)
            {
                return new ContributionConfigurationResult(
                    false,
                    diff.Code ?? "incompatible_schema",
                    ToSnapshot(source),
                    diff);
            }

            // Rebind must prove the new declaration can represent every durable byte.
            using var storedValues = JsonDocument.Parse(source.NormalizedJson);
            var migratedValues = ExtensionConfigurationValidation.ApplyCompatibleMigration(
                storedValues.RootElement,
                sourceAsset.Schema);

            // The migrated values are evaluated as a fresh write for the new digest. No existing
            // row is passed, so secret fields stay absent and are handled only by the slot copy
            // below.
            using var vectorDocument = BuildVectorDocument(
                new ContributionConfigurationWrite(
                    installed.PackageId,
                    installed.PackageDigest,
                    source.ContributionId,
                    source.ConfigurationId,
                    source.Scope,
                    sourceAsset.Schema,
                    null,
                    JsonSerializer.SerializeToElement(migratedValues),
                    source.ResourceId,
                    source.ProjectId,
                    source.WorkspaceId,
                    source.SessionId,
                    source.PrincipalId,
                    Origin: "migration"),
                null);
            var evaluation = ExtensionConfigurationValidation.Evaluate(vectorDocument.RootElement);
            if (!evaluation.Ok || evaluation.Normalized is null)
            {
                return ContributionConfigurationResult.Fail("incompatible_schema");
            }
            // The evaluator's read view must hold no secret text before any target is created.
            if (ExtensionConfigurationValidation.ContainsSecretValue(evaluation.Read))
            {
                return ContributionConfigurationResult.Fail("secret_on_read");
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Marker row for the new digest with a fresh id, revision 1 and empty slot metadata.
            // The pending-migration state hides it from every read and invocation until the final
            // commit.
            target = new CellContributionConfiguration
            {
                Id = $"ccf_{Guid.NewGuid():N}",
                AccountId = actor.AccountId,
                Scope = source.Scope,
                ResourceId = source.ResourceId,
                ProjectId = source.ProjectId,
                WorkspaceId = source.WorkspaceId,
                SessionId = source.SessionId,
                PrincipalId = source.PrincipalId,
                PackageId = source.PackageId,
                PackageDigest = installed.PackageDigest,
                ContributionId = source.ContributionId,
                ConfigurationId = source.ConfigurationId,
                SchemaVersion = source.SchemaVersion,
                SchemaJson = sourceAsset.Schema.GetRawText(),
                NormalizedJson = evaluation.Normalized.ToJsonString(),
                SecretSlotsJson = "{}",
                Origin = NormalizeOrigin(source.Origin, source.PackageId),
                Revision = 1,
                ETag = "rev:1",
                ValidationState = "pending-migration",
                CreatedAt = now,
                UpdatedAt = now
            };

            // Builds the source key prefix by calling SecretKey with an empty field and trimming
            // the trailing separator. The key for a field is then the prefix, a bar and the field
            // name, which matches the key PutAsync used for the source row.
            var secretNamespace = SecretKey(actor.AccountId, new ContributionConfigurationWrite(
                source.PackageId,
                source.PackageDigest,
                source.ContributionId,
                source.ConfigurationId,
                source.Scope,
                sourceAsset.Schema,
                null,
                default,
                ResourceId: source.ResourceId,
                ProjectId: source.ProjectId,
                WorkspaceId: source.WorkspaceId,
                SessionId: source.SessionId,
                PrincipalId: source.PrincipalId), "").TrimEnd('|');
            // A source slot JSON that is not an object stops the migration before anything has
            // been written.
            using (var oldSlots = JsonDocument.Parse(source.SecretSlotsJson))
            {
                if (oldSlots.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return ContributionConfigurationResult.Fail("secret_slot_metadata_invalid");
                }

                var sourcePrefix = $"{secretNamespace}|";
                var requests = new List<HostSecretSlotCopyRequest>();
                // GetProperty throws when the new schema has no "properties". The outer handler
                // turns that into migration_failed.
                foreach (var property in sourceAsset.Schema.GetProperty("properties").EnumerateObject())
                {
                    if (!ExtensionConfigurationValidation.IsSecret(property.Value))
                    {
                        continue;
                    }
                    // Each declared secret needs readable source metadata with the same kind. A
                    // slot that is not an object fails the cast, which the outer handler also
                    // catches.
                    if (!oldSlots.RootElement.TryGetProperty(property.Name, out var oldSlot)
                        || !TryReadSlotMetadata(
                            (JsonObject)JsonNode.Parse(oldSlot.GetRawText())!,
                            out _,
                            out _,
                            out _,
                            out var slotKind))
                    {
                        return ContributionConfigurationResult.Fail("secret_slot_metadata_invalid");
                    }
                    if (!string.Equals(
                            slotKind,
                            ExtensionConfigurationValidation.SecretSlotKind(property.Value),
                            StringComparison.Ordinal))
                    {
                        return ContributionConfigurationResult.Fail("secret_slot_metadata_invalid");
                    }
                    var propertyTargetKey = SecretKey(
                        actor.AccountId,
                        target,
                        property.Name);
                    var sourceKey = $"{sourcePrefix}{property.Name}";
                    // The request records the source version read now. The copy compares it again
                    // when it runs.
                    var request = new HostSecretSlotCopyRequest(sourceKey, propertyTargetKey, _secrets.Metadata(sourceKey).Version);
                    requests.Add(request);
                    copiedSecretNames.Add(property.Name);
                    // An unconfigured source secret refuses the migration. Returning here leaves
                    // nothing to undo, because the target has not been added to the context yet.
                    if (!_secrets.Metadata(request.SourceKey).Configured)
                    {
                        return ContributionConfigurationResult.Fail("secret_slot_unavailable");
                    }
                }
                // Without secrets to copy the marker is not saved on its own; it is committed
                // together with the final state change below.
                context.ContributionConfigurations.Add(target);
                if (requests.Count > 0)
                {
                    // Durable copies are still explicit restorable revision
                    // state. Persist this rollback boundary before redacted
                    // metadata, credential authority, or runtime bindings can
                    // observe the replacement. Existing readable finalized
                    // rows are deliberately left untouched at this point so an
                    // earlier failed or still-racing migration for the same
                    // package/configuration remains retryable and traceable.
                    await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    // The copy checks every request before it writes, so a source that changed
                    // since its version was read copies nothing.
                    try
                    {
                        _secrets.CopySlots(target.Id, requests);
                    }
                    catch (InvalidOperationException)
                    {
                        // When the copy is refused, any partial copy is rolled back and the saved
                        // marker is removed before secret_slot_unavailable is returned.
                        _secrets.RollbackCopiedSlots(target.Id);
                        context.ContributionConfigurations.Remove(target);
                        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                        return ContributionConfigurationResult.Fail("secret_slot_unavailable");
                    }
                }
            }

            // Slot metadata for the target is rebuilt from the copied keys in the store, so the
            // new row records the copied versions.
            var redactedSlots = new JsonObject();
            foreach (var property in sourceAsset.Schema.GetProperty("properties").EnumerateObject())
            {
                if (!ExtensionConfigurationValidation.IsSecret(property.Value))
                {
                    continue;
                }
                var slotKey = SecretKey(
                    actor.AccountId,
                    target,
                    property.Name);
                var slot = _secrets.Metadata(slotKey);
                redactedSlots[property.Name] = SlotMetadata(
                    slot.Configured,
                    slot.Version,
                    slot.Revoked,
                    ExtensionConfigurationValidation.SecretSlotKind(property.Value));
            }
            target.SecretSlotsJson = redactedSlots.ToJsonString();
            if (ExtensionConfigurationValidation.ContainsSecretValue(
                    ExtensionConfigurationValidation.PersistableValues(evaluation.Normalized, sourceAsset.Schema))
                || ExtensionConfigurationValidation.ContainsSecretValue(evaluation.Read)
                || ExtensionConfigurationValidation.ContainsSecretValue(redactedSlots))
            {
                return ContributionConfigurationResult.Fail("secret_on_read");
            }

            // Each matching row is marked superseded with a revision entry of its own.
            // Pending-migration markers, the new target among them, are not matched; the target turns
            // valid only in the commit below.
            foreach (var previous in context.ContributionConfigurations.Where(item =>
                         item.AccountId == actor.AccountId
                         && item.PackageId == source.PackageId
                         && item.ConfigurationId == source.ConfigurationId
                         && item.ValidationState != "pending-migration"))
            {
                previous.ValidationState = "superseded";
                previous.Revision++;
                previous.ETag = $"rev:{previous.Revision}";
                previous.UpdatedAt = now;
                await AppendRevisionAsync(context, previous, actor.PrincipalId, cancellationToken);
            }
            // The target becomes valid in the same commit that supersedes the older rows, so
            // readers see either the old state or the new one.
            target.ValidationState = "valid";
            await AppendRevisionAsync(context, target, actor.PrincipalId, cancellationToken);
            await AuditAsync(context, actor, "extension_configuration.rebind", target, cancellationToken);
            await context.SaveChangesAsync(cancellationToken);
            // Bindings for both the superseded source and the new target are retired after the
            // commit.
            if (_nativeBindings is not null)
            {
                await _nativeBindings
                    .RetireCredentialAsync(actor.AccountId, source.Id)
                    .ConfigureAwait(false);
                await _nativeBindings
                    .RetireCredentialAsync(actor.AccountId, target.Id)
                    .ConfigureAwait(false);
            }
            // Copied slots are finalized only after the commit has made the target valid.
            _secrets.FinalizeCopiedSlots(target.Id);
            var snapshot = ToSnapshot(target);
            await PublishAsync(actor.AccountId, snapshot, cancellationToken);
            return Ok(snapshot, EventPayload(snapshot), diff);
        }
        catch (Exception error)
        {
            // Any exception lands here. Copied slots are rolled back, and removing the target row
            // is attempted; if that removal also throws, it is ignored and migration_failed is
            // still returned.
            _ = error;
            if (target is not null)
            {
                _secrets.RollbackCopiedSlots(target.Id);
                try
                {
                    context.ContributionConfigurations.Remove(target);
                    await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception cleanupError)
                {
                    // Secret rollback has already run. A later strategy=rollback
                    // resolution performs revision recovery and deletes this row.
                    _ = cleanupError;
                }
            }
            return ContributionConfigurationResult.Fail("migration_failed");
        }
    }

    /// <summary>
    /// Canonical text of a schema with the top-level description and x-ui removed, so two schemas
    /// differing only in those keys compare equal. Nested descriptions are kept.
    /// </summary>
    private static string CanonicalSchemaField(JsonElement schema)
    {
        var parsed = JsonNode.Parse(schema.GetRawText());
        var node = parsed as JsonObject;
        node?.Remove("description");
        // UI hints are rendering metadata; declaration and schema equality
        // govern the authority boundary for migration.
        node?.Remove("x-ui");
        return DramenexExtCli.CanonicalJson(parsed!);
    }

    /// <summary>
    /// True only when the granted scope JSON parses, lies within the declared scope, and both
    /// scopes list every given name. Unparseable JSON returns false, and blank JSON is passed on as
    /// a null grant.
    /// </summary>
    private static bool ScopeCoversSecretNames(
        string? grantedScopeJson,
        JsonObject declaredScope,
        IReadOnlyCollection<string> names)
    {
        JsonObject? granted;
        try
        {
            granted = string.IsNullOrWhiteSpace(grantedScopeJson)
                ? null
                : JsonNode.Parse(grantedScopeJson) as JsonObject;
        }
        catch (JsonException)
        {
            return false;
        }
        if (!ExtensionPermissionReconsent.IsScopeWithin(granted, declaredScope))
        {
            return false;
        }
        // secret.use must name the same non-empty enum allow-list. A broad grant
        // cannot remain valid merely because its owner namespace is compatible.
        return NamesCover(declaredScope, names) && NamesCover(granted, names);
    }

    /// <summary>
    /// An empty name set is covered by any scope. Otherwise the scope's "names" must be an array
    /// containing each name under ordinal comparison. For example, ["a","b"] covers {"a"} but not
    /// {"a","c"}.
    /// </summary>
    private static bool NamesCover(JsonObject? scope, IReadOnlyCollection<string> names)
    {
        if (names.Count == 0)
        {
            return true;
        }
        var declared = scope?["names"];
        return declared is JsonArray values
            && names.All(name => values.Any(item => string.Equals(
                item?.GetValue<string>(),
                name,
                StringComparison.Ordinal)));
    }

    /// <summary>
    /// Settles one migration target by id in a fresh context. A missing row only rolls back slots.
    /// A valid row finalizes its copy and returns a snapshot. A marker row has its slots rolled
    /// back and is then deleted. Failures during lookup or the final save give null.
    /// </summary>
    private async Task<ContributionConfigurationSnapshot?> CleanupFailedMigrationAsync(
        string targetId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(targetId))
        {
            return null;
        }

        await using var cleanup = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        CellContributionConfiguration pending;
        try
        {
            var target = await cleanup.ContributionConfigurations
                .SingleOrDefaultAsync(
                    row => row.Id == targetId,
                    cancellationToken)
                .ConfigureAwait(false);
            if (target is null)
            {
                _secrets.RollbackCopiedSlots(targetId);
                return null;
            }

            // A target that has already left the marker state is not deleted. Only a valid one is
            // reported back.
            if (target.ValidationState != "pending-migration")
            {
                if (target.ValidationState == "valid")
                {
                    try
                    {
                        _secrets.FinalizeCopiedSlots(targetId);
                    }
                    catch (Exception)
                    {
                        // A finalized replacement stays readable even when the
                        // copy token cannot be cleared.
                    }
                    return ToSnapshot(target);
                }
                return null;
            }

            pending = target;
        }
        catch (Exception)
        {
            return null;
        }

        // Keep the marker through secret rollback; delete only after every
        // copied slot is gone, so callers never observe a readable row with
        // unconfigured slots.
        _secrets.RollbackCopiedSlots(targetId);
        cleanup.ContributionConfigurations.Remove(pending);
        try
        {
            await cleanup.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The pending marker is removed by a later recovery pass.
        }
        return null;
    }

    /// <summary>
    /// Restores the latest revision older than the current one. For example, a row at revision 5
    /// with entries 1 to 5 goes back to the entry for 4. That revision's schema must canonically
    /// equal the current declaration, otherwise configuration_schema_mismatch.
    /// </summary>
    private async Task<ContributionConfigurationResult> RollbackAsync(
        CellDbContext context,
        AuthorizedAccountContext actor,
        CellContributionConfiguration row,
        CancellationToken cancellationToken)
    {
        // The row's own current revision also has an entry, hence the strict less-than.
        var previous = row.Revisions
            .Where(item => item.Revision < row.Revision)
            .OrderByDescending(item => item.Revision)
            .FirstOrDefault();
        if (previous is null)
        {
            return ContributionConfigurationResult.Fail("no_revision");
        }
        if (!TryResolveRowAsset(row, out var current, out var lookupFailure))
        {
            return lookupFailure!;
        }
        try
        {
            using var schema = JsonDocument.Parse(previous.SchemaJson);
            var oldSchema = JsonNode.Parse(schema.RootElement.GetRawText())!;
            var activeSchema = JsonNode.Parse(current.Schema.GetRawText())!;
            if (!string.Equals(
                    DramenexExtCli.CanonicalJson(oldSchema),
                    DramenexExtCli.CanonicalJson(activeSchema),
                    StringComparison.Ordinal))
            {
                return ContributionConfigurationResult.Fail("configuration_schema_mismatch");
            }
        }
        catch (JsonException)
        {
            return ContributionConfigurationResult.Fail("configuration_schema_invalid");
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        row.SchemaJson = previous.SchemaJson;
        row.SchemaVersion = previous.SchemaVersion;
        row.NormalizedJson = previous.NormalizedJson;
        // Only slot metadata is restored. Secret store contents are left as they are, and
        // invocation later compares the restored version with the store's current version.
        row.SecretSlotsJson = previous.SecretSlotsJson;
        row.Origin = "reset";
        row.Revision += 1;
        row.ETag = $"rev:{row.Revision}";
        // rolled-back is one of the two states invocation accepts, along with valid.
        row.ValidationState = "rolled-back";
        row.UpdatedAt = now;
        await AppendRevisionAsync(context, row, actor.PrincipalId, cancellationToken);
        await AuditAsync(context, actor, "extension_configuration.rollback", row, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        if (_nativeBindings is not null)
        {
            await _nativeBindings
                .RetireCredentialAsync(actor.AccountId, row.Id)
                .ConfigureAwait(false);
        }
        var snapshot = ToSnapshot(row);
        await PublishAsync(actor.AccountId, snapshot, cancellationToken);
        return Ok(snapshot, EventPayload(snapshot));
    }

    /// <summary>
    /// Structural checks on a write whose schema is already authoritative. They cover digest
    /// format, a known scope, account scope required for provider kinds, and no unsupported schema
    /// keywords anywhere in the schema. The first failure is returned.
    /// </summary>
    private static ContributionConfigurationResult? DiagnoseWrite(ContributionConfigurationWrite write)
    {
        if (!DigestPattern.IsMatch(write.PackageDigest))
        {
            return ContributionConfigurationResult.Fail("invalid_digest");
        }
        if (!ExtensionConfigurationScopes.All.Contains(write.Scope))
        {
            return ContributionConfigurationResult.Fail("invalid_scope");
        }
        if (write.Kind is not null
            && ExtensionConfigurationScopes.ProviderKinds.Contains(write.Kind)
            && write.Scope != "account")
        {
            return ContributionConfigurationResult.Fail("incompatible_scope");
        }

        var unsupported = ExtensionConfigurationValidation.FindUnsupported(write.Schema, "");
        if (unsupported is not null)
        {
            return ContributionConfigurationResult.Fail("unsupported_keyword");
        }
        return null;
    }

    /// <summary>
    /// Evaluates the write combined with its schema. Passing an existing row turns configured
    /// secret fields the client left out into "*".
    /// </summary>
    private ConfigurationEvaluation EvaluateWrite(
        ContributionConfigurationWrite write,
        CellContributionConfiguration? existingSecrets)
    {
        using var document = BuildVectorDocument(write, existingSecrets);
        return ExtensionConfigurationValidation.Evaluate(document.RootElement);
    }

    /// <summary>
    /// Builds slot metadata for each declared secret and writes replacement values to the store. A
    /// non-empty string other than "*" is stored as a new version. Otherwise an existing row keeps
    /// the store's configured metadata, and a new row records the slot as unconfigured without
    /// consulting the store.
    /// </summary>
    private JsonObject PersistSecrets(
        string accountId,
        ContributionConfigurationWrite write,
        ConfigurationEvaluation evaluation,
        CellContributionConfiguration? existing)
    {
        var slots = new JsonObject();
        if (!write.Schema.TryGetProperty("properties", out var properties)
            || properties.ValueKind != JsonValueKind.Object)
        {
            return slots;
        }

        foreach (var property in properties.EnumerateObject())
        {
            if (!ExtensionConfigurationValidation.IsSecret(property.Value))
            {
                continue;
            }

            var field = property.Name;
            var key = SecretKey(accountId, write, field);
            var kind = ExtensionConfigurationValidation.SecretSlotKind(property.Value);
            // An empty string or "*" is not a replacement, so sending either leaves the stored
            // secret as it was.
            if (write.Values.ValueKind == JsonValueKind.Object
                && write.Values.TryGetProperty(field, out var replacement)
                && replacement.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(replacement.GetString())
                && replacement.GetString() != "*")
            {
                var put = _secrets.Put(key, replacement.GetString()!);
                slots[field] = SlotMetadata(true, put.Version, put.Revoked, kind);
                continue;
            }

            // For a new row default metadata is used, which is unconfigured, even if the store
            // holds a value under the same key.
            var metadata = existing is null
                ? default
                : _secrets.Metadata(key);
            if (metadata.Configured)
            {
                slots[field] = SlotMetadata(true, metadata.Version, metadata.Revoked, kind);
            }
            else
            {
                slots[field] = SlotMetadata(false, 0, false, kind);
            }
        }

        return slots;
    }

    /// <summary>
    /// Deletes every secret the given schema declares for this row. A schema without object
    /// "properties" deletes nothing.
    /// </summary>
    private void DeleteSecrets(string accountId, CellContributionConfiguration row, JsonElement schema)
    {
        if (!schema.TryGetProperty("properties", out var properties)
            || properties.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var property in properties.EnumerateObject())
        {
            if (!ExtensionConfigurationValidation.IsSecret(property.Value))
            {
                continue;
            }

            _secrets.Delete(SecretKey(accountId, row, property.Name));
        }
    }

    /// <summary>
    /// Removes stored secrets only for fields dropped from the schema by name. A field that stays
    /// but stops being secret keeps its stored value.
    /// </summary>
    private void PruneRemovedSecretSlots(
        string accountId,
        CellContributionConfiguration row,
        JsonElement previousSchema,
        JsonElement nextSchema)
    {
        if (!previousSchema.TryGetProperty("properties", out var previousProperties)
            || previousProperties.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var nextNames = new HashSet<string>(StringComparer.Ordinal);
        if (nextSchema.TryGetProperty("properties", out var nextProperties)
            && nextProperties.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in nextProperties.EnumerateObject())
            {
                nextNames.Add(property.Name);
            }
        }

        foreach (var property in previousProperties.EnumerateObject())
        {
            if (!ExtensionConfigurationValidation.IsSecret(property.Value)
                || nextNames.Contains(property.Name))
            {
                continue;
            }

            _secrets.Delete(SecretKey(accountId, row, property.Name));
        }
    }

    /// <summary>
    /// Turns the request's scope into a canonical resource snapshot: account and installation map
    /// to host ids, and user, project, workspace and session are verified against the actor or the
    /// account's records. Callers read the ids from the result's snapshot.
    /// </summary>
    private async Task<ContributionConfigurationResult> ResolveResourceAsync(
        AuthorizedAccountContext actor,
        ContributionConfigurationWrite write,
        CancellationToken cancellationToken)
    {
        // Template snapshot with no id and revision 0. Each scope below fills in its resource
        // fields with a with-expression.
        var resource = new ContributionConfigurationSnapshot(
            "",
            actor.AccountId,
            write.Scope,
            "",
            write.PackageId,
            write.PackageDigest,
            write.ContributionId,
            write.ConfigurationId,
            write.SchemaVersion ?? 1,
            write.Origin,
            0,
            "rev:0",
            "valid",
            new JsonObject(),
            new JsonObject(),
            write.ProjectId,
            write.WorkspaceId,
            write.SessionId,
            write.PrincipalId,
            0,
            null,
            null);
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        switch (write.Scope)
        {
            case "account":
                return Ok(resource with { ResourceId = actor.AccountId });
            // A blank principal means the actor itself. Naming any other principal is forbidden,
            // so users can only configure their own user scope.
            case "user":
            {
                var principal = string.IsNullOrWhiteSpace(write.PrincipalId)
                    ? actor.PrincipalId
                    : write.PrincipalId.Trim();
                return string.Equals(principal, actor.PrincipalId, StringComparison.Ordinal)
                    ? Ok(resource with { ResourceId = principal, PrincipalId = principal })
                    : ContributionConfigurationResult.Fail("resource_forbidden");
            }
            // The resource is this host installation, so the row is valid only on the instance
            // that wrote it; DemandCurrentInstanceAsync enforces that on load.
            case "installation":
            {
                var installationId = await _packages.GetHostInstanceIdAsync(cancellationToken)
                    .ConfigureAwait(false);
                return Ok(resource with { ResourceId = installationId });
            }
            case "project":
            {
                // The project must exist in the caller's account. A foreign or unknown id gives
                // resource_forbidden, not not-found.
                if (string.IsNullOrWhiteSpace(write.ProjectId)
                    || !await context.Projects.AnyAsync(
                        row => row.AccountId == actor.AccountId && row.Id == write.ProjectId,
                        cancellationToken))
                {
                    return ContributionConfigurationResult.Fail("resource_forbidden");
                }
                return Ok(resource with { ResourceId = write.ProjectId, ProjectId = write.ProjectId });
            }
            case "workspace":
            {
                if (string.IsNullOrWhiteSpace(write.WorkspaceId))
                {
                    return ContributionConfigurationResult.Fail("resource_forbidden");
                }
                // The workspace must belong to the account. Its stored ProjectId replaces whatever
                // project the client named.
                var workspace = await context.Workspaces
                    .AsNoTracking()
                    .SingleOrDefaultAsync(
                        row => row.AccountId == actor.AccountId && row.Id == write.WorkspaceId,
                        cancellationToken);
                return workspace is null
                    ? ContributionConfigurationResult.Fail("resource_forbidden")
                    : Ok(resource with
                    {
                        ResourceId = workspace.Id,
                        WorkspaceId = workspace.Id,
                        ProjectId = workspace.ProjectId
                    });
            }
            case "session":
            {
                if (string.IsNullOrWhiteSpace(write.SessionId))
                {
                    return ContributionConfigurationResult.Fail("resource_forbidden");
                }
                // The session must belong to the account. Its project and workspace ids come from
                // the stored session.
                var session = await context.Sessions
                    .AsNoTracking()
                    .SingleOrDefaultAsync(
                        row => row.AccountId == actor.AccountId && row.Id == write.SessionId,
                        cancellationToken);
                return session is null
                    ? ContributionConfigurationResult.Fail("resource_forbidden")
                    : Ok(resource with
                    {
                        ResourceId = session.Id,
                        SessionId = session.Id,
                        ProjectId = session.ProjectId,
                        WorkspaceId = session.WorkspaceId
                    });
            }
            default:
                // Scopes outside these six end here.
                return ContributionConfigurationResult.Fail("invalid_scope");
        }
    }

    /// <summary>
    /// Null means the caller's application may configure this contribution. It requires that the
    /// package is active, the digest is the active one, the contribution is declared, the actor has
    /// an application id, and the entitlement store grants "configuration" for that digest.
    /// Built-in packages skip every step.
    /// </summary>
    private async Task<ContributionConfigurationResult?> AuthorizeApplicationAsync(
        AuthorizedAccountContext actor,
        string packageId,
        string packageDigest,
        string contributionId,
        CancellationToken cancellationToken)
    {
        // Built-in catalogs are compiled into the native executable and are not
        // installed package records. Their registration intentionally carries
        // no WASM connector digest or required permissions; the authorized
        // account request and server-owned native catalog below are the only
        // authority for those internal configurations.
        if (IsNativeBuiltin(packageId))
        {
            return null;
        }

        var activeResolution = _packages.Resolve(packageId);
        if (activeResolution.Package is not { } installed)
        {
            var code = activeResolution.Code ?? "package_not_active";
            return new ContributionConfigurationResult(
                false,
                code,
                null,
                null,
                null,
                activeResolution.AuthorityCode is null
                    ? null
                    : [new SemanticConfigurationDiagnostic(
                        activeResolution.AuthorityCode,
                        "/packageId",
                        activeResolution.Message)]);
        }
        // An older or unknown digest is refused with a diagnostic pointing at /packageDigest.
        if (!string.Equals(installed.PackageDigest, packageDigest, StringComparison.Ordinal))
        {
            return new ContributionConfigurationResult(
                false,
                "digest_not_active",
                null,
                null,
                null,
                [new SemanticConfigurationDiagnostic("digest_not_active", "/packageDigest", "The digest is not the active installed digest of this package (an earlier version, or not installed).")]);
        }
        if (!installed.ContributionIds.Contains(contributionId))
        {
            return new ContributionConfigurationResult(
                false,
                "contribution_not_declared",
                null,
                null,
                null,
                [new SemanticConfigurationDiagnostic("contribution_not_declared", "/contributionId", "The active manifest of record does not declare this contribution.")]);
        }

        // Actors with no application id cannot hold an entitlement and are refused before the
        // store is queried.
        if (string.IsNullOrWhiteSpace(actor.ApplicationId))
        {
            return ContributionConfigurationResult.Fail("application_mismatch");
        }

        var authorized = await _entitlements.IsEntitledAsync(
            actor.AccountId,
            actor.ApplicationId,
            packageId,
            "configuration",
            installed.PackageDigest,
            contributionId,
            cancellationToken: cancellationToken);
        return authorized
            ? null
            : ContributionConfigurationResult.Fail("application_mismatch");
    }

    /// <summary>
    /// Finds the schema and UI that govern a write, from the built-in catalog or from the active
    /// package manifest, and ignores anything the client sent. The package must be active on the
    /// same digest, declare the contribution and a matching configuration asset, and bind the
    /// contribution to that configuration.
    /// </summary>
    private bool ResolveAuthoritativeConfiguration(
        ContributionConfigurationWrite write,
        out AuthoritativeConfiguration asset,
        out ContributionConfigurationResult? failure)
    {
        asset = default!;
        failure = null;
        // The digest format is checked before the built-in branch, so built-in writes also need a
        // well-formed digest.
        if (!DigestPattern.IsMatch(write.PackageDigest))
        {
            failure = ContributionConfigurationResult.Fail("invalid_digest");
            return false;
        }
        if (IsNativeBuiltin(write.PackageId))
        {
            // Built-in contributions have no WASM connector. A client has no
            // authority to submit package controls, and no installed extension
            // package may masquerade as one of these compiled fixtures.
            if (!BuiltInConfigurationAssets.TryResolve(
                    write.PackageId,
                    write.ContributionId,
                    write.ConfigurationId,
                    write.Scope,
                    out var builtInSchema,
                    out var builtInUi))
            {
                failure = ContributionConfigurationResult.Fail("configuration_not_declared");
                return false;
            }

            asset = new AuthoritativeConfiguration(builtInSchema, builtInUi);
            return true;
        }

        var resolution = _packages.Resolve(write.PackageId);
        var installed = resolution.Package;
        if (installed is null)
        {
            failure = ContributionConfigurationResult.Fail(
                resolution.Code ?? "package_not_active");
            return false;
        }
        if (!string.Equals(installed.PackageDigest, write.PackageDigest, StringComparison.Ordinal))
        {
            failure = ContributionConfigurationResult.Fail("digest_not_active");
            return false;
        }
        if (!installed.ContributionIds.Contains(write.ContributionId))
        {
            failure = ContributionConfigurationResult.Fail("contribution_not_declared");
            return false;
        }

        // The asset must match both id and scope. SingleOrDefault throws if the manifest declares
        // that pair twice.
        var declared = installed.ConfigurationAssets?.SingleOrDefault(item =>
            string.Equals(item.Id, write.ConfigurationId, StringComparison.Ordinal)
            && string.Equals(item.Scope, write.Scope, StringComparison.Ordinal));
        if (declared is null)
        {
            failure = ContributionConfigurationResult.Fail("configuration_not_declared");
            return false;
        }
        var hasBinding = string.IsNullOrWhiteSpace(write.Kind)
            ? ContributionBindsConfigurationAnyKind(installed, write.ContributionId, write.ConfigurationId)
            : ContributionBindsConfiguration(installed, write.Kind, write.ContributionId, write.ConfigurationId);
        if (!hasBinding)
        {
            failure = ContributionConfigurationResult.Fail("configuration_not_bound");
            return false;
        }

        asset = new AuthoritativeConfiguration(declared.Schema, declared.Ui);
        return true;
    }

    /// <summary>
    /// Same resolution as ResolveAuthoritativeConfiguration but driven by a stored row, with no
    /// digest format check and with a binding under any contribution kind accepted. A missing asset
    /// and a missing binding both give configuration_not_bound.
    /// </summary>
    private bool TryResolveRowAsset(
        CellContributionConfiguration row,
        out AuthoritativeConfiguration asset,
        out ContributionConfigurationResult? failure)
    {
        if (IsNativeBuiltin(row.PackageId))
        {
            if (BuiltInConfigurationAssets.TryResolve(
                    row.PackageId,
                    row.ContributionId,
                    row.ConfigurationId,
                    row.Scope,
                    out var schema,
                    out var ui))
            {
                asset = new AuthoritativeConfiguration(schema, ui);
                failure = null;
                return true;
            }

            asset = null!;
            failure = ContributionConfigurationResult.Fail("configuration_not_declared");
            return false;
        }

        var resolution = _packages.Resolve(row.PackageId);
        var installed = resolution.Package;
        if (installed is null)
        {
            asset = null!;
            failure = ContributionConfigurationResult.Fail(
                resolution.Code ?? "package_not_active");
            return false;
        }
        if (!string.Equals(installed.PackageDigest, row.PackageDigest, StringComparison.Ordinal))
        {
            asset = null!;
            failure = ContributionConfigurationResult.Fail("digest_not_active");
            return false;
        }
        var declared = installed.ConfigurationAssets?.SingleOrDefault(item =>
            item.Id == row.ConfigurationId && item.Scope == row.Scope);
        if (declared is null || !ContributionBindsConfigurationAnyKind(
                installed, row.ContributionId, row.ConfigurationId))
        {
            asset = null!;
            failure = ContributionConfigurationResult.Fail("configuration_not_bound");
            return false;
        }

        asset = new AuthoritativeConfiguration(declared.Schema, declared.Ui);
        failure = null;
        return true;
    }

    /// <summary>
    /// Null when the row's stored schema canonically equals its current declared schema. A lookup
    /// failure is returned in preference to a mismatch, and unparseable stored JSON gives
    /// configuration_schema_invalid.
    /// </summary>
    private ContributionConfigurationResult? ValidateStoredConfiguration(
        CellContributionConfiguration row)
    {
        try
        {
            using var schema = JsonDocument.Parse(row.SchemaJson);
            if (!TryResolveRowAsset(row, out var asset, out var lookupFailure)
                || !string.Equals(
                    DramenexExtCli.CanonicalJson(JsonNode.Parse(schema.RootElement.GetRawText())!),
                    DramenexExtCli.CanonicalJson(JsonNode.Parse(asset.Schema.GetRawText())!),
                    StringComparison.Ordinal))
            {
                return lookupFailure ?? ContributionConfigurationResult.Fail("configuration_schema_mismatch");
            }
            return null;
        }
        catch (JsonException)
        {
            return ContributionConfigurationResult.Fail("configuration_schema_invalid");
        }
    }

    /// <summary>
    /// True when some array under the manifest's "contributions" object has an entry whose id and
    /// configuration equal the given ones. A null manifest is parsed as an empty object and gives
    /// false.
    /// </summary>
    private static bool ContributionBindsConfigurationAnyKind(
        InstalledPackage installed,
        string contributionId,
        string configurationId)
    {
        using var document = JsonDocument.Parse(installed.ManifestJson ?? "{}");
        if (!document.RootElement.TryGetProperty("contributions", out var contributions)
            || contributions.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        return contributions.EnumerateObject().Any(kind =>
            kind.Value.ValueKind == JsonValueKind.Array
            && kind.Value.EnumerateArray().Any(item =>
                item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("id", out var id)
                && id.GetString() == contributionId
                && item.TryGetProperty("configuration", out var binding)
                && binding.GetString() == configurationId));
    }

    /// <summary>
    /// Collects every non-empty configuration string bound to the contribution id across all
    /// contribution kinds and requires exactly one. For example, the same id declared under two
    /// kinds with the same configuration counts twice and is reported as ambiguous. An unparseable
    /// manifest gives manifest_authority_refused.
    /// </summary>
    private static bool TryResolveInvocationConfigurationId(
        InstalledPackage installed,
        string contributionId,
        out string configurationId,
        out string failureCode)
    {
        configurationId = string.Empty;
        failureCode = "configuration_not_bound";
        try
        {
            using var manifest = JsonDocument.Parse(installed.ManifestJson ?? "{}");
            if (!manifest.RootElement.TryGetProperty("contributions", out var contributions)
                || contributions.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // A live invocation resolves by the declared contribution identity
            // alone; one invocation binding must expose one configuration.
            var bindings = new List<string>();
            foreach (var contributionKind in contributions.EnumerateObject())
            {
                if (contributionKind.Value.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }
                foreach (var contribution in contributionKind.Value.EnumerateArray())
                {
                    if (contribution.ValueKind == JsonValueKind.Object
                        && contribution.TryGetProperty("id", out var declaredId)
                        && string.Equals(
                            declaredId.GetString(),
                            contributionId,
                            StringComparison.Ordinal)
                        && contribution.TryGetProperty("configuration", out var declaredConfiguration)
                        && declaredConfiguration.ValueKind == JsonValueKind.String)
                    {
                        var binding = declaredConfiguration.GetString();
                        if (binding is { Length: > 0 })
                        {
                            bindings.Add(binding);
                        }
                    }
                }
            }
            if (bindings.Count == 0)
            {
                return false;
            }
            if (bindings.Count != 1)
            {
                failureCode = "configuration_binding_ambiguous";
                return false;
            }
            configurationId = bindings[0];
            failureCode = string.Empty;
            return true;
        }
        catch (JsonException)
        {
            failureCode = "manifest_authority_refused";
            return false;
        }
    }

    /// <summary>
    /// All four fields must be present with the right JSON types: boolean configured, non-negative
    /// integer version, boolean revoked and a non-blank kind string. Health is not required. Any
    /// miss returns false.
    /// </summary>
    private static bool TryReadSlotMetadata(
        JsonObject slot,
        out bool configured,
        out int version,
        out bool revoked,
        out string? kind)
    {
        configured = false;
        version = 0;
        revoked = false;
        kind = null;
        return slot["configured"] is JsonValue configuredValue
            && configuredValue.TryGetValue(out configured)
            && slot["version"] is JsonValue versionValue
            && versionValue.TryGetValue(out version)
            && version >= 0
            && slot["revoked"] is JsonValue revokedValue
            && revokedValue.TryGetValue(out revoked)
            && slot["kind"] is JsonValue kindValue
            && kindValue.TryGetValue(out kind)
            && !string.IsNullOrWhiteSpace(kind);
    }

    /// <summary>
    /// Like the any-kind check, but the binding must sit under the named kind. A configuration
    /// asset with that id must also exist in any scope.
    /// </summary>
    private static bool ContributionBindsConfiguration(
        InstalledPackage installed,
        string? kind,
        string contributionId,
        string configurationId)
    {
        if (string.IsNullOrWhiteSpace(kind)
            || installed.ConfigurationAssets?.Any(item => item.Id == configurationId) != true)
        {
            return false;
        }
        using var document = JsonDocument.Parse(installed.ManifestJson ?? "{}");
        if (!document.RootElement.TryGetProperty("contributions", out var contributions)
            || contributions.ValueKind != JsonValueKind.Object
            || !contributions.TryGetProperty(kind, out var bindings)
            || bindings.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        return bindings.EnumerateArray().Any(item =>
            item.ValueKind == JsonValueKind.Object
            && item.TryGetProperty("id", out var id)
            && id.GetString() == contributionId
            && item.TryGetProperty("configuration", out var declaredConfigurationId)
            && declaredConfigurationId.GetString() == configurationId);
    }

    /// <summary>
    /// Exact-key lookup including digest and resolved resource id. SingleOrDefaultAsync throws if
    /// duplicate rows exist for the key.
    /// </summary>
    private static Task<CellContributionConfiguration?> FindAsync(
        CellDbContext context,
        string accountId,
        ContributionConfigurationWrite write,
        ContributionConfigurationSnapshot resource,
        CancellationToken cancellationToken)
    {
        return context.ContributionConfigurations.SingleOrDefaultAsync(row =>
            row.AccountId == accountId
            && row.Scope == write.Scope
            && row.ResourceId == resource.ResourceId
            && row.PackageId == write.PackageId
            && row.PackageDigest == write.PackageDigest
            && row.ContributionId == write.ContributionId
            && row.ConfigurationId == write.ConfigurationId,
            cancellationToken);
    }

    /// <summary>
    /// Copies resolved scope and resource ids onto a new row. PutAsync calls it only for rows it
    /// creates.
    /// </summary>
    private static void ApplyResource(
        CellContributionConfiguration row,
        ContributionConfigurationSnapshot resource)
    {
        row.Scope = resource.Scope;
        row.ResourceId = resource.ResourceId;
        row.ProjectId = resource.ProjectId;
        row.WorkspaceId = resource.WorkspaceId;
        row.SessionId = resource.SessionId;
        row.PrincipalId = resource.PrincipalId;
    }

    /// <summary>
    /// Both checks apply when both are given. If-Match is trimmed, surrounding quotes and the weak
    /// prefix are removed, and the rest must equal either the ETag or the bare revision number. For
    /// example, "rev:4" or 4 matches a row at revision 4.
    /// </summary>
    private static bool HasConflict(CellContributionConfiguration existing, ContributionConfigurationWrite write)
    {
        if (write.ExpectedRevision is { } expected && expected != existing.Revision)
        {
            return true;
        }
        if (!string.IsNullOrWhiteSpace(write.IfMatch))
        {
            var value = write.IfMatch.Trim().Trim('"').Replace("W/", "", StringComparison.Ordinal);
            return !string.Equals(value, existing.ETag, StringComparison.Ordinal)
                && !string.Equals(value, existing.Revision.ToString(), StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// Copies the row's current fields into a new revision entry whose timestamp is the row's
    /// UpdatedAt. Callers therefore set UpdatedAt and the new values first. The entry is only added
    /// to the context, not saved.
    /// </summary>
    private static async Task AppendRevisionAsync(
        CellDbContext context,
        CellContributionConfiguration row,
        string actorPrincipalId,
        CancellationToken cancellationToken)
    {
        context.ContributionConfigurationRevisions.Add(new CellContributionConfigurationRevision
        {
            Id = $"ccr_{Guid.NewGuid():N}",
            ConfigurationRowId = row.Id,
            AccountId = row.AccountId,
            Revision = row.Revision,
            SchemaVersion = row.SchemaVersion,
            SchemaJson = row.SchemaJson,
            NormalizedJson = row.NormalizedJson,
            SecretSlotsJson = row.SecretSlotsJson,
            Origin = row.Origin,
            ValidationState = row.ValidationState,
            ActorPrincipalId = string.IsNullOrWhiteSpace(actorPrincipalId) ? null : actorPrincipalId,
            CreatedAt = row.UpdatedAt
        });
        await Task.CompletedTask;
    }

    /// <summary>
    /// Adds a success audit event whose metadata lists identifiers, revision, state and origin,
    /// never values. The resource id is stored only as its lowercase SHA-256 hex. The event id is
    /// the aud_ prefix plus the first 16 hex digits of a GUID.
    /// </summary>
    private static async Task AuditAsync(
        CellDbContext context,
        AuthorizedAccountContext actor,
        string eventType,
        CellContributionConfiguration row,
        CancellationToken cancellationToken)
    {
        var metadata = System.Text.Json.JsonSerializer.Serialize(new
        {
            row.ConfigurationId,
            row.PackageId,
            row.PackageDigest,
            row.ContributionId,
            row.Scope,
            row.Revision,
            row.ValidationState,
            row.Origin
        });
        // Metadata containing the literal sk- or a "value" property throws before the event is
        // added. The exception leaves the surrounding operation's changes unsaved.
        if (metadata.Contains("sk-", StringComparison.Ordinal) || metadata.Contains("\"value\"", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("secret_on_read");
        }
        context.SecurityAuditEvents.Add(new CellSecurityAuditEvent
        {
            Id = $"aud_{Guid.NewGuid():N}"[..20],
            AccountId = actor.AccountId,
            ActorPrincipalId = string.IsNullOrWhiteSpace(actor.PrincipalId) ? null : actor.PrincipalId,
            ActorKind = string.IsNullOrWhiteSpace(actor.PrincipalId) ? "system" : "client",
            EventType = eventType,
            Outcome = "success",
            ResourceKind = "contribution-configuration",
            ResourceIdHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(row.Id))).ToLowerInvariant(),
            MetadataJson = metadata,
            CreatedAt = DateTimeOffset.UtcNow
        });
        await Task.CompletedTask;
    }

    /// <summary>
    /// Appends one domain event per change, except for user and installation scopes, or when no
    /// event store is configured.
    /// </summary>
    private async Task PublishAsync(
        string accountId,
        ContributionConfigurationSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        if (_events is null || snapshot.Scope is ("user" or "installation"))
        {
            return;
        }
        var payload = EventPayload(snapshot);
        if (ExtensionConfigurationValidation.ContainsSecretValue(payload))
        {
            throw new InvalidOperationException("secret_on_read");
        }
        await _events.AppendAsync(new DomainEventWrite(
            accountId,
            EventType,
            new DomainEventSubject("contribution-configuration", snapshot.Id),
            "extension-configuration",
            payload), cancellationToken);
    }

    /// <summary>
    /// Builds the read model. Slot metadata for declared secret fields comes live from the store.
    /// Stored slots are kept only for names the schema does not declare. Values and slots are
    /// merged into one readable object, with slot metadata overriding a value of the same name. The
    /// result throws if any secret text would be exposed.
    /// </summary>
    private ContributionConfigurationSnapshot ToSnapshot(CellContributionConfiguration row)
    {
        var values = JsonNode.Parse(row.NormalizedJson) as JsonObject ?? new JsonObject();
        var rawSlots = JsonNode.Parse(row.SecretSlotsJson) as JsonObject ?? [];
        var slots = new JsonObject();
        JsonElement schemaValue;
        using (var schema = JsonDocument.Parse(row.SchemaJson))
        {
            if (schema.RootElement.TryGetProperty("properties", out var properties)
                && properties.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in properties.EnumerateObject())
                {
                    if (!ExtensionConfigurationValidation.IsSecret(property.Value))
                    {
                        continue;
                    }

                    var current = _secrets.Metadata(SecretKey(row.AccountId, row, property.Name));
                    var kind = ExtensionConfigurationValidation.SecretSlotKind(property.Value);
                    slots[property.Name] = SlotMetadata(
                        current.Configured,
                        current.Version,
                        current.Revoked,
                        kind);
                }
            }

            // Stored slots for names outside the current schema are still shown as long as they
            // are objects.
            foreach (var item in rawSlots)
            {
                if (!slots.ContainsKey(item.Key) && item.Value is JsonObject)
                {
                    slots[item.Key] = item.Value.DeepClone();
                }
            }

            // Cloned so the element stays valid after the document is disposed at the end of this
            // block.
            schemaValue = schema.RootElement.Clone();
        }

        var readable = new JsonObject();
        foreach (var item in values)
        {
            var itemValue = item.Value;
            if (itemValue is not null)
            {
                readable[item.Key] = itemValue.DeepClone();
            }
        }
        foreach (var item in slots)
        {
            readable[item.Key] = item.Value!.DeepClone();
        }

        if (ExtensionConfigurationValidation.ContainsSecretValue(readable)
            || ExtensionConfigurationValidation.ContainsSecretValue(values)
            || ExtensionConfigurationValidation.ContainsSecretValue(slots))
        {
            throw new InvalidOperationException("secret_on_read");
        }
        // UI comes from the live declaration. It is null when the row's asset can no longer be
        // resolved.
        JsonElement? readUi = TryResolveRowAsset(row, out var asset, out _)
            ? asset.Ui : null;
        return new ContributionConfigurationSnapshot(
            row.Id,
            row.AccountId,
            row.Scope,
            row.ResourceId,
            row.PackageId,
            row.PackageDigest,
            row.ContributionId,
            row.ConfigurationId,
            row.SchemaVersion,
            row.Origin,
            row.Revision,
            row.ETag,
            row.ValidationState,
            readable,
            slots,
            row.ProjectId,
            row.WorkspaceId,
            row.SessionId,
            row.PrincipalId,
            row.UpdatedAt,
            schemaValue,
            readUi);
    }

    /// <summary>
    /// Unsaved snapshot of a candidate write with blank id and account, revision 0 and state valid
    /// or invalid from the evaluation. Slot metadata is taken from object-valued secret fields in
    /// the evaluator's read view.
    /// </summary>
    private ContributionConfigurationSnapshot Preview(
        ContributionConfigurationWrite write,
        ConfigurationEvaluation evaluation)
    {
        var values = evaluation.Read ?? new JsonObject();
        var metadata = new JsonObject();
        if (write.Schema.TryGetProperty("properties", out var properties)
            && properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in properties.EnumerateObject())
            {
                if (ExtensionConfigurationValidation.IsSecret(property.Value))
                {
                    if (values[property.Name] is JsonObject slot)
                    {
                        metadata[property.Name] = EnrichPreviewSlot(slot, property.Value);
                    }
                }
            }
        }

        return new ContributionConfigurationSnapshot(
            "",
            "",
            write.Scope,
            write.ResourceId ?? "",
            write.PackageId,
            write.PackageDigest,
            write.ContributionId,
            write.ConfigurationId,
            write.SchemaVersion ?? 1,
            write.Origin,
            0,
            "rev:0",
            evaluation.Ok ? "valid" : "invalid",
            values,
            metadata,
            write.ProjectId,
            write.WorkspaceId,
            write.SessionId,
            write.PrincipalId,
            0,
            write.Schema.Clone(),
            write.Ui);
    }

    /// <summary>
    /// Runs the semantic validator synchronously with a native or wasm runtime tag, then sanitizes
    /// its diagnostics against the schema. Codes unreachable, invalid_credentials, semantic_invalid
    /// or any missing_ prefix make the result semantic_invalid. A public configuration or
    /// diagnostics that expose secret text give secret_on_read.
    /// </summary>
    private ContributionConfigurationResult? ApplySemantic(
        ContributionConfigurationWrite write,
        ContributionConfigurationSnapshot snapshot)
    {
        var validator = _semanticValidator ?? NoOpContributionSemanticValidator.Instance;
        var isNative = IsNativeBuiltin(write.PackageId);
        var request = ContributionSemanticValidation.BuildRequest(
            write,
            isNative ? "native" : "wasm");
        var diagnostics = validator.ValidateAsync(request).GetAwaiter().GetResult();
        diagnostics = ContributionSemanticValidation.Sanitize(write.Schema, diagnostics, request.PublicConfiguration);
        if (ExtensionConfigurationValidation.ContainsSecretValue(request.PublicConfiguration))
        {
            return ContributionConfigurationResult.Fail("secret_on_read");
        }
        // Every non-empty string value other than "*" is collected, not just secret fields, so
        // diagnostics that echo any submitted string can be detected.
        var submittedSecrets = new List<string>();
        if (write.Values.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in write.Values.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.String
                    && property.Value.GetString() is { Length: > 0 } value
                    && value != "*")
                {
                    submittedSecrets.Add(value);
                }
            }
        }
        if (ContributionSemanticValidation.RevealsUnrelatedSecret(diagnostics, submittedSecrets))
        {
            return ContributionConfigurationResult.Fail("secret_on_read");
        }
        var blocking = diagnostics
            .Where(item => item.Code is "unreachable" or "invalid_credentials" or "semantic_invalid"
                || item.Code.StartsWith("missing_", StringComparison.Ordinal))
            .ToArray();
        return blocking.Length == 0
            ? null
            : new ContributionConfigurationResult(false, "semantic_invalid", snapshot, null, null, diagnostics);
    }

    /// <summary>
    /// Health follows the flags: unconfigured gives unknown, configured and revoked gives revoked,
    /// configured and not revoked gives healthy.
    /// </summary>
    private static JsonObject SlotMetadata(bool configured, int version, bool revoked, string kind)
    {
        return new JsonObject
        {
            ["configured"] = configured,
            ["version"] = version,
            ["revoked"] = revoked,
            ["kind"] = kind,
            ["health"] = configured ? (revoked ? "revoked" : "healthy") : "unknown"
        };
    }

    /// <summary>
    /// Works on a copy. The kind is always reset from the schema, while health and revoked are
    /// added only when missing; health is healthy only when configured is a true boolean.
    /// </summary>
    private static JsonObject EnrichPreviewSlot(JsonObject slot, JsonElement spec)
    {
        var result = (JsonObject)slot.DeepClone();
        result["kind"] = ExtensionConfigurationValidation.SecretSlotKind(spec);
        if (!result.ContainsKey("health"))
        {
            result["health"] = slot["configured"] is JsonValue value
                && value.TryGetValue<bool>(out var configured)
                && configured
                    ? "healthy"
                    : "unknown";
        }
        if (!result.ContainsKey("revoked"))
        {
            result["revoked"] = false;
        }
        return result;
    }

    /// <summary>
    /// Event and response payload with identifiers, revision, state, values, slot metadata and,
    /// when present, schema and UI. It throws if any part holds secret text.
    /// </summary>
    private static JsonObject EventPayload(ContributionConfigurationSnapshot snapshot)
    {
        var result = new JsonObject
        {
            ["id"] = snapshot.Id,
            ["accountId"] = snapshot.AccountId,
            ["scope"] = snapshot.Scope,
            ["packageId"] = snapshot.PackageId,
            ["packageDigest"] = snapshot.PackageDigest,
            ["contributionId"] = snapshot.ContributionId,
            ["configurationId"] = snapshot.ConfigurationId,
            ["schemaVersion"] = snapshot.SchemaVersion,
            ["revision"] = snapshot.Revision,
            ["etag"] = snapshot.ETag,
            ["origin"] = snapshot.Origin,
            ["validationState"] = snapshot.ValidationState,
            ["values"] = snapshot.Values.DeepClone(),
            ["secretSlots"] = snapshot.SecretSlots.DeepClone()
        };
        if (snapshot.Schema is { } schemaValue)
        {
            result["schema"] = JsonNode.Parse(schemaValue.GetRawText());
        }
        if (snapshot.Ui is { } uiValue)
        {
            result["ui"] = JsonNode.Parse(uiValue.GetRawText());
        }
        if (ExtensionConfigurationValidation.ContainsSecretValue(result))
        {
            throw new InvalidOperationException("secret_on_read");
        }
        return result;
    }

    /// <summary>
    /// Builds the evaluator input: the schema, plus the submitted values as an object (non-object
    /// values become empty). With an existing row, each secret field the client omitted and the row
    /// reports as configured is set to "*". For example, omitting a configured token on update
    /// keeps it.
    /// </summary>
    private static JsonDocument BuildVectorDocument(
        ContributionConfigurationWrite write,
        CellContributionConfiguration? existing)
    {
        var writeObject = write.Values.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(write.Values.GetRawText())!.AsObject()
            : [];

        if (existing is not null
            && write.Schema.TryGetProperty("properties", out var properties)
            && properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in properties.EnumerateObject())
            {
                if (!ExtensionConfigurationValidation.IsSecret(property.Value) || writeObject[property.Name] is not null)
                {
                    continue;
                }

                var existingConfigured = JsonNode.Parse(existing.SecretSlotsJson) is JsonObject slots
                    && slots[property.Name] is JsonObject slot
                    && slot["configured"] is JsonValue value
                    && value.TryGetValue<bool>(out var configured)
                    && configured;
                if (existingConfigured)
                {
                    writeObject[property.Name] = "*";
                }
            }
        }

        var vector = new JsonObject
        {
            ["schema"] = JsonNode.Parse(write.Schema.GetRawText()),
            ["write"] = writeObject
        };
        return JsonDocument.Parse(vector.ToJsonString());
    }

    /// <summary>
    /// Same schema/write pair without placeholders. The clone keeps the element usable after the
    /// document is disposed.
    /// </summary>
    private static JsonElement BuildVector(JsonElement schema, JsonElement write)
    {
        var vector = new JsonObject
        {
            ["schema"] = JsonNode.Parse(schema.GetRawText()),
            ["write"] = write.ValueKind == JsonValueKind.Object ? JsonNode.Parse(write.GetRawText()) : new JsonObject()
        };
        using var document = JsonDocument.Parse(vector.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Pairs a declaration with the write's configuration, kind, scope and context under a single
    /// root, cloned so it outlives its document.
    /// </summary>
    private static JsonElement BuildBinding(
        ContributionConfigurationWrite write,
        JsonElement declaration)
    {
        var contribution = new JsonObject
        {
            ["configuration"] = write.ConfigurationId,
            ["kind"] = write.Kind,
            ["scope"] = write.Scope,
            ["context"] = write.Context
        };
        var root = new JsonObject
        {
            ["declaration"] = JsonNode.Parse(declaration.GetRawText()),
            ["contribution"] = contribution
        };
        using var document = JsonDocument.Parse(root.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Secret store key for a write: account, scope, resource, package, digest, contribution,
    /// configuration and field joined by bars, with a null resource as empty. It must match the row
    /// overload, which is why PutAsync sets ResourceId from the resolved resource before deriving
    /// keys.
    /// </summary>
    private static string SecretKey(
        string accountId,
        ContributionConfigurationWrite write,
        string field)
    {
        return string.Join('|',
            accountId,
            write.Scope,
            write.ResourceId ?? "",
            write.PackageId,
            write.PackageDigest,
            write.ContributionId,
            write.ConfigurationId,
            field);
    }

    /// <summary>
    /// Row overload of the same key layout. Because the digest is part of the key, a row for a new
    /// digest cannot read the old row's secrets without an explicit slot copy.
    /// </summary>
    internal static string SecretKey(
        string accountId,
        CellContributionConfiguration row,
        string field)
    {
        return string.Join('|',
            accountId,
            row.Scope,
            row.ResourceId,
            row.PackageId,
            row.PackageDigest,
            row.ContributionId,
            row.ConfigurationId,
            field);
    }

    /// <summary>
    /// Known origins pass through, except that "user" on a built-in package becomes "builtin".
    /// Unknown origins become "user" for packages and "builtin" for built-ins. For example, ("api",
    /// a package) gives user.
    /// </summary>
    private static string NormalizeOrigin(string origin, string packageId)
    {
        if (origin is "builtin" or "system" or "migration" or "reset" or "user")
        {
            return IsNativeBuiltin(packageId) && origin == "user" ? "builtin" : origin;
        }

        return !IsNativeBuiltin(packageId) ? "user" : "builtin";
    }

    internal static bool IsNativeBuiltin(string packageId)
    {
        return NativeBuiltinPackages.Contains(packageId);
    }

    /// <summary>
    /// Null for any scope other than installation. Installation rows must carry the current host
    /// instance id, otherwise resource_forbidden.
    /// </summary>
    private async Task<ContributionConfigurationResult?> DemandCurrentInstanceAsync(
        CellContributionConfiguration row,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(row.Scope, "installation", StringComparison.Ordinal))
        {
            return null;
        }

        var current = await _packages.GetHostInstanceIdAsync(cancellationToken).ConfigureAwait(false);
        return string.Equals(current, row.ResourceId, StringComparison.Ordinal)
            ? null
            : ContributionConfigurationResult.Fail("resource_forbidden");
    }

    /// <summary>
    /// User-scoped rows belong to one principal, and anyone else gets resource_forbidden before any
    /// capability is checked. Otherwise the scope's capability and resource are demanded, and an
    /// authorization exception becomes a failed result with its code.
    /// </summary>
    internal static ContributionConfigurationResult? DemandLoaded(
        AuthorizedAccountContext actor,
        CellContributionConfiguration row,
        bool write)
    {
        if (string.Equals(row.Scope, "user", StringComparison.Ordinal)
            && !string.Equals(row.PrincipalId, actor.PrincipalId, StringComparison.Ordinal))
        {
            return ContributionConfigurationResult.Fail("resource_forbidden");
        }

        try
        {
            var authorization = AuthorizationFor(actor, row.Scope, row.ProjectId, row.WorkspaceId, row.SessionId, write);
            actor.Demand(authorization.Capability);
            actor.DemandResource(authorization.Resource);
            return null;
        }
        catch (AccountAuthorizationException error)
        {
            return ContributionConfigurationResult.Fail(error.Code);
        }
    }

    /// <summary>
    /// Same demands as DemandLoaded but using the ids the client claims in the write, always with
    /// write capabilities.
    /// </summary>
    private static ContributionConfigurationResult? DemandWrite(
        AuthorizedAccountContext actor,
        ContributionConfigurationWrite write)
    {
        try
        {
            var authorization = AuthorizationFor(
                actor,
                write.Scope,
                write.ProjectId,
                write.WorkspaceId,
                write.SessionId,
                write: true);
            actor.Demand(authorization.Capability);
            actor.DemandResource(authorization.Resource);
            return null;
        }
        catch (AccountAuthorizationException error)
        {
            return ContributionConfigurationResult.Fail(error.Code);
        }
    }

    /// <summary>
    /// Project and workspace map to projects.manage or projects.read, session to sessions.execute
    /// or sessions.read, and every other scope to integrations.manage or integrations.read on the
    /// account. A null id becomes an empty string in the resource.
    /// </summary>
    internal static (string Capability, AuthorizationResource Resource) AuthorizationFor(
        AuthorizedAccountContext actor,
        string scope,
        string? projectId,
        string? workspaceId,
        string? sessionId,
        bool write)
    {
        return scope switch
        {
            "project" => (
                write ? "projects.manage" : "projects.read",
                AuthorizationResource.ForProject(actor.AccountId, projectId ?? "")),
            "workspace" => (
                write ? "projects.manage" : "projects.read",
                AuthorizationResource.ForWorkspace(actor.AccountId, workspaceId ?? "", projectId)),
            "session" => (
                write ? "sessions.execute" : "sessions.read",
                AuthorizationResource.ForSession(actor.AccountId, sessionId ?? "", projectId, workspaceId)),
            _ => (
                write ? "integrations.manage" : "integrations.read",
                AuthorizationResource.ForAccount(actor.AccountId))
        };
    }

    /// <summary>
    /// Successful result carrying the snapshot, with an optional event payload and schema diff.
    /// </summary>
    private static ContributionConfigurationResult Ok(
        ContributionConfigurationSnapshot snapshot,
        JsonObject? payload = null,
        ConfigurationSchemaDiff? diff = null)
    {
        return new ContributionConfigurationResult(true, "ok", snapshot, diff, payload);
    }

    /// <summary>
    /// Schema and optional UI that govern a configuration, taken from the active manifest or the
    /// built-in catalog.
    /// </summary>
    private sealed record AuthoritativeConfiguration(
        JsonElement Schema,
        JsonElement? Ui);
}
