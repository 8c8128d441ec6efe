/*
 * Records and restores project checkpoints inside the working directory under
 * .dramenex/checkpoints. Each checkpoint is a directory named by a timestamped id and holds Git
 * metadata, `git status --short` output, a binary `git diff` patch, and optionally the serialized
 * agent conversation. CaptureAsync writes those files and then appends a row to index.md; the list
 * methods read that index back and trust a row only when the metadata it points to names the same
 * id and, when the store is bound to a session, that session. RestoreAsync reverses the current
 * diff, applies the stored patch, and checks the result byte for byte, rolling back on failure.
 * Every path goes through resolvers that validate the id and reject links at each level.
 */
using System.Text;
using System.Text.Json;
using Dramenex.CodeAgent.Runtime.Compaction;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>Persists restorable project checkpoints under .dramenex/checkpoints.</summary>
public sealed class ProjectCheckpointStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads for metadata.json, so a file
    /// written by CaptureAsync reads back with the same options.
    /// </summary>
    private static readonly JsonSerializerOptions CheckpointJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Starts from the Microsoft.Extensions.AI defaults so ChatMessage history and its content
    /// types can be written to and read from agent-state.json.
    /// </summary>
    private static readonly JsonSerializerOptions AgentStateJson = new(AIJsonUtilities.DefaultOptions)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Held as a full path, so checkpoint metadata and every Git process use one absolute location
    /// whatever relative path the caller passed.
    /// </summary>
    private readonly string _workingDirectory;
    /// <summary>
    /// Null means the store is not scoped. Listing then shows every checkpoint, ownership checks
    /// skip the session comparison, and FindLatestForSessionAsync returns null.
    /// </summary>
    private readonly string? _sessionId;
    private const int GitCommandTimeoutMs = 60_000;
    /// <summary>
    /// 64 MiB per stream. GitAsync passes it as a character limit and GitDiffAsync as a byte limit,
    /// and output over it throws instead of producing a partial checkpoint or patch.
    /// </summary>
    private const int MaxGitCapturedCharactersPerStream = 64 * 1024 * 1024;
    /// <summary>
    /// LoadAgentCheckpointStateAsync accepts only this exact value, so agent-state.json files with
    /// any other schema number are refused rather than partly read.
    /// </summary>
    private const int AgentStateSchemaVersion = 2;

    /// <summary>
    /// Builds a store with no session, which sees and may restore every checkpoint in the project.
    /// </summary>
    public ProjectCheckpointStore(string workingDirectory) : this(workingDirectory, null) { }

    public ProjectCheckpointStore(string workingDirectory, string? sessionId)
    {
        _workingDirectory = Path.GetFullPath(workingDirectory);
        _sessionId = string.IsNullOrWhiteSpace(sessionId) ? null : sessionId;
    }

    /// <summary>
    /// Returns the metadata it wrote. The optional arguments only affect agent-state.json and the
    /// goal fields; leaving agentHistory null writes no agent state and records HasAgentState as
    /// false.
    /// </summary>
    public async Task<ProjectCheckpoint> CaptureAsync(
        string label,
        CodeAgentTurn turn,
        CancellationToken ct,
        IReadOnlyList<ChatMessage>? agentHistory = null,
        string? activeGoal = null,
        CompactionProjectionState? compactionProjection = null,
        CheckpointConversationAnchor? conversationAnchor = null,
        bool? goalStillActiveOverride = null)
    {
        // For example, "Before Refactor!" becomes "before-refactor": letters are lowercased, other
        // characters become '-', and leading and trailing dashes are trimmed.
        var safeLabel = SafeLabel(label);
        // The UTC timestamp is fixed-width digits with 'T' and 'Z', so ids sort by time under
        // ordinal comparison. An empty label still gives a valid id that ends in '-'.
        var id = $"{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfffZ}-{safeLabel}";
        // Validating the id first means a bad id throws before the workspace is touched. The call
        // is repeated after the ignore step so the link checks see the file system as it is after
        // that step.
        var path = ResolveCheckpointDirectory(id);
        await DramenexWorkspaceIgnore.EnsurePrivateRuntimeStateIgnoredAsync(_workingDirectory, ct).ConfigureAwait(false);
        path = ResolveCheckpointDirectory(id);
        // All Git reads happen before the checkpoint directory is created. A Git timeout or
        // oversize output therefore throws here and leaves no partial checkpoint. Ordinary
        // failures, such as running outside a repository, come back as unsuccessful results
        // instead.
        var head = await GitAsync(_workingDirectory, ["rev-parse", "HEAD"], ct).ConfigureAwait(false);
        var branch = await GitAsync(_workingDirectory, ["branch", "--show-current"], ct).ConfigureAwait(false);
        var status = await GitAsync(_workingDirectory, ["status", "--short"], ct).ConfigureAwait(false);
        var diff = await GitDiffAsync(ct).ConfigureAwait(false);

        Directory.CreateDirectory(path);
        // Checks again after creation, because CreateDirectory also succeeds when the path already
        // exists and could be a link.
        RejectFileSystemLink(path, id);
        // An explicit activeGoal wins. Otherwise the turn's flag state supplies the goal, and a
        // blank value from either source is stored as null.
        var effectiveGoal = string.IsNullOrWhiteSpace(activeGoal)
            ? turn.AgentFlagState?.ActiveGoal
            : activeGoal;
        effectiveGoal = string.IsNullOrWhiteSpace(effectiveGoal) ? null : effectiveGoal.Trim();
        var checkpoint = new ProjectCheckpoint
        {
            Id = id,
            Label = label,
            TurnId = turn.Id,
            CreatedAt = DateTimeOffset.UtcNow,
            WorkingDirectory = _workingDirectory,
            SessionId = _sessionId,
            GitHead = head.Success ? head.Stdout.Trim() : null,
            GitBranch = branch.Success ? branch.Stdout.Trim() : null,
            HasDiff = diff.Success && diff.Stdout.Length > 0,
            HasAgentState = agentHistory is not null,
            ConversationAnchor = conversationAnchor,
            ActiveGoal = effectiveGoal,
            // Captured with the goal it describes; without an override, "active"
            // is inferred from a stored goal, mirroring the agent-state schema.
            GoalStillActive = goalStillActiveOverride ?? (effectiveGoal is not null),
            Note = head.Success ? null : "not a git repository or git unavailable"
        };

        // Every file path is resolved again through ResolveCheckpointFile, so each file is checked
        // for being a link just before it is written.
        await File.WriteAllTextAsync(ResolveCheckpointFile(id, "metadata.json"), JsonSerializer.Serialize(checkpoint, CheckpointJson), ct).ConfigureAwait(false);
        // Stderr is appended so a failed status call, such as outside a repository, is still
        // recorded in status.txt.
        await File.WriteAllTextAsync(ResolveCheckpointFile(id, "status.txt"), status.Stdout + status.Stderr, ct).ConfigureAwait(false);
        // Written as raw bytes, because `--binary` patches must stay byte-exact for RestoreAsync.
        // If Git failed, the bytes are empty and restore applies nothing.
        await File.WriteAllBytesAsync(ResolveCheckpointFile(id, "diff.patch"), diff.Stdout, ct).ConfigureAwait(false);
        if (agentHistory is not null)
        {
            // The copied history and the goal fields are stored together. The GoalStillActive rule
            // matches the metadata, so both files agree on whether the goal is still being
            // pursued.
            var agentState = new AgentCheckpointState
            {
                SchemaVersion = AgentStateSchemaVersion,
                History = [.. agentHistory],
                CompactionProjection = compactionProjection,
                ActiveGoal = effectiveGoal,
                GoalStillActive = goalStillActiveOverride ?? (effectiveGoal is not null)
            };
            await File.WriteAllTextAsync(
                ResolveCheckpointFile(id, "agent-state.json"),
                JsonSerializer.Serialize(agentState, AgentStateJson),
                ct).ConfigureAwait(false);
        }
        // The index row is appended only after all checkpoint files exist, so a listed id never
        // points to a directory that is still being written.
        await AppendIndexAsync(checkpoint, ct).ConfigureAwait(false);
        return checkpoint;
    }

    /// <summary>
    /// Returns display text rather than data. Without a session it returns index.md unchanged; with
    /// a session it keeps only the rows whose metadata passes the session check.
    /// </summary>
    public async Task<string> ListAsync(CancellationToken ct)
    {
        var index = Path.Combine(ResolveCheckpointRoot(), "index.md");
        RejectFileSystemLink(index, "index.md");
        if (!File.Exists(index))
        {
            return "No checkpoints recorded yet.";
        }

        var text = await File.ReadAllTextAsync(index, ct).ConfigureAwait(false);
        if (_sessionId is null)
        {
            return text;
        }

        var visibleRows = new List<string>();
        // Splitting on both '\r' and '\n' with empty entries removed handles LF and CRLF files
        // alike. Lines that are not checkpoint rows fail parsing and are dropped from the filtered
        // view.
        foreach (var line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            ct.ThrowIfCancellationRequested();
            if (await IndexRowBelongsToSessionAsync(line, ct).ConfigureAwait(false))
            {
                visibleRows.Add(line);
            }
        }

        // Rows are rejoined with the platform newline, and the result ends with one.
        return visibleRows.Count == 0
            ? "No checkpoints recorded yet."
            : string.Join(Environment.NewLine, visibleRows) + Environment.NewLine;
    }

    /// <summary>
    /// Structured checkpoint listing for client surfaces. Parses index rows (same tolerant
    /// parsing as restore lookup), de-duplicates by id (last entry wins), filters to this
    /// session, and reads metadata when available. Never enumerates checkpoint directories,
    /// diff.patch, agent-state.json, or credentials.
    /// </summary>
    public async Task<CheckpointListResponse> ListCheckpointsAsync(CancellationToken ct)
    {
        var index = Path.Combine(ResolveCheckpointRoot(), "index.md");
        RejectFileSystemLink(index, "index.md");
        if (!File.Exists(index))
        {
            return new CheckpointListResponse([]);
        }

        // Each row costs one metadata read. Rows whose metadata is missing, unreadable, for
        // another id, or for another session come back null and are skipped.
        var text = await File.ReadAllTextAsync(index, ct).ConfigureAwait(false);
        var checkpoints = new List<ProjectCheckpoint>();
        foreach (var line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            ct.ThrowIfCancellationRequested();
            var checkpoint = await ReadIndexedCheckpointAsync(line, ct).ConfigureAwait(false);
            if (checkpoint is not null)
            {
                checkpoints.Add(checkpoint);
            }
        }

        // Two rows for the same id collapse to one, and the rest are shown newest first by
        // CreatedAt. A missing Git head is shown as "n/a", as in the index row.
        var items = checkpoints
            .GroupBy(checkpoint => checkpoint.Id, StringComparer.Ordinal)
            .Select(group => group.Last())
            .OrderByDescending(checkpoint => checkpoint.CreatedAt)
            .Select(checkpoint => new CheckpointListItem(
                checkpoint.Id,
                checkpoint.Label,
                checkpoint.TurnId,
                checkpoint.GitHead ?? "n/a",
                checkpoint.HasDiff,
                checkpoint.HasAgentState,
                checkpoint.CreatedAt,
                checkpoint.ConversationAnchor))
            .ToArray();
        return new CheckpointListResponse(items);
    }

    /// <summary>
    /// Throws InvalidOperationException on any failure. Only the working-tree diff that `git diff`
    /// reports is replaced; untracked files are neither captured nor removed.
    /// </summary>
    public async Task<string> RestoreAsync(string checkpointId, CancellationToken ct)
    {
        // Run only for its checks: the checkpoint must exist, have metadata.json and diff.patch,
        // and pass the id and session checks before anything changes.
        await LoadCheckpointAsync(checkpointId, ct).ConfigureAwait(false);

        var current = await GitDiffAsync(ct).ConfigureAwait(false);
        if (!current.Success)
        {
            throw new InvalidOperationException("restore requires a git working tree");
        }

        // A unique temp name per restore, so concurrent restores do not overwrite each other's
        // saved patch.
        var currentPatch = Path.Combine(Path.GetTempPath(), $"dramenex-current-{Guid.NewGuid():N}.patch");
        string? desiredPatchForApply = null;
        var reversed = false;
        var checkpointApplied = false;
        var preserveCurrentPatch = false;
        var preserveDesiredPatch = false;
        try
        {
            // The current diff is always written to disk, even when empty, because rollback
            // reapplies it from this file and a failed rollback keeps it for manual recovery.
            await File.WriteAllBytesAsync(currentPatch, current.Stdout, ct).ConfigureAwait(false);

            if (current.Stdout.Length > 0)
            {
                ct.ThrowIfCancellationRequested();
                // From this point Git calls that change the tree use CancellationToken.None so
                // they cannot stop halfway. Cancellation is honored only between steps, through
                // ThrowIfCancellationRequested.
                var reverse = await GitAsync(_workingDirectory, ["-c", "core.autocrlf=false", "apply", "-R", "--whitespace=nowarn", currentPatch], CancellationToken.None).ConfigureAwait(false);
                if (!reverse.Success)
                {
                    throw new InvalidOperationException("failed to reverse current diff: " + reverse.Stderr);
                }
                // Set only after a successful reverse, so rollback never reapplies a patch that
                // was never taken out.
                reversed = true;
            }

            var desiredPatch = await File.ReadAllBytesAsync(ResolveCheckpointFile(checkpointId, "diff.patch"), ct).ConfigureAwait(false);
            if (desiredPatch.Length > 0)
            {
                // The patch is normalized before it is applied, and the same normalized bytes are
                // used for the comparison after restore, so line-ending differences in the stored
                // file do not cause a false mismatch.
                var expectedDiff = PrepareCheckpointPatch(desiredPatch);
                desiredPatchForApply = Path.Combine(
                    Path.GetTempPath(),
                    $"dramenex-desired-{Guid.NewGuid():N}.patch");
                await File.WriteAllBytesAsync(desiredPatchForApply, expectedDiff, ct).ConfigureAwait(false);
                var apply = await GitAsync(
                    _workingDirectory,
                    ["-c", "core.autocrlf=false", "apply", "--whitespace=nowarn", desiredPatchForApply],
                    CancellationToken.None).ConfigureAwait(false);
                if (!apply.Success)
                {
                    throw new InvalidOperationException("failed to apply checkpoint diff: " + apply.Stderr);
                }
                checkpointApplied = true;

                // After applying, the new `git diff` must equal the applied patch byte for byte.
                // Anything else, such as Git rewriting the patch, counts as a failed restore and
                // triggers rollback.
                var restoredDiff = await GitDiffAsync(CancellationToken.None).ConfigureAwait(false);
                if (!restoredDiff.Success)
                {
                    throw new InvalidOperationException("could not verify restored diff: " + restoredDiff.Stderr);
                }
                if (!restoredDiff.Stdout.AsSpan().SequenceEqual(expectedDiff))
                {
                    throw new InvalidOperationException("restored Git diff differs from the checkpoint patch");
                }
            }

            ct.ThrowIfCancellationRequested();
        }
        catch (Exception restoreError) when (reversed || checkpointApplied)
        {
            string? rollbackError = null;
            if (checkpointApplied)
            {
                // Undo runs in the reverse order of the changes: first remove the checkpoint
                // patch, then put back the original diff. The original diff is restored only if
                // the undo succeeded, because reapplying onto a half-reverted tree would fail or
                // make things worse.
                var rollback = await GitRecoveryAsync(
                    ["-c", "core.autocrlf=false", "apply", "-R", "--whitespace=nowarn", desiredPatchForApply!]).ConfigureAwait(false);
                if (!rollback.Success)
                {
                    rollbackError = "failed to reverse applied checkpoint patch: " + rollback.Stderr;
                    preserveDesiredPatch = true;
                    // When undoing the checkpoint patch fails, the original diff was also taken
                    // out, so both patch files are kept for manual repair.
                    preserveCurrentPatch = reversed;
                }
                else
                {
                    checkpointApplied = false;
                }
            }

            if (rollbackError is null && reversed)
            {
                var reapply = await GitRecoveryAsync(
                    ["-c", "core.autocrlf=false", "apply", "--whitespace=nowarn", currentPatch]).ConfigureAwait(false);
                if (!reapply.Success)
                {
                    rollbackError = "failed to reapply the original working-tree patch: " + reapply.Stderr;
                    preserveCurrentPatch = true;
                }
                else
                {
                    reversed = false;
                }
            }

            if (rollbackError is not null)
            {
                // Lists only the temp files kept for recovery. For example, if only the reapply
                // failed, just the current-diff file is named.
                var recoveryPaths = string.Join(
                    ", ",
                    new[]
                    {
                        preserveCurrentPatch ? currentPatch : null,
                        preserveDesiredPatch ? desiredPatchForApply : null
                    }.Where(path => path is not null));
                // Keeps the original error as the inner exception and puts the rollback failure in
                // the message, so the caller sees both.
                throw new InvalidOperationException(
                    $"{restoreError.Message}; {rollbackError}. Recovery patches saved to {recoveryPaths}.",
                    restoreError);
            }

            throw;
        }
        finally
        {
            // Temp files are deleted unless they were kept for recovery. Delete errors are ignored
            // so cleanup never hides the real outcome.
            if (desiredPatchForApply is not null && !preserveDesiredPatch)
            {
                try { File.Delete(desiredPatchForApply); } catch { }
            }

            if (!preserveCurrentPatch)
            {
                try { File.Delete(currentPatch); } catch { }
            }
        }

        return "reverted code to checkpoint " + checkpointId;
    }

    /// <summary>
    /// Returns the id of the newest checkpoint with agent state for this session, or null. It reads
    /// checkpoint directories directly rather than index.md, so checkpoints missing from the index
    /// are found too.
    /// </summary>
    public async Task<string?> FindLatestForSessionAsync(CancellationToken ct)
    {
        if (_sessionId is null)
        {
            return null;
        }

        var root = ResolveCheckpointRoot();
        if (!Directory.Exists(root))
        {
            return null;
        }

        try
        {
            // Directory names start with the fixed-width timestamp, so a descending ordinal sort
            // on the name gives newest first and the first match is the latest.
            foreach (var directory in Directory.EnumerateDirectories(root)
                         .OrderByDescending(Path.GetFileName, StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                if (IsFileSystemLink(directory))
                {
                    continue;
                }

                var metadata = Path.Combine(directory, "metadata.json");
                if (IsFileSystemLink(metadata) || !File.Exists(metadata))
                {
                    continue;
                }

                ProjectCheckpoint? checkpoint;
                try
                {
                    checkpoint = JsonSerializer.Deserialize<ProjectCheckpoint>(await File.ReadAllTextAsync(metadata, ct).ConfigureAwait(false), CheckpointJson);
                }
                catch (JsonException)
                {
                    continue;
                }
                catch (IOException)
                {
                    continue;
                }

                // Checkpoints without agent state are passed over even when they belong to the
                // session, since the id is meant for reloading a conversation.
                if (checkpoint is not null
                    && checkpoint.HasAgentState
                    && string.Equals(checkpoint.SessionId, _sessionId, StringComparison.Ordinal))
                {
                    return checkpoint.Id;
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// The working goal recorded with a checkpoint (sanitized at write time), or null
    /// when the checkpoint pre-dates goal capture or recorded none. Tolerant like
    /// <see cref="FindLatestForSessionAsync"/>: missing or unreadable checkpoints yield
    /// null, never failing the caller.
    /// </summary>
    public async Task<string?> LoadActiveGoalAsync(string checkpointId, CancellationToken ct)
    {
        try
        {
            // LoadCheckpointAsync applies the same id, file-presence and session checks as
            // restore. Any failure lands in the catch and gives null.
            var (checkpoint, _) = await LoadCheckpointAsync(checkpointId, ct).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(checkpoint.ActiveGoal) ? null : checkpoint.ActiveGoal.Trim();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The resumable working goal for a restored checkpoint: the recorded goal only
    /// when the captured state was still being pursued, otherwise null — never the
    /// presence of a goal alone. Missing or unreadable checkpoints yield null.
    /// </summary>
    public async Task<string?> LoadAutoResumeGoalAsync(string checkpointId, CancellationToken ct)
    {
        try
        {
            var (checkpoint, _) = await LoadCheckpointAsync(checkpointId, ct).ConfigureAwait(false);
            // Matches only true, so a flag that is false or absent in older metadata never resumes
            // a goal, even if one was recorded.
            if (checkpoint.GoalStillActive is not true)
            {
                return null;
            }

            return string.IsNullOrWhiteSpace(checkpoint.ActiveGoal) ? null : checkpoint.ActiveGoal.Trim();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Convenience wrapper that keeps only the messages and applies every validation of
    /// LoadAgentCheckpointStateAsync.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessage>> LoadAgentStateAsync(string checkpointId, CancellationToken ct)
        => (await LoadAgentCheckpointStateAsync(checkpointId, ct).ConfigureAwait(false)).History;

    /// <summary>
    /// Checks run in order: metadata ownership, the HasAgentState flag, the presence of the file,
    /// deserialization, then the schema number. Each failure gives an InvalidOperationException
    /// naming the id.
    /// </summary>
    public async Task<ProjectAgentCheckpointState> LoadAgentCheckpointStateAsync(string checkpointId, CancellationToken ct)
    {
        var (checkpoint, _) = await LoadCheckpointAsync(checkpointId, ct).ConfigureAwait(false);
        if (!checkpoint.HasAgentState)
        {
            throw new InvalidOperationException($"checkpoint has no agent state: {checkpointId}");
        }

        var path = ResolveCheckpointFile(checkpointId, "agent-state.json");
        if (!File.Exists(path))
        {
            throw new InvalidOperationException($"checkpoint has no agent-state.json: {checkpointId}");
        }

        var payload = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        AgentCheckpointState? state;
        try
        {
            // A JsonException is wrapped so every failure reaches callers as
            // InvalidOperationException, with the parser message kept.
            state = JsonSerializer.Deserialize<AgentCheckpointState>(payload, AgentStateJson);
        }
        catch (JsonException error)
        {
            throw new InvalidOperationException(
                $"checkpoint agent state failed to deserialize: {checkpointId} ({error.Message})",
                error);
        }

        if (state is null)
        {
            throw new InvalidOperationException($"checkpoint agent state is invalid: {checkpointId}");
        }

        if (state.SchemaVersion != AgentStateSchemaVersion)
        {
            throw new InvalidOperationException(
                $"checkpoint agent state schema {state.SchemaVersion} is not supported: {checkpointId} " +
                $"(expected {AgentStateSchemaVersion})");
        }

        return new ProjectAgentCheckpointState(
            state.History,
            state.CompactionProjection,
            state.ActiveGoal,
            state.GoalStillActive);
    }

    /// <summary>
    /// Creates the checkpoints directory if needed before the link check, then appends one row
    /// ending in '\n'. For example: "- `id` | label | turn `t` | head `abc` | code `True` | agent
    /// `False`".
    /// </summary>
    private async Task AppendIndexAsync(ProjectCheckpoint checkpoint, CancellationToken ct)
    {
        var index = Path.Combine(ResolveCheckpointRoot(), "index.md");
        Directory.CreateDirectory(Path.GetDirectoryName(index)!);
        RejectFileSystemLink(index, "index.md");
        // Only the text between the first pair of backticks is parsed back, as the id, so a label
        // containing '|' or backticks does not change which checkpoint a row points to.
        var line = $"- `{checkpoint.Id}` | {checkpoint.Label} | turn `{checkpoint.TurnId}` | head `{checkpoint.GitHead ?? "n/a"}` | code `{checkpoint.HasDiff}` | agent `{checkpoint.HasAgentState}`\n";
        await File.AppendAllTextAsync(index, line, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The returned path is diff.patch. A missing diff.patch makes the checkpoint invalid even
    /// though only RestoreAsync reads it.
    /// </summary>
    private async Task<(ProjectCheckpoint Checkpoint, string Path)> LoadCheckpointAsync(string checkpointId, CancellationToken ct)
    {
        var directory = ResolveCheckpointDirectory(checkpointId);
        if (!Directory.Exists(directory))
        {
            throw new InvalidOperationException("checkpoint not found: " + checkpointId);
        }

        var metadata = ResolveCheckpointFile(checkpointId, "metadata.json");
        var diff = ResolveCheckpointFile(checkpointId, "diff.patch");
        if (!File.Exists(metadata))
        {
            throw new InvalidOperationException("checkpoint has no metadata.json: " + checkpointId);
        }
        if (!File.Exists(diff))
        {
            throw new InvalidOperationException("checkpoint has no diff.patch: " + checkpointId);
        }

        // A "null" JSON document turns into an explicit error here; malformed JSON throws
        // JsonException directly.
        var checkpoint = JsonSerializer.Deserialize<ProjectCheckpoint>(
            await File.ReadAllTextAsync(metadata, ct).ConfigureAwait(false),
            CheckpointJson) ?? throw new InvalidOperationException("checkpoint metadata is invalid: " + checkpointId);

        ValidateCheckpointOwnership(checkpoint, checkpointId);
        return (checkpoint, diff);
    }

    private async Task<bool> IndexRowBelongsToSessionAsync(string line, CancellationToken ct)
    {
        var checkpoint = await ReadIndexedCheckpointAsync(line, ct).ConfigureAwait(false);
        return checkpoint is not null && string.Equals(checkpoint.SessionId, _sessionId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the checkpoint only when the row names a valid id whose metadata confirms it. Any
    /// parse failure, bad id or unreadable file gives null instead of an error.
    /// </summary>
    private async Task<ProjectCheckpoint?> ReadIndexedCheckpointAsync(string line, CancellationToken ct)
    {
        var row = line.AsSpan().TrimStart();
        if (!row.StartsWith("- `", StringComparison.Ordinal))
        {
            return null;
        }

        // Searches for the closing backtick after the three-character "- `" prefix. For "- `ab-1`
        // | x", idEnd is 4 and the id is "ab-1"; no closing backtick (-1) or an empty id (0)
        // rejects the row.
        var idEnd = row[3..].IndexOf('`');
        if (idEnd <= 0)
        {
            return null;
        }

        var checkpointId = row.Slice(3, idEnd).ToString();

        // Keep restore tolerant of variants, moves, and human text, but do not
        // authorize an ID unless metadata still names that exact checkpoint
        // and (for correctly managed sessions) this checkpoint's session.
        try
        {
            // ResolveCheckpointFile throws InvalidOperationException for an invalid id or a link;
            // the catch below turns that into a skipped row.
            var metadataPath = ResolveCheckpointFile(checkpointId, "metadata.json");
            if (!File.Exists(metadataPath))
            {
                return null;
            }

            var metadata = await File.ReadAllTextAsync(metadataPath, ct).ConfigureAwait(false);
            var checkpoint = JsonSerializer.Deserialize<ProjectCheckpoint>(metadata, CheckpointJson);
            return checkpoint is not null
                && string.Equals(checkpoint.Id, checkpointId, StringComparison.Ordinal)
                && (_sessionId is null || string.Equals(checkpoint.SessionId, _sessionId, StringComparison.Ordinal))
                ? checkpoint
                : null;
        }
        catch (Exception error) when (
            error is InvalidOperationException or IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The id in metadata must match the requested id exactly, so a metadata file copied into
    /// another directory cannot stand in for a different checkpoint.
    /// </summary>
    private void ValidateCheckpointOwnership(ProjectCheckpoint checkpoint, string checkpointId)
    {
        if (!string.Equals(checkpoint.Id, checkpointId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("checkpoint metadata id does not match target: " + checkpointId);
        }

        if (_sessionId is not null && !string.Equals(checkpoint.SessionId, _sessionId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("checkpoint does not belong to session " + _sessionId + ": " + checkpointId);
        }
    }

    /// <summary>
    /// The id must be a single name component of at most 255 characters, using only letters,
    /// digits, '-', '_' and '.', and may not be "." or "..". That alone stops escape from the root,
    /// and the relative-path test below checks the combined result again.
    /// </summary>
    private string ResolveCheckpointDirectory(string checkpointId)
    {
        if (string.IsNullOrWhiteSpace(checkpointId)
            || checkpointId.Length > 255
            || Path.IsPathRooted(checkpointId)
            || checkpointId is "." or ".."
            || !string.Equals(Path.GetFileName(checkpointId), checkpointId, StringComparison.Ordinal)
            || checkpointId.Contains('/')
            || checkpointId.Contains('\\')
            || checkpointId.Any(ch => !char.IsLetterOrDigit(ch) && ch is not '-' and not '_' and not '.'))
        {
            throw new InvalidOperationException("invalid checkpoint id: " + checkpointId);
        }

        var root = ResolveCheckpointRoot();
        // Path.GetRelativePath returning ".." or a "../" prefix means the full path lies outside
        // the checkpoints root.
        var fullPath = Path.GetFullPath(Path.Combine(root, checkpointId));
        var relative = Path.GetRelativePath(root, fullPath);
        if (Path.IsPathRooted(relative)
            || relative == ".."
            || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
            || relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("invalid checkpoint id: " + checkpointId);
        }

        // Lexical containment alone is not adequate when a checkpoint directory
        // is a link. Reject that link before any checkpoint write or read.
        RejectFileSystemLink(fullPath, checkpointId);
        return fullPath;
    }

    /// <summary>
    /// Checks .dramenex and then its checkpoints directory, each for being a link. Together with
    /// the directory and file resolvers, every level from .dramenex down to the file is checked.
    /// </summary>
    private string ResolveCheckpointRoot()
    {
        var agentHome = Path.GetFullPath(Path.Combine(_workingDirectory, ".dramenex"));
        RejectFileSystemLink(agentHome, ".dramenex");
        var root = Path.GetFullPath(Path.Combine(agentHome, "checkpoints"));
        // Layout only: do not inspect, write, or enumerate checkpoint content.
        RejectFileSystemLink(root, "checkpoints");
        return root;
    }

    private string ResolveCheckpointFile(string checkpointId, string fileName)
    {
        var directory = ResolveCheckpointDirectory(checkpointId);
        var path = Path.Combine(directory, fileName);
        RejectFileSystemLink(path, $"{checkpointId}/{fileName}");
        return path;
    }

    /// <summary>
    /// A reparse-point attribute covers symbolic links and junctions. A path that does not exist is
    /// reported as not a link, so callers can create it afterwards.
    /// </summary>
    private static bool IsFileSystemLink(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks only the given path itself. Each resolver checks its own level, from .dramenex down
    /// to the file.
    /// </summary>
    private static void RejectFileSystemLink(string path, string displayName)
    {
        // Any other IO or access failure while inspecting becomes an InvalidOperationException, so
        // a path that cannot be inspected is refused rather than used.
        try
        {
            if (IsFileSystemLink(path))
            {
                throw new InvalidOperationException(
                    "checkpoint path contains a symbolic link, junction, or reparse point: " + displayName);
            }
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("checkpoint path could not be safely inspected: " + displayName, error);
        }
    }

    /// <summary>
    /// Normal Git failures and errors starting the process return an unsuccessful result that
    /// callers can branch on. A timeout or oversize output throws CheckpointGitCommandException,
    /// which the catch filter lets through.
    /// </summary>
    private async Task<CommandResult> GitAsync(string workingDirectory, IReadOnlyList<string> arguments, CancellationToken ct)
    {
        try
        {
            var start = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "git",
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in arguments)
            {
                start.ArgumentList.Add(arg);
            }

            var result = await Dramenex.CodeAgent.Tools.ProcessExec.RunAsync(
                start,
                GitCommandTimeoutMs,
                ct,
                MaxGitCapturedCharactersPerStream).ConfigureAwait(false);

            if (result.TimedOut)
            {
                throw new CheckpointGitCommandException(
                    $"checkpoint Git command timed out after {GitCommandTimeoutMs / 1000}s");
            }

            if (result.StdoutTruncated || result.StderrTruncated)
            {
                throw new CheckpointGitCommandException(
                    $"checkpoint Git output exceeded {MaxGitCapturedCharactersPerStream / 1024 / 1024} MiB");
            }

            return new CommandResult(result.ExitCode == 0, result.Stdout, result.Stderr);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not CheckpointGitCommandException)
        {
            return new CommandResult(false, "", ex.Message);
        }
    }

    /// <summary>
    /// Used only during rollback. It also turns CheckpointGitCommandException into an unsuccessful
    /// result, so a timed-out undo is reported in the combined error instead of replacing it.
    /// </summary>
    private async Task<CommandResult> GitRecoveryAsync(IReadOnlyList<string> arguments)
    {
        try
        {
            return await GitAsync(_workingDirectory, arguments, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return new CommandResult(false, string.Empty, error.Message);
        }
    }

    /// <summary>
    /// Runs its own process rather than the shared runner so stdout is kept as raw bytes, which the
    /// binary patch needs to stay byte-exact. Setting core.autocrlf=false keeps Git from changing
    /// line endings.
    /// </summary>
    private async Task<GitPatchResult> GitDiffAsync(CancellationToken ct)
    {
        try
        {
            var start = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "git",
                WorkingDirectory = _workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add("core.autocrlf=false");
            start.ArgumentList.Add("diff");
            start.ArgumentList.Add("--binary");

            using var process = new System.Diagnostics.Process { StartInfo = start };
            process.Start();
            // Both streams are drained at once, starting before the wait, so Git cannot block on a
            // full pipe while the wait is still pending.
            var stdoutTask = ReadBoundedBytesAsync(process.StandardOutput.BaseStream, MaxGitCapturedCharactersPerStream);
            var stderrTask = ReadBoundedBytesAsync(process.StandardError.BaseStream, MaxGitCapturedCharactersPerStream);
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(GitCommandTimeoutMs));
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
            try
            {
                await process.WaitForExitAsync(operation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // After a timeout or cancellation, the process tree is killed, then the code waits
                // up to five seconds each for exit and for the readers, so a stuck child cannot
                // hang the caller.
                try { process.Kill(entireProcessTree: true); } catch { }
                try { await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { }
                try { await Task.WhenAll(stdoutTask, stderrTask).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { }

                // Caller cancellation is rethrown as cancellation; otherwise the linked token
                // fired because of the timeout, which is reported as a Git command failure.
                if (ct.IsCancellationRequested)
                {
                    throw;
                }

                throw new CheckpointGitCommandException(
                    $"checkpoint Git command timed out after {GitCommandTimeoutMs / 1000}s");
            }

            var captured = await Task.WhenAll(stdoutTask, stderrTask).ConfigureAwait(false);
            if (captured.Any(stream => stream.Truncated))
            {
                throw new CheckpointGitCommandException(
                    $"checkpoint Git output exceeded {MaxGitCapturedCharactersPerStream / 1024 / 1024} MiB");
            }

            return new GitPatchResult(
                process.ExitCode == 0,
                captured[0].Bytes,
                Encoding.UTF8.GetString(captured[1].Bytes));
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not CheckpointGitCommandException)
        {
            return new GitPatchResult(false, Array.Empty<byte>(), ex.Message);
        }
    }

    /// <summary>
    /// Reads to the end of the stream even after the limit is reached, discarding the extra bytes
    /// so the child is never blocked on a full pipe. For example, with maxBytes 100 and 90 bytes
    /// captured, a 20-byte read keeps 10 and marks the stream truncated.
    /// </summary>
    private static async Task<CapturedGitStream> ReadBoundedBytesAsync(Stream stream, int maxBytes)
    {
        using var captured = new MemoryStream();
        var buffer = new byte[81_920];
        var truncated = false;
        while (true)
        {
            var read = await stream.ReadAsync(buffer, CancellationToken.None).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            var allowed = Math.Min(read, Math.Max(0, maxBytes - (int)captured.Length));
            if (allowed > 0)
            {
                captured.Write(buffer, 0, allowed);
            }

            if (allowed < read)
            {
                truncated = true;
            }
        }

        return new CapturedGitStream(captured.ToArray(), truncated);
    }

    /// <summary>
    /// Decides from the first line only: if it ends in CRLF, every CRLF pair becomes LF. For
    /// example, "a\r\nb\r\n" becomes "a\nb\n", while a patch whose first line ends in a bare LF is
    /// returned unchanged. A patch with no newline, or one starting with '\n', is also returned as
    /// is.
    /// </summary>
    private static byte[] PrepareCheckpointPatch(byte[] patch)
    {
        var newline = Array.IndexOf(patch, (byte)'\n');
        if (newline <= 0 || patch[newline - 1] != '\r')
        {
            return patch;
        }

        using var normalized = new MemoryStream(patch.Length);
        for (var index = 0; index < patch.Length; index++)
        {
            if (patch[index] == '\r' && index + 1 < patch.Length && patch[index + 1] == '\n')
            {
                normalized.WriteByte((byte)'\n');
                index++;
            }
            else
            {
                normalized.WriteByte(patch[index]);
            }
        }

        return normalized.ToArray();
    }

    /// <summary>
    /// Uses the same letter-or-digit test as the id validator, so every character this keeps is
    /// accepted by ResolveCheckpointDirectory.
    /// </summary>
    private static string SafeLabel(string label)
        => new string(label.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');

    private sealed record CommandResult(bool Success, string Stdout, string Stderr);
    private sealed record GitPatchResult(bool Success, byte[] Stdout, string Stderr);
    private sealed record CapturedGitStream(byte[] Bytes, bool Truncated);

    /// <summary>
    /// Derives from InvalidOperationException so callers see one exception type, while the Git
    /// helpers' catch filters can still pick it out and let it escape.
    /// </summary>
    private sealed class CheckpointGitCommandException : InvalidOperationException
    {
        public CheckpointGitCommandException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The stored form of agent-state.json. Its fields are copied into the public
    /// ProjectAgentCheckpointState only after the schema number has been checked.
    /// </summary>
    private sealed class AgentCheckpointState
    {
        public int SchemaVersion { get; init; }

        public List<ChatMessage> History { get; init; } = [];

        public CompactionProjectionState? CompactionProjection { get; init; }

        public string? ActiveGoal { get; init; }

        public bool GoalStillActive { get; init; }
    }
}
