/*
 * Implements the `new` subcommand of the extension CLI, which scaffolds an extension project as an
 * in-memory file tree inside a store instead of on disk. `Run` hands raw argv to `Execute`.
 * `Execute` screens every argument for secrets, private tokens and host paths, then parses flags
 * and sends any other subcommand to `DramenexExtCli.Run`. For `new`, answers are merged from a
 * virtual config document, the flags and a JSON answers object, then checked against the
 * kind/language matrix. `BuildProject` then renders the manifest and files, and the result is
 * committed to the store unless this is a dry run. Every outcome passes through `Succeed` or
 * `Deny` and finally `Seal`, which rescans the rendered output and replaces it with a fixed
 * diagnostic if anything sensitive would leak.
 */
namespace Dramenex.Contracts.Extensions;

using System.Collections;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public static class DramenexExtNew
{
    /// <summary>
    /// Contract name and version stamped into every success, help and diagnostic document; a
    /// caller-requested contract version must parse to exactly this number.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-new";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// Fixed canary values that `ScanNewText` rejects wherever they appear, checked alongside the
    /// general regex patterns below.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4002canaryNEVER";
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex4002private";
    /// <summary>
    /// Every project root and every generated file key must begin with this virtual scheme prefix;
    /// `ResolveAnswers` and `BuildProject` both enforce it.
    /// </summary>
    public const string ProjectPrefix = "dramenex-ext://project/";
    public const string DocumentKind = "dramenex-ext-new";
    public const string HelpKind = "dramenex-ext-new-help";

    /// <summary>
    /// Kinds that may be scaffolded; any kind not in this list fails resolution with
    /// `unsupported_matrix_cell`. The help output lists these in this order.
    /// </summary>
    public static readonly IReadOnlyList<string> ContributionKinds =
    [
        "a2ui", "actions", "backgroundServices", "dataSources", "llmProviders",
        "mcp", "sandboxedWebUi", "skills", "storageProviders", "surfaces",
        "themes", "tools"
    ];

    /// <summary>
    /// Merged, deleted and hidden kinds are rejected as `unsupported_matrix_cell` even though they
    /// are recognised names, and the help document reports them together as unavailable kinds.
    /// </summary>
    public static readonly IReadOnlyList<string> MergedKinds =
    [
        "commands", "contextMenuItems", "routes", "settingsPanels", "settingsTabs", "sidebarViews"
    ];

    public static readonly IReadOnlyList<string> DeletedKinds = ["adapters", "capabilities"];
    public static readonly IReadOnlyList<string> HiddenKinds = ["viewPatches"];
    /// <summary>
    /// Declarative kinds are published for reference only; the code decides whether a language is
    /// needed from `ExecutableKindSet` and the `mcp` special case in `NeedsLanguage`.
    /// </summary>
    public static readonly IReadOnlyList<string> DeclarativeKinds = ["a2ui", "skills", "themes"];
    /// <summary>
    /// Any of these kinds makes the project executable, which requires a language, the `compat`
    /// profile and a WIT path, and adds a wasm component to the manifest.
    /// </summary>
    public static readonly IReadOnlyList<string> ExecutableKinds = ["backgroundServices", "dataSources", "llmProviders", "storageProviders", "tools"];

    /// <summary>
    /// Only `csharp` and `rust` are accepted after lower-casing. The unavailable names are also
    /// refused if they are passed as kinds.
    /// </summary>
    public static readonly IReadOnlyList<string> LanguagesAvailable = ["csharp", "rust"];
    public static readonly IReadOnlyList<string> LanguagesUnavailable = ["go", "http", "java", "node", "python"];
    /// <summary>
    /// Placement roots advertised in help; actual placement strings are validated by
    /// `PlacementPattern`, which accepts these roots followed by optional dotted segments.
    /// </summary>
    public static readonly IReadOnlyList<string> Placements = ["code", "command-palette", "context-menu", "os", "settings", "suite"];
    /// <summary>
    /// A tier supplied through answers or `--tier` must be one of these exact strings, otherwise
    /// resolution fails with `unsupported_matrix_cell` at `/tier`.
    /// </summary>
    public static readonly IReadOnlyList<string> Tiers = ["a2ui", "sandboxed-web", "theme"];
    public static readonly IReadOnlyList<string> ConfigScopes = ["account", "installation", "project", "session", "user", "workspace"];
    /// <summary>
    /// License ids accepted after defaulting to `MIT`; matching is ordinal, so case variants are
    /// rejected.
    /// </summary>
    public static readonly IReadOnlyList<string> Licenses = ["Apache-2.0", "ISC", "MIT", "Unlicense"];
    /// <summary>
    /// Prompt ids published in the help document; the per-project prompt list from `PromptList` is
    /// a subset chosen by kind and executability.
    /// </summary>
    public static readonly IReadOnlyList<string> Prompts =
    [
        "kinds", "packageId", "publisher", "name", "license", "language", "profile",
        "placement", "tier", "permission", "reason", "configId", "configScope",
        "configSecret", "event", "wit", "tests", "automation"
    ];

    /// <summary>
    /// Public flag list for the help document; it mirrors the keys of `LongFlags`, which is what
    /// parsing actually consults.
    /// </summary>
    public static readonly IReadOnlyList<string> Flags =
    [
        "--automation", "--config", "--config-id", "--config-scope", "--config-secret",
        "--contribution-id", "--contract-version", "--description", "--dry-run",
        "--event", "--force", "--help", "--json", "--kind", "--language",
        "--license", "--name", "--no-telemetry", "--no-tests", "--non-interactive",
        "--output", "--package-id", "--permission", "--placement", "--profile",
        "--publisher", "--quiet", "--reason", "--telemetry", "--tests",
        "--tier", "--verbose", "--wit"
    ];

    /// <summary>
    /// Ordinal hash sets over the public lists give case-sensitive O(1) membership checks during
    /// resolution.
    /// </summary>
    private static readonly HashSet<string> AllowedKinds = new(ContributionKinds, StringComparer.Ordinal);
    private static readonly HashSet<string> MergedKindSet = new(MergedKinds, StringComparer.Ordinal);
    private static readonly HashSet<string> DeletedKindSet = new(DeletedKinds, StringComparer.Ordinal);
    private static readonly HashSet<string> HiddenKindSet = new(HiddenKinds, StringComparer.Ordinal);
    private static readonly HashSet<string> ExecutableKindSet = new(ExecutableKinds, StringComparer.Ordinal);
    private static readonly HashSet<string> AvailableLanguageSet = new(LanguagesAvailable, StringComparer.Ordinal);
    private static readonly HashSet<string> UnavailableLanguageSet = new(LanguagesUnavailable, StringComparer.Ordinal);
    private static readonly HashSet<string> ConfigScopeSet = new(ConfigScopes, StringComparer.Ordinal);
    private static readonly HashSet<string> LicenseSet = new(Licenses, StringComparer.Ordinal);
    /// <summary>
    /// `UiKinds` decides whether the `tier` prompt is offered. `PlacementKinds` also covers
    /// `actions` and decides whether the `placement` prompt is offered.
    /// </summary>
    private static readonly HashSet<string> UiKinds = new(["themes", "a2ui", "sandboxedWebUi", "surfaces"], StringComparer.Ordinal);
    private static readonly HashSet<string> PlacementKinds = new(["themes", "a2ui", "sandboxedWebUi", "surfaces", "actions"], StringComparer.Ordinal);
    /// <summary>
    /// WIT world per kind. `WitWorldFor` takes the first kind in sorted order that has an entry
    /// here, and provider kinds also embed their own entry directly in the contribution.
    /// </summary>
    private static readonly Dictionary<string, string> KindWorld = new(StringComparer.Ordinal)
    {
        ["llmProviders"] = "dramenex:llm/provider-compat@2.0.0",
        ["storageProviders"] = "dramenex:storage/provider-compat@2.0.0",
        ["tools"] = "dramenex:llm/provider-compat@2.0.0",
        ["mcp"] = "dramenex:llm/provider-compat@2.0.0",
        ["dataSources"] = "dramenex:data/source@2.0.0",
        ["backgroundServices"] = "dramenex:events/handler@1.0.0"
    };
    /// <summary>
    /// Placement used by `FirstPlacement` when no placement was supplied; kinds absent here fall
    /// back to `suite`.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultPlacement = new(StringComparer.Ordinal)
    {
        ["themes"] = "os.theme",
        ["a2ui"] = "code.sidebar",
        ["sandboxedWebUi"] = "settings.extensions",
        ["surfaces"] = "code.sidebar",
        ["actions"] = "command-palette"
    };

    /// <summary>
    /// Long flag table: Key is the `SetFlag` slot, Flag marks a boolean switch that takes no value,
    /// and Repeat marks a value flag whose occurrences accumulate in a list. For non-repeating
    /// value flags the last occurrence wins.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Flag, bool Repeat)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true, false),
        ["--json"] = ("json", true, false),
        ["--quiet"] = ("quiet", true, false),
        ["--verbose"] = ("verbose", true, false),
        ["--telemetry"] = ("telemetry", true, false),
        ["--no-telemetry"] = ("noTelemetry", true, false),
        ["--contract-version"] = ("contractVersion", false, false),
        ["--kind"] = ("kinds", false, true),
        ["--language"] = ("language", false, false),
        ["--profile"] = ("profile", false, false),
        ["--package-id"] = ("packageId", false, false),
        ["--publisher"] = ("publisher", false, false),
        ["--name"] = ("name", false, false),
        ["--description"] = ("description", false, false),
        ["--license"] = ("license", false, false),
        ["--placement"] = ("placements", false, true),
        ["--tier"] = ("tier", false, false),
        ["--permission"] = ("permissions", false, true),
        ["--reason"] = ("reasons", false, true),
        ["--config-id"] = ("configId", false, false),
        ["--config-scope"] = ("configScope", false, false),
        ["--config-secret"] = ("configSecrets", false, true),
        ["--event"] = ("events", false, true),
        ["--wit"] = ("wit", false, false),
        ["--tests"] = ("tests", true, false),
        ["--no-tests"] = ("noTests", true, false),
        ["--automation"] = ("automation", false, false),
        ["--dry-run"] = ("dryRun", true, false),
        ["--force"] = ("force", true, false),
        ["--output"] = ("output", false, false),
        ["--non-interactive"] = ("nonInteractive", true, false),
        ["--config"] = ("config", false, false),
        ["--contribution-id"] = ("contributionId", false, false)
    };

    /// <summary>
    /// Short forms exist only for the four boolean switches and must be exactly two characters;
    /// bundled forms such as `-hv` are rejected as unknown flags.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose"
    };

    /// <summary>
    /// Help rows for scaffold options, rendered by `RenderHelp` with each label padded to 26
    /// columns.
    /// </summary>
    private static readonly (string Label, string Help)[] FlagHelp =
    [
        ("--automation <id>", "Optional local automation (none|github)"),
        ("--config <dramenex-ext://>", "Virtual wizard config document"),
        ("--config-id <id>", "Configuration declaration id"),
        ("--config-scope <scope>", "Configuration scope"),
        ("--config-secret <name>", "Named secret field (not a secret value)"),
        ("--contribution-id <id>", "Package-local contribution id"),
        ("--description <text>", "Package description"),
        ("--dry-run", "Propose a tree without committing it"),
        ("--event <type>", "Event type to publish"),
        ("--force", "Overwrite an existing virtual tree"),
        ("--kind <kind>", "Contribution kind (repeatable)"),
        ("--language <lang>", "Executable language (csharp|rust) when needed"),
        ("--license <spdx>", "SPDX license id"),
        ("--name <name>", "Display name"),
        ("--no-tests", "Skip test fixtures"),
        ("--non-interactive", "Require flags or config; do not prompt"),
        ("--output <dramenex-ext://>", "Virtual project root"),
        ("--package-id <id>", "Package id"),
        ("--permission <id>", "Requested permission id (repeatable)"),
        ("--placement <slot>", "Host placement (repeatable)"),
        ("--profile <profile>", "ABI profile (compat)"),
        ("--publisher <id>", "Publisher namespace"),
        ("--reason <text>", "Permission or event reason (repeatable)"),
        ("--tests", "Include test fixtures"),
        ("--tier <tier>", "UI trust tier (theme|a2ui|sandboxed-web)"),
        ("--wit <path>", "Packaged WIT path")
    ];

    /// <summary>
    /// Help rows for options shared with other subcommands, rendered under a separate heading.
    /// </summary>
    private static readonly (string Label, string Help)[] GlobalHelp =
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
    /// Package id rule, also reused for publisher, contribution id and config id: a lowercase
    /// letter or digit followed by 1 to 127 of lowercase letters, digits, dots or hyphens. For
    /// example, `ab` passes while the single character `a` fails.
    /// </summary>
    private static readonly Regex PackageId = new(@"^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A placement is one of six roots optionally followed by dotted lowercase segments. For
    /// example, `code.sidebar` passes, but `code.` fails because each segment needs at least one
    /// character.
    /// </summary>
    private static readonly Regex PlacementPattern = new(@"^(suite|code|os|settings|command-palette|context-menu)(\.[a-z0-9][a-z0-9.-]*)*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Theme contributions must sit under `settings.appearance` or `os.theme`; `BuildKind` checks
    /// the first placement against this pattern.
    /// </summary>
    private static readonly Regex ThemePlacement = new(@"^(settings\.appearance|os\.theme)(\.[a-z0-9][a-z0-9.-]*)*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// An unknown long flag name is echoed back in the diagnostic only if it matches this shape, so
    /// arbitrary user text never reaches the `flag` field.
    /// </summary>
    private static readonly Regex SafeFlag = new(@"^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeShort = new(@"^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// WIT path must be relative, start with a lowercase letter or digit and end in `.wit`. A
    /// leading `/` or `.` is therefore rejected; the default is `wit/world.wit`.
    /// </summary>
    private static readonly Regex RelativeWit = new(@"^[a-z0-9][a-z0-9./_-]*\.wit$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Most alternatives are anchored at the start of the text. The Users and .dramenex segments
    /// match anywhere in the text, not just at the start.
    /// </summary>
    private static readonly Regex HostPath = new(@"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Case-insensitive substring checks, so a token prefix anywhere in a value is enough to reject
    /// it.
    /// </summary>
    private static readonly Regex PrivateToken = new(@"ntcmd_|github_pat_|bearer\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SecretMaterial = new(@"sk_live_|sk_test_", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The store holds the virtual files, configs, telemetry choice and invocation history shared
    /// by every call made against it.
    /// </summary>
    public static DramenexExtNewStore CreateStore(string? storage = null) => new(storage);
    public static string ProjectRoot(string packageId) => ProjectPrefix + packageId + "/";

    /// <summary>
    /// Convenience entry that builds a fresh store for one call, so nothing written by the command
    /// survives beyond the returned result.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null,
        JsonNode? answers = null)
    {
        var store = CreateStore(storage);
        return Run(store, argv, cancelled, contractVersion, answers);
    }

    /// <summary>
    /// Main entry against a caller-owned store, so files, configs and telemetry choices carry over
    /// between calls.
    /// </summary>
    public static DramenexExtCliResult Run(
        DramenexExtNewStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        JsonNode? answers = null)
    {
        // Null arguments become empty strings so that scanning and parsing never meet a null
        // element.
        var values = argv.Select(item => item ?? "").ToArray();
        var result = Execute(store, values, cancelled, contractVersion, answers);
        // Every call is recorded, including failures and calls forwarded to other subcommands. The
        // history keeps only the most recent 32 entries by dropping the oldest.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        if (store.Invocations.Count > 32)
        {
            store.Invocations.RemoveAt(0);
        }
        return result;
    }

    /// <summary>
    /// Builds the plain-text help shown for `--help` outside JSON mode; kind and language lines are
    /// drawn from the same lists as the JSON help document.
    /// </summary>
    public static string RenderHelp()
    {
        var flags = string.Join('\n', FlagHelp.Select(item => "  " + item.Label.PadRight(26) + item.Help));
        var global = string.Join('\n', GlobalHelp.Select(item => "  " + item.Label.PadRight(26) + item.Help));
        return string.Join('\n',
        [
            "dramenex-ext new - scaffold an extension project (contract-only)",
            "",
            "Usage:",
            "  dramenex-ext new [options]",
            "  dramenex-ext new --non-interactive --kind <kind> --package-id <id> ...",
            "",
            "Scaffold options:",
            flags,
            "",
            "Global options:",
            global,
            "",
            "Available kinds: " + string.Join(", ", ContributionKinds),
            "Available languages: " + string.Join(", ", LanguagesAvailable),
            "Unavailable languages: " + string.Join(", ", LanguagesUnavailable),
            ""
        ]);
    }

    /// <summary>
    /// Produces a stable comparison string for a tree and manifest: both are deep-cloned into one
    /// object and canonicalised. A tree without `files` contributes an empty object, and a null
    /// manifest serialises as JSON null.
    /// </summary>
    public static string TreeFingerprint(JsonNode? tree, JsonNode? manifest)
    {
        var node = new JsonObject { ["files"] = tree?["files"]?.DeepClone() ?? new JsonObject(), ["manifest"] = manifest?.DeepClone() };
        return DramenexExtCli.CanonicalJson(node);
    }

    /// <summary>
    /// Classifies one piece of text and returns the first matching failure code or null. Checks run
    /// in a fixed order, secrets, then private tokens, then host paths, so a value that matches
    /// several categories reports `secret_in_cli`. Null or empty text always passes.
    /// </summary>
    public static string? ScanNewText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        // Exact canary values are checked alongside the broader `sk_live_`/`sk_test_` pattern, so
        // either form triggers the same code.
        if (text.Contains(SecretCanary, StringComparison.Ordinal) || text.Contains("sk_live_" + "dramenex4001canaryNEVER", StringComparison.Ordinal) || SecretMaterial.IsMatch(text))
        {
            return "secret_in_cli";
        }
        if (text.Contains(PrivateTokenCanary, StringComparison.Ordinal) || text.Contains("nt" + "cmd_dramenex4001private", StringComparison.Ordinal) || PrivateToken.IsMatch(text))
        {
            return "private_token_forbidden";
        }
        if (text.Contains(HostPathCanary, StringComparison.Ordinal) || text.Contains("D:" + "\\Projects\\dramenex-host-path-canary", StringComparison.Ordinal) || LooksLikeHostPath(text))
        {
            return "host_path_forbidden";
        }
        return null;
    }

    /// <summary>
    /// Runs a fixture document and compares only the fields present under `expected`, collecting
    /// the names of those that differ. With no store given, a fresh one is used, so a fixture
    /// starts from empty state unless it seeds files or configs.
    /// </summary>
    public static (DramenexExtCliResult Actual, IReadOnlyList<string> Mismatches, bool Matches) EvaluateFixture(JsonElement document, DramenexExtNewStore? store = null)
    {
        store ??= CreateStore();
        var actual = ApplyDocument(document, store);
        var mismatches = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var ok) && actual.Ok != ok.GetBoolean())
            {
                mismatches.Add("ok");
            }
            if (expected.TryGetProperty("code", out var code))
            {
                // An expected `code` of JSON null matches a successful result, whose code is null.
                var expectedCode = code.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : code.GetString();
                if (actual.Code != expectedCode)
                {
                    mismatches.Add("code");
                }
            }
            if (expected.TryGetProperty("exitCode", out var exitCode) && actual.ExitCode != exitCode.GetInt32())
            {
                mismatches.Add("exitCode");
            }
            if (expected.TryGetProperty("command", out var command) && actual.Command != command.GetString())
            {
                mismatches.Add("command");
            }
            if (expected.TryGetProperty("status", out var status) && actual.Status != status.GetString())
            {
                mismatches.Add("status");
            }
            // JSON is compared after canonicalising both sides, so key order and whitespace do not
            // matter.
            var jsonMatch = expected.TryGetProperty("json", out var expectedJson)
                && DramenexExtCli.CanonicalJson(JsonNode.Parse(actual.Json.GetRawText())!) == DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText())!);
            if (expected.TryGetProperty("json", out _) && !jsonMatch)
            {
                mismatches.Add("json");
            }
            // Stdout is checked only when the JSON did not match or no JSON was expected; when the
            // canonical JSON matches, stdout differences are ignored.
            if (expected.TryGetProperty("stdout", out var stdout) && actual.Stdout != stdout.GetString() && !jsonMatch)
            {
                mismatches.Add("stdout");
            }
        }
        return (actual, mismatches, mismatches.Count == 0);
    }

    /// <summary>
    /// Applies one fixture step to the store. A `commands` array runs each element recursively
    /// against the same store and returns the last result, so later steps see files written by
    /// earlier ones. An empty array yields an `invalid_usage` denial.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtNewStore store)
    {
        // When `commands` is present, any `seed`, `configs` or `argv` at the same level are not
        // processed.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var item in commands.EnumerateArray())
            {
                last = ApplyDocument(item, store);
            }
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }
        // Seed files are written into the store before the command runs, which lets fixtures set
        // up collisions or config documents stored as raw text.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("seed", out var seed) && seed.ValueKind == JsonValueKind.Object && seed.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
        {
            foreach (var file in files.EnumerateObject())
            {
                store.Files[file.Name] = file.Value.GetString() ?? "";
            }
        }
        // Config nodes are parsed into separate objects so that a later command cannot mutate the
        // fixture element.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("configs", out var configs) && configs.ValueKind == JsonValueKind.Object)
        {
            foreach (var config in configs.EnumerateObject())
            {
                store.Configs[config.Name] = JsonNode.Parse(config.Value.GetRawText())!;
            }
        }
        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvElement) && argvElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in argvElement.EnumerateArray())
            {
                argv.Add(item.GetString() ?? "");
            }
        }
        // Only a literal JSON `true` counts as cancelled; any other value, including the string
        // "true", leaves it false.
        var cancelled = document.ValueKind == JsonValueKind.Object && document.TryGetProperty("cancelled", out var cancelledElement) && cancelledElement.ValueKind == JsonValueKind.True;
        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var contractElement))
        {
            // A numeric contract version arrives as an int and any other form as a string;
            // `Execute` turns both into text before validating.
            contractVersion = contractElement.ValueKind == JsonValueKind.Number ? contractElement.GetInt32() : contractElement.GetString();
        }
        JsonNode? answers = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("answers", out var answersElement))
        {
            // Answers are passed through as any JSON shape; `ResolveAnswers` rejects an array and
            // ignores other non-object values.
            answers = JsonNode.Parse(answersElement.GetRawText());
        }
        return Run(store, argv, cancelled, contractVersion, answers);
    }

    /// <summary>
    /// Core pipeline for one invocation. The order matters: raw-argument scanning comes before any
    /// parsing, so forbidden text is refused even inside unknown flags. Cancellation and storage
    /// are then checked before a subcommand is chosen. For `new`, nothing is written to the store
    /// until every scan and the collision check have passed.
    /// </summary>
    private static DramenexExtCliResult Execute(DramenexExtNewStore store, string[] argv, bool cancelled, object? contractVersion, JsonNode? answers)
    {
        // JSON mode is inferred from the raw argv here because flags are not parsed yet; only the
        // exact `--json` or `-j` tokens count.
        var valueScan = ScanValues(argv);
        if (valueScan is not null)
        {
            return Deny(store, valueScan, "/argv", ArgvIncludesJson(argv));
        }
        if (cancelled)
        {
            return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        }
        if (store.Storage != Storage)
        {
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));
        }

        // Parsing always runs against this command's flag table, even for other commands. Any argv
        // that reaches DramenexExtCli.Run has already passed these rules. With no positional word,
        // Command is null and the argv is handed on as well.
        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.Flags.Json, parsed.Command, parsed.Flag);
        }
        // A first positional word other than `new`, or none at all, is forwarded untouched to the
        // general CLI with that CLI's own state object.
        if (parsed.Command != "new")
        {
            return DramenexExtCli.Run(store.Cli, argv, cancelled, contractVersion);
        }

        var flags = parsed.Flags;
        // Quiet and verbose together are refused before any other `new` processing.
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, "new");
        }
        // Telemetry choice is stored before later checks, so it persists even if the command is
        // then denied. When both flags are given, `--no-telemetry` wins because it is applied
        // second.
        if (flags.Telemetry)
        {
            store.TelemetryOptIn = true;
        }
        if (flags.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }

        // The flag value takes precedence over the caller-supplied version. For example, `01`
        // parses to 1 and is accepted, while `2` is rejected.
        var cv = flags.ContractVersion ?? contractVersion?.ToString();
        if (cv is not null && (!int.TryParse(cv, out var parsedCv) || parsedCv != ContractVersion))
        {
            return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, "new");
        }

        // Help short-circuits before answers, config or resolution are looked at, so `--help`
        // succeeds even with otherwise incomplete input.
        if (flags.Help)
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "new");
        }

        var answerScan = ScanAnswers(answers);
        if (answerScan is not null)
        {
            return Deny(store, answerScan, "/answers", flags.Json, "new");
        }

        JsonNode? config = null;
        // The config argument must be a virtual URI; any other form is reported as
        // `host_path_forbidden`. Stored config nodes are looked up first, then raw text files in
        // the virtual tree, and raw text that does not parse is treated as invalid usage.
        if (flags.Config is not null)
        {
            if (!flags.Config.StartsWith("dramenex-ext://", StringComparison.Ordinal))
            {
                return Deny(store, "host_path_forbidden", "/flags/config", flags.Json, "new");
            }
            if (store.Configs.TryGetValue(flags.Config, out var configNode))
            {
                config = configNode;
            }
            else if (store.Files.TryGetValue(flags.Config, out var raw))
            {
                try { config = JsonNode.Parse(raw); }
                catch { return Deny(store, "invalid_usage", "/flags/config", flags.Json, "new"); }
            }
            // A missing config or a top-level array is refused. A bare JSON value passes this
            // check but contributes nothing, because `ApplySource` only reads objects.
            if (config is null || config is JsonArray)
            {
                return Deny(store, "invalid_usage", "/flags/config", flags.Json, "new");
            }
            var configScan = ScanAnswers(config);
            if (configScan is not null)
            {
                return Deny(store, configScan, "/flags/config", flags.Json, "new");
            }
        }

        // `ResolveAnswers` merges config, flags and answers into validated, defaulted answers and
        // also returns the prompts applicable to the project.
        var resolved = ResolveAnswers(flags, config, answers);
        if (!resolved.Ok)
        {
            return Deny(store, resolved.Code!, resolved.Pointer!, flags.Json, "new");
        }

        var built = BuildProject(resolved.Answers!, resolved.Prompts!);
        if (!built.Ok)
        {
            return Deny(store, built.Code!, built.Pointer!, flags.Json, "new");
        }

        // The rendered file contents and the manifest are rescanned, because defaults and derived
        // values could introduce forbidden text not present in any single input. A tree finding is
        // reported in preference to a manifest finding.
        var treeScan = ScanAnswers(FilesNode(built.Files!));
        var manifestScan = ScanAnswers(built.Manifest);
        var forbiddenScan = treeScan ?? manifestScan;
        if (forbiddenScan is not null)
        {
            return Deny(store, forbiddenScan, "/tree", flags.Json, "new");
        }

        // Any generated path that already exists in the store is a collision. It is refused unless
        // `--force` is given, and this also applies to dry runs, so a dry run predicts the same
        // failure a real run would hit.
        var collisions = built.Files!.Keys.Where(store.Files.ContainsKey).ToList();
        if (collisions.Count > 0 && !flags.Force)
        {
            return Deny(store, "collision", "/tree", flags.Json, "new");
        }
        var overwritten = collisions.Count > 0 && flags.Force;

        // A dry run skips only the write; the response still carries the full proposed tree and
        // manifest.
        if (!flags.DryRun)
        {
            foreach (var file in built.Files!)
            {
                store.Files[file.Key] = file.Value;
            }
        }

        var humanStdout = flags.DryRun
            ? "dramenex-ext new: dry-run " + built.Root + "\n"
            : "dramenex-ext new: created " + built.Root + "\n";
        return Succeed(store, flags, ProjectDocument(store, flags, resolved, built, overwritten), humanStdout, "new");
    }

    /// <summary>
    /// Tokenises argv against `LongFlags` and `ShortFlags`, collecting positionals and stopping at
    /// the first error. The first positional becomes the command, even in failure results, so
    /// denials can name it. At most one positional is allowed.
    /// </summary>
    private static ParseResult ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positional = new List<string>();

        for (var i = 0; i < argv.Length; i++)
        {
            var arg = argv[i];
            // Everything after `--` is positional, even text that starts with a dash.
            if (arg == "--")
            {
                positional.AddRange(argv.Skip(i + 1));
                break;
            }
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                // `--name=value` splits at the first `=`, so the value itself may contain further
                // `=` characters.
                var eq = arg.IndexOf('=');
                var name = eq == -1 ? arg : arg[..eq];
                var inline = eq == -1 ? null : arg[(eq + 1)..];
                if (!LongFlags.TryGetValue(name, out var spec))
                {
                    return new ParseResult(false, "unknown_flag", "/flags", flags, positional.FirstOrDefault(), SafeFlag.IsMatch(name) ? name : null);
                }
                if (spec.Flag)
                {
                    // Boolean switches reject an inline value. For example, `--json=true` is
                    // reported as an unknown flag with the flag name echoed.
                    if (inline is not null)
                    {
                        return new ParseResult(false, "unknown_flag", "/flags", flags, positional.FirstOrDefault(), SafeFlag.IsMatch(name) ? name : null);
                    }
                    SetFlag(flags, spec.Key, true);
                }
                else
                {
                    // Without an inline value, the next argument is consumed as the value. A
                    // missing value or one starting with `-` is invalid usage, so values such as
                    // `-1` cannot be passed in the separate-argument form.
                    var value = inline ?? (i + 1 < argv.Length ? argv[i + 1] : null);
                    if (inline is null)
                    {
                        i++;
                    }
                    if (value is null || value.StartsWith('-'))
                    {
                        return new ParseResult(false, "invalid_usage", "/flags", flags, positional.FirstOrDefault());
                    }
                    // Flag values are scanned again at parse time, so each value is checked
                    // individually in addition to the earlier whole-argv scan.
                    var valueFailure = ScanNewText(value);
                    if (valueFailure is not null)
                    {
                        return new ParseResult(false, valueFailure, "/flags", flags, positional.FirstOrDefault());
                    }
                    SetFlag(flags, spec.Key, value, spec.Repeat);
                }
                continue;
            }
            // Any other single-dash token of length two must be a known short switch. Longer dash
            // tokens fall through to the generic unknown-flag case below, which does not echo the
            // token.
            if (arg.StartsWith('-') && arg.Length == 2)
            {
                if (!ShortFlags.TryGetValue(arg, out var key))
                {
                    return new ParseResult(false, "unknown_flag", "/flags", flags, positional.FirstOrDefault(), SafeShort.IsMatch(arg) ? arg : null);
                }
                SetFlag(flags, key, true);
                continue;
            }
            if (arg.StartsWith('-'))
            {
                return new ParseResult(false, "unknown_flag", "/flags", flags, positional.FirstOrDefault());
            }
            positional.Add(arg);
        }

        // More than one positional word, for example `new extra`, is invalid usage at `/argv`.
        if (positional.Count > 1)
        {
            return new ParseResult(false, "invalid_usage", "/argv", flags, positional.FirstOrDefault());
        }
        if (flags.Tests && flags.NoTests)
        {
            return new ParseResult(false, "invalid_usage", "/flags/tests", flags, positional.FirstOrDefault());
        }
        // The contract version must be plain decimal digits here; `Execute` later checks that its
        // numeric value equals `ContractVersion`.
        if (flags.ContractVersion is not null && !Regex.IsMatch(flags.ContractVersion, @"^[0-9]+$"))
        {
            return new ParseResult(false, "unknown_contract_version", "/contractVersion", flags, positional.FirstOrDefault());
        }
        return new ParseResult(true, null, null, flags, positional.FirstOrDefault(), null);
    }

    /// <summary>
    /// Stores one parsed flag in its slot. The key alone decides whether the slot is a boolean, a
    /// scalar overwritten by later occurrences, or a list that appends. The `repeat` argument is
    /// not consulted.
    /// </summary>
    private static void SetFlag(FlagState flags, string key, object value, bool repeat = false)
    {
        switch (key)
        {
            case "help": flags.Help = true; break;
            case "json": flags.Json = true; break;
            case "quiet": flags.Quiet = true; break;
            case "verbose": flags.Verbose = true; break;
            case "telemetry": flags.Telemetry = true; break;
            case "noTelemetry": flags.NoTelemetry = true; break;
            case "tests": flags.Tests = true; break;
            case "noTests": flags.NoTests = true; break;
            case "dryRun": flags.DryRun = true; break;
            case "force": flags.Force = true; break;
            case "nonInteractive": flags.NonInteractive = true; break;
            case "contractVersion": flags.ContractVersion = (string)value; break;
            case "language": flags.Language = (string)value; break;
            case "profile": flags.Profile = (string)value; break;
            case "packageId": flags.PackageId = (string)value; break;
            case "publisher": flags.Publisher = (string)value; break;
            case "name": flags.Name = (string)value; break;
            case "description": flags.Description = (string)value; break;
            case "license": flags.License = (string)value; break;
            case "tier": flags.Tier = (string)value; break;
            case "configId": flags.ConfigId = (string)value; break;
            case "configScope": flags.ConfigScope = (string)value; break;
            case "wit": flags.Wit = (string)value; break;
            case "automation": flags.Automation = (string)value; break;
            case "output": flags.Output = (string)value; break;
            case "config": flags.Config = (string)value; break;
            case "contributionId": flags.ContributionId = (string)value; break;
            case "kinds": flags.Kinds.Add((string)value); break;
            case "placements": flags.Placements.Add((string)value); break;
            case "permissions": flags.Permissions.Add((string)value); break;
            case "reasons": flags.Reasons.Add((string)value); break;
            case "configSecrets": flags.ConfigSecrets.Add((string)value); break;
            case "events": flags.Events.Add((string)value); break;
        }
    }

    /// <summary>
    /// Merges answer sources in increasing priority, config then flags then answers, then
    /// normalises, validates and fills defaults. The first failure returns a code and a JSON
    /// pointer naming the offending field. The `--output` flag is re-applied near the end, so it
    /// outranks an `output` supplied in answers.
    /// </summary>
    private static ResolveResult ResolveAnswers(FlagState flags, JsonNode? config, JsonNode? answers)
    {
        var merged = new AnswerState();
        ApplySource(merged, config);
        ApplyFlags(merged, flags);
        ApplySource(merged, answers);
        // An answers array is refused only after merging; `ApplySource` already ignored it, so
        // nothing from it took effect.
        if (answers is JsonArray)
        {
            return FailResolve("invalid_usage", "/answers");
        }

        // Kinds, placements, secrets and events are de-duplicated and sorted ordinally. For
        // example, `tools,themes` plus `themes` becomes `[themes, tools]`. This sorted order
        // drives contribution ids, manifest order, `FirstPlacement` and `WitWorldFor`.
        merged.Kinds = UniqueSorted(FlattenKinds(merged.Kinds));
        merged.Placements = UniqueSorted(merged.Placements);
        merged.ConfigSecrets = UniqueSorted(merged.ConfigSecrets);
        merged.Events = UniqueSorted(merged.Events);
        // Permissions are finalised here from the flag lists or the JSON-sourced items; see
        // `NormalizePermissions`.
        merged.Permissions = NormalizePermissions(merged, flags);

        // Every kind must be in the allowed list and not in any unavailable group; language names
        // used as kinds are refused the same way.
        foreach (var kind in merged.Kinds)
        {
            if (UnavailableLanguageSet.Contains(kind) || MergedKindSet.Contains(kind) || DeletedKindSet.Contains(kind) || HiddenKindSet.Contains(kind) || !AllowedKinds.Contains(kind))
            {
                return FailResolve("unsupported_matrix_cell", "/kinds");
            }
        }

        // Language is lower-cased before validation, so `CSharp` is accepted and stored as
        // `csharp`.
        if (merged.Language is not null)
        {
            var language = merged.Language.ToLowerInvariant();
            if (UnavailableLanguageSet.Contains(language) || !AvailableLanguageSet.Contains(language))
            {
                return FailResolve("unsupported_matrix_cell", "/language");
            }
            merged.Language = language;
        }
        if (merged.Profile is not null)
        {
            merged.Profile = merged.Profile.ToLowerInvariant();
        }

        // With no kinds, the project is only valid as a configuration-only package that declares a
        // config id.
        var configOnly = merged.Kinds.Count == 0 && merged.ConfigId is not null;
        if (merged.Kinds.Count == 0 && !configOnly)
        {
            return FailResolve("invalid_usage", "/kinds");
        }
        if (merged.PackageId is null || !PackageId.IsMatch(merged.PackageId))
        {
            return FailResolve("invalid_usage", "/packageId");
        }
        // Publisher defaults to the package id without its last dot segment. For example,
        // `acme.notes` gives `acme`, and an id without dots is used whole. `a.notes` would give
        // the single character `a`, which then fails the package id rule at `/publisher`.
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
        // Contribution id defaults to the last dot segment of the package id, for example `notes`
        // for `acme.notes`, and must itself pass the package id rule.
        merged.ContributionId ??= ContributionFrom(merged.PackageId);
        if (!PackageId.IsMatch(merged.ContributionId))
        {
            return FailResolve("invalid_usage", "/contributionId");
        }
        // Display name defaults to the contribution id, automation to `none`, and tests to
        // enabled.
        merged.Name ??= merged.ContributionId;
        merged.Automation ??= "none";
        if (merged.Automation is not ("none" or "github"))
        {
            return FailResolve("invalid_usage", "/automation");
        }
        merged.Tests ??= true;

        // Executability is decided after defaults, and the prompt list is computed from the same
        // flag before the executable-only defaults are filled in.
        var executable = NeedsLanguage(merged.Kinds, merged.Language);
        var prompts = PromptList(merged, executable);
        if (executable)
        {
            if (merged.Language is null)
            {
                return FailResolve("invalid_usage", "/language");
            }
            // Executable projects default to the `compat` profile and `wit/world.wit`; any other
            // profile is an unsupported matrix cell.
            merged.Profile ??= "compat";
            if (merged.Profile != "compat")
            {
                return FailResolve("unsupported_matrix_cell", "/profile");
            }
            merged.Wit ??= "wit/world.wit";
            if (!RelativeWit.IsMatch(merged.Wit))
            {
                return FailResolve("invalid_usage", "/wit");
            }
        }
        else
        {
            // A declarative project must not carry a language, profile or WIT path, and each is
            // reported at its own pointer.
            if (merged.Language is not null)
            {
                return FailResolve("invalid_usage", "/language");
            }
            if (merged.Profile is not null)
            {
                return FailResolve("invalid_usage", "/profile");
            }
            merged.Language = null;
            merged.Profile = null;
            if (merged.Wit is not null)
            {
                return FailResolve("invalid_usage", "/wit");
            }
            merged.Wit = null;
        }

        // Tier and placements are validated only for shape here; which placement suits a theme is
        // checked later in `BuildKind`.
        if (merged.Tier is not null && !Tiers.Contains(merged.Tier))
        {
            return FailResolve("unsupported_matrix_cell", "/tier");
        }
        // Each placement must match `PlacementPattern`; the first mismatch fails at `/placement`.
        foreach (var placement in merged.Placements)
        {
            if (!PlacementPattern.IsMatch(placement))
            {
                return FailResolve("invalid_usage", "/placement");
            }
        }
        if (merged.ConfigId is not null)
        {
            if (!PackageId.IsMatch(merged.ConfigId))
            {
                return FailResolve("invalid_usage", "/configId");
            }
            // Config scope defaults to `account` when a provider kind is present, otherwise to
            // `installation`. Scope or secret names given without a config id are refused at
            // `/configId`.
            merged.ConfigScope ??= DefaultConfigScope(merged.Kinds);
            if (!ConfigScopeSet.Contains(merged.ConfigScope))
            {
                return FailResolve("invalid_usage", "/configScope");
            }
        }
        else if (merged.ConfigScope is not null || merged.ConfigSecrets.Count > 0)
        {
            return FailResolve("invalid_usage", "/configId");
        }

        if (flags.Output is not null)
        {
            merged.Output = flags.Output;
        }
        merged.Output ??= ProjectRoot(merged.PackageId!);
        if (!merged.Output.StartsWith(ProjectPrefix, StringComparison.Ordinal))
        {
            return FailResolve("invalid_usage", "/output");
        }
        if (!merged.Output.EndsWith('/'))
        {
            merged.Output += "/";
        }

        // Final scan of the public view of the merged answers catches forbidden text introduced by
        // any source or by defaults.
        var answerScan = ScanAnswers(PublicAnswers(merged));
        if (answerScan is not null)
        {
            return FailResolve(answerScan, "/answers");
        }
        return new ResolveResult(true, null, null, merged, prompts);
    }

    /// <summary>
    /// Overlays flag values onto the merged answers. Only flags actually given replace earlier
    /// values, so config values survive for anything not passed on the command line.
    /// </summary>
    private static void ApplyFlags(AnswerState merged, FlagState flags)
    {
        if (flags.Kinds.Count > 0)
        {
            // Repeated `--kind` values may also be comma-separated; each piece is trimmed and
            // empty pieces are dropped.
            merged.Kinds = flags.Kinds.SelectMany(item => item.Split(',')).Select(item => item.Trim()).Where(item => item.Length > 0).ToList();
        }
        if (flags.Language is not null) merged.Language = flags.Language;
        if (flags.Profile is not null) merged.Profile = flags.Profile;
        if (flags.PackageId is not null) merged.PackageId = flags.PackageId;
        if (flags.Publisher is not null) merged.Publisher = flags.Publisher;
        if (flags.Name is not null) merged.Name = flags.Name;
        if (flags.Description is not null) merged.Description = flags.Description;
        if (flags.License is not null) merged.License = flags.License;
        if (flags.Placements.Count > 0)
        {
            merged.Placements = flags.Placements.ToList();
        }
        if (flags.Tier is not null) merged.Tier = flags.Tier;
        if (flags.ConfigId is not null) merged.ConfigId = flags.ConfigId;
        if (flags.ConfigScope is not null) merged.ConfigScope = flags.ConfigScope;
        if (flags.ConfigSecrets.Count > 0)
        {
            merged.ConfigSecrets = flags.ConfigSecrets.ToList();
        }
        if (flags.Events.Count > 0)
        {
            merged.Events = flags.Events.ToList();
        }
        if (flags.Wit is not null) merged.Wit = flags.Wit;
        // `--no-tests` is applied after `--tests`, but the parser has already refused the pair, so
        // at most one takes effect.
        if (flags.Tests) merged.Tests = true;
        if (flags.NoTests) merged.Tests = false;
        if (flags.Automation is not null) merged.Automation = flags.Automation;
        if (flags.ContributionId is not null) merged.ContributionId = flags.ContributionId;
        if (flags.Output is not null) merged.Output = flags.Output;
        // Flag permissions discard config permission items and snapshot the flag ids and reasons;
        // `NormalizePermissions` pairs them later.
        if (flags.Permissions.Count > 0)
        {
            merged.PermissionItems.Clear();
            merged.FlagPermissionIds = flags.Permissions.ToList();
            merged.FlagReasons = flags.Reasons.ToList();
        }
    }

    /// <summary>
    /// Copies recognised fields from a JSON object into the merged answers; any non-object source
    /// is ignored. String fields are taken only when the value is a JSON string, so a wrongly typed
    /// field leaves the earlier value in place.
    /// </summary>
    private static void ApplySource(AnswerState merged, JsonNode? source)
    {
        if (source is not JsonObject sourceObject)
        {
            return;
        }
        // The singular key is read after the plural one, so when both `kinds` and `kind` are
        // present, `kind` wins. Placements and events follow the same rule.
        if (sourceObject["kinds"] is not null)
        {
            merged.Kinds = FlattenNode(sourceObject["kinds"]);
        }
        if (sourceObject["kind"] is not null)
        {
            merged.Kinds = FlattenNode(sourceObject["kind"]);
        }
        // Scalar fields each overwrite the merged value only when the JSON value is a string;
        // `tests` requires a boolean.
        if (sourceObject["packageId"] is JsonValue packageV && packageV.TryGetValue<string>(out var package))
        {
            merged.PackageId = package;
        }
        if (sourceObject["publisher"] is JsonValue publisherV && publisherV.TryGetValue<string>(out var publisher))
        {
            merged.Publisher = publisher;
        }
        if (sourceObject["name"] is JsonValue nameV && nameV.TryGetValue<string>(out var name))
        {
            merged.Name = name;
        }
        if (sourceObject["description"] is JsonValue descV && descV.TryGetValue<string>(out var description))
        {
            merged.Description = description;
        }
        if (sourceObject["license"] is JsonValue licV && licV.TryGetValue<string>(out var license))
        {
            merged.License = license;
        }
        if (sourceObject["language"] is JsonValue langV && langV.TryGetValue<string>(out var language))
        {
            merged.Language = language;
        }
        if (sourceObject["profile"] is JsonValue profV && profV.TryGetValue<string>(out var profile))
        {
            merged.Profile = profile;
        }
        if (sourceObject["placements"] is not null)
        {
            merged.Placements = FlattenNode(sourceObject["placements"]);
        }
        if (sourceObject["placement"] is not null)
        {
            merged.Placements = FlattenNode(sourceObject["placement"]);
        }
        if (sourceObject["tier"] is JsonValue tierV && tierV.TryGetValue<string>(out var tier))
        {
            merged.Tier = tier;
        }
        if (sourceObject["configId"] is JsonValue configIdV && configIdV.TryGetValue<string>(out var configId))
        {
            merged.ConfigId = configId;
        }
        if (sourceObject["configScope"] is JsonValue configScopeV && configScopeV.TryGetValue<string>(out var configScope))
        {
            merged.ConfigScope = configScope;
        }
        if (sourceObject["configSecrets"] is not null)
        {
            merged.ConfigSecrets = FlattenNode(sourceObject["configSecrets"]);
        }
        if (sourceObject["events"] is not null)
        {
            merged.Events = FlattenNode(sourceObject["events"]);
        }
        if (sourceObject["event"] is not null)
        {
            merged.Events = FlattenNode(sourceObject["event"]);
        }
        if (sourceObject["wit"] is JsonValue witV && witV.TryGetValue<string>(out var wit))
        {
            merged.Wit = wit;
        }
        if (sourceObject["tests"] is JsonValue testsV && testsV.TryGetValue<bool>(out var tests))
        {
            merged.Tests = tests;
        }
        if (sourceObject["automation"] is JsonValue autoV && autoV.TryGetValue<string>(out var automation))
        {
            merged.Automation = automation;
        }
        if (sourceObject["contributionId"] is JsonValue contribV && contribV.TryGetValue<string>(out var contribution))
        {
            merged.ContributionId = contribution;
        }
        if (sourceObject["output"] is JsonValue outputV && outputV.TryGetValue<string>(out var output))
        {
            merged.Output = output;
        }
        // A permissions array replaces earlier items. Object entries take `id`, falling back to
        // `permission`, and are dropped when neither is present; bare strings get the default
        // reason.
        if (sourceObject["permissions"] is JsonArray permissions)
        {
            merged.PermissionItems.Clear();
            foreach (var item in permissions)
            {
                if (item is JsonObject entry)
                {
                    // A missing reason on an object entry becomes an empty string rather than the
                    // default text.
                    var itemId = entry["id"]?.GetValue<string>() ?? entry["permission"]?.GetValue<string>() ?? "";
                    var itemReason = entry["reason"]?.GetValue<string>() ?? "";
                    if (itemId.Length > 0)
                    {
                        merged.PermissionItems.Add((itemId, itemReason));
                    }
                }
                else if (item is JsonValue payload && payload.TryGetValue<string>(out var id))
                {
                    merged.PermissionItems.Add((id, "Declared by scaffold"));
                }
            }
        }
    }

    /// <summary>
    /// Chooses the final permission list. JSON-sourced items are used when no `--permission` flag
    /// was given; otherwise flag ids are paired with flag reasons by position. A missing reason
    /// reuses the first reason, or the default text when none was given.
    /// </summary>
    private static List<(string Id, string Reason)> NormalizePermissions(AnswerState merged, FlagState flags)
    {
        if (merged.PermissionItems.Count > 0 && flags.Permissions.Count == 0)
        {
            return merged.PermissionItems.ToList();
        }
        var ids = flags.Permissions.Count > 0 ? flags.Permissions : merged.FlagPermissionIds;
        var reasons = flags.Reasons.Count > 0 ? flags.Reasons : merged.FlagReasons;
        if (ids.Count == 0)
        {
            return [];
        }
        var items = new List<(string Id, string Reason)>();
        for (var index = 0; index < ids.Count; index++)
        {
            // For example, ids `a`, `b` with a single reason `r1` give `(a, r1)` and `(b, r1)`.
            var reason = index < reasons.Count ? reasons[index] : reasons.Count > 0 ? reasons[0] : "Declared by scaffold";
            items.Add((ids[index], reason));
        }
        return items;
    }

    /// <summary>
    /// `mcp` becomes executable only when a language was supplied; without one it scaffolds a
    /// remote endpoint instead.
    /// </summary>
    private static bool NeedsLanguage(List<string> kinds, string? language) =>
        kinds.Any(ExecutableKindSet.Contains) || (kinds.Contains("mcp") && language is not null);

    /// <summary>
    /// Builds the ordered prompt ids relevant to this project. Language, profile and WIT prompts
    /// appear only for executable projects; placement and tier prompts appear only when a kind that
    /// uses them is present.
    /// </summary>
    private static List<string> PromptList(AnswerState answers, bool executable)
    {
        var prompts = new List<string> { "kinds", "packageId", "publisher", "name", "license" };
        if (executable)
        {
            prompts.Add("language");
            prompts.Add("profile");
        }
        if (answers.Kinds.Any(PlacementKinds.Contains))
        {
            prompts.Add("placement");
        }
        if (answers.Kinds.Any(UiKinds.Contains))
        {
            prompts.Add("tier");
        }
        prompts.AddRange(["permission", "reason", "configId", "configScope", "configSecret", "event"]);
        if (executable)
        {
            prompts.Add("wit");
        }
        prompts.Add("tests");
        prompts.Add("automation");
        return prompts;
    }

    /// <summary>
    /// Renders the project tree. The manifest is built first, because building each kind also
    /// writes that kind's asset files into the same dictionary. The manifest file itself, README,
    /// LICENSE and optional extras follow, all under the resolved output root.
    /// </summary>
    private static BuildResult BuildProject(AnswerState answers, List<string> prompts)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        // A failing kind or placement aborts the build with its error before any file is added for
        // the manifest.
        var manifestResult = BuildManifest(answers, files);
        if (manifestResult.Error is not null)
        {
            return manifestResult.Error.Value;
        }

        // Generated JSON files are canonical text with a trailing newline, so digests and
        // fingerprints are reproducible.
        WriteFile(files, answers.Output!, "dramenex.extension.json", DramenexExtCli.CanonicalJson(manifestResult.Node!) + "\n");
        WriteFile(files, answers.Output!, "README.md", RenderReadme(answers));
        WriteFile(files, answers.Output!, "LICENSE", $"{answers.License}\n\nCopyright (c) {answers.Publisher}\n\nLicensed under {answers.License}.\n");

        // Tests default to true in resolution, so the contract fixture is written unless tests
        // were turned off.
        if (answers.Tests == true)
        {
            WriteFile(files, answers.Output!, "tests/contract.json", DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["command"] = "new",
                ["contract"] = Contract,
                ["kinds"] = Arr(answers.Kinds),
                ["packageId"] = answers.PackageId
            }) + "\n");
        }

        if (answers.Automation == "github")
        {
            WriteFile(files, answers.Output!, "automation.json", DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["offline"] = true,
                ["provider"] = "github",
                ["shipping"] = "contract-only"
            }) + "\n");
        }

        // A WIT file is written only for executable projects, since resolution clears the WIT path
        // otherwise.
        if (answers.Wit is not null)
        {
            WriteFile(files, answers.Output!, answers.Wit, RenderWit(answers));
        }

        // Every generated key must start with the virtual project prefix; any other key fails the
        // whole build as `host_path_forbidden`.
        foreach (var id in files.Keys)
        {
            if (!id.StartsWith(ProjectPrefix, StringComparison.Ordinal))
            {
                return FailBuild("host_path_forbidden", "/tree");
            }
        }
        return new BuildResult(true, null, null, answers.Output, files, manifestResult.Node, prompts, answers.Language);
    }

    /// <summary>
    /// Builds the schema-version-2 manifest and writes supporting files, such as the config schema,
    /// event schemas and per-kind assets, into `files` as a side effect. Optional sections are
    /// added only when non-empty, so a minimal declarative package carries just id, version and
    /// metadata.
    /// </summary>
    private static ManifestResult BuildManifest(AnswerState answers, Dictionary<string, string> files)
    {
        var metadata = new JsonObject
        {
            ["license"] = answers.License,
            ["name"] = answers.Name,
            ["publisher"] = answers.Publisher
        };
        if (answers.Description is not null)
        {
            metadata["description"] = answers.Description;
        }
        var manifest = new JsonObject
        {
            ["schemaVersion"] = 2,
            ["id"] = answers.PackageId,
            ["version"] = "0.1.0",
            ["metadata"] = metadata
        };
        // The compatibility block uses the same executability rule as `NeedsLanguage`, so it
        // appears exactly when a language and profile were required.
        if (answers.Kinds.Any(kind => ExecutableKindSet.Contains(kind) || (kind == "mcp" && answers.Language is not null)))
        {
            manifest["compatibility"] = new JsonObject
            {
                ["host"] = ">=0.9.0 <1.0.0",
                ["language"] = answers.Language,
                ["profile"] = answers.Profile,
                ["shipping"] = "contract-only",
                ["witWorld"] = WitWorldFor(answers.Kinds)
            };
        }

        // Components are shared across kinds so that several executable kinds reference one wasm
        // component. Contributions are keyed by kind in sorted order.
        var components = new JsonArray();
        var contributions = new JsonObject();
        foreach (var kind in answers.Kinds)
        {
            var part = BuildKind(kind, answers, files, components);
            if (part.Error is not null)
            {
                return new ManifestResult(null, part.Error);
            }
            contributions[kind] = part.Items!;
        }
        if (components.Count > 0)
        {
            manifest["components"] = components;
        }

        // The config schema always has an `enabled` boolean defaulting to true. Each secret name
        // adds a string property marked `x-secret`; only field names are written, never values.
        if (answers.ConfigId is not null)
        {
            var properties = new JsonObject
            {
                ["enabled"] = new JsonObject { ["default"] = true, ["type"] = "boolean" }
            };
            foreach (var secret in answers.ConfigSecrets)
            {
                properties[secret] = new JsonObject { ["type"] = "string", ["x-secret"] = true };
            }
            var schema = new JsonObject
            {
                ["additionalProperties"] = false,
                ["properties"] = properties,
                ["type"] = "object"
            };
            WriteFile(files, answers.Output!, "schemas/config.json", DramenexExtCli.CanonicalJson(schema) + "\n");
            manifest["configurations"] = new JsonArray(new JsonObject
            {
                ["id"] = answers.ConfigId,
                ["scope"] = answers.ConfigScope,
                ["schema"] = "schemas/config.json"
            });
        }
        if (answers.Permissions.Count > 0)
        {
            var requested = new JsonArray();
            foreach (var item in answers.Permissions)
            {
                requested.Add(new JsonObject { ["id"] = item.Id, ["reason"] = item.Reason });
            }
            manifest["permissions"] = new JsonObject { ["requested"] = requested };
        }
        // Each event gets a schema file named from its slug; events whose slugs coincide share one
        // file. The publish reason comes from the first permission, and the scope from the config
        // scope or `account`.
        if (answers.Events.Count > 0)
        {
            var publish = new JsonArray();
            foreach (var id in answers.Events)
            {
                var schemaRel = "schemas/" + Slug(id) + ".v1.json";
                WriteFile(files, answers.Output!, schemaRel, DramenexExtCli.CanonicalJson(new JsonObject { ["type"] = "object" }) + "\n");
                publish.Add(new JsonObject
                {
                    ["reason"] = answers.Permissions.Count > 0 ? answers.Permissions[0].Reason : "Declared by scaffold",
                    ["schema"] = schemaRel,
                    ["schemaVersion"] = 1,
                    ["scope"] = answers.ConfigScope ?? "account",
                    ["type"] = id
                });
            }
            manifest["events"] = new JsonObject { ["publish"] = publish };
        }
        if (contributions.Count > 0)
        {
            manifest["contributions"] = contributions;
        }
        return new ManifestResult(manifest, null);
    }

    /// <summary>
    /// Produces the contribution entries for one kind and may add files or components. A failure is
    /// returned as a `BuildResult` so `BuildManifest` can pass it up unchanged.
    /// </summary>
    private static KindResult BuildKind(string kind, AnswerState answers, Dictionary<string, string> files, JsonArray components)
    {
        // With several kinds, each id gets a lower-cased kind suffix so that ids stay distinct;
        // see `ContributionIdFor`.
        var contributionId = ContributionIdFor(kind, answers);
        switch (kind)
        {
            case "skills":
                return new KindResult(new JsonArray(new JsonObject { ["id"] = contributionId }), null);
            // Themes use the first placement overall, not a theme-specific one. For example,
            // placements `[code.sidebar, os.theme]` sort to `code.sidebar` first, which fails the
            // theme pattern at `/placement`.
            case "themes":
                var placement = FirstPlacement(answers, kind);
                if (!ThemePlacement.IsMatch(placement))
                {
                    return new KindResult(null, FailBuild("invalid_usage", "/placement"));
                }
                // The digest is computed from the exact text written to the file, including the
                // trailing newline.
                var themeJson = DramenexExtCli.CanonicalJson(ThemeAsset(contributionId, answers.Name!)) + "\n";
                WriteFile(files, answers.Output!, "tokens/theme.json", themeJson);
                return new KindResult(new JsonArray(new JsonObject
                {
                    ["assets"] = new JsonArray(new JsonObject
                    {
                        ["digest"] = DigestOf(themeJson),
                        ["mediaType"] = "application/json+theme-tokens",
                        ["path"] = "tokens/theme.json"
                    }),
                    ["compatibility"] = new JsonObject { ["requiresRuntime"] = false, ["schema"] = 2 },
                    ["id"] = contributionId,
                    ["placements"] = new JsonArray(placement),
                    ["title"] = answers.Name,
                    ["uiTier"] = "theme"
                }), null);
            // The A2UI panel asset holds just the id and title, with its digest taken from that
            // exact text.
            case "a2ui":
                var placementA2 = FirstPlacement(answers, kind);
                var panelJson = DramenexExtCli.CanonicalJson(new JsonObject
                {
                    ["id"] = contributionId,
                    ["title"] = answers.Name
                }) + "\n";
                WriteFile(files, answers.Output!, "ui/panel.a2ui.json", panelJson);
                return new KindResult(new JsonArray(new JsonObject
                {
                    ["assets"] = new JsonArray(new JsonObject
                    {
                        ["digest"] = DigestOf(panelJson),
                        ["mediaType"] = "application/json+a2ui",
                        ["path"] = "ui/panel.a2ui.json"
                    }),
                    ["compatibility"] = new JsonObject { ["requiresRuntime"] = false, ["schema"] = 2 },
                    ["id"] = contributionId,
                    ["placements"] = new JsonArray(placementA2),
                    ["title"] = answers.Name,
                    ["uiTier"] = "a2ui"
                }), null);
            // The sandboxed web UI adds its own `ui` component in the browser cell, separate from
            // the shared wasm component, and the contribution references it by that id.
            case "sandboxedWebUi":
                var placementSw = FirstPlacement(answers, kind);
                WriteFile(files, answers.Output!, "ui/index.html", "<!doctype html><title>Settings</title>\n");
                components.Add(new JsonObject
                {
                    ["artifact"] = "ui/index.html",
                    ["cell"] = "browser",
                    ["digest"] = DigestOf("<!doctype html><title>Settings</title>\n"),
                    ["id"] = "ui",
                    ["runtime"] = "sandboxed-web"
                });
                return new KindResult(new JsonArray(new JsonObject
                {
                    ["compatibility"] = new JsonObject { ["requiresRuntime"] = false, ["schema"] = 2 },
                    ["component"] = "ui",
                    ["id"] = contributionId,
                    ["origin"] = "opaque-extension",
                    ["placements"] = new JsonArray(placementSw),
                    ["title"] = answers.Name,
                    ["uiTier"] = "sandboxed-web"
                }), null);
            // Actions target a host operation named after the contribution id plus `.run`, with a
            // fixed 5000 ms timeout.
            case "actions":
                return new KindResult(new JsonArray(new JsonObject
                {
                    ["cancellable"] = true,
                    ["id"] = contributionId,
                    ["parameters"] = new JsonObject { ["type"] = "object" },
                    ["placements"] = new JsonArray(FirstPlacement(answers, kind)),
                    ["result"] = new JsonObject { ["type"] = "object" },
                    ["target"] = new JsonObject { ["kind"] = "host-operation", ["operation"] = contributionId + ".run" },
                    ["targetApplications"] = new JsonArray("app.dramenex-code"),
                    ["timeoutMs"] = 5000
                }), null);
            // Surfaces take the requested tier, or `declarative` when none was given.
            case "surfaces":
                return new KindResult(new JsonArray(new JsonObject
                {
                    ["id"] = contributionId,
                    ["placements"] = new JsonArray(FirstPlacement(answers, kind)),
                    ["title"] = answers.Name,
                    ["uiTier"] = answers.Tier ?? "declarative"
                }), null);
            // Without a language, `mcp` is a remote HTTP server at a fixed example endpoint; with
            // a language it falls through to the wasm component case further down.
            case "mcp" when answers.Language is null:
                return new KindResult(new JsonArray(new JsonObject
                {
                    ["endpoint"] = "https://notes.example/mcp",
                    ["id"] = contributionId,
                    ["transport"] = "remote-http"
                }), null);
            // The executable kinds below all register the single shared component before returning
            // entries that reference it by the id `component`.
            case "tools":
                EnsureWasmComponent(components, answers);
                return new KindResult(new JsonArray(new JsonObject
                {
                    ["component"] = "component",
                    ["description"] = answers.Description ?? answers.Name,
                    ["export"] = "invoke",
                    ["id"] = contributionId,
                    ["inputSchema"] = new JsonObject { ["type"] = "object" },
                    ["outputSchema"] = new JsonObject { ["type"] = "object" }
                }), null);
            // Provider entries carry their kind's world and, when a config id exists, reference it
            // so the host can bind configuration to the provider.
            case "llmProviders" or "storageProviders":
                EnsureWasmComponent(components, answers);
                var providerEntry = new JsonObject
                {
                    ["component"] = "component",
                    ["id"] = contributionId,
                    ["world"] = KindWorld[kind]
                };
                if (answers.ConfigId is not null)
                {
                    providerEntry["configuration"] = answers.ConfigId;
                }
                return new KindResult(new JsonArray(providerEntry), null);
            case "dataSources":
                EnsureWasmComponent(components, answers);
                return new KindResult(new JsonArray(new JsonObject
                {
                    ["cancellable"] = true,
                    ["cell"] = "server",
                    ["component"] = "component",
                    ["id"] = contributionId,
                    ["querySchema"] = new JsonObject { ["type"] = "object" },
                    ["resultSchema"] = new JsonObject { ["type"] = "object" },
                    ["world"] = KindWorld[kind]
                }), null);
            case "backgroundServices":
                EnsureWasmComponent(components, answers);
                return new KindResult(new JsonArray(new JsonObject
                {
                    ["activation"] = "grant",
                    ["archetype"] = "event-handler",
                    ["cell"] = "server",
                    ["component"] = "component",
                    ["id"] = contributionId
                }), null);
            // Reached only for `mcp` with a language, because the guarded case above handles the
            // case without one.
            case "mcp":
                EnsureWasmComponent(components, answers);
                return new KindResult(new JsonArray(new JsonObject
                {
                    ["component"] = "component",
                    ["id"] = contributionId,
                    ["transport"] = "wasm-component"
                }), null);
            // Any kind without a case here is refused as an unsupported matrix cell.
            default:
                return new KindResult(null, FailBuild("unsupported_matrix_cell", "/kinds"));
        }
    }

    /// <summary>
    /// Adds the shared wasm component only once; later executable kinds find the existing
    /// `component` entry and return early.
    /// </summary>
    private static void EnsureWasmComponent(JsonArray components, AnswerState answers)
    {
        foreach (var entry in components)
        {
            if (entry?["id"]?.GetValue<string>() == "component")
            {
                return;
            }
        }
        // The component world is the first mapped world in sorted kind order. For example,
        // `[dataSources, tools]` gives the data source world.
        components.Add(new JsonObject
        {
            ["artifact"] = "artifacts/component.wasm",
            ["cell"] = "server",
            ["id"] = "component",
            ["runtime"] = "wasm-component",
            ["world"] = WitWorldFor(answers.Kinds)
        });
    }

    /// <summary>
    /// Theme token document with dark, high-contrast and light variants, each with empty tokens
    /// inheriting from the same built-in base; `dark` is the default variant.
    /// </summary>
    private static JsonObject ThemeAsset(string id, string title) => new()
    {
        ["compatibility"] = new JsonObject
        {
            ["hosts"] = new JsonArray("dramenex-code", "dramenex-os"),
            ["requiresRuntime"] = false,
            ["schema"] = 2,
            ["tokenSet"] = 1
        },
        ["contractKind"] = "theme-tokens",
        ["defaultVariant"] = "dark",
        ["id"] = id,
        ["inheritsFrom"] = "built-in:windows",
        ["schemaVersion"] = 1,
        ["title"] = title,
        ["variants"] = new JsonObject
        {
            ["dark"] = new JsonObject { ["inheritsFrom"] = "built-in:windows", ["tokens"] = new JsonObject() },
            ["high-contrast"] = new JsonObject { ["inheritsFrom"] = "built-in:windows", ["tokens"] = new JsonObject() },
            ["light"] = new JsonObject { ["inheritsFrom"] = "built-in:windows", ["tokens"] = new JsonObject() }
        }
    };

    /// <summary>
    /// README lists the package facts. Declarative projects say they have no backend language;
    /// executable ones show the language and profile, with a different note for `rust` than for
    /// `csharp`.
    /// </summary>
    private static string RenderReadme(AnswerState answers)
    {
        var profile = answers.Language is null
            ? "Declarative archetype (no backend language)."
            : $"Language: {answers.Language} ({(answers.Language == "rust" ? "profile selected; SDK deferred to 40-04" : "stable contract-only")})\nProfile: {answers.Profile}";
        return string.Join('\n',
        [
            "# " + answers.Name,
            "",
            "Package: " + answers.PackageId,
            "Publisher: " + answers.Publisher,
            "License: " + answers.License,
            "Kinds: " + (answers.Kinds.Count > 0 ? string.Join(", ", answers.Kinds) : "configuration-only"),
            profile.TrimEnd(),
            "",
            "Scaffolded by dramenex-ext new. Virtual tree only; no host filesystem writes.",
            ""
        ]);
    }

    private static string RenderWit(AnswerState answers)
    {
        var match = Regex.Match(WitWorldFor(answers.Kinds), @"^([^:]+):([^/]+)/([^@]+)@(.+)$");
        if (!match.Success)
        {
            return "package example:extension@0.1.0;\n\nworld compat {\n}\n";
        }
        return $"package {match.Groups[1].Value}:{match.Groups[2].Value}@{match.Groups[4].Value};\n\nworld {match.Groups[3].Value} {{\n}}\n";
    }

    private static string WitWorldFor(List<string> kinds)
    {
        foreach (var kind in kinds)
        {
            if (KindWorld.TryGetValue(kind, out var world))
            {
                return world;
            }
        }
        // With no mapped kind, the LLM provider world is used.
        return "dramenex:llm/provider-compat@2.0.0";
    }

    /// <summary>
    /// Every kind uses the first sorted placement if any were given, otherwise its own default from
    /// `DefaultPlacement`, or `suite`.
    /// </summary>
    private static string FirstPlacement(AnswerState answers, string kind) =>
        answers.Placements.Count > 0 ? answers.Placements[0] : DefaultPlacement.GetValueOrDefault(kind, "suite");

    private static string ContributionIdFor(string kind, AnswerState answers)
    {
        // For example, contribution `notes` with kinds `[sandboxedWebUi, themes]` gives
        // `notes.sandboxedwebui` and `notes.themes`; a single kind keeps `notes`.
        if (answers.Kinds.Count > 1)
        {
            return answers.ContributionId + "." + kind.ToLowerInvariant();
        }
        return answers.ContributionId!;
    }

    /// <summary>
    /// Later writes to the same path replace earlier content within one build.
    /// </summary>
    private static void WriteFile(Dictionary<string, string> files, string root, string relative, string content)
    {
        files[root + relative] = content;
    }

    /// <summary>
    /// Returns `sha256:` followed by the lowercase hex SHA-256 of the UTF-8 bytes, matching the
    /// text stored in the tree.
    /// </summary>
    private static string DigestOf(string content)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        var hash = SHA256.HashData(bytes);
        var hex = Convert.ToHexString(hash).ToLowerInvariant();
        return "sha256:" + hex;
    }

    private static string PublisherFrom(string packageId)
    {
        // A dot at position 0 or no dot at all returns the whole id; otherwise everything before
        // the last dot is used.
        var dot = packageId.LastIndexOf('.');
        return dot <= 0 ? packageId : packageId[..dot];
    }

    /// <summary>
    /// Takes the last dot segment, which is empty when the id ends with a dot and so fails later
    /// validation.
    /// </summary>
    private static string ContributionFrom(string packageId)
    {
        var parts = packageId.Split('.');
        return parts[^1];
    }

    /// <summary>
    /// Provider kinds default to account scope; everything else, including configuration-only
    /// packages, defaults to installation.
    /// </summary>
    private static string DefaultConfigScope(List<string> kinds) =>
        kinds.Contains("llmProviders") || kinds.Contains("storageProviders") ? "account" : "installation";

    /// <summary>
    /// Splits comma-joined entries, trims them and drops blanks, so `" a, ,b"` yields `a` and `b`.
    /// </summary>
    private static List<string> FlattenKinds(List<string> values) =>
        values.SelectMany(item => item.Split(',')).Select(item => item.Trim()).Where(item => item.Length > 0).ToList();

    /// <summary>
    /// Flattens a JSON string, or a possibly nested array of strings, into trimmed comma-split
    /// items. Numbers, objects and nulls contribute nothing.
    /// </summary>
    private static List<string> FlattenNode(JsonNode? node)
    {
        if (node is null)
        {
            return [];
        }
        if (node is JsonArray array)
        {
            var combined = new List<string>();
            foreach (var item in array)
            {
                combined.AddRange(FlattenNode(item));
            }
            return combined;
        }
        if (node is JsonValue value && value.TryGetValue<string>(out var text))
        {
            return text.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToList();
        }
        return [];
    }

    /// <summary>
    /// Ordinal de-duplication and ordering keep the output independent of input order and culture.
    /// </summary>
    private static List<string> UniqueSorted(IEnumerable<string> values) =>
        values.Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Lower-cases the value and collapses each run of other characters into one hyphen, then trims
    /// hyphens. For example, `Note.Created` becomes `note-created`, while `!!!` falls back to
    /// `event`.
    /// </summary>
    private static string Slug(string value)
    {
        // Lower-casing happens before replacement, so uppercase letters are kept as letters rather
        // than turned into hyphens.
        var slug = Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return slug.Length > 0 ? slug : "event";
    }

    /// <summary>
    /// The JSON help document is static apart from the telemetry view, and its unavailable kinds
    /// are the sorted union of merged, deleted and hidden kinds.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtNewStore store) => new()
    {
        ["command"] = "new",
        ["contract"] = Contract,
        ["contractVersion"] = ContractVersion,
        ["documentKind"] = HelpKind,
        ["exitCode"] = 0,
        ["flags"] = Arr(Flags),
        ["kinds"] = Arr(ContributionKinds),
        ["matrix"] = new JsonObject
        {
            ["kinds"] = Arr(ContributionKinds),
            ["languages"] = Arr(LanguagesAvailable),
            ["placements"] = Arr(Placements),
            ["tiers"] = Arr(Tiers),
            ["unavailableKinds"] = Arr(UniqueSorted(MergedKinds.Concat(DeletedKinds).Concat(HiddenKinds))),
            ["unavailableLanguages"] = Arr(LanguagesUnavailable)
        },
        ["ok"] = true,
        ["paths"] = new JsonObject
        {
            ["cache"] = "dramenex-ext://cache/index.json",
            ["config"] = "dramenex-ext://config/user.json",
            ["project"] = ProjectPrefix
        },
        ["prompts"] = Arr(Prompts),
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store)
    };

    /// <summary>
    /// The success document for `new` includes the full tree and a copy of the manifest even on a
    /// dry run. `committed` reports whether the files were actually written.
    /// </summary>
    private static JsonObject ProjectDocument(DramenexExtNewStore store, FlagState flags, ResolveResult resolved, BuildResult built, bool overwritten)
    {
        var files = new JsonObject();
        foreach (var file in built.Files!)
        {
            files[file.Key] = file.Value;
        }
        return new JsonObject
        {
            ["answers"] = PublicAnswers(resolved.Answers!),
            ["command"] = "new",
            ["committed"] = !flags.DryRun,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = DocumentKind,
            ["dryRun"] = flags.DryRun,
            ["exitCode"] = 0,
            ["language"] = JsonString(built.Language),
            ["manifest"] = built.Manifest!.DeepClone(),
            ["ok"] = true,
            ["overwritten"] = overwritten,
            ["paths"] = new JsonObject
            {
                ["cache"] = "dramenex-ext://cache/index.json",
                ["config"] = "dramenex-ext://config/user.json",
                ["project"] = built.Root
            },
            ["prompts"] = Arr(resolved.Prompts!),
            ["root"] = built.Root,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = new JsonObject { ["files"] = files }
        };
    }

    /// <summary>
    /// Public projection of the resolved answers: unset optional fields appear as JSON null rather
    /// than being omitted, and tests is reported as a plain boolean.
    /// </summary>
    private static JsonObject PublicAnswers(AnswerState answers)
    {
        var permissions = new JsonArray();
        foreach (var item in answers.Permissions)
        {
            permissions.Add(new JsonObject { ["id"] = item.Id, ["reason"] = item.Reason });
        }
        return new JsonObject
        {
            ["automation"] = answers.Automation,
            ["configId"] = JsonString(answers.ConfigId),
            ["configScope"] = JsonString(answers.ConfigScope),
            ["configSecrets"] = Arr(answers.ConfigSecrets),
            ["contributionId"] = answers.ContributionId,
            ["description"] = JsonString(answers.Description),
            ["events"] = Arr(answers.Events),
            ["kinds"] = Arr(answers.Kinds),
            ["language"] = JsonString(answers.Language),
            ["license"] = answers.License,
            ["name"] = answers.Name,
            ["packageId"] = answers.PackageId,
            ["permissions"] = permissions,
            ["placements"] = Arr(answers.Placements),
            ["profile"] = JsonString(answers.Profile),
            ["publisher"] = answers.Publisher,
            ["tests"] = answers.Tests == true,
            ["tier"] = JsonString(answers.Tier),
            ["wit"] = JsonString(answers.Wit)
        };
    }

    /// <summary>
    /// `enabled` and `optIn` both reflect the store's single telemetry flag.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtNewStore store) => new()
    {
        ["enabled"] = store.TelemetryOptIn,
        ["optIn"] = store.TelemetryOptIn
    };

    /// <summary>
    /// Builds a success result. The document is canonicalised, reparsed and canonicalised again, so
    /// stdout and the stored JSON element come from identical text. The element is cloned because
    /// the parsed document is disposed on return.
    /// </summary>
    private static DramenexExtCliResult Succeed(DramenexExtNewStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        var canonical = DramenexExtCli.CanonicalJson(JsonNode.Parse(DramenexExtCli.CanonicalJson(document))!);
        using var parsed = JsonDocument.Parse(canonical);
        var json = parsed.RootElement.Clone();
        var jsonMode = flags.Json;
        // JSON mode prints canonical JSON; otherwise quiet prints nothing and normal mode prints
        // the human line. Non-empty stdout always ends in a newline.
        var stdout = jsonMode ? canonical + "\n" : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
        {
            stdout += "\n";
        }
        // The verbose diagnostic line goes to stderr only in human mode without quiet.
        var stderr = !jsonMode && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")} json={(jsonMode ? "true" : "false")}\n"
            : "";
        return Seal(new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, json, jsonMode, null, store.Storage, json), store);
    }

    /// <summary>
    /// Builds a failure result with a diagnostic document. In JSON mode the document goes to stdout
    /// and stderr is empty; otherwise stdout is empty and stderr carries a one-line code.
    /// </summary>
    private static DramenexExtCliResult Deny(DramenexExtNewStore store, string code, string pointer, bool jsonMode, string? command = null, string? flag = null)
    {
        var exitCode = ExitCodeFor(code);
        // Cancellation is reported with status `cancelled`; every other denial is `failed`.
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
            ["telemetry"] = TelemetryView(store)
        };
        var canonical = DramenexExtCli.CanonicalJson(JsonNode.Parse(DramenexExtCli.CanonicalJson(document))!);
        using var parsed = JsonDocument.Parse(canonical);
        var json = parsed.RootElement.Clone();
        return Seal(new DramenexExtCliResult(false, status, code, exitCode, command, jsonMode ? canonical + "\n" : "", jsonMode ? "" : "dramenex-ext: " + code + "\n", json, jsonMode, pointer, store.Storage, json), store);
    }

    /// <summary>
    /// Final output gate for both success and failure. Stdout, stderr and canonical JSON are joined
    /// and scanned; on any hit, whether from the general CLI check or from `ScanNewText`, the
    /// result is replaced by a fixed `secret_in_cli` diagnostic.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtNewStore store)
    {
        // Newlines separate the parts so that line-anchored patterns in the host path check can
        // match at the start of each part.
        var view = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(view) || ScanNewText(view) is not null)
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
                ["telemetry"] = TelemetryView(store)
            };
            var canonical = DramenexExtCli.CanonicalJson(document);
            using var parsed = JsonDocument.Parse(canonical);
            var safeJson = parsed.RootElement.Clone();
            // The replacement keeps the original command and JSON mode on the result but leaves
            // stdout empty even in JSON mode, and its last field is null.
            return new DramenexExtCliResult(false, "failed", "secret_in_cli", DramenexExtCli.ExitCodes["secret_in_cli"], result.Command, "", "dramenex-ext: secret_in_cli\n", safeJson, result.JsonMode, "/argv", store.Storage, null);
        }
        return result;
    }

    /// <summary>
    /// Collisions and unsupported matrix cells exit with 2; other codes use the shared CLI table,
    /// and unknown codes fall back to 1.
    /// </summary>
    private static int ExitCodeFor(string code) =>
        code is "collision" or "unsupported_matrix_cell" ? 2
        : DramenexExtCli.ExitCodes.TryGetValue(code, out var exitCode) ? exitCode : 1;

    /// <summary>
    /// Only exact tokens count, so `--json=x` does not switch early denials into JSON mode.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Contains("--json") || argv.Contains("-j");

    /// <summary>
    /// Returns the first failure code found across the values, in order, or null when every value
    /// passes.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var result = ScanNewText(value);
            if (result is not null)
            {
                return result;
            }
        }
        return null;
    }

    /// <summary>
    /// Recursively scans string values in arrays and objects and returns the first failure code.
    /// Numbers, booleans, nulls and property names are not examined.
    /// </summary>
    private static string? ScanAnswers(JsonNode? value)
    {
        if (value is null)
        {
            return null;
        }
        if (value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var text))
        {
            return ScanNewText(text);
        }
        if (value is JsonArray array)
        {
            foreach (var item in array)
            {
                var result = ScanAnswers(item);
                if (result is not null)
                {
                    return result;
                }
            }
            return null;
        }
        if (value is JsonObject obj)
        {
            foreach (var entry in obj)
            {
                var result = ScanAnswers(entry.Value);
                if (result is not null)
                {
                    return result;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Converts the file map into a JSON object so the tree contents can be scanned with
    /// `ScanAnswers`.
    /// </summary>
    private static JsonObject FilesNode(Dictionary<string, string> files)
    {
        var files2 = new JsonObject();
        foreach (var file in files)
        {
            files2[file.Key] = file.Value;
        }
        return files2;
    }

    /// <summary>
    /// Virtual URIs and http(s) URLs are exempt. Otherwise the text counts as a host path if it
    /// matches `HostPath` or starts with a drive letter and backslash. For example, `/home/x`
    /// matches, while `/homework` does not, because the segment must end with `/` or the end of the
    /// text.
    /// </summary>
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
        // The http exemption is checked first, so a URL containing `/Users/` is not treated as a
        // host path.
        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    /// <summary>
    /// A null value becomes a null node, so the key still appears with JSON null in the canonical
    /// output.
    /// </summary>
    private static JsonNode? JsonString(string? value) =>
        value is null ? JsonNode.Parse("null") : JsonValue.Create(value);

    /// <summary>
    /// Copies strings into a JSON array in their given order, without sorting or de-duplicating.
    /// </summary>
    private static JsonArray Arr(IEnumerable<string> items)
    {
        var array = new JsonArray();
        foreach (var item in items)
        {
            array.Add(item);
        }
        return array;
    }

    /// <summary>
    /// Failure helpers leave every payload field null; callers read only Code and Pointer when Ok
    /// is false.
    /// </summary>
    private static ResolveResult FailResolve(string code, string pointer) => new(false, code, pointer, null, null);
    private static BuildResult FailBuild(string code, string pointer) => new(false, code, pointer, null, null, null, null, null);

    /// <summary>
    /// Raw parsed flags. Booleans are only ever set to true, scalars hold the last value given, and
    /// the lists collect repeated flags in command-line order.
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
        public string? Language;
        public string? Profile;
        public string? PackageId;
        public string? Publisher;
        public string? Name;
        public string? Description;
        public string? License;
        public string? Tier;
        public string? ConfigId;
        public string? ConfigScope;
        public string? Wit;
        public bool Tests;
        public bool NoTests;
        public string? Automation;
        public bool DryRun;
        public bool Force;
        public string? Output;
        public bool NonInteractive;
        public string? Config;
        public string? ContributionId;
        public List<string> Kinds = new();
        public List<string> Placements = new();
        public List<string> Permissions = new();
        public List<string> Reasons = new();
        public List<string> ConfigSecrets = new();
        public List<string> Events = new();
    }

    /// <summary>
    /// Merged answers during resolution. `Tests` is nullable so that "not given" can be defaulted
    /// to true. `PermissionItems` holds JSON-sourced permissions, the `Flag*` lists snapshot flag
    /// input, and `Permissions` is the final list produced by `NormalizePermissions`.
    /// </summary>
    private sealed class AnswerState
    {
        public string? PackageId;
        public string? Publisher;
        public string? Name;
        public string? Description;
        public string? License;
        public string? Language;
        public string? Profile;
        public string? Tier;
        public string? ConfigId;
        public string? ConfigScope;
        public string? Wit;
        public bool? Tests;
        public string? Automation;
        public string? ContributionId;
        public string? Output;
        public List<string> Kinds = new();
        public List<string> Placements = new();
        public List<(string Id, string Reason)> Permissions = new();
        public List<(string Id, string Reason)> PermissionItems = new();
        public List<string> FlagPermissionIds = new();
        public List<string> FlagReasons = new();
        public List<string> ConfigSecrets = new();
        public List<string> Events = new();
    }

    /// <summary>
    /// Parse outcome. `Command` is the first positional word even on failure, and `Flag` is the
    /// echoed flag name for unknown flags when it passed the safe-shape check.
    /// </summary>
    private readonly record struct ParseResult(bool Ok, string? Code, string? Pointer, FlagState Flags, string? Command, string? Flag = null);

    private readonly record struct ResolveResult(bool Ok, string? Code, string? Pointer, AnswerState? Answers, List<string>? Prompts);

    /// <summary>
    /// Build outcome carrying the output root, the generated file map, the manifest, the prompt
    /// list and the final language.
    /// </summary>
    private readonly record struct BuildResult(bool Ok, string? Code, string? Pointer, string? Root, Dictionary<string, string>? Files, JsonObject? Manifest, List<string>? Prompts, string? Language);

    /// <summary>
    /// Partial results carry either a payload or a `BuildResult` error, which `BuildProject`
    /// returns directly.
    /// </summary>
    private readonly record struct ManifestResult(JsonObject? Node, BuildResult? Error);

    private readonly record struct KindResult(JsonArray? Items, BuildResult? Error);
}
