using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// `dramenex-ext dev`: the local dev loop on a virtual project. Each run loads a new version of the
/// project, makes it authoritative and drains the one before it. Contract-only: no guest is
/// executed and nothing is spawned; dev never inherits production secret handles.
/// </summary>
public static class DramenexExtDev
{
    public const string Contract = "dramenex.extensions.cli";
    public const int ContractVersion = 1;
    public const string Kind = "dramenex-ext-dev";
    public const string Storage = "brokered-memory";
    public const string DefaultProject = "dev.example.skill";
    public const string DefaultInvoke = "tools.probe";

    public static readonly IReadOnlyDictionary<string, int> ExitCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ok"] = 0, ["unknown_command"] = 2, ["unknown_flag"] = 2, ["invalid_usage"] = 2,
        ["quiet_verbose_conflict"] = 2, ["unknown_contract_version"] = 3, ["unsupported_storage"] = 3,
        ["secret_in_cli"] = 4, ["host_path_forbidden"] = 4, ["private_token_forbidden"] = 4,
        ["cancelled"] = 130, ["unknown_project"] = 2, ["permission_denied"] = 2,
        ["production_authority_unavailable"] = 2,
    };

    /// <summary>
    /// --production parses as a boolean flag so that it reaches Load, which always refuses it.
    /// </summary>
    private static readonly HashSet<string> BooleanFlags = ["--help", "--json", "--quiet", "--verbose", "--telemetry", "--no-telemetry", "--production"];
    private static readonly HashSet<string> ValueFlags = ["--contract-version", "--project", "--grant", "--invoke"];

    public static DramenexExtDevStore CreateStore(string? storage = null) => new(storage);

    public static string ProjectRoot(string packageId) => DramenexExtDoctorCheck.ProjectRoot(packageId);

    /// <summary>A copy of a test project that the dev store owns.</summary>
    public static DoctorProject RemapToDev(DoctorProject source) => DramenexExtTest.CloneProject(source);

    public static string RenderHelp()
        => string.Join('\n',
            "dramenex-ext dev - local dev loop (contract-only, no guest execution)",
            string.Empty, "Usage:", "  dramenex-ext dev [--json] [--project dramenex-ext://project/<id>/] [--grant <permission>] [--invoke <permission>]", string.Empty,
            "Commands:", "  dev       Load a new version of the project and drain the previous one", "  help      Show this help", string.Empty,
            "Dev never inherits production secret handles. Storage is brokered-memory.");

    public static DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null, string? storage = null)
        => Run(CreateStore(storage), argv, cancelled, contractVersion);

    public static DramenexExtCliResult Run(DramenexExtDevStore store, IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
    {
        // Null arguments become empty strings before scanning and parsing.
        var args = argv.Select(item => item ?? "").ToArray();
        var jsonMode = args.Contains("--json") || args.Contains("-j");
        foreach (var arg in args)
        {
            // Every argument is scanned before the cancel and storage checks. A hit denies with
            // the scan's code and no command.
            var scan = DramenexExtTest.ScanTestText(arg);
            if (scan is not null) return Deny(store, scan, "/argv", jsonMode, null);
        }
        if (cancelled) return Deny(store, "cancelled", "/signal", jsonMode, null);
        if (store.Storage != Storage) return Deny(store, "unsupported_storage", "/storage", jsonMode, null);

        string? command = null;
        var flags = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i] == "-j" ? "--json" : args[i];
            if (BooleanFlags.Contains(arg)) flags[arg] = "true";
            else if (ValueFlags.Contains(arg))
            {
                if (i + 1 >= args.Length) return Deny(store, "invalid_usage", "/flags/" + arg[2..], jsonMode, command);
                // The value is taken verbatim. A repeated flag keeps its last value, so at most
                // one grant is added per run.
                flags[arg] = args[++i];
            }
            else if (arg.StartsWith('-')) return Deny(store, "unknown_flag", "/flags", jsonMode, command);
            else if (command is null) command = arg;
            else return Deny(store, "invalid_usage", "/argv", jsonMode, command);
        }
        // The conflict is checked before telemetry is applied, so a conflicting run leaves the
        // opt-in unchanged.
        if (flags.ContainsKey("--quiet") && flags.ContainsKey("--verbose")) return Deny(store, "quiet_verbose_conflict", "/flags", jsonMode, command);
        if (flags.ContainsKey("--telemetry")) store.TelemetryOptIn = true;
        if (flags.ContainsKey("--no-telemetry")) store.TelemetryOptIn = false;
        // The flag beats the caller's value; anything that parses to 1 passes.
        var contract = flags.GetValueOrDefault("--contract-version") ?? contractVersion?.ToString();
        if (contract is not null && (!int.TryParse(contract, out var version) || version != ContractVersion))
            return Deny(store, "unknown_contract_version", "/contractVersion", jsonMode, command);

        // Help wins over any command. The help document carries no telemetry block.
        if (flags.ContainsKey("--help") || command is null or "help")
            return Succeed(store, jsonMode, flags.ContainsKey("--quiet"), new JsonObject
            {
                ["commands"] = new JsonArray("dev", "help"), ["contract"] = Contract, ["contractVersion"] = ContractVersion,
                ["documentKind"] = Kind + "-help", ["ok"] = true, ["storage"] = Storage,
            }, RenderHelp(), "help");
        // dev is the only working command; anything else, including a command another tool knows,
        // is unknown here.
        if (command != "dev") return Deny(store, "unknown_command", "/argv", jsonMode, command);
        return Load(store, flags, jsonMode);
    }

    private static DramenexExtCliResult Load(DramenexExtDevStore store, Dictionary<string, string> flags, bool jsonMode)
    {
        // Both a bare id and the project URI form from the help are accepted. The prefix is
        // stripped and trailing slashes trimmed, so both forms map to the same id.
        var id = flags.GetValueOrDefault("--project") ?? DefaultProject;
        if (id.StartsWith(DramenexExtDoctorCheck.ProjectPrefix, StringComparison.Ordinal))
            id = id[DramenexExtDoctorCheck.ProjectPrefix.Length..].TrimEnd('/');
        if (!store.Projects.TryGetValue(id, out var project)) return Deny(store, "unknown_project", "/flags/project", jsonMode, "dev");
        // Only the first hazard is reported. Its kind becomes the code, whose exit code comes from
        // these tables or defaults to 1.
        if (project.Hazards.Count > 0)
            return Deny(store, project.Hazards[0].Kind, project.Hazards[0].Pointer, jsonMode, "dev");
        // Production is refused only after the project checks, so an unknown or hazardous project
        // reports that first.
        if (flags.ContainsKey("--production"))
            return Deny(store, "production_authority_unavailable", "/authority", jsonMode, "dev");

        // A grant is stored before the permission check and stays even if this run is denied.
        // Duplicates are ignored.
        if (flags.TryGetValue("--grant", out var grant))
        {
            if (!store.Grants.TryGetValue(id, out var list)) store.Grants[id] = list = [];
            if (!list.Contains(grant, StringComparer.Ordinal)) list.Add(grant);
        }
        // Once a project has a grant list, the invoked permission must be in it. For example, a
        // first run with "--grant net.fetch" and no --invoke checks tools.probe against
        // [net.fetch] and is denied.
        var invoke = flags.GetValueOrDefault("--invoke") ?? DefaultInvoke;
        // A project without grants of its own runs nothing that needs one; only a grant list that
        // lacks the invoked permission refuses.
        if (store.Grants.TryGetValue(id, out var grants) && !grants.Contains(invoke, StringComparer.Ordinal))
            return Deny(store, "permission_denied", "/grants", jsonMode, "dev");

        // Hot reload: the new version becomes authoritative; the one before it drains.
        var previous = store.AuthoritativeVersion;
        // The increment comes first, so the first load is dev-1, and the counter never resets
        // within a store.
        var versionId = $"dev-{++store.VersionSeq}";
        // The new version is recorded as active before the old one is touched.
        store.Versions[versionId] = new DevVersion(versionId, "active", id);
        // A previous id missing from Versions skips draining. An id sits in Draining only within
        // this block and ends in Drained, which grows across runs and is reported whole.
        if (previous is not null && store.Versions.TryGetValue(previous, out var old))
        {
            store.Draining.Add(previous);
            store.Versions[previous] = old with { Status = "drained" };
            store.Draining.Remove(previous);
            store.Drained.Add(previous);
            store.Logs.Add(new DevLog("drained", previous));
        }
        // Authority moves only after the old version is drained.
        store.AuthoritativeVersion = versionId;
        store.LastRoot = project.Root;
        store.Logs.Add(new DevLog("loaded", versionId));
        // Only successful loads are recorded in the invocations; denials reach only the log.
        store.Invocations.Add((project.Root, true, versionId, project.Files.Count, false));

        var document = new JsonObject
        {
            ["authoritativeVersion"] = versionId, ["command"] = "dev", ["contract"] = Contract,
            ["contractVersion"] = ContractVersion, ["documentKind"] = Kind,
            ["drained"] = new JsonArray(store.Drained.Select(item => (JsonNode?)JsonValue.Create(item)).ToArray()),
            ["executedGuest"] = false, ["files"] = project.Files.Count, ["invoke"] = invoke,
            ["language"] = project.Language, ["ok"] = true, ["packageId"] = id,
            ["productionSecretHandlesInherited"] = store.ProductionSecretHandlesInherited,
            ["project"] = project.Root, ["spawn"] = false, ["status"] = "ok", ["storage"] = Storage,
            ["supportTier"] = project.SupportTier,
            ["telemetry"] = new JsonObject { ["enabled"] = store.TelemetryOptIn, ["optIn"] = store.TelemetryOptIn },
        };
        return Succeed(store, jsonMode, flags.ContainsKey("--quiet"), document,
            $"dev: {id} loaded as {versionId}" + (previous is null ? "" : $"; {previous} drained"), "dev");
    }

    private static DramenexExtCliResult Succeed(DramenexExtDevStore store, bool jsonMode, bool quiet, JsonObject document, string human, string command)
    {
        var canon = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canon);
        var json = parsed.RootElement.Clone();
        var stdout = jsonMode ? canon + "\n" : quiet ? "" : human + "\n";
        return new DramenexExtCliResult(true, "ok", null!, 0, command, stdout, "", json, jsonMode, null!, store.Storage, json);
    }

    private static DramenexExtCliResult Deny(DramenexExtDevStore store, string code, string pointer, bool jsonMode, string? command)
    {
        var exitCode = ExitCodes.TryGetValue(code, out var value) ? value : DramenexExtCli.ExitCodes.TryGetValue(code, out var cli) ? cli : 1;
        var status = code == "cancelled" ? "cancelled" : "failed";
        var document = new JsonObject
        {
            ["code"] = code, ["command"] = command, ["contract"] = Contract, ["contractVersion"] = ContractVersion,
            ["documentKind"] = "dramenex-ext-diagnostic", ["executedGuest"] = false, ["exitCode"] = exitCode,
            ["ok"] = false, ["pointer"] = pointer, ["spawn"] = false, ["status"] = status, ["storage"] = Storage,
        };
        var canon = DramenexExtCli.CanonicalJson(document);
        using var parsed = JsonDocument.Parse(canon);
        var json = parsed.RootElement.Clone();
        // Every denial is logged against the current authoritative version, or an empty id before
        // the first load. This includes denials raised before any project is looked up.
        store.Logs.Add(new DevLog("failed:" + code, store.AuthoritativeVersion ?? ""));
        return new DramenexExtCliResult(false, status, code, exitCode, command ?? "", jsonMode ? canon + "\n" : "",
            jsonMode ? "" : $"dramenex-ext: {code}\n", json, jsonMode, pointer, store.Storage, json);
    }
}
