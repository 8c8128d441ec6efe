using Dramenex.Auth;
using Dramenex.Cell.Db.Entities;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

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
    public async Task<CapabilityGrantOutcome> RevokeAsync(AuthorizedAccountContext actor, string packageId, string? packageDigest, string capability, string? contributionId, string? reason, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Only packageId is checked here. A blank reason becomes "revoked_by_account".
        if (string.IsNullOrWhiteSpace(packageId)) return CapabilityGrantOutcome.Refused("grant_incomplete");
        var revoked = await store.RevokeCapabilityAsync(actor.AccountId, packageId, packageDigest, capability, contributionId, actor.PrincipalId, string.IsNullOrWhiteSpace(reason) ? "revoked_by_account" : reason, cancellationToken).ConfigureAwait(false);
        // A zero count returns early, so no audit event is written when nothing matched.
        if (revoked == 0) return CapabilityGrantOutcome.Refused("grant_not_found");
        await AuditAsync(actor.AccountId, "extension.capability.revoked", new { packageId, packageDigest, capability, contributionId, revoked }, cancellationToken).ConfigureAwait(false);
        return new(true, "revoked");
    }

    public async Task<IReadOnlyList<CapabilityGrantView>> ListAsync(AuthorizedAccountContext actor, string? packageId = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        var rows = await store.ListAsync(actor.AccountId, packageId, cancellationToken).ConfigureAwait(false);
        // Rows that carry an EventType are dropped, so only rows without one are returned as
        // grants.
        return rows.Where(row => row.EventType is null).Select(ToView).ToArray();
    }

    static bool IsAuthenticatedWorkflowDesigner(AuthorizedAccountContext actor) => string.Equals(actor.ApplicationId, "app.dramenex-workflow-designer", StringComparison.Ordinal) &&
        actor.IsClient &&
        !string.IsNullOrWhiteSpace(actor.ClientDeviceId) &&
        string.Equals(actor.ApplicationProfile, "workflow-designer", StringComparison.Ordinal) &&
        string.Equals(actor.ApplicationAudience, "public-client", StringComparison.Ordinal) &&
        actor.Allows("workflows.manage");

    /// <summary>
    /// Blank ScopeJson gives a null Scope, and JSON that parses to anything but an object also
    /// becomes null. Malformed JSON throws, which fails the whole list.
    /// </summary>
    static CapabilityGrantView ToView(CellExtensionAccountGrant row) => new(row.Id, row.PackageId, row.PackageDigest, row.ContributionId, row.Capability, string.IsNullOrWhiteSpace(row.ScopeJson) ? null : JsonNode.Parse(row.ScopeJson) as JsonObject, row.Enabled, row.Temporary, row.ExpiresAt, row.GrantedAt, row.GrantedBy, row.RevokedAt, row.RevokedBy, row.RevocationReason);
    async Task AuditAsync(string accountId, string type, object data, CancellationToken cancellationToken)
    {
        // Without an event store, a revocation still succeeds but leaves no audit record.
        if (events is null) return;
        // The subject id is the grant's Id only when data is a CapabilityGrantView. Any other
        // payload, such as the revocation's anonymous object, is filed under "package".
        await events.AppendAsync(new DomainEventWrite(accountId, type, new DomainEventSubject("extension-capability-grant", (data as CapabilityGrantView)?.Id ?? "package"), "extension-capability-grant", data), cancellationToken).ConfigureAwait(false);
    }
}
