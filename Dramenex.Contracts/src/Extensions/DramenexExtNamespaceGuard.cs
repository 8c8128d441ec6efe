namespace Dramenex.Contracts.Extensions;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/*
 * dramenex-ext-namespace-guard is the in-process command library for
 * namespace/domain verification and anti-squatting.
 *
 * It composes the publisher-org and CLI command libraries over brokered
 * in-memory storage; no live HTTP and no production mutation.
 */

public static class DramenexExtNamespaceGuard
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-namespace-guard";
    public const string HelpKind = "dramenex-ext-namespace-guard-help";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// ScanText rejects any argument, flag value or output containing one of these three canary
    /// strings, matched by exact ordinal comparison, in addition to the broader regexes below.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex5502canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";
    public const string PrivateTokenCanary = "ntcmd_dramenex5502private";

    /// <summary>
    /// Root of the guest-addressable tree. Every key written to store.Files by this class is built
    /// from it through NamespaceGuardRoot.
    /// </summary>
    public const string Prefix = "dramenex-ext://namespace-guard/";
    public const string DocumentKind = "dramenex-ext-namespace-guard";
    public const string DefaultOrg = "org.dev.example";
    public const string DefaultPublisher = "dev.example";
    public const string DefaultCaller = "cli";
    public const string DefaultName = "org.dramenex.namespace";
    /// <summary>
    /// Caps the store's Invocations history: once it exceeds this count, the oldest entry is
    /// dropped. It is not the mutating-command limit, which comes from store.RateLimit.
    /// </summary>
    public const int RateLimit = 32;
    public const string PortalMatrix = "not-in-this-repo";
    public const string Library = "dramenex-ext-namespace-guard";
    /// <summary>
    /// Default used by RaiseNestedRateLimits when no limit is passed.
    /// </summary>
    private const int NestedRateLimit = 256;

    /// <summary>
    /// Order here sets the row order in RenderHelp and the order of the "commands" array in the
    /// help document. Every entry needs a CommandHelp entry, or RenderHelp throws.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[]
    {
        "help", "reserve", "verify", "dispute", "tombstone", "status",
    };

    /// <summary>
    /// Only reported in the help document. Parsing accepts or rejects flags through LongFlags and
    /// ShortFlags, so a new flag must be added there as well.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFlags = new[]
    {
        "--brand", "--caller", "--contract-version", "--domain", "--help",
        "--id", "--json", "--name", "--no-telemetry", "--org",
        "--package-id", "--project", "--publisher", "--quiet", "--telemetry",
        "--verbose", "--version",
    };

    /// <summary>
    /// Accepted values for --caller. Any other non-empty value is denied as invalid_usage at
    /// /caller.
    /// </summary>
    public static readonly IReadOnlyList<string> Callers = new[] { "batch", "cli", "community", "host", "portal" };
    /// <summary>
    /// Only echoed in documents. RunReserve does not consult this list when deciding collisions.
    /// </summary>
    public static readonly IReadOnlyList<string> ReservedNamespaces = new[] { "dramenex", "org.dramenex" };

    /// <summary>
    /// Exit code 2 covers usage errors, 3 covers contract or storage mismatches, 4 covers sensitive
    /// input and 130 covers cancellation. A code missing here falls through to
    /// DramenexExtCli.ExitCodes and then to 1 in ExitCodeFor.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["ok"] = 0,
            ["unknown_command"] = 2,
            ["unknown_flag"] = 2,
            ["invalid_usage"] = 2,
            ["quiet_verbose_conflict"] = 2,
            ["confusable_collision"] = 2,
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
    /// <summary>
    /// Commands that count against store.RateLimit and increment MutatingCount through Bump. Status
    /// and help are excluded, so they still work after the limit is reached.
    /// </summary>
    private static readonly HashSet<string> Mutating =
        new(new[] { "dispute", "reserve", "tombstone", "verify" }, StringComparer.Ordinal);

    /// <summary>
    /// Parser diagnostics echo an unknown flag or command only when it matches one of these
    /// patterns. Otherwise the "flag" or "command" field is null, so arbitrary argv text is not
    /// reflected back.
    /// </summary>
    private static readonly Regex SafeFlag = new("^--[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeShort = new("^-[A-Za-z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SafeCommand = new("^[a-z][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// A case-insensitive match means "Bearer abc" and "bearer   abc" are both treated as a private
    /// token.
    /// </summary>
    private static readonly Regex PrivateToken = new("ntcmd_|github_pat_|bearer\\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex SecretMaterial = new("sk_live_|sk_test_", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matched as exact ordinal substrings by ContainsPrivateKeyMaterial. Any hit reports
    /// secret_in_cli.
    /// </summary>
    private static readonly string[] PrivateMarkers =
    {
        "BEGIN PRIVATE KEY", "BEGIN OPENSSH PRIVATE", "BEGIN EC PRIVATE",
        "302e020100300506032b6570",
    };

    /// <summary>
    /// Maps Cyrillic lowercase and Greek uppercase look-alikes to ASCII lowercase letters.
    /// NormalizeNamespace applies it after compatibility folding, so a look-alike spelling and its
    /// ASCII form share one canonical key.
    /// </summary>
    private static readonly Dictionary<char, char> Confusable = new()
    {
        ['а'] = 'a',
        ['е'] = 'e',
        ['о'] = 'o',
        ['р'] = 'p',
        ['с'] = 'c',
        ['у'] = 'y',
        ['х'] = 'x',
        ['і'] = 'i',
        ['Α'] = 'a',
        ['Β'] = 'b',
        ['Ε'] = 'e',
        ['Η'] = 'h',
        ['Ι'] = 'i',
        ['Κ'] = 'k',
        ['Μ'] = 'm',
        ['Ν'] = 'n',
        ['Ο'] = 'o',
        ['Ρ'] = 'p',
        ['Τ'] = 't',
        ['Χ'] = 'x',
        ['Υ'] = 'y',
    };

    /// <summary>
    /// Keys must cover every entry of Commands, because RenderHelp indexes this dictionary
    /// directly.
    /// </summary>
    private static readonly Dictionary<string, string> CommandHelp =
        new(StringComparer.Ordinal)
        {
            ["help"] = "Show this help",
            ["reserve"] = "Reserve a normalized namespace and reject confusable collisions",
            ["verify"] = "Record a verified domain or brand claim without live HTTP",
            ["dispute"] = "Record a dispute and abandoned-name policy without silent hijack",
            ["tombstone"] = "Tombstone a deleted or transferred name so it cannot be hijacked",
            ["status"] = "Report reserve/verify/dispute/tombstone state without production mutation",
        };

    /// <summary>
    /// The storage string is kept on the store. Execute denies any value other than Storage as
    /// unsupported_storage before parsing argv.
    /// </summary>
    public static DramenexExtNamespaceGuardStore CreateStore(string? storage = null) => new(storage);

    public static string NamespaceGuardRoot(string relative = "") => Prefix + relative.TrimStart('/');

    public static string NormalizeNamespace(string? value)
    {
        // Compatibility forms are folded first, then listed look-alikes are mapped, then the
        // result is lowercased. For example, "org.sеltator" with a Cyrillic е becomes
        // "org.dramenex". Fullwidth letters fold to ASCII before lowercasing.
        var decomposed = (value ?? "").Normalize(NormalizationForm.FormKC);
        var builder = new StringBuilder(decomposed.Length);
        // The loop walks UTF-16 code units, so only characters held in a single unit can be looked
        // up in Confusable.
        foreach (var rune in decomposed)
        {
            builder.Append(Confusable.TryGetValue(rune, out var mapped) ? mapped : rune);
        }
        return builder.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Command names are padded to 12 columns, so "reserve" is followed by five spaces before its
    /// description.
    /// </summary>
    public static string RenderHelp()
    {
        var rows = string.Join('\n', Commands.Select((name) => $"  {name.PadRight(12)}{CommandHelp[name]}"));
        return string.Join('\n', new[]
        {
            "dramenex-ext namespace-guard - namespace/domain verification and anti-squatting",
            "",
            "Usage:",
            "  dramenex-ext namespace-guard <command> [options]",
            "  dramenex-ext reserve --json",
            "  dramenex-ext verify --json",
            "  dramenex-ext dispute --json",
            "  dramenex-ext tombstone --json",
            "  dramenex-ext status --json",
            "",
            "Commands:",
            rows,
            "",
            "Case/confusable/canonicalization cannot create deceptive collisions.",
            "Deleted or transferred packages cannot be silently hijacked.",
            "liveHttp=false. productionMutation=false. portal=not-in-this-repo. No deployment.",
            "40-01 new/inspect/profile stay unknown_command.",
            "",
        });
    }

    /// <summary>
    /// Convenience overload that builds a fresh store for each call, so state such as reservations
    /// and rate counts does not carry over between calls.
    /// </summary>
    public static DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null,
        string? storage = null) => Run(CreateStore(storage), argv, cancelled, contractVersion);

    public static DramenexExtCliResult Run(
        DramenexExtNamespaceGuardStore store,
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Null argv entries become empty strings before scanning and parsing, so later code never
        // sees null items.
        var result = Execute(store, argv.Select((item) => item ?? "").ToArray(), cancelled, contractVersion);
        // Every result is logged, including denials. The log keeps at most RateLimit entries by
        // dropping the oldest.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, result.JsonMode));
        if (store.Invocations.Count > RateLimit) store.Invocations.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Applies a fixture document and compares the result with its optional "expected" object field
    /// by field. Pass is true only when no listed field differs, and a missing "expected" passes
    /// trivially.
    /// </summary>
    public static (DramenexExtCliResult Result, IReadOnlyList<string> Mismatches, bool Pass) EvaluateFixture(
        JsonElement document,
        DramenexExtNamespaceGuardStore? store = null)
    {
        store ??= CreateStore();
        var result = ApplyDocument(document, store);
        var mismatches = new List<string>();
        if (document.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Object)
        {
            if (expected.TryGetProperty("ok", out var ok) && result.Ok != ok.GetBoolean()) mismatches.Add("ok");
            // An expected null or undefined code matches a result whose Code is null, as on
            // success.
            if (expected.TryGetProperty("code", out var code) && result.Code != (code.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : code.GetString())) mismatches.Add("code");
            if (expected.TryGetProperty("exitCode", out var exitCode) && result.ExitCode != exitCode.GetInt32()) mismatches.Add("exitCode");
            if (expected.TryGetProperty("command", out var command) && result.Command != command.GetString()) mismatches.Add("command");
            if (expected.TryGetProperty("status", out var status) && result.Status != status.GetString()) mismatches.Add("status");
            // JSON is compared after canonicalising both sides, so key order and whitespace
            // differences do not count as mismatches.
            var jsonMatches = expected.TryGetProperty("json", out var expectedJson)
                && DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!) == DramenexExtCli.CanonicalJson(JsonNode.Parse(expectedJson.GetRawText())!);
            if (expected.TryGetProperty("json", out _) && !jsonMatches) mismatches.Add("json");
            // Stdout is only checked when the JSON did not match or was not given. If the expected
            // JSON matches, a differing stdout is tolerated.
            if (expected.TryGetProperty("stdout", out var stdout) && result.Stdout != stdout.GetString() && !jsonMatches) mismatches.Add("stdout");
        }
        return (result, mismatches, mismatches.Count == 0);
    }

    /// <summary>
    /// A document with a "commands" array is applied item by item against the same store, and the
    /// last result is returned. Any other document runs a single command after applying its
    /// optional seed.
    /// </summary>
    public static DramenexExtCliResult ApplyDocument(JsonElement document, DramenexExtNamespaceGuardStore store)
    {
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            DramenexExtCliResult? last = null;
            foreach (var item in commands.EnumerateArray()) last = ApplyDocument(item, store);
            // An empty commands array produces an invalid_usage denial directly, without going
            // through Run, so it is not logged in Invocations.
            return last ?? Deny(store, "invalid_usage", "/argv", false);
        }
        // The commands branch returns first, so a seed is only honoured on a single-command
        // document. Seed files overwrite existing keys, and a seeded rateLimit replaces the
        // store's mutating limit.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("seed", out var seed) && seed.ValueKind == JsonValueKind.Object)
        {
            if (seed.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
                foreach (var property in files.EnumerateObject()) store.Files[property.Name] = property.Value.GetString() ?? "";
            if (seed.TryGetProperty("rateLimit", out var rateLimit) && rateLimit.ValueKind == JsonValueKind.Number) store.RateLimit = rateLimit.GetInt32();
        }
        var argv = new List<string>();
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("argv", out var argvElement) && argvElement.ValueKind == JsonValueKind.Array)
            foreach (var item in argvElement.EnumerateArray()) argv.Add(item.GetString() ?? "");
        var cancelled = document.ValueKind == JsonValueKind.Object && document.TryGetProperty("cancelled", out var cancelElement) && cancelElement.ValueKind == JsonValueKind.True;
        object? contractVersion = null;
        // A numeric contractVersion is passed as an int and anything else as a string. Execute
        // then parses the string, so "1" is accepted like 1.
        if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("contractVersion", out var contractElement))
            contractVersion = contractElement.ValueKind == JsonValueKind.Number ? contractElement.GetInt32() : contractElement.GetString();
        return Run(store, argv, cancelled, contractVersion);
    }

    /* ── Execution core ───────────────────────────────────────── */

    private static DramenexExtCliResult Execute(
        DramenexExtNamespaceGuardStore store,
        string[] argv,
        bool cancelled,
        object? contractVersion)
    {
        // Every raw argument is scanned before parsing, so a secret anywhere in argv, even after
        // "--", is denied first. JSON mode is then inferred only from a literal --json or -j,
        // because the flags have not been parsed yet.
        var argvSecret = ScanValues(argv);
        if (argvSecret is not null) return Deny(store, argvSecret, "/argv", ArgvIncludesJson(argv));
        if (cancelled) return Deny(store, "cancelled", "/signal", ArgvIncludesJson(argv));
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", ArgvIncludesJson(argv));

        // Parse failures keep any flags read before the failure, so a --json given before the bad
        // token still gives a JSON diagnostic.
        var parsed = ParseArgv(argv);
        if (!parsed.Ok) return Deny(store, parsed.Code!, parsed.Pointer!, parsed.FlagState.Json, parsed.Command, parsed.Flag);

        var flags = parsed.FlagState;
        // Telemetry opt-in below is applied before the contract-version and caller checks, so a
        // later denial can still leave the store's opt-in changed. If both --telemetry and
        // --no-telemetry are given, opt-in ends up false.
        if (flags.Quiet && flags.Verbose) return Deny(store, "quiet_verbose_conflict", "/flags", flags.Json, parsed.Command);

        /* telemetry is an explicit opt-in */
        if (flags.Telemetry) store.TelemetryOptIn = true;
        if (flags.NoTelemetry) store.TelemetryOptIn = false;

        // The --contract-version flag overrides the contractVersion argument. A value that does
        // not parse as an integer becomes int.MinValue, so "v1" is denied with exit 3, while "1"
        // passes.
        var requestedContractVersion = flags.ContractVersion ?? contractVersion;
        if (requestedContractVersion is not null)
        {
            var requested = requestedContractVersion is int number
                ? number
                : int.TryParse(requestedContractVersion.ToString(), out var parsedVersion) ? parsedVersion : int.MinValue;
            if (requested != ContractVersion) return Deny(store, "unknown_contract_version", "/contractVersion", flags.Json, parsed.Command);
        }

        // An absent or empty caller skips the check. Only a non-empty value outside Callers is
        // denied.
        if (!string.IsNullOrEmpty(flags.Caller) && !KnownCallers.Contains(flags.Caller!)) return Deny(store, "invalid_usage", "/caller", flags.Json, parsed.Command);

        var command = parsed.Command ?? "help";
        // No command, the word "help", or --help on any command all return help. Help is never
        // rate-limited and never prepares the store.
        if (flags.Help || command == "help") return Succeed(store, flags, HelpDocument(store), RenderHelp(), "help");
        // The limit is checked before the handler runs, and MutatingCount only grows on success.
        // With RateLimit 3, three successful reserves succeed and the fourth mutating command is
        // denied with rate_limited.
        if (Mutating.Contains(command) && store.MutatingCount >= store.RateLimit) return Deny(store, "rate_limited", "/rate", flags.Json, command);

        // The default arm should be unreachable after ParseArgv, since it rejects commands not in
        // KnownCommands.
        return command switch
        {
            "reserve" => RunReserve(store, flags),
            "verify" => RunVerify(store, flags),
            "dispute" => RunDispute(store, flags),
            "tombstone" => RunTombstone(store, flags),
            "status" => RunStatus(store, flags),
            _ => Deny(store, "unknown_command", "/argv", flags.Json, command),
        };
    }

    /* ── reserve, verify, dispute, tombstone, status ──────────── */

    private static DramenexExtCliResult RunReserve(DramenexExtNamespaceGuardStore store, FlagState flags)
    {
        /* ensure org/new/inspect/profile are set up via the same app family */
        var prepared = EnsurePrepared(store, flags, "reserve");
        // A failed preparation returns the peer library's denial as this command's result, and
        // nothing is recorded or counted.
        if (!prepared.Ok) return prepared.Result!;
        // Without --name, the fixed DefaultName is reserved, so repeated bare reserves write the
        // same entry.
        var name = flags.Name ?? DefaultName;
        var canonical = NormalizeNamespace(name);
        // A tombstoned canonical name can never be reserved again. A canonical name already
        // reserved under a different spelling is refused. Re-reserving the exact same spelling
        // passes and rewrites the same entry. Both refusals report confusable_collision with exit
        // code 2, so "Org.Dramenex" after "org.dramenex" is refused because they share the
        // canonical form.
        if (store.Tombstones.Contains(canonical) || (store.Reserved.TryGetValue(canonical, out var existing) && existing != name))
            return Deny(store, "confusable_collision", "/name", flags.Json, "reserve", collision: false, hijacked: false);
        // The dictionary key is the canonical form and the value is the exact spelling, which is
        // what the collision check compares against.
        store.Reserved[canonical] = name;
        store.ReservedRecorded = true;
        store.LastName = name;
        store.LastCanonical = canonical;
        WriteGuardTree(store, "reserve");
        Bump(store, "reserve");
        RecordAudit(store, new JsonObject
        {
            ["command"] = "reserve",
            ["name"] = name,
            ["canonical"] = canonical,
            ["collision"] = false,
            ["normalized"] = true,
        });
        return Succeed(store, flags, ReserveDocument(store, prepared, name, canonical), $"dramenex-ext namespace-guard: reserve {name} normalized=true collision=false liveHttp=false\n", "reserve");
    }

    /// <summary>
    /// Verification only sets a flag. --domain and --brand affect only the returned document, not
    /// the store.
    /// </summary>
    private static DramenexExtCliResult RunVerify(DramenexExtNamespaceGuardStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "verify");
        if (!prepared.Ok) return prepared.Result!;
        store.Verified = true;
        WriteGuardTree(store, "verify");
        Bump(store, "verify");
        RecordAudit(store, new JsonObject { ["command"] = "verify", ["verified"] = true, ["liveHttp"] = false });
        return Succeed(store, flags, VerifyDocument(store, prepared, flags), "dramenex-ext namespace-guard: verify verified=true liveHttp=false\n", "verify");
    }

    /// <summary>
    /// Dispute records a flag and an audit event and does not change any reservation or tombstone.
    /// </summary>
    private static DramenexExtCliResult RunDispute(DramenexExtNamespaceGuardStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "dispute");
        if (!prepared.Ok) return prepared.Result!;
        store.Disputed = true;
        WriteGuardTree(store, "dispute");
        Bump(store, "dispute");
        RecordAudit(store, new JsonObject { ["command"] = "dispute", ["recorded"] = true, ["hijacked"] = false, ["abandonedNamePolicy"] = true });
        return Succeed(store, flags, DisputeDocument(store, prepared), "dramenex-ext namespace-guard: dispute recorded=true hijacked=false liveHttp=false\n", "dispute");
    }

    /// <summary>
    /// The tombstone adds the canonical name to store.Tombstones without removing its Reserved
    /// entry. RunReserve checks tombstones first, so the name cannot be reserved again in any
    /// spelling.
    /// </summary>
    private static DramenexExtCliResult RunTombstone(DramenexExtNamespaceGuardStore store, FlagState flags)
    {
        var prepared = EnsurePrepared(store, flags, "tombstone");
        if (!prepared.Ok) return prepared.Result!;
        // Without --name, the last name reserved or tombstoned on this store is used, and
        // DefaultName only when none exists yet.
        var name = flags.Name ?? store.LastName ?? DefaultName;
        var canonical = NormalizeNamespace(name);
        store.Tombstones.Add(canonical);
        store.Tombstoned = true;
        store.LastName = name;
        store.LastCanonical = canonical;
        WriteGuardTree(store, "tombstone");
        Bump(store, "tombstone");
        RecordAudit(store, new JsonObject { ["command"] = "tombstone", ["name"] = name, ["tombstoned"] = true, ["hijacked"] = false });
        return Succeed(store, flags, TombstoneDocument(store, prepared, name, canonical), $"dramenex-ext namespace-guard: tombstone {name} tombstoned=true hijacked=false liveHttp=false\n", "tombstone");
    }

    /// <summary>
    /// Status neither counts against the rate limit nor bumps MutatingCount. It still rewrites
    /// status.json and appends an audit event.
    /// </summary>
    private static DramenexExtCliResult RunStatus(DramenexExtNamespaceGuardStore store, FlagState flags)
    {
        NamespaceGuardPrepared prepared;
        // Preparation is reused if cached. Status only prepares the store itself once some
        // mutating command has already been recorded.
        if (store.Prepared is not null)
        {
            prepared = store.Prepared;
        }
        else if (store.ReservedRecorded || store.Verified || store.Disputed || store.Tombstoned)
        {
            // This branch is reached when a mutating flag is set but no preparation is cached, so
            // the peer libraries are called here.
            prepared = EnsurePrepared(store, flags, "status");
            if (!prepared.Ok) return prepared.Result!;
        }
        else
        {
            /* pristine: status reports the library state without touching any product paths */
            prepared = new NamespaceGuardPrepared { Ok = true };
        }
        WriteGuardTree(store, "status");
        RecordAudit(store, new JsonObject { ["command"] = "status", ["productionMutation"] = false });
        return Succeed(store, flags, StatusDocument(store, prepared), $"dramenex-ext namespace-guard: status reserve={store.ReservedRecorded} verify={store.Verified} dispute={store.Disputed} tombstone={store.Tombstoned} productionMutation=false\n", "status");
    }

    /* ── materialisation over the peer command-library family ─── */

    private static NamespaceGuardPrepared EnsurePrepared(DramenexExtNamespaceGuardStore store, FlagState flags, string command)
    {
        // Preparation happens once per store. After the first success every command reuses the
        // same peer results, and a failure is not cached, so the next command retries.
        if (store.Prepared is not null)
        {
            return store.Prepared;
        }
        // Register runs before transfer against the store's own org instance, and a failure in
        // either step stops preparation.
        var register = DramenexExtPublisherOrg.Run(store.Org, new[] { "--json", "register" });
        if (!register.Ok)
            return FailPrepare(store, register, "/org/register", flags, command);
        var transfer = DramenexExtPublisherOrg.Run(store.Org, new[] { "--json", "transfer" });
        if (!transfer.Ok)
            return FailPrepare(store, transfer, "/org/transfer", flags, command);
        // The three CLI calls are recorded whatever their outcome. Their results only show up in
        // the compose view of later documents.
        var thinNew = DramenexExtCli.Run(store.Cli, new[] { "new" });
        var thinInspect = DramenexExtCli.Run(store.Cli, new[] { "inspect" });
        var thinProfile = DramenexExtCli.Run(store.Cli, new[] { "profile" });
        // Caching here is what makes later EnsurePrepared calls return without touching the peer
        // libraries.
        store.Prepared = new NamespaceGuardPrepared
        {
            Ok = true,
            Registered = register,
            Transferred = transfer,
            ThinNew = thinNew,
            ThinInspect = thinInspect,
            ThinProfile = thinProfile,
        };
        return store.Prepared;
    }

    /// <summary>
    /// The peer's code and pointer are preferred, so the denial reports where in the org library it
    /// failed. The local pointer and invalid_usage are used only when the peer left them null.
    /// </summary>
    private static NamespaceGuardPrepared FailPrepare(DramenexExtNamespaceGuardStore store, DramenexExtCliResult result, string pointer, FlagState flags, string command) =>
        new()
        {
            Ok = false,
            Result = Deny(store, result.Code ?? "invalid_usage", result.Pointer ?? pointer, flags.Json, command),
        };

    /// <summary>
    /// Only commands in Mutating advance the counter that Execute compares with store.RateLimit.
    /// </summary>
    private static void Bump(DramenexExtNamespaceGuardStore store, string command)
    {
        if (Mutating.Contains(command)) store.MutatingCount++;
    }

    /* ── guest-addressable tree ───────────────────────────────── */

    private static void RecordAudit(DramenexExtNamespaceGuardStore store, JsonObject eventNode)
    {
        // Each event is stamped with the same three false flags before storage, overwriting any
        // value the caller set.
        eventNode["deployment"] = false;
        eventNode["liveHttp"] = false;
        eventNode["productionMutation"] = false;
        store.Audit.Add(eventNode);
        // Only the 64 most recent events are kept, and audit.json is rewritten in full from them
        // on every event.
        if (store.Audit.Count > 64) store.Audit.RemoveAt(0);
        // Events are copied through CloneArray because a System.Text.Json node that already
        // belongs to one parent cannot be added to another array.
        store.Files[NamespaceGuardRoot("audit.json")] = DramenexExtCli.CanonicalJson(
            new JsonObject
            {
                ["retained"] = true,
                ["immutable"] = true,
                ["events"] = CloneArray(store.Audit),
                ["liveHttp"] = false,
                ["productionMutation"] = false,
            }) + "\n";
    }

    /// <summary>
    /// Overwrites &lt;command&gt;.json on every run, so the file only reflects the latest
    /// invocation of that command.
    /// </summary>
    private static void WriteGuardTree(DramenexExtNamespaceGuardStore store, string command)
    {
        store.Files[NamespaceGuardRoot(command + ".json")] = DramenexExtCli.CanonicalJson(
            new JsonObject
            {
                ["command"] = command,
                ["orgId"] = store.OrgId,
                ["hijacked"] = false,
                ["liveHttp"] = false,
                ["productionMutation"] = false,
            }) + "\n";
    }

    /* ── Documents ─────────────────────────────────────────────── */

    private static JsonObject CommonDocument(DramenexExtNamespaceGuardStore store, NamespaceGuardPrepared prepared, string command) => new()
    {
        ["documentKind"] = DocumentKind,
        ["kind"] = Kind,
        ["library"] = Library,
        ["sameLibrary"] = true,
        ["contract"] = Contract,
        ["contractVersion"] = 1,
        ["command"] = command,
        ["exitCode"] = 0,
        ["ok"] = true,
        ["status"] = "ok",
        ["storage"] = Storage,
        ["orgId"] = store.OrgId,
        ["tree"] = Prefix,
        ["caller"] = DefaultCaller,
        ["telemetry"] = TelemetryView(store),
        ["compose"] = ComposeView(prepared),
        ["reservedNamespaces"] = ToArray(ReservedNamespaces),
        ["portalMatrix"] = PortalMatrix,
        ["executedGuest"] = false,
        ["spawn"] = false,
        ["started"] = false,
        ["deployment"] = false,
        ["productionMutation"] = false,
        ["liveHttp"] = false,
    };

    /// <summary>
    /// Reports collision=false unconditionally, because RunReserve only reaches this on a
    /// non-colliding reservation.
    /// </summary>
    private static JsonObject ReserveDocument(DramenexExtNamespaceGuardStore store, NamespaceGuardPrepared prepared, string name, string canonical)
    {
        var document = CommonDocument(store, prepared, "reserve");
        document["name"] = name;
        document["canonical"] = canonical;
        document["normalized"] = true;
        document["collision"] = false;
        document["paths"] = new JsonObject { ["root"] = Prefix, ["reserve"] = NamespaceGuardRoot("reserve.json") };
        return document;
    }

    /// <summary>
    /// Without flags, the domain and brand fall back to fixed defaults.
    /// </summary>
    private static JsonObject VerifyDocument(DramenexExtNamespaceGuardStore store, NamespaceGuardPrepared prepared, FlagState flags)
    {
        var document = CommonDocument(store, prepared, "verify");
        document["domain"] = flags.Domain ?? "dramenex.dev";
        document["brand"] = flags.Brand ?? "dramenex";
        document["verified"] = true;
        document["paths"] = new JsonObject { ["root"] = Prefix, ["verify"] = NamespaceGuardRoot("verify.json") };
        return document;
    }

    private static JsonObject DisputeDocument(DramenexExtNamespaceGuardStore store, NamespaceGuardPrepared prepared)
    {
        var document = CommonDocument(store, prepared, "dispute");
        document["recorded"] = true;
        document["hijacked"] = false;
        document["abandonedNamePolicy"] = true;
        document["paths"] = new JsonObject { ["root"] = Prefix, ["dispute"] = NamespaceGuardRoot("dispute.json") };
        return document;
    }

    private static JsonObject TombstoneDocument(DramenexExtNamespaceGuardStore store, NamespaceGuardPrepared prepared, string name, string canonical)
    {
        var document = CommonDocument(store, prepared, "tombstone");
        document["name"] = name;
        document["canonical"] = canonical;
        document["tombstoned"] = true;
        document["hijacked"] = false;
        document["paths"] = new JsonObject { ["root"] = Prefix, ["tombstone"] = NamespaceGuardRoot("tombstone.json") };
        return document;
    }

    /// <summary>
    /// Each section's recorded value mirrors the store flags set by the matching handler. The
    /// collision and hijacked values are fixed to false.
    /// </summary>
    private static JsonObject StatusDocument(DramenexExtNamespaceGuardStore store, NamespaceGuardPrepared prepared)
    {
        var document = CommonDocument(store, prepared, "status");
        document["reserve"] = new JsonObject { ["recorded"] = store.ReservedRecorded, ["normalized"] = true, ["collision"] = false };
        document["verify"] = new JsonObject { ["recorded"] = store.Verified, ["verified"] = store.Verified };
        document["dispute"] = new JsonObject { ["recorded"] = store.Disputed, ["hijacked"] = false };
        document["tombstone"] = new JsonObject { ["recorded"] = store.Tombstoned, ["tombstoned"] = store.Tombstoned, ["hijacked"] = false };
        document["paths"] = new JsonObject { ["root"] = Prefix, ["status"] = NamespaceGuardRoot("status.json") };
        return document;
    }

    /// <summary>
    /// Built without preparation or compose data, so help works on a pristine store and never calls
    /// peer libraries.
    /// </summary>
    private static JsonObject HelpDocument(DramenexExtNamespaceGuardStore store)
    {
        return new JsonObject
        {
            ["documentKind"] = HelpKind,
            ["kind"] = Kind,
            ["library"] = Library,
            ["sameLibrary"] = true,
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["command"] = "help",
            ["exitCode"] = 0,
            ["ok"] = true,
            ["status"] = "ok",
            ["storage"] = Storage,
            ["commands"] = ToArray(Commands),
            ["flags"] = ToArray(AllowedFlags),
            ["callers"] = ToArray(Callers),
            ["reservedNamespaces"] = ToArray(ReservedNamespaces),
            ["portalMatrix"] = PortalMatrix,
            ["paths"] = new JsonObject { ["root"] = Prefix },
            ["telemetry"] = TelemetryView(store),
            ["executedGuest"] = false,
            ["spawn"] = false,
            ["started"] = false,
            ["deployment"] = false,
            ["productionMutation"] = false,
            ["liveHttp"] = false,
        };
    }

    /// <summary>
    /// A null preparation, as on a pristine status call, gives every probe ok=false with null
    /// exitCode and code.
    /// </summary>
    private static JsonObject ComposeView(NamespaceGuardPrepared? prepared) => new()
    {
        ["org"] = new JsonObject { ["register"] = Probe(prepared?.Registered), ["transfer"] = Probe(prepared?.Transferred) },
        [DefaultCaller] = new JsonObject { ["new"] = Probe(prepared?.ThinNew), ["inspect"] = Probe(prepared?.ThinInspect), ["profile"] = Probe(prepared?.ThinProfile) },
    };

    /// <summary>
    /// A missing result is reported as ok=false with null exitCode, not as exit code 0.
    /// </summary>
    private static JsonObject Probe(DramenexExtCliResult? result) => new()
    {
        ["ok"] = result?.Ok ?? false,
        ["exitCode"] = result is null ? null : JsonValue.Create(result.ExitCode),
        ["code"] = JsonString(result?.Code),
    };

    /* ── argv parsing and validation ──────────────────────────── */

    private readonly record struct Parsed(
        bool Ok,
        string? Code,
        string? Pointer,
        FlagState FlagState,
        string? Command,
        string? Flag);

    /// <summary>
    /// Ok=false carries the denial in Result. Ok=true carries the five cached peer results, or none
    /// for a pristine status.
    /// </summary>
    internal sealed class NamespaceGuardPrepared
    {
        public bool Ok { get; set; }
        public DramenexExtCliResult? Result { get; set; }
        public DramenexExtCliResult? Registered { get; set; }
        public DramenexExtCliResult? ThinInspect { get; set; }
        public DramenexExtCliResult? ThinNew { get; set; }
        public DramenexExtCliResult? ThinProfile { get; set; }
        public DramenexExtCliResult? Transferred { get; set; }
    }

    /// <summary>
    /// A value type passed by ref to AssignFlag. Its default has every switch false and every value
    /// null, meaning "not given".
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
        public string? Org;
        public string? Name;
        public string? Domain;
        public string? Brand;
        public string? Caller;
        public string? Version;
    }

    /// <summary>
    /// The Boolean field marks switches that take no value and reject "=value". The Assign key must
    /// match a case in AssignFlag, because an unmatched key is silently ignored.
    /// </summary>
    private static readonly Dictionary<string, (string Assign, bool Boolean)> LongFlags =
        new(StringComparer.Ordinal)
        {
            ["--help"] = ("help", true),
            ["--json"] = ("json", true),
            ["--quiet"] = ("quiet", true),
            ["--verbose"] = ("verbose", true),
            ["--telemetry"] = ("telemetry", true),
            ["--no-telemetry"] = ("noTelemetry", true),
            ["--contract-version"] = ("contractVersion", false),
            ["--id"] = ("id", false),
            ["--project"] = ("project", false),
            ["--package-id"] = ("packageId", false),
            ["--publisher"] = ("publisher", false),
            ["--org"] = ("org", false),
            ["--name"] = ("name", false),
            ["--domain"] = ("domain", false),
            ["--brand"] = ("brand", false),
            ["--caller"] = ("caller", false),
            ["--version"] = ("version", false),
        };

    /// <summary>
    /// Only these four single-letter switches are accepted. Bundles such as -jq are longer than two
    /// characters and are rejected as unknown_flag.
    /// </summary>
    private static readonly Dictionary<string, string> ShortFlags =
        new(StringComparer.Ordinal)
        {
            ["-h"] = "help",
            ["-j"] = "json",
            ["-q"] = "quiet",
            ["-v"] = "verbose",
        };

    /// <summary>
    /// Reads argv left to right into FlagState and positionals, stopping at the first error. It
    /// then resolves the command from at most one positional, or from two when the first is
    /// "namespace-guard".
    /// </summary>
    private static Parsed ParseArgv(string[] argv)
    {
        var flags = default(FlagState);
        var positionals = new List<string>();

        for (var index = 0; index < argv.Length; index++)
        {
            var item = argv[index];
            // Everything after "--" is taken as positional without flag or ScanText checks on
            // those items. Execute has already scanned the raw argv.
            if (item == "--")
            {
                positionals.AddRange(argv.Skip(index + 1));
                break;
            }
            if (item.StartsWith("--", StringComparison.Ordinal))
            {
                // Splits on the first "=", so "--name=a=b" gives the flag --name with value "a=b".
                var equals = item.IndexOf('=');
                var rawName = equals == -1 ? item : item[..equals];
                var inline = equals == -1 ? null : item[(equals + 1)..];
                if (!LongFlags.TryGetValue(rawName, out var spec))
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(rawName) ? rawName : null);
                if (spec.Boolean)
                {
                    // A boolean flag with an inline value, such as --json=true, is rejected as
                    // unknown_flag, not as invalid_usage.
                    if (inline is not null) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeFlag.IsMatch(rawName) ? rawName : null);
                    AssignFlag(ref flags, spec.Assign, boolean: true, null);
                    continue;
                }
                // A value flag takes its inline value or consumes the next argument. In the second
                // case the index advances, so that argument is not read again as a positional.
                var text = inline ?? (index + 1 < argv.Length ? argv[++index] : null);
                // A missing value, or one starting with '-', is invalid_usage, so "--name -x" and
                // a trailing "--name" both fail.
                if (text is null || text.StartsWith('-')) return Fail("invalid_usage", "/flags", flags, CommandFrom(positionals));
                var message = ScanText(text);
                if (message is not null) return Fail(message, "/flags", flags, CommandFrom(positionals));
                AssignFlag(ref flags, spec.Assign, boolean: false, text);
                continue;
            }
            // Two-character tokens starting with '-' are short flags. A lone "-" or longer
            // single-dash tokens fall through to the unknown_flag case below.
            if (item.StartsWith('-') && item.Length == 2)
            {
                if (!ShortFlags.TryGetValue(item, out var assign))
                    return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals), SafeShort.IsMatch(item) ? item : null);
                AssignFlag(ref flags, assign, boolean: true, null);
                continue;
            }
            if (item.StartsWith('-')) return Fail("unknown_flag", "/flags", flags, CommandFrom(positionals));
            // Positionals are scanned separately so a bad one reports its own code at /argv, while
            // bad flag values report at /flags.
            var positionalMessage = ScanText(item);
            if (positionalMessage is not null) return Fail(positionalMessage, "/argv", flags, CommandFrom(positionals));
            positionals.Add(item);
        }

        // Single-word form: "reserve" runs reserve, but "reserve extra" fails. Wrapped form:
        // "namespace-guard reserve" runs reserve, "namespace-guard" alone runs help, and three or
        // more positionals fail.
        var command = positionals.Count > 0 ? positionals[0] : null;
        if (command == "namespace-guard")
        {
            if (positionals.Count > 2) return Fail("invalid_usage", "/argv", flags, command);
            command = positionals.Count > 1 ? positionals[1] : "help";
        }
        else if (positionals.Count > 1)
        {
            return Fail("invalid_usage", "/argv", flags, command);
        }
        // A null command is allowed here and becomes help in Execute.
        if (command is not null && !KnownCommands.Contains(command)) return Fail("unknown_command", "/argv", flags, SafeCommand.IsMatch(command) ? command : null);

        return new Parsed(true, null, null, flags, command, null);
    }

    /// <summary>
    /// Resolves the command the same way as the end of ParseArgv, so diagnostics raised mid-parse
    /// name the command seen so far, or null if none.
    /// </summary>
    private static string? CommandFrom(List<string> positionals)
    {
        if (positionals.Count <= 0 || positionals[0] != "namespace-guard") return positionals.FirstOrDefault();
        return positionals.Count > 1 ? positionals[1] : null;
    }

    /// <summary>
    /// Boolean keys ignore the value and set true. Value keys take the last occurrence, so "--name
    /// a --name b" keeps "b".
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
            case "contractVersion": flags.ContractVersion = value; break;
            case "id": flags.Id = value; break;
            case "project": flags.Project = value; break;
            case "packageId": flags.PackageId = value; break;
            case "publisher": flags.Publisher = value; break;
            case "org": flags.Org = value; break;
            case "name": flags.Name = value; break;
            case "domain": flags.Domain = value; break;
            case "brand": flags.Brand = value; break;
            case "caller": flags.Caller = value; break;
            case "version": flags.Version = value; break;
        }
    }

    /// <summary>
    /// The flags parsed so far travel with the failure so Execute can use their Json setting for
    /// the diagnostic.
    /// </summary>
    private static Parsed Fail(string code, string pointer, FlagState flags, string? command, string? flag = null) => new(false, code, pointer, flags, command, flag);

    /* ── results and secret gate ──────────────────────────────── */

    private static DramenexExtCliResult Succeed(
        DramenexExtNamespaceGuardStore store,
        FlagState flags,
        JsonObject document,
        string humanStdout,
        string command)
    {
        // The document is canonicalised and parsed back, so the returned JsonElement matches the
        // canonical text byte for byte.
        var jsonText = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(jsonText);
        // Cloning is needed because the JsonDocument is disposed at the end of this method, and an
        // uncloned element would be unusable afterwards.
        var json = parsed.RootElement.Clone();
        var jsonMode = flags.Json;
        // In JSON mode stdout is the canonical JSON plus a newline, even with --quiet. In text
        // mode --quiet empties stdout; otherwise the human line is used.
        var stdout = jsonMode ? jsonText + "\n" : flags.Quiet ? "" : humanStdout;
        if (stdout.Length > 0 && !stdout.EndsWith('\n')) stdout += "\n";
        // The verbose line is written only in text mode without --quiet. Execute already denies
        // --quiet together with --verbose, so that pair never reaches here.
        var stderr = !jsonMode && !flags.Quiet && flags.Verbose
            ? $"dramenex-ext: verbose command={command} telemetry={(store.TelemetryOptIn ? "on" : "off")}\n"
            : "";
        return Seal(new DramenexExtCliResult(true, "ok", null, 0, command, stdout, stderr, json, jsonMode, null, store.Storage, json), store);
    }

    private static DramenexExtCliResult Deny(
        DramenexExtNamespaceGuardStore store,
        string code,
        string pointer,
        bool jsonMode,
        string? command = null,
        string? flag = null,
        bool? collision = null,
        bool? hijacked = null)
    {
        // Status is "cancelled" only for the cancelled code and "failed" for every other code. The
        // exit code comes from the two tables, and 1 is used when neither has the code.
        var exitCode = ExitCodeFor(code);
        var status = code == "cancelled" ? "cancelled" : "failed";
        var document = new JsonObject
        {
            ["documentKind"] = "dramenex-ext-diagnostic",
            ["library"] = Library,
            ["contract"] = Contract,
            ["contractVersion"] = 1,
            ["command"] = JsonString(command),
            ["ok"] = false,
            ["status"] = status,
            ["code"] = code,
            ["exitCode"] = exitCode,
            ["pointer"] = pointer,
            ["flag"] = JsonString(flag),
            ["storage"] = Storage,
            ["telemetry"] = TelemetryView(store),
            ["executedGuest"] = false,
            ["bytesMutated"] = false,
            ["spawn"] = false,
            ["started"] = false,
            ["deployment"] = false,
            ["productionMutation"] = false,
            ["liveHttp"] = false,
            ["sameLibrary"] = true,
            ["portalMatrix"] = PortalMatrix,
        };
        // These fields are added only when passed as false. Null, the default, leaves them out of
        // the diagnostic entirely.
        if (collision == false) document["collision"] = false;
        if (hijacked == false) document["hijacked"] = false;
        var message = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(message);
        var json = parsed.RootElement.Clone();
        // In JSON mode a diagnostic goes to stdout with an empty stderr. In text mode only
        // "dramenex-ext: <code>" reaches stderr.
        return Seal(new DramenexExtCliResult(
            false,
            status,
            code,
            exitCode,
            command,
            jsonMode ? message + "\n" : "",
            jsonMode ? "" : "dramenex-ext: " + code + "\n",
            json,
            jsonMode,
            pointer,
            store.Storage,
            json), store);
    }

    /// <summary>
    /// The check covers stdout, stderr and the canonical JSON joined into one text, plus the result
    /// object itself. On any hit, the whole result is replaced by a secret_in_cli denial, which is
    /// itself sealed again.
    /// </summary>
    private static DramenexExtCliResult Seal(DramenexExtCliResult result, DramenexExtNamespaceGuardStore store)
    {
        var view = $"{result.Stdout}\n{result.Stderr}\n{DramenexExtCli.CanonicalJson(JsonNode.Parse(result.Json.GetRawText())!)}";
        if (DramenexExtCli.GuestViewExposesSensitiveMaterial(view) || DramenexExtCli.GuestViewExposesSensitiveMaterial(result) || ScanText(view) is not null)
        {
            return Deny(store, "secret_in_cli", "/argv", result.JsonMode);
        }
        return result;
    }

    /// <summary>
    /// Enabled and optIn always carry the same value, taken from the store's opt-in, which defaults
    /// to whatever the store starts with.
    /// </summary>
    private static JsonObject TelemetryView(DramenexExtNamespaceGuardStore store) => new()
    {
        ["enabled"] = store.TelemetryOptIn,
        ["optIn"] = store.TelemetryOptIn,
    };

    /// <summary>
    /// Only exact tokens count, so "--json=x" or "-jq" do not switch pre-parse denials into JSON
    /// mode.
    /// </summary>
    private static bool ArgvIncludesJson(IEnumerable<string> argv) => argv.Any((item) => item == "--json" || item == "-j");

    /* ── sensitive scanning ───────────────────────────────────── */

    private static string? ScanValues(IEnumerable<string> values)
    {
        // Returns the code for the first offending value in argv order, or null when all values
        // are clean.
        foreach (var value in values)
        {
            var code = ScanText(value);
            if (code is not null) return code;
        }
        return null;
    }

    private static string? ScanText(string? value)
    {
        // Checks run in a fixed precedence: secret, then private token, then host path, then key
        // markers. A value holding both sk_live_ and ntcmd_ reports secret_in_cli.
        if (string.IsNullOrEmpty(value)) return null;
        if (value.Contains(SecretCanary, StringComparison.Ordinal) || SecretMaterial.IsMatch(value)) return "secret_in_cli";
        if (value.Contains(PrivateTokenCanary, StringComparison.Ordinal) || PrivateToken.IsMatch(value)) return "private_token_forbidden";
        if (value.Contains(HostPathCanary, StringComparison.Ordinal) || LooksLikeHostPath(value)) return "host_path_forbidden";
        if (ContainsPrivateKeyMaterial(value)) return "secret_in_cli";
        return null;
    }

    /// <summary>
    /// Substring match, so a marker anywhere in a longer value triggers the check.
    /// </summary>
    private static bool ContainsPrivateKeyMaterial(string value) => PrivateMarkers.Any((marker) => value.Contains(marker, StringComparison.Ordinal));

    private static bool LooksLikeHostPath(string value)
    {
        if (value.StartsWith("dramenex-ext://", StringComparison.Ordinal)) return false;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        return HostPath.IsMatch(value) || Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    /// <summary>
    /// The local table is consulted first, then DramenexExtCli.ExitCodes. A code in neither table
    /// exits with 1.
    /// </summary>
    private static int ExitCodeFor(string code) => ExitCodes.TryGetValue(code, out var exitCode) ? exitCode : DramenexExtCli.ExitCodes.GetValueOrDefault(code, 1);
    /// <summary>
    /// Builds a fresh JsonArray of string values, so each document gets its own array node.
    /// </summary>
    private static JsonArray ToArray(IEnumerable<string> values) { var array = new JsonArray(); foreach (var item in values) array.Add(item); return array; }
    /// <summary>
    /// Deep-copies by serialising and reparsing each object, leaving the stored audit nodes
    /// unattached to the new array.
    /// </summary>
    private static JsonArray CloneArray(IEnumerable<JsonObject> values) { var array = new JsonArray(); foreach (var item in values) array.Add(JsonNode.Parse(item.ToJsonString())!); return array; }
    /// <summary>
    /// Maps null to a JSON null node rather than an empty string, so absent commands and flags show
    /// as null in diagnostics.
    /// </summary>
    private static JsonNode? JsonString(string? value) => value is null ? null : JsonValue.Create(value);

    /// <summary>
    /// Sets the same limit on three levels: the guard's mutating limit, the org store's limit and
    /// the org auth store's limit. This keeps nested peer calls from being rate-limited before the
    /// guard is.
    /// </summary>
    internal static void RaiseNestedRateLimits(DramenexExtNamespaceGuardStore store, int limit = NestedRateLimit)
    {
        store.RateLimit = limit;
        store.Org.RateLimit = limit;
        store.Org.Auth.RateLimit = limit;
    }
}
