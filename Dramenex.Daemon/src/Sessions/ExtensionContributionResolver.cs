/*
 * Scans the modules folder under the home directory and turns each installed, non-disabled
 * package's manifest contributions into EnabledExtension records, together with a list of refusals
 * that explain what was withheld. ResolveAsync reads the installed-module inventory. It then calls
 * MapInstallDirectories, which indexes every module-install-state.json by module id and version,
 * so each descriptor can be matched to its install directory, state and runtime policy.
 * Quarantined installs and installs that require a manifest of record become refusals before any
 * packaged manifest is read. For the rest, ParseContributions reads the manifest's contributes
 * object, and each contribution class then passes through a capability check. The JSON helpers
 * return null or empty values for missing or wrongly typed properties instead of throwing.
 */
using System.Text.Json;
using Dramenex.ControlPlane;
using Dramenex.ServiceCatalog;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions;

/// <summary>
///     Resolves the agent <b>contributions</b> packaged by installed WASM packages into runtime-ready structures
///     that a <see cref="SessionHost"/> can wire into a session's tool set and system messages:
///     <list type="bullet">
///       <item><b>skills</b> — declared as data in the package manifest (<c>contributes.skills[]</c>), each with an
///         id and a package-relative path (<see cref="ExtensionSkillContribution"/>).</item>
///       <item><b>tools</b> — LLM tool definitions declared in <c>contributes.tools[]</c>.</item>
///       <item><b>mcpServers</b> — user-owned; package manifests must NOT launch external processes, so these
///         contributions are recognised but never spawned.</item>
///       <item><b>adapters</b> — external extension bridges with a contract, an implementation and a command
///         (stdio transport by default).</item>
///     </list>
///     Tools, skills and adapters are gated on the <c>agent.tools.register</c> / <c>agent.skills.register</c> /
///     <c>agent.adapters.register</c> capabilities of the install's runtime policy. Failures are always
///     contained: a single unparseable file or missing directory logs and is skipped; the daemon still boots.
/// </summary>
public sealed class ExtensionContributionResolver
{
    /// <summary>
    /// Fallback manifest name at the install root, used when the install state's ManifestPath is
    /// blank or points at a file that does not exist.
    /// </summary>
    public const string ManifestFileName = "dramenex.module.json";
    /// <summary>
    /// Besides naming the skills folder, this value is the contribution key "skills" that
    /// NoteNonActivatable looks for in a manifest of record.
    /// </summary>
    public const string SkillsDirectoryName = "skills";
    /// <summary>
    /// Refusal codes written into ExtensionContributionRefusal.Code: the first marks declared
    /// mcpServers, the second is raised by NoteNonActivatable.
    /// </summary>
    public const string PackageMcpNotLaunched = "package-mcp-not-launched";
    public const string ContributionNotActivatable = "v2-agent-contribution-not-activatable";

    private readonly string _modulesRoot;
    private readonly ILogger _logger;

    public ExtensionContributionResolver(string homeDir, ILogger logger)
    {
        // A null homeDir throws ArgumentNullException; an empty or whitespace one throws
        // ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        ArgumentNullException.ThrowIfNull(logger);

        // Nothing is read here, so a missing modules folder is only noticed on each ResolveAsync
        // call.
        _modulesRoot = Path.Combine(homeDir, "modules");
        _logger = logger;
    }

    /// <summary>
    ///     Back-compatible convenience: returns only the packages whose contributions are active. Refused packages and
    ///     inert contribution classes are reported only by <see cref="ResolveAsync"/>.
    /// </summary>
    public async Task<IReadOnlyList<EnabledExtension>> ResolveEnabledAsync(CancellationToken ct = default)
        => (await ResolveAsync(ct).ConfigureAwait(false)).Extensions;

