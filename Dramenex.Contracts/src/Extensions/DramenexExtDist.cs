/*
 * Simulates a command-line distributor for dramenex-ext that installs, updates, rolls back,
 * uninstalls and prints shell completions entirely inside an in-memory store, answering each call
 * with canonical JSON or human text. Run normalizes argv, hands it to Execute, and records a
 * bounded invocation history. Execute screens the raw arguments, parses them with ParseArgv into a
 * FlagState, applies policy checks, and dispatches to one Run* handler per verb. Handlers change
 * the shared DramenexExtDistStore (installed and previous version, PATH entries, virtual files,
 * telemetry, proxy), and dist results leave through Succeed or Deny, both of which pass through
 * Seal. EvaluateFixture and ApplyDocument replay JSON fixture documents against a store and diff
 * the outcome with expected fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>Contract-only dramenex-ext dist/update parity. Not shipping.</summary>
public static class DramenexExtDist
{
    /// <summary>
    /// Identifiers written into the result documents; ContractVersion is the only value that
    /// --contract-version or a caller-supplied version may request.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-dist";
    public const string HelpKind = "dramenex-ext-dist-help";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// Canary strings that ScanDistText looks for in argv, flag values and printed output; finding
    /// one turns the call into a denial with exit code 4.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4501canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex4501private";
    /// <summary>
    /// Prefix is the root of the virtual dist namespace that DistRoot appends relative paths to,
    /// and Bin is the only entry ApplyInstall places on the virtual PATH.
    /// </summary>
    public const string Prefix = "dramenex-ext://dist/";
    public const string Bin = "dramenex-ext://dist/bin";
    public const string Executable = "dramenex-ext";
    public const string KeyId = "dramenex.ext.dist.test";
    /// <summary>
    /// InstallVersion is what install always installs and what version reports when nothing is
    /// installed; UpdateVersion is the only target a plain update moves to.
    /// </summary>
    public const string InstallVersion = "0.1.0";
    public const string UpdateVersion = "0.2.0";
    public const string Rid = "contract-virtual";
    public const string Shipping = "contract-only";

    /// <summary>
    /// Kept in alphabetical order, which RenderHelp, the completion scripts and the help JSON all
    /// reproduce; KnownCommands is built from it. Each entry needs a CommandHelp entry or
    /// RenderHelp throws KeyNotFoundException.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands =
        new[] { "completion", "help", "install", "uninstall", "update", "version" };

    /// <summary>
    /// Long flag names offered by shell completion and listed in help and completion JSON; parsing
    /// uses LongFlags instead, so a name added here without a LongFlags entry still fails as
    /// unknown_flag.
    /// </summary>
    public static readonly IReadOnlyList<string> Flags = new[]
    {
        "--consent", "--contract-version", "--help", "--json", "--network", "--no-telemetry",
        "--proxy", "--quiet", "--rollback", "--shell", "--tamper", "--telemetry", "--verbose",
    };

    /// <summary>
    /// Looked up by name for every entry in Commands while rendering help, so the keys must cover
    /// that list exactly.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["install"] = "Install a signed virtual artifact onto the user-local PATH",
        ["update"] = "Self-update the virtual install, or --rollback",
        ["uninstall"] = "Remove the user-local virtual install",
        ["version"] = "Print the virtual CLI version",
        ["help"] = "Show this help",
        ["completion"] = "Print bash or pwsh completion (contract-virtual)",
    };

    /// <summary>
    /// Help rows for dist-specific options, rendered in this order; LongKey here is display text
    /// with value placeholders and is never used for lookup.
    /// </summary>
    private static readonly (string LongKey, string Help)[] FlagHelp =
    {
        ("--consent", "Required with --telemetry"),
        ("--network <mode>", "Must be offline"),
        ("--proxy <id>", "Record a virtual proxy; never live-fetch"),
        ("--rollback", "Restore the previous virtual version"),
        ("--shell <bash|pwsh>", "Completion shell"),
        ("--tamper", "Simulate a tampered download (fails closed)"),
    };

    private static readonly (string LongKey, string Help)[] GlobalHelp =
    {
        ("--contract-version <n>", "Require CLI contract version"),
        ("--help, -h", "Show help"),
        ("--json, -j", "Write canonical JSON to stdout"),
        ("--no-telemetry", "Leave telemetry off"),
        ("--quiet, -q", "Suppress non-error human output"),
        ("--telemetry", "Opt in to telemetry (requires --consent)"),
        ("--verbose, -v", "Write extra diagnostics to stderr"),
    };

    /// <summary>
    /// Maps each accepted long flag to its FlagState key; Bool true marks a presence switch that
    /// rejects an =value, false marks a flag that takes a value, either inline after = or from the
    /// next token.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Bool)> LongFlags =
        new(StringComparer.Ordinal)
        {
            ["--help"] = ("help", true),
            ["--json"] = ("json", true),
            ["--quiet"] = ("quiet", true),
            ["--verbose"] = ("verbose", true),
            ["--telemetry"] = ("telemetry", true),
            ["--no-telemetry"] = ("noTelemetry", true),
            ["--consent"] = ("consent", true),
            ["--rollback"] = ("rollback", true),
            ["--tamper"] = ("tamper", true),
            ["--contract-version"] = ("contractVersion", false),
            ["--network"] = ("network", false),
            ["--proxy"] = ("proxy", false),
            ["--shell"] = ("shell", false),
        };

    /// <summary>
    /// Only these single-letter aliases exist, all of them switches; any other two-character dash
    /// token is unknown_flag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags =
        new(StringComparer.Ordinal)
        {
            ["-h"] = "help",
            ["-j"] = "json",
            ["-q"] = "quiet",
            ["-v"] = "verbose",
        };

    /// <summary>
    /// These patterns only decide whether an unknown token is echoed back in the diagnostic's flag
    /// or command field; a token that does not match is reported as null, so arbitrary input is not
    /// reflected into output.
    /// </summary>
    private static readonly Regex SafeFlag = new(@"^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeShort = new(@"^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeCommand = new(@"^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    /// <summary>
    /// Shell names accepted by completion, matched ordinally and case-sensitively.
    /// </summary>
    public static readonly IReadOnlyList<string> CompletionShells = new[] { "bash", "pwsh" };

    public static readonly IReadOnlyList<string> NamedUnsupported = new[] { "external-ci", "macos" };

    /// <summary>
    /// Maps diagnostic codes to process exit codes: 0 success, 2 usage and policy refusals, 3
    /// contract or storage mismatch, 4 sensitive content detected, 130 cancellation. Deny falls
    /// back to 1 for any code missing here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["invalid_completion_shell"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["network_forbidden"] = 2,
        ["tampered_download"] = 2,
        ["bad_checksum"] = 2,
        ["not_installed"] = 2,
        ["nothing_to_rollback"] = 2,
        ["telemetry_consent_required"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130,
    };

    /// <summary>
    /// Returns a new object on each call because a JsonNode can belong to only one parent, and
    /// several documents embed their own copy.
    /// </summary>
    public static JsonObject UpdatePolicy()
    {
        return new JsonObject
        {
            ["packageManager"] = false,
            ["packageManagerPolicy"] = "unsupported",
            ["rollback"] = true,
            ["selfUpdate"] = true,
            ["shipping"] = Shipping,
        };
    }

    /// <summary>
    /// Execute denies any store whose Storage differs from the Storage constant, so a store created
    /// with another value answers every call with unsupported_storage.
    /// </summary>
    public static DramenexExtDistStore CreateStore(string? storage = null)
    {
        return new DramenexExtDistStore(storage);
    }

    /// <summary>
    /// Strips leading slashes before joining, so DistRoot("/bin") and DistRoot("bin") both give the
    /// Bin constant, and DistRoot() gives Prefix itself.
    /// </summary>
    public static string DistRoot(string relative = "")
    {
        return Prefix + relative.TrimStart('/');
    }

    /// <summary>
    /// Returns the first matching diagnostic code or null. The order fixes the code when several
    /// canaries occur together: the secret canary beats the private token, which beats the host
    /// path, and only text with none of them is passed to
    /// DramenexExtCli.GuestViewExposesSensitiveMaterial. Null or empty text is never flagged.
    /// </summary>
    public static string? ScanDistText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        if (text.Contains(SecretCanary, StringComparison.Ordinal)) return "secret_in_cli";
        if (text.Contains(PrivateTokenCanary, StringComparison.Ordinal)) return "private_token_forbidden";
        if (text.Contains(HostPathCanary, StringComparison.Ordinal)) return "host_path_forbidden";
        return DramenexExtCli.GuestViewExposesSensitiveMaterial(text) ? "secret_in_cli" : null;
    }

    /// <summary>
    /// Built fresh per call for the same single-parent reason as UpdatePolicy; windows is the only
    /// advertised platform and reports Rid as its support level.
    /// </summary>
    public static JsonObject SupportMatrix()
    {
        return new JsonObject
        {
            ["platforms"] = new JsonArray
            {
                new JsonObject { ["adminRequired"] = false, ["advertised"] = false, ["id"] = "external-ci", ["support"] = "unsupported" },
                new JsonObject { ["advertised"] = false, ["id"] = "macos", ["support"] = "unsupported" },
                new JsonObject { ["adminRequired"] = false, ["advertised"] = true, ["id"] = "windows", ["support"] = Rid },
            },
            ["windowsWslIdentity"] = false,
        };
    }

    /// <summary>
    /// Command names are padded to 12 columns and option keys to 26 so descriptions line up; the
    /// trailing empty element makes the joined text end with a newline.
    /// </summary>
    public static string RenderHelp()
    {
        var commandLines = string.Join("\n", Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]));
        var flagLines = string.Join("\n", FlagHelp.Select(item => "  " + item.LongKey.PadRight(26) + item.Help));
        var globalLines = string.Join("\n", GlobalHelp.Select(item => "  " + item.LongKey.PadRight(26) + item.Help));
        return string.Join('\n', new[]
        {
            "dramenex-ext dist - install, update, uninstall, and completions (contract-virtual)",
            "",
            "Usage:",
            "  dramenex-ext dist <command> [options]",
            "  dramenex-ext dist install --json",
            "  dramenex-ext dist update --json",
            "  dramenex-ext dist update --rollback --json",
            "  dramenex-ext dist uninstall --json",
            "  dramenex-ext dist version --json",
            "  dramenex-ext dist completion bash",
            "",
            "Commands:",
            commandLines,
            "",
            "Dist options:",
            flagLines,
            "",
            "Global options:",
            globalLines,
            "",
            "Artifacts are signed and checksummed on dramenex-ext://dist/. Tampered downloads fail.",
            "Install is user-local virtual PATH only. Admin is not required. Project and host versions never change.",
            "Self-update is virtual; package managers are unsupported. Telemetry is off unless --telemetry --consent.",
            "Windows is contract-virtual only. macOS and external CI are unsupported. windowsWslIdentity is false.",
            "40-01 new/inspect/profile stay unknown_command. No shipping csproj.",
            "",
        });
    }

    /// <summary>
    /// Returns null for any shell other than exactly bash or pwsh; RunCompletion checks
    /// CompletionShellSet first, which is why it can use the null-forgiving operator on the result.
    /// </summary>
    public static string? RenderCompletion(string shell)
    {
        if (shell == "bash")
        {
            // The bash function offers commands, flags and shell names together at every word
            // position, filtered by compgen against the current word.
            return string.Join('\n', new[]
            {
                "# dramenex-ext dist completion - contract-virtual, no secrets",
                "_dramenex_ext_dist() {",
                "  local cur cmds flags shells",
                "  cur=\"${COMP_WORDS[COMP_CWORD]}\"",
                "  cmds=\"" + string.Join(' ', Commands) + "\"",
                "  flags=\"" + string.Join(' ', Flags) + "\"",
                "  shells=\"" + string.Join(' ', CompletionShells) + "\"",
                "  COMPREPLY=( $(compgen -W \"${cmds} ${flags} ${shells}\" -- \"${cur}\") )",
                "}",
                "complete -F _dramenex_ext_dist dramenex-ext",
                "",
            });
        }
        if (shell == "pwsh")
        {
            // Each name is single-quoted for a PowerShell array literal; none of the names in
            // Commands, Flags or CompletionShells contains a quote, so no escaping is done.
            var cmds = string.Join(',', Commands.Select(name => "'" + name + "'"));
            var flags = string.Join(',', Flags.Select(name => "'" + name + "'"));
            var shells = string.Join(',', CompletionShells.Select(name => "'" + name + "'"));
            return string.Join('\n', new[]
            {
                "# dramenex-ext dist completion - contract-virtual, no secrets",
                "Register-ArgumentCompleter -Native -CommandName dramenex-ext -ScriptBlock {",
                "  param($wordToComplete)",
                "  $cmds = @(" + cmds + ")",
                "  $flags = @(" + flags + ")",
                "  $shells = @(" + shells + ")",
                "  ($cmds + $flags + $shells) | Where-Object { $_ -like \"$wordToComplete*\" } | ForEach-Object { $_ }",
                "}",
                "",
            });
        }
        return null;
    }

    /// <summary>
    /// Builds the artifact that VerifyDownload checks: Checksum is Digest of the payload, Signature
    /// is SignArtifact over version and checksum, and Uri points under artifacts/&lt;version&gt;/
    /// in the dist namespace.
    /// </summary>
    public static DistArtifact CreateArtifact(string version)
    {
        // A deterministic payload such as "dramenex-ext 0.1.0 contract-virtual" keeps checksums
        // and signatures stable across runs and fixtures.
        var payload = "dramenex-ext " + version + " contract-virtual";
        var checksum = Digest(payload);
        return new DistArtifact
        {
            Checksum = checksum,
            KeyId = KeyId,
            Payload = payload,
            Rid = Rid,
            Signature = SignArtifact(version, checksum),
            Uri = DistRoot("artifacts/" + version + "/dramenex-ext"),
            Version = version,
        };
    }

    /// <summary>
    /// Builds a new store for each call, so installs and telemetry choices do not carry over
    /// between calls; multi-step sequences need the store overload.
    /// </summary>
    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false,
        object? contractVersion = null, string? storage = null)
    {
        return Run(CreateStore(storage), argv, cancelled, contractVersion);
    }

    public static DramenexExtCliResult Run(DramenexExtDistStore store, IEnumerable<string> argv,
        bool cancelled = false, object? contractVersion = null)
    {
        // Null argv entries become empty strings before anything else sees them, so ScanDistText
        // and ParseArgv never receive null.
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // Keeps only the 32 most recent invocations; one entry is added per call, so removing one
        // from the front is enough to hold the bound.
        if (store.Invocations.Count > 32) store.Invocations.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Replays a fixture through ApplyDocument and compares only the expected fields that are
    /// present. JsonElement getters such as GetBoolean and GetInt32 throw when the fixture uses the
    /// wrong JSON kind, so malformed fixtures surface as exceptions rather than mismatches.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Ok) EvaluateFixture(
        JsonElement document, DramenexExtDistStore? store = null)
    {
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var wantOk) && result.Ok != wantOk.GetBoolean())
                mismatches.Add("ok");
            if (expected.TryGetProperty("code", out var wantCode))
            {
                // A JSON null or undefined expected code means the result must carry no code, as
                // on success.
                var codeValue = wantCode.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? (string?)null : wantCode.GetString();
                if (result.Code != codeValue)
                    mismatches.Add("code");
            }
            if (expected.TryGetProperty("exitCode", out var wantExit) && result.ExitCode != wantExit.GetInt32())
                mismatches.Add("exitCode");
            if (expected.TryGetProperty("command", out var wantCommand) && result.Command != wantCommand.GetString())
                mismatches.Add("command");
            if (expected.TryGetProperty("status", out var wantStatus) && result.Status != wantStatus.GetString())
                mismatches.Add("status");
            // Both sides are canonicalized before comparing, so property order and whitespace in
            // the fixture do not matter.
            var jsonMatches = expected.TryGetProperty("json", out var wantJson)
                && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!) == DramenexExtCli.CanonicalJson(JsonNode.Parse(wantJson.GetRawText())!);
            if (expected.TryGetProperty("json", out _) && !jsonMatches) mismatches.Add("json");
            // stdout only counts as a mismatch when the JSON did not match; with no expected json,
            // jsonMatches is false, so stdout is then compared on its own.
            if (expected.TryGetProperty("stdout", out var wantStdout) && result.Stdout != wantStdout.GetString() && !jsonMatches)
                mismatches.Add("stdout");
        }
        // Ok is true only when no listed field differed; the result is returned either way so
        // callers can inspect it.
        return (result, mismatches, mismatches.Count == 0);
    }

    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtDistStore store)
    {
        // A commands array runs each entry in order against the same store, recursing so entries
        // may nest; the last result is returned, and an empty array yields an invalid_usage
        // denial.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commandsElement) && commandsElement.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var command in commandsElement.EnumerateArray()) last = ApplyDocument(command, store);
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        var argv = new List<string>();
        // Non-object documents or a missing argv run with empty argv, which Execute routes to
        // DramenexExtCli; a JSON null item becomes an empty string, while other non-string items
        // make GetString throw.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvElement) && argvElement.ValueKind == JsonValueKind.Array)
            foreach (var item in argvElement.EnumerateArray()) argv.Add(item.GetString() ?? "");

        // Only a literal JSON true cancels; false, strings and numbers are treated as not
        // cancelled.
        var cancelled = document.ValueKind == JsonValueKind.Object && document.TryGetProperty("cancelled", out var cancelledElement) && cancelledElement.ValueKind == JsonValueKind.True;
        object? contractVersion = null;
        // A numeric contractVersion is read with GetInt32 and anything else with GetString, so a
        // string such as "1" stays a string for Execute to parse later, and JSON null gives null,
        // meaning no demand.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var contractElement))
            contractVersion = contractElement.ValueKind == JsonValueKind.Number ? contractElement.GetInt32() : contractElement.GetString();
        return Run(store, argv, cancelled, contractVersion);
    }

    private static DramenexExtCliResult Execute(DramenexExtDistStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        // Every raw token is screened before parsing, including tokens after -- and values of
        // unknown flags, so a canary wins over cancellation, storage and parse errors. JSON mode
        // here comes from the raw tokens because nothing has been parsed yet.
        var tainted = ScanValues(argv);
        if (tainted != null) return Deny(store, tainted, "/argv", ArgvIncludesJson(argv));
        if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        // Storage is compared exactly with the Storage constant; any other value denies the call
        // with exit code 3.
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        var parsed = ParseArgv(argv);
        // Parse failures report the verb if there is one, else the first positional, and the
        // offending flag only when it matched the safe patterns.
        if (!parsed.Ok) return Deny(store, parsed.Code!, parsed.Pointer!, parsed.State.Json, parsed.Verb ?? parsed.Command, parsed.Flag);

        // Only the dist command is handled here: gate goes to DramenexExtLocalGate with
        // store.Gate, and any other first positional, including none, goes to DramenexExtCli with
        // store.Cli. Both receive the raw argv, and their results are returned as they are,
        // without the checks below or Seal.
        if (parsed.Command == "gate") return DramenexExtLocalGate.Run(store.Gate, argv, cancelled, contractVersion);
        if (parsed.Command != "dist") return DramenexExtCli.Run(store.Cli, argv, cancelled, contractVersion);

        var flags = parsed.State;
        // Policy checks run in this order: quiet/verbose conflict, telemetry consent, contract
        // version, then network. Telemetry and proxy state are written to the store before the
        // contract and network checks, so those changes persist even when a later check denies the
        // call.
        if (flags.Quiet && flags.Verbose) return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Verb ?? "dist");
        if (flags.Telemetry && !flags.Consent) return Deny(store, "telemetry_consent_required", "/flags/telemetry", flags.Json, parsed.Verb ?? "dist");
        if (flags.Telemetry && flags.Consent) store.TelemetryOptIn = true;
        // Applied after the opt-in, so --telemetry --consent --no-telemetry leaves telemetry off.
        if (flags.NoTelemetry) store.TelemetryOptIn = false;
        if (flags.Proxy != null) store.Proxy = flags.Proxy;

        // A --contract-version value, already checked by ParseArgv to be all digits, takes
        // precedence over the caller's contractVersion argument.
        var demand = flags.ContractVersion ?? contractVersion;
        if (demand != null)
        {
            int version;
            switch (demand)
            {
                case int i: version = i; break;
                default:
                    // Non-int demands are turned into text and parsed, so the string "1" passes
                    // while "abc" becomes -1 and is denied; a digit string too long for int also
                    // fails TryParse and is denied.
                    if (!int.TryParse(Convert.ToString(demand), out version)) version = -1;
                    break;
            }
            if (version != ContractVersion) return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Verb ?? "dist");
        }

        // Leaving out --network is allowed; when present, only the exact value offline is
        // accepted.
        if (flags.Network != null && flags.Network != "offline")
            return Deny(store, "network_forbidden", "/flags/network", flags.Json, parsed.Verb ?? "dist");

        // No verb means help, and --help shows help for any verb, even an unknown one, because
        // this check comes before the KnownCommands check.
        var verb = parsed.Verb ?? "help";
        if (flags.Help || verb == "help") return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        // An unknown verb is echoed in the diagnostic only when it looks like a command name.
        if (!KnownCommands.Contains(verb)) return Deny(store, "unknown_command", "/argv", flags.Json, SafeCommand.IsMatch(verb) ? verb : null);

        return verb switch
        {
            "install" => RunInstall(store, flags),
            "update" => RunUpdate(store, flags),
            "uninstall" => RunUninstall(store, flags),
            "version" => RunVersion(store, flags),
            "completion" => RunCompletion(store, flags, parsed.Shell),
            _ => Deny(store, "invalid_usage", "/argv", flags.Json, verb),
        };
    }

    /// <summary>
    /// Result of ParseArgv: Command is the first positional, Verb the second, Shell the third
    /// positional or else --shell, and Flag the echoable flag name for unknown_flag diagnostics.
    /// </summary>
    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState State,
        string? Command,
        string? Verb,
        string? Shell,
        string? Flag);

    /// <summary>
    /// Mutable struct filled in place through SetFlag's ref parameter; passing it to Fail or Parsed
    /// copies it, so later parsing cannot change a returned value. A repeated value flag keeps its
    /// last value.
    /// </summary>
    private struct FlagState
    {
        public bool Help, Json, Quiet, Verbose, Telemetry, NoTelemetry, Consent, Rollback, Tamper;
        public string? ContractVersion, Network, Proxy, Shell;
    }

    private static Parsed ParseArgv(string[] argv)
    {
        var state = new FlagState();
        var positionals = new List<string>();
        for (var i = 0; i < argv.Length; i++)
        {
            var token = argv[i];
            // A bare -- ends option parsing; all later tokens become positionals without flag
            // handling, though Execute has already screened them.
            if (token == "--")
            {
                positionals.AddRange(argv.Skip(i + 1));
                break;
            }
            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                // Supports --key=value; only the first = splits the token, so --proxy=a=b gives
                // the value a=b.
                var eq = token.IndexOf('=');
                var longKey = eq == -1 ? token : token[..eq];
                var inlineValue = eq == -1 ? (string?)null : token[(eq + 1)..];
                if (!LongFlags.TryGetValue(longKey, out var info)) return Fail("unknown_flag", "/flags", state, positionals, SafeFlag.IsMatch(longKey) ? longKey : null);
                if (info.Bool)
                {
                    // Switches do not accept an inline value; --json=true is reported as
                    // unknown_flag, with the key part echoed when it is safe.
                    if (inlineValue != null) return Fail("unknown_flag", "/flags", state, positionals, SafeFlag.IsMatch(longKey) ? longKey : null);
                    SetFlag(ref state, info.Key, null);
                    continue;
                }
                // Without an inline value the next token is taken and i advances past it, so
                // ["--network", "offline", "install"] sets Network to offline and leaves install
                // as a positional. A missing value or one starting with - is invalid_usage, so
                // --proxy --json never reads --json as a proxy id.
                var value = inlineValue ?? (i + 1 < argv.Length ? argv[i + 1] : null);
                if (inlineValue == null) i++;
                if (value == null || value.StartsWith('-')) return Fail("invalid_usage", "/flags", state, positionals);
                // Each flag value goes through ScanDistText, and a hit is reported against /flags.
                var tainted = ScanDistText(value);
                if (tainted != null) return Fail(tainted, "/flags", state, positionals);
                SetFlag(ref state, info.Key, value);
                continue;
            }
            // Tokens of exactly two characters starting with - are short flags; only ShortFlags
            // aliases are accepted and all of them are switches, so short forms cannot take
            // values.
            if (token.StartsWith('-') && token.Length == 2)
            {
                if (!ShortFlags.TryGetValue(token, out var key)) return Fail("unknown_flag", "/flags", state, positionals, SafeShort.IsMatch(token) ? token : null);
                SetFlag(ref state, key, null);
                continue;
            }
            // Any other dash-prefixed token, such as -hj or a lone -, is unknown_flag with no
            // echoed name.
            if (token.StartsWith('-')) return Fail("unknown_flag", "/flags", state, positionals);
            var tainted2 = ScanDistText(token);
            if (tainted2 != null) return Fail(tainted2, "/argv", state, positionals);
            positionals.Add(token);
        }

        // At most three positionals are allowed: command, verb and an optional shell, as in dist
        // completion bash.
        if (positionals.Count > 3) return Fail("invalid_usage", "/argv", state, positionals);
        // The contract version flag must be decimal digits; whether it equals ContractVersion is
        // checked later in Execute.
        if (state.ContractVersion != null && !Regex.IsMatch(state.ContractVersion, @"^[0-9]+$"))
            return Fail("unknown_contract_version", "/contractVersion", state, positionals);
        // --shell is validated here, but a shell given as the third positional is only validated
        // by RunCompletion.
        if (state.Shell != null && !CompletionShellSet.Contains(state.Shell))
            return Fail("invalid_completion_shell", "/flags/shell", state, positionals);
        // ElementAtOrDefault yields null for absent positionals, which Execute treats as no verb
        // and therefore help.
        return new Parsed(true, null, null, state, positionals.ElementAtOrDefault(0),
            positionals.ElementAtOrDefault(1), positionals.ElementAtOrDefault(2) ?? state.Shell, null);
    }

    /// <summary>
    /// Initialized from CompletionShells, which is declared earlier in the class, so static
    /// initialization in textual order leaves it populated; ordinal comparison means Bash is
    /// rejected.
    /// </summary>
    private static readonly HashSet<string> CompletionShellSet = new(CompletionShells, StringComparer.Ordinal);

    /// <summary>
    /// Unknown keys are ignored; each key that LongFlags and ShortFlags produce has a case. Switch
    /// keys only ever set true, so repeating a switch cannot turn it off.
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
            case "consent": state.Consent = true; break;
            case "rollback": state.Rollback = true; break;
            case "tamper": state.Tamper = true; break;
            case "contractVersion": state.ContractVersion = value; break;
            case "network": state.Network = value; break;
            case "proxy": state.Proxy = value; break;
            case "shell": state.Shell = value; break;
        }
    }

    /// <summary>
    /// Keeps the positionals read so far so Deny can name the command or verb in the diagnostic.
    /// </summary>
    private static Parsed Fail(string code, string pointer, FlagState state, List<string> positionals, string? flag = null)
    {
        return new Parsed(false, code, pointer, state,
            positionals.ElementAtOrDefault(0), positionals.ElementAtOrDefault(1), positionals.ElementAtOrDefault(2), flag);
    }

    private static JsonObject HelpDocument(DramenexExtDistStore store)
    {
        // Starts from MutationGuard so the no-mutation fields are present, then adds the discovery
        // data: commands, flags, paths, support matrix, telemetry and update policy.
        var guard = MutationGuard(store);
        guard["adminRequired"] = false;
        guard["command"] = "help";
        guard["commands"] = ToArray(Commands);
        guard["composed"] = ComposedView(store);
        guard["contract"] = Contract;
        guard["contractVersion"] = ContractVersion;
        guard["documentKind"] = HelpKind;
        guard["exitCode"] = 0;
        guard["flags"] = ToArray(Flags);
        guard["hostVersionMutated"] = false;
        guard["httpCalls"] = store.HttpCalls;
        guard["liveFetch"] = false;
        guard["ok"] = true;
        guard["paths"] = PathView();
        guard["projectVersionMutated"] = false;
        guard["remotePublish"] = false;
        guard["shippingCsproj"] = false;
        guard["status"] = "ok";
        guard["storage"] = Storage;
        guard["supportMatrix"] = SupportMatrix();
        guard["telemetry"] = TelemetryView(store);
        guard["updatePolicy"] = UpdatePolicy();
        guard["windowsWslIdentity"] = false;
        return guard;
    }

    private static DramenexExtCliResult RunInstall(DramenexExtDistStore store, FlagState flags)
    {
        // Install always targets InstallVersion; with --tamper verification fails and nothing in
        // the store changes.
        var (ok, code, artifact) = VerifyDownload(InstallVersion, flags.Tamper);
        if (!ok)
        {
            // On failure the guard reports the existing install state, and Deny merges these keys
            // into its diagnostic while keeping its own ok, status, code and exitCode.
            var guard = MutationGuard(store);
            guard["documentKind"] = "dramenex-ext-dist-install";
            guard["installed"] = store.InstalledVersion != null;
            guard["version"] = JsonString(store.InstalledVersion);
            return Deny(store, code!, "/artifact", flags.Json, "install", null, guard);
        }
        // ApplyInstall is called without a previous version, so a fresh install clears any
        // rollback target: install, update, install leaves 0.1.0 installed with nothing to roll
        // back.
        ApplyInstall(store, artifact!);
        var document = InstallDocument(store, artifact!, "install");
        var human = "dramenex-ext dist: installed " + artifact!.Version + " (user-local virtual PATH; admin not required)\n";
        return Succeed(store, flags, document, human, "install");
    }

    private static DramenexExtCliResult RunUpdate(DramenexExtDistStore store, FlagState flags)
    {
        if (flags.Rollback)
        {
            // Rollback needs a recorded previous version and ignores --tamper, because
            // verification is called with tamper false.
            if (store.PreviousVersion == null) return Deny(store, "nothing_to_rollback", "/rollback", flags.Json, "update");
            var (ok, code, artifact) = VerifyDownload(store.PreviousVersion, false);
            if (!ok) return Deny(store, code!, "/artifact", flags.Json, "update");
            // The version being replaced is captured before ApplyInstall overwrites it, so the
            // document's from field names it; PreviousVersion ends up null, so a second rollback
            // fails with nothing_to_rollback. Example: install 0.1.0, update to 0.2.0, then
            // rollback returns to 0.1.0 with from 0.2.0.
            var previous = store.InstalledVersion;
            ApplyInstall(store, artifact!);
            store.PreviousVersion = null;
            var document = InstallDocument(store, artifact!, "update", previous, rolledBack: true);
            return Succeed(store, flags, document, "dramenex-ext dist: rolled back to " + artifact!.Version + "\n", "update");
        }
        // A plain update requires an install and always moves to UpdateVersion; updating while
        // already on 0.2.0 still succeeds and records 0.2.0 as the previous version.
        if (store.InstalledVersion == null) return Deny(store, "not_installed", "/install", flags.Json, "update");
        var (ok2, code2, artifact2) = VerifyDownload(UpdateVersion, flags.Tamper);
        if (!ok2)
        {
            var guard = MutationGuard(store);
            guard["documentKind"] = "dramenex-ext-dist-update";
            guard["installed"] = true;
            guard["version"] = JsonString(store.InstalledVersion);
            return Deny(store, code2!, "/artifact", flags.Json, "update", null, guard);
        }
        // from becomes PreviousVersion, which is the version --rollback later restores.
        var from = store.InstalledVersion;
        ApplyInstall(store, artifact2!, from);
        var doc = InstallDocument(store, artifact2!, "update", from);
        var human = "dramenex-ext dist: updated " + from + " -> " + artifact2!.Version + " (project and host versions unchanged)\n";
        return Succeed(store, flags, doc, human, "update");
    }

    /// <summary>
    /// Succeeds even when nothing is installed; it clears both versions, the PATH entries and the
    /// three virtual files that ApplyInstall writes, and leaves other store files alone.
    /// </summary>
    private static DramenexExtCliResult RunUninstall(DramenexExtDistStore store, FlagState flags)
    {
        store.InstalledVersion = null;
        store.PreviousVersion = null;
        store.PathEntries.Clear();
        store.Files.Remove(DistRoot("bin/" + Executable));
        store.Files.Remove(DistRoot("current.json"));
        store.Files.Remove(DistRoot("path.json"));
        var document = MutationGuard(store);
        document["adminRequired"] = false;
        document["command"] = "uninstall";
        document["contract"] = Contract;
        document["contractVersion"] = ContractVersion;
        document["documentKind"] = "dramenex-ext-dist-uninstall";
        document["exitCode"] = 0;
        document["installed"] = false;
        document["liveFetch"] = false;
        document["ok"] = true;
        document["path"] = PathState(store);
        document["paths"] = PathView();
        document["previousVersion"] = null;
        document["remotePublish"] = false;
        document["status"] = "ok";
        document["storage"] = Storage;
        document["supportMatrix"] = SupportMatrix();
        document["telemetry"] = TelemetryView(store);
        document["updatePolicy"] = UpdatePolicy();
        document["version"] = null;
        document["windowsWslIdentity"] = false;
        return Succeed(store, flags, document, "dramenex-ext dist: uninstalled (user-local virtual PATH cleared)\n", "uninstall");
    }

    private static DramenexExtCliResult RunVersion(DramenexExtDistStore store, FlagState flags)
    {
        // With nothing installed the reported version is InstallVersion while installed is false
        // and installedVersion null, so callers must read installed to tell the two cases apart.
        var version = store.InstalledVersion ?? InstallVersion;
        var document = MutationGuard(store);
        document["adminRequired"] = false;
        document["command"] = "version";
        document["composed"] = ComposedView(store);
        document["contract"] = Contract;
        document["contractVersion"] = ContractVersion;
        document["documentKind"] = "dramenex-ext-dist-version";
        document["executable"] = Executable;
        document["exitCode"] = 0;
        document["installed"] = store.InstalledVersion != null;
        document["installedVersion"] = JsonString(store.InstalledVersion);
        document["liveFetch"] = false;
        document["ok"] = true;
        document["paths"] = PathView();
        document["previousVersion"] = JsonString(store.PreviousVersion);
        document["remotePublish"] = false;
        document["rid"] = Rid;
        document["status"] = "ok";
        document["storage"] = Storage;
        document["supportMatrix"] = SupportMatrix();
        document["telemetry"] = TelemetryView(store);
        document["updatePolicy"] = UpdatePolicy();
        document["version"] = version;
        document["windowsWslIdentity"] = false;
        var human = Executable + " " + version + " (" + Contract + "@" + ContractVersion + ")\n";
        return Succeed(store, flags, document, human, "version");
    }

    private static DramenexExtCliResult RunCompletion(DramenexExtDistStore store, FlagState flags, string? shellArg)
    {
        // A third positional takes precedence over --shell, and whichever is used must name a
        // shell in CompletionShellSet.
        var shell = shellArg ?? flags.Shell;
        if (shell == null || !CompletionShellSet.Contains(shell))
            return Deny(store, "invalid_completion_shell", "/argv", flags.Json, "completion");
        var script = RenderCompletion(shell)!;
        // Unlike the other success documents this one is not built on MutationGuard, so it has no
        // httpCalls or version-mutation fields.
        var document = new JsonObject
        {
            ["command"] = "completion",
            ["commands"] = ToArray(Commands),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-dist-completion",
            ["exitCode"] = 0,
            ["flags"] = ToArray(Flags),
            ["liveFetch"] = false,
            ["ok"] = true,
            ["remotePublish"] = false,
            ["script"] = script,
            ["shell"] = shell,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["windowsWslIdentity"] = false,
        };
        // The script itself is the human output, so without --json stdout can be fed straight to
        // the shell.
        return Succeed(store, flags, document, script, "completion");
    }

    /// <summary>
    /// Shared by install, update and rollback; it must run after ApplyInstall because
    /// previousVersion and path are read from the updated store.
    /// </summary>
    private static JsonObject InstallDocument(DramenexExtDistStore store, DistArtifact artifact, string command,
        string? from = null, bool rolledBack = false)
    {
        var document = MutationGuard(store);
        document["adminRequired"] = false;
        document["artifact"] = PublicArtifact(artifact);
        document["command"] = command;
        document["contract"] = Contract;
        document["contractVersion"] = ContractVersion;
        document["documentKind"] = command == "install" ? "dramenex-ext-dist-install" : "dramenex-ext-dist-update";
        document["exitCode"] = 0;
        document["from"] = JsonString(from);
        document["installed"] = true;
        document["liveFetch"] = false;
        document["ok"] = true;
        document["path"] = PathState(store);
        document["paths"] = PathView();
        document["previousVersion"] = JsonString(store.PreviousVersion);
        document["remotePublish"] = false;
        document["rolledBack"] = rolledBack;
        document["status"] = "ok";
        document["storage"] = Storage;
        document["supportMatrix"] = SupportMatrix();
        document["telemetry"] = TelemetryView(store);
        document["updatePolicy"] = UpdatePolicy();
        document["version"] = artifact.Version;
        document["windowsWslIdentity"] = false;
        return document;
    }

    /// <summary>
    /// Order matters: PathEntries is reset to just Bin before path.json is written, so the file
    /// records the new PATH state; current.json holds the checksum, signature and version of the
    /// installed artifact.
    /// </summary>
    private static void ApplyInstall(DramenexExtDistStore store, DistArtifact artifact, string? previousVersion = null)
    {
        store.PreviousVersion = previousVersion;
        store.InstalledVersion = artifact.Version;
        store.PathEntries.Clear();
        store.PathEntries.Add(Bin);
        store.Files[DistRoot("bin/" + Executable)] = artifact.Payload;
        store.Files[DistRoot("current.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["checksum"] = artifact.Checksum,
            ["signature"] = artifact.Signature,
            ["version"] = artifact.Version,
        }) + "\n";
        store.Files[DistRoot("path.json")] = DramenexExtCli.CanonicalJson(PathState(store)) + "\n";
    }

    /// <summary>
    /// CreateArtifact is deterministic, so an untampered artifact always matches its own checksum
    /// and signature. --tamper replaces the signature, and a signature that differs from
    /// SignArtifact's output yields tampered_download. The checksum is checked first, so a payload
    /// mismatch would report bad_checksum instead.
    /// </summary>
    private static (bool Ok, string? Code, DistArtifact? Artifact) VerifyDownload(string version, bool tamper)
    {
        var artifact = CreateArtifact(version);
        if (tamper) artifact.Signature = "sha256:" + new string('0', 64);
        if (Digest(artifact.Payload) != artifact.Checksum) return (false, "bad_checksum", artifact);
        if (SignArtifact(artifact.Version, artifact.Checksum) != artifact.Signature)
            return (false, "tampered_download", artifact);
        return (true, null, artifact);
    }

    /// <summary>
    /// Copies only the descriptive artifact fields into result documents; the payload is left out.
    /// </summary>
    private static JsonObject PublicArtifact(DistArtifact artifact)
    {
        return new JsonObject
        {
            ["checksum"] = artifact.Checksum,
            ["keyId"] = artifact.KeyId,
            ["rid"] = artifact.Rid,
            ["signature"] = artifact.Signature,
            ["uri"] = artifact.Uri,
            ["version"] = artifact.Version,
        };
    }

    /// <summary>
    /// Base object for help, install, uninstall and version documents and for the install and
    /// update failure guards; httpCalls is read from the store and the other fields are fixed false
    /// values.
    /// </summary>
    private static JsonObject MutationGuard(DramenexExtDistStore store)
    {
        return new JsonObject
        {
            ["adminRequired"] = false,
            ["hostVersionMutated"] = false,
            ["httpCalls"] = store.HttpCalls,
            ["projectVersionMutated"] = false,
        };
    }

    /// <summary>
    /// Copies the store's PATH entries into a new JsonArray, so later store changes do not alter
    /// documents already built.
    /// </summary>
    private static JsonObject PathState(DramenexExtDistStore store)
    {
        var entries = new JsonArray();
        foreach (var entry in store.PathEntries) entries.Add(entry);
        return new JsonObject
        {
            ["adminRequired"] = false,
            ["entries"] = entries,
            ["scope"] = "user-local-virtual",
        };
    }

    private static JsonObject PathView()
    {
        return new JsonObject
        {
            ["bin"] = Bin,
            ["dist"] = Prefix,
            ["path"] = DistRoot("path.json"),
        };
    }

    /// <summary>
    /// Calls DramenexExtCli.Run on store.Cli three times each time help or version renders.
    /// </summary>
    private static JsonObject ComposedView(DramenexExtDistStore store)
    {
        return new JsonObject
        {
            ["thinInspect"] = Snapshot(DramenexExtCli.Run(store.Cli, new[] { "inspect" })),
            ["thinNew"] = Snapshot(DramenexExtCli.Run(store.Cli, new[] { "new" })),
            ["thinProfile"] = Snapshot(DramenexExtCli.Run(store.Cli, new[] { "profile" })),
        };
    }

    /// <summary>
    /// Reduces a delegated CLI result to code, command, exit code and ok, leaving out its output
    /// text.
    /// </summary>
    private static JsonObject Snapshot(DramenexExtCliResult result)
    {
        return new JsonObject
        {
            ["code"] = JsonString(result.Code),
            ["command"] = JsonString(result.Command),
            ["exitCode"] = result.ExitCode,
            ["ok"] = result.Ok,
        };
    }

    private static JsonObject TelemetryView(DramenexExtDistStore store)
    {
        return new JsonObject
        {
            ["consentRequired"] = true,
            ["enabled"] = store.TelemetryOptIn,
            ["optIn"] = store.TelemetryOptIn,
        };
    }

    /// <summary>
    /// Output precedence is --json, then --quiet, then human text; quiet with verbose never reaches
    /// here because Execute denies that combination. The canonical string is parsed back and the
    /// root cloned so the returned JsonElement stays valid after the JsonDocument is disposed.
    /// </summary>
    private static DramenexExtCliResult Succeed(DramenexExtDistStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var json = JsonDocument.Parse(canonical);
        var safeJson = json.RootElement.Clone();
        string stdout;
        if (flags.Json) stdout = canonical + "\n";
        else if (flags.Quiet) stdout = "";
        else stdout = humanStdout;
        // Ensures non-empty stdout ends with a newline; quiet output stays empty.
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        // The verbose line goes to stderr only in human mode, so JSON stdout stays a single
        // parseable document.
        var stderr = !flags.Json && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")} json={(flags.Json ? "true" : "false")}\n"
            : "";
        // Status is taken from the document and defaults to ok; Seal may still replace the whole
        // result with a secret_in_cli denial.
        return Seal(new DramenexExtCliResult(
            true, document["status"]?.GetValue<string>() ?? "ok", null, 0, command, stdout, stderr,
            safeJson, flags.Json, null, store.Storage, safeJson), store);
    }

    private static DramenexExtCliResult Deny(DramenexExtDistStore store, string code, string pointer,
        bool jsonMode, string? command = null, string? flag = null, JsonObject? extra = null)
    {
        // Codes missing from ExitCodes exit with 1; cancelled is the only code with status
        // cancelled, and every other denial is failed.
        var exitCode = ExitCodes.TryGetValue(code, out var e) ? e : 1;
        var status = code == "cancelled" ? "cancelled" : "failed";
        var document = new JsonObject
        {
            ["code"] = code,
            ["command"] = JsonString(command ?? extra?["command"]?.GetValue<string>()),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = extra?["documentKind"]?.GetValue<string>() ?? "dramenex-ext-diagnostic",
            ["exitCode"] = exitCode,
            ["flag"] = JsonString(flag),
            ["httpCalls"] = store.HttpCalls,
            ["liveFetch"] = false,
            ["ok"] = false,
            ["pointer"] = pointer,
            ["remotePublish"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
        // Extra keys from a handler's guard are merged, except the keys that define the diagnostic
        // itself; they are deep-cloned because a node already attached to the guard cannot be
        // added to a second parent. Cancelled diagnostics never take extra keys.
        if (extra != null && code != "cancelled")
            foreach (var (key, value) in extra)
                if (key is not "ok" and not "status" and not "code" and not "exitCode" and not "pointer" and not "command")
                    document[key] = value?.DeepClone();
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var dj = JsonDocument.Parse(canonical);
        var safeJson = dj.RootElement.Clone();
        // In JSON mode the diagnostic goes to stdout and stderr is empty; otherwise stdout is
        // empty and stderr gets a one-line code message.
        return Seal(new DramenexExtCliResult(
            false, status, code, exitCode, command,
            jsonMode ? canonical + "\n" : "", jsonMode ? "" : "dramenex-ext: " + code + "\n",
            safeJson, jsonMode, pointer, store.Storage, safeJson), store);
    }

    /// <summary>
    /// Scans stdout, stderr and the canonical JSON together as one text, and also passes the whole
    /// result to DramenexExtCli.GuestViewExposesSensitiveMaterial; a hit from either replaces the
    /// result with DenyPrinted.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtDistStore store)
    {
        var printed = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}";
        if (ScanDistText(printed) != null || DramenexExtCli.GuestViewExposesSensitiveMaterial(result))
            return DenyPrinted(store, result.JsonMode, result.Command);
        return result;
    }

    /// <summary>
    /// Built only from fixed values and the telemetry view, so none of the flagged output is
    /// carried over, and its result is returned without passing through Seal again. The JSON
    /// command field is null while the result object keeps the command name.
    /// </summary>
    private static DramenexExtCliResult DenyPrinted(DramenexExtDistStore store, bool jsonMode, string? command)
    {
        var document = new JsonObject
        {
            ["code"] = "secret_in_cli",
            ["command"] = null,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["exitCode"] = ExitCodes["secret_in_cli"],
            ["flag"] = null,
            ["ok"] = false,
            ["pointer"] = "/argv",
            ["status"] = "failed",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var dj = JsonDocument.Parse(canonical);
        var safeJson = dj.RootElement.Clone();
        return new DramenexExtCliResult(
            false, "failed", "secret_in_cli", ExitCodes["secret_in_cli"], command,
            jsonMode ? canonical + "\n" : "", jsonMode ? "" : "dramenex-ext: secret_in_cli\n",
            safeJson, jsonMode, "/argv", store.Storage, null);
    }

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values) array.Add(value);
        return array;
    }

    /// <summary>
    /// Maps null to a JSON null and anything else to a string value, so optional fields appear as
    /// null rather than being left out.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value == null ? (JsonNode?)null : JsonValue.Create(value);

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes with a sha256: prefix, so the result is always 71
    /// characters: 7 for the prefix and 64 hex digits.
    /// </summary>
    private static string Digest(string value)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        return "sha256:" + hash;
    }

    /// <summary>
    /// The signature is a digest of "KeyId|version|checksum", for example
    /// "dramenex.ext.dist.test|0.1.0|sha256:…", so changing KeyId changes every signature.
    /// </summary>
    private static string SignArtifact(string version, string checksum) => Digest($"{KeyId}|{version}|{checksum}");

    /// <summary>
    /// Returns the code for the first flagged value in sequence order, or null when none is
    /// flagged.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var tainted = ScanDistText(value);
            if (tainted != null) return tainted;
        }
        return null;
    }

    /// <summary>
    /// Only exact --json or -j tokens count, anywhere in the raw list including after --, so
    /// --json=1 does not; used for the denials Execute issues before parsing.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv)
    {
        return argv.Contains("--json") || argv.Contains("-j");
    }
}
