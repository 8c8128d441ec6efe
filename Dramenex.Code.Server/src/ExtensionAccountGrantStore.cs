/*
 * Keeps per-account extension grants in the cell database, and keeps the app entitlements and warm
 * runtime state derived from them in step. Event subscriptions go through GrantAsync, which
 * narrows the request to the package's signed subscription list before upserting. Other
 * capabilities go through GrantCapabilityAsync, which also upserts service, invocation and
 * workflow-tool entitlements. The revoke, account-revoke and expiry sweep paths disable grant
 * rows, reconcile entitlements against what stays active, and save; only then do they cancel
 * in-flight invocations and broker-held secrets, HTTP endpoints, workspace handles and watches.
 * Each public call opens its own short-lived context from the factory.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Extensions.Abstractions.Events;
using Dramenex.Extensions.Broker;
using Dramenex.Analytics.Db;
using Dramenex.ExtensionHost;
using Dramenex.ServiceCatalog;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Grant and entitlement changes are staged on one context and saved once per public call. The
/// private reconcile helpers never save, so their callers must call SaveChangesAsync after them.
/// </summary>
internal sealed class ExtensionAccountGrantStore : IExtensionAccountGrantStore
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so tracked rows
    /// never outlive a single call.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    /// <summary>
    /// Root used both to pick the sidecar registry during revocation and to find install-state
    /// files under modules in TryReadState.
    /// </summary>
    private readonly string _homeDir;
    /// <summary>
    /// Optional; when null, grant narrowing, rematerialization and every broker-side revocation are
    /// skipped. Secrets, endpoints, handles and watches are only revoked when this is the concrete
    /// ExtensionCapabilityBroker.
    /// </summary>
    private readonly IExtensionCapabilityBroker? _broker;
    /// <summary>
    /// Optional; when null, revokes and sweeps leave materialized event subscriptions alone, and
    /// Rematerialize does nothing.
    /// </summary>
    private readonly ExtensionEventSubscriptionMaterializer? _materializer;
    /// <summary>
    /// Optional sidecar process manager; when null, admission and eviction of packages and accounts
    /// are skipped.
    /// </summary>
    private readonly IExtensionSidecarProcessManager? _sidecars;

    public ExtensionAccountGrantStore(
        IDbContextFactory<CellDbContext> contextFactory,
        string homeDir,
        IExtensionCapabilityBroker? broker = null,
        ExtensionEventSubscriptionMaterializer? materializer = null,
        IExtensionSidecarProcessManager? sidecars = null)
    {
        _contextFactory = contextFactory;
        _homeDir = homeDir;
        _broker = broker;
        _materializer = materializer;
        _sidecars = sidecars;
    }

    /// <summary>
    /// Upserts one event-subscription grant keyed by account, package, digest, capability,
    /// contribution, event type and application, then admits the package to the sidecar manager and
    /// reloads it. A blank capability becomes events.subscribe and a blank contribution becomes the
    /// event type. For example, EventType file.saved with no ContributionId is stored under
    /// contribution file.saved, unless narrowing replaces it with the signed alias.
    /// </summary>
    public async Task<CellExtensionAccountGrant> GrantAsync(ExtensionAccountGrantWrite write, CancellationToken cancellationToken = default)
    {
        // The write and its account, package, digest and event type are required; a null or blank
        // one throws before any context is opened.
        ArgumentNullException.ThrowIfNull(write);
        ArgumentException.ThrowIfNullOrWhiteSpace(write.AccountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(write.PackageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(write.PackageDigest);
        ArgumentException.ThrowIfNullOrWhiteSpace(write.EventType);
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Unix milliseconds; the same value stamps CreatedAt and UpdatedAt, so a new row starts
        // with equal timestamps.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var capability = string.IsNullOrWhiteSpace(write.Capability) ? "events.subscribe" : write.Capability;
        var contribution = string.IsNullOrWhiteSpace(write.ContributionId) ? write.EventType : write.ContributionId;

        // broker-narrowing-event: the per-event row confines the subscription to the signed grant — registration NARROWS, never widens
        write = NarrowToSignedSubscription(write with { Capability = capability, ContributionId = contribution }, contribution);
        // Narrowing may swap the event-type default for the contribution id from the signed
        // subscription, so the key lookup below must use the narrowed value and not the local
        // default.
        contribution = write.ContributionId;
        // A write with no application is filed under app.dramenex-code. Because the application is
        // part of the lookup key, the same subscription for two applications lives in two rows.
        var applicationId = write.ApplicationId ?? "app.dramenex-code";
        var versions = Dramenex.Extensions.Broker.SchemaVersionSet.Serialize(write.SchemaVersions);
        // SingleOrDefaultAsync throws if the key matches more than one row, so this path relies on
        // at most one row per key.
        var existing = await context.ExtensionAccountGrants.SingleOrDefaultAsync(row =>
            row.AccountId == write.AccountId &&
            row.PackageId == write.PackageId &&
            row.PackageDigest == write.PackageDigest &&
            row.Capability == capability &&
            row.ContributionId == contribution &&
            row.EventType == write.EventType &&
            row.ApplicationId == applicationId,
            cancellationToken);
        if (existing is null)
        {
            // Ids are a ceg_ prefix plus the GUID as 32 hex digits without dashes.
            var recordId = "ceg_" + Guid.NewGuid().ToString("N");
            // New rows start enabled, and a blank component or export identity falls back to
            // handler; on an existing row a blank value keeps what the row already had.
            existing = new CellExtensionAccountGrant
            {
                Id = recordId,
                AccountId = write.AccountId,
                PackageId = write.PackageId,
                PackageDigest = write.PackageDigest,
                Capability = capability,
                ContributionId = contribution,
                ApplicationId = applicationId,
                ComponentId = string.IsNullOrWhiteSpace(write.ComponentId) ? "handler" : write.ComponentId,
                ExportIdentity = string.IsNullOrWhiteSpace(write.ExportIdentity) ? "handler" : write.ExportIdentity,
                EventType = write.EventType,
                SchemaVersions = versions,
                PublisherPackageId = write.PublisherPackageId,
                PublisherKinds = EventPrincipals.SerializeKinds(write.PublisherKinds),
                Enabled = true,
                Temporary = write.Temporary,
                ExpiresAt = write.ExpiresAt,
                CreatedAt = now,
                UpdatedAt = now,
            };
            context.ExtensionAccountGrants.Add(existing);
        }
        else
        {
            // Re-granting a revoked or disabled row reactivates it in place: revocation fields are
            // cleared and the id and CreatedAt are kept. Schema versions, publisher filters, the
            // temporary flag and expiry are overwritten from the write, even when the write's
            // value is null.
            existing.Enabled = true;
            existing.ApplicationId = applicationId;
            existing.RevokedAt = null;
            existing.RevokedBy = null;
            existing.RevocationReason = null;
            existing.ComponentId = string.IsNullOrWhiteSpace(write.ComponentId) ? existing.ComponentId : write.ComponentId;
            existing.ExportIdentity = string.IsNullOrWhiteSpace(write.ExportIdentity) ? existing.ExportIdentity : write.ExportIdentity;
            existing.SchemaVersions = versions;
            existing.PublisherPackageId = write.PublisherPackageId;
            existing.PublisherKinds = EventPrincipals.SerializeKinds(write.PublisherKinds);
            existing.Temporary = write.Temporary;
            existing.ExpiresAt = write.ExpiresAt;
            existing.UpdatedAt = now;
        }
        // The row is saved before sidecar admission and rematerialization, so the runtime only
        // hears about a grant that is already durable.
        await context.SaveChangesAsync(cancellationToken);
        _sidecars?.AdmitPackageGrant(write.AccountId, write.PackageId, write.PackageDigest);

        // the newest admissible activation loads the change into the warm process — registration IS activation
        Rematerialize(write.PackageId, write.PackageDigest);
        // Returns the entity after save; its context is disposed on return, so later changes to it
        // are not persisted by this store.
        return existing;
    }

    /// <summary>
    /// Upserts a non-event capability grant keyed by account, package, digest, capability and
    /// contribution with no event type, records who granted it, and derives app entitlements.
    /// Service activation seeds extension-host and configuration entitlements, ui.surface and
    /// host.action require a registered invoking application, and tool.invoke reconciles the
    /// workflow-runtime entitlement. Everything is saved in one SaveChangesAsync at the end, so an
    /// exception thrown on the way leaves the database untouched.
    /// </summary>
    public async Task<CellExtensionAccountGrant> GrantCapabilityAsync(
        ExtensionCapabilityGrantWrite write,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(write);
        ArgumentException.ThrowIfNullOrWhiteSpace(write.AccountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(write.PackageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(write.PackageDigest);
        ArgumentException.ThrowIfNullOrWhiteSpace(write.ContributionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(write.Capability);
        ArgumentException.ThrowIfNullOrWhiteSpace(write.GrantedBy);
        // Event subscriptions must go through GrantAsync so they are narrowed against the signed
        // list; passing that capability here throws use_event_grant.
        if (string.Equals(write.Capability, "events.subscribe", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("use_event_grant");
        }
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A null or empty scope is stored as null rather than an empty JSON object, and it
        // replaces any earlier scope on the row.
        var scopeJson = write.Scope is { Count: > 0 }
            ? write.Scope.ToJsonString()
            : null;
        // ApplicationId is not part of this key, so one capability grant per contribution serves
        // every application.
        var row = await context.ExtensionAccountGrants.SingleOrDefaultAsync(item =>
            item.AccountId == write.AccountId &&
            item.PackageId == write.PackageId &&
            item.PackageDigest == write.PackageDigest &&
            item.Capability == write.Capability &&
            item.ContributionId == write.ContributionId &&
            item.EventType == null,
            cancellationToken);
        if (row is null)
        {
            row = new CellExtensionAccountGrant
            {
                Id = "ceg_" + Guid.NewGuid().ToString("N"),
                AccountId = write.AccountId,
                PackageId = write.PackageId,
                PackageDigest = write.PackageDigest,
                Capability = write.Capability,
                ContributionId = write.ContributionId,
                ComponentId = null,
                ExportIdentity = null,
                EventType = null,
                SchemaVersions = null,
                PublisherPackageId = null,
                PublisherKinds = null,
                CreatedAt = now,
            };
            context.ExtensionAccountGrants.Add(row);
        }
        // These assignments apply to new and existing rows alike. A re-grant therefore resets
        // GrantedAt, clears revocation, and takes the write's expiry and temporary flag.
        row.ScopeJson = scopeJson;
        row.Enabled = true;
        row.Temporary = write.Temporary;
        row.ExpiresAt = write.ExpiresAt;
        row.GrantedBy = write.GrantedBy;
        row.GrantedAt = now;
        row.RevokedAt = null;
        row.RevokedBy = null;
        row.RevocationReason = null;
        row.UpdatedAt = now;

        // Service entitlements are only touched when the caller says whether the service has
        // configuration; a null ServiceHasConfiguration leaves them as they are. The extension
        // host always gets contribution.invoke enabled, while configuration follows the flag. For
        // example, configured false with no existing row creates nothing for configuration.
        if (write.Capability == "service.activate"
            && write.ServiceHasConfiguration is { } configured)
        {
            await UpsertServiceEntitlementAsync(
                context,
                write,
                "contribution.invoke",
                true,
                now,
                cancellationToken);
            await UpsertServiceEntitlementAsync(
                context,
                write,
                "configuration",
                configured,
                now,
                cancellationToken);
            // A second configuration entitlement goes to the named application, unless the name is
            // blank or is the extension host, which was already handled above.
            if (!string.IsNullOrWhiteSpace(write.ServiceConfigurationApplicationId)
                && write.ServiceConfigurationApplicationId != "app.dramenex-extension-host")
            {
                await UpsertServiceEntitlementAsync(context, write,
                    "configuration", configured, now, cancellationToken,
                    write.ServiceConfigurationApplicationId);
            }
        }

        // The invoking application must be named and known to RegisteredApplications. Otherwise
        // the call throws application_identity_required before saving, and the row staged above is
        // discarded with the context.
        if (IsInvocationEntitlementCapability(write.Capability))
        {
            if (string.IsNullOrWhiteSpace(write.InvocationApplicationId)
                || !RegisteredApplications.TryGet(
                    write.InvocationApplicationId,
                    out _))
            {
                throw new InvalidOperationException("application_identity_required");
            }
            // The staged row is passed in because it may not be saved yet, so the database query
            // inside the reconciler would not return it.
            await ReconcileInvocationEntitlementsAsync(
                context,
                write.AccountId,
                write.PackageId,
                write.PackageDigest,
                write.ContributionId,
                now,
                cancellationToken,
                write.InvocationApplicationId,
                row);
        }
        // Designer consent is true only when the tool consent application is exactly
        // app.dramenex-workflow-designer. Any other value only reconciles the runtime
        // entitlement's expiry and never creates one.
        if (IsWorkflowRuntimeToolCapability(write.Capability))
        {
            await ReconcileWorkflowRuntimeToolEntitlementAsync(
                context,
                write.AccountId,
                write.PackageId,
                write.PackageDigest,
                write.ContributionId,
                now,
                cancellationToken,
                string.Equals(
                    write.ToolConsentApplicationId,
                    "app.dramenex-workflow-designer",
                    StringComparison.Ordinal),
                row);
        }

        await context.SaveChangesAsync(cancellationToken);
        return row;
    }

    /// <summary>
    /// ui.surface and host.action are the capabilities whose grants back per-application
    /// contribution.invoke entitlements.
    /// </summary>
    private static bool IsInvocationEntitlementCapability(string capability) =>
        capability is "ui.surface"
            or "host.action";

    /// <summary>
    /// Ordinal, case-sensitive match on tool.invoke.
    /// </summary>
    private static bool IsWorkflowRuntimeToolCapability(string capability) =>
        string.Equals(
            capability,
            "tool.invoke",
            StringComparison.Ordinal);

    /// <summary>
    /// Batch form used after revocations and sweeps. It keeps only event-less tool.invoke rows and
    /// groups them by account, package, digest and contribution, so each contribution is reconciled
    /// once. It passes no consent, so it can only shorten or disable the workflow-runtime
    /// entitlement.
    /// </summary>
    private static async Task ReconcileWorkflowRuntimeToolEntitlementsAsync(
        CellDbContext context,
        IEnumerable<CellExtensionAccountGrant> changed,
        long now,
        CancellationToken ct)
    {
        foreach (var contribution in changed
            .Where(row => row.EventType is null && IsWorkflowRuntimeToolCapability(row.Capability))
            .GroupBy(
                row => (row.AccountId, row.PackageId, row.PackageDigest,
                    row.ContributionId)))
        {
            await ReconcileWorkflowRuntimeToolEntitlementAsync(
                context,
                contribution.Key.AccountId,
                contribution.Key.PackageId,
                contribution.Key.PackageDigest,
                contribution.Key.ContributionId,
                now,
                ct);
        }
    }

    /// <summary>
    /// Brings the workflow-runtime contribution.invoke entitlement for one contribution in line
    /// with that contribution's active tool.invoke grants. With designer consent and an active
    /// current grant, it also creates or re-enables that entitlement.
    /// </summary>
    private static async Task ReconcileWorkflowRuntimeToolEntitlementAsync(
        CellDbContext context,
        string accountId,
        string packageId,
        string packageDigest,
        string contributionId,
        long now,
        CancellationToken ct,
        bool designerConsent = false,
        CellExtensionAccountGrant? current = null)
    {
        var grants = await context.ExtensionAccountGrants
            .Where(row =>
                row.AccountId == accountId &&
                row.PackageId == packageId &&
                row.PackageDigest == packageDigest &&
                row.ContributionId == contributionId &&
                row.EventType == null &&
                row.Capability == "tool.invoke")
            .ToListAsync(ct);
        // A row that is Added but not yet saved is not returned by the database query, so the
        // current grant is appended unless a row with its id was already loaded.
        if (current is not null && grants.All(row => row.Id != current.Id)) grants.Add(current);
        // Active means enabled, not revoked, and either without expiry or expiring strictly after
        // now; a grant whose ExpiresAt equals now is already inactive.
        var active = grants.Where(grant =>
                grant.Enabled &&
                grant.RevokedAt is null &&
                (grant.ExpiresAt is null || grant.ExpiresAt > now))
            .ToArray();
        // The entitlement may live as long as the longest active grant. Any grant without expiry
        // lifts the limit entirely; otherwise the latest expiry wins, e.g. active expiries 100 and
        // 200 give 200. With no active grants, Max over nullable values yields null, but that case
        // disables everything below before the limit is used.
        var entitlementExpiry = active.Length > 0 && active.Any(item => item.ExpiresAt is null)
            ? (long?)null
            : active.Max(item => item.ExpiresAt);
        var entitlements = await context.AppEntitlements
            .Where(row =>
                row.AccountId == accountId &&
                row.ApplicationId == "app.dramenex-workflow-runtime" &&
                row.PackageId == packageId &&
                row.PackageDigest == packageDigest &&
                row.ContributionId == contributionId &&
                row.Capability == "contribution.invoke")
            .ToListAsync(ct);

        // Only enabled entitlements are adjusted, and only downward. With limit 200, one expiring
        // at 150 is kept, one at 250 or with no expiry is cut to 200, and one already expired is
        // disabled. A null limit leaves expiries untouched.
        foreach (var item in entitlements.Where(item => item.Enabled))
        {
            if (active.Length == 0 ||
                (item.ExpiresAt is not null && item.ExpiresAt.Value <= now))
            {
                item.Enabled = false;
                item.UpdatedAt = now;
                continue;
            }
            if (entitlementExpiry is not null)
            {
                if (item.ExpiresAt is not null &&
                    item.ExpiresAt.Value <= entitlementExpiry.Value)
                {
                    continue;
                }
                item.ExpiresAt = entitlementExpiry.Value;
                item.UpdatedAt = now;
            }
        }
        // Without designer consent the method only shrinks; the steps below are the ones that
        // create or re-enable the entitlement.
        if (!designerConsent) return;
        if (current is null)
        {
            throw new InvalidOperationException("tool_consent_grant_required");
        }
        // A consented grant that is itself inactive creates nothing, although the clamping above
        // has already been applied.
        if (!(current.Enabled &&
              current.RevokedAt is null &&
              (current.ExpiresAt is null || current.ExpiresAt > now))) return;
        // The loaded rows include disabled ones, so a previously disabled runtime entitlement is
        // re-enabled rather than duplicated. SingleOrDefault throws if more than one such row
        // exists.
        var runtimeEntitlement = entitlements.SingleOrDefault();
        if (runtimeEntitlement is null)
        {
            runtimeEntitlement = new()
            {
                Id = "aet_" + Guid.NewGuid().ToString("N"),
                AccountId = accountId,
                ApplicationId = "app.dramenex-workflow-runtime",
                PackageId = packageId,
                PackageDigest = packageDigest,
                ContributionId = contributionId,
                Capability = "contribution.invoke",
                CreatedAt = now,
            };
            context.AppEntitlements.Add(runtimeEntitlement);
        }
        runtimeEntitlement.Enabled = true;
        // The entitlement takes the consented grant's own expiry, including null for no expiry,
        // rather than the limit computed above.
        runtimeEntitlement.ExpiresAt = current.ExpiresAt;
        runtimeEntitlement.UpdatedAt = now;
    }

    /// <summary>
    /// Reconciles contribution.invoke entitlements for every application except the workflow
    /// runtime against one contribution's ui.surface and host.action grants. The revoke and sweep
    /// paths call it without consent to disable or shorten entitlements. GrantCapabilityAsync
    /// passes the consenting application and the staged grant, so that application's entitlement is
    /// created or renewed.
    /// </summary>
    private static async Task ReconcileInvocationEntitlementsAsync(
        CellDbContext context,
        string accountId,
        string packageId,
        string packageDigest,
        string contributionId,
        long now,
        CancellationToken ct,
        string? consentApplicationId = null,
        CellExtensionAccountGrant? newlyGranted = null)
    {
        var grants = await context.ExtensionAccountGrants
            .Where(item =>
                item.AccountId == accountId &&
                item.PackageId == packageId &&
                item.PackageDigest == packageDigest &&
                item.ContributionId == contributionId &&
                item.EventType == null &&
                (item.Capability == "ui.surface"
                    || item.Capability == "host.action"))
            .ToListAsync(ct);
        // As in the tool reconciler, the staged grant may not be in the database yet, so it is
        // appended unless already loaded.
        if (newlyGranted is not null && grants.All(item => item.Id != newlyGranted.Id)) grants.Add(newlyGranted);
        var active = grants.Where(grant =>
                grant.Enabled &&
                grant.RevokedAt is null &&
                (grant.ExpiresAt is null || grant.ExpiresAt > now))
            .ToArray();
        // Same limit rule as the tool path: null if any active grant has no expiry, otherwise the
        // latest active expiry.
        var entitlementExpiry = active.Length > 0 && active.Any(item => item.ExpiresAt is null)
            ? (long?)null
            : active.Max(item => item.ExpiresAt);
        // Workflow-runtime rows are excluded here because
        // ReconcileWorkflowRuntimeToolEntitlementAsync manages them, even though they share the
        // capability name.
        var entitlements = await context.AppEntitlements
            .Where(item =>
                item.AccountId == accountId &&
                item.PackageId == packageId &&
                item.PackageDigest == packageDigest &&
                item.ContributionId == contributionId &&
                item.Capability == "contribution.invoke" &&
                item.ApplicationId != "app.dramenex-workflow-runtime")
            .ToListAsync(ct);
        // With no active ui.surface or host.action grant left, every enabled invocation
        // entitlement for the contribution is disabled and consent is not processed.
        if (active.Length == 0)
        {
            foreach (var item in entitlements.Where(item => item.Enabled))
            {
                item.Enabled = false;
                item.UpdatedAt = now;
            }
            return;
        }
        // Otherwise expired entitlements are disabled and the rest are clamped to the limit. An
        // expiry that is already below the limit is never extended.
        foreach (var item in entitlements.Where(item => item.Enabled))
        {
            if (item.ExpiresAt is not null && item.ExpiresAt.Value <= now)
            {
                item.Enabled = false;
                item.UpdatedAt = now;
                continue;
            }
            if (entitlementExpiry is not null)
            {
                if (item.ExpiresAt is not null && item.ExpiresAt.Value <= entitlementExpiry.Value)
                {
                    continue;
                }
                item.ExpiresAt = entitlementExpiry.Value;
                item.UpdatedAt = now;
            }
        }
        // Callers without a consenting application stop here.
        if (consentApplicationId is null) return;
        if (newlyGranted is null)
        {
            throw new InvalidOperationException("invocation_consent_grant_required");
        }
        // Consent naming the workflow runtime is ignored, so this path never creates a runtime
        // entitlement.
        if (string.Equals(
            consentApplicationId,
            "app.dramenex-workflow-runtime",
            StringComparison.Ordinal))
        {
            return;
        }
        // Matches on application id among the loaded rows, enabled or not; more than one row for
        // the same application makes SingleOrDefault throw.
        var entitlement = entitlements.SingleOrDefault(item =>
            item.ApplicationId == consentApplicationId);
        if (entitlement is null)
        {
            entitlement = new CellAppEntitlement
            {
                Id = "aet_" + Guid.NewGuid().ToString("N"),
                AccountId = accountId,
                ApplicationId = consentApplicationId,
                PackageId = packageId,
                PackageDigest = packageDigest,
                ContributionId = contributionId,
                Capability = "contribution.invoke",
                CreatedAt = now,
            };
            context.AppEntitlements.Add(entitlement);
        }
        entitlement.Enabled = true;
        // The consenting application's entitlement follows the new grant's expiry, which can
        // differ from the limit applied to the other applications above.
        entitlement.ExpiresAt = newlyGranted.ExpiresAt;
        entitlement.UpdatedAt = now;
    }

    /// <summary>
    /// Upserts one service entitlement, for the extension host or a named application, keyed by
    /// account, application, package, digest, contribution and capability. Its expiry is taken from
    /// the grant write.
    /// </summary>
    private static async Task UpsertServiceEntitlementAsync(
        CellDbContext context,
        ExtensionCapabilityGrantWrite write,
        string capability,
        bool enabled,
        long now,
        CancellationToken ct,
        string application = "app.dramenex-extension-host")
    {
        var row = await context.AppEntitlements.SingleOrDefaultAsync(item =>
            item.AccountId == write.AccountId &&
            item.ApplicationId == application &&
            item.PackageId == write.PackageId &&
            item.PackageDigest == write.PackageDigest &&
            item.ContributionId == write.ContributionId &&
            item.Capability == capability,
            ct);
        if (row is null)
        {
            // inert service entitlements are never durably published as new rows
            if (!enabled) return;
            row = new CellAppEntitlement
            {
                Id = "aet_" + Guid.NewGuid().ToString("N"),
                AccountId = write.AccountId,
                ApplicationId = application,
                PackageId = write.PackageId,
                PackageDigest = write.PackageDigest,
                ContributionId = write.ContributionId,
                Capability = capability,
                CreatedAt = now,
            };
            context.AppEntitlements.Add(row);
        }
        // An existing row follows the flag either way, so configured false disables a
        // configuration entitlement that was enabled before.
        row.Enabled = enabled;
        row.ExpiresAt = write.ExpiresAt;
        row.UpdatedAt = now;
    }

    /// <summary>
    /// For each service.activate grant among the given rows, disables its configuration
    /// entitlements for any application and the extension host's contribution.invoke entitlement.
    /// Grants of other capabilities are ignored, and nothing is saved here.
    /// </summary>
    private static async Task DisableServiceEntitlementsAsync(
        CellDbContext context,
        IEnumerable<CellExtensionAccountGrant> grants,
        long now,
        CancellationToken ct)
    {
        foreach (var grant in grants.Where(item => item.Capability == "service.activate"))
        {
            var rows = await context.AppEntitlements.Where(item =>
                item.AccountId == grant.AccountId &&
                item.PackageId == grant.PackageId &&
                item.PackageDigest == grant.PackageDigest &&
                item.ContributionId == grant.ContributionId &&
                (item.Capability == "configuration" ||
                 (item.ApplicationId == "app.dramenex-extension-host" &&
                  item.Capability == "contribution.invoke"))
                 ).ToListAsync(ct);
            foreach (var row in rows)
            {
                row.Enabled = false;
                row.UpdatedAt = now;
            }
        }
    }

    /// <summary>
    /// Revokes enabled, event-less capability grants for one account and package, narrowing by
    /// digest, capability and contribution only when those are non-blank; a blank capability
    /// revokes every capability of the package. Entitlements are disabled or reconciled and saved,
    /// and then runtime state for each affected digest is torn down. Event subscriptions are not
    /// touched, no rematerialization follows, and the return value is the number of grant rows
    /// revoked.
    /// </summary>
    public async Task<int> RevokeCapabilityAsync(
        string accountId,
        string packageId,
        string? digest,
        string capability,
        string contributionId,
        string revokedBy,
        string? reason,
        CancellationToken cancellationToken = default)
    {
        // Only account, package and revoker are required; a blank digest, capability or
        // contribution widens the match instead of failing.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(packageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(revokedBy);
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var query = context.ExtensionAccountGrants
            .Where(row =>
                row.AccountId == accountId &&
                row.PackageId == packageId &&
                row.EventType == null &&
                row.Enabled);
        if (!string.IsNullOrWhiteSpace(digest)) query = query.Where(row => row.PackageDigest == digest);
        if (!string.IsNullOrWhiteSpace(capability)) query = query.Where(row => row.Capability == capability);
        if (!string.IsNullOrWhiteSpace(contributionId)) query = query.Where(row => row.ContributionId == contributionId);
        var rows = await query.ToListAsync(cancellationToken);
        // Unlike RevokeAsync, this overwrites RevokedAt and records the revoker; a blank reason is
        // stored as revoked.
        foreach (var row in rows)
        {
            row.Enabled = false;
            row.RevokedAt = now;
            row.RevokedBy = revokedBy;
            row.RevocationReason = string.IsNullOrWhiteSpace(reason) ? "revoked" : reason;
            row.UpdatedAt = now;
        }
        // The reconcilers query this same context before saving. EF returns the already tracked
        // instances, so they see these rows as disabled.
        await DisableServiceEntitlementsAsync(
            context,
            rows,
            now,
            cancellationToken);
        foreach (var grant in rows
            .Where(row => IsInvocationEntitlementCapability(row.Capability))
            .GroupBy(row => (row.AccountId, row.PackageId, row.PackageDigest, row.ContributionId)))
        {
            await ReconcileInvocationEntitlementsAsync(
                context,
                grant.Key.AccountId,
                grant.Key.PackageId,
                grant.Key.PackageDigest,
                grant.Key.ContributionId,
                now,
                cancellationToken);
        }
        await ReconcileWorkflowRuntimeToolEntitlementsAsync(
            context,
            rows,
            now,
            cancellationToken);
        await context.SaveChangesAsync(cancellationToken);

        // Distinct digests limit the teardown to one pass per package build. Secrets are revoked
        // for the account, package and digest, with the remaining filters left null.
        foreach (var materialized in rows.Select(row => row.PackageDigest).Distinct(StringComparer.Ordinal))
        {
            // the durable grant dies first, so a restart cannot resurrect it; the warm process is then cancelled too
            if (ExtensionSidecarRegistries.ForHome(_homeDir).TryGet(materialized, out var supervisor))
            {
                supervisor.CancelMatchingInvocations(accountId, packageId, materialized);
            }
            if (_broker is ExtensionCapabilityBroker broker)
            {
                broker.Secrets.RevokeMatching(
                    accountId,
                    packageId,
                    materialized,
                    null,
                    null,
                    null);
                broker.LocalHttpEndpoints.RevokeGrant(
                    accountId,
                    packageId,
                    materialized);
                broker.WorkspaceHandles.RevokeMatching(
                    accountId,
                    packageId,
                    materialized);
            }
        }

        return rows.Count;
    }

    /// <summary>
    /// Revokes every grant of an account and package, event subscriptions and capabilities alike,
    /// optionally narrowed by digest, event type, contribution or application. Unlike
    /// RevokeCapabilityAsync, it validates nothing and includes rows that are already disabled.
    /// Rows revoked before keep their first revocation time and reason.
    /// </summary>
    public async Task<int> RevokeAsync(string accountId, string packageId, string? digest = null, string? eventType = null, string? contributionId = null, CancellationToken cancellationToken = default, string? applicationId = null)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var query = context.ExtensionAccountGrants.Where(row => row.AccountId == accountId && row.PackageId == packageId);
        if (!string.IsNullOrWhiteSpace(digest)) query = query.Where(row => row.PackageDigest == digest);
        if (!string.IsNullOrWhiteSpace(eventType)) query = query.Where(row => row.EventType == eventType);
        if (!string.IsNullOrWhiteSpace(contributionId)) query = query.Where(row => row.ContributionId == contributionId);
        // The application filter only narrows event rows; capability rows have no event type and
        // stay matched whatever application is given.
        if (!string.IsNullOrWhiteSpace(applicationId)) query = query.Where(row => row.EventType == null || row.ApplicationId == applicationId);
        var rows = await query.ToListAsync(cancellationToken);
        // RevokedBy is left as it was; only the timestamp and reason are filled when still empty.
        foreach (var row in rows)
        {
            row.Enabled = false;
            row.RevokedAt = row.RevokedAt ?? now;
            row.RevocationReason = row.RevocationReason ?? "account_grant_revoked";
            row.UpdatedAt = now;
        }
        await DisableServiceEntitlementsAsync(
            context,
            rows,
            now,
            cancellationToken);
        foreach (var grant in rows
            .Where(row => IsInvocationEntitlementCapability(row.Capability))
            .GroupBy(row => (row.AccountId, row.PackageId, row.PackageDigest, row.ContributionId)))
        {
            await ReconcileInvocationEntitlementsAsync(
                context,
                grant.Key.AccountId,
                grant.Key.PackageId,
                grant.Key.PackageDigest,
                grant.Key.ContributionId,
                now,
                cancellationToken);
        }
        await ReconcileWorkflowRuntimeToolEntitlementsAsync(
            context,
            rows,
            now,
            cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        // Materialized subscriptions and sidecar admission are dropped using the caller's digest
        // argument, so a null digest affects every build of the package. The broker teardown below
        // uses the digests of the rows actually found.
        if (_materializer is not null)
        {
            await _materializer.DisableAccountAsync(accountId, packageId, digest, "account_grant_revoked", cancellationToken, applicationId);
        }
        _sidecars?.EvictPackageGrant(accountId, packageId, digest);
        foreach (var materialized in rows.Select(row => row.PackageDigest).Distinct(StringComparer.Ordinal))
        {
            if (ExtensionSidecarRegistries.ForHome(_homeDir).TryGet(materialized, out var supervisor))
            {
                supervisor.CancelMatchingInvocations(accountId, packageId, materialized);
            }
            if (_broker is ExtensionCapabilityBroker broker)
            {
                broker.Secrets.RevokeMatching(accountId, packageId, materialized, null, null, null);
                broker.LocalHttpEndpoints.RevokeGrant(accountId, packageId, materialized);
                broker.WorkspaceHandles.RevokeMatching(accountId, packageId, materialized);
            }
        }
        // Filesystem watches are evicted once with the caller's digest, even when no rows matched.
        if (_broker is ExtensionCapabilityBroker authorityBroker)
        {
            authorityBroker.EvictFilesystemWatches(accountId, packageId, digest);
        }
        // With a specific digest, the same broker-driven reload that GrantAsync uses runs again
        // for that build; without a digest no reload happens.
        if (!string.IsNullOrWhiteSpace(digest))
        {
            Rematerialize(packageId, digest);
        }

        return rows.Count;
    }

    /// <summary>
    /// Revokes every grant row the account has, of any package, digest, kind or state, keeping
    /// earlier revocation times and reasons, and tears down its runtime state account-wide. Returns
    /// the number of rows matched.
    /// </summary>
    public async Task<int> RevokeAccountAsync(string accountId, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var rows = await context.ExtensionAccountGrants.Where(row => row.AccountId == accountId).ToListAsync(cancellationToken);
        foreach (var row in rows)
        {
            row.Enabled = false;
            row.RevokedAt = row.RevokedAt ?? now;
            row.RevocationReason = row.RevocationReason ?? "account_session_revoked";
            row.UpdatedAt = now;
        }
        await DisableServiceEntitlementsAsync(
            context,
            rows,
            now,
            cancellationToken);
        foreach (var grant in rows
            .Where(row => IsInvocationEntitlementCapability(row.Capability))
            .GroupBy(row => (row.AccountId, row.PackageId, row.PackageDigest, row.ContributionId)))
        {
            await ReconcileInvocationEntitlementsAsync(
                context,
                grant.Key.AccountId,
                grant.Key.PackageId,
                grant.Key.PackageDigest,
                grant.Key.ContributionId,
                now,
                cancellationToken);
        }
        await ReconcileWorkflowRuntimeToolEntitlementsAsync(
            context,
            rows,
            now,
            cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        if (_materializer is not null)
        {
            // Null package and digest disable the account's materialized subscriptions across all
            // packages.
            await _materializer.DisableAccountAsync(accountId, null, null, "account_session_revoked", cancellationToken);
        }
        _sidecars?.EvictAccount(accountId);
        // Invocations and local HTTP endpoints are cancelled per package build, while secrets,
        // workspace handles and filesystem watches below are revoked once for the whole account.
        foreach (var package in rows.GroupBy(row => new { row.PackageId, row.PackageDigest }))
        {
            if (ExtensionSidecarRegistries.ForHome(_homeDir).TryGet(package.Key.PackageDigest, out var supervisor))
            {
                supervisor.CancelMatchingInvocations(accountId, package.Key.PackageId, package.Key.PackageDigest);
            }
            if (_broker is ExtensionCapabilityBroker broker)
            {
                broker.LocalHttpEndpoints.RevokeGrant(accountId, package.Key.PackageId, package.Key.PackageDigest);
            }
        }
        if (_broker is ExtensionCapabilityBroker accountBroker)
        {
            accountBroker.Secrets.RevokeMatching(accountId, null, null, null, null, null);
            accountBroker.WorkspaceHandles.RevokeMatching(accountId, null, null);
        }
        if (_broker is ExtensionCapabilityBroker authorityBroker)
        {
            authorityBroker.EvictFilesystemWatches(accountId);
        }

        return rows.Count;
    }

    /// <summary>
    /// Returns an untracked snapshot of grant rows, filtered by account and package when those are
    /// non-blank. No order is applied, and changes to the returned entities are never saved.
    /// </summary>
    public async Task<IReadOnlyList<CellExtensionAccountGrant>> ListAsync(
        string? accountId = null,
        string? packageId = null,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var query = context.ExtensionAccountGrants.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(accountId)) query = query.Where(row => row.AccountId == accountId);
        if (!string.IsNullOrWhiteSpace(packageId)) query = query.Where(row => row.PackageId == packageId);
        return await query.ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Disables every enabled grant whose expiry is at or before the supplied now and reconciles
    /// entitlements against that same now; for example, now 1000 catches ExpiresAt 1000 but not
    /// 1001. Expired rows are disabled without a revocation time or reason, and the return value is
    /// the count of rows disabled.
    /// </summary>
    public async Task<int> SweepExpiredAsync(long now, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await context.ExtensionAccountGrants
            .Where(row => row.Enabled && row.ExpiresAt != null && row.ExpiresAt <= now)
            .ToListAsync(cancellationToken);
        foreach (var row in rows)
        {
            row.Enabled = false;
            row.UpdatedAt = now;
        }
        await DisableServiceEntitlementsAsync(
            context,
            rows,
            now,
            cancellationToken);
        foreach (var grant in rows
            .Where(row => IsInvocationEntitlementCapability(row.Capability))
            .GroupBy(row => (row.AccountId, row.PackageId, row.PackageDigest, row.ContributionId)))
        {
            await ReconcileInvocationEntitlementsAsync(
                context,
                grant.Key.AccountId,
                grant.Key.PackageId,
                grant.Key.PackageDigest,
                grant.Key.ContributionId,
                now,
                cancellationToken);
        }
        await ReconcileWorkflowRuntimeToolEntitlementsAsync(
            context,
            rows,
            now,
            cancellationToken);
        // Nothing is saved when nothing expired, and the teardown loops below then have no groups.
        if (rows.Count > 0)
        {
            await context.SaveChangesAsync(cancellationToken);
        }
        // The count is taken before rows is narrowed to event subscriptions below.
        var count = rows.Count;
        foreach (var row in rows.GroupBy(item => (item.AccountId, item.PackageId, item.PackageDigest)))
        {
            if (ExtensionSidecarRegistries.ForHome(_homeDir).TryGet(row.Key.PackageDigest, out var supervisor))
            {
                supervisor.CancelMatchingInvocations(row.Key.AccountId, row.Key.PackageId, row.Key.PackageDigest);
            }
            if (_broker is ExtensionCapabilityBroker broker)
            {
                broker.Secrets.RevokeMatching(row.Key.AccountId, row.Key.PackageId, row.Key.PackageDigest, null, null, null);
                broker.LocalHttpEndpoints.RevokeGrant(
                    row.Key.AccountId,
                    row.Key.PackageId,
                    row.Key.PackageDigest);
                broker.WorkspaceHandles.RevokeMatching(row.Key.AccountId, row.Key.PackageId, row.Key.PackageDigest);
            }
        }
        // Only expired event subscriptions reach the materializer, sidecar eviction and
        // filesystem-watch eviction. Expired capability grants stop at the invocation and broker
        // teardown above.
        rows = rows.Where(row => row.EventType is not null).ToList();
        if (_materializer is not null)
        {
            // arrival at the limit is eligibility's own natural edge: expired subscriptions stop producing op candidates
            foreach (var row in rows.GroupBy(item => (item.AccountId, item.PackageId, item.PackageDigest)))
            {
                await _materializer.DisableAccountAsync(row.Key.AccountId, row.Key.PackageId, row.Key.PackageDigest, "account_grant_expired", cancellationToken);
            }
        }
        if (_sidecars is not null)
        {
            foreach (var row in rows.GroupBy(item => (item.AccountId, item.PackageId, item.PackageDigest)))
            {
                _sidecars.EvictPackageGrant(row.Key.AccountId, row.Key.PackageId, row.Key.PackageDigest);
            }
        }
        if (_broker is ExtensionCapabilityBroker authorityBroker)
        {
            foreach (var row in rows.GroupBy(item => (item.AccountId, item.PackageId, item.PackageDigest)))
            {
                authorityBroker.EvictFilesystemWatches(
                    row.Key.AccountId,
                    row.Key.PackageId,
                    row.Key.PackageDigest);
            }
        }

        return count;
    }

    /// <summary>
    /// Only readmits the account to the sidecar manager. It changes no grant rows, so grants
    /// revoked by RevokeAccountAsync stay revoked.
    /// </summary>
    public void EnableAccount(string accountId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        _sidecars?.AdmitAccount(accountId);
    }

    /// <summary>
    /// Synchronous check for an event-subscription grant that is enabled and not expired at now;
    /// revocation shows up through Enabled, which every revoke path clears. A blank contribution
    /// matches any contribution.
    /// </summary>
    public bool HasActiveGrant(string accountId, string packageId, string digest, string eventType, long now, string? contributionId = null)
    {
        using var context = _contextFactory.CreateDbContext();
        var query = context.ExtensionAccountGrants.AsNoTracking().Where(row =>
            row.AccountId == accountId &&
            row.PackageId == packageId &&
            row.PackageDigest == digest &&
            row.EventType == eventType &&
            row.Enabled &&
            (row.ExpiresAt == null || row.ExpiresAt > now));
        if (!string.IsNullOrWhiteSpace(contributionId)) query = query.Where(row => row.ContributionId == contributionId);
        return query.Any();
    }

    /// <summary>
    /// Confines an events.subscribe write to what the package's authoritative signed subscription
    /// list allows, filling blank fields from the signed entry and throwing when the write asks for
    /// more. The result keeps the write's capability and event type but may carry a different
    /// contribution id.
    /// </summary>
    private ExtensionAccountGrantWrite NarrowToSignedSubscription(ExtensionAccountGrantWrite write, string contribution)
    {
        // without an authoritative signed subscription list the write is left as it is
        if (_broker is null || !string.Equals(write.Capability, "events.subscribe", StringComparison.Ordinal)
            || !_broker.TryGetAuthoritative(write.PackageId, write.PackageDigest, out var subject)
            || subject?.Subscriptions is not { Count: > 0 })
        {
            return write;
        }
        // The first signed entry with the same event type and an agreeing contribution wins; if
        // there is none, the call throws undeclared_subscription.
        var match = subject.Subscriptions.FirstOrDefault(item =>
            string.Equals(item.EventType, write.EventType, StringComparison.Ordinal) && ContributionAgrees(contribution, write.EventType, item.ContributionId));
        if (match is null)
        {
            throw new InvalidOperationException("undeclared_subscription");
        }
        // Requested schema versions are normalized and must be a subset of the signed ones; when
        // none are requested, the signed set is used.
        var versions = write.SchemaVersions is { Count: > 0 }
            ? SchemaVersionSet.Normalize(write.SchemaVersions)
            : SchemaVersionSet.Normalize(match.SchemaVersions);
        if (!SchemaVersionSet.IsSubset(versions, match.SchemaVersions))
        {
            throw new InvalidOperationException("subscription_widened");
        }
        // A publisher package counts as widening only when both sides name one and they differ. A
        // blank on either side passes, and a blank request inherits the signed publisher below.
        if (!string.IsNullOrWhiteSpace(match.PublisherPackageId) && !string.IsNullOrWhiteSpace(write.PublisherPackageId)
            && !string.Equals(write.PublisherPackageId, match.PublisherPackageId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("subscription_widened");
        }
        // Every requested publisher kind must appear in the signed list, compared ordinally; if
        // the signed list is empty, any requested kinds pass.
        if (match.PublisherKinds is { Count: > 0 } && write.PublisherKinds is { Count: > 0 }
            && write.PublisherKinds.Any(kind => !match.PublisherKinds.Contains(kind, StringComparer.Ordinal)))
        {
            throw new InvalidOperationException("subscription_widened");
        }
        // A contribution that is blank or equal to the event-type default is replaced by the
        // signed contribution id; for example, event file.saved with signed contribution onSave
        // becomes onSave. An explicit contribution is kept, since it already agreed with the
        // match.
        var alias = string.IsNullOrWhiteSpace(contribution) || string.Equals(contribution, write.EventType, StringComparison.Ordinal)
            ? string.IsNullOrWhiteSpace(match.ContributionId) ? write.EventType : match.ContributionId
            : contribution;
        return write with
        {
            ContributionId = alias,
            SchemaVersions = versions,
            PublisherPackageId = string.IsNullOrWhiteSpace(write.PublisherPackageId) ? match.PublisherPackageId : write.PublisherPackageId,
            PublisherKinds = write.PublisherKinds is { Count: > 0 } ? write.PublisherKinds : match.PublisherKinds,
            ComponentId = string.IsNullOrWhiteSpace(write.ComponentId) ? match.ComponentId : write.ComponentId,
            ExportIdentity = string.IsNullOrWhiteSpace(write.ExportIdentity) ? match.ExportIdentity : write.ExportIdentity,
        };
    }

    /// <summary>
    /// Decides whether a requested contribution can use a signed subscription. A signed entry
    /// without its own contribution, or with one equal to the event type, accepts anything. A
    /// request without a contribution, or with one equal to the event type, accepts any signed
    /// contribution. Otherwise both must match exactly.
    /// </summary>
    private static bool ContributionAgrees(string writeContribution, string eventType, string? signedContribution)
    {
        if (string.IsNullOrWhiteSpace(signedContribution) || string.Equals(signedContribution, eventType, StringComparison.Ordinal))
        {
            return true;
        }
        if (string.IsNullOrWhiteSpace(writeContribution) || string.Equals(writeContribution, eventType, StringComparison.Ordinal))
        {
            return true;
        }
        return string.Equals(writeContribution, signedContribution, StringComparison.Ordinal);
    }

    /// <summary>
    /// Reloads a package build into the warm process from the broker's authoritative state. When
    /// the broker reports the build as authoritative but returns no subject, the on-disk install
    /// state is activated on the broker instead; without either, nothing happens.
    /// </summary>
    private void Rematerialize(string packageId, string digest)
    {
        // only the broker's active-AND-authoritative state may load — a feed-reachable but unadmitted publisher stays precluded
        if (_broker is null || _materializer is null || !_broker.IsAuthoritative(packageId, digest))
        {
            return;
        }
        if (!_broker.TryGetAuthoritative(packageId, digest, out var subject) || subject is null)
        {
            var state = TryReadState(packageId, digest);
            if (state is null) return;
            ModulePackageLifecycle.ActivateOnBroker(_broker, state);
            return;
        }
        _materializer.OnActivated(subject);
    }

    /// <summary>
    /// Searches every module-install-state.json under the home modules directory for the package
    /// whose installed and active digests both equal the given digest. Module ids are compared
    /// ignoring case and digests exactly. Unreadable or malformed files are skipped, and the first
    /// match in enumeration order is returned, or null when the directory or a match is missing.
    /// </summary>
    private ModuleInstallState? TryReadState(string packageId, string digest)
    {
        var modules = Path.Combine(_homeDir, "modules");
        if (!Directory.Exists(modules)) return null;
        foreach (var statePath in Directory.EnumerateFiles(modules, "module-install-state.json", SearchOption.AllDirectories))
        {
            try
            {
                var state = JsonSerializer.Deserialize<ModuleInstallState>(File.ReadAllText(statePath));
                if (state is not null &&
                    string.Equals(state.ModuleId, packageId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(state.PackageDigest, digest, StringComparison.Ordinal) &&
                    string.Equals(state.ActiveDigest, digest, StringComparison.Ordinal))
                {
                    return state;
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
            }
        }
        return null;
    }
}