    /// <summary>
    ///     Resolves every installed package that is not disabled, including its exact rejection codes.
    /// </summary>
    public async Task<ExtensionResolution> ResolveAsync(CancellationToken ct = default)
    {
        var refusals = new List<ExtensionContributionRefusal>();
        // With no modules folder there is nothing installed, so an empty resolution is returned
        // rather than an error.
        if (!Directory.Exists(_modulesRoot))
        {
            return new ExtensionResolution([], refusals);
        }

        var inventory = new ModuleInstallInventoryReader(_modulesRoot);
        IReadOnlyList<ServiceModuleDescriptor> enabled;
        try
        {
            // The inventory supplies ids, versions and lifecycle only; install directories come
            // separately from the state-file scan in MapInstallDirectories.
            enabled = await inventory.ReadInstalledModulesAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Extension contribution resolver: failed to read installed modules.");
            return new ExtensionResolution([], refusals);
        }

        // Built once per call before the loop, with case-insensitive id and version keys, so every
        // descriptor lookup reuses the same scan.
        var installDirs = MapInstallDirectories();
        var result = new List<EnabledExtension>();
        foreach (var descriptor in enabled)
        {
            ct.ThrowIfCancellationRequested();
            // Disabled packages are skipped without a refusal or a log entry.
            if (descriptor.Lifecycle == ModuleLifecycle.Disabled) continue;

            InstallLocation location = default;
            var found = false;
            if (installDirs.TryGetValue(descriptor.Id, out var locations))
            {
                // An install state whose version matches the descriptor's exactly always wins over
                // other installs of the same module.
                if (locations.TryGetValue(descriptor.Version, out var exact))
                {
                    location = exact;
                    found = true;
                }
                else if (locations.Count > 0)
                {
                    // Fallback when no state matches the version: if states exist for 1.0.0 and
                    // 1.1.0 and 1.1.0 was installed later, 1.1.0 is used; equal InstalledAt values
                    // are broken by version compared as text, so "1.9" sorts above "1.10".
                    location = locations.Values
                        .OrderByDescending(candidate => candidate.InstalledAt)
                        .ThenByDescending(candidate => candidate.Version, StringComparer.OrdinalIgnoreCase)
                        .First();
                    found = true;
                }
            }

            // An unmatched id or a vanished directory is only logged; no refusal is recorded, so
            // such packages are absent from both result lists.
            if (!found || string.IsNullOrWhiteSpace(location.InstallDir) ||
                !Directory.Exists(location.InstallDir))
            {
                _logger.LogWarning(
                    "Extension {ExtensionId} v{Version} is enabled but its install directory was not found; skipping contributions.",
                    descriptor.Id, descriptor.Version);
                continue;
            }

            var state = location.State;
            // Quarantine is checked before any manifest is opened, so a quarantined package's
            // files are never parsed here.
            if (state.Quarantine.Quarantined)
            {
                Refuse(refusals, descriptor, "quarantined",
                    "The installation is quarantined and contributes nothing.");
                continue;
            }

            // A package that requires a manifest of record activates no contributions here: the inspection either
            // refuses it or notes the contribution classes it declares that this host cannot activate yet.
            if (InstalledManifestOfRecord.IsRequired(state))
            {
                // When Inspect blocks, its own code is used, or "manifest-of-record-refused" if it
                // has none; a null message later falls back to the code in Refuse.
                var authority = InstalledManifestOfRecord.Inspect(state, location.InstallDir);
                if (authority.Blocks)
                {
                    Refuse(refusals, descriptor, authority.Code ?? "manifest-of-record-refused",
                        authority.Message);
                }
                else
                {
                    // A non-blocking record still contributes nothing; at most it adds a refusal
                    // that names the declared classes, and the loop then moves on.
                    NoteNonActivatable(refusals, descriptor, state, location.InstallDir);
                }
                continue;
            }

            // Prefer the packaged manifest named by the install state; fall back to the manifest file at the install root.
            var manifestPath = !string.IsNullOrWhiteSpace(location.ManifestPath) && File.Exists(location.ManifestPath)
                ? location.ManifestPath
                : Path.Combine(location.InstallDir, ManifestFileName);

            if (!File.Exists(manifestPath))
            {
                _logger.LogWarning(
                    "Extension {ExtensionId} v{Version}: packaged manifest {Manifest} not found; skipping contributions.",
                    descriptor.Id, descriptor.Version, manifestPath);
                continue;
            }

            // Skill paths and adapters are later resolved against this folder, which is the
            // manifest's own directory and may differ from the install directory; the install
            // directory is used only when GetDirectoryName returns null.
            var packageRoot = Path.GetDirectoryName(Path.GetFullPath(manifestPath)) ?? location.InstallDir;

            ModuleManifest manifest;
            try
            {
                // A manifest that cannot be read is logged and skipped without a refusal, so one
                // bad package does not stop the others.
                manifest = await ModuleManifestReader.ReadFileAsync(manifestPath, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Extension {ExtensionId} v{Version}: failed to read packaged manifest; skipping contributions.",
                    descriptor.Id, descriptor.Version);
                continue;
            }

            // An unsupported protocol or manifest version is also skipped with only a warning.
            if (!ModuleManifestCompatibility.IsSupported(manifest))
            {
                _logger.LogWarning(
                    "Extension {ExtensionId} v{Version}: manifest protocol {ProtocolVersion} / manifestVersion {ManifestVersion} is not supported; skipping contributions.",
                    descriptor.Id, descriptor.Version, manifest.ProtocolVersion, manifest.ManifestVersion);
                continue;
            }

            // Parsing happens before gating, so the counts in the stripping logs reflect what the
            // manifest declared.
            var (tools, skills, mcpServers, adapters) = ParseContributions(manifest);

            // A declared MCP server is recognised but NEVER launched: an external process a package ships only
            // gets connected once the user adds it to user-owned MCP config. Report it as a refusal so
            // the settings router can explain why an enabled extension exposes no tools.
            if (mcpServers.Count > 0)
            {
                // The package is still added to the result with its other contributions; the
                // message lists the server ids, e.g. "(alpha, beta)".
                Refuse(refusals, descriptor, PackageMcpNotLaunched,
                    $"MCP servers declared by a package manifest are not launched ({string.Join(", ", mcpServers)}). " +
                    "Add them as user-owned MCP servers to use them.");
            }

            // Gate each contribution class on its capability in the install's runtime policy; a missing grant
            // strips that class rather than dropping the whole package.
            if (tools.Count > 0 && !CapabilityGrantResolver.PolicyGrantsCapability(location.RuntimePolicy,
                "agent.tools.register",
                null,
                location.State.PackageDigest,
                default))
            {
                _logger.LogInformation(
                    "Extension {ExtensionId} v{Version}: stripping {ToolCount} tool contribution(s) — install policy lacks {Capability}.",
                    descriptor.Id, descriptor.Version, tools.Count, "agent.tools.register");
                // Only this class is emptied; the package still reaches the result below with its
                // skills and adapters.
                tools = [];
            }

            if (skills.Count > 0 && !CapabilityGrantResolver.PolicyGrantsCapability(location.RuntimePolicy,
                "agent.skills.register",
                null,
                location.State.PackageDigest,
                default))
            {
                _logger.LogInformation(
                    "Extension {ExtensionId} v{Version}: stripping {SkillCount} skill contribution(s) — install policy lacks {Capability}.",
                    descriptor.Id, descriptor.Version, skills.Count, "agent.skills.register");
                skills = [];
            }

            if (adapters.Count > 0 && !CapabilityGrantResolver.PolicyGrantsCapability(location.RuntimePolicy,
                "agent.adapters.register",
                null,
                location.State.PackageDigest,
                default))
            {
                _logger.LogInformation(
                    "Extension {ExtensionId} v{Version}: stripping {AdapterCount} adapter contribution(s) - install policy lacks {Capability}.",
                    descriptor.Id, descriptor.Version, adapters.Count,
                    "agent.adapters.register");
                adapters = [];
            }

            // A package is added even when every class is empty or was stripped, so an
            // EnabledExtension may carry no contributions at all.
            result.Add(new EnabledExtension(descriptor.Id, descriptor.Version, packageRoot, tools, skills, adapters));
        }

        return new ExtensionResolution(result, refusals);
    }

