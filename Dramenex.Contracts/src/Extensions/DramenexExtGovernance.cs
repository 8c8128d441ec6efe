/*
 * Runs the governance commands help, matrix and check against an in-memory store and returns a
 * sealed result. Execute screens raw arguments for secrets, private tokens and host paths, then
 * checks cancellation, storage, flags and contract version before dispatching. Matrix and check
 * compose results from the sister commands through Compose, which caches them on the store. They
 * then judge a fixed sample catalog in EvaluateCatalog and rewrite the virtual governance tree in
 * store.Files. Every success and denial passes through Seal, which rescans the rendered output,
 * and Run logs each result on the store; EvaluateFixture and ApplyDocument replay JSON fixtures
 * through Run.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Sample verification matrix, labels, and archival policy. Maintained
/// templates and samples must not rot: what it claims above must be built
/// and hosted below, or honestly labeled. One sealed authority over the
/// same brokered substrate as init, profile, and the sister commands.
/// </summary>
public static class DramenexExtGovernance
{
    /// <summary>
    /// Contract name and version are echoed in every help, payload and diagnostic document. A
    /// requested version other than ContractVersion is denied with unknown_contract_version.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-governance";
    public const string HelpKind = "dramenex-ext-governance-help";
    /// <summary>
    /// The only storage value Execute accepts. A store whose Storage differs is denied with
    /// unsupported_storage before argv is parsed.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// Fixed canary strings. ScanText rejects any value containing one of them, in addition to its
    /// pattern matches, and each maps to its own denial code.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4509canaryNEVER";
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex4509private";
    /// <summary>
    /// Prefix roots the virtual governance tree: every file WriteHostedTree writes and every sample
    /// uri sits under it, and DocsPrefix holds the four markdown pages.
    /// </summary>
    public const string Prefix = "dramenex-ext://governance/";
    public const string DocsPrefix = "dramenex-ext://governance/docs/";
    /// <summary>
    /// documentKind of check payloads. Matrix payloads use MatrixKind instead, as chosen in
    /// BuildPayload.
    /// </summary>
    public const string DocumentKind = "dramenex-ext-governance";
    public const string MatrixKind = "dramenex-ext-governance-matrix";

    /// <summary>
    /// Top-level commands. KnownCommands is built from this list, and RenderHelp looks each name up
    /// in CommandHelp, so a name added here needs a CommandHelp entry or help rendering throws.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands =
        new[] { "check", "help", "matrix" };

    /// <summary>
    /// Flags reported in the help document. Parsing itself is driven by LongFlags and ShortFlags.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags = new[]
    {
        "--contract-version",
        "--help",
        "--id",
        "--json",
        "--no-telemetry",
        "--package-id",
        "--project",
        "--quiet",
        "--telemetry",
        "--verbose",
    };

    /// <summary>
    /// Each path here must be backed by an advertised, built and hosted sample in CatalogSamples;
    /// EvaluateCatalog looks each one up by its path key.
    /// </summary>
    public static readonly IReadOnlyList<string> AdvertisedPaths = new[]
    {
        "declarative",
        "declarative/a2ui",
        "declarative/action-surface",
        "declarative/advanced-declarative",
        "declarative/configuration",
        "declarative/skill",
        "declarative/theme",
        "rust-stable",
    };

    /// <summary>
    /// Declared coverage lists. CoverageView reports them next to the values actually present in
    /// the catalog so the two can be compared.
    /// </summary>
    public static readonly IReadOnlyList<string> ExtensionTypes = new[]
    {
        "a2ui",
        "actions",
        "configuration",
        "skills",
        "surfaces",
        "themes",
    };

    public static readonly IReadOnlyList<string> Languages =
        new[] { "declarative", "go", "python", "rust" };

    public static readonly IReadOnlyList<string> AsyncTiers =
        new[] { "compat", "native-async", "none" };

    /// <summary>
    /// Exit codes by denial code: 2 for usage and catalog-policy failures, 3 for version and
    /// storage, 4 for sensitive content in arguments or output, and 130 for cancellation. Codes
    /// missing here fall back to DramenexExtCli.ExitCodes and then to 1 in ExitCodeFor.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["ok"] = 0,
            ["unknown_command"] = 2,
            ["unknown_flag"] = 2,
            ["invalid_usage"] = 2,
            ["quiet_verbose_conflict"] = 2,
            ["advertised_uncovered"] = 2,
            ["sample_unlabeled"] = 2,
            ["unsupported_hosted"] = 2,
            ["unknown_contract_version"] = 3,
            ["unsupported_storage"] = 3,
            ["secret_in_cli"] = 4,
            ["host_path_forbidden"] = 4,
            ["private_token_forbidden"] = 4,
            ["cancelled"] = 130,
        };

    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);

    /// <summary>
    /// These shape checks only decide whether an unknown flag, short flag or command name is echoed
    /// back in the diagnostic. A value that does not match is reported as null instead of being
    /// reflected; for example "--Foo" fails the lower-case rule and yields flag null.
    /// </summary>
    private static readonly Regex SafeFlag = new(
        "^--[a-z][a-z0-9-]{0,63}$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex SafeShort = new(
        "^-[A-Za-z]$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex SafeCommand = new(
        "^[a-z][a-z0-9-]{0,63}$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// No Multiline option is set, so every ^ alternative tests only the start of the whole string.
    /// In multi-line text such as the sealed view, only the unanchored /Users/ and /.dramenex/
    /// alternatives can match further in.
    /// </summary>
    private static readonly Regex HostPath = new(
        "(?:^[A-Za-z]:[\\\\/])" +
        "|(?:^\\\\\\\\)" +
        "|(?:^file://)" +
        "|(?:^~(?:/|$))" +
        "|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))" +
        "|(?:[\\\\/]Users[\\\\/])" +
        "|(?:[\\\\/]\\.dramenex[\\\\/])",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Case-insensitive prefix patterns. "bearer" must be followed by whitespace, so "Bearer abc"
    /// matches but "bearerabc" does not.
    /// </summary>
    private static readonly Regex PrivateToken = new(
        "ntcmd_|github_pat_|bearer\\s+",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches either prefix anywhere in the value, in any letter case.
    /// </summary>
    private static readonly Regex SecretMaterial = new(
        "sk_live_|sk_test_",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Long flag table. Key is the FlagState field name passed to AssignFlag, and Boolean true
    /// means the flag takes no value. So "--json=1" is rejected, while "--id=x" and "--id x" both
    /// work.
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
        };

    /// <summary>
    /// Short aliases all take no value and must be exactly two characters, so combined forms such
    /// as "-jq" are not split and fail as unknown_flag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags =
        new(StringComparer.Ordinal)
        {
            ["-h"] = "help",
            ["-j"] = "json",
            ["-q"] = "quiet",
            ["-v"] = "verbose",
        };

    private static readonly Dictionary<string, string> CommandHelp =
        new(StringComparer.Ordinal)
        {
            ["check"] = "Verify advertised paths stay built, hosted, and labeled",
            ["help"] = "Show this help",
            ["matrix"] = "Record the maintained sample/template verification matrix",
        };

    /// <summary>
    /// Both Run overloads go through this. The storage argument becomes the store's Storage, which
    /// Execute compares with the Storage constant.
    /// </summary>
    public static DramenexExtGovernanceStore CreateStore(string? storage = null) =>
        new(storage);

    /// <summary>Root of the governance inspection tree.</summary>
    public static string GovernanceRoot(string relative = "") =>
        Prefix + relative.TrimStart('/');

    /// <summary>
    /// Builds the plain-text help. Each command line is two spaces, the name padded to 12 columns,
    /// then its CommandHelp text, so "check" is followed by seven spaces before its description.
    /// The trailing empty element makes the joined text end in a newline.
    /// </summary>
    public static string RenderHelp()
    {
        string commands = string.Join(
            '\n',
            Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]));
        return string.Join('\n', new[]
        {
            "dramenex-ext governance - keep templates and samples from rotting",
            "",
            "Usage:",
            "  dramenex-ext governance <command> [options]",
            "  dramenex-ext matrix --json",
            "  dramenex-ext check --json",
            "",
            "Commands:",
            commands,
            "",
            "Every advertised path has a built and hosted sample in the matrix.",
            "Stale and preview samples are labeled or removed. Blocked languages are not hosted.",
            "40-01 new/inspect/profile stay unknown_command.",
            "",
        });
    }

    /// <summary>Execute <c>argv</c> (without the executable).</summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null) =>
        Run(CreateStore(storage), argv, cancelled, contractVersion);

    /// <summary>Execute against a shared store.</summary>
    public static DramenexExtCliResult Run(
        DramenexExtGovernanceStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Null argv entries become empty strings, which ScanText passes over; as a bare argument
        // one fails as unknown_command. The overload without a store creates a fresh one per call,
        // so telemetry choices, the compose cache and seeded files do not carry between calls;
        // pass a shared store to keep them.
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(),
            cancelled, contractVersion);
        // Every result, success or denial, is logged after sealing. Once the log exceeds 32
        // entries the oldest is dropped, so it holds the last 32 invocations.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        if (store.Invocations.Count > 32)
        {
            store.Invocations.RemoveAt(0);
        }
        return result;
    }

    /// <summary>Evaluate a fixture: seed, argv, and expected fields.</summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Matches) EvaluateFixture(
        JsonElement document,
        DramenexExtGovernanceStore? store = null)
    {
        // With no store given, the fixture runs on a fresh one, so state from other fixtures does
        // not leak in.
        store ??= CreateStore();
        DramenexExtCliResult? result = ApplyDocument(document, store);

        var mismatches = new List<string>();
        // Only fields present under expected are compared, and each differing field adds its name
        // to mismatches. A missing expected object therefore always matches.
        if (document.TryGetProperty("expected", out JsonElement expected)
            && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out JsonElement okExpected)
                && result.Ok != okExpected.GetBoolean())
            {
                mismatches.Add("ok");
            }
            if (expected.TryGetProperty("code", out JsonElement codeExpected))
            {
                // A JSON null expected code matches only a result with no code, which is what
                // Succeed produces.
                string? expectedCode = codeExpected.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                    ? null
                    : codeExpected.GetString();
                if (result.Code != expectedCode)
                {
                    mismatches.Add("code");
                }
            }
            if (expected.TryGetProperty("exitCode", out JsonElement exitExpected)
                && result.ExitCode != exitExpected.GetInt32())
            {
                mismatches.Add("exitCode");
            }
            if (expected.TryGetProperty("command", out JsonElement commandExpected)
                && result.Command != commandExpected.GetString())
            {
                mismatches.Add("command");
            }
            if (expected.TryGetProperty("status", out JsonElement statusExpected)
                && result.Status != statusExpected.GetString())
            {
                mismatches.Add("status");
            }

            // The json comparison uses the canonical renderings of both sides rather than their
            // raw text.
            bool jsonMatchedExpected = false;
            if (expected.TryGetProperty("json", out JsonElement jsonExpected))
            {
                jsonMatchedExpected = DramenexExtCli.CanonicalJson(
                        System.Text.Json.Nodes.JsonNode.Parse(result.Json.GetRawText())!)
                    == DramenexExtCli.CanonicalJson(
                        System.Text.Json.Nodes.JsonNode.Parse(jsonExpected.GetRawText())!);
                if (!jsonMatchedExpected)
                {
                    mismatches.Add("json");
                }
            }

            // stdout is compared only when json was not given or did not match. A matching json
            // expectation makes a differing stdout acceptable, while a failing json check leaves
            // stdout to be judged on its own.
            if (expected.TryGetProperty("stdout", out JsonElement stdoutExpected)
                && result.Stdout != stdoutExpected.GetString()
                && !jsonMatchedExpected)
            {
                mismatches.Add("stdout");
            }
        }

        // Matches is true exactly when no field was recorded as a mismatch.
        return (result, mismatches, mismatches.Count == 0);
    }

    /// <summary>Apply one fixture document (<c>argv</c> or <c>commands</c>).</summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtGovernanceStore store)
    {
        // A commands array replays each entry as its own fixture document on the same store, so
        // seeds and telemetry from earlier entries carry forward, and only the last result is
        // returned. An empty array yields an invalid_usage denial built directly by Deny; that
        // bypasses Run, so it is not added to the invocation log.
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("commands", out JsonElement commandsProp)
            && commandsProp.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (JsonElement node in commandsProp.EnumerateArray())
            {
                last = ApplyDocument(node, store);
            }
            return last ?? Deny(store, "invalid_usage", "/argv", jsonMode: false);
        }

        // Seed files are written into store.Files before the command runs, overwriting any entry
        // with the same key. A JSON null value is stored as empty text.
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("seed", out JsonElement seedProp)
            && seedProp.ValueKind == JsonValueKind.Object)
        {
            if (seedProp.TryGetProperty("files", out JsonElement filesProp)
                && filesProp.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty entry in filesProp.EnumerateObject())
                {
                    store.Files[entry.Name] = entry.Value.GetString() ?? "";
                }
            }
        }

        // A missing or non-array argv leaves argv empty, which Execute treats as help.
        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("argv", out JsonElement argvProp)
            && argvProp.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in argvProp.EnumerateArray())
            {
                argv.Add(item.GetString() ?? "");
            }
        }

        // Only JSON true counts as cancelled. False, strings and other values leave it unset.
        bool cancelled = document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("cancelled", out JsonElement cancelledProp)
            && cancelledProp.ValueKind == JsonValueKind.True;
        // A numeric contractVersion is read as an int and anything else as a string. Execute later
        // parses a string with int.TryParse, so "1" and 1 both pass.
        object? version = null;
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("contractVersion", out JsonElement versionProp))
        {
            version = versionProp.ValueKind == JsonValueKind.Number
                ? versionProp.GetInt32()
                : versionProp.GetString();
        }

        return Run(store, argv, cancelled, version);
    }

    private static DramenexExtCliResult Execute(
        DramenexExtGovernanceStore store,
        string[] argv,
        bool cancelled,
        object? contractVersion)
    {
        // Every raw argument is scanned before anything else, including cancellation, so a secret
        // in argv is reported even on a cancelled run. JSON mode here and in the next two checks
        // depends on a literal "--json" or "-j" in argv, because flags are not parsed yet.
        string? scannedCode = ScanValues(argv);
        if (scannedCode is not null)
        {
            return Deny(store, scannedCode, "/argv", jsonMode: ArgvIncludesJson(argv));
        }

        if (cancelled)
        {
            return Deny(store, "cancelled", "/signal", jsonMode: ArgvIncludesJson(argv));
        }

        // Storage is checked before parsing, so an unsupported store is reported even when argv is
        // malformed.
        if (store.Storage != Storage)
        {
            return Deny(store, "unsupported_storage", "/storage", jsonMode: ArgvIncludesJson(argv));
        }

        // A parse failure carries the flags seen up to the failing argument. So "--json --bogus"
        // is reported in JSON mode, while "--bogus --json" is not.
        Parsed parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json,
                command: parsed.Command, flag: parsed.Flag);
        }

        FlagState flags = parsed.FlagState;
        // Quiet and verbose together are rejected outright rather than one overriding the other.
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json,
                command: parsed.Command);
        }

        // Telemetry choices persist on the store for later runs. If both flags are given,
        // --no-telemetry wins because it is applied second. Both run before the version and
        // command checks, so a run later denied for those still changes the setting.
        if (flags.Telemetry)
        {
            store.TelemetryOptIn = true;
        }
        if (flags.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }

        // The --contract-version flag takes precedence over the contractVersion argument. A value
        // that is not an int and does not parse becomes int.MinValue, which never equals
        // ContractVersion. For example "--contract-version 2" and "--contract-version abc" both
        // fail with exit code 3, while "1" passes.
        object? effectiveVersion = flags.ContractVersion ?? contractVersion;
        if (effectiveVersion is not null)
        {
            int version = effectiveVersion is int number
                ? number
                : int.TryParse(effectiveVersion.ToString(), out int parsedVersion)
                    ? parsedVersion
                    : int.MinValue;
            if (version != ContractVersion)
            {
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json,
                    command: parsed.Command);
            }
        }

        // No command means help, and --help wins over any command, so "matrix --help" prints help
        // instead of the matrix.
        string command = parsed.Command ?? "help";
        if (flags.Help || command == "help")
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        }

        return command is "matrix" or "check"
            ? RunMatrixOrCheck(store, flags, command)
            : Deny(store, "unknown_command", "/argv", flags.Json, command: command);
    }

    private static DramenexExtCliResult RunMatrixOrCheck(
        DramenexExtGovernanceStore store,
        FlagState flags,
        string command)
    {
        // Compose must run first because EvaluateCatalog reads the gate's offered cell ids from
        // its result. The catalog is rebuilt on each call, so no sample nodes are shared between
        // runs.
        JsonObject composed = Compose(store);
        var samples = CatalogSamples();
        var verdict = EvaluateCatalog(samples, composed);

        // The hosted tree is rewritten before the verdict is acted on, so even a failing check
        // leaves matrix.json, policy.json and the docs in store.Files. Matrix never fails on the
        // verdict; only check turns a failed verdict into a denial.
        WriteHostedTree(store, samples, verdict, composed);
        if (command == "check" && !verdict.Ok)
        {
            // The full payload is reused as the denial document with its success fields
            // overwritten, so a failing check still reports samples, coverage and compose data.
            // All three verdict codes map to exit code 2.
            JsonObject? failPayload = BuildPayload(store, command, samples, verdict, composed);
            failPayload["code"] = verdict.Code;
            failPayload["exitCode"] = ExitCodeFor(verdict.Code ?? "advertised_uncovered");
            failPayload["ok"] = false;
            failPayload["pointer"] = verdict.Pointer;
            failPayload["status"] = "failed";
            return Deny(store, verdict.Code!, verdict.Pointer!, flags.Json,
                command: command, extra: failPayload);
        }

        JsonObject document = BuildPayload(store, command, samples, verdict, composed);
        // Human output is one line with the three verdict flags, for example "dramenex-ext
        // governance: matrix advertisedCovered=True staleLabeled=True previewLabeled=True".
        string human = $"dramenex-ext governance: {command} " +
            $"advertisedCovered={verdict.AdvertisedCovered} " +
            $"staleLabeled={verdict.StaleLabeled} " +
            $"previewLabeled={verdict.PreviewLabeled}\n";
        return Succeed(store, flags, document, human, command);
    }

    /// <summary>
    /// Fixed catalog of twelve samples. The eight that are advertised, built and hosted line up
    /// one-to-one with AdvertisedPaths; the four others (one preview, two blocked, one stale) are
    /// neither hosted nor advertised. Paths must stay unique, because EvaluateCatalog indexes them
    /// with ToDictionary, which throws on a duplicate key.
    /// </summary>
    private static JsonArray CatalogSamples()
    {
        var samples = new JsonArray();
        // The root declarative sample lists every entry of ExtensionTypes and has no language, so
        // CoverageView counts it as declarative.
        samples.Add(Sample("dramenex.samples.declarative", "declarative",
            advertised: true, hosted: true, built: true,
            owner: "dramenex.templates", support: "stable",
            asyncTier: "none", types: ExtensionTypes.ToArray()));
        samples.Add(Sample("dev.example.notes-a2ui", "declarative/a2ui",
            advertised: true, hosted: true, built: true,
            owner: "dramenex.templates", support: "stable", asyncTier: "none",
            types: new[] { "a2ui" }, templateId: "dramenex.templates.a2ui"));
        samples.Add(Sample("dev.example.notes-action-surface", "declarative/action-surface",
            advertised: true, hosted: true, built: true,
            owner: "dramenex.templates", support: "stable", asyncTier: "none",
            types: new[] { "actions", "surfaces" },
            templateId: "dramenex.templates.action-surface"));
        samples.Add(Sample("dev.example.notes-advanced", "declarative/advanced-declarative",
            advertised: true, hosted: true, built: true,
            owner: "dramenex.templates", support: "stable", asyncTier: "none",
            types: new[] { "a2ui", "skills", "themes" },
            templateId: "dramenex.templates.advanced-declarative"));
        samples.Add(Sample("dev.example.notes-config", "declarative/configuration",
            advertised: true, hosted: true, built: true,
            owner: "dramenex.templates", support: "stable", asyncTier: "none",
            types: new[] { "configuration" },
            templateId: "dramenex.templates.configuration"));
        samples.Add(Sample("dev.example.notes-skill", "declarative/skill",
            advertised: true, hosted: true, built: true,
            owner: "dramenex.templates", support: "stable", asyncTier: "none",
            types: new[] { "skills" }, templateId: "dramenex.templates.skill"));
        samples.Add(Sample("dev.example.notes-theme", "declarative/theme",
            advertised: true, hosted: true, built: true,
            owner: "dramenex.templates", support: "stable", asyncTier: "none",
            types: new[] { "themes" }, templateId: "dramenex.templates.theme"));
        samples.Add(Sample("dev.example.rust-stable", "rust-stable",
            advertised: true, hosted: true, built: true,
            owner: "dramenex.sdk", support: "stable", asyncTier: "compat",
            types: new[] { "skills" }, language: "rust"));
        // Preview support and preview true each pull this sample into the previewLabeled check. It
        // passes because the sample is labeled preview and is neither hosted nor advertised.
        samples.Add(Sample("dev.example.python-preview", "python-preview",
            advertised: false, hosted: false, built: false,
            owner: "dramenex.preview", support: "preview", asyncTier: "compat",
            types: new[] { "skills" }, language: "python",
            label: "preview", preview: true, archival: "label-not-hosted"));
        samples.Add(Sample("dev.example.go", "go",
            advertised: false, hosted: false, built: false,
            owner: "dramenex.sdk", support: "blocked", asyncTier: "compat",
            types: new[] { "skills" }, language: "go",
            label: "blocked", archival: "do-not-advertise-as-hosted"));
        samples.Add(Sample("dev.example.rust-native", "rust-native",
            advertised: false, hosted: false, built: false,
            owner: "dramenex.sdk", support: "blocked", asyncTier: "native-async",
            types: new[] { "skills" }, language: "rust",
            label: "blocked", archival: "do-not-advertise-as-hosted"));
        // As the only sample with stale true, this entry alone decides staleLabeled. Its stale
        // label and its false hosted and advertised flags make that check pass.
        samples.Add(Sample("dev.example.notes-skill-v0", "declarative/skill-v0",
            advertised: false, hosted: false, built: false,
            owner: "dramenex.templates", support: "retired", asyncTier: "none",
            types: new[] { "skills" }, templateId: "dramenex.templates.skill",
            label: "stale", archival: "removed", preview: false, stale: true));
        return samples;
    }

    private static JsonObject Sample(
        string id,
        string path,
        bool advertised,
        bool hosted,
        bool built,
        string owner,
        string support,
        string asyncTier,
        string[] types,
        string? language = null,
        string? label = null,
        string? templateId = null,
        string? archival = null,
        bool preview = false,
        bool stale = false)
    {
        var typesArray = new JsonArray();
        foreach (string entry in types.OrderBy(item => item, StringComparer.Ordinal))
        {
            typesArray.Add(entry);
        }
        return new JsonObject
        {
            ["advertised"] = advertised,
            ["advertisedCovered"] = advertised && built && hosted,
            ["archival"] = JsonString(archival),
            ["asyncTier"] = asyncTier,
            ["built"] = built,
            ["hosted"] = hosted,
            ["id"] = id,
            ["label"] = JsonString(label),
            ["language"] = JsonString(language),
            ["owner"] = owner,
            ["path"] = path,
            ["preview"] = preview,
            ["stale"] = stale,
            ["support"] = support,
            ["templateId"] = JsonString(templateId),
            ["types"] = typesArray,
            ["uri"] = GovernanceRoot("samples/" + path + "/"),
        };
    }

    private static Verdict EvaluateCatalog(JsonArray samples, JsonObject composed)
    {
        // Indexes samples by path. Advertised paths and the gate's offered ids are both looked up
        // by this key.
        var byPath = samples
            .Select(item => item!.AsObject())
            .ToDictionary(item => item["path"]!.GetValue<string>(), StringComparer.Ordinal);

        // Every advertised path needs a sample with advertised, built, hosted and the derived
        // advertisedCovered all true. A path missing from the catalog fails the check.
        bool advertisedCovered = AdvertisedPaths.All(path =>
            byPath.TryGetValue(path, out JsonObject? item)
            && item["advertised"]!.GetValue<bool>()
            && item["built"]!.GetValue<bool>()
            && item["hosted"]!.GetValue<bool>()
            && item["advertisedCovered"]!.GetValue<bool>());

        // The rule runs over stale samples only, so with none it passes vacuously. Each stale
        // sample must be labeled stale and be neither hosted nor advertised.
        bool staleLabeled = samples
            .Select(item => item!.AsObject())
            .Where(item => item["stale"]!.GetValue<bool>())
            .All(item => item["label"]?.GetValue<string>() == "stale"
                && !item["hosted"]!.GetValue<bool>()
                && !item["advertised"]!.GetValue<bool>());

        // A sample counts as preview by its preview flag or by support "preview". Either way it
        // must carry the preview label and stay unhosted and unadvertised.
        bool previewLabeled = samples
            .Select(item => item!.AsObject())
            .Where(item => item["preview"]!.GetValue<bool>()
                || item["support"]!.GetValue<string>() == "preview")
            .All(item => item["label"]?.GetValue<string>() == "preview"
                && !item["hosted"]!.GetValue<bool>()
                && !item["advertised"]!.GetValue<bool>());

        // Any blocked, preview or retired sample that is hosted or advertised sets this flag,
        // which later fails the verdict.
        bool unsupportedHosted = samples
            .Select(item => item!.AsObject())
            .Any(item =>
                (item["support"]!.GetValue<string>() is "blocked" or "preview" or "retired")
                && (item["hosted"]!.GetValue<bool>() || item["advertised"]!.GetValue<bool>()));

        // Each id the local gate offered must name a catalog path that is advertised, built and
        // hosted. An offered id absent from the catalog, or one naming an unhosted sample such as
        // "go", fails coverage; an empty offered list passes.
        bool offeredHosted = composed["gate"]!.AsObject()["offered"]!.AsArray()
            .Select(item => item!.GetValue<string>())
            .ToArray()
            .All(id => byPath.TryGetValue(id, out JsonObject? item)
                && item["advertised"]!.GetValue<bool>()
                && item["built"]!.GetValue<bool>()
                && item["hosted"]!.GetValue<bool>());

        // Failures are reported in a fixed order (coverage, then labels, then unsupported
        // hosting), so only the first failing rule supplies the code and pointer. Later branches
        // set the earlier flags to true because reaching them means those checks passed.
        if (!advertisedCovered || !offeredHosted)
        {
            return new Verdict(false, "advertised_uncovered", "/matrix/advertised",
                AdvertisedCovered: advertisedCovered,
                StaleLabeled: staleLabeled,
                PreviewLabeled: previewLabeled,
                UnsupportedHosted: unsupportedHosted);
        }

        if (!staleLabeled || !previewLabeled)
        {
            return new Verdict(false, "sample_unlabeled", "/matrix/labels",
                AdvertisedCovered: true,
                StaleLabeled: staleLabeled,
                PreviewLabeled: previewLabeled,
                UnsupportedHosted: unsupportedHosted);
        }

        if (unsupportedHosted)
        {
            return new Verdict(false, "unsupported_hosted", "/matrix/hosted",
                AdvertisedCovered: true,
                StaleLabeled: true,
                PreviewLabeled: true,
                UnsupportedHosted: unsupportedHosted);
        }

        // With the current catalog, the advertised, stale, preview and unsupported rules all pass,
        // so the verdict depends only on which ids the gate offers.
        return new Verdict(true, null, null, true, true, true, false);
    }

    /// <summary>
    /// Assembles the success document. samples and the cached compose object are deep-cloned
    /// because a JsonNode can have only one parent, and the compose object stays cached on the
    /// store for later runs.
    /// </summary>
    private static JsonObject BuildPayload(
        DramenexExtGovernanceStore store,
        string command,
        JsonArray samples,
        Verdict verdict,
        JsonObject composed)
    {
        return new JsonObject
        {
            ["advertisedCovered"] = verdict.AdvertisedCovered,
            ["advertisedPaths"] = ToArray(AdvertisedPaths),
            ["archival"] = ArchivalRules(),
            ["command"] = command,
            ["compose"] = composed.DeepClone(),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["coverage"] = CoverageView(samples),
            ["dependencyUpdateCadence"] = CadenceView(),
            ["documentation"] = DocumentationLinks(),
            ["documentKind"] = command == "matrix" ? MatrixKind : DocumentKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["goldenGeneration"] = new JsonObject
            {
                ["check"] = composed["update"]!.AsObject()["ok"]!.GetValue<bool>(),
                ["command"] = "update --dry-run",
                ["ok"] = composed["update"]!.AsObject()["ok"]!.GetValue<bool>(),
                ["source"] = "dramenex-ext-template-update",
            },
            ["kind"] = Kind,
            ["ok"] = true,
            ["owners"] = OwnersView(),
            ["paths"] = new JsonObject
            {
                ["docs"] = DocsPrefix,
                ["matrix"] = GovernanceRoot("matrix.json"),
                ["policy"] = GovernanceRoot("policy.json"),
                ["root"] = Prefix,
            },
            ["previewLabeled"] = verdict.PreviewLabeled,
            ["previewLabeledStable"] = false,
            ["samples"] = samples.DeepClone(),
            ["securityPolicy"] = SecurityPolicy(),
            ["spawn"] = false,
            ["staleLabeled"] = verdict.StaleLabeled,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["support"] = SupportView(),
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
            ["unsupportedHosted"] = verdict.UnsupportedHosted,
        };
    }

    /// <summary>
    /// Rewrites the virtual tree in store.Files on every matrix or check run. It writes matrix.json
    /// and policy.json as canonical JSON plus a newline, four markdown pages under docs/, and one
    /// README.md per hosted sample. Entries are overwritten in place, and nothing here removes
    /// entries.
    /// </summary>
    private static void WriteHostedTree(
        DramenexExtGovernanceStore store,
        JsonArray samples,
        Verdict verdict,
        JsonObject composed)
    {
        // Only hosted samples are listed, so with the current catalog matrix.json's hosted array
        // holds the eight advertised paths.
        string[] hostedPaths = samples
            .Select(item => item!.AsObject())
            .Where(item => item["hosted"]!.GetValue<bool>())
            .Select(item => item["path"]!.GetValue<string>())
            .ToArray();

        store.Files[GovernanceRoot("matrix.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["advertisedCovered"] = verdict.AdvertisedCovered,
            ["advertisedPaths"] = ToArray(AdvertisedPaths),
            ["hosted"] = ToArray(hostedPaths),
            ["previewLabeled"] = verdict.PreviewLabeled,
            ["samples"] = samples.DeepClone(),
            ["staleLabeled"] = verdict.StaleLabeled,
        }) + "\n";
        store.Files[GovernanceRoot("policy.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["archival"] = ArchivalRules(),
            ["coverage"] = CoverageView(samples),
            ["dependencyUpdateCadence"] = CadenceView(),
            ["documentation"] = DocumentationLinks(),
            ["goldenGeneration"] = new JsonObject
            {
                ["check"] = composed["update"]!.AsObject()["ok"]!.GetValue<bool>(),
                ["command"] = "update --dry-run",
                ["source"] = "dramenex-ext-template-update",
            },
            ["owners"] = OwnersView(),
            ["securityPolicy"] = SecurityPolicy(),
            ["support"] = SupportView(),
        }) + "\n";
        store.Files[DocsPrefix + "owners.md"] = "# Sample owners\n\n" +
            "- declarative templates: dramenex.templates\n" +
            "- rust-stable: dramenex.sdk\n" +
            "- python preview: dramenex.preview (labeled, not hosted)\n" +
            "- blocked languages: dramenex.sdk (not advertised as hosted)\n\n";
        store.Files[DocsPrefix + "matrix.md"] = "# Verification matrix\n\n" +
            "Advertised paths must appear here as built and hosted samples.\n" +
            "Stale samples are labeled or removed. Preview samples are labeled and not hosted.\n\n";
        store.Files[DocsPrefix + "security.md"] = "# Sample security policy\n\n" +
            "- Secrets are forbidden in samples and CLI output.\n" +
            "- Host filesystem paths are forbidden; use dramenex-ext:// virtual trees.\n" +
            "- Private tokens are forbidden.\n\n";
        store.Files[DocsPrefix + "archival.md"] = "# Archival rules\n\n" +
            "- Stale after two minors without rebuild: label or remove.\n" +
            "- Preview: label, never advertise as hosted.\n" +
            "- Blocked languages: do not advertise as hosted.\n\n";
        foreach (JsonObject item in samples.Select(node => node!.AsObject())
            .Where(item => item["hosted"]!.GetValue<bool>()))
        {
            string samplePath = item["path"]!.GetValue<string>();
            string id = item["id"]!.GetValue<string>();
            string support = item["support"]!.GetValue<string>();
            string samplePrefix = item["uri"]!.GetValue<string>();
            store.Files[samplePrefix + "README.md"] =
                $"# {id}\n\nHosted sample for {samplePath}. Support: {support}.\n";
        }
    }

    /// <summary>
    /// The fixed policy views below are rebuilt on each call, so every document gets its own nodes;
    /// they are not derived from the catalog.
    /// </summary>
    private static JsonObject OwnersView() => new()
    {
        ["blocked"] = "dramenex.sdk",
        ["declarative"] = "dramenex.templates",
        ["preview"] = "dramenex.preview",
        ["rust-stable"] = "dramenex.sdk",
    };

    private static JsonObject SupportView() => new()
    {
        ["declarative"] = "stable",
        ["go"] = "blocked",
        ["python"] = "preview",
        ["rust-compat"] = "stable",
        ["rust-native"] = "blocked",
    };

    private static JsonObject CadenceView() => new()
    {
        ["blocked"] = "none",
        ["preview"] = "best-effort-no-sla",
        ["stable"] = "monthly-lock-refresh",
    };

    private static JsonObject SecurityPolicy() => new()
    {
        ["hostPaths"] = "virtual-trees-only",
        ["privateTokens"] = "forbidden",
        ["secretsInSamples"] = "forbidden",
    };

    private static JsonObject DocumentationLinks() => new()
    {
        ["archival"] = DocsPrefix + "archival.md",
        ["matrix"] = DocsPrefix + "matrix.md",
        ["owners"] = DocsPrefix + "owners.md",
        ["security"] = DocsPrefix + "security.md",
    };

    private static JsonObject ArchivalRules() => new()
    {
        ["blocked"] = "do-not-advertise-as-hosted",
        ["preview"] = "label-not-hosted",
        ["staleAction"] = "label-or-remove",
        ["staleAfter"] = "two-minor-without-rebuild",
    };

    /// <summary>
    /// Sets declared values beside present ones. The present sets come from the whole catalog,
    /// including unhosted samples: every type any sample lists, each sample's language with a
    /// missing language counted as declarative, and each async tier. Ordinal SortedSets keep them
    /// ordered and free of duplicates, so present languages come out as declarative, go, python and
    /// rust.
    /// </summary>
    private static JsonObject CoverageView(JsonArray samples)
    {
        var types = new SortedSet<string>(StringComparer.Ordinal);
        var languages = new SortedSet<string>(StringComparer.Ordinal);
        var asyncTiers = new SortedSet<string>(StringComparer.Ordinal);
        foreach (JsonObject item in samples.Select(node => node!.AsObject()))
        {
            foreach (JsonNode? entry in item["types"]!.AsArray())
            {
                types.Add(entry!.GetValue<string>());
            }
            // A JSON null language is not a JsonValue, so the pattern fails and the sample counts
            // as declarative.
            string? language = item["language"] is JsonValue value
                && value.TryGetValue(out string? text) ? text : null;
            languages.Add(language ?? "declarative");
            asyncTiers.Add(item["asyncTier"]!.GetValue<string>());
        }

        return new JsonObject
        {
            ["asyncTiers"] = ToArray(AsyncTiers),
            ["extensionTypes"] = ToArray(ExtensionTypes),
            ["languages"] = ToArray(Languages),
            ["present"] = new JsonObject
            {
                ["asyncTiers"] = ToArray(asyncTiers),
                ["extensionTypes"] = ToArray(types),
                ["languages"] = ToArray(languages),
            },
        };
    }

    /// <summary>Compose `dramenex-ext new/inspect/profile` first and summarize stable-relative results.</summary>
    private static JsonObject Compose(DramenexExtGovernanceStore store)
    {
        // Results are cached on the store the first time, so the five sister runs happen once per
        // store. Later matrix or check runs reuse them even if store state has changed; setting
        // ComposeCache to null forces a rerun.
        if (store.ComposeCache is not null)
        {
            return store.ComposeCache;
        }

        // These run in a fixed order on the store's own CLI, gate and update sub-stores. Only the
        // gate result affects the verdict, through its offered ids; the update result feeds
        // goldenGeneration.
        DramenexExtCliResult initResult = DramenexExtCli.Run(store.Cli, new[] { "new" });
        DramenexExtCliResult inspectResult = DramenexExtCli.Run(store.Cli, new[] { "inspect" });
        DramenexExtCliResult profileResult = DramenexExtCli.Run(store.Cli, new[] { "profile" });
        DramenexExtCliResult localGateResult = DramenexExtLocalGate.Run(
            store.Gate, new[] { "--json", "gate", "matrix" });
        DramenexExtCliResult updateResult = DramenexExtTemplateUpdate.Run(
            store.Update, new[] { "--json", "update", "--dry-run" });

        // Keeps only offered cells with a non-empty id. Cells without an id, or with an empty one,
        // are skipped rather than failing.
        var offered = new JsonArray();
        if (localGateResult.Json.TryGetProperty("offeredCells", out JsonElement offeredCells)
            && offeredCells.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement cell in offeredCells.EnumerateArray())
            {
                if (cell.TryGetProperty("id", out JsonElement idProp))
                {
                    string? id = idProp.GetString();
                    if (!string.IsNullOrEmpty(id))
                    {
                        offered.Add(id);
                    }
                }
            }
        }

        // The boolean fields are true only when the sub-result's JSON sets that property to JSON
        // true; a missing property or any other value reads as false.
        store.ComposeCache = new JsonObject
        {
            ["cli"] = new JsonObject
            {
                ["inspect"] = Probe(inspectResult),
                ["new"] = Probe(initResult),
                ["profile"] = Probe(profileResult),
            },
            ["gate"] = new JsonObject
            {
                ["code"] = JsonString(localGateResult.Code),
                ["exitCode"] = localGateResult.ExitCode,
                ["offered"] = offered,
                ["ok"] = localGateResult.Ok,
                ["remotePublish"] = localGateResult.Json.TryGetProperty("remotePublish", out JsonElement remoteProp)
                    && remoteProp.ValueKind == JsonValueKind.True,
                ["windowsWslIdentity"] = localGateResult.Json.TryGetProperty("windowsWslIdentity", out JsonElement wslProp)
                    && wslProp.ValueKind == JsonValueKind.True,
            },
            ["update"] = new JsonObject
            {
                ["code"] = JsonString(updateResult.Code),
                ["customPreserved"] = updateResult.Json.TryGetProperty("customPreserved", out JsonElement customProp)
                    && customProp.ValueKind == JsonValueKind.True,
                ["dryRun"] = updateResult.Json.TryGetProperty("dryRun", out JsonElement dryProp)
                    && dryProp.ValueKind == JsonValueKind.True,
                ["exitCode"] = updateResult.ExitCode,
                ["ok"] = updateResult.Ok,
                ["projectUnchanged"] = updateResult.Json.TryGetProperty("projectUnchanged", out JsonElement puProp)
                    && puProp.ValueKind == JsonValueKind.True,
            },
        };
        return store.ComposeCache;
    }

    /// <summary>
    /// Reduces a sister command result to its code, exit code and ok flag.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult result) => new()
    {
        ["code"] = JsonString(result.Code),
        ["exitCode"] = result.ExitCode,
        ["ok"] = result.Ok,
    };

    /// <summary>
    /// Telemetry here reflects the store after this run's telemetry flags, so "--telemetry --help"
    /// already reports optIn true.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtGovernanceStore store) => new()
    {
        ["advertisedPaths"] = ToArray(AdvertisedPaths),
        ["command"] = "help",
        ["commands"] = ToArray(Commands),
        ["contract"] = Contract,
        ["contractVersion"] = ContractVersion,
        ["documentKind"] = HelpKind,
        ["exitCode"] = 0,
        ["flags"] = ToArray(AllowedFlags),
        ["kind"] = Kind,
        ["ok"] = true,
        ["paths"] = new JsonObject
        {
            ["docs"] = DocsPrefix,
            ["root"] = Prefix,
        },
        ["previewLabeledStable"] = false,
        ["spawn"] = false,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store),
    };

    /// <summary>
    /// Scans left to right. "--" ends option parsing and makes the rest positionals; those were
    /// already screened by ScanValues in Execute. Long flags split at the first '=', value flags
    /// take an inline value or the next argument, and short flags are exact two-character aliases.
    /// Positionals are screened with ScanText and then resolved to one command.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();
        for (int index = 0; index < argv.Length; index++)
        {
            string raw = argv[index];
            if (raw == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (raw.StartsWith("--", StringComparison.Ordinal))
            {
                int eq = raw.IndexOf('=');
                string key = eq == -1 ? raw : raw[..eq];
                string? inline = eq == -1 ? null : raw[(eq + 1)..];
                if (!LongFlags.TryGetValue(key, out var descriptor))
                {
                    // For an unknown long flag, the key is echoed only if it fits SafeFlag, and
                    // the command reported is the one seen so far.
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals),
                        SafeFlag.IsMatch(key) ? key : null);
                }
                if (descriptor.Boolean)
                {
                    if (inline is not null)
                    {
                        return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals),
                            SafeFlag.IsMatch(key) ? key : null);
                    }
                    AssignFlag(ref flags, descriptor.Key, boolean: true, value: null);
                    continue;
                }
                // When no inline value is given, a value flag consumes the next argument and
                // advances index past it. A missing value, or one starting with '-', is
                // invalid_usage, so "--id --json" fails rather than taking "--json" as the id. An
                // empty inline value, as in "--id=", is accepted.
                string? value = inline ?? (index + 1 < argv.Length ? argv[++index] : null);
                if (value is null || value.StartsWith('-'))
                {
                    return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals));
                }
                // Flag values are rescanned here and reported with pointer /flags rather than
                // /argv.
                string? valueCode = ScanText(value);
                if (valueCode is not null)
                {
                    return Fail(valueCode, "/flags", flags, CommandFrom(positionals));
                }
                AssignFlag(ref flags, descriptor.Key, boolean: false, value: value);
                continue;
            }
            // Only tokens of exactly two characters are looked up as short flags. A lone "-" or a
            // longer single-dash token falls through to the unknown_flag branch below, which
            // echoes nothing.
            if (raw.StartsWith('-') && raw.Length == 2)
            {
                if (!ShortFlags.TryGetValue(raw, out string? key))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals),
                        SafeShort.IsMatch(raw) ? raw : null);
                }
                AssignFlag(ref flags, key, boolean: true, value: null);
                continue;
            }
            if (raw.StartsWith('-'))
            {
                return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals));
            }
            string? positionalCode = ScanText(raw);
            if (positionalCode is not null)
            {
                return Fail(positionalCode, "/argv", flags, CommandFrom(positionals));
            }
            positionals.Add(raw);
        }

        // "governance" is an optional leading word: "governance matrix" runs matrix, "governance"
        // alone means help, and a third positional is invalid_usage. Without it only one
        // positional is allowed, so "matrix check" fails.
        string? command = positionals.Count > 0 ? positionals[0] : null;
        if (command == "governance")
        {
            if (positionals.Count > 2)
            {
                return Fail("invalid_usage", "/argv", flags, command);
            }
            command = positionals.Count > 1 ? positionals[1] : "help";
        }
        else
        {
            if (positionals.Count > 1)
            {
                return Fail("invalid_usage", "/argv", flags, command);
            }
        }

        // Names other than check, help and matrix, including sister commands such as "new", become
        // unknown_command. The name is echoed only if it fits SafeCommand.
        if (command is not null && !KnownCommands.Contains(command))
        {
            return Fail("unknown_command", "/argv", flags,
                command: SafeCommand.IsMatch(command) ? command : null);
        }

        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Gives a best-effort command for diagnostics raised mid-parse, skipping a leading
    /// "governance". The result may be null and is not checked against KnownCommands.
    /// </summary>
    private static string? CommandFrom(List<string> positionals)
    {
        if (positionals.Count > 0 && positionals[0] == "governance")
        {
            return positionals.Count > 1 ? positionals[1] : null;
        }
        return positionals.FirstOrDefault();
    }

    /// <summary>
    /// Sets the FlagState field named by key. Repeating a value flag overwrites it, so the last
    /// occurrence wins; repeating a boolean flag has no further effect. Keys not listed are
    /// ignored.
    /// </summary>
    private static void AssignFlag(ref FlagState flags, string key, bool boolean, string? value)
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
            case "contractVersion":
                flags.ContractVersion = value!;
                break;
            case "id":
                flags.Id = value!;
                break;
            case "project":
                flags.Project = value!;
                break;
            case "packageId":
                flags.PackageId = value!;
                break;
        }
    }

    /// <summary>
    /// Packs a parse failure. FlagState is copied into the record so Execute still knows whether
    /// JSON mode was on.
    /// </summary>
    private static Parsed Fail(
        string code,
        string pointer,
        FlagState flags,
        string? command = null,
        string? flag = null) =>
        new(false, code, pointer, flags, command, flag);

    /// <summary>
    /// Serializes the document to canonical text once and parses it back, so the Json element and
    /// stdout come from the same text. Clone keeps the element usable after the JsonDocument is
    /// disposed.
    /// </summary>
    private static DramenexExtCliResult Succeed(
        DramenexExtGovernanceStore store,
        FlagState flags,
        JsonObject document,
        string humanStdout,
        string command)
    {
        string canonical = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canonical);
        JsonElement docElement = parsed.RootElement.Clone();
        bool jsonMode = flags.Json;
        // JSON mode wins over quiet: "--json --quiet" still prints the document, while quiet alone
        // prints nothing.
        string stdout = jsonMode
            ? canonical + "\n"
            : flags.Quiet
                ? ""
                : humanStdout;
        // Makes sure any non-empty stdout ends in a newline.
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
        {
            stdout += "\n";
        }
        // Verbose adds one stderr line, only in human mode, for example "dramenex-ext: verbose
        // command=matrix telemetry=off".
        string stderr = !jsonMode && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
            : "";
        var sealed_ = new DramenexExtCliResult(
            true, "ok", null, 0, command, stdout, stderr, docElement,
            jsonMode, null, store.Storage, docElement);
        // Successes are sealed too, so output that trips the scanners is turned into a
        // secret_in_cli denial.
        return Seal(sealed_, store);
    }

    /// <summary>
    /// When extra is given, it replaces the default diagnostic entirely, so the caller must supply
    /// code, exit code, pointer and status itself, as RunMatrixOrCheck does. JSON mode sends the
    /// document to stdout with empty stderr. Otherwise stdout is empty and stderr carries one line
    /// such as "dramenex-ext: unknown_flag".
    /// </summary>
    private static DramenexExtCliResult Deny(
        DramenexExtGovernanceStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null,
        JsonObject? extra = null)
    {
        int exitCode = ExitCodeFor(code);
        // Only cancellation gets status "cancelled"; every other code, including policy failures,
        // is "failed".
        string status = code == "cancelled" ? "cancelled" : "failed";
        JsonObject document = extra ?? new JsonObject
        {
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = exitCode,
            ["flag"] = JsonString(flag),
            ["ok"] = false,
            ["pointer"] = pointer,
            ["previewLabeledStable"] = false,
            ["spawn"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
        string canonical = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canonical);
        JsonElement docElement = parsed.RootElement.Clone();
        var result = new DramenexExtCliResult(
            false, status, code, exitCode, command,
            jsonMode ? canonical + "\n" : "",
            jsonMode ? "" : "dramenex-ext: " + code + "\n",
            docElement, jsonMode, pointer, store.Storage, docElement);
        return Seal(result, store);
    }

    /// <summary>
    /// Rechecks the finished result by joining stdout, stderr and the canonical JSON with newlines
    /// into one view, then passing it to the DramenexExtCli checks and to ScanText. If any check
    /// flags it, the result is replaced by a secret_in_cli denial with pointer /argv, whatever the
    /// scanner code was, keeping the original JSON mode.
    /// </summary>
    private static DramenexExtCliResult Seal(
        DramenexExtCliResult result,
        DramenexExtGovernanceStore store)
    {
        JsonNode? viewJson = JsonNode.Parse(result.Json.GetRawText());
        string view = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(viewJson!)}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(view)
            || DramenexExtCli.GuestViewExposesSensitiveMaterial(result)
            || ScanText(view) is not null)
        {
            return Deny(store, "secret_in_cli", "/argv",
                jsonMode: result.JsonMode);
        }
        return result;
    }

    /// <summary>
    /// enabled and optIn both mirror the store's TelemetryOptIn.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtGovernanceStore store) => new()
    {
        ["enabled"] = store.TelemetryOptIn,
        ["optIn"] = store.TelemetryOptIn,
    };

    /// <summary>
    /// Exact-match test used before parsing: "--json=1" does not count, but a "--json" after "--"
    /// does.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) =>
        argv.Any(item => item is "--json" or "-j");

    /// <summary>
    /// Scans in argument order and returns the first code found; once one argument fails, later
    /// ones are not checked.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (string item in values)
        {
            string? code = ScanText(item);
            if (code is not null)
            {
                return code;
            }
        }
        return null;
    }

    /// <summary>
    /// Checks run in a fixed precedence (secret, then private token, then host path), so a value
    /// matching several reports the first. Empty or null text always passes.
    /// </summary>
    private static string? ScanText(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }
        if (value.Contains(SecretCanary, StringComparison.Ordinal)
            || SecretMaterial.IsMatch(value))
        {
            return "secret_in_cli";
        }
        if (value.Contains(PrivateTokenCanary, StringComparison.Ordinal)
            || PrivateToken.IsMatch(value))
        {
            return "private_token_forbidden";
        }
        if (value.Contains(HostPathCanary, StringComparison.Ordinal)
            || LooksLikeHostPath(value))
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
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return HostPath.IsMatch(value) || Regex.IsMatch(value, "^[A-Za-z]:\\\\");
    }

    /// <summary>
    /// Governance codes resolve first. Any other code falls back to DramenexExtCli.ExitCodes and
    /// finally to exit code 1.
    /// </summary>
    private static int ExitCodeFor(string code) =>
        ExitCodes.TryGetValue(code, out int mapped) ? mapped : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);

    /// <summary>
    /// Copies the strings into a fresh JsonArray, so each document gets its own nodes.
    /// </summary>
    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (string item in values)
        {
            array.Add(item);
        }
        return array;
    }

    /// <summary>
    /// Turns null into a JSON null node rather than a "null" string.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// Parse outcome. Code and Pointer are set only on failure, Flag only for an echoed unknown
    /// flag, and Command may be null when no positional was given.
    /// </summary>
    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState FlagState,
        string? Command,
        string? Flag);

    /// <summary>
    /// Mutable struct filled through AssignFlag by ref. Value fields stay null when the flag was
    /// not given, which lets Execute fall back to the contractVersion argument.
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
    }

    /// <summary>
    /// The three labeled flags and UnsupportedHosted go into the payload even when Ok is false;
    /// Code and Pointer are null on success.
    /// </summary>
    private readonly record struct Verdict(
        bool Ok,
        string? Code,
        string? Pointer,
        bool AdvertisedCovered,
        bool StaleLabeled,
        bool PreviewLabeled,
        bool UnsupportedHosted);
}
