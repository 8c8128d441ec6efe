/*
 * Serves the lifecycle requests of target-extension deployments: start, health, stop, uninstall
 * and log tail. Each request resolves a descriptor path that must lie under the home's
 * extensions/deployments root, and reads or replaces a target-deployment-status.json beside it.
 * That record pairs the child's PID with its start time in UTC ticks, and a live process is only
 * killed or reported as running when both match, so a live PID with another start time is refused.
 * Starting hands the child and its log stream to a background observer that records the exit once
 * the status write commits. RunTargetExtensionDeploymentSerializedAsync runs one operation at a
 * time per deployment directory.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Dramenex.Agents;
using Dramenex.CodeAgent;
using Dramenex.ControlPlane;
using Dramenex.Contracts;
using Dramenex.Crypto;
using Dramenex.Daemon.Configuration;
using Dramenex.Extensions;
using Dramenex.Hosting.Abstractions;
using Dramenex.PlatformServices;
using Dramenex.ServiceCatalog;
using Dramenex.Wire;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Client;
using ModelContextProtocol.Server;
using Microsoft.Agents.AI.Workflows;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
    /// <summary>
    /// Starts the component named by the descriptor, checking in order: unreadable status, the
    /// containment switch, an already-running owned process, a live process of unknown owner, and a
    /// missing command. Only then does it launch. A running owned process returns ok with "already
    /// running" rather than starting a second copy.
    /// </summary>
    private async Task<object> TargetExtensionDeploymentStartAsync(JsonElement body, CancellationToken ct)
    {
        var descriptorPath = ResolveTargetExtensionDescriptorPath(RequireString(body, "descriptorPath", "descriptor_path"));
        var descriptor = await ReadTargetExtensionDescriptorAsync(descriptorPath, ct).ConfigureAwait(false);
        // A descriptor path with no parent falls back to the home directory. The status file and
        // the log both live under this directory.
        var deploymentDirectory = Path.GetDirectoryName(descriptorPath) ?? _paths.HomeDir;
        var statusPath = Path.Combine(deploymentDirectory, "target-deployment-status.json");
        // The log name comes from module and component ids passed through SafeFileSegment, for
        // example "<module>-<component>.log" under a logs subfolder.
        var logPath = Path.Combine(deploymentDirectory, "logs", $"{SafeFileSegment(descriptor.ModuleId)}-{SafeFileSegment(descriptor.ComponentId)}.log");
        var now = DateTimeOffset.UtcNow;
        var existing = await TryReadTargetExtensionStatusAsync(statusPath, ct).ConfigureAwait(false);
        // Corrupt status is not treated as "no process"; the start is refused.
        if (File.Exists(statusPath) && existing is null)
        {
            var unreadableStatus = UnreadableTargetExtensionStatus();
            return TargetExtensionDeploymentResponse(false, unreadableStatus, unreadableStatus.Message, descriptorPath);
        }
        // Unless the environment switch is exactly "1", start always fails with
        // crashContainmentRequired. Before failing, it tries to stop any recorded process it owns.
        if (!IsUncontainedTargetExtensionStartEnabled())
        {
            var existingProcessConfirmedStopped = true;
            // For example, if PID 1234 is alive and its start ticks match the record, it is killed
            // and awaited with no cancellation token, so the kill is not abandoned half way. If
            // the ticks differ, or the kill cannot be confirmed, existingProcessConfirmedStopped
            // stays false.
            if (existing?.ProcessId is int existingPid && IsProcessAlive(existingPid))
            {
                // An identity-matching recorded process is terminated and awaited.
                // Unknown identity remains fail-closed.
                existingProcessConfirmedStopped = TargetExtensionProcessOwnershipMatches(existingPid, existing.ProcessStartTimeUtcTicks)
                    && await TryKillOwnedProcessAndWaitAsync(existingPid, existing.ProcessStartTimeUtcTicks, CancellationToken.None).ConfigureAwait(false);
            }
            // When the stop was confirmed, the blocked record drops the PID, start time and tick
            // values. When it was not, they are kept, so later calls still see and refuse the live
            // process.
            var blocked = new TargetExtensionDeploymentStatus(
                "failed",
                existingProcessConfirmedStopped
                    ? "Target process start is disabled until crash-safe containment is configured."
                    : "Target process containment is required and the existing process could not be confirmed stopped.",
                existingProcessConfirmedStopped ? null : existing?.ProcessId,
                existingProcessConfirmedStopped ? null : existing?.StartedAt,
                logPath,
                "crashContainmentRequired",
                now,
                now,
                existingProcessConfirmedStopped ? null : existing?.ProcessStartTimeUtcTicks);
            await WriteTargetExtensionStatusAsync(statusPath, blocked, ct).ConfigureAwait(false);
            return TargetExtensionDeploymentResponse(false, blocked, blocked.Message);
        }
        // An owned live process is refreshed to running instead of being launched again. The rest
        // of the record, including its PID and start ticks, is kept.
        if (existing?.ProcessId is int existingProcessId && IsOwnedProcessAlive(existingProcessId, existing.ProcessStartTimeUtcTicks))
        {
            var current = existing with { Status = "running", HealthStatus = "processAlive", LastHealthCheckAt = now, UpdatedAt = now };
            await WriteTargetExtensionStatusAsync(statusPath, current, ct).ConfigureAwait(false);
            return TargetExtensionDeploymentResponse(true, current, "Target component is already running.");
        }
        // This is reached when the PID is alive but the ownership check above failed, for example
        // a reused PID. The record keeps that PID, so each later start, stop or uninstall is
        // refused too.
        if (existing?.ProcessId is int unknownOwnerPid && IsProcessAlive(unknownOwnerPid))
        {
            var current = existing with { Status = "failed", Message = "Recorded process ownership could not be verified; start was refused.", HealthStatus = "processOwnershipMismatch", LastHealthCheckAt = now, UpdatedAt = now };
            await WriteTargetExtensionStatusAsync(statusPath, current, ct).ConfigureAwait(false);
            return TargetExtensionDeploymentResponse(false, current, current.Message);
        }
        if (string.IsNullOrWhiteSpace(descriptor.Command))
        {
            var unsupported = new TargetExtensionDeploymentStatus("failed", "Target component command is missing.", null, null, logPath, "commandMissing", now, now);
            await WriteTargetExtensionStatusAsync(statusPath, unsupported, ct).ConfigureAwait(false);
            return TargetExtensionDeploymentResponse(false, unsupported, unsupported.Message);
        }
        // These locals track what this method still owns. The catch blocks only terminate or
        // dispose what is still non-null here.
        Process? launchedProcess = null;
        FileStream? launchedLog = null;
        Task? observer = null;
        TaskCompletionSource<bool>? ownershipCommitted = null;
        try
        {
            // The log is opened with FileMode.Create, so each start truncates the previous run's
            // log. FileShare.ReadWrite lets the log endpoint read it while the child writes.
            Directory.CreateDirectory(Path.GetDirectoryName(logPath) ?? deploymentDirectory);
            launchedLog = new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            // Both working directory and command resolution fall back to the package directory
            // when the descriptor gives no working directory. Output is redirected so the observer
            // can copy it into the log.
            var startInfo = new ProcessStartInfo
            {
                FileName = ResolveTargetExtensionCommand(descriptor.Command, string.IsNullOrWhiteSpace(descriptor.WorkingDirectory) ? descriptor.PackageDirectory : descriptor.WorkingDirectory, descriptor.PackageDirectory, _paths.HomeDir),
                WorkingDirectory = string.IsNullOrWhiteSpace(descriptor.WorkingDirectory) ? descriptor.PackageDirectory : descriptor.WorkingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Arguments go through ArgumentList one by one, so each descriptor entry reaches the
            // child as a single argument without quoting rules. A null Args list adds none.
            foreach (var arg in descriptor.Args ?? [])
                startInfo.ArgumentList.Add(arg);
            ApplyTargetExtensionEnvironment(startInfo, descriptor.ModuleId, descriptor.ComponentId, descriptor.MachineId, descriptor.PackageDirectory);
            launchedProcess = Process.Start(startInfo) ?? throw new InvalidOperationException("Target component process did not start.");
            // The status requires process identity. If no identity can be
            // established, the catch below terminates this child.
            var processStartTimeUtcTicks = TryGetProcessStartTimeUtcTicks(launchedProcess);
            if (processStartTimeUtcTicks is null)
                throw new InvalidOperationException("Target component process ownership could not be established.");
            // StartedAt and the status times all use the request's time, not the moment the
            // process actually came up.
            var started = new TargetExtensionDeploymentStatus("running", "Target component started.", launchedProcess.Id, now, logPath, "processAlive", now, now, processStartTimeUtcTicks);
            // RunContinuationsAsynchronously keeps the observer's continuation from running inline
            // on this thread when TrySetResult is called below.
            ownershipCommitted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            observer = ObserveTargetExtensionProcessAsync(launchedProcess, launchedLog, statusPath, started, ownershipCommitted.Task);
            // The observer owns the process and its log from here on. A failed
            // commit write kills the process and waits for the observer.
            launchedProcess = null;
            launchedLog = null;
            // The running record must be on disk before the observer may write its own stopped
            // record. Otherwise a fast exit could be overwritten by this later running record.
            try
            {
                await WriteTargetExtensionStatusAsync(statusPath, started, ct).ConfigureAwait(false);
                ownershipCommitted.TrySetResult(true);
            }
            catch
            {
                ownershipCommitted.TrySetResult(false);
                // ProcessId is non-null here because started was built from launchedProcess.Id.
                var failedPid = started.ProcessId!.Value;
                await TryKillOwnedProcessAndWaitAsync(failedPid, started.ProcessStartTimeUtcTicks, CancellationToken.None).ConfigureAwait(false);
                // With the commit signalled false, the observer returns without copying output.
                // Awaiting it ensures the log stream is disposed before the exception is rethrown.
                await observer.ConfigureAwait(false);
                throw;
            }
            return TargetExtensionDeploymentResponse(true, started, started.Message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            ownershipCommitted?.TrySetResult(false);
            if (launchedProcess is not null) await TryTerminateUncommittedProcessAsync(launchedProcess).ConfigureAwait(false);
            launchedLog?.Dispose();
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            ownershipCommitted?.TrySetResult(false);
            if (launchedProcess is not null) await TryTerminateUncommittedProcessAsync(launchedProcess).ConfigureAwait(false);
            launchedLog?.Dispose();
            var failed = new TargetExtensionDeploymentStatus("failed", "Target component could not be started.", null, null, logPath, "startFailed", now, now);
            await WriteTargetExtensionStatusAsync(statusPath, failed, ct).ConfigureAwait(false);
            return TargetExtensionDeploymentResponse(false, failed, failed.Message);
        }
    }

    /// <summary>
    /// Reports health without starting or stopping anything. A recorded process that has exited is
    /// persisted as stopped. A live one is marked running or ownershipMismatch, and both cases
    /// still return ok true.
    /// </summary>
    private async Task<object> TargetExtensionDeploymentHealthAsync(JsonElement body, CancellationToken ct)
    {
        var descriptorPath = ResolveTargetExtensionDescriptorPath(RequireString(body, "descriptorPath", "descriptor_path"));
        var deploymentDirectory = Path.GetDirectoryName(descriptorPath) ?? _paths.HomeDir;
        var statusPath = Path.Combine(deploymentDirectory, "target-deployment-status.json");
        var now = DateTimeOffset.UtcNow;
        var existing = await TryReadTargetExtensionStatusAsync(statusPath, ct).ConfigureAwait(false);
        // Corrupt status is not overwritten with a fresh record; the check is refused.
        if (File.Exists(statusPath) && existing is null)
        {
            var unreadableStatus = UnreadableTargetExtensionStatus();
            return TargetExtensionDeploymentResponse(false, unreadableStatus, unreadableStatus.Message, descriptorPath);
        }
        // The descriptor file is not ownership of the recorded PID/start-time tuple.
        // A caller-supplied working directory could otherwise make a new descriptor
        // claim another (P,S) without proving that the daemon started that process.
        if (existing?.ProcessId is not int pid || !IsProcessAlive(pid))
        {
            // With no record at all, a fresh stopped record with processUnknown and no log path is
            // written. With a record, its PID, start ticks and log path are kept and only state
            // and times change.
            var stopped = existing is null
                ? new TargetExtensionDeploymentStatus("stopped", "Target component is not running.", null, null, null, "processUnknown", now, now)
                : existing with { Status = "stopped", HealthStatus = "processExited", LastHealthCheckAt = now, UpdatedAt = now };
            await WriteTargetExtensionStatusAsync(statusPath, stopped, ct).ConfigureAwait(false);
            return TargetExtensionDeploymentResponse(true, stopped, stopped.Message);
        }
        var health = TargetExtensionProcessOwnershipMatches(pid, existing.ProcessStartTimeUtcTicks)
            ? existing with { Status = "running", HealthStatus = "processAlive", LastHealthCheckAt = now, UpdatedAt = now }
            : existing with { Status = "failed", Message = "Recorded process is not the owned target process.", HealthStatus = "ownershipMismatch", LastHealthCheckAt = now, UpdatedAt = now };
        await WriteTargetExtensionStatusAsync(statusPath, health, ct).ConfigureAwait(false);
        return TargetExtensionDeploymentResponse(true, health, health.Message);
    }

    /// <summary>
    /// Stops the recorded process only when its PID and start ticks still match. A live PID with
    /// other start ticks is refused and recorded as processOwnershipMismatch, returning ok false.
    /// </summary>
    private async Task<object> TargetExtensionDeploymentStopAsync(JsonElement body, CancellationToken ct)
    {
        var descriptorPath = ResolveTargetExtensionDescriptorPath(RequireString(body, "descriptorPath", "descriptor_path"));
        var deploymentDirectory = Path.GetDirectoryName(descriptorPath) ?? _paths.HomeDir;
        var statusPath = Path.Combine(deploymentDirectory, "target-deployment-status.json");
        var now = DateTimeOffset.UtcNow;
        var existing = await TryReadTargetExtensionStatusAsync(statusPath, ct).ConfigureAwait(false);
        // Corrupt status is not treated as "no process"; the stop is refused.
        if (File.Exists(statusPath) && existing is null)
        {
            var unreadableStatus = UnreadableTargetExtensionStatus();
            return TargetExtensionDeploymentResponse(false, unreadableStatus, unreadableStatus.Message, descriptorPath);
        }
        var wasRunning = false;
        if (existing?.ProcessId is int pid)
        {
            if (!IsProcessAlive(pid))
            {
                // The recorded process has already exited; nothing to stop.
            }
            else if (IsOwnedProcessAlive(pid, existing.ProcessStartTimeUtcTicks))
            {
                // If the kill cannot be confirmed, wasRunning stays false and the outcome below is
                // notRunning, not stopped.
                wasRunning = await TryKillOwnedProcessAndWaitAsync(pid, existing.ProcessStartTimeUtcTicks, ct).ConfigureAwait(false);
            }
            else
            {
                var failed = existing with { Status = "failed", Message = "Recorded process ownership could not be verified; stop was refused.", HealthStatus = "processOwnershipMismatch", LastHealthCheckAt = now, UpdatedAt = now };
                await WriteTargetExtensionStatusAsync(statusPath, failed, ct).ConfigureAwait(false);
                return TargetExtensionDeploymentResponse(false, failed, failed.Message);
            }
        }
        // Traced outcomes: no record gives notRunning with health "unknown". A record with a PID
        // that had exited gives notRunning with processUnknown. A confirmed kill gives stopped
        // with processExited. A record without a PID gives unknown with processExited.
        var stopStatus = existing is not null && existing.ProcessId is null
            ? "unknown"
            : (wasRunning ? "stopped" : "notRunning");
        var stopped = existing is null
            ? new TargetExtensionDeploymentStatus(stopStatus, "No recorded target process was found.", null, null, null, stopStatus == "notRunning" ? "unknown" : "processUnknown", now, now)
            : existing with { Status = stopStatus, ProcessId = wasRunning && existing.ProcessId is null ? null : existing.ProcessId, ProcessStartTimeUtcTicks = wasRunning && existing.ProcessId is null ? null : existing.ProcessStartTimeUtcTicks, HealthStatus = stopStatus == "notRunning" ? "processUnknown" : "processExited", LastHealthCheckAt = now, UpdatedAt = now };
        await WriteTargetExtensionStatusAsync(statusPath, stopped, ct).ConfigureAwait(false);
        return TargetExtensionDeploymentResponse(true, stopped, stopped.Message);
    }

    /// <summary>
    /// Only the exact ordinal value "1" enables uncontained starts; "true", "01" or an unset
    /// variable leave it disabled.
    /// </summary>
    internal static bool IsUncontainedTargetExtensionStartEnabled()
        => string.Equals(Environment.GetEnvironmentVariable("DRAMENEX_ENABLE_UNCONTAINED_TARGET_EXTENSION_START"), "1", StringComparison.Ordinal);

    /// <summary>
    /// Ownership means the PID is alive and its start time equals the recorded ticks, which is
    /// exactly IsOwnedProcessAlive.
    /// </summary>
    internal static bool TargetExtensionProcessOwnershipMatches(int processId, long? startTimeUtcTicks)
        => IsOwnedProcessAlive(processId, startTimeUtcTicks);

    /// <summary>
    /// Removes the whole deployment directory, and the descriptor need not exist. Any live recorded
    /// PID blocks removal: with a message saying to stop first when it is owned, or an ownership
    /// refusal when it is not, both thrown as InvalidOperationException.
    /// </summary>
    private async Task<object> TargetExtensionDeploymentUninstallAsync(JsonElement body, CancellationToken ct)
    {
        var descriptorPath = ResolveTargetExtensionDescriptorPath(RequireString(body, "descriptorPath", "descriptor_path"), requireExists: false);
        var deploymentDirectory = Path.GetDirectoryName(descriptorPath) ?? _paths.HomeDir;
        // The directory itself is checked against the deployments root, because with requireExists
        // false only the descriptor path was validated.
        EnsureTargetExtensionPathInsideHome(deploymentDirectory);
        var statusPath = Path.Combine(deploymentDirectory, "target-deployment-status.json");
        var now = DateTimeOffset.UtcNow;
        var existing = await TryReadTargetExtensionStatusAsync(statusPath, ct).ConfigureAwait(false);
        if (existing?.ProcessId is int pid && IsOwnedProcessAlive(pid, existing.ProcessStartTimeUtcTicks))
            throw new InvalidOperationException("Target component must be stopped before uninstall.");
        if (existing?.ProcessId is int unknownOwnerPid && IsProcessAlive(unknownOwnerPid))
            throw new InvalidOperationException("Recorded target process ownership could not be verified; uninstall was refused.");
        try
        {
            TryDeleteTargetExtensionDirectory(deploymentDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // When deletion fails part way, the returned status is built in memory from the old
            // record, or a fresh one if there was none. It is not written to disk, since the
            // status file may already be gone.
            var failed = (existing ?? new TargetExtensionDeploymentStatus("failed", "Target component could not be uninstalled.", null, null, null, "uninstallFailed", now, now)) with
            {
                Status = "failed",
                Message = "Target component files could not be fully removed.",
                HealthStatus = "uninstallFailed",
                LastHealthCheckAt = now,
                UpdatedAt = now,
            };
            return TargetExtensionDeploymentResponse(false, failed, failed.Message, descriptorPath);
        }
        return TargetExtensionDeploymentResponse(true, new TargetExtensionDeploymentStatus("uninstalled", "Target component deployment was removed.", null, null, null, "uninstalled", now, now), "Target component deployment was removed.", descriptorPath);
    }

    /// <summary>
    /// Returns at most the last 8 KiB of the log recorded in the status. Missing status, a blank
    /// log path, a missing file and an empty file each give ok true with empty text and a different
    /// message.
    /// </summary>
    private async Task<object> TargetExtensionDeploymentLogsAsync(JsonElement body, CancellationToken ct)
    {
        var descriptorPath = ResolveTargetExtensionDescriptorPath(RequireString(body, "descriptorPath", "descriptor_path"));
        var deploymentDirectory = Path.GetDirectoryName(descriptorPath) ?? _paths.HomeDir;
        var statusPath = Path.Combine(deploymentDirectory, "target-deployment-status.json");
        var now = DateTimeOffset.UtcNow;
        var status = await TryReadTargetExtensionStatusAsync(statusPath, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(status?.LogPath))
            return new { ok = true, text = "", truncated = false, fetchedAt = now, message = "No target log is available yet.", path = (string?)null };
        // The recorded log path is checked against the deployments root before opening. A relative
        // path is taken from the deployment directory.
        var logPath = ResolveTargetExtensionPathInsideHome(status.LogPath, deploymentDirectory);
        if (!File.Exists(logPath))
            return new { ok = true, text = "", truncated = false, fetchedAt = now, message = "Target log file was not found.", path = logPath };
        await using var stream = File.Open(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // For example, a 20,000-byte log gives bytesToRead 8,192, a seek to offset 11,808 from the
        // start, and truncated true. A 3,000-byte log is read whole with truncated false.
        var bytesToRead = (int)Math.Min(stream.Length, 8 * 1024L);
        if (bytesToRead <= 0)
            return new { ok = true, text = "", truncated = false, fetchedAt = now, message = "Target log is empty.", path = logPath };
        stream.Seek(-bytesToRead, SeekOrigin.End);
        // Only bytes after the seek point are decoded, so a byte order mark is detected only when
        // the whole file fits in the window.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var text = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
        var truncated = stream.Length > bytesToRead;
        return new { ok = true, text, truncated, fetchedAt = now, message = "Target log fetched.", path = logPath };
    }

    /// <summary>
    /// Normalizes the path and requires it under home/extensions/deployments with no reparse point
    /// on the way. requireExists false is used by uninstall and key resolution, where the
    /// descriptor may already be gone.
    /// </summary>
    private string ResolveTargetExtensionDescriptorPath(string descriptorPath, bool requireExists = true)
    {
        var full = Path.GetFullPath(descriptorPath);
        if (!IsTargetExtensionDeploymentPath(_paths.HomeDir, full)) throw new InvalidOperationException("Deployment descriptor path is outside the target-extension deployment root.");
        if (requireExists && !File.Exists(full)) throw new FileNotFoundException("Deployment descriptor was not found.", full);
        return full;
    }

    private string ResolveTargetExtensionPathInsideHome(string path, string baseDirectory)
    {
        // Absolute paths are used as given; relative ones are joined to baseDirectory, and both
        // are normalized before the root check.
        var full = Path.GetFullPath(Path.IsPathFullyQualified(path) ? path : Path.Combine(baseDirectory, path));
        if (!IsTargetExtensionDeploymentPath(_paths.HomeDir, full)) throw new InvalidOperationException("Deployment path is outside the target-extension deployment root.");
        return full;
    }

    private void EnsureTargetExtensionPathInsideHome(string path)
    {
        if (!IsTargetExtensionDeploymentPath(_paths.HomeDir, path))
            throw new InvalidOperationException("Deployment path is outside the target-extension deployment root.");
    }

    /// <summary>
    /// Runs one lifecycle operation under a per-deployment SemaphoreSlim(1,1), so overlapping
    /// start, stop and uninstall calls for the same directory run one after another. Key resolution
    /// can throw before any gate is taken. The gate is released in finally even when the operation
    /// throws.
    /// </summary>
    private async Task<object> RunTargetExtensionDeploymentSerializedAsync(JsonElement body, Func<JsonElement, CancellationToken, Task<object>> operation, CancellationToken ct)
    {
        // The descriptor path wins when present; otherwise the normalized
        // machine/module/version/component tuple is the key.
        var key = ResolveTargetExtensionDeploymentKey(body);
        var gate = _targetExtensionDeploymentGates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await operation(body, ct).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// With a descriptor path, the key is that descriptor's directory, so all operations on one
    /// deployment share a gate. Without it, all four ids are required and joined as
    /// home/extensions/deployments/machine/module/version/component.
    /// </summary>
    private string ResolveTargetExtensionDeploymentKey(JsonElement body)
    {
        var descriptorPath = GetString(body, "descriptorPath", "descriptor_path");
        if (!string.IsNullOrWhiteSpace(descriptorPath))
        {
            var full = ResolveTargetExtensionDescriptorPath(descriptorPath, requireExists: false);
            return Path.GetDirectoryName(full) ?? full;
        }
        var machineId = RequireSafeTargetExtensionSegment(RequireString(body, "machineId", "machine_id"), "machineId");
        var moduleId = RequireSafeTargetExtensionSegment(RequireString(body, "moduleId", "module_id"), "moduleId");
        var version = RequireSafeTargetExtensionSegment(RequireString(body, "version"), "version");
        var componentId = RequireSafeTargetExtensionSegment(RequireString(body, "componentId", "component_id"), "componentId");
        var path = Path.Combine(_paths.HomeDir, "extensions", "deployments", machineId, moduleId, version, componentId);
        EnsureTargetExtensionPathInsideHome(path);
        return path;
    }

    /// <summary>
    /// A path is accepted only when it normalizes to a location under home/extensions/deployments.
    /// No existing directory or file on the way may be a reparse point.
    /// </summary>
    internal static bool IsTargetExtensionDeploymentPath(string homeDir, string path)
    {
        var home = Path.GetFullPath(homeDir);
        var root = Path.Combine(home, "extensions", "deployments");
        var full = Path.GetFullPath(path);
        if (!IsInsideDirectory(root, full)) return false;

        // Path.GetFullPath is intentionally lexical. Reject an existing symlink
        // or other reparse point anywhere beneath the home.
        var relative = Path.GetRelativePath(home, full);
        // The walk starts below the home, so the home directory itself is not tested. For example,
        // home /h and path /h/extensions/deployments/m checks /h/extensions, then
        // /h/extensions/deployments, then /h/extensions/deployments/m, skipping parts that do not
        // exist yet.
        var cursor = home;
        foreach (var segment in relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
        {
            cursor = Path.Combine(cursor, segment);
            if ((Directory.Exists(cursor) || File.Exists(cursor)) && File.GetAttributes(cursor).HasFlag(FileAttributes.ReparsePoint))
                return false;
        }
        return true;
    }

    /// <summary>
    /// A missing directory counts as already removed. The root check is repeated right before the
    /// recursive delete.
    /// </summary>
    private void TryDeleteTargetExtensionDirectory(string directory)
    {
        if (!Directory.Exists(directory)) return;
        EnsureTargetExtensionPathInsideHome(directory);
        Directory.Delete(directory, recursive: true);
    }

    /// <summary>
    /// A blank or "." relative directory means the package root itself. Anything else must
    /// normalize to a place inside packageDirectory, so "../x" throws.
    /// </summary>
    private static string ResolveTargetPackageSubdirectory(string packageDirectory, string relativeDirectory)
    {
        if (string.IsNullOrWhiteSpace(relativeDirectory) || relativeDirectory == ".") return packageDirectory;
        var full = Path.GetFullPath(Path.Combine(packageDirectory, relativeDirectory));
        if (!IsInsideDirectory(packageDirectory, full)) throw new InvalidOperationException("Package working directory escaped the package root.");
        return full;
    }

    /// <summary>
    /// Extracts with three guards: an entry-count cap checked before writing anything, a per-entry
    /// check that the target stays inside the destination, and a running total of declared
    /// uncompressed sizes against the byte cap.
    /// </summary>
    private static void ExtractZipToDirectorySafely(ZipArchive archive, string destinationDirectory)
    {
        if (archive.Entries.Count > MaximumTargetExtensionArchiveEntries)
            throw new InvalidOperationException("Target extension package contains too many files.");
        var extractedBytes = 0L;
        Directory.CreateDirectory(destinationDirectory);
        foreach (var entry in archive.Entries)
        {
            // Entries with blank names are skipped. Names ending in either slash are directory
            // entries and only create a folder, without counting toward the size total.
            if (string.IsNullOrWhiteSpace(entry.FullName)) continue;
            var destination = Path.GetFullPath(Path.Combine(destinationDirectory, entry.FullName));
            if (!IsInsideDirectory(destinationDirectory, destination)) throw new InvalidOperationException("Package archive entry escaped the package root.");
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            // checked makes a sum overflow throw OverflowException instead of wrapping past the
            // cap.
            extractedBytes = checked(extractedBytes + entry.Length);
            if (extractedBytes > MaximumTargetExtensionExtractedBytes)
                throw new InvalidOperationException("Target extension package exceeds the extracted-size limit.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? destinationDirectory);
            // The size check uses the archive's declared lengths and runs before each file is
            // written. Existing files at the same path are overwritten.
            entry.ExtractToFile(destination, overwrite: true);
        }
    }

    /// <summary>
    /// Property names match case-insensitively. A file holding the JSON literal null is rejected
    /// here instead of returning null.
    /// </summary>
    private static async Task<TargetExtensionDeploymentDescriptor> ReadTargetExtensionDescriptorAsync(string descriptorPath, CancellationToken ct)
    {
        await using var file = File.OpenRead(descriptorPath);
        var descriptor = await JsonSerializer.DeserializeAsync<TargetExtensionDeploymentDescriptor>(file, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, ct).ConfigureAwait(false);
        return descriptor ?? throw new InvalidOperationException("Deployment descriptor could not be read.");
    }

    /// <summary>
    /// The descriptor is written with web defaults (camelCase names), and File.Create replaces any
    /// existing file.
    /// </summary>
    private static async Task WriteTargetExtensionDescriptorAsync(string descriptorPath, TargetExtensionDeploymentDescriptor descriptor, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(descriptorPath) ?? ".");
        await using var file = File.Create(descriptorPath);
        await JsonSerializer.SerializeAsync(file, descriptor, new JsonSerializerOptions(JsonSerializerDefaults.Web), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null both when the file is absent and when it cannot be opened or parsed. Callers
    /// pair this with File.Exists to tell a corrupt record from a missing one.
    /// </summary>
    private static async Task<TargetExtensionDeploymentStatus?> TryReadTargetExtensionStatusAsync(string statusPath, CancellationToken ct)
    {
        try
        {
            if (!File.Exists(statusPath)) return null;
            await using var file = File.OpenRead(statusPath);
            return await JsonSerializer.DeserializeAsync<TargetExtensionDeploymentStatus>(file, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable status is reported as absent; callers check whether the file exists.
            return null;
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file with write-through, then moves it over the status
    /// file. Readers see either the old record or the complete new one, never a partial file.
    /// </summary>
    private static async Task WriteTargetExtensionStatusAsync(string statusPath, TargetExtensionDeploymentStatus status, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(statusPath) ?? ".");
        // The GUID suffix with FileMode.CreateNew keeps concurrent writers from sharing a
        // temporary file.
        var temporaryPath = $"{statusPath}.tmp-{Guid.NewGuid():N}";
        try
        {
            await using (var file = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16384, FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(file, status, new JsonSerializerOptions(JsonSerializerDefaults.Web), ct).ConfigureAwait(false);
                await file.FlushAsync(ct).ConfigureAwait(false);
            }
            File.Move(temporaryPath, statusPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. After a serialization
            // or move failure it is removed here, and the exception still propagates.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// The message falls back from the explicit text to the status message and then to the status
    /// word. The descriptor and package paths are only filled when passed.
    /// </summary>
    private static object TargetExtensionDeploymentResponse(bool ok, TargetExtensionDeploymentStatus status, string? message, string? descriptorPath = null, string? packageDirectory = null)
        => new { ok, status = status.Status, message = message ?? status.Message ?? status.Status, descriptorPath, packageDirectory, pid = status.ProcessId, startedAt = status.StartedAt, logPath = status.LogPath, health = status.HealthStatus, lastCheckedAt = status.LastHealthCheckAt };

    /// <summary>
    /// This record is returned to callers but never written, so the unreadable file stays on disk
    /// unchanged.
    /// </summary>
    private static TargetExtensionDeploymentStatus UnreadableTargetExtensionStatus()
    {
        var now = DateTimeOffset.UtcNow;
        return new TargetExtensionDeploymentStatus(
            "failed",
            "Target deployment status is unreadable; lifecycle mutation was refused.",
            null,
            null,
            null,
            "statusUnreadable",
            now,
            now);
    }

    /// <summary>
    /// Owns the child's log stream from the moment it is created, and disposes it on every path
    /// through await using. It does nothing further unless the running record was committed.
    /// </summary>
    private async Task ObserveTargetExtensionProcessAsync(Process process, FileStream log, string statusPath, TargetExtensionDeploymentStatus started, Task<bool> ownershipCommitted)
    {
        await using var _ = log;
        try
        {
            if (!await ownershipCommitted.ConfigureAwait(false)) return;
            // Output is copied to the log before the exit wait, and the stopped record reuses the
            // started record's PID, start ticks and log path.
            await CopyProcessOutputAsync(process, log).ConfigureAwait(false);
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            var stoppedAt = DateTimeOffset.UtcNow;
            var stopped = started with { Status = "stopped", Message = "Target component stopped.", HealthStatus = "processExited", LastHealthCheckAt = stoppedAt, UpdatedAt = stoppedAt };
            await WriteTargetExtensionStatusAsync(statusPath, stopped, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or OperationCanceledException or Win32Exception)
        {
            try
            {
                var evidenceFailure = ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception;
                var failedAt = DateTimeOffset.UtcNow;
                var failed = started with
                {
                    Status = evidenceFailure ? "unknown" : "failed",
                    Message = evidenceFailure
                        ? "Target component lifecycle completed, but required process/output evidence could not be persisted."
                        : "Target component lifecycle observation was cancelled.",
                    HealthStatus = evidenceFailure ? "lifecycleEvidenceFailed" : "processUnknown",
                    LastHealthCheckAt = failedAt,
                    UpdatedAt = failedAt,
                };
                await WriteTargetExtensionStatusAsync(statusPath, failed, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception statusEx) when (statusEx is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        }
    }

    /// <summary>
    /// A bare command name is returned unchanged for PATH lookup. Any command containing a
    /// separator must resolve inside the package and the deployments root. For example, "bin/run"
    /// with working directory W becomes the full path of W/bin/run, and "../x" outside the package
    /// throws.
    /// </summary>
    internal static string ResolveTargetExtensionCommand(string command, string workingDirectory, string packageDirectory, string homeDir)
    {
        // Preserve bare PATH resolution. Refuse any slash/backslash path, including a relative one, unless it resolves under this package and remains in deployments.
        if (!command.Contains(Path.DirectorySeparatorChar) && !command.Contains(Path.AltDirectorySeparatorChar))
            return command;
        var candidate = Path.IsPathFullyQualified(command) ? Path.GetFullPath(command) : Path.GetFullPath(Path.Combine(workingDirectory, command));
        if (!IsInsideDirectory(packageDirectory, candidate) || !IsTargetExtensionDeploymentPath(homeDir, candidate))
            throw new InvalidOperationException("Target extension command resolves outside the uploaded package and was refused.");
        return candidate;
    }

    /// <summary>
    /// Any lookup failure, such as a PID with no process, counts as not alive. Start time is not
    /// compared here.
    /// </summary>
    private static bool IsProcessAlive(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
    }

    /// <summary>
    /// With no recorded start ticks, a process is never treated as owned. A live process whose
    /// start ticks differ, such as a reused PID, is not owned either.
    /// </summary>
    private static bool IsOwnedProcessAlive(int pid, long? expectedStartTimeUtcTicks)
    {
        if (expectedStartTimeUtcTicks is null) return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited && TryGetProcessStartTimeUtcTicks(process) == expectedStartTimeUtcTicks;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
    }

    /// <summary>
    /// Reads 4096-character chunks until ReadAsync returns 0 at end of stream. Each chunk is
    /// awaited at the sink before the same buffer is refilled.
    /// </summary>
    private static async Task DrainTargetExtensionOutputAsync(TextReader reader, TargetExtensionLogSink sink)
    {
        var buffer = new char[4096];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory()).ConfigureAwait(false)) > 0) await sink.TryWriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
    }
}
