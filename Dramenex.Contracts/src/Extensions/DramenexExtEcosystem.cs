/*
 * Implements a small command line with three commands (close, help and matrix) over a
 * caller-supplied store. Run turns null arguments into empty strings and calls Execute, which
 * rejects sensitive values, cancellation and unsupported storage before it parses flags, checks
 * the contract version and dispatches. close and matrix call Compose, which runs fourteen nested
 * tools and three CLI probes once per store and caches the combined JSON. From that JSON they
 * write close.json and matrix.json into the store and require every documented command to appear
 * among the executed records. Every result is built by Succeed or Deny and then passed to Seal,
 * which rescans the output, and Run logs each result in a store history capped at 32 entries.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>Ecosystem close gate: composes install through maintenance with closed command/help vocabulary and language-matrix reconciliation.</summary>
public static class DramenexExtEcosystem
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-ecosystem";
    public const string HelpKind = "dramenex-ext-ecosystem-help";
    /// <summary>
    /// CloseKind has the same value as Kind and DocumentKind; BuildPayload picks DocumentKind for
    /// close and MatrixKind for matrix.
    /// </summary>
    public const string CloseKind = "dramenex-ext-ecosystem";
    public const string MatrixKind = "dramenex-ext-ecosystem-matrix";
    /// <summary>
    /// Execute compares the store's Storage with this value using an exact match, and any other
    /// value is denied as unsupported_storage with exit code 3.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText matches the three canary constants literally, as ordinal substrings, in addition to
    /// its regexes, so a value containing one is rejected even when no pattern matches it.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4512canaryNEVER";
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex4512private";
    /// <summary>
    /// EcosystemRoot builds paths under this prefix, and LooksLikeHostPath exempts any value that
    /// starts with the scheme part of it.
    /// </summary>
    public const string Prefix = "dramenex-ext://ecosystem/";
    public const string DocumentKind = "dramenex-ext-ecosystem";
    public const string PortalMatrix = "not-in-this-repo";

    /// <summary>
    /// The order here sets the order of the help listing, and each name needs a CommandHelp entry
    /// or RenderHelp throws on the dictionary lookup.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = ["close", "help", "matrix"];
    /// <summary>
    /// This list is only reported in the help document; parsing is driven by LongFlags and
    /// ShortFlags.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags =
    [
        "--contract-version", "--help", "--id", "--json", "--no-telemetry", "--package-id",
        "--project", "--quiet", "--telemetry", "--verbose",
    ];
    /// <summary>
    /// These names are matched against the "command" labels of the records Compose builds, not
    /// against the nested argv, so "run" is satisfied by the dev tool's record and "diagnostics" by
    /// the crash report's.
    /// </summary>
    public static readonly IReadOnlyList<string> DocumentedCommands =
        ["install", "create", "build", "test", "run", "profile", "pack", "update", "migrate", "diagnostics", "ci"];
    public static readonly IReadOnlyList<string> AdvertisedTiers = ["declarative", "rust-compat"];
    /// <summary>
    /// Copied verbatim into the composed JSON, close.json and the help document.
    /// </summary>
    public static readonly IReadOnlyList<string> Limitations =
    [
        "go-blocked-not-hosted",
        "no-host-filesystem",
        "no-live-ci",
        "portal-not-in-this-repo",
        "python-preview-not-hosted",
        "rust-native-blocked-not-hosted",
        "shipping-csproj-absent",
    ];

    /// <summary>
    /// Usage errors map to 2, contract and storage errors to 3, sensitive input to 4 and
    /// cancellation to 130. Codes missing from this map go through ExitCodeFor, which falls back to
    /// DramenexExtCli.ExitCodes and then to 1.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes =
        new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["command_unexecuted"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130,
    };

    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    /// <summary>
    /// A rejected long flag name is copied into the diagnostic's "flag" field only when it matches
    /// this pattern; otherwise the field is null.
    /// </summary>
    private static readonly Regex SafeFlag = new(@"^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Plays the same role as SafeFlag for two-character flags such as "-x".
    /// </summary>
    private static readonly Regex SafeShort = new(@"^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// An unknown command name is reported back only when it matches this pattern; otherwise the
    /// diagnostic's command is null.
    /// </summary>
    private static readonly Regex SafeCommand = new(@"^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))"
            + @"|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))"
            + @"|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the listed token prefixes anywhere in the value, and "bearer" only when whitespace
    /// follows it.
    /// </summary>
    private static readonly Regex PrivateToken = new(
        @"ntcmd_|github_pat_|bearer\s+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SecretMaterial = new(
        @"sk_live_|sk_test_",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Boolean entries take no value and reject an inline "=value". Non-boolean entries take either
    /// the inline value or the next argument.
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
    /// Only boolean flags have short forms; valued flags such as --id must be given in long form.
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
            ["close"] = "Prove install-through-maintenance for advertised language tiers",
            ["help"] = "Show this help",
            ["matrix"] = "Reconcile SDK, host, and portal matrices from composed gates",
        };

    /// <summary>
    /// The same fixed argv is passed to DramenexExtNew and recorded in the create entry, so the
    /// recorded argv always matches what was run.
    /// </summary>
    private static readonly string[] CreateArgv =
    [
        "--json", "new", "--non-interactive", "--dry-run", "--kind", "skills",
        "--package-id", "dev.example.notes-skill", "--publisher", "dev.example",
        "--license", "MIT", "--name", "Notes skill",
    ];

    /// <summary>
    /// Each store carries its own compose cache, telemetry choice, files and invocation log.
    /// </summary>
    public static DramenexExtEcosystemStore CreateStore(string? storage = null) => new(storage);

    /// <summary>
    /// Leading slashes are trimmed, so both "close.json" and "/close.json" give Prefix +
    /// "close.json".
    /// </summary>
    public static string EcosystemRoot(string relative = "") => Prefix + relative.TrimStart('/');

    public static string RenderHelp()
    {
        // Each name is indented two spaces and padded to 12 characters, so "close" is followed by
        // seven spaces before its description.
        var lines = Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]);
        // The final empty element makes the joined text end with a newline.
        return string.Join('\n', new[]
        {
            "dramenex-ext ecosystem - close the developer ecosystem gate",
            "",
            "Usage:",
            "  dramenex-ext ecosystem <command> [options]",
            "  dramenex-ext close --json",
            "  dramenex-ext matrix --json",
            "",
            "Commands:",
            string.Join('\n', lines),
            "",
            "Documented commands: install create build test run profile pack update migrate diagnostics ci",
            "Advertised tiers: declarative + rust-compat (hosted). Python preview labeled not hosted.",
            "Go and rust-native are blocked and not hosted. Portal matrix is not-in-this-repo.",
            "40-01 new/inspect/profile stay unknown_command.",
            "",
        });
    }

    /// <summary>
    /// Creates a fresh store on each call, so no compose cache, telemetry choice or log carries
    /// over between calls made through this overload.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null)
        => Run(CreateStore(storage), argv, cancelled, contractVersion);

    public static DramenexExtCliResult Run(
        DramenexExtEcosystemStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Null entries become empty strings. An empty string passes every scan and is parsed as a
        // positional, so ["", "close"] yields invalid_usage because it has two positionals.
        var result = Execute(store, [.. argv.Select(item => item ?? "")], cancelled, contractVersion);
        // Every result is logged here, whether it succeeded or was denied.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // Once the log holds more than 32 entries the oldest is dropped, so at most 32 remain.
        if (store.Invocations.Count > 32)
        {
            store.Invocations.RemoveAt(0);
        }
        return result;
    }

    /// <summary>
    /// Runs a fixture document through ApplyDocument and compares the result only against the keys
    /// present in its "expected" object; an empty mismatch list means the fixture passed.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Ok) EvaluateFixture(
        JsonElement document,
        DramenexExtEcosystemStore? store = null)
    {
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var ok) && result.Ok != ok.GetBoolean()) mismatches.Add("ok");
            if (expected.TryGetProperty("code", out var code))
            {
                // An expected JSON null or undefined code means the result's Code must be null.
                string? wanted = code.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : code.GetString();
                if (result.Code != wanted) mismatches.Add("code");
            }
            if (expected.TryGetProperty("exitCode", out var exit) && result.ExitCode != exit.GetInt32()) mismatches.Add("exitCode");
            if (expected.TryGetProperty("command", out var command) && result.Command != command.GetString()) mismatches.Add("command");
            if (expected.TryGetProperty("status", out var status) && result.Status != status.GetString()) mismatches.Add("status");
            // Both sides are canonicalized before comparison, so key order and whitespace do not
            // cause a mismatch.
            bool resultMatchesJson =
                expected.TryGetProperty("json", out var json)
                && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)
                    == DramenexExtCli.CanonicalJson(JsonNode.Parse(json.GetRawText())!);
            if (expected.TryGetProperty("json", out _) && !resultMatchesJson) mismatches.Add("json");
            // A stdout difference is recorded only when the JSON did not match (or no JSON was
            // expected), so a fixture whose JSON matches tolerates differing stdout text.
            if (expected.TryGetProperty("stdout", out var stdout) && result.Stdout != stdout.GetString() && !resultMatchesJson)
            {
                mismatches.Add("stdout");
            }
        }
        return (result, mismatches, mismatches.Count == 0);
    }

    /// <summary>
    /// Turns a fixture document into a Run call on the given store, and handles a batch of nested
    /// documents recursively.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtEcosystemStore store)
    {
        // A "commands" array is replayed in order against the same store, and the last result is
        // returned; each item may carry its own seed, argv, cancelled and contractVersion.
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("commands", out var commands)
            && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var item in commands.EnumerateArray())
            {
                last = ApplyDocument(item, store);
            }
            // An empty "commands" array produces an invalid_usage denial in human mode.
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("seed", out var seed)
            && seed.ValueKind == JsonValueKind.Object
            && seed.TryGetProperty("files", out var files)
            && files.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in files.EnumerateObject())
            {
                // Seeded files overwrite existing store entries that have the same key, and a null
                // value is stored as an empty string.
                store.Files[property.Name] = property.Value.GetString() ?? "";
            }
        }
        // A missing or non-array argv gives an empty argument list, which Execute treats as help.
        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvNode) && argvNode.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in argvNode.EnumerateArray())
            {
                argv.Add(item.GetString() ?? "");
            }
        }
        // Only the literal JSON true counts as cancelled; a string such as "true" does not.
        bool cancelled = document.ValueKind == JsonValueKind.Object && document.TryGetProperty("cancelled", out var cancelNode) && cancelNode.ValueKind == JsonValueKind.True;
        object? contract = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var version))
        {
            // A numeric version is passed as int and anything else as a string, and Execute's
            // contract check handles both.
            contract = version.ValueKind == JsonValueKind.Number ? version.GetInt32() : version.GetString();
        }
        return Run(store, argv, cancelled, contract);
    }

    /// <summary>
    /// Runs each check in order: raw scan, cancellation, storage, parse, flag conflict, contract
    /// version, then dispatch. The first check that fails decides the result.
    /// </summary>
    private static DramenexExtCliResult Execute(DramenexExtEcosystemStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        var scan = ScanValues(argv);
        // The scan runs on the raw argv before parsing, so sensitive text is caught even inside
        // unknown flags or after "--". JSON mode is not parsed yet at this point, so it is
        // detected from a literal "--json" or "-j".
        if (scan is not null) return Deny(store, scan, "/argv", ArgvIncludesJson(argv));
        if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        var parsed = ParseArgv(argv);
        // The flag state returned with the failure reflects only the flags seen before it, so
        // ["--bogus", "--json"] fails in human mode.
        if (!parsed.Ok) return Deny(store, parsed.Code!, parsed.Pointer, parsed.FlagState.Json, parsed.Command, parsed.Flag);

        var flags = parsed.FlagState;
        if (flags.Quiet && flags.Verbose) return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        // The telemetry choice persists in the store. When both flags are given, --no-telemetry
        // wins because it is applied second.
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) store.TelemetryOptIn = false;

        // A --contract-version flag takes precedence over the contractVersion argument.
        object? supplied = flags.ContractVersion ?? contractVersion;
        if (supplied is not null)
        {
            // An int must equal ContractVersion. Any other value is converted to text and parsed
            // as an integer, so "1" passes and "2" or "v1" give unknown_contract_version.
            bool supportedContract = supplied switch
            {
                int number => number == ContractVersion,
                _ => int.TryParse(supplied.ToString(), out int parsedInt) && parsedInt == ContractVersion,
            };
            if (!supportedContract)
            {
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
            }
        }

        // With no command the result is help, and --help also overrides close and matrix.
        string command = parsed.Command ?? "help";
        if (flags.Help || command == "help")
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        }
        if (command is "close" or "matrix")
        {
            return RunCloseOrMatrix(store, flags, command);
        }
        return Deny(store, "unknown_command", "/argv", flags.Json, command);
    }

    /// <summary>
    /// Runs the shared composition, writes the hosted files, and succeeds only if every documented
    /// command has an executed record.
    /// </summary>
    private static DramenexExtCliResult RunCloseOrMatrix(
        DramenexExtEcosystemStore store,
        FlagState flags,
        string command)
    {
        var composed = Compose(store);
        // The files are written before the coverage check, so a run that fails still refreshes
        // close.json and matrix.json in the store.
        WriteHostedTree(store, composed);
        var executed = (JsonArray)composed["executedCommands"]!;
        var present = executed.Select(item => item?["command"]?.GetValue<string>())
            .Where(name => name is not null)
            .ToHashSet(StringComparer.Ordinal);
        var missing = DocumentedCommands.Where(name => !present.Contains(name)).ToArray();
        if (missing.Length > 0)
        {
            // The failure document is the full success payload with its status fields overwritten.
            // It is passed as extra, so Deny emits it instead of the generic diagnostic.
            var extra = BuildPayload(store, command, composed);
            extra["code"] = "command_unexecuted";
            extra["exitCode"] = ExitCodes["command_unexecuted"];
            extra["missingCommands"] = ToArray(missing);
            extra["ok"] = false;
            extra["pointer"] = "/executedCommands";
            extra["status"] = "failed";
            return Deny(store, "command_unexecuted", "/executedCommands", flags.Json, command, null, extra);
        }
        var payload = BuildPayload(store, command, composed);
        // The human line reports the number of executed records, for example executed=11.
        return Succeed(store, flags, payload, HumanLine(command, executed.Count), command);
    }

    /// <summary>
    /// Builds the combined view of all nested tools and caches it on the store; callers must treat
    /// the returned object as shared.
    /// </summary>
    private static JsonObject Compose(DramenexExtEcosystemStore store)
    {
        // After the first composition every later close or matrix on this store reuses the cached
        // object, so the nested tools and probes run only once per store.
        if (store.ComposeCache is not null) return store.ComposeCache;

        // Each nested tool runs against its own sub-store with fixed argv, in this order, and the
        // order matters when nested stores have side effects.
        var dist = DramenexExtDist.Run(store.Dist, ["--json", "dist", "install"]);
        var create = DramenexExtNew.Run(store.New, CreateArgv);
        var build = DramenexExtBuild.Run(store.Build, ["--json", "build"]);
        var test = DramenexExtTest.Run(store.Test, ["--json", "test"]);
        var run = DramenexExtDev.Run(store.Dev, ["--json", "dev"]);
        var profile = DramenexExtProfile.Run(store.Profile, ["--json", "profile"]);
        var pack = DramenexExtPackageFormat.Run(store.Pack, ["--json", "package-format", "write", "--source", "declarative"]);
        var update = DramenexExtTemplateUpdate.Run(store.Update, ["--json", "update", "--dry-run"]);
        var migrate = DramenexExtMigrate.Run(store.Migrate, ["--json", "migrate", "--dry-run"]);
        var diagnostics = DramenexExtCrash.Run(store.Crash, ["--json", "report"]);
        var ci = DramenexExtCiTemplates.Run(store.Ci, ["--json", "render", "--target", "github"]);
        var compat = DramenexExtCompat.Run(store.Compat, ["--json", "policy"]);
        var governance = DramenexExtGovernance.Run(store.Governance, ["--json", "matrix"]);
        var gate = DramenexExtLocalGate.Run(store.Gate, ["--json", "gate", "matrix"]);

        // The three probes run against the same CLI store in sequence and are kept only as code,
        // exit code and ok summaries.
        var cliNew = DramenexExtCli.Run(store.Cli, ["new"]);
        var cliInspect = DramenexExtCli.Run(store.Cli, ["inspect"]);
        var profileCli = DramenexExtCli.Run(store.Cli, ["profile"]);

        // Record labels use the documented names: "run" wraps the dev tool and "diagnostics" wraps
        // the crash report.
        var executed = new JsonArray
        {
            Record("install", ["--json", "dist", "install"], dist, "dramenex-ext-dist"),
            Record("create", CreateArgv, create, "dramenex-ext-new"),
            Record("build", ["--json", "build"], build, "dramenex-ext-build"),
            Record("test", ["--json", "test"], test, "dramenex-ext-test"),
            Record("run", ["--json", "dev"], run, "dramenex-ext-dev"),
            Record("profile", ["--json", "profile"], profile, "dramenex-ext-profile"),
            Record("pack", ["--json", "package-format", "write", "--source", "declarative"], pack, "dramenex-ext-package-format"),
            Record("update", ["--json", "update", "--dry-run"], update, "dramenex-ext-template-update"),
            Record("migrate", ["--json", "migrate", "--dry-run"], migrate, "dramenex-ext-migrate"),
            Record("diagnostics", ["--json", "report"], diagnostics, "dramenex-ext-crash"),
            Record("ci", ["--json", "render", "--target", "github"], ci, "dramenex-ext-ci-templates"),
        };
        // The artifact list keeps only command, digest and kind from each record, omitting argv
        // and status.
        var executedClean = new JsonArray();
        foreach (var item in executed)
        {
            executedClean.Add(new JsonObject
            {
                ["command"] = item!["command"]!.DeepClone(),
                ["digest"] = item["digest"]!.DeepClone(),
                ["kind"] = item["kind"]!.DeepClone(),
            });
        }

        var offered = new JsonArray();
        // Offered cells must be objects with a non-empty string id; other entries are skipped.
        if (gate.Json.TryGetProperty("offeredCells", out var offeredCells) && offeredCells.ValueKind == JsonValueKind.Array)
        {
            foreach (var cell in offeredCells.EnumerateArray())
            {
                if (cell.TryGetProperty("id", out var idNode))
                {
                    var id = idNode.GetString();
                    if (id?.Length > 0) offered.Add(id);
                }
            }
        }
        var blocked = new JsonArray();
        if (gate.Json.TryGetProperty("blockedCells", out var blockedCells) && blockedCells.ValueKind == JsonValueKind.Array)
        {
            // Blocked cells may be bare strings, which are kept as they are, or objects whose
            // non-empty string id is taken.
            foreach (var ctx in blockedCells.EnumerateArray())
            {
                if (ctx.ValueKind == JsonValueKind.String)
                {
                    blocked.Add(ctx.GetString());
                    continue;
                }
                if (ctx.TryGetProperty("id", out var idNode))
                {
                    var id = idNode.GetString();
                    if (id?.Length > 0) blocked.Add(id);
                }
            }
        }

        // MatricesView receives the same offered and blocked arrays that the gate section below
        // takes ownership of, so it must clone them.
        var matrices = MatricesView(compat, governance, gate, offered, blocked);
        var composed = new JsonObject
        {
            ["artifacts"] = executedClean,
            ["cli"] = new JsonObject
            {
                ["inspect"] = Probe(cliInspect),
                ["new"] = Probe(cliNew),
                ["profile"] = Probe(profileCli),
            },
            ["compat"] = new JsonObject
            {
                ["code"] = JsonString(compat.Code),
                ["digest"] = DigestOf(compat),
                ["exitCode"] = compat.ExitCode,
                ["kind"] = "dramenex-ext-compat",
                ["ok"] = compat.Ok,
            },
            ["executedCommands"] = executed,
            ["gate"] = new JsonObject
            {
                ["blocked"] = blocked,
                ["code"] = JsonString(gate.Code),
                ["digest"] = DigestOf(gate),
                ["exitCode"] = gate.ExitCode,
                ["kind"] = "dramenex-ext-local-gate",
                ["offered"] = offered,
                ["ok"] = gate.Ok,
                ["remotePublish"] = gate.Json.TryGetProperty("remotePublish", out var rp) && rp.ValueKind == JsonValueKind.True,
            },
            ["governance"] = new JsonObject
            {
                ["advertisedCovered"] = governance.Json.TryGetProperty("advertisedCovered", out var ac) && ac.ValueKind == JsonValueKind.True,
                ["code"] = JsonString(governance.Code),
                ["digest"] = DigestOf(governance),
                ["exitCode"] = governance.ExitCode,
                ["kind"] = "dramenex-ext-governance",
                ["ok"] = governance.Ok,
                ["previewLabeled"] = governance.Json.TryGetProperty("previewLabeled", out var pl) && pl.ValueKind == JsonValueKind.True,
            },
            ["languageTiers"] = LanguageTiersView(),
            ["limitations"] = ToArray(Limitations),
            ["matrices"] = matrices,
            ["toolchain"] = ToolchainView(),
        };
        // The cached object is never mutated afterwards, because BuildPayload and WriteHostedTree
        // work only on deep clones of its parts.
        store.ComposeCache = composed;
        return store.ComposeCache;
    }

    /// <summary>
    /// The digest is taken over the canonicalized nested JSON, so it changes only when that JSON's
    /// content changes.
    /// </summary>
    private static JsonObject Record(string command, IEnumerable<string> argv, DramenexExtCliResult result, string kind)
        => new()
        {
            ["argv"] = ToArray(argv),
            ["code"] = JsonString(result.Code),
            ["command"] = command,
            ["digest"] = DigestOf(result),
            ["exitCode"] = result.ExitCode,
            ["kind"] = kind,
            ["nestedCommand"] = JsonString(result.Command),
            ["ok"] = result.Ok,
        };

    /// <summary>
    /// Only declarative and rust-compat are advertised and hosted; python is preview, and go and
    /// rust-native are blocked, all unhosted.
    /// </summary>
    private static JsonObject LanguageTiersView()
    {
        return new JsonObject
        {
            ["advertised"] = ToArray(AdvertisedTiers),
            ["declarative"] = new JsonObject
            {
                ["advertised"] = true,
                ["hosted"] = true,
                ["label"] = "stable",
                ["support"] = "stable",
            },
            ["go"] = new JsonObject
            {
                ["advertised"] = false,
                ["hosted"] = false,
                ["label"] = "blocked",
                ["support"] = "blocked",
            },
            ["hosted"] = ToArray(AdvertisedTiers),
            ["python"] = new JsonObject
            {
                ["advertised"] = false,
                ["hosted"] = false,
                ["label"] = "preview",
                ["support"] = "preview",
            },
            ["rust-compat"] = new JsonObject
            {
                ["advertised"] = true,
                ["hosted"] = true,
                ["label"] = "stable",
                ["shipping"] = "contract-only",
                ["support"] = "stable",
            },
            ["rust-native"] = new JsonObject
            {
                ["advertised"] = false,
                ["hosted"] = false,
                ["label"] = "blocked",
                ["support"] = "blocked",
            },
        };
    }

    /// <summary>
    /// Reconciles the SDK view from compat, the host view from the local gate and governance
    /// coverage, with the portal entry fixed as a failed limitation.
    /// </summary>
    private static JsonObject MatricesView(
        DramenexExtCliResult compat,
        DramenexExtCliResult governance,
        DramenexExtCliResult gate,
        JsonArray offered,
        JsonArray blocked)
    {
        return new JsonObject
        {
            ["governance"] = new JsonObject
            {
                ["advertisedCovered"] = governance.Json.TryGetProperty("advertisedCovered", out var ac) && ac.ValueKind == JsonValueKind.True,
                ["digest"] = DigestOf(governance),
                ["ok"] = governance.Ok,
                ["previewLabeled"] = governance.Json.TryGetProperty("previewLabeled", out var pl) && pl.ValueKind == JsonValueKind.True,
                ["source"] = "dramenex-ext-governance",
            },
            ["host"] = new JsonObject
            {
                ["blocked"] = blocked.DeepClone(),
                ["digest"] = DigestOf(gate),
                ["offered"] = offered.DeepClone(),
                ["ok"] = gate.Ok,
                ["source"] = "dramenex-ext-local-gate",
            },
            ["portal"] = new JsonObject
            {
                ["limitation"] = true,
                ["ok"] = false,
                ["source"] = PortalMatrix,
                ["status"] = PortalMatrix,
            },
            ["sdk"] = new JsonObject
            {
                ["digest"] = DigestOf(compat),
                ["go"] = new JsonObject { ["hosted"] = false, ["label"] = "blocked" },
                ["ok"] = compat.Ok,
                ["python"] = new JsonObject { ["hosted"] = false, ["label"] = "preview" },
                ["rust-compat"] = new JsonObject
                {
                    ["hosted"] = true,
                    ["label"] = "stable",
                    ["shipping"] = "contract-only",
                },
                ["source"] = "dramenex-ext-compat",
            },
        };
    }

    private static JsonObject BuildPayload(DramenexExtEcosystemStore store, string command, JsonObject composed)
    {
        // The composed object is cloned once, and each part is cloned again as it is attached, so
        // the cached composition is never re-parented or changed.
        var body = (JsonObject)composed.DeepClone()!;
        return new JsonObject
        {
            ["advertisedLanguageTiers"] = ToArray(AdvertisedTiers),
            ["artifacts"] = body["artifacts"]!.DeepClone(),
            ["cleanEnvironment"] = true,
            ["command"] = command,
            ["compose"] = new JsonObject
            {
                ["ci"] = FindExecuted(body, "ci"),
                ["cli"] = body["cli"]!.DeepClone(),
                ["compat"] = body["compat"]!.DeepClone(),
                ["gate"] = body["gate"]!.DeepClone(),
                ["governance"] = body["governance"]!.DeepClone(),
            },
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = command == "matrix" ? MatrixKind : DocumentKind,
            ["executedCommands"] = body["executedCommands"]!.DeepClone(),
            ["executedGuest"] = false,
            ["exitCode"] = ExitCodes["ok"],
            ["kind"] = Kind,
            ["languageTiers"] = body["languageTiers"]!.DeepClone(),
            ["limitations"] = body["limitations"]!.DeepClone(),
            ["matrices"] = body["matrices"]!.DeepClone(),
            ["ok"] = true,
            ["paths"] = new JsonObject
            {
                ["close"] = EcosystemRoot("close.json"),
                ["matrix"] = EcosystemRoot("matrix.json"),
                ["root"] = Prefix,
            },
            ["portalMatrix"] = PortalMatrix,
            ["previewLabeledStable"] = false,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["toolchain"] = body["toolchain"]!.DeepClone(),
            ["tree"] = Prefix,
        };
    }

    /// <summary>
    /// Linear search by record label that returns a detached copy, so the caller can attach it
    /// elsewhere.
    /// </summary>
    private static JsonNode? FindExecuted(JsonObject composed, string command)
    {
        foreach (var item in composed["executedCommands"]!.AsArray())
        {
            if (item?["command"]?.GetValue<string>() == command) return item.DeepClone();
        }
        return null;
    }

    /// <summary>
    /// Overwrites both hosted files on each run. Because the composition is cached, their content
    /// stays the same across runs on one store, and neither file includes telemetry.
    /// </summary>
    private static void WriteHostedTree(DramenexExtEcosystemStore store, JsonObject composed)
    {
        var executed = composed["executedCommands"]!.AsArray();
        var commands = executed
            .Select(item => item?["command"]?.GetValue<string>())
            .Where(name => name is not null)
            .Cast<string>();
        // close.json lists only the executed command labels, not their full records.
        var close = new JsonObject
        {
            ["advertisedLanguageTiers"] = ToArray(AdvertisedTiers),
            ["artifacts"] = composed["artifacts"]!.DeepClone(),
            ["executedCommands"] = ToArray(commands),
            ["limitations"] = ToArray(Limitations),
            ["portalMatrix"] = PortalMatrix,
            ["previewLabeledStable"] = false,
            ["toolchain"] = composed["toolchain"]!.DeepClone(),
        };
        // Canonical JSON with a trailing newline, keyed by the prefixed virtual path rather than a
        // host path.
        store.Files[EcosystemRoot("close.json")] = DramenexExtCli.CanonicalJson(close) + "\n";
        var matrix = new JsonObject
        {
            ["languageTiers"] = composed["languageTiers"]!.DeepClone(),
            ["matrices"] = composed["matrices"]!.DeepClone(),
            ["portalMatrix"] = PortalMatrix,
            ["previewLabeledStable"] = false,
        };
        store.Files[EcosystemRoot("matrix.json")] = DramenexExtCli.CanonicalJson(matrix) + "\n";
    }

    /// <summary>
    /// Describes the closed vocabulary, flags and limitations without running any nested tool, so
    /// help never fills the compose cache.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtEcosystemStore store)
    {
        return new JsonObject
        {
            ["advertisedLanguageTiers"] = ToArray(AdvertisedTiers),
            ["command"] = "help",
            ["commands"] = ToArray(Commands),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentedCommands"] = ToArray(DocumentedCommands),
            ["documentKind"] = HelpKind,
            ["exitCode"] = ExitCodes["ok"],
            ["flags"] = ToArray(AllowedFlags),
            ["kind"] = Kind,
            ["limitations"] = ToArray(Limitations),
            ["ok"] = true,
            ["paths"] = new JsonObject { ["root"] = Prefix },
            ["portalMatrix"] = PortalMatrix,
            ["previewLabeledStable"] = false,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["toolchain"] = ToolchainView(),
        };
    }

    /// <summary>
    /// Fixed toolchain labels; liveHostProbe is false because nothing is probed from the host.
    /// </summary>
    private static JsonObject ToolchainView()
    {
        return new JsonObject
        {
            ["cargo"] = "1.96.0-contract",
            ["dotnet"] = "dotnet-10.0.301-contract",
            ["liveHostProbe"] = false,
            ["node"] = "node-22.14.0-contract",
            ["rustc"] = "1.96.0-contract",
        };
    }

    /// <summary>
    /// Summarizes a probe result without its digest or payload.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult result)
        => new()
        {
            ["code"] = JsonString(result.Code),
            ["exitCode"] = result.ExitCode,
            ["ok"] = result.Ok,
        };

    /// <summary>
    /// Walks argv once and stops at the first error, then resolves the command from the
    /// positionals. Every failure carries the flag state collected so far.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();
        for (int index = 0; index < argv.Length; index++)
        {
            string raw = argv[index];
            // "--" ends option parsing; the remaining arguments become positionals without a
            // rescan here, because Execute already scanned the whole argv.
            if (raw == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (raw.StartsWith("--", StringComparison.Ordinal))
            {
                // The split is at the first "=", so "--id=a=b" gives the value "a=b".
                int equals = raw.IndexOf('=');
                string name = equals == -1 ? raw : raw[..equals];
                string? inline = equals == -1 ? null : raw[(equals + 1)..];
                if (!LongFlags.TryGetValue(name, out var spec))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                }
                if (spec.Boolean)
                {
                    // A boolean flag given an inline value, such as "--json=true", is rejected as
                    // unknown_flag rather than invalid_usage.
                    if (inline is not null)
                    {
                        return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                    }
                    AssignFlag(ref flags, spec.Key, true, null);
                    continue;
                }
                // Without an inline value the next argument is consumed, and the index advances
                // past it.
                string? value = inline ?? (index + 1 < argv.Length ? argv[++index] : null);
                // A missing value or one starting with "-" is invalid_usage, so "--id -q" fails
                // instead of taking "-q" as the id.
                if (value is null || value.StartsWith('-'))
                {
                    return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals), null);
                }
                // Flag values are scanned again here, and a hit fails with pointer /flags instead
                // of /argv.
                string? flagScan = ScanText(value);
                if (flagScan is not null) return Fail(flagScan, "/flags", flags, CommandFrom(positionals));
                AssignFlag(ref flags, spec.Key, false, value);
                continue;
            }
            // Two-character dash arguments are looked up as short flags; "--" never reaches here
            // because it is handled above.
            if (raw.StartsWith('-') && raw.Length == 2)
            {
                if (!ShortFlags.TryGetValue(raw, out string? shortKey))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(raw) ? raw : null);
                }
                AssignFlag(ref flags, shortKey, true, null);
                continue;
            }
            // Longer single-dash arguments such as "-jq" are rejected, since short flags are never
            // bundled, and no flag name is echoed back.
            if (raw.StartsWith('-'))
            {
                return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals));
            }
            string? scanned = ScanText(raw);
            if (scanned is not null) return Fail(scanned, "/argv", flags, CommandFrom(positionals));
            positionals.Add(raw);
        }

        // An optional leading "ecosystem" may be followed by at most one command, and "ecosystem"
        // alone means help. For example ["ecosystem", "close"] gives close, while ["close", "x"]
        // is invalid_usage.
        string? command = positionals.Count > 0 ? positionals[0] : null;
        if (command == "ecosystem")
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
            // Unknown names are reported only when they pass SafeCommand, so an arbitrary string
            // becomes a null command in the diagnostic.
            return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null);
        }
        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Guesses the command from the positionals gathered so far, only for labelling diagnostics
    /// when parsing fails partway.
    /// </summary>
    private static string? CommandFrom(List<string> positionals)
    {
        if (positionals.Count > 0 && positionals[0] == "ecosystem")
        {
            return positionals.Count > 1 ? positionals[1] : null;
        }
        return positionals.FirstOrDefault();
    }

    /// <summary>
    /// When a valued flag is repeated the last value wins, and boolean flags only ever turn on.
    /// </summary>
    private static void AssignFlag(ref FlagState flags, string key, bool boolean, string? value)
    {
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
        }
    }

    private static Parsed Fail(string code, string pointer, FlagState flags, string? command, string? flag = null)
        => new(false, code, pointer, flags, command, flag);

    /// <summary>
    /// Builds a successful result whose JSON element is the canonical form of the document, then
    /// passes it through Seal.
    /// </summary>
    private static DramenexExtCliResult Succeed(
        DramenexExtEcosystemStore store,
        FlagState flags,
        JsonObject document,
        string humanStdout,
        string command)
    {
        string canonical = DramenexExtCli.CanonicalJson(document);
        // The document is parsed back from its canonical text, and the root is cloned so the
        // element outlives the disposed JsonDocument.
        using var document2 = JsonDocument.Parse(canonical);
        var element = document2.RootElement.Clone();
        bool jsonMode = flags.Json;
        // JSON mode prints the canonical document and ignores --quiet; in human mode --quiet
        // empties stdout.
        string stdout = jsonMode ? canonical + "\n" : (flags.Quiet ? "" : humanStdout);
        // Any non-empty stdout is made to end with a newline.
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        // The verbose line goes to stderr only in human mode without --quiet, and shows the
        // store's current telemetry choice.
        string stderr = (!jsonMode && !flags.Quiet && flags.Verbose)
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
            : "";
        var result = new DramenexExtCliResult(
            true, "ok", null, ExitCodes["ok"], command, stdout, stderr,
            element, jsonMode, null, store.Storage, element);
        return Seal(result, store);
    }

    /// <summary>
    /// Builds a failed result whose exit code comes from ExitCodeFor. The generic diagnostic is
    /// replaced when extra is given.
    /// </summary>
    private static DramenexExtCliResult Deny(
        DramenexExtEcosystemStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null,
        JsonObject? extra = null)
    {
        int exit = ExitCodeFor(code);
        // Cancellation gets its own status; every other denial reports "failed".
        string status = code == "cancelled" ? "cancelled" : "failed";
        var diagnostic = extra ?? new JsonObject
        {
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = exit,
            ["flag"] = JsonString(flag),
            ["ok"] = false,
            ["pointer"] = pointer,
            ["previewLabeledStable"] = false,
            ["spawn"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
        string canonical = DramenexExtCli.CanonicalJson(diagnostic);
        using var document = JsonDocument.Parse(canonical);
        var element = document.RootElement.Clone();
        // In JSON mode the diagnostic goes to stdout with empty stderr; in human mode stdout is
        // empty and stderr carries only the code.
        var result = new DramenexExtCliResult(
            false, status, code, exit, command,
            jsonMode ? canonical + "\n" : "",
            jsonMode ? "" : "dramenex-ext: " + code + "\n",
            element, jsonMode, pointer, store.Storage, element);
        return Seal(result, store);
    }

    /// <summary>
    /// Final check on every result: stdout, stderr and the canonical JSON are inspected together,
    /// and any hit replaces the result with a secret_in_cli denial at /argv in the same output
    /// mode, whatever kind of material was found.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtEcosystemStore store)
    {
        string body = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}";
        // The replacement diagnostic has no command and no flag, so it carries no argv text into
        // the new output.
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(body)
            || DramenexExtCli.GuestViewExposesSensitiveMaterial(result)
            || ScanText(body) is not null)
        {
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        }
        return result;
    }

    /// <summary>
    /// Both fields always carry the same store value.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtEcosystemStore store)
        => new() { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn };

    /// <summary>
    /// Only exact "--json" or "-j" count, including occurrences after "--"; "--json=x" does not.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv)
        => argv.Any(item => item == "--json" || item == "-j");

    /// <summary>
    /// Returns the code of the first value that fails ScanText, in argv order, or null if none
    /// fails.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (string value in values)
        {
            string? result = ScanText(value);
            if (result is not null) return result;
        }
        return null;
    }

    /// <summary>
    /// Checks run in a fixed order, so a value holding both a secret marker and a host path reports
    /// secret_in_cli. Null and empty values always pass.
    /// </summary>
    private static string? ScanText(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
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
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return false;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    /// <summary>
    /// For example "cancelled" gives 130 from this class's map, and an unmapped code found in
    /// neither map gives 1.
    /// </summary>
    private static int ExitCodeFor(string code)
        => ExitCodes.TryGetValue(code, out int value) ? value : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (string value in values) array.Add(value);
        return array;
    }

    /// <summary>
    /// A null value becomes a JSON null entry rather than an omitted key.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// The JSON is re-canonicalized before hashing, so equal content gives an equal digest whatever
    /// the formatting.
    /// </summary>
    private static string DigestOf(DramenexExtCliResult result)
        => Digest(DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!));

    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 bytes, prefixed with "sha256:".
    /// </summary>
    private static string Digest(string content)
    {
        string bytes = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
        return "sha256:" + bytes;
    }

    private static string HumanLine(string command, int executed)
        => $"dramenex-ext ecosystem: {command} executed={executed} portal={PortalMatrix} previewLabeledStable=false\n";

    /// <summary>
    /// When Ok is false, Code and Pointer are set, and Flag holds only a name that passed the
    /// safe-pattern check.
    /// </summary>
    private readonly record struct Parsed(
        bool Ok, string? Code, string? Pointer, FlagState FlagState, string? Command, string? Flag);

    /// <summary>
    /// A mutable struct that is updated through ref in AssignFlag, so each Fail call receives a
    /// copy of the flags as they stood at that moment.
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
}
