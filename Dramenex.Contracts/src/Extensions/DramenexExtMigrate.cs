using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Holds no state of its own. Everything that changes lives in the DramenexExtMigrateStore passed
/// to Run, so two stores never see each other's files, telemetry choice or invocation log.
/// </summary>
public static class DramenexExtMigrate
{
    /// <summary>
    /// Echoed in every success, diagnostic and help payload so callers can tell which contract
    /// produced the document.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    /// <summary>
    /// The only contract version Execute accepts, whether it comes from --contract-version or from
    /// the contractVersion argument of Run.
    /// </summary>
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-migrate";
    public const string HelpKind = "dramenex-ext-migrate-help";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText matches this canary by ordinal substring in addition to the SecretMaterial pattern,
    /// so any argv token or output containing it yields secret_in_cli.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4508canaryNEVER";
    /// <summary>
    /// Matched by ordinal substring in ScanText before the HostPath pattern is tried, and yields
    /// host_path_forbidden.
    /// </summary>
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    /// <summary>
    /// Matched by ordinal substring in ScanText, and yields private_token_forbidden.
    /// </summary>
    public const string PrivateTokenCanary = "ntcmd_dramenex4508private";
    /// <summary>
    /// Root and ProjectRelative are built on this prefix. Its value also appears in the paths, tree
    /// and backup fields of payloads.
    /// </summary>
    public const string Prefix = "dramenex-ext://migrate/";
    /// <summary>
    /// Lies inside Prefix, which is why ProjectRelative has to reject "backup/" explicitly to keep
    /// backup copies out of the project tree.
    /// </summary>
    public const string BackupPrefix = "dramenex-ext://migrate/backup/";
    public const string DocumentKind = "dramenex-ext-migrate";

    /// <summary>
    /// The only generation FindUnsupported accepts. Any other --id or identity generation fails
    /// with unsupported_construct at /identity/generation.
    /// </summary>
    public const string Generation = "notes-skill-sample";
    /// <summary>
    /// Together with ToVersion this gives the two accepted version pairs: 1.0.0 to 1.1.0, and the
    /// already-migrated 1.1.0 to 1.1.0.
    /// </summary>
    public const string FromVersion = "1.0.0";
    public const string ToVersion = "1.1.0";
    public const string PackageId = "dev.example.notes-skill";
    /// <summary>
    /// This path and the two after it are project-relative. Callers prefix them with Root before
    /// using them as store keys.
    /// </summary>
    public const string IdentityRel = ".dramenex-ext/migrate-identity.json";
    public const string CustomRel = "src/author-notes.md";
    public const string SourceRel = "src/index.ts";

    /// <summary>
    /// Compared by exact string equality in FindUnsupported, IsSupportedSample and Conforms. Any
    /// change, even whitespace, makes the source unsupported. The text ends with a single newline
    /// after the closing "});".
    /// </summary>
    public const string SampleSourceFrom = """
import { registerSkill } from '@dramenex/ext-sdk';

export default registerSkill({
  id: 'dev.example.notes-skill',
  onInvoke(input) {
    return { notes: input.text };
  },
});

""";

    /// <summary>
    /// Differs from SampleSourceFrom only in the import and the register call. RenderOwnedFiles
    /// writes it for every version except exactly FromVersion.
    /// </summary>
    public const string SampleSourceTo = """
import { skill } from '@dramenex/ext-sdk';

export default skill.register({
  id: 'dev.example.notes-skill',
  onInvoke(input) {
    return { notes: input.text };
  },
});

""";

    /// <summary>
    /// The order here is the order of the help listing, and KnownCommands is built from these
    /// entries.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = ["help", "migrate", "preflight"];

    /// <summary>
    /// Reported in the help document only. ParseArgv decides what is accepted from LongFlags and
    /// ShortFlags, not from this list.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags =
    [
        "--contract-version",
        "--dry-run",
        "--from",
        "--help",
        "--id",
        "--json",
        "--no-telemetry",
        "--package-id",
        "--project",
        "--quiet",
        "--telemetry",
        "--to",
        "--verbose",
    ];

