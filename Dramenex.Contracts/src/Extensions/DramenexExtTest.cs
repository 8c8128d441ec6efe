/*
 * Runs the "test" conformance command entirely against an in-memory store. It screens argv for
 * secret-, token- and host-path-shaped values, parses the flags into a FlagState, and routes the
 * call to help, a lifecycle refusal or RunConformance. RunConformance resolves a seeded project
 * and refuses the production, Go, Python and native paths with diagnostics. It then checks grants,
 * drives the Rust SDK, CLI, template, doctor and build adapters against the store's sub-stores,
 * and assembles a success document. Every result is built by Succeed or Deny and then passes
 * through Seal, which swaps any output still carrying sensitive material for a fixed secret_in_cli
 * diagnostic. EvaluateFixture and ApplyDocument replay JSON fixture documents into a shared store
 * whose projects, grants, telemetry opt-in, virtual files and bounded invocation log persist
 * across calls.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>D1.C17 production conformance harness. Contract-only: no WASM, sidecar, compilers, network, or live fixtures.</summary>
public static class DramenexExtTest
{
    /// <summary>
    /// Reported as "contract" in every help, success and diagnostic document built here, including
    /// the replacement document Seal emits.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    /// <summary>
    /// The only accepted contract version. Execute parses the --contract-version value, or the
    /// caller's value, as an int and compares it to this, so "1" passes and "2" fails with exit 3.
    /// </summary>
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-test";
    /// <summary>
    /// Execute refuses with unsupported_storage (exit 3) unless the store's Storage equals this
    /// value. It is also written as "storage" in every document.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText matches this literally, before the SecretMaterial patterns, and maps a hit to
    /// secret_in_cli.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4009canaryNEVER";
    /// <summary>
    /// ScanText matches this literally and maps a hit to host_path_forbidden, even though
    /// LooksLikeHostPath would also catch its drive-letter start.
    /// </summary>
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    /// <summary>
    /// ScanText matches this literally and maps a hit to private_token_forbidden.
    /// </summary>
    public const string PrivateTokenCanary = "ntcmd_dramenex4009private";
    /// <summary>
    /// ResolveProject removes this prefix from a --project value and trims trailing slashes to get
    /// the store key.
    /// </summary>
    public const string ProjectPrefix = "dramenex-ext://project/";
    public const string CachePrefix = "dramenex-ext://cache/test/";
    public const string DocumentKind = Kind;
    public const string HelpKind = "dramenex-ext-test-help";
    /// <summary>
    /// Project id that ResolveProject looks up when no --project flag is given. The store must hold
    /// a project under this key or the run ends with unknown_project.
    /// </summary>
    public const string DefaultProject = "dev.example.rust";
    public const string DefaultGrant = "tools.probe";
    /// <summary>
    /// Capability that RunConformance checks when --invoke is absent. The project needs a grant
    /// with exactly this name, compared ordinally.
    /// </summary>
    public const string DefaultInvoke = "tools.probe";
    /// <summary>
    /// Written as "sidecar" in documents. FakesView also uses this value as a property key inside
    /// the http fake, giving "mocked": true.
    /// </summary>
    public const string Sidecar = "mocked";
    /// <summary>
    /// Reused as SOURCE_DATE_EPOCH in EnvironmentView, as the clock fake's epoch and as the "clock"
    /// field in the cached state.json.
    /// </summary>
    public const string ClockEpoch = "0";
    /// <summary>
    /// Default highWater in FakesView. The stream result's backpressure object replaces it only
    /// when it carries a numeric highWater.
    /// </summary>
    public const int SlowConsumerHighWater = 4;
    /// <summary>
    /// URL reported as the http fake's GET request in FakesView.
    /// </summary>
    public const string HttpFake = "dramenex-ext://http/fake/status";

    /// <summary>
    /// Listed in help. KnownCommands is built from it, and ParseArgv uses that set to collapse a
    /// leading "test" before "help" or "test".
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = ["help", "test"];
    /// <summary>
    /// The only second tokens ParseArgv accepts after "test". LifecycleDeny maps each one to its
    /// own refusal code.
    /// </summary>
    public static readonly IReadOnlyList<string> Actions = ["cancel", "quarantine", "restart", "trap"];
    /// <summary>
    /// Published as "fakes" in the help document only.
    /// </summary>
    public static readonly IReadOnlyList<string> FakeNames = ["clock", "error", "event", "http", "secret", "slow-consumer", "storage"];
    /// <summary>
    /// Published in help. Parsing goes by LongFlags, which holds the same thirteen long flags.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags = [
        "--contract-version", "--grant", "--help", "--invoke", "--json", "--language",
        "--native", "--no-telemetry", "--production", "--project", "--quiet", "--telemetry", "--verbose",
    ];

    /// <summary>
    /// Exit codes by diagnostic code: usage and refusal codes give 2, version, storage and
    /// toolchain codes give 3, sensitive-material codes give 4, and cancellation gives 130. Keys
    /// are case-sensitive. ExitCodeFor falls back to DramenexExtCli.ExitCodes and then to 1 for any
    /// code not listed here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0, ["unknown_command"] = 2, ["unknown_flag"] = 2, ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2, ["unknown_contract_version"] = 3, ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4, ["host_path_forbidden"] = 4, ["private_token_forbidden"] = 4,
        ["cancelled"] = 130, ["unknown_project"] = 2, ["unsupported_language_pair"] = 2,
        ["permission_denied"] = 2, ["production_authority_unavailable"] = 2,
        ["streaming_cancelled"] = 2, ["trap"] = 2, ["restart_denied"] = 2, ["quarantine"] = 2,
        ["go_component_blocked"] = 2, ["preview_blocked"] = 2,
        // D1.C19 toolchain rows
        ["invalid_timeout"] = 2, ["toolchain_absent"] = 3,
    };

    /// <summary>
    /// Set form of Commands for ordinal lookups in ParseArgv.
    /// </summary>
    private static readonly HashSet<string> KnownCommands = [.. Commands];
    /// <summary>
    /// Set form of Actions. ParseArgv rejects any other second token after "test" with
    /// unknown_command.
    /// </summary>
    private static readonly HashSet<string> KnownActions = [.. Actions];
    /// <summary>
    /// A bare package id must be 2 to 128 characters: a lowercase letter or digit first, then
    /// lowercase letters, digits, dots or hyphens. "dev.example.rust" passes, while "a", "Dev" and
    /// "my_pkg" fail.
    /// </summary>
    private static readonly Regex PackageId = new(@"^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Decides whether an unknown long flag name is echoed back in the diagnostic's "flag" field.
    /// It allows "--", a lowercase letter and up to 63 more lowercase letters, digits or hyphens,
    /// so at most 66 characters.
    /// </summary>
    private static readonly Regex SafeFlag = new(@"^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Decides whether an unknown short flag is echoed back. It allows only a dash followed by one
    /// ASCII letter.
    /// </summary>
    private static readonly Regex SafeShort = new(@"^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Host-path shapes, matched case-insensitively: drive-letter roots, UNC starts, file: URLs, a
    /// leading home tilde, listed Unix root directories at the start, and any Users or .dramenex
    /// segment. "/etc" and "/usr/x" match, but "/usrx" does not, because the directory must end at
    /// a slash or the end of the string.
    /// </summary>
    private static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matched anywhere and case-insensitively. "Bearer abc" matches, while "bearer" with no
    /// whitespace after it does not.
    /// </summary>
    private static readonly Regex PrivateToken = new(
        @"ntcmd_|github_pat_|bearer\s+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matched anywhere, case-insensitively, as a substring.
    /// </summary>
    private static readonly Regex SecretMaterial = new(
        @"sk_live_|sk_test_",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Maps each long flag to its FlagState key. Boolean flags take no value and reject
    /// "--flag=value". Value flags take the text after "=" or the next argv element.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--native"] = ("native", true),
        ["--production"] = ("production", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--project"] = ("project", false),
        ["--language"] = ("language", false),
        ["--grant"] = ("grant", false),
        ["--invoke"] = ("invoke", false),
    };

    /// <summary>
    /// Short aliases exist only for boolean flags, so no short form consumes a value.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help", ["-j"] = "json", ["-q"] = "quiet", ["-v"] = "verbose",
    };

    /// <summary>Create an isolated virtual conformance store.</summary>
    public static DramenexExtTestStore CreateStore(string? storage = null) => new(storage);

    /// <summary>Render the virtual fixture root for a package.</summary>
    public static string ProjectRoot(string packageId) => DramenexExtDoctorCheck.ProjectRoot(packageId);

    /// <summary>Render the deterministic cache root.</summary>
    public static string CacheRoot(string packageId) => CachePrefix + packageId + "/";

    /// <summary>Render exactly-once help.</summary>
    public static string RenderHelp()
        => string.Join('\n',
            "dramenex-ext test - production conformance harness (contract-only, mocked sidecar)",
            string.Empty, "Usage:", "  dramenex-ext test [--json] [--project dramenex-ext://project/<id>/]", "  dramenex-ext test cancel|trap|restart|quarantine [--json]", string.Empty,
            "Commands:", "  test      Run unit adapters and contribution conformance on a virtual project", "  help      Show this help", string.Empty,
            "A fresh rust provider reaches a mocked streamed response via documented", "sdk rust scaffold / install / stream commands. Sidecar is in-memory mocked.",
            "Hidden production authority is unavailable. Compilers and live sidecars are not spawned.", "Cache is dramenex-ext://cache/test/. Storage is brokered-memory.");

    /// <summary>Run argv inside an isolated conformance store.</summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null,
        string? storage = null)
        => Run(CreateStore(storage), argv, cancelled, contractVersion);

    /// <summary>Execute in an existing store.</summary>
    public static DramenexExtCliResult Run(
        DramenexExtTestStore store, IEnumerable<string> argv, bool cancelled = false,
        object? contractVersion = null)
    {
        // Null argv entries become empty strings, so scanning and parsing never see null, and
        // ScanText ignores them.
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        // Every result from Run is logged, including Seal replacements. The invalid_usage that
        // ApplyDocument returns for an empty commands list bypasses Run and is not logged.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // Keeps only the 32 most recent entries, so the 33rd call drops the oldest.
        if (store.Invocations.Count > 32) store.Invocations.RemoveAt(0);
        return result;
    }

    /// <summary>Evaluate a fixture document without a host. expected may be null for run documents.</summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Passed) EvaluateFixture(JsonElement document, DramenexExtTestStore? store = null)
    {
        // A fresh store is used when none is passed, so seeds from the document affect only this
        // evaluation.
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();
        // When "expected" is absent or not an object, no field is compared and the fixture passes
        // with no mismatches.
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            // Each expected key is compared only when present. GetBoolean throws if "ok" is not a
            // JSON boolean.
            if (expected.TryGetProperty("ok", out var ok) && result.Ok != ok.GetBoolean()) mismatches.Add("ok");
            if (expected.TryGetProperty("code", out var code))
            {
                // A null or undefined expected code means the result must carry no code, as
                // successes from Succeed do.
                var expectedCode = code.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : code.GetString();
                if (result.Code != expectedCode) mismatches.Add("code");
            }
            if (expected.TryGetProperty("exitCode", out var exitCode) && result.ExitCode != exitCode.GetInt32()) mismatches.Add("exitCode");
            if (expected.TryGetProperty("command", out var command) && result.Command != command.GetString()) mismatches.Add("command");
            if (expected.TryGetProperty("status", out var status) && result.Status != status.GetString()) mismatches.Add("status");
            // Stays false when "json" is not expected, so stdout is then always compared when
            // expected.
            bool jsonEqual = false;
            if (expected.TryGetProperty("json", out var expectedJson))
            {
                // Both sides go through DramenexExtCli.CanonicalJson, so equality is judged on
                // canonical text, not on the raw text of either side.
                jsonEqual = DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)
                    == DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText())!);
                if (!jsonEqual) mismatches.Add("json");
            }
            // A stdout difference is ignored once the JSON matched, because JSON-mode stdout is
            // only the canonical document plus a newline.
            if (expected.TryGetProperty("stdout", out var expectedOut) && result.Stdout != expectedOut.GetString() && !jsonEqual)
                mismatches.Add("stdout");
        }
        return (result, mismatches, mismatches.Count == 0);
    }

    /// <summary>Apply a fixture document (seed, argv, cancelled) without asserting expected.</summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtTestStore store)
    {
        // Each element of a "commands" array is applied recursively and in order to the same
        // store, so earlier seeds, grants and telemetry changes persist for later elements. Only
        // the last element's result is returned.
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("commands", out var commands)
            && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var command in commands.EnumerateArray()) last = ApplyDocument(command, store);
            // An empty commands list yields an invalid_usage diagnostic in text mode.
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }
        // Seeding merges into the store: a project or grant with the same name is replaced, and
        // all other entries are kept.
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("seed", out var seedRaw)
            && seedRaw.ValueKind == JsonValueKind.Object)
        {
            if (seedRaw.TryGetProperty("projects", out var projects) && projects.ValueKind == JsonValueKind.Object)
            {
                // NormalizeProject derives the root from the key, so any root given in the fixture
                // is ignored.
                foreach (var project in projects.EnumerateObject())
                    store.Projects[project.Name] = NormalizeProject(project.Name, project.Value);
            }
            if (seedRaw.TryGetProperty("grants", out var grants) && grants.ValueKind == JsonValueKind.Object)
            {
                // Each grant list is replaced whole. A non-array value leaves an empty list, and
                // null items become empty strings.
                foreach (var grant in grants.EnumerateObject())
                {
                    var list = new List<string>();
                    if (grant.Value.ValueKind == JsonValueKind.Array)
                        foreach (var item in grant.Value.EnumerateArray()) list.Add(item.GetString() ?? "");
                    store.Grants[grant.Name] = list;
                }
            }
        }
        // A document without argv runs with no arguments, which Execute routes to help. A
        // seed-only document therefore still produces a help result.
        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("argv", out var argvJson)
            && argvJson.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in argvJson.EnumerateArray()) argv.Add(item.GetString() ?? "");
        }
        // Only a JSON true counts as cancelled. A string "true" or the number 1 does not.
        var cancelled = document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("cancelled", out var c) && c.ValueKind == JsonValueKind.True;
        object? contract = null;
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("contractVersion", out var contractJson))
        {
            // A number must fit Int32, or GetInt32 throws. Any other kind goes through GetString,
            // so null means no version. Execute later calls ToString on the value, so 1 becomes
            // "1".
            contract = contractJson.ValueKind == JsonValueKind.Number
                ? contractJson.GetInt32() : contractJson.GetString();
        }
        // Goes through Run so the result is logged in store.Invocations.
        return Run(store, argv, cancelled, contract);
    }

    /// <summary>Public scan for tests.</summary>
    public static string? ScanTestText(string? value) => ScanText(value);

    /// <summary>
    /// Checks run in a fixed order: every argv element is scanned (including any after "--"), then
    /// cancellation, then storage, then parsing. These early denials use ArgvIncludesJson because
    /// no flags are parsed yet, so ["--json", secret] yields a JSON diagnostic with exit 4.
    /// </summary>
    private static DramenexExtCliResult Execute(DramenexExtTestStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        var globalScan = ScanValues(argv);
        if (globalScan is not null)
            return Deny(store, globalScan, "/argv", ArgvIncludesJson(argv));
        // Cancellation is checked after the scan, so a leaked secret beats cancellation. The
        // result has status "cancelled" and exit 130.
        if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        var parsed = ParseArgv(argv);
        // A parse failure carries only the flags seen before the failing token. ["--bogus",
        // "--json"] therefore gives text output, while ["--json", "--bogus"] gives JSON.
        if (!parsed.Ok)
            return Deny(store, parsed.Code ?? "invalid_usage", parsed.Pointer ?? "/argv",
                parsed.FlagState.Json, parsed.Command, parsed.Flag);

        var state = parsed.FlagState;
        var jsonMode = state.Json;
        // Checked before help, so "--help -q -v" also fails with quiet_verbose_conflict.
        if (state.Quiet && state.Verbose) return Deny(store, "quiet_verbose_conflict", "/flags", jsonMode, parsed.Command);
        // The opt-in is stored on the store before any later denial and persists across calls. If
        // both flags are given, --no-telemetry wins because it is applied second.
        if (state.Telemetry) store.TelemetryOptIn = true;
        if (state.NoTelemetry) store.TelemetryOptIn = false;

        // A --contract-version flag takes precedence over the caller's value. When both are null,
        // no version check happens.
        var flagContract = state.ContractVersion ?? contractVersion?.ToString();
        // int.TryParse accepts "01" as 1, which passes, while "v1" or "1.0" fails with exit 3.
        if (flagContract is not null && (!int.TryParse(flagContract, out var cv) || cv != ContractVersion))
            return Deny(store, "unknown_contract_version", "/contractVersion", jsonMode, parsed.Command);

        var command = parsed.Command;
        // Help is shown for --help, the "help" command or no positional token, so "test --help"
        // gives help rather than a conformance run.
        if (state.Help || command == "help" || command is null)
            return Succeed(store, state, HelpDocument(store), RenderHelp(), "help");
        // Any positional other than "help" or "test" ends here, for example "build" gives
        // unknown_command with exit 2.
        if (command != "test") return Deny(store, "unknown_command", "/argv", jsonMode, command);
        // Every known lifecycle action is refused. ParseArgv has already rejected actions outside
        // Actions.
        if (parsed.Action is not null) return LifecycleDeny(store, state, parsed.Action);
        return RunConformance(store, state);
    }

    private static DramenexExtCliResult LifecycleDeny(DramenexExtTestStore store, FlagState state, string action)
    {
        // Maps the action to its diagnostic code. A code outside Actions falls back to
        // unknown_command below.
        var code = action switch
        {
            "cancel" => "streaming_cancelled",
            "trap" => "trap",
            "restart" => "restart_denied",
            "quarantine" => "quarantine",
            _ => (string?)null,
        };
        // The pointer names the action: "restart" gives restart_denied, exit 2, pointer
        // "/test/restart", plus fields stating no guest, spawn or WASM ran.
        return code is null
            ? Deny(store, "unknown_command", "/argv", state.Json, "test")
            : Deny(store, code, "/test/" + action, state.Json, "test",
                extra: DiagnosticFields(store, code, "/test/" + action, "test", new JsonObject {
                    ["action"] = action, ["executedGuest"] = false, ["productionAuthority"] = false,
                    ["sidecar"] = Sidecar, ["spawn"] = false, ["wasm"] = false, ["wasmBytes"] = null,
                }));
    }

    /// <summary>
    /// Checks run in order: project lookup, project content scan, production refusal, Go and Python
    /// refusals, native refusal, the rust-only check, grants, then the three Rust SDK steps. The
    /// first failure decides the diagnostic. Only a rust project with the invoked capability
    /// granted reaches the success document.
    /// </summary>
    private static DramenexExtCliResult RunConformance(DramenexExtTestStore store, FlagState state)
    {
        var (ok, projectCode, pointer, project) = ResolveProject(store, state.Project);
        if (!ok) return Deny(store, projectCode ?? "unknown_project", pointer ?? "/flags/project", state.Json, "test");
        // Scans even seeded project content, so a seed carrying a secret or a host file path fails
        // here.
        var tree = ScanProject(project!);
        if (tree is not null) return Deny(store, tree.Value.Code, tree.Value.Pointer, state.Json, "test");
        // Comes after project resolution and scanning, so an unknown project is reported before
        // --production.
        if (state.Production)
            return Deny(store, "production_authority_unavailable", "/authority", state.Json, "test",
                extra: DiagnosticFields(store, "production_authority_unavailable", "/authority", "test", new JsonObject {
                    ["executedGuest"] = false, ["productionAuthority"] = false,
                    ["sidecar"] = Sidecar, ["spawn"] = false,
                }));

        // --language overrides the project's language for the final rust check. The Go and Python
        // checks also test the project's own language, so either side triggers them. A "go"
        // project with --language rust is still blocked, and a project with no language and no
        // flag fails as unsupported_language_pair.
        var language = state.Language ?? project!.Language;
        // D1.C16: Go is preview / host toolchain absent; Python is preview-only.
        if (language == "go" || project!.Language == "go")
        {
            // The Go adapter is run only so its code can be reported. This branch always denies
            // with go_component_blocked.
            var go = DramenexExtGoSupport.Run(store.Go, ["--json", "go-support", "select"]);
            return Deny(store, "go_component_blocked", "/language", state.Json, "test",
                extra: DiagnosticFields(store, "go_component_blocked", "/language", "test",
                    new JsonObject {
                        ["go"] = new JsonObject {
                            ["code"] = JsonString(go.Code), ["label"] = "blocked",
                            ["reasons"] = ReasonsArray(), ["spawn"] = false,
                        },
                        ["productionAuthority"] = false, ["sidecar"] = Sidecar, ["spawn"] = false,
                    }));
        }
        if (language == "python" || project!.Language == "python")
        {
            // The Python adapter is run only so its code can be reported. This branch always
            // denies with preview_blocked.
            var py = DramenexExtPythonPreview.Run(store.Python, ["--json", "python-preview", "--opt-in", "--componentize"]);
            return Deny(store, "preview_blocked", "/toolchain", state.Json, "test",
                extra: DiagnosticFields(store, "preview_blocked", "/toolchain", "test",
                    new JsonObject {
                        ["productionAuthority"] = false,
                        ["python"] = new JsonObject {
                            ["code"] = JsonString(py.Code),
                            ["missingCommand"] = "componentize-py", ["spawn"] = false, ["support"] = "preview",
                        },
                        ["sidecar"] = Sidecar, ["spawn"] = false,
                    }));
        }

        // Native release refused without toolchain (toolchain_absent).
        if (state.Native)
        {
            // Checked before the rust-only test, so --native on a project with no language gives
            // toolchain_absent (exit 3), not unsupported_language_pair.
            var native = DramenexExtRustSdk.Run(store.Rust, ["--json", "sdk", "rust", "build"]);
            return Deny(store, "toolchain_absent", "/toolchain", state.Json, "test",
                extra: DiagnosticFields(store, "toolchain_absent", "/toolchain", "test", new JsonObject {
                    ["hosted"] = false, ["nativeBuild"] = "not-proven",
                    ["nativeBuildSupported"] = false, ["productionAuthority"] = false,
                    ["rust"] = new JsonObject {
                        ["code"] = JsonString(native.Code), ["nativeBuild"] = "not-proven", ["spawn"] = false,
                    },
                    ["sidecar"] = Sidecar, ["spawn"] = false, ["wasm"] = false, ["wasmBytes"] = null,
                }));
        }

        // A null language also fails here.
        if (language != "rust")
            return Deny(store, "unsupported_language_pair", "/language", state.Json, "test");

        // A --grant is stored permanently before the check, and duplicates are skipped. A later
        // run without --grant still passes for that capability.
        if (state.Grant is not null) AddGrant(store, project!.Id, state.Grant);
        var invoke = state.Invoke ?? DefaultInvoke;
        if (!HasGrant(store, project.Id, invoke))
            return Deny(store, "permission_denied", "/grants", state.Json, "test",
                extra: DiagnosticFields(store, "permission_denied", "/grants", "test", new JsonObject {
                    ["executedGuest"] = false, ["invoke"] = invoke, ["productionAuthority"] = false,
                    ["sidecar"] = Sidecar, ["spawn"] = false,
                }));

        // Fresh provider: documented sdk rust scaffold -> install -> stream.
        var cache = CacheRoot(project.Id);
        // The scaffold, install and stream steps run in this order on the same Rust sub-store. The
        // first failing step's code becomes the diagnostic, with a pointer naming that step. When
        // that code is null, invalid_usage is used.
        var scaffold = DramenexExtRustSdk.Run(store.Rust, ["--json", "sdk", "rust", "scaffold",
            "--language", "rust", "--profile", "compat", "--kind", "llmProviders", "--package-id", project.Id]);
        if (!scaffold.Ok)
            return Deny(store, scaffold.Code ?? "invalid_usage", "/rust/scaffold", state.Json, "test");
        var install = DramenexExtRustSdk.Run(store.Rust, ["--json", "sdk", "rust", "install"]);
        if (!install.Ok) return Deny(store, install.Code ?? "invalid_usage", "/rust/install", state.Json, "test");
        var stream = DramenexExtRustSdk.Run(store.Rust, ["--json", "sdk", "rust", "stream"]);
        // store.Files receives state.json only after all three SDK steps succeed, so failed runs
        // leave no cache entry.
        if (!stream.Ok) return Deny(store, stream.Code ?? "invalid_usage", "/rust/stream", state.Json, "test");
        // Virtual cache state (no host filesystem).
        store.Files[cache + "state.json"] = DramenexExtCli.CanonicalJson(new JsonObject {
            ["clock"] = ClockEpoch, ["invoke"] = invoke, ["sidecar"] = Sidecar, ["spawn"] = false,
        });

        // Unit adapter outputs
        var doctor = DramenexExtCli.Run(store.Cli, ["--json", "doctor"]);
        // These adapter results are only reported in the document and never cause a denial, so a
        // failing doctor or check still ends with ok true and exit 0.
        var check = DramenexExtCli.Run(store.Cli, ["--json", "check"]);
        // "new" and "build" run without --json. The document records their code and exit code
        // rather than an ok flag.
        var @new = DramenexExtCli.Run(store.Cli, ["new"]);
        var build = DramenexExtCli.Run(store.Cli, ["build"]);
        var templates = DramenexExtTemplates.Run(store.Templates, ["--json", "template", "--help"]);
        var pkgDoctor = DramenexExtDoctorCheck.Run(store.Doctor, ["--json", "check", "--project", project.Id]);
        // The build schema's executedGuest is reported true only when the adapter's JSON holds a
        // literal true.
        var schema = DramenexExtBuild.Run(store.Build, ["--json", "schema", "--project", project.Id]);

        // The stream result's JSON must carry "handle", "event" and "remaining", or GetProperty
        // throws. CloneElement builds a fresh node for each use, so handle appears twice under
        // different parents.
        var document = new JsonObject {
            ["adapters"] = new JsonObject {
                ["event"] = new JsonObject { ["fake"] = true, ["ok"] = true },
                ["request"] = new JsonObject { ["fake"] = true, ["ok"] = true },
                ["storage"] = new JsonObject { ["fake"] = true, ["ok"] = true },
            },
            ["cache"] = cache,
            ["cli"] = new JsonObject {
                ["build"] = new JsonObject { ["code"] = JsonString(build.Code), ["exitCode"] = build.ExitCode },
                ["check"] = new JsonObject { ["code"] = JsonString(check.Code), ["ok"] = check.Ok },
                ["doctor"] = new JsonObject { ["code"] = JsonString(doctor.Code), ["ok"] = doctor.Ok },
                ["new"] = new JsonObject { ["code"] = JsonString(@new.Code), ["exitCode"] = @new.ExitCode },
            },
            ["command"] = "test",
            ["compose"] = new JsonObject {
                ["buildSchema"] = new JsonObject {
                    ["code"] = JsonString(schema.Code), ["executedGuest"] = schema.Json.TryGetProperty("executedGuest", out var eg) && eg.ValueKind == JsonValueKind.True,
                    ["ok"] = schema.Ok,
                },
                ["doctorCheck"] = new JsonObject { ["code"] = JsonString(pkgDoctor.Code), ["ok"] = pkgDoctor.Ok },
                ["rust"] = new JsonObject {
                    ["action"] = "stream", ["code"] = JsonString(stream.Code),
                    ["ok"] = stream.Ok, ["spawn"] = false,
                },
                ["templates"] = templates.Ok ? JsonValue.Create("dramenex-ext-templates") : JsonString(templates.Code),
                ["templatesCache"] = "dramenex-ext://cache/templates/index.json",
            },
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documented"] = new JsonArray { "sdk rust scaffold", "sdk rust install", "sdk rust stream" },
            ["documentKind"] = "dramenex-ext-test",
            ["environment"] = EnvironmentView(),
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["fakes"] = FakesView(cache, stream.Json),
            ["grants"] = GrantsArray(store, project.Id),
            ["invoke"] = invoke,
            ["language"] = "rust",
            ["ok"] = true,
            ["packageId"] = project.Id,
            ["productionAuthority"] = false,
            ["project"] = project.Root,
            ["rust"] = new JsonObject {
                ["action"] = "stream", ["code"] = JsonString(stream.Code), ["fake"] = true,
                ["handle"] = CloneElement(stream.Json.GetProperty("handle")),
                ["ok"] = stream.Ok, ["spawn"] = false,
            },
            ["sidecar"] = Sidecar,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["stream"] = new JsonObject {
                ["event"] = CloneElement(stream.Json.GetProperty("event")),
                ["handle"] = CloneElement(stream.Json.GetProperty("handle")),
                ["remaining"] = CloneElement(stream.Json.GetProperty("remaining")),
            },
            ["telemetry"] = TelemetryView(store),
            ["wasm"] = false,
            ["wasmBytes"] = null,
        };
        // The human line is used only when neither --json nor --quiet is set.
        return Succeed(store, state, document,
            $"dramenex-ext test: {project.Id} mocked stream (sidecar={Sidecar} spawn=false)\n", "test");
    }

    /// <summary>
    /// The slow-consumer fake starts as not dropped, not parked, with highWater
    /// SlowConsumerHighWater. The stream's backpressure object overrides each field only with a
    /// matching JSON kind, so {"highWater": 8, "dropped": "true"} gives highWater 8 and dropped
    /// false.
    /// </summary>
    private static JsonObject FakesView(string cache, JsonElement streamed)
    {
        bool dropped = false;
        bool parked = false;
        int high = SlowConsumerHighWater;
        if (streamed.TryGetProperty("backpressure", out var bp) && bp.ValueKind == JsonValueKind.Object)
        {
            if (bp.TryGetProperty("dropped", out var d) && d.ValueKind == JsonValueKind.True) dropped = true;
            if (bp.TryGetProperty("parked", out var p) && p.ValueKind == JsonValueKind.True) parked = true;
            if (bp.TryGetProperty("highWater", out var h) && h.ValueKind == JsonValueKind.Number) high = h.GetInt32();
        }
        // All other fakes are fixed values. The http entry uses the Sidecar constant as a property
        // key.
        return new JsonObject {
            ["clock"] = new JsonObject { ["epoch"] = ClockEpoch, ["tz"] = "UTC" },
            ["error"] = new JsonObject { ["live"] = false, ["typed"] = true },
            ["event"] = new JsonObject { ["brokered"] = true, ["live"] = false },
            ["http"] = new JsonObject {
                ["live"] = false, [Sidecar] = true, ["network"] = "offline",
                ["request"] = new JsonObject { ["method"] = "GET", ["url"] = HttpFake },
                ["response"] = new JsonObject { ["status"] = 200 },
            },
            ["secret"] = new JsonObject { ["handles"] = new JsonArray(), ["live"] = false },
            ["slowConsumer"] = new JsonObject { ["dropped"] = dropped, ["highWater"] = high, ["parked"] = parked },
            ["storage"] = new JsonObject { ["kind"] = Storage, ["prefix"] = cache },
        };
    }

    /// <summary>
    /// Help document listing the actions, flags, commands and fakes. Its telemetry reflects the
    /// opt-in after this call's telemetry flags were applied.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtTestStore store) => new() {
        ["actions"] = ToArray(Actions),
        ["allowedFlags"] = ToArray(AllowedFlags),
        ["command"] = "help",
        ["commands"] = ToArray(Commands),
        ["contract"] = Contract,
        ["contractVersion"] = ContractVersion,
        ["documentKind"] = HelpKind,
        ["exitCode"] = 0,
        ["fakes"] = ToArray(FakeNames),
        ["ok"] = true,
        ["productionAuthority"] = false,
        ["sidecar"] = Sidecar,
        ["spawn"] = false,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store),
    };

    /// <summary>
    /// Builds the standard diagnostic, with exit code, status and telemetry, then overlays the
    /// caller's fields. Overlaid keys replace base keys, so callers can add nested objects such as
    /// "go" or "rust".
    /// </summary>
    private static JsonObject DiagnosticFields(DramenexExtTestStore store, string code, string pointer,
        string? command, JsonObject fields)
    {
        var document = new JsonObject {
            ["code"] = code, ["command"] = command, ["contract"] = Contract,
            ["contractVersion"] = ContractVersion, ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false, ["exitCode"] = ExitCodeFor(code), ["flag"] = null,
            ["ok"] = false, ["pointer"] = pointer, ["productionAuthority"] = false,
            ["sidecar"] = Sidecar, ["spawn"] = false,
            ["status"] = code == "cancelled" ? "cancelled" : "failed",
            ["storage"] = Storage, ["telemetry"] = TelemetryView(store),
        };
        // Each value is cloned because a JsonNode can belong to only one parent. Null values stay
        // null.
        foreach (var (key, value) in fields)
            document[key] = value is null ? null : CloneNode(value);
        return document;
    }

    /// <summary>
    /// Returns an error code and pointer, or the stored project.
    /// </summary>
    private static (bool Ok, string? Code, string? Pointer, DoctorProject? Project) ResolveProject(
        DramenexExtTestStore store, string? raw)
    {
        var id = raw is null ? DefaultProject : raw.Replace(ProjectPrefix, "", StringComparison.Ordinal).TrimEnd('/');
        if (raw is not null && !raw.StartsWith("dramenex-ext://", StringComparison.Ordinal))
        {
            var scanned = ScanText(raw);
            if (scanned is not null) return (false, scanned, "/flags/project", null);
            // Any bare id that fails PackageId is reported as host_path_forbidden. "My_Pkg" fails
            // this way even though it is not path-shaped.
            if (!PackageId.IsMatch(id)) return (false, "host_path_forbidden", "/flags/project", null);
        }
        // Lookup is by the normalized id in store.Projects.
        if (!store.Projects.TryGetValue(id, out var project))
            return (false, "unknown_project", "/flags/project", null);
        return (true, null, null, project);
    }

    private static (string Code, string Pointer)? ScanProject(DoctorProject project)
    {
        var strings = new List<string?>
        { project.Id, project.Root, project.Language, project.World, project.LockDigest };
        foreach (var hazard in project.Hazards) strings.Add(hazard.Kind);
        foreach (var (path, source) in project.Files)
        {
            strings.Add(path); strings.Add(source);
            // Checked during collection, so an earlier file's secret-bearing source does not win
            // over a later bad path.
            if (!path.StartsWith("dramenex-ext://", StringComparison.Ordinal))
                return ("host_path_forbidden", "/tree");
        }
        // ScanText skips null or empty entries, such as a missing world.
        foreach (var item in strings)
        {
            var code = ScanText(item);
            if (code is not null) return (code, "/project");
        }
        return null;
    }

    // ---------------------------------------------------------------- parsing

    private static Parsed ParseArgv(string[] argv)
    {
        // Splits argv into flags and positional tokens, stopping at "--", which turns the rest
        // into positional tokens. Failures return the flag state collected so far and the first
        // positional token seen. After the loop, tokens decide the command and any action.
        var state = new FlagState();
        var tokens = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var arg = argv[index];
            // Tokens after "--" are not scanned here, but Execute has already scanned every argv
            // element.
            if (arg == "--") { tokens.AddRange(argv.Skip(index + 1)); break; }
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                // Splits on the first "=", so "--project=a=b" gives the key "--project" and the
                // value "a=b".
                var eq = arg.IndexOf('=');
                var key = eq == -1 ? arg : arg[..eq];
                var inline = eq == -1 ? null : arg[(eq + 1)..];
                // The flag name is echoed only when it matches SafeFlag, so arbitrary text is
                // never reflected into the diagnostic.
                if (!LongFlags.TryGetValue(key, out var flag))
                    return Fail("unknown_flag", "/flags", state, tokens.FirstOrDefault(), flag: SafeFlag.IsMatch(key) ? key : null);
                if (flag.Boolean)
                {
                    // Boolean flags given an inline value, such as "--json=true", count as unknown
                    // flags.
                    if (inline is not null) return Fail("unknown_flag", "/flags", state, tokens.FirstOrDefault(), flag: SafeFlag.IsMatch(key) ? key : null);
                    SetFlag(ref state, flag.Key, true, null);
                    continue;
                }
                // A value flag takes its inline value or the next element. The index advances past
                // the next element even when it is absent.
                string? value = inline ?? (index + 1 < argv.Length ? argv[index + 1] : null);
                if (inline is null) index++;
                // A missing value or one starting with "-" fails. "--project --json" and
                // "--contract-version -1" both give invalid_usage.
                if (value is null || value.StartsWith('-')) return Fail("invalid_usage", "/flags", state, tokens.FirstOrDefault());
                // Values are scanned again so the failure is reported with the "/flags" pointer.
                var scanned = ScanText(value);
                if (scanned is not null) return Fail(scanned, "/flags", state, tokens.FirstOrDefault());
                SetFlag(ref state, flag.Key, false, value);
                continue;
            }
            // Two-character dash tokens are short flags. Only -h, -j, -q and -v are known.
            if (arg.StartsWith('-') && arg.Length == 2)
            {
                if (!ShortFlags.TryGetValue(arg, out var flag))
                    return Fail("unknown_flag", "/flags", state, tokens.FirstOrDefault(), flag: SafeShort.IsMatch(arg) ? arg : null);
                SetFlag(ref state, flag, true, null);
                continue;
            }
            // Any other dash token, such as "-" or "-abc", is an unknown flag and its name is not
            // echoed.
            if (arg.StartsWith('-'))
                return Fail("unknown_flag", "/flags", state, tokens.FirstOrDefault());
            // Positional tokens that look sensitive fail with the "/argv" pointer.
            var text = ScanText(arg);
            if (text is not null) return Fail(text, "/argv", state, tokens.FirstOrDefault());
            tokens.Add(arg);
        }
        // A leading "test" before "help" or "test" is dropped. "test help" becomes the help
        // command, and "test test cancel" becomes "test cancel".
        if (tokens.Count > 0 && tokens[0] == "test"
            && tokens.Count > 1 && KnownCommands.Contains(tokens[1]))
            tokens.RemoveAt(0);
        var command = tokens.FirstOrDefault();
        var action = tokens.Count > 1 ? tokens[1] : null;
        if (command == "test")
        {
            // "test" allows at most one action token, so "test cancel extra" gives invalid_usage.
            if (tokens.Count > 2) return Fail("invalid_usage", "/argv", state, command, action);
            if (action is not null && !KnownActions.Contains(action))
                return Fail("unknown_command", "/test", state, command, action);
            return new Parsed(true, null, null, state, command, action);
        }
        // Other commands allow a single token. "help me" gives invalid_usage, while a lone unknown
        // word passes through to Execute's unknown_command.
        if (tokens.Count > 1) return Fail("invalid_usage", "/argv", state, command, action);
        return new Parsed(true, null, null, state, command, null);
    }

    /// <summary>
    /// Boolean keys only set their field to true. Value keys store the text, so a repeated value
    /// flag keeps the last value.
    /// </summary>
    private static void SetFlag(ref FlagState state, string key, bool boolean, string? value)
    {
        switch (key)
        {
            case "help": state.Help = true; break;
            case "json": state.Json = true; break;
            case "quiet": state.Quiet = true; break;
            case "verbose": state.Verbose = true; break;
            case "telemetry": state.Telemetry = true; break;
            case "noTelemetry": state.NoTelemetry = true; break;
            case "native": state.Native = true; break;
            case "production": state.Production = true; break;
            case "contractVersion": state.ContractVersion = value; break;
            case "project": state.Project = value; break;
            case "language": state.Language = value; break;
            case "grant": state.Grant = value; break;
            case "invoke": state.Invoke = value; break;
        }
    }

    /// <summary>
    /// Parse outcome. Ok false carries a code, a pointer and an optional echoable flag name for
    /// Deny.
    /// </summary>
    private readonly record struct Parsed(
        bool Ok, string? Code, string? Pointer, FlagState FlagState, string? Command, string? Action, string? Flag = null);

    /// <summary>
    /// Mutable struct copied by value. SetFlag takes it by ref so the parse loop's updates stick,
    /// and Fail stores a copy of the state at the failure point.
    /// </summary>
    private struct FlagState
    {
        public bool Help, Json, Quiet, Verbose, Telemetry, NoTelemetry, Native, Production;
        public string? ContractVersion, Project, Language, Grant, Invoke;
    }

    // ---------------------------------------------------------------- outputs

    private static Parsed Fail(string code, string pointer, FlagState state, string? command, string? action = null, string? flag = null)
        => new(false, code, pointer, state, command, action, flag);

    /// <summary>
    /// In JSON mode stdout is the canonical document plus a newline. With --quiet it is empty, and
    /// otherwise it is the human text. Verbose stderr is written only outside JSON and quiet modes.
    /// </summary>
    private static DramenexExtCliResult Succeed(
        DramenexExtTestStore store, FlagState state, JsonObject document, string humanStdout, string command)
    {
        // The canonical text is parsed back and the root element cloned, so the returned
        // JsonElement outlives the disposed JsonDocument.
        var canon = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canon);
        var json = parsed.RootElement.Clone();
        var jsonMode = state.Json;
        var stdout = jsonMode ? canon + "\n" : state.Quiet ? "" : humanStdout;
        // Guarantees non-empty stdout ends with a newline. Empty quiet output stays empty.
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        var stderr = !jsonMode && !state.Quiet && state.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n" : "";
        // Success always carries status "ok", a null code, exit 0 and a null pointer, and Seal
        // still scans it.
        return Seal(new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, json, jsonMode, null, store.Storage, json), store);
    }

    /// <summary>
    /// A denial writes the canonical diagnostic to stdout in JSON mode. Otherwise it writes only
    /// "dramenex-ext: &lt;code&gt;" to stderr.
    /// </summary>
    private static DramenexExtCliResult Deny(
        DramenexExtTestStore store, string code, string pointer, bool jsonMode,
        string? command = null, string? flag = null, JsonObject? extra = null)
    {
        // For example, "unknown_project" gives 2 and "cancelled" gives 130.
        var exitCode = ExitCodeFor(code);
        var status = code == "cancelled" ? "cancelled" : "failed";
        // A supplied extra document replaces this default entirely. Callers build extra with
        // DiagnosticFields, so it carries the same base fields.
        var document = extra ?? new JsonObject {
            ["code"] = code, ["command"] = JsonString(command), ["contract"] = Contract,
            ["contractVersion"] = ContractVersion, ["documentKind"] = "dramenex-ext-diagnostic",
            ["exitCode"] = exitCode, ["flag"] = JsonString(flag), ["ok"] = false,
            ["pointer"] = pointer, ["productionAuthority"] = false,
            ["sidecar"] = Sidecar, ["spawn"] = false, ["status"] = status,
            ["storage"] = Storage, ["telemetry"] = TelemetryView(store),
        };
        var canon = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canon);
        var json = parsed.RootElement.Clone();
        return Seal(new DramenexExtCliResult(false, status, code, exitCode, command,
            jsonMode ? canon + "\n" : "",
            jsonMode ? "" : $"dramenex-ext: {code}\n",
            json, jsonMode, pointer, store.Storage, json), store);
    }

    /// <summary>
    /// Last step for every result. stdout, stderr and the canonical JSON are joined and checked by
    /// DramenexExtCli's sensitive-material check and by ScanText. A hit replaces the whole result.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtTestStore store)
    {
        // No credential-shaped value in any guest-visible view.
        var combined = result.Stdout + "\n" + result.Stderr + "\n" + DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!);
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(combined) || ScanText(combined) is not null)
        {
            // The replacement is fixed: stdout is empty even in JSON mode, the diagnostic goes
            // only to stderr, and the document's command is null, though the result object keeps
            // the original command.
            using var parsed = JsonDocument.Parse(DramenexExtCli.CanonicalJson(new JsonObject {
                ["code"] = "secret_in_cli", ["command"] = null, ["contract"] = Contract,
                ["contractVersion"] = ContractVersion, ["documentKind"] = "dramenex-ext-diagnostic",
                ["exitCode"] = ExitCodes["secret_in_cli"], ["flag"] = null, ["ok"] = false,
                ["pointer"] = "/argv", ["productionAuthority"] = false,
                ["sidecar"] = Sidecar, ["spawn"] = false,
                ["status"] = "failed", ["storage"] = Storage, ["telemetry"] = TelemetryView(store),
            }));
            var doc = parsed.RootElement;
            return new DramenexExtCliResult(false, "failed", "secret_in_cli",
                ExitCodes["secret_in_cli"], result.Command, "",
                "dramenex-ext: secret_in_cli\n", doc.Clone(), result.JsonMode, "/argv", Storage: store.Storage);
        }
        return result;
    }

    /// <summary>
    /// Both fields mirror the single opt-in flag stored on the store.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtTestStore store) => new() {
        ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn,
    };

    /// <summary>
    /// Fixed environment view reported in the success document, with no value read from the host.
    /// </summary>
    private static JsonObject EnvironmentView() => new() {
        ["LANG"] = "C", ["SOURCE_DATE_EPOCH"] = ClockEpoch, ["TZ"] = "UTC",
        ["network"] = "offline", ["os"] = "contract-virtual", ["rid"] = "contract-virtual",
    };

    /// <summary>
    /// Looks here first, then in DramenexExtCli.ExitCodes, and returns 1 when neither table knows
    /// the code.
    /// </summary>
    private static int ExitCodeFor(string code)
        => ExitCodes.TryGetValue(code, out var value) ? value : DramenexExtCli.ExitCodes.TryGetValue(code, out var cli) ? cli : 1;

    // ---------------------------------------------------------------- security

    private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Contains("--json") || argv.Contains("-j");

    /// <summary>
    /// Returns the first non-null ScanText code in argv order, so the earliest offending argument
    /// decides the code.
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
    /// Order sets precedence: a value holding both "sk_test_" and "bearer x" gives secret_in_cli,
    /// not private_token_forbidden.
    /// </summary>
    private static string? ScanText(string? value)
    {
        // Null and empty values are never flagged.
        if (string.IsNullOrEmpty(value)) return null;
        if (value.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(value)) return "secret_in_cli";
        if (value.Contains(PrivateTokenCanary, StringComparison.Ordinal) || PrivateToken.IsMatch(value)) return "private_token_forbidden";
        if (value.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(value)) return "host_path_forbidden";
        return null;
    }

    private static bool LooksLikeHostPath(string value)
    {
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return false;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        // The second test matches a drive letter followed by a backslash at the start.
        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    // ---------------------------------------------------------------- state

    private static void AddGrant(DramenexExtTestStore store, string packageId, string name)
    {
        // Creates the package's list on first use and skips names already present, so repeated
        // grants do not duplicate.
        if (!store.Grants.TryGetValue(packageId, out var list)) { list = []; store.Grants[packageId] = list; }
        if (!list.Contains(name, StringComparer.Ordinal)) list.Add(name);
    }

    /// <summary>
    /// True only when the package has a list containing the exact name, compared ordinally.
    /// </summary>
    private static bool HasGrant(DramenexExtTestStore store, string packageId, string name)
        => store.Grants.TryGetValue(packageId, out var list) && list.Contains(name, StringComparer.Ordinal);

    /// <summary>
    /// Copies the file map and the hazard list into new collections, so changes to the copy's
    /// collections leave the source untouched.
    /// </summary>
    internal static DoctorProject CloneProject(DoctorProject source) => new(source.Id, source.Root, source.Language,
        source.SupportTier, source.World, new Dictionary<string, string>(source.Files, StringComparer.Ordinal),
        source.LockDigest, source.Hazards.Select(item => new DoctorHazard(item.Kind, item.Pointer)).ToList());

    /// <summary>
    /// Turns a seeded fixture object into a DoctorProject. The root always comes from the id. A
    /// missing or null language or world stays null, a missing supportTier becomes "declarative",
    /// and missing file, hazard or digest strings become empty.
    /// </summary>
    private static DoctorProject NormalizeProject(string id, JsonElement input)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        if (input.TryGetProperty("files", out var filesRaw) && filesRaw.ValueKind == JsonValueKind.Object)
            foreach (var item in filesRaw.EnumerateObject()) files[item.Name] = item.Value.GetString() ?? "";
        var hazards = new List<DoctorHazard>();
        if (input.TryGetProperty("hazards", out var hazardsRaw) && hazardsRaw.ValueKind == JsonValueKind.Array)
            foreach (var item in hazardsRaw.EnumerateArray())
                hazards.Add(new DoctorHazard(item.TryGetProperty("kind", out var k) ? k.GetString() ?? "" : "", item.TryGetProperty("pointer", out var p) ? p.GetString() ?? "" : ""));
        // The digest is read only from lock.digest and defaults to an empty string.
        var digest = input.TryGetProperty("lock", out var lockEl) && lockEl.TryGetProperty("digest", out var digestEl) ? digestEl.GetString() ?? "" : "";
        return new DoctorProject(id, ProjectRoot(id),
            input.TryGetProperty("language", out var lang) && lang.ValueKind != JsonValueKind.Null ? lang.GetString() : null,
            input.TryGetProperty("supportTier", out var tier) ? tier.GetString() ?? "declarative" : "declarative",
            input.TryGetProperty("world", out var world) && world.ValueKind != JsonValueKind.Null ? world.GetString() : null,
            files, digest, hazards);
    }

    // ---------------------------------------------------------------- json

    private static JsonArray ToArray(IEnumerable<string> values) { var array = new JsonArray(); foreach (var item in values) array.Add(item); return array; }

    /// <summary>
    /// Returns grants sorted ordinally without reordering the stored list. A package with no entry
    /// gives an empty array.
    /// </summary>
    private static JsonArray GrantsArray(DramenexExtTestStore store, string packageId)
    {
        var array = new JsonArray();
        if (!store.Grants.TryGetValue(packageId, out var list)) return array;
        foreach (var item in list.OrderBy(item => item, StringComparer.Ordinal)) array.Add(item);
        return array;
    }

    /// <summary>
    /// Copies the Go adapter's published reason codes into a fresh array for each diagnostic.
    /// </summary>
    private static JsonArray ReasonsArray()
    {
        var array = new JsonArray();
        foreach (var item in DramenexExtGoSupport.ReasonCodes) array.Add(item);
        return array;
    }

    /// <summary>
    /// Clones a node through its JSON text so it can gain a new parent.
    /// </summary>
    private static JsonNode CloneNode(JsonNode node) => JsonNode.Parse(node.ToJsonString())!;
    private static JsonNode CloneElement(JsonElement element) => JsonNode.Parse(element.GetRawText())!;
    /// <summary>
    /// Maps null to a JSON null rather than an empty string.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);
}
