using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Local dramenex-ext compliance-meta bridge: approved-license policy, exceptions and compliance metadata reports (no live deployment)
/// </summary>
public static class DramenexExtComplianceMeta
{
    /// <summary>
    /// Contract is written into every success and diagnostic document. Those documents use the
    /// literal contractVersion 1, and Execute accepts no other requested version.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-compliance-meta";
    public const string HelpKind = "dramenex-ext-compliance-meta-help";
    /// <summary>
    /// Execute compares store.Storage with this value before it parses argv. A store created with
    /// any other storage name has every run denied with unsupported_storage, unless the secret scan
    /// or cancellation fires first.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText matches the three canary constants with an ordinal Contains, on top of the regex
    /// checks, so these exact values are refused in argv, in flag values and in rendered output.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex5505canaryNEVER";
    public const string HostPathCanary = "D:\\Projects\\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex5505private";
    /// <summary>
    /// ComplianceMetaRoot joins relative names onto Prefix to build every virtual file path, and
    /// documents report it as the tree root.
    /// </summary>
    public const string Prefix = "dramenex-ext://compliance-meta/";
    public const string DocumentKind = "dramenex-ext-compliance-meta";
    public const string DefaultPackage = "dev.example.notes";
    public const string DefaultVersion = "1.0.0";
    /// <summary>
    /// CommonDocument reports DefaultCaller as the caller whatever --caller says, and ComposeView
    /// uses it as the key for the thin CLI probes.
    /// </summary>
    public const string DefaultCaller = "cli";
    public const string DefaultChannel = "stable";
    public const string DefaultLicense = "MIT";
    public const string DefaultDigest = "sha256:5505compliancefixture";
    public const string DefaultHomepage = "https://example.invalid";
    public const string DefaultSource = "https://example.invalid/src";
    public const int DefaultPolicyVersion = 1;
    /// <summary>
    /// Run caps store.Invocations at this many entries by dropping the oldest. This is a history
    /// size, separate from store.RateLimit, which limits successful mutating commands.
    /// </summary>
    public const int RateLimit = 32;
    public const string PortalMatrix = "not-in-this-repo";
    public const string Library = "dramenex-ext-compliance-meta";
    /// <summary>
    /// RaiseNestedRateLimits uses this value when no limit is passed.
    /// </summary>
    private const int NestedRateLimit = 256;

    /// <summary>
    /// RenderHelp and HelpDocument list the commands in this order, and KnownCommands is built from
    /// it. A new entry also needs a CommandHelp row, because RenderHelp indexes CommandHelp
    /// directly and a missing key throws.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands =
    [
        "declare", "exception", "help", "status", "validate"
    ];

    /// <summary>
    /// The parser reads LongFlags and ShortFlags, not this list. This list is only reported in the
    /// help JSON, so it has to be kept in step with LongFlags by hand.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags =
    [
        "--caller", "--channel", "--conflict", "--contract-version", "--digest", "--help", "--id", "--json",
        "--license", "--missing", "--no-telemetry", "--package-id", "--policy-version", "--project", "--prohibited",
        "--publisher", "--quiet", "--telemetry", "--verbose", "--version"
    ];

    public static readonly IReadOnlyList<string> Callers =
    [
        "batch", "cli", "community", "host", "portal"
    ];

    public static readonly IReadOnlyList<string> ApprovedLicenses =
    [
        "Apache-2.0", "BSD-3-Clause", "ISC", "MIT"
    ];

    /// <summary>
    /// The help JSON publishes these names. ChecksView emits the same ten names as a fixed object
    /// of booleans.
    /// </summary>
    public static readonly IReadOnlyList<string> Checks =
    [
        "agePolicy", "contentPolicy", "dependencies", "homepage", "licenseExpression", "licenseFiles",
        "notices", "sbom", "source", "supportStatus"
    ];

    /// <summary>
    /// Usage and policy failures map to 2, contract and storage problems to 3, and leak detections
    /// to 4. Codes not listed here fall through ExitCodeFor to DramenexExtCli.ExitCodes and then to
    /// 1.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["metadata_blocked"] = 2,
        ["rate_limited"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130
    };

    /// <summary>
    /// These are ordinal sets for constant-time lookup. Mutating names the commands that count
    /// toward store.RateLimit, so status and help are never throttled.
    /// </summary>
    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownCallers = new(Callers, StringComparer.Ordinal);
    private static readonly HashSet<string> Mutating = new(["declare", "exception", "validate"], StringComparer.Ordinal);

    /// <summary>
    /// These patterns only decide whether an offending flag or command name is echoed back in a
    /// diagnostic. A name that fails its pattern is reported as null, so arbitrary input text is
    /// not copied into the output.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HostPath = new(
        "(?:^[A-Za-z]:[\\\\/])|(?:^\\\\\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\\\/]Users[\\\\/])|(?:[\\\\/]\\.dramenex[\\\\/])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Both patterns look for substrings anywhere in the value and ignore case. For example,
    /// "Bearer abc" matches because \s+ needs at least one whitespace character after the word,
    /// while "bearerabc" does not.
    /// </summary>
    private static readonly Regex PrivateToken = new("ntcmd_|github_pat_|bearer\\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SecretMaterial = new("sk_live_|sk_test_", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// ContainsPrivateKeyMaterial checks these markers as ordinal substrings, and a hit reports
    /// secret_in_cli.
    /// </summary>
    private static readonly string[] PrivateMarkers =
    [
        "BEGIN PRIVATE KEY", "BEGIN OPENSSH PRIVATE", "BEGIN EC PRIVATE", "302e020100300506032b6570"
    ];

    /// <summary>
    /// Each long flag maps to a FlagState key and says whether it is boolean. Boolean flags reject
    /// any "=value" form, including an empty one. Value flags take either the inline "=value" or
    /// the next argv token.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--missing"] = ("missing", true),
        ["--conflict"] = ("conflict", true),
        ["--prohibited"] = ("prohibited", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--id"] = ("id", false),
        ["--project"] = ("project", false),
        ["--package-id"] = ("packageId", false),
        ["--publisher"] = ("publisher", false),
        ["--version"] = ("version", false),
        ["--digest"] = ("digest", false),
        ["--channel"] = ("channel", false),
        ["--caller"] = ("caller", false),
        ["--license"] = ("license", false),
        ["--policy-version"] = ("policyVersion", false)
    };

    /// <summary>
    /// Only four short boolean forms exist, and short flags never take a value.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose"
    };

