/*
 * Runs the yank, revoke, compromise, offline and status commands against an in-memory store, after
 * a chain of sibling libraries has prepared a release. An argv list is screened for forbidden
 * text, parsed into a FlagState, checked against contract, caller, channel and rate rules, and
 * then sent to one Run* handler. On first use, or when the target changes, each handler calls
 * EnsurePrepared. That drives the update, trust, index and thin CLI siblings in a fixed order,
 * caches a YankPlan on the store and records immutable bytes for the prior digest. Handlers change
 * per-digest dictionaries on the store, write canonical JSON files under Prefix, append audit
 * events and build a result document. Every result passes through Seal, which can turn it into a
 * secret_in_cli denial.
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

public static class DramenexExtYankRevoke
{
    /// <summary>
    /// Contract and ContractVersion identify this CLI contract. The same values are stamped into
    /// every success, help and diagnostic document. Execute accepts only version 1.
    /// </summary>
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    
    public const string Kind = "dramenex-ext-yank-revoke";
    public const string HelpKind = "dramenex-ext-yank-revoke-help";
    
    /// <summary>
    /// Execute compares the store's Storage with this value. Any other storage name is denied with
    /// unsupported_storage before argv is parsed.
    /// </summary>
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText rejects each of these three literal canaries wherever it appears in argv, flag
    /// values or output, on top of its regex checks.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex5008canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex5008private";

    /// <summary>
    /// Prefix is the root of every file path this code writes into store.Files, built through
    /// YankRevokeRoot.
    /// </summary>
    public const string Prefix = "dramenex-ext://yank-revoke/";
    public const string DocumentKind = "dramenex-ext-yank-revoke";
    /// <summary>
    /// These defaults fill a YankPlan when the sibling results and flags supply no value. The two
    /// Unrelated values describe the second release that EnsurePrepared records, so documents can
    /// show it is unaffected.
    /// </summary>
    public const string DefaultPackage = "dev.example.notes";
    public const string DefaultCaller = "cli";
    public const string DefaultChannel = "stable";
    public const string DefaultPublisher = "dev.example";
    public const string UnrelatedPublisher = "dev.other";
    public const string UnrelatedPackage = "dev.other.notes";
    public const string DefaultKeyId = "dramenex.test.local";
    /// <summary>
    /// Caps the store.Invocations history kept by Run. It is separate from store.RateLimit, which
    /// limits mutating commands.
    /// </summary>
    public const int RateLimit = 32;
    /// <summary>
    /// Callers and Commands are public lists. The ordinal hash sets below are built from them, and
    /// HelpDocument echoes them.
    /// </summary>
    public static readonly IReadOnlyList<string> Callers = new[] { "batch", "cli", "community", "host", "portal" };
    public static readonly IReadOnlyList<string> Commands = new[] { "compromise", "help", "offline", "revoke", "status", "yank" };
    public static readonly IReadOnlyList<string> AllowedFlags = new[]
    {
        "--admin-override", "--caller", "--channel", "--contract-version", "--digest",
        "--help", "--id", "--json", "--key-id", "--no-telemetry", "--package-id",
        "--project", "--publisher", "--quiet", "--telemetry", "--verbose", "--version"
    };

    /// <summary>
    /// Reported as portalMatrix in every document. It is not used for any decision.
    /// </summary>
    public const string PortalMatrix = "not-in-this-repo";
    public const string YankSalt = "dramenex-ext-yank-revoke";
    public const string Library = "dramenex-ext-yank-revoke";
    /// <summary>
    /// Last-resort expiry used when neither the index store nor the publish result supplies one.
    /// </summary>
    public const string DefaultExpiry = "2099-01-01T00:00:00.000Z";
    /// <summary>
    /// Default limit applied by RaiseNestedRateLimits to this store and its nested sibling stores.
    /// </summary>
    private const int NestedRateLimit = 256;

    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownCallers = new(Callers, StringComparer.Ordinal);
    /// <summary>
    /// Channel names come from the catalog index library, so a channel that library accepts is also
    /// accepted here.
    /// </summary>
    private static readonly HashSet<string> KnownChannels = new(DramenexExtCatalogIndex.Channels, StringComparer.Ordinal);
    /// <summary>
    /// Only these four commands count toward store.MutatingCount and the rate limit. Status and
    /// help never do.
    /// </summary>
    private static readonly HashSet<string> Mutating = new(new[] { "compromise", "offline", "revoke", "yank" }, StringComparer.Ordinal);
    /// <summary>
    /// SafeFlag, SafeShort and SafeCommand decide whether an unknown flag or command word may be
    /// echoed back in a diagnostic. Text that fails them is reported as null, so arbitrary input is
    /// not copied into output.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HostPath = new(@"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex PrivateToken = new("ntcmd_|github_pat_|bearer\\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex SecretMaterial = new("sk_live_|sk_test_", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Plain substrings that ContainsPrivateKeyMaterial looks for with an ordinal, case-sensitive
    /// comparison.
    /// </summary>
    private static readonly string[] PrivateMarkers =
    {
        "BEGIN PRIVATE KEY", "BEGIN OPENSSH PRIVATE", "BEGIN EC PRIVATE", "302e020100300506032b6570"
    };
    /// <summary>
    /// Maps each long flag to its FlagState key. Boolean true means the flag takes no value; false
    /// means a value must follow, either inline after "=" or as the next argument.
    /// </summary>
    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true), ["--json"] = ("json", true), ["--quiet"] = ("quiet", true), ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true), ["--no-telemetry"] = ("noTelemetry", true),
        ["--admin-override"] = ("adminOverride", true), ["--contract-version"] = ("contractVersion", false), ["--id"] = ("id", false),
        ["--project"] = ("project", false), ["--package-id"] = ("packageId", false), ["--publisher"] = ("publisher", false),
        ["--version"] = ("version", false), ["--digest"] = ("digest", false), ["--channel"] = ("channel", false),
        ["--caller"] = ("caller", false), ["--key-id"] = ("keyId", false)
    };
    /// <summary>
    /// Only the four boolean flags have short forms. Value flags can be given only in long form.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help", ["-j"] = "json", ["-q"] = "quiet", ["-v"] = "verbose"
    };
    /// <summary>
    /// Exit codes by diagnostic code: 2 for usage and validation errors, 3 for contract and storage
    /// mismatches, 4 for forbidden content, 130 for cancellation. ExitCodeFor falls back to the
    /// shared CLI table and then to 1 for codes missing here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0, ["unknown_command"] = 2, ["unknown_flag"] = 2, ["invalid_usage"] = 2, ["quiet_verbose_conflict"] = 2,
        ["invalid_channel"] = 2, ["invalid_digest"] = 2, ["rate_limited"] = 2, ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3, ["secret_in_cli"] = 4, ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4, ["cancelled"] = 130
    };
    /// <summary>
    /// RenderHelp indexes this map by every entry of Commands, so a command added to Commands
    /// without a help line makes RenderHelp throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["yank"] = "Mark a release yanked without rewriting immutable bytes",
        ["revoke"] = "Revoke a release without rewriting bytes; distinct from yank",
        ["compromise"] = "Revoke a compromised key, suspend the publisher, and stop affected code",
        ["offline"] = "Record last-known-good cache/expiry/freeze/rollback and explainable stale use",
        ["status"] = "Report yank vs revoke vs compromise vs installed-digest policy",
        ["help"] = "Show this help"
    };

    /// <summary>
    /// A null storage is passed through to the store constructor as given. Execute later denies any
    /// store whose Storage differs from the Storage constant.
    /// </summary>
    public static DramenexExtYankRevokeStore CreateStore(string? storage = null) => new(storage);

    /// <summary>
    /// Leading slashes are trimmed so a relative path cannot produce a double slash. For example,
    /// "/audit.json" and "audit.json" both give Prefix followed by "audit.json".
    /// </summary>
    public static string YankRevokeRoot(string relative = "") => Prefix + relative.TrimStart('/');

    public static string RenderHelp()
    {
        // Each command name is padded to 12 columns before its description. For example, "yank"
        // becomes two spaces, "yank" and eight more spaces, then the yank help text.
        var commandLines = string.Join('\n', Commands.Select(name => $"  {name.PadRight(12)}{CommandHelp[name]}"));
        return string.Join('\n', new[]
        {
            "dramenex-ext yank-revoke - yank, revoke, key compromise and offline policy",
            "",
            "Usage:",
            "  dramenex-ext yank-revoke <command> [options]",
            "  dramenex-ext yank --json",
            "  dramenex-ext revoke --json",
            "  dramenex-ext compromise --json",
            "  dramenex-ext offline --json",
            "  dramenex-ext status --json",
            "",
            "Commands:",
            commandLines,
            "",
            "Yank does not rewrite bytes. Compromise can stop affected code.",
            "Unrelated publishers/releases continue. Stale/offline behavior is explainable.",
            "liveHttp=false. portal=not-in-this-repo. No deployment.",
            "40-01 new/inspect/profile stay unknown_command.",
            ""
        });
    }

    /// <summary>
    /// Convenience overload that builds a fresh store each call, so no prepared plan, flags or
    /// audit carry over between calls.
    /// </summary>
    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null)
        => Run(CreateStore(storage), argv, cancelled, contractVersion);

    public static DramenexExtCliResult Run(DramenexExtYankRevokeStore store, IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
    {
        // Null argv entries become empty strings, so the scanners and the parser never see null.
        var values = argv.Select(item => item ?? "").ToArray();
        var result = Execute(store, values, cancelled, contractVersion);
        // Every result, denials included, is recorded. Only the newest RateLimit (32) entries are
        // kept: the 33rd call drops the oldest entry.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        if (store.Invocations.Count > RateLimit)
        {
            store.Invocations.RemoveAt(0);
        }
        return result;
    }

    public static (DramenexExtCliResult Result, IReadOnlyList<string> CheckFailures, bool Pass) EvaluateFixture(JsonElement document, DramenexExtYankRevokeStore? store = null)
    {
        // Runs a fixture document against a store and compares the result with the optional
        // "expected" object. Each mismatching field name is added to the failure list. Pass is
        // true only when that list is empty.
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var failures = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            // GetBoolean, GetInt32 and GetString throw if the fixture gives a value of the wrong
            // JSON kind, so a malformed expectation surfaces as an exception rather than a failure
            // entry.
            if (expected.TryGetProperty("ok", out var ok) && result.Ok != ok.GetBoolean())
            {
                failures.Add("ok");
            }
            if (expected.TryGetProperty("code", out var code))
            {
                // A null or missing expected code matches a successful result, whose Code is null.
                var expectedCode = code.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : code.GetString();
                if (result.Code != expectedCode)
                {
                    failures.Add("code");
                }
            }
            if (expected.TryGetProperty("exitCode", out var exitCode) && result.ExitCode != exitCode.GetInt32())
            {
                failures.Add("exitCode");
            }
            if (expected.TryGetProperty("command", out var command) && result.Command != command.GetString())
            {
                failures.Add("command");
            }
            if (expected.TryGetProperty("status", out var status) && result.Status != status.GetString())
            {
                failures.Add("status");
            }
            // JSON is compared after canonicalising both sides, so key order and whitespace do not
            // matter.
            var jsonMatched = expected.TryGetProperty("json", out var json) && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())) == DramenexExtCli.CanonicalJson(JsonNode.Parse(json.GetRawText()));
            if (expected.TryGetProperty("json", out json) && !jsonMatched)
            {
                failures.Add("json");
            }
            // A stdout mismatch is ignored when the JSON matched. If the fixture has no "json"
            // key, jsonMatched is false and stdout must match exactly.
            if (expected.TryGetProperty("stdout", out var stdout) && result.Stdout != stdout.GetString() && !jsonMatched)
            {
                failures.Add("stdout");
            }
        }
        return (result, failures, failures.Count == 0);
    }

    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtYankRevokeStore store)
    {
        // A "commands" array runs each entry recursively against the same store and returns the
        // last result. An empty array yields an invalid_usage denial that goes straight to Deny,
        // so it is not recorded in store.Invocations.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var command in commands.EnumerateArray())
            {
                last = ApplyDocument(command, store);
            }
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }
        // The seed is applied before the argv of the same document runs. Seeded files overwrite
        // existing keys, and a numeric rateLimit replaces the store's mutating limit.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("seed", out var seed) && seed.ValueKind == JsonValueKind.Object)
        {
            if (seed.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
            {
                foreach (var file in files.EnumerateObject())
                {
                    // GetString throws for non-string file values. A JSON null value is stored as
                    // an empty string.
                    store.Files[file.Name] = file.Value.GetString() ?? "";
                }
            }
            if (seed.TryGetProperty("rateLimit", out var limit) && limit.ValueKind == JsonValueKind.Number)
            {
                store.RateLimit = limit.GetInt32();
            }
        }
        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var document_argv) && document_argv.ValueKind == JsonValueKind.Array)
        {
            foreach (var value in document_argv.EnumerateArray())
            {
                argv.Add(value.GetString() ?? "");
            }
        }
        // Only a literal JSON true cancels the run; strings or numbers do not.
        var cancelled = document.ValueKind == JsonValueKind.Object && document.TryGetProperty("cancelled", out var bus) && bus.ValueKind == JsonValueKind.True;
        object? version = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var contractVersion))
        {
            // A numeric version is read as an int. Any other kind goes through GetString, which
            // yields null for a JSON null (no version check) and a string for text, which Execute
            // then tries to parse.
            version = contractVersion.ValueKind == JsonValueKind.Number ? contractVersion.GetInt32() : contractVersion.GetString();
        }
        return Run(store, argv, cancelled, version);
    }

    private static DramenexExtCliResult Execute(DramenexExtYankRevokeStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        // Every raw argument is screened before parsing, including those after "--". Forbidden
        // text therefore wins over cancellation, storage and usage errors. ArgvIncludesJson
        // decides the output mode here because no parse has happened yet.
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
        var parsed = ParseArgv(argv);
        if (!parsed.Ok)
        {
            // The partly filled FlagState from the parser is reused, so "--json" seen before the
            // failing argument still yields a JSON diagnostic.
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);
        }
        var flags = parsed.FlagState;
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        }
        // Both telemetry flags may be given together. NoTelemetry is applied second and wins, and
        // the opt-in stays on the store for later calls.
        if (flags.Telemetry)
        {
            store.TelemetryOptIn = true;
        }
        if (flags.NoTelemetry)
        {
            store.TelemetryOptIn = false;
        }
        // A --contract-version flag overrides the caller-supplied version. A non-numeric string
        // maps to int.MinValue and fails the check. For example, "2" parses to 2 and is denied
        // with unknown_contract_version (exit 3), while "1" or the int 1 pass.
        var version = flags.ContractVersion ?? contractVersion;
        if (version is not null && (version is int intVersion ? intVersion : int.TryParse(version.ToString(), out var parsedInt) ? parsedInt : int.MinValue) != 1)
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
        // With no command word, the command defaults to help. Help, whether as a command or as
        // --help/-h, returns before the rate check and before any sibling preparation.
        var command = parsed.Command ?? "help";
        if (flags.Help || command == "help")
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        }
        // The check uses >=, so with store.RateLimit 4 the fifth mutating command is denied with
        // rate_limited. Denied and status calls do not increase MutatingCount.
        if (Mutating.Contains(command) && store.MutatingCount >= store.RateLimit)
        {
            return Deny(store, "rate_limited", "/rate", flags.Json, command);
        }
        return command switch
        {
            "yank" => RunYank(store, flags),
            "revoke" => RunRevoke(store, flags),
            "compromise" => RunCompromise(store, flags),
            "offline" => RunOffline(store, flags),
            "status" => RunStatus(store, flags),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, command)
        };
    }

    // ----- helping drive generic sibling library and prepare digest -----

    private static DramenexExtCliResult RunYank(DramenexExtYankRevokeStore store, FlagState flags)
    {
        // Yank marks the target digest in store.Yanked only. Unlike revoke and compromise, it does
        // not quarantine, disable or stop the digest.
        var prepared = EnsurePrepared(store, flags, "yank");
        if (!prepared.Ok)
        {
            return prepared.Result!;
        }
        // An explicit --digest wins over the prepared one. "--digest=" (an empty value) gets past
        // the parser but lands here and is denied with invalid_digest.
        var digest = TargetDigest(store, flags, prepared);
        if (string.IsNullOrEmpty(digest))
        {
            return Deny(store, "invalid_digest", "/digest", flags.Json, "yank");
        }
        // The byte digest is captured before any state changes, so WasBytesRewritten can compare
        // the before, recorded and current hashes of the stored bytes.
        var beforeBytes = CurrentByteDigest(store, digest);
        store.Yanked[digest] = true;
        WriteYankTree(store, digest);
        PropagateSignedMetadata(store, digest, "yank");
        // Bump and RecordAudit run only after all state and files are written, so a run that stops
        // at EnsurePrepared or at the digest check leaves the count and the audit log unchanged.
        Bump(store, "yank");
        RecordAudit(store, new JsonObject { ["command"] = "yank", ["digest"] = digest, ["yanked"] = true, ["bytesRewritten"] = false, ["immutable"] = true });
        return Succeed(store, flags, YankDocument(store, prepared, digest, beforeBytes), $"dramenex-ext yank-revoke: yanked {digest} bytesRewritten=false immutable=true liveHttp=false\n", "yank");
    }

    private static DramenexExtCliResult RunRevoke(DramenexExtYankRevokeStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "revoke");
        if (!prepared.Ok)
        {
            return prepared.Result!;
        }
        var digest = TargetDigest(store, flags, prepared);
        if (string.IsNullOrEmpty(digest))
        {
            return Deny(store, "invalid_digest", "/digest", flags.Json, "revoke");
        }
        // Revoke sets three flags for the digest. The Quarantined and Disabled entries are what
        // OfflineDocument later reports as active.
        var beforeBytes = CurrentByteDigest(store, digest);
        store.Revoked[digest] = true;
        store.Quarantined[digest] = true;
        store.Disabled[digest] = true;
        WriteRevokeTree(store, digest);
        PropagateSignedMetadata(store, digest, "revoke");
        Bump(store, "revoke");
        RecordAudit(store, new JsonObject { ["command"] = "revoke", ["digest"] = digest, ["releaseRevoked"] = true, ["quarantined"] = true, ["disabled"] = true, ["bytesRewritten"] = false });
        return Succeed(store, flags, RevokeDocument(store, prepared, digest, beforeBytes), $"dramenex-ext yank-revoke: revoked {digest} releaseRevoked=true bytesRewritten=false distinctFromYank=true\n", "revoke");
    }

    private static DramenexExtCliResult RunCompromise(DramenexExtYankRevokeStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "compromise");
        if (!prepared.Ok)
        {
            return prepared.Result!;
        }
        var digest = TargetDigest(store, flags, prepared);
        if (string.IsNullOrEmpty(digest))
        {
            return Deny(store, "invalid_digest", "/digest", flags.Json, "compromise");
        }
        // Key precedence is the --key-id flag, then the prepared plan, then DefaultKeyId. The
        // signing library must accept the revocation before any compromise state is written, so a
        // failed revoke leaves the store unchanged.
        var keyId = flags.KeyId ?? prepared.KeyId ?? DefaultKeyId;
        var keyRevoked = DramenexExtSigning.Run(store.Signing, new[] { "--json", "signing", "revoke", "--key-id", keyId });
        if (!keyRevoked.Ok)
        {
            var fail = FailPrepare(store, keyRevoked, "/signing/revoke", flags, "compromise");
            return fail.Result!;
        }
        var beforeBytes = CurrentByteDigest(store, digest);
        store.KeyId = keyId;
        store.KeyRevoked = true;
        store.Compromised = true;
        store.PublisherSuspended = true;
        // Stopped is keyed by the target digest only, so the unrelated digest stays unstopped, and
        // UnrelatedView keeps reporting it unaffected.
        store.Stopped[digest] = true;
        store.Quarantined[digest] = true;
        store.Disabled[digest] = true;
        // This sets RevokedKey on the cached plan held in store.Prepared, so later ComposeView
        // output for the same target also shows the signing revoke probe.
        prepared.RevokedKey = keyRevoked;
        WriteCompromiseTree(store, digest, keyId);
        PropagateSignedMetadata(store, digest, "compromise");
        Bump(store, "compromise");
        RecordAudit(store, new JsonObject { ["command"] = "compromise", ["digest"] = digest, ["keyId"] = keyId, ["keyRevoked"] = true, ["publisherSuspended"] = true, ["stopped"] = true });
        return Succeed(store, flags, CompromiseDocument(store, prepared, digest, beforeBytes, keyRevoked), $"dramenex-ext yank-revoke: compromised {keyId} stopped=true unrelated.unaffected=true liveHttp=false\n", "compromise");
    }

    private static DramenexExtCliResult RunOffline(DramenexExtYankRevokeStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "offline");
        if (!prepared.Ok)
        {
            return prepared.Result!;
        }
        var digest = TargetDigest(store, flags, prepared);
        if (string.IsNullOrEmpty(digest))
        {
            return Deny(store, "invalid_digest", "/digest", flags.Json, "offline");
        }
        // Offline replaces LastKnownGood with a frozen record for the target digest.
        // AdminOverride, once set on the store, is never cleared here.
        store.Frozen = true;
        store.LastKnownGood = new DramenexExtYankRevokeLastKnownGood { Cache = true, Digest = digest, Expiry = prepared.Expiry, Freeze = true, RollbackDefense = true };
        if (flags.AdminOverride)
        {
            store.AdminOverride = true;
        }
        WriteOfflineTree(store, digest);
        // Offline counts toward the rate limit but writes no signed metadata file, unlike yank,
        // revoke and compromise.
        Bump(store, "offline");
        RecordAudit(store, new JsonObject { ["command"] = "offline", ["digest"] = digest, ["cache"] = true, ["freeze"] = true, ["rollbackDefense"] = true, ["explainable"] = true });
        return Succeed(store, flags, OfflineDocument(store, prepared, flags, digest), $"dramenex-ext yank-revoke: offline lastKnownGood={digest} explainable=true freeze=true liveHttp=false\n", "offline");
    }

    private static DramenexExtCliResult RunStatus(DramenexExtYankRevokeStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "status");
        if (!prepared.Ok)
        {
            return prepared.Result!;
        }
        var digest = TargetDigest(store, flags, prepared);
        if (string.IsNullOrEmpty(digest))
        {
            return Deny(store, "invalid_digest", "/digest", flags.Json, "status");
        }
        // Status only reads the per-digest flags and writes its own status file. It never calls
        // Bump, so it does not consume the mutating rate limit.
        WriteStatusTree(store, digest);
        RecordAudit(store, new JsonObject { ["command"] = "status", ["digest"] = digest, ["bytesMutated"] = false, ["bytesRewritten"] = false });
        return Succeed(store, flags, StatusDocument(store, prepared, digest), $"dramenex-ext yank-revoke: status yank={Flag(store.Yanked, digest)} revoke={Flag(store.Revoked, digest)} compromise={store.Compromised} bytesRewritten=false\n", "status");
    }

    private static YankPlan EnsurePrepared(DramenexExtYankRevokeStore store, FlagState flags, string command)
    {
        // A cached plan is reused whenever every flag the caller set matches it, so repeated
        // commands on one target drive the sibling chain only once per store.
        var existing = store.Prepared;
        if (existing is not null && SameTarget(existing, flags))
        {
            return existing;
        }
        // The sibling chain always runs in this order: diff, update, rollback, trust verify, trust
        // install, index publish, channel pointer. The first failure ends preparation, and its
        // code is reported through FailPrepare with a pointer naming that step.
        var diffed = DramenexExtReleaseUpdate.Run(store.Update, WithPackageFlags(new[] { "--json", "diff" }, flags));
        if (!diffed.Ok)
        {
            return FailPrepare(store, diffed, "/update/diff", flags, command);
        }
        var updated = DramenexExtReleaseUpdate.Run(store.Update, WithPackageFlags(new[] { "--json", "update" }, flags));
        if (!updated.Ok)
        {
            return FailPrepare(store, updated, "/update/update", flags, command);
        }
        var rolled = DramenexExtReleaseUpdate.Run(store.Update, WithPackageFlags(new[] { "--json", "rollback" }, flags));
        if (!rolled.Ok)
        {
            return FailPrepare(store, rolled, "/update/rollback", flags, command);
        }
        var verified = DramenexExtHostTrust.Run(store.Trust, new[] { "--json", "verify" });
        if (!verified.Ok)
        {
            return FailPrepare(store, verified, "/trust/verify", flags, command);
        }
        var installed = DramenexExtHostTrust.Run(store.Trust, new[] { "--json", "install" });
        if (!installed.Ok)
        {
            return FailPrepare(store, installed, "/trust/install", flags, command);
        }
        var published = DramenexExtCatalogIndex.Run(store.Index, WithPackageFlags(new[] { "--json", "publish" }, flags));
        if (!published.Ok)
        {
            return FailPrepare(store, published, "/index/publish", flags, command);
        }
        // Execute has already rejected unknown channels, so this yields the --channel value when
        // given and DefaultChannel otherwise.
        var channel = !string.IsNullOrEmpty(flags.Channel) && KnownChannels.Contains(flags.Channel) ? flags.Channel! : DefaultChannel;
        var pointed = DramenexExtCatalogIndex.Run(store.Index, new[] { "--json", "channel", "--channel", channel });
        // If the channel move is refused with precondition_failed and the index already holds that
        // channel, the move is retried once with the stored etag. Any other failure, or a failed
        // retry, stops preparation.
        if (!pointed.Ok && pointed.Code == "precondition_failed" && store.Index.Channels.TryGetValue(channel, out var pointer))
        {
            pointed = DramenexExtCatalogIndex.Run(store.Index, new[] { "--json", "channel", "--channel", channel, "--etag", pointer.Etag ?? "" });
        }
        if (!pointed.Ok)
        {
            return FailPrepare(store, pointed, "/index/channel", flags, command);
        }
        // The three thin CLI results are kept for ComposeView only. Their outcome never stops
        // preparation.
        var thinNew = DramenexExtCli.Run(store.Cli, new[] { "new" });
        var thinInspect = DramenexExtCli.Run(store.Cli, new[] { "inspect" });
        var thinProfile = DramenexExtCli.Run(store.Cli, new[] { "profile" });
        var packageId = StringProperty(installed.Json, "packageId") ?? StringProperty(published.Json, "packageId") ?? StringProperty(diffed.Json, "packageId") ?? DefaultPackage;
        var publisher = flags.Publisher ?? DefaultPublisher;
        // Prior digest precedence: the update store's authoritative digest, then the digests in
        // the rollback, install and diff results. If all are missing, preparation fails with
        // invalid_digest, because no later step can work without a target.
        var priorDigest = store.Update.AuthoritativeDigest ?? StringProperty(rolled.Json, "digest") ?? StringProperty(installed.Json, "digest") ?? StringProperty(diffed.Json, "installedDigest") ?? "";
        if (string.IsNullOrEmpty(priorDigest))
        {
            return FailPrepare(store, new DramenexExtCliResult(false, "failed", "invalid_digest", 2, command, "", "", installed.Json, flags.Json, "/digest", store.Storage), "/digest", flags, command, "invalid_digest");
        }
        var version = StringProperty(installed.Json, "version") ?? StringProperty(published.Json, "version") ?? "1.0.0";
        var expiry = store.Index.Expiry ?? StringProperty(published.Json, "expiry") ?? DefaultExpiry;
        var keyId = flags.KeyId ?? DefaultKeyId;
        // Byte records are written only on first sight of a digest, so a re-preparation cannot
        // replace bytes recorded earlier.
        RememberImmutableBytes(store, priorDigest, packageId, publisher, version);
        var unrelatedDigest = MintUnrelatedDigest(priorDigest);
        RememberImmutableBytes(store, unrelatedDigest, UnrelatedPackage, UnrelatedPublisher, version);
        store.AuthoritativeDigest = priorDigest;
        store.KeyId = keyId;
        // The ??= keeps any existing LastKnownGood, including a frozen one written by an earlier
        // offline run.
        store.LastKnownGood ??= new DramenexExtYankRevokeLastKnownGood { Cache = true, Digest = priorDigest, Expiry = expiry, Freeze = false, RollbackDefense = true };
        var plan = new YankPlan
        {
            Ok = true,
            Digest = priorDigest,
            PackageId = packageId,
            Publisher = publisher,
            Version = version,
            Expiry = expiry,
            Channel = channel,
            KeyId = keyId,
            UnrelatedDigest = unrelatedDigest,
            Updated = updated,
            Rolled = rolled,
            Diffed = diffed,
            Verified = verified,
            Installed = installed,
            Published = published,
            Pointed = pointed,
            ThinNew = thinNew,
            ThinInspect = thinInspect,
            ThinProfile = thinProfile
        };
        // The plan is cached only after every step succeeded. A failed preparation leaves any
        // previous plan in place.
        store.Prepared = plan;
        return plan;
    }

    private static bool SameTarget(YankPlan prepared, FlagState flags)
    {
        // Empty flags match anything. For example, a bare "status" after "yank --digest sha256:x"
        // reuses the plan if its Digest is sha256:x, while a different --digest forces a new
        // preparation.
        if (!string.IsNullOrEmpty(flags.PackageId) && flags.PackageId != prepared.PackageId)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(flags.Publisher) && flags.Publisher != prepared.Publisher)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(flags.Digest) && flags.Digest != prepared.Digest)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(flags.Channel) && flags.Channel != prepared.Channel)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(flags.KeyId) && flags.KeyId != prepared.KeyId)
        {
            return false;
        }
        return true;
    }

    private static List<string> WithPackageFlags(IEnumerable<string> argv, FlagState flags)
    {
        // Only the package, publisher, id and caller flags are forwarded to the siblings. The
        // other flags stay local to this library.
        var values = argv.ToList();
        AppendFlag(values, "--package-id", flags.PackageId);
        AppendFlag(values, "--publisher", flags.Publisher);
        AppendFlag(values, "--id", flags.Id);
        AppendFlag(values, "--caller", flags.Caller);
        return values;
    }

    private static void AppendFlag(List<string> values, string flag, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            values.Add(flag);
            values.Add(value);
        }
    }

    /// <summary>
    /// Code precedence is the explicit fallback, then the sibling's code, then invalid_usage. The
    /// sibling's own pointer is preferred over the step pointer. For example, a diff failure with
    /// pointer null is reported at "/update/diff".
    /// </summary>
    private static YankPlan FailPrepare(DramenexExtYankRevokeStore store, DramenexExtCliResult result, string pointer, FlagState flags, string command, string? fallback = null)
        => new()
        {
            Ok = false,
            Result = Deny(store, fallback ?? result.Code ?? "invalid_usage", result.Pointer ?? pointer, flags.Json, command)
        };

    /// <summary>
    /// After a fresh preparation the store's authoritative digest equals prepared.Digest, so the
    /// two differ only when the store value was changed between commands.
    /// </summary>
    private static string TargetDigest(DramenexExtYankRevokeStore store, FlagState flags, YankPlan prepared)
        => flags.Digest ?? store.AuthoritativeDigest ?? prepared.Digest;

    private static void RememberImmutableBytes(DramenexExtYankRevokeStore store, string digest, string packageId, string publisher, string version)
    {
        if (store.Bytes.ContainsKey(digest))
        {
            return;
        }
        // The recorded bytes are the canonical JSON of the release identity. ByteDigests keeps
        // their SHA-256, which WasBytesRewritten treats as the reference value.
        var content = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = digest,
            ["kind"] = DocumentKind,
            ["packageId"] = packageId,
            ["publisher"] = publisher,
            ["version"] = version
        });
        store.Bytes[digest] = content;
        store.ByteDigests[digest] = DigestOf(content);
    }

    /// <summary>
    /// A digest with no recorded bytes hashes the empty string, so it still yields a well-formed
    /// "sha256:" value.
    /// </summary>
    private static string CurrentByteDigest(DramenexExtYankRevokeStore store, string digest)
        => DigestOf(store.Bytes.TryGetValue(digest, out var content) ? content : "");

    private static bool WasBytesRewritten(DramenexExtYankRevokeStore store, string digest, string? before = null)
    {
        // Digests that were never recorded, such as an arbitrary --digest value, report false, not
        // an error.
        if (!store.ByteDigests.TryGetValue(digest, out var recorded) || string.IsNullOrEmpty(recorded))
        {
            return false;
        }
        var current = CurrentByteDigest(store, digest);
        if (current != recorded)
        {
            return true;
        }
        // This detects bytes that had already changed before the command ran, even if they are
        // unchanged now.
        if (before is not null && before != recorded)
        {
            return true;
        }
        return false;
    }

    private static void Bump(DramenexExtYankRevokeStore store, string command)
    {
        if (Mutating.Contains(command))
        {
            store.MutatingCount += 1;
        }
    }

    private static void RecordAudit(DramenexExtYankRevokeStore store, JsonObject eventObject)
    {
        // Every audit event is stamped with deployment=false and liveHttp=false. Only the newest
        // 64 events are kept.
        eventObject["deployment"] = false;
        eventObject["liveHttp"] = false;
        store.Audit.Add(eventObject);
        if (store.Audit.Count > 64)
        {
            store.Audit.RemoveAt(0);
        }
        // The events are deep-cloned because a JsonNode that already has a parent in store.Audit
        // cannot be added to a second JsonArray. audit.json is rewritten in full on each event.
        var audit = new JsonArray();
        foreach (var item in store.Audit)
        {
            audit.Add(item.DeepClone());
        }
        store.Files[YankRevokeRoot("audit.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["events"] = audit,
            ["liveHttp"] = false,
            ["recorded"] = true,
            ["recovery"] = true
        }) + "\n";
    }

    private static void PropagateSignedMetadata(DramenexExtYankRevokeStore store, string digest, string kind)
    {
        // One metadata file is written per command kind and digest. Repeating the same command on
        // the same digest overwrites that file rather than adding a new one.
        store.Files[YankRevokeRoot($"metadata/{kind}/{digest}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = digest,
            ["kind"] = kind,
            ["propagated"] = true,
            ["signed"] = true,
            ["bytesRewritten"] = false,
            ["liveHttp"] = false
        }) + "\n";
    }

    private static void WriteYankTree(DramenexExtYankRevokeStore store, string digest)
    {
        // Each tree writer stores canonical JSON plus a trailing newline at a path keyed by
        // command and digest. A later run on the same digest replaces the file.
        store.Files[YankRevokeRoot($"yank/{digest}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = digest,
            ["yanked"] = true,
            ["bytesRewritten"] = false,
            ["immutable"] = true,
            ["liveHttp"] = false
        }) + "\n";
    }

    private static void WriteRevokeTree(DramenexExtYankRevokeStore store, string digest)
    {
        store.Files[YankRevokeRoot($"revoke/{digest}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = digest,
            ["revoked"] = true,
            ["releaseRevoked"] = true,
            ["quarantined"] = true,
            ["disabled"] = true,
            ["distinctFromYank"] = true,
            ["bytesRewritten"] = false,
            ["liveHttp"] = false
        }) + "\n";
    }

    private static void WriteCompromiseTree(DramenexExtYankRevokeStore store, string digest, string keyId)
    {
        store.Files[YankRevokeRoot($"compromise/{digest}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = digest,
            ["keyId"] = keyId,
            ["keyRevoked"] = true,
            ["publisherSuspended"] = true,
            ["stopped"] = true,
            ["liveHttp"] = false
        }) + "\n";
    }

    private static void WriteOfflineTree(DramenexExtYankRevokeStore store, string digest)
    {
        store.Files[YankRevokeRoot($"offline/{digest}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = digest,
            ["lastKnownGood"] = true,
            ["freeze"] = true,
            ["rollbackDefense"] = true,
            ["explainable"] = true,
            ["liveHttp"] = false
        }) + "\n";
    }

    private static void WriteStatusTree(DramenexExtYankRevokeStore store, string digest)
    {
        // The status file reflects the flags at the moment status runs. Compromise is store-wide,
        // not per digest.
        store.Files[YankRevokeRoot($"status/{digest}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = digest,
            ["yank"] = Flag(store.Yanked, digest),
            ["revoke"] = Flag(store.Revoked, digest),
            ["compromise"] = store.Compromised,
            ["bytesMutated"] = false,
            ["bytesRewritten"] = false,
            ["liveHttp"] = false
        }) + "\n";
    }

    // ----- document builders -----

    private static JsonObject CommonDocument(DramenexExtYankRevokeStore store, YankPlan prepared, string command)
    {
        // Shared fields for every command document. "digest" starts as the prepared digest. Each
        // builder except OfflineDocument overwrites it with the target digest, and caller is
        // always DefaultCaller whatever --caller said.
        return new JsonObject
        {
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["documentKind"] = DocumentKind,
            ["kind"] = Kind,
            ["library"] = Library,
            ["sameLibrary"] = true,
            ["command"] = command,
            ["status"] = "ok",
            ["ok"] = true,
            ["caller"] = DefaultCaller,
            ["storage"] = Storage,
            ["deployment"] = false,
            ["spawn"] = false,
            ["executedGuest"] = false,
            ["started"] = false,
            ["liveHttp"] = false,
            ["telemetry"] = TelemetryView(store),
            ["packageId"] = prepared.PackageId,
            ["digest"] = prepared.Digest,
            ["compose"] = ComposeView(prepared),
            ["tree"] = Prefix,
            ["portalMatrix"] = PortalMatrix,
            ["exitCode"] = 0
        };
    }

    private static JsonObject YankDocument(DramenexExtYankRevokeStore store, YankPlan prepared, string digest, string before)
    {
        var document = CommonDocument(store, prepared, "yank");
        document["digest"] = digest;
        document["yanked"] = true;
        document["immutable"] = true;
        // WasBytesRewritten receives the before-hash captured ahead of the mutation, so the
        // document reports a change that occurred at any point during the command.
        document["bytesRewritten"] = WasBytesRewritten(store, digest, before);
        document["revoked"] = Flag(store.Revoked, digest);
        document["signedMetadata"] = SignedMetadataView(digest, "yank");
        document["unrelated"] = UnrelatedView(store, prepared);
        document["distinctFromRevoke"] = true;
        document["paths"] = new JsonObject { ["root"] = Prefix, ["yank"] = YankRevokeRoot($"yank/{digest}.json") };
        return document;
    }

    private static JsonObject RevokeDocument(DramenexExtYankRevokeStore store, YankPlan prepared, string digest, string before)
    {
        var document = CommonDocument(store, prepared, "revoke");
        document["digest"] = digest;
        document["revoked"] = true;
        document["releaseRevoked"] = true;
        document["quarantined"] = true;
        document["disabled"] = true;
        document["immutable"] = true;
        document["bytesRewritten"] = WasBytesRewritten(store, digest, before);
        // Yank and revoke are independent states: each document reports the other flag for the
        // same digest as it currently stands.
        document["yanked"] = Flag(store.Yanked, digest);
        document["signedMetadata"] = SignedMetadataView(digest, "revoke");
        document["unrelated"] = UnrelatedView(store, prepared);
        document["distinctFromYank"] = true;
        document["paths"] = new JsonObject { ["root"] = Prefix, ["revoke"] = YankRevokeRoot($"revoke/{digest}.json") };
        return document;
    }

    private static JsonObject CompromiseDocument(DramenexExtYankRevokeStore store, YankPlan prepared, string digest, string before, DramenexExtCliResult revoked)
    {
        var document = CommonDocument(store, prepared, "compromise");
        // A separate compose view is built here so the signing revoke probe from this run is shown
        // even though the cached plan's RevokedKey was just set.
        var compose = ComposeView(prepared);
        compose["signing"] = new JsonObject { ["revoke"] = Probe(revoked) };
        document["compromised"] = true;
        document["stopped"] = true;
        document["quarantined"] = true;
        document["disabled"] = true;
        document["immutable"] = true;
        document["bytesRewritten"] = WasBytesRewritten(store, digest, before);
        document["digest"] = digest;
        document["keyId"] = store.KeyId;
        document["keyRevoked"] = true;
        document["publisherSuspended"] = true;
        document["unrelated"] = UnrelatedView(store, prepared);
        document["compose"] = compose;
        document["affected"] = new JsonObject { ["digest"] = digest, ["publisher"] = prepared.Publisher, ["keyId"] = store.KeyId, ["stopped"] = true };
        document["signedMetadata"] = SignedMetadataView(digest, "compromise");
        document["paths"] = new JsonObject { ["root"] = Prefix, ["compromise"] = YankRevokeRoot($"compromise/{digest}.json") };
        return document;
    }

    private static JsonObject OfflineDocument(DramenexExtYankRevokeStore store, YankPlan prepared, FlagState flags, string digest)
    {
        // Stopped is set only by compromise. When the digest is stopped, offline install is not
        // permitted and lastKnownGood use is reported false.
        var stopped = Flag(store.Stopped, digest);
        var document = CommonDocument(store, prepared, "offline");
        document["explainable"] = true;
        document["freeze"] = true;
        document["bytesRewritten"] = WasBytesRewritten(store, digest, null);
        document["lastKnownGood"] = new JsonObject
        {
            ["digest"] = digest,
            ["expiry"] = prepared.Expiry,
            ["cache"] = true,
            ["freeze"] = true,
            ["rollbackDefense"] = true
        };
        // "applied" is true if this call passed --admin-override or any earlier offline call on
        // the store did.
        document["adminOverride"] = new JsonObject
        {
            ["allowed"] = true,
            ["applied"] = flags.AdminOverride || store.AdminOverride,
            ["recorded"] = true
        };
        document["quarantine"] = new JsonObject { ["active"] = Flag(store.Quarantined, digest), ["recorded"] = true };
        document["disable"] = new JsonObject { ["active"] = Flag(store.Disabled, digest), ["recorded"] = true };
        document["recovery"] = new JsonObject { ["recorded"] = true };
        document["paths"] = new JsonObject { ["root"] = Prefix, ["offline"] = YankRevokeRoot($"offline/{digest}.json") };
        document["unrelated"] = UnrelatedView(store, prepared);
        document["stale"] = new JsonObject
        {
            ["explainable"] = true,
            ["install"] = new JsonObject { ["offline"] = true, ["permitted"] = !stopped, ["explainable"] = true },
            ["update"] = new JsonObject { ["offline"] = true, ["explainable"] = true, ["staleCatalog"] = true },
            ["use"] = new JsonObject { ["offline"] = true, ["stopped"] = stopped, ["explainable"] = true, ["lastKnownGood"] = !stopped }
        };
        document["audit"] = new JsonObject { ["recorded"] = true };
        return document;
    }

    private static JsonObject StatusDocument(DramenexExtYankRevokeStore store, YankPlan prepared, string digest)
    {
        // Status reports the current per-digest flags. bytesMutated is fixed false because status
        // changes only its own status file.
        var document = CommonDocument(store, prepared, "status");
        document["digest"] = digest;
        document["bytesRewritten"] = WasBytesRewritten(store, digest, null);
        document["bytesMutated"] = false;
        document["yank"] = new JsonObject
        {
            ["yanked"] = Flag(store.Yanked, digest),
            ["immutable"] = true,
            ["bytesRewritten"] = false,
            ["distinctFromRevoke"] = true
        };
        document["revoke"] = new JsonObject
        {
            ["revoked"] = Flag(store.Revoked, digest),
            ["releaseRevoked"] = Flag(store.Revoked, digest),
            ["distinctFromYank"] = true
        };
        document["compromise"] = new JsonObject
        {
            ["compromised"] = store.Compromised,
            ["keyRevoked"] = store.KeyRevoked,
            ["publisherSuspended"] = store.PublisherSuspended,
            ["stopped"] = Flag(store.Stopped, digest)
        };
        document["installedDigestPolicy"] = new JsonObject
        {
            ["digest"] = digest,
            ["yankDoesNotRewriteBytes"] = true,
            ["revokeQuarantines"] = true,
            ["compromiseStopsAffected"] = true,
            ["offlineExplainable"] = true
        };
        document["unrelated"] = UnrelatedView(store, prepared);
        document["paths"] = new JsonObject { ["root"] = Prefix, ["status"] = YankRevokeRoot($"status/{digest}.json") };
        return document;
    }

    /// <summary>
    /// Help needs no prepared plan, so this document carries no digest or compose section, only the
    /// static lists and the telemetry state.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtYankRevokeStore store) => new()
    {
        ["contract"] = Contract,
        ["contractVersion"] = 1,
        ["documentKind"] = HelpKind,
        ["kind"] = Kind,
        ["library"] = Library,
        ["sameLibrary"] = true,
        ["command"] = "help",
        ["status"] = "ok",
        ["spawn"] = false,
        ["started"] = false,
        ["liveHttp"] = false,
        ["deployment"] = false,
        ["exitCode"] = 0,
        ["commands"] = ToArray(Commands),
        ["flags"] = ToArray(AllowedFlags),
        ["callers"] = ToArray(Callers),
        ["channels"] = ToArray(DramenexExtCatalogIndex.Channels),
        ["storage"] = Storage,
        ["bytesRewritten"] = false,
        ["telemetry"] = TelemetryView(store),
        ["portalMatrix"] = PortalMatrix,
        ["paths"] = new JsonObject { ["root"] = Prefix },
    };

    private static JsonObject ComposeView(YankPlan prepared)
    {
        // The thin CLI probes are stored under the DefaultCaller key. RevokedKey is null until a
        // compromise succeeds, and Probe then reports ok false.
        var view = new JsonObject
        {
            ["trust"] = new JsonObject { ["verify"] = Probe(prepared.Verified), ["install"] = Probe(prepared.Installed) },
            ["update"] = new JsonObject { ["diff"] = Probe(prepared.Diffed), ["update"] = Probe(prepared.Updated), ["rollback"] = Probe(prepared.Rolled) },
            ["index"] = new JsonObject { ["publish"] = Probe(prepared.Published), ["channel"] = Probe(prepared.Pointed) },
            ["signing"] = new JsonObject { ["revoke"] = Probe(prepared.RevokedKey) },
            [DefaultCaller] = new JsonObject
            {
                ["new"] = Probe(prepared.ThinNew),
                ["inspect"] = Probe(prepared.ThinInspect),
                ["profile"] = Probe(prepared.ThinProfile)
            }
        };
        return view;
    }

    /// <summary>
    /// A null result becomes ok false with null code and exit code, so probes for steps that never
    /// ran still keep the same shape.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult? result)
        => new() { ["ok"] = result?.Ok ?? false, ["code"] = JsonString(result?.Code), ["exitCode"] = result is null ? null : JsonValue.Create(result.ExitCode) };

    private static JsonObject SignedMetadataView(string digest, string kind) => new()
    {
        ["kind"] = kind,
        ["path"] = YankRevokeRoot($"metadata/{kind}/{digest}.json"),
        ["signed"] = true,
        ["propagated"] = true,
        ["liveHttp"] = false
    };

    /// <summary>
    /// The unrelated release is looked up in the same Stopped map. Unaffected is always the
    /// negation of stopped.
    /// </summary>
    private static JsonObject UnrelatedView(DramenexExtYankRevokeStore store, YankPlan prepared) => new()
    {
        ["packageId"] = UnrelatedPackage,
        ["publisher"] = UnrelatedPublisher,
        ["digest"] = prepared.UnrelatedDigest,
        ["stopped"] = Flag(store.Stopped, prepared.UnrelatedDigest),
        ["unaffected"] = !Flag(store.Stopped, prepared.UnrelatedDigest)
    };

    // ----- parser -----

    private readonly record struct Parsed(bool Ok, string? Code, string? Pointer, FlagState FlagState, string? Command, string? Flag);

    /// <summary>
    /// A plan with Ok false carries only Result, the denial to return. An Ok plan caches every
    /// sibling result and the resolved release identity for reuse across commands.
    /// </summary>
    internal sealed class YankPlan
    {
        public bool Ok { get; set; }
        public DramenexExtCliResult? Result { get; set; }
        public DramenexExtCliResult? Diffed { get; set; }
        public DramenexExtCliResult? Installed { get; set; }
        public DramenexExtCliResult? Pointed { get; set; }
        public DramenexExtCliResult? Published { get; set; }
        public DramenexExtCliResult? RevokedKey { get; set; }
        public DramenexExtCliResult? Rolled { get; set; }
        public DramenexExtCliResult? ThinInspect { get; set; }
        public DramenexExtCliResult? ThinNew { get; set; }
        public DramenexExtCliResult? ThinProfile { get; set; }
        public DramenexExtCliResult? Updated { get; set; }
        public DramenexExtCliResult? Verified { get; set; }
        public string Channel { get; set; } = DefaultChannel;
        public string Digest { get; set; } = "";
        public string Expiry { get; set; } = DefaultExpiry;
        public string KeyId { get; set; } = DefaultKeyId;
        public string PackageId { get; set; } = DefaultPackage;
        public string Publisher { get; set; } = DefaultPublisher;
        public string UnrelatedDigest { get; set; } = "";
        public string Version { get; set; } = "1.0.0";
    }

    /// <summary>
    /// FlagState is a mutable struct, so AssignFlag takes it by ref. Unset value flags stay null,
    /// which SameTarget and WithPackageFlags treat as "not given".
    /// </summary>
    private struct FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public bool AdminOverride;
        public string? ContractVersion;
        public string? Id;
        public string? Project;
        public string? PackageId;
        public string? Publisher;
        public string? Version;
        public string? Digest;
        public string? Channel;
        public string? Caller;
        public string? KeyId;
    }

    private static Parsed ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();
        // Arguments are read left to right, and the first error returns at once with the flags
        // gathered so far.
        for (var index = 0; index < argv.Length; index += 1)
        {
            var item = argv[index];
            // Everything after "--" is positional, even text starting with "-". Such items skip
            // the per-item scan here, but ScanValues in Execute already checked them.
            if (item == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (item.StartsWith("--", StringComparison.Ordinal))
            {
                var separator = item.IndexOf('=');
                var name = separator == -1 ? item : item[..separator];
                string? inlineValue = separator == -1 ? null : item[(separator + 1)..];
                if (!LongFlags.TryGetValue(name, out var spec))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                }
                // Boolean flags reject inline values: "--json=true" is reported as unknown_flag,
                // not accepted.
                if (spec.Boolean)
                {
                    if (inlineValue is not null)
                    {
                        return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                    }
                    AssignFlag(ref flags, spec.Key, true, null);
                    continue;
                }
                // A value flag consumes the next argument when no inline value is given. A missing
                // value, or one starting with "-", is invalid_usage. For example, "--digest
                // --json" fails, while "--digest=" passes with an empty value.
                var value = inlineValue ?? (index + 1 < argv.Length ? argv[++index] : null);
                if (value is null || value.StartsWith('-'))
                {
                    return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals), null);
                }
                var forbidden = ScanText(value);
                if (forbidden is not null)
                {
                    return Fail(forbidden, "/flags", flags, CommandFrom(positionals), null);
                }
                // Repeating a value flag keeps the last value given.
                AssignFlag(ref flags, spec.Key, false, value);
                continue;
            }
            // Exactly two characters: "-x" is reported as unknown_flag with the flag echoed. A
            // lone "-", or longer forms such as "-jq", fall through to the next check and are
            // rejected without echo.
            if (item.StartsWith('-') && item.Length == 2)
            {
                if (!ShortFlags.TryGetValue(item, out var key))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(item) ? item : null);
                }
                AssignFlag(ref flags, key, true, null);
                continue;
            }
            if (item.StartsWith('-'))
            {
                return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), null);
            }
            var positionalForbidden = ScanText(item);
            if (positionalForbidden is not null)
            {
                return Fail(positionalForbidden, "/argv", flags, CommandFrom(positionals), null);
            }
            positionals.Add(item);
        }
        string? command = positionals.Count > 0 ? positionals[0] : null;
        // "yank-revoke yank" resolves to yank, "yank-revoke" alone to help, and three or more
        // positionals to invalid_usage. Without the selector, more than one positional is
        // invalid_usage.
        if (command == "yank-revoke")
        {
            // strip explicit sibling-library selector as command word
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
        // Known command names pass here. For example, "new" fails with unknown_command and exit 2,
        // and is echoed because it matches SafeCommand.
        if (command is not null && !KnownCommands.Contains(command))
        {
            return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null, null);
        }
        return new Parsed(true, null, null, flags, command, null);
    }

    private static string? CommandFrom(List<string> positionals)
    {
        // Mirrors the selector handling in ParseArgv so diagnostics raised mid-parse name the
        // command word rather than "yank-revoke".
        if (positionals.Count > 0 && positionals[0] == "yank-revoke")
        {
            return positionals.Count > 1 ? positionals[1] : null;
        }
        return positionals.FirstOrDefault();
    }

    private static void AssignFlag(ref FlagState flags, string key, bool boolean, string? value)
    {
        // Keys come only from LongFlags and ShortFlags, so each key maps to one case. Booleans can
        // only be set, never cleared, by later arguments.
        if (boolean)
        {
            switch (key)
            {
                case "help": flags.Help = true; break;
                case "json": flags.Json = true; break;
                case "quiet": flags.Quiet = true; break;
                case "verbose": flags.Verbose = true; break;
                case "telemetry": flags.Telemetry = true; break;
                case "noTelemetry": flags.NoTelemetry = true; break;
                case "adminOverride": flags.AdminOverride = true; break;
            }
            return;
        }
        switch (key)
        {
            case "contractVersion": flags.ContractVersion = value; break;
            case "id": flags.Id = value; break;
            case "project": flags.Project = value; break;
            case "packageId": flags.PackageId = value; break;
            case "publisher": flags.Publisher = value; break;
            case "version": flags.Version = value; break;
            case "digest": flags.Digest = value; break;
            case "channel": flags.Channel = value; break;
            case "caller": flags.Caller = value; break;
            case "keyId": flags.KeyId = value; break;
        }
    }

    private static Parsed Fail(string code, string pointer, FlagState flags, string? command, string? flag)
        => new(false, code, pointer, flags, command, flag);

    // ----- result construction -----

    private static DramenexExtCliResult Succeed(DramenexExtYankRevokeStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        // The document is rendered canonically once and parsed back. The root is cloned because
        // JsonDocument is disposed at the end of this method.
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var data = JsonDocument.Parse(canonical);
        var json = data.RootElement.Clone();
        var outJson = flags.Json;
        // JSON mode always prints the canonical document, even with --quiet. Otherwise quiet
        // prints nothing and normal mode prints the human line.
        var stdout = outJson ? canonical + "\n" : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
        {
            stdout += "\n";
        }
        // The verbose line goes to stderr only in human, non-quiet mode, so JSON stdout stays a
        // single document.
        var stderr = !outJson && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
            : "";
        var result = new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, json, outJson, null, store.Storage, json);
        return Seal(result, store);
    }

    private static DramenexExtCliResult Deny(DramenexExtYankRevokeStore store, string code, string pointer, bool jsonMode, string? command = null, string? flag = null)
    {
        // Only the cancelled code has status "cancelled"; every other denial has status "failed".
        // Command and flag become JSON null when absent.
        var exitCode = ExitCodeFor(code);
        var status = code == "cancelled" ? "cancelled" : "failed";
        var diagnosticRaw = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["bytesMutated"] = false,
            ["bytesRewritten"] = false,
            ["code"] = code,
            ["command"] = JsonString(command),
            ["deployment"] = false,
            ["exitCode"] = exitCode,
            ["executedGuest"] = false,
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
            ["telemetry"] = TelemetryView(store),
        });
        using var data = JsonDocument.Parse(diagnosticRaw);
        var json = data.RootElement.Clone();
        // In JSON mode the diagnostic document goes to stdout and stderr is empty. Otherwise
        // stdout is empty and stderr carries one "dramenex-ext: code" line.
        var result = new DramenexExtCliResult(
            false,
            status,
            code,
            exitCode,
            command,
            jsonMode ? diagnosticRaw + "\n" : "",
            jsonMode ? "" : $"dramenex-ext: {code}\n",
            json,
            jsonMode,
            pointer,
            store.Storage,
            json);
        return Seal(result, store);
    }

    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtYankRevokeStore store)
    {
        // Stdout, stderr and the canonical JSON are joined and checked together, so forbidden text
        // in any of them is caught.
        var combined = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()))}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(combined) || DramenexExtCli.GuestViewExposesSensitiveMaterial(result))
        {
            // The replacement denial carries no command or flag, so it does not repeat the text
            // that triggered it.
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        }
        if (ScanText(combined) is not null)
        {
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        }
        return result;
    }

    private static JsonObject TelemetryView(DramenexExtYankRevokeStore store) => new()
    {
        ["enabled"] = store.TelemetryOptIn,
        ["optIn"] = store.TelemetryOptIn
    };

    // ----- small helpers -----

    private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Any(item => item == "--json" || item == "-j");

    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            // Returns the code of the first offending value, scanning in argv order.
            var scanned = ScanText(value);
            if (scanned is not null)
            {
                return scanned;
            }
        }
        return null;
    }

    private static string? ScanText(string? value)
    {
        // Null or empty text is never flagged.
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }
        // Checks run in a fixed order, so text matching several rules gets the first code. For
        // example, a value with both "sk_test_" and "bearer " yields secret_in_cli.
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
        => PrivateMarkers.Any(marker => value.Contains(marker, StringComparison.Ordinal));

    private static bool LooksLikeHostPath(string value)
    {
        // This library's own URI scheme and http(s) URLs are never treated as host paths, even
        // when they contain segments such as /Users/.
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal))
        {
            return false;
        }
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    private static int ExitCodeFor(string code)
        => ExitCodes.TryGetValue(code, out var value) ? value : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var item in values)
        {
            array.Add(item);
        }
        return array;
    }

    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// Returns null for a non-object element, a missing property, or a non-string value, so callers
    /// can chain fallbacks with ??.
    /// </summary>
    private static string? StringProperty(JsonElement json, string name)
    {
        if (json.ValueKind != JsonValueKind.Object || !json.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    /// <summary>
    /// A missing digest counts as false, so the maps need entries only for digests that were set.
    /// </summary>
    private static bool Flag(Dictionary<string, bool> map, string digest) => map.TryGetValue(digest, out var value) && value;

    private static string MintUnrelatedDigest(string digest)
    {
        // The unrelated digest is a fixed function of the prior digest, so every preparation of
        // the same release yields the same unrelated digest, and RememberImmutableBytes records it
        // only once.
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("yank:dramenex-ext-yank-revoke:unrelated:" + digest))).ToLowerInvariant();
        return "sha256:" + hex;
    }

    public static string DigestOf(string content)
    {
        // Null content hashes as the empty string. The result is "sha256:" followed by 64
        // lowercase hex characters.
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content ?? ""))).ToLowerInvariant();
        return "sha256:" + hex;
    }

    // Keep the prepared sibling chain generous across commands inside one store lifetime while still
    // guarding against runaway loops.
    internal static void RaiseNestedRateLimits(DramenexExtYankRevokeStore store, int limit = NestedRateLimit)
    {
        // The same limit is written to this store and to every nested sibling store reached
        // through it, including the auth and upload stores below them.
        store.RateLimit = limit;
        store.Update.RateLimit = limit;
        store.Trust.RateLimit = limit;
        store.Index.RateLimit = limit;
        store.Finalize.RateLimit = limit;
        store.Trust.Auth.RateLimit = limit;
        store.Index.Upload.RateLimit = limit;
        store.Finalize.Upload.RateLimit = limit;
    }
}
