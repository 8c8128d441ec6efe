using Dramenex.ExtensionHost;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.Code.Server;

/// <summary>
/// Writes each sidecar lifecycle record (retiring, retired, failed) to the host log.
/// </summary>
internal sealed class SidecarLifecycleLog(ILoggerFactory? loggerFactory) : ISidecarLifecycleAudit
{
    /// <summary>
    /// With no logger factory, records go to a null logger and are dropped.
    /// </summary>
    private readonly ILogger logger = (loggerFactory ?? NullLoggerFactory.Instance).CreateLogger("Dramenex.Code.Server.SidecarLifecycle");

    public void Write(SidecarLifecycleRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Only a failed retirement is logged as a warning; every other state stays at information.
        var level = record.State == SidecarLifecycleState.RetirementFailed ? LogLevel.Warning : LogLevel.Information;
        logger.Log(level, "sidecar {State} digest={PackageDigest} kind={Kind} processes={ProcessCount} actor={Actor} detail={Detail} at={At}",
            record.State, record.PackageDigest, record.Kind, record.Processes.Count, record.Actor, record.Detail, record.At);
    }
}
