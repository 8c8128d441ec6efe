/*
 * Abstractions that turn sandbox launch and exec specs into ProcessStartInfo objects and run them
 * under a timeout. A provider resolves the sandbox runtime, and IsAvailable reports through its
 * out parameter why a runtime cannot be used. The container runtime adds start infos for exec,
 * inspect, start, stop and remove, while the Linux, Windows and delegate runners each pair a start
 * info with a timeout and token.
 */
using System.Diagnostics;

namespace Dramenex.Daemon.Sessions.Isolation;

public interface ISessionIsolationRuntime
{
    string Id { get; }
    bool IsAvailable(out string unavailableReason);
    ProcessStartInfo BuildStartInfo(SandboxLaunchSpec spec);
}

public interface IContainerSessionIsolationRuntime : ISessionIsolationRuntime
{
    ProcessStartInfo BuildExecStartInfo(SandboxExecSpec spec);
    ProcessStartInfo BuildInspectStartInfo(SandboxLaunchSpec spec);
    ProcessStartInfo BuildStartContainerStartInfo(SandboxLaunchSpec spec);
    ProcessStartInfo BuildStopStartInfo(SandboxLaunchSpec spec);
    ProcessStartInfo BuildRemoveStartInfo(SandboxLaunchSpec spec);
}

public interface ISessionIsolationProvider
{
    ISessionIsolationRuntime ResolveSandbox();
}

/// <summary>
/// Builds a command channel bound to one container runtime, environment id and environment root.
/// </summary>
internal interface ISandboxCommandChannelFactory
{
    ISandboxCommandChannel Create(
        IContainerSessionIsolationRuntime runtime,
        string environmentId,
        string environmentRoot);
}

internal interface ILinuxSandboxProcessRunner
{
    Task<LinuxSandboxProcessResult> RunAsync(
        ProcessStartInfo startInfo,
        TimeSpan timeout,
        CancellationToken cancellationToken);
}

internal interface IWindowsSandboxProcessRunner
{
    Task<WindowsSandboxProcessResult> RunAsync(
        ProcessStartInfo startInfo,
        TimeSpan timeout,
        CancellationToken cancellationToken);
}

internal delegate Task<SandboxProcessResult> SandboxProcessRunner(
    ProcessStartInfo startInfo,
    TimeSpan timeout,
    CancellationToken cancellationToken);

/// <summary>
/// Three levels: no network, outbound only, or host networking.
/// </summary>
public enum SandboxNetworkPolicy
{
    None,
    EgressOnly,
    Host
}

/// <summary>
/// Being const, these strings are compiled into any assembly that reads them, so changing a value
/// requires rebuilding those readers.
/// </summary>
public static class ManagedExecutionEnvironmentKinds
{
    public const string Host = "host";
    public const string Sandbox = "sandbox";
}
