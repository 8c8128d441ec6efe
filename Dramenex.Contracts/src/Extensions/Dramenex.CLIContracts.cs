/*
 * Checks SDK language, profile and package-version combinations against a fixed support matrix,
 * and prints a support and deprecation policy, all against an in-memory store rather than a real
 * host. Run turns null argv entries into empty strings and hands them to Execute. Execute scans
 * for sensitive text, honours cancellation and the storage kind, parses flags and positionals,
 * then dispatches to help, policy or check. Each path ends in Succeed or Deny, which render
 * canonical JSON and pass through Seal for a last scan of everything the caller would see. The
 * store carries state between calls: telemetry opt-in, a bounded invocation log, virtual files
 * under the compat prefix, and a snapshot of the sibling CLIs that is captured once. ApplyDocument
 * and EvaluateFixture drive the same path from JSON fixture documents and compare the result with
 * the fixture's expected fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Static entry point for the compat command set; all state lives in the DramenexExtCompatStore
/// passed in or created per call.
/// </summary>
public static class DramenexExtCompat
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-compat";
    public const string HelpKind = "dramenex-ext-compat-help";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// Literal canary values that ScanText rejects by exact ordinal substring, in addition to the
    /// pattern regexes below.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4503canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex4503private";
    /// <summary>
    /// Root of the virtual file tree; CompatRoot builds paths under it, and documents report it as
    /// "tree" and "paths.compat".
    /// </summary>
    public const string Prefix = "dramenex-ext://compat/";
    public const string DocumentKind = "dramenex-ext-compat";
    /// <summary>
    /// Serves as the default --host for check and as the lower bound DecideCheck compares against.
    /// </summary>
    public const string MinimumHost = "1.0.0";
    /// <summary>
    /// Default --generated version; runtime defaults to generated, so an unflagged check sees
    /// matching packages.
    /// </summary>
    public const string PackageVersion = "0.1.0";
    public const string Wasmtime = "48.0.1";

    /// <summary>
    /// The order here drives the order of help text lines and the "commands" array in the help
    /// JSON; KnownCommands is built from it.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands =
    [
        "check",
        "help",
        "policy"
    ];

    /// <summary>
    /// Only published in the help JSON; parsing goes by LongFlags and ShortFlags, so adding a name
    /// here alone does not make it parse.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags =
    [
        "--contract-version", "--generated", "--help", "--host", "--json", "--language", "--no-telemetry",
        "--package-id", "--profile", "--quiet", "--runtime", "--stable", "--telemetry", "--verbose"
    ];

    /// <summary>
    /// Usage problems map to 2, contract or storage problems to 3, sensitive-material rejections to
    /// 4 and cancellation to 130; ExitCodeFor falls back for codes not listed.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["unsupported_combination"] = 2,
        ["preview_blocked"] = 2,
        ["go_component_blocked"] = 2,
        ["host_too_old"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130
    };

    /// <summary>
    /// Ordinal set used by ParseArgv to reject any command name not in Commands.
    /// </summary>
    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);

    /// <summary>
    /// Only decides whether an unknown long flag name is echoed back in the diagnostic "flag"
    /// field; names that don't match are reported as null, so arbitrary input is not reflected.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Same echo rule for unknown two-character short flags such as "-x".
    /// </summary>
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Same echo rule for unknown command names written to the diagnostic "command" field.
    /// </summary>
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Strict three numeric parts with no prerelease or build suffix; "1.0" or "1.0.0-rc1" fail it,
    /// and DecideCheck then reports host_too_old.
    /// </summary>
    private static readonly Regex Semver = new(@"^\d+\.\d+\.\d+$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Matches Windows drive and UNC roots, file URIs, a leading ~, common Unix top-level
    /// directories, and a Users or .dramenex directory anywhere in the value, ignoring case.
    /// </summary>
    private static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Case-insensitive and unanchored, so these prefixes match anywhere in a value; "bearer"
    /// counts only when whitespace follows.
    /// </summary>
    private static readonly Regex PrivateToken = new(@"ntcmd_|github_pat_|bearer\s+", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Unanchored, case-insensitive match for the two key prefixes; ScanText checks it before the
    /// token and path rules.
    /// </summary>
    private static readonly Regex SecretMaterial = new(@"sk_live_|sk_test_", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Maps each long flag to its FlagState key and whether it is boolean; boolean flags reject
    /// "=value", while value flags take "=value" or the next argv entry.
    /// </summary>
    private static readonly Dictionary<string, (string key, bool boolean)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--stable"] = ("stable", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--language"] = ("language", false),
        ["--profile"] = ("profile", false),
        ["--host"] = ("host", false),
        ["--generated"] = ("generated", false),
        ["--runtime"] = ("runtime", false),
        ["--package-id"] = ("packageId", false)
    };

    /// <summary>
    /// Short forms exist only for boolean flags; none of them takes a value.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose"
    };

    /// <summary>
    /// Each name in Commands needs an entry here, or the dictionary lookup in RenderHelp throws.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["check"] = "Negotiate generated/runtime packages against the ABI support matrix",
        ["help"] = "Show this help",
        ["policy"] = "Print support tiers, semver, deprecation, and end-of-support policy"
    };

    /// <summary>
    /// Help rows for options that only the check command reads; RenderHelp pads the flag column to
    /// 26 characters.
    /// </summary>
    private static readonly (string flag, string description)[] FlagHelp =
    [
        ("--generated <semver>", "Generated SDK package version"),
        ("--host <semver>", "Virtual host contract version"),
        ("--language <lang>", "Guest language (rust|python|go|...)"),
        ("--package-id <id>", "Virtual package id"),
        ("--profile <profile>", "compat or native-async"),
        ("--runtime <semver>", "Runtime package version (must match generated)"),
        ("--stable", "Claim stable support (forbidden for preview languages)")
    ];

    /// <summary>
    /// Help rows for options every command accepts.
    /// </summary>
    private static readonly (string flag, string description)[] GlobalHelp =
    [
        ("--contract-version <n>", "Require CLI contract version"),
        ("--help, -h", "Show help"),
        ("--json, -j", "Write canonical JSON to stdout"),
        ("--no-telemetry", "Leave telemetry off"),
        ("--quiet, -q", "Suppress non-error human output"),
        ("--telemetry", "Opt in to telemetry (default: off)"),
        ("--verbose, -v", "Write extra diagnostics to stderr")
    ];

    /// <summary>
    /// Execute rejects any store whose Storage differs from the Storage constant, reporting
    /// unsupported_storage.
    /// </summary>
    public static DramenexExtCompatStore CreateStore(string? storage = null) => new(storage);

    /// <summary>
    /// Leading slashes are trimmed, so "/policy.json" and "policy.json" both give the prefix
    /// followed by "policy.json"; an empty argument yields the bare prefix.
    /// </summary>
    public static string CompatRoot(string relative = "") => Prefix + relative.TrimStart('/');

    /// <summary>
    /// Builds the help text in memory; names shorter than the pad width get aligned columns, and
    /// longer ones run straight into their description.
    /// </summary>
    public static string RenderHelp()
    {
        // Looks up each command's description in CommandHelp by name.
        var commands = string.Join('\n', Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]));
        var flags = string.Join('\n', FlagHelp.Select(item => "  " + item.flag.PadRight(26) + item.description));
        var global = string.Join('\n', GlobalHelp.Select(item => "  " + item.flag.PadRight(26) + item.description));
        // The closing empty element gives the joined text a trailing newline.
        return string.Join('\n',
        [
            "dramenex-ext compat - SDK compatibility and deprecation policy",
            "",
            "Usage:",
            "  dramenex-ext compat <command> [options]",
            "  dramenex-ext policy --json",
            "  dramenex-ext check --json --language rust --profile compat",
            "",
            "Commands:",
            commands,
            "",
            "Compat options:",
            flags,
            "",
            "Global options:",
            global,
            "",
            "Rust compat is stable (contract-only). Python is preview and is never labeled stable.",
            "Go is blocked. Unsupported combinations fail with actionable codes.",
            "Host negotiation is virtual. 40-01 new/inspect/profile stay unknown_command.",
            ""
        ]);
    }

    /// <summary>
    /// Creates a fresh store per call, so telemetry opt-in, the invocation log and written files do
    /// not carry over to later calls of this overload.
    /// </summary>
    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null)
    {
        var store = CreateStore(storage);
        return Run(store, argv, cancelled, contractVersion);
    }

    /// <summary>
    /// Appends one entry per call to the store's invocation log, whether the run succeeded or
    /// failed.
    /// </summary>
    public static DramenexExtCliResult Run(DramenexExtCompatStore store, IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
    {
        // Null argv entries become empty strings, which ScanText ignores and ParseArgv treats as
        // positionals.
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        store.Invocations.Add((result.Command!, result.Ok, result.Code!, result.ExitCode, result.JsonMode));
        // Keeps at most 32 entries, dropping the oldest first; the 33rd call removes the first
        // call's entry.
        if (store.Invocations.Count > 32)
        {
            store.Invocations.RemoveAt(0);
        }
        return result;
    }

    /// <summary>
    /// Runs the fixture through ApplyDocument, then compares only the expected fields the fixture
    /// actually contains; each differing field name goes into mismatches, and matched means the
    /// list is empty.
    /// </summary>
    public static (DramenexExtCliResult result, IReadOnlyList<string> mismatches, bool matched) EvaluateFixture(JsonElement document, DramenexExtCompatStore? store = null)
    {
        // Without a caller store, state from this fixture does not reach other fixtures.
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var okElement) && result.Ok != okElement.GetBoolean())
            {
                mismatches.Add("ok");
            }
            if (expected.TryGetProperty("code", out var codeElement))
            {
                // An expected code of null or undefined means the result's Code must be null, as
                // it is on success.
                string? expectedCode = codeElement.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                    ? null
                    : codeElement.GetString();
                if (result.Code != expectedCode)
                {
                    mismatches.Add("code");
                }
            }
            if (expected.TryGetProperty("exitCode", out var exitElement) && result.ExitCode != exitElement.GetInt32())
            {
                mismatches.Add("exitCode");
            }
            if (expected.TryGetProperty("command", out var commandElement) && result.Command != commandElement.GetString())
            {
                mismatches.Add("command");
            }
            if (expected.TryGetProperty("status", out var statusElement) && result.Status != statusElement.GetString())
            {
                mismatches.Add("status");
            }
            // Compares canonical forms of both sides, so key order and whitespace differences do
            // not count as a mismatch.
            var jsonMatches = false;
            if (expected.TryGetProperty("json", out var expectedJson))
            {
                jsonMatches = DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())) ==
                              DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText()));
            }
            if (expected.TryGetProperty("json", out _) && !jsonMatches)
            {
                mismatches.Add("json");
            }
            // A stdout difference is ignored whenever the expected json matched, because JSON-mode
            // stdout is that same canonical document plus a newline.
            if (expected.TryGetProperty("stdout", out var stdoutElement) && result.Stdout != stdoutElement.GetString() && !jsonMatches)
            {
                mismatches.Add("stdout");
            }
        }
        return (result, mismatches, mismatches.Count == 0);
    }

    /// <summary>
    /// A "commands" array runs each entry against the same store in order and returns only the last
    /// result; entries may nest further arrays.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtCompatStore store)
    {
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("commands", out var commandsElement) &&
            commandsElement.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var command in commandsElement.EnumerateArray())
            {
                last = ApplyDocument(command, store);
            }
            // An empty "commands" array produces an invalid_usage diagnostic instead of a null
            // result.
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        // An absent or non-array "argv" leaves argv empty, which Execute treats as a help request.
        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("argv", out var argvElement) &&
            argvElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in argvElement.EnumerateArray())
            {
                // Null entries become empty strings; other non-string entries make GetString
                // throw.
                argv.Add(item.GetString() ?? "");
            }
        }

        // Only a literal JSON true counts; the string "true" or the number 1 leave cancelled
        // false.
        var cancelled = document.ValueKind == JsonValueKind.Object &&
                        document.TryGetProperty("cancelled", out var cancelElement) &&
                        cancelElement.ValueKind == JsonValueKind.True;
        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var versionElement))
        {
            // Numbers are read as int and anything else as a string; Execute then parses either
            // form.
            contractVersion = versionElement.ValueKind == JsonValueKind.Number
                ? versionElement.GetInt32()
                : versionElement.GetString();
        }
        return Run(store, argv, cancelled, contractVersion);
    }

    /// <summary>
    /// Public access to the same rule chain Execute, ParseArgv and Seal use, returning the
    /// rejection code or null.
    /// </summary>
    public static string? ScanCompatText(string value) => ScanText(value);

    // ---------------------------------------------------------------- core

    private static DramenexExtCliResult Execute(DramenexExtCompatStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        // The sensitive-text scan runs over raw argv before cancellation, storage or parsing, so a
        // cancelled run that carries a secret still reports secret_in_cli; flags are not parsed
        // yet, so JSON mode comes from a literal --json or -j anywhere in argv.
        var secret = ScanValues(argv);
        if (secret is not null)
        {
            return Deny(store, secret, "/argv", ArgvIncludesJson(argv));
        }
        // Cancellation is reported ahead of the storage check and any parse error.
        if (cancelled)
        {
            return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        }
        if (store.Storage != Storage)
        {
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));
        }

        // Parse failures carry the flags seen so far, so JSON mode applies only if --json came
        // before the failing token; for ["--bogus", "--json"] the diagnostic goes to stderr in
        // human form.
        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);
        }

        var flags = parsed.FlagState;
        // Checked before telemetry flags are applied, so a conflicting call leaves the store's
        // telemetry opt-in unchanged.
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        }
        // When both --telemetry and --no-telemetry are given, no-telemetry wins because it is
        // applied second; with neither, the store's earlier choice persists.
        if (flags.Telemetry)
        {
            store.TelemetryOptIn = true;
        }
        if (flags.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }

        // The --contract-version flag overrides the contractVersion argument.
        var requested = flags.ContractVersion ?? contractVersion;
        if (requested is not null)
        {
            // An int is used as is and strings are parsed; anything unparsable becomes
            // int.MinValue, which never equals ContractVersion, so "one" and "2" both give
            // unknown_contract_version.
            var version = requested is int i ? i : (int.TryParse(requested.ToString(), out var parsedVersion) ? parsedVersion : int.MinValue);
            if (version != ContractVersion)
            {
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
            }
        }

        // No command means help, and --help with any command shows help, so "check --help" never
        // runs the check.
        var commandName = parsed.Command ?? "help";
        if (flags.Help || commandName == "help")
        {
            var human = RenderHelp();
            return Succeed(store, flags, HelpDocument(store), human, "help");
        }

        // ParseArgv has already rejected names outside Commands, and help was handled above.
        return commandName switch
        {
            "policy" => RunPolicy(store, flags),
            "check" => RunCheck(store, flags),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, commandName)
        };
    }

    /// <summary>
    /// Builds the full policy document, stores its canonical form as policy.json under the compat
    /// root, and returns it.
    /// </summary>
    private static DramenexExtCliResult RunPolicy(DramenexExtCompatStore store, FlagState flags)
    {
        var languages = LanguagePolicy();
        // Derived from the LanguagePolicy table; with the table's current values it evaluates to
        // false.
        var previewStable = languages["python"]!.AsObject()["labeledStable"]!.GetValue<bool>() ||
                            languages["go"]!.AsObject()["labeledStable"]!.GetValue<bool>();
        var document = new JsonObject
        {
            ["abi"] = "wit-world",
            ["command"] = "policy",
            ["compose"] = ComposeView(store),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deprecations"] = Deprecations(),
            ["docsAgree"] = true,
            ["documentKind"] = DocumentKind,
            ["endOfSupport"] = EndOfSupport(),
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["generatedRuntime"] = GeneratedRuntimePolicy(),
            ["hostNegotiation"] = new JsonObject
            {
                ["minimum"] = MinimumHost,
                ["virtual"] = true,
                ["wasmtime"] = Wasmtime
            },
            ["kind"] = Kind,
            ["languages"] = languages,
            ["ok"] = true,
            ["paths"] = new JsonObject { ["compat"] = Prefix },
            ["previewLabeledStable"] = previewStable,
            ["semver"] = SemverRules(),
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tiers"] = SupportTiers(),
            ["tree"] = Prefix,
            ["upgradeWindows"] = UpgradeWindows()
        };
        var canonical = DramenexExtCli.CanonicalJson(document);
        // Overwrites any policy.json an earlier run wrote to the same store.
        store.Files[CompatRoot("policy.json")] = canonical;
        return Succeed(store, flags, document, "dramenex-ext compat policy: rust compat stable (contract-only); python preview; go blocked\n", "policy");
    }

    /// <summary>
    /// Unset options fall back to defaults: rust, profile compat only for rust (null otherwise),
    /// MinimumHost, PackageVersion, and runtime equal to generated; a bare "check" therefore
    /// negotiates rust/compat with 1.0.0 and 0.1.0/0.1.0.
    /// </summary>
    private static DramenexExtCliResult RunCheck(DramenexExtCompatStore store, FlagState flags)
    {
        var language = flags.Language ?? "rust";
        var profile = flags.Profile ?? (language == "rust" ? "compat" : null);
        var host = flags.Host ?? MinimumHost;
        var generated = flags.Generated ?? PackageVersion;
        var runtime = flags.Runtime ?? generated;

        var decision = DecideCheck(language, profile, host, generated, runtime, flags.Stable);
        // A missing profile appears as "none" in the tree path, so "--language python" yields the
        // prefix followed by "python/none/".
        var tree = CompatRoot($"{language}/{profile ?? "none"}/");
        var document = new JsonObject
        {
            ["aligned"] = decision.Ok && generated == runtime,
            ["command"] = "check",
            ["compose"] = ComposeView(store),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = decision.Ok ? Kind : "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["generated"] = generated,
            ["host"] = new JsonObject
            {
                ["actual"] = host,
                ["minimum"] = MinimumHost,
                ["negotiated"] = decision.Negotiated,
                ["virtual"] = true,
                ["wasmtime"] = Wasmtime
            },
            ["kind"] = Kind,
            ["language"] = language,
            ["message"] = decision.Message,
            ["negotiated"] = decision.Negotiated,
            ["packageId"] = JsonString(flags.PackageId),
            ["previewLabeledStable"] = false,
            ["profile"] = JsonString(profile),
            ["runtime"] = runtime,
            ["shipping"] = JsonString(language == "rust" && profile == "compat" ? "contract-only" : null),
            ["spawn"] = false,
            ["storage"] = Storage,
            ["support"] = JsonString(decision.Support),
            ["telemetry"] = TelemetryView(store),
            ["tree"] = tree
        };
        // A failed check keeps the full check document, adds failure fields and passes it to Deny
        // as the envelope, so callers see the check context rather than the generic diagnostic;
        // nothing is written to the store.
        if (!decision.Ok)
        {
            document["code"] = decision.Code;
            document["exitCode"] = ExitCodeFor(decision.Code!);
            document["ok"] = false;
            document["pointer"] = decision.Pointer;
            document["status"] = "failed";
            return Deny(store, decision.Code!, decision.Pointer!, flags.Json, "check", null, document);
        }
        document["exitCode"] = 0;
        document["ok"] = true;
        document["status"] = "ok";
        // Only successful checks write check.json under the language/profile tree.
        store.Files[tree + "check.json"] = DramenexExtCli.CanonicalJson(document);
        return Succeed(store, flags, document, $"dramenex-ext compat check: {language} {profile} negotiated (contract-only)\n", "check");
    }

    private readonly record struct CheckDecision(bool Ok, string? Code, string? Pointer, string Message, bool Negotiated, string? Support);

    /// <summary>
    /// Rules are tried in order and the first match wins: go, then python or a stable claim for a
    /// non-rust language, then host version, then package alignment, then the rust/compat cell.
    /// "--language go --host 0.9.0" reports go_component_blocked, not host_too_old.
    /// </summary>
    private static CheckDecision DecideCheck(string language, string? profile, string host, string generated, string runtime, bool stable)
    {
        if (language == "go")
        {
            return new CheckDecision(false, "go_component_blocked", "/language",
                "Go component guests are blocked. Use rust --profile compat (contract-only).",
                false, "blocked");
        }
        // "--language swift --stable" lands here with pointer /flags/stable, while python is
        // blocked with or without --stable.
        if (language == "python" || (stable && language != "rust"))
        {
            return new CheckDecision(false, "preview_blocked", language == "python" ? "/language" : "/flags/stable",
                "Python is preview and must not be labeled stable. Use rust --profile compat (contract-only).",
                false, "preview");
        }
        // A host that fails the Semver pattern is reported as too old too; "0.9.0" compares below
        // "1.0.0" and fails, while "1.2.0" passes.
        if (!Semver.IsMatch(host) || CompareSemver(host, MinimumHost) < 0)
        {
            return new CheckDecision(false, "host_too_old", "/flags/host",
                $"Host {host} is older than minimum {MinimumHost}. Upgrade the virtual host contract to {MinimumHost}.",
                false, null);
        }
        // An exact string comparison, so "0.1.0" and "0.1" count as diverging.
        if (generated != runtime)
        {
            return new CheckDecision(false, "unsupported_combination", "/packages",
                $"Generated package {generated} diverges from runtime {runtime}. Regenerate bindings from the pinned WIT world or bump both together.",
                false, null);
        }
        // Reached by any language other than go or python with matching packages, or by rust with
        // a profile other than compat, such as native-async.
        if (language != "rust" || profile != "compat")
        {
            return new CheckDecision(false, "unsupported_combination", "/combination",
                $"Combination language={language} profile={profile ?? "none"} is not a supported SDK cell. Use rust --profile compat (contract-only).",
                false, null);
        }
        return new CheckDecision(true, null, null,
            "Rust compat is the stable contract-only SDK cell. Generated and runtime packages match the ABI.",
            true, "stable");
    }

    /// <summary>
    /// The snapshot is captured on the first call for a store and reused afterward, so later policy
    /// and check runs report the sibling CLIs' results from that first capture.
    /// </summary>
    private static JsonObject ComposeView(DramenexExtCompatStore store)
    {
        var snapshot = store.ComposeSnapshot ??= CaptureCompose(store);
        var cli = snapshot.New;
        var inspect = snapshot.Inspect;
        var profile = snapshot.Profile;
        var wizard = snapshot.Wizard;
        var rust = snapshot.Rust;
        var go = snapshot.Go;
        var pythonPreview = snapshot.PythonPreview;
        var pythonStable = snapshot.PythonStable;

        return new JsonObject
        {
            ["cli"] = new JsonObject
            {
                ["inspect"] = Probe(inspect),
                ["new"] = Probe(cli),
                ["profile"] = Probe(profile)
            },
            ["go"] = Probe(go, new JsonObject { ["language"] = "go", ["support"] = "blocked" }),
            ["python"] = new JsonObject
            {
                ["labeledStable"] = false,
                ["language"] = "python",
                ["preview"] = Probe(pythonPreview),
                ["stableClaim"] = Probe(pythonStable),
                ["support"] = "preview"
            },
            ["rust"] = Probe(rust, new JsonObject
            {
                ["language"] = "rust",
                ["profile"] = "compat",
                ["shipping"] = "contract-only",
                ["support"] = "stable"
            }),
            ["wizard"] = Probe(wizard)
        };
    }

    /// <summary>
    /// Runs eight fixed invocations against the store's other CLI handles and keeps each result for
    /// ComposeView.
    /// </summary>
    private static DramenexExtCompatComposeSnapshot CaptureCompose(DramenexExtCompatStore store)
    {
        return new DramenexExtCompatComposeSnapshot
        {
            New = store.Cli.Run(["new"]),
            Inspect = store.Cli.Run(["inspect"]),
            Profile = store.Cli.Run(["profile"]),
            Wizard = store.Wizard.Run(["--json", "--help"]),
            Rust = store.Rust.Run(["--json", "sdk"]),
            PythonStable = store.Python.Run(["--json", "python-preview", "--stable"]),
            PythonPreview = store.Python.Run(["--json", "python-preview", "--opt-in", "--componentize"]),
            Go = store.Go.Run(["--json", "go-support", "select"])
        };
    }

    /// <summary>
    /// Writes code, exitCode and ok into the extra object when one is given, so fixed labels and
    /// probe results share a single JSON object.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult result, JsonObject? extra = null)
    {
        var probe = extra ?? new JsonObject();
        probe["code"] = JsonString(result.Code);
        probe["exitCode"] = result.ExitCode;
        probe["ok"] = result.Ok;
        return probe;
    }

    /// <summary>
    /// Builds a new object on each call; a JsonNode can have only one parent, so RunPolicy and
    /// SupportTiers each need their own tree.
    /// </summary>
    private static JsonObject LanguagePolicy()
    {
        return new JsonObject
        {
            ["go"] = new JsonObject
            {
                ["endOfSupport"] = "blocked-no-window",
                ["labeledStable"] = false,
                ["language"] = "go",
                ["shipping"] = "none",
                ["support"] = "blocked",
                ["upgradeWindow"] = "none-blocked"
            },
            ["python"] = new JsonObject
            {
                ["endOfSupport"] = "preview-no-sla",
                ["labeledStable"] = false,
                ["language"] = "python",
                ["shipping"] = "preview",
                ["support"] = "preview",
                ["upgradeWindow"] = "none-preview"
            },
            ["rust"] = new JsonObject
            {
                ["endOfSupport"] = "supported-while-wit-world-current",
                ["labeledStable"] = true,
                ["language"] = "rust",
                ["profile"] = "compat",
                ["shipping"] = "contract-only",
                ["support"] = "stable",
                ["upgradeWindow"] = "one-minor-generated-after-abi-bump"
            }
        };
    }

    /// <summary>
    /// Tiers appear in a fixed order of go, python, rust-compat, each a copy of its language entry
    /// with an added id.
    /// </summary>
    private static JsonArray SupportTiers()
    {
        var languages = LanguagePolicy();
        var tiers = new JsonArray();
        tiers.Add(WithId("go", languages["go"]!.AsObject()));
        tiers.Add(WithId("python", languages["python"]!.AsObject()));
        tiers.Add(WithId("rust-compat", languages["rust"]!.AsObject()));
        return tiers;
    }

    /// <summary>
    /// Deep-copies through serialize and parse, so adding "id" leaves the source untouched and the
    /// copy has no parent when added to the tiers array.
    /// </summary>
    private static JsonObject WithId(string id, JsonObject source)
    {
        var copy = JsonNode.Parse(source.ToJsonString())!.AsObject();
        copy["id"] = id;
        return copy;
    }

    /// <summary>
    /// Reported under "semver" in the policy document; the generated-must-match rule agrees with
    /// the package check in DecideCheck.
    /// </summary>
    private static JsonObject SemverRules()
    {
        return new JsonObject
        {
            ["generatedMustMatchRuntime"] = true,
            ["major"] = "abi-breaking-wit-or-host",
            ["minor"] = "additive-facade-same-wit-world",
            ["patch"] = "generated-bindings-or-docs"
        };
    }

    /// <summary>
    /// A single entry whose since and until values come from PackageVersion and MinimumHost, so
    /// changing those constants changes this entry too.
    /// </summary>
    private static JsonArray Deprecations()
    {
        return new JsonArray
        {
            new JsonObject
            {
                ["replacement"] = "dramenex:llm/provider-compat@2.0.0",
                ["since"] = PackageVersion,
                ["status"] = "expired",
                ["until"] = MinimumHost,
                ["world"] = "dramenex:llm/provider-compat@1.0.0"
            }
        };
    }

    /// <summary>
    /// The same strings appear in LanguagePolicy, and changing one without the other makes the
    /// policy document disagree with itself.
    /// </summary>
    private static JsonObject UpgradeWindows()
    {
        return new JsonObject
        {
            ["go"] = "none-blocked",
            ["python"] = "none-preview",
            ["rust"] = "one-minor-generated-after-abi-bump"
        };
    }

    /// <summary>
    /// Same duplication with LanguagePolicy as UpgradeWindows.
    /// </summary>
    private static JsonObject EndOfSupport()
    {
        return new JsonObject
        {
            ["go"] = "blocked-no-window",
            ["python"] = "preview-no-sla",
            ["rust"] = "supported-while-wit-world-current"
        };
    }

    /// <summary>
    /// The rust entry reports PackageVersion for both sides, matching the defaults RunCheck uses.
    /// </summary>
    private static JsonObject GeneratedRuntimePolicy()
    {
        return new JsonObject
        {
            ["go"] = new JsonObject { ["aligned"] = false, ["reason"] = "blocked" },
            ["python"] = new JsonObject { ["aligned"] = false, ["reason"] = "preview" },
            ["rust"] = new JsonObject { ["aligned"] = true, ["generated"] = PackageVersion, ["runtime"] = PackageVersion }
        };
    }

    /// <summary>
    /// Lists Commands and AllowedFlags in their declared order; telemetry reflects the store's
    /// current opt-in.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtCompatStore store)
    {
        return new JsonObject
        {
            ["command"] = "help",
            ["commands"] = ToArray(Commands),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = HelpKind,
            ["exitCode"] = 0,
            ["flags"] = ToArray(AllowedFlags),
            ["kind"] = Kind,
            ["ok"] = true,
            ["paths"] = new JsonObject { ["compat"] = Prefix },
            ["previewLabeledStable"] = false,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store)
        };
    }

    // ---------------------------------------------------------------- argv

    private readonly record struct Parsed(bool Ok, string? Code, string? Pointer, FlagState FlagState, string? Command, string? Flag);

    /// <summary>
    /// A mutable struct passed by ref to SetFlag; a repeated value flag keeps its last value, and
    /// boolean flags only ever turn on.
    /// </summary>
    private struct FlagState
    {
        public bool Help, Json, Quiet, Verbose, Telemetry, NoTelemetry, Stable;
        public string? ContractVersion, Language, Profile, Host, Generated, Runtime, PackageId;
    }

    /// <summary>
    /// Walks argv left to right and returns on the first problem, keeping the flags seen so far;
    /// positionals are collected, then resolved to one command.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();

        for (var index = 0; index < argv.Length; index += 1)
        {
            var value = argv[index];
            if (value == "--")
            {
                // Entries after "--" become positionals without the flag checks; Execute's
                // ScanValues has already scanned every argv entry.
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (value.StartsWith("--", StringComparison.Ordinal))
            {
                // Splits at the first '=', so "--host=1.2.3" gives the name --host and the value
                // 1.2.3.
                var equalsIndex = value.IndexOf('=');
                var name = equalsIndex == -1 ? value : value[..equalsIndex];
                var explicitValue = equalsIndex == -1 ? null : value[(equalsIndex + 1)..];
                if (!LongFlags.TryGetValue(name, out var spec))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandOf(positionals), SafeFlag.IsMatch(name) ? name : null);
                }

                if (spec.boolean)
                {
                    // Boolean flags take no inline value; "--json=true" is reported as
                    // unknown_flag.
                    if (explicitValue is not null)
                    {
                        return Fail("unknown_flag", "/flags", flags, CommandOf(positionals), SafeFlag.IsMatch(name) ? name : null);
                    }
                    SetFlag(ref flags, spec.key, true, null);
                }
                else
                {
                    // Without an inline value, the next argv entry is consumed as the value and
                    // the loop index skips it.
                    var raw = explicitValue ?? (index + 1 < argv.Length ? argv[++index] : null);
                    // A missing value, or one starting with '-', is invalid usage: "--host -1" and
                    // "--language --json" both fail, while "--host=" passes with an empty value.
                    if (raw is null || raw.StartsWith('-'))
                    {
                        return Fail("invalid_usage", "/flags", flags, CommandOf(positionals), null);
                    }
                    var secret = ScanText(raw);
                    if (secret is not null)
                    {
                        return Fail(secret, "/flags", flags, CommandOf(positionals), null);
                    }
                    SetFlag(ref flags, spec.key, false, raw);
                }
                continue;
            }

            // Two-character dash tokens are looked up as short flags; a lone "-" is not two
            // characters and is rejected below.
            if (value.StartsWith('-') && value.Length == 2)
            {
                if (!ShortFlags.TryGetValue(value, out var key))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandOf(positionals), SafeShort.IsMatch(value) ? value : null);
                }
                SetFlag(ref flags, key, true, null);
                continue;
            }

            // Longer single-dash tokens such as "-hj" are rejected; short flags cannot be bundled.
            if (value.StartsWith('-'))
            {
                return Fail("unknown_flag", "/flags", flags, CommandOf(positionals), null);
            }

            var secretPositional = ScanText(value);
            if (secretPositional is not null)
            {
                return Fail(secretPositional, "/argv", flags, CommandOf(positionals));
            }
            positionals.Add(value);
        }

        string? command;
        // A leading "compat" is an optional namespace: "compat check" equals "check", "compat"
        // alone means help, and more than one positional after it is invalid usage.
        if (positionals.Count > 0 && positionals[0] == "compat")
        {
            if (positionals.Count > 2)
            {
                return Fail("invalid_usage", "/argv", flags, CommandOf(positionals));
            }
            command = positionals.Count > 1 ? positionals[1] : "help";
        }
        else
        {
            // Without the namespace, at most one positional is allowed.
            if (positionals.Count > 1)
            {
                return Fail("invalid_usage", "/argv", flags, CommandOf(positionals));
            }
            // No positional leaves the command null; Execute maps that to help.
            command = positionals.Count > 0 ? positionals[0] : null;
        }

        // "new" is reported as unknown_command with "new" echoed, since it matches SafeCommand.
        if (command is not null && !KnownCommands.Contains(command))
        {
            return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null);
        }

        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Gives a best-effort command name for diagnostics while parsing is incomplete; unlike final
    /// parsing, "compat" alone yields null here, not help.
    /// </summary>
    private static string? CommandOf(List<string> positionals)
    {
        if (positionals.Count > 0 && positionals[0] == "compat")
        {
            return positionals.Count > 1 ? positionals[1] : null;
        }
        return positionals.FirstOrDefault();
    }

    /// <summary>
    /// Keys must match the values in LongFlags and ShortFlags; an unmatched key falls through
    /// without setting anything.
    /// </summary>
    private static void SetFlag(ref FlagState flags, string key, bool boolean, string? value)
    {
        switch (key)
        {
            case "help":
                flags.Help = true;
                break;
            case "json":
                flags.Json = true;
                break;
            case "quiet":
                flags.Quiet = true;
                break;
            case "verbose":
                flags.Verbose = true;
                break;
            case "telemetry":
                flags.Telemetry = true;
                break;
            case "noTelemetry":
                flags.NoTelemetry = true;
                break;
            case "stable":
                flags.Stable = true;
                break;
            case "contractVersion":
                flags.ContractVersion = value;
                break;
            case "language":
                flags.Language = value;
                break;
            case "profile":
                flags.Profile = value;
                break;
            case "host":
                flags.Host = value;
                break;
            case "generated":
                flags.Generated = value;
                break;
            case "runtime":
                flags.Runtime = value;
                break;
            case "packageId":
                flags.PackageId = value;
                break;
        }
    }

    /// <summary>
    /// Packs a failure with the flags seen so far, so Deny can honour an earlier --json.
    /// </summary>
    private static Parsed Fail(string code, string pointer, FlagState flags, string? command, string? flag = null)
    {
        return new Parsed(false, code, pointer, flags, command, flag);
    }

    // ---------------------------------------------------------------- envelopes

    private static DramenexExtCliResult Succeed(DramenexExtCompatStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        // Round-trips the canonical text through JsonDocument and clones the root, so the element
        // outlives the disposed document.
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canonical);
        var json = parsed.RootElement.Clone();
        var jsonMode = flags.Json;
        // JSON mode prints the canonical document even under --quiet; otherwise quiet prints
        // nothing, and human text gets a newline appended if it lacks one.
        var stdout = jsonMode ? canonical + "\n" : (flags.Quiet ? "" : humanStdout);
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
        {
            stdout += "\n";
        }
        // Verbose diagnostics go to stderr only in human mode and when not quiet.
        var stderr = !jsonMode && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
            : "";
        var result = new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, json, jsonMode, null, store.Storage, json);
        return Seal(result, store);
    }

    /// <summary>
    /// Uses the extra document as the envelope when given, as RunCheck does, so its code and
    /// exitCode fields are whatever the caller set; otherwise it builds the standard diagnostic.
    /// </summary>
    private static DramenexExtCliResult Deny(DramenexExtCompatStore store, string code, string pointer, bool jsonMode, string? command = null, string? flag = null, JsonObject? extra = null)
    {
        var exitCode = ExitCodeFor(code);
        // Only the cancelled code gets status "cancelled"; every other denial is "failed".
        var status = code == "cancelled" ? "cancelled" : "failed";
        var document = extra ?? new JsonObject
        {
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = exitCode,
            ["flag"] = JsonString(flag),
            ["negotiated"] = false,
            ["ok"] = false,
            ["pointer"] = pointer,
            ["previewLabeledStable"] = false,
            ["spawn"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store)
        };
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canonical);
        var json = parsed.RootElement.Clone();
        // JSON mode puts the diagnostic on stdout with empty stderr; human mode leaves stdout
        // empty and writes only the code to stderr, with no explanatory message.
        var stdout = jsonMode ? canonical + "\n" : "";
        var stderr = jsonMode ? "" : $"dramenex-ext: {code}\n";
        var result = new DramenexExtCliResult(false, status, code, exitCode, command, stdout, stderr, json, jsonMode, pointer, store.Storage, json);
        return Seal(result, store);
    }

    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtCompatStore store)
    {
        // Joins stdout, stderr and the canonical JSON into one text, so the final scan covers
        // everything the caller would see.
        var guestView = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()))}";
        // Unanchored patterns such as a /Users/ segment or a bearer token can trip this from
        // anywhere in the combined text, including inside the JSON.
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(guestView) || ScanText(guestView) is not null)
        {
            // Any hit replaces the whole result with a secret_in_cli diagnostic, even when the
            // matched rule was a token or path rule; stdout is empty even in JSON mode, and only
            // the original command is kept.
            var diagnostic = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["code"] = "secret_in_cli",
                ["command"] = JsonString(null),
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["documentKind"] = "dramenex-ext-diagnostic",
                ["executedGuest"] = false,
                ["exitCode"] = ExitCodes["secret_in_cli"],
                ["flag"] = JsonString(null),
                ["negotiated"] = false,
                ["ok"] = false,
                ["pointer"] = "/argv",
                ["previewLabeledStable"] = false,
                ["spawn"] = false,
                ["status"] = "failed",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store)
            });
            using var parsed = JsonDocument.Parse(diagnostic);
            var json = parsed.RootElement.Clone();
            return new DramenexExtCliResult(false, "failed", "secret_in_cli", ExitCodes["secret_in_cli"], result.Command,
                "", "dramenex-ext: secret_in_cli\n", json, result.JsonMode, "/argv", store.Storage);
        }
        return result;
    }

    /// <summary>
    /// Both fields mirror the same store flag.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtCompatStore store)
    {
        return new JsonObject { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn };
    }

    /// <summary>
    /// For example, "preview_blocked" resolves to 2 from the local table.
    /// </summary>
    private static int ExitCodeFor(string code)
    {
        // Codes missing from this table fall back to DramenexExtCli.ExitCodes, then to 1.
        return ExitCodes.TryGetValue(code, out var value)
            ? value
            : (DramenexExtCli.ExitCodes.TryGetValue(code, out var inherited) ? inherited : 1);
    }

    // ---------------------------------------------------------------- scanning

    private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Contains("--json") || argv.Contains("-j");

    /// <summary>
    /// Returns the code for the first flagged value in argv order and stops there.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var found = ScanText(value);
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Rules apply in a fixed order: secret material, then private tokens, then host paths, so
    /// "bearer sk_live_x" reports secret_in_cli; null or empty text passes.
    /// </summary>
    private static string? ScanText(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }
        if (value.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(value))
        {
            return "secret_in_cli";
        }
        if (value.Contains(PrivateTokenCanary, StringComparison.Ordinal) || PrivateToken.IsMatch(value))
        {
            return "private_token_forbidden";
        }
        if (value.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(value))
        {
            return "host_path_forbidden";
        }
        return null;
    }

    private static bool LooksLikeHostPath(string value)
    {
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal))
        {
            return false;
        }
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    // ---------------------------------------------------------------- helpers

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        // Copies strings into a new JsonArray in input order.
        var array = new JsonArray();
        foreach (var value in values)
        {
            array.Add(value);
        }
        return array;
    }

    /// <summary>
    /// A null keeps the key in the document with a JSON null value instead of omitting it.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// Compares up to three parts numerically, so "1.10.0" is greater than "1.9.0" (10 - 9 = 1)
    /// where a string comparison would say otherwise; non-numeric parts count as 0.
    /// </summary>
    private static int CompareSemver(string left, string right)
    {
        var left3 = left.Split('.').Select(part => int.TryParse(part, out var value) ? value : 0).ToArray();
        var right3 = right.Split('.').Select(part => int.TryParse(part, out var value) ? value : 0).ToArray();
        for (var index = 0; index < 3; index += 1)
        {
            // Missing parts count as 0, so "1.0" equals "1.0.0"; only the sign of the result is
            // meaningful.
            var l = index < left3.Length ? left3[index] : 0;
            var r = index < right3.Length ? right3[index] : 0;
            if (l != r)
            {
                return l - r;
            }
        }
        return 0;
    }
}
