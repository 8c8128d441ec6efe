/*
 * Simulates an extension catalog upload command line entirely in memory, turning an argument list
 * into a result with stdout, stderr, an exit code and a canonical JSON document. Run and
 * ApplyDocument feed Execute. Execute screens every argument for secrets and host paths, then
 * checks cancellation, storage, flag parsing, contract version, help and the rate limit, and
 * finally dispatches to a draft, upload, resume, abort or status handler. The handlers share one
 * store holding drafts keyed by minted upload ids, a file map, audit and invocation logs, counters
 * and the auth, catalog and CLI sub-stores. Each result passes through Succeed or Deny and then
 * Seal, which can replace it with a secret_in_cli denial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dramenex.Contracts.Extensions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// In-memory analogue of dramenex-ext catalog-upload.
/// Mints opaque server-owned uid_/upl_ keys, 64 MiB quota, 256 KiB parts, presigned direct upload (no base64),
/// resume/abort/status, unknown_command for new/inspect/profile, and nested publisher + project compose.
/// </summary>
public static class DramenexExtCatalogUpload
{
    /// <summary>
    /// Contract name and version are stamped into every success and diagnostic document; Execute
    /// rejects any other requested version.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;

    /// <summary>
    /// Kind names the command family in documents and is also hashed into the seeds used by MintIds
    /// and DefaultDigest, so changing it changes every minted id and default digest.
    /// </summary>
    public const string Kind = "dramenex-ext-catalog-upload";
    public const string HelpKind = "dramenex-ext-catalog-upload-help";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText matches these three canary values literally, in addition to the pattern regexes, so
    /// they are rejected wherever they appear in argv or output.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex5003canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex5003private";

    /// <summary>
    /// Root of every in-memory path and presigned URL; LooksLikeHostPath exempts values starting
    /// with this scheme, so generated paths are not flagged as host paths.
    /// </summary>
    public const string Prefix = "dramenex-ext://catalog-upload/";
    public const string DocumentKind = "dramenex-ext-catalog-upload";
    public const string DefaultPackage = "dev.example.notes";
    public const string DefaultVersion = "1.0.0";
    /// <summary>
    /// Default artifact size of 1 MiB, which TotalPartCount splits into 4 parts of 256 KiB.
    /// </summary>
    public const int DefaultSize = 1048576;
    public const string DefaultContentType = "application/vnd.dramenex.extension";
    /// <summary>
    /// 64 MiB, which holds 64 drafts of the default size.
    /// </summary>
    public const int QuotaBytes = 67108864;
    /// <summary>
    /// 256 KiB per part; TotalPartCount and the interrupted-upload branch both use this size.
    /// </summary>
    public const int PartSize = 262144;
    public const string ExpiresAt = "2099-01-01T00:00:00.000Z";
    public const int RateLimit = 32;
    public const string PortalMatrix = "not-in-this-repo";
    /// <summary>
    /// The two salts prefix the SHA-256 inputs in MintIds so the key hash and the id hash differ
    /// even though they are built from the same seed.
    /// </summary>
    public const string KeySalt = "dramenex-ext-catalog-upload-server-key";
    public const string IdSalt = "dramenex-ext-catalog-upload-id";

    /// <summary>
    /// The order here sets the order of the help listing and the help JSON "commands" array.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[] { "abort", "draft", "help", "resume", "status", "upload" };
    /// <summary>
    /// This list only feeds the help document; parsing is driven by LongFlags and ShortFlags.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags = new[]
    {
        "--checksum", "--content-type", "--contract-version", "--digest", "--help", "--id", "--interrupted", "--json",
        "--no-telemetry", "--owner", "--package-id", "--project", "--publisher", "--quiet", "--session", "--size",
        "--telemetry", "--upload-id", "--verbose", "--version",
    };

    /// <summary>
    /// Codes not listed here fall back to DramenexExtCli.ExitCodes and then to 1 (see ExitCodeFor);
    /// usage errors give 2, contract or storage errors 3, leaked material 4, and cancellation 130.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2, ["unknown_flag"] = 2, ["invalid_usage"] = 2, ["quiet_verbose_conflict"] = 2,
        ["digest_mismatch"] = 2, ["size_mismatch"] = 2, ["ownership_mismatch"] = 2, ["not_drafted"] = 2,
        ["quota_exceeded"] = 2, ["rate_limited"] = 2,
        ["unknown_contract_version"] = 3, ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4, ["host_path_forbidden"] = 4, ["private_token_forbidden"] = 4,
        ["cancelled"] = 130,
    };

    /// <summary>
    /// ParseArgv rejects any command outside this set as unknown_command, which covers new, inspect
    /// and profile.
    /// </summary>
    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    /// <summary>
    /// Only these commands are checked against store.RateLimit, and only handlers that call Bump
    /// raise the count the check reads; status and help are never limited.
    /// </summary>
    private static readonly HashSet<string> Mutating = new(new[] { "abort", "draft", "resume", "upload" }, StringComparer.Ordinal);

    /// <summary>
    /// SafeFlag, SafeShort and SafeCommand decide whether an offending token is echoed back in a
    /// diagnostic; tokens that fail them are reported without the text.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches drive letters, UNC prefixes, file URLs, home shortcuts, common Unix roots, Users
    /// segments and .dramenex segments, ignoring case.
    /// </summary>
    private static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Both regexes ignore case, so "Bearer " and "SK_LIVE_" are caught as well.
    /// </summary>
    private static readonly Regex PrivateToken = new("ntcmd_|github_pat_|bearer\\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex SecretMaterial = new("sk_live_|sk_test_", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// ContainsPrivateKeyMaterial matches these markers as case-sensitive substrings.
    /// </summary>
    private static readonly string[] PrivateMarkers = new[]
    {
        "BEGIN PRIVATE KEY", "BEGIN OPENSSH PRIVATE", "BEGIN EC PRIVATE", "302e020100300506032b6570",
    };

    /// <summary>
    /// The Boolean part marks flags that take no value; ParseArgv rejects an inline "=value" on
    /// them and reads a value for every other flag.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags = new Dictionary<string, (string, bool)>(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--interrupted"] = ("interrupted", true),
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
    };

    /// <summary>
    /// Short forms exist only for boolean flags, so a short flag never consumes the next token.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };

    private static readonly Dictionary<string, string> CommandHelp = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["abort"] = "Expire and clean an incomplete draft upload",
        ["draft"] = "Record an authenticated draft with package/version/digest/size",
        ["help"] = "Show this help",
        ["resume"] = "Resume an interrupted direct upload",
        ["status"] = "Report quota and completeness without catalog visibility",
        ["upload"] = "Record a pre-signed direct upload (content type/checksum, not base64)",
    };

    /// <summary>
    /// Each call builds a new, empty store; state is carried only when the same store is passed
    /// back in.
    /// </summary>
    public static DramenexExtCatalogUploadStore CreateStore(string? storage = null) => new(storage);

    /// <summary>
    /// Leading slashes are trimmed, so "/drafts/a.json" and "drafts/a.json" give the same path.
    /// </summary>
    public static string CatalogUploadRoot(string relative = "") => Prefix + relative.TrimStart('/');

    /// <summary>
    /// Builds the human-readable help text; Succeed uses it as stdout when neither --json nor
    /// --quiet is given.
    /// </summary>
    public static string RenderHelp()
    {
        // PadRight(12) lines the descriptions up in one column, for example "  abort       Expire
        // and clean ...".
        var lines = Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]);
        return string.Join('\n', new[]
        {
            "dramenex-ext catalog-upload - draft release and direct artifact upload",
            "",
            "Usage:",
            "  dramenex-ext catalog-upload <command> [options]",
            "  dramenex-ext draft --json",
            "  dramenex-ext upload --json",
            "  dramenex-ext resume --json",
            "",
            "Commands:",
            string.Join('\n', lines),
            "",
            "Storage keys are server-owned and unguessable. Incomplete drafts stay catalogVisible=false.",
            "liveHttp=false. portal=not-in-this-repo. No production publish. No base64 package bytes.",
            "40-01 new/inspect/profile stay unknown_command.",
            "",
        });
    }

    /// <summary>
    /// Convenience overload that runs against a new store, so nothing persists between calls made
    /// this way.
    /// </summary>
    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null)
    {
        var store = CreateStore(storage);
        return Run(store, argv, cancelled, contractVersion);
    }

    /// <summary>
    /// Every invocation, successful or denied, is appended to store.Invocations after Execute
    /// returns.
    /// </summary>
    public static DramenexExtCliResult Run(DramenexExtCatalogUploadStore store, IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
    {
        // Null entries become empty strings so the scanners and parser never see null.
        var normalizedArgv = argv.Select(item => item ?? "").ToArray();
        var result = Execute(store, normalizedArgv, cancelled, contractVersion);
        // The log keeps the command, outcome, code, exit code and JSON mode of each call.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        // Trims the oldest entry, so at most RateLimit (32) entries are kept; this log is separate
        // from store.RateLimit, which limits mutations.
        if (store.Invocations.Count > RateLimit) store.Invocations.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Runs a fixture document and lists which expected fields differ from the actual result;
    /// Matched is true only when no field drifted.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Drift, bool Matched) EvaluateFixture(JsonElement document, DramenexExtCatalogUploadStore? store = null)
    {
        store ??= CreateStore();
        var actual = ApplyDocument(document, store);
        var drift = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            // Each expected field is compared only when present, so a fixture can check just the
            // fields it cares about.
            if (expected.TryGetProperty("ok", out var okExpected) && actual.Ok != okExpected.GetBoolean()) drift.Add("ok");
            // An expected null or undefined code means the result must carry no code, which is the
            // case for successes.
            if (expected.TryGetProperty("code", out var codeExpected))
            {
                string? value = codeExpected.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : codeExpected.GetString();
                if (actual.Code != value) drift.Add("code");
            }
            if (expected.TryGetProperty("exitCode", out var exitExpected) && actual.ExitCode != exitExpected.GetInt32()) drift.Add("exitCode");
            if (expected.TryGetProperty("command", out var commandExpected) && actual.Command != commandExpected.GetString()) drift.Add("command");
            if (expected.TryGetProperty("status", out var statusExpected) && actual.Status != statusExpected.GetString()) drift.Add("status");
            // When the expected JSON matches after canonicalizing both sides, a stdout difference
            // is ignored; when no JSON is expected, stdout is compared on its own.
            bool jsonMatched = false;
            if (expected.TryGetProperty("json", out var jsonExpected))
            {
                jsonMatched = DramenexExtCli.CanonicalJson(JsonNode.Parse(actual.Json.GetRawText())) == DramenexExtCli.CanonicalJson(JsonNode.Parse(jsonExpected.GetRawText()));
                if (!jsonMatched) drift.Add("json");
            }
            // For example, an expected stdout written in human form still passes against a --json
            // run whose JSON matched.
            if (expected.TryGetProperty("stdout", out var stdoutExpected) && actual.Stdout != stdoutExpected.GetString() && !jsonMatched)
                drift.Add("stdout");
        }
        return (actual, drift, drift.Count == 0);
    }

    /// <summary>
    /// Applies one fixture step to the store: either a nested "commands" array, or an optional seed
    /// followed by a single run of its argv.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtCatalogUploadStore store)
    {
        // Steps run in order against the same store, so drafts created by earlier steps are
        // visible to later ones, and only the last result is returned.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? result = null;
            foreach (var step in commands.EnumerateArray()) result = ApplyDocument(step, store);
            // An empty commands array yields an invalid_usage denial. A document holding
            // "commands" returns here, so its own seed and argv are not applied.
            return result ?? Deny(store, "invalid_usage", "/argv", false);
        }
        // The seed prepares the store before the argv runs: file contents, a lower or higher
        // mutation limit and a different quota.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("seed", out var seed) && seed.ValueKind == JsonValueKind.Object)
        {
            if (seed.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
                foreach (var property in files.EnumerateObject()) store.Files[property.Name] = property.Value.GetString() ?? "";
            // Replacing RateLimit changes how many Bump calls Execute allows before it returns
            // rate_limited.
            if (seed.TryGetProperty("rateLimit", out var limit) && limit.ValueKind == JsonValueKind.Number) store.RateLimit = limit.GetInt32();
            if (seed.TryGetProperty("quotaLimit", out var quota) && quota.ValueKind == JsonValueKind.Number) store.QuotaLimit = quota.GetInt32();
        }
        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvNode) && argvNode.ValueKind == JsonValueKind.Array)
            foreach (var item in argvNode.EnumerateArray()) argv.Add(item.GetString() ?? "");
        // Only a JSON true counts as cancelled; any other value leaves the run uncancelled.
        bool cancelled = document.ValueKind == JsonValueKind.Object && document.TryGetProperty("cancelled", out var cancelledNode) && cancelledNode.ValueKind == JsonValueKind.True;
        object? version = null;
        // A numeric version is passed as an int and anything else as a string; a JSON null gives
        // null, which skips the version check.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var versionNode))
            version = versionNode.ValueKind == JsonValueKind.Number ? versionNode.GetInt32() : versionNode.GetString();
        return Run(store, argv, cancelled, version);
    }

    /// <summary>
    /// The order of checks decides which code wins when several apply. For example, a secret in
    /// argv is reported even on a cancelled run or with an unknown flag.
    /// </summary>
    private static DramenexExtCliResult Execute(DramenexExtCatalogUploadStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        // Every raw token is scanned before parsing, including the ones after "--" that ParseArgv
        // does not scan itself.
        string? scanned = ScanValues(argv);
        if (scanned != null) return Deny(store, scanned, "/argv", ArgvIncludesJson(argv));
        // Before parsing, JSON mode is found by looking for a literal --json or -j token, because
        // no FlagState exists yet.
        if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        // Any storage name other than the Storage constant is refused before parsing.
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        // From this point, denials use the parsed --json flag and carry the parsed command.
        var parsed = ParseArgv(argv);
        if (!parsed.Ok) return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);
        var flags = parsed.FlagState;
        // Quiet and verbose together are refused because Succeed would otherwise have to choose
        // between silent and verbose output.
        if (flags.Quiet && flags.Verbose)
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        // Both flags may be given; --no-telemetry is applied second, so it wins.
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) store.TelemetryOptIn = false;

        // A --contract-version flag takes precedence over the caller's argument.
        object? requestedVersion = flags.ContractVersion ?? contractVersion;
        if (requestedVersion != null)
        {
            // The string "1" parses to 1 and passes; a non-numeric value becomes int.MinValue,
            // which can never equal ContractVersion.
            int version = requestedVersion is int number ? number : (int.TryParse(requestedVersion.ToString(), out var parsedVersion) ? parsedVersion : int.MinValue);
            if (version != ContractVersion)
                return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        }

        string command = parsed.Command ?? "help";
        // Help is answered before the rate check, so it still works after the mutation limit is
        // reached; with no command at all the result is help.
        if (flags.Help || command == "help")
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");

        // MutatingCount is raised only by Bump, so once it reaches the limit every later mutating
        // call on this store is denied.
        if (Mutating.Contains(command) && store.MutatingCount >= store.RateLimit)
            return Deny(store, "rate_limited", "/rate", flags.Json, command);

        return command switch
        {
            "draft" => RunDraft(store, flags),
            "upload" => RunUpload(store, flags),
            "resume" => RunResume(store, flags),
            "abort" => RunAbort(store, flags),
            "status" => RunStatus(store, flags),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, command),
        };
    }

    /// <summary>
    /// Creates or reuses a draft after composing three sub-commands on the store's auth and catalog
    /// stores, in order: register, authorize, then publish. The first failure becomes a draft
    /// denial carrying that sub-command's code and pointer.
    /// </summary>
    private static DramenexExtCliResult RunDraft(DramenexExtCatalogUploadStore store, FlagState flags)
    {
        string publisher = flags.Publisher ?? "dev.example";
        var authArgs = new List<string> { "--json", "register", "--publisher", publisher };
        // The publisher defaults to "dev.example" and is reused for registration and publish, so
        // both refer to the same publisher.
        var auth = DramenexExtPublisherAuth.Run(store.Auth, authArgs);
        if (!auth.Ok) return Deny(store, auth.Code ?? "invalid_usage", auth.Pointer ?? "/auth/register", flags.Json, "draft");

        var authorizeArgs = new List<string> { "--json", "authorize" };
        // The session is forwarded only when one was given on the command line.
        if (!string.IsNullOrEmpty(flags.Session)) { authorizeArgs.Add("--session"); authorizeArgs.Add(flags.Session!); }
        var authorized = DramenexExtPublisherAuth.Run(store.Auth, authorizeArgs);
        if (!authorized.Ok) return Deny(store, authorized.Code ?? "invalid_usage", authorized.Pointer ?? "/auth/authorize", flags.Json, "draft");

        var publishArgs = new List<string> { "--json", "publish", "--publisher", publisher };
        if (!string.IsNullOrEmpty(flags.PackageId)) { publishArgs.Add("--package-id"); publishArgs.Add(flags.PackageId!); }
        // Only --package-id is forwarded; publish sees no version, digest or size.
        var published = DramenexExtCatalogArtifact.Run(store.Catalog, publishArgs);
        if (!published.Ok) return Deny(store, published.Code ?? "invalid_usage", published.Pointer ?? "/catalog/publish", flags.Json, "draft");

        // The owner reported by publish takes precedence, and the publisher is used when publish
        // returns none; a --owner flag must match it.
        string owner = published.Json.TryGetProperty("owner", out var ownerNode) ? ownerNode.GetString() ?? publisher : publisher;
        if (!string.IsNullOrEmpty(flags.Owner) && flags.Owner != owner)
            return Deny(store, "ownership_mismatch", "/owner", flags.Json, "draft");

        // The three probes run against the store's CLI store, and their results appear only in the
        // compose block of the draft document; they do not affect whether the draft succeeds.
        var thinNew = DramenexExtCli.Run(store.Cli, new[] { "new" });
        var thinInspect = DramenexExtCli.Run(store.Cli, new[] { "inspect" });
        var thinProfile = DramenexExtCli.Run(store.Cli, new[] { "profile" });

        string packageId = flags.PackageId ?? DefaultPackage;
        string version = flags.Version ?? DefaultVersion;
        // An empty --size value takes the 1 MiB default; a non-numeric or negative value is
        // refused.
        int? size = ParseSize(flags.Size, DefaultSize);
        if (size == null) return Deny(store, "invalid_usage", "/size", flags.Json, "draft");
        // The digest comes from --digest first, then from the publish result, and otherwise from
        // DefaultDigest over the package, version and size.
        string digest = flags.Digest ?? (published.Json.TryGetProperty("digest", out var digestNode) ? digestNode.GetString() ?? DefaultDigest(packageId, version, size.Value) : DefaultDigest(packageId, version, size.Value));
        string contentType = flags.ContentType ?? DefaultContentType;

        // The ids are derived from the inputs, so drafting the same package, version, digest, size
        // and --id again yields the same upload id.
        var (uploadId, uploadKey) = MintIds(packageId, version, digest, size.Value, flags.Id);
        // A minted key equal to the package id is refused.
        if (uploadKey == packageId) return Deny(store, "invalid_usage", "/uploadKey", flags.Json, "draft");

        // A live draft with the same id is reused as it stands, so a repeated draft keeps the
        // content type it was first created with.
        store.Drafts.TryGetValue(uploadId, out var existing);
        int quotaUsed = QuotaUsed(store);
        // A reused draft's own size is subtracted first so it is not counted twice. Worked example
        // with a 64 MiB limit: 63 MiB in use plus a new 1 MiB draft equals the limit and is
        // allowed; one more byte is denied.
        if (quotaUsed - (existing != null && !existing.Aborted ? existing.Size : 0) + size.Value > store.QuotaLimit)
            return Deny(store, "quota_exceeded", "/quota", flags.Json, "draft");

        // A new record is built only when no draft exists or the existing one is aborted; the
        // checksum starts out equal to the digest.
        DramenexExtCatalogUploadRecord record = existing == null || existing.Aborted
            ? new DramenexExtCatalogUploadRecord
            {
                Checksum = digest,
                ContentType = contentType,
                Digest = digest,
                Owner = owner,
                PackageId = packageId,
                Size = size.Value,
                UploadId = uploadId,
                UploadKey = uploadKey,
                Version = version,
            }
            : existing;

        // Storing the record and setting LastUploadId lets later upload, resume, abort and status
        // calls omit --upload-id.
        store.Drafts[record.UploadId] = record;
        store.LastUploadId = record.UploadId;
        Bump(store, "draft", owner);
        WriteDraftTree(store, record);
        return Succeed(
            store,
            flags,
            DraftDocument(store, record, auth, authorized, published, thinNew, thinInspect, thinProfile),
            $"dramenex-ext catalog-upload: drafted {packageId}@{version} catalogVisible=false liveHttp=false\n",
            "draft");
    }

    /// <summary>
    /// Records a presigned direct upload for the current draft after checking any supplied metadata
    /// against it.
    /// </summary>
    private static DramenexExtCliResult RunUpload(DramenexExtCatalogUploadStore store, FlagState flags)
    {
        var lookup = RequireDraft(store, flags, "upload");
        if (!lookup.Ok) return lookup.Result!;
        var mismatch = MetadataMismatch(lookup.Record!, flags);
        if (mismatch != null) return Deny(store, mismatch.Value.Code, mismatch.Value.Pointer, flags.Json, "upload");

        var record = lookup.Record!;
        // Only the first upload changes the record, bumps the counter and rewrites the files;
        // repeated calls return the stored state and do not count toward the rate limit.
        if (!record.UploadRecorded)
        {
            int total = TotalPartCount(record.Size);
            // --interrupted simulates a partial transfer of just the first part, which resume can
            // later complete.
            if (flags.Interrupted)
            {
                record.Interrupted = true;
                record.Complete = false;
                // For example, a 1 MiB draft is left with 1 of 4 parts and 262144 bytes, while a
                // 100-byte draft is left with 1 part and 100 bytes.
                record.UploadedParts = record.Size > 0 ? 1 : 0;
                record.UploadedBytes = Math.Min(PartSize, record.Size);
            }
            else
            {
                record.Interrupted = false;
                record.Complete = true;
                record.UploadedParts = total;
                record.UploadedBytes = record.Size;
            }
            // The draft stays invisible in the catalog however far the upload got.
            record.UploadRecorded = true;
            record.CatalogVisible = false;
            Bump(store, "upload", record.Owner);
            WriteDraftTree(store, record);
        }
        // The upload document's "presign" field carries the simulated PUT target and headers.
        return Succeed(store, flags, UploadDocument(store, record), $"dramenex-ext catalog-upload: upload {record.UploadId} directUpload=true base64=false catalogVisible=false\n", "upload");
    }

    /// <summary>
    /// Marks the current draft complete with all parts and bytes uploaded, whether or not an
    /// interrupted upload was recorded first.
    /// </summary>
    private static DramenexExtCliResult RunResume(DramenexExtCatalogUploadStore store, FlagState flags)
    {
        var lookup = RequireDraft(store, flags, "resume");
        if (!lookup.Ok) return lookup.Result!;
        var mismatch = MetadataMismatch(lookup.Record!, flags);
        if (mismatch != null) return Deny(store, mismatch.Value.Code, mismatch.Value.Pointer, flags.Json, "resume");

        var record = lookup.Record!;
        // Every resume bumps the counter and rewrites the files, even for a draft that is already
        // complete.
        record.Resumed = true;
        record.Interrupted = false;
        record.Complete = true;
        record.UploadedParts = TotalPartCount(record.Size);
        record.UploadedBytes = record.Size;
        record.CatalogVisible = false;
        Bump(store, "resume", record.Owner);
        WriteDraftTree(store, record);
        return Succeed(store, flags, ResumeDocument(store, record), $"dramenex-ext catalog-upload: resumed {record.UploadId} complete=true catalogVisible=false\n", "resume");
    }

    /// <summary>
    /// Removes the draft and both of its files, then reports a detached copy of the record marked
    /// aborted and incomplete.
    /// </summary>
    private static DramenexExtCliResult RunAbort(DramenexExtCatalogUploadStore store, FlagState flags)
    {
        var lookup = RequireDraft(store, flags, "abort");
        if (!lookup.Ok) return lookup.Result!;
        var original = lookup.Record!;
        // The copy is only for the response; the stored record itself is removed, not flagged.
        var record = new DramenexExtCatalogUploadRecord
        {
            Aborted = true,
            CatalogVisible = false,
            Checksum = original.Checksum,
            Complete = false,
            ContentType = original.ContentType,
            Digest = original.Digest,
            Owner = original.Owner,
            PackageId = original.PackageId,
            Size = original.Size,
            UploadId = original.UploadId,
            UploadKey = original.UploadKey,
            Version = original.Version,
        };
        // After removal, RequireDraft no longer finds this id, and QuotaUsed no longer counts its
        // size.
        store.Files.Remove(CatalogUploadRoot("drafts/" + original.UploadId + ".json"));
        store.Files.Remove(CatalogUploadRoot("objects/" + original.UploadKey + ".json"));
        store.Drafts.Remove(original.UploadId);
        // LastUploadId is cleared only when it points at the aborted draft, so a later call
        // without --upload-id gets not_drafted rather than a dangling id.
        if (store.LastUploadId == original.UploadId) store.LastUploadId = null;
        Bump(store, "abort", original.Owner);
        return Succeed(store, flags, AbortDocument(store, record), $"dramenex-ext catalog-upload: aborted {original.UploadId}\n", "abort");
    }

    /// <summary>
    /// Reports completeness and quota for the current draft without changing its state beyond
    /// catalog visibility, and without counting as a mutation.
    /// </summary>
    private static DramenexExtCliResult RunStatus(DramenexExtCatalogUploadStore store, FlagState flags)
    {
        var lookup = RequireDraft(store, flags, "status");
        if (!lookup.Ok) return lookup.Result!;
        var record = lookup.Record!;
        record.CatalogVisible = false;
        return Succeed(store, flags, StatusDocument(store, record), $"dramenex-ext catalog-upload: status {record.UploadId} complete={(record.Complete ? "true" : "false")} catalogVisible=false\n", "status");
    }

    /// <summary>
    /// Resolves the target draft for every command except draft; a missing, unknown or aborted id
    /// all give the same not_drafted denial.
    /// </summary>
    private static DraftResult RequireDraft(DramenexExtCatalogUploadStore store, FlagState flags, string command)
    {
        // --upload-id takes precedence over the most recent draft on the store.
        string? uploadId = flags.UploadId ?? store.LastUploadId;
        if (string.IsNullOrEmpty(uploadId)) return new DraftResult { Ok = false, Result = Deny(store, "not_drafted", "/upload-id", flags.Json, command) };
        if (!store.Drafts.TryGetValue(uploadId, out var record) || record.Aborted)
            return new DraftResult { Ok = false, Result = Deny(store, "not_drafted", "/upload-id", flags.Json, command) };
        return new DraftResult { Ok = true, Record = record };
    }

    /// <summary>
    /// Checks the optional flags against the stored record in a fixed order and returns the first
    /// mismatch, or null when everything given agrees.
    /// </summary>
    private static (string Code, string Pointer)? MetadataMismatch(DramenexExtCatalogUploadRecord record, FlagState flags)
    {
        if (!string.IsNullOrEmpty(flags.Digest) && flags.Digest != record.Digest)
            return ("digest_mismatch", "/digest");
        // A checksum passes when it equals either the digest or the stored checksum.
        if (!string.IsNullOrEmpty(flags.Checksum) && flags.Checksum != record.Digest && flags.Checksum != record.Checksum)
            return ("digest_mismatch", "/checksum");
        // Here an empty size has no fallback, so "--size=" counts as a size mismatch, while in
        // RunDraft it means the default.
        if (flags.Size != null)
        {
            int? parsed = ParseSize(flags.Size, null);
            if (parsed == null || parsed != record.Size) return ("size_mismatch", "/size");
        }
        if (!string.IsNullOrEmpty(flags.Owner) && flags.Owner != record.Owner)
            return ("ownership_mismatch", "/owner");
        // The publisher is compared with the stored owner, so the same value must pass both the
        // --owner and --publisher checks.
        if (!string.IsNullOrEmpty(flags.Publisher) && flags.Publisher != record.Owner)
            return ("ownership_mismatch", "/publisher");
        if (!string.IsNullOrEmpty(flags.PackageId) && flags.PackageId != record.PackageId)
            return ("ownership_mismatch", "/package-id");
        return null;
    }

    /// <summary>
    /// Counts one mutation toward the rate limit and appends an audit entry recording
    /// liveHttp=false.
    /// </summary>
    private static void Bump(DramenexExtCatalogUploadStore store, string command, string publisher)
    {
        store.MutatingCount += 1;
        store.Audit.Add(new JsonObject { ["command"] = command, ["liveHttp"] = false, ["publisher"] = publisher });
        // The audit keeps only the most recent 64 entries.
        if (store.Audit.Count > 64) store.Audit.RemoveAt(0);
    }

    /// <summary>
    /// Mirrors the record into two in-memory files: the draft metadata keyed by upload id, and an
    /// object entry keyed by the storage key. Both are overwritten on each write.
    /// </summary>
    private static void WriteDraftTree(DramenexExtCatalogUploadStore store, DramenexExtCatalogUploadRecord record)
    {
        store.Files[CatalogUploadRoot("drafts/" + record.UploadId + ".json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["catalogVisible"] = false,
            ["complete"] = record.Complete,
            ["digest"] = record.Digest,
            ["owner"] = record.Owner,
            ["packageId"] = record.PackageId,
            ["size"] = record.Size,
            ["uploadId"] = record.UploadId,
            ["uploadKey"] = record.UploadKey,
            ["version"] = record.Version,
        }) + "\n";
        // The object entry carries the checksum and content type, which the draft file leaves out.
        store.Files[CatalogUploadRoot("objects/" + record.UploadKey + ".json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["catalogVisible"] = false,
            ["checksum"] = record.Checksum,
            ["contentType"] = record.ContentType,
            ["uploadKey"] = record.UploadKey,
        }) + "\n";
    }

    /// <summary>
    /// Builds the draft success document, nesting the results of the five composed sub-commands
    /// under "compose" next to the draft's own fields.
    /// </summary>
    private static JsonObject DraftDocument(
        DramenexExtCatalogUploadStore store,
        DramenexExtCatalogUploadRecord record,
        DramenexExtCliResult auth,
        DramenexExtCliResult authorized,
        DramenexExtCliResult published,
        DramenexExtCliResult thinNew,
        DramenexExtCliResult thinInspect,
        DramenexExtCliResult thinProfile)
    {
        return new JsonObject
        {
            ["catalogVisible"] = false,
            ["command"] = "draft",
            ["compose"] = new JsonObject
            {
                ["auth"] = new JsonObject
                {
                    ["authorize"] = Probe(authorized),
                    ["register"] = Probe(auth),
                },
                ["catalog"] = Probe(published),
                ["cli"] = new JsonObject
                {
                    ["inspect"] = Probe(thinInspect),
                    ["new"] = Probe(thinNew),
                    ["profile"] = Probe(thinProfile),
                },
            },
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["digest"] = record.Digest,
            ["documentKind"] = DocumentKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["kind"] = Kind,
            ["liveHttp"] = false,
            ["ok"] = true,
            ["owner"] = record.Owner,
            ["packageId"] = record.PackageId,
            ["paths"] = new JsonObject { ["draft"] = CatalogUploadRoot("drafts/" + record.UploadId + ".json"), ["root"] = Prefix },
            ["portalMatrix"] = PortalMatrix,
            ["size"] = record.Size,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
            ["uploadId"] = record.UploadId,
            ["uploadKey"] = record.UploadKey,
            ["version"] = record.Version,
        };
    }

    /// <summary>
    /// Builds the upload document; totals and uploaded parts come from MultipartView, and the
    /// simulated PUT details from PresignView.
    /// </summary>
    private static JsonObject UploadDocument(DramenexExtCatalogUploadStore store, DramenexExtCatalogUploadRecord record)
    {
        return new JsonObject
        {
            ["base64"] = false,
            ["catalogVisible"] = false,
            ["checksum"] = record.Checksum,
            ["command"] = "upload",
            ["complete"] = record.Complete,
            ["contentType"] = record.ContentType,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["digest"] = record.Digest,
            ["directUpload"] = true,
            ["documentKind"] = DocumentKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["interrupted"] = record.Interrupted,
            ["kind"] = Kind,
            ["liveHttp"] = false,
            ["multipart"] = MultipartView(record),
            ["ok"] = true,
            ["owner"] = record.Owner,
            ["packageId"] = record.PackageId,
            ["paths"] = new JsonObject { ["object"] = CatalogUploadRoot("objects/" + record.UploadKey + ".json"), ["root"] = Prefix },
            ["portalMatrix"] = PortalMatrix,
            ["presign"] = PresignView(record),
            ["size"] = record.Size,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
            ["uploadId"] = record.UploadId,
            ["uploadKey"] = record.UploadKey,
            ["uploadedBytes"] = record.UploadedBytes,
            ["version"] = record.Version,
        };
    }

    /// <summary>
    /// Complete and interrupted are fixed to true and false here because RunResume has just set the
    /// record that way.
    /// </summary>
    private static JsonObject ResumeDocument(DramenexExtCatalogUploadStore store, DramenexExtCatalogUploadRecord record)
    {
        return new JsonObject
        {
            ["base64"] = false,
            ["catalogVisible"] = false,
            ["command"] = "resume",
            ["complete"] = true,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["digest"] = record.Digest,
            ["directUpload"] = true,
            ["documentKind"] = DocumentKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["interrupted"] = false,
            ["kind"] = Kind,
            ["liveHttp"] = false,
            ["multipart"] = MultipartView(record),
            ["ok"] = true,
            ["owner"] = record.Owner,
            ["packageId"] = record.PackageId,
            ["portalMatrix"] = PortalMatrix,
            ["resumed"] = true,
            ["size"] = record.Size,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
            ["uploadId"] = record.UploadId,
            ["uploadKey"] = record.UploadKey,
            ["uploadedBytes"] = record.UploadedBytes,
        };
    }

    /// <summary>
    /// Complete is fixed to false and both aborted and expired to true, whatever state the draft
    /// reached before it was aborted.
    /// </summary>
    private static JsonObject AbortDocument(DramenexExtCatalogUploadStore store, DramenexExtCatalogUploadRecord record)
    {
        return new JsonObject
        {
            ["aborted"] = true,
            ["catalogVisible"] = false,
            ["command"] = "abort",
            ["complete"] = false,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["documentKind"] = DocumentKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["expired"] = true,
            ["kind"] = Kind,
            ["liveHttp"] = false,
            ["ok"] = true,
            ["owner"] = record.Owner,
            ["packageId"] = record.PackageId,
            ["portalMatrix"] = PortalMatrix,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
            ["uploadId"] = record.UploadId,
            ["uploadKey"] = record.UploadKey,
        };
    }

    /// <summary>
    /// Builds the status document, including a quota summary computed over the drafts still stored.
    /// </summary>
    private static JsonObject StatusDocument(DramenexExtCatalogUploadStore store, DramenexExtCatalogUploadRecord record)
    {
        // Remaining never goes below zero. For example, a 64 MiB limit with 65 MiB used gives
        // remaining 0 and used 68157440.
        int used = QuotaUsed(store);
        return new JsonObject
        {
            ["catalogVisible"] = false,
            ["command"] = "status",
            ["complete"] = record.Complete,
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["digest"] = record.Digest,
            ["documentKind"] = DocumentKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["kind"] = Kind,
            ["liveHttp"] = false,
            ["ok"] = true,
            ["owner"] = record.Owner,
            ["packageId"] = record.PackageId,
            ["portalMatrix"] = PortalMatrix,
            ["quota"] = new JsonObject { ["limit"] = store.QuotaLimit, ["remaining"] = Math.Max(0, store.QuotaLimit - used), ["used"] = used },
            ["size"] = record.Size,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
            ["uploadId"] = record.UploadId,
            ["uploadKey"] = record.UploadKey,
            ["uploadedBytes"] = record.UploadedBytes,
        };
    }

    /// <summary>
    /// Lists the commands and accepted flags for machine readers; the help kind distinguishes it
    /// from command documents.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtCatalogUploadStore store) => new()
    {
        ["catalogVisible"] = false,
        ["command"] = "help",
        ["commands"] = ToArray(Commands),
        ["contract"] = Contract,
        ["contractVersion"] = ContractVersion,
        ["deployment"] = false,
        ["documentKind"] = HelpKind,
        ["exitCode"] = 0,
        ["flags"] = ToArray(AllowedFlags),
        ["kind"] = Kind,
        ["liveHttp"] = false,
        ["ok"] = true,
        ["paths"] = new JsonObject { ["root"] = Prefix },
        ["portalMatrix"] = PortalMatrix,
        ["spawn"] = false,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["telemetry"] = TelemetryView(store),
    };

    /// <summary>
    /// Describes the simulated presigned PUT. The URL is the object path without the ".json" suffix
    /// used for the in-memory file, and the digest travels as the checksum header.
    /// </summary>
    private static JsonObject PresignView(DramenexExtCatalogUploadRecord record) => new()
    {
        ["expiresAt"] = ExpiresAt,
        ["headers"] = new JsonObject { ["content-type"] = record.ContentType, ["x-checksum-sha256"] = record.Digest },
        ["liveHttp"] = false,
        ["method"] = "PUT",
        ["url"] = CatalogUploadRoot("objects/" + record.UploadKey),
    };

    /// <summary>
    /// TotalPartCount gives at least 1 part, even for a zero-byte draft.
    /// </summary>
    private static JsonObject MultipartView(DramenexExtCatalogUploadRecord record) => new()
    {
        ["partSize"] = PartSize,
        ["totalParts"] = TotalPartCount(record.Size),
        ["uploadedParts"] = record.UploadedParts,
    };

    /// <summary>
    /// Reduces a composed sub-command result to its code, exit code and ok flag; a null code
    /// becomes JSON null.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult result) => new()
    {
        ["code"] = JsonString(result.Code),
        ["exitCode"] = result.ExitCode,
        ["ok"] = result.Ok,
    };

    /// <summary>
    /// Parser outcome: on failure it carries the code, the pointer, the optional echoed flag and
    /// the flags parsed so far, so the denial can still honor --json.
    /// </summary>
    private readonly record struct Parsed(bool Ok, string? Code, string? Pointer, FlagState FlagState, string? Command, string? Flag);

    /// <summary>
    /// Result of RequireDraft: Record is set when Ok is true, and Result holds the ready-made
    /// denial when it is false.
    /// </summary>
    private sealed class DraftResult
    {
        public bool Ok { get; set; }
        public DramenexExtCliResult? Result { get; set; }
        public DramenexExtCatalogUploadRecord? Record { get; set; }
    }

    /// <summary>
    /// A default instance has every switch false and every value null, which the handlers read as
    /// "not given".
    /// </summary>
    private struct FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public bool Interrupted;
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
    }

    /// <summary>
    /// Walks argv once, filling FlagState and collecting positionals, and returns at the first
    /// invalid token. The first positional, or the one after "catalog-upload", becomes the command.
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var flags = default(FlagState);
        var positionals = new List<string>();
        for (int index = 0; index < argv.Length; index += 1)
        {
            string token = argv[index];
            // Everything after "--" is taken as positional even if it starts with a dash; Execute
            // has already scanned those tokens.
            if (token == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                // Supports both "--size=10" and "--size 10"; only the text before the first '=' is
                // looked up as the flag name.
                var equals = token.IndexOf('=');
                string flag = equals == -1 ? token : token[..equals];
                string? inline = equals != -1 ? token[(equals + 1)..] : null;
                if (!LongFlags.TryGetValue(flag, out var target))
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(flag) ? flag : null);
                if (target.Boolean)
                {
                    // A boolean flag given an inline value, such as "--json=true", is reported as
                    // unknown_flag.
                    if (inline != null) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(flag) ? flag : null);
                    AssignFlag(ref flags, target.Key, true, null);
                    continue;
                }
                // Without an inline value the next token is consumed as the value, which is why
                // index is advanced here.
                string? textValue = inline ?? (index + 1 < argv.Length ? argv[++index] : null);
                // A missing value or one starting with '-' is refused, so "--size -1" and
                // "--size=-1" are both invalid_usage.
                if (textValue == null || textValue.StartsWith('-'))
                    return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals));
                string? scanned = ScanText(textValue);
                if (scanned != null) return Fail(scanned, "/flags", flags, CommandFrom(positionals));
                AssignFlag(ref flags, target.Key, false, textValue);
                continue;
            }
            // Only two-character dash tokens are tried as short flags; "-jq" falls through to the
            // next check.
            if (token.StartsWith('-') && token.Length == 2)
            {
                if (!ShortFlags.TryGetValue(token, out var shortKey))
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(token) ? token : null);
                AssignFlag(ref flags, shortKey, true, null);
                continue;
            }
            // Other single-dash tokens are refused without echoing the text.
            if (token.StartsWith('-')) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), null);
            // Positionals are scanned again here so the failure pointer is /argv.
            string? value = ScanText(token);
            if (value != null) return Fail(value, "/argv", flags, CommandFrom(positionals));
            positionals.Add(token);
        }

        string? command = positionals.Count > 0 ? positionals[0] : null;
        // The "catalog-upload" prefix allows one subcommand after it and defaults to help when
        // none follows. Without the prefix, only one positional is allowed.
        if (command == "catalog-upload")
        {
            if (positionals.Count > 2) return Fail("invalid_usage", "/argv", flags, command);
            command = positionals.Count > 1 ? positionals[1] : "help";
        }
        else if (positionals.Count > 1) return Fail("invalid_usage", "/argv", flags, command);
        // An unknown command is echoed only when it looks like a plain lowercase word.
        if (command != null && !KnownCommands.Contains(command))
            return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null);
        return new Parsed { Command = command, FlagState = flags, Ok = true };
    }

    /// <summary>
    /// Finds the command for a failure diagnostic reported mid-parse, skipping the "catalog-upload"
    /// prefix the same way the final resolution does.
    /// </summary>
    private static string? CommandFrom(List<string> positionals)
    {
        if (positionals.Count > 0 && positionals[0] == "catalog-upload") return positionals.Count > 1 ? positionals[1] : null;
        return positionals.FirstOrDefault();
    }

    /// <summary>
    /// Maps a flag key onto FlagState. Boolean keys are set to true and value keys take the text,
    /// so a repeated value flag keeps its last value; the boolean argument is not read.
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
            case "interrupted": flags.Interrupted = true; break;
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
        }
    }

    /// <summary>
    /// Shorthand for a failed Parsed that keeps the flags gathered so far.
    /// </summary>
    private static Parsed Fail(string code, string pointer, FlagState flags, string? command = null, string? flag = null)
        => new() { Ok = false, Code = code, Pointer = pointer, FlagState = flags, Command = command, Flag = flag };

    /// <summary>
    /// Builds a success result: the document is canonicalized, parsed back into a JsonElement, and
    /// the output text is chosen from --json, --quiet or the human text.
    /// </summary>
    private static DramenexExtCliResult Succeed(DramenexExtCatalogUploadStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        string canonical = DramenexExtCli.CanonicalJson(document);
        // The element is cloned because the JsonDocument is disposed when the method returns.
        using var doc = JsonDocument.Parse(canonical);
        var element = doc.RootElement.Clone();
        bool jsonMode = flags.Json;
        // JSON mode prints the canonical document; otherwise --quiet prints nothing, and any other
        // text is given a trailing newline.
        string stdout = jsonMode ? canonical + "\n" : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        // The verbose stderr line appears only in human mode with --verbose and without --quiet,
        // and reports the current telemetry choice.
        string stderr = jsonMode || flags.Quiet || !flags.Verbose ? "" : $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n";
        var result = new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, element, jsonMode, null, store.Storage, element);
        return Seal(result, store);
    }

    /// <summary>
    /// Builds a diagnostic result. In JSON mode the canonical diagnostic goes to stdout; otherwise
    /// a one-line "dramenex-ext: &lt;code&gt;" goes to stderr and stdout is empty.
    /// </summary>
    private static DramenexExtCliResult Deny(DramenexExtCatalogUploadStore store, string code, string pointer, bool jsonMode, string? command = null, string? flag = null)
    {
        int exitCode = ExitCodeFor(code);
        // Only cancellation reports the status "cancelled"; every other denial is "failed".
        string status = code == "cancelled" ? "cancelled" : "failed";
        string canonical = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["code"] = code,
            ["command"] = JsonString(command),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false,
            ["exitCode"] = exitCode,
            ["flag"] = JsonString(flag),
            ["liveHttp"] = false,
            ["ok"] = false,
            ["pointer"] = pointer,
            ["portalMatrix"] = PortalMatrix,
            ["spawn"] = false,
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        });
        using var doc = JsonDocument.Parse(canonical);
        var element = doc.RootElement.Clone();
        var result = new DramenexExtCliResult(false, status, code, exitCode, command,
            jsonMode ? canonical + "\n" : "",
            jsonMode ? "" : $"dramenex-ext: {code}\n",
            element, jsonMode, pointer, store.Storage, element);
        return Seal(result, store);
    }

    /// <summary>
    /// Final screen on every result: stdout, stderr and the re-canonicalized JSON are joined and
    /// checked, and any finding replaces the result with a secret_in_cli denial.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtCatalogUploadStore store)
    {
        // Joining with newlines lets a single scan cover all three output channels at once.
        string guest = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()))}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(guest) || DramenexExtCli.GuestViewExposesSensitiveMaterial(result)
            || ScanText(guest) != null)
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        return result;
    }

    /// <summary>
    /// Both fields mirror the same opt-in switch, which --telemetry and --no-telemetry change.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtCatalogUploadStore store) => new()
    {
        ["enabled"] = store.TelemetryOptIn,
        ["optIn"] = store.TelemetryOptIn,
    };

    /// <summary>
    /// Looks only for exact --json or -j tokens; an inline form such as "--json=x" is not counted.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Any(item => item == "--json" || item == "-j");

    /// <summary>
    /// Returns the finding for the first flagged value, or null when none are flagged.
    /// </summary>
    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (string value in values)
        {
            string? finding = ScanText(value);
            if (finding != null) return finding;
        }
        return null;
    }

    /// <summary>
    /// Checks in a fixed order: secrets, then private tokens, then host paths, then private-key
    /// markers. The first hit decides the code, and empty input yields null.
    /// </summary>
    private static string? ScanText(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        if (value!.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(value)) return "secret_in_cli";
        if (value.Contains(PrivateTokenCanary, StringComparison.Ordinal) || PrivateToken.IsMatch(value)) return "private_token_forbidden";
        if (value.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(value)) return "host_path_forbidden";
        if (ContainsPrivateKeyMaterial(value)) return "secret_in_cli";
        return null;
    }

    /// <summary>
    /// Substring test against the markers, case-sensitive.
    /// </summary>
    private static bool ContainsPrivateKeyMaterial(string value)
        => PrivateMarkers.Any(marker => value.Contains(marker, StringComparison.Ordinal));

    /// <summary>
    /// Values starting with the extension scheme or http(s) are exempt; otherwise the HostPath
    /// regex and a drive-letter backslash check are applied.
    /// </summary>
    private static bool LooksLikeHostPath(string value)
    {
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return false;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return false;
        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    /// <summary>
    /// Local codes take precedence, then the shared CLI table, and 1 when neither knows the code.
    /// </summary>
    private static int ExitCodeFor(string code) => ExitCodes.TryGetValue(code, out int value) ? value : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (string value in values) array.Add(value);
        return array;
    }

    /// <summary>
    /// Turns a null string into JSON null rather than into an empty string.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value == null ? null : JsonValue.Create(value);

    /// <summary>
    /// An empty or null value returns the fallback; non-numeric or negative text returns null. For
    /// example, "abc" and "-5" give null, and "0" gives 0.
    /// </summary>
    private static int? ParseSize(string? value, int? fallback)
    {
        if (string.IsNullOrEmpty(value)) return fallback;
        if (!int.TryParse(value, out int parsed) || parsed < 0) return null;
        return parsed;
    }

    /// <summary>
    /// Sums the sizes of stored drafts that are not aborted; aborted drafts are also removed from
    /// the store, so they drop out of this total.
    /// </summary>
    private static int QuotaUsed(DramenexExtCatalogUploadStore store)
        => store.Drafts.Values.Where(item => !item.Aborted).Sum(item => item.Size);

    /// <summary>
    /// Divides by the part size and rounds up: 1048576 bytes give 4 parts, 300000 bytes give 2
    /// parts, and 0 bytes give 1.
    /// </summary>
    private static int TotalPartCount(int size) => size <= 0 ? 1 : (int)Math.Ceiling(size / (double)PartSize);

    /// <summary>
    /// Derives the ids from a canonical JSON seed of the client id, digest, kind, package, version
    /// and size. Identical inputs give identical ids, while any change gives different ones.
    /// </summary>
    private static (string UploadId, string UploadKey) MintIds(string packageId, string version, string digest, int size, string? clientId)
    {
        string seed = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["clientId"] = JsonString(clientId),
            ["digest"] = digest,
            ["kind"] = Kind,
            ["packageId"] = packageId,
            ["size"] = size,
            ["version"] = version,
        });
        string keyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("key:" + KeySalt + ":" + seed))).ToLowerInvariant();
        string idHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("id:" + IdSalt + ":" + seed))).ToLowerInvariant();
        // The upload id keeps 32 of the 64 hex characters; the storage key keeps the full hash,
        // with a different prefix.
        return ("uid_" + idHash[..32], "upl_" + keyHash);
    }

    /// <summary>
    /// Derives a digest from the package, version and size when neither the flags nor publish
    /// supply one, so equal inputs get equal digests.
    /// </summary>
    private static string DefaultDigest(string packageId, string version, int size)
    {
        string seed = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["kind"] = Kind,
            ["packageId"] = packageId,
            ["size"] = size,
            ["version"] = version,
        });
        return DigestOf(seed);
    }

    /// <summary>
    /// Returns "sha256:" followed by the lowercase hex of the UTF-8 content's SHA-256 hash.
    /// </summary>
    private static string DigestOf(string content)
    {
        string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
        return "sha256:" + hex;
    }
}
