using Dramenex.NativeProcessIsolation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// Qualifies the bounded stdio launch path once at start, off the start path, so that the first
/// workflow TypeScript compile or run does not pay for the probe. The result only decides whether
/// WorkflowVNextTypeScriptRuntimeOptions.Available reports the toolchain; a failure is logged.
/// </summary>
internal sealed class WorkflowVNextTypeScriptHostReadinessService(
    WorkflowVNextTypeScriptRuntimeOptions options,
    ILogger<WorkflowVNextTypeScriptHostReadinessService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            var readiness = await NativeBoundedStdioProcess.QualifyHostLaunchAsync(stoppingToken).ConfigureAwait(false);
            if (!readiness.IsReady)
            {
                logger.LogInformation("Workflow TypeScript host launch not ready: {Reason}", readiness.Reason);
                return;
            }
            if (!options.BundleVerified)
            {
                logger.LogInformation("Workflow TypeScript toolchain bundle not found or not verified at {BundleRoot}", options.BundleRoot);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Workflow TypeScript host readiness probe failed.");
        }
    }
}
