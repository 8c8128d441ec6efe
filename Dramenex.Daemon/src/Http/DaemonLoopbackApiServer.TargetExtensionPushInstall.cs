/*
 * Handles target-extension deployment requests for the daemon's loopback HTTP API, and turns
 * workflow agent events into JSON-ready shapes. A push request is checked against this machine's
 * id and a size limit. Its zip package is unpacked into a uniquely named staging directory beside
 * the deployment directory, together with a descriptor and a "staged" status file. Any live
 * process recorded in the old status is stopped, and then the staging directory replaces the
 * deployment directory. The install step reads that descriptor back and records an "installed" or
 * "packageMissing" status. The tracking wrapper runs such an operation inside a background-task
 * record and marks it succeeded, failed or cancelled.
 */
using Dramenex.CodeAgent.Memory.Workflows;
using Dramenex.CodeAgent.Providers;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Contracts.Extensions;
using Dramenex.Daemon.BackgroundTasks;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Dramenex.NativeProcessIsolation;
using Dramenex.PlatformServices;
using Dramenex.Wire;
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
    /// <summary>
    /// Maps each known agent event type to an anonymous object with a "type" discriminator plus the
    /// workflow's stepId and stepPath. Any other event type falls through to "agent_event", which
    /// carries only the runtime type name, so new event kinds still reach clients without their
    /// payload.
    /// </summary>
    private static object SerializeWorkflowAgentEvent(WorkflowAgentEvent e) => e.Event switch
    {
        CodeAgentTextEvent text => new { type = "agent_text", stepId = e.StepId, stepPath = e.StepPath, agentId = text.AgentId, text = text.Text },
        CodeAgentServiceEvent service => new { type = "agent_service", stepId = e.StepId, stepPath = e.StepPath, agentId = service.AgentId, text = service.Text },
        CodeAgentSessionNotificationEvent notification => new { type = "agent_notification", stepId = e.StepId, stepPath = e.StepPath, agentId = notification.AgentId, category = notification.Category, title = notification.Title, body = notification.Body, kind = notification.Kind, urgency = notification.Urgency, deepLink = notification.DeepLink, collapseId = notification.CollapseId, threadId = notification.ThreadId, nativeMode = notification.NativeMode, targetOs = notification.TargetOs, requestId = notification.RequestId, workflowRunId = notification.WorkflowRunId },
        CodeAgentToolStartEvent tool => new { type = "agent_tool_start", stepId = e.StepId, stepPath = e.StepPath, agentId = tool.AgentId, call = tool.Call, name = tool.Name, title = tool.Title, description = tool.Description, args = tool.Args },
        CodeAgentToolEndEvent end => new { type = "agent_tool_end", stepId = e.StepId, stepPath = e.StepPath, agentId = end.AgentId, call = end.Call },
        CodeAgentToolResultEvent result => new { type = "agent_tool_result", stepId = e.StepId, stepPath = e.StepPath, agentId = result.AgentId, toolCallId = result.ToolCallId, name = result.Name, content = result.Content, isError = result.IsError },
        CodeAgentUsageEvent usage => new { type = "agent_usage", stepId = e.StepId, stepPath = e.StepPath, agentId = usage.AgentId, model = usage.Model, promptTokens = usage.PromptTokens, completionTokens = usage.CompletionTokens, totalTokens = usage.TotalTokens, reasoningTokens = usage.ReasoningTokens, cachedPromptTokens = usage.CachedPromptTokens, historyMessageCount = usage.HistoryMessageCount, historyEstimatedTokens = usage.HistoryEstimatedTokens, providerStatus = usage.ProviderStatus },
        CodeAgentAgentStartEvent agent => new { type = "agent_start", stepId = e.StepId, stepPath = e.StepPath, agentId = agent.AgentId, title = agent.Title },
        CodeAgentAgentStopEvent agent => new { type = "agent_stop", stepId = e.StepId, stepPath = e.StepPath, agentId = agent.AgentId },
        _ => new { type = "agent_event", stepId = e.StepId, stepPath = e.StepPath, eventType = e.Event.GetType().Name }
    };

    /// <summary>
    /// Converts Unix epoch milliseconds to a round-trip ISO 8601 UTC string; for example, 0 becomes
    /// "1970-01-01T00:00:00.0000000Z".
    /// </summary>
    private static string FormatUnixMillis(long value)
        => DateTimeOffset.FromUnixTimeMilliseconds(value).UtcDateTime.ToString("O");

    /// <summary>
    /// Reads the informational version of the assembly containing this code, falling back to
    /// "0.0.0" when that attribute is absent.
    /// </summary>
    private static string GetVersion()
        => System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? "0.0.0";

    private async Task<object> TargetExtensionDeploymentPushAsync(JsonElement body, CancellationToken ct)
    {
        // The body is turned back into raw JSON text so that it can be bound to the typed request.
        // The explicit case-insensitive option lets property names match regardless of casing.
        var raw = body.GetRawText();
        var request = JsonSerializer.Deserialize<TargetExtensionDeploymentPushRequest>(raw, new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Target deployment push request could not be read.");
        // All five identity and payload fields must be non-blank before anything touches disk; a
        // blank value throws an ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ModuleId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Version);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ComponentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.MachineId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.PackageZipBase64);

        // These checked segments, not the raw request values, are used to build every path below,
        // so each value becomes exactly one directory level.
        var safeMachineId = RequireSafeTargetExtensionSegment(request.MachineId, "machineId");
        var safeModuleId = RequireSafeTargetExtensionSegment(request.ModuleId, "moduleId");
        var safeVersion = RequireSafeTargetExtensionSegment(request.Version, "version");
        var safeComponentId = RequireSafeTargetExtensionSegment(request.ComponentId, "componentId");

        var settings = await _settingsStore.ReadAsync(ct).ConfigureAwait(false);
        // A push is accepted only when this daemon has a configured machine id and it matches the
        // request's id exactly, with ordinal, case-sensitive comparison.
        if (string.IsNullOrWhiteSpace(settings.MachineId) || !string.Equals(settings.MachineId, safeMachineId, StringComparison.Ordinal))
            throw new InvalidOperationException("Target deployment is bound to a different machine.");

        // Base64 adds roughly one-third overhead. Check before allocating decoded archive bytes.
        if (request.PackageZipBase64.Length > (MaximumTargetExtensionCompressedBytes / 3 + 1) * 4L)
            throw new InvalidOperationException("Target extension package exceeds the compressed-size limit.");

        // One timestamp is shared by the descriptor and the staged status so both record the same
        // deployment moment.
        var now = DateTimeOffset.UtcNow;
        // Layout is home/extensions/deployments/machine/module/version/component, so each version
        // of each component gets its own directory.
        var deploymentDirectory = Path.Combine(
            _paths.HomeDir,
            "extensions",
            "deployments",
            safeMachineId,
            safeModuleId,
            safeVersion,
            safeComponentId);
        EnsureTargetExtensionPathInsideHome(deploymentDirectory);

        // A staging sibling with a 32-hex-digit GUID suffix keeps concurrent pushes of the same
        // component from writing into the same staging tree.
        var stagingRoot = deploymentDirectory + ".staging-" + Guid.NewGuid().ToString("N");
        EnsureTargetExtensionPathInsideHome(stagingRoot);

        try
        {
            // Clears the staging path before use, so creating the directory and extracting into it
            // always start from an empty tree.
            TryDeleteTargetExtensionDirectory(stagingRoot);
            Directory.CreateDirectory(stagingRoot);

            var packageDirectory = Path.Combine(deploymentDirectory, "package");
            var stagedPackageDirectory = Path.Combine(stagingRoot, "package");
            // The decoded length is checked again exactly, because the character-count estimate
            // above can let through a payload slightly larger than the limit.
            var zipBytes = Convert.FromBase64String(request.PackageZipBase64);
            if (zipBytes.Length > MaximumTargetExtensionCompressedBytes)
                throw new InvalidOperationException("Target extension package exceeds the compressed-size limit.");

            // The archive and its stream are disposed before any further file work, so the zip is
            // closed before any file is written outside the package.
            using (var zipStream = new MemoryStream(zipBytes))
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                ExtractZipToDirectorySafely(archive, stagedPackageDirectory);
            }

            // The descriptor always lives in the deployment directory under the home directory.
            var descriptorPath = Path.Combine(deploymentDirectory, "target-deployment.json");
            // The working directory is resolved against the final package location, not the
            // staging one, because the descriptor is meant to be valid after the move.
            var resolvedWorkingDirectory = ResolveTargetPackageSubdirectory(packageDirectory, request.PackageRelativeWorkingDirectory);

            var descriptor = new TargetExtensionDeploymentDescriptor(
                request.ModuleId,
                request.Name,
                request.Version,
                request.ComponentId,
                request.MachineId,
                request.Runtime,
                request.Command,
                request.Args,
                packageDirectory,
                resolvedWorkingDirectory,
                request.HealthPath,
                request.Requires,
                request.Capabilities,
                request.SourceInstallDirectory,
                request.SourceDescriptorPath,
                _paths.HomeDir,
                now);

            // The descriptor and status are written inside staging so that they arrive in the
            // deployment directory in the same move as the package.
            await WriteTargetExtensionDescriptorAsync(Path.Combine(stagingRoot, "target-deployment.json"), descriptor, ct).ConfigureAwait(false);
            var staged = new TargetExtensionDeploymentStatus("staged", "Target package uploaded.", null, null, null, "notStarted", null, now);
            await WriteTargetExtensionStatusAsync(Path.Combine(stagingRoot, "target-deployment-status.json"), staged, ct).ConfigureAwait(false);

            // A deployment replaces the entire package directory. Keep the currently-running process
            // receipt until the new package is in place, so health checks and uninstall can still
            // identify and stop it. Never replace an owned process without a live ownership receipt.
            var existingStatusPath = Path.Combine(deploymentDirectory, "target-deployment-status.json");
            var existing = await TryReadTargetExtensionStatusAsync(existingStatusPath, ct).ConfigureAwait(false);
            // A status file that exists but cannot be parsed could hide a running process, so the
            // push is refused and the staged upload is discarded by the finally block.
            if (File.Exists(existingStatusPath) && existing is null)
            {
                var unreadable = UnreadableTargetExtensionStatus();
                return TargetExtensionDeploymentResponse(false, unreadable, unreadable.Message, descriptorPath, packageDirectory);
            }

            var existingPid = existing?.ProcessId;
            // Stopping is attempted only for a recorded process that is still alive. A missing or
            // dead process lets the update go ahead, and the stored start-time ticks are passed so
            // the stop call can match the process it kills.
            if (existingPid is not null && IsProcessAlive(existingPid.Value)
                && !await TryKillOwnedProcessAndWaitAsync(existingPid.Value, existing!.ProcessStartTimeUtcTicks, ct).ConfigureAwait(false))
            {
                // The with-expression copies the old status, including its process id, so later
                // health checks and uninstall still see the process that was left running.
                var failed = existing! with
                {
                    Status = "failed",
                    Message = "The existing target process could not be safely stopped; package update was refused.",
                    HealthStatus = "processOwnershipMismatch",
                    LastHealthCheckAt = DateTimeOffset.UtcNow,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
                // The failure is written to the live deployment's status file, not to staging,
                // because staging is deleted on return.
                await WriteTargetExtensionStatusAsync(existingStatusPath, failed, ct).ConfigureAwait(false);
                return TargetExtensionDeploymentResponse(false, failed, failed.Message, descriptorPath, packageDirectory);
            }

            // The old deployment directory, including its package, descriptor and status, is
            // cleared and the staged tree is moved into its place.
            TryDeleteTargetExtensionDirectory(deploymentDirectory);
            Directory.Move(stagingRoot, deploymentDirectory);

            // The response reports the staged status; the package still has to be installed, and
            // the status says "notStarted".
            return TargetExtensionDeploymentResponse(true, staged, staged.Message, descriptorPath, packageDirectory);
        }
        finally
        {
            // After a successful move the staging path no longer exists, so this only matters
            // after an early return or an exception.
            TryDeleteTargetExtensionDirectory(stagingRoot);
        }
    }

    private async Task<object> TrackTargetExtensionDeploymentAsync(
        string action,
        JsonElement body,
        Func<JsonElement, CancellationToken, Task<object>> operation,
        CancellationToken ct)
    {
        // The task id is derived from the request rather than created fresh, so the same module,
        // component and action always map to the same id.
        var identity = await ResolveTargetExtensionTaskIdentityAsync(action, body, ct).ConfigureAwait(false);
        var task = await _backgroundTasks.StartAsync(
            "extension.deployment." + action,
            identity.Id,
            Capitalize(action) + " extension: " + identity.Label,
            "Extension deployment " + action + " is running.",
            canCancel: false,
            cancellationToken: ct).ConfigureAwait(false);

        try
        {
            // The operation's result is serialized to JSON only to decide success; the original
            // object is what the caller receives.
            var result = await operation(body, ct).ConfigureAwait(false);
            // If the result does not serialize to a JSON object, the property lookups in the
            // success check throw, and the generic catch marks the task failed.
            var success = TargetExtensionDeploymentSucceeded(JsonSerializer.SerializeToElement(result));
            // Keep the successful operation result intact. Background-task bookkeeping is best-effort; a
            // slow/cancelled journal callback must not cause callers to retry or mislabel a completed install.
            await _backgroundTasks.UpdateAsync(
                task.Id,
                success ? "succeeded" : "failed",
                success ? "Extension deployment " + action + " completed." : "Extension deployment " + action + " failed.",
                errorCode: success ? null : "extension_deployment_failed",
                cancellationToken: CancellationToken.None).ConfigureAwait(false);
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation of this request's own token is recorded as "cancelled"; an
            // OperationCanceledException from any other source falls to the generic catch and is
            // recorded as "failed".
            await _backgroundTasks.UpdateAsync(task.Id, "cancelled", "Extension deployment " + action + " was cancelled.", cancellationToken: CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch
        {
            await _backgroundTasks.UpdateAsync(task.Id, "failed", "Extension deployment " + action + " failed.", errorCode: "extension_deployment_failed", cancellationToken: CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    private async Task<(string Id, string Label)> ResolveTargetExtensionTaskIdentityAsync(string action, JsonElement body, CancellationToken ct)
    {
        // Both camelCase and snake_case keys are accepted for the module and component ids.
        var moduleId = GetString(body, "moduleId", "module_id");
        var componentId = GetString(body, "componentId", "component_id");
        if (string.IsNullOrWhiteSpace(moduleId))
        {
            // The descriptor must exist except for "uninstall" and "stop", which may be aimed at a
            // deployment whose files are already gone.
            var descriptorPath = ResolveTargetExtensionDescriptorPath(
                RequireString(body, "descriptorPath", "descriptor_path"),
                !string.Equals(action, "uninstall", StringComparison.Ordinal) && !string.Equals(action, "stop", StringComparison.Ordinal));
            if (File.Exists(descriptorPath))
            {
                var descriptor = await ReadTargetExtensionDescriptorAsync(descriptorPath, ct).ConfigureAwait(false);
                moduleId = descriptor.ModuleId;
                componentId = descriptor.ComponentId;
            }
            else
            {
                // These fixed labels are used whenever the descriptor file is missing, whatever
                // the action.
                moduleId = "extension";
                componentId = "uninstall";
            }
        }

        // A blank component falls back to the action name; for example, action "install", module
        // "notes" and a blank component give Id "notes:install:install" and label "notes /
        // install".
        var safeModuleId = string.IsNullOrWhiteSpace(moduleId) ? "extension" : moduleId.Trim();
        var safeComponentId = string.IsNullOrWhiteSpace(componentId) ? action : componentId.Trim();
        return ($"{safeModuleId}:{safeComponentId}:{action}", safeModuleId + " / " + safeComponentId);
    }

    /// <summary>
    /// Upper-cases only the first character, so "install" becomes "Install"; an empty string is
    /// returned unchanged.
    /// </summary>
    private static string Capitalize(string value) => value.Length == 0
        ? value
        : char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>
    /// An "ok" property takes precedence and counts as success only when it is the JSON literal
    /// true. Without it, a "success" property decides the same way, and a result with neither
    /// counts as success. So {"ok":"true"} fails, while {} succeeds.
    /// </summary>
    internal static bool TargetExtensionDeploymentSucceeded(JsonElement result)
    {
        if (result.TryGetProperty("ok", out var ok))
            return ok.ValueKind == JsonValueKind.True;
        return !result.TryGetProperty("success", out var success)
            || success.ValueKind == JsonValueKind.True;
    }

    private async Task<object> TargetExtensionDeploymentInstallAsync(JsonElement body, CancellationToken ct)
    {
        // The descriptor path is allowed not to exist; in that case the read below is left to
        // report the failure.
        var descriptorPath = ResolveTargetExtensionDescriptorPath(
            RequireString(body, "descriptorPath", "descriptor_path"),
            requireExists: false);

        var descriptor = await ReadTargetExtensionDescriptorAsync(descriptorPath, ct).ConfigureAwait(false);
        // The status file sits beside the descriptor, matching the layout the push writes; the
        // home directory is used only when the path has no parent.
        var packageParent = Path.GetDirectoryName(descriptorPath) ?? _paths.HomeDir;
        var statusPath = Path.Combine(packageParent, "target-deployment-status.json");
        var now = DateTimeOffset.UtcNow;

        // A relative package directory in the descriptor is resolved against the descriptor's own
        // directory.
        var packageDirectory = ResolveTargetExtensionPathInsideHome(descriptor.PackageDirectory, packageParent);
        var existing = await TryReadTargetExtensionStatusAsync(statusPath, ct).ConfigureAwait(false);
        // As in the push, a status file that exists but cannot be parsed blocks the install rather
        // than being overwritten.
        if (File.Exists(statusPath) && existing is null)
        {
            var unreadable = UnreadableTargetExtensionStatus();
            return TargetExtensionDeploymentResponse(false, unreadable, unreadable.Message, descriptorPath, packageDirectory);
        }

        // The previous log path is carried into the new status so that existing log output stays
        // linked after reinstalling.
        var logPath = existing?.LogPath;
        if (!Directory.Exists(packageDirectory))
        {
            // A missing package is recorded on disk as a failed status with health
            // "packageMissing", so later reads of the status see why the install stopped.
            var missing = new TargetExtensionDeploymentStatus(
                "failed",
                "Target component package was not found on this machine.",
                null,
                null,
                logPath,
                "packageMissing",
                now,
                now);
             await WriteTargetExtensionStatusAsync(statusPath, missing, ct).ConfigureAwait(false);

             return TargetExtensionDeploymentResponse(false, missing, missing.Message, descriptorPath, packageDirectory);
        }

        // Installing only records the status: no process is started, so no process id or start
        // time is stored and health stays "notStarted".
        var installed = new TargetExtensionDeploymentStatus(
            "installed",
            "Target package installed.",
            null,
            null,
            logPath,
            "notStarted",
            now,
            now);

        await WriteTargetExtensionStatusAsync(statusPath, installed, ct).ConfigureAwait(false);

        return TargetExtensionDeploymentResponse(true, installed, installed.Message, descriptorPath, packageDirectory);
    }
}
