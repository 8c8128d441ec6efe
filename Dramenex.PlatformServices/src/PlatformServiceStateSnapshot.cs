/*
 * An immutable snapshot of one module's state file as parsed by the reader.
 */
namespace Dramenex.PlatformServices;

public sealed record PlatformServiceStateSnapshot(
    string ModuleId,
    int ProcessId,
    int? HealthPort,
    int? ScreenPort,
    int? DaemonLoopbackApiPort,
    DateTimeOffset? StartedAt);
