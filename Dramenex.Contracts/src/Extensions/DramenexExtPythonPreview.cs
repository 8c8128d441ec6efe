/*
 * Runs the python-preview command of the extension CLI entirely in memory, against a store object
 * that holds a virtual file tree, toolchain presence flags, telemetry opt-in and a short
 * invocation log shared across calls. Run hands argv and optional answers JSON to Execute, which
 * applies an ordered series of gates: text scan, cancellation, storage, routing, parsing, flag
 * conflicts, contract version, stable claim, help, answer resolution, opt-in and componentize
 * block. Only then does it build a template tree, rescan it, check collisions and write files.
 * Results built here go through Succeed or Deny and then Seal. EvaluateFixture and ApplyDocument
 * replay JSON fixture documents against a store and compare outcomes.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Stateless apart from its static tables; all mutable state lives in the
/// DramenexExtPythonPreviewStore passed to Run, so two stores never see each other's files or
/// telemetry choice.
/// </summary>
public static class DramenexExtPythonPreview
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-python-preview";
    /// <summary>
    /// Execute denies with unsupported_storage whenever store.Storage differs from this exact
    /// value, before any parsing happens.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// These three exact substrings are rejected by ScanPythonPreviewText, each with its own error
    /// code, wherever they appear in argv, answers, generated files or final output.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4005canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex4005private";
    /// <summary>
    /// Every output root and every generated file key must start with this prefix; ResolveAnswers
    /// checks the root and BuildTemplate rechecks each key.
    /// </summary>
    public const string SdkPrefix = "dramenex-ext://sdk/python/";
    public const string DocumentKind = "dramenex-ext-python-preview";
    public const string HelpKind = "dramenex-ext-python-preview-help";
    public const string CommandName = "python-preview";
    public const string LanguageName = "python";
    public const string Support = "preview";
    /// <summary>
    /// Reported as the missing command in every componentize block regardless of the toolchain
    /// reason, and used as the command name in ToolchainView.
    /// </summary>
    public const string MissingCommand = "componentize-py";
    /// <summary>
    /// Used when neither answers nor flags give a package id; PublisherFrom then yields
    /// "dev.example" and the default event becomes "dev.example.python-preview.changed".
    /// </summary>
    public const string DefaultPackage = "dev.example.python-preview";

    /// <summary>
    /// Allowed kinds and also the default set when none are requested; they are listed in ordinal
    /// order, so the default matches what UniqueSorted would produce for the same values.
    /// </summary>
    public static readonly IReadOnlyList<string> Kinds = new[]
    {
        "backgroundServices",
        "llmProviders",
        "tools",
    };

    /// <summary>
    /// Exact-match license ids; ResolveAnswers defaults to MIT and compares ordinally, so "mit" is
    /// rejected.
    /// </summary>
    public static readonly IReadOnlyList<string> Licenses = new[]
    {
        "Apache-2.0",
        "ISC",
        "MIT",
        "Unlicense",
    };

    /// <summary>
    /// Published in the help JSON only; parsing is driven by LongFlags, whose 22 keys are the same
    /// names as this sorted list, so both must change together.
    /// </summary>
    public static readonly IReadOnlyList<string> Flags = new[]
    {
        "--componentize",
        "--config-id",
        "--contract-version",
        "--dry-run",
        "--event",
        "--force",
        "--help",
        "--json",
        "--kind",
        "--language",
        "--license",
        "--name",
        "--no-telemetry",
        "--opt-in",
        "--output",
        "--package-id",
        "--publisher",
        "--quiet",
        "--stable",
        "--support",
        "--telemetry",
        "--verbose",
    };

    /// <summary>
    /// Because a JsonNode can have only one parent, every document that embeds this object takes a
    /// DeepClone; adding the shared instance directly would throw on the second use.
    /// </summary>
    public static readonly JsonObject Limitations = new()
    {
        ["cancel"] = "historical-00-03-wait-cancel-not-rehosted",
        ["packageInstall"] = "unproven",
        ["size"] = "historical-componentize-py-0.25.0-approx-18mb-not-reproduced",
        ["startup"] = "historical-cold-start-not-measured",
        ["windowsNativeInstall"] = "unproven",
        ["wslNativeInstall"] = "unproven",
    };

    /// <summary>
    /// Ordinal sets built from the public lists, so membership checks are case-sensitive.
    /// </summary>
    private static readonly HashSet<string> AllowedKinds = new(Kinds, StringComparer.Ordinal);
    private static readonly HashSet<string> LicenseSet = new(Licenses, StringComparer.Ordinal);
    /// <summary>
    /// Shared rule for package id, publisher and configuration id: 2 to 128 characters, lowercase
    /// letters, digits, dots and hyphens, first character a letter or digit. "ab" passes, while "a"
    /// and "Ab" fail.
    /// </summary>
    private static readonly Regex PackageId =
        new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only decides whether an unknown long flag is echoed back in the diagnostic; a name such as
    /// "--Foo" or "--x_y" fails this and the diagnostic carries a null flag instead.
    /// </summary>
    private static readonly Regex SafeFlag =
        new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same echo rule for unknown two-character short flags: a single ASCII letter after one dash.
    /// </summary>
    private static readonly Regex SafeShort =
        new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Raw result of ParseArgv. Boolean fields are only ever set to true, string fields keep the
    /// last value given, and the two lists collect every occurrence of a repeatable flag.
    /// </summary>
    private sealed class FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public string? ContractVersion;
        public bool OptIn;
        public bool Stable;
        public string? Support;
        public bool Componentize;
        public string? Language;
        public string? PackageId;
        public string? Publisher;
        public string? Name;
        public string? License;
        public string? ConfigId;
        public readonly List<string> Kinds = new();
        public readonly List<string> Events = new();
        public bool DryRun;
        public bool Force;
        public string? Output;
    }

    /// <summary>
    /// Merged answers: ApplySource fills it from the answers JSON, then ApplyFlags overwrites any
    /// field the command line set, and ResolveAnswers fills defaults and validates.
    /// </summary>
    private sealed class AnswerState
    {
        public bool OptIn;
        public string? PackageId;
        public string? Publisher;
        public string? Name;
        public string? License;
        public string? Language;
        public string? ConfigId;
        public string? Output;
        public List<string> Kinds = new();
        public List<string> Events = new();
    }

    /// <summary>
    /// Command holds the first positional token even on failure, so Deny can still name the command
    /// in its diagnostic.
    /// </summary>
    private readonly record struct ParseResult(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState Flags,
        string? Command,
        string? Flag = null);

    /// <summary>
    /// Answers is non-null only when Ok is true; on failure Code and Pointer describe the first
    /// failed check.
    /// </summary>
    private readonly record struct ResolveResult(
        bool Ok,
        string? Code,
        string? Pointer,
        AnswerState? Answers);

    /// <summary>
    /// Files maps full virtual paths (root plus relative name) to text; Root is the normalised
    /// output root ending in "/".
    /// </summary>
    private readonly record struct BuildResult(
        bool Ok,
        string? Code,
        string? Pointer,
        string? Root,
        Dictionary<string, string>? Files,
        JsonObject? Manifest);

    /// <summary>
    /// Key selects the SetFlag case. Boolean flags take no value and reject an inline "=value".
    /// Value flags take an inline value or the next token. Repeat flags append every occurrence,
    /// while other value flags keep only the last.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean, bool Repeat)> LongFlags =
        new(StringComparer.Ordinal)
        {
            ["--help"] = ("help", true, false),
            ["--json"] = ("json", true, false),
            ["--quiet"] = ("quiet", true, false),
            ["--verbose"] = ("verbose", true, false),
            ["--telemetry"] = ("telemetry", true, false),
            ["--no-telemetry"] = ("noTelemetry", true, false),
            ["--contract-version"] = ("contractVersion", false, false),
            ["--opt-in"] = ("optIn", true, false),
            ["--stable"] = ("stable", true, false),
            ["--support"] = ("support", false, false),
            ["--componentize"] = ("componentize", true, false),
            ["--kind"] = ("kinds", false, true),
            ["--language"] = ("language", false, false),
            ["--package-id"] = ("packageId", false, false),
            ["--publisher"] = ("publisher", false, false),
            ["--name"] = ("name", false, false),
            ["--license"] = ("license", false, false),
            ["--config-id"] = ("configId", false, false),
            ["--event"] = ("events", false, true),
            ["--dry-run"] = ("dryRun", true, false),
            ["--force"] = ("force", true, false),
            ["--output"] = ("output", false, false),
        };

    /// <summary>
    /// Short forms exist only for four boolean flags; ParseArgv accepts only exact two-character
    /// tokens, so combined forms such as "-jq" are unknown flags.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };

    /// <summary>
    /// Rows for RenderHelp, each flag column padded to 26 characters; the order here is the printed
    /// order.
    /// </summary>
    private static readonly (string Flag, string Summary)[] FlagHelp =
    {
        ("--componentize", "Request componentization (blocked when toolchain absent)"),
        ("--config-id <id>", "Configuration declaration id"),
        ("--event <type>", "Event type to publish"),
        ("--force", "Overwrite an existing virtual SDK tree"),
        ("--kind <kind>", "Example kind (llmProviders|tools|backgroundServices)"),
        ("--language <lang>", "Must be python"),
        ("--license <spdx>", "SPDX license id"),
        ("--name <name>", "Display name"),
        ("--opt-in", "Required opt-in for the Python preview path"),
        ("--output <dramenex-ext://>", "Virtual SDK root under dramenex-ext://sdk/python/"),
        ("--package-id <id>", "Package id"),
        ("--publisher <id>", "Publisher namespace"),
        ("--stable", "Forbidden stable-support claim"),
        ("--support <label>", "Must be preview; stable fails closed"),
    };

    private static readonly (string Flag, string Summary)[] GlobalHelp =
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
    /// A null storage is passed straight to the store constructor, which decides the default;
    /// Execute later compares the result with Storage.
    /// </summary>
    public static DramenexExtPythonPreviewStore CreateStore(string? storage = null)
    {
        return new DramenexExtPythonPreviewStore(storage);
    }

    public static string SdkRoot(string packageId)
    {
        return SdkPrefix + packageId + "/";
    }

    /// <summary>
    /// Convenience overload that builds a fresh store per call, so seeded files, toolchain flags
    /// and telemetry choice never carry over between calls.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null,
        JsonNode? answers = null)
    {
        return Run(CreateStore(storage), argv, cancelled, contractVersion, answers);
    }

    public static DramenexExtCliResult Run(
        DramenexExtPythonPreviewStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        JsonNode? answers = null)
    {
        // Null argv entries are replaced with empty strings so every later scan and comparison can
        // treat tokens as non-null.
        var result = Execute(
            store,
            argv.Select(item => item ?? "").ToArray(),
            cancelled,
            contractVersion,
            answers);

        // Every outcome is logged, including those delegated to DramenexExtNew, as a tuple of
        // command, success, code, exit code and JSON mode.
        store.Invocations.Add((
            result.Command,
            result.Ok,
            result.Code,
            result.ExitCode,
            result.JsonMode));

        // Once the log passes 32 entries the oldest one is dropped, keeping the log bounded across
        // long fixture runs.
        if (store.Invocations.Count > 32)
        {
            store.Invocations.RemoveAt(0);
        }

        return result;
    }

    /// <summary>
    /// Builds the fixed help text; the trailing empty element makes the joined text end with a
    /// newline, which Succeed would otherwise add.
    /// </summary>
    public static string RenderHelp()
    {
        // PadRight pads but never truncates, so a flag label of 26 or more characters runs
        // straight into its summary.
        var flags = string.Join(
            '\n',
            FlagHelp.Select(item => "  " + item.Flag.PadRight(26) + item.Summary));

        var global = string.Join(
            '\n',
            GlobalHelp.Select(item => "  " + item.Flag.PadRight(26) + item.Summary));

        return string.Join('\n', new[]
        {
            "dramenex-ext python-preview - opt-in Python preview SDK/template (not stable)",
            "",
            "Usage:",
            "  dramenex-ext python-preview --help",
            "  dramenex-ext python-preview --opt-in [--json]",
            "  dramenex-ext python-preview --opt-in --componentize",
            "",
            "Preview options:",
            flags,
            "",
            "Global options:",
            global,
            "",
            "Support: preview",
            "Language: python",
            "Opt-in: required",
            "Stable claims: forbidden",
            "40-02 new --language python: unsupported_matrix_cell",
            "",
            "Pinned toolchain:",
            "  python 3.12.10",
            "  componentize-py 0.25.0",
            "Missing command when absent: componentize-py",
            "",
            "Windows native install: unproven",
            "WSL native install: unproven",
            "Package install: unproven",
            "This module does not spawn python or componentize-py.",
            "",
        });
    }

    /// <summary>
    /// Returns an error code for the first match or null. The order sets precedence: a value
    /// containing both the secret and the host-path strings reports secret_in_cli. Anything not
    /// caught here is passed to DramenexExtNew.ScanNewText.
    /// </summary>
    public static string? ScanPythonPreviewText(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        if (value.Contains(SecretCanary, StringComparison.Ordinal))
        {
            return "secret_in_cli";
        }

        if (value.Contains(PrivateTokenCanary, StringComparison.Ordinal))
        {
            return "private_token_forbidden";
        }

        if (value.Contains(HostPathCanary, StringComparison.Ordinal))
        {
            return "host_path_forbidden";
        }

        return DramenexExtNew.ScanNewText(value);
    }

    /// <summary>
    /// Runs one fixture document and lists which expected fields differ. Each key under "expected"
    /// is optional and only present keys are compared; Parity is true exactly when the list is
    /// empty. A missing or non-object "expected" yields parity with no checks.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Parity) EvaluateFixture(
        JsonElement document,
        DramenexExtPythonPreviewStore? store = null)
    {
        // A caller-supplied store lets several fixtures share seeded files and toolchain state.
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();

        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var expectedOk) && result.Ok != expectedOk.GetBoolean())
            {
                mismatches.Add("ok");
            }

            if (expected.TryGetProperty("code", out var expectedCode))
            {
                // An expected code of JSON null, or one that is absent in value, means the result
                // must carry no code.
                string? code = expectedCode.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                    ? null
                    : expectedCode.GetString();
                if (result.Code != code)
                {
                    mismatches.Add("code");
                }
            }

            if (expected.TryGetProperty("exitCode", out var expectedExit) && result.ExitCode != expectedExit.GetInt32())
            {
                mismatches.Add("exitCode");
            }

            if (expected.TryGetProperty("command", out var expectedCommand) && result.Command != expectedCommand.GetString())
            {
                mismatches.Add("command");
            }

            if (expected.TryGetProperty("status", out var expectedStatus) && result.Status != expectedStatus.GetString())
            {
                mismatches.Add("status");
            }

            var jsonEqual = false;
            if (expected.TryGetProperty("json", out var expectedJson))
            {
                // Both sides are reparsed and passed through DramenexExtCli.CanonicalJson, so the
                // comparison runs on that canonical text rather than the raw fixture formatting.
                jsonEqual = DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())) ==
                            DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText()));
            }

            if (expected.TryGetProperty("json", out _) && !jsonEqual)
            {
                mismatches.Add("json");
            }

            // A stdout difference is ignored once the JSON matched, so human-text fixtures are
            // only checked strictly when their JSON does not agree.
            if (expected.TryGetProperty("stdout", out var expectedStdout) &&
                result.Stdout != expectedStdout.GetString() &&
                !jsonEqual)
            {
                mismatches.Add("stdout");
            }
        }

        return (result, mismatches, mismatches.Count == 0);
    }

    /// <summary>
    /// Applies one fixture step to the store. A "commands" array replays each element recursively
    /// against the same store and returns the last result, ignoring the rest of the wrapper. An
    /// empty array yields an invalid_usage diagnostic.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtPythonPreviewStore store)
    {
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var item in commands.EnumerateArray())
            {
                last = ApplyDocument(item, store);
            }

            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("seed", out var seed) && seed.ValueKind == JsonValueKind.Object)
        {
            // Seeded files are merged into the store, overwriting same-named entries; they are how
            // fixtures set up collisions for the --force path.
            if (seed.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
            {
                foreach (var item in files.EnumerateObject())
                {
                    store.Files[item.Name] = item.Value.GetString() ?? "";
                }
            }
        }

        // Toolchain flags are only ever switched on here, never off, so within one store a later
        // step cannot make a tool absent again.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("toolchain", out var toolchain) && toolchain.ValueKind == JsonValueKind.Object)
        {
            if (toolchain.TryGetProperty(LanguageName, out var python) && python.ValueKind == JsonValueKind.Object &&
                python.TryGetProperty("present", out var pythonPresent) && pythonPresent.ValueKind == JsonValueKind.True)
            {
                store.PythonPresent = true;
            }

            if (toolchain.TryGetProperty("componentizePy", out var cpy) && cpy.ValueKind == JsonValueKind.Object &&
                cpy.TryGetProperty("present", out var cpyPresent) && cpyPresent.ValueKind == JsonValueKind.True)
            {
                store.ComponentizePyPresent = true;
            }
        }

        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvNode) && argvNode.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in argvNode.EnumerateArray())
            {
                argv.Add(item.GetString() ?? "");
            }
        }

        var cancelled = document.ValueKind == JsonValueKind.Object &&
                        document.TryGetProperty("cancelled", out var cancelNode) &&
                        cancelNode.ValueKind == JsonValueKind.True;

        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var cv))
        {
            // A numeric contract version becomes an int and anything else a string; Execute later
            // turns either back into text with ToString and parses it.
            contractVersion = cv.ValueKind == JsonValueKind.Number ? cv.GetInt32() : cv.GetString();
        }

        JsonNode? answers = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("answers", out var answersNode))
        {
            // The element is reparsed into a mutable JsonNode tree so Execute can read and scan it
            // through the node API.
            answers = JsonNode.Parse(answersNode.GetRawText());
        }

        return Run(store, argv, cancelled, contractVersion, answers);
    }

    /// <summary>
    /// The gate order is deliberate. Text scanning runs before anything else, cancellation before
    /// routing, and the stable-claim check before help, so --help cannot be used to get past a
    /// stable claim. Opt-in is required before componentize or build, and collision checks come
    /// before any write to the store.
    /// </summary>
    private static DramenexExtCliResult Execute(
        DramenexExtPythonPreviewStore store,
        string[] argv,
        bool cancelled,
        object? contractVersion,
        JsonNode? answers)
    {
        // Raw argv is scanned before routing, so even commands handed to DramenexExtNew are
        // checked here first; JSON mode is guessed from raw tokens because nothing has been parsed
        // yet.
        var scan = ScanValues(argv);
        if (scan is not null)
        {
            return Deny(store, scan, "/argv", ArgvIncludesJson(argv));
        }

        // Cancellation is reported only after the text scan, so a scanned-out token wins over a
        // cancel request.
        if (cancelled)
        {
            return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        }

        if (store.Storage != Storage)
        {
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));
        }

        // Anything whose first non-dash token is not python-preview, including no token at all, is
        // handed to DramenexExtNew with the store's Wizard state; that result comes back without
        // passing through Succeed, Deny or Seal here.
        var command = PeekCommand(argv);
        if (command != CommandName)
        {
            return DramenexExtNew.Run(store.Wizard, argv, cancelled, contractVersion, answers);
        }

        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.Flags.Json, parsed.Command, parsed.Flag);
        }

        var flags = parsed.Flags;
        // Quiet and verbose are rejected together, which lets Succeed assume at most one of them
        // when it chooses its output.
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, CommandName);
        }

        // The telemetry choice is stored before later gates, so it persists even if this call is
        // later denied; when both flags appear, --no-telemetry wins because it is applied second.
        if (flags.Telemetry)
        {
            store.TelemetryOptIn = true;
        }

        if (flags.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }

        // The flag beats the contractVersion parameter. ParseArgv already limited the flag to
        // digits, so "01" parses to 1 and is accepted, while a parameter of "v1" fails
        // int.TryParse and is denied.
        var contractRaw = flags.ContractVersion ?? contractVersion?.ToString();
        if (contractRaw is not null)
        {
            if (!int.TryParse(contractRaw, out var parsedVersion) || parsedVersion != ContractVersion)
            {
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, CommandName);
            }
        }

        // Any --stable, or a --support label other than "preview", is denied; --stable decides the
        // pointer and echoed flag when both are present.
        if (flags.Stable || (flags.Support is not null && flags.Support != Support))
        {
            return Deny(store, "stable_claim_forbidden", flags.Stable ? "/flags/stable" : "/flags/support", flags.Json, CommandName, flags.Stable ? "--stable" : "--support");
        }

        // Help needs no --opt-in and skips answer scanning, but it still passes every earlier
        // gate.
        if (flags.Help)
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), CommandName);
        }

        // Answers are scanned as given, before merging, so the pointer is /answers even for values
        // that flags would later override.
        scan = ScanAnswers(answers);
        if (scan is not null)
        {
            return Deny(store, scan, "/answers", flags.Json, CommandName);
        }

        var resolved = ResolveAnswers(flags, answers);
        if (!resolved.Ok)
        {
            return Deny(store, resolved.Code!, resolved.Pointer!, flags.Json, CommandName);
        }

        var merged = resolved.Answers!;
        // Opt-in can come from --opt-in or from answers.optIn being true; a later answers value of
        // false cannot cancel the flag because ApplyFlags only ever sets it to true.
        if (!merged.OptIn)
        {
            return Deny(store, "preview_opt_in_required", "/flags/opt-in", flags.Json, CommandName);
        }

        // Componentization never runs: the request always ends in preview_blocked, and only the
        // reason depends on which tools the store reports present.
        if (flags.Componentize)
        {
            var componentize = ComponentizeBlock(store);
            return Deny(store, "preview_blocked", "/toolchain", flags.Json, CommandName, null, componentize.Reason, componentize.Missing);
        }

        var built = BuildTemplate(merged);
        if (!built.Ok)
        {
            return Deny(store, built.Code!, built.Pointer!, flags.Json, CommandName);
        }

        // The generated tree and manifest are scanned again because they embed user text such as
        // name, publisher and package id inside file bodies.
        var treeScan = ScanAnswers(FilesNode(built.Files!));
        treeScan ??= ScanAnswers(built.Manifest);
        if (treeScan is not null)
        {
            return Deny(store, treeScan, "/tree", flags.Json, CommandName);
        }

        // Collisions are checked even on a dry run, so --dry-run without --force still fails when
        // any generated path already exists in the store.
        var collisions = built.Files!.Keys.Where(store.Files.ContainsKey).ToList();
        if (collisions.Count > 0 && !flags.Force)
        {
            return Deny(store, "collision", "/tree", flags.Json, CommandName);
        }

        var overwritten = collisions.Count > 0 && flags.Force;

        // A dry run leaves the store untouched while the returned document still carries the full
        // tree and manifest.
        if (!flags.DryRun)
        {
            foreach (var item in built.Files!)
            {
                store.Files[item.Key] = item.Value;
            }
        }

        var document = TemplateDocument(store, flags, resolved, built, overwritten);
        var humanStdout = flags.DryRun
            ? "dramenex-ext python-preview: dry-run " + built.Root + "\n"
            : "dramenex-ext python-preview: preview template " + built.Root + "\n";

        return Succeed(store, flags, document, humanStdout, CommandName);
    }

    /// <summary>
    /// Returns the first token not starting with '-' before any "--". It does not know which flags
    /// take values, so in ["--name", "x", "python-preview"] the command is "x" and the call is
    /// routed away.
    /// </summary>
    private static string? PeekCommand(string[] argv)
    {
        foreach (var item in argv)
        {
            if (item == "--")
            {
                break;
            }

            if (!item.StartsWith('-'))
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks tokens once, filling FlagState and collecting positionals; it stops at the first
    /// failure and returns the flags gathered so far, whose Json value decides Deny's output mode.
    /// </summary>
    private static ParseResult ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positional = new List<string>();

        for (var index = 0; index < argv.Length; index++)
        {
            var token = argv[index];
            if (token == "--")
            {
                // Everything after "--" is positional, even tokens that look like flags.
                positional.AddRange(argv.Skip(index + 1));
                break;
            }

            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                // Splits only at the first '=', so "--name=a=b" gives the name "--name" and the
                // value "a=b".
                var eq = token.IndexOf('=');
                var name = eq == -1 ? token : token[..eq];
                var inline = eq == -1 ? null : token[(eq + 1)..];
                if (!LongFlags.TryGetValue(name, out var spec))
                {
                    return new ParseResult(false, "unknown_flag", "/flags", flags, positional.FirstOrDefault(), SafeFlag.IsMatch(name) ? name : null);
                }

                if (spec.Boolean)
                {
                    if (inline is not null)
                    {
                        return new ParseResult(false, "unknown_flag", "/flags", flags, positional.FirstOrDefault(), SafeFlag.IsMatch(name) ? name : null);
                    }

                    SetFlag(flags, spec.Key, true);
                }
                else
                {
                    // Without an inline value the next token is consumed even if it is then
                    // rejected. "--name=" yields an empty value, which is accepted because it is
                    // non-null and does not start with '-'.
                    var value = inline ?? (index + 1 < argv.Length ? argv[index + 1] : null);
                    if (inline is null)
                    {
                        index++;
                    }

                    // A value starting with '-' is treated as a missing value, so "--name -x" is
                    // invalid_usage rather than the name "-x".
                    if (value is null || value.StartsWith('-'))
                    {
                        return new ParseResult(false, "invalid_usage", "/flags", flags, positional.FirstOrDefault());
                    }

                    // Each flag value is scanned on its own so the failure points at /flags rather
                    // than /argv.
                    var scan = ScanPythonPreviewText(value);
                    if (scan is not null)
                    {
                        return new ParseResult(false, scan, "/flags", flags, positional.FirstOrDefault());
                    }

                    SetFlag(flags, spec.Key, value, spec.Repeat);
                }

                continue;
            }

            // A bare "-" has length 1 and falls through to the general dash rule below as an
            // unknown flag.
            if (token.StartsWith('-') && token.Length == 2)
            {
                if (!ShortFlags.TryGetValue(token, out var key))
                {
                    return new ParseResult(false, "unknown_flag", "/flags", flags, positional.FirstOrDefault(), SafeShort.IsMatch(token) ? token : null);
                }

                SetFlag(flags, key, true);
                continue;
            }

            if (token.StartsWith('-'))
            {
                return new ParseResult(false, "unknown_flag", "/flags", flags, positional.FirstOrDefault());
            }

            positional.Add(token);
        }

        // At most one positional is allowed; with two, Command still reports the first.
        if (positional.Count > 1)
        {
            return new ParseResult(false, "invalid_usage", "/argv", flags, positional.FirstOrDefault());
        }

        // Only decimal digits are accepted here; the numeric comparison with ContractVersion
        // happens in Execute.
        if (flags.ContractVersion is not null && !Regex.IsMatch(flags.ContractVersion, "^[0-9]+$"))
        {
            return new ParseResult(false, "unknown_contract_version", "/contractVersion", flags, positional.FirstOrDefault());
        }

        return new ParseResult(true, null, null, flags, positional.FirstOrDefault());
    }

    /// <summary>
    /// Boolean keys ignore the value and always store true. String keys read it with "as string",
    /// so a later occurrence replaces an earlier one. Kinds and events append raw strings that are
    /// split on commas later. A key matching no case is ignored.
    /// </summary>
    private static void SetFlag(FlagState flags, string key, object value, bool repeat = false)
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
            case "optIn":
                flags.OptIn = true;
                break;
            case "stable":
                flags.Stable = true;
                break;
            case "componentize":
                flags.Componentize = true;
                break;
            case "dryRun":
                flags.DryRun = true;
                break;
            case "force":
                flags.Force = true;
                break;
            case "contractVersion":
                flags.ContractVersion = value as string;
                break;
            case "support":
                flags.Support = value as string;
                break;
            case "language":
                flags.Language = value as string;
                break;
            case "packageId":
                flags.PackageId = value as string;
                break;
            case "publisher":
                flags.Publisher = value as string;
                break;
            case "name":
                flags.Name = value as string;
                break;
            case "license":
                flags.License = value as string;
                break;
            case "configId":
                flags.ConfigId = value as string;
                break;
            case "output":
                flags.Output = value as string;
                break;
            case "kinds":
                flags.Kinds.Add((string)value);
                break;
            case "events":
                flags.Events.Add((string)value);
                break;
        }
    }

    /// <summary>
    /// Merges answers and flags, normalises, fills defaults and validates in a fixed order, which
    /// decides the reported pointer. With no answers and only --opt-in, the result is language
    /// python, all three kinds, package id DefaultPackage, publisher "dev.example", license MIT,
    /// name "Python preview", configId "python-preview-config", one derived event and root
    /// SdkRoot(packageId).
    /// </summary>
    private static ResolveResult ResolveAnswers(FlagState flags, JsonNode? answers)
    {
        var merged = new AnswerState();
        ApplySource(merged, answers);

        // ApplySource has already ignored the array, but an array is still rejected here; other
        // non-object answers, such as a string, are silently ignored.
        if (answers is JsonArray)
        {
            return FailResolve("invalid_usage", "/answers");
        }

        ApplyFlags(merged, flags);
        // Kinds are split on commas again because answers may hold "tools,llmProviders" in one
        // string; duplicates are removed and the result sorted ordinally.
        merged.Kinds = UniqueSorted(FlattenKinds(merged.Kinds));
        merged.Events = UniqueSorted(merged.Events);

        string? language = null;
        if (merged.Language is not null)
        {
            // Language matching ignores case, so "PYTHON" is accepted and stored lowercase; any
            // other language is unsupported_matrix_cell.
            language = merged.Language.ToLowerInvariant();
            if (language != LanguageName)
            {
                return FailResolve("unsupported_matrix_cell", "/language");
            }

            merged.Language = language;
        }
        else
        {
            merged.Language = LanguageName;
        }

        // A single unknown kind fails the whole resolve; case matters, so "Tools" fails.
        foreach (var kind in merged.Kinds)
        {
            if (!AllowedKinds.Contains(kind))
            {
                return FailResolve("unsupported_matrix_cell", "/kinds");
            }
        }

        if (merged.Kinds.Count == 0)
        {
            merged.Kinds = Kinds.ToList();
        }

        // Defaults are filled before validation, so the default values must pass the same checks.
        merged.PackageId ??= DefaultPackage;
        if (!PackageId.IsMatch(merged.PackageId))
        {
            return FailResolve("invalid_usage", "/packageId");
        }

        // A derived publisher is checked with the same pattern as the package id, so "a.bc" gives
        // publisher "a", which is too short and fails with /publisher even though the package id
        // itself was valid.
        merged.Publisher ??= PublisherFrom(merged.PackageId);
        if (!PackageId.IsMatch(merged.Publisher))
        {
            return FailResolve("invalid_usage", "/publisher");
        }

        merged.License ??= "MIT";
        if (!LicenseSet.Contains(merged.License))
        {
            return FailResolve("invalid_usage", "/license");
        }

        merged.Name ??= "Python preview";
        merged.ConfigId ??= "python-preview-config";

        if (!PackageId.IsMatch(merged.ConfigId))
        {
            return FailResolve("invalid_usage", "/configId");
        }

        // The default event is the package id plus ".changed"; explicit events from answers or
        // flags replace it entirely.
        if (merged.Events.Count == 0)
        {
            merged.Events = new List<string> { merged.PackageId + ".changed" };
        }

        if (flags.Output is not null)
        {
            merged.Output = flags.Output;
        }

        merged.Output ??= SdkRoot(merged.PackageId);
        if (!merged.Output.StartsWith(SdkPrefix, StringComparison.Ordinal))
        {
            return FailResolve("invalid_usage", "/output");
        }

        if (!merged.Output.EndsWith('/'))
        {
            merged.Output += "/";
        }

        // Merged and defaulted values are scanned once more as the public answers view before
        // anything is built from them.
        var scan = ScanAnswers(PublicAnswers(merged));
        if (scan is not null)
        {
            return FailResolve(scan, "/answers");
        }

        return new ResolveResult(true, null, null, merged);
    }

    /// <summary>
    /// Flags override answers field by field and only when present. Kind and event lists replace
    /// the answer lists instead of merging with them, and opt-in can only be switched on.
    /// </summary>
    private static void ApplyFlags(AnswerState merged, FlagState flags)
    {
        if (flags.OptIn)
        {
            merged.OptIn = true;
        }

        // The same comma split as FlattenKinds, so "--kind tools,llmProviders" counts as two
        // kinds.
        if (flags.Kinds.Count > 0)
        {
            merged.Kinds = flags.Kinds
                .SelectMany(item => item.Split(','))
                .Select(item => item.Trim())
                .Where(item => item.Length > 0)
                .ToList();
        }

        if (flags.Language is not null)
        {
            merged.Language = flags.Language;
        }

        if (flags.PackageId is not null)
        {
            merged.PackageId = flags.PackageId;
        }

        if (flags.Publisher is not null)
        {
            merged.Publisher = flags.Publisher;
        }

        if (flags.Name is not null)
        {
            merged.Name = flags.Name;
        }

        if (flags.License is not null)
        {
            merged.License = flags.License;
        }

        if (flags.ConfigId is not null)
        {
            merged.ConfigId = flags.ConfigId;
        }

        if (flags.Events.Count > 0)
        {
            merged.Events = flags.Events.ToList();
        }

        if (flags.Output is not null)
        {
            merged.Output = flags.Output;
        }
    }

    /// <summary>
    /// Reads the known keys from an answers object; non-objects are ignored. Values of the wrong
    /// JSON type are skipped because TryGetValue fails, so a numeric packageId is ignored rather
    /// than rejected.
    /// </summary>
    private static void ApplySource(AnswerState merged, JsonNode? source)
    {
        if (source is not JsonObject obj)
        {
            return;
        }

        // An explicit false here sets OptIn to false, but a later --opt-in flag still turns it
        // back on.
        if (obj["optIn"] is JsonValue optIn && optIn.TryGetValue(out bool flag))
        {
            merged.OptIn = flag;
        }

        if (obj["kinds"] is not null)
        {
            merged.Kinds = FlattenNode(obj["kinds"]);
        }

        // Read after "kinds", so when both keys exist the singular form wins; "event" and "events"
        // below follow the same rule.
        if (obj["kind"] is not null)
        {
            merged.Kinds = FlattenNode(obj["kind"]);
        }

        if (obj["packageId"] is JsonValue pkg && pkg.TryGetValue(out string? packageId))
        {
            merged.PackageId = packageId;
        }

        if (obj["publisher"] is JsonValue pub && pub.TryGetValue(out string? publisher))
        {
            merged.Publisher = publisher;
        }

        if (obj["name"] is JsonValue name && name.TryGetValue(out string? displayName))
        {
            merged.Name = displayName;
        }

        if (obj["license"] is JsonValue license && license.TryGetValue(out string? licenseId))
        {
            merged.License = licenseId;
        }

        if (obj["language"] is JsonValue language && language.TryGetValue(out string? languageName))
        {
            merged.Language = languageName;
        }

        if (obj["configId"] is JsonValue configId && configId.TryGetValue(out string? configName))
        {
            merged.ConfigId = configName;
        }

        if (obj["events"] is not null)
        {
            merged.Events = FlattenNode(obj["events"]);
        }

        if (obj["event"] is not null)
        {
            merged.Events = FlattenNode(obj["event"]);
        }

        if (obj["output"] is JsonValue output && output.TryGetValue(out string? outputRoot))
        {
            merged.Output = outputRoot;
        }
    }

    /// <summary>
    /// Both tools present gives "componentization_unexecuted", otherwise "toolchain_absent"; the
    /// missing command is the same either way because nothing is ever run.
    /// </summary>
    private static (string? Reason, string? Missing) ComponentizeBlock(DramenexExtPythonPreviewStore store)
    {
        if (!store.ComponentizePyPresent || !store.PythonPresent)
        {
            return ("toolchain_absent", MissingCommand);
        }

        return ("componentization_unexecuted", MissingCommand);
    }

    /// <summary>
    /// Produces a fixed set of 16 virtual files under answers.Output plus the manifest object; only
    /// the manifest, README, LICENSE, pyproject and contract test depend on the answers. Output
    /// must be non-null, which ResolveAnswers guarantees.
    /// </summary>
    private static BuildResult BuildTemplate(AnswerState answers)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        var manifest = BuildManifest(answers);

        // The manifest file and the returned Manifest come from the same object, so they always
        // agree.
        WriteFile(files, answers.Output!, "dramenex.extension.json", DramenexExtCli.CanonicalJson(manifest) + "\n");
        WriteFile(files, answers.Output!, "README.md", RenderReadme(answers));
        WriteFile(files, answers.Output!, "LICENSE", $"{answers.License}\n\nCopyright (c) {answers.Publisher}\n\nLicensed under {answers.License}.\n");
        WriteFile(files, answers.Output!, "pyproject.toml", RenderPyproject(answers));
        WriteFile(files, answers.Output!, "requirements.txt", "componentize-py==0.25.0\n");
        WriteFile(files, answers.Output!, "wit/world.wit", "package dramenex:llm@2.0.0;\n\nworld provider-compat {\n}\n");
        WriteFile(files, answers.Output!, "src/dramenex_ext/__init__.py", RenderFacadeInit());
        WriteFile(files, answers.Output!, "src/dramenex_ext/bindings.py", RenderBindings());
        WriteFile(files, answers.Output!, "src/dramenex_ext/provider.py", RenderProvider());
        WriteFile(files, answers.Output!, "src/dramenex_ext/tool.py", RenderTool());
        WriteFile(files, answers.Output!, "src/dramenex_ext/events.py", RenderEvents());
        WriteFile(files, answers.Output!, "src/dramenex_ext/config.py", RenderConfig());
        WriteFile(files, answers.Output!, "tests/contract.json", DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["command"] = CommandName,
            ["contract"] = Contract,
            ["kinds"] = Arr(answers.Kinds),
            ["language"] = LanguageName,
            ["packageId"] = answers.PackageId,
            ["support"] = Support,
        }) + "\n");
        WriteFile(files, answers.Output!, "diagnostics/build.json", DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["code"] = "preview_blocked",
            ["command"] = MissingCommand,
            ["missingCommand"] = MissingCommand,
            ["ok"] = false,
            ["reason"] = "toolchain_absent",
            ["spawned"] = false,
            ["support"] = Support,
            ["windowsNativeInstall"] = "unproven",
            ["wslNativeInstall"] = "unproven",
        }) + "\n");
        WriteFile(files, answers.Output!, "diagnostics/test.json", DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["code"] = "preview_blocked",
            ["command"] = "test",
            ["executedGuest"] = false,
            ["missingCommand"] = MissingCommand,
            ["ok"] = false,
            ["reason"] = "toolchain_absent",
            ["spawned"] = false,
            ["support"] = Support,
        }) + "\n");
        // A clone is needed because the shared Limitations object must not gain the "support" key.
        var limitations = (JsonObject)Limitations.DeepClone();
        limitations["support"] = Support;
        WriteFile(files, answers.Output!, "diagnostics/limitations.json", DramenexExtCli.CanonicalJson(limitations) + "\n");

        foreach (var key in files.Keys)
        {
            if (!key.StartsWith(SdkPrefix, StringComparison.Ordinal) || key.Contains('\\'))
            {
                return FailBuild("host_path_forbidden", "/tree");
            }
        }

        return new BuildResult(true, null, null, answers.Output!, files, manifest);
    }

    /// <summary>
    /// Builds the schema-2 manifest. Only selected kinds get a contribution entry, every
    /// contribution points at the single component with id "component", and each event type becomes
    /// one publish entry with scope account.
    /// </summary>
    private static JsonObject BuildManifest(AnswerState answers)
    {
        var providers = new JsonObject();
        if (answers.Kinds.Contains("llmProviders"))
        {
            providers["llmProviders"] = new JsonArray
            {
                new JsonObject
                {
                    // The configuration entry in each provider refers to answers.ConfigId,
                    // matching the id written under "configurations" below.
                    ["component"] = "component",
                    ["configuration"] = answers.ConfigId,
                    ["id"] = "provider",
                    ["world"] = "dramenex:llm/provider-compat@2.0.0",
                },
            };
        }

        if (answers.Kinds.Contains("tools"))
        {
            providers["tools"] = new JsonArray
            {
                new JsonObject
                {
                    ["component"] = "component",
                    ["description"] = answers.Name,
                    ["export"] = "invoke",
                    ["id"] = "tool",
                    ["inputSchema"] = new JsonObject { ["type"] = "object" },
                    ["outputSchema"] = new JsonObject { ["type"] = "object" },
                },
            };
        }

        if (answers.Kinds.Contains("backgroundServices"))
        {
            providers["backgroundServices"] = new JsonArray
            {
                new JsonObject
                {
                    ["activation"] = "grant",
                    ["archetype"] = "event-handler",
                    ["cell"] = "server",
                    ["component"] = "component",
                    ["id"] = "events",
                },
            };
        }

        // Events arrive deduplicated and sorted from ResolveAnswers, so publish entries appear in
        // ordinal order.
        var events = new JsonArray();
        foreach (var type in answers.Events)
        {
            events.Add(new JsonObject
            {
                ["reason"] = "Declared by Python preview template",
                ["schemaVersion"] = 1,
                ["scope"] = "account",
                ["type"] = type,
            });
        }

        return new JsonObject
        {
            ["schemaVersion"] = 2,
            ["id"] = answers.PackageId,
            ["version"] = "0.1.0",
            ["metadata"] = new JsonObject
            {
                ["license"] = answers.License,
                ["name"] = answers.Name,
                ["publisher"] = answers.Publisher,
                ["support"] = Support,
            },
            ["compatibility"] = new JsonObject
            {
                ["host"] = ">=0.9.0 <1.0.0",
                ["language"] = LanguageName,
                ["profile"] = "compat",
                ["shipping"] = "contract-only",
                ["support"] = Support,
                ["witWorld"] = "dramenex:llm/provider-compat@2.0.0",
            },
            ["components"] = new JsonArray
            {
                new JsonObject
                {
                    ["artifact"] = "artifacts/component.wasm",
                    ["cell"] = "server",
                    ["id"] = "component",
                    ["runtime"] = "wasm-component",
                    ["status"] = "preview_blocked",
                    ["support"] = Support,
                    ["world"] = "dramenex:llm/provider-compat@2.0.0",
                },
            },
            ["configurations"] = new JsonArray
            {
                new JsonObject
                {
                    ["id"] = answers.ConfigId,
                    ["schema"] = "src/dramenex_ext/config.py",
                    ["scope"] = "account",
                },
            },
            ["contributions"] = providers,
            ["events"] = new JsonObject
            {
                ["publish"] = events,
            },
        };
    }

    /// <summary>
    /// Limitation lines read the shared Limitations values with GetValue&lt;string&gt;, so the
    /// README follows any change to those entries.
    /// </summary>
    private static string RenderReadme(AnswerState answers)
    {
        return string.Join('\n', new[]
        {
            "# " + answers.Name,
            "",
            "Support: preview",
            "This template is not stable.",
            "",
            "Package: " + answers.PackageId,
            "Publisher: " + answers.Publisher,
            "License: " + answers.License,
            "Kinds: " + string.Join(", ", answers.Kinds),
            "Language: python",
            "",
            "Opt-in is required. dramenex-ext new --language python remains unsupported_matrix_cell.",
            "Pinned toolchain: python 3.12.10 / componentize-py 0.25.0.",
            "Missing command when absent: componentize-py.",
            "Windows native install: unproven.",
            "WSL native install: unproven.",
            "Package install: unproven.",
            "This harvest does not spawn python or componentize-py.",
            "",
            "Limitations:",
            "- startup: " + Limitations["startup"]?.GetValue<string>(),
            "- size: " + Limitations["size"]?.GetValue<string>(),
            "- cancel: " + Limitations["cancel"]?.GetValue<string>(),
            "",
            "Virtual tree only; no host filesystem writes.",
            "",
        });
    }

    /// <summary>
    /// Dots become hyphens in the project name, for example "dev.example.python-preview" becomes
    /// "dev-example-python-preview".
    /// </summary>
    private static string RenderPyproject(AnswerState answers)
    {
        var name = answers.PackageId.Replace(".", "-", StringComparison.Ordinal);
        return string.Join('\n', new[]
        {
            "[project]",
            "name = \"" + name + "\"",
            "version = \"0.1.0\"",
            "requires-python = \">=3.12,<3.13\"",
            "dependencies = []",
            "",
            "[project.optional-dependencies]",
            "componentize = [\"componentize-py==0.25.0\"]",
            "",
            "[tool.dramenex]",
            "language = \"python\"",
            "shipping = \"contract-only\"",
            "support = \"preview\"",
            "",
        });
    }

    /// <summary>
    /// Fixed package initializer that re-exports the names defined by the other generated modules;
    /// it must list exactly the classes and constants those renderers emit.
    /// </summary>
    private static string RenderFacadeInit()
    {
        return string.Join('\n', new[]
        {
            "\"\"\"Opt-in Python preview facade. Support label: preview. Not stable.\"\"\"",
            "",
            "from .bindings import Bindings, GuestError, HostBroker, SUPPORT, WIT_WORLD",
            "from .config import ConfigSchema",
            "from .events import EventExample",
            "from .provider import ProviderExample",
            "from .tool import ToolExample",
            "",
            "__all__ = [",
            "    \"Bindings\",",
            "    \"ConfigSchema\",",
            "    \"EventExample\",",
            "    \"GuestError\",",
            "    \"HostBroker\",",
            "    \"ProviderExample\",",
            "    \"SUPPORT\",",
            "    \"ToolExample\",",
            "    \"WIT_WORLD\",",
            "]",
            "",
        });
    }

    /// <summary>
    /// Fixed stub module in which every broker call raises GuestError("preview_blocked") except
    /// log, which returns None; the other generated modules import from it.
    /// </summary>
    private static string RenderBindings()
    {
        return string.Join('\n', new[]
        {
            "\"\"\"Contract-only generated bindings facade. Support: preview. Not stable.",
            "Not produced by componentize-py in this harvest (toolchain absent).",
            "\"\"\"",
            "",
            "WIT_WORLD = \"dramenex:llm/provider-compat@2.0.0\"",
            "SUPPORT = \"preview\"",
            "",
            "",
            "class GuestError(Exception):",
            "    pass",
            "",
            "",
            "class HostBroker:",
            "    def http_fetch(self, url: str) -> str:",
            "        raise GuestError(\"preview_blocked\")",
            "",
            "    def secret_use(self, handle: str) -> str:",
            "        raise GuestError(\"preview_blocked\")",
            "",
            "    def wait_cancel(self) -> None:",
            "        raise GuestError(\"preview_blocked\")",
            "",
            "    def log(self, level: str, message: str) -> None:",
            "        return None",
            "",
            "",
            "class Bindings:",
            "    generated = \"contract-only\"",
            "    support = SUPPORT",
            "    world = WIT_WORLD",
            "",
        });
    }

    /// <summary>
    /// Fixed example that logs through HostBroker and then raises, so starting the provider always
    /// fails with preview_blocked.
    /// </summary>
    private static string RenderProvider()
    {
        return string.Join('\n', new[]
        {
            "\"\"\"LLM provider example. Support: preview. Not stable.\"\"\"",
            "",
            "from .bindings import Bindings, GuestError, HostBroker, SUPPORT",
            "",
            "",
            "class ProviderExample:",
            "    support = SUPPORT",
            "    world = Bindings.world",
            "",
            "    def start(self, request: str) -> int:",
            "        HostBroker().log(\"info\", \"python-preview provider\")",
            "        raise GuestError(\"preview_blocked\")",
            "",
        });
    }

    /// <summary>
    /// Fixed example whose export name "invoke" matches the manifest's tool export.
    /// </summary>
    private static string RenderTool()
    {
        return string.Join('\n', new[]
        {
            "\"\"\"Tool example. Support: preview. Not stable.\"\"\"",
            "",
            "from .bindings import GuestError, SUPPORT",
            "",
            "",
            "class ToolExample:",
            "    export = \"invoke\"",
            "    support = SUPPORT",
            "",
            "    def invoke(self, payload: dict) -> dict:",
            "        raise GuestError(\"preview_blocked\")",
            "",
        });
    }

    private static string RenderEvents()
    {
        return string.Join('\n', new[]
        {
            "\"\"\"Event example. Support: preview. Not stable.\"\"\"",
            "",
            "from .bindings import GuestError, SUPPORT",
            "",
            "",
            "class EventExample:",
            "    support = SUPPORT",
            "",
            "    def publish(self, event_type: str, payload: dict) -> None:",
            "        raise GuestError(\"preview_blocked\")",
            "",
        });
    }

    /// <summary>
    /// Fixed text; its id and secret field names do not depend on the resolved answers.
    /// </summary>
    private static string RenderConfig()
    {
        return string.Join('\n', new[]
        {
            "\"\"\"Configuration example. Secret field names only. Support: preview.\"\"\"",
            "",
            "SUPPORT = \"preview\"",
            "",
            "",
            "class ConfigSchema:",
            "    id = \"python-preview-config\"",
            "    scope = \"account\"",
            "    secret_fields = (\"api-token\",)",
            "    support = SUPPORT",
            "",
        });
    }

    /// <summary>
    /// The help payload lists the supported flags and kinds and reports the store's telemetry
    /// choice and toolchain presence at the time of the call.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtPythonPreviewStore store)
    {
        return new JsonObject
        {
            ["command"] = CommandName,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = HelpKind,
            ["exitCode"] = 0,
            ["flags"] = Arr(Flags),
            ["kinds"] = Arr(Kinds),
            ["language"] = LanguageName,
            ["limitations"] = Limitations.DeepClone(),
            ["matrix"] = MatrixView(),
            ["ok"] = true,
            ["optInRequired"] = true,
            ["paths"] = new JsonObject
            {
                ["cache"] = "dramenex-ext://cache/index.json",
                ["config"] = "dramenex-ext://config/user.json",
                ["sdk"] = SdkPrefix,
            },
            ["status"] = "ok",
            ["storage"] = Storage,
            ["support"] = Support,
            ["telemetry"] = TelemetryView(store),
            ["toolchain"] = ToolchainView(store),
        };
    }

    /// <summary>
    /// The success payload embeds the public answers, a clone of the manifest and every generated
    /// file. "committed" is the opposite of dryRun, and the "preview" key holds the componentize
    /// block status recomputed from the store's toolchain flags.
    /// </summary>
    private static JsonObject TemplateDocument(
        DramenexExtPythonPreviewStore store,
        FlagState flags,
        ResolveResult resolved,
        BuildResult built,
        bool overwritten)
    {
        var answers = resolved.Answers!;
        var files = new JsonObject();
        foreach (var item in built.Files!)
        {
            files[item.Key] = item.Value;
        }

        var (reason, missing) = ComponentizeBlock(store);
        return new JsonObject
        {
            ["answers"] = PublicAnswers(answers),
            ["command"] = CommandName,
            ["committed"] = !flags.DryRun,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-python-preview",
            ["dryRun"] = flags.DryRun,
            ["exitCode"] = 0,
            ["kinds"] = Arr(answers.Kinds),
            ["language"] = LanguageName,
            ["limitations"] = Limitations.DeepClone(),
            ["manifest"] = built.Manifest!.DeepClone(),
            ["ok"] = true,
            ["overwritten"] = overwritten,
            ["paths"] = new JsonObject
            {
                ["cache"] = "dramenex-ext://cache/index.json",
                ["config"] = "dramenex-ext://config/user.json",
                ["sdk"] = built.Root!,
            },
            [Support] = new JsonObject
            {
                ["componentized"] = false,
                ["missingCommand"] = missing,
                ["packageInstall"] = "unproven",
                ["reason"] = reason,
                ["spawned"] = false,
                ["status"] = "preview_blocked",
                ["windowsNativeInstall"] = "unproven",
                ["wslNativeInstall"] = "unproven",
            },
            ["root"] = built.Root!,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["support"] = Support,
            ["telemetry"] = TelemetryView(store),
            ["toolchain"] = ToolchainView(store),
            ["tree"] = new JsonObject
            {
                ["files"] = files,
            },
        };
    }

    /// <summary>
    /// Output is left out, and optIn is written as true whatever merged.OptIn holds; this view is
    /// scanned in ResolveAnswers and embedded in TemplateDocument.
    /// </summary>
    private static JsonObject PublicAnswers(AnswerState answers)
    {
        return new JsonObject
        {
            ["configId"] = answers.ConfigId,
            ["events"] = Arr(answers.Events),
            ["kinds"] = Arr(answers.Kinds),
            ["language"] = answers.Language,
            ["license"] = answers.License,
            ["name"] = answers.Name,
            ["optIn"] = true,
            ["packageId"] = answers.PackageId,
            ["publisher"] = answers.Publisher,
        };
    }

    /// <summary>
    /// Constant view of support status; unlike ComponentizeBlock it always reports
    /// toolchain_absent.
    /// </summary>
    private static JsonObject MatrixView()
    {
        return new JsonObject
        {
            ["componentize"] = "toolchain_absent",
            ["language"] = LanguageName,
            ["missingCommand"] = MissingCommand,
            ["packageInstall"] = "unproven",
            ["support"] = Support,
            ["windowsNativeInstall"] = "unproven",
            ["wslNativeInstall"] = "unproven",
        };
    }

    /// <summary>
    /// Reports the store's presence flags alongside the pinned versions used in the generated
    /// requirements and pyproject.
    /// </summary>
    private static JsonObject ToolchainView(DramenexExtPythonPreviewStore store)
    {
        return new JsonObject
        {
            ["componentizePy"] = new JsonObject
            {
                ["command"] = MissingCommand,
                ["pin"] = "0.25.0",
                ["present"] = store.ComponentizePyPresent,
            },
            [LanguageName] = new JsonObject
            {
                ["command"] = LanguageName,
                ["pin"] = "3.12.10",
                ["present"] = store.PythonPresent,
            },
        };
    }

    /// <summary>
    /// Both fields always carry the same value.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtPythonPreviewStore store)
    {
        return new JsonObject
        {
            ["enabled"] = store.TelemetryOptIn,
            ["optIn"] = store.TelemetryOptIn,
        };
    }

    /// <summary>
    /// The document is canonicalised, reparsed and canonicalised again, so the JSON text and the
    /// cloned element describe the same canonical form. In JSON mode stdout is that text plus a
    /// newline. Otherwise stdout is the human line, or empty when quiet.
    /// </summary>
    private static DramenexExtCliResult Succeed(
        DramenexExtPythonPreviewStore store,
        FlagState flags,
        JsonObject document,
        string humanStdout,
        string command)
    {
        var payload = DramenexExtCli.CanonicalJson(JsonNode.Parse(DramenexExtCli.CanonicalJson(document)));
        using (var doc = JsonDocument.Parse(payload))
        {
            // Clone lets the element outlive the disposed JsonDocument.
            var json = doc.RootElement.Clone();
            var jsonMode = flags.Json;
            var stdout = jsonMode
                ? payload + "\n"
                : (flags.Quiet ? "" : humanStdout);

            if (stdout.Length > 0 && !stdout.EndsWith('\n'))
            {
                stdout += "\n";
            }

            // The verbose trace goes to stderr only in human mode without --quiet, for example
            // "dramenex-ext: verbose command=python-preview telemetry=off json=false".
            var stderr = !jsonMode && !flags.Quiet && flags.Verbose
                ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")} json={(jsonMode ? "true" : "false")}\n"
                : "";

            return Seal(new DramenexExtCliResult(
                true,
                "ok",
                null,
                0,
                command,
                stdout,
                stderr,
                json,
                jsonMode,
                null,
                store.Storage,
                json), store);
        }
    }

    /// <summary>
    /// Builds a failure result and its diagnostic. JSON mode puts the diagnostic on stdout and
    /// leaves stderr empty; human mode leaves stdout empty and writes "dramenex-ext: &lt;code&gt;"
    /// to stderr. Status is "cancelled" only for the cancelled code.
    /// </summary>
    private static DramenexExtCliResult Deny(
        DramenexExtPythonPreviewStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null,
        string? reason = null,
        string? missingCommand = null)
    {
        var exitCode = ExitCodeFor(code);
        var status = code == "cancelled" ? "cancelled" : "failed";

        var diagnostic = new JsonObject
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

        // preview_blocked diagnostics also carry the toolchain reason, defaulting to
        // toolchain_absent, plus the install status fields.
        if (code == "preview_blocked")
        {
            diagnostic["missingCommand"] = missingCommand ?? MissingCommand;
            diagnostic["packageInstall"] = "unproven";
            diagnostic["reason"] = reason ?? "toolchain_absent";
            diagnostic["support"] = Support;
            diagnostic["windowsNativeInstall"] = "unproven";
            diagnostic["wslNativeInstall"] = "unproven";
        }

        if (code is "stable_claim_forbidden" or "preview_opt_in_required")
        {
            diagnostic["support"] = Support;
        }

        // The same canonical round trip as in Succeed, so success and failure JSON are formatted
        // the same way.
        var payload = DramenexExtCli.CanonicalJson(JsonNode.Parse(DramenexExtCli.CanonicalJson(diagnostic)));
        using var doc = JsonDocument.Parse(payload);
        var json = doc.RootElement.Clone();

        return Seal(new DramenexExtCliResult(
            false,
            status,
            code,
            exitCode,
            command,
            jsonMode ? payload + "\n" : "",
            jsonMode ? "" : ("dramenex-ext: " + code + "\n"),
            json,
            jsonMode,
            pointer,
            store.Storage,
            json), store);
    }

    /// <summary>
    /// Final screen over everything a caller could see: stdout, stderr and the canonical JSON. Any
    /// scanner hit replaces the whole result with a secret_in_cli diagnostic that keeps only the
    /// command and JSON mode. The original code and pointer are dropped, and stdout is emptied even
    /// in JSON mode.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtPythonPreviewStore store)
    {
        var visible = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()))}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(visible) || ScanPythonPreviewText(visible) is not null)
        {
            var blocked = DramenexExtCli.CanonicalJson(new JsonObject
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
            });

            using var doc = JsonDocument.Parse(blocked);
            return new DramenexExtCliResult(
                false,
                "failed",
                "secret_in_cli",
                DramenexExtCli.ExitCodes["secret_in_cli"],
                result.Command,
                "",
                "dramenex-ext: secret_in_cli\n",
                doc.RootElement.Clone(),
                result.JsonMode,
                "/argv",
                store.Storage,
                null);
        }

        return result;
    }

    /// <summary>
    /// The preview-specific codes listed here exit with 2; others use DramenexExtCli.ExitCodes, and
    /// codes missing from that table exit with 1.
    /// </summary>
    private static int ExitCodeFor(string code)
    {
        if (code is "preview_blocked" or "preview_opt_in_required" or "stable_claim_forbidden" or "toolchain_absent" or "collision" or "unsupported_matrix_cell")
        {
            return 2;
        }

        return DramenexExtCli.ExitCodes.TryGetValue(code, out var value) ? value : 1;
    }

    /// <summary>
    /// Exact token match only, so "--json=true" does not count; used before parsing, when no flag
    /// state exists yet.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv)
    {
        return argv.Contains("--json") || argv.Contains("-j");
    }

    /// <summary>
    /// Returns the first hit in argv order, so an earlier token decides the code.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var item in values)
        {
            var found = ScanPythonPreviewText(item);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first scan of string values only; property names and non-string scalars are skipped,
    /// and the first hit in enumeration order is returned.
    /// </summary>
    private static string? ScanAnswers(JsonNode? value)
    {
        if (value is null)
        {
            return null;
        }

        if (value is JsonValue scalar)
        {
            return scalar.TryGetValue(out string? text) ? ScanPythonPreviewText(text) : null;
        }

        if (value is JsonArray arr)
        {
            foreach (var item in arr)
            {
                var found = ScanAnswers(item);
                if (found is not null)
                {
                    return found;
                }
            }

            return null;
        }

        if (value is JsonObject obj)
        {
            foreach (var item in obj)
            {
                var found = ScanAnswers(item.Value);
                if (found is not null)
                {
                    return found;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Wraps the generated files in a JsonObject so ScanAnswers can walk their contents; the keys,
    /// being paths, are not scanned.
    /// </summary>
    private static JsonObject FilesNode(Dictionary<string, string> files)
    {
        var node = new JsonObject();
        foreach (var item in files)
        {
            node[item.Key] = item.Value;
        }

        return node;
    }

    /// <summary>
    /// Yields a JSON null for a missing value, so the property stays in the diagnostic with a null
    /// value instead of being left out.
    /// </summary>
    private static JsonNode JsonString(string? value)
    {
        return value is null ? JsonNode.Parse("null")! : JsonValue.Create(value)!;
    }

    private static JsonArray Arr(IEnumerable<string> items)
    {
        var arr = new JsonArray();
        foreach (var item in items)
        {
            arr.Add(item);
        }

        return arr;
    }

    /// <summary>
    /// For example ["tools, llmProviders,,"] becomes ["tools", "llmProviders"]; blank pieces are
    /// dropped after trimming.
    /// </summary>
    private static List<string> FlattenKinds(List<string> values)
    {
        return values
            .SelectMany(item => item.Split(','))
            .Select(item => item.Trim())
            .Where(item => item.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Nested arrays are flattened recursively and strings are split on commas; numbers, booleans
    /// and objects contribute nothing.
    /// </summary>
    private static List<string> FlattenNode(JsonNode? node)
    {
        if (node is null)
        {
            return new List<string>();
        }

        if (node is JsonArray arr)
        {
            var list = new List<string>();
            foreach (var item in arr)
            {
                list.AddRange(FlattenNode(item));
            }

            return list;
        }

        if (node is JsonValue value && value.TryGetValue(out string? text))
        {
            return text
                .Split(',')
                .Select(item => item.Trim())
                .Where(item => item.Length > 0)
                .ToList();
        }

        return new List<string>();
    }

    /// <summary>
    /// Ordinal ordering puts uppercase before lowercase, which keeps the output stable across
    /// cultures.
    /// </summary>
    private static List<string> UniqueSorted(IEnumerable<string> values)
    {
        return values.Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Keeps everything before the last dot: "a.b.c" gives "a.b", and an id without a dot is
    /// returned unchanged.
    /// </summary>
    private static string PublisherFrom(string packageId)
    {
        var split = packageId.LastIndexOf('.');
        return split <= 0 ? packageId : packageId[..split];
    }

    /// <summary>
    /// A later write to the same relative path would replace the earlier content.
    /// </summary>
    private static void WriteFile(Dictionary<string, string> files, string root, string relative, string content)
    {
        files[root + relative] = content;
    }

    /// <summary>
    /// Failure helpers carry only a code and a JSON pointer; their payload fields stay null.
    /// </summary>
    private static ResolveResult FailResolve(string code, string pointer)
    {
        return new ResolveResult(false, code, pointer, null);
    }

    private static BuildResult FailBuild(string code, string pointer)
    {
        return new BuildResult(false, code, pointer, null, null, null);
    }
}
