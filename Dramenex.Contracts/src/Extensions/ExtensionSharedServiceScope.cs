/*
 * Validates a JSON request to bind, inspect, unbind or evict an extension background-service
 * scope, then works out the result against the store snapshot carried inside the request. Resolve
 * screens the whole document for fetch or execute keys, unknown fields and sharing flags, parses
 * package, contribution, caller and store into private records, and passes them as a ScopeContext
 * to ResolveBind or ResolveEvict. Binding walks a fixed chain of layers (installation,
 * contribution, placement, activation, admission, entitlement, process), records allow or deny for
 * each and stops at the first denial. Binding, principal, grant, process and isolation-key ids are
 * SHA-256 digests of their inputs, so the same inputs always give the same ids. Results return a
 * sorted copy of the store with changes applied, and the parsed input lists stay unmodified.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Stateless resolver: every call gets its whole world from the request document and returns a new
/// resolution, so calls share nothing but the read-only tables below.
/// </summary>
public static class ExtensionSharedServiceScope
{
    /// <summary>
    /// A lowercase letter or digit first, then 1 to 127 letters, digits, dots or hyphens, so valid
    /// ids are 2 to 128 characters; "a" is rejected and "acme.tools" passes.
    /// </summary>
    private static readonly Regex PackageIdPattern = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Requires the literal "app." prefix plus at least two further characters: "app.mail" matches,
    /// "app.m" and "mail" do not.
    /// </summary>
    private static readonly Regex AppIdPattern = new("^app\\.[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    private static readonly Regex AccountIdPattern = new("^[a-z0-9][a-z0-9._-]{1,127}$", RegexOptions.Compiled);
    private static readonly Regex LocalIdPattern = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts only the prefixed form with exactly 64 lowercase hex characters; uppercase hex or a
    /// bare hash fails.
    /// </summary>
    private static readonly Regex DigestPattern = new("^sha256:[0-9a-f]{64}$", RegexOptions.Compiled);
    /// <summary>
    /// A request without a command is treated as "bind"; any value outside this set is blocked as
    /// unknown_command.
    /// </summary>
    private static readonly HashSet<string> Commands = new(StringComparer.Ordinal) { "bind", "inspect", "unbind", "evict-app", "evict-account" };
    /// <summary>
    /// Controls how widely one service process is shared, and so which inputs feed ProcessIdFor.
    /// </summary>
    private static readonly HashSet<string> ProcessShare = new(StringComparer.Ordinal) { "none", "account", "digest" };
    private static readonly HashSet<string> Cells = new(StringComparer.Ordinal) { "server", "desktop", "os", "mobile", "browser" };
    /// <summary>
    /// All three spellings count as a background service; a contribution with no kind defaults to
    /// "backgroundServices".
    /// </summary>
    private static readonly HashSet<string> ServiceKinds = new(StringComparer.Ordinal) { "backgroundServices", "background-service", "service" };
    private static readonly HashSet<string> Archetypes = new(StringComparer.Ordinal) { "event-handler", "scheduled", "webhook-ingest" };
    private static readonly HashSet<string> IsolationScopes = new(StringComparer.Ordinal) { "binding", "account" };
    /// <summary>
    /// Top-level keys skipped both by the unknown-field check in Resolve and by the root level of
    /// FindForbidden.
    /// </summary>
    private static readonly HashSet<string> VectorKeys = new(StringComparer.Ordinal) { "kind", "expected" };
    /// <summary>
    /// The share flags appear here so they pass the unknown-field check; FindSharingFlag then
    /// blocks any of them set to true, while false is accepted.
    /// </summary>
    private static readonly HashSet<string> RequestKeys = new(StringComparer.Ordinal) { "command", "package", "contribution", "contributions", "caller", "store", "now", "shareCredentials", "shareCursors", "shareHealth", "shareState", "reuseProcessId", "credentialsFromBindingId", "cursorFromBindingId", "healthFromBindingId" };
    private static readonly HashSet<string> PackageKeys = new(StringComparer.Ordinal) { "packageId", "version", "digest", "installed" };
    private static readonly HashSet<string> ContributionKeys = new(StringComparer.Ordinal) { "id", "kind", "archetype", "activation", "cell", "quota", "processShare", "targetApplications", "isolation", "component", "configuration", "world", "shutdown", "health", "retry", "idempotent", "timeoutMs", "export" };
    private static readonly HashSet<string> CallerKeys = new(StringComparer.Ordinal) { "accountId", "applicationId", "contributionId", "placement", "principalKind", "principalId", "processId", "grantId", "bindingId", "shareCredentials", "shareCursors", "shareHealth", "shareState" };
    private static readonly HashSet<string> StoreKeys = new(StringComparer.Ordinal) { "installs", "processes", "activations", "entitlements", "admissions", "bindings" };
    private static readonly HashSet<string> IsolationKeys = new(StringComparer.Ordinal) { "credentials", "cursors", "health", "state" };
    /// <summary>
    /// Names that may not appear at any depth of the request; FindForbidden rejects them wherever
    /// they occur.
    /// </summary>
    private static readonly HashSet<string> FetchKeys = new(StringComparer.Ordinal) { "url", "git", "registry", "tarball", "href", "fetch", "download" };
    private static readonly HashSet<string> ExecuteKeys = new(StringComparer.Ordinal) { "execute", "eval", "code", "wasm", "entry", "module", "spawn" };
    /// <summary>
    /// Order matters only for which flag is reported first when several are true.
    /// </summary>
    private static readonly string[] ShareFlags = ["shareCredentials", "shareCursors", "shareHealth", "shareState"];
    private static readonly string[] IsolationFields = ["credentials", "cursors", "health", "state"];

    /// <summary>
    /// Entry point; returns either a succeeded resolution or a blocked one with a code and JSON
    /// pointer, never both, and each check returns on its first failure.
    /// </summary>
    public static ExtensionSharedServiceScopeResolution Resolve(JsonElement document)
    {
        if (document.ValueKind != JsonValueKind.Object) return Blocked("not_object", "/", "Shared service scope request must be an object.");
        // The recursive scan runs before the top-level field loop so a forbidden name nested deep
        // in the request is reported with its full pointer rather than as an unknown field of its
        // parent.
        var forbidden = FindForbidden(document, "");
        if (forbidden is not null) return forbidden.Value;
        // The loop only ever inspects a disallowed key: it either skips the property or returns,
        // so the first offending top-level name decides the error.
        foreach (var property in document.EnumerateObject())
        {
            if (VectorKeys.Contains(property.Name) || RequestKeys.Contains(property.Name)) continue;
            if (FetchKeys.Contains(property.Name)) return Blocked("fetch_forbidden", "/" + property.Name, "Shared service scope cannot fetch package content.");
            if (ExecuteKeys.Contains(property.Name)) return Blocked("execute_forbidden", "/" + property.Name, "Shared service scope cannot execute package code.");
            return Blocked("unknown_field", "/" + property.Name, $"Unknown field {property.Name}.");
        }
        // Runs after the field check, so only known share flags reach here; a flag with any value
        // but literal true passes.
        var sharingFlag = FindSharingFlag(document);
        if (sharingFlag is not null) return sharingFlag.Value;
        var command = Str(document, "command") ?? "bind";
        if (!Commands.Contains(command)) return Blocked("unknown_command", "/command", $"Unknown shared-service command {command}.");
        if (!TryReadPackage(document, out var pkg, out var err)) return err!.Value;
        if (!TryReadContribution(document, out var contribution, out var declaredIds, out err)) return err!.Value;
        if (!TryReadCaller(document, command, out var caller, out err)) return err!.Value;
        if (!TryReadStore(document, out var store, out err)) return err!.Value;
        // Defaults to 0 when absent or null; it is only used to expire entitlements, where an
        // expiresAt of 0 already counts as expired.
        var now = 0;
        if (document.TryGetProperty("now", out var n) && n.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            if (n.ValueKind != JsonValueKind.Number || !n.TryGetInt32(out now) || now < 0) return Blocked("unknown_field", "/now", "now must be a non-negative integer.");
        }
        // reuseProcessId falls back to the caller's processId, so either field can request a
        // specific process for reuse.
        var ctx = new ScopeContext(command, pkg, contribution, declaredIds, caller, store, now, Str(document, "reuseProcessId") ?? caller.ProcessId, Str(document, "credentialsFromBindingId"), Str(document, "cursorFromBindingId"), Str(document, "healthFromBindingId"));
        // Package, contribution and caller are parsed and validated for every command, even the
        // eviction ones that only use a few of their fields.
        return command is "evict-app" or "evict-account" or "unbind" ? ResolveEvict(ctx) : ResolveBind(ctx);
    }

    /// <summary>
    /// Joins the parts with "|", hashes the UTF-8 bytes with SHA-256 and keeps the first 16
    /// lowercase hex characters, so ScopeId("bind_", a, b) is "bind_" plus 16 hex digits, 21
    /// characters in all. A null part joins as an empty string.
    /// </summary>
    public static string ScopeId(string prefix, params string[] parts)
    {
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("|", parts)))).ToLowerInvariant();
        return prefix + hash[..16];
    }

    /// <summary>
    /// Checks the layers in a fixed order and marks each allow or deny in the layers object as it
    /// goes; later layers stay "not_evaluated" when an earlier one denies.
    /// </summary>
    private static ExtensionSharedServiceScopeResolution ResolveBind(ScopeContext ctx)
    {
        var layers = EmptyLayers();
        var pkg = ctx.Package;
        var contribution = ctx.Contribution;
        var caller = ctx.Caller;
        var store = ctx.Store;
        // The caller may name a contribution, but it must equal the parsed contribution's id or
        // the binding layer denies.
        var contributionId = caller.ContributionId ?? contribution.Id;
        // Takes the first install row for this package whose installed flag is not false; a
        // missing flag counts as installed. Its digest is compared at the next step.
        var install = store.Installs.FirstOrDefault(item => Str(item, "packageId") == pkg.PackageId && Flag(item, "installed", true));
        if (!pkg.Installed || install is null)
        {
            layers["packageInstallation"] = "deny";
            return Blocked("package_not_installed", "/package", $"Package {pkg.PackageId} {pkg.Digest} is not installed.", new JsonObject { ["packageId"] = pkg.PackageId, ["digest"] = pkg.Digest }, layers);
        }
        if (Str(install, "digest") != pkg.Digest)
        {
            layers["packageInstallation"] = "deny";
            return Blocked("digest_mismatch", "/package/digest", $"Installed digest does not match the requested package digest.", new JsonObject { ["digest"] = pkg.Digest, ["installedDigest"] = Str(install, "digest") }, layers);
        }
        layers["packageInstallation"] = "allow";
        // The id must match the primary contribution and appear among the declared ids gathered
        // from "contribution" and "contributions".
        if (contributionId != contribution.Id || !ctx.DeclaredIds.Contains(contributionId))
        {
            layers["contributionBinding"] = "deny";
            return Blocked("undeclared_contribution", "/caller/contributionId", $"Contribution {contributionId} is not declared by package {pkg.PackageId}.", new JsonObject { ["contributionId"] = contributionId, ["packageId"] = pkg.PackageId }, layers);
        }
        layers["contributionBinding"] = "allow";
        // A caller without a placement inherits the contribution's cell, so only an explicit
        // different cell is denied.
        var placement = caller.Placement ?? contribution.Cell;
        if (placement != contribution.Cell)
        {
            layers["placement"] = "deny";
            return Blocked("placement_mismatch", "/caller/placement", $"Placement {placement} is not the declared cell {contribution.Cell}.", new JsonObject { ["placement"] = placement, ["cell"] = contribution.Cell }, layers);
        }
        layers["placement"] = "allow";
        // Activation is tied to package, digest and contribution together; a row whose activated
        // flag is absent counts as activated.
        var activation = store.Activations.FirstOrDefault(item => Str(item, "packageId") == pkg.PackageId && Str(item, "digest") == pkg.Digest && Str(item, "contributionId") == contribution.Id && Flag(item, "activated", true));
        if (activation is null)
        {
            layers["serviceActivation"] = "deny";
            return Blocked("service_not_activated", "/store/activations", $"Service {contribution.Id} is not activated for {pkg.Digest}.", new JsonObject { ["contributionId"] = contribution.Id, ["digest"] = pkg.Digest }, layers);
        }
        layers["serviceActivation"] = "allow";
        // An admission row with no digest admits the account to every digest of the package; one
        // with a digest must match exactly.
        var admission = store.Admissions.FirstOrDefault(item => Str(item, "accountId") == caller.AccountId && Str(item, "packageId") == pkg.PackageId && (Str(item, "digest") is null || Str(item, "digest") == pkg.Digest) && Flag(item, "admitted", true));
        if (admission is null)
        {
            layers["accountAdmission"] = "deny";
            return Blocked("missing_admission", "/store/admissions", $"Account {caller.AccountId} is not admitted to {pkg.PackageId}.", new JsonObject { ["accountId"] = caller.AccountId, ["packageId"] = pkg.PackageId }, layers);
        }
        layers["accountAdmission"] = "allow";
        // Null application or one missing from targetApplications is denied before the store is
        // searched; an empty targetApplications list denies every app.
        if (caller.ApplicationId is null || !contribution.TargetApplications.Contains(caller.ApplicationId))
        {
            layers["appEntitlement"] = "deny";
            return Blocked("undeclared_app", "/caller/applicationId", $"Application {caller.ApplicationId} is not declared on contribution {contribution.Id}.", new JsonObject { ["applicationId"] = caller.ApplicationId, ["contributionId"] = contribution.Id }, layers);
        }
        // The first entitlement that passes EntitlementMatches for this account, app, package,
        // digest and contribution at the request's now is used.
        var entitlement = store.Entitlements.FirstOrDefault(item => EntitlementMatches(item, caller, pkg, contribution, ctx.Now));
        if (entitlement is null)
        {
            layers["appEntitlement"] = "deny";
            return Blocked("missing_entitlement", "/store/entitlements", $"Application {caller.ApplicationId} is not entitled to {contribution.Id} for account {caller.AccountId}.", new JsonObject { ["applicationId"] = caller.ApplicationId, ["accountId"] = caller.AccountId, ["contributionId"] = contribution.Id }, layers);
        }
        layers["appEntitlement"] = "allow";
        // DetectLeak builds its own result with default layers, so its layers are replaced here
        // with the layers evaluated so far plus the digestProcess denial.
        var leak = DetectLeak(ctx, pkg, contribution);
        if (leak is not null)
        {
            layers["digestProcess"] = "deny";
            return leak.Value with { Layers = El(layers) };
        }
        // Binding, principal and grant ids all hash digest, account, app and contribution, in
        // different orders and prefixes, so a repeated bind by the same caller resolves to the
        // same three ids.
        var bindingId = ScopeId("bind_", pkg.Digest, caller.AccountId, caller.ApplicationId, contribution.Id);
        var principalId = ScopeId("xsvc_", caller.AccountId, caller.ApplicationId, contribution.Id, pkg.Digest);
        var grantId = ScopeId("grt_", caller.AccountId, caller.ApplicationId, contribution.Id, pkg.Digest);
        // With processShare "none" the id is per account, app and contribution; "account" drops
        // app and contribution; "digest" shares one process per digest and placement.
        var processId = ProcessIdFor(contribution.ProcessShare, pkg.Digest, placement, caller, contribution.Id);
        // Isolation keys hang off the binding id, so each account, app and contribution pair gets
        // its own credential, cursor and health keys.
        var isolation = IsolationBundle(contribution, bindingId, caller.AccountId, pkg.Digest, contribution.Id);
        // A caller may restate its grant or binding id, but any value other than the derived one
        // is blocked as cross_account_leak.
        if (caller.GrantId is not null && caller.GrantId != grantId)
        {
            layers["digestProcess"] = "deny";
            return Blocked("cross_account_leak", "/caller/grantId", "Caller cannot attach another principal or grant to this binding.", new JsonObject { ["grantId"] = caller.GrantId }, layers);
        }
        if (caller.BindingId is not null && caller.BindingId != bindingId)
        {
            layers["digestProcess"] = "deny";
            return Blocked("cross_account_leak", "/caller/bindingId", "Caller cannot attach another principal or grant to this binding.", new JsonObject { ["bindingId"] = caller.BindingId }, layers);
        }
        // A binding already stored under the derived id makes this a rebind, which is exempt from
        // the quota check and is not added again.
        var existing = store.Bindings.FirstOrDefault(item => Str(item, "bindingId") == bindingId);
        // Stopped process rows are ignored here, so a stopped process is treated as absent and the
        // resolution reports "spawn" unless a binding already exists.
        var process = store.Processes.FirstOrDefault(item => Str(item, "processId") == processId && !Flag(item, "stopped", false));
        // reuse equals ctx.ReuseProcessId, which already falls back to the caller's processId; a
        // requested process must be exactly the derived one.
        var reuse = ctx.ReuseProcessId ?? caller.ProcessId;
        if (reuse is not null && reuse != processId)
        {
            layers["digestProcess"] = "deny";
            return Blocked("process_share_forbidden", "/caller/processId", $"Process {reuse} is not eligible for this caller.", new JsonObject { ["processId"] = reuse, ["eligibleProcessId"] = processId }, layers);
        }
        // The row was found by the derived id, so this fails only when the stored row's digest,
        // placement or processShare disagree with the request.
        if (process is not null && !ProcessEligible(process, contribution.ProcessShare, caller, pkg.Digest, placement, contribution.Id))
        {
            layers["digestProcess"] = "deny";
            return Blocked("process_share_forbidden", "/store/processes", $"Process {Str(process, "processId")} cannot be reused under processShare {contribution.ProcessShare}.", new JsonObject { ["processId"] = Str(process, "processId"), ["processShare"] = contribution.ProcessShare }, layers);
        }
        // Occupancy is counted from bindings pointing at the process, not from the process row's
        // bindingIds list.
        var occupants = store.Bindings.Where(item => Str(item, "processId") == processId).ToList();
        // With the default quota of 8, an eighth binding on a process is allowed (7 occupants) and
        // a ninth new one is blocked at 8; a rebind of an existing id skips this check.
        if (existing is null && occupants.Count >= contribution.Quota)
        {
            layers["digestProcess"] = "deny";
            return Blocked("quota_exceeded", "/contribution/quota", $"Process {processId} already has {occupants.Count} bindings (quota {contribution.Quota}).", new JsonObject { ["processId"] = processId, ["quota"] = contribution.Quota }, layers);
        }
        // "reuse" when a live process or the binding already exists, otherwise "spawn" for a
        // process that would be started.
        layers["digestProcess"] = process is not null || existing is not null ? "reuse" : "spawn";
        // The returned binding carries the full isolation bundle and the calling principal;
        // DeepClone keeps the bundle nodes free to be used again below.
        var binding = new JsonObject { ["bindingId"] = bindingId, ["processId"] = processId, ["accountId"] = caller.AccountId, ["applicationId"] = caller.ApplicationId, ["contributionId"] = contribution.Id, ["packageId"] = pkg.PackageId, ["digest"] = pkg.Digest, ["placement"] = placement, ["principalKind"] = "extension-service", ["principalId"] = principalId, ["grantId"] = grantId, ["callingPrincipalKind"] = caller.PrincipalKind, ["callingPrincipalId"] = caller.PrincipalId, ["isolation"] = isolation.DeepClone() };
        var proc = new JsonObject { ["processId"] = processId, ["digest"] = pkg.Digest, ["packageId"] = pkg.PackageId, ["placement"] = placement, ["processShare"] = contribution.ProcessShare, ["stopped"] = false };
        // Inspect reports what a bind would do without changing anything: the store is copied and
        // sorted but gets no new rows.
        if (ctx.Command == "inspect")
        {
            // Passing the would-be binding as extra shows it among the occupants only when it is
            // not stored yet.
            proc["occupants"] = OccupantRefs(occupants, existing is null ? binding : null);
            return Succeeded("inspected", layers, proc, binding, isolation, null, SortStore(CloneStore(store)));
        }
        // Changes are made on a deep copy, so the parsed input store stays unchanged.
        var next = CloneStore(store);
        if (existing is null)
        {
            // The stored binding keeps only the four isolation key strings and omits the calling
            // principal fields that the returned binding carries.
            next.Bindings.Add(new JsonObject { ["bindingId"] = bindingId, ["processId"] = processId, ["accountId"] = caller.AccountId, ["applicationId"] = caller.ApplicationId, ["contributionId"] = contribution.Id, ["packageId"] = pkg.PackageId, ["digest"] = pkg.Digest, ["placement"] = placement, ["principalId"] = principalId, ["grantId"] = grantId, ["credentialKey"] = isolation["credentials"]!["key"]!.GetValue<string>(), ["cursorKey"] = isolation["cursors"]!["key"]!.GetValue<string>(), ["healthKey"] = isolation["health"]!["key"]!.GetValue<string>(), ["stateKey"] = isolation["state"]!["key"]!.GetValue<string>() });
        }
        // Runs for rebinds too, so a stopped process row for this id is revived and the binding id
        // is merged into its list.
        UpsertProcess(next, proc, bindingId);
        var updatedOccupants = next.Bindings.Where(item => Str(item, "processId") == processId).ToList();
        proc["occupants"] = OccupantRefs(updatedOccupants, null);
        return Succeeded("bound", layers, proc, binding, isolation, null, SortStore(next));
    }

    /// <summary>
    /// Handles unbind, evict-app and evict-account on a copied store: removes the matching bindings
    /// (and for evictions entitlements or admissions), then stops processes left with no bindings.
    /// </summary>
    private static ExtensionSharedServiceScopeResolution ResolveEvict(ScopeContext ctx)
    {
        var store = CloneStore(ctx.Store);
        List<JsonObject> removed;
        if (ctx.Command == "unbind")
        {
            var contributionId = ctx.Caller.ContributionId ?? ctx.Contribution.Id;
            // Without an explicit bindingId the id is derived with the same formula as
            // ResolveBind, so both must stay in step for unbind to find bound rows.
            var bindingId = ctx.Caller.BindingId ?? ScopeId("bind_", ctx.Package.Digest, ctx.Caller.AccountId, ctx.Caller.ApplicationId, contributionId);
            removed = store.Bindings.Where(item => Str(item, "bindingId") == bindingId).ToList();
            // Unbind is the only eviction that fails on an empty match; evict-app and
            // evict-account succeed with an empty removal list.
            if (removed.Count == 0) return Blocked("binding_missing", "/caller/bindingId", "Binding " + bindingId + " is not present.", new JsonObject { ["bindingId"] = bindingId }, new JsonObject { ["contributionBinding"] = "deny" });
            store.Bindings = store.Bindings.Where(item => Str(item, "bindingId") != bindingId).ToList();
        }
        else if (ctx.Command == "evict-app")
        {
            // A contributionId on the caller narrows the eviction to that contribution; without it
            // every binding of the app for this package is removed.
            removed = store.Bindings.Where(item => Str(item, "accountId") == ctx.Caller.AccountId && Str(item, "applicationId") == ctx.Caller.ApplicationId && Str(item, "packageId") == ctx.Package.PackageId && (ctx.Caller.ContributionId is null || Str(item, "contributionId") == ctx.Caller.ContributionId)).ToList();
            var removedIds = removed.Select(item => Str(item, "bindingId")).ToHashSet(StringComparer.Ordinal);
            store.Bindings = store.Bindings.Where(item => !removedIds.Contains(Str(item, "bindingId"))).ToList();
            // Entitlements are dropped with the same filter, so the app must be entitled again
            // before it can bind.
            store.Entitlements = store.Entitlements.Where(item => !(Str(item, "accountId") == ctx.Caller.AccountId && Str(item, "applicationId") == ctx.Caller.ApplicationId && Str(item, "packageId") == ctx.Package.PackageId && (ctx.Caller.ContributionId is null || Str(item, "contributionId") == ctx.Caller.ContributionId))).ToList();
        }
        else
        {
            // Account eviction ignores application and contribution and also removes the account's
            // admissions for the package.
            removed = store.Bindings.Where(item => Str(item, "accountId") == ctx.Caller.AccountId && Str(item, "packageId") == ctx.Package.PackageId).ToList();
            var removedIds = removed.Select(item => Str(item, "bindingId")).ToHashSet(StringComparer.Ordinal);
            store.Bindings = store.Bindings.Where(item => !removedIds.Contains(Str(item, "bindingId"))).ToList();
            store.Entitlements = store.Entitlements.Where(item => !(Str(item, "accountId") == ctx.Caller.AccountId && Str(item, "packageId") == ctx.Package.PackageId)).ToList();
            store.Admissions = store.Admissions.Where(item => !(Str(item, "accountId") == ctx.Caller.AccountId && Str(item, "packageId") == ctx.Package.PackageId)).ToList();
        }
        // Each distinct process touched by a removed binding is checked once; removed bindings
        // with no process id are skipped.
        var processIds = removed.Select(item => Str(item, "processId")).Where(id => id is not null).Select(id => id!).Distinct(StringComparer.Ordinal).ToList();
        JsonObject? process = null;
        var stopped = false;
        foreach (var processId in processIds)
        {
            var remaining = store.Bindings.Where(item => Str(item, "processId") == processId).ToList();
            var proc = store.Processes.FirstOrDefault(item => Str(item, "processId") == processId);
            if (proc is null) continue;
            // A process with no remaining bindings is flagged stopped; otherwise its remaining
            // occupants are reported, and with several such processes only the last one is kept.
            if (remaining.Count == 0)
            {
                proc["stopped"] = true;
                stopped = true;
            }
            else process = new JsonObject { ["processId"] = Str(proc, "processId"), ["digest"] = Str(proc, "digest"), ["packageId"] = Str(proc, "packageId"), ["placement"] = Str(proc, "placement"), ["processShare"] = Str(proc, "processShare"), ["stopped"] = false, ["occupants"] = OccupantRefs(remaining, null) };
        }
        // Stopped rows, including ones already stopped in the input, are dropped from the returned
        // store.
        store.Processes = store.Processes.Where(item => !Flag(item, "stopped", false)).ToList();
        // Only bindings of the same package are checked against the removed ones.
        var surviving = store.Bindings.Where(item => Str(item, "packageId") == ctx.Package.PackageId).ToList();
        // Blocks when a surviving binding shares any credential, cursor or health key with a
        // removed one, so removal cannot leave keys in use by another occupant.
        if (surviving.Any(item => removed.Any(row => Str(row, "credentialKey") == Str(item, "credentialKey") || Str(row, "cursorKey") == Str(item, "cursorKey") || Str(row, "healthKey") == Str(item, "healthKey"))))
        {
            return Blocked("cross_account_leak", "/store/bindings", "Eviction must not leave another occupant with the removed isolation keys.", null, null);
        }
        // These layer values describe the eviction outcome rather than checks made here: the layer
        // the command revokes is marked deny and the process layer reads "spawn" only when a
        // process stopped and none stays occupied.
        var layers = new JsonObject { ["packageInstallation"] = "allow", ["digestProcess"] = stopped && process is null ? "spawn" : "reuse", ["serviceActivation"] = "allow", ["appEntitlement"] = ctx.Command == "evict-app" ? "deny" : "allow", ["accountAdmission"] = ctx.Command == "evict-account" ? "deny" : "allow", ["contributionBinding"] = ctx.Command == "unbind" ? "deny" : "allow", ["placement"] = "allow" };
        // Binding id lists are sorted ordinally so output is stable; applicationId is null for
        // account evictions even when the caller gave one.
        var eviction = new JsonObject { ["command"] = ctx.Command, ["accountId"] = ctx.Caller.AccountId, ["applicationId"] = ctx.Command == "evict-account" ? null : ctx.Caller.ApplicationId, ["removedBindings"] = StringArray(removed.Select(item => Str(item, "bindingId")).Where(id => id is not null).Select(id => id!).OrderBy(id => id, StringComparer.Ordinal)), ["remainingBindings"] = StringArray(surviving.Select(item => Str(item, "bindingId")).Where(id => id is not null).Select(id => id!).OrderBy(id => id, StringComparer.Ordinal)), ["processStopped"] = stopped && process is null };
        return Succeeded("evicted", layers, process, null, null, eviction, SortStore(store));
    }

    /// <summary>
    /// Requires an object with a valid packageId and digest; version is optional and installed
    /// defaults to true.
    /// </summary>
    private static bool TryReadPackage(JsonElement document, out PackageSpec pkg, out ExtensionSharedServiceScopeResolution? error)
    {
        pkg = null!; error = null;
        if (!document.TryGetProperty("package", out var raw) || raw.ValueKind != JsonValueKind.Object) { error = Blocked("not_object", "/package", "Package must be an object."); return false; }
        var unknown = Unknown(raw, PackageKeys);
        if (unknown is not null) { error = Blocked("unknown_field", "/package/" + unknown, $"Unknown field {unknown}."); return false; }
        var packageId = Str(raw, "packageId");
        if (packageId is null || !PackageIdPattern.IsMatch(packageId)) { error = Blocked("invalid_package_id", "/package/packageId", "Package id must be a lowercase dotted identifier."); return false; }
        var digest = Str(raw, "digest");
        if (digest is null || !DigestPattern.IsMatch(digest)) { error = Blocked("invalid_digest", "/package/digest", "Package digest must be sha256:<64 hex>."); return false; }
        // Flag counts any installed value other than false or null as true.
        pkg = new PackageSpec(packageId, Str(raw, "version"), digest, Flag(raw, "installed", true));
        return true;
    }

    /// <summary>
    /// Parses the primary contribution and any extra ones only to collect their ids; the extras'
    /// other fields are validated but discarded.
    /// </summary>
    private static bool TryReadContribution(JsonElement document, out ContributionSpec contribution, out HashSet<string> declaredIds, out ExtensionSharedServiceScopeResolution? error)
    {
        contribution = null!; declaredIds = new HashSet<string>(StringComparer.Ordinal); error = null;
        if (!document.TryGetProperty("contribution", out var raw) || raw.ValueKind != JsonValueKind.Object) { error = Blocked("not_object", "/contribution", "Contribution must be an object."); return false; }
        if (!TryParseContribution(raw, "/contribution", out contribution, out error)) return false;
        declaredIds.Add(contribution.Id);
        // A "contributions" value that is not an array is ignored rather than rejected.
        if (document.TryGetProperty("contributions", out var raws) && raws.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in raws.EnumerateArray())
            {
                if (!TryParseContribution(item, $"/contributions/{index}", out var extra, out error)) return false;
                declaredIds.Add(extra.Id);
                index++;
            }
        }
        return true;
    }

    /// <summary>
    /// Validates one contribution object and fills defaults; pointer prefixes every error path, for
    /// example "/contributions/2/id".
    /// </summary>
    private static bool TryParseContribution(JsonElement raw, string pointer, out ContributionSpec contribution, out ExtensionSharedServiceScopeResolution? error)
    {
        contribution = null!; error = null;
        if (raw.ValueKind != JsonValueKind.Object) { error = Blocked("not_object", pointer, "Contribution must be an object."); return false; }
        var unknown = Unknown(raw, ContributionKeys);
        if (unknown is not null) { error = Blocked("unknown_field", pointer + "/" + unknown, $"Unknown field {unknown}."); return false; }
        var id = Str(raw, "id");
        if (id is null || !LocalIdPattern.IsMatch(id)) { error = Blocked("invalid_contribution_id", pointer + "/id", "Contribution id must be package-local."); return false; }
        // A non-service kind is reported as undeclared_contribution with the binding layer denied,
        // not as an unknown field.
        var kind = Str(raw, "kind") ?? "backgroundServices";
        if (!ServiceKinds.Contains(kind)) { error = Blocked("undeclared_contribution", pointer + "/kind", $"Contribution {id} is not a background service.", new JsonObject { ["contributionId"] = id, ["kind"] = kind }, new JsonObject { ["contributionBinding"] = "deny" }); return false; }
        var archetype = Str(raw, "archetype") ?? "event-handler";
        if (!Archetypes.Contains(archetype)) { error = Blocked("unknown_field", pointer + "/archetype", $"Unknown archetype {archetype}."); return false; }
        var cell = Str(raw, "cell");
        if (cell is null || !Cells.Contains(cell)) { error = Blocked("placement_mismatch", pointer + "/cell", "Contribution must declare a placement cell."); return false; }
        // Defaults to "none", the narrowest process sharing.
        var share = Str(raw, "processShare") ?? "none";
        if (!ProcessShare.Contains(share)) { error = Blocked("unknown_field", pointer + "/processShare", $"Unknown processShare {share}."); return false; }
        // Defaults to 8 when absent or null; 0, 65, 1.5 or a string are blocked as quota_exceeded.
        var quota = 8;
        if (raw.TryGetProperty("quota", out var q) && q.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) && (q.ValueKind != JsonValueKind.Number || !q.TryGetInt32(out quota) || quota < 1 || quota > 64)) { error = Blocked("quota_exceeded", pointer + "/quota", "Quota must be an integer from 1 to 64."); return false; }
        var apps = new List<string>();
        if (raw.TryGetProperty("targetApplications", out var raws) && raws.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in raws.EnumerateArray())
            {
                var app = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                // Each entry must be a string matching AppIdPattern; a non-string entry is
                // reported at its own index.
                if (app is null || !AppIdPattern.IsMatch(app) || app.Contains('*')) { error = Blocked("invalid_application_id", $"{pointer}/targetApplications/{index}", "targetApplications must be exact app.* identifiers."); return false; }
                apps.Add(app);
                index++;
            }
        }
        // Sorted so the contribution's app list does not depend on input order.
        apps.Sort(StringComparer.Ordinal);
        if (!TryReadIsolation(raw, pointer + "/isolation", out var isolation, out error)) return false;
        // Activation defaults to "grant" and is carried on the record but not read by the
        // resolver.
        contribution = new ContributionSpec(id, kind, archetype, Str(raw, "activation") ?? "grant", cell, quota, share, apps, isolation);
        return true;
    }

    /// <summary>
    /// Defaults isolate credentials, cursors and health per binding and state per account; absent
    /// or null isolation keeps these defaults.
    /// </summary>
    private static bool TryReadIsolation(JsonElement raw, string pointer, out IsolationSpec isolation, out ExtensionSharedServiceScopeResolution? error)
    {
        isolation = new IsolationSpec("binding", "binding", "binding", "account"); error = null;
        if (!raw.TryGetProperty("isolation", out var value) || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return true;
        if (value.ValueKind != JsonValueKind.Object) { error = Blocked("not_object", pointer, "Isolation must be an object."); return false; }
        var unknown = Unknown(value, IsolationKeys);
        if (unknown is not null) { error = Blocked("unknown_field", pointer + "/" + unknown, $"Unknown field {unknown}."); return false; }
        var credentials = isolation.Credentials; var cursors = isolation.Cursors; var health = isolation.Health; var state = isolation.State;
        foreach (var field in IsolationFields)
        {
            var scope = Str(value, field);
            if (scope is null) continue;
            // Scopes that would share a value across a reused process are isolation_required,
            // while other unknown values are unknown_field.
            if (scope is "process" or "shared" or "digest") { error = Blocked("isolation_required", pointer + "/" + field, $"{field} cannot be shared on a reused service process.", new JsonObject { ["field"] = field }, new JsonObject { ["digestProcess"] = "deny" }); return false; }
            if (!IsolationScopes.Contains(scope)) { error = Blocked("unknown_field", pointer + "/" + field, $"Unknown isolation scope {scope}."); return false; }
            // Only state may widen to "account"; credentials, cursors and health must stay
            // "binding".
            if (field != "state" && scope != "binding") { error = Blocked("isolation_required", pointer + "/" + field, $"{field} must remain isolated per binding.", new JsonObject { ["field"] = field }, new JsonObject { ["digestProcess"] = "deny" }); return false; }
            if (field == "credentials") credentials = scope;
            else if (field == "cursors") cursors = scope;
            else if (field == "health") health = scope;
            else state = scope;
        }
        isolation = new IsolationSpec(credentials, cursors, health, state);
        return true;
    }

    /// <summary>
    /// Reads the caller record; required fields depend on the command, and every id given is
    /// checked against its pattern.
    /// </summary>
    private static bool TryReadCaller(JsonElement document, string command, out CallerSpec caller, out ExtensionSharedServiceScopeResolution? error)
    {
        caller = null!; error = null;
        if (!document.TryGetProperty("caller", out var raw) || raw.ValueKind != JsonValueKind.Object) { error = Blocked("not_object", "/caller", "Caller must be an object."); return false; }
        var unknown = Unknown(raw, CallerKeys);
        if (unknown is not null) { error = Blocked("unknown_field", "/caller/" + unknown, $"Unknown field {unknown}."); return false; }
        var accountId = Str(raw, "accountId");
        if (accountId is null || !AccountIdPattern.IsMatch(accountId)) { error = Blocked("invalid_account_id", "/caller/accountId", "Account id is required."); return false; }
        var applicationId = Str(raw, "applicationId");
        // Every command but evict-account needs an application id; evict-account may omit it.
        if (command is "bind" or "inspect" or "evict-app" or "unbind" && (applicationId is null || !AppIdPattern.IsMatch(applicationId))) { error = Blocked("invalid_application_id", "/caller/applicationId", "Calling application id is required."); return false; }
        // An application id given to evict-account must still be valid.
        if (applicationId is not null && !AppIdPattern.IsMatch(applicationId)) { error = Blocked("invalid_application_id", "/caller/applicationId", "Calling application id is invalid."); return false; }
        var contributionId = Str(raw, "contributionId");
        if (contributionId is not null && !LocalIdPattern.IsMatch(contributionId)) { error = Blocked("invalid_contribution_id", "/caller/contributionId", "Contribution id must be package-local."); return false; }
        var placement = Str(raw, "placement");
        if (placement is not null && !Cells.Contains(placement)) { error = Blocked("placement_mismatch", "/caller/placement", $"Unknown placement {placement}."); return false; }
        caller = new CallerSpec(accountId, applicationId, contributionId, placement, Str(raw, "principalKind"), Str(raw, "principalId"), Str(raw, "processId"), Str(raw, "grantId"), Str(raw, "bindingId"));
        return true;
    }

    /// <summary>
    /// A missing or null store yields six empty lists, so a bind then fails at the installation
    /// layer.
    /// </summary>
    private static bool TryReadStore(JsonElement document, out StoreState store, out ExtensionSharedServiceScopeResolution? error)
    {
        store = new StoreState(); error = null;
        // Store lists that are missing or not arrays also become empty via Objects.
        if (!document.TryGetProperty("store", out var raw) || raw.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return true;
        if (raw.ValueKind != JsonValueKind.Object) { error = Blocked("not_object", "/store", "Store must be an object."); return false; }
        var unknown = Unknown(raw, StoreKeys);
        if (unknown is not null) { error = Blocked("unknown_field", "/store/" + unknown, $"Unknown field {unknown}."); return false; }
        store = new StoreState { Installs = Objects(raw, "installs"), Processes = Objects(raw, "processes"), Activations = Objects(raw, "activations"), Entitlements = Objects(raw, "entitlements"), Admissions = Objects(raw, "admissions"), Bindings = Objects(raw, "bindings") };
        return true;
    }

    /// <summary>
    /// Depth-first scan returning the first fetch or execute key found, with its JSON pointer built
    /// from property names and array indexes.
    /// </summary>
    private static ExtensionSharedServiceScopeResolution? FindForbidden(JsonElement value, string pointer)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in value.EnumerateArray())
            {
                var nested = FindForbidden(item, $"{pointer}/{index}");
                if (nested is not null) return nested.Value;
                index++;
            }
            return null;
        }
        if (value.ValueKind != JsonValueKind.Object) return null;
        foreach (var property in value.EnumerateObject())
        {
            // Root-level vector keys and their contents are not scanned at all.
            if (pointer == "" && VectorKeys.Contains(property.Name)) continue;
            var child = pointer == "" ? "/" + property.Name : pointer + "/" + property.Name;
            if (FetchKeys.Contains(property.Name)) return Blocked("fetch_forbidden", child, "Shared service scope cannot fetch package content.");
            // Execute names are only rejected below the root here; at the root they are caught by
            // the field loop in Resolve.
            if (ExecuteKeys.Contains(property.Name) && pointer != "") return Blocked("execute_forbidden", child, "Shared service scope cannot execute package code.");
            var nested = FindForbidden(property.Value, child);
            if (nested is not null) return nested.Value;
        }
        return null;
    }

    /// <summary>
    /// Checks the four share flags on the request root first and then on the caller; the first true
    /// flag is reported with the process layer denied.
    /// </summary>
    private static ExtensionSharedServiceScopeResolution? FindSharingFlag(JsonElement document)
    {
        foreach (var flag in ShareFlags)
            if (document.TryGetProperty(flag, out var value) && value.ValueKind == JsonValueKind.True)
                return Blocked("isolation_required", "/" + flag, IsolationMessage(flag), new JsonObject { ["field"] = flag }, new JsonObject { ["digestProcess"] = "deny" });
        if (document.TryGetProperty("caller", out var caller) && caller.ValueKind == JsonValueKind.Object)
        {
            foreach (var flag in ShareFlags)
                if (caller.TryGetProperty(flag, out var value) && value.ValueKind == JsonValueKind.True)
                    return Blocked("isolation_required", "/caller/" + flag, IsolationMessage(flag), new JsonObject { ["field"] = flag }, new JsonObject { ["digestProcess"] = "deny" });
        }
        return null;
    }

    /// <summary>
    /// Any flag not matched above, which here can only be shareState, gets the durable-state
    /// message.
    /// </summary>
    private static string IsolationMessage(string flag) => flag switch
    {
        "shareCredentials" => "Credentials cannot be shared across a reused service process.",
        "shareCursors" => "Cursors cannot be shared across a reused service process.",
        "shareHealth" => "Health cannot be shared across a reused service process.",
        _ => "Durable state cannot be shared across accounts or a reused service process."
    };

    /// <summary>
    /// A row matches when account, app and package equal the caller's, it is not disabled, and any
    /// digest or contribution it names equals the request's.
    /// </summary>
    private static bool EntitlementMatches(JsonObject item, CallerSpec caller, PackageSpec pkg, ContributionSpec contribution, int now)
    {
        if (Str(item, "accountId") != caller.AccountId) return false;
        if (Str(item, "applicationId") != caller.ApplicationId) return false;
        if (Str(item, "packageId") != pkg.PackageId) return false;
        if (!Flag(item, "enabled", true)) return false;
        // A missing packageDigest or contributionId on the row makes the entitlement apply to
        // every digest or contribution.
        var itemDigest = Str(item, "packageDigest");
        if (itemDigest is not null && itemDigest != pkg.Digest) return false;
        var itemContribution = Str(item, "contributionId");
        if (itemContribution is not null && itemContribution != contribution.Id) return false;
        // A row with no expiresAt, or one that is not an integer, never expires; with now 100,
        // expiresAt 101 matches and 100 does not.
        return !item.TryGetPropertyValue("expiresAt", out var expiry) || expiry is not JsonValue jsonValue || !jsonValue.TryGetValue<int>(out var value) || value > now;
    }

    /// <summary>
    /// Blocks attempts to take isolation keys or a principal from a binding owned by another
    /// account or app.
    /// </summary>
    private static ExtensionSharedServiceScopeResolution? DetectLeak(ScopeContext ctx, PackageSpec pkg, ContributionSpec contribution)
    {
        // Every named source binding must exist in the store and belong to the caller's account
        // and app.
        foreach (var bindingId in new[] { ctx.CredentialsFromBindingId, ctx.CursorFromBindingId, ctx.HealthFromBindingId }.Where(id => id is not null).Cast<string>())
        {
            var row = ctx.Store.Bindings.FirstOrDefault(item => Str(item, "bindingId") == bindingId);
            if (row is null) return Blocked("binding_missing", "/credentialsFromBindingId", $"Binding {bindingId} is not present.", new JsonObject { ["bindingId"] = bindingId }, new JsonObject { ["digestProcess"] = "deny" });
            if (Str(row, "accountId") != ctx.Caller.AccountId || Str(row, "applicationId") != ctx.Caller.ApplicationId)
                return Blocked("cross_account_leak", "/credentialsFromBindingId", "Caller cannot reuse another account or app isolation keys.", new JsonObject { ["bindingId"] = bindingId, ["accountId"] = Str(row, "accountId"), ["applicationId"] = Str(row, "applicationId") }, new JsonObject { ["digestProcess"] = "deny" });
        }
        // Only a caller presenting itself as an extension service with a principal id is checked
        // here.
        if (ctx.Caller.PrincipalKind == "extension-service" && ctx.Caller.PrincipalId is not null)
        {
            var own = ScopeId("xsvc_", ctx.Caller.AccountId, ctx.Caller.ApplicationId, contribution.Id, pkg.Digest);
            if (ctx.Caller.PrincipalId != own)
            {
                // A foreign principal is blocked only when an existing binding holds it for
                // another account or app; a principal id absent from the store passes.
                var owner = ctx.Store.Bindings.FirstOrDefault(item => Str(item, "principalId") == ctx.Caller.PrincipalId);
                if (owner is not null && (Str(owner, "accountId") != ctx.Caller.AccountId || Str(owner, "applicationId") != ctx.Caller.ApplicationId))
                    return Blocked("cross_account_leak", "/caller/principalId", "Caller cannot reuse another account or app isolation keys.", new JsonObject { ["principalId"] = ctx.Caller.PrincipalId }, new JsonObject { ["digestProcess"] = "deny" });
            }
        }
        return null;
    }

    /// <summary>
    /// Decides whether a live stored process may host this caller under the given share mode.
    /// </summary>
    private static bool ProcessEligible(JsonObject process, string share, CallerSpec caller, string digest, string placement, string contributionId)
    {
        if (Str(process, "digest") != digest || Str(process, "placement") != placement || Flag(process, "stopped", false)) return false;
        // For "none" and "account" the stored id must equal the id derived for this caller;
        // "account" also requires the row itself to be an account-shared process.
        if (share == "none") return Str(process, "processId") == ProcessIdFor("none", digest, placement, caller, contributionId);
        if (share == "account") return Str(process, "processShare") == "account" && Str(process, "processId") == ProcessIdFor("account", digest, placement, caller, contributionId);
        // Any digest-shared process with the right digest and placement qualifies.
        return Str(process, "processShare") == "digest";
    }

    /// <summary>
    /// The share mode is part of the hash input, so the three modes never produce the same id for
    /// the same digest and placement.
    /// </summary>
    private static string ProcessIdFor(string share, string digest, string placement, CallerSpec caller, string contributionId)
        => share == "digest" ? ScopeId("proc_", digest, placement, "digest") : share == "account" ? ScopeId("proc_", digest, placement, "account", caller.AccountId) : ScopeId("proc_", digest, placement, "none", caller.AccountId, caller.ApplicationId, contributionId);

    /// <summary>
    /// Builds the four isolation entries; every key is derived, and each is marked as not shared.
    /// </summary>
    private static JsonObject IsolationBundle(ContributionSpec contribution, string bindingId, string accountId, string digest, string contributionId)
    {
        // Account-scoped state hashes account, digest and contribution, so two apps of one account
        // share the state key; binding-scoped state hashes the binding id and is unique per
        // binding.
        var stateKey = contribution.Isolation.State == "account" ? ScopeId("stte_", accountId, digest, contributionId) : ScopeId("stte_", bindingId);
        return new JsonObject { ["credentials"] = IsolationNode("binding", ScopeId("cred_", bindingId)), ["cursors"] = IsolationNode("binding", ScopeId("curs_", bindingId)), ["health"] = IsolationNode("binding", ScopeId("hlth_", bindingId)), ["state"] = IsolationNode(contribution.Isolation.State, stateKey) };
    }

    /// <summary>
    /// The shared flag is always false, since the validation rules reject every shared scope.
    /// </summary>
    private static JsonObject IsolationNode(string scope, string key) => new() { ["scope"] = scope, ["shared"] = false, ["key"] = key };

    /// <summary>
    /// Reduces bindings to their id fields, optionally adds one more if its binding id is not
    /// present, and sorts the result by binding id.
    /// </summary>
    private static JsonArray OccupantRefs(IEnumerable<JsonObject> occupants, JsonObject? extra)
    {
        var list = occupants.Select(item => new JsonObject { ["bindingId"] = Str(item, "bindingId"), ["accountId"] = Str(item, "accountId"), ["applicationId"] = Str(item, "applicationId"), ["principalId"] = Str(item, "principalId"), ["grantId"] = Str(item, "grantId") }).ToList();
        if (extra is not null && list.All(item => Str(item, "bindingId") != Str(extra, "bindingId"))) list.Add(new JsonObject { ["bindingId"] = Str(extra, "bindingId"), ["accountId"] = Str(extra, "accountId"), ["applicationId"] = Str(extra, "applicationId"), ["principalId"] = Str(extra, "principalId"), ["grantId"] = Str(extra, "grantId") });
        var array = new JsonArray();
        foreach (var item in list.OrderBy(item => Str(item, "bindingId"), StringComparer.Ordinal)) array.Add(item);
        return array;
    }

    /// <summary>
    /// Finds the process row by id or appends a new one, then merges the binding id into its
    /// sorted, duplicate-free bindingIds list.
    /// </summary>
    private static void UpsertProcess(StoreState store, JsonObject process, string bindingId)
    {
        var row = store.Processes.FirstOrDefault(item => Str(item, "processId") == Str(process, "processId"));
        if (row is null)
        {
            row = new JsonObject { ["processId"] = Str(process, "processId"), ["digest"] = Str(process, "digest"), ["packageId"] = Str(process, "packageId"), ["placement"] = Str(process, "placement"), ["processShare"] = Str(process, "processShare"), ["stopped"] = false, ["bindingIds"] = new JsonArray() };
            store.Processes.Add(row);
        }
        // Clears stopped on a row found in any state, reviving a process that had been stopped.
        row["stopped"] = false;
        // The SortedSet drops a binding id already present, so a rebind leaves the list unchanged.
        var bindingIds = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var value in (row["bindingIds"] as JsonArray ?? new JsonArray()).Where(item => item is not null)) bindingIds.Add(value!.GetValue<string>());
        bindingIds.Add(bindingId);
        var array = new JsonArray();
        foreach (var value in bindingIds) array.Add(value);
        row["bindingIds"] = array;
    }

    /// <summary>
    /// Sorts each list in place with ordinal keys so output does not depend on input order; rows
    /// with equal keys keep their relative order.
    /// </summary>
    private static StoreState SortStore(StoreState store)
    {
        store.Installs = store.Installs.OrderBy(item => Str(item, "packageId") + ":" + Str(item, "digest"), StringComparer.Ordinal).ToList();
        store.Processes = store.Processes.OrderBy(item => Str(item, "processId"), StringComparer.Ordinal).ToList();
        store.Activations = store.Activations.OrderBy(item => Str(item, "packageId") + ":" + Str(item, "contributionId"), StringComparer.Ordinal).ToList();
        store.Entitlements = store.Entitlements.OrderBy(item => Str(item, "accountId") + ":" + Str(item, "applicationId"), StringComparer.Ordinal).ToList();
        store.Admissions = store.Admissions.OrderBy(item => Str(item, "accountId") + ":" + Str(item, "packageId"), StringComparer.Ordinal).ToList();
        store.Bindings = store.Bindings.OrderBy(item => Str(item, "bindingId"), StringComparer.Ordinal).ToList();
        return store;
    }

    /// <summary>
    /// Deep copy of every list, so changes to the result cannot reach the caller's snapshot.
    /// </summary>
    private static StoreState CloneStore(StoreState store) => new()
    {
        Installs = store.Installs.Select(CloneObj).ToList(),
        Processes = store.Processes.Select(CloneObj).ToList(),
        Activations = store.Activations.Select(CloneObj).ToList(),
        Entitlements = store.Entitlements.Select(CloneObj).ToList(),
        Admissions = store.Admissions.Select(CloneObj).ToList(),
        Bindings = store.Bindings.Select(CloneObj).ToList()
    };

    /// <summary>
    /// Round-tripping through JSON text gives a node with no parent and no shared children.
    /// </summary>
    private static JsonObject CloneObj(JsonObject item) => JsonNode.Parse(item.ToJsonString())!.AsObject();

    /// <summary>
    /// Builds the store object returned in every successful resolution.
    /// </summary>
    private static JsonObject StoreNode(StoreState store) => new()
    {
        ["installs"] = ToArray(store.Installs),
        ["processes"] = ToArray(store.Processes),
        ["activations"] = ToArray(store.Activations),
        ["entitlements"] = ToArray(store.Entitlements),
        ["admissions"] = ToArray(store.Admissions),
        ["bindings"] = ToArray(store.Bindings)
    };

    /// <summary>
    /// Each item is cloned because a JsonNode can have only one parent, and the store lists keep
    /// their own nodes.
    /// </summary>
    private static JsonArray ToArray(List<JsonObject> items) { var array = new JsonArray(); foreach (var item in items) array.Add(item.DeepClone()); return array; }

    private static JsonArray StringArray(IEnumerable<string> items) { var array = new JsonArray(); foreach (var item in items) array.Add(item); return array; }

    /// <summary>
    /// Starting point for every layer report: all seven layers begin as "not_evaluated".
    /// </summary>
    private static JsonObject EmptyLayers() => new()
    {
        ["packageInstallation"] = "not_evaluated",
        ["digestProcess"] = "not_evaluated",
        ["serviceActivation"] = "not_evaluated",
        ["appEntitlement"] = "not_evaluated",
        ["accountAdmission"] = "not_evaluated",
        ["contributionBinding"] = "not_evaluated",
        ["placement"] = "not_evaluated"
    };

    /// <summary>
    /// Converts every output node to a JsonElement; error fields are null on success.
    /// </summary>
    private static ExtensionSharedServiceScopeResolution Succeeded(string status, JsonObject layers, JsonObject? process, JsonObject? binding, JsonObject? isolation, JsonObject? eviction, StoreState store)
    {
        EnsureLayers(layers);
        return new ExtensionSharedServiceScopeResolution(true, status, null, null, null, null, El(layers), process is null ? null : El(process), binding is null ? null : El(binding), isolation is null ? null : El(isolation), eviction is null ? null : El(eviction), El(StoreNode(store)));
    }

    /// <summary>
    /// Error details come from extra, with code, pointer and message written over any keys of the
    /// same names; result fields are null.
    /// </summary>
    private static ExtensionSharedServiceScopeResolution Blocked(string code, string pointer, string message, JsonObject? extra = null, JsonObject? layers = null)
    {
        var errorNode = extra ?? new JsonObject();
        errorNode["code"] = code; errorNode["pointer"] = pointer; errorNode["message"] = message;
        // Partial layer objects are filled so every blocked result reports all seven layers.
        var layersNode = layers ?? EmptyLayers(); EnsureLayers(layersNode);
        return new ExtensionSharedServiceScopeResolution(false, "blocked", code, pointer, message, El(errorNode), El(layersNode), null, null, null, null, null);
    }

    /// <summary>
    /// Adds any of the seven layer keys that are missing, keeping values already set.
    /// </summary>
    private static void EnsureLayers(JsonObject layers)
    {
        foreach (var key in new[] { "packageInstallation", "digestProcess", "serviceActivation", "appEntitlement", "accountAdmission", "contributionBinding", "placement" })
            if (!layers.ContainsKey(key)) layers[key] = "not_evaluated";
    }

    /// <summary>
    /// Serializes and parses the node, then clones the root so the element stays valid after the
    /// document is disposed.
    /// </summary>
    private static JsonElement El(JsonNode node)
    {
        using var doc = JsonDocument.Parse(node.ToJsonString());
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Parses each object in the named array into a new JsonObject; non-object items are skipped.
    /// </summary>
    private static List<JsonObject> Objects(JsonElement obj, string name)
    {
        var list = new List<JsonObject>();
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in value.EnumerateArray()) if (item.ValueKind == JsonValueKind.Object) list.Add(JsonNode.Parse(item.GetRawText())!.AsObject());
        return list;
    }

    /// <summary>
    /// Returns the first property name not in the allowed set, in document order, or null when all
    /// are allowed.
    /// </summary>
    private static string? Unknown(JsonElement obj, HashSet<string> allowed)
    {
        foreach (var property in obj.EnumerateObject()) if (!allowed.Contains(property.Name)) return property.Name;
        return null;
    }

    /// <summary>
    /// Returns null for a missing property and for any value that is not a JSON string.
    /// </summary>
    private static string? Str(JsonElement obj, string name) => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Same rule for mutable nodes: a number or bool under the name yields null.
    /// </summary>
    private static string? Str(JsonObject obj, string name) => obj.TryGetPropertyValue(name, out var node) && node is JsonValue value && value.TryGetValue<string>(out var result) ? result : null;

    /// <summary>
    /// Missing or null yields the default; only literal false is false, so a string or number
    /// counts as true.
    /// </summary>
    private static bool Flag(JsonElement obj, string name, bool defaultTrue = true) => !obj.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? defaultTrue : value.ValueKind != JsonValueKind.False;

    /// <summary>
    /// Missing or null yields the default, a bool its own value, and any other value type the
    /// default.
    /// </summary>
    private static bool Flag(JsonObject obj, string name, bool defaultTrue = true) => !obj.TryGetPropertyValue(name, out var node) || node is null ? defaultTrue : node is JsonValue value && value.TryGetValue<bool>(out var result) ? result : defaultTrue;

    /// <summary>
    /// Parsed package; Installed comes from the request and is checked together with the store's
    /// install rows.
    /// </summary>
    private sealed record PackageSpec(string PackageId, string? Version, string Digest, bool Installed);

    private sealed record IsolationSpec(string Credentials, string Cursors, string Health, string State);

    /// <summary>
    /// Parsed contribution with defaults applied; TargetApplications is sorted ordinally.
    /// </summary>
    private sealed record ContributionSpec(string Id, string Kind, string Archetype, string Activation, string Cell, int Quota, string ProcessShare, List<string> TargetApplications, IsolationSpec Isolation);

    /// <summary>
    /// Only AccountId is required for every command; the other fields are optional claims checked
    /// during resolution.
    /// </summary>
    private sealed record CallerSpec(string AccountId, string? ApplicationId, string? ContributionId, string? Placement, string? PrincipalKind, string? PrincipalId, string? ProcessId, string? GrantId, string? BindingId);

    /// <summary>
    /// Mutable lists of store rows; the eviction path replaces whole lists, so the setters are
    /// needed.
    /// </summary>
    private sealed class StoreState
    {
        public List<JsonObject> Installs { get; set; } = [];
        public List<JsonObject> Processes { get; set; } = [];
        public List<JsonObject> Activations { get; set; } = [];
        public List<JsonObject> Entitlements { get; set; } = [];
        public List<JsonObject> Admissions { get; set; } = [];
        public List<JsonObject> Bindings { get; set; } = [];
    }

    /// <summary>
    /// Everything one resolution needs, built once in Resolve and passed to the bind or evict path.
    /// </summary>
    private sealed record ScopeContext(string Command, PackageSpec Package, ContributionSpec Contribution, HashSet<string> DeclaredIds, CallerSpec Caller, StoreState Store, int Now, string? ReuseProcessId, string? CredentialsFromBindingId, string? CursorFromBindingId, string? HealthFromBindingId);
}
