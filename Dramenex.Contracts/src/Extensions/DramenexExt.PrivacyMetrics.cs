/*
 * Runs a privacy-metrics command line against an in-memory store and returns a sealed result that
 * carries stdout, stderr and a canonical JSON document. Execute screens raw argv for leaked
 * material, parses flags and one command, then hands off to a record, report, delete or status
 * handler or to help. The first successful call to a mutating or state-bearing command prepares
 * nested catalog-index, privacy-declaration and CLI calls and caches that result on the store.
 * Every handler writes a file under the metrics prefix and appends an audit event before Succeed
 * strips identity keys and Seal scans the final output. EvaluateFixture and ApplyDocument replay
 * JSON fixtures through Run and compare selected fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// All state lives in the store passed in, so calls that share a store share counters, telemetry
/// choice, prepared results, rate counts and audit history.
/// </summary>
public static class DramenexExtPrivacyMetrics
{
    public const int ContractVersion = 1;
    public const string Contract = "dramenex.extensions.cli";
    public const string Kind = "dramenex-ext-privacy-metrics";
    public const string HelpKind = "dramenex-ext-privacy-metrics-help";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// Checked by exact ordinal substring in ScanText, alongside the broader SecretMaterial
    /// pattern.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex5509canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex5509private";
    public const string Prefix = "dramenex-ext://privacy-metrics/";
    public const string DocumentKind = "dramenex-ext-privacy-metrics";
    public const string DefaultCaller = "cli";
    public const string DefaultChannel = "stable";
    public const string DefaultRetention = "30d";
    /// <summary>
    /// Counts below this value are reported as 0 by CohortCount.
    /// </summary>
    public const int MinimumCohort = 10;
    /// <summary>
    /// Seed totals are loaded into the store by the first record call, and only while the store has
    /// not yet recorded anything.
    /// </summary>
    public const int SeedInstalls = 120;
    public const int SeedUpdates = 45;
    public const int SeedFailures = 12;
    public const int SeedBotsExcluded = 7;
    /// <summary>
    /// Caps how many entries Run keeps in store.Invocations. The mutating-command limit is the
    /// separate store.RateLimit.
    /// </summary>
    public const int RateLimit = 32;
    public const string PortalMatrix = "not-in-this-repo";
    public const string Library = "dramenex-ext-privacy-metrics";
    /// <summary>
    /// Default limit that RaiseNestedRateLimits applies to this store and its nested stores.
    /// </summary>
    private const int NestedRateLimit = 256;

    /// <summary>
    /// Also fixes the row order of RenderHelp. Every entry needs a CommandHelp text, or RenderHelp
    /// throws KeyNotFoundException.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[]
    {
        "delete", "help", "record", "report", "status"
    };

    /// <summary>
    /// Parsing uses LongFlags and ShortFlags. This list is only published in the help document.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags = new[]
    {
        "--bot", "--caller", "--channel", "--contract-version", "--help", "--id", "--json",
        "--kind", "--no-telemetry", "--package-id", "--project", "--publisher", "--quiet",
        "--telemetry", "--verbose", "--version"
    };

    public static readonly IReadOnlyList<string> Callers = new[]
    {
        "batch", "cli", "community", "host", "portal"
    };

    public static readonly IReadOnlyList<string> Kinds = new[]
    {
        "failure", "install", "update"
    };

    public static readonly IReadOnlyList<string> Caveats = new[]
    {
        "Counts are aggregate install, update, and failure totals.",
        "Minimum cohort suppression hides totals below 10.",
        "Bot traffic is filtered before aggregation.",
        "Publisher views cannot expose account, user, or project identity.",
        "Individual activity cannot be reconstructed from these reports.",
        "Metrics are separated from private runtime events and content.",
        "Retention is 30d. liveHttp=false. productionMutation=false."
    };

    /// <summary>
    /// Usage errors map to 2, contract and storage errors to 3, leaked-material errors to 4, and
    /// cancellation to 130, the shell's interrupt convention.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["ok"] = 0,
            ["unknown_command"] = 2,
            ["unknown_flag"] = 2,
            ["invalid_usage"] = 2,
            ["quiet_verbose_conflict"] = 2,
            ["invalid_channel"] = 2,
            ["invalid_kind"] = 2,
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
    private static readonly HashSet<string> KnownKinds = new(Kinds, StringComparer.Ordinal);
    /// <summary>
    /// Each successful call to one of these commands raises store.MutatingCount through Bump, and
    /// the count is checked against store.RateLimit before dispatch. This includes report, even
    /// though it leaves the counts unchanged.
    /// </summary>
    private static readonly HashSet<string> Mutating = new(new[] { "record", "report", "delete" }, StringComparer.Ordinal);
    /// <summary>
    /// These keys are dropped from success payloads by StripIdentity at every depth. If one still
    /// appears in the output, Seal rejects the result.
    /// </summary>
    private static readonly HashSet<string> IdentityKeys = new(new[] { "account", "accountId", "user", "userId", "project", "projectId" }, StringComparer.Ordinal);
    /// <summary>
    /// Gates whether an unknown flag's name is echoed back in a diagnostic. A name matches only
    /// with a lowercase letter first and at most 64 characters after the dashes, so arbitrary argv
    /// text stays out of the output.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SafeFlag =
        new("^--[a-z][a-z0-9-]{0,63}$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex SafeShort =
        new("^-[A-Za-z]$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex SafeCommand =
        new("^[a-z][a-z0-9-]{0,63}$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches drive-letter roots, UNC prefixes, file URLs, a leading home tilde, common Unix
    /// top-level directories, and a Users or .dramenex segment anywhere. For example, "/tmp/x" and
    /// "C:/x" match, while "/tmpx" does not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex HostPath = new(@"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex PrivateToken = new("ntcmd_|github_pat_|bearer\\s+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex SecretMaterial = new("sk_live_|sk_test_", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Matched as plain ordinal substrings by ContainsPrivateKeyMaterial, with no case folding.
    /// </summary>
    private static readonly string[] PrivateMarkers = new[]
    {
        "BEGIN PRIVATE KEY", "BEGIN OPENSSH PRIVATE", "BEGIN EC PRIVATE", "302e020100300506032b6570"
    };

    /// <summary>
    /// The boolean in each entry says whether the flag is a switch. Switches reject an inline
    /// "=value". Other flags take a value, either inline or from the next token.
    /// </summary>
    private static readonly Dictionary<string, (string key, bool boolean)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--bot"] = ("bot", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--id"] = ("id", false),
        ["--project"] = ("project", false),
        ["--package-id"] = ("packageId", false),
        ["--publisher"] = ("publisher", false),
        ["--caller"] = ("caller", false),
        ["--version"] = ("version", false),
        ["--channel"] = ("channel", false),
        ["--kind"] = ("kind", false)
    };

    /// <summary>
    /// Short forms exist only for switches, so a short flag never takes a value.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
        ["-j"] = "json"
    };

    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["delete"] = "Record deletion and opt-out without production mutation",
        ["help"] = "Show this help",
        ["record"] = "Record aggregate install, update and failure metrics",
        ["report"] = "Publisher view that cannot expose identity or reconstruct individuals",
        ["status"] = "Report record, report and delete state without production mutation"
    };

    /// <summary>
    /// Execute denies any store whose Storage differs from the Storage constant with
    /// unsupported_storage.
    /// </summary>
    public static DramenexExtPrivacyMetricsStore CreateStore(string storage = null) => new(storage);
    /// <summary>
    /// Leading slashes are trimmed, so "/audit.json" and "audit.json" both give the prefix followed
    /// by "audit.json".
    /// </summary>
    public static string PrivacyMetricsRoot(string relative = "") => Prefix + relative.TrimStart('/');
    public static string RenderHelp()
    {
        // Uses SeedFailures (12) as the column width, so "record" is padded to 12 characters
        // before its description.
        var lines = Commands.Select(name => "  " + name.PadRight(SeedFailures) + CommandHelp[name]);
        return string.Join('\n', new[]
        {
            "dramenex-ext privacy-metrics - download/update metrics with privacy bounds", "",
            "Usage:", "  dramenex-ext privacy-metrics <command> [options]",
            "  dramenex-ext record --json", "  dramenex-ext report --json", "  dramenex-ext delete --json", "  dramenex-ext status --json", "", "Commands:",
            string.Join('\n', lines), "",
            "Aggregate install/update/failure counts only. Minimum cohort and bot filtering apply.",
            "Reports cannot expose account/user/project identity or reconstruct individual activity.",
            "Separated from private runtime events/content. liveHttp=false. productionMutation=false.",
            "portal=not-in-this-repo. No deployment. 40-01 new/inspect/profile stay unknown_command.", ""
        });
    }

    /// <summary>
    /// Builds a fresh store for each call, so nothing carries over between calls to this overload.
    /// </summary>
    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object contractVersion = null,
        string storage = null) => Run(CreateStore(storage), argv, cancelled, contractVersion);

    /// <summary>
    /// Every path, success or denial, passes through this overload. This is the only place that
    /// records invocation history.
    /// </summary>
    public static DramenexExtCliResult Run(DramenexExtPrivacyMetricsStore store, IEnumerable<string> argv,
        bool cancelled = false, object contractVersion = null)
    {
        // Null argv items become empty strings, which ScanText ignores and the parser treats as
        // positionals.
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // Keeps only the newest RateLimit (32) invocations. On the 33rd call the oldest entry is
        // dropped.
        if (store.Invocations.Count > RateLimit) store.Invocations.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Passes when every field listed under "expected" matches. Fields not listed are not compared,
    /// and a missing or non-object "expected" always passes.
    /// </summary>
    public static (DramenexExtCliResult result, IReadOnlyList<string> mismatches, bool passed) EvaluateFixture(
        System.Text.Json.JsonElement document, DramenexExtPrivacyMetricsStore store = null)
    {
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();
        // GetBoolean, GetInt32 and GetString throw when a fixture gives a value of the wrong JSON
        // kind.
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var value) && result.Ok != value.GetBoolean()) mismatches.Add("ok");
            if (expected.TryGetProperty("code", out value) && result.Code != (value.ValueKind == System.Text.Json.JsonValueKind.Null ? null : value.GetString())) mismatches.Add("code");
            if (expected.TryGetProperty("exitCode", out value) && result.ExitCode != value.GetInt32()) mismatches.Add("exitCode");
            if (expected.TryGetProperty("command", out value) && result.Command != value.GetString()) mismatches.Add("command");
            if (expected.TryGetProperty("status", out value) && result.Status != value.GetString()) mismatches.Add("status");
            // Both sides are compared in canonical form, so key order and whitespace differences
            // do not count as mismatches.
            var jsonMatches = expected.TryGetProperty("json", out value) &&
                DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())) == DramenexExtCli.CanonicalJson(JsonNode.Parse(value.GetRawText()));
            if (expected.TryGetProperty("json", out value) && !jsonMatches) mismatches.Add("json");
            // A stdout difference is forgiven whenever the expected JSON matched. Without an
            // expected "json", stdout must match exactly.
            if (expected.TryGetProperty("stdout", out value) && result.Stdout != value.GetString() && !jsonMatches) mismatches.Add("stdout");
        }
        return (result, mismatches, mismatches.Count == 0);
    }

    /// <summary>
    /// Replays one fixture node against the given store. Seeding is applied first, then a single
    /// Run.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(System.Text.Json.JsonElement document, DramenexExtPrivacyMetricsStore store)
    {
        // A "commands" array replays each item in order on the same store and returns the last
        // result. Top-level seed, argv and other keys beside it are ignored.
        if (document.ValueKind == System.Text.Json.JsonValueKind.Object && document.TryGetProperty("commands", out var commands)
            && commands.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            DramenexExtCliResult last = null;
            foreach (var item in commands.EnumerateArray()) last = ApplyDocument(item, store);
            // An empty commands array yields an invalid_usage denial that does not go through Run,
            // so it is not added to the invocation history.
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }
        // Seeded files overwrite entries with the same path. A seeded rateLimit replaces
        // store.RateLimit before the command runs.
        if (document.ValueKind == System.Text.Json.JsonValueKind.Object && document.TryGetProperty("seed", out var seed)
            && seed.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (seed.TryGetProperty("files", out var files) && files.ValueKind == System.Text.Json.JsonValueKind.Object)
                foreach (var prop in files.EnumerateObject()) store.Files[prop.Name] = prop.Value.GetString() ?? "";
            if (seed.TryGetProperty("rateLimit", out var rate) && rate.ValueKind == System.Text.Json.JsonValueKind.Number)
                store.RateLimit = rate.GetInt32();
        }
        var argv = new List<string>();
        if (document.ValueKind == System.Text.Json.JsonValueKind.Object && document.TryGetProperty("argv", out var items) && items.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var item in items.EnumerateArray()) argv.Add(item.GetString() ?? "");
        // Only a literal JSON true counts as cancelled. A string "true" or the number 1 does not.
        var cancelled = document.ValueKind == System.Text.Json.JsonValueKind.Object && document.TryGetProperty("cancelled", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.True;
        object version = null;
        // A number must be an integer for GetInt32. Any other kind goes through GetString, which
        // yields null for JSON null and throws for booleans, arrays and objects.
        if (document.ValueKind == System.Text.Json.JsonValueKind.Object && document.TryGetProperty("contractVersion", out var raw))
            version = raw.ValueKind == System.Text.Json.JsonValueKind.Number ? (object)raw.GetInt32() : raw.GetString();
        return Run(store, argv, cancelled, version);
    }

    /// <summary>
    /// The order of checks decides which error wins. Leaked material comes first, then
    /// cancellation, storage, parse errors, the quiet/verbose conflict, contract version, caller
    /// and kind, help, and finally the rate limit.
    /// </summary>
    private static DramenexExtCliResult Execute(DramenexExtPrivacyMetricsStore store, string[] argv, bool cancelled, object contractVersion)
    {
        // Every raw token is scanned before parsing, including anything after "--". This is also
        // why --json is detected here with a plain token search rather than from parsed flags.
        var valueLeak = ScanValues(argv);
        if (valueLeak != null) return Deny(store, valueLeak, "/argv", ArgvIncludesJson(argv));
        if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        var parsed = ParseArgv(argv);
        if (!parsed.Ok) return Deny(store, parsed.Code, parsed.Pointer, parsed.FlagState.Json, parsed.Command, parsed.Flag);
        var flags = parsed.FlagState;
        if (flags.Quiet && flags.Verbose) return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        // Telemetry choices are written to the store before the checks below them, so they persist
        // even if the call is then denied. When both switches are given, the opt-out is applied
        // last and wins.
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) { store.TelemetryOptIn = false; store.OptOut = true; }
        var version = flags.ContractVersion ?? contractVersion;
        if (version != null)
        {
            // An int is used as is, and anything else is parsed from its text. For example, "01"
            // becomes 1 and is accepted, while "abc" becomes int.MinValue and is denied.
            var intVersion = version is int i ? i : int.TryParse(version.ToString(), out var p) ? p : int.MinValue;
            if (intVersion != 1) return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        }
        if (!string.IsNullOrEmpty(flags.Caller) && !KnownCallers.Contains(flags.Caller)) return Deny(store, "invalid_usage", "/caller", flags.Json, parsed.Command);
        if (!string.IsNullOrEmpty(flags.Kind) && !KnownKinds.Contains(flags.Kind)) return Deny(store, "invalid_kind", "/kind", flags.Json, parsed.Command);

        // With no command at all, or with --help alongside any command, help runs. Help is not
        // rate-limited and does not prepare.
        var command = parsed.Command ?? "help";
        if (flags.Help || command == "help") return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        // The limit is checked before dispatch. With store.RateLimit at 3, the fourth record,
        // report or delete is denied with rate_limited, while status and help still run.
        if (Mutating.Contains(command) && store.MutatingCount >= store.RateLimit)
            return Deny(store, "rate_limited", "/rate", flags.Json, command);

        return command switch
        {
            "record" => RunRecord(store, flags),
            "report" => RunReport(store, flags),
            "delete" => RunDelete(store, flags),
            "status" => RunStatus(store, flags),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, command)
        };
    }

    /// <summary>
    /// Updates the aggregate counters. Which counter moves depends on --bot and --kind.
    /// </summary>
    private static DramenexExtCliResult RunRecord(DramenexExtPrivacyMetricsStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "record");
        if (!prepared.Ok) return prepared.Result;
        // The first record loads the seed totals, for example installs 120 and updates 45. Because
        // Recorded is still false during that call, a plain record does not add an install on top.
        if (!store.Recorded)
        {
            store.Installs = SeedInstalls; store.Updates = SeedUpdates; store.Failures = SeedFailures; store.BotsExcluded = SeedBotsExcluded;
        }
        // --bot takes precedence over --kind. Kind "install", or no kind, falls through to the
        // install branch, which counts only once the store has recorded before. So a second plain
        // record gives 121 installs.
        if (flags.Bot) store.BotsExcluded++;
        else if (flags.Kind == "update") store.Updates++;
        else if (flags.Kind == "failure") store.Failures++;
        else if (store.Recorded) store.Installs++;
        // Delete leaves Recorded true, so a later record does not reseed and counts up from 0.
        // Those counts stay hidden by CohortCount until they reach 10.
        store.Recorded = true;
        WriteMetricsTree(store, "record"); Bump(store, "record");
        RecordAudit(store, new JsonObject { ["aggregate"] = true, ["botFiltered"] = true, ["command"] = "record", ["minimumCohort"] = true });
        return Succeed(store, flags, RecordDocument(store, prepared), "dramenex-ext privacy-metrics: record aggregate=true minimumCohort=true botFiltered=true liveHttp=false\n", "record");
    }

    private static DramenexExtCliResult RunReport(DramenexExtPrivacyMetricsStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "report");
        if (!prepared.Ok) return prepared.Result;
        // Only the reported flag, the tree file and the audit change. The counts are read but not
        // modified.
        store.Reported = true;
        WriteMetricsTree(store, "report"); Bump(store, "report");
        RecordAudit(store, new JsonObject { ["caveatsDocumented"] = true, ["command"] = "report", ["identityExposed"] = false, ["individualReconstructable"] = false, ["separatedFromRuntimeEvents"] = true });
        return Succeed(store, flags, ReportDocument(store, prepared), "dramenex-ext privacy-metrics: report identityExposed=false individualReconstructable=false caveatsDocumented=true liveHttp=false\n", "report");
    }

    private static DramenexExtCliResult RunDelete(DramenexExtPrivacyMetricsStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "delete");
        if (!prepared.Ok) return prepared.Result;
        store.Deleted = true; store.OptOut = true; store.TelemetryOptIn = false;
        // All four counters are zeroed, and the opt-out cannot be undone except by a later
        // --telemetry switch.
        store.Installs = 0; store.Updates = 0; store.Failures = 0; store.BotsExcluded = 0;
        WriteMetricsTree(store, "delete"); Bump(store, "delete");
        RecordAudit(store, new JsonObject { ["command"] = "delete", ["deleted"] = true, ["optOut"] = true });
        return Succeed(store, flags, DeleteDocument(store, prepared), "dramenex-ext privacy-metrics: delete deleted=true optOut=true productionMutation=false\n", "delete");
    }

    /// <summary>
    /// Status is not in Mutating, so it neither counts toward nor is blocked by the rate limit.
    /// </summary>
    private static DramenexExtCliResult RunStatus(DramenexExtPrivacyMetricsStore store, FlagState flags)
    {
        var prepared = store.Prepared;
        // Preparation runs only if a record, report or delete has already run and no prepared
        // result is cached.
        if (prepared == null && (store.Recorded || store.Reported || store.Deleted))
        {
            prepared = EnsurePrepared(store, flags, "status");
            if (!prepared.Ok) return prepared.Result;
        }
        // On a store that has done nothing, an empty prepared result is used. ComposeView then
        // shows every probe as ok false with null code and exit code.
        prepared ??= new PrivacyMetricsPrepared { Ok = true };
        WriteMetricsTree(store, "status");
        RecordAudit(store, new JsonObject { ["command"] = "status", ["productionMutation"] = false });
        return Succeed(store, flags, StatusDocument(store, prepared), $"dramenex-ext privacy-metrics: status record={store.Recorded} report={store.Reported} delete={store.Deleted} productionMutation=false\n", "status");
    }

    /// <summary>
    /// Only a successful preparation is cached on the store. A failure returns a fresh denial and
    /// is retried on the next call.
    /// </summary>
    private static PrivacyMetricsPrepared EnsurePrepared(DramenexExtPrivacyMetricsStore store, FlagState flags, string command)
    {
        // Later commands reuse these cached nested results instead of repeating the nested calls.
        if (store.Prepared != null) return store.Prepared;
        var published = DramenexExtCatalogIndex.Run(store.Index, new[] { "--json", "publish" });
        if (!published.Ok) return FailPrepare(store, published, "/index/publish", flags, command);
        var channel = string.IsNullOrEmpty(flags.Channel) ? DefaultChannel : flags.Channel;
        var pointed = DramenexExtCatalogIndex.Run(store.Index, new[] { "--json", "channel", "--channel", channel });
        // If the channel call fails with precondition_failed and the index already holds that
        // channel, the call is retried once with the stored pointer's etag. A null etag is sent as
        // an empty string.
        if (!pointed.Ok && pointed.Code == "precondition_failed" && store.Index.Channels.TryGetValue(channel, out var pointer))
            pointed = DramenexExtCatalogIndex.Run(store.Index, new[] { "--json", "channel", "--channel", channel, "--etag", pointer.Etag ?? "" });
        if (!pointed.Ok) return FailPrepare(store, pointed, "/index/channel", flags, command);
        var declared = DramenexExtPrivacyDecl.Run(store.Privacy, new[] { "--json", "declare" });
        if (!declared.Ok) return FailPrepare(store, declared, "/privacy/declare", flags, command);
        var checked_ = DramenexExtPrivacyDecl.Run(store.Privacy, new[] { "--json", "check" });
        if (!checked_.Ok) return FailPrepare(store, checked_, "/privacy/check", flags, command);
        // The outcomes of these three calls are captured for the compose view but never checked,
        // so they cannot fail preparation.
        var thinNew = DramenexExtCli.Run(store.Cli, new[] { "new" });
        var thinInspect = DramenexExtCli.Run(store.Cli, new[] { "inspect" });
        var thinProfile = DramenexExtCli.Run(store.Cli, new[] { "profile" });
        store.Prepared = new PrivacyMetricsPrepared
        {
            Ok = true, Checked = checked_, Declared = declared, Pointed = pointed, Published = published,
            ThinInspect = thinInspect, ThinNew = thinNew, ThinProfile = thinProfile
        };
        return store.Prepared;
    }

    /// <summary>
    /// Prefers the nested result's own code and pointer. It falls back to invalid_usage and the
    /// stage pointer, such as "/index/channel", when they are null.
    /// </summary>
    private static PrivacyMetricsPrepared FailPrepare(DramenexExtPrivacyMetricsStore store, DramenexExtCliResult result,
        string pointer, FlagState flags, string command) => new()
    {
        Ok = false,
        Result = Deny(store, result.Code ?? "invalid_usage", result.Pointer ?? pointer, flags.Json, command)
    };

    /// <summary>
    /// Called only after a handler succeeds, so denied calls never use up the rate limit.
    /// </summary>
    private static void Bump(DramenexExtPrivacyMetricsStore store, string command)
    { if (Mutating.Contains(command)) store.MutatingCount++; }
    /// <summary>
    /// Adds the deployment, liveHttp and productionMutation markers to every event, keeps at most
    /// 64 events by dropping the oldest, and rewrites audit.json with the whole history.
    /// </summary>
    private static void RecordAudit(DramenexExtPrivacyMetricsStore store, JsonObject eventNode)
    {
        eventNode["deployment"] = false;
        eventNode["liveHttp"] = false;
        eventNode["productionMutation"] = false;
        store.Audit.Add(eventNode);
        if (store.Audit.Count > 64) store.Audit.RemoveAt(0);
        // The events are cloned because a JsonNode can belong to only one parent. Adding the
        // stored nodes directly would attach them to this temporary object.
        store.Files[PrivacyMetricsRoot("audit.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["events"] = CloneArray(store.Audit), ["immutable"] = true,
            ["liveHttp"] = false, ["productionMutation"] = false, ["retained"] = true
        }) + "\n";
    }
    /// <summary>
    /// Overwrites prefix plus command plus ".json" with fixed privacy markers. No counts are
    /// written to this file.
    /// </summary>
    private static void WriteMetricsTree(DramenexExtPrivacyMetricsStore store, string command) => store.Files[PrivacyMetricsRoot(command + ".json")] = DramenexExtCli.CanonicalJson(new JsonObject
    {
        ["aggregate"] = true,
        ["command"] = command,
        ["identityExposed"] = false,
        ["individualReconstructable"] = false,
        ["liveHttp"] = false,
        ["productionMutation"] = false,
        ["separatedFromRuntimeEvents"] = true
    }) + "\n";
    /// <summary>
    /// Suppresses small cohorts. For example, 9 reports as 0 and 10 reports as 10.
    /// </summary>
    private static int CohortCount(int value) => value >= MinimumCohort ? value : 0;

    /// <summary>
    /// botsExcluded is reported without cohort suppression.
    /// </summary>
    private static JsonObject CountsView(DramenexExtPrivacyMetricsStore store) => new()
    { ["botsExcluded"] = store.BotsExcluded, ["failures"] = CohortCount(store.Failures),
        ["installs"] = CohortCount(store.Installs), ["updates"] = CohortCount(store.Updates) };

    /// <summary>
    /// Holds the fields shared by record, report, delete and status. Each command document then
    /// adds or overrides its own keys.
    /// </summary>
    private static JsonObject CommonDocument(DramenexExtPrivacyMetricsStore store, PrivacyMetricsPrepared prepared, string command) => new()
    {
        ["caller"] = DefaultCaller, ["command"] = command, ["compose"] = ComposeView(prepared), ["contract"] = Contract,
        ["contractVersion"] = 1, ["deployment"] = false, ["documentKind"] = DocumentKind, ["executedGuest"] = false,
        ["exitCode"] = 0, ["kind"] = Kind, ["library"] = Library, ["liveHttp"] = false, ["ok"] = true,
        ["portalMatrix"] = PortalMatrix, ["productionMutation"] = false, ["sameLibrary"] = true, ["spawn"] = false,
        ["started"] = false, ["status"] = "ok", ["storage"] = Storage, ["telemetry"] = TelemetryView(store),
        ["tree"] = Prefix
    };

    private static JsonObject RecordDocument(DramenexExtPrivacyMetricsStore store, PrivacyMetricsPrepared prepared)
    {
        var doc = CommonDocument(store, prepared, "record");
        doc["aggregate"] = true; doc["botFiltered"] = true; doc["counts"] = CountsView(store); doc["liveHttp"] = false;
        doc["minimumCohort"] = true; doc["minimumCohortSize"] = MinimumCohort; doc["paths"] = new JsonObject
        { ["record"] = PrivacyMetricsRoot("record.json"), ["root"] = Prefix };
        doc["retention"] = DefaultRetention; doc["separatedFromRuntimeEvents"] = true;
        return doc;
    }
    /// <summary>
    /// Adds the caveat list and the publisher-view flags to the same cohort-suppressed counts.
    /// </summary>
    private static JsonObject ReportDocument(DramenexExtPrivacyMetricsStore store, PrivacyMetricsPrepared prepared)
    {
        var doc = CommonDocument(store, prepared, "report");
        doc["caveats"] = ToArray(Caveats); doc["caveatsDocumented"] = true; doc["counts"] = CountsView(store);
        doc["identityExposed"] = false; doc["individualReconstructable"] = false; doc["paths"] = new JsonObject
        { ["report"] = PrivacyMetricsRoot("report.json"), ["root"] = Prefix }; doc["publisherView"] = true;
        doc["retention"] = DefaultRetention; doc["separatedFromRuntimeEvents"] = true;
        return doc;
    }
    private static JsonObject DeleteDocument(DramenexExtPrivacyMetricsStore store, PrivacyMetricsPrepared prepared)
    {
        var doc = CommonDocument(store, prepared, "delete");
        doc["deleted"] = true; doc["optOut"] = true; doc["paths"] = new JsonObject
            { ["delete"] = PrivacyMetricsRoot("delete.json"), ["root"] = Prefix };
        return doc;
    }
    /// <summary>
    /// Each section reflects the store's flags at the time of the call, and there are no counts.
    /// </summary>
    private static JsonObject StatusDocument(DramenexExtPrivacyMetricsStore store, PrivacyMetricsPrepared prepared)
    {
        var doc = CommonDocument(store, prepared, "status");
        doc["delete"] = new JsonObject { ["deleted"] = store.Deleted, ["optOut"] = store.OptOut, ["recorded"] = store.Deleted };
        doc["record"] = new JsonObject { ["aggregate"] = true, ["botFiltered"] = true, ["minimumCohort"] = true, ["recorded"] = store.Recorded };
        doc["report"] = new JsonObject { ["caveatsDocumented"] = true, ["identityExposed"] = false, ["individualReconstructable"] = false, ["recorded"] = store.Reported, ["separatedFromRuntimeEvents"] = true };
        doc["paths"] = new JsonObject { ["root"] = Prefix, ["status"] = PrivacyMetricsRoot("status.json") };
        return doc;
    }
    private static JsonObject HelpDocument(DramenexExtPrivacyMetricsStore store) => new()
    {
        ["aggregate"] = true, ["botFiltered"] = true, ["callers"] = ToArray(Callers), ["caveats"] = ToArray(Caveats),
        ["caveatsDocumented"] = true, ["command"] = "help", ["commands"] = ToArray(Commands), ["contract"] = Contract,
        ["contractVersion"] = 1, ["deployment"] = false, ["documentKind"] = HelpKind, ["exitCode"] = 0,
        ["flags"] = ToArray(AllowedFlags), ["identityExposed"] = false, ["individualReconstructable"] = false,
        ["kind"] = Kind, ["kinds"] = ToArray(Kinds), ["library"] = Library, ["liveHttp"] = false,
        ["minimumCohort"] = true, ["minimumCohortSize"] = MinimumCohort, ["ok"] = true, ["paths"] = new JsonObject { ["root"] = Prefix },
        ["portalMatrix"] = PortalMatrix, ["productionMutation"] = false, ["retention"] = DefaultRetention,
        ["sameLibrary"] = true, ["separatedFromRuntimeEvents"] = true, ["spawn"] = false, ["started"] = false,
        ["status"] = "ok", ["storage"] = Storage, ["telemetry"] = TelemetryView(store)
    };
    /// <summary>
    /// The keys mirror the preparation stages. With no prepared result, each stage shows the
    /// null-probe shape.
    /// </summary>
    private static JsonObject ComposeView(PrivacyMetricsPrepared prepared) => new()
    {
        [DefaultCaller] = new JsonObject { ["inspect"] = Probe(prepared?.ThinInspect), ["new"] = Probe(prepared?.ThinNew), ["profile"] = Probe(prepared?.ThinProfile) },
        ["index"] = new JsonObject { ["channel"] = Probe(prepared?.Pointed), ["publish"] = Probe(prepared?.Published) },
        ["privacy"] = new JsonObject { ["check"] = Probe(prepared?.Checked), ["declare"] = Probe(prepared?.Declared) }
    };
    /// <summary>
    /// A null result gives ok false with null code and null exit code, so the missing stages still
    /// appear in the document.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult result) => new()
    { ["code"] = JsonString(result?.Code), ["exitCode"] = result == null ? null : JsonValue.Create(result.ExitCode), ["ok"] = result?.Ok ?? false };

    /// <summary>
    /// Parsing stops at the first error. The Parsed value keeps the flags seen so far, so the
    /// denial can still honor an earlier --json, along with the command from the positionals read
    /// so far.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var token = argv[index];
            // Everything after "--" becomes positional without flag handling. Those tokens were
            // already scanned by ScanValues.
            if (token == "--") { positionals.AddRange(argv.Skip(index + 1)); break; }
            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                var equals = token.IndexOf('=');
                // Splits "--flag=value" at the first '='. For example, "--id=a=b" gives the flag
                // "--id" and the value "a=b".
                var flag = equals == -1 ? token : token[..equals];
                var inline = equals == -1 ? null : token[(equals + 1)..];
                if (!LongFlags.TryGetValue(flag, out var meta)) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(flag) ? flag : null);
                // Switches are identified by the boolean in their LongFlags entry.
                if (meta.boolean)
                {
                    // A switch given as "--json=true" is reported as unknown_flag, not
                    // invalid_usage.
                    if (inline != null) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(flag) ? flag : null);
                    AssignFlag(ref flags, meta.key, true, null);
                }
                else
                {
                    // Takes the inline value, or otherwise consumes the next token. An empty
                    // inline value, as in "--id=", is accepted as an empty string.
                    var value = inline ?? (index + 1 < argv.Length ? argv[++index] : null);
                    // A missing value, or a next token starting with '-', is invalid_usage. So
                    // negative numbers and dash-leading values cannot be passed.
                    if (value == null || value.StartsWith('-')) return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals), null);
                    var valueScan = ScanText(value);
                    if (valueScan != null) return Fail(valueScan, "/flags", flags, CommandFrom(positionals), null);
                    AssignFlag(ref flags, meta.key, false, value);
                }
            }
            else if (token.StartsWith('-') && token.Length == 2)
            {
                // Only two-character tokens reach here. Combined forms such as "-hq" fall through
                // to the positional branch and fail there as unknown_flag.
                if (!ShortFlags.TryGetValue(token, out var key)) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(token) ? token : null);
                AssignFlag(ref flags, key, true, null);
            }
            else
            {
                // A lone "-" and dash tokens of other lengths are rejected here without echoing
                // the token.
                if (token.StartsWith('-')) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), null);
                var scan = ScanText(token);
                if (scan != null) return Fail(scan, "/argv", flags, CommandFrom(positionals), null);
                positionals.Add(token);
            }
        }
        // Only the first positional names the command. For example, ["record", "extra"] is
        // invalid_usage.
        var command = positionals.Count > 0 ? positionals[0] : null;
        // The "privacy-metrics" prefix allows one more positional. So ["privacy-metrics"] runs
        // help, ["privacy-metrics", "record"] runs record, and three positionals are
        // invalid_usage.
        if (command == "privacy-metrics")
        {
            // split CLI surface: privacy-metrics <command>
            if (positionals.Count > 2) return Fail("invalid_usage", "/argv", flags, command, null);
            command = positionals.Count > 1 ? positionals[1] : "help";
        }
        else if (positionals.Count > 1) return Fail("invalid_usage", "/argv", flags, command, null);
        // An unknown name is echoed only if it fits SafeCommand. A null command passes here, and
        // Execute turns it into help.
        if (command != null && !KnownCommands.Contains(command)) return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null, null);
        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Gives the command name to error paths reached partway through parsing. It skips the
    /// "privacy-metrics" prefix the same way the final resolution does.
    /// </summary>
    private static string CommandFrom(List<string> positionals)
    {
        if (positionals.Count > 0 && positionals[0] == "privacy-metrics")
            return positionals.Count > 1 ? positionals[1] : null;
        return positionals.FirstOrDefault();
    }

    /// <summary>
    /// FlagState is a struct, so it must be passed by ref. Without ref the assignments would change
    /// a copy and be lost.
    /// </summary>
    private static void AssignFlag(ref FlagState flags, string key, bool boolean, string value)
    {
        switch (key)
        {
            case "help": flags.Help = true; break;
            case "json": flags.Json = true; break;
            case "quiet": flags.Quiet = true; break;
            case "verbose": flags.Verbose = true; break;
            case "telemetry": flags.Telemetry = true; break;
            case "noTelemetry": flags.NoTelemetry = true; break;
            case "bot": flags.Bot = true; break;
            case "contractVersion": flags.ContractVersion = value; break;
            case "id": flags.Id = value; break;
            case "project": flags.Project = value; break;
            case "packageId": flags.PackageId = value; break;
            case "publisher": flags.Publisher = value; break;
            case "caller": flags.Caller = value; break;
            case "version": flags.Version = value; break;
            case "channel": flags.Channel = value; break;
            case "kind": flags.Kind = value; break;
        }
    }
    private static Parsed Fail(string code, string pointer, FlagState flags, string command, string flag) => new(false, code, pointer, flags, command, flag);

    /// <summary>
    /// Identity keys are stripped before serialization, and Seal then checks the final output once
    /// more.
    /// </summary>
    private static DramenexExtCliResult Succeed(DramenexExtPrivacyMetricsStore store, FlagState flags, JsonObject document,
        string humanStdout, string command)
    {
        var payload = StripIdentity(document);
        var json = DramenexExtCli.CanonicalJson(payload);
        using var parsed = System.Text.Json.JsonDocument.Parse(json);
        // The root is cloned so the element survives after the JsonDocument is disposed at the end
        // of the method.
        var element = parsed.RootElement.Clone();
        var jsonMode = flags.Json;
        // JSON mode always prints the JSON document. Otherwise --quiet silences stdout, and any
        // human text gets a trailing newline.
        var stdout = jsonMode ? json + "\n" : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        // Verbose diagnostics go to stderr only in human mode and only without --quiet.
        var stderr = jsonMode || flags.Quiet || !flags.Verbose ? "" : $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n";
        return Seal(new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, element, jsonMode, null, store.Storage, element), store);
    }
    /// <summary>
    /// Builds a diagnostic document with the given code and pointer. The command and flag are
    /// written as JSON null when absent.
    /// </summary>
    private static DramenexExtCliResult Deny(DramenexExtPrivacyMetricsStore store, string code, string pointer, bool jsonMode, string command = null, string flag = null)
    {
        // Only "cancelled" gets its own status. Every other code reports status "failed".
        var exit = ExitCodeFor(code); var status = code == "cancelled" ? "cancelled" : "failed";
        var json = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["bytesMutated"] = false, ["code"] = code, ["command"] = JsonString(command), ["contract"] = Contract,
            ["contractVersion"] = 1, ["deployment"] = false, ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false, ["exitCode"] = exit, ["flag"] = JsonString(flag), ["library"] = Library,
            ["liveHttp"] = false, ["ok"] = false, ["pointer"] = pointer, ["portalMatrix"] = PortalMatrix,
            ["productionMutation"] = false, ["sameLibrary"] = true, ["spawn"] = false, ["started"] = false,
            ["status"] = status, ["storage"] = Storage, ["telemetry"] = TelemetryView(store)
        });
        using var parsed = System.Text.Json.JsonDocument.Parse(json);
        var element = parsed.RootElement.Clone();
        // In JSON mode the diagnostic goes to stdout. Otherwise stdout is empty and stderr carries
        // a one-line "dramenex-ext: <code>".
        return Seal(new DramenexExtCliResult(false, status, code, exit, command, jsonMode ? json + "\n" : "", jsonMode ? "" : $"dramenex-ext: {code}\n", element, jsonMode, pointer, store.Storage, element), store);
    }
    /// <summary>
    /// Checks the final output before it is returned. Any leaked material or identity key replaces
    /// the result with a secret_in_cli denial that names no command or flag.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtPrivacyMetricsStore store)
    {
        // Stdout, stderr and the canonical JSON are joined with newlines so that one ScanText pass
        // covers all three.
        var all = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()))}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(all) || DramenexExtCli.GuestViewExposesSensitiveMaterial(result)
            || ScanText(all) != null || ExposesIdentity(result.Json))
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        return result;
    }
    /// <summary>
    /// Builds a new object instead of editing in place. The caller's document is left unchanged.
    /// </summary>
    private static JsonObject StripIdentity(JsonObject document)
    {
        var result = new JsonObject();
        foreach (var pair in document)
            if (!IdentityKeys.Contains(pair.Key)) result[pair.Key] = CloneStripped(pair.Value);
        return result;
    }
    /// <summary>
    /// Each node is re-parsed from its JSON text so the copy has no parent and can be attached to
    /// the new tree. Null array items stay null.
    /// </summary>
    private static JsonNode CloneStripped(JsonNode node)
    {
        if (node is JsonObject obj) return StripIdentity(JsonNode.Parse(obj.ToJsonString()).AsObject());
        if (node is JsonArray arr)
        {
            var result = new JsonArray();
            foreach (var item in arr)
                result.Add(item == null ? null : CloneStripped(JsonNode.Parse(item.ToJsonString())));
            return result;
        }
        return node == null ? null : JsonNode.Parse(node.ToJsonString());
    }
    /// <summary>
    /// Searches objects and arrays at any depth for an identity key name. Only key names count, not
    /// values.
    /// </summary>
    private static bool ExposesIdentity(System.Text.Json.JsonElement element)
    {
        if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (IdentityKeys.Contains(property.Name)) return true;
                if (ExposesIdentity(property.Value)) return true;
            }
        }
        else if (element.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) if (ExposesIdentity(item)) return true;
        return false;
    }
    /// <summary>
    /// Both fields report the same opt-in flag.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtPrivacyMetricsStore store) => new()
    { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn };
    /// <summary>
    /// Matches whole tokens only, so "--json=1" does not count as JSON mode here.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Any(item => item == "--json" || item == "-j");
    private static string ScanValues(IEnumerable<string> values)
    { foreach (var value in values) { var scan = ScanText(value); if (scan != null) return scan; } return null; }
    /// <summary>
    /// The first matching rule decides the code. For example, text containing both a secret prefix
    /// and a private-token prefix returns secret_in_cli. Null and empty text are never flagged.
    /// </summary>
    private static string ScanText(string value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        // SecretMaterial ignores case, so "SK_LIVE_" matches too.
        if (value.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(value)) return "secret_in_cli";
        if (value.Contains(PrivateTokenCanary, StringComparison.Ordinal) || PrivateToken.IsMatch(value)) return "private_token_forbidden";
        if (value.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(value)) return "host_path_forbidden";
        if (ContainsPrivateKeyMaterial(value)) return "secret_in_cli";
        return null;
    }
    private static bool ContainsPrivateKeyMaterial(string value) => PrivateMarkers.Any(marker => value.Contains(marker, StringComparison.Ordinal));
    /// <summary>
    /// Strings starting with the extension scheme or with http(s) are never treated as host paths,
    /// even if they contain a Users segment.
    /// </summary>
    private static bool LooksLikeHostPath(string value)
    {
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return false;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        // The extra pattern only adds backslash drive roots such as "C:\x", which HostPath already
        // covers.
        return HostPath.IsMatch(value) || System.Text.RegularExpressions.Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }
    /// <summary>
    /// Codes not listed here fall back to DramenexExtCli's table, and then to exit code 1.
    /// </summary>
    private static int ExitCodeFor(string code) => ExitCodes.TryGetValue(code, out var value) ? value : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);
    /// <summary>
    /// Copies strings into a new JsonArray, keeping their order.
    /// </summary>
    private static JsonArray ToArray(IEnumerable<string> values) { var arr = new JsonArray(); foreach (var value in values) arr.Add(value); return arr; }
    /// <summary>
    /// Each event is cloned through its JSON text so the stored audit nodes never gain a parent.
    /// </summary>
    private static JsonArray CloneArray(IEnumerable<JsonObject> values) { var arr = new JsonArray(); foreach (var value in values) arr.Add(JsonNode.Parse(value.ToJsonString())); return arr; }
    /// <summary>
    /// Turns null into JSON null, so missing commands and codes serialize as null rather than being
    /// omitted.
    /// </summary>
    private static JsonNode JsonString(string value) => value == null ? null : JsonValue.Create(value);

    /// <summary>
    /// Sets one limit on this store, on the index store and its finalize, auth and upload stores,
    /// and, through its own method, on the privacy store. This lets long fixture runs avoid
    /// rate_limited at any level.
    /// </summary>
    internal static void RaiseNestedRateLimits(DramenexExtPrivacyMetricsStore store, int limit = NestedRateLimit)
    {
        store.RateLimit = limit;
        store.Index.RateLimit = limit;
        store.Index.Finalize.RateLimit = limit;
        store.Index.Auth.RateLimit = limit;
        store.Index.Upload.RateLimit = limit;
        DramenexExtPrivacyDecl.RaiseNestedRateLimits(store.Privacy, limit);
    }
    /// <summary>
    /// String fields stay null when their flag is not given. Execute uses IsNullOrEmpty or a null
    /// check to tell given from absent.
    /// </summary>
    private struct FlagState
    {
        public bool Help, Json, Quiet, Verbose, Telemetry, NoTelemetry, Bot;
        public string ContractVersion, Id, Project, PackageId, Publisher, Caller, Version, Channel, Kind;
    }
    /// <summary>
    /// On failure only Ok and Result are set. On success the nested results are kept for
    /// ComposeView, and Result stays null.
    /// </summary>
    public sealed class PrivacyMetricsPrepared
    {
        public bool Ok { get; set; }
        public DramenexExtCliResult Result { get; set; }
        public DramenexExtCliResult Checked { get; set; } public DramenexExtCliResult Declared { get; set; }
        public DramenexExtCliResult Pointed { get; set; } public DramenexExtCliResult Published { get; set; }
        public DramenexExtCliResult ThinInspect { get; set; } public DramenexExtCliResult ThinNew { get; set; }
        public DramenexExtCliResult ThinProfile { get; set; }
    }
    /// <summary>
    /// Carries either a success with a resolved command or a failure code and pointer. Flag holds
    /// only a name that passed the safe-name patterns.
    /// </summary>
    private readonly record struct Parsed(bool Ok, string Code, string Pointer, FlagState FlagState, string Command, string Flag);
}
