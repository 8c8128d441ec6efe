/*
 * Validates and applies JSON diagnostics commands for extension instances against an in-memory
 * store of subjects, each keyed by account, application, package, contribution and instance. Apply
 * screens a command in a fixed order: allowed keys, a recursive scan for secret, header, payload,
 * path and PII material, the command name, crash state, principal, catalog and actor. Open then
 * creates a subject, or WithSubject dispatches to a handler that changes one. Every successful
 * change passes through Commit, which bumps the revision, appends an audit record and rewrites the
 * checkpoint that recover restores from. Health state is rebuilt in ExtensionHealth by replaying
 * stored raw commands, and ABI results come from ExtensionAbiCompatibility.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Extension preview, log, diagnostics, package-ABI, and resource-health spine.
///
/// It records stable lifecycle, package-negotiation, and resource-health
/// failures without secrets, prompts, event bodies, headers, filesystem paths,
/// or PII.
/// </summary>
public static class ExtensionDiagnostics
{
    /// <summary>
    /// Fixed marker string. Any request string or guest reply that contains it verbatim is treated
    /// as a leaked secret by ClassifySensitive, SecretIn and GuestViewExposesSensitiveMaterial.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex1511canaryNEVER";
    /// <summary>
    /// Prefix of subject handles. SubjectHandle appends 32 lowercase hex characters, so every
    /// handle is 40 characters long.
    /// </summary>
    public const string HandlePrefix = "extdiag_";
    /// <summary>
    /// Prefix of support bundle ids. SupportBundle appends the first 32 hex characters of the
    /// canonical payload hash.
    /// </summary>
    public const string BundlePrefix = "extbundle_";
    /// <summary>
    /// Storage label echoed in crash and recover replies, ABI snapshots, guest views and bundles.
    /// It is also the fallback when a health guest carries no storage value.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// Maximum number of log records kept per subject; Log drops the oldest ones beyond it.
    /// TryReadLogFields also uses this value as the maximum length of a string field value.
    /// </summary>
    public const int LogLimit = 64;
    /// <summary>
    /// Maximum number of error records per subject; RecordError trims the oldest entries past this
    /// count.
    /// </summary>
    public const int ErrorLimit = 16;
    /// <summary>
    /// Maximum length of one grants array. A longer array is rejected, not trimmed.
    /// </summary>
    public const int GrantLimit = 32;
    /// <summary>
    /// Length of the crash history per subject. Only the latest crash appears in guest views and
    /// bundles; this history is carried through checkpoints.
    /// </summary>
    public const int CrashLimit = 8;
    /// <summary>
    /// Number of audit records kept per subject. The audit sequence number itself is store-wide and
    /// keeps counting after trimming.
    /// </summary>
    public const int AuditLimit = 32;
    /// <summary>
    /// Cap on log message length in characters. Longer messages are rejected, not truncated.
    /// </summary>
    public const int MaxMessageLength = 240;
    /// <summary>
    /// Cap on the number of entries in one log fields object, counted while enumerating it.
    /// </summary>
    public const int MaxLogFields = 8;

    /// <summary>
    /// Lifecycle planes. Log requires one, RecordError defaults to host, and recorded crashes
    /// always use sidecar.
    /// </summary>
    public static readonly string[] Planes = ["host", "sidecar", "broker", "events"];
    /// <summary>
    /// Accepted log levels. Log defaults to information, and the debug and trace entries also need
    /// tracing enabled on the subject.
    /// </summary>
    public static readonly string[] Levels = ["information", "warning", "error", "debug", "trace"];
    /// <summary>
    /// Allowlist of lifecycle event tokens for each plane. Log rejects an event not listed under
    /// its own plane, so host with trap is refused even though trap is a valid sidecar event.
    /// </summary>
    private static readonly Dictionary<string, string[]> LifecycleEvents =
        new(StringComparer.Ordinal)
        {
            ["host"] = ["install", "activate", "bind", "handshake", "stop"],
            ["sidecar"] = ["spawn", "ready", "trap", "exit", "restart"],
            ["broker"] = ["grant", "invoke", "deny", "fence"],
            ["events"] = ["subscribe", "dispatch", "ack", "poison", "cursor"],
        };

    /// <summary>
    /// Every command name Apply accepts. Anything else, including a missing or non-string command,
    /// is blocked as unknown_command.
    /// </summary>
    private static readonly HashSet<string> Commands = new(StringComparer.Ordinal)
    {
        "open", "log", "record-crash", "error", "grants", "health", "trace", "inspect", "export",
        "crash", "recover",
    };
    private static readonly HashSet<string> Mutating = new(StringComparer.Ordinal)
    {
        "log", "record-crash", "error", "grants", "health", "trace", "export",
    };
    /// <summary>
    /// Commands that need an operator actor and a non-blank reason.
    /// </summary>
    private static readonly HashSet<string> OperatorOnly = new(StringComparer.Ordinal)
    {
        "trace", "export",
    };
    /// <summary>
    /// Commands that must carry a valid actor. crash and recover are absent; they also run before
    /// any principal or catalog check.
    /// </summary>
    private static readonly HashSet<string> ActorRequired = new(StringComparer.Ordinal)
    {
        "open", "inspect", "log", "record-crash", "error", "grants", "health", "trace", "export",
    };
    /// <summary>
    /// Actor kinds that TryReadActor accepts. guest passes this check, but TryAuthorizeActor then
    /// refuses it for every command.
    /// </summary>
    private static readonly HashSet<string> ActorKinds = new(StringComparer.Ordinal)
    {
        "operator", "host", "extension", "guest",
    };
    /// <summary>
    /// Catalog entry statuses. A missing status reads as available, and a revoked or yanked digest
    /// is limited to inspect and export.
    /// </summary>
    private static readonly HashSet<string> PackageStatuses = new(StringComparer.Ordinal)
    {
        "available", "revoked", "yanked",
    };
    /// <summary>
    /// Grant statuses. A grant record has no default status, so status must always be given.
    /// </summary>
    private static readonly HashSet<string> GrantStatuses = new(StringComparer.Ordinal)
    {
        "granted", "denied", "revoked",
    };
    /// <summary>
    /// Grant families. An absent family is derived by FamilyOf, which only returns values from this
    /// set.
    /// </summary>
    private static readonly HashSet<string> GrantFamilies = new(StringComparer.Ordinal)
    {
        "networking", "secrets", "storage", "resources", "publication", "subscriptions", "app.visibility",
    };
    /// <summary>
    /// Signals that record-crash accepts. A missing signal defaults to trap.
    /// </summary>
    private static readonly HashSet<string> CrashSignals = new(StringComparer.Ordinal)
    {
        "none", "term", "kill", "abort", "trap",
    };
    /// <summary>
    /// Log levels that are gated on the subject's tracing flag.
    /// </summary>
    private static readonly HashSet<string> TraceLevels = new(StringComparer.Ordinal)
    {
        "debug", "trace",
    };
    /// <summary>
    /// Allowlist for top-level request keys. The first key outside it goes to ForbiddenOrUnknown,
    /// so a forbidden name gets a specific code instead of unknown_field.
    /// </summary>
    private static readonly HashSet<string> RequestKeys = new(StringComparer.Ordinal)
    {
        "command", "principal", "catalog", "actor", "reason", "package", "health", "grants",
        "plane", "event", "level", "message", "fields", "invocationId", "code", "generation",
        "exitCode", "trap", "signal", "enabled", "now", "expectedRevision", "subjectHandle",
        "injectCrash", "kind", "expected",
    };
    /// <summary>
    /// Exact key set allowed inside principal. TryReadPrincipal also requires all six.
    /// </summary>
    private static readonly HashSet<string> PrincipalKeys = new(StringComparer.Ordinal)
    {
        "accountId", "applicationId", "packageId", "contributionId", "instanceId", "digest",
    };
    /// <summary>
    /// Keys allowed inside actor. Only actorId and kind are required; the three scope ids are
    /// optional.
    /// </summary>
    private static readonly HashSet<string> ActorKeys = new(StringComparer.Ordinal)
    {
        "actorId", "kind", "accountId", "applicationId", "packageId",
    };
    /// <summary>
    /// Keys allowed in each catalog entry. version is accepted here but not read by this code.
    /// </summary>
    private static readonly HashSet<string> CatalogKeys = new(StringComparer.Ordinal)
    {
        "packageId", "digest", "status", "version",
    };
    /// <summary>
    /// Keys allowed in each grant record.
    /// </summary>
    private static readonly HashSet<string> GrantKeys = new(StringComparer.Ordinal)
    {
        "permissionId", "status", "family",
    };
    /// <summary>
    /// The only names that may appear inside a log fields object.
    /// </summary>
    private static readonly HashSet<string> LogFieldKeys = new(StringComparer.Ordinal)
    {
        "code", "generation", "exitCode", "layer", "contributionId",
    };
    /// <summary>
    /// Key names treated as secrets, compared case-insensitively. Callers also test a normalized
    /// form with underscores removed, so access_token matches accesstoken.
    /// </summary>
    private static readonly HashSet<string> SecretKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "authorization", "bearer", "token", "accesstoken", "refreshtoken", "password", "secret",
        "apikey", "cookie", "privatekey", "credential",
    };
    /// <summary>
    /// Header-like key names, rejected as header_forbidden.
    /// </summary>
    private static readonly HashSet<string> HeaderKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "headers", "header", "set-cookie", "setcookie",
    };
    /// <summary>
    /// Key names for bodies, prompts, inputs, outputs and stack traces. They are rejected as
    /// payload_forbidden wherever they appear in a request.
    /// </summary>
    private static readonly HashSet<string> PayloadKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "body", "eventbody", "payload", "prompt", "prompts", "transcript", "input", "output",
        "stack", "stacktrace",
    };
    /// <summary>
    /// Key names for filesystem locations, rejected as host_path_forbidden.
    /// </summary>
    private static readonly HashSet<string> PathKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "path", "filepath", "hostpath", "filename", "directory", "homedir",
    };
    /// <summary>
    /// Key names for personal data, rejected as pii_forbidden.
    /// </summary>
    private static readonly HashSet<string> PiiKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "email", "phone", "displayname", "fullname", "ssn", "address",
    };
    /// <summary>
    /// ABI negotiation codes that abort open. Any other failed negotiation is stored in the ABI
    /// snapshot, and open continues.
    /// </summary>
    private static readonly HashSet<string> AbiFailOpen = new(StringComparer.Ordinal)
    {
        "secret_in_request", "not_object", "unknown_field", "unknown_command", "fetch_forbidden",
        "missing_package", "unsafe_text", "invalid_digest", "invalid_package_id",
    };

    /// <summary>
    /// Package ids start with a lowercase letter or digit, followed by 1 to 127 letters, digits,
    /// dots or hyphens, so their length is 2 to 128. A single-character id fails.
    /// </summary>
    private static readonly Regex PackageIdPattern = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Application ids must start with app. followed by a tail shaped like a package id.
    /// </summary>
    private static readonly Regex AppIdPattern = new("^app\\.[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Pattern for account ids, which instance ids also use. It additionally allows underscores.
    /// </summary>
    private static readonly Regex AccountIdPattern = new("^[a-z0-9][a-z0-9._-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Contribution ids use the same shape as package ids.
    /// </summary>
    private static readonly Regex LocalIdPattern = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Actor ids additionally allow underscores and colons.
    /// </summary>
    private static readonly Regex ActorIdPattern = new("^[a-z0-9][a-z0-9._:-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Digests are sha256: followed by exactly 64 lowercase hex characters, so uppercase hex fails.
    /// </summary>
    private static readonly Regex DigestPattern = new("^sha256:[0-9a-f]{64}$", RegexOptions.Compiled);
    /// <summary>
    /// Permission ids need at least two dot-separated segments, and the first segment starts with a
    /// letter and is at least two characters long. For example, http.fetch passes and http fails.
    /// </summary>
    private static readonly Regex PermissionIdPattern = new("^[a-z][a-z0-9]+(\\.[a-z0-9]+)+$", RegexOptions.Compiled);
    /// <summary>
    /// Invocation ids are extinv_ followed by 1 to 64 characters, the first being a lowercase
    /// letter or digit.
    /// </summary>
    private static readonly Regex InvocationIdPattern = new("^extinv_[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.Compiled);
    /// <summary>
    /// Error and log codes are 1 to 64 characters and begin with a lowercase letter.
    /// </summary>
    private static readonly Regex ErrorCodePattern = new("^[a-z][a-z0-9._-]{0,63}$", RegexOptions.Compiled);
    /// <summary>
    /// Package versions are 1 to 64 characters. Open drops a version that fails this pattern
    /// instead of rejecting the request.
    /// </summary>
    private static readonly Regex VersionPattern = new("^[0-9A-Za-z][0-9A-Za-z.+_-]{0,63}$", RegexOptions.Compiled);
    /// <summary>
    /// Matches secret-shaped text anywhere in a string, ignoring case: several well-known API token
    /// prefixes, PEM private key headers, and bearer followed by a token.
    /// </summary>
    private static readonly Regex SecretShape = new("sk_live_[A-Za-z0-9]+|ghp_[A-Za-z0-9]+|github_pat_[A-Za-z0-9_]+|gho_[A-Za-z0-9]+|xox[baprs]-|-----BEGIN [A-Z ]+PRIVATE KEY-----|bearer\\s+[A-Za-z0-9._\\-]+", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches host-path-shaped text: a drive letter followed by a backslash, a Users, home or root
    /// directory segment, or a UNC share prefix.
    /// </summary>
    private static readonly Regex HostPath = new("[A-Za-z]:\\\\|(?:^|[\\\\/])(?:Users|home|root)[\\\\/]|\\\\\\\\[A-Za-z0-9._-]+\\\\", RegexOptions.Compiled);
    /// <summary>
    /// Matches email-shaped text anywhere in a string.
    /// </summary>
    private static readonly Regex Email = new("[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,}", RegexOptions.Compiled);
    /// <summary>
    /// Matches phone numbers in international form. A leading plus sign is required, so 555-1234
    /// alone does not match.
    /// </summary>
    private static readonly Regex Phone = new("\\+[0-9]{1,3}[-.\\s(]*[0-9]{2,4}[-.\\s)]*[0-9]{3,4}[-.\\s]*[0-9]{3,4}", RegexOptions.Compiled);

    // MARK: - Public structural entry

    /// <summary>Apply one diagnostics command to a fresh store.</summary>
    public static ExtensionDiagnosticsResult Apply(JsonElement document) =>
        Apply(new ExtensionDiagnosticsStore(), document);

    /// <summary>Replay a JSON array of diagnostics commands against one store.</summary>
    public static (ExtensionDiagnosticsStore Store, List<ExtensionDiagnosticsResult> Results, ExtensionDiagnosticsResult TerminalResult)
        ApplyScript(JsonElement document, ExtensionDiagnosticsStore? store = null)
    {
        // A store passed in by the caller lets several scripts build up state; without one, each
        // call starts from an empty store.
        store ??= new ExtensionDiagnosticsStore();
        if (document.ValueKind != JsonValueKind.Object)
        {
            var bad = Blocked("not_object", "/", "Diagnostics command must be an object.");
            return (store, [bad], bad);
        }
        var results = new List<ExtensionDiagnosticsResult>();
        // Each element is applied in order to the same store and every result is kept, so a
        // blocked step does not stop the steps after it from running.
        if (document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            foreach (var step in commands.EnumerateArray())
                results.Add(store.Apply(step));
        }
        else
        {
            results.Add(store.Apply(document));
        }
        // The terminal result is the last step's result. An empty commands array produces no
        // results, so a not_object result stands in as the terminal one.
        return (store, results, results.Count > 0 ? results[^1] : Blocked("not_object", "/", "Diagnostics command must be an object."));
    }

    // MARK: - Public store API

    public static ExtensionDiagnosticsResult Apply(ExtensionDiagnosticsStore store, JsonElement document)
    {
        // Checks run in a fixed order and the first failure wins. Nothing in the store changes
        // until they all pass, except for the crash command.
        if (document.ValueKind != JsonValueKind.Object)
            return Blocked("not_object", "/", "Diagnostics command must be an object.");
        // Only top-level keys are checked here. Nested objects are checked by their own readers.
        if (UnknownField(document, RequestKeys) is { } unknown)
            return ForbiddenOrUnknown(unknown, $"/{unknown}");

        // Walks every nested key and string value before the command name is read. For example, an
        // email address anywhere in the request yields pii_forbidden even when the command is
        // misspelled.
        if (ClassifySensitive(document) is { } sensitive)
            return sensitive;

        var command = Str(document, "command");
        if (command == null || !Commands.Contains(command))
            return Blocked("unknown_command", "/command", $"Unknown diagnostics command {command}.".Trim());

        // Crash injection and recovery are resolved before subject precedence so
        // a crashed store is recoverable as an operation instead of precedence-blocked.
        if (command == "crash")
        {
            // crash needs no principal or actor, and it still runs when the store is already
            // crashed.
            store.Crashed = true;
            return Ok("crashed", Obj(("storage", Storage), ("crashed", true)));
        }
        // While the store is crashed, every command except crash and recover is refused, inspect
        // included.
        if (store.Crashed && command != "recover")
            return Blocked("crash_pending", "/", "Store crashed; recover before further commands.");
        if (command == "recover")
            return Restore(store);

        if (!TryReadPrincipal(document, out var principal, out var principalError))
            return principalError!.Value;
        // A claimed handle must equal the hash of the principal's five ids. The digest is not part
        // of the handle.
        if (Str(document, "subjectHandle") is { } claimed && claimed != SubjectHandle(principal))
            return Blocked("isolation_violation", "/subjectHandle", "Diagnostics are scoped to account, application, package, contribution, and instance.");
        // The catalog is read on every command. An empty array makes every digest unknown.
        if (!TryReadCatalog(document, out var catalogEl, out var byDigest, out var catalogError))
            return catalogError!.Value;
        if (!TryAuthorizeCatalog(principal, byDigest, command, out var catalogAuth))
            return catalogAuth!.Value;

        if (ActorRequired.Contains(command))
        {
            // Every command except crash and recover reaches this point, so every one of them
            // needs a valid actor.
            if (!TryReadActor(document, out var actor, out var actorError))
                return actorError!.Value;
            if (!TryAuthorizeActor(command, actor, principal, out var actorAuth))
                return actorAuth!.Value;
            // Tracing and export also need a non-blank reason, which Audit copies onto the audit
            // record.
            if (OperatorOnly.Contains(command) || command == "trace")
            {
                var reason = Str(document, "reason");
                if (string.IsNullOrWhiteSpace(reason))
                    return Blocked("missing_reason", "/reason", "Export and tracing require an operator reason.");
            }
        }

        var observationTime = 0;
        // now is optional. When it is null or missing, the observation time stays 0. Strings,
        // fractions, values outside the int range and negative numbers are blocked.
        if (document.TryGetProperty("now", out var nowEl)
            && nowEl.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined
            && (nowEl.ValueKind != JsonValueKind.Number || !nowEl.TryGetInt32(out observationTime) || observationTime < 0))
            return Blocked("unknown_field", "/now", "now must be a non-negative integer.");

        // open is the only command that runs without an existing subject.
        if (command == "open")
            return Open(store, document, principal, catalogEl, observationTime);
        return WithSubject(store, command, document, principal, catalogEl, observationTime);
    }

    public static string SubjectHandle(string accountId, string applicationId, string packageId, string contributionId, string instanceId)
    {
        // Example: ids a1, app.x1, p1, c1 and i1 are hashed as the text v1|a1|app.x1|p1|c1|i1.
        // Equal ids always give the same handle, and the digest is not an input.
        var seed = Encoding.UTF8.GetBytes($"v1|{accountId}|{applicationId}|{packageId}|{contributionId}|{instanceId}");
        // Keeps the first 32 of the 64 hex characters of the SHA-256 result and lowercases them.
        return HandlePrefix + Convert.ToHexString(SHA256.HashData(seed)).Substring(0, 32).ToLowerInvariant();
    }

    public static bool GuestViewExposesSensitiveMaterial(JsonElement? value)
    {
        // A null element reports nothing. A string element is checked by its content, and any
        // other element by its raw JSON text. Keys are then walked by HasForbiddenExportKey.
        // Success runs this over every reply it builds.
        if (value == null) return false;
        var serialized = value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString() ?? "" : value.Value.GetRawText();
        if (serialized.Contains(SecretCanary, StringComparison.Ordinal)) return true;
        if (SecretShape.IsMatch(serialized) || HostPath.IsMatch(serialized) || Email.IsMatch(serialized) || Phone.IsMatch(serialized)) return true;
        return HasForbiddenExportKey(value.Value);
    }

    // MARK: - Handles

    private static string SubjectHandle(DiagnosticsPrincipal principal) =>
        SubjectHandle(principal.AccountId, principal.ApplicationId, principal.PackageId, principal.ContributionId, principal.InstanceId);

    // MARK: - Commands

    private static ExtensionDiagnosticsResult Restore(ExtensionDiagnosticsStore store)
    {
        // Rebuilds subjects and the identity index from the last checkpoint. When no checkpoint
        // exists yet, recover empties the store. Changes made since the last Snapshot, which runs
        // after each open and commit, are lost.
        var checkpoint = store.Checkpoint ?? new DiagnosticsCheckpoint();
        store.Subjects.Clear();
        foreach (var (handle, subject) in checkpoint.Subjects)
            store.Subjects[handle] = CloneSubject(subject);
        store.ByIdentity.Clear();
        foreach (var pair in checkpoint.ByIdentity)
            store.ByIdentity[pair.Key] = pair.Value;
        // The audit counter is restored together with the audit records it numbers.
        store.AuditSeq = checkpoint.AuditSeq;
        store.Crashed = false;
        return Ok("recovered", Obj(("storage", Storage), ("crashed", false), ("recovered", true)));
    }

    private static ExtensionDiagnosticsResult Open(
        ExtensionDiagnosticsStore store,
        JsonElement document,
        DiagnosticsPrincipal principal,
        JsonElement catalog,
        int now)
    {
        // The identity key joins the five ids with NUL characters. None of the id patterns allows
        // NUL, so different id tuples never produce the same key.
        var identity = IdentityKey(principal);
        // Reopening returns the existing subject as it is. Package, grants and health in the
        // request are ignored, and no audit record or checkpoint is written; only expectedRevision
        // is still checked.
        if (store.ByIdentity.TryGetValue(identity, out var existingHandle))
        {
            var existing = store.Subjects[existingHandle];
            if (!TryBindScope(existing, principal, out var scope))
                return scope!.Value;
            if (RevisionMismatch(document, existing))
                return Concurrent(existing);
            return Success(existing, "opened", Obj(("opened", true), ("reused", true)));
        }

        // ABI negotiation runs first, so a failing package is blocked before any health store is
        // built.
        if (!TryComposeAbi(document, principal, now, out var abi, out var abiError))
            return abiError!.Value;

        // A fresh health store is seeded with an open command acting as the host actor. That raw
        // command becomes the first entry of HealthCommands, which every later replay starts from.
        var healthStore = new ExtensionHealthStore();
        var baseHealth = HealthCommand("open", principal, catalog, HostActor(principal), now);
        var composed = ExtensionHealth.Apply(healthStore, baseHealth);
        // If the base health open fails, no subject is created.
        if (!composed.Ok)
            return Blocked("health_compose_failed", "/health", composed.Message ?? "Health subject could not be opened.");

        // Grants are optional. An absent or null grants key stores an empty list.
        if (!TryReadGrants(document, out var grants, out var grantsError))
            return grantsError!.Value;

        var healthCommands = new List<string> { baseHealth.GetRawText() };
        // Without health documents, the snapshot comes from the reply to the base open command.
        var snapshot = HealthGuestSnapshot(composed.Guest);
        if (document.TryGetProperty("health", out var rawHealth) && rawHealth.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            // Extra health documents are applied in order to the same health store. Each one is
            // appended to healthCommands when it succeeds.
            if (!TryApplyHealthDocuments(rawHealth, principal, catalog, healthStore, healthCommands, out snapshot, out var healthError))
                return healthError!.Value;
        }

        // The version is taken only from an object package. A malformed version is dropped quietly
        // instead of being blocked.
        var packageVersion = document.TryGetProperty("package", out var pkg) && pkg.ValueKind == JsonValueKind.Object
            ? Str(pkg, "version") : null;
        if (packageVersion != null && !VersionPattern.IsMatch(packageVersion))
            packageVersion = null;

        var handle = SubjectHandle(principal);
        var subject = new DiagnosticsSubjectState
        {
            AccountId = principal.AccountId,
            ApplicationId = principal.ApplicationId,
            PackageId = principal.PackageId,
            ContributionId = principal.ContributionId,
            InstanceId = principal.InstanceId,
            Handle = handle,
            Digest = principal.Digest,
            PackageVersion = packageVersion,
            Abi = abi!,
            HealthCommands = healthCommands,
            HealthSnapshot = snapshot,
            Grants = grants!,
            UpdatedAt = now,
        };
        // Open writes the subject and the identity index itself and then calls Audit and Snapshot,
        // but not Commit, so the new subject keeps its initial revision.
        store.Subjects[handle] = subject;
        store.ByIdentity[identity] = handle;
        Audit(store, subject, "open", document, now);
        Snapshot(store);
        return Success(subject, "opened", Obj(("opened", true), ("reused", false)));
    }

    private static ExtensionDiagnosticsResult WithSubject(
        ExtensionDiagnosticsStore store,
        string command,
        JsonElement document,
        DiagnosticsPrincipal principal,
        JsonElement catalog,
        int now)
    {
        // Looks the subject up by identity and rechecks scope, any claimed handle and any expected
        // revision before dispatching.
        var identity = IdentityKey(principal);
        if (!store.ByIdentity.TryGetValue(identity, out var handle))
            return Blocked("missing_subject", "/principal", "Diagnostics subject is not open.");
        var subject = store.Subjects[handle];
        if (!TryBindScope(subject, principal, out var scope))
            return scope!.Value;
        if (Str(document, "subjectHandle") is { } claimed && claimed != subject.Handle)
            return Blocked("isolation_violation", "/subjectHandle", "Diagnostics are scoped to account, application, package, contribution, and instance.");
        // expectedRevision is optional. When it is given as an integer it must equal the current
        // revision; for example, 3 against revision 4 yields concurrent_update.
        if (RevisionMismatch(document, subject))
            return Concurrent(subject);

        // inspect changes nothing, not even the audit trail, and it returns before the
        // crash-injection check.
        if (command == "inspect")
            return Success(subject, "inspected", Obj(("inspected", true)));

        // Crash injection stops before commit.
        if (CrashPoint(document))
        {
            // The store is flagged as crashed before any handler runs, so the subject is unchanged
            // and only recover clears the flag.
            store.Crashed = true;
            return Blocked("crash_injected", "/", "Command stopped before commit to simulate a crash.");
        }

        ExtensionDiagnosticsResult result;
        switch (command)
        {
            case "log":
                result = Log(store, document, subject, now);
                break;
            case "record-crash":
                result = RecordCrash(store, document, subject, now);
                break;
            case "error":
                result = RecordError(store, document, subject, now);
                break;
            case "grants":
                result = SetGrants(store, document, subject, now);
                break;
            case "health":
                result = ComposeHealth(store, document, principal, catalog, subject, now);
                break;
            case "trace":
                result = Trace(store, document, subject, now);
                break;
            case "export":
                result = ExportBundle(store, document, catalog, subject, now);
                break;
            default:
                result = Blocked("unknown_command", "/command", $"Unknown diagnostics command {command}.");
                break;
        }
        return result;
    }

    private static ExtensionDiagnosticsResult Log(
        ExtensionDiagnosticsStore store,
        JsonElement document,
        DiagnosticsSubjectState subject,
        int now)
    {
        // Checks run in this order: plane, event under that plane, level, tracing gate, invocation
        // id, fields, message, code. A failure at any step leaves the subject untouched.
        var plane = Str(document, "plane");
        if (plane == null || !Planes.Contains(plane))
            return Blocked("unknown_plane", "/plane", "Log plane must be host, sidecar, broker, or events.");
        var events = LifecycleEvents[plane];
        var ev = Str(document, "event");
        if (ev == null || !events.Contains(ev))
            return Blocked("unknown_event", "/event", $"Unknown {plane} lifecycle event.");
        var level = Str(document, "level") ?? "information";
        if (!Levels.Contains(level))
            return Blocked("unknown_level", "/level", "Unknown log level.");
        // debug and trace levels need tracing already turned on by the trace command.
        if (TraceLevels.Contains(level) && !subject.Tracing)
            return Blocked("tracing_required", "/level", "Debug and trace logs require opt-in tracing.");

        if (!TryReadInvocation(document, out var invocationId, out var invocationError))
            return invocationError!.Value;

        if (!TryReadLogFields(document, out var fields, out var fieldsError))
            return fieldsError!.Value;

        var message = (string?)null;
        // A message is optional. When given, it must be a string of at most 240 characters, and it
        // is kept only if tracing is on.
        if (document.TryGetProperty("message", out var messageElement)
            && messageElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            if (messageElement.ValueKind != JsonValueKind.String)
                return Blocked("unknown_field", "/message", "Log message must be a string.");
            message = messageElement.GetString()!;
            if (message.Length > MaxMessageLength)
                return Blocked("unknown_field", "/message", "Log message exceeds the bounded length.");
        }

        // Keep a well-formed code, otherwise use the event token.
        var code = Str(document, "code");
        // Example: code Bad_Code fails the pattern and becomes the event token. An absent code
        // stays null here and is replaced by the event when the record is built.
        if (code != null && !ErrorCodePattern.IsMatch(code))
            code = ev;
        // A code equal to a secret key word, such as token, matches the code pattern. Stored, it
        // would make the SecretIn scan block every later reply that lists this log, so it is
        // refused here.
        if (code != null && SecretKeys.Contains(code))
            return Blocked("secret_in_diagnostics", "/code", "Diagnostics payloads cannot contain secrets.");
        // LogSeq only grows, so sequence numbers keep counting after older records are trimmed.
        subject.LogSeq += 1;
        // Message and fields are stored only while tracing is on; otherwise the record gets an
        // empty fields object.
        subject.Logs.Add(new DiagnosticsLogRecord
        {
            Seq = subject.LogSeq,
            At = now,
            Plane = plane,
            Event = ev,
            Level = level,
            Code = code ?? ev,
            InvocationId = invocationId,
            Message = subject.Tracing ? message : null,
            Fields = subject.Tracing ? fields! : new JsonObject(),
        });
        // Example: with 65 records after an add, RemoveRange(0, 1) drops the oldest, leaving the
        // newest 64.
        if (subject.Logs.Count > LogLimit)
            subject.Logs.RemoveRange(0, subject.Logs.Count - LogLimit);

        Commit(store, subject, "log", document, now);
        return Success(subject, "logged", Obj(("logged", true), ("invocationId", invocationId), ("plane", plane)));
    }

    private static ExtensionDiagnosticsResult RecordCrash(
        ExtensionDiagnosticsStore store,
        JsonElement document,
        DiagnosticsSubjectState subject,
        int now)
    {
        // Every crash record needs an extinv_ correlation id. Generation defaults to 0, exit code
        // to 1, signal to trap, and the trap flag to true.
        if (!TryReadInvocation(document, out var invocationId, out var invocationError))
            return invocationError!.Value;

        var generation = 0;
        // generation is optional. When present and not null, it must be a non-negative int.
        if (document.TryGetProperty("generation", out var generationElement)
            && generationElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            && (generationElement.ValueKind != JsonValueKind.Number || !generationElement.TryGetInt32(out generation) || generation < 0))
        {
            return Blocked("unknown_field", "/generation", "Crash generation must be a non-negative integer.");
        }

        var exitCode = 1;
        // exitCode must be an integer from 0 to 255, so 256 or -1 is blocked.
        if (document.TryGetProperty("exitCode", out var exitElement)
            && exitElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            && (exitElement.ValueKind != JsonValueKind.Number || !exitElement.TryGetInt32(out exitCode) || exitCode < 0 || exitCode > 255))
        {
            return Blocked("unknown_field", "/exitCode", "Crash exitCode must be an integer 0-255.");
        }

        var signal = Str(document, "signal") ?? "trap";
        if (!CrashSignals.Contains(signal))
            return Blocked("unknown_field", "/signal", "Crash signal is unknown.");

        // trap is true unless the key holds the JSON value false. A string "false" or a null still
        // counts as true.
        var trap = !document.TryGetProperty("trap", out var trapElement)
            || trapElement.ValueKind != JsonValueKind.False;

        // Crashes are always recorded on the sidecar plane, with the subject's current digest.
        var record = new DiagnosticsCrashRecord
        {
            At = now,
            Plane = "sidecar",
            Generation = generation,
            ExitCode = exitCode,
            Signal = signal,
            Trap = trap,
            InvocationId = invocationId,
            Digest = subject.Digest,
        };
        // Crash holds the latest record for replies and bundles. A separate clone goes into the
        // bounded history, so the two never share an object.
        subject.Crash = record;
        subject.Crashes.Add(record.Clone());
        if (subject.Crashes.Count > CrashLimit)
            subject.Crashes.RemoveRange(0, subject.Crashes.Count - CrashLimit);

        Commit(store, subject, "record-crash", document, now);
        return Success(subject, "crash-recorded", Obj(("crashRecorded", true), ("invocationId", invocationId)));
    }

    private static ExtensionDiagnosticsResult RecordError(
        ExtensionDiagnosticsStore store,
        JsonElement document,
        DiagnosticsSubjectState subject,
        int now)
    {
        // An error record needs an invocation id and a well-formed code, and its plane defaults to
        // host. Unlike Log, a malformed code is blocked instead of replaced.
        if (!TryReadInvocation(document, out var invocationId, out var invocationError))
            return invocationError!.Value;

        var plane = Str(document, "plane") ?? "host";
        if (!Planes.Contains(plane))
            return Blocked("unknown_plane", "/plane", "Error plane must be host, sidecar, broker, or events.");
        var code = Str(document, "code");
        if (code == null || !ErrorCodePattern.IsMatch(code))
            return Blocked("unknown_field", "/code", "Error code must be a bounded token.");
        // A code equal to a secret key word is refused here for the same reason as in Log: once
        // stored, it would trip the SecretIn scan on every later reply.
        if (SecretKeys.Contains(code))
            return Blocked("secret_in_diagnostics", "/code", "Diagnostics payloads cannot contain secrets.");

        subject.Errors.Add(new DiagnosticsErrorRecord
        {
            At = now,
            Plane = plane,
            Code = code,
            InvocationId = invocationId,
        });
        // Keeps only the newest 16 errors.
        if (subject.Errors.Count > ErrorLimit)
            subject.Errors.RemoveRange(0, subject.Errors.Count - ErrorLimit);

        Commit(store, subject, "error", document, now);
        return Success(subject, "error-recorded", Obj(("errorRecorded", true), ("invocationId", invocationId)));
    }

    private static ExtensionDiagnosticsResult SetGrants(
        ExtensionDiagnosticsStore store,
        JsonElement document,
        DiagnosticsSubjectState subject,
        int now)
    {
        // Replaces the whole grant list. A request without grants clears the list, because
        // TryReadGrants returns an empty list for a missing key.
        if (!TryReadGrants(document, out var grants, out var grantsError))
            return grantsError!.Value;

        subject.Grants = grants!;
        Commit(store, subject, "grants", document, now);
        return Success(subject, "grants-set", Obj(("grantsSet", true)));
    }

    private static ExtensionDiagnosticsResult ComposeHealth(
        ExtensionDiagnosticsStore store,
        JsonElement document,
        DiagnosticsPrincipal principal,
        JsonElement catalog,
        DiagnosticsSubjectState subject,
        int now)
    {
        // A health key is required here, unlike on open.
        if (!document.TryGetProperty("health", out var raw)
            || raw.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return Blocked("unknown_field", "/health", "Health composition requires a 15-06 command.");
        }
        // If any document acts as operator, whether by an explicit actor or by the inspect,
        // clear-quarantine and retry default, the whole batch is rejected before anything is
        // applied.
        if (HealthRunsAsOperator(raw))
            return Blocked("unauthorized", "/health", "Health commands cannot run with operator authority.");
        // The health store is not kept between commands. It is rebuilt by replaying every stored
        // raw command, and the new documents are then applied on top.
        var healthStore = ReplayHealth(subject.HealthCommands);
        var healthCount = subject.HealthCommands.Count;
        if (!TryApplyHealthDocuments(raw, principal, catalog, healthStore, subject.HealthCommands, out var snapshot, out var error))
        {
            // Undoes partial appends. Example: with 3 stored commands and a batch of 2 whose
            // second fails, the first was appended, so RemoveRange(3, 1) brings the list back to
            // 3.
            subject.HealthCommands.RemoveRange(healthCount, subject.HealthCommands.Count - healthCount);
            return error!.Value;
        }
        subject.HealthSnapshot = snapshot;

        Commit(store, subject, "health", document, now);
        return Success(subject, "health-composed", Obj(("healthComposed", true)));
    }

    private static bool HealthRunsAsOperator(JsonElement raw)
    {
        // Non-object documents are skipped here; TryApplyHealthDocuments rejects them later. An
        // explicit actor's kind decides; without one, the same defaulting as
        // TryApplyHealthDocuments applies.
        var documents = raw.ValueKind == JsonValueKind.Array
            ? raw.EnumerateArray().ToArray()
            : new[] { raw };
        foreach (var document in documents)
        {
            if (document.ValueKind != JsonValueKind.Object)
                continue;
            var command = Str(document, "command");
            var kind = document.TryGetProperty("actor", out var actorEl) && actorEl.ValueKind == JsonValueKind.Object
                ? Str(actorEl, "kind")
                : (command == "inspect" || command == "clear-quarantine" || command == "retry" ? "operator" : "host");
            if (kind == "operator")
                return true;
        }
        return false;
    }

    private static ExtensionDiagnosticsResult Trace(
        ExtensionDiagnosticsStore store,
        JsonElement document,
        DiagnosticsSubjectState subject,
        int now)
    {
        // enabled must be a JSON boolean. reused is true when the request leaves the flag as it
        // was. The command still bumps the revision and records reused on the audit entry.
        if (!document.TryGetProperty("enabled", out var value)
            || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return Blocked("unknown_field", "/enabled", "Tracing requires enabled true or false.");
        var enabled = value.ValueKind == JsonValueKind.True;
        var reused = subject.Tracing == enabled;
        subject.Tracing = enabled;
        // Turning tracing off removes verbose material from future diagnostics
        // without erasing bounded lifecycle history.
        if (!enabled)
        {
            // Messages and fields already stored are wiped, so turning tracing back on does not
            // restore them.
            foreach (var log in subject.Logs)
            {
                log.Message = null;
                log.Fields = new JsonObject();
            }
        }
        Commit(store, subject, "trace", document, now, reused);
        return Success(subject, enabled ? "tracing-enabled" : "tracing-disabled", Obj(("tracing", enabled), ("reused", reused)));
    }

    private static ExtensionDiagnosticsResult ExportBundle(
        ExtensionDiagnosticsStore store,
        JsonElement document,
        JsonElement catalog,
        DiagnosticsSubjectState subject,
        int now)
    {
        // Replays health and then inspects it under a fixed operator actor, not the caller's
        // actor. The snapshot is refreshed only when inspect succeeds; otherwise the previous
        // snapshot is exported.
        var healthStore = ReplayHealth(subject.HealthCommands);
        var exportActor = Obj(("actorId", "ops.ada"), ("kind", "operator"));
        var inspect = HealthCommand(
            "inspect",
            new DiagnosticsPrincipal(
                subject.AccountId, subject.ApplicationId, subject.PackageId,
                subject.ContributionId, subject.InstanceId, subject.Digest),
            catalog,
            exportActor,
            now);
        var health = ExtensionHealth.Apply(healthStore, inspect);
        if (health.Ok)
            subject.HealthSnapshot = HealthGuestSnapshot(health.Guest);

        // Commit runs before the bundle is built, so the export is in the audit trail and
        // checkpoint even though the bundle has no audit section.
        Commit(store, subject, "export", document, now);
        var bundle = SupportBundle(subject, now);
        return Success(subject, "exported", Obj(("exported", true), ("bundle", bundle)));
    }

    private static void Commit(
        ExtensionDiagnosticsStore store,
        DiagnosticsSubjectState subject,
        string command,
        JsonElement document,
        int now,
        bool reused = false)
    {
        // Every handler change ends here: the revision goes up by one, the timestamp and last
        // command are set, one audit record is added, and the store is fully checkpointed.
        // Snapshot clones every subject, so each commit costs time in proportion to the whole
        // store.
        subject.Revision += 1;
        subject.UpdatedAt = now;
        subject.LastCommand = command;
        Audit(store, subject, command, document, now, ok: true, reused: reused);
        Snapshot(store);
    }

    private static void Audit(
        ExtensionDiagnosticsStore store,
        DiagnosticsSubjectState subject,
        string command,
        JsonElement document,
        int now,
        bool ok = true,
        bool reused = false)
    {
        // AuditSeq is shared by all subjects in the store, so the sequence numbers within one
        // subject can have gaps.
        store.AuditSeq++;
        // Actor id, kind and reason are copied from the request as given. When actor is missing or
        // not an object, the element keeps its default kind and both actor values stay null.
        var actorId = document.TryGetProperty("actor", out var actor) && actor.ValueKind == JsonValueKind.Object
            ? Str(actor, "actorId") : null;
        var actorKind = actor.ValueKind == JsonValueKind.Object ? Str(actor, "kind") : null;
        subject.Audit.Add(new DiagnosticsAuditRecord
        {
            Seq = store.AuditSeq,
            At = now,
            Command = command,
            ActorId = actorId,
            ActorKind = actorKind,
            Reason = Str(document, "reason"),
            Ok = ok,
            Reused = reused,
            Handle = subject.Handle,
        });
        // Keeps only the newest 32 audit records on the subject.
        if (subject.Audit.Count > AuditLimit)
            subject.Audit.RemoveRange(0, subject.Audit.Count - AuditLimit);
    }

    // MARK: - ABI

    private static bool TryComposeAbi(
        JsonElement request,
        DiagnosticsPrincipal principal,
        int now,
        out JsonObject? snapshot,
        out ExtensionDiagnosticsResult? error)
    {
        // Starts from the host's advertised runner protocol, runtime version, requirement and
        // manifest schema, with outcome and code null and mayExecute false. Without a package key,
        // these defaults are the result and open proceeds.
        var advertised = ExtensionAbiCompatibility.AdvertisedHost();
        snapshot = new JsonObject
        {
            ["storage"] = Storage,
            ["packageId"] = principal.PackageId,
            ["digest"] = principal.Digest,
            ["version"] = (JsonNode?)null,
            ["witWorld"] = (JsonNode?)null,
            ["runnerProtocol"] = advertised["runnerProtocol"]!.GetValue<int>(),
            ["wasmtime"] = advertised["wasmtime"]!.GetValue<string>(),
            ["wasmtimeRequirement"] = advertised["wasmtimeRequirement"]!.GetValue<string>(),
            ["manifestSchema"] = advertised["manifestSchema"]!.GetValue<int>(),
            ["outcome"] = (JsonNode?)null,
            ["code"] = (JsonNode?)null,
            ["mayExecute"] = false,
        };
        error = null;
        if (!request.TryGetProperty("package", out var pkg) || pkg.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return true;
        }
        // The package is copied into a negotiate request together with the caller's account and
        // application and the command's observation time.
        var abi = ExtensionAbiCompatibility.Validate(El(new JsonObject
        {
            ["command"] = "negotiate",
            ["package"] = JsonNode.Parse(pkg.GetRawText()),
            ["caller"] = new JsonObject
            {
                ["accountId"] = principal.AccountId,
                ["applicationId"] = principal.ApplicationId,
            },
            ["now"] = now,
        }));
        // Only failures listed in AbiFailOpen stop open, with secret_in_request renamed to
        // secret_in_diagnostics. Any other failure falls through and is stored with its outcome
        // and code.
        if (!abi.Ok && abi.Code != null && AbiFailOpen.Contains(abi.Code))
        {
            var code = abi.Code == "secret_in_request" ? "secret_in_diagnostics" : abi.Code;
            error = Blocked(code, abi.Pointer ?? "/package", abi.Message ?? "Package ABI request is invalid.");
            return false;
        }
        // version comes from the request's package. witWorld prefers the negotiation reply and
        // falls back to the package.
        snapshot["version"] = Str(pkg, "version");
        snapshot["witWorld"] = abi.Guest.HasValue && abi.Guest.Value.TryGetProperty("witWorld", out var world)
            ? world.GetString() : Str(pkg, "witWorld");
        // Values in the negotiation reply override the principal and advertised defaults one field
        // at a time, and only when present with the expected type.
        if (abi.Guest.HasValue)
        {
            var guest = abi.Guest.Value;
            if (guest.TryGetProperty("packageId", out var pid) && pid.ValueKind == JsonValueKind.String)
                snapshot["packageId"] = pid.GetString();
            if (guest.TryGetProperty("digest", out var digest) && digest.ValueKind == JsonValueKind.String)
                snapshot["digest"] = digest.GetString();
            if (guest.TryGetProperty("runnerProtocol", out var protocol) && protocol.TryGetInt32(out var proto))
                snapshot["runnerProtocol"] = proto;
            if (guest.TryGetProperty("wasmtime", out var tag) && tag.ValueKind == JsonValueKind.String)
                snapshot["wasmtime"] = tag.GetString();
        }
        snapshot["outcome"] = abi.Outcome;
        snapshot["code"] = abi.Code;
        snapshot["mayExecute"] = abi.MayExecute;
        return true;
    }

    // MARK: - Health

    private static bool TryApplyHealthDocuments(
        JsonElement raw,
        DiagnosticsPrincipal principal,
        JsonElement catalog,
        ExtensionHealthStore healthStore,
        List<string> commands,
        out JsonObject? snapshot,
        out ExtensionDiagnosticsResult? error)
    {
        // Accepts a single object or an array. Each document becomes a health request bound to the
        // principal and catalog; on success its raw request is appended to commands and the
        // snapshot is taken from its reply, so the last document wins. The first failure stops the
        // loop, and earlier appends stay in commands.
        snapshot = new JsonObject();
        error = null;
        var documents = raw.ValueKind == JsonValueKind.Array
            ? raw.EnumerateArray().ToArray()
            : new[] { raw };
        foreach (var document in documents)
        {
            // A non-object entry fails the whole batch.
            if (document.ValueKind != JsonValueKind.Object)
            {
                error = Blocked("not_object", "/health", "Health composition requires a 15-06 command object.");
                return false;
            }
            var command = Str(document, "command");
            // An explicit actor is copied. Otherwise inspect, clear-quarantine and retry run as a
            // fixed operator, and every other command runs as the host actor for the principal.
            var actor = document.TryGetProperty("actor", out var actorEl) && actorEl.ValueKind == JsonValueKind.Object
                ? JsonNode.Parse(actorEl.GetRawText())!.AsObject()
                : (command == "inspect" || command == "clear-quarantine" || command == "retry"
                    ? Obj(("actorId", "ops.ada"), ("kind", "operator"))
                    : HostActor(principal));
            // Each document's own integer now is used, defaulting to 0. The outer command's
            // observation time is not passed through.
            var now = document.TryGetProperty("now", out var nowEl) && nowEl.ValueKind == JsonValueKind.Number && nowEl.TryGetInt32(out var nowInt)
                ? nowInt : 0;
            var request = HealthCommand(command ?? "", principal, catalog, actor, now, document);
            var result = ExtensionHealth.Apply(healthStore, request);
            if (!result.Ok)
            {
                // secret_in_health is reported as secret_in_diagnostics. Any other health failure
                // becomes health_compose_failed, keeping its pointer and message.
                var code = result.Code == "secret_in_health" ? "secret_in_diagnostics" : "health_compose_failed";
                error = Blocked(code, result.Pointer ?? "/health", result.Message ?? "Health composition failed.");
                return false;
            }
            commands.Add(request.GetRawText());
            snapshot = HealthGuestSnapshot(result.Guest);
        }
        return true;
    }

    private static JsonElement HealthCommand(
        string command,
        DiagnosticsPrincipal principal,
        JsonElement catalog,
        JsonObject actor,
        int now,
        JsonElement? extra = null)
    {
        // Principal ids and digest always come from the caller, never from the document, and the
        // catalog is copied in full. The actor is deep-cloned because a JsonNode can belong to
        // only one parent.
        var node = new JsonObject
        {
            ["command"] = command,
            ["principal"] = new JsonObject
            {
                ["accountId"] = principal.AccountId,
                ["applicationId"] = principal.ApplicationId,
                ["packageId"] = principal.PackageId,
                ["contributionId"] = principal.ContributionId,
                ["instanceId"] = principal.InstanceId,
                ["digest"] = principal.Digest,
            },
            ["catalog"] = JsonNode.Parse(catalog.GetRawText())!,
            ["actor"] = actor.DeepClone(),
            ["now"] = now,
        };
        if (extra is { ValueKind: JsonValueKind.Object } payload)
        {
            // Only these keys are copied from the document. Any others, such as a principal or
            // catalog inside a health document, are dropped.
            foreach (var key in new[] { "layer", "status", "failureKind", "detail", "cursor", "event", "reason", "targetDigest", "expectedRevision" })
            {
                if (payload.TryGetProperty(key, out var value))
                    node[key] = JsonNode.Parse(value.GetRawText());
            }
        }
        return El(node);
    }

    private static ExtensionHealthStore ReplayHealth(List<string> commands)
    {
        // Applies each stored raw command to a new health store in order and ignores the results,
        // since each command was accepted when it was first applied.
        var healthStore = new ExtensionHealthStore();
        foreach (var raw in commands)
        {
            var parsed = JsonDocument.Parse(raw);
            // Each parsed document is disposed once its command has been applied.
            using (parsed)
            {
                ExtensionHealth.Apply(healthStore, parsed.RootElement);
            }
        }
        return healthStore;
    }

    /// <summary>
    /// `health` object for guest payloads and bundles from an `inspect`
    /// guest, normalized to `{layers, storage, status, quarantined, disabled,
    /// digest, generation}`.
    /// </summary>
    private static JsonObject HealthGuestSnapshot(JsonElement? guest)
    {
        // Every layer listed by ExtensionHealth.Layers gets an entry. A layer missing from the
        // guest, or a null guest, stays unknown with no failure and sticky false.
        var layers = new JsonObject();
        foreach (var layer in ExtensionHealth.Layers)
        {
            var state = new JsonObject
            {
                ["status"] = "unknown",
                ["failureKind"] = (JsonNode?)null,
                ["code"] = (JsonNode?)null,
                ["sticky"] = false,
            };
            if (guest != null && guest.Value.TryGetProperty("layers", out var layers15)
                && layers15.TryGetProperty(layer, out var info))
            {
                // A present layer status is copied as is. failureKind and code are copied only
                // when they are strings.
                state["status"] = info.TryGetProperty("status", out var layerStatus) ? layerStatus.GetString() : "unknown";
                state["failureKind"] = info.TryGetProperty("failureKind", out var kind) && kind.ValueKind == JsonValueKind.String ? kind.GetString() : null;
                state["code"] = info.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String ? code.GetString() : null;
                state["sticky"] = info.TryGetProperty("sticky", out var sticky) && sticky.ValueKind == JsonValueKind.True;
            }
            layers[layer] = state;
        }
        // Missing top-level values fall back to the storage label, status unknown, false flags, a
        // null digest and generation 0.
        var dto = new JsonObject
        {
            ["storage"] = guest != null && guest.Value.TryGetProperty("storage", out var storage) ? storage.GetString() : Storage,
            ["status"] = guest != null && guest.Value.TryGetProperty("status", out var status) ? status.GetString() : "unknown",
            ["quarantined"] = guest != null && guest.Value.TryGetProperty("quarantined", out var q) && q.ValueKind == JsonValueKind.True,
            ["disabled"] = guest != null && guest.Value.TryGetProperty("disabled", out var d) && d.ValueKind == JsonValueKind.True,
            ["digest"] = guest != null && guest.Value.TryGetProperty("digest", out var digest) ? digest.GetString() : null,
            ["generation"] = guest != null && guest.Value.TryGetProperty("generation", out var gen) && gen.TryGetInt32(out var g) ? g : 0,
        };
        dto["layers"] = layers;
        return dto;
    }

    // MARK: - Support bundle

    private static JsonObject SupportBundle(DiagnosticsSubjectState subject, int now)
    {
        // Unlike the guest view, the bundle includes the crash signal and digest, and it leaves
        // out the audit trail and the revision.
        var payload = new JsonObject
        {
            ["storage"] = Storage,
            ["handle"] = subject.Handle,
            ["package"] = new JsonObject
            {
                ["packageId"] = subject.PackageId,
                ["digest"] = subject.Digest,
                ["version"] = subject.PackageVersion,
            },
            ["abi"] = JsonNode.Parse(subject.Abi.ToJsonString())!.AsObject(),
            ["health"] = JsonNode.Parse(subject.HealthSnapshot.ToJsonString())!.AsObject(),
            ["grants"] = GrantArray(subject.Grants),
            ["errors"] = ErrorArray(subject.Errors),
            ["crash"] = CrashNode(subject.Crash),
            ["logs"] = LogArray(subject.Logs, subject.Tracing),
            ["tracing"] = subject.Tracing,
            ["correlation"] = Correlate(subject),
            ["redaction"] = RedactionNode(),
            ["exportedAt"] = now,
        };
        // The id is the first 32 hex characters of a SHA-256 over the canonical payload.
        // exportedAt is part of that payload, so exporting the same state at a different time
        // gives a different id.
        var bundleId = BundlePrefix + Sha256Hex(Canonical(payload)).Substring(0, 32);
        // bundleId is inserted first. The payload nodes are then deep-cloned in, because they
        // already belong to payload.
        var bundle = new JsonObject { ["bundleId"] = bundleId };
        foreach (var kv in payload)
            bundle[kv.Key] = kv.Value?.DeepClone();
        return bundle;
    }

    // MARK: - Guest view

    private static JsonObject GuestView(DiagnosticsSubjectState subject, JsonObject extra)
    {
        // Builds the reply from the subject's current state: it includes the audit trail but not
        // the crash signal or digest. ABI and health are re-parsed copies, so the subject's own
        // nodes never get attached to a reply.
        var @base = new JsonObject
        {
            ["handle"] = subject.Handle,
            ["storage"] = Storage,
            ["digest"] = subject.Digest,
            ["packageId"] = subject.PackageId,
            ["revision"] = subject.Revision,
            ["tracing"] = subject.Tracing,
            ["package"] = new JsonObject
            {
                ["packageId"] = subject.PackageId,
                ["digest"] = subject.Digest,
                ["version"] = subject.PackageVersion,
            },
            ["abi"] = JsonNode.Parse(subject.Abi.ToJsonString())!.AsObject(),
            ["health"] = JsonNode.Parse(subject.HealthSnapshot.ToJsonString())!.AsObject(),
            ["grants"] = GrantArray(subject.Grants),
            ["errors"] = ErrorArray(subject.Errors),
            ["crash"] = CrashNode(subject.Crash, includeDigest: false),
            ["logs"] = LogArray(subject.Logs, subject.Tracing),
            ["correlation"] = Correlate(subject),
            ["redaction"] = RedactionNode(),
            ["audit"] = AuditArray(subject.Audit),
        };
        // A key in extra replaces a base key of the same name.
        foreach (var kv in extra)
            @base[kv.Key] = kv.Value?.DeepClone();
        return @base;
    }

    private static JsonArray GrantArray(List<DiagnosticsGrantRecord> grants)
    {
        // Grants are listed in stored order with all three fields.
        var array = new JsonArray();
        foreach (var grant in grants)
        {
            array.Add(new JsonObject
            {
                ["permissionId"] = grant.PermissionId,
                ["status"] = grant.Status,
                ["family"] = grant.Family,
            });
        }
        return array;
    }

    private static JsonArray ErrorArray(List<DiagnosticsErrorRecord> errors)
    {
        // Errors are listed oldest first, at most 16.
        var array = new JsonArray();
        foreach (var error in errors)
        {
            array.Add(new JsonObject
            {
                ["at"] = error.At,
                ["plane"] = error.Plane,
                ["code"] = error.Code,
                ["invocationId"] = error.InvocationId,
            });
        }
        return array;
    }

    private static JsonNode? CrashNode(DiagnosticsCrashRecord? crash, bool includeDigest = true)
    {
        // No crash yet yields JSON null. includeDigest also controls signal, so guest views omit
        // both.
        if (crash == null)
            return null;
        var node = new JsonObject
        {
            ["at"] = crash.At,
            ["plane"] = crash.Plane,
            ["generation"] = crash.Generation,
            ["exitCode"] = crash.ExitCode,
            ["trap"] = crash.Trap,
            ["invocationId"] = crash.InvocationId,
        };
        if (includeDigest)
        {
            node["signal"] = crash.Signal;
            node["digest"] = crash.Digest;
        }
        return node;
    }

    private static JsonArray LogArray(List<DiagnosticsLogRecord> logs, bool tracing)
    {
        // The base fields are always emitted. Callers pass the subject's current tracing flag.
        var array = new JsonArray();
        foreach (var log in logs)
        {
            var node = new JsonObject
            {
                ["seq"] = log.Seq,
                ["at"] = log.At,
                ["plane"] = log.Plane,
                ["event"] = log.Event,
                ["level"] = log.Level,
                ["code"] = log.Code,
                ["invocationId"] = log.InvocationId,
            };
            // message/fields are tracing-only; default diagnostics stay bounded.
            if (tracing && log.Message != null)
                node["message"] = log.Message;
            // Fields are re-parsed so the stored object is not attached to the reply.
            if (tracing && log.Fields.Count > 0)
                node["fields"] = JsonNode.Parse(log.Fields.ToJsonString());
            array.Add(node);
        }
        return array;
    }

    private static JsonArray Correlate(DiagnosticsSubjectState subject)
    {
        // invocationId -> planes, in insertion order of seen invocations.
        var byId = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Records each plane once per id, in first-seen order, and skips empty ids.
        void Remember(string? invocationId, string plane)
        {
            if (string.IsNullOrEmpty(invocationId)) return;
            if (!byId.TryGetValue(invocationId, out var planes))
            {
                planes = new List<string>();
                byId[invocationId] = planes;
            }
            if (!planes.Contains(plane)) planes.Add(plane);
        }
        // Example: a host log and a broker error both with extinv_a, plus a crash with extinv_a,
        // give one entry with planes host, broker, sidecar.
        foreach (var log in subject.Logs) Remember(log.InvocationId, log.Plane);
        foreach (var error in subject.Errors) Remember(error.InvocationId, error.Plane);
        if (subject.Crash != null) Remember(subject.Crash.InvocationId, subject.Crash.Plane);

        var array = new JsonArray();
        foreach (var (invocationId, planes) in byId)
        {
            var planeArray = new JsonArray();
            foreach (var plane in planes) planeArray.Add(plane);
            array.Add(new JsonObject
            {
                ["invocationId"] = invocationId,
                ["planes"] = planeArray,
            });
        }
        return array;
    }

    /// <summary>
    /// The handle stored on each audit record is not emitted.
    /// </summary>
    private static JsonArray AuditArray(List<DiagnosticsAuditRecord> audit)
    {
        var array = new JsonArray();
        foreach (var record in audit)
        {
            array.Add(new JsonObject
            {
                ["seq"] = record.Seq,
                ["at"] = record.At,
                ["command"] = record.Command,
                ["actorId"] = record.ActorId,
                ["actorKind"] = record.ActorKind,
                ["reason"] = record.Reason,
                ["ok"] = record.Ok,
                ["reused"] = record.Reused,
            });
        }
        return array;
    }

    private static JsonObject RedactionNode()
    {
        // A fixed list of withheld categories; it is not computed from the data.
        return new JsonObject
        {
            ["status"] = "redacted",
            ["withheld"] = new JsonArray("credentials", "http-headers", "host-paths", "event-bodies", "prompts", "pii"),
        };
    }

    // MARK: - Observations

    private static ExtensionDiagnosticsResult Success(
        DiagnosticsSubjectState subject,
        string status,
        JsonObject extra)
    {
        // Both scanners run over the finished reply. On any hit, blocked is returned instead of
        // the reply.
        var guest = El(GuestView(subject, extra));
        if (ContainsSecret(guest) || GuestViewExposesSensitiveMaterial(guest))
            return Blocked("secret_in_diagnostics", "/guest", "Diagnostics payloads cannot contain secrets or user material.");
        JsonElement? bundle = null;
        // An exported bundle is also returned in the result's own bundle slot.
        if (extra.TryGetPropertyValue("bundle", out var extraBundle) && extraBundle != null)
            bundle = El(extraBundle);
        // reused comes from the boolean in extra, which reopen and trace set.
        var reused = extra.TryGetPropertyValue("reused", out var extraReused) && extraReused is JsonValue v && v.GetValue<bool>();
        return new ExtensionDiagnosticsResult(true, status, null, null, null, guest, subject.Handle, bundle, reused);
    }

    /// <summary>
    /// Used for the crash and recover replies, which carry no subject handle.
    /// </summary>
    private static ExtensionDiagnosticsResult Ok(string status, JsonObject? guest = null) =>
        new(true, status, null, null, null, guest != null ? El(guest) : null, null, null, false);

    /// <summary>
    /// Every rejection has status blocked with a code, a JSON pointer and a message, and carries no
    /// reply or handle.
    /// </summary>
    private static ExtensionDiagnosticsResult Blocked(string code, string pointer, string message) =>
        new(false, "blocked", code, pointer, message, null, null, null, false);

    /// <summary>
    /// The message reports the current revision, so a caller can retry with the right
    /// expectedRevision.
    /// </summary>
    private static ExtensionDiagnosticsResult Concurrent(DiagnosticsSubjectState subject) =>
        Blocked("concurrent_update", "/expectedRevision", $"Revision {subject.Revision} does not match expected revision.");

    /// <summary>
    /// An expectedRevision that is not an integer, such as a string, is ignored instead of
    /// rejected.
    /// </summary>
    private static bool RevisionMismatch(JsonElement document, DiagnosticsSubjectState subject) =>
        document.TryGetProperty("expectedRevision", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var expected) && expected != subject.Revision;

    private static bool CrashPoint(JsonElement document)
    {
        if (!document.TryGetProperty("injectCrash", out var value))
            return false;
        // Only true or "before-commit" trigger the injected crash. Any other value, including
        // false, runs normally.
        return value.ValueKind == JsonValueKind.True || (value.ValueKind == JsonValueKind.String && value.GetString() == "before-commit");
    }

    // MARK: - Binding

    private static bool TryBindScope(
        DiagnosticsSubjectState subject,
        DiagnosticsPrincipal principal,
        out ExtensionDiagnosticsResult? error)
    {
        // Compares the five ids but not the digest, so a later command with another digest that
        // the catalog maps to the same package still reaches this subject.
        error = null;
        if (subject.AccountId != principal.AccountId ||
            subject.ApplicationId != principal.ApplicationId ||
            subject.PackageId != principal.PackageId ||
            subject.ContributionId != principal.ContributionId ||
            subject.InstanceId != principal.InstanceId)
        {
            error = Blocked("isolation_violation", "/principal", "Diagnostics are scoped to account, application, package, contribution, and instance.");
            return false;
        }
        return true;
    }

    private static bool TryAuthorizeCatalog(
        DiagnosticsPrincipal principal,
        Dictionary<string, (string Id, string Status)> byDigest,
        string command,
        out ExtensionDiagnosticsResult? result)
    {
        result = null;
        // The principal's digest must be listed in the catalog.
        if (!byDigest.TryGetValue(principal.Digest, out var entry))
        {
            result = Blocked("unknown_digest", "/principal/digest", "Digest is not in the closed catalog.");
            return false;
        }
        // The catalog entry's package id must equal the principal's, so a digest cannot be
        // borrowed from another package.
        if (entry.Id != principal.PackageId)
        {
            result = Blocked("isolation_violation", "/principal/digest", "Diagnostics are scoped to account, application, package, contribution, and instance.");
            return false;
        }
        // A revoked or yanked digest can still be inspected or exported, but every other command
        // is refused.
        if (entry.Status is "revoked" or "yanked" && command is not "inspect" and not "export")
        {
            result = Blocked("package_revoked", "/principal/digest", "Digest is revoked and cannot accept new diagnostics.");
            return false;
        }
        return true;
    }

    private static bool TryAuthorizeActor(string command, DiagnosticsActor actor, DiagnosticsPrincipal principal, out ExtensionDiagnosticsResult? result)
    {
        result = null;
        // Rules, first failure wins: guest is always refused; trace and export need operator; open
        // needs host or operator; lifecycle observations and health refuse operator.
        if (actor.Kind == "guest")
        {
            result = Blocked("unauthorized", "/actor/kind", "Guest actors cannot inspect or export diagnostics.");
            return false;
        }
        if (OperatorOnly.Contains(command) && actor.Kind != "operator")
        {
            result = Blocked("unauthorized", "/actor/kind", "Export and tracing require an operator actor.");
            return false;
        }
        if (command == "open" && actor.Kind is not ("operator" or "host"))
        {
            result = Blocked("unauthorized", "/actor/kind", "Opening diagnostics requires a host or operator actor.");
            return false;
        }
        if ((command == "log" || command == "record-crash" || command == "error" || command == "health")
            && actor.Kind == "operator")
        {
            result = Blocked("unauthorized", "/actor/kind", "Lifecycle observations must come from the host or extension.");
            return false;
        }
        // Scope ids on host and extension actors are optional, and only the ones supplied must
        // match the principal. Operator actors skip these checks.
        if (actor.Kind is "extension" or "host")
        {
            if (actor.AccountId != null && actor.AccountId != principal.AccountId)
            {
                result = Blocked("unauthorized", "/actor/accountId", "Actor is not authorized for this account.");
                return false;
            }
            if (actor.ApplicationId != null && actor.ApplicationId != principal.ApplicationId)
            {
                result = Blocked("unauthorized", "/actor/applicationId", "Actor is not authorized for this application.");
                return false;
            }
            if (actor.PackageId != null && actor.PackageId != principal.PackageId)
            {
                result = Blocked("unauthorized", "/actor/packageId", "Actor is not authorized for this package.");
                return false;
            }
        }
        return true;
    }

    // MARK: - Readers

    private static bool TryReadPrincipal(JsonElement document, out DiagnosticsPrincipal principal, out ExtensionDiagnosticsResult? error)
    {
        principal = default;
        error = null;
        // All six values are required and are checked in a fixed order; the first failure is
        // reported.
        if (!document.TryGetProperty("principal", out var p) || p.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("missing_principal", "/principal", "Principal account, application, package, contribution, instance, and digest are required.");
            return false;
        }
        if (UnknownField(p, PrincipalKeys) is { } unknown)
        {
            error = ForbiddenOrUnknown(unknown, $"/principal/{unknown}");
            return false;
        }
        var accountId = Str(p, "accountId");
        var applicationId = Str(p, "applicationId");
        var packageId = Str(p, "packageId");
        var contributionId = Str(p, "contributionId");
        var instanceId = Str(p, "instanceId");
        var digest = Str(p, "digest");
        if (accountId == null || !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked("invalid_account_id", "/principal/accountId", "Account id is invalid.");
            return false;
        }
        if (applicationId == null || !AppIdPattern.IsMatch(applicationId))
        {
            error = Blocked("invalid_application_id", "/principal/applicationId", "Application id is invalid.");
            return false;
        }
        if (packageId == null || !PackageIdPattern.IsMatch(packageId))
        {
            error = Blocked("invalid_package_id", "/principal/packageId", "Package id is invalid.");
            return false;
        }
        if (contributionId == null || !LocalIdPattern.IsMatch(contributionId))
        {
            error = Blocked("invalid_contribution_id", "/principal/contributionId", "Contribution id is invalid.");
            return false;
        }
        // Instance ids use the account id pattern, so underscores are allowed.
        if (instanceId == null || !AccountIdPattern.IsMatch(instanceId))
        {
            error = Blocked("invalid_instance_id", "/principal/instanceId", "Instance id is invalid.");
            return false;
        }
        if (digest == null || !DigestPattern.IsMatch(digest))
        {
            error = Blocked("invalid_digest", "/principal/digest", "Digest must be sha256:<64 hex>.");
            return false;
        }
        principal = new DiagnosticsPrincipal(accountId, applicationId, packageId, contributionId, instanceId, digest);
        return true;
    }

    private static bool TryReadActor(JsonElement document, out DiagnosticsActor actor, out ExtensionDiagnosticsResult? error)
    {
        actor = default;
        error = null;
        // actorId and kind are required. Each optional scope id is checked against its pattern
        // only when given.
        if (!document.TryGetProperty("actor", out var a) || a.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("missing_actor", "/actor", "Authorized inspect and export require an actor.");
            return false;
        }
        if (UnknownField(a, ActorKeys) is { } unknown)
        {
            error = ForbiddenOrUnknown(unknown, $"/actor/{unknown}");
            return false;
        }
        var actorId = Str(a, "actorId");
        var kind = Str(a, "kind");
        if (actorId == null || !ActorIdPattern.IsMatch(actorId))
        {
            error = Blocked("invalid_actor_id", "/actor/actorId", "Actor id is invalid.");
            return false;
        }
        if (kind == null || !ActorKinds.Contains(kind))
        {
            error = Blocked("unauthorized", "/actor/kind", "Actor kind is unauthorized.");
            return false;
        }
        var accountId = Str(a, "accountId");
        if (accountId != null && !AccountIdPattern.IsMatch(accountId))
        {
            error = Blocked("invalid_account_id", "/actor/accountId", "Account id is invalid.");
            return false;
        }
        var applicationId = Str(a, "applicationId");
        if (applicationId != null && !AppIdPattern.IsMatch(applicationId))
        {
            error = Blocked("invalid_application_id", "/actor/applicationId", "Application id is invalid.");
            return false;
        }
        var packageId = Str(a, "packageId");
        if (packageId != null && !PackageIdPattern.IsMatch(packageId))
        {
            error = Blocked("invalid_package_id", "/actor/packageId", "Package id is invalid.");
            return false;
        }
        actor = new DiagnosticsActor(actorId, kind, accountId, applicationId, packageId);
        return true;
    }

    private static bool TryReadCatalog(
        JsonElement document,
        out JsonElement catalogEl,
        out Dictionary<string, (string Id, string Status)> byDigest,
        out ExtensionDiagnosticsResult? error)
    {
        catalogEl = default;
        // Duplicate digests are allowed, and the later entry wins. index counts entries for error
        // pointers.
        byDigest = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        error = null;
        if (!document.TryGetProperty("catalog", out catalogEl) || catalogEl.ValueKind != JsonValueKind.Array)
        {
            error = Blocked("missing_catalog", "/catalog", "Catalog is required to authorize diagnostics access.");
            return false;
        }
        var index = 0;
        foreach (var entry in catalogEl.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                error = Blocked("not_object", $"/catalog/{index}", "Catalog entries must be objects.");
                return false;
            }
            if (UnknownField(entry, CatalogKeys) is { } unknown)
            {
                error = ForbiddenOrUnknown(unknown, $"/catalog/{index}/{unknown}");
                return false;
            }
            var packageId = Str(entry, "packageId");
            var digest = Str(entry, "digest");
            if (packageId == null || !PackageIdPattern.IsMatch(packageId))
            {
                error = Blocked("invalid_package_id", $"/catalog/{index}/packageId", "Package id is invalid.");
                return false;
            }
            if (digest == null || !DigestPattern.IsMatch(digest))
            {
                error = Blocked("invalid_digest", $"/catalog/{index}/digest", "Digest must be sha256:<64 hex>.");
                return false;
            }
            var status = Str(entry, "status") ?? "available";
            if (!PackageStatuses.Contains(status))
            {
                error = Blocked("unknown_field", $"/catalog/{index}/status", $"Unknown field {status}.");
                return false;
            }
            // The map is keyed by digest, holding the package id and status that
            // TryAuthorizeCatalog checks.
            byDigest[digest] = (packageId, status);
            index++;
        }
        return true;
    }

    private static bool TryReadGrants(JsonElement document, out List<DiagnosticsGrantRecord> grants, out ExtensionDiagnosticsResult? error)
    {
        grants = [];
        error = null;
        // A missing or null grants key yields an empty list and success.
        if (!document.TryGetProperty("grants", out var raw) || raw.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return true;
        if (raw.ValueKind != JsonValueKind.Array)
        {
            error = Blocked("unknown_field", "/grants", "Grants must be an array of sanitized grant records.");
            return false;
        }
        // The length is checked before any entry, so an array of 33 is refused even if every entry
        // is valid.
        if (raw.GetArrayLength() > GrantLimit)
        {
            error = Blocked("unknown_field", "/grants", "Grant list exceeds the bounded length.");
            return false;
        }
        var index = 0;
        foreach (var entry in raw.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                error = Blocked("not_object", $"/grants/{index}", "Grant records must be objects.");
                return false;
            }
            if (UnknownField(entry, GrantKeys) is { } unknown)
            {
                error = ForbiddenOrUnknown(unknown, $"/grants/{index}/{unknown}");
                return false;
            }
            var permissionId = Str(entry, "permissionId");
            var status = Str(entry, "status");
            if (permissionId == null || !PermissionIdPattern.IsMatch(permissionId))
            {
                error = Blocked("invalid_permission_id", $"/grants/{index}/permissionId", "Permission id is invalid.");
                return false;
            }
            if (status == null || !GrantStatuses.Contains(status))
            {
                error = Blocked("unknown_field", $"/grants/{index}/status", "Grant status must be granted, denied, or revoked.");
                return false;
            }
            // An explicit family must still be one of GrantFamilies. Without one, the family is
            // derived from the permission id.
            var family = Str(entry, "family") ?? FamilyOf(permissionId);
            if (!GrantFamilies.Contains(family))
            {
                error = Blocked("unknown_field", $"/grants/{index}/family", "Grant family is unknown.");
                return false;
            }
            grants.Add(new DiagnosticsGrantRecord { PermissionId = permissionId, Status = status, Family = family });
            index++;
        }
        return true;
    }

    private static bool TryReadLogFields(JsonElement document, out JsonObject? fields, out ExtensionDiagnosticsResult? error)
    {
        // Fields are optional and must be an object using only allowlisted names with scalar
        // values.
        fields = new JsonObject();
        error = null;
        if (!document.TryGetProperty("fields", out var raw) || raw.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return true;
        if (raw.ValueKind != JsonValueKind.Object)
        {
            error = Blocked("not_object", "/fields", "Log fields must be an object of allowlisted scalars.");
            return false;
        }
        if (UnknownField(raw, LogFieldKeys) is { } unknown)
        {
            error = ForbiddenOrUnknown(unknown, $"/fields/{unknown}");
            return false;
        }
        var count = 0;
        foreach (var entry in raw.EnumerateObject())
        {
            count++;
            if (count > MaxLogFields)
            {
                error = Blocked("unknown_field", "/fields", "Log fields exceed the bounded count.");
                return false;
            }
            switch (entry.Value.ValueKind)
            {
                case JsonValueKind.String:
                    // String values longer than 64 characters are rejected.
                    var text = entry.Value.GetString() ?? "";
                    if (text.Length > LogLimit)
                    {
                        error = Blocked("unknown_field", $"/fields/{entry.Name}", "Log field values are bounded scalars.");
                        return false;
                    }
                    fields[entry.Name] = text;
                    break;
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                // A null value parses to a null node, so the field is stored holding JSON null.
                case JsonValueKind.Null:
                    fields[entry.Name] = JsonNode.Parse(entry.Value.GetRawText());
                    break;
                default:
                    // Arrays and objects are refused, so fields never carry nested data.
                    error = Blocked("payload_forbidden", $"/fields/{entry.Name}", "Log fields cannot carry nested payloads.");
                    return false;
            }
        }
        return true;
    }

    private static bool TryReadInvocation(JsonElement document, out string invocation, out ExtensionDiagnosticsResult? error)
    {
        // A missing or non-string id becomes empty text, which fails the pattern.
        invocation = Str(document, "invocationId") ?? "";
        error = null;
        if (!InvocationIdPattern.IsMatch(invocation))
        {
            error = Blocked("missing_invocation", "/invocationId", "Lifecycle records require an opaque extinv_ correlation id.");
            return false;
        }
        return true;
    }

    private static string FamilyOf(string id)
    {
        // Examples: secret.read gives secrets, http.fetch networking, events.publish publication,
        // app.open app.visibility. Anything unmatched, such as clock.read or events.ack, falls to
        // resources.
        if (id.StartsWith("secret.", StringComparison.Ordinal)) return "secrets";
        if (id.StartsWith("http.", StringComparison.Ordinal)) return "networking";
        if (id.StartsWith("storage.", StringComparison.Ordinal)) return "storage";
        if (id == "events.publish") return "publication";
        if (id == "events.subscribe") return "subscriptions";
        if (id.StartsWith("app.", StringComparison.Ordinal) || id.StartsWith("contribution.", StringComparison.Ordinal)) return "app.visibility";
        return "resources";
    }

    /// <summary>
    /// Built fresh on each call with the principal's account and package ids; it has no application
    /// id.
    /// </summary>
    private static JsonObject HostActor(DiagnosticsPrincipal principal) =>
        new()
        {
            ["actorId"] = "host.desktop",
            ["kind"] = "host",
            ["accountId"] = principal.AccountId,
            ["packageId"] = principal.PackageId,
        };

    // MARK: - Rejections

    private static ExtensionDiagnosticsResult ForbiddenOrUnknown(string key, string pointer)
    {
        // Lowercases the key and removes underscores, so Api_Key becomes apikey, a secret, and
        // Set_Cookie becomes setcookie, a header. Groups are checked in the order secret, header,
        // payload, path, PII; only a key in none of them is plain unknown_field.
        var normalized = key.ToLowerInvariant().Replace("_", "", StringComparison.Ordinal);
        if (SecretKeys.Contains(key) || SecretKeys.Contains(normalized))
            return Blocked("secret_in_diagnostics", pointer, "Diagnostics payloads cannot contain secrets.");
        if (HeaderKeys.Contains(normalized) || HeaderKeys.Contains(key))
            return Blocked("header_forbidden", pointer, "Headers cannot appear in diagnostics.");
        if (PayloadKeys.Contains(normalized) || PayloadKeys.Contains(key))
            return Blocked("payload_forbidden", pointer, "Event bodies, prompts, and payloads cannot appear in diagnostics.");
        if (PathKeys.Contains(normalized) || PathKeys.Contains(key))
            return Blocked("host_path_forbidden", pointer, "Host paths cannot appear in diagnostics.");
        if (PiiKeys.Contains(normalized) || PiiKeys.Contains(key))
            return Blocked("pii_forbidden", pointer, "PII cannot appear in diagnostics.");
        return Blocked("unknown_field", pointer, $"Unknown field {key}.");
    }

    private static ExtensionDiagnosticsResult? ClassifySensitive(JsonElement value, string pointer = "")
    {
        // Depth-first walk that returns the first hit with its JSON pointer. For strings, secret
        // shapes take priority over host paths, and host paths over email or phone. A top-level
        // string reports /value.
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
            {
                var serialized = value.GetString() ?? "";
                if (serialized.Contains(SecretCanary, StringComparison.Ordinal) || SecretShape.IsMatch(serialized))
                    return Blocked("secret_in_diagnostics", pointer.Length == 0 ? "/value" : pointer, "Diagnostics payloads cannot contain secrets.");
                if (HostPath.IsMatch(serialized))
                    return Blocked("host_path_forbidden", pointer.Length == 0 ? "/value" : pointer, "Host paths cannot appear in diagnostics.");
                if (Email.IsMatch(serialized) || Phone.IsMatch(serialized))
                    return Blocked("pii_forbidden", pointer.Length == 0 ? "/value" : pointer, "PII cannot appear in diagnostics.");
                return null;
            }
            case JsonValueKind.Array:
            {
                var index = 0;
                foreach (var child in value.EnumerateArray())
                {
                    if (ClassifySensitive(child, $"{pointer}/{index}") is { } hit)
                        return hit;
                    index++;
                }
                return null;
            }
            case JsonValueKind.Object:
            {
                foreach (var property in value.EnumerateObject())
                {
                    var keyPointer = pointer + "/" + property.Name;
                    var normalized = property.Name.ToLowerInvariant().Replace("_", "", StringComparison.Ordinal);
                    // Each object key is checked against the forbidden name groups before its
                    // value is walked.
                    if (SecretKeys.Contains(property.Name) || SecretKeys.Contains(normalized))
                        return Blocked("secret_in_diagnostics", keyPointer, "Diagnostics payloads cannot contain secrets.");
                    if (HeaderKeys.Contains(normalized) || HeaderKeys.Contains(property.Name))
                        return Blocked("header_forbidden", keyPointer, "Headers cannot appear in diagnostics.");
                    if (PayloadKeys.Contains(normalized) || PayloadKeys.Contains(property.Name))
                        return Blocked("payload_forbidden", keyPointer, "Event bodies, prompts, and payloads cannot appear in diagnostics.");
                    if (PathKeys.Contains(normalized) || PathKeys.Contains(property.Name))
                        return Blocked("host_path_forbidden", keyPointer, "Host paths cannot appear in diagnostics.");
                    if (PiiKeys.Contains(normalized) || PiiKeys.Contains(property.Name))
                        return Blocked("pii_forbidden", keyPointer, "PII cannot appear in diagnostics.");
                    if (ClassifySensitive(property.Value, keyPointer) is { } hit)
                        return hit;
                }
                return null;
            }
            // Numbers, booleans and null never count as a hit.
            default:
                return null;
        }
    }

    /// <summary>
    /// Reports only whether SecretIn found anything, discarding the pointer.
    /// </summary>
    private static bool ContainsSecret(JsonElement value) => SecretIn(value, "/value") != null;

    private static string? SecretIn(JsonElement value, string pointer = "/value")
    {
        // Narrower than ClassifySensitive: only secret material counts, and the pointer of the
        // first hit is returned.
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
            {
                var serialized = value.GetString() ?? "";
                // Besides the canary and secret shapes, a string counts when it is exactly a
                // secret key word, ignoring case: a value of Token hits, my-token does not.
                return serialized.Contains(SecretCanary, StringComparison.Ordinal)
                    || SecretShape.IsMatch(serialized)
                    || SecretKeys.Contains(serialized)
                    ? pointer : null;
            }
            case JsonValueKind.Array:
            {
                var index = 0;
                foreach (var child in value.EnumerateArray())
                {
                    if (SecretIn(child, $"{pointer}/{index}") is { } hit)
                        return hit;
                    index++;
                }
                return null;
            }
            case JsonValueKind.Object:
            {
                foreach (var property in value.EnumerateObject())
                {
                    // Object keys hit only on their raw secret names, without underscore
                    // normalization.
                    if (SecretKeys.Contains(property.Name))
                        return pointer + "/" + property.Name;
                    if (SecretIn(property.Value, pointer + "/" + property.Name) is { } hit)
                        return hit;
                }
                return null;
            }
            default:
                return null;
        }
    }

    private static bool HasForbiddenExportKey(JsonElement value)
    {
        // Looks only at keys, not string values. Secret names are matched on the raw key, and the
        // other groups on the lowercased key with underscores removed.
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
            {
                foreach (var property in value.EnumerateObject())
                {
                    var normalized = property.Name.ToLowerInvariant().Replace("_", "", StringComparison.Ordinal);
                    if (SecretKeys.Contains(property.Name) || HeaderKeys.Contains(normalized) || PayloadKeys.Contains(normalized) || PathKeys.Contains(normalized) || PiiKeys.Contains(normalized))
                        return true;
                    if (HasForbiddenExportKey(property.Value))
                        return true;
                }
                return false;
            }
            case JsonValueKind.Array:
            {
                foreach (var child in value.EnumerateArray())
                    if (HasForbiddenExportKey(child))
                        return true;
                return false;
            }
            default:
                return false;
        }
    }

    // MARK: - Helpers

    private static string IdentityKey(DiagnosticsPrincipal principal) =>
        $"{principal.AccountId}\0{principal.ApplicationId}\0{principal.PackageId}\0{principal.ContributionId}\0{principal.InstanceId}";

    private static string? UnknownField(JsonElement obj, HashSet<string> allowed)
    {
        // Returns the first key, in document order, that is not in the allowlist, or null when
        // every key is allowed. The allowlists here are ordinal, so case matters.
        foreach (var property in obj.EnumerateObject())
            if (!allowed.Contains(property.Name))
                return property.Name;
        return null;
    }

    /// <summary>
    /// Deep copy used for checkpoints and recovery. JSON objects are re-parsed, each record goes
    /// through its Clone, and every list is new.
    /// </summary>
    private static DiagnosticsSubjectState CloneSubject(DiagnosticsSubjectState src) => new()
    {
        AccountId = src.AccountId,
        ApplicationId = src.ApplicationId,
        PackageId = src.PackageId,
        ContributionId = src.ContributionId,
        InstanceId = src.InstanceId,
        Handle = src.Handle,
        Digest = src.Digest,
        PackageVersion = src.PackageVersion,
        Abi = JsonNode.Parse(src.Abi.ToJsonString())!.AsObject(),
        HealthCommands = src.HealthCommands.ToList(),
        HealthSnapshot = JsonNode.Parse(src.HealthSnapshot.ToJsonString())!.AsObject(),
        Grants = src.Grants.Select(item => item.Clone()).ToList(),
        Logs = src.Logs.Select(item => item.Clone()).ToList(),
        Errors = src.Errors.Select(item => item.Clone()).ToList(),
        Crashes = src.Crashes.Select(item => item.Clone()).ToList(),
        Crash = src.Crash?.Clone(),
        Tracing = src.Tracing,
        LogSeq = src.LogSeq,
        Revision = src.Revision,
        Audit = src.Audit.Select(item => item.Clone()).ToList(),
        UpdatedAt = src.UpdatedAt,
        LastCommand = src.LastCommand,
    };

    internal static void Snapshot(ExtensionDiagnosticsStore store)
    {
        // Replaces the checkpoint with clones of every subject, a copy of the identity index, and
        // the audit counter.
        store.Checkpoint = new DiagnosticsCheckpoint
        {
            AuditSeq = store.AuditSeq,
            Subjects = store.Subjects.Select(pair => (pair.Key, CloneSubject(pair.Value))).ToList(),
            ByIdentity = new Dictionary<string, string>(store.ByIdentity, StringComparer.Ordinal),
        };
    }

    private static string Canonical(JsonNode? node)
    {
        // Produces deterministic JSON text for hashing: object keys sorted ordinally at every
        // depth, no whitespace, and strings escaped by JsonSerializer.
        if (node == null) return "null";
        if (node is JsonValue value)
        {
            if (value.TryGetValue<bool>(out var flag))
                return flag ? "true" : "false";
            if (value.TryGetValue<string>(out var text))
                return JsonSerializer.Serialize(text);
            if (value.TryGetValue<long>(out var i))
                return i.ToString();
            // An integral double is written as an integer, so 3.0 and 3 give the same text and the
            // same bundle id.
            if (value.TryGetValue<double>(out var d) && Math.Abs(d - Math.Truncate(d)) < double.Epsilon)
                return ((long)d).ToString();
            return value.ToJsonString();
        }
        if (node is JsonArray array)
            return "[" + string.Join(",", array.Select(Canonical)) + "]";

        var obj = (JsonObject)node;
        var parts = obj.Select(property => property.Key)
            .OrderBy(key => key, StringComparer.Ordinal)
            .Select(key => JsonSerializer.Serialize(key) + ":" + Canonical(obj[key]));
        return "{" + string.Join(",", parts) + "}";
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters.
    /// </summary>
    private static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private static JsonElement El(JsonNode node)
    {
        // Serializes and re-parses the node, then clones the root so the element stays valid after
        // the document is disposed.
        using var doc = JsonDocument.Parse(node.ToJsonString());
        return doc.RootElement.Clone();
    }

    private static JsonObject Obj(params (string Key, object? Value)[] pairs)
    {
        var obj = new JsonObject();
        foreach (var (key, value) in pairs)
        {
            // Nodes and common scalars are stored directly. Any other value goes through a JSON
            // serialize-and-parse round trip.
            obj[key] = value switch
            {
                JsonNode node => node,
                bool b => (JsonNode)b,
                int i => (JsonNode)i,
                string s => (JsonNode)s,
                null => null,
                _ => JsonNode.Parse(JsonSerializer.Serialize(value)),
            };
        }
        return obj;
    }

    /// <summary>
    /// Returns a string property's value, or null when the key is missing or holds any other JSON
    /// kind, so a number where text is expected reads as absent.
    /// </summary>
    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
