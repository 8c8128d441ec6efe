namespace Dramenex.Daemon.ManagedDependencies;

/// <summary>
/// Stand-in: the native CLIProxy sign-in runs the CLIProxy companion packaged in the Android
/// service (AndroidCliProxyInstallation), which this build has no device for. The loopback routes
/// only call it when that installation is available; here every begin is refused after the
/// installation check, and no operation is ever open.
/// </summary>
public sealed class ManagedCliProxyNativeSignIn(ManagedCliProxyRuntime runtime)
{
    private readonly ManagedCliProxyRuntime _runtime = runtime;

    public async Task<ManagedCliProxyNativeSignInFlow> BeginAsync(string accountId, ManagedCliProxyProvider provider, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        _ = await AndroidCliProxyInstallation.VerifyAsync(cancellationToken).ConfigureAwait(false);
        throw new PlatformNotSupportedException($"Native {provider} sign-in needs the Android CLIProxy companion.");
    }

    public Task<ManagedCliProxyConnection> CompleteAsync(string accountId, ManagedCliProxyProvider provider, string operationId, CancellationToken cancellationToken)
        => throw new InvalidOperationException("native_cliproxy_operation_not_found");

    public Task<bool> CancelAsync(string accountId, ManagedCliProxyProvider provider, string operationId)
        => Task.FromResult(false);

    public bool Accept(string accountId, ManagedCliProxyProvider provider, string operationId) => false;

    public Task StopAsync() => Task.CompletedTask;
}

public sealed record ManagedCliProxyNativeSignInFlow(string OperationId, string AuthorizationUrl);
