using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Text.Unicode;

#nullable disable

// Kernel-only Rust SDK authoring facade for the sanctioned dramenex-ext registry surface.
// Contract-only and brokered-memory: no native rustc/cargo resolution or spawn.
namespace Dramenex.Contracts.Extensions
{
    public static class DramenexExtRustSdk
    {
        public const string Contract = "dramenex.extensions.cli";
        public const int ContractVersion = 1;
        public const string Kind = "dramenex-ext-rust-sdk";
        public const string Storage = "brokered-memory";
        /// <summary>
        /// Canary values: ScanSdkText classifies any text containing them as forbidden, so they are
        /// rejected in argv and also in final output through Seal.
        /// </summary>
        public const string SecretCanary = "sk_live_dramenex4004canaryNEVER";
        public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
        public const string PrivateTokenCanary = "ntcmd_dramenex4004private";
        /// <summary>
        /// Root of every default virtual SDK tree; SdkRoot appends profile and package id, and the
        /// help document reports it as the sdk path.
        /// </summary>
        public const string Prefix = "dramenex-ext://sdk/rust/";
        public const string DocumentKind = "dramenex-ext-rust-sdk";
        public const string HelpKind = "dramenex-ext-rust-sdk-help";
        public const string Shipping = "contract-only";
        public const string NativeBuild = "not-proven";
        public const string Language = "rust";
        /// <summary>
        /// Pins are reported in help, in ResolveToolchain and in templates. The compat profile
        /// pairs the compat wit-bindgen pin with the wasip1 target, and native-async pairs the
        /// other pin with wasip2.
        /// </summary>
        public const string PinCargo = "1.96.0";
        public const string PinRustc = "1.96.0";
        public const string PinWasmTools = "1.239.0";
        public const string PinWasmtime = "48.0.1";
        public const string PinWitBindgenCompat = "0.46.0";
        public const string PinWitBindgenNativeAsync = "0.58";
        public const string PinTargetCompat = "wasm32-wasip1";
        public const string PinTargetNativeAsync = "wasm32-wasip2";

        /// <summary>
        /// Also backs ActionSet, which ParseArgv uses to decide whether the second positional word
        /// is an action or a language.
        /// </summary>
        public static readonly IReadOnlyList<string> Actions = new[] { "build", "cancel", "conformance", "dispose", "install", "pack", "scaffold", "stream" };
        public static readonly IReadOnlyList<string> Profiles = new[] { "compat", "native-async" };
        public static readonly IReadOnlyList<string> LanguagesAvailable = new[] { "rust" };
        /// <summary>
        /// Execute rejects these languages with unsupported_matrix_cell before any action runs.
        /// </summary>
        public static readonly IReadOnlyList<string> LanguagesUnavailable = new[] { "csharp", "go", "http", "java", "node", "python" };
        public static readonly IReadOnlyList<string> Kinds = new[] { "backgroundServices", "llmProviders", "storageProviders", "tools" };
        public static readonly IReadOnlyList<string> Modules = new[]
        {
            "adapters/event", "adapters/request", "adapters/storage", "backpressure", "broker", "cancel", "config", "error", "fake", "pubsub"
        };
        public static readonly IReadOnlyList<string> Adapters = new[] { "event", "request", "storage" };
        public static readonly IReadOnlyList<string> Flags = new[]
        {
            "--contract-version", "--dry-run", "--force", "--help", "--json", "--kind", "--language", "--native", "--no-telemetry", "--non-interactive", "--output", "--package-id", "--profile", "--quiet", "--telemetry", "--verbose"
        };
        /// <summary>
        /// Paths only: they are copied into every WIT lock document and are never read.
        /// </summary>
        public static readonly IReadOnlyList<string> WitSources = new[]
        {
            "docs/dramenex-platform/contracts/extensions/wit/events/broker-async.wit",
            "docs/dramenex-platform/contracts/extensions/wit/events/broker-compat.wit",
            "docs/dramenex-platform/contracts/extensions/wit/llm/provider-async.wit",
            "docs/dramenex-platform/contracts/extensions/wit/llm/provider-compat.wit",
            "docs/dramenex-platform/contracts/extensions/wit/storage/provider-async.wit",
            "docs/dramenex-platform/contracts/extensions/wit/storage/provider-compat.wit"
        };
        /// <summary>
        /// Usage errors map to 2, contract, storage and toolchain problems to 3, sensitive-material
        /// denials to 4 and cancellation to 130. ExitCodeFor falls back to the shared CLI table and
        /// then to 1.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["ok"] = 0,
            ["unknown_command"] = 2,
            ["unknown_flag"] = 2,
            ["invalid_usage"] = 2,
            ["invalid_completion_shell"] = 2,
            ["quiet_verbose_conflict"] = 2,
            ["unsupported_matrix_cell"] = 2,
            ["not_scaffolded"] = 2,
            ["not_installed"] = 2,
            ["no_stream"] = 2,
            ["already_disposed"] = 2,
            ["unknown_contract_version"] = 3,
            ["unsupported_storage"] = 3,
            ["toolchain_absent"] = 3,
            ["secret_in_cli"] = 4,
            ["host_path_forbidden"] = 4,
            ["private_token_forbidden"] = 4,
            ["cancelled"] = 130
        };
        private static readonly HashSet<string> AvailableLanguageSet = new(LanguagesAvailable, StringComparer.Ordinal);
        private static readonly HashSet<string> UnavailableLanguageSet = new(LanguagesUnavailable, StringComparer.Ordinal);
        private static readonly HashSet<string> ProfileSet = new(Profiles, StringComparer.Ordinal);
        private static readonly HashSet<string> ActionSet = new(Actions, StringComparer.Ordinal);
        private static readonly HashSet<string> KindSet = new(Kinds, StringComparer.Ordinal);
        /// <summary>
        /// Substrings that mark generated content as a copy of WIT definitions. The generated
        /// broker.rs comment mentions http-stream and secret-use but not "http-stream: func", so it
        /// does not match.
        /// </summary>
        private static readonly string[] ForbiddenWit =
        {
            "http-stream: func", "secret-use: func", "interface broker", "world provider-compat {",
            "world provider-async {", "world event-compat {", "world event-async {"
        };
        /// <summary>
        /// Boolean flags take no value, and "--json=x" is rejected as unknown_flag. Value flags
        /// accept either "--profile=compat" or "--profile compat"; in the second form the next
        /// token is consumed.
        /// </summary>
        private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags = new(StringComparer.Ordinal)
        {
            ["--help"] = ("help", true), ["--json"] = ("json", true), ["--quiet"] = ("quiet", true), ["--verbose"] = ("verbose", true),
            ["--telemetry"] = ("telemetry", true), ["--no-telemetry"] = ("noTelemetry", true), ["--contract-version"] = ("contractVersion", false),
            ["--language"] = ("language", false), ["--profile"] = ("profile", false), ["--package-id"] = ("packageId", false), ["--kind"] = ("kind", false),
            ["--output"] = ("output", false), ["--force"] = ("force", true), ["--dry-run"] = ("dryRun", true), ["--native"] = ("native", true),
            ["--non-interactive"] = ("nonInteractive", true)
        };
        /// <summary>
        /// Short forms exist only for boolean flags and must be exactly two characters, so combined
        /// forms such as "-hj" are rejected.
        /// </summary>
        private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
        {
            ["-h"] = "help", ["-j"] = "json", ["-q"] = "quiet", ["-v"] = "verbose"
        };
        /// <summary>
        /// Help rows are padded to 26 columns by RenderHelp so descriptions line up.
        /// </summary>
        private static readonly (string Flag, string Description)[] FlagHelp =
        {
            ("--dry-run", "Propose a tree without committing it"),
            ("--force", "Overwrite an existing virtual SDK tree"),
            ("--kind <kind>", "Executable kind (llmProviders|storageProviders|tools|backgroundServices)"),
            ("--language <lang>", "Must be rust on this SDK"),
            ("--native", "Request a native wasm pack (fails when the pinned toolchain is absent)"),
            ("--non-interactive", "Require flags; do not prompt"),
            ("--output <dramenex-ext://>", "Virtual SDK root"),
            ("--package-id <id>", "Package id"),
            ("--profile <profile>", "compat or native-async")
        };
        private static readonly (string Flag, string Description)[] GlobalHelp =
        {
            ("--contract-version <n>", "Require CLI contract version"),
            ("--help, -h", "Show help"),
            ("--json, -j", "Write canonical JSON to stdout"),
            ("--no-telemetry", "Leave telemetry off"),
            ("--quiet, -q", "Suppress non-error human output"),
            ("--telemetry", "Opt in to telemetry (default: off)"),
            ("--verbose, -v", "Write extra diagnostics to stderr")
        };
        /// <summary>
        /// Two to 128 characters: a lowercase letter or digit, then lowercase letters, digits, dots
        /// or hyphens. "a" fails because it is too short, and "demo-pkg.v1" passes.
        /// </summary>
        private static readonly Regex PackageId = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// SafeFlag and SafeShort only decide whether an unknown flag name is echoed in the
        /// diagnostic's flag field; a name that fails the pattern is reported as null.
        /// </summary>
        private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// A store created with a storage value other than "brokered-memory" makes every sdk call
        /// end in unsupported_storage.
        /// </summary>
        public static DramenexExtRustSdkStore CreateStore(string storage = null) => new(storage);