    /// <summary>
    /// These entries are looked up before DramenexExtCli.ExitCodes, so an entry here overrides the
    /// shared value.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["ok"] = 0,
            ["unknown_command"] = 2,
            ["unknown_flag"] = 2,
            ["invalid_usage"] = 2,
            ["quiet_verbose_conflict"] = 2,
            ["unknown_generation"] = 2,
            ["unsupported_construct"] = 2,
            ["conformance_failed"] = 2,
            ["unknown_contract_version"] = 3,
            ["unsupported_storage"] = 3,
            ["secret_in_cli"] = 4,
            ["host_path_forbidden"] = 4,
            ["private_token_forbidden"] = 4,
            ["cancelled"] = 130,
        };

    /// <summary>
    /// Used after positional resolution. A resolved command outside this set becomes
    /// unknown_command.
    /// </summary>
    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    /// <summary>
    /// Only decides whether an unknown long flag is echoed in the diagnostic's flag field. For
    /// example, "--Foo" fails this pattern because of the capital letter, so the diagnostic reports
    /// flag as null.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same role for unknown two-character short flags. "-1" fails this pattern, so its flag field
    /// is null.
    /// </summary>
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// An unknown command is echoed only when it matches. The empty string does not, because a
    /// leading letter is required, so it is reported with command null.
    /// </summary>
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HostPath = new("(?:^[A-Za-z]:[\\\\/])|(?:^\\\\\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\\\/]Users[\\\\/])|(?:[\\\\/]\\.dramenex[\\\\/])", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Unanchored and case-insensitive, so these markers are caught anywhere inside a token. The
    /// bearer alternative needs at least one whitespace character after the word.
    /// </summary>
    private static readonly Regex PrivateToken = new("ntcmd_|github_pat_|bearer\\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Unanchored and case-insensitive prefix markers. They are checked before private tokens and
    /// host paths, so they win when a value contains more than one kind.
    /// </summary>
    private static readonly Regex SecretMaterial = new("sk_live_|sk_test_", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Tested against project-relative paths, not contents. For example, "src/lib.rs" makes the
    /// whole project unsupported.
    /// </summary>
    private static readonly Regex LanguageSource = new("\\.(rs|py|go)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Tested against file contents, case-sensitively. Any file in the project tree containing one
    /// of these identifiers blocks migration.
    /// </summary>
    private static readonly Regex UnsupportedSurface = new("experimentalHostCalls|unsafeAbi|host_call_v0", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Boolean true means the flag takes no value, and the "--flag=value" form is rejected as
    /// unknown_flag. False means the value comes from the text after "=" or from the next argv
    /// token.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--dry-run"] = ("dryRun", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--id"] = ("id", false),
        ["--from"] = ("from", false),
        ["--to"] = ("to", false),
        ["--project"] = ("project", false),
        ["--package-id"] = ("packageId", false),
    };

    /// <summary>
    /// Only boolean flags have short forms. A clustered token such as "-jq" is three characters
    /// long, so it falls through to the positional branch and fails as unknown_flag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };

    /// <summary>
    /// Must have an entry for every element of Commands. RenderHelp indexes this dictionary
    /// directly and would throw on a missing key.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["help"] = "Show this help",
        ["migrate"] = "Apply versioned manifest/ABI/SDK steps with backup and rollback",
        ["preflight"] = "Plan versioned steps and report manual TODOs without writing",
    };

    /// <summary>
    /// Display text only. Nothing here affects parsing.
    /// </summary>
    private static readonly (string Flag, string Text)[] FlagHelp =
    [
        ("--dry-run", "Plan migration without writing the project"),
        ("--from <semver>", "Current ABI/SDK version (default: identity)"),
        ("--id <id>", "Supported sample generation id"),
        ("--package-id <id>", "Virtual package id"),
        ("--project <uri>", "Virtual project tree"),
        ("--to <semver>", "Target ABI/SDK version (default: 1.1.0)"),
    ];

    /// <summary>
    /// Display text only, rendered under "Global options" in the same column width as FlagHelp.
    /// </summary>
    private static readonly (string Flag, string Text)[] GlobalHelp =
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
    /// PlanSteps turns each spec into a MigrateStep. The Files lists are reported to the caller
    /// only: ApplyOwned rewrites all owned files whatever step statuses say.
    /// </summary>
    private static readonly (
        string Id,
        string Kind,
        string From,
        string To,
        bool Reliable,
        string[] Files
    )[] StepSpecs =
    [
        ("manifest-abi-1.0-to-1.1", "manifest", "1.0.0", "1.1.0", true, ["dramenex.extension.json", "lock.json"]),
        ("sdk-facade-1.0-to-1.1", "sdk", "1.0.0", "1.1.0", true, [".dramenex-ext/migrate-identity.json", "dramenex.extension.json"]),
        ("sample-source-skill-register", "source", "1.0.0", "1.1.0", true, [SourceRel]),
    ];

    /// <summary>
    /// The store's Storage value must equal the Storage constant, or Execute denies every call on
    /// it with unsupported_storage.
    /// </summary>
    public static DramenexExtMigrateStore CreateStore(string? storage = null)
    {
        return new DramenexExtMigrateStore(storage);
    }

    /// <summary>
    /// Strips leading slashes, so Root("/src/a") and Root("src/a") give the same key. Root("")
    /// gives the bare prefix, which ProjectRelative rejects.
    /// </summary>
    public static string Root(string relative = "")
    {
        return Prefix + relative.TrimStart('/');
    }

    /// <summary>
    /// For example, Prefix+"lock.json" gives "lock.json". Prefix+"backup/lock.json", the bare
    /// prefix, and keys under other schemes all give null.
    /// </summary>
    public static string? ProjectRelative(string path)
    {
        if (!path.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var rel = path[Prefix.Length..];
        if (rel.Length == 0 || rel.StartsWith("backup/", StringComparison.Ordinal)) return null;
        return rel;
    }

    /// <summary>
    /// Returns a new dictionary that keeps the absolute keys, leaving out backup entries and keys
    /// outside the project prefix.
    /// </summary>
    public static Dictionary<string, string> ProjectFiles(DramenexExtMigrateStore store)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (path, content) in store.Files)
        {
            if (ProjectRelative(path) is null) continue;
            files[path] = content;
        }
        return files;
    }

    /// <summary>
    /// Column widths are 12 for command names and 26 for flags. The final empty element makes the
    /// joined text end with a newline.
    /// </summary>
    public static string RenderHelp()
    {
        static string Render(string name) => "  " + name.PadRight(12) + CommandHelp[name];
        static string RenderFlag((string Flag, string Text) item) => "  " + item.Flag.PadRight(26) + item.Text;
        var commands = string.Join('\n', Commands.Select(Render));
        var migrateFlags = string.Join('\n', FlagHelp.Select(RenderFlag));
        var globals = string.Join('\n', GlobalHelp.Select(RenderFlag));
        return string.Join('\n',
            "dramenex-ext migrate - apply versioned extension manifest/ABI/SDK migrations",
            "",
            "Usage:",
            "  dramenex-ext migrate <command> [options]",
            "  dramenex-ext preflight --json",
            "  dramenex-ext migrate --json --dry-run",
            "  dramenex-ext migrate --json",
            "",
            "Commands:",
            commands,
            "",
            "Migrate options:",
            migrateFlags,
            "",
            "Global options:",
            globals,
            "",
            "Versioned steps only. Supported sample generations migrate and emit a TODO report.",
            "Arbitrary language source is never claimed fully migrated.",
            "Unsupported constructs fail unsupported_construct with no partial rewrite.",
            "--dry-run never writes the project tree. Failed migrate restores from backup.",
            "40-01 new/inspect/profile stay unknown_command.",
            "");
    }

    /// <summary>
    /// Builds a fresh store on every call, so nothing such as telemetry opt-in or project files
    /// carries over between calls made through this overload.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null) =>
        Run(CreateStore(storage), argv, cancelled, contractVersion);

    public static DramenexExtCliResult Run(
        DramenexExtMigrateStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Null entries become empty strings. An empty token then ends up as a positional and
        // resolves to unknown_command with command null, because it fails SafeCommand.
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        // Every outcome is logged, including denials and Seal's replacement result.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // Keeps at most the 32 most recent invocations by dropping the oldest first.
        if (store.Invocations.Count > 32) store.Invocations.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Compares only the fields that "expected" contains. A fixture with no "expected" object
    /// always reports no failures.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Failures, bool Ok) EvaluateFixture(
        JsonElement document,
        DramenexExtMigrateStore? store = null)
    {
        store ??= CreateStore();
        var actual = ApplyDocument(document, store);
        var failures = new List<string>();
        if (document.TryGetProperty("expected", out var expected) &&
            expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var okElement) && actual.Ok != okElement.GetBoolean())
                failures.Add("ok");
            if (expected.TryGetProperty("code", out var codeElement))
            {
                // A JSON null, or an absent value, for code means the run is expected to succeed
                // with no code.
                var code = codeElement.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                    ? null : codeElement.GetString();
                if (actual.Code != code) failures.Add("code");
            }
            if (expected.TryGetProperty("exitCode", out var exitElement) && actual.ExitCode != exitElement.GetInt32())
                failures.Add("exitCode");
            if (expected.TryGetProperty("command", out var commandElement) && actual.Command != commandElement.GetString())
                failures.Add("command");
            if (expected.TryGetProperty("status", out var statusElement) && actual.Status != statusElement.GetString())
                failures.Add("status");
            // Both sides are canonicalized before comparing, so key order and whitespace
            // differences do not count as a mismatch.
            var jsonMatch = expected.TryGetProperty("json", out var jsonElement) &&
                            DramenexExtCli.CanonicalJson(JsonNode.Parse(actual.Json.GetRawText())!) ==
                            DramenexExtCli.CanonicalJson(JsonNode.Parse(jsonElement.GetRawText())!);
            if (expected.TryGetProperty("json", out _) && !jsonMatch) failures.Add("json");
            // A stdout difference is ignored whenever the JSON matched, because JSON-mode stdout
            // is the canonical JSON plus a newline.
            if (expected.TryGetProperty("stdout", out var stdoutElement) &&
                actual.Stdout != stdoutElement.GetString() && !jsonMatch)
                failures.Add("stdout");
        }

        return (actual, failures, failures.Count == 0);
    }

    /// <summary>
    /// When the document has a "commands" array, each entry is applied in turn against the same
    /// store, and the last result is returned. An empty array gives invalid_usage at /argv in human
    /// mode.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtMigrateStore store)
    {
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("commands", out var commands) &&
            commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var step in commands.EnumerateArray())
                last = ApplyDocument(step, store);
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("seed", out var seed) &&
            seed.ValueKind == JsonValueKind.Object &&
            seed.TryGetProperty("files", out var seedFiles) &&
            seedFiles.ValueKind == JsonValueKind.Object)
            foreach (var item in seedFiles.EnumerateObject())
                store.Files[item.Name] = item.Value.GetString() ?? "";

        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("argv", out var argvElement) &&
            argvElement.ValueKind == JsonValueKind.Array)
            foreach (var item in argvElement.EnumerateArray())
                argv.Add(item.GetString() ?? "");

        // Only a JSON true counts. The string "true" or the number 1 leaves cancelled false.
        var cancelled = document.ValueKind == JsonValueKind.Object &&
                        document.TryGetProperty("cancelled", out var cancelledElement) &&
                        cancelledElement.ValueKind == JsonValueKind.True;
        object? contractVersion = null;
        // A JSON number is read as an Int32 and anything else through GetString. Execute compares
        // either form against ContractVersion.
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("contractVersion", out var contractElement))
            contractVersion = contractElement.ValueKind == JsonValueKind.Number
                ? contractElement.GetInt32()
                : contractElement.GetString();

        return Run(store, argv, cancelled, contractVersion);
    }

    /// <summary>
    /// Exposes the same classification Execute and Seal use, returning a diagnostic code or null.
    /// </summary>
    public static string ScanMigrateText(string value) => ScanText(value);

    /// <summary>
    /// Writes the 1.0.0 owned files, plus a README and author notes that are not owned. A later
    /// migrate therefore leaves those two files byte-for-byte unchanged.
    /// </summary>
    public static void SeedDefaultProject(DramenexExtMigrateStore store)
    {
        foreach (var (rel, content) in RenderOwnedFiles(FromVersion))
            store.Files[Root(rel)] = content;
        store.Files[Root("README.md")] = "# Notes skill\n\nGenerated sample notes-skill-sample@1.0.0.\n";
        store.Files[Root(CustomRel)] = "Author notes stay outside the owned migration set.\n";
    }

    private static DramenexExtCliResult Execute(
        DramenexExtMigrateStore store,
        string[] argv,
        bool cancelled,
        object? contractVersion)
    {
        // Scanning runs before cancellation, storage and parsing, so a forbidden token is reported
        // even when the command itself is invalid. JSON mode is read from the raw tokens because
        // parsing has not run yet.
        var scanned = ScanValues(argv);
        if (scanned is not null) return Deny(store, scanned, "/argv", ArgvIncludesJson(argv));
        // Exit code 130 and status "cancelled" come from ExitCodes and Deny. No project file is
        // touched.
        if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        if (store.Storage != Storage)
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        // On a parse failure the flags collected so far decide the output mode. "--json --bogus"
        // gives a JSON diagnostic, but "--bogus --json" stops before --json is seen and gives
        // human output.
        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
            return Deny(store, parsed.Code!, parsed.Pointer, parsed.FlagState.Json, parsed.Command, parsed.Flag);
        var flags = parsed.FlagState;
        if (flags.Quiet && flags.Verbose)
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        // If both telemetry flags appear, --no-telemetry wins because it is applied second. The
        // choice persists on the store for later calls.
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) store.TelemetryOptIn = false;

        // The flag value, always a string, takes precedence over the argument. Strings are matched
        // with int.TryParse, so "01" is accepted as 1 while "v1" is rejected.
        var effectiveVersion = flags.ContractVersion ?? contractVersion;
        if (effectiveVersion is not null)
        {
            var matches = effectiveVersion switch
            {
                int number => number == ContractVersion,
                _ => int.TryParse(effectiveVersion.ToString(), out var parsedInt) && parsedInt == ContractVersion,
            };
            if (!matches)
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        }

        // No positional means help. --help also wins over preflight or migrate, so nothing is
        // planned or written.
        var command = parsed.Command ?? "help";
        if (flags.Help || command == "help")
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");

        if (command is "preflight" or "migrate")
            return RunPreflightOrMigrate(store, flags, command);

        return Deny(store, "unknown_command", "/argv", flags.Json, command);
    }

    private static DramenexExtCliResult RunPreflightOrMigrate(
        DramenexExtMigrateStore store,
        FlagState flags,
        string command)
    {
        // A missing or unparseable identity file stops both commands with invalid_usage before any
        // backup or compose capture, for example on a store that was never seeded.
        var identity = ReadIdentity(store);
        if (identity is null)
            return Deny(store, "invalid_usage", "/identity", flags.Json, command);

        // Flags override the identity's generation and ABI version. The target defaults to
        // ToVersion, not to anything stored in the identity.
        var generation = flags.Id ?? identity.Value.Generation;
        var from = flags.From ?? identity.Value.AbiVersion;
        var to = flags.To ?? ToVersion;
        // Preflight always behaves as a dry run, whether or not --dry-run is given.
        var dryRun = command == "preflight" || flags.DryRun;
        // Captured before any write. On the first call this also runs the sibling CLIs once per
        // store.
        var compose = ComposeView(store);
        var beforeAbs = ProjectFiles(store);
        var beforeRelative = RelativeProjectMap(beforeAbs);
        var todos = TodoReport();
        var plan = PlanSteps(from, to);

        var unsupported = FindUnsupported(generation, from, to, beforeRelative);
        var supportedSample = IsSupportedSample(generation, beforeRelative);

        // Even in dry-run or preflight, the backup area is replaced with the current tree and the
        // tree is rewritten from it. The unchanged value is then measured by comparing the before
        // and after trees rather than assumed.
        if (unsupported is not null)
        {
            WriteBackup(store, beforeAbs);
            RestoreFromBackup(store);
            var afterAbs = ProjectFiles(store);
            var unchanged = SameFiles(beforeAbs, afterAbs);
            // BuildPayload fills in success values, and the assignments that follow overwrite ok,
            // status, code, exitCode, pointer and projectUnchanged. These statuses and codes are
            // therefore set explicitly here.
            var payload = BuildPayload(store, command, new PayloadState(
                Compose: compose,
                Digest: Digest(DramenexExtCli.CanonicalJson(FilesObject(RelativeProjectMap(afterAbs)))),
                DryRun: dryRun,
                FromVersion: from,
                Generation: generation,
                Identity: ReadIdentity(store) ?? identity.Value,
                PackageId: flags.PackageId ?? PackageId,
                ProjectUnchanged: true,
                SourceFullyMigrated: false,
                Steps: plan,
                ToVersion: to,
                Todos: todos,
                Written: false));
            payload["code"] = "unsupported_construct";
            payload["exitCode"] = ExitCodes["unsupported_construct"];
            payload["message"] = unsupported.Value.Message;
            payload["ok"] = false;
            payload["pointer"] = unsupported.Value.Pointer;
            payload["projectUnchanged"] = unchanged;
            payload["sourceFullyMigrated"] = false;
            payload["status"] = "failed";
            return Deny(store, "unsupported_construct", unsupported.Value.Pointer, flags.Json, command, null, payload);
        }

        // Uses the pre-change tree for its digest. For preflight and --dry-run this payload is the
        // final answer.
        var dryPayload = BuildPayload(store, command, new PayloadState(
            Compose: compose,
            Digest: Digest(DramenexExtCli.CanonicalJson(FilesObject(beforeRelative))),
            DryRun: dryRun,
            FromVersion: from,
            Generation: generation,
            Identity: identity.Value,
            PackageId: flags.PackageId ?? PackageId,
            ProjectUnchanged: true,
            SourceFullyMigrated: supportedSample,
            Steps: plan,
            ToVersion: to,
            Todos: todos,
            Written: false));

        if (dryRun)
        {
            return Succeed(store, flags, dryPayload, HumanLine(command, generation, from, to, true), command);
        }

        // The backup must exist before ApplyOwned overwrites files, because it is the only copy
        // RestoreFromBackup can bring back.
        WriteBackup(store, beforeAbs);
        ApplyOwned(store, to);
        var afterFilesAbs = ProjectFiles(store);
        var afterRelative = RelativeProjectMap(afterFilesAbs);
        // A failed check restores the backup and reports conformance_failed. The digest and
        // identity are recomputed from the restored tree.
        if (!Conforms(afterRelative, to, generation))
        {
            RestoreFromBackup(store);
            var failed = BuildPayload(store, command, new PayloadState(
                Compose: ComposeView(store),
                Digest: Digest(DramenexExtCli.CanonicalJson(FilesObject(RelativeProjectMap(ProjectFiles(store))))),
                DryRun: false,
                FromVersion: from,
                Generation: generation,
                Identity: ReadIdentity(store) ?? identity.Value,
                PackageId: flags.PackageId ?? PackageId,
                ProjectUnchanged: true,
                SourceFullyMigrated: false,
                Steps: plan,
                ToVersion: to,
                Todos: todos,
                Written: false));
            failed["code"] = "conformance_failed";
            failed["exitCode"] = ExitCodes["conformance_failed"];
            failed["message"] = "Post-migration conformance failed. Backup restored; the project is unchanged.";
            failed["ok"] = false;
            failed["pointer"] = "/conformance";
            failed["status"] = "failed";
            return Deny(store, "conformance_failed", "/conformance", flags.Json, command, null, failed);
        }

        // Written is false when the tree already matched the target content, for example after a
        // second 1.1.0 to 1.1.0 run.
        var written = !SameFiles(beforeAbs, afterFilesAbs);
        // Copies the plan rather than mutating it. Planned steps become applied only if something
        // was written; otherwise every step reports skipped. From the default 1.0.0 seed, all
        // three steps become applied.
        var finalSteps = plan.Select(step => new MigrateStep
        {
            Files = [.. step.Files],
            From = step.From,
            Id = step.Id,
            Kind = step.Kind,
            Reliable = step.Reliable,
            Status = written && step.Status == "planned" ? "applied" : written ? step.Status : "skipped",
            To = step.To,
        }).ToList();
        // Identity is re-read after writing, so the payload shows the new ABI and SDK versions
        // instead of the ones read at the start.
        var finalPayload = BuildPayload(store, command, new PayloadState(
            Compose: ComposeView(store),
            Digest: Digest(DramenexExtCli.CanonicalJson(FilesObject(afterRelative))),
            DryRun: false,
            FromVersion: from,
            Generation: generation,
            Identity: ReadIdentity(store) ?? identity.Value,
            PackageId: flags.PackageId ?? PackageId,
            ProjectUnchanged: !written,
            SourceFullyMigrated: IsSupportedSample(generation, afterRelative),
            Steps: finalSteps,
            ToVersion: to,
            Todos: todos,
            Written: written));
        return Succeed(store, flags, finalPayload, HumanLine(command, generation, from, to, false), command);
    }

    /// <summary>
    /// Produces a success-shaped document. The applied list is filled only when the run wrote files
    /// and is not a dry run.
    /// </summary>
    private static JsonObject BuildPayload(DramenexExtMigrateStore store, string command, PayloadState state)
    {
        var applied = new List<string>();
        if (!state.DryRun && state.Written)
            applied.AddRange(state.Steps.Where(step => step.Status == "applied").Select(step => step.Id));
        return new JsonObject
        {
            ["applied"] = ToArray(applied),
            ["backup"] = BackupPrefix,
            ["command"] = command,
            ["compose"] = state.Compose,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["digest"] = state.Digest,
            ["documentKind"] = DocumentKind,
            ["dryRun"] = state.DryRun,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["fromVersion"] = state.FromVersion,
            ["generation"] = state.Generation,
            ["identity"] = new JsonObject
            {
                ["abiVersion"] = state.Identity.AbiVersion,
                ["generation"] = state.Identity.Generation,
                ["ownedFiles"] = ToArray(state.Identity.OwnedFiles),
                ["packageId"] = state.Identity.PackageId,
                ["sdkVersion"] = state.Identity.SdkVersion,
                ["supportedSample"] = state.Identity.SupportedSample,
            },
            ["kind"] = Kind,
            ["ok"] = true,
            ["packageId"] = state.PackageId,
            ["paths"] = new JsonObject { ["backup"] = BackupPrefix, ["project"] = Prefix },
            ["previewLabeledStable"] = false,
            ["projectUnchanged"] = state.ProjectUnchanged,
            ["sourceFullyMigrated"] = state.SourceFullyMigrated,
            ["spawn"] = false,
            ["status"] = "ok",
            ["steps"] = StepsArray(state.Steps),
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["toVersion"] = state.ToVersion,
            ["todos"] = TodosArray(state.Todos),
            ["tree"] = Prefix,
            ["written"] = state.Written,
        };
    }

    /// <summary>
    /// Uses exact string equality per spec. "1.0" does not match "1.0.0", and a 1.1.0 to 1.1.0 run
    /// marks every step skipped.
    /// </summary>
    private static List<MigrateStep> PlanSteps(string fromVersion, string toVersion)
    {
        var steps = new List<MigrateStep>();
        foreach (var spec in StepSpecs)
        {
            steps.Add(new MigrateStep
            {
                Files = [.. spec.Files],
                From = spec.From,
                Id = spec.Id,
                Kind = spec.Kind,
                Reliable = spec.Reliable,
                Status = fromVersion == spec.From && toVersion == spec.To ? "planned" : "skipped",
                To = spec.To,
            });
        }
        return steps;
    }

    /// <summary>
    /// Checks run in a fixed order: generation, version pair, then per-file path and content checks
    /// in ordinal key order, and finally the sample source. The first failure found is the only one
    /// reported.
    /// </summary>
    private static Unsupported? FindUnsupported(
        string generation,
        string fromVersion,
        string toVersion,
        Dictionary<string, string> files)
    {
        if (generation != Generation)
            return new Unsupported(
                "/identity/generation",
                $"Unsupported construct generation '{generation}': only {Generation} 1.0.0→1.1.0 is automated. Rewrite the project for ABI 1.1.0 manually.");
        // Accepts only 1.0.0 to 1.1.0 and 1.1.0 to 1.1.0. For example, 1.0.0 to 1.0.0 or 1.1.0 to
        // 1.2.0 fail at /versions.
        if (!(fromVersion == FromVersion && toVersion == ToVersion) &&
            !(fromVersion == ToVersion && toVersion == ToVersion))
            return new Unsupported(
                "/versions",
                $"Unsupported construct versions {fromVersion}→{toVersion}: no versioned step exists. Supported sample path is {Generation} {FromVersion}→{ToVersion}.");

        // Sorting makes the reported file deterministic. For each file the path check runs before
        // the content check.
        foreach (var path in files.Keys.OrderBy(item => item, StringComparer.Ordinal))
        {
            if (LanguageSource.IsMatch(path))
                return new Unsupported(
                    "/source/" + path,
                    $"Unsupported construct {path}: arbitrary language source is not auto-migrated. Use the supported notes-skill TypeScript sample (registerSkill → skill.register) or rewrite this file for ABI 1.1.0 manually.");
            if (UnsupportedSurface.IsMatch(files[path]))
                return new Unsupported(
                    "/construct/" + path,
                    $"Unsupported construct {path}: experimental or private ABI surface cannot be auto-migrated. Remove experimentalHostCalls/unsafeAbi/host_call_v0 or rewrite it for ABI 1.1.0 manually.");
        }

        // A missing source file leaves source null, and null equals neither sample, so a project
        // without src/index.ts is unsupported.
        files.TryGetValue(SourceRel, out var source);
        if (source != SampleSourceFrom && source != SampleSourceTo)
            return new Unsupported(
                "/source/" + SourceRel,
                $"Unsupported construct {SourceRel}: this TypeScript is not the notes-skill sample. Arbitrary language source is not auto-migrated. Keep the sample registerSkill body or rewrite ABI 1.1.0 call sites manually.");

        return null;
    }

    /// <summary>
    /// Repeats the generation, language-path and sample-source checks of FindUnsupported but not
    /// the version or surface checks. It feeds sourceFullyMigrated.
    /// </summary>
    private static bool IsSupportedSample(string generation, Dictionary<string, string> files)
    {
        if (generation != Generation) return false;
        foreach (var path in files.Keys)
            if (LanguageSource.IsMatch(path)) return false;
        files.TryGetValue(SourceRel, out var source);
        return source is SampleSourceFrom or SampleSourceTo;
    }

    /// <summary>
    /// Overwrites only the four owned paths. Files such as README.md and the author notes are left
    /// as they are.
    /// </summary>
    private static void ApplyOwned(DramenexExtMigrateStore store, string version)
    {
        foreach (var (rel, content) in RenderOwnedFiles(version))
            store.Files[Root(rel)] = content;
    }

    /// <summary>
    /// Requires the identity, manifest and lock files to parse, with all six abiVersion and
    /// sdkVersion fields equal to the target. For the sample generation the source must equal
    /// SampleSourceTo.
    /// </summary>
    private static bool Conforms(Dictionary<string, string> files, string version, string generation)
    {
        try
        {
            if (!files.TryGetValue(IdentityRel, out var identityText) ||
                !files.TryGetValue("dramenex.extension.json", out var manifestText) ||
                !files.TryGetValue("lock.json", out var lockText))
                return false;
            using var identity = JsonDocument.Parse(identityText);
            using var manifest = JsonDocument.Parse(manifestText);
            using var lockDoc = JsonDocument.Parse(lockText);
            var i = identity.RootElement;
            var m = manifest.RootElement;
            var l = lockDoc.RootElement;
            if (i.GetProperty("abiVersion").GetString() != version ||
                i.GetProperty("sdkVersion").GetString() != version) return false;
            if (m.GetProperty("abiVersion").GetString() != version ||
                m.GetProperty("sdkVersion").GetString() != version) return false;
            if (l.GetProperty("abiVersion").GetString() != version ||
                l.GetProperty("sdkVersion").GetString() != version) return false;
            if (generation == Generation)
            {
                files.TryGetValue(SourceRel, out var source);
                if (source != SampleSourceTo) return false;
            }
            // Passing the target as both from and to re-runs every unsupported-construct check on
            // the rewritten tree. It only passes when the target is ToVersion.
            return FindUnsupported(generation, version, version, files) is null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The three JSON files are canonical text followed by a newline. The identity always uses the
    /// constant Generation and PackageId, whatever --id or --package-id say.
    /// </summary>
    private static Dictionary<string, string> RenderOwnedFiles(string version)
    {
        var owned = OwnedFiles();
        var files = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [IdentityRel] = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["abiVersion"] = version,
                ["generation"] = Generation,
                ["ownedFiles"] = ToArray(owned),
                ["packageId"] = PackageId,
                ["sdkVersion"] = version,
                ["supportedSample"] = true,
            }) + "\n",
            ["dramenex.extension.json"] = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["abiVersion"] = version,
                ["id"] = PackageId,
                ["kind"] = "skills",
                ["sdkVersion"] = version,
            }) + "\n",
            ["lock.json"] = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["abiVersion"] = version,
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["requiresRuntime"] = false,
                ["sdkVersion"] = version,
            }) + "\n",
            [SourceRel] = version == FromVersion ? SampleSourceFrom : SampleSourceTo,
        };
        return files;
    }

    /// <summary>
    /// The same list is written into the identity's ownedFiles and used as the fallback when that
    /// field is absent.
    /// </summary>
    private static List<string> OwnedFiles()
    {
        return [IdentityRel, "dramenex.extension.json", "lock.json", SourceRel];
    }

    /// <summary>
    /// Returns null when the identity key is missing or the JSON is malformed. Absent fields fall
    /// back to the constants, and ownedFiles falls back to the default owned list.
    /// </summary>
    private static Identity? ReadIdentity(DramenexExtMigrateStore store)
    {
        if (!store.Files.TryGetValue(Root(IdentityRel), out var text)) return null;
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            var owned = new List<string>();
            if (root.TryGetProperty("ownedFiles", out var ownedElement) && ownedElement.ValueKind == JsonValueKind.Array)
                foreach (var item in ownedElement.EnumerateArray())
                {
                    var value = item.GetString();
                    // Null array entries are dropped rather than kept as null.
                    if (value is not null) owned.Add(value);
                }
            else owned.AddRange(OwnedFiles());
            return new Identity(
                Generation: root.TryGetProperty("generation", out var generation) ? generation.GetString() ?? Generation : Generation,
                AbiVersion: root.TryGetProperty("abiVersion", out var abi) ? abi.GetString() ?? FromVersion : FromVersion,
                SdkVersion: root.TryGetProperty("sdkVersion", out var sdk) ? sdk.GetString() ?? FromVersion : FromVersion,
                PackageId: root.TryGetProperty("packageId", out var packageId) ? packageId.GetString() ?? PackageId : PackageId,
                SupportedSample: root.TryGetProperty("supportedSample", out var supported) &&
                                 supported.ValueKind == JsonValueKind.True,
                OwnedFiles: owned);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The report is the same on every call, whatever the project contains.
    /// </summary>
    private static List<TodoItem> TodoReport()
    {
        return
        [
            new TodoItem("review-source", SourceRel, "Confirm remaining call sites match ABI 1.1.0; only the notes-skill sample registerSkill to skill.register transform is automated."),
            new TodoItem("rerun-tests", "tests/", "Re-run extension unit and conformance tests after migration."),
            new TodoItem("lock-review", "lock.json", "Verify lock.json against the host ABI 1.1.0 contract. This command does not run production generate or lock."),
        ];
    }

    /// <summary>
    /// The snapshot is captured once per store and reused on every later call, so the sibling CLIs
    /// are not run again.
    /// </summary>
    private static JsonObject ComposeView(DramenexExtMigrateStore store)
    {
        store.ComposeSnapshot ??= CaptureCompose(store);
        var snapshot = store.ComposeSnapshot;
        return new JsonObject
        {
            ["cli"] = new JsonObject
            {
                ["inspect"] = Probe(snapshot.Inspect),
                ["new"] = Probe(snapshot.New),
                ["profile"] = Probe(snapshot.Profile),
            },
            ["doctor"] = new JsonObject
            {
                ["doctor"] = Probe(snapshot.DoctorDoctor),
                ["help"] = Probe(snapshot.DoctorHelp),
            },
            ["templateUpdate"] = new JsonObject
            {
                ["dryRun"] = Probe(snapshot.UpdateDryRun),
                ["help"] = Probe(snapshot.UpdateHelp),
            },
        };
    }

    /// <summary>
    /// Runs seven sibling invocations in a fixed order on the store's Cli, Doctor and
    /// TemplateUpdate instances, keeping each full result.
    /// </summary>
    private static DramenexExtMigrateComposeSnapshot CaptureCompose(DramenexExtMigrateStore store)
    {
        return new DramenexExtMigrateComposeSnapshot
        {
            New = store.Cli.Run(["new"]),
            Inspect = store.Cli.Run(["inspect"]),
            Profile = store.Cli.Run(["profile"]),
            DoctorHelp = store.Doctor.Run(["--json", "help"]),
            DoctorDoctor = store.Doctor.Run(["--json", "doctor"]),
            UpdateHelp = store.TemplateUpdate.Run(["--json", "help"]),
            UpdateDryRun = store.TemplateUpdate.Run(["--json", "update", "--dry-run"]),
        };
    }

    /// <summary>
    /// Reduces a result to code, exit code and ok. A null code becomes a JSON null.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult result)
    {
        return new JsonObject
        {
            ["code"] = JsonString(result.Code),
            ["exitCode"] = result.ExitCode,
            ["ok"] = result.Ok,
        };
    }

    /// <summary>
    /// Shares the telemetry view and path fields with migration payloads but carries HelpKind as
    /// its documentKind.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtMigrateStore store)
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
            ["paths"] = new JsonObject { ["backup"] = BackupPrefix, ["project"] = Prefix },
            ["previewLabeledStable"] = false,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
    }

    /// <summary>
    /// Parses left to right. The first error stops parsing, and the flags gathered up to that point
    /// are returned with it.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var token = argv[index];
            // Everything after "--" becomes positional without flag handling. Execute has already
            // scanned those tokens.
            if (token == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                // Splits on the first "=" only, so "--id=a=b" has the value "a=b".
                var eqIndex = token.IndexOf('=');
                var raw = eqIndex == -1 ? token : token[..eqIndex];
                var inline = eqIndex == -1 ? null : token[(eqIndex + 1)..];
                if (!LongFlags.TryGetValue(raw, out var definition))
                    return Fail("unknown_flag", "/flags", flags, CommandOf(positionals), SafeFlag.IsMatch(raw) ? raw : null);
                if (definition.Boolean)
                {
                    if (inline is not null)
                        return Fail("unknown_flag", "/flags", flags, CommandOf(positionals), SafeFlag.IsMatch(raw) ? raw : null);
                    SetFlag(ref flags, definition.Key, true);
                }
                else
                {
                    // An inline value wins. Otherwise the next token is consumed. A value starting
                    // with "-" gives invalid_usage, so "--from -1" fails, while "--from=" yields
                    // an empty string that later fails the version check.
                    var value = inline ?? (index + 1 < argv.Length ? argv[++index] : null);
                    if (value is null || value.StartsWith('-'))
                        return Fail("invalid_usage", "/flags", flags, CommandOf(positionals));
                    // Inline values are rescanned here and reported at /flags.
                    var scanned = ScanText(value);
                    if (scanned is not null) return Fail(scanned, "/flags", flags, CommandOf(positionals));
                    SetFlag(ref flags, definition.Key, false, value);
                }
            }
            else if (token.StartsWith('-') && token.Length == 2)
            {
                if (!ShortFlags.TryGetValue(token, out var key))
                    return Fail("unknown_flag", "/flags", flags, CommandOf(positionals), SafeShort.IsMatch(token) ? token : null);
                SetFlag(ref flags, key, true);
            }
            else
            {
                if (token.StartsWith('-')) return Fail("unknown_flag", "/flags", flags, CommandOf(positionals));
                var scanned = ScanText(token);
                if (scanned is not null) return Fail(scanned, "/argv", flags, CommandOf(positionals));
                positionals.Add(token);
            }
        }

        string? command;
        // A leading "migrate" acts as the group name. "migrate preflight" resolves to preflight,
        // "migrate" alone to migrate, and three positionals to invalid_usage.
        if (positionals.Count > 0 && positionals[0] == "migrate")
        {
            if (positionals.Count > 2)
                return Fail("invalid_usage", "/argv", flags, CommandOf(positionals));
            command = positionals.Count > 1 ? positionals[1] : "migrate";
        }
        else
        {
            if (positionals.Count > 1)
                return Fail("invalid_usage", "/argv", flags, CommandOf(positionals));
            command = positionals.Count > 0 ? positionals[0] : null;
        }
        if (command is not null && !KnownCommands.Contains(command))
            return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null);
        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Mirrors the resolution above without validating it, so diagnostics can name the command that
    /// was being parsed.
    /// </summary>
    private static string? CommandOf(List<string> positionals)
    {
        return positionals.Count > 0 && positionals[0] == "migrate"
            ? positionals.Count > 1 ? positionals[1] : "migrate"
            : positionals.FirstOrDefault();
    }

    /// <summary>
    /// Unknown keys are ignored. For valued flags a repeated flag overwrites the earlier value, so
    /// the last occurrence wins.
    /// </summary>
    private static void SetFlag(ref FlagState flags, string key, bool boolean, string? value = null)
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
            case "contractVersion": flags.ContractVersion = value; break;
            case "id": flags.Id = value; break;
            case "from": flags.From = value; break;
            case "to": flags.To = value; break;
            case "project": flags.Project = value; break;
            case "packageId": flags.PackageId = value; break;
        }
    }

    private static Parsed Fail(
        string code,
        string pointer,
        FlagState flags,
        string? command,
        string? flag = null)
    {
        return new Parsed(false, code, pointer, flags, command, flag);
    }

    /// <summary>
    /// JSON mode writes canonical JSON, quiet writes nothing, and otherwise the human line is
    /// written. The verbose stderr line appears only in human, non-quiet mode.
    /// </summary>
    private static DramenexExtCliResult Succeed(
        DramenexExtMigrateStore store,
        FlagState flags,
        JsonObject document,
        string humanStdout,
        string command)
    {
        var canonical = DramenexExtCli.CanonicalJson(document);
        // The parsed root is cloned so the JsonElement stays usable after the document is
        // disposed.
        using var parsed = JsonDocument.Parse(canonical);
        var json = parsed.RootElement.Clone();
        var stdout = flags.Json ? canonical + "\n" : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        var stderr = !flags.Json && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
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
            flags.Json,
            null,
            store.Storage,
            json), store);
    }

    /// <summary>
    /// When an extra payload is supplied it replaces the default diagnostic entirely, so callers
    /// must set code, exitCode and status in it themselves.
    /// </summary>
    private static DramenexExtCliResult Deny(
        DramenexExtMigrateStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null,
        JsonObject? extra = null)
    {
        var exitCode = ExitCodeFor(code);
        // Only the cancelled code gives status "cancelled". Every other denial is "failed".
        var status = code == "cancelled" ? "cancelled" : "failed";
        var payload = extra ?? new JsonObject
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
        var canonical = DramenexExtCli.CanonicalJson(payload);
        using var parsed = JsonDocument.Parse(canonical);
        var json = parsed.RootElement.Clone();
        // JSON mode sends the payload to stdout with an empty stderr. Human mode sends only
        // "dramenex-ext: <code>" to stderr and leaves stdout empty.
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

    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtMigrateStore store)
    {
        // Joins stdout, stderr and the canonical JSON into one string, so one scan covers every
        // channel the caller will see.
        var carrier = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(carrier) || ScanText(carrier) is not null)
        {
            // The replacement diagnostic always names /argv and a null command inside the JSON,
            // whatever tripped the scan.
            var leak = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["code"] = "secret_in_cli",
                ["command"] = JsonString(null),
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["documentKind"] = "dramenex-ext-diagnostic",
                ["executedGuest"] = false,
                ["exitCode"] = ExitCodes["secret_in_cli"],
                ["flag"] = JsonString(null),
                ["ok"] = false,
                ["pointer"] = "/argv",
                ["previewLabeledStable"] = false,
                ["spawn"] = false,
                ["status"] = "failed",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
            });
            using var parsed = JsonDocument.Parse(leak);
            var json = parsed.RootElement.Clone();
            // Keeps the original command and JSON mode but empties stdout even in JSON mode, and
            // passes null as the last field.
            return new DramenexExtCliResult(
                false,
                "failed",
                "secret_in_cli",
                ExitCodes["secret_in_cli"],
                result.Command,
                "",
                "dramenex-ext: secret_in_cli\n",
                json,
                result.JsonMode,
                "/argv",
                store.Storage,
                null);
        }
        return result;
    }

    /// <summary>
    /// Both fields always carry the same value, taken from the store's current opt-in.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtMigrateStore store)
    {
        return new JsonObject { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn };
    }

    /// <summary>
    /// Looks up this file's table first, then the shared DramenexExtCli table, and falls back to 1
    /// for codes in neither.
    /// </summary>
    private static int ExitCodeFor(string code)
    {
        return ExitCodes.TryGetValue(code, out var overridden)
            ? overridden
            : DramenexExtCli.ExitCodes.TryGetValue(code, out var value) ? value : 1;
    }

    /// <summary>
    /// Matches exact tokens only. "--json=1" does not count here, although ParseArgv later rejects
    /// it.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) =>
        argv.Contains("--json") || argv.Contains("-j");

    /// <summary>
    /// Returns the first non-null code in argv order.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var code = ScanText(value);
            if (code is not null) return code;
        }
        return null;
    }

    /// <summary>
    /// Secrets are checked before private tokens, and those before host paths. A value holding both
    /// sk_live_ and ntcmd_ therefore reports secret_in_cli. Null and empty values return null.
    /// </summary>
    private static string? ScanText(string value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        if (value.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(value))
            return "secret_in_cli";
        if (value.Contains(PrivateTokenCanary, StringComparison.Ordinal) || PrivateToken.IsMatch(value))
            return "private_token_forbidden";
        if (value.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(value))
            return "host_path_forbidden";
        return null;
    }

    private static bool LooksLikeHostPath(string value)
    {
        // The exemptions apply only when the whole value starts with the scheme. A path embedded
        // later in the string is still tested.
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return false;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        return HostPath.IsMatch(value) || Regex.IsMatch(value, "^[A-Za-z]:\\\\");
    }

    /// <summary>
    /// Drops backup and foreign keys and re-keys by project-relative path, the form used by the
    /// step checks and digests.
    /// </summary>
    private static Dictionary<string, string> RelativeProjectMap(Dictionary<string, string> files)
    {
        var tree = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (path, content) in files)
        {
            var rel = ProjectRelative(path);
            if (rel is not null) tree[rel] = content;
        }
        return tree;
    }

    /// <summary>
    /// Adds keys in ordinal order, so equal trees build identical objects before canonicalization.
    /// </summary>
    private static JsonObject FilesObject(Dictionary<string, string> files)
    {
        var result = new JsonObject();
        foreach (var key in files.Keys.OrderBy(key => key, StringComparer.Ordinal))
            result[key] = files[key];
        return result;
    }

    /// <summary>
    /// Compares only project files. Differences in the backup area or outside the prefix do not
    /// count.
    /// </summary>
    private static bool SameFiles(Dictionary<string, string> left, Dictionary<string, string> right)
    {
        return DramenexExtCli.CanonicalJson(FilesObject(RelativeProjectMap(left))) ==
               DramenexExtCli.CanonicalJson(FilesObject(RelativeProjectMap(right)));
    }

    /// <summary>
    /// Clears any previous backup first, so files from an earlier snapshot cannot reappear on
    /// restore.
    /// </summary>
    private static void WriteBackup(DramenexExtMigrateStore store, Dictionary<string, string> snapshot)
    {
        foreach (var key in store.Files.Keys.Where(key => key.StartsWith(BackupPrefix, StringComparison.Ordinal)).ToList())
            store.Files.Remove(key);
        foreach (var (path, content) in snapshot)
        {
            var rel = ProjectRelative(path);
            if (rel is not null) store.Files[BackupPrefix + rel] = content;
        }
    }

    /// <summary>
    /// Reads the backup before deleting project keys. This removes files created by the migration
    /// as well as reverting changed ones. With no backup entries every project file is removed, and
    /// the backup itself is kept afterwards.
    /// </summary>
    private static void RestoreFromBackup(DramenexExtMigrateStore store)
    {
        var restored = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (path, content) in store.Files)
            if (path.StartsWith(BackupPrefix, StringComparison.Ordinal))
                restored[Root(path[BackupPrefix.Length..])] = content;
        foreach (var key in store.Files.Keys.Where(key => ProjectRelative(key) is not null).ToList())
            store.Files.Remove(key);
        foreach (var (path, content) in restored)
            store.Files[path] = content;
    }

    private static string Digest(string content)
    {
        // The result is "sha256:" followed by 64 lowercase hex digits of the UTF-8 bytes of the
        // canonical JSON.
        var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(content));
        return "sha256:" + Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string HumanLine(string command, string generation, string fromVersion, string toVersion, bool dryRun)
    {
        // Preflight is checked first, so it is reported as preflight even though it also runs as a
        // dry run.
        if (command == "preflight")
            return $"dramenex-ext migrate: preflight {generation} {fromVersion} -> {toVersion}\n";
        if (dryRun)
            return $"dramenex-ext migrate: dry-run {generation} {fromVersion} -> {toVersion}\n";
        return $"dramenex-ext migrate: migrated {generation} {fromVersion} -> {toVersion}\n";
    }

    /// <summary>
    /// Serializes every field in a fixed key set, including the step's kind and reliability flag.
    /// </summary>
    private static JsonArray StepsArray(IEnumerable<MigrateStep> steps)
    {
        var array = new JsonArray();
        foreach (var step in steps)
            array.Add(new JsonObject
            {
                ["files"] = ToArray(step.Files),
                ["from"] = step.From,
                ["id"] = step.Id,
                ["kind"] = step.Kind,
                ["reliable"] = step.Reliable,
                ["status"] = step.Status,
                ["to"] = step.To,
            });
        return array;
    }

    private static JsonArray TodosArray(IEnumerable<TodoItem> todos)
    {
        var array = new JsonArray();
        foreach (var todo in todos)
            array.Add(new JsonObject
            {
                ["id"] = todo.Id,
                ["message"] = todo.Message,
                ["path"] = todo.Path,
            });
        return array;
    }

    /// <summary>
    /// Preserves input order.
    /// </summary>
    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values) array.Add(value);
        return array;
    }

    /// <summary>
    /// Returns a null node so that the key is still written with a JSON null value rather than left
    /// out.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// When Ok is false, Code and Pointer are set and Flag may name the offending flag.
    /// </summary>
    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState FlagState,
        string? Command,
        string? Flag);

    /// <summary>
    /// Built by ReadIdentity with constant fallbacks, so every string field is non-null.
    /// </summary>
    private readonly record struct Identity(
        string Generation,
        string AbiVersion,
        string SdkVersion,
        string PackageId,
        bool SupportedSample,
        List<string> OwnedFiles);

    /// <summary>
    /// Pointer names the failing location, such as /versions or "/source/" plus a path.
    /// </summary>
    private readonly record struct Unsupported(string Pointer, string Message);
    private readonly record struct TodoItem(string Id, string Path, string Message);

    /// <summary>
    /// Collects everything BuildPayload needs, so each outcome path differs only in the values it
    /// passes.
    /// </summary>
    private readonly record struct PayloadState(
        JsonObject Compose,
        string Digest,
        bool DryRun,
        string FromVersion,
        string Generation,
        Identity Identity,
        string PackageId,
        bool ProjectUnchanged,
        bool SourceFullyMigrated,
        List<MigrateStep> Steps,
        string ToVersion,
        List<TodoItem> Todos,
        bool Written);

    /// <summary>
    /// Mutable class. The final-status pass builds new instances instead of changing the planned
    /// ones.
    /// </summary>
    private sealed class MigrateStep
    {
        public List<string> Files { get; set; } = [];
        public string From { get; set; } = "";
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "";
        public bool Reliable { get; set; } = true;
        public string Status { get; set; } = "planned";
        public string To { get; set; } = "";
    }

    /// <summary>
    /// A mutable struct, so SetFlag takes it by ref, and Parsed stores a copy taken at the moment
    /// parsing stopped.
    /// </summary>
    private struct FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public bool DryRun;
        public string? ContractVersion;
        public string? Id;
        public string? From;
        public string? To;
        public string? Project;
        public string? PackageId;
    }
}
