/*
 * Reads a local daemon's home directory (settings.json, daemon.state.json, machine.profile.json,
 * config.json) to describe the machine, find its loopback API endpoint and edit its profile.
 * ListRuntimeHomes gives the root home plus membership subdirectories. ListMachines, UpdateProfile
 * and Disconnect all go through TryResolveMachine, which takes the machine id from settings or
 * uses "local" when only a state file exists. Daemon state counts only when its recorded pid names
 * a running process, so online status and the live endpoint follow that process. Malformed JSON in
 * any of these files yields defaults or false instead of an exception.
 */
#nullable enable
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Daemon.Api;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial record LocalMachineView;

    /// <summary>
    /// Request body for profile edits; the JSON names are pinned to camelCase here, and either
    /// field may be null.
    /// </summary>
    private sealed record MachineSettingsBody(
        [property: JsonPropertyName("displayName")] string? DisplayName,
        [property: JsonPropertyName("projectRoot")] string? ProjectRoot);

    /// <summary>
    /// Request body carrying an ordered list of machine ids under "machineIds".
    /// </summary>
    private sealed record MachineOrderBody(
        [property: JsonPropertyName("machineIds")] IReadOnlyList<string> MachineIds);

    private static class LocalDaemonProbe
    {
        /// <summary>
        /// The result always starts with rootHome. Each non-link subdirectory of
        /// rootHome/machine-memberships follows in enumeration order. A missing memberships
        /// directory yields just [rootHome].
        /// </summary>
        internal static IReadOnlyList<string> ListRuntimeHomes(string rootHome)
        {
            var homes = new List<string> { rootHome };
            var membershipsRoot = Path.Combine(rootHome, "machine-memberships");
            if (!Directory.Exists(membershipsRoot))
            {
                return homes;
            }

            // If enumeration itself fails partway, the homes gathered so far are still returned.
            try
            {
                foreach (var directory in Directory.EnumerateDirectories(membershipsRoot))
                {
                    try
                    {
                        // Symbolic links and junctions are skipped, so only real directories under
                        // machine-memberships become homes. An error on one entry drops only that
                        // entry.
                        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                        {
                            continue;
                        }
                        homes.Add(directory);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return homes;
        }

        /// <summary>
        /// A home holds at most one machine, so this gives a one-item list or an empty one.
        /// </summary>
        internal static IReadOnlyList<LocalMachineView> ListMachines(string homeDir)
        {
            return TryResolveMachine(homeDir, null, out var machine) && machine is not null
                ? [machine]
                : [];
        }

        /// <summary>
        /// A null or blank machineId accepts whatever id resolves. Otherwise the resolved id must
        /// match it exactly.
        /// </summary>
        internal static bool TryResolveMachine(string homeDir, string? machineId, out LocalMachineView? machine)
        {
            machine = null;
            var settingsPath = Path.Combine(homeDir, "settings.json");
            var statePath = Path.Combine(homeDir, "daemon.state.json");
            // A home with neither file is not a machine at all.
            if (!File.Exists(settingsPath) && !File.Exists(statePath))
            {
                return false;
            }

            var storedMachineId = ReadSettingsMachineId(settingsPath);
            var resolvedMachineId = storedMachineId;
            // Example: daemon.state.json exists but settings.json is missing or has no string id,
            // so the id becomes "local". With only settings.json and no id, the method returns
            // false.
            if (string.IsNullOrWhiteSpace(resolvedMachineId) && File.Exists(statePath))
            {
                resolvedMachineId = "local";
            }
            if (string.IsNullOrWhiteSpace(resolvedMachineId))
            {
                return false;
            }
            // The comparison is ordinal and case-sensitive, so "Local" does not match "local".
            if (!string.IsNullOrWhiteSpace(machineId) &&
                !string.Equals(resolvedMachineId, machineId, StringComparison.Ordinal))
            {
                return false;
            }

            // The same millisecond timestamp fills every time slot of the view, so all of them
            // read as the moment of the probe.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // hasState is true only when the state file parses and its pid is running. The
            // loopback port and token read here are discarded.
            var hasState = TryReadDaemonState(
                statePath,
                out var controlPort,
                out var cliVersion,
                out _,
                out _,
                out var capabilityContract);
            var profile = ReadProfile(homeDir);
            var machineName = Environment.MachineName;
            var platform = AndroidTarget.PlatformLabel();
            // The online flag and the attached runtime details both need a live daemon and a
            // profile that is not disconnected. Display name falls back to the OS machine name,
            // project root to UserProfile/DramenexProjects, and cliVersion to "local".
            machine = new LocalMachineView(
                resolvedMachineId,
                hasState && !profile.Disconnected,
                now,
                now,
                now,
                null,
                new
                {
                    machineName,
                    displayName = string.IsNullOrWhiteSpace(profile.DisplayName) ? machineName : profile.DisplayName,
                    platform,
                    cliVersion = cliVersion ?? "local",
                    localHome = homeDir,
                    projectRoot = string.IsNullOrWhiteSpace(profile.ProjectRoot)
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DramenexProjects")
                        : profile.ProjectRoot,
                    capabilities = new
                    {
                        daemonApi = true,
                        terminal = true,
                        codeAgent = true,
                        projectionBroker = true,
                    },
                    disconnected = profile.Disconnected,
                },
                hasState && !profile.Disconnected ? new
                {
                    ControlPort = controlPort,
                    CliVersion = cliVersion,
                    CapabilityContract = capabilityContract,
                } : null,
                1,
                hasState ? 1 : 0,
                now);
            // Once an id resolves this returns true even when the daemon is not running; the view
            // is then offline with null runtime details.
            return true;
        }

        /// <summary>
        /// The profile is read from the home that TryResolveMachineRuntime reports, not from
        /// homeDir itself, and the same fallbacks as the machine view apply. Both outputs stay
        /// empty strings on failure.
        /// </summary>
        internal static bool TryGetMaterializationDefaults(
            string homeDir,
            string machineId,
            out string projectRoot,
            out string machineName)
        {
            projectRoot = string.Empty;
            machineName = string.Empty;
            if (!TryResolveMachineRuntime(homeDir, machineId, out var resolvedHome, out _))
            {
                return false;
            }
            var profile = ReadProfile(resolvedHome);
            machineName = string.IsNullOrWhiteSpace(profile.DisplayName) ? Environment.MachineName : profile.DisplayName;
            projectRoot = string.IsNullOrWhiteSpace(profile.ProjectRoot)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DramenexProjects")
                : profile.ProjectRoot;
            return true;
        }

        /// <summary>
        /// Both fields are replaced, not merged, so a null or blank argument clears the stored
        /// value. The with expression keeps Disconnected unchanged, so editing the profile does not
        /// reconnect a machine.
        /// </summary>
        internal static bool UpdateProfile(string homeDir, string machineId, string? displayName, string? projectRoot)
        {
            if (!TryResolveMachine(homeDir, machineId, out _))
            {
                return false;
            }
            var profile = ReadProfile(homeDir);
            WriteProfile(homeDir, profile with
            {
                DisplayName = Clean(displayName, 120),
                ProjectRoot = Clean(projectRoot, 1024),
            });
            return true;
        }

        /// <summary>
        /// Once the flag is written, the machine view reports offline and drops runtime details
        /// even while the daemon process keeps running.
        /// </summary>
        internal static bool Disconnect(string homeDir, string machineId)
        {
            if (!TryResolveMachine(homeDir, machineId, out _))
            {
                return false;
            }
            var profile = ReadProfile(homeDir);
            WriteProfile(homeDir, profile with { Disconnected = true });
            return true;
        }

        /// <summary>
        /// Every member is optional. A missing file gives null names and Disconnected false.
        /// </summary>
        private sealed record MachineProfile
        {
            public string? DisplayName { get; init; }
            public string? ProjectRoot { get; init; }
            public bool Disconnected { get; init; }
        }

        /// <summary>
        /// A read error, bad JSON or a literal null all give an empty profile. The next
        /// WriteProfile then persists only the defaults plus the change being made, so fields from
        /// an unreadable file are lost.
        /// </summary>
        private static MachineProfile ReadProfile(string homeDir)
        {
            var path = Path.Combine(homeDir, "machine.profile.json");
            try
            {
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<MachineProfile>(File.ReadAllText(path), BundledLocalRuntime.JsonOptions) ?? new MachineProfile()
                    : new MachineProfile();
            }
            catch
            {
                return new MachineProfile();
            }
        }

        /// <summary>
        /// The directory is created first so the temp write cannot fail for a missing folder. The
        /// profile then replaces machine.profile.json in one move instead of being rewritten in
        /// place.
        /// </summary>
        private static void WriteProfile(string homeDir, MachineProfile profile)
        {
            Directory.CreateDirectory(homeDir);
            var path = Path.Combine(homeDir, "machine.profile.json");
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(profile, BundledLocalRuntime.JsonOptions));
            File.Move(tempPath, path, overwrite: true);
        }

        /// <summary>
        /// Example: "  My Box  " becomes "My Box"; "   " becomes null; a 130-character name keeps
        /// its first 120 characters.
        /// </summary>
        private static string? Clean(string? value, int maxLength)
        {
            var normalized = value?.Trim();
            if (string.IsNullOrEmpty(normalized))
            {
                return null;
            }
            return normalized.Length <= maxLength ? normalized : normalized[..maxLength];
        }

        /// <summary>
        /// A running daemon's state file wins when it records a positive loopback port. Otherwise,
        /// including when a live state has port 0, port and token come from config.json.
        /// </summary>
        internal static bool TryGetDaemonLoopbackApiEndpoint(
            string homeDir,
            out DaemonLoopbackApiEndpoint? endpoint)
        {
            endpoint = null;
            var statePath = Path.Combine(homeDir, "daemon.state.json");
            if (TryReadDaemonState(
                    statePath,
                    out var controlPort,
                    out var cliVersion,
                    out var daemonLoopbackApiPort,
                    out var daemonLoopbackApiBearerToken,
                    out var capabilityContract)
                && daemonLoopbackApiPort > 0)
            {
                endpoint = new DaemonLoopbackApiEndpoint(
                    daemonLoopbackApiPort,
                    daemonLoopbackApiBearerToken);
                return true;
            }

            // LocalRuntimeConfig.Read always yields a positive port, so once this branch is
            // reached the method returns true even when no daemon is running.
            var config = BundledLocalRuntime.LocalRuntimeConfig.Read(homeDir);
            if (config.DaemonLoopbackApiPort <= 0)
            {
                return false;
            }
            endpoint = new DaemonLoopbackApiEndpoint(
                config.DaemonLoopbackApiPort,
                config.DaemonLoopbackApiBearerToken);
            return true;
        }

        /// <summary>
        /// No config fallback here: true requires a running daemon whose state file records a
        /// positive loopback port.
        /// </summary>
        internal static bool TryGetLiveDaemonLoopbackApiEndpoint(
            string homeDir,
            out DaemonLoopbackApiEndpoint? endpoint)
        {
            endpoint = null;
            var statePath = Path.Combine(homeDir, "daemon.state.json");
            if (!TryReadDaemonState(
                    statePath,
                    out _,
                    out _,
                    out var daemonLoopbackApiPort,
                    out var daemonLoopbackApiBearerToken,
                    out _)
                || daemonLoopbackApiPort <= 0)
            {
                return false;
            }

            endpoint = new DaemonLoopbackApiEndpoint(
                daemonLoopbackApiPort,
                daemonLoopbackApiBearerToken);
            return true;
        }

        /// <summary>
        /// "machineId" is checked before "MachineId", and values that are not strings are ignored.
        /// An empty string is returned as is; the caller treats it as blank. Only JSON parse errors
        /// are turned into null here.
        /// </summary>
        private static string? ReadSettingsMachineId(string settingsPath)
        {
            if (!File.Exists(settingsPath))
            {
                return null;
            }
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                if (document.RootElement.TryGetProperty("machineId", out var machineId)
                    && machineId.ValueKind == JsonValueKind.String)
                {
                    return machineId.GetString();
                }
                if (document.RootElement.TryGetProperty("MachineId", out var machineIdLegacy)
                    && machineIdLegacy.ValueKind == JsonValueKind.String)
                {
                    return machineIdLegacy.GetString();
                }
            }
            catch (JsonException)
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// All outputs are reset first, so a false result leaves zeros and nulls. Success needs a
        /// positive integer pid of a running process. The other fields are optional and keep their
        /// defaults when absent or of the wrong kind.
        /// </summary>
        private static bool TryReadDaemonState(
            string statePath,
            out int controlPort,
            out string? startedWithCliVersion,
            out int daemonLoopbackApiPort,
            out string? daemonLoopbackApiBearerToken,
            out JsonElement? capabilityContract)
        {
            controlPort = 0;
            daemonLoopbackApiPort = 0;
            daemonLoopbackApiBearerToken = null;
            capabilityContract = null;
            startedWithCliVersion = null;
            if (!File.Exists(statePath))
            {
                return false;
            }
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(statePath));
                var root = document.RootElement;
                if (!root.TryGetProperty("pid", out var pidElement))
                {
                    return false;
                }
                // A pid of 0 or -5 is rejected here before any process lookup.
                if (!pidElement.TryGetInt32(out var pid) || pid <= 0)
                {
                    return false;
                }
                if (!IsProcessAlive(pid))
                {
                    return false;
                }
                if (root.TryGetProperty("httpPort", out var portElement) && portElement.TryGetInt32(out var port))
                {
                    controlPort = port;
                }
                if (root.TryGetProperty("daemonLoopbackApiPort", out var daemonPortElement)
                    && daemonPortElement.TryGetInt32(out var daemonPort))
                {
                    daemonLoopbackApiPort = daemonPort;
                }
                if (root.TryGetProperty("daemonLoopbackApiBearerToken", out var daemonTokenElement)
                    && daemonTokenElement.ValueKind == JsonValueKind.String)
                {
                    daemonLoopbackApiBearerToken = daemonTokenElement.GetString();
                }
                if (root.TryGetProperty("startedWithCliVersion", out var versionElement)
                    && versionElement.ValueKind == JsonValueKind.String)
                {
                    startedWithCliVersion = versionElement.GetString();
                }
                if (root.TryGetProperty("capabilityContract", out var capabilityElement)
                    && capabilityElement.ValueKind == JsonValueKind.Object)
                {
                    // Clone is needed because the using statement disposes the document on return;
                    // the clone no longer depends on it.
                    capabilityContract = capabilityElement.Clone();
                }
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// GetProcessById throws when no process has that id, and any exception here counts as not
        /// alive.
        /// </summary>
        private static bool IsProcessAlive(int pid)
        {
            try
            {
                var process = Process.GetProcessById(pid);
                return !process.HasExited;
            }
            catch
            {
                return false;
            }
        }
    }

    private sealed partial record LocalRuntimeConfig(
        int DaemonLoopbackApiPort,
        string? DaemonLoopbackApiBearerToken)
    {
        /// <summary>
        /// A missing file, bad JSON, or a port that is absent, not an integer, or not positive all
        /// give port 6090. The token is kept only when it is a JSON string.
        /// </summary>
        internal static LocalRuntimeConfig Read(string homeDir)
        {
            var path = Path.Combine(homeDir, "config.json");
            if (!File.Exists(path))
            {
                return new LocalRuntimeConfig(6090, null);
            }

            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                var root = document.RootElement;
                var port = root.TryGetProperty("daemonLoopbackApiPort", out var portElement)
                    && portElement.TryGetInt32(out var parsedPort)
                    && parsedPort > 0
                    ? parsedPort
                    : 6090;
                var token = root.TryGetProperty("daemonLoopbackApiBearerToken", out var tokenElement)
                    && tokenElement.ValueKind == JsonValueKind.String
                    ? tokenElement.GetString()
                    : null;
                return new LocalRuntimeConfig(port, token);
            }
            catch (JsonException)
            {
                return new LocalRuntimeConfig(6090, null);
            }
        }
    }

    /// <summary>
    /// One browsable location, serialized with fixed lowercase names name, path and kind.
    /// </summary>
    internal sealed record MachineBrowseRoot(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("kind")] string Kind);
}
