/*
 * Runs the fake test services as a small command-line tool over an in-memory store. Run cleans up
 * argv. Execute screens every argument, parses flags and a single command, then dispatches to
 * list, catalog, request or reset. Every outcome is built by Succeed or Deny as canonical JSON,
 * which is also returned parsed. Catalog chains the package-format and signing runners on the
 * store's Packages and Signing state and writes the signed entry into the catalog index. Request
 * resolves a path against the store's files and counts the call. After each run a summary tuple is
 * appended to store.Invocations.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// `dramenex-ext test-services`: the fake services an extension's tests run against, all in the
/// brokered store. <c>catalog</c> packs the seeded fake package, signs it and lists it in the fake
/// catalog; <c>request</c> answers a fake HTTP request from the seeded fixtures (the network is
/// never used, and each call is counted); <c>reset --yes</c> puts the fixtures back.
/// </summary>
public static class DramenexExtTestServices
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-test-services";
    public const string Storage = "brokered-memory";
    /// <summary>
    /// Request resolves short --path values under this prefix, and list shows only the keys that
    /// begin with it.
    /// </summary>
    public const string HttpPrefix = "dramenex-ext://http/fake/";
    /// <summary>
    /// A catalog index lives at this prefix plus the catalog id plus "/index.json"; SeedFakeFiles
    /// and Catalog both build that key.
    /// </summary>
    public const string CatalogPrefix = "dramenex-ext://test-services/catalog/";
    public const int DefaultTimeoutSeconds = 10;

    public static readonly IReadOnlyList<string> Commands = ["catalog", "help", "list", "request", "reset"];
    public static readonly IReadOnlyList<string> Methods = ["DELETE", "GET", "POST", "PUT"];
    /// <summary>
    /// Flags in this set take the next argument as their value; the other recognized flags are
    /// boolean and stored as "true".
    /// </summary>
    private static readonly HashSet<string> ValueFlags = new(StringComparer.Ordinal) { "--contract-version", "--method", "--path", "--request-id", "--timeout" };

    /// <summary>
    /// Keys are codes passed to Deny. A code absent here falls back to DramenexExtCli.ExitCodes and
    /// then to 1.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0, ["unknown_command"] = 2, ["unknown_flag"] = 2, ["invalid_usage"] = 2, ["unknown_method"] = 2,
        ["invalid_timeout"] = 2, ["fake_not_found"] = 2, ["confirmation_required"] = 2,
        ["unknown_contract_version"] = 3, ["unsupported_storage"] = 3, ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4, ["private_token_forbidden"] = 4, ["cancelled"] = 130,
    };

    /// <summary>
    /// Execute denies any store whose Storage differs from the brokered-memory value.
    /// </summary>
    public static DramenexExtTestServicesStore CreateStore(string? storage = null) => new(storage);

    /// <summary>The fake package the catalog service packs: a manifest and a readme.</summary>
    public static void SeedPackageInputs(DramenexExtPackageFormatStore packages)
    {
        packages.PackageId = "dev.example.fakes";
        packages.Publisher = "dev.example";
        packages.Name = "Fakes";
        // The manifest id matches the PackageId set above.
        packages.Inputs["manifest.json"] = "{\"id\":\"dev.example.fakes\",\"version\":\"1.0.0\",\"contributions\":{}}";
        packages.Inputs["README.md"] = "Fake package served by dramenex-ext test-services.\n";
    }

    /// <summary>The HTTP fixtures and the empty fake catalog.</summary>
    public static Dictionary<string, string> SeedFakeFiles(string catalogId) => new(StringComparer.Ordinal)
    {
        [HttpPrefix + "status"] = "{\"ok\":true,\"status\":200}",
        [HttpPrefix + "error"] = "{\"error\":\"fake_failure\",\"ok\":false,\"status\":500}",
        [HttpPrefix + "slow"] = "{\"ok\":true,\"status\":200,\"delaySeconds\":30}",
        [CatalogPrefix + catalogId + "/index.json"] = "{\"catalogId\":\"" + catalogId + "\",\"packages\":[]}",
    };

    public static string RenderHelp()
        => string.Join('\n',
            "dramenex-ext test-services - fake catalog and HTTP services for extension tests (contract-only)",
            string.Empty, "Usage:", "  dramenex-ext test-services list|catalog [--json]",
            "  dramenex-ext test-services request --path <name> [--method GET] [--timeout <s>] [--request-id <id>] [--json]",
            "  dramenex-ext test-services reset --yes", string.Empty, "The network is never used. Storage is brokered-memory.");

    /// <summary>
    /// Builds a new store on every call, so counters, files and telemetry changed by this run are
    /// not seen by the next call of this overload.
    /// </summary>
    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null)
        => Run(CreateStore(storage), argv, cancelled, contractVersion);

    public static DramenexExtCliResult Run(DramenexExtTestServicesStore store, IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
    {
        // Null arguments become empty strings, which are then parsed like any other positional
        // argument.
        var args = argv.Select(item => item ?? "").ToArray();
        var flags = new Dictionary<string, string>(StringComparer.Ordinal);
        // Execute fills flags as it parses, so the record below holds whatever was parsed before
        // an early denial.
        var result = Execute(store, args, flags, cancelled, contractVersion);
        // A missing or non-numeric --timeout parses to 0 and is recorded as the 10-second default;
        // other values are recorded as given.
        int.TryParse(flags.GetValueOrDefault("--timeout"), out var timeout);
        store.Invocations.Add((flags.GetValueOrDefault("--method") ?? "GET", true, flags.GetValueOrDefault("--request-id") ?? "", timeout == 0 ? DefaultTimeoutSeconds : timeout, flags.ContainsKey("--yes")));
        // Keeps at most 32 entries by dropping the oldest.
        if (store.Invocations.Count > 32) store.Invocations.RemoveAt(0);
        return result;
    }

    private static DramenexExtCliResult Execute(DramenexExtTestServicesStore store, string[] args, Dictionary<string, string> flags, bool cancelled, object? contractVersion)
    {
        // JSON mode is read from the raw arguments before parsing, so even the earliest denials
        // render as JSON.
        var jsonMode = args.Contains("--json") || args.Contains("-j");
        // ScanTestText checks every argument before anything else; any non-null result becomes the
        // denial code.
        foreach (var arg in args)
            if (DramenexExtTest.ScanTestText(arg) is { } scan) return Deny(store, scan, "/argv", jsonMode, null);
        if (cancelled) return Deny(store, "cancelled", "/signal", jsonMode, null);
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", jsonMode, null);

        string? command = null;
        // The first positional becomes the command, and a leading test-services gives way to the
        // next positional. So "test-services list" and "list" both run list, and any further
        // positional is invalid_usage.
        for (var i = 0; i < args.Length; i++)
        {
            // -j is the only short alias.
            var arg = args[i] == "-j" ? "--json" : args[i];
            if (arg is "--json" or "--help" or "--quiet" or "--yes" or "--no-network" or "--telemetry" or "--no-telemetry") flags[arg] = "true";
            else if (ValueFlags.Contains(arg))
            {
                // A value flag at the end of argv has no value; the pointer drops the dashes, e.g.
                // /flags/timeout.
                if (i + 1 >= args.Length) return Deny(store, "invalid_usage", "/flags/" + arg[2..], jsonMode, command);
                // Advancing i skips the consumed value so it is not read as a command; a repeated
                // flag keeps its last value.
                flags[arg] = args[++i];
            }
            else if (arg.StartsWith('-')) return Deny(store, "unknown_flag", "/flags", jsonMode, command);
            else if (command is null || command == "test-services") command = arg;
            else return Deny(store, "invalid_usage", "/argv", jsonMode, command);
        }
        // If both telemetry flags appear, --no-telemetry wins because it is applied second; the
        // choice stays on the store.
        if (flags.ContainsKey("--telemetry")) store.TelemetryOptIn = true;
        if (flags.ContainsKey("--no-telemetry")) store.TelemetryOptIn = false;
        // The flag overrides the contractVersion parameter; when neither is given, no version
        // check happens.
        var contract = flags.GetValueOrDefault("--contract-version") ?? contractVersion?.ToString();
        // "1" passes, while "2" or "one" is denied with exit code 3.
        if (contract is not null && (!int.TryParse(contract, out var version) || version != ContractVersion))
            return Deny(store, "unknown_contract_version", "/contractVersion", jsonMode, command);
        var quiet = flags.ContainsKey("--quiet");
        // --help shows help whatever command was named, and so does a call with no command or only
        // test-services.
        if (flags.ContainsKey("--help") || command is null or "help" or "test-services")
            return Succeed(store, jsonMode, quiet, "help", new JsonObject { ["commands"] = Array(Commands) }, RenderHelp());

        switch (command)
        {
            case "list":
                // The http list holds only fixture keys under the HTTP prefix, sorted ordinally,
                // so catalog index files are left out.
                return Succeed(store, jsonMode, quiet, command, new JsonObject
                {
                    ["catalogId"] = store.CatalogId, ["fakes"] = Array(DramenexExtTest.FakeNames),
                    ["http"] = Array(store.Files.Keys.Where(key => key.StartsWith(HttpPrefix, StringComparison.Ordinal)).Order(StringComparer.Ordinal)),
                }, string.Join('\n', DramenexExtTest.FakeNames));
            case "catalog":
                return Catalog(store, jsonMode, quiet);
            case "request":
                return Request(store, flags, jsonMode, quiet);
            case "reset":
                // Without --yes nothing is cleared.
                if (!flags.ContainsKey("--yes")) return Deny(store, "confirmation_required", "/flags/yes", jsonMode, command);
                // Clearing drops the catalog entry and every other file. The seeded fixtures are
                // then restored for the current catalog id and the call counter is zeroed.
                store.Files.Clear();
                foreach (var (key, value) in SeedFakeFiles(store.CatalogId)) store.Files[key] = value;
                store.HttpCalls = 0;
                return Succeed(store, jsonMode, quiet, command, new JsonObject { ["files"] = store.Files.Count }, "test-services: reset");
            default:
                return Deny(store, "unknown_command", "/argv", jsonMode, command);
        }
    }

    private static DramenexExtCliResult Catalog(DramenexExtTestServicesStore store, bool jsonMode, bool quiet)
    {
        // Packs in JSON mode so the digest can be read from the result's JSON.
        var packed = DramenexExtPackageFormat.Run(store.Packages, ["--json", "package-format", "write", "--source", "files"]);
        if (!packed.Ok) return Deny(store, packed.Code ?? "invalid_usage", packed.Pointer ?? "/package", jsonMode, "catalog");
        var created = DramenexExtSigning.Run(store.Signing, ["--json", "signing", "create"]);
        // sign runs only after a successful create; a failed create is carried forward as signed,
        // so one check covers both steps.
        var signed = created.Ok ? DramenexExtSigning.Run(store.Signing, ["--json", "signing", "sign"]) : created;
        if (!signed.Ok) return Deny(store, signed.Code ?? "invalid_usage", signed.Pointer ?? "/signing", jsonMode, "catalog");
        var entry = new JsonObject
        {
            ["digest"] = Prop(packed.Json, "digest"), ["keyId"] = Prop(signed.Json, "keyId"),
            ["packageId"] = store.Packages.PackageId, ["signature"] = Prop(signed.Json, "signature"),
            ["version"] = store.Packages.Version,
        };
        // The entry is cloned because a JsonNode can have only one parent, and entry also goes
        // into the returned document.
        var index = new JsonObject { ["catalogId"] = store.CatalogId, ["packages"] = new JsonArray(entry.DeepClone()) };
        // The index is overwritten with this one package, so repeated catalog runs do not pile up
        // entries.
        store.Files[CatalogPrefix + store.CatalogId + "/index.json"] = DramenexExtCli.CanonicalJson(index);
        return Succeed(store, jsonMode, quiet, "catalog", new JsonObject { ["catalogId"] = store.CatalogId, ["package"] = entry },
            $"test-services: {store.Packages.PackageId} listed in {store.CatalogId}");
    }

    private static DramenexExtCliResult Request(DramenexExtTestServicesStore store, Dictionary<string, string> flags, bool jsonMode, bool quiet)
    {
        var method = flags.GetValueOrDefault("--method") ?? "GET";
        // Matching is case-sensitive, so "get" is unknown_method.
        if (!Methods.Contains(method)) return Deny(store, "unknown_method", "/flags/method", jsonMode, "request");
        var timeout = DefaultTimeoutSeconds;
        // Only 1 to 60 seconds inclusive is accepted; 0, 61 or "abc" gives invalid_timeout.
        if (flags.TryGetValue("--timeout", out var raw) && (!int.TryParse(raw, out timeout) || timeout is < 1 or > 60))
            return Deny(store, "invalid_timeout", "/flags/timeout", jsonMode, "request");
        var path = flags.GetValueOrDefault("--path");
        if (string.IsNullOrWhiteSpace(path)) return Deny(store, "invalid_usage", "/flags/path", jsonMode, "request");
        var uri = path.StartsWith("dramenex-ext://", StringComparison.Ordinal) ? path : HttpPrefix + path.TrimStart('/');
        // The counter rises before the lookup, so a fake_not_found request still counts as a call.
        store.HttpCalls++;
        if (!store.Files.TryGetValue(uri, out var body)) return Deny(store, "fake_not_found", "/flags/path", jsonMode, "request");
        // A fixture that parses to something other than an object is treated as an empty object.
        var response = JsonNode.Parse(body) as JsonObject ?? new JsonObject();
        // A fixture slower than the caller's timeout answers as a timeout, without waiting.
        var timedOut = response["delaySeconds"] is JsonValue delay && delay.GetValue<int>() > timeout;
        // The slow fixture has delaySeconds 30: with the default 10 it answers 504 with a null
        // body, while --timeout 30 returns its body and status 200. Without --request-id the id is
        // "req_" plus the call count.
        return Succeed(store, jsonMode, quiet, "request", new JsonObject
        {
            ["body"] = timedOut ? null : response, ["httpCalls"] = store.HttpCalls, ["method"] = method, ["network"] = false,
            ["requestId"] = flags.GetValueOrDefault("--request-id") ?? $"req_{store.HttpCalls}",
            ["responseStatus"] = timedOut ? 504 : response["status"]?.GetValue<int>() ?? 200, ["timedOut"] = timedOut,
            ["timeoutSeconds"] = timeout, ["uri"] = uri,
        }, $"test-services: {method} {uri}");
    }

    /// <summary>
    /// Copies a property from a runner's JSON result by reparsing its raw text; a non-object result
    /// or a missing property gives null.
    /// </summary>
    private static JsonNode? Prop(JsonElement json, string name)
        => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) ? JsonNode.Parse(value.GetRawText()) : null;

    private static JsonArray Array(IEnumerable<string> values) => new(values.Select(value => (JsonNode?)JsonValue.Create(value)).ToArray());

    private static DramenexExtCliResult Succeed(DramenexExtTestServicesStore store, bool jsonMode, bool quiet, string command, JsonObject fields, string human)
    {
        // The shared envelope is set first, and command fields then overwrite any key with the
        // same name.
        var document = new JsonObject
        {
            ["command"] = command, ["contract"] = Contract, ["contractVersion"] = ContractVersion, ["documentKind"] = Kind,
            ["executedGuest"] = false, ["liveHttp"] = false, ["ok"] = true, ["status"] = "ok", ["storage"] = Storage,
            ["telemetry"] = new JsonObject { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn },
        };
        // Iterates over a copy and detaches each node from fields before reattaching it, since a
        // node may have only one parent.
        foreach (var (key, value) in fields.ToList())
        {
            fields.Remove(key);
            document[key] = value;
        }
        // The canonical text is parsed again and the root cloned, so the returned element outlives
        // the disposed document.
        var canon = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canon);
        var json = parsed.RootElement.Clone();
        // JSON mode prints the canonical document; otherwise --quiet silences the human text.
        var stdout = jsonMode ? canon + "\n" : quiet ? "" : human + "\n";
        return new DramenexExtCliResult(true, "ok", null!, 0, command, stdout, "", json, jsonMode, null!, store.Storage, json);
    }

    private static DramenexExtCliResult Deny(DramenexExtTestServicesStore store, string code, string pointer, bool jsonMode, string? command)
    {
        // For example, "unsupported_storage" takes 3 from this class's table.
        var exitCode = ExitCodes.TryGetValue(code, out var value) ? value : DramenexExtCli.ExitCodes.TryGetValue(code, out var cli) ? cli : 1;
        // Only cancellation has its own status; every other code reports failed.
        var status = code == "cancelled" ? "cancelled" : "failed";
        var canon = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["code"] = code, ["command"] = command, ["contract"] = Contract, ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-diagnostic", ["exitCode"] = exitCode, ["ok"] = false,
            ["pointer"] = pointer, ["status"] = status, ["storage"] = Storage,
        });
        using var parsed = JsonDocument.Parse(canon);
        var json = parsed.RootElement.Clone();
        // In JSON mode the diagnostic goes to stdout as JSON, otherwise to stderr as a one-line
        // message.
        return new DramenexExtCliResult(false, status, code, exitCode, command ?? "", jsonMode ? canon + "\n" : "",
            jsonMode ? "" : $"dramenex-ext: {code}\n", json, jsonMode, pointer, store.Storage, json);
    }
}
