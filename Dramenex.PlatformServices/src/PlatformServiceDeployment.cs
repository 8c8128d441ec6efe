/*
 * Decides whether optional platform services run as separate external modules or inside the
 * daemon. External mode is on if the config flag is set or the DRAMENEX_EXTERNAL_PLATFORM_SERVICES
 * environment variable is "1" or "true", and either source alone is enough. ResolveFromHome reads
 * that flag from the home config.json; a missing home, missing file or malformed JSON all leave it
 * false, and the environment variable is still checked.
 */
using System.Text.Json;

namespace Dramenex.PlatformServices;

/// <summary>
/// Resolves whether optional platform services run as external modules or in-daemon.
/// </summary>
public sealed class PlatformServiceDeployment
{
    public bool ExternalMode { get; }

    public PlatformServiceDeployment(bool externalMode) => ExternalMode = externalMode;

    /// <summary>When true, the machine remote service may run in the daemon.</summary>
    public bool RunMachineRemoteInDaemon => !ExternalMode;

    public static PlatformServiceDeployment Resolve(bool configExternalMode = false)
    {
        var env = Environment.GetEnvironmentVariable("DRAMENEX_EXTERNAL_PLATFORM_SERVICES");
        // Any other environment value, including unset, "yes" or "0", leaves the decision to the
        // config flag.
        var externalMode = configExternalMode ||
                           string.Equals(env, "1", StringComparison.Ordinal) ||
                           string.Equals(env, "true", StringComparison.OrdinalIgnoreCase);
        return new PlatformServiceDeployment(externalMode);
    }

    public static PlatformServiceDeployment ResolveFromHome(string? homeDir)
    {
        var configExternal = false;
        if (!string.IsNullOrWhiteSpace(homeDir))
        {
            try
            {
                var configPath = Path.Combine(homeDir, "config.json");
                if (File.Exists(configPath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
                    // Only a JSON true or a string is considered; a JSON number 1 or false leaves
                    // external mode off.
                    if (doc.RootElement.TryGetProperty("platformServicesExternal", out var element) &&
                        (element.ValueKind == JsonValueKind.String || element.ValueKind == JsonValueKind.True))
                    {
                        // The True check comes first and short-circuits, because GetString would
                        // throw on a boolean element.
                        configExternal = element.ValueKind == JsonValueKind.True ||
                                         string.Equals(element.GetString(), "1", StringComparison.Ordinal) ||
                                         string.Equals(element.GetString(), "true", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
                // Ignore malformed config
            }
        }

        return Resolve(configExternal);
    }

    /// <summary>
    /// Case is ignored and blank ids give false, as in PlatformServiceModuleIds.IsPlatformService.
    /// </summary>
    public static bool IsSupportedModule(string moduleId) =>
        PlatformServiceModuleIds.IsPlatformService(moduleId);
}
