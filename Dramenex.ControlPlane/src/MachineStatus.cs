namespace Dramenex.ControlPlane;

/// <summary>Local machine state.</summary>
public sealed record MachineStatus(
    string MachineId,
    string MachineName,
    string OperatingSystem,
    MachineDaemonStatus DaemonStatus,
    int? DaemonProcessId,
    int? DaemonPort,
    string CliVersion,
    string? CodingToolVersion,
    DateTimeOffset? StartedAt,
    DateTimeOffset? LastSeenAt,
    string ConnectionStatus);
