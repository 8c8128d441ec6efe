namespace Dramenex.HostSupervisor;

/// <summary>Why a daemon did not become healthy: its kind, a short user message and the detail.</summary>
public sealed record DaemonStartDiagnosis(DaemonStartFailureKind Kind, string UserMessage, string Detail);
