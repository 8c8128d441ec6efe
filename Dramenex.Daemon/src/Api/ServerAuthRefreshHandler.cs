/*
 * Handler in an HttpClient pipeline that adds authorization to outgoing requests. It reads the
 * server origin once from options. For each request it looks up credentials from
 * ServerAuthTokenSource only when the request is not a probe, targets that origin, and is not a
 * native refresh or session call.
 */
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Api;

/// <summary>
/// Attaches the current credentials to requests addressed to the configured server origin.
/// Auth probes, the native refresh/session endpoints and requests to any other origin pass
/// through untouched.
/// </summary>
public sealed class ServerAuthRefreshHandler : DelegatingHandler
{
    private const string NativeRefreshPath = "/v3/auth/native/refresh";
    private const string NativeSessionPath = "/v3/auth/native/sessions";

    private readonly ServerAuthTokenSource _tokens;
    private readonly Uri? _serverOrigin;

    public ServerAuthRefreshHandler(ServerAuthTokenSource tokens, IOptions<DramenexOptions> options)
    {
        _tokens = tokens;
        // If EffectiveServerUrl does not parse as an absolute URI, the origin stays null and no
        // request is ever treated as a server request, so none gets credentials.
        _serverOrigin = Uri.TryCreate(options.Value.EffectiveServerUrl, UriKind.Absolute, out var origin) ? origin : null;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Probe requests are forwarded before the origin check, so they stay unauthenticated even
        // when they target the server.
        if (request.Options.TryGetValue<bool>(ServerApiClient.AuthProbeOption, out var isAuthProbe) && isAuthProbe)
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (!IsDramenexServerRequest(request.RequestUri))
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        var path = request.RequestUri?.AbsolutePath ?? string.Empty;
        // This is a case-insensitive suffix match, so "/api/v3/auth/native/refresh" also skips the
        // credential lookup.
        if (!path.EndsWith(NativeRefreshPath, StringComparison.OrdinalIgnoreCase)
            && !path.EndsWith(NativeSessionPath, StringComparison.OrdinalIgnoreCase))
        {
            Credentials? credentials = await _tokens.GetCredentialsAsync(cancellationToken).ConfigureAwait(false);
            // When no usable credentials exist, the request still goes out, just without
            // authorization.
            if (credentials is not null)
                DpopRequestExtensions.AddDramenexAuthorization(request, credentials, null);
        }

        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private bool IsDramenexServerRequest(Uri? requestUri) =>
        _serverOrigin is not null
        && requestUri is not null
        && requestUri.IsAbsoluteUri
        && string.Equals(requestUri.Scheme, _serverOrigin.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(requestUri.IdnHost, _serverOrigin.IdnHost, StringComparison.OrdinalIgnoreCase)
        && requestUri.Port == _serverOrigin.Port;
}
