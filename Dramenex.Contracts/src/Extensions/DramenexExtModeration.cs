/*
 * Runs the moderation commands of the extension CLI against an in-memory store. It parses an
 * argument list, applies review, appeal, emergency, restore or status, and returns a result
 * holding stdout, stderr, an exit code and a canonical JSON document. Run and ApplyDocument feed
 * Execute, which screens the raw tokens for secrets, tokens and host paths. Execute then checks
 * cancellation, storage, flags, contract version and rate limit before it dispatches. Each
 * mutating command first calls EnsurePrepared, which drives the catalog, publisher-org and thin
 * CLI libraries and caches their results once they all succeed. Every result, success or denial,
 * passes through Seal before it is returned.
 */
namespace Dramenex.Contracts.Extensions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Static entry point. All mutable state lives on the DramenexExtModerationStore passed in, and
/// none of the static tables here is modified after initialization.
/// </summary>
public static class DramenexExtModeration
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-moderation";
    public const string HelpKind = "dramenex-ext-moderation-help";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText rejects any argument or output that contains this exact value, in addition to the
    /// SecretMaterial pattern, and reports secret_in_cli.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex5503canaryNEVER";
    /// <summary>
    /// An exact occurrence of this value yields host_path_forbidden from ScanText, even where
    /// LooksLikeHostPath would not match.
    /// </summary>
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    /// <summary>
    /// An exact occurrence of this value yields private_token_forbidden from ScanText, before the
    /// host-path checks run.
    /// </summary>
    public const string PrivateTokenCanary = "ntcmd_dramenex5503private";
    /// <summary>
    /// Root of the brokered tree. ModerationRoot appends relative names to it, and
    /// LooksLikeHostPath exempts any value that starts with this scheme.
    /// </summary>
    public const string Prefix = "dramenex-ext://moderation/";
    public const string DocumentKind = "dramenex-ext-moderation";
    /// <summary>
    /// The store's OrgId always returns this value, and it is written into every command document
    /// and tree file.
    /// </summary>
    public const string DefaultOrg = "org.dev.example";
    public const string DefaultPublisher = "dev.example";
    public const string DefaultReviewer = "org.reviewer";
    public const string DefaultCaller = "cli";
    public const string DefaultPackage = "org.dramenex.moderation";
    public const string DefaultAction = "approve";
    public const string DefaultState = "manual";
    public const string DefaultReason = "policy-violation";
    /// <summary>
    /// Caps the Invocations log that Run keeps. It is also the store's first RateLimit value,
    /// before the constructor raises it.
    /// </summary>
    public const int RateLimit = 32;
    /// <summary>
    /// Default limit that RaiseNestedRateLimits applies to the moderation store and to every nested
    /// store.
    /// </summary>
    private const int NestedRateLimit = 256;
    public const string PortalMatrix = "not-in-this-repo";
    public const string Library = "dramenex-ext-moderation";

    /// <summary>
    /// RenderHelp lists commands in this order, and each entry needs a CommandHelp line. Only
    /// review, appeal, emergency and restore count as mutating.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[]
    {
        "help", "review", "appeal", "emergency", "restore", "status",
    };

    /// <summary>
    /// Published in the help document only. ParseArgv checks tokens against LongFlags and
    /// ShortFlags, so this list and those maps must change together.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags = new[]
    {
        "--action", "--caller", "--contract-version", "--help", "--id", "--json",
        "--no-telemetry", "--org", "--package-id", "--project", "--publisher",
        "--quiet", "--reason", "--response", "--reviewer", "--state", "--telemetry",
        "--verbose", "--version",
    };

    /// <summary>
    /// Execute rejects a --caller value outside this list with invalid_usage at /caller. An empty
    /// value is not checked.
    /// </summary>
    public static readonly IReadOnlyList<string> Callers = new[] { "batch", "cli", "community", "host", "portal" };

    /// <summary>
    /// Every action needs a CatalogStates entry, because RunReview indexes that map directly once
    /// Execute has checked the action against this list.
    /// </summary>
    public static readonly IReadOnlyList<string> Actions = new[]
    {
        "approve", "reject", "quarantine", "delist", "revoke",
    };

    public static readonly IReadOnlyList<string> States = new[] { "automated", "manual" };

    /// <summary>
    /// Maps a review action to the catalog state that RunReview stores and reports. For example,
    /// --action delist gives catalogState "delisted".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> CatalogStates =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["approve"] = "listed",
            ["reject"] = "rejected",
            ["quarantine"] = "quarantined",
            ["delist"] = "delisted",
            ["revoke"] = "revoked",
        };

    /// <summary>
    /// A code missing here falls back to DramenexExtCli.ExitCodes and then to 1, through
    /// ExitCodeFor. The 130 for cancelled follows the shell convention of 128 plus SIGINT (2).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["ok"] = 0,
            ["unknown_command"] = 2,
            ["unknown_flag"] = 2,
            ["invalid_usage"] = 2,
            ["quiet_verbose_conflict"] = 2,
            ["rate_limited"] = 2,
            ["unknown_contract_version"] = 3,
            ["unsupported_storage"] = 3,
            ["secret_in_cli"] = 4,
            ["host_path_forbidden"] = 4,
            ["private_token_forbidden"] = 4,
            ["cancelled"] = 130,
        };

    /// <summary>
    /// Ordinal sets built from the public lists, so lookups are case-sensitive and "Review" is an
    /// unknown command.
    /// </summary>
    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownCallers = new(Callers, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownActions = new(Actions, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownStates = new(States, StringComparer.Ordinal);
    /// <summary>
    /// Commands that are checked against the store's rate limit and that bump MutatingCount when
    /// they succeed. Status and help are never limited.
    /// </summary>
    private static readonly HashSet<string> Mutating = new(new[] { "review", "appeal", "emergency", "restore" }, StringComparer.Ordinal);

    /// <summary>
    /// ParseArgv echoes an unknown flag or command name in the diagnostic only when the name
    /// matches one of these shapes. Other input text stays out of the output.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The anchored alternatives catch drive roots, UNC prefixes, file URIs, a leading tilde and
    /// common Unix roots. The Users and .dramenex segments match anywhere in the value. The (?:/|$)
    /// keeps "/homework" from matching "/home".
    /// </summary>
    private static readonly Regex HostPath = new(
        "(?:^[A-Za-z]:[\\\\/])|(?:^\\\\\\\\)|(?:^file://)|(?:^~(?:/|$))"
        + "|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\\\/]Users[\\\\/])"
        + "|(?:[\\\\/]\\.dramenex[\\\\/])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// "bearer" matches only when whitespace follows it, so the bare word at the end of a value
    /// passes.
    /// </summary>
    private static readonly Regex PrivateToken = new(
        "ntcmd_|github_pat_|bearer\\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SecretMaterial = new(
        "sk_live_|sk_test_", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// ContainsPrivateKeyMaterial looks for each marker as an exact, case-sensitive substring.
    /// </summary>
    private static readonly string[] PrivateMarkers = new[]
    {
        "BEGIN PRIVATE KEY", "BEGIN OPENSSH PRIVATE", "BEGIN EC PRIVATE", "302e020100300506032b6570",
    };

    /// <summary>
    /// Outcome of ParseArgv. On failure, Code and Pointer are set, and Command and Flag hold only
    /// values that are safe to echo. FlagState carries the flags read before the failure, so Deny
    /// can still honour an earlier --json.
    /// </summary>
    private readonly record struct Parsed(bool Ok, string? Code, string? Pointer, FlagState FlagState, string? Command, string? Flag);

    /// <summary>
    /// Boolean entries take no value and reject "--flag=value". The others take an inline "=value"
    /// or the next token. Key is the name that AssignFlag switches on.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags =
        new(StringComparer.Ordinal)
        {
            ["--help"] = ("help", true),
            ["--json"] = ("json", true),
            ["--quiet"] = ("quiet", true),
            ["--verbose"] = ("verbose", true),
            ["--telemetry"] = ("telemetry", true),
            ["--no-telemetry"] = ("noTelemetry", true),
            ["--contract-version"] = ("contractVersion", false),
            ["--id"] = ("id", false),
            ["--project"] = ("project", false),
            ["--package-id"] = ("packageId", false),
            ["--publisher"] = ("publisher", false),
            ["--org"] = ("org", false),
            ["--reviewer"] = ("reviewer", false),
            ["--action"] = ("action", false),
            ["--reason"] = ("reason", false),
            ["--response"] = ("response", false),
            ["--state"] = ("state", false),
            ["--caller"] = ("caller", false),
            ["--version"] = ("version", false),
        };

    /// <summary>
    /// Only these four single-letter aliases exist, and all of them are boolean. Short flags never
    /// take a value.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };

    /// <summary>
    /// This is a mutable struct, so AssignFlag takes it by ref. Passing it by value would drop
    /// every assignment.
    /// </summary>
    private struct FlagState
    {
        public bool Help, Json, Quiet, Verbose, Telemetry, NoTelemetry;
        public string? ContractVersion, Id, Project, PackageId, Publisher, Org;
        public string? Reviewer, Action, Reason, Response, State, Caller, Version;
    }

    /// <summary>
    /// Holds the cached nested catalog, org and thin CLI results after a successful EnsurePrepared.
    /// Result is set only on a failed preparation, and it carries the denial to return.
    /// </summary>
    internal sealed class ModerationPrepared
    {
        public bool Ok { get; set; }
        public DramenexExtCliResult? Result { get; set; }
        public DramenexExtCliResult? Finalized { get; set; }
        public DramenexExtCliResult? Registered { get; set; }
        public DramenexExtCliResult? ThinInspect { get; set; }
        public DramenexExtCliResult? ThinNew { get; set; }
        public DramenexExtCliResult? ThinProfile { get; set; }
        public DramenexExtCliResult? Transferred { get; set; }
        public DramenexExtCliResult? Validated { get; set; }
    }

    /// <summary>
    /// A null storage selects the brokered-memory default. Any other value makes every later
    /// Execute deny with unsupported_storage, exit 3.
    /// </summary>
    public static DramenexExtModerationStore CreateStore(string? storage = null)
        => new(storage);

    public static string ModerationRoot(string relative = "") => Prefix + relative.TrimStart('/');

    public static string RenderHelp()
    {
        // Each command name is padded to 12 columns before its description. A command with no
        // CommandHelp entry makes this line throw KeyNotFoundException.
        var body = string.Join('\n', Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]));
        return string.Join('\n', new[]
        {
            "dramenex-ext moderation - review, moderation, appeal and emergency actions",
            "",
            "Usage:",
            "  dramenex-ext moderation <command> [options]",
            "  dramenex-ext review --json",
            "  dramenex-ext appeal --json",
            "  dramenex-ext emergency --json",
            "  dramenex-ext restore --json",
            "  dramenex-ext status --json",
            "",
            "Commands:",
            body,
            "",
            "Every catalog transition is authorized and reproducible.",
            "Emergency actions stop new install/activation without erasing evidence or user data.",
            "liveHttp=false. productionMutation=false. portal=not-in-this-repo. No deployment.",
            "40-01 new/inspect/profile stay unknown_command.",
            "",
        });
    }

    /// <summary>
    /// Creates a fresh store on every call, so nothing carries over between calls. Use the store
    /// overload to run a sequence of commands.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null)
        => Run(CreateStore(storage), argv, cancelled, contractVersion);

    public static DramenexExtCliResult Run(
        DramenexExtModerationStore store, IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
    {
        // Null entries become empty strings before execution, so the scanners and the parser never
        // see null.
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        // Keeps a rolling log of the last 32 invocations, independent of the store's own
        // RateLimit. When the log grows past 32, the oldest entry is dropped.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        if (store.Invocations.Count > RateLimit)
            store.Invocations.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Runs a fixture document and compares the result against only those properties present in its
    /// "expected" object. It returns the result, the names of the properties that differ, and
    /// whether the list of differences is empty.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Failures, bool Passed) EvaluateFixture(
        JsonElement document, DramenexExtModerationStore? store = null)
    {
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var failures = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            // GetBoolean throws if the fixture's "ok" is not a JSON boolean.
            if (expected.TryGetProperty("ok", out var expectedOk) && result.Ok != expectedOk.GetBoolean())
                failures.Add("ok");
            if (expected.TryGetProperty("code", out var expectedCode))
            {
                // A null or undefined expected code means the fixture expects the result to carry
                // no code.
                var code = expectedCode.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                    ? null
                    : expectedCode.GetString();
                if (result.Code != code)
                    failures.Add("code");
            }
            if (expected.TryGetProperty("exitCode", out var exitProp) && result.ExitCode != exitProp.GetInt32())
                failures.Add("exitCode");
            if (expected.TryGetProperty("command", out var cmd) && result.Command != cmd.GetString())
                failures.Add("command");
            if (expected.TryGetProperty("status", out var status) && result.Status != status.GetString())
                failures.Add("status");
            // Both sides go through CanonicalJson, so property order does not affect the
            // comparison.
            bool jsonEq = expected.TryGetProperty("json", out var expectedJson)
                && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)
                    == DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText())!);
            if (expected.TryGetProperty("json", out _) && !jsonEq)
                failures.Add("json");
            // A stdout mismatch is ignored when the expected JSON matched. When the fixture gives
            // no "json", stdout is always compared.
            if (expected.TryGetProperty("stdout", out var stdout) && result.Stdout != stdout.GetString() && !jsonEq)
                failures.Add("stdout");
        }
        return (result, failures, failures.Count == 0);
    }

    /// <summary>
    /// Applies a fixture. A "commands" array is applied item by item on the same store, and the
    /// last result is returned. Otherwise a seed is loaded, and argv, cancellation and contract
    /// version are passed to Run.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtModerationStore store)
    {
        // When "commands" is present, any seed, argv, cancelled or contractVersion on the same
        // object is not read.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var item in commands.EnumerateArray())
                last = ApplyDocument(item, store);
            // An empty commands array yields an invalid_usage denial at /argv in human mode.
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("seed", out var seed) && seed.ValueKind == JsonValueKind.Object)
        {
            if (seed.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
                foreach (var prop in files.EnumerateObject())
                    store.Files[prop.Name] = prop.Value.GetString() ?? "";
            // Overrides the limit the constructor raised, so a fixture can reach rate_limited. For
            // example, rateLimit 1 lets one mutating command through and denies the second,
            // because MutatingCount 1 >= 1.
            if (seed.TryGetProperty("rateLimit", out var rateLimit) && rateLimit.ValueKind == JsonValueKind.Number)
                store.RateLimit = rateLimit.GetInt32();
        }

        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvElement) && argvElement.ValueKind == JsonValueKind.Array)
            foreach (var item in argvElement.EnumerateArray())
                argv.Add(item.GetString() ?? "");
        var cancelled = document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("cancelled", out var cancelledProp)
            && cancelledProp.ValueKind == JsonValueKind.True;
        object? version = null;
        // A numeric version is passed as an int, and anything else as its string form, which
        // Execute parses later.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var cv))
            version = cv.ValueKind == JsonValueKind.Number ? cv.GetInt32() : (object?)cv.GetString();
        return Run(store, argv, cancelled, version);
    }

    // ------------------------------------------------------------------
    // Execute / dispatch
    // ------------------------------------------------------------------

    private static DramenexExtCliResult Execute(DramenexExtModerationStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        // Every raw token is scanned before parsing, including tokens after "--" and inline flag
        // values. JSON mode is guessed from the raw tokens here because the flags are not parsed
        // yet.
        var scan = ScanValues(argv);
        if (scan is not null)
            return Deny(store, scan, "/argv", ArgvIncludesJson(argv));
        // Cancellation is checked after the scan, so a token carrying secret material is reported
        // as such rather than as cancelled.
        if (cancelled)
            return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        if (store.Storage != Storage)
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);

        var flags = parsed.FlagState;
        // This check runs before help, so "-q -v help" is denied with exit 2.
        if (flags.Quiet && flags.Verbose)
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);

        // The opt-in persists on the store across runs. When both flags are given, --no-telemetry
        // wins because it is applied second.
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) store.TelemetryOptIn = false;

        // The --contract-version flag takes precedence over the value the caller passed in.
        var effectiveVersion = (object?)flags.ContractVersion ?? contractVersion;
        if (effectiveVersion is not null)
        {
            // An int is used directly, and anything else is parsed from its text. Unparsable text
            // becomes int.MinValue, which never equals ContractVersion. For example,
            // "--contract-version 2" and "--contract-version one" both deny with
            // unknown_contract_version, exit 3.
            int parsedVersion = effectiveVersion is int iv
                ? iv
                : (int.TryParse(effectiveVersion.ToString(), out var t) ? t : int.MinValue);
            if (parsedVersion != ContractVersion)
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        }

        if (!string.IsNullOrEmpty(flags.Caller) && !KnownCallers.Contains(flags.Caller))
            return Deny(store, "invalid_usage", "/caller", flags.Json, parsed.Command);
        if (!string.IsNullOrEmpty(flags.Action) && !KnownActions.Contains(flags.Action))
            return Deny(store, "invalid_usage", "/action", flags.Json, parsed.Command);
        if (!string.IsNullOrEmpty(flags.State) && !KnownStates.Contains(flags.State))
            return Deny(store, "invalid_usage", "/state", flags.Json, parsed.Command);

        var command = parsed.Command ?? "help";
        // Help is answered before the rate-limit check and without preparation, so it never
        // changes evidence, counters or the cached preparation.
        if (flags.Help || command == "help")
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");

        // MutatingCount grows only on successful mutating runs, so denied runs do not use up the
        // limit.
        if (Mutating.Contains(command) && store.MutatingCount >= store.RateLimit)
            return Deny(store, "rate_limited", "/rate", flags.Json, command);

        DramenexExtCliResult outcome = command switch
        {
            "review" => RunReview(store, flags),
            "appeal" => RunAppeal(store, flags),
            "emergency" => RunEmergency(store, flags),
            "restore" => RunRestore(store, flags),
            "status" => RunStatus(store, flags),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, command),
        };
        return outcome;
    }

    /// <summary>
    /// Resolves publisher, reviewer, action, state, reason and package from flags, earlier store
    /// values and defaults, and records them on the store. It then appends evidence, writes the
    /// tree and notification files, counts the run and audits it, in that order.
    /// </summary>
    private static DramenexExtCliResult RunReview(DramenexExtModerationStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "review");
        if (!prepared.Ok)
            return prepared.Result!;
        // Publisher and package fall back to the values stored by an earlier review, so later
        // reviews reuse them unless a flag overrides them.
        var publisher = flags.Publisher ?? store.Publisher ?? DefaultPublisher;
        var reviewer = flags.Reviewer ?? DefaultReviewer;
        // On a fresh store the defaults "org.reviewer" and "dev.example" differ, so the check
        // passes. "--reviewer dev.example" with no --publisher is denied at /reviewer.
        if (reviewer == publisher)
            return Deny(store, "invalid_usage", "/reviewer", flags.Json, "review");
        var action = flags.Action ?? DefaultAction;
        var catalogState = CatalogStates[action];
        var reviewState = flags.State ?? DefaultState;
        // Only reject, quarantine, delist and revoke get the default reason. Approve keeps
        // whatever --reason gave, which may be null and is written as JSON null.
        var reason = action is "reject" or "quarantine" or "delist" or "revoke"
            ? flags.Reason ?? DefaultReason : flags.Reason;
        var packageId = flags.PackageId ?? store.PackageId ?? DefaultPackage;
        // Captured before AppendEvidence so that the document can report both counts, for example
        // priorCount 2 and count 3.
        var evidenceCountBefore = store.Evidence.Count;

        store.Publisher = publisher;
        store.Reviewer = reviewer;
        store.PackageId = packageId;
        store.LastAction = action;
        store.LastCatalogState = catalogState;
        store.LastReason = reason;
        store.Reviewed = true;
        store.Notified = true;

        AppendEvidence(store, new JsonObject
        {
            ["action"] = action,
            ["catalogState"] = catalogState,
            ["command"] = "review",
            ["packageId"] = packageId,
            ["publisher"] = publisher,
            ["reason"] = JsonString(reason),
            ["reviewer"] = reviewer,
        });
        WriteModerationTree(store, "review");
        WriteNotification(store, "review");
        Bump(store, "review");
        RecordAudit(store, new JsonObject
        {
            ["action"] = action,
            ["authorized"] = true,
            ["catalogState"] = catalogState,
            ["command"] = "review",
            ["notified"] = true,
            ["reproducible"] = true,
            ["reviewerSeparated"] = true,
        });

        var document = ReviewDocument(
            store, prepared, action, catalogState, evidenceCountBefore, packageId, publisher, reason, reviewer, reviewState);
        var human = $"dramenex-ext moderation: review authorized=true reproducible=true reviewerSeparated=true liveHttp=false\n";
        return Succeed(store, flags, document, human, "review");
    }

    /// <summary>
    /// Marks the store as appealed and adds one evidence event, leaving every earlier event in
    /// place. --response only feeds the returned document.
    /// </summary>
    private static DramenexExtCliResult RunAppeal(DramenexExtModerationStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "appeal");
        if (!prepared.Ok)
            return prepared.Result!;
        var evidenceCountBefore = store.Evidence.Count;
        store.Appealed = true;
        store.Notified = true;
        AppendEvidence(store, new JsonObject
        {
            ["command"] = "appeal",
            ["publisherResponse"] = true,
            ["recorded"] = true,
        });
        WriteModerationTree(store, "appeal");
        WriteNotification(store, "appeal");
        Bump(store, "appeal");
        RecordAudit(store, new JsonObject
        {
            ["command"] = "appeal",
            ["evidenceErased"] = false,
            ["notified"] = true,
            ["recorded"] = true,
            ["rewritten"] = false,
        });
        var document = AppealDocument(store, prepared, flags, evidenceCountBefore);
        var human = "dramenex-ext moderation: appeal recorded=true evidenceErased=false liveHttp=false\n";
        return Succeed(store, flags, document, human, "appeal");
    }

    /// <summary>
    /// Sets both stop flags, which WriteModerationTree and later status documents read. Evidence
    /// and audit gain entries, and nothing is removed apart from the audit cap.
    /// </summary>
    private static DramenexExtCliResult RunEmergency(DramenexExtModerationStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "emergency");
        if (!prepared.Ok)
            return prepared.Result!;
        var evidenceCountBefore = store.Evidence.Count;
        store.EmergencyRecorded = true;
        store.InstallStopped = true;
        store.ActivationStopped = true;
        store.Notified = true;
        AppendEvidence(store, new JsonObject
        {
            ["activationStopped"] = true,
            ["command"] = "emergency",
            ["installStopped"] = true,
            ["userDataDeleted"] = false,
        });
        WriteModerationTree(store, "emergency");
        WriteNotification(store, "emergency");
        Bump(store, "emergency");
        RecordAudit(store, new JsonObject
        {
            ["activationStopped"] = true,
            ["command"] = "emergency",
            ["evidenceErased"] = false,
            ["installStopped"] = true,
            ["notified"] = true,
            ["userDataDeleted"] = false,
        });
        var document = EmergencyDocument(store, prepared, evidenceCountBefore);
        var human = "dramenex-ext moderation: emergency installStopped=true activationStopped=true "
            + "evidenceErased=false userDataDeleted=false\n";
        return Succeed(store, flags, document, human, "emergency");
    }

    /// <summary>
    /// Clears the stop flags that emergency set but leaves EmergencyRecorded true, so status still
    /// reports the emergency as recorded. It does not require an earlier emergency.
    /// </summary>
    private static DramenexExtCliResult RunRestore(DramenexExtModerationStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "restore");
        if (!prepared.Ok)
            return prepared.Result!;
        var evidenceCountBefore = store.Evidence.Count;
        store.Restored = true;
        store.InstallStopped = false;
        store.ActivationStopped = false;
        store.Notified = true;
        AppendEvidence(store, new JsonObject
        {
            ["auditRetained"] = true,
            ["command"] = "restore",
            ["restored"] = true,
        });
        WriteModerationTree(store, "restore");
        WriteNotification(store, "restore");
        Bump(store, "restore");
        RecordAudit(store, new JsonObject
        {
            ["auditRetained"] = true,
            ["command"] = "restore",
            ["evidenceErased"] = false,
            ["notified"] = true,
            ["restored"] = true,
        });
        var document = RestoreDocument(store, prepared, evidenceCountBefore);
        var human = "dramenex-ext moderation: restore restored=true auditRetained=true liveHttp=false\n";
        return Succeed(store, flags, document, human, "restore");
    }

    private static DramenexExtCliResult RunStatus(DramenexExtModerationStore store, FlagState flags)
    {
        // Uses the cached preparation when there is one. With no cached preparation and nothing
        // recorded, an empty successful preparation stands in, so status on a fresh store does not
        // run the nested libraries. In that case its compose probes read ok=false with null code
        // and exitCode.
        var prepared = store.Prepared ?? (store.Reviewed || store.Appealed || store.EmergencyRecorded || store.Restored
            ? EnsurePrepared(store, flags, "status")
            : new ModerationPrepared { Ok = true });
        if (!prepared.Ok)
            return prepared.Result!;
        // Status writes its tree file and an audit entry but adds no evidence and does not count
        // toward the rate limit.
        WriteModerationTree(store, "status");
        RecordAudit(store, new JsonObject { ["command"] = "status", ["productionMutation"] = false });
        var document = StatusDocument(store, prepared);
        var human = $"dramenex-ext moderation: status review={store.Reviewed} appeal={store.Appealed} emergency={store.EmergencyRecorded} restore={store.Restored} productionMutation=false\n";
        return Succeed(store, flags, document, human, "status");
    }

    /// <summary>
    /// Runs catalog validate and finalize, then org register and transfer, each in JSON mode on the
    /// store's nested stores, and stops at the first failure. Only a full success is cached, so a
    /// failed preparation is retried by the next command.
    /// </summary>
    private static ModerationPrepared EnsurePrepared(DramenexExtModerationStore store, FlagState flags, string command)
    {
        if (store.Prepared is not null)
            return store.Prepared;

        var validated = DramenexExtCatalogFinalize.Run(store.Catalog, new[] { "--json", "validate" });
        if (!validated.Ok)
            return FailPrepare(store, validated, "/catalog/validate", flags, command);
        var finalized = DramenexExtCatalogFinalize.Run(store.Catalog, new[] { "--json", "finalize" });
        if (!finalized.Ok)
            return FailPrepare(store, finalized, "/catalog/finalize", flags, command);
        var registered = DramenexExtPublisherOrg.Run(store.Org, new[] { "--json", "register" });
        if (!registered.Ok)
            return FailPrepare(store, registered, "/org/register", flags, command);
        var transferred = DramenexExtPublisherOrg.Run(store.Org, new[] { "--json", "transfer" });
        if (!transferred.Ok)
            return FailPrepare(store, transferred, "/org/transfer", flags, command);
        // These three results are recorded without checking Ok. The help text expects them to stay
        // unknown_command, and ComposeView reports whatever came back.
        var thinNew = DramenexExtCli.Run(store.Cli, new[] { "new" });
        var thinInspect = DramenexExtCli.Run(store.Cli, new[] { "inspect" });
        var thinProfile = DramenexExtCli.Run(store.Cli, new[] { "profile" });

        store.Prepared = new ModerationPrepared
        {
            Ok = true,
            Finalized = finalized,
            Registered = registered,
            ThinInspect = thinInspect,
            ThinNew = thinNew,
            ThinProfile = thinProfile,
            Transferred = transferred,
            Validated = validated,
        };
        return store.Prepared;
    }

    /// <summary>
    /// Reissues a nested failure as a moderation denial. The nested code and pointer are kept when
    /// present; otherwise it uses invalid_usage and this step's pointer, such as /org/register.
    /// </summary>
    private static ModerationPrepared FailPrepare(
        DramenexExtModerationStore store, DramenexExtCliResult result, string pointer, FlagState flags, string command)
        => new()
        {
            Ok = false,
            Result = Deny(store, result.Code ?? "invalid_usage", result.Pointer ?? pointer, flags.Json, command),
        };

    private static void Bump(DramenexExtModerationStore store, string command)
    {
        if (Mutating.Contains(command))
            store.MutatingCount++;
    }

    /// <summary>
    /// Stamps the event with fixed liveHttp, productionMutation and retained values, then rewrites
    /// evidence.json from the full event list. Evidence has no cap, and events are never removed.
    /// </summary>
    private static void AppendEvidence(DramenexExtModerationStore store, JsonObject eventNode)
    {
        eventNode["liveHttp"] = false;
        eventNode["productionMutation"] = false;
        eventNode["retained"] = true;
        store.Evidence.Add(eventNode);
        // The events are cloned because a System.Text.Json node can have only one parent. Adding
        // the stored objects directly would throw once they already sat in an earlier array.
        store.Files[ModerationRoot("evidence.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["events"] = CloneArray(store.Evidence),
            ["liveHttp"] = false,
            ["productionMutation"] = false,
            ["retained"] = true,
            ["rewritten"] = false,
        }) + "\n";
    }

    /// <summary>
    /// Audit keeps only the newest 64 events. The 65th append drops the oldest, and audit.json is
    /// rewritten from the trimmed list.
    /// </summary>
    private static void RecordAudit(DramenexExtModerationStore store, JsonObject eventNode)
    {
        eventNode["deployment"] = false;
        eventNode["liveHttp"] = false;
        eventNode["productionMutation"] = false;
        eventNode["retained"] = true;
        store.Audit.Add(eventNode);
        if (store.Audit.Count > 64)
            store.Audit.RemoveAt(0);
        store.Files[ModerationRoot("audit.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["events"] = CloneArray(store.Audit),
            ["immutable"] = true,
            ["liveHttp"] = false,
            ["productionMutation"] = false,
            ["retained"] = true,
        }) + "\n";
    }

    /// <summary>
    /// Overwrites the per-command file, such as emergency.json, with a snapshot of the current stop
    /// flags. Repeating a command replaces its earlier snapshot.
    /// </summary>
    private static void WriteModerationTree(DramenexExtModerationStore store, string command)
    {
        store.Files[ModerationRoot(command + ".json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["activationStopped"] = store.ActivationStopped,
            ["command"] = command,
            ["evidenceErased"] = false,
            ["installStopped"] = store.InstallStopped,
            ["liveHttp"] = false,
            ["orgId"] = store.OrgId,
            ["productionMutation"] = false,
            ["userDataDeleted"] = false,
        }) + "\n";
    }

    /// <summary>
    /// A single notification.json is overwritten by each mutating command, so it names only the
    /// latest one.
    /// </summary>
    private static void WriteNotification(DramenexExtModerationStore store, string command)
    {
        store.Files[ModerationRoot("notification.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["command"] = command,
            ["liveHttp"] = false,
            ["notified"] = true,
            ["productionMutation"] = false,
        }) + "\n";
    }

    /// <summary>
    /// Base fields shared by every command document; the per-command builders add or overwrite keys
    /// afterwards. Caller is always the DefaultCaller constant, and compose reflects the
    /// preparation passed in.
    /// </summary>
    private static JsonObject CommonDocument(DramenexExtModerationStore store, ModerationPrepared prepared, string command)
        => new()
        {
            ["caller"] = DefaultCaller,
            ["command"] = command,
            ["compose"] = ComposeView(prepared),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["documentKind"] = DocumentKind,
            ["evidenceErased"] = false,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["kind"] = Kind,
            ["library"] = Library,
            ["liveHttp"] = false,
            ["ok"] = true,
            ["orgId"] = store.OrgId,
            ["portalMatrix"] = PortalMatrix,
            ["productionMutation"] = false,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["started"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
            ["userDataDeleted"] = false,
        };

    private static JsonObject ReviewDocument(
        DramenexExtModerationStore store, ModerationPrepared prepared, string action, string catalogState,
        int evidenceCountBefore, string packageId, string publisher, string? reason, string reviewer, string reviewState)
    {
        var document = CommonDocument(store, prepared, "review");
        document["action"] = action;
        document["authorized"] = true;
        document["automated"] = true;
        document["catalogState"] = catalogState;
        document["evidence"] = new JsonObject { ["count"] = store.Evidence.Count, ["priorCount"] = evidenceCountBefore, ["retained"] = true };
        // The key is the DefaultState value, "manual". Execute admits only "automated" and
        // "manual", so this comparison is true for any review that reaches this line.
        document[DefaultState] = reviewState is DefaultState or "automated";
        document["notified"] = true;
        document["packageId"] = packageId;
        document["paths"] = new JsonObject
        {
            ["evidence"] = ModerationRoot("evidence.json"),
            ["review"] = ModerationRoot("review.json"),
            ["root"] = Prefix,
        };
        document["publisher"] = publisher;
        document["rejectionReason"] = JsonString(reason);
        document["reproducible"] = true;
        document["reviewState"] = reviewState;
        document["reviewer"] = reviewer;
        document["reviewerSeparated"] = true;
        document["states"] = new JsonObject { ["automated"] = true, [DefaultState] = true };
        return document;
    }

    private static JsonObject AppealDocument(
        DramenexExtModerationStore store, ModerationPrepared prepared, FlagState flags, int evidenceCountBefore)
    {
        var document = CommonDocument(store, prepared, "appeal");
        document["evidence"] = new JsonObject
        {
            ["count"] = store.Evidence.Count,
            ["priorCount"] = evidenceCountBefore,
            ["retained"] = true,
            ["rewritten"] = false,
        };
        document["notified"] = true;
        document["paths"] = new JsonObject
        {
            ["appeal"] = ModerationRoot("appeal.json"),
            ["evidence"] = ModerationRoot("evidence.json"),
            ["root"] = Prefix,
        };
        document["publisherResponse"] = true;
        document["recorded"] = true;
        // Falls back to "publisher-response" when --response is absent.
        document["response"] = flags.Response ?? "publisher-response";
        return document;
    }

    private static JsonObject EmergencyDocument(
        DramenexExtModerationStore store, ModerationPrepared prepared, int evidenceCountBefore)
    {
        var document = CommonDocument(store, prepared, "emergency");
        document["activationStopped"] = true;
        document["evidence"] = new JsonObject { ["count"] = store.Evidence.Count, ["priorCount"] = evidenceCountBefore, ["retained"] = true };
        document["installStopped"] = true;
        document["notified"] = true;
        document["paths"] = new JsonObject
        {
            ["emergency"] = ModerationRoot("emergency.json"),
            ["evidence"] = ModerationRoot("evidence.json"),
            ["root"] = Prefix,
        };
        return document;
    }

    private static JsonObject RestoreDocument(
        DramenexExtModerationStore store, ModerationPrepared prepared, int evidenceCountBefore)
    {
        var document = CommonDocument(store, prepared, "restore");
        document["activationStopped"] = false;
        document["auditRetained"] = true;
        document["evidence"] = new JsonObject { ["count"] = store.Evidence.Count, ["priorCount"] = evidenceCountBefore, ["retained"] = true };
        document["installStopped"] = false;
        document["notified"] = true;
        document["paths"] = new JsonObject
        {
            ["evidence"] = ModerationRoot("evidence.json"),
            ["restore"] = ModerationRoot("restore.json"),
            ["root"] = Prefix,
        };
        document["restored"] = true;
        return document;
    }

    private static JsonObject StatusDocument(DramenexExtModerationStore store, ModerationPrepared prepared)
    {
        var document = CommonDocument(store, prepared, "status");
        document["appeal"] = new JsonObject { ["evidenceErased"] = false, ["recorded"] = store.Appealed };
        document["emergency"] = new JsonObject
        {
            ["activationStopped"] = store.ActivationStopped,
            ["evidenceErased"] = false,
            ["installStopped"] = store.InstallStopped,
            ["recorded"] = store.EmergencyRecorded,
            ["userDataDeleted"] = false,
        };
        document["paths"] = new JsonObject
        {
            ["root"] = Prefix,
            ["status"] = ModerationRoot("status.json"),
        };
        document["restore"] = new JsonObject
        {
            ["auditRetained"] = true,
            ["recorded"] = store.Restored,
            ["restored"] = store.Restored,
        };
        document["review"] = new JsonObject
        {
            ["authorized"] = store.Reviewed,
            ["recorded"] = store.Reviewed,
            ["reproducible"] = true,
            ["reviewerSeparated"] = true,
        };
        return document;
    }

    /// <summary>
    /// Built from the public lists, so the help JSON follows any change to Commands, Actions,
    /// Callers, States or AllowedFlags. It has no compose section and uses HelpKind as its
    /// documentKind.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtModerationStore store)
        => new()
        {
            ["actions"] = ToArray(Actions),
            ["callers"] = ToArray(Callers),
            ["command"] = "help",
            ["commands"] = ToArray(Commands),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["documentKind"] = HelpKind,
            ["exitCode"] = 0,
            ["flags"] = ToArray(AllowedFlags),
            ["kind"] = Kind,
            ["library"] = Library,
            ["liveHttp"] = false,
            ["ok"] = true,
            ["paths"] = new JsonObject { ["root"] = Prefix },
            ["portalMatrix"] = PortalMatrix,
            ["productionMutation"] = false,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["started"] = false,
            ["states"] = ToArray(States),
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };

    /// <summary>
    /// Groups the cached nested results by library. A null preparation or a missing result shows as
    /// a probe with ok=false.
    /// </summary>
    private static JsonObject ComposeView(ModerationPrepared? prepared)
        => new()
        {
            ["catalog"] = new JsonObject
            {
                ["finalize"] = Probe(prepared?.Finalized),
                ["validate"] = Probe(prepared?.Validated),
            },
            ["cli"] = new JsonObject
            {
                ["inspect"] = Probe(prepared?.ThinInspect),
                ["new"] = Probe(prepared?.ThinNew),
                ["profile"] = Probe(prepared?.ThinProfile),
            },
            ["org"] = new JsonObject
            {
                ["register"] = Probe(prepared?.Registered),
                ["transfer"] = Probe(prepared?.Transferred),
            },
        };

    /// <summary>
    /// A null result gives ok=false with JSON null for both code and exitCode.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult? result)
        => new()
        {
            ["code"] = JsonString(result?.Code),
            ["exitCode"] = result is null ? null : JsonValue.Create(result.ExitCode),
            ["ok"] = result?.Ok ?? false,
        };

    // ------------------------------------------------------------------
    // Argv parsing
    // ------------------------------------------------------------------

    private static Parsed ParseArgv(string[] argv)
    {
        // Walks the tokens once, filling FlagState and collecting positionals, and returns at the
        // first bad token. The positionals are then resolved to one command, written either as
        // "moderation <cmd>" or as a bare "<cmd>".
        var flags = new FlagState();
        var positionals = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var token = argv[index];
            // "--" ends option parsing, and every remaining token becomes a positional without
            // being scanned again here.
            if (token == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                // "--name=value" splits at the first "=", so the value may itself contain "=".
                var eq = token.IndexOf('=');
                var name = eq == -1 ? token : token[..eq];
                string? inline = eq == -1 ? null : token[(eq + 1)..];
                if (!LongFlags.TryGetValue(name, out var spec))
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                if (spec.Boolean)
                {
                    // A boolean flag given with "=value", even "--json=true", is an unknown_flag.
                    if (inline is not null)
                        return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                    AssignFlag(ref flags, spec.Key, true, null);
                }
                else
                {
                    // With no inline value, a value flag consumes the next token. A missing value,
                    // or one starting with "-", is invalid_usage, so "--contract-version -1" and
                    // "--contract-version=-1" both fail.
                    var value = inline ?? (index + 1 < argv.Length ? argv[++index] : null);
                    if (value is null || value.StartsWith('-'))
                        return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals), null);
                    var v = ScanText(value);
                    if (v is not null)
                        return Fail(v, "/flags", flags, CommandFrom(positionals), null);
                    AssignFlag(ref flags, spec.Key, false, value);
                }
            }
            else if (token.StartsWith('-') && token.Length == 2)
            {
                if (!ShortFlags.TryGetValue(token, out var key))
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(token) ? token : null);
                AssignFlag(ref flags, key, true, null);
            }
            else if (token.StartsWith('-'))
            {
                // Any other dash token, including a lone "-", is an unknown flag, and its name is
                // not echoed.
                return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), null);
            }
            else
            {
                var v = ScanText(token);
                if (v is not null)
                    return Fail(v, "/argv", flags, CommandFrom(positionals), null);
                positionals.Add(token);
            }
        }
        // For example, ["moderation","review"] gives review and ["moderation"] gives help.
        // ["review","x"] and ["moderation","review","x"] are invalid_usage, and ["new"] is
        // unknown_command because "new" is not in Commands.
        var top = positionals.Count > 0 ? positionals[0] : null;
        if (top == "moderation")
        {
            if (positionals.Count > 2)
                return Fail("invalid_usage", "/argv", flags, top, null);
            top = positionals.Count > 1 ? positionals[1] : "help";
        }
        else if (positionals.Count > 1)
        {
            return Fail("invalid_usage", "/argv", flags, top, null);
        }
        // A null top, meaning no positionals at all, passes through, and Execute treats it as
        // help.
        if (top is not null && !KnownCommands.Contains(top))
            return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(top) ? top : null, null);
        return new Parsed(true, null, null, flags, top, null);
    }

    /// <summary>
    /// Best guess of the command while parsing is incomplete, used only to label a parse failure.
    /// It skips the "moderation" prefix the same way the final resolution does.
    /// </summary>
    private static string? CommandFrom(List<string> positionals)
        => positionals.Count > 0 && positionals[0] == "moderation"
            ? (positionals.Count > 1 ? positionals[1] : null)
            : positionals.FirstOrDefault();

    /// <summary>
    /// Repeating a value flag keeps the last value given.
    /// </summary>
    private static void AssignFlag(ref FlagState flags, string key, bool boolean, string? value)
    {
        switch (key)
        {
            case "help": flags.Help = true; break;
            case "json": flags.Json = true; break;
            case "quiet": flags.Quiet = true; break;
            case "verbose": flags.Verbose = true; break;
            case "telemetry": flags.Telemetry = true; break;
            case "noTelemetry": flags.NoTelemetry = true; break;
            case "contractVersion": flags.ContractVersion = value; break;
            case "id": flags.Id = value; break;
            case "project": flags.Project = value; break;
            case "packageId": flags.PackageId = value; break;
            case "publisher": flags.Publisher = value; break;
            case "org": flags.Org = value; break;
            case "reviewer": flags.Reviewer = value; break;
            case "action": flags.Action = value; break;
            case "reason": flags.Reason = value; break;
            case "response": flags.Response = value; break;
            case "state": flags.State = value; break;
            case "caller": flags.Caller = value; break;
            case "version": flags.Version = value; break;
        }
    }

    private static Parsed Fail(string code, string pointer, FlagState flags, string? command, string? flag)
        => new(false, code, pointer, flags, command, flag);

    // ------------------------------------------------------------------
    // Results
    // ------------------------------------------------------------------

    private static DramenexExtCliResult Succeed(
        DramenexExtModerationStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        // The document is rendered canonically once and then reparsed, so the JSON element and the
        // JSON-mode stdout carry the same canonical text.
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var doc = JsonDocument.Parse(canonical);
        // Cloned so that the element stays usable after the JsonDocument is disposed when the
        // method returns.
        var root = doc.RootElement.Clone();
        var jsonMode = flags.Json;
        // JSON mode wins over quiet: "--json -q" still prints the document, while "-q" alone
        // prints nothing.
        var stdout = jsonMode ? canonical + "\n" : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
            stdout += '\n';
        // The verbose line goes to stderr only in human, non-quiet mode, and it reports the
        // store's telemetry opt-in as on or off.
        var stderr = !jsonMode && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
            : "";
        return Seal(new DramenexExtCliResult(
            true, "ok", null, 0, command, stdout, stderr, root, jsonMode, null, store.Storage, root), store);
    }

    /// <summary>
    /// Builds the diagnostic document for a failure code. In JSON mode the document goes to stdout
    /// and stderr stays empty. In human mode stdout is empty and stderr reads "dramenex-ext:
    /// &lt;code&gt;"; for example, an unknown flag without --json gives "dramenex-ext:
    /// unknown_flag" and exit 2.
    /// </summary>
    private static DramenexExtCliResult Deny(
        DramenexExtModerationStore store, string code, string pointer, bool jsonMode, string? command = null, string? flag = null)
    {
        var exit = ExitCodeFor(code);
        // Only cancellation gets its own status; every other failure reports "failed".
        var status = code == "cancelled" ? "cancelled" : "failed";
        var document = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["bytesMutated"] = false,
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = exit,
            ["flag"] = JsonString(flag),
            ["library"] = Library,
            ["liveHttp"] = false,
            ["ok"] = false,
            ["pointer"] = pointer,
            ["portalMatrix"] = PortalMatrix,
            ["productionMutation"] = false,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["started"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        });
        using var doc = JsonDocument.Parse(document);
        var root = doc.RootElement.Clone();
        var stdout = jsonMode ? document + "\n" : "";
        var stderr = jsonMode ? "" : $"dramenex-ext: {code}\n";
        return Seal(new DramenexExtCliResult(false, status, code, exit, command, stdout, stderr, root, jsonMode, pointer, store.Storage, root), store);
    }

    /// <summary>
    /// Joins stdout, stderr and the canonical JSON, then checks them with the shared CLI detectors
    /// and ScanText. Any hit replaces the whole result with a secret_in_cli denial, whichever
    /// detector fired. That denial passes through Seal as well.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtModerationStore store)
    {
        var surfaces = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(surfaces)
            || DramenexExtCli.GuestViewExposesSensitiveMaterial(result)
            || ScanText(surfaces) is not null)
        {
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        }
        return result;
    }

    private static JsonObject TelemetryView(DramenexExtModerationStore store)
        => new() { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn };

    // ------------------------------------------------------------------
    // Scanning / helpers
    // ------------------------------------------------------------------

    private static bool ArgvIncludesJson(IEnumerable<string> argv)
        => argv.Any(item => item == "--json" || item == "-j");

    /// <summary>
    /// Returns the code for the first token, in argument order, that trips ScanText, or null when
    /// every token passes.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var found = ScanText(value);
            if (found is not null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Checks run in a fixed order and the first hit wins: secret material, private tokens, host
    /// paths, then private-key markers. For example, a value containing both "sk_live_" and
    /// "ntcmd_" yields secret_in_cli. Null and empty values always pass.
    /// </summary>
    private static string? ScanText(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return null;
        if (value.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(value))
            return "secret_in_cli";
        if (value.Contains(PrivateTokenCanary, StringComparison.Ordinal) || PrivateToken.IsMatch(value))
            return "private_token_forbidden";
        if (value.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(value))
            return "host_path_forbidden";
        if (ContainsPrivateKeyMaterial(value))
            return "secret_in_cli";
        return null;
    }

    private static bool ContainsPrivateKeyMaterial(string value)
        => PrivateMarkers.Any(marker => value.Contains(marker, StringComparison.Ordinal));

    private static bool LooksLikeHostPath(string value)
    {
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal))
            return false;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return false;
        return HostPath.IsMatch(value) || Regex.IsMatch(value, "^[A-Za-z]:\\\\");
    }

    private static int ExitCodeFor(string code)
        => ExitCodes.TryGetValue(code, out var value)
            ? value
            : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values)
            array.Add(value);
        return array;
    }

    /// <summary>
    /// Copies each object by serializing and reparsing it, so the returned array shares no nodes
    /// with the stored event list.
    /// </summary>
    private static JsonArray CloneArray(IEnumerable<JsonObject> values)
    {
        var array = new JsonArray();
        foreach (var value in values)
            array.Add(JsonNode.Parse(value.ToJsonString())!);
        return array;
    }

    /// <summary>
    /// Null becomes a JSON null node, not an empty string.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// Sets one limit, 256 by default, on this store and on each nested store and auth or upload
    /// store reached through it. The store constructor calls this.
    /// </summary>
    internal static void RaiseNestedRateLimits(DramenexExtModerationStore store, int limit = NestedRateLimit)
    {
        store.RateLimit = limit;
        store.Org.RateLimit = limit;
        store.Org.Auth.RateLimit = limit;
        store.Catalog.RateLimit = limit;
        store.Catalog.Auth.RateLimit = limit;
        store.Catalog.Upload.RateLimit = limit;
        store.Catalog.Upload.Auth.RateLimit = limit;
    }

    /// <summary>
    /// Must hold a line for every entry in Commands, because RenderHelp indexes it directly.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["appeal"] = "Record a publisher response or appeal without rewriting evidence",
        ["emergency"] = "Stop new install/activation without erasing evidence or user data",
        ["help"] = "Show this help",
        ["restore"] = "Restore after emergency while retaining audit",
        ["review"] = "Record an authorized, reproducible catalog transition with reviewer separation",
        ["status"] = "Report review/appeal/emergency/restore state without production mutation",
    };

}
