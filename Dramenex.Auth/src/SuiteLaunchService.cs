/*
 * Decides whether an application launch intent is allowed, records allowed launches as short-lived
 * tickets in the cell database, and lets those tickets be redeemed by the caller or claimed by the
 * target application. DecideAsync rejects intents that carry authority fields, then checks install
 * state, the deep-link allowlist, policy entitlements and resource bindings before reserving slots
 * and calling IssueTicketAsync. Tickets for designer and manager routes are bound to a verified
 * launch target's identity digest, so only ClaimTargetAsync can consume them; RedeemAsync handles
 * the rest. Both consumers recheck the ticket against the current installation and mark it
 * redeemed with a conditional update, so concurrent consumers compete for the same row.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

/// <summary>
/// Without a launch resolver, designer and manager routes are denied and a target claim that finds
/// a pending ticket throws.
/// </summary>
public sealed class SuiteLaunchService
{
    /// <summary>
    /// A ticket expires 120000 ms after it is created: ExpiresAt = CreatedAt + 120000.
    /// </summary>
    public static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(2);
    private readonly IInstalledApplicationLaunchResolver? _launchResolver;
    public SuiteLaunchService(IInstalledApplicationLaunchResolver? launchResolver = null)
    {
        _launchResolver = launchResolver;
    }
    /// <summary>
    /// Builds a caller context only when accountId is given, from accountId, the intent's
    /// applicationId (empty string if absent), the literal "host" and hostInstanceId. With no
    /// accountId the caller is null, so no ticket is issued and designer or manager routes are
    /// denied.
    /// </summary>
    public Task<JsonObject> Decide(JsonObject intent, IInstalledApplicationRegistry registry, string hostInstanceId, SuiteSlotRegistry slots, string homeDirectory, string? accountId = null, IAppEntitlementStore? entitlements = null, SuiteResourceReferenceService? resources = null, IProviderApplicationGrantStore? providerGrants = null)
        => DecideAsync(intent, registry, hostInstanceId, slots, homeDirectory,
            accountId is null ? null : new SuiteCallerContext(accountId, intent["applicationId"]?.GetValue<string>() ?? "", "host", hostInstanceId), entitlements, resources, providerGrants);
    public async Task<JsonObject> DecideAsync(JsonObject intent, IInstalledApplicationRegistry registry, string hostInstanceId, SuiteSlotRegistry slots, string homeDirectory, SuiteCallerContext? caller = null, IAppEntitlementStore? entitlements = null, SuiteResourceReferenceService? resources = null, IProviderApplicationGrantStore? providerGrants = null, CancellationToken cancellationToken = default)
    {
        // Any of these keys rejects the intent before any lookup, even when its value is JSON
        // null, because ContainsKey only tests for the key.
        if (intent.ContainsKey("authorized") || intent.ContainsKey("authorizationTicket") || intent.ContainsKey("grantedEntitlements") || intent.ContainsKey("entitlements") || intent.ContainsKey("resolvedApplications") || intent.ContainsKey("callingApplicationId") || intent.ContainsKey("hostContributions")) return Result(intent, false, "client_claimed_authority");
        var targetApplicationId = intent["applicationId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(targetApplicationId)) return Result(intent, false, "missing_application");
        var installed = await registry.GetAsync(hostInstanceId, targetApplicationId, cancellationToken).ConfigureAwait(false);
        // Only the exact lifecycle value "installed" counts; any other state and a missing record
        // get the same code.
        if (installed is null || installed.Lifecycle != "installed") return Result(intent, false, "application_not_installed");
        var deepLink = intent["deepLink"]?.GetValue<string>();
        // An absent deep link skips this check. A deep link that is present must pass the
        // allowlist.
        if (deepLink is not null && !SuiteDeepLink.IsAllowlisted(deepLink)) return Result(intent, false, "invalid_deep_link");
        // From here on, the policy's Route is what gets stored and returned, not the raw route
        // from the intent.
        var policy = SuiteLaunchPolicies.Resolve(intent["route"]?.GetValue<string>(), deepLink);
        var accountId = caller?.AccountId;
        if (policy.RequiredEntitlements.Count > 0)
        {
            // All three are required: an account, an entitlement store, and an active grant for
            // every capability the policy requires.
            if (string.IsNullOrWhiteSpace(accountId) || entitlements is null || !await HasEntitlementsAsync(entitlements, accountId, targetApplicationId, policy.RequiredEntitlements, cancellationToken).ConfigureAwait(false))
            {
                return Result(intent, false, "entitlement_not_granted");
            }
        }
        // Gives an empty list when the intent has no resourceBindings object, and null when any
        // entry is malformed.
        var bindings = ReadResourceBindings(intent);
        if (policy.RequiredResourceKinds.Count > 0)
        {
            // Each required kind must appear among the bindings. For example, required ["file"]
            // with bindings [("folder","x")] is denied. Null bindings, a missing account or no
            // resource service also deny.
            if (bindings is null || policy.RequiredResourceKinds.Any(kind => bindings.All(item => item.Kind != kind)) || string.IsNullOrWhiteSpace(accountId) || resources is null)
            {
                return Result(intent, false, "resource_grant_denied");
            }
            // Every binding is resolved, including extra kinds the policy does not require. One
            // failure denies the whole intent.
            if (!await HasResourceGrantsAsync(resources, homeDirectory, accountId, targetApplicationId, bindings, registry, hostInstanceId, providerGrants, cancellationToken).ConfigureAwait(false))
            {
                return Result(intent, false, "resource_grant_denied");
            }
        }
        var route = policy.Route;
        // These routes need a verified launch target, and their ticket is bound to that target's
        // identity.
        if (route is "workflow.designer.open" or "manager.open")
        {
            // A caller context is needed to issue the ticket, and a resolver is needed to verify
            // the target.
            if (caller is null || _launchResolver is null) return Result(intent, false, "application_launch_target_unavailable");
            var target = await _launchResolver.ResolveAsync(hostInstanceId, targetApplicationId, cancellationToken).ConfigureAwait(false);
            // The resolver's answer must match the installed record field by field, including the
            // lifecycle generation, or the launch is refused.
            if (target is null || !MatchesInstalledApplication(target, installed)) return Result(intent, false, "application_launch_target_unavailable");
            // The target's slot and the shell slot are obtained before the ticket is written. The
            // shell call's result is not used.
            var targetSlot = await slots.ForApplicationAsync(homeDirectory, targetApplicationId, cancellationToken).ConfigureAwait(false);
            await slots.ShellAsync(homeDirectory, cancellationToken).ConfigureAwait(false);
            // Passing the launch target supersedes older pending target-bound tickets and
            // snapshots the target fields into the new row.
            var targetTicket = await IssueTicketAsync(homeDirectory, caller, targetApplicationId, policy, bindings ?? [], installed, target, cancellationToken).ConfigureAwait(false);
            var targetResult = Result(intent, true, "allow", targetSlot.SlotId);
            targetResult["ticketId"] = targetTicket;
            targetResult["callerApplicationId"] = caller.ApplicationId;
            targetResult["targetApplicationId"] = targetApplicationId;
            targetResult["route"] = policy.Route;
            // UpdatedAt is the lifecycle generation. RedeemAsync compares it with the
            // installation's UpdatedAt at redeem time.
            targetResult["lifecycleGeneration"] = installed.UpdatedAt;
            targetResult["launchTarget"] = new JsonObject { ["applicationId"] = target.ApplicationId, ["entryPointId"] = target.LaunchEntryPointId, ["handoffProtocol"] = target.HandoffProtocol, ["identityDigest"] = target.IdentityDigest };
            return targetResult;
        }
        // All other routes: a ticket is issued only when a caller context exists, and it carries
        // no target fields.
        var slot = await slots.ForApplicationAsync(homeDirectory, targetApplicationId, cancellationToken).ConfigureAwait(false);
        await slots.ShellAsync(homeDirectory, cancellationToken).ConfigureAwait(false);
        var ticket = caller is null ? null : await IssueTicketAsync(homeDirectory, caller, targetApplicationId, policy, bindings ?? [], installed, null, cancellationToken).ConfigureAwait(false);
        var result = Result(intent, true, "allow", slot.SlotId);
        if (ticket is not null) result["ticketId"] = ticket;
        // This is JSON null when there is no caller context.
        result["callerApplicationId"] = caller?.ApplicationId;
        result["targetApplicationId"] = targetApplicationId;
        result["route"] = policy.Route;
        result["lifecycleGeneration"] = installed.UpdatedAt;
        return result;
    }
    /// <summary>
    /// Redeems a ticket that is not target-bound, for the same account, calling application and
    /// host that it was issued to.
    /// </summary>
    public async Task<JsonObject> RedeemAsync(string homeDirectory, string ticketId, IInstalledApplicationRegistry registry, string hostInstanceId, SuiteCallerContext caller, CancellationToken cancellationToken = default)
    {
        var options = CellDatabaseOptions.Resolve(homeDirectory);
        await using var db = new CellDbContext(CellDbContextFactory.CreateOptions(options));
        var ticket = await db.SuiteLaunchTickets.SingleOrDefaultAsync(row => row.Id == ticketId, cancellationToken).ConfigureAwait(false) ?? throw new AccountAuthorizationException("ticket_not_found", "Launch ticket was not found.");
        // Account, caller application and host are compared ordinally. Any mismatch throws
        // ticket_mismatch.
        if (!string.Equals(ticket.AccountId, caller.AccountId, StringComparison.Ordinal) || !string.Equals(ticket.CallerApplicationId, caller.ApplicationId, StringComparison.Ordinal) || !string.Equals(ticket.HostInstanceId, hostInstanceId, StringComparison.Ordinal)) throw new AccountAuthorizationException("ticket_mismatch", "Launch ticket does not match the caller.");
        // Target-bound tickets can only be consumed through ClaimTargetAsync.
        if (ticket.TargetIdentityDigest is not null) throw new AccountAuthorizationException("target_ticket_requires_target_claim", "Target-bound launch tickets must be claimed by the authenticated target application.");
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Only ExpiresAt strictly less than now counts as expired here, so a ticket expiring
        // exactly now still redeems. ClaimTargetAsync treats ExpiresAt <= now as expired.
        if (ticket.ExpiresAt < now) throw new AccountAuthorizationException("ticket_expired", "Launch ticket has expired.");
        var installed = await registry.GetAsync(hostInstanceId, ticket.TargetApplicationId, cancellationToken).ConfigureAwait(false);
        if (installed is null || installed.Lifecycle != "installed") throw new AccountAuthorizationException("application_not_installed", "Target application is not installed.");
        // Any change to the installation's UpdatedAt after the ticket was issued makes the ticket
        // unusable.
        if (installed.UpdatedAt != ticket.LifecycleGeneration) throw new AccountAuthorizationException("lifecycle_changed", "Launch ticket was issued against a different installation generation.");
        // A ticket that was already redeemed returns idempotent true, but only after all the
        // checks above pass again.
        if (ticket.RedeemedAt is not null) return new JsonObject { ["contractKind"] = "app-launch-result", ["authorized"] = true, ["code"] = "allow", ["ticketId"] = ticket.Id, ["idempotent"] = true };
        // The update only matches while RedeemedAt is still null. A count of 0 means a concurrent
        // request redeemed the ticket first, which is reported as idempotent.
        var redeemed = await db.SuiteLaunchTickets.Where(row => row.Id == ticketId && row.RedeemedAt == null).ExecuteUpdateAsync(setters => setters.SetProperty(row => row.RedeemedAt, now), cancellationToken).ConfigureAwait(false);
        return new JsonObject { ["contractKind"] = "app-launch-result", ["authorized"] = true, ["code"] = "allow", ["ticketId"] = ticket.Id, ["idempotent"] = redeemed == 0 };
    }
    /// <summary>
    /// The caller here is the target application itself. Returns null when it has no pending
    /// target-bound ticket, and otherwise the activation payload of the newest valid ticket.
    /// </summary>
    public async Task<JsonObject?> ClaimTargetAsync(string homeDirectory, IInstalledApplicationRegistry registry, string hostInstanceId, SuiteCallerContext caller, CancellationToken cancellationToken = default)
    {
        // The claim context needs an account and an application, and its host must equal
        // hostInstanceId.
        if (string.IsNullOrWhiteSpace(caller.AccountId) || string.IsNullOrWhiteSpace(caller.ApplicationId) || !string.Equals(caller.HostInstanceId, hostInstanceId, StringComparison.Ordinal)) throw new AccountAuthorizationException("target_claim_context_invalid", "Target claim context is invalid.");
        var options = CellDatabaseOptions.Resolve(homeDirectory);
        await using var db = new CellDbContext(CellDbContextFactory.CreateOptions(options));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Time-dependent select predicates are not atomic. Expired pending rows must be
        // converted to a terminal state before the claimant selects its next true candidate.
        await db.SuiteLaunchTickets.Where(row => row.AccountId == caller.AccountId && row.TargetApplicationId == caller.ApplicationId && row.HostInstanceId == hostInstanceId && row.Action == "launch" && row.TargetIdentityDigest != null && row.RedeemedAt == null && row.RejectedAt == null && row.SupersededAt == null && row.ExpiresAt <= now)
            .ExecuteUpdateAsync(setters => setters.SetProperty(row => row.RejectedAt, now).SetProperty(row => row.RejectionCode, "expired"), cancellationToken).ConfigureAwait(false);
        // Checks for a live candidate before the resolver and registry are consulted, so a
        // claimant with nothing pending gets null even when no resolver is configured.
        var hasCandidate = await db.SuiteLaunchTickets.AnyAsync(row => row.AccountId == caller.AccountId && row.TargetApplicationId == caller.ApplicationId && row.HostInstanceId == hostInstanceId && row.Action == "launch" && row.TargetIdentityDigest != null && row.RedeemedAt == null && row.RejectedAt == null && row.SupersededAt == null && row.ExpiresAt > now, cancellationToken).ConfigureAwait(false);
        if (!hasCandidate) return null;
        if (_launchResolver is null) throw new AccountAuthorizationException("target_launch_unavailable", "Verified target launch is unavailable.");
        var installed = await registry.GetAsync(hostInstanceId, caller.ApplicationId, cancellationToken).ConfigureAwait(false);
        if (installed is null || installed.Lifecycle != "installed") throw new AccountAuthorizationException("application_not_installed", "Target application is not installed.");
        // The target is resolved once, and every ticket tried in the loop below is compared
        // against this same resolution.
        var launchTarget = await _launchResolver.ResolveAsync(hostInstanceId, caller.ApplicationId, cancellationToken).ConfigureAwait(false) ?? throw new AccountAuthorizationException("target_launch_unavailable", "Verified target launch is unavailable.");
        if (!MatchesInstalledApplication(launchTarget, installed)) throw new AccountAuthorizationException("application_launch_target_unavailable", "Verified target launch is unavailable.");

        // A claim must atomically prove that the ticket is still the current,
        // still-unexpired, still-unredeemed candidate for this verified installed target.
        // This avoids choosing a candidate under one clock and redeeming it under another.
        for (var attempt = 0; attempt < 128; attempt++)
        {
            // Picks the newest pending ticket by CreatedAt, then by Id. Each pass either rejects a
            // mismatched ticket or retries after losing a race, for up to 128 passes, all under
            // the same now.
            var ticket = await db.SuiteLaunchTickets
                .Where(row => row.AccountId == caller.AccountId && row.TargetApplicationId == caller.ApplicationId && row.HostInstanceId == hostInstanceId && row.Action == "launch" && row.TargetIdentityDigest != null && row.RedeemedAt == null && row.RejectedAt == null && row.SupersededAt == null && row.ExpiresAt > now)
                .OrderByDescending(row => row.CreatedAt).ThenByDescending(row => row.Id)
                .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
            if (ticket is null) return null;
            // A ticket snapshotted against a different target build is marked rejected with
            // target_install_changed, so the next pass moves on to the next candidate.
            if (!MatchesTicketTarget(ticket, launchTarget))
            {
                await db.SuiteLaunchTickets.Where(row => row.Id == ticket.Id && row.RedeemedAt == null && row.RejectedAt == null)
                    .ExecuteUpdateAsync(setters => setters.SetProperty(row => row.RejectedAt, now).SetProperty(row => row.RejectionCode, "target_install_changed"), cancellationToken).ConfigureAwait(false);
                continue;
            }
            // Repeats every candidate condition and also requires the stored identity digest to
            // equal the resolved one, so the claim only succeeds if the row is unchanged since it
            // was read.
            var claimed = await db.SuiteLaunchTickets
                .Where(row => row.Id == ticket.Id && row.AccountId == caller.AccountId && row.TargetApplicationId == caller.ApplicationId && row.HostInstanceId == hostInstanceId && row.RedeemedAt == null && row.RejectedAt == null && row.SupersededAt == null && row.ExpiresAt > now && row.TargetIdentityDigest == launchTarget.IdentityDigest)
                .ExecuteUpdateAsync(setters => setters.SetProperty(row => row.RedeemedAt, now), cancellationToken).ConfigureAwait(false);
            // Zero rows means another claimant redeemed, rejected or superseded this ticket first,
            // so the loop selects again.
            if (claimed == 0) continue;
            // resources is the stored binding array, for example
            // [{"kind":"file","referenceId":"r1"}].
            return new()
            {
                ["contractKind"] = "app-target-activation", ["contractVersion"] = 1, ["authorized"] = true,
                ["applicationId"] = caller.ApplicationId, ["route"] = ticket.Route,
                ["resources"] = JsonNode.Parse(ticket.ResourcesJson),
                ["launchTarget"] = new JsonObject { ["applicationId"] = launchTarget.ApplicationId, ["entryPointId"] = launchTarget.LaunchEntryPointId, ["handoffProtocol"] = launchTarget.HandoffProtocol, ["identityDigest"] = launchTarget.IdentityDigest }
            };
        }
        // Only reached after 128 passes that each ended in a rejection or a lost race.
        throw new AccountAuthorizationException("target_claim_contention", "Target launch claims are busy; retry shortly.");
    }
    /// <summary>
    /// Reports only the authenticated caller's own application, and only when it is installed.
    /// Otherwise the contributions array is empty.
    /// </summary>
    public async Task<JsonObject> DiscoverAsync(JsonObject query, IInstalledApplicationRegistry registry, string hostInstanceId, SuiteCallerContext caller, CancellationToken cancellationToken = default)
    {
        if (query.ContainsKey("authorized") || query.ContainsKey("authorizationTicket") || query.ContainsKey("entitlements") || query.ContainsKey("hostContributions") || query.ContainsKey("callingApplicationId")) throw new AccountAuthorizationException("client_claimed_authority", "Discovery request JSON is not authority.");
        if (string.IsNullOrWhiteSpace(caller.ApplicationId)) throw new AccountAuthorizationException("missing_calling_application", "Authenticated calling application is required");
        var installed = await registry.GetAsync(hostInstanceId, caller.ApplicationId, cancellationToken).ConfigureAwait(false);
        var callerContributions = new JsonArray();
        if (installed is not null && installed.Lifecycle == "installed") callerContributions.Add(new JsonObject { ["applicationId"] = caller.ApplicationId, ["kind"] = "application" });
        return new JsonObject
        {
            ["contractKind"] = "contribution-discovery-result",
            ["callingApplicationId"] = caller.ApplicationId,
            ["contributions"] = callerContributions
        };
    }
    /// <summary>
    /// Every path throws. An authority key gives client_claimed_authority, and any other query
    /// gives missing_calling_application.
    /// </summary>
    public JsonObject Discover(JsonObject query, IReadOnlyList<JsonObject> hostContributions)
    {
        if (query.ContainsKey("authorized") || query.ContainsKey("authorizationTicket") || query.ContainsKey("entitlements") || query.ContainsKey("hostContributions")) throw new AccountAuthorizationException("client_claimed_authority", "Discovery entitlements are not authority.");
        if (query.ContainsKey("callingApplicationId")) throw new AccountAuthorizationException("client_claimed_authority", "callingApplicationId from request JSON is not authority.");
        throw new AccountAuthorizationException("missing_calling_application", "callingApplicationId is required");
    }
    /// <summary>
    /// Writes one ticket row and returns its Id. When a launch target is given, it first supersedes
    /// the same account's live target-bound tickets for this target and host.
    /// </summary>
    private async Task<string> IssueTicketAsync(string homeDirectory, SuiteCallerContext caller, string targetApplicationId, SuiteLaunchPolicy policy, IReadOnlyList<(string Kind, string ReferenceId)> bindings, InstalledApplication installed, VerifiedInstalledLaunchTarget? launchTarget, CancellationToken cancellationToken)
    {
        var options = CellDatabaseOptions.Resolve(homeDirectory);
        await using var db = new CellDbContext(CellDbContextFactory.CreateOptions(options));
        // The supersede update and the insert commit together, so older live target-bound tickets
        // for this account, target and host are marked superseded in the same commit that adds the
        // new one.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (launchTarget is not null)
        {
            // This filter does not check Action, so it matches any live target-bound row for this
            // account, target and host.
            await db.SuiteLaunchTickets.Where(row => row.AccountId == caller.AccountId && row.TargetApplicationId == targetApplicationId && row.HostInstanceId == caller.HostInstanceId && row.TargetIdentityDigest != null && row.RedeemedAt == null && row.RejectedAt == null && row.SupersededAt == null && row.ExpiresAt > now)
                .ExecuteUpdateAsync(setters => setters.SetProperty(row => row.SupersededAt, now), cancellationToken).ConfigureAwait(false);
        }
        var ticket = new CellSuiteLaunchTicket
        {
            Id = "stk_" + Guid.NewGuid().ToString("N")[..16], AccountId = caller.AccountId, CallerApplicationId = string.IsNullOrWhiteSpace(caller.ApplicationId) ? targetApplicationId : caller.ApplicationId,
            TargetApplicationId = targetApplicationId, PrincipalId = caller.PrincipalId, Action = "launch", Route = policy.Route,
            ResourcesJson = JsonSerializer.Serialize(bindings.Select(item => new { kind = item.Kind, referenceId = item.ReferenceId })), HostInstanceId = caller.HostInstanceId, LifecycleGeneration = installed.UpdatedAt,
            TargetOrigin = launchTarget?.Origin, TargetPackageId = launchTarget?.PackageId, TargetArtifactDigest = launchTarget?.ArtifactDigest,
            TargetProductVersion = launchTarget?.ProductVersion, TargetLaunchEntryPointId = launchTarget?.LaunchEntryPointId,
            TargetHandoffProtocol = launchTarget?.HandoffProtocol, TargetIdentityDigest = launchTarget?.IdentityDigest,
            Nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), ExpiresAt = now + (long)TicketLifetime.TotalMilliseconds, CreatedAt = now
        };
        db.SuiteLaunchTickets.Add(ticket);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return ticket.Id;
    }
    /// <summary>
    /// The artifact digest is compared with PackageDigest only for the "extension-package" origin.
    /// Every target must also have non-blank fields within their length limits and an identity
    /// digest of exactly 64 hex characters.
    /// </summary>
    private static bool MatchesInstalledApplication(VerifiedInstalledLaunchTarget target, InstalledApplication installed)
        => string.Equals(target.ApplicationId, installed.ApplicationId, StringComparison.Ordinal) && string.Equals(target.Origin, installed.Origin, StringComparison.Ordinal) && string.Equals(target.PackageId, installed.PackageId, StringComparison.Ordinal) && (installed.Origin != "extension-package" || string.Equals(target.ArtifactDigest, installed.PackageDigest, StringComparison.Ordinal)) && string.Equals(target.ProductVersion, installed.ProductVersion, StringComparison.Ordinal) && target.LifecycleGeneration == installed.UpdatedAt && !string.IsNullOrWhiteSpace(target.ArtifactDigest) && target.ArtifactDigest.Length <= 128 && !string.IsNullOrWhiteSpace(target.LaunchEntryPointId) && target.LaunchEntryPointId.Length <= 200 && !string.IsNullOrWhiteSpace(target.HandoffProtocol) && target.HandoffProtocol.Length <= 80 && !string.IsNullOrWhiteSpace(target.IdentityDigest) && target.IdentityDigest.Length == 64 && target.IdentityDigest.All(Uri.IsHexDigit);
    /// <summary>
    /// Every target field snapshotted on the ticket, plus the lifecycle generation, must equal the
    /// current resolution. Two nulls compare as equal.
    /// </summary>
    private static bool MatchesTicketTarget(CellSuiteLaunchTicket ticket, VerifiedInstalledLaunchTarget target)
        => string.Equals(ticket.TargetApplicationId, target.ApplicationId, StringComparison.Ordinal) && string.Equals(ticket.TargetOrigin, target.Origin, StringComparison.Ordinal) && string.Equals(ticket.TargetPackageId, target.PackageId, StringComparison.Ordinal) && string.Equals(ticket.TargetArtifactDigest, target.ArtifactDigest, StringComparison.Ordinal) && string.Equals(ticket.TargetProductVersion, target.ProductVersion, StringComparison.Ordinal) && ticket.LifecycleGeneration == target.LifecycleGeneration && string.Equals(ticket.TargetLaunchEntryPointId, target.LaunchEntryPointId, StringComparison.Ordinal) && string.Equals(ticket.TargetHandoffProtocol, target.HandoffProtocol, StringComparison.Ordinal) && string.Equals(ticket.TargetIdentityDigest, target.IdentityDigest, StringComparison.Ordinal);
    /// <summary>
    /// Builds the common result shape. slotId is null on denials because only allow paths pass one.
    /// </summary>
    private static JsonObject Result(JsonObject intent, bool authorized, string code, string? slotId = null) => new() {
        ["contractKind"] = "app-launch-result", ["applicationId"] = intent["applicationId"]?.GetValue<string>(), ["authorized"] = authorized,
        ["decidedBy"] = "host", ["code"] = code, ["slotId"] = slotId, ["surface"] = intent["surface"]?.GetValue<string>()
    };
    /// <summary>
    /// For example, {"file":" r1 "} gives [("file","r1")], while {"file":""} or a null value gives
    /// null, which denies any policy that requires resources.
    /// </summary>
    private static IReadOnlyList<(string Kind, string ReferenceId)>? ReadResourceBindings(JsonObject intent)
    {
        // A missing resourceBindings entry, or one that is not an object, gives an empty list
        // rather than null.
        if (intent["resourceBindings"] is not JsonObject obj) return Array.Empty<(string, string)>();
        var values = new List<(string Kind, string ReferenceId)>();
        foreach (var (kind, idNode) in obj)
        {
            var id = idNode?.GetValue<string>()?.Trim();
            if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(id)) return null;
            values.Add((kind.Trim(), id));
        }
        return values;
    }
    /// <summary>
    /// Each required capability needs at least one enabled grant with the same capability name and
    /// either no expiry or an expiry at or after now.
    /// </summary>
    private static async Task<bool> HasEntitlementsAsync(IAppEntitlementStore entitlements, string accountId, string applicationId, IReadOnlyList<string> required, CancellationToken cancellationToken)
    {
        var granted = await entitlements.ListAsync(accountId, applicationId, cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return required.All(capability => granted.Any(row => row.Enabled && string.Equals(row.Capability, capability, StringComparison.Ordinal) && (row.ExpiresAt is null || row.ExpiresAt >= now)));
    }
    /// <summary>
    /// Stops at the first binding that fails. Only AccountAuthorizationException becomes false; any
    /// other exception propagates to the caller.
    /// </summary>
    private static async Task<bool> HasResourceGrantsAsync(SuiteResourceReferenceService resources, string homeDirectory, string accountId, string applicationId, IReadOnlyList<(string Kind, string ReferenceId)> bindings, IInstalledApplicationRegistry registry, string hostInstanceId, IProviderApplicationGrantStore? providerGrants, CancellationToken cancellationToken)
    {
        foreach (var (kind, referenceId) in bindings)
        {
            try
            {
                await resources.ResolveAsync(homeDirectory, accountId, applicationId, kind, referenceId, registry, hostInstanceId, providerGrants, null, cancellationToken).ConfigureAwait(false);
            }
            catch (AccountAuthorizationException)
            {
                return false;
            }
        }
        return true;
    }
}
