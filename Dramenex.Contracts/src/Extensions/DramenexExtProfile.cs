/*
 * Runs the profile subcommand of the extension CLI over in-memory state and returns a result
 * holding stdout, stderr, an exit code and a parsed JSON document. Run and the fixture helpers
 * send arguments through Execute, which checks, in order, for forbidden text, cancellation,
 * storage kind, parse errors, flag conflicts and contract version, and only then reaches Help or
 * Profile. Every result, success or denial, passes through Seal, which scans the final output once
 * more and can swap it for a generic secret diagnostic. The store carries state between calls:
 * seeded projects, the telemetry opt-in, neighbor runtimes and a capped log of recent invocations.
 * All profile numbers are fixed constants, so the same arguments give byte-identical JSON.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dramenex.Contracts.Extensions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// <c>dramenex-ext profile --json</c>: synthetic, brokered extension performance
/// diagnostics from a versioned, byte-stable envelope.
/// </summary>
/// <remarks>
/// Fixed timings report zero-network guest/boundary/broker profiles for Dramenex
/// doctor, check, new, inspect, and profile composition. They never execute a
/// guest, load wasm, start a live sidecar, access hosts, or present fixtures as
/// live measurements. Synthetic timings are intentionally not marked comparable
/// across machines.
/// </remarks>
public static class DramenexExtProfile
{
    /// <summary>
    /// Contract name written into every document this class builds, including help, profile,
    /// diagnostics and the toolchain view.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";

    public const int ContractVersion = 1;

    public const string Kind = "dramenex-ext-profile";

    public const string Storage = "brokered-memory";

    /// <summary>
    /// ScanText checks for this exact text first and maps it to secret_in_cli, so the text must not
    /// appear in any document or help string this class emits.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex4506canaryNEVER";

    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";

    public const string PrivateTokenCanary = "ntcmd_dramenex4506private";

    /// <summary>
    /// Locator prefix that ProfileRoot and ParseLocator share; ParseLocator trims it, along with
    /// trailing slashes, to get the package id.
    /// </summary>
    public const string Prefix = "dramenex-ext://profile/";

    public const string DocumentKind = "dramenex-ext-profile";

    public const string HelpKind = "dramenex-ext-profile-help";

    /// <summary>
    /// Target used when neither --project nor --id is given, and the only project that
    /// DefaultProjects seeds.
    /// </summary>
    public const string DefaultId = "dev.example.skill";

    public const string Schema = "dramenex.ext.profile.v1";

    public const string BaselineKind = "non-normative";

    /// <summary>
    /// Second accepted locator prefix; ParseLocator reduces it to a bare package id exactly as it
    /// does Prefix.
    /// </summary>
    public const string ProjectPrefix = "dramenex-ext://project/";

    /// <summary>
    /// Published only in the help document; dispatch in Execute compares literal strings and never
    /// reads this list.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[]
    {
        "help",
        "profile",
    };

    public static readonly IReadOnlyList<string> Layers = new[]
    {
        "guest",
        "boundary",
        "broker",
    };

    public static readonly IReadOnlyList<string> Metrics = new[]
    {
        "allocations",
        "brokerWaits",
        "cachedInstantiate",
        "callLatency",
        "coldStart",
        "fuel",
        "memory",
        "streamThroughput",
    };

    /// <summary>
    /// Advertised flag names for the help JSON; parsing uses LongFlags and ShortFlags, which also
    /// accept the short forms -h, -j, -q and -v.
    /// </summary>
    public static readonly IReadOnlyList<string> FlagNames = new[]
    {
        "--contract-version",
        "--help",
        "--id",
        "--json",
        "--no-telemetry",
        "--project",
        "--quiet",
        "--telemetry",
        "--trace",
        "--verbose",
    };

    /// <summary>Preserved profile codes; names mirror dramenex-ext, profile values.</summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["unknown_project"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130,
    };

    /// <summary>
    /// Package ids must start with a lowercase letter or digit and then have 1 to 127 more
    /// characters from lowercase letters, digits, dots and hyphens, giving 2 to 128 in total; a
    /// lone "a" fails.
    /// </summary>
    private static readonly Regex PackageId = new("^[a-z0-9][a-z0-9.-]{1,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// An unknown long flag is echoed into the diagnostic's "flag" field only when it matches this
    /// shape; otherwise the field is null, so odd input is never repeated back.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex HostPath = new(
        "(?:^[A-Za-z]:[\\\\/])|(?:^\\\\\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\\\/]Users[\\\\/])|(?:[\\\\/]\\.dramenex[\\\\/])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Case-insensitive; a match anywhere in the text is enough, so "Bearer abc" inside a longer
    /// value is rejected as private_token_forbidden.
    /// </summary>
    private static readonly Regex PrivateToken = new("ntcmd_|github_pat_|bearer\\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex SecretMaterial = new("sk_live_|sk_test_", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex PemMaterial = new("BEGIN [A-Z ]*PRIVATE KEY", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Maps each long flag to its FlagState key; Boolean entries reject an attached "=value", and
    /// the others take their value either attached or from the next argument.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--trace"] = ("trace", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--project"] = ("project", false),
        ["--id"] = ("id", false),
    };

    /// <summary>
    /// Only these four two-character forms are known; any other dash-plus-one-character argument is
    /// reported as unknown_flag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };

    /// <summary>Create runtime calls and project state over the synthetic neighbor fixtures.</summary>
    public static DramenexExtProfileStore CreateStore(string? storage = null)
    {
        // The storage argument goes to the store unchanged; Execute later denies any store whose
        // Storage is not "brokered-memory".
        return new DramenexExtProfileStore(storage);
    }

    public static string ProfileRoot(string packageId)
    {
        return Prefix + packageId + "/";
    }

    public static string RenderHelp()
    {
        // Joined with bare '\n' and with no trailing newline; Succeed appends the final newline
        // when it prints this text.
        return string.Join('\n', new[]
        {
            "dramenex-ext profile - synthetic extension performance diagnostics",
            "",
            "Usage:",
            "  dramenex-ext profile [--json] [--project dramenex-ext://profile/<id>/]",
            "  dramenex-ext profile [--json] [--trace]",
            "",
            "Commands:",
            "  help      Show this help",
            "  profile   Report guest/boundary/broker fixture timings (default)",
            "",
            "Reports are non-normative fixture timings. They are not live sidecar or wasm profiles.",
            "Traces are redacted and never include private payloads. crossMachineComparable is false.",
        });
    }

    /// <summary>Run the approved runtime, optionally rooted in an isolated state directory.</summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null)
    {
        // Each call gets a fresh store, so telemetry opt-in and the invocation log do not carry
        // over; use the store overload to keep state between calls.
        var store = DramenexExtProfile.CreateStore(storage);
        return Run(store, argv, cancelled, contractVersion);
    }

    public static DramenexExtCliResult Run(
        DramenexExtProfileStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Null entries become empty strings, so the scanning and parsing below never see null;
        // ScanText returns null for empty input.
        var arguments = argv.Select(item => item ?? "").ToArray();
        var result = Execute(store, arguments, cancelled, contractVersion);
        // Every outcome is recorded here, including denials and results that Seal replaced,
        // because both come back through Execute.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // Keeps only the 32 newest entries: the 33rd call drops the oldest entry at index 0.
        if (store.Invocations.Count > 32)
        {
            store.Invocations.RemoveAt(0);
        }

        return result;
    }

    /// <summary>
    /// Evaluate a synthetic fixture: seed/reset package state, then run either
    /// one command or a deterministic command/cancellation sequence.
    /// </summary>
    public static (
        DramenexExtCliResult Result,
        IReadOnlyList<string> Mismatches,
        bool StablePass) EvaluateFixture(JsonElement document, DramenexExtProfileStore? store = null)
    {
        // Without a supplied store each fixture starts from a fresh store, so seeded projects and
        // telemetry state from an earlier fixture do not leak in.
        store ??= DramenexExtProfile.CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();
        if (document.TryGetProperty("expected", out var expected) &&
            expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var ok) && result.Ok != ok.GetBoolean())
            {
                mismatches.Add("ok");
            }

            if (expected.TryGetProperty("code", out var code))
            {
                // An explicit null in "code" expects a success, since Succeed always sets Code to
                // null; a string expects that exact code.
                var expectedCode = code.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
                    ? code.GetString()
                    : null;
                if (result.Code != expectedCode)
                {
                    mismatches.Add("code");
                }
            }

            if (expected.TryGetProperty("exitCode", out var exitCode) && result.ExitCode != exitCode.GetInt32())
            {
                mismatches.Add("exitCode");
            }

            if (expected.TryGetProperty("command", out var command) && result.Command != command.GetString())
            {
                mismatches.Add("command");
            }

            if (expected.TryGetProperty("status", out var status) && result.Status != status.GetString())
            {
                mismatches.Add("status");
            }

            // Stays false when no "json" expectation exists, so stdout is then always compared;
            // when the JSON matches canonically, a differing stdout is not reported.
            var jsonMatches = false;
            if (expected.TryGetProperty("json", out var expectedJson))
            {
                jsonMatches = DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()))
                    == DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText()));
                if (!jsonMatches)
                {
                    mismatches.Add("json");
                }
            }

            // Stdout is compared as exact text, including the trailing newline that Succeed and
            // Deny add.
            if (expected.TryGetProperty("stdout", out var stdout) && result.Stdout != stdout.GetString() && !jsonMatches)
            {
                mismatches.Add("stdout");
            }
        }

        return (result, mismatches, mismatches.Count == 0);
    }

    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtProfileStore store)
    {
        // A "commands" array makes this a sequence: each element is applied in turn as its own
        // document against the same store, and any seed, argv or cancelled at the top level is
        // ignored.
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("commands", out var sequence) &&
            sequence.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var command in sequence.EnumerateArray())
            {
                last = ApplyDocument(command, store);
            }

            // An empty sequence returns Deny directly rather than going through Run, so it is not
            // added to the invocation log.
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        // Seeding overwrites projects with the same name and runs before this document's command,
        // so a later step in a sequence sees projects seeded by earlier steps.
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("seed", out var seed) && seed.ValueKind == JsonValueKind.Object &&
            seed.TryGetProperty("projects", out var projects) && projects.ValueKind == JsonValueKind.Object)
        {
            foreach (var project in projects.EnumerateObject())
            {
                store.Projects[project.Name] = NormalizeProject(project.Name, project.Value);
            }
        }

        var args = new List<string>();
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("argv", out var argv) &&
            argv.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in argv.EnumerateArray())
            {
                args.Add(element.GetString() ?? "");
            }
        }

        // Only a literal JSON true counts; a string "true" or 1 leaves cancellation off.
        var cancelled = document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("cancelled", out var cancelElement) &&
            cancelElement.ValueKind == JsonValueKind.True;
        object? requestedVersion = null;
        if (document.ValueKind == JsonValueKind.Object &&
            document.TryGetProperty("contractVersion", out var versionElement))
        {
            // A number is passed as an int and anything else as its string; a JSON null yields a
            // null version, which Execute treats as no requested version.
            requestedVersion = versionElement.ValueKind == JsonValueKind.Number
                ? versionElement.GetInt32()
                : versionElement.GetString();
        }

        // Goes through Run so this step is logged in the store like any direct call.
        return Run(store, args, cancelled, requestedVersion);
    }

    public static string? ScanProfileText(string? value)
    {
        return ScanText(value);
    }

    public static Dictionary<string, ProfileProject> DefaultProjects()
    {
        return new Dictionary<string, ProfileProject>(StringComparer.Ordinal)
        {
            [DefaultId] = NormalizeProject(DefaultId, default),
        };
    }

    private static DramenexExtCliResult Execute(DramenexExtProfileStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        // Scans the raw argv before parsing, so forbidden text outranks cancellation, bad storage
        // and parse errors; JSON mode for the denial is guessed from the presence of --json or -j.
        var forbidden = ScanValues(argv);
        if (forbidden is not null)
        {
            return Deny(store, forbidden, "/argv", ArgvIncludesJson(argv));
        }

        // Cancellation is checked before storage and parsing, so a cancelled run with bad flags
        // still reports cancelled with exit code 130.
        if (cancelled)
        {
            return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        }

        // Store storage must equal the Storage constant exactly; any other value, including null
        // if the store leaves it unset, is denied with exit code 3.
        if (store.Storage != Storage)
        {
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));
        }

        // On a parse failure the denial uses the JSON mode and command gathered up to the failing
        // argument, so "--json --bogus" answers in JSON but "--bogus --json" does not.
        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.State.Json, parsed.Command, parsed.Flag);
        }

        var state = parsed.State;
        // Checked before any telemetry change, so a conflicting call leaves the store's opt-in
        // untouched.
        if (state.Quiet && state.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", state.Json, parsed.Command);
        }

        if (state.Telemetry)
        {
            store.TelemetryOptIn = true;
        }

        // Applied after --telemetry, so passing both leaves the opt-in false; the opt-in persists
        // in the store for later calls.
        if (state.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }

        // The --contract-version flag takes precedence over the caller's parameter. A flag value
        // "1" parses to 1 and passes, "2" is denied, and "abc" fails TryParse, becomes
        // int.MinValue, and is denied.
        var contractVersionRaw = state.ContractVersion ?? contractVersion;
        if (contractVersionRaw is not null && (contractVersionRaw is int
            ? (int)contractVersionRaw
            : int.TryParse(contractVersionRaw.ToString(), out var parsedVersion)
                ? parsedVersion
                : int.MinValue) != ContractVersion)
        {
            return Deny(store, "unknown_contract_version", "/contractVersion", state.Json, parsed.Command);
        }

        var command = parsed.Command;
        // --help or -h wins over any operand, so "-h profile" shows help instead of profiling.
        if (state.Help || command == "help")
        {
            return Succeed(store, state, HelpDocument(store), RenderHelp(), "help");
        }

        if (command == "profile")
        {
            return Profile(store, state);
        }

        return Deny(store, "unknown_command", "/argv", state.Json, command);
    }

    private static DramenexExtCliResult Profile(DramenexExtProfileStore store, FlagState state)
    {
        // Target resolution order is --project, then --id, then DefaultId; an unknown but
        // well-formed id gives unknown_project.
        var target = ResolveTarget(store, state);
        if (!target.Ok)
        {
            return Deny(store, target.Code!, target.Pointer!, state.Json, "profile");
        }

        // Seeded project content is scanned before anything is composed, so forbidden text in an
        // id, root, support tier or file stops the run with exit code 4.
        var projectForbidden = ScanProject(target.Project!);
        if (projectForbidden is not null)
        {
            return Deny(store, projectForbidden.Value.Code, projectForbidden.Value.Pointer, state.Json, "profile");
        }

        // Neighbor runtimes run against the store's own CLI, inspect and dev states before the
        // document is built, and only reduced flags and codes from them are kept.
        var composed = ComposeNeighbors(store);
        var document = ProfileDocument(store, target.Project!, state, composed);
        // The finished document is scanned leaf by leaf, so a forbidden string coming from a
        // neighbor result also blocks success.
        var answerForbidden = ScanAnswers(document);
        if (answerForbidden is not null)
        {
            return Deny(store, answerForbidden, "/report", state.Json, "profile");
        }

        return Succeed(
            store,
            state,
            document,
            $"dramenex-ext profile: {target.Project!.Id} (synthetic fixture timings; not live sidecar)\n",
            "profile");
    }

    private static JsonObject ProfileDocument(
        DramenexExtProfileStore store,
        ProfileProject project,
        FlagState state,
        JsonObject composed)
    {
        // The numbers here match Measurements and TracesView: cold start 12, broker waits 8 and
        // call latency 2 ms appear in all three places, so changing one means changing the others
        // to keep them consistent.
        return new JsonObject
        {
            ["baseline"] = new JsonObject
            {
                ["comparable"] = false,
                ["kind"] = BaselineKind,
                ["note"] = "in-process synthetic fixture timings; not a live sidecar or wasm profile",
            },
            ["bottlenecks"] = new JsonArray
            {
                new JsonObject { ["layer"] = "guest", ["metric"] = "coldStart", ["milliseconds"] = 12 },
                new JsonObject { ["layer"] = "broker", ["metric"] = "brokerWaits", ["milliseconds"] = 8 },
                new JsonObject { ["layer"] = "boundary", ["metric"] = "callLatency", ["milliseconds"] = 2 },
            },
            ["command"] = "profile",
            ["compose"] = composed,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["crossMachineComparable"] = false,
            ["documentKind"] = DocumentKind,
            ["environment"] = EnvironmentView(),
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["instrumentation"] = new JsonObject
            {
                ["overheadMilliseconds"] = 1,
                ["overheadRecorded"] = true,
                ["privateFields"] = false,
            },
            ["liveComponent"] = false,
            ["liveSidecar"] = false,
            ["liveWasm"] = false,
            ["measurements"] = Measurements(),
            ["ok"] = true,
            ["packageId"] = project.Id,
            ["root"] = project.Root,
            ["schema"] = Schema,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["toolchain"] = ToolchainView(),
            ["traces"] = TracesView(state.Trace),
            ["windowsWslProfileIdentity"] = false,
        };
    }

    /// <summary>Exercise real approved doctor/check/new/inspect/dev runtimes indirectly.</summary>
    private static JsonObject ComposeNeighbors(DramenexExtProfileStore store)
    {
        // Three neighbor calls pass no --json; only their result codes are used, as thinNew,
        // thinInspect and thinProfile.
        var doctor = DramenexExtCli.Run(store.Cli, new[] { "--json", "doctor" });
        var check = DramenexExtCli.Run(store.Cli, new[] { "--json", "check" });
        var create = DramenexExtCli.Run(store.Cli, new[] { "new" });
        var inspect = DramenexExtCli.Run(store.Cli, new[] { "inspect" });
        var profile = DramenexExtCli.Run(store.Cli, new[] { "profile" });
        var inspectJson = DramenexExtInspect.Run(store.Inspect, new[] { "--json", "inspect" });
        var devJson = DramenexExtDev.Run(store.Dev, new[] { "--json", "dev" });
        // Keeps booleans and codes only, never neighbor stdout, so neighbor payload text does not
        // reach the profile document.
        return new JsonObject
        {
            ["dev"] = new JsonObject
            {
                ["executedGuest"] = BoolProperty(devJson.Json, "executedGuest"),
                ["liveComponent"] = false,
                ["ok"] = devJson.Ok,
                ["spawn"] = BoolProperty(devJson.Json, "spawn"),
            },
            ["inspect"] = new JsonObject
            {
                ["executedGuest"] = BoolProperty(inspectJson.Json, "executedGuest"),
                ["instantiated"] = BoolProperty(inspectJson.Json, "instantiated"),
                ["liveComponent"] = BoolProperty(inspectJson.Json, "liveComponent"),
                ["ok"] = inspectJson.Ok,
            },
            ["thinCheck"] = new JsonObject
            {
                ["code"] = JsonString(check.Code),
                ["ok"] = check.Ok,
            },
            ["thinDoctor"] = new JsonObject
            {
                ["code"] = JsonString(doctor.Code),
                ["ok"] = doctor.Ok,
            },
            ["thinInspect"] = JsonString(inspect.Code),
            ["thinNew"] = JsonString(create.Code),
            ["thinProfile"] = JsonString(profile.Code),
        };
    }

    /// <summary>
    /// Uses the same fixed lists as the constants above; only the telemetry view depends on the
    /// store.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtProfileStore store)
    {
        return new JsonObject
        {
            ["command"] = "help",
            ["commands"] = ToArray(Commands),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["crossMachineComparable"] = false,
            ["documentKind"] = HelpKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["flags"] = ToArray(FlagNames),
            ["layers"] = ToArray(Layers),
            ["liveComponent"] = false,
            ["liveSidecar"] = false,
            ["metrics"] = ToArray(Metrics),
            ["ok"] = true,
            ["paths"] = new JsonObject
            {
                ["cache"] = "dramenex-ext://cache/index.json",
                ["config"] = "dramenex-ext://config/user.json",
                ["profile"] = Prefix,
            },
            ["schema"] = Schema,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["windowsWslProfileIdentity"] = false,
        };
    }

    private static (bool Ok, string? Code, string? Pointer, ProfileProject? Project) ResolveTarget(
        DramenexExtProfileStore store,
        FlagState state)
    {
        // A --project value is parsed as a locator even when --id is also present; the id is
        // consulted only when no project is given.
        var locator = ParseLocator(state.Project ?? state.Id ?? DefaultId);
        if (!locator.Ok)
        {
            return (false, locator.Code!, locator.Pointer!, null);
        }

        if (!store.Projects.TryGetValue(locator.PackageId!, out var project))
        {
            return (false, "unknown_project", "/flags/project", null);
        }

        return (true, null, null, project);
    }

    private static (bool Ok, string? Code, string? Pointer, string? PackageId) ParseLocator(string raw)
    {
        var forbidden = ScanText(raw);
        if (forbidden is not null)
        {
            return (false, forbidden, "/flags", null);
        }

        if (raw.StartsWith(Prefix, StringComparison.Ordinal))
        {
            var id = raw[Prefix.Length..].TrimEnd('/');
            if (!PackageId.IsMatch(id))
            {
                return (false, "unknown_project", "/flags", null);
            }

            return (true, null, null, id);
        }

        if (raw.StartsWith(ProjectPrefix, StringComparison.Ordinal))
        {
            var id = raw[ProjectPrefix.Length..].TrimEnd('/');
            if (!PackageId.IsMatch(id))
            {
                return (false, "unknown_project", "/flags", null);
            }

            return (true, null, null, id);
        }

        if (raw.StartsWith("dramenex-ext://", StringComparison.Ordinal))
        {
            return (false, "invalid_usage", "/flags", null);
        }

        // A bare value must be a valid package id; for example "My_Pkg" fails the lowercase
        // pattern and gives invalid_usage.
        if (LooksLikeHostPath(raw) || !PackageId.IsMatch(raw))
        {
            return (false, LooksLikeHostPath(raw) ? "host_path_forbidden" : "invalid_usage", "/flags", null);
        }

        return (true, null, null, raw);
    }

    private static Parsed ParseArgv(string[] argv)
    {
        var state = default(FlagState);
        var operands = new List<string>();
        // Arguments are processed left to right and parsing stops at the first error, carrying the
        // flags and first operand gathered so far into Fail.
        for (var index = 0; index < argv.Length; index++)
        {
            var argument = argv[index];
            // Everything after "--" becomes an operand without flag parsing or per-operand
            // scanning here; Execute has already scanned the whole argv.
            if (argument == "--")
            {
                operands.AddRange(argv.Skip(index + 1));
                break;
            }

            if (argument.StartsWith("--", StringComparison.Ordinal))
            {
                // Splits at the first '=', so "--id=a=b" sets id to "a=b", which later fails
                // package id validation.
                var equals = argument.IndexOf('=');
                var flag = equals == -1 ? argument : argument[..equals];
                var attached = equals == -1 ? null : argument[(equals + 1)..];
                if (!LongFlags.TryGetValue(flag, out var mapping))
                {
                    // The reported command is the first operand seen so far, or "profile" if none
                    // has been seen yet.
                    return Fail("unknown_flag", "/flags", state, operands.FirstOrDefault() ?? "profile",
                        SafeFlag.IsMatch(flag) ? flag : null);
                }

                // Boolean flags only set their field; repeating one has no further effect.
                if (mapping.Boolean)
                {
                    if (attached is not null)
                    {
                        return Fail("unknown_flag", "/flags", state, operands.FirstOrDefault() ?? "profile",
                            SafeFlag.IsMatch(flag) ? flag : null);
                    }

                    SetFlag(ref state, mapping.Key, true, null);
                    continue;
                }

                // Without an attached value, the next argument is consumed as the value, so "--id
                // foo" skips "foo" in the loop.
                var value = attached ?? (index + 1 < argv.Length ? argv[index + 1] : null);
                if (attached is null)
                {
                    index++;
                }

                // A missing value at the end of argv, or a value that starts with '-', is a usage
                // error; "--id -j" is rejected instead of reading -j as the id.
                if (value is null || value.StartsWith('-'))
                {
                    return Fail("invalid_usage", "/flags", state, operands.FirstOrDefault() ?? "profile");
                }

                var forbidden = ScanText(value);
                if (forbidden is not null)
                {
                    return Fail(forbidden, "/flags", state, operands.FirstOrDefault() ?? "profile");
                }

                SetFlag(ref state, mapping.Key, false, value);
                continue;
            }

            // Any two-character argument starting with '-' is looked up as a short flag; only
            // single letters are echoed into the diagnostic, so "-1" reports a null flag.
            if (argument.StartsWith('-') && argument.Length == 2)
            {
                if (!ShortFlags.TryGetValue(argument, out var key))
                {
                    return Fail("unknown_flag", "/flags", state, operands.FirstOrDefault() ?? "profile",
                        SafeShort.IsMatch(argument) ? argument : null);
                }

                SetFlag(ref state, key, true, null);
                continue;
            }

            // Longer single-dash forms such as "-jq" are not split into flags, and a lone "-" also
            // lands here as unknown_flag.
            if (argument.StartsWith('-'))
            {
                return Fail("unknown_flag", "/flags", state, operands.FirstOrDefault() ?? "profile");
            }

            // Operands are scanned individually so the denial points at /argv with the command
            // gathered so far.
            var operandForbidden = ScanText(argument);
            if (operandForbidden is not null)
            {
                return Fail(operandForbidden, "/argv", state, operands.FirstOrDefault() ?? "profile");
            }

            operands.Add(argument);
        }

        // One leading "profile" operand is dropped, so "profile help" becomes the help command,
        // while "help profile" keeps two operands and fails.
        if (operands.Count > 0 && operands[0] == "profile")
        {
            operands.RemoveAt(0);
        }

        // After the optional leading "profile", at most one operand may remain; with none left the
        // command defaults to "profile".
        if (operands.Count > 1)
        {
            return Fail("invalid_usage", "/argv", state, operands[0]);
        }

        return new Parsed(true, null, null, state, operands.FirstOrDefault() ?? "profile", null);
    }

    /// <summary>
    /// Keys come from LongFlags and ShortFlags; flag keys take true and value keys store the
    /// string, and a repeated value flag keeps the last value.
    /// </summary>
    private static void SetFlag(ref FlagState state, string key, bool boolean, string? value)
    {
        switch (key)
        {
            case "help":
                state.Help = true;
                break;
            case "json":
                state.Json = true;
                break;
            case "quiet":
                state.Quiet = true;
                break;
            case "verbose":
                state.Verbose = true;
                break;
            case "telemetry":
                state.Telemetry = true;
                break;
            case "noTelemetry":
                state.NoTelemetry = true;
                break;
            case "trace":
                state.Trace = true;
                break;
            case "contractVersion":
                state.ContractVersion = value;
                break;
            case "project":
                state.Project = value;
                break;
            case "id":
                state.Id = value;
                break;
        }
    }

    /// <summary>
    /// Packs a parse error so Execute can build the denial with the partial flag state, the command
    /// and the optional echoed flag name.
    /// </summary>
    private static Parsed Fail(string code, string pointer, FlagState state, string command, string? flag = null)
    {
        return new Parsed(false, code, pointer, state, command, flag);
    }

    private static DramenexExtCliResult Succeed(
        DramenexExtProfileStore store,
        FlagState state,
        JsonObject document,
        string humanStdout,
        string command)
    {
        // Serialising to canonical text and parsing it back makes the returned JsonElement exactly
        // match the printed bytes; Clone keeps the element valid after the JsonDocument is
        // disposed.
        var json = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(json);
        var root = parsed.RootElement.Clone();
        // JSON mode beats quiet, which beats human text; for example "--json --quiet" still prints
        // the JSON line.
        var output = (state.Json ? json + "\n" : state.Quiet ? "" : humanStdout);
        if (output.Length > 0 && !output.EndsWith('\n'))
        {
            output += "\n";
        }

        // The verbose note goes to stderr only in human, non-quiet mode; quiet together with
        // verbose never reaches this point because Execute denies it.
        var verbose = (!state.Json && !state.Quiet && state.Verbose)
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
            : "";
        var result = new DramenexExtCliResult(
            Ok: true,
            Status: "ok",
            Code: null,
            ExitCode: 0,
            Command: command,
            Stdout: output,
            Stderr: verbose,
            Json: root,
            JsonMode: state.Json,
            Pointer: null,
            Storage: store.Storage,
            Guest: root);

        return Seal(result, store);
    }

    private static DramenexExtCliResult Deny(
        DramenexExtProfileStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null)
    {
        // Codes missing from this class's table fall back to the shared CLI table and then to exit
        // code 1.
        var exitCode = ExitCodeFor(code);
        // Only cancellation gets its own status; every other denial reports "failed".
        var status = code == "cancelled" ? "cancelled" : "failed";
        var body = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["crossMachineComparable"] = false,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = exitCode,
            ["flag"] = JsonString(flag),
            ["liveComponent"] = false,
            ["liveSidecar"] = false,
            ["ok"] = false,
            ["pointer"] = pointer,
            ["spawn"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        });

        // Parsed and cloned for the same reason as in Succeed, so Json matches the printed body
        // exactly.
        using var parsed = JsonDocument.Parse(body);
        var root = parsed.RootElement.Clone();
        return Seal(
            new DramenexExtCliResult(
                Ok: false,
                Status: status,
                Code: code,
                ExitCode: exitCode,
                Command: command,
                Stdout: jsonMode ? body + "\n" : "",
                Stderr: jsonMode ? "" : $"dramenex-ext: {code}\n",
                Json: root,
                JsonMode: jsonMode,
                Pointer: pointer,
                Storage: store.Storage,
                Guest: root),
            store);
    }

    /// <summary>
    /// Last gate for every result: stdout, stderr and canonical JSON are joined with newlines and
    /// scanned as one string.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtProfileStore store)
    {
        // Scanning the joined text also catches forbidden text that appears in the human output
        // but not in the JSON, or the other way round.
        var combined = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()))}";
        // On a match the whole result is replaced; the replacement carries no command in its JSON,
        // prints nothing to stdout even in JSON mode, and has a null Guest.
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(combined) || ScanText(combined) is not null)
        {
            var body = DramenexExtCli.CanonicalJson(new JsonObject
            {
                ["code"] = "secret_in_cli",
                ["command"] = JsonString(null),
                ["contract"] = Contract,
                ["contractVersion"] = ContractVersion,
                ["crossMachineComparable"] = false,
                ["documentKind"] = "dramenex-ext-diagnostic",
                ["executedGuest"] = false,
                ["exitCode"] = ExitCodes["secret_in_cli"],
                ["flag"] = JsonString(null),
                ["liveComponent"] = false,
                ["liveSidecar"] = false,
                ["ok"] = false,
                ["pointer"] = "/argv",
                ["spawn"] = false,
                ["status"] = "failed",
                ["storage"] = Storage,
                ["telemetry"] = TelemetryView(store),
            });

            using var parsed = JsonDocument.Parse(body);
            var root = parsed.RootElement.Clone();
            // The command and JSON mode of the replaced result are kept on the result object, so
            // the invocation log still records which command ran.
            return new DramenexExtCliResult(
                Ok: false,
                Status: "failed",
                Code: "secret_in_cli",
                ExitCode: ExitCodes["secret_in_cli"],
                Command: result.Command,
                Stdout: "",
                Stderr: "dramenex-ext: secret_in_cli\n",
                Json: root,
                JsonMode: result.JsonMode,
                Pointer: "/argv",
                Storage: store.Storage,
                Guest: null);
        }

        return result;
    }

    /// <summary>
    /// Both fields always carry the same value, taken from the store's opt-in that Execute may have
    /// just changed.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtProfileStore store)
    {
        return new JsonObject
        {
            ["enabled"] = store.TelemetryOptIn,
            ["optIn"] = store.TelemetryOptIn,
        };
    }

    /// <summary>
    /// Fixed values, so the profile document does not vary with the host machine's locale, time
    /// zone or platform.
    /// </summary>
    private static JsonObject EnvironmentView()
    {
        return new JsonObject
        {
            ["LANG"] = "C",
            ["SOURCE_DATE_EPOCH"] = "0",
            ["TZ"] = "UTC",
            ["network"] = "offline",
            ["os"] = "contract-virtual",
            ["rid"] = "contract-virtual",
        };
    }

    private static JsonObject ToolchainView()
    {
        return new JsonObject
        {
            ["cli"] = "dramenex-ext",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["runtime"] = Storage,
            ["sidecar"] = false,
            ["wasm"] = false,
        };
    }

    /// <summary>
    /// Fixed figures keyed by the names in Metrics, one entry per metric, each tagged with one of
    /// the three names in Layers.
    /// </summary>
    private static JsonObject Measurements()
    {
        return new JsonObject
        {
            ["allocations"] = new JsonObject { ["bytes"] = 4096, ["layer"] = "guest" },
            ["brokerWaits"] = new JsonObject { ["layer"] = "broker", ["milliseconds"] = 8 },
            ["cachedInstantiate"] = new JsonObject { ["layer"] = "boundary", ["milliseconds"] = 4 },
            ["callLatency"] = new JsonObject { ["layer"] = "boundary", ["milliseconds"] = 2 },
            ["coldStart"] = new JsonObject { ["layer"] = "guest", ["milliseconds"] = 12 },
            ["fuel"] = new JsonObject { ["layer"] = "guest", ["units"] = 64 },
            ["memory"] = new JsonObject { ["bytes"] = 65536, ["layer"] = "guest" },
            ["streamThroughput"] = new JsonObject { ["bytesPerSecond"] = 1024, ["layer"] = "broker" },
        };
    }

    /// <summary>
    /// Trace events appear only with --trace; without it the events array is empty but the
    /// envelope, marked redacted and without payload, is still present.
    /// </summary>
    private static JsonObject TracesView(bool enabled)
    {
        var events = new JsonArray();
        // Eight events, one per metric, carrying the same figures as Measurements, e.g. cold-start
        // 12 ms and memory 65536 bytes.
        if (enabled)
        {
            events.Add(new JsonObject
            {
                ["layer"] = "guest",
                ["milliseconds"] = 12,
                ["name"] = "cold-start",
                ["redacted"] = true,
            });
            events.Add(new JsonObject
            {
                ["layer"] = "boundary",
                ["milliseconds"] = 4,
                ["name"] = "cached-instantiate",
                ["redacted"] = true,
            });
            events.Add(new JsonObject
            {
                ["layer"] = "boundary",
                ["milliseconds"] = 2,
                ["name"] = "call",
                ["redacted"] = true,
            });
            events.Add(new JsonObject
            {
                ["bytesPerSecond"] = 1024,
                ["layer"] = "broker",
                ["name"] = "stream",
                ["redacted"] = true,
            });
            events.Add(new JsonObject
            {
                ["bytes"] = 65536,
                ["layer"] = "guest",
                ["name"] = "memory",
                ["redacted"] = true,
            });
            events.Add(new JsonObject
            {
                ["layer"] = "guest",
                ["name"] = "fuel",
                ["redacted"] = true,
                ["units"] = 64,
            });
            events.Add(new JsonObject
            {
                ["bytes"] = 4096,
                ["layer"] = "guest",
                ["name"] = "allocations",
                ["redacted"] = true,
            });
            events.Add(new JsonObject
            {
                ["layer"] = "broker",
                ["milliseconds"] = 8,
                ["name"] = "broker-wait",
                ["redacted"] = true,
            });
        }

        return new JsonObject
        {
            ["enabled"] = enabled,
            ["events"] = events,
            ["payloadIncluded"] = false,
            ["redacted"] = true,
        };
    }

    /// <summary>
    /// Looks up this class's table first, so "unknown_project" gives 2 here no matter what the
    /// shared table says; unlisted codes get 1.
    /// </summary>
    private static int ExitCodeFor(string code)
    {
        return ExitCodes.TryGetValue(code, out var exit) ? exit : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);
    }

    /// <summary>
    /// Only exact "--json" or "-j" tokens count; it is used for denials that occur before parsing.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv)
    {
        return argv.Contains("--json") || argv.Contains("-j");
    }

    /// <summary>
    /// Returns the first forbidden code in argv order, so the earliest bad argument decides the
    /// denial.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var forbidden = ScanText(value);
            if (forbidden is not null)
            {
                return forbidden;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks the document depth-first and returns the code for the first forbidden string found;
    /// numbers, booleans and null leaves are skipped.
    /// </summary>
    private static string? ScanAnswers(JsonNode? value)
    {
        if (value is null)
        {
            return null;
        }

        // Non-string leaves fail TryGetValue<string> and fall through to return null at the end.
        if (value is JsonValue leaf && leaf.TryGetValue<string>(out var text))
        {
            return ScanText(text);
        }

        if (value is JsonArray array)
        {
            foreach (var item in array)
            {
                var forbidden = ScanAnswers(item);
                if (forbidden is not null)
                {
                    return forbidden;
                }
            }

            return null;
        }

        if (value is JsonObject obj)
        {
            foreach (var entry in obj)
            {
                var forbidden = ScanAnswers(entry.Value);
                if (forbidden is not null)
                {
                    return forbidden;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Scalar fields are scanned before files, so a bad id is reported at /project before any file
    /// path is checked.
    /// </summary>
    private static (string Code, string Pointer)? ScanProject(ProfileProject project)
    {
        foreach (var value in new[] { project.Id, project.Root, project.SupportTier })
        {
            var forbidden = ScanText(value);
            if (forbidden is not null)
            {
                return (forbidden, "/project");
            }
        }

        foreach (var (path, content) in project.Files)
        {
            if (!path.StartsWith("dramenex-ext://", StringComparison.Ordinal))
            {
                return ("host_path_forbidden", "/tree");
            }

            // The path is scanned before the content; the first non-null code is used.
            var fileForbidden = ScanText(path) ?? ScanText(content);
            if (fileForbidden is not null)
            {
                return (fileForbidden, "/project");
            }
        }

        return null;
    }

    /// <summary>
    /// Maps text to a denial code, or null when nothing is found; null and empty text always pass.
    /// </summary>
    private static string? ScanText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Checked in order secret, private token, host path, then the shared CLI check, so text
        // with both a secret prefix and a host path reports secret_in_cli.
        if (text.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(text) || PemMaterial.IsMatch(text))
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

        // Delegates the last check to the shared CLI so both runtimes flag the same material.
        return DramenexExtCli.GuestViewExposesSensitiveMaterial(text) ? "secret_in_cli" : null;
    }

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

        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    /// <summary>
    /// True only for a literal JSON true; a missing property, a non-object or a string "true" all
    /// give false.
    /// </summary>
    private static bool BoolProperty(JsonElement json, string name)
    {
        return json.ValueKind == JsonValueKind.Object &&
            json.TryGetProperty(name, out var element) &&
            element.ValueKind == JsonValueKind.True;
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
    /// Null becomes a JSON null node, so an optional field such as command or flag is still
    /// written, with value null.
    /// </summary>
    private static JsonNode? JsonString(string? value)
    {
        return value is null ? null : JsonValue.Create(value);
    }

    /// <summary>
    /// Builds a project from seed JSON; a missing or non-object input, including the default
    /// element used by DefaultProjects, gives no files and support tier "declarative".
    /// </summary>
    private static ProfileProject NormalizeProject(string id, JsonElement input)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        if (input.ValueKind == JsonValueKind.Object &&
            input.TryGetProperty("files", out var filesElement) &&
            filesElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var file in filesElement.EnumerateObject())
            {
                // Non-string file values are kept as their raw JSON text, so they are still
                // scanned as text by ScanProject.
                files[file.Name] = file.Value.ValueKind == JsonValueKind.String
                    ? file.Value.GetString() ?? ""
                    : file.Value.GetRawText();
            }
        }

        // The root is always derived from the id, so any root given in the seed is ignored.
        return new ProfileProject
        {
            Id = id,
            Root = ProfileRoot(id),
            SupportTier = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("supportTier", out var tier)
                ? tier.GetString() ?? "declarative"
                : "declarative",
            Files = files,
        };
    }

    /// <summary>
    /// Parse outcome: on failure Code and Pointer are set and Flag optionally holds the safe echoed
    /// flag name; Command is the resolved or partial command in both cases.
    /// </summary>
    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState State,
        string Command,
        string? Flag);

    /// <summary>
    /// Collected flag values; the default instance has every switch off and every value null, which
    /// is the no-flags state.
    /// </summary>
    private struct FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public bool Trace;
        public string? ContractVersion;
        public string? Project;
        public string? Id;
    }
}
