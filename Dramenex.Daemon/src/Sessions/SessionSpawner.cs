/*
 * Turns a spawn request into a running in-process code agent session and tracks it in the session
 * registry. SpawnAsync validates the directory, expands a leading tilde, and creates the directory
 * if it is missing and creation was not explicitly refused. It then accepts only the codeAgent
 * agent and hands off to SpawnCodeAgentAsync. That method holds the checkpoint registry's
 * per-session operation gate and, for a re-attach, a per-session semaphore around
 * StartOrReattachCodeAgentAsync. StartOrReattachCodeAgentAsync either reuses a live tracked runner
 * or starts a new one through the host and registers it. Failures come back as SpawnSessionResult
 * values rather than exceptions.
 */
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Runtime;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Spawns sessions for the native Dramenex daemon: the in-process code agent only. There is
/// no external-CLI spawn branch by design.
/// </summary>
public sealed class SessionSpawner
{
    private readonly SessionRegistry _registry;
    private readonly ICodeAgentSessionHost _codeAgentHost;
    private readonly CodeAgentCheckpointRegistry _checkpointRegistry;
    private readonly ILogger<SessionSpawner> _logger;

    public SessionSpawner(
        SessionRegistry registry,
        ICodeAgentSessionHost codeAgentHost,
        CodeAgentCheckpointRegistry checkpointRegistry,
        ILogger<SessionSpawner> logger)
    {
        _registry = registry;
        _codeAgentHost = codeAgentHost;
        _checkpointRegistry = checkpointRegistry;
        _logger = logger;
    }

    /// <summary>
    /// Holds one binary semaphore per re-attached session id, compared ordinally, so concurrent
    /// re-attaches of the same id run one at a time while different ids proceed in parallel.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim>
        _reattachGates = new(StringComparer.Ordinal);

    public async Task<SpawnSessionResult> SpawnAsync(
        SpawnSessionOptions options,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A missing directory is logged and returned as an error result before any filesystem work
        // is done.
        if (string.IsNullOrEmpty(options.Directory))
        {
            _logger.LogWarning(
                "spawn request rejected: directory missing (agent={Agent}).",
                options.Agent ?? "<default>");
            return SpawnSessionResult.Error("directory is required");
        }

        // Tilde expansion happens before the existence check, so "~/proj" is checked and created
        // under the user profile rather than as a literal "~" folder.
        var expandedDirectory = ExpandHome(options.Directory);
        _logger.LogInformation(
            "spawn request: agent={Agent} directory={Directory} expanded={ExpandedDirectory} approvedNewDirectoryCreation={Approved}.",
            string.IsNullOrWhiteSpace(options.Agent) ? "<default>" : options.Agent,
            options.Directory,
            expandedDirectory,
            options.ApprovedNewDirectoryCreation);
        if (!Directory.Exists(expandedDirectory))
        {
            // Only an explicit false stops here and asks the caller for approval; any other value
            // lets the missing directory be created below.
            if (options.ApprovedNewDirectoryCreation == false)
            {
                _logger.LogInformation(
                    "spawn request needs directory approval: {Directory}.",
                    expandedDirectory);
                return SpawnSessionResult.NeedsDirectoryApproval(expandedDirectory);
            }

            try
            {
                // A creation failure, such as a permissions or invalid path error, is logged and
                // turned into an error result whose text carries the exception message.
                Directory.CreateDirectory(expandedDirectory);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "spawn request failed to create directory {Directory}.",
                    expandedDirectory);
                return SpawnSessionResult.Error(
                    $"Unable to create directory '{expandedDirectory}': {ex.Message}");
            }
        }

        // The default (no agent named) is the native code agent; any other value is an
        // unsupported legacy request and is refused rather than ever spawned as a vendor CLI.
        var agent = string.IsNullOrEmpty(options.Agent) ? "codeAgent" : options.Agent;
        _logger.LogInformation(
            "spawn resolved agent={Agent} directory={Directory}.",
            agent, expandedDirectory);
        // The comparison is ordinal, so "CodeAgent" or "codeagent" is rejected as unsupported.
        if (!string.Equals(agent, "codeAgent", StringComparison.Ordinal))
        {
            _logger.LogWarning(
                "spawn rejected: unsupported agent '{Agent}' (only the native 'codeAgent' is supported).",
                agent);
            return SpawnSessionResult.Error(
                $"Unsupported agent '{agent}'. Dramenex runs its own code agent only; it does not spawn external LLM CLIs.");
        }

