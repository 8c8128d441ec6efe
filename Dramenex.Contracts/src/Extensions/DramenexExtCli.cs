/*
 * Models a command-line tool entirely in memory. It turns an argument list into a result holding
 * stdout, stderr, an exit code and a canonical JSON document. Run passes argv to Execute, which
 * first scans for secrets, tokens and host paths, then checks cancellation and storage, and only
 * then parses flags and dispatches. Succeed and Deny build the result, and Seal rescans every
 * result before it is returned. The caller's DramenexExtCliStore carries state across calls: the
 * telemetry opt-in and a bounded invocation log. EvaluateFixture and ApplyDocument replay JSON
 * fixture documents through the same path and compare the outcome against expected values.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Contract-only <c>dramenex-ext</c> authoring CLI model.
///
/// This is a pure, brokered, in-memory model. It never touches the filesystem,
/// network, process, environment, or browser, and it never executes guest code.
/// Every result is canonical JSON with recursively sorted object keys.
/// </summary>
public static class DramenexExtCli
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-cli";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText matches these three canary constants verbatim and also runs broader regexes, so any
    /// argv, output or result containing one of them is refused.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4001canaryNEVER";
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex4001private";
    public const string Executable = "dramenex-ext";
    public const string ProjectName = "Dramenex.Ext.Cli";
    public const string Language = "csharp";
    public const string ShippingStatus = "contract-only";
    public const string Version = "0.1.0";
    public const string VirtualRid = "contract-virtual";
    public const string CachePath = "dramenex-ext://cache/index.json";
    public const string ConfigPath = "dramenex-ext://config/user.json";

    /// <summary>
    /// Both this list and Commands, Flags and ReservedCommands are emitted as arrays in the help,
    /// version and completion documents.
    /// </summary>
    public static readonly IReadOnlyList<string> DistributionChannels = new[] { "dotnet-tool", "self-contained" };

    /// <summary>
    /// Only these four names dispatch to a document; any other positional word is denied as
    /// unknown_command.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[] { "check", "doctor", "help", "version" };

    /// <summary>
    /// Reserved names are not in Commands, so Execute denies them exactly like any unknown word,
    /// with code unknown_command.
    /// </summary>
    public static readonly IReadOnlyList<string> ReservedCommands = new[]
    {
        "build", "dev", "inspect", "login", "logout", "new", "pack", "publish",
        "schema", "sdk", "sign", "test", "whoami", "wit", "yank",
    };

    /// <summary>
    /// Completion scripts offer exactly these long flags; short forms like -j are not offered.
    /// </summary>
    public static readonly IReadOnlyList<string> Flags = new[]
    {
        "--completion", "--contract-version", "--help", "--json", "--no-telemetry", "--quiet", "--telemetry", "--verbose", "--version",
    };

    public static readonly IReadOnlyList<string> CompletionShells = new[] { "bash", "pwsh" };

    /// <summary>
    /// Deny looks up a code's exit status here and falls back to 1 for any code not listed. Usage
    /// errors map to 2, version or storage problems to 3, sensitive input to 4, and cancellation to
    /// 130.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["invalid_completion_shell"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130,
    };

    /// <summary>
    /// RenderHelp indexes this dictionary by every entry of Commands, so adding a command without a
    /// help line throws a KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["check"] = "Validate an extension project without executing guest code",
        ["doctor"] = "Diagnose the CLI contract environment",
        ["help"] = "Show this help",
        ["version"] = "Print CLI and contract versions",
    };

    /// <summary>
    /// Rendered as-is by RenderHelp; parsing does not use this array, so it must be kept in step
    /// with LongFlags and ShortFlags by hand.
    /// </summary>
    private static readonly (string Name, string Text)[] FlagHelp =
    {
        ("--completion <shell>", "Generate bash or pwsh completion"),
        ("--contract-version <n>", "Require CLI contract version"),
        ("--help, -h", "Show help"),
        ("--json, -j", "Write canonical JSON to stdout"),
        ("--no-telemetry", "Leave telemetry off"),
        ("--quiet, -q", "Suppress non-error human output"),
        ("--telemetry", "Opt in to telemetry (default: off)"),
        ("--verbose, -v", "Write extra diagnostics to stderr"),
        ("--version, -V", "Print version"),
    };

    /// <summary>
    /// BoolFlag true means the flag takes no value, and --json=x is rejected. False means ParseArgv
    /// reads the value from "=value" or from the next argument.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool BoolFlag)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--version"] = ("version", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--completion"] = ("completion", false),
        ["--contract-version"] = ("contractVersion", false),
    };

    /// <summary>
    /// Only exact two-character tokens reach this table; bundles such as -jq are rejected as
    /// unknown flags.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-V"] = "version",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };

    /// <summary>
    /// The same short-to-long pairs appear inline in HelpDocument's aliases object; this dictionary
    /// is not read by the shown parsing code.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        ["-V"] = "--version",
        ["-h"] = "--help",
        ["-j"] = "--json",
        ["-q"] = "--quiet",
        ["-v"] = "--verbose",
    };

    /// <summary>
    /// These three patterns decide whether an offending token is safe to echo back in a
    /// diagnostic's command or flag field. Tokens that fail them are reported as null. Names are
    /// capped at 64 characters.
    /// </summary>
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only the start of the whole string is tested by the anchored alternatives, because Multiline
    /// is not set. The [\\/]Users[\\/] and [\\/].dramenex[\\/] alternatives match anywhere in the
    /// text.
    /// </summary>
    private static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Case-insensitive, so "Bearer abc" and "BEARER  x" both count as a private token.
    /// </summary>
    private static readonly Regex PrivateToken = new("ntcmd_|github_pat_|bearer\\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex SecretMaterial = new("sk_live_|sk_test_", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Relaxed escaping leaves non-ASCII and HTML-sensitive characters unescaped, so a string
    /// canonicalizes to the same text no matter where it came from.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static DramenexExtCliStore CreateStore(string? storage = null)
    {
        // A store whose Storage differs from the Storage constant is accepted here but fails every
        // Run with unsupported_storage.
        return new DramenexExtCliStore(storage ?? Storage);
    }

    /// <summary>
    /// Builds a fresh store on each call, so telemetry choices and the invocation log do not carry
    /// over between calls to this overload.
    /// </summary>
    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null)
    {
        return Run(CreateStore(storage), argv, cancelled, contractVersion);
    }

    public static DramenexExtCliResult Run(
        DramenexExtCliStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Null argv entries become empty strings, which the parser then treats as an ordinary
        // positional word.
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        // Every outcome, including denials and Seal replacements, is appended to the store's log,
        // because logging happens after Execute returns.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // Keeps at most 32 entries by dropping the oldest; for example, the 33rd call evicts the
        // first.
        if (store.Invocations.Count > 32)
        {
            store.Invocations.RemoveAt(0);
        }
        return result;
    }

    public static string RenderHelp()
    {
        // Pads command names to 10 columns and, below, flag names to 24, so the descriptions line
        // up in two aligned columns.
        var commands = string.Join('\n', Commands.Select(name => "  " + name.PadRight(10) + CommandHelp[name]));
        var flags = string.Join('\n', FlagHelp.Select(item => "  " + item.Name.PadRight(24) + item.Text));
        // The trailing empty string makes the joined text end with a newline.
        return string.Join('\n', new[]
        {
            "dramenex-ext - extension authoring CLI (contract-only)",
            "",
            "Usage:",
            "  dramenex-ext <command> [options]",
            "",
            "Commands:",
            commands,
            "",
            "Global options:",
            flags,
            "",
            "Reserved commands are unknown until later tasks:",
            "  " + string.Join(", ", ReservedCommands),
            "",
        });
    }

    /// <summary>
    /// Returns null for any shell other than bash or pwsh; Complete depends on ParseArgv having
    /// already rejected those.
    /// </summary>
    public static string? RenderCompletion(string? shell)
    {
        if (shell == "bash")
        {
            return string.Join('\n', new[]
            {
                "# dramenex-ext completion - contract-only, no secrets",
                "_dramenex_ext() {",
                "  local cur cmds flags",
                "  cur=\"${COMP_WORDS[COMP_CWORD]}\"",
                "  cmds=\"" + string.Join(' ', Commands) + "\"",
                "  flags=\"" + string.Join(' ', Flags) + "\"",
                "  COMPREPLY=( $(compgen -W \"${cmds} ${flags}\" -- \"${cur}\") )",
                "}",
                "complete -F _dramenex_ext dramenex-ext",
                "",
            });
        }

        if (shell == "pwsh")
        {
            var commands = string.Join(',', Commands.Select(name => "'" + name + "'"));
            var flags = string.Join(',', Flags.Select(name => "'" + name + "'"));
            return string.Join('\n', new[]
            {
                "# dramenex-ext completion - contract-only, no secrets",
                "Register-ArgumentCompleter -Native -CommandName dramenex-ext -ScriptBlock {",
                "  param($wordToComplete)",
                "  $cmds = @(" + commands + ")",
                "  $flags = @(" + flags + ")",
                "  ($cmds + $flags) | Where-Object { $_ -like \"$wordToComplete*\" } | ForEach-Object { $_ }",
                "}",
                "",
            });
        }

        return null;
    }

    /// <summary>
    /// Accepts strings, JsonElement, JsonNode trees or a whole result object; any other type counts
    /// as not sensitive.
    /// </summary>
    public static bool GuestViewExposesSensitiveMaterial(object? value)
    {
        return WalkSensitive(value);
    }

    public static string CanonicalJson(JsonNode value)
    {
        return Canonicalize(value);
    }

    /// <summary>Evaluate governed fixture documents with the consumer contract.</summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> VerifiedMemberKeys, bool Ok) EvaluateFixture(
        JsonElement document,
        DramenexExtCliStore? store = null)
    {
        // Without a store, each fixture runs against fresh state, so telemetry flags from earlier
        // fixtures do not apply.
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        // The list collects the expected keys whose values differ from the result, and Ok is true
        // only when the list stays empty. For example, expected exitCode 2 against an actual 0
        // adds "exitCode".
        var verified = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            // GetBoolean, GetInt32 and GetString throw if the fixture gives a value of the wrong
            // JSON kind for that key.
            if (expected.TryGetProperty("ok", out var value) && result.Ok != value.GetBoolean()) verified.Add("ok");
            if (expected.TryGetProperty("code", out value) &&
                result.Code != (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : value.GetString())) verified.Add("code");
            if (expected.TryGetProperty("exitCode", out value) && result.ExitCode != value.GetInt32()) verified.Add("exitCode");
            if (expected.TryGetProperty("command", out value) && result.Command != value.GetString()) verified.Add("command");
            if (expected.TryGetProperty("status", out value) && result.Status != value.GetString()) verified.Add("status");
            // Both sides are canonicalized before comparing, so key order and number formatting in
            // the fixture do not matter.
            var jsonMatched = expected.TryGetProperty("json", out var jsonValue) &&
                Canonicalize(JsonNode.Parse(result.Json.GetRawText())!) == Canonicalize(JsonNode.Parse(jsonValue.GetRawText())!);
            if (expected.TryGetProperty("json", out _) && !jsonMatched) verified.Add("json");
            // A stdout mismatch is only recorded when the JSON check did not match; if json
            // matched, stdout differences are ignored.
            if (expected.TryGetProperty("stdout", out jsonValue) && result.Stdout != jsonValue.GetString() && !jsonMatched) verified.Add("stdout");
        }
        return (result, verified, verified.Count == 0);
    }

    /// <summary>
    /// Accepts either a single invocation object with argv, cancelled and contractVersion, or an
    /// object whose commands array holds such invocations, which may themselves nest further.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtCliStore store)
    {
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? outcome = null;
            // Each nested entry runs in order against the same store, so telemetry set by one
            // applies to later ones; only the last outcome is returned.
            foreach (var item in commands.EnumerateArray())
            {
                outcome = ApplyDocument(item, store);
            }
            // An empty commands array produces invalid_usage directly through Deny, so nothing is
            // added to the invocation log.
            return outcome ?? Deny(store, "invalid_usage", "/argv", false);
        }

        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvElement) && argvElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in argvElement.EnumerateArray())
            {
                // JSON null items become empty strings.
                argv.Add(item.GetString() ?? "");
            }
        }

        // Only a literal JSON true counts; a string "true" or the number 1 leave cancellation off.
        var cancelled = document.ValueKind == JsonValueKind.Object && document.TryGetProperty("cancelled", out var cancelledElement) && cancelledElement.ValueKind == JsonValueKind.True;
        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var versionElement))
        {
            // A numeric value is read as Int32; any other kind goes through GetString, so JSON
            // null yields null, meaning no version was requested.
            contractVersion = versionElement.ValueKind == JsonValueKind.Number ? versionElement.GetInt32() : versionElement.GetString();
        }
        return Run(store, argv, cancelled, contractVersion);
    }

    private static DramenexExtCliResult Execute(DramenexExtCliStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        // The raw argv is scanned before parsing, so a secret anywhere, even after "--" or as a
        // flag value, is refused before any flag takes effect.
        var leak = ScanValues(argv);
        if (leak != null)
        {
            // Parsing has not run yet, so JSON mode is detected from exact --json or -j tokens;
            // --json=1 does not count here.
            return Deny(store, leak, "/argv", ArgvIncludesJson(argv));
        }
        if (cancelled)
        {
            return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        }
        // Storage is checked after leaks and cancellation, so those two codes take precedence over
        // unsupported_storage.
        if (store.Storage != Storage)
        {
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));
        }

        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.Flags.Json, parsed.Command, parsed.Flag);
        }
        var flags = parsed.Flags;
        // Checked after parsing, so JSON mode is already known and the conflict diagnostic can be
        // rendered as JSON.
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        }
        // Written to the store before the version check and dispatch, so the choice persists even
        // if this run is then denied. With both flags given, --no-telemetry wins because it is
        // applied second.
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) store.TelemetryOptIn = false;

        // The --contract-version flag wins over the caller's argument. The argument goes through
        // ToString, so both 1 and "1" are accepted.
        var requestedVersion = flags.ContractVersion ?? contractVersion?.ToString();
        if (requestedVersion != null)
        {
            // ParseArgv only let digits through, so "01" parses to 1 and is accepted, while "2" or
            // a value beyond int range is denied.
            if (!int.TryParse(requestedVersion, out var parsedVersion) || parsedVersion != ContractVersion)
            {
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
            }
        }

        // Completion is handled before help and version, so --completion bash --help prints the
        // script.
        if (flags.Completion != null)
        {
            return Complete(store, flags, parsed.Command);
        }
        // An empty argv, or flags alone without --version, falls through to help.
        if (flags.Help || parsed.Command == "help" || (parsed.Command == null && !flags.Version))
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        }
        if (flags.Version || parsed.Command == "version")
        {
            return Succeed(store, flags, VersionDocument(store), $"{Executable} {Version} ({Contract}@{ContractVersion})\n", "version");
        }
        if (parsed.Command == "doctor")
        {
            return Succeed(store, flags, DoctorDocument(store), "dramenex-ext doctor: contract-only environment is healthy\n", "doctor");
        }
        if (parsed.Command == "check")
        {
            return Succeed(store, flags, CheckDocument(store), "dramenex-ext check: contract-only project check passed (guest not executed)\n", "check");
        }
        // A positional word is echoed as the diagnostic's command only if it matches SafeCommand.
        // For example, "-- --x" gives command null.
        if (parsed.Command != null && (ReservedCommands.Contains(parsed.Command) || !Commands.Contains(parsed.Command)))
        {
            return Deny(store, "unknown_command", "/argv", flags.Json, SafeCommand.IsMatch(parsed.Command) ? parsed.Command : null);
        }
        return Deny(store, "invalid_usage", "/argv", flags.Json);
    }

    /// <summary>
    /// Bool fields only ever become true; for the two string fields, the last occurrence wins when
    /// a flag repeats.
    /// </summary>
    private sealed class FlagState
    {
        public bool Help;
        public bool Version;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public string? Completion;
        public string? ContractVersion;
    }

    /// <summary>
    /// Ok false carries Code and Pointer for Deny. Command is the first positional seen so far, and
    /// Flag is the offending flag when it is safe to echo.
    /// </summary>
    private readonly record struct ParseResult(bool Ok, string? Code, string? Pointer, FlagState Flags, string? Command, string? Flag);

    private static ParseResult ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var rest = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var arg = argv[index];
            // Everything after "--" is positional even if it starts with a dash.
            if (arg == "--")
            {
                rest.AddRange(argv.Skip(index + 1));
                break;
            }
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                // Splits on the first '='. For example, "--completion=bash" gives key
                // "--completion" and value "bash", while "--completion=" gives the empty value "".
                var eq = arg.IndexOf('=');
                var key = eq == -1 ? arg : arg[..eq];
                var value = eq == -1 ? null : arg[(eq + 1)..];
                if (!LongFlags.TryGetValue(key, out var match))
                {
                    return new ParseResult(false, "unknown_flag", "/flags", flags, rest.FirstOrDefault(), SafeFlag.IsMatch(key) ? key : null);
                }
                if (match.BoolFlag)
                {
                    if (value != null)
                    {
                        return new ParseResult(false, "unknown_flag", "/flags", flags, rest.FirstOrDefault(), SafeFlag.IsMatch(key) ? key : null);
                    }
                    SetFlag(flags, match.Key, true);
                    continue;
                }
                // Without "=", the next argument is consumed as the value and skipped by the loop.
                // A missing value or one starting with '-' is invalid_usage; "--completion
                // --json", for instance, fails.
                var next = value ?? (index + 1 < argv.Length ? argv[index + 1] : null);
                if (value == null) index++;
                if (next == null || next.StartsWith('-'))
                {
                    return new ParseResult(false, "invalid_usage", "/flags", flags, rest.FirstOrDefault(), null);
                }
                var leak = ScanText(next);
                if (leak != null)
                {
                    return new ParseResult(false, leak, "/flags", flags, rest.FirstOrDefault(), null);
                }
                SetFlag(flags, match.Key, next);
                continue;
            }
            // A lone "-" has length 1 and so falls to the next branch, which is unknown_flag with
            // no flag echoed.
            if (arg.StartsWith('-') && arg.Length == 2)
            {
                if (!ShortFlags.TryGetValue(arg, out var key))
                {
                    return new ParseResult(false, "unknown_flag", "/flags", flags, rest.FirstOrDefault(), SafeShort.IsMatch(arg) ? arg : null);
                }
                SetFlag(flags, key, true);
                continue;
            }
            if (arg.StartsWith('-'))
            {
                return new ParseResult(false, "unknown_flag", "/flags", flags, rest.FirstOrDefault(), null);
            }
            rest.Add(arg);
        }

        // At most one positional command is allowed; "check doctor" is invalid_usage and reports
        // "check".
        if (rest.Count > 1)
        {
            return new ParseResult(false, "invalid_usage", "/argv", flags, rest.FirstOrDefault(), null);
        }
        var command = rest.FirstOrDefault();
        // The shell is validated only after the whole argv is read, so an unknown shell reports
        // the positional command even if it came later.
        if (flags.Completion != null && !CompletionShells.Contains(flags.Completion))
        {
            return new ParseResult(false, "invalid_completion_shell", "/flags/completion", flags, command, null);
        }
        // Only digits are allowed, so "-1" or "1.0" fail here before Execute compares the number.
        if (flags.ContractVersion != null && !Regex.IsMatch(flags.ContractVersion, "^[0-9]+$"))
        {
            return new ParseResult(false, "unknown_contract_version", "/contractVersion", flags, command, null);
        }
        return new ParseResult(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Unknown keys are ignored. The two string flags take value as a string, and the bool flags
    /// ignore it.
    /// </summary>
    private static void SetFlag(FlagState flags, string key, object value)
    {
        switch (key)
        {
            case "help": flags.Help = true; break;
            case "version": flags.Version = true; break;
            case "json": flags.Json = true; break;
            case "quiet": flags.Quiet = true; break;
            case "verbose": flags.Verbose = true; break;
            case "telemetry": flags.Telemetry = true; break;
            case "noTelemetry": flags.NoTelemetry = true; break;
            case "completion": flags.Completion = value as string; break;
            case "contractVersion": flags.ContractVersion = value as string; break;
        }
    }

    private static DramenexExtCliResult Complete(DramenexExtCliStore store, FlagState flags, string? command)
    {
        // The script cannot be null here, because ParseArgv already limited the shell to bash or
        // pwsh.
        var script = RenderCompletion(flags.Completion);
        var document = new JsonObject
        {
            ["command"] = "completion",
            ["commands"] = Arr(Commands),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-completion",
            ["exitCode"] = 0,
            ["flags"] = Arr(Flags),
            ["ok"] = true,
            ["script"] = script,
            ["shell"] = flags.Completion,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
        // A positional command given alongside --completion becomes the result's command. With
        // "check", quiet mode then blanks the script, because only help, version and completion
        // are exempt from quiet.
        return Succeed(store, flags, document, script!, command ?? "completion");
    }

    private static JsonObject HelpDocument(DramenexExtCliStore store)
    {
        return new JsonObject
        {
            ["aliases"] = new JsonObject { ["-V"] = "--version", ["-h"] = "--help", ["-j"] = "--json", ["-q"] = "--quiet", ["-v"] = "--verbose" },
            ["command"] = "help",
            ["commands"] = Arr(Commands),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["distribution"] = DistributionView(),
            ["documentKind"] = "dramenex-ext-help",
            ["exitCode"] = 0,
            ["flags"] = Arr(Flags),
            ["ok"] = true,
            ["paths"] = PathView(),
            ["reserved"] = Arr(ReservedCommands),
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
    }

    private static JsonObject VersionDocument(DramenexExtCliStore store)
    {
        return new JsonObject
        {
            ["command"] = "version",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["distribution"] = DistributionView(),
            ["documentKind"] = "dramenex-ext-version",
            ["executable"] = Executable,
            ["exitCode"] = 0,
            ["ok"] = true,
            ["paths"] = PathView(),
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["version"] = Version,
        };
    }

    private static JsonObject DoctorDocument(DramenexExtCliStore store)
    {
        return new JsonObject
        {
            ["command"] = "doctor",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-doctor",
            ["environment"] = new JsonObject { ["cache"] = CachePath, ["config"] = ConfigPath, ["rid"] = VirtualRid, ["runtime"] = Storage },
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["hostProcesses"] = 0,
            ["ok"] = true,
            ["paths"] = PathView(),
            ["shipping"] = ShippingStatus,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
    }

    private static JsonObject CheckDocument(DramenexExtCliStore store)
    {
        return new JsonObject
        {
            ["command"] = "check",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-check",
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["ok"] = true,
            ["paths"] = PathView(),
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
    }

    private static JsonObject DistributionView()
    {
        return new JsonObject
        {
            ["channels"] = Arr(DistributionChannels),
            ["executable"] = Executable,
            ["language"] = Language,
            ["project"] = ProjectName,
            ["shipping"] = ShippingStatus,
        };
    }

    private static JsonObject PathView()
    {
        return new JsonObject { ["cache"] = CachePath, ["config"] = ConfigPath };
    }

    private static JsonObject TelemetryView(DramenexExtCliStore store)
    {
        // Both fields mirror the same store flag, which is false unless --telemetry has been given
        // on this store.
        return new JsonObject { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn };
    }

    private static DramenexExtCliResult Succeed(DramenexExtCliStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        // The first pass turns the built object into text; parsing it back and canonicalizing
        // again makes the stored JSON come from parsed nodes, the same form EvaluateFixture
        // compares against.
        var canonical = Canonicalize(JsonNode.Parse(Canonicalize(document))!);
        using var parsed = JsonDocument.Parse(canonical);
        // Clone detaches the element from the JsonDocument that the using statement disposes.
        var json = parsed.RootElement.Clone();
        // JSON mode prints the canonical document; otherwise quiet blanks human output except for
        // help, version and completion.
        var stdout = flags.Json ? canonical + "\n" : (flags.Quiet && command is not ("help" or "version" or "completion") ? "" : humanStdout);
        if (!flags.Json && command == "completion")
        {
            stdout = humanStdout;
        }
        // Every non-empty stdout ends in exactly one newline appended if missing; empty output
        // stays empty.
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        // The diagnostic line appears only in human mode with --verbose. With both --quiet and
        // --verbose, the run was already denied earlier.
        var stderr = !flags.Json && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")} json={(flags.Json ? "true" : "false")}\n"
            : "";
        return Seal(new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, json, flags.Json, null, store.Storage, json), store);
    }

    private static DramenexExtCliResult Deny(
        DramenexExtCliStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null)
    {
        // For example, "unknown_flag" maps to 2, while an unlisted code such as one from a future
        // check maps to 1.
        var exitCode = ExitCodes.TryGetValue(code, out var value) ? value : 1;
        // Only cancellation gets its own status; every other denial reports "failed".
        var status = code == "cancelled" ? "cancelled" : "failed";
        var document = new JsonObject
        {
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["exitCode"] = exitCode,
            ["flag"] = JsonString(flag),
            ["ok"] = false,
            ["pointer"] = pointer,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
        var canonical = Canonicalize(JsonNode.Parse(Canonicalize(document))!);
        using var parsed = JsonDocument.Parse(canonical);
        var json = parsed.RootElement.Clone();
        // JSON mode puts the diagnostic document on stdout and leaves stderr empty. Human mode
        // writes only "dramenex-ext: <code>" to stderr.
        return Seal(new DramenexExtCliResult(
            false,
            status,
            code,
            exitCode,
            command,
            jsonMode ? canonical + "\n" : "",
            jsonMode ? "" : $"dramenex-ext: {code}\n",
            json,
            jsonMode,
            pointer,
            store.Storage,
            json), store);
    }

    /// <summary>
    /// Rescans the rendered stdout, stderr and JSON, then the result object itself. If anything
    /// sensitive appears, the whole result is replaced with a secret_in_cli diagnostic.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtCliStore store)
    {
        // The canonical JSON is included so the scan sees the JSON text exactly as it was
        // serialized into the result.
        var observed = $"{result.Stdout}\n{result.Stderr}\n{Canonicalize(JsonNode.Parse(result.Json.GetRawText())!)}";
        if (GuestViewExposesSensitiveMaterial(observed) || GuestViewExposesSensitiveMaterial(result))
        {
            var document = new JsonObject
            {
                ["code"] = "secret_in_cli",
                ["command"] = JsonString(null),
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["documentKind"] = "dramenex-ext-diagnostic",
                ["exitCode"] = ExitCodes["secret_in_cli"],
                ["flag"] = JsonString(null),
                ["ok"] = false,
                ["pointer"] = "/argv",
                ["status"] = "failed",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
            };
            // Built by a single Canonicalize call; the replacement does not go through Seal again.
            var canonical = Canonicalize(document);
            using var parsed = JsonDocument.Parse(canonical);
            // Stdout is empty even in JSON mode and the message goes to stderr, so the JSON-mode
            // split used by Deny does not apply to this result.
            return new DramenexExtCliResult(
                false,
                "failed",
                "secret_in_cli",
                ExitCodes["secret_in_cli"],
                result.Command,
                "",
                "dramenex-ext: secret_in_cli\n",
                parsed.RootElement.Clone(),
                result.JsonMode,
                "/argv",
                store.Storage,
                null);
        }
        return result;
    }

    private static bool ArgvIncludesJson(IEnumerable<string> argv)
    {
        // Exact token match only, used before parsing has established JSON mode.
        return argv.Contains("--json") || argv.Contains("-j");
    }

    /// <summary>
    /// Returns the code from the first argument that trips ScanText, in argv order.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var kind = ScanText(value);
            if (kind != null) return kind;
        }
        return null;
    }

    private static bool WalkSensitive(object? value)
    {
        switch (value)
        {
            case null:
                return false;
            case string text:
                return ScanText(text) != null;
            case JsonElement element:
                // The element is reparsed so the JsonNode cases below handle it; a JSON null
                // parses to null and counts as not sensitive.
                return WalkSensitive(JsonNode.Parse(element.GetRawText()));
            // Numeric and boolean values fail the string check and fall through to default, so
            // they never count as sensitive.
            case JsonNode node when node is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var textValue):
                return ScanText(textValue) != null;
            case JsonNode node when node is JsonArray array:
                return array.Any(WalkSensitive);
            case JsonNode node when node is JsonObject obj:
                return obj.Select(pair => pair.Value).Any(WalkSensitive);
            case DramenexExtCliResult result:
                // Code is scanned as well as the texts and JSON, though codes themselves contain
                // none of the scanned patterns.
                return WalkSensitive(result.Stdout) || WalkSensitive(result.Stderr) || WalkSensitive(result.Json)
                    || ScanText(result.Code ?? "") != null;
            default:
                return false;
        }
    }

    /// <summary>
    /// Checks run in order: secret, then private token, then host path. Text matching several
    /// reports the first; for example, "sk_live_x /tmp" gives secret_in_cli. Null and empty text
    /// are never flagged.
    /// </summary>
    private static string? ScanText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        if (text.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(text)) return "secret_in_cli";
        if (text.Contains(PrivateTokenCanary, StringComparison.Ordinal) || PrivateToken.IsMatch(text)) return "private_token_forbidden";
        if (text.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(text)) return "host_path_forbidden";
        return null;
    }

    private static bool LooksLikeHostPath(string value)
    {
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return false;
        if (Regex.IsMatch(value, "^https?://", RegexOptions.IgnoreCase)) return false;
        return HostPath.IsMatch(value) || Regex.IsMatch(value, "^[A-Za-z]:\\\\");
    }

    private static JsonNode JsonString(string? value)
    {
        // For null input, JsonValue.Create returns null and JsonNode.Parse("null") also yields
        // null, which a JsonObject stores as a JSON null.
        var node = JsonValue.Create(value);
        return node ?? JsonNode.Parse("null")!;
    }

    private static JsonArray Arr(IEnumerable<string> items)
    {
        var array = new JsonArray();
        foreach (var item in items) array.Add(item);
        return array;
    }

    /// <summary>
    /// Produces compact JSON with object keys sorted ordinally at every depth, and arrays keep
    /// their order. For example, {"b":1,"A":[2.0]} becomes {"A":[2],"b":1}, because uppercase sorts
    /// first.
    /// </summary>
    private static string Canonicalize(JsonNode value)
    {
        if (value == null) return "null";
        if (value is JsonValue scalar)
        {
            // The string test comes first, so a string "true" stays a quoted string rather than
            // becoming a boolean.
            if (scalar.TryGetValue<string>(out var text)) return JsonSerializer.Serialize(text, CanonicalOptions);
            if (scalar.TryGetValue<bool>(out var flag)) return flag ? "true" : "false";
            if (scalar.TryGetValue<long>(out var integral)) return integral.ToString(CultureInfo.InvariantCulture);
            // Doubles with no fractional part print as integers, so 2.0 becomes "2", while 2.5 is
            // serialized as a double.
            if (scalar.TryGetValue<double>(out var number) && scalar.GetValueKind() == JsonValueKind.Number)
            {
                if (number % 1 != 0) return JsonSerializer.Serialize(number, CanonicalOptions);
                return ((long)number).ToString(CultureInfo.InvariantCulture);
            }
            return scalar.ToJsonString(CanonicalOptions);
        }
        if (value is JsonArray array)
        {
            return "[" + string.Join(',', array.Select(Canonicalize)) + "]";
        }
        if (value is JsonObject obj)
        {
            // Ordinal ordering makes the output independent of culture, for example "Zeta" before
            // "alpha".
            var keys = obj.Select(pair => pair.Key).OrderBy(key => key, StringComparer.Ordinal).ToArray();
            return "{" + string.Join(',', keys.Select(key => JsonSerializer.Serialize(key, CanonicalOptions) + ":" + Canonicalize(obj[key]!))) + "}";
        }
        // Any other node type renders as "null".
        return "null";
    }
}
