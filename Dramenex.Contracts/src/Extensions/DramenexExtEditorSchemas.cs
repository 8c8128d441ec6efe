/*
 * Runs an in-memory "editor-schemas" command and publishes editor schema documents into a
 * caller-supplied store. Run and ApplyDocument both reach Execute, which scans every raw argument
 * for secrets, private tokens and host paths, then checks cancellation, storage, flag parsing, the
 * quiet/verbose conflict, the contract version and the network setting, and only then dispatches
 * to help or PublishEditorSchemas. Publishing resolves a project from the store's Build or Doctor
 * project maps, scans its fields, runs check, schema and wit through the store's helpers, and
 * writes five canonical JSON files into store.Files under the project's editor root. Every outcome
 * is built by Succeed or Deny and then passed through Seal, which rescans the final stdout, stderr
 * and JSON and turns any hit into a secret_in_cli denial. The store is shared state: each Run
 * appends to a bounded Invocations log, and the telemetry flags change TelemetryOptIn for later
 * calls.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>Deterministic dramenex-ext editor-schemas cache contract (static host data only).</summary>
public static class DramenexExtEditorSchemas
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-editor-schemas";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText returns secret_in_cli for any value that contains this exact string, in addition to
    /// values matched by the SecretMaterial pattern.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4502canaryNEVER";
    /// <summary>
    /// ScanText returns host_path_forbidden for any value that contains this exact string, even
    /// when LooksLikeHostPath would not match it.
    /// </summary>
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    /// <summary>
    /// ScanText returns private_token_forbidden for any value that contains this exact string,
    /// alongside the PrivateToken pattern.
    /// </summary>
    public const string PrivateTokenCanary = "ntcmd_dramenex4502private";
    public const string Prefix = "dramenex-ext://editor/";
    public const string DocumentKind = Kind;
    public const string HelpKind = "dramenex-ext-editor-schemas-help";
    /// <summary>
    /// ResolveProject uses this id when no --project value was given, so a bare "editor-schemas"
    /// call publishes this project if either project map in the store holds it.
    /// </summary>
    public const string DefaultProject = "dev.example.skill";
    /// <summary>
    /// Stamped into each generated schema, each association entry and each schema-list entry, so
    /// changing it changes every published document at once.
    /// </summary>
    public const string SchemaVersion = "1";

    /// <summary>
    /// Feeds KnownCommands, which decides what ParseArgv accepts, and is also published as-is in
    /// the help and completion arrays.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[] { "editor-schemas", "help" };

    /// <summary>
    /// This list is only advertised, in help and completion. ParseArgv accepts flags from LongFlags
    /// and ShortFlags, so a new flag has to be added there as well or parsing rejects it as
    /// unknown_flag.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags = new[]
    {
        "--contract-version", "--help", "--json", "--language", "--network", "--no-telemetry", "--offline", "--project",
        "--quiet", "--telemetry", "--verbose", "--vscode"
    };

    /// <summary>
    /// Published in this order as the "diagnostics" catalog of a successful run; all thirteen
    /// entries are error severity from the same source, and codes such as network_forbidden that
    /// Deny can emit do not appear here.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Severity, string Source)> DiagnosticCodes = new[]
    {
        ("archive_hazard", "error", "dramenex-ext"),
        ("cancelled", "error", "dramenex-ext"),
        ("command_injection", "error", "dramenex-ext"),
        ("host_path_forbidden", "error", "dramenex-ext"),
        ("private_token_forbidden", "error", "dramenex-ext"),
        ("quiet_verbose_conflict", "error", "dramenex-ext"),
        ("secret_in_cli", "error", "dramenex-ext"),
        ("stale_lock", "error", "dramenex-ext"),
        ("unknown_command", "error", "dramenex-ext"),
        ("unknown_flag", "error", "dramenex-ext"),
        ("unknown_project", "error", "dramenex-ext"),
        ("unsupported_language_pair", "error", "dramenex-ext"),
        ("wrong_world", "error", "dramenex-ext"),
    };

    /// <summary>
    /// ExitCodeFor looks here first. Usage problems map to 2, contract or storage mismatches to 3,
    /// sensitive material to 4, and cancellation to 130. Seal indexes "secret_in_cli" directly
    /// rather than through ExitCodeFor, so that key has to stay in this table.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130,
        ["unknown_project"] = 2,
        ["wrong_world"] = 2,
        ["stale_lock"] = 2,
        ["archive_hazard"] = 2,
        ["unsupported_language_pair"] = 2,
        ["command_injection"] = 2,
        ["network_forbidden"] = 2,
    };

    /// <summary>
    /// The comparison is ordinal, so a differently cased command such as "Help" is rejected with
    /// unknown_command.
    /// </summary>
    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);

    private static readonly Regex PackageId = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A rejected long flag name is echoed in the diagnostic's "flag" field only when it matches
    /// this pattern; "--bad-flag" is echoed, while "--Bad" is reported as null.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same echo rule for short flags: only a dash followed by one ASCII letter is reported back.
    /// </summary>
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches anywhere in the value and ignores case, so "Bearer abc" inside a longer string is
    /// enough; "bearer" needs at least one whitespace character after it.
    /// </summary>
    private static readonly Regex PrivateToken = new(
        "ntcmd_|github_pat_|bearer\\s+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex SecretMaterial = new(
        "sk_live_|sk_test_",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Boolean entries take no value, and "--json=1" is rejected as unknown_flag. The other entries
    /// take their value either inline after "=" or from the next token.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--offline"] = ("offline", true),
        ["--vscode"] = ("vscode", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--project"] = ("project", false),
        ["--language"] = ("language", false),
        ["--network"] = ("network", false),
    };

    /// <summary>
    /// Only boolean flags have a short form; value flags such as --project must be spelled in full.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };

    /// <summary>
    /// Execute denies every call with unsupported_storage unless the store's Storage equals the
    /// Storage constant, so any other value passed here produces a store that can only fail.
    /// </summary>
    public static DramenexExtEditorSchemasStore CreateStore(string? storage = null) => new(storage);

    public static string EditorRoot(string packageId) => Prefix + packageId + "/";

    /// <summary>
    /// The lines are joined with '\n' and have no trailing newline; Succeed adds one when it uses
    /// this text as stdout.
    /// </summary>
    public static string RenderHelp() => string.Join('\n', new[]
    {
        "dramenex-ext editor-schemas - publish editor schemas and diagnostics (contract-only)",
        "",
        "Usage:",
        "  dramenex-ext editor-schemas [--json] [--project dramenex-ext://editor/<id>/]",
        "  dramenex-ext editor-schemas --help",
        "",
        "Commands:",
        "  editor-schemas  Publish versioned JSON/YAML schemas, diagnostics, hover, and completion",
        "  help            Show this help",
        "",
        "Offline. Editor packages have no privileged execution path.",
        "Schemas are generated from 40-07 check and 40-08 schema/wit inspect.",
        "Production generate/lock stay idle. Cache is dramenex-ext://editor/<id>/.",
    });

    /// <summary>
    /// Creates a fresh store for each call, so the invocation log, telemetry opt-in and published
    /// files do not carry over between calls made through this overload.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null) => Run(CreateStore(storage), argv, cancelled, contractVersion);

    public static DramenexExtCliResult Run(
        DramenexExtEditorSchemasStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Null argument entries become empty strings, so scanning and parsing never see null.
        // ScanText treats empty strings as clean.
        var result = Execute(store, argv.Select(static value => value ?? "").ToArray(), cancelled, contractVersion);
        // The result is logged after Execute, so denials, including those rewritten by Seal, are
        // recorded as well as successes.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // Keeps only the most recent 32 invocations; the oldest entry is dropped first.
        if (store.Invocations.Count > 32)
            store.Invocations.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Runs the fixture's argv against the store (a fresh one when none is given) and compares only
    /// the keys present in its "expected" object; an absent key never counts as a mismatch, and a
    /// fixture with no "expected" object always reports Ok.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> MismatchedFields, bool Ok) EvaluateFixture(JsonElement document, DramenexExtEditorSchemasStore? store = null)
    {
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatched = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var expectedOk) && result.Ok != expectedOk.GetBoolean())
                mismatched.Add("ok");
            if (expected.TryGetProperty("code", out var expectedCode))
            {
                // An expected "code" of JSON null means the result must carry no code at all,
                // which is how successful runs are matched.
                var normalized = expectedCode.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : expectedCode.GetString();
                if (result.Code != normalized)
                    mismatched.Add("code");
            }
            if (expected.TryGetProperty("exitCode", out var expectedExit) && result.ExitCode != expectedExit.GetInt32())
                mismatched.Add("exitCode");
            if (expected.TryGetProperty("command", out var expectedCommand) && result.Command != expectedCommand.GetString())
                mismatched.Add("command");
            if (expected.TryGetProperty("status", out var expectedStatus) && result.Status != expectedStatus.GetString())
                mismatched.Add("status");
            // Both sides are reparsed and canonicalised before comparison, so differences in key
            // order or whitespace do not count as a JSON mismatch.
            var jsonMatches = expected.TryGetProperty("json", out var expectedJson)
                && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!) ==
                   DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText())!);
            if (expected.TryGetProperty("json", out _) && !jsonMatches)
                mismatched.Add("json");
            // A stdout difference is ignored whenever the expected JSON matched. Without an
            // expected "json" key, jsonMatches is false and stdout is compared exactly.
            if (expected.TryGetProperty("stdout", out var expectedStdout) && result.Stdout != expectedStdout.GetString() && !jsonMatches)
                mismatched.Add("stdout");
        }
        return (result, mismatched, mismatched.Count == 0);
    }

    /// <summary>
    /// A document that is not an object produces an empty argv, not cancelled and no contract
    /// version, which Execute treats as a bare publish of the default project.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtEditorSchemasStore store)
    {
        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("argv", out var argvValue) &&
            argvValue.ValueKind == JsonValueKind.Array)
        {
            // JSON null items become empty strings through GetString returning null.
            foreach (var item in argvValue.EnumerateArray())
                argv.Add(item.GetString() ?? "");
        }

        // Only a literal JSON true sets cancellation; the string "true" or the number 1 leaves it
        // off.
        var cancelled = document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("cancelled", out var cancelledValue) &&
            cancelledValue.ValueKind == JsonValueKind.True;
        object? contractVersion = null;
        // Numbers are read as Int32 and any other kind through GetString; a JSON null gives a null
        // version, which skips the version check in Execute.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var cv))
            contractVersion = cv.ValueKind == JsonValueKind.Number ? cv.GetInt32() : cv.GetString();
        return Run(store, argv, cancelled, contractVersion);
    }

    public static string ScanEditorText(string value) => ScanText(value);

    /// <summary>
    /// The order of the checks decides which error wins. A scanned secret beats cancellation,
    /// cancellation beats a storage mismatch, and all three are decided before any flag is parsed.
    /// </summary>
    private static DramenexExtCliResult Execute(DramenexExtEditorSchemasStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        // Scanning the raw argv first means a sensitive value anywhere, even after "--" or inside
        // an unknown flag, reports its scan code at /argv. JSON mode here comes only from an exact
        // "--json" or "-j" token, because parsing has not run yet.
        var scan = ScanValues(argv);
        if (scan is not null)
            return Deny(store, scan, "/argv", ArgvIncludesJson(argv));
        if (cancelled)
            return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));

        if (store.Storage != Storage)
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        var parsed = ParseArgv(argv);
        // On a parse failure, JSON mode reflects only the flags parsed before the bad token:
        // "--bogus --json" yields human output, while "--json --bogus" yields JSON.
        if (!parsed.Ok)
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);

        var flags = parsed.FlagState;
        // Also triggered by the short forms, as in "-q -v".
        if (flags.Quiet && flags.Verbose)
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);

        // When both telemetry flags are given, --no-telemetry wins because it is applied second.
        // The opt-in is stored on the store before the later checks, so it persists even if this
        // call is denied further on.
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) store.TelemetryOptIn = false;

        // A --contract-version flag takes precedence over the contractVersion argument.
        var version = flags.ContractVersion ?? contractVersion;
        if (version is not null)
        {
            // An int is compared directly and anything else is parsed from its string form. An
            // unparsable value becomes int.MinValue, which can never equal ContractVersion. For
            // example, "1" and "01" pass, while "v1" is denied with unknown_contract_version and
            // exit code 3.
            var value = version is int i ? i : int.TryParse(version.ToString(), out var parsedInt) ? parsedInt : int.MinValue;
            if (value != ContractVersion)
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        }
        // Only the literal value "offline" is accepted. "--network online" is denied with
        // network_forbidden and exit code 2, and the --offline boolean has no effect on this
        // check.
        if (flags.Network is not null && flags.Network != "offline")
            return Deny(store, "network_forbidden", "/flags/network", flags.Json, parsed.Command);

        var command = parsed.Command;
        // --help overrides any command, so "--help editor-schemas" returns the help document
        // rather than publishing.
        if (flags.Help || command == "help")
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        // Having no positional command means publish. ParseArgv has already rejected unknown
        // commands, so the Deny branch here is only a fallback.
        return command is null or "editor-schemas"
            ? PublishEditorSchemas(store, flags)
            : Deny(store, "unknown_command", "/argv", flags.Json, command);
    }

    private static DramenexExtCliResult PublishEditorSchemas(DramenexExtEditorSchemasStore store, FlagState flags)
    {
        // Project resolution failures carry a DiagnosticExtra body whose compose view has no host
        // results, so every entry in it reports ok false.
        var projectResult = ResolveProject(store, flags.Project);
        if (!projectResult.Success)
        {
            return Deny(store, projectResult.Code!, projectResult.Pointer!, flags.Json, "editor-schemas",
                extra: DiagnosticExtra(store, projectResult.Code!, projectResult.Pointer!));
        }
        var project = projectResult.Project!;
        var scanned = ScanProject(project);
        if (scanned is not null)
            return Deny(store, scanned.Value.Code, scanned.Value.Pointer, flags.Json, "editor-schemas", extra: DiagnosticExtra(store, scanned.Value.Code, scanned.Value.Pointer));

        // All three host calls run before any result is inspected, and FirstHostFailure then
        // reports the first failure in check, schema, wit order.
        var check = store.Doctor.Run(new[] { "--json", "check", "--project", project.Id });
        var schema = store.Build.Run(new[] { "--json", "schema", "--project", project.Id });
        var wit = store.Build.Run(new[] { "--json", "wit", "--project", project.Id });
        var hostFailure = FirstHostFailure(check, schema, wit);
        if (hostFailure is not null)
        {
            return Deny(store, hostFailure.Value.Code, hostFailure.Value.Pointer, flags.Json,
                "editor-schemas", extra: DiagnosticExtra(store, hostFailure.Value.Code, hostFailure.Value.Pointer, check, schema, wit));
        }

        // These three calls only feed the "cli" section of the document; a failing result is
        // recorded there and does not deny the publish.
        var doctor = store.Cli.Run(new[] { "--json", "doctor" });
        var checkSurface = store.Cli.Run(new[] { "--json", "check" });
        var newCommand = store.Cli.Run(new[] { "new" });

        var editorRoot = EditorRoot(project.Id);
        // The worlds come from the wit result's allowedWorlds when present, otherwise from
        // DramenexExtDoctorCheck.AllowedWorlds. They fill both schema enums and the completion
        // list.
        var worlds = WorldList(wit);
        var extensionUrl = editorRoot + "schemas/dramenex.extension.v1.json";
        var witUrl = editorRoot + "schemas/dramenex.wit.v1.json";
        var workflowUrl = editorRoot + "schemas/dramenex.workflow.vnext.v1.json";
        var completionUrl = editorRoot + "completion.json";

        var completion = new JsonObject
        {
            ["commands"] = ToArray(Commands),
            ["flags"] = ToArray(AllowedFlags),
            ["source"] = completionUrl,
            ["worlds"] = WorldArray(worlds),
        };

        var vscode = VscodeContribution(extensionUrl, workflowUrl);

        // WorldArray is called separately for each place a world list appears, because a
        // System.Text.Json node can belong to only one parent and reusing one array would throw.
        var extensionSchema = new JsonObject
        {
            ["$id"] = extensionUrl,
            ["$schema"] = "https://json-schema.org/draft/2020-12/schema",
            ["additionalProperties"] = true,
            ["properties"] = new JsonObject
            {
                ["contributions"] = new JsonObject { ["type"] = "object" },
                ["id"] = new JsonObject { ["type"] = "string" },
                ["language"] = new JsonObject { ["type"] = new JsonArray("null", "string") },
                ["runtime"] = new JsonObject(),
                ["wit"] = new JsonObject { ["properties"] = new JsonObject { ["world"] = new JsonObject { ["enum"] = WorldArray(worlds) } }, ["type"] = new JsonArray("null", "object") },
            },
            ["title"] = "dramenex.extension",
            ["type"] = "object",
            ["version"] = SchemaVersion,
        };
        var witSchema = new JsonObject
        {
            ["$id"] = witUrl,
            ["$schema"] = "https://json-schema.org/draft/2020-12/schema",
            ["additionalProperties"] = true,
            ["properties"] = new JsonObject
            {
                ["exports"] = new JsonObject { ["type"] = "array" },
                ["imports"] = new JsonObject { ["type"] = "array" },
                ["world"] = new JsonObject { ["enum"] = WorldArray(worlds) },
            },
            ["title"] = "dramenex.wit",
            ["type"] = "object",
            ["version"] = SchemaVersion,
        };
        var workflowSchema = new JsonObject
        {
            ["$id"] = workflowUrl,
            ["$schema"] = "https://json-schema.org/draft/2020-12/schema",
            ["additionalProperties"] = true,
            ["description"] = "Editor association generated in-memory. Production generate/lock idle.",
            ["title"] = "dramenex.workflow.vnext",
            ["type"] = "object",
            ["version"] = SchemaVersion,
            ["x-dramenex-production-idle"] = true,
        };

        // The files are written before Succeed and Seal run, so they stay in the store even if
        // Seal later turns the result into a denial. Existing keys are overwritten, so
        // republishing the same project replaces its files.
        store.Files[extensionUrl] = DramenexExtCli.CanonicalJson(extensionSchema);
        store.Files[witUrl] = DramenexExtCli.CanonicalJson(witSchema);
        store.Files[workflowUrl] = DramenexExtCli.CanonicalJson(workflowSchema);
        store.Files[completionUrl] = DramenexExtCli.CanonicalJson(completion);
        store.Files[editorRoot + "vscode.json"] = DramenexExtCli.CanonicalJson(vscode);

        // The completion and vscode nodes are attached to this document here for the first time,
        // which is why each can be built once and reused in this one place.
        var document = new JsonObject
        {
            ["associations"] = Associations(extensionUrl, witUrl, workflowUrl),
            ["cli"] = new JsonObject
            {
                ["check"] = new JsonObject { ["code"] = JsonString(checkSurface.Code), ["ok"] = checkSurface.Ok },
                ["doctor"] = new JsonObject { ["code"] = JsonString(doctor.Code), ["ok"] = doctor.Ok },
                ["new"] = new JsonObject { ["code"] = JsonString(newCommand.Code), ["exitCode"] = newCommand.ExitCode },
            },
            ["command"] = "editor-schemas",
            ["completion"] = completion,
            ["compose"] = ComposeView(check, schema, wit),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["diagnostics"] = DiagnosticCatalog(),
            ["documentKind"] = "dramenex-ext-editor-schemas",
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["hover"] = HoverArray(),
            ["language"] = JsonString(flags.Language ?? project.Language),
            ["matched"] = true,
            ["network"] = "offline",
            ["ok"] = true,
            ["packageId"] = project.Id,
            ["privilegedExecution"] = false,
            ["productionContractsIdle"] = true,
            ["project"] = editorRoot,
            ["references"] = ReferenceArray(),
            ["schemas"] = new JsonObject
            {
                ["json"] = SchemaList(
                    ("dramenex.extension", extensionUrl),
                    ("dramenex.wit", witUrl),
                    ("dramenex.workflow.vnext", workflowUrl)),
                ["yaml"] = SchemaList(
                    ("dramenex.extension", extensionUrl),
                    ("dramenex.workflow.vnext", workflowUrl)),
            },
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = editorRoot,
            ["vscode"] = vscode,
        };

        // This human-readable line is used only when neither --json nor --quiet is set.
        return Succeed(store, flags, document, "dramenex-ext editor-schemas: " + project.Id + " published (privilegedExecution=false)\n");
    }

    /// <summary>
    /// A failing step with no code is reported as unknown_project; a missing pointer falls back to
    /// that step's own pointer, such as "/schema".
    /// </summary>
    private static (string Code, string Pointer)? FirstHostFailure(
        DramenexExtCliResult check,
        DramenexExtCliResult schema,
        DramenexExtCliResult wit)
    {
        if (!check.Ok)
        {
            return (check.Code ?? "unknown_project", check.Pointer ?? "/check");
        }
        if (!schema.Ok)
        {
            return (schema.Code ?? "unknown_project", schema.Pointer ?? "/schema");
        }
        if (!wit.Ok)
        {
            return (wit.Code ?? "unknown_project", wit.Pointer ?? "/wit");
        }
        return null;
    }

    /// <summary>
    /// Uses null-conditional access throughout because DiagnosticExtra passes null results through
    /// null-forgiving operators. An absent result shows a null code and ok false.
    /// </summary>
    private static JsonObject ComposeView(DramenexExtCliResult check, DramenexExtCliResult schema, DramenexExtCliResult wit) => new()
    {
        ["doctorCheck"] = new JsonObject { ["code"] = JsonString(check?.Code), ["ok"] = check?.Ok ?? false },
        ["generateLockRewritten"] = false,
        ["schema"] = new JsonObject { ["code"] = JsonString(schema?.Code), ["executedGuest"] = ExecutedGuestOf(schema), ["ok"] = schema?.Ok ?? false },
        ["wit"] = new JsonObject { ["code"] = JsonString(wit?.Code), ["executedGuest"] = ExecutedGuestOf(wit), ["ok"] = wit?.Ok ?? false, ["world"] = WorldOf(wit) },
    };

    /// <summary>
    /// Only a JSON true counts; a missing property, a non-object result or any other value gives
    /// false.
    /// </summary>
    private static bool ExecutedGuestOf(DramenexExtCliResult? result)
    {
        if (result?.Json is { ValueKind: JsonValueKind.Object } json && json.TryGetProperty("executedGuest", out var value))
            return value.ValueKind == JsonValueKind.True;
        return false;
    }

    /// <summary>
    /// Returns null when the wit result is missing, is not an object, has no "world" property, or
    /// has a JSON null world.
    /// </summary>
    private static JsonNode? WorldOf(DramenexExtCliResult? wit)
    {
        if (wit?.Json is not { ValueKind: JsonValueKind.Object } json ||
            !json.TryGetProperty("world", out var world))
            return null;
        return world.ValueKind == JsonValueKind.Null ? null : JsonValue.Create(world.GetString());
    }

    /// <summary>
    /// When passed to Deny as extra, this replaces Deny's own default body entirely. It adds the
    /// compose view, a one-entry diagnostics array and "matched", fixes the command to
    /// "editor-schemas", and always reports the flag as null.
    /// </summary>
    private static JsonObject DiagnosticExtra(DramenexExtEditorSchemasStore store, string code, string pointer, DramenexExtCliResult? check = null, DramenexExtCliResult? schema = null, DramenexExtCliResult? wit = null)
    {
        var status = code == "cancelled" ? "cancelled" : "failed";
        return new JsonObject
        {
            ["code"] = code,
            ["command"] = "editor-schemas",
            ["compose"] = ComposeView(check!, schema!, wit!),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["diagnostics"] = new JsonArray(new JsonObject
            {
                ["code"] = code,
                ["severity"] = "error",
                ["source"] = "dramenex-ext",
            }),
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = ExitCodeFor(code),
            ["flag"] = JsonString(null),
            ["matched"] = true,
            ["network"] = "offline",
            ["ok"] = false,
            ["pointer"] = pointer,
            ["privilegedExecution"] = false,
            ["productionContractsIdle"] = true,
            ["spawn"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
    }

    /// <summary>
    /// The validation entries cover only the extension and workflow file names; *.wit files get a
    /// schema association only through Associations, not through this contribution.
    /// </summary>
    private static JsonObject VscodeContribution(string extensionUrl, string workflowUrl) => new()
    {
        ["activationEvents"] = new JsonArray(),
        ["contributes"] = new JsonObject
        {
            ["jsonValidation"] = new JsonArray(new JsonObject
            {
                ["fileMatch"] = new JsonArray("dramenex.extension.json"),
                ["url"] = extensionUrl,
            }, new JsonObject
            {
                ["fileMatch"] = new JsonArray("workflow.vnext.json"),
                ["url"] = workflowUrl,
            }),
            ["yamlValidation"] = new JsonArray(new JsonObject
            {
                ["fileMatch"] = new JsonArray("dramenex.extension.yaml", "dramenex.extension.yml"),
                ["url"] = extensionUrl,
            }, new JsonObject
            {
                ["fileMatch"] = new JsonArray("workflow.vnext.yaml", "workflow.vnext.yml"),
                ["url"] = workflowUrl,
            }),
        },
        ["executedGuest"] = false,
        ["main"] = JsonString(null),
        ["optional"] = true,
        ["privilegedExecution"] = false,
    };

    /// <summary>
    /// Null or undefined entries in allowedWorlds are kept as nulls, so the enums can contain JSON
    /// null next to the world names.
    /// </summary>
    private static List<string?> WorldList(DramenexExtCliResult? wit)
    {
        if (wit?.Json is { ValueKind: JsonValueKind.Object } json &&
            json.TryGetProperty("allowedWorlds", out var value) &&
            value.ValueKind == JsonValueKind.Array)
        {
            var values = new List<string?>();
            foreach (var item in value.EnumerateArray())
                values.Add(item.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : item.GetString());
            return values;
        }
        return DramenexExtDoctorCheck.AllowedWorlds.ToList();
    }

    /// <summary>
    /// Returns a new array on each call, so every caller gets a node that does not yet have a
    /// parent.
    /// </summary>
    private static JsonArray WorldArray(IReadOnlyList<string?> worlds)
    {
        var array = new JsonArray();
        foreach (var world in worlds)
            array.Add(JsonString(world));
        return array;
    }

    /// <summary>
    /// Six associations in total: three for the extension schema, one for *.wit files, and two for
    /// the workflow schema.
    /// </summary>
    private static JsonArray Associations(string extensionUrl, string witUrl, string workflowUrl) => new(
        Association("dramenex.extension.json", "json", extensionUrl),
        Association("dramenex.extension.yaml", "yaml", extensionUrl),
        Association("dramenex.extension.yml", "yaml", extensionUrl),
        Association("*.wit", "wit", witUrl),
        Association("workflow.vnext.json", "json", workflowUrl),
        Association("workflow.vnext.yaml", "yaml", workflowUrl));

    private static JsonObject Association(string fileMatch, string language, string schema) => new()
    {
        ["fileMatch"] = fileMatch,
        ["language"] = language,
        ["schema"] = schema,
        ["version"] = SchemaVersion,
    };

    /// <summary>
    /// Keeps the order of the arguments. The YAML list passed to this helper omits the wit schema.
    /// </summary>
    private static JsonArray SchemaList(params (string Id, string Url)[] items)
    {
        var array = new JsonArray();
        foreach (var item in items)
        {
            array.Add(new JsonObject
            {
                ["id"] = item.Id,
                ["url"] = item.Url,
                ["version"] = SchemaVersion,
            });
        }
        return array;
    }

    /// <summary>
    /// Builds a new array on each call in the order of DiagnosticCodes, so the published catalog
    /// order follows that table.
    /// </summary>
    private static JsonArray DiagnosticCatalog()
    {
        var array = new JsonArray();
        foreach (var item in DiagnosticCodes)
        {
            array.Add(new JsonObject
            {
                ["code"] = item.Code,
                ["severity"] = item.Severity,
                ["source"] = item.Source,
            });
        }
        return array;
    }

    /// <summary>
    /// Builds a new node for each HoverItems entry, in table order.
    /// </summary>
    private static JsonArray HoverArray()
    {
        var array = new JsonArray();
        foreach (var (pointer, documentation, source) in HoverItems)
        {
            array.Add(new JsonObject
            {
                ["documentation"] = documentation,
                ["pointer"] = pointer,
                ["source"] = source,
            });
        }
        return array;
    }

    /// <summary>
    /// Builds a new node for each ReferenceItems entry, in table order.
    /// </summary>
    private static JsonArray ReferenceArray()
    {
        var array = new JsonArray();
        foreach (var (pointer, source, target) in ReferenceItems)
        {
            array.Add(new JsonObject
            {
                ["pointer"] = pointer,
                ["source"] = source,
                ["target"] = target,
            });
        }
        return array;
    }

    /// <summary>
    /// Reports the current telemetry opt-in, so a "--telemetry --help" call already shows it as
    /// enabled.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtEditorSchemasStore store) => new()
    {
        ["command"] = "help",
        ["commands"] = ToArray(Commands),
        ["contract"] = Contract,
        ["contractVersion"] = ContractVersion,
        ["documentKind"] = HelpKind,
        ["exitCode"] = 0,
        ["flags"] = ToArray(AllowedFlags),
        ["ok"] = true,
        ["paths"] = new JsonObject
        {
            ["editor"] = Prefix,
        },
        ["privilegedExecution"] = false,
        ["spawn"] = false,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store),
    };

    private static (bool Success, string? Code, string? Pointer, DoctorProject? Project) ResolveProject(DramenexExtEditorSchemasStore store, string? raw)
    {
        var projectId = raw is null
            ? DefaultProject
            : raw.Replace("dramenex-ext://project/", "", StringComparison.Ordinal)
                .Replace(Prefix, "", StringComparison.Ordinal)
                .TrimEnd('/');
        if (raw is not null && !raw.StartsWith("dramenex-ext://", StringComparison.Ordinal))
        {
            var scanned = ScanText(raw);
            if (scanned is not null) return (false, scanned, "/flags/project", null);
            if (!PackageId.IsMatch(projectId))
                return (false, "host_path_forbidden", "/flags/project", null);
        }
        // The Build project map is consulted before the Doctor map, so an id present in both
        // resolves to the Build entry.
        if (store.Build.Projects.TryGetValue(projectId, out var buildProject))
            return (true, null, null, buildProject);
        if (store.Doctor.Projects.TryGetValue(projectId, out var doctorProject))
            return (true, null, null, doctorProject);
        return (false, "unknown_project", "/flags/project", null);
    }

    private static (string Code, string Pointer)? ScanProject(DoctorProject project)
    {
        var iterable = new List<string?>
        {
            project.Id,
            project.Root,
            project.Language,
            project.World,
            project.LockDigest,
        };
        foreach (var (key, value) in project.Files)
        {
            iterable.Add(key);
            iterable.Add(value);
            if (!key.StartsWith("dramenex-ext://", StringComparison.Ordinal))
                return ("host_path_forbidden", "/tree");
        }
        // Null fields are skipped because ScanText returns null for them. The first hit, in
        // collection order, is reported at /project.
        foreach (var item in iterable)
        {
            var hit = ScanText(item);
            if (hit is not null) return (hit, "/project");
        }
        return null;
    }

    /// <summary>
    /// A single left-to-right pass. The first error returns a Parsed carrying the flags gathered so
    /// far and the first positional seen, so Deny can honour an earlier --json.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positional = new List<string>();
        for (var i = 0; i < argv.Length; i++)
        {
            var token = argv[i];
            // Everything after "--" becomes positional without a flag check. Those tokens were
            // already scanned by Execute, and more than one positional still fails below.
            if (token == "--")
            {
                positional.AddRange(argv.Skip(i + 1));
                break;
            }
            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                // Only the first '=' splits the token, so "--project=a=b" yields the value "a=b".
                var eq = token.IndexOf('=');
                var name = eq == -1 ? token : token[..eq];
                var inline = eq == -1 ? null : token[(eq + 1)..];
                if (!LongFlags.TryGetValue(name, out var spec))
                    return Fail("unknown_flag", "/flags", flags, positional.FirstOrDefault(), SafeFlag.IsMatch(name) ? name : null);
                if (spec.Boolean)
                {
                    if (inline is not null)
                        return Fail("unknown_flag", "/flags", flags, positional.FirstOrDefault(), SafeFlag.IsMatch(name) ? name : null);
                    SetFlag(ref flags, spec.Key, true);
                    continue;
                }
                // When there is no inline value, the next token is consumed even if it turns out
                // to be invalid. A value that is missing or starts with '-' is invalid_usage, so
                // "--project --json" fails. An empty inline value ("--project=") is accepted here
                // as "".
                var value = inline ?? (i + 1 < argv.Length ? argv[i + 1] : null);
                if (inline is null) i++;
                if (value is null || value.StartsWith('-'))
                    return Fail("invalid_usage", "/flags", flags, positional.FirstOrDefault(), null);
                var scanned = ScanText(value);
                if (scanned is not null)
                    return Fail(scanned, "/flags", flags, positional.FirstOrDefault(), null);
                SetFlag(ref flags, spec.Key, false, value);
                continue;
            }
            // Covers exactly two-character dash tokens; "--" was handled above, and "-x" is
            // unknown_flag.
            if (token.StartsWith('-') && token.Length == 2)
            {
                if (!ShortFlags.TryGetValue(token, out var key))
                    return Fail("unknown_flag", "/flags", flags, positional.FirstOrDefault(), SafeShort.IsMatch(token) ? token : null);
                SetFlag(ref flags, key, true);
                continue;
            }
            // A lone "-" and combined short flags such as "-qv" fall through to here and are
            // rejected as unknown_flag.
            if (token.StartsWith('-'))
                return Fail("unknown_flag", "/flags", flags, positional.FirstOrDefault(), null);
            var positionalScan = ScanText(token);
            if (positionalScan is not null)
                return Fail(positionalScan, "/argv", flags, positional.FirstOrDefault(), null);
            positional.Add(token);
        }
        // Only one positional command is allowed; "editor-schemas help" is invalid_usage.
        if (positional.Count > 1)
            return Fail("invalid_usage", "/argv", flags, positional.FirstOrDefault(), null);
        var command = positional.FirstOrDefault();
        if (command is not null && !KnownCommands.Contains(command))
            return Fail("unknown_command", "/argv", flags, command, null);
        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Value keys overwrite the stored value, so the last occurrence of a repeated value flag wins;
    /// repeating a boolean flag has no further effect, and unknown keys are ignored.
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
            case "offline": flags.Offline = true; break;
            case "vscode": flags.Vscode = true; break;
            case "contractVersion": flags.ContractVersion = value; break;
            case "project": flags.Project = value; break;
            case "language": flags.Language = value; break;
            case "network": flags.Network = value; break;
        }
    }

    private static Parsed Fail(string code, string pointer, FlagState flags, string? command, string? flag)
        => new(false, code, pointer, flags, command, flag);

    /// <summary>
    /// The document is canonicalised and reparsed, and the root is cloned so the element stays
    /// valid after the JsonDocument is disposed. The result always goes through Seal, so success is
    /// not final until the output has been rescanned.
    /// </summary>
    private static DramenexExtCliResult Succeed(
        DramenexExtEditorSchemasStore store,
        FlagState flags,
        JsonObject document,
        string humanStdout,
        string command = "editor-schemas")
    {
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var reparsed = JsonDocument.Parse(canonical);
        var element = reparsed.RootElement.Clone();
        var jsonMode = flags.Json;
        // JSON mode prints the canonical document, quiet mode prints nothing, and otherwise the
        // human text is printed. Any non-empty output is given a trailing newline.
        var stdout = jsonMode ? canonical + "\n" : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        string stderr;
        // Verbose diagnostics go to stderr only in human, non-quiet mode; the quiet/verbose
        // conflict is already denied in Execute.
        if (!jsonMode && !flags.Quiet && flags.Verbose)
            stderr = $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n";
        else
            stderr = "";
        return Seal(new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, element, jsonMode, null, store.Storage, element), store);
    }

    /// <summary>
    /// A non-null extra replaces the whole default body, so callers that pass one control every
    /// field except stdout, stderr and the exit code.
    /// </summary>
    private static DramenexExtCliResult Deny(
        DramenexExtEditorSchemasStore store,
        string code,
        string? pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null,
        JsonObject? extra = null)
    {
        var status = code == "cancelled" ? "cancelled" : "failed";
        // A null command or flag is written as JSON null rather than being omitted.
        var extraNode = extra ?? new JsonObject
        {
            ["code"] = code,
            ["command"] = command is null ? JsonString(null) : command,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = ExitCodeFor(code),
            ["flag"] = JsonString(flag),
            ["ok"] = false,
            ["pointer"] = pointer,
            ["privilegedExecution"] = false,
            ["spawn"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
        var canonical = DramenexExtCli.CanonicalJson(extraNode);
        using var reparsed = JsonDocument.Parse(canonical);
        var element = reparsed.RootElement.Clone();
        // JSON mode writes the diagnostic to stdout and leaves stderr empty. Human mode writes
        // "dramenex-ext: <code>" to stderr regardless of --quiet. The exit code comes from
        // ExitCodeFor, so "unknown_flag" gives 2.
        return Seal(
            new DramenexExtCliResult(
                false,
                status,
                code,
                ExitCodeFor(code),
                command,
                jsonMode ? canonical + "\n" : "",
                jsonMode ? "" : "dramenex-ext: " + code + "\n",
                element,
                jsonMode,
                pointer,
                store.Storage,
                element),
            store);
    }

    /// <summary>
    /// Scans stdout, stderr and the canonical JSON together, so sensitive text anywhere in the
    /// output triggers the denial. Any hit from ScanText, whichever category it falls in, becomes
    /// secret_in_cli with exit code 4 and pointer /argv. The replacement's diagnostic goes to
    /// stderr with empty stdout even in JSON mode, and it is not scanned again.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtEditorSchemasStore store)
    {
        var canonical = result.Stdout + "\n" + result.Stderr + "\n" + DramenexExtCli.CanonicalJson(
            JsonNode.Parse(result.Json.GetRawText())!);
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(canonical) || ScanText(canonical) is not null)
        {
            const string secretCode = "secret_in_cli";
            var deniedJson = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["code"] = secretCode,
                ["command"] = JsonString(null),
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["documentKind"] = "dramenex-ext-diagnostic",
                ["executedGuest"] = false,
                ["exitCode"] = ExitCodes[secretCode],
                ["flag"] = JsonString(null),
                ["ok"] = false,
                ["pointer"] = "/argv",
                ["privilegedExecution"] = false,
                ["spawn"] = false,
                ["status"] = "failed",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
            });
            using var denied = JsonDocument.Parse(deniedJson);
            var element = denied.RootElement;
            var deniedElement = element.Clone();
            // This result keeps the original command and JSON mode, but passes null as its last
            // argument where Succeed and Deny pass the JSON element.
            return new DramenexExtCliResult(
                false,
                "failed",
                secretCode,
                ExitCodes[secretCode],
                result.Command,
                "",
                "dramenex-ext: " + secretCode + "\n",
                deniedElement,
                result.JsonMode,
                "/argv",
                store.Storage,
                null);
        }
        return result;
    }

    /// <summary>
    /// Both fields mirror the same store flag, which only --telemetry and --no-telemetry change.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtEditorSchemasStore store) => new()
    {
        ["enabled"] = store.TelemetryOptIn,
        ["optIn"] = store.TelemetryOptIn,
    };

    /// <summary>
    /// Looks up this file's table first, then the shared CLI table, and otherwise returns 1. For
    /// example, "network_forbidden" gives 2 from this table, and a code found in neither table
    /// gives 1.
    /// </summary>
    private static int ExitCodeFor(string code) =>
        ExitCodes.TryGetValue(code, out var value) ? value :
        DramenexExtCli.ExitCodes.TryGetValue(code, out value) ? value : 1;

    /// <summary>
    /// Matches exact tokens only, so "--json=1" does not switch the early denials into JSON mode.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Contains("--json") || argv.Contains("-j");

    /// <summary>
    /// Returns the code for the first argument that hits, in argv order.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var hit = ScanText(value);
            if (hit is not null) return hit;
        }
        return null;
    }

    /// <summary>
    /// The checks run in a fixed order, secret, then private token, then host path, so a value
    /// containing both a secret prefix and "/home/x" reports secret_in_cli. A null or empty value
    /// is always clean.
    /// </summary>
    private static string? ScanText(string? value)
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

    /// <summary>
    /// Values using the dramenex-ext scheme and http(s) URLs are exempt. "C:\x", "~/x", "/tmp" and
    /// "/usr/local" all count as host paths.
    /// </summary>
    private static bool LooksLikeHostPath(string value)
    {
        // The scheme exemption is an ordinal prefix check, so a differently cased scheme is not
        // exempt.
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return false;
        // The http and https exemption ignores case but applies only as a prefix; a URL embedded
        // later in the string gets no exemption.
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values) array.Add(value);
        return array;
    }

    /// <summary>
    /// Turns null into a null node, which serialises as JSON null inside an object, so the key is
    /// present rather than omitted.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// Published through HoverArray in this order.
    /// </summary>
    private static readonly (string Pointer, string Documentation, string Source)[] HoverItems =
    [
        ("/id", "Extension package identity", "dramenex.extension"),
        ("/language", "Guest language. Declarative packs omit runtime.", "dramenex.extension"),
        ("/contributions", "Declared surfaces, tools, and providers", "dramenex.extension"),
        ("/wit/world", "WIT world. Allowed event-async, event-compat, provider-async, provider-compat, or omit for declarative.", "wit"),
        ("/lock", "Canonical lock digest from 40-07 check", "check"),
    ];

    /// <summary>
    /// Published through ReferenceArray in this order.
    /// </summary>
    private static readonly (string Pointer, string Source, string Target)[] ReferenceItems =
    [
        ("/id", "dramenex.extension", "package identity"),
        ("/language", "dramenex.extension", "guest language"),
        ("/wit/world", "wit", "allowed WIT worlds"),
        ("/lock", "check", "40-07 contract lock"),
    ];

    /// <summary>
    /// On failure, Code and Pointer are set, FlagState holds the flags parsed before the error, and
    /// Command is the first positional seen, if any.
    /// </summary>
    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState FlagState,
        string? Command,
        string? Flag);

    /// <summary>
    /// A mutable struct. SetFlag takes it by ref so that its changes persist, and Parsed stores its
    /// own copy by value.
    /// </summary>
    private struct FlagState
    {
        public bool Help, Json, Quiet, Verbose, Telemetry, NoTelemetry, Offline, Vscode;
        public string? ContractVersion, Project, Language, Network;
    }
}
