/*
 * Provides checkpoint save, list and revert for a session when no live agent is running.
 * CreateAsync builds a ProjectCheckpointStore for the working directory and session, then
 * snapshots the latest checkpoint's agent state once. That snapshot fixes the reported
 * capabilities for the object's lifetime. Save and revert calls go to the store and read the
 * latest checkpoint again when they need it. Agent history is carried into new checkpoints only in
 * runtime mode "none"; the other accepted modes write code-only checkpoints.
 */
using Dramenex.CodeAgent.Runtime.Compaction;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Checkpoint control used without a live agent. It reads the session's latest durable checkpoint
/// at creation, and again on each save. Agent history can only be restored or persisted in runtime
/// mode "none"; "magentic" and "group" get code-only checkpoints.
/// </summary>
public sealed class DetachedProjectCheckpointControl : ICodeAgentCheckpointControl
{
    private readonly ProjectCheckpointStore _store;
    private readonly string _runtimeMode;
    /// <summary>
    /// Id of the newest checkpoint for the session when this object was created, or null if the
    /// session had none.
    /// </summary>
    private readonly string? _latestAgentCheckpointId;
    /// <summary>
    /// Agent state loaded from that checkpoint; null when there was no checkpoint or loading it
    /// failed.
    /// </summary>
    private readonly ProjectAgentCheckpointState? _latestAgentState;
    /// <summary>
    /// True only when a latest checkpoint existed but its agent state threw while loading; this
    /// turns off saving and persisting agent state.
    /// </summary>
    private readonly bool _latestAgentStateUnreadable;

    private DetachedProjectCheckpointControl(
        ProjectCheckpointStore store,
        string runtimeMode,
        string? latestAgentCheckpointId,
        ProjectAgentCheckpointState? latestAgentState,
        bool latestAgentStateUnreadable)
    {
        _store = store;
        _runtimeMode = runtimeMode;
        _latestAgentCheckpointId = latestAgentCheckpointId;
        _latestAgentState = latestAgentState;
        _latestAgentStateUnreadable = latestAgentStateUnreadable;
    }