    /// <summary>
    /// RenderHelp needs one entry here for each name in Commands.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["declare"] = "Record versioned approved-license policy (not hardcoded UI text)",
        ["exception"] = "Record a digest/version-specific license exception",
        ["help"] = "Show this help",
        ["status"] = "Report validate/declare/exception state without production mutation",
        ["validate"] = "Check license, notices, SBOM and support metadata against the artifact"
    };

    /// <summary>
    /// The storage argument passes straight to the store. Execute later denies every run of a store
    /// whose Storage differs from the Storage constant.
    /// </summary>
    public static DramenexExtComplianceMetaStore CreateStore(string? storage = null) => new(storage);

    /// <summary>
    /// Leading slashes are trimmed, so "/audit.json" and "audit.json" both give Prefix +
    /// "audit.json". An empty argument gives Prefix itself.
    /// </summary>
    public static string ComplianceMetaRoot(string relative = "") => Prefix + relative.TrimStart('/');

    public static string RenderHelp()
    {
        // Each row is two spaces, then the command name padded to 12 columns, then its
        // description. For example, "status" gets six trailing spaces before its text.
        var rows = string.Join('\n', Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]));
        // The final empty element makes the joined text end with a newline.
        return string.Join('\n', new[]
        {
            "dramenex-ext compliance-meta - license, dependency and policy compliance metadata",
            "",
            "Usage:",
            "  dramenex-ext compliance-meta <command> [options]",
            "  dramenex-ext validate --json",
            "  dramenex-ext declare --json",
            "  dramenex-ext exception --json",
            "  dramenex-ext status --json",
            "",
            "Commands:",
            rows,
            "",
            "Approved licenses and exceptions are versioned policy, not hardcoded UI text.",
            "Missing, conflicting, or prohibited metadata blocks the applicable channel.",
            "liveHttp=false. productionMutation=false. portal=not-in-this-repo. No deployment.",
            "40-01 new/inspect/profile stay unknown_command.",
            ""
        });
    }

    /// <summary>
    /// Execute argv. Same flag conventions as other dramenex-ext bridges. Storage is brokered tree
    /// memory only. No shell, host paths, live HTTP, secrets, or production mutation.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string?> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null)
        => Run(CreateStore(storage), argv, cancelled, contractVersion);

    /// <summary>
    /// Null argv items become empty strings, so scanning and parsing never see null. Every outcome,
    /// failures included, is appended to store.Invocations. One entry is added per call, so
    /// removing one from the front keeps the list at the latest 32 entries.
    /// </summary>
    public static DramenexExtCliResult Run(
        DramenexExtComplianceMetaStore store,
        IEnumerable<string?> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        var args = argv.Select(item => item ?? "").ToArray();
        var result = Execute(store, args, cancelled, contractVersion);
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        if (store.Invocations.Count > RateLimit)
        {
            store.Invocations.RemoveAt(0);
        }

        return result;
    }

    /// <summary>
    /// Apply a per-case fixture document and evaluate declared assertions (tool fixture/test hook, not a user flag).
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Failed, bool Ok) EvaluateFixture(
        JsonElement document,
        DramenexExtComplianceMetaStore? store = null)
    {
        // A fresh store is created when none is given. Only the properties present under
        // "expected" are compared, and each mismatch adds its name to the failed list.
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var failed = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            // An expected value of the wrong JSON type throws from GetBoolean, GetInt32 or
            // GetString rather than being counted as a failure.
            if (expected.TryGetProperty("ok", out var okElement) && result.Ok != okElement.GetBoolean())
            {
                failed.Add("ok");
            }

            if (expected.TryGetProperty("code", out var codeElement))
            {
                // A JSON null in expected.code matches a successful result, whose Code is null.
                var expectedCode = codeElement.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : codeElement.GetString();
                if (result.Code != expectedCode)
                {
                    failed.Add("code");
                }
            }

            if (expected.TryGetProperty("exitCode", out var exitElement) && result.ExitCode != exitElement.GetInt32())
            {
                failed.Add("exitCode");
            }

            if (expected.TryGetProperty("command", out var commandElement) && result.Command != commandElement.GetString())
            {
                failed.Add("command");
            }

            if (expected.TryGetProperty("status", out var statusElement) && result.Status != statusElement.GetString())
            {
                failed.Add("status");
            }

            // Both sides are reparsed and canonicalized, so formatting and key order do not affect
            // the match. jsonMatches is false when expected has no json entry.
            var jsonMatches = expected.TryGetProperty("json", out var jsonExpected)
                && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!) == DramenexExtCli.CanonicalJson(JsonNode.Parse(jsonExpected.GetRawText())!);
            if (expected.TryGetProperty("json", out _) && !jsonMatches)
            {
                failed.Add("json");
            }

            // A stdout mismatch is recorded only when the JSON comparison did not succeed, so a
            // matching expected json suppresses the stdout check.
            if (expected.TryGetProperty("stdout", out var stdoutExpected) && result.Stdout != stdoutExpected.GetString() && !jsonMatches)
            {
                failed.Add("stdout");
            }
        }

        return (result, failed, failed.Count == 0);
    }

    /// <summary>
    /// Apply argv, cancellation, contract version, and guest seeds from a JSONL document value.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtComplianceMetaStore store)
    {
        // Nested documents run in order against the same store, so earlier commands shape the
        // state later ones see, and only the last result is returned. An empty array produces an
        // invalid_usage diagnostic that does not go through Run, so it is not logged in
        // Invocations.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var nested in commands.EnumerateArray())
            {
                last = ApplyDocument(nested, store);
            }

            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        // Seeds are applied before argv runs. File values are stored as strings, with JSON null
        // becoming an empty string, and rateLimit overwrites store.RateLimit. A non-integer
        // rateLimit, or a file value of another type, throws from the JsonElement getters.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("seed", out var seed) && seed.ValueKind == JsonValueKind.Object)
        {
            if (seed.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
            {
                foreach (var item in files.EnumerateObject())
                {
                    store.Files[item.Name] = item.Value.GetString() ?? "";
                }
            }

            if (seed.TryGetProperty("rateLimit", out var rate) && rate.ValueKind == JsonValueKind.Number)
            {
                store.RateLimit = rate.GetInt32();
            }
        }

        // A document with no argv array runs with empty argv, which Execute turns into the help
        // command.
        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvElement) && argvElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in argvElement.EnumerateArray())
            {
                argv.Add(item.GetString() ?? "");
            }
        }

        // Only a literal JSON true cancels. Strings such as "true" do not.
        var cancelled = document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("cancelled", out var cancelledElement)
            && cancelledElement.ValueKind == JsonValueKind.True;

        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var cv))
        {
            // A numeric version is passed as an int. Any other kind goes through GetString, so
            // JSON null means no version was requested, and booleans or objects throw.
            contractVersion = cv.ValueKind == JsonValueKind.Number ? cv.GetInt32() : (object?)cv.GetString();
        }

        return Run(store, argv, cancelled, contractVersion);
    }

    private static DramenexExtCliResult Execute(DramenexExtComplianceMetaStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        // The raw argv is scanned before parsing, so a token that is both secret-like and a
        // malformed flag reports the secret code. JSON mode is guessed from the raw tokens because
        // no flags have been parsed yet.
        var secretCode = ScanValues(argv);
        if (secretCode is not null)
        {
            return Deny(store, secretCode, "/argv", ArgvIncludesJson(argv));
        }

        if (cancelled)
        {
            return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        }

        if (store.Storage != Storage)
        {
            return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));
        }

        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            // Parse failures keep any --json seen before the failing token. For example, "--bogus
            // --json" stops at --bogus and reports in text mode.
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);
        }

        var flags = parsed.FlagState;
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        }

        // Both telemetry flags may be given in one run, and --no-telemetry is applied second, so
        // it wins. The opt-in persists on the store across runs.
        if (flags.Telemetry)
        {
            store.TelemetryOptIn = true;
        }

        if (flags.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }

        // The --contract-version flag takes precedence over the parameter. An int must equal 1,
        // and other values are parsed from ToString, with unparseable text becoming int.MinValue.
        // For example, "01" parses to 1 and is accepted, while "2" or "v1" give
        // unknown_contract_version.
        var version = flags.ContractVersion ?? contractVersion;
        if (version is not null && !(version is int v ? v : int.TryParse(version.ToString(), out var p) ? p : int.MinValue).Equals(1))
        {
            return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        }

        // An empty caller counts as absent. Otherwise it must exactly match one of Callers, by
        // ordinal comparison.
        if (!string.IsNullOrEmpty(flags.Caller) && !KnownCallers.Contains(flags.Caller!))
        {
            return Deny(store, "invalid_usage", "/caller", flags.Json, parsed.Command);
        }

        var command = parsed.Command ?? "help";
        // A missing command defaults to help, and --help with any command also shows help. Either
        // way, preparation and the rate limit are skipped.
        if (flags.Help || command == "help")
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        }

        // MutatingCount rises only after a successful mutating command. With RateLimit 32, the
        // first 32 successes pass and the next validate, declare or exception is denied with
        // rate_limited. Blocked or failed attempts do not use up the allowance.
        if (Mutating.Contains(command) && store.MutatingCount >= store.RateLimit)
        {
            return Deny(store, "rate_limited", "/rate", flags.Json, command);
        }

        return command switch
        {
            "validate" => RunValidate(store, flags),
            "declare" => RunDeclare(store, flags),
            "exception" => RunException(store, flags),
            "status" => RunStatus(store, flags),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, command)
        };
    }

    private static DramenexExtCliResult RunValidate(DramenexExtComplianceMetaStore store, FlagState flags)
    {
        // Preparation runs first. If it fails, its diagnostic is returned and no store state
        // changes.
        var prepared = EnsurePrepared(store, flags, "validate");
        if (!prepared.Ok)
        {
            return prepared.Result!;
        }

        var (blocked, blockReason, blockPointer) = ComplianceDecision(store, flags);
        // The chosen channel is saved on the store before the blocked check, so a blocked run with
        // --channel still changes store.Channel for later runs.
        var channel = flags.Channel ?? store.Channel;
        store.Channel = channel;

        if (blocked)
        {
            // A blocked run returns metadata_blocked with the decision's pointer and its reason as
            // the error text. Validated keeps its earlier value and MutatingCount is not bumped.
            return Deny(store, "metadata_blocked", blockPointer, flags.Json, "validate", null, true, channel, blockReason);
        }

        // On success, the Validated flag, validate.json, the counter and an audit event are all
        // updated before the response document is built from the store.
        store.Validated = true;
        WriteMetaTree(store, "validate");
        Bump(store, "validate");
        RecordAudit(store, new JsonObject
        {
            ["channel"] = channel,
            ["channelBlocked"] = false,
            ["command"] = "validate",
            ["consistent"] = true
        });

        var document = ValidateDocument(store, prepared, channel);
        var stdout = "dramenex-ext compliance-meta: validate consistent=true channelBlocked=false liveHttp=false\n";
        return Succeed(store, flags, document, stdout, "validate");
    }

    private static DramenexExtCliResult RunDeclare(DramenexExtComplianceMetaStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "declare");
        if (!prepared.Ok)
        {
            return prepared.Result!;
        }

        // The policy version comes from --policy-version or the current value. An invalid value is
        // denied before any state changes, including the license list.
        var policyVersion = ParsePolicyVersion(flags.PolicyVersion, store.PolicyVersion);
        if (policyVersion is null)
        {
            return Deny(store, "invalid_usage", "/policy-version", flags.Json, "declare");
        }

        store.PolicyVersion = policyVersion.Value;
        // A new --license value is added once and the list is re-sorted ordinally, so policy.json
        // and the response show a stable order. A license already in the list is left alone.
        if (!string.IsNullOrEmpty(flags.License) && !store.ApprovedLicenses.Contains(flags.License!))
        {
            store.ApprovedLicenses.Add(flags.License!);
            store.ApprovedLicenses.Sort(StringComparer.Ordinal);
        }

        store.Declared = true;
        // policy.json is written before declare.json and the audit event, so the file already
        // holds the new version and license list.
        WritePolicyTree(store);
        WriteMetaTree(store, "declare");
        Bump(store, "declare");
        RecordAudit(store, new JsonObject
        {
            ["command"] = "declare",
            ["hardcodedUi"] = false,
            ["policyVersion"] = store.PolicyVersion,
            ["versionedPolicy"] = true
        });

        var document = DeclareDocument(store, prepared);
        var stdout = "dramenex-ext compliance-meta: declare versionedPolicy=true hardcodedUi=false liveHttp=false\n";
        return Succeed(store, flags, document, stdout, "declare");
    }

    private static DramenexExtCliResult RunException(DramenexExtComplianceMetaStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "exception");
        if (!prepared.Ok)
        {
            return prepared.Result!;
        }

        // Each field falls back to the store's current artifact values when its flag is absent.
        // The record is always appended, even if it duplicates an earlier one, so repeated runs
        // grow store.Exceptions.
        var record = new DramenexExtComplianceMetaExceptionRecord
        {
            Digest = flags.Digest ?? store.Digest,
            License = flags.License ?? store.LicenseExpression,
            PackageId = flags.PackageId ?? store.PackageId,
            Version = flags.Version ?? store.Version,
            Versioned = true
        };
        store.Exceptions.Add(record);
        store.LastException = record;
        store.ExceptionRecorded = true;
        // policy.json is rewritten so that it lists the new exception with the earlier ones.
        WritePolicyTree(store);
        WriteMetaTree(store, "exception");
        Bump(store, "exception");
        RecordAudit(store, new JsonObject
        {
            ["command"] = "exception",
            ["digest"] = record.Digest,
            ["version"] = record.Version,
            ["versioned"] = true
        });

        var document = ExceptionDocument(store, prepared, record);
        var stdout = "dramenex-ext compliance-meta: exception versioned=true digest=" + record.Digest + " liveHttp=false\n";
        return Succeed(store, flags, document, stdout, "exception");
    }

    private static DramenexExtCliResult RunStatus(DramenexExtComplianceMetaStore store, FlagState flags)
    {
        // A cached preparation is reused. On a store where nothing has been recorded yet, status
        // uses a bare successful preparation, so it does not start the nested finalize and CLI
        // runs. In that case the compose probes report ok=false with null code and exitCode.
        var prepared = store.Prepared ?? (store.Validated || store.Declared || store.ExceptionRecorded
            ? EnsurePrepared(store, flags, "status")
            : new ComplianceMetaPrepared { Ok = true });
        if (!prepared.Ok)
        {
            return prepared.Result!;
        }

        // status is not in Mutating, so it is never bumped or rate-limited, but it still writes
        // status.json and an audit event.
        WriteMetaTree(store, "status");
        RecordAudit(store, new JsonObject
        {
            ["command"] = "status",
            ["productionMutation"] = false
        });

        var document = StatusDocument(store, prepared);
        var stdout = $"dramenex-ext compliance-meta: status validate={store.Validated} declare={store.Declared} exception={store.ExceptionRecorded} productionMutation=false\n";
        return Succeed(store, flags, document, stdout, "status");
    }

    private static ComplianceMetaPrepared EnsurePrepared(DramenexExtComplianceMetaStore store, FlagState flags, string command)
    {
        // Only a successful preparation is cached. A failure returns a diagnostic without setting
        // store.Prepared, so the next command retries the nested runs.
        if (store.Prepared is not null)
        {
            return store.Prepared;
        }

        // The nested catalog finalize store runs validate and then finalize in JSON mode, and the
        // first failure stops the preparation.
        var finalize = DramenexExtCatalogFinalize.Run(store.Finalize, ["--json", "validate"]);
        if (!finalize.Ok)
        {
            return FailPrepare(store, finalize, "/finalize/validate", flags, command);
        }

        var finalizedEnvelope = DramenexExtCatalogFinalize.Run(store.Finalize, ["--json", "finalize"]);
        if (!finalizedEnvelope.Ok)
        {
            return FailPrepare(store, finalizedEnvelope, "/finalize/finalize", flags, command);
        }

        // The thin CLI results are stored without being checked. Their outcomes only appear as
        // probes in each document's compose section.
        var cliNew = DramenexExtCli.Run(store.Cli, ["new"]);
        var cliInspect = DramenexExtCli.Run(store.Cli, ["inspect"]);
        var cliProfile = DramenexExtCli.Run(store.Cli, ["profile"]);

        store.Prepared = new ComplianceMetaPrepared
        {
            Ok = true,
            Finalized = finalizedEnvelope,
            ThinInspect = cliInspect,
            ThinNew = cliNew,
            ThinProfile = cliProfile,
            Validated = finalize
        };
        return store.Prepared;
    }

    private static ComplianceMetaPrepared FailPrepare(DramenexExtComplianceMetaStore store, DramenexExtCliResult result, string pointer, FlagState flags, string command)
    {
        // The nested code and pointer are carried over when present, otherwise invalid_usage and
        // the given pointer are used. The exit code is recomputed from the code by ExitCodeFor
        // rather than copied from the nested result.
        var denied = Deny(store, result.Code ?? "invalid_usage", result.Pointer ?? pointer, flags.Json, command);
        return new ComplianceMetaPrepared { Ok = false, Result = denied };
    }

    /// <summary>
    /// Compliance metadata gate: missing, conflicting, or prohibited metadata blocks the channel.
    /// </summary>
    private static (bool Blocked, string Reason, string Pointer) ComplianceDecision(
        DramenexExtComplianceMetaStore store,
        FlagState flags)
    {
        // The explicit --missing, --conflict and --prohibited switches force a block in that
        // priority order, before the store's metadata is looked at.
        if (flags.Missing)
        {
            return (true, "missing license expression", "/metadata/licenseExpression");
        }

        if (flags.Conflict)
        {
            return (true, "conflicting license expression and license files", "/metadata/license");
        }

        if (flags.Prohibited)
        {
            return (true, "prohibited license GPL-3.0", "/metadata/licenseExpression");
        }

        // Without those switches, the first missing field blocks first, then a license override
        // that differs from the store's license, then an unapproved license.
        var missing = MissingField(store);
        if (missing is not null)
        {
            return (true, "missing " + missing, "/metadata");
        }

        // For example, with the store license MIT and --license Apache-2.0, the run is blocked as
        // a conflict even though Apache-2.0 is approved.
        var license = flags.License ?? store.LicenseExpression;
        if (license != store.LicenseExpression)
        {
            return (true, "conflicting license expression and license files", "/metadata/license");
        }

        // Approval is checked against the store's digest and version, not against the --digest or
        // --version flags.
        if (!LicenseApproved(store, license, store.Digest, store.Version))
        {
            return (true, "prohibited license " + license, "/metadata/licenseExpression");
        }

        return (false, "", "");
    }

    /// <summary>
    /// The fields are checked in a fixed order and only the first gap is reported per run. For
    /// example, empty notices together with no SBOM reports "third-party notices".
    /// </summary>
    private static string? MissingField(DramenexExtComplianceMetaStore store)
    {
        if (string.IsNullOrEmpty(store.LicenseExpression)) return "license expression";
        if (store.LicenseFiles.Count == 0) return "license files";
        if (string.IsNullOrEmpty(store.Notices)) return "third-party notices";
        if (!store.HasSbom) return "SBOM";
        if (!store.HasDependencies) return "dependencies";
        if (string.IsNullOrEmpty(store.Source)) return "source";
        if (string.IsNullOrEmpty(store.Homepage)) return "homepage";
        if (string.IsNullOrEmpty(store.SupportStatus)) return "support status";
        if (string.IsNullOrEmpty(store.AgePolicy)) return "age policy";
        if (string.IsNullOrEmpty(store.ContentPolicy)) return "content policy";
        return null;
    }

    /// <summary>
    /// An approved license passes outright. Otherwise an exception must match the license, digest
    /// and version exactly. The package id is not compared.
    /// </summary>
    private static bool LicenseApproved(DramenexExtComplianceMetaStore store, string license, string? digest, string? version)
    {
        if (store.ApprovedLicenses.Contains(license))
        {
            return true;
        }

        return store.Exceptions.Any(item =>
            item.License == license
            && item.Digest == digest
            && item.Version == version);
    }

    /// <summary>
    /// An absent or empty value keeps the fallback. Values below 1 or non-numeric text return null,
    /// which declare reports as invalid_usage. For example, "3" gives 3, while "0" and "abc" give
    /// null. Any value of 1 or more is accepted, even one lower than the current version.
    /// </summary>
    private static int? ParsePolicyVersion(string? value, int fallback)
    {
        if (string.IsNullOrEmpty(value))
        {
            return fallback;
        }

        return int.TryParse(value, out var version) && version >= 1 ? version : null;
    }

    /// <summary>
    /// Only names in Mutating raise the counter that the rate-limit check in Execute reads.
    /// </summary>
    private static void Bump(DramenexExtComplianceMetaStore store, string command)
    {
        if (Mutating.Contains(command))
        {
            store.MutatingCount++;
        }
    }

    private static void RecordAudit(DramenexExtComplianceMetaStore store, JsonObject eventNode)
    {
        // Every event gets the deployment, liveHttp and productionMutation flags set to false
        // before it is stored.
        eventNode["deployment"] = false;
        eventNode["liveHttp"] = false;
        eventNode["productionMutation"] = false;
        store.Audit.Add(eventNode);
        // The audit log keeps the newest 64 events. One event is added per call, so one removal is
        // enough.
        if (store.Audit.Count > 64)
        {
            store.Audit.RemoveAt(0);
        }

        // audit.json is rewritten in full on each event. CloneArray makes parentless copies
        // because a JsonNode that already belongs to store.Audit cannot be added to a second
        // parent.
        store.Files[ComplianceMetaRoot("audit.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["events"] = CloneArray(store.Audit),
            ["immutable"] = true,
            ["liveHttp"] = false,
            ["productionMutation"] = false,
            ["retained"] = true
        }) + "\n";
    }

    /// <summary>
    /// Each command overwrites its own file under the prefix. channelBlocked is written as false
    /// because this is only called once a command has passed its checks.
    /// </summary>
    private static void WriteMetaTree(DramenexExtComplianceMetaStore store, string command)
    {
        var document = new JsonObject
        {
            ["channelBlocked"] = false,
            ["command"] = command,
            ["hardcodedUi"] = false,
            ["liveHttp"] = false,
            ["productionMutation"] = false,
            ["versionedPolicy"] = true
        };
        if (command == "validate")
        {
            document["consistent"] = true;
        }

        store.Files[ComplianceMetaRoot(command + ".json")] = DramenexExtCli.CanonicalJson(document) + "\n";
    }

    /// <summary>
    /// The whole policy is serialized on each write: the approved licenses, every exception record
    /// and the current policy version.
    /// </summary>
    private static void WritePolicyTree(DramenexExtComplianceMetaStore store)
    {
        var exceptions = new JsonArray();
        foreach (var item in store.Exceptions)
        {
            exceptions.Add(new JsonObject
            {
                ["digest"] = item.Digest,
                ["license"] = item.License,
                ["packageId"] = item.PackageId,
                ["version"] = item.Version,
                ["versioned"] = item.Versioned
            });
        }

        store.Files[ComplianceMetaRoot("policy.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["approvedLicenses"] = ToArray(store.ApprovedLicenses),
            ["exceptions"] = exceptions,
            ["hardcodedUi"] = false,
            ["liveHttp"] = false,
            ["productionMutation"] = false,
            ["version"] = store.PolicyVersion,
            ["versionedPolicy"] = true
        }) + "\n";
    }

    /// <summary>
    /// These are the fields shared by all success documents. The per-command builders add keys to
    /// the returned object or overwrite them.
    /// </summary>
    private static JsonObject CommonDocument(DramenexExtComplianceMetaStore store, ComplianceMetaPrepared prepared, string command)
    {
        return new JsonObject
        {
            ["caller"] = DefaultCaller,
            ["command"] = command,
            ["compose"] = ComposeView(prepared),
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["deployment"] = false,
            ["documentKind"] = "dramenex-ext-compliance-meta",
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["kind"] = "dramenex-ext-compliance-meta",
            ["library"] = "dramenex-ext-compliance-meta",
            ["liveHttp"] = false,
            ["ok"] = true,
            ["packageId"] = store.PackageId,
            ["portalMatrix"] = PortalMatrix,
            ["productionMutation"] = false,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["started"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix
        };
    }

    /// <summary>
    /// Checks are all true and channelBlocked is false because this builder is only reached after
    /// ComplianceDecision did not block.
    /// </summary>
    private static JsonObject ValidateDocument(DramenexExtComplianceMetaStore store, ComplianceMetaPrepared prepared, string channel)
    {
        var document = CommonDocument(store, prepared, "validate");
        document["artifact"] = new JsonObject
        {
            ["digest"] = store.Digest,
            ["homepage"] = store.Homepage,
            ["licenseExpression"] = store.LicenseExpression,
            ["licenseFiles"] = ToArray(store.LicenseFiles),
            ["notices"] = store.Notices,
            ["source"] = store.Source,
            ["supportStatus"] = store.SupportStatus,
            ["version"] = store.Version
        };
        document["channel"] = channel;
        document["channelBlocked"] = false;
        document["checks"] = ChecksView(true);
        document["consistent"] = true;
        document["liveHttp"] = false;
        document["paths"] = new JsonObject
        {
            ["root"] = Prefix,
            ["validate"] = ComplianceMetaRoot("validate.json")
        };
        return document;
    }

    /// <summary>
    /// The response reports the approved-license list and policy version after the declare update
    /// has been applied.
    /// </summary>
    private static JsonObject DeclareDocument(DramenexExtComplianceMetaStore store, ComplianceMetaPrepared prepared)
    {
        var document = CommonDocument(store, prepared, "declare");
        document["approvedLicenses"] = ToArray(store.ApprovedLicenses);
        document["hardcodedUi"] = false;
        document["paths"] = new JsonObject
        {
            ["policy"] = ComplianceMetaRoot("policy.json"),
            ["root"] = Prefix
        };
        document["policyVersion"] = store.PolicyVersion;
        document["versionedPolicy"] = true;
        return document;
    }

    /// <summary>
    /// The response echoes the digest and version of the record just stored, which may have come
    /// from store defaults rather than flags.
    /// </summary>
    private static JsonObject ExceptionDocument(DramenexExtComplianceMetaStore store, ComplianceMetaPrepared prepared, DramenexExtComplianceMetaExceptionRecord recorded)
    {
        var document = CommonDocument(store, prepared, "exception");
        document["digest"] = recorded.Digest;
        document["paths"] = new JsonObject
        {
            ["exception"] = ComplianceMetaRoot("exception.json"),
            ["root"] = Prefix
        };
        document["version"] = recorded.Version;
        document["versioned"] = true;
        return document;
    }

    /// <summary>
    /// The recorded flags are read from the store, so status reflects every earlier successful
    /// command on the same store. consistent mirrors Validated.
    /// </summary>
    private static JsonObject StatusDocument(DramenexExtComplianceMetaStore store, ComplianceMetaPrepared prepared)
    {
        var document = CommonDocument(store, prepared, "status");
        document["declare"] = new JsonObject
        {
            ["hardcodedUi"] = false,
            ["recorded"] = store.Declared,
            ["versionedPolicy"] = true
        };
        document["exception"] = new JsonObject
        {
            ["recorded"] = store.ExceptionRecorded,
            ["versioned"] = true
        };
        document["paths"] = new JsonObject
        {
            ["root"] = Prefix,
            ["status"] = ComplianceMetaRoot("status.json")
        };
        document["validate"] = new JsonObject
        {
            ["channelBlocked"] = false,
            ["consistent"] = store.Validated,
            ["liveHttp"] = false,
            ["recorded"] = store.Validated
        };
        return document;
    }

    /// <summary>
    /// The help document is built without preparation, so help works even when the nested finalize
    /// runs would fail. documentKind uses HelpKind while kind keeps the main kind.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtComplianceMetaStore store)
    {
        return new JsonObject
        {
            ["callers"] = ToArray(Callers),
            ["checks"] = ToArray(Checks),
            ["command"] = "help",
            ["commands"] = ToArray(Commands),
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["deployment"] = false,
            ["documentKind"] = HelpKind,
            ["exitCode"] = 0,
            ["flags"] = ToArray(AllowedFlags),
            ["hardcodedUi"] = false,
            ["kind"] = "dramenex-ext-compliance-meta",
            ["library"] = "dramenex-ext-compliance-meta",
            ["liveHttp"] = false,
            ["ok"] = true,
            ["paths"] = new JsonObject { ["root"] = Prefix },
            ["portalMatrix"] = PortalMatrix,
            ["productionMutation"] = false,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["started"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["versionedPolicy"] = true
        };
    }

    /// <summary>
    /// All ten checks receive the same value. The only call site passes true.
    /// </summary>
    private static JsonObject ChecksView(bool ok)
    {
        return new JsonObject
        {
            ["agePolicy"] = ok,
            ["contentPolicy"] = ok,
            ["dependencies"] = ok,
            ["homepage"] = ok,
            ["licenseExpression"] = ok,
            ["licenseFiles"] = ok,
            ["notices"] = ok,
            ["sbom"] = ok,
            ["source"] = ok,
            ["supportStatus"] = ok
        };
    }

    /// <summary>
    /// A null preparation, or a missing nested result, yields probes with ok=false and null code
    /// and exitCode.
    /// </summary>
    private static JsonObject ComposeView(ComplianceMetaPrepared? prepared)
    {
        return new JsonObject
        {
            [DefaultCaller] = new JsonObject
            {
                ["inspect"] = Probe(prepared?.ThinInspect),
                ["new"] = Probe(prepared?.ThinNew),
                ["profile"] = Probe(prepared?.ThinProfile)
            },
            ["finalize"] = new JsonObject
            {
                ["finalize"] = Probe(prepared?.Finalized),
                ["validate"] = Probe(prepared?.Validated)
            }
        };
    }

    /// <summary>
    /// exitCode is null only when there is no result. Otherwise it carries the nested exit code,
    /// including 0.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult? result)
    {
        return new JsonObject
        {
            ["code"] = JsonString(result?.Code),
            ["exitCode"] = result is null ? null : JsonValue.Create(result.ExitCode),
            ["ok"] = result?.Ok ?? false
        };
    }

    /// <summary>
    /// A failed parse still carries the FlagState gathered so far, so Deny can honor a --json that
    /// came before the failing token.
    /// </summary>
    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState FlagState,
        string? Command,
        string? Flag);

    /// <summary>
    /// This is a mutable struct that AssignFlag updates by ref. A repeated value flag keeps its
    /// last value. For example, "--license MIT --license ISC" ends with ISC.
    /// </summary>
    private struct FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public bool Missing;
        public bool Conflict;
        public bool Prohibited;
        public string? ContractVersion;
        public string? Id;
        public string? Project;
        public string? PackageId;
        public string? Publisher;
        public string? Version;
        public string? Digest;
        public string? Channel;
        public string? Caller;
        public string? License;
        public string? PolicyVersion;
    }

    /// <summary>
    /// Tokens are read left to right. Flags may appear before or after the command words, and the
    /// first problem stops parsing.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();
        for (var i = 0; i < argv.Length; i++)
        {
            var token = argv[i];
            // Everything after "--" is treated as positional without further flag or secret checks
            // here. Execute has already scanned the whole argv with ScanValues.
            if (token == "--")
            {
                positionals.AddRange(argv.Skip(i + 1));
                break;
            }

            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                // The token is split at the first '='. For example, "--license=MIT" gives the name
                // --license and the value MIT, while "--json=" gives an empty inline value, which
                // a boolean flag rejects as unknown_flag.
                var eq = token.IndexOf('=');
                var name = eq == -1 ? token : token[..eq];
                string? inline = eq == -1 ? null : token[(eq + 1)..];
                if (!LongFlags.TryGetValue(name, out var mapping))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                }

                if (mapping.Boolean)
                {
                    if (inline is not null)
                    {
                        return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                    }

                    AssignFlag(ref flags, mapping.Key, boolean: true, value: null);
                }
                else
                {
                    string? value = inline;
                    if (value is null)
                    {
                        // A value flag at the end of argv has no value and fails with
                        // invalid_usage.
                        if (i + 1 >= argv.Length)
                        {
                            value = null;
                        }
                        else
                        {
                            value = argv[++i];
                        }
                    }

                    // Values that start with '-' are refused, so "--license --json" and
                    // "--policy-version=-1" both fail here as invalid_usage.
                    if (value is null || value.StartsWith('-'))
                    {
                        return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals), null);
                    }

                    // Each flag value is scanned on its own. A hit is reported with the /flags
                    // pointer rather than /argv.
                    var secret = ScanText(value);
                    if (secret is not null)
                    {
                        return Fail(secret, "/flags", flags, CommandFrom(positionals), null);
                    }

                    AssignFlag(ref flags, mapping.Key, boolean: false, value: value);
                }

                continue;
            }

            // Two-character tokens such as "-j" are looked up as short flags. Longer bundles such
            // as "-jq", and a lone "-", fall through to the next check and are rejected as
            // unknown_flag without being echoed.
            if (token.StartsWith('-') && token.Length == 2)
            {
                if (!ShortFlags.TryGetValue(token, out var shortKey))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(token) ? token : null);
                }

                AssignFlag(ref flags, shortKey, boolean: true, value: null);
                continue;
            }

            if (token.StartsWith('-'))
            {
                return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals));
            }

            // Bare positional tokens are scanned before they are kept as command words.
            var secretValue = ScanText(token);
            if (secretValue is not null)
            {
                return Fail(secretValue, "/argv", flags, CommandFrom(positionals));
            }

            positionals.Add(token);
        }

        // An optional "compliance-meta" word may come before the command. For example,
        // "compliance-meta status" gives status, "compliance-meta" alone gives help, and any extra
        // positional word gives invalid_usage.
        var command = positionals.Count > 0 ? positionals[0] : null;
        if (command == "compliance-meta")
        {
            if (positionals.Count > 2)
            {
                return Fail("invalid_usage", "/argv", flags, command);
            }

            command = positionals.Count > 1 ? positionals[1] : "help";
        }
        else if (positionals.Count > 1)
        {
            return Fail("invalid_usage", "/argv", flags, command);
        }

        // A null command is allowed and becomes help in Execute. An unknown name is echoed back
        // only when it matches SafeCommand.
        if (command is not null && !KnownCommands.Contains(command))
        {
            return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null);
        }

        return new Parsed { Ok = true, FlagState = flags, Command = command };
    }

    /// <summary>
    /// This is a best-effort command name for diagnostics raised mid-parse, using the same
    /// "compliance-meta" prefix rule as the final resolution.
    /// </summary>
    private static string? CommandFrom(List<string> positionals)
    {
        return positionals.Count > 0 && positionals[0] == "compliance-meta"
            ? (positionals.Count > 1 ? positionals[1] : null)
            : positionals.FirstOrDefault();
    }

    private static void AssignFlag(ref FlagState flags, string key, bool boolean, string? value)
    {
        // Boolean keys set their field to true and value keys store the given text. An
        // unrecognized key is silently ignored.
        switch (key)
        {
            case "help": flags.Help = true; break;
            case "json": flags.Json = true; break;
            case "quiet": flags.Quiet = true; break;
            case "verbose": flags.Verbose = true; break;
            case "telemetry": flags.Telemetry = true; break;
            case "noTelemetry": flags.NoTelemetry = true; break;
            case "missing": flags.Missing = true; break;
            case "conflict": flags.Conflict = true; break;
            case "prohibited": flags.Prohibited = true; break;
            case "contractVersion": flags.ContractVersion = value; break;
            case "id": flags.Id = value; break;
            case "project": flags.Project = value; break;
            case "packageId": flags.PackageId = value; break;
            case "publisher": flags.Publisher = value; break;
            case "version": flags.Version = value; break;
            case "digest": flags.Digest = value; break;
            case "channel": flags.Channel = value; break;
            case "caller": flags.Caller = value; break;
            case "license": flags.License = value; break;
            case "policyVersion": flags.PolicyVersion = value; break;
            default: break;
        }
    }

    private static Parsed Fail(string code, string pointer, FlagState flags, string? command, string? flag = null) =>
        new()
        {
            Ok = false,
            Code = code,
            Pointer = pointer,
            FlagState = flags,
            Command = command,
            Flag = flag
        };

    /// <summary>
    /// Succeed renders a success result: JSON mode prints the canonical document, otherwise quiet
    /// prints nothing and the human line is used, and the outcome goes through Seal.
    /// </summary>
    private static DramenexExtCliResult Succeed(DramenexExtComplianceMetaStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        var json = DramenexExtCli.CanonicalJson(document);
        // The text is reparsed and the root cloned, so the element stays valid after the
        // JsonDocument is disposed at the end of this method.
        using var clone = JsonDocument.Parse(json);
        var element = clone.RootElement.Clone();
        var jsonMode = flags.Json;
        // JSON mode wins over --quiet. --quiet suppresses only the human text.
        var stdout = jsonMode ? json + "\n" : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
        {
            stdout += "\n";
        }

        // The verbose line goes to stderr only outside JSON and quiet mode. Execute has already
        // rejected quiet and verbose together.
        var stderr = !jsonMode && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
            : "";
        var result = new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, element, jsonMode, null, store.Storage, element);
        return Seal(result, store);
    }

    private static DramenexExtCliResult Deny(
        DramenexExtComplianceMetaStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null,
        bool channelBlocked = false,
        string? channel = null,
        string? error = null)
    {
        // Codes missing from both exit-code tables get exit code 1.
        var exit = ExitCodeFor(code);
        string status;
        // Only cancellation gets its own status, and every other code reports "failed". In JSON
        // mode the diagnostic goes to stdout, otherwise only "dramenex-ext: <code>" goes to
        // stderr.
        if (code == "cancelled")
        {
            status = "cancelled";
        }
        else
        {
            status = "failed";
        }

        var document = new JsonObject
        {
            ["bytesMutated"] = false,
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["deployment"] = false,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = exit,
            ["flag"] = JsonString(flag),
            ["library"] = "dramenex-ext-compliance-meta",
            ["liveHttp"] = false,
            ["ok"] = false,
            ["pointer"] = pointer,
            ["portalMatrix"] = PortalMatrix,
            ["productionMutation"] = false,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["started"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store)
        };
        // Blocked-channel fields are added when requested or for metadata_blocked, falling back to
        // DefaultChannel and a generic error text.
        if (channelBlocked || code == "metadata_blocked")
        {
            document["channel"] = channel ?? DefaultChannel;
            document["channelBlocked"] = true;
            document["error"] = error ?? "compliance metadata blocked the channel";
        }

        var json = DramenexExtCli.CanonicalJson(document);
        using var clone = JsonDocument.Parse(json);
        var element = clone.RootElement.Clone();
        // In JSON mode the diagnostic goes to stdout, in text mode only the code goes to stderr.
        var human = jsonMode ? json + "\n" : "";
        var stderr = jsonMode ? "" : "dramenex-ext: " + code + "\n";
        var result = new DramenexExtCliResult(false, status, code, exit, command, human, stderr, element, jsonMode, pointer, store.Storage, element);
        return Seal(result, store);
    }

    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtComplianceMetaStore store)
    {
        // The check covers stdout, stderr and the canonical JSON body together, plus the library's
        // own checks on the text and on the result object.
        var body = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(body) || DramenexExtCli.GuestViewExposesSensitiveMaterial(result) || ScanText(body) is not null)
        {
            // The replacement diagnostic carries no command or flag, so none of the rejected
            // result's input text is repeated in it.
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        }

        return result;
    }

    /// <summary>
    /// enabled and optIn both mirror the store's opt-in flag.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtComplianceMetaStore store) =>
        new() { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn };

    /// <summary>
    /// Only the exact tokens --json and -j count, so "--json=x" is not treated as JSON mode here.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string?> argv) =>
        argv.Any(item => item is "--json" or "-j");

    /// <summary>
    /// The first value that hits decides the code. A null value is scanned as an empty string.
    /// </summary>
    private static string? ScanValues(IEnumerable<string?> values)
    {
        foreach (var item in values)
        {
            var found = ScanText(item ?? "");
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    private static string? ScanText(string? value)
    {
        // The checks run in a fixed order: secrets, then private tokens, then host paths, then key
        // markers. A value that is both secret-like and path-like reports secret_in_cli. Empty
        // text never hits.
        if (string.IsNullOrEmpty(value)) return null;
        if (value.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(value)) return "secret_in_cli";
        if (value.Contains(PrivateTokenCanary, StringComparison.Ordinal) || PrivateToken.IsMatch(value)) return "private_token_forbidden";
        if (value.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(value)) return "host_path_forbidden";
        if (ContainsPrivateKeyMaterial(value)) return "secret_in_cli";
        return null;
    }

    private static bool ContainsPrivateKeyMaterial(string value) =>
        PrivateMarkers.Any(marker => value.Contains(marker, StringComparison.Ordinal));

    private static bool LooksLikeHostPath(string value)
    {
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return false;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        return HostPath.IsMatch(value) || Regex.IsMatch(value, "^[A-Za-z]:\\\\");
    }

    /// <summary>
    /// Local codes take precedence over the shared DramenexExtCli table.
    /// </summary>
    private static int ExitCodeFor(string code) =>
        ExitCodes.TryGetValue(code, out var value) ? value : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);

    /// <summary>
    /// ToArray copies the strings into a new JsonArray in enumeration order.
    /// </summary>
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
    /// Each object is round-tripped through JSON text, producing copies with no parent that can be
    /// attached to a new array.
    /// </summary>
    private static JsonArray CloneArray(IEnumerable<JsonObject> values)
    {
        var array = new JsonArray();
        foreach (var value in values)
        {
            array.Add(JsonNode.Parse(value.ToJsonString()));
        }

        return array;
    }

    /// <summary>
    /// A null value becomes a JSON null rather than an empty string.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// Raise the rate limit of the store and of its nested finalize, auth and upload stores.
    /// </summary>
    internal static void RaiseNestedRateLimits(DramenexExtComplianceMetaStore store, int limit = NestedRateLimit)
    {
        // All five levels receive the same limit, which is 256 unless a value is given.
        store.RateLimit = limit;
        store.Finalize.RateLimit = limit;
        store.Finalize.Auth.RateLimit = limit;
        store.Finalize.Upload.RateLimit = limit;
        store.Finalize.Upload.Auth.RateLimit = limit;
    }

    /// <summary>
    /// When Ok is false, Result holds the diagnostic to return. When Ok is true, the remaining
    /// properties hold the nested finalize and thin CLI results that ComposeView reports.
    /// </summary>
    internal sealed class ComplianceMetaPrepared
    {
        public bool Ok { get; set; }
        public DramenexExtCliResult? Result { get; set; }
        public DramenexExtCliResult? Finalized { get; set; }
        public DramenexExtCliResult? ThinInspect { get; set; }
        public DramenexExtCliResult? ThinNew { get; set; }
        public DramenexExtCliResult? ThinProfile { get; set; }
        public DramenexExtCliResult? Validated { get; set; }
    }
}
