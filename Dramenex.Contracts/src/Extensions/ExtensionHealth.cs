/*
 * Validates and applies JSON health commands for extension subjects held in an
 * ExtensionHealthStore, and returns either a guest view of one subject or a blocked result with a
 * code, JSON pointer and message. Apply checks the request shape and scans it for secrets, then
 * handles crash and recover. Otherwise it reads and authorizes the principal, catalog and actor
 * before dispatching to exactly one command handler. Subjects are found through a key built from
 * five ids and are exposed through a hashed handle. Successful handler paths other than inspect
 * and reopening append an audit entry and then snapshot the whole store. A crash flag, set by
 * crash or by an injected crash, blocks every command except recover, which rebuilds the store
 * from the last snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

public static partial class ExtensionHealth
{
    /// <summary>
    /// Any string that contains this exact value is treated as a secret by SecretInString, whether
    /// or not it also matches SecretShape.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex2016canaryNEVER";
    /// <summary>
    /// Prefix of every handle produced by SubjectHandle; 32 lowercase hex characters follow it.
    /// </summary>
    public const string HandlePrefix = "exthealth_";
    /// <summary>
    /// Reported as the storage field of guest views and of crash and recover results.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// Used when open omits crashLoopThreshold or gives a non-integer. With the default window, a
    /// third sidecar death within 60,000 of the earlier ones counts as a crash loop.
    /// </summary>
    public const int DefaultCrashLoopThreshold = 3;
    public const int DefaultCrashLoopWindowMs = 60_000;
    /// <summary>
    /// Caps each subject's audit list at its newest 32 entries, and also sets how many hex
    /// characters of the SHA-256 digest go into a subject handle.
    /// </summary>
    public const int AuditLimit = 32;

    /// <summary>
    /// Fixed order of the health layers. Retry-all, ClearQuarantine, Aggregate, EmptyLayers and
    /// GuestView all walk this array, so subjects get these eight layer entries and views list them
    /// in this order.
    /// </summary>
    public static readonly string[] Layers =
    [
        "install",
        "binding",
        "sidecar",
        "contribution",
        "eventConsumer",
        "service",
        "permission",
        "dataMigration"
    ];

    /// <summary>
    /// Failure kinds that make a layer sticky and quarantine the subject: every known failure kind
    /// except transient. A sticky layer ignores ok reports until clear-quarantine resets it.
    /// </summary>
    private static readonly string[] StickyFailures =
        ["poison", "trap", "crash-loop", "tamper", "schema", "cursor"];
    /// <summary>
    /// Every accepted command name; crash and recover are handled before any principal, catalog or
    /// actor is read.
    /// </summary>
    private static readonly HashSet<string> Commands = new(StringComparer.Ordinal)
    {
        "open", "inspect", "report", "retry", "restart", "disable", "recover-cursor",
        "clear-quarantine", "rollback", "crash", "recover"
    };
    /// <summary>
    /// Recovery commands that need an operator actor and a non-blank reason.
    /// </summary>
    private static readonly HashSet<string> Mutating = new(StringComparer.Ordinal)
    {
        "retry", "restart", "disable", "recover-cursor", "clear-quarantine", "rollback"
    };
    /// <summary>
    /// Commands whose actor is read and authorized; of the accepted commands only crash and recover
    /// are left out.
    /// </summary>
    private static readonly HashSet<string> ActorRequired = new(StringComparer.Ordinal)
    {
        "open", "inspect", "report", "retry", "restart", "disable", "recover-cursor",
        "clear-quarantine", "rollback"
    };
    /// <summary>
    /// Actor kinds accepted by TryReadActor; guest passes parsing, but TryAuthorizeActor then
    /// rejects it for every command.
    /// </summary>
    private static readonly HashSet<string> ActorKinds = new(StringComparer.Ordinal)
    {
        "operator", "host", "extension", "guest"
    };
    /// <summary>
    /// Allowed report status values; ok clears a layer's failure, the other two record one.
    /// </summary>
    private static readonly HashSet<string> ReportStatuses = new(StringComparer.Ordinal)
        { "ok", "degraded", "failed" };
    /// <summary>
    /// Allowed report failureKind values; a non-ok report with no kind is stored as transient.
    /// </summary>
    private static readonly HashSet<string> FailureKinds = new(StringComparer.Ordinal)
    {
        "poison", "trap", "crash-loop", "tamper", "schema", "cursor", "transient"
    };
    /// <summary>
    /// Optional report event: death is routed to RecordDeath, and heartbeat lets a missing status
    /// default to ok.
    /// </summary>
    private static readonly HashSet<string> ReportEvents = new(StringComparer.Ordinal)
        { "death", "heartbeat" };
    /// <summary>
    /// Catalog entry statuses; a missing status counts as available, and revoked or yanked digests
    /// only allow inspect and disable.
    /// </summary>
    private static readonly HashSet<string> PackageStatuses = new(StringComparer.Ordinal)
        { "available", "revoked", "yanked" };
    /// <summary>
    /// Top-level request fields; Apply rejects the first field outside this set before it reads any
    /// value.
    /// </summary>
    private static readonly HashSet<string> RequestKeys = new(StringComparer.Ordinal)
    {
        "command", "principal", "catalog", "actor", "reason", "layer", "status",
        "failureKind", "detail", "cursor", "event", "now", "expectedRevision",
        "subjectHandle", "healthKey", "crashLoopThreshold", "crashLoopWindowMs",
        "targetDigest", "injectCrash", "kind", "expected"
    };
    /// <summary>
    /// Fields allowed inside the principal object; all six are required by TryReadPrincipal.
    /// </summary>
    private static readonly HashSet<string> PrincipalKeys = new(StringComparer.Ordinal)
    {
        "accountId", "applicationId", "packageId", "contributionId", "instanceId", "digest"
    };
    /// <summary>
    /// Fields allowed inside the actor object; only actorId and kind are required.
    /// </summary>
    private static readonly HashSet<string> ActorKeys = new(StringComparer.Ordinal)
    {
        "actorId", "kind", "accountId", "applicationId", "packageId"
    };
    /// <summary>
    /// Fields allowed in each catalog entry.
    /// </summary>
    private static readonly HashSet<string> CatalogKeys = new(StringComparer.Ordinal)
        { "packageId", "digest", "status", "version" };
    /// <summary>
    /// Fields allowed when detail is an object.
    /// </summary>
    private static readonly HashSet<string> DetailKeys = new(StringComparer.Ordinal)
        { "code", "message" };
    /// <summary>
    /// Case-insensitive words treated as secrets, both as property names anywhere in a scanned
    /// payload and as whole string values, so a string equal to Token is flagged.
    /// </summary>
    private static readonly HashSet<string> SecretKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "authorization", "bearer", "token", "accesstoken", "refreshtoken", "password",
        "secret", "apikey", "cookie", "privatekey", "credential"
    };

    /// <summary>
    /// Lowercase id of 2 to 128 characters: a letter or digit first, then letters, digits, dots or
    /// hyphens. LocalIdPattern below uses the same pattern.
    /// </summary>
    private static readonly Regex PackageIdPattern = new(
        "^[a-z0-9][a-z0-9.-]{1,127}$",
        RegexOptions.Compiled);
    /// <summary>
    /// Application ids are app. followed by a 2 to 128 character body in the package id form.
    /// </summary>
    private static readonly Regex AppIdPattern = new(
        "^app\\.[a-z0-9][a-z0-9.-]{1,127}$",
        RegexOptions.Compiled);
    /// <summary>
    /// Same shape as the package id pattern but also allows underscores; instance ids are checked
    /// against this pattern too.
    /// </summary>
    private static readonly Regex AccountIdPattern = new(
        "^[a-z0-9][a-z0-9._-]{1,127}$",
        RegexOptions.Compiled);
    private static readonly Regex LocalIdPattern = new(
        "^[a-z0-9][a-z0-9.-]{1,127}$",
        RegexOptions.Compiled);
    /// <summary>
    /// Actor ids additionally allow underscores and colons after the first character.
    /// </summary>
    private static readonly Regex ActorIdPattern = new(
        "^[a-z0-9][a-z0-9._:-]{1,127}$",
        RegexOptions.Compiled);
    /// <summary>
    /// Only lowercase hex is accepted, so digests can be compared as exact ordinal strings in the
    /// catalog lookup.
    /// </summary>
    private static readonly Regex DigestPattern = new(
        "^sha256:[0-9a-f]{64}$",
        RegexOptions.Compiled);
    /// <summary>
    /// Cursors are 1 to 128 characters: a letter or digit first, then letters, digits, dots,
    /// underscores, colons, slashes or hyphens.
    /// </summary>
    private static readonly Regex CursorPattern = new(
        "^[A-Za-z0-9][A-Za-z0-9._:/-]{0,127}$",
        RegexOptions.Compiled);
    /// <summary>
    /// Case-insensitive patterns for token-like strings and private key headers. A match anywhere
    /// inside a string flags the whole value.
    /// </summary>
    private static readonly Regex SecretShape = new(
        "sk_live_[A-Za-z0-9]+|ghp_[A-Za-z0-9]+|github_pat_[A-Za-z0-9_]+|gho_[A-Za-z0-9]+|xox[baprs]-|-----BEGIN [A-Z ]+PRIVATE KEY-----|bearer\\s+[A-Za-z0-9._\\-]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Runs a command against a newly constructed store that the caller never sees, so any state
    /// the command creates is discarded when this call returns.
    /// </summary>
    public static ExtensionHealthResult Apply(JsonElement document)
    {
        return Apply(new ExtensionHealthStore(), document);
    }

    /// <summary>
    /// Validates in a fixed order and returns the first failure: shape and unknown fields, secret
    /// scan, command name, crash handling, principal, handle isolation, catalog, catalog
    /// authorization, actor, reason, then now. Handlers run only after every check passes, so a
    /// refusal from these steps leaves the store untouched.
    /// </summary>
    public static ExtensionHealthResult Apply(ExtensionHealthStore store, JsonElement document)
    {
        if (document.ValueKind != JsonValueKind.Object)
            return Blocked("not_object", "/", "Health command must be an object.");
        // Unknown top-level fields are refused before the secret scan, so the scan only sees known
        // keys at the root.
        var unknown = UnknownField(document, RequestKeys);
        if (unknown is not null)
            return Blocked("unknown_field", "/" + unknown, $"Unknown field {unknown}.");
        // The whole request is scanned, including the nested principal, actor, catalog and detail
        // values. The returned pointer starts with /value, for example /value/detail/message.
        if (SecretIn(document, "/value") is { } secret)
            return Blocked("secret_in_health", secret.Pointer, "Health payloads cannot contain secrets.");
        var command = Str(document, "command");
        if (command is null || !Commands.Contains(command))
            return Blocked("unknown_command", "/command", $"Unknown health command {command}.".Trim());
        // crash is accepted even when the store is already crashed, and it only sets the flag. The
        // checkpoint is left as it was, so recover returns to the last snapshot.
        if (command == "crash")
        {
            store.Crashed = true;
            return Ok("crashed", Obj(("storage", Storage), ("crashed", true)));
        }
        // This is checked after the crash branch, so a repeated crash is still accepted while
        // every other command except recover is refused.
        if (store.Crashed && command != "recover")
            return Blocked("crash_pending", "/", "Store crashed; recover before further commands.");
        // recover runs whether or not the store crashed, and it replaces the live subjects with
        // the last snapshot.
        if (command == "recover")
            return Restore(store);

        // The principal is read only after crash handling, so crash and recover work without one.
        if (!TryReadPrincipal(document, out var principal, out var principalError))
            return principalError;
        // subjectHandle and healthKey are optional. When given, each must equal the handle hashed
        // from the principal's five ids, so a handle belonging to another account, app, package,
        // contribution or instance is refused.
        var subjectHandle = Str(document, "subjectHandle");
        if (subjectHandle is not null && subjectHandle != SubjectHandle(principal))
        {
            return Blocked(
                "isolation_violation",
                "/subjectHandle",
                "Health is scoped to account, application, package, contribution, and instance.");
        }
        var healthKey = Str(document, "healthKey");
        if (healthKey is not null && healthKey != SubjectHandle(principal))
        {
            return Blocked(
                "isolation_violation",
                "/healthKey",
                "Health keys stay isolated per binding and cannot be reused across accounts, apps, or packages.");
        }
        // The catalog is read from every request. An empty array passes here but then fails the
        // digest lookup in TryAuthorizeCatalog.
        if (!TryReadCatalog(document, out var byDigest, out var catalogError))
            return catalogError;
        if (!TryAuthorizeCatalog(principal, byDigest, command, out var catalogAuthError))
            return catalogAuthError;
        // Actor checks run after the catalog checks, so a revoked digest reports package_revoked
        // before any actor problem.
        if (ActorRequired.Contains(command))
        {
            if (!TryReadActor(document, out var actor, out var actorError))
                return actorError;
            if (!TryAuthorizeActor(command, actor, principal, out var actorAuthError))
                return actorAuthError;
            // A reason is required only for recovery commands; a reason made only of whitespace
            // counts as missing.
            if (Mutating.Contains(command) && string.IsNullOrWhiteSpace(Str(document, "reason")))
                return Blocked("missing_reason", "/reason", "Mutating recovery commands require an actor reason.");
        }
        // now defaults to 0 when it is absent or null. It is the caller's clock, stored in audit
        // entries and compared with CrashLoopWindowMs.
        var now = 0;
        if (document.TryGetProperty("now", out var nowProp)
            && nowProp.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            // Non-numbers, non-integers, values beyond Int32 and negatives are all refused; for
            // example 1.5 and -1 both fail.
            if (nowProp.ValueKind != JsonValueKind.Number || !nowProp.TryGetInt32(out now) || now < 0)
                return Blocked("unknown_field", "/now", "now must be a non-negative integer.");
        }
        // Only open can create a subject; every other command needs a subject already bound to the
        // principal's identity key.
        if (command == "open")
            return Open(store, document, principal, now);
        return WithSubject(store, command, document, principal, now);
    }

    /// <summary>
    /// Derives a stable handle from the five ids. The text
    /// v1|account|app|package|contribution|instance is UTF-8 encoded and hashed with SHA-256, and
    /// the first 32 of its 64 uppercase hex characters are lowercased and prefixed. The digest is
    /// not part of the input, so the same five ids keep one handle across package digests.
    /// </summary>
    public static string SubjectHandle(
        string accountId,
        string applicationId,
        string packageId,
        string contributionId,
        string instanceId)
    {
        var input = $"v1|{accountId}|{applicationId}|{packageId}|{contributionId}|{instanceId}";
        var digest = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input));
        return HandlePrefix + Convert.ToHexString(digest)[..AuditLimit].ToLowerInvariant();
    }

    /// <summary>
    /// Deep-copies the subjects and the identity map into the checkpoint, so later in-place changes
    /// to live subjects cannot alter what recover restores. Each committing handler calls this
    /// after writing its audit entry.
    /// </summary>
    internal static void Snapshot(ExtensionHealthStore store)
    {
        store.Checkpoint = new StoreCheckpoint
        {
            AuditSeq = store.AuditSeq,
            Subjects = store.Subjects
                .Select(pair => (pair.Key, CloneSubject(pair.Value)))
                .ToList(),
            ByIdentity = new Dictionary<string, string>(store.ByIdentity, StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Feeds the principal's five ids to the public SubjectHandle, so Apply's isolation checks and
    /// Open's handle agree.
    /// </summary>
    private static string SubjectHandle(HealthPrincipal principal) =>
        SubjectHandle(
            principal.AccountId,
            principal.ApplicationId,
            principal.PackageId,
            principal.ContributionId,
            principal.InstanceId);

    /// <summary>
    /// Rebuilds the subjects and the identity map from the checkpoint. Subjects are cloned again so
    /// the checkpoint stays intact for a later recover. Without any checkpoint it uses a newly
    /// constructed StoreCheckpoint. The crash flag is cleared last.
    /// </summary>
    private static ExtensionHealthResult Restore(ExtensionHealthStore store)
    {
        var checkpoint = store.Checkpoint ?? new StoreCheckpoint();
        store.Subjects.Clear();
        foreach (var (key, value) in checkpoint.Subjects)
            store.Subjects[key] = CloneSubject(value);
        store.ByIdentity.Clear();
        foreach (var (key, value) in checkpoint.ByIdentity)
            store.ByIdentity[key] = value;
        store.AuditSeq = checkpoint.AuditSeq;
        store.Crashed = false;
        return Ok("recovered", Obj(
            ("storage", Storage),
            ("crashed", false),
            ("recovered", true)));
    }

    /// <summary>
    /// Reopening an existing identity only checks scope and expectedRevision, then returns the
    /// stored subject with reused true. It writes no audit entry, does not snapshot, and ignores
    /// any crash-loop settings in the request.
    /// </summary>
    private static ExtensionHealthResult Open(
        ExtensionHealthStore store,
        JsonElement document,
        HealthPrincipal principal,
        int now)
    {
        var key = IdentityKey(principal);
        if (store.ByIdentity.TryGetValue(key, out var existingHandle))
        {
            var subject = store.Subjects[existingHandle];
            if (!TryBindScope(subject, principal, out var scopeError))
                return scopeError;
            if (RevisionMismatch(document, subject))
                return Concurrent(subject);
            return Success(subject, "opened", Obj(
                ("opened", true),
                ("reused", true)));
        }

        // Policy fields are read only for a new subject. A non-integer value falls back to the
        // default, so the string "5" gives 3, while 0 or a negative number is refused.
        var threshold = IntOr(document, "crashLoopThreshold", DefaultCrashLoopThreshold);
        var windowMs = IntOr(document, "crashLoopWindowMs", DefaultCrashLoopWindowMs);
        if (threshold < 1 || windowMs < 1)
        {
            return Blocked(
                "unknown_field",
                "/crashLoopThreshold",
                "Crash-loop policy must be a positive integer.");
        }
        // The stored handle is computed once here from the principal and is then kept on the
        // subject for later comparisons.
        var handle = SubjectHandle(principal);
        var subjectState = new HealthSubjectState
        {
            AccountId = principal.AccountId,
            ApplicationId = principal.ApplicationId,
            PackageId = principal.PackageId,
            ContributionId = principal.ContributionId,
            InstanceId = principal.InstanceId,
            Handle = handle,
            Digest = principal.Digest,
            CrashLoopThreshold = threshold,
            CrashLoopWindowMs = windowMs,
            UpdatedAt = now,
            Layers = EmptyLayers()
        };
        // Both maps are updated together; ByIdentity is how later commands find the subject from a
        // principal.
        store.Subjects[handle] = subjectState;
        store.ByIdentity[key] = handle;
        // The audit entry and snapshot come after both maps are updated, so the checkpoint
        // includes the new subject.
        Audit(store, subjectState, "open", document, now, true);
        Snapshot(store);
        return Success(subjectState, "opened", Obj(
            ("opened", true),
            ("reused", false)));
    }

    /// <summary>
    /// Resolves the subject for every command except open, then runs the scope, handle and revision
    /// checks before any handler. inspect returns before the crash point, so an injected crash
    /// never stops it.
    /// </summary>
    private static ExtensionHealthResult WithSubject(
        ExtensionHealthStore store,
        string command,
        JsonElement document,
        HealthPrincipal principal,
        int now)
    {
        var key = IdentityKey(principal);
        if (!store.ByIdentity.TryGetValue(key, out var handle))
            return Blocked("missing_subject", "/principal", "Health subject is not open.");
        var subject = store.Subjects[handle];
        if (!TryBindScope(subject, principal, out var scopeError))
            return scopeError;
        // Here the supplied handle is compared with the handle stored on the subject rather than a
        // freshly hashed one.
        var subjectHandleInput = Str(document, "subjectHandle");
        if (subjectHandleInput is not null && subjectHandleInput != subject.Handle)
        {
            return Blocked(
                "isolation_violation",
                "/subjectHandle",
                "Health is scoped to account, application, package, contribution, and instance.");
        }
        // Optimistic concurrency check. When expectedRevision is an Int32 it must equal the
        // current revision, so expecting 4 while the subject is at 5 is blocked; leaving it out
        // skips the check.
        if (RevisionMismatch(document, subject))
            return Concurrent(subject);
        if (command == "inspect")
            return Success(subject, "inspected", Obj(("inspected", true)));
        // This runs after validation and before any handler changes state, so the store keeps its
        // last snapshot and recover then returns to it.
        if (CrashPoint(document))
        {
            store.Crashed = true;
            return Blocked(
                "crash_injected",
                "/",
                "Command stopped before commit to simulate a crash.");
        }
        return command switch
        {
            "report" => Report(store, document, subject, now),
            "retry" => Retry(store, document, subject, now),
            "restart" => Restart(store, document, subject, now),
            "disable" => Disable(store, document, subject, now),
            "recover-cursor" => RecoverCursor(store, document, subject, now),
            "clear-quarantine" => ClearQuarantine(store, document, subject, now),
            "rollback" => Rollback(store, document, subject, now),
            _ => Blocked("unknown_command", "/command", $"Unknown health command {command}.")
        };
    }

    /// <summary>
    /// Records one observation for one layer. A death event is routed to RecordDeath. Otherwise the
    /// layer comes from the layer field or is inferred from failureKind, and status may default to
    /// ok for a heartbeat.
    /// </summary>
    private static ExtensionHealthResult Report(
        ExtensionHealthStore store,
        JsonElement document,
        HealthSubjectState subject,
        int now)
    {
        var eventName = Str(document, "event");
        if (eventName is not null && !ReportEvents.Contains(eventName))
            return Blocked("unknown_field", "/event", $"Unknown field {eventName}.");
        if (eventName == "death")
            return RecordDeath(store, document, subject, now);
        if (!TryResolveLayer(document, out var layer, out var layerError))
            return layerError;
        var state = subject.Layers[layer];
        var status = Str(document, "status");
        // A heartbeat without a status means ok; any other report must state a status.
        if (eventName == "heartbeat" && status is null)
            status = "ok";
        if (status is null)
            return Blocked("unknown_field", "/status", $"Report requires a status.");
        if (!ReportStatuses.Contains(status))
            return Blocked("unknown_field", "/status", $"Unknown field {status}.");
        var failureKind = Str(document, "failureKind");
        if (failureKind is not null && !FailureKinds.Contains(failureKind))
            return Blocked("unknown_failure_kind", "/failureKind", $"Unknown failure kind {failureKind}.");
        // detail only supplies the stored code: a string detail becomes the code itself, and an
        // object detail contributes its code field.
        if (!TryReadDetail(document, out var code, out var detailError))
            return detailError;
        // A fresh OK heartbeat cannot erase sticky local state.
        if (status == "ok" && state.Sticky)
        {
            // The observation time moves, but status, failure kind and revision stay as they are,
            // and the report is audited with heartbeatIgnored set.
            state.HeartbeatIgnored = true;
            state.ObservedAt = now;
            subject.UpdatedAt = now;
            subject.LastCommand = "report";
            Audit(store, subject, "report", document, now, true, heartbeatIgnored: true);
            Snapshot(store);
            return Success(subject, "reported", Obj(
                ("reported", true),
                ("heartbeatIgnored", true)));
        }
        // An ok report on a non-sticky layer clears all of that layer's failure fields.
        if (status == "ok")
        {
            state.Status = "ok";
            state.FailureKind = null;
            state.Code = null;
            state.Sticky = false;
            state.HeartbeatIgnored = false;
            state.ObservedAt = now;
            // The sidecar counts as running only while the subject is neither disabled nor
            // quarantined; an ok report lifts neither flag.
            if (layer == "sidecar")
                subject.Running = !subject.Disabled && !subject.Quarantined;
            // An ok eventConsumer report that carries a cursor moves both current and last-good to
            // it and clears the recovered flag, so a later recover-cursor targets this position.
            if (layer == "eventConsumer")
            {
                var cursor = Str(document, "cursor");
                if (cursor is not null)
                {
                    if (!TryReadCursor(cursor, out var accepted, out var cursorError))
                        return cursorError;
                    subject.Cursor.Current = accepted;
                    subject.Cursor.LastGood = accepted;
                    subject.Cursor.Recovered = false;
                }
            }
            // Ok reports bump the revision, unlike the ignored heartbeat above.
            subject.Revision += 1;
            subject.UpdatedAt = now;
            subject.LastCommand = "report";
            Audit(store, subject, "report", document, now, true);
            Snapshot(store);
            return Success(subject, "reported", Obj(
                ("reported", true),
                ("heartbeatIgnored", false)));
        }

        // For non-ok reports, a missing kind means transient and the code falls back to the kind.
        // A sticky kind quarantines and stops the whole subject even when the status is only
        // degraded.
        var kind = failureKind ?? "transient";
        var sticky = Array.Exists(StickyFailures, item => item.Equals(kind, StringComparison.Ordinal));
        state.Status = status;
        state.FailureKind = kind;
        state.Code = code ?? kind;
        state.Sticky = sticky;
        state.HeartbeatIgnored = false;
        state.ObservedAt = now;
        if (sticky)
        {
            subject.Quarantined = true;
            subject.Running = false;
        }
        // For poison or cursor failures, the first failure keeps the pre-failure position as
        // last-good. Example: current c-10 with no last-good, then a report with cursor c-11,
        // leaves last-good c-10, previous c-10 and current c-11. Later failures leave last-good
        // alone.
        if (kind is "poison" or "cursor")
        {
            var cursor = Str(document, "cursor");
            if (cursor is not null)
            {
                if (!TryReadCursor(cursor, out var accepted, out var cursorError))
                    return cursorError;
                var cursorState = subject.Cursor;
                cursorState.LastGood ??= subject.Cursor.Current;
                subject.PreviousCursor = subject.Cursor.Current;
                subject.Cursor.Current = accepted;
            }
        }
        // Only the first tamper report records the digest to roll back to; repeated reports keep
        // that value until rollback clears it.
        if (kind == "tamper" && subject.PreviousDigest == null)
            subject.PreviousDigest = subject.Digest;
        // Schema reports likewise keep only the first pre-failure schema version for rollback.
        if (kind == "schema")
        {
            if (subject.PreviousSchemaVersion == null)
                subject.PreviousSchemaVersion = subject.SchemaVersion;
        }
        subject.Revision += 1;
        subject.UpdatedAt = now;
        subject.LastCommand = "report";
        Audit(store, subject, "report", document, now, true);
        Snapshot(store);
        return Success(subject, "reported", Obj(
            ("reported", true),
            ("heartbeatIgnored", false)));
    }

    /// <summary>
    /// Handles a death event for the sidecar layer. Deaths that fall outside the window are dropped
    /// before the new death is added, and reaching the threshold marks a crash loop.
    /// </summary>
    private static ExtensionHealthResult RecordDeath(
        ExtensionHealthStore store,
        JsonElement document,
        HealthSubjectState subject,
        int now)
    {
        var sidecar = subject.Layers["sidecar"];
        // Example with threshold 3 and window 60000. With prior deaths [0, 30000] and now 59000,
        // both are kept, a third is added, and the result is crash-loop. The same deaths at now
        // 70000 drop 0, leave two, and stay transient.
        var deaths = subject.Deaths
            .Where(at => now - at <= subject.CrashLoopWindowMs)
            .ToList();
        deaths.Add(now);
        subject.Deaths = deaths;
        var lost = deaths.Count >= subject.CrashLoopThreshold;
        // Without a crash loop, only an explicit trap failureKind is kept; any other kind becomes
        // transient.
        var kind = lost
            ? "crash-loop"
            : Str(document, "failureKind") == "trap" ? "trap" : "transient";
        var sticky = Array.Exists(StickyFailures, item => item.Equals(kind, StringComparison.Ordinal));
        sidecar.Status = "failed";
        sidecar.FailureKind = kind;
        sidecar.Code = kind;
        // Stickiness only accumulates here, so a transient death after a trap keeps the layer
        // sticky and the subject quarantined.
        sidecar.Sticky = sticky || sidecar.Sticky;
        sidecar.ObservedAt = now;
        sidecar.HeartbeatIgnored = false;
        subject.Running = false;
        if (sidecar.Sticky)
            subject.Quarantined = true;
        subject.Revision += 1;
        subject.UpdatedAt = now;
        subject.LastCommand = "report";
        Audit(store, subject, "report", document, now, true);
        Snapshot(store);
        return Success(subject, "reported", Obj(
            ("reported", true),
            ("death", true),
            ("crashLoop", lost)));
    }

    /// <summary>
    /// Resets failed layers to unknown so they can be observed again. Disabled and quarantined
    /// subjects are refused before any layer is looked at.
    /// </summary>
    private static ExtensionHealthResult Retry(
        ExtensionHealthStore store,
        JsonElement document,
        HealthSubjectState subject,
        int now)
    {
        if (subject.Disabled)
            return Blocked("disabled", "/command", "Disabled subjects cannot retry.");
        if (subject.Quarantined)
        {
            return Blocked(
                "quarantined",
                "/command",
                "Quarantined failures cannot retry until an operator clears quarantine.");
        }
        string[] targets;
        // When a layer is given, exactly that layer is retried whatever its status; without one,
        // every layer currently marked failed is retried.
        if (document.TryGetProperty("layer", out var layerElement)
            && layerElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            if (!TryResolveLayer(document, out var layer, out var layerError))
                return layerError;
            targets = [layer];
        }
        else
        {
            targets = Layers
                .Where(name => subject.Layers[name].Status == "failed")
                .ToArray();
        }
        // Having nothing to retry counts as a repeat. It is audited and snapshotted with reused
        // true, but the revision is not bumped.
        if (targets.Length == 0)
        {
            Audit(store, subject, "retry", document, now, true, reused: true);
            Snapshot(store);
            return Success(subject, "retried", Obj(
                ("retried", true),
                ("reused", true)));
        }
        foreach (var name in targets)
        {
            var state = subject.Layers[name];
            // A sticky target refuses the retry; clear-quarantine is the command that resets
            // sticky layers.
            if (state.Sticky)
            {
                return Blocked(
                    "quarantined",
                    "/layer",
                    "Sticky failures cannot retry without clearing quarantine.");
            }
            state.Status = "unknown";
            state.FailureKind = null;
            state.Code = null;
            // RetryCount keeps rising across retries; neither ok reports nor clear-quarantine
            // reset it.
            state.RetryCount += 1;
            state.ObservedAt = now;
        }
        subject.Revision += 1;
        subject.UpdatedAt = now;
        subject.LastCommand = "retry";
        Audit(store, subject, "retry", document, now, true);
        Snapshot(store);
        return Success(subject, "retried", Obj(
            ("retried", true),
            ("reused", false)));
    }

    /// <summary>
    /// Starts a new sidecar generation and marks the sidecar unknown and not running. Quarantine
    /// does not block a restart; admitted in the result reports whether the subject is free of
    /// quarantine.
    /// </summary>
    private static ExtensionHealthResult Restart(
        ExtensionHealthStore store,
        JsonElement document,
        HealthSubjectState subject,
        int now)
    {
        if (subject.Disabled)
            return Blocked("disabled", "/command", "Disabled subjects cannot restart.");
        // A repeat restart is recognised when the last command was restart and the sidecar is
        // still unknown and stopped. It returns reused without a new generation, so a resent
        // request does not bump the generation twice.
        if (subject.LastCommand == "restart"
            && subject.Layers["sidecar"].Status == "unknown"
            && !subject.Running)
        {
            Audit(store, subject, "restart", document, now, true, reused: true);
            Snapshot(store);
            return Success(subject, "restarted", Obj(
                ("restarted", true),
                ("reused", true),
                ("admitted", !subject.Quarantined)));
        }
        // Generation grows by one for each effective restart and each rollback.
        subject.Generation += 1;
        subject.Layers["sidecar"].Status = "unknown";
        subject.Layers["sidecar"].HeartbeatIgnored = false;
        subject.Running = false;
        subject.Revision += 1;
        subject.UpdatedAt = now;
        subject.LastCommand = "restart";
        Audit(store, subject, "restart", document, now, true);
        Snapshot(store);
        return Success(subject, "restarted", Obj(
            ("restarted", true),
            ("reused", false),
            ("admitted", !subject.Quarantined),
            ("generation", subject.Generation)));
    }

    /// <summary>
    /// Disabling is idempotent and is allowed even for revoked or yanked digests. It stops the
    /// subject, and Aggregate then reports disabled ahead of every other state.
    /// </summary>
    private static ExtensionHealthResult Disable(
        ExtensionHealthStore store,
        JsonElement document,
        HealthSubjectState subject,
        int now)
    {
        if (subject.Disabled)
        {
            Audit(store, subject, "disable", document, now, true, reused: true);
            Snapshot(store);
            return Success(subject, "disabled", Obj(
                ("disabled", true),
                ("reused", true)));
        }
        subject.Disabled = true;
        subject.Running = false;
        subject.Revision += 1;
        subject.UpdatedAt = now;
        subject.LastCommand = "disable";
        Audit(store, subject, "disable", document, now, true);
        Snapshot(store);
        return Success(subject, "disabled", Obj(
            ("disabled", true),
            ("reused", false)));
    }

    /// <summary>
    /// Returns the subject to the digest and schema version recorded before a tamper or schema
    /// report, and restarts it under a new generation. Nothing recorded means nothing to roll back.
    /// </summary>
    private static ExtensionHealthResult Rollback(
        ExtensionHealthStore store,
        JsonElement document,
        HealthSubjectState subject,
        int now)
    {
        // With nothing recorded, a repeat straight after a rollback is a reused success; otherwise
        // there is nothing to return to, and the command is refused.
        if (subject.PreviousDigest is null && subject.PreviousSchemaVersion is null)
        {
            if (subject.LastCommand != "rollback")
                return Blocked("precondition_failed", "/command", "Rollback requires a recorded last-good digest or schema version.");
            Audit(store, subject, "rollback", document, now, true, reused: true);
            Snapshot(store);
            return Success(subject, "rolled-back", Obj(
                ("rolledBack", true),
                ("reused", true)));
        }
        // Either value may be recorded on its own, and whichever is present is restored. Both are
        // then cleared, so a second rollback becomes a repeat.
        if (subject.PreviousDigest is { } digest) subject.Digest = digest;
        if (subject.PreviousSchemaVersion is { } schemaVersion) subject.SchemaVersion = schemaVersion;
        subject.PreviousDigest = null!;
        subject.PreviousSchemaVersion = null;
        // The subject restarts under a new generation and stays not running until a later ok
        // sidecar report.
        subject.Generation += 1;
        subject.Running = false;
        subject.Revision += 1;
        subject.UpdatedAt = now;
        subject.LastCommand = "rollback";
        Audit(store, subject, "rollback", document, now, true);
        Snapshot(store);
        return Success(subject, "rolled-back", Obj(
            ("rolledBack", true),
            ("reused", false),
            ("generation", subject.Generation)));
    }

    /// <summary>
    /// Moves the consumer cursor to a supplied cursor, or else to last-good. Continuing the poison
    /// example, with no cursor supplied, current c-11 becomes c-10, previous becomes c-11 and
    /// recovered becomes true; sending the same request again gives a reused success.
    /// </summary>
    private static ExtensionHealthResult RecoverCursor(
        ExtensionHealthStore store,
        JsonElement document,
        HealthSubjectState subject,
        int now)
    {
        string? target = null;
        var supplied = Str(document, "cursor");
        if (supplied is not null)
        {
            if (!TryReadCursor(supplied, out var value, out var cursorError))
                return cursorError;
            target = value;
        }
        else
        {
            target = subject.Cursor.LastGood;
        }
        if (target is null)
        {
            return Blocked(
                "precondition_failed",
                "/cursor",
                "Cursor recovery requires a last-good or supplied cursor.");
        }
        // A repeat is detected only when the cursor is already at the target and marked recovered,
        // so moving to the same position without that flag still commits.
        if (subject.Cursor.Current == target && subject.Cursor.Recovered)
        {
            Audit(store, subject, "recover-cursor", document, now, true, reused: true);
            Snapshot(store);
            return Success(subject, "cursor-recovered", Obj(
                ("cursorRecovered", true),
                ("reused", true)));
        }
        subject.PreviousCursor = subject.Cursor.Current;
        subject.Cursor.Current = target;
        subject.Cursor.Recovered = true;
        subject.Revision += 1;
        subject.UpdatedAt = now;
        subject.LastCommand = "recover-cursor";
        Audit(store, subject, "recover-cursor", document, now, true);
        Snapshot(store);
        return Success(subject, "cursor-recovered", Obj(
            ("cursorRecovered", true),
            ("reused", false)));
    }

    /// <summary>
    /// Lifts quarantine and resets every layer that is sticky or failed to unknown, keeping
    /// RetryCount and leaving Running unchanged. A subject that is not quarantined gives a reused
    /// success.
    /// </summary>
    private static ExtensionHealthResult ClearQuarantine(
        ExtensionHealthStore store,
        JsonElement document,
        HealthSubjectState subject,
        int now)
    {
        if (!subject.Quarantined)
        {
            Audit(store, subject, "clear-quarantine", document, now, true, reused: true);
            Snapshot(store);
            return Success(subject, "quarantine-cleared", Obj(
                ("quarantineCleared", true),
                ("reused", true)));
        }
        subject.Quarantined = false;
        foreach (var name in Layers)
        {
            var state = subject.Layers[name];
            if (state.Sticky || state.Status == "failed")
            {
                state.Sticky = false;
                state.Status = "unknown";
                state.FailureKind = null;
                state.Code = null;
                state.HeartbeatIgnored = false;
            }
        }
        subject.Revision += 1;
        subject.UpdatedAt = now;
        subject.LastCommand = "clear-quarantine";
        Audit(store, subject, "clear-quarantine", document, now, true);
        Snapshot(store);
        return Success(subject, "quarantine-cleared", Obj(
            ("quarantineCleared", true),
            ("reused", false)));
    }

    /// <summary>
    /// Adds one entry with a store-wide sequence number, so entries across all subjects are totally
    /// ordered. Actor id, kind and reason come from the request, and every caller here is a command
    /// whose actor has already been validated. Only the newest 32 entries per subject are kept, so
    /// adding a 33rd entry removes the oldest one.
    /// </summary>
    private static void Audit(
        ExtensionHealthStore store,
        HealthSubjectState subject,
        string command,
        JsonElement document,
        int now,
        bool ok,
        bool reused = false,
        bool heartbeatIgnored = false)
    {
        store.AuditSeq += 1;
        subject.Audit.Add(new HealthAuditEntry
        {
            Seq = store.AuditSeq,
            At = now,
            Command = command,
            ActorId = document.TryGetProperty("actor", out var actorElement) ? Str(actorElement, "actorId") : null,
            ActorKind = document.TryGetProperty("actor", out actorElement) ? Str(actorElement, "kind") : null,
            Reason = Str(document, "reason"),
            Ok = ok,
            Reused = reused,
            HeartbeatIgnored = heartbeatIgnored,
            Handle = subject.Handle
        });
        if (subject.Audit.Count > AuditLimit)
            subject.Audit.RemoveRange(0, subject.Audit.Count - AuditLimit);
    }

    /// <summary>
    /// Creates one default layer state for each known layer of a new subject.
    /// </summary>
    private static Dictionary<string, HealthLayerState> EmptyLayers()
    {
        var layers = new Dictionary<string, HealthLayerState>(StringComparer.Ordinal);
        foreach (var name in Layers)
            layers[name] = new HealthLayerState();
        return layers;
    }

    /// <summary>
    /// Precedence is disabled, then quarantined, then any failed layer (unhealthy), then any
    /// degraded layer, then all ok, else unknown. For example, one failed and one degraded layer
    /// give unhealthy, and seven ok layers with one unknown give unknown.
    /// </summary>
    private static string Aggregate(HealthSubjectState subject)
    {
        if (subject.Disabled)
            return "disabled";
        if (subject.Quarantined)
            return "quarantined";
        var statuses = Layers.Select(name => subject.Layers[name].Status).ToArray();
        if (Array.Exists(statuses, status => status == "failed"))
            return "unhealthy";
        if (Array.Exists(statuses, status => status == "degraded"))
            return "degraded";
        if (statuses.All(status => status == "ok"))
            return "ok";
        return "unknown";
    }

    /// <summary>
    /// Builds the view returned to callers: layer states without observation times, audit entries
    /// without their heartbeatIgnored flag or handle, and the cursor fields. Keys in extra are
    /// copied last and can override base keys. Each is deep-cloned because a JsonNode can have only
    /// one parent.
    /// </summary>
    private static JsonObject GuestView(HealthSubjectState subject, JsonObject extra)
    {
        var layers = new JsonObject();
        foreach (var name in Layers)
        {
            var state = subject.Layers[name];
            layers[name] = new JsonObject
            {
                ["status"] = state.Status,
                ["failureKind"] = state.FailureKind,
                ["code"] = state.Code,
                ["sticky"] = state.Sticky,
                ["heartbeatIgnored"] = state.HeartbeatIgnored,
                ["retryCount"] = state.RetryCount
            };
        }
        var audit = new JsonArray();
        foreach (var entry in subject.Audit)
        {
            audit.Add(new JsonObject
            {
                ["seq"] = entry.Seq,
                ["at"] = entry.At,
                ["command"] = entry.Command,
                ["actorId"] = entry.ActorId,
                ["actorKind"] = entry.ActorKind,
                ["reason"] = entry.Reason,
                ["ok"] = entry.Ok,
                ["reused"] = entry.Reused
            });
        }
        var view = new JsonObject
        {
            ["handle"] = subject.Handle,
            ["storage"] = Storage,
            ["status"] = Aggregate(subject),
            ["quarantined"] = subject.Quarantined,
            ["disabled"] = subject.Disabled,
            ["digest"] = subject.Digest,
            ["previousDigest"] = subject.PreviousDigest,
            ["schemaVersion"] = subject.SchemaVersion,
            ["generation"] = subject.Generation,
            ["running"] = subject.Running,
            ["revision"] = subject.Revision,
            ["cursor"] = new JsonObject
            {
                ["current"] = subject.Cursor.Current,
                ["lastGood"] = subject.Cursor.LastGood,
                ["recovered"] = subject.Cursor.Recovered
            },
            ["layers"] = layers,
            ["audit"] = audit
        };
        foreach (var extraEntry in extra)
            view[extraEntry.Key] = extraEntry.Value?.DeepClone();
        return view;
    }

    /// <summary>
    /// Renders the view to a JsonElement and refuses it if any secret appears anywhere in it. The
    /// result reports reused only when extra holds a true boolean under reused.
    /// </summary>
    private static ExtensionHealthResult Success(
        HealthSubjectState subject,
        string status,
        JsonObject extra)
    {
        var guest = GuestView(subject, extra);
        var element = El(guest);
        if (ContainsHealthSecret(element))
            return Blocked("secret_in_health", "/guest", "Health payloads cannot contain secrets.");
        var reused = extra.TryGetPropertyValue("reused", out var reusedNode)
            && reusedNode is JsonValue value
            && value.GetValue<bool>();
        return new ExtensionHealthResult(
            true,
            status,
            null,
            null,
            null,
            element,
            subject.Handle,
            reused);
    }

    /// <summary>
    /// Success result without a subject, used by crash and recover; it carries no handle.
    /// </summary>
    private static ExtensionHealthResult Ok(string status, JsonObject? guest = null)
    {
        return new ExtensionHealthResult(
            true,
            status,
            null,
            null,
            null,
            guest is null ? null : El(guest),
            null,
            false);
    }

    /// <summary>
    /// Every refusal has ok false, status blocked, and no view or handle.
    /// </summary>
    private static ExtensionHealthResult Blocked(string code, string pointer, string message)
    {
        return new ExtensionHealthResult(false, "blocked", code, pointer, message, null, null, false);
    }

    private static ExtensionHealthResult Concurrent(HealthSubjectState subject)
    {
        return Blocked(
            "concurrent_update",
            "/expectedRevision",
            $"Revision {subject.Revision} does not match expected revision.");
    }

    /// <summary>
    /// A missing or non-Int32 expectedRevision never counts as a mismatch.
    /// </summary>
    private static bool RevisionMismatch(JsonElement document, HealthSubjectState subject)
    {
        return TryInt(document, "expectedRevision", out var revision) && revision != subject.Revision;
    }

    /// <summary>
    /// Only true or the string before-commit triggers the injected crash; any other value,
    /// including false, is ignored.
    /// </summary>
    private static bool CrashPoint(JsonElement document)
    {
        if (!document.TryGetProperty("injectCrash", out var value))
            return false;
        return value.ValueKind == JsonValueKind.True
            || (value.ValueKind == JsonValueKind.String
                && value.GetString() == "before-commit");
    }

    /// <summary>
    /// Guards that the stored subject belongs to exactly the principal's five ids; the digest is
    /// not compared here.
    /// </summary>
    private static bool TryBindScope(
        HealthSubjectState subject,
        HealthPrincipal principal,
        out ExtensionHealthResult error)
    {
        error = default!;
        if (subject.AccountId != principal.AccountId
            || subject.ApplicationId != principal.ApplicationId
            || subject.PackageId != principal.PackageId
            || subject.ContributionId != principal.ContributionId
            || subject.InstanceId != principal.InstanceId)
        {
            error = Blocked(
                "isolation_violation",
                "/principal",
                "Health is scoped to account, application, package, contribution, and instance.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Looks up the principal's digest in the request's catalog and checks that the entry names the
    /// same package, so a digest cannot be borrowed from another package. Revoked or yanked digests
    /// still allow inspect and disable, but nothing else, including open and report.
    /// </summary>
    private static bool TryAuthorizeCatalog(
        HealthPrincipal principal,
        Dictionary<string, HealthCatalogRecord> byDigest,
        string command,
        out ExtensionHealthResult error)
    {
        error = default!;
        if (!byDigest.TryGetValue(principal.Digest, out var record))
        {
            error = Blocked("unknown_digest", "/principal/digest", "Digest is not in the closed catalog.");
            return false;
        }
        if (record.PackageId != principal.PackageId)
        {
            error = Blocked(
                "isolation_violation",
                "/principal/digest",
                "Health is scoped to account, application, package, contribution, and instance.");
            return false;
        }
        if (record.Status is "revoked" or "yanked")
        {
            var readOnly = command is "inspect" or "disable";
            if (readOnly)
                return true;
            error = Blocked(
                "package_revoked",
                "/principal/digest",
                $"Digest {principal.Digest} is revoked and cannot recover.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rules apply in order and the first failure wins: guests are always refused, recovery
    /// commands need operators, report needs hosts or extensions, and open needs operators or
    /// hosts. Host and extension actors that name an account, application or package must match the
    /// principal; operators are not scoped this way, and ids that are absent are not checked.
    /// </summary>
    private static bool TryAuthorizeActor(
        string command,
        HealthActor actor,
        HealthPrincipal principal,
        out ExtensionHealthResult error)
    {
        error = default!;
        if (actor.Kind == "guest")
        {
            error = Blocked(
                "unauthorized",
                "/actor/kind",
                "Guest actors cannot inspect or recover extension health.");
            return false;
        }
        if (Mutating.Contains(command) && actor.Kind != "operator")
        {
            error = Blocked(
                "unauthorized",
                "/actor/kind",
                "Recovery commands require an operator actor.");
            return false;
        }
        if (command == "report" && actor.Kind == "operator")
        {
            error = Blocked(
                "unauthorized",
                "/actor/kind",
                "Health observations must come from the host or extension, not an operator heartbeat.");
            return false;
        }
        if (command is "open" && actor.Kind is not ("operator" or "host"))
        {
            error = Blocked(
                "unauthorized",
                "/actor/kind",
                "Opening a health subject requires a host or operator actor.");
            return false;
        }
        if (actor.Kind is "extension" or "host")
        {
            if (actor.AccountId != null && actor.AccountId != principal.AccountId)
            {
                error = Blocked(
                    "unauthorized",
                    "/actor/accountId",
                    "Actor is not authorized for this account.");
                return false;
            }
            if (actor.ApplicationId != null && actor.ApplicationId != principal.ApplicationId)
            {
                error = Blocked(
                    "unauthorized",
                    "/actor/applicationId",
                    "Actor is not authorized for this application.");
                return false;
            }
            if (actor.PackageId != null && actor.PackageId != principal.PackageId)
            {
                error = Blocked(
                    "unauthorized",
                    "/actor/packageId",
                    "Actor is not authorized for this package.");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Requires a principal object with only known keys and all six values as valid strings. The
    /// first invalid field is reported in the order account, application, package, contribution,
    /// instance, digest, and non-string values count as missing.
    /// </summary>
    private static bool TryReadPrincipal(
        JsonElement document,
        out HealthPrincipal principal,
        out ExtensionHealthResult error)
    {
        principal = default;
        error = default!;
        if (!document.TryGetProperty("principal", out var principalElement)
            || principalElement.ValueKind != JsonValueKind.Object)
        {
            error = Blocked(
                "missing_principal",
                "/principal",
                "Principal account, application, package, contribution, instance, and digest are required.");
            return false;
        }
        var unknown = UnknownField(principalElement, PrincipalKeys);
        if (unknown is not null)
        {
            error = Blocked(
                "unknown_field",
                "/principal/" + unknown,
                $"Unknown field {unknown}.");
            return false;
        }
        var accountId = Str(principalElement, "accountId");
        var applicationId = Str(principalElement, "applicationId");
        var packageId = Str(principalElement, "packageId");
        var contributionId = Str(principalElement, "contributionId");
        var instanceId = Str(principalElement, "instanceId");
        var digest = Str(principalElement, "digest");
        if (accountId is null || !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked(
                "invalid_account_id",
                "/principal/accountId",
                "Account id is invalid.");
            return false;
        }
        if (applicationId is null || !AppIdPattern.IsMatch(applicationId))
        {
            error = Blocked(
                "invalid_application_id",
                "/principal/applicationId",
                "Application id is invalid.");
            return false;
        }
        if (packageId is null || !PackageIdPattern.IsMatch(packageId))
        {
            error = Blocked(
                "invalid_package_id",
                "/principal/packageId",
                "Package id is invalid.");
            return false;
        }
        if (contributionId is null || !LocalIdPattern.IsMatch(contributionId))
        {
            error = Blocked(
                "invalid_contribution_id",
                "/principal/contributionId",
                "Contribution id is invalid.");
            return false;
        }
        if (instanceId is null || !AccountIdPattern.IsMatch(instanceId))
        {
            error = Blocked(
                "invalid_instance_id",
                "/principal/instanceId",
                "Instance id is invalid.");
            return false;
        }
        if (digest is null || !DigestPattern.IsMatch(digest))
        {
            error = Blocked(
                "invalid_digest",
                "/principal/digest",
                "Digest must be sha256:<64 hex>.");
            return false;
        }
        // The null-forgiving operators rest on the null checks above, each of which returns on
        // null.
        principal = new HealthPrincipal(
            accountId!,
            applicationId!,
            packageId!,
            contributionId!,
            instanceId!,
            digest!);
        return true;
    }

    /// <summary>
    /// Reads the actor object. actorId and kind are required, and kind must be a known kind;
    /// account, application and package ids are optional but must match their patterns when
    /// present.
    /// </summary>
    private static bool TryReadActor(
        JsonElement document,
        out HealthActor actor,
        out ExtensionHealthResult error)
    {
        actor = default;
        error = default!;
        if (!document.TryGetProperty("actor", out var actorElement)
            || actorElement.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("missing_actor", "/actor", "Authorized inspect and recovery require an actor.");
            return false;
        }
        var unknown = UnknownField(actorElement, ActorKeys);
        if (unknown is not null)
        {
            error = Blocked("unknown_field", "/actor/" + unknown, $"Unknown field {unknown}.");
            return false;
        }
        var actorId = Str(actorElement, "actorId");
        var kind = Str(actorElement, "kind");
        if (actorId is null || !ActorIdPattern.IsMatch(actorId))
        {
            error = Blocked(
                "invalid_actor_id",
                "/actor/actorId",
                "Actor id is invalid.");
            return false;
        }
        if (kind is null || !ActorKinds.Contains(kind))
        {
            error = Blocked(
                "unauthorized",
                "/actor/kind",
                "Actor kind is unauthorized.");
            return false;
        }
        var accountId = Str(actorElement, "accountId");
        var applicationId = Str(actorElement, "applicationId");
        var packageId = Str(actorElement, "packageId");
        if (accountId != null && !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked(
                "invalid_account_id",
                "/actor/accountId",
                "Account id is invalid.");
            return false;
        }
        if (applicationId != null && !AppIdPattern.IsMatch(applicationId))
        {
            error = Blocked(
                "invalid_application_id",
                "/actor/applicationId",
                "Application id is invalid.");
            return false;
        }
        if (packageId != null && !PackageIdPattern.IsMatch(packageId))
        {
            error = Blocked(
                "invalid_package_id",
                "/actor/packageId",
                "Package id is invalid.");
            return false;
        }
        // actorId and kind were checked for null above; the three scoping ids stay nullable.
        actor = new HealthActor(actorId!, kind!, accountId, applicationId, packageId);
        return true;
    }

    /// <summary>
    /// Builds a digest index from the catalog array, reporting the first bad entry with its index
    /// in the pointer. A later entry with the same digest replaces an earlier one, and status
    /// defaults to available.
    /// </summary>
    private static bool TryReadCatalog(
        JsonElement document,
        out Dictionary<string, HealthCatalogRecord> byDigest,
        out ExtensionHealthResult error)
    {
        // The dictionary is assigned before any check, so callers get a non-null instance even
        // when this returns false.
        byDigest = new Dictionary<string, HealthCatalogRecord>(StringComparer.Ordinal);
        error = default!;
        if (!document.TryGetProperty("catalog", out var catalogElement)
            || catalogElement.ValueKind != JsonValueKind.Array)
        {
            error = Blocked(
                "missing_catalog",
                "/catalog",
                "Catalog is required to authorize health access.");
            return false;
        }
        var index = 0;
        foreach (var entry in catalogElement.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                error = Blocked(
                    "not_object",
                    $"/catalog/{index}",
                    "Catalog entries must be objects.");
                return false;
            }
            var unknown = UnknownField(entry, CatalogKeys);
            if (unknown is not null)
            {
                error = Blocked(
                    "unknown_field",
                    $"/catalog/{index}/{unknown}",
                    $"Unknown field {unknown}.");
                return false;
            }
            var packageId = Str(entry, "packageId");
            var digest = Str(entry, "digest");
            var status = Str(entry, "status") ?? "available";
            if (packageId is null || !PackageIdPattern.IsMatch(packageId))
            {
                error = Blocked(
                    "invalid_package_id",
                    $"/catalog/{index}/packageId",
                    "Package id is invalid.");
                return false;
            }
            if (digest is null || !DigestPattern.IsMatch(digest))
            {
                error = Blocked(
                    "invalid_digest",
                    $"/catalog/{index}/digest",
                    "Digest must be sha256:<64 hex>.");
                return false;
            }
            if (!PackageStatuses.Contains(status))
            {
                error = Blocked(
                    "unknown_field",
                    $"/catalog/{index}/status",
                    $"Unknown field {status}.");
                return false;
            }
            byDigest[digest] = new HealthCatalogRecord(packageId, digest, status);
            // index exists only to build pointers and is advanced after an entry passes every
            // check.
            index += 1;
        }
        return true;
    }

    /// <summary>
    /// Produces the optional code from detail. Absent or null gives no code. A string is scanned
    /// and used as the code. An object may hold only code and message; it is scanned, and any hit's
    /// pointer is rewritten under /detail. The message is validated but not stored.
    /// </summary>
    private static bool TryReadDetail(
        JsonElement document,
        out string? code,
        out ExtensionHealthResult error)
    {
        code = null;
        error = default!;
        if (!document.TryGetProperty("detail", out var detail)
            || detail.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return true;
        }
        if (detail.ValueKind == JsonValueKind.String)
        {
            if (SecretIn(detail, "/value") != null)
            {
                error = Blocked("secret_in_health", "/detail", "Health payloads cannot contain secrets.");
                return false;
            }
            code = detail.GetString();
            return true;
        }
        if (detail.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/detail", "Health detail must be an object.");
            return false;
        }
        var unknown = UnknownField(detail, DetailKeys);
        if (unknown is not null)
        {
            error = Blocked("unknown_field", "/detail/" + unknown, $"Unknown field {unknown}.");
            return false;
        }
        if (SecretIn(detail, "/value") is { } secret)
        {
            error = Blocked(
                "secret_in_health",
                secret.Pointer.Replace("/value", "/detail"),
                "Health payloads cannot contain secrets.");
            return false;
        }
        code = Str(detail, "code");
        return true;
    }

    /// <summary>
    /// A valid cursor is returned unchanged. If the value also matches a secret, the secret error
    /// is reported in preference to the format error.
    /// </summary>
    private static bool TryReadCursor(
        string value,
        out string cursor,
        out ExtensionHealthResult error)
    {
        cursor = value;
        error = default!;
        if (!CursorPattern.IsMatch(value) || SecretInString(value))
        {
            error = SecretInString(value)
                ? Blocked("secret_in_health", "/cursor", "Health payloads cannot contain secrets.")
                : Blocked("invalid_cursor", "/cursor", "Cursor ids must be bounded opaque identifiers.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// An explicit layer must be one of Layers. Without one, the layer is inferred from
    /// failureKind, so a report with no layer and a transient or missing kind is refused.
    /// </summary>
    private static bool TryResolveLayer(
        JsonElement document,
        out string layer,
        out ExtensionHealthResult error)
    {
        layer = "";
        error = default!;
        var layerRaw = Str(document, "layer");
        if (layerRaw is null)
        {
            var inferred = LayerForFailure(Str(document, "failureKind"));
            if (inferred is null)
            {
                error = Blocked(
                    "unknown_layer",
                    "/layer",
                    "Health report requires a layer.");
                return false;
            }
            layer = inferred;
            return true;
        }
        if (!Array.Exists(Layers, item => item == layerRaw))
        {
            error = Blocked("unknown_layer", "/layer", $"Unknown health layer {layerRaw}.");
            return false;
        }
        layer = layerRaw;
        return true;
    }

    /// <summary>
    /// Maps each sticky failure kind to its layer; for example poison goes to eventConsumer and
    /// tamper to install, while transient has no layer.
    /// </summary>
    private static string? LayerForFailure(string? kind)
    {
        return kind switch
        {
            "poison" or "cursor" => "eventConsumer",
            "trap" or "crash-loop" => "sidecar",
            "tamper" => "install",
            "schema" => "dataMigration",
            _ => null
        };
    }

    /// <summary>
    /// Joins the five ids with NUL characters. The id patterns never allow NUL, so distinct id
    /// tuples cannot produce the same key. This key, not the handle, is how ByIdentity finds a
    /// subject.
    /// </summary>
    private static string IdentityKey(HealthPrincipal principal)
    {
        return $"{principal.AccountId}\0{principal.ApplicationId}\0{principal.PackageId}\0{principal.ContributionId}\0{principal.InstanceId}";
    }

    /// <summary>
    /// Deep copy used by Snapshot and Restore. The cursor, each layer, the death list and each
    /// audit entry are copied or cloned, so the checkpoint and the live store do not share these
    /// lists and dictionaries.
    /// </summary>
    private static HealthSubjectState CloneSubject(HealthSubjectState src)
    {
        var copy = new HealthSubjectState
        {
            AccountId = src.AccountId,
            ApplicationId = src.ApplicationId,
            PackageId = src.PackageId,
            ContributionId = src.ContributionId,
            InstanceId = src.InstanceId,
            Handle = src.Handle,
            Digest = src.Digest,
            PreviousDigest = src.PreviousDigest,
            SchemaVersion = src.SchemaVersion,
            PreviousSchemaVersion = src.PreviousSchemaVersion,
            Cursor = src.Cursor.Clone(),
            PreviousCursor = src.PreviousCursor,
            Quarantined = src.Quarantined,
            Disabled = src.Disabled,
            Generation = src.Generation,
            Running = src.Running,
            LastCommand = src.LastCommand,
            CrashLoopThreshold = src.CrashLoopThreshold,
            CrashLoopWindowMs = src.CrashLoopWindowMs,
            Revision = src.Revision,
            UpdatedAt = src.UpdatedAt,
            Deaths = src.Deaths.ToList(),
            Audit = src.Audit.Select(entry => entry.Clone()).ToList(),
            Layers = new Dictionary<string, HealthLayerState>(StringComparer.Ordinal)
        };
        foreach (var entry in src.Layers)
            copy.Layers[entry.Key] = entry.Value.Clone();
        return copy;
    }

    /// <summary>
    /// Returns the first property name outside the allowed set, or null when every name is known;
    /// names are compared with the set's own comparer.
    /// </summary>
    private static string? UnknownField(JsonElement obj, HashSet<string> allowed)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (!allowed.Contains(prop.Name))
                return prop.Name;
        }
        return null;
    }

    private readonly record struct SecretHit(string Pointer);

    /// <summary>
    /// Scans the rendered guest view, with pointers rooted at /guest.
    /// </summary>
    private static bool ContainsHealthSecret(JsonElement value) => SecretIn(value, "/guest") is not null;

    /// <summary>
    /// Walks a JSON value depth-first and returns the pointer of the first hit. A property whose
    /// name is a secret key is a hit before its value is examined. Strings are checked with
    /// SecretInString, and numbers, booleans and null never count as hits.
    /// </summary>
    private static SecretHit? SecretIn(JsonElement value, string pointer = "/value")
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return SecretInString(value.GetString()) ? new SecretHit(pointer) : null;
            case JsonValueKind.Array:
            {
                var index = 0;
                foreach (var item in value.EnumerateArray())
                {
                    if (SecretIn(item, $"{pointer}/{index}") is { } hit)
                        return hit;
                    index += 1;
                }
                return null;
            }
            case JsonValueKind.Object:
            {
                foreach (var prop in value.EnumerateObject())
                {
                    if (SecretKeys.Contains(prop.Name))
                        return new SecretHit(pointer + "/" + prop.Name);
                    if (SecretIn(prop.Value, pointer + "/" + prop.Name) is { } hit)
                        return hit;
                }
                return null;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// A string counts as secret if it contains SecretCanary, matches SecretShape anywhere, or
    /// equals a SecretKeys word ignoring case. Null and empty strings never count.
    /// </summary>
    private static bool SecretInString(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return false;
        return value.Contains(SecretCanary, StringComparison.Ordinal)
            || SecretShape.IsMatch(value)
            || SecretKeys.Contains(value);
    }

    /// <summary>
    /// Serializes the node and parses it back. Clone detaches the element from the document that
    /// the using declaration disposes.
    /// </summary>
    private static JsonElement El(JsonNode node)
    {
        using var document = JsonDocument.Parse(node.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Turns key-value pairs into a JsonObject: existing nodes are attached as they are, bool, int
    /// and string values convert directly, and anything else goes through JsonValue.Create.
    /// </summary>
    private static JsonObject Obj(params (string Key, object? Value)[] pairs)
    {
        var obj = new JsonObject();
        foreach (var (key, value) in pairs)
        {
            obj[key] = value is JsonNode node
                ? node
                : value is bool b ? (JsonNode)b
                : value is int i ? (JsonNode)i
                : value is string s ? (JsonNode)s
                : JsonValue.Create(value);
        }
        return obj;
    }

    /// <summary>
    /// Returns null both when the property is absent and when it is not a string, so callers treat
    /// numeric or boolean values as missing.
    /// </summary>
    private static string? Str(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var prop))
            return null;
        return prop.ValueKind == JsonValueKind.String ? prop.GetString() : null;
    }

    /// <summary>
    /// Succeeds only for JSON numbers that fit in Int32; 1.5, 3e10 and the string "3" all fail.
    /// </summary>
    private static bool TryInt(JsonElement obj, string name, out int value)
    {
        value = 0;
        return obj.TryGetProperty(name, out var prop)
            && prop.ValueKind == JsonValueKind.Number
            && prop.TryGetInt32(out value);
    }

    /// <summary>
    /// Falls back whenever TryInt fails, so a present but malformed value behaves like an absent
    /// one.
    /// </summary>
    private static int IntOr(JsonElement obj, string name, int fallback)
    {
        return TryInt(obj, name, out var value) ? value : fallback;
    }
}
