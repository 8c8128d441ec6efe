using System.Reflection;
using System.Text.Json;
using Dramenex.ControlPlane;

namespace Dramenex.PlatformServices.AutoUpdate;

/// <summary>
/// The update channel chosen for this home ({HomeDir}/update-channel.json, "channel") and the
/// Velopack feed URL it selects: DRAMENEX_UPDATE_BASE_URL (or the default update host) plus the
/// channel slug.
/// </summary>
public static class UpdateChannelStore
{
    public static string FilePath => Path.Combine(RuntimeHomePaths.HomeDir, "update-channel.json");

    public static UpdateChannel Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return UpdateChannel.Stable;
            using var document = JsonDocument.Parse(File.ReadAllText(FilePath));
            if (!document.RootElement.TryGetProperty("channel", out var channel) ||
                channel.ValueKind != JsonValueKind.String)
                return UpdateChannel.Stable;
            return channel.GetString()?.Trim().ToLowerInvariant() switch
            {
                "canary" => UpdateChannel.Canary,
                "beta" => UpdateChannel.Beta,
                "dev" => UpdateChannel.Dev,
                _ => UpdateChannel.Stable,
            };
        }
        catch
        {
            return UpdateChannel.Stable;
        }
    }

    public static string VelopackFeedUrl(UpdateChannel channel)
    {
        var baseUrl = Environment.GetEnvironmentVariable("DRAMENEX_UPDATE_BASE_URL") ?? "https://updates.packages.example";
        var slug = channel switch
        {
            UpdateChannel.Beta => "beta",
            UpdateChannel.Canary => "canary",
            UpdateChannel.Dev => "dev",
            _ => "stable",
        };
        return baseUrl.TrimEnd('/') + "/" + slug;
    }
}

/// <summary>The running product's version, from its assembly's informational version.</summary>
public static class VersionProvider
{
    public static string Current { get; } = Read();

    private static string Read()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(VersionProvider).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
