/*
 * Validates a JSON lifecycle request and runs install, update, remove, activate, inspect, crash,
 * recover or reconcile against an in-memory store of per-account package records and shared file
 * blobs. The result carries digests, flags, an audit tail and a public projection of the store.
 * Apply evaluates against a cloned state and copies it back only when the command succeeded or
 * stopped at an injected crash. A request first passes scans for forbidden, secret and unsafe
 * content, then field parsing, then dispatch; mutating commands go through RunPipeline, which
 * locks the record, journals a committed snapshot, stages a layer bundle, swaps every layer at
 * once, bumps the revision and garbage-collects the superseded digest. RecoverStore later reads
 * each journal's swapped flag to either finish that collection or restore the snapshot; while the
 * store is marked crashed, only inspect, recover, reconcile and crash itself are accepted.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Crash-consistent extension install/update/remove/activate lifecycle state
/// machine over broker-owned memory, scoped strictly by account.
///
/// Every mutating command runs as one transactional unit: cross-resource
/// preflight, exclusive package lock, acquire/stage/atomic swap/rollback
/// journal, checkpoints for every layer, and a single atomic authority swap.
/// A crash at any checkpoint rolls the whole unit back to the last committed
/// authority; repeat runs never observe mixed old/new authority and
/// reconcile/recover can clean incomplete scratch without corrupting
/// committed data. The broker holds lifecycle state, digests, file records,
/// grants, bindings, data, and handles only; guest-provided package metadata
/// is validated but never treated as authority, and fetch/execute are never
/// part of this lifecycle.
/// </summary>
public static class ExtensionLifecycleCrashConsistency
{
    /// <summary>
    /// A fixed marker that FindSecretMaterial rejects wherever it appears inside any string of a
    /// request, independent of the SecretShape patterns.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex2018canaryNEVER";
    /// <summary>
    /// Reported as the storage value in every guest view and in the public store projection.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// Prefix for the namespace handles that LayerBundle derives through ScopeId when the content
    /// does not supply one.
    /// </summary>
    public const string Prefix = "exlcc_";
    /// <summary>
    /// Maximum number of audit entries Succeeded keeps; the oldest entries are dropped first.
    /// </summary>
    public const int AuditLimit = 64;

    /// <summary>
    /// Two to 128 characters of lowercase letters, digits, dots and hyphens, starting with a letter
    /// or digit; the same pattern also validates target package ids.
    /// </summary>
    static readonly Regex PackageIdPattern = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Like the package pattern but also allows underscores; it is applied to caller, package and
    /// target account ids.
    /// </summary>
    static readonly Regex AccountIdPattern = new("^[a-z0-9][a-z0-9._-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Only lowercase hex is accepted, so a digest written with uppercase hex is refused rather
    /// than normalised.
    /// </summary>
    static readonly Regex DigestPattern = new("^sha256:[0-9a-f]{64}$", RegexOptions.Compiled);
    /// <summary>
    /// Actor ids additionally allow colons, so namespaced tokens pass.
    /// </summary>
    static readonly Regex ActorIdPattern = new("^[a-z0-9][a-z0-9._:-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Anchored only at the start, so any string beginning with major.minor.patch passes:
    /// "1.2.3-beta" matches, while "v1.2.3" does not.
    /// </summary>
    static readonly Regex VersionPattern = new(@"^(\d+)\.(\d+)\.(\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Same shape as actor ids. It is checked only when the request sends a commandId; the
    /// generated default built from a command name and a number always fits it.
    /// </summary>
    static readonly Regex CommandIdPattern = new("^[a-z0-9][a-z0-9._:-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// One to 128 characters starting with a letter or digit, so entries with a leading slash or
    /// dot are rejected, while slashes inside the entry allow nested relative paths.
    /// </summary>
    static readonly Regex FileEntryPattern = new(@"^[A-Za-z0-9][A-Za-z0-9._/-]{0,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Matches several well-known credential token prefixes, PEM private key headers and bearer
    /// values, case-insensitively and anywhere inside a string.
    /// </summary>
    static readonly Regex SecretShape = new(@"sk_live_[A-Za-z0-9]+|ghp_[A-Za-z0-9]+|github_pat_[A-Za-z0-9_]+|gho_[A-Za-z0-9]+|xox[baprs]-|-----BEGIN [A-Z ]+PRIVATE KEY-----|bearer\s+[A-Za-z0-9._\-]+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Refuses angle brackets and two script-bearing URL schemes in any request string outside
    /// store, and in the effective reason.
    /// </summary>
    static readonly Regex UnsafeText = new("[<>]|javascript:|data:text/html|<script", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The full command vocabulary; any other value is rejected as unknown_command before any
    /// command-specific field is parsed.
    /// </summary>
    static readonly HashSet<string> Commands = new(StringComparer.Ordinal)
    {
        "install", "update", "remove", "activate", "reconcile", "crash", "recover", "inspect"
    };

    // The named crash points of staging, journaling, checkpointing, and GC.
    static readonly HashSet<string> CrashPoints = new(StringComparer.Ordinal)
    {
        "after-lock", "after-stage", "after-metadata", "after-grants",
        "after-bindings", "after-data", "before-swap", "after-swap", "after-gc"
    };
    /// <summary>
    /// Subset of CrashPoints checked only for remove; install and update accept every point.
    /// </summary>
    static readonly HashSet<string> RemoveCrashPoints = new(StringComparer.Ordinal)
    {
        // Remove stages only a marker (no files on disk), so its crash
        // points are the lock, the journal/outcome boundary, and the swap.
        "after-lock", "before-swap", "after-swap", "after-gc"
    };

    static readonly HashSet<string> VectorKeys = new(StringComparer.Ordinal) { "kind", "expected" };
    /// <summary>
    /// Top-level keys a request may carry. Together with VectorKeys and "commands" they form the
    /// whole top-level allow list, and any other top-level name is rejected.
    /// </summary>
    static readonly HashSet<string> RequestKeys = new(StringComparer.Ordinal)
    {
        "command", "package", "caller", "actor", "reason", "content", "store", "now",
        "commandId", "expectedRevision", "injectCrash", "holdLock", "gcOnly", "gcDigest", "target"
    };
    static readonly HashSet<string> PackageKeys = new(StringComparer.Ordinal)
    { "packageId", "version", "digest", "accountId" };
    static readonly HashSet<string> CallerKeys = new(StringComparer.Ordinal)
    { "accountId", "actor", "reason", "machineId", "applicationId" };
    static readonly HashSet<string> ContentKeys = new(StringComparer.Ordinal)
    { "digest", "files", "grants", "bindings", "data", "handles", "source", "version" };
    static readonly HashSet<string> GrantsKeys = new(StringComparer.Ordinal) { "digest", "permissions" };
    static readonly HashSet<string> BindingsKeys = new(StringComparer.Ordinal) { "digest", "contributions" };
    static readonly HashSet<string> DataKeys = new(StringComparer.Ordinal) { "digest", "disposition", "namespaceHandle" };
    static readonly HashSet<string> HandlesKeys = new(StringComparer.Ordinal) { "digest", "generation" };
    static readonly HashSet<string> SourceKeys = new(StringComparer.Ordinal) { "mode", "digest" };
    static readonly HashSet<string> TargetKeys = new(StringComparer.Ordinal) { "accountId", "packageId", "digest" };
    static readonly HashSet<string> StoreKeys = new(StringComparer.Ordinal) { "packages", "files", "audit", "crashed", "seq" };
    /// <summary>
    /// Fetch-like names are rejected at any depth of the request, including inside content arrays
    /// and inside store.
    /// </summary>
    static readonly HashSet<string> FetchKeys = new(StringComparer.Ordinal) { "url", "git", "registry", "tarball", "href", "fetch", "download" };
    /// <summary>
    /// Execution-like names are rejected below the top level by FindForbidden and at the top level
    /// by the allow-list loop, in both cases with execute_forbidden.
    /// </summary>
    static readonly HashSet<string> ExecuteKeys = new(StringComparer.Ordinal) { "execute", "eval", "code", "wasm", "entry", "module", "spawn" };
    /// <summary>
    /// Compared case-insensitively, so "Password" or "APIKEY" used as a property name anywhere in
    /// the request is refused.
    /// </summary>
    static readonly HashSet<string> SecretKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "authorization", "bearer", "token", "accesstoken", "refreshtoken", "password",
        "secret", "apikey", "cookie", "privatekey", "credential", "secretvalue"
    };
    /// <summary>
    /// Allowed content.source.mode values; an absent mode defaults to marketplace.
    /// </summary>
    static readonly HashSet<string> SourceModes = new(StringComparer.Ordinal)
    { "marketplace", "local-signed-package", "managed-deployment", "development" };
    /// <summary>
    /// Allowed content.data.disposition values; an absent disposition defaults to active.
    /// </summary>
    static readonly HashSet<string> Dispositions = new(StringComparer.Ordinal) { "active", "retain", "delete" };

    // ---- Run -------------------------------------------------------------

    public static ExtensionLifecycleCrashConsistencyResult Evaluate(JsonElement document)
        => Apply(new ExtensionLifecycleCrashConsistencyStore(), document);

    /// <summary>
    /// Runs one lifecycle command against the applied store. On success the
    /// store holds the committed result; <c>injectCrash</c> leaves the
    /// store crashed at the chosen point (an injected crash is itself a
    /// value, so the store mutations the command already made are kept);
    /// any other blocked response leaves the store untouched.
    /// </summary>
    public static ExtensionLifecycleCrashConsistencyResult Apply(
        ExtensionLifecycleCrashConsistencyStore store, JsonElement document)
    {
        // Cloning first means every early return, including one that fails after partially
        // mutating the clone, leaves the caller's store exactly as it was.
        LifecycleCrashStoreState snapshot = store.State.Clone();
        ExtensionLifecycleCrashConsistencyResult result = EvaluateAgainst(document, snapshot);
        // An injected crash is kept so that a later recover or reconcile finds the journal and the
        // crashed flag it needs to act on.
        if (result.Ok || result.Code == "crash_injected")
        {
            store.State.Replace(snapshot);
        }

        return result;
    }

    /// <summary>
    /// Derives a stable id from SHA-256 over the parts joined with "|", encoded as lowercase hex,
    /// keeping the first 16 characters. For parts such as an account, a package and a digest, the
    /// result is the prefix followed by 16 hex digits, identical on every run for the same inputs.
    /// </summary>
    public static string ScopeId(string prefix, params string[] parts)
    {
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts)))).ToLowerInvariant();
        return prefix + hash.Substring(0, 16);
    }

    /// <summary>
    /// Reports whether a guest view shows any layer digest that differs from its authorityDigest. A
    /// missing property reads as null, so a view whose authority and six layers are all absent is
    /// not mixed, while one layer present against a null authority is mixed. Non-object or null
    /// input returns false.
    /// </summary>
    public static bool GuestLayersMixed(JsonElement? guest)
    {
        if (guest is not JsonElement value || value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        string? authorityDigest = Str(value, "authorityDigest");
        foreach (string name in new[] { "catalogDigest", "filesDigest", "grantsDigest", "bindingsDigest", "dataDigest", "handlesDigest" })
        {
            if (Str(value, name) != authorityDigest)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Validation order matters: structural scans, the allow list, secret and markup scans, then
    /// command-specific parsing. Each rejection therefore reports the earliest failing rule, and
    /// nothing in the working state changes before the optional store seed.
    /// </summary>
    static ExtensionLifecycleCrashConsistencyResult EvaluateAgainst(
        JsonElement document, LifecycleCrashStoreState state)
    {
        if (document.ValueKind != JsonValueKind.Object)
        {
            return Blocked("not_object", "/", "Lifecycle command must be an object.");
        }

        // FindForbidden runs before the allow-list loop, so a fetch key at the top level is
        // reported as fetch_forbidden rather than unknown_field.
        var forbidden = FindForbidden(document, "");
        if (forbidden is not null)
        {
            return forbidden.Value;
        }
        foreach (JsonProperty property in document.EnumerateObject())
        {
            // Names outside every allow list are classified, so fetch and execute names get their
            // specific codes before the generic unknown_field.
            if (!VectorKeys.Contains(property.Name) && property.Name != "commands" && !RequestKeys.Contains(property.Name))
            {
                if (FetchKeys.Contains(property.Name))
                {
                    return Blocked("fetch_forbidden", "/" + property.Name,
                        "Lifecycle commands cannot fetch package content.");
                }

                if (ExecuteKeys.Contains(property.Name))
                {
                    return Blocked("execute_forbidden", "/" + property.Name,
                        "Lifecycle commands cannot execute package code.");
                }

                return Blocked("unknown_field", "/" + property.Name, $"Unknown field {property.Name}.");
            }
        }

        // The secret scan walks the whole request, including store, while the unsafe-text scan
        // below skips every property named store.
        var secret = FindSecretMaterial(document, "");
        if (secret is not null)
        {
            return secret.Value;
        }
        var unsafeText = FindUnsafeText(document, "");
        if (unsafeText is not null)
        {
            return unsafeText.Value;
        }

        // A missing or non-string command reads as null; the interpolation then leaves a trailing
        // space, which Trim removes.
        string? command = Str(document, "command");
        if (command is null || !Commands.Contains(command))
        {
            return Blocked("unknown_command", "/command", $"Unknown lifecycle command {command}".Trim());
        }

        // now stays 0 when it is absent or null; a fraction, a negative number or a value outside
        // the int range is rejected. It feeds lock and journal timestamps, audit entries and the
        // default commandId.
        int now = 0;
        if (document.TryGetProperty("now", out var nowElement) &&
            nowElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) &&
            (nowElement.ValueKind != JsonValueKind.Number || !nowElement.TryGetInt32(out now) || now < 0))
        {
            return Blocked("unknown_field", "/now", "now must be a non-negative integer.");
        }

        // A store object in the request replaces the working state before any command runs.
        // Because this happens on the cloned snapshot, it reaches the real store only if the
        // command then succeeds or stops at an injected crash.
        if (document.TryGetProperty("store", out var storeElement) && storeElement.ValueKind == JsonValueKind.Object)
        {
            if (!TryReadStore(storeElement, out var seed, out var error))
            {
                return error;
            }

            state.Replace(seed!);
        }

        // Str returns null for a non-string value, so a number or boolean injectCrash falls into
        // the invalid_crash_point branch instead of being ignored.
        string? injectCrash = Str(document, "injectCrash");
        if (document.TryGetProperty("injectCrash", out var injectElement) &&
            injectElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            if (injectCrash is null || !CrashPoints.Contains(injectCrash))
            {
                return Blocked("invalid_crash_point", "/injectCrash", "Unknown crash injection point.");
            }

            if (command == "remove" && !RemoveCrashPoints.Contains(injectCrash))
            {
                return Blocked("invalid_crash_point", "/injectCrash",
                    "Remove cannot crash at a staging point that does not exist.");
            }
        }

        if (command == "crash")
        {
            // The crash command only raises the flag. It keeps every journal, lock and staged blob
            // as they are, so recovery sees the same state an injected crash would leave.
            state.Crashed = true;
            return Succeeded("crashed", state,
                new ViewExtra { Crashed = true, Recovered = false, Consistent = StoreConsistent(state) }, now);
        }

        // Recover and reconcile run before the crash_pending gate and need no caller, package,
        // actor or reason.
        if (command is "recover" or "reconcile")
        {
            return RecoverStore(state, command, now);
        }

        // Inspect stays allowed while crashed, so the pending state can still be observed; every
        // other mutating command must wait for recovery.
        if (state.Crashed && command != "inspect")
        {
            return Blocked("crash_pending", "/", "Store crashed; recover or reconcile before further commands.");
        }

        if (command == "inspect")
        {
            return InspectState(document, state, now);
        }

        // Caller and package are parsed before target, actor and reason, so a request with several
        // faults reports a caller error first.
        if (!TryReadCaller(document, out var caller, out var error1))
        {
            return error1;
        }
        if (!TryReadPackage(document, out var package, out var error2))
        {
            return error2;
        }
        // The package may omit accountId; when it is present it must equal the caller's, so one
        // account can never name another account's package.
        if (package.AccountId is not null && package.AccountId != caller.AccountId)
        {
            return Blocked("cross_account_apply", "/package/accountId", "Package account must match the caller account.");
        }

        // Every lookup and every new record below uses the caller's account, which scopes all
        // state changes to that account.
        string accountId = caller.AccountId;
        if (document.TryGetProperty("target", out var targetElement) && targetElement.ValueKind == JsonValueKind.Object)
        {
            if (!TryReadTarget(targetElement, out var target, out var targetError))
            {
                return targetError;
            }
            if (target.AccountId is not null && target.AccountId != accountId)
            {
                return Blocked("cross_account_apply", "/target/accountId", "Target account must match the caller account.");
            }
            // A target naming another package is refused, which ties the target to the command
            // package.
            if (target.PackageId is not null && target.PackageId != package.PackageId)
            {
                return Blocked("digest_mismatch", "/target/packageId", "Target package must match the command package.");
            }
        }

        if (!TryReadActor(document, caller, out var actor, out var error3))
        {
            return error3;
        }
        if (!TryReadReason(document, caller, out var reason, out var error4))
        {
            return error4;
        }
        // The default id is deterministic: an install at now 0 gets "cmd-install-0". Two requests
        // without a commandId at the same now therefore share a lock holder.
        string commandId = Str(document, "commandId") ?? $"cmd-{command}-{now}";
        if (document.TryGetProperty("commandId", out var commandIdElement) &&
            commandIdElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) &&
            !CommandIdPattern.IsMatch(commandId))
        {
            return Blocked("invalid_command_id", "/commandId", "commandId must be a lowercase token.");
        }
        // Optimistic concurrency: a non-negative expected revision is compared with the record's
        // revision below, but only when the record exists.
        int? expectedRevision = null;
        if (document.TryGetProperty("expectedRevision", out var expectedElement) &&
            expectedElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            if (expectedElement.ValueKind != JsonValueKind.Number ||
                !expectedElement.TryGetInt32(out int expected) || expected < 0)
            {
                return Blocked("unknown_field", "/expectedRevision", "expectedRevision must be a non-negative integer.");
            }
            expectedRevision = expected;
        }

        // Remove carries no content. The other commands either read the content object or build a
        // default from the package digest and version.
        LifecycleContentSpec? content = null;
        if (command != "remove")
        {
            if (!TryReadContent(document, package, out var contentSpec, out var error5))
            {
                return error5;
            }
            content = contentSpec;
        }
        // This format check applies to every command; whether the digest is an allowed deletion
        // target is decided later by remove and by RunPipeline.
        string? gcDigest = Str(document, "gcDigest");
        if (document.TryGetProperty("gcDigest", out var gcElement) &&
            gcElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) &&
            (gcDigest is null || !DigestPattern.IsMatch(gcDigest)))
        {
            return Blocked("invalid_digest", "/gcDigest", "gcDigest must be sha256:<64 hex>.");
        }

        // A record at revision 2 with expectedRevision 1 is refused as concurrent_update; when
        // there is no record, any expectedRevision passes.
        LifecyclePackageRecord? existing = FindPackage(state, accountId, package.PackageId);
        if (expectedRevision is not null && existing is not null && expectedRevision != existing.Revision)
        {
            return Blocked("concurrent_update", "/expectedRevision",
                $"Revision {existing.Revision} does not match expected {expectedRevision}.");
        }

        // Content is non-null for install and update because TryReadContent either succeeded or
        // returned an error earlier.
        return command switch
        {
            "install" => RunInstall(document, state, existing, accountId, package, content, actor, reason, commandId, now),
            "update" => RunUpdate(document, state, existing, accountId, package, content, actor, reason, commandId, now),
            "remove" => RunRemove(document, state, existing, accountId, package, actor, reason, commandId, now),
            "activate" => RunActivate(state, existing, accountId, package, actor, reason, commandId, now),
            _ => Blocked("unknown_command", "/command", $"Unknown lifecycle command {command}.")
        };
    }

    // ---- Commands ----------------------------------------------------------

    static ExtensionLifecycleCrashConsistencyResult RunInstall(
        JsonElement request, LifecycleCrashStoreState state, LifecyclePackageRecord? record, string accountId,
        LifecyclePackageSpec pkg, LifecycleContentSpec? content, string actor, string reason,
        string commandId, int now)
    {
        // Comparing digests first covers a null record or a null authority: DigestOf then returns
        // null, which never equals the validated content digest, so those cases fall through to
        // the pipeline.
        if (DigestOf(record?.Authority) == content?.Digest && record is not null && IsClean(record) && ConsistentPackage(record))
        {
            // Same digest already committed: install is idempotent and
            // touches no layer, so an installed digest is never replaced.
            return Succeeded("installed", state, ViewFor(state, record, content!.Digest, idempotent: true), now,
                Audit(actor, reason, "install", accountId, pkg.PackageId, content.Digest));
        }
        // An installed record with the same digest that is unclean or inconsistent is not blocked
        // here; it goes through the pipeline again, with no digest to collect.
        string? installed = DigestOf(record?.Authority);
        if (installed is not null && installed != content!.Digest)
        {
            return Blocked("package_already_installed", "/package/digest",
                "Use update to replace an installed digest.");
        }
        // fromDigest is null, so nothing is garbage-collected. A record left behind by an earlier
        // remove, with a null authority, is reused in place.
        return RunPipeline("install", request, state, record, accountId, pkg, content!, actor, reason, commandId, now, fromDigest: null);
    }

    /// <summary>
    /// Requires a committed authority. A same-digest update on a clean, consistent record is an
    /// idempotent success that leaves every layer alone; otherwise the pipeline replaces the old
    /// digest, which becomes the garbage-collection target.
    /// </summary>
    static ExtensionLifecycleCrashConsistencyResult RunUpdate(
        JsonElement request, LifecycleCrashStoreState state, LifecyclePackageRecord? record, string accountId,
        LifecyclePackageSpec pkg, LifecycleContentSpec? content, string actor, string reason,
        string commandId, int now)
    {
        if (DigestOf(record?.Authority) is null)
        {
            return Blocked("package_not_installed", "/package", "Update requires an installed package.");
        }
        if (DigestOf(record!.Authority) == content!.Digest && IsClean(record) && ConsistentPackage(record))
        {
            return Succeeded("updated", state, ViewFor(state, record, content.Digest, idempotent: true), now,
                Audit(actor, reason, "update", accountId, pkg.PackageId, content.Digest));
        }
        // Updating from A to B journals fromDigest A, so after the swap A loses this package as an
        // owner and is deleted if nothing else still uses it.
        return RunPipeline("update", request, state, record, accountId, pkg, content!, actor, reason, commandId, now,
            fromDigest: DigestOf(record.Authority));
    }

    /// <summary>
    /// Without a package digest, remove targets the current authority; with one, that digest must
    /// equal the authority. A gcDigest, if sent, must also equal it. gcOnly is refused because
    /// deleting files without the swap would leave authority pointing at nothing.
    /// </summary>
    static ExtensionLifecycleCrashConsistencyResult RunRemove(
        JsonElement request, LifecycleCrashStoreState state, LifecyclePackageRecord? record, string accountId,
        LifecyclePackageSpec pkg, string actor, string reason, string commandId, int now)
    {
        if (DigestOf(record?.Authority) is null)
        {
            // Removing an absent package is an idempotent success: no
            // packages created, no authority anywhere to be damaged.
            return Succeeded("removed", state,
                new ViewExtra { Idempotent = true, PreviousDigest = null, AuthorityDigest = null, Consistent = true, Mixed = false,
                    Guest = EmptyGuest(accountId, pkg.PackageId) }, now,
                Audit(actor, reason, "remove", accountId, pkg.PackageId, pkg.Digest));
        }
        string removed = pkg.Digest ?? DigestOf(record!.Authority)!;
        if (removed != DigestOf(record!.Authority))
        {
            return Blocked("digest_not_target", "/package/digest",
                "Remove cannot delete a digest that is not the active authority.");
        }
        string? gcDigest = Str(request, "gcDigest");
        if (gcDigest is not null && gcDigest != removed)
        {
            return Blocked("digest_not_target", "/gcDigest",
                "Remove cannot delete a digest that is not the active authority.");
        }
        // Bool returns true only for a JSON true, so a false or non-boolean gcOnly proceeds to the
        // pipeline.
        if (Bool(request, "gcOnly") == true)
        {
            return Blocked("authority_orphaned", "/gcOnly",
                "Remove cannot delete files while leaving active authority in place.");
        }
        // The pipeline receives null content. ApplySwap then clears every layer, and intendedGc
        // holds the removed digest.
        return RunPipeline("remove", request, state, record, accountId, pkg, null, actor, reason, commandId, now,
            fromDigest: removed);
    }

    /// <summary>
    /// Activate changes no layer and bumps no revision. It only confirms that the named digest is
    /// the consistent authority and that no other command holds the lock, then records an audit
    /// entry.
    /// </summary>
    static ExtensionLifecycleCrashConsistencyResult RunActivate(
        LifecycleCrashStoreState state, LifecyclePackageRecord? record, string accountId,
        LifecyclePackageSpec pkg, string actor, string reason, string commandId, int now)
    {
        if (DigestOf(record?.Authority) is null)
        {
            return Blocked("package_not_installed", "/package", "Activate requires an installed package.");
        }

        // A request without a package digest also fails here, since the authority digest is
        // non-null at this point.
        if (pkg.Digest != DigestOf(record!.Authority))
        {
            return Blocked("digest_mismatch", "/package/digest",
                "Activate digest must match the authoritative digest.");
        }

        if (!ConsistentPackage(record))
        {
            return Blocked("mixed_authority", "/package",
                "Activate cannot observe mixed catalog, files, grants, bindings, or data.");
        }
        // A lock held under the same commandId does not block, so activation inside a held
        // transaction succeeds.
        if (AcquireOrReject(record, commandId) is { } held)
        {
            return held;
        }
        return Succeeded("activated", state, ViewFor(state, record, pkg.Digest, idempotent: true), now,
            Audit(actor, reason, "activate", accountId, pkg.PackageId, pkg.Digest));
    }

    /// <summary>
    /// The steps run in this order: lock, journal with a committed snapshot, stage, per-layer
    /// checkpoints, one swap, revision bump, garbage collection, then release. A crash before the
    /// swap leaves swapped false, so recovery restores the snapshot; a crash after it leaves
    /// swapped true, so recovery finishes the collection.
    /// </summary>
    static ExtensionLifecycleCrashConsistencyResult RunPipeline(
        string command, JsonElement request, LifecycleCrashStoreState state, LifecyclePackageRecord? existing,
        string accountId, LifecyclePackageSpec pkg, LifecycleContentSpec? content, string actor, string reason,
        string commandId, int now, string? fromDigest)
    {
        // Only an existing record can hold another command's lock; a holder with the same id
        // re-enters.
        if (existing is not null && AcquireOrReject(existing, commandId) is { } held)
        {
            return held;
        }

        // A new record is added to the list before staging, so FindPackage, DigestInUse and
        // recovery can see it if the command crashes midway.
        var record = existing ?? new LifecyclePackageRecord { AccountId = accountId, PackageId = pkg.PackageId };
        if (existing is null)
        {
            state.Packages.Add(record);
        }

        // The lock is taken before the snapshot, but the snapshot records lock as null, so a
        // rollback releases it.
        record.Lock = new JsonObject { ["holder"] = commandId, ["command"] = command, ["at"] = now };
        // Deep copies of the committed layers, so later changes to the record do not alter what
        // recovery restores.
        var preOp = CommittedSnapshot(record);
        string? toDigest = command == "remove" ? null : content!.Digest;
        // Update from A to B collects [A]; install, or a rerun of the same digest, collects
        // nothing; remove of A collects [A].
        var intendedGc = command == "remove"
            ? (fromDigest is null ? new List<string>() : new List<string> { fromDigest })
            : (fromDigest is null || fromDigest == toDigest ? new List<string>() : new List<string> { fromDigest });
        // An empty string matches no checkpoint, so a request without injectCrash runs every step.
        string injectCrash = Str(request, "injectCrash") ?? "";

        string? gcDigest = Str(request, "gcDigest");
        // Resetting the lock from the snapshot returns it to null. A record added for a new
        // package is discarded with the rest of the snapshot, because Apply drops blocked results.
        if (gcDigest is not null && !intendedGc.Contains(gcDigest))
        {
            record.Lock = preOp["lock"] as JsonObject;
            return Blocked("digest_not_target", "/gcDigest",
                "Cannot delete a digest that is not the command target.");
        }

        // The journal records both digests, the rollback snapshot and the collection list, so
        // RecoverStore needs nothing from the original request.
        record.Journal = new JsonObject
        {
            ["command"] = command,
            ["fromDigest"] = fromDigest,
            ["toDigest"] = toDigest,
            ["swapped"] = false,
            ["phase"] = "after-lock",
            ["snapshot"] = preOp,
            ["intendedGc"] = Arr(intendedGc),
            ["commandId"] = commandId,
            ["actor"] = actor,
            ["reason"] = reason,
            ["at"] = now
        };

        if (CrashAfter(injectCrash, "lock", command))
        {
            return CrashInjected(state, record, "after-lock");
        }
        // holdLock stops after journaling and returns success with the lock and journal left in
        // place. A later command with another commandId is refused as concurrent_lock until
        // recover or reconcile rolls that journal back.
        if (Bool(request, "holdLock") == true)
        {
            return Succeeded("locked", state, ViewFor(state, record, fromDigest, idempotent: false), now,
                Audit(actor, reason, command, accountId, pkg.PackageId, toDigest));
        }

        if (command != "remove")
        {
            // Every layer of the bundle carries the content digest, which is what lets
            // ConsistentPackage hold after the swap.
            var staged = LayerBundle(accountId, pkg, content!);
            record.Staged = staged;
            // The blob is registered under this package's owner key before any checkpoint, so a
            // crash leaves an owned, uncommitted blob that recovery can unstage.
            StageBlob(state, Str(staged, "digest")!, Strings(staged["files"]!["entries"]), PackageKey(accountId, pkg.PackageId));

            // Named checkpoints for every layer; each can independently
            // carry the simulated crash.
            SetPhase(record, "after-stage");
            if (CrashAfter(injectCrash, "stage", command))
            {
                return CrashInjected(state, record, "after-stage");
            }
            SetPhase(record, "after-metadata");
            if (CrashAfter(injectCrash, "metadata", command))
            {
                return CrashInjected(state, record, "after-metadata");
            }
            SetPhase(record, "after-grants");
            if (CrashAfter(injectCrash, "grants", command))
            {
                return CrashInjected(state, record, "after-grants");
            }
            SetPhase(record, "after-bindings");
            if (CrashAfter(injectCrash, "bindings", command))
            {
                return CrashInjected(state, record, "after-bindings");
            }
            SetPhase(record, "after-data");
            // before-swap is checked here, after all layer checkpoints, so it is the last point at
            // which recovery still rolls back.
            if (CrashAfter(injectCrash, "data", command) || injectCrash == "before-swap")
            {
                return CrashInjected(state, record, injectCrash == "before-swap" ? "before-swap" : "after-data");
            }
        }
        else if (injectCrash == "before-swap")
        {
            // Remove stages nothing, so its only crash point between the lock and the swap is
            // before-swap.
            return CrashInjected(state, record, "before-swap");
        }

        // Single atomic authority swap. Before this line nothing is committed;
        // after it every layer is new.
        ApplySwap(record, command == "remove" ? null : record.Staged);
        // Setting swapped right after the swap is what tells recovery to finish forward instead of
        // rolling back.
        record.Journal["swapped"] = true;
        SetPhase(record, "after-swap");
        // The revision advances once per committed swap; a record at revision 1 reaches 2 after an
        // update.
        record.Revision += 1;
        if (CrashAfter(injectCrash, "swap", command))
        {
            return CrashInjected(state, record, "after-swap");
        }

        // A blocked collection is discarded by Apply together with the swap, so the store keeps
        // its previous state.
        var gcBlocked = CompleteGc(state, record, intendedGc);
        if (gcBlocked is not null)
        {
            return gcBlocked.Value;
        }
        SetPhase(record, "after-gc");
        if (CrashAfter(injectCrash, "gc", command))
        {
            return CrashInjected(state, record, "after-gc");
        }

        // Clearing staging, journal and lock last makes the record clean again, which the
        // idempotence checks in install and update rely on.
        record.Staged = null;
        record.Journal = null;
        record.Lock = null;
        string status = command == "remove" ? "removed" : command == "update" ? "updated" : "installed";
        return Succeeded(status, state, ViewFor(state, record, fromDigest, idempotent: false), now,
            Audit(actor, reason, command, accountId, pkg.PackageId, toDigest));
    }

    /// <summary>
    /// With staged content, the authority gets digest, version and source mode, and each layer is
    /// copied from the bundle, so record layers share no nodes with it. Staged stays set until the
    /// pipeline ends, so DigestInUse still sees the new digest during collection.
    /// </summary>
    static void ApplySwap(LifecyclePackageRecord record, JsonObject? staged)
    {
        if (staged is null)
        {
            // Atomic remove: every layer owned by this package disappears in
            // the same swap. The blob/file cleanup happens after.
            record.Authority = null;
            record.Catalog = record.Grants = record.Bindings = record.Data = record.Handles = null;
            record.Files = null;
            record.Source = null;
            return;
        }

        string digest = Str(staged, "digest")!;
        record.Authority = new JsonObject
        {
            ["digest"] = digest,
            ["version"] = Str(staged, "version"),
            ["sourceMode"] = Str(staged["source"]?.AsObject(), "mode")
        };
        record.Catalog = CloneObj(staged["catalog"]?.AsObject());
        record.Grants = CloneObj(staged["grants"]?.AsObject());
        record.Bindings = CloneObj(staged["bindings"]?.AsObject());
        record.Data = CloneObj(staged["data"]?.AsObject());
        record.Handles = CloneObj(staged["handles"]?.AsObject());
        record.Files = CloneObj(staged["files"]?.AsObject());
        record.Source = CloneObj(staged["source"]?.AsObject());
        record.Staged = staged;
    }

    // Finalization after the swap: a digest is deleted only when no owner
    // and no other package's authority or staging still references it.
    static ExtensionLifecycleCrashConsistencyResult? CompleteGc(
        LifecycleCrashStoreState state, LifecyclePackageRecord record, List<string> intendedGc)
    {
        // Owner keys combine account and package, so removing one package's ownership never
        // touches another account's claim on the same digest.
        string owner = PackageKey(record.AccountId, record.PackageId);
        foreach (string digest in intendedGc)
        {
            // Keeps the rule that the digest being collected is never the one the record now
            // points to.
            if (DigestOf(record.Authority) == digest)
            {
                return Blocked("authority_orphaned", "/package",
                    "Cannot delete a digest that is still the active authority.");
            }

            var blob = state.Files.FirstOrDefault(item => item.Digest == digest);
            if (blob is not null)
            {
                // A blob D owned by two accounts loses one owner and stays. Once its last owner
                // leaves and no other package has D as authority or staged content, it is dropped.
                blob.Owners = blob.Owners.Where(item => item != owner).ToList();
                if (blob.Owners.Count == 0 && !DigestInUse(state, digest, owner))
                {
                    state.Files = state.Files.Where(item => item.Digest != digest).ToList();
                }
            }
        }
        // Mark the committed layers clean.
        string? live = DigestOf(record.Files);
        if (live is not null)
        {
            // Marking the live blob committed protects it from UnstageBlob, which deletes only
            // uncommitted blobs without owners. For a remove, Files is null and no blob is marked.
            var current = state.Files.FirstOrDefault(item => item.Digest == live);
            if (current is not null)
            {
                current.Committed = true;
            }
        }

        return null;
    }

    /// <summary>
    /// Skips the excepted owner and counts both committed authority and staged bundles, so a digest
    /// another package is in the middle of a transaction on is kept.
    /// </summary>
    static bool DigestInUse(LifecycleCrashStoreState state, string digest, string exceptOwner) =>
        state.Packages.Any(pkg =>
            (PackageKey(pkg.AccountId, pkg.PackageId) != exceptOwner) &&
            (DigestOf(pkg.Authority) == digest || DigestOf(pkg.Staged) == digest));

    /// <summary>
    /// Blobs are shared by digest: a second package staging the same digest reuses the entry, keeps
    /// its first entry list and adds its owner key only once.
    /// </summary>
    static void StageBlob(LifecycleCrashStoreState state, string digest, List<string> entries, string owner)
    {
        var blob = state.Files.FirstOrDefault(item => item.Digest == digest);
        if (blob is null)
        {
            blob = new LifecycleFileRecord { Digest = digest, Entries = entries.ToList(), Committed = false, Owners = new List<string>() };
            state.Files.Add(blob);
        }
        if (!blob.Owners.Contains(owner))
        {
            blob.Owners.Add(owner);
        }
    }

    /// <summary>
    /// Reverses StageBlob for one owner. A committed blob left without owners is kept here and left
    /// to CompleteGc or reconcile.
    /// </summary>
    static void UnstageBlob(LifecycleCrashStoreState state, string digest, string owner)
    {
        var blob = state.Files.FirstOrDefault(item => item.Digest == digest);
        if (blob is null)
        {
            return;
        }
        blob.Owners = blob.Owners.Where(item => item != owner).ToList();
        if (blob.Owners.Count == 0 && !blob.Committed)
        {
            state.Files = state.Files.Where(item => item.Digest != digest).ToList();
        }
    }

    // ---- Durability, recovery, inspection ----------------------------------

    static ExtensionLifecycleCrashConsistencyResult RecoverStore(
        LifecycleCrashStoreState state, string command, int now)
    {
        // Each record is handled independently through its own journal, and the pass can be
        // repeated; afterwards every journal, lock and staged bundle is null.
        foreach (var record in state.Packages)
        {
            if (record.Journal is null)
            {
                // Crash outside any transaction: nothing to undo.
                record.Lock = null;
                record.Staged = null;
                continue;
            }

            // A missing swapped entry reads as false and leads to rollback.
            bool swapped = record.Journal["swapped"]?.GetValue<bool>() == true;
            if (swapped)
            {
                // The swap committed, so the transaction must be driven to
                // its final state: remaining GC has no authority left to
                // protect. Recovery and reconcile are both safe to rerun.
                var intendedGc = Strings(record.Journal["intendedGc"]);
                // A blocked result from CompleteGc does not stop recovery; the journal, lock and
                // staging are cleared either way.
                CompleteGc(state, record, intendedGc);
                record.Staged = null;
                record.Journal = null;
                record.Lock = null;
            }
            else
            {
                // Crash before the swap: roll every layer back to exactly
                // the last committed authority, leaving the preexisting
                // package visible and untouched and removing staged blobs.
                string? newDigest = DigestOf(record.Staged);
                string owner = PackageKey(record.AccountId, record.PackageId);
                RestoreSnapshot(record, record.Journal["snapshot"] as JsonObject);
                // The new blob is unstaged only if it differs from the restored authority. When an
                // update re-staged the committed digest, the committed blob keeps its owner.
                if (newDigest is not null && newDigest != DigestOf(record.Authority))
                {
                    UnstageBlob(state, newDigest, owner);
                }
                record.Staged = null;
                record.Journal = null;
                record.Lock = null;
            }
        }

        if (command == "reconcile")
        {
            // Cleanup of scratch persisted by an incomplete transaction:
            // keep only blobs that still have owners or back an authority.
            state.Files = state.Files.Where(blob =>
                    blob.Owners.Count > 0 || state.Packages.Any(pkg => DigestOf(pkg.Authority) == blob.Digest))
                .ToList();
        }

        // Clearing the flag reaches the store only on success; if the check below fails, Apply
        // discards the snapshot and the store stays crashed.
        state.Crashed = false;
        if (!StoreConsistent(state))
        {
            return Blocked("mixed_authority", "/",
                "Reconciliation observed mixed old and new authority.");
        }

        string status = command == "reconcile" ? "reconciled" : "recovered";
        return Succeeded(status, state,
            new ViewExtra { Recovered = true, Crashed = false, Consistent = true, Mixed = false,
                Guest = new JsonObject
                {
                    ["storage"] = Storage, ["recovered"] = true, ["consistent"] = true,
                    ["packageCount"] = state.Packages.Count, ["fileCount"] = state.Files.Count
                } }, now);
    }

    /// <summary>
    /// Refuses to report while any package in the store is mixed, not just the one asked for.
    /// Without a package it returns store-wide counts; with one it scopes by the caller, or by the
    /// package's own account when no caller is given.
    /// </summary>
    static ExtensionLifecycleCrashConsistencyResult InspectState(
        JsonElement request, LifecycleCrashStoreState state, int now)
    {
        if (!StoreConsistent(state))
        {
            return Blocked("mixed_authority", "/",
                "Inspect cannot observe mixed catalog, files, grants, bindings, or data.");
        }

        bool hasCaller = request.TryGetProperty("caller", out var callerElement) &&
                         callerElement.ValueKind == JsonValueKind.Object;
        LifecycleCallerSpec caller;
        ExtensionLifecycleCrashConsistencyResult error;
        LifecyclePackageSpec package;
        ExtensionLifecycleCrashConsistencyResult packageError;
        LifecyclePackageRecord? record;
        if (!request.TryGetProperty("package", out var target) || target.ValueKind != JsonValueKind.Object)
        {
            // An inspect with no package is a store-wide observation: it
            // reports counts and never names another account's packages.
            return Succeeded("inspected", state,
                new ViewExtra { Consistent = true, Mixed = false,
                    Guest = new JsonObject
                    {
                        ["storage"] = Storage, ["consistent"] = true,
                        ["packageCount"] = state.Packages.Count, ["fileCount"] = state.Files.Count,
                        ["crashed"] = state.Crashed
                    } }, now);
        }
        // With no caller this first read fails and is ignored; the branch below takes the account
        // from the package instead.
        if (!TryReadCaller(request, out caller, out error) && hasCaller)
        {
            return error;
        }
        if (!hasCaller)
        {
            // Naming a package without a caller scopes the inspect by the
            // package's own account; without one it is a caller shape error.
            if (!TryReadPackage(request, out var unscoped, out var packageError0))
            {
                return packageError0;
            }
            if (unscoped.AccountId is null)
            {
                return Blocked("invalid_account_id", "/caller/accountId", "Inspect of a package requires an account.");
            }
            // Actor and reason are not needed for a read, so only the account is set.
            caller = new LifecycleCallerSpec(unscoped.AccountId, null, null);
        }
        else if (!TryReadCaller(request, out caller, out error))
        {
            return error;
        }
        if (!TryReadPackage(request, out package, out packageError))
        {
            return packageError;
        }
        if (package.AccountId is not null && package.AccountId != caller.AccountId)
        {
            return Blocked("cross_account_apply", "/package/accountId",
                "Package account must match the caller account.");
        }

        // A package of another account is invisible: the lookup uses the scoped account, and a
        // missing record yields an empty guest view instead of an error.
        record = FindPackage(state, caller.AccountId, package.PackageId);
        if (record is null)
        {
            return Succeeded("inspected", state,
                new ViewExtra { AuthorityDigest = null, Consistent = true, Mixed = false,
                    Guest = EmptyGuest(caller.AccountId, package.PackageId) }, now);
        }
        if (!ConsistentPackage(record))
        {
            // Inspect is the canary for mixed authority: it refuses rather
            // than report an unknown composition as the extension set.
            return Blocked("mixed_authority", "/package",
                "Inspect cannot observe mixed old and new authority.");
        }
        return Succeeded("inspected", state, ViewFor(state, record, DigestOf(record.Authority), idempotent: false), now);
    }

    // ---- Crash helpers -------------------------------------------------------

    static bool CrashAfter(string inject, string phase, string command) =>
        inject is not null && inject == $"after-{phase}";

    /// <summary>
    /// Records the phase in the journal and raises the store flag. Because Apply keeps
    /// crash_injected results, everything staged so far stays in the store for recovery.
    /// </summary>
    static ExtensionLifecycleCrashConsistencyResult CrashInjected(
        LifecycleCrashStoreState state, LifecyclePackageRecord record, string phase)
    {
        SetPhase(record, phase);
        state.Crashed = true;
        return Blocked("crash_injected", "/injectCrash", "Command stopped at " + phase + " to simulate a crash.");
    }

    /// <summary>
    /// Reentrant by commandId: when there is no lock, or the lock is held under the same id, it
    /// returns null and the caller proceeds; otherwise the refusal names the holder and its
    /// command.
    /// </summary>
    static ExtensionLifecycleCrashConsistencyResult? AcquireOrReject(LifecyclePackageRecord record, string commandId)
    {
        string? holder = Str(record.Lock, "holder");
        if (holder is not null && holder != commandId)
        {
            return Blocked("concurrent_lock", "/commandId",
                $"Package is locked by {holder} for {Str(record.Lock, "command")}.");
        }

        return null;
    }

    // ---- Layer bundles -------------------------------------------------------

    static JsonObject LayerBundle(string accountId, LifecyclePackageSpec pkg, LifecycleContentSpec content)
    {
        // Digest, version and source mode come from validated content, not guest metadata. Unless
        // the content gives a namespace handle, one is derived from account, package and digest,
        // so each account and digest gets its own handle.
        string digest = content.Digest;
        return new JsonObject
        {
            ["digest"] = digest,
            ["version"] = content.Version,
            ["files"] = new JsonObject { ["digest"] = digest, ["entries"] = Arr(content.Files) },
            ["grants"] = new JsonObject { ["digest"] = digest, ["permissions"] = content.Permissions.DeepClone() },
            ["bindings"] = new JsonObject { ["digest"] = digest, ["contributions"] = content.Contributions.DeepClone() },
            ["data"] = new JsonObject
            {
                ["digest"] = digest,
                ["disposition"] = content.Disposition,
                ["namespaceHandle"] = content.NamespaceHandle ?? ScopeId(Prefix, accountId, pkg.PackageId, digest)
            },
            ["handles"] = new JsonObject { ["digest"] = digest, ["generation"] = content.Generation },
            ["source"] = new JsonObject { ["mode"] = content.SourceMode, ["digest"] = digest },
            ["catalog"] = new JsonObject
            {
                ["digest"] = digest, ["version"] = content.Version, ["status"] = "available", ["packageId"] = pkg.PackageId
            }
        };
    }

    /// <summary>
    /// Builds the success view from the record's current layers. Mixed and Consistent come from the
    /// same ConsistentPackage check, and journal phase and swapped are set only while a journal
    /// exists, as in a holdLock result.
    /// </summary>
    static ViewExtra ViewFor(
        LifecycleCrashStoreState state, LifecyclePackageRecord record, string? previousDigest, bool idempotent = false)
    {
        bool mixed = !ConsistentPackage(record);
        string? authorityDigest = DigestOf(record.Authority);
        var guest = new JsonObject
        {
            ["storage"] = Storage,
            ["accountId"] = record.AccountId,
            ["packageId"] = record.PackageId,
            ["authorityDigest"] = authorityDigest,
            ["version"] = Str(record.Authority, "version"),
            ["sourceMode"] = Str(record.Authority, "sourceMode") ?? Str(record.Source, "mode"),
            ["consistent"] = !mixed,
            ["catalogDigest"] = DigestOf(record.Catalog),
            ["filesDigest"] = DigestOf(record.Files),
            ["grantsDigest"] = DigestOf(record.Grants),
            ["bindingsDigest"] = DigestOf(record.Bindings),
            ["dataDigest"] = DigestOf(record.Data),
            ["handlesDigest"] = DigestOf(record.Handles),
            ["revision"] = record.Revision,
            ["locked"] = record.Lock is not null,
            ["journalPhase"] = Str(record.Journal, "phase"),
            ["crashed"] = state.Crashed
        };
        return new ViewExtra
        {
            PreviousDigest = previousDigest,
            AuthorityDigest = authorityDigest,
            CatalogDigest = DigestOf(record.Catalog),
            FilesDigest = DigestOf(record.Files),
            GrantsDigest = DigestOf(record.Grants),
            BindingsDigest = DigestOf(record.Bindings),
            DataDigest = DigestOf(record.Data),
            HandlesDigest = DigestOf(record.Handles),
            Consistent = !mixed,
            Mixed = mixed,
            Idempotent = idempotent,
            JournalPhase = Str(record.Journal, "phase"),
            Swapped = record.Journal?["swapped"]?.GetValue<bool>(),
            Guest = guest
        };
    }

    /// <summary>
    /// View for a package that has no record: every digest null, revision 0, unlocked and
    /// consistent.
    /// </summary>
    static JsonObject EmptyGuest(string accountId, string packageId) => new()
    {
        ["storage"] = Storage,
        ["accountId"] = accountId,
        ["packageId"] = packageId,
        ["authorityDigest"] = null,
        ["version"] = null,
        ["consistent"] = true,
        ["catalogDigest"] = null,
        ["filesDigest"] = null,
        ["grantsDigest"] = null,
        ["bindingsDigest"] = null,
        ["dataDigest"] = null,
        ["handlesDigest"] = null,
        ["revision"] = 0,
        ["locked"] = false,
        ["journalPhase"] = null,
        ["crashed"] = false
    };

    /// <summary>
    /// All six layer digests must equal the authority digest, and null counts as a value. A record
    /// with no authority and no layers, as after a remove or after rolling back a first install, is
    /// therefore consistent.
    /// </summary>
    static bool ConsistentPackage(LifecyclePackageRecord record)
    {
        string? authorityDigest = DigestOf(record.Authority);
        return DigestOf(record.Catalog) == authorityDigest
            && DigestOf(record.Files) == authorityDigest
            && DigestOf(record.Grants) == authorityDigest
            && DigestOf(record.Bindings) == authorityDigest
            && DigestOf(record.Data) == authorityDigest
            && DigestOf(record.Handles) == authorityDigest;
    }

    /// <summary>
    /// An empty store is consistent.
    /// </summary>
    static bool StoreConsistent(LifecycleCrashStoreState state) =>
        state.Packages.All(ConsistentPackage);

    /// <summary>
    /// Clean means no transaction is in flight on the record.
    /// </summary>
    static bool IsClean(LifecyclePackageRecord record) =>
        record.Lock is null && record.Journal is null && record.Staged is null;

    /// <summary>
    /// Lookup is by exact account and package id, so the same package id under two accounts gives
    /// two independent records.
    /// </summary>
    static LifecyclePackageRecord? FindPackage(LifecycleCrashStoreState state, string accountId, string packageId) =>
        state.Packages.FirstOrDefault(item => item.AccountId == accountId && item.PackageId == packageId);

    /// <summary>
    /// The NUL separator cannot appear in ids accepted by the account and package patterns, so
    /// distinct pairs always give distinct keys.
    /// </summary>
    static string PackageKey(string accountId, string packageId) => accountId + "\u0000" + packageId;

    // ---- Snapshots -----------------------------------------------------------

    static JsonObject CommittedSnapshot(LifecyclePackageRecord record) => new()
    {
        ["revision"] = record.Revision,
        ["lock"] = null,
        ["authority"] = CloneObj(record.Authority),
        ["catalog"] = CloneObj(record.Catalog),
        ["grants"] = CloneObj(record.Grants),
        ["bindings"] = CloneObj(record.Bindings),
        ["data"] = CloneObj(record.Data),
        ["handles"] = CloneObj(record.Handles),
        ["files"] = CloneObj(record.Files),
        ["source"] = CloneObj(record.Source),
        ["staged"] = null,
        ["journal"] = null
    };

    /// <summary>
    /// A null snapshot resets the record to the empty shape at revision 0. Otherwise layers are
    /// deep-copied out of the journal, so the journal can be cleared afterwards; lock, staged and
    /// journal are cleared in both cases.
    /// </summary>
    static void RestoreSnapshot(LifecyclePackageRecord record, JsonObject? snapshot)
    {
        if (snapshot is null)
        {
            record.Revision = 0;
            record.Lock = null;
            record.Authority = null;
            record.Catalog = null;
            record.Grants = null;
            record.Bindings = null;
            record.Data = null;
            record.Handles = null;
            record.Files = null;
            record.Source = null;
            record.Staged = null;
            record.Journal = null;
            return;
        }

        // Restores the revision from before the operation; a missing value reads as 0.
        record.Revision = snapshot["revision"]?.GetValue<int>() ?? 0;
        record.Lock = null;
        record.Authority = CloneObj(snapshot["authority"] as JsonObject);
        record.Catalog = CloneObj(snapshot["catalog"] as JsonObject);
        record.Grants = CloneObj(snapshot["grants"] as JsonObject);
        record.Bindings = CloneObj(snapshot["bindings"] as JsonObject);
        record.Data = CloneObj(snapshot["data"] as JsonObject);
        record.Handles = CloneObj(snapshot["handles"] as JsonObject);
        record.Files = CloneObj(snapshot["files"] as JsonObject);
        record.Source = CloneObj(snapshot["source"] as JsonObject);
        record.Staged = null;
        record.Journal = null;
    }

    // ---- Reading -------------------------------------------------------------

    static bool TryReadCaller(JsonElement request, out LifecycleCallerSpec caller, out ExtensionLifecycleCrashConsistencyResult error)
    {
        // Out values are defaulted, so every failure path returns with the error set and the
        // caller unusable.
        caller = default!;
        error = default;
        // An absent or null caller gets invalid_account_id rather than not_object, since the
        // account is the missing piece.
        if (!request.TryGetProperty("caller", out var value) || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            error = Blocked("invalid_account_id", "/caller", "Caller accountId is required.");
            return false;
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/caller", "Caller must be an object.");
            return false;
        }
        if (Unknown(value, CallerKeys, out string extra))
        {
            error = Blocked("unknown_field", "/caller/" + extra, $"Unknown field {extra}.");
            return false;
        }
        string? accountId = Str(value, "accountId");
        if (accountId is null || !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked("invalid_account_id", "/caller/accountId", "Caller accountId is invalid.");
            return false;
        }

        // Actor and reason stay optional here; TryReadActor and TryReadReason fall back to them
        // when the request omits its own.
        caller = new LifecycleCallerSpec(accountId, Str(value, "actor"), Str(value, "reason"));
        return true;
    }

    /// <summary>
    /// Only packageId is required. Digest, version and accountId are validated when present and
    /// otherwise left null for the commands to decide.
    /// </summary>
    static bool TryReadPackage(JsonElement request, out LifecyclePackageSpec pkg, out ExtensionLifecycleCrashConsistencyResult error)
    {
        pkg = default!;
        error = default;
        if (!request.TryGetProperty("package", out var value) || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            error = Blocked("missing_package", "/package", "Package is required.");
            return false;
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/package", "Package must be an object.");
            return false;
        }
        if (Unknown(value, PackageKeys, out string extra))
        {
            error = Blocked("unknown_field", "/package/" + extra, $"Unknown field {extra}.");
            return false;
        }
        string? packageId = Str(value, "packageId");
        if (packageId is null || !PackageIdPattern.IsMatch(packageId))
        {
            error = Blocked("invalid_package_id", "/package/packageId", "packageId is invalid.");
            return false;
        }
        string? digest = Str(value, "digest");
        if (digest is not null && !DigestPattern.IsMatch(digest))
        {
            error = Blocked("invalid_digest", "/package/digest", "Digest must be sha256:<64 hex>.");
            return false;
        }
        string? version = Str(value, "version");
        if (version is not null && !VersionPattern.IsMatch(version))
        {
            error = Blocked("invalid_version", "/package/version", "Version must be semver.");
            return false;
        }
        string? accountId = Str(value, "accountId");
        if (accountId is not null && !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked("invalid_account_id", "/package/accountId", "Package accountId is invalid.");
            return false;
        }

        pkg = new LifecyclePackageSpec(packageId, version, digest, accountId);
        return true;
    }

    /// <summary>
    /// Without a content object, the package must give digest and version, and a default bundle is
    /// built: one manifest.json entry, empty permissions and contributions, active data, generation
    /// 1 and a marketplace source. With one, each named section is validated and bound to the same
    /// digest.
    /// </summary>
    static bool TryReadContent(JsonElement request, LifecyclePackageSpec pkg, out LifecycleContentSpec? content, out ExtensionLifecycleCrashConsistencyResult error)
    {
        content = null;
        error = default;
        if (!request.TryGetProperty("content", out var value) || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            if (pkg.Digest is null)
            {
                error = Blocked("missing_digest", "/package/digest", "Package digest is required.");
                return false;
            }

            if (pkg.Version is null)
            {
                error = Blocked("missing_version", "/package/version", "Package version is required.");
                return false;
            }

            content = new LifecycleContentSpec
            {
                Digest = pkg.Digest,
                Version = pkg.Version,
                Files = new List<string> { "manifest.json" },
                Permissions = new JsonArray(),
                Contributions = new JsonArray(),
                Disposition = "active",
                Generation = 1,
                SourceMode = "marketplace"
            };
            return true;
        }

        if (value.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/content", "Content must be an object.");
            return false;
        }
        if (Unknown(value, ContentKeys, out string extra))
        {
            error = Blocked("unknown_field", "/content/" + extra, $"Unknown field {extra}.");
            return false;
        }

        // The content digest falls back to the package digest; when both are present they must
        // agree.
        string? digest = Str(value, "digest") ?? pkg.Digest;
        if (digest is null || !DigestPattern.IsMatch(digest))
        {
            error = Blocked("invalid_digest", "/content/digest", "Content digest must be sha256:<64 hex>.");
            return false;
        }
        if (pkg.Digest is not null && pkg.Digest != digest)
        {
            error = Blocked("digest_mismatch", "/content/digest",
                "Content digest must match the package digest.");
            return false;
        }

        string? version = Str(value, "version") ?? pkg.Version;
        if (version is null || !VersionPattern.IsMatch(version))
        {
            error = Blocked("invalid_version", "/content/version", "Content version must be semver.");
            return false;
        }

        // The default single-entry list is replaced by an explicit array, which may also be empty.
        var files = new List<string> { "manifest.json" };
        if (value.TryGetProperty("files", out var filesElement) &&
            filesElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            if (filesElement.ValueKind != JsonValueKind.Array)
            {
                error = Blocked("unknown_field", "/content/files", "Content files must be safe relative paths.");
                return false;
            }
            files = new List<string>();
            foreach (JsonElement item in filesElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String || !FileEntryPattern.IsMatch(item.GetString()!))
                {
                    error = Blocked("unknown_field", "/content/files", "Content files must be safe relative paths.");
                    return false;
                }
                files.Add(item.GetString()!);
            }
        }

        // Each section goes through TryNamed, which rejects non-objects and unknown keys before
        // any of its values are read.
        if (!TryNamed(value, "grants", GrantsKeys, out var grantsObj, out error))
        {
            return false;
        }
        // When grants is present, permissions must be an array; a grants object without
        // permissions is refused because the missing value is not an array.
        var permissions = grantsObj?["permissions"] as JsonArray ?? new JsonArray();
        if (grantsObj is not null && grantsObj["permissions"] is not JsonArray)
        {
            error = Blocked("unknown_field", "/content/grants/permissions", "Grants permissions must be an array.");
            return false;
        }
        // Section digests are optional; when present, each must equal the content digest, which
        // keeps every layer bound to one digest.
        string? grantsDigest = Str(grantsObj, "digest");
        if (grantsDigest is not null && grantsDigest != digest)
        {
            error = Blocked("digest_mismatch", "/content/grants/digest", "Grants must be bound to the package digest.");
            return false;
        }

        if (!TryNamed(value, "bindings", BindingsKeys, out var bindingsObj, out error))
        {
            return false;
        }
        var contributions = bindingsObj?["contributions"] as JsonArray ?? new JsonArray();
        if (bindingsObj is not null && bindingsObj["contributions"] is not JsonArray)
        {
            error = Blocked("unknown_field", "/content/bindings/contributions", "Bindings contributions must be an array.");
            return false;
        }
        string? bindingsDigest = Str(bindingsObj, "digest");
        if (bindingsDigest is not null && bindingsDigest != digest)
        {
            error = Blocked("digest_mismatch", "/content/bindings/digest", "Bindings must be bound to the package digest.");
            return false;
        }

        if (!TryNamed(value, "data", DataKeys, out var dataObj, out error))
        {
            return false;
        }
        string disposition = Str(dataObj, "disposition") ?? "active";
        if (!Dispositions.Contains(disposition))
        {
            error = Blocked("unknown_field", "/content/data/disposition", "Unknown durable-data disposition.");
            return false;
        }
        string? dataDigest = Str(dataObj, "digest");
        if (dataDigest is not null && dataDigest != digest)
        {
            error = Blocked("digest_mismatch", "/content/data/digest", "Durable data must be bound to the package digest.");
            return false;
        }

        if (!TryNamed(value, "handles", HandlesKeys, out var handlesObj, out error))
        {
            return false;
        }
        // Generation defaults to 1. A value that reads as an int must be at least 1, so 0 is
        // refused.
        int generation = 1;
        if (handlesObj is not null && handlesObj["generation"] is JsonValue genValue &&
            !(genValue.TryGetValue<int>(out generation) && generation >= 1))
        {
            error = Blocked("unknown_field", "/content/handles/generation", "Handle generation must be a positive integer.");
            return false;
        }
        string? handlesDigest = Str(handlesObj, "digest");
        if (handlesDigest is not null && handlesDigest != digest)
        {
            error = Blocked("digest_mismatch", "/content/handles/digest", "Handles must be bound to the package digest.");
            return false;
        }

        if (!TryNamed(value, "source", SourceKeys, out var sourceObj, out error))
        {
            return false;
        }
        string sourceMode = Str(sourceObj, "mode") ?? "marketplace";
        if (!SourceModes.Contains(sourceMode))
        {
            error = Blocked("unknown_field", "/content/source/mode", "Unknown install-source mode.");
            return false;
        }
        string? sourceDigest = Str(sourceObj, "digest");
        if (sourceDigest is not null && sourceDigest != digest)
        {
            error = Blocked("digest_mismatch", "/content/source/digest", "Install source must be bound to the package digest.");
            return false;
        }

        // Permissions and contributions are deep-cloned, so the content owns arrays that are
        // separate from the parsed section objects.
        content = new LifecycleContentSpec
        {
            Digest = digest,
            Version = version,
            Files = files,
            Permissions = (JsonArray)permissions.DeepClone(),
            Contributions = (JsonArray)contributions.DeepClone(),
            Disposition = disposition,
            NamespaceHandle = Str(dataObj, "namespaceHandle"),
            Generation = generation,
            SourceMode = sourceMode
        };
        return true;
    }

    /// <summary>
    /// Absent or null sections return true with a null value, so callers treat a missing section as
    /// defaults. Present sections are reparsed into a mutable JsonObject.
    /// </summary>
    static bool TryNamed(JsonElement raw, string name, HashSet<string> allowed, out JsonObject? value, out ExtensionLifecycleCrashConsistencyResult error)
    {
        value = null;
        error = default;
        if (!raw.TryGetProperty(name, out var item) || item.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return true;
        }

        if (item.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/content/" + name, name + " must be an object.");
            return false;
        }
        if (Unknown(item, allowed, out string extra))
        {
            error = Blocked("unknown_field", "/content/" + name + "/" + extra, $"Unknown field {extra}.");
            return false;
        }

        value = JsonNode.Parse(item.GetRawText())!.AsObject();
        return true;
    }

    /// <summary>
    /// Checks formats only; EvaluateAgainst then compares the account and package with the caller
    /// and the command package.
    /// </summary>
    static bool TryReadTarget(JsonElement value, out (string? AccountId, string? PackageId, string? Digest) target, out ExtensionLifecycleCrashConsistencyResult error)
    {
        target = default;
        error = default;
        if (Unknown(value, TargetKeys, out string extra))
        {
            error = Blocked("unknown_field", "/target/" + extra, $"Unknown field {extra}.");
            return false;
        }
        string? accountId = Str(value, "accountId");
        if (accountId is not null && !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked("invalid_account_id", "/target/accountId", "Target accountId is invalid.");
            return false;
        }
        string? packageId = Str(value, "packageId");
        if (packageId is not null && !PackageIdPattern.IsMatch(packageId))
        {
            error = Blocked("invalid_package_id", "/target/packageId", "Target packageId is invalid.");
            return false;
        }
        string? digest = Str(value, "digest");
        if (digest is not null && !DigestPattern.IsMatch(digest))
        {
            error = Blocked("invalid_digest", "/target/digest", "Target digest must be sha256:<64 hex>.");
            return false;
        }

        target = (accountId, packageId, digest);
        return true;
    }

    /// <summary>
    /// A top-level actor overrides the caller's. An empty result is missing_actor, and one that
    /// does not match the pattern is invalid_actor.
    /// </summary>
    static bool TryReadActor(JsonElement request, LifecycleCallerSpec caller, out string actor, out ExtensionLifecycleCrashConsistencyResult error)
    {
        actor = Str(request, "actor") ?? caller.Actor ?? "";
        error = default;
        if (string.IsNullOrEmpty(actor))
        {
            error = Blocked("missing_actor", "/actor", "Mutating lifecycle commands require an actor.");
            return false;
        }

        if (!ActorIdPattern.IsMatch(actor))
        {
            error = Blocked("invalid_actor", "/actor", "Actor is invalid.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same precedence as the actor. The effective reason is checked for markup before it is
    /// written into journals and audit entries.
    /// </summary>
    static bool TryReadReason(JsonElement request, LifecycleCallerSpec caller, out string reason, out ExtensionLifecycleCrashConsistencyResult error)
    {
        reason = Str(request, "reason") ?? caller.Reason ?? "";
        error = default;
        if (string.IsNullOrEmpty(reason))
        {
            error = Blocked("missing_reason", "/reason", "Mutating lifecycle commands require a reason.");
            return false;
        }

        if (UnsafeText.IsMatch(reason))
        {
            error = Blocked("unsafe_text", "/reason", "Reason cannot contain HTML or script.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only crashed and seq are read into the fresh state: a crashed value other than JSON true
    /// reads as false, and a missing or non-integer seq reads as 0.
    /// </summary>
    static bool TryReadStore(JsonElement raw, out LifecycleCrashStoreState? store, out ExtensionLifecycleCrashConsistencyResult error)
    {
        store = new LifecycleCrashStoreState();
        error = default;
        if (Unknown(raw, StoreKeys, out string extra))
        {
            error = Blocked("unknown_field", "/store/" + extra, $"Unknown field {extra}.");
            return false;
        }

        store.Crashed = Bool(raw, "crashed") == true;
        store.Seq = Int(raw, "seq") ?? 0;
        return true;
    }

    // ---- Audit ---------------------------------------------------------------

    static JsonObject Audit(string actor, string reason, string command, string accountId, string packageId, string? digest) => new()
    {
        ["actor"] = actor,
        ["reason"] = reason,
        ["command"] = command,
        ["accountId"] = accountId,
        ["packageId"] = packageId,
        ["digest"] = digest
    };

    /// <summary>
    /// Only calls that pass an audit entry advance seq and append to the log; successful crash,
    /// recover, reconcile and inspect do not. The audit id hashes seq with the digests, so each
    /// entry's id is built from a different seq.
    /// </summary>
    static ExtensionLifecycleCrashConsistencyResult Succeeded(
        string status, LifecycleCrashStoreState state, ViewExtra extra, int now, JsonObject? audit = null)
    {
        if (audit is not null)
        {
            state.Seq += 1;
            audit["auditId"] = ScopeId("exlcca_", state.Seq.ToString(), extra.AuthorityDigest ?? Str(audit, "command") ?? "", Str(audit, "packageId") ?? "", Str(audit, "digest") ?? "");
            audit["at"] = now;
            audit["outcome"] = status;
            state.Audit.Add(audit);
            // With 64 entries already kept, a 65th append leaves the newest 64 and drops the
            // oldest.
            if (state.Audit.Count > AuditLimit)
            {
                state.Audit = state.Audit.TakeLast(AuditLimit).ToList();
            }
        }

        // Without a guest view, a minimal one carries only storage and consistency, so digest
        // fields that fall back to it read as null.
        var guest = extra.Guest ?? new JsonObject { ["storage"] = Storage, ["consistent"] = extra.Consistent };
        return new ExtensionLifecycleCrashConsistencyResult(
            true,
            status,
            extra.Code,
            null,
            null,
            null,
            El(guest),
            extra.AuthorityDigest ?? Str(guest, "authorityDigest"),
            extra.PreviousDigest,
            extra.CatalogDigest ?? Str(guest, "catalogDigest"),
            extra.FilesDigest ?? Str(guest, "filesDigest"),
            extra.GrantsDigest ?? Str(guest, "grantsDigest"),
            extra.BindingsDigest ?? Str(guest, "bindingsDigest"),
            extra.DataDigest ?? Str(guest, "dataDigest"),
            extra.HandlesDigest ?? Str(guest, "handlesDigest"),
            extra.Consistent,
            extra.Mixed,
            extra.Idempotent,
            extra.Recovered,
            extra.Crashed,
            extra.JournalPhase ?? Str(guest, "journalPhase"),
            extra.Swapped,
            extra.FileCount ?? state.Files.Count,
            extra.PackageCount ?? state.Packages.Count,
            El(Arr(state.Audit)),
            El(PublicStore(state)));
    }

    /// <summary>
    /// The projection reports owner counts rather than owner keys, and shows only phase and swapped
    /// from each journal, not its snapshot or the staged bundle.
    /// </summary>
    static JsonObject PublicStore(LifecycleCrashStoreState state)
    {
        var packages = new JsonArray();
        foreach (var record in state.Packages)
        {
            packages.Add(new JsonObject
            {
                ["accountId"] = record.AccountId,
                ["packageId"] = record.PackageId,
                ["revision"] = record.Revision,
                ["authorityDigest"] = DigestOf(record.Authority),
                ["version"] = Str(record.Authority, "version"),
                ["catalogDigest"] = DigestOf(record.Catalog),
                ["filesDigest"] = DigestOf(record.Files),
                ["grantsDigest"] = DigestOf(record.Grants),
                ["bindingsDigest"] = DigestOf(record.Bindings),
                ["dataDigest"] = DigestOf(record.Data),
                ["handlesDigest"] = DigestOf(record.Handles),
                ["sourceMode"] = Str(record.Source, "mode") ?? Str(record.Authority, "sourceMode"),
                ["locked"] = record.Lock is not null,
                ["journalPhase"] = Str(record.Journal, "phase"),
                ["swapped"] = record.Journal?["swapped"]?.DeepClone(),
                ["consistent"] = ConsistentPackage(record)
            });
        }

        var files = new JsonArray();
        foreach (var blob in state.Files)
        {
            files.Add(new JsonObject
            {
                ["digest"] = blob.Digest,
                ["entries"] = Arr(blob.Entries),
                ["committed"] = blob.Committed,
                ["ownerCount"] = blob.Owners.Count
            });
        }

        return new JsonObject
        {
            ["storage"] = Storage,
            ["crashed"] = state.Crashed,
            ["seq"] = state.Seq,
            ["packages"] = packages,
            ["files"] = files,
            ["audit"] = Arr(state.Audit)
        };
    }

    // ---- Errors --------------------------------------------------------------

    static ExtensionLifecycleCrashConsistencyResult Blocked(string code, string pointer, string message)
    {
        // Every blocked result has the same shape: no guest view, null digests and false flags,
        // except Crashed, which is set for crash_injected and crash_pending so callers can tell
        // that recovery is pending.
        var view = new JsonObject { ["code"] = code, ["pointer"] = pointer, ["message"] = message };
        return new ExtensionLifecycleCrashConsistencyResult(
            false,
            "blocked",
            code,
            pointer,
            message,
            El(view),
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            false,
            false,
            false,
            false,
            code is "crash_injected" or "crash_pending",
            null,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Returns the first fetch key, or execute key below the top level, in depth-first order, with
    /// its JSON pointer such as "/content/grants/permissions/0/url".
    /// </summary>
    static ExtensionLifecycleCrashConsistencyResult? FindForbidden(JsonElement value, string pointer)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (JsonProperty property in value.EnumerateObject())
                {
                    string path = pointer + "/" + property.Name;
                    if (FetchKeys.Contains(property.Name))
                    {
                        return Blocked("fetch_forbidden", path, "Lifecycle commands cannot fetch package content.");
                    }
                    // Top-level execute names are left to the allow-list loop in EvaluateAgainst.
                    if (ExecuteKeys.Contains(property.Name) && pointer != "")
                    {
                        return Blocked("execute_forbidden", path, "Lifecycle commands cannot execute package code.");
                    }

                    var nested = FindForbidden(property.Value, path);
                    if (nested is not null)
                    {
                        return nested;
                    }
                }

                break;
            case JsonValueKind.Array:
                int index = 0;
                foreach (JsonElement item in value.EnumerateArray())
                {
                    var nested = FindForbidden(item, pointer + "/" + index);
                    if (nested is not null)
                    {
                        return nested;
                    }
                    index += 1;
                }

                break;
        }

        return null;
    }

    /// <summary>
    /// Checks each property name against SecretKeys before descending into its value, and each
    /// string against the marker and SecretShape; the first hit wins.
    /// </summary>
    static ExtensionLifecycleCrashConsistencyResult? FindSecretMaterial(JsonElement value, string pointer)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                string text = value.GetString() ?? "";
                if (text.Contains(SecretCanary, StringComparison.Ordinal) || SecretShape.IsMatch(text))
                {
                    // A bare string at the root reports the pointer as "/".
                    return Blocked("secret_in_metadata", string.IsNullOrEmpty(pointer) ? "/" : pointer,
                        "Secret material cannot appear in lifecycle metadata.");
                }

                break;
            case JsonValueKind.Object:
                foreach (JsonProperty property in value.EnumerateObject())
                {
                    if (SecretKeys.Contains(property.Name))
                    {
                        return Blocked("secret_in_metadata", pointer + "/" + property.Name,
                            "Secret material cannot appear in lifecycle metadata.");
                    }
                    var nested = FindSecretMaterial(property.Value, pointer + "/" + property.Name);
                    if (nested is not null)
                    {
                        return nested;
                    }
                }

                break;
            case JsonValueKind.Array:
                int index = 0;
                foreach (JsonElement item in value.EnumerateArray())
                {
                    var nested = FindSecretMaterial(item, pointer + "/" + index);
                    if (nested is not null)
                    {
                        return nested;
                    }
                    index += 1;
                }

                break;
        }

        return null;
    }

    /// <summary>
    /// Every property named store is skipped at any depth, so its subtree is never scanned for
    /// markup.
    /// </summary>
    static ExtensionLifecycleCrashConsistencyResult? FindUnsafeText(JsonElement value, string pointer)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                if (UnsafeText.IsMatch(value.GetString() ?? ""))
                {
                    return Blocked("unsafe_text", string.IsNullOrEmpty(pointer) ? "/" : pointer,
                        "Lifecycle metadata cannot contain HTML or script.");
                }

                break;
            case JsonValueKind.Object:
                foreach (JsonProperty property in value.EnumerateObject())
                {
                    if (property.Name == "store")
                    {
                        continue;
                    }

                    var nested = FindUnsafeText(property.Value, pointer + "/" + property.Name);
                    if (nested is not null)
                    {
                        return nested;
                    }
                }

                break;
            case JsonValueKind.Array:
                int index = 0;
                foreach (JsonElement item in value.EnumerateArray())
                {
                    var nested = FindUnsafeText(item, pointer + "/" + index);
                    if (nested is not null)
                    {
                        return nested;
                    }

                    index += 1;
                }

                break;
        }

        return null;
    }

    /// <summary>
    /// A record without a journal is left unchanged.
    /// </summary>
    static void SetPhase(LifecyclePackageRecord record, string phase)
    {
        if (record.Journal is not null)
        {
            record.Journal["phase"] = phase;
        }
    }

    /// <summary>
    /// Authority, every layer object and the staged bundle all keep their digest under "digest", so
    /// one helper reads them all and yields null for a null object.
    /// </summary>
    static string? DigestOf(JsonObject? obj) => Str(obj, "digest");

    /// <summary>
    /// Non-string values read as null, which callers treat as absent.
    /// </summary>
    static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;

    static string? Str(JsonObject? obj, string name) =>
        obj is not null && obj.TryGetPropertyValue(name, out var item) && item is JsonValue value &&
        value.TryGetValue<string>(out string? result) ? result : null;

    /// <summary>
    /// Three states: true, false, or null for a missing or non-boolean value.
    /// </summary>
    static bool? Bool(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var item)
            ? item.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
            : null;

    /// <summary>
    /// Null for a missing, non-numeric, fractional or out-of-range value.
    /// </summary>
    static int? Int(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out int result)
            ? result
            : null;

    /// <summary>
    /// Reports the first key outside the allow list, in document order.
    /// </summary>
    static bool Unknown(JsonElement obj, HashSet<string> allowed, out string extra)
    {
        foreach (JsonProperty property in obj.EnumerateObject())
        {
            if (!allowed.Contains(property.Name))
            {
                extra = property.Name;
                return true;
            }
        }

        extra = "";
        return false;
    }

    /// <summary>
    /// A serialize and parse round trip gives a fully independent copy, which snapshots and swaps
    /// rely on so later edits do not leak between layers.
    /// </summary>
    static JsonObject? CloneObj(JsonObject? item) =>
        item is null ? null : JsonNode.Parse(item.ToJsonString())!.AsObject();

    static JsonArray Arr(IEnumerable<string> items)
    {
        var arr = new JsonArray();
        foreach (var item in items)
        {
            arr.Add(item);
        }
        return arr;
    }

    /// <summary>
    /// Each audit object is reserialized because a JsonNode can belong to only one parent, and
    /// adding a live entry that already has one would throw.
    /// </summary>
    static JsonArray Arr(IEnumerable<JsonObject> items)
    {
        var arr = new JsonArray();
        foreach (var item in items)
        {
            arr.Add(JsonNode.Parse(item.ToJsonString()));
        }
        return arr;
    }

    /// <summary>
    /// Missing or non-array input yields an empty list; non-string items are skipped.
    /// </summary>
    static List<string> Strings(JsonNode? node)
    {
        var result = new List<string>();
        if (node is not JsonArray arr)
        {
            return result;
        }

        foreach (var item in arr)
        {
            if (item is JsonValue value && value.TryGetValue<string>(out string? text))
            {
                result.Add(text);
            }
        }

        return result;
    }

    /// <summary>
    /// Clone is needed because the document is disposed on return, which would otherwise leave its
    /// root element unusable.
    /// </summary>
    static JsonElement El(JsonNode node)
    {
        using var doc = JsonDocument.Parse(node.ToJsonString());
        return doc.RootElement.Clone();
    }

    // ---- Result and view shapes ----------------------------------------------

    sealed class ViewExtra
    {
        public string? Code { get; set; }
        /// <summary>
        /// Defaults to true, so views that do not compute consistency report consistent.
        /// </summary>
        public bool Consistent { get; set; } = true;
        public string? AuthorityDigest { get; set; }
        public string? PreviousDigest { get; set; }
        public string? CatalogDigest { get; set; }
        public string? FilesDigest { get; set; }
        public string? GrantsDigest { get; set; }
        public string? BindingsDigest { get; set; }
        public string? DataDigest { get; set; }
        public string? HandlesDigest { get; set; }
        public bool Mixed { get; set; }
        public bool Idempotent { get; set; }
        public bool Recovered { get; set; }
        public bool Crashed { get; set; }
        public string? JournalPhase { get; set; }
        public bool? Swapped { get; set; }
        /// <summary>
        /// When unset, Succeeded fills these from the live store counts.
        /// </summary>
        public int? FileCount { get; set; }
        public int? PackageCount { get; set; }
        public JsonObject? Guest { get; set; }
    }
}
