/*
 * Implements a contract-only command line that checks an argument array, dispatches it to build,
 * schema, wit, sdk or help handlers, and returns canonical JSON or human text without starting any
 * process. Run passes the arguments to Execute, which screens the raw tokens, parses them with
 * ParseArgv and then calls a handler. Every handler ends in Succeed or Deny, and both pass through
 * Seal, which scans the rendered output again. The handlers share one DramenexExtBuildStore, which
 * holds the projects, pins, generated files, telemetry opt-in, a short invocation log and the
 * sub-stores used by the sibling surfaces. ApplyDocument and EvaluateFixture replay JSON fixtures
 * against that store: they seed projects and pins, run the argv and compare the expected fields.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>v4.0.08 reproducible extension-build contract. Contract-only: no host project
/// process and no guest code is executed. Launches use an argument array
/// (<c>dramenex-ext build --offline --locked --project &lt;virtual path&gt;</c>), cwd and env are
/// recorded in the sealed launch plan, and <c>spawn</c> is always <c>false</c> — an
/// injection string inside a package field or flag can never become an executed command.
/// <c>build</c> composes the extension CLI, templates and doctor fixtures
/// deterministically.</summary>
public static class DramenexExtBuild
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-build";
    /// <summary>
    /// Execute compares store.Storage with this value before parsing, so a store created with any
    /// other storage string is denied unsupported_storage (exit 3) whatever the arguments are.
    /// </summary>
    public const string Storage = "brokered-memory";

    /// <summary>CI-only secret-shaped canary. MUST never reach stdout, stderr, JSON or
    /// host snapshots.</summary>
    public const string SecretCanary = "sk_live_dramenex4008canaryNEVER";

    /// <summary>CI-only host path sentinel. MUST never be accepted or echoed.</summary>
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";

    /// <summary>CI-only private credential sentinel. MUST never be accepted, stored or echoed.</summary>
    public const string PrivateTokenCanary = "ntcmd_dramenex4008private";

    public const string ProjectPrefix = "dramenex-ext://project/";
    /// <summary>
    /// A --cache value must begin with this prefix. A value in the same scheme with a different
    /// path gets invalid_usage, and a value outside the scheme gets host_path_forbidden.
    /// </summary>
    public const string CachePrefix = "dramenex-ext://cache/build/";
    public const string DocumentKind = "dramenex-ext-build";
    public const string HelpKind = "dramenex-ext-build-help";
    /// <summary>
    /// ResolveProject uses this id when no --project flag is given, so a bare "build" looks up this
    /// key in store.Projects.
    /// </summary>
    public const string DefaultProject = "dev.example.skill";
    /// <summary>
    /// BuildProject uses this timeout in the launch plan when --timeout is absent. An explicit
    /// value must be all digits and between 1 and 3,600,000.
    /// </summary>
    public const int DefaultTimeoutMs = 30_000;
    /// <summary>
    /// MakeInject builds a project under this id whose manifest carries a scripts.build command
    /// containing "&amp;&amp;".
    /// </summary>
    public const string InjectProject = "dev.example.inject";
    /// <summary>
    /// The sdk handler puts this value in the "warning" field when an update would change the major
    /// version.
    /// </summary>
    public const string WarningMajor = "major_incompatible";

    /// <summary>
    /// KnownCommands is built from this list, and the help document lists it. ParseArgv uses
    /// KnownCommands to drop a leading "build" that comes before another known command.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[] { "build", "help", "schema", "sdk", "wit" };
    public static readonly IReadOnlyList<string> SdkActions = new[] { "update" };
    /// <summary>
    /// Within this class this list only feeds the help document. Whether a flag is accepted is
    /// decided by LongFlags and ShortFlags.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags = new[]
    {
        "--cache", "--contract-version", "--from", "--help", "--json", "--language", "--native",
        "--network", "--no-telemetry", "--offline", "--package", "--project", "--quiet",
        "--telemetry", "--timeout", "--to", "--verbose"
    };

    /// <summary>Stable exit codes. Success 0; usage 2; malformed version 3; secret-shaped
    /// request 4; cancellation 130.</summary>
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
        // build-specific stable diagnostics.
        ["unknown_project"] = 2,
        ["wrong_world"] = 2,
        ["stale_lock"] = 2,
        ["archive_hazard"] = 2,
        ["unsupported_language_pair"] = 2,
        ["command_injection"] = 2,
        ["breaking_update"] = 2,
        ["pin_mismatch"] = 2,
        ["network_forbidden"] = 2,
        ["go_component_blocked"] = 2,
        ["preview_blocked"] = 2,
        ["unknown_pin"] = 2,
        ["invalid_timeout"] = 2,
        // Required toolchain is absent: distinguishable tooling code.
        ["toolchain_absent"] = 3
    };

    /// <summary>
    /// Ordinal set built from Commands. ParseArgv checks it to tell whether "build schema"-style
    /// input should drop the leading "build".
    /// </summary>
    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    private static readonly HashSet<string> SdkActionSet = new(SdkActions, StringComparer.Ordinal);
    /// <summary>
    /// sdk update accepts only these names for --package, even when store.Pins holds more keys, so
    /// an unlisted name gets unknown_pin before the store is consulted.
    /// </summary>
    private static readonly HashSet<string> PinNames = new(DramenexExtDoctorCheck.PinnedTools.Keys, StringComparer.Ordinal);
    /// <summary>
    /// build and wit deny a project as wrong_world when its World is not in this set. A null World
    /// counts as missing unless the set itself contains null.
    /// </summary>
    private static readonly HashSet<string> AllowedWorldSet = new(DramenexExtDoctorCheck.AllowedWorlds, StringComparer.Ordinal);

    /// <summary>Keys whose values must never be command strings inside a project.</summary>
    private static readonly HashSet<string> CommandKeys = new(StringComparer.Ordinal)
    {
        "build", "cmd", "command", "exec", "postbuild", "prebuild", "run", "script", "scripts", "shell"
    };

    /// <summary>
    /// A bare --project id must be 2 to 128 characters of lowercase letters, digits, dots and
    /// hyphens, and must start with a letter or digit. For example, "dev.example.skill" matches,
    /// while "Dev" or a single "a" do not.
    /// </summary>
    private static readonly Regex PackageId = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The name of an unknown long flag is echoed in the diagnostic only when it matches this
    /// shape. Otherwise the "flag" field stays null, so arbitrary input is not reflected back.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same echo rule for unknown short flags. "-x" is reported, while "-1" or "-é" leave the flag
    /// field null.
    /// </summary>
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A command value inside a project JSON must be one token: either a long-flag-like word or a
    /// word that starts with a letter or digit and contains only letters, digits and . _ : = / -.
    /// Spaces fail, so "cargo build &amp;&amp; true" is rejected.
    /// </summary>
    private static readonly Regex SafeArgvToken = new("^(?:--[A-Za-z0-9][A-Za-z0-9-]{0,63}|[A-Za-z0-9][A-Za-z0-9._:=/-]*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches drive roots, UNC paths, file URLs and a leading ~. It also matches common Unix
    /// top-level directories, and a Users or .dramenex directory anywhere, ignoring case.
    /// </summary>
    private static readonly Regex HostPath = new("(?:^[A-Za-z]:[\\\\/])|(?:^\\\\\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\\\/]Users[\\\\/])|(?:[\\\\/]\\.dramenex[\\\\/])", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches private credential prefixes or a "bearer" keyword followed by whitespace, anywhere
    /// in the text and ignoring case. ScanText maps a match to private_token_forbidden.
    /// </summary>
    private static readonly Regex PrivateToken = new("ntcmd_|github_pat_|bearer\\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// A live or test secret-key prefix anywhere in the text, ignoring case, makes ScanText return
    /// secret_in_cli. That check runs before the token and host-path checks.
    /// </summary>
    private static readonly Regex SecretMaterial = new("sk_live_|sk_test_", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a ".." path segment, or the words symlink or hardlink anywhere in a file key,
    /// ignoring case. ScanProject reports the first matching key as archive_hazard, using the key
    /// itself as the pointer.
    /// </summary>
    private static readonly Regex Hazard = new("(?:^|/)\\.\\.(?:/|$)|symlink|hardlink", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Shell chaining and substitution markers: "&amp;&amp;", "||", ";", a backtick, "$(" and "${".
    /// A single "&amp;" or "|" does not match this pattern.
    /// </summary>
    private static readonly Regex Injection = new("&&|\\|\\||;|`|\\$\\(|\\$\\{", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// One to three dot-separated numeric parts, with nothing else. ParseVersion fills missing
    /// parts with 0, so "2" becomes 2.0.0, while "1.2.3-beta" or "v1" are invalid.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"^([0-9]+)(?:\.([0-9]+))?(?:\.([0-9]+))?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Maps each long flag to its FlagState key and says whether it is boolean. Boolean flags
    /// reject "=value", and value flags take an inline value or the next token. "--package" fills
    /// the Pin field, and "--from"/"--to" fill the version fields.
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
        ["--native"] = ("native", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--project"] = ("project", false),
        ["--language"] = ("language", false),
        ["--network"] = ("network", false),
        ["--cache"] = ("cache", false),
        ["--timeout"] = ("timeout", false),
        ["--package"] = ("pin", false),
        ["--from"] = ("fromVersion", false),
        ["--to"] = ("toVersion", false)
    };

    /// <summary>
    /// Only these four boolean shorts exist, and none of them takes a value. Any other
    /// two-character dash token is an unknown_flag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose"
    };

    /// <summary>
    /// The storage argument is passed straight to the store. Execute later denies every call whose
    /// store.Storage differs from Storage.
    /// </summary>
    public static DramenexExtBuildStore CreateStore(string storage = null) => new(storage);

    public static string ProjectRoot(string packageId) => DramenexExtDoctorCheck.ProjectRoot(packageId);

    public static string CacheRoot(string packageId) => CachePrefix + packageId + "/";

    public static string RenderHelp()
    {
        // Static usage text. Only the cache prefix is built from a constant, so the output is the
        // same on every call.
        var lines = new[]
        {
            "dramenex-ext build - reproducible extension component build (contract-only)",
            "",
            "Usage:",
            "  dramenex-ext build [--json] [--project dramenex-ext://project/<id>/]",
            "  dramenex-ext schema --project dramenex-ext://project/<id>/ [--json]",
            "  dramenex-ext wit --project dramenex-ext://project/<id>/ [--json]",
            "  dramenex-ext sdk update --package <pin> --from <ver> --to <ver> [--json]",
            "",
            "Commands:",
            "  build     Build a virtual project through versioned language adapters",
            "  help      Show this help",
            "  schema    Inspect the virtual project schema without executing guest code",
            "  sdk       Update pinned tool versions (never silently crosses a major)",
            "  wit       Inspect WIT worlds without executing guest code",
            "",
            "Launch uses an argument array. Package-controlled strings cannot inject commands.",
            "Network is offline. Compilers are not spawned. Cache is " + CachePrefix + "."
        };
        // The lines are joined with '\n' and there is no trailing newline. Succeed adds the final
        // newline when it prints this in human mode.
        return string.Join('\n', lines);
    }

    /// <summary>
    /// This overload creates a new store for each call, so pins, seeded projects, telemetry opt-in
    /// and generated files do not carry over to the next call.
    /// </summary>
    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object contractVersion = null, string storage = null)
        => Run(CreateStore(storage), argv, cancelled, contractVersion);

    public static DramenexExtCliResult Run(DramenexExtBuildStore store, IEnumerable<string> argv, bool cancelled = false, object contractVersion = null)
    {
        // Null entries become empty strings so the scanners and parser never see null. ScanText
        // returns null for "", which lets such tokens through as empty positionals.
        var args = argv.Select(item => item ?? "").ToArray();
        var result = Execute(store, args, cancelled, contractVersion);
        // The log entry is added after Execute and Seal, so it records the final code, including a
        // secret_in_cli replacement made by Seal.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // The log holds at most the 32 most recent invocations. When a 33rd call is added, the
        // oldest entry at index 0 is removed.
        if (store.Invocations.Count > 32) store.Invocations.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Each expected property is compared only when the fixture provides it, so an "expected"
    /// object with only "ok" checks nothing else. Matched is true exactly when no property produced
    /// a mismatch.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Matched) EvaluateFixture(JsonElement document, DramenexExtBuildStore store = null)
    {
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var ok) && result.Ok != ok.GetBoolean()) mismatches.Add("ok");
            if (expected.TryGetProperty("code", out var code))
            {
                // An expected code of null matches only results whose Code is null, which Succeed
                // produces. Any denial carries a non-null code.
                string expectedCode = code.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : code.GetString();
                if (result.Code != expectedCode) mismatches.Add("code");
            }
            if (expected.TryGetProperty("exitCode", out var exit) && result.ExitCode != exit.GetInt32()) mismatches.Add("exitCode");
            if (expected.TryGetProperty("command", out var command) && result.Command != command.GetString()) mismatches.Add("command");
            if (expected.TryGetProperty("status", out var status) && result.Status != status.GetString()) mismatches.Add("status");
            // The JSON comparison runs both sides through CanonicalJson, so key order and
            // whitespace do not matter, only the structure and values.
            bool jsonMatched = expected.TryGetProperty("json", out var expectedJson)
                && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())) == DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText()));
            if (expected.TryGetProperty("json", out _) && !jsonMatched) mismatches.Add("json");
            // A stdout difference counts only when the JSON comparison did not match. A fixture
            // that gives both "json" and "stdout" therefore passes on the JSON alone.
            if (expected.TryGetProperty("stdout", out var stdout) && result.Stdout != stdout.GetString() && !jsonMatched) mismatches.Add("stdout");
        }
        return (result, mismatches, mismatches.Count == 0);
    }

    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtBuildStore store)
    {
        // A "commands" array replays each step against the same store and returns the last result,
        // so earlier steps can seed projects or change pins for later ones. Because this branch
        // returns early, any seed or argv next to "commands" in the same object is ignored.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult last = null;
            foreach (var step in commands.EnumerateArray()) last = ApplyDocument(step, store);
            // An empty commands array has no result to return, so it produces an invalid_usage
            // diagnostic in human mode.
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("seed", out var seed) && seed.ValueKind == JsonValueKind.Object)
        {
            if (seed.TryGetProperty("projects", out var projects) && projects.ValueKind == JsonValueKind.Object)
                foreach (var project in projects.EnumerateObject()) store.Projects[project.Name] = NormalizeProject(project.Name, project.Value);
            if (seed.TryGetProperty("pins", out var pins) && pins.ValueKind == JsonValueKind.Object)
                foreach (var pin in pins.EnumerateObject()) store.Pins[pin.Name] = pin.Value.GetString() ?? "";
        }
        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var item) && item.ValueKind == JsonValueKind.Array)
            foreach (var value in item.EnumerateArray()) argv.Add(value.GetString() ?? "");
        // Only a literal JSON true cancels. The string "true" or the number 1 leave the call
        // uncancelled.
        bool cancelled = document.ValueKind == JsonValueKind.Object && document.TryGetProperty("cancelled", out var signal) && signal.ValueKind == JsonValueKind.True;
        object contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var value2))
            contractVersion = value2.ValueKind == JsonValueKind.Number ? value2.GetInt32() : (object)value2.GetString();
        return Run(store, argv, cancelled, contractVersion);
    }

    public static string ScanBuildText(string value) => ScanText(value);

    // ------------------------------------------------------------------ execute

    private static DramenexExtCliResult Execute(DramenexExtBuildStore store, string[] argv, bool cancelled, object contractVersion)
    {
        // Secrets are screened on the raw tokens before parsing, so a secret after "--" or inside
        // an unknown flag still produces its own code with pointer /argv. JSON mode here comes
        // from a literal "--json"/"-j" token because no flags have been parsed yet.
        var secret = ScanValues(argv);
        if (secret is not null) return Deny(store, secret, "/argv", ArgvIncludesJson(argv));
        // Tokens starting with '-' are skipped here. An inline flag value such as "--project=a;b"
        // passes this step and is caught by ParseArgv, which reports command_injection with
        // pointer /flags.
        if (ScanArgvInjection(argv)) return Deny(store, "command_injection", "/argv", ArgvIncludesJson(argv));
        // Cancellation is checked after the secret and injection scans, so a cancelled request
        // that carries a secret reports the secret code, not "cancelled" (exit 130).
        if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        var parsed = ParseArgv(argv);
        // A parse failure returns the flags parsed so far, so JSON output is used only if --json
        // came before the failing token.
        if (!parsed.Ok) return Deny(store, parsed.Code, parsed.Pointer, parsed.FlagState.Json, parsed.Command, parsed.Flag);
        var flags = parsed.FlagState;
        if (flags.Quiet && flags.Verbose) return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        // Telemetry changes are made before the version, network, cache and timeout checks, so the
        // store's opt-in can change even when this call is then denied. If both flags are present,
        // --no-telemetry wins because it is applied second.
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) store.TelemetryOptIn = false;
        // The --contract-version flag takes precedence over the caller's argument. "01" parses to
        // 1 and is accepted, while "2" or "one" are denied with exit 3.
        object requested = flags.ContractVersion ?? contractVersion;
        if (requested is not null && !(int.TryParse(requested.ToString(), out int pinned) && pinned == ContractVersion))
            return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        // --network accepts only "offline". Any other value, including "online", gets
        // network_forbidden.
        if (flags.Network is not null && flags.Network != "offline") return Deny(store, "network_forbidden", "/flags/network", flags.Json, parsed.Command);
        if (flags.Cache is not null)
        {
            // A cache outside the dramenex-ext scheme is treated as a host path. One inside the
            // scheme but outside CachePrefix is only a usage error.
            if (!flags.Cache.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return Deny(store, "host_path_forbidden", "/flags/cache", flags.Json, parsed.Command);
            if (!flags.Cache.StartsWith(CachePrefix, StringComparison.Ordinal)) return Deny(store, "invalid_usage", "/flags/cache", flags.Json, parsed.Command);
        }
        // The timeout must be digits only and fit in an int within 1 to 3,600,000. "0" fails the
        // range check, "99999999999" overflows TryParse, and "+5" fails the digit pattern, so all
        // three get invalid_timeout.
        if (flags.Timeout is not null && (!Regex.IsMatch(flags.Timeout, "^[0-9]+$") || !int.TryParse(flags.Timeout, out int timeoutMs) || timeoutMs <= 0 || timeoutMs > 3_600_000))
            return Deny(store, "invalid_timeout", "/flags/timeout", flags.Json, parsed.Command);

        string command = parsed.Command;
        // --help takes precedence over any command, and an argv with no positional also shows
        // help. Both return the JSON help document together with the rendered text.
        if (flags.Help || command == "help" || command is null) return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        return command switch
        {
            "build" => BuildProject(store, flags),
            "schema" => InspectSchema(store, flags),
            "wit" => InspectWit(store, flags),
            "sdk" => SdkUpdate(store, flags, parsed.Action),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, command)
        };
    }

    /// <summary>
    /// The checks run in this order: resolve, scan for secrets, Go block, hazards, world, lock
    /// digest, command injection, language. A project with several problems reports the first one
    /// in that order.
    /// </summary>
    private static DramenexExtCliResult BuildProject(DramenexExtBuildStore store, FlagState flags)
    {
        var resolved = ResolveProject(store, flags.Project);
        if (!resolved.Ok) return Deny(store, resolved.Code, resolved.Pointer, flags.Json, "build");
        var project = resolved.Project;
        var scan = ScanProject(project);
        if (scan is not null) return Deny(store, scan.Value.Code, scan.Value.Pointer, flags.Json, "build");

        // Go components are blocked: the contract never builds Go.
        if (flags.Language == "go" || project.Language == "go")
        {
            // The Go surface is run only to copy its code into the diagnostic. Its result never
            // allows the build to go ahead, so any Go request ends in go_component_blocked.
            var go = DramenexExtGoSupport.Run(store.Go, new[] { "--json", "go-support", "select" });
            return Deny(store, "go_component_blocked", "/language", flags.Json, "build", null, AdapterDenied(store, "go_component_blocked", "/language", "build",
                new JsonObject { ["go"] = new JsonObject { ["code"] = JsonString(go.Code), ["label"] = "blocked", ["reasons"] = ReasonsArray(), ["spawn"] = false } }));
        }

        // Hazards (archives, symlinks, traversal) are refused before any content is trusted.
        if (project.Hazards.Count > 0) return Deny(store, "archive_hazard", project.Hazards[0].Pointer, flags.Json, "build");
        if (!AllowedWorldSet.Contains(project.World)) return Deny(store, "wrong_world", "/wit/world", flags.Json, "build");
        // The lock digest is recomputed from the project files, excluding any key ending in
        // "lock.json". Editing any other tracked file after the digest was recorded makes it
        // differ, which gives stale_lock.
        string lockDigest = LockDigest(project.Files);
        if (project.LockDigest != lockDigest) return Deny(store, "stale_lock", "/lock", flags.Json, "build");
        var injection = ScanCommandInjection(project);
        if (injection is not null) return Deny(store, "command_injection", injection.Value.Pointer, flags.Json, "build");

        // A --language flag overrides the project's own language. For example, a declarative
        // project built with "--language rust" takes the toolchain_absent path.
        string targetLanguage = flags.Language ?? project.Language;
        // Rust targets and --native are both denied with toolchain_absent (exit 3), a tooling code
        // distinct from the usage errors that exit 2.
        if (targetLanguage == "rust" || flags.Native)
        {
            var deferred = DramenexExtRustSdk.Run(store.Rust, new[] { "--json", "sdk", "rust", "build" });
            var denied = AdapterDenied(store, "toolchain_absent", "/toolchain", "build",
                new JsonObject { ["nativeBuild"] = "not-proven", ["nativeBuildSupported"] = false, ["rust"] = new JsonObject { ["code"] = JsonString(deferred.Code), ["nativeBuild"] = "not-proven", ["spawn"] = false } });
            denied["hosted"] = false;
            return Deny(store, "toolchain_absent", "/toolchain", flags.Json, "build", null, denied);
        }
        if (targetLanguage == "python")
        {
            var preview = DramenexExtPythonPreview.Run(store.Python, new[] { "--json", "python-preview", "--opt-in", "--componentize" });
            return Deny(store, "preview_blocked", "/toolchain", flags.Json, "build", null, AdapterDenied(store, "preview_blocked", "/toolchain", "build",
                new JsonObject { ["python"] = new JsonObject { ["code"] = JsonString(preview.Code), ["missingCommand"] = "componentize-py", ["spawn"] = false, ["support"] = "preview" } }));
        }
        // Only a null language or "declarative" reaches the sealing steps below. Any other name
        // gets unsupported_language_pair.
        if (targetLanguage is not null && targetLanguage != "declarative") return Deny(store, "unsupported_language_pair", "/language", flags.Json, "build");

        // Execute has already restricted Timeout to 1..3,600,000 in digits, so this int.Parse
        // receives a value it can parse.
        int timeout = flags.Timeout is null ? DefaultTimeoutMs : int.Parse(flags.Timeout);
        // An explicit --cache has already been checked against CachePrefix. Otherwise the
        // per-project cache root is used.
        string cache = flags.Cache ?? CacheRoot(project.Id);
        var launch = PlanLaunch(project, timeout, cache);
        string digest = BuildDigest(store, project);
        // This writes three sealed files into store.Files, so a successful build changes the store
        // even though nothing is executed.
        var generated = SealGenerated(store, project, digest, launch);

        // Sealed compose: the build does not execute; it only seals a deterministic,
        // offline launch plan and composes the contract-only sub-surfaces by value.
        var doctorCli = DramenexExtCli.Run(store.Cli, new[] { "--json", "doctor" });
        var checkCli = DramenexExtCli.Run(store.Cli, new[] { "--json", "check" });
        var newCli = DramenexExtCli.Run(store.Cli, new[] { "new" });
        var templates = DramenexExtTemplates.Run(store.Templates, new[] { "--json", "template", "--help" });
        var doctor = DramenexExtDoctorCheck.Run(store.Doctor, new[] { "--json", "check", "--project", project.Id });

        var document = new JsonObject
        {
            ["artifact"] = cache + "artifact.json",
            ["cache"] = cache,
            ["cli"] = new JsonObject { ["check"] = new JsonObject { ["code"] = JsonString(checkCli.Code), ["ok"] = checkCli.Ok }, ["doctor"] = new JsonObject { ["code"] = JsonString(doctorCli.Code), ["ok"] = doctorCli.Ok }, ["new"] = new JsonObject { ["code"] = JsonString(newCli.Code), ["exitCode"] = newCli.ExitCode } },
            ["command"] = "build",
            ["compose"] = new JsonObject { ["doctorCheck"] = new JsonObject { ["code"] = JsonString(doctor.Code), ["ok"] = doctor.Ok }, ["templates"] = JsonString(templates.Ok ? "dramenex-ext-templates" : templates.Code), ["templatesCache"] = "dramenex-ext://cache/templates/index.json" },
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["digest"] = digest,
            ["documentKind"] = "dramenex-ext-build",
            ["environment"] = EnvironmentView(),
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["generatedSources"] = generated,
            ["hosted"] = false,
            ["language"] = JsonString(project.Language),
            ["launch"] = launch,
            ["lock"] = new JsonObject { ["checksums"] = PinChecksums(store.Pins), ["digest"] = lockDigest, ["pins"] = PinsObject(store.Pins) },
            ["network"] = "offline",
            ["ok"] = true,
            ["packageId"] = project.Id,
            ["pins"] = PinsObject(store.Pins),
            ["project"] = project.Root,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["supportTier"] = project.SupportTier,
            ["telemetry"] = TelemetryView(store)
        };
        // The human line names the project id, and Succeed replaces it with canonical JSON when
        // --json is set.
        return Succeed(store, flags, document, $"dramenex-ext build: {project.Id} sealed (spawn=false)\n", "build");
    }

    /// <summary>
    /// Schema runs the resolve, secret and command-injection checks but no hazard, world or lock
    /// checks. A project with a stale lock or a disallowed world can still be inspected here.
    /// </summary>
    private static DramenexExtCliResult InspectSchema(DramenexExtBuildStore store, FlagState flags)
    {
        var resolved = ResolveProject(store, flags.Project);
        if (!resolved.Ok) return Deny(store, resolved.Code, resolved.Pointer, flags.Json, "schema");
        var project = resolved.Project;
        var scan = ScanProject(project);
        if (scan is not null) return Deny(store, scan.Value.Code, scan.Value.Pointer, flags.Json, "schema");
        var injection = ScanCommandInjection(project);
        if (injection is not null) return Deny(store, "command_injection", injection.Value.Pointer, flags.Json, "schema");
        var document = new JsonObject
        {
            ["command"] = "schema",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-build",
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["language"] = JsonString(project.Language),
            ["ok"] = true,
            ["packageId"] = project.Id,
            ["pointer"] = project.Root + "dramenex.extension.json",
            ["project"] = project.Root,
            ["schema"] = new JsonObject { ["kind"] = "dramenex.extension", ["language"] = JsonString(project.Language), ["lock"] = project.LockDigest, ["world"] = JsonString(project.World) },
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store)
        };
        return Succeed(store, flags, document, $"dramenex-ext schema: {project.Id} (guest not executed)\n", "schema");
    }

    /// <summary>
    /// Wit checks the world but not command injection or the lock, so the MakeInject project passes
    /// here if its world is allowed. Imports and exports are reported as empty arrays.
    /// </summary>
    private static DramenexExtCliResult InspectWit(DramenexExtBuildStore store, FlagState flags)
    {
        var resolved = ResolveProject(store, flags.Project);
        if (!resolved.Ok) return Deny(store, resolved.Code, resolved.Pointer, flags.Json, "wit");
        var project = resolved.Project;
        var scan = ScanProject(project);
        if (scan is not null) return Deny(store, scan.Value.Code, scan.Value.Pointer, flags.Json, "wit");
        if (!AllowedWorldSet.Contains(project.World)) return Deny(store, "wrong_world", "/wit/world", flags.Json, "wit");
        var document = new JsonObject
        {
            ["allowedWorlds"] = AllowedWorldsArray(),
            ["command"] = "wit",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-build",
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["exports"] = new JsonArray(),
            ["imports"] = new JsonArray(),
            ["language"] = JsonString(project.Language),
            ["ok"] = true,
            ["packageId"] = project.Id,
            ["project"] = project.Root,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["world"] = JsonString(project.World)
        };
        return Succeed(store, flags, document, $"dramenex-ext wit: {project.Id} world={project.World ?? "declarative"}\n", "wit");
    }

    private static DramenexExtCliResult SdkUpdate(DramenexExtBuildStore store, FlagState flags, string action)
    {
        // A missing action gives invalid_usage, and any other non-"update" action gives
        // unknown_command.
        if (action != "update") return Deny(store, action is null ? "invalid_usage" : "unknown_command", "/sdk", flags.Json, "sdk");
        if (flags.Pin is null || flags.FromVersion is null || flags.ToVersion is null) return Deny(store, "invalid_usage", "/sdk/update", flags.Json, "sdk");
        // The pin name must be a known tool. The store must currently hold exactly the --from
        // string, so a stored "1.2" and --from "1.2.0" give pin_mismatch even though both parse to
        // 1.2.0.
        if (!PinNames.Contains(flags.Pin)) return Deny(store, "unknown_pin", "/sdk/package", flags.Json, "sdk");
        if (!store.Pins.TryGetValue(flags.Pin, out string current) || current != flags.FromVersion) return Deny(store, "pin_mismatch", "/sdk/from", flags.Json, "sdk");
        var from = ParseVersion(flags.FromVersion);
        var to = ParseVersion(flags.ToVersion);
        // Version syntax is checked only after the pin has matched, so an unknown or mismatched
        // pin is reported ahead of a malformed version.
        if (!from.Valid || !to.Valid) return Deny(store, "invalid_usage", "/sdk/version", flags.Json, "sdk");
        // Only the major parts are compared. 1.4.0 to 2.0.0 is refused with breaking_update, while
        // 1.4 to 1.9.3, or 1.9 to 1.0, is applied.
        if (from.Major != to.Major)
        {
            var document = new JsonObject
            {
                ["applied"] = false, // never silently cross a major
                ["breaking"] = true,
                ["code"] = "breaking_update",
                ["command"] = "sdk",
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["documentKind"] = "dramenex-ext-diagnostic",
                ["exitCode"] = ExitCodes["breaking_update"],
                ["flag"] = JsonString(null),
                ["from"] = flags.FromVersion,
                ["ok"] = false,
                ["package"] = flags.Pin,
                ["pointer"] = "/sdk/update",
                ["spawn"] = false,
                ["status"] = "failed",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
                ["to"] = flags.ToVersion,
                ["warning"] = WarningMajor
            };
            return Deny(store, "breaking_update", "/sdk/update", flags.Json, "sdk", null, document);
        }
        // The store's pin changes only on this path. This changes the pin checksums and every
        // later BuildDigest for this store.
        store.Pins[flags.Pin] = flags.ToVersion;
        var ok = new JsonObject
        {
            ["applied"] = true,
            ["breaking"] = false,
            ["command"] = "sdk",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["diff"] = new JsonObject { ["breaking"] = false, ["from"] = flags.FromVersion, ["major"] = false, ["package"] = flags.Pin, ["to"] = flags.ToVersion },
            ["documentKind"] = "dramenex-ext-build",
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["lock"] = new JsonObject { ["checksums"] = PinChecksums(store.Pins), ["pins"] = PinsObject(store.Pins) },
            ["ok"] = true,
            ["package"] = flags.Pin,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["warning"] = JsonString(null)
        };
        return Succeed(store, flags, ok, $"dramenex-ext sdk update: {flags.Pin} {flags.FromVersion} -> {flags.ToVersion}\n", "sdk");
    }

    /// <summary>
    /// The argv is fixed except for the project root. The plan records cwd, env, timeout and cache
    /// as data and starts nothing.
    /// </summary>
    private static JsonObject PlanLaunch(DoctorProject project, int timeoutMs, string cache)
    {
        var argv = new JsonArray();
        // The contract records the offline call and never spawns it.
        foreach (string token in new[] { "dramenex-ext", "build", "--offline", "--locked", "--project", project.Root })
            argv.Add(token);
        return new JsonObject
        {
            ["argv"] = argv,
            ["cache"] = cache,
            ["cwd"] = project.Root,
            ["env"] = EnvironmentView(),
            ["executedGuest"] = false,
            ["network"] = "offline",
            ["spawn"] = false,
            ["timeoutMs"] = timeoutMs,
            ["treeKill"] = true
        };
    }

    /// <summary>
    /// The paths come from CacheRoot(project.Id), not from a --cache value, while the build
    /// document's "artifact" field uses the chosen cache.
    /// </summary>
    private static JsonArray SealGenerated(DramenexExtBuildStore store, DoctorProject project, string digest, JsonObject launch)
    {
        string root = CacheRoot(project.Id);
        string sourcePath = root + "generated/source.json";
        string artifactPath = root + "artifact.json";
        string lockPath = root + "lock.json";
        string source = DramenexExtCli.CanonicalJson(new JsonObject { ["language"] = JsonString(project.Language), ["packageId"] = project.Id, ["world"] = JsonString(project.World) });
        // The launch node is cloned because a JsonNode can have only one parent, and the same
        // launch object is also attached to the build document.
        string artifact = DramenexExtCli.CanonicalJson(new JsonObject { ["digest"] = digest, ["executedGuest"] = false, ["launch"] = CloneNode(launch), ["spawn"] = false });
        string lockBody = DramenexExtCli.CanonicalJson(new JsonObject { ["checksums"] = PinChecksums(store.Pins), ["digest"] = digest, ["pins"] = PinsObject(store.Pins) });
        // Repeated builds of the same project overwrite these three keys, so the store holds only
        // the latest sealed output for each project.
        store.Files[sourcePath] = source;
        store.Files[artifactPath] = artifact;
        store.Files[lockPath] = lockBody;
        var generated = new JsonArray();
        generated.Add(Generated(sourcePath, source));
        generated.Add(Generated(artifactPath, artifact));
        generated.Add(Generated(lockPath, lockBody));
        return generated;
    }

    /// <summary>
    /// The digest covers the exact canonical body string stored in store.Files, so the entry can be
    /// checked against that stored text.
    /// </summary>
    private static JsonObject Generated(string path, string body)
        => new() { ["digest"] = DigestOf(body), ["lifecycle"] = "sealed", ["path"] = path, ["spawn"] = false };

    /// <summary>
    /// Builds the standard failed diagnostic and then merges the adapter fields into it. A field
    /// with the same key replaces the base value, and each value is cloned so it can be attached to
    /// this new parent.
    /// </summary>
    private static JsonObject AdapterDenied(DramenexExtBuildStore store, string code, string pointer, string command, JsonObject fields)
    {
        var document = new JsonObject
        {
            ["code"] = code,
            ["command"] = command,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = ExitCodeFor(code),
            ["flag"] = JsonString(null),
            ["hosted"] = false,
            ["ok"] = false,
            ["pointer"] = pointer,
            ["spawn"] = false,
            ["status"] = "failed",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store)
        };
        foreach (var kvp in fields) document[kvp.Key] = kvp.Value is null ? null : CloneNode(kvp.Value);
        return document;
    }

    private static (bool Ok, string Code, string Pointer, DoctorProject Project) ResolveProject(DramenexExtBuildStore store, string raw)
    {
        string id = raw is null ? DefaultProject : raw.Replace(ProjectPrefix, "", StringComparison.Ordinal).TrimEnd('/');
        // Only values outside the dramenex-ext scheme are screened here. For example, "C:\x" gives
        // host_path_forbidden through ScanText, and "Foo" fails PackageId and gets the same code.
        if (raw is not null && !raw.StartsWith("dramenex-ext://", StringComparison.Ordinal))
        {
            string secret = ScanText(raw);
            if (secret is not null) return (false, secret, "/flags/project", null);
            if (LooksLikeInjection(raw)) return (false, "command_injection", "/flags/project", null);
            if (!PackageId.IsMatch(id)) return (false, "host_path_forbidden", "/flags/project", null);
        }
        if (!store.Projects.TryGetValue(id, out var project)) return (false, "unknown_project", "/flags/project", null);
        return (true, null, null, project);
    }

    private static (string Code, string Pointer)? ScanProject(DoctorProject project)
    {
        // Every project string field must be scanned for secrets before any trust decision.
        var fields = new List<string> { project.Id, project.Root, project.Language, project.World, project.LockDigest };
        // Hazard kinds are scanned, but hazard pointers are not added to the fields checked here.
        fields.AddRange(project.Hazards.Select(item => item.Kind));
        foreach (var (key, value) in project.Files)
        {
            fields.Add(key);
            fields.Add(value);
            // File keys are checked inside this loop before the collected fields are scanned. A
            // key outside the scheme returns host_path_forbidden at pointer /tree even when
            // another field holds a secret.
            if (!key.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return ("host_path_forbidden", "/tree");
            if (DramenexExtBuild.Hazard.IsMatch(key)) return ("archive_hazard", key);
        }
        foreach (string field in fields)
        {
            // ScanText returns null for null or empty values, so a project with no language, no
            // world or an empty file body passes this step.
            string secret = ScanText(field);
            if (secret is not null) return (secret, "/project");
        }
        return null;
    }

    private static (string Code, string Pointer)? ScanCommandInjection(DoctorProject project)
    {
        foreach (var (path, body) in project.Files)
        {
            // Only keys ending in ".json" are inspected, and a body that does not parse is skipped
            // instead of being reported.
            if (!path.EndsWith(".json", StringComparison.Ordinal)) continue;
            JsonNode node;
            try { node = JsonNode.Parse(body); } catch { continue; }
            // The pointer starts with the file key and then adds the JSON property names and array
            // indexes, so a hit names both the file and the offending member.
            var found = WalkCommands(node, path);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Command keys are matched at any depth. A value under a command key is checked as a command,
    /// and any other value is walked further. Plain scalars outside command keys are not examined.
    /// </summary>
    private static (string Code, string Pointer)? WalkCommands(JsonNode node, string pointer)
    {
        if (node is JsonArray array)
        {
            for (int i = 0; i < array.Count; i++)
            {
                var hit = WalkCommands(array[i], pointer + "/" + i);
                if (hit is not null) return hit;
            }
            return null;
        }
        if (node is JsonObject obj)
        {
            foreach (var (key, value) in obj)
            {
                if (CommandKeys.Contains(key))
                {
                    var hit = InspectCommandValue(value, pointer + "/" + key);
                    if (hit is not null) return hit;
                }
                else
                {
                    var hit = WalkCommands(value, pointer + "/" + key);
                    if (hit is not null) return hit;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Traced on MakeInject: "scripts" is itself a command key, so its object is recursed into, and
    /// "build" holds "cargo build &amp;&amp; true". That value contains spaces and fails
    /// SafeArgvToken, which gives the pointer ".../dramenex.extension.json/scripts/build".
    /// </summary>
    private static (string Code, string Pointer)? InspectCommandValue(JsonNode value, string pointer)
    {
        if (value is JsonValue scalar && scalar.TryGetValue<string>(out string text))
        {
            if (!SafeArgvToken.IsMatch(text)) return ("command_injection", pointer);
            return null;
        }
        if (value is JsonArray array)
        {
            // Each array element must be a string token. A nested array, an object, a number or
            // null at index i is reported at pointer "/i".
            for (int i = 0; i < array.Count; i++)
                if (array[i] is not JsonValue element || !element.TryGetValue<string>(out string token) || !SafeArgvToken.IsMatch(token))
                    return ("command_injection", pointer + "/" + i);
            return null;
        }
        if (value is JsonObject children)
        {
            foreach (var (key, child) in children)
            {
                var hit = InspectCommandValue(child, pointer + "/" + key);
                if (hit is not null) return hit;
            }
            return null;
        }
        // Any other value, such as a number, a boolean or a JSON null, counts as command_injection
        // at this pointer.
        return ("command_injection", pointer);
    }

    /// <summary>
    /// The pins shown are the built-in PinnedTools, not store.Pins, so help reports the baseline
    /// versions even after an sdk update.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtBuildStore store) => new()
    {
        ["cache"] = CachePrefix,
        ["command"] = "help",
        ["commands"] = ToArray(Commands),
        ["contract"] = Contract,
        ["contractVersion"] = ContractVersion,
        ["documentKind"] = HelpKind,
        ["exitCode"] = 0,
        ["flags"] = ToArray(AllowedFlags),
        ["ok"] = true,
        ["paths"] = new JsonObject { ["cache"] = CachePrefix, ["project"] = ProjectPrefix },
        ["pins"] = PinsObject(DramenexExtDoctorCheck.PinnedTools),
        ["spawn"] = false,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store)
    };

    // ------------------------------------------------------------------ parse

    private readonly record struct Parsed(bool Ok, string Code, string Pointer, FlagState FlagState, string Command, string Action, string Flag);

    /// <summary>
    /// FlagState is a mutable struct that SetFlag updates by ref, and Parsed carries a copy. If a
    /// value flag appears more than once, the last value is kept.
    /// </summary>
    private struct FlagState
    {
        public bool Help, Json, Quiet, Verbose, Telemetry, NoTelemetry, Offline, Native;
        public string ContractVersion, Project, Language, Network, Cache, Timeout, Pin, FromVersion, ToVersion;
    }

    private static Parsed ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();
        for (int i = 0; i < argv.Length; i++)
        {
            string token = argv[i];
            // Everything after "--" becomes a positional without being scanned here. Execute has
            // already run the secret scan and the non-dash injection scan on those tokens.
            if (token == "--")
            {
                positionals.AddRange(argv.Skip(i + 1));
                break;
            }
            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                // The token is split at the first '='. For example, "--timeout=500" gives the name
                // "--timeout" and the inline value "500", and "--a=b=c" gives the inline value
                // "b=c".
                int eq = token.IndexOf('=');
                string name = eq == -1 ? token : token[..eq];
                string inline = eq == -1 ? null : token[(eq + 1)..];
                if (!LongFlags.TryGetValue(name, out var meta)) return Fail("unknown_flag", "/flags", flags, positionals.FirstOrDefault(), null, SafeFlag.IsMatch(name) ? name : null);
                if (meta.Boolean)
                {
                    // A boolean flag given a value, such as "--json=true", is treated as an
                    // unknown flag, not as an invalid value.
                    if (inline is not null) return Fail("unknown_flag", "/flags", flags, positionals.FirstOrDefault(), null, SafeFlag.IsMatch(name) ? name : null);
                    SetFlag(ref flags, meta.Key, true, null);
                }
                else
                {
                    // Without an inline value, the next token is taken as the value and the loop
                    // skips it. A missing value, or one that starts with '-' such as "-5" or
                    // "--json", gives invalid_usage.
                    string value = inline ?? (i + 1 < argv.Length ? argv[i + 1] : null);
                    if (inline is null) i++;
                    if (value is null || value.StartsWith('-')) return Fail("invalid_usage", "/flags", flags, positionals.FirstOrDefault(), null, null);
                    // Flag values are screened again here because Execute's injection scan skipped
                    // tokens starting with '-', which includes "--flag=value" forms.
                    string secret = ScanText(value);
                    if (secret is not null) return Fail(secret, "/flags", flags, positionals.FirstOrDefault(), null, null);
                    if (LooksLikeInjection(value)) return Fail("command_injection", "/flags", flags, positionals.FirstOrDefault(), null, null);
                    SetFlag(ref flags, meta.Key, false, value);
                }
            }
            else if (token.StartsWith('-') && token.Length == 2)
            {
                if (!ShortFlags.TryGetValue(token, out string key)) return Fail("unknown_flag", "/flags", flags, positionals.FirstOrDefault(), null, SafeShort.IsMatch(token) ? token : null);
                SetFlag(ref flags, key, true, null);
            }
            else
            {
                if (token.StartsWith('-')) return Fail("unknown_flag", "/flags", flags, positionals.FirstOrDefault(), null, null);
                string secret = ScanText(token);
                if (secret is not null) return Fail(secret, "/argv", flags, positionals.FirstOrDefault(), null, null);
                if (LooksLikeInjection(token)) return Fail("command_injection", "/argv", flags, positionals.FirstOrDefault(), null, null);
                positionals.Add(token);
            }
        }
        // A leading "build" is dropped when a known command follows it, so "build wit" runs wit.
        // "build build" becomes a single "build".
        if (positionals.Count > 0 && positionals[0] == "build" && positionals.Count > 1 && KnownCommands.Contains(positionals[1]))
            positionals.RemoveAt(0);
        string command = positionals.FirstOrDefault();
        string action = positionals.Count > 1 ? positionals[1] : null;
        // sdk takes at most an action after the command, and only actions in SdkActionSet pass.
        // For example, "sdk update" is accepted, while "sdk rollback" gives unknown_command.
        if (command == "sdk")
        {
            if (positionals.Count > 2) return Fail("invalid_usage", "/argv", flags, command, action, null);
            if (action is not null && !SdkActionSet.Contains(action)) return Fail("unknown_command", "/sdk", flags, command, action, null);
            return new Parsed(true, null, null, flags, command, action, null);
        }
        // Every command other than sdk allows only its own name, so "schema extra" gives
        // invalid_usage.
        if (positionals.Count > 1) return Fail("invalid_usage", "/argv", flags, command, action, null);
        return new Parsed(true, null, null, flags, command, null, null);
    }

    /// <summary>
    /// Boolean keys set their field to true and value keys store the given string.
    /// </summary>
    private static void SetFlag(ref FlagState flags, string key, bool boolean, string value)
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
            case "native": flags.Native = true; break;
            case "contractVersion": flags.ContractVersion = value; break;
            case "project": flags.Project = value; break;
            case "language": flags.Language = value; break;
            case "network": flags.Network = value; break;
            case "cache": flags.Cache = value; break;
            case "timeout": flags.Timeout = value; break;
            case "pin": flags.Pin = value; break;
            case "fromVersion": flags.FromVersion = value; break;
            case "toVersion": flags.ToVersion = value; break;
        }
    }

    private static Parsed Fail(string code, string pointer, FlagState flags, string command, string action, string flag)
        => new(false, code, pointer, flags, command, action, flag);

    // ------------------------------------------------------------------ output

    private static DramenexExtCliResult Succeed(DramenexExtBuildStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        // The document is canonicalized first, so the JSON output and the returned element share
        // one key order. The element is cloned so it remains usable after the JsonDocument is
        // disposed.
        string canonical = DramenexExtCli.CanonicalJson(document);
        using var doc = JsonDocument.Parse(canonical);
        var element = doc.RootElement.Clone();
        bool jsonMode = flags.Json;
        // JSON mode prints canonical JSON and ignores --quiet. Human mode prints nothing under
        // --quiet and the handler's line otherwise.
        string stdout = jsonMode ? canonical + "\n" : (flags.Quiet ? "" : humanStdout);
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        // The verbose line goes to stderr only in human, non-quiet mode. It reports the command
        // and whether telemetry is on.
        string stderr = !jsonMode && !flags.Quiet && flags.Verbose ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n" : "";
        return Seal(new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, element, jsonMode, null, store.Storage, element), store);
    }

    private static DramenexExtCliResult Deny(DramenexExtBuildStore store, string code, string pointer, bool jsonMode, string command = null, string flag = null, JsonObject extra = null)
    {
        // ExitCodeFor falls back to the shared CLI table and then to 1, so a code missing from
        // both tables exits 1.
        int exitCode = ExitCodeFor(code);
        string status = code == "cancelled" ? "cancelled" : "failed";
        // A prebuilt body such as AdapterDenied or the sdk breaking document replaces this default
        // entirely, so its fields must already include code, exit code and status.
        var body = extra ?? new JsonObject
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
        string canonical = DramenexExtCli.CanonicalJson(body);
        using var doc = JsonDocument.Parse(canonical);
        var element = doc.RootElement.Clone();
        // In JSON mode the diagnostic goes to stdout and stderr stays empty. In human mode stdout
        // is empty and stderr holds a short line with only the code.
        return Seal(new DramenexExtCliResult(false, status, code, exitCode, command, jsonMode ? canonical + "\n" : "", jsonMode ? "" : $"dramenex-ext: {code}\n", element, jsonMode, pointer, store.Storage, element), store);
    }

    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtBuildStore store)
    {
        // The check covers stdout, stderr and the canonical JSON together. A secret-shaped string
        // that appears in any of the three replaces the whole result.
        string leakSurface = result.Stdout + "\n" + result.Stderr + "\n" + DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()));
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(leakSurface) || ScanText(leakSurface) is not null)
        {
            var body = new JsonObject
            {
                ["code"] = "secret_in_cli",
                ["command"] = JsonString(null),
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["documentKind"] = "dramenex-ext-diagnostic",
                ["exitCode"] = ExitCodes["secret_in_cli"],
                ["flag"] = JsonString(null),
                ["ok"] = false,
                ["pointer"] = "/argv",
                ["status"] = "failed",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store)
            };
            string canonical = DramenexExtCli.CanonicalJson(body);
            using var doc = JsonDocument.Parse(canonical);
            var element = doc.RootElement.Clone();
            // The replacement keeps the original command and JSON mode, but stdout is empty even
            // in JSON mode, and the printed line names only secret_in_cli.
            return new DramenexExtCliResult(false, "failed", "secret_in_cli", ExitCodes["secret_in_cli"], result.Command, "", "dramenex-ext: secret_in_cli\n", element, result.JsonMode, "/argv", store.Storage, null);
        }
        return result;
    }

    /// <summary>
    /// Both fields mirror the same store flag, so "enabled" and "optIn" are either both true or
    /// both false.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtBuildStore store) => new() { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn };

    /// <summary>
    /// These fixed values appear in both the launch env and the BuildDigest input, so the digest
    /// does not depend on the real machine's locale, time zone or OS.
    /// </summary>
    private static JsonObject EnvironmentView() => new()
    {
        ["LANG"] = "C",
        ["SOURCE_DATE_EPOCH"] = "0",
        ["TZ"] = "UTC",
        ["network"] = "offline",
        ["os"] = "contract-virtual",
        ["rid"] = "contract-virtual"
    };

    private static int ExitCodeFor(string code)
        => ExitCodes.TryGetValue(code, out int value) ? value : (DramenexExtCli.ExitCodes.TryGetValue(code, out int shared) ? shared : 1);

    // ------------------------------------------------------------------ scanning

    private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Contains("--json") || argv.Contains("-j");

    private static string ScanValues(IEnumerable<string> values)
    {
        foreach (string value in values)
        {
            string hit = ScanText(value);
            if (hit is not null) return hit;
        }
        return null;
    }

    /// <summary>True when a value that is not a flag carries shell metacharacters.</summary>
    private static bool ScanArgvInjection(IEnumerable<string> values)
    {
        // Tokens starting with '-' are skipped. Flags and their inline values are checked later by
        // ParseArgv.
        foreach (string value in values)
        {
            if (value.StartsWith('-')) continue;
            if (LooksLikeInjection(value)) return true;
        }
        return false;
    }

    /// <summary>
    /// The codes are checked in order: secret, then private token, then host path, and the first
    /// hit is returned. For example, "bearer x" gives private_token_forbidden, and "/home/u" gives
    /// host_path_forbidden.
    /// </summary>
    private static string ScanText(string value)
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

    private static bool LooksLikeInjection(string value) => Injection.IsMatch(value);

    // ------------------------------------------------------------------ versions

    private static (bool Valid, int Major, int Minor, int Patch) ParseVersion(string value)
    {
        // "1.2.3" gives (1, 2, 3), "7" gives (7, 0, 0), and anything with letters, extra parts or
        // spaces is marked invalid with zeros.
        var match = VersionPattern.Match(value);
        if (!match.Success) return (false, 0, 0, 0);
        return (true, int.Parse(match.Groups[1].Value), match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 0, match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0);
    }

    // ------------------------------------------------------------------ digests

    private static JsonObject PinChecksums(IReadOnlyDictionary<string, string> pins)
    {
        var checksums = new JsonObject();
        foreach (string name in pins.Keys.OrderBy(item => item, StringComparer.Ordinal))
            checksums[name] = DigestOf(name + "@" + pins[name]);
        return checksums;
    }

    private static JsonObject PinsObject(IReadOnlyDictionary<string, string> pins)
    {
        // Sorted ordinally so the canonical output does not depend on dictionary insertion order.
        var pinned = new JsonObject();
        foreach (string name in pins.Keys.OrderBy(item => item, StringComparer.Ordinal)) pinned[name] = pins[name];
        return pinned;
    }

    /// <summary>Deterministic digest over canonical tree bytes, environment and pin lock.
    /// Byte-stable across platforms (no locale, no raw floats).</summary>
    private static string BuildDigest(DramenexExtBuildStore store, DoctorProject project)
    {
        // Keys ending in "lock.json" are left out, so a lock file cannot change the digest it
        // records. Pins, the environment and the cache prefix are included, so an sdk update
        // changes the build digest even when no file changes.
        var tree = new JsonObject();
        foreach (var (key, value) in project.Files.OrderBy(item => item.Key, StringComparer.Ordinal))
            if (!key.EndsWith("lock.json", StringComparison.Ordinal)) tree[key] = value;
        string canonical = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["cache"] = CachePrefix,
            ["environment"] = EnvironmentView(),
            ["files"] = tree,
            ["language"] = JsonString(project.Language),
            ["network"] = "offline",
            ["pins"] = PinsObject(store.Pins),
            ["project"] = project.Id
        });
        return DigestOf(canonical);
    }

    private static string LockDigest(IReadOnlyDictionary<string, string> files)
    {
        // Only the files count here, not the pins, so a pin update leaves the lock digest, and
        // therefore the stale_lock check, unchanged.
        var tree = new JsonObject();
        foreach (var (key, value) in files.OrderBy(item => item.Key, StringComparer.Ordinal))
            if (!key.EndsWith("lock.json", StringComparison.Ordinal)) tree[key] = value;
        return DigestOf(DramenexExtCli.CanonicalJson(tree));
    }

    private static string DigestOf(string content)
    {
        // Hashes the UTF-8 bytes with SHA-256 and writes lowercase hex, so the result is "sha256:"
        // followed by 64 hex characters.
        string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
        return "sha256:" + digest;
    }

    // ------------------------------------------------------------------ projects

    internal static DoctorProject CloneProject(DoctorProject source)
        => new(source.Id, source.Root, source.Language, source.SupportTier, source.World,
            new Dictionary<string, string>(source.Files, StringComparer.Ordinal), source.LockDigest,
            source.Hazards.Select(item => new DoctorHazard(item.Kind, item.Pointer)).ToList());

    /// <summary>
    /// Builds a project whose lock is consistent but whose manifest has a chained build script. A
    /// build passes the stale_lock check and then stops at command_injection.
    /// </summary>
    internal static DoctorProject MakeInject()
    {
        string id = InjectProject;
        string root = ProjectRoot(id);
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        string manifest = root + "dramenex.extension.json";
        files[manifest] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["contributions"] = new JsonObject { ["surfaces"] = new JsonArray { new JsonObject { ["kind"] = "skills" } } },
            ["id"] = id,
            ["runtime"] = null,
            ["scripts"] = new JsonObject { ["build"] = "cargo build && true" }
        });
        files[root + "README.md"] = id + " declarative pack";
        // A placeholder lock.json is added before hashing. LockDigest ignores keys ending in
        // "lock.json", so the digest computed next matches the one BuildProject recomputes from
        // the final files.
        files[root + "lock.json"] = "";
        string digest = LockDigest(files);
        files[root + "lock.json"] = DramenexExtCli.CanonicalJson(new JsonObject { ["digest"] = digest, ["language"] = null, ["requiresRuntime"] = false });
        return new DoctorProject(id, root, null, "declarative", null, files, digest, new List<DoctorHazard>());
    }

    private static DoctorProject NormalizeProject(string id, JsonElement input)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        if (input.TryGetProperty("files", out var treeEl) && treeEl.ValueKind == JsonValueKind.Object)
            foreach (var item in treeEl.EnumerateObject()) files[item.Name] = item.Value.GetString() ?? "";
        var hazards = new List<DoctorHazard>();
        if (input.TryGetProperty("hazards", out var hazardsEl) && hazardsEl.ValueKind == JsonValueKind.Array)
            foreach (var item in hazardsEl.EnumerateArray())
                hazards.Add(new DoctorHazard(item.TryGetProperty("kind", out var kind) ? kind.GetString() ?? "" : "", item.TryGetProperty("pointer", out var pointer) ? pointer.GetString() ?? "" : ""));
        // An explicit lock.digest is used when it is present and not null. Otherwise the digest is
        // computed from the seeded files, so a seed without a lock passes the stale_lock check and
        // a wrong digest fails it.
        string lockDigest = input.TryGetProperty("lock", out var lockEl) && lockEl.TryGetProperty("digest", out var digestEl) ? digestEl.GetString() ?? LockDigest(files) : LockDigest(files);
        return new DoctorProject(
            id,
            ProjectRoot(id),
            input.TryGetProperty("language", out var language) && language.ValueKind != JsonValueKind.Null ? language.GetString() : null,
            input.TryGetProperty("supportTier", out var tier) ? tier.GetString() ?? "declarative" : "declarative",
            input.TryGetProperty("world", out var world) && world.ValueKind != JsonValueKind.Null ? world.GetString() : null,
            files,
            lockDigest,
            hazards);
    }

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (string value in values) array.Add(value);
        return array;
    }

    /// <summary>
    /// JsonString turns a null world into a JSON null entry instead of throwing.
    /// </summary>
    private static JsonArray AllowedWorldsArray()
    {
        var array = new JsonArray();
        foreach (string world in DramenexExtDoctorCheck.AllowedWorlds) array.Add(JsonString(world));
        return array;
    }

    private static JsonArray ReasonsArray()
    {
        var array = new JsonArray();
        foreach (string code in DramenexExtGoSupport.ReasonCodes) array.Add(code);
        return array;
    }

    /// <summary>
    /// A serialize-and-parse round trip gives a detached copy that can be attached under a new
    /// parent.
    /// </summary>
    private static JsonNode CloneNode(JsonNode node) => JsonNode.Parse(node.ToJsonString());

    /// <summary>
    /// A null string becomes a null node, which the JSON output writes as a JSON null, not as an
    /// empty string.
    /// </summary>
    private static JsonNode JsonString(string value) => value is null ? null : JsonValue.Create(value);
}