        return await SpawnCodeAgentAsync(expandedDirectory, options, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when the id is not tracked. Otherwise it stops the session first and removes
    /// it afterwards, so the entry stays visible while the runner is shutting down.
    /// </summary>
    public async Task<bool> StopAsync(string sessionId, CancellationToken ct)
    {
        if (_registry.TryGet(sessionId, out var tracked) && tracked is not null)
        {
            await tracked.StopAsync(ct).ConfigureAwait(false);
            _registry.Remove(sessionId, out _);
            return true;
        }

        return false;
    }

    private async Task<SpawnSessionResult> SpawnCodeAgentAsync(
        string directory,
        SpawnSessionOptions options,
        CancellationToken ct)
    {
        // SessionId takes precedence over ReservedSessionId. A null or whitespace id skips the
        // checkpoint gate entirely, and the using declaration keeps any acquired gate held until
        // the start or re-attach below has returned.
        var checkpointSessionId = options.SessionId ?? options.ReservedSessionId;
        using var checkpointGate = string.IsNullOrWhiteSpace(checkpointSessionId)
            ? null
            : await _checkpointRegistry.AcquireSessionOperationAsync(checkpointSessionId, ct)
                  .ConfigureAwait(false);
        // Two handlers can each resolve an un-bootstrapped codeAgent and attempt
        // "create" concurrently. Making the inexpensive reattach decision under a
        // per-session gate yields exactly one runner and then makes repeated creates
        // idempotent. Distinct sessions remain able to spawn concurrently.
        if (CodeAgentSessionHost.IsExistingSessionReattach(options))
        {
            // The null-forgiving id is relied on because a re-attach request carries a SessionId.
            // Release sits in finally so an exception or cancellation inside cannot leave the gate
            // held.
            var gate = _reattachGates.GetOrAdd(options.SessionId!, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try { return await StartOrReattachCodeAgentAsync(directory, options, ct).ConfigureAwait(false); }
            finally { gate.Release(); }
        }
        return await StartOrReattachCodeAgentAsync(directory, options, ct).ConfigureAwait(false);
    }

    private async Task<SpawnSessionResult> StartOrReattachCodeAgentAsync(
        string directory,
        SpawnSessionOptions options,
        CancellationToken ct)
    {
        try
        {
            // When the request names an existing sessionId that is already tracked, a
            // live runner makes the re-attach a no-op; a tracked runner that has already
            // completed is reaped before a fresh start.
            if (CodeAgentSessionHost.IsExistingSessionReattach(options)
                && _registry.TryGet(options.SessionId!, out var existingTracked)
                && existingTracked is not null)
            {
                if (!existingTracked.IsCompleted)
                {
                    // When the request owns the workbench's initial prompt, a live runner is
                    // treated as an error instead of a silent no-op.
                    if (options.WorkbenchInitialPromptOwned == true)
                    {
                        _logger.LogWarning(
                            "Workbench recovery refused to re-attach session {SessionId} while its runner is alive.",
                            options.SessionId);
                        return SpawnSessionResult.Error("workbench_recovery_runner_already_live");
                    }
                    _logger.LogInformation(
                        "codeAgent re-attach is a no-op: session {SessionId} is already tracked and alive.",
                        options.SessionId);
                    return SpawnSessionResult.Ok(options.SessionId!);
                }
                _logger.LogInformation(
                    "codeAgent re-attach: reaping dead-but-tracked session {SessionId} before re-spawn.",
                    options.SessionId);
                // A completed runner is only dropped from the registry here; the new runner
                // started below replaces it under the same flow.
                _registry.Remove(options.SessionId!, out _);
            }

            _logger.LogInformation(
                "starting native codeAgent session in {Directory}.", directory);
            var tracked = await _codeAgentHost
                .StartAsync(directory, options, ct)
                .ConfigureAwait(false);
            // The session is registered only after the host's StartAsync succeeds, so a failed
            // start leaves nothing tracked.
            _registry.Add(tracked);

            _logger.LogInformation(
                "native codeAgent session started: sessionId={SessionId} directory={Directory}.",
                tracked.SessionId, directory);
            return SpawnSessionResult.Ok(tracked.SessionId);
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation from ct, is logged and returned as an error
            // result carrying only the exception message.
            _logger.LogError(ex, "codeAgent spawn failed.");
            return SpawnSessionResult.Error(ex.Message);
        }
    }

    /// <summary>
    /// Only a bare "~" or a "~/" or "~\" prefix is expanded. For example, "~//src" becomes the
    /// profile path combined with "src", while "~user/x" or "a/~" is returned unchanged.
    /// </summary>
    private static string ExpandHome(string path)
    {
        if (path == "~")
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        if (path.StartsWith("~/", StringComparison.Ordinal) ||
            path.StartsWith("~\\", StringComparison.Ordinal))
        {
            var rest = path[2..].TrimStart('/', '\\');
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                rest);
        }

        return path;
    }
}
