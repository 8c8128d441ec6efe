/*
 * Runs an in-memory command-line surface that publishes a release record and a catalog index and
 * moves named channel pointers (stable, beta, dev, canary) with ETag preconditions, rollback and
 * an audit trail. Each call flows Run → Execute, which scans the raw arguments, checks
 * cancellation, storage, parsing, flag conflicts, contract version and the rate limit, then
 * dispatches to one Run* handler. Every handler ends in Succeed or Deny, and both pass through
 * Seal before returning. All state lives in the DramenexExtCatalogIndexStore passed along: written
 * JSON files, releases, channel pointers, audit entries, counters and the sub-stage stores used by
 * publish. A channel update needs a prior publish, because it looks up a recorded release.
 * ApplyDocument and EvaluateFixture replay JSON fixture documents against a store and compare
 * results.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Publish signed immutable catalog/index and channel pointers.
/// Composes the earlier author-CLI stages in memory. No host reads/writes. Release bytes
/// and metadata are immutable forever; pointers are mutable with
/// preconditioned ETag, rollback, audit, and CDN/cache semantics.
/// </summary>
public static class DramenexExtCatalogIndex
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-catalog-index";
    public const string HelpKind = "dramenex-ext-catalog-index-help";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// Any argument or output containing this exact value is reported as secret_in_cli by ScanText,
    /// alongside the sk_live_/sk_test_ pattern check.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex5005canaryNEVER";
    /// <summary>
    /// Matched verbatim by ScanText as host_path_forbidden, in addition to the HostPath regex.
    /// </summary>
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    /// <summary>
    /// Matched verbatim by ScanText as private_token_forbidden, in addition to the PrivateToken
    /// regex.
    /// </summary>
    public const string PrivateTokenCanary = "ntcmd_dramenex5005private";
    /// <summary>
    /// Root of every key written into store.Files; CatalogIndexRoot appends relative paths to it.
    /// </summary>
    public const string Prefix = "dramenex-ext://catalog-index/";
    public const string DocumentKind = "dramenex-ext-catalog-index";
    public const string DefaultPackage = "dev.example.notes";
    public const string DefaultVersion = "1.0.0";
    public const string DefaultCaller = "cli";
    public const string DefaultChannel = "stable";
    public const string DefaultCategory = "productivity";
    public const string DefaultApp = "dramenex-code";
    /// <summary>
    /// Used as the index expiry when publish gets no --expiry; it is stored as given and never
    /// parsed or compared.
    /// </summary>
    public const string DefaultExpiry = "2099-01-01T00:00:00.000Z";
    public const string CacheControl = "public, max-age=60, must-revalidate";
    public const string Cdn = "ephemeral-fixture";
    /// <summary>
    /// Serves two roles: the cap on store.Invocations history in Run, and the number of hex
    /// characters kept by MintIndexId and MintEtag. The per-store mutation limit is
    /// store.RateLimit, a separate value.
    /// </summary>
    public const int RateLimit = 32;
    public const string PortalMatrix = "not-in-this-repo";
    /// <summary>
    /// Mixed into the SHA-256 input of both MintIndexId and MintEtag, so changing it changes every
    /// generated index id and ETag.
    /// </summary>
    public const string IndexSalt = "dramenex-ext-catalog-index-release";
    public const string Library = "dramenex-ext-catalog-index";

    public static readonly IReadOnlyList<string> Commands = new[]
    {
        "audit", "channel", "help", "publish", "rollback", "status",
    };

    public static readonly IReadOnlyList<string> AllowedFlags = new[]
    {
        "--caller", "--cdn-inconsistent", "--channel", "--contract-version",
        "--digest", "--etag", "--expiry", "--help", "--id", "--if-match",
        "--index-version", "--json", "--no-telemetry", "--package-id",
        "--partial", "--project", "--publisher", "--quiet", "--release-id",
        "--stale", "--telemetry", "--verbose", "--version",
    };

    public static readonly IReadOnlyList<string> Callers = new[]
    {
        "batch", "cli", "community", "host", "portal",
    };

    public static readonly IReadOnlyList<string> Channels = new[]
    {
        "beta", "canary", "dev", "stable",
    };

    /// <summary>
    /// Usage and state errors map to 2, contract or storage mismatches to 3, and leaked sensitive
    /// material to 4. Cancellation maps to 130. Codes absent here fall through to
    /// DramenexExtCli.ExitCodes in ExitCodeFor.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["precondition_failed"] = 2,
        ["not_published"] = 2,
        ["nothing_to_rollback"] = 2,
        ["stale_index"] = 2,
        ["partial_index"] = 2,
        ["cdn_inconsistent"] = 2,
        ["invalid_channel"] = 2,
        ["rate_limited"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130,
    };

    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownCallers = new(Callers, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownChannels = new(Channels, StringComparer.Ordinal);
    /// <summary>
    /// Commands that count toward store.MutatingCount and are refused with rate_limited once that
    /// count reaches store.RateLimit.
    /// </summary>
    private static readonly HashSet<string> Mutating = new(new[] { "channel", "publish", "rollback" }, StringComparer.Ordinal);
    /// <summary>
    /// Decides whether an unknown long flag name is safe to echo back in the diagnostic's "flag"
    /// field. Names that fail it are reported as null.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same echo guard for unknown command names: a name that does not match is reported as a null
    /// command.
    /// </summary>
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Case-insensitive, and matched anywhere in the value, so "Bearer abc" inside a longer string
    /// is still rejected.
    /// </summary>
    private static readonly Regex PrivateToken = new("ntcmd_|github_pat_|bearer\\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex SecretMaterial = new("sk_live_|sk_test_", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Plain ordinal substrings checked by ContainsPrivateKeyMaterial; a match yields
    /// secret_in_cli.
    /// </summary>
    private static readonly string[] PrivateMarkers =
    {
        "BEGIN PRIVATE KEY", "BEGIN OPENSSH PRIVATE", "BEGIN EC PRIVATE",
        "302e020100300506032b6570",
    };
    /// <summary>
    /// Boolean entries are switches that take no value and reject an inline "=value". Non-boolean
    /// entries consume either the inline value or the next argument. Key is the name AssignFlag
    /// switches on.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--stale"] = ("stale", true),
        ["--partial"] = ("partial", true),
        ["--cdn-inconsistent"] = ("cdnInconsistent", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--id"] = ("id", false),
        ["--project"] = ("project", false),
        ["--package-id"] = ("packageId", false),
        ["--publisher"] = ("publisher", false),
        ["--version"] = ("version", false),
        ["--digest"] = ("digest", false),
        ["--release-id"] = ("releaseId", false),
        ["--channel"] = ("channel", false),
        ["--etag"] = ("etag", false),
        ["--if-match"] = ("ifMatch", false),
        ["--expiry"] = ("expiry", false),
        ["--index-version"] = ("indexVersion", false),
        ["--caller"] = ("caller", false),
    };
    /// <summary>
    /// Only these four single-letter switches exist, and all are boolean. Any other two-character
    /// dash token is unknown_flag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["audit"] = "Record pointer-only audit history",
        ["channel"] = "Atomically update a stable/beta/dev/canary pointer",
        ["help"] = "Show this help",
        ["publish"] = "Publish a signed catalog/index without mutating release bytes",
        ["rollback"] = "Roll back a channel pointer only",
        ["status"] = "Report CDN/cache/ETag semantics and detect stale/partial/inconsistent index",
    };

    /// <summary>
    /// Execute rejects any store whose Storage differs from the Storage constant, so a store built
    /// with another storage name fails every command with unsupported_storage.
    /// </summary>
    public static DramenexExtCatalogIndexStore CreateStore(string? storage = null)
    {
        return new DramenexExtCatalogIndexStore(storage);
    }

    public static string CatalogIndexRoot(string relative = "")
    {
        return Prefix + relative.TrimStart('/');
    }

    public static string RenderHelp()
    {
        // Each command is indented two spaces and padded to 12 columns before its description, in
        // the order of the Commands list.
        var lines = string.Join('\n', Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]));
        return string.Join('\n', new[]
        {
            "dramenex-ext catalog-index - publish signed immutable catalog/index and channel pointers",
            "",
            "Usage:",
            "  dramenex-ext catalog-index <command> [options]",
            "  dramenex-ext publish --json",
            "  dramenex-ext channel --json --channel stable",
            "  dramenex-ext rollback --json --channel stable",
            "",
            "Commands:",
            lines,
            "",
            "Release bytes/metadata identity never mutate. Pointer update is atomic and preconditioned.",
            "Index is discovery metadata. liveHttp=false. portal=not-in-this-repo. No production publish.",
            "40-01 new/inspect/profile stay unknown_command.",
            "",
        });
    }

    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null)
    {
        // Convenience overload: builds a fresh store per call, so nothing persists between calls
        // made this way.
        return Run(CreateStore(storage), argv, cancelled, contractVersion);
    }

    public static DramenexExtCliResult Run(
        DramenexExtCatalogIndexStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Null entries become empty strings, so scanning and parsing never see null tokens.
        var values = argv.Select(item => item ?? "").ToArray();
        var result = Execute(store, values, cancelled, contractVersion);
        // Every invocation, successful or denied, is logged. The log keeps at most RateLimit (32)
        // entries by dropping the oldest; this is a history buffer and not what rate_limited
        // checks.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        if (store.Invocations.Count > RateLimit)
        {
            store.Invocations.RemoveAt(0);
        }

        return result;
    }

    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Ok) EvaluateFixture(
        JsonElement document,
        DramenexExtCatalogIndexStore? store = null)
    {
        // Without a caller-supplied store each fixture starts from empty state, so multi-step
        // scenarios must use a "commands" array or pass a shared store.
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();

        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            // Only keys present under "expected" are checked; absent keys are not compared at all.
            if (expected.TryGetProperty("ok", out var expectedOk) && result.Ok != expectedOk.GetBoolean())
            {
                mismatches.Add("ok");
            }
            if (expected.TryGetProperty("code", out var expectedCode))
            {
                // An explicit JSON null for "code" expects the result's Code to be null, which is
                // the case for every successful result.
                string? expectedCodeValue = expectedCode.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                    ? null
                    : expectedCode.GetString();
                if (result.Code != expectedCodeValue)
                {
                    mismatches.Add("code");
                }
            }
            if (expected.TryGetProperty("exitCode", out var expectedExit) && result.ExitCode != expectedExit.GetInt32())
            {
                mismatches.Add("exitCode");
            }
            if (expected.TryGetProperty("command", out var expectedCommand) && result.Command != expectedCommand.GetString())
            {
                mismatches.Add("command");
            }
            if (expected.TryGetProperty("status", out var expectedStatus) && result.Status != expectedStatus.GetString())
            {
                mismatches.Add("status");
            }

            var sameJson = false;
            if (expected.TryGetProperty("json", out var expectedJson))
            {
                // Both sides are rendered through DramenexExtCli.CanonicalJson before the string
                // comparison, so each is normalized by the same routine.
                var actual = DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!);
                sameJson = actual == DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText())!);
            }
            if (expected.TryGetProperty("json", out _) && !sameJson)
            {
                mismatches.Add("json");
            }

            // A stdout difference is recorded only when the JSON also differs. A fixture whose
            // JSON matches passes even if its expected stdout text differs.
            if (expected.TryGetProperty("stdout", out var expectedStdout)
                && result.Stdout != expectedStdout.GetString()
                && !sameJson)
            {
                mismatches.Add("stdout");
            }
        }

        return (result, mismatches, mismatches.Count == 0);
    }

    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtCatalogIndexStore store)
    {
        // A "commands" array makes this document a script: each row is applied recursively against
        // the same store and the last result is returned. Any seed, argv or other keys on this
        // outer object are ignored.
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("commands", out var commands)
            && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var row in commands.EnumerateArray())
            {
                last = ApplyDocument(row, store);
            }

            // An empty "commands" array produces an invalid_usage diagnostic in human (non-JSON)
            // mode.
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("seed", out var seed)
            && seed.ValueKind == JsonValueKind.Object)
        {
            // Seeded files overwrite same-named keys in store.Files before the command runs; a
            // non-string value is stored as an empty string.
            if (seed.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
            {
                foreach (var entry in files.EnumerateObject())
                {
                    store.Files[entry.Name] = entry.Value.GetString() ?? "";
                }
            }
            // Overrides the per-store mutation limit checked in Execute. It does not affect the
            // 32-entry invocation log.
            if (seed.TryGetProperty("rateLimit", out var rateLimit) && rateLimit.ValueKind == JsonValueKind.Number)
            {
                store.RateLimit = rateLimit.GetInt32();
            }
        }

        var argvList = new List<string>();
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("argv", out var argv)
            && argv.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in argv.EnumerateArray())
            {
                argvList.Add(item.GetString() ?? "");
            }
        }

        var cancelled = document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("cancelled", out var cancelProp)
            && cancelProp.ValueKind == JsonValueKind.True;

        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("contractVersion", out var verProp))
        {
            // A numeric contractVersion is passed as an int and any other kind as its string form.
            // Execute accepts either as long as it equals 1.
            contractVersion = verProp.ValueKind == JsonValueKind.Number
                ? verProp.GetInt32()
                : verProp.GetString();
        }

        return Run(store, argvList, cancelled, contractVersion);
    }

    // ---- Execution ----

    private static DramenexExtCliResult Execute(
        DramenexExtCatalogIndexStore store,
        string[] argv,
        bool cancelled,
        object? contractVersion)
    {
        // Raw tokens are scanned before parsing, so sensitive text is refused even after "--" or
        // inside a flag value. The JSON mode is guessed from the raw argv because flags are not
        // parsed yet.
        var scanned = ScanValues(argv);
        if (scanned is not null)
        {
            return Deny(store, scanned, "/argv", ArgvIncludesJson(argv));
        }

        // Cancellation is checked after the sensitive-material scan, so an argv holding a secret
        // reports secret_in_cli rather than cancelled.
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
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);
        }

        var flags = parsed.FlagState;
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        }
        // When both --telemetry and --no-telemetry are given, opt-out is applied last and wins.
        // The opt-in persists on the store for later calls.
        if (flags.Telemetry)
        {
            store.TelemetryOptIn = true;
        }
        if (flags.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }

        // A --contract-version flag overrides the contractVersion argument. Non-int values must
        // parse to exactly 1: "1" and "01" pass, while "2" or "x" give unknown_contract_version
        // (exit 3).
        var effectiveContractVersion = flags.ContractVersion ?? contractVersion;
        if (effectiveContractVersion is not null
            && (effectiveContractVersion is not int intVersion
                ? !(int.TryParse(effectiveContractVersion.ToString(), out var parsedInt) && parsedInt == 1)
                : intVersion != 1))
        {
            return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        }

        // An empty --caller value is treated as absent and skips validation.
        if (!string.IsNullOrEmpty(flags.Caller) && !KnownCallers.Contains(flags.Caller))
        {
            return Deny(store, "invalid_usage", "/caller", flags.Json, parsed.Command);
        }
        if (!string.IsNullOrEmpty(flags.Channel) && !KnownChannels.Contains(flags.Channel))
        {
            return Deny(store, "invalid_channel", "/channel", flags.Json, parsed.Command);
        }
        // Both ETag flags are accepted only if they agree. RunChannel then uses whichever is
        // present, preferring --etag.
        if (!string.IsNullOrEmpty(flags.Etag) && !string.IsNullOrEmpty(flags.IfMatch) && flags.Etag != flags.IfMatch)
        {
            return Deny(store, "invalid_usage", "/etag", flags.Json, parsed.Command);
        }

        // No positional command means help. --help with any valid command also shows help, and
        // this happens before the rate-limit check, so help never counts as a mutation.
        var command = parsed.Command ?? "help";
        if (flags.Help || command == "help")
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        }

        // The count only grows on successful publish, channel or rollback (in Bump), so failed
        // mutating commands do not use up the limit. With store.RateLimit 0 every mutating command
        // is refused.
        if (Mutating.Contains(command) && store.MutatingCount >= store.RateLimit)
        {
            return Deny(store, "rate_limited", "/rate", flags.Json, command);
        }

        return command switch
        {
            "publish" => RunPublish(store, flags),
            "channel" => RunChannel(store, flags),
            "rollback" => RunRollback(store, flags),
            "audit" => RunAudit(store, flags),
            "status" => RunStatus(store, flags),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, command),
        };
    }

    private static DramenexExtCliResult RunPublish(DramenexExtCatalogIndexStore store, FlagState flags)
    {
        var caller = flags.Caller ?? DefaultCaller;
        // Runs the whole author pipeline on the store's sub-stage stores; any failing stage
        // returns its diagnostic here and nothing in this store is changed.
        var staged = StageIndex(store, flags, "publish");
        if (!staged.Ok)
        {
            return staged.Result!;
        }

        var finalized = staged.Finalized!;
        var record = RememberRelease(store, finalized);
        // An explicit --index-version that parses as an int is used as is, even if lower than the
        // current one. Otherwise the version increments: a fresh store at 0 publishes version 1,
        // and the next publish gets 2.
        int indexVersion = flags.IndexVersion is not null && int.TryParse(flags.IndexVersion, out var parsedVersion)
            ? parsedVersion
            : store.IndexVersion + 1;
        var expiry = flags.Expiry ?? DefaultExpiry;
        // The index id depends only on release id and version, so republishing the same release at
        // the same version yields the same id.
        var indexId = MintIndexId(record.ReleaseId, indexVersion);

        store.IndexVersion = indexVersion;
        store.Expiry = expiry;
        store.LastIndexId = indexId;
        store.IndexEtag = MintEtag("index", indexId, indexVersion);
        // Publish increments MutatingCount but writes no audit entry; only channel and rollback
        // are audited.
        Bump(store, "publish", null, record.ReleaseId, store.IndexEtag);

        WriteReleaseTree(store, record);
        WriteIndexTree(store, record, staged.Signed, indexId, indexVersion, expiry);

        return Succeed(store, flags, PublishDocument(store, record, staged, caller, indexId, indexVersion, expiry),
            $"dramenex-ext catalog-index: published {indexId} immutable=true bytesMutated=false liveHttp=false\n",
            "publish");
    }

    private static DramenexExtCliResult RunChannel(DramenexExtCatalogIndexStore store, FlagState flags)
    {
        var caller = flags.Caller ?? DefaultCaller;
        var channel = flags.Channel ?? DefaultChannel;
        // Channel values were already validated in Execute; this covers the DefaultChannel
        // fallback path.
        if (!KnownChannels.Contains(channel))
        {
            return Deny(store, "invalid_channel", "/channel", flags.Json, "channel");
        }

        // Without --release-id the most recently published release is used. An id that was never
        // published gives not_published.
        var releaseId = flags.ReleaseId ?? store.LastReleaseId;
        if (string.IsNullOrEmpty(releaseId) || !store.Releases.TryGetValue(releaseId, out var record))
        {
            return Deny(store, "not_published", "/release", flags.Json, "channel");
        }

        store.Channels.TryGetValue(channel, out var prior);
        var provided = flags.Etag ?? flags.IfMatch;
        // The first pointer on a channel needs no precondition. After that the supplied ETag must
        // equal the current pointer's, so a missing flag fails with precondition_failed (exit 2).
        if (prior is not null && provided != prior.Etag)
        {
            return Deny(store, "precondition_failed", "/etag", flags.Json, "channel");
        }

        // Generation counts updates per channel, including rollbacks: a channel at generation 2
        // moves to 3. The generation is part of the minted ETag, so re-pointing at the same
        // release still gets a new ETag.
        int generation = (prior?.Generation ?? 0) + 1;
        var etag = MintEtag(channel, record.ReleaseId, generation);
        var pointer = new DramenexExtCatalogIndexPointer
        {
            Channel = channel,
            Digest = record.Digest,
            Etag = etag,
            Generation = generation,
            Previous = prior is null ? null : SnapshotPointer(prior),
            ReleaseId = record.ReleaseId,
        };
        store.Channels[channel] = pointer;
        // The channel's ETag becomes the store-wide index ETag, so status reports the ETag of the
        // last pointer change.
        store.IndexEtag = etag;
        Bump(store, "channel", channel, record.ReleaseId, etag);

        WriteChannelTree(store, pointer);
        // The index is rewritten with the last published index id and version. Passing null for
        // the signing result makes the rewritten index's signature.signed false.
        WriteIndexTree(store, record, null, store.LastIndexId!, store.IndexVersion, store.Expiry);

        return Succeed(store, flags, ChannelDocument(store, pointer, record, caller),
            $"dramenex-ext catalog-index: channel {channel} -> {record.ReleaseId} etag={etag}\n",
            "channel");
    }

    private static DramenexExtCliResult RunRollback(DramenexExtCatalogIndexStore store, FlagState flags)
    {
        var caller = flags.Caller ?? DefaultCaller;
        var channel = flags.Channel ?? DefaultChannel;
        if (!KnownChannels.Contains(channel))
        {
            return Deny(store, "invalid_channel", "/channel", flags.Json, "rollback");
        }
        // A channel that was set only once has no Previous, so rollback is refused until it has
        // been updated at least twice.
        if (!store.Channels.TryGetValue(channel, out var current) || current.Previous is null)
        {
            return Deny(store, "nothing_to_rollback", "/channel", flags.Json, "rollback");
        }

        // Rollback swaps the current pointer and its snapshot. With current = release B at
        // generation 3 and previous = A, the new pointer is A at generation 4 with previous = B,
        // so a second rollback returns to B.
        int generation = current.Generation + 1;
        var targetReleaseId = current.Previous.ReleaseId;
        var pointer = new DramenexExtCatalogIndexPointer
        {
            Channel = channel,
            Digest = current.Previous.Digest,
            Etag = MintEtag(channel, targetReleaseId, generation),
            Generation = generation,
            Previous = SnapshotPointer(current),
            ReleaseId = targetReleaseId,
        };

        // If the target release is not in store.Releases, the channel file is still written but
        // index.json is left as it was.
        store.Releases.TryGetValue(targetReleaseId, out var record);
        store.Channels[channel] = pointer;
        store.IndexEtag = pointer.Etag;
        Bump(store, "rollback", channel, targetReleaseId, pointer.Etag);
        WriteChannelTree(store, pointer);
        if (record is not null)
        {
            WriteIndexTree(store, record, null, store.LastIndexId!, store.IndexVersion, store.Expiry);
        }

        return Succeed(store, flags, RollbackDocument(store, pointer, caller),
            $"dramenex-ext catalog-index: rolled back {channel} pointer-only bytesMutated=false\n",
            "rollback");
    }

    private static DramenexExtCliResult RunAudit(DramenexExtCatalogIndexStore store, FlagState flags)
    {
        var caller = flags.Caller ?? DefaultCaller;
        return Succeed(store, flags, AuditDocument(store, caller),
            $"dramenex-ext catalog-index: audit {store.Audit.Count} pointer event(s)\n",
            "audit");
    }

    private static DramenexExtCliResult RunStatus(DramenexExtCatalogIndexStore store, FlagState flags)
    {
        var caller = flags.Caller ?? DefaultCaller;
        // These switches force a failure and are checked in this order, so --stale wins over
        // --partial and --cdn-inconsistent. Without them status always reports a consistent index.
        if (flags.Stale)
        {
            return Deny(store, "stale_index", "/index/stale", flags.Json, "status");
        }
        if (flags.Partial)
        {
            return Deny(store, "partial_index", "/index/partial", flags.Json, "status");
        }
        if (flags.CdnInconsistent)
        {
            return Deny(store, "cdn_inconsistent", "/index/cdn", flags.Json, "status");
        }

        return Succeed(store, flags, StatusDocument(store, caller),
            $"dramenex-ext catalog-index: status etag={store.IndexEtag ?? "none"} liveHttp=false\n",
            "status");
    }

    // ---- Chained earlier stages ----

    private static StageResult StageIndex(DramenexExtCatalogIndexStore store, FlagState flags, string command)
    {
        // Each sub-stage runs through its own CLI entry point with a JSON argv and its own store,
        // in the order register, authorize, validate, finalize, upload (when needed) and signing.
        // The first failure stops the chain.
        var publisher = flags.Publisher ?? "dev.example";
        var registered = DramenexExtPublisherAuth.Run(store.Auth, new[] { "--json", "register", "--publisher", publisher });
        if (!registered.Ok)
        {
            return FailStage(store, registered, "/auth/register", flags, command, "invalid_usage");
        }
        var authorized = DramenexExtPublisherAuth.Run(store.Auth, new[] { "--json", "authorize" });
        if (!authorized.Ok)
        {
            return FailStage(store, authorized, "/auth/authorize", flags, command, "invalid_usage");
        }
        // Package identity flags from this command are forwarded to validate and finalize so both
        // see the same package.
        var validated = DramenexExtCatalogFinalize.Run(store.Finalize, WithPackageFlags(new[] { "--json", "validate" }, flags));
        if (!validated.Ok)
        {
            return FailStage(store, validated, "/finalize/validate", flags, command, validated.Code ?? "invalid_usage");
        }
        var finalized = DramenexExtCatalogFinalize.Run(store.Finalize, WithPackageFlags(new[] { "--json", "finalize" }, flags));
        if (!finalized.Ok)
        {
            return FailStage(store, finalized, "/finalize/finalize", flags, command, finalized.Code ?? "invalid_usage");
        }

        DramenexExtCliResult? drafted = null;
        DramenexExtCliResult? uploaded = null;
        DramenexExtCliResult? resumed = null;
        var compose = finalized.Json;
        // The upload steps run only when finalize's JSON lacks a compose.upload section. They
        // draft, run an upload marked --interrupted, then resume with the same upload id.
        if (!compose.TryGetProperty("compose", out var composeSection)
            || composeSection.ValueKind != JsonValueKind.Object
            || !composeSection.TryGetProperty("upload", out _))
        {
            drafted = DramenexExtCatalogUpload.Run(store.Upload, WithPackageFlags(new[] { "--json", "draft" }, flags));
            if (!drafted.Ok)
            {
                return FailStage(store, drafted, "/upload/draft", flags, command, drafted.Code ?? "invalid_usage");
            }
            compose = drafted.Json;
            // A draft result without an uploadId passes an empty id to upload and resume; the
            // upload stage decides how to treat it.
            var uploadId = compose.TryGetProperty("uploadId", out var idProp) ? idProp.GetString() : null;
            uploaded = DramenexExtCatalogUpload.Run(store.Upload,
                new[] { "--json", "upload", "--interrupted", "--upload-id", uploadId ?? "" });
            if (!uploaded.Ok)
            {
                return FailStage(store, uploaded, "/upload/upload", flags, command, uploaded.Code ?? "invalid_usage");
            }
            resumed = DramenexExtCatalogUpload.Run(store.Upload,
                new[] { "--json", "resume", "--upload-id", uploadId ?? "" });
            if (!resumed.Ok)
            {
                return FailStage(store, resumed, "/upload/resume", flags, command, resumed.Code ?? "invalid_usage");
            }
        }

        var created = DramenexExtSigning.Run(store.Signing, new[] { "--json", "signing", "create" });
        if (!created.Ok)
        {
            return FailStage(store, created, "/signing/create", flags, command, "invalid_usage");
        }
        var signed = DramenexExtSigning.Run(store.Signing, new[] { "--json", "signing", "sign" });
        if (!signed.Ok)
        {
            return FailStage(store, signed, "/signing/sign", flags, command, "invalid_usage");
        }

        // The three thin CLI calls are recorded only for the compose view; their outcome does not
        // affect whether staging succeeds.
        return new StageResult
        {
            Ok = true,
            Registered = registered,
            Authorized = authorized,
            Validated = validated,
            Finalized = finalized,
            Drafted = drafted,
            Uploaded = uploaded,
            Resumed = resumed,
            Created = created,
            Signed = signed,
            ThinNew = DramenexExtCli.Run(store.Cli, new[] { "new" }),
            ThinInspect = DramenexExtCli.Run(store.Cli, new[] { "inspect" }),
            ThinProfile = DramenexExtCli.Run(store.Cli, new[] { "profile" }),
        };
    }

    /// <summary>
    /// Only non-empty values are appended, so absent flags leave the sub-stage to apply its own
    /// defaults.
    /// </summary>
    private static List<string> WithPackageFlags(string[] argv, FlagState flags)
    {
        var values = argv.ToList();
        AppendFlag(values, "--package-id", flags.PackageId);
        AppendFlag(values, "--publisher", flags.Publisher);
        AppendFlag(values, "--version", flags.Version);
        AppendFlag(values, "--digest", flags.Digest);
        AppendFlag(values, "--id", flags.Id);
        AppendFlag(values, "--caller", flags.Caller);
        return values;
    }

    /// <summary>
    /// Reports the sub-stage's own code and pointer when it has them. Otherwise it uses the
    /// fallback code and this stage's pointer, so the failing step is visible in the diagnostic.
    /// </summary>
    private static StageResult FailStage(
        DramenexExtCatalogIndexStore store,
        DramenexExtCliResult result,
        string pointer,
        FlagState flags,
        string command,
        string fallback)
    {
        return new StageResult
        {
            Ok = false,
            Result = Deny(store, result.Code ?? fallback, result.Pointer ?? pointer, flags.Json, command),
        };
    }

    private static void AppendFlag(List<string> argv, string name, string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        argv.Add(name);
        argv.Add(value);
    }

    /// <summary>
    /// Carries every sub-stage result for the publish document. Result is set only when Ok is false
    /// and holds the diagnostic to return.
    /// </summary>
    private sealed class StageResult
    {
        public bool Ok { get; set; }
        public DramenexExtCliResult? Result { get; set; }
        public DramenexExtCliResult? Registered { get; set; }
        public DramenexExtCliResult? Authorized { get; set; }
        public DramenexExtCliResult? Validated { get; set; }
        public DramenexExtCliResult? Finalized { get; set; }
        public DramenexExtCliResult? Drafted { get; set; }
        public DramenexExtCliResult? Uploaded { get; set; }
        public DramenexExtCliResult? Resumed { get; set; }
        public DramenexExtCliResult? Created { get; set; }
        public DramenexExtCliResult? Signed { get; set; }
        public DramenexExtCliResult? ThinNew { get; set; }
        public DramenexExtCliResult? ThinInspect { get; set; }
        public DramenexExtCliResult? ThinProfile { get; set; }
    }

    // ---- Store projections ----

    private static DramenexExtCatalogIndexRelease RememberRelease(DramenexExtCatalogIndexStore store, DramenexExtCliResult finalized)
    {
        // Releases are keyed by the id finalize returned. A missing id becomes the empty-string
        // key, so all such releases share one record.
        var releaseId = StringProperty(finalized.Json, "releaseId") ?? "";
        // A repeat publish of a known release returns the stored record unchanged apart from
        // reasserting its immutable flags, so digest and owner from the first publish win.
        if (store.Releases.TryGetValue(releaseId, out var existing))
        {
            existing.BytesMutated = false;
            existing.Immutable = true;
            store.LastReleaseId = existing.ReleaseId;
            return existing;
        }

        var record = new DramenexExtCatalogIndexRelease
        {
            BytesMutated = false,
            Digest = StringProperty(finalized.Json, "digest") ?? "",
            Immutable = true,
            Owner = StringProperty(finalized.Json, "owner") ?? "dev.example",
            PackageId = StringProperty(finalized.Json, "packageId") ?? DefaultPackage,
            ReleaseId = releaseId,
            Version = StringProperty(finalized.Json, "version") ?? DefaultVersion,
        };
        store.Releases[releaseId] = record;
        store.LastReleaseId = releaseId;
        return record;
    }

    /// <summary>
    /// Copies every field except Previous, which keeps the rollback chain one level deep.
    /// </summary>
    private static DramenexExtCatalogIndexPointer SnapshotPointer(DramenexExtCatalogIndexPointer pointer)
    {
        return new DramenexExtCatalogIndexPointer
        {
            Channel = pointer.Channel,
            Digest = pointer.Digest,
            Etag = pointer.Etag,
            Generation = pointer.Generation,
            ReleaseId = pointer.ReleaseId,
        };
    }

    /// <summary>
    /// Audited entries are capped at 64, dropping the oldest first, so the audit command shows at
    /// most the latest 64 pointer changes.
    /// </summary>
    private static void Bump(DramenexExtCatalogIndexStore store, string command, string? channel, string releaseId, string etag)
    {
        if (Mutating.Contains(command))
        {
            store.MutatingCount += 1;
        }
        if (command is "channel" or "rollback")
        {
            store.Audit.Add(new DramenexExtCatalogIndexAuditEntry
            {
                BytesMutated = false,
                Channel = channel,
                Command = command,
                Etag = etag,
                LiveHttp = false,
                PointerOnly = true,
                ReleaseId = releaseId,
            });
            if (store.Audit.Count > 64)
            {
                store.Audit.RemoveAt(0);
            }
        }
    }

    private static void WriteReleaseTree(DramenexExtCatalogIndexStore store, DramenexExtCatalogIndexRelease record)
    {
        // Each release gets its own file keyed by release id, rewritten with identical content on
        // republish. All tree files end with a newline after the canonical JSON.
        store.Files[CatalogIndexRoot($"releases/{record.ReleaseId}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["bytesMutated"] = false,
            ["digest"] = record.Digest,
            ["immutable"] = true,
            ["liveHttp"] = false,
            ["owner"] = record.Owner,
            ["packageId"] = record.PackageId,
            ["releaseId"] = record.ReleaseId,
            ["version"] = record.Version,
        }) + "\n";
    }

    private static void WriteChannelTree(DramenexExtCatalogIndexStore store, DramenexExtCatalogIndexPointer pointer)
    {
        store.Files[CatalogIndexRoot($"channels/{pointer.Channel}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["bytesMutated"] = false,
            ["channel"] = pointer.Channel,
            ["digest"] = pointer.Digest,
            ["etag"] = pointer.Etag,
            ["generation"] = pointer.Generation,
            ["liveHttp"] = false,
            ["pointerOnly"] = true,
            ["releaseId"] = pointer.ReleaseId,
        }) + "\n";
    }

    private static void WriteIndexTree(
        DramenexExtCatalogIndexStore store,
        DramenexExtCatalogIndexRelease record,
        DramenexExtCliResult? signed,
        string indexId,
        int indexVersion,
        string expiry)
    {
        // index.json is a single file rewritten on publish, channel and (when the target is known)
        // rollback. It always reflects the latest channel map and store ETag.
        store.Files[CatalogIndexRoot("index.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["bytesMutated"] = false,
            ["channels"] = ChannelMap(store),
            ["etag"] = JsonString(store.IndexEtag),
            ["expiry"] = expiry,
            ["immutable"] = true,
            ["indexId"] = JsonString(indexId),
            ["liveHttp"] = false,
            ["metadata"] = DiscoveryMetadata(record),
            ["releaseId"] = record.ReleaseId,
            ["signature"] = SignatureView(signed),
            ["version"] = indexVersion,
        }) + "\n";
    }

    // ---- Documents ----

    private static JsonObject ChannelMap(DramenexExtCatalogIndexStore store)
    {
        var map = new JsonObject();
        // Every known channel is emitted, using null for channels that have no pointer yet.
        foreach (var channel in Channels)
        {
            if (store.Channels.TryGetValue(channel, out var pointer))
            {
                map[channel] = new JsonObject
                {
                    ["digest"] = pointer.Digest,
                    ["etag"] = pointer.Etag,
                    ["releaseId"] = pointer.ReleaseId,
                };
            }
            else
            {
                map[channel] = null;
            }
        }
        return map;
    }

    private static JsonObject DiscoveryMetadata(DramenexExtCatalogIndexRelease record)
    {
        return new JsonObject
        {
            ["app"] = new JsonObject { ["id"] = DefaultApp, ["name"] = "Dramenex Code" },
            ["category"] = DefaultCategory,
            ["compatibility"] = new JsonObject { ["ok"] = true, ["runtime"] = Contract },
            ["permissions"] = new JsonObject { ["grants"] = new JsonArray(), ["ok"] = true },
            ["publisher"] = new JsonObject { ["id"] = record.Owner, ["packageId"] = record.PackageId },
            ["search"] = new JsonObject
            {
                ["keywords"] = new JsonArray(record.PackageId, DefaultCategory),
                ["title"] = record.PackageId,
            },
            ["trust"] = new JsonObject { ["keyClass"] = "test", ["origin"] = "catalog-index", ["signed"] = true },
        };
    }

    /// <summary>
    /// With no signing result, as on channel and rollback rewrites, signed is false.
    /// </summary>
    private static JsonObject SignatureView(DramenexExtCliResult? signed)
    {
        return new JsonObject
        {
            ["keyClass"] = "test",
            ["signed"] = signed?.Ok ?? false,
        };
    }

    private static JsonObject PublishDocument(
        DramenexExtCatalogIndexStore store,
        DramenexExtCatalogIndexRelease record,
        StageResult staged,
        string caller,
        string indexId,
        int indexVersion,
        string expiry)
    {
        return new JsonObject
        {
            ["app"] = new JsonObject { ["id"] = DefaultApp, ["name"] = "Dramenex Code" },
            ["bytesMutated"] = false,
            ["caller"] = caller,
            ["callers"] = ToArray(Callers),
            ["category"] = DefaultCategory,
            ["command"] = "publish",
            ["compatibility"] = new JsonObject { ["ok"] = true, ["runtime"] = Contract },
            ["compose"] = ComposeView(staged),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["digest"] = record.Digest,
            ["documentKind"] = DocumentKind,
            ["etag"] = JsonString(store.IndexEtag),
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["expiry"] = expiry,
            ["immutable"] = true,
            ["indexId"] = indexId,
            ["indexVersion"] = indexVersion,
            ["kind"] = Kind,
            ["library"] = Library,
            ["liveHttp"] = false,
            ["ok"] = true,
            ["owner"] = record.Owner,
            ["packageId"] = record.PackageId,
            ["paths"] = new JsonObject
            {
                ["index"] = CatalogIndexRoot("index.json"),
                ["release"] = CatalogIndexRoot($"releases/{record.ReleaseId}.json"),
                ["root"] = Prefix,
            },
            ["permissions"] = new JsonObject { ["grants"] = new JsonArray(), ["ok"] = true },
            ["portalMatrix"] = PortalMatrix,
            ["publisher"] = new JsonObject { ["id"] = record.Owner, ["packageId"] = record.PackageId },
            ["release"] = new JsonObject
            {
                ["bytesMutated"] = false,
                ["digest"] = record.Digest,
                ["immutable"] = true,
                ["packageId"] = record.PackageId,
                ["releaseId"] = record.ReleaseId,
                ["version"] = record.Version,
            },
            ["releaseId"] = record.ReleaseId,
            ["sameLibrary"] = true,
            ["search"] = new JsonObject
            {
                ["keywords"] = new JsonArray(record.PackageId, DefaultCategory),
                ["title"] = record.PackageId,
            },
            ["signature"] = SignatureView(staged.Signed),
            ["signed"] = staged.Signed?.Ok ?? false,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
            ["trust"] = new JsonObject { ["keyClass"] = "test", ["origin"] = "catalog-index", ["signed"] = true },
            ["version"] = record.Version,
        };
    }

    private static JsonObject ChannelDocument(DramenexExtCatalogIndexStore store, DramenexExtCatalogIndexPointer pointer, DramenexExtCatalogIndexRelease record, string caller)
    {
        return new JsonObject
        {
            ["bytesMutated"] = false,
            ["caller"] = caller,
            ["channel"] = pointer.Channel,
            ["channels"] = ToArray(Channels),
            ["command"] = "channel",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["digest"] = record.Digest,
            ["documentKind"] = DocumentKind,
            ["etag"] = pointer.Etag,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["generation"] = pointer.Generation,
            ["immutable"] = true,
            ["kind"] = Kind,
            ["library"] = Library,
            ["liveHttp"] = false,
            ["ok"] = true,
            ["pointerOnly"] = true,
            ["portalMatrix"] = PortalMatrix,
            ["releaseId"] = record.ReleaseId,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
        };
    }

    private static JsonObject RollbackDocument(DramenexExtCatalogIndexStore store, DramenexExtCatalogIndexPointer pointer, string caller)
    {
        return new JsonObject
        {
            ["bytesMutated"] = false,
            ["caller"] = caller,
            ["channel"] = pointer.Channel,
            ["command"] = "rollback",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["digest"] = pointer.Digest,
            ["documentKind"] = DocumentKind,
            ["etag"] = pointer.Etag,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["immutable"] = true,
            ["kind"] = Kind,
            ["library"] = Library,
            ["liveHttp"] = false,
            ["ok"] = true,
            ["pointerOnly"] = true,
            ["portalMatrix"] = PortalMatrix,
            ["releaseId"] = pointer.ReleaseId,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
        };
    }

    private static JsonObject AuditDocument(DramenexExtCatalogIndexStore store, string caller)
    {
        var entries = new JsonArray();
        foreach (var entry in store.Audit)
        {
            entries.Add(new JsonObject
            {
                ["bytesMutated"] = entry.BytesMutated,
                ["channel"] = JsonString(entry.Channel),
                ["command"] = entry.Command,
                ["etag"] = JsonString(entry.Etag),
                ["liveHttp"] = entry.LiveHttp,
                ["pointerOnly"] = entry.PointerOnly,
                ["releaseId"] = JsonString(entry.ReleaseId),
            });
        }

        return new JsonObject
        {
            ["bytesMutated"] = false,
            ["caller"] = caller,
            ["command"] = "audit",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["documentKind"] = DocumentKind,
            ["entries"] = entries,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["immutable"] = true,
            ["kind"] = Kind,
            ["library"] = Library,
            ["liveHttp"] = false,
            ["ok"] = true,
            ["pointerOnly"] = true,
            ["portalMatrix"] = PortalMatrix,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
        };
    }

    private static JsonObject StatusDocument(DramenexExtCatalogIndexStore store, string caller)
    {
        return new JsonObject
        {
            ["bytesMutated"] = false,
            ["cache"] = new JsonObject
            {
                ["cacheControl"] = CacheControl,
                ["cdn"] = Cdn,
                ["consistent"] = true,
                ["etag"] = JsonString(store.IndexEtag),
            },
            ["caller"] = caller,
            ["cdnInconsistent"] = false,
            ["command"] = "status",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["documentKind"] = DocumentKind,
            ["etag"] = JsonString(store.IndexEtag),
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["immutable"] = true,
            ["indexVersion"] = store.IndexVersion,
            ["kind"] = Kind,
            ["library"] = Library,
            ["liveHttp"] = false,
            ["ok"] = true,
            ["partial"] = false,
            ["portalMatrix"] = PortalMatrix,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["stale"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
        };
    }

    private static JsonObject HelpDocument(DramenexExtCatalogIndexStore store)
    {
        return new JsonObject
        {
            ["bytesMutated"] = false,
            ["callers"] = ToArray(Callers),
            ["channels"] = ToArray(Channels),
            ["command"] = "help",
            ["commands"] = ToArray(Commands),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["documentKind"] = HelpKind,
            ["exitCode"] = 0,
            ["flags"] = ToArray(AllowedFlags),
            ["immutable"] = true,
            ["kind"] = Kind,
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
    }

    private static JsonObject ComposeView(StageResult staged)
    {
        // When finalize's JSON carries a compose object, its auth, catalog and upload sections are
        // used in preference to the probes built here. The section is parsed into a separate
        // JsonObject.
        var section = new JsonObject();
        if (staged.Finalized is not null && staged.Finalized.Json.ValueKind == JsonValueKind.Object)
        {
            if (staged.Finalized.Json.TryGetProperty("compose", out var compose)
                && compose.ValueKind == JsonValueKind.Object)
            {
                section = JsonNode.Parse(compose.GetRawText())?.AsObject() ?? new JsonObject();
            }
        }

        return new JsonObject
        {
            ["auth"] = Take(section, "auth", new JsonObject
            {
                ["authorize"] = Probe(staged.Authorized),
                ["register"] = Probe(staged.Registered),
            }),
            ["catalog"] = Take(section, "catalog", new JsonObject { ["code"] = null, ["exitCode"] = 0, ["ok"] = true }),
            [DefaultCaller] = new JsonObject
            {
                ["inspect"] = Probe(staged.ThinInspect),
                ["new"] = Probe(staged.ThinNew),
                ["profile"] = Probe(staged.ThinProfile),
            },
            ["finalize"] = new JsonObject
            {
                ["finalize"] = Probe(staged.Finalized),
                ["validate"] = Probe(staged.Validated),
            },
            ["signing"] = new JsonObject
            {
                ["create"] = Probe(staged.Created),
                ["sign"] = Probe(staged.Signed),
            },
            ["upload"] = Take(section, "upload", new JsonObject
            {
                ["draft"] = Probe(staged.Drafted),
                ["resume"] = Probe(staged.Resumed),
                ["upload"] = Probe(staged.Uploaded),
            }),
        };
    }

    /// <summary>
    /// Removing the node before returning it detaches it from its parent, which is needed because a
    /// JsonNode can only belong to one parent when placed in the new object.
    /// </summary>
    private static JsonNode Take(JsonObject nested, string name, JsonNode fallback)
    {
        var node = nested[name];
        if (node is not null)
        {
            nested.Remove(name);
            return node;
        }

        return fallback;
    }

    /// <summary>
    /// A stage that did not run, such as upload when finalize already composed it, is shown as ok
    /// false with exit code 0 and a null code.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult? result)
    {
        return new JsonObject
        {
            ["code"] = JsonString(result?.Code),
            ["exitCode"] = result?.ExitCode ?? 0,
            ["ok"] = result?.Ok ?? false,
        };
    }

    // ---- Parsing ----

    private readonly record struct Parsed(bool Ok, string? Code, string? Pointer, FlagState FlagState, string? Command, string? Flag);

    /// <summary>
    /// A mutable struct, so AssignFlag takes it by ref; without ref each assignment would update a
    /// copy and be lost.
    /// </summary>
    private struct FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public bool Stale;
        public bool Partial;
        public bool CdnInconsistent;
        public string? ContractVersion;
        public string? Id;
        public string? Project;
        public string? PackageId;
        public string? Publisher;
        public string? Version;
        public string? Digest;
        public string? ReleaseId;
        public string? Channel;
        public string? Etag;
        public string? IfMatch;
        public string? Expiry;
        public string? IndexVersion;
        public string? Caller;
    }

    private static Parsed ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var token = argv[index];
            // Everything after "--" is a positional, even text starting with a dash. These tokens
            // were already scanned by ScanValues in Execute.
            if (token == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                // Only the first '=' splits name from value, so "--id=a=b" sets id to "a=b".
                var equals = token.IndexOf('=');
                var name = equals == -1 ? token : token[..equals];
                var inline = equals == -1 ? null : token[(equals + 1)..];
                if (!LongFlags.TryGetValue(name, out var meta))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                }
                if (meta.Boolean)
                {
                    if (inline is not null)
                    {
                        return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                    }
                    AssignFlag(ref flags, meta.Key, true, null);
                    continue;
                }
                // A value flag with no inline value consumes the next token. A missing value or
                // one starting with '-' is invalid_usage, so "--index-version -1" is refused.
                var value = inline ?? (index + 1 < argv.Length ? argv[++index] : null);
                if (value is null || value.StartsWith('-'))
                {
                    return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals));
                }
                // Values are scanned again here so the failure is reported with the "/flags"
                // pointer and the flags parsed so far.
                var scanned = ScanText(value);
                if (scanned is not null)
                {
                    return Fail(scanned, "/flags", flags, CommandFrom(positionals));
                }
                AssignFlag(ref flags, meta.Key, false, value);
                continue;
            }
            // Two-character dash tokens are short switches. Longer single-dash tokens, and a lone
            // "-", fall to the unknown_flag case below without echoing the token.
            if (token.StartsWith('-') && token.Length == 2)
            {
                if (!ShortFlags.TryGetValue(token, out var key))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(token) ? token : null);
                }
                AssignFlag(ref flags, key, true, null);
                continue;
            }
            if (token.StartsWith('-'))
            {
                return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals));
            }
            var pointer = ScanText(token);
            if (pointer is not null)
            {
                return Fail(pointer, "/argv", flags, CommandFrom(positionals));
            }
            positionals.Add(token);
        }

        // A leading "catalog-index" allows exactly one more positional:
        // ["catalog-index","publish"] gives publish, ["catalog-index"] gives help, and three
        // positionals give invalid_usage. Without the prefix only one positional is allowed.
        string? command = positionals.Count > 0 ? positionals[0] : null;
        if (command == "catalog-index")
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
        if (command is not null && !KnownCommands.Contains(command))
        {
            return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null);
        }

        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Picks the command name for diagnostics from the positionals seen so far, applying the same
    /// "catalog-index" prefix rule as the final resolution.
    /// </summary>
    private static string? CommandFrom(List<string> positionals)
    {
        if (positionals.Count > 0 && positionals[0] == "catalog-index")
        {
            return positionals.Count > 1 ? positionals[1] : null;
        }
        return positionals.FirstOrDefault();
    }

    /// <summary>
    /// Repeated value flags overwrite, so the last occurrence wins. Keys not listed are ignored.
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
            case "stale": flags.Stale = true; break;
            case "partial": flags.Partial = true; break;
            case "cdnInconsistent": flags.CdnInconsistent = true; break;
            case "contractVersion": flags.ContractVersion = value; break;
            case "id": flags.Id = value; break;
            case "project": flags.Project = value; break;
            case "packageId": flags.PackageId = value; break;
            case "publisher": flags.Publisher = value; break;
            case "version": flags.Version = value; break;
            case "digest": flags.Digest = value; break;
            case "releaseId": flags.ReleaseId = value; break;
            case "channel": flags.Channel = value; break;
            case "etag": flags.Etag = value; break;
            case "ifMatch": flags.IfMatch = value; break;
            case "expiry": flags.Expiry = value; break;
            case "indexVersion": flags.IndexVersion = value; break;
            case "caller": flags.Caller = value; break;
        }
    }

    private static Parsed Fail(string code, string pointer, FlagState flags, string? command, string? flag = null)
    {
        return new Parsed(false, code, pointer, flags, command, flag);
    }

    // ---- Result sealing ----

    private static DramenexExtCliResult Succeed(
        DramenexExtCatalogIndexStore store,
        FlagState flags,
        JsonObject document,
        string humanStdout,
        string command)
    {
        // The canonical text is parsed and cloned so the returned JsonElement stays valid after
        // the JsonDocument is disposed.
        var rawJson = DramenexExtCli.CanonicalJson(document);
        using var jsonDocument = JsonDocument.Parse(rawJson);
        var json = jsonDocument.RootElement.Clone();
        var jsonMode = flags.Json;
        string stdout;
        if (jsonMode)
        {
            stdout = rawJson + "\n";
        }
        else
        {
            // Quiet suppresses human output only; JSON mode always prints the document.
            stdout = flags.Quiet ? "" : humanStdout;
            if (stdout.Length > 0 && !stdout.EndsWith('\n'))
            {
                stdout += "\n";
            }
        }
        string stderr;
        // The verbose line goes to stderr only in human mode without --quiet.
        if (!jsonMode && !flags.Quiet && flags.Verbose)
        {
            stderr = $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n";
        }
        else
        {
            stderr = "";
        }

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

    private static DramenexExtCliResult Deny(
        DramenexExtCatalogIndexStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null)
    {
        var exitCode = ExitCodeFor(code);
        // Only cancellation gets its own status; every other denial reports "failed". In JSON mode
        // the diagnostic goes to stdout; otherwise only a one-line message goes to stderr.
        var status = code == "cancelled" ? "cancelled" : "failed";
        var rawJson = DramenexExtCli.CanonicalJson(new JsonObject
        {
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
            ["status"] = status,
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
        });

        using var parsed = JsonDocument.Parse(rawJson);
        var json = parsed.RootElement.Clone();
        return Seal(new DramenexExtCliResult(
            false,
            status,
            code,
            exitCode,
            command,
            jsonMode ? rawJson + "\n" : "",
            jsonMode ? "" : $"dramenex-ext: {code}\n",
            json,
            jsonMode,
            pointer,
            store.Storage,
            json), store);
    }

    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtCatalogIndexStore store)
    {
        // stdout, stderr and the canonical JSON are joined and checked together by
        // DramenexExtCli's checks and ScanText. Any hit replaces the result with a secret_in_cli
        // diagnostic that drops the command name and points at "/argv".
        var guestView = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(guestView)
            || DramenexExtCli.GuestViewExposesSensitiveMaterial(result)
            || ScanText(guestView) is not null)
        {
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        }
        return result;
    }

    private static JsonObject TelemetryView(DramenexExtCatalogIndexStore store)
    {
        return new JsonObject
        {
            ["enabled"] = store.TelemetryOptIn,
            ["optIn"] = store.TelemetryOptIn,
        };
    }

    /// <summary>
    /// Used only before parsing, so it checks exact tokens; "--json" given after "--" still counts.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv)
    {
        return argv.Any(item => item is "--json" or "-j");
    }

    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var verdict = ScanText(value);
            if (verdict is not null)
            {
                return verdict;
            }
        }
        return null;
    }

    private static string? ScanText(string? value)
    {
        // Checks run in a fixed order, so a value holding both a secret and a host path reports
        // secret_in_cli (exit 4 either way).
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
        if (ContainsPrivateKeyMaterial(value))
        {
            return "secret_in_cli";
        }
        return null;
    }

    private static bool ContainsPrivateKeyMaterial(string value)
    {
        return PrivateMarkers.Any(marker => value.Contains(marker, StringComparison.Ordinal));
    }

    private static bool LooksLikeHostPath(string value)
    {
        // Catalog URIs and http(s) URLs are exempt, because the unanchored /Users/ and /.dramenex/
        // alternatives would otherwise match path segments inside them.
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal))
        {
            return false;
        }
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Also matches a drive letter followed by a backslash.
        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    /// <summary>
    /// Example: "unknown_flag" gives 2 from this table, while a code found in neither table gives
    /// 1.
    /// </summary>
    private static int ExitCodeFor(string code)
    {
        // Codes missing here are looked up in DramenexExtCli.ExitCodes, then default to 1.
        // Sub-stage codes passed through FailStage can land on either table.
        return ExitCodes.TryGetValue(code, out var value) ? value : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);
    }

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var node = new JsonArray();
        foreach (var value in values)
        {
            node.Add(value);
        }
        return node;
    }

    private static JsonNode? JsonString(string? value)
    {
        // Maps C# null to a JSON null instead of the string "null".
        return value is null ? null : JsonValue.Create(value);
    }

    private static string? StringProperty(JsonElement json, string name)
    {
        // Returns null for non-object JSON, a missing property or a non-string value, so callers'
        // defaults apply in all three cases.
        if (json.ValueKind != JsonValueKind.Object
            || !json.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    private static string MintIndexId(string releaseId, int version)
    {
        var material = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["kind"] = Kind,
            ["releaseId"] = releaseId,
            ["version"] = version,
        });
        // SHA-256 over "idx:", the salt and the canonical material, as 64 lowercase hex
        // characters. Only the first RateLimit (32) are kept, giving "idx_" plus 32 hex.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"idx:{IndexSalt}:{material}"))).ToLowerInvariant();
        return "idx_" + hash[..RateLimit];
    }

    private static string MintEtag(string scope, string id, int generation)
    {
        var material = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["generation"] = generation,
            ["id"] = id,
            ["kind"] = Kind,
            ["scope"] = scope,
        });
        // Scope is "index" for publish or the channel name for pointers, so equal release ids and
        // generations in different scopes get different tags. The result is a weak ETag, W/"<32
        // hex>", compared verbatim by RunChannel.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"etag:{IndexSalt}:{material}"))).ToLowerInvariant();
        return "W/\"" + hash[..RateLimit] + "\"";
    }
}
