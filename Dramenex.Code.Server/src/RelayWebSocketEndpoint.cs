using System.Net;

namespace Dramenex.Code.Server;

// Resolve o WebSocket do túnel outbound a partir do valor configurado.
//
// O daemon nunca deve anunciar um listener loopback gerenciado como endpoint de
// plano de dados para um peer desta rede. Sem um relay Dramenex explícito e público,
// a resposta autorizada é fail-closed ("endpoint indisponível") em vez de fingir que
// a conexão saiu desta máquina.
internal static class RelayWebSocketEndpoint
{
    public static bool TryBuild(
        HttpContext http,
        bool loopback,
        out string baseUrl,
        out string error
    )
    {
        ArgumentNullException.ThrowIfNull(http);
        if (loopback)
        {
            // Uses the port the request arrived on; a non-positive value yields a URL without a
            // port.
            var port = http.Connection.LocalPort;
            baseUrl = port > 0 ? $"ws://127.0.0.1:{port}" : "ws://127.0.0.1";
            error = "";
            return true;
        }
        // With loopback false the result depends only on configuration, not on who is calling.
        return TryNormalizeExternal(ResolveConfigured(http), out baseUrl, out error);
    }

    public static bool TryBuildViewer(
        HttpContext http,
        bool localDaemon,
        out string baseUrl,
        out string error
    )
    {
        ArgumentNullException.ThrowIfNull(http);
        // A configured URL that fails normalization does not fall through to the unconfigured
        // local branch below; only the narrower loopback exception applies.
        var configured = ResolveConfigured(http);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            if (TryNormalizeExternal(configured, out baseUrl, out error))
                return true;
            // A configuração "localhost" de uma instalação desktop continua
            // alcançável para o próprio WebView local mesmo com TLS ausente do
            // loopback direto; peers LAN ou WAN recebem somente fail-closed.
            if (localDaemon && IsTrustedLocalClient(http) && IsLoopbackConfigured(configured))
            {
                var port = http.Connection.LocalPort;
                baseUrl = port > 0 ? $"ws://127.0.0.1:{port}" : "ws://127.0.0.1";
                error = "";
                return true;
            }
            return false;
        }

        // Reached only when nothing is configured; the Host header must be empty or a loopback
        // name as well, so a loopback connection addressed by a LAN hostname is refused.
        if (
            localDaemon
            && IPAddress.TryParse(http.Connection.RemoteIpAddress?.ToString(), out var remoteIp)
            && IPAddress.IsLoopback(remoteIp)
            && (
                string.IsNullOrWhiteSpace(http.Request.Host.Host)
                || IsLoopbackHost(http.Request.Host.Host)
            )
        )
        {
            var port = http.Connection.LocalPort;
            baseUrl = port > 0 ? $"ws://127.0.0.1:{port}" : "ws://127.0.0.1";
            error = "";
            return true;
        }

        // Non-local callers without configuration get a not-configured error and an empty URL.
        baseUrl = "";
        error = "remote_relay_endpoint_not_configured";
        return false;
    }

    public static bool IsTrustedLocalClient(HttpContext http)
    {
        ArgumentNullException.ThrowIfNull(http);
        var remote = http.Connection.RemoteIpAddress;
        if (
            remote is null
            || !(
                remote.IsIPv4MappedToIPv6 ? IPAddress.IsLoopback(remote.MapToIPv4())
                : IPAddress.IsLoopback(remote)
            )
        )
            return false;
        return string.IsNullOrWhiteSpace(http.Request.Host.Host)
            || IsLoopbackHost(http.Request.Host.Host);
    }

    internal static bool TryNormalizeExternal(
        string configured,
        out string baseUrl,
        out string error
    )
    {
        baseUrl = "";
        if (string.IsNullOrWhiteSpace(configured))
        {
            error = "remote_relay_endpoint_not_configured";
            return false;
        }
        // User info, a query or a fragment makes the URL invalid, since only scheme, authority and
        // path are kept below.
        if (
            !Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var uri)
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0
            || uri.Host.Length == 0
        )
        {
            error = "remote_relay_endpoint_invalid";
            return false;
        }

        // An https or wss URL with a loopback host, and any other scheme such as http or ws,
        // yields null and the same "requires wss" error; https is rewritten to wss.
        var scheme = uri.Scheme.ToLowerInvariant() switch
        {
            "https" or "wss" when uri.IsLoopback || IsLoopbackHost(uri.Host) => null,
            "https" or "wss" => "wss",
            _ => null,
        };
        if (scheme is null)
        {
            error = "remote_relay_requires_wss";
            return false;
        }

        var authority = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
        var normalizedPath = uri.AbsolutePath.TrimEnd('/');
        baseUrl = $"{scheme}://{authority}{normalizedPath}";
        error = "";
        return true;
    }

    /// <summary>
    /// Precedence is DRAMENEX_PUBLIC_SERVER_URL, then Dramenex:PublicServerUrl, then
    /// Dramenex:ServerUrl. Blank values fall through, and null means none is set.
    /// </summary>
    private static string ResolveConfigured(HttpContext http)
    {
        // When no configuration service is registered, only the environment variable can supply a
        // value.
        var config =
            http.RequestServices.GetService(typeof(Microsoft.Extensions.Configuration.IConfiguration))
            as Microsoft.Extensions.Configuration.IConfiguration;
        var configured = Environment
            .GetEnvironmentVariable("DRAMENEX_PUBLIC_SERVER_URL")
            ?.Trim();
        if (string.IsNullOrWhiteSpace(configured))
            configured = config?["Dramenex:PublicServerUrl"]?.Trim();
        if (string.IsNullOrWhiteSpace(configured))
            configured = config?["Dramenex:ServerUrl"]?.Trim();
        return configured;
    }

    /// <summary>
    /// Only the exact name "localhost" (any case) or a literal loopback IP counts; other names are
    /// not resolved.
    /// </summary>
    private static bool IsLoopbackHost(string host) =>
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
        || (
            IPAddress.TryParse(host, out var address)
            && IPAddress.IsLoopback(address)
        );

    /// <summary>
    /// Parses without trimming, unlike TryNormalizeExternal, and is only consulted after
    /// normalization has failed.
    /// </summary>
    private static bool IsLoopbackConfigured(string configured) =>
        Uri.TryCreate(configured, UriKind.Absolute, out var uri) && IsLoopbackHost(uri.Host);
}