    private void Refuse(List<ExtensionContributionRefusal> refusals, ServiceModuleDescriptor descriptor, string code,
        string message)
    {
        // The stored message falls back to the code when none is given, so consumers always get
        // text; the log keeps the raw message.
        refusals.Add(new ExtensionContributionRefusal(descriptor.Id, descriptor.Version, code, message ?? code));
        _logger.LogWarning(
            "Extension {ExtensionId} v{Version}: contributions not activated ({Code}). {Message}",
            descriptor.Id, descriptor.Version, code, message);
    }

    /// <summary>
    ///     Names the contribution classes (tools, skills, mcp) a verified manifest of record declares. A package
    ///     cannot activate these yet, so the refusal explains why. A record with no such declaration refuses
    ///     nothing here.
    /// </summary>
    private void NoteNonActivatable(List<ExtensionContributionRefusal> refusals, ServiceModuleDescriptor descriptor,
        ModuleInstallState state, string installDirectory)
    {
        // When no verified record can be read, nothing is refused here.
        var record = InstalledManifestOfRecord.TryReadVerified(state, installDirectory);
        if (record is null)
        {
            return;
        }

        // A class counts only if its key holds a non-empty array: "tools": [] is ignored, while
        // tools [x] plus mcp [y] gives the message "declares tools, mcp".
        var declared = new[] { "tools", SkillsDirectoryName, "mcp" }
            .Where(kind => record.Contributions.TryGetProperty(kind, out var value) &&
                           value.ValueKind == JsonValueKind.Array && value.GetArrayLength() > 0)
            .ToArray();
        if (declared.Length == 0)
        {
            return;
        }

        Refuse(refusals, descriptor, ContributionNotActivatable,
            "The manifest of record declares " + string.Join(", ", declared) +
            ", which this host cannot activate for a WASM package yet.");
    }

