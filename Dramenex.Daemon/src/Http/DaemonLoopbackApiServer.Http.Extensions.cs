/*
 * Resolves a checkpoint controller for a resumable session and supervises a launched target
 * extension process. The checkpoint path checks the requested workspace scope, the session
 * identity and the session metadata. It then takes a per-session operation from the checkpoint
 * registry and returns it inside a lease together with a live or detached controller. The
 * supervision path drains the process output into a size-capped log and waits for exit. Only when
 * ownership was committed does it record a terminal status, under a semaphore keyed by deployment
 * root.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Resume;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer
{
    /// <summary>
    /// Each check throws InvalidOperationException on failure, so callers get either a usable lease
    /// or an exception.
    /// </summary>
    private async Task<CheckpointControlLease> ResolveResumableSessionCheckpointControlAsync(
        JsonElement body,
        string sessionId,
        CancellationToken ct)
    {
        if (!ExecutionTargetPathPolicy.TryNormalizeAbsolute(
                RequireString(body, "workspaceRoot", "workspace_root"),
                out var expectedWorkspaceRoot))
        {
            throw new InvalidOperationException("checkpoint workspace scope is invalid");
        }

        var credentials = await _serverCredentials.GetCredentialsAsync(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("session checkpoint authentication is unavailable");
        var session = await _resumableSessionResolver
            .ResolveExactMetadataAsync(sessionId, credentials, null, ct)
            .ConfigureAwait(false);
        // The resolver's answer is compared ordinally with the requested id, so an id differing
        // only in case is rejected.
        if (!string.Equals(session.Id, sessionId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "session checkpoint identity did not match the request");
        }
        // The metadata must agree with the normalized requested root; it also yields the actual
        // root and runtime mode that detached control needs.
        if (!TryValidateCheckpointMetadata(
                session.Metadata,
                expectedWorkspaceRoot,
                out var actualWorkspaceRoot,
                out var runtimeMode,
                out var error))
        {
            throw new InvalidOperationException(error);
        }

        // On every successful return the operation belongs to the lease; the catch below disposes
        // it on any failure, so a thrown check never leaves it held.
        var operation = await _checkpointRegistry.AcquireSessionOperationAsync(sessionId, ct)
            .ConfigureAwait(false);
        try
        {
            ICodeAgentCheckpointControl? live = null;
            if (_checkpointRegistry.TryGet(sessionId, out live))
            {
                return new CheckpointControlLease(live, operation);
            }
            // A detached controller is built only when no controller is registered, no uncompleted
            // runtime is tracked and the session is not reported active.
            if (_sessions.TryGet(sessionId, out var runtime) && runtime is not null
                && !runtime.IsCompleted)
            {
                throw new InvalidOperationException(
                    "session checkpoint controller is unavailable for the live runtime");
            }
            if (session.Active)
            {
                throw new InvalidOperationException(
                    "session is active but has no local checkpoint controller");
            }

            // The detached controller uses the workspace root taken from metadata, not the raw
            // request value.
            var detached = await DetachedProjectCheckpointControl.CreateAsync(
                    actualWorkspaceRoot,
                    sessionId,
                    runtimeMode,
                    ct)
                .ConfigureAwait(false);
            return new CheckpointControlLease(detached, operation);
        }
        catch
        {
            operation.Dispose();
            throw;
        }
    }

    private async Task WaitForOrCleanupTargetExtensionTreeAsync(
        Process process,
        System.IO.FileStream log,
        string statusPath,
        TargetExtensionDeploymentStatus started,
        Task<bool> ownershipCommitted)
    {
        try
        {
            try
            {
                // The log stream is disposed when this block exits, including on the early return
                // below.
                await using (log)
                {
                    await using var writer = new StreamWriter(log);
                    using var sink = new TargetExtensionLogSink(writer, MaximumTargetExtensionLogCharacters);
                    // Both pipes are drained at once into one sink capped at
                    // MaximumTargetExtensionLogCharacters, so a full pipe cannot stall the child
                    // while it runs.
                    var standardOutput = DrainTargetExtensionOutputAsync(process.StandardOutput, sink);
                    var standardError = DrainTargetExtensionOutputAsync(process.StandardError, sink);
                    // The default token means this waits for exit with no cancellation.
                    await process.WaitForExitAsync(default).ConfigureAwait(false);
                    await Task.WhenAll(standardOutput, standardError).ConfigureAwait(false);
                    await sink.FlushAsync().ConfigureAwait(false);
                    // Without committed ownership the log is still flushed, but no status is
                    // written.
                    if (!await ownershipCommitted.ConfigureAwait(false))
                    {
                        return;
                    }

                    // The gate key is the status file's directory, or the status path itself when
                    // it has no directory.
                    var deploymentRoot = Path.GetDirectoryName(statusPath);
                    deploymentRoot ??= statusPath;
                    // One semaphore per root keeps the read, compare and write below from
                    // interleaving with other writers using the same gate.
                    var slot = _targetExtensionDeploymentGates.GetOrAdd(deploymentRoot, static _ => new SemaphoreSlim(1, 1));
                    await slot.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        var currentStatus = await TryReadTargetExtensionStatusAsync(
                            statusPath, CancellationToken.None).ConfigureAwait(false);
                        // The status is overwritten only if it still names this process by id and
                        // start ticks and target-deployment.json exists. For example, if a
                        // relaunch recorded a different process id, this exit leaves the status
                        // untouched.
                        if (currentStatus is not null
                            && currentStatus.ProcessId == started.ProcessId
                            && currentStatus.ProcessStartTimeUtcTicks
                                == started.ProcessStartTimeUtcTicks
                            && File.Exists(Path.Combine(
                                deploymentRoot, "target-deployment.json")))
                        {
                            var changedAt = DateTimeOffset.UtcNow;
                            // Exit code 0 gives stopped/stopped; code 3 gives failed, "exited with
                            // code 3" and processFailed. Both clear the process fields.
                            var terminal = started with
                            {
                                Status = process.ExitCode == 0 ? "stopped" : "failed",
                                Message = process.ExitCode == 0
                                    ? "Target component exited."
                                    : $"Target component exited with code {process.ExitCode}.",
                                ProcessId = null,
                                ProcessStartTimeUtcTicks = null,
                                HealthStatus = process.ExitCode == 0
                                    ? "stopped"
                                    : "processFailed",
                                LastHealthCheckAt = changedAt,
                                UpdatedAt = changedAt
                            };
                            await WriteTargetExtensionStatusAsync(statusPath, terminal, CancellationToken.None)
                                .ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // Released in finally so a failed read or write cannot leave the root's
                        // gate held.
                        slot.Release();
                    }
                }
            }
            catch
            {
            }
        }
        finally
        {
            // The process object is disposed on every path.
            process.Dispose();
        }
    }
}
