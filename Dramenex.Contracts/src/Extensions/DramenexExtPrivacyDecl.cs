/*
 * Implements a command-line handler for privacy and data-use declarations that runs entirely
 * against an in-memory store. Run records each invocation and hands off to Execute. Execute
 * screens the raw arguments for sensitive text, then checks cancellation, storage, flags, contract
 * version, caller and rate limit, and dispatches to declare, check, consent or status. Those
 * commands first get a cached preparation from the nested finalize and CLI runs, then change store
 * state and files, append an audit event and build a JSON document. Succeed and Deny shape every
 * result, and Seal rescans the rendered output, replacing it with a secret_in_cli diagnostic when
 * sensitive text would appear; EvaluateFixture and ApplyDocument replay JSON fixtures through the
 * same path.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// All members are static; per-run state lives in the DramenexExtPrivacyDeclStore passed in, so
/// separate stores do not affect each other.
/// </summary>
public static class DramenexExtPrivacyDecl
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-privacy-decl";
    public const string HelpKind = "dramenex-ext-privacy-decl-help";
    /// <summary>
    /// Execute denies any store whose Storage differs from this value with unsupported_storage,
    /// before parsing.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// The three canary constants are matched verbatim by ScanText as well as the pattern checks,
    /// so they are rejected in argv, flag values and rendered output.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex5506canaryNEVER";
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex5506private";
    public const string Prefix = "dramenex-ext://privacy-decl/";
    public const string DocumentKind = "dramenex-ext-privacy-decl";
    public const string DefaultCaller = "cli";
    public const string DefaultContact = "privacy@example.dev";
    public const string DefaultRetention = "30d";
    /// <summary>
    /// Caps the store's Invocations log in Run; the mutating-command limit comes from
    /// store.RateLimit instead.
    /// </summary>
    public const int RateLimit = 32;
    /// <summary>
    /// Default limit used by RaiseNestedRateLimits.
    /// </summary>
    private const int NestedRateLimit = 256;
    public const string PortalMatrix = "not-in-this-repo";
    public const string Library = "dramenex-ext-privacy-decl";

    /// <summary>
    /// RenderHelp and HelpDocument list commands in this order, and every entry needs a CommandHelp
    /// text.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = ["check", "consent", "declare", "help", "status"];
    /// <summary>
    /// Reported in the help document only; parsing accepts flags through LongFlags and ShortFlags,
    /// not through this list.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags =
    [
        "--caller",
        "--capability",
        "--contact",
        "--contract-version",
        "--help",
        "--id",
        "--json",
        "--no-telemetry",
        "--package-id",
        "--project",
        "--publisher",
        "--quiet",
        "--telemetry",
        "--verbose",
        "--version",
    ];
    /// <summary>
    /// Any non-empty --caller outside this list is denied as invalid_usage.
    /// </summary>
    public static readonly IReadOnlyList<string> Callers = ["batch", "cli", "community", "host", "portal"];
    /// <summary>
    /// Every declaration built by CurrentDeclaration lists all of these, so the secret, resource
    /// and event capabilities are covered once a declaration exists.
    /// </summary>
    public static readonly IReadOnlyList<string> Categories = ["account", "diagnostics", "events", "resources", "secrets"];
    public static readonly IReadOnlyList<string> Purposes = ["extension-function", "support", "telemetry"];
    public static readonly IReadOnlyList<string> Destinations = ["processor", "publisher"];
    public static readonly IReadOnlyList<string> Processors = ["example-processor"];
    /// <summary>
    /// check tests all of these when --capability is absent.
    /// </summary>
    public static readonly IReadOnlyList<string> Capabilities = ["event", "network", "resource", "secret"];
    /// <summary>
    /// Consulted first by ExitCodeFor. Usage errors map to 2, contract and storage errors to 3,
    /// sensitive-input errors to 4 and cancellation to 130.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0, ["unknown_command"] = 2, ["unknown_flag"] = 2, ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2, ["capability_blocked"] = 2, ["rate_limited"] = 2,
        ["unknown_contract_version"] = 3, ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4, ["host_path_forbidden"] = 4, ["private_token_forbidden"] = 4,
        ["cancelled"] = 130,
    };

    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownCallers = new(Callers, StringComparer.Ordinal);
    /// <summary>
    /// Only these commands count toward store.MutatingCount and are refused once it reaches
    /// store.RateLimit; help and status are never limited.
    /// </summary>
    private static readonly HashSet<string> Mutating = new(["check", "consent", "declare"], StringComparer.Ordinal);
    /// <summary>
    /// SafeFlag, SafeShort and SafeCommand decide whether a rejected token may be echoed in a
    /// diagnostic; anything else is reported as null. SafeFlag allows one lowercase letter plus up
    /// to 63 more after the dashes.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Matches drive-letter roots, UNC prefixes, file URLs, a leading tilde, absolute paths under
    /// the listed Unix roots, and any Users or .dramenex directory segment anywhere, ignoring case.
    /// Example: /home/x and C:\tmp match, while /data/x does not.
    /// </summary>
    private static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches these token prefixes anywhere in the text, including bearer followed by whitespace,
    /// ignoring case.
    /// </summary>
    private static readonly Regex PrivateToken = new(@"ntcmd_|github_pat_|bearer\s+", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex SecretMaterial = new("sk_live_|sk_test_", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Compared with ordinal Contains, so case matters here, unlike in the regex checks.
    /// </summary>
    private static readonly string[] PrivateMarkers = ["BEGIN PRIVATE KEY", "BEGIN OPENSSH PRIVATE", "BEGIN EC PRIVATE", "302e020100300506032b6570"];
    /// <summary>
    /// Maps each long flag to its FlagState key. Boolean true means the flag takes no value and
    /// rejects an inline =value.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags = new(StringComparer.Ordinal)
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
        ["--caller"] = ("caller", false),
        ["--version"] = ("version", false),
        ["--capability"] = ("capability", false),
        ["--contact"] = ("contact", false),
    };
    /// <summary>
    /// Short forms exist only for boolean flags; any other two-character dash token is an unknown
    /// flag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help", ["-j"] = "json", ["-q"] = "quiet", ["-v"] = "verbose",
    };

    /// <summary>
    /// Outcome of ParseArgv. On failure Code and Pointer are set and Flag holds an echoable flag
    /// name or null. FlagState is kept either way, so Execute can still honour --json in the
    /// denial.
    /// </summary>
    private readonly record struct Parsed(bool Ok, string? Code, string? Pointer, FlagState FlagState, string? Command, string? Flag);

    /// <summary>
    /// Cached results of the nested validate, finalize and thin CLI runs, stored on the store by
    /// EnsurePrepared. Result only matters when Ok is false, where it holds the denial to return.
    /// </summary>
    public sealed class PrivacyDeclPrepared
    {
        public bool Ok { get; set; }
        public DramenexExtCliResult Result { get; set; } = null!;
        public DramenexExtCliResult Finalized { get; set; } = null!;
        public DramenexExtCliResult ThinInspect { get; set; } = null!;
        public DramenexExtCliResult ThinNew { get; set; } = null!;
        public DramenexExtCliResult ThinProfile { get; set; } = null!;
        public DramenexExtCliResult Validated { get; set; } = null!;
    }

    /// <summary>
    /// Holds the parsed flag values; because it is a struct, AssignFlag takes it by ref so that
    /// changes reach the caller.
    /// </summary>
    private struct FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public string? ContractVersion;
        public string? Id;
        public string? Project;
        public string? PackageId;
        public string? Publisher;
        public string? Caller;
        public string? Version;
        public string? Capability;
        public string? Contact;
    }

    /// <summary>
    /// Keys must cover every entry of Commands, since RenderHelp indexes this dictionary directly
    /// and a missing key would throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CommandHelp = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["check"] = "Flag or block capabilities inconsistent with declared use",
        ["consent"] = "Render declaration changes during update consent",
        ["declare"] = "Record a versioned privacy and data-use declaration",
        ["help"] = "Show this help",
        ["status"] = "Report declare, check and consent state without production mutation",
    };

    /// <summary>
    /// Creates a fresh store; the storage argument is passed through and later checked against
    /// Storage in Execute.
    /// </summary>
    public static DramenexExtPrivacyDeclStore CreateStore(string? storage = null) => new(storage);

    /// <summary>
    /// Builds a file key under Prefix. Leading slashes are trimmed, so audit.json and /audit.json
    /// give the same key.
    /// </summary>
    public static string PrivacyDeclRoot(string relative = "") => Prefix + relative.TrimStart('/');

    /// <summary>
    /// Each command name is padded to 12 columns before its help text, and the final empty element
    /// makes the output end with a newline.
    /// </summary>
    public static string RenderHelp() =>
        string.Join('\n', new[]
        {
            "dramenex-ext privacy-decl - privacy and data-use declarations",
            "",
            "Usage:",
            "  dramenex-ext privacy-decl <command> [options]",
            "  dramenex-ext declare --json",
            "  dramenex-ext check --json",
            "  dramenex-ext consent --json",
            "  dramenex-ext status --json",
            "",
            "Commands:",
            string.Join('\n', Commands.Select(name => $"  {name.PadRight(12)}{CommandHelp[name]}")),
            "",
            "Declarations are versioned and available before install.",
            "Inconsistent network/secret/resource/event capabilities are blocked.",
            "liveHttp=false. productionMutation=false. portal=not-in-this-repo. No deployment.",
            "40-01 new/inspect/profile stay unknown_command.",
            "",
        });

    /// <summary>
    /// Runs against a brand-new store, so no declaration, audit or rate-limit state carries over
    /// between calls.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null)
    {
        return Run(CreateStore(storage), argv, cancelled, contractVersion);
    }

    public static DramenexExtCliResult Run(
        DramenexExtPrivacyDeclStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Null arguments become empty strings, so scanning and parsing never see null.
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        // Every outcome is logged, denials included. Once the log exceeds RateLimit entries the
        // oldest is dropped, keeping the 32 most recent.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        if (store.Invocations.Count > RateLimit) store.Invocations.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Replays a fixture document and compares the result with its optional expected object,
    /// returning the names of the fields that differ.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Match) EvaluateFixture(
        JsonElement document,
        DramenexExtPrivacyDeclStore? store = null)
    {
        // Without a supplied store, each fixture starts from empty state.
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            // Expected values must have the matching JSON kind, because GetBoolean, GetInt32 and
            // GetString throw otherwise.
            if (expected.TryGetProperty("ok", out var ok) && result.Ok != ok.GetBoolean()) mismatches.Add("ok");
            // An expected code of JSON null means the result must have no code.
            if (expected.TryGetProperty("code", out var code)
                && result.Code != (code.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : code.GetString()))
            {
                mismatches.Add("code");
            }
            if (expected.TryGetProperty("exitCode", out var exitCode) && result.ExitCode != exitCode.GetInt32()) mismatches.Add("exitCode");
            if (expected.TryGetProperty("command", out var command) && result.Command != command.GetString()) mismatches.Add("command");
            if (expected.TryGetProperty("status", out var status) && result.Status != status.GetString()) mismatches.Add("status");
            // JSON output is compared after canonicalisation, so differences in key order or
            // formatting do not count.
            var jsonMatch = expected.TryGetProperty("json", out var expectedJson)
                && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)
                    == DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText())!);
            if (expected.TryGetProperty("json", out _) && !jsonMatch) mismatches.Add("json");
            // A stdout difference is only recorded when the json comparison did not succeed, which
            // includes fixtures with no expected json.
            if (expected.TryGetProperty("stdout", out var stdout) && result.Stdout != stdout.GetString() && !jsonMatch)
                mismatches.Add("stdout");
        }
        return (result, mismatches, mismatches.Count == 0);
    }

    /// <summary>
    /// Applies one fixture step to the store: either a commands array run in order, or a single
    /// step with optional seed, argv, cancelled and contractVersion.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtPrivacyDeclStore store)
    {
        // A commands array takes precedence, so any seed or argv beside it is ignored and only the
        // last step's result is returned.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands)
            && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var item in commands.EnumerateArray()) last = ApplyDocument(item, store);
            // An empty commands array yields an invalid_usage denial built directly by Deny, so it
            // is not added to the Invocations log.
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        // Seed data is applied before the step runs: files overwrite existing keys and rateLimit
        // replaces store.RateLimit.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("seed", out var seed)
            && seed.ValueKind == JsonValueKind.Object)
        {
            if (seed.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
            {
                foreach (var entry in files.EnumerateObject()) store.Files[entry.Name] = entry.Value.GetString() ?? "";
            }
            if (seed.TryGetProperty("rateLimit", out var rateLimit) && rateLimit.ValueKind == JsonValueKind.Number)
            {
                store.RateLimit = rateLimit.GetInt32();
            }
        }

        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvElement)
            && argvElement.ValueKind == JsonValueKind.Array)
        {
            // JSON null items become empty strings; any other non-string item makes GetString
            // throw.
            foreach (var item in argvElement.EnumerateArray()) argv.Add(item.GetString() ?? "");
        }
        // Only a literal true cancels; any other value, or no value, leaves cancelled false.
        var cancelled = document.ValueKind == JsonValueKind.Object && document.TryGetProperty("cancelled", out var cancelledElement)
            && cancelledElement.ValueKind == JsonValueKind.True;
        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var cv))
        {
            // Numbers are passed as int and strings as text, which Execute then parses. Example:
            // the string '1' is accepted, while 'one' is denied.
            contractVersion = cv.ValueKind == JsonValueKind.Number ? cv.GetInt32() : cv.GetString();
        }
        return Run(store, argv, cancelled, contractVersion);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins. Raw argv is scanned before
    /// cancellation and parsing, so sensitive text is reported even for a cancelled run or an
    /// unknown flag. Before parsing, JSON mode is taken from the raw tokens; after parsing, the
    /// parsed --json flag is used.
    /// </summary>
    private static DramenexExtCliResult Execute(
        DramenexExtPrivacyDeclStore store,
        string[] argv,
        bool cancelled,
        object? contractVersion)
    {
        var valueScan = ScanValues(argv);
        if (valueScan is not null) return Deny(store, valueScan, "/argv", ArgvIncludesJson(argv));
        if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        // Storage is checked before parsing, so a store with other storage rejects even help.
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);
        }
        var flags = parsed.FlagState;
        // Only quiet and verbose conflict; --json together with either one is accepted.
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        }
        // Telemetry changes are applied before the later checks, so they persist even if the run
        // is then denied. When both flags are given, --no-telemetry wins because it is applied
        // second.
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) store.TelemetryOptIn = false;
        // The --contract-version flag overrides the caller-supplied value.
        var effectiveContractVersion = flags.ContractVersion ?? contractVersion;
        if (effectiveContractVersion is not null)
        {
            // Anything that is not an int and does not parse as one becomes int.MinValue, which
            // never equals ContractVersion. Example: '2' parses to 2 and is denied, while '1'
            // passes.
            var cvInt = effectiveContractVersion is int i ? i : int.TryParse(effectiveContractVersion.ToString(), out var parsedCv) ? parsedCv : int.MinValue;
            if (cvInt != ContractVersion)
            {
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
            }
        }
        // An empty --caller, such as --caller=, is treated as absent.
        if (!string.IsNullOrEmpty(flags.Caller) && !KnownCallers.Contains(flags.Caller))
        {
            return Deny(store, "invalid_usage", "/caller", flags.Json, parsed.Command);
        }

        // No command means help. --help on any command also shows help and skips the rate-limit
        // check.
        var command = parsed.Command ?? "help";
        if (flags.Help || command == "help")
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        }
        // The count is compared before the command runs; Bump only increments it after preparation
        // succeeds.
        if (Mutating.Contains(command) && store.MutatingCount >= store.RateLimit)
        {
            return Deny(store, "rate_limited", "/rate", flags.Json, command);
        }
        return command switch
        {
            "declare" => RunDeclare(store, flags),
            "check" => RunCheck(store, flags),
            "consent" => RunConsent(store, flags),
            "status" => RunStatus(store, flags),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, command),
        };
    }

    // --- command resources ------------------------------------------------

    private static DramenexExtCliResult RunDeclare(DramenexExtPrivacyDeclStore store, FlagState flags)
    {
        // A preparation failure returns the nested denial without touching declaration state.
        var prepared = EnsurePrepared(store, flags, "declare");
        if (!prepared.Ok) return prepared.Result;
        // The outgoing declaration is kept so that consent can report the version change.
        store.PreviousDeclaration = store.Declaration;
        store.DeclarationVersion += 1;
        store.Declared = true;
        // Each declare resets the contact, so without --contact it falls back to DefaultContact
        // even if an earlier declare set one.
        store.DeletionContact = flags.Contact ?? DefaultContact;
        // CurrentDeclaration reads the already-incremented version, so each declare yields a
        // declaration one version higher than the last.
        store.Declaration = CurrentDeclaration(store);
        WriteDeclTree(store, "declare");
        Bump(store, "declare");
        RecordAudit(store, new JsonObject { ["availableBeforeInstall"] = true, ["command"] = "declare", ["version"] = store.DeclarationVersion, ["versioned"] = true });
        return Succeed(store, flags, DeclareDocument(store, prepared),
            $"dramenex-ext privacy-decl: declare version={store.DeclarationVersion} versioned=true availableBeforeInstall=true liveHttp=false\n", "declare");
    }

    private static DramenexExtCliResult RunCheck(DramenexExtPrivacyDeclStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "check");
        if (!prepared.Ok) return prepared.Result;
        // With no --capability all four known capabilities are tested. An unknown name is tested
        // as given and is never covered.
        var requested = string.IsNullOrEmpty(flags.Capability) ? Capabilities.ToArray() : [flags.Capability!];
        // Before any declare the declaration is null and nothing is covered, so check is blocked.
        var inconsistent = requested.Any(capability => !CapabilityCovered(store.Declaration, capability));
        // State, the check file, the mutating count and the audit event are recorded before the
        // blocked decision. A blocked check therefore still counts toward the rate limit and sets
        // LastConsistent to false.
        store.Checked = true;
        store.LastConsistent = !inconsistent;
        WriteDeclTree(store, "check");
        Bump(store, "check");
        RecordAudit(store, new JsonObject { ["blocked"] = inconsistent, ["command"] = "check", ["consistent"] = !inconsistent, ["inconsistent"] = inconsistent });
        if (inconsistent) return Deny(store, "capability_blocked", "/capabilities", flags.Json, "check", blocked: true, inconsistent: true);
        return Succeed(store, flags, CheckDocument(store, prepared, requested),
            "dramenex-ext privacy-decl: check consistent=true blocked=false liveHttp=false\n", "check");
    }

    private static DramenexExtCliResult RunConsent(DramenexExtPrivacyDeclStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "consent");
        if (!prepared.Ok) return prepared.Result;
        // Consent is recorded whether or not a declaration exists; without one, the rendered
        // change shows version 0 as current.
        store.Consented = true;
        WriteDeclTree(store, "consent");
        Bump(store, "consent");
        RecordAudit(store, new JsonObject { ["command"] = "consent", ["consentRendered"] = true });
        return Succeed(store, flags, ConsentDocument(store, prepared),
            "dramenex-ext privacy-decl: consent consentRendered=true liveHttp=false\n", "consent");
    }

    private static DramenexExtCliResult RunStatus(DramenexExtPrivacyDeclStore store, FlagState flags)
    {
        // Status never bumps MutatingCount. It reuses a cached preparation, prepares only once
        // some command has recorded state, and otherwise uses an empty preparation whose probes
        // render as ok=false with null code and exitCode.
        PrivacyDeclPrepared prepared;
        if (store.Prepared is not null) prepared = store.Prepared;
        else if (store.Declared || store.Checked || store.Consented)
        {
            prepared = EnsurePrepared(store, flags, "status");
            if (!prepared.Ok) return prepared.Result;
        }
        else
        {
            prepared = new PrivacyDeclPrepared { Ok = true };
        }
        WriteDeclTree(store, "status");
        RecordAudit(store, new JsonObject { ["command"] = "status", ["productionMutation"] = false });
        return Succeed(store, flags, StatusDocument(store, prepared),
            $"dramenex-ext privacy-decl: status declare={store.Declared} check={store.Checked} consent={store.Consented} productionMutation=false\n", "status");
    }

    /// <summary>
    /// Runs validate and then finalize against store.Finalize, stopping at the first failure, then
    /// probes the thin CLI with new, inspect and profile. Only a successful preparation is cached,
    /// so a failure is retried by the next command. The thin probes' results are stored whatever
    /// their outcome.
    /// </summary>
    private static PrivacyDeclPrepared EnsurePrepared(DramenexExtPrivacyDeclStore store, FlagState flags, string command)
    {
        if (store.Prepared is not null) return store.Prepared;
        var validated = DramenexExtCatalogFinalize.Run(store.Finalize, ["--json", "validate"]);
        if (!validated.Ok) return FailPrepare(store, validated, "/finalize/validate", flags, command);
        var finalized = DramenexExtCatalogFinalize.Run(store.Finalize, ["--json", "finalize"]);
        if (!finalized.Ok) return FailPrepare(store, finalized, "/finalize/finalize", flags, command);
        var thinNew = DramenexExtCli.Run(store.Cli, ["new"]);
        var thinInspect = DramenexExtCli.Run(store.Cli, ["inspect"]);
        var thinProfile = DramenexExtCli.Run(store.Cli, ["profile"]);
        store.Prepared = new PrivacyDeclPrepared
        {
            Ok = true,
            Finalized = finalized,
            ThinInspect = thinInspect,
            ThinNew = thinNew,
            ThinProfile = thinProfile,
            Validated = validated,
        };
        return store.Prepared;
    }

    private static PrivacyDeclPrepared FailPrepare(DramenexExtPrivacyDeclStore store, DramenexExtCliResult result, string pointer, FlagState flags, string command)
    {
        // The nested code and pointer are preferred; invalid_usage and the local pointer are only
        // used when the nested result lacks them.
        return new PrivacyDeclPrepared { Ok = false, Result = Deny(store, result.Code ?? "invalid_usage", result.Pointer ?? pointer, flags.Json, command) };
    }

    private static void Bump(DramenexExtPrivacyDeclStore store, string command)
    {
        // Non-mutating commands such as status leave the count unchanged.
        if (Mutating.Contains(command)) store.MutatingCount += 1;
    }

    private static void RecordAudit(DramenexExtPrivacyDeclStore store, JsonObject eventNode)
    {
        // Every audit event is stamped with deployment, liveHttp and productionMutation set to
        // false, overwriting any such keys the caller set.
        eventNode["deployment"] = false;
        eventNode["liveHttp"] = false;
        eventNode["productionMutation"] = false;
        store.Audit.Add(eventNode);
        // The audit keeps the 64 most recent events.
        if (store.Audit.Count > 64) store.Audit.RemoveAt(0);
        // The whole audit file is rewritten each time. Events are cloned because a JsonNode that
        // already has a parent cannot be added to another array.
        store.Files[PrivacyDeclRoot("audit.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["events"] = CloneArray(store.Audit),
            ["immutable"] = true,
            ["liveHttp"] = false,
            ["productionMutation"] = false,
            ["retained"] = true,
        }) + "\n";
    }

    private static void WriteDeclTree(DramenexExtPrivacyDeclStore store, string command)
    {
        // Writes a fixed marker document for each command. It records no command arguments, and
        // reruns overwrite the same key.
        store.Files[PrivacyDeclRoot(command + ".json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["availableBeforeInstall"] = true,
            ["command"] = command,
            ["liveHttp"] = false,
            ["productionMutation"] = false,
            ["versioned"] = true,
        }) + "\n";
    }

    /// <summary>
    /// Lists every known category, destination, processor and purpose; only the contact, telemetry
    /// opt-in and version vary between declares.
    /// </summary>
    private static JsonObject CurrentDeclaration(DramenexExtPrivacyDeclStore store) => new()
    {
        ["availableBeforeInstall"] = true,
        ["categories"] = ToArray(Categories),
        ["deletionContact"] = store.DeletionContact,
        ["destinations"] = ToArray(Destinations),
        ["processors"] = ToArray(Processors),
        ["purposes"] = ToArray(Purposes),
        ["retention"] = DefaultRetention,
        ["telemetry"] = new JsonObject { ["declared"] = true, ["optIn"] = store.TelemetryOptIn },
        ["version"] = store.DeclarationVersion,
        ["versioned"] = true,
    };

    /// <summary>
    /// network needs a non-empty destinations array, while secret, resource and event each need the
    /// matching category. Any other capability name, or a missing declaration, is not covered.
    /// </summary>
    private static bool CapabilityCovered(JsonObject? declaration, string capability)
    {
        if (declaration is null) return false;
        return capability switch
        {
            "network" => declaration["destinations"] is JsonArray destinations && destinations.Count > 0,
            "secret" => HasCategory(declaration, "secrets"),
            "resource" => HasCategory(declaration, "resources"),
            "event" => HasCategory(declaration, "events"),
            _ => false,
        };
    }

    private static bool HasCategory(JsonObject declaration, string category)
    {
        // GetValue<string> expects string entries, which is what CurrentDeclaration builds.
        return declaration["categories"] is JsonArray categories
            && categories.Any(item => item?.GetValue<string>() == category);
    }

    private static JsonArray ConsentChanges(DramenexExtPrivacyDeclStore store)
    {
        // A missing declaration or version reports 0 as current.
        var current = store.Declaration?["version"]?.GetValue<int>() ?? 0;
        // The previous version is serialised and reparsed into a detached node, or is null when
        // there is none. Example: if the prior declaration had version 1 and the current one has
        // 2, the change reads previous 1, current 2.
        JsonNode? previous = store.PreviousDeclaration?["version"]?.ToJsonString() is { } vJson
            ? JsonNode.Parse(vJson) : null;
        return new JsonArray { new JsonObject { ["current"] = current, ["field"] = "version", ["previous"] = previous } };
    }

    /// <summary>
    /// Holds the fields shared by all four command documents. caller is always DefaultCaller,
    /// whatever --caller was, and the contract version is fixed at 1.
    /// </summary>
    private static JsonObject CommonDocument(DramenexExtPrivacyDeclStore store, PrivacyDeclPrepared prepared, string command)
    {
        return new JsonObject
        {
            ["caller"] = DefaultCaller,
            ["command"] = command,
            ["compose"] = ComposeView(prepared),
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["deployment"] = false,
            ["documentKind"] = "dramenex-ext-privacy-decl",
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["kind"] = "dramenex-ext-privacy-decl",
            ["library"] = "dramenex-ext-privacy-decl",
            ["liveHttp"] = false,
            ["ok"] = true,
            ["portalMatrix"] = PortalMatrix,
            ["productionMutation"] = false,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["started"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
        };
    }

    private static JsonObject DeclareDocument(DramenexExtPrivacyDeclStore store, PrivacyDeclPrepared prepared)
    {
        // Falls back to a freshly built declaration when none is stored.
        var declaration = store.Declaration ?? CurrentDeclaration(store);
        var document = CommonDocument(store, prepared, "declare");
        document["availableBeforeInstall"] = true;
        // Arrays are serialised and reparsed because the declaration's nodes already belong to it
        // and cannot be attached to a second parent.
        document["categories"] = JsonNode.Parse(declaration["categories"]!.ToJsonString());
        document["deletionContact"] = declaration["deletionContact"]?.GetValue<string>();
        document["destinations"] = JsonNode.Parse(declaration["destinations"]!.ToJsonString());
        document["paths"] = new JsonObject { ["declare"] = PrivacyDeclRoot("declare.json"), ["root"] = Prefix };
        document["processors"] = JsonNode.Parse(declaration["processors"]!.ToJsonString());
        document["purposes"] = JsonNode.Parse(declaration["purposes"]!.ToJsonString());
        document["retention"] = declaration["retention"]?.GetValue<string>();
        // Falls back to the store's version when the declaration has none.
        document["version"] = declaration["version"]?.GetValue<int>() ?? store.DeclarationVersion;
        document["versioned"] = true;
        return document;
    }

    private static JsonObject CheckDocument(DramenexExtPrivacyDeclStore store, PrivacyDeclPrepared prepared, IEnumerable<string> capabilities)
    {
        var document = CommonDocument(store, prepared, "check");
        document["blocked"] = false;
        // Lists the capabilities that were tested; this document is only built when all of them
        // were covered.
        document["capabilities"] = ToArray(capabilities);
        document["consistent"] = true;
        document["inconsistent"] = false;
        document["paths"] = new JsonObject { ["check"] = PrivacyDeclRoot("check.json"), ["root"] = Prefix };
        return document;
    }

    private static JsonObject ConsentDocument(DramenexExtPrivacyDeclStore store, PrivacyDeclPrepared prepared)
    {
        var document = CommonDocument(store, prepared, "consent");
        document["availableBeforeInstall"] = true;
        document["changes"] = ConsentChanges(store);
        document["consentRendered"] = true;
        document["paths"] = new JsonObject { ["consent"] = PrivacyDeclRoot("consent.json"), ["root"] = Prefix };
        document["versioned"] = true;
        return document;
    }

    private static JsonObject StatusDocument(DramenexExtPrivacyDeclStore store, PrivacyDeclPrepared prepared)
    {
        var document = CommonDocument(store, prepared, "status");
        // A check that never ran reports consistent false.
        document["check"] = new JsonObject { ["consistent"] = store.LastConsistent ?? false, ["recorded"] = store.Checked };
        document["consent"] = new JsonObject { ["consentRendered"] = store.Consented, ["recorded"] = store.Consented };
        document["declare"] = new JsonObject { ["availableBeforeInstall"] = true, ["recorded"] = store.Declared, ["versioned"] = true };
        document["paths"] = new JsonObject { ["root"] = Prefix, ["status"] = PrivacyDeclRoot("status.json") };
        return document;
    }

    /// <summary>
    /// Help output does not depend on preparation, so it never runs the nested commands.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtPrivacyDeclStore store) => new()
    {
        ["callers"] = ToArray(Callers),
        ["capabilities"] = ToArray(Capabilities),
        ["categories"] = ToArray(Categories),
        ["command"] = "help",
        ["commands"] = ToArray(Commands),
        ["contract"] = Contract,
        ["contractVersion"] = 1,
        ["deployment"] = false,
        ["destinations"] = ToArray(Destinations),
        ["documentKind"] = HelpKind,
        ["exitCode"] = 0,
        ["flags"] = ToArray(AllowedFlags),
        ["kind"] = "dramenex-ext-privacy-decl",
        ["library"] = "dramenex-ext-privacy-decl",
        ["liveHttp"] = false,
        ["ok"] = true,
        ["paths"] = new JsonObject { ["root"] = Prefix },
        ["portalMatrix"] = PortalMatrix,
        ["processors"] = ToArray(Processors),
        ["productionMutation"] = false,
        ["purposes"] = ToArray(Purposes),
        ["sameLibrary"] = true,
        ["spawn"] = false,
        ["started"] = false,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store),
    };

    /// <summary>
    /// Summarises the nested runs; a null preparation or a missing result renders through Probe as
    /// not ok.
    /// </summary>
    private static JsonObject ComposeView(PrivacyDeclPrepared? prepared) => new()
    {
        [DefaultCaller] = new JsonObject
        {
            ["inspect"] = Probe(prepared?.ThinInspect),
            ["new"] = Probe(prepared?.ThinNew),
            ["profile"] = Probe(prepared?.ThinProfile),
        },
        ["finalize"] = new JsonObject
        {
            ["finalize"] = Probe(prepared?.Finalized),
            ["validate"] = Probe(prepared?.Validated),
        },
    };

    /// <summary>
    /// Example: a null result gives code null, exitCode null and ok false.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult? result) => new()
    {
        ["code"] = JsonString(result?.Code),
        ["exitCode"] = result is null ? null : JsonValue.Create(result.ExitCode),
        ["ok"] = result?.Ok ?? false,
    };

    // --- parsing ------------------------------------------------------------

    private static Parsed ParseArgv(string[] argv)
    {
        // Tokens are read left to right and the first error stops parsing; flags may appear before
        // or after positionals. Value flags take an inline =value or the next token. A missing
        // value, or one starting with a dash, is invalid_usage, as in ['--id'] or ['--id', '-q'].
        var flags = new FlagState();
        var positionals = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var part = argv[index];
            if (part == "--")
            {
                // Everything after -- is positional, even tokens starting with a dash; ScanValues
                // in Execute has already scanned them.
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (part.StartsWith("--", StringComparison.Ordinal))
            {
                // Only the first = splits, so --id=a=b gives the value a=b.
                var equals = part.IndexOf('=');
                var name = equals == -1 ? part : part[..equals];
                var inline = equals == -1 ? null : part[(equals + 1)..];
                if (!LongFlags.TryGetValue(name, out var spec))
                {
                    // The flag name is echoed only when it matches SafeFlag.
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                }
                if (spec.Boolean)
                {
                    // Boolean flags reject an inline value, so --json=true is an unknown flag.
                    if (inline is not null) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                    AssignFlag(ref flags, spec.Key, true, null);
                    continue;
                }
                var value = inline ?? (index + 1 < argv.Length ? argv[++index] : null);
                if (value is null || value.StartsWith('-')) return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals));
                var valueScan = ScanText(value);
                // A sensitive value is reported with its specific code at /flags.
                if (valueScan is not null) return Fail(valueScan, "/flags", flags, CommandFrom(positionals));
                AssignFlag(ref flags, spec.Key, false, value);
                continue;
            }
            // A two-character dash token is a short flag. A lone dash and longer single-dash
            // tokens fall through to unknown_flag below.
            if (part.StartsWith('-') && part.Length == 2)
            {
                if (!ShortFlags.TryGetValue(part, out var key))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(part) ? part : null);
                }
                AssignFlag(ref flags, key, true, null);
                continue;
            }
            if (part.StartsWith('-')) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals));
            var scan = ScanText(part);
            // Sensitive positionals are reported at /argv rather than /flags.
            if (scan is not null) return Fail(scan, "/argv", flags, CommandFrom(positionals));
            positionals.Add(part);
        }
        // A leading privacy-decl positional acts as a namespace: privacy-decl alone means help,
        // privacy-decl declare means declare, and a third positional is invalid_usage. Without it,
        // more than one positional is invalid_usage, for example ['declare', 'extra'].
        string? command = positionals.Count > 0 ? positionals[0] : null;
        if (command == "privacy-decl")
        {
            if (positionals.Count > 2) return Fail("invalid_usage", "/argv", flags, command);
            command = positionals.Count > 1 ? positionals[1] : "help";
        }
        else if (positionals.Count > 1)
        {
            return Fail("invalid_usage", "/argv", flags, command);
        }
        if (command is not null && !KnownCommands.Contains(command))
        {
            // Unknown commands are echoed only when they match SafeCommand.
            return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null);
        }
        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Gives the command for a mid-parse diagnostic, skipping a leading privacy-decl. With
    /// privacy-decl alone no command has been seen yet, so null is returned.
    /// </summary>
    private static string? CommandFrom(List<string> positionals)
    {
        if (positionals.Count > 0 && positionals[0] == "privacy-decl")
        {
            return positionals.Count <= 1 ? null : positionals[1];
        }
        return positionals.FirstOrDefault();
    }

    private static void AssignFlag(ref FlagState flags, string key, bool boolean, string? value)
    {
        // Repeated value flags keep the last value and repeated boolean flags stay true; an
        // unknown key changes nothing.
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
            case "caller": flags.Caller = value; break;
            case "version": flags.Version = value; break;
            case "capability": flags.Capability = value; break;
            case "contact": flags.Contact = value; break;
        }
    }

    private static Parsed Fail(string code, string pointer, FlagState flags, string? command = null, string? flag = null)
    {
        return new Parsed(false, code, pointer, flags, command, flag);
    }

    // --- result shaping -----------------------------------------------------

    private static DramenexExtCliResult Succeed(DramenexExtPrivacyDeclStore store, FlagState flags,
        JsonObject document, string humanStdout, string command)
    {
        // The document is canonicalised once, parsed back and cloned, so the returned JsonElement
        // outlives the disposed JsonDocument.
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canonical);
        var root = parsed.RootElement.Clone();
        // JSON mode prints the canonical document, quiet prints nothing, and otherwise the human
        // line is printed. JSON wins when both json and quiet are set.
        var stdout = flags.Json ? canonical + "\n" : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        // Verbose writes a stderr line only outside JSON and quiet mode.
        var stderr = !flags.Json && !flags.Quiet && flags.Verbose ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n" : "";
        // Every successful result passes through Seal before it is returned.
        return Seal(new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, root, flags.Json, null, store.Storage, root), store);
    }

    private static DramenexExtCliResult Deny(DramenexExtPrivacyDeclStore store, string code, string pointer,
        bool jsonMode, string? command = null, string? flag = null, bool blocked = false, bool inconsistent = false)
    {
        // The local table is tried first, then DramenexExtCli's. Codes in neither map to 1.
        var exitCode = ExitCodeFor(code);
        // Only cancellation gets its own status; every other denial is failed. Example:
        // unknown_flag gives exit code 2, secret_in_cli 4 and cancelled 130.
        var status = code == "cancelled" ? "cancelled" : "failed";
        var document = new JsonObject
        {
            ["bytesMutated"] = false,
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["deployment"] = false,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = exitCode,
            ["flag"] = JsonString(flag),
            ["library"] = "dramenex-ext-privacy-decl",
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
        };
        // These two keys only appear on blocked check denials.
        if (inconsistent) document["inconsistent"] = true;
        if (blocked) document["blocked"] = true;
        var rendered = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(rendered);
        var root = parsed.RootElement.Clone();
        // Outside JSON mode, stdout is empty and only the code goes to stderr.
        return Seal(new DramenexExtCliResult(false, status, code, exitCode, command,
            jsonMode ? rendered + "\n" : "", jsonMode ? "" : $"dramenex-ext: {code}\n",
            root, jsonMode, pointer, store.Storage, root), store);
    }

    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtPrivacyDeclStore store)
    {
        // Checks the complete output, meaning stdout, stderr and the canonical JSON, with both
        // DramenexExtCli checks and with ScanText.
        var serializedView = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(serializedView) || DramenexExtCli.GuestViewExposesSensitiveMaterial(result)
            || ScanText(serializedView) is not null)
        {
            // On a hit the whole result is replaced by a secret_in_cli denial at /argv, whatever
            // its original code was, and that denial is itself passed through Seal.
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        }
        return result;
    }

    // --- shared helpers -----------------------------------------------------

    private static JsonObject TelemetryView(DramenexExtPrivacyDeclStore store) => new()
    {
        ["enabled"] = store.TelemetryOptIn,
        ["optIn"] = store.TelemetryOptIn,
    };

    /// <summary>
    /// Used before parsing, when flags are not yet known. Only the exact tokens --json and -j
    /// count, not --json=value.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv)
    {
        return argv.Any(item => item == "--json" || item == "-j");
    }

    /// <summary>
    /// Returns the first code found, in argument order, or null when nothing matches.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var scan = ScanText(value);
            if (scan is not null) return scan;
        }
        return null;
    }

    /// <summary>
    /// Checks run in a fixed priority: secret prefixes, then private tokens, then host paths, then
    /// key markers. Example: text holding both sk_test_ and /home/ yields secret_in_cli. Null or
    /// empty text yields null.
    /// </summary>
    private static string? ScanText(string value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        if (value.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(value)) return "secret_in_cli";
        if (value.Contains(PrivateTokenCanary, StringComparison.Ordinal) || PrivateToken.IsMatch(value)) return "private_token_forbidden";
        if (value.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(value)) return "host_path_forbidden";
        if (ContainsPrivateKeyMaterial(value)) return "secret_in_cli";
        return null;
    }

    private static bool ContainsPrivateKeyMaterial(string value)
        => PrivateMarkers.Any(marker => value.Contains(marker, StringComparison.Ordinal));

    private static bool LooksLikeHostPath(string value)
    {
        // Strings on the dramenex-ext scheme and http or https URLs are never treated as host
        // paths, even when they contain a Users segment.
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return false;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    private static int ExitCodeFor(string code)
        => ExitCodes.TryGetValue(code, out var value) ? value : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values) array.Add(value);
        return array;
    }

    private static JsonArray CloneArray(IEnumerable<JsonObject> values)
    {
        var array = new JsonArray();
        foreach (var value in values) array.Add(JsonNode.Parse(value.ToJsonString())!);
        return array;
    }

    /// <summary>
    /// Maps null to a JSON null, so optional fields are still emitted with a null value.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// Sets the same limit on store, store.Finalize, store.Finalize.Auth and store.Finalize.Upload,
    /// so all four limits rise together; the default is NestedRateLimit.
    /// </summary>
    internal static void RaiseNestedRateLimits(DramenexExtPrivacyDeclStore store, int limit = NestedRateLimit)
    {
        store.RateLimit = limit;
        store.Finalize.RateLimit = limit;
        store.Finalize.Auth.RateLimit = limit;
        store.Finalize.Upload.RateLimit = limit;
    }
}