        public static string SdkRoot(string profile, string packageId) => $"{Prefix}{profile}/{packageId}/";

        /// <summary>
        /// Each call gets a fresh store, so state from scaffold or install does not carry over;
        /// multi-step flows need the store overload.
        /// </summary>
        public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object contractVersion = null, string storage = null)
            => Run(CreateStore(storage), argv, cancelled, contractVersion);

        public static DramenexExtCliResult Run(DramenexExtRustSdkStore store, IEnumerable<string> argv, bool cancelled = false, object contractVersion = null)
        {
            // Null argv items become empty strings, which ScanSdkText treats as clean.
            var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
            // Records a summary tuple for each call and keeps only the latest 32, dropping the
            // oldest first.
            store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
            if (store.Invocations.Count > 32) store.Invocations.RemoveAt(0);
            return result;
        }

        public static string RenderHelp()
        {
            var flagsHelp = string.Join("\n", FlagHelp.Select(item => "  " + item.Flag.PadRight(26) + item.Description));
            var globalHelpText = string.Join("\n", GlobalHelp.Select(item => "  " + item.Flag.PadRight(26) + item.Description));
            return string.Join("\n", new[]
            {
                "dramenex-ext sdk rust - Rust extension SDK (contract-only)",
                "",
                "Usage:",
                "  dramenex-ext sdk rust <action> [options]",
                "",
                "Actions: " + string.Join(", ", Actions),
                "Profiles: " + string.Join(", ", Profiles),
                "Available language: rust",
                "Unavailable languages: " + string.Join(", ", LanguagesUnavailable),
                "",
                "SDK options:",
                flagsHelp,
                "",
                "Global options:",
                globalHelpText,
                "",
                "Pins: rustc " + PinRustc + ", cargo " + PinCargo + ", wasm-tools " + PinWasmTools + ", wit-bindgen " + PinWitBindgenCompat + "/" + PinWitBindgenNativeAsync,
                "Native build: not-proven (no rustc/cargo/wasm-tools spawn)",
                ""
            });
        }

        // Any file path ending in .wit, OR any file content that contains one of the
        // forbidden WIT interface/world headers.
        public static bool TreeDuplicatesWitContract(IReadOnlyDictionary<string, string> files)
        {
            // Returns true on the first offending file. Paths are matched by suffix and contents
            // by ordinal substring search, so the match is case-sensitive.
            foreach (var pair in files)
            {
                if (pair.Key.EndsWith(".wit", StringComparison.Ordinal)) return true;
                foreach (var needle in ForbiddenWit)
                    if (pair.Value.Contains(needle, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        // rustc/cargo/wasm-tools present+version flags, the pinned versions, and the absent set
        // (rustc, cargo, wasm-tools - in that order). No spawn.
        public static JsonObject ResolveToolchain(DramenexExtRustSdkStore store)
        {
            // ToolView turns a missing probe into (false, null). An absent tool therefore appears
            // in the absent list and carries a JSON null version.
            var (rustcHas, rustcVersion) = ToolView(store.Toolchain.Rustc);
            var (cargoHas, cargoVersion) = ToolView(store.Toolchain.Cargo);
            var (wasmHas, wasmVersion) = ToolView(store.Toolchain.WasmTools);
            var absent = new JsonArray();
            if (!rustcHas) absent.Add("rustc");
            if (!cargoHas) absent.Add("cargo");
            if (!wasmHas) absent.Add("wasm-tools");
            return new JsonObject
            {
                ["absent"] = absent,
                ["nativeBuild"] = NativeBuild,
                ["pins"] = PinsNode(),
                ["present"] = new JsonObject { ["cargo"] = cargoHas, ["rustc"] = rustcHas, ["wasmTools"] = wasmHas },
                ["shipping"] = Shipping,
                ["spawn"] = false,
                ["versions"] = new JsonObject
                {
                    ["cargo"] = JsonString(cargoVersion), ["rustc"] = JsonString(rustcVersion), ["wasmTools"] = JsonString(wasmVersion),
                    ["witBindgenCompat"] = PinWitBindgenCompat, ["witBindgenNativeAsync"] = PinWitBindgenNativeAsync
                }
            };
        }

        /// <summary>
        /// Runs the fixture through ApplyDocument on the given store, or on a fresh one, and
        /// compares only the fields present under "expected". The fixture passes when no field
        /// mismatches.
        /// </summary>
        public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Ok) EvaluateFixture(JsonElement document, DramenexExtRustSdkStore store = null)
        {
            store ??= CreateStore();
            var result = ApplyDocument(document, store);
            var mismatches = new List<string>();
            if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
            {
                if (expected.TryGetProperty("ok", out var ok) && result.Ok != ok.GetBoolean()) mismatches.Add("ok");
                // An expected null or undefined code requires the result code to be null as well.
                if (expected.TryGetProperty("code", out var code) && result.Code != (code.ValueKind == JsonValueKind.Null || code.ValueKind == JsonValueKind.Undefined ? null : code.GetString())) mismatches.Add("code");
                if (expected.TryGetProperty("exitCode", out var exitCode) && result.ExitCode != exitCode.GetInt32()) mismatches.Add("exitCode");
                if (expected.TryGetProperty("command", out var command) && result.Command != command.GetString()) mismatches.Add("command");
                if (expected.TryGetProperty("status", out var status) && result.Status != status.GetString()) mismatches.Add("status");
                // jsonMatches is false whenever no json is expected. Because of this, stdout is
                // compared below only when the expected JSON is absent or does not match, and a
                // matching JSON body exempts the stdout text.
                bool jsonMatches = expected.TryGetProperty("json", out var expectedJson)
                    && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())) == DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText()));
                if (expected.TryGetProperty("json", out expectedJson) && !jsonMatches) mismatches.Add("json");
                if (expected.TryGetProperty("stdout", out var stdout) && result.Stdout != stdout.GetString() && !jsonMatches) mismatches.Add("stdout");
            }
            return (result, mismatches, mismatches.Count == 0);
        }

        public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtRustSdkStore store)
        {
            // A "commands" array runs each entry recursively against the same store, so earlier
            // steps set up later ones; only the last result is returned. An empty array yields an
            // invalid_usage denial.
            if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
            {
                DramenexExtCliResult last = null;
                foreach (var command in commands.EnumerateArray()) last = ApplyDocument(command, store);
                return last ?? Deny(store, "invalid_usage", "/argv", false);
            }
            // Seed files are merged into the store before argv runs, so a fixture can simulate an
            // existing tree, for example to trigger a scaffold collision.
            if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("seed", out var seed) && seed.ValueKind == JsonValueKind.Object
                && seed.TryGetProperty("files", out var seedFiles) && seedFiles.ValueKind == JsonValueKind.Object)
                foreach (var property in seedFiles.EnumerateObject()) store.Files[property.Name] = property.Value.GetString() ?? "";
            var argv = new List<string>();
            if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvElement) && argvElement.ValueKind == JsonValueKind.Array)
                foreach (var item in argvElement.EnumerateArray()) argv.Add(item.GetString() ?? "");
            // Only a literal JSON true counts as cancelled.
            var cancelled = document.ValueKind == JsonValueKind.Object && document.TryGetProperty("cancelled", out var cancelElement) && cancelElement.ValueKind == JsonValueKind.True;
            object contractVersion = null;
            if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var cv))
                contractVersion = cv.ValueKind == JsonValueKind.Number ? cv.GetInt32() : cv.GetString();
            return Run(store, argv, cancelled, contractVersion);
        }

        private static DramenexExtCliResult Execute(DramenexExtRustSdkStore store, string[] argv, bool cancelled, object contractVersion)
        {
            // Scanning happens before the cancellation and storage checks, so sensitive input is
            // reported even on a cancelled run. JSON mode is guessed from raw tokens here because
            // nothing has been parsed yet.
            var scan = ScanValues(argv);
            if (scan != null) return Deny(store, scan, "/argv", ArgvIncludesJson(argv));
            if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
            if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));
            var parsed = ParseArgv(argv);
            if (!parsed.Ok) return Deny(store, parsed.Code, parsed.Pointer, parsed.Flags.Json, parsed.Command, parsed.Flag);
            // Any first positional word other than "sdk", including none, is delegated with the
            // original argv to the shared CLI on store.Cli.
            if (parsed.Command != "sdk") return DramenexExtCli.Run(store.Cli, argv, cancelled, contractVersion);
            var flags = parsed.Flags;
            if (flags.Quiet && flags.Verbose) return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, "sdk");
            // Telemetry choice persists on the store. If both flags are given, NoTelemetry is
            // applied second and wins.
            if (flags.Telemetry) store.TelemetryOptIn = true;
            if (flags.NoTelemetry) store.TelemetryOptIn = false;
            // The --contract-version flag overrides the caller's value. It must parse to 1: "01"
            // is accepted and "2" or "one" is denied.
            var effectiveContractVersion = flags.ContractVersion ?? contractVersion?.ToString();
            if (effectiveContractVersion != null && (!int.TryParse(effectiveContractVersion, out var parsedVersion) || parsedVersion != 1))
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, "sdk");
            // Bare "sdk", "sdk help" or any --help shows help before language and action are
            // validated.
            if (flags.Help || parsed.Action == "help" || (parsed.Action == null && parsed.Language == null))
                return Succeed(store, flags, HelpDocument(store), RenderHelp(), "sdk");
            // Language comes from --language, then the positional language word, then rust. For
            // example, "sdk go build" is denied as unsupported_matrix_cell.
            var language = flags.Language ?? parsed.Language ?? Language;
            if (UnavailableLanguageSet.Contains(language) || !AvailableLanguageSet.Contains(language)) return Deny(store, "unsupported_matrix_cell", "/language", flags.Json, "sdk");
            var action = parsed.Action;
            if (action == null || !ActionSet.Contains(action)) return Deny(store, "invalid_usage", "/action", flags.Json, "sdk");
            if (flags.Output != null && !flags.Output.StartsWith("dramenex-ext://", StringComparison.Ordinal))
                return Deny(store, "host_path_forbidden", "/flags/output", flags.Json, "sdk");
            // Profile and kind fall back to the values of the last committed scaffold, so later
            // actions reuse them without flags.
            var profile = flags.Profile ?? store.LastProfile ?? "compat";
            if (!ProfileSet.Contains(profile)) return Deny(store, "unsupported_matrix_cell", "/profile", flags.Json, "sdk");
            var kind = flags.Kind ?? store.LastKind ?? "llmProviders";
            if (!KindSet.Contains(kind)) return Deny(store, "unsupported_matrix_cell", "/kind", flags.Json, "sdk");
            var ctx = new ActionContext(language, profile, kind);
            // The ActionSet check above already limits action to these cases, so the default arm
            // only guards the switch.
            return action switch
            {
                "scaffold" => Scaffold(store, flags, ctx),
                "build" => NativeDenied(store, flags, "build", ctx),
                "pack" => Pack(store, flags, ctx),
                "install" => Install(store, flags, ctx),
                "stream" => Stream(store, flags, ctx),
                "cancel" => CancelStream(store, flags, ctx),
                "dispose" => DisposeStream(store, flags, ctx),
                "conformance" => Conformance(store, flags, ctx),
                _ => Deny(store, "invalid_usage", "/action", flags.Json, "sdk")
            };
        }

        /// <summary>
        /// Tokenizes argv into a FlagState and up to three positional words. On failure it returns
        /// the code, a JSON pointer, the flags seen so far and the first positional word as the
        /// command.
        /// </summary>
        private static ParseResult ParseArgv(string[] argv)
        {
            var flags = new FlagState();
            var rest = new List<string>();
            for (var index = 0; index < argv.Length; index++)
            {
                var token = argv[index];
                // Tokens after "--" become positional without flag parsing; Execute has already
                // scanned them for sensitive text.
                if (token == "--") { rest.AddRange(argv.Skip(index + 1)); break; }
                if (token.StartsWith("--", StringComparison.Ordinal))
                {
                    var equals = token.IndexOf('=');
                    var name = equals == -1 ? token : token[..equals];
                    var inline = equals == -1 ? null : token[(equals + 1)..];
                    if (!LongFlags.TryGetValue(name, out var flag))
                        return new ParseResult(false, "unknown_flag", "/flags", flags, rest.FirstOrDefault(), SafeFlag.IsMatch(name) ? name : null, null, null);
                    if (flag.Boolean)
                    {
                        if (inline != null) return new ParseResult(false, "unknown_flag", "/flags", flags, rest.FirstOrDefault(), SafeFlag.IsMatch(name) ? name : null, null, null);
                        SetFlag(flags, flag.Key, true);
                        continue;
                    }
                    // Without an inline value, the next token is consumed even if it turns out
                    // invalid; a missing value or one starting with '-' is invalid_usage.
                    var value = inline ?? (index + 1 < argv.Length ? argv[index + 1] : null);
                    if (inline == null) index++;
                    if (value == null || value.StartsWith('-')) return new ParseResult(false, "invalid_usage", "/flags", flags, rest.FirstOrDefault(), null, null, null);
                    // Flag values are scanned again so the specific forbidden code is reported
                    // with pointer /flags.
                    var forbidden = ScanSdkText(value);
                    if (forbidden != null) return new ParseResult(false, forbidden, "/flags", flags, rest.FirstOrDefault(), null, null, null);
                    SetFlag(flags, flag.Key, value);
                    continue;
                }
                if (token.StartsWith('-') && token.Length == 2)
                {
                    if (!ShortFlags.TryGetValue(token, out var key))
                        return new ParseResult(false, "unknown_flag", "/flags", flags, rest.FirstOrDefault(), SafeShort.IsMatch(token) ? token : null, null, null);
                    SetFlag(flags, key, true);
                    continue;
                }
                if (token.StartsWith('-')) return new ParseResult(false, "unknown_flag", "/flags", flags, rest.FirstOrDefault(), null);
                var forbiddenArg = ScanSdkText(token);
                if (forbiddenArg != null) return new ParseResult(false, forbiddenArg, "/argv", flags, rest.FirstOrDefault(), null);
                rest.Add(token);
            }
            // Positional layout: rest[0] is the command, rest[1] an action (or "help") or else a
            // language, and rest[2] the action when rest[1] was a language. "sdk rust scaffold" is
            // valid, while "sdk scaffold extra" and any fourth word are invalid_usage.
            var command = rest.Count > 0 ? rest[0] : null;
            string language = null;
            string action = null;
            if (rest.Count > 1)
            {
                if (ActionSet.Contains(rest[1]) || rest[1] == "help") action = rest[1];
                else language = rest[1];
            }
            if (rest.Count > 2)
            {
                if (action != null) return new ParseResult(false, "invalid_usage", "/argv", flags, command, null);
                action = rest[2];
            }
            if (rest.Count > 3) return new ParseResult(false, "invalid_usage", "/argv", flags, command, null);
            return new ParseResult(true, null, null, flags, command, null, language, action);
        }

        /// <summary>
        /// Boolean keys ignore the value. Repeating a value flag keeps the last value.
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
                case "contractVersion": flags.ContractVersion = (string)value; break;
                case "language": flags.Language = (string)value; break;
                case "profile": flags.Profile = (string)value; break;
                case "packageId": flags.PackageId = (string)value; break;
                case "kind": flags.Kind = (string)value; break;
                case "output": flags.Output = (string)value; break;
                case "force": flags.Force = true; break;
                case "dryRun": flags.DryRun = true; break;
                case "native": flags.Native = true; break;
                case "nonInteractive": flags.NonInteractive = true; break;
            }
        }

        /// <summary>
        /// Creates the virtual SDK tree for one package and, unless dry-running, commits it and
        /// records it as the store's last package, profile, kind and root.
        /// </summary>
        private static DramenexExtCliResult Scaffold(DramenexExtRustSdkStore store, FlagState flags, ActionContext ctx)
        {
            var packageId = flags.PackageId;
            if (packageId == null || !PackageId.IsMatch(packageId)) return Deny(store, "invalid_usage", "/packageId", flags.Json, "sdk");
            var world = WorldFor(ctx.Kind, ctx.Profile);
            var root = flags.Output ?? SdkRoot(ctx.Profile, packageId);
            if (!root.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return Deny(store, "host_path_forbidden", "/flags/output", flags.Json, "sdk");
            // A trailing slash makes the prefix checks below match only paths inside this root and
            // not sibling roots that share a prefix.
            if (!root.EndsWith('/')) root += "/";
            var collides = store.Files.Keys.Any(path => path.StartsWith(root, StringComparison.Ordinal));
            // An existing tree under the root blocks scaffold unless --force replaces it or
            // --dry-run only proposes a new one.
            if (collides && !flags.Force && !flags.DryRun) return Deny(store, "invalid_usage", "/output", flags.Json, "sdk");
            // The new-project wizard always runs with fixed arguments, including profile compat
            // and --force. Its result only feeds the compose summary, and scaffold goes on
            // whatever wizard.Ok is.
            var wizard = DramenexExtNew.Run(store.Wizard, new[]
            {
                "--json", "new", "--non-interactive", "--kind", ctx.Kind, "--package-id", packageId, "--language", Language,
                "--profile", "compat", "--license", "MIT", "--name", packageId, "--force"
            });
            var files = EmitSdkFiles(root, ctx.Profile, ctx.Kind, packageId, world);
            // Guards the generated tree against carrying WIT definitions before anything is
            // committed.
            if (TreeDuplicatesWitContract(files)) return Deny(store, "invalid_usage", "/tree", flags.Json, "sdk");
            var overwritten = collides && flags.Force;
            if (!flags.DryRun)
            {
                // With --force, the old files under the root are removed first so that stale files
                // from an earlier tree do not survive beside the new ones.
                if (overwritten)
                    foreach (var path in store.Files.Keys.Where(item => item.StartsWith(root, StringComparison.Ordinal)).ToList()) store.Files.Remove(path);
                foreach (var pair in files) store.Files[pair.Key] = pair.Value;
                // Last* fields are updated only on commit, so a dry run leaves defaults for later
                // actions unchanged.
                store.LastRoot = root; store.LastPackageId = packageId; store.LastProfile = ctx.Profile; store.LastKind = ctx.Kind;
            }
            var cargoToml = false;
            // Reports whether the wizard's own tree contained a Cargo.toml, read from its JSON
            // output.
            if (wizard.Json.ValueKind == JsonValueKind.Object && wizard.Json.TryGetProperty("tree", out var tree) && tree.TryGetProperty("files", out var treeFiles))
                cargoToml = treeFiles.EnumerateObject().Any(item => item.Name.EndsWith("Cargo.toml", StringComparison.Ordinal));
            var result = new JsonObject
            {
                ["committed"] = !flags.DryRun,
                ["compose"] = new JsonObject
                {
                    ["cargoToml"] = cargoToml,
                    ["code"] = JsonString(wizard.Code),
                    ["language"] = wizard.Json.ValueKind == JsonValueKind.Object && wizard.Json.TryGetProperty("language", out var languageNode) ? JsonNode.Parse(languageNode.GetRawText()) : JsonString(null),
                    ["ok"] = wizard.Ok,
                    ["project"] = "dramenex-ext://project/" + packageId + "/",
                    ["shipping"] = wizard.Json.ValueKind == JsonValueKind.Object && wizard.Json.TryGetProperty("manifest", out var manifest)
                        && manifest.TryGetProperty("compatibility", out var compat) && compat.TryGetProperty("shipping", out var shipping) ? JsonString(shipping.GetString()) : JsonString(null)
                },
                ["duplicateContract"] = false,
                ["dryRun"] = flags.DryRun,
                ["files"] = Arr(files.Keys.OrderBy(item => item, StringComparer.Ordinal)),
                ["modules"] = Arr(Modules),
                ["overwritten"] = overwritten,
                ["packageId"] = packageId,
                ["root"] = root,
                ["templates"] = TemplateMetadata(),
                ["tree"] = new JsonObject { ["files"] = FilesNode(files) },
                ["witLock"] = WitLock(world),
                ["world"] = world.World
            };
            return Succeed(store, flags, ActionDocument(store, "scaffold", ctx, result), $"dramenex-ext sdk rust scaffold: {root} ({ctx.Profile}, {Shipping})\n", "sdk");
        }

        /// <summary>
        /// Passes a full diagnostic as the extra document, which replaces Deny's default body and
        /// adds the toolchain view and nativeBuildSupported false.
        /// </summary>
        private static DramenexExtCliResult NativeDenied(DramenexExtRustSdkStore store, FlagState flags, string action, ActionContext ctx)
        {
            var extra = DiagnosticDocument(store, "toolchain_absent", "/toolchain", action, ctx);
            extra["nativeBuildSupported"] = false;
            extra["toolchain"] = ResolveToolchain(store);
            return Deny(store, "toolchain_absent", "/toolchain", flags.Json, "sdk", null, extra);
        }

        private static DramenexExtCliResult Pack(DramenexExtRustSdkStore store, FlagState flags, ActionContext ctx)
        {
            // --native is refused before the scaffold check, so it fails even without a tree.
            if (flags.Native) return NativeDenied(store, flags, "pack", ctx);
            var step = RequireScaffold(store, flags, ctx);
            if (!step.Ok) return step.Error;
            var files = FilesUnder(store, step.Root);
            var entries = new JsonArray();
            foreach (var path in files.Keys.OrderBy(item => item, StringComparer.Ordinal))
                entries.Add(new JsonObject { ["digest"] = DigestOf(files[path]), ["path"] = path });
            var packInput = step.Root + "pack/input.json";
            var inputText = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["duplicateContract"] = false,
                ["entries"] = entries,
                ["kind"] = ctx.Kind,
                ["native"] = false,
                ["packageId"] = step.PackageId,
                ["profile"] = ctx.Profile,
                ["shipping"] = Shipping,
                ["world"] = WorldFor(ctx.Kind, ctx.Profile).World
            });
            // Dry run computes the same input but does not store it.
            if (!flags.DryRun) store.Files[packInput] = inputText;
            var result = new JsonObject { ["native"] = false, ["packInput"] = packInput, ["packageId"] = step.PackageId, ["root"] = step.Root };
            return Succeed(store, flags, ActionDocument(store, "pack", ctx, result), "dramenex-ext sdk rust pack: " + packInput + " (contract-only input)\n", "sdk");
        }

        private static DramenexExtCliResult Install(DramenexExtRustSdkStore store, FlagState flags, ActionContext ctx)
        {
            var step = RequireScaffold(store, flags, ctx);
            if (!step.Ok) return step.Error;
            var world = WorldFor(ctx.Kind, ctx.Profile);
            // Keyed by package id, so installing again replaces the earlier record; no files
            // change.
            store.Installations[step.PackageId] = new Installation(step.PackageId, ctx.Kind, ctx.Profile, step.Root, world.World);
            var result = new JsonObject { ["fake"] = true, ["installed"] = true, ["packageId"] = step.PackageId, ["root"] = step.Root, ["status"] = "installed", ["world"] = world.World };
            return Succeed(store, flags, ActionDocument(store, "install", ctx, result), "dramenex-ext sdk rust install: " + step.PackageId + " (in-memory fake)\n", "sdk");
        }

        private static DramenexExtCliResult Stream(DramenexExtRustSdkStore store, FlagState flags, ActionContext ctx)
        {
            var step = RequireInstall(store, flags, ctx);
            if (!step.Ok) return step.Error;
            // Handles come from a store counter that is post-incremented, and the stream is stored
            // under the handle's string form.
            var handle = store.NextHandle++;
            store.Streams[handle.ToString()] = new StreamState(handle, step.PackageId);
            // The payload is fixed fake data: one "hello" text event, a high-water mark of 4 and
            // one remaining item.
            var result = new JsonObject
            {
                ["backpressure"] = new JsonObject { ["dropped"] = false, ["highWater"] = 4, ["parked"] = false },
                ["event"] = new JsonObject { ["finish"] = false, ["parked"] = false, ["text"] = "hello", ["type"] = "text" },
                ["handle"] = handle,
                ["packageId"] = step.PackageId,
                ["remaining"] = 1
            };
            return Succeed(store, flags, ActionDocument(store, "stream", ctx, result), $"dramenex-ext sdk rust stream: handle {handle}\n", "sdk");
        }

        /// <summary>
        /// Acts on whichever stream RequireStream selects rather than on a handle given by the
        /// caller. The reported package id comes from --package-id or the last scaffold.
        /// </summary>
        private static DramenexExtCliResult CancelStream(DramenexExtRustSdkStore store, FlagState flags, ActionContext ctx)
        {
            var stream = RequireStream(store, flags);
            if (!stream.Ok) return stream.Error;
            stream.Stream.Cancelled = true;
            var result = new JsonObject { ["cancelled"] = true, ["disposed"] = false, ["handle"] = stream.Stream.Handle, ["packageId"] = flags.PackageId ?? store.LastPackageId };
            return Succeed(store, flags, ActionDocument(store, "cancel", ctx, result), $"dramenex-ext sdk rust cancel: handle {stream.Stream.Handle}\n", "sdk");
        }

        private static DramenexExtCliResult DisposeStream(DramenexExtRustSdkStore store, FlagState flags, ActionContext ctx)
        {
            var stream = RequireStream(store, flags);
            if (!stream.Ok) return stream.Error;
            if (stream.Stream.Disposed) return Deny(store, "already_disposed", "/stream", flags.Json, "sdk");
            var handle = stream.Stream.Handle;
            var wasCancelled = stream.Stream.Cancelled;
            // Disposal removes the stream from the store, so a later cancel or dispose selects
            // another remaining stream or fails with no_stream.
            store.Streams.Remove(handle.ToString());
            var result = new JsonObject { ["cancelled"] = wasCancelled, ["disposed"] = true, ["handle"] = handle, ["packageId"] = flags.PackageId ?? store.LastPackageId };
            return Succeed(store, flags, ActionDocument(store, "dispose", ctx, result), $"dramenex-ext sdk rust dispose: handle {handle}\n", "sdk");
        }

        /// <summary>
        /// Requires an installation, then runs stream, cancel and dispose in order on the same
        /// store. The first failing step's result is returned, and otherwise only the summary
        /// result is.
        /// </summary>
        private static DramenexExtCliResult Conformance(DramenexExtRustSdkStore store, FlagState flags, ActionContext ctx)
        {
            var step = RequireInstall(store, flags, ctx);
            if (!step.Ok) return step.Error;
            var streamed = Stream(store, flags, ctx);
            if (!streamed.Ok) return streamed;
            var cancelled = CancelStream(store, flags, ctx);
            if (!cancelled.Ok) return cancelled;
            var disposed = DisposeStream(store, flags, ctx);
            if (!disposed.Ok) return disposed;
            var result = new JsonObject { ["cancel"] = true, ["dispose"] = true, ["fake"] = true, ["packageId"] = step.PackageId, ["stream"] = true };
            return Succeed(store, flags, ActionDocument(store, "conformance", ctx, result), "dramenex-ext sdk rust conformance: in-memory fake passed\n", "sdk");
        }

        /// <summary>
        /// Finds the scaffolded root for the requested or last package. Root order is --output,
        /// then the last root when the package matches the last scaffold, then the default root for
        /// the profile. The tree counts as present if any stored path starts with that root.
        /// </summary>
        private static StepResult RequireScaffold(DramenexExtRustSdkStore store, FlagState flags, ActionContext ctx)
        {
            var packageId = flags.PackageId ?? store.LastPackageId;
            var profile = flags.Profile ?? store.LastProfile ?? ctx.Profile;
            if (packageId == null) return StepResult.Fail(Deny(store, "not_scaffolded", "/packageId", flags.Json, "sdk"));
            var root = flags.Output ?? (packageId == store.LastPackageId ? store.LastRoot : null) ?? SdkRoot(profile, packageId);
            if (!root.EndsWith('/')) root += "/";
            var exists = store.Files.Keys.Any(path => path.StartsWith(root, StringComparison.Ordinal));
            if (!exists) return StepResult.Fail(Deny(store, "not_scaffolded", "/tree", flags.Json, "sdk"));
            return StepResult.Pass(packageId, profile, root);
        }

        private static StepResult RequireInstall(DramenexExtRustSdkStore store, FlagState flags, ActionContext ctx)
        {
            var step = RequireScaffold(store, flags, ctx);
            if (!step.Ok) return step;
            // Scaffold alone is not enough: install must have recorded the package id.
            if (!store.Installations.ContainsKey(step.PackageId)) return StepResult.Fail(Deny(store, "not_installed", "/install", flags.Json, "sdk"));
            return step;
        }

        private static StreamResult RequireStream(DramenexExtRustSdkStore store, FlagState flags)
        {
            // An empty stream table fails with no_stream; otherwise the stream under the table's
            // last key is used.
            if (store.Streams.Count == 0) return StreamResult.Fail(Deny(store, "no_stream", "/stream", flags.Json, "sdk"));
            var handle = store.Streams.Keys.Last();
            var stream = store.Streams[handle];
            if (stream.Disposed) return StreamResult.Fail(Deny(store, "already_disposed", "/stream", flags.Json, "sdk"));
            return StreamResult.Pass(stream);
        }

        private static Dictionary<string, string> FilesUnder(DramenexExtRustSdkStore store, string root)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in store.Files)
                if (pair.Key.StartsWith(root, StringComparison.Ordinal)) result[pair.Key] = pair.Value;
            return result;
        }

        // Emits the virtual SDK tree, keyed by root + relative path.
        private static Dictionary<string, string> EmitSdkFiles(string root, string profile, string kind, string packageId, WorldSpec world)
        {
            var files = new Dictionary<string, string>(StringComparer.Ordinal);
            void Write(string relative, string body) => files[root + relative] = body;
            var asyncProfile = profile == "native-async";
            var witBindgen = asyncProfile ? PinWitBindgenNativeAsync : PinWitBindgenCompat;
            var target = asyncProfile ? PinTargetNativeAsync : PinTargetCompat;
            Write("Cargo.toml", CargoToml(witBindgen, asyncProfile, target));
            // The toolchain channel is pinned to the rustc pin for both profiles.
            Write("rust-toolchain.toml", "[toolchain]\nchannel = \"" + PinRustc + "\"\n");
            // The lock file holds the canonical JSON of the same WitLock object that scaffold
            // returns as witLock.
            Write("wit.lock.json", DramenexExtCli.CanonicalJson(WitLock(world)));
            Write("src/lib.rs", LibRs(world.WitWorld));
            Write("src/adapters/mod.rs", "pub mod event;\npub mod request;\npub mod storage;\n");
            Write("src/adapters/request.rs", "// Request adapter over generated bindings. Canonical WIT is not copied here.\npub fn bind_request() {}\n");
            Write("src/adapters/event.rs", "// Event adapter over generated provider events.\npub fn bind_event() {}\n");
            Write("src/adapters/storage.rs", "// Storage adapter over generated transfer handles.\npub fn bind_storage() {}\n");
            Write("src/broker.rs", "// Broker helpers: http-stream, secret-use, scoped-state, log, now, random-bytes.\npub fn broker_helpers() {}\n");
            Write("src/error.rs", "pub enum SdkError { Backpressure, Cancelled, Denied, InvalidStream, ToolchainAbsent, Trap }\n");
            Write("src/config.rs", "pub struct ConfigHandle { pub id: String, pub scope: String }\n");
            Write("src/pubsub.rs", "// Publish uses the broker import. Subscribe is the granted manifest subset; no ambient API.\npub fn publish() {}\npub fn subscribe_granted() {}\n");
            Write("src/cancel.rs", "pub fn cancel_handle(_handle: u32) {}\n");
            Write("src/backpressure.rs", "pub const HIGH_WATER: u32 = 4;\npub fn park_slow_consumer() -> bool { true }\n");
            Write("src/fake.rs", "// In-memory test fake. Host stream/cancel/dispose without a native wasm artifact.\npub fn fake_stream() {}\n");
            Write("README.md", string.Join("\n", new[]
            {
                "# " + packageId, "", "Language: rust", "Profile: " + profile, "Kind: " + kind, "World: " + world.World, "Shipping: " + Shipping,
                "Native build: " + NativeBuild, "", "Bindings are generated from locked canonical WIT. This template does not duplicate the contract.", ""
            }));
            return files;
        }

        private static string CargoToml(string witBindgen, bool asyncProfile, string target)
        {
            // native-async enables the async features, while compat turns off default features and
            // keeps only macros.
            var dependency = asyncProfile
                ? "wit-bindgen = { version = \"" + witBindgen + "\", features = [\"async\", \"async-spawn\"] }"
                : "wit-bindgen = { version = \"" + witBindgen + "\", default-features = false, features = [\"macros\"] }";
            return string.Join("\n", new[]
            {
                "[package]", "name = \"dramenex-ext-sdk\"", "version = \"0.1.0\"", "edition = \"2021\"", "publish = false", "",
                "[lib]", "crate-type = [\"cdylib\"]", "", "[dependencies]", dependency, "",
                "[package.metadata.dramenex]", "duplicate-wit = false", "profile = \"" + (asyncProfile ? "native-async" : "compat") + "\"", "target = \"" + target + "\"", "wit-lock = \"wit.lock.json\"", ""
            });
        }

        /// <summary>
        /// The generated crate binds to the lock path and the selected world and declares one Rust
        /// module for each Modules entry.
        /// </summary>
        private static string LibRs(string witWorld) => string.Join("\n", new[]
        {
            "//! Thin SDK facade. Bindings are generated from locked canonical WIT.", "//! This crate must not duplicate the WIT contract.", "",
            "wit_bindgen::generate!({", "    path: \"dramenex-ext://sdk/rust/wit-lock\",", "    world: \"" + witWorld + "\",", "});", "",
            "mod adapters;", "mod backpressure;", "mod broker;", "mod cancel;", "mod config;", "mod error;", "mod fake;", "mod pubsub;", "",
            "struct Component;", "export!(Component);", ""
        });

        private static JsonObject WitLock(WorldSpec world) => new JsonObject
        {
            ["duplicateContract"] = false,
            ["generate"] = "wit-bindgen",
            ["package"] = world.Package,
            ["sources"] = Arr(WitSources),
            ["witWorld"] = world.WitWorld,
            ["world"] = world.World
        };

        /// <summary>
        /// Both profile templates are always listed, whatever profile is active.
        /// </summary>
        private static JsonObject TemplateMetadata() => new JsonObject
        {
            ["compat"] = ProfileTemplate(PinTargetCompat, PinWitBindgenCompat),
            ["native-async"] = ProfileTemplate(PinTargetNativeAsync, PinWitBindgenNativeAsync)
        };

        private static JsonObject ProfileTemplate(string target, string witBindgen) => new JsonObject
        {
            ["adapters"] = Arr(Adapters), ["backpressure"] = true, ["broker"] = true, ["cancel"] = true, ["configHandles"] = true,
            ["fake"] = true, ["pubsub"] = true, ["target"] = target, ["typedErrors"] = true, ["witBindgen"] = witBindgen
        };

        private static JsonObject HelpDocument(DramenexExtRustSdkStore store) => new JsonObject
        {
            ["actions"] = Arr(Actions),
            ["adapters"] = Arr(Adapters),
            ["command"] = "sdk",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = HelpKind,
            ["exitCode"] = 0,
            ["flags"] = Arr(Flags),
            ["kinds"] = Arr(Kinds),
            ["language"] = Language,
            ["modules"] = Arr(Modules),
            ["nativeBuild"] = NativeBuild,
            ["nativeBuildSupported"] = false,
            ["ok"] = true,
            ["paths"] = new JsonObject { ["cache"] = "dramenex-ext://cache/index.json", ["config"] = "dramenex-ext://config/user.json", ["sdk"] = Prefix },
            ["pins"] = PinsNode(),
            ["profiles"] = Arr(Profiles),
            ["shipping"] = Shipping,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["templates"] = TemplateMetadata(),
            ["toolchain"] = ResolveToolchain(store),
            ["unavailableLanguages"] = Arr(LanguagesUnavailable)
        };

        /// <summary>
        /// Merges action-specific fields over the common body, so extra keys win. Values are
        /// deep-cloned because a JsonNode already attached to extra cannot be attached to a second
        /// parent.
        /// </summary>
        private static JsonObject ActionDocument(DramenexExtRustSdkStore store, string action, ActionContext ctx, JsonObject extra)
        {
            var result = new JsonObject
            {
                ["action"] = action,
                ["command"] = "sdk",
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["documentKind"] = DocumentKind,
                ["duplicateContract"] = false,
                ["exitCode"] = 0,
                ["kind"] = ctx.Kind,
                ["language"] = ctx.Language,
                ["nativeBuild"] = NativeBuild,
                ["nativeBuildSupported"] = false,
                ["ok"] = true,
                ["profile"] = ctx.Profile,
                ["shipping"] = Shipping,
                ["status"] = "ok",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
                ["toolchain"] = ResolveToolchain(store)
            };
            foreach (var pair in extra) result[pair.Key] = pair.Value?.DeepClone();
            return result;
        }

        /// <summary>
        /// Diagnostic body with action and toolchain context, used only for native-build denials.
        /// </summary>
        private static JsonObject DiagnosticDocument(DramenexExtRustSdkStore store, string code, string pointer, string action, ActionContext ctx)
            => new JsonObject
            {
                ["action"] = action,
                ["code"] = code,
                ["command"] = "sdk",
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["documentKind"] = "dramenex-ext-diagnostic",
                ["exitCode"] = ExitCodeFor(code),
                ["flag"] = JsonString(null),
                ["kind"] = ctx.Kind,
                ["language"] = ctx.Language,
                ["nativeBuildSupported"] = false,
                ["ok"] = false,
                ["pointer"] = pointer,
                ["profile"] = ctx.Profile,
                ["status"] = code == "cancelled" ? "cancelled" : "failed",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
                ["toolchain"] = ResolveToolchain(store)
            };

        private static JsonObject PinsNode() => new JsonObject
        {
            ["cargo"] = PinCargo, ["rustc"] = PinRustc, ["targetCompat"] = PinTargetCompat, ["targetNativeAsync"] = PinTargetNativeAsync,
            ["wasmTools"] = PinWasmTools, ["wasmtime"] = PinWasmtime, ["witBindgenCompat"] = PinWitBindgenCompat, ["witBindgenNativeAsync"] = PinWitBindgenNativeAsync
        };

        /// <summary>
        /// enabled and optIn always report the same store flag.
        /// </summary>
        private static JsonObject TelemetryView(DramenexExtRustSdkStore store) => new JsonObject { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn };

        private static DramenexExtCliResult Succeed(DramenexExtRustSdkStore store, FlagState flags, JsonObject document, string humanStdout, string command)
        {
            // Canonical text is parsed and canonicalized again so stdout and the returned element
            // share one canonical form. The clone keeps the element valid after the JsonDocument
            // is disposed.
            var json = DramenexExtCli.CanonicalJson(JsonNode.Parse(DramenexExtCli.CanonicalJson(document)));
            using var parsed = JsonDocument.Parse(json);
            var jsonElement = parsed.RootElement.Clone();
            var jsonMode = flags.Json;
            // JSON mode prints canonical JSON, quiet prints nothing, and otherwise the human line
            // is printed; a newline is appended when the output is not empty.
            var stdout = jsonMode ? json + "\n" : (flags.Quiet ? "" : humanStdout);
            if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
            // The verbose line goes to stderr only outside JSON and quiet modes.
            var stderr = !jsonMode && !flags.Quiet && flags.Verbose ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")} json={(jsonMode ? "true" : "false")}\n" : "";
            return Seal(new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, jsonElement, jsonMode, null, store.Storage, jsonElement), store);
        }

        /// <summary>
        /// Builds a failure result with the exit code from ExitCodeFor. A supplied extra document
        /// replaces the default diagnostic body entirely.
        /// </summary>
        private static DramenexExtCliResult Deny(DramenexExtRustSdkStore store, string code, string pointer, bool jsonMode, string command = null, string flag = null, JsonObject extra = null)
        {
            var exit = ExitCodeFor(code);
            var status = code == "cancelled" ? "cancelled" : "failed";
            var document = extra ?? new JsonObject
            {
                ["code"] = code, ["command"] = JsonString(command), ["contract"] = Contract, ["contractVersion"] = ContractVersion,
                ["documentKind"] = "dramenex-ext-diagnostic", ["exitCode"] = exit, ["flag"] = JsonString(flag), ["ok"] = false,
                ["pointer"] = pointer, ["status"] = status, ["storage"] = Storage, ["telemetry"] = TelemetryView(store)
            };
            var json = DramenexExtCli.CanonicalJson(JsonNode.Parse(DramenexExtCli.CanonicalJson(document)));
            using var parsed = JsonDocument.Parse(json);
            var jsonElement = parsed.RootElement.Clone();
            // JSON mode writes the diagnostic to stdout and leaves stderr empty. Otherwise stdout
            // is empty and stderr carries "dramenex-ext: " plus the code.
            return Seal(new DramenexExtCliResult(false, status, code, exit, command, jsonMode ? json + "\n" : "", jsonMode ? "" : "dramenex-ext: " + code + "\n", jsonElement, jsonMode, pointer, store.Storage, jsonElement), store);
        }

        // Guest-visible output may never carry secret, token or host-path material.
        private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtRustSdkStore store)
        {
            // Checks stdout, stderr and canonical JSON together, with both the shared CLI check
            // and ScanSdkText.
            var view = result.Stdout + "\n" + result.Stderr + "\n" + DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()));
            if (DramenexExtCli.GuestViewExposesSensitiveMaterial(view) || ScanSdkText(view) != null)
            {
                // Any hit, whether a secret, token or host path, is reported as secret_in_cli with
                // pointer /argv, empty stdout even in JSON mode, and the shared CLI exit code.
                var denied = DramenexExtCli.CanonicalJson(new JsonObject
                {
                    ["code"] = "secret_in_cli", ["command"] = JsonString(null), ["contract"] = Contract, ["contractVersion"] = ContractVersion,
                    ["documentKind"] = "dramenex-ext-diagnostic", ["exitCode"] = DramenexExtCli.ExitCodes["secret_in_cli"], ["flag"] = JsonString(null),
                    ["ok"] = false, ["pointer"] = "/argv", ["status"] = "failed", ["storage"] = Storage, ["telemetry"] = TelemetryView(store)
                });
                using var parsed = JsonDocument.Parse(denied);
                return new DramenexExtCliResult(false, "failed", "secret_in_cli", DramenexExtCli.ExitCodes["secret_in_cli"], result.Command, "", "dramenex-ext: secret_in_cli\n", parsed.RootElement.Clone(), result.JsonMode, "/argv", store.Storage, null);
            }
            return result;
        }

        /// <summary>
        /// For example, "unknown_flag" gives 2 from this table, and a code missing from both tables
        /// gives 1.
        /// </summary>
        private static int ExitCodeFor(string code) => ExitCodes.TryGetValue(code, out var value)
            ? value
            : DramenexExtCli.ExitCodes.TryGetValue(code, out var fallback) ? fallback : 1;

        /// <summary>
        /// Matches whole tokens only, so "--json=x" does not count as JSON mode.
        /// </summary>
        private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Contains("--json") || argv.Contains("-j");

        private static string ScanValues(IEnumerable<string> values)
        {
            foreach (var value in values)
            {
                var scanned = ScanSdkText(value);
                if (scanned != null) return scanned;
            }
            return null;
        }

        // Returns secret_in_cli, private_token_forbidden, host_path_forbidden, or null.
        public static string ScanSdkText(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            if (value.Contains(SecretCanary, StringComparison.Ordinal) || value.Contains("sk_live_dramenex4001canaryNEVER", StringComparison.Ordinal)
                || Regex.IsMatch(value, "sk_live_|sk_test_", RegexOptions.IgnoreCase)) return "secret_in_cli";
            if (value.Contains(PrivateTokenCanary, StringComparison.Ordinal) || value.Contains("ntcmd_dramenex4001private", StringComparison.Ordinal)
                || Regex.IsMatch(value, "ntcmd_|github_pat_|bearer\\s+", RegexOptions.IgnoreCase)) return "private_token_forbidden";
            if (value.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(value)) return "host_path_forbidden";
            return null;
        }

        private static bool LooksLikeHostPath(string value)
        {
            if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return false;
            if (Regex.IsMatch(value, "^https?://", RegexOptions.IgnoreCase)) return false;
            return Regex.IsMatch(value, @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])", RegexOptions.IgnoreCase)
                   || Regex.IsMatch(value, @"^[A-Za-z]:\\");
        }

        private static (bool Present, string Version) ToolView(ToolchainProbe probe) => (probe?.Present ?? false, probe?.Version);

        /// <summary>
        /// storageProviders and backgroundServices each get their own world pair, and every other
        /// kind, including tools, uses the llm worlds. For example, tools with compat gives the llm
        /// provider-compat world.
        /// </summary>
        private static WorldSpec WorldFor(string kind, string profile) => (kind, profile) switch
        {
            ("storageProviders", "native-async") => new WorldSpec("dramenex:storage/provider-async@2.0.0", "dramenex:storage-provider-async@2.0.0", "provider-async"),
            ("storageProviders", _) => new WorldSpec("dramenex:storage/provider-compat@2.0.0", "dramenex:storage-provider-compat@2.0.0", "provider-compat"),
            ("backgroundServices", "native-async") => new WorldSpec("dramenex:events/handler-async@1.0.0", "dramenex:extension-event-async@1.0.0", "event-async"),
            ("backgroundServices", _) => new WorldSpec("dramenex:events/handler@1.0.0", "dramenex:extension-event-compat@1.0.0", "event-compat"),
            (_, "native-async") => new WorldSpec("dramenex:llm/provider-async@2.0.0", "dramenex:llm-provider-async@2.0.0", "provider-async"),
            _ => new WorldSpec("dramenex:llm/provider-compat@2.0.0", "dramenex:llm-provider-compat@2.0.0", "provider-compat")
        };

        /// <summary>
        /// Produces an explicit JSON null node for a null value, so the key is still written with
        /// null.
        /// </summary>
        private static JsonNode JsonString(string value) => value == null ? JsonNode.Parse("null") : JsonValue.Create(value);

        private static JsonArray Arr(IEnumerable<string> items)
        {
            var array = new JsonArray();
            foreach (var item in items) array.Add(item);
            return array;
        }

        private static JsonObject FilesNode(Dictionary<string, string> files)
        {
            var obj = new JsonObject();
            foreach (var pair in files) obj[pair.Key] = pair.Value;
            return obj;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and formats them as "sha256:" followed by 64 lowercase hex
        /// digits.
        /// </summary>
        private static string DigestOf(string content)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(content));
            return "sha256:" + Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Mutable flag set filled by SetFlag during parsing; unset value flags stay null so that
        /// Execute can apply fallbacks.
        /// </summary>
        private sealed class FlagState
        {
            public bool Help, Json, Quiet, Verbose, Telemetry, NoTelemetry;
            public string ContractVersion, Language, Profile, PackageId, Kind, Output;
            public bool Force, DryRun, Native, NonInteractive;
        }

        /// <summary>
        /// Language and Action are filled only on successful parses.
        /// </summary>
        private readonly record struct ParseResult(bool Ok, string Code, string Pointer, FlagState Flags, string Command, string Flag, string Language = null, string Action = null);
        private readonly record struct ActionContext(string Language, string Profile, string Kind);
        private readonly record struct WorldSpec(string World, string Package, string WitWorld);
        /// <summary>
        /// A failed step carries empty strings and the denial result, and callers return Error as
        /// soon as Ok is false.
        /// </summary>
        private readonly record struct StepResult(bool Ok, string PackageId, string Profile, string Root, DramenexExtCliResult Error)
        {
            public static StepResult Pass(string packageId, string profile, string root) => new(true, packageId, profile, root, null);
            public static StepResult Fail(DramenexExtCliResult error) => new(false, "", "", "", error);
        }
        private readonly record struct StreamResult(bool Ok, StreamState Stream, DramenexExtCliResult Error)
        {
            public static StreamResult Pass(StreamState stream) => new(true, stream, null);
            public static StreamResult Fail(DramenexExtCliResult error) => new(false, null, error);
        }
    }
}
