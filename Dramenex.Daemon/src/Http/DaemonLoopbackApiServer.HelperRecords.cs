/*
 * Declares small private data carriers for the loopback API server: deployment status snapshots,
 * push request fields, browser scope identifiers, probe results and endpoints, plus a lease
 * pairing a checkpoint control with a gate.
 */
using Dramenex.CodeAgent.Runtime;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
    /// <summary>
    /// Every positional field except ProcessStartTimeUtcTicks must be supplied; that one defaults
    /// to null, and UpdatedAt is the only timestamp that cannot be null.
    /// </summary>
    private sealed record TargetExtensionDeploymentStatus(
        string Status,
        string? Message,
        int? ProcessId,
        DateTimeOffset? StartedAt,
        string? LogPath,
        string? HealthStatus,
        DateTimeOffset? LastHealthCheckAt,
        DateTimeOffset UpdatedAt,
        long? ProcessStartTimeUtcTicks = null);

    private sealed partial record TargetExtensionDeploymentPushRequest
    {
        public string MachineId { get; init; }

        public string Runtime { get; init; }

        public string Command { get; init; }

        public IReadOnlyList<string> Args { get; init; }

        public string PackageRelativeWorkingDirectory { get; init; }

        public string HealthPath { get; init; }

        public IReadOnlyList<string> Requires { get; init; }

        public IReadOnlyList<string> Capabilities { get; init; }

        public string SourceInstallDirectory { get; init; }

        public string SourceDescriptorPath { get; init; }

        public string PackageZipBase64 { get; init; }
    }

    private sealed record BrowserScope(string SessionId, string AccountId, string MachineId, string DramenexSessionId);

    private sealed record ProbeResult(bool Reachable, long LatencyMs, string? Error);

    /// <summary>
    /// Dispose releases only the gate passed in; Control itself is not disposed by the lease.
    /// </summary>
    private sealed class CheckpointControlLease : IDisposable
    {
        private IDisposable gate;

        public CheckpointControlLease(ICodeAgentCheckpointControl control, IDisposable gate)
        {
            this.gate = gate;
            Control = control;
        }

        public ICodeAgentCheckpointControl Control { get; }

        public void Dispose() => gate.Dispose();
    }

    /// <summary>
    /// As a readonly record struct, two instances compare equal when both Host and Port match.
    /// </summary>
    private readonly record struct ProbeHostPort(string Host, int Port);
}
