/*
 * Runs a command-line contract for staged extension uploads entirely in memory. It can validate,
 * scan, quarantine, finalize and clean up uploads, and all state lives in a caller-supplied store.
 * Run hands the arguments to Execute. Execute screens every raw argument for secrets, tokens, host
 * paths and key material, then checks cancellation and storage, parses flags, enforces contract
 * version, caller, corpus and the mutating-command limit, and dispatches to one Run* handler.
 * Every handler except cleanup first drives the sibling auth, catalog, signing, upload and thin
 * CLIs through StageUpload, then builds fixture bytes, checks them and writes JSON files under the
 * catalog-finalize prefix. Each success or denial passes through Seal, which rescans the rendered
 * output before it is returned.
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
/// Holds no mutable state of its own; releases, quarantines, files, counters and sub-CLI stores all
/// live on the DramenexExtCatalogFinalizeStore passed in, so two stores never see each other's
/// effects.
/// </summary>
public static class DramenexExtCatalogFinalize
{
    public const string Contract = "dramenex.extensions.cli";
    /// <summary>
    /// The only contract version Execute accepts; any other integer, or a string that does not
    /// parse to 1, is denied as unknown_contract_version with exit code 3.
    /// </summary>
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-catalog-finalize";
    public const string HelpKind = "dramenex-ext-catalog-finalize-help";
    /// <summary>
    /// Execute compares store.Storage to this value ordinally before parsing, so a store built with
    /// any other storage name fails every command with unsupported_storage (exit 3).
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText looks for this and the next two values as exact ordinal substrings, in addition to
    /// its regexes, and rejects any argument or output that contains one.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex5004canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex5004private";
    public const string Prefix = "dramenex-ext://catalog-finalize/";
    public const string DocumentKind = "dramenex-ext-catalog-finalize";
    public const string DefaultPackage = "dev.example.notes";
    public const string DefaultVersion = "1.0.0";
    /// <summary>
    /// Used as the reported caller whenever --caller is absent; it is not run through the
    /// KnownCallers check because that check only runs when a caller was given.
    /// </summary>
    public const string DefaultCaller = "cli";
    /// <summary>
    /// Caps store.Invocations at the newest 32 entries, and MintReleaseId also uses it as the
    /// number of hex characters kept. The mutating-command budget comes from store.RateLimit
    /// instead, which a fixture seed may change.
    /// </summary>
    public const int RateLimit = 32;

    /// <summary>
    /// Order here is the order RenderHelp lists commands and the order HelpDocument reports them;
    /// KnownCommands is built from this list.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands =
    [
        "cleanup",
        "finalize",
        "help",
        "quarantine",
        "scan",
        "validate",
    ];

    /// <summary>
    /// Published in the help document only; parsing goes through LongFlags and ShortFlags, so the
    /// accepted short forms -h, -j, -q and -v do not appear here.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags =
    [
        "--caller", "--checksum", "--content-type", "--contract-version", "--corpus", "--digest",
        "--help", "--id", "--incomplete", "--json", "--no-telemetry", "--owner", "--package-id",
        "--project", "--publisher", "--quiet", "--release-id", "--session", "--size", "--telemetry",
        "--timeout", "--upload-id", "--verbose", "--version",
    ];

    /// <summary>
    /// A non-empty --caller must be one of these exact lowercase names, otherwise Execute denies
    /// with invalid_usage at /caller.
    /// </summary>
    public static readonly IReadOnlyList<string> Callers =
    [
        "batch", "cli", "community", "host", "portal",
    ];

    /// <summary>
    /// ValidationReport requires an ok=true entry for every name in this list. A name added here
    /// without a matching entry there makes every validation fail, and finalize and validate then
    /// return validation_failed.
    /// </summary>
    public static readonly IReadOnlyList<string> Checks =
    [
        "archiveSafety", "cells", "compatibility", "config", "digest", "events", "key",
        "layout", "license", "manifest", "permissions", "provenance", "publisher", "sbom",
        "semantics", "signature", "wit",
    ];

    /// <summary>
    /// Codes missing here fall back through ExitCodeFor to DramenexExtCli.ExitCodes, then to 1.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["ok"] = 0,
            ["unknown_command"] = 2,
            ["unknown_flag"] = 2,
            ["invalid_usage"] = 2,
            ["quiet_verbose_conflict"] = 2,
            ["identity_conflict"] = 2,
            ["version_conflict"] = 2,
            ["digest_conflict"] = 2,
            ["hostile_rejected"] = 2,
            ["scanner_timeout"] = 2,
            ["incomplete_upload"] = 2,
            ["validation_failed"] = 2,
            ["rate_limited"] = 2,
            ["unknown_contract_version"] = 3,
            ["unsupported_storage"] = 3,
            ["secret_in_cli"] = 4,
            ["host_path_forbidden"] = 4,
            ["private_token_forbidden"] = 4,
            ["cancelled"] = 130,
        };

    /// <summary>
    /// Echoed unchanged into every success document and every diagnostic.
    /// </summary>
    public const string PortalMatrix = "not-in-this-repo";
    /// <summary>
    /// Mixed into the release-id hash, so changing it changes every minted id, and an earlier
    /// release of the same package, version and digest would no longer be found as a prior record.
    /// </summary>
    public const string ReleaseSalt = "dramenex-ext-catalog-finalize-release";
    /// <summary>
    /// Written as both kind and library in documents and included as kind in the release-id
    /// material.
    /// </summary>
    public const string Library = "dramenex-ext-catalog-finalize";

    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownCallers = new(Callers, StringComparer.Ordinal);
    /// <summary>
    /// Every command except help. Once store.MutatingCount reaches store.RateLimit, these are
    /// refused with rate_limited before any handler runs.
    /// </summary>
    private static readonly HashSet<string> Mutating = new(
        ["cleanup", "finalize", "quarantine", "scan", "validate"], StringComparer.Ordinal);

    /// <summary>
    /// An unknown long flag is echoed in the diagnostic's flag field only when its name matches
    /// this pattern: lowercase, a letter first, at most 66 characters in all. Otherwise the field
    /// is null, so arbitrary text is not repeated back.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same echo rule for single-dash flags; "-5" fails it because a digit is not a letter, so the
    /// diagnostic carries no flag.
    /// </summary>
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Gate for echoing an unknown command name back in the diagnostic's command field.
    /// </summary>
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Alternatives anchored with ^ apply only at the start of the value, while the Users and
    /// .dramenex segments match anywhere. IgnoreCase makes /users/ match as well.
    /// </summary>
    private static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Case-insensitive, so "Bearer" or "BEARER" followed by any whitespace matches as well as the
    /// prefixed token forms.
    /// </summary>
    private static readonly Regex PrivateToken = new("ntcmd_|github_pat_|bearer\\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Case-insensitive substring match anywhere in the value, not only at its start.
    /// </summary>
    private static readonly Regex SecretMaterial = new("sk_live_|sk_test_", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Checked as case-sensitive ordinal substrings by ContainsPrivateKeyMaterial; a match reports
    /// secret_in_cli rather than a separate code.
    /// </summary>
    private static readonly string[] PrivateMarkers =
    [
        "BEGIN PRIVATE KEY",
        "BEGIN OPENSSH PRIVATE",
        "BEGIN EC PRIVATE",
        "302e020100300506032b6570",
    ];

    /// <summary>
    /// Boolean true means the flag takes no value, and a "--name=value" form of it is rejected as
    /// unknown_flag. False means the flag consumes an attached "=value" or the next argument. The
    /// key is the name AssignFlag switches on; --timeout is a boolean here.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags =
        new(StringComparer.Ordinal)
        {
            ["--help"] = ("help", true),
            ["--json"] = ("json", true),
            ["--quiet"] = ("quiet", true),
            ["--verbose"] = ("verbose", true),
            ["--telemetry"] = ("telemetry", true),
            ["--no-telemetry"] = ("noTelemetry", true),
            ["--incomplete"] = ("incomplete", true),
            ["--timeout"] = ("timeout", true),
            ["--contract-version"] = ("contractVersion", false),
            ["--id"] = ("id", false),
            ["--project"] = ("project", false),
            ["--package-id"] = ("packageId", false),
            ["--publisher"] = ("publisher", false),
            ["--owner"] = ("owner", false),
            ["--version"] = ("version", false),
            ["--digest"] = ("digest", false),
            ["--size"] = ("size", false),
            ["--content-type"] = ("contentType", false),
            ["--checksum"] = ("checksum", false),
            ["--session"] = ("session", false),
            ["--upload-id"] = ("uploadId", false),
            ["--release-id"] = ("releaseId", false),
            ["--caller"] = ("caller", false),
            ["--corpus"] = ("corpus", false),
        };

    /// <summary>
    /// Only these four single-letter flags exist, all boolean; bundled forms such as "-qv" are not
    /// split and fail as unknown_flag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };

    /// <summary>
    /// RenderHelp indexes this table for every entry in Commands, so a command added there without
    /// a line here makes help throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["cleanup"] = "Expire and remove failed or quarantined artifacts",
        ["finalize"] = "Independently validate a staged upload and make it catalog-visible",
        ["help"] = "Show this help",
        ["quarantine"] = "Hold a hostile corpus item without catalog visibility",
        ["scan"] = "Record malware and vulnerability policy (timeout fails closed)",
        ["validate"] = "Record a validation report without catalog visibility",
    };

    /// <summary>
    /// Passes storage straight to the store constructor, including null.
    /// </summary>
    public static DramenexExtCatalogFinalizeStore CreateStore(string? storage = null) =>
        new(storage);

    /// <summary>
    /// Leading slashes are trimmed, so "/bytes/u1.json" and "bytes/u1.json" yield the same key, and
    /// an empty argument returns Prefix itself.
    /// </summary>
    public static string CatalogFinalizeRoot(string relative = "") => Prefix + relative.TrimStart('/');

    public static string RenderHelp()
    {
        // Each command is indented two spaces and padded to 12 columns, e.g. "scan" becomes "
        // scan" plus eight spaces before its description.
        string lines = string.Join(
            '\n',
            Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]));
        // The trailing empty element makes the joined text end in a newline, so Succeed's newline
        // check adds nothing.
        return string.Join('\n', new[]
        {
            "dramenex-ext catalog-finalize - validate, scan, quarantine and cleanup releases",
            "",
            "Usage:",
            "  dramenex-ext catalog-finalize <command> [options]",
            "  dramenex-ext finalize --json",
            "  dramenex-ext validate --json",
            "  dramenex-ext scan --json",
            "",
            "Commands:",
            lines,
            "",
            "Successful finalize is the only path that sets catalogVisible=true.",
            "Uploaded bytes are fetched as fixture records. liveHttp=false. portal=not-in-this-repo.",
            "CLI/host/portal/batch/community share this library. No production publish.",
            "40-01 new/inspect/profile stay unknown_command.",
            "",
        });
    }

    /// <summary>
    /// Builds a fresh store on every call, so rate limits, telemetry opt-in, releases and files
    /// never carry between calls made through this overload.
    /// </summary>
    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null)
    {
        DramenexExtCatalogFinalizeStore store = CreateStore(storage);
        return Run(store, argv, cancelled, contractVersion);
    }

    public static DramenexExtCliResult Run(
        DramenexExtCatalogFinalizeStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Null arguments become empty strings before screening and parsing, and every result,
        // denials included, is recorded afterwards.
        DramenexExtCliResult result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // Keeps only the newest 32 invocations by dropping the oldest one after each add.
        if (store.Invocations.Count > RateLimit) store.Invocations.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Compares only the expectation keys that the fixture actually supplies, so an expected block
    /// with just "code" checks nothing else; with no store given, a fresh one is used.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Exact) EvaluateFixture(
        JsonElement document,
        DramenexExtCatalogFinalizeStore? store = null)
    {
        store ??= CreateStore();
        DramenexExtCliResult result = ApplyDocument(document, store);
        List<string> mismatches = new();
        if (document.TryGetProperty("expected", out JsonElement expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out JsonElement ok) && result.Ok != ok.GetBoolean()) mismatches.Add("ok");
            if (expected.TryGetProperty("code", out JsonElement code))
            {
                // A JSON null or absent code expects result.Code to be null, which is the case for
                // successes.
                string? want = code.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : code.GetString();
                if (result.Code != want) mismatches.Add("code");
            }
            if (expected.TryGetProperty("exitCode", out JsonElement exitCode) && result.ExitCode != exitCode.GetInt32()) mismatches.Add("exitCode");
            if (expected.TryGetProperty("command", out JsonElement command) && result.Command != command.GetString()) mismatches.Add("command");
            if (expected.TryGetProperty("status", out JsonElement status) && result.Status != status.GetString()) mismatches.Add("status");
            // Both sides are reduced to canonical JSON, so key order and whitespace differences do
            // not count as mismatches.
            bool jsonMatches = expected.TryGetProperty("json", out JsonElement jsonExpected) && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!) == DramenexExtCli.CanonicalJson(JsonNode.Parse(jsonExpected.GetRawText())!);
            if (expected.TryGetProperty("json", out _) && !jsonMatches) mismatches.Add("json");
            // A differing stdout is ignored when the JSON already matched, since in JSON mode
            // stdout is that same JSON plus a newline.
            if (expected.TryGetProperty("stdout", out JsonElement stdout) && result.Stdout != stdout.GetString() && !jsonMatches) mismatches.Add("stdout");
        }
        return (result, mismatches, mismatches.Count == 0);
    }

    /// <summary>
    /// A "commands" array applies each entry in order to the same store and returns the last
    /// result. When that array is present, seed, argv and other keys at that level are ignored, and
    /// an empty array yields an invalid_usage denial.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtCatalogFinalizeStore store)
    {
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out JsonElement commands) && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (JsonElement item in commands.EnumerateArray()) last = ApplyDocument(item, store);
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("seed", out JsonElement seed) && seed.ValueKind == JsonValueKind.Object)
        {
            // Seeded files overwrite existing keys in store.Files; a JSON null value is stored as
            // an empty string.
            if (seed.TryGetProperty("files", out JsonElement files) && files.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty property in files.EnumerateObject()) store.Files[property.Name] = property.Value.GetString() ?? "";
            // Replaces the store's mutating-command budget that Execute checks, not the RateLimit
            // constant.
            if (seed.TryGetProperty("rateLimit", out JsonElement limit) && limit.ValueKind == JsonValueKind.Number) store.RateLimit = limit.GetInt32();
        }
        List<string> argv = new();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out JsonElement argvElement) && argvElement.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in argvElement.EnumerateArray()) argv.Add(item.GetString() ?? "");
        // Only a literal JSON true cancels; "true" as a string or 1 does not.
        bool cancelled = document.ValueKind == JsonValueKind.Object && document.TryGetProperty("cancelled", out JsonElement cancelElement) && cancelElement.ValueKind == JsonValueKind.True;
        object? version = null;
        // A number becomes an int and anything else goes through GetString, so a JSON null leaves
        // the version unset and no version check happens.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out JsonElement contractElement))
            version = contractElement.ValueKind == JsonValueKind.Number ? (object)contractElement.GetInt32() : contractElement.GetString();
        return Run(store, argv, cancelled, version);
    }

    private static DramenexExtCliResult Execute(DramenexExtCatalogFinalizeStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        // Raw arguments are screened before parsing, so blocked material in any position is
        // refused before it could be echoed back. This covers values after "--" and unknown flags.
        // JSON mode is guessed from raw tokens because flags are not parsed yet.
        string? runtime = ScanValues(argv);
        if (runtime is not null) return Deny(store, runtime, "/argv", ArgvIncludesJson(argv));
        // Cancellation is checked after screening, so an argument holding blocked material reports
        // its own code rather than cancelled.
        if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        Parsed parsed = ParseArgv(argv);
        // The partial FlagState carried by a parse failure still decides JSON output, so "--json
        // --bogus" yields a JSON diagnostic while "--bogus --json" does not.
        if (!parsed.Ok) return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);
        FlagState flags = parsed.FlagState;
        if (flags.Quiet && flags.Verbose) return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        // --no-telemetry is applied second and wins when both appear. The opt-in is stored before
        // the remaining checks, so it persists on the store even if the command is then denied.
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) store.TelemetryOptIn = false;

        // A --contract-version flag overrides the parameter. "01" parses to 1 and passes, "2" is
        // denied, and "one" maps to int.MinValue, which never matches.
        object? version = flags.ContractVersion ?? contractVersion;
        if (version is not null)
        {
            int selected = version is int number ? number : int.TryParse(version.ToString(), out int parsedVersion) ? parsedVersion : int.MinValue;
            if (selected != ContractVersion)
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        }
        if (!string.IsNullOrEmpty(flags.Caller) && !KnownCallers.Contains(flags.Caller))
            return Deny(store, "invalid_usage", "/caller", flags.Json, parsed.Command);
        // The only corpus value accepted is "hostile"; any other non-empty value is invalid_usage
        // at /corpus.
        if (!string.IsNullOrEmpty(flags.Corpus) && flags.Corpus != "hostile") return Deny(store, "invalid_usage", "/corpus", flags.Json, parsed.Command);

        // No positional command means help, and --help wins over any command. Help runs before the
        // rate check, so it is never rate limited.
        string command = parsed.Command ?? "help";
        if (flags.Help || command == "help") return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        // MutatingCount grows only through Bump on successful mutating commands, so only successes
        // use up the budget. With store.RateLimit 3, the fourth mutating call after three
        // successes is refused.
        if (Mutating.Contains(command) && store.MutatingCount >= store.RateLimit)
            return Deny(store, "rate_limited", "/rate", flags.Json, command);
        return command switch
        {
            "finalize" => RunFinalize(store, flags),
            "validate" => RunValidate(store, flags),
            "scan" => RunScan(store, flags),
            "quarantine" => RunQuarantine(store, flags),
            "cleanup" => RunCleanup(store, flags),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, command),
        };
    }

    private static DramenexExtCliResult RunFinalize(DramenexExtCatalogFinalizeStore store, FlagState flags)
    {
        string caller = flags.Caller ?? DefaultCaller;
        // A hostile corpus is refused before staging, so no sibling CLI runs and nothing is
        // recorded as failed.
        if (flags.Corpus == "hostile") return DenyHostile(store, flags, "finalize");
        StageResult staged = StageUpload(store, flags, "finalize");
        if (!staged.Ok) return staged.Result!;

        DramenexExtCatalogUploadRecord record = staged.Record!;
        // --incomplete skips upload and resume during staging and also forces this failure even
        // when the record reports complete. RememberFailed keeps the record so cleanup can later
        // find it.
        if (!record.Complete || flags.Incomplete)
        {
            RememberFailed(store, record, "incomplete_upload");
            return Deny(store, "incomplete_upload", "/upload", flags.Json, "finalize");
        }
        // --timeout fails after staging but before bytes are fetched; the scan policy itself is
        // only built here with timeout false.
        if (flags.Timeout)
        {
            RememberFailed(store, record, "scanner_timeout");
            return Deny(store, "scanner_timeout", "/scan/timeout", flags.Json, "finalize");
        }

        // Writes the fixture bytes file for this upload key before any check, so a later failure
        // still leaves that file in store.Files.
        JsonObject bytes = FetchUploadedBytes(store, record, hostile: false);
        string? hostile = HostileReason(bytes);
        if (hostile is not null)
        {
            RememberFailed(store, record, "hostile_rejected");
            return DenyHostile(store, flags, "finalize");
        }

        JsonObject validation = ValidationReport(bytes, record, staged.Signed!);
        if (validation["ok"]?.GetValue<bool>() != true)
        {
            RememberFailed(store, record, "validation_failed");
            return Deny(store, "validation_failed", "/validation", flags.Json, "finalize");
        }

        JsonObject scan = ScanPolicy(false);
        // Uniqueness is checked only after validation passes, and only against releases that are
        // already catalog-visible.
        var conflict = UniquenessConflict(store, record, flags);
        if (conflict is not null)
        {
            RememberFailed(store, record, conflict.Value.Code);
            return Deny(store, conflict.Value.Code, conflict.Value.Pointer, flags.Json, "finalize");
        }

        // The id depends only on package id, version and digest. Finalizing the same triple again
        // yields the same id, and an existing visible record is reused and reported as idempotent.
        string releaseId = MintReleaseId(record.PackageId, record.Version, record.Digest);
        store.Releases.TryGetValue(releaseId, out DramenexExtCatalogFinalizeRecord? prior);
        // idempotent below is true whenever any record already sat under this id, while the
        // existing object is reused only if it was visible.
        DramenexExtCatalogFinalizeRecord finalized = prior is { CatalogVisible: true } ? prior : new DramenexExtCatalogFinalizeRecord
        {
            CatalogVisible = true,
            Complete = true,
            Digest = record.Digest,
            Owner = record.Owner,
            PackageId = record.PackageId,
            ReleaseId = releaseId,
            UploadId = record.UploadId,
            UploadKey = record.UploadKey,
            Version = record.Version,
        };
        // These resets run on both branches, so a reused record always ends visible, not failed
        // and not quarantined.
        finalized.CatalogVisible = true;
        finalized.Failed = false;
        finalized.Quarantined = false;
        store.Releases[releaseId] = finalized;
        store.LastReleaseId = releaseId;
        // The audit entry is attributed to the upload record's owner, not to --publisher.
        Bump(store, "finalize", record.Owner);
        // Writes the release file under the release id plus a report under the same id; the report
        // passes through the release-record overload of WriteReportTree.
        WriteReleaseTree(store, finalized, validation, scan);

        JsonObject document = FinalizeDocument(store, finalized, staged, validation, scan, caller, prior is not null);
        return Succeed(
            store,
            flags,
            document,
            $"dramenex-ext catalog-finalize: finalized {releaseId} catalogVisible=true liveHttp=false\n",
            "finalize");
    }

    /// <summary>
    /// Stages and validates like finalize but never checks --incomplete or --timeout and records no
    /// release; success leaves catalog visibility untouched.
    /// </summary>
    private static DramenexExtCliResult RunValidate(DramenexExtCatalogFinalizeStore store, FlagState flags)
    {
        string caller = flags.Caller ?? DefaultCaller;
        if (flags.Corpus == "hostile") return DenyHostile(store, flags, "validate");
        StageResult staged = StageUpload(store, flags, "validate");
        if (!staged.Ok) return staged.Result!;
        DramenexExtCatalogUploadRecord record = staged.Record!;
        JsonObject bytes = FetchUploadedBytes(store, record, hostile: false);
        if (HostileReason(bytes) is not null)
        {
            RememberFailed(store, record, "hostile_rejected");
            return DenyHostile(store, flags, "validate");
        }
        JsonObject validation = ValidationReport(bytes, record, staged.Signed!);
        if (validation["ok"]?.GetValue<bool>() != true)
        {
            RememberFailed(store, record, "validation_failed");
            return Deny(store, "validation_failed", "/validation", flags.Json, "validate");
        }
        Bump(store, "validate", record.Owner);
        // Picks the upload-record overload, so the report is keyed by upload id and its
        // catalogVisible comes from the upload record.
        WriteReportTree(store, record, validation, null);
        JsonObject document = ValidateDocument(store, staged, validation, caller);
        return Succeed(store, flags, document, $"dramenex-ext catalog-finalize: validated {record.UploadId} catalogVisible=false\n", "validate");
    }

    /// <summary>
    /// Fetches bytes only to write the bytes file; their contents are not checked, and without
    /// --timeout the scan policy always passes.
    /// </summary>
    private static DramenexExtCliResult RunScan(DramenexExtCatalogFinalizeStore store, FlagState flags)
    {
        string caller = flags.Caller ?? DefaultCaller;
        if (flags.Corpus == "hostile") return DenyHostile(store, flags, "scan");
        StageResult staged = StageUpload(store, flags, "scan");
        if (!staged.Ok) return staged.Result!;
        DramenexExtCatalogUploadRecord record = staged.Record!;
        FetchUploadedBytes(store, record, hostile: false);
        if (flags.Timeout)
        {
            RememberFailed(store, record, "scanner_timeout");
            return Deny(store, "scanner_timeout", "/scan/timeout", flags.Json, "scan");
        }
        JsonObject scan = ScanPolicy(false);
        Bump(store, "scan", record.Owner);
        WriteReportTree(store, record, null, scan);
        JsonObject document = ScanDocument(store, staged, scan, caller);
        return Succeed(store, flags, document, $"dramenex-ext catalog-finalize: scanned {record.UploadId} catalogVisible=false\n", "scan");
    }

    /// <summary>
    /// The one handler that accepts a hostile corpus; the fixture is then built with an unsafe
    /// archive and the item is held out of the catalog.
    /// </summary>
    private static DramenexExtCliResult RunQuarantine(DramenexExtCatalogFinalizeStore store, FlagState flags)
    {
        string caller = flags.Caller ?? DefaultCaller;
        StageResult staged = StageUpload(store, flags, "quarantine");
        if (!staged.Ok) return staged.Result!;
        DramenexExtCatalogUploadRecord record = staged.Record!;
        bool hostile = flags.Corpus == "hostile";
        JsonObject bytes = FetchUploadedBytes(store, record, hostile);
        // Quarantines are keyed by upload id, so quarantining the same upload again replaces the
        // earlier item and file.
        string quarantineId = record.UploadId;
        var item = new DramenexExtCatalogFinalizeRecord
        {
            CatalogVisible = false,
            Corpus = hostile ? "hostile" : "held",
            Digest = record.Digest,
            Owner = record.Owner,
            PackageId = record.PackageId,
            QuarantineId = quarantineId,
            Quarantined = true,
            UploadId = record.UploadId,
            UploadKey = record.UploadKey,
            Version = record.Version,
        };
        store.Quarantines[quarantineId] = item;
        store.LastQuarantineId = quarantineId;
        Bump(store, "quarantine", item.Owner);
        // The quarantine file is written only by this handler and removed only by cleanup's
        // quarantine loop.
        store.Files[CatalogFinalizeRoot($"quarantine/{quarantineId}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["catalogVisible"] = false,
            ["corpus"] = item.Corpus,
            ["digest"] = item.Digest,
            ["liveHttp"] = false,
            ["packageId"] = item.PackageId,
            ["quarantineId"] = quarantineId,
            ["uploadId"] = item.UploadId,
        }) + "\n";
        JsonObject document = QuarantineDocument(store, item, staged, caller, bytes);
        return Succeed(store, flags, document, $"dramenex-ext catalog-finalize: quarantined {quarantineId} catalogVisible=false\n", "quarantine");
    }

    private static DramenexExtCliResult RunCleanup(DramenexExtCatalogFinalizeStore store, FlagState flags)
    {
        string caller = flags.Caller ?? DefaultCaller;
        // The target falls back from --release-id to --upload-id, then to the last quarantine,
        // then to the last failed upload. When none is set, every non-visible release and every
        // quarantine is removed.
        string? targetId = flags.ReleaseId ?? flags.UploadId ?? store.LastQuarantineId ?? store.LastFailedId;
        // A target naming a visible release is refused outright; visible releases are also skipped
        // in the loop below, so cleanup never removes one.
        if (!string.IsNullOrEmpty(targetId) && store.Releases.TryGetValue(targetId, out DramenexExtCatalogFinalizeRecord? visibleTarget) && visibleTarget.CatalogVisible)
            return Deny(store, "invalid_usage", "/release", flags.Json, "cleanup");

        List<string> removed = new();
        foreach (string releaseId in store.Releases.Keys.ToArray())
        {
            DramenexExtCatalogFinalizeRecord? item = store.Releases[releaseId];
            if (item.CatalogVisible) continue;
            // A record matches the target by its key or by its upload id, so one upload id reaches
            // a failed release record and a quarantine held for the same upload.
            if (!string.IsNullOrEmpty(targetId) && releaseId != targetId && item.UploadId != targetId) continue;
            // Failed records carry the upload id as ReleaseId, so this also removes the report
            // that validate or scan wrote under the upload id.
            store.Files.Remove(CatalogFinalizeRoot($"releases/{item.ReleaseId}.json"));
            store.Files.Remove(CatalogFinalizeRoot($"bytes/{item.UploadKey}.json"));
            store.Files.Remove(CatalogFinalizeRoot($"reports/{item.ReleaseId}.json"));
            store.Releases.Remove(releaseId);
            removed.Add(releaseId);
        }
        foreach (string quarantineId in store.Quarantines.Keys.ToArray())
        {
            DramenexExtCatalogFinalizeRecord item = store.Quarantines[quarantineId];
            if (!string.IsNullOrEmpty(targetId) && quarantineId != targetId && item.UploadId != targetId) continue;
            store.Files.Remove(CatalogFinalizeRoot($"quarantine/{quarantineId}.json"));
            store.Files.Remove(CatalogFinalizeRoot($"bytes/{item.UploadKey}.json"));
            store.Quarantines.Remove(quarantineId);
            removed.Add(quarantineId);
        }
        // Pointers to removed items are cleared. After cleaning the last quarantine, the next
        // unflagged cleanup falls back to the last failed id rather than a stale one.
        if (store.LastQuarantineId is not null && !store.Quarantines.ContainsKey(store.LastQuarantineId)) store.LastQuarantineId = null;
        if (store.LastFailedId is not null && !store.Releases.ContainsKey(store.LastFailedId)) store.LastFailedId = null;
        // Cleanup always counts as a mutation, even when nothing was removed, and is attributed to
        // --publisher or "dev.example".
        Bump(store, "cleanup", flags.Publisher ?? "dev.example");
        JsonObject document = CleanupDocument(store, removed, caller);
        return Succeed(store, flags, document, $"dramenex-ext catalog-finalize: cleaned {removed.Count} catalogVisible=false\n", "cleanup");
    }

    /// <summary>
    /// Steps run in a fixed order: register and authorize, publish, signing create and sign, draft,
    /// then upload and resume. The first failing step ends staging with a diagnostic that prefers
    /// that step's own code and pointer. The sub-stores live on the store, so their state
    /// accumulates across runs.
    /// </summary>
    private static StageResult StageUpload(DramenexExtCatalogFinalizeStore store, FlagState flags, string command)
    {
        string publisher = flags.Publisher ?? "dev.example";

        // Compose the sibling publisher-auth CLI without spawning.
        DramenexExtCliResult registered = DramenexExtPublisherAuth.Run(store.Auth, ["--json", "register", "--publisher", publisher]);
        if (!registered.Ok) return FailStage(store, registered, "/auth/register", flags, command);
        List<string> authorize = ["--json", "authorize"];
        // The session is forwarded only when given; otherwise authorize runs with its own
        // defaults.
        if (!string.IsNullOrEmpty(flags.Session)) { authorize.Add("--session"); authorize.Add(flags.Session!); }
        DramenexExtCliResult authorized = DramenexExtPublisherAuth.Run(store.Auth, authorize);
        if (!authorized.Ok) return FailStage(store, authorized, "/auth/authorize", flags, command);

        List<string> publish = ["--json", "publish", "--publisher", publisher];
        if (!string.IsNullOrEmpty(flags.PackageId)) { publish.Add("--package-id"); publish.Add(flags.PackageId!); }
        DramenexExtCliResult published = DramenexExtCatalogArtifact.Run(store.Catalog, publish);
        if (!published.Ok) return FailStage(store, published, "/catalog/publish", flags, command);

        DramenexExtCliResult created = DramenexExtSigning.Run(store.Signing, ["--json", "signing", "create"]);
        if (!created.Ok) return FailStage(store, created, "/signing/create", flags, command);
        DramenexExtCliResult signed = DramenexExtSigning.Run(store.Signing, ["--json", "signing", "sign"]);
        if (!signed.Ok) return FailStage(store, signed, "/signing/sign", flags, command);

        List<string> draft = ["--json", "draft"];
        // AppendFlag drops empty values, so only flags the user actually supplied reach the draft
        // and the upload CLI's defaults cover the rest.
        AppendFlag(draft, "--package-id", flags.PackageId);
        AppendFlag(draft, "--publisher", flags.Publisher);
        AppendFlag(draft, "--owner", flags.Owner);
        AppendFlag(draft, "--version", flags.Version);
        AppendFlag(draft, "--digest", flags.Digest);
        AppendFlag(draft, "--size", flags.Size);
        AppendFlag(draft, "--id", flags.Id);
        AppendFlag(draft, "--session", flags.Session);
        AppendFlag(draft, "--checksum", flags.Checksum);
        AppendFlag(draft, "--content-type", flags.ContentType);
        DramenexExtCliResult drafted = DramenexExtCatalogUpload.Run(store.Upload, draft);
        // not_drafted is not in ExitCodes, so its exit code comes from DramenexExtCli.ExitCodes,
        // or 1 if it is not there either.
        if (!drafted.Ok) return FailStage(store, drafted, "/upload/draft", flags, command, drafted.Code ?? "not_drafted");
        // The upload id must appear both in the draft's JSON and in store.Upload.Drafts; a missing
        // id or a draft not held there ends staging with not_drafted at /upload-id.
        string? uploadId = drafted.Json.TryGetProperty("uploadId", out JsonElement id) ? id.GetString() : null;
        if (string.IsNullOrEmpty(uploadId) || !store.Upload.Drafts.TryGetValue(uploadId, out DramenexExtCatalogUploadRecord? record))
            return new StageResult { Ok = false, Result = Deny(store, "not_drafted", "/upload-id", flags.Json, command) };

        // Placeholders report ok with exit 0, so the compose view still has upload and resume
        // entries when --incomplete skips those steps.
        DramenexExtCliResult uploaded = DummyProbe();
        DramenexExtCliResult resumed = DummyProbe();
        if (!flags.Incomplete)
        {
            // The upload is sent interrupted and then resumed, so both upload paths run on every
            // complete staging.
            uploaded = DramenexExtCatalogUpload.Run(store.Upload, ["--json", "upload", "--interrupted", "--upload-id", uploadId!]);
            if (!uploaded.Ok) return FailStage(store, uploaded, "/upload/upload", flags, command, uploaded.Code ?? "invalid_usage");
            resumed = DramenexExtCatalogUpload.Run(store.Upload, ["--json", "resume", "--upload-id", uploadId!]);
            if (!resumed.Ok) return FailStage(store, resumed, "/upload/resume", flags, command, resumed.Code ?? "invalid_usage");
        }

        // Compose the thin developer CLI's local fixture view only.
        DramenexExtCliResult thinNew = DramenexExtCli.Run(store.Cli, ["new"]);
        // Results of these three calls are never checked; they are only summarized in the compose
        // view.
        DramenexExtCliResult thinInspect = DramenexExtCli.Run(store.Cli, ["inspect"]);
        DramenexExtCliResult thinProfile = DramenexExtCli.Run(store.Cli, ["profile"]);

        // On success every probe field is set and Result stays null; callers read Record and
        // Signed with the null-forgiving operator on that basis.
        return new StageResult
        {
            Ok = true,
            Record = record!,
            Drafted = drafted,
            Uploaded = uploaded,
            Resumed = resumed,
            Registered = registered,
            Authorized = authorized,
            Published = published,
            Created = created,
            Signed = signed,
            ThinNew = thinNew,
            ThinInspect = thinInspect,
            ThinProfile = thinProfile,
        };
    }

    /// <summary>
    /// The sub-result's own code and pointer win over the fallback code and the local pointer, so a
    /// failed sign step reports signing's diagnostic rather than a generic /signing/sign one.
    /// </summary>
    private static StageResult FailStage(
        DramenexExtCatalogFinalizeStore store,
        DramenexExtCliResult result,
        string pointer,
        FlagState flags,
        string command,
        string? fallback = "invalid_usage")
    {
        return new StageResult
        {
            Ok = false,
            Result = Deny(store, result.Code ?? fallback!, result.Pointer ?? pointer, flags.Json, command),
        };
    }

    private static void AppendFlag(List<string> argv, string name, string? value)
    {
        if (string.IsNullOrEmpty(value)) return;
        argv.Add(name);
        argv.Add(value);
    }

    /// <summary>
    /// No bytes are downloaded; the fixture is built from the upload record and stored at
    /// bytes/{UploadKey}.json, replacing any earlier copy for that key.
    /// </summary>
    private static JsonObject FetchUploadedBytes(DramenexExtCatalogFinalizeStore store, DramenexExtCatalogUploadRecord record, bool hostile)
    {
        JsonObject bytes = FixtureBytes(record, hostile);
        store.Files[CatalogFinalizeRoot($"bytes/{record.UploadKey}.json")] = DramenexExtCli.CanonicalJson(bytes) + "\n";
        return bytes;
    }

    /// <summary>
    /// Only the three archive flags depend on hostile. Every other section is built with ok=true
    /// and echoes the record's package id, version and digest, so a non-hostile fixture passes
    /// every byte-derived check in ValidationReport.
    /// </summary>
    private static JsonObject FixtureBytes(DramenexExtCatalogUploadRecord record, bool hostile)
    {
        JsonObject archive = new()
        {
            ["absolutePaths"] = false,
            ["format"] = "zip",
            ["safe"] = !hostile,
            ["traversal"] = hostile,
            ["zipBomb"] = false,
            ["zipSlip"] = hostile,
        };
        JsonObject document = new()
        {
            ["archive"] = archive,
            ["cells"] = new JsonObject { ["ok"] = true },
            ["compatibility"] = new JsonObject { ["ok"] = true, ["runtime"] = Contract },
            ["config"] = new JsonObject { ["ok"] = true },
            ["contentType"] = record.ContentType,
            ["digest"] = record.Digest,
            ["events"] = new JsonObject { ["ok"] = true },
            ["fetch"] = "fixture-record",
            ["layout"] = new JsonObject
            {
                ["files"] = ToArray(["LICENSE", "config/schema.json", "dramenex.extension.json", "provenance.json", "sbom.json", "wit/world.wit"]),
                ["ok"] = true,
            },
            ["license"] = new JsonObject { ["ok"] = true, ["spdx"] = "MIT" },
            ["liveHttp"] = false,
            ["manifest"] = new JsonObject { ["id"] = record.PackageId, ["ok"] = true, ["version"] = record.Version },
            ["permissions"] = new JsonObject { ["grants"] = new JsonArray(), ["ok"] = true },
            ["provenance"] = new JsonObject { ["ok"] = true, ["source"] = "fixture" },
            ["sbom"] = new JsonObject { ["components"] = new JsonArray(), ["ok"] = true },
            ["semantics"] = new JsonObject { ["ok"] = true },
            ["size"] = record.Size,
            ["uploadId"] = record.UploadId,
            ["uploadKey"] = record.UploadKey,
            ["wit"] = new JsonObject { ["ok"] = true, ["worlds"] = ToArray(["dramenex:extension/world"]) },
        };
        return document;
    }

    /// <summary>
    /// Any of zipSlip, traversal, zipBomb or absolutePaths being true, or safe being explicitly
    /// false, marks the bytes hostile; a missing archive object or missing keys count as not
    /// hostile.
    /// </summary>
    private static string? HostileReason(JsonObject bytes)
    {
        if (bytes["archive"] is not JsonObject archive) return null;
        if (archive["zipSlip"]?.GetValue<bool>() == true
            || archive["traversal"]?.GetValue<bool>() == true
            || archive["zipBomb"]?.GetValue<bool>() == true
            || archive["absolutePaths"]?.GetValue<bool>() == true
            || archive["safe"]?.GetValue<bool>() == false)
        {
            return "hostile_rejected";
        }
        return null;
    }

    /// <summary>
    /// Builds one entry per Checks name and sets overall ok only if all of them are true. The
    /// metadata keys are added after ok is computed, so they never affect it.
    /// </summary>
    private static JsonObject ValidationReport(JsonObject bytes, DramenexExtCatalogUploadRecord record, DramenexExtCliResult signed)
    {
        JsonObject checks = new()
        {
            ["archiveSafety"] = new JsonObject { ["ok"] = bytes["archive"]?["safe"]?.GetValue<bool>() == true && bytes["archive"]?["zipSlip"]?.GetValue<bool>() != true },
            ["cells"] = new JsonObject { ["ok"] = ObjOk(bytes, "cells") },
            ["compatibility"] = new JsonObject { ["ok"] = ObjOk(bytes, "compatibility") },
            ["config"] = new JsonObject { ["ok"] = ObjOk(bytes, "config") },
            ["digest"] = new JsonObject { ["ok"] = bytes["digest"]?.GetValue<string>() == record.Digest },
            ["events"] = new JsonObject { ["ok"] = ObjOk(bytes, "events") },
            ["key"] = new JsonObject { ["ok"] = signed.Ok, ["keyClass"] = "test" },
            ["layout"] = new JsonObject { ["ok"] = ObjOk(bytes, "layout") },
            ["license"] = new JsonObject { ["ok"] = ObjOk(bytes, "license") },
            ["manifest"] = new JsonObject { ["ok"] = ObjOk(bytes, "manifest") && bytes["manifest"]?["id"]?.GetValue<string>() == record.PackageId },
            ["permissions"] = new JsonObject { ["ok"] = ObjOk(bytes, "permissions") },
            ["provenance"] = new JsonObject { ["ok"] = ObjOk(bytes, "provenance") },
            ["publisher"] = new JsonObject { ["ok"] = !string.IsNullOrEmpty(record.Owner) },
            ["sbom"] = new JsonObject { ["ok"] = ObjOk(bytes, "sbom") },
            ["semantics"] = new JsonObject { ["ok"] = ObjOk(bytes, "semantics") },
            ["signature"] = new JsonObject { ["ok"] = signed.Ok },
            ["wit"] = new JsonObject { ["ok"] = ObjOk(bytes, "wit") },
        };
        bool ok = Checks.All(name => checks[name]?["ok"]?.GetValue<bool>() == true);
        checks["checks"] = ToArray(Checks);
        checks["fetchedBytes"] = true;
        checks["liveHttp"] = false;
        checks["ok"] = ok;
        return checks;
    }

    /// <summary>
    /// A section passes only if it is a JSON object whose ok is exactly true; a missing section, a
    /// non-object or ok=false all fail.
    /// </summary>
    private static bool ObjOk(JsonObject root, string name) =>
        root[name] is JsonObject inner && inner["ok"]?.GetValue<bool>() == true;

    /// <summary>
    /// A timeout turns every ok to false; both callers here pass false, so the returned policy
    /// always passes.
    /// </summary>
    private static JsonObject ScanPolicy(bool timeout) => new()
    {
        ["malware"] = new JsonObject { ["ok"] = !timeout, ["policy"] = "deny-known-bad" },
        ["ok"] = !timeout,
        ["timeout"] = timeout,
        ["vulnerability"] = new JsonObject { ["ok"] = !timeout, ["policy"] = "deny-critical" },
    };

    /// <summary>
    /// The owner comes from --publisher, then --owner, then the record. Only visible releases are
    /// compared, and the first rule hit in dictionary order wins. Example: visible notes 1.0.0 with
    /// digest A by owner X, and a new upload of notes 1.0.0 with digest B by X, gives
    /// version_conflict.
    /// </summary>
    private static (string Code, string Pointer)? UniquenessConflict(DramenexExtCatalogFinalizeStore store, DramenexExtCatalogUploadRecord record, FlagState flags)
    {
        string owner = flags.Publisher ?? flags.Owner ?? record.Owner;
        foreach (DramenexExtCatalogFinalizeRecord item in store.Releases.Values)
        {
            if (!item.CatalogVisible) continue;
            if (item.PackageId == record.PackageId && item.Version == record.Version && item.Digest == record.Digest)
            {
                // An exact package, version and digest match by the same owner ends the search
                // with no conflict, so finalizing it again is idempotent without checking the
                // remaining releases.
                if (owner != item.Owner) return ("identity_conflict", "/identity");
                return null;
            }
            if (item.PackageId == record.PackageId && owner != item.Owner) return ("identity_conflict", "/identity");
            if (item.PackageId == record.PackageId && item.Version == record.Version && item.Digest != record.Digest)
                return ("version_conflict", "/version");
            if (item.Digest == record.Digest && (item.PackageId != record.PackageId || item.Version != record.Version))
                return ("digest_conflict", "/digest");
        }
        return null;
    }

    /// <summary>
    /// Failed attempts are stored in Releases under the upload id rather than a minted release id.
    /// A retry of the same upload overwrites the earlier failure, and cleanup can find it through
    /// LastFailedId.
    /// </summary>
    private static void RememberFailed(DramenexExtCatalogFinalizeStore store, DramenexExtCatalogUploadRecord record, string code)
    {
        store.LastFailedId = record.UploadId;
        store.Releases[record.UploadId] = new DramenexExtCatalogFinalizeRecord
        {
            CatalogVisible = false,
            Code = code,
            Complete = record.Complete,
            Digest = record.Digest,
            Failed = true,
            Owner = record.Owner,
            PackageId = record.PackageId,
            ReleaseId = record.UploadId,
            UploadId = record.UploadId,
            UploadKey = record.UploadKey,
            Version = record.Version,
        };
    }

    /// <summary>
    /// Always points at /corpus, even when the rejection came from the fetched bytes rather than
    /// the --corpus flag.
    /// </summary>
    private static DramenexExtCliResult DenyHostile(DramenexExtCatalogFinalizeStore store, FlagState flags, string command) =>
        Deny(store, "hostile_rejected", "/corpus", flags.Json, command);

    private static void Bump(DramenexExtCatalogFinalizeStore store, string command, string publisher)
    {
        // MutatingCount never decreases in this class, so once a store reaches its budget every
        // later mutating command on it is refused.
        store.MutatingCount++;
        store.Audit.Add(new JsonObject { ["command"] = command, ["liveHttp"] = false, ["publisher"] = publisher });
        // The audit trail keeps only the newest 64 entries.
        if (store.Audit.Count > 64) store.Audit.RemoveAt(0);
    }

    private static void WriteReleaseTree(DramenexExtCatalogFinalizeStore store, DramenexExtCatalogFinalizeRecord record, JsonObject? validation, JsonObject? scan)
    {
        store.Files[CatalogFinalizeRoot($"releases/{record.ReleaseId}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["catalogVisible"] = true,
            ["digest"] = record.Digest,
            ["liveHttp"] = false,
            ["owner"] = record.Owner,
            ["packageId"] = record.PackageId,
            ["releaseId"] = record.ReleaseId,
            ["uploadId"] = record.UploadId,
            ["version"] = record.Version,
        }) + "\n";
        WriteReportTree(store, record, validation, scan);
    }

    /// <summary>
    /// Overload resolution picks this version for upload records. The scan and validation objects
    /// are deep-cloned because a JsonNode can have only one parent, and the same objects are placed
    /// in the returned document afterwards.
    /// </summary>
    private static void WriteReportTree(DramenexExtCatalogFinalizeStore store, DramenexExtCatalogUploadRecord record, JsonObject? validation, JsonObject? scan)
    {
        string reportId = record.UploadId;
        store.Files[CatalogFinalizeRoot($"reports/{reportId}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["catalogVisible"] = record.CatalogVisible,
            ["liveHttp"] = false,
            ["scan"] = scan?.DeepClone(),
            ["uploadId"] = record.UploadId,
            ["validation"] = validation?.DeepClone(),
        }) + "\n";
    }

    private static void WriteReportTree(
        DramenexExtCatalogFinalizeStore store,
        DramenexExtCatalogFinalizeRecord record,
        JsonObject? validation,
        JsonObject? scan)
    {
        // A release record is filed under its release id when present and under its upload id
        // otherwise, which is why failed records, whose ReleaseId equals UploadId, share one
        // report path.
        string reportId = string.IsNullOrEmpty(record.ReleaseId) ? record.UploadId : record.ReleaseId;
        store.Files[CatalogFinalizeRoot($"reports/{reportId}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["catalogVisible"] = record.CatalogVisible,
            ["liveHttp"] = false,
            ["scan"] = scan?.DeepClone(),
            ["uploadId"] = record.UploadId,
            ["validation"] = validation?.DeepClone(),
        }) + "\n";
    }

    /// <summary>
    /// Validation and scan are inserted directly here; that works only because the report tree used
    /// clones, so these nodes have no parent yet.
    /// </summary>
    private static JsonObject FinalizeDocument(DramenexExtCatalogFinalizeStore store, DramenexExtCatalogFinalizeRecord record, StageResult staged, JsonObject validation, JsonObject scan, string caller, bool idempotent) => new()
    {
        ["caller"] = caller,
        ["callers"] = ToArray(Callers),
        ["catalogVisible"] = true,
            ["command"] = "finalize",
            ["compose"] = ComposeView(staged),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["digest"] = record.Digest,
            ["documentKind"] = DocumentKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["fetch"] = "fixture-record",
            ["fetchedBytes"] = true,
        ["idempotent"] = idempotent,
        ["immutable"] = true,
            ["kind"] = Library,
            ["library"] = Library,
            ["liveHttp"] = false,
            ["ok"] = true,
            ["owner"] = record.Owner,
            ["packageId"] = record.PackageId,
        ["paths"] = new JsonObject
        {
            ["bytes"] = CatalogFinalizeRoot($"bytes/{record.UploadKey}.json"),
            ["release"] = CatalogFinalizeRoot($"releases/{record.ReleaseId}.json"),
            ["root"] = Prefix,
        },
            ["portalMatrix"] = PortalMatrix,
            ["releaseId"] = record.ReleaseId,
            ["sameLibrary"] = true,
            ["scan"] = scan,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
        ["uniqueness"] = new JsonObject
        {
            ["digest"] = true,
            ["identity"] = true,
            ["version"] = true,
        },
        ["uploadId"] = record.UploadId,
        ["uploadKey"] = record.UploadKey,
        ["validation"] = validation,
        ["version"] = record.Version,
    };

    private static JsonObject ValidateDocument(DramenexExtCatalogFinalizeStore store, StageResult staged, JsonObject validation, string caller)
    {
        DramenexExtCatalogUploadRecord record = staged.Record!;
        return new JsonObject
        {
            ["caller"] = caller,
            ["callers"] = ToArray(Callers),
            ["catalogVisible"] = false,
            ["command"] = "validate",
            ["compose"] = ComposeView(staged),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["digest"] = record.Digest,
            ["documentKind"] = DocumentKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["fetch"] = "fixture-record",
            ["fetchedBytes"] = true,
            ["kind"] = Library,
            ["library"] = Library,
            ["liveHttp"] = false,
            ["ok"] = true,
            ["owner"] = record.Owner,
            ["packageId"] = record.PackageId,
        ["paths"] = new JsonObject
        {
            ["bytes"] = CatalogFinalizeRoot($"bytes/{record.UploadKey}.json"),
            ["root"] = Prefix,
        },
            ["portalMatrix"] = PortalMatrix,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
            ["uploadId"] = record.UploadId,
            ["validation"] = validation,
            ["version"] = record.Version,
        };
    }

    /// <summary>
    /// Carries no digest, paths or validation, since scan writes only a report and never fetches
    /// bytes for checking.
    /// </summary>
    private static JsonObject ScanDocument(DramenexExtCatalogFinalizeStore store, StageResult staged, JsonObject scan, string caller)
    {
        DramenexExtCatalogUploadRecord record = staged.Record!;
        return new JsonObject
        {
            ["caller"] = caller,
            ["callers"] = ToArray(Callers),
            ["catalogVisible"] = false,
            ["command"] = "scan",
            ["compose"] = ComposeView(staged),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["documentKind"] = DocumentKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["kind"] = Library,
            ["library"] = Library,
            ["liveHttp"] = false,
            ["ok"] = true,
            ["owner"] = record.Owner,
            ["packageId"] = record.PackageId,
            ["portalMatrix"] = PortalMatrix,
            ["sameLibrary"] = true,
            ["scan"] = scan,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
            ["uploadId"] = record.UploadId,
        };
    }

    /// <summary>
    /// The fetch value is read back from the fixture bytes rather than repeated as a constant.
    /// </summary>
    private static JsonObject QuarantineDocument(DramenexExtCatalogFinalizeStore store, DramenexExtCatalogFinalizeRecord record, StageResult staged, string caller, JsonObject bytes) => new()
    {
        ["caller"] = caller,
        ["catalogVisible"] = false,
        ["command"] = "quarantine",
        ["compose"] = ComposeView(staged),
        ["contract"] = Contract,
        ["contractVersion"] = ContractVersion,
        ["corpus"] = record.Corpus,
        ["deployment"] = false,
        ["digest"] = record.Digest,
        ["documentKind"] = DocumentKind,
        ["executedGuest"] = false,
        ["exitCode"] = 0,
        ["fetch"] = bytes["fetch"]?.GetValue<string>(),
        ["fetchedBytes"] = true,
        ["kind"] = Library,
        ["library"] = Library,
        ["liveHttp"] = false,
        ["ok"] = true,
        ["owner"] = record.Owner,
        ["packageId"] = record.PackageId,
        ["portalMatrix"] = PortalMatrix,
        ["quarantineId"] = record.QuarantineId,
        ["quarantined"] = true,
        ["sameLibrary"] = true,
        ["spawn"] = false,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store),
        ["tree"] = Prefix,
        ["uploadId"] = record.UploadId,
    };

    /// <summary>
    /// Lists every removed release and quarantine key, with cleaned as their count; zero removed is
    /// still a success.
    /// </summary>
    private static JsonObject CleanupDocument(DramenexExtCatalogFinalizeStore store, List<string> removed, string caller) => new()
    {
        ["caller"] = caller,
        ["catalogVisible"] = false,
        ["cleaned"] = removed.Count,
        ["command"] = "cleanup",
        ["contract"] = Contract,
        ["contractVersion"] = ContractVersion,
        ["deployment"] = false,
        ["documentKind"] = DocumentKind,
        ["executedGuest"] = false,
        ["exitCode"] = 0,
        ["expired"] = true,
        ["kind"] = Library,
        ["library"] = Library,
        ["liveHttp"] = false,
        ["ok"] = true,
        ["portalMatrix"] = PortalMatrix,
        ["removed"] = ToArray(removed),
        ["sameLibrary"] = true,
        ["spawn"] = false,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store),
        ["tree"] = Prefix,
    };

    /// <summary>
    /// Uses HelpKind as its document kind and lists AllowedFlags, which omits the short flag forms.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtCatalogFinalizeStore store) => new()
    {
        ["callers"] = ToArray(Callers),
        ["catalogVisible"] = false,
        ["command"] = "help",
        ["commands"] = ToArray(Commands),
        ["contract"] = Contract,
        ["contractVersion"] = ContractVersion,
        ["deployment"] = false,
        ["documentKind"] = HelpKind,
        ["exitCode"] = 0,
        ["flags"] = ToArray(AllowedFlags),
        ["kind"] = Library,
        ["library"] = Library,
        ["liveHttp"] = false,
        ["ok"] = true,
        ["paths"] = new JsonObject { ["root"] = Prefix },
        ["portalMatrix"] = PortalMatrix,
        ["sameLibrary"] = true,
        ["spawn"] = false,
        ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        };

    /// <summary>
    /// Summarizes every sibling CLI step staging ran; upload and resume show the ok placeholders
    /// when --incomplete skipped them.
    /// </summary>
    private static JsonObject ComposeView(StageResult staged) => new()
    {
        ["auth"] = new JsonObject
        {
            ["authorize"] = Probe(staged.Authorized!),
            ["register"] = Probe(staged.Registered!),
        },
        ["catalog"] = Probe(staged.Published!),
        ["cli"] = new JsonObject
        {
            ["inspect"] = Probe(staged.ThinInspect!),
            ["new"] = Probe(staged.ThinNew!),
            ["profile"] = Probe(staged.ThinProfile!),
        },
        ["signing"] = new JsonObject
        {
            ["create"] = Probe(staged.Created!),
            ["sign"] = Probe(staged.Signed!),
        },
        ["upload"] = new JsonObject
        {
            ["draft"] = Probe(staged.Drafted!),
            ["resume"] = Probe(staged.Resumed!),
            ["upload"] = Probe(staged.Uploaded!),
        },
    };

    /// <summary>
    /// A null code stays JSON null, and a null result reports exit 0 with ok false.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult result) => new()
    {
        ["code"] = JsonString(result?.Code),
        ["exitCode"] = result?.ExitCode ?? 0,
        ["ok"] = result?.Ok ?? false,
    };

    /// <summary>
    /// An ok result with status "ok", no code, exit 0, no command, empty output and an empty JSON
    /// object.
    /// </summary>
    private static DramenexExtCliResult DummyProbe() =>
        new(true, "ok", null, 0, null, "", "", JsonDocument.Parse("{}").RootElement.Clone(), false, null, Storage, null);

    /// <summary>
    /// Walks the arguments left to right and stops at the first problem, returning the flags
    /// gathered so far so the caller can still honor an earlier --json.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        FlagState flags = default;
        List<string> positionals = new();
        for (int index = 0; index < argv.Length; index++)
        {
            string raw = argv[index];
            if (raw == "--")
            {
                // Everything after "--" becomes positional without being screened here; Execute
                // has already screened every raw argument.
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (raw.StartsWith("--", StringComparison.Ordinal))
            {
                // Splits at the first '=' only, so "--id=a=b" gives the name --id and the value
                // "a=b".
                int equals = raw.IndexOf('=');
                string name = equals == -1 ? raw : raw[..equals];
                string? attached = equals == -1 ? null : raw[(equals + 1)..];
                if (!LongFlags.TryGetValue(name, out var flag))
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                if (flag.Boolean)
                {
                    if (attached is not null) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                    AssignFlag(ref flags, flag.Key, true, null);
                }
                else
                {
                    // A missing value, or a value starting with '-', is invalid_usage, so "--id
                    // -x" and "--id=-x" are both refused. The value is screened before it is
                    // assigned.
                    string? candidate = attached ?? (index + 1 < argv.Length ? argv[++index] : null);
                    if (candidate is null || candidate.StartsWith('-')) return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals));
                    string? inspected = ScanText(candidate);
                    if (inspected is not null) return Fail(inspected, "/flags", flags, CommandFrom(positionals));
                    // A repeated flag overwrites the earlier value, so the last occurrence wins.
                    AssignFlag(ref flags, flag.Key, false, candidate);
                }
                continue;
            }
            if (raw.StartsWith('-') && raw.Length == 2)
            {
                if (!ShortFlags.TryGetValue(raw, out string? shortKey)) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(raw) ? raw : null);
                AssignFlag(ref flags, shortKey, true, null);
                continue;
            }
            // Longer single-dash forms such as "-qv" fail here with no flag echoed.
            if (raw.StartsWith('-')) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals));
            string? unsafeValue = ScanText(raw);
            if (unsafeValue is not null) return Fail(unsafeValue, "/argv", flags, CommandFrom(positionals));
            positionals.Add(raw);
        }

        string? command = positionals.Count > 0 ? positionals[0] : null;
        // The namespaced form takes at most one command after it, and "catalog-finalize" alone
        // means help. ["catalog-finalize","scan"] gives scan, while ["scan","extra"] fails as
        // invalid_usage.
        if (command == "catalog-finalize")
        {
            if (positionals.Count > 2) return Fail("invalid_usage", "/argv", flags, command);
            command = positionals.Count > 1 ? positionals[1] : "help";
        }
        else if (positionals.Count > 1) return Fail("invalid_usage", "/argv", flags, command);
        // The unknown-command check runs only after the positional count check, so ["bogus","x"]
        // reports invalid_usage rather than unknown_command.
        if (command is not null && !KnownCommands.Contains(command)) return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null);
        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Gives diagnostics the best command guess from positionals seen so far; a bare
    /// "catalog-finalize" yields null.
    /// </summary>
    private static string? CommandFrom(List<string> positionals) =>
        positionals.Count > 0 && positionals[0] == "catalog-finalize"
            ? (positionals.Count > 1 ? positionals[1] : null)
            : positionals.FirstOrDefault();

    /// <summary>
    /// Boolean flags are only ever set to true, so nothing later in the same argument list can
    /// switch one off.
    /// </summary>
    private static void AssignFlag(ref FlagState flags, string key, bool boolean, string? value)
    {
        switch (key)
        {
            case "help": flags.Help = true; break;
            case "json": flags.Json = true; break;
            case "quiet": flags.Quiet = true; break;
            case "verbose": flags.Verbose = true; break;
            case "telemetry": flags.Telemetry = true; break;
            case "noTelemetry": flags.NoTelemetry = true; break;
            case "incomplete": flags.Incomplete = true; break;
            case "timeout": flags.Timeout = true; break;
            case "contractVersion": flags.ContractVersion = value; break;
            case "id": flags.Id = value; break;
            case "project": flags.Project = value; break;
            case "packageId": flags.PackageId = value; break;
            case "publisher": flags.Publisher = value; break;
            case "owner": flags.Owner = value; break;
            case "version": flags.Version = value; break;
            case "digest": flags.Digest = value; break;
            case "size": flags.Size = value; break;
            case "contentType": flags.ContentType = value; break;
            case "checksum": flags.Checksum = value; break;
            case "session": flags.Session = value; break;
            case "uploadId": flags.UploadId = value; break;
            case "releaseId": flags.ReleaseId = value; break;
            case "caller": flags.Caller = value; break;
            case "corpus": flags.Corpus = value; break;
        }
    }

    private static Parsed Fail(string code, string pointer, FlagState flags, string? command = null, string? flag = null) =>
        new(false, code, pointer, flags, command, flag);

    /// <summary>
    /// The document is serialized canonically and parsed back, and the root is cloned so the
    /// element outlives the disposed JsonDocument. JSON mode beats --quiet, and --quiet empties
    /// human output.
    /// </summary>
    private static DramenexExtCliResult Succeed(DramenexExtCatalogFinalizeStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        string json = DramenexExtCli.CanonicalJson(document);
        using JsonDocument parsed = JsonDocument.Parse(json);
        JsonElement element = parsed.RootElement.Clone();
        bool jsonMode = flags.Json;
        string stdout = jsonMode ? json + "\n" : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        // The verbose line goes to stderr only in human mode without --quiet, and reports the
        // store's telemetry opt-in after this run's flags were applied.
        string stderr = !jsonMode && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
            : "";
        DramenexExtCliResult result = new(true, "ok", null, 0, command, stdout, stderr, element, jsonMode, null, store.Storage, element);
        return Seal(result, store);
    }

    /// <summary>
    /// The exit code comes from ExitCodeFor, and status is "cancelled" only for the cancelled code.
    /// In JSON mode the diagnostic goes to stdout; otherwise stdout stays empty and stderr carries
    /// "dramenex-ext: code".
    /// </summary>
    private static DramenexExtCliResult Deny(DramenexExtCatalogFinalizeStore store, string code, string pointer, bool jsonMode, string? command = null, string? flag = null)
    {
        int exit = ExitCodeFor(code);
        string status = code == "cancelled" ? "cancelled" : "failed";
        string json = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["catalogVisible"] = false,
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = exit,
            ["flag"] = JsonString(flag),
            ["library"] = Library,
            ["liveHttp"] = false,
            ["ok"] = false,
            ["pointer"] = pointer,
            ["portalMatrix"] = PortalMatrix,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        });
        using JsonDocument parsed = JsonDocument.Parse(json);
        JsonElement element = parsed.RootElement.Clone();
        DramenexExtCliResult result = new(
            false,
            status,
            code,
            exit,
            command,
            jsonMode ? json + "\n" : "",
            jsonMode ? "" : $"dramenex-ext: {code}\n",
            element,
            jsonMode,
            pointer,
            store.Storage,
            element);
        // Diagnostics are sealed too, so a denial whose command or flag echo would carry blocked
        // text is replaced by a secret_in_cli diagnostic with no command.
        return Seal(result, store);
    }

    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtCatalogFinalizeStore store)
    {
        // Stdout, stderr and the canonical JSON are joined and scanned as one string. If any field
        // carries a blocked substring, even a success result becomes secret_in_cli with exit code
        // 4. Because parts of HostPath are unanchored, "/Users/" or "/.dramenex/" anywhere in the
        // output trips it. So do "bearer " and "sk_test_". The replacement diagnostic always uses
        // secret_in_cli and drops the command name, whichever check matched.
        string inspected = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(inspected)
            || DramenexExtCli.GuestViewExposesSensitiveMaterial(result)
            || ScanText(inspected) is not null)
        {
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        }
        return result;
    }

    /// <summary>
    /// Both fields mirror the same store value.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtCatalogFinalizeStore store) => new()
    {
        ["enabled"] = store.TelemetryOptIn,
        ["optIn"] = store.TelemetryOptIn,
    };

    /// <summary>
    /// Matches exact tokens anywhere in the raw list, including after "--", and is used only before
    /// parsing has run.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Any(item => item is "--json" or "-j");

    /// <summary>
    /// Returns the code for the first offending value in argument order, or null when all pass.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (string value in values)
        {
            string? status = ScanText(value);
            if (status is not null) return status;
        }
        return null;
    }

    /// <summary>
    /// Checks run in a fixed order and the first hit wins: secret material, then private tokens,
    /// then host paths, then key markers. A value holding both "sk_test_" and "ntcmd_" reports
    /// secret_in_cli; null or empty passes.
    /// </summary>
    private static string? ScanText(string? value)
    {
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
        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    /// <summary>
    /// Codes missing from this class's table are looked up in DramenexExtCli.ExitCodes; a code
    /// unknown to both exits with 1.
    /// </summary>
    private static int ExitCodeFor(string? code) => code is not null && ExitCodes.TryGetValue(code, out int value) ? value : DramenexExtCli.ExitCodes.GetValueOrDefault(code!, 1);

    /// <summary>
    /// Copies strings into a new JsonArray in the given order.
    /// </summary>
    private static JsonArray ToArray(IEnumerable<string> values)
    {
        JsonArray array = new();
        foreach (string value in values) array.Add(value);
        return array;
    }

    /// <summary>
    /// Keeps null as a JSON null instead of a string node.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// Hashes "rel:", the salt, ":" and the canonical JSON of the four fields with SHA-256, then
    /// keeps the first 32 of the 64 lowercase hex characters. The id is "rel_" plus 32 hex
    /// characters, 36 in all.
    /// </summary>
    private static string MintReleaseId(string packageId, string version, string digest)
    {
        string material = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = digest,
            ["kind"] = Library,
            ["packageId"] = packageId,
            ["version"] = version,
        });
        string prefix = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"rel:{ReleaseSalt}:{material}"))).ToLowerInvariant();
        return "rel_" + prefix[..RateLimit];
    }

    /// <summary>
    /// Ok false carries the code, pointer and optional echoed flag; Ok true carries the flags and a
    /// command that may be null, meaning help.
    /// </summary>
    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState FlagState,
        string? Command,
        string? Flag);

    /// <summary>
    /// On failure only Ok and Result are set; on success every step result is set and Result stays
    /// null.
    /// </summary>
    private sealed class StageResult
    {
        public bool Ok { get; set; }
        public DramenexExtCliResult? Result { get; set; }
        public DramenexExtCatalogUploadRecord? Record { get; set; }
        public DramenexExtCliResult? Drafted { get; set; }
        public DramenexExtCliResult? Uploaded { get; set; }
        public DramenexExtCliResult? Resumed { get; set; }
        public DramenexExtCliResult? Registered { get; set; }
        public DramenexExtCliResult? Authorized { get; set; }
        public DramenexExtCliResult? Published { get; set; }
        public DramenexExtCliResult? Created { get; set; }
        public DramenexExtCliResult? Signed { get; set; }
        public DramenexExtCliResult? ThinNew { get; set; }
        public DramenexExtCliResult? ThinInspect { get; set; }
        public DramenexExtCliResult? ThinProfile { get; set; }
    }

    /// <summary>
    /// A mutable struct filled by reference in AssignFlag; the copy stored in Parsed keeps whatever
    /// was gathered when parsing stopped.
    /// </summary>
    private struct FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public bool Incomplete;
        public bool Timeout;
        /// <summary>
        /// Kept as text and only parsed to an integer in Execute, where a non-numeric value is
        /// denied as unknown_contract_version.
        /// </summary>
        public string? ContractVersion;
        public string? Id;
        public string? Project;
        public string? PackageId;
        public string? Publisher;
        public string? Owner;
        public string? Version;
        public string? Digest;
        public string? Size;
        public string? ContentType;
        public string? Checksum;
        public string? Session;
        public string? UploadId;
        public string? ReleaseId;
        public string? Caller;
        public string? Corpus;
    }
}
