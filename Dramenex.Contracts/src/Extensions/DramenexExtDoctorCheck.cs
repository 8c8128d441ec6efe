/*
 * Runs a doctor/check command-line contract entirely in memory. Argv is first scanned for secrets,
 * private tokens and host paths. It is then parsed into flags and at most one positional command,
 * and dispatched to a help, doctor or check handler that builds a JSON document. Every outcome
 * goes through Succeed or Deny and then Seal, which rescans the rendered stdout, stderr and JSON
 * and replaces a leaking result with a secret_in_cli diagnostic. A DramenexExtDoctorCheckStore
 * holds the shared state: storage mode, telemetry opt-in, projects, the stores of sibling runtimes
 * and a bounded invocation log. ApplyDocument drives Run from fixture documents, and
 * EvaluateFixture compares its result with expected fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// In-process dramenex-ext doctor-check contract runtime over virtual
/// contract-only files. Diagnoses the machine and a virtual extension project,
/// pins Rust 1.96.0, Python opt-in, and Go blocked reasons, without spawning any
/// host or guest process and without reading the machine environment.
/// </summary>
public static class DramenexExtDoctorCheck
{
    /// <summary>
    /// Execute compares any contract version supplied by flag or argument against ContractVersion,
    /// while the documents built below write the literal 1.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-doctor-check";
    /// <summary>
    /// Execute denies any store whose Storage differs from this value with unsupported_storage,
    /// before argv is parsed. Documents echo the value as "storage", and Doctor also echoes it as
    /// "runtime".
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText matches each canary by exact ordinal substring in addition to the broader regex
    /// patterns, so every canary is reported even where no pattern would catch it.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4007canaryNEVER";
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex4007private";
    /// <summary>
    /// ProjectRoot appends a package id and a trailing slash to this prefix, and ResolveProject
    /// strips the prefix and trailing slashes back off to get the store key.
    /// </summary>
    public const string ProjectPrefix = "dramenex-ext://project/";
    public const string CacheIndex = "dramenex-ext://cache/doctor/index.json";
    public const string SigningStore = "dramenex-ext://cache/signing/store.json";
    public const string DocumentKind = "dramenex-ext-doctor-check";
    public const string HelpKind = "dramenex-ext-doctor-check-help";
    /// <summary>
    /// Check resolves this id when no --project flag is given, so a bare "check" inspects the
    /// declarative default pack.
    /// </summary>
    public const string DefaultProject = "dev.example.skill";

    /// <summary>
    /// Commands and Flags are only listed in the help document. Parsing goes by LongFlags and
    /// ShortFlags, and dispatch goes by literal command names in Execute.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = ["check", "doctor", "help"];

    public static readonly IReadOnlyList<string> Flags =
    [
        "--contract-version", "--help", "--json", "--language", "--no-telemetry",
        "--project", "--quiet", "--telemetry", "--verbose"
    ];

    /// <summary>
    /// The null entry admits projects with no WIT world. HashSet accepts a null element, so Check's
    /// Contains(project.World) is true for declarative packs.
    /// </summary>
    public static readonly IReadOnlyList<string?> AllowedWorlds =
        [null, "event-async", "event-compat", "provider-async", "provider-compat"];

    private static readonly HashSet<string> AllowedWorldSet = new(AllowedWorlds, StringComparer.Ordinal);

    /// <summary>
    /// Doctor walks these keys in ordinal order to build missingTools, and ToolView looks up each
    /// pin by name. Every name passed to ToolView must therefore be a key here, or the indexer
    /// throws.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> PinnedTools = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["cargo"] = "1.96.0",
        ["componentize-py"] = "0.25.0",
        ["go"] = "1.24.0",
        ["python"] = "3.12.10",
        ["rustc"] = "1.96.0",
        ["tinygo"] = "0.39.0",
        ["wasm-tools"] = "1.239.0",
    };

    /// <summary>
    /// Codes group into 2 for usage and project errors, 3 for version, storage and tool problems, 4
    /// for leaked sensitive material, and 130 for cancellation. ExitCodeFor consults this table
    /// before the DramenexExtCli one.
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
        ["missing_tool"] = 3,
        ["toolchain_absent"] = 3,
    };

    /// <summary>
    /// An id must start with a lowercase letter or digit and have 1 to 127 more characters from
    /// lowercase letters, digits, dots and dashes, so 2 to 128 characters in all. For example
    /// "dev.example.rust" matches, while "x" and "Dev.Example" do not.
    /// </summary>
    private static readonly Regex PackageId = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// SafeFlag and SafeShort only decide whether an unknown flag's text is echoed in the
    /// diagnostic's "flag" field. For example "--bogus" is echoed, while "--Bogus" or "-1" is
    /// reported as null.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The first five alternatives are anchored at the start. The Users and .dramenex segments
    /// match anywhere. Both separators count, in any case.
    /// </summary>
    private static readonly Regex HostPath = new(
        "(?:^[A-Za-z]:[\\\\/])" +
        "|(?:^\\\\\\\\)" +
        "|(?:^file://)" +
        "|(?:^~(?:/|$))" +
        "|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))" +
        "|(?:[\\\\/]Users[\\\\/])" +
        "|(?:[\\\\/]\\.dramenex[\\\\/])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// "bearer" only matches when followed by at least one whitespace character, so "Bearer abc" is
    /// caught but a trailing "bearer" alone is not.
    /// </summary>
    private static readonly Regex PrivateToken = new("ntcmd_|github_pat_|bearer\\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Any occurrence of either prefix, in any case, counts as secret material, wherever it appears
    /// in the text.
    /// </summary>
    private static readonly Regex SecretMaterial = new("sk_live_|sk_test_", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// ".." only counts as a whole segment between forward slashes or string ends: "a/../b" and
    /// "../x" match, while "a..b" and "a/..b" do not. Any mention of symlink or hardlink also
    /// matches, in any case.
    /// </summary>
    private static readonly Regex Hazard = new("(?:^|/)\\.\\.(?:/|$)|symlink|hardlink", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Entries marked true are switches that reject an "=value" suffix with unknown_flag. Entries
    /// marked false take a value either from "--flag=value" or from the next argv element.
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
        ["--project"] = ("project", false),
        ["--language"] = ("language", false),
    };

    /// <summary>
    /// Only switches have a short form, and each short name maps to the same key as its long flag
    /// in SetFlag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };

    /// <summary>
    /// The storage argument is passed through unchanged. Any store whose Storage does not equal the
    /// Storage constant fails every later Run with unsupported_storage.
    /// </summary>
    public static DramenexExtDoctorCheckStore CreateStore(string? storage = null)
    {
        return new DramenexExtDoctorCheckStore(storage);
    }

    public static string ProjectRoot(string packageId)
    {
        return $"{ProjectPrefix}{packageId}/";
    }

    /// <summary>
    /// Lines are joined with '\n' and no trailing newline; Succeed appends the final newline when
    /// this text becomes stdout.
    /// </summary>
    public static string RenderHelp()
    {
        return string.Join('\n',
            "dramenex-ext doctor-check - diagnose environment and project contracts",
            "",
            "Usage:",
            "  dramenex-ext doctor-check doctor [--json]",
            "  dramenex-ext doctor-check check --project dramenex-ext://project/<id>/ [--json]",
            "",
            "Commands:",
            "  check     Validate a virtual project without executing guest code",
            "  doctor    Inspect virtual OS/RID, tools, cache, and signing store",
            "  help      Show this help",
            "",
            "Missing tools are named, never invented as present. Compilers are not spawned.");
    }

    /// <summary>
    /// A fresh store is created on each call, so telemetry choices, seeded projects and the
    /// invocation log do not carry over to the next call of this overload.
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
    /// Null argv items become empty strings, which ScanText ignores and ParseArgv treats as
    /// positionals. Each result, including denials, is appended to the store's invocation log.
    /// </summary>
    public static DramenexExtCliResult Run(
        DramenexExtDoctorCheckStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        var argvItems = argv.Select(item => item ?? "").ToArray();
        var result = Execute(store, argvItems, cancelled, contractVersion);
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // After the 33rd entry is added, the oldest is removed, so the log holds at most 32
        // entries once Run returns.
        const int maxInvocations = 32;
        if (store.Invocations.Count > maxInvocations)
        {
            store.Invocations.RemoveAt(0);
        }

        return result;
    }

    /// <summary>
    /// Only fields present in "expected" are checked. Mismatches holds the names of the fields that
    /// differ, and Passed is true when none differ. The default store is fresh, so fixtures without
    /// a store start from default state.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Passed) EvaluateFixture(JsonElement document, DramenexExtDoctorCheckStore? store = null)
    {
        store ??= CreateStore();
        var actual = ApplyDocument(document, store);
        var mismatches = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            // GetBoolean and GetInt32 throw when the expected value has a different JSON kind, so
            // a malformed fixture fails with an exception instead of a mismatch.
            if (expected.TryGetProperty("ok", out var okProperty) && actual.Ok != okProperty.GetBoolean())
            {
                mismatches.Add("ok");
            }

            if (expected.TryGetProperty("code", out var codeProperty))
            {
                // An expected code of null means the result must carry no code, which is how a
                // fixture asserts success.
                var expectedCode = codeProperty.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                    ? null
                    : codeProperty.GetString();
                if (actual.Code != expectedCode)
                {
                    mismatches.Add("code");
                }
            }

            if (expected.TryGetProperty("exitCode", out var exitProperty) && actual.ExitCode != exitProperty.GetInt32())
            {
                mismatches.Add("exitCode");
            }

            if (expected.TryGetProperty("command", out var commandProperty) && actual.Command != commandProperty.GetString())
            {
                mismatches.Add("command");
            }

            if (expected.TryGetProperty("status", out var statusProperty) && actual.Status != statusProperty.GetString())
            {
                mismatches.Add("status");
            }

            var hasExpectedJson = expected.TryGetProperty("json", out var jsonProperty);
            // Both sides are canonicalized before comparison, so differences in key order or
            // whitespace are not mismatches.
            var jsonMatches = hasExpectedJson && DramenexExtCli.CanonicalJson(JsonNode.Parse(actual.Json.GetRawText())!) == DramenexExtCli.CanonicalJson(JsonNode.Parse(jsonProperty.GetRawText())!);
            if (hasExpectedJson && !jsonMatches)
            {
                mismatches.Add("json");
            }

            // A stdout difference is only recorded when the JSON comparison did not succeed. A
            // fixture with a matching "json" expectation is therefore not failed on stdout, while
            // one without "json" compares stdout exactly.
            if (expected.TryGetProperty("stdout", out var stdoutProperty) && actual.Stdout != stdoutProperty.GetString() && !jsonMatches)
            {
                mismatches.Add("stdout");
            }
        }

        return (actual, mismatches, mismatches.Count == 0);
    }

    /// <summary>
    /// A "commands" array is applied element by element against the same store, and only the last
    /// result is returned. Top-level seed, argv and other fields are then ignored, and an empty
    /// array yields an invalid_usage denial.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtDoctorCheckStore store)
    {
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("commands", out var commands) &&
            commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var command in commands.EnumerateArray())
            {
                last = ApplyDocument(command, store);
            }

            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("seed", out var seed) &&
            seed.ValueKind == JsonValueKind.Object &&
            seed.TryGetProperty("projects", out var projects) &&
            projects.ValueKind == JsonValueKind.Object)
        {
            // Seeded projects overwrite any existing entry with the same id, including the
            // defaults, and stay in the store for later commands.
            foreach (var property in projects.EnumerateObject())
            {
                store.Projects[property.Name] = NormalizeProject(property.Name, property.Value);
            }
        }

        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("argv", out var argvElement) &&
            argvElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in argvElement.EnumerateArray())
            {
                // GetString throws for elements that are not strings or null; a JSON null becomes
                // an empty string, which parses as a positional.
                argv.Add(item.GetString() ?? "");
            }
        }

        // Only a literal JSON true marks the run as cancelled; strings or numbers do not.
        var cancelled = document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("cancelled", out var cancelledElement) &&
            cancelledElement.ValueKind == JsonValueKind.True;
        object? version = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var versionElement))
        {
            // Numbers are read as int and any other kind through GetString, so "1" and 1 both
            // reach Execute as a usable version.
            version = versionElement.ValueKind == JsonValueKind.Number ? versionElement.GetInt32() : versionElement.GetString();
        }

        return Run(store, argv, cancelled, version);
    }

    /// <summary>
    /// Returns the same code ScanText would (secret_in_cli, private_token_forbidden or
    /// host_path_forbidden), or null when nothing matches.
    /// </summary>
    public static string? ScanDoctorText(string value)
    {
        return ScanText(value);
    }

    /// <summary>
    /// The gates run in a fixed order. Every argv element is scanned raw first, including values
    /// after "--", so a leak is reported even when parsing would fail. Cancellation and storage
    /// come next. Because flags are not parsed yet at these first three gates, JSON mode is
    /// inferred from the literal "--json" or "-j" elements.
    /// </summary>
    private static DramenexExtCliResult Execute(DramenexExtDoctorCheckStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        var scanned = ScanValues(argv);
        if (scanned is not null)
        {
            return Deny(store, scanned, "/argv", ArgvIncludesJson(argv));
        }

        if (cancelled)
        {
            return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        }

        if (store.Storage != Storage)
        {
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));
        }

        // A parse failure carries the flags parsed up to that point. ["--json", "--bogus"] thus
        // yields a JSON diagnostic on stdout, while ["--bogus", "--json"] yields only a stderr
        // line.
        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.Flags.Json, parsed.Command, parsed.Flag);
        }

        var flags = parsed.Flags;
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        }

        // Both flags may appear; --no-telemetry is applied second and wins. The choice is stored
        // on the store and shows in the telemetry view of every later result.
        if (flags.Telemetry)
        {
            store.TelemetryOptIn = true;
        }

        if (flags.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }

        // A --contract-version flag takes precedence over the argument. A string that does not
        // parse becomes int.MinValue, which never equals 1, so "abc" is denied while "1" and "01"
        // pass.
        var effectiveVersion = flags.ContractVersion ?? contractVersion;
        if (effectiveVersion is not null && (effectiveVersion is int number ? number : int.TryParse(effectiveVersion.ToString(), out var parsedNumber) ? parsedNumber : int.MinValue) != ContractVersion)
        {
            return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        }

        var command = parsed.Command;
        // Help wins over any command, so "check --help" shows help, and an argv with no positional
        // at all also shows help.
        if (flags.Help || command == "help" || command is null)
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        }

        if (command == "doctor")
        {
            return Doctor(store, flags);
        }

        if (command == "check")
        {
            return Check(store, flags);
        }

        return Deny(store, "unknown_command", "/argv", flags.Json, command);
    }

    /// <summary>
    /// Doctor runs each sibling runtime with fixed argv against its store inside the shared store
    /// and keeps only codes, ok flags and the Go label. No process is spawned, and the document
    /// reports tool presence from the Rust toolchain view alone.
    /// </summary>
    private static DramenexExtCliResult Doctor(DramenexExtDoctorCheckStore store, FlagState flags)
    {
        var rustToolchain = DramenexExtRustSdk.ResolveToolchain(store.Rust);
        var rust = DramenexExtRustSdk.Run(store.Rust, ["--json", "sdk", "rust", "build"]);
        var python = DramenexExtPythonPreview.Run(store.Python, ["--json", "python-preview", "--opt-in", "--componentize"]);
        var go = DramenexExtGoSupport.Run(store.Go, ["--json", "go-support"]);
        var cli = DramenexExtCli.Run(store.Cli, ["--json", "doctor"]);
        var checkCli = DramenexExtCli.Run(store.Cli, ["--json", "check"]);
        var goNew = DramenexExtNew.Run(store.Wizard, ["--json", "new", "--non-interactive", "--kind", "llmProviders", "--package-id", "dev.example.blocked-go", "--language", "go"]);
        var pythonNew = DramenexExtNew.Run(store.Wizard, ["--json", "new", "--non-interactive", "--kind", "llmProviders", "--package-id", "dev.example.blocked-python", "--language", "python"]);
        var templates = DramenexExtTemplates.Run(store.Templates, ["--json", "template", "--help"]);

        // Only cargo, rustc and wasm-tools can be present, and only if the Rust toolchain view
        // says so. The other four tools are always listed as missing, sorted by ordinal name.
        var tools = PinnedToolDocument(rustToolchain);
        var missingTools = new JsonArray();
        foreach (var name in PinnedTools.Keys.OrderBy(item => item, StringComparer.Ordinal))
        {
            if (tools[name]!["present"]!.GetValue<bool>() is false)
            {
                missingTools.Add(name);
            }
        }

        // When the Go result's JSON has no "label" property, the probe reports "blocked".
        var goLabel = go.Json.TryGetProperty("label", out var label) ? label.GetString() : "blocked";

        // executedGuest, hostProcesses, spawn and exitCode are literal constants. Only the probe
        // codes, tool presence and telemetry change with store state.
        var document = new JsonObject
        {
            ["cache"] = CacheIndex,
            ["cli"] = new JsonObject
            {
                ["check"] = new JsonObject { ["code"] = JsonString(checkCli.Code), ["ok"] = checkCli.Ok },
                ["doctor"] = new JsonObject { ["code"] = JsonString(cli.Code), ["ok"] = cli.Ok },
            },
            ["command"] = "doctor",
            ["compose"] = new JsonObject
            {
                ["goNew"] = JsonString(goNew.Code),
                ["pythonNew"] = JsonString(pythonNew.Code),
                ["templates"] = JsonString(templates.Ok ? "dramenex-ext-templates" : templates.Code),
                ["templatesCache"] = "dramenex-ext://cache/templates/index.json",
                ["wizardUnavailable"] = ToArray(DramenexExtNew.LanguagesUnavailable),
            },
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["documentKind"] = "dramenex-ext-doctor-check",
            ["environment"] = new JsonObject
            {
                ["cache"] = CacheIndex,
                ["config"] = "dramenex-ext://config/user.json",
                ["os"] = "contract-virtual",
                ["rid"] = "contract-virtual",
                ["runtime"] = Storage,
                ["signingStore"] = SigningStore,
            },
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["hostProcesses"] = 0,
            ["missingTools"] = missingTools,
            ["ok"] = true,
            ["paths"] = new JsonObject
            {
                ["cache"] = CacheIndex,
                ["config"] = "dramenex-ext://config/user.json",
                ["project"] = ProjectPrefix,
                ["signing"] = SigningStore,
            },
            ["probes"] = new JsonObject
            {
                ["go"] = new JsonObject
                {
                    ["code"] = JsonString(go.Code),
                    ["label"] = goLabel,
                    ["reasons"] = ReasonsArray(),
                    ["spawn"] = false,
                },
                ["python"] = new JsonObject
                {
                    ["code"] = JsonString(python.Code),
                    ["missingCommand"] = "componentize-py",
                    ["spawn"] = false,
                    ["support"] = "preview",
                },
                ["rustNative"] = new JsonObject
                {
                    ["code"] = JsonString(rust.Code),
                    ["nativeBuild"] = "not-proven",
                    ["spawn"] = false,
                },
            },
            ["signingStore"] = SigningStore,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tools"] = tools,
        };

        return Succeed(store, flags, document, "dramenex-ext doctor-check: environment diagnosed (no guest, no spawn)\n", "doctor");
    }

    /// <summary>
    /// Check gates run in this order: project resolution, text and path scan, Go language, recorded
    /// hazards, WIT world, lock digest. The first failing gate decides the code. For example
    /// dev.example.hazard stops at the scan with archive_hazard, pointing at its
    /// "assets/../escape.txt" path, before the recorded symlink hazard is reached.
    /// </summary>
    private static DramenexExtCliResult Check(DramenexExtDoctorCheckStore store, FlagState flags)
    {
        var resolved = ResolveProject(store, flags.Project);
        if (!resolved.Ok)
        {
            return Deny(store, resolved.Code!, resolved.Pointer!, flags.Json, "check");
        }

        var project = resolved.Project!;
        var scan = ScanProject(project);
        if (scan is not null)
        {
            return Deny(store, scan.Value.Code, scan.Value.Pointer, flags.Json, "check");
        }

        // A --language go flag blocks any project, and a Go project is blocked whatever the flag
        // says.
        if (flags.Language == "go" || project.Language == "go")
        {
            return Deny(store, "unsupported_language_pair", "/language", flags.Json, "check");
        }

        if (project.Hazards.Count > 0)
        {
            // Only the first recorded hazard's pointer is reported, however many there are.
            return Deny(store, "archive_hazard", project.Hazards[0].Pointer, flags.Json, "check");
        }

        if (!AllowedWorldSet.Contains(project.World))
        {
            return Deny(store, "wrong_world", "/wit/world", flags.Json, "check");
        }

        // The digest is recomputed from the project's files, skipping lock.json, and compared with
        // the project's LockDigest field, not with lock.json's content. A project like
        // dev.example.stale, whose field holds "sha256:deadbeef", fails here with stale_lock.
        var computed = LockDigest(project.Files);
        if (project.LockDigest != computed)
        {
            return Deny(store, "stale_lock", "/lock", flags.Json, "check");
        }

        // Language probes only run for rust or python projects. Otherwise the matching findings
        // entries are null and their repair lines are not added.
        DramenexExtCliResult? rust = project.Language == "rust" ? DramenexExtRustSdk.Run(store.Rust, ["--json", "sdk", "rust", "build"]) : null;
        DramenexExtCliResult? python = project.Language == "python" ? DramenexExtPythonPreview.Run(store.Python, ["--json", "python-preview", "--opt-in", "--componentize"]) : null;
        var cli = DramenexExtCli.Run(store.Cli, ["--json", "check"]);
        // The first two pointers are virtual file paths under the project root, while the third is
        // the JSON-pointer-style "/wit/world".
        var pointers = new JsonArray
        {
            Pointer(project.Root + "dramenex.extension.json", "manifest semantics"),
            Pointer(project.Root + "lock.json", "contract lock digest"),
            Pointer("/wit/world", project.World is null ? "declarative (no WIT)" : "world " + project.World),
        };
        var repair = new JsonArray
        {
            "Keep paths on dramenex-ext://project/.",
            "Refresh lock.json from canonical virtual files.",
            "Use only allowed WIT worlds or omit WIT for declarative packs.",
        };
        if (rust is not null)
        {
            repair.Add("Native rustc/cargo/wasm-tools remain toolchain_absent until a hosted pin is proven.");
        }

        if (python is not null)
        {
            repair.Add("Python stays preview; componentize-py is absent.");
        }

        var document = new JsonObject
        {
            ["command"] = "check",
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["documentKind"] = "dramenex-ext-doctor-check",
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["findings"] = new JsonObject
            {
                ["archiveHazards"] = 0,
                ["lock"] = project.LockDigest,
                ["python"] = python is null ? null : new JsonObject { ["code"] = JsonString(python.Code), ["spawn"] = false, ["support"] = "preview" },
                ["rustNative"] = rust is null ? null : new JsonObject { ["code"] = JsonString(rust.Code), ["spawn"] = false },
                ["supportTier"] = project.SupportTier,
                ["thinCheck"] = new JsonObject { ["code"] = JsonString(cli.Code), ["ok"] = cli.Ok },
                ["world"] = JsonString(project.World),
            },
            ["language"] = JsonString(project.Language),
            ["ok"] = true,
            ["packageId"] = project.Id,
            ["pointers"] = pointers,
            ["project"] = project.Root,
            ["repair"] = repair,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["supportTier"] = project.SupportTier,
            ["telemetry"] = TelemetryView(store),
        };

        return Succeed(store, flags, document, $"dramenex-ext doctor-check: {project.Id} passed (guest not executed)\n", "check");
    }

    private static (bool Ok, string? Code, string? Pointer, DoctorProject? Project) ResolveProject(DramenexExtDoctorCheckStore store, string? raw)
    {
        var packageId = (raw ?? DefaultProject).Replace(ProjectPrefix, "", StringComparison.Ordinal).TrimEnd('/');
        if (raw is not null && !raw!.StartsWith("dramenex-ext://", StringComparison.Ordinal))
        {
            var scan = ScanText(raw);
            if (scan is not null)
            {
                return (false, scan, "/flags/project", null);
            }

            if (!PackageId.IsMatch(packageId))
            {
                return (false, "host_path_forbidden", "/flags/project", null);
            }
        }

        if (!store.Projects.TryGetValue(packageId, out var project))
        {
            return (false, "unknown_project", "/flags/project", null);
        }

        return (true, null, null, project);
    }

    /// <summary>
    /// Path checks return as soon as a file fails, during collection. Text scanning of all surfaces
    /// only runs after the loop, so a bad path in any file outranks a secret in another file's
    /// content.
    /// </summary>
    private static (string Code, string Pointer)? ScanProject(DoctorProject project)
    {
        // Null language and world become empty strings, which ScanText skips.
        var surfaces = new List<string> { project.Id, project.Root, project.Language ?? "", project.World ?? "", project.LockDigest };
        surfaces.AddRange(project.Hazards.Select(item => item.Kind));
        foreach (var (virtualPath, content) in project.Files)
        {
            surfaces.Add(virtualPath);
            surfaces.Add(content);
            if (!virtualPath.StartsWith("dramenex-ext://", StringComparison.Ordinal))
            {
                return ("host_path_forbidden", "/tree");
            }

            if (Hazard.IsMatch(virtualPath))
            {
                return ("archive_hazard", virtualPath);
            }
        }

        foreach (var surface in surfaces)
        {
            var code = ScanText(surface);
            if (code is not null)
            {
                return (code, "/project");
            }
        }

        return null;
    }

    /// <summary>
    /// The Rust toolchain view keys presence and versions as cargo, rustc and wasmTools. The
    /// camelCase wasmTools maps onto the "wasm-tools" tool name, and a missing entry counts as
    /// absent.
    /// </summary>
    private static JsonObject PinnedToolDocument(JsonObject rustToolchain)
    {
        var present = rustToolchain["present"] as JsonObject;
        var versions = rustToolchain["versions"] as JsonObject;
        return new JsonObject
        {
            ["cargo"] = ToolView("cargo", present?["cargo"]?.GetValue<bool>() ?? false, versions?["cargo"]?.GetValue<string>()),
            ["componentize-py"] = ToolView("componentize-py", false, null),
            ["go"] = ToolView("go", false, null),
            ["python"] = ToolView("python", false, null),
            ["rustc"] = ToolView("rustc", present?["rustc"]?.GetValue<bool>() ?? false, versions?["rustc"]?.GetValue<string>()),
            ["tinygo"] = ToolView("tinygo", false, null),
            ["wasm-tools"] = ToolView("wasm-tools", present?["wasmTools"]?.GetValue<bool>() ?? false, versions?["wasmTools"]?.GetValue<string>()),
        };
    }

    /// <summary>
    /// The version is reported only when the tool is present, so an absent tool shows its pin with
    /// a null version.
    /// </summary>
    private static JsonObject ToolView(string name, bool present, string? version)
    {
        return new JsonObject
        {
            ["name"] = name,
            ["pin"] = PinnedTools[name],
            ["present"] = present,
            ["spawn"] = false,
            ["version"] = JsonString(present ? version : null),
        };
    }

    /// <summary>
    /// Copies DramenexExtGoSupport.ReasonCodes in their enumeration order into a fresh array for
    /// the Go probe.
    /// </summary>
    private static JsonArray ReasonsArray()
    {
        var reasons = new JsonArray();
        foreach (var code in DramenexExtGoSupport.ReasonCodes)
        {
            reasons.Add(code);
        }

        return reasons;
    }

    private static JsonObject Pointer(string pointer, string reason)
    {
        return new JsonObject { ["pointer"] = pointer, ["reason"] = reason };
    }

    /// <summary>
    /// Help reports the same virtual paths as Doctor and the current telemetry state, but no tool
    /// or project data.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtDoctorCheckStore store)
    {
        return new JsonObject
        {
            ["command"] = "help",
            ["commands"] = ToArray(Commands),
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["documentKind"] = HelpKind,
            ["exitCode"] = 0,
            ["flags"] = ToArray(Flags),
            ["ok"] = true,
            ["paths"] = new JsonObject
            {
                ["cache"] = CacheIndex,
                ["config"] = "dramenex-ext://config/user.json",
                ["project"] = ProjectPrefix,
                ["signing"] = SigningStore,
            },
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
    }

    /// <summary>
    /// Arguments are read left to right. Each flag value and positional is scanned as it is read,
    /// and the first problem returns a failure. "--" ends flag parsing and turns the rest into
    /// positionals. After the loop, more than one positional left is invalid_usage, with the first
    /// positional reported as the command.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var arg = argv[index];
            if (arg == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }

            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                // Only the first '=' splits, so "--project=a=b" gives the flag "--project" with
                // the value "a=b".
                var split = arg.IndexOf('=');
                var flag = split == -1 ? arg : arg[..split];
                string? equalsValue = split == -1 ? null : arg[(split + 1)..];
                if (!LongFlags.TryGetValue(flag, out var spec))
                {
                    return Fail("unknown_flag", "/flags", flags, positionals.FirstOrDefault(), SafeFlag.IsMatch(flag) ? flag : null);
                }

                if (spec.Boolean)
                {
                    if (equalsValue is not null)
                    {
                        return Fail("unknown_flag", "/flags", flags, positionals.FirstOrDefault(), SafeFlag.IsMatch(flag) ? flag : null);
                    }

                    SetFlag(ref flags, spec.Key, true, null);
                }
                else
                {
                    // A value flag without "=" consumes the next element. A missing value or one
                    // starting with '-' is invalid_usage, so "--project -q" fails and "-1" cannot
                    // be a contract version.
                    var value = equalsValue ?? (index + 1 < argv.Length ? argv[index + 1] : null);
                    if (equalsValue is null)
                    {
                        index++;
                    }

                    if (value is null || value.StartsWith('-'))
                    {
                        return Fail("invalid_usage", "/flags", flags, positionals.FirstOrDefault());
                    }

                    var valueScan = ScanText(value);
                    if (valueScan is not null)
                    {
                        return Fail(valueScan, "/flags", flags, positionals.FirstOrDefault());
                    }

                    SetFlag(ref flags, spec.Key, false, value);
                }

                continue;
            }

            // Exactly two characters starting with '-' are treated as a short switch. Longer forms
            // such as "-hj", and a lone "-", fall to the generic unknown_flag below without
            // echoing the flag.
            if (arg.StartsWith('-') && arg.Length == 2)
            {
                if (!ShortFlags.TryGetValue(arg, out var key))
                {
                    return Fail("unknown_flag", "/flags", flags, positionals.FirstOrDefault(), SafeShort.IsMatch(arg) ? arg : null);
                }

                SetFlag(ref flags, key, true, null);
                continue;
            }

            if (arg.StartsWith('-'))
            {
                return Fail("unknown_flag", "/flags", flags, positionals.FirstOrDefault());
            }

            var positionalScan = ScanText(arg);
            if (positionalScan is not null)
            {
                return Fail(positionalScan, "/argv", flags, positionals.FirstOrDefault());
            }

            positionals.Add(arg);
        }

        // A leading "doctor-check" is dropped so the full "dramenex-ext doctor-check doctor" tail
        // parses.
        if (positionals.Count > 0 && positionals[0] == "doctor-check")
        {
            positionals.RemoveAt(0);
        }

        // For example "doctor-check doctor" parses to "doctor", while "doctor check" fails with
        // invalid_usage and "doctor" as the reported command.
        if (positionals.Count > 1)
        {
            return Fail("invalid_usage", "/argv", flags, positionals[0]);
        }

        return new Parsed(true, null, null, flags, positionals.FirstOrDefault(), null);
    }

    /// <summary>
    /// A repeated value flag keeps its last value, and switches stay true once set. A key with no
    /// case here leaves the flags unchanged.
    /// </summary>
    private static void SetFlag(ref FlagState flags, string key, bool boolean, string? value)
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
                flags.ContractVersion = value;
                break;
            case "project":
                flags.Project = value;
                break;
            case "language":
                flags.Language = value;
                break;
        }
    }

    private static Parsed Fail(string code, string pointer, FlagState flags, string? command, string? flag = null)
    {
        return new Parsed(false, code, pointer, flags, command, flag);
    }

    /// <summary>
    /// The canonical JSON text is parsed back so that the result's Json element matches the stdout
    /// text. JSON mode always prints that text, even with --quiet. Otherwise quiet empties stdout,
    /// and the verbose line goes to stderr only outside JSON and quiet modes.
    /// </summary>
    private static DramenexExtCliResult Succeed(DramenexExtDoctorCheckStore store, FlagState flags, JsonObject document, string humanStdout, string? command)
    {
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canonical);
        var json = parsed.RootElement.Clone();
        var jsonMode = flags.Json;
        var stdout = jsonMode ? canonical + "\n" : (flags.Quiet ? "" : humanStdout);
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
        {
            stdout += "\n";
        }

        var stderr = !jsonMode && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
            : "";
        return Seal(new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, json, jsonMode, null, store.Storage, json), store);
    }

    /// <summary>
    /// The status is "cancelled" only for the cancelled code and "failed" otherwise. JSON mode puts
    /// the diagnostic on stdout with empty stderr, while text mode prints only the code on stderr.
    /// </summary>
    private static DramenexExtCliResult Deny(
        DramenexExtDoctorCheckStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null)
    {
        var exitCode = ExitCodeFor(code);
        var status = code == "cancelled" ? "cancelled" : "failed";
        var document = new JsonObject
        {
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["exitCode"] = exitCode,
            ["flag"] = JsonString(flag),
            ["ok"] = false,
            ["pointer"] = pointer,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canonical);
        var json = parsed.RootElement.Clone();
        var stdout = jsonMode ? canonical + "\n" : "";
        var stderr = jsonMode ? "" : $"dramenex-ext: {code}\n";
        return Seal(new DramenexExtCliResult(false, status, code, exitCode, command, stdout, stderr, json, jsonMode, pointer, store.Storage, json), store);
    }

    /// <summary>
    /// Stdout, stderr and re-canonicalized JSON are joined and checked by both the DramenexExtCli
    /// sensitive-material test and ScanText. On a hit, the replacement keeps the original command
    /// only outside its JSON, has empty stdout even in JSON mode, and reports pointer "/argv".
    /// LooksLikeHostPath's anchored patterns test only the start of the joined text, so the
    /// unanchored Users and .dramenex segments are what can match inside it.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtDoctorCheckStore store)
    {
        var visible = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(visible) || ScanText(visible) is not null)
        {
            var document = new JsonObject
            {
                ["code"] = "secret_in_cli",
                ["command"] = JsonString(null),
                ["contract"] = Contract,
                ["contractVersion"] = 1,
                ["documentKind"] = "dramenex-ext-diagnostic",
                ["exitCode"] = ExitCodes["secret_in_cli"],
                ["flag"] = JsonString(null),
                ["ok"] = false,
                ["pointer"] = "/argv",
                ["status"] = "failed",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
            };
            var canonical = DramenexExtCli.CanonicalJson(document);
            using var parsed = JsonDocument.Parse(canonical);
            var json = parsed.RootElement.Clone();
            return new DramenexExtCliResult(false, "failed", "secret_in_cli", ExitCodes["secret_in_cli"], result.Command, "", "dramenex-ext: secret_in_cli\n", json, result.JsonMode, "/argv", store.Storage);
        }

        return result;
    }

    /// <summary>
    /// enabled and optIn both mirror the store's single TelemetryOptIn value.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtDoctorCheckStore store)
    {
        return new JsonObject
        {
            ["enabled"] = store.TelemetryOptIn,
            ["optIn"] = store.TelemetryOptIn,
        };
    }

    /// <summary>
    /// For example "cancelled" maps to 130 here, and a code found in neither table exits with 1.
    /// </summary>
    private static int ExitCodeFor(string code)
    {
        // Codes missing here fall back to DramenexExtCli.ExitCodes, then to 1.
        return ExitCodes.TryGetValue(code, out var exit) ? exit : DramenexExtCli.ExitCodes.TryGetValue(code, out var legacy) ? legacy : 1;
    }

    /// <summary>
    /// Only exact elements count, so "--json=1" or "-jq" do not switch early denials to JSON
    /// output.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv)
    {
        return argv.Contains("--json") || argv.Contains("-j");
    }

    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var scanned = ScanText(value);
            if (scanned is not null)
            {
                return scanned;
            }
        }

        return null;
    }

    /// <summary>
    /// The order decides the reported code when several match: secret material first, then private
    /// tokens, then host paths. Null or empty text always passes.
    /// </summary>
    private static string? ScanText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        if (text.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(text))
        {
            return "secret_in_cli";
        }

        if (text.Contains(PrivateTokenCanary, StringComparison.Ordinal) || PrivateToken.IsMatch(text))
        {
            return "private_token_forbidden";
        }

        if (text.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(text))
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

        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return HostPath.IsMatch(value) || Regex.IsMatch(value, "^[A-Za-z]:\\\\");
    }

    /// <summary>
    /// Files are sorted by ordinal path, and any path ending in "lock.json" is skipped so the lock
    /// never hashes itself. The rest is built into a path-to-content object, canonicalized, hashed
    /// with SHA-256 over UTF-8, and written as "sha256:" followed by 64 lowercase hex digits.
    /// </summary>
    private static string LockDigest(IReadOnlyDictionary<string, string> files)
    {
        var canonical = new JsonObject();
        foreach (var (virtualPath, content) in files.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            if (!virtualPath.EndsWith("lock.json", StringComparison.Ordinal))
            {
                canonical[virtualPath] = content;
            }
        }

        var raw = SHA256.HashData(Encoding.UTF8.GetBytes(DramenexExtCli.CanonicalJson(canonical)));
        return "sha256:" + Convert.ToHexString(raw).ToLowerInvariant();
    }

    /// <summary>
    /// Seven fixture projects each reach one Check outcome. The default, rust and python projects
    /// pass. The stale, wrong-world, hazard and go projects fail with stale_lock, wrong_world,
    /// archive_hazard and unsupported_language_pair.
    /// </summary>
    internal static Dictionary<string, DoctorProject> DefaultProjects()
    {
        var ok = MakeDeclarative(DefaultProject, "skills");
        var rust = MakeLanguage("dev.example.rust", "rust", "contract-only", "provider-compat");
        var python = MakeLanguage("dev.example.python", "python", "preview", null);
        var stale = MakeDeclarative("dev.example.stale", "themes");
        // Only the digest field is replaced, and lock.json keeps the real digest, so the
        // recomputed value differs and Check reports stale_lock.
        stale.LockDigest = "sha256:deadbeef";
        var wrongWorld = MakeLanguage("dev.example.wrong-world", "rust", "contract-only", "guest-eval");
        var hazard = MakeDeclarative("dev.example.hazard", "a2ui");
        // The project gets both a recorded symlink hazard and a "../" file path; ScanProject's
        // path check catches the file first.
        hazard.Hazards.Add(new DoctorHazard("symlink", hazard.Root + "assets/link"));
        hazard.Files[hazard.Root + "assets/../escape.txt"] = "no";
        var go = MakeLanguage("dev.example.go", "go", "blocked", null);
        return new Dictionary<string, DoctorProject>(StringComparer.Ordinal)
        {
            [ok.Id] = ok,
            [rust.Id] = rust,
            [python.Id] = python,
            [stale.Id] = stale,
            [wrongWorld.Id] = wrongWorld,
            [hazard.Id] = hazard,
            [go.Id] = go,
        };
    }

    /// <summary>
    /// lock.json is first stored as an empty placeholder, which LockDigest skips, so the digest
    /// covers only the manifest and README. The real lock file containing that digest is written
    /// afterwards without changing it.
    /// </summary>
    private static DoctorProject MakeDeclarative(string id, string kind)
    {
        var root = ProjectRoot(id);
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        files[root + "dramenex.extension.json"] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["contributions"] = new JsonObject { ["surfaces"] = new JsonArray(new JsonObject { ["kind"] = kind }) },
            ["id"] = id,
            ["runtime"] = null,
        });
        files[root + "README.md"] = id + " declarative pack";
        files[root + "lock.json"] = "";
        var digest = LockDigest(files);
        files[root + "lock.json"] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = digest,
            ["language"] = null,
            ["requiresRuntime"] = false,
        });
        return new DoctorProject(id, root, null, "declarative", null, files, digest, new List<DoctorHazard>());
    }

    /// <summary>
    /// Like MakeDeclarative, but the manifest and lock record the language and optional WIT world,
    /// and the caller picks the support tier.
    /// </summary>
    private static DoctorProject MakeLanguage(string id, string language, string supportTier, string? world)
    {
        var root = ProjectRoot(id);
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        files[root + "dramenex.extension.json"] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["contributions"] = new JsonObject { ["tools"] = new JsonArray(new JsonObject { ["name"] = "probe" }) },
            ["id"] = id,
            ["language"] = language,
            ["wit"] = world is null ? null : new JsonObject { ["world"] = world },
        });
        files[root + "README.md"] = id + " " + language;
        files[root + "lock.json"] = "";
        var digest = LockDigest(files);
        files[root + "lock.json"] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = digest,
            ["language"] = language,
            ["world"] = JsonString(world),
        });
        return new DoctorProject(id, root, language, supportTier, world, files, digest, new List<DoctorHazard>());
    }

    /// <summary>
    /// The root is always derived from the seed key, not from the file paths. A seed without a lock
    /// digest gets one computed from its own files, so it passes the stale_lock gate. A missing
    /// supportTier defaults to "declarative".
    /// </summary>
    private static DoctorProject NormalizeProject(string id, JsonElement input)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        if (input.TryGetProperty("files", out var filesElement) && filesElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in filesElement.EnumerateObject())
            {
                files[property.Name] = property.Value.GetString() ?? "";
            }
        }

        var hazards = new List<DoctorHazard>();
        if (input.TryGetProperty("hazards", out var hazardsElement) && hazardsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var hazard in hazardsElement.EnumerateArray())
            {
                hazards.Add(new DoctorHazard(
                    hazard.TryGetProperty("kind", out var kind) ? kind.GetString() ?? "" : "",
                    hazard.TryGetProperty("pointer", out var pointer) ? pointer.GetString() ?? "" : ""));
            }
        }

        var lockElement = input.TryGetProperty("lock", out var lockProperty) && lockProperty.TryGetProperty("digest", out var digestProperty) ? digestProperty.GetString() : null;
        var digest = lockElement ?? LockDigest(files);
        var language = input.TryGetProperty("language", out var languageElement) && languageElement.ValueKind != JsonValueKind.Null ? languageElement.GetString() : null;
        var tier = input.TryGetProperty("supportTier", out var tierElement) ? tierElement.GetString() ?? "declarative" : "declarative";
        var world = input.TryGetProperty("world", out var worldElement) && worldElement.ValueKind != JsonValueKind.Null ? worldElement.GetString() : null;
        return new DoctorProject(id, ProjectRoot(id), language, tier, world, files, digest, hazards);
    }

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values)
        {
            array.Add(value);
        }

        return array;
    }

    /// <summary>
    /// A null value yields a null node, so the key is still written, with a JSON null value.
    /// </summary>
    private static JsonNode? JsonString(string? value)
    {
        return value is null ? null : JsonValue.Create(value);
    }

    private readonly record struct Parsed(bool Ok, string? Code, string? Pointer, FlagState Flags, string? Command, string? Flag);

    /// <summary>
    /// FlagState is a mutable struct: SetFlag changes it through ref, and each Parsed keeps a copy
    /// of the flags as they stood when parsing stopped.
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
        public string? Project;
        public string? Language;
    }
}
