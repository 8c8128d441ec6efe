/*
 * Handles start and stop requests for a target component by reconciling the deployment status file
 * stored beside its descriptor with the recorded process. The status is read first; if the file
 * exists but cannot be read, the request fails and the file is left untouched. Start checks
 * whether the recorded process is still alive and owned, then records the outcome. Stop kills the
 * recorded process only after its ownership is verified. Each path writes the updated status
 * before building the response.
 */
using System.Text.Json;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
    private async Task<object> MutateTargetExtensionDeploymentAsync(JsonElement body, bool start, CancellationToken ct)
    {
        // The descriptor file is required to exist only when starting, so a stop can still be
        // handled after the descriptor is gone.
        var descriptorPath = ResolveTargetExtensionDescriptorPath(RequireString(body, "descriptorPath", "descriptor_path"), requireExistingFile: start);
        // The status file sits beside the descriptor; the home directory is used only when the
        // path has no directory part.
        var stateDir = Path.GetDirectoryName(descriptorPath) ?? _paths.HomeDir;
        var statusPath = Path.Combine(stateDir, "target-deployment-status.json");
        var now = DateTimeOffset.UtcNow;

        var current = await TryReadTargetExtensionStatusAsync(statusPath, ct).ConfigureAwait(false);
        // A status file that exists but yields null counts as corrupt, and the early return keeps
        // it from being overwritten.
        if (File.Exists(statusPath) && current is null)
        {
            var unreadable = UnreadableTargetExtensionStatus();
            return TargetExtensionDeploymentResponse(false, unreadable, unreadable.Message, descriptorPath);
        }

        if (start)
        {
            if (current is null)
            {
                // With no prior status, start writes a fresh "installed" record with no process,
                // and that still counts as success.
                current = new TargetExtensionDeploymentStatus(
                    "installed",
                    "Target component has not been started yet.",
                    null,
                    null,
                    null,
                    "notStarted",
                    now,
                    now,
                    null);
            }
            else if (current.ProcessId is int processId && IsOwnedProcessAlive(processId, current.ProcessStartTimeUtcTicks))
            {
                // The recorded process is alive and its start time matches, so it is reported as
                // running.
                current = current with
                {
                    Status = "running",
                    HealthStatus = "processAlive",
                    LastHealthCheckAt = now,
                    UpdatedAt = now,
                };
            }
            else if (current.ProcessId is not null)
            {
                // Ownership failed: if the process is still alive, its id is kept and marked as a
                // mismatch; if it has exited, the id is cleared.
                var processAlive = IsProcessAlive(current.ProcessId.Value);
                current = current with
                {
                    Status = "failed",
                    Message = processAlive
                        ? "Recorded target component process ownership no longer matches."
                        : "Recorded target component process is no longer running.",
                    ProcessId = processAlive ? current.ProcessId : null,
                    ProcessStartTimeUtcTicks = processAlive ? current.ProcessStartTimeUtcTicks : null,
                    HealthStatus = processAlive ? "processOwnershipMismatch" : "processExited",
                    LastHealthCheckAt = now,
                    UpdatedAt = now,
                };
            }
        }
        else
        {
            // A kill is attempted only when a recorded process is still alive.
            if (current?.ProcessId is int processId && IsProcessAlive(processId))
            {
                // If ownership cannot be verified, the stop is refused and the failure is
                // persisted.
                if (!await TryKillOwnedProcessAndWaitAsync(processId, current.ProcessStartTimeUtcTicks, ct).ConfigureAwait(false))
                {
                    var mismatch = current with
                    {
                        Status = "failed",
                        Message = "Recorded process ownership could not be verified; stop was refused.",
                        HealthStatus = "processOwnershipMismatch",
                        LastHealthCheckAt = now,
                        UpdatedAt = now,
                    };
                    await WriteTargetExtensionStatusAsync(statusPath, mismatch, ct).ConfigureAwait(false);
                    return TargetExtensionDeploymentResponse(false, mismatch, mismatch.Message, descriptorPath);
                }

                current = current with
                {
                    Status = "stopped",
                    Message = "Target component stopped.",
                    ProcessId = null,
                    ProcessStartTimeUtcTicks = null,
                    HealthStatus = "stopped",
                    LastHealthCheckAt = now,
                    UpdatedAt = now,
                };
            }
            else
            {
                // Nothing is running, so the status is replaced with a fresh stopped record that
                // keeps only the log path.
                current = new TargetExtensionDeploymentStatus(
                    "stopped",
                    "Target component was not running.",
                    null,
                    null,
                    current?.LogPath,
                    "stopped",
                    now,
                    now,
                    null);
            }

            // The status is written only if the directory already exists, and the stop still
            // succeeds when it does not.
            if (Directory.Exists(stateDir))
            {
                await WriteTargetExtensionStatusAsync(statusPath, current, ct).ConfigureAwait(false);
            }

            return TargetExtensionDeploymentResponse(true, current, current.Message);
        }

        await WriteTargetExtensionStatusAsync(statusPath, current, ct).ConfigureAwait(false);

        // Success means the status is "running" or "installed"; a "failed" status returns false.
        return TargetExtensionDeploymentResponse(current.Status is "running" or "installed", current, current.Message);
    }
}