    private Dictionary<string, Dictionary<string, InstallLocation>> MapInstallDirectories()
    {
        var result = new Dictionary<string, Dictionary<string, InstallLocation>>(StringComparer.OrdinalIgnoreCase);
        IEnumerable<string> stateFiles;
        try
        {
            // The search recurses to any depth. AttributesToSkip = 0 includes hidden and system
            // files that the defaults would skip, and ToList forces enumeration inside the try so
            // that errors raised while iterating are caught too.
            stateFiles = Directory.EnumerateFiles(_modulesRoot, "module-install-state.json",
                new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Extension contribution resolver: failed to enumerate install states.");
            return result;
        }

        foreach (var stateFile in stateFiles)
        {
            ModuleInstallState? state;
            try
            {
                using var stream = ModuleInstallStateFile.OpenRead(stateFile);
                // The stream is disposed before the next file is opened.
                state = JsonSerializer.Deserialize<ModuleInstallState>(stream, ControlPlaneJson.Options);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Unreadable or malformed state files are dropped silently; other exception types
                // are not caught here.
                continue;
            }

            // States without a module id cannot be matched to a descriptor and are ignored.
            if (state is null || string.IsNullOrWhiteSpace(state.ModuleId)) continue;
            // The install directory is the folder holding the state file, not a path read from its
            // contents.
            var installDir = Path.GetDirectoryName(stateFile);
            if (string.IsNullOrWhiteSpace(installDir)) continue;

            // Inner dictionaries are case-insensitive too, so "1.0.0-Beta" and "1.0.0-beta" share
            // one slot.
            if (!result.TryGetValue(state.ModuleId, out var versions))
            {
                versions = new Dictionary<string, InstallLocation>(StringComparer.OrdinalIgnoreCase);
                result[state.ModuleId] = versions;
            }

            // If two folders hold states with the same id and version, the one enumerated last
            // overwrites the earlier entry.
            versions[state.Version] = new InstallLocation(
                installDir,
                state.ManifestPath,
                state.RuntimePolicy,
                state.Permissions,
                state.Version,
                state.InstalledAt,
                state);
        }

        return result;
    }

    private static (IReadOnlyList<JsonElement> Tools, IReadOnlyList<ExtensionSkillContribution> Skills,
        IReadOnlyList<string> McpServers, IReadOnlyList<ExtensionAdapterContribution> Adapters) ParseContributions(
        ModuleManifest manifest)
    {
        // A manifest with no contributes object, or a non-object one, yields four empty lists
        // instead of an error.
        if (manifest.Extensions is null ||
            !manifest.Extensions.TryGetValue("contributes", out var contributes) ||
            contributes.ValueKind != JsonValueKind.Object)
        {
            return ([], [], [], []);
        }

        var tools = new List<JsonElement>();
        if (contributes.TryGetProperty("tools", out var toolsElement) && toolsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var tool in toolsElement.EnumerateArray())
            {
                if (tool.ValueKind == JsonValueKind.Object)
                {
                    // Clone detaches each tool from the manifest's JSON document, so the element
                    // stays usable after that document is released.
                    tools.Add(tool.Clone());
                }
            }
        }

        // Skills with a missing/empty id or path are dropped.
        var skills = new List<ExtensionSkillContribution>();
        if (contributes.TryGetProperty("skills", out var skillsElement) &&
            skillsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var skill in skillsElement.EnumerateArray())
            {
                if (skill.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Non-string values count as missing here, so a numeric id such as 5 drops the
                // skill.
                var id = GetString(skill, "id");
                var path = GetString(skill, "path");
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                // The title defaults to the id and the description to an empty string; the raw
                // entry is cloned alongside the parsed fields.
                skills.Add(new ExtensionSkillContribution(
                    id,
                    GetString(skill, "title") ?? id,
                    GetString(skill, "description") ?? string.Empty,
                    path,
                    skill.Clone()));
            }
        }

        var mcpServers = new List<string>();
        if (contributes.TryGetProperty("mcpServers", out var mcpElement) &&
            mcpElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var server in mcpElement.EnumerateArray())
            {
                if (server.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Only the id of each server is kept, for the refusal message; entries without a
                // string id are dropped.
                var serverId = GetString(server, "id");
                if (!string.IsNullOrEmpty(serverId))
                {
                    mcpServers.Add(serverId);
                }
            }
        }

        var adapters = new List<ExtensionAdapterContribution>();
        if (contributes.TryGetProperty("adapters", out var adaptersElement) &&
            adaptersElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var adapter in adaptersElement.EnumerateArray())
            {
                if (adapter.ValueKind != JsonValueKind.Object) continue;
                // An adapter needs a contractId, an implementationId and a command; if any is
                // blank, the whole entry is dropped.
                var contractId = GetString(adapter, "contractId");
                var implementationId = GetString(adapter, "implementationId");
                var command = GetString(adapter, "command");
                if (string.IsNullOrWhiteSpace(contractId) || string.IsNullOrWhiteSpace(implementationId) ||
                    string.IsNullOrWhiteSpace(command))
                    continue;

                // The transport defaults to "stdio", args keep only non-blank strings, and env
                // keys are compared case-sensitively.
                adapters.Add(new ExtensionAdapterContribution(
                    contractId,
                    implementationId,
                    GetString(adapter, "transport") ?? "stdio",
                    command,
                    GetStringArray(adapter, "args"),
                    GetStringDictionary(adapter, "env", StringComparer.Ordinal),
                    adapter.Clone()));
            }
        }

