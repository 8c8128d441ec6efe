/*
 * Implements the template subcommand of a command-line tool over an in-memory virtual file store.
 * Argv is scanned for forbidden text, parsed into a FlagState, and dispatched by verb to handlers
 * that build canonical JSON result documents. Non-template commands go to DramenexExtNew.Run on
 * the store's wizard, and scaffolding also runs that wizard non-interactively, then lays a lock
 * file, fixture and per-template assets over its output. check, test, pack-input and install reuse
 * an existing scaffolded project or scaffold one first, and install copies the tree under an
 * install root. Every result passes through Succeed or Deny and then Seal.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Static Guest Extension template CLI.<br/>
/// Reference implementation of dramenex-ext template list/show/scaffold/check/test/pack-input/pipeline/install.<br/>
/// Declarative templates only; no backend language; runtime-free by construction.
/// </summary>
public static class DramenexExtTemplates
{
    /// <summary>
    /// Contract name and version stamped into every result, lock and cache document;
    /// ContractVersion is also the only value a requested contract version may equal.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    /// <summary>
    /// Written as the kind field of every lock document built by ContractLock.
    /// </summary>
    public const string Kind = "dramenex-ext-templates";
    /// <summary>
    /// Execute denies any store whose Storage differs from this value with unsupported_storage,
    /// before argv is parsed.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// The three canary constants are matched as exact ordinal substrings by ScanTemplateText,
    /// which maps each to its own diagnostic code.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4003canaryNEVER";
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex4003private";
    /// <summary>
    /// Virtual roots for template packs and installed copies; TemplateRoot and InstallRoot append
    /// ids to them.
    /// </summary>
    public const string Prefix = "dramenex-ext://template/";
    public const string InstallPrefix = "dramenex-ext://install/";
    /// <summary>
    /// Virtual path where SeedPreparedCache writes the template summary index; it is also reported
    /// in every paths view.
    /// </summary>
    public const string CacheIndex = "dramenex-ext://cache/templates/index.json";
    public const string Version = "1.0.0";
    public const string DocumentKind = "dramenex-ext-templates";
    /// <summary>
    /// documentKind of the help result document.
    /// </summary>
    public const string HelpKind = "dramenex-ext-templates-help";

    /// <summary>
    /// Verbs accepted after the template command, in alphabetical order; RenderHelp prints them in
    /// this order and looks each up in CommandHelp, so every entry needs a help line there.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands =
    [
        "check", "help", "install", "list", "pack-input", "pipeline", "scaffold", "show", "test",
    ];
    /// <summary>
    /// Ordinal set over Commands, used by Execute to reject unknown verbs.
    /// </summary>
    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    /// <summary>
    /// Published flag list returned in the help document; parsing itself uses LongFlags and
    /// ShortFlags.
    /// </summary>
    public static readonly IReadOnlyList<string> Flags =
    [
        "--all", "--contract-version", "--dry-run", "--force", "--help", "--id", "--json", "--language",
        "--license", "--name", "--no-telemetry", "--package-id", "--publisher", "--quiet", "--telemetry", "--verbose",
    ];
    /// <summary>
    /// The same six ids as Specs, in the same order; printed in help and counted for the list
    /// command's human line.
    /// </summary>
    public static readonly IReadOnlyList<string> Ids =
    [
        "dramenex.templates.a2ui",
        "dramenex.templates.action-surface",
        "dramenex.templates.advanced-declarative",
        "dramenex.templates.configuration",
        "dramenex.templates.skill",
        "dramenex.templates.theme",
    ];
    /// <summary>
    /// Maps diagnostic codes to exit codes: 2 for usage errors, 3 for contract, storage, cache and
    /// runner failures, 4 for sensitive input and 130 for cancellation. Deny falls back to 1 for
    /// any code not listed here, such as one passed through from the wizard.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["unknown_template"] = 2,
        ["unsupported_language"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["cache_unavailable"] = 3,
        ["runner_forbidden"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130,
    };

    /// <summary>
    /// Shape checks that decide whether an unknown flag or verb is echoed in a diagnostic; anything
    /// not matching is reported as null. SafeFlag allows two dashes, a lowercase letter and up to
    /// 63 more lowercase letters, digits or hyphens.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Matches paths ending in .cs, .wasm or Cargo.toml, ignoring case; scaffold, check and
    /// pipeline refuse any tree containing such a path.
    /// </summary>
    private static readonly Regex DummyPath = new(@"\.(cs|wasm)$|Cargo\.toml$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["check"] = "Validate a scaffolded template project without executing guest code",
        ["help"] = "Show this help",
        ["install"] = "Install example into the virtual store without starting a runner",
        ["list"] = "List versioned declarative templates",
        ["pack-input"] = "Emit canonical pack input of virtual files",
        ["pipeline"] = "Offline scaffold, check, test, and pack-input",
        ["scaffold"] = "Scaffold from a template using the new wizard",
        ["show"] = "Show template metadata, manifest, assets, and lock",
        ["test"] = "Run template fixtures without starting a runner",
    };

    /// <summary>
    /// Rows for the Template options section of RenderHelp; the angle-bracket placeholders appear
    /// only in help text.
    /// </summary>
    private static readonly (string Flag, string Description)[] FlagHelp =
    [
        ("--all", "Install every example template"),
        ("--dry-run", "Propose a tree without committing it"),
        ("--force", "Overwrite an existing virtual tree"),
        ("--id <id>", "Template id"),
        ("--language <lang>", "Rejected on declarative templates"),
        ("--license <spdx>", "SPDX license id"),
        ("--name <name>", "Display name"),
        ("--package-id <id>", "Package id"),
        ("--publisher <id>", "Publisher namespace"),
    ];

    /// <summary>
    /// Global options section of help; -h, -j, -q and -v are the short forms that ShortFlags
    /// accepts.
    /// </summary>
    private static readonly (string Flag, string Description)[] GlobalHelp =
    [
        ("--contract-version <n>", "Require CLI contract version"),
        ("--help, -h", "Show help"),
        ("--json, -j", "Write canonical JSON to stdout"),
        ("--no-telemetry", "Leave telemetry off"),
        ("--quiet, -q", "Suppress non-error human output"),
        ("--telemetry", "Opt in to telemetry (default: off)"),
        ("--verbose, -v", "Write extra diagnostics to stderr"),
    ];

    /// <summary>
    /// Long flag table used by ParseArgv. Key names the FlagState field that SetFlag sets, and
    /// Boolean marks flags taking no value, so --json=x is rejected while --id takes the next
    /// argument or an inline =value.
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
        ["--package-id"] = ("packageId", false),
        ["--publisher"] = ("publisher", false),
        ["--name"] = ("name", false),
        ["--license"] = ("license", false),
        ["--language"] = ("language", false),
        ["--dry-run"] = ("dryRun", true),
        ["--force"] = ("force", true),
        ["--all"] = ("all", true),
    };

    /// <summary>
    /// Only these four single-letter forms are known, and each maps to a boolean key.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };

    /// <summary>
    /// Mutable parse output; boolean fields only ever go from false to true, and value fields keep
    /// the last occurrence of a repeated flag.
    /// </summary>
    private sealed class FlagState
    {
        public bool Help, Json, Quiet, Verbose, Telemetry, NoTelemetry;
        public string? ContractVersion, Id, PackageId, Publisher, Name, License, Language;
        public bool DryRun, Force, All;
    }

    /// <summary>
    /// Outcome of ParseArgv. Command and Verb are the first two positionals seen so far, even on
    /// failure, so diagnostics can name them; Flag carries an echoable flag name only for
    /// unknown_flag.
    /// </summary>
    private readonly record struct ParseResult(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState Flags,
        string? Command,
        string? Verb,
        string? Flag);

    /// <summary>
    /// Shared outcome of DoScaffold, EnsureProject and DoPack; Code and Pointer are set only when
    /// Ok is false, and Manifest and Prompts are filled only by DoScaffold.
    /// </summary>
    private sealed class WorkResult
    {
        public bool Ok;
        public string? Code;
        public string? Pointer;
        public string PackageId = "";
        public string Root = "";
        public Dictionary<string, string> Files = new(StringComparer.Ordinal);
        public JsonNode? Manifest;
        public List<string> Prompts = [];
        public JsonObject Lock = [];
    }

    /// <summary>
    /// Static description of one template; Version always returns the class-wide Version, and
    /// ConfigId with ConfigScope adds configuration answers in ExampleAnswers.
    /// </summary>
    private readonly record struct TemplateSpec(
        string Id,
        string Title,
        string Description,
        string[] Kinds,
        string ExamplePackageId,
        string ExampleName,
        string? ConfigId = null,
        string? ConfigScope = null)
    {
        public string Version => DramenexExtTemplates.Version;
    }

    /// <summary>
    /// Result of CommitInstall: the install root and the file map rewritten to install paths.
    /// </summary>
    private readonly record struct InstallRecord(
        string PackageId,
        string Root,
        Dictionary<string, string> Files);

    /// <summary>
    /// The six built-in templates. Only advanced-declarative and configuration carry a ConfigId,
    /// and configuration has no kinds.
    /// </summary>
    private static readonly TemplateSpec[] Specs =
    [
        new("dramenex.templates.a2ui", "A2UI panel", "Runtime-free A2UI surface template", ["a2ui"],
            "dev.example.notes-a2ui", "Notes A2UI"),
        new("dramenex.templates.action-surface", "Action and surface", "Runtime-free action plus host surface template", ["actions", "surfaces"],
            "dev.example.notes-action-surface", "Notes action surface"),
        new("dramenex.templates.advanced-declarative", "Advanced declarative", "Runtime-free skill, theme, A2UI, and configuration template", ["a2ui", "skills", "themes"],
            "dev.example.notes-advanced", "Notes advanced", "notes-advanced", "installation"),
        new("dramenex.templates.configuration", "Configuration only", "Runtime-free configuration-only template", [],
            "dev.example.notes-config", "Notes configuration", "notes-config", "installation"),
        new("dramenex.templates.skill", "Skill", "Runtime-free skill template", ["skills"],
            "dev.example.notes-skill", "Notes skill"),
        new("dramenex.templates.theme", "Theme", "Runtime-free theme token template", ["themes"],
            "dev.example.notes-theme", "Notes theme"),
    ];

    /// <summary>
    /// Lookup by template id; ToDictionary would throw during type initialization if two specs
    /// shared an id.
    /// </summary>
    private static readonly Dictionary<string, TemplateSpec> SpecsById = Specs.ToDictionary(spec => spec.Id, StringComparer.Ordinal);

    // ---- public API ----

    public static DramenexExtTemplateStore CreateStore(string? storage = null, bool cachePrepared = true, bool? telemetryOptIn = null)
    {
        // cachePrepared is passed to the store, and the telemetry opt-in is overridden only when a
        // value is given; otherwise the store's own default stands.
        var store = new DramenexExtTemplateStore(storage, cachePrepared);
        if (telemetryOptIn is { } optIn) store.TelemetryOptIn = optIn;
        return store;
    }

    public static string TemplateRoot(string id, string version = "1.0.0") => $"{Prefix}{id}/{version}/";
    public static string InstallRoot(string packageId) => InstallPrefix + packageId + "/";

    /// <summary>
    /// Convenience overload that runs against a fresh store for the given storage.
    /// </summary>
    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null)
        => Run(CreateStore(storage), argv, cancelled, contractVersion);

    public static DramenexExtCliResult Run(DramenexExtTemplateStore store, IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
    {
        // Null argv entries become empty strings, so later scanning and parsing never see null.
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        // Each run is logged on the store; the log keeps the 32 most recent entries by dropping
        // the oldest once a 33rd is added.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        if (store.Invocations.Count > 32)
            store.Invocations.RemoveAt(0);
        return result;
    }

    public static string RenderHelp()
    {
        // Command names are padded to 12 characters and flag columns to 26; the final empty
        // element makes the joined text end with a newline.
        var commandRows = string.Join('\n', Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]));
        var flagRows = string.Join('\n', FlagHelp.Select(item => "  " + item.Flag.PadRight(26) + item.Description));
        var globalRows = string.Join('\n', GlobalHelp.Select(item => "  " + item.Flag.PadRight(26) + item.Description));
        return string.Join('\n', new[]
        {
            "dramenex-ext template - declarative archetype templates (contract-only)",
            "",
            "Usage:",
            "  dramenex-ext template <command> [options]",
            "  dramenex-ext template list",
            "  dramenex-ext template scaffold --id <id> --package-id <id>",
            "",
            "Commands:",
            commandRows,
            "",
            "Template options:",
            flagRows,
            "",
            "Global options:",
            globalRows,
            "",
            "Templates: " + string.Join(", ", Ids),
            "Declarative templates never ask for a backend language and never emit dummy components.",
            "",
        });
    }

    public static string? ScanTemplateText(string? text)
    {
        // Returns the first matching diagnostic code, or null for null, empty or clean text. The
        // checks run in order, so text holding several markers reports the secret code first. Text
        // passing these checks is then handed to DramenexExtNew.ScanNewText, whose result is
        // returned as is.
        if (string.IsNullOrEmpty(text)) return null;
        if (text.Contains(SecretCanary, StringComparison.Ordinal) || text.Contains("sk_live_dramenex4001canaryNEVER", StringComparison.Ordinal))
            return "secret_in_cli";
        if (text.Contains(PrivateTokenCanary, StringComparison.Ordinal) || text.Contains("ntcmd_dramenex4001private", StringComparison.Ordinal))
            return "private_token_forbidden";
        if (text.Contains(HostPathCanary, StringComparison.Ordinal) || text.Contains(HostPathCanary, StringComparison.Ordinal))
            return "host_path_forbidden";
        return DramenexExtNew.ScanNewText(text);
    }

    public static (DramenexExtCliResult Result, IReadOnlyList<string> FixtureFailures, bool FixturesOk) EvaluateFixture(JsonElement document, DramenexExtTemplateStore? store = null)
    {
        // Runs the fixture document, then compares only the expectation fields present under
        // expected; absent fields are not checked, and each mismatch adds its field name to
        // failures.
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var failures = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var okElement) && result.Ok != okElement.GetBoolean()) failures.Add("ok");
            if (expected.TryGetProperty("code", out var codeElement))
            {
                // A JSON null expected code matches a result that has no code.
                var code = codeElement.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : codeElement.GetString();
                if (result.Code != code) failures.Add("code");
            }
            if (expected.TryGetProperty("exitCode", out var exitElement) && result.ExitCode != exitElement.GetInt32()) failures.Add("exitCode");
            if (expected.TryGetProperty("command", out var commandElement) && result.Command != commandElement.GetString()) failures.Add("command");
            if (expected.TryGetProperty("status", out var statusElement) && result.Status != statusElement.GetString()) failures.Add("status");
            // The result JSON and the expected JSON are compared after canonicalizing both, so key
            // order and whitespace do not matter.
            var jsonMatches = expected.TryGetProperty("json", out var jsonElement)
                && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())) == DramenexExtCli.CanonicalJson(JsonNode.Parse(jsonElement.GetRawText()));
            if (expected.TryGetProperty("json", out jsonElement) && !jsonMatches) failures.Add("json");
            // A stdout mismatch is forgiven when the canonical JSON matched, so a fixture may list
            // stdout while its real assertion is on the JSON.
            if (expected.TryGetProperty("stdout", out var stdoutElement) && result.Stdout != stdoutElement.GetString() && !jsonMatches)
                failures.Add("stdout");
        }
        // FixturesOk is true exactly when no field names were collected.
        return (result, failures, failures.Count == 0);
    }

    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtTemplateStore store)
    {
        // A document with a commands array is a sequence: each element is applied in order against
        // the same store, so later commands see files and installs from earlier ones, and only the
        // last result is returned. An empty array yields an invalid_usage diagnostic. Other
        // top-level fields of such a document are not read.
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("commands", out var commands)
            && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? lastResult = null;
            foreach (var command in commands.EnumerateArray())
                lastResult = ApplyDocument(command, store);
            return lastResult ?? Deny(store, "invalid_usage", "/argv", false);
        }
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("seed", out var seed)
            && seed.ValueKind == JsonValueKind.Object
            && seed.TryGetProperty("files", out var seedFiles)
            && seedFiles.ValueKind == JsonValueKind.Object)
        {
            // Seed files are merged into the store before the run, overwriting existing paths; a
            // null value becomes an empty string.
            foreach (var prop in seedFiles.EnumerateObject())
                store.Files[prop.Name] = prop.Value.GetString() ?? "";
        }
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("cachePrepared", out var cachePrepared)
            && cachePrepared.ValueKind == JsonValueKind.False)
        {
            // Only an explicit false disables the prepared cache; true or absence leaves the store
            // unchanged.
            store.CachePrepared = false;
        }

        var argvItems = new List<string>();
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("argv", out var argv)
            && argv.ValueKind == JsonValueKind.Array)
        {
            // Null argv entries become empty strings, as in Run.
            foreach (var item in argv.EnumerateArray())
                argvItems.Add(item.GetString() ?? "");
        }
        // Only a JSON true marks the run as cancelled.
        var cancelled = document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("cancelled", out var cancelElement)
            && cancelElement.ValueKind == JsonValueKind.True;
        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var contractElement))
        {
            // A numeric contractVersion is read as an int and any other kind as a string; Execute
            // compares either form through its string value.
            contractVersion = contractElement.ValueKind == JsonValueKind.Number
                ? contractElement.GetInt32()
                : (object?)contractElement.GetString();
        }
        return Run(store, argvItems, cancelled, contractVersion);
    }

    // ---- seeding ----

    internal static void SeedPreparedCache(DramenexExtTemplateStore store)
    {
        // Writes the cache index, a canonical JSON document listing every spec's summary, and then
        // each template's full pack under its template root, all into store.Files.
        var summaries = new JsonArray();
        foreach (var spec in Specs)
            summaries.Add(SummaryOf(spec));
        // The index ends with a newline, as every file this class writes does.
        store.Files[CacheIndex] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["contract"] = (JsonNode)Contract,
            ["contractVersion"] = (JsonNode)ContractVersion,
            ["documentKind"] = (JsonNode)"dramenex-ext-templates-cache",
            ["offline"] = (JsonNode)true,
            ["prepared"] = (JsonNode)true,
            ["templates"] = (JsonNode)summaries,
        }) + "\n";
        foreach (var spec in Specs)
        {
            foreach (var (key, value) in BuildTemplatePack(spec))
                store.Files[key] = value;
        }
    }

    private static Dictionary<string, string> BuildTemplatePack(TemplateSpec spec)
    {
        var root = TemplateRoot(spec.Id, spec.Version);
        // Runs the wizard on a throwaway store with the spec's example answers, so seeding leaves
        // the caller's wizard state untouched.
        var scaffold = DramenexExtNew.Run(DramenexExtNew.CreateStore(), ["--json", "new", "--non-interactive"], answers: ExampleAnswers(spec));
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        if (scaffold.Ok)
        {
            var json = scaffold.Json;
            // Each wizard file path is rebased from the project root to the template root by
            // cutting the project root's length off the front, which assumes every tree path
            // starts with that root. If the wizard fails, the pack still gets the metadata, lock,
            // fixture and asset files below.
            if (json.TryGetProperty("tree", out var tree) && tree.TryGetProperty("files", out var treeFiles))
            {
                json = scaffold.Json;
                json = json.GetProperty("root");
                var projectRoot = json.GetString() ?? "";
                foreach (var item in treeFiles.EnumerateObject())
                {
                    files[root + item.Name[projectRoot.Length..]] = item.Value.GetString() ?? "";
                }
            }
        }
        // These writes come after the wizard files, so they replace any wizard file at the same
        // path.
        files[root + "template.json"] = DramenexExtCli.CanonicalJson(TemplateMetadata(spec)) + "\n";
        files[root + "lock.json"] = DramenexExtCli.CanonicalJson(ContractLock(spec)) + "\n";
        // The template fixture records the example package id; EvaluateProjectFixtures later
        // compares its packageId against the project under test.
        files[root + "fixtures/template.json"] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["kinds"] = Arr(spec.Kinds),
            ["packageId"] = (JsonNode)spec.ExamplePackageId,
            ["templateId"] = (JsonNode)spec.Id,
            ["templateVersion"] = (JsonNode)spec.Version,
        }) + "\n";
        WriteExtraAssets(files, root, spec);
        return files;
    }

    /// <summary>
    /// Per-template asset documents, each declaring requiresRuntime false and schema 2; an id not
    /// listed here gets no assets.
    /// </summary>
    private static (string Path, JsonObject Document)[] ExtraAssets(TemplateSpec spec)
    {
        switch (spec.Id)
        {
            case "dramenex.templates.a2ui":
                return [
                    ("assets/catalog.json", new JsonObject
                    {
                        ["compatibility"] = (JsonNode)new JsonObject { ["requiresRuntime"] = (JsonNode)false, ["schema"] = (JsonNode)2 },
                        ["kind"] = (JsonNode)"a2ui",
                        ["title"] = (JsonNode)"Notes A2UI",
                    }),
                ];
            case "dramenex.templates.action-surface":
                return [
                    ("assets/action.json", new JsonObject
                    {
                        ["compatibility"] = (JsonNode)new JsonObject { ["requiresRuntime"] = (JsonNode)false, ["schema"] = (JsonNode)2 },
                        ["kind"] = (JsonNode)"actions",
                        ["title"] = (JsonNode)"Notes action",
                    }),
                    ("assets/surface.json", new JsonObject
                    {
                        ["compatibility"] = (JsonNode)new JsonObject { ["requiresRuntime"] = (JsonNode)false, ["schema"] = (JsonNode)2 },
                        ["kind"] = (JsonNode)"surfaces",
                        ["title"] = (JsonNode)"Notes surface",
                    }),
                ];
            case "dramenex.templates.advanced-declarative":
                return [
                    ("assets/catalog.json", new JsonObject
                    {
                        ["compatibility"] = (JsonNode)new JsonObject { ["requiresRuntime"] = (JsonNode)false, ["schema"] = (JsonNode)2 },
                        ["kinds"] = Arr(["a2ui", "skills", "themes"]),
                        ["title"] = (JsonNode)"Notes advanced",
                    }),
                ];
            case "dramenex.templates.configuration":
                return [
                    ("assets/fields.json", new JsonObject
                    {
                        ["compatibility"] = (JsonNode)new JsonObject { ["requiresRuntime"] = (JsonNode)false, ["schema"] = (JsonNode)2 },
                        ["kind"] = (JsonNode)"configuration",
                        ["title"] = (JsonNode)"Notes configuration",
                    }),
                ];
            case "dramenex.templates.skill":
                return [
                    ("assets/skill.json", new JsonObject
                    {
                        ["compatibility"] = (JsonNode)new JsonObject { ["requiresRuntime"] = (JsonNode)false, ["schema"] = (JsonNode)2 },
                        ["kind"] = (JsonNode)"skills",
                        ["title"] = (JsonNode)"Notes skill",
                    }),
                ];
            case "dramenex.templates.theme":
                return [
                    ("assets/preview.json", new JsonObject
                    {
                        ["compatibility"] = (JsonNode)new JsonObject { ["requiresRuntime"] = (JsonNode)false, ["schema"] = (JsonNode)2 },
                        ["kind"] = (JsonNode)"themes",
                        ["title"] = (JsonNode)"Notes theme",
                    }),
                ];
        }
        return [];
    }

    // ---- execution ----

    private static DramenexExtCliResult Execute(DramenexExtTemplateStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        // Checks run in a fixed order: forbidden text anywhere in argv first, before anything is
        // parsed, then cancellation, then storage. At this stage JSON mode is judged only by a
        // literal --json or -j entry.
        var scan = ScanValues(argv);
        if (scan is not null) return Deny(store, scan, "/argv", ArgvIncludesJson(argv));
        if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        var parsed = ParseArgv(argv);
        // On a parse failure the diagnostic names the verb if one was seen, else the command.
        if (!parsed.Ok) return Deny(store, parsed.Code!, parsed.Pointer!, parsed.Flags.Json, parsed.Verb ?? parsed.Command, parsed.Flag);

        // Anything whose first positional is not template, including an empty argv, goes to the
        // wizard's own command handler with the raw argv.
        if (parsed.Command != "template")
            return DramenexExtNew.Run(store.Wizard, argv, cancelled, contractVersion);

        var flags = parsed.Flags;
        // --quiet together with --verbose is refused before any other template work.
        if (flags.Quiet && flags.Verbose) return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Verb ?? "template");
        // Both telemetry flags may be given; --no-telemetry is applied second and so wins. The
        // opt-in is set on the store, so it carries into later runs on that store.
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) store.TelemetryOptIn = false;
        // The --contract-version flag takes precedence over the contractVersion argument; either
        // must parse as an int equal to ContractVersion, so 1 passes and 2 gives
        // unknown_contract_version.
        var version = flags.ContractVersion ?? contractVersion?.ToString();
        if (version is not null
            && (!int.TryParse(version, out var parsedVersion) || parsedVersion != ContractVersion))
            return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Verb ?? "template");

        // A missing verb, as in plain template, shows help, and --help shows help for any verb,
        // even an unknown one.
        var verb = parsed.Verb ?? "help";
        if (flags.Help || verb == "help")
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        // Unknown verbs are echoed in the diagnostic only when they match SafeCommand.
        if (!KnownCommands.Contains(verb)) return Deny(store, "unknown_command", "/argv", flags.Json, SafeCommand.IsMatch(verb) ? verb : null);
        // Every verb except help requires the prepared cache, list included.
        if (!store.CachePrepared) return Deny(store, "cache_unavailable", "/cache", flags.Json, verb);

        if (verb == "list") return Succeed(store, flags, ListDocument(store), $"dramenex-ext template: {Ids.Count} declarative templates\n", "list");
        // install --all skips the --id requirement and the per-template lookup below.
        if (verb == "install" && flags.All) return RunInstallAll(store, flags);
        if (verb != "install" || !flags.All)
        {
            // Each remaining verb needs --id, and an id not in SpecsById gives unknown_template.
            if (flags.Id is null) return Deny(store, "invalid_usage", "/id", flags.Json, verb);
        }
        if (!SpecsById.TryGetValue(flags.Id ?? "", out var spec)) return Deny(store, "unknown_template", "/id", flags.Json, verb);
        // Any --language value is refused, since these templates take no backend language.
        if (flags.Language is not null) return Deny(store, "unsupported_language", "/language", flags.Json, verb);

        return verb switch
        {
            "show" => RunShow(store, flags, spec),
            "scaffold" => RunScaffold(store, flags, spec),
            "check" => RunCheck(store, flags, spec),
            "test" => RunTest(store, flags, spec),
            "pack-input" => RunPackInput(store, flags, spec),
            "install" => RunInstall(store, flags, spec),
            "pipeline" => RunPipeline(store, flags, spec),
            _ => Deny(store, "invalid_usage", "/argv", flags.Json, verb),
        };
    }

    private static ParseResult ParseArgv(string[] argv)
    {
        // Walks argv once, collecting positionals in rest and setting flags. For example template
        // show --id dramenex.templates.theme --json yields Command template, Verb show, Id set and
        // Json true.
        var flags = new FlagState();
        var rest = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var item = argv[index];
            // A bare -- ends flag parsing; everything after it counts as positional, even entries
            // starting with a dash.
            if (item == "--")
            {
                rest.AddRange(argv.Skip(index + 1));
                break;
            }
            if (item.StartsWith("--", StringComparison.Ordinal))
            {
                // A long flag may carry its value inline after the first =, as in --id=x; the key
                // is the text before it.
                var eq = item.IndexOf('=');
                var key = eq == -1 ? item : item[..eq];
                var inline = eq == -1 ? null : item[(eq + 1)..];
                if (!LongFlags.TryGetValue(key, out var spec))
                    return new ParseResult(false, "unknown_flag", "/flags", flags, rest.FirstOrDefault(), rest.ElementAtOrDefault(1), SafeFlag.IsMatch(key) ? key : null);
                if (spec.Boolean)
                {
                    if (inline is not null) return new ParseResult(false, "unknown_flag", "/flags", flags, rest.FirstOrDefault(), rest.ElementAtOrDefault(1), SafeFlag.IsMatch(key) ? key : null);
                    SetFlag(flags, spec.Key, true);
                    continue;
                }
                // A value flag takes the inline text, or else the next argv entry, which is then
                // skipped. A missing value, or one beginning with a dash as in --id --json, is
                // invalid_usage.
                var takeValue = inline ?? (index + 1 < argv.Length ? argv[index + 1] : null);
                if (inline is null) index++;
                if (takeValue is null || takeValue.StartsWith('-'))
                    return new ParseResult(false, "invalid_usage", "/flags", flags, rest.FirstOrDefault(), rest.ElementAtOrDefault(1), null);
                // Each flag value is scanned for forbidden text again here.
                var scanned = ScanTemplateText(takeValue);
                if (scanned is not null)
                    return new ParseResult(false, scanned, "/flags", flags, rest.FirstOrDefault(), rest.ElementAtOrDefault(1), null);
                SetFlag(flags, spec.Key, takeValue);
                continue;
            }
            // A two-character dash token is looked up as a short flag; a lone dash or any longer
            // single-dash token falls to the unknown_flag case below with no echoed name.
            if (item.StartsWith('-') && item.Length == 2)
            {
                if (!ShortFlags.TryGetValue(item, out var canonical))
                    return new ParseResult(false, "unknown_flag", "/flags", flags, rest.FirstOrDefault(), rest.ElementAtOrDefault(1), SafeShort.IsMatch(item) ? item : null);
                SetFlag(flags, canonical, true);
                continue;
            }
            if (item.StartsWith('-'))
                return new ParseResult(false, "unknown_flag", "/flags", flags, rest.FirstOrDefault(), rest.ElementAtOrDefault(1), null);
            rest.Add(item);
        }
        // At most two positionals, the command and the verb, are allowed.
        if (rest.Count > 2) return new ParseResult(false, "invalid_usage", "/argv", flags, rest.FirstOrDefault(), rest.ElementAtOrDefault(1), null);
        // The contract version must be all ASCII digits here; Execute then checks its numeric
        // value.
        if (flags.ContractVersion is not null && !Regex.IsMatch(flags.ContractVersion, "^[0-9]+$"))
            return new ParseResult(false, "unknown_contract_version", "/contractVersion", flags, rest.FirstOrDefault(), rest.ElementAtOrDefault(1), null);
        return new ParseResult(true, null, null, flags, rest.FirstOrDefault(), rest.ElementAtOrDefault(1), null);
    }

    /// <summary>
    /// Boolean keys are set to true whatever value is passed, and value keys cast value to string;
    /// an unrecognized key is ignored.
    /// </summary>
    private static void SetFlag(FlagState flags, string key, object value)
    {
        switch (key)
        {
            case "help": flags.Help = true; break;
            case "json": flags.Json = true; break;
            case "quiet": flags.Quiet = true; break;
            case "verbose": flags.Verbose = true; break;
            case "telemetry": flags.Telemetry = true; break;
            case "noTelemetry": flags.NoTelemetry = true; break;
            case "dryRun": flags.DryRun = true; break;
            case "force": flags.Force = true; break;
            case "all": flags.All = true; break;
            case "contractVersion": flags.ContractVersion = (string)value; break;
            case "id": flags.Id = (string)value; break;
            case "packageId": flags.PackageId = (string)value; break;
            case "publisher": flags.Publisher = (string)value; break;
            case "name": flags.Name = (string)value; break;
            case "license": flags.License = (string)value; break;
            case "language": flags.Language = (string)value; break;
        }
    }

    private static DramenexExtCliResult RunShow(DramenexExtTemplateStore store, FlagState flags, TemplateSpec spec)
    {
        // Reads the pack files from store.Files under the template root, as filled by
        // SeedPreparedCache; the lock and metadata in the result are rebuilt from the spec rather
        // than read from those files.
        var root = TemplateRoot(spec.Id, spec.Version);
        var files = FilesUnder(store.Files, root);
        var document = new JsonObject
        {
            ["command"] = (JsonNode)"show",
            ["contract"] = (JsonNode)Contract,
            ["contractVersion"] = (JsonNode)ContractVersion,
            ["documentKind"] = (JsonNode)"dramenex-ext-templates-show",
            ["executedGuest"] = (JsonNode)false,
            ["exitCode"] = (JsonNode)0,
            ["language"] = JsonString(null),
            ["lock"] = (JsonNode)ContractLock(spec),
            ["ok"] = (JsonNode)true,
            ["paths"] = (JsonNode)PathView(),
            ["requiresRuntime"] = (JsonNode)false,
            ["runnerStarted"] = (JsonNode)false,
            ["status"] = (JsonNode)"ok",
            ["storage"] = (JsonNode)Storage,
            ["telemetry"] = (JsonNode)TelemetryView(store),
            ["template"] = (JsonNode)TemplateMetadata(spec),
            ["tree"] = (JsonNode)new JsonObject { ["files"] = (JsonNode)FilesNode(files) },
        };
        // The human line names the template as id@version.
        return Succeed(store, flags, document, $"dramenex-ext template: {spec.Id}@{spec.Version}\n", "show");
    }

    private static DramenexExtCliResult RunScaffold(DramenexExtTemplateStore store, FlagState flags, TemplateSpec spec)
    {
        // DoScaffold runs the wizard and overlays the template files; a dry run still produces the
        // proposed tree but commits nothing, which the committed field reports.
        var work = DoScaffold(store, flags, spec);
        if (!work.Ok) return Deny(store, work.Code!, work.Pointer!, flags.Json, "scaffold");
        var document = new JsonObject
        {
            ["command"] = (JsonNode)"scaffold",
            ["committed"] = (JsonNode)(!flags.DryRun),
            ["contract"] = (JsonNode)Contract,
            ["contractVersion"] = (JsonNode)ContractVersion,
            ["documentKind"] = (JsonNode)"dramenex-ext-templates-scaffold",
            ["dryRun"] = (JsonNode)flags.DryRun,
            ["executedGuest"] = (JsonNode)false,
            ["exitCode"] = (JsonNode)0,
            ["language"] = JsonString(null),
            ["lock"] = (JsonNode)work.Lock.DeepClone(),
            ["manifest"] = (JsonNode)work.Manifest!.DeepClone(),
            ["ok"] = (JsonNode)true,
            ["paths"] = (JsonNode)PathView(work.Root),
            ["prompts"] = (JsonNode)Arr(work.Prompts),
            ["requiresRuntime"] = (JsonNode)false,
            ["root"] = (JsonNode)work.Root,
            ["runnerStarted"] = (JsonNode)false,
            ["status"] = (JsonNode)"ok",
            ["storage"] = (JsonNode)Storage,
            ["telemetry"] = (JsonNode)TelemetryView(store),
            ["templateId"] = (JsonNode)spec.Id,
            ["templateVersion"] = (JsonNode)spec.Version,
            ["tree"] = (JsonNode)new JsonObject { ["files"] = (JsonNode)FilesNode(work.Files) },
        };
        // The human line says dry-run or scaffolded, followed by the project root.
        var prefix = flags.DryRun ? "dry-run " : "scaffolded ";
        return Succeed(store, flags, document, $"dramenex-ext template: {prefix}{work.Root}\n", "scaffold");
    }

    private static DramenexExtCliResult RunCheck(DramenexExtTemplateStore store, FlagState flags, TemplateSpec spec)
    {
        var work = EnsureProject(store, flags, spec);
        if (!work.Ok) return Deny(store, work.Code!, work.Pointer!, flags.Json, "check");
        // check uses an existing project when the wizard store already holds its manifest,
        // otherwise it scaffolds one first, and refuses trees with dummy paths.
        if (DummyPaths(work.Files).Count > 0) return Deny(store, "invalid_usage", "/tree", flags.Json, "check");
        // Delegates validation to the wizard's CLI check in JSON mode; its failure code is passed
        // through, or invalid_usage when it has none.
        var cli = DramenexExtCli.Run(store.Wizard.Cli, ["--json", "check"]);
        if (!cli.Ok) return Deny(store, cli.Code ?? "invalid_usage", "/check", flags.Json, "check");
        // Only the guest-execution flag and the host process count are copied from the CLI check
        // output; a missing or non-numeric count is reported as 0.
        var cliExecutedGuest = cli.Json.TryGetProperty("executedGuest", out var cliGuestExecuted)
            && cliGuestExecuted.ValueKind == JsonValueKind.True;
        var cliHostProcesses = cli.Json.TryGetProperty("hostProcesses", out var cliHostElement)
            && cliHostElement.ValueKind == JsonValueKind.Number ? cliHostElement.GetInt32() : 0;
        var document = new JsonObject
        {
            ["cli"] = (JsonNode)new JsonObject
            {
                ["command"] = (JsonNode)"check",
                ["executedGuest"] = (JsonNode)cliExecutedGuest,
                ["exitCode"] = (JsonNode)cli.ExitCode,
                ["hostProcesses"] = (JsonNode)cliHostProcesses,
                ["ok"] = (JsonNode)cli.Ok,
            },
            ["command"] = (JsonNode)"check",
            ["contract"] = (JsonNode)Contract,
            ["contractVersion"] = (JsonNode)ContractVersion,
            ["documentKind"] = (JsonNode)"dramenex-ext-templates-check",
            ["dummyComponents"] = (JsonNode)false,
            ["executedGuest"] = (JsonNode)false,
            ["exitCode"] = (JsonNode)0,
            ["language"] = JsonString(null),
            ["lock"] = (JsonNode)work.Lock.DeepClone(),
            ["ok"] = (JsonNode)true,
            ["paths"] = (JsonNode)PathView(work.Root),
            ["requiresRuntime"] = (JsonNode)false,
            ["root"] = (JsonNode)work.Root,
            ["runnerStarted"] = (JsonNode)false,
            ["status"] = (JsonNode)"ok",
            ["storage"] = (JsonNode)Storage,
            ["telemetry"] = (JsonNode)TelemetryView(store),
            ["templateId"] = (JsonNode)spec.Id,
            ["templateVersion"] = (JsonNode)spec.Version,
        };
        return Succeed(store, flags, document, $"dramenex-ext template: check passed {work.Root}\n", "check");
    }

    private static DramenexExtCliResult RunTest(DramenexExtTemplateStore store, FlagState flags, TemplateSpec spec)
    {
        var work = EnsureProject(store, flags, spec);
        if (!work.Ok) return Deny(store, work.Code!, work.Pointer!, flags.Json, "test");
        // Fixtures are evaluated from the project files alone, without running anything; any entry
        // whose ok is not true fails the whole command.
        var fixtures = EvaluateProjectFixtures(work.Files, spec, work.PackageId);
        if (fixtures.Any(item => !FixtureOk(item))) return Deny(store, "invalid_usage", "/fixtures", flags.Json, "test");
        var document = new JsonObject
        {
            ["command"] = (JsonNode)"test",
            ["contract"] = (JsonNode)Contract,
            ["contractVersion"] = (JsonNode)ContractVersion,
            ["documentKind"] = (JsonNode)"dramenex-ext-templates-test",
            ["executedGuest"] = (JsonNode)false,
            ["exitCode"] = (JsonNode)0,
            ["fixtures"] = (JsonNode)fixtures,
            ["language"] = JsonString(null),
            ["ok"] = (JsonNode)true,
            ["paths"] = (JsonNode)PathView(work.Root),
            ["requiresRuntime"] = (JsonNode)false,
            ["root"] = (JsonNode)work.Root,
            ["runnerStarted"] = (JsonNode)false,
            ["status"] = (JsonNode)"ok",
            ["storage"] = (JsonNode)Storage,
            ["telemetry"] = (JsonNode)TelemetryView(store),
            ["templateId"] = (JsonNode)spec.Id,
            ["templateVersion"] = (JsonNode)spec.Version,
        };
        return Succeed(store, flags, document, $"dramenex-ext template: {fixtures.Count} fixtures passed\n", "test");
    }

    private static DramenexExtCliResult RunPackInput(DramenexExtTemplateStore store, FlagState flags, TemplateSpec spec)
    {
        var work = DoPack(store, flags, spec);
        if (!work.Ok) return Deny(store, work.Code!, work.Pointer!, flags.Json, "pack-input");
        // The digest is taken over the canonical JSON of the path-to-content map, so identical
        // trees give identical digests regardless of insertion order.
        var inputDocument = FilesNode(work.Files);
        var digest = DigestOf(DramenexExtCli.CanonicalJson(inputDocument));
        var document = new JsonObject
        {
            ["command"] = (JsonNode)"pack-input",
            ["contract"] = (JsonNode)Contract,
            ["contractVersion"] = (JsonNode)ContractVersion,
            ["digest"] = (JsonNode)digest,
            ["documentKind"] = (JsonNode)"dramenex-ext-templates-pack-input",
            ["executedGuest"] = (JsonNode)false,
            ["exitCode"] = (JsonNode)0,
            ["files"] = (JsonNode)inputDocument,
            ["language"] = JsonString(null),
            ["lock"] = (JsonNode)work.Lock.DeepClone(),
            ["ok"] = (JsonNode)true,
            ["paths"] = (JsonNode)PathView(work.Root),
            ["requiresRuntime"] = (JsonNode)false,
            ["root"] = (JsonNode)work.Root,
            ["runnerStarted"] = (JsonNode)false,
            ["status"] = (JsonNode)"ok",
            ["storage"] = (JsonNode)Storage,
            ["telemetry"] = (JsonNode)TelemetryView(store),
            ["templateId"] = (JsonNode)spec.Id,
            ["templateVersion"] = (JsonNode)spec.Version,
        };
        return Succeed(store, flags, document, $"dramenex-ext template: pack-input {digest}\n", "pack-input");
    }

    private static DramenexExtCliResult RunInstall(DramenexExtTemplateStore store, FlagState flags, TemplateSpec spec)
    {
        var work = DoPack(store, flags, spec);
        if (!work.Ok) return Deny(store, work.Code!, work.Pointer!, flags.Json, "install");
        // The packed project tree is copied under the install root and recorded on the store.
        var record = CommitInstall(store, work.PackageId, work.Files);
        return Succeed(store, flags, InstallDocument(store, [record]), $"dramenex-ext template: installed {record.Root}\n", "install");
    }

    private static DramenexExtCliResult RunInstallAll(DramenexExtTemplateStore store, FlagState flags)
    {
        // The language check is repeated here because install --all returns from Execute before
        // the general --language check.
        if (flags.Language is not null) return Deny(store, "unsupported_language", "/language", flags.Json, "install");
        var examples = new List<InstallRecord>();
        // Each spec is packed and committed in turn; a failure stops the loop, but installs
        // already committed for earlier specs stay in the store. A --package-id given with --all
        // is used for every spec.
        foreach (var spec in Specs)
        {
            var work = DoPack(store, flags, spec);
            if (!work.Ok) return Deny(store, work.Code!, work.Pointer!, flags.Json, "install");
            examples.Add(CommitInstall(store, work.PackageId, work.Files));
        }
        return Succeed(store, flags, InstallDocument(store, examples), $"dramenex-ext template: installed {examples.Count} examples\n", "install");
    }

    private static DramenexExtCliResult RunPipeline(DramenexExtTemplateStore store, FlagState flags, TemplateSpec spec)
    {
        // Runs scaffold, the CLI check, fixture evaluation and the pack digest in one pass,
        // stopping at the first failing stage with that stage's pointer. Unlike check and test, it
        // always scaffolds, even when a project already exists.
        var work = DoScaffold(store, flags, spec);
        if (!work.Ok) return Deny(store, work.Code!, work.Pointer!, flags.Json, "pipeline");
        if (DummyPaths(work.Files).Count > 0) return Deny(store, "invalid_usage", "/tree", flags.Json, "pipeline");
        var cli = DramenexExtCli.Run(store.Wizard.Cli, ["--json", "check"]);
        if (!cli.Ok) return Deny(store, cli.Code ?? "invalid_usage", "/check", flags.Json, "pipeline");
        var fixtures = EvaluateProjectFixtures(work.Files, spec, work.PackageId);
        if (fixtures.Any(item => !FixtureOk(item))) return Deny(store, "invalid_usage", "/fixtures", flags.Json, "pipeline");

        var inputDocument = FilesNode(work.Files);
        var digest = DigestOf(DramenexExtCli.CanonicalJson(inputDocument));
        var document = new JsonObject
        {
            ["cachePrepared"] = (JsonNode)store.CachePrepared,
            ["command"] = (JsonNode)"pipeline",
            ["contract"] = (JsonNode)Contract,
            ["contractVersion"] = (JsonNode)ContractVersion,
            ["documentKind"] = (JsonNode)"dramenex-ext-templates-pipeline",
            ["executedGuest"] = (JsonNode)false,
            ["exitCode"] = (JsonNode)0,
            ["language"] = JsonString(null),
            ["offline"] = (JsonNode)true,
            ["ok"] = (JsonNode)true,
            ["packInput"] = (JsonNode)new JsonObject { ["digest"] = (JsonNode)digest, ["files"] = (JsonNode)inputDocument, ["lock"] = (JsonNode)work.Lock.DeepClone() },
            ["paths"] = (JsonNode)PathView(work.Root),
            ["requiresRuntime"] = (JsonNode)false,
            ["root"] = (JsonNode)work.Root,
            ["runnerStarted"] = (JsonNode)false,
            ["stages"] = (JsonNode)Arr(["scaffold", "check", "test", "pack-input"]),
            ["status"] = (JsonNode)"ok",
            ["storage"] = (JsonNode)Storage,
            ["telemetry"] = (JsonNode)TelemetryView(store),
            ["templateId"] = (JsonNode)spec.Id,
            ["templateVersion"] = (JsonNode)spec.Version,
        };
        return Succeed(store, flags, document, $"dramenex-ext template: pipeline {spec.Id}\n", "pipeline");
    }

    // ---- shared work ----

    private static WorkResult DoScaffold(DramenexExtTemplateStore store, FlagState flags, TemplateSpec spec)
    {
        // Builds wizard answers from the flags with spec defaults and scans every string in them
        // before the wizard is called.
        var answers = ExampleAnswers(spec, flags);
        var badAnswers = ScanAnswers(answers);
        if (badAnswers is not null) return FailWork(badAnswers, "/answers");
        var args = new List<string> { "--json", "new", "--non-interactive" };
        if (flags.Force) args.Add("--force");
        if (flags.DryRun) args.Add("--dry-run");
        // --force and --dry-run are passed straight through to the wizard.
        var org = DramenexExtNew.Run(store.Wizard, args, answers: answers);
        if (!org.Ok) return FailWork(org.Code ?? "invalid_usage", org.Pointer ?? "/tree");
        var orgJson = org.Json;
        // The wizard result is refused if it reports a language or asked a language prompt, since
        // these templates must not choose one.
        if (orgJson.TryGetProperty("language", out var orgLanguage) && orgLanguage.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
            return FailWork("unsupported_language", "/language");
        orgJson = org.Json;
        if (orgJson.TryGetProperty("prompts", out var orgPrompts) && orgPrompts.ValueKind == JsonValueKind.Array
            && orgPrompts.EnumerateArray().Any(item => item.GetString() == "language"))
            return FailWork("unsupported_language", "/language");
        orgJson = org.Json;
        orgJson = orgJson.GetProperty("root");
        var root = orgJson.GetString()!;

        // packageId is always present, since ExampleAnswers sets it from --package-id or the
        // example id.
        var pid = answers["packageId"]!.GetValue<string>();
        var overlay = BuildOverlay(spec, pid, root);
        // Overlay contents are scanned too, because the fixture embeds the package id.
        var badOverlay = ScanAnswers(FilesNode(overlay));
        if (badOverlay is not null) return FailWork(badOverlay, "/tree");

        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        orgJson = org.Json;
        orgJson = orgJson.GetProperty("tree");
        orgJson = orgJson.GetProperty("files");
        foreach (var item in orgJson.EnumerateObject())
            files[item.Name] = item.Value.GetString() ?? "";
        foreach (var (key, value) in overlay) files[key] = value;
        if (DummyPaths(files).Count > 0)
            return FailWork("invalid_usage", "/tree");
        if (files.Keys.Any(path => !path.StartsWith("dramenex-ext://", StringComparison.Ordinal)))
            return FailWork("host_path_forbidden", "/tree");
        // Only overlay files are written into the wizard store here, and only when not a dry run;
        // this method does not copy the wizard's own files.
        if (!flags.DryRun)
        {
            foreach (var (key, value) in overlay) store.Wizard.Files[key] = value;
        }

        var prompts = new List<string>();
        orgJson = org.Json;
        if (orgJson.TryGetProperty("prompts", out var orgPromptsEl) && orgPromptsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in orgPromptsEl.EnumerateArray())
                prompts.Add(item.GetString() ?? "");
        }
        orgJson = org.Json;
        orgJson = orgJson.GetProperty("manifest");
        // Lock is rebuilt from the spec, and Files holds the merged tree in insertion order, not
        // sorted.
        return new WorkResult
        {
            Ok = true,
            PackageId = pid,
            Root = root,
            Files = files,
            Manifest = JsonNode.Parse(orgJson.GetRawText()),
            Prompts = prompts,
            Lock = ContractLock(spec),
        };
    }

    private static WorkResult EnsureProject(DramenexExtTemplateStore store, FlagState flags, TemplateSpec spec)
    {
        // The project root comes from --package-id or the spec's example id. If the wizard store
        // has no manifest there, a full scaffold runs; otherwise the stored project files are
        // reused.
        var pid = flags.PackageId ?? spec.ExamplePackageId;
        var root = DramenexExtNew.ProjectRoot(pid);
        var manifest = root + "dramenex.extension.json";
        if (!store.Wizard.Files.ContainsKey(manifest))
            return DoScaffold(store, flags, spec);
        var files = FilesUnder(store.Wizard.Files, root);
        // A stored project without lock.json gets the template overlay written into both the
        // wizard store and the returned map; DryRun is not consulted on this path.
        if (!files.ContainsKey(root + "lock.json"))
        {
            var overlay = BuildOverlay(spec, pid, root);
            foreach (var (key, value) in overlay)
            {
                store.Wizard.Files[key] = value;
                files[key] = value;
            }
        }
        // Manifest and Prompts stay unset on this path; only DoScaffold fills them.
        return new WorkResult { Ok = true, PackageId = pid, Root = root, Files = files, Lock = ContractLock(spec) };
    }

    private static WorkResult DoPack(DramenexExtTemplateStore store, FlagState flags, TemplateSpec spec)
    {
        var work = EnsureProject(store, flags, spec);
        if (!work.Ok) return work;
        // Files are reordered by path so that the packed tree and the install order are
        // deterministic.
        work.Files = SortFileMap(work.Files);
        return work;
    }

    /// <summary>
    /// The overlay holds the lock, a fixture naming the given package id, and the spec's asset
    /// files, all under the project root.
    /// </summary>
    private static Dictionary<string, string> BuildOverlay(TemplateSpec spec, string packageId, string root)
    {
        var overlay = new Dictionary<string, string>(StringComparer.Ordinal);
        overlay[root + "lock.json"] = DramenexExtCli.CanonicalJson(ContractLock(spec)) + "\n";
        var fixturePath = root + "fixtures/template.json";
        overlay[fixturePath] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["kinds"] = Arr(spec.Kinds),
            ["packageId"] = (JsonNode)packageId,
            ["templateId"] = (JsonNode)spec.Id,
            ["templateVersion"] = (JsonNode)spec.Version,
        }) + "\n";
        WriteExtraAssets(overlay, root, spec);
        return overlay;
    }

    private static JsonArray EvaluateProjectFixtures(Dictionary<string, string> files, TemplateSpec spec, string packageId)
    {
        var results = new JsonArray();
        // The first path ending in fixtures/template.json passes when its templateId matches the
        // spec and its packageId matches the project; unparsable JSON counts as a failure rather
        // than throwing.
        var fixturePath = files.Keys.FirstOrDefault(path => path.EndsWith("fixtures/template.json", StringComparison.Ordinal));
        if (fixturePath is not null)
        {
            JsonNode? fixture = null;
            try { fixture = JsonNode.Parse(files[fixturePath]); } catch { fixture = null; }
            results.Add(new JsonObject
            {
                ["ok"] = (JsonNode)(fixture?["templateId"]?.GetValue<string>() == spec.Id
                    && fixture?["packageId"]?.GetValue<string>() == packageId),
                ["path"] = (JsonNode)fixturePath,
            });
        }
        // A tests/contract.json file passes when its packageId matches the project.
        var contractPath = files.Keys.FirstOrDefault(path => path.EndsWith("tests/contract.json", StringComparison.Ordinal));
        if (contractPath is not null)
        {
            JsonNode? document = null;
            try { document = JsonNode.Parse(files[contractPath]); } catch { document = null; }
            results.Add(new JsonObject
            {
                ["ok"] = (JsonNode)(document?["packageId"]?.GetValue<string>() == packageId),
                ["path"] = (JsonNode)contractPath,
            });
        }
        // With neither file present, a single failing entry with a null path is returned, so test
        // and pipeline refuse a project that has no fixtures.
        if (results.Count == 0)
            results.Add(new JsonObject { ["ok"] = (JsonNode)false, ["path"] = JsonString(null) });
        return results;
    }

    // ---- commit ----

    private static InstallRecord CommitInstall(DramenexExtTemplateStore store, string packageId, Dictionary<string, string> files)
    {
        var installRoot = InstallRoot(packageId);
        var rewritten = new Dictionary<string, string>(StringComparer.Ordinal);
        var prefix = CommonProjectPrefix(files);
        foreach (var (key, value) in files)
        {
            var relative = key.StartsWith(prefix, StringComparison.Ordinal)
                ? key[prefix.Length..]
                : Regex.Replace(key, "^dramenex-ext://project/[^/]+/", "");
            rewritten[installRoot + relative] = value;
        }
        // Files go into store.Files, not the wizard store; existing paths are overwritten, and
        // files from an earlier install that are absent now remain.
        foreach (var (key, value) in rewritten)
            store.Files[key] = value;
        // The install is recorded against the package id with a false flag, and the store's runner
        // flag is cleared.
        store.Installs[packageId] = (installRoot, false);
        store.RunnerStarted = false;
        return new InstallRecord(packageId, installRoot, rewritten);
    }

    private static string CommonProjectPrefix(Dictionary<string, string> files)
    {
        var first = files.Keys.OrderBy(key => key, StringComparer.Ordinal).FirstOrDefault() ?? "";
        var match = Regex.Match(first, "^(dramenex-ext://project/[^/]+/)");
        return match.Success ? match.Groups[1].Value : "dramenex-ext://project/";
    }

    private static JsonObject InstallDocument(DramenexExtTemplateStore store, List<InstallRecord> examples)
    {
        // All records' files are merged into one tree; a path shared by two records keeps the
        // later record's content.
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var record in examples)
            foreach (var (key, value) in record.Files) files[key] = value;
        var array = new JsonArray();
        foreach (var record in examples)
        {
            array.Add(new JsonObject
            {
                ["packageId"] = (JsonNode)record.PackageId,
                ["root"] = (JsonNode)record.Root,
                ["runnerStarted"] = (JsonNode)false,
            });
        }
        return new JsonObject
        {
            ["command"] = (JsonNode)"install",
            ["contract"] = (JsonNode)Contract,
            ["contractVersion"] = (JsonNode)ContractVersion,
            ["documentKind"] = (JsonNode)"dramenex-ext-templates-install",
            ["examples"] = (JsonNode)array,
            ["executedGuest"] = (JsonNode)false,
            ["exitCode"] = (JsonNode)0,
            ["language"] = JsonString(null),
            ["ok"] = (JsonNode)true,
            ["paths"] = (JsonNode)new JsonObject
            {
                // Same layout as PathView with no project root.
                ["cache"] = (JsonNode)CacheIndex,
                ["config"] = (JsonNode)"dramenex-ext://config/user.json",
                ["install"] = (JsonNode)InstallPrefix,
                ["project"] = (JsonNode)"dramenex-ext://project/",
                ["template"] = (JsonNode)Prefix,
            },
            ["requiresRuntime"] = (JsonNode)false,
            ["runnerStarted"] = (JsonNode)false,
            ["status"] = (JsonNode)"ok",
            ["storage"] = (JsonNode)Storage,
            ["telemetry"] = (JsonNode)TelemetryView(store),
            ["tree"] = (JsonNode)new JsonObject { ["files"] = (JsonNode)FilesNode(files) },
        };
    }

    // ---- documents ----

    private static JsonObject HelpDocument(DramenexExtTemplateStore store)
    {
        // Help is served before the cache check, so it lists every template summary even when the
        // cache is not prepared.
        var summaries = new JsonArray();
        foreach (var spec in Specs) summaries.Add(SummaryOf(spec));
        return new JsonObject
        {
            ["command"] = (JsonNode)"help",
            ["commands"] = (JsonNode)Arr(Commands),
            ["contract"] = (JsonNode)Contract,
            ["contractVersion"] = (JsonNode)ContractVersion,
            ["documentKind"] = (JsonNode)HelpKind,
            ["exitCode"] = (JsonNode)0,
            ["flags"] = (JsonNode)Arr(Flags),
            ["ids"] = (JsonNode)Arr(Ids),
            ["language"] = JsonString(null),
            ["ok"] = (JsonNode)true,
            ["paths"] = (JsonNode)PathView(),
            ["requiresRuntime"] = (JsonNode)false,
            ["status"] = (JsonNode)"ok",
            ["storage"] = (JsonNode)Storage,
            ["telemetry"] = (JsonNode)TelemetryView(store),
            ["templates"] = (JsonNode)summaries,
        };
    }

    private static JsonObject ListDocument(DramenexExtTemplateStore store)
    {
        var summaries = new JsonArray();
        foreach (var spec in Specs) summaries.Add(SummaryOf(spec));
        // Summaries come from Specs, not from the cache index file.
        return new JsonObject
        {
            ["cache"] = (JsonNode)CacheIndex,
            ["cachePrepared"] = (JsonNode)store.CachePrepared,
            ["command"] = (JsonNode)"list",
            ["contract"] = (JsonNode)Contract,
            ["contractVersion"] = (JsonNode)ContractVersion,
            ["documentKind"] = (JsonNode)"dramenex-ext-templates-list",
            ["exitCode"] = (JsonNode)0,
            ["language"] = JsonString(null),
            ["offline"] = (JsonNode)true,
            ["ok"] = (JsonNode)true,
            ["paths"] = (JsonNode)PathView(),
            ["requiresRuntime"] = (JsonNode)false,
            ["runnerStarted"] = (JsonNode)false,
            ["status"] = (JsonNode)"ok",
            ["storage"] = (JsonNode)Storage,
            ["telemetry"] = (JsonNode)TelemetryView(store),
            ["templates"] = (JsonNode)summaries,
        };
    }

    /// <summary>
    /// Virtual path layout reported in results; project falls back to the bare project prefix when
    /// no project root is given.
    /// </summary>
    private static JsonObject PathView(string? project = null) => new()
    {
        ["cache"] = (JsonNode)CacheIndex,
        ["config"] = (JsonNode)"dramenex-ext://config/user.json",
        ["install"] = (JsonNode)InstallPrefix,
        ["project"] = (JsonNode)(project ?? "dramenex-ext://project/"),
        ["template"] = (JsonNode)Prefix,
    };

    /// <summary>
    /// The lock depends only on the spec, so every project scaffolded from the same template gets
    /// identical lock content.
    /// </summary>
    private static JsonObject ContractLock(TemplateSpec spec) => new()
    {
        ["contract"] = (JsonNode)Contract,
        ["contractVersion"] = (JsonNode)ContractVersion,
        ["kind"] = (JsonNode)Kind,
        ["language"] = JsonString(null),
        ["requiresRuntime"] = (JsonNode)false,
        ["schemaVersion"] = (JsonNode)2,
        ["templateId"] = (JsonNode)spec.Id,
        ["templateVersion"] = (JsonNode)spec.Version,
    };

    /// <summary>
    /// Metadata written as template.json and shown by show; license and publisher here are fixed
    /// and do not follow the flags.
    /// </summary>
    private static JsonObject TemplateMetadata(TemplateSpec spec) => new()
    {
        ["description"] = (JsonNode)spec.Description,
        ["exampleName"] = (JsonNode)spec.ExampleName,
        ["examplePackageId"] = (JsonNode)spec.ExamplePackageId,
        ["id"] = (JsonNode)spec.Id,
        ["kinds"] = (JsonNode)Arr(spec.Kinds),
        ["language"] = JsonString(null),
        ["license"] = (JsonNode)"MIT",
        ["publisher"] = (JsonNode)"dramenex.templates",
        ["requiresRuntime"] = (JsonNode)false,
        ["runtimeFree"] = (JsonNode)true,
        ["shipping"] = (JsonNode)"contract-only",
        ["title"] = (JsonNode)spec.Title,
        ["version"] = (JsonNode)spec.Version,
    };

    /// <summary>
    /// Short template description shared by the cache index, help and list documents.
    /// </summary>
    private static JsonObject SummaryOf(TemplateSpec spec) => new()
    {
        ["id"] = (JsonNode)spec.Id,
        ["kinds"] = (JsonNode)Arr(spec.Kinds),
        ["language"] = JsonString(null),
        ["requiresRuntime"] = (JsonNode)false,
        ["runtimeFree"] = (JsonNode)true,
        ["title"] = (JsonNode)spec.Title,
        ["version"] = (JsonNode)spec.Version,
    };

    /// <summary>
    /// Flags override name, package id, publisher and license. The configuration answers appear
    /// only for specs with a ConfigId, with the scope falling back to installation.
    /// </summary>
    private static JsonObject ExampleAnswers(TemplateSpec spec, FlagState? flags = null)
    {
        var answers = new JsonObject
        {
            ["automation"] = (JsonNode)"none",
            ["kinds"] = (JsonNode)Arr(spec.Kinds),
            ["license"] = (JsonNode)(flags?.License ?? "MIT"),
            ["name"] = (JsonNode)(flags?.Name ?? spec.ExampleName),
            ["packageId"] = (JsonNode)(flags?.PackageId ?? spec.ExamplePackageId),
            ["publisher"] = (JsonNode)(flags?.Publisher ?? "dev.example"),
            ["tests"] = (JsonNode)true,
        };
        if (spec.ConfigId is not null)
        {
            answers["configId"] = (JsonNode)spec.ConfigId;
            answers["configScope"] = (JsonNode)(spec.ConfigScope ?? "installation");
        }
        return answers;
    }

    // ---- helpers ----

    private static void WriteExtraAssets(Dictionary<string, string> files, string root, TemplateSpec spec)
    {
        // Each asset is stored as canonical JSON with a trailing newline, under root.
        foreach (var (path, document) in ExtraAssets(spec))
            files[root + path] = DramenexExtCli.CanonicalJson(document) + "\n";
    }

    /// <summary>
    /// Keeps entries whose path begins with root by ordinal comparison, and returns them with keys
    /// inserted in ordinal order.
    /// </summary>
    private static Dictionary<string, string> FilesUnder(Dictionary<string, string> map, string root)
    {
        var subset = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in map)
            if (key.StartsWith(root, StringComparison.Ordinal)) subset[key] = value;
        return SortFileMap(subset);
    }

    private static Dictionary<string, string> SortFileMap(Dictionary<string, string> files)
    {
        var ordered = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in files.Keys.OrderBy(key => key, StringComparer.Ordinal))
            ordered[key] = files[key];
        return ordered;
    }

    /// <summary>
    /// Path-to-content JSON object with keys in ordinal order, used for tree views, overlay scans
    /// and digests.
    /// </summary>
    private static JsonObject FilesNode(Dictionary<string, string> files)
    {
        var document = new JsonObject();
        foreach (var key in files.Keys.OrderBy(key => key, StringComparer.Ordinal))
            document[key] = (JsonNode)files[key];
        return document;
    }

    /// <summary>
    /// True only when ok is a JSON boolean true; a missing or non-boolean ok counts as a failure.
    /// </summary>
    private static bool FixtureOk(JsonNode? item)
        => item is JsonObject obj && obj["ok"] is JsonValue value && value.TryGetValue<bool>(out var ok) && ok;

    private static List<string> DummyPaths(Dictionary<string, string> files)
        => files.Keys.Where(path => DummyPath.IsMatch(path)).ToList();

    private static string DigestOf(string content)
    {
        // SHA-256 of the UTF-8 text as lowercase hex after a sha256: prefix, 71 characters in all.
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(content));
        var hex = Convert.ToHexString(hash).ToLowerInvariant();
        return "sha256:" + hex;
    }

    /// <summary>
    /// Both fields mirror the store's opt-in.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtTemplateStore store) => new()
    {
        ["enabled"] = store.TelemetryOptIn,
        ["optIn"] = store.TelemetryOptIn,
    };

    private static DramenexExtCliResult Succeed(DramenexExtTemplateStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        // The document is canonicalized, reparsed and canonicalized again, and the parsed element
        // is cloned so it outlives the disposed JsonDocument.
        var canonical = DramenexExtCli.CanonicalJson(JsonNode.Parse(DramenexExtCli.CanonicalJson(document)));
        using var bytes = JsonDocument.Parse(canonical);
        var element = bytes.RootElement.Clone();
        // JSON mode writes only the canonical document; otherwise quiet suppresses the human line.
        // Any non-empty stdout ends with a newline.
        var stdout = flags.Json ? canonical + "\n" : (flags.Quiet ? "" : humanStdout);
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        // The verbose line goes to stderr only in human, non-quiet mode.
        var verbose = !flags.Json && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")} json={(flags.Json ? "true" : "false")}\n"
            : "";
        var result = new DramenexExtCliResult(true, "ok", null, 0, command, stdout, verbose, element, flags.Json,
            Pointer: null, Storage: store.Storage, Guest: element);
        return Seal(result, store);
    }

    private static DramenexExtCliResult Deny(DramenexExtTemplateStore store, string code, string pointer, bool jsonMode, string? command = null, string? flag = null)
    {
        // Codes missing from ExitCodes exit with 1; only cancelled gets the cancelled status,
        // every other code gets failed.
        var exit = ExitCodes.TryGetValue(code, out var value) ? value : 1;
        var status = code == "cancelled" ? "cancelled" : "failed";
        var document = new JsonObject
        {
            ["code"] = (JsonNode)code,
            ["command"] = JsonString(command),
            ["contract"] = (JsonNode)Contract,
            ["contractVersion"] = (JsonNode)ContractVersion,
            ["documentKind"] = (JsonNode)"dramenex-ext-diagnostic",
            ["exitCode"] = (JsonNode)exit,
            ["flag"] = JsonString(flag),
            ["ok"] = (JsonNode)false,
            ["pointer"] = (JsonNode)pointer,
            ["status"] = (JsonNode)status,
            ["storage"] = (JsonNode)Storage,
            ["telemetry"] = (JsonNode)TelemetryView(store),
        };
        var canonical = DramenexExtCli.CanonicalJson(JsonNode.Parse(DramenexExtCli.CanonicalJson(document)));
        using var bytes = JsonDocument.Parse(canonical);
        // In JSON mode the diagnostic goes to stdout and stderr stays empty; in human mode stdout
        // is empty and stderr carries a one-line code message.
        var result = new DramenexExtCliResult(false, status, code, exit, command,
            jsonMode ? canonical + "\n" : "",
            jsonMode ? "" : $"dramenex-ext: {code}\n", bytes.RootElement.Clone(), jsonMode,
            Pointer: pointer, Storage: store.Storage, Guest: bytes.RootElement.Clone());
        return Seal(result, store);
    }

    // Reject a guest view that carries sensitive material (any template command output).
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtTemplateStore store)
    {
        // Stdout, stderr and the canonical JSON are scanned together, so a forbidden string in any
        // of them triggers the replacement.
        var guest = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()))}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(guest) || ScanTemplateText(guest) is not null)
        {
            // The replacement diagnostic has a null command and pointer /argv, empty stdout even
            // in JSON mode and no Guest value, while the result keeps the original command name
            // and JSON-mode flag.
            var doc = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["code"] = (JsonNode)"secret_in_cli",
                ["command"] = JsonString(null),
                ["contract"] = (JsonNode)Contract,
                ["contractVersion"] = (JsonNode)ContractVersion,
                ["documentKind"] = (JsonNode)"dramenex-ext-diagnostic",
                ["exitCode"] = (JsonNode)ExitCodes["secret_in_cli"],
                ["flag"] = JsonString(null),
                ["ok"] = (JsonNode)false,
                ["pointer"] = (JsonNode)"/argv",
                ["status"] = (JsonNode)"failed",
                ["storage"] = (JsonNode)Storage,
                ["telemetry"] = (JsonNode)TelemetryView(store),
            });
            using var doc2 = JsonDocument.Parse(doc);
            return new DramenexExtCliResult(false, "failed", "secret_in_cli", ExitCodes["secret_in_cli"],
                result.Command, "", "dramenex-ext: secret_in_cli\n", doc2.RootElement.Clone(), result.JsonMode,
                Pointer: "/argv", Storage: store.Storage);
        }
        return result;
    }

    /// <summary>
    /// Only the exact tokens --json and -j count, so --json=x does not put an early denial into
    /// JSON mode.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Contains("--json") || argv.Contains("-j");

    /// <summary>
    /// Returns the code for the first argv entry containing forbidden text, or null when none does.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var item in values)
        {
            var found = ScanTemplateText(item);
            if (found is not null) return found;
        }
        return null;
    }

    private static string? ScanAnswers(JsonNode? value)
    {
        // Walks strings, arrays and objects depth-first and returns the first code found; numbers,
        // booleans and nulls are ignored.
        if (value is null) return null;
        if (value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var text))
            return ScanTemplateText(text);
        if (value is JsonArray array)
        {
            foreach (var item in array)
            {
                var found = ScanAnswers(item);
                if (found is not null) return found;
            }
            return null;
        }
        if (value is JsonObject obj)
        {
            foreach (var item in obj)
            {
                var found = ScanAnswers(item.Value);
                if (found is not null) return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Gives a JSON null property value for null and a string node otherwise.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? JsonNode.Parse("null")! : JsonValue.Create(value);

    private static JsonArray Arr(IEnumerable<string> items)
    {
        var array = new JsonArray();
        foreach (var item in items) array.Add(item);
        return array;
    }

    /// <summary>
    /// Failure work result carrying only the code and JSON pointer that the caller passes on to
    /// Deny.
    /// </summary>
    private static WorkResult FailWork(string code, string pointer) => new() { Ok = false, Code = code, Pointer = pointer };
}
