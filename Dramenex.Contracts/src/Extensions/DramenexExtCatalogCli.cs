using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// `dramenex-ext catalog login|logout|publish|install|yank|status`: the author's catalog commands,
/// composed from the publisher-auth, upload, catalog-index, host-trust and yank-revoke libraries in
/// one brokered store. Login keeps a token reference, never the token; publish, install and yank
/// are mutating and count against the store's rate limit. Contract-only: no HTTP, no guest.
/// </summary>
public static class DramenexExtCatalogCli
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-catalog-cli";
    public const string Storage = "brokered-memory";
    public const int NestedRateLimit = 256;

    public static readonly IReadOnlyList<string> Commands = ["help", "install", "login", "logout", "publish", "status", "yank"];
    private static readonly HashSet<string> Mutating = new(StringComparer.Ordinal) { "install", "publish", "yank" };
    private static readonly HashSet<string> ValueFlags = new(StringComparer.Ordinal) { "--contract-version", "--token-ref" };
    /// <summary>
    /// A reference is "&lt;store&gt;:&lt;name&gt;": the store starts with a lowercase letter, and
    /// the name has 1 to 128 letters, digits or "._/-". For example, "vault:publisher/main" matches
    /// and "Vault:x" does not.
    /// </summary>
    private static readonly Regex TokenRef = new(@"^[a-z][a-z0-9-]*:[A-Za-z0-9._/-]{1,128}$", RegexOptions.CultureInvariant);

    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0, ["unknown_command"] = 2, ["unknown_flag"] = 2, ["invalid_usage"] = 2, ["invalid_token_ref"] = 2,
        ["not_logged_in"] = 2, ["not_published"] = 2, ["yanked"] = 2, ["rate_limited"] = 2,
        ["unknown_contract_version"] = 3, ["unsupported_storage"] = 3, ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4, ["private_token_forbidden"] = 4, ["cancelled"] = 130,
    };

    /// <summary>What publish established: the upload and index results and the published digest.</summary>
    internal sealed class CatalogCliPlan
    {
        public DramenexExtCliResult? Upload { get; init; }
        public DramenexExtCliResult? Published { get; init; }
        public string? Digest { get; init; }
    }

    public static DramenexExtCatalogCliStore CreateStore(string? storage = null) => new(storage);

    public static string RenderHelp()
        => string.Join('\n',
            "dramenex-ext catalog - log in, publish, install and yank through the brokered catalog (contract-only)",
            string.Empty, "Usage:", "  dramenex-ext login --token-ref <store>:<name> [--json]", "  dramenex-ext logout|publish [--resume]|install|yank|status [--json]",
            string.Empty, "Login keeps a reference to the token, never the token. Storage is brokered-memory.");

    /// <summary>Nested stores get a generous limit so one catalog session can drive them repeatedly.</summary>
    internal static void RaiseNestedRateLimits(DramenexExtCatalogCliStore store, int limit = NestedRateLimit)
        => DramenexExtYankRevoke.RaiseNestedRateLimits(store.Yank, limit);

    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null)
        => Run(CreateStore(storage), argv, cancelled, contractVersion);

    public static DramenexExtCliResult Run(DramenexExtCatalogCliStore store, IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
    {
        var args = argv.Select(item => item ?? "").ToArray();
        var result = Execute(store, args, cancelled, contractVersion);
        // Each run is recorded, whether it succeeded or was denied. The resume bit comes from the
        // raw arguments, so it is set even when a later check rejects the run.
        store.Invocations.Add((result.Command, result.Ok, result.Code, result.ExitCode, args.Contains("--resume")));
        // The history keeps only the 32 most recent runs and drops the oldest first.
        if (store.Invocations.Count > 32) store.Invocations.RemoveAt(0);
        return result;
    }

    private static DramenexExtCliResult Execute(DramenexExtCatalogCliStore store, string[] args, bool cancelled, object? contractVersion)
    {
        // Output mode is decided before any parsing, so the early denials below can already answer
        // in JSON. "-j" counts the same as "--json".
        var jsonMode = args.Contains("--json") || args.Contains("-j");
        // Every argument is scanned before the cancel and storage checks, so a flagged argument
        // reports its scan code even on a cancelled run. The command is still null here, so such
        // diagnostics carry no command.
        foreach (var arg in args)
            if (DramenexExtTest.ScanTestText(arg) is { } scan) return Deny(store, scan, "/argv", jsonMode, null);
        if (cancelled) return Deny(store, "cancelled", "/signal", jsonMode, null);
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", jsonMode, null);

        string? command = null;
        var flags = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < args.Length; i++)
        {
            // Normalising "-j" here means the flag table only ever holds "--json".
            var arg = args[i] == "-j" ? "--json" : args[i];
            if (arg is "--json" or "--help" or "--quiet" or "--resume" or "--telemetry" or "--no-telemetry") flags[arg] = "true";
            else if (ValueFlags.Contains(arg))
            {
                // A value flag in last position is a usage error pointing at its own name. For
                // example, "--token-ref" gives "/flags/token-ref".
                if (i + 1 >= args.Length) return Deny(store, "invalid_usage", "/flags/" + arg[2..], jsonMode, command);
                // The next argument is taken as the value verbatim, even if it starts with a dash.
                // A repeated flag keeps its last value.
                flags[arg] = args[++i];
            }
            else if (arg.StartsWith('-')) return Deny(store, "unknown_flag", "/flags", jsonMode, command);
            else if (command is null) command = arg;
            else return Deny(store, "invalid_usage", "/argv", jsonMode, command);
        }
        // Telemetry is applied before the contract and command checks, so the choice persists in
        // the store even when this run is denied. When both flags are given, opt-out wins because
        // it is applied second.
        if (flags.ContainsKey("--telemetry")) store.TelemetryOptIn = true;
        if (flags.ContainsKey("--no-telemetry")) store.TelemetryOptIn = false;
        // The flag beats the caller's value. Anything that parses to 1 passes, so "01" is
        // accepted, while "v1" is refused.
        var contract = flags.GetValueOrDefault("--contract-version") ?? contractVersion?.ToString();
        if (contract is not null && (!int.TryParse(contract, out var version) || version != ContractVersion))
            return Deny(store, "unknown_contract_version", "/contractVersion", jsonMode, command);
        var quiet = flags.ContainsKey("--quiet");
        // Help wins over any command, including an unknown one. A run with no command at all also
        // means help.
        if (flags.ContainsKey("--help") || command is null or "help")
            return Succeed(store, jsonMode, quiet, "help", new JsonObject { ["commands"] = new JsonArray(Commands.Select(item => (JsonNode?)item).ToArray()) }, RenderHelp());
        if (!Commands.Contains(command)) return Deny(store, "unknown_command", "/argv", jsonMode, command);

        if (Mutating.Contains(command))
        {
            // Install is mutating but needs no login; publish and yank do.
            if (!store.LoggedIn && command != "install") return Deny(store, "not_logged_in", "/login", jsonMode, command);
            // The limit is checked before the command runs, but the counter only grows in Mutated.
            // Denied mutating runs therefore never use up the budget.
            if (store.MutatingCount >= store.RateLimit) return Deny(store, "rate_limited", "/rateLimit", jsonMode, command);
        }

        switch (command)
        {
            case "login":
            {
                var reference = flags.GetValueOrDefault("--token-ref");
                if (reference is null) return Deny(store, "invalid_usage", "/flags/token-ref", jsonMode, command);
                if (!TokenRef.IsMatch(reference)) return Deny(store, "invalid_token_ref", "/flags/token-ref", jsonMode, command);
                // Authorization is tried first; registration only happens when the nested library
                // reports not_registered.
                var authorized = DramenexExtPublisherAuth.Run(store.Auth, ["--json", "authorize"]);
                // A publisher logging in for the first time is registered, then authorized.
                if (authorized.Code == "not_registered" && DramenexExtPublisherAuth.Run(store.Auth, ["--json", "register"]).Ok)
                    authorized = DramenexExtPublisherAuth.Run(store.Auth, ["--json", "authorize"]);
                // A failed login leaves any earlier login state untouched. The nested code and
                // pointer are passed through, with generic fallbacks when they are absent. Only
                // the reference is stored.
                if (!authorized.Ok) return Deny(store, authorized.Code ?? "invalid_usage", authorized.Pointer ?? "/auth", jsonMode, command);
                (store.TokenRef, store.LoggedIn, store.LoggedOut) = (reference, true, false);
                return Done(store, jsonMode, quiet, command, $"logged in with {reference}");
            }
            // Logout is not mutating: it needs no login, never fails and does not count against
            // the rate limit.
            case "logout":
                (store.TokenRef, store.LoggedIn, store.LoggedOut) = (null, false, true);
                return Done(store, jsonMode, quiet, command, "logged out");
            case "publish":
            {
                DramenexExtCliResult? upload = null;
                // Without --resume no upload step runs, and the plan's upload stays null.
                if (flags.ContainsKey("--resume"))
                {
                    upload = DramenexExtCatalogUpload.Run(store.Upload, ["--json", "resume"]);
                    if (!upload.Ok) return Deny(store, upload.Code ?? "invalid_usage", upload.Pointer ?? "/upload", jsonMode, command);
                    // Resumed stays set even if the index publish below fails.
                    store.Resumed = true;
                }
                var published = DramenexExtCatalogIndex.Run(store.Index, ["--json", "publish"]);
                if (!published.Ok) return Deny(store, published.Code ?? "invalid_usage", published.Pointer ?? "/index", jsonMode, command);
                // Only a string digest is taken; any other shape yields null.
                var digest = published.Json.TryGetProperty("digest", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                // A publish that returns no digest keeps the earlier authoritative digest, so
                // install and yank messages keep naming it.
                store.Prepared = new CatalogCliPlan { Upload = upload, Published = published, Digest = digest };
                (store.Published, store.CatalogReachable, store.AuthoritativeDigest) = (true, true, digest ?? store.AuthoritativeDigest);
                return Mutated(store, jsonMode, quiet, command, $"published {digest}");
            }
            case "install":
            {
                // Install needs a prior publish in this store and is refused once yanked. Nothing
                // here sets Yanked back to false, so a later publish does not lift the refusal.
                if (!store.Published) return Deny(store, "not_published", "/catalog", jsonMode, command);
                if (store.Yanked) return Deny(store, "yanked", "/catalog", jsonMode, command);
                var installed = DramenexExtHostTrust.Run(store.Trust, ["--json", "install"]);
                if (!installed.Ok) return Deny(store, installed.Code ?? "invalid_usage", installed.Pointer ?? "/trust", jsonMode, command);
                store.Installed = true;
                return Mutated(store, jsonMode, quiet, command, $"installed {store.AuthoritativeDigest}");
            }
            case "yank":
            {
                if (!store.Published) return Deny(store, "not_published", "/catalog", jsonMode, command);
                // Yank needs a publish but not a prior install. Its message names the latest
                // authoritative digest.
                var yanked = DramenexExtYankRevoke.Run(store.Yank, ["--json", "yank"]);
                if (!yanked.Ok) return Deny(store, yanked.Code ?? "invalid_usage", yanked.Pointer ?? "/yank", jsonMode, command);
                store.Yanked = true;
                return Mutated(store, jsonMode, quiet, command, $"yanked {store.AuthoritativeDigest}");
            }
            // Only status reaches this branch, because help and unknown commands are handled
            // above. It needs no login and counts nothing.
            default:
                return Done(store, jsonMode, quiet, command, $"catalog: loggedIn={store.LoggedIn} published={store.Published} installed={store.Installed} yanked={store.Yanked}");
        }
    }

    private static DramenexExtCliResult Mutated(DramenexExtCatalogCliStore store, bool jsonMode, bool quiet, string command, string human)
    {
        // The sequence is the count after incrementing, so the first successful mutation is 1.
        store.MutatingCount++;
        store.Audit.Add(new JsonObject { ["command"] = command, ["digest"] = store.AuthoritativeDigest, ["sequence"] = store.MutatingCount });
        // The audit keeps the latest 64 entries, and the file is rewritten whole each time.
        // Entries are deep-cloned because a JsonNode can belong to only one parent, and the
        // originals stay in the audit list.
        if (store.Audit.Count > 64) store.Audit.RemoveAt(0);
        store.Files["dramenex-ext://catalog-cli/audit.json"] = DramenexExtCli.CanonicalJson(new JsonArray(store.Audit.Select(item => (JsonNode?)item.DeepClone()).ToArray())) + "\n";
        return Done(store, jsonMode, quiet, command, human);
    }

    private static DramenexExtCliResult Done(DramenexExtCatalogCliStore store, bool jsonMode, bool quiet, string command, string human)
        => Succeed(store, jsonMode, quiet, command, new JsonObject
        {
            ["authoritativeDigest"] = store.AuthoritativeDigest, ["catalogReachable"] = store.CatalogReachable,
            ["installed"] = store.Installed, ["loggedIn"] = store.LoggedIn, ["loggedOut"] = store.LoggedOut,
            ["published"] = store.Published, ["resumed"] = store.Resumed, ["tokenRef"] = store.TokenRef, ["yanked"] = store.Yanked,
        }, human);

    private static DramenexExtCliResult Succeed(DramenexExtCatalogCliStore store, bool jsonMode, bool quiet, string command, JsonObject fields, string human)
    {
        var document = new JsonObject
        {
            ["command"] = command, ["contract"] = Contract, ["contractVersion"] = ContractVersion, ["documentKind"] = Kind,
            ["executedGuest"] = false, ["liveHttp"] = false, ["ok"] = true, ["status"] = "ok", ["storage"] = Storage,
            ["telemetry"] = new JsonObject { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn },
        };
        // Each field is detached from its source object before being attached here, since a
        // JsonNode can have only one parent. Iterating a copy keeps the removal legal. A field
        // with a base key's name replaces that key.
        foreach (var (key, value) in fields.ToList())
        {
            fields.Remove(key);
            document[key] = value;
        }
        // The canonical text is parsed back and the root cloned, so the element outlives the
        // disposed JsonDocument and matches the printed text.
        var canon = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canon);
        var json = parsed.RootElement.Clone();
        // JSON mode ignores --quiet; quiet only suppresses the human line.
        var stdout = jsonMode ? canon + "\n" : quiet ? "" : human + "\n";
        return new DramenexExtCliResult(true, "ok", null!, 0, command, stdout, "", json, jsonMode, null!, store.Storage, json);
    }

    private static DramenexExtCliResult Deny(DramenexExtCatalogCliStore store, string code, string pointer, bool jsonMode, string? command)
    {
        // Codes not in this table, such as those forwarded from nested libraries, fall back to the
        // base CLI table and then to 1.
        var exitCode = ExitCodes.TryGetValue(code, out var value) ? value : DramenexExtCli.ExitCodes.TryGetValue(code, out var cli) ? cli : 1;
        // Only cancellation gets its own status; its exit code 130 comes from the table.
        var status = code == "cancelled" ? "cancelled" : "failed";
        var canon = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["code"] = code, ["command"] = command, ["contract"] = Contract, ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-diagnostic", ["exitCode"] = exitCode, ["ok"] = false,
            ["pointer"] = pointer, ["status"] = status, ["storage"] = Storage,
        });
        using var parsed = JsonDocument.Parse(canon);
        var json = parsed.RootElement.Clone();
        // In JSON mode the diagnostic goes to stdout and stderr stays empty. Otherwise stdout is
        // empty and stderr gets one line.
        return new DramenexExtCliResult(false, status, code, exitCode, command ?? "", jsonMode ? canon + "\n" : "",
            jsonMode ? "" : $"dramenex-ext: {code}\n", json, jsonMode, pointer, store.Storage, json);
    }
}
