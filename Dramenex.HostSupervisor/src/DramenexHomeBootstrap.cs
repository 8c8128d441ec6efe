/*
 * Seeds a home folder with runtime-profile.json and config.json and reads them back. Both Ensure
 * methods write the profile first on every call. They then either keep an existing config
 * unchanged or create a new one from the defaults. Each returned result reports the config's own
 * serverUrl when one exists. The read helpers swallow malformed JSON and fall back to the Simple
 * profile or null.
 */
using System.Text.Json;
using Dramenex.PlatformServices;

namespace Dramenex.HostSupervisor;

/// <summary>
/// Writes Simple-profile home defaults before the daemon resolves ServiceHosts (server URL must persist before bootstrap).
/// </summary>
public static class DramenexHomeBootstrap
{
    /// <summary>
    /// The default used only when neither an override nor DRAMENEX_SIMPLE_SERVER_URL is set.
    /// </summary>
    public const string DefaultSimpleServerUrl = "http://127.0.0.1:3005";
    /// <summary>
    /// Written only into a newly created config, never into an existing one.
    /// </summary>
    public const int DefaultDaemonLoopbackApiPort = 6090;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private const string ProfileFileName = "runtime-profile.json";
    private const string ConfigFileName = "config.json";

    public static BootstrapResult EnsureSimpleHome(
        string homeDir,
        CoreRuntimeProfile profile = CoreRuntimeProfile.Simple,
        string? serverUrlOverride = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        // Resolving the path makes configPath in the result absolute, resolved against the current
        // folder.
        homeDir = Path.GetFullPath(homeDir);
        Directory.CreateDirectory(homeDir);

        // Precedence: the override, then DRAMENEX_SIMPLE_SERVER_URL, then the default; whitespace
        // is trimmed from either of the first two.
        var serverUrl = ResolveServerUrl(profile, serverUrlOverride);
        // The profile is written before the config check, so it records the newly resolved URL
        // even when an existing config is kept.
        WriteProfile(homeDir, profile, serverUrl);

        var configPath = Path.Combine(homeDir, ConfigFileName);
        if (File.Exists(configPath))
        {
            return new BootstrapResult(CreatedConfig: false, CreatedProfile: true, configPath, ReadServerUrlFromConfig(configPath) ?? serverUrl);
        }

        var config = new Dictionary<string, object?>
        {
            ["serverUrl"] = serverUrl,
            ["daemonLoopbackApiPort"] = DefaultDaemonLoopbackApiPort,
            ["screenServerEnabled"] = true,
        };

        File.WriteAllText(configPath, JsonSerializer.Serialize(config, JsonOptions));
        return new BootstrapResult(CreatedConfig: true, CreatedProfile: true, configPath, serverUrl);
    }

    /// <summary>Deterministic bundled-server home using the given server URL.</summary>
    public static BootstrapResult EnsureBundledLocalHome(
        string homeDir,
        string serverUrl,
        bool bundledLocalMode = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        // Unlike the Simple path, serverUrl is used as given, without trimming.
        ArgumentException.ThrowIfNullOrWhiteSpace(serverUrl);
        homeDir = Path.GetFullPath(homeDir);
        Directory.CreateDirectory(homeDir);
        // The profile is always recorded as Simple here, whatever bundledLocalMode is.
        WriteProfile(homeDir, CoreRuntimeProfile.Simple, serverUrl);

        var configPath = Path.Combine(homeDir, ConfigFileName);
        if (File.Exists(configPath))
        {
            return new BootstrapResult(CreatedConfig: false, CreatedProfile: true, configPath, ReadServerUrlFromConfig(configPath) ?? serverUrl);
        }

        // This matches the Simple config plus the bundledLocalMode flag.
        var config = new Dictionary<string, object?>
        {
            ["serverUrl"] = serverUrl,
            ["bundledLocalMode"] = bundledLocalMode,
            ["daemonLoopbackApiPort"] = DefaultDaemonLoopbackApiPort,
            ["screenServerEnabled"] = true,
        };

        File.WriteAllText(configPath, JsonSerializer.Serialize(config, JsonOptions));
        return new BootstrapResult(CreatedConfig: true, CreatedProfile: true, configPath, serverUrl);
    }

    /// <summary>
    /// A missing file, a missing or non-string "profile" key, an unrecognised name, or unreadable
    /// JSON all yield Simple. Names are matched ignoring case, so "simple" parses.
    /// </summary>
    public static CoreRuntimeProfile ReadProfile(string homeDir)
    {
        try
        {
            var profilePath = Path.Combine(homeDir, ProfileFileName);
            if (!File.Exists(profilePath))
            {
                return CoreRuntimeProfile.Simple;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(profilePath));
            if (doc.RootElement.TryGetProperty("profile", out var profileEl)
                && profileEl.ValueKind == JsonValueKind.String
                && Enum.TryParse<CoreRuntimeProfile>(profileEl.GetString(), ignoreCase: true, out var parsed))
            {
                return parsed;
            }
        }
        catch
        {
            // Ignore malformed profile metadata.
        }

        return CoreRuntimeProfile.Simple;
    }

    /// <summary>
    /// Returns null when config.json is absent, unreadable, or lacks a string serverUrl.
    /// </summary>
    public static string? ReadServerUrl(string homeDir)
    {
        var configPath = Path.Combine(homeDir, ConfigFileName);
        return File.Exists(configPath) ? ReadServerUrlFromConfig(configPath) : null;
    }

    private static string ResolveServerUrl(CoreRuntimeProfile profile, string? serverUrlOverride)
    {
        if (!string.IsNullOrWhiteSpace(serverUrlOverride))
        {
            return serverUrlOverride.Trim();
        }

        var env = Environment.GetEnvironmentVariable("DRAMENEX_SIMPLE_SERVER_URL");
        if (!string.IsNullOrWhiteSpace(env))
        {
            return env.Trim();
        }

        // Every profile value maps to the same default URL.
        return profile switch
        {
            CoreRuntimeProfile.Simple => DefaultSimpleServerUrl,
            _ => DefaultSimpleServerUrl,
        };
    }

    /// <summary>
    /// The profile file is overwritten each time, and seededAtUtc uses the round-trip "O" format,
    /// so its content changes on every call.
    /// </summary>
    private static void WriteProfile(string homeDir, CoreRuntimeProfile profile, string serverUrl)
    {
        var profilePath = Path.Combine(homeDir, ProfileFileName);
        var doc = new Dictionary<string, object?>
        {
            ["profile"] = profile.ToString(),
            ["serverUrl"] = serverUrl,
            ["seededAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
        };

        File.WriteAllText(profilePath, JsonSerializer.Serialize(doc, JsonOptions));
    }

    private static string? ReadServerUrlFromConfig(string configPath)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
            if (doc.RootElement.TryGetProperty("serverUrl", out var urlEl)
                && urlEl.ValueKind == JsonValueKind.String)
            {
                // An empty string is returned as it is. Because it is not null, the ?? fallbacks
                // in the Ensure methods keep it.
                return urlEl.GetString();
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }
}

/// <summary>
/// CreatedProfile is true in every result the Ensure methods build, since the profile is rewritten
/// on each call.
/// </summary>
public sealed record BootstrapResult(
    bool CreatedConfig,
    bool CreatedProfile,
    string ConfigPath,
    string ServerUrl);
