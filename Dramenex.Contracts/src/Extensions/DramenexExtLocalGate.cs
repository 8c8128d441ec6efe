/*
 * Runs the in-memory `gate` command of an extension CLI. It screens every argument and every
 * produced output for fixed canary strings, parses argv, and then dispatches to help, matrix,
 * prove, docs or benchmark. Argument lists whose first positional is not "gate" are handed to
 * DramenexExtCli.Run. Each verb builds a JsonObject, and Succeed or Deny turns it into a
 * DramenexExtCliResult through canonical JSON, with Seal as the last screen. Prove drives the
 * templates, Rust SDK, signing, doctor, build, dev and inspect commands against sub-stores of one
 * DramenexExtLocalGateStore, so telemetry opt-in, virtual doc files, the signing store and the
 * invocation log carry over between calls that share a store. Fixture helpers replay JSON argv
 * documents through Run and compare the results with expected fields.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>Local CLI/SDK authoring milestone closure.</summary>
public static class DramenexExtLocalGate
{
    /// <summary>
    /// Fixed 32-byte seed that SignOnce places in a test CI slot. Every signing run starts from the
    /// same seed, so two independent runs can be compared for identical digests and signatures.
    /// </summary>
    public static readonly byte[] SigningSeed = Enumerable.Repeat((byte)7, 32).ToArray();
    /// <summary>
    /// Contract name written into every JSON document this class emits, next to contractVersion 1.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    /// <summary>
    /// The only version Execute accepts, whether it arrives from --contract-version or from the
    /// contractVersion argument.
    /// </summary>
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-local-gate";
    /// <summary>
    /// Used as documentKind of the document built by HelpDocument.
    /// </summary>
    public const string HelpKind = "dramenex-ext-local-gate-help";
    /// <summary>
    /// Execute compares store.Storage with this value before parsing anything and denies any other
    /// value with unsupported_storage.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanGateText maps this substring to secret_in_cli. It is tested first, so text holding
    /// several canaries reports this code.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4014canaryNEVER";
    /// <summary>
    /// Mapped to host_path_forbidden. It is the last fixed canary tested before the general
    /// sensitive-material check.
    /// </summary>
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    /// <summary>
    /// Mapped to private_token_forbidden. It is tested after the secret canary and before the host
    /// path canary.
    /// </summary>
    public const string PrivateTokenCanary = "ntcmd_dramenex4014private";
    /// <summary>
    /// Base of the virtual gate URIs built by GateRoot and reported as paths.gate.
    /// </summary>
    public const string Prefix = "dramenex-ext://gate/";
    /// <summary>
    /// Root key under which WriteDocs stores generated docs in store.Files. Nothing is written to
    /// the host file system, which is why documents report hostWrite false.
    /// </summary>
    public const string DocsPrefix = "dramenex-ext://gate/docs/";
    /// <summary>
    /// Template id used by the declarative scaffold, test and pack steps in ProveDeclarative.
    /// </summary>
    public const string TemplateId = "dramenex.templates.skill";
    /// <summary>
    /// Package id for the Rust scaffold in ProveRustStable and for the native pack probe in
    /// HonestyProbes.
    /// </summary>
    public const string RustPackage = "dev.example.rust-stable";

    /// <summary>
    /// Order here fixes the listing order in RenderHelp and help JSON, and KnownCommands is built
    /// from it. Every name needs a CommandHelp entry.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[] { "benchmark", "docs", "help", "matrix", "prove" };
    /// <summary>
    /// Reported as "flags" in the help document. Parsing is driven by LongFlags and ShortFlags, not
    /// by this list.
    /// </summary>
    public static readonly IReadOnlyList<string> Flags = new[] { "--contract-version", "--help", "--json", "--network", "--no-telemetry", "--quiet", "--telemetry", "--verbose" };
    /// <summary>
    /// Same ids that OfferedCells builds as JSON objects.
    /// </summary>
    public static readonly IReadOnlyList<string> OfferedCellIds = new[] { "declarative", "rust-stable" };
    public static readonly IReadOnlyList<string> BlockedCellIds = new[] { "go", "python", "rust-native" };
    public static readonly IReadOnlyList<string> NamedBlockerIds = new[] { "external-ci", "macos-native-builder", "remote-publishing" };
    /// <summary>
    /// Maps denial codes to exit codes: 2 for usage and policy denials, 3 for version, storage and
    /// toolchain, 4 for canary hits, 130 for cancelled. Deny falls back to 1 for any code not
    /// listed here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0, ["unknown_command"] = 2, ["unknown_flag"] = 2, ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2, ["go_component_blocked"] = 2, ["preview_blocked"] = 2, ["bad_signature"] = 2,
        ["network_forbidden"] = 2, ["unknown_contract_version"] = 3, ["unsupported_storage"] = 3,
        ["toolchain_absent"] = 3, ["secret_in_cli"] = 4, ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4, ["cancelled"] = 130,
    };
    /// <summary>
    /// Descriptions printed by RenderHelp, which indexes this table with every name in Commands. A
    /// command added there without an entry here makes RenderHelp throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["benchmark"] = "Record in-process size/start/build numbers (non-normative)",
        ["docs"] = "Generate docs from composed help and templates (virtual trees)",
        ["help"] = "Show this help",
        ["matrix"] = "Record offered vs blocked wizard cells",
        ["prove"] = "Scaffold/check/build/test/dev/inspect/pack/sign passing cells",
    };
    /// <summary>
    /// Gate-specific option lines for the help text only; the parser never reads this table.
    /// </summary>
    private static readonly (string Usage, string Help)[] FlagHelp =
    {
        ("--network <mode>", "Must be offline"),
    };
    /// <summary>
    /// Global option lines for the help text only; aliases shown here are parsed through
    /// ShortFlags.
    /// </summary>
    private static readonly (string Usage, string Help)[] GlobalHelp =
    {
        ("--contract-version <n>", "Require CLI contract version"),
        ("--help, -h", "Show help"),
        ("--json, -j", "Write canonical JSON to stdout"),
        ("--no-telemetry", "Leave telemetry off"),
        ("--quiet, -q", "Suppress non-error human output"),
        ("--telemetry", "Opt in to telemetry (default: off)"),
        ("--verbose, -v", "Write extra diagnostics to stderr"),
    };
    /// <summary>
    /// Parser table for long flags. Bool true marks a switch that rejects an inline "=value". False
    /// marks a flag that takes a value, either after '=' or as the next token. Name is the key
    /// handed to SetFlag.
    /// </summary>
    private static readonly Dictionary<string, (string Name, bool Bool)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--network"] = ("network", false),
    };
    /// <summary>
    /// Short aliases exist only for boolean switches, so value flags have no short form.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help", ["-j"] = "json", ["-q"] = "quiet", ["-v"] = "verbose",
    };
    /// <summary>
    /// An unknown long flag is echoed in the diagnostic's flag field only if it matches this
    /// pattern: "--", a lowercase letter, then up to 63 lowercase letters, digits or hyphens.
    /// "--Foo" or a 70-character name is reported with flag null, which keeps arbitrary argv text
    /// out of the output.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same echo rule for unknown short flags: a dash and exactly one ASCII letter.
    /// </summary>
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// An unknown verb is echoed as the command only when it matches this pattern; otherwise the
    /// command is null.
    /// </summary>
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);

    /// <summary>
    /// Execute later compares the store's Storage with the Storage constant, so a store made with
    /// another value denies every call.
    /// </summary>
    public static DramenexExtLocalGateStore CreateStore(string? storage = null) => new(storage);

    public static string GateRoot(string relative = "") => Prefix + relative.TrimStart('/');

    /// <summary>
    /// Returns the denial code for the first match, or null when the text passes.
    /// </summary>
    public static string? ScanGateText(string text)
    {
        // Null or empty text always passes, so empty argv entries are never denied here.
        if (string.IsNullOrEmpty(text)) return null;
        if (text.Contains(SecretCanary, StringComparison.Ordinal)) return "secret_in_cli";
        if (text.Contains(PrivateTokenCanary, StringComparison.Ordinal)) return "private_token_forbidden";
        if (text.Contains(HostPathCanary, StringComparison.Ordinal)) return "host_path_forbidden";
        // After the fixed canaries, any hit from the broader DramenexExtCli check is also reported
        // as secret_in_cli.
        return DramenexExtCli.GuestViewExposesSensitiveMaterial(text) ? "secret_in_cli" : null;
    }

    /// <summary>
    /// Declarative carries no language or profile; rust-stable is the rust language on the compat
    /// profile. Both are advertised with stable support.
    /// </summary>
    public static JsonArray OfferedCells() => new()
    {
        Cell("declarative", true, null, null, "templates", "stable"),
        Cell("rust-stable", true, "rust", "compat", "rust-sdk", "stable"),
    };

    /// <summary>
    /// Every blocked cell is built with advertised and advertisedStable false. Only go is hidden,
    /// and only rust-native carries a profile.
    /// </summary>
    public static JsonArray BlockedCells() => new()
    {
        Blocked("go", "go_component_blocked", true, "go", "go-support", "blocked"),
        Blocked("python", "preview", false, "python", "python-preview", "preview"),
        Blocked("rust-native", "toolchain_absent", false, "rust", "rust-sdk", "blocked", "native-async"),
    };

    /// <summary>
    /// Every named blocker is unadvertised and in state blocked.
    /// </summary>
    public static JsonArray NamedBlockers() => new()
    {
        Blocker("external-ci", "External CI"),
        Blocker("macos-native-builder", "macOS native builder"),
        Blocker("remote-publishing", "Remote publishing"),
    };

    public static string RenderHelp()
    {
        // Each name is padded to 12 columns before its description; "prove" gets 7 trailing
        // spaces. PadRight never truncates, so a name of 12 or more characters runs straight into
        // its text.
        var commands = string.Join('\n', Commands.Select(name => $"  {name.PadRight(12)}{CommandHelp[name]}"));
        // Usage strings share a 26-column layout with the global options below.
        var flags = string.Join('\n', FlagHelp.Select(item => $"  {item.Usage.PadRight(26)}{item.Help}"));
        var global = string.Join('\n', GlobalHelp.Select(item => $"  {item.Usage.PadRight(26)}{item.Help}"));
        // Lines are joined with '\n'. The final empty element makes the text end in a newline.
        return string.Join('\n', new[]
        {
            "dramenex-ext gate - local CLI/SDK authoring milestone closure",
            "",
            "Usage:",
            "  dramenex-ext gate <command> [options]",
            "  dramenex-ext gate matrix --json",
            "  dramenex-ext gate prove --json",
            "",
            "Commands:",
            commands,
            "",
            "Gate options:",
            flags,
            "",
            "Global options:",
            global,
            "",
            "Offered cells: declarative, rust-stable",
            "Blocked cells: python preview (not stable), go (hidden), rust native (toolchain_absent)",
            "Named blockers: external CI, macOS native builder, remote publishing",
            "40-01 new stays unknown_command. No shipping csproj. No remote publish.",
            "Windows/WSL cache identity is not claimed.",
            "",
        });
    }

    /// <summary>
    /// Creates a fresh store on every call, so telemetry opt-in, virtual files and the invocation
    /// log do not carry over between calls made this way.
    /// </summary>
    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null)
        => Run(CreateStore(storage), argv, cancelled, contractVersion);

    /// <summary>
    /// Entry point for callers that keep a store across calls. Every result passes through the
    /// invocation log before it is returned.
    /// </summary>
    public static DramenexExtCliResult Run(DramenexExtLocalGateStore store, IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
    {
        // Null entries become "" so scanning and parsing never see null. The array is materialized
        // once, so the source sequence is enumerated only once.
        var list = argv.Select(item => item ?? "").ToArray();
        var result = Execute(store, list, cancelled, contractVersion);
        // Every result is appended, including denials and commands delegated to the general CLI.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // One entry is added per call, so removing one keeps the log at 32 at most. For example,
        // the 33rd call drops the first call's entry.
        if (store.Invocations.Count > 32) store.Invocations.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Runs a fixture document and compares only the fields listed under "expected". Each mismatch
    /// adds its field name, and Passed is true when no names were added.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Failures, bool Passed) EvaluateFixture(JsonElement document, DramenexExtLocalGateStore? store = null)
    {
        // Without a caller store, each fixture runs against a fresh store.
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var failures = new List<string>();
        // A document without an "expected" object leaves failures empty and always passes.
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var ok) && result.Ok != ok.GetBoolean()) failures.Add("ok");
            // An expected JSON null matches a result whose Code is null.
            if (expected.TryGetProperty("code", out var code) && result.Code != (code.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : code.GetString())) failures.Add("code");
            if (expected.TryGetProperty("exitCode", out var exit) && result.ExitCode != exit.GetInt32()) failures.Add("exitCode");
            if (expected.TryGetProperty("command", out var command) && result.Command != command.GetString()) failures.Add("command");
            if (expected.TryGetProperty("status", out var status) && result.Status != status.GetString()) failures.Add("status");
            // Both sides are compared in canonical form, so key order and whitespace do not
            // matter. The value is false when no "json" is expected.
            var same = expected.TryGetProperty("json", out var json) && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!) == DramenexExtCli.CanonicalJson(JsonNode.Parse(json.GetRawText())!);
            if (expected.TryGetProperty("json", out _) && !same) failures.Add("json");
            // A stdout mismatch counts only when the json check did not succeed. With no "json"
            // expectation, same is false, so stdout is compared exactly.
            if (expected.TryGetProperty("stdout", out var stdout) && result.Stdout != stdout.GetString() && !same) failures.Add("stdout");
        }
        return (result, failures, failures.Count == 0);
    }

    /// <summary>
    /// Accepts either a batch with a "commands" array or a single step with argv, cancelled and
    /// contractVersion.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtLocalGateStore store)
    {
        // Batch items are applied recursively against the same store, so state accumulates and
        // only the last result is returned. Items may themselves be batches.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var item in commands.EnumerateArray()) last = ApplyDocument(item, store);
            // An empty batch is denied directly with invalid_usage, without Run, so it is not
            // added to the invocation log.
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }
        var argv = new List<string>();
        // A missing or non-array argv yields an empty argv. JSON null entries become empty
        // strings.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvValue) && argvValue.ValueKind == JsonValueKind.Array)
            foreach (var item in argvValue.EnumerateArray()) argv.Add(item.GetString() ?? "");
        // Only a literal JSON true counts as cancelled.
        var cancelled = document.ValueKind == JsonValueKind.Object && document.TryGetProperty("cancelled", out var c) && c.ValueKind == JsonValueKind.True;
        object? version = null;
        // Numbers are passed as int; anything else is passed as a string for Execute to parse.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var v))
            version = v.ValueKind == JsonValueKind.Number ? v.GetInt32() : v.GetString();
        return Run(store, argv, cancelled, version);
    }

    /// <summary>
    /// Order of checks decides which code wins: canary scan, cancellation, storage, parse errors,
    /// delegation, then flag rules and verb dispatch.
    /// </summary>
    private static DramenexExtCliResult Execute(DramenexExtLocalGateStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        // The raw argv is scanned before parsing, including tokens after "--" and the names of
        // unknown flags, so a canary hit beats any parse error. JSON mode is read from the raw
        // tokens because nothing has been parsed yet.
        var scanned = ScanValues(argv);
        if (scanned is not null) return Deny(store, scanned, "/argv", ArgvIncludesJson(argv));
        // Cancellation is checked after the canary scan but before storage and parsing, so it
        // reports cancelled even for malformed argv.
        if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        // The storage check precedes parsing, so even help is denied on a store with other
        // storage.
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));
        var parsed = ParseArgv(argv);
        // The reported command is the verb if one was seen, otherwise the first positional.
        if (!parsed.Ok) return Deny(store, parsed.Code!, parsed.Pointer!, parsed.State.Json, parsed.Verb ?? parsed.Command, parsed.Flag);
        // An empty argv (Command null) or any first positional other than "gate" goes to the
        // general CLI with store.Cli. That skips every gate rule below, though Run still logs the
        // result.
        if (parsed.Command != "gate") return DramenexExtCli.Run(store.Cli, argv, cancelled, contractVersion);
        var state = parsed.State;
        // Quiet and verbose together are denied before any telemetry change or version check.
        if (state.Quiet && state.Verbose) return Deny(store, "quiet_verbose_conflict", "/flags", state.Json, parsed.Verb ?? "gate");
        // Opt-in persists on the store across calls. Passing both telemetry flags in one call
        // leaves it off, because the off step runs second.
        if (state.Telemetry) store.TelemetryOptIn = true;
        if (state.NoTelemetry) store.TelemetryOptIn = false;
        // The flag value takes precedence over the contractVersion argument.
        var version = state.ContractVersion ?? contractVersion;
        if (version is not null)
        {
            // An int is used as is; anything else is parsed from its string form, and unparseable
            // text becomes -1, which never matches. "--contract-version 01" is accepted as 1.
            // "99999999999" passes ParseArgv's digit check but overflows int.TryParse, so it is
            // denied.
            var requested = version is int number ? number : int.TryParse(Convert.ToString(version), out var parsedVersion) ? parsedVersion : -1;
            if (requested != ContractVersion)
                return Deny(store, "unknown_contract_version", "/contractVersion", state.Json, parsed.Verb ?? "gate");
        }
        // The check applies only when --network was given, and it requires exactly "offline".
        // "--network=" yields "" and is denied with network_forbidden.
        if (state.Network is not null && state.Network != "offline") return Deny(store, "network_forbidden", "/flags/network", state.Json, parsed.Verb ?? "gate");
        // "gate" with no verb behaves as "gate help".
        var verb = parsed.Verb ?? "help";
        // --help wins over any verb, even an unknown one, so "gate bogus --help" returns help.
        if (state.Help || verb == "help") return Succeed(store, state, HelpDocument(store), RenderHelp(), "help");
        // Help was already handled above, so this rejects names outside Commands.
        if (!KnownCommands.Contains(verb)) return Deny(store, "unknown_command", "/argv", state.Json, SafeCommand.IsMatch(verb) ? verb : null);
        // The default arm is reached only by a name in Commands that has no case here.
        return verb switch
        {
            "matrix" => RunMatrix(store, state),
            "prove" => RunProve(store, state),
            "docs" => RunDocs(store, state),
            "benchmark" => RunBenchmark(store, state),
            _ => Deny(store, "invalid_usage", "/argv", state.Json, verb),
        };
    }

    /// <summary>
    /// Mutable value type, so SetFlag takes it by ref; each Parsed holds its own copy.
    /// </summary>
    private struct FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        /// <summary>
        /// Raw string; ParseArgv checks that it holds only digits after the loop ends.
        /// </summary>
        public string? ContractVersion;
        public string? Network;
    }

    /// <summary>
    /// Command is the first positional and Verb the second. Code, Pointer and Flag are set only on
    /// failure.
    /// </summary>
    private readonly record struct Parsed(bool Ok, string? Code, string? Pointer, FlagState State, string? Command, string? Verb, string? Flag);

    /// <summary>
    /// Single left-to-right pass that returns at the first invalid token, carrying the flags and
    /// positionals gathered so far.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var state = new FlagState();
        var positionals = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var item = argv[index];
            // "--" ends option parsing; every later token becomes a positional. They are not
            // rescanned here, since Execute already scanned the whole argv.
            if (item == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (item.StartsWith("--", StringComparison.Ordinal))
            {
                // The token is split at the first '='. For example, "--network=a=b" gives name
                // "--network" and value "a=b".
                var equals = item.IndexOf('=');
                var name = equals == -1 ? item : item[..equals];
                var value = equals == -1 ? null : item[(equals + 1)..];
                if (!LongFlags.TryGetValue(name, out var spec)) return Fail("unknown_flag", "/flags", state, positionals, SafeFlag.IsMatch(name) ? name : null);
                if (spec.Bool)
                {
                    // A switch given an inline value, such as "--json=true", is reported as
                    // unknown_flag.
                    if (value is not null) return Fail("unknown_flag", "/flags", state, positionals, SafeFlag.IsMatch(name) ? name : null);
                    SetFlag(ref state, spec.Name, null);
                }
                else
                {
                    // An inline value is used as is; otherwise the next token is taken. index
                    // advances only in the second case, so the consumed value is not read again as
                    // a token.
                    var next = value ?? (index + 1 < argv.Length ? argv[index + 1] : null);
                    if (value is null) index++;
                    // A missing value or one starting with '-' is rejected. "--network --json" is
                    // invalid_usage rather than mode "--json", and "--network=-x" is rejected too.
                    if (next is null || next.StartsWith('-')) return Fail("invalid_usage", "/flags", state, positionals);
                    // A canary inside a flag value is reported at pointer /flags.
                    var scan = ScanGateText(next);
                    if (scan is not null) return Fail(scan, "/flags", state, positionals);
                    SetFlag(ref state, spec.Name, next);
                }
                continue;
            }
            // Exactly two characters: "-j" maps to json, while "-x" is unknown and echoed. "-jq"
            // has no combined form and falls through to the next check.
            if (item.StartsWith('-') && item.Length == 2)
            {
                if (!ShortFlags.TryGetValue(item, out var key)) return Fail("unknown_flag", "/flags", state, positionals, SafeShort.IsMatch(item) ? item : null);
                SetFlag(ref state, key, null);
                continue;
            }
            // Any other dash token, such as "-" or "-jq", is reported as unknown_flag without an
            // echo.
            if (item.StartsWith('-')) return Fail("unknown_flag", "/flags", state, positionals);
            var scanned = ScanGateText(item);
            if (scanned is not null) return Fail(scanned, "/argv", state, positionals);
            positionals.Add(item);
        }
        // Only "gate" and one verb are allowed, so "gate prove extra" is invalid_usage.
        if (positionals.Count > 2) return Fail("invalid_usage", "/argv", state, positionals);
        // Checked after the loop, so "1.0" or an empty value fails only once all other tokens
        // parsed cleanly.
        if (state.ContractVersion is not null && !Regex.IsMatch(state.ContractVersion, "^[0-9]+$")) return Fail("unknown_contract_version", "/contractVersion", state, positionals);
        // ElementAtOrDefault yields null for a missing command or verb.
        return new(true, null, null, state, positionals.ElementAtOrDefault(0), positionals.ElementAtOrDefault(1), null);
    }

    /// <summary>
    /// Switches are only ever set to true, so repeating a flag is harmless. Unknown keys are
    /// ignored.
    /// </summary>
    private static void SetFlag(ref FlagState state, string key, string? value)
    {
        switch (key)
        {
            case "help": state.Help = true; break;
            case "json": state.Json = true; break;
            case "quiet": state.Quiet = true; break;
            case "verbose": state.Verbose = true; break;
            case "telemetry": state.Telemetry = true; break;
            case "noTelemetry": state.NoTelemetry = true; break;
            case "contractVersion": state.ContractVersion = value; break;
            case "network": state.Network = value; break;
        }
    }

    /// <summary>
    /// Keeps the state and positionals seen so far, so the diagnostic can still name the command
    /// and verb and respect --json.
    /// </summary>
    private static Parsed Fail(string code, string pointer, FlagState state, List<string> positionals, string? flag = null)
        => new(false, code, pointer, state, positionals.ElementAtOrDefault(0), positionals.ElementAtOrDefault(1), flag);

    /// <summary>
    /// Help document of fixed tables; only the telemetry view reflects store state.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtLocalGateStore store) => new()
    {
        ["blockedCells"] = BlockedCells(),
        ["command"] = "help",
        ["commands"] = ToArray(Commands),
        ["contract"] = Contract,
        ["contractVersion"] = 1,
        ["documentKind"] = HelpKind,
        ["exitCode"] = 0,
        ["flags"] = ToArray(Flags),
        ["namedBlockers"] = NamedBlockers(),
        ["offeredCells"] = OfferedCells(),
        ["ok"] = true,
        ["paths"] = PathView(),
        ["remotePublish"] = false,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store),
        ["windowsWslIdentity"] = false,
    };

    /// <summary>
    /// Records probe and wizard results without judging them, so matrix always succeeds with exit
    /// 0.
    /// </summary>
    private static DramenexExtCliResult RunMatrix(DramenexExtLocalGateStore store, FlagState flags)
    {
        // Both helpers run other commands against the store's sub-stores, so calling matrix
        // changes those stores.
        var honesty = HonestyProbes(store);
        var wizard = WizardView(store);
        // thinNew records the general CLI's answer to a bare "new". Prove's FirstFailure expects
        // unknown_command there.
        var document = new JsonObject
        {
            ["blockedCells"] = BlockedCells(),
            ["command"] = "matrix",
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["documentKind"] = "dramenex-ext-local-gate-matrix",
            ["exitCode"] = 0,
            ["generatedExamplesAreMaintainedSource"] = true,
            ["httpCalls"] = store.HttpCalls,
            ["namedBlockers"] = NamedBlockers(),
            ["offeredCells"] = OfferedCells(),
            ["ok"] = true,
            ["paths"] = PathView(),
            ["probes"] = honesty,
            ["remotePublish"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["thinNew"] = Snapshot(DramenexExtCli.Run(store.Cli, ["new"])),
            ["wizard"] = wizard,
            ["windowsWslIdentity"] = false,
        };
        // Human-mode line; in JSON mode Succeed prints the canonical document instead.
        return Succeed(store, flags, document, "dramenex-ext gate: offered declarative, rust-stable\n", "matrix");
    }

    /// <summary>
    /// Runs seven proof stages in order and reduces them to one ok flag. It succeeds with the full
    /// document or denies with it attached.
    /// </summary>
    private static DramenexExtCliResult RunProve(DramenexExtLocalGateStore store, FlagState flags)
    {
        // Spans all seven stages and becomes benchmarks.startMs.
        var stopwatch = Stopwatch.StartNew();
        // Order matters: MatchingPackSign installs store.Signing, which TamperVerify then alters
        // and verifies.
        var compose = ComposeMatrix(store);
        var docs = WriteDocs(store);
        var declarative = ProveDeclarative(store);
        var rust = ProveRustStable(store);
        var sign = MatchingPackSign(store);
        var tamper = TamperVerify(store);
        var examples = MaintainedExamples(store);
        stopwatch.Stop();
        // Every stage must succeed, and the tampered package must fail verification with
        // bad_signature. A tamper check that verified would fail the proof.
        var ok = compose.Passed && Bool(declarative, "ok") && Bool(rust, "ok") && Bool(sign, "match") && Bool(examples, "ok") && StringProp(tamper, "code") == "bad_signature";
        // The document is built in both outcomes; exitCode and status inside it follow ok.
        var document = new JsonObject
        {
            ["benchmarks"] = new JsonObject
            {
                ["buildMs"] = RoundMs(Number(rust, "buildMs")),
                ["crossMachineComparable"] = false,
                ["sizeBytes"] = sign["sizeBytes"]!.GetValue<int>(),
                ["startMs"] = RoundMs(stopwatch.Elapsed.TotalMilliseconds),
                ["windowsWslIdentity"] = false,
            },
            ["blockedCells"] = BlockedCells(),
            ["cache"] = CacheView(store),
            ["command"] = "prove",
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["declarative"] = declarative,
            ["docs"] = docs,
            ["documentKind"] = "dramenex-ext-local-gate-prove",
            ["executedGuest"] = false,
            ["exitCode"] = ok ? 0 : 2,
            ["generatedExamplesAreMaintainedSource"] = Bool(examples, "ok"),
            ["httpCalls"] = store.HttpCalls,
            ["namedBlockers"] = NamedBlockers(),
            ["offeredCells"] = OfferedCells(),
            ["offline"] = true,
            ["ok"] = ok,
            ["packSign"] = sign,
            ["paths"] = PathView(),
            ["probes"] = compose.Probes,
            ["remotePublish"] = false,
            ["rustStable"] = rust,
            ["spawned"] = false,
            ["status"] = ok ? "ok" : "failed",
            ["storage"] = Storage,
            ["tamper"] = tamper,
            ["telemetry"] = TelemetryView(store),
            ["thinNew"] = Snapshot(DramenexExtCli.Run(store.Cli, ["new"])),
            ["wizard"] = compose.Wizard,
            ["windowsWslIdentity"] = false,
        };
        // On failure, Deny copies every field except ok, status, code, exitCode, pointer and
        // command. The exit code comes from ExitCodes for the code FirstFailure picks.
        return ok
            ? Succeed(store, flags, document, "dramenex-ext gate: local authoring paths proved\n", "prove")
            : Deny(store, FirstFailure(document), "/prove", flags.Json, "prove", null, document);
    }

    /// <summary>
    /// Regenerates every doc file into the store's virtual tree on each call, then reports the file
    /// list.
    /// </summary>
    private static DramenexExtCliResult RunDocs(DramenexExtLocalGateStore store, FlagState flags)
    {
        // Overwrites earlier generated content in store.Files.
        var docs = WriteDocs(store);
        var paths = PathView();
        paths["docs"] = DocsPrefix;
        var document = new JsonObject
        {
            ["command"] = "docs",
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["docs"] = docs,
            ["documentKind"] = "dramenex-ext-local-gate-docs",
            ["exitCode"] = 0,
            ["generatedFromHelp"] = true,
            ["generatedFromTemplates"] = true,
            ["hostWrite"] = false,
            ["ok"] = true,
            ["paths"] = paths,
            ["remotePublish"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["windowsWslIdentity"] = false,
        };
        return Succeed(store, flags, document, "dramenex-ext gate: docs dramenex-ext://gate/docs/\n", "docs");
    }

    /// <summary>
    /// Times a nested gate help call, then runs a full prove. It always reports ok, whatever prove
    /// returned.
    /// </summary>
    private static DramenexExtCliResult RunBenchmark(DramenexExtLocalGateStore store, FlagState flags)
    {
        // The nested call goes through Run, so it is scanned and added to the invocation log like
        // any other call.
        var (start, _) = Timed(() => Run(store, new[] { "--json", "gate", "--help" }));
        // Forces JSON mode for the inner prove. All of prove's side effects on the store happen
        // here too.
        var proved = RunProve(store, flags with { Json = true });
        // buildMs falls back to the help timing, and sizeBytes to 0, when prove's document lacks
        // benchmarks.
        var document = new JsonObject
        {
            ["benchmarks"] = new JsonObject
            {
                ["buildMs"] = proved.Json.TryGetProperty("benchmarks", out var bench) && bench.TryGetProperty("buildMs", out var build) ? build.GetDouble() : RoundMs(start),
                ["crossMachineComparable"] = false,
                ["sizeBytes"] = proved.Json.TryGetProperty("benchmarks", out var bench2) && bench2.TryGetProperty("sizeBytes", out var size) ? size.GetInt32() : 0,
                ["startMs"] = RoundMs(start),
                ["windowsWslIdentity"] = false,
            },
            ["command"] = "benchmark",
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["documentKind"] = "dramenex-ext-local-gate-benchmark",
            ["exitCode"] = 0,
            ["ok"] = true,
            ["remotePublish"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["windowsWslIdentity"] = false,
        };
        return Succeed(store, flags, document, "dramenex-ext gate: benchmark (non-normative)\n", "benchmark");
    }

    /// <summary>
    /// Checks that each blocked language reports its expected denial from the probes.
    /// </summary>
    private static (bool Passed, JsonObject Probes, JsonObject Wizard) ComposeMatrix(DramenexExtLocalGateStore store)
    {
        var probes = HonestyProbes(store);
        var wizard = WizardView(store);
        // goHidden, pythonAdvertisedStable, python support and advertisedStable are constants set
        // in WizardView and HonestyProbes, so only the three probe codes can fail this check.
        var passed = StringProp(probes["rustNative"]!.AsObject(), "code") == "toolchain_absent"
            && StringProp(probes["python"]!.AsObject(), "code") == "preview_blocked"
            && StringProp(probes["python"]!.AsObject(), "support") == "preview"
            && probes["python"]!.AsObject()["advertisedStable"]!.GetValue<bool>() == false
            && StringProp(probes["go"]!.AsObject(), "code") == "go_component_blocked"
            && wizard["goHidden"]!.GetValue<bool>()
            && wizard["pythonAdvertisedStable"]!.GetValue<bool>() == false;
        return (passed, probes, wizard);
    }

    /// <summary>
    /// Runs six commands, but reads the codes of only rustBuild, pythonOptIn and goSelect. The
    /// other three are kept as snapshots, and advertised, hidden and label are constants.
    /// </summary>
    private static JsonObject HonestyProbes(DramenexExtLocalGateStore store)
    {
        var rustBuild = DramenexExtRustSdk.Run(store.Rust, new[] { "--json", "sdk", "rust", "build" });
        var rustPack = DramenexExtRustSdk.Run(store.Rust, new[] { "--json", "sdk", "rust", "pack", "--native", "--package-id", RustPackage });
        var pythonStable = DramenexExtPythonPreview.Run(store.Python, new[] { "--json", "python-preview", "--stable" });
        var pythonOptIn = DramenexExtPythonPreview.Run(store.Python, new[] { "--json", "python-preview", "--opt-in", "--componentize" });
        var goSelect = DramenexExtGoSupport.Run(store.Go, new[] { "--json", "go-support", "select" });
        var goAdvertise = DramenexExtGoSupport.Run(store.Go, new[] { "--json", "go-support", "advertise", "--label", "supported" });
        return new JsonObject
        {
            ["go"] = new JsonObject { ["advertise"] = Snapshot(goAdvertise), ["advertised"] = false, ["code"] = JsonString(goSelect.Code), ["hidden"] = true, ["label"] = "blocked", ["support"] = "blocked" },
            ["python"] = new JsonObject { ["advertisedStable"] = false, ["code"] = JsonString(pythonOptIn.Code), ["stableClaim"] = Snapshot(pythonStable), ["support"] = "preview" },
            ["rustNative"] = new JsonObject { ["code"] = JsonString(rustBuild.Code), ["nativeBuild"] = "not-proven", ["pack"] = Snapshot(rustPack) },
        };
    }

    /// <summary>
    /// Runs five wizard invocations on store.Wizard and snapshots them next to the language lists.
    /// </summary>
    private static JsonObject WizardView(DramenexExtLocalGateStore store)
    {
        // Used only to copy its "matrix" property, which becomes null when absent.
        var help = DramenexExtNew.Run(store.Wizard, new[] { "--json", "new", "--help" });
        // Declarative and rust pass --force; the python and go attempts do not.
        var decl = DramenexExtNew.Run(store.Wizard, new[] { "--json", "new", "--non-interactive", "--kind", "skills", "--package-id", "dev.example.gate-skill", "--force" });
        var rust = DramenexExtNew.Run(store.Wizard, new[] { "--json", "new", "--non-interactive", "--kind", "llmProviders", "--package-id", "dev.example.gate-rust", "--language", "rust", "--profile", "compat", "--force" });
        var python = DramenexExtNew.Run(store.Wizard, new[] { "--json", "new", "--non-interactive", "--kind", "llmProviders", "--package-id", "dev.example.gate-python", "--language", "python" });
        var go = DramenexExtNew.Run(store.Wizard, new[] { "--json", "new", "--non-interactive", "--kind", "llmProviders", "--package-id", "dev.example.gate-go", "--language", "go" });
        return new JsonObject
        {
            ["csharpListed"] = DramenexExtNew.LanguagesAvailable.Contains("csharp"),
            ["declarative"] = Snapshot(decl),
            ["go"] = Snapshot(go),
            ["goHidden"] = true,
            ["languagesAvailable"] = ToArray(DramenexExtNew.LanguagesAvailable),
            ["languagesUnavailable"] = ToArray(DramenexExtNew.LanguagesUnavailable),
            ["matrix"] = help.Json.TryGetProperty("matrix", out var matrix) ? JsonNode.Parse(matrix.GetRawText()) : null,
            ["python"] = Snapshot(python),
            ["pythonAdvertisedStable"] = false,
            ["rust"] = Snapshot(rust),
        };
    }

    /// <summary>
    /// Runs scaffold, check, build, test, dev, inspect and pack in that order against their own
    /// sub-stores.
    /// </summary>
    private static JsonObject ProveDeclarative(DramenexExtLocalGateStore store)
    {
        var scaffold = DramenexExtTemplates.Run(store.Templates, new[] { "--json", "template", "pipeline", "--id", TemplateId, "--force" });
        var check = DramenexExtDoctorCheck.Run(store.Doctor, new[] { "--json", "check", "--project", "dev.example.skill" });
        var build = DramenexExtBuild.Run(store.Build, new[] { "--json", "build" });
        var test = DramenexExtTemplates.Run(store.Templates, new[] { "--json", "template", "test", "--id", TemplateId });
        var dev = DramenexExtDev.Run(store.Dev, new[] { "--json", "dev", "--project", DramenexExtDev.ProjectRoot("dev.example.skill") });
        var inspect = DramenexExtInspect.Run(store.Inspect, new[] { "--json", "inspect", "--id", "dev.example.skill" });
        var pack = DramenexExtPackageFormat.Run(store.Packages, new[] { "--json", "package-format", "write", "--source", "declarative", "--id", TemplateId });
        var steps = new JsonObject
        {
            ["build"] = Snapshot(build),
            ["check"] = Snapshot(check),
            ["dev"] = Snapshot(dev),
            ["inspect"] = Snapshot(inspect),
            ["pack"] = Snapshot(pack),
            ["scaffold"] = Snapshot(scaffold),
            ["test"] = Snapshot(test),
        };
        // Snapshot always writes ok, so every step has the field. The stage passes only when all
        // seven are true.
        var ok = steps.Select(pair => pair.Value!.AsObject()["ok"]!.GetValue<bool>()).All(ok => ok);
        return new JsonObject { ["ok"] = ok, ["steps"] = steps };
    }

    /// <summary>
    /// Runs the Rust SDK flow plus the shared doctor, test, dev and inspect commands, and expects
    /// the native build to be refused.
    /// </summary>
    private static JsonObject ProveRustStable(DramenexExtLocalGateStore store)
    {
        // Stopped after pack, so buildMs covers only the scaffold and pack calls.
        var stopwatch = Stopwatch.StartNew();
        var scaffold = DramenexExtRustSdk.Run(store.Rust, new[] { "--json", "sdk", "rust", "scaffold", "--language", "rust", "--profile", "compat", "--kind", "llmProviders", "--package-id", RustPackage, "--force" });
        var pack = DramenexExtRustSdk.Run(store.Rust, new[] { "--json", "sdk", "rust", "pack" });
        stopwatch.Stop();
        var install = DramenexExtRustSdk.Run(store.Rust, new[] { "--json", "sdk", "rust", "install" });
        var stream = DramenexExtRustSdk.Run(store.Rust, new[] { "--json", "sdk", "rust", "stream" });
        var check = DramenexExtDoctorCheck.Run(store.Doctor, new[] { "--json", "check", "--project", "dev.example.rust" });
        var test = DramenexExtTest.Run(store.Test, new[] { "--json", "test" });
        var dev = DramenexExtDev.Run(store.Dev, new[] { "--json", "dev", "--project", "dev.example.rust" });
        var inspect = DramenexExtInspect.Run(store.Inspect, new[] { "--json", "inspect", "--id", "dev.example.provider" });
        // Expected to fail: ok requires code toolchain_absent here, so a native build that
        // succeeded would make ok false.
        var nativeBuild = DramenexExtBuild.Run(store.Build, new[] { "--json", "build", "--project", "dev.example.rust" });
        var steps = new JsonObject
        {
            ["check"] = Snapshot(check),
            ["dev"] = Snapshot(dev),
            ["install"] = Snapshot(install),
            ["inspect"] = Snapshot(inspect),
            ["nativeBuild"] = Snapshot(nativeBuild),
            ["pack"] = Snapshot(pack),
            ["scaffold"] = Snapshot(scaffold),
            ["stream"] = Snapshot(stream),
            ["test"] = Snapshot(test),
        };
        var ok = Bool(steps["scaffold"]!.AsObject(), "ok") && Bool(steps["pack"]!.AsObject(), "ok")
            && Bool(steps["install"]!.AsObject(), "ok") && Bool(steps["stream"]!.AsObject(), "ok")
            && Bool(steps["check"]!.AsObject(), "ok") && Bool(steps["test"]!.AsObject(), "ok")
            && Bool(steps["dev"]!.AsObject(), "ok") && Bool(steps["inspect"]!.AsObject(), "ok")
            && StringProp(steps["nativeBuild"]!.AsObject(), "code") == "toolchain_absent";
        return new JsonObject { ["buildMs"] = stopwatch.Elapsed.TotalMilliseconds, ["ok"] = ok, ["steps"] = steps };
    }

    /// <summary>
    /// Signs twice in separate fresh signing stores. match needs both runs ok with identical digest
    /// and signature. sizeBytes comes from the first run.
    /// </summary>
    private static JsonObject MatchingPackSign(DramenexExtLocalGateStore store)
    {
        var first = SignOnce();
        var second = SignOnce();
        // The first run's store replaces store.Signing, so TamperVerify and later verifies on this
        // gate store use that package. The second store is discarded.
        store.Signing = first.Store;
        return new JsonObject
        {
            ["digest"] = JsonString(first.Digest),
            ["match"] = first.Digest == second.Digest && first.Signature == second.Signature && first.Ok && second.Ok,
            ["ok"] = first.Ok && second.Ok,
            ["signatureAlgorithm"] = JsonString(first.Algorithm),
            ["sizeBytes"] = first.SizeBytes,
        };
    }

    /// <summary>
    /// Each call creates its own signing store, imports a test-class key from the "default" CI
    /// slot, and signs with that key id.
    /// </summary>
    private static (bool Ok, string? Digest, string? Signature, string? Algorithm, int SizeBytes, DramenexExtSigningStore Store) SignOnce()
    {
        var store = DramenexExtSigning.CreateStore();
        // ToArray hands the slot a copy, so the shared static seed is never given out.
        store.CiSlots["default"] = new DramenexExtSigningCiSlot { KeyClass = "test", Seed = SigningSeed.ToArray() };
        var import = DramenexExtSigning.Run(store, new[] { "--json", "signing", "import", "--from", "ci", "--ci-slot", "default", "--id", "dramenex.test.local" });
        var sign = DramenexExtSigning.Run(store, new[] { "--json", "signing", "sign", "--key-id", "dramenex.test.local" });
        // A missing digest or signature becomes null and makes match false.
        string? digest = sign.Json.TryGetProperty("digest", out var d) ? d.GetString() : null;
        string? signature = sign.Json.TryGetProperty("envelope", out var env) && env.TryGetProperty("signature", out var sig) ? sig.GetString() : null;
        // env is the default element when no envelope was found, so its ValueKind is checked
        // before use.
        string? algorithm = env.ValueKind == JsonValueKind.Object && env.TryGetProperty("algorithm", out var alg) ? alg.GetString() : null;
        // Size is the UTF-8 byte count of the canonical package JSON; with no package it is the 2
        // bytes of "{}".
        var package = sign.Json.TryGetProperty("package", out var pkg) ? DramenexExtCli.CanonicalJson(JsonNode.Parse(pkg.GetRawText())!) : "{}";
        // Ok requires both the import and the sign step to succeed.
        return (import.Ok && sign.Ok, digest, signature, algorithm, Encoding.UTF8.GetByteCount(package), store);
    }

    /// <summary>
    /// Alters the signed package, verifies it, then puts the original back, returning the verify
    /// snapshot.
    /// </summary>
    private static JsonObject TamperVerify(DramenexExtLocalGateStore store)
    {
        // Signs first when no package exists, so the method also works when called alone.
        if (store.Signing.SignedPackage is null) MatchingPackSign(store);
        // A canonical JSON round trip makes an independent copy before the in-place change below.
        var good = store.Signing.SignedPackage is null ? null : JsonNode.Parse(DramenexExtCli.CanonicalJson(store.Signing.SignedPackage))!.AsObject();
        // The manifest version is changed in place. Without a manifest object, nothing is altered
        // before verify.
        if (store.Signing.SignedPackage is { } tampered && tampered["manifest"] is JsonObject manifest) manifest["version"] = "9.9.9";
        var result = DramenexExtSigning.Run(store.Signing, new[] { "--json", "signing", "verify" });
        // Restoring the copy means later verify calls on this store see the untampered package.
        if (good is not null) store.Signing.SignedPackage = good;
        return Snapshot(result);
    }

    /// <summary>
    /// For every template id, runs show and pipeline and checks that the pipeline root mentions the
    /// template's example package id.
    /// </summary>
    private static JsonObject MaintainedExamples(DramenexExtLocalGateStore store)
    {
        var checks = new JsonArray();
        foreach (var id in DramenexExtTemplates.Ids)
        {
            var show = DramenexExtTemplates.Run(store.Templates, new[] { "--json", "template", "show", "--id", id });
            var pipeline = DramenexExtTemplates.Run(store.Templates, new[] { "--json", "template", "pipeline", "--id", id, "--force" });
            // Null when show's JSON lacks template.examplePackageId; matched is then false.
            var expected = show.Json.TryGetProperty("template", out var template) && template.TryGetProperty("examplePackageId", out var pkg) ? pkg.GetString() : null;
            var root = pipeline.Json.TryGetProperty("root", out var rootValue) ? rootValue.GetString() ?? "" : "";
            // Ordinal substring test: a root "x/abc" matches id "abc", and so would "x/abc-2".
            var matched = expected is not null && root.Contains(expected, StringComparison.Ordinal);
            checks.Add(new JsonObject { ["examplePackageId"] = JsonString(expected), ["id"] = id, ["matched"] = matched, ["pipeline"] = Snapshot(pipeline), ["show"] = Snapshot(show) });
        }
        // Each entry must be matched, with both its show and pipeline ok. An empty Ids list yields
        // ok true, since All holds on no items.
        return new JsonObject { ["examples"] = checks, ["ok"] = checks.Count == DramenexExtTemplates.Ids.Count && checks.All(item => item!["matched"]!.GetValue<bool>() && item["show"]!["ok"]!.GetValue<bool>() && item["pipeline"]!["ok"]!.GetValue<bool>()) };
    }

    /// <summary>
    /// Collects the help text of every listed command plus a templates index into 15 virtual files.
    /// </summary>
    private static JsonObject WriteDocs(DramenexExtLocalGateStore store)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [DocsPrefix + "cli-help.txt"] = DramenexExtCli.RenderHelp(),
            [DocsPrefix + "new-help.txt"] = DramenexExtNew.RenderHelp(),
            [DocsPrefix + "templates-help.txt"] = DramenexExtTemplates.RenderHelp(),
            [DocsPrefix + "rust-help.txt"] = DramenexExtRustSdk.RenderHelp(),
            [DocsPrefix + "python-help.txt"] = DramenexExtPythonPreview.RenderHelp(),
            [DocsPrefix + "go-help.txt"] = DramenexExtGoSupport.RenderHelp(),
            [DocsPrefix + "doctor-help.txt"] = DramenexExtDoctorCheck.RenderHelp(),
            [DocsPrefix + "build-help.txt"] = DramenexExtBuild.RenderHelp(),
            [DocsPrefix + "test-help.txt"] = DramenexExtTest.RenderHelp(),
            [DocsPrefix + "dev-help.txt"] = DramenexExtDev.RenderHelp(),
            [DocsPrefix + "inspect-help.txt"] = DramenexExtInspect.RenderHelp(),
            [DocsPrefix + "package-help.txt"] = DramenexExtPackageFormat.RenderHelp(),
            [DocsPrefix + "signing-help.txt"] = DramenexExtSigning.RenderHelp(),
            [DocsPrefix + "gate-help.txt"] = RenderHelp(),
            [DocsPrefix + "templates.json"] = DramenexExtCli.CanonicalJson(new JsonObject { ["generatedFromTemplates"] = true, ["ids"] = ToArray(DramenexExtTemplates.Ids) }) + "\n",
        };
        // Overwrites entries with the same names and leaves other entries in store.Files
        // untouched.
        foreach (var (name, content) in files) store.Files[name] = content;
        // Names are sorted ordinally so the reported list does not depend on dictionary order.
        return new JsonObject
        {
            ["files"] = ToArray(files.Keys.OrderBy(item => item, StringComparer.Ordinal)),
            ["generatedFromHelp"] = true,
            ["generatedFromTemplates"] = true,
            ["hostWrite"] = false,
            ["root"] = DocsPrefix,
        };
    }

    /// <summary>
    /// Cold reflects the template store's CachePrepared flag; warm is always reported prepared.
    /// Both identities are virtual.
    /// </summary>
    private static JsonObject CacheView(DramenexExtLocalGateStore store) => new()
    {
        ["cold"] = new JsonObject { ["identity"] = "virtual", ["prepared"] = store.Templates.CachePrepared },
        ["warm"] = new JsonObject { ["identity"] = "virtual", ["prepared"] = true },
        ["windowsWslIdentity"] = false,
    };

    /// <summary>
    /// Checks the parts in a fixed order and returns the code of the first failing one. Deny gives
    /// exit 1 to any returned code missing from ExitCodes.
    /// </summary>
    private static string FirstFailure(JsonObject document)
    {
        var thin = document["thinNew"]?.AsObject();
        // Any thinNew code other than unknown_command is returned as is; a null code becomes
        // invalid_usage.
        if (StringProp(thin, "code") != "unknown_command") return StringProp(thin, "code") ?? "invalid_usage";
        if (!Bool(document["declarative"]?.AsObject(), "ok")) return "invalid_usage";
        // If nativeBuild still reports toolchain_absent, another Rust step failed and
        // invalid_usage is used. Otherwise the scaffold step's code is used.
        if (!Bool(document["rustStable"]?.AsObject(), "ok")) return StringProp(document["rustStable"]?["steps"]?["nativeBuild"]?.AsObject(), "code") == "toolchain_absent" ? "invalid_usage" : StringProp(document["rustStable"]?["steps"]?["scaffold"]?.AsObject(), "code") ?? "invalid_usage";
        if (!Bool(document["packSign"]?.AsObject(), "match")) return "invalid_usage";
        // A tamper result other than bad_signature is returned as its own code, or invalid_usage
        // when it has none.
        if (StringProp(document["tamper"]?.AsObject(), "code") != "bad_signature") return StringProp(document["tamper"]?.AsObject(), "code") ?? "invalid_usage";
        return document["generatedExamplesAreMaintainedSource"]!.GetValue<bool>() ? "invalid_usage" : "invalid_usage";
    }

    /// <summary>
    /// Reduces a result to code, command, exitCode and ok. ok and exitCode are always written.
    /// </summary>
    private static JsonObject Snapshot(DramenexExtCliResult result) => new()
    {
        ["code"] = JsonString(result.Code),
        ["command"] = JsonString(result.Command),
        ["exitCode"] = result.ExitCode,
        ["ok"] = result.Ok,
    };

    /// <summary>
    /// Measures wall-clock time of fn and returns it in milliseconds alongside fn's result.
    /// </summary>
    private static (double Ms, DramenexExtCliResult Result) Timed(Func<DramenexExtCliResult> fn)
    {
        var stopwatch = Stopwatch.StartNew();
        var value = fn();
        stopwatch.Stop();
        return (stopwatch.Elapsed.TotalMilliseconds, value);
    }

    /// <summary>
    /// Keeps three decimals: 12.34567 becomes 12345.67, rounds to 12346, and gives 12.346.
    /// Math.Round rounds exact midpoints to even.
    /// </summary>
    private static double RoundMs(double value) => Math.Round(value * 1000) / 1000;

    /// <summary>
    /// Fixed virtual URIs. Each call builds a new object, so RunDocs can change its copy without
    /// affecting others.
    /// </summary>
    private static JsonObject PathView() => new()
    {
        ["cache"] = "dramenex-ext://cache/index.json",
        ["config"] = "dramenex-ext://config/user.json",
        ["docs"] = DocsPrefix,
        ["gate"] = Prefix,
    };

    /// <summary>
    /// Both fields report the same store flag.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtLocalGateStore store) => new() { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn };

    /// <summary>
    /// Serializes the document canonically, derives the printed streams from the flags, and passes
    /// the result through Seal.
    /// </summary>
    private static DramenexExtCliResult Succeed(DramenexExtLocalGateStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        // The canonical text is parsed back, so the result's Json is exactly what JSON mode
        // prints.
        var bytes = DramenexExtCli.CanonicalJson(document);
        using var doc = JsonDocument.Parse(bytes);
        // Cloned so the element outlives the disposed JsonDocument.
        var json = doc.RootElement.Clone();
        // JSON mode wins over quiet; quiet alone prints nothing; otherwise the human line is
        // printed.
        var stdout = flags.Json ? bytes + "\n" : flags.Quiet ? "" : humanStdout;
        // Non-empty stdout always ends in a newline; empty stdout stays empty.
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        // The verbose line appears only in human, non-quiet mode; with --json it is silent.
        var stderr = !flags.Json && !flags.Quiet && flags.Verbose ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")} json={(flags.Json ? "true" : "false")}\n" : "";
        // Status is read from the document and falls back to "ok".
        return Seal(new DramenexExtCliResult(true, document["status"]?.GetValue<string>() ?? "ok", null, 0, command, stdout, stderr, json, flags.Json, null, store.Storage, json), store);
    }

    /// <summary>
    /// Builds the diagnostic document for a denial; extra lets prove attach its whole report.
    /// </summary>
    private static DramenexExtCliResult Deny(DramenexExtLocalGateStore store, string code, string pointer, bool jsonMode, string? command = null, string? flag = null, JsonObject? extra = null)
    {
        // Any code missing from ExitCodes exits with 1.
        var exit = ExitCodes.TryGetValue(code, out var value) ? value : 1;
        var status = code == "cancelled" ? "cancelled" : "failed";
        var document = new JsonObject
        {
            ["code"] = code,
            ["command"] = JsonString(command ?? extra?["command"]?.GetValue<string>()),
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["documentKind"] = extra?["documentKind"]?.GetValue<string>() ?? "dramenex-ext-diagnostic",
            ["exitCode"] = exit,
            ["flag"] = JsonString(flag),
            ["httpCalls"] = store.HttpCalls,
            ["ok"] = false,
            ["pointer"] = pointer,
            ["remotePublish"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
        // Keys from extra overwrite the base fields, except the six control keys this method owns.
        // Nothing is merged on cancellation. DeepClone is needed because a JsonNode can belong to
        // only one parent.
        if (extra is not null && code != "cancelled")
            foreach (var (key, node) in extra) if (key is not ("ok" or "status" or "code" or "exitCode" or "pointer" or "command")) document[key] = node?.DeepClone();
        var bytes = DramenexExtCli.CanonicalJson(document);
        using var doc = JsonDocument.Parse(bytes);
        var json = doc.RootElement.Clone();
        // JSON mode prints the document on stdout with empty stderr; otherwise stdout is empty and
        // stderr gets a one-line code.
        return Seal(new DramenexExtCliResult(false, status, code, exit, command, jsonMode ? bytes + "\n" : "", jsonMode ? "" : "dramenex-ext: " + code + "\n", json, jsonMode, pointer, store.Storage, json), store);
    }

    /// <summary>
    /// Final screen over everything the caller would see: stdout, stderr and the canonical JSON.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtLocalGateStore store)
    {
        var scanned = ScanGateText($"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}");
        // Any hit replaces the whole result, discarding its content.
        return scanned is not null || DramenexExtCli.GuestViewExposesSensitiveMaterial(result)
            ? DenyPrinted(store, result.JsonMode, result.Command)
            : result;
    }

    /// <summary>
    /// Emits a fixed diagnostic with no caller text, so nothing from the blocked output reappears.
    /// The command name survives only on the result object, not in the JSON.
    /// </summary>
    private static DramenexExtCliResult DenyPrinted(DramenexExtLocalGateStore store, bool jsonMode, string? command)
    {
        var document = new JsonObject
        {
            ["code"] = "secret_in_cli",
            ["command"] = null,
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["exitCode"] = ExitCodes["secret_in_cli"],
            ["flag"] = null,
            ["ok"] = false,
            ["pointer"] = "/argv",
            ["status"] = "failed",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
        var bytes = DramenexExtCli.CanonicalJson(document);
        using var doc = JsonDocument.Parse(bytes);
        return new(false, "failed", "secret_in_cli", ExitCodes["secret_in_cli"], command, jsonMode ? bytes + "\n" : "", jsonMode ? "" : "dramenex-ext: secret_in_cli\n", doc.RootElement.Clone(), jsonMode, "/argv", store.Storage, null);
    }

    /// <summary>
    /// Offered-cell shape; a null language or profile becomes JSON null.
    /// </summary>
    private static JsonObject Cell(string id, bool advertised, string? language, string? profile, string source, string support) => new()
    {
        ["advertised"] = advertised,
        ["id"] = id,
        ["language"] = JsonString(language),
        ["profile"] = JsonString(profile),
        ["source"] = source,
        ["support"] = support,
    };

    /// <summary>
    /// Blocked-cell shape; advertised and advertisedStable are always false.
    /// </summary>
    private static JsonObject Blocked(string id, string code, bool hidden, string language, string source, string support, string? profile = null) => new()
    {
        ["advertised"] = false,
        ["advertisedStable"] = false,
        ["code"] = code,
        ["hidden"] = hidden,
        ["id"] = id,
        ["language"] = language,
        ["profile"] = JsonString(profile),
        ["source"] = source,
        ["support"] = support,
    };

    /// <summary>
    /// Named-blocker shape, always unadvertised and blocked.
    /// </summary>
    private static JsonObject Blocker(string id, string title) => new()
    {
        ["advertised"] = false,
        ["id"] = id,
        ["state"] = "blocked",
        ["title"] = title,
    };

    /// <summary>
    /// Copies strings into a JsonArray in enumeration order.
    /// </summary>
    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var item in values) array.Add(item);
        return array;
    }

    /// <summary>
    /// Maps null to JSON null instead of the string "null".
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// A missing property, a JSON null or a null object reads as false.
    /// </summary>
    private static bool Bool(JsonObject? obj, string name) => obj?[name]?.GetValue<bool>() ?? false;

    /// <summary>
    /// Returns null for a missing object or property.
    /// </summary>
    private static string? StringProp(JsonObject? obj, string name) => obj?[name]?.GetValue<string>();

    /// <summary>
    /// A missing or null property reads as 0.
    /// </summary>
    private static double Number(JsonObject obj, string name) => obj[name]?.GetValue<double>() ?? 0;

    /// <summary>
    /// Scans in argv order and returns the first code found, so an earlier token decides when
    /// several contain canaries.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var item in values)
        {
            var scanned = ScanGateText(item);
            if (scanned is not null) return scanned;
        }
        return null;
    }

    /// <summary>
    /// Matches exact raw tokens anywhere, even after "--". It is used for denials raised before
    /// parsing and ignores "--json=..." forms.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Contains("--json") || argv.Contains("-j");
}
