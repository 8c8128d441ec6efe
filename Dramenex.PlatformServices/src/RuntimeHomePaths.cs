/*
 * Resolves the runtime home directory and reads the daemon's control-plane port and bearer token
 * from daemon.state.json inside it.
 */
using System.Text.Json;

namespace Dramenex.PlatformServices;

public sealed record DaemonControlPlaneEndpoint(int Port, string? BearerToken);

public static class RuntimeHomePaths
{
    /// <summary>
    /// DRAMENEX_HOME_DIR overrides the default .dramenex folder under the user profile. It is
    /// reread on every access.
    /// </summary>
    public static string HomeDir =>
        Environment.GetEnvironmentVariable("DRAMENEX_HOME_DIR") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dramenex");

    /// <summary>
    /// This follows HomeDir, so it also changes when the environment variable changes.
    /// </summary>
    public static string DaemonStateFile => Path.Combine(HomeDir, "daemon.state.json");

    public static DaemonControlPlaneEndpoint? ReadDaemonControlPlaneEndpoint()
    {
        try
        {
            using FileStream stream = File.OpenRead(DaemonStateFile);
            using JsonDocument doc = JsonDocument.Parse(stream);
            // The port must be a positive integer; otherwise the whole endpoint is null, even if a
            // token is present.
            if (!doc.RootElement.TryGetProperty("httpPort", out JsonElement portEl) ||
                !portEl.TryGetInt32(out int port) ||
                port <= 0)
            {
                return null;
            }
            // A missing or non-string token gives a null token rather than a failed read.
            string? token = doc.RootElement.TryGetProperty("controlServerBearerToken", out JsonElement tokenEl) &&
                            tokenEl.ValueKind == JsonValueKind.String
                ? tokenEl.GetString()
                : null;
            return new DaemonControlPlaneEndpoint(port, token);
        }
        catch
        {
            // A missing or unreadable file or invalid JSON returns null.
            return null;
        }
    }

    public static int? ReadDaemonHttpPort()
    {
        // This is null whenever the endpoint read fails.
        return ReadDaemonControlPlaneEndpoint()?.Port;
    }
}
