using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>Managed `dramenex-ext host-trust` library for the verify
/// and install operator surface, rooted at `dramenex-ext://host-trust/` in a
/// brokered in-memory tree.
///
/// `verify`, `install`, `stage` and `explain` first compose
/// `dramenex-ext new/inspect/profile`, finalize,
/// publish/channel, signing verify and auth
/// register/authorize through the same store.
/// Trust is established from catalog and release signatures,
/// digest/archive safety, contracts, compatibility, expiry, key
/// chain/status, origin and local policy BEFORE any archive extraction.
/// Tampered (`--tampered` or a digest mismatch), unsigned-required
/// (`--unsigned-required` or missing catalog/release signature),
/// expired, revoked or incompatible inputs are all denied typed and
/// stage or install nothing. A transactional stage is non-authoritative
/// until install, and install writes a content-addressed authoritative
/// release only for the exact digest that verified, so replaying install
/// for the same digest and origin class is an idempotent no-op
/// (`authoritativeChanged=false`). Local-dev origin is a distinct,
/// separately reported origin class. Secret-, host-path- and
/// private-token-shaped input or output is denied, and mutating commands
/// are bounded by a rate limit (`rate_limited`).
/// No child process is spawned; `liveHttp=false` and
/// `portal=not-in-this-repo` always.</summary>
public static class DramenexExtHostTrust
{
    /// <summary>Contract marker and document identity of this
    /// surface.</summary>
    public const string Contract = "dramenex.extensions.cli";
    /// <summary>
    /// Execute accepts only this version: a caller-supplied version, from the flag or the argument,
    /// that does not parse to 1 is denied with unknown_contract_version, which maps to exit 3.
    /// </summary>
    public const int ContractVersion = 1;
    /// <summary>
    /// Besides labelling documents, Kind is hashed into both minted IDs, so changing it changes
    /// every install and stage ID derived from the same digest and origin.
    /// </summary>
    public const string Kind = "dramenex-ext-host-trust";
    /// <summary>
    /// Only the help document uses this kind; every other success document reports DocumentKind,
    /// and denials report a diagnostic kind.
    /// </summary>
    public const string HelpKind = "dramenex-ext-host-trust-help";
    /// <summary>
    /// Execute compares store.Storage against this value before parsing flags, so a store created
    /// with any other storage name has every command denied with unsupported_storage.
    /// </summary>
    public const string Storage = "brokered-memory";

    // Synthetic secret/path/token canaries. Any input or output that
    // contains one is denied (`secret_in_cli` /
    // `private_token_forbidden` / `host_path_forbidden`).
    public const string SecretCanary = "sk_live_dramenex5006canaryNEVER";
    /// <summary>
    /// ScanText matches this as an exact ordinal substring, separately from the HostPath regex, so
    /// the canary is caught even where the regex anchors would not match.
    /// </summary>
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    /// <summary>
    /// Checked by ordinal substring before the PrivateToken regex; both lead to
    /// private_token_forbidden.
    /// </summary>
    public const string PrivateTokenCanary = "ntcmd_dramenex5006private";

    // Brokered memory tree prefix/document kind. Guest sees only
    // `dramenex-ext://host-trust/...` paths, never host roots.
    public const string Prefix = "dramenex-ext://host-trust/";
    /// <summary>
    /// Reported as documentKind in the verify, install, stage, explain and status documents.
    /// </summary>
    public const string DocumentKind = "dramenex-ext-host-trust";

    // Default target identity when the caller does not supply one.
    public const string DefaultPackage = "dev.example.notes";
    /// <summary>
    /// Used only when neither the publish nor the finalize output carries a version string;
    /// DefaultPackage works the same way for packageId.
    /// </summary>
    public const string DefaultVersion = "1.0.0";
    /// <summary>
    /// Reported when no --caller is given, and also used as the JSON key under which ComposeView
    /// groups the thin new/inspect/profile probes.
    /// </summary>
    public const string DefaultCaller = "cli";
    /// <summary>
    /// Used for the channel pointer step in EnsurePrepared when --channel is absent.
    /// </summary>
    public const string DefaultChannel = "stable";
    /// <summary>
    /// ResolveOrigin falls back to this when neither --origin-class nor --local-dev is given.
    /// </summary>
    public const string DefaultOrigin = "marketplace";
    /// <summary>
    /// Trust class for every origin except local-dev, which gets its own trust class.
    /// </summary>
    public const string DefaultTrustClass = "catalog-signed";

    // Caller names, origin classes and trust classes.
    public static readonly IReadOnlyList<string> Commands =
    [
        "explain",
        "help",
        "install",
        "stage",
        "status",
        "verify",
    ];
    /// <summary>
    /// This list is only reported in the help document; parsing goes through LongFlags and
    /// ShortFlags, so a name added here without a LongFlags entry is still rejected as
    /// unknown_flag.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags =
    [
        "--caller",
        "--channel",
        "--contract-version",
        "--digest",
        "--help",
        "--id",
        "--incompatible",
        "--json",
        "--local-dev",
        "--no-telemetry",
        "--origin-class",
        "--package-id",
        "--project",
        "--publisher",
        "--quiet",
        "--release-id",
        "--revoked",
        "--tampered",
        "--telemetry",
        "--unsigned-required",
        "--verbose",
        "--version",
    ];
    /// <summary>
    /// KnownCallers is built from this list; a non-empty --caller outside it is denied
    /// invalid_usage at /caller.
    /// </summary>
    public static readonly IReadOnlyList<string> Callers =
    [
        "batch",
        "cli",
        "community",
        "host",
        "portal",
    ];
    /// <summary>
    /// KnownOrigins is built from this list; ResolveOrigin rejects any other --origin-class value
    /// with invalid_origin.
    /// </summary>
    public static readonly IReadOnlyList<string> OriginClasses =
    [
        "local-dev",
        "marketplace",
    ];
    /// <summary>
    /// Reported in help; ResolveOrigin gives local-dev origins the local-dev class and every other
    /// origin the default class.
    /// </summary>
    public static readonly IReadOnlyList<string> TrustClasses =
    [
        "catalog-signed",
        "local-dev",
    ];
    /// <summary>
    /// Run uses this constant to bound the invocation log to 32 entries, and the ID minters use it
    /// as the number of hex characters kept. The mutating-command cap is store.RateLimit, which a
    /// fixture seed can change.
    /// </summary>
    public const int RateLimit = 32;

    // Portal limitation flag reported in every document.
    public const string PortalMatrix = "not-in-this-repo";

    /// <summary>
    /// If the resulting store's Storage differs from the Storage constant, every Execute call on
    /// that store is denied with unsupported_storage.
    /// </summary>
    public static DramenexExtHostTrustStore CreateStore(string? storage = null) => new(storage);

    public static string HostTrustRoot(string relative = "")
    {
        return Prefix + relative.TrimStart('/');
    }