    /// <summary>
    /// Rejects blank arguments and any runtime mode other than "none", "magentic" or "group" before
    /// it touches the store, so no store object is created for a rejected mode.
    /// </summary>
    public static async Task<DetachedProjectCheckpointControl> CreateAsync(
        string workingDirectory,
        string sessionId,
        string runtimeMode,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        if (!IsSupportedCodeRuntime(runtimeMode))
        {
            throw new InvalidOperationException("checkpoint controls are unavailable for this runtime mode");
        }

        var store = new ProjectCheckpointStore(workingDirectory, sessionId);
        // With no earlier checkpoint the control is readable but has no agent state, so saving
        // works and agent-state reverts stay disabled.
        var latestId = await store.FindLatestForSessionAsync(ct).ConfigureAwait(false);
        if (latestId is null)
        {
            return new DetachedProjectCheckpointControl(store, runtimeMode, null, null, false);
        }

        // Cancellation is rethrown. Only invalid-operation, IO and access errors are caught, and
        // they mark the state unreadable; any other exception reaches the caller.
        try
        {
            var state = await store.LoadAgentCheckpointStateAsync(latestId, ct).ConfigureAwait(false);
            return new DetachedProjectCheckpointControl(store, runtimeMode, latestId, state, false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return new DetachedProjectCheckpointControl(store, runtimeMode, latestId, null, true);
        }
    }

    public CodeAgentCheckpointCapabilities Capabilities
    {
        get
        {
            // Agent-state reverts need both mode "none" and a state that loaded at creation. Code
            // reverts are always offered.
            var hasAgentState = string.Equals(_runtimeMode, "none", StringComparison.Ordinal)
                && _latestAgentState is not null;
            // The first argument, which SaveAsync reads as CanSave, is false only when the latest
            // agent state could not be read.
            return new CodeAgentCheckpointCapabilities(
                !_latestAgentStateUnreadable,
                CanRevertCode: true,
                CanRevertAgentState: hasAgentState,
                CanRevertBoth: hasAgentState);
        }
    }

    public Task<string> ListAsync(CancellationToken ct)
        => _store.ListAsync(ct);

    public Task<CheckpointListResponse> ListCheckpointsAsync(CancellationToken ct)
        => _store.ListCheckpointsAsync(ct);

    public Task<string> SaveAsync(string? label, CancellationToken ct)
        => SaveAsync(label, conversationAnchor: null, ct);

    public async Task<string> SaveAsync(
        string? label,
        CheckpointConversationAnchor? conversationAnchor,
        CancellationToken ct)
    {
        // Stops a code-only snapshot from becoming the newest checkpoint when the agent state it
        // would replace could not be read.
        if (!Capabilities.CanSave)
        {
            throw new InvalidOperationException("the latest durable agent checkpoint is unavailable; refusing to save a code-only snapshot over it");
        }

        var currentState = _latestAgentState;
        // The latest checkpoint is looked up again because others may have been written since
        // creation. That reload is not wrapped in a catch, so a load failure here reaches the
        // caller.
        var storedLatestId = await _store.FindLatestForSessionAsync(ct).ConfigureAwait(false);
        if (storedLatestId is not null)
        {
            currentState = await _store.LoadAgentCheckpointStateAsync(storedLatestId, ct).ConfigureAwait(false);
        }

        // Outside mode "none" every agent field is passed as null, so the capture holds code only.
        var checkpoint = await _store.CaptureAsync(
            label,
            new CodeAgentTurn("ui", "ui checkpoint"),
            ct,
            agentHistory: CanPersistAgentState ? currentState?.History : null,
            activeGoal: CanPersistAgentState ? currentState?.ActiveGoal : null,
            compactionProjection: CanPersistAgentState ? currentState?.CompactionProjection : null,
            conversationAnchor: conversationAnchor,
            goalStillActiveOverride: CanPersistAgentState ? currentState?.GoalStillActive : null).ConfigureAwait(false);
        // The reply depends on what the store actually recorded, not on which fields were passed
        // in.
        return checkpoint?.HasAgentState == true
            ? $"saved agent state checkpoint `{checkpoint.Id}` from the latest durable session state"
            : $"saved code checkpoint `{checkpoint?.Id}`";
    }

    /// <summary>
    /// Loads the old checkpoint's history and stores it as a new checkpoint for the next resume.
    /// Files on disk are left as they are.
    /// </summary>
    public async Task<string> RevertAgentStateAsync(string checkpointId, CancellationToken ct)
    {
        EnsureAgentStateRestoreSupported();
        var state = await _store.LoadAgentCheckpointStateAsync(checkpointId, ct).ConfigureAwait(false);
        var persisted = await PersistRestoredAgentStateAsync(checkpointId, state, ct).ConfigureAwait(false);
        return $"reverted agent state from checkpoint `{checkpointId}` and saved it as `{persisted.Id}` for the next resume; current code was kept and any standing goal was cancelled";
    }

    public async Task<string> RevertCodeAsync(string checkpointId, CancellationToken ct)
    {
        // The target must be among this session's checkpoints. Its conversation anchor is reused
        // below.
        var checkpoints = await _store.ListCheckpointsAsync(ct).ConfigureAwait(false);
        var target = checkpoints.Checkpoints.FirstOrDefault(checkpoint =>
            string.Equals(checkpoint.Id, checkpointId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("checkpoint does not belong to this session");
        var codeResult = await _store.RestoreAsync(checkpointId, ct).ConfigureAwait(false);
        // After the files are restored, the current agent history is saved again with its goal
        // cleared. It is anchored to the target checkpoint's conversation, so code and
        // conversation point to the same place.
        if (CanPersistAgentState)
        {
            var currentId = await _store.FindLatestForSessionAsync(ct).ConfigureAwait(false);
            if (currentId is not null)
            {
                var current = await _store.LoadAgentCheckpointStateAsync(currentId, ct).ConfigureAwait(false);
                var persisted = await PersistAgentSnapshotAsync(
                    $"restored-code-{checkpointId}",
                    $"checkpoint-code-restore:{checkpointId}",
                    current with
                    {
                        ActiveGoal = null,
                        GoalStillActive = false
                    },
                    target.ConversationAnchor,
                    ct).ConfigureAwait(false);
                return $"{codeResult}; saved the existing agent history as `{persisted.Id}` for the next resume and cancelled any standing goal";
            }
        }
        return codeResult;
    }

    /// <summary>
    /// The agent-state check runs before RestoreAsync, so a checkpoint without agent state leaves
    /// the files untouched.
    /// </summary>
    public async Task<string> RevertAgentStateAndCodeAsync(string checkpointId, CancellationToken ct)
    {
        EnsureAgentStateRestoreSupported();
        var state = await _store.LoadAgentCheckpointStateAsync(checkpointId, ct).ConfigureAwait(false);
        var listed = await _store.ListCheckpointsAsync(ct).ConfigureAwait(false);
        if (!listed.Checkpoints.Any(checkpoint =>
            string.Equals(checkpoint.Id, checkpointId, StringComparison.Ordinal) && checkpoint.HasAgentState))
        {
            throw new InvalidOperationException("checkpoint does not contain restorable agent state for this session");
        }
        var codeResult = await _store.RestoreAsync(checkpointId, ct).ConfigureAwait(false);
        var persisted = await PersistRestoredAgentStateAsync(
            checkpointId,
            state,
            ct,
            labelPrefix: "restored-both").ConfigureAwait(false);
        return $"{codeResult}; restored agent history from `{checkpointId}` and saved it as `{persisted.Id}` for the next resume; any standing goal was cancelled";
    }

    /// <summary>
    /// Unlike CanRevertAgentState, this does not need a loaded state. A session with no checkpoints
    /// at creation can still persist history it finds later.
    /// </summary>
    private bool CanPersistAgentState => string.Equals(_runtimeMode, "none", StringComparison.Ordinal) && !_latestAgentStateUnreadable;

    /// <summary>
    /// For source "abc" and the default prefix, this writes label "restored-agent-abc" with turn id
    /// "checkpoint-restore:abc". It throws if the source is not listed for this session or has no
    /// agent state.
    /// </summary>
    private async Task<ProjectCheckpoint> PersistRestoredAgentStateAsync(
        string sourceCheckpointId,
        ProjectAgentCheckpointState state,
        CancellationToken ct,
        string labelPrefix = "restored-agent")
    {
        var checkpoints = await _store.ListCheckpointsAsync(ct).ConfigureAwait(false);
        var source = checkpoints.Checkpoints.FirstOrDefault(checkpoint =>
            string.Equals(checkpoint.Id, sourceCheckpointId, StringComparison.Ordinal));
        if (source is null || !source.HasAgentState)
        {
            throw new InvalidOperationException("checkpoint does not contain restorable agent state for this session");
        }
        return await PersistAgentSnapshotAsync(
            $"{labelPrefix}-{sourceCheckpointId}",
            $"checkpoint-restore:{sourceCheckpointId}",
            state,
            source.ConversationAnchor,
            ct).ConfigureAwait(false);
    }

    private async Task<ProjectCheckpoint> PersistAgentSnapshotAsync(
        string label,
        string turnId,
        ProjectAgentCheckpointState state,
        CheckpointConversationAnchor? conversationAnchor,
        CancellationToken ct)
    {
        // Every restore snapshot drops the active goal and forces goalStillActive to false. A null
        // result from the store is turned into an exception.
        return await _store.CaptureAsync(
            label,
            new CodeAgentTurn(turnId, "checkpoint restore"),
            ct,
            agentHistory: state.History,
            activeGoal: null,
            compactionProjection: state.CompactionProjection,
            conversationAnchor: conversationAnchor,
            goalStillActiveOverride: false).ConfigureAwait(false)
            ?? throw new InvalidOperationException("failed to persist restored agent checkpoint");
    }

    private void EnsureAgentStateRestoreSupported()
    {
        // This reads capabilities fixed at creation, so a state that becomes readable later does
        // not enable agent restores on this instance.
        if (!Capabilities.CanRevertAgentState)
        {
            throw new InvalidOperationException("agent-state restore is unavailable for this session");
        }
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "None" is rejected.
    /// </summary>
    private static bool IsSupportedCodeRuntime(string runtimeMode) =>
        runtimeMode is "none" or "magentic" or "group";
}
