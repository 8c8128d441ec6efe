/*
 * Implements a command-line gate that reports Go component support as blocked and denies every
 * request to select, template, shim or advertise it as anything else. Run forwards argv to
 * Execute, which scans for sensitive text, checks cancellation and storage, parses flags and
 * positionals, may hand off to DramenexExtNew or DramenexExtCli, and otherwise builds a help or
 * evaluation document. Every outcome is built by Succeed or Deny and then passed through Seal,
 * which replaces any output that leaks sensitive material. The store passed through all of these
 * calls carries shared state: telemetry opt-in, seeded files, the wizard and CLI sub-stores, and a
 * bounded invocation log. EvaluateFixture and ApplyDocument replay JSON fixtures through the same
 * path and compare the results.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Go hosted-component support gate (contract only).
/// </summary>
public static class DramenexExtGoSupport
{
    /// <summary>
    /// Contract identifier written into every help, evaluation and diagnostic document.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    /// <summary>
    /// Only accepted contract version; a version from the flag or the parameter that differs fails
    /// with unknown_contract_version.
    /// </summary>
    public const int ContractVersion = 1;
    /// <summary>
    /// documentKind of the evaluation document; help and diagnostics use other kinds.
    /// </summary>
    public const string Kind = "dramenex-ext-go-support";
    public const string HelpKind = "dramenex-ext-go-support-help";
    /// <summary>
    /// Storage mode the store must report; any other value is denied before argv is parsed.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// Marker values that ScanGoText matches exactly, in addition to its regex checks.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4006canaryNEVER";
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex4006private";
    public const string SdkPrefix = "dramenex-ext://sdk/go/";
    public const string TemplatePrefix = "dramenex-ext://sdk/go/template/";
    public const string LanguageName = "go";
    /// <summary>
    /// The only support label this gate ever reports or accepts in --label.
    /// </summary>
    public const string Label = "blocked";
    public const string Profile = "compat-pull-stream";

    /// <summary>
    /// Labels SupportLabelFor can return: Label by default, "preview" or "supported" once every
    /// artifact condition holds.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportLabels = new[] { Label, "preview", "supported" };
    /// <summary>
    /// Claims rejected by --label; Label itself is not listed here and is the only value that
    /// passes.
    /// </summary>
    public static readonly IReadOnlyList<string> ForbiddenClaims = new[] { "preview", "stable", "supported" };
    /// <summary>
    /// Known subcommands; "help" is accepted separately by ParseArgv and Execute.
    /// </summary>
    public static readonly IReadOnlyList<string> Subcommands = new[] { "advertise", "evaluate", "select", "shim", "template" };
    /// <summary>Allowed --profile values.</summary>
    public static readonly IReadOnlyList<string> Profiles = new[] { "compat", "compat-pull-stream", "native-async" };
    /// <summary>
    /// Long flags listed in the JSON help document; parsing uses LongFlags and ShortFlags, not this
    /// list.
    /// </summary>
    public static readonly IReadOnlyList<string> Flags = new[]
    {
        "--contract-version", "--help", "--json", "--label", "--language", "--no-telemetry",
        "--profile", "--quiet", "--shim", "--telemetry", "--verbose",
    };
    /// <summary>
    /// Block reason codes listed in help output; BlockReasons holds the matching details.
    /// </summary>
    public static readonly IReadOnlyList<string> ReasonCodes = new[]
    {
        "abi_incompatible", "toolchain_absent", "windows_wsl_absent",
    };
    /// <summary>
    /// Exit codes: 2 for usage and policy denials, 3 for version or storage, 4 for sensitive
    /// material, 130 for cancellation; codes missing here are looked up in DramenexExtCli.ExitCodes
    /// by ExitCodeFor.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2, ["unknown_flag"] = 2, ["invalid_usage"] = 2, ["quiet_verbose_conflict"] = 2,
        ["unsupported_matrix_cell"] = 2, ["go_component_blocked"] = 2, ["go_template_blocked"] = 2,
        ["shim_forbidden"] = 2, ["unsupported_support_claim"] = 2,
        ["unknown_contract_version"] = 3, ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4, ["host_path_forbidden"] = 4, ["private_token_forbidden"] = 4,
        ["cancelled"] = 130,
    };

    /// <summary>
    /// Ordinal sets built from the public lists so membership checks are case-sensitive.
    /// </summary>
    private static readonly HashSet<string> SubcommandSet = new(Subcommands, StringComparer.Ordinal);
    private static readonly HashSet<string> ProfileSet = new(Profiles, StringComparer.Ordinal);
    private static readonly HashSet<string> ForbiddenClaimSet = new(ForbiddenClaims, StringComparer.Ordinal);
    /// <summary>
    /// Maps each long flag to its FlagState key; Boolean true means the flag takes no value, and an
    /// inline "=value" on it is rejected.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true), ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true), ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true), ["--no-telemetry"] = ("noTelemetry", true),
        ["--shim"] = ("shim", true),
        ["--contract-version"] = ("contractVersion", false), ["--language"] = ("language", false),
        ["--label"] = ("label", false), ["--profile"] = ("profile", false),
    };
    /// <summary>
    /// Single-letter aliases; they are all boolean, so none of them can take a value.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help", ["-j"] = "json", ["-q"] = "quiet", ["-v"] = "verbose",
    };
    /// <summary>
    /// Rows for the "Gate options" section of RenderHelp, padded to a 26-character column.
    /// </summary>
    private static readonly (string Flag, string Semantics)[] FlagHelp =
    {
        ("--label <label>", "Claim blocked|preview|supported|stable (artifacts required)"),
        ("--language <lang>", "Must be go; selection fails closed"),
        ("--profile <profile>", "compat-pull-stream or native-async"),
        ("--shim", "Request an ABI/security shim (always denied)"),
    };
    private static readonly (string Flag, string Semantics)[] GlobalHelp =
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
    /// Each entry becomes one reasons item with code, detail and JSON pointer in the evaluation
    /// document.
    /// </summary>
    private static readonly (string Code, string Detail, string Pointer)[] BlockReasons =
    {
        ("abi_incompatible",
            "Required WIT worlds import broker APIs and export pull-stream or native-async " +
            "streams with cancellation. TinyGo/Go component tooling has no hosted artifact. " +
            "A process or core-wasm shim is forbidden.", "/wit"),
        ("toolchain_absent",
            "Pinned Go 1.24 + TinyGo >= 0.39 wasip2 + wit-bindgen-go were not proven; " +
            "go and tinygo were not spawned.", "/toolchain"),
        ("windows_wsl_absent",
            "No Windows or WSL TinyGo wasip2 component build or host proof exists for this lane.",
            "/builds"),
    };
    /// <summary>
    /// WIT worlds reported in the evaluation document; every entry has status abi_incompatible.
    /// </summary>
    private static readonly (string World, string Profile, bool Async, bool Broker, string Stream,
        string Cancellation, string Status)[] RequiredWorlds =
    {
        ("dramenex:llm/provider-compat@2.0.0", "compat-pull-stream", false, true, "pull-handle",
            "drop-or-cancel-handle", "abi_incompatible"),
        ("dramenex:llm/provider-async@2.0.0", "native-async", true, true, "wit-stream",
            "reader-drop", "abi_incompatible"),
        ("dramenex:storage/provider-compat@2.0.0", "compat-pull-stream", false, true, "pull-handle",
            "drop-or-cancel-handle", "abi_incompatible"),
        ("dramenex:storage/provider-async@2.0.0", "native-async", true, true, "wit-stream",
            "reader-drop", "abi_incompatible"),
        ("dramenex:events/handler@1.0.0", "compat-pull-stream", false, true, "none", "unproven",
            "abi_incompatible"),
    };

    /// <summary>
    /// Unknown long flags are echoed back only when they match this shape: "--", a lowercase
    /// letter, then up to 63 lowercase letters, digits or hyphens.
    /// </summary>
    private static readonly Regex SafeFlag = new(@"^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Unknown short flags are echoed only when they are a dash plus one ASCII letter.
    /// </summary>
    private static readonly Regex SafeShort = new(@"^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Substring checks, so the patterns match anywhere in the text; "bearer" must be followed by
    /// whitespace.
    /// </summary>
    private static readonly Regex PrivateToken = new(@"ntcmd_|github_pat_|bearer\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SecretMaterial = new(@"sk_live_|sk_test_", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A null storage is passed straight to the store constructor, which decides the default.
    /// </summary>
    public static DramenexExtGoSupportStore CreateStore(string? storage = null) =>
        new(storage);

    /// <summary>
    /// Strips leading slashes only, so SdkRoot("/a/b") returns SdkPrefix + "a/b" and SdkRoot()
    /// returns SdkPrefix.
    /// </summary>
    public static string SdkRoot(string relative = "") => SdkPrefix + relative.TrimStart('/');

    /// <summary>
    /// Derives a support label from artifact evidence; the evaluation path calls it with every
    /// default and so gets Label.
    /// </summary>
    public static string? SupportLabelFor(
        bool hosted = false,
        bool built = false,
        bool cancelled = false,
        bool packaged = false,
        long? artifactBytes = null,
        bool stable = false)
    {
        // All four flags must be true and artifactBytes must be present and positive: null, 0 or
        // -5 keeps the result at Label.
        if (!hosted || !built || !cancelled || !packaged || artifactBytes is not > 0)
        {
            return Label;
        }

        // With every condition met, stable picks "supported"; otherwise the result is "preview".
        return stable ? "supported" : "preview";
    }

    /// <summary>
    /// Returns the first matching diagnostic code for a text, checked in a fixed order (secrets,
    /// then private tokens, then host paths), or null when nothing matches.
    /// </summary>
    public static string? ScanGoText(string raw)
    {
        // Null or empty input is never flagged.
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        // Secret checks run first, so text that is both a secret and a host path reports
        // secret_in_cli.
        if (raw.Contains(SecretCanary, StringComparison.Ordinal) || raw.Contains("sk_live_dramenex4001canaryNEVER", StringComparison.Ordinal) || SecretMaterial.IsMatch(raw))
        {
            return "secret_in_cli";
        }

        if (raw.Contains(PrivateTokenCanary, StringComparison.Ordinal) || raw.Contains("ntcmd_dramenex4002private", StringComparison.Ordinal) || PrivateToken.IsMatch(raw))
        {
            return "private_token_forbidden";
        }

        if (raw.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(raw))
        {
            return "host_path_forbidden";
        }

        return null;
    }

    /// <summary>
    /// Convenience overload that creates a fresh store, so no telemetry choice or log carries over
    /// between calls.
    /// </summary>
    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null) =>
        Run(CreateStore(storage), argv, cancelled, contractVersion);

    /// <summary>
    /// Shared entry point: runs one invocation against the store and records it in the store's
    /// invocation log.
    /// </summary>
    public static DramenexExtCliResult Run(DramenexExtGoSupportStore store, IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
    {
        // Null argv items become empty strings so later string operations never see null.
        var argvArray = argv.Select(item => item ?? "").ToArray();
        var result = Execute(store, argvArray, cancelled, contractVersion);
        // Every result is logged, including denials and delegated runs, with command, ok, code,
        // exit code and JSON mode.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        const int invocationLog = 32;
        // Keeps at most 32 entries; after the 33rd call the oldest entry is dropped.
        if (store.Invocations.Count > invocationLog)
        {
            store.Invocations.RemoveAt(0);
        }

        return result;
    }

    /// <summary>
    /// Builds the human help text, with flag names left-aligned in a 26-character column.
    /// </summary>
    public static string RenderHelp()
    {
        var flags = string.Join('\n', FlagHelp.Select(item => "  " + item.Flag.PadRight(26) + item.Semantics));
        var global = string.Join('\n', GlobalHelp.Select(item => "  " + item.Flag.PadRight(26) + item.Semantics));
        // The wizard line lists DramenexExtNew.LanguagesUnavailable at render time, so it follows
        // that class's list.
        return string.Join('\n', new[]
        {
            "dramenex-ext go-support - honest Go component support gate (contract-only)",
            "",
            "Usage:",
            "  dramenex-ext go-support [evaluate]",
            "  dramenex-ext go-support select --language go",
            "  dramenex-ext go-support template",
            "  dramenex-ext go-support advertise --label <blocked|preview|supported|stable>",
            "",
            "Go is blocked. No experimental template is emitted. The 40-02 wizard keeps go hidden.",
            "Pinned toolchain is not spawned: Go 1.24, TinyGo >= 0.39 wasip2, wit-bindgen-go.",
            "Required WIT worlds need broker imports, pull-stream or native-async streams, and cancellation.",
            "No ABI or security shim is offered.",
            "",
            "Gate options:",
            flags,
            "",
            "Global options:",
            global,
            "",
            "Label: " + Label,
            "Reasons: " + string.Join(", ", ReasonCodes),
            "Unavailable wizard languages: " + string.Join(", ", DramenexExtNew.LanguagesUnavailable),
            "",
        });
    }

    /// <summary>
    /// Runs a fixture document and compares the result with its optional "expected" object; Ok is
    /// true only when no field differed.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Diffs, bool Ok) EvaluateFixture(
        JsonElement document,
        DramenexExtGoSupportStore? store = null)
    {
        // Without a caller store each fixture runs in isolation.
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var diffs = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            // Each expected field is compared only when present, so a fixture can check a subset.
            if (expected.TryGetProperty("ok", out var okElement) && result.Ok != okElement.GetBoolean())
            {
                diffs.Add("ok");
            }

            if (expected.TryGetProperty("code", out var codeElement))
            {
                // A JSON null or undefined expected code means the result must have no code.
                string? code = codeElement.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : codeElement.GetString();
                if (result.Code != code)
                {
                    diffs.Add("code");
                }
            }

            if (expected.TryGetProperty("exitCode", out var exitElement) && result.ExitCode != exitElement.GetInt32())
            {
                diffs.Add("exitCode");
            }

            if (expected.TryGetProperty("command", out var commandElement) && result.Command != commandElement.GetString())
            {
                diffs.Add("command");
            }

            if (expected.TryGetProperty("status", out var statusElement) && result.Status != statusElement.GetString())
            {
                diffs.Add("status");
            }

            // JSON is compared after canonicalizing both sides, so key order and formatting
            // differences do not count.
            var jsonMatches = expected.TryGetProperty("json", out var jsonElement)
                              && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)
                              == DramenexExtCli.CanonicalJson(JsonNode.Parse(jsonElement.GetRawText())!);
            if (expected.TryGetProperty("json", out _) && !jsonMatches)
            {
                diffs.Add("json");
            }

            // A stdout mismatch is ignored when the JSON already matched, because JSON-mode stdout
            // is the canonical JSON plus a newline.
            if (expected.TryGetProperty("stdout", out var stdoutElement) && result.Stdout != stdoutElement.GetString() && !jsonMatches)
            {
                diffs.Add("stdout");
            }
        }

        return (result, diffs, diffs.Count == 0);
    }

    /// <summary>
    /// Turns a fixture element into a Run call; a "commands" array runs each entry in order against
    /// the same store.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtGoSupportStore store)
    {
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commandsElement)
                                                        && commandsElement.ValueKind == JsonValueKind.Array)
        {
            // Every command runs on the same store, so telemetry and seeded files from earlier
            // commands affect later ones, and only the last result is returned.
            DramenexExtCliResult? last = null;
            foreach (var sequence in commandsElement.EnumerateArray())
            {
                last = ApplyDocument(sequence, store);
            }

            // An empty commands array yields an invalid_usage denial in human mode.
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        // Seed files are written before argv runs and overwrite files of the same name; seeds are
        // read only when there is no commands array.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("seed", out var seedElement)
                                                       && seedElement.ValueKind == JsonValueKind.Object
                                                       && seedElement.TryGetProperty("files", out var files)
                                                       && files.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in files.EnumerateObject())
            {
                store.Files[property.Name] = property.Value.GetString() ?? "";
            }
        }

        // A missing argv yields an empty argument list, which Execute treats as the default
        // evaluate subcommand.
        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvElement)
            && argvElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in argvElement.EnumerateArray())
            {
                argv.Add(item.GetString() ?? "");
            }
        }

        var cancelled = document.ValueKind == JsonValueKind.Object
                        && document.TryGetProperty("cancelled", out var cancelElement)
                        && cancelElement.ValueKind == JsonValueKind.True;
        object? version = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var versionElement))
        {
            // A numeric contractVersion becomes an int; any other kind is read as a string and
            // parsed later in Execute.
            version = versionElement.ValueKind == JsonValueKind.Number ? versionElement.GetInt32() : versionElement.GetString();
        }

        return Run(store, argv, cancelled, version);
    }

    /// <summary>
    /// Applies the checks in a fixed order, so earlier checks decide the code when several apply:
    /// sensitive argv, cancellation, storage, parse errors, delegation, then flag and subcommand
    /// rules.
    /// </summary>
    private static DramenexExtCliResult Execute(DramenexExtGoSupportStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        // Raw argv is scanned before parsing, so sensitive text is caught even after "--" or
        // inside a positional.
        var code = ScanValues(argv);
        if (code is not null)
        {
            // Before parsing, JSON mode is decided by an exact "--json" or "-j" token anywhere in
            // argv.
            return Deny(store, code, "/argv", ArgvIncludesJson(argv));
        }

        if (cancelled)
        {
            return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        }

        if (store.Storage != Storage)
        {
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));
        }

        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.Flags.Json, parsed.Command, parsed.Flag);
        }

        // Delegated runs pass the original argv and use the store's own wizard or CLI sub-store;
        // their results skip Seal here.
        if (parsed.Delegate == "new")
        {
            return DramenexExtNew.Run(store.Wizard, argv, cancelled, contractVersion);
        }

        if (parsed.Delegate == "cli")
        {
            return DramenexExtCli.Run(store.Cli, argv, cancelled, contractVersion);
        }

        var flags = parsed.Flags;
        // Quiet and verbose together are rejected before any output is chosen.
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, "go-support");
        }

        if (flags.Telemetry)
        {
            store.TelemetryOptIn = true;
        }

        // No-telemetry is applied after telemetry, so passing both leaves telemetry off.
        if (flags.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }

        // The --contract-version flag takes precedence over the parameter.
        var version = flags.ContractVersion ?? contractVersion;
        if (version is not null)
        {
            // A non-int value goes through int.TryParse; text that does not parse becomes
            // int.MinValue, which never equals ContractVersion.
            int number = version switch
            {
                int item => item,
                _ => int.TryParse(version.ToString(), out var parsedNumber) ? parsedNumber : int.MinValue,
            };
            if (number != ContractVersion)
            {
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, "go-support");
            }
        }

        // Help is checked before any gate denial, so "shim --help" prints help instead of
        // shim_forbidden.
        if (flags.Help || parsed.Subcommand == "help")
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "go-support");
        }

        if (flags.Shim || parsed.Subcommand == "shim")
        {
            // The flag is echoed only when --shim was given; the bare "shim" subcommand reports no
            // flag.
            return Deny(store, "shim_forbidden", "/shim", flags.Json, "go-support", flags.Shim ? "--shim" : null);
        }

        if (flags.Language is not null && flags.Language != LanguageName)
        {
            return Deny(store, "unsupported_matrix_cell", "/language", flags.Json, "go-support");
        }

        // "compat" passes this check but is reported as the default profile in the evaluation
        // document.
        if (flags.Profile is not null && !ProfileSet.Contains(flags.Profile))
        {
            return Deny(store, "unsupported_matrix_cell", "/profile", flags.Json, "go-support");
        }

        // With no subcommand the gate evaluates.
        var sub = parsed.Subcommand ?? "evaluate";
        if (sub == "select")
        {
            return Deny(store, "go_component_blocked", "/language", flags.Json, "go-support");
        }

        if (sub == "template")
        {
            return Deny(store, "go_template_blocked", "/template", flags.Json, "go-support");
        }

        if (sub == "advertise")
        {
            // Advertise without --label is treated as a "supported" claim and denied; only --label
            // blocked passes.
            var label = flags.Label ?? "supported";
            if (ForbiddenClaimSet.Contains(label) || label != Label)
            {
                return Deny(store, "unsupported_support_claim", "/label", flags.Json, "go-support");
            }
        }
        else if (sub != "evaluate")
        {
            return Deny(store, "unknown_command", "/subcommand", flags.Json, parsed.Subcommand);
        }

        // Evaluate also validates a given label, so "evaluate --label preview" is denied the same
        // way.
        if (flags.Label is not null)
        {
            if (ForbiddenClaimSet.Contains(flags.Label) || flags.Label != Label)
            {
                return Deny(store, "unsupported_support_claim", "/label", flags.Json, "go-support");
            }
        }

        // SupportLabelFor with all defaults yields Label, so this passes while that method's rule
        // holds.
        if (SupportLabelFor() != Label)
        {
            return Deny(store, "unsupported_support_claim", "/label", flags.Json, "go-support");
        }

        // Probing the wizard adds the wizard's reply for Go to the evaluation document.
        var wizard = ProbeWizard(store);
        var document = EvaluationDocument(store, wizard, flags.Profile);
        return Succeed(store, flags, document, RenderEvaluateHuman(), "go-support");
    }

    /// <summary>
    /// Runs the wizard non-interactively in JSON mode for a Go package on the store's wizard state
    /// and keeps only its code, exit code and ok.
    /// </summary>
    private static JsonObject ProbeWizard(DramenexExtGoSupportStore store)
    {
        var result = DramenexExtNew.Run(store.Wizard, ["--json", "new", "--non-interactive", "--kind", "llmProviders",
            "--package-id", "dev.example.go-blocked", "--language", LanguageName]);
        return new JsonObject
        {
            ["code"] = JsonString(result.Code),
            ["exitCode"] = result.ExitCode,
            ["hidden"] = true,
            ["language"] = LanguageName,
            ["ok"] = result.Ok,
        };
    }

    /// <summary>
    /// Builds the success document for evaluate; everything except telemetry, profile and the
    /// wizard probe is fixed.
    /// </summary>
    private static JsonObject EvaluationDocument(DramenexExtGoSupportStore store, JsonObject wizard, string? profile)
    {
        var reasons = new JsonArray();
        foreach (var item in BlockReasons)
        {
            reasons.Add(new JsonObject
            {
                ["code"] = item.Code,
                ["detail"] = item.Detail,
                ["pointer"] = item.Pointer,
            });
        }

        var worlds = new JsonArray();
        foreach (var item in RequiredWorlds)
        {
            worlds.Add(new JsonObject
            {
                ["async"] = item.Async,
                ["broker"] = item.Broker,
                ["cancellation"] = item.Cancellation,
                ["profile"] = item.Profile,
                ["status"] = item.Status,
                ["stream"] = item.Stream,
                ["world"] = item.World,
            });
        }

        // artifactBytes is written as JSON null through JsonString.
        return new JsonObject
        {
            ["artifactBytes"] = JsonString(null),
            ["built"] = false,
            ["cancelled"] = false,
            ["command"] = "go-support",
            ["compatibility"] = new JsonObject
            {
                ["async"] = "abi_incompatible", ["broker"] = "abi_incompatible", ["cancellation"] = "abi_incompatible",
                ["size"] = "unmeasured", ["stream"] = "abi_incompatible",
            },
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = Kind,
            ["experimentalTemplate"] = false,
            ["exitCode"] = 0,
            ["hosted"] = false,
            ["label"] = Label,
            ["language"] = LanguageName,
            ["ok"] = true,
            ["packaged"] = false,
            ["paths"] = new JsonObject
            {
                ["cache"] = "dramenex-ext://cache/index.json",
                ["config"] = "dramenex-ext://config/user.json",
                ["sdk"] = SdkPrefix,
                ["template"] = TemplatePrefix,
            },
            ["pinnedToolchain"] = new JsonObject
            {
                ["bindgen"] = "go.bytecodealliance.org/cmd/wit-bindgen-go",
                [LanguageName] = "1.24", ["host"] = "wasmtime 48.0.2", ["status"] = "toolchain_absent",
                ["target"] = "wasip2", ["tinygo"] = ">=0.39",
            },
            ["profile"] = profile == "native-async" ? "native-async" : Profile,
            ["reasons"] = reasons,
            ["shim"] = "forbidden",
            ["spawnedToolchain"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["templateCreated"] = false,
            ["windows"] = false,
            ["wizard"] = wizard,
            ["wizardHidden"] = true,
            ["worlds"] = worlds,
            ["wsl"] = false,
        };
    }

    /// <summary>
    /// JSON form of help, carrying the same flag, reason and subcommand lists as RenderHelp plus
    /// the current telemetry state.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtGoSupportStore store)
    {
        return new JsonObject
        {
            ["command"] = "go-support",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = HelpKind,
            ["experimentalTemplate"] = false,
            ["exitCode"] = 0,
            ["flags"] = Arr(Flags),
            ["label"] = Label,
            ["language"] = LanguageName,
            ["ok"] = true,
            ["paths"] = new JsonObject
            {
                ["cache"] = "dramenex-ext://cache/index.json",
                ["config"] = "dramenex-ext://config/user.json",
                ["sdk"] = SdkPrefix,
                ["template"] = TemplatePrefix,
            },
            ["reasons"] = Arr(ReasonCodes),
            ["status"] = "ok",
            ["storage"] = Storage,
            ["subcommands"] = Arr(Subcommands),
            ["telemetry"] = TelemetryView(store),
            ["wizardHidden"] = true,
        };
    }

    /// <summary>
    /// Human stdout for a successful evaluate; the JSON document carries the details.
    /// </summary>
    private static string RenderEvaluateHuman()
    {
        return string.Join('\n', new[]
        {
            "dramenex-ext go-support: blocked",
            "reasons: " + string.Join(", ", ReasonCodes),
            "template: not created",
            "wizard: hidden",
            "",
        });
    }

    /// <summary>
    /// Flag values collected by ParseArgv; repeating a flag keeps the last value.
    /// </summary>
    private sealed class FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public bool Shim;
        /// <summary>
        /// Kept as text; ParseArgv requires digits only before Execute compares it as a number.
        /// </summary>
        public string? ContractVersion;
        public string? Language;
        public string? Label;
        public string? Profile;
    }

    /// <summary>
    /// Parse outcome: Code and Pointer are set on failure, Flag is the echo-safe flag name, and
    /// Delegate is "new", "cli" or null.
    /// </summary>
    private readonly record struct ParseResult(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState Flags,
        string? Command,
        string? Flag,
        string? Subcommand,
        string? Delegate);

    /// <summary>
    /// Walks argv once, filling FlagState and collecting positionals; the first error ends parsing
    /// and returns the flags read so far.
    /// </summary>
    private static ParseResult ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var token = argv[index];
            // "--" ends flag parsing, and every later token becomes a positional, even ones
            // starting with "-".
            if (token == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }

            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                // Supports "--key=value"; for "--label=blocked" the key is "--label" and the
                // inline value is "blocked".
                var eq = token.IndexOf('=');
                var key = eq == -1 ? token : token[..eq];
                var inline = eq == -1 ? null : token[(eq + 1)..];
                if (!LongFlags.TryGetValue(key, out var flag))
                {
                    return new ParseResult(false, "unknown_flag", "/flags", flags, CommandOf(positionals),
                        SafeFlag.IsMatch(key) ? key : null, null, null);
                }

                if (flag.Boolean)
                {
                    // "--json=true" is rejected as unknown_flag because boolean flags take no
                    // value.
                    if (inline is not null)
                    {
                        return new ParseResult(false, "unknown_flag", "/flags", flags, CommandOf(positionals),
                            SafeFlag.IsMatch(key) ? key : null, null, null);
                    }

                    SetBoolean(flags, flag.Key);
                    continue;
                }

                // Without an inline value the next token is consumed, so "--label blocked" skips
                // past "blocked".
                var value = inline ?? (index + 1 < argv.Length ? argv[index + 1] : null);
                if (inline is null)
                {
                    index++;
                }

                // A missing value or one that looks like a flag fails: "--label --json" gives
                // invalid_usage.
                if (value is null || value.StartsWith('-'))
                {
                    return new ParseResult(false, "invalid_usage", "/flags", flags, CommandOf(positionals), null, null, null);
                }

                // Flag values get their own scan so the denial points at /flags.
                var code = ScanGoText(value);
                if (code is not null)
                {
                    return new ParseResult(false, code, "/flags", flags, CommandOf(positionals), null, null, null);
                }

                SetValue(flags, flag.Key, value);
                continue;
            }

            // Two-character dash tokens are short flags; "-x" is unknown_flag and is echoed
            // because it matches SafeShort.
            if (token.StartsWith('-') && token.Length == 2)
            {
                if (!ShortFlags.TryGetValue(token, out var shortKey))
                {
                    return new ParseResult(false, "unknown_flag", "/flags", flags, CommandOf(positionals),
                        SafeShort.IsMatch(token) ? token : null, null, null);
                }

                SetBoolean(flags, shortKey);
                continue;
            }

            // Longer single-dash tokens such as "-abc" are rejected without echoing the token.
            if (token.StartsWith('-'))
            {
                return new ParseResult(false, "unknown_flag", "/flags", flags, CommandOf(positionals), null, null, null);
            }

            positionals.Add(token);
        }

        // At most two positionals: "go-support" plus one subcommand.
        if (positionals.Count > 2)
        {
            return new ParseResult(false, "invalid_usage", "/argv", flags, CommandOf(positionals), null, null, null);
        }

        var first = positionals.Count > 0 ? positionals[0] : null;
        var second = positionals.Count > 1 ? positionals[1] : null;
        // "new" hands the whole argv to the wizard.
        if (first == "new")
        {
            return new ParseResult(true, null, null, flags, "new", null, null, "new");
        }

        // A first positional that is not go-support, a subcommand or help is treated as another
        // CLI command and forwarded.
        if (first is not null && first != "go-support" && !SubcommandSet.Contains(first) && first != "help")
        {
            return new ParseResult(true, null, null, flags, first, null, null, "cli");
        }

        // The subcommand is the second positional after "go-support", otherwise the first one.
        string? maybeSub = null;
        if (first == "go-support")
        {
            maybeSub = second;
        }
        else if (first is not null)
        {
            maybeSub = first;
        }

        // "go-support bogus" fails here with the unknown name as both command and subcommand.
        if (maybeSub is not null && !SubcommandSet.Contains(maybeSub) && maybeSub != "help")
        {
            return new ParseResult(false, "unknown_command", "/subcommand", flags, maybeSub, null, maybeSub, null);
        }

        // Only digits are accepted, so "--contract-version 1.0" fails here before the numeric
        // comparison.
        if (flags.ContractVersion is not null && !Regex.IsMatch(flags.ContractVersion, "^[0-9]+$"))
        {
            return new ParseResult(false, "unknown_contract_version", "/contractVersion", flags, "go-support", null, null, null);
        }

        return new ParseResult(true, null, null, flags, "go-support", null, maybeSub, null);
    }

    /// <summary>
    /// Returns the first positional, or "go-support" when there is none.
    /// </summary>
    private static string? CommandOf(List<string> positionals) => positionals.Count > 0 && positionals[0] == "go-support" ? "go-support" : positionals.Count > 0 ? positionals[0] : "go-support";

    /// <summary>
    /// Unknown keys are ignored; keys come only from LongFlags and ShortFlags.
    /// </summary>
    private static void SetBoolean(FlagState flags, string key)
    {
        switch (key)
        {
            case "help": flags.Help = true; break;
            case "json": flags.Json = true; break;
            case "quiet": flags.Quiet = true; break;
            case "verbose": flags.Verbose = true; break;
            case "telemetry": flags.Telemetry = true; break;
            case "noTelemetry": flags.NoTelemetry = true; break;
            case "shim": flags.Shim = true; break;
        }
    }

    private static void SetValue(FlagState flags, string key, string value)
    {
        switch (key)
        {
            case "contractVersion": flags.ContractVersion = value; break;
            case "language": flags.Language = value; break;
            case "label": flags.Label = value; break;
            case "profile": flags.Profile = value; break;
        }
    }

    /// <summary>
    /// Builds a success result: canonical JSON, and stdout chosen by mode (JSON, empty when quiet,
    /// or human text), then passed through Seal.
    /// </summary>
    private static DramenexExtCliResult Succeed(DramenexExtGoSupportStore store, FlagState flags, JsonObject document, string humanStdout, string? command)
    {
        // Canonicalizes, reparses and canonicalizes again so the text is stable, then clones the
        // root element so it outlives the disposed JsonDocument.
        var json = DramenexExtCli.CanonicalJson(JsonNode.Parse(DramenexExtCli.CanonicalJson(document))!);
        using var parsed = JsonDocument.Parse(json);
        var clone = parsed.RootElement.Clone();
        var jsonMode = flags.Json;
        var stdout = jsonMode ? json + "\n" : flags.Quiet ? "" : humanStdout;
        // Non-empty stdout always ends in a newline.
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
        {
            stdout += "\n";
        }

        // The verbose line appears only in human, non-quiet mode.
        var stderr = !jsonMode && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")} json={(jsonMode ? "true" : "false")}\n"
            : "";
        return Seal(new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, clone, jsonMode, null, store.Storage, clone), store);
    }

    /// <summary>
    /// Builds a failure diagnostic; JSON mode writes the document to stdout, while human mode
    /// writes only "dramenex-ext: &lt;code&gt;" to stderr.
    /// </summary>
    private static DramenexExtCliResult Deny(DramenexExtGoSupportStore store, string code, string pointer, bool jsonMode, string? command = null, string? flag = null)
    {
        var exitCode = ExitCodeFor(code);
        // Only cancellation gets its own status; every other denial is "failed".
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
        var json = DramenexExtCli.CanonicalJson(document);
        var parsed = DramenexExtCli.CanonicalJson(JsonNode.Parse(json)!);
        using var parsedJson = JsonDocument.Parse(parsed);
        var jsonElement = parsedJson.RootElement.Clone();
        // The document reports the Storage constant, while the result carries the store's actual
        // storage value.
        return Seal(new DramenexExtCliResult(false, status, code, exitCode, command,
            jsonMode ? parsed + "\n" : "",
            jsonMode ? "" : "dramenex-ext: " + code + "\n",
            jsonElement, jsonMode, pointer, store.Storage, jsonElement), store);
    }

    /// <summary>
    /// Final output check: stdout, stderr and the canonical JSON are joined and scanned together,
    /// and a hit replaces the whole result with a secret_in_cli diagnostic.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtGoSupportStore store)
    {
        var aggregate = result.Stdout + "\n" + result.Stderr + "\n" + DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!);
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(aggregate) || ScanGoText(aggregate) is not null)
        {
            var document = new JsonObject
            {
                ["code"] = "secret_in_cli",
                ["command"] = JsonString(null),
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["documentKind"] = "dramenex-ext-diagnostic",
                ["exitCode"] = DramenexExtCli.ExitCodes["secret_in_cli"],
                ["flag"] = JsonString(null),
                ["ok"] = false,
                ["pointer"] = "/argv",
                ["status"] = "failed",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
            };
            var json = DramenexExtCli.CanonicalJson(document);
            using var parsed = JsonDocument.Parse(json);
            var jsonElement = parsed.RootElement.Clone();
            // The replacement keeps the command and JSON mode but clears stdout, so no part of the
            // rejected output is emitted.
            return new DramenexExtCliResult(false, "failed", "secret_in_cli", DramenexExtCli.ExitCodes["secret_in_cli"],
                result.Command, "", "dramenex-ext: secret_in_cli\n", jsonElement, result.JsonMode, "/argv", store.Storage, null);
        }

        return result;
    }

    /// <summary>
    /// enabled and optIn both mirror the store's opt-in flag.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtGoSupportStore store) => new()
    {
        ["enabled"] = store.TelemetryOptIn,
        ["optIn"] = store.TelemetryOptIn,
    };

    /// <summary>
    /// Looks up this gate's codes first, then DramenexExtCli's, and falls back to 1 for codes in
    /// neither.
    /// </summary>
    private static int ExitCodeFor(string code) => ExitCodes.TryGetValue(code, out var value) ? value : DramenexExtCli.ExitCodes.TryGetValue(code, out var cliValue) ? cliValue : 1;

    /// <summary>
    /// Checks exact tokens only, so "--json=x" does not count.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Contains("--json") || argv.Contains("-j");

    /// <summary>
    /// Returns the code for the first value that ScanGoText flags, or null.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var code = ScanGoText(value);
            if (code is not null)
            {
                return code;
            }
        }

        return null;
    }

    private static bool LooksLikeHostPath(string value)
    {
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal))
        {
            return false;
        }

        if (Regex.IsMatch(value, "^https?://", RegexOptions.IgnoreCase))
        {
            return false;
        }

        return HostPath.IsMatch(value) || Regex.IsMatch(value, "^[A-Za-z]:\\\\");
    }

    /// <summary>
    /// Produces a JSON null node for null so the property is present in the output with value null.
    /// </summary>
    private static JsonNode JsonString(string? value) => value is null ? JsonNode.Parse("null")! : JsonValue.Create(value)!;
    private static JsonArray Arr(IEnumerable<string> items) { var array = new JsonArray(); foreach (var item in items) array.Add(item); return array; }
}