    /// <summary>
    /// Each command name is padded to 12 columns and followed by its CommandHelp text. The indexer
    /// throws if a name in Commands has no CommandHelp entry, so the two must stay in step. The
    /// trailing empty string makes the joined text end with a newline.
    /// </summary>
    public static string RenderHelp()
    {
        var commands = string.Join(
            '\n',
            Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]));
        return string.Join(
            '\n',
            "dramenex-ext host-trust - verify marketplace release trust and install by digest",
            "",
            "Usage:",
            "  dramenex-ext host-trust <command> [options]",
            "  dramenex-ext verify --json",
            "  dramenex-ext install --json",
            "  dramenex-ext explain --json",
            "",
            "Commands:",
            commands,
            "",
            "Verify catalog signature/expiry, key chain/status, release signature, digest,",
            "archive, contracts, compatibility and local policy before extraction.",
            "Tampered/unsigned-required/revoked/incompatible packages start no component.",
            "Digest-specific install is reproducible offline. liveHttp=false.",
            "portal=not-in-this-repo. Local-dev origin stays separate. No deployment.",
            "40-01 new/inspect/profile stay unknown_command.",
            "");
    }

    /// <summary>
    /// Each call builds a fresh store, so the cached preparation, installs, telemetry opt-in and
    /// rate counters never carry over between calls made through this overload.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null)
    {
        var store = CreateStore(storage);
        return Run(store, argv, cancelled, contractVersion);
    }

    /// <summary>
    /// Use this overload to run a sequence of commands against shared state, for example a verify
    /// followed by an install and then a replayed install.
    /// </summary>
    public static DramenexExtCliResult Run(
        DramenexExtHostTrustStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Null argv entries become empty strings, so scanning, parsing and ArgvIncludesJson never
        // see null; ScanText passes empty strings without a finding.
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        // Every outcome, denials included, is appended after Execute returns; the log keeps
        // command, ok, code, exit code and JSON mode.
        store.Invocations.Add((result.Command!, result.Ok, result.Code!, result.ExitCode, result.JsonMode));
        // Once the log passes RateLimit, the oldest entry is dropped. For example, the 33rd call
        // removes entry 0 and leaves the latest 32.
        if (store.Invocations.Count > RateLimit)
        {
            store.Invocations.RemoveAt(0);
        }
        return result;
    }

    /// <summary>
    /// Only keys present under "expected" are checked. The result is produced through
    /// ApplyDocument, so seeding and multi-command documents apply; Matched is true exactly when no
    /// mismatch names were collected.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Matched) EvaluateFixture(
        JsonElement document,
        DramenexExtHostTrustStore? store = null)
    {
        // With no store given, each fixture runs on its own fresh store.
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var expectedOk) && result.Ok != expectedOk.GetBoolean())
            {
                mismatches.Add("ok");
            }
            if (expected.TryGetProperty("code", out var expectedCode))
            {
                // An explicit JSON null for "code" is compared as a null string, so it matches
                // only a result whose Code is null.
                string? expectedCodeString = expectedCode.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                    ? null
                    : expectedCode.GetString();
                if (result.Code != expectedCodeString)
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
            // Both sides are reparsed and written in canonical form, so property order and
            // whitespace differences do not count as mismatches.
            bool jsonMatched = expected.TryGetProperty("json", out var expectedJson)
                && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()))
                    == DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText()));
            if (expected.TryGetProperty("json", out _) && !jsonMatched)
            {
                mismatches.Add("json");
            }
            // A stdout difference counts only when the JSON did not match. A fixture whose json
            // matches but whose stdout text differs still passes; without an expected json,
            // jsonMatched is false and stdout is compared directly.
            if (expected.TryGetProperty("stdout", out var expectedStdout) && result.Stdout != expectedStdout.GetString() && !jsonMatched)
            {
                mismatches.Add("stdout");
            }
        }
        return (result, mismatches, mismatches.Count == 0);
    }

    /// <summary>
    /// Handles three shapes. A "commands" array is applied item by item and returns the last
    /// result. Otherwise an optional "seed" is loaded into the store, then "argv", "cancelled" and
    /// "contractVersion" are read and sent through Run.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtHostTrustStore store)
    {
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("commands", out var commands)
            && commands.ValueKind == JsonValueKind.Array)
        {
            // Any seed or argv keys next to "commands" are ignored, because this branch returns
            // before they are read.
            DramenexExtCliResult? last = null;
            foreach (var item in commands.EnumerateArray())
            {
                last = ApplyDocument(item, store);
            }
            // An empty commands array yields an invalid_usage denial at /argv. It is built by Deny
            // directly, not through Run, so it is not added to the invocation log.
            return last ?? Deny(store, "invalid_usage", "/argv");
        }

        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("seed", out var seed)
            && seed.ValueKind == JsonValueKind.Object)
        {
            if (seed.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
            {
                foreach (var file in files.EnumerateObject())
                {
                    // A seeded file overwrites any existing entry with the same name. Values must
                    // be JSON strings or null, since GetString throws for other kinds.
                    store.Files[file.Name] = file.Value.GetString() ?? "";
                }
            }
            if (seed.TryGetProperty("rateLimit", out var rateProperty) && rateProperty.ValueKind == JsonValueKind.Number)
            {
                // A seeded rateLimit replaces the store's cap on successful install/stage calls
                // for every later command on this store; the 32-entry invocation log bound is
                // unaffected.
                store.RateLimit = rateProperty.GetInt32();
            }
        }

        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("argv", out var args)
            && args.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in args.EnumerateArray())
            {
                // Non-string argv entries make GetString throw; a JSON null becomes an empty
                // string.
                argv.Add(item.GetString() ?? "");
            }
        }
        // Only a literal JSON true counts as cancelled; "true" as a string or 1 does not.
        var cancelled = document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("cancelled", out var cancelRaw)
            && cancelRaw.ValueKind == JsonValueKind.True;
        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("contractVersion", out var contractRaw))
        {
            // Numbers are kept as int and strings as strings; Execute later stringifies either
            // form and compares it with ContractVersion.
            contractVersion = contractRaw.ValueKind == JsonValueKind.Number
                ? contractRaw.GetInt32()
                : contractRaw.GetString();
        }

        return Run(store, argv, cancelled, contractVersion);
    }

    /// <summary>
    /// The gate order decides which code wins when several apply. Raw tokens are scanned before
    /// parsing so secrets inside unknown flags are caught; cancellation comes before storage, and
    /// everything comes before command dispatch.
    /// </summary>
    private static DramenexExtCliResult Execute(DramenexExtHostTrustStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        var scanned = ScanValues(argv);
        if (scanned is not null)
        {
            // Flags are not parsed yet, so JSON output for an early denial is detected from exact
            // "--json" or "-j" tokens only; "--json=1" would not count here.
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
            // The parser's command and flag are echoed only in the forms ParseArgv allowed, which
            // may be null.
            return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);
        }

        var flags = parsed.FlagState;
        // The conflict is checked only after a full parse, because either flag may appear anywhere
        // in argv.
        if (flags.Quiet && flags.Verbose)
        {
            return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        }
        // The opt-in is stored on the store before later gates run, so a later denial in this same
        // call already reports the new telemetry state. If both flags are given, --no-telemetry
        // wins because it is applied second.
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) store.TelemetryOptIn = false;

        // The --contract-version flag takes precedence over the contractVersion argument; for
        // example, flag "1" with argument 2 is accepted.
        var callerContract = flags.ContractVersion ?? contractVersion;
        // The comparison goes through ToString and int.TryParse, so 1, "1" and "01" are all
        // accepted, while "1.0" and "v1" fail to parse and are denied.
        if (callerContract is not null
            && !(int.TryParse(callerContract.ToString(), out var parsedVersion) && parsedVersion == ContractVersion))
        {
            return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        }

        // An empty caller is treated as absent, so it reports DefaultCaller instead of being
        // denied.
        if (!String.IsNullOrEmpty(flags.Caller) && !KnownCallers.Contains(flags.Caller!))
        {
            return Deny(store, "invalid_usage", "/caller", flags.Json, parsed.Command);
        }

        // Origin is resolved before dispatch, so an invalid origin is denied even for help and
        // status.
        var origin = ResolveOrigin(flags);
        if (!origin.Ok)
        {
            return Deny(store, origin.Code!, "/origin", flags.Json, parsed.Command);
        }

        // A bare invocation with no positional command falls through to help.
        var command = parsed.Command ?? "help";
        // --help overrides any command: `install --help` renders help and changes nothing, and it
        // is not subject to the rate limit.
        if (flags.Help || command == "help")
        {
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        }

        // The cap counts only successful new installs and stages (see Bump), so verify, explain,
        // status and replayed installs never use up the limit. Once MutatingCount reaches
        // store.RateLimit, install and stage are denied before any trust work.
        if (Mutating.Contains(command) && store.MutatingCount >= store.RateLimit)
        {
            return Deny(store, "rate_limited", "/rate", flags.Json, command);
        }

        // ParseArgv has already rejected names outside Commands, and help was returned above, so
        // this switch sees only the five trust and status commands in practice.
        return command switch
        {
            "verify" => RunVerify(store, flags, origin),
            "install" => RunInstall(store, flags, origin),
            "stage" => RunStage(store, flags, origin),
            "explain" => RunExplain(store, flags, origin),
            "status" => RunStatus(store, flags, origin),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, command),
        };
    }

    /// <summary>
    /// On failure, Command and Flag carry only text that passed the parser's pattern checks, or
    /// null. Pointer names the JSON location reported in the diagnostic.
    /// </summary>
    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState FlagState,
        string? Command,
        string? Flag);

    /// <summary>
    /// When Ok is false, the other fields hold defaults that Execute ignores, because it denies
    /// straight away with Code.
    /// </summary>
    private readonly record struct OriginState(
        bool Ok,
        string? Code,
        string OriginClass,
        bool LocalDev,
        string TrustClass);

    /// <summary>
    /// Examples: no flags gives marketplace/catalog-signed; --local-dev gives local-dev/local-dev;
    /// `--origin-class local-dev` alone also gives local-dev; `--origin-class marketplace
    /// --local-dev` or `--origin-class other` gives invalid_origin.
    /// </summary>
    private static OriginState ResolveOrigin(FlagState flags)
    {
        if (!String.IsNullOrEmpty(flags.OriginClass) && !KnownOrigins.Contains(flags.OriginClass!))
        {
            return new(false, "invalid_origin", DefaultOrigin, false, DefaultTrustClass);
        }

        if (flags.LocalDev && !String.IsNullOrEmpty(flags.OriginClass) && flags.OriginClass != "local-dev")
        {
            return new(false, "invalid_origin", DefaultOrigin, false, DefaultTrustClass);
        }

        var originClass = flags.LocalDev || flags.OriginClass == "local-dev"
            ? "local-dev"
            : (String.IsNullOrEmpty(flags.OriginClass) ? DefaultOrigin : flags.OriginClass!);
        var localDev = originClass == "local-dev";
        var trustClass = localDev ? "local-dev" : DefaultTrustClass;
        return new(true, null, originClass, localDev, trustClass);
    }

    // ------------------------------------------------------------------
    // Command implementations.
    // ------------------------------------------------------------------

    private static DramenexExtCliResult RunVerify(DramenexExtHostTrustStore store, FlagState flags, OriginState origin)
    {
        // Verify writes only the verify file and does not bump MutatingCount or touch Stages,
        // Installs or Authoritative. EnsurePrepared may still refresh store.Prepared and
        // LastDigest.
        var evaluated = EvaluateTrust(store, flags, origin, command: "verify");
        if (!evaluated.Ok)
        {
            return evaluated.Result!;
        }

        // The file is written before the document is built, and Seal cannot undo it, so a sealed
        // denial still leaves the verify file behind.
        WriteVerifyTree(store, evaluated);
        var document = VerifyDocument(store, evaluated);
        return Succeed(
            store,
            flags,
            document,
            $"dramenex-ext host-trust: verified {evaluated.Digest} extracted=false liveHttp=false localDev={evaluated.LocalDev}\n",
            "verify");
    }

    private static DramenexExtCliResult RunInstall(DramenexExtHostTrustStore store, FlagState flags, OriginState origin)
    {
        // Trust is evaluated again here rather than read from a prior verify, so install denies
        // tampered, unsigned, expired, revoked or incompatible input on its own.
        var evaluated = EvaluateTrust(store, flags, origin, command: "install");
        if (!evaluated.Ok)
        {
            return evaluated.Result!;
        }

        // The install ID depends only on digest and origin class. The same release installed from
        // marketplace and from local-dev therefore yields two distinct installs, while a repeated
        // pair finds the existing one.
        var installId = MintInstallId(evaluated!.Digest, evaluated.OriginClass);
        // Replay path: no stage is written, no file is touched and MutatingCount is not bumped.
        // Only LastInstallId and LastDigest move, and the document reports
        // authoritativeChanged=false.
        if (store.Installs.TryGetValue(installId, out var existing))
        {
            store.LastInstallId = existing.InstallId;
            store.LastDigest = existing.Digest;
            // The document mixes the current evaluation (caller, checks, compose view) with the
            // stored install record, so replays can differ in those per-call fields while the
            // installId is unchanged.
            var idempotent = InstallDocument(store, evaluated, existing, changed: false);
            return Succeed(
                store,
                flags,
                idempotent,
                $"dramenex-ext host-trust: install {existing.InstallId} offline=true reproducible=true authoritativeChanged=false\n",
                "install");
        }

        // The snapshot copies the three maps into new dictionaries holding the same record
        // objects, together with the three Last* values, so the catch block can put them back.
        var authoritativeSnapshot = SnapshotAuthoritative(store);
        try
        {
            // The stage entry is keyed by digest alone, so this overwrites any earlier uncommitted
            // stage for the same digest whatever its origin; Committed=true marks it as consumed
            // by this install.
            var stageId = MintStageId(evaluated.Digest, evaluated.OriginClass);
            store.Stages[evaluated.Digest] = new DramenexExtHostTrustStage
            {
                Authoritative = false,
                Committed = true,
                Digest = evaluated.Digest,
                OriginClass = evaluated.OriginClass,
                StageId = stageId,
            };
            // The install is marked extracted, materialized and authoritative, but never started;
            // no component is run.
            var install = new DramenexExtHostTrustInstall
            {
                Authoritative = true,
                Digest = evaluated.Digest,
                Extracted = true,
                InstallId = installId,
                Materialized = true,
                OriginClass = evaluated.OriginClass,
                PackageId = evaluated.PackageId,
                ReleaseId = evaluated.ReleaseId,
                Started = false,
                TrustClass = evaluated.TrustClass,
                Version = evaluated.Version,
            };
            store.Installs[installId] = install;
            // The map key has the form "marketplace:<digest>" or "local-dev:<digest>" and points
            // at the install ID.
            store.Authoritative[AuthoritativeKey(evaluated.Digest, evaluated.OriginClass)] = installId;
            store.LastInstallId = installId;
            store.LastStageId = stageId;
            store.LastDigest = evaluated.Digest;
            // The counter is bumped only after all three maps are updated; the stage written above
            // does not bump it separately.
            Bump(store, "install");

            // File writes and document building come after the map updates, so a throw in either
            // lands in the catch block below.
            WriteStageTree(store, store.Stages[evaluated.Digest]);
            WriteInstallTree(store, install);
            var document = InstallDocument(store, evaluated, install, changed: true);
            return Succeed(
                store,
                flags,
                document,
                $"dramenex-ext host-trust: installed {installId} offline=true started=false authoritativeChanged=true\n",
                "install");
        }
        catch (Exception)
        {
            // Only the three maps and the three Last* values come back from the snapshot; Files,
            // MutatingCount and Prepared keep whatever the try block had already changed.
            RestoreAuthoritative(store, authoritativeSnapshot);
            // Any exception during install is reported with the tampered code at /install, which
            // maps to exit 2.
            return Deny(store, "tampered", "/install", flags.Json, "install");
        }
    }

    /// <summary>
    /// A stage is recorded as neither committed nor authoritative, and nothing is added to Installs
    /// or Authoritative. Staging the same digest again overwrites the record and counts again
    /// against the rate limit.
    /// </summary>
    private static DramenexExtCliResult RunStage(DramenexExtHostTrustStore store, FlagState flags, OriginState origin)
    {
        var evaluated = EvaluateTrust(store, flags, origin, command: "stage");
        if (!evaluated.Ok)
        {
            return evaluated.Result!;
        }

        // The stage ID differs from the install ID for the same digest and origin, because the
        // hash input uses the "stg:" prefix and adds a scope field.
        var stageId = MintStageId(evaluated!.Digest, evaluated.OriginClass);
        store.Stages[evaluated.Digest] = new DramenexExtHostTrustStage
        {
            Authoritative = false,
            Committed = false,
            Digest = evaluated.Digest,
            OriginClass = evaluated.OriginClass,
            PackageId = evaluated.PackageId,
            ReleaseId = evaluated.ReleaseId,
            StageId = stageId,
            TrustClass = evaluated.TrustClass,
        };
        store.LastStageId = stageId;
        store.LastDigest = evaluated.Digest;
        // Each successful stage counts toward store.RateLimit, repeats of the same digest
        // included.
        Bump(store, "stage");

        WriteStageTree(store, store.Stages[evaluated.Digest]);
        var document = StageDocument(store, evaluated, store.Stages[evaluated.Digest]);
        return Succeed(
            store,
            flags,
            document,
            $"dramenex-ext host-trust: staged {stageId} authoritative=false extracted=false\n",
            "stage");
    }

    /// <summary>
    /// Explain shares the trust gates with verify but writes no file; it only returns the
    /// explanation and provenance document.
    /// </summary>
    private static DramenexExtCliResult RunExplain(DramenexExtHostTrustStore store, FlagState flags, OriginState origin)
    {
        var evaluated = EvaluateTrust(store, flags, origin, command: "explain");
        if (!evaluated.Ok)
        {
            return evaluated.Result!;
        }

        var document = ExplainDocument(store, evaluated);
        return Succeed(
            store,
            flags,
            document,
            $"dramenex-ext host-trust: explain origin={evaluated.OriginClass} trust={evaluated.TrustClass} digest={evaluated.Digest}\n",
            "explain");
    }

    /// <summary>
    /// Status skips EvaluateTrust entirely: no compose chain runs, and trust flags such as
    /// --tampered have no effect. Origin comes only from flags, while install and stage come from
    /// the store's last IDs.
    /// </summary>
    private static DramenexExtCliResult RunStatus(DramenexExtHostTrustStore store, FlagState flags, OriginState origin)
    {
        var caller = flags.Caller ?? DefaultCaller;
        var document = StatusDocument(store, caller, origin);
        return Succeed(
            store,
            flags,
            document,
            $"dramenex-ext host-trust: status installs={store.Installs.Count} stages={store.Stages.Count} liveHttp=false\n",
            "status");
    }

    // ------------------------------------------------------------------
    // Trust evaluation.
    // ------------------------------------------------------------------

    internal sealed class TrustEvaluation
    {
        /// <summary>
        /// When Ok is false, only Result is meaningful; it holds the denial the command returns
        /// unchanged.
        /// </summary>
        public bool Ok { get; set; }
        public DramenexExtCliResult? Result { get; set; }
        public string Caller { get; set; } = "cli";
        public string Digest { get; set; } = "";
        /// <summary>
        /// Expiry keeps the raw string from publish or the index store; ExpiryOk is its parsed
        /// verdict and defaults to true.
        /// </summary>
        public string Expiry { get; set; } = "";
        public bool ExpiryOk { get; set; } = true;
        /// <summary>
        /// KeyStatus is taken from the signing output; only "active" makes KeyStatusOk true.
        /// </summary>
        public string KeyStatus { get; set; } = "unknown";
        /// <summary>
        /// OriginClass, TrustClass, LocalDev and Caller are overwritten per call in EvaluateTrust,
        /// so the cached preparation does not fix them.
        /// </summary>
        public string OriginClass { get; set; } = DefaultOrigin;
        public string PackageId { get; set; } = DefaultPackage;
        public string ReleaseId { get; set; } = "";
        public string TrustClass { get; set; } = DefaultTrustClass;
        public string Version { get; set; } = DefaultVersion;
        public bool LocalDev { get; set; }
        public bool Extracted { get; set; }
        public bool CatalogSigned { get; set; }
        public bool ReleaseSigned { get; set; }
        public bool DigestOk { get; set; }
        public bool ArchiveOk { get; set; }
        public bool ContractsOk { get; set; }
        public bool CompatibilityOk { get; set; }
        public bool KeyChainOk { get; set; }
        public bool KeyStatusOk { get; set; }
        /// <summary>
        /// Set only after every gate passes in EvaluateTrust; the cached preparation in
        /// store.Prepared leaves it null.
        /// </summary>
        public JsonObject? Checks { get; set; }
        /// <summary>
        /// These hold each composed sub-command's result; ComposeView reduces them to code, exit
        /// code and ok for the output document.
        /// </summary>
        public DramenexExtCliResult? CatalogVerify { get; set; }
        public DramenexExtCliResult? Validated { get; set; }
        public DramenexExtCliResult? Finalized { get; set; }
        public DramenexExtCliResult? Published { get; set; }
        public DramenexExtCliResult? Pointed { get; set; }
        public DramenexExtCliResult? ReleaseVerify { get; set; }
        public DramenexExtCliResult? ThinNew { get; set; }
        public DramenexExtCliResult? ThinInspect { get; set; }
        public DramenexExtCliResult? ThinProfile { get; set; }
        public DramenexExtCliResult? Authorized { get; set; }
        public DramenexExtCliResult? Registered { get; set; }

        /// <summary>
        /// Checks is deep-cloned because EvaluateTrust and the document builders change or attach
        /// the copy, which must not alter store.Prepared. The sub-command results are shared
        /// references.
        /// </summary>
        public TrustEvaluation Clone()
        {
            return new TrustEvaluation
            {
                Ok = Ok,
                Result = Result,
                Caller = Caller,
                Digest = Digest,
                Expiry = Expiry,
                ExpiryOk = ExpiryOk,
                KeyStatus = KeyStatus,
                OriginClass = OriginClass,
                PackageId = PackageId,
                ReleaseId = ReleaseId,
                TrustClass = TrustClass,
                Version = Version,
                LocalDev = LocalDev,
                Extracted = Extracted,
                CatalogSigned = CatalogSigned,
                ReleaseSigned = ReleaseSigned,
                DigestOk = DigestOk,
                ArchiveOk = ArchiveOk,
                ContractsOk = ContractsOk,
                CompatibilityOk = CompatibilityOk,
                KeyChainOk = KeyChainOk,
                KeyStatusOk = KeyStatusOk,
                Checks = Checks?.DeepClone()?.AsObject(),
                CatalogVerify = CatalogVerify,
                Validated = Validated,
                Finalized = Finalized,
                Published = Published,
                Pointed = Pointed,
                ReleaseVerify = ReleaseVerify,
                ThinNew = ThinNew,
                ThinInspect = ThinInspect,
                ThinProfile = ThinProfile,
                Authorized = Authorized,
                Registered = Registered,
            };
        }
    }

    /// <summary>
    /// Holds the state RunInstall restores on failure; each dictionary is a new Ordinal copy, while
    /// the install and stage records inside it are shared with the store.
    /// </summary>
    private sealed class AuthoritativeSnapshot
    {
        public Dictionary<string, string> Authoritative { get; init; } =
            new(StringComparer.Ordinal);
        public Dictionary<string, DramenexExtHostTrustInstall> Installs { get; init; } =
            new(StringComparer.Ordinal);
        public Dictionary<string, DramenexExtHostTrustStage> Stages { get; init; } =
            new(StringComparer.Ordinal);
        public string? LastDigest { get; init; }
        public string? LastInstallId { get; init; }
        public string? LastStageId { get; init; }
    }

    private static TrustEvaluation EvaluateTrust(
        DramenexExtHostTrustStore store,
        FlagState flags,
        OriginState origin,
        string command)
    {
        // A denial from any composed step comes back as a ready failure evaluation and is returned
        // before any checks are computed.
        var prepared = EnsurePrepared(store, flags, command);
        if (!prepared.Ok)
        {
            return prepared;
        }
        var evaluated = prepared;

        // The checks object is built before the deny decision but attached only on success.
        // localPolicy is always reported ok with extracted=false.
        var checks = new JsonObject
        {
            ["archive"] = new JsonObject { ["ok"] = evaluated.ArchiveOk },
            ["catalogExpiry"] = new JsonObject { ["ok"] = evaluated.ExpiryOk },
            ["catalogSignature"] = new JsonObject { ["ok"] = evaluated.CatalogSigned },
            ["compatibility"] = new JsonObject { ["ok"] = evaluated.CompatibilityOk },
            ["contracts"] = new JsonObject { ["ok"] = evaluated.ContractsOk },
            ["digest"] = new JsonObject { ["ok"] = evaluated.DigestOk },
            ["keyChain"] = new JsonObject { ["ok"] = evaluated.KeyChainOk },
            ["keyStatus"] = new JsonObject { ["ok"] = evaluated.KeyStatusOk, ["status"] = evaluated.KeyStatus },
            ["localPolicy"] = new JsonObject { ["ok"] = true, ["extracted"] = false },
            ["releaseSignature"] = new JsonObject { ["ok"] = evaluated.ReleaseSigned },
        };

        // The /trust pointer is the fallback, but every deny branch below sets its own pointer, so
        // /trust never reaches a denial.
        string? denyCode = null;
        string pointer = "/trust";
        // Branches are tried in order and the first match wins. For example, `--revoked
        // --tampered` is denied tampered at /digest. A --digest that differs from the evaluated
        // digest, such as "abd" against "abc", also counts as tampered.
        if (flags.Tampered || !evaluated.DigestOk || !evaluated.ArchiveOk
            || (flags.Digest is not null && flags.Digest != evaluated.Digest))
        {
            denyCode = "tampered";
            pointer = "/digest";
        }
        else if (flags.UnsignedRequired || !evaluated.CatalogSigned || !evaluated.ReleaseSigned)
        {
            denyCode = "unsigned_required";
            pointer = "/signature";
        }
        else if (!evaluated.ExpiryOk)
        {
            denyCode = "expired";
            pointer = "/catalog/expiry";
        }
        else if (flags.Revoked || !evaluated.KeyStatusOk || !evaluated.KeyChainOk)
        {
            denyCode = "revoked";
            pointer = "/key";
        }
        else if (flags.Incompatible || !evaluated.CompatibilityOk || !evaluated.ContractsOk)
        {
            denyCode = "incompatible";
            pointer = "/compatibility";
        }

        if (denyCode is not null)
        {
            // The denial replaces the whole evaluation; callers return Result as-is, and nothing
            // about the denied attempt is cached.
            return new TrustEvaluation { Ok = false, Result = Deny(store, denyCode, pointer, flags.Json, command) };
        }

        // Caller and origin fields are applied after the gates and are not cached, so one prepared
        // evaluation serves every origin class and caller.
        evaluated.Checks = checks;
        evaluated.Caller = flags.Caller ?? DefaultCaller;
        evaluated.OriginClass = origin.OriginClass;
        evaluated.LocalDev = origin.LocalDev;
        evaluated.TrustClass = origin.TrustClass;
        evaluated.Extracted = false;
        return evaluated;
    }

    /// <summary>
    /// Returns a clone of the cached preparation when SameTarget accepts the flags. Otherwise it
    /// runs a fixed chain (register, authorize, validate, finalize, publish, channel, catalog and
    /// release signing verify, thin new/inspect/profile), stops at the first failing gated step,
    /// and caches the result.
    /// </summary>
    private static TrustEvaluation EnsurePrepared(DramenexExtHostTrustStore store, FlagState flags, string command)
    {
        var prepared = store.Prepared;
        if (prepared is not null && SameTarget(prepared, flags))
        {
            return prepared.Clone();
        }

        // Without --publisher, registration uses the "dev.example" publisher.
        var publisher = flags.Publisher ?? "dev.example";
        var registered = DramenexExtPublisherAuth.Run(store.Auth, new[] { "--json", "register", "--publisher", publisher });
        if (!registered.Ok)
        {
            return FailPrepare(store, registered, "/auth/register", flags, command);
        }
        var authorized = DramenexExtPublisherAuth.Run(store.Auth, new[] { "--json", "authorize" });
        if (!authorized.Ok)
        {
            return FailPrepare(store, authorized, "/auth/authorize", flags, command);
        }

        // Validate, finalize and publish receive the caller's package-identifying flags through
        // WithPackageFlags, so those sub-stores see the same target.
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
        var published = DramenexExtCatalogIndex.Run(store.Index, WithPackageFlags(new[] { "--json", "publish" }, flags));
        if (!published.Ok)
        {
            return FailPrepare(store, published, "/index/publish", flags, command);
        }
        var channelName = flags.Channel ?? DefaultChannel;
        // If the channel already exists and the pointer call fails with precondition_failed, the
        // call is retried once with the channel's stored etag. An empty string is sent when that
        // etag is null.
        var pointed = DramenexExtCatalogIndex.Run(store.Index, new[] { "--json", "channel", "--channel", channelName });
        if (!pointed.Ok && pointed.Code == "precondition_failed"
            && store.Index.Channels.TryGetValue(channelName, out var existingPointer))
        {
            pointed = DramenexExtCatalogIndex.Run(
                store.Index,
                new[] { "--json", "channel", "--channel", channelName, "--etag", existingPointer.Etag ?? "" });
        }
        if (!pointed.Ok)
        {
            return FailPrepare(store, pointed, "/index/channel", flags, command);
        }
        // An unsigned signing result is reported as unsigned_required rather than with the signing
        // library's own code; any other signing failure keeps that library's code.
        var catalogVerify = DramenexExtSigning.Run(store.Signing, new[] { "--json", "signing", "verify" });
        if (!catalogVerify.Ok && catalogVerify.Code == "unsigned")
        {
            return FailPrepare(store, catalogVerify, "/signing/catalog", flags, command, fallback: "unsigned_required");
        }
        if (!catalogVerify.Ok)
        {
            return FailPrepare(store, catalogVerify, "/signing/catalog", flags, command);
        }
        var releaseVerify = DramenexExtSigning.Run(store.Signing, new[] { "--json", "signing", "verify" });
        if (!releaseVerify.Ok && releaseVerify.Code == "unsigned")
        {
            return FailPrepare(store, releaseVerify, "/signing/release", flags, command, fallback: "unsigned_required");
        }
        if (!releaseVerify.Ok)
        {
            return FailPrepare(store, releaseVerify, "/signing/release", flags, command);
        }
        // The thin commands' outcomes are never checked; they appear only in the compose view,
        // where a failing one shows ok=false.
        var thinNew = DramenexExtCli.Run(store.Cli, new[] { "new" });
        var thinInspect = DramenexExtCli.Run(store.Cli, new[] { "inspect" });
        var thinProfile = DramenexExtCli.Run(store.Cli, new[] { "profile" });

        // Publish output takes precedence over finalize output for each identity field; if both
        // lack a digest it stays empty, which makes digestOk false and denies as tampered.
        var digest = StringProperty(published.Json, "digest")
            ?? StringProperty(finalized.Json, "digest")
            ?? "";
        var packageId = StringProperty(published.Json, "packageId")
            ?? StringProperty(finalized.Json, "packageId")
            ?? DefaultPackage;
        var version = StringProperty(published.Json, "version")
            ?? StringProperty(finalized.Json, "version")
            ?? DefaultVersion;
        var releaseId = StringProperty(published.Json, "releaseId")
            ?? StringProperty(finalized.Json, "releaseId")
            ?? "";
        // If publish gives no expiry, the index store's Expiry is used; an empty or null value
        // later counts as not expired.
        var expiry = StringProperty(published.Json, "expiry") ?? store.Index.Expiry;

        // The release verify's keyStatus takes precedence over the catalog verify's; if neither
        // reports one, the status is "unknown", which fails the key check.
        var keyStatus = StringProperty(releaseVerify.Json, "keyStatus")
            ?? StringProperty(catalogVerify.Json, "keyStatus")
            ?? "unknown";

        // With no digest in the finalize output, this falls back to the chosen digest, so the
        // equality check below then passes for any non-empty digest. For example, publish "abc"
        // with no finalize digest gives "abc" == "abc".
        var finalizedDigest = StringProperty(finalized.Json, "digest") ?? digest;
        // The digest passes only if it is non-empty and the published digest equals the finalized
        // one. The --digest flag is compared on every call in EvaluateTrust. For example,
        // `--digest abc` against a release whose digest is anything else is denied as tampered.
        var digestOk = digest.Length > 0
            && digest == finalizedDigest;
        // NestedNotFalse passes when the path is missing; only an explicit false at
        // validation.archiveSafety.ok fails archive safety.
        var archiveOk = NestedNotFalse(finalized.Json, "validation", "archiveSafety", "ok");
        // Both publish-level and finalize-level compatibility must avoid an explicit false; either
        // one set to false gives incompatible.
        var compatOk = NestedNotFalse(published.Json, "compatibility", "ok")
            && NestedNotFalse(finalized.Json, "validation", "compatibility", "ok");
        // The publish output must name this contract and report version 1, given as a number or a
        // numeric string, or the release is denied as incompatible.
        var contractsOk = StringProperty(published.Json, "contract") == Contract
            && IntProperty(published.Json, "contractVersion") == ContractVersion;
        // The catalog counts as signed only if publish says signed=true and the catalog verify
        // both succeeded and reported verified=true.
        var catalogSigned = BoolTrue(published.Json, "signed")
            && catalogVerify.Ok
            && BoolTrue(catalogVerify.Json, "verified");
        var releaseSigned = releaseVerify.Ok && BoolTrue(releaseVerify.Json, "verified");
        // ExpiryOk compares against the current UTC time, so the same cached expiry string can
        // pass now and fail on a later, freshly prepared evaluation.
        var expiryOk = ExpiryOk(expiry);
        var keyStatusOk = keyStatus == "active";
        // The key chain counts as present if either signing verify reports a string keyId.
        var keyChainOk = StringProperty(catalogVerify.Json, "keyId") is not null
            || StringProperty(releaseVerify.Json, "keyId") is not null;

        var evaluation = new TrustEvaluation
        {
            Ok = true,
            ArchiveOk = archiveOk,
            Authorized = authorized,
            CatalogSigned = catalogSigned,
            CatalogVerify = catalogVerify,
            CompatibilityOk = compatOk,
            ContractsOk = contractsOk,
            Digest = digest,
            DigestOk = digestOk,
            Expiry = expiry,
            ExpiryOk = expiryOk,
            Finalized = finalized,
            KeyChainOk = keyChainOk,
            KeyStatus = keyStatus,
            KeyStatusOk = keyStatusOk,
            PackageId = packageId,
            Pointed = pointed,
            Published = published,
            Registered = registered,
            ReleaseId = releaseId,
            ReleaseSigned = releaseSigned,
            ReleaseVerify = releaseVerify,
            ThinInspect = thinInspect,
            ThinNew = thinNew,
            ThinProfile = thinProfile,
            Validated = validated,
            Version = version,
        };
        // The uncloned evaluation is cached and a clone is returned, so EvaluateTrust's per-call
        // edits do not leak into the cache. LastDigest moves here even if the gates deny
        // afterwards.
        store.Prepared = evaluation;
        store.LastDigest = digest;
        return evaluation.Clone();
    }

    /// <summary>
    /// Only flags that are set are compared; --publisher, --channel and --id are not compared, so
    /// changing only those reuses the cached preparation. An empty flag value counts as unset.
    /// </summary>
    private static bool SameTarget(TrustEvaluation prepared, FlagState flags)
    {
        if (!String.IsNullOrEmpty(flags.PackageId) && flags.PackageId != prepared.PackageId)
        {
            return false;
        }
        if (!String.IsNullOrEmpty(flags.Digest) && flags.Digest != prepared.Digest)
        {
            return false;
        }
        if (!String.IsNullOrEmpty(flags.Version) && flags.Version != prepared.Version)
        {
            return false;
        }
        if (!String.IsNullOrEmpty(flags.ReleaseId) && flags.ReleaseId != prepared.ReleaseId)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only non-empty package-id, publisher, version, digest, id and caller values are forwarded;
    /// release-id, channel and origin-class are not passed to the finalize and index sub-commands.
    /// </summary>
    private static List<string> WithPackageFlags(IEnumerable<string> argv, FlagState flags)
    {
        var list = argv.ToList();
        AppendFlag(list, "--package-id", flags.PackageId);
        AppendFlag(list, "--publisher", flags.Publisher);
        AppendFlag(list, "--version", flags.Version);
        AppendFlag(list, "--digest", flags.Digest);
        AppendFlag(list, "--id", flags.Id);
        AppendFlag(list, "--caller", flags.Caller);
        return list;
    }

    private static void AppendFlag(List<string> argv, string name, string? value)
    {
        if (!String.IsNullOrEmpty(value))
        {
            argv.Add(name);
            argv.Add(value!);
        }
    }

    /// <summary>
    /// The deny code comes from the fallback first, then the sub-command's code, then
    /// invalid_usage; the sub-command's pointer takes precedence over the step pointer. For
    /// example, a signing result with code "unsigned" and pointer "/sig" becomes unsigned_required
    /// at "/sig".
    /// </summary>
    private static TrustEvaluation FailPrepare(
        DramenexExtHostTrustStore store,
        DramenexExtCliResult result,
        string pointer,
        FlagState flags,
        string command,
        string? fallback = null)
    {
        return new TrustEvaluation
        {
            Ok = false,
            Result = Deny(store, fallback ?? result.Code ?? "invalid_usage", result.Pointer ?? pointer, flags.Json, command),
        };
    }

    private static AuthoritativeSnapshot SnapshotAuthoritative(DramenexExtHostTrustStore store)
    {
        return new AuthoritativeSnapshot
        {
            Authoritative = new Dictionary<string, string>(store.Authoritative, StringComparer.Ordinal),
            Installs = new Dictionary<string, DramenexExtHostTrustInstall>(store.Installs, StringComparer.Ordinal),
            Stages = new Dictionary<string, DramenexExtHostTrustStage>(store.Stages, StringComparer.Ordinal),
            LastDigest = store.LastDigest,
            LastInstallId = store.LastInstallId,
            LastStageId = store.LastStageId,
        };
    }

    /// <summary>
    /// Each live dictionary is cleared and refilled rather than replaced, so the store keeps its
    /// own dictionary instances.
    /// </summary>
    private static void RestoreAuthoritative(DramenexExtHostTrustStore store, AuthoritativeSnapshot snapshot)
    {
        store.Authoritative.Clear();
        foreach (var pair in snapshot.Authoritative)
        {
            store.Authoritative[pair.Key] = pair.Value;
        }
        store.Installs.Clear();
        foreach (var pair in snapshot.Installs)
        {
            store.Installs[pair.Key] = pair.Value;
        }
        store.Stages.Clear();
        foreach (var pair in snapshot.Stages)
        {
            store.Stages[pair.Key] = pair.Value;
        }
        store.LastDigest = snapshot.LastDigest;
        store.LastInstallId = snapshot.LastInstallId;
        store.LastStageId = snapshot.LastStageId;
    }

    /// <summary>
    /// Only install and stage raise the counter; other command names pass through unchanged.
    /// </summary>
    private static void Bump(DramenexExtHostTrustStore store, string command)
    {
        if (Mutating.Contains(command))
        {
            store.MutatingCount += 1;
        }
    }

    /// <summary>
    /// For example, digest "abc" from a local-dev origin gives the key "local-dev:abc".
    /// </summary>
    private static string AuthoritativeKey(string digest, string originClass)
    {
        return $"{originClass}:{digest}";
    }

    // ------------------------------------------------------------------
    // Tree materialization (all writes live under the mounted prefix).
    // ------------------------------------------------------------------

    private static void WriteVerifyTree(DramenexExtHostTrustStore store, TrustEvaluation evaluated)
    {
        // The file is named by digest, so each verify of the same digest overwrites it with the
        // latest origin and trust class; the content is canonical JSON with a trailing newline.
        store.Files[HostTrustRoot($"verify/{evaluated.Digest}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = evaluated.Digest,
            ["extracted"] = false,
            ["liveHttp"] = false,
            ["localDev"] = evaluated.LocalDev,
            ["originClass"] = evaluated.OriginClass,
            ["trustClass"] = evaluated.TrustClass,
        }) + "\n";
    }

    private static void WriteStageTree(DramenexExtHostTrustStore store, DramenexExtHostTrustStage record)
    {
        // Also keyed by digest, so a later stage or install of the same digest replaces the file.
        // authoritative is always written false, while committed follows the record.
        store.Files[HostTrustRoot($"stages/{record.Digest}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["authoritative"] = false,
            ["committed"] = record.Committed,
            ["digest"] = record.Digest,
            ["liveHttp"] = false,
            ["originClass"] = record.OriginClass,
            ["stageId"] = record.StageId,
        }) + "\n";
    }

    private static void WriteInstallTree(DramenexExtHostTrustStore store, DramenexExtHostTrustInstall record)
    {
        // Named by install ID; a replayed install never reaches this writer, so the file is
        // written once per digest and origin pair.
        store.Files[HostTrustRoot($"installs/{record.InstallId}.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["authoritative"] = true,
            ["digest"] = record.Digest,
            ["extracted"] = true,
            ["installId"] = record.InstallId,
            ["liveHttp"] = false,
            ["materialized"] = true,
            ["offline"] = true,
            ["originClass"] = record.OriginClass,
            ["started"] = false,
        }) + "\n";
    }

    /// <summary>
    /// Fields shared by the verify, install, stage and explain documents; each builder then
    /// overrides or adds its own keys. Checks is deep-cloned again so the evaluation's node is not
    /// attached to this document.
    /// </summary>
    private static JsonObject CommonDocument(DramenexExtHostTrustStore store, TrustEvaluation evaluated, string command)
    {
        return new JsonObject
        {
            ["caller"] = evaluated.Caller,
            ["checks"] = evaluated.Checks?.DeepClone()?.AsObject() ?? new JsonObject(),
            ["command"] = command,
            ["compose"] = ComposeView(evaluated),
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["digest"] = evaluated.Digest,
            ["documentKind"] = DocumentKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["extracted"] = false,
            ["kind"] = Kind,
            ["library"] = Library,
            ["liveHttp"] = false,
            ["localDev"] = evaluated.LocalDev,
            ["ok"] = true,
            ["originClass"] = evaluated.OriginClass,
            ["packageId"] = evaluated.PackageId,
            ["portalMatrix"] = PortalMatrix,
            ["releaseId"] = evaluated.ReleaseId,
            ["sameLibrary"] = true,
            ["signatures"] = new JsonObject
            {
                ["catalog"] = evaluated.CatalogSigned,
                ["release"] = evaluated.ReleaseSigned,
            },
            ["spawn"] = false,
            ["started"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
            ["trustClass"] = evaluated.TrustClass,
            ["version"] = evaluated.Version,
        };
    }

    /// <summary>
    /// Reports beforeExtraction=true and extracted=false, and points at the verify file written
    /// just before.
    /// </summary>
    private static JsonObject VerifyDocument(DramenexExtHostTrustStore store, TrustEvaluation evaluated)
    {
        var doc = CommonDocument(store, evaluated, "verify");
        doc["authoritativeChanged"] = false;
        doc["beforeExtraction"] = true;
        doc["extracted"] = false;
        doc["offline"] = true;
        doc["paths"] = new JsonObject
        {
            ["root"] = Prefix,
            ["verify"] = HostTrustRoot($"verify/{evaluated.Digest}.json"),
        };
        return doc;
    }

    /// <summary>
    /// changed separates a fresh install (true) from a replay (false); extracted and materialized
    /// are reported true in both cases.
    /// </summary>
    private static JsonObject InstallDocument(DramenexExtHostTrustStore store, TrustEvaluation evaluated, DramenexExtHostTrustInstall record, bool changed)
    {
        var doc = CommonDocument(store, evaluated, "install");
        doc["authoritative"] = true;
        doc["authoritativeChanged"] = changed;
        doc["extracted"] = true;
        doc["installId"] = record.InstallId;
        doc["materialized"] = true;
        doc["offline"] = true;
        doc["paths"] = new JsonObject
        {
            ["install"] = HostTrustRoot($"installs/{record.InstallId}.json"),
            ["root"] = Prefix,
        };
        doc["reproducible"] = true;
        doc["started"] = false;
        return doc;
    }

    /// <summary>
    /// The stage document reports staged=true while keeping authoritative, authoritativeChanged and
    /// extracted all false.
    /// </summary>
    private static JsonObject StageDocument(DramenexExtHostTrustStore store, TrustEvaluation evaluated, DramenexExtHostTrustStage record)
    {
        var doc = CommonDocument(store, evaluated, "stage");
        doc["authoritative"] = false;
        doc["authoritativeChanged"] = false;
        doc["extracted"] = false;
        doc["offline"] = true;
        doc["paths"] = new JsonObject
        {
            ["root"] = Prefix,
            ["stage"] = HostTrustRoot($"stages/{record.Digest}.json"),
        };
        doc["stageId"] = record.StageId;
        doc["staged"] = true;
        return doc;
    }

    /// <summary>
    /// Adds keyStatus, the signature verdicts and provenance identity on top of the common fields;
    /// like every success document, it still passes through Seal before returning.
    /// </summary>
    private static JsonObject ExplainDocument(DramenexExtHostTrustStore store, TrustEvaluation evaluated)
    {
        var doc = CommonDocument(store, evaluated, "explain");
        doc["authoritativeChanged"] = false;
        doc["explanation"] = new JsonObject
        {
            ["digest"] = evaluated.Digest,
            ["originClass"] = evaluated.OriginClass,
            ["signatures"] = new JsonObject
            {
                ["catalog"] = evaluated.CatalogSigned,
                ["release"] = evaluated.ReleaseSigned,
            },
            ["trustClass"] = evaluated.TrustClass,
        };
        doc["keyStatus"] = evaluated.KeyStatus;
        doc["offline"] = true;
        doc["provenance"] = new JsonObject
        {
            ["digest"] = evaluated.Digest,
            ["originClass"] = evaluated.OriginClass,
            ["packageId"] = evaluated.PackageId,
            ["releaseId"] = evaluated.ReleaseId,
            ["trustClass"] = evaluated.TrustClass,
        };
        return doc;
    }

    /// <summary>
    /// The install is looked up by LastInstallId and the stage by LastDigest. After verifying a new
    /// digest, LastDigest moves, so the status can show an install for one digest with no stage for
    /// the current one.
    /// </summary>
    private static JsonObject StatusDocument(DramenexExtHostTrustStore store, string caller, OriginState origin)
    {
        store.Installs.TryGetValue(store.LastInstallId ?? "", out var install);
        store.Stages.TryGetValue(store.LastDigest ?? "", out var stage);
        return new JsonObject
        {
            ["authoritative"] = install is not null,
            ["authoritativeChanged"] = false,
            ["caller"] = caller,
            ["command"] = "status",
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["deployment"] = false,
            ["digest"] = JsonString(store.LastDigest),
            ["documentKind"] = DocumentKind,
            ["executedGuest"] = false,
            ["exitCode"] = 0,
            ["extracted"] = install?.Extracted ?? false,
            ["install"] = install is null ? null : new JsonObject
            {
                ["digest"] = install.Digest,
                ["installId"] = install.InstallId,
                ["originClass"] = install.OriginClass,
            },
            ["kind"] = Kind,
            ["library"] = Library,
            ["liveHttp"] = false,
            ["localDev"] = origin.LocalDev,
            ["ok"] = true,
            ["originClass"] = origin.OriginClass,
            ["portalMatrix"] = PortalMatrix,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["stage"] = stage is null ? null : new JsonObject
            {
                ["authoritative"] = false,
                ["digest"] = stage.Digest,
                ["stageId"] = stage.StageId,
            },
            ["started"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["tree"] = Prefix,
            ["trustClass"] = origin.TrustClass,
        };
    }

    /// <summary>
    /// Lists commands, callers, flags, origin classes and trust classes from the public lists, so
    /// updating those lists updates help output too.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtHostTrustStore store)
    {
        return new JsonObject
        {
            ["authoritativeChanged"] = false,
            ["callers"] = ToArray(Callers),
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
            ["localDev"] = false,
            ["originClasses"] = ToArray(OriginClasses),
            ["paths"] = new JsonObject { ["root"] = Prefix },
            ["portalMatrix"] = PortalMatrix,
            ["sameLibrary"] = true,
            ["spawn"] = false,
            ["started"] = false,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["trustClasses"] = ToArray(TrustClasses),
        };
    }

    /// <summary>
    /// The group keyed "cli" comes from DefaultCaller; each entry is a Probe of the matching stored
    /// sub-result.
    /// </summary>
    private static JsonObject ComposeView(TrustEvaluation evaluated)
    {
        return new JsonObject
        {
            ["auth"] = new JsonObject
            {
                ["authorize"] = Probe(evaluated.Authorized),
                ["register"] = Probe(evaluated.Registered),
            },
            [DefaultCaller] = new JsonObject
            {
                ["inspect"] = Probe(evaluated.ThinInspect),
                ["new"] = Probe(evaluated.ThinNew),
                ["profile"] = Probe(evaluated.ThinProfile),
            },
            ["finalize"] = new JsonObject
            {
                ["finalize"] = Probe(evaluated.Finalized),
                ["validate"] = Probe(evaluated.Validated),
            },
            ["index"] = new JsonObject
            {
                ["channel"] = Probe(evaluated.Pointed),
                ["publish"] = Probe(evaluated.Published),
            },
            ["signing"] = new JsonObject
            {
                ["catalog"] = Probe(evaluated.CatalogVerify),
                ["release"] = Probe(evaluated.ReleaseVerify),
            },
        };
    }

    /// <summary>
    /// A sub-result that was never stored is shown as ok=false, exitCode=0 and a null code.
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

    // ------------------------------------------------------------------
    // Shared parsing/result helpers.
    // ------------------------------------------------------------------

    private static readonly Dictionary<string, (string Key, bool Boolean)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true),
        ["--json"] = ("json", true),
        ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true),
        ["--telemetry"] = ("telemetry", true),
        ["--no-telemetry"] = ("noTelemetry", true),
        ["--tampered"] = ("tampered", true),
        ["--unsigned-required"] = ("unsignedRequired", true),
        ["--revoked"] = ("revoked", true),
        ["--incompatible"] = ("incompatible", true),
        ["--local-dev"] = ("localDev", true),
        ["--contract-version"] = ("contractVersion", false),
        ["--id"] = ("id", false),
        ["--project"] = ("project", false),
        ["--package-id"] = ("packageId", false),
        ["--publisher"] = ("publisher", false),
        ["--version"] = ("version", false),
        ["--digest"] = ("digest", false),
        ["--release-id"] = ("releaseId", false),
        ["--channel"] = ("channel", false),
        ["--origin-class"] = ("originClass", false),
        ["--caller"] = ("caller", false),
    };

    /// <summary>
    /// Only these four single-letter boolean flags exist; any other two-character dash token is
    /// rejected as unknown_flag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help",
        ["-j"] = "json",
        ["-q"] = "quiet",
        ["-v"] = "verbose",
    };

    /// <summary>
    /// Must contain every name in Commands, since RenderHelp indexes this map directly.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["explain"] = "Expose safe explanation/provenance without secrets",
        ["help"] = "Show this help",
        ["install"] = "Transactionally install a digest-specific release after verify",
        ["stage"] = "Write a transactional stage that is not authoritative until install",
        ["status"] = "Report install/stage state without mutating",
        ["verify"] = "Verify catalog/release trust before extraction",
    };

    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownCallers = new(Callers, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownOrigins = new(OriginClasses, StringComparer.Ordinal);
    /// <summary>
    /// Only these commands bump MutatingCount and are checked against store.RateLimit.
    /// </summary>
    private static readonly HashSet<string> Mutating = new(new[] { "install", "stage" }, StringComparer.Ordinal);

    /// <summary>
    /// These patterns decide whether an unknown flag or command name is echoed back in a
    /// diagnostic; a non-matching token is reported as null.
    /// </summary>
    private static readonly Regex SafeFlag = new(@"^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeShort = new(@"^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeCommand = new(@"^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Covers drive roots, UNC shares, file URLs, home shortcuts, common Unix roots and any Users
    /// or .dramenex segment, all matched case-insensitively.
    /// </summary>
    private static readonly Regex HostPath = new(
        @"(^[A-Za-z]:[\\/])|(^\\\\)|(^file://)|(^~(/|$))|(^/(home|Users|var|tmp|etc|root|private|opt|usr)(/|$))|([\\/]Users[\\/])|([\\/]\.dramenex[\\/])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Case-insensitive, and "bearer" must be followed by at least one whitespace character to
    /// match.
    /// </summary>
    private static readonly Regex PrivateToken = new(
        @"ntcmd_|github_pat_|bearer\s+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matched as case-sensitive ordinal substrings in ContainsPrivateKeyMaterial; a hit gives
    /// secret_in_cli.
    /// </summary>
    private static readonly string[] PrivateMarkers = new[]
    {
        "BEGIN PRIVATE KEY",
        "BEGIN OPENSSH PRIVATE",
        "BEGIN EC PRIVATE",
        "302e020100300506032b6570",
    };
    /// <summary>
    /// Either prefix anywhere in the text, in any letter case, gives secret_in_cli.
    /// </summary>
    private static readonly Regex SecretMaterial = new(@"sk_live_|sk_test_", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Exit code map: 2 for usage/deny, 3 for an unsupported contract
    // version or storage, 4 for secret/path/token material, 130 for
    // cancelled. Other codes fall back to the shared CLI map.
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0,
        ["unknown_command"] = 2,
        ["unknown_flag"] = 2,
        ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2,
        ["tampered"] = 2,
        ["unsigned_required"] = 2,
        ["revoked"] = 2,
        ["incompatible"] = 2,
        ["expired"] = 2,
        ["not_verified"] = 2,
        ["invalid_origin"] = 2,
        ["rate_limited"] = 2,
        ["unknown_contract_version"] = 3,
        ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4,
        ["private_token_forbidden"] = 4,
        ["cancelled"] = 130,
    };

    /// <summary>
    /// Scans tokens left to right and fails on the first problem. Boolean flags take no value;
    /// value flags take "=value" or the next token. Positionals are collected and then resolved to
    /// at most one command, with an optional leading "host-trust".
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var flags = new FlagState();
        var positionals = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var item = argv[index];
            // Everything after "--" becomes positional without flag handling or ScanText;
            // Execute's ScanValues has already checked every raw token.
            if (item == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (item.StartsWith("--", StringComparison.Ordinal))
            {
                // "--name=value" is split at the first '=', so "--digest=a=b" gives the value
                // "a=b".
                var eq = item.IndexOf('=');
                var name = eq == -1 ? item : item[..eq];
                var value = eq == -1 ? null : item[(eq + 1)..];
                if (!LongFlags.TryGetValue(name, out var spec))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                }
                if (spec.Boolean)
                {
                    // A boolean flag given a value, such as "--json=true", is rejected as
                    // unknown_flag, not treated as a bare switch.
                    if (value is not null)
                    {
                        return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(name) ? name : null);
                    }
                    AssignFlag(ref flags, spec.Key, true, null);
                    continue;
                }
                // Without '=', the next token is consumed as the value, and the index skips past
                // it.
                var candidate = value ?? (index + 1 < argv.Length ? argv[++index] : null);
                // A missing value, or one starting with '-', is invalid_usage; for example
                // "--digest -abc" and "--digest=-x" both fail. An empty "--digest=" passes this
                // check.
                if (candidate is null || candidate.StartsWith('-'))
                {
                    return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals), null);
                }
                // Flag values are scanned again so a sensitive value is reported with the flags
                // pointer.
                var valueFail = ScanText(candidate);
                if (valueFail is not null)
                {
                    return Fail(valueFail, "/flags", flags, CommandFrom(positionals));
                }
                AssignFlag(ref flags, spec.Key, false, candidate);
                continue;
            }
            // Only two-character tokens reach the short-flag table; combined forms like "-jq" fall
            // through to the generic rejection below.
            if (item.StartsWith('-') && item.Length == 2)
            {
                if (!ShortFlags.TryGetValue(item, out var key))
                {
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(item) ? item : null);
                }
                AssignFlag(ref flags, key, true, null);
                continue;
            }
            // Longer single-dash tokens are rejected without echoing the token.
            if (item.StartsWith('-'))
            {
                return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), null);
            }
            var fail = ScanText(item);
            if (fail is not null)
            {
                return Fail(fail, "/argv", flags, CommandFrom(positionals));
            }
            positionals.Add(item);
        }

        // Examples: "verify" gives verify; "host-trust verify" gives verify; "host-trust" alone
        // gives help; "verify extra" or "host-trust verify extra" gives invalid_usage.
        var command = positionals.Count > 0 ? positionals[0] : null;
        if (command == "host-trust")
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
        // An unknown command is echoed only if it matches SafeCommand; for example "Verify" is
        // reported as null because of the capital letter.
        if (command is not null && !KnownCommands.Contains(command))
        {
            return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null);
        }
        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Best-effort command name for parse-failure diagnostics; it skips a leading "host-trust" and
    /// may return a name that is not yet validated.
    /// </summary>
    private static string? CommandFrom(List<string> positionals)
    {
        if (positionals.Count > 0 && positionals[0] == "host-trust")
        {
            return positionals.Count > 1 ? positionals[1] : null;
        }
        return positionals.FirstOrDefault();
    }

    /// <summary>
    /// Repeating a value flag overwrites the earlier value, so `--digest a --digest b` keeps "b";
    /// an unrecognised key is ignored.
    /// </summary>
    private static void AssignFlag(ref FlagState flags, string key, bool boolean, string? value)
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
            case "tampered":
                flags.Tampered = true;
                break;
            case "unsignedRequired":
                flags.UnsignedRequired = true;
                break;
            case "revoked":
                flags.Revoked = true;
                break;
            case "incompatible":
                flags.Incompatible = true;
                break;
            case "localDev":
                flags.LocalDev = true;
                break;
            case "contractVersion":
                flags.ContractVersion = value;
                break;
            case "id":
                flags.Id = value;
                break;
            case "project":
                flags.Project = value;
                break;
            case "packageId":
                flags.PackageId = value;
                break;
            case "publisher":
                flags.Publisher = value;
                break;
            case "version":
                flags.Version = value;
                break;
            case "digest":
                flags.Digest = value;
                break;
            case "releaseId":
                flags.ReleaseId = value;
                break;
            case "channel":
                flags.Channel = value;
                break;
            case "originClass":
                flags.OriginClass = value;
                break;
            case "caller":
                flags.Caller = value;
                break;
        }
    }

    /// <summary>
    /// A mutable struct passed by ref to AssignFlag, so each assignment lands in the parser's copy;
    /// Parsed then carries a snapshot of it.
    /// </summary>
    private struct FlagState
    {
        public bool Help;
        public bool Json;
        public bool Quiet;
        public bool Verbose;
        public bool Telemetry;
        public bool NoTelemetry;
        public bool Tampered;
        public bool UnsignedRequired;
        public bool Revoked;
        public bool Incompatible;
        public bool LocalDev;
        public string? ContractVersion;
        public string? Id;
        public string? Project;
        public string? PackageId;
        public string? Publisher;
        public string? Version;
        public string? Digest;
        public string? ReleaseId;
        public string? Channel;
        public string? OriginClass;
        public string? Caller;
    }

    /// <summary>
    /// Wraps a parse failure; the flags collected so far are returned so Execute can still honour
    /// --json in the denial.
    /// </summary>
    private static Parsed Fail(string code, string pointer, FlagState flags, string? command, string? flag = null)
    {
        return new Parsed(false, code, pointer, flags, command, flag);
    }

    /// <summary>
    /// In JSON mode stdout is the canonical document plus a newline. Otherwise it is the human
    /// line, or nothing under --quiet. The verbose line goes to stderr only in human, non-quiet
    /// mode.
    /// </summary>
    private static DramenexExtCliResult Succeed(DramenexExtHostTrustStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        var canonical = DramenexExtCli.CanonicalJson(document);
        // Reparsing the canonical text and cloning the root gives the result a JsonElement that
        // outlives the disposed JsonDocument.
        using var parsed = JsonDocument.Parse(canonical);
        var cloned = parsed.RootElement.Clone();
        bool jsonMode = flags.Json;
        var stdout = jsonMode ? canonical + "\n" : (flags.Quiet ? "" : humanStdout);
        if (stdout.Length > 0 && !stdout.EndsWith('\n'))
        {
            stdout += "\n";
        }
        var stderr = !jsonMode && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
            : "";
        var result = new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, cloned, jsonMode, null, store.Storage, cloned);
        return Seal(result, store);
    }

    /// <summary>
    /// The diagnostic goes to stdout only in JSON mode and the short code line to stderr only
    /// otherwise; both modes carry the same Json element.
    /// </summary>
    private static DramenexExtCliResult Deny(DramenexExtHostTrustStore store, string code, string pointer, bool jsonMode = false, string? command = null, string? flag = null)
    {
        // Codes missing from both exit maps get exit 1; for example a sub-library code known to
        // neither map.
        int exitCode = ExitCodeFor(code);
        // Only cancellation gets status "cancelled"; every other denial reports "failed".
        var status = code == "cancelled" ? "cancelled" : "failed";
        var errorDoc = new JsonObject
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
            ["extracted"] = false,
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
        };
        var stdout = DramenexExtCli.CanonicalJson(errorDoc);
        var stderr = $"dramenex-ext: {code}\n";
        using var parsed = JsonDocument.Parse(stdout);
        var cloned = parsed.RootElement.Clone();
        var result = new DramenexExtCliResult(false, status, code, exitCode, command, jsonMode ? stdout + "\n" : "", jsonMode ? "" : stderr, cloned, jsonMode, pointer, store.Storage, cloned);
        return Seal(result, store);
    }

    /// <summary>
    /// Flattens stdout, stderr and canonical JSON and checks them with the shared detector and
    /// ScanText. Any finding, whatever its category, replaces the result with a secret_in_cli
    /// denial that carries no command name.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtHostTrustStore store)
    {
        var flat = result.Stdout + "\n" + result.Stderr + "\n" + DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()));
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(flat) || DramenexExtCli.GuestViewExposesSensitiveMaterial(result))
        {
            return Deny(store, "secret_in_cli", "/argv", jsonMode: result.JsonMode);
        }
        var scan = ScanText(flat);
        if (scan is not null)
        {
            return Deny(store, "secret_in_cli", "/argv", jsonMode: result.JsonMode);
        }
        return result;
    }

    /// <summary>
    /// enabled and optIn always carry the same value, the store's current opt-in.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtHostTrustStore store)
    {
        return new JsonObject { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn };
    }

    private static bool ArgvIncludesJson(IEnumerable<string> argv)
    {
        return argv.Any(item => item == "--json" || item == "-j");
    }

    private static string? ScanValues(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var failure = ScanText(value);
            if (failure is not null)
            {
                return failure;
            }
        }
        return null;
    }

    /// <summary>
    /// Checks run in a fixed order (secret, private token, host path, private key), and the first
    /// hit names the code. For example, "ntcmd_x" gives private_token_forbidden even if the text
    /// also looks like a path.
    /// </summary>
    private static string? ScanText(string value)
    {
        if (String.IsNullOrEmpty(value))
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
        // Private key material markers.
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
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal))
        {
            return false;
        }
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (HostPath.IsMatch(value))
        {
            return true;
        }
        if (Regex.IsMatch(value, @"^[A-Za-z]:\\"))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The local map is consulted first, then the shared CLI map, then 1.
    /// </summary>
    private static int ExitCodeFor(string code)
    {
        return ExitCodes.TryGetValue(code, out var value) ? value : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);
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
    /// A null value becomes a JSON null node instead of an absent property, so diagnostics always
    /// carry the key.
    /// </summary>
    private static JsonNode? JsonString(string? value)
    {
        return value is null ? null : JsonValue.Create(value);
    }

    /// <summary>
    /// Returns null unless the element is an object whose property is a JSON string; numbers and
    /// booleans count as missing.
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
    /// Accepts an int32 number or a string that int.TryParse accepts, so both 1 and "1" give 1;
    /// anything else is null.
    /// </summary>
    private static int? IntProperty(JsonElement json, string name)
    {
        if (json.ValueKind != JsonValueKind.Object || !json.TryGetProperty(name, out var value))
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n))
        {
            return n;
        }
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var s))
        {
            return s;
        }
        return null;
    }

    /// <summary>
    /// Only a literal JSON true passes; "true" as a string or a missing property is false.
    /// </summary>
    private static bool BoolTrue(JsonElement json, string name)
    {
        return json.ValueKind == JsonValueKind.Object
            && json.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// A missing key or non-object along the path counts as passing. For example, finalize output
    /// without "validation" gives true, while {"validation":{"archiveSafety":{"ok":false}}} gives
    /// false.
    /// </summary>
    private static bool NestedNotFalse(JsonElement json, params string[] path)
    {
        var current = json;
        foreach (var key in path)
        {
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(key, out current))
            {
                return true;
            }
        }
        return current.ValueKind != JsonValueKind.False;
    }

    /// <summary>
    /// An empty expiry counts as not expired, and an unparseable one as expired. Times without an
    /// offset are taken as UTC, and the expiry must lie strictly after the current time.
    /// </summary>
    private static bool ExpiryOk(string? expiry)
    {
        if (String.IsNullOrEmpty(expiry))
        {
            return true;
        }
        return DateTimeOffset.TryParse(expiry, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var when)
            && when > DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Hashes "ins:" plus TrustSalt plus the canonical payload with SHA-256, giving 64 lowercase
    /// hex characters; the first 32 are kept, so IDs look like "ins_" followed by 32 hex
    /// characters. The same digest, Kind and origin always give the same ID.
    /// </summary>
    private static string MintInstallId(string digest, string originClass)
    {
        var payload = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = digest,
            ["kind"] = Kind,
            ["originClass"] = originClass,
        });
        var raw = SHA256.HashData(Encoding.UTF8.GetBytes("ins:" + TrustSalt + ":" + payload));
        var hex = Convert.ToHexString(raw).ToLowerInvariant();
        return "ins_" + hex[..RateLimit];
    }

    /// <summary>
    /// Built like MintInstallId but with the "stg:" prefix and an added scope field, so the "stg_"
    /// ID never equals the install ID's hex part for the same inputs.
    /// </summary>
    private static string MintStageId(string digest, string originClass)
    {
        var payload = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["digest"] = digest,
            ["kind"] = Kind,
            ["originClass"] = originClass,
            ["scope"] = "stage",
        });
        var raw = SHA256.HashData(Encoding.UTF8.GetBytes("stg:" + TrustSalt + ":" + payload));
        var hex = Convert.ToHexString(raw).ToLowerInvariant();
        return "stg_" + hex[..RateLimit];
    }

    /// <summary>
    /// Part of every ID hash input; changing it changes every minted install and stage ID.
    /// </summary>
    public const string TrustSalt = "dramenex-ext-host-trust-install";
    /// <summary>
    /// Reported as "library" in every document and diagnostic.
    /// </summary>
    public const string Library = "dramenex-ext-host-trust";
}
