namespace Dramenex.ControlPlane;

/// <summary>Local machine state.</summary>
public sealed record MachineStatus(
    string Id,
    string Host,
    string OperatingSystem,
    MachineDaemonStatus DaemonStatus,
    int? Pid,
    int? Port,
    string CliVersion,
    string? DesktopHostVersion,
    DateTimeOffset? StartedAt,
    DateTimeOffset? LastHeartbeat,
    string FriendlyStatus);
