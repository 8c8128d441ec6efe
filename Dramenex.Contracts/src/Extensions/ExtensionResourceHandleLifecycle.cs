/*
 * Applies one JSON command at a time to an in-memory set of resource handle records and returns
 * either a guest-facing view or a blocked result with a code, JSON pointer and message. Apply
 * works through a fixed order: it scans for forbidden keys, checks the top-level fields, parses
 * now and ttl, and may load a supplied store. It then scans for leaked material, reads package and
 * caller into a Context, enforces audit fields and dispatches to a per-command handler. Each
 * handler that changes a record appends an audit entry and saves a snapshot as the store's
 * checkpoint. Succeeded filters the result to the caller and blocks it if host material or
 * secret-shaped text would reach the guest.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

public static class ExtensionResourceHandleLifecycle
{
    /// <summary>
    /// Literal searched for, by ordinal match, in scanned request strings, scopes and guest output;
    /// any hit is reported as secret_in_guest alongside SecretShape matches.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex2018canaryNEVER";
    /// <summary>
    /// Prefix of every id produced by HandleIdFor; TryReadHandleRef rejects handle ids that lack
    /// it, and AppendAudit swaps it for "rha_" to form audit ids.
    /// </summary>
    public const string HandlePrefix = "exrh_";
    /// <summary>
    /// Sent in every guest handle view, and in the stub view that Succeeded builds when there is no
    /// record.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// Cap on the store's audit list; AppendAudit drops the oldest entries beyond it, so a 65th
    /// entry removes the first one.
    /// </summary>
    public const int AuditLimit = 64;
    /// <summary>
    /// Accepted values of resource.kind; each one has matching entries in ScopeKeysByKind and
    /// RequiredScopeByKind, which are indexed without a missing-key check.
    /// </summary>
    public static readonly string[] Kinds = ["secret", "file", "directory", "provider-account", "device", "network"];
    /// <summary>
    /// The identifier patterns below share one form: a leading lowercase letter or digit followed
    /// by 1 to 127 more characters, giving a length of 2 to 128. They differ only in which
    /// punctuation is allowed after the first character.
    /// </summary>
    static readonly Regex PackageIdPattern = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    static readonly Regex AccountIdPattern = new("^[a-z0-9][a-z0-9._-]{1,127}$", RegexOptions.Compiled);
    static readonly Regex AppIdPattern = new("^app\\.[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    static readonly Regex LocalIdPattern = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Requires the literal "sha256:" prefix followed by exactly 64 lowercase hex characters;
    /// uppercase hex fails.
    /// </summary>
    static readonly Regex DigestPattern = new("^sha256:[0-9a-f]{64}$", RegexOptions.Compiled);
    static readonly Regex ActorIdPattern = new("^[a-z0-9][a-z0-9._:-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Allows 1 to 64 characters, so a single-character version such as "1" passes.
    /// </summary>
    static readonly Regex VersionPattern = new("^[0-9A-Za-z][0-9A-Za-z.+_-]{0,63}$", RegexOptions.Compiled);
    static readonly Regex HostNamePattern = new("^[A-Za-z0-9][A-Za-z0-9.-]{0,253}$", RegexOptions.Compiled);
    /// <summary>
    /// Secret names in a scope must be upper-case identifiers, for example API_KEY; lowercase or
    /// mixed text is rejected before it can be stored.
    /// </summary>
    static readonly Regex SecretNamePattern = new("^[A-Z][A-Z0-9_]{0,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Matches token-like prefixes, PEM private key headers and bearer values, case-insensitively,
    /// anywhere in a string; used on request strings, scopes and serialized guest output.
    /// </summary>
    static readonly Regex SecretShape = new("sk_live_[A-Za-z0-9]+|ghp_[A-Za-z0-9]+|github_pat_[A-Za-z0-9_]+|gho_[A-Za-z0-9]+|xox[baprs]-|-----BEGIN [A-Z ]+PRIVATE KEY-----|bearer\\s+[A-Za-z0-9._\\-]+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches Windows drive and UNC paths, several Unix home and state directories, and database
    /// connection markers; a match anywhere in scanned text blocks the request as path_in_guest.
    /// </summary>
    static readonly Regex PathLeak = new("Data Source=|\\.sqlite\\b|celldb|Cell\\.Db|[A-Za-z]:\\\\[^\"\\s]*|\\\\\\\\[^\"\\s]+|/var/lib/|/tmp/dramenex|\\.dramenex[\\\\/]|/home/|/Users/", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Applied to audit reasons and to nested request strings; any angle bracket alone is enough to
    /// match.
    /// </summary>
    static readonly Regex UnsafeText = new("[<>]|javascript:|data:text/html|<script", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Every value accepted in the top-level command field; anything else is blocked as
    /// unknown_command before the store is touched.
    /// </summary>
    static readonly HashSet<string> Commands = new(StringComparer.Ordinal) { "issue", "inspect", "check", "use", "renew", "rotate", "revoke", "transfer", "move", "update", "list", "audit", "snapshot", "restart" };
    /// <summary>
    /// Commands that must carry a valid actor, a non-blank reason and a package version;
    /// RequireAudit enforces this before dispatch.
    /// </summary>
    static readonly HashSet<string> Audited = new(StringComparer.Ordinal) { "issue", "renew", "rotate", "revoke", "transfer", "move", "update" };
    /// <summary>
    /// Commands for which AuthorizeHandle may demand a matching generation; inspect and revoke are
    /// excluded again inside AuthorizeHandle.
    /// </summary>
    static readonly HashSet<string> NeedsHandle = new(StringComparer.Ordinal) { "inspect", "check", "use", "renew", "rotate", "revoke", "transfer", "move" };
    /// <summary>
    /// Top-level keys accepted in addition to RequestKeys; FindForbidden and FindGuestLeak skip
    /// their contents entirely.
    /// </summary>
    static readonly HashSet<string> VectorKeys = new(StringComparer.Ordinal) { "kind", "expected", "commands" };
    /// <summary>
    /// Only top-level keys of a request; any other key is reported as fetch_forbidden,
    /// execute_forbidden or unknown_field, depending on which set it falls in.
    /// </summary>
    static readonly HashSet<string> RequestKeys = new(StringComparer.Ordinal) { "command", "package", "caller", "actor", "reason", "resource", "handle", "handleId", "generation", "transfer", "ttl", "now", "store", "nextDigest" };
    static readonly HashSet<string> PackageKeys = new(StringComparer.Ordinal) { "packageId", "version", "digest" };
    static readonly HashSet<string> CallerKeys = new(StringComparer.Ordinal) { "accountId", "applicationId", "packageId", "contributionId", "placement", "actor", "reason", "principalId" };
    static readonly HashSet<string> ResourceKeys = new(StringComparer.Ordinal) { "kind", "scope", "host" };
    static readonly HashSet<string> HandleRefKeys = new(StringComparer.Ordinal) { "handleId", "generation" };
    static readonly HashSet<string> TransferKeys = new(StringComparer.Ordinal) { "placement", "contributionId" };
    /// <summary>
    /// The checkpoint field is accepted but TryReadStore never reads it.
    /// </summary>
    static readonly HashSet<string> StoreKeys = new(StringComparer.Ordinal) { "handles", "audit", "seq", "checkpoint" };
    /// <summary>
    /// Allowed keys of each restored handle record; audit entries in a restored store are not
    /// checked against any key list.
    /// </summary>
    static readonly HashSet<string> HandleRecordKeys = new(StringComparer.Ordinal) { "handleId", "generation", "kind", "status", "accountId", "applicationId", "packageId", "digest", "version", "contributionId", "placement", "scope", "host", "sideEffects", "staleReason", "lastMutation", "issuedAt", "updatedAt", "expiresAt", "actor", "reason", "resourceKey", "ttl" };
    /// <summary>
    /// Serves two roles: the only keys allowed inside a resource's host object, and keys that
    /// FindGuestLeak and HasHostKey treat as host material anywhere else.
    /// </summary>
    static readonly HashSet<string> HostKeys = new(StringComparer.Ordinal) { "path", "hostPath", "secret", "secretValue", "token", "material", "devicePath", "connectionString", "credential", "filePath", "directoryPath" };
    /// <summary>
    /// Per-kind whitelist of scope keys; TryReadScope turns the list into a set and rejects any
    /// other key under the scope.
    /// </summary>
    static readonly Dictionary<string, string[]> ScopeKeysByKind = new(StringComparer.Ordinal)
    {
        ["secret"] = ["names", "via"],
        ["file"] = ["label"],
        ["directory"] = ["label", "recursive"],
        ["provider-account"] = ["providerId", "accountAlias"],
        ["device"] = ["deviceId"],
        ["network"] = ["hosts", "methods"]
    };
    /// <summary>
    /// Keys a scope must contain after parsing; checked only after every present key has passed
    /// validation.
    /// </summary>
    static readonly Dictionary<string, string[]> RequiredScopeByKind = new(StringComparer.Ordinal)
    {
        ["secret"] = ["names"],
        ["file"] = ["label"],
        ["directory"] = ["label"],
        ["provider-account"] = ["providerId", "accountAlias"],
        ["device"] = ["deviceId"],
        ["network"] = ["hosts"]
    };
    /// <summary>
    /// Keys treated as attempts to fetch content; FindForbidden blocks them at any depth outside
    /// host and the vector keys.
    /// </summary>
    static readonly HashSet<string> FetchKeys = new(StringComparer.Ordinal) { "url", "git", "registry", "tarball", "href", "fetch", "download" };
    /// <summary>
    /// Keys treated as attempts to run code; at the root they are caught by Apply's key loop, and
    /// deeper down by FindForbidden.
    /// </summary>
    static readonly HashSet<string> ExecuteKeys = new(StringComparer.Ordinal) { "execute", "eval", "code", "wasm", "entry", "module", "spawn" };
    /// <summary>
    /// Compared case-insensitively, unlike the other key sets, so "Password" and "PASSWORD" both
    /// match.
    /// </summary>
    static readonly HashSet<string> SecretKeys = new(StringComparer.OrdinalIgnoreCase) { "authorization", "bearer", "token", "accesstoken", "refreshtoken", "password", "secret", "apikey", "cookie", "privatekey", "credential", "secretvalue" };

    private sealed record PackageSpec(string PackageId, string? Version, string? Digest);
    private sealed record CallerSpec(string AccountId, string ApplicationId, string ContributionId, string Placement, string? Actor, string? Reason);
    private sealed record ResourceSpec(string Kind, JsonObject Scope, JsonObject? Host);
    private sealed record HandleRef(string? HandleId, int? Generation);
    private sealed record TransferSpec(string? Placement, string? ContributionId);

    /// <summary>
    /// Parsed request state passed to every handler. The first group is fixed at construction,
    /// while Resource, Handle and Transfer stay settable because Apply fills them in only when
    /// those fields are present.
    /// </summary>
    private sealed class Context
    {
        public required string Command { get; init; }
        public required PackageSpec Package { get; init; }
        public required CallerSpec Caller { get; init; }
        public string? Actor { get; init; }
        public string? Reason { get; init; }
        public int Now { get; init; }
        public int? Ttl { get; init; }
        public string? NextDigest { get; init; }
        public ResourceSpec? Resource { get; set; }
        public HandleRef? Handle { get; set; }
        public TransferSpec? Transfer { get; set; }
    }

    /// <summary>
    /// Runs a single command against a fresh, empty store. Issued handles survive only through the
    /// store returned in the result, or through a store object passed to Apply.
    /// </summary>
    public static ExtensionResourceHandleLifecycleResult Evaluate(JsonElement document)
    {
        return Apply(new ExtensionResourceHandleStore(), document);
    }

    /// <summary>
    /// Each check returns at the first failure, and the order matters. The forbidden-key scan runs
    /// before the supplied store is restored, so a store never reaches the live object if the
    /// request carries fetch keys. Snapshot and restart need no package or caller. All Audited
    /// commands must pass RequireAudit before any handler runs.
    /// </summary>
    public static ExtensionResourceHandleLifecycleResult Apply(ExtensionResourceHandleStore store, JsonElement document)
    {
        if (document.ValueKind != JsonValueKind.Object) return Blocked("not_object", "/", "Resource handle command must be an object.");
        // Runs over the whole document, including the store payload, but skips host objects and
        // vector keys.
        var forbidden = FindForbidden(document, "");
        if (forbidden != null) return forbidden.GetValueOrDefault();
        // Root keys are checked one at a time: a root "url" yields fetch_forbidden, a root "eval"
        // yields execute_forbidden, and an unlisted key yields unknown_field.
        foreach (var key in document.EnumerateObject())
        {
            if (!VectorKeys.Contains(key.Name) && !RequestKeys.Contains(key.Name))
            {
                if (FetchKeys.Contains(key.Name)) return Blocked("fetch_forbidden", $"/{key.Name}", "Resource handles cannot fetch package content.");
                if (ExecuteKeys.Contains(key.Name)) return Blocked("execute_forbidden", $"/{key.Name}", "Resource handles cannot execute package code.");
                return Blocked("unknown_field", $"/{key.Name}", $"Unknown field {key.Name}.");
            }
        }
        var command = Str(document, "command");
        if (command == null || !Commands.Contains(command))
            return Blocked("unknown_command", "/command", $"Unknown resource-handle command {command}.".Trim());
        // A missing or null now counts as time 0; values above Int32 range fail TryGetInt32 and
        // are blocked.
        var now = 0;
        if (document.TryGetProperty("now", out var rawNow) && rawNow.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            if (rawNow.ValueKind != JsonValueKind.Number || !rawNow.TryGetInt32(out now) || now < 0)
                return Blocked("unknown_field", "/now", "now must be a non-negative integer.");
        }
        int? ttl = null;
        if (document.TryGetProperty("ttl", out var rawTtl) && rawTtl.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            if (rawTtl.ValueKind != JsonValueKind.Number || !rawTtl.TryGetInt32(out var ttlValue) || ttlValue < 0)
                return Blocked("unknown_field", "/ttl", "ttl must be a non-negative integer.");
            ttl = ttlValue;
        }
        // A store given as any non-object value is ignored without error, and the passed-in store
        // keeps its current contents.
        if (document.TryGetProperty("store", out var rawStore) && rawStore.ValueKind == JsonValueKind.Object)
        {
            if (!TryReadStore(rawStore, out var restored, out var storeError)) return storeError;
            store.Restore(restored);
        }
        // Runs after the store restore. It does not look inside "store" or "host", so those
        // payloads are left to the later checks in TryReadStore, TryReadResource and Succeeded.
        var leak = FindGuestLeak(document, "");
        if (leak != null) return leak.GetValueOrDefault();
        // Snapshot records the current state as the checkpoint. Restart restores whatever
        // checkpoint exists, including one taken automatically by an earlier mutating command.
        if (command == "snapshot") { store.Checkpoint = store.Snapshot(); return Succeeded("snapshotted", store); }
        if (command == "restart") { store.Restore(store.Checkpoint); return Succeeded("restarted", store); }
        if (!TryReadPackage(document, out var pkg, out var pkgError)) return pkgError;
        if (!TryReadCaller(document, pkg!, out var caller, out var callerError)) return callerError;
        var ctx = new Context
        {
            Command = command,
            Package = pkg!,
            Caller = caller!,
            Actor = ReadActor(document, caller!),
            Reason = ReadReason(document, caller!),
            Now = now,
            Ttl = ttl,
            NextDigest = Str(document, "nextDigest")
        };
        if (ctx.NextDigest != null && !DigestPattern.IsMatch(ctx.NextDigest))
            return Blocked("invalid_digest", "/nextDigest", "Package digest must be sha256:<64 hex>.");
        if (document.TryGetProperty("resource", out var rawResource))
        {
            if (!TryReadResource(rawResource, "/resource", out var resource, out var resourceError)) return resourceError;
            ctx.Resource = resource;
        }
        // Any one of the three keys is enough to build a handle reference. A request with none of
        // them leaves Handle null, and WithHandle then reports missing_handle.
        if (document.TryGetProperty("handle", out _) || document.TryGetProperty("handleId", out _) || document.TryGetProperty("generation", out _))
        {
            if (!TryReadHandleRef(document, out var handleRef, out var handleError)) return handleError;
            ctx.Handle = handleRef;
        }
        if (document.TryGetProperty("transfer", out var rawTransfer))
        {
            if (!TryReadTransfer(rawTransfer, out var transfer, out var transferError)) return transferError;
            ctx.Transfer = transfer;
        }
        if (Audited.Contains(command))
        {
            var auditBlock = RequireAudit(ctx);
            if (auditBlock != null) return auditBlock.GetValueOrDefault();
        }
        return command switch
        {
            "issue" => Issue(store, ctx),
            "list" => Succeeded("listed", store, ctx),
            "audit" => Succeeded("audited", store, ctx),
            "update" => UpdateDigest(store, ctx),
            "check" or "renew" or "move" or "rotate" or "revoke" or "inspect" or "use" or "transfer" => WithHandle(store, ctx),
            _ => Blocked("unknown_command", "/command", $"Unknown resource-handle command {command}.")
        };
    }

    /// <summary>
    /// Joins the parts with "|", hashes the UTF-8 bytes with SHA-256 and keeps the first 16
    /// lowercase hex characters. The result is always 21 characters long, for example "exrh_"
    /// followed by 16 hex digits. Identical parts always give the same id.
    /// </summary>
    public static string HandleIdFor(params string[] parts)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts)));
        var hex = Convert.ToHexString(bytes).ToLowerInvariant();
        return HandlePrefix + hex[..16];
    }

    /// <summary>
    /// Scans both structure and text. Any host-key or "host" property at any depth counts, as does
    /// any PathLeak or SecretShape match in the raw JSON, or the canary literal. A null input
    /// counts as exposing nothing.
    /// </summary>
    public static bool GuestViewExposesHostMaterial(JsonElement? guest)
    {
        if (!guest.HasValue) return false;
        var text = guest.Value.GetRawText();
        return HasHostKey(JsonNode.Parse(text)) || PathLeak.IsMatch(text) || SecretShape.IsMatch(text) || text.Contains(SecretCanary, StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds a stable text key from a kind and its scope. List scopes are joined in the order they
    /// are stored, and TryReadScope has already deduplicated and sorted them. For example, names
    /// ["DB_USER","API_KEY"] become "secret:API_KEY,DB_USER".
    /// </summary>
    public static string ResourceKey(string kind, JsonObject scope) => kind switch
    {
        "secret" => $"secret:{string.Join(",", Strings(scope["names"]))}",
        "file" or "directory" => $"{kind}:{Str(scope, "label")}",
        "provider-account" => $"provider:{Str(scope, "providerId")}/{Str(scope, "accountAlias")}",
        "device" => $"device:{Str(scope, "deviceId")}",
        "network" => $"network:{string.Join(",", Strings(scope["hosts"]))}",
        _ => $"{kind}:unknown"
    };

    private static ExtensionResourceHandleLifecycleResult Issue(ExtensionResourceHandleStore store, Context ctx)
    {
        if (ctx.Resource == null) return Blocked("missing_resource", "/resource", "Issue requires a resource kind and guest-safe scope.");
        // The id is derived from caller, package, resource key, time and the next sequence number.
        // Including Seq+1 keeps two issues with identical inputs at the same time from colliding.
        var id = HandleIdFor(ctx.Caller.AccountId, ctx.Caller.ApplicationId, ctx.Package.PackageId, ctx.Resource.Kind, ResourceKey(ctx.Resource.Kind, ctx.Resource.Scope), ctx.Now.ToString(), (store.Seq + 1).ToString());
        store.Seq += 1;
        var record = new ResourceHandleRecord
        {
            HandleId = id,
            Generation = 1,
            Kind = ctx.Resource.Kind,
            Status = "active",
            AccountId = ctx.Caller.AccountId,
            ApplicationId = ctx.Caller.ApplicationId,
            PackageId = ctx.Package.PackageId,
            Digest = ctx.Package.Digest ?? "",
            Version = ctx.Package.Version,
            ContributionId = ctx.Caller.ContributionId,
            Placement = ctx.Caller.Placement,
            Scope = (JsonObject)CloneObj(ctx.Resource.Scope),
            Host = ctx.Resource.Host != null ? (JsonObject)CloneObj(ctx.Resource.Host) : null,
            IssuedAt = ctx.Now,
            UpdatedAt = ctx.Now,
            ExpiresAt = ctx.Ttl is > 0 ? ctx.Now + ctx.Ttl.Value : null,
            Ttl = ctx.Ttl,
            Actor = ctx.Actor,
            Reason = ctx.Reason,
            LastMutation = "issue",
            ResourceKey = ResourceKey(ctx.Resource.Kind, ctx.Resource.Scope)
        };
        store.Handles.Add(record);
        AppendAudit(store, ctx, record, "issued");
        // Every mutating handler ends by saving a snapshot as the checkpoint, so a later restart
        // returns the store to the state after the last successful change.
        store.Checkpoint = store.Snapshot();
        return Succeeded("issued", store, ctx, record);
    }

    /// <summary>
    /// Retargets every active handle owned by the caller's account, application and package to a
    /// new digest and version. Handles that are not active keep their old digest. Afterwards,
    /// check, use and transfer requests must present the new digest, or AuthorizeHandle reports
    /// stale_digest.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult UpdateDigest(ExtensionResourceHandleStore store, Context ctx)
    {
        // Falls back to the request's own package digest when nextDigest is absent, so the update
        // then only refreshes the version and timestamps.
        var nextDigest = ctx.NextDigest ?? ctx.Package.Digest ?? "";
        var relevant = store.Handles.Where(item => item.AccountId == ctx.Caller.AccountId && item.ApplicationId == ctx.Caller.ApplicationId && item.PackageId == ctx.Package.PackageId).ToList();
        foreach (var item in relevant)
        {
            if (item.Status != "active") continue;
            item.Digest = nextDigest;
            item.Version = ctx.Package.Version;
            item.UpdatedAt = ctx.Now;
            item.LastMutation = "update";
        }
        // The first matching record is picked whatever its status. When there is none, a
        // placeholder with an empty handle id is audited instead, and AppendAudit stores that id
        // as null.
        var sample = relevant.FirstOrDefault();
        AppendAudit(store, ctx, sample ?? new ResourceHandleRecord { HandleId = "", Kind = "file", AccountId = ctx.Caller.AccountId, ApplicationId = ctx.Caller.ApplicationId, PackageId = ctx.Package.PackageId, Digest = ctx.Package.Digest ?? "", ContributionId = ctx.Caller.ContributionId, Placement = ctx.Caller.Placement }, "updated");
        store.Checkpoint = store.Snapshot();
        return Succeeded("updated", store, ctx, sample);
    }

    /// <summary>
    /// Looks the handle up by id and enforces ownership in a fixed order: account, then
    /// application, then package. Only after all three match does it pass control to the
    /// per-command logic.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult WithHandle(ExtensionResourceHandleStore store, Context ctx)
    {
        var handleId = ctx.Handle?.HandleId;
        if (string.IsNullOrEmpty(handleId)) return Blocked("missing_handle", "/handleId", "Command requires a resource handle id.");
        var record = store.Handles.FirstOrDefault(item => item.HandleId == handleId);
        if (record == null) return Blocked("missing_handle", "/handleId", "Unknown resource handle.");
        if (record.AccountId != ctx.Caller.AccountId) return Blocked("cross_account_reuse", "/caller/accountId", "Resource handles cannot be reused across accounts.");
        if (record.ApplicationId != ctx.Caller.ApplicationId) return Blocked("cross_application_reuse", "/caller/applicationId", "Resource handles cannot be reused across applications.");
        if (record.PackageId != ctx.Package.PackageId) return Blocked("cross_package_reuse", "/package/packageId", "Resource handles cannot be reused across packages.");
        return Dispatch(store, ctx, record);
    }

    private static ExtensionResourceHandleLifecycleResult Dispatch(ExtensionResourceHandleStore store, Context ctx, ResourceHandleRecord record)
    {
        return ctx.Command switch
        {
            "inspect" => Succeeded("inspected", store, ctx, record),
            "check" => Authorize(store, ctx, record, false),
            "use" => Authorize(store, ctx, record, true),
            "renew" => Renew(store, ctx, record),
            "rotate" => Rotate(store, ctx, record),
            "revoke" => Revoke(store, ctx, record),
            "transfer" => Transfer(store, ctx, record),
            "move" => Move(store, ctx, record),
            _ => Blocked("unknown_command", "/command", $"Unknown resource-handle command {ctx.Command}.")
        };
    }

    /// <summary>
    /// Check and use share the same authorization. Only use counts a side effect and saves a new
    /// checkpoint, and neither one writes an audit entry.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult Authorize(ExtensionResourceHandleStore store, Context ctx, ResourceHandleRecord record, bool execute)
    {
        var block = AuthorizeHandle(ctx, record);
        if (block != null) return block.GetValueOrDefault();
        if (execute)
        {
            record.SideEffects += 1;
            record.UpdatedAt = ctx.Now;
            record.LastMutation = "use";
            store.Checkpoint = store.Snapshot();
            return Succeeded("used", store, ctx, record);
        }
        return Succeeded("allowed", store, ctx, record);
    }

    /// <summary>
    /// Skips the expiry check so that an expired handle can be renewed and made active again.
    /// Revoked handles are still refused, and the presented generation must match.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult Renew(ExtensionResourceHandleStore store, Context ctx, ResourceHandleRecord record)
    {
        var block = AuthorizeHandle(ctx, record, skipExpiry: true);
        if (block != null) return block.GetValueOrDefault();
        // A ttl in the request replaces the stored one. With neither, renewal is blocked, and with
        // ttl=0 the new expiry is cleared instead of set.
        var ttl = ctx.Ttl ?? record.Ttl;
        if (!ttl.HasValue || ttl.Value < 0) return Blocked("unknown_field", "/ttl", "ttl must be a non-negative integer.");
        record.Ttl = ttl;
        record.ExpiresAt = ttl.Value > 0 ? ctx.Now + ttl.Value : null;
        if (record.Status == "expired") record.Status = "active";
        record.UpdatedAt = ctx.Now;
        record.LastMutation = "renew";
        AppendAudit(store, ctx, record, "renewed");
        store.Checkpoint = store.Snapshot();
        return Succeeded("renewed", store, ctx, record);
    }

    /// <summary>
    /// Skips the generation check because rotation issues a new generation. Any previously held
    /// generation then fails AuthorizeHandle with stale_generation.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult Rotate(ExtensionResourceHandleStore store, Context ctx, ResourceHandleRecord record)
    {
        var block = AuthorizeHandle(ctx, record, skipGeneration: true);
        if (block != null) return block.GetValueOrDefault();
        if (ctx.Resource?.Host != null) record.Host = (JsonObject)CloneObj(ctx.Resource.Host);
        // A replacement scope is checked again for leaks and gets a new ResourceKey. The kind
        // cannot change, because the stored kind is reused.
        if (ctx.Resource?.Scope != null)
        {
            var scopeBlock = AssertGuestSafeScope(ctx.Resource.Scope, "/resource/scope");
            if (scopeBlock != null) return scopeBlock.GetValueOrDefault();
            record.Scope = (JsonObject)CloneObj(ctx.Resource.Scope);
            record.ResourceKey = ResourceKey(record.Kind, record.Scope);
        }
        record.Generation += 1;
        record.StaleReason = "rotated";
        record.LastMutation = "rotate";
        record.UpdatedAt = ctx.Now;
        AppendAudit(store, ctx, record, "rotated");
        store.Checkpoint = store.Snapshot();
        return Succeeded("rotated", store, ctx, record);
    }

    /// <summary>
    /// Marks the handle revoked after WithHandle's ownership checks alone, with no expiry, digest,
    /// placement or generation test. After this, AuthorizeHandle refuses every later check, use,
    /// renew, rotate, transfer and move.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult Revoke(ExtensionResourceHandleStore store, Context ctx, ResourceHandleRecord record)
    {
        record.Status = "revoked";
        record.LastMutation = "revoke";
        record.UpdatedAt = ctx.Now;
        AppendAudit(store, ctx, record, "revoked");
        store.Checkpoint = store.Snapshot();
        return Succeeded("revoked", store, ctx, record);
    }

    /// <summary>
    /// Requires the current generation, then moves the handle to a new placement and/or
    /// contribution. Later callers must present the new values to pass AuthorizeHandle's placement
    /// and contribution checks.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult Transfer(ExtensionResourceHandleStore store, Context ctx, ResourceHandleRecord record)
    {
        var block = AuthorizeHandle(ctx, record);
        if (block != null) return block.GetValueOrDefault();
        if (ctx.Transfer == null) return Blocked("nothing_to_transfer", "/transfer", "Transfer requires a new placement or contribution.");
        // A side left out of the transfer keeps its current value; if both end up equal to the
        // record's values, nothing changes and the request is blocked.
        var placement = ctx.Transfer.Placement ?? record.Placement;
        var contribution = ctx.Transfer.ContributionId ?? record.ContributionId;
        if (placement == record.Placement && contribution == record.ContributionId)
            return Blocked("nothing_to_transfer", "/transfer", "Transfer requires a new placement or contribution.");
        record.Placement = placement;
        record.ContributionId = contribution;
        record.Generation += 1;
        record.StaleReason = "transferred";
        record.LastMutation = "transfer";
        record.UpdatedAt = ctx.Now;
        AppendAudit(store, ctx, record, "transferred");
        store.Checkpoint = store.Snapshot();
        return Succeeded("transferred", store, ctx, record);
    }

    /// <summary>
    /// Replaces the host material, sets status back to active and bumps the generation. Because
    /// StaleReason becomes "moved", an old generation is later reported as handle_moved rather than
    /// stale_generation.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult Move(ExtensionResourceHandleStore store, Context ctx, ResourceHandleRecord record)
    {
        var block = AuthorizeHandle(ctx, record, skipGeneration: true);
        if (block != null) return block.GetValueOrDefault();
        if (ctx.Resource?.Host == null) return Blocked("missing_resource", "/resource/host", "Move requires updated host material.");
        record.Host = (JsonObject)CloneObj(ctx.Resource.Host);
        record.Generation += 1;
        record.StaleReason = "moved";
        record.LastMutation = "move";
        record.Status = "active";
        record.UpdatedAt = ctx.Now;
        AppendAudit(store, ctx, record, "moved");
        store.Checkpoint = store.Snapshot();
        return Succeeded("moved", store, ctx, record);
    }

    /// <summary>
    /// Shared gate for operations on a known handle. Checks run in this order: revocation, expiry,
    /// digest, placement, contribution, then generation. The generation is required only for check,
    /// use, renew and transfer, and not at all when skipGeneration is set.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult? AuthorizeHandle(Context ctx, ResourceHandleRecord record, bool skipGeneration = false, bool skipExpiry = false)
    {
        if (record.Status == "revoked") return Blocked("handle_revoked", "/handle", "Resource handle is revoked.");
        // Expiry is inclusive: with ExpiresAt=130, now=130 is already expired. The status change
        // is made on the live record even though the result is blocked, and no checkpoint is saved
        // here.
        if (!skipExpiry && record.ExpiresAt.HasValue && ctx.Now >= record.ExpiresAt.Value)
        {
            record.Status = "expired";
            return Blocked("handle_expired", "/handle", "Resource handle is expired.");
        }
        if (ctx.Package.Digest != record.Digest) return Blocked("stale_digest", "/package/digest", "Resource handle digest does not match the package digest.");
        if (ctx.Caller.Placement != record.Placement) return Blocked("placement_mismatch", "/caller/placement", "Resource handle placement does not match the caller.");
        if (ctx.Caller.ContributionId != record.ContributionId) return Blocked("contribution_mismatch", "/caller/contributionId", "Resource handle contribution does not match the caller.");
        if (skipGeneration) return null;
        if (NeedsHandle.Contains(ctx.Command) && ctx.Command is not "inspect" and not "revoke")
        {
            // A handle reference with no generation, or no handle reference at all, is treated as
            // a missing generation.
            if (!ctx.Handle?.Generation.HasValue ?? true) return Blocked("missing_generation", "/generation", "Use and check require the issued generation.");
            if (ctx.Handle!.Generation != record.Generation)
            {
                return record.StaleReason == "moved"
                    ? Blocked("handle_moved", "/generation", "Resource handle generation is stale after a move.")
                    : Blocked("stale_generation", "/generation", "Resource handle generation is stale.");
            }
        }
        return null;
    }

    /// <summary>
    /// Requires packageId and a sha256 digest; version is optional here and is only demanded later
    /// by RequireAudit for audited commands.
    /// </summary>
    private static bool TryReadPackage(JsonElement document, out PackageSpec? pkg, out ExtensionResourceHandleLifecycleResult error)
    {
        pkg = null;
        error = default;
        if (!document.TryGetProperty("package", out var raw) || raw.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/package", "Package must be an object.");
            return false;
        }
        var unknown = Unknown(raw, PackageKeys);
        if (unknown != null) { error = Blocked("unknown_field", $"/package/{unknown}", $"Unknown field {unknown}."); return false; }
        var packageId = Str(raw, "packageId");
        var digest = Str(raw, "digest");
        if (packageId == null || !PackageIdPattern.IsMatch(packageId))
        {
            error = Blocked("invalid_package_id", "/package/packageId", "Package id must be a lowercase dotted identifier.");
            return false;
        }
        if (digest == null || !DigestPattern.IsMatch(digest))
        {
            error = Blocked("invalid_digest", "/package/digest", "Package digest must be sha256:<64 hex>.");
            return false;
        }
        var version = Str(raw, "version");
        if (version != null && !VersionPattern.IsMatch(version))
        {
            error = Blocked("invalid_version", "/package/version", "Package version is required for audited handle changes.");
            return false;
        }
        pkg = new PackageSpec(packageId, version, digest);
        return true;
    }

    /// <summary>
    /// Requires account, application, contribution and placement ids. An optional caller.packageId
    /// must equal the package's id, so a caller cannot claim handles under a different package.
    /// </summary>
    private static bool TryReadCaller(JsonElement document, PackageSpec pkg, out CallerSpec? caller, out ExtensionResourceHandleLifecycleResult error)
    {
        caller = null;
        error = default;
        if (!document.TryGetProperty("caller", out var raw) || raw.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/caller", "Caller must be an object.");
            return false;
        }
        var unknown = Unknown(raw, CallerKeys);
        if (unknown != null) { error = Blocked("unknown_field", $"/caller/{unknown}", $"Unknown field {unknown}."); return false; }
        var accountId = Str(raw, "accountId");
        if (accountId == null || !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked("invalid_account_id", "/caller/accountId", "Account id must be a lowercase identifier.");
            return false;
        }
        var applicationId = Str(raw, "applicationId");
        if (applicationId == null || !AppIdPattern.IsMatch(applicationId))
        {
            error = Blocked("invalid_application_id", "/caller/applicationId", "Application id must be app.<dotted-id>.");
            return false;
        }
        var rawPackageId = Str(raw, "packageId");
        if (rawPackageId != null && rawPackageId != pkg.PackageId)
        {
            error = Blocked("cross_package_reuse", "/caller/packageId", "Resource handles cannot be reused across packages.");
            return false;
        }
        var contribution = Str(raw, "contributionId");
        if (contribution == null || !LocalIdPattern.IsMatch(contribution))
        {
            error = Blocked("unknown_field", "/caller/contributionId", "Contribution id must be package-local.");
            return false;
        }
        var placement = Str(raw, "placement");
        if (placement == null || !LocalIdPattern.IsMatch(placement))
        {
            error = Blocked("unknown_field", "/caller/placement", "Placement must be a lowercase identifier.");
            return false;
        }
        // The caller's actor falls back to principalId when actor is absent or has an unusable
        // shape.
        var actorNode = ReadActorNode(raw);
        caller = new CallerSpec(accountId, applicationId, contribution, placement, actorNode, Str(raw, "reason"));
        return true;
    }

    /// <summary>
    /// A root "actor" key fully overrides the caller's actor. When it is present but neither a
    /// string nor an object with a string id, the result is null, and audited commands then fail
    /// with missing_actor.
    /// </summary>
    private static string? ReadActor(JsonElement document, CallerSpec caller)
    {
        if (document.TryGetProperty("actor", out var root))
        {
            if (root.ValueKind == JsonValueKind.String) return root.GetString();
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String) return id.GetString();
            return null;
        }
        return caller.Actor;
    }

    private static string? ReadActorNode(JsonElement raw)
    {
        if (!raw.TryGetProperty("actor", out var actor)) return Str(raw, "principalId");
        if (actor.ValueKind == JsonValueKind.String) return actor.GetString();
        if (actor.ValueKind == JsonValueKind.Object && actor.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String) return id.GetString();
        return Str(raw, "principalId");
    }

    /// <summary>
    /// A root reason wins; otherwise caller.reason is used, and both may be absent.
    /// </summary>
    private static string? ReadReason(JsonElement document, CallerSpec caller) => Str(document, "reason") ?? caller.Reason;

    /// <summary>
    /// Validates kind, scope and optional host material. The host object may contain only HostKeys
    /// and is copied as parsed, without leak scanning, because host content is kept out of guest
    /// views.
    /// </summary>
    private static bool TryReadResource(JsonElement raw, string pointer, out ResourceSpec? resource, out ExtensionResourceHandleLifecycleResult error)
    {
        resource = null;
        error = default;
        if (raw.ValueKind != JsonValueKind.Object) { error = Blocked("not_object", pointer, "Resource must be an object."); return false; }
        var unknown = Unknown(raw, ResourceKeys);
        if (unknown != null) { error = Blocked("unknown_field", $"{pointer}/{unknown}", $"Unknown field {unknown}."); return false; }
        var kind = Str(raw, "kind");
        if (kind == null || !Kinds.Contains(kind)) { error = Blocked("unknown_kind", $"{pointer}/kind", "Unknown resource kind."); return false; }
        if (!raw.TryGetProperty("scope", out var rawScope) || rawScope.ValueKind != JsonValueKind.Object)
        { error = Blocked("not_object", $"{pointer}/scope", "Resource scope must be an object."); return false; }
        if (!TryReadScope(kind, rawScope, $"{pointer}/scope", out var scope, out error)) return false;
        JsonObject? host = null;
        if (raw.TryGetProperty("host", out var rawHost) && rawHost.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            if (rawHost.ValueKind != JsonValueKind.Object)
            { error = Blocked("not_object", $"{pointer}/host", "Host material must be an object."); return false; }
            var unknownHost = Unknown(rawHost, HostKeys);
            if (unknownHost != null) { error = Blocked("unknown_field", $"{pointer}/host/{unknownHost}", $"Unknown field {unknownHost}."); return false; }
            host = (JsonObject)JsonNode.Parse(rawHost.GetRawText())!;
        }
        resource = new ResourceSpec(kind, scope, host);
        return true;
    }

    /// <summary>
    /// Builds a normalized scope. Keys are visited in ordinal order and list values are
    /// deduplicated and sorted, so equivalent scopes serialize identically and give the same
    /// ResourceKey. For example, hosts ["b.example","a.example","b.example"] become
    /// ["a.example","b.example"].
    /// </summary>
    private static bool TryReadScope(string kind, JsonElement raw, string pointer, out JsonObject scope, out ExtensionResourceHandleLifecycleResult error)
    {
        scope = new JsonObject();
        error = default;
        var allowed = ScopeKeysByKind[kind].ToHashSet(StringComparer.Ordinal);
        var unknown = Unknown(raw, allowed);
        if (unknown != null) { error = Blocked("unknown_field", $"{pointer}/{unknown}", $"Unknown field {unknown}."); return false; }
        foreach (var prop in raw.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal))
        {
            if (prop.Name is "names" or "hosts" or "methods")
            {
                if (prop.Value.ValueKind != JsonValueKind.Array || prop.Value.GetArrayLength() == 0)
                { error = Blocked("invalid_scope", $"{pointer}/{prop.Name}", $"{prop.Name} must be a non-empty string array."); return false; }
                // Non-string array items become empty strings, so a mixed array such as ["a", 1]
                // is rejected by the emptiness check that follows.
                var items = prop.Value.EnumerateArray().Select(node => node.ValueKind == JsonValueKind.String ? node.GetString() ?? "" : "").ToList();
                if (items.Any(string.IsNullOrEmpty))
                { error = Blocked("invalid_scope", $"{pointer}/{prop.Name}", $"{prop.Name} must be a non-empty string array."); return false; }
                if (prop.Name == "names" && items.Any(item => !SecretNamePattern.IsMatch(item)))
                { error = Blocked("invalid_scope", $"{pointer}/names", "Secret names must be uppercase identifiers, never secret material."); return false; }
                if (prop.Name == "hosts" && items.Any(item => !HostNamePattern.IsMatch(item) || PathLeak.IsMatch(item)))
                { error = Blocked("path_in_guest", $"{pointer}/hosts", "Network hosts cannot be raw URLs or host paths."); return false; }
                scope[prop.Name] = StringArray(items.Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal));
                continue;
            }
            if (prop.Name == "recursive")
            {
                if (prop.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                { error = Blocked("unknown_field", $"{pointer}/recursive", "recursive must be a boolean."); return false; }
                scope["recursive"] = prop.Value.GetBoolean();
                continue;
            }
            // Any other scope key (label, via, providerId, accountAlias, deviceId) must be a
            // lowercase identifier with no slash or backslash.
            var text = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : null;
            if (text == null || !LocalIdPattern.IsMatch(text))
            { error = Blocked("invalid_scope", $"{pointer}/{prop.Name}", $"{prop.Name} must be a lowercase identifier, never a host path."); return false; }
            if (PathLeak.IsMatch(text) || text.Contains('/') || text.Contains('\\'))
            { error = Blocked("path_in_guest", $"{pointer}/{prop.Name}", "Guest scope cannot include raw host paths."); return false; }
            scope[prop.Name] = text;
        }
        foreach (var required in RequiredScopeByKind[kind])
        {
            if (!scope.ContainsKey(required) || (scope[required] is JsonArray arr && arr.Count == 0))
            { error = Blocked("invalid_scope", $"{pointer}/{required}", $"Resource kind {kind} requires {required}."); return false; }
        }
        // Final check on the assembled scope, covering secret-shaped text, secret or host keys,
        // and path patterns.
        var leakBlock = AssertGuestSafeScope(scope, pointer);
        if (leakBlock != null) { error = leakBlock.GetValueOrDefault(); return false; }
        return true;
    }

    /// <summary>
    /// Used both when a scope is first read and when Rotate replaces one. Secret checks come before
    /// path checks, so text matching both is reported as secret_in_guest.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult? AssertGuestSafeScope(JsonObject scope, string pointer)
    {
        var text = scope.ToJsonString();
        if (text.Contains(SecretCanary, StringComparison.Ordinal) || SecretShape.IsMatch(text) || HasSecretKey(scope))
            return Blocked("secret_in_guest", pointer, "Guest scope cannot include secret material.");
        if (PathLeak.IsMatch(text) || HasHostKey(scope))
            return Blocked("path_in_guest", pointer, "Guest scope cannot include raw host paths.");
        return null;
    }

    /// <summary>
    /// Reads a handle id and generation, with the nested "handle" object taking precedence field by
    /// field over top-level handleId and generation. A non-integer generation reads as absent.
    /// </summary>
    private static bool TryReadHandleRef(JsonElement request, out HandleRef? handleRef, out ExtensionResourceHandleLifecycleResult error)
    {
        handleRef = null;
        error = default;
        JsonElement raw = default;
        var hasRaw = request.TryGetProperty("handle", out raw);
        if (hasRaw && raw.ValueKind != JsonValueKind.Object)
        { error = Blocked("not_object", "/handle", "Handle reference must be an object."); return false; }
        if (hasRaw)
        {
            var unknown = Unknown(raw, HandleRefKeys);
            if (unknown != null) { error = Blocked("unknown_field", $"/handle/{unknown}", $"Unknown field {unknown}."); return false; }
        }
        var handleId = hasRaw ? Str(raw, "handleId") : null;
        if (handleId == null) handleId = Str(request, "handleId");
        var generation = hasRaw ? Int(raw, "generation") : null;
        if (generation == null) generation = Int(request, "generation");
        if (handleId != null && !handleId.StartsWith(HandlePrefix, StringComparison.Ordinal))
        { error = Blocked("missing_handle", "/handleId", "Handle id must be an opaque host-issued token."); return false; }
        // Generation 0 or a negative value is rejected; issued handles start at generation 1.
        if (generation.HasValue && generation.Value < 1)
        { error = Blocked("unknown_field", "/generation", "generation must be a positive integer."); return false; }
        handleRef = new HandleRef(handleId, generation);
        return true;
    }

    /// <summary>
    /// At least one of placement or contributionId must be given, and each must be a lowercase
    /// local identifier.
    /// </summary>
    private static bool TryReadTransfer(JsonElement raw, out TransferSpec? transfer, out ExtensionResourceHandleLifecycleResult error)
    {
        transfer = null;
        error = default;
        if (raw.ValueKind != JsonValueKind.Object) { error = Blocked("not_object", "/transfer", "Transfer must be an object."); return false; }
        var unknown = Unknown(raw, TransferKeys);
        if (unknown != null) { error = Blocked("unknown_field", $"/transfer/{unknown}", $"Unknown field {unknown}."); return false; }
        var placement = Str(raw, "placement");
        if (placement != null && !LocalIdPattern.IsMatch(placement)) { error = Blocked("unknown_field", "/transfer/placement", "Placement must be a lowercase identifier."); return false; }
        var contributionId = Str(raw, "contributionId");
        if (contributionId != null && !LocalIdPattern.IsMatch(contributionId)) { error = Blocked("unknown_field", "/transfer/contributionId", "Contribution id must be package-local."); return false; }
        if (placement == null && contributionId == null) { error = Blocked("nothing_to_transfer", "/transfer", "Transfer requires a new placement or contribution."); return false; }
        transfer = new TransferSpec(placement, contributionId);
        return true;
    }

    /// <summary>
    /// Rebuilds a checkpoint from request JSON. Handle records are strictly key-checked, while
    /// audit entries are accepted loosely: non-object items are skipped and extra keys are ignored.
    /// </summary>
    private static bool TryReadStore(JsonElement raw, out ResourceHandleCheckpoint store, out ExtensionResourceHandleLifecycleResult error)
    {
        store = new ResourceHandleCheckpoint();
        error = default;
        var unknown = Unknown(raw, StoreKeys);
        if (unknown != null) { error = Blocked("unknown_field", $"/store/{unknown}", $"Unknown field {unknown}."); return false; }
        if (raw.TryGetProperty("handles", out var rawHandles) && rawHandles.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in rawHandles.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) { error = Blocked("not_object", "/store/handles", "Handle record must be an object."); return false; }
                var u1 = Unknown(item, HandleRecordKeys);
                if (u1 != null) { error = Blocked("unknown_field", $"/store/handles/{u1}", $"Unknown field {u1}."); return false; }
                store.Handles.Add(ReadHandleRecord(item));
            }
        }
        if (raw.TryGetProperty("audit", out var rawAudit) && rawAudit.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in rawAudit.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                store.Audit.Add(ReadAuditRecord(item));
            }
        }
        // Without an explicit seq, the sequence resumes at the number of restored handles, so
        // issuing next hashes with count+1.
        store.Seq = Int(raw, "seq") ?? store.Handles.Count;
        return true;
    }

    /// <summary>
    /// Missing fields get defaults: generation 1, kind "file", status "active", no expiry and empty
    /// identifiers. A record with empty ids then fails every ownership check in WithHandle.
    /// </summary>
    private static ResourceHandleRecord ReadHandleRecord(JsonElement raw) => new()
    {
        HandleId = Str(raw, "handleId") ?? "",
        Generation = Int(raw, "generation") ?? 1,
        Kind = Str(raw, "kind") ?? "file",
        Status = Str(raw, "status") ?? "active",
        AccountId = Str(raw, "accountId") ?? "",
        ApplicationId = Str(raw, "applicationId") ?? "",
        PackageId = Str(raw, "packageId") ?? "",
        Digest = Str(raw, "digest") ?? "",
        Version = Str(raw, "version"),
        ContributionId = Str(raw, "contributionId") ?? "",
        Placement = Str(raw, "placement") ?? "",
        Scope = raw.TryGetProperty("scope", out var s) && s.ValueKind == JsonValueKind.Object ? (JsonObject)JsonNode.Parse(s.GetRawText())! : new JsonObject(),
        Host = raw.TryGetProperty("host", out var h) && h.ValueKind == JsonValueKind.Object ? (JsonObject)JsonNode.Parse(h.GetRawText())! : null,
        SideEffects = Int(raw, "sideEffects") ?? 0,
        StaleReason = Str(raw, "staleReason"),
        LastMutation = Str(raw, "lastMutation"),
        IssuedAt = Int(raw, "issuedAt") ?? 0,
        UpdatedAt = Int(raw, "updatedAt") ?? 0,
        ExpiresAt = Int(raw, "expiresAt"),
        Ttl = Int(raw, "ttl"),
        Actor = Str(raw, "actor"),
        Reason = Str(raw, "reason"),
        ResourceKey = Str(raw, "resourceKey") ?? ""
    };

    /// <summary>
    /// Missing fields default to empty strings, generation 0 and kind "file".
    /// </summary>
    private static ResourceHandleAuditEntry ReadAuditRecord(JsonElement raw) => new()
    {
        AuditId = Str(raw, "auditId") ?? "",
        At = Int(raw, "at") ?? 0,
        Actor = Str(raw, "actor"),
        Reason = Str(raw, "reason"),
        Command = Str(raw, "command") ?? "",
        Version = Str(raw, "version"),
        Digest = Str(raw, "digest") ?? "",
        AccountId = Str(raw, "accountId") ?? "",
        ApplicationId = Str(raw, "applicationId") ?? "",
        PackageId = Str(raw, "packageId") ?? "",
        HandleId = Str(raw, "handleId"),
        Generation = Int(raw, "generation") ?? 0,
        Kind = Str(raw, "kind") ?? "file",
        Outcome = Str(raw, "outcome") ?? ""
    };

    /// <summary>
    /// Actor is checked first, then reason, then version, then HTML or script in the reason; the
    /// first failure is returned.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult? RequireAudit(Context ctx)
    {
        if (string.IsNullOrEmpty(ctx.Actor) || !ActorIdPattern.IsMatch(ctx.Actor)) return Blocked("missing_actor", "/actor", "Issue, revoke, rotate, and transfer require an actor.");
        if (string.IsNullOrWhiteSpace(ctx.Reason)) return Blocked("missing_reason", "/reason", "Issue, revoke, rotate, and transfer require a reason.");
        if (ctx.Package.Version == null) return Blocked("missing_version", "/package/version", "Audited handle commands require a package version.");
        if (UnsafeText.IsMatch(ctx.Reason)) return Blocked("unsafe_text", "/reason", "Handle audit reasons cannot include HTML or script.");
        return null;
    }

    /// <summary>
    /// Walks the request recursively and returns the first string containing secret or path
    /// material, or a host or secret key name. It skips vector keys, "host" and "store", which are
    /// checked elsewhere.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult? FindGuestLeak(JsonElement value, string pointer)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                {
                    var text = value.GetString() ?? "";
                    if (text.Contains(SecretCanary, StringComparison.Ordinal) || SecretShape.IsMatch(text))
                        return Blocked("secret_in_guest", string.IsNullOrEmpty(pointer) ? "/" : pointer, "Guest state cannot include secret material.");
                    if (PathLeak.IsMatch(text))
                        return Blocked("path_in_guest", string.IsNullOrEmpty(pointer) ? "/" : pointer, "Guest state cannot include raw host paths.");
                    // The HTML/script check applies only to strings below the root; since Apply
                    // requires an object root, that covers every string this walk reaches.
                    if (pointer != "" && UnsafeText.IsMatch(text))
                        return Blocked("unsafe_text", pointer, "Handle audit reasons cannot include HTML or script.");
                    return null;
                }
            case JsonValueKind.Array:
                {
                    var index = 0;
                    foreach (var item in value.EnumerateArray())
                    {
                        var block = FindGuestLeak(item, $"{pointer}/{index}");
                        if (block != null) return block.GetValueOrDefault();
                        index++;
                    }
                    return null;
                }
            case JsonValueKind.Object:
                {
                    foreach (var prop in value.EnumerateObject())
                    {
                        // The skip list is checked before the key sets, so "host" and "store" are
                        // exempt even though their contents could contain host keys.
                        if (VectorKeys.Contains(prop.Name) || prop.Name is "host" or "store") continue;
                        if (HostKeys.Contains(prop.Name)) return Blocked("path_in_guest", $"{pointer}/{prop.Name}", "Guest state cannot include raw host paths.");
                        if (SecretKeys.Contains(prop.Name)) return Blocked("secret_in_guest", $"{pointer}/{prop.Name}", "Guest state cannot include secret material.");
                        var block = FindGuestLeak(prop.Value, string.IsNullOrEmpty(pointer) ? $"/{prop.Name}" : $"{pointer}/{prop.Name}");
                        if (block != null) return block.GetValueOrDefault();
                    }
                    return null;
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// Recursive walk for fetch and execute keys at any depth, except inside host objects and
    /// vector keys. Execute keys at the root are left to Apply's key loop.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult? FindForbidden(JsonElement value, string pointer)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in value.EnumerateArray())
            {
                var block = FindForbidden(item, $"{pointer}/{index}");
                if (block != null) return block;
                index++;
            }
            return null;
        }
        if (value.ValueKind != JsonValueKind.Object) return null;
        foreach (var prop in value.EnumerateObject())
        {
            if (VectorKeys.Contains(prop.Name) || prop.Name == "host") continue;
            var childPointer = string.IsNullOrEmpty(pointer) ? $"/{prop.Name}" : $"{pointer}/{prop.Name}";
            if (FetchKeys.Contains(prop.Name)) return Blocked("fetch_forbidden", childPointer, "Resource handles cannot fetch package content.");
            if (ExecuteKeys.Contains(prop.Name) && pointer != "") return Blocked("execute_forbidden", childPointer, "Resource handles cannot execute package code.");
            var block = FindForbidden(prop.Value, childPointer);
            if (block != null) return block;
        }
        return null;
    }

    /// <summary>
    /// Records the command, caller, package and handle generation with a hashed audit id. The
    /// "exrh_" prefix is replaced with "rha_", and since the hex part cannot contain that prefix,
    /// only the leading one changes.
    /// </summary>
    private static void AppendAudit(ExtensionResourceHandleStore store, Context ctx, ResourceHandleRecord record, string outcome)
    {
        store.Audit.Add(new ResourceHandleAuditEntry
        {
            AuditId = HandleIdFor("aud", ctx.Caller.AccountId, ctx.Package.PackageId, ctx.Command, ctx.Now.ToString(), record.HandleId ?? "", record.Generation.ToString()).Replace(HandlePrefix, "rha_", StringComparison.Ordinal),
            At = ctx.Now,
            Actor = ctx.Actor,
            Reason = ctx.Reason,
            Command = ctx.Command,
            Version = ctx.Package.Version,
            Digest = ctx.Package.Digest ?? "",
            AccountId = ctx.Caller.AccountId,
            ApplicationId = ctx.Caller.ApplicationId,
            PackageId = ctx.Package.PackageId,
            HandleId = string.IsNullOrEmpty(record.HandleId) ? null : record.HandleId,
            Generation = record.Generation,
            Kind = record.Kind,
            Outcome = outcome
        });
        // Trims in insertion order, so the oldest entries are dropped first.
        if (store.Audit.Count > AuditLimit) store.Audit.RemoveRange(0, store.Audit.Count - AuditLimit);
    }

    /// <summary>
    /// Guest projection of a record. Host material, actor, reason, ttl, staleReason and resourceKey
    /// are left out, and the storage label is added.
    /// </summary>
    private static JsonObject GuestHandle(ResourceHandleRecord record) => new()
    {
        ["handleId"] = record.HandleId,
        ["generation"] = record.Generation,
        ["kind"] = record.Kind,
        ["status"] = record.Status,
        ["accountId"] = record.AccountId,
        ["applicationId"] = record.ApplicationId,
        ["packageId"] = record.PackageId,
        ["digest"] = record.Digest,
        ["version"] = record.Version,
        ["contributionId"] = record.ContributionId,
        ["placement"] = record.Placement,
        ["scope"] = CloneObj(record.Scope),
        ["sideEffects"] = record.SideEffects,
        ["lastMutation"] = record.LastMutation,
        ["issuedAt"] = record.IssuedAt,
        ["updatedAt"] = record.UpdatedAt,
        ["expiresAt"] = record.ExpiresAt,
        ["storage"] = Storage
    };

    /// <summary>
    /// Sorts handles by handle id and audit entries by audit id. Because audit ids are hashes, the
    /// guest audit order does not follow time.
    /// </summary>
    private static JsonObject GuestStore(ExtensionResourceHandleStore store)
    {
        var handles = store.Handles.Select(GuestHandle).OrderBy(item => Str(item, "handleId") ?? "", StringComparer.Ordinal).ToList();
        var audit = store.Audit.Select(AuditNode).OrderBy(item => Str(item, "auditId") ?? "", StringComparer.Ordinal).ToList();
        return new JsonObject { ["handles"] = ToArray(handles), ["audit"] = ToArray(audit), ["seq"] = store.Seq };
    }

    private static JsonObject AuditNode(ResourceHandleAuditEntry item) => new()
    {
        ["auditId"] = item.AuditId,
        ["at"] = item.At,
        ["actor"] = item.Actor,
        ["reason"] = item.Reason,
        ["command"] = item.Command,
        ["version"] = item.Version,
        ["digest"] = item.Digest,
        ["accountId"] = item.AccountId,
        ["applicationId"] = item.ApplicationId,
        ["packageId"] = item.PackageId,
        ["handleId"] = item.HandleId,
        ["generation"] = item.Generation,
        ["kind"] = item.Kind,
        ["outcome"] = item.Outcome
    };

    /// <summary>
    /// Builds the success result. The handle list is limited to the caller's account, application
    /// and package, while the audit list is limited only by account and package. The leak checks
    /// run against the unfiltered store view too, so material in any record blocks the result.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult Succeeded(string status, ExtensionResourceHandleStore store, Context? ctx = null, ResourceHandleRecord? record = null)
    {
        // With no record, a stub containing only storage and the status word stands in for the
        // handle view.
        var guestHandle = record != null ? GuestHandle(record) : new JsonObject { ["storage"] = Storage, ["status"] = status };
        var guestStore = GuestStore(store);
        var handles = guestStore["handles"]!.AsArray()
            .Where(item => ctx == null || (Str(item!.AsObject(), "accountId") == ctx.Caller.AccountId && Str(item.AsObject(), "applicationId") == ctx.Caller.ApplicationId && Str(item.AsObject(), "packageId") == ctx.Package.PackageId))
            .Select(item => (JsonObject)CloneObj(item!.AsObject())).ToList();
        var audit = guestStore["audit"]!.AsArray()
            .Where(item => ctx == null || (Str(item!.AsObject(), "accountId") == ctx.Caller.AccountId && Str(item.AsObject(), "packageId") == ctx.Package.PackageId))
            .Select(item => (JsonObject)CloneObj(item!.AsObject())).ToList();
        var guestHandleElement = El(guestHandle);
        var guestStoreElement = El(guestStore);
        var guestHandlesElement = El(ToArray(handles));
        var callerStoreElement = El(new JsonObject { ["handles"] = ToArray(handles), ["audit"] = ToArray(audit), ["seq"] = store.Seq });
        if (GuestViewExposesHostMaterial(guestHandleElement) || GuestViewExposesHostMaterial(guestStoreElement) || GuestViewExposesHostMaterial(guestHandlesElement))
            return Blocked("path_in_guest", "/guest", "Guest state cannot include raw host paths.");
        if (ContainsSecret(guestHandle) || ContainsSecret(guestStore))
            return Blocked("secret_in_guest", "/guest", "Guest state cannot include secret material.");
        return new ExtensionResourceHandleLifecycleResult(
            true,
            status,
            null,
            null,
            null,
            null,
            guestHandleElement,
            guestHandlesElement,
            El(ToArray(audit)),
            record?.SideEffects,
            record?.Generation,
            record?.HandleId,
            callerStoreElement
        );
    }

    /// <summary>
    /// A blocked result carries the success flag false, the status "blocked", the code, pointer and
    /// message, and an error element built from them; every other slot is null.
    /// </summary>
    private static ExtensionResourceHandleLifecycleResult Blocked(string code, string pointer, string message)
    {
        var error = new JsonObject { ["code"] = code, ["pointer"] = pointer, ["message"] = message };
        return new ExtensionResourceHandleLifecycleResult(
            false,
            "blocked",
            code,
            pointer,
            message,
            El(error),
            null,
            null,
            null,
            null,
            null,
            null,
            null
        );
    }

    /// <summary>
    /// Looks only at the serialized text, for the canary literal or any SecretShape match; key
    /// names are not considered here.
    /// </summary>
    private static bool ContainsSecret(JsonNode node)
    {
        var text = node.ToJsonString();
        return text.Contains(SecretCanary, StringComparison.Ordinal) || SecretShape.IsMatch(text);
    }

    /// <summary>
    /// Besides every HostKeys entry, a plain "host" key at any depth also counts as host material.
    /// </summary>
    private static bool HasHostKey(JsonNode node)
    {
        if (node is JsonArray array) return array.Any(HasHostKey);
        if (node is not JsonObject obj) return false;
        foreach (var kv in obj)
        {
            if (HostKeys.Contains(kv.Key) || kv.Key == "host") return true;
            if (HasHostKey(kv.Value!)) return true;
        }
        return false;
    }

    private static bool HasSecretKey(JsonNode node)
    {
        if (node is JsonArray array) return array.Any(HasSecretKey);
        if (node is not JsonObject obj) return false;
        foreach (var kv in obj)
        {
            if (SecretKeys.Contains(kv.Key)) return true;
            if (HasSecretKey(kv.Value!)) return true;
        }
        return false;
    }

    private static JsonArray ToArray(List<JsonObject> items)
    {
        var array = new JsonArray();
        foreach (var item in items) array.Add(CloneObj(item));
        return array;
    }

    private static JsonArray StringArray(IEnumerable<string> items)
    {
        var array = new JsonArray();
        foreach (var item in items) array.Add(item);
        return array;
    }

    private static List<string> Strings(JsonNode? node)
    {
        if (node is not JsonArray array) return [];
        return array.Select(item => item?.ToString() ?? "").ToList();
    }

    /// <summary>
    /// Deep-copies by serializing and reparsing, so the copy shares no nodes with the source and
    /// can be added to another parent.
    /// </summary>
    private static JsonObject CloneObj(JsonObject item) => (JsonObject)JsonNode.Parse(item.ToJsonString())!;

    /// <summary>
    /// Clone detaches the root element from the pooled document, so it stays valid after the using
    /// block disposes the document.
    /// </summary>
    private static JsonElement El(JsonNode node)
    {
        using var doc = JsonDocument.Parse(node.ToJsonString());
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Returns the first disallowed property name in document order, or null when all keys are
    /// allowed; this is the basis of every unknown_field error.
    /// </summary>
    private static string? Unknown(JsonElement obj, HashSet<string> allowed)
    {
        foreach (var prop in obj.EnumerateObject())
            if (!allowed.Contains(prop.Name)) return prop.Name;
        return null;
    }

    /// <summary>
    /// Returns null for a missing property or a non-string value, so a wrongly typed field looks
    /// the same as a missing one.
    /// </summary>
    private static string? Str(JsonElement obj, string name) => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static string? Str(JsonObject? obj, string name) => obj != null && obj.TryGetPropertyValue(name, out var v) && v is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    /// <summary>
    /// Returns null for missing, non-number or out-of-range values, and for numbers with a
    /// fractional part.
    /// </summary>
    private static int? Int(JsonElement obj, string name) => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var value) ? value : null;
}
