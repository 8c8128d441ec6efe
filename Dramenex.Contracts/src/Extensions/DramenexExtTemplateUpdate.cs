/*
 * Models a `template-update` command line that works on an in-memory file store, with `diff`,
 * `update` and `help` commands. `Run` logs each call. `Execute` screens the raw arguments, parses
 * flags and dispatches. For `diff` and `update`, `RunDiffOrUpdate` reads the identity file and
 * renders the baseline and target templates. It then plans a three-way comparison against the
 * current project and, for a real update, backs the project up, applies the plan and rolls back
 * from the backup on failure. Every result passes through `Succeed` or `Deny` and then `Seal`,
 * which re-scans the output and can swap it for a generic diagnostic.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Model-only template-update support layer for `dramenex-ext template-update ...`.
/// Owned files only; prior generated content is the baseline. No process spawning.
/// </summary>
public static class DramenexExtTemplateUpdate
{
    /// <summary>
    /// These contract and kind identifiers are copied into every payload, help document and
    /// diagnostic built below.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-template-update";
    public const string HelpKind = "dramenex-ext-template-update-help";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// `ScanText` rejects any value that contains one of these three canary strings exactly, in
    /// addition to its pattern checks.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4507canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex4507private";

    /// <summary>
    /// Every key in the store is a URI under `Prefix`. Project files are the keys under it except
    /// those in the `staging/` and `backup/` subtrees, which `ProjectRelative` excludes.
    /// </summary>
    public const string Prefix = "dramenex-ext://template-update/";
    public const string StagingPrefix = "dramenex-ext://template-update/staging/";
    public const string BackupPrefix = "dramenex-ext://template-update/backup/";
    public const string DocumentKind = "dramenex-ext-template-update";
    /// <summary>
    /// When the identity file lacks a field, `ReadIdentity` falls back to `DefaultId` and
    /// `FromVersion`. `FromVersion` is also the one version that renders without the changelog file
    /// and with the shorter README.
    /// </summary>
    public const string DefaultId = "dramenex.templates.skill";
    public const string FromVersion = "1.0.0";
    public const string ToVersion = "1.1.0";
    public const string PackageId = "dev.example.notes-skill";
    /// <summary>
    /// The identity file is itself in the owned-file list, so a successful update rewrites it with
    /// the target version and its owned files.
    /// </summary>
    public const string IdentityRel = ".dramenex-ext/template-identity.json";
    /// <summary>
    /// `SeedDefaultProject` seeds this file outside the owned list. A file like it is what
    /// `CustomStillPresent` checks after an update.
    /// </summary>
    public const string CustomRel = "src/author-notes.md";

    /// <summary>
    /// The order of `Commands` sets the order of the command list in the help text and the help
    /// document.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[] { "diff", "help", "update" };
    /// <summary>
    /// This list only feeds the help document. Parsing uses `LongFlags` and `ShortFlags`.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags = new[]
    {
        "--contract-version", "--dry-run", "--from", "--help", "--id", "--json",
        "--no-telemetry", "--package-id", "--project", "--quiet", "--resolve",
        "--telemetry", "--to", "--verbose",
    };
    /// <summary>
    /// Codes missing from this table fall back to `DramenexExtCli.ExitCodes` and then to 1; see
    /// `ExitCodeFor`.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["unknown_template"] = 2,
        ["conflict_unresolved"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130,
    };

    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownTemplateIds = new(DramenexExtTemplates.Ids, StringComparer.Ordinal);
    /// <summary>
    /// An unknown flag or command name is echoed into the diagnostic's `flag` or `command` field
    /// only if it fits one of these shapes. Otherwise that field is JSON null.
    /// </summary>
    private static readonly Regex SafeFlag = new(@"^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeShort = new(@"^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeCommand = new(@"^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// These two patterns match anywhere in the value, not just at the start.
    /// </summary>
    private static readonly Regex PrivateToken = new(@"ntcmd_|github_pat_|bearer\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SecretMaterial = new(@"sk_live_|sk_test_", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A `true` Boolean means the flag takes no value and is rejected in the `--name=value` form. A
    /// `false` Boolean means its value comes after `=` or from the next token.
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
        ["--resolve"] = ("resolve", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--id"] = ("id", false),
        ["--from"] = ("from", false),
        ["--to"] = ("to", false),
        ["--project"] = ("project", false),
        ["--package-id"] = ("packageId", false),
    };
    /// <summary>
    /// Short flags are all boolean and cannot be bundled. A token such as `-hj` is three characters
    /// long, falls to the positional branch and fails as an unknown flag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };
    /// <summary>
    /// Each name in `Commands` needs an entry here, because `RenderHelp` indexes this dictionary
    /// directly and would throw `KeyNotFoundException` on a missing name.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["diff"] = "Show semantic and text diff against the rendered new template",
        ["help"] = "Show this help",
        ["update"] = "Apply safe owned-file updates with backup and conflict checks",
    };
    /// <summary>
    /// Names are padded to 26 columns in `RenderHelp`, so every entry lines up as long as its name
    /// stays shorter than that.
    /// </summary>
    private static readonly (string Name, string Description)[] FlagHelp =
    {
        ("--dry-run", "Propose owned-file updates without writing the project"),
        ("--from <semver>", "Current template version (default: identity)"),
        ("--id <id>", "Template id"),
        ("--package-id <id>", "Virtual package id"),
        ("--project <uri>", "Virtual project tree"),
        ("--resolve", "Apply new template content for conflicted owned files"),
        ("--to <semver>", "Target template version (default: 1.1.0)"),
    };
    private static readonly (string Name, string Description)[] GlobalHelp =
    {
        ("--contract-version <n>", "Require CLI contract version"),
        ("--help, -h", "Show help"),
        ("--json, -j", "Write canonical JSON to stdout"),
        ("--no-telemetry", "Leave telemetry off"),
        ("--quiet, -q", "Suppress non-error human output"),
        ("--telemetry", "Opt in to telemetry (default: off)"),
        ("--verbose, -v", "Write extra diagnostics to stderr"),
    };

    public static DramenexExtTemplateUpdateStore CreateStore(string? storage = null) => new(storage);

    /// <summary>
    /// Leading slashes are trimmed, so `Root("/README.md")` and `Root("README.md")` give the same
    /// key. `Root()` returns `Prefix` itself.
    /// </summary>
    public static string Root(string relative = "") => Prefix + relative.TrimStart('/');

    /// <summary>
    /// Returns the part after `Prefix`, or null when the key is outside `Prefix`, is `Prefix`
    /// alone, or lies under `staging/` or `backup/`. For example, `Prefix + "staging/lock.json"`
    /// gives null and `Prefix + "lock.json"` gives `"lock.json"`.
    /// </summary>
    public static string? ProjectRelative(string path)
    {
        if (!path.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var relative = path[Prefix.Length..];
        if (relative.Length == 0 || relative.StartsWith("staging/", StringComparison.Ordinal) || relative.StartsWith("backup/", StringComparison.Ordinal))
            return null;
        return relative;
    }

    /// <summary>
    /// Keeps the full URI keys. Callers convert them to relative paths with `RelativeProjectMap`
    /// when needed.
    /// </summary>
    public static Dictionary<string, string> ProjectFiles(DramenexExtTemplateUpdateStore store)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in store.Files)
        {
            if (ProjectRelative(key) != null) result[key] = value;
        }
        return result;
    }

    /// <summary>
    /// Each section is joined with `'\n'`, and the final empty entry makes the text end with a
    /// newline.
    /// </summary>
    public static string RenderHelp()
    {
        var lines = string.Join('\n', Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]));
        var flags = string.Join('\n', FlagHelp.Select(item => "  " + item.Name.PadRight(26) + item.Description));
        var global = string.Join('\n', GlobalHelp.Select(item => "  " + item.Name.PadRight(26) + item.Description));
        return string.Join('\n', new[]
        {
            "dramenex-ext template-update - update generated templates without overwriting author code",
            "",
            "Usage:",
            "  dramenex-ext template-update <command> [options]",
            "  dramenex-ext diff --json",
            "  dramenex-ext update --json --dry-run",
            "  dramenex-ext update --json --resolve",
            "",
            "Commands:",
            lines,
            "",
            "Update options:",
            flags,
            "",
            "Global options:",
            global,
            "",
            "Tracks template identity/version and owned files. Custom files are preserved.",
            "Conflicts require --resolve. --dry-run never writes the project tree.",
            "Failed updates restore from backup so the project is unchanged.",
            "Rust compat is stable (contract-only). Python is never labeled stable.",
            "40-01 new/inspect/profile stay unknown_command.",
            "",
        });
    }

    /// <summary>
    /// This overload builds a fresh store on every call, so telemetry choices, seeded files and the
    /// invocation log do not carry over between calls.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null)
    {
        return Run(CreateStore(storage), argv, cancelled, contractVersion);
    }

    /// <summary>
    /// Null argument entries become empty strings before scanning. The invocation log keeps at most
    /// 32 entries, dropping the oldest first.
    /// </summary>
    public static DramenexExtCliResult Run(
        DramenexExtTemplateUpdateStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        if (store.Invocations.Count > 32) store.Invocations.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Runs a fixture document against the store and compares only the fields present under
    /// `expected`. `json` is compared after canonical serialization, so property order does not
    /// matter. A `stdout` mismatch is ignored when the JSON already matched.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Ok) EvaluateFixture(
        JsonElement document,
        DramenexExtTemplateUpdateStore? store = null)
    {
        store ??= CreateStore();
        var applied = ApplyDocument(document, store);
        var mismatches = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var expectedOk) && applied.Ok != expectedOk.GetBoolean())
                mismatches.Add("ok");
            if (expected.TryGetProperty("code", out var expectedCode) && applied.Code != (expectedCode.ValueKind == JsonValueKind.Null ? null : expectedCode.GetString()))
                mismatches.Add("code");
            if (expected.TryGetProperty("exitCode", out var expectedExit) && applied.ExitCode != expectedExit.GetInt32())
                mismatches.Add("exitCode");
            if (expected.TryGetProperty("command", out var expectedCommand) && applied.Command != expectedCommand.GetString())
                mismatches.Add("command");
            if (expected.TryGetProperty("status", out var expectedStatus) && applied.Status != expectedStatus.GetString())
                mismatches.Add("status");
            var jsonMatched = false;
            if (expected.TryGetProperty("json", out var expectedJson))
            {
                jsonMatched = DramenexExtCli.CanonicalJson(JsonNode.Parse(applied.Json.GetRawText())!)
                    == DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText())!);
                if (!jsonMatched) mismatches.Add("json");
            }
            if (expected.TryGetProperty("stdout", out var expectedStdout) && applied.Stdout != expectedStdout.GetString() && !jsonMatched)
                mismatches.Add("stdout");
        }
        return (applied, mismatches, mismatches.Count == 0);
    }

    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtTemplateUpdateStore store)
    {
        // A `commands` array runs each entry in order against the same store, so seeds and
        // telemetry choices build up across steps and the last result is returned. An empty array
        // yields an `invalid_usage` denial.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var command in commands.EnumerateArray()) last = ApplyDocument(command, store);
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        // Seeded files overwrite any existing store entries before the arguments run. A JSON null
        // value is stored as an empty string.
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("seed", out var seed)
            && seed.ValueKind == JsonValueKind.Object
            && seed.TryGetProperty("files", out var seedFiles)
            && seedFiles.ValueKind == JsonValueKind.Object)
        {
            foreach (var entry in seedFiles.EnumerateObject()) store.Files[entry.Name] = entry.Value.GetString() ?? "";
        }

        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvElement) && argvElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in argvElement.EnumerateArray()) argv.Add(item.GetString() ?? "");
        }
        // Only a literal JSON `true` counts as cancelled. Any other value, or no property, means
        // not cancelled.
        var cancelled = document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("cancelled", out var cancelledElement)
            && cancelledElement.ValueKind == JsonValueKind.True;

        object? contract = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var contractElement))
        {
            // A numeric version is passed as an int and anything else as a string. `Execute`
            // parses the string form, so both `1` and `"1"` are accepted.
            contract = contractElement.ValueKind == JsonValueKind.Number ? (object)contractElement.GetInt32() : contractElement.GetString();
        }
        return Run(store, argv, cancelled, contract);
    }

    public static string ScanTemplateUpdateText(string value) => ScanText(value);

    /// <summary>
    /// Writes the rendered 1.0.0 template under `Prefix` plus one custom file, which gives a
    /// project that a plain `update` moves to 1.1.0 without conflicts.
    /// </summary>
    public static void SeedDefaultProject(DramenexExtTemplateUpdateStore store)
    {
        foreach (var (key, value) in RenderTemplateFiles(DefaultId, FromVersion))
            store.Files[Root(key)] = value;
        store.Files[Root(CustomRel)] = "Author notes stay outside the owned-file list.\n";
    }

    /// <summary>
    /// The checks run in a fixed order: a scan of the raw arguments, cancellation, storage,
    /// parsing, the quiet/verbose conflict, telemetry, contract version and dispatch. The first
    /// three run before parsing, so they find JSON mode by looking for `--json` or `-j` in the raw
    /// arguments.
    /// </summary>
    private static DramenexExtCliResult Execute(
        DramenexExtTemplateUpdateStore store,
        string[] argv,
        bool cancelled,
        object? contractVersion)
    {
        // Scanning every raw token catches flag values, tokens after `--` and unknown tokens
        // before any parsing happens.
        var argvSecret = ScanValues(argv);
        if (argvSecret != null) return Deny(store, argvSecret, "/argv", ArgvIncludesJson(argv));
        if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        var parsed = ParseArgv(argv);
        if (!parsed.Ok) return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);

        var flags = parsed.FlagState;
        if (flags.Quiet && flags.Verbose) return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        // If both telemetry flags are given, `--no-telemetry` wins because it is applied second.
        // The choice is stored and outlives this call.
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) store.TelemetryOptIn = false;

        // The `--contract-version` flag overrides the caller's parameter. A value that is not an
        // integer becomes `int.MinValue`, which never equals `ContractVersion`; for example,
        // `--contract-version 2` or `abc` both deny with exit code 3.
        var requestedVersion = flags.ContractVersion != null ? flags.ContractVersion : contractVersion;
        if (requestedVersion != null)
        {
            int version;
            if (requestedVersion is int number) version = number;
            else if (!int.TryParse(requestedVersion.ToString(), out version)) version = int.MinValue;
            if (version != ContractVersion)
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        }

        // With no positional command the help is shown, and `--help` wins over any command,
        // including `diff` and `update`.
        var command = parsed.Command ?? "help";
        if (flags.Help || command == "help")
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");

        if (command == "diff" || command == "update")
            return RunDiffOrUpdate(store, flags, command);

        return Deny(store, "unknown_command", "/argv", flags.Json, command);
    }

    /// <summary>
    /// `diff` always acts as a dry run. `update` backs up the project, refuses to run when there
    /// are unresolved conflicts, applies the plan and restores the backup if any custom file
    /// changed. All three outcomes carry the same payload shape.
    /// </summary>
    private static DramenexExtCliResult RunDiffOrUpdate(DramenexExtTemplateUpdateStore store, FlagState flags, string command)
    {
        var identity = ReadIdentity(store);
        // A missing, empty or unparsable identity file stops both commands before anything is
        // rendered or written.
        if (identity == null) return Deny(store, "invalid_usage", "/identity", flags.Json, command);

        var templateId = flags.Id ?? identity.Value.TemplateId;
        // An `--id` flag overrides the id from the identity file, and either one must be in
        // `DramenexExtTemplates.Ids`.
        if (!KnownTemplateIds.Contains(templateId!)) return Deny(store, "unknown_template", "/flags/id", flags.Json, command);

        var fromVersion = flags.From ?? identity.Value.TemplateVersion;
        var toVersion = flags.To ?? ToVersion;
        var dryRun = command == "diff" || flags.DryRun;

        var composeState = ComposeView(store);
        var projectBefore = ProjectFiles(store);
        var baseline = RenderTemplateFiles(templateId!, fromVersion!);
        var staged = RenderTemplateFiles(templateId!, toVersion!);
        // Staging is rewritten even for `diff` and `--dry-run`. Only the project subtree is left
        // untouched on those paths.
        WriteStaging(store, staged);
        var plan = PlanUpdate(projectBefore, baseline, staged, identity.Value);
        // Nothing has been written to the project yet, so this compares the starting files with
        // themselves and reports whether custom files are present unchanged.
        var custom = CustomStillPresent(projectBefore, ProjectFiles(store), plan);
        // The digest is SHA-256 over the canonical JSON of the relative project map, so it depends
        // only on project paths and contents, not on staging or backup entries.
        var basePayload = BuildPayload(store, flags, command, new PayloadState(composeState, custom,
            Digest(DramenexExtCli.CanonicalJson(FilesObject(RelativeProjectMap(projectBefore)))),
            dryRun, fromVersion!, identity.Value, flags.PackageId ?? PackageId, plan, true, templateId!, toVersion!, false));

        if (dryRun) return Succeed(store, flags, basePayload, HumanLine(command, templateId!, fromVersion!, toVersion!, true), command);

        // The backup is taken before the conflict check so that the conflict path and the
        // custom-file failure path can both restore from it.
        WriteBackup(store, projectBefore);
        // With conflicts and no `--resolve`, the project is restored and re-compared to fill
        // `projectUnchanged`. The full update payload is then rewritten as a failure, keeping the
        // diff so the caller can see which files conflict.
        if (plan.Conflicts.Count > 0 && !flags.Resolve)
        {
            RestoreFromBackup(store);
            var unchanged = SameFiles(projectBefore, ProjectFiles(store));
            var conflictDoc = BuildPayload(store, flags, command, new PayloadState(ComposeView(store),
                CustomStillPresent(projectBefore, ProjectFiles(store), plan),
                Digest(DramenexExtCli.CanonicalJson(FilesObject(RelativeProjectMap(ProjectFiles(store))))),
                false, fromVersion!, identity.Value, flags.PackageId ?? PackageId, plan, unchanged,
                templateId!, toVersion!, false));
            conflictDoc["code"] = "conflict_unresolved";
            conflictDoc["exitCode"] = ExitCodes["conflict_unresolved"];
            conflictDoc["message"] = ConflictMessage(plan);
            conflictDoc["ok"] = false;
            conflictDoc["pointer"] = "/diff/conflicts";
            conflictDoc["status"] = "failed";
            // Passing `conflictDoc` as the extra document makes `Deny` emit it instead of its
            // generic diagnostic.
            return Deny(store, "conflict_unresolved", "/diff/conflicts", flags.Json, command, null, conflictDoc);
        }

        // The plan is applied only after the conflict check, so writes happen only with no
        // conflicts or with `--resolve`.
        ApplyPlan(store, staged, plan, flags.Resolve);
        var after = ProjectFiles(store);
        var customAfter = CustomStillPresent(projectBefore, after, plan);
        // If any custom file changed or vanished during apply, the project is rolled back and the
        // result is an `invalid_usage` failure that points at `/custom`.
        if (!customAfter)
        {
            RestoreFromBackup(store);
            var failDoc = BuildPayload(store, flags, command, new PayloadState(ComposeView(store),
                true,
                Digest(DramenexExtCli.CanonicalJson(FilesObject(RelativeProjectMap(ProjectFiles(store))))),
                false, fromVersion!, ReadIdentity(store) ?? identity.Value, flags.PackageId ?? PackageId, plan, true,
                templateId!, toVersion!, false));
            failDoc["code"] = "invalid_usage";
            failDoc["exitCode"] = ExitCodes["invalid_usage"];
            failDoc["ok"] = false;
            failDoc["pointer"] = "/custom";
            failDoc["status"] = "failed";
            return Deny(store, "invalid_usage", "/custom", flags.Json, command, null, failDoc);
        }

        // `written` is true only when the project tree really differs. For example, an update to
        // the version already installed leaves the files equal, so `written` is false and
        // `applied` stays empty.
        var written = !SameFiles(projectBefore, after);
        // The identity is re-read after apply, so the payload shows the identity file just written
        // by the new template.
        var parsedView = ReadIdentity(store) ?? identity.Value;
        return Succeed(store, flags, BuildPayload(store, flags, command, new PayloadState(ComposeView(store),
            customAfter, Digest(DramenexExtCli.CanonicalJson(FilesObject(RelativeProjectMap(after)))),
            false, fromVersion!, parsedView, flags.PackageId ?? PackageId, plan, !written, templateId!, toVersion!, written)),
            HumanLine(command, templateId!, fromVersion!, toVersion!, false), command);
    }

    private static JsonObject BuildPayload(
        DramenexExtTemplateUpdateStore store,
        FlagState flags,
        string command,
        PayloadState state)
    {
        // Files are listed as applied only for a real write. Conflict paths are included only with
        // `--resolve`, and the list is sorted ordinally.
        var applied = new List<string>();
        if (!state.DryRun && state.Written)
        {
            applied.AddRange(state.Plan.Added);
            applied.AddRange(state.Plan.Changed);
            if (flags.Resolve) applied.AddRange(state.Plan.Conflicts.Select(item => item.Path));
            applied.Sort(StringComparer.Ordinal);
        }

        return new JsonObject
        {
            ["applied"] = ToArray(applied),
            ["backup"] = BackupPrefix,
            ["command"] = command,
            ["compose"] = state.Compose,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["customPreserved"] = state.CustomPreserved,
            ["digest"] = state.Digest,
            ["diff"] = new JsonObject
            {
                ["semantic"] = new JsonObject
                {
                    ["added"] = ToArray(state.Plan.Added),
                    ["changed"] = ToArray(state.Plan.Changed),
                    ["conflicts"] = ConflictsArray(state.Plan.Conflicts),
                    ["custom"] = ToArray(state.Plan.Custom),
                    ["fromVersion"] = state.FromVersion,
                    ["owned"] = ToArray(state.Plan.Owned),
                    ["removed"] = ToArray(state.Plan.Removed),
                    ["templateId"] = state.TemplateId,
                    ["toVersion"] = state.ToVersion,
                },
                ["text"] = state.Plan.Text,
            },
            ["documentKind"] = DocumentKind,
            ["dryRun"] = state.DryRun,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["fromVersion"] = state.FromVersion,
            ["identity"] = new JsonObject
            {
                ["ownedFiles"] = ToArray(state.Identity.OwnedFiles),
                ["templateId"] = state.Identity.TemplateId,
                ["templateVersion"] = state.Identity.TemplateVersion,
            },
            ["kind"] = Kind,
            ["ok"] = true,
            ["packageId"] = state.PackageId,
            ["paths"] = new JsonObject { ["backup"] = BackupPrefix, ["project"] = Prefix, ["staging"] = StagingPrefix },
            ["previewLabeledStable"] = false,
            ["projectUnchanged"] = state.ProjectUnchanged,
            ["spawn"] = false,
            ["staging"] = StagingPrefix,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["templateId"] = state.TemplateId,
            ["toVersion"] = state.ToVersion,
            ["tree"] = Prefix,
            ["written"] = state.Written,
        };
    }

    /// <summary>
    /// This is a three-way comparison between the current file, the baseline rendered at the from
    /// version and the staged file rendered at the to version. For README.md going from 1.0.0 to
    /// 1.1.0, an untouched current file equals the baseline and goes to `changed`. An author-edited
    /// README matches neither and becomes an `owned-modified` conflict.
    /// </summary>
    private static UpdatePlan PlanUpdate(
        Dictionary<string, string> projectFiles,
        Dictionary<string, string> baseline,
        Dictionary<string, string> staged,
        Identity identity)
    {
        var project = RelativeProjectMap(projectFiles);
        // An identity file with an empty owned list falls back to the baseline's file names.
        var oldOwned = identity.OwnedFiles.Count > 0 ? identity.OwnedFiles : baseline.Keys.ToList();
        var newOwned = staged.Keys.OrderBy(key => key, StringComparer.Ordinal).ToList();
        var ownedSet = new HashSet<string>(newOwned, StringComparer.Ordinal);
        var oldSet = new HashSet<string>(oldOwned, StringComparer.Ordinal);
        var added = new List<string>();
        var changed = new List<string>();
        var removed = new List<string>();
        var conflicts = new List<Conflict>();
        // Custom files are project paths that are in neither the old nor the new owned set. They
        // are never written, and `CustomStillPresent` checks them after apply.
        var custom = project.Keys.Where(path => !oldSet.Contains(path) && !ownedSet.Contains(path))
            .OrderBy(path => path, StringComparer.Ordinal).ToList();

        foreach (var path in newOwned)
        {
            staged.TryGetValue(path, out var newContent);
            project.TryGetValue(path, out var current);
            baseline.TryGetValue(path, out var before);
            // A newly owned path missing from the project is added, even if it was owned before
            // and the author deleted it.
            if (!project.ContainsKey(path))
            {
                added.Add(path);
                continue;
            }
            if (current == newContent) continue;
            // When the template did not change a file between versions, any author edit is kept
            // and nothing is reported.
            if (before == newContent) continue;
            if (current == before) changed.Add(path);
            else conflicts.Add(new Conflict(path, "owned-modified"));
        }

        // Paths the new template no longer owns are removed only when they still match their
        // baseline content. Otherwise they become conflicts. A path with no baseline content
        // compares against null and lands in conflicts.
        foreach (var path in oldOwned.OrderBy(item => item, StringComparer.Ordinal))
        {
            if (ownedSet.Contains(path) || !project.ContainsKey(path)) continue;
            if (project[path] == (baseline.TryGetValue(path, out var before) ? before : null)) removed.Add(path);
            else conflicts.Add(new Conflict(path, "owned-modified"));
        }

        // A text diff is built for each affected path once, in ordinal order. A removed path has
        // no staged content, so its diff shows only `-` lines.
        var textParts = new List<string>();
        foreach (var path in added.Concat(changed).Concat(removed).Concat(conflicts.Select(item => item.Path)).Distinct()
                     .OrderBy(item => item, StringComparer.Ordinal))
        {
            project.TryGetValue(path, out var before);
            staged.TryGetValue(path, out var after);
            var diff = FileTextDiff(path, before, after);
            if (diff.Length > 0) textParts.Add(diff);
        }

        // Conflicts are sorted by path, so `ConflictMessage` names the ordinally first conflicting
        // file.
        conflicts.Sort((left, right) => string.CompareOrdinal(left.Path, right.Path));
        return new UpdatePlan
        {
            Added = added,
            Changed = changed,
            Conflicts = conflicts,
            Custom = custom,
            Owned = newOwned,
            Removed = removed,
            Text = string.Join("", textParts),
        };
    }

    /// <summary>
    /// Only paths with staged content are written. A conflict on a path the new template no longer
    /// owns therefore keeps its current content even under `--resolve`, and removed paths are
    /// deleted.
    /// </summary>
    private static void ApplyPlan(DramenexExtTemplateUpdateStore store, Dictionary<string, string> staged, UpdatePlan plan, bool resolve)
    {
        var pathsToWrite = new HashSet<string>(plan.Added.Concat(plan.Changed), StringComparer.Ordinal);
        if (resolve)
        {
            foreach (var conflict in plan.Conflicts) pathsToWrite.Add(conflict.Path);
        }
        foreach (var path in pathsToWrite)
        {
            if (staged.TryGetValue(path, out var content)) store.Files[Root(path)] = content;
        }
        foreach (var path in plan.Removed) store.Files.Remove(Root(path));
    }

    /// <summary>
    /// Previous staging entries are cleared first, so files from an earlier target version do not
    /// linger beside the new ones.
    /// </summary>
    private static void WriteStaging(DramenexExtTemplateUpdateStore store, Dictionary<string, string> files)
    {
        foreach (var path in store.Files.Keys.Where(path => path.StartsWith(StagingPrefix, StringComparison.Ordinal)).ToArray())
            store.Files.Remove(path);
        foreach (var (relative, content) in files)
            store.Files[StagingPrefix + relative] = content;
    }

    /// <summary>
    /// Backups are stored under `BackupPrefix` by project-relative path. Old backup entries are
    /// cleared first, so a restore never brings back files from an earlier snapshot.
    /// </summary>
    private static void WriteBackup(DramenexExtTemplateUpdateStore store, Dictionary<string, string> snapshot)
    {
        foreach (var path in store.Files.Keys.Where(path => path.StartsWith(BackupPrefix, StringComparison.Ordinal)).ToArray())
            store.Files.Remove(path);
        foreach (var (key, content) in snapshot)
        {
            var relative = ProjectRelative(key);
            if (relative != null) store.Files[BackupPrefix + relative] = content;
        }
    }

    /// <summary>
    /// Backup contents are collected before every project file is deleted, which also removes files
    /// the update added. The backup is then copied back. The backup subtree itself is kept.
    /// </summary>
    private static void RestoreFromBackup(DramenexExtTemplateUpdateStore store)
    {
        var restored = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, content) in store.Files)
        {
            if (key.StartsWith(BackupPrefix, StringComparison.Ordinal))
                restored[Root(key[BackupPrefix.Length..])] = content;
        }
        foreach (var path in store.Files.Keys.Where(path => ProjectRelative(path) != null).ToArray())
            store.Files.Remove(path);
        foreach (var (key, content) in restored) store.Files[key] = content;
    }

    /// <summary>
    /// The output depends only on the template id and version, so rendering the from and to
    /// versions gives the baseline and the target for the comparison. The changelog text is the
    /// same for every version that includes it.
    /// </summary>
    private static Dictionary<string, string> RenderTemplateFiles(string templateId, string version)
    {
        var owned = OwnedFilesFor(version);
        var files = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["LICENSE"] = "MIT\n",
            ["README.md"] = ReadmeFor(templateId, version),
            ["dramenex.extension.json"] = DramenexExtCli.CanonicalJson(ExtensionDocument(templateId, version)) + "\n",
            ["lock.json"] = DramenexExtCli.CanonicalJson(LockDocument(templateId, version)) + "\n",
            [IdentityRel] = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["ownedFiles"] = ToArray(owned),
                ["templateId"] = templateId,
                ["templateVersion"] = version,
            }) + "\n",
        };
        if (owned.Contains("docs/CHANGELOG.md"))
        {
            files["docs/CHANGELOG.md"] = "# Changelog\n\n## 1.1.0\n\nOwned-file template improvements.\n";
        }
        return files;
    }

    /// <summary>
    /// Any version other than `FromVersion` adds the changelog. With ordinal sorting the identity
    /// path comes first, because `.` sorts before capital letters, and `docs/CHANGELOG.md` comes
    /// before `dramenex.extension.json`.
    /// </summary>
    private static List<string> OwnedFilesFor(string version)
    {
        var files = new List<string>
        {
            IdentityRel,
            "LICENSE",
            "README.md",
            "dramenex.extension.json",
            "lock.json",
        };
        if (version != FromVersion) files.Add("docs/CHANGELOG.md");
        files.Sort(StringComparer.Ordinal);
        return files;
    }

    /// <summary>
    /// The two README texts differ, so an update from `FromVersion` to any other version always
    /// changes README.md.
    /// </summary>
    private static string ReadmeFor(string templateId, string version) => version == FromVersion
        ? $"# Notes skill\n\nGenerated by {templateId}@{version}.\n"
        : $"# Notes skill\n\nGenerated by {templateId}@{version}.\n\nTemplate updates apply owned files only and preserve author code.\n";

    /// <summary>
    /// The package id here is always the `PackageId` constant. The `--package-id` flag only changes
    /// the `packageId` field of the payload.
    /// </summary>
    private static JsonObject ExtensionDocument(string templateId, string version) => new()
    {
        ["compatibility"] = "contract-only",
        ["id"] = PackageId,
        ["kind"] = "skills",
        ["templateId"] = templateId,
        ["templateVersion"] = version,
    };

    private static JsonObject LockDocument(string templateId, string version) => new()
    {
        ["contract"] = Contract,
        ["contractVersion"] = ContractVersion,
        ["requiresRuntime"] = false,
        ["templateId"] = templateId,
        ["templateVersion"] = version,
    };

    /// <summary>
    /// Returns null when the identity file is missing, empty or not valid JSON, which makes
    /// `RunDiffOrUpdate` deny with `/identity`. Missing id or version fields fall back to the
    /// defaults, and non-null string entries of `ownedFiles` are kept.
    /// </summary>
    private static Identity? ReadIdentity(DramenexExtTemplateUpdateStore store)
    {
        if (!store.Files.TryGetValue(Root(IdentityRel), out var raw) || string.IsNullOrEmpty(raw)) return null;
        try
        {
            using var document = JsonDocument.Parse(raw);
            var owned = new List<string>();
            if (document.RootElement.TryGetProperty("ownedFiles", out var ownedElement) && ownedElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in ownedElement.EnumerateArray())
                {
                    var value = item.GetString();
                    if (value != null) owned.Add(value);
                }
            }
            return new Identity(
                document.RootElement.TryGetProperty("templateId", out var id) ? id.GetString() ?? DefaultId : DefaultId,
                document.RootElement.TryGetProperty("templateVersion", out var version) ? version.GetString() ?? FromVersion : FromVersion,
                owned);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The sibling CLI snapshot is captured once per store by `??=`, so those models run on the
    /// first diff or update and their results are reused afterwards. Each field keeps its default
    /// unless the snapshot JSON provides a string for it.
    /// </summary>
    private static JsonObject ComposeView(DramenexExtTemplateUpdateStore store)
    {
        var snapshot = store.ComposeSnapshot ??= CaptureCompose(store);

        var compatBase = "stable";
        var rustShipping = "contract-only";
        var rustProfile = "compat";
        var pythonSupport = "preview";
        var pythonStable = false;
        var previewLabeled = false;
        if (snapshot.CompatPolicy.Json is { ValueKind: JsonValueKind.Object } compat)
        {
            if (compat.TryGetProperty("previewLabeledStable", out var previewLabel))
                previewLabeled = previewLabel.ValueKind == JsonValueKind.True;
            if (compat.TryGetProperty("languages", out var languages))
            {
                if (languages.TryGetProperty("rust", out var rust))
                {
                    compatBase = rust.TryGetProperty("support", out var base0) ? base0.GetString() ?? compatBase : compatBase;
                    rustShipping = rust.TryGetProperty("shipping", out var shipping) ? shipping.GetString() ?? rustShipping : rustShipping;
                    rustProfile = rust.TryGetProperty("profile", out var profile) ? profile.GetString() ?? rustProfile : rustProfile;
                }
                if (languages.TryGetProperty("python", out var python))
                {
                    pythonSupport = python.TryGetProperty("support", out var support) ? support.GetString() ?? pythonSupport : pythonSupport;
                    // Python counts as labeled stable only when `labeledStable` is the literal
                    // JSON `true`.
                    pythonStable = python.TryGetProperty("labeledStable", out var labeled) && labeled.ValueKind == JsonValueKind.True;
                }
            }
        }

        var templateIds = ToArray(DramenexExtTemplates.Ids);
        var defaultId = DefaultId;
        var defaultVersion = FromVersion;
        // The template help result replaces the static id list only when it carries an `ids`
        // array. Otherwise the ids from `DramenexExtTemplates` are used.
        if (snapshot.TemplateHelp.Json is { ValueKind: JsonValueKind.Object } help && help.TryGetProperty("ids", out var ids) && ids.ValueKind == JsonValueKind.Array)
        {
            templateIds = new JsonArray();
            foreach (var id in ids.EnumerateArray()) templateIds.Add(id.GetString());
        }
        if (snapshot.TemplateScaffold.Json is { ValueKind: JsonValueKind.Object } scaffold)
        {
            if (scaffold.TryGetProperty("templateId", out var sid)) defaultId = sid.GetString() ?? defaultId;
            if (scaffold.TryGetProperty("templateVersion", out var sv)) defaultVersion = sv.GetString() ?? defaultVersion;
        }

        return new JsonObject
        {
            ["build"] = Probe(snapshot.BuildHelp),
            ["cli"] = new JsonObject
            {
                ["inspect"] = Probe(snapshot.Inspect),
                ["new"] = Probe(snapshot.New),
                ["profile"] = Probe(snapshot.Profile),
            },
            ["compat"] = new JsonObject
            {
                ["previewLabeledStable"] = previewLabeled,
                ["python"] = new JsonObject { ["labeledStable"] = pythonStable, ["support"] = pythonSupport },
                ["rust"] = new JsonObject
                {
                    ["profile"] = rustProfile,
                    ["shipping"] = rustShipping,
                    ["support"] = compatBase,
                },
            },
            ["templates"] = new JsonObject
            {
                ["help"] = Probe(snapshot.TemplateHelp),
                ["ids"] = templateIds,
                ["scaffold"] = Probe(snapshot.TemplateScaffold, new JsonObject
                {
                    ["templateId"] = defaultId,
                    ["templateVersion"] = defaultVersion,
                }),
                ["version"] = FromVersion,
            },
        };
    }

    /// <summary>
    /// Runs the sibling CLI models with fixed arguments. `ComposeView` reads their code, exit code
    /// and OK flag through `Probe`, plus selected JSON fields.
    /// </summary>
    private static DramenexExtTemplateUpdateComposeSnapshot CaptureCompose(DramenexExtTemplateUpdateStore store)
    {
        return new DramenexExtTemplateUpdateComposeSnapshot
        {
            New = store.Cli.Run(new[] { "new" }),
            Inspect = store.Cli.Run(new[] { "inspect" }),
            Profile = store.Cli.Run(new[] { "profile" }),
            TemplateHelp = store.Templates.Run(new[] { "--json", "help" }),
            TemplateScaffold = store.Templates.Run(new[] { "--json", "template", "scaffold", "--id", DefaultId, "--dry-run" }),
            BuildHelp = store.Build.Run(new[] { "--json", "help" }),
            CompatPolicy = store.Compat.Run(new[] { "--json", "policy" }),
        };
    }

    /// <summary>
    /// When `extra` is given, that object is changed in place and returned with the three probe
    /// fields added.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult result, JsonObject? extra = null)
    {
        var node = extra ?? new JsonObject();
        node["code"] = JsonString(result.Code);
        node["exitCode"] = result.ExitCode;
        node["ok"] = result.Ok;
        return node;
    }

    private static JsonObject HelpDocument(DramenexExtTemplateUpdateStore store) => new()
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
        ["paths"] = new JsonObject { ["backup"] = BackupPrefix, ["project"] = Prefix, ["staging"] = StagingPrefix },
        ["previewLabeledStable"] = false,
        ["spawn"] = false,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store),
    };

    /// <summary>
    /// Tokens are read left to right. `--` sends the rest straight to positionals. `--name` and
    /// `--name=value` are long flags. Two-character tokens starting with `-` are short flags. Other
    /// tokens starting with `-` are unknown flags, and the remaining tokens are scanned and kept as
    /// positionals.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var token = argv[index];
            if (token == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                var eq = token.IndexOf('=');
                var name = eq == -1 ? token : token[..eq];
                var inline = eq == -1 ? null : token[(eq + 1)..];
                if (!LongFlags.TryGetValue(name, out var spec))
                    return Fail("unknown_flag", "/flags", flags, CommandOf(positionals), SafeFlag.IsMatch(name) ? name : null);
                if (spec.Boolean)
                {
                    if (inline != null) return Fail("unknown_flag", "/flags", flags, CommandOf(positionals), SafeFlag.IsMatch(name) ? name : null);
                    SetFlag(ref flags, spec.Key, true, null);
                }
                else
                {
                    // A value flag takes its inline value, or else consumes the next token. A
                    // missing value, or one starting with `-` (as in `--id --json`), is
                    // `invalid_usage`.
                    var value = inline ?? (index + 1 < argv.Length ? argv[++index] : null);
                    if (value == null || value.StartsWith('-')) return Fail("invalid_usage", "/flags", flags, CommandOf(positionals));
                    // Values are scanned again here so that a bad flag value reports the `/flags`
                    // pointer.
                    var scan = ScanText(value);
                    if (scan != null) return Fail(scan, "/flags", flags, CommandOf(positionals));
                    SetFlag(ref flags, spec.Key, false, value);
                }
            }
            else if (token.StartsWith('-') && token.Length == 2)
            {
                if (!ShortFlags.TryGetValue(token, out var key))
                    return Fail("unknown_flag", "/flags", flags, CommandOf(positionals), SafeShort.IsMatch(token) ? token : null);
                SetFlag(ref flags, key, true, null);
            }
            else
            {
                // This catches a lone `-` and longer single-dash tokens such as `-hj`.
                if (token.StartsWith('-')) return Fail("unknown_flag", "/flags", flags, CommandOf(positionals));
                var scan = ScanText(token);
                if (scan != null) return Fail(scan, "/argv", flags, CommandOf(positionals));
                positionals.Add(token);
            }
        }

        string? command;
        // Both `template-update diff` and bare `diff` work. `template-update` alone means help,
        // and extra positionals such as `template-update diff x` are `invalid_usage`.
        if (positionals.Count > 0 && positionals[0] == "template-update")
        {
            if (positionals.Count > 2) return Fail("invalid_usage", "/argv", flags, CommandOf(positionals));
            command = positionals.Count > 1 ? positionals[1] : "help";
        }
        else
        {
            if (positionals.Count > 1) return Fail("invalid_usage", "/argv", flags, CommandOf(positionals));
            command = positionals.Count > 0 ? positionals[0] : null;
        }
        // An unknown command name is reported, and echoed only if it has the safe command shape.
        if (command != null && !KnownCommands.Contains(command))
            return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null);
        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Gives a best-effort command name for diagnostics while parsing is still under way, using the
    /// same `template-update` prefix rule as the final command choice.
    /// </summary>
    private static string? CommandOf(List<string> positionals)
    {
        if (positionals.Count > 0 && positionals[0] == "template-update")
            return positionals.Count > 1 ? positionals[1] : null;
        return positionals.FirstOrDefault();
    }

    /// <summary>
    /// Repeating a value flag keeps the last value, and unknown keys are ignored.
    /// </summary>
    private static void SetFlag(ref FlagState flags, string key, bool boolean, string? value)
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
            case "resolve": flags.Resolve = true; break;
            case "contractVersion": flags.ContractVersion = value; break;
            case "id": flags.Id = value; break;
            case "from": flags.From = value; break;
            case "to": flags.To = value; break;
            case "project": flags.Project = value; break;
            case "packageId": flags.PackageId = value; break;
        }
    }

    private static Parsed Fail(string code, string pointer, FlagState flags, string? command, string? flag = null)
        => new(false, code, pointer, flags, command, flag);

    /// <summary>
    /// The payload is serialized canonically and parsed back into a cloned element, so the JSON
    /// view outlives the disposed document and matches the stdout text. JSON mode prints that text,
    /// quiet mode prints nothing, and the verbose line goes to stderr only in human, non-quiet
    /// mode.
    /// </summary>
    private static DramenexExtCliResult Succeed(
        DramenexExtTemplateUpdateStore store,
        FlagState flags,
        JsonObject document,
        string humanStdout,
        string command)
    {
        var text = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(text);
        var view = parsed.RootElement.Clone();
        var jsonMode = flags.Json;
        var stdout = jsonMode ? text + "\n" : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        var stderr = !jsonMode && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
            : "";
        return Seal(new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, view, jsonMode, null, store.Storage, view), store);
    }

    /// <summary>
    /// The status is `cancelled` only for the cancellation code and `failed` for every other code.
    /// An `extra` document replaces the generic diagnostic entirely, while the status line, code
    /// and exit code still come from `code`.
    /// </summary>
    private static DramenexExtCliResult Deny(
        DramenexExtTemplateUpdateStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null,
        JsonObject? extra = null)
    {
        var exitCode = ExitCodeFor(code);
        var status = code == "cancelled" ? "cancelled" : "failed";
        var document = extra ?? new JsonObject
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
        var text = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(text);
        var view = parsed.RootElement.Clone();
        // In JSON mode the diagnostic goes to stdout with empty stderr. Otherwise only
        // "dramenex-ext: <code>" goes to stderr.
        return Seal(new DramenexExtCliResult(
            false,
            status,
            code,
            exitCode,
            command,
            jsonMode ? text + "\n" : "",
            jsonMode ? "" : $"dramenex-ext: {code}\n",
            view,
            jsonMode,
            pointer,
            store.Storage,
            view), store);
    }

    /// <summary>
    /// The combined stdout, stderr and canonical JSON are checked with both the shared CLI
    /// sensitivity check and `ScanText`. A hit replaces the whole result with a `secret_in_cli`
    /// diagnostic that has empty stdout even in JSON mode and no final JSON view, keeping only the
    /// command and JSON mode.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtTemplateUpdateStore store)
    {
        var evidence = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}";
        if (!DramenexExtCli.GuestViewExposesSensitiveMaterial(evidence) && ScanText(evidence) == null) return result;
        var diagnostic = DramenexExtCli.CanonicalJson(new JsonObject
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
        using var parsed = JsonDocument.Parse(diagnostic);
        var view = parsed.RootElement.Clone();
        return new DramenexExtCliResult(false, "failed", "secret_in_cli", ExitCodes["secret_in_cli"], result.Command, "",
            "dramenex-ext: secret_in_cli\n", view, result.JsonMode, "/argv", store.Storage, null);
    }

    /// <summary>
    /// Both fields reflect the same stored opt-in, which is off unless `--telemetry` was given.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtTemplateUpdateStore store) => new()
    {
        ["enabled"] = store.TelemetryOptIn,
        ["optIn"] = store.TelemetryOptIn,
    };

    /// <summary>
    /// For example, `cancelled` maps to 130 from the local table, and a code found in neither table
    /// maps to 1.
    /// </summary>
    private static int ExitCodeFor(string code)
        => ExitCodes.TryGetValue(code, out var exit) ? exit
            : DramenexExtCli.ExitCodes.TryGetValue(code, out var inherited) ? inherited
            : 1;

    /// <summary>
    /// This is a raw check over all tokens, so a `--json` after `--` still turns on JSON mode for
    /// the early denials.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv)
        => argv.Contains("--json") || argv.Contains("-j");

    /// <summary>
    /// Returns the code for the first token that fails, checking tokens in order.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var bad = ScanText(value);
            if (bad != null) return bad;
        }
        return null;
    }

    /// <summary>
    /// Secret material is checked before private tokens, and private tokens before host paths. A
    /// value that matches several patterns therefore reports `secret_in_cli`. Null or empty values
    /// always pass.
    /// </summary>
    private static string? ScanText(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        if (value.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(value)) return "secret_in_cli";
        if (value.Contains(PrivateTokenCanary, StringComparison.Ordinal) || PrivateToken.IsMatch(value)) return "private_token_forbidden";
        if (value.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(value)) return "host_path_forbidden";
        return null;
    }

    private static bool LooksLikeHostPath(string value)
    {
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return false;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    /// <summary>
    /// Removes `Prefix` from each key and leaves out staging and backup entries, giving maps keyed
    /// like the rendered template files.
    /// </summary>
    private static Dictionary<string, string> RelativeProjectMap(Dictionary<string, string> files)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in files)
        {
            var relative = ProjectRelative(key);
            if (relative != null) result[relative] = value;
        }
        return result;
    }

    /// <summary>
    /// Keys are added in ordinal order, so the canonical JSON, and the digest taken from it, is the
    /// same for equal file sets.
    /// </summary>
    private static JsonObject FilesObject(Dictionary<string, string> files)
    {
        var node = new JsonObject();
        foreach (var key in files.Keys.OrderBy(key => key, StringComparer.Ordinal)) node[key] = files[key];
        return node;
    }

    /// <summary>
    /// Two maps count as the same when their relative paths and contents match, whatever the key
    /// order or any staging or backup keys.
    /// </summary>
    private static bool SameFiles(Dictionary<string, string> left, Dictionary<string, string> right)
        => DramenexExtCli.CanonicalJson(FilesObject(RelativeProjectMap(left)))
           == DramenexExtCli.CanonicalJson(FilesObject(RelativeProjectMap(right)));

    /// <summary>
    /// Only files listed in `plan.Custom` are compared. A custom file absent both before and after
    /// counts as preserved, while a deleted or edited one fails the check.
    /// </summary>
    private static bool CustomStillPresent(Dictionary<string, string> before, Dictionary<string, string> after, UpdatePlan plan)
    {
        foreach (var relative in plan.Custom)
        {
            var key = Root(relative);
            before.TryGetValue(key, out var beforeValue);
            after.TryGetValue(key, out var afterValue);
            if (afterValue != beforeValue) return false;
        }
        return true;
    }

    /// <summary>
    /// Whole files are diffed, not individual lines: every old line is printed with `-` and then
    /// every new line with `+`. For example, before `a\nb\n` and after `a\nc\n` give the header
    /// followed by `-a`, `-b`, `+a`, `+c`.
    /// </summary>
    private static string FileTextDiff(string path, string? before, string? after)
    {
        if (before == after) return "";
        var parts = new List<string> { $"--- a/{path}\n+++ b/{path}\n" };
        var beforeLines = LinesOf(before);
        var afterLines = LinesOf(after);
        var diff = new List<string>();
        if (beforeLines != null) foreach (var line in beforeLines) diff.Add("-" + line);
        if (afterLines != null) foreach (var line in afterLines) diff.Add("+" + line);
        parts[0] += string.Join('\n', diff) + "\n";
        return string.Join("", parts);
    }

    /// <summary>
    /// Null means the file is absent and yields no lines, while an empty string yields an empty
    /// list. A trailing newline does not produce an empty last line, so `"x\n"` becomes `["x"]`.
    /// </summary>
    private static List<string>? LinesOf(string? value)
    {
        if (value == null) return null;
        if (value.Length == 0) return new List<string>();
        var parts = value.Split('\n').ToList();
        if (parts.Count > 0 && parts[^1].Length == 0) parts.RemoveAt(parts.Count - 1);
        return parts;
    }

    /// <summary>
    /// Produces `sha256:` followed by 64 lowercase hex digits of the UTF-8 bytes.
    /// </summary>
    private static string Digest(string content)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(content));
        return "sha256:" + Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string ConflictMessage(UpdatePlan plan)
    {
        // The fallback name is used only when there are no conflicts. The conflict path calls this
        // only when there is at least one.
        var first = plan.Conflicts.Count > 0 ? plan.Conflicts[0].Path : "owned-file";
        return $"Owned file {first} was modified and the new template also changes it. Re-run with --resolve.";
    }

    /// <summary>
    /// `diff` always gets its own line. For `update`, the dry-run flag picks between the dry-run
    /// line and the updated line.
    /// </summary>
    private static string HumanLine(string command, string templateId, string fromVersion, string toVersion, bool dryRun)
    {
        if (command == "diff") return $"dramenex-ext template-update: diff {templateId} {fromVersion} -> {toVersion}\n";
        return dryRun
            ? $"dramenex-ext template-update: dry-run {templateId} {fromVersion} -> {toVersion}\n"
            : $"dramenex-ext template-update: updated {templateId} {fromVersion} -> {toVersion}\n";
    }

    private static JsonArray ConflictsArray(IEnumerable<Conflict> conflicts)
    {
        var array = new JsonArray();
        foreach (var item in conflicts)
            array.Add(new JsonObject { ["path"] = item.Path, ["reason"] = item.Reason });
        return array;
    }

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var item in values) array.Add(item);
        return array;
    }

    /// <summary>
    /// Returns a JSON null node for a null string, so diagnostics write `null` rather than leaving
    /// the property out.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value == null ? null : JsonValue.Create(value);

    /// <summary>
    /// Holds the parser's outcome. On failure the code, pointer and flag are set, and the flag
    /// state is kept so `Execute` can honor `--json` seen before the error.
    /// </summary>
    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState FlagState,
        string? Command,
        string? Flag);

    /// <summary>
    /// `OwnedFiles` may be empty, and `PlanUpdate` then uses the baseline's files as the old owned
    /// set.
    /// </summary>
    private readonly record struct Identity(string TemplateId, string TemplateVersion, List<string> OwnedFiles);
    private readonly record struct Conflict(string Path, string Reason);

    /// <summary>
    /// `Owned` and `Removed` are in ordinal order, and so are `Added` and `Changed` because they
    /// follow the sorted new owned list. `Custom` and `Conflicts` are sorted too, and `Text` is the
    /// joined per-file diffs.
    /// </summary>
    private sealed class UpdatePlan
    {
        public List<string> Added { get; set; } = new();
        public List<string> Changed { get; set; } = new();
        public List<Conflict> Conflicts { get; set; } = new();
        public List<string> Custom { get; set; } = new();
        public List<string> Owned { get; set; } = new();
        public List<string> Removed { get; set; } = new();
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// Groups the values that differ between the dry-run, conflict, rollback and success payloads,
    /// so `BuildPayload` builds one shape for all of them.
    /// </summary>
    private readonly record struct PayloadState(
        JsonObject Compose,
        bool CustomPreserved,
        string Digest,
        bool DryRun,
        string FromVersion,
        Identity Identity,
        string PackageId,
        UpdatePlan Plan,
        bool ProjectUnchanged,
        string TemplateId,
        string ToVersion,
        bool Written);

    /// <summary>
    /// A mutable struct passed by `ref` to `SetFlag` so that changes persist in the loop. `Parsed`
    /// stores a copy, which holds the flags as they were when parsing stopped.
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
        public bool Resolve;
        public string? ContractVersion;
        public string? Id;
        public string? From;
        public string? To;
        public string? Project;
        public string? PackageId;
    }
}
