/*
 * Decides whether an extension package, given as JSON data, can run against an advertised host,
 * and reports one of four ranked outcomes with JSON-pointer diagnostics. A request is first
 * screened as a whole for fetch or execute keys, unknown fields, secret-shaped values and script
 * text. Then ReadPackage, ReadHost and ReadCaller turn the parts into models, NegotiateAxes
 * compares them axis by axis into Issues, and RankIssues picks the worst one. The command then
 * chooses between Succeeded, Boundary, Decided and Blocked. Only Succeeded changes the shared
 * ExtensionAbiCompatibilityStore, by bumping Seq and appending a capped audit entry, so a script
 * of commands run against one store builds up one audit trail.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Executable compatibility/upgrade/degraded/rejection negotiation for
/// extension packages.
///
/// A package declares its compatibility ranges (WIT world, RID family,
/// host features, app API, contribution/capability set). An advertised
/// host snapshot produces a deterministic decision — this contract never
/// fetches package content, never executes package code, and treats every
/// package definition as data.
/// </summary>
public static class ExtensionAbiCompatibility
{
    /// <summary>
    /// Default hosted WIT worlds, used by AdvertisedHost and by ReadHost when a host gives no
    /// worlds. A package world matches by exact full string or, failing that, by family (everything
    /// before '@'). ParseWorld marks a world async when its world name contains "async", so the two
    /// provider-async entries are async-mode worlds.
    /// </summary>
    public static readonly IReadOnlyList<string> HostWorlds =
    [
        "dramenex:llm-provider-compat/provider-compat@3.0.0",
        "dramenex:llm-provider-async/provider-async@3.0.0",
        "dramenex:storage-provider-compat/provider-compat@3.0.0",
        "dramenex:storage-provider-async/provider-async@3.0.0",
        "dramenex:contribution/contribution@1.0.0"
    ];

    /// <summary>
    /// Default feature flags. Every package hostFeatures entry must appear here, or in the host's
    /// own list, or negotiation reports upgrade-required.
    /// </summary>
    public static readonly IReadOnlyList<string> HostFeatureFlags =
    [
        "component-model",
        "wasi-preview2",
        "brokered-fs",
        "brokered-http"
    ];

    /// <summary>
    /// Default capabilities. Every package contribution must appear here, or in the host's own
    /// list, or negotiation rejects the package.
    /// </summary>
    public static readonly IReadOnlyList<string> HostCapabilities =
    [
        "llmProviders",
        "storageProviders",
        "actions",
        "tools",
        "dataSources",
        "backgroundServices",
        "messageMiddleware",
        "fs",
        "http"
    ];

    /// <summary>
    /// The four outcome names, ordered from best to worst; Severity below ranks them 0 to 3 in this
    /// same order.
    /// </summary>
    public static readonly IReadOnlyList<string> Outcomes =
    [
        "supported",
        "degraded-preview",
        "upgrade-required",
        "rejected"
    ];

    /// <summary>
    /// Package ids are 2 to 128 characters, start with a lowercase letter or digit, and may then
    /// use dots and hyphens.
    /// </summary>
    private static readonly Regex PackageId = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Account ids follow the package-id shape but also allow underscores.
    /// </summary>
    private static readonly Regex AccountId = new("^[a-z0-9][a-z0-9._-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Digest must be the literal prefix "sha256:" followed by exactly 64 lowercase hex characters;
    /// uppercase hex fails.
    /// </summary>
    private static readonly Regex Digest = new("^sha256:[0-9a-f]{64}$", RegexOptions.Compiled);
    /// <summary>
    /// Actor ids also allow colons, so a value such as "user:ops.bot" passes.
    /// </summary>
    private static readonly Regex ActorId = new("^[a-z0-9][a-z0-9._:-]{1,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Anchored only at the start, so "1.2.3-rc.1" and "1.2.3+build" match and ParseSemVer keeps
    /// just the numeric core 1.2.3.
    /// </summary>
    private static readonly Regex SemVer = new(@"^(\d+)\.(\d+)\.(\d+)", RegexOptions.Compiled);
    private static readonly Regex World = new(@"^([a-z0-9][a-z0-9.-]*):([a-z0-9][a-z0-9.-]*)/([a-z0-9][a-z0-9.-]*)@(\d+\.\d+\.\d+)$", RegexOptions.Compiled);
    /// <summary>
    /// A RID is exactly two lowercase alphanumeric parts joined by one hyphen, so "win-x64" passes
    /// and "linux-musl-x64" does not.
    /// </summary>
    private static readonly Regex Rid = new("^[a-z0-9]+-[a-z0-9]+$", RegexOptions.Compiled);
    /// <summary>
    /// Feature flags are 1 to 128 lowercase characters, digits, dots or hyphens.
    /// </summary>
    private static readonly Regex Feature = new("^[a-z0-9][a-z0-9.-]{0,127}$", RegexOptions.Compiled);
    /// <summary>
    /// After a lowercase first character, capabilities may use uppercase, so camel-case names like
    /// "llmProviders" are valid.
    /// </summary>
    private static readonly Regex Capability = new("^[a-z0-9][a-zA-Z0-9._-]{0,127}$", RegexOptions.Compiled);
    /// <summary>
    /// Case-insensitive token and private-key shapes, matched anywhere in a string by
    /// FindSecretMaterial and GuestViewExposesHostMaterial.
    /// </summary>
    private static readonly Regex SecretShape = new("sk_live_[A-Za-z0-9]+|ghp_[A-Za-z0-9]+|github_pat_[A-Za-z0-9_]+|gho_[A-Za-z0-9]+|xox[baprs]-|-----BEGIN [A-Z ]+PRIVATE KEY-----|bearer\\s+[A-Za-z0-9._\\-]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Case-insensitive, and "&lt;/[a-z]" matches the start of any closing tag, so plain text such
    /// as "&lt;/b&gt;" is treated as unsafe.
    /// </summary>
    private static readonly Regex UnsafeText = new("javascript:|data:text/html|<script|</[a-z]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches a drive-letter path fragment like a letter, a colon and a backslash anywhere in the
    /// text.
    /// </summary>
    private static readonly Regex HostPath = new(@"[A-Za-z]:\\", RegexOptions.Compiled);

    /// <summary>
    /// Any missing or non-string command is read as "negotiate"; a string outside this set is
    /// rejected as unknown_command.
    /// </summary>
    private static readonly HashSet<string> Commands = new(["negotiate", "validate", "inspect", "preview", "execute", "activate"], StringComparer.Ordinal);
    /// <summary>
    /// These commands need a valid actor and a non-empty reason before negotiation runs.
    /// </summary>
    private static readonly HashSet<string> Mutating = new(["preview", "execute", "activate"], StringComparer.Ordinal);
    /// <summary>
    /// StripVector removes these keys from a copy of the request before any check, so they are
    /// never reported as unknown fields.
    /// </summary>
    private static readonly HashSet<string> VectorKeys = new(["kind", "expected"], StringComparer.Ordinal);
    /// <summary>
    /// Allowlist for top-level request keys; Unknown reports the first key outside it.
    /// </summary>
    private static readonly HashSet<string> RequestKeys = new(["command", "package", "host", "caller", "actor", "reason", "store", "now", "bestEffort", "fallback", "commands", "target"], StringComparer.Ordinal);
    /// <summary>
    /// Allowlist for package keys; several are aliases (witWorld/world, runnerProtocol/protocol,
    /// rid/rids, and others) that ReadPackage resolves in a fixed order of precedence.
    /// </summary>
    private static readonly HashSet<string> PackageKeys = new(["packageId", "version", "digest", "accountId", "schemaVersion", "manifestSchema", "witWorld", "witVersion", "world", "runnerProtocol", "protocol", "wasmtime", "wasmtimeRequirement", "os", "arch", "rid", "rids", "hostFeatures", "featureFlags", "appApi", "appApiRange", "mode", "contributions", "capabilities", "compatibility", "runtime"], StringComparer.Ordinal);
    /// <summary>
    /// Allowlist for the optional package.compatibility object, checked only when that object is
    /// present and not null.
    /// </summary>
    private static readonly HashSet<string> CompatKeys = new(["host", "schema", "witWorld", "uiBridge", "packageSignature", "trustTier", "compositionKind", "productId", "wasmtime", "runnerProtocol", "appApi", "mode", "os", "arch", "rid", "rids", "hostFeatures", "worlds"], StringComparer.Ordinal);
    /// <summary>
    /// Allowlist for host advertisement keys; featureFlags and features are aliases, with
    /// featureFlags winning.
    /// </summary>
    private static readonly HashSet<string> HostKeys = new(["wasmtime", "wasmtimeRequirement", "runnerProtocol", "manifestSchema", "os", "arch", "rid", "featureFlags", "features", "appApi", "appId", "mode", "asyncPreview", "worlds", "capabilities", "deprecations"], StringComparer.Ordinal);
    private static readonly HashSet<string> CallerKeys = new(["accountId", "actor", "reason", "machineId", "applicationId"], StringComparer.Ordinal);
    private static readonly HashSet<string> TargetKeys = new(["accountId", "packageId", "digest"], StringComparer.Ordinal);
    private static readonly HashSet<string> StoreKeys = new(["audit", "seq"], StringComparer.Ordinal);
    /// <summary>
    /// Each host deprecation entry may only carry these keys.
    /// </summary>
    private static readonly HashSet<string> DeprecationKeys = new(["world", "until", "replacement"], StringComparer.Ordinal);
    /// <summary>
    /// FindForbidden rejects these property names at any depth, including the top level, with
    /// fetch_forbidden.
    /// </summary>
    private static readonly HashSet<string> FetchKeys = new(["url", "git", "registry", "tarball", "href", "fetch", "download"], StringComparer.Ordinal);
    /// <summary>
    /// FindForbidden rejects these names only below the top level, so a nested "package.wasm" is
    /// execute_forbidden while a top-level "code" falls through to unknown_field.
    /// </summary>
    private static readonly HashSet<string> ExecuteKeys = new(["eval", "code", "wasm", "entry", "module", "spawn"], StringComparer.Ordinal);
    /// <summary>
    /// Compared case-insensitively against whole property names, so "Password" is caught but
    /// "packageSignature" is not, since it only contains "signature".
    /// </summary>
    private static readonly HashSet<string> SecretKeys = new(["authorization", "bearer", "token", "accesstoken", "refreshtoken", "password", "secret", "apikey", "cookie", "privatekey", "credential", "secretvalue", "signature"], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Numeric rank per outcome used by RankIssues; an outcome missing from this map ranks 0
    /// through GetValueOrDefault.
    /// </summary>
    private static readonly Dictionary<string, int> Severity = new(StringComparer.Ordinal)
    {
        ["supported"] = 0,
        ["degraded-preview"] = 1,
        ["upgrade-required"] = 2,
        ["rejected"] = 3
    };

    /// <summary>
    /// Fixed marker string; any request string containing it is rejected as secret_in_request, and
    /// GuestViewExposesHostMaterial reports true for any value containing it.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex1510canaryNEVER";
    /// <summary>
    /// Reported as the "storage" field of every successful guest view.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// The guest view reports this constant as "wasmtime", whatever Wasmtime value the host
    /// advertised.
    /// </summary>
    public const string HostWasmtime = "48.0.2";
    /// <summary>
    /// Also the fallback package requirement, so a package that states none is pinned to exactly
    /// the default host engine; a host overriding wasmtime to 49.0.0 then rejects such a package as
    /// too new.
    /// </summary>
    public const string HostWasmtimeRequirement = "=48.0.2";
    /// <summary>
    /// Default host runner protocol; ReadPackage also assumes 1 when a package declares none.
    /// </summary>
    public const int HostRunnerProtocol = 1;
    /// <summary>
    /// Default host manifest schema; ReadPackage also assumes 2 when a package declares none.
    /// </summary>
    public const int HostManifestSchema = 2;
    public const string CompatMode = "compat";
    public const string AsyncMode = "async";

    /// <summary>
    /// Each call returns a new store, so results from separate stores share no audit history or
    /// sequence.
    /// </summary>
    public static ExtensionAbiCompatibilityStore CreateStore(JsonElement? snapshot = null) => new(snapshot);

    /// <summary>
    /// Builds the default host advertisement as a JsonObject that callers can feed back as the
    /// request "host", with the same values ReadHost uses as defaults.
    /// </summary>
    public static JsonObject AdvertisedHost(JsonObject? overrides = null)
    {
        var host = new JsonObject
        {
            ["wasmtime"] = HostWasmtime,
            ["wasmtimeRequirement"] = HostWasmtimeRequirement,
            ["runnerProtocol"] = HostRunnerProtocol,
            ["manifestSchema"] = HostManifestSchema,
            ["os"] = "windows",
            ["arch"] = "x64",
            ["rid"] = "win-x64",
            ["featureFlags"] = StringArray(HostFeatureFlags),
            ["appApi"] = "1.5.0",
            ["appId"] = "app.dramenex-code",
            ["mode"] = CompatMode,
            ["asyncPreview"] = true,
            ["worlds"] = StringArray(HostWorlds),
            ["capabilities"] = StringArray(HostCapabilities),
            ["deprecations"] = new JsonArray()
        };
        // Overrides replace whole top-level keys; a list is replaced, not merged, and keys outside
        // HostKeys are copied as given and only rejected later by ReadHost.
        if (overrides is not null)
        {
            foreach (var pair in overrides)
            {
                // Each value is re-parsed from its JSON text because a JsonNode can have only one
                // parent, and adding the caller's node directly would throw; a null value stores a
                // JSON null, which ReadHost treats as absent.
                host[pair.Key] = pair.Value is null ? null : JsonNode.Parse(pair.Value.ToJsonString());
            }
        }
        return host;
    }

    /// <summary>
    /// Routes a document with a "commands" array to ApplyScript and returns only its final step;
    /// any other document is applied as one request. Without a store a new one is made, so audit
    /// entries from that call are not kept.
    /// </summary>
    public static ExtensionAbiCompatibilityResult Validate(JsonElement document, ExtensionAbiCompatibilityStore? store = null)
    {
        store ??= CreateStore();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            return ApplyScript(document, store).Final;
        }
        return store.Apply(document);
    }

    public static ExtensionAbiCompatibilityResult Negotiate(JsonElement document, ExtensionAbiCompatibilityStore? store = null)
        => Validate(document, store);

    /// <summary>
    /// Always evaluates against a fresh store, so audit sequence numbers start over on every call.
    /// </summary>
    public static ExtensionAbiCompatibilityResult Evaluate(JsonElement document) => Validate(document, null);

    /// <summary>
    /// Applies each element of "commands" in order against one store, so each audited success
    /// raises Seq and later steps see the earlier audit entries; without a "commands" array the
    /// document itself is the single step.
    /// </summary>
    public static (ExtensionAbiCompatibilityStore Store, List<ExtensionAbiCompatibilityResult> Steps, ExtensionAbiCompatibilityResult Final) ApplyScript(JsonElement document, ExtensionAbiCompatibilityStore? store = null)
    {
        store ??= CreateStore();
        // A non-object document yields one not_object step that is also the final result, and the
        // store is returned unchanged.
        if (document.ValueKind != JsonValueKind.Object)
        {
            var badResult = Blocked("not_object", "/", "ABI request must be an object.");
            return (store, new List<ExtensionAbiCompatibilityResult> { badResult }, badResult);
        }
        var steps = new List<ExtensionAbiCompatibilityResult>();
        if (document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            foreach (var command in commands.EnumerateArray())
            {
                steps.Add(store.Apply(command));
            }
        }
        else
        {
            steps.Add(store.Apply(document));
        }
        // With an empty "commands" array no step runs, so Final is a not_object result even though
        // the document was an object.
        return (store, steps, steps.Count > 0 ? steps[^1] : Blocked("not_object", "/", "ABI request must be an object."));
    }

    /// <summary>
    /// Reports whether a guest-facing value carries host material: the marker string, a token
    /// shape, a drive-letter path, or a secret-named key at any depth. A string is tested by its
    /// value, any other kind by its raw JSON text.
    /// </summary>
    public static bool GuestViewExposesHostMaterial(JsonElement? value)
    {
        if (value is null)
        {
            return false;
        }
        // Using raw JSON text for non-strings means property names are also searched for the
        // marker and token shapes.
        var raw = value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString() ?? "" : value.Value.GetRawText();
        if (string.IsNullOrEmpty(raw))
        {
            return false;
        }
        if (raw.Contains(SecretCanary, StringComparison.Ordinal))
        {
            return true;
        }
        if (SecretShape.IsMatch(raw))
        {
            return true;
        }
        if (HostPath.IsMatch(raw))
        {
            return true;
        }
        return HasSecretKey(value.Value);
    }

    /// <summary>
    /// Turns one request object into a result, applying whole-request checks before any parsing;
    /// the first failing check returns at once, so the order below fixes which error a request with
    /// several problems receives.
    /// </summary>
    internal static ExtensionAbiCompatibilityResult EvaluateAgainst(JsonElement document, ExtensionAbiCompatibilityStore state)
    {
        if (document.ValueKind != JsonValueKind.Object)
        {
            return Blocked("not_object", "/", "ABI request must be an object.");
        }
        // Works on a re-parsed copy with the vector keys removed; all later checks read this copy.
        var vector = StripVector(document);
        // Runs before the unknown-field check, so a nested fetch or execute key reports its own
        // code and full pointer.
        var forbidden = FindForbidden(vector, "");
        if (forbidden is not null)
        {
            return forbidden.Value;
        }
        // Only the top level is checked here; package, host, caller, target and store keys are
        // checked by their own readers.
        var unknown = Unknown(vector, RequestKeys);
        if (unknown is not null)
        {
            return FetchKeys.Contains(unknown)
                ? Blocked("fetch_forbidden", "/" + unknown, "ABI negotiation cannot fetch package content.")
                : Blocked("unknown_field", "/" + unknown, "Unknown field " + unknown + ".");
        }
        // Scans every key and string in the request, including host, caller and store, so a
        // secret-named key anywhere blocks the request even when its value is empty.
        var material = FindSecretMaterial(vector, "");
        if (material is not null)
        {
            return material.Value;
        }
        // String values are scanned for script or HTML markers, except under any property named
        // "store".
        var unsafeText = FindUnsafeText(vector, "");
        if (unsafeText is not null)
        {
            return unsafeText.Value;
        }
        var command = Str(vector, "command") ?? "negotiate";
        if (!Commands.Contains(command))
        {
            return Blocked("unknown_command", "/command", "ABI command is unknown.");
        }
        // Obj returns null for a missing or non-object package, so "package": "x" reports
        // missing_package rather than ReadPackage's not_object.
        var pkgRead = ReadPackage(Obj(vector, "package"));
        if (pkgRead.Error is not null) return pkgRead.Error.Value;
        if (pkgRead.Package is null) return Blocked("missing_package", "/package", "ABI negotiation requires a package.");
        var package = pkgRead.Package;
        // A missing or non-object host also comes back from Obj as null, and ReadHost then uses
        // the default host, so ReadHost only returns a model when Error is null.
        var hostRead = ReadHost(Obj(vector, "host"));
        if (hostRead.Error is not null) return hostRead.Error.Value;
        var host = hostRead.Host!;
        // A missing or non-object caller becomes an empty object, so Str(caller, ...) below yields
        // null.
        var callerRead = ReadCaller(Obj(vector, "caller"));
        if (callerRead.Error is not null) return callerRead.Error.Value;
        var caller = callerRead.Caller;
        // Target and store are only shape-checked here; their contents take no part in the
        // decision.
        if (Has(vector, "target"))
        {
            var targetError = ReadTarget(vector.GetProperty("target"));
            if (targetError is not null) return targetError.Value;
        }
        if (Has(vector, "store"))
        {
            var snapshotError = ReadStore(vector.GetProperty("store"));
            if (snapshotError is not null) return snapshotError.Value;
        }
        // Top-level actor and reason win over the caller's; Str skips non-string values, so a
        // numeric top-level actor falls back to the caller's actor.
        var actor = Str(vector, "actor") ?? Str(caller, "actor");
        var reason = Str(vector, "reason") ?? Str(caller, "reason");
        // Mutating commands check presence first, then format, then reason presence, and only then
        // whether the top-level reason is a string.
        if (Mutating.Contains(command))
        {
            if (string.IsNullOrEmpty(actor))
            {
                return Blocked("missing_actor", "/actor", "Executing ABI-gated commands requires an actor.");
            }
            if (!ActorId.IsMatch(actor))
            {
                return Blocked("invalid_actor", "/actor", "Actor is invalid.");
            }
            if (string.IsNullOrEmpty(reason))
            {
                return Blocked("missing_reason", "/reason", "Executing ABI-gated commands requires a reason.");
            }
            // Reached when the top-level reason is not a string but the caller supplied one; with
            // no caller reason the request already failed as missing_reason.
            if (Has(vector, "reason") && vector.GetProperty("reason").ValueKind != JsonValueKind.String)
            {
                return Blocked("unknown_field", "/reason", "Reason must be a string.");
            }
        }
        else if (actor is not null && !ActorId.IsMatch(actor))
        {
            return Blocked("invalid_actor", "/actor", "Actor is invalid.");
        }
        // Negotiation time defaults to 0 and is only compared with deprecation windows and stored
        // in audit entries; any non-number "now" is rejected.
        var now = 0d;
        if (Has(vector, "now"))
        {
            if (vector.GetProperty("now").ValueKind == JsonValueKind.Number && vector.GetProperty("now").TryGetDouble(out var parsed))
            {
                now = parsed;
            }
            else
            {
                return Blocked("unknown_field", "/now", "now must be a finite number.");
            }
        }

        // Issues come back in axis order, and RankIssues takes the first issue of the worst
        // severity as primary.
        var issues = NegotiateAxes(package, host, now);
        var ranked = RankIssues(issues);
        var outcome = ranked.Outcome;
        var primary = ranked.Primary;
        // ok allows preview (supported or degraded-preview); isCompatible allows execution
        // (supported only).
        var ok = outcome is "supported" or "degraded-preview";
        var isCompatible = outcome is "supported";
        // Only a literal JSON true in either key turns best-effort on.
        var bestEffort = Bool(vector, "bestEffort") || Bool(vector, "fallback");

        // Execution needs a supported outcome; a degraded preview is refused through Boundary, and
        // best-effort is refused even when the package is fully supported.
        if (command is "execute" or "activate")
        {
            if (!isCompatible)
            {
                return Boundary(ranked, "Package is not executable on this host/app/ABI.", bestEffort);
            }
            if (bestEffort)
            {
                return Blocked("best_effort_forbidden", "/bestEffort", "Best-effort fallback cannot cross an ABI boundary.", new IssueExtra("supported", "best-effort", "boundary", "rejected"));
            }
            return Succeeded("executed", state, new SucceededExtra
            {
                Outcome = outcome,
                MayExecute = true,
                MayPreview = true,
                Package = package,
                Host = host,
                Diagnostics = issues,
                Actor = actor,
                Reason = reason,
                Command = command,
                Now = now
            });
        }

        // Preview accepts degraded-preview, but a best-effort flag is refused unless the outcome
        // is supported.
        if (command == "preview")
        {
            if (!ok)
            {
                return Boundary(ranked, "Package cannot be previewed on this host/app/ABI.", bestEffort);
            }
            if (bestEffort && !isCompatible)
            {
                return Blocked("best_effort_forbidden", "/bestEffort", "Best-effort fallback cannot cross an ABI boundary.", new IssueExtra("supported", "best-effort", "boundary", "rejected"));
            }
            return Succeeded("previewed", state, PreviewExtra(outcome, primary, issues, isCompatible, package, host, actor, reason, command, now));
        }

        // For negotiate, validate and inspect, hard outcomes return through Decided, which writes
        // no audit entry; primary is non-null here because these outcomes need at least one issue.
        if (outcome is "upgrade-required" or "rejected")
        {
            return Decided(outcome, primary!, issues);
        }
        // Supported or degraded outcomes succeed with the outcome itself as status, and an audit
        // entry is written when an actor or reason is present.
        return Succeeded(outcome, state, PreviewExtra(outcome, primary, issues, isCompatible, package, host, actor, reason, command, now));
    }

    /// <summary>
    /// Copies the primary issue's fields onto the result only when the outcome is not supported.
    /// mayExecute carries isCompatible, and a blocker object is attached only for degraded-preview.
    /// </summary>
    private static SucceededExtra PreviewExtra(string outcome, Issue? primary, List<Issue> issues, bool mayExecute, PackageModel package, HostModel host, string? actor, string? reason, string? command, double now)
    {
        var blocked = outcome != "supported" && primary is not null;
        return new SucceededExtra
        {
            Outcome = outcome,
            Code = blocked ? primary!.Code : null,
            Pointer = blocked ? primary!.Pointer : null,
            Message = blocked ? primary!.Message : null,
            Required = blocked ? primary!.Required : null,
            Actual = blocked ? primary!.Actual : null,
            Axis = blocked ? primary!.Axis : null,
            MayExecute = mayExecute,
            MayPreview = true,
            Package = package,
            Host = host,
            Diagnostics = issues,
            Actor = actor,
            Reason = reason,
            Command = command,
            Now = now,
            Blocker = outcome == "degraded-preview" ? DiagnosticBlocker(primary, issues) : null
        };
    }

    /// <summary>
    /// Compares package and host on each axis in a fixed order: manifest schema, WIT world and
    /// mode, runner protocol, Wasmtime, OS, architecture, RID, host features, app API and
    /// contributions. Each mismatch adds an Issue, and the caller guarantees both models are
    /// non-null.
    /// </summary>
    private static List<Issue> NegotiateAxes(PackageModel? pkg, HostModel? host, double now)
    {
        var issues = new List<Issue>();
        // Schema is a double against an int, so 1.5 against host 2 counts as older and gives
        // upgrade-required, while 3 against 2 is rejected.
        if (pkg!.SchemaVersion != host!.ManifestSchema)
        {
            if (pkg.SchemaVersion < host.ManifestSchema)
            {
                issues.Add(IssueOf("upgrade-required", "manifest_schema", pkg.SchemaPointer, "Package manifest schema is older than the host.", host.ManifestSchema, pkg.SchemaVersion, "manifest"));
            }
            else
            {
                issues.Add(IssueOf("rejected", "manifest_schema", pkg.SchemaPointer, "Package manifest schema is not hosted.", host.ManifestSchema, pkg.SchemaVersion, "manifest"));
            }
        }
        // A missing world is rejected, with the host's first world as the required value or ""
        // when the host lists none.
        if (string.IsNullOrEmpty(pkg.WitWorld))
        {
            issues.Add(IssueOf("rejected", "missing_wit_world", "/package/witWorld", "Package must declare a WIT world.", host.Worlds.FirstOrDefault() ?? "", "", "wit-world"));
        }
        else
        {
            var parsed = ParseWorld(pkg.WitWorld);
            if (parsed is null)
            {
                issues.Add(IssueOf("rejected", "invalid_wit_world", pkg.WitPointer, "WIT world must be namespace:package/world@version.", host.Worlds.FirstOrDefault() ?? "", pkg.WitWorld, "wit-world"));
            }
            else
            {
                // Host worlds that do not parse are dropped, so only well-formed entries can
                // match.
                var hosted = host.Worlds.Select(ParseWorld).Where(item => item is not null).Cast<WorldModel>().ToList();
                // Full is the raw string and Family the part before '@'. Two parsed worlds in one
                // family with equal versions are equal strings, so an equal version is always
                // caught here as exact.
                var exact = hosted.FirstOrDefault(item => item.Full == parsed.Full);
                var same = hosted.Where(item => item.Family == parsed.Family).ToList();
                // Deprecations are looked up by the exact package world string but only used when
                // the world is not an exact match, so a deprecated world still listed in worlds
                // passes without issue.
                var deprecation = host.Deprecations.FirstOrDefault(item => item.World == parsed.Full);
                if (exact is not null)
                {
                    if (parsed.Mode == AsyncMode)
                    {
                        issues.Add(host.AsyncPreview
                            ? IssueOf("degraded-preview", "async_preview_only", pkg.ModePointer ?? pkg.WitPointer, "Native-async WIT worlds are preview-only on this host.", CompatMode, AsyncMode, "mode")
                            : IssueOf("rejected", "async_mode_unsupported", pkg.ModePointer ?? pkg.WitPointer, "Native-async mode is not hosted on this runner protocol.", CompatMode, AsyncMode, "mode"));
                    }
                }
                else if (deprecation is not null)
                {
                    var until = deprecation.Until;
                    // The window is open only while now is strictly below until; with until 100,
                    // now 0 gives degraded-preview and now 100 gives deprecation_expired. A
                    // missing until is NaN and always counts as expired.
                    if (!double.IsNaN(until) && now < until)
                    {
                        // The required value prefers the deprecation's replacement, then the first
                        // hosted world of the same family, then "".
                        issues.Add(IssueOf("degraded-preview", "deprecated_window_open", pkg.WitPointer, "WIT world is deprecated; preview is allowed until the window closes.", deprecation.Replacement ?? same.FirstOrDefault()?.Full ?? "", parsed.Full, "deprecation"));
                    }
                    else
                    {
                        issues.Add(IssueOf("rejected", "deprecation_expired", pkg.WitPointer, "WIT world deprecation window has expired.", deprecation.Replacement ?? same.FirstOrDefault()?.Full ?? "", parsed.Full, "deprecation"));
                    }
                }
                else if (same.Count > 0)
                {
                    // Picks the newest hosted version in the family. A package asking for a newer
                    // one (4.0.0 against 3.0.0) gives upgrade-required, while an older one (2.0.0)
                    // is rejected.
                    var newer = same.OrderByDescending(item => item.Version, Comparer<string>.Create(CompareVersionCore)).First();
                    if (CompareVersionCore(parsed.Version, newer.Version) > 0)
                    {
                        issues.Add(IssueOf("upgrade-required", "wit_world_upgrade", pkg.WitPointer, "Host does not advertise this WIT world version.", newer.Full, parsed.Full, "wit-world"));
                    }
                    else
                    {
                        issues.Add(IssueOf("rejected", "wit_world_mismatch", pkg.WitPointer, "Package WIT world version is not hosted.", newer.Full, parsed.Full, "wit-world"));
                    }
                }
                else
                {
                    issues.Add(IssueOf("rejected", "wit_world_mismatch", pkg.WitPointer, "Package WIT world is not hosted.", host.Worlds.FirstOrDefault() ?? "", parsed.Full, "wit-world"));
                }
                // Added on top of the world result when the package declares or infers async mode
                // but targets a compat-named world; an inferred mode always agrees with its world,
                // so this fires only for an explicit mode.
                if (pkg.Mode == AsyncMode && parsed.Mode == CompatMode)
                {
                    issues.Add(IssueOf("rejected", "async_compat_mismatch", pkg.ModePointer ?? "/package/mode", "Async mode cannot target a compatibility WIT world.", CompatMode, AsyncMode, "mode"));
                }
            }
        }
        if (pkg.RunnerProtocol != host.RunnerProtocol)
        {
            // A higher package protocol means the host must upgrade; a lower one is rejected.
            // Required and actual swap with the branch: the package value is required for upgrades
            // and the host value for rejections.
            issues.Add(pkg.RunnerProtocol > host.RunnerProtocol
                ? IssueOf("upgrade-required", "runner_protocol_mismatch", pkg.ProtocolPointer, "Host runner protocol is older than the package requires.", pkg.RunnerProtocol, host.RunnerProtocol, "runner-protocol")
                : IssueOf("rejected", "runner_protocol_mismatch", pkg.ProtocolPointer, "Package runner protocol is not spoken by this host.", host.RunnerProtocol, pkg.RunnerProtocol, "runner-protocol"));
        }
        var wasmtimeBlocked = pkg.WasmtimeRange?.Error;
        if (wasmtimeBlocked is not null)
        {
            issues.Add(wasmtimeBlocked.Value.Blocker is null
                ? IssueOf("rejected", "invalid_range", pkg.WasmtimePointer, "Wasmtime requirement is not a closed range.", HostWasmtimeRequirement, pkg.Wasmtime, "wasmtime")
                : IssueFromBlocked(wasmtimeBlocked.Value, "wasmtime"));
        }
        else if (pkg.WasmtimeRange is not null)
        {
            // Compares the host's Wasmtime version, not its requirement string, with the package
            // range: too old gives upgrade-required and too new is rejected, so "=48.0.0" against
            // 48.0.2 is rejected as newer.
            var class_ = ClassifyRange(pkg.WasmtimeRange, host.Wasmtime, pkg.WasmtimePointer, "wasmtime", pkg.Wasmtime,
                new RangeLabels("wasmtime_too_old", "wasmtime_too_new", "wasmtime_mismatch", "upgrade-required", "rejected",
                    "Host Wasmtime is older than the package requires.", "Host Wasmtime is newer than the package engine epoch.", "Host Wasmtime does not satisfy the package requirement."));
            if (class_ is not null)
            {
                issues.Add(class_);
            }
        }
        // Matching is exact and case-sensitive: "Windows" does not match "windows", and an empty
        // declared list matches nothing and is rejected.
        if (pkg.Os is not null && !pkg.Os.Contains(host.Os))
        {
            issues.Add(IssueOf("rejected", "os_mismatch", pkg.OsPointer, "Package does not support this OS.", string.Join(",", pkg.Os), host.Os, "os"));
        }
        if (pkg.Arch is not null && !pkg.Arch.Contains(host.Arch))
        {
            issues.Add(IssueOf("rejected", "arch_mismatch", pkg.ArchPointer, "Package does not support this architecture.", string.Join(",", pkg.Arch), host.Arch, "arch"));
        }
        if (pkg.Rids is not null && !pkg.Rids.Contains(host.Rid))
        {
            issues.Add(IssueOf("rejected", "rid_mismatch", pkg.RidPointer, "Package does not support this RID.", string.Join(",", pkg.Rids), host.Rid, "rid"));
        }
        // Stops at the first missing feature, so at most one host_feature_missing issue is added;
        // actual lists all host flags.
        if (pkg.HostFeatures is not null)
        {
            foreach (var feature in pkg.HostFeatures)
            {
                if (!host.FeatureFlags.Contains(feature))
                {
                    issues.Add(IssueOf("upgrade-required", "host_feature_missing", pkg.FeaturePointer, "Host does not advertise a required feature flag.", feature, string.Join(",", host.FeatureFlags), "host-feature"));
                    break;
                }
            }
        }
        var appApiBlocked = pkg.AppApiRange?.Error;
        if (appApiBlocked is not null)
        {
            issues.Add(IssueFromBlocked(appApiBlocked.Value, "app-api"));
        }
        else if (pkg.AppApiRange is not null)
        {
            // All three app-API cases share the code app_api_range. Against host 1.5.0, "^1.6.0"
            // is older and gives upgrade-required, while "~1.4.0" (below 1.5.0) is newer and
            // rejected.
            var issue = ClassifyRange(pkg.AppApiRange, host.AppApi, pkg.AppApiPointer, "app-api", pkg.AppApi,
                new RangeLabels("app_api_range", "app_api_range", "app_api_range", "upgrade-required", "rejected",
                    "Application API is older than the package range.", "Application API is newer than the package range.", "Application API is outside the package range."));
            if (issue is not null)
            {
                issues.Add(issue);
            }
        }
        // Stops at the first contribution the host cannot provide, so at most one capability issue
        // is added, and it is rejected.
        if (pkg.Contributions is not null)
        {
            foreach (var contribution in pkg.Contributions)
            {
                if (!host.Capabilities.Contains(contribution))
                {
                    issues.Add(IssueOf("rejected", "contribution_capability_missing", pkg.CapabilityPointer, "Host cannot satisfy a required contribution capability.", contribution, string.Join(",", host.Capabilities), "capability"));
                    break;
                }
            }
        }
        return issues;
    }

    /// <summary>
    /// Returns null when the actual version satisfies the range; otherwise marks each failing
    /// comparator as showing the host older or newer. Only one direction picks the matching label
    /// and outcome; both or neither is a rejected mismatch.
    /// </summary>
    private static Issue? ClassifyRange(VersionRange range, string actual, string pointer, string axis, string? requiredRaw, RangeLabels labels)
    {
        if (RangeOkValue(actual, range))
        {
            return null;
        }
        var older = false;
        var newer = false;
        foreach (var comparator in range.Comparators)
        {
            // Comparing against each comparator's core means prerelease suffixes in the range
            // never affect the result.
            var cmp = CompareVersionCore(actual, comparator.Version.Core);
            if (comparator.Op == "=" && cmp != 0)
            {
                if (cmp < 0) older = true; else newer = true;
            }
            if (comparator.Op == ">=" && cmp < 0) older = true;
            if (comparator.Op == ">" && cmp <= 0) older = true;
            if (comparator.Op == "<" && cmp >= 0) newer = true;
            if (comparator.Op == "<=" && cmp > 0) newer = true;
        }
        if (older && !newer)
        {
            return IssueOf(labels.OlderOutcome, labels.Older, pointer, labels.OlderMessage, requiredRaw, actual, axis);
        }
        if (newer && !older)
        {
            return IssueOf(labels.NewerOutcome, labels.Newer, pointer, labels.NewerMessage, requiredRaw, actual, axis);
        }
        return IssueOf("rejected", labels.Mismatch, pointer, labels.MismatchMessage, requiredRaw, actual, axis);
    }

    /// <summary>
    /// With no issues the result is supported with no primary. Otherwise the worst severity wins
    /// and the first issue at that severity becomes primary; for example a degraded async issue
    /// plus a runner-protocol upgrade gives upgrade-required with the protocol issue as primary.
    /// </summary>
    private static Ranked RankIssues(List<Issue> issues)
    {
        if (issues.Count == 0)
        {
            return new Ranked("supported", null, 0);
        }
        var worst = issues.Max(item => Severity.GetValueOrDefault(item.Outcome));
        var primary = issues.First(item => Severity.GetValueOrDefault(item.Outcome) == worst);
        return new Ranked(primary.Outcome, primary, worst);
    }

    /// <summary>
    /// Required and actual become strings through Scalar, so 2 becomes "2" and null becomes "".
    /// </summary>
    private static Issue IssueOf(string outcome, string code, string pointer, string message, object? required, object? actual, string axis)
        => new(outcome, code, pointer, message, Scalar(required), Scalar(actual), axis);

    /// <summary>
    /// Converts a blocked result into a rejected Issue on the given axis, falling back to
    /// invalid_range, "/" and "" for missing fields.
    /// </summary>
    private static Issue IssueFromBlocked(ExtensionAbiCompatibilityResult blocked, string axis)
        => IssueOf("rejected", blocked.Code ?? "invalid_range", blocked.Pointer ?? "/", blocked.Message ?? "", blocked.Required, blocked.Actual, axis);

    /// <summary>
    /// Builds the blocker object from the primary issue plus the full diagnostics list; without a
    /// primary there is no blocker.
    /// </summary>
    private static JsonObject? DiagnosticBlocker(Issue? primary, List<Issue> issues)
    {
        if (primary is null)
        {
            return null;
        }
        return new JsonObject
        {
            ["code"] = primary.Code,
            ["pointer"] = primary.Pointer,
            ["message"] = primary.Message,
            ["required"] = primary.Required,
            ["actual"] = primary.Actual,
            ["axis"] = primary.Axis,
            ["outcome"] = primary.Outcome,
            ["diagnostics"] = IssuesArray(issues)
        };
    }

    /// <summary>
    /// Builds a failed result for upgrade-required or rejected: status and outcome are the same
    /// string, both permission flags are false, and there is no guest view, audit or store
    /// snapshot. The positional arguments follow the same order as in Succeeded.
    /// </summary>
    private static ExtensionAbiCompatibilityResult Decided(string outcome, Issue primary, List<Issue> issues)
    {
        var blocker = DiagnosticBlocker(primary, issues);
        return new ExtensionAbiCompatibilityResult(
            false,
            outcome,
            outcome,
            primary.Code,
            primary.Pointer,
            primary.Message,
            blocker is null ? null : El(blocker),
            primary.Required,
            primary.Actual,
            primary.Axis,
            false,
            false,
            null,
            El(IssuesArray(issues)),
            null,
            null);
    }

    /// <summary>
    /// Failure used when a command crosses the allowed outcome: the code is always
    /// incompatible_boundary with required "supported" and actual set to the ranked outcome. Only
    /// the primary issue is listed, and the preview flag is true when the outcome is
    /// degraded-preview.
    /// </summary>
    private static ExtensionAbiCompatibilityResult Boundary(Ranked ranked, string message, bool bestEffort)
    {
        var primary = ranked.Primary ?? IssueOf(ranked.Outcome, "incompatible_boundary", "/", message, "supported", ranked.Outcome, "boundary");
        var blocker = new JsonObject
        {
            ["code"] = "incompatible_boundary",
            ["pointer"] = primary.Pointer,
            ["message"] = message,
            ["required"] = "supported",
            ["actual"] = ranked.Outcome,
            ["axis"] = primary.Axis,
            ["outcome"] = ranked.Outcome,
            ["diagnostics"] = ranked.Primary is not null ? new JsonArray { IssueNode(primary) } : new JsonArray()
        };
        return new ExtensionAbiCompatibilityResult(
            false,
            ranked.Outcome,
            ranked.Outcome,
            "incompatible_boundary",
            primary.Pointer,
            message,
            El(blocker),
            "supported",
            ranked.Outcome,
            primary.Axis,
            false,
            ranked.Outcome == "degraded-preview",
            null,
            El(ranked.Primary is not null ? new JsonArray { IssueNode(primary) } : new JsonArray()),
            null,
            null);
    }

    /// <summary>
    /// Builds a successful result with a narrow guest view (ids, outcome, flags and host platform
    /// fields) and, when an actor or reason is present, appends an audit entry to the shared store.
    /// </summary>
    private static ExtensionAbiCompatibilityResult Succeeded(string status, ExtensionAbiCompatibilityStore state, SucceededExtra extra)
    {
        var package = extra.Package;
        var guestView = new JsonObject
        {
            ["storage"] = Storage,
            ["packageId"] = package?.PackageId,
            ["digest"] = package?.Digest,
            ["outcome"] = extra.Outcome,
            ["mayExecute"] = extra.MayExecute,
            ["mayPreview"] = extra.MayPreview,
            ["witWorld"] = package?.WitWorld,
            ["runnerProtocol"] = package?.RunnerProtocol,
            ["wasmtime"] = HostWasmtime,
            ["os"] = extra.Host?.Os,
            ["rid"] = extra.Host?.Rid,
            ["arch"] = extra.Host?.Arch,
            ["mode"] = package?.Mode ?? extra.Host?.Mode ?? CompatMode
        };
        if (extra.Actor is not null || extra.Reason is not null)
        {
            // Seq is raised before the entry is built, so the first audited success in a store
            // gets "exabi_0001"; D4 pads to four digits, and the id grows wider past 9999.
            state.Seq += 1;
            state.Audit.Add(new AbiAuditEntry
            {
                AuditId = $"exabi_{state.Seq:D4}",
                At = extra.Now,
                Actor = extra.Actor,
                Reason = extra.Reason,
                Command = extra.Command,
                PackageId = package?.PackageId,
                Digest = package?.Digest,
                Outcome = extra.Outcome
            });
            // Keeps only the newest 64 entries; Seq keeps counting, so ids stay unique after older
            // entries are dropped.
            if (state.Audit.Count > 64)
            {
                state.Audit = state.Audit.TakeLast(64).ToList();
            }
        }
        return new ExtensionAbiCompatibilityResult(
            true,
            status,
            extra.Outcome,
            extra.Code,
            extra.Pointer,
            extra.Message,
            extra.Blocker is null ? null : El(extra.Blocker),
            extra.Required,
            extra.Actual,
            extra.Axis,
            extra.MayExecute,
            extra.MayPreview,
            El(guestView),
            El(IssuesArray(extra.Diagnostics)),
            El(new JsonArray([.. state.Audit.Select(item => item.ToNode())])),
            El(state.GuestStore()));
    }

    /// <summary>
    /// Builds a request-level failure. Without extra the outcome is rejected and only code, pointer
    /// and message go into the blocker; with extra its required, actual, axis and outcome are
    /// added.
    /// </summary>
    private static ExtensionAbiCompatibilityResult Blocked(string code, string pointer, string message, IssueExtra? extra = null)
    {
        var blocked = new JsonObject { ["code"] = code, ["pointer"] = pointer, ["message"] = message };
        if (extra is not null)
        {
            blocked["required"] = extra.Required;
            blocked["actual"] = extra.Actual;
            blocked["axis"] = extra.Axis;
            blocked["outcome"] = extra.Outcome;
        }
        return new ExtensionAbiCompatibilityResult(
            false,
            extra?.Outcome ?? "rejected",
            extra?.Outcome ?? "rejected",
            code,
            pointer,
            message,
            El(blocked),
            extra?.Required,
            extra?.Actual,
            extra?.Axis,
            false,
            false,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Validates and normalizes the package object. A missing package returns neither model nor
    /// error so the caller can report missing_package; otherwise the first format problem is
    /// returned as the error.
    /// </summary>
    private static (PackageModel? Package, ExtensionAbiCompatibilityResult? Error) ReadPackage(JsonElement? raw)
    {
        if (!raw.HasValue)
        {
            return (null, null);
        }
        if (raw.Value.ValueKind != JsonValueKind.Object)
        {
            return (null, Blocked("not_object", "/package", "Package must be an object."));
        }
        var unknown = Unknown(raw.Value, PackageKeys);
        if (unknown is not null)
        {
            return (null, Blocked("unknown_field", $"/package/{unknown}", $"Unknown field {unknown}."));
        }
        // Only packageId is mandatory; version, digest and accountId are checked only when present
        // and not null, and a present non-string fails its format check.
        var packageId = Str(raw.Value, "packageId");
        if (packageId is null || !PackageId.IsMatch(packageId))
        {
            return (null, Blocked("invalid_package_id", "/package/packageId", "Package id is invalid."));
        }
        if (Has(raw.Value, "version"))
        {
            var version = Str(raw.Value, "version");
            if (version is null || !SemVer.IsMatch(version))
            {
                return (null, Blocked("invalid_version", "/package/version", "Package version must be SemVer."));
            }
        }
        if (Has(raw.Value, "digest"))
        {
            var digest = Str(raw.Value, "digest");
            if (digest is null || !Digest.IsMatch(digest))
            {
                return (null, Blocked("invalid_digest", "/package/digest", "Package digest must be sha256:<64 hex>."));
            }
        }
        if (Has(raw.Value, "accountId"))
        {
            var account = Str(raw.Value, "accountId");
            if (account is null || !AccountId.IsMatch(account))
            {
                return (null, Blocked("invalid_account_id", "/package/accountId", "Package account is invalid."));
            }
        }
        // A null compatibility is treated as absent; anything else must be an object with allowed
        // keys only.
        var compat = Has(raw.Value, "compatibility") ? raw.Value.GetProperty("compatibility") : (JsonElement?)null;
        if (compat.HasValue && compat.Value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
        {
            if (compat.Value.ValueKind != JsonValueKind.Object)
            {
                return (null, Blocked("not_object", "/package/compatibility", "Compatibility must be an object."));
            }
            var cunknown = Unknown(compat.Value, CompatKeys);
            if (cunknown is not null)
            {
                return (null, Blocked("unknown_field", $"/package/compatibility/{cunknown}", $"Unknown field {cunknown}."));
            }
        }

        // The first finite number wins, then 2; a string such as "2" is not a number and is
        // skipped, so it falls back to the default.
        var schemaVersion = FirstNumber(Num(raw.Value, "schemaVersion"), Num(raw.Value, "manifestSchema"), Num(compat, "schema"), 2);
        // FirstString skips blank strings, so "witWorld": "" falls through to "world" or
        // compatibility.witWorld.
        var witWorld = FirstString(Str(raw.Value, "witWorld"), Str(raw.Value, "world"), Str(compat, "witWorld"));
        // The pointer follows which key is present, not which value was used, so a blank witWorld
        // still points diagnostics at /package/witWorld.
        var witPointer = Has(raw.Value, "witWorld")
            ? "/package/witWorld"
            : Has(raw.Value, "world") ? "/package/world" : "/package/compatibility/witWorld";
        // Later converted with Convert.ToInt32, which rounds to the nearest integer with ties to
        // even, so 1.5 becomes 2.
        var runnerProtocol = FirstNumber(Num(raw.Value, "runnerProtocol"), Num(raw.Value, "protocol"), Num(compat, "runnerProtocol"), 1);
        var protocolPointer = Has(raw.Value, "runnerProtocol") || Has(raw.Value, "protocol") ? "/package/runnerProtocol" : "/package/compatibility/runnerProtocol";
        // With no requirement anywhere the package gets the host's own exact requirement.
        var wasmtime = FirstString(Str(raw.Value, "wasmtime"), Str(raw.Value, "wasmtimeRequirement"), Str(compat, "wasmtime"), HostWasmtimeRequirement);
        var wasmtimePointer = Has(raw.Value, "wasmtime") || Has(raw.Value, "wasmtimeRequirement") ? "/package/wasmtime" : "/package/compatibility/wasmtime";

        // Package-level lists win over compatibility lists, and a single string becomes a one-item
        // list; the pointer stays /package/os even when the value came from compatibility.
        var os = AsList(FirstDefined(Prop(raw.Value, "os"), Prop(compat, "os")), "/package/os");
        if (os.Error is not null) return (null, os.Error);
        var arch = AsList(FirstDefined(Prop(raw.Value, "arch"), Prop(compat, "arch")), "/package/arch");
        if (arch.Error is not null) return (null, arch.Error);
        // Precedence is rids, rid, compatibility.rids, then compatibility.rid, and every entry
        // must match the os-arch RID shape.
        var rids = AsList(FirstDefined(Prop(raw.Value, "rids"), Prop(raw.Value, "rid"), Prop(compat, "rids"), Prop(compat, "rid")), Has(raw.Value, "rid") ? "/package/rid" : "/package/rids");
        if (rids.Error is not null) return (null, rids.Error);
        if (rids.Values is not null)
        {
            foreach (var rid in rids.Values)
            {
                if (!Rid.IsMatch(rid))
                {
                    return (null, Blocked("invalid_rid", "/package/rids", "RID must be os-arch."));
                }
            }
        }
        // hostFeatures wins over featureFlags, then compatibility.hostFeatures, and every entry
        // must match Feature.
        var hostFeatures = AsList(FirstDefined(Prop(raw.Value, "hostFeatures"), Prop(raw.Value, "featureFlags"), Prop(compat, "hostFeatures")), "/package/hostFeatures");
        if (hostFeatures.Error is not null) return (null, hostFeatures.Error);
        if (hostFeatures.Values is not null)
        {
            foreach (var feature in hostFeatures.Values)
            {
                if (!Feature.IsMatch(feature))
                {
                    return (null, Blocked("invalid_feature", "/package/hostFeatures", "Host feature flag is invalid."));
                }
            }
        }
        // Contributions come only from the package itself, never from compatibility.
        var contributions = AsList(FirstDefined(Prop(raw.Value, "contributions"), Prop(raw.Value, "capabilities")), "/package/contributions");
        if (contributions.Error is not null) return (null, contributions.Error);
        if (contributions.Values is not null)
        {
            foreach (var contribution in contributions.Values)
            {
                if (!Capability.IsMatch(contribution))
                {
                    return (null, Blocked("invalid_capability", "/package/contributions", "Contribution capability is invalid."));
                }
            }
        }

        // Takes the first non-blank of appApi, appApiRange, compatibility.appApi and
        // compatibility.host, with a pointer naming the key actually present.
        var appApi = FirstString(Str(raw.Value, "appApi"), Str(raw.Value, "appApiRange"), Str(compat, "appApi"), Str(compat, "host"));
        var appApiPointer = Has(raw.Value, "appApi") || Has(raw.Value, "appApiRange") ? "/package/appApi" : Has(compat, "appApi") ? "/package/compatibility/appApi" : "/package/compatibility/host";
        // An explicit mode is taken as given, and only the value "async" affects negotiation; with
        // no mode it is inferred from the world, defaulting to compat.
        string? mode = FirstString(Str(raw.Value, "mode"), Str(compat, "mode")) ?? InferMode(witWorld);

        // Range syntax problems fail the whole request here instead of becoming negotiation
        // issues.
        VersionRange? wasmtimeRange2 = null;
        if (wasmtime is not null)
        {
            wasmtimeRange2 = ParseRange(wasmtime, wasmtimePointer);
            if (wasmtimeRange2.Error is not null) return (null, wasmtimeRange2.Error);
        }
        VersionRange? ar = null;
        if (appApi is not null)
        {
            ar = ParseRange(appApi, appApiPointer);
            if (ar.Error is not null) return (null, ar.Error);
        }
        var package = new PackageModel
        {
            PackageId = packageId,
            Version = Str(raw.Value, "version"),
            Digest = Str(raw.Value, "digest"),
            SchemaVersion = schemaVersion,
            SchemaPointer = Has(raw.Value, "schemaVersion") || Has(raw.Value, "manifestSchema") ? "/package/schemaVersion" : "/package/compatibility/schema",
            WitWorld = witWorld,
            WitPointer = witPointer,
            RunnerProtocol = Convert.ToInt32(runnerProtocol),
            ProtocolPointer = protocolPointer,
            Wasmtime = wasmtime,
            WasmtimePointer = wasmtimePointer,
            WasmtimeRange = wasmtimeRange2,
            Os = os.Values,
            OsPointer = "/package/os",
            Arch = arch.Values,
            ArchPointer = "/package/arch",
            Rids = rids.Values,
            RidPointer = Has(raw.Value, "rid") ? "/package/rid" : "/package/rids",
            HostFeatures = hostFeatures.Values,
            FeaturePointer = "/package/hostFeatures",
            AppApi = appApi,
            AppApiPointer = appApiPointer,
            AppApiRange = ar,
            Mode = mode,
            ModePointer = Has(raw.Value, "mode") ? "/package/mode" : "/package/compatibility/mode",
            Contributions = contributions.Values,
            CapabilityPointer = Has(raw.Value, "contributions") ? "/package/contributions" : "/package/capabilities"
        };
        return (package, null);
    }

    /// <summary>
    /// Reads the host advertisement over built-in defaults that mirror AdvertisedHost. A missing
    /// host yields the defaults; given lists replace the defaults whole, and scalar fields fall
    /// back per field.
    /// </summary>
    private static (HostModel? Host, ExtensionAbiCompatibilityResult? Error) ReadHost(JsonElement? raw)
    {
        var defaults = new HostModel
        {
            Wasmtime = HostWasmtime,
            WasmtimeRequirement = HostWasmtimeRequirement,
            RunnerProtocol = HostRunnerProtocol,
            ManifestSchema = HostManifestSchema,
            Os = "windows",
            Arch = "x64",
            Rid = "win-x64",
            FeatureFlags = [.. HostFeatureFlags],
            AppApi = "1.5.0",
            AppId = "app.dramenex-code",
            Mode = CompatMode,
            AsyncPreview = true,
            Worlds = [.. HostWorlds],
            Capabilities = [.. HostCapabilities],
            Deprecations = []
        };
        if (raw is null)
        {
            return (defaults, null);
        }
        var host = raw.Value;
        if (host.ValueKind != JsonValueKind.Object)
        {
            return (null, Blocked("not_object", "/host", "Host advertisement must be an object."));
        }
        var unknown = Unknown(host, HostKeys);
        if (unknown is not null)
        {
            return (null, Blocked("unknown_field", $"/host/{unknown}", $"Unknown field {unknown}."));
        }
        // Lists absent from the host are rebuilt from the defaults as JSON so they go through the
        // same AsList checks.
        var hostWorlds = AsList(Has(host, "worlds") ? host.GetProperty("worlds") : StringArrayEl(defaults.Worlds), "/host/worlds");
        if (hostWorlds.Error is not null) return (null, hostWorlds.Error);
        var hostFeatures = AsList(Has(host, "featureFlags") ? host.GetProperty("featureFlags") : Has(host, "features") ? host.GetProperty("features") : StringArrayEl(defaults.FeatureFlags), "/host/featureFlags");
        if (hostFeatures.Error is not null) return (null, hostFeatures.Error);
        var hostCaps = AsList(Has(host, "capabilities") ? host.GetProperty("capabilities") : StringArrayEl(defaults.Capabilities), "/host/capabilities");
        if (hostCaps.Error is not null) return (null, hostCaps.Error);
        var deprecations = new List<DeprecationModel>();
        // Each deprecation must be an object with a valid world; until is read only from a JSON
        // number and otherwise becomes NaN, which NegotiateAxes treats as expired.
        if (Has(host, "deprecations"))
        {
            var list = host.GetProperty("deprecations");
            if (list.ValueKind != JsonValueKind.Array)
            {
                return (null, Blocked("not_object", "/host/deprecations", "Deprecations must be an array."));
            }
            var index = 0;
            foreach (var item in list.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    return (null, Blocked("not_object", $"/host/deprecations/{index}", "Deprecation must be an object."));
                }
                var innerUnknown = Unknown(item, DeprecationKeys);
                if (innerUnknown is not null)
                {
                    return (null, Blocked("unknown_field", $"/host/deprecations/{index}/{innerUnknown}", $"Unknown field {innerUnknown}."));
                }
                var world = Str(item, "world");
                if (world is null || !World.IsMatch(world))
                {
                    return (null, Blocked("invalid_wit_world", $"/host/deprecations/{index}/world", "Deprecation world is invalid."));
                }
                var until = item.TryGetProperty("until", out var untilEl) && untilEl.ValueKind == JsonValueKind.Number && untilEl.TryGetDouble(out var untilDouble) ? untilDouble : double.NaN;
                deprecations.Add(new DeprecationModel(world, until, Str(item, "replacement")));
                index++;
            }
        }
        // A present runnerProtocol must be a whole number, so 1.0 is accepted but "1" and 1.5 are
        // rejected.
        var runnerRaw = Has(host, "runnerProtocol") ? Num(host, "runnerProtocol") : defaults.RunnerProtocol;
        if (runnerRaw is not { } rv || rv != Math.Floor(rv))
        {
            return (null, Blocked("unknown_field", "/host/runnerProtocol", "Runner protocol must be an integer."));
        }
        var dto = new HostModel
        {
            Wasmtime = Str(host, "wasmtime") ?? defaults.Wasmtime,
            WasmtimeRequirement = Str(host, "wasmtimeRequirement") ?? defaults.WasmtimeRequirement,
            RunnerProtocol = Convert.ToInt32(rv),
            ManifestSchema = Convert.ToInt32(Num(host, "manifestSchema") ?? defaults.ManifestSchema),
            Os = Str(host, "os") ?? defaults.Os,
            Arch = Str(host, "arch") ?? defaults.Arch,
            Rid = Str(host, "rid") ?? defaults.Rid,
            FeatureFlags = hostFeatures.Values ?? [],
            AppApi = Str(host, "appApi") ?? defaults.AppApi,
            AppId = Str(host, "appId") ?? defaults.AppId,
            Mode = Str(host, "mode") ?? defaults.Mode,
            AsyncPreview = Has(host, "asyncPreview") ? Bool(host, "asyncPreview") : defaults.AsyncPreview,
            Worlds = hostWorlds.Values ?? [],
            Capabilities = hostCaps.Values ?? [],
            Deprecations = deprecations
        };
        return (dto, null);
    }

    /// <summary>
    /// Returns the caller as a detached copy, or an empty object when absent; on error the element
    /// is default and must not be read.
    /// </summary>
    private static (JsonElement Caller, ExtensionAbiCompatibilityResult? Error) ReadCaller(JsonElement? raw)
    {
        if (raw is null)
        {
            return (El(new JsonObject()), null);
        }
        if (raw.Value.ValueKind != JsonValueKind.Object)
        {
            return (default, Blocked("not_object", "/caller", "Caller must be an object."));
        }
        var unknown = Unknown(raw.Value, CallerKeys);
        if (unknown is not null)
        {
            return (default, Blocked("unknown_field", "/caller/" + unknown, "Unknown field " + unknown + "."));
        }
        if (Has(raw.Value, "accountId"))
        {
            var account = Str(raw.Value, "accountId");
            if (account is null || !AccountId.IsMatch(account))
            {
                return (default, Blocked("invalid_account_id", "/caller/accountId", "Caller account is invalid."));
            }
        }
        return (raw.Value.Clone(), null);
    }

    /// <summary>
    /// Checks only the target's shape and keys; its values are not compared with the package.
    /// </summary>
    private static ExtensionAbiCompatibilityResult? ReadTarget(JsonElement raw)
    {
        if (raw.ValueKind != JsonValueKind.Object)
        {
            return Blocked("not_object", "/target", "Target must be an object.");
        }
        var unknown = Unknown(raw, TargetKeys);
        if (unknown is not null)
        {
            return Blocked("unknown_field", "/target/" + unknown, "Unknown field " + unknown + ".");
        }
        return null;
    }

    /// <summary>
    /// Checks only the store snapshot's shape and keys; its contents are not applied to the store
    /// by this method.
    /// </summary>
    private static ExtensionAbiCompatibilityResult? ReadStore(JsonElement raw)
    {
        if (raw.ValueKind != JsonValueKind.Object)
        {
            return Blocked("not_object", "/store", "Store snapshot must be an object.");
        }
        var unknown = Unknown(raw, StoreKeys);
        if (unknown is not null)
        {
            return Blocked("unknown_field", "/store/" + unknown, "Unknown field " + unknown + ".");
        }
        return null;
    }

    /// <summary>
    /// World holds the world name, Version the x.y.z part, Family everything before '@', and Full
    /// the original string.
    /// </summary>
    private sealed record WorldModel(string Namespace, string Package, string World, string Version, string Family, string Full, string Mode);

    /// <summary>
    /// Parses a world string, returning null for null or malformed input.
    /// </summary>
    private static WorldModel? ParseWorld(string? value)
    {
        if (value is null)
        {
            return null;
        }
        var match = World.Match(value);
        if (!match.Success)
        {
            return null;
        }
        var versionPart = match.Groups[3].Value;
        // Mode comes only from the world name, so "provider-async" is async while a namespace or
        // package name containing "async" is not.
        var mode = versionPart.Contains(AsyncMode, StringComparison.Ordinal) ? AsyncMode : CompatMode;
        return new WorldModel(match.Groups[1].Value, match.Groups[2].Value, versionPart, match.Groups[4].Value,
            $"{match.Groups[1].Value}:{match.Groups[2].Value}/{versionPart}", value, mode);
    }

    private static string InferMode(string? witWorld) => ParseWorld(witWorld)?.Mode ?? CompatMode;

    /// <summary>
    /// Holds either an Error or the ANDed comparators parsed from the trimmed range text.
    /// </summary>
    private sealed class VersionRange
    {
        public ExtensionAbiCompatibilityResult? Error { get; init; }
        public List<Comparator> Comparators { get; init; } = [];
        public string Raw { get; init; } = "";
    }

    private sealed record Comparator(string Op, SemVerModel Version);

    private sealed record SemVerModel(int Major, int Minor, int Patch, string Core);

    /// <summary>
    /// Parses a whitespace-separated AND of comparators: caret and tilde forms, operators &gt;=,
    /// &lt;=, &gt;, &lt; and =, and bare versions read as exact. Wildcards are unbounded_range and
    /// URL-like or file prefixes are fetch_forbidden.
    /// </summary>
    private static VersionRange ParseRange(string raw, string pointer)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new VersionRange { Error = Blocked("invalid_range", pointer, "Version range must be a non-empty string.") };
        }
        var value = raw.Trim();
        if (value == "*" || value == "latest" || value == "x" || value == "X")
        {
            return new VersionRange { Error = Blocked("unbounded_range", pointer, "Unbounded version ranges are not allowed.") };
        }
        if (Regex.IsMatch(value, "^(file:|git\\+|https?:|ssh:)", RegexOptions.IgnoreCase))
        {
            return new VersionRange { Error = Blocked("fetch_forbidden", pointer, "ABI negotiation cannot fetch package content.") };
        }
        var comparators = new List<Comparator>();
        // Each token must stand alone, so ">= 1.2.0" splits into ">=" and "1.2.0" and fails, and
        // "||" is not accepted.
        foreach (var part in Regex.Split(value, "\\s+"))
        {
            if (part.StartsWith('^'))
            {
                var plain = part[1..];
                var cv = ParseSemVer(plain);
                if (cv is null)
                {
                    return new VersionRange { Error = Blocked("invalid_range", pointer, $"Invalid caret range {value}.") };
                }
                comparators.AddRange(Caret(cv));
            }
            else if (part.StartsWith('~'))
            {
                var plain = part[1..];
                var tv = ParseSemVer(plain);
                if (tv is null)
                {
                    return new VersionRange { Error = Blocked("invalid_range", pointer, $"Invalid tilde range {value}.") };
                }
                comparators.Add(new Comparator(">=", tv));
                comparators.Add(new Comparator("<", BumpMinor(tv)));
            }
            else
            {
                // Anything after x.y.z is allowed here but dropped by ParseSemVer, so
                // "=48.0.2-rc1" pins 48.0.2; "1.2" and "1.2.x" fail.
                var match = Regex.Match(part, "^(>=|<=|>|<|=)?(\\d+\\.\\d+\\.\\d+.*)$");
                if (!match.Success)
                {
                    return new VersionRange { Error = Blocked("invalid_range", pointer, $"Invalid version range {value}.") };
                }
                var cv = ParseSemVer(match.Groups[2].Value);
                if (cv is null)
                {
                    return new VersionRange { Error = Blocked("invalid_range", pointer, $"Invalid version range {value}.") };
                }
                comparators.Add(new Comparator(string.IsNullOrEmpty(match.Groups[1].Value) ? "=" : match.Groups[1].Value, cv));
            }
        }
        return new VersionRange { Comparators = comparators, Raw = value };
    }

    /// <summary>
    /// Caret locks the leftmost non-zero part: ^1.2.3 is &gt;=1.2.3 &lt;2.0.0, ^0.2.3 is &lt;0.3.0,
    /// and ^0.0.3 is &lt;0.0.4.
    /// </summary>
    private static List<Comparator> Caret(SemVerModel version)
    {
        if (version.Major > 0)
        {
            return [new Comparator(">=", version), new Comparator("<", new SemVerModel(version.Major + 1, 0, 0, $"{version.Major + 1}.0.0"))];
        }
        if (version.Minor > 0)
        {
            return [new Comparator(">=", version), new Comparator("<", new SemVerModel(0, version.Minor + 1, 0, $"0.{version.Minor + 1}.0"))];
        }
        return [new Comparator(">=", version), new Comparator("<", new SemVerModel(0, 0, version.Patch + 1, $"0.0.{version.Patch + 1}"))];
    }

    /// <summary>
    /// Used for tilde ranges: ~1.4.2 becomes &gt;=1.4.2 &lt;1.5.0.
    /// </summary>
    private static SemVerModel BumpMinor(SemVerModel version)
        => new(version.Major, version.Minor + 1, 0, $"{version.Major}.{version.Minor + 1}.0");

    /// <summary>
    /// Reads the leading x.y.z and ignores any suffix. A part larger than int.MaxValue makes
    /// int.Parse throw OverflowException, which nothing in this method catches.
    /// </summary>
    private static SemVerModel? ParseSemVer(string? value)
    {
        if (value is null)
        {
            return null;
        }
        var match = SemVer.Match(value);
        if (!match.Success)
        {
            return null;
        }
        return new SemVerModel(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value), $"{match.Groups[1].Value}.{match.Groups[2].Value}.{match.Groups[3].Value}");
    }

    /// <summary>
    /// Unparseable versions never satisfy a range; otherwise every comparator must hold.
    /// </summary>
    private static bool RangeOkValue(string value, VersionRange range)
    {
        var version = ParseSemVer(value);
        if (version is null)
        {
            return false;
        }
        foreach (var comparator in range.Comparators)
        {
            var cmp = CompareVersionCore(version.Core, comparator.Version.Core);
            if (comparator.Op == "=" && cmp != 0) return false;
            if (comparator.Op == ">=" && cmp < 0) return false;
            if (comparator.Op == "<=" && cmp > 0) return false;
            if (comparator.Op == ">" && cmp <= 0) return false;
            if (comparator.Op == "<" && cmp >= 0) return false;
        }
        return true;
    }

    /// <summary>
    /// Compares numerically part by part, so 1.10.0 is above 1.9.0; only the sign is meaningful. If
    /// either side fails to parse it falls back to ordinal string order.
    /// </summary>
    private static int CompareVersionCore(string left, string right)
    {
        var lv = ParseSemVer(left);
        var rv = ParseSemVer(right);
        if (lv is null || rv is null)
        {
            return string.CompareOrdinal(left, right);
        }
        if (lv.Major != rv.Major) return lv.Major - rv.Major;
        if (lv.Minor != rv.Minor) return lv.Minor - rv.Minor;
        return lv.Patch - rv.Patch;
    }

    /// <summary>
    /// Absent or null gives (null, null), meaning not declared, which differs from an empty array:
    /// an empty list is declared and so matches nothing.
    /// </summary>
    private static (List<string>? Values, ExtensionAbiCompatibilityResult? Error) AsList(JsonElement? value, string pointer)
    {
        if (value is null || value.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return (null, null);
        }
        if (value.Value.ValueKind == JsonValueKind.String)
        {
            return ([value.Value.GetString()!], null);
        }
        if (value.Value.ValueKind == JsonValueKind.Array)
        {
            var list = new List<string>();
            foreach (var item in value.Value.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                {
                    return (null, Blocked("unknown_field", pointer, "List values must be strings."));
                }
                list.Add(item.GetString()!);
            }
            return (list, null);
        }
        return (null, Blocked("unknown_field", pointer, "Value must be a string or string array."));
    }

    /// <summary>
    /// Returns the first non-blank value, or null when every value is null or whitespace.
    /// </summary>
    private static string? FirstString(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Returns the first finite value; if none qualifies it returns the last argument, or 0 when
    /// that is null, so callers pass their default last.
    /// </summary>
    private static double FirstNumber(params double?[] values)
    {
        foreach (var value in values)
        {
            if (value is { } d && !double.IsNaN(d) && !double.IsInfinity(d))
            {
                return d;
            }
        }
        return values[^1].GetValueOrDefault();
    }

    /// <summary>
    /// Treats JSON null like a missing value so precedence moves on to the next source.
    /// </summary>
    private static JsonElement? FirstDefined(params JsonElement?[] values)
    {
        return values.FirstOrDefault(value => value is not null && value.Value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null));
    }

    /// <summary>
    /// Formats numbers with the invariant culture so diagnostics read 1.5 regardless of locale;
    /// other objects are serialized as JSON.
    /// </summary>
    private static string Scalar(object? value) => value switch
    {
        null => "",
        string s => s,
        IFormattable f => Convert.ToString(f, CultureInfo.InvariantCulture) ?? "",
        _ => JsonSerializer.Serialize(value)
    };

    /// <summary>
    /// Parses a mutable copy and removes the vector keys; AsObject needs an object, which the
    /// caller has already checked.
    /// </summary>
    private static JsonElement StripVector(JsonElement document)
    {
        var copy = JsonNode.Parse(document.GetRawText())!.AsObject();
        foreach (var key in VectorKeys)
        {
            copy.Remove(key);
        }
        return El(copy);
    }

    /// <summary>
    /// Depth-first search in document order that returns the first forbidden key with its JSON
    /// pointer; array elements add their index to the pointer.
    /// </summary>
    private static ExtensionAbiCompatibilityResult? FindForbidden(JsonElement value, string pointer)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in value.EnumerateArray())
            {
                var found = FindForbidden(item, $"{pointer}/{index}");
                if (found is not null)
                {
                    return found;
                }
                index++;
            }
            return null;
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        foreach (var prop in value.EnumerateObject())
        {
            var path = string.IsNullOrEmpty(pointer) ? "/" + prop.Name : pointer + "/" + prop.Name;
            if (FetchKeys.Contains(prop.Name))
            {
                return Blocked("fetch_forbidden", path, "ABI negotiation cannot fetch package content.");
            }
            if (ExecuteKeys.Contains(prop.Name) && pointer != "")
            {
                return Blocked("execute_forbidden", path, "ABI negotiation cannot execute package code.");
            }
            var inner = FindForbidden(prop.Value, path);
            if (inner is not null)
            {
                return inner;
            }
        }
        return null;
    }

    /// <summary>
    /// Flags a secret-named key before looking at its value, and a string value when it contains
    /// the marker or a token shape; a root-level string reports pointer "/".
    /// </summary>
    private static ExtensionAbiCompatibilityResult? FindSecretMaterial(JsonElement value, string pointer)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            var raw = value.GetString() ?? "";
            if (raw.Contains(SecretCanary, StringComparison.Ordinal) || SecretShape.IsMatch(raw))
            {
                return Blocked("secret_in_request", string.IsNullOrEmpty(pointer) ? "/" : pointer, "Secret material cannot appear in ABI negotiation.");
            }
            return null;
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in value.EnumerateArray())
            {
                var found = FindSecretMaterial(item, $"{pointer}/{index}");
                if (found is not null)
                {
                    return found;
                }
                index++;
            }
            return null;
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        foreach (var prop in value.EnumerateObject())
        {
            if (SecretKeys.Contains(prop.Name))
            {
                return Blocked("secret_in_request", string.IsNullOrEmpty(pointer) ? "/" + prop.Name : pointer + "/" + prop.Name, "Secret material cannot appear in ABI negotiation.");
            }
            var inner = FindSecretMaterial(prop.Value, string.IsNullOrEmpty(pointer) ? "/" + prop.Name : pointer + "/" + prop.Name);
            if (inner is not null)
            {
                return inner;
            }
        }
        return null;
    }

    private static ExtensionAbiCompatibilityResult? FindUnsafeText(JsonElement value, string pointer)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            if (UnsafeText.IsMatch(value.GetString() ?? ""))
            {
                return Blocked("unsafe_text", string.IsNullOrEmpty(pointer) ? "/" : pointer, "ABI request cannot contain HTML or script.");
            }
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in value.EnumerateArray())
            {
                var found = FindUnsafeText(item, $"{pointer}/{index}");
                if (found is not null)
                {
                    return found;
                }
                index++;
            }
            return null;
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        foreach (var prop in value.EnumerateObject())
        {
            // Any property named "store" is skipped at every depth, so its string values are never
            // scanned for script text.
            if (prop.Name == "store")
            {
                continue;
            }
            var inner = FindUnsafeText(prop.Value, string.IsNullOrEmpty(pointer) ? "/" + prop.Name : pointer + "/" + prop.Name);
            if (inner is not null)
            {
                return inner;
            }
        }
        return null;
    }

    /// <summary>
    /// Recursive check for a secret-named key anywhere in arrays or objects; string values are not
    /// inspected.
    /// </summary>
    private static bool HasSecretKey(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            return value.EnumerateArray().Any(HasSecretKey);
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        foreach (var prop in value.EnumerateObject())
        {
            if (SecretKeys.Contains(prop.Name) || HasSecretKey(prop.Value))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Keeps the issue order from NegotiateAxes.
    /// </summary>
    private static JsonArray IssuesArray(List<Issue> issues)
    {
        var array = new JsonArray();
        foreach (var item in issues)
        {
            array.Add(IssueNode(item));
        }
        return array;
    }

    private static JsonObject IssueNode(Issue item) => new()
    {
        ["outcome"] = item.Outcome,
        ["code"] = item.Code,
        ["pointer"] = item.Pointer,
        ["message"] = item.Message,
        ["required"] = item.Required,
        ["actual"] = item.Actual,
        ["axis"] = item.Axis
    };

    private static JsonArray StringArray(IEnumerable<string> items)
    {
        var array = new JsonArray();
        foreach (var item in items)
        {
            array.Add(item);
        }
        return array;
    }

    private static JsonElement StringArrayEl(IEnumerable<string> items) => El(StringArray(items));

    /// <summary>
    /// Serializes and re-parses the node, then clones the root because the JsonDocument is disposed
    /// on return and its elements would otherwise become unusable.
    /// </summary>
    internal static JsonElement El(JsonNode node)
    {
        using var document = JsonDocument.Parse(node.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Returns the first property name outside the allowlist in document order, or null when every
    /// name is allowed.
    /// </summary>
    private static string? Unknown(JsonElement obj, HashSet<string> allowed)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (!allowed.Contains(prop.Name))
            {
                return prop.Name;
            }
        }
        return null;
    }

    /// <summary>
    /// False for a missing object, a non-object, or a property that is absent or JSON null; empty
    /// strings count as present.
    /// </summary>
    private static bool Has(JsonElement? obj, string name)
    {
        return obj is { } value
            && value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(name, out var el)
            && el.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);
    }

    /// <summary>
    /// Yields only object values; any other kind is treated as absent.
    /// </summary>
    private static JsonElement? Obj(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Object ? el : null;

    /// <summary>
    /// Unlike Has, returns the element even when it is JSON null; FirstDefined filters those out.
    /// </summary>
    private static JsonElement? Prop(JsonElement? obj, string name)
        => obj is { } value && value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var el) ? el : null;

    /// <summary>
    /// Returns null for missing or non-string values, so a wrong type reads like an absent value.
    /// </summary>
    private static string? Str(JsonElement? obj, string name)
        => obj is { } value && value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    /// <summary>
    /// Returns null for missing or non-number values and for numbers TryGetDouble cannot read.
    /// </summary>
    private static double? Num(JsonElement? obj, string name)
    {
        if (obj is { } value && value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var number))
        {
            return number;
        }
        return null;
    }

    /// <summary>
    /// True only for a literal JSON true; strings such as "true" read as false.
    /// </summary>
    private static bool Bool(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Required and Actual are already strings, produced by Scalar in IssueOf.
    /// </summary>
    private sealed record Issue(string Outcome, string Code, string Pointer, string Message, string Required, string Actual, string Axis);

    /// <summary>
    /// Severity is the numeric rank of Outcome from the Severity map.
    /// </summary>
    private sealed record Ranked(string Outcome, Issue? Primary, int Severity);

    /// <summary>
    /// Order is required, actual, axis, outcome; the best-effort refusals pass "rejected" as the
    /// outcome.
    /// </summary>
    private sealed record IssueExtra(string Required, string Actual, string Axis, string Outcome);

    /// <summary>
    /// Older and Newer name the codes used when the host is below or above the range, each with its
    /// own outcome and message; Mismatch is used when both or neither direction applies.
    /// </summary>
    private sealed record RangeLabels(string Older, string Newer, string Mismatch, string OlderOutcome, string NewerOutcome, string OlderMessage, string NewerMessage, string MismatchMessage);

    /// <summary>
    /// Until is NaN when the entry gave no numeric until.
    /// </summary>
    private sealed record DeprecationModel(string World, double Until, string? Replacement);

    /// <summary>
    /// Normalized package declaration; each *Pointer field is the JSON pointer used in its axis's
    /// diagnostics, and a null list means the package did not declare that axis.
    /// </summary>
    private sealed class PackageModel
    {
        public required string PackageId { get; init; }
        public string? Version { get; init; }
        public string? Digest { get; init; }
        public double SchemaVersion { get; init; }
        public required string SchemaPointer { get; init; }
        public string? WitWorld { get; init; }
        public required string WitPointer { get; init; }
        public int RunnerProtocol { get; init; }
        public required string ProtocolPointer { get; init; }
        public string? Wasmtime { get; init; }
        public required string WasmtimePointer { get; init; }
        public VersionRange? WasmtimeRange { get; init; }
        public List<string>? Os { get; init; }
        public required string OsPointer { get; init; }
        public List<string>? Arch { get; init; }
        public required string ArchPointer { get; init; }
        public List<string>? Rids { get; init; }
        public required string RidPointer { get; init; }
        public List<string>? HostFeatures { get; init; }
        public required string FeaturePointer { get; init; }
        public string? AppApi { get; init; }
        public required string AppApiPointer { get; init; }
        public VersionRange? AppApiRange { get; init; }
        public string? Mode { get; init; }
        public required string ModePointer { get; init; }
        public List<string>? Contributions { get; init; }
        public required string CapabilityPointer { get; init; }
    }

    /// <summary>
    /// Normalized host advertisement, with every field filled from the request or the defaults.
    /// </summary>
    private sealed class HostModel
    {
        public required string Wasmtime { get; init; }
        public required string WasmtimeRequirement { get; init; }
        public int RunnerProtocol { get; init; }
        public int ManifestSchema { get; init; }
        public required string Os { get; init; }
        public required string Arch { get; init; }
        public required string Rid { get; init; }
        public required List<string> FeatureFlags { get; init; }
        public required string AppApi { get; init; }
        public required string AppId { get; init; }
        public required string Mode { get; init; }
        public bool AsyncPreview { get; init; }
        public required List<string> Worlds { get; init; }
        public required List<string> Capabilities { get; init; }
        public required List<DeprecationModel> Deprecations { get; init; }
    }

    /// <summary>
    /// Carries the data for Succeeded; Code through Axis and Blocker stay null for a supported
    /// outcome.
    /// </summary>
    private sealed class SucceededExtra
    {
        public List<Issue> Diagnostics { get; init; } = [];
        public string? Outcome { get; init; }
        public string? Code { get; init; }
        public string? Pointer { get; init; }
        public string? Message { get; init; }
        public string? Required { get; init; }
        public string? Actual { get; init; }
        public string? Axis { get; init; }
        public bool MayExecute { get; init; }
        public bool MayPreview { get; init; }
        public PackageModel? Package { get; init; }
        public HostModel? Host { get; init; }
        public string? Actor { get; init; }
        public string? Reason { get; init; }
        public string? Command { get; init; }
        public double Now { get; init; }
        public JsonObject? Blocker { get; init; }
    }
}
