using Dramenex.Daemon.Api;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Resolves the native-work binding of a target scope for the signed-in machine. A scope that is
/// not this machine's, or a machine without credentials, gets no binding; the server-side binding
/// exchange (ExecutionNativeHttpTransport) is not built yet, so other scopes get
/// <see cref="DurableNativeExecutionBindingReason.BindingUnavailable"/>.
/// </summary>
public sealed class ExecutionNativeMachineBindingSource : IDurableNativeExecutionBindingSource
{
    private readonly ServerAuthTokenSource _credentials;

    public ExecutionNativeMachineBindingSource(ServerAuthTokenSource credentials) => _credentials = credentials;

    public async Task<DurableNativeExecutionBindingResolution> ResolveAsync(
        DurableNativeExecutionTargetScope authenticatedScope,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authenticatedScope);
        cancellationToken.ThrowIfCancellationRequested();
        if (await _credentials.GetCredentialsAsync(cancellationToken).ConfigureAwait(false) is null)
        {
            return DurableNativeExecutionBindingResolution.Unavailable(DurableNativeExecutionBindingReason.AuthenticatedMachineRequired);
        }
        return DurableNativeExecutionBindingResolution.Unavailable();
    }

    /// <summary>The server origin native work talks to: an absolute http(s) URL with no path, query or credentials.</summary>
    internal static Uri RequireServerOrigin(Uri serverOrigin)
    {
        ArgumentNullException.ThrowIfNull(serverOrigin);
        if (!serverOrigin.IsAbsoluteUri
            || serverOrigin.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(serverOrigin.UserInfo)
            || serverOrigin.AbsolutePath != "/"
            || !string.IsNullOrEmpty(serverOrigin.Query)
            || !string.IsNullOrEmpty(serverOrigin.Fragment))
        {
            throw new ArgumentException("native_machine_server_origin_invalid", nameof(serverOrigin));
        }
        return serverOrigin;
    }
}
