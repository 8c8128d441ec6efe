using System.Text.Json;

namespace Dramenex.Daemon.Infra;

/// <summary>
/// Resolved connection info for the two infrastructure tiers Dramenex depends on:
/// the openclaw gateway (WebSocket JSON-RPC service-connect endpoint) and the
/// optional Ollama inference server. Read once at startup; live URL changes
/// would require a daemon restart, which matches how the rest of config works.
///
/// Both fields are <c>null</c> when no value is configured — callers wire
/// "Unconfigured" dependency states against that rather than guessing defaults.
/// The gateway URL is normalised on the way in: openclaw's service-connect
/// endpoint is WebSocket-native and config.json carries the canonical WebSocket
/// form (<c>ws://127.0.0.1:8095/gateway</c>), but Dramenex's probing surface uses
/// <see cref="System.Net.Http.HttpClient"/> against a <c>/health</c> route on
/// the same host, so the URL is translated to HTTP before it leaves this layer.
/// </summary>
public sealed class InfraConfig
{
    /// <summary>
    /// Base URL of the openclaw gateway's HTTP companion (e.g.
    /// <c>http://127.0.0.1:8095</c>). The WebSocket-style value stored in
    /// <c>config.json</c>'s <c>openclawGatewayUrl</c> field is translated: the
    /// <c>ws://</c> / <c>wss://</c> scheme is rewritten to <c>http://</c> /
    /// <c>https://</c>, and the path is left in place. Returns <c>null</c> when
    /// the config entry is absent.
    /// </summary>
    public string? OpenclawGatewayUrl { get; init; }

    /// <summary>
    /// Optional Ollama inference server URL (e.g.
    /// <c>http://127.0.0.1:11434</c>). The Ollama wire API is HTTP-or-HTTPS only
    /// (Ollama does not speak WS), so whatever the config entry holds is used as
    /// is; the daemon's HTTP client will surface a clear error if a non-HTTP
    /// scheme is supplied. Returns <c>null</c> when the config entry is absent.
    /// </summary>
    public string? OllamaUrl { get; init; }

    /// <summary>
    /// Resolves gateway + Ollama URLs from <c>~/.dramenex/config.json</c>. Returns
    /// a record with both fields <c>null</c> when no value is configured for
    /// them — callers should wire "Unconfigured" dependency states against the
    /// null rather than guessing defaults. Tests inject a reader delegate to
    /// bypass IO entirely.
    /// </summary>
    public static InfraConfig Resolve(Func<string?>? configReader = null)
    {
        // Each key calls the reader and parses the JSON separately, so the config file is read
        // twice per Resolve.
        var gateway = ReadConfigValue(configReader, "openclawGatewayUrl");
        var ollama = ReadConfigValue(configReader, "ollamaUrl");
        return new InfraConfig
        {
            OpenclawGatewayUrl = NormalizeToHttp(gateway),
            OllamaUrl = string.IsNullOrWhiteSpace(ollama) ? null : ollama,
        };
    }

    /// <summary>
    /// Normalises an openclaw gateway URL to its HTTP-side base for the daemon's
    /// probing surface. WebSocket endpoints (ws:// / wss://) are rewritten to the
    /// HTTP equivalents; plain HTTP-or-HTTPS strings are passed through unchanged;
    /// null/whitespace inputs return null so the caller can wire an "Unconfigured"
    /// dependency state.
    /// <para>
    /// The rewrite is a scheme swap (<c>ws</c>→<c>http</c>, <c>wss</c>→<c>https</c>)
    /// and nothing else — the host, port, and path are preserved.
    /// </para>
    /// </summary>
    internal static string? NormalizeToHttp(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (url.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
            return "http://" + url[5..];
        if (url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            return "https://" + url[6..];
        // Any other scheme, or a value with no scheme, is returned unchanged.
        return url;
    }

    /// <summary>Test seam: read a string property from a JSON config blob.</summary>
    private static string? ReadConfigValue(Func<string?>? reader, string key)
    {
        try
        {
            var json = (reader ?? DefaultConfigReader)();
            if (string.IsNullOrWhiteSpace(json)) return null;
            using var doc = JsonDocument.Parse(json);
            // TryGetProperty throws when the root is not an object. That is caught below and
            // yields null.
            if (!doc.RootElement.TryGetProperty(key, out var el)) return null;
            // Numbers, booleans and JSON null are treated as absent.
            if (el.ValueKind != JsonValueKind.String) return null;
            var v = el.GetString();
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        catch
        {
            // Malformed JSON and read failures both look the same as "not configured".
            return null;
        }
    }

    /// <summary>Default reader — reads the same file the rest of the daemon reads.</summary>
    public static Func<string?> DefaultConfigReader { get; } = () =>
    {
        try
        {
            var home = Environment.GetEnvironmentVariable("DRAMENEX_HOME_DIR");
            // "~" alone maps to the profile. "~/x" maps to "{profile}/x" because the two
            // characters after the start are skipped.
            if (home is not null && home.StartsWith('~'))
            {
                var up = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                home = home.Length == 1 ? up : Path.Combine(up, home[2..].TrimStart('/', '\\'));
            }
            // The DRAMENEX_HOME_DIR override wins; a leading tilde expands to the
            // user profile.
            home ??= Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".dramenex");
            // Other override values are used as given, so a relative one resolves against the
            // working directory.
            var path = Path.Combine(home, "config.json");
            // A missing file yields null, the same as an unconfigured value.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            return null;
        }
    };
}
