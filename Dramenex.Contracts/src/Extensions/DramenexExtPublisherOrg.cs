/*
 * Implements the publisher-org command set of the extension CLI as an in-memory state machine over
 * a DramenexExtPublisherOrgStore. Run and ApplyDocument feed argv into Execute, which checks for
 * leaked material, cancellation, storage, parse errors, contract version, caller and rate limit,
 * in that order, and then dispatches to a per-command handler. Handlers for commands other than
 * help call EnsurePrepared, which runs DramenexExtPublisherAuth and DramenexExtCli once against
 * the store's nested state and caches the outcome. Status also skips it when nothing has been
 * recorded yet. Handlers then set store flags, write canonical JSON files under the dramenex-ext
 * prefix and append to a capped audit log. Every result, success or diagnostic, passes through
 * Seal, which can replace it with a secret_in_cli diagnostic.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

public static class DramenexExtPublisherOrg
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-publisher-org";
    public const string HelpKind = "dramenex-ext-publisher-org-help";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// The three canary constants are matched by ordinal substring in ScanText, in addition to the
    /// regex checks, so each one alone triggers its diagnostic code.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex5501canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex5501private";
    public const string Prefix = "dramenex-ext://publisher-org/";
    public const string DocumentKind = "dramenex-ext-publisher-org";
    public const string DefaultOrg = "org.dev.example";
    public const string DefaultPublisher = "dev.example";
    public const string DefaultCaller = "cli";
    public const string TransferOwner = "org.transferee";
    /// <summary>
    /// Caps how many entries Run keeps in store.Invocations. This is separate from store.RateLimit,
    /// which caps mutating commands in Execute.
    /// </summary>
    public const int RateLimit = 32;
    public const string PortalMatrix = "not-in-this-repo";
    public const string Library = "dramenex-ext-publisher-org";
    private const int NestedRateLimit = 256;

    public static readonly IReadOnlyList<string> Commands = new[]
    {
        "help", "invite", "register", "status", "suspend", "transfer",
    };

    public static readonly IReadOnlyList<string> AllowedFlags = new[]
    {
        "--caller", "--contract-version", "--help", "--id", "--json", "--no-telemetry", "--org", "--owner", "--package-id",
        "--project", "--publisher", "--quiet", "--role", "--telemetry", "--verbose", "--version",
    };

    public static readonly IReadOnlyList<string> Callers = new[] { "batch", "cli", "community", "host", "portal" };
    public static readonly IReadOnlyList<string> Roles = new[] { "package-owner", "reviewer", "signer", "support", "uploader" };

    /// <summary>
    /// Usage errors map to 2, contract and storage mismatches to 3, leaked material to 4, and
    /// cancellation to 130. Codes missing here fall through to DramenexExtCli.ExitCodes in
    /// ExitCodeFor.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0, ["unknown_command"] = 2, ["unknown_flag"] = 2, ["invalid_usage"] = 2, ["quiet_verbose_conflict"] = 2,
        ["rate_limited"] = 2, ["unknown_contract_version"] = 3, ["unsupported_storage"] = 3, ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4, ["private_token_forbidden"] = 4, ["cancelled"] = 130,
    };

    private static readonly HashSet<string> KnownCommands = new(Commands, StringComparer.Ordinal);
    private static readonly HashSet<string> KnownCallers = new(Callers, StringComparer.Ordinal);
    /// <summary>
    /// Only these commands are rate-checked in Execute and counted by Bump. Help and status never
    /// consume the mutating budget.
    /// </summary>
    private static readonly HashSet<string> Mutating = new(new[] { "invite", "register", "suspend", "transfer" }, StringComparer.Ordinal);

    /// <summary>
    /// SafeFlag, SafeShort and SafeCommand decide whether an offending token is echoed back in a
    /// diagnostic. A token that fails its pattern is reported as null instead of verbatim.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeShort = new(@"^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HostPath = new(
        "(?:^[A-Za-z]:[\\\\/])|(?:^\\\\\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\\\/]Users[\\\\/])|(?:[\\\\/]\\.dramenex[\\\\/])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex PrivateToken = new(@"ntcmd_|github_pat_|bearer\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SecretMaterial = new(@"sk_live_|sk_test_", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Literal markers matched with ordinal Contains by ContainsPrivateKeyMaterial. Any hit reports
    /// secret_in_cli.
    /// </summary>
    private static readonly string[] PrivateMarkers = ["BEGIN PRIVATE KEY", "BEGIN OPENSSH PRIVATE", "BEGIN EC PRIVATE", "302e020100300506032b6570"];

    /// <summary>
    /// Maps each accepted long flag to its FlagState field name. Boolean=true means the flag takes
    /// no value and rejects an inline "=value".
    /// </summary>
    private static readonly Dictionary<string, (string Name, bool Boolean)> LongFlags = new(StringComparer.Ordinal)
    {
        ["--help"] = ("help", true), ["--json"] = ("json", true), ["--quiet"] = ("quiet", true),
        ["--verbose"] = ("verbose", true), ["--telemetry"] = ("telemetry", true), ["--no-telemetry"] = ("noTelemetry", true),
        ["--contract-version"] = ("contractVersion", false), ["--id"] = ("id", false), ["--project"] = ("project", false),
        ["--package-id"] = ("packageId", false), ["--publisher"] = ("publisher", false), ["--owner"] = ("owner", false),
        ["--org"] = ("org", false), ["--role"] = ("role", false), ["--caller"] = ("caller", false), ["--version"] = ("version", false),
    };

    private static readonly Dictionary<string, string> ShortFlags = new(StringComparer.Ordinal)
    {
        ["-h"] = "help", ["-j"] = "json", ["-q"] = "quiet", ["-v"] = "verbose",
    };

    /// <summary>
    /// Keys must cover every entry of Commands, because RenderHelp indexes this dictionary for each
    /// command name.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp = new(StringComparer.Ordinal)
    {
        ["help"] = "Show this help",
        ["invite"] = "Invite a least-privilege member or service identity",
        ["register"] = "Register a publisher organization with separated roles",
        ["status"] = "Report org, transfer and suspend state without production mutation",
        ["suspend"] = "Suspend an organization while retaining immutable audit",
        ["transfer"] = "Transfer ownership explicitly, multi-party, without rewriting provenance",
    };

    /// <summary>
    /// Holds the results of the auth and thin-CLI sequence run by EnsurePrepared. Result is only
    /// set on failure, where it carries the diagnostic to return instead of continuing.
    /// </summary>
    public sealed class PublisherOrgPrepared
    {
        public bool Ok { get; set; }
        public DramenexExtCliResult Result { get; set; } = default!;
        public DramenexExtCliResult Authorized { get; set; } = default!;
        public DramenexExtCliResult Registered { get; set; } = default!;
        public DramenexExtCliResult Reserved { get; set; } = default!;
        public DramenexExtCliResult Revoked { get; set; } = default!;
        public DramenexExtCliResult ThinInspect { get; set; } = default!;
        public DramenexExtCliResult ThinNew { get; set; } = default!;
        public DramenexExtCliResult ThinProfile { get; set; } = default!;
        public DramenexExtCliResult Transferred { get; set; } = default!;
    }

    /// <summary>
    /// Starts as default (all false or null) in ParseArgv and is filled through AssignFlag by ref.
    /// A value flag given twice keeps its last value.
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
        public string? Id;
        public string? Project;
        public string? PackageId;
        public string? Publisher;
        public string? Owner;
        public string? Org;
        public string? Role;
        public string? Caller;
        public string? Version;
    }

    public static DramenexExtPublisherOrgStore CreateStore(string? storage = null) => new(storage);
    public static string PublisherOrgRoot(string relative = "") => Prefix + relative.TrimStart('/');

    public static string RenderHelp()
    {
        // Each command name is padded to 12 characters so the descriptions line up in one column.
        var rows = string.Join('\n', Commands.Select(name => "  " + name.PadRight(12) + CommandHelp[name]));
        return string.Join('\n', new[]
        {
            "dramenex-ext publisher-org - publisher organizations, teams and ownership transfer", "",
            "Usage:", "  dramenex-ext publisher-org <command> [options]", "  dramenex-ext register --json", "  dramenex-ext invite --json",
            "  dramenex-ext transfer --json", "  dramenex-ext suspend --json", "  dramenex-ext status --json", "",
            "Commands:", rows, "",
            "Stale personal credentials cannot silently control an organization.",
            "Transfers are explicit and multi-party and do not rewrite provenance.",
            "liveHttp=false. productionMutation=false. portal=not-in-this-repo. No deployment.",
            "40-01 new/inspect/profile stay unknown_command.", "",
        });
    }

    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null)
        => Run(CreateStore(storage), argv, cancelled, contractVersion);

    /// <summary>
    /// Null argv items become empty strings before Execute. Each call appends a tuple to
    /// store.Invocations, and once the list exceeds 32 entries the oldest is dropped, so it holds
    /// at most the 32 most recent runs.
    /// </summary>
    public static DramenexExtCliResult Run(DramenexExtPublisherOrgStore store, IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
    {
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        if (store.Invocations.Count > RateLimit) store.Invocations.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Runs a fixture document against a store (a fresh one if none is given) and lists which
    /// expected fields differ from the actual result. Converged is true only when that list is
    /// empty. Fields absent from "expected" are not compared.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Diverged, bool Converged) EvaluateFixture(
        JsonElement document,
        DramenexExtPublisherOrgStore? store = null)
    {
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var diverged = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var okElement) && result.Ok != okElement.GetBoolean()) diverged.Add("ok");
            if (expected.TryGetProperty("code", out var code) && result.Code != (code.ValueKind == JsonValueKind.Null ? null : code.GetString())) diverged.Add("code");
            if (expected.TryGetProperty("exitCode", out var exitCode) && result.ExitCode != exitCode.GetInt32()) diverged.Add("exitCode");
            if (expected.TryGetProperty("command", out var command) && result.Command != command.GetString()) diverged.Add("command");
            if (expected.TryGetProperty("status", out var status) && result.Status != status.GetString()) diverged.Add("status");
            // JSON is compared after canonicalizing both sides, so key order and formatting do not
            // count as a difference. sameJson is false whenever "expected" has no json entry.
            var sameJson = expected.TryGetProperty("json", out var jsonElement) && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())) == DramenexExtCli.CanonicalJson(JsonNode.Parse(jsonElement.GetRawText()));
            if (expected.TryGetProperty("json", out jsonElement) && !sameJson) diverged.Add("json");
            // Stdout only counts as diverged when the JSON did not match. With matching JSON, the
            // stdout text is not checked at all.
            if (expected.TryGetProperty("stdout", out var stdout) && result.Stdout != stdout.GetString() && !sameJson) diverged.Add("stdout");
        }
        return (result, diverged, diverged.Count == 0);
    }

    /// <summary>Apply a persisted [commands] fixture document to one store timeline.</summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtPublisherOrgStore store)
    {
        // A "commands" array is replayed in order on the same store, so state from earlier items
        // carries into later ones and only the last result is returned. An empty array yields an
        // invalid_usage diagnostic built by Deny directly, which Run therefore does not log.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var item in commands.EnumerateArray()) last = ApplyDocument(item, store);
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }

        // Seed data is applied before this document's argv runs. Files overwrite existing entries
        // by key, and rateLimit replaces store.RateLimit for all later mutating commands.
        if (document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("seed", out var seed)
            && seed.ValueKind == JsonValueKind.Object)
        {
            if (seed.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
                foreach (var item in files.EnumerateObject()) store.Files[item.Name] = item.Value.GetString() ?? "";
            if (seed.TryGetProperty("rateLimit", out var rateLimit) && rateLimit.ValueKind == JsonValueKind.Number) store.RateLimit = rateLimit.GetInt32();
        }

        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var item in a.EnumerateArray()) argv.Add(item.GetString() ?? "");
        var cancelled = document.ValueKind == JsonValueKind.Object
            && document.TryGetProperty("cancelled", out var c)
            && c.ValueKind == JsonValueKind.True;
        object? contractVersion = null;
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var cv))
        {
            // Numbers are passed as int and anything else through GetString. Execute then accepts
            // either form when it equals ContractVersion.
            contractVersion = cv.ValueKind == JsonValueKind.Number ? cv.GetInt32() : cv.GetString();
        }
        return Run(store, argv, cancelled, contractVersion);
    }

    private static DramenexExtCliResult Execute(DramenexExtPublisherOrgStore store, string[] argv, bool cancelled, object? contractVersion)
    {
        // The scan runs over the raw argv before parsing, so values after "--" and otherwise
        // malformed input are still checked. JSON mode is guessed from the raw tokens because no
        // flags have been parsed yet.
        var argvLeak = ScanValues(argv);
        if (argvLeak is not null) return Deny(store, argvLeak, "/argv", ArgvIncludesJson(argv));
        if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        var parsed = ParseArgv(argv);
        if (!parsed.Ok) return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);
        var flags = parsed.FlagState;
        if (flags.Quiet && flags.Verbose) return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);
        // Telemetry is applied before no-telemetry, so passing both leaves the store opted out.
        // The choice persists on the store for later runs.
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) store.TelemetryOptIn = false;

        // The --contract-version flag overrides the caller-supplied value. For example, "1", "01"
        // and the int 1 pass, while "2" or "v1" give unknown_contract_version. A null version
        // skips the check.
        var version = flags.ContractVersion ?? contractVersion;
        if (version is not null && !(version is int i && i == ContractVersion) && !(int.TryParse(version.ToString(), out var parsedVersion) && parsedVersion == ContractVersion))
            return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        if (!string.IsNullOrEmpty(flags.Caller) && !KnownCallers.Contains(flags.Caller))
            return Deny(store, "invalid_usage", "/caller", flags.Json, parsed.Command);

        // No positional argument means help, and --help wins over any named command.
        var command = parsed.Command ?? "help";
        if (flags.Help || command == "help")
            return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        // With the default seed, MutatingCount is compared to store.RateLimit. Once the count
        // reaches the limit, every further invite, register, suspend or transfer is denied before
        // its handler runs.
        if (Mutating.Contains(command) && store.MutatingCount >= store.RateLimit)
            return Deny(store, "rate_limited", "/rate", flags.Json, command);

        return command switch
        {
            "register" => RunRegister(store, flags),
            "invite" => RunInvite(store, flags),
            "transfer" => RunTransfer(store, flags),
            "suspend" => RunSuspend(store, flags),
            "status" => RunStatus(store, flags),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, command),
        };
    }

    private static DramenexExtCliResult RunRegister(DramenexExtPublisherOrgStore store, FlagState flags)
    {
        // Each mutating handler follows the same order. Preparation comes first and returns its
        // diagnostic on failure. Then come the state flag, the org tree file, the mutation
        // counter, the audit entry and finally the success result. Nothing is recorded when
        // preparation fails.
        var prepared = EnsurePrepared(store, flags, "register");
        if (!prepared.Ok) return prepared.Result;
        store.Registered = true;
        // Without --org, the org id falls back to DefaultOrg. A later register overwrites the
        // previous id.
        store.OrgId = flags.Org ?? DefaultOrg;
        WriteOrgTree(store, "register");
        Bump(store, "register");
        RecordAudit(store, new JsonObject { ["command"] = "register", ["orgId"] = store.OrgId, ["staleCredentialControls"] = false });
        return Succeed(store, flags, RegisterDocument(store, prepared), "dramenex-ext publisher-org: register " + store.OrgId + " staleCredentialControls=false liveHttp=false\n", "register");
    }

    private static DramenexExtCliResult RunInvite(DramenexExtPublisherOrgStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "invite");
        if (!prepared.Ok) return prepared.Result;
        store.Invited = true;
        WriteOrgTree(store, "invite");
        Bump(store, "invite");
        RecordAudit(store, new JsonObject { ["command"] = "invite", ["leastPrivilege"] = true, ["serviceIdentity"] = true });
        return Succeed(store, flags, InviteDocument(store, prepared), "dramenex-ext publisher-org: invite leastPrivilege=true serviceIdentity=true liveHttp=false\n", "invite");
    }

    private static DramenexExtCliResult RunTransfer(DramenexExtPublisherOrgStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "transfer");
        if (!prepared.Ok) return prepared.Result;
        store.Transferred = true;
        // The owner comes from --owner or TransferOwner. EnsurePrepared passed the same value to
        // the auth transfer only if preparation had not already been cached.
        store.Owner = flags.Owner ?? TransferOwner;
        WriteOrgTree(store, "transfer");
        Bump(store, "transfer");
        RecordAudit(store, new JsonObject { ["command"] = "transfer", ["explicit"] = true, ["multiParty"] = true, ["owner"] = store.Owner, ["provenanceRewritten"] = false });
        return Succeed(store, flags, TransferDocument(store, prepared), "dramenex-ext publisher-org: transfer owner=" + store.Owner + " explicit=true multiParty=true provenanceRewritten=false\n", "transfer");
    }

    private static DramenexExtCliResult RunSuspend(DramenexExtPublisherOrgStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "suspend");
        if (!prepared.Ok) return prepared.Result;
        store.Suspended = true;
        WriteOrgTree(store, "suspend");
        Bump(store, "suspend");
        RecordAudit(store, new JsonObject { ["command"] = "suspend", ["auditRetained"] = true, ["recovery"] = true });
        return Succeed(store, flags, SuspendDocument(store, prepared), "dramenex-ext publisher-org: suspend auditRetained=true recovery=true liveHttp=false\n", "suspend");
    }

    private static DramenexExtCliResult RunStatus(DramenexExtPublisherOrgStore store, FlagState flags)
    {
        // Status reuses a cached preparation and only runs EnsurePrepared when some org state is
        // already recorded. On an untouched store it uses an empty successful preparation, so
        // every compose probe reports ok=false with null code and exitCode.
        PublisherOrgPrepared prepared;
        if (store.Prepared is not null) prepared = store.Prepared;
        else if (store.Registered || store.Transferred || store.Suspended)
        {
            prepared = EnsurePrepared(store, flags, "status");
            if (!prepared.Ok) return prepared.Result;
        }
        else
        {
            prepared = new PublisherOrgPrepared { Ok = true };
        }
        // Status writes its own tree file and audit entry but does not call Bump, so it never
        // counts toward the rate limit.
        WriteOrgTree(store, "status");
        RecordAudit(store, new JsonObject { ["command"] = "status", ["productionMutation"] = false });
        return Succeed(store, flags, StatusDocument(store, prepared), $"dramenex-ext publisher-org: status register={store.Registered} transfer={store.Transferred} suspend={store.Suspended} productionMutation=false\n", "status");
    }

    private static PublisherOrgPrepared EnsurePrepared(DramenexExtPublisherOrgStore store, FlagState flags, string command)
    {
        // The first successful preparation is cached on the store and reused by every later
        // command, including its --owner value. A failed attempt is not cached, so the next
        // command retries from the auth register step.
        if (store.Prepared is not null) return store.Prepared;

        // The auth steps run in a fixed order (register, authorize, reserve, transfer, revoke) on
        // the shared store.Auth state. The first one that fails stops the sequence.
        var registered = DramenexExtPublisherAuth.Run(store.Auth, new[] { "--json", "register" });
        if (!registered.Ok) return FailPrepare(store, registered, "/auth/register", flags, command);

        var authorized = DramenexExtPublisherAuth.Run(store.Auth, new[] { "--json", "authorize" });
        if (!authorized.Ok) return FailPrepare(store, authorized, "/auth/authorize", flags, command);

        var reserved = DramenexExtPublisherAuth.Run(store.Auth, new[] { "--json", "reserve" });
        if (!reserved.Ok) return FailPrepare(store, reserved, "/auth/reserve", flags, command);

        var transferred = DramenexExtPublisherAuth.Run(store.Auth, new[] { "--json", "transfer", "--owner", flags.Owner ?? TransferOwner });
        if (!transferred.Ok) return FailPrepare(store, transferred, "/auth/transfer", flags, command);

        var revoked = DramenexExtPublisherAuth.Run(store.Auth, new[] { "--json", "revoke" });
        if (!revoked.Ok) return FailPrepare(store, revoked, "/auth/revoke", flags, command);

        // The thin CLI commands run without any check on their outcome. Their results only feed
        // the compose view of later documents.
        var thinNew = DramenexExtCli.Run(store.Cli, new[] { "new" });
        var thinInspect = DramenexExtCli.Run(store.Cli, new[] { "inspect" });
        var thinProfile = DramenexExtCli.Run(store.Cli, new[] { "profile" });

        store.Prepared = new PublisherOrgPrepared
        {
            Ok = true, Authorized = authorized, Registered = registered, Reserved = reserved,
            Transferred = transferred, Revoked = revoked, ThinNew = thinNew, ThinInspect = thinInspect, ThinProfile = thinProfile,
        };
        return store.Prepared;
    }

    private static PublisherOrgPrepared FailPrepare(DramenexExtPublisherOrgStore store, DramenexExtCliResult result, string pointer, FlagState flags, string command)
        => new()
        {
            Ok = false,
            Result = Deny(store, result.Code ?? "invalid_usage", result.Pointer ?? pointer, flags.Json, command),
        };

    private static void Bump(DramenexExtPublisherOrgStore store, string command)
    {
        if (Mutating.Contains(command)) store.MutatingCount++;
    }

    private static void RecordAudit(DramenexExtPublisherOrgStore store, JsonObject eventNode)
    {
        // Every audit event is stamped with these false markers before it is stored, whatever the
        // caller put in the node.
        eventNode["deployment"] = false;
        eventNode["liveHttp"] = false;
        eventNode["productionMutation"] = false;
        store.Audit.Add(eventNode);
        // The audit list keeps at most 64 events and drops the oldest first. audit.json is
        // rewritten in full from the remaining list on every call.
        if (store.Audit.Count > 64) store.Audit.RemoveAt(0);
        store.Files[PublisherOrgRoot("audit.json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["events"] = CloneArray(store.Audit), ["immutable"] = true, ["retained"] = true,
            ["productionMutation"] = false, ["liveHttp"] = false,
        }) + "\n";
    }

    private static void WriteOrgTree(DramenexExtPublisherOrgStore store, string command)
    {
        store.Files[PublisherOrgRoot(command + ".json")] = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["command"] = command, ["orgId"] = store.OrgId, ["staleCredentialControls"] = false,
            ["auditRetained"] = true, ["productionMutation"] = false, ["liveHttp"] = false,
        }) + "\n";
    }

    /// <summary>
    /// Fields shared by every successful command document. Each per-command builder adds its own
    /// keys on top, and exitCode is fixed at 0 since only successes use this.
    /// </summary>
    private static JsonObject CommonDocument(DramenexExtPublisherOrgStore store, PublisherOrgPrepared prepared, string command)
    {
        return new JsonObject
        {
            ["caller"] = DefaultCaller, ["command"] = command, ["compose"] = ComposeView(prepared), ["contract"] = Contract,
            ["contractVersion"] = ContractVersion, ["deployment"] = false, ["documentKind"] = DocumentKind,
            ["executedGuest"] = false, ["exitCode"] = 0, ["kind"] = Kind, ["library"] = Library, ["liveHttp"] = false,
            ["ok"] = true, ["orgId"] = store.OrgId, ["portalMatrix"] = PortalMatrix, ["productionMutation"] = false,
            ["sameLibrary"] = true, ["spawn"] = false, ["started"] = false, ["status"] = "ok", ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store), ["tree"] = Prefix,
        };
    }

    private static JsonObject RegisterDocument(DramenexExtPublisherOrgStore store, PublisherOrgPrepared prepared)
    {
        var document = CommonDocument(store, prepared, "register");
        document["mfa"] = new JsonObject { ["required"] = true, ["policyHook"] = true };
        document["paths"] = new JsonObject { ["register"] = PublisherOrgRoot("register.json"), ["root"] = Prefix };
        document["roles"] = ToArray(Roles);
        document["staleCredentialControls"] = false;
        return document;
    }

    private static JsonObject InviteDocument(DramenexExtPublisherOrgStore store, PublisherOrgPrepared prepared)
    {
        var document = CommonDocument(store, prepared, "invite");
        document["leastPrivilege"] = true;
        document["paths"] = new JsonObject { ["invite"] = PublisherOrgRoot("invite.json"), ["root"] = Prefix };
        document["serviceIdentity"] = true;
        return document;
    }

    private static JsonObject TransferDocument(DramenexExtPublisherOrgStore store, PublisherOrgPrepared prepared)
    {
        var document = CommonDocument(store, prepared, "transfer");
        document["explicit"] = true;
        document["multiParty"] = true;
        document["owner"] = store.Owner;
        document["paths"] = new JsonObject { ["root"] = Prefix, ["transfer"] = PublisherOrgRoot("transfer.json") };
        document["provenanceRewritten"] = false;
        return document;
    }

    private static JsonObject SuspendDocument(DramenexExtPublisherOrgStore store, PublisherOrgPrepared prepared)
    {
        var document = CommonDocument(store, prepared, "suspend");
        document["auditRetained"] = true;
        document["paths"] = new JsonObject { ["root"] = Prefix, ["suspend"] = PublisherOrgRoot("suspend.json") };
        document["recovery"] = true;
        document["suspended"] = true;
        return document;
    }

    private static JsonObject StatusDocument(DramenexExtPublisherOrgStore store, PublisherOrgPrepared prepared)
    {
        var document = CommonDocument(store, prepared, "status");
        document["invite"] = new JsonObject { ["recorded"] = store.Invited };
        document["paths"] = new JsonObject { ["root"] = Prefix, ["status"] = PublisherOrgRoot("status.json") };
        document["register"] = new JsonObject { ["recorded"] = store.Registered, ["staleCredentialControls"] = false };
        document["suspend"] = new JsonObject { ["auditRetained"] = true, ["recorded"] = store.Suspended };
        document["transfer"] = new JsonObject { ["explicit"] = true, ["multiParty"] = true, ["provenanceRewritten"] = false, ["recorded"] = store.Transferred };
        return document;
    }

    private static JsonObject HelpDocument(DramenexExtPublisherOrgStore store)
    {
        return new JsonObject
        {
            ["callers"] = ToArray(Callers), ["command"] = "help", ["commands"] = ToArray(Commands), ["contract"] = Contract,
            ["contractVersion"] = ContractVersion, ["deployment"] = false, ["documentKind"] = HelpKind, ["exitCode"] = 0,
            ["flags"] = ToArray(AllowedFlags), ["kind"] = Kind, ["library"] = Library, ["liveHttp"] = false, ["ok"] = true,
            ["paths"] = new JsonObject { ["root"] = Prefix }, ["portalMatrix"] = PortalMatrix, ["productionMutation"] = false,
            ["roles"] = ToArray(Roles), ["sameLibrary"] = true, ["spawn"] = false, ["started"] = false, ["status"] = "ok",
            ["storage"] = Storage, ["telemetry"] = TelemetryView(store),
        };
    }

    /// <summary>
    /// Summarizes the nested results under "auth" and under the DefaultCaller key ("cli"). A null
    /// preparation or missing result yields a probe with ok=false.
    /// </summary>
    private static JsonObject ComposeView(PublisherOrgPrepared? prepared)
    {
        return new JsonObject
        {
            ["auth"] = new JsonObject
            {
                ["authorize"] = Probe(prepared?.Authorized), ["register"] = Probe(prepared?.Registered),
                ["reserve"] = Probe(prepared?.Reserved), ["revoke"] = Probe(prepared?.Revoked), ["transfer"] = Probe(prepared?.Transferred),
            },
            [DefaultCaller] = new JsonObject
            {
                ["inspect"] = Probe(prepared?.ThinInspect), ["new"] = Probe(prepared?.ThinNew), ["profile"] = Probe(prepared?.ThinProfile),
            },
        };
    }

    /// <summary>
    /// Ok is true only when the result exists and reports Ok. A missing result gives JSON nulls for
    /// both code and exitCode.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult? result) => new()
    {
        ["code"] = JsonString(result?.Code), ["exitCode"] = result is null ? null : JsonValue.Create(result.ExitCode), ["ok"] = result?.Ok == true,
    };

    private static Parsed ParseArgv(string[] argv)
    {
        var flags = default(FlagState);
        var positionals = new List<string>();
        for (var index = 0; index < argv.Length; index++)
        {
            var arg = argv[index];
            // Everything after "--" becomes positional without scanning here. Execute has already
            // scanned the whole argv.
            if (arg == "--") { positionals.AddRange(argv.Skip(index + 1)); break; }
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                var separator = arg.IndexOf('=');
                var key = separator == -1 ? arg : arg[..separator];
                var inline = separator == -1 ? null : arg[(separator + 1)..];
                if (!LongFlags.TryGetValue(key, out var definition))
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(key) ? key : null);
                if (definition.Boolean)
                {
                    // A boolean flag with an inline value, for example "--json=true", is rejected
                    // as unknown_flag rather than interpreted.
                    if (inline is not null) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(key) ? key : null);
                    AssignFlag(ref flags, definition.Name, true, null);
                    continue;
                }
                // A value flag takes its inline value, or else consumes the next token, which
                // advances index. A missing value or one starting with '-' (such as "--org --json"
                // or "--org -5") is invalid_usage.
                var value = inline ?? (index + 1 < argv.Length ? argv[++index] : null);
                if (value is null || value.StartsWith('-')) return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals));
                var leak = ScanText(value);
                if (leak is not null) return Fail(leak, "/flags", flags, CommandFrom(positionals));
                AssignFlag(ref flags, definition.Name, false, value);
                continue;
            }
            // Exactly two characters means a short flag. Longer single-dash tokens such as "-jq"
            // and a bare "-" fall through to the unknown_flag branch below.
            if (arg.StartsWith('-') && arg.Length == 2)
            {
                if (!ShortFlags.TryGetValue(arg, out var mapped))
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(arg) ? arg : null);
                AssignFlag(ref flags, mapped, true, null);
                continue;
            }
            if (arg.StartsWith('-')) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals));
            var positionalLeak = ScanText(arg);
            if (positionalLeak is not null) return Fail(positionalLeak, "/argv", flags, CommandFrom(positionals));
            positionals.Add(arg);
        }

        string? command = positionals.Count > 0 ? positionals[0] : null;
        // "publisher-org" acts as a namespace prefix that allows one more positional. For example,
        // "publisher-org invite" gives invite and "publisher-org" alone gives help. Without the
        // prefix, only one positional is accepted.
        if (command == "publisher-org")
        {
            if (positionals.Count > 2) return Fail("invalid_usage", "/argv", flags, command);
            command = positionals.Count > 1 ? positionals[1] : "help";
        }
        else if (positionals.Count > 1) return Fail("invalid_usage", "/argv", flags, command);

        // A null command passes here and becomes help in Execute. Unknown names are echoed only
        // when they look like a plain command word.
        if (command is not null && !KnownCommands.Contains(command)) return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null);
        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Reports the command seen so far for diagnostics raised mid-parse. The "publisher-org" prefix
    /// is skipped the same way as in the final resolution.
    /// </summary>
    private static string? CommandFrom(List<string> positionals)
    {
        if (positionals.Count > 0 && positionals[0] == "publisher-org")
            return positionals.Count > 1 ? positionals[1] : null;
        return positionals.FirstOrDefault();
    }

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
            case "contractVersion": flags.ContractVersion = value; break;
            case "id": flags.Id = value; break;
            case "project": flags.Project = value; break;
            case "packageId": flags.PackageId = value; break;
            case "publisher": flags.Publisher = value; break;
            case "owner": flags.Owner = value; break;
            case "org": flags.Org = value; break;
            case "role": flags.Role = value; break;
            case "caller": flags.Caller = value; break;
            case "version": flags.Version = value; break;
        }
    }

    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState FlagState,
        string? Command,
        string? Flag);

    private static Parsed Fail(string code, string pointer, FlagState flags, string? command, string? flag = null) => new(false, code, pointer, flags, command, flag);

    /// <summary>
    /// The document is canonicalized, parsed and cloned so the returned JsonElement stays valid
    /// after the JsonDocument is disposed.
    /// </summary>
    private static DramenexExtCliResult Succeed(DramenexExtPublisherOrgStore store, FlagState flags, JsonObject document, string humanStdout, string command)
    {
        var canonical = DramenexExtCli.CanonicalJson(document);
        using var jsonDocument = JsonDocument.Parse(canonical);
        var json = jsonDocument.RootElement.Clone();
        var jsonMode = flags.Json;
        // JSON mode always prints the canonical document. Otherwise quiet suppresses stdout and
        // the human text is printed. A non-empty stdout is forced to end with a newline.
        var stdout = jsonMode ? canonical + "\n" : (flags.Quiet ? "" : humanStdout);
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        // The verbose line goes to stderr only outside JSON and quiet modes. Quiet together with
        // verbose never reaches here because Execute denies that pair.
        var stderr = !jsonMode && !flags.Quiet && flags.Verbose ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n" : "";
        return Seal(new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, json, jsonMode, null, store.Storage, Guest: json), store);
    }

    private static DramenexExtCliResult Deny(DramenexExtPublisherOrgStore store, string code, string pointer, bool jsonMode, string? command = null, string? flag = null)
    {
        var exitCode = ExitCodeFor(code);
        // Only "cancelled" gets its own status; every other code reports "failed". In JSON mode
        // the diagnostic goes to stdout, otherwise a one-line "dramenex-ext: code" goes to stderr.
        var status = code == "cancelled" ? "cancelled" : "failed";
        var canonical = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["bytesMutated"] = false, ["code"] = code, ["command"] = JsonString(command), ["contract"] = Contract,
            ["contractVersion"] = ContractVersion, ["deployment"] = false, ["documentKind"] = "dramenex-ext-diagnostic",
            ["executedGuest"] = false, ["exitCode"] = exitCode, ["flag"] = JsonString(flag), ["library"] = Library,
            ["liveHttp"] = false, ["ok"] = false, ["pointer"] = pointer, ["portalMatrix"] = PortalMatrix,
            ["productionMutation"] = false, ["sameLibrary"] = true, ["spawn"] = false, ["started"] = false,
            ["status"] = status, ["storage"] = Storage, ["telemetry"] = TelemetryView(store),
        });
        using var document = JsonDocument.Parse(canonical);
        var json = document.RootElement.Clone();
        return Seal(new DramenexExtCliResult(
            false, status, code, exitCode, command,
            jsonMode ? canonical + "\n" : "",
            jsonMode ? "" : "dramenex-ext: " + code + "\n",
            json, jsonMode, pointer, store.Storage, Guest: json), store);
    }

    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtPublisherOrgStore store)
    {
        // Stdout, stderr and the canonical JSON are checked together, both through
        // DramenexExtCli's guest-view checks and through this file's ScanText. A hit replaces the
        // whole result with a secret_in_cli diagnostic that carries no command and points at
        // /argv.
        var serialized = result.Stdout + "\n" + result.Stderr + "\n" + DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText()));
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(serialized)
            || DramenexExtCli.GuestViewExposesSensitiveMaterial(result)
            || ScanText(serialized) is not null)
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        return result;
    }

    /// <summary>
    /// The enabled and optIn fields always mirror the same store flag.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtPublisherOrgStore store) => new()
    {
        ["enabled"] = store.TelemetryOptIn,
        ["optIn"] = store.TelemetryOptIn,
    };

    /// <summary>
    /// Only exact "--json" or "-j" tokens count, so "--json=1" does not switch pre-parse
    /// diagnostics to JSON.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Any(item => item is "--json" or "-j");

    /// <summary>
    /// Returns the code for the first value that trips ScanText, in input order, or null when none
    /// does.
    /// </summary>
    private static string? ScanValues(IEnumerable<string>? values)
    {
        if (values is null) return null;
        foreach (var value in values)
        {
            var leak = ScanText(value);
            if (leak is not null) return leak;
        }
        return null;
    }

    /// <summary>
    /// Checks run in a fixed order and the first hit wins. For example, "bearer sk_live_x" reports
    /// secret_in_cli, not private_token_forbidden, because secret material is checked first. Empty
    /// and null values never match.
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

    private static bool ContainsPrivateKeyMaterial(string value)
        => PrivateMarkers.Any(marker => value.Contains(marker, StringComparison.Ordinal));

    private static bool LooksLikeHostPath(string value)
    {
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return false;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    /// <summary>
    /// The local table wins, then DramenexExtCli.ExitCodes, and a code found in neither gives 1.
    /// For example, "rate_limited" gives 2 here.
    /// </summary>
    private static int ExitCodeFor(string code) => ExitCodes.TryGetValue(code, out var exit) ? exit : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);
    private static JsonArray ToArray(IEnumerable<string> values) { var array = new JsonArray(); foreach (var item in values) array.Add(item); return array; }
    private static JsonArray CloneArray(IEnumerable<JsonObject> values) { var array = new JsonArray(); foreach (var item in values) array.Add(JsonNode.Parse(item.ToJsonString())); return array; }
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// Sets the same limit on this store and on its nested auth store, so a long fixture timeline
    /// is not stopped by either one. The default is 256.
    /// </summary>
    internal static void RaiseNestedRateLimits(DramenexExtPublisherOrgStore store, int limit = NestedRateLimit)
    {
        store.RateLimit = limit;
        store.Auth.RateLimit = limit;
    }
}
