/*
 * Evaluates one JSON request about an extension package's permissions for a single account, and
 * applies it to an in-memory store of declarations, grants, running work and audit records. Apply
 * first rejects malformed, forbidden, secret-bearing or markup-bearing input. It then parses
 * package, caller, policy, grant, operation and declarations into a Context and dispatches on the
 * command to review, install or update, grant, deny, revoke, check, start work or inspect.
 * Handlers mutate the shared StoreState in place, and ComputeDiff classifies permission changes
 * and flags expansion that needs reconsent. Every path ends in Succeeded or Blocked, which
 * serialize results into cloned JsonElements.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Account-scoped extension permission reconsent.
/// </summary>
public static class ExtensionPermissionReconsent
{
    /// <summary>
    /// A literal that is refused wherever it occurs in a request string and in any diff attached to
    /// a blocked result. FindSecretMaterial and LeaksSecret test for it before the SecretShape
    /// match.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex2018canaryNEVER";

    /// <summary>
    /// Package ids have 2 to 128 characters of lowercase letters, digits, dots and hyphens, and
    /// start with a letter or digit.
    /// </summary>
    private static readonly Regex PackageIdPattern = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Account ids have the package-id shape but also allow underscores.
    /// </summary>
    private static readonly Regex AccountIdPattern = new("^[a-z0-9][a-z0-9._-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Used for contributionId, placement and the top-level workId; it has the same shape as
    /// package ids.
    /// </summary>
    private static readonly Regex LocalIdPattern = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// A digest is the sha256: prefix followed by exactly 64 lowercase hex digits, so uppercase hex
    /// fails.
    /// </summary>
    private static readonly Regex DigestPattern = new("^sha256:[0-9a-f]{64}$", RegexOptions.Compiled);
    /// <summary>
    /// Actor ids also allow colons and underscores. RequireGrantAudit rejects any actor that does
    /// not match.
    /// </summary>
    private static readonly Regex ActorIdPattern = new("^[a-z0-9][a-z0-9._:-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Versions have 1 to 64 characters, may use uppercase letters, plus signs and underscores, and
    /// must start with a letter or digit.
    /// </summary>
    private static readonly Regex VersionPattern = new("^[0-9A-Za-z][0-9A-Za-z.+_-]{0,63}$", RegexOptions.Compiled);
    /// <summary>
    /// The first segment needs at least two characters and at least one dotted segment must follow.
    /// For example, log.emit matches, while a.b and log do not. Catalog membership is checked
    /// separately.
    /// </summary>
    private static readonly Regex PermissionIdPattern = new(@"^[a-z][a-z0-9]+(\.[a-z0-9]+)+$", RegexOptions.Compiled);

    /// <summary>
    /// Case-insensitive shapes of credential-like text: token prefixes, PEM private key headers and
    /// bearer values. A match anywhere in a string blocks the request as secret_in_diff.
    /// </summary>
    private static readonly Regex SecretShape = new(
        @"sk_live_[A-Za-z0-9]+|ghp_[A-Za-z0-9]+|github_pat_[A-Za-z0-9_]+|gho_[A-Za-z0-9]+|xox[baprs]-|-----BEGIN [A-Z ]+PRIVATE KEY-----|bearer\s+[A-Za-z0-9._\-]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Any angle bracket or script-scheme marker in a request string or in an audited reason blocks
    /// the request with unsafe_diff_text.
    /// </summary>
    private static readonly Regex UnsafeText = new(
        @"[<>]|javascript:|data:text/html|<script",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepted values of command. A request without a command runs as review in Apply.
    /// </summary>
    private static readonly HashSet<string> Commands = new(StringComparer.Ordinal)
    {
        "review", "install", "update", "grant", "deny", "revoke", "check", "start-work", "inspect"
    };

    /// <summary>
    /// Property names skipped by the top-level field check and by the forbidden, secret and
    /// unsafe-text scans, so their contents are never inspected.
    /// </summary>
    private static readonly HashSet<string> VectorKeys = new(StringComparer.Ordinal)
    {
        "kind", "expected"
    };

    /// <summary>
    /// Every top-level request property Apply accepts besides those in VectorKeys. Any other name
    /// is blocked as a fetch, execute or unknown field.
    /// </summary>
    private static readonly HashSet<string> RequestKeys = new(StringComparer.Ordinal)
    {
        "command", "package", "caller", "actor", "reason", "reconsent", "declaration",
        "previousDeclaration", "grant", "operation", "policy", "workId", "now", "store",
        "contributionId", "placement"
    };

    private static readonly HashSet<string> PackageKeys = new(StringComparer.Ordinal) { "packageId", "version", "digest" };

    /// <summary>
    /// Caller fields accepted by TryReadCaller. Only accountId is required.
    /// </summary>
    private static readonly HashSet<string> CallerKeys = new(StringComparer.Ordinal)
    {
        "accountId", "actor", "reason", "principalId", "principalKind", "applicationId", "contributionId", "placement"
    };

    /// <summary>
    /// Declaration sections. Each section is turned into PermissionItem values, and items with the
    /// same id are merged.
    /// </summary>
    private static readonly HashSet<string> DeclarationKeys = new(StringComparer.Ordinal) { "permissions", "events", "visibility" };
    private static readonly HashSet<string> PermissionItemKeys = new(StringComparer.Ordinal) { "id", "scope", "reason" };
    /// <summary>
    /// Keys allowed on each entry of events.publish or events.subscribe.
    /// </summary>
    private static readonly HashSet<string> EventItemKeys = new(StringComparer.Ordinal) { "type", "schema", "schemaVersion", "scope", "publisherPackageId", "publisherKinds", "reason" };
    private static readonly HashSet<string> VisibilityKeys = new(StringComparer.Ordinal) { "applications" };
    /// <summary>
    /// Fields of the grant patch used by grant, deny and revoke. When accountId is given, it must
    /// equal the caller's account.
    /// </summary>
    private static readonly HashSet<string> GrantKeys = new(StringComparer.Ordinal) { "permissionId", "scope", "grantId", "accountId" };
    private static readonly HashSet<string> OperationKeys = new(StringComparer.Ordinal) { "permissionId", "scope", "workId" };
    private static readonly HashSet<string> PolicyKeys = new(StringComparer.Ordinal) { "onRevoke" };
    private static readonly HashSet<string> StoreKeys = new(StringComparer.Ordinal)
    {
        "declarations", "grants", "work", "audit"
    };

    /// <summary>
    /// Every scope key any permission may carry. Each key is in exactly one of the four typed sets
    /// below, and that set decides how the key is parsed, compared, intersected and merged.
    /// </summary>
    private static readonly HashSet<string> ScopeKeys = new(StringComparer.Ordinal)
    {
        "hosts", "methods", "names", "via", "prefixes", "roots", "recursive", "handle", "types", "scope",
        "publisherPackageId", "publisherKinds", "actions", "servers", "tools", "confirmation", "sources",
        "maxResults", "services", "archetypes", "targetIds", "operations", "applications", "levels",
        "schemaVersion", "endpoints", "paths", "projects", "maxBytes", "sessions", "contributions", "placements"
    };

    /// <summary>
    /// Scope keys that hold string lists. They are parsed as sorted unique arrays and compared by
    /// set containment.
    /// </summary>
    private static readonly HashSet<string> ArrayScopeKeys = new(StringComparer.Ordinal)
    {
        "hosts", "methods", "names", "prefixes", "roots", "types", "publisherKinds", "actions", "servers", "tools",
        "sources", "services", "archetypes", "targetIds", "operations", "applications", "levels", "endpoints", "paths",
        "projects", "sessions", "contributions", "placements"
    };

    /// <summary>
    /// Scope keys that hold non-negative int32 bounds, compared with less-or-equal.
    /// </summary>
    private static readonly HashSet<string> NumberScopeKeys = new(StringComparer.Ordinal) { "maxResults", "schemaVersion", "maxBytes" };
    private static readonly HashSet<string> BoolScopeKeys = new(StringComparer.Ordinal) { "recursive" };
    /// <summary>
    /// Scope keys compared by exact text.
    /// </summary>
    private static readonly HashSet<string> StringScopeKeys = new(StringComparer.Ordinal) { "via", "scope", "publisherPackageId", "handle", "confirmation" };

    /// <summary>
    /// Allowed onRevoke values. The choice decides whether affected work becomes cancelled or
    /// fenced.
    /// </summary>
    private static readonly HashSet<string> RevokePolicies = new(StringComparer.Ordinal) { "cancel", "fence" };

    /// <summary>
    /// Property names that block the request with fetch_forbidden at any depth.
    /// </summary>
    private static readonly HashSet<string> FetchKeys = new(StringComparer.Ordinal)
    {
        "url", "git", "registry", "tarball", "href", "fetch", "download"
    };

    /// <summary>
    /// Property names that block with execute_forbidden. FindForbidden checks them below the top
    /// level, and Apply's field loop checks them at the top level.
    /// </summary>
    private static readonly HashSet<string> ExecuteKeys = new(StringComparer.Ordinal)
    {
        "execute", "eval", "code", "wasm", "entry", "module", "spawn"
    };

    /// <summary>
    /// Compared ignoring case. Such a key blocks the request as secret_in_diff whatever its value
    /// holds.
    /// </summary>
    private static readonly HashSet<string> SecretKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "authorization", "bearer", "token", "accesstoken", "refreshtoken", "password", "secret",
        "apikey", "cookie", "privatekey", "credential"
    };

    /// <summary>
    /// Sort rank of human-readable diff lines by their first word, so additions and widenings come
    /// before removals. CompareDiffLine ranks an unlisted first word as 9.
    /// </summary>
    private static readonly Dictionary<string, int> ChangeRank = new(StringComparer.Ordinal)
    {
        ["added"] = 0,
        ["widened"] = 1,
        ["removed"] = 2,
        ["narrowed"] = 3,
        ["unchanged"] = 4
    };

    /// <summary>
    /// A closed set of permission ids. Each id maps to a family and to the only scope keys
    /// TryReadPermissionItem accepts for it, and an empty key list refuses every scope key on that
    /// permission. The family sets diff grouping and order. Through DefaultRevokePolicy, it also
    /// decides whether affected work is cancelled or fenced.
    /// </summary>
    private static readonly Dictionary<string, CatalogEntry> Catalog = new(StringComparer.Ordinal)
    {
        ["http.client"] = new("networking", new[] { "hosts", "methods" }),
        ["http.connection"] = new("networking", new[] { "endpoints", "methods", "paths" }),
        ["secret.use"] = new("secrets", new[] { "names", "via" }),
        ["secret.reveal"] = new("secrets", new[] { "names" }),
        ["storage.extension"] = new("storage", new[] { "prefixes" }),
        ["fs.handle"] = new("resources", new[] { "roots" }),
        ["fs.watch"] = new("resources", new[] { "roots", "recursive", "handle" }),
        ["fs.unwatch"] = new("resources", new[] { "roots", "recursive", "handle" }),
        ["log.emit"] = new("resources", new[] { "levels" }),
        ["clock.read"] = new("resources", Array.Empty<string>()),
        ["random.read"] = new("resources", Array.Empty<string>()),
        ["events.publish"] = new("publication", new[] { "types", "scope", "publisherPackageId", "publisherKinds", "schemaVersion" }),
        ["events.subscribe"] = new("subscriptions", new[] { "types", "scope", "publisherPackageId", "publisherKinds", "schemaVersion" }),
        ["host.action"] = new("resources", new[] { "actions" }),
        ["ui.surface"] = new("resources", new[] { "contributions", "placements" }),
        ["fs.workspace.read"] = new("resources", new[] { "projects", "maxBytes" }),
        ["fs.workspace.search"] = new("resources", new[] { "projects", "maxBytes" }),
        ["message.metadata.read"] = new("resources", new[] { "sessions" }),
        ["message.content.read"] = new("resources", new[] { "sessions" }),
        ["message.input.transform"] = new("resources", new[] { "sessions" }),
        ["message.output.transform"] = new("resources", new[] { "sessions" }),
        ["mcp.call"] = new("resources", new[] { "servers", "tools" }),
        ["tool.invoke"] = new("resources", new[] { "tools", "confirmation" }),
        ["data.query"] = new("resources", new[] { "sources", "maxResults" }),
        ["service.activate"] = new("resources", new[] { "services", "archetypes" }),
        ["target.operate"] = new("resources", new[] { "targetIds", "operations" }),
        ["contribution.llm"] = new("app.visibility", Array.Empty<string>()),
        ["contribution.storage"] = new("storage", Array.Empty<string>()),
        ["host.compat"] = new("resources", Array.Empty<string>()),
        ["app.visibility"] = new("app.visibility", new[] { "applications" })
    };

    /// <summary>Whether id is an emitted catalog permission (unknown and wildcard ids fail).</summary>
    public static bool IsCatalogPermission(string? id)
    {
        return id != null && Catalog.ContainsKey(id);
    }

    /// <summary>
    /// Evaluate an immutable permission-reconsent request with an empty store.
    /// </summary>
    public static ExtensionPermissionReconsentResult Evaluate(JsonElement document)
    {
        // Each call gets a fresh store, so nothing persists between calls. Commands that need a
        // stored declaration block unless the request carries an inline store.
        return Apply(new ExtensionPermissionReconsentStore(), document);
    }

    /// <summary>
    /// Evaluate a request and replace the supplied account store with the result.
    /// </summary>
    public static ExtensionPermissionReconsentResult Apply(
        ExtensionPermissionReconsentStore store,
        JsonElement document)
    {
        // Checks run in order: structure, forbidden keys, unknown fields, command, flags, package
        // and caller all come before the store is loaded. The first failure becomes the result.
        if (document.ValueKind != JsonValueKind.Object)
        {
            return Blocked("not_object", "/", "Permission reconsent request must be an object.");
        }

        // This recursive scan runs first, so a fetch key anywhere, or an execute key below the top
        // level, wins over every later error.
        var forbidden = FindForbidden(document, "");
        if (forbidden != null)
        {
            return forbidden.Value;
        }

        foreach (var property in document.EnumerateObject())
        {
            // The first top-level property outside both allowed sets decides the error. Fetch and
            // execute names are reported as such, and any other name as unknown_field.
            if (VectorKeys.Contains(property.Name) || RequestKeys.Contains(property.Name))
            {
                continue;
            }
            if (FetchKeys.Contains(property.Name))
            {
                return Blocked("fetch_forbidden", "/" + property.Name, "Permission reconsent cannot fetch package content.");
            }
            if (ExecuteKeys.Contains(property.Name))
            {
                return Blocked("execute_forbidden", "/" + property.Name, "Permission reconsent cannot execute package code.");
            }
            return Blocked("unknown_field", "/" + property.Name, "Unknown field " + property.Name + ".");
        }

        // A missing or non-string command defaults to review.
        var command = Str(document, "command") ?? "review";
        if (!Commands.Contains(command))
        {
            return Blocked("unknown_command", "/command", "Unknown permission-reconsent command " + command + ".");
        }

        // reconsent may be absent, null or a boolean. Only a literal true sets Context.Reconsent.
        if (document.TryGetProperty("reconsent", out var reconsentProperty) &&
            reconsentProperty.ValueKind is not (JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null or JsonValueKind.Undefined))
        {
            return Blocked("unknown_field", "/reconsent", "reconsent must be a boolean.");
        }

        // now is the logical clock written into timestamps and hashed into work and audit ids. It
        // defaults to 0 and must fit a non-negative int32, so fractional or larger values block.
        var now = 0;
        if (document.TryGetProperty("now", out var nowProperty) &&
            nowProperty.ValueKind != JsonValueKind.Null &&
            nowProperty.ValueKind != JsonValueKind.Undefined)
        {
            if (nowProperty.ValueKind != JsonValueKind.Number || !nowProperty.TryGetInt32(out now) || now < 0)
            {
                return Blocked("unknown_field", "/now", "now must be a non-negative integer.");
            }
        }

        // Package and caller are required, and their errors are reported before any store or scope
        // parsing.
        if (!TryReadPackage(document, out var pkg, out var packageError))
        {
            return packageError!.Value;
        }

        if (!TryReadCaller(document, out var caller, out var callerError))
        {
            return callerError!.Value;
        }

        // A top-level actor and reason override the caller's own fields. ReadActor covers the case
        // where a top-level actor is present but unreadable.
        var actor = ReadActor(document, caller!);
        var reason = ReadReason(document, caller!);

        // Only an object store is read, so a store of another JSON type is ignored and the
        // supplied store keeps its state. A parsed inline store is passed to the supplied store's
        // Replace before any command runs.
        if (document.TryGetProperty("store", out var storeProperty) && storeProperty.ValueKind == JsonValueKind.Object)
        {
            if (!TryReadStore(storeProperty, out var inline, out var storeError))
            {
                return storeError!.Value;
            }
            store.State.Replace(inline);
        }

        // Both scans walk the whole request. The secret scan includes the store subtree, while the
        // unsafe-text scan skips it.
        var secret = FindSecretMaterial(document, "");
        if (secret != null)
        {
            return secret.Value;
        }

        var unsafeText = FindUnsafeText(document, "");
        if (unsafeText != null)
        {
            return unsafeText.Value;
        }

        // A top-level contributionId or placement wins over the caller's value, and either one is
        // validated only when present.
        var contributionId = Str(document, "contributionId") ?? caller!.ContributionId;
        var placement = Str(document, "placement") ?? caller!.Placement;
        if (contributionId != null && !LocalIdPattern.IsMatch(contributionId))
        {
            return Blocked("unknown_field", "/contributionId", "Contribution id must be package-local.");
        }
        if (placement != null && !LocalIdPattern.IsMatch(placement))
        {
            return Blocked("unknown_field", "/placement", "Placement must be a lowercase identifier.");
        }

        // The Context holds the values settled so far. Policy, grant, operation, workId and the
        // declarations are attached afterwards as they parse.
        var ctx = new Context(
            command,
            pkg!,
            caller!,
            actor,
            reason,
            reconsentProperty.ValueKind == JsonValueKind.True,
            contributionId,
            placement,
            now);

        // policy, grant and operation are parsed whenever present, whatever the command, so a
        // malformed one blocks even a command that never uses it.
        if (document.TryGetProperty("policy", out var policyProperty))
        {
            if (!TryReadPolicy(policyProperty, out var policy, out var policyError))
            {
                return policyError!.Value;
            }
            ctx.Policy = policy;
        }

        if (document.TryGetProperty("grant", out var grantProperty))
        {
            if (!TryReadGrantPatch(grantProperty, "/grant", out var grant, out var grantError))
            {
                return grantError!.Value;
            }
            ctx.Grant = grant;
        }

        if (document.TryGetProperty("operation", out var operationProperty))
        {
            if (!TryReadOperation(operationProperty, out var operation, out var opError))
            {
                return opError!.Value;
            }
            ctx.Operation = operation;
        }

        // Only the top-level workId is pattern-checked here. When work is started, it takes
        // precedence over operation.workId.
        var workId = Str(document, "workId");
        if (workId != null)
        {
            if (!LocalIdPattern.IsMatch(workId))
            {
                return Blocked("unknown_field", "/workId", "workId must be a lowercase identifier.");
            }
            ctx.WorkId = workId;
        }

        // declaration and previousDeclaration share one parser. When previousDeclaration is given,
        // BaselinePermissions uses it as the diff baseline.
        if (document.TryGetProperty("declaration", out var declarationProperty))
        {
            if (!TryReadDeclaration(declarationProperty, "/declaration", out var declaration, out var declarationError))
            {
                return declarationError!.Value;
            }
            ctx.Declaration = declaration;
        }

        if (document.TryGetProperty("previousDeclaration", out var previousProperty))
        {
            if (!TryReadDeclaration(previousProperty, "/previousDeclaration", out var previousDeclaration, out var prevError))
            {
                return prevError!.Value;
            }
            ctx.PreviousDeclaration = previousDeclaration;
        }

        // Each handler reads and mutates store.State directly, so any write a handler makes stays
        // in the supplied store.
        var result = command switch
        {
            "review" => Review(store.State, ctx),
            "update" or "install" => ApplyPackage(store.State, ctx),
            "grant" => ApplyGrant(store.State, ctx),
            "deny" => ApplyDeny(store.State, ctx),
            "revoke" => ApplyRevoke(store.State, ctx),
            "check" => CheckWork(store.State, ctx, false),
            "start-work" => CheckWork(store.State, ctx, true),
            "inspect" => Inspect(store.State, ctx),
            _ => Blocked("unknown_command", "/command", "Unknown permission-reconsent command " + command + ".")
        };

        return result;
    }

    /// <summary>Deterministic SHA-256 identifier.</summary>
    public static string ScopeId(string prefix, params string[] parts)
    {
        // Joins the parts with a pipe, hashes the UTF-8 bytes with SHA-256 and keeps the first 16
        // lowercase hex characters after the prefix. The same parts always give the same id, so
        // grant, work and audit ids can be rebuilt from their inputs.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts)))).ToLowerInvariant();
        return prefix + digest[..16];
    }

    /// <summary>
    /// Canonical string of a scope for emitted fixture comparison: present keys, sorted by key,
    /// array keys sorted/unique comma joined and omitted when empty, others compact JSON.
    /// </summary>
    public static string CanonicalScope(JsonObject? scope)
    {
        // A null scope and a scope whose values are all empty both give the empty string.
        // ApplyRevoke relies on this to decide a full revocation.
        if (scope == null)
        {
            return "";
        }
        var chunks = new List<string>();
        // Keys are sorted ordinally. For example, {hosts:[b,a,a], recursive:true, via:""} gives
        // hosts=a,b recursive=true, because the empty string is dropped.
        foreach (var key in scope.Select(item => item.Key).OrderBy(item => item, StringComparer.Ordinal))
        {
            // A JSON null value is skipped like an absent key.
            var node = scope[key];
            if (node == null)
            {
                continue;
            }
            switch (node)
            {
                // Array values are deduplicated and sorted, and empty strings are removed. An
                // empty result leaves the key out entirely.
                case JsonArray array:
                    var values = UniqueSorted(array.Select(node => node?.GetValue<string>() ?? node?.ToString() ?? ""));
                    if (values.Count > 0)
                    {
                        chunks.Add(key + "=" + string.Join(",", values));
                    }
                    break;
                // Booleans are tried before numbers, and false still prints as key=false, unlike
                // an empty array.
                case JsonValue value when value.TryGetValue<bool>(out var flag):
                    chunks.Add(key + "=" + flag.ToString().ToLowerInvariant());
                    break;
                case JsonValue value when value.TryGetValue<int>(out var number):
                    chunks.Add(key + "=" + number);
                    break;
                case JsonValue value when value.TryGetValue<long>(out var longNumber):
                    chunks.Add(key + "=" + longNumber);
                    break;
                // Other value kinds and empty strings add no chunk.
                case JsonValue value when value.TryGetValue<string>(out var text) && text.Length > 0:
                    chunks.Add(key + "=" + text);
                    break;
            }
        }
        return string.Join(" ", chunks);
    }

    /// <summary>
    /// Install and update share this path. The new declaration is diffed against the baseline, and
    /// expansion is blocked unless reconsent is true. Every grant for this account and package is
    /// then rebuilt from the declaration.
    /// </summary>
    private static ExtensionPermissionReconsentResult ApplyPackage(StoreState state, Context ctx)
    {
        if (ctx.Declaration == null)
        {
            return Blocked("missing_declaration", "/declaration", "Install and update require a permission declaration.");
        }

        // The baseline is previousDeclaration, else the active grants, else the stored
        // declaration. The granted digest comes from the first active grant, so a new digest
        // counts as expansion only when something is granted.
        var baseline = BaselinePermissions(state, ctx);
        var granted = GrantedDigest(state, ctx);
        var diff = ComputeDiff(baseline, ctx.Declaration, ctx.Package.Digest, granted);
        // RequiresReconsent equals Expansion: any added or widened permission, or a digest change.
        // The block returns the diff, and no state has been written at this point.
        if (diff.RequiresReconsent && !ctx.Reconsent)
        {
            return Blocked(
                "reconsent_required",
                "/reconsent",
                "Permission expansion requires explicit reconsent.",
                expansion: true,
                reduction: diff.Reduction,
                requiresReconsent: true,
                diff: diff);
        }

        // Audit fields are demanded only when reconsent is needed, so a pure reduction or an
        // unchanged update runs without actor or reason.
        if (diff.RequiresReconsent)
        {
            var audited = RequireGrantAudit(ctx);
            if (audited != null)
            {
                return audited.Value;
            }
        }

        var existing = GrantsFor(state, ctx.Caller.AccountId, ctx.Package.PackageId);
        var next = new List<JsonObject>();
        // Ids kept by the new declaration. They are listed in the audit record when reconsent is
        // given.
        var keep = ctx.Declaration.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);

        foreach (var item in ctx.Declaration)
        {
            var sameAsPrior = existing.FirstOrDefault(grant => Str(grant, "permissionId") == item.Id);
            // A prior deny or revoke survives an update without reconsent. The record is copied
            // with the new digest, version and timestamp but keeps its status and scope.
            var previouslyAbsent = sameAsPrior is not null && Str(sameAsPrior, "status") is "denied" or "revoked";
            if (previouslyAbsent && !ctx.Reconsent)
            {
                var inert = CloneObj(sameAsPrior!);
                inert["digest"] = ctx.Package.Digest;
                inert["version"] = ctx.Package.Version!;
                inert["updatedAt"] = ctx.Now;
                next.Add(inert);
                continue;
            }
            // Without reconsent, an already granted permission keeps only the overlap of its old
            // grant and the new declared scope, so an update cannot enlarge it. With reconsent, or
            // for a permission with no prior record, the full declared scope is granted.
            var nextScope = CloneObj(item.Scope);
            if (sameAsPrior is not null && Str(sameAsPrior, "status") == "granted" && !ctx.Reconsent)
            {
                nextScope = IntersectScope(AsObject(sameAsPrior["scope"]), item.Scope);
            }
            // UpsertGrantRecord keeps createdAt from the prior record, and falls back to its
            // actor, reason, contribution and placement when the request gives none.
            next.Add(UpsertGrantRecord(ctx, item, nextScope, "granted", sameAsPrior));
        }

        // The declaration is stored before the old grants are compared, and it replaces any
        // earlier one for this account and package.
        UpsertDeclaration(state, ctx);

        // Each old grant is compared with its rebuilt counterpart. If it was dropped, is no longer
        // granted, moved to another digest or lost scope, active work under it is re-evaluated. A
        // dropped permission is represented by a revoked clone with an empty scope, which only
        // AffectWork uses and which is never stored.
        foreach (var grant in existing)
        {
            var retained = next.FirstOrDefault(item => Str(item, "permissionId") == Str(grant, "permissionId"));
            var retainedScope = retained == null ? new JsonObject() : AsObject(retained["scope"]);
            if (retained == null ||
                Str(retained, "status") != "granted" ||
                Str(retained, "digest") != Str(grant, "digest") ||
                !ScopeSubset(AsObject(grant["scope"]), retainedScope))
            {
                var target = retained ?? CloneObj(grant);
                if (retained == null)
                {
                    target["status"] = "revoked";
                    target["scope"] = new JsonObject();
                }
                AffectWork(state, ctx, target, Str(grant, "family") ?? FamilyOf(Str(grant, "permissionId")));
            }
        }

        // All old grants for this account and package are replaced by the rebuilt list. Grants of
        // other accounts or packages stay as they are.
        state.Grants = state.Grants.Where(grant => Str(grant, "accountId") != ctx.Caller.AccountId || Str(grant, "packageId") != ctx.Package.PackageId).ToList();
        state.Grants.AddRange(next);

        var keys = keep.OrderBy(item => item, StringComparer.Ordinal).ToList();
        // With reconsent, one audit record lists every kept id. Without it, a reduction records
        // only the removed and narrowed ids, with actor package and reason compatible reduction
        // unless the request gave its own. An unchanged update writes no audit record.
        if (ctx.Reconsent)
        {
            AppendAudit(state, ctx, keys, "applied", null);
        }
        else if (diff.Reduction)
        {
            var reduced = diff.Removed.Concat(diff.Narrowed).Select(item => item.Id).OrderBy(item => item, StringComparer.Ordinal).ToList();
            AppendAudit(
                state,
                ctx with { Actor = ctx.Actor ?? "package", Reason = ctx.Reason ?? "compatible reduction" },
                reduced,
                "applied",
                null);
        }

        return Succeeded(ctx.Command == "install" ? "installed" : "updated", state, ctx, diff);
    }

    /// <summary>
    /// Read-only. Diffs the request declaration, or else the stored one, against the baseline, and
    /// blocks only when neither exists.
    /// </summary>
    private static ExtensionPermissionReconsentResult Review(StoreState state, Context ctx)
    {
        var proposed = ctx.Declaration ?? DeclarationPermissions(state, ctx);
        if (proposed == null)
        {
            return Blocked("missing_declaration", "/declaration", "Review requires a permission declaration.");
        }
        var diff = ComputeDiff(BaselinePermissions(state, ctx), proposed, ctx.Package.Digest, GrantedDigest(state, ctx));
        return Succeeded("reviewed", state, ctx, diff);
    }

    /// <summary>
    /// Grants one declared permission. Checks run in order: audit fields, account match,
    /// permissionId, an available declaration, and that the id is declared. The record is then
    /// upserted, and active work outside the new scope ends.
    /// </summary>
    private static ExtensionPermissionReconsentResult ApplyGrant(StoreState state, Context ctx)
    {
        var audited = RequireGrantAudit(ctx);
        if (audited != null)
        {
            return audited.Value;
        }

        var patch = ctx.Grant;
        // A patch accountId is optional, but when present it must equal the caller's account.
        if (patch?.AccountId != null && patch.AccountId != ctx.Caller.AccountId)
        {
            return Blocked("cross_account_apply", "/grant/accountId", "Grants cannot be applied across accounts.");
        }
        if (patch?.PermissionId == null)
        {
            return Blocked("unknown_field", "/grant/permissionId", "Grant requires permissionId.");
        }
        // The request's declaration is preferred over the stored one here, while deny uses the
        // opposite order.
        if (!TryRequiredDeclaration(state, ctx, out var declaration, out var missing))
        {
            return missing!.Value;
        }
        var declared = declaration.FirstOrDefault(entry => entry.Id == patch.PermissionId);
        if (declared == null)
        {
            return Blocked("undeclared_permission", "/grant/permissionId", "Permission " + patch.PermissionId + " is not declared.");
        }

        // An empty patch scope means the whole declared scope, and a non-empty one must fit inside
        // it. For example, hosts [a] within declared hosts [a,b] passes, while hosts [c] blocks
        // with undeclared_scope.
        var requested = patch.Scope.Count > 0 ? CloneObj(patch.Scope) : CloneObj(declared.Scope);
        if (!ScopeSubset(requested, declared.Scope))
        {
            return Blocked("undeclared_scope", "/grant/scope", "A grant cannot exceed the declared permission scope.");
        }

        var existing = GrantsFor(state, ctx.Caller.AccountId, ctx.Package.PackageId).FirstOrDefault(grant => Str(grant, "permissionId") == patch.PermissionId);
        var record = UpsertGrantRecord(ctx, declared, requested, "granted", existing);
        ReplaceGrant(state, record);
        // A regrant with a narrower scope ends active work that no longer fits, using the request
        // policy or the family default.
        AffectWork(state, ctx, record, declared.Family);
        AppendAudit(state, ctx, new List<string> { patch.PermissionId }, "applied", null);
        // The prior record is the diff baseline only if it was granted, so a grant after a deny
        // shows as added. The prior record's digest feeds digestChanged.
        var baseline = existing != null && Str(existing, "status") == "granted"
            ? new List<PermissionItem> { AsPermission(existing) }
            : new List<PermissionItem>();
        var diff = ComputeDiff(baseline, new List<PermissionItem> { AsPermission(record) }, ctx.Package.Digest, Str(existing, "digest"));
        return Succeeded("granted", state, ctx, diff);
    }

    /// <summary>
    /// Denies a permission for this account and package. A denied record is written even when
    /// nothing was declared or granted before.
    /// </summary>
    private static ExtensionPermissionReconsentResult ApplyDeny(StoreState state, Context ctx)
    {
        var audited = RequireGrantAudit(ctx);
        if (audited != null)
        {
            return audited.Value;
        }

        var patch = ctx.Grant;
        if (patch?.AccountId != null && patch.AccountId != ctx.Caller.AccountId)
        {
            return Blocked("cross_account_apply", "/grant/accountId", "Grants cannot be applied across accounts.");
        }
        if (patch?.PermissionId == null)
        {
            return Blocked("unknown_field", "/grant/permissionId", "Deny requires permissionId.");
        }
        var unknown = CatalogPermission(patch.PermissionId, "/grant/permissionId");
        if (unknown != null)
        {
            return unknown.Value;
        }

        // The stored declaration wins over the request's. If neither declares the id, an item is
        // built from the catalog family, the patch scope and the request reason.
        var declared = DeclarationPermissions(state, ctx) ?? ctx.Declaration;
        var declaredPermission = declared?.FirstOrDefault(entry => entry.Id == patch.PermissionId);
        declaredPermission ??= new PermissionItem(
            patch.PermissionId,
            FamilyOf(patch.PermissionId),
            patch.Scope.Count > 0 ? patch.Scope : new JsonObject(),
            ctx.Reason ?? "");

        var existing = GrantsFor(state, ctx.Caller.AccountId, ctx.Package.PackageId).FirstOrDefault(grant => Str(grant, "permissionId") == patch.PermissionId);
        // A denied record keeps the patch scope or the declared scope. AffectWork still ends every
        // active work item for the permission, because the status is not granted.
        var record = UpsertGrantRecord(ctx, declaredPermission, patch.Scope.Count > 0 ? patch.Scope : declaredPermission.Scope, "denied", existing);
        ReplaceGrant(state, record);
        AffectWork(state, ctx, record, declaredPermission.Family);
        AppendAudit(state, ctx, new List<string> { patch.PermissionId }, "applied", null);
        // The diff always reports the permission as removed.
        return Succeeded("denied", state, ctx, SingleChangeDiff("removed", declaredPermission));
    }

    /// <summary>
    /// Revokes all or part of a granted permission, found by grantId or by permissionId.
    /// </summary>
    private static ExtensionPermissionReconsentResult ApplyRevoke(StoreState state, Context ctx)
    {
        var audited = RequireGrantAudit(ctx);
        if (audited != null)
        {
            return audited.Value;
        }

        var patch = ctx.Grant;
        if (patch?.AccountId != null && patch.AccountId != ctx.Caller.AccountId)
        {
            return Blocked("cross_account_apply", "/grant/accountId", "Grants cannot be applied across accounts.");
        }
        if (patch?.PermissionId == null && patch?.GrantId == null)
        {
            return Blocked("unknown_field", "/grant", "Revoke requires permissionId or grantId.");
        }

        // A record matches on either id and the first match wins. If grantId and permissionId
        // point to different records, whichever comes first in the store is used.
        var grant = GrantsFor(state, ctx.Caller.AccountId, ctx.Package.PackageId).FirstOrDefault(item =>
            (patch!.GrantId != null && Str(item, "grantId") == patch.GrantId) ||
            (patch!.PermissionId != null && Str(item, "permissionId") == patch.PermissionId));
        // Only a granted record can be revoked. Revoking a denied or already revoked permission
        // blocks with missing_grant.
        if (grant == null || Str(grant, "status") != "granted")
        {
            return Blocked("missing_grant", "/grant", "Revoke requires an existing granted permission.");
        }

        var nextScope = CloneObj(AsObject(grant["scope"]));
        var nextStatus = "revoked";
        // A patch scope makes the revoke partial by removing its array values from the grant. For
        // example, hosts [a,b] minus [a] leaves hosts [b], still granted and reported as narrowed.
        // Minus [a,b] drops the key, and if no other key remains the canonical scope is empty and
        // the grant becomes revoked.
        if (patch!.Scope.Count > 0)
        {
            nextScope = SubtractScope(AsObject(grant["scope"]), patch.Scope);
            nextStatus = string.IsNullOrEmpty(CanonicalScope(nextScope)) ? "revoked" : "granted";
        }
        else
        {
            // Without a patch scope, the grant is emptied and revoked.
            nextScope = new JsonObject();
        }
        // From holds the old scope, so the diff line shows the scope before and after.
        var revoked = new PermissionItem(Str(grant, "permissionId")!, Str(grant, "family") ?? FamilyOf(Str(grant, "permissionId")), nextScope, ctx.Reason ?? "") { From = AsObject(grant["scope"]) };
        var record = UpsertGrantRecord(ctx, revoked, nextScope, nextStatus, grant);
        ReplaceGrant(state, record);
        AffectWork(state, ctx, record, revoked.Family);
        AppendAudit(state, ctx, new List<string> { revoked.Id }, "applied", null);
        var change = nextStatus == "revoked" ? "removed" : "narrowed";
        return Succeeded("revoked", state, ctx, SingleChangeDiff(change, revoked, AsObject(grant["scope"])));
    }

    /// <summary>
    /// Shared by check and start-work. Both run the same gates, and only start-work records an
    /// active work item. The first failing gate is returned, in this order: operation id, catalog,
    /// stored declaration, declared id, grant present, digest match, not denied, not revoked,
    /// scope, contribution, placement.
    /// </summary>
    private static ExtensionPermissionReconsentResult CheckWork(StoreState state, Context ctx, bool start)
    {
        var operation = ctx.Operation;
        if (operation?.PermissionId == null)
        {
            return Blocked("unknown_field", "/operation/permissionId", "Check requires operation.permissionId.");
        }
        var unknown = CatalogPermission(operation.PermissionId, "/operation/permissionId");
        if (unknown != null)
        {
            return unknown.Value;
        }

        // Only the stored declaration counts here, and a declaration in the request is not
        // consulted.
        var declared = DeclarationPermissions(state, ctx);
        if (declared == null)
        {
            return Blocked("missing_declaration", "/declaration", "Work requires a stored permission declaration.");
        }
        var declaredPermission = declared.FirstOrDefault(entry => entry.Id == operation.PermissionId);
        if (declaredPermission == null)
        {
            return Blocked("undeclared_permission", "/operation/permissionId", "Permission " + operation.PermissionId + " is not declared.");
        }

        var grant = GrantsFor(state, ctx.Caller.AccountId, ctx.Package.PackageId).FirstOrDefault(entry => Str(entry, "permissionId") == operation.PermissionId);
        if (grant == null)
        {
            return Blocked("missing_grant", "/operation", "Declared permissions are not authority without a grant.");
        }
        // A grant is tied to the exact package digest. Any new digest blocks until install or
        // update rebuilds the grants.
        if (Str(grant, "digest") != ctx.Package.Digest)
        {
            return Blocked("changed_digest", "/package/digest", "Grant digest does not match the package digest.");
        }
        if (Str(grant, "status") == "denied")
        {
            return Blocked("grant_denied", "/grant", "Permission " + operation.PermissionId + " is denied.");
        }
        if (Str(grant, "status") == "revoked")
        {
            return Blocked("grant_revoked", "/grant", "Permission " + operation.PermissionId + " is revoked.");
        }

        // The requested scope must fit both the grant and the declaration. An empty operation
        // scope fits any grant.
        var requested = operation.Scope;
        if (!ScopeSubset(requested, AsObject(grant["scope"])) || !ScopeSubset(requested, declaredPermission.Scope))
        {
            return Blocked("scope_mismatch", "/operation/scope", "Operation scope is not granted.");
        }

        // Contribution and placement constrain only when both the grant and the request carry
        // them.
        var grantContribution = Str(grant, "contributionId");
        if (grantContribution != null && ctx.ContributionId != null && grantContribution != ctx.ContributionId)
        {
            return Blocked("undeclared_permission", "/contributionId", "Grant contribution does not match the caller.");
        }
        var grantPlacement = Str(grant, "placement");
        if (grantPlacement != null && ctx.Placement != null && grantPlacement != ctx.Placement)
        {
            return Blocked("scope_mismatch", "/placement", "Grant placement does not match the caller.");
        }

        if (start)
        {
            // Work id precedence is the top-level workId, then operation.workId, then a hash of
            // account, package, permission and now. Two start-work calls with the same inputs and
            // clock therefore yield the same id.
            var workId = ctx.WorkId ?? operation.WorkId ?? ScopeId("wrk_", ctx.Caller.AccountId, ctx.Package.PackageId, operation.PermissionId, ctx.Now.ToString());
            // Any earlier item with this workId is dropped, so the id appears once in the work
            // list.
            state.Work = state.Work.Where(item => Str(item, "workId") != workId).ToList();
            state.Work.Add(new JsonObject
            {
                ["workId"] = workId,
                ["accountId"] = ctx.Caller.AccountId,
                ["packageId"] = ctx.Package.PackageId,
                ["digest"] = ctx.Package.Digest,
                ["grantId"] = Str(grant, "grantId"),
                ["permissionId"] = operation.PermissionId,
                ["scope"] = CloneObj(requested),
                ["status"] = "active",
                ["startedAt"] = ctx.Now
            });
            return Succeeded("started", state, ctx, null);
        }

        return Succeeded("allowed", state, ctx, null);
    }

    /// <summary>
    /// Like Review, but it never blocks. With no declaration anywhere, it diffs an empty list and
    /// reports every baseline item as removed.
    /// </summary>
    private static ExtensionPermissionReconsentResult Inspect(StoreState state, Context ctx)
    {
        var proposed = ctx.Declaration ?? DeclarationPermissions(state, ctx) ?? new List<PermissionItem>();
        var diff = ComputeDiff(BaselinePermissions(state, ctx), proposed, ctx.Package.Digest, GrantedDigest(state, ctx));
        return Succeeded("inspected", state, ctx, diff);
    }

    /// <summary>
    /// Order of precedence: an explicit previousDeclaration, else this account's granted grants for
    /// the package, else the stored declaration, else an empty list. Denied and revoked grants are
    /// never part of the baseline.
    /// </summary>
    private static List<PermissionItem> BaselinePermissions(StoreState state, Context ctx)
    {
        if (ctx.PreviousDeclaration != null)
        {
            return ctx.PreviousDeclaration;
        }

        var active = GrantsFor(state, ctx.Caller.AccountId, ctx.Package.PackageId)
            .Where(grant => Str(grant, "status") == "granted")
            .Select(AsPermission)
            .ToList();
        if (active.Count > 0)
        {
            return active;
        }
        return DeclarationPermissions(state, ctx) ?? new List<PermissionItem>();
    }

    /// <summary>
    /// Returns null, not an empty list, when nothing is stored for this account and package, so
    /// callers can tell a missing declaration from an empty one.
    /// </summary>
    private static List<PermissionItem>? DeclarationPermissions(StoreState state, Context ctx)
    {
        var record = state.Declarations.FirstOrDefault(item => Str(item, "accountId") == ctx.Caller.AccountId && Str(item, "packageId") == ctx.Package.PackageId);
        return record == null ? null : PermissionsFromNode(record["permissions"]);
    }

    /// <summary>
    /// Digest of the first granted record. It is null when nothing is granted, which ComputeDiff
    /// treats as no digest change.
    /// </summary>
    private static string? GrantedDigest(StoreState state, Context ctx)
    {
        var active = GrantsFor(state, ctx.Caller.AccountId, ctx.Package.PackageId).FirstOrDefault(grant => Str(grant, "status") == "granted");
        return Str(active, "digest");
    }

    /// <summary>
    /// Uses the request declaration first and the stored one second, and blocks with
    /// missing_declaration when neither exists.
    /// </summary>
    private static bool TryRequiredDeclaration(StoreState state, Context ctx, out List<PermissionItem> permissions, out ExtensionPermissionReconsentResult? error)
    {
        var declared = ctx.Declaration ?? DeclarationPermissions(state, ctx);
        if (declared == null)
        {
            permissions = new List<PermissionItem>();
            error = Blocked("missing_declaration", "/declaration", "Grant requires a stored permission declaration.");
            return false;
        }
        permissions = declared;
        error = null;
        return true;
    }

    /// <summary>
    /// Keeps at most one declaration per account and package: the old one is removed and the new
    /// one appended.
    /// </summary>
    private static void UpsertDeclaration(StoreState state, Context ctx)
    {
        var next = new JsonObject
        {
            ["accountId"] = ctx.Caller.AccountId,
            ["packageId"] = ctx.Package.PackageId,
            ["digest"] = ctx.Package.Digest,
            ["version"] = ctx.Package.Version,
            ["contributionId"] = ctx.ContributionId,
            ["placement"] = ctx.Placement,
            ["permissions"] = PermissionArray(ctx.Declaration!)
        };
        state.Declarations = state.Declarations
            .Where(item => Str(item, "accountId") != ctx.Caller.AccountId || Str(item, "packageId") != ctx.Package.PackageId)
            .ToList();
        state.Declarations.Add(next);
    }

    /// <summary>
    /// Builds a fresh record rather than editing the prior one. grantId hashes account, package,
    /// digest and permission, so it stays fixed for one digest and changes with a new one. Values
    /// missing from the request fall back to the prior record's contribution, placement, actor and
    /// reason. createdAt is kept from the prior record when it holds an integer.
    /// </summary>
    private static JsonObject UpsertGrantRecord(Context ctx, PermissionItem item, JsonObject? scope, string status, JsonObject? prior)
    {
        var record = new JsonObject
        {
            ["grantId"] = ScopeId("grt_", ctx.Caller.AccountId, ctx.Package.PackageId, ctx.Package.Digest!, item.Id),
            ["accountId"] = ctx.Caller.AccountId,
            ["packageId"] = ctx.Package.PackageId,
            ["digest"] = ctx.Package.Digest,
            ["version"] = ctx.Package.Version,
            ["contributionId"] = ctx.ContributionId ?? Str(prior, "contributionId"),
            ["placement"] = ctx.Placement ?? Str(prior, "placement"),
            ["permissionId"] = item.Id,
            ["family"] = item.Family,
            ["scope"] = CloneObj(scope),
            ["status"] = status,
            ["actor"] = ctx.Actor ?? Str(prior, "actor"),
            ["reason"] = ctx.Reason ?? Str(prior, "reason"),
            ["createdAt"] = prior == null ? ctx.Now : Int(prior, "createdAt") ?? ctx.Now,
            ["updatedAt"] = ctx.Now
        };
        return record;
    }

    /// <summary>
    /// Removes any record with the same account, package and permission before appending, which
    /// keeps one record per combination.
    /// </summary>
    private static void ReplaceGrant(StoreState state, JsonObject record)
    {
        state.Grants = state.Grants
            .Where(grant => Str(grant, "accountId") != Str(record, "accountId") || Str(grant, "packageId") != Str(record, "packageId") || Str(grant, "permissionId") != Str(record, "permissionId"))
            .ToList();
        state.Grants.Add(record);
    }

    /// <summary>
    /// Ends active work that the updated grant no longer covers. Work matches on account, package,
    /// permission and active status. It survives only while the grant is granted and the work scope
    /// is within the grant scope. Other matching work becomes cancelled or fenced, with endedAt and
    /// the chosen policy recorded.
    /// </summary>
    private static void AffectWork(StoreState state, Context ctx, JsonObject grant, string? family)
    {
        // A request policy wins; otherwise the family default applies.
        var policy = ctx.Policy?.OnRevoke ?? DefaultRevokePolicy(family);
        foreach (var item in state.Work)
        {
            if (Str(item, "accountId") != ctx.Caller.AccountId ||
                Str(item, "packageId") != ctx.Package.PackageId ||
                Str(item, "permissionId") != Str(grant, "permissionId") ||
                Str(item, "status") != "active")
            {
                continue;
            }
            // For example, a grant narrowed to hosts [a] while work used hosts [a,b] fails the
            // subset test, so that work ends. Work with hosts [a] continues.
            if (Str(grant, "status") == "granted" && ScopeSubset(AsObject(item["scope"]), AsObject(grant["scope"])))
            {
                continue;
            }
            item["status"] = policy == "cancel" ? "cancelled" : "fenced";
            item["endedAt"] = ctx.Now;
            item["policy"] = policy;
        }
    }

    private static string DefaultRevokePolicy(string? family)
    {
        // The secrets and networking families cancel work by default. Every other family,
        // including null, fences it.
        return family is "secrets" or "networking" ? "cancel" : "fence";
    }

    /// <summary>
    /// Classifies proposed permissions against previous ones by id. Added means the id is new.
    /// Unchanged means the canonical scope is the same. Narrowed means the new scope fits inside
    /// the old one. Widened is anything else, including a scope that both gains and loses values.
    /// Removed means an old id is absent. Expansion is added, widened or a digest change, reduction
    /// is removed or narrowed, and reconsent is required exactly when there is expansion.
    /// </summary>
    private static Diff ComputeDiff(List<PermissionItem> previous, List<PermissionItem> proposed, string? nextDigest, string? previousDigest)
    {
        // Ids must be unique within each list, since ToDictionary throws on a repeat. Declarations
        // are merged by id and grants are kept one per permission, which keeps ids unique.
        var oldById = previous.ToDictionary(item => item.Id, StringComparer.Ordinal);
        var nextById = proposed.ToDictionary(item => item.Id, StringComparer.Ordinal);
        var added = new List<PermissionItem>();
        var removed = new List<PermissionItem>();
        var widened = new List<PermissionItem>();
        var narrowed = new List<PermissionItem>();
        var unchanged = new List<PermissionItem>();
        // No digest change is reported when the previous digest is unknown. Any two differing
        // known digests set digestChanged, so an update with the same scopes still needs
        // reconsent.
        var digestChanged = previousDigest != null && nextDigest != previousDigest;

        // Iterated in family-then-id order, so each output list is deterministic.
        foreach (var item in nextById.Values.OrderBy(item => item, PermissionComparer.Instance))
        {
            if (!oldById.TryGetValue(item.Id, out var before))
            {
                added.Add(item);
                continue;
            }
            if (CanonicalScope(before.Scope) == CanonicalScope(item.Scope))
            {
                unchanged.Add(item);
                continue;
            }
            if (ScopeSubset(item.Scope, before.Scope))
            {
                // From records the previous scope for before-and-after rendering.
                narrowed.Add(item with { From = before.Scope });
            }
            else
            {
                widened.Add(item with { From = before.Scope });
            }
        }

        foreach (var item in oldById.Values.OrderBy(item => item, PermissionComparer.Instance))
        {
            if (!nextById.ContainsKey(item.Id))
            {
                removed.Add(item);
            }
        }

        var expansion = added.Count > 0 || widened.Count > 0 || digestChanged;
        var reduction = removed.Count > 0 || narrowed.Count > 0;

        return new Diff(
            added,
            removed,
            widened,
            narrowed,
            unchanged,
            digestChanged,
            expansion,
            reduction,
            expansion,
            nextDigest,
            previousDigest);
    }

    /// <summary>
    /// Builds the diff for a single-permission change from grant, deny or revoke. The digest fields
    /// stay unset, and expansion follows only from added or widened.
    /// </summary>
    private static Diff SingleChangeDiff(string change, PermissionItem item, JsonObject? from = null)
    {
        var added = new List<PermissionItem>();
        var removed = new List<PermissionItem>();
        var widened = new List<PermissionItem>();
        var narrowed = new List<PermissionItem>();
        var unchanged = new List<PermissionItem>();
        // An explicit from overrides the item's own From.
        var entry = item with { From = from ?? item.From };
        switch (change)
        {
            case "added":
                added.Add(entry);
                break;
            case "removed":
                removed.Add(entry);
                break;
            case "widened":
                widened.Add(entry);
                break;
            case "narrowed":
                narrowed.Add(entry);
                break;
            default:
                unchanged.Add(entry);
                break;
        }
        var expansion = change == "added" || change == "widened";
        var reduction = change == "removed" || change == "narrowed";
        return new Diff(added, removed, widened, narrowed, unchanged, false, expansion, reduction, expansion, null, null);
    }

    /// <summary>
    /// The serialized diff shape returned in results, with the sorted human-readable lines under
    /// humanReadable.
    /// </summary>
    private static JsonObject DiffNode(Diff diff)
    {
        return new JsonObject
        {
            ["added"] = DiffArray(diff.Added),
            ["removed"] = DiffArray(diff.Removed),
            ["widened"] = DiffArray(diff.Widened),
            ["narrowed"] = DiffArray(diff.Narrowed),
            ["unchanged"] = DiffArray(diff.Unchanged),
            ["digestChanged"] = diff.DigestChanged,
            ["expansion"] = diff.Expansion,
            ["reduction"] = diff.Reduction,
            ["requiresReconsent"] = diff.RequiresReconsent,
            ["humanReadable"] = StringArray(RenderDiff(diff))
        };
    }

    /// <summary>
    /// Scopes are cloned so the output shares no nodes with stored records. from appears only on
    /// entries that carry a previous scope.
    /// </summary>
    private static JsonArray DiffArray(List<PermissionItem> items)
    {
        var array = new JsonArray();
        foreach (var item in items)
        {
            var node = new JsonObject
            {
                ["id"] = item.Id,
                ["family"] = item.Family,
                ["scope"] = CloneObj(item.Scope)
            };
            if (item.From != null)
            {
                node["from"] = CloneObj(item.From);
            }
            array.Add(node);
        }
        return array;
    }

    /// <summary>
    /// Renders one line per entry plus a digest line, then sorts by ChangeRank and by ordinal text.
    /// The digest line begins with widened, so it sorts among the widenings.
    /// </summary>
    private static List<string> RenderDiff(Diff diff)
    {
        var lines = new List<string>();
        foreach (var item in diff.Added)
        {
            lines.Add(DiffLine("added", item));
        }
        foreach (var item in diff.Widened)
        {
            lines.Add(DiffLine("widened", item));
        }
        foreach (var item in diff.Removed)
        {
            lines.Add(DiffLine("removed", item));
        }
        foreach (var item in diff.Narrowed)
        {
            lines.Add(DiffLine("narrowed", item));
        }
        foreach (var item in diff.Unchanged)
        {
            lines.Add(DiffLine("unchanged", item));
        }
        if (diff.DigestChanged)
        {
            lines.Add("widened digest " + diff.PreviousDigest + " to " + diff.NextDigest);
        }
        lines.Sort(CompareDiffLine);
        return lines;
    }

    /// <summary>
    /// For example, narrowed networking http.client hosts=a,b to hosts=a, where an empty side
    /// prints as a dash. Other changes print the change, family and id, and the scope when it is
    /// non-empty.
    /// </summary>
    private static string DiffLine(string change, PermissionItem item)
    {
        var next = CanonicalScope(item.Scope);
        if (change == "widened" || change == "narrowed")
        {
            var previous = CanonicalScope(item.From);
            return $"{change} {item.Family} {item.Id} {(previous.Length == 0 ? "-" : previous)} to {(string.IsNullOrEmpty(next) ? "-" : next)}";
        }
        return string.IsNullOrEmpty(next) ? $"{change} {item.Family} {item.Id}" : $"{change} {item.Family} {item.Id} {next}";
    }

    private static int CompareDiffLine(string left, string right)
    {
        // Ranks each line by its first space-separated word, and breaks ties by ordinal comparison
        // of the whole line.
        var a = ChangeRank.GetValueOrDefault(left.Split(' ')[0], 9);
        var b = ChangeRank.GetValueOrDefault(right.Split(' ')[0], 9);
        if (a != b) return a - b;
        return string.CompareOrdinal(left, right);
    }

    /// <summary>Whether requested is a subset of declared for the known scope keys.</summary>
    public static bool IsScopeWithin(JsonObject? requested, JsonObject? declared)
    {
        // Public entry point with the same rules as ScopeSubset.
        return ScopeSubset(requested, declared);
    }

    /// <summary>
    /// Tests whether every constraint in inner is allowed by outer. Keys only in outer are ignored
    /// and an absent scope counts as empty, so an empty inner is within anything. Each inner key is
    /// judged by its typed set, and an unknown key fails.
    /// </summary>
    private static bool ScopeSubset(JsonObject? inner, JsonObject? outer)
    {
        inner ??= new JsonObject();
        outer ??= new JsonObject();
        foreach (var item in inner)
        {
            if (!ScopeKeys.Contains(item.Key))
            {
                return false;
            }
            var innerNode = item.Value;
            if (innerNode == null)
            {
                // A null value for a known key imposes no constraint.
                continue;
            }
            if (ArrayScopeKeys.Contains(item.Key))
            {
                // A null or empty array imposes nothing, and a non-array value under an array key
                // is also skipped.
                if (innerNode is not JsonArray innerArray || innerArray.Count == 0)
                {
                    continue;
                }
                var outerArray = outer[item.Key] as JsonArray;
                // With no array in outer, the allowed set is empty and any inner value fails.
                var allowed = outerArray == null
                    ? new HashSet<string>(StringComparer.Ordinal)
                    : outerArray.Select(node => node?.ToString() ?? "").ToHashSet(StringComparer.Ordinal);
                // A projects list in outer that contains selected admits any inner projects list.
                // For example, outer [selected] accepts inner [p1,p2].
                if (item.Key == "projects" && allowed.Contains("selected"))
                {
                    continue;
                }
                if (innerArray.Any(node => !allowed.Contains(node?.ToString() ?? "")))
                {
                    return false;
                }
                continue;
            }
            if (NumberScopeKeys.Contains(item.Key))
            {
                // Both sides must be readable non-negative ints and inner must not exceed outer,
                // so a bound missing from outer fails. For example, maxResults 10 within 20
                // passes, while 30 fails.
                if (TryNumber(innerNode, out var number) && TryNumber(outer[item.Key], out var bound) && number <= bound)
                {
                    continue;
                }
                return false;
            }
            if (BoolScopeKeys.Contains(item.Key))
            {
                // Only an inner true needs an outer true. An inner false or a non-boolean value is
                // always within.
                if (innerNode is JsonValue flag && flag.TryGetValue<bool>(out var value) && value)
                {
                    var outerFlag = outer[item.Key] as JsonValue;
                    if (outerFlag?.TryGetValue<bool>(out var allowedValue) == true && allowedValue)
                    {
                        continue;
                    }
                    return false;
                }
                continue;
            }
            if (StringScopeKeys.Contains(item.Key))
            {
                // The text must match exactly. A string key missing from outer compares null with
                // the inner text and fails.
                var outerText = outer[item.Key]?.GetValue<string>() ?? outer[item.Key]?.ToString();
                if (outerText == (innerNode.GetValue<string>() ?? innerNode.ToString()))
                {
                    continue;
                }
                return false;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Overlap of two scopes over the union of their keys, used to trim an existing grant on update
    /// without reconsent. Arrays keep shared values; projects containing selected on one side
    /// yields the other side's list. Numbers keep the smaller bound, but only when both sides carry
    /// one. Booleans are and-ed and always written; strings survive only when equal. Other keys
    /// with an empty result are left out.
    /// </summary>
    private static JsonObject IntersectScope(JsonObject? left, JsonObject? right)
    {
        var target = new JsonObject();
        foreach (var key in (left ?? new JsonObject()).Select(item => item.Key).Concat((right ?? new JsonObject()).Select(item => item.Key)).Distinct(StringComparer.Ordinal))
        {
            if (ArrayScopeKeys.Contains(key))
            {
                var leftValues = Strings(left?[key]);
                var rightValues = Strings(right?[key]);
                IEnumerable<string> values;
                if (key == "projects" && leftValues.Contains("selected"))
                {
                    values = rightValues;
                }
                else if (key == "projects" && rightValues.Contains("selected"))
                {
                    values = leftValues;
                }
                else
                {
                    // For example, hosts [a,b] and [b,c] intersect to [b], while disjoint lists
                    // drop the key.
                    values = leftValues.Where(rightValues.Contains);
                }
                var intersection = UniqueSorted(values);
                if (intersection.Count > 0)
                {
                    target[key] = StringArray(intersection);
                }
                continue;
            }
            if (NumberScopeKeys.Contains(key))
            {
                if (TryNumber(left?[key], out var a) && TryNumber(right?[key], out var b))
                {
                    // Takes the smaller of the two bounds, so maxBytes 100 and 50 gives 50.
                    target[key] = Math.Min(a, b);
                }
                continue;
            }
            if (BoolScopeKeys.Contains(key))
            {
                target[key] = Bool(left?[key]) && Bool(right?[key]);
                continue;
            }
            if (StringScopeKeys.Contains(key))
            {
                var leftText = left?[key]?.ToString();
                if (leftText != null && leftText == right?[key]?.ToString())
                {
                    target[key] = leftText;
                }
            }
        }
        return target;
    }

    /// <summary>
    /// Removes the listed array values from a copy of left. Non-array keys in removed, and keys
    /// absent from left, are ignored. A key whose list becomes empty is removed.
    /// </summary>
    private static JsonObject SubtractScope(JsonObject? left, JsonObject? removed)
    {
        var result = CloneObj(left);
        foreach (var item in removed ?? new JsonObject())
        {
            if (!ArrayScopeKeys.Contains(item.Key))
            {
                continue;
            }
            if (result[item.Key] is not JsonArray existing)
            {
                continue;
            }
            if (item.Value is not JsonArray dropArray)
            {
                continue;
            }
            var drop = dropArray.Select(node => node?.ToString() ?? "").ToHashSet(StringComparer.Ordinal);
            var remaining = UniqueSorted(existing.Select(node => node?.ToString() ?? "").Where(item => !drop.Contains(item)));
            if (remaining.Count == 0)
            {
                result.Remove(item.Key);
            }
            else
            {
                result[item.Key] = StringArray(remaining);
            }
        }
        return result;
    }

    /// <summary>
    /// Reads a stored grant record back as a PermissionItem. When the record has no family, the
    /// family is derived from the catalog.
    /// </summary>
    private static PermissionItem AsPermission(JsonObject grant)
    {
        return new PermissionItem(
            Str(grant, "permissionId") ?? "",
            Str(grant, "family") ?? FamilyOf(Str(grant, "permissionId")),
            AsObject(grant["scope"]),
            Str(grant, "reason") ?? "");
    }

    private static string FamilyOf(string? id)
    {
        // Unknown and null ids fall into the resources family.
        return id != null && Catalog.TryGetValue(id, out var entry) ? entry.Family : "resources";
    }

    /// <summary>
    /// Requires an object with only packageId, version and digest. packageId and digest are
    /// required and pattern-checked. version is optional but must match when present, and
    /// RequireGrantAudit is the only place that refuses a missing version.
    /// </summary>
    private static bool TryReadPackage(JsonElement document, out PackageSpec? pkg, out ExtensionPermissionReconsentResult? error)
    {
        pkg = null;
        error = null;
        if (!document.TryGetProperty("package", out var packageElement) || packageElement.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/package", "Package must be an object.");
            return false;
        }
        var unknown = Unknown(packageElement, PackageKeys);
        if (unknown != null)
        {
            error = Blocked("unknown_field", "/package/" + unknown, "Unknown field " + unknown + ".");
            return false;
        }
        var packageId = Str(packageElement, "packageId");
        var digest = Str(packageElement, "digest");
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
        var version = Str(packageElement, "version");
        if (version != null && !VersionPattern.IsMatch(version))
        {
            error = Blocked("invalid_version", "/package/version", "Package version is required for audited grant changes.");
            return false;
        }
        pkg = new PackageSpec(packageId, version, digest);
        return true;
    }

    /// <summary>
    /// Requires accountId. The actor comes from caller.actor as text or as an object id, else from
    /// principalId.
    /// </summary>
    private static bool TryReadCaller(JsonElement document, out CallerSpec? caller, out ExtensionPermissionReconsentResult? error)
    {
        caller = null;
        error = null;
        if (!document.TryGetProperty("caller", out var callerElement) || callerElement.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/caller", "Caller must be an object.");
            return false;
        }
        var unknown = Unknown(callerElement, CallerKeys);
        if (unknown != null)
        {
            error = Blocked("unknown_field", "/caller/" + unknown, "Unknown field " + unknown + ".");
            return false;
        }
        var accountId = Str(callerElement, "accountId");
        if (accountId == null || !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked("invalid_account_id", "/caller/accountId", "Account id must be a lowercase identifier.");
            return false;
        }
        caller = new CallerSpec(
            accountId,
            ReadActorNode(callerElement),
            Str(callerElement, "reason"),
            Str(callerElement, "principalId"),
            Str(callerElement, "contributionId"),
            Str(callerElement, "placement"));
        return true;
    }

    /// <summary>
    /// Reads the top-level actor as text or as an object with a string id. A present but unreadable
    /// actor yields null without falling back to the caller, so audited commands then block with
    /// missing_actor.
    /// </summary>
    private static string? ReadActor(JsonElement document, CallerSpec caller)
    {
        if (document.TryGetProperty("actor", out var actor))
        {
            if (actor.ValueKind == JsonValueKind.String)
            {
                return actor.GetString();
            }
            if (actor.ValueKind == JsonValueKind.Object && actor.TryGetProperty("id", out var actorId) && actorId.ValueKind == JsonValueKind.String)
            {
                return actorId.GetString();
            }
            return null;
        }
        return caller.Actor;
    }

    /// <summary>
    /// Reads the caller's actor the same way, but any unreadable actor falls back to principalId.
    /// </summary>
    private static string? ReadActorNode(JsonElement raw)
    {
        if (!raw.TryGetProperty("actor", out var actor))
        {
            return Str(raw, "principalId");
        }
        if (actor.ValueKind == JsonValueKind.String)
        {
            return actor.GetString();
        }
        if (actor.ValueKind == JsonValueKind.Object && actor.TryGetProperty("id", out var actorId) && actorId.ValueKind == JsonValueKind.String)
        {
            return actorId.GetString();
        }
        return Str(raw, "principalId");
    }

    private static string? ReadReason(JsonElement document, CallerSpec caller)
    {
        return Str(document, "reason") ?? caller.Reason;
    }

    /// <summary>
    /// A null onRevoke leaves the family default in force in AffectWork.
    /// </summary>
    private static bool TryReadPolicy(JsonElement raw, out PolicySpec? policy, out ExtensionPermissionReconsentResult? error)
    {
        policy = null;
        error = null;
        if (raw.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/policy", "Policy must be an object.");
            return false;
        }
        var unknown = Unknown(raw, PolicyKeys);
        if (unknown != null)
        {
            error = Blocked("unknown_field", "/policy/" + unknown, "Unknown field " + unknown + ".");
            return false;
        }
        var onRevoke = Str(raw, "onRevoke");
        if (onRevoke != null && !RevokePolicies.Contains(onRevoke))
        {
            error = Blocked("unknown_field", "/policy/onRevoke", "onRevoke must be cancel or fence.");
            return false;
        }
        policy = new PolicySpec(onRevoke);
        return true;
    }

    /// <summary>
    /// Parses the grant patch. accountId and permissionId are checked when present, grantId is
    /// taken as given, and a missing scope becomes an empty object. Commands treat an empty patch
    /// scope as the whole declared or granted scope.
    /// </summary>
    private static bool TryReadGrantPatch(JsonElement raw, string pointer, out GrantPatch? patch, out ExtensionPermissionReconsentResult? error)
    {
        patch = null;
        error = null;
        if (raw.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", pointer, "Grant patch must be an object.");
            return false;
        }
        var unknown = Unknown(raw, GrantKeys);
        if (unknown != null)
        {
            error = Blocked("unknown_field", pointer + "/" + unknown, "Unknown field " + unknown + ".");
            return false;
        }
        var accountId = Str(raw, "accountId");
        if (accountId != null && !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked("invalid_account_id", pointer + "/accountId", "Account id must be a lowercase identifier.");
            return false;
        }
        var permissionId = Str(raw, "permissionId");
        if (permissionId != null)
        {
            var unknownPermission = CatalogPermission(permissionId, pointer + "/permissionId");
            if (unknownPermission != null)
            {
                error = unknownPermission.Value;
                return false;
            }
        }
        var scope = new JsonObject();
        if (raw.TryGetProperty("scope", out var scopeProperty) && !TryReadScope(scopeProperty, pointer + "/scope", out scope, out error))
        {
            return false;
        }
        patch = new GrantPatch(permissionId, Str(raw, "grantId"), accountId, scope);
        return true;
    }

    /// <summary>
    /// Applies the same shape checks as the grant patch. operation.workId is read without a pattern
    /// check.
    /// </summary>
    private static bool TryReadOperation(JsonElement raw, out OperationSpec? operation, out ExtensionPermissionReconsentResult? error)
    {
        operation = null;
        error = null;
        if (raw.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/operation", "Operation must be an object.");
            return false;
        }
        var unknown = Unknown(raw, OperationKeys);
        if (unknown != null)
        {
            error = Blocked("unknown_field", "/operation/" + unknown, "Unknown field " + unknown + ".");
            return false;
        }
        var permissionId = Str(raw, "permissionId");
        if (permissionId != null)
        {
            var unknownPermission = CatalogPermission(permissionId, "/operation/permissionId");
            if (unknownPermission != null)
            {
                error = unknownPermission.Value;
                return false;
            }
        }
        var scope = new JsonObject();
        if (raw.TryGetProperty("scope", out var scopeProperty) && !TryReadScope(scopeProperty, "/operation/scope", out scope, out error))
        {
            return false;
        }
        operation = new OperationSpec(permissionId, scope, Str(raw, "workId"));
        return true;
    }

    /// <summary>
    /// Builds a sorted list with one item per id from the three sections. Items sharing an id are
    /// merged by UnionScope, so two http.client entries with hosts [a] and [b] become one with
    /// hosts [a,b]. An object with no sections gives an empty list, which differs from having no
    /// declaration.
    /// </summary>
    private static bool TryReadDeclaration(JsonElement raw, string pointer, out List<PermissionItem> permissions, out ExtensionPermissionReconsentResult? error)
    {
        permissions = new List<PermissionItem>();
        error = null;
        if (raw.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", pointer, "Declaration must be an object.");
            return false;
        }
        var unknown = Unknown(raw, DeclarationKeys);
        if (unknown != null)
        {
            error = Blocked("unknown_field", pointer + "/" + unknown, "Unknown field " + unknown + ".");
            return false;
        }

        var merged = new Dictionary<string, PermissionItem>(StringComparer.Ordinal);
        if (raw.TryGetProperty("permissions", out var permissionsProperty))
        {
            if (permissionsProperty.ValueKind != JsonValueKind.Array)
            {
                error = Blocked("not_object", pointer + "/permissions", "permissions must be an array.");
                return false;
            }
            // index feeds the error pointer, for example /declaration/permissions/2/scope.
            var index = 0;
            foreach (var item in permissionsProperty.EnumerateArray())
            {
                if (!TryReadPermissionItem(item, pointer + "/permissions/" + index, out var permission, out error))
                {
                    return false;
                }
                MergePermission(merged, permission!);
                index++;
            }
        }
        if (raw.TryGetProperty("events", out var eventsProperty))
        {
            if (!TryReadEvents(eventsProperty, pointer + "/events", out var events, out error))
            {
                return false;
            }
            foreach (var item in events!)
            {
                MergePermission(merged, item);
            }
        }
        if (raw.TryGetProperty("visibility", out var visibilityProperty))
        {
            if (!TryReadVisibility(visibilityProperty, pointer + "/visibility", out var visibility, out error))
            {
                return false;
            }
            MergePermission(merged, visibility!);
        }

        permissions = merged.Values.OrderBy(item => item, PermissionComparer.Instance).ToList();
        return true;
    }

    /// <summary>
    /// Validates one declared permission: a catalog id, a typed scope, a string reason, and only
    /// the scope keys the catalog allows for that id. For example, http.client with paths blocks as
    /// unknown_field, while http.connection accepts paths.
    /// </summary>
    private static bool TryReadPermissionItem(JsonElement raw, string pointer, out PermissionItem? item, out ExtensionPermissionReconsentResult? error)
    {
        item = null;
        error = null;
        if (raw.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", pointer, "Permission must be an object.");
            return false;
        }
        var unknown = Unknown(raw, PermissionItemKeys);
        if (unknown != null)
        {
            error = Blocked("unknown_field", pointer + "/" + unknown, "Unknown field " + unknown + ".");
            return false;
        }
        var id = Str(raw, "id");
        var unknownPermission = CatalogPermission(id, pointer + "/id");
        if (unknownPermission != null)
        {
            error = unknownPermission.Value;
            return false;
        }
        var scope = new JsonObject();
        if (raw.TryGetProperty("scope", out var scopeProperty) && !TryReadScope(scopeProperty, pointer + "/scope", out scope, out error))
        {
            return false;
        }
        if (raw.TryGetProperty("reason", out var reasonProperty) && reasonProperty.ValueKind is not JsonValueKind.String and not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            error = Blocked("unknown_field", pointer + "/reason", "Permission reason must be a string.");
            return false;
        }
        // The catalog lookup cannot fail here, because CatalogPermission has already proved the id
        // is listed.
        foreach (var key in scope.Select(entry => entry.Key))
        {
            if (!Catalog[id!].AllowedScopeKeys.Contains(key))
            {
                error = Blocked("unknown_field", pointer + "/scope/" + key, $"Unknown scope field {key} for {id}.");
                return false;
            }
        }
        item = new PermissionItem(id!, FamilyOf(id), scope, Str(raw, "reason") ?? "");
        return true;
    }

    /// <summary>
    /// Each present direction becomes one permission, events.publish or events.subscribe, whose
    /// scope merges every entry of that array. types are unioned and publisherKinds concatenated
    /// and deduplicated. For scope, publisherPackageId, schemaVersion and reason, the last entry
    /// that gives a value wins. An empty array still yields an item with an empty types list.
    /// </summary>
    private static bool TryReadEvents(JsonElement raw, string pointer, out List<PermissionItem> items, out ExtensionPermissionReconsentResult? error)
    {
        items = new List<PermissionItem>();
        error = null;
        if (raw.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", pointer, "events must be an object.");
            return false;
        }
        var unknown = Unknown(raw, new HashSet<string> { "publish", "subscribe" });
        if (unknown != null)
        {
            error = Blocked("unknown_field", pointer + "/" + unknown, "Unknown field " + unknown + ".");
            return false;
        }

        foreach (var direction in new[] { "publish", "subscribe" })
        {
            if (!raw.TryGetProperty(direction, out var array) || array.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                continue;
            }
            if (array.ValueKind != JsonValueKind.Array)
            {
                error = Blocked("not_object", pointer + "/" + direction, direction + " must be an array.");
                return false;
            }
            var id = direction == "publish" ? "events.publish" : "events.subscribe";
            var types = new List<string>();
            string? scope = null;
            string? publisher = null;
            var kinds = new List<string>();
            int? schemaVersion = null;
            var reason = "";
            var index = 0;
            foreach (var entry in array.EnumerateArray())
            {
                var entryPointer = $"{pointer}/{direction}/{index}";
                if (entry.ValueKind != JsonValueKind.Object)
                {
                    error = Blocked("not_object", entryPointer, "Event declaration must be an object.");
                    return false;
                }
                var entryUnknown = Unknown(entry, EventItemKeys);
                if (entryUnknown != null)
                {
                    error = Blocked("unknown_field", entryPointer + "/" + entryUnknown, "Unknown field " + entryUnknown + ".");
                    return false;
                }
                var type = Str(entry, "type");
                if (string.IsNullOrEmpty(type))
                {
                    error = Blocked("unknown_field", entryPointer + "/type", "Event type is required.");
                    return false;
                }
                types.Add(type);
                var scopeText = Str(entry, "scope");
                if (scopeText != null) scope = scopeText;
                var publisherText = Str(entry, "publisherPackageId");
                if (publisherText != null) publisher = publisherText;
                // A publisherKinds value that is not an array is not read. Null elements become
                // empty strings and are dropped later.
                if (entry.TryGetProperty("publisherKinds", out var kindArray) && kindArray.ValueKind == JsonValueKind.Array)
                {
                    if (kindArray.EnumerateArray().Any(node => node.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)))
                    {
                        error = Blocked("unknown_field", entryPointer + "/publisherKinds", "publisherKinds must be strings.");
                        return false;
                    }
                    kinds.AddRange(kindArray.EnumerateArray().Select(node => node.GetString() ?? ""));
                }
                // schemaVersion must be a JSON number. A number that does not fit int32, such as
                // 1.5, passes this check but is not recorded by the next one.
                if (entry.TryGetProperty("schemaVersion", out var schemaKind) && schemaKind.ValueKind != JsonValueKind.Number)
                {
                    error = Blocked("unknown_field", entryPointer + "/schemaVersion", "schemaVersion must be an integer.");
                    return false;
                }
                if (entry.TryGetProperty("schemaVersion", out var schemaElement) && schemaElement.TryGetInt32(out var schema))
                {
                    schemaVersion = schema;
                }
                var reasonText = Str(entry, "reason");
                if (reasonText != null) reason = reasonText;
                index++;
            }
            // types is always written, even when empty. The other keys are written only when some
            // entry set them.
            var scopeNode = new JsonObject { ["types"] = StringArray(UniqueSorted(types)) };
            if (scope != null) scopeNode["scope"] = scope;
            if (publisher != null) scopeNode["publisherPackageId"] = publisher;
            if (kinds.Count > 0) scopeNode["publisherKinds"] = StringArray(UniqueSorted(kinds));
            if (schemaVersion != null) scopeNode["schemaVersion"] = schemaVersion.Value;
            items.Add(new PermissionItem(id, FamilyOf(id), scopeNode, reason));
        }
        return true;
    }

    /// <summary>
    /// Turns visibility.applications into one app.visibility permission. Null entries become empty
    /// strings, which UniqueSorted drops.
    /// </summary>
    private static bool TryReadVisibility(JsonElement raw, string pointer, out PermissionItem? item, out ExtensionPermissionReconsentResult? error)
    {
        item = null;
        error = null;
        if (raw.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", pointer, "visibility must be an object.");
            return false;
        }
        var unknown = Unknown(raw, VisibilityKeys);
        if (unknown != null)
        {
            error = Blocked("unknown_field", pointer + "/" + unknown, "Unknown field " + unknown + ".");
            return false;
        }
        if (!raw.TryGetProperty("applications", out var array) || array.ValueKind != JsonValueKind.Array)
        {
            error = Blocked("not_object", pointer + "/applications", "visibility.applications must be an array.");
            return false;
        }
        if (array.EnumerateArray().Any(node => node.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)))
        {
            error = Blocked("unknown_field", pointer + "/applications", "visibility.applications must hold strings.");
            return false;
        }
        item = new PermissionItem(
            "app.visibility",
            "app.visibility",
            new JsonObject { ["applications"] = StringArray(UniqueSorted(array.EnumerateArray().Select(node => node.GetString() ?? ""))) }, "");
        return true;
    }

    /// <summary>
    /// Parses a scope into a JsonObject with keys in ordinal order, and blocks on keys outside
    /// ScopeKeys. Array keys need an array, stored as sorted unique text. Number keys need a
    /// non-negative int32, and the boolean key needs true or false. All remaining keys must be
    /// strings.
    /// </summary>
    private static bool TryReadScope(JsonElement raw, string pointer, out JsonObject scope, out ExtensionPermissionReconsentResult? error)
    {
        scope = new JsonObject();
        error = null;
        if (raw.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", pointer, "Scope must be an object.");
            return false;
        }
        var unknown = Unknown(raw, ScopeKeys);
        if (unknown != null)
        {
            error = Blocked("unknown_field", pointer + "/" + unknown, "Unknown field " + unknown + ".");
            return false;
        }
        foreach (var property in raw.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal))
        {
            if (ArrayScopeKeys.Contains(property.Name))
            {
                if (property.Value.ValueKind != JsonValueKind.Array)
                {
                    error = Blocked("unknown_field", pointer + "/" + property.Name, property.Name + " must be an array.");
                    return false;
                }
                // Each element is stored as its JSON text, so a number element such as 443 becomes
                // the string 443, and empty strings vanish.
                scope[property.Name] = StringArray(UniqueSorted(property.Value.EnumerateArray().Select(node => node.ToString())));
                continue;
            }
            if (NumberScopeKeys.Contains(property.Name))
            {
                int number;
                if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetInt32(out number) || number < 0)
                {
                    error = Blocked("unknown_field", pointer + "/" + property.Name, property.Name + " must be a non-negative integer.");
                    return false;
                }
                scope[property.Name] = number;
                continue;
            }
            if (BoolScopeKeys.Contains(property.Name))
            {
                if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    error = Blocked("unknown_field", pointer + "/" + property.Name, property.Name + " must be a boolean.");
                    return false;
                }
                scope[property.Name] = property.Value.GetBoolean();
                continue;
            }
            if (property.Value.ValueKind != JsonValueKind.String)
            {
                error = Blocked("unknown_field", pointer + "/" + property.Name, property.Name + " must be a string.");
                return false;
            }
            scope[property.Name] = property.Value.GetString();
        }
        return true;
    }

    /// <summary>
    /// The first occurrence of an id is kept. Later ones widen its scope, and supply a reason only
    /// if none was set.
    /// </summary>
    private static void MergePermission(Dictionary<string, PermissionItem> merged, PermissionItem item)
    {
        if (!merged.TryGetValue(item.Id, out var existing))
        {
            merged[item.Id] = item;
            return;
        }
        merged[item.Id] = existing with
        {
            Scope = UnionScope(existing.Scope, item.Scope),
            Reason = string.IsNullOrEmpty(existing.Reason) ? item.Reason : existing.Reason
        };
    }

    /// <summary>
    /// Combines two scopes key by key. Arrays are unioned and sorted, and numbers take the larger
    /// value, with a missing side counting as 0. Booleans are or-ed, and any other value is
    /// replaced by a copy of right's value.
    /// </summary>
    private static JsonObject UnionScope(JsonObject? left, JsonObject? right)
    {
        var target = CloneObj(left);
        foreach (var item in (right ?? new JsonObject()).Select(entry => entry))
        {
            if (ArrayScopeKeys.Contains(item.Key))
            {
                // For example, hosts [a] and [b,a] union to [a,b].
                target[item.Key] = StringArray(UniqueSorted(Strings(target?[item.Key]).Concat(Strings(item.Value))));
            }
            else if (NumberScopeKeys.Contains(item.Key))
            {
                TryNumber(target?[item.Key], out var a);
                TryNumber(item.Value, out var b);
                target![item.Key] = Math.Max(a, b);
            }
            else if (BoolScopeKeys.Contains(item.Key))
            {
                target![item.Key] = Bool(target?[item.Key]) || Bool(item.Value);
            }
            else
            {
                target![item.Key] = item.Value?.DeepClone();
            }
        }
        return target!;
    }

    /// <summary>
    /// Checks in order for null, wildcard, shape and catalog membership, so a star anywhere reports
    /// wildcard even for an otherwise malformed id.
    /// </summary>
    private static ExtensionPermissionReconsentResult? CatalogPermission(string? id, string pointer)
    {
        if (id == null)
        {
            return Blocked("invalid_permission_id", pointer, "Permission id must be a string.");
        }
        if (id.Contains('*'))
        {
            return Blocked("wildcard", pointer, "Wildcard permission ids are not allowed.");
        }
        if (!PermissionIdPattern.IsMatch(id))
        {
            return Blocked("invalid_permission_id", pointer, "Permission id must be a dotted catalog key.");
        }
        if (!Catalog.ContainsKey(id))
        {
            return Blocked("unknown_permission", pointer, "Unknown permission " + id + ".");
        }
        return null;
    }

    /// <summary>
    /// Copies the four lists as JsonObjects. Missing or non-array lists become empty, and
    /// non-object entries are dropped. The entries are not validated further.
    /// </summary>
    private static bool TryReadStore(JsonElement raw, out StoreState store, out ExtensionPermissionReconsentResult? error)
    {
        store = new StoreState();
        error = null;
        if (raw.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/store", "Store must be an object.");
            return false;
        }
        var storeUnknown = Unknown(raw, StoreKeys);
        if (storeUnknown != null)
        {
            error = Blocked("unknown_field", "/store/" + storeUnknown, "Unknown field " + storeUnknown + ".");
            return false;
        }
        store.Declarations = Objects(raw, "declarations");
        store.Grants = Objects(raw, "grants");
        store.Work = Objects(raw, "work");
        store.Audit = Objects(raw, "audit");
        return true;
    }

    /// <summary>
    /// Audit gate for grant, deny, revoke and reconsented install or update. In order, it requires
    /// an actor matching ActorIdPattern, a non-blank reason, a package version, and a reason free
    /// of markup.
    /// </summary>
    private static ExtensionPermissionReconsentResult? RequireGrantAudit(Context ctx)
    {
        if (ctx.Actor == null || !ActorIdPattern.IsMatch(ctx.Actor))
        {
            return Blocked("missing_actor", "/actor", "Grant and revoke commands require an actor.");
        }
        if (string.IsNullOrWhiteSpace(ctx.Reason))
        {
            return Blocked("missing_reason", "/reason", "Grant and revoke commands require a reason.");
        }
        if (ctx.Package.Version == null)
        {
            return Blocked("missing_version", "/package/version", "Grant and revoke commands require a package version.");
        }
        if (UnsafeText.IsMatch(ctx.Reason))
        {
            return Blocked("unsafe_diff_text", "/reason", "Canonical diffs cannot include HTML or script.");
        }
        return null;
    }

    /// <summary>
    /// Depth-first search for secret material: any string containing the canary or matching
    /// SecretShape, and any object key in SecretKeys regardless of its value. Returns the pointer
    /// of the first hit, and skips the kind and expected subtrees.
    /// </summary>
    private static ExtensionPermissionReconsentResult? FindSecretMaterial(JsonElement value, string pointer)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString() ?? "";
            if (text.Contains(SecretCanary) || SecretShape.IsMatch(text))
            {
                // A root string reports the pointer / rather than an empty one.
                return Blocked("secret_in_diff", string.IsNullOrEmpty(pointer) ? "/" : pointer, "Permission diffs cannot include secret material.");
            }
            return null;
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in value.EnumerateArray())
            {
                var found = FindSecretMaterial(item, $"{pointer}/{index}");
                if (found != null) return found;
                index++;
            }
            return null;
        }
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var item in value.EnumerateObject())
            {
                if (VectorKeys.Contains(item.Name) || item.Name == "expected") continue;
                if (SecretKeys.Contains(item.Name))
                {
                    return Blocked("secret_in_diff", pointer + "/" + item.Name, "Permission diffs cannot include secret material.");
                }
                var found = FindSecretMaterial(item.Value, string.IsNullOrEmpty(pointer) ? "/" + item.Name : pointer + "/" + item.Name);
                if (found != null) return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Depth-first search for markup in strings. It skips kind, expected and the whole store
    /// subtree.
    /// </summary>
    private static ExtensionPermissionReconsentResult? FindUnsafeText(JsonElement value, string pointer)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            if (UnsafeText.IsMatch(value.GetString() ?? ""))
            {
                return Blocked("unsafe_diff_text", string.IsNullOrEmpty(pointer) ? "/" : pointer, "Canonical diffs cannot include HTML or script.");
            }
            return null;
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in value.EnumerateArray())
            {
                var found = FindUnsafeText(item, $"{pointer}/{index}");
                if (found != null) return found;
                index++;
            }
            return null;
        }
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var item in value.EnumerateObject())
            {
                if (VectorKeys.Contains(item.Name) || item.Name == "expected" || item.Name == "store") continue;
                var found = FindUnsafeText(item.Value, string.IsNullOrEmpty(pointer) ? "/" + item.Name : pointer + "/" + item.Name);
                if (found != null) return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Depth-first search for forbidden key names. Fetch keys block at every depth, and execute
    /// keys only below the root, where Apply's own loop reports them.
    /// </summary>
    private static ExtensionPermissionReconsentResult? FindForbidden(JsonElement value, string pointer)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in value.EnumerateArray())
            {
                var found = FindForbidden(item, $"{pointer}/{index}");
                if (found != null) return found;
                index++;
            }
            return null;
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        foreach (var property in value.EnumerateObject())
        {
            if (VectorKeys.Contains(property.Name)) continue;
            var next = string.IsNullOrEmpty(pointer) ? "/" + property.Name : pointer + "/" + property.Name;
            if (FetchKeys.Contains(property.Name))
            {
                return Blocked("fetch_forbidden", next, "Permission reconsent cannot fetch package content.");
            }
            if (ExecuteKeys.Contains(property.Name) && pointer != "")
            {
                return Blocked("execute_forbidden", next, "Permission reconsent cannot execute package code.");
            }
            var found = FindForbidden(property.Value, next);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Copies the matching grants into a new list. The records themselves are shared, so edits to
    /// them change the store.
    /// </summary>
    private static List<JsonObject> GrantsFor(StoreState state, string? accountId, string? packageId)
    {
        return state.Grants.Where(grant => Str(grant, "accountId") == accountId && Str(grant, "packageId") == packageId).ToList();
    }

    /// <summary>
    /// Appends one audit record. auditId hashes account, package, command, now and the joined keys,
    /// so the same command over the same keys at the same clock gets the same id.
    /// </summary>
    private static void AppendAudit(StoreState state, Context ctx, List<string> keys, string outcome, string? code)
    {
        var record = new JsonObject
        {
            ["auditId"] = ScopeId("aud_", ctx.Caller.AccountId, ctx.Package.PackageId, ctx.Command, ctx.Now.ToString(), string.Join(",", keys)),
            ["at"] = ctx.Now,
            ["actor"] = ctx.Actor,
            ["reason"] = ctx.Reason,
            ["command"] = ctx.Command,
            ["version"] = ctx.Package.Version,
            ["digest"] = ctx.Package.Digest,
            ["accountId"] = ctx.Caller.AccountId,
            ["packageId"] = ctx.Package.PackageId,
            ["keys"] = StringArray(keys),
            ["outcome"] = outcome
        };
        if (code != null)
        {
            record["errorCode"] = code;
        }
        state.Audit.Add(record);
    }

    /// <summary>
    /// Returns a sorted copy made by Clone: declarations by account:package, and the other lists by
    /// their ids. The live state keeps insertion order.
    /// </summary>
    private static StoreState SortStore(StoreState store)
    {
        var next = store.Clone();
        next.Declarations = next.Declarations.OrderBy(item => Str(item, "accountId") + ":" + Str(item, "packageId"), StringComparer.Ordinal).ToList();
        next.Grants = next.Grants.OrderBy(item => Str(item, "grantId") ?? "", StringComparer.Ordinal).ToList();
        next.Work = next.Work.OrderBy(item => Str(item, "workId") ?? "", StringComparer.Ordinal).ToList();
        next.Audit = next.Audit.OrderBy(item => Str(item, "auditId") ?? "", StringComparer.Ordinal).ToList();
        return next;
    }

    /// <summary>
    /// Builds a success result from a sorted copy. Grants, work and audit are filtered to the
    /// caller's account and package, while the last argument is the whole sorted store. Every node
    /// passes through El, so the result holds JsonElements rather than the mutable nodes.
    /// </summary>
    private static ExtensionPermissionReconsentResult Succeeded(string status, StoreState state, Context ctx, Diff? diff)
    {
        var sorted = SortStore(state);
        var records = sorted.Grants.Where(grant => Str(grant, "accountId") == ctx.Caller.AccountId && Str(grant, "packageId") == ctx.Package.PackageId).ToList();
        var present = sorted.Work.Where(item => Str(item, "accountId") == ctx.Caller.AccountId && Str(item, "packageId") == ctx.Package.PackageId).ToList();
        var audit = sorted.Audit.Where(item => Str(item, "accountId") == ctx.Caller.AccountId && Str(item, "packageId") == ctx.Package.PackageId).ToList();
        return new ExtensionPermissionReconsentResult(
            true,
            status,
            null,
            null,
            null,
            null,
            diff?.RequiresReconsent ?? false,
            diff?.Expansion ?? false,
            diff?.Reduction ?? false,
            diff != null ? El(DiffNode(diff)) : null,
            El(ToArray(records)),
            El(ToArray(present)),
            El(ToArray(audit)),
            El(StoreNode(sorted)));
    }

    /// <summary>
    /// Builds a blocked result around an envelope with code, pointer and message. A diff is
    /// attached only when its serialized JSON shows no secret material. The records, work, audit
    /// and store slots stay null.
    /// </summary>
    private static ExtensionPermissionReconsentResult Blocked(string code, string pointer, string message, bool expansion = false, bool reduction = false, bool requiresReconsent = false, Diff? diff = null)
    {
        var envelope = new JsonObject
        {
            ["code"] = code,
            ["pointer"] = pointer,
            ["message"] = message
        };
        JsonElement? diffElement = null;
        if (diff != null)
        {
            var node = DiffNode(diff);
            if (!LeaksSecret(node))
            {
                diffElement = El(node);
            }
        }
        return new ExtensionPermissionReconsentResult(
            false,
            "blocked",
            code,
            pointer,
            message,
            El(envelope),
            requiresReconsent,
            expansion,
            reduction,
            diffElement,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Tests the compact JSON text of the node, so secrets inside any nested scope value are found.
    /// </summary>
    private static bool LeaksSecret(JsonNode node)
    {
        var text = node.ToJsonString();
        return text.Contains(SecretCanary) || SecretShape.IsMatch(text);
    }

    private static JsonObject StoreNode(StoreState store)
    {
        return new JsonObject
        {
            ["declarations"] = ToArray(store.Declarations),
            ["grants"] = ToArray(store.Grants),
            ["work"] = ToArray(store.Work),
            ["audit"] = ToArray(store.Audit)
        };
    }

    /// <summary>
    /// Each element is deep-copied, so returned arrays share no nodes with the store.
    /// </summary>
    private static JsonArray ToArray(List<JsonObject> items)
    {
        var array = new JsonArray();
        foreach (var item in items)
        {
            array.Add(CloneObj(item));
        }
        return array;
    }

    /// <summary>
    /// Stored declaration shape, with id, family, scope and reason for each permission.
    /// </summary>
    private static JsonArray PermissionArray(List<PermissionItem> items)
    {
        var array = new JsonArray();
        foreach (var item in items)
        {
            array.Add(new JsonObject
            {
                ["id"] = item.Id,
                ["family"] = item.Family,
                ["scope"] = CloneObj(item.Scope),
                ["reason"] = item.Reason
            });
        }
        return array;
    }

    /// <summary>
    /// The reverse of PermissionArray. A non-array node yields an empty list, and non-object
    /// entries are skipped.
    /// </summary>
    private static List<PermissionItem> PermissionsFromNode(JsonNode? node)
    {
        var list = new List<PermissionItem>();
        if (node is not JsonArray array)
        {
            return list;
        }
        foreach (var item in array)
        {
            if (item is JsonObject o)
            {
                list.Add(new PermissionItem(Str(o, "id") ?? "", Str(o, "family") ?? FamilyOf(Str(o, "id")), AsObject(o["scope"]), Str(o, "reason") ?? ""));
            }
        }
        return list;
    }

    private static JsonArray StringArray(IEnumerable<string> items)
    {
        var array = new JsonArray();
        foreach (var item in items)
        {
            array.Add(item);
        }
        return array;
    }

    /// <summary>
    /// Drops null and empty strings, removes duplicates and sorts ordinally. For example, b, a, an
    /// empty string and b give a, b.
    /// </summary>
    private static List<string> UniqueSorted(IEnumerable<string> items)
    {
        return items.Where(item => !string.IsNullOrEmpty(item)).Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A non-array gives an empty list. Each element becomes its string form, with null as an empty
    /// string.
    /// </summary>
    private static List<string> Strings(JsonNode? node)
    {
        return node is JsonArray array ? array.Select(item => item?.ToString() ?? "").ToList() : new List<string>();
    }

    /// <summary>
    /// Reads an int directly. Otherwise a long value is cast to int and accepted only if the cast
    /// result is non-negative. Non-numbers give false with value 0, which UnionScope uses as its
    /// default.
    /// </summary>
    private static bool TryNumber(JsonNode? node, out int value)
    {
        value = 0;
        if (node is not JsonValue jsonValue)
        {
            return false;
        }
        if (jsonValue.TryGetValue<int>(out value))
        {
            return true;
        }
        if (jsonValue.TryGetValue<long>(out var longValue))
        {
            value = (int)longValue;
            return value >= 0;
        }
        return false;
    }

    /// <summary>
    /// Only a JSON true counts; anything else is false.
    /// </summary>
    private static bool Bool(JsonNode? node)
    {
        return node is JsonValue jsonValue && jsonValue.TryGetValue<bool>(out var result) && result;
    }

    /// <summary>
    /// Returns the same instance when the node is already an object, so changes to the result also
    /// change the source. Other nodes are reparsed, and non-objects become a new empty object.
    /// </summary>
    private static JsonObject AsObject(JsonNode? node)
    {
        if (node is JsonObject o)
        {
            return o;
        }
        return node == null
            ? new JsonObject()
            : JsonNode.Parse(node.ToJsonString()) as JsonObject ?? new JsonObject();
    }

    /// <summary>
    /// Makes a deep copy by serializing and reparsing. The argument must not be null.
    /// </summary>
    private static JsonObject CloneObj(JsonObject? item) { return JsonNode.Parse(item!.ToJsonString())!.AsObject(); }
    /// <summary>
    /// Parses into a JsonDocument and clones the root, so the element stays valid after the
    /// document is disposed.
    /// </summary>
    private static JsonElement El(JsonNode node)
    {
        using var document = JsonDocument.Parse(node.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Each object element is reparsed from its raw text into an independent JsonObject.
    /// </summary>
    private static List<JsonObject> Objects(JsonElement obj, string name)
    {
        var list = new List<JsonObject>();
        if (!obj.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return list;
        }
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object)
            {
                list.Add(JsonNode.Parse(item.GetRawText())!.AsObject());
            }
        }
        return list;
    }

    /// <summary>
    /// Returns the first property name outside allowed, in document order, or null.
    /// </summary>
    private static string? Unknown(JsonElement obj, HashSet<string> allowed)
    {
        foreach (var property in obj.EnumerateObject())
        {
            if (!allowed.Contains(property.Name))
            {
                return property.Name;
            }
        }
        return null;
    }

    /// <summary>
    /// Only string values are returned. Other kinds and missing properties give null.
    /// </summary>
    private static string? Str(JsonElement obj, string name)
    {
        return obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Same as the element overload, for a JsonObject. A null object gives null.
    /// </summary>
    private static string? Str(JsonObject? obj, string name)
    {
        return obj != null && obj.TryGetPropertyValue(name, out var value) && value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var text) ? text : null;
    }

    /// <summary>
    /// Accepts int or long values, casting a long to int, and gives null for anything else.
    /// </summary>
    private static int? Int(JsonObject obj, string name)
    {
        if (!obj.TryGetPropertyValue(name, out var value) || value is not JsonValue jsonValue)
        {
            return null;
        }
        if (jsonValue.TryGetValue<int>(out var number)) return number;
        if (jsonValue.TryGetValue<long>(out var longNumber)) return (int)longNumber;
        return null;
    }

    private sealed record CatalogEntry(
        string Family,
        string[] AllowedScopeKeys);

    private sealed record PackageSpec(string PackageId, string? Version, string? Digest);

    private sealed record CallerSpec(
        string AccountId,
        string? Actor,
        string? Reason,
        string? PrincipalId,
        string? ContributionId,
        string? Placement);

    private sealed record PolicySpec(string? OnRevoke);

    private sealed record GrantPatch(
        string? PermissionId,
        string? GrantId,
        string? AccountId,
        JsonObject Scope);

    private sealed record OperationSpec(string? PermissionId, JsonObject Scope, string? WorkId);

    /// <summary>
    /// From is set only on diff entries and holds the previous scope of a widened, narrowed or
    /// revoked item.
    /// </summary>
    private sealed record PermissionItem(string Id, string Family, JsonObject? Scope, string Reason)
    {
        public JsonObject? From { get; init; }
    }

    /// <summary>
    /// Both ComputeDiff and SingleChangeDiff build RequiresReconsent equal to Expansion.
    /// </summary>
    private sealed record Diff(
        List<PermissionItem> Added,
        List<PermissionItem> Removed,
        List<PermissionItem> Widened,
        List<PermissionItem> Narrowed,
        List<PermissionItem> Unchanged,
        bool DigestChanged,
        bool Expansion,
        bool Reduction,
        bool RequiresReconsent,
        string? NextDigest,
        string? PreviousDigest);

    /// <summary>
    /// Orders by family, then by id, both ordinally. A null sorts first.
    /// </summary>
    private sealed class PermissionComparer : IComparer<PermissionItem>
    {
        public static readonly PermissionComparer Instance = new();
        public int Compare(PermissionItem? x, PermissionItem? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;
            var family = string.CompareOrdinal(x.Family, y.Family);
            return family != 0 ? family : string.CompareOrdinal(x.Id, y.Id);
        }
    }

    /// <summary>
    /// The constructor values are fixed once the request's core fields are parsed, and Apply
    /// attaches the settable properties one by one afterwards. A with copy carries those properties
    /// along, which the audit call in ApplyPackage relies on.
    /// </summary>
    private sealed record Context(
        string Command,
        PackageSpec Package,
        CallerSpec Caller,
        string? Actor,
        string? Reason,
        bool Reconsent,
        string? ContributionId,
        string? Placement,
        int Now)
    {
        public PolicySpec? Policy { get; set; }
        public GrantPatch? Grant { get; set; }
        public OperationSpec? Operation { get; set; }
        public string? WorkId { get; set; }
        public List<PermissionItem>? Declaration { get; set; }
        public List<PermissionItem>? PreviousDeclaration { get; set; }
    }
}
