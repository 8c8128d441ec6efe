/*
 * Runs the release-update command line entirely in memory. Each argument list is scanned for
 * sensitive values, then checked for cancellation and storage, parsed, validated and sent to diff,
 * consent, update, activate or rollback. Every command first calls EnsurePrepared, which drives
 * the trust, index, finalize and thin CLI runners against the store's sub-stores, builds a prior
 * and a candidate release snapshot with their diffs, and caches that plan on the store. Mutating
 * commands move the store's digest pointers, count toward the store's rate limit, write canonical
 * JSON files under the prefix tree and append audit events. Each result comes from Succeed or Deny
 * and passes through Seal, and all state lives in the store that is passed in, so calls that share
 * a store see each other's effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Stateless apart from its read-only tables; every piece of mutable state is reached through the
/// DramenexExtReleaseUpdateStore argument.
/// </summary>
public static class DramenexExtReleaseUpdate
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-release-update";
    public const string HelpKind = "dramenex-ext-release-update-help";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText matches these three values by ordinal substring, so any argument or rendered output
    /// containing one of them is refused before or after a command runs.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex5007canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex5007private";
    /// <summary>
    /// ReleaseUpdateRoot joins relative paths onto this prefix to form every Files key this class
    /// writes, and LooksLikeHostPath exempts values that start with this scheme.
    /// </summary>
    public const string Prefix = "dramenex-ext://release-update/";
    public const string DocumentKind = "dramenex-ext-release-update";
    public const string DefaultPackage = "dev.example.notes";
    public const string DefaultVersion = "1.0.0";
    public const string DefaultNextVersion = "1.1.0";
    public const string DefaultMajorVersion = "2.0.0";
    public const string DefaultCaller = "cli";
    public const string DefaultChannel = "stable";
    public const string DefaultPublisher = "dev.example";
    public const string ExpandedPublisher = "dev.other";
    /// <summary>
    /// Caps only the length of the store's Invocations log in Run; the limit on mutating commands
    /// is the separate store.RateLimit value checked in Execute.
    /// </summary>
    public const int RateLimit = 32;
    public const string PortalMatrix = "not-in-this-repo";
    /// <summary>
    /// Mixed into the hashed text in MintCandidateDigest, so a different value would change every
    /// candidate digest.
    /// </summary>
    public const string UpdateSalt = "dramenex-ext-release-update";
    public const string Library = "dramenex-ext-release-update";

    /// <summary>
    /// The order here drives both the help rows and the "commands" array in the help document;
    /// KnownCommands is built from the same list.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[]
    {
        "activate",
        "consent",
        "diff",
        "help",
        "rollback",
        "update"
    };

    /// <summary>
    /// Only published in the help document; parsing actually accepts whatever LongFlags and
    /// ShortFlags define.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags = new[]
    {
        "--caller",
        "--channel",
        "--consent",
        "--contract-version",
        "--digest",
        "--fail-update",
        "--help",
        "--id",
        "--json",
        "--major-contract-expansion",
        "--no-telemetry",
        "--package-id",
        "--permission-expansion",
        "--project",
        "--publisher",
        "--publisher-expansion",
        "--quiet",
        "--telemetry",
        "--verbose",
        "--version"
    };

    public static readonly IReadOnlyList<string> Callers = new[]
    {
        "batch",
        "cli",
        "community",
        "host",
        "portal"
    };

    /// <summary>
    /// Usage and policy denials share exit code 2, contract and storage problems use 3, sensitive
    /// material uses 4, and cancellation uses 130. ExitCodeFor consults this table first.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["permission_expansion"] = 2,
        ["publisher_expansion"] = 2,
        ["major_contract_expansion"] = 2,
        ["update_failed"] = 2,
        ["channel_redirect"] = 2,
        ["nothing_to_rollback"] = 2,
        ["invalid_channel"] = 2,
        ["invalid_digest"] = 2,
        ["rate_limited"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130
    };

    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownCallers = new(Callers, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownChannels = new(DramenexExtCatalogIndex.Channels, StringComparer.Ordinal);
    /// <summary>
    /// Only these commands are gated by the rate limit and counted by Bump; diff and help are never
    /// counted.
    /// </summary>
    private static readonly HashSet<string> Mutating = new(new[] { "activate", "consent", "rollback", "update" }, StringComparer.Ordinal);

    /// <summary>
    /// SafeFlag, SafeShort and SafeCommand only decide whether an offending flag or command name is
    /// echoed back in a diagnostic; a value that does not match is reported as null.
    /// </summary>
    private static readonly Regex SafeFlag = new(@"^--[a-z][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex SafeShort = new(@"^-[A-Za-z]$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex SafeCommand = new(@"^[a-z][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Case-insensitive. It matches drive-letter roots, UNC prefixes, file URLs and a leading
    /// tilde, plus common Unix roots at the start, and Users or .dramenex segments anywhere. For
    /// example "/tmp/x" matches, but "/tmpfoo" does not, because the root must be followed by a
    /// slash or the end of the string.
    /// </summary>
    private static readonly Regex HostPath = new(@"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex PrivateToken = new(@"ntcmd_|github_pat_|bearer\s+", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex SecretMaterial = new(@"sk_live_|sk_test_", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Checked by ContainsPrivateKeyMaterial with case-sensitive ordinal substring tests.
    /// </summary>
    private static readonly string[] PrivateMarkers =
    {
        "BEGIN PRIVATE KEY",
        "BEGIN OPENSSH PRIVATE",
        "BEGIN EC PRIVATE",
        "302e020100300506032b6570"
    };

    /// <summary>
    /// Fixed prior and expanded sets; EnsurePrepared gives the candidate the expanded permissions,
    /// cells and exports only when --permission-expansion is set.
    /// </summary>
    private static readonly string[] PriorPermissions = { "fs.read" };
    private static readonly string[] ExpandedPermissions = { "fs.read", "network.fetch" };
    private static readonly string[] PriorCells = { "cell.notes" };
    private static readonly string[] ExpandedCells = { "cell.notes", "cell.network" };
    private static readonly string[] PriorWitExports = { "run" };
    private static readonly string[] ExpandedWitExports = { "fetch", "run" };

    /// <summary>
    /// A Boolean entry takes no value, so "--json=1" is rejected as unknown_flag. A value entry
    /// accepts either "--name=value" or the next argument. Key is the FlagState field name passed
    /// to AssignFlag.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--consent"] = ("consent", true),
        ["--fail-update"] = ("failUpdate", true),
        ["--permission-expansion"] = ("permissionExpansion", true),
        ["--publisher-expansion"] = ("publisherExpansion", true),
        ["--major-contract-expansion"] = ("majorContractExpansion", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--id"] = ("id", false),
        ["--project"] = ("project", false),
        ["--package-id"] = ("packageId", false),
        ["--publisher"] = ("publisher", false),
        ["--version"] = ("version", false),
        ["--digest"] = ("digest", false),
        ["--channel"] = ("channel", false),
        ["--caller"] = ("caller", false)
    };

    /// <summary>
    /// Only four Boolean aliases exist; no value flag has a short form.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose"
    };

    /// <summary>
    /// RenderHelp indexes this table directly for every name in Commands, so each command needs an
    /// entry or rendering throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["activate"] = "Atomically activate a consented update and drain the prior version",
        ["consent"] = "Record explicit re-consent; authority expansion cannot auto-activate",
        ["diff"] = "Record channel/digest availability plus manifest/WIT/config/permission/publisher/cell diffs",
        ["help"] = "Show this help",
        ["rollback"] = "Roll back to an exact digest; channel cannot redirect",
        ["update"] = "Stage health/conformance then atomically activate after consent when required"
    };

    public static DramenexExtReleaseUpdateStore CreateStore(string? storage = null) => new(storage);

    /// <summary>
    /// Leading slashes are trimmed, so "audit.json" and "/audit.json" produce the same key, and an
    /// empty argument yields the prefix itself.
    /// </summary>
    public static string ReleaseUpdateRoot(string relative = "") => Prefix + relative.TrimStart('/');

    public static string RenderHelp()
    {
        // Each name is padded to 12 characters before its description; for example "diff" becomes
        // "diff" plus eight spaces.
        var rows = string.Join('\n', Commands.Select(name => $"  {name.PadRight(12)}{CommandHelp[name]}"));
        return
            "dramenex-ext release-update - update immutable extension releases without silent authority expansion" + "\n\n" +
            "Usage:" + "\n" +
            "  dramenex-ext release-update <command> [options]" + "\n" +
            "  dramenex-ext diff --json" + "\n" +
            "  dramenex-ext update --json" + "\n" +
            "  dramenex-ext rollback --json --digest <sha256:...>" + "\n\n" +
            "Commands:" + "\n" +
            rows + "\n\n" +
            "Permission/publisher/major-contract expansion cannot auto-activate." + "\n" +
            "Failed update retains the healthy prior version. Rollback is digest-exact." + "\n" +
            "liveHttp=false. portal=not-in-this-repo. No deployment." + "\n" +
            "40-01 new/inspect/profile stay unknown_command." + "\n";
    }

    /// <summary>
    /// Builds a fresh store for each call, so nothing carries over between calls made through this
    /// overload.
    /// </summary>
    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null) =>
        Run(CreateStore(storage), argv, cancelled, contractVersion);

    /// <summary>
    /// Null arguments become empty strings before execution. Every outcome, denials included, is
    /// appended to the invocation log, which is trimmed from the front so that it keeps at most
    /// RateLimit (32) entries.
    /// </summary>
    public static DramenexExtCliResult Run(
        DramenexExtReleaseUpdateStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        var values = argv.Select(item => item ?? "").ToArray();
        var result = Execute(store, values, cancelled, contractVersion);
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        if (store.Invocations.Count > RateLimit)
        {
            store.Invocations.RemoveAt(0);
        }

        return result;
    }

    /// <summary>
    /// Replays a fixture document on a store (a fresh one if none is given) and compares only the
    /// expectation keys that are present. A value of the wrong JSON kind makes GetBoolean, GetInt32
    /// or GetString throw rather than count as a mismatch.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Ok) EvaluateFixture(
        JsonElement document,
        DramenexExtReleaseUpdateStore? store = null)
    {
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var okExpected) && result.Ok != okExpected.GetBoolean())
            {
                mismatches.Add("ok");
            }

            if (expected.TryGetProperty("code", out var codeExpected))
            {
                // An explicit null, like an undefined value, means the result's Code is expected
                // to be null.
                var expectedCode = codeExpected.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : codeExpected.GetString();
                if (result.Code != expectedCode)
                {
                    mismatches.Add("code");
                }
            }

            if (expected.TryGetProperty("exitCode", out var exitExpected) && result.ExitCode != exitExpected.GetInt32())
            {
                mismatches.Add("exitCode");
            }

            if (expected.TryGetProperty("command", out var commandExpected) && result.Command != commandExpected.GetString())
            {
                mismatches.Add("command");
            }

            if (expected.TryGetProperty("status", out var statusExpected) && result.Status != statusExpected.GetString())
            {
                mismatches.Add("status");
            }

            // Stays false when there is no "json" expectation, so stdout is then compared
            // strictly. When the JSON does match canonically, a differing stdout is tolerated.
            var jsonMatches = false;
            if (expected.TryGetProperty("json", out var jsonExpected))
            {
                var actual = result.Json;
                // Both sides pass through CanonicalJson, so the comparison does not depend on how
                // the two texts were formatted.
                jsonMatches = DramenexExtCli.CanonicalJson(JsonNode.Parse(actual.GetRawText())) == DramenexExtCli.CanonicalJson(JsonNode.Parse(jsonExpected.GetRawText()));
                if (!jsonMatches)
                {
                    mismatches.Add("json");
                }
            }

            if (expected.TryGetProperty("stdout", out var stdoutExpected) && result.Stdout != stdoutExpected.GetString() && !jsonMatches)
            {
                mismatches.Add("stdout");
            }
        }

        return (result, mismatches, mismatches.Count == 0);
    }

    /// <summary>
    /// A "commands" array is applied element by element, recursively, to the same store, and the
    /// last result is returned. An empty array yields an invalid_usage denial. Any seed or argv
    /// beside a "commands" array is ignored because this branch returns first.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtReleaseUpdateStore store)
    {
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var command in commands.EnumerateArray())
            {
                last = ApplyDocument(command, store);
            }

            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("seed", out var seed) && seed.ValueKind == JsonValueKind.Object)
        {
            if (seed.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
            {
                foreach (var file in files.EnumerateObject())
                {
                    // Seeded files overwrite existing keys; a JSON null becomes an empty string,
                    // while a non-string value throws from GetString.
                    store.Files[file.Name] = file.Value.GetString() ?? "";
                }
            }

            if (seed.TryGetProperty("rateLimit", out var rateLimit) && rateLimit.ValueKind == JsonValueKind.Number)
            {
                // Replaces the store's mutating-command limit that Execute checks; the
                // invocation-log cap stays at the constant.
                store.RateLimit = rateLimit.GetInt32();
            }
        }

        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvElement) && argvElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in argvElement.EnumerateArray())
            {
                argv.Add(item.GetString() ?? "");
            }
        }

        // Only a literal JSON true cancels; strings such as "true" do not.
        var cancelled = document.ValueKind == JsonValueKind.Object && document.TryGetProperty("cancelled", out var cancelElement) && cancelElement.ValueKind == JsonValueKind.True;
        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var cvElement))
        {
            // A number becomes an int and anything else goes through GetString; Execute later
            // accepts either only when its text parses to ContractVersion.
            contractVersion = cvElement.ValueKind == JsonValueKind.Number ? cvElement.GetInt32() : cvElement.GetString();
        }

        return Run(store, argv, cancelled, contractVersion);
    }

    /// <summary>
    /// The gate order matters. The raw scan runs before cancellation so that sensitive values are
    /// always reported as such, and JSON mode is detected from the raw argv because parsing has not
    /// happened yet. Parsing, flag conflicts, contract version, caller and channel follow, then
    /// help, the rate limit and dispatch.
    /// </summary>
    private static DramenexExtCliResult Execute(DramenexExtReleaseUpdateStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        var valueScan = ScanValues(argv);
        if (valueScan is not null)
        {
            return Deny(store, valueScan, "/argv", ArgvIncludesJson(argv));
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
            // FlagState holds only the flags seen before the failing argument. So "bogus --json"
            // fails after the loop with json mode on, but "--bad --json" fails at the first
            // argument and gets human output.
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);
        }

        var flags = parsed.FlagState;
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        }

        // The telemetry choice is stored even when a later gate denies the command. If both flags
        // are given, --no-telemetry wins because it is applied second.
        if (flags.Telemetry)
        {
            store.TelemetryOptIn = true;
        }

        if (flags.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }

        // The --contract-version flag takes precedence over the parameter. Any value whose text
        // parses to 1 passes, so "1", "01" and the int 1 are accepted, while "1.0" and "2" are
        // denied.
        var version = flags.ContractVersion ?? contractVersion;
        if (version is not null && !(int.TryParse(version.ToString(), out var numeric) && numeric == ContractVersion))
        {
            return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        }

        if (!string.IsNullOrEmpty(flags.Caller) && !KnownCallers.Contains(flags.Caller))
        {
            return Deny(store, "invalid_usage", "/caller", flags.Json, parsed.Command);
        }

        if (!string.IsNullOrEmpty(flags.Channel) && !KnownChannels.Contains(flags.Channel))
        {
            return Deny(store, "invalid_channel", "/channel", flags.Json, parsed.Command);
        }

        // With no positional command (for example an empty argv), the request falls through to
        // help, which never prepares a plan.
        var command = parsed.Command ?? "help";
        if (flags.Help || command == "help")
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        }

        // Checked before any preparation. The counter only grows through Bump after a mutating
        // command succeeds, so denied attempts do not consume the limit.
        if (Mutating.Contains(command) && store.MutatingCount >= store.RateLimit)
        {
            return Deny(store, "rate_limited", "/rate", flags.Json, command);
        }

        return command switch
        {
            "diff" => RunDiff(store, flags),
            "consent" => RunConsent(store, flags),
            "update" => RunUpdate(store, flags),
            "activate" => RunActivate(store, flags),
            "rollback" => RunRollback(store, flags),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, command)
        };
    }

    /// <summary>
    /// Diff does not check for expansion or count toward the rate limit, but it does write its diff
    /// file and an audit event.
    /// </summary>
    private static DramenexExtCliResult RunDiff(DramenexExtReleaseUpdateStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "diff");
        if (!prepared.Ok)
        {
            return prepared.Result!;
        }

        WriteDiffTree(store, prepared);
        RecordAudit(store, new JsonObject
        {
            ["command"] = "diff",
            ["digest"] = prepared.Candidate.Digest,
            ["from"] = prepared.Prior.Digest,
            ["to"] = prepared.Candidate.Digest
        });
        return Succeed(
            store,
            flags,
            DiffDocument(store, prepared),
            $"dramenex-ext release-update: diff installed={prepared.Prior.Digest} available={prepared.Candidate.Digest} liveHttp=false autoActivate=false\n",
            "diff");
    }

    /// <summary>
    /// The expansion check runs here as well. On a plan that expands authority, "consent" without
    /// --consent is denied unless a covering consent is already stored.
    /// </summary>
    private static DramenexExtCliResult RunConsent(DramenexExtReleaseUpdateStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "consent");
        if (!prepared.Ok)
        {
            return prepared.Result!;
        }

        var deny = DenyExpansionIfNeeded(store, flags, prepared, "consent");
        if (deny is not null)
        {
            return deny;
        }

        // Records consent before counting and writing, so the consent file and the audit event
        // reflect the stored record.
        RememberConsent(store, prepared, flags);
        Bump(store, "consent");
        WriteConsentTree(store, prepared);
        RecordAudit(store, new JsonObject
        {
            ["command"] = "consent",
            ["consented"] = true,
            ["digest"] = prepared.Candidate.Digest,
            ["explicit"] = true
        });
        return Succeed(store, flags, ConsentDocument(store, prepared), "dramenex-ext release-update: consent explicit=true autoActivate=false\n", "consent");
    }

    /// <summary>
    /// Consent given through --consent is recorded before the failure check and is not part of the
    /// activation snapshot, so it survives a failed update.
    /// </summary>
    private static DramenexExtCliResult RunUpdate(DramenexExtReleaseUpdateStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "update");
        if (!prepared.Ok)
        {
            return prepared.Result!;
        }

        var deny = DenyExpansionIfNeeded(store, flags, prepared, "update");
        if (deny is not null)
        {
            return deny;
        }

        if (flags.Consent)
        {
            RememberConsent(store, prepared, flags);
        }

        // Taken before StageHealth so that a simulated failure can restore the pointers, history
        // and staged record exactly as they were.
        var snapshot = SnapshotActivation(store);
        StageHealth(store, prepared);
        if (flags.FailUpdate)
        {
            // Consents, releases, files and the mutating counter are not part of the snapshot and
            // keep any changes made before this point.
            RestoreActivation(store, snapshot);
            return Deny(store, "update_failed", "/update", flags.Json, "update", autoActivate: false, priorRetained: true, authoritativeDigest: snapshot.AuthoritativeDigest ?? prepared.Prior.Digest);
        }

        // When the candidate is already authoritative, changed is false and the pointers stay put,
        // but the counter, activation file and audit event are still written.
        var changed = ActivateCandidate(store, prepared);
        Bump(store, "update");
        WriteActivationTree(store, prepared);
        RecordAudit(store, new JsonObject
        {
            ["atomic"] = true,
            ["command"] = "update",
            ["digest"] = prepared.Candidate.Digest,
            ["drained"] = JsonString(store.DrainedDigest),
            ["from"] = prepared.Prior.Digest,
            ["to"] = prepared.Candidate.Digest
        });
        return Succeed(
            store,
            flags,
            UpdateDocument(store, prepared, flags, changed),
            $"dramenex-ext release-update: updated {prepared.Candidate.Digest} atomic=true drained=true priorRetained=false\n",
            "update");
    }

    /// <summary>
    /// Unlike update, the failure check comes before staging, so a failing activate leaves the
    /// staged record and pointers untouched without needing a snapshot.
    /// </summary>
    private static DramenexExtCliResult RunActivate(DramenexExtReleaseUpdateStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "activate");
        if (!prepared.Ok)
        {
            return prepared.Result!;
        }

        var deny = DenyExpansionIfNeeded(store, flags, prepared, "activate");
        if (deny is not null)
        {
            return deny;
        }

        if (flags.Consent)
        {
            RememberConsent(store, prepared, flags);
        }

        if (flags.FailUpdate)
        {
            return Deny(store, "update_failed", "/activate", flags.Json, "activate", autoActivate: false, priorRetained: true, authoritativeDigest: store.AuthoritativeDigest ?? prepared.Prior.Digest);
        }

        StageHealth(store, prepared);
        var changed = ActivateCandidate(store, prepared);
        Bump(store, "activate");
        WriteActivationTree(store, prepared);
        RecordAudit(store, new JsonObject
        {
            ["atomic"] = true,
            ["command"] = "activate",
            ["digest"] = prepared.Candidate.Digest,
            ["drained"] = JsonString(store.DrainedDigest),
            ["from"] = prepared.Prior.Digest,
            ["to"] = prepared.Candidate.Digest
        });
        return Succeed(
            store,
            flags,
            ActivateDocument(store, prepared, changed),
            $"dramenex-ext release-update: activated {prepared.Candidate.Digest} atomic=true drained=true autoActivate=false\n",
            "activate");
    }

    /// <summary>
    /// The target is --digest if given, otherwise the stored prior digest, otherwise the plan's
    /// prior. Rollback requires that some update, activate or rollback has already set
    /// LastActivatedDigest, so a first-ever rollback is denied with nothing_to_rollback.
    /// </summary>
    private static DramenexExtCliResult RunRollback(DramenexExtReleaseUpdateStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "rollback");
        if (!prepared.Ok)
        {
            return prepared.Result!;
        }

        var target = flags.Digest ?? store.PriorDigest ?? prepared.Prior.Digest;
        if (string.IsNullOrEmpty(target) || store.LastActivatedDigest is null)
        {
            return Deny(store, "nothing_to_rollback", "/rollback", flags.Json, "rollback", autoActivate: false, priorRetained: true, authoritativeDigest: store.AuthoritativeDigest ?? prepared.Prior.Digest);
        }

        // KnownDigest also requires the digest to be in History, so a candidate that was prepared
        // but never activated cannot be a rollback target.
        if (!KnownDigest(store, target))
        {
            return Deny(store, "invalid_digest", "/digest", flags.Json, "rollback", autoActivate: false, priorRetained: true, authoritativeDigest: store.AuthoritativeDigest);
        }

        // A named channel must already point at exactly the target digest. EnsurePrepared moves
        // the channel to the candidate, so rolling back to the older digest with --channel is
        // refused as channel_redirect.
        if (!string.IsNullOrEmpty(flags.Channel))
        {
            store.ChannelPointers.TryGetValue(flags.Channel, out var channelDigest);
            if (!string.Equals(channelDigest, target, StringComparison.Ordinal))
            {
                return Deny(store, "channel_redirect", "/channel", flags.Json, "rollback", autoActivate: false, priorRetained: true, authoritativeDigest: store.AuthoritativeDigest);
            }
        }

        var from = store.AuthoritativeDigest;
        // Worked example: after an update from A to B, the authoritative digest is B and the prior
        // is A. A rollback without --digest targets A, so B becomes both drained and prior, and A
        // becomes authoritative. If the target equals the current authoritative digest, drained
        // and prior are left unchanged.
        store.DrainedDigest = from is not null && from != target ? from : store.DrainedDigest;
        store.AuthoritativeDigest = target;
        store.LastActivatedDigest = target;
        store.PriorDigest = from is not null && from != target ? from : store.PriorDigest;
        RememberHistory(store, target);
        Bump(store, "rollback");
        WriteRollbackTree(store, target);
        RecordAudit(store, new JsonObject
        {
            ["command"] = "rollback",
            ["digest"] = target,
            ["exactDigest"] = true,
            ["from"] = JsonString(from),
            ["pointerExact"] = true,
            ["to"] = target
        });
        return Succeed(
            store,
            flags,
            RollbackDocument(store, prepared, target, from),
            $"dramenex-ext release-update: rolled back to {target} exactDigest=true channelRedirect=false\n",
            "rollback");
    }

    /// <summary>
    /// Reuses the cached plan when SameTarget holds. Otherwise it runs verify, install, publish,
    /// channel, validate and finalize in order, and the first failure becomes the returned denial
    /// without caching anything. Sub-store state changed by earlier steps is kept even when a later
    /// step fails.
    /// </summary>
    private static UpdatePlan EnsurePrepared(DramenexExtReleaseUpdateStore store, FlagState flags, string command)
    {
        if (store.Prepared is { } existing && SameTarget(existing, flags))
        {
            return existing;
        }

        var trustVerify = DramenexExtHostTrust.Run(store.Trust, new[] { "--json", "verify" });
        if (!trustVerify.Ok)
        {
            return FailPrepare(store, trustVerify, "/trust/verify", flags, command);
        }

        var trustInstall = DramenexExtHostTrust.Run(store.Trust, new[] { "--json", "install" });
        if (!trustInstall.Ok)
        {
            return FailPrepare(store, trustInstall, "/trust/install", flags, command);
        }

        var publish = DramenexExtCatalogIndex.Run(store.Index, WithPackageFlags(new[] { "--json", "publish" }, flags));
        if (!publish.Ok)
        {
            return FailPrepare(store, publish, "/index/publish", flags, command);
        }

        // Execute has already denied unknown channels, so this fallback to the default only
        // applies when no channel flag was given.
        var channel = !string.IsNullOrEmpty(flags.Channel) && KnownChannels.Contains(flags.Channel) ? flags.Channel : DefaultChannel;
        var pointed = DramenexExtCatalogIndex.Run(store.Index, new[] { "--json", "channel", "--channel", channel });
        // A precondition_failed result is retried once with the pointer's current etag (or an
        // empty one); any other failure, or a second failure, stops preparation.
        if (!pointed.Ok && pointed.Code == "precondition_failed" && store.Index.Channels.TryGetValue(channel, out var pointer))
        {
            pointed = DramenexExtCatalogIndex.Run(store.Index, new[] { "--json", "channel", "--channel", channel, "--etag", pointer.Etag ?? "" });
        }

        if (!pointed.Ok)
        {
            return FailPrepare(store, pointed, "/index/channel", flags, command);
        }

        var validated = DramenexExtCatalogFinalize.Run(store.Finalize, WithPackageFlags(new[] { "--json", "validate" }, flags));
        if (!validated.Ok)
        {
            return FailPrepare(store, validated, "/finalize/validate", flags, command);
        }

        var finalized = DramenexExtCatalogFinalize.Run(store.Finalize, WithPackageFlags(new[] { "--json", "finalize" }, flags));
        if (!finalized.Ok)
        {
            return FailPrepare(store, finalized, "/finalize/finalize", flags, command);
        }

        // These three results are not checked; they are only reported through ComposeView.
        var thinNew = DramenexExtCli.Run(store.Cli, new[] { "new" });
        var thinInspect = DramenexExtCli.Run(store.Cli, new[] { "inspect" });
        var thinProfile = DramenexExtCli.Run(store.Cli, new[] { "profile" });

        // Identity fields come from the install output, then from the publish output, then from
        // the defaults. The digest has no default and can end up empty, which RememberHistory then
        // ignores.
        var packageId = StringProperty(trustInstall.Json, "packageId") ?? StringProperty(publish.Json, "packageId") ?? DefaultPackage;
        var version = StringProperty(trustInstall.Json, "version") ?? StringProperty(publish.Json, "version") ?? DefaultVersion;
        var digest = StringProperty(trustInstall.Json, "digest") ?? StringProperty(publish.Json, "digest") ?? "";
        // The publisher comes only from the flag or the default, not from any sub-command output.
        var publisher = flags.Publisher ?? DefaultPublisher;

        var prior = new ReleaseSnapshot
        {
            Cells = PriorCells.ToList(),
            ConfigSchema = "config/v1",
            Digest = digest,
            MajorContract = 1,
            PackageId = packageId,
            Permissions = PriorPermissions.ToList(),
            Publisher = publisher,
            Version = version,
            WitExports = PriorWitExports.ToList(),
            WitWorld = "notes"
        };

        var permissionExpansion = flags.PermissionExpansion;
        var publisherExpansion = flags.PublisherExpansion;
        var majorContractExpansion = flags.MajorContractExpansion;
        // An explicit --version wins. Otherwise a major contract expansion gives "2.0.0" and
        // anything else gives "1.1.0".
        var candidateVersion = flags.Version ?? (majorContractExpansion ? DefaultMajorVersion : DefaultNextVersion);
        var candidatePublisher = publisherExpansion ? ExpandedPublisher : prior.Publisher;
        var candidate = new ReleaseSnapshot
        {
            Cells = permissionExpansion ? ExpandedCells.ToList() : prior.Cells.ToList(),
            ConfigSchema = majorContractExpansion ? "config/v2" : prior.ConfigSchema,
            MajorContract = majorContractExpansion ? 2 : prior.MajorContract,
            PackageId = packageId,
            Permissions = permissionExpansion ? ExpandedPermissions.ToList() : prior.Permissions.ToList(),
            Publisher = candidatePublisher,
            Version = candidateVersion,
            WitExports = permissionExpansion ? ExpandedWitExports.ToList() : prior.WitExports.ToList(),
            WitWorld = permissionExpansion ? "notes" : prior.WitWorld
        };

        // Set after the rest of the candidate is built. It depends only on the prior digest, the
        // candidate's publisher and version, and the three expansion flags, so the same inputs
        // always mint the same digest.
        candidate.Digest = MintCandidateDigest(prior.Digest, candidate, permissionExpansion, publisherExpansion, majorContractExpansion);
        store.Releases[prior.Digest] = prior;
        store.Releases[candidate.Digest] = candidate;
        // These ??= assignments only seed pointers on the first preparation, so later plans do not
        // overwrite an authoritative or prior digest set by an activation or rollback.
        store.AuthoritativeDigest ??= prior.Digest;
        RememberHistory(store, prior.Digest);
        store.AvailableDigest = candidate.Digest;
        // The channel pointer moves to the candidate at preparation time, before any activation;
        // even diff alone moves it, and a failed update restores it only to this post-preparation
        // value.
        store.ChannelPointers[channel] = candidate.Digest;
        store.PriorDigest ??= prior.Digest;

        var plan = new UpdatePlan
        {
            Ok = true,
            Candidate = candidate,
            Channel = channel,
            Diffs = BuildDiffs(prior, candidate),
            Finalized = finalized,
            Installed = trustInstall,
            MajorContractExpansion = majorContractExpansion,
            PackageId = packageId,
            PermissionExpansion = permissionExpansion,
            Pointed = pointed,
            Prior = prior,
            Published = publish,
            PublisherExpansion = publisherExpansion,
            SchemaMigration = new JsonObject
            {
                ["breaking"] = majorContractExpansion,
                ["compatible"] = !majorContractExpansion,
                ["from"] = prior.Version,
                ["preview"] = true,
                ["to"] = candidate.Version
            },
            ThinInspect = thinInspect,
            ThinNew = thinNew,
            ThinProfile = thinProfile,
            Validated = validated,
            Verified = trustVerify
        };
        // Cached so that later commands with matching flags reuse the same digests instead of
        // re-running the sub-stores.
        store.Prepared = plan;
        return plan;
    }

    /// <summary>
    /// Empty package-id, version and channel flags count as matches, while the three expansion
    /// flags must match exactly. The --publisher, --id and --caller flags are not compared, so
    /// changing only those reuses the cached plan.
    /// </summary>
    private static bool SameTarget(UpdatePlan prepared, FlagState flags)
    {
        if (!string.IsNullOrEmpty(flags.PackageId) && flags.PackageId != prepared.PackageId)
        {
            return false;
        }

        if (!string.IsNullOrEmpty(flags.Version) && flags.Version != prepared.Candidate.Version)
        {
            return false;
        }

        if (flags.PermissionExpansion != prepared.PermissionExpansion)
        {
            return false;
        }

        if (flags.PublisherExpansion != prepared.PublisherExpansion)
        {
            return false;
        }

        if (flags.MajorContractExpansion != prepared.MajorContractExpansion)
        {
            return false;
        }

        return string.IsNullOrEmpty(flags.Channel) || flags.Channel == prepared.Channel;
    }

    /// <summary>
    /// Appends name/value pairs only for non-empty values, always in the order package-id,
    /// publisher, id, caller.
    /// </summary>
    private static List<string> WithPackageFlags(IEnumerable<string> argv, FlagState flags)
    {
        var output = argv.ToList();
        AppendFlag(output, "--package-id", flags.PackageId);
        AppendFlag(output, "--publisher", flags.Publisher);
        AppendFlag(output, "--id", flags.Id);
        AppendFlag(output, "--caller", flags.Caller);
        return output;
    }

    private static void AppendFlag(List<string> argv, string name, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            argv.Add(name);
            argv.Add(value);
        }
    }

    /// <summary>
    /// The code comes from the failing sub-result, falling back to invalid_usage, and that result's
    /// own pointer is preferred. Empty snapshots and objects keep the plan's non-null members valid
    /// for callers.
    /// </summary>
    private static UpdatePlan FailPrepare(DramenexExtReleaseUpdateStore store, DramenexExtCliResult result, string pointer, FlagState flags, string command, string? fallback = null) =>
        new()
        {
            Ok = false,
            Result = Deny(store, fallback ?? result.Code ?? "invalid_usage", result.Pointer ?? pointer, flags.Json, command, autoActivate: false),
            Candidate = new ReleaseSnapshot(),
            Prior = new ReleaseSnapshot(),
            Diffs = new JsonObject(),
            SchemaMigration = new JsonObject()
        };

    /// <summary>
    /// The --consent flag, or a stored consent covering every expansion in the plan, bypasses the
    /// check. Otherwise permission expansion is reported first, then publisher, then major
    /// contract.
    /// </summary>
    private static DramenexExtCliResult? DenyExpansionIfNeeded(DramenexExtReleaseUpdateStore store, FlagState flags, UpdatePlan prepared, string command)
    {
        if (flags.Consent || HasConsent(store, prepared))
        {
            return null;
        }

        if (prepared.PermissionExpansion)
        {
            return Deny(store, "permission_expansion", "/permissions", flags.Json, command, autoActivate: false, priorRetained: true, authoritativeDigest: store.AuthoritativeDigest ?? prepared.Prior.Digest);
        }

        if (prepared.PublisherExpansion)
        {
            return Deny(store, "publisher_expansion", "/publisher", flags.Json, command, autoActivate: false, priorRetained: true, authoritativeDigest: store.AuthoritativeDigest ?? prepared.Prior.Digest);
        }

        if (prepared.MajorContractExpansion)
        {
            return Deny(store, "major_contract_expansion", "/contract", flags.Json, command, autoActivate: false, priorRetained: true, authoritativeDigest: store.AuthoritativeDigest ?? prepared.Prior.Digest);
        }

        return null;
    }

    /// <summary>
    /// The stored record must cover each expansion the plan has. A plan without expansions passes
    /// with any record but fails with none, although DenyExpansionIfNeeded then denies nothing
    /// anyway.
    /// </summary>
    private static bool HasConsent(DramenexExtReleaseUpdateStore store, UpdatePlan prepared)
    {
        if (!store.Consents.TryGetValue(prepared.PackageId, out var consent))
        {
            return false;
        }

        if (prepared.PermissionExpansion && !consent.Permission)
        {
            return false;
        }

        if (prepared.PublisherExpansion && !consent.Publisher)
        {
            return false;
        }

        return !prepared.MajorContractExpansion || consent.MajorContract;
    }

    /// <summary>
    /// Consent bits are only ever set, never cleared, and are keyed by package id, so consent
    /// carries over to later plans for the same package.
    /// </summary>
    private static void RememberConsent(DramenexExtReleaseUpdateStore store, UpdatePlan prepared, FlagState flags)
    {
        if (!store.Consents.TryGetValue(prepared.PackageId, out var consent))
        {
            consent = new DramenexExtReleaseUpdateConsent();
            store.Consents[prepared.PackageId] = consent;
        }

        consent.Explicit = true;
        if (flags.PermissionExpansion || prepared.PermissionExpansion)
        {
            consent.Permission = true;
        }

        if (flags.PublisherExpansion || prepared.PublisherExpansion)
        {
            consent.Publisher = true;
        }

        if (flags.MajorContractExpansion || prepared.MajorContractExpansion)
        {
            consent.MajorContract = true;
        }
    }

    /// <summary>
    /// The staged record is always marked healthy and conformant but not authoritative;
    /// ActivateCandidate replaces it with a committed one.
    /// </summary>
    private static void StageHealth(DramenexExtReleaseUpdateStore store, UpdatePlan prepared)
    {
        store.Staged = new DramenexExtReleaseUpdateStage
        {
            Authoritative = false,
            Conformance = true,
            Digest = prepared.Candidate.Digest,
            Health = true
        };
    }

    /// <summary>
    /// Worked example: with A authoritative and candidate B, prior and drained become A,
    /// authoritative and last-activated become B, and the plan's channel points at B. If B is
    /// already authoritative, only the staged record is rewritten.
    /// </summary>
    private static bool ActivateCandidate(DramenexExtReleaseUpdateStore store, UpdatePlan prepared)
    {
        var changed = store.AuthoritativeDigest != prepared.Candidate.Digest;
        if (changed)
        {
            store.PriorDigest = store.AuthoritativeDigest ?? prepared.Prior.Digest;
            store.DrainedDigest = store.PriorDigest;
            store.AuthoritativeDigest = prepared.Candidate.Digest;
            store.LastActivatedDigest = prepared.Candidate.Digest;
            store.ChannelPointers[prepared.Channel] = prepared.Candidate.Digest;
            RememberHistory(store, prepared.Candidate.Digest);
        }

        store.Staged = new DramenexExtReleaseUpdateStage
        {
            Authoritative = true,
            Committed = true,
            Conformance = true,
            Digest = prepared.Candidate.Digest,
            Health = true
        };
        return changed;
    }

    /// <summary>
    /// A digest must be both a recorded release and part of the history; preparation adds only the
    /// prior to the history, and activation or rollback adds the target.
    /// </summary>
    private static bool KnownDigest(DramenexExtReleaseUpdateStore store, string digest) =>
        store.Releases.ContainsKey(digest) && store.History.Contains(digest);

    /// <summary>
    /// Keeps first-seen order without duplicates, and skips empty digests.
    /// </summary>
    private static void RememberHistory(DramenexExtReleaseUpdateStore store, string digest)
    {
        if (!string.IsNullOrEmpty(digest) && !store.History.Contains(digest))
        {
            store.History.Add(digest);
        }
    }

    /// <summary>
    /// Holds copies of the mutable collections and the staged record, so changes to the store after
    /// the snapshot do not leak into it.
    /// </summary>
    private sealed class ActivationSnapshot
    {
        public string? AuthoritativeDigest { get; init; }
        public Dictionary<string, string> ChannelPointers { get; init; } = new(StringComparer.Ordinal);
        public string? DrainedDigest { get; init; }
        public string? LastActivatedDigest { get; init; }
        public List<string> History { get; init; } = new();
        public string? PriorDigest { get; init; }
        public DramenexExtReleaseUpdateStage? Staged { get; init; }
    }

    private static ActivationSnapshot SnapshotActivation(DramenexExtReleaseUpdateStore store) =>
        new()
        {
            AuthoritativeDigest = store.AuthoritativeDigest,
            ChannelPointers = new Dictionary<string, string>(store.ChannelPointers, StringComparer.Ordinal),
            DrainedDigest = store.DrainedDigest,
            History = store.History.ToList(),
            LastActivatedDigest = store.LastActivatedDigest,
            PriorDigest = store.PriorDigest,
            Staged = store.Staged is null ? null : new DramenexExtReleaseUpdateStage
            {
                Authoritative = store.Staged.Authoritative,
                Committed = store.Staged.Committed,
                Conformance = store.Staged.Conformance,
                Digest = store.Staged.Digest,
                Health = store.Staged.Health
            }
        };

    /// <summary>
    /// Refills the existing collections in place rather than replacing them, so the store keeps the
    /// same instances.
    /// </summary>
    private static void RestoreActivation(DramenexExtReleaseUpdateStore store, ActivationSnapshot snapshot)
    {
        store.AuthoritativeDigest = snapshot.AuthoritativeDigest;
        store.ChannelPointers.Clear();
        foreach (var pair in snapshot.ChannelPointers)
        {
            store.ChannelPointers[pair.Key] = pair.Value;
        }

        store.DrainedDigest = snapshot.DrainedDigest;
        store.History.Clear();
        store.History.AddRange(snapshot.History);
        store.LastActivatedDigest = snapshot.LastActivatedDigest;
        store.PriorDigest = snapshot.PriorDigest;
        store.Staged = snapshot.Staged;
    }

    private static void Bump(DramenexExtReleaseUpdateStore store, string command)
    {
        if (Mutating.Contains(command))
        {
            store.MutatingCount++;
        }
    }

    /// <summary>
    /// Each event is stamped with deployment and liveHttp set to false. The log keeps the newest 64
    /// events, and audit.json is fully rewritten each time. Events are deep-cloned because a
    /// JsonNode can belong to only one parent, and the stored events must stay in the store's list.
    /// </summary>
    private static void RecordAudit(DramenexExtReleaseUpdateStore store, JsonObject eventObject)
    {
        eventObject["deployment"] = false;
        eventObject["liveHttp"] = false;
        store.Audit.Add(eventObject);
        if (store.Audit.Count > 64)
        {
            store.Audit.RemoveAt(0);
        }

        var events = new JsonArray();
        foreach (var item in store.Audit)
        {
            events.Add(item.DeepClone());
        }

        store.Files[ReleaseUpdateRoot("audit.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["events"] = events,
            ["liveHttp"] = false
        }) + "\n";
    }

    /// <summary>
    /// Diff, consent, activation and rollback files are keyed by digest or package id, so repeating
    /// a command overwrites its earlier file.
    /// </summary>
    private static void WriteDiffTree(DramenexExtReleaseUpdateStore store, UpdatePlan prepared)
    {
        store.Files[ReleaseUpdateRoot($"diff/{prepared.Candidate.Digest}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["availableDigest"] = prepared.Candidate.Digest,
            ["installedDigest"] = prepared.Prior.Digest,
            ["liveHttp"] = false,
            ["schemaMigration"] = prepared.SchemaMigration.DeepClone()
        }) + "\n";
    }

    private static void WriteConsentTree(DramenexExtReleaseUpdateStore store, UpdatePlan prepared)
    {
        store.Files[ReleaseUpdateRoot($"consent/{prepared.PackageId}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["autoActivate"] = false,
            ["explicit"] = true,
            ["liveHttp"] = false,
            ["packageId"] = prepared.PackageId
        }) + "\n";
    }

    private static void WriteActivationTree(DramenexExtReleaseUpdateStore store, UpdatePlan prepared)
    {
        store.Files[ReleaseUpdateRoot($"activations/{prepared.Candidate.Digest}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["atomic"] = true,
            ["authoritativeDigest"] = JsonString(store.AuthoritativeDigest),
            ["digest"] = prepared.Candidate.Digest,
            ["drained"] = JsonString(store.DrainedDigest),
            ["liveHttp"] = false
        }) + "\n";
    }

    private static void WriteRollbackTree(DramenexExtReleaseUpdateStore store, string digest)
    {
        store.Files[ReleaseUpdateRoot($"rollback/{digest}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = digest,
            ["exactDigest"] = true,
            ["liveHttp"] = false,
            ["pointerExact"] = true
        }) + "\n";
    }

    /// <summary>
    /// Compatibility flags all follow the plan's schema-migration "compatible" value, which is
    /// false exactly when the candidate has a major contract expansion. The caller field is always
    /// the default regardless of --caller, and digest is the candidate digest unless a later
    /// document overrides it.
    /// </summary>
    private static JsonObject CommonDocument(DramenexExtReleaseUpdateStore store, UpdatePlan prepared, string command)
    {
        var compatible = prepared.SchemaMigration["compatible"]?.GetValue<bool>() ?? false;
        return new JsonObject
        {
            ["autoActivate"] = false,
            ["caller"] = DefaultCaller,
            ["command"] = command,
            ["compatibility"] = new JsonObject
            {
                ["config"] = compatible,
                ["data"] = compatible,
                ["ok"] = compatible
            },
            ["compose"] = ComposeView(prepared),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["digest"] = prepared.Candidate.Digest,
            ["documentKind"] = DocumentKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["kind"] = Kind,
            ["library"] = Library,
            ["liveHttp"] = false,
            ["ok"] = true,
            ["packageId"] = prepared.PackageId,
            ["portalMatrix"] = PortalMatrix,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["started"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix
        };
    }

    private static JsonObject DiffDocument(DramenexExtReleaseUpdateStore store, UpdatePlan prepared)
    {
        var document = CommonDocument(store, prepared, "diff");
        document["availability"] = new JsonObject
        {
            ["channel"] = new JsonObject
            {
                ["available"] = true,
                ["digest"] = prepared.Candidate.Digest,
                ["name"] = prepared.Channel
            },
            ["digest"] = new JsonObject
            {
                ["available"] = prepared.Candidate.Digest,
                ["availableOnChannel"] = true,
                ["installed"] = prepared.Prior.Digest
            }
        };
        document["channel"] = prepared.Channel;
        document["diffs"] = prepared.Diffs.DeepClone();
        document["installedDigest"] = prepared.Prior.Digest;
        document["liveHttp"] = false;
        document["paths"] = new JsonObject
        {
            ["diff"] = ReleaseUpdateRoot($"diff/{prepared.Candidate.Digest}.json"),
            ["root"] = Prefix
        };
        document["schemaMigration"] = prepared.SchemaMigration.DeepClone();
        return document;
    }

    private static JsonObject ConsentDocument(DramenexExtReleaseUpdateStore store, UpdatePlan prepared)
    {
        var document = CommonDocument(store, prepared, "consent");
        document["autoActivate"] = false;
        document["consented"] = true;
        document["expansion"] = ExpansionView(prepared);
        document["explicit"] = true;
        document["paths"] = new JsonObject
        {
            ["consent"] = ReleaseUpdateRoot($"consent/{prepared.PackageId}.json"),
            ["root"] = Prefix
        };
        return document;
    }

    /// <summary>
    /// "consented" reports the flag or a stored consent, and "drained" is true whenever any drained
    /// digest exists, including one left over from an earlier command.
    /// </summary>
    private static JsonObject UpdateDocument(DramenexExtReleaseUpdateStore store, UpdatePlan prepared, FlagState flags, bool changed)
    {
        var document = CommonDocument(store, prepared, "update");
        document["activated"] = true;
        document["atomic"] = true;
        document["authoritativeChanged"] = changed;
        document["authoritativeDigest"] = JsonString(store.AuthoritativeDigest);
        document["autoActivate"] = false;
        document["conformance"] = new JsonObject { ["ok"] = true, ["staged"] = true };
        document["consentRequired"] = ConsentRequired(prepared);
        document["consented"] = flags.Consent || HasConsent(store, prepared);
        document["drained"] = store.DrainedDigest is not null;
        document["expansion"] = ExpansionView(prepared);
        document["health"] = new JsonObject { ["ok"] = true, ["staged"] = true };
        document["paths"] = new JsonObject
        {
            ["activation"] = ReleaseUpdateRoot($"activations/{prepared.Candidate.Digest}.json"),
            ["root"] = Prefix
        };
        document["priorDigest"] = JsonString(store.PriorDigest);
        document["priorRetained"] = false;
        document["staged"] = true;
        return document;
    }

    /// <summary>
    /// The drain section echoes the store's drained digest after activation, which is the previous
    /// authoritative digest when the pointer actually moved.
    /// </summary>
    private static JsonObject ActivateDocument(DramenexExtReleaseUpdateStore store, UpdatePlan prepared, bool changed)
    {
        var document = CommonDocument(store, prepared, "activate");
        document["activated"] = true;
        document["atomic"] = true;
        document["authoritativeChanged"] = changed;
        document["authoritativeDigest"] = JsonString(store.AuthoritativeDigest);
        document["autoActivate"] = false;
        document["drain"] = new JsonObject
        {
            ["complete"] = store.DrainedDigest is not null,
            ["priorDigest"] = JsonString(store.DrainedDigest)
        };
        document["drained"] = true;
        document["expansion"] = ExpansionView(prepared);
        document["paths"] = new JsonObject
        {
            ["activation"] = ReleaseUpdateRoot($"activations/{prepared.Candidate.Digest}.json"),
            ["root"] = Prefix
        };
        document["priorDigest"] = JsonString(store.PriorDigest);
        document["priorDrained"] = true;
        return document;
    }

    /// <summary>
    /// Overrides the common digest with the rollback target, so "digest" and "authoritativeDigest"
    /// both name the version now in force.
    /// </summary>
    private static JsonObject RollbackDocument(DramenexExtReleaseUpdateStore store, UpdatePlan prepared, string target, string? fromDigest)
    {
        var document = CommonDocument(store, prepared, "rollback");
        document["atomic"] = true;
        document["authoritativeDigest"] = target;
        document["autoActivate"] = false;
        document["channelRedirect"] = false;
        document["digest"] = target;
        document["exactDigest"] = true;
        document["from"] = JsonString(fromDigest);
        document["paths"] = new JsonObject
        {
            ["rollback"] = ReleaseUpdateRoot($"rollback/{target}.json"),
            ["root"] = Prefix
        };
        document["pointerExact"] = true;
        document["priorDigest"] = JsonString(store.PriorDigest);
        document["to"] = target;
        return document;
    }

    /// <summary>
    /// Built without a plan, so help output never triggers the trust, index or finalize runners.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtReleaseUpdateStore store) =>
        new()
        {
            ["autoActivate"] = false,
            ["callers"] = ToArray(Callers),
            ["channels"] = ToArray(DramenexExtCatalogIndex.Channels),
            ["command"] = "help",
            ["commands"] = ToArray(Commands),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["documentKind"] = HelpKind,
            ["exitCode"] = 0,
            ["flags"] = ToArray(AllowedFlags),
            ["kind"] = Kind,
            ["library"] = Library,
            ["liveHttp"] = false,
            ["paths"] = new JsonObject { ["root"] = Prefix },
            ["portalMatrix"] = PortalMatrix,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["started"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store)
        };

    /// <summary>
    /// The thin CLI probes are grouped under the DefaultCaller key, "cli".
    /// </summary>
    private static JsonObject ComposeView(UpdatePlan prepared) =>
        new()
        {
            [DefaultCaller] = new JsonObject
            {
                ["inspect"] = Probe(prepared.ThinInspect),
                ["new"] = Probe(prepared.ThinNew),
                ["profile"] = Probe(prepared.ThinProfile)
            },
            ["finalize"] = new JsonObject
            {
                ["finalize"] = Probe(prepared.Finalized),
                ["validate"] = Probe(prepared.Validated)
            },
            ["index"] = new JsonObject
            {
                ["channel"] = Probe(prepared.Pointed),
                ["publish"] = Probe(prepared.Published)
            },
            ["trust"] = new JsonObject
            {
                ["install"] = Probe(prepared.Installed),
                ["verify"] = Probe(prepared.Verified)
            }
        };

    private static JsonObject ExpansionView(UpdatePlan prepared) =>
        new()
        {
            ["majorContract"] = prepared.MajorContractExpansion,
            ["permission"] = prepared.PermissionExpansion,
            ["publisher"] = prepared.PublisherExpansion
        };

    /// <summary>
    /// A missing result reports ok false, exit code 0 and a null code.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult? result) =>
        new()
        {
            ["code"] = JsonString(result?.Code),
            ["exitCode"] = result?.ExitCode ?? 0,
            ["ok"] = result?.Ok ?? false
        };

    private static bool ConsentRequired(UpdatePlan prepared) =>
        prepared.PermissionExpansion || prepared.PublisherExpansion || prepared.MajorContractExpansion;

    /// <summary>
    /// Permission expansion requires the lists to differ and the candidate to be longer. For
    /// example, ["fs.read"] against ["fs.read","network.fetch"] gives true. Any change of publisher
    /// counts as publisher expansion.
    /// </summary>
    private static JsonObject BuildDiffs(ReleaseSnapshot prior, ReleaseSnapshot candidate)
    {
        var permissionExpansion = !prior.Permissions.SequenceEqual(candidate.Permissions);
        var publisherChanged = prior.Publisher != candidate.Publisher;
        var diffs = new JsonObject
        {
            ["cell"] = ChangedView(ToArray(prior.Cells), ToArray(candidate.Cells)),
            ["config"] = ChangedView(ConfigObject(prior.ConfigSchema), ConfigObject(candidate.ConfigSchema)),
            ["manifest"] = ChangedView(ManifestObject(prior), ManifestObject(candidate))
        };
        diffs["permission"] = Merge(ChangedView(ToArray(prior.Permissions), ToArray(candidate.Permissions)), new JsonObject
        {
            ["expansion"] = permissionExpansion && candidate.Permissions.Count > prior.Permissions.Count
        });
        diffs["publisher"] = Merge(ChangedView(JsonValue.Create(prior.Publisher), JsonValue.Create(candidate.Publisher)), new JsonObject
        {
            ["expansion"] = publisherChanged
        });
        diffs["wit"] = ChangedView(WitObject(prior), WitObject(candidate));
        return diffs;
    }

    /// <summary>
    /// Equality is decided on the canonical serializations of both nodes, and two nulls compare
    /// equal. The nodes are cloned so the caller's nodes stay parentless.
    /// </summary>
    private static JsonObject ChangedView(JsonNode? from, JsonNode? to)
    {
        var same = DramenexExtCli.CanonicalJson(from) == DramenexExtCli.CanonicalJson(to);
        return new JsonObject
        {
            ["changed"] = !same,
            ["from"] = from?.DeepClone(),
            ["to"] = to?.DeepClone()
        };
    }

    /// <summary>
    /// Mutates and returns left; right's values are cloned because they still belong to right.
    /// </summary>
    private static JsonObject Merge(JsonObject left, JsonObject right)
    {
        foreach (var pair in right)
        {
            left[pair.Key] = pair.Value?.DeepClone();
        }

        return left;
    }

    private static JsonObject ManifestObject(ReleaseSnapshot release) =>
        new()
        {
            ["packageId"] = release.PackageId,
            ["publisher"] = release.Publisher,
            ["version"] = release.Version
        };

    private static JsonObject ConfigObject(string schema) =>
        new()
        {
            ["schema"] = schema
        };

    private static JsonObject WitObject(ReleaseSnapshot release) =>
        new()
        {
            ["exports"] = ToArray(release.WitExports),
            ["world"] = release.WitWorld
        };

    internal sealed class ReleaseSnapshot
    {
        public string Digest { get; set; } = "";
        public string PackageId { get; set; } = DefaultPackage;
        public string Version { get; set; } = DefaultVersion;
        public string Publisher { get; set; } = DefaultPublisher;
        public int MajorContract { get; set; } = 1;
        public List<string> Permissions { get; set; } = new();
        public List<string> Cells { get; set; } = new();
        public List<string> WitExports { get; set; } = new();
        public string WitWorld { get; set; } = "notes";
        public string ConfigSchema { get; set; } = "config/v1";
    }

    /// <summary>
    /// Result is set only when Ok is false; on success every probe and snapshot is filled in by
    /// EnsurePrepared.
    /// </summary>
    internal sealed class UpdatePlan
    {
        public bool Ok { get; set; }
        public DramenexExtCliResult? Result { get; set; }
        public ReleaseSnapshot Candidate { get; set; } = new();
        public DramenexExtCliResult? Finalized { get; set; }
        public DramenexExtCliResult? Installed { get; set; }
        public bool MajorContractExpansion { get; set; }
        public bool PermissionExpansion { get; set; }
        public DramenexExtCliResult? Pointed { get; set; }
        public DramenexExtCliResult? Published { get; set; }
        public string Channel { get; set; } = DefaultChannel;
        public JsonObject Diffs { get; set; } = new();
        public string PackageId { get; set; } = DefaultPackage;
        public ReleaseSnapshot Prior { get; set; } = new();
        public DramenexExtCliResult? ThinInspect { get; set; }
        public DramenexExtCliResult? ThinNew { get; set; }
        public DramenexExtCliResult? ThinProfile { get; set; }
        public JsonObject SchemaMigration { get; set; } = new();
        public bool PublisherExpansion { get; set; }
        public DramenexExtCliResult? Validated { get; set; }
        public DramenexExtCliResult? Verified { get; set; }
    }

    /// <summary>
    /// Hashes the text "upd:", then the salt, ":", and the canonical JSON, with SHA-256 over UTF-8.
    /// The result is lowercase hex behind "sha256:", always 71 characters long.
    /// </summary>
    private static string MintCandidateDigest(
        string priorDigest,
        ReleaseSnapshot candidate,
        bool permissionExpansion,
        bool publisherExpansion,
        bool majorContractExpansion)
    {
        var canonical = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["expansion"] = new JsonObject
            {
                ["majorContractExpansion"] = majorContractExpansion,
                ["permissionExpansion"] = permissionExpansion,
                ["publisherExpansion"] = publisherExpansion
            },
            ["kind"] = Kind,
            ["priorDigest"] = priorDigest,
            ["publisher"] = candidate.Publisher,
            ["version"] = candidate.Version
        });
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("upd:" + UpdateSalt + ":" + canonical))).ToLowerInvariant();
        return "sha256:" + hex;
    }

    /// <summary>
    /// The canonical text is parsed back and cloned so the JsonElement outlives the disposed
    /// JsonDocument. JSON mode prints the canonical document even with --quiet, quiet human mode
    /// prints nothing, and the verbose line goes to stderr only in non-quiet human mode.
    /// </summary>
    private static DramenexExtCliResult Succeed(DramenexExtReleaseUpdateStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canonical);
        var json = parsed.RootElement.Clone();
        var jsonMode = flags.Json;
        var stdout = jsonMode ? canonical + "\n" : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
        {
            stdout += "\n";
        }

        var stderr = !jsonMode && !flags.Quiet && flags.Verbose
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
            jsonMode,
            null,
            store.Storage,
            json), store);
    }

    /// <summary>
    /// Status is "cancelled" only for the cancelled code and "failed" otherwise. The optional
    /// fields are added only when supplied. JSON mode writes the document to stdout, and human mode
    /// writes only "dramenex-ext: &lt;code&gt;" to stderr.
    /// </summary>
    private static DramenexExtCliResult Deny(
        DramenexExtReleaseUpdateStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null,
        bool? autoActivate = null,
        bool? priorRetained = null,
        string? authoritativeDigest = null)
    {
        var exitCode = ExitCodeFor(code);
        var status = code == "cancelled" ? "cancelled" : "failed";
        var document = new JsonObject
        {
            ["authoritativeChanged"] = false,
            ["bytesMutated"] = false,
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = exitCode,
            ["flag"] = JsonString(flag),
            ["library"] = Library,
            ["liveHttp"] = false,
            ["ok"] = false,
            ["pointer"] = pointer,
            ["portalMatrix"] = PortalMatrix,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["started"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store)
        };
        if (autoActivate is not null)
        {
            document["autoActivate"] = autoActivate.Value;
        }

        if (priorRetained is not null)
        {
            document["priorRetained"] = priorRetained.Value;
        }

        if (authoritativeDigest is not null)
        {
            document["authoritativeDigest"] = authoritativeDigest;
        }

        var canonical = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canonical);
        var json = parsed.RootElement.Clone();
        return Seal(new DramenexExtCliResult(
            false,
            status,
            code,
            exitCode,
            command,
            jsonMode ? canonical + "\n" : "",
            jsonMode ? "" : "dramenex-ext: " + code + "\n",
            json,
            jsonMode,
            pointer,
            store.Storage,
            json), store);
    }

    /// <summary>
    /// Joins stdout, stderr and the canonical JSON into one text and scans it, plus the result
    /// itself. Any hit replaces the whole result with a secret_in_cli denial built by Deny, which
    /// is sealed again in turn. The patterns anchored with ^ only test the start of the joined
    /// text.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtReleaseUpdateStore store)
    {
        var combined = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()))}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(combined) ||
            DramenexExtCli.GuestViewExposesSensitiveMaterial(result) ||
            ScanText(combined) is not null)
        {
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        }

        return result;
    }

    /// <summary>
    /// Both fields always carry the same stored opt-in value.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtReleaseUpdateStore store) =>
        new()
        {
            ["enabled"] = store.TelemetryOptIn,
            ["optIn"] = store.TelemetryOptIn
        };

    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState FlagState,
        string? Command,
        string? Flag);

    /// <summary>
    /// Passed by ref to AssignFlag and copied into Parsed, so a failure carries the flags seen up
    /// to that point.
    /// </summary>
    private struct FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public bool Consent;
        public bool FailUpdate;
        public bool PermissionExpansion;
        public bool PublisherExpansion;
        public bool MajorContractExpansion;
        public string? ContractVersion;
        public string? Id;
        public string? Project;
        public string? PackageId;
        public string? Publisher;
        public string? Version;
        public string? Digest;
        public string? Channel;
        public string? Caller;
    }

    /// <summary>
    /// A bare "--" ends flag parsing and turns the rest into positionals. Long flags split at the
    /// first '=', so "--channel=a=b" gives the value "a=b". A value flag with a missing value, or a
    /// value starting with '-', gets invalid_usage, as in "--digest -x".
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
                var equals = arg.IndexOf('=');
                var key = equals == -1 ? arg : arg[..equals];
                string? inlineValue = equals == -1 ? null : arg[(equals + 1)..];
                if (!LongFlags.TryGetValue(key, out var definition))
                {
                    // The key is echoed only when it looks like a well-formed flag name, so
                    // arbitrary text never lands in the diagnostic.
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(key) ? key : null);
                }

                if (definition.Boolean)
                {
                    if (inlineValue is not null)
                    {
                        return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(key) ? key : null);
                    }

                    AssignFlag(ref flags, definition.Key, true, null);
                }
                else
                {
                    string? value = inlineValue;
                    if (value is null)
                    {
                        if (index + 1 >= argv.Length)
                        {
                            value = null;
                        }
                        else
                        {
                            value = argv[++index];
                        }
                    }

                    // Values beginning with '-' are refused so that a following flag is never
                    // swallowed as a value.
                    if (value is null || value.StartsWith('-'))
                    {
                        return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals), null);
                    }

                    // Values are scanned again here so that a sensitive flag value is reported
                    // against "/flags".
                    var scan = ScanText(value);
                    if (scan is not null)
                    {
                        return Fail(scan, "/flags", flags, CommandFrom(positionals), null);
                    }

                    AssignFlag(ref flags, definition.Key, false, value);
                }
            }
            else if (arg.StartsWith('-') && arg.Length == 2)
            {
                // Any two-character argument starting with '-' is tried here; a lone "-" is only
                // one character long and falls to the next branch as unknown_flag.
                if (!ShortFlags.TryGetValue(arg, out var key))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(arg) ? arg : null);
                }

                AssignFlag(ref flags, key, true, null);
            }
            else
            {
                if (arg.StartsWith('-'))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), null);
                }

                var valueScan = ScanText(arg);
                if (valueScan is not null)
                {
                    return Fail(valueScan, "/argv", flags, CommandFrom(positionals), null);
                }

                positionals.Add(arg);
            }
        }

        // "release-update" alone means help, and "release-update update" means update.
        // "release-update a b" and "update diff" are both invalid_usage.
        string? command = positionals.Count > 0 ? positionals[0] : null;
        if (command == "release-update")
        {
            if (positionals.Count > 2)
            {
                return Fail("invalid_usage", "/argv", flags, command, null);
            }

            command = positionals.Count > 1 ? positionals[1] : "help";
        }
        else if (positionals.Count > 1)
        {
            return Fail("invalid_usage", "/argv", flags, command, null);
        }

        // The unknown name is echoed only if it matches SafeCommand; otherwise the diagnostic's
        // command is null.
        if (command is not null && !KnownCommands.Contains(command))
        {
            return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null, null);
        }

        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Recovers the partial command for failure diagnostics; a lone "release-update" yields null.
    /// </summary>
    private static string? CommandFrom(List<string> positionals)
    {
        if (positionals.Count > 0 && positionals[0] == "release-update")
        {
            return positionals.Count > 1 ? positionals[1] : null;
        }

        return positionals.FirstOrDefault();
    }

    /// <summary>
    /// Boolean flags are only ever switched on, and a repeated value flag keeps its last value.
    /// </summary>
    private static void AssignFlag(ref FlagState flags, string key, bool boolean, string? value)
    {
        _ = boolean;
        switch (key)
        {
            case "help": flags.Help = true; break;
            case "json": flags.Json = true; break;
            case "quiet": flags.Quiet = true; break;
            case "verbose": flags.Verbose = true; break;
            case "telemetry": flags.Telemetry = true; break;
            case "noTelemetry": flags.NoTelemetry = true; break;
            case "consent": flags.Consent = true; break;
            case "failUpdate": flags.FailUpdate = true; break;
            case "permissionExpansion": flags.PermissionExpansion = true; break;
            case "publisherExpansion": flags.PublisherExpansion = true; break;
            case "majorContractExpansion": flags.MajorContractExpansion = true; break;
            case "contractVersion": flags.ContractVersion = value; break;
            case "id": flags.Id = value; break;
            case "project": flags.Project = value; break;
            case "packageId": flags.PackageId = value; break;
            case "publisher": flags.Publisher = value; break;
            case "version": flags.Version = value; break;
            case "digest": flags.Digest = value; break;
            case "channel": flags.Channel = value; break;
            case "caller": flags.Caller = value; break;
        }
    }

    private static Parsed Fail(string code, string pointer, FlagState flags, string? command, string? flag) =>
        new(false, code, pointer, flags, command, flag);

    /// <summary>
    /// Matches whole arguments only, so "--json=1" or a value equal to "-j" after a value flag are
    /// judged by exact text.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) =>
        argv.Any(item => item is "--json" or "-j");

    /// <summary>
    /// Returns the code for the first argument that trips any check.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var scan = ScanText(value);
            if (scan is not null)
            {
                return scan;
            }
        }

        return null;
    }

    /// <summary>
    /// Precedence is secret, then private token, then host path, then key markers; a value
    /// containing both "sk_test_" and a host path reports secret_in_cli. Empty values always pass.
    /// </summary>
    private static string? ScanText(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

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

        return ContainsPrivateKeyMaterial(value) ? "secret_in_cli" : null;
    }

    private static bool ContainsPrivateKeyMaterial(string value) =>
        PrivateMarkers.Any(marker => value.Contains(marker, StringComparison.Ordinal));

    /// <summary>
    /// Values in the extension scheme, and http or https URLs, are exempt even if a path-like
    /// segment such as "/Users/" appears later in them.
    /// </summary>
    private static bool LooksLikeHostPath(string value)
    {
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal))
        {
            return false;
        }

        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    /// <summary>
    /// Codes this class does not list fall back to DramenexExtCli's table, and then to 1.
    /// </summary>
    private static int ExitCodeFor(string code) =>
        ExitCodes.TryGetValue(code, out var value)
            ? value
            : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var node = new JsonArray();
        foreach (var value in values)
        {
            node.Add(value);
        }

        return node;
    }

    /// <summary>
    /// Maps null to a JSON null node rather than an empty string, so absent digests serialize as
    /// null.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// Returns null unless the input is an object with a string property of that name, so a numeric
    /// "version" falls through to the next source in EnsurePrepared.
    /// </summary>
    private static string? StringProperty(JsonElement json, string name)
    {
        if (json.ValueKind != JsonValueKind.Object || !json.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return element.GetString();
    }
}
