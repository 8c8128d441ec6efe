/*
 * Decides whether the daemon runs in bundled local mode and whether it should bootstrap
 * credentials. The DRAMENEX_BUNDLED_LOCAL variable wins when it holds a recognised true or false
 * value. Otherwise the options flag and then a runtime-profile.json whose profile is "Simple" can
 * turn the mode on. Bootstrapping also needs the effective server URL to point at a loopback host.
 */
using System.Text.Json;
using Dramenex.Daemon.Configuration;

namespace Dramenex.Daemon.Bootstrap;

public static class BundledLocalMode
{
    public static bool IsEnabled(DramenexOptions options, DramenexPaths paths)
    {
        var value = Environment.GetEnvironmentVariable("DRAMENEX_BUNDLED_LOCAL");
        // Unset or unrecognised values such as "maybe" fall through to the options and the profile
        // file.
        if (IsTruthy(value)) return true;
        if (IsFalsy(value)) return false;

        if (options.BundledLocalMode) return true;

        // Read from disk on each call; a missing file, unparsable JSON or an IO error counts as
        // not Simple.
        return HasSimpleRuntimeProfile(paths.HomeDir);
    }

    public static bool ShouldBootstrapCredentials(DramenexOptions options, DramenexPaths paths)
        => IsEnabled(options, paths) && IsLoopbackServer(options.EffectiveServerUrl);

    private static bool HasSimpleRuntimeProfile(string homeDir)
    {
        var path = Path.Combine(homeDir, "runtime-profile.json");
        if (!File.Exists(path)) return false;

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("profile", out var profile) &&
                   string.Equals(profile.GetString(), "Simple", StringComparison.OrdinalIgnoreCase);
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

    private static bool IsLoopbackServer(string serverUrl)
    {
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri)) return false;

        return uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
               || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || uri.Host.Equals("[::1]", StringComparison.OrdinalIgnoreCase)
               || uri.Host.Equals("::1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only "1" is matched exactly; "true" and "yes" in any case also count as true.
    /// </summary>
    private static bool IsTruthy(string? value)
        => string.Equals(value, "1", StringComparison.Ordinal)
           || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
           || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);

    private static bool IsFalsy(string? value)
        => string.Equals(value, "0", StringComparison.Ordinal)
           || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)
           || string.Equals(value, "no", StringComparison.OrdinalIgnoreCase);
}
