using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// `dramenex-ext render --target github|gitlab|azure`: renders the CI pipeline file that runs the
/// local gate in an external CI. Contract-only: the file is written into the brokered store, no
/// CI is contacted and nothing is spawned. `gate` commands are handed to the local gate and any
/// other command to the base CLI.
/// </summary>
public static class DramenexExtCiTemplates
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-ci-templates";
    public const string Storage = "brokered-memory";
    public const string Prefix = "dramenex-ext://ci-templates/";

    public static readonly IReadOnlyList<string> Commands = ["help", "list", "render"];

    /// <summary>Each target's pipeline file, relative to the project root.</summary>
    public static readonly IReadOnlyDictionary<string, string> Targets = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["azure"] = "azure-pipelines.yml",
        ["github"] = ".github/workflows/dramenex-ext.yml",
        ["gitlab"] = ".gitlab-ci.yml",
    };

    /// <summary>The steps every pipeline runs, in order: the local gate with the network off.</summary>
    public static readonly IReadOnlyList<string> Steps =
        ["dramenex-ext dist install --json", "dramenex-ext gate matrix --json --network off", "dramenex-ext gate prove --json --network off"];

    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0, ["unknown_command"] = 2, ["unknown_flag"] = 2, ["invalid_usage"] = 2, ["unknown_target"] = 2,
        ["unknown_contract_version"] = 3, ["unsupported_storage"] = 3, ["secret_in_cli"] = 4,
        ["host_path_forbidden"] = 4, ["private_token_forbidden"] = 4, ["cancelled"] = 130,
    };

    public static DramenexExtCiTemplatesStore CreateStore(string? storage = null) => new(storage);

    public static string RenderHelp()
        => string.Join('\n',
            "dramenex-ext ci-templates - render CI pipelines that run the local gate (contract-only)",
            string.Empty, "Usage:", "  dramenex-ext render --target github|gitlab|azure [--json]", "  dramenex-ext list [--json]", string.Empty,
            "No CI is contacted; the pipeline is written to dramenex-ext://ci-templates/. Storage is brokered-memory.");

    /// <summary>The pipeline text for a target; the same for every run.</summary>
    public static string RenderPipeline(string target)
    {
        var lines = new List<string>();
        // Any target other than github or gitlab gets the Azure layout. Execute only passes names
        // found in Targets.
        switch (target)
        {
            case "github":
                lines.AddRange(["name: dramenex-ext", "on: [push, pull_request]", "jobs:", "  gate:", "    runs-on: ubuntu-latest", "    steps:", "      - uses: actions/checkout@v4"]);
                // Steps are emitted in their listed order for every target, so all three pipelines
                // run the same gate.
                lines.AddRange(Steps.Select(step => "      - run: " + step));
                break;
            case "gitlab":
                lines.AddRange(["gate:", "  image: mcr.microsoft.com/dotnet/sdk:10.0", "  script:"]);
                lines.AddRange(Steps.Select(step => "    - " + step));
                break;
            default:
                lines.AddRange(["trigger: [main]", "pool:", "  vmImage: ubuntu-latest", "steps:"]);
                lines.AddRange(Steps.Select(step => "  - script: " + step));
                break;
        }
        // The text always ends with one newline, and that newline is covered by the digest in
        // Execute.
        return string.Join('\n', lines) + "\n";
    }

    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null)
        => Run(CreateStore(storage), argv, cancelled, contractVersion);

    public static DramenexExtCliResult Run(DramenexExtCiTemplatesStore store, IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
    {
        var result = Execute(store, argv.Select(item => item ?? "").ToArray(), cancelled, contractVersion);
        // This history records the status and the UTF-8 byte count of stdout, and keeps only the
        // latest 32 runs.
        store.Invocations.Add((result.Command, result.Ok, result.Status, Encoding.UTF8.GetByteCount(result.Stdout), false));
        if (store.Invocations.Count > 32) store.Invocations.RemoveAt(0);
        return result;
    }

    private static DramenexExtCliResult Execute(DramenexExtCiTemplatesStore store, string[] args, bool cancelled, object? contractVersion)
    {
        var jsonMode = args.Contains("--json") || args.Contains("-j");
        foreach (var arg in args)
        {
            var scan = DramenexExtTest.ScanTestText(arg);
            if (scan is not null) return Deny(store, scan, "/argv", jsonMode, null);
        }
        if (cancelled) return Deny(store, "cancelled", "/signal", jsonMode, null);
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", jsonMode, null);
        // The command is the first argument without a dash, skipping the values of the two value
        // flags. For "--target github render", the first pick is "github" at 1. It follows
        // --target, so the search resumes at 2 and finds "render".
        var commandAt = System.Array.FindIndex(args, arg => !arg.StartsWith('-'));
        while (commandAt > 0 && args[commandAt - 1] is "--target" or "--contract-version")
            commandAt = System.Array.FindIndex(args, commandAt + 1, arg => !arg.StartsWith('-'));
        var command = commandAt < 0 ? null : args[commandAt];
        // Gate runs go to the local gate with the full argument list before local flag parsing, so
        // gate-only flags never meet this parser. The scan, cancel and storage checks above still
        // apply to them.
        if (command == "gate") return DramenexExtLocalGate.Run(store.Gate, args, cancelled, contractVersion);
        // Any other named command goes to the base CLI with its own store; only help, list and
        // render stay here.
        if (command is not null and not "help" and not "list" and not "render") return DramenexExtCli.Run(store.Cli, args, cancelled, contractVersion);

        // The contract starts from the caller's value, and a --contract-version flag overrides it.
        string? target = null, contract = contractVersion?.ToString();
        bool help = false, quiet = false;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--json" or "-j": break;
                case "--help": help = true; break;
                case "--quiet": quiet = true; break;
                // Telemetry changes stick in the store even if a later check denies the run.
                case "--telemetry": store.TelemetryOptIn = true; break;
                case "--no-telemetry": store.TelemetryOptIn = false; break;
                case "--target" or "--contract-version":
                    if (i + 1 >= args.Length) return Deny(store, "invalid_usage", "/flags/" + args[i][2..], jsonMode, command);
                    // The value is taken verbatim, so "render --target --json" sets the target to
                    // "--json", which then fails as unknown_target.
                    if (args[i] == "--target") target = args[++i]; else contract = args[++i];
                    break;
                default:
                    if (args[i].StartsWith('-')) return Deny(store, "unknown_flag", "/flags", jsonMode, command);
                    // Only the argument picked as the command may be positional; any other
                    // positional argument is a usage error.
                    if (i != commandAt) return Deny(store, "invalid_usage", "/argv", jsonMode, command);
                    break;
            }
        }
        if (contract is not null && (!int.TryParse(contract, out var version) || version != ContractVersion))
            return Deny(store, "unknown_contract_version", "/contractVersion", jsonMode, command);
        // Help wins over list and render, and a run with no command at all also means help.
        if (help || command is null or "help")
            return Succeed(store, jsonMode, quiet, Document("help", new JsonObject { ["commands"] = Array(Commands), ["targets"] = Array(Targets.Keys) }), RenderHelp(), "help");
        if (command == "list")
            return Succeed(store, jsonMode, quiet, Document("list", new JsonObject { ["targets"] = Array(Targets.Keys) }), string.Join('\n', Targets.Keys), "list");

        // Only render needs a target. A missing target is a usage error, and an unlisted one is
        // unknown_target.
        if (target is null) return Deny(store, "invalid_usage", "/flags/target", jsonMode, command);
        if (!Targets.TryGetValue(target, out var file)) return Deny(store, "unknown_target", "/flags/target", jsonMode, command);
        var text = RenderPipeline(target);
        var path = Prefix + target + "/" + file;
        store.Files[path] = text;
        // SHA-256 over the UTF-8 text, as lowercase hex behind "sha256:". That gives 64 hex
        // digits, the same for every run of a target.
        var digest = "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        var document = Document("render", new JsonObject
        {
            ["content"] = text, ["digest"] = digest, ["file"] = file, ["path"] = path,
            ["steps"] = Array(Steps), ["target"] = target,
        });
        return Succeed(store, jsonMode, quiet, document, $"dramenex-ext ci-templates: rendered {file} for {target}", "render");
    }

    /// <summary>
    /// Fields are moved, not copied, and replace any base key of the same name. Each is removed
    /// from its source first because a JsonNode can have only one parent.
    /// </summary>
    private static JsonObject Document(string command, JsonObject fields)
    {
        var document = new JsonObject
        {
            ["command"] = command, ["contract"] = Contract, ["contractVersion"] = ContractVersion,
            ["documentKind"] = Kind, ["executedGuest"] = false, ["hostWrite"] = false, ["liveCi"] = false,
            ["ok"] = true, ["spawn"] = false, ["status"] = "ok", ["storage"] = Storage,
        };
        foreach (var (key, value) in fields.ToList())
        {
            fields.Remove(key);
            document[key] = value;
        }
        return document;
    }

    /// <summary>
    /// This helper hides System.Array inside the class, which is why the command search calls
    /// System.Array.FindIndex by its full name.
    /// </summary>
    private static JsonArray Array(IEnumerable<string> values) => new(values.Select(value => (JsonNode?)JsonValue.Create(value)).ToArray());

    private static DramenexExtCliResult Succeed(DramenexExtCiTemplatesStore store, bool jsonMode, bool quiet, JsonObject document, string human, string command)
    {
        // Telemetry is added last, so it shows the state after this run's flags.
        document["telemetry"] = new JsonObject { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn };
        var canon = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canon);
        var json = parsed.RootElement.Clone();
        var stdout = jsonMode ? canon + "\n" : quiet ? "" : human + "\n";
        return new DramenexExtCliResult(true, "ok", null!, 0, command, stdout, "", json, jsonMode, null!, store.Storage, json);
    }

    private static DramenexExtCliResult Deny(DramenexExtCiTemplatesStore store, string code, string pointer, bool jsonMode, string? command)
    {
        // Unknown codes fall back to the base CLI table and then to 1.
        var exitCode = ExitCodes.TryGetValue(code, out var value) ? value : DramenexExtCli.ExitCodes.TryGetValue(code, out var cli) ? cli : 1;
        var status = code == "cancelled" ? "cancelled" : "failed";
        var canon = DramenexExtCli.CanonicalJson(new JsonObject
        {
            ["code"] = code, ["command"] = command, ["contract"] = Contract, ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-diagnostic", ["exitCode"] = exitCode, ["ok"] = false,
            ["pointer"] = pointer, ["spawn"] = false, ["status"] = status, ["storage"] = Storage,
        });
        using var parsed = JsonDocument.Parse(canon);
        var json = parsed.RootElement.Clone();
        return new DramenexExtCliResult(false, status, code, exitCode, command ?? "", jsonMode ? canon + "\n" : "",
            jsonMode ? "" : $"dramenex-ext: {code}\n", json, jsonMode, pointer, store.Storage, json);
    }
}