        return (tools, skills, mcpServers, adapters);
    }

    /// <summary>
    /// Returns null both when the property is missing and when it is not a JSON string, e.g. for
    /// "title": 3.
    /// </summary>
    private static string? GetString(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Example: args ["--x", "", 3, " "] yields ["--x"]; a missing or non-array property yields an
    /// empty array.
    /// </summary>
    private static string[] GetStringArray(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
            .Select(item => item.GetString()!)
            .ToArray();
    }

    /// <summary>
    /// Always returns a dictionary, empty when the property is missing or is not a JSON object.
    /// </summary>
    private static Dictionary<string, string> GetStringDictionary(
        JsonElement element,
        string property,
        StringComparer comparer)
    {
        var result = new Dictionary<string, string>(comparer);
        if (!element.TryGetProperty(property, out var values) || values.ValueKind != JsonValueKind.Object)
        {
            return result;
        }

        foreach (var entry in values.EnumerateObject())
        {
            // Entries with blank names or non-string values are skipped; a repeated name keeps its
            // last value because the indexer overwrites.
            if (string.IsNullOrWhiteSpace(entry.Name))
            {
                continue;
            }

            if (entry.Value.ValueKind == JsonValueKind.String &&
                entry.Value.GetString() is { } value)
            {
                result[entry.Name] = value;
            }
        }

        return result;
    }

    /// <summary>
    /// A flattened copy of the state's fields plus the state itself; the default value used in
    /// ResolveAsync has a null InstallDir and is never used unless the found flag was set.
    /// </summary>
    private readonly record struct InstallLocation(
        string InstallDir,
        string? ManifestPath,
        ModuleRuntimePolicy? RuntimePolicy,
        IReadOnlyList<string>? Permissions,
        string Version,
        DateTimeOffset InstalledAt,
        ModuleInstallState State);
}
