/*
 * Checks and records per-account capability grants for installed extension packages, and returns
 * refusal codes as outcome values instead of throwing. GrantAsync tests a request against the
 * package the directory resolves as active: digest, contribution, declared and accepted
 * capability, and scope narrowing. Only then does it write through the store. RevokeAsync and
 * ListAsync pass straight through to the same store, keyed by the actor's account. Each successful
 * grant or revoke is appended as a domain event when an event store was supplied.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db.Entities;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

/// <summary>
/// Read-side copy of a stored grant row, with the row's scope JSON parsed back into an object.
/// </summary>
internal sealed record CapabilityGrantView(
    string Id,
    string PackageId,
    string PackageDigest,
    string ContributionId,
    string Capability,
    JsonObject? Scope,
    bool Enabled,
    bool Temporary,
    long? ExpiresAt,
    long? GrantedAt,
    string? GrantedBy,
    long? RevokedAt,
    string? RevokedBy,
    string? RevocationReason);

/// <summary>
/// Ok is true only for "granted" or "revoked"; refusals carry a short code, an optional message and
/// no grant.
/// </summary>
internal sealed record CapabilityGrantOutcome(
    bool Ok,
    string Code,
    CapabilityGrantView? Grant = null,
    string? Message = null)
{
    public static CapabilityGrantOutcome Refused(string code, string? message = null) => new(false, code, null, message);
}

internal sealed class ExtensionCapabilityGrantService(
    IInstalledPackageDirectory packages,
    IExtensionAccountGrantStore store,
    DomainEventStore? events = null,
    TimeProvider? clock = null)
{
    /// <summary>
    /// Makes a capability the active package declares, and the install accepted, effective for one
    /// of its contributions. The requested scope may only narrow the declared one.
    /// </summary>
    public async Task<CapabilityGrantOutcome> GrantAsync(AuthorizedAccountContext actor, CapabilityGrantRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // All four identifying fields are required, and whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(request.PackageId) || string.IsNullOrWhiteSpace(request.PackageDigest) ||
            string.IsNullOrWhiteSpace(request.ContributionId) || string.IsNullOrWhiteSpace(request.Capability))
            return CapabilityGrantOutcome.Refused("grant_incomplete");
        var resolution = packages.Resolve(request.PackageId);
        if (resolution.Package is not { } package)
            return CapabilityGrantOutcome.Refused(resolution.Code ?? "package_not_active", resolution.Message);
        // Ordinal comparison, so the digest must match the active install exactly; a request
        // naming any other digest is refused.
        if (!string.Equals(package.PackageDigest, request.PackageDigest, StringComparison.Ordinal))
            return CapabilityGrantOutcome.Refused("digest_not_active");
        if (!package.ContributionIds.Contains(request.ContributionId))
            return CapabilityGrantOutcome.Refused("contribution_not_declared");
        // The capability is matched case-insensitively, but declared.Id is used from here on. A
        // request for "Net.Fetch" against a declared "net.fetch" is therefore checked and stored
        // as "net.fetch".
        var declared = package.Permissions.FirstOrDefault(permission =>
            string.Equals(permission.Id, request.Capability, StringComparison.OrdinalIgnoreCase));
        if (declared is null) return CapabilityGrantOutcome.Refused("capability_not_declared");
        if (!package.AcceptedCapabilities.Contains(declared.Id))
            return CapabilityGrantOutcome.Refused("capability_not_accepted");
        // A missing scope becomes an empty object, which Narrows always accepts because it has no
        // keys to check.
        var scope = request.Scope ?? new JsonObject();
        if (!Narrows(scope, declared.Scope)) return CapabilityGrantOutcome.Refused("scope_widened");
        // The scope is deep-cloned so the write holds its own nodes rather than the request's. The
        // tool-consent application id is filled in only when the actor passes the
        // workflow-designer check.
        var row = await store.GrantCapabilityAsync(new ExtensionCapabilityGrantWrite(
            actor.AccountId, package.PackageId, package.PackageDigest, request.ContributionId, declared.Id,
            (JsonObject)scope.DeepClone(), actor.PrincipalId, request.Temporary, request.ExpiresAt,
            InvocationApplicationId: actor.ApplicationId,
            ToolConsentApplicationId: IsAuthenticatedWorkflowDesigner(actor) ? actor.ApplicationId : null), cancellationToken).ConfigureAwait(false);
        var view = ToView(row);
        await AuditAsync(actor.AccountId, "extension.capability.granted", view, cancellationToken).ConfigureAwait(false);
        return new(true, "granted", view);
    }

    /// <summary>
    /// Every requested key must be declared; a requested list must be a subset of the declared
    /// list, and any other value must equal the declared one.
    /// </summary>
    static bool Narrows(JsonObject requested, JsonObject declared) =>
        requested.All(pair => declared.TryGetPropertyValue(pair.Key, out var allowed) && (pair.Value, allowed) switch
        {
            (JsonArray wanted, JsonArray permitted) => wanted.All(item => permitted.Any(candidate => JsonNode.DeepEquals(item, candidate))),
            (JsonObject wanted, JsonObject permitted) => Narrows(wanted, permitted),
            _ => JsonNode.DeepEquals(pair.Value, allowed)
        });

    public async Task<CapabilityGrantOutcome> RevokeAsync(AuthorizedAccountContext actor, string packageId, string? packageDigest, string capability, string? contributionId, string? reason, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        if (string.IsNullOrWhiteSpace(packageId)) return CapabilityGrantOutcome.Refused("grant_incomplete");
        // A blank or null reason is replaced by "revoked_by_account"; the store returns how many
        // rows it revoked.
        var revoked = await store.RevokeCapabilityAsync(actor.AccountId, packageId, packageDigest, capability, contributionId, actor.PrincipalId, string.IsNullOrWhiteSpace(reason) ? "revoked_by_account" : reason, cancellationToken).ConfigureAwait(false);
        // A count of zero means no stored grant matched the arguments.
        if (revoked == 0) return CapabilityGrantOutcome.Refused("grant_not_found");
        // The audit payload is an anonymous object, so AuditAsync gives the event the subject id
        // "package" rather than a grant id.
        await AuditAsync(actor.AccountId, "extension.capability.revoked", new { packageId, packageDigest, capability, contributionId, revoked }, cancellationToken).ConfigureAwait(false);
        return new(true, "revoked");
    }

    public async Task<IReadOnlyList<CapabilityGrantView>> ListAsync(AuthorizedAccountContext actor, string? packageId = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        var rows = await store.ListAsync(actor.AccountId, packageId, cancellationToken).ConfigureAwait(false);
        // Only rows whose EventType is null are returned as grants; all other rows are dropped.
        return rows.Where(row => row.EventType is null).Select(ToView).ToArray();
    }

    /// <summary>
    /// All six conditions must hold: the exact application id, a client actor, a non-blank device
    /// id, the expected profile and audience, and the "workflows.manage" permission.
    /// </summary>
    static bool IsAuthenticatedWorkflowDesigner(AuthorizedAccountContext actor) => string.Equals(actor.ApplicationId, "app.dramenex-workflow-designer", StringComparison.Ordinal) &&
        actor.IsClient &&
        !string.IsNullOrWhiteSpace(actor.ClientDeviceId) &&
        string.Equals(actor.ApplicationProfile, "workflow-designer", StringComparison.Ordinal) &&
        string.Equals(actor.ApplicationAudience, "public-client", StringComparison.Ordinal) &&
        actor.Allows("workflows.manage");

    /// <summary>
    /// A blank ScopeJson gives a null Scope. JSON that parses to something other than an object
    /// also gives null, because of the "as" cast.
    /// </summary>
    static CapabilityGrantView ToView(CellExtensionAccountGrant row) => new(row.Id, row.PackageId, row.PackageDigest, row.ContributionId, row.Capability, string.IsNullOrWhiteSpace(row.ScopeJson) ? null : JsonNode.Parse(row.ScopeJson) as JsonObject, row.Enabled, row.Temporary, row.ExpiresAt, row.GrantedAt, row.GrantedBy, row.RevokedAt, row.RevokedBy, row.RevocationReason);
    async Task AuditAsync(string accountId, string type, object data, CancellationToken cancellationToken)
    {
        // Without an event store auditing is skipped, and the grant or revoke still reports
        // success.
        if (events is null) return;
        // The subject id is the grant's Id when the payload is a view, and "package" otherwise.
        await events.AppendAsync(new DomainEventWrite(accountId, type, new DomainEventSubject("extension-capability-grant", (data as CapabilityGrantView)?.Id ?? "package"), "extension-capability-grant", data), cancellationToken).ConfigureAwait(false);
    }
}
