/*
 * Imports sessions, edits and deletes workspaces, and creates, reserves, lists and reconciles
 * sessions, all against a CellDataSnapshot obtained from Load(). Each public method takes the
 * _gate lock, works on that snapshot, calls Save only when it has something to persist, and
 * usually raises NotifyEntityChanged afterwards. ReserveSession calls CreateOrLoadSession and
 * FindWorkspace while it already holds _gate. This works because a C# lock can be re-entered by
 * the thread that holds it. InsertImportedSession takes neither the lock nor a save, so its caller
 * must supply the loaded snapshot and persist it.
 */
using Dramenex.Cell.Db.Snapshot;
using Dramenex.Roaming;

namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    // ── Imports ────────────────────────────────────────────────────────────

    private string InsertImportedSession(
        CellDataSnapshot db, string accountId, string tag,
        ResumeBundleSession session,
        IReadOnlyList<ResumeBundleMessage> messages,
        string? projectId, string? workspaceId)
    {
        // A blank workspaceId gives an unbound session. Otherwise the id must name a workspace of
        // this account whose ExecutionEnvironmentId is non-null, because any null along the ?.
        // chain reaches the ?? throw with workspace_not_found.
        var executionEnvironmentId = string.IsNullOrWhiteSpace(workspaceId)
            ? null
            : db.Workspaces.FirstOrDefault(w => string.Equals(w.AccountId, accountId, StringComparison.Ordinal) && string.Equals(w.Id, workspaceId, StringComparison.Ordinal))?.ExecutionEnvironmentId
              ?? throw new InvalidOperationException("workspace_not_found");
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Messages are stored in Seq order. Only positive CreatedAt values count toward the
        // session's time span. For times 0, 500 and 900, createdAt is 500 and updatedAt is 900.
        // With no positive time, both fall back to now.
        var ordered = messages.OrderBy(m => m.Seq).ToArray();
        var messageTimes = ordered.Select(m => m.CreatedAt).Where(t => t > 0).ToArray();
        var createdAt = messageTimes.Length > 0 ? messageTimes.Min() : now;
        var updatedAt = messageTimes.Length > 0 ? messageTimes.Max() : now;

        // The imported row gets a fresh id and a per-account Seq from AllocateSeq. It starts
        // inactive and unarchived, with Kind "imported". LastMessageAt stays null when there are
        // no messages.
        var id = NewId("sess");
        db.Sessions.Add(new CellSessionRow
        {
            Id = id,
            AccountId = accountId,
            Tag = tag,
            Metadata = session.Metadata,
            MetadataVersion = session.MetadataVersion,
            AgentState = session.AgentState,
            AgentStateVersion = session.AgentStateVersion,
            DataEncryptionKey = session.DataEncryptionKey,
            Seq = AllocateSeq(db, accountId),
            Active = false,
            Archived = false,
            WorkspaceId = workspaceId,
            ProjectId = projectId,
            ExecutionEnvironmentId = executionEnvironmentId,
            Kind = "imported",
            CreatedAt = createdAt,
            UpdatedAt = updatedAt,
            LastActiveAt = updatedAt,
            LastMessageAt = ordered.Length > 0 ? updatedAt : null,
        });

        // Each message keeps its own Seq from the bundle but receives a new id. A non-positive
        // CreatedAt falls back to the session's createdAt, and UpdatedAt records the import time.
        foreach (var msg in ordered)
        {
            db.Messages.Add(new CellMessageRow
            {
                Id = NewId("msg"),
                AccountId = accountId,
                SessionId = id,
                Seq = msg.Seq,
                LocalId = msg.LocalId,
                ContentType = msg.ContentType,
                ContentCiphertext = msg.ContentCiphertext,
                CreatedAt = msg.CreatedAt > 0 ? msg.CreatedAt : createdAt,
                UpdatedAt = now,
            });
        }

        // Nothing here calls Save or NotifyEntityChanged. The new rows exist only in the caller's
        // snapshot until the caller saves it.
        return id;
    }

    // ── Workspaces ─────────────────────────────────────────────────────────

    public object? PatchWorkspace(string accountId, string workspaceId, PatchWorkspaceInput input)
    {
        lock (_gate)
        {
            var db = Load();
            // The account check and the id check must both match. A workspace id that belongs to
            // another account behaves as not found and yields null.
            var ws = db.Workspaces.FirstOrDefault(w => w.AccountId == accountId && w.Id == workspaceId);
            if (ws is null)
            {
                return null;
            }

            // Blank Title or Cwd values are ignored rather than cleared, so a patch can only
            // replace these fields with non-blank trimmed text.
            if (!string.IsNullOrWhiteSpace(input.Title))
            {
                ws.Title = input.Title.Trim();
            }
            if (!string.IsNullOrWhiteSpace(input.Cwd))
            {
                ws.Cwd = input.Cwd.Trim();
            }
            if (input.ExecutionEnvironmentId is not null)
            {
                // Any non-null ExecutionEnvironmentId, even an empty one, goes through
                // RequiredExecutionEnvironment before it replaces the binding.
                ws.ExecutionEnvironmentId = RequiredExecutionEnvironment(input.ExecutionEnvironmentId);
            }
            if (input.ProjectId is not null)
            {
                // A non-null ProjectId cannot clear the link. A blank value, or an id with no
                // project under this account, throws project_not_found before Save is reached.
                var projectId = input.ProjectId.Trim();
                if (string.IsNullOrWhiteSpace(projectId) || !db.Projects.Any(project => project.AccountId == accountId && string.Equals(project.Id, projectId, StringComparison.Ordinal)))
                {
                    throw new InvalidOperationException("project_not_found");
                }
                ws.ProjectId = projectId;
            }
            // UpdatedAt is bumped and the snapshot saved even when no field in the input differed
            // from the stored values.
            ws.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(db);
            NotifyEntityChanged(accountId, "workspace", ws.Id);

            return ToWorkspaceDto(db, ws);
        }
    }

    public WorkspaceDeletionResult? DeleteWorkspace(string accountId, string workspaceId)
    {
        lock (_gate)
        {
            var db = Load();
            var workspace = db.Workspaces.FirstOrDefault(candidate =>
                string.Equals(candidate.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(candidate.Id, workspaceId, StringComparison.Ordinal));
            if (workspace is null)
            {
                return null;
            }

            // The workspace's session ids are captured into a set first. Messages and sessions are
            // then removed by membership in that set, so deleting sessions cannot hide which
            // messages belonged to them.
            var sessionIds = db.Sessions
                .Where(session => string.Equals(session.AccountId, accountId, StringComparison.Ordinal)
                    && string.Equals(session.WorkspaceId, workspace.Id, StringComparison.Ordinal))
                .Select(session => session.Id)
                .ToHashSet(StringComparer.Ordinal);

            var deletedMessages = db.Messages.RemoveAll(message =>
                string.Equals(message.AccountId, accountId, StringComparison.Ordinal)
                && sessionIds.Contains(message.SessionId));
            var deletedSessions = db.Sessions.RemoveAll(session =>
                string.Equals(session.AccountId, accountId, StringComparison.Ordinal)
                && sessionIds.Contains(session.Id));

            // Workspace rows are removed only after the dependent messages and sessions, so the
            // cascade runs from the leaves upward.
            db.Workspaces.Remove(workspace);

            // Account defaults that point at the deleted workspace, or at one of its sessions, are
            // set to null so they do not refer to removed rows.
            if (db.AccountDefaults.TryGetValue(accountId, out var defaults))
            {
                if (string.Equals(defaults.WorkspaceId, workspace.Id, StringComparison.Ordinal))
                {
                    defaults.WorkspaceId = null;
                }
                if (defaults.SessionId is not null && sessionIds.Contains(defaults.SessionId))
                {
                    defaults.SessionId = null;
                }
            }

            Save(db);
            NotifyEntityChanged(accountId, "workspace", workspaceId);
            // The workspace count is always 1 here, because the method returned null earlier when
            // no workspace matched.
            return new WorkspaceDeletionResult(1, deletedSessions, deletedMessages);
        }
    }

    public CellWorkspaceRow? FindWorkspace(string accountId, string workspaceId)
    {
        // A blank id returns null without taking the lock or loading the snapshot.
        if (string.IsNullOrWhiteSpace(workspaceId))
        {
            return null;
        }
        lock (_gate)
        {
            var db = Load();
            return db.Workspaces.FirstOrDefault(w => w.AccountId == accountId && w.Id == workspaceId);
        }
    }

    public CellProjectRow? FindProject(string accountId, string projectId)
    {
        // As in FindWorkspace, a blank id short-circuits to null before any locking or loading.
        if (string.IsNullOrWhiteSpace(projectId))
        {
            return null;
        }
        lock (_gate)
        {
            var db = Load();
            return db.Projects.FirstOrDefault(p => p.AccountId == accountId && p.Id == projectId);
        }
    }

    // ── Sessions ───────────────────────────────────────────────────────────

    public IReadOnlyList<object?> ListSessions(string accountId)
    {
        lock (_gate)
        {
            var db = Load();
            // Stale active sessions are deactivated before listing, so the returned Active flags
            // reflect expiry. The snapshot is saved only when at least one session changed.
            var changed = DeactivateStaleActiveSessions(db, accountId, DateTimeOffset.UtcNow) > 0;
            if (changed)
            {
                Save(db);
            }
            // Only sessions that pass IsUserVisibleSession are listed, most recently updated
            // first.
            var selected = db.Sessions
                .Where(s => s.AccountId == accountId)
                .Where(IsUserVisibleSession)
                .OrderByDescending(s => s.UpdatedAt)
                .ToArray();
            // Preview tails are fetched in one call for the selected sessions. A session missing
            // from the result gets a null tail through GetValueOrDefault.
            var previewTails = QuerySessionPreviewTails(accountId, selected);
            return selected
                .Select(session => (object?)ToSessionListDto(db, session, previewTails.GetValueOrDefault(session.Id)))
                .ToArray();
        }
    }

    internal int ExpireStaleActiveSessions(string accountId, DateTimeOffset now)
    {
        lock (_gate)
        {
            var db = Load();
            // This does the same expiry step as ListSessions, with the clock passed in, and
            // returns how many sessions were deactivated.
            var changed = DeactivateStaleActiveSessions(db, accountId, now);
            if (changed > 0)
            {
                Save(db);
            }
            return changed;
        }
    }

    public IReadOnlySet<string> ListAccountsWithActiveSessions()
    {
        lock (_gate)
        {
            var db = Load();
            // This scans every account. An account counts only if it has a session that is both
            // active and unarchived. Blank account ids are dropped, and the ordinal set removes
            // duplicates.
            return db.Sessions
                .Where(session => session.Active && !session.Archived)
                .Select(session => session.AccountId)
                .Where(accountId => !string.IsNullOrWhiteSpace(accountId))
                .ToHashSet(StringComparer.Ordinal);
        }
    }

    public (int DeactivatedCount, int ReactivatedCount) ReconcileExecutionEnvironmentSessions(
        string accountId,
        string executionEnvironmentId,
        IReadOnlyCollection<string> activeSessionIds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(executionEnvironmentId);
        // A null collection is treated as empty. Blank ids are discarded and the rest trimmed, so
        // " s1 " matches stored id "s1".
        var runtimeSessionIds = (activeSessionIds ?? Array.Empty<string>())
            .Where(sessionId => !string.IsNullOrWhiteSpace(sessionId))
            .Select(sessionId => sessionId.Trim())
            .ToHashSet(StringComparer.Ordinal);

        lock (_gate)
        {
            var db = Load();
            var workspaceIds = db.Workspaces
                .Where(workspace => string.Equals(workspace.AccountId, accountId, StringComparison.Ordinal)
                    && string.Equals(workspace.ExecutionEnvironmentId, executionEnvironmentId, StringComparison.Ordinal))
                .Select(workspace => workspace.Id)
                .ToHashSet(StringComparer.Ordinal);
            // When no workspace of this account uses the environment, no session is examined and
            // nothing is saved.
            if (workspaceIds.Count == 0)
            {
                return (0, 0);
            }

            var deactivated = 0;
            var reactivated = 0;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Only sessions of this account whose workspace is bound to the given environment take
            // part. Unbound sessions and other workspaces are never touched.
            foreach (var session in db.Sessions)
            {
                if (!string.Equals(session.AccountId, accountId, StringComparison.Ordinal)
                    || session.WorkspaceId is null
                    || !workspaceIds.Contains(session.WorkspaceId))
                {
                    continue;
                }

                // The runtime list wins, except that archived sessions are always forced inactive.
                // An active session that is missing from the list is deactivated. An inactive
                // unarchived one that is listed is reactivated. An archived session that is listed
                // stays or becomes inactive.
                var desiredActive = !session.Archived && runtimeSessionIds.Contains(session.Id);
                if (session.Active == desiredActive)
                {
                    continue;
                }

                session.Active = desiredActive;
                session.UpdatedAt = now;
                if (desiredActive)
                {
                    // LastActiveAt moves only on reactivation. Deactivation changes only Active
                    // and UpdatedAt.
                    session.LastActiveAt = now;
                    reactivated++;
                }
                else
                {
                    deactivated++;
                }
            }

            // Saving happens only when some session flipped, so a matching runtime list leaves the
            // stored snapshot as it was.
            if (deactivated > 0 || reactivated > 0)
            {
                Save(db);
            }
            return (deactivated, reactivated);
        }
    }

    public object? GetWorkspace(string accountId, string workspaceId)
    {
        lock (_gate)
        {
            var db = Load();
            var workspace = db.Workspaces.FirstOrDefault(candidate =>
                string.Equals(candidate.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(candidate.Id, workspaceId, StringComparison.Ordinal));
            if (workspace is null)
            {
                return null;
            }
            var project = db.Projects.FirstOrDefault(candidate =>
                string.Equals(candidate.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(candidate.Id, workspace.ProjectId, StringComparison.Ordinal));
            // A workspace whose project is missing, or is a machine system project, is reported as
            // null, the same as a nonexistent workspace.
            return project is null || IsMachineSystemProject(project)
                ? null
                : ToWorkspaceDto(workspace, project.ProjectIntelligenceEnabled);
        }
    }

    public (object Session, bool Created) CreateOrLoadSession(CreateSessionInput input)
    {
        // The purpose is normalized before the lock, so new and existing rows are compared against
        // the normalized form.
        var requestedPurpose = NormalizeSessionPurpose(input.SessionPurpose);
        lock (_gate)
        {
            var db = Load();

            CellWorkspaceRow? workspace = null;
            if (!string.IsNullOrWhiteSpace(input.WorkspaceId))
            {
                workspace = db.Workspaces.FirstOrDefault(candidate =>
                    string.Equals(candidate.AccountId, input.AccountId, StringComparison.Ordinal)
                    && string.Equals(candidate.Id, input.WorkspaceId, StringComparison.Ordinal));
                if (workspace is null)
                {
                    throw new InvalidOperationException("workspace_not_found");
                }
            }

            var projectId = string.IsNullOrWhiteSpace(input.ProjectId) ? null : input.ProjectId.Trim();
            if (workspace is not null)
            {
                // An explicit project must equal the workspace's project or the call throws
                // workspace_project_mismatch. After that the workspace's ProjectId always wins,
                // even when the input gave none.
                if (projectId is not null && !string.Equals(projectId, workspace.ProjectId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("workspace_project_mismatch");
                }
                projectId = workspace.ProjectId;
            }

            var project = string.IsNullOrWhiteSpace(projectId)
                ? null
                : db.Projects.FirstOrDefault(candidate =>
                    string.Equals(candidate.AccountId, input.AccountId, StringComparison.Ordinal)
                    && string.Equals(candidate.Id, projectId, StringComparison.Ordinal));
            // A resolved project id that names no project of this account throws
            // project_not_found, whether it came from the input or from the workspace.
            if (!string.IsNullOrWhiteSpace(projectId) && project is null)
            {
                throw new InvalidOperationException("project_not_found");
            }

            // Existing sessions are matched by account and exact tag. A match returns that row
            // with Created false instead of inserting a duplicate.
            var existing = db.Sessions.FirstOrDefault(s => s.AccountId == input.AccountId && s.Tag == input.Tag);
            if (existing is not null)
            {
                // A null requested purpose accepts whatever purpose the row already has. Only a
                // different non-null purpose throws session_purpose_immutable.
                if (!string.Equals(existing.SessionPurpose, requestedPurpose, StringComparison.Ordinal)
                    && requestedPurpose is not null)
                {
                    throw new InvalidOperationException("session_purpose_immutable");
                }
                // A reserved pending session uses its exact tag as an idempotency
                // receipt.  Once a non-pending create supplies metadata, the
                // ordinary create-or-load path revives the same row instead
                // of returning its still-archived shell, provided its workspace,
                // project and execution environment binding match exactly.
                if (existing.Archived
                    && string.IsNullOrWhiteSpace(existing.Metadata)
                    && !input.Pending)
                {
                    if (!string.Equals(existing.WorkspaceId, workspace?.Id, StringComparison.Ordinal)
                        || !string.Equals(existing.ProjectId, projectId, StringComparison.Ordinal)
                        || !string.Equals(existing.ExecutionEnvironmentId, workspace?.ExecutionEnvironmentId, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("reserved_session_binding_mismatch");
                    }
                    existing.Metadata = input.Metadata ?? string.Empty;
                    existing.AgentState = input.AgentState;
                    existing.DataEncryptionKey = string.IsNullOrWhiteSpace(input.DataEncryptionKey) ? null : input.DataEncryptionKey.Trim();
                    existing.Active = false;
                    existing.Archived = false;
                }
                // The load path also calls TouchSessionCreation, saves and notifies, so repeated
                // creates with the same tag still write to the snapshot.
                TouchSessionCreation(existing);
                Save(db);
                NotifyEntityChanged(input.AccountId, "session", existing.Id);
                return (ToSessionCreateDto(db, existing), false);
            }

            // The new row starts inactive with both versions at 0. A pending create stores it
            // archived, and with no metadata given it becomes the empty shell that ReserveSession
            // and the revival branch above recognise.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var id = NewId("sess");
            var session = new CellSessionRow
            {
                Id = id,
                AccountId = input.AccountId,
                Tag = input.Tag.Trim(),
                Metadata = input.Metadata ?? string.Empty,
                MetadataVersion = 0,
                AgentState = input.AgentState,
                AgentStateVersion = 0,
                DataEncryptionKey = string.IsNullOrWhiteSpace(input.DataEncryptionKey) ? null : input.DataEncryptionKey.Trim(),
                Seq = AllocateSeq(db, input.AccountId),
                Active = false,
                Archived = input.Pending,
                WorkspaceId = workspace?.Id,
                ProjectId = projectId,
                ExecutionEnvironmentId = workspace?.ExecutionEnvironmentId,
                ParentSessionId = input.ParentSessionId,
                CreatedByAgentId = input.CreatedByAgentId,
                SpawnReason = input.SpawnReason,
                Kind = ResolveSessionKind(project, input.Kind),
                SessionPurpose = requestedPurpose,
                CreatedAt = now,
                UpdatedAt = now,
                LastActiveAt = now,
            };
            db.Sessions.Add(session);
            Save(db);
            NotifyEntityChanged(input.AccountId, "session", session.Id);

            return (ToSessionCreateDto(db, session), true);
        }
    }

    public ReservedSession ReserveSession(
        string accountId,
        string workspaceId,
        string projectId,
        string kind,
        string? parentSessionId = null,
        string? createdByAgentId = null,
        string? spawnReason = null,
        string? sessionPurpose = null,
        string? operationKey = null)
    {
        var normalizedPurpose = NormalizeSessionPurpose(sessionPurpose);
        lock (_gate)
        {
            var db = Load();
            // With an operation key, every tag for that operation starts with this prefix. The
            // suffix after it records the reservation's progress.
            var operationTagPrefix = string.IsNullOrWhiteSpace(operationKey)
                ? null
                : WorkflowSessionOperationTag(operationKey);
            // The first session of this account whose tag starts with the prefix is reused,
            // whatever its suffix, so one operation key maps to one row.
            var existing = operationTagPrefix is null
                ? null
                : db.Sessions.FirstOrDefault(session =>
                    string.Equals(session.AccountId, accountId, StringComparison.Ordinal)
                    && session.Tag.StartsWith(operationTagPrefix, StringComparison.Ordinal));
            var created = false;
            if (existing is null)
            {
                // Without an operation key the tag is a fresh GUID under PendingSessionTagPrefix,
                // so each such call reserves a new session.
                var tag = operationTagPrefix is null
                    ? $"{PendingSessionTagPrefix}{Guid.NewGuid():N}"
                    : operationTagPrefix + "reserved";
                // CreateOrLoadSession re-enters _gate on this thread and saves the pending row.
                // Its validation errors, such as workspace_not_found or project_not_found,
                // propagate out of this method.
                created = CreateOrLoadSession(new CreateSessionInput
                {
                    AccountId = accountId,
                    Tag = tag,
                    WorkspaceId = workspaceId,
                    ProjectId = projectId,
                    Kind = kind,
                    ParentSessionId = parentSessionId,
                    CreatedByAgentId = createdByAgentId,
                    SpawnReason = spawnReason,
                    SessionPurpose = normalizedPurpose,
                    Pending = true,
                }).Created;
                // The row is read again through Load() by its exact tag. Single requires exactly
                // one match for this account and tag.
                existing = Load().Sessions.Single(session =>
                    string.Equals(session.AccountId, accountId, StringComparison.Ordinal)
                    && string.Equals(session.Tag, tag, StringComparison.Ordinal));
            }
            // A reused or new row must match every requested binding: workspace, project, the
            // workspace's current execution environment, kind and normalized purpose. Any
            // difference throws, so one operation key cannot be replayed with other parameters.
            if (!string.Equals(existing.WorkspaceId, workspaceId, StringComparison.Ordinal)
                || !string.Equals(existing.ProjectId, projectId, StringComparison.Ordinal)
                || !string.Equals(existing.ExecutionEnvironmentId, FindWorkspace(accountId, workspaceId)?.ExecutionEnvironmentId, StringComparison.Ordinal)
                || !string.Equals(existing.Kind, kind, StringComparison.Ordinal)
                || !string.Equals(existing.SessionPurpose, normalizedPurpose, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("workflow_session_operation_binding_mismatch");
            }

            // Order matters here. Without an operation key, or for a live row with no metadata,
            // the result is Reserved. Metadata or an unarchived row means Finalized.
            // Otherwise the row is an archived empty shell, and its tag suffix decides the state,
            // with any other suffix rejected. A fresh reservation (archived, empty metadata, tag
            // prefix + "reserved") comes out Reserved.
            var state = operationTagPrefix is null || (!existing.Archived && string.IsNullOrWhiteSpace(existing.Metadata))
                ? WorkflowSessionReservationState.Reserved
                : !existing.Archived || !string.IsNullOrWhiteSpace(existing.Metadata)
                    ? WorkflowSessionReservationState.Finalized
                    : string.Equals(existing.Tag, operationTagPrefix + WorkbenchRecoveryDispatching, StringComparison.Ordinal)
                        ? WorkflowSessionReservationState.Dispatching
                        : string.Equals(existing.Tag, operationTagPrefix + "reserved", StringComparison.Ordinal)
                            ? WorkflowSessionReservationState.Reserved
                            : throw new InvalidOperationException("workflow_session_operation_state_invalid");
            // Created is true only when this call inserted the row. A row found through the
            // operation prefix reports false.
            return new ReservedSession(existing.Id, existing.Tag, existing.Kind, state, created, existing.SessionPurpose);
        }
    }
}
