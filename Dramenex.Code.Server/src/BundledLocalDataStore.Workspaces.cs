/*
 * Keeps projects, workspaces and sessions for each account in a store that is loaded whole with
 * Load() and written back with Save(db). Every method that touches the store holds `_gate` from
 * Load through Save, so each find-or-create or update runs as one step against other callers in
 * this process. A workspace row stands for one project on one execution environment, and its State
 * moves between values such as "preparing", "ready", "stale" and "failed" through
 * EnsureWorkspaceRow, UpdateMaterialization and MarkOtherMaterializationsStale. Sessions can also
 * be exported into roaming bundles, imported back, or moved onto another workspace.
 */
namespace Dramenex.Code.Server;

using Dramenex.Cell.Db.Snapshot;
using Dramenex.Roaming;

internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    /// <summary>
    /// Finds or creates the project, workspace and session chain for one machine-control source and
    /// returns their ids with the trimmed root. The project is matched by account,
    /// MachineControlOrigin and sourceKey, the workspace by project and resolved execution
    /// environment, and the session by kind, project and workspace. A repeat call with the same
    /// keys therefore reuses all three rows and only refreshes timestamps, the workspace path and
    /// its state.
    /// </summary>
    private MachineSystemContext EnsureMachineSystemContext(
        string accountId,
        string machineId,
        string executionEnvironmentId,
        string root,
        string sourceKey,
        string projectTitle,
        string workspaceTitle,
        string sessionTag)
    {
        if (string.IsNullOrWhiteSpace(accountId))
            throw new ArgumentException("Account is required.", nameof(accountId));
        if (string.IsNullOrWhiteSpace(machineId))
            throw new ArgumentException("Machine is required.", nameof(machineId));
        if (string.IsNullOrWhiteSpace(executionEnvironmentId))
            throw new ArgumentException("Execution environment is required.", nameof(executionEnvironmentId));
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("Machine context root is required.", nameof(root));

        // The three lookups and inserts read one loaded snapshot and end in a single Save, so the
        // lock must cover all of them to keep two callers from each adding a row for the same key.
        lock (_gate)
        {
            var db = Load();
            // The resolved id is used both to match the workspace and to store it on the new rows,
            // so lookups and stored values agree.
            var resolvedExecutionEnvironmentId = RequiredExecutionEnvironment(executionEnvironmentId);
            var normalizedRoot = root.Trim();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // A matched project keeps its original Title, and projectTitle only applies when the
            // project is created.
            var project = db.Projects.FirstOrDefault(p =>
                string.Equals(p.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(p.Origin, MachineControlOrigin, StringComparison.Ordinal) &&
                string.Equals(p.ImportSourceKey, sourceKey, StringComparison.Ordinal));
            if (project is null)
            {
                project = new CellProjectRow
                {
                    Id = NewId("proj"),
                    AccountId = accountId,
                    Title = projectTitle,
                    Origin = MachineControlOrigin,
                    ImportSourceKey = sourceKey,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                db.Projects.Add(project);
            }
            else
            {
                project.UpdatedAt = now;
            }

            // An existing workspace gets its Cwd overwritten with the new root and is forced back
            // to "ready" whatever its earlier state was. For example, a "stale" workspace becomes
            // "ready" here without its SyncRevision changing.
            var workspace = db.Workspaces.FirstOrDefault(w =>
                string.Equals(w.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(w.ProjectId, project.Id, StringComparison.Ordinal) &&
                string.Equals(w.ExecutionEnvironmentId, resolvedExecutionEnvironmentId, StringComparison.Ordinal));
            if (workspace is null)
            {
                workspace = new CellWorkspaceRow
                {
                    Id = NewId("ws"),
                    AccountId = accountId,
                    ProjectId = project.Id,
                    Title = workspaceTitle,
                    Cwd = normalizedRoot,
                    ExecutionEnvironmentId = resolvedExecutionEnvironmentId,
                    State = "ready",
                    CreatedAt = now,
                    UpdatedAt = now
                };
                db.Workspaces.Add(workspace);
            }
            else
            {
                workspace.Cwd = normalizedRoot;
                workspace.State = "ready";
                workspace.UpdatedAt = now;
            }

            // A new session is created inactive and archived. Its Seq is allocated from the same
            // loaded db before the row is added, so the value is based on the rows already in this
            // snapshot.
            var session = db.Sessions.FirstOrDefault(s =>
                string.Equals(s.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(s.Kind, MachineControlSessionKind, StringComparison.Ordinal) &&
                string.Equals(s.ProjectId, project.Id, StringComparison.Ordinal) &&
                string.Equals(s.WorkspaceId, workspace.Id, StringComparison.Ordinal));
            if (session is null)
            {
                session = new CellSessionRow
                {
                    Id = NewId("sess"),
                    AccountId = accountId,
                    Tag = sessionTag,
                    Metadata = string.Empty,
                    MetadataVersion = 0,
                    AgentStateVersion = 0,
                    Seq = AllocateSeq(db, accountId),
                    Active = false,
                    Archived = true,
                    WorkspaceId = workspace.Id,
                    ProjectId = project.Id,
                    ExecutionEnvironmentId = resolvedExecutionEnvironmentId,
                    Kind = MachineControlSessionKind,
                    CreatedAt = now,
                    UpdatedAt = now,
                    LastActiveAt = now
                };
                db.Sessions.Add(session);
            }
            else
            {
                // The existing session keeps its Tag and metadata, and only the environment id and
                // the two timestamps are refreshed.
                session.ExecutionEnvironmentId = resolvedExecutionEnvironmentId;
                session.UpdatedAt = now;
                session.LastActiveAt = now;
            }

            Save(db);
            return new MachineSystemContext(project.Id, workspace.Id, session.Id, normalizedRoot);
        }
    }

    /// <summary>
    /// Always adds a new workspace row, even when one already exists for the same project and
    /// execution environment. This differs from EnsureWorkspaceRow, which reuses such a row. A
    /// blank title becomes "Workspace" and a blank Cwd becomes "~".
    /// </summary>
    public object CreateWorkspace(string accountId, CreateWorkspaceInput input)
    {
        lock (_gate)
        {
            var db = Load();
            // The project must exist under this same account. A project id owned by another
            // account fails with project_not_found, just like an unknown id.
            if (string.IsNullOrWhiteSpace(input.ProjectId) ||
                !db.Projects.Any(p =>
                    string.Equals(p.AccountId, accountId, StringComparison.Ordinal) &&
                    string.Equals(p.Id, input.ProjectId, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException("project_not_found");
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var row = new CellWorkspaceRow
            {
                Id = NewId("ws"),
                AccountId = accountId,
                ProjectId = input.ProjectId,
                Title = string.IsNullOrWhiteSpace(input.Title) ? "Workspace" : input.Title.Trim(),
                Cwd = string.IsNullOrWhiteSpace(input.Cwd) ? "~" : input.Cwd.Trim(),
                ExecutionEnvironmentId = RequiredExecutionEnvironment(input.ExecutionEnvironmentId),
                DefaultModel = input.DefaultModel,
                DefaultReasoningEffort = input.DefaultReasoningEffort,
                DefaultPermissionMode = input.DefaultPermissionMode,
                MemoryRoot = input.MemoryRoot,
                CreatedAt = now,
                UpdatedAt = now
            };
            db.Workspaces.Add(row);
            Save(db);
            // The change notification is sent only after Save has returned.
            NotifyEntityChanged(accountId, "workspace", row.Id);
            return ToWorkspaceDto(db, row);
        }
    }

    /// <summary>
    /// EnsureWorkspaceRow takes and releases the lock and saves by itself. The DTO is then built in
    /// a second locked section from a freshly loaded db, so another caller can run between the two
    /// sections.
    /// </summary>
    public object EnsureWorkspace(string accountId, EnsureWorkspaceInput input)
    {
        var row = EnsureWorkspaceRow(accountId, input);
        lock (_gate)
        {
            var db = Load();
            return ToWorkspaceDto(db, row);
        }
    }

    /// <summary>
    /// Returns DTOs for every workspace of the project under this account, one for each execution
    /// environment it has been materialized on. The array is built while the lock is held.
    /// </summary>
    public IReadOnlyList<object> ListMaterializations(string accountId, string projectId)
    {
        lock (_gate)
        {
            var db = Load();
            return db.Workspaces
                .Where(workspace =>
                    string.Equals(workspace.AccountId, accountId, StringComparison.Ordinal) &&
                    string.Equals(workspace.ProjectId, projectId, StringComparison.Ordinal))
                .Select(workspace => (object)ToWorkspaceDto(db, workspace))
                .ToArray();
        }
    }

    /// <summary>
    /// Same filter as ListMaterializations, but it returns the stored row objects instead of DTOs.
    /// </summary>
    public IReadOnlyList<CellWorkspaceRow> ListMaterializationRows(string accountId, string projectId)
    {
        lock (_gate)
        {
            return Load().Workspaces
                .Where(workspace =>
                    string.Equals(workspace.AccountId, accountId, StringComparison.Ordinal) &&
                    string.Equals(workspace.ProjectId, projectId, StringComparison.Ordinal))
                .ToArray();
        }
    }

    /// <summary>
    /// Sets a workspace's state and records sync progress. SyncRevision and LastSyncedAt move only
    /// on a transition into "ready". For example, a "stale" row at revision 4 updated to "ready"
    /// becomes revision 5, while a second "ready" update leaves it at 5.
    /// </summary>
    public object UpdateMaterialization(
        string accountId,
        string workspaceId,
        string state,
        string? lastError = null,
        string? checkpointId = null)
    {
        lock (_gate)
        {
            var db = Load();
            var workspace = db.Workspaces.FirstOrDefault(candidate =>
                string.Equals(candidate.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(candidate.Id, workspaceId, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("materialization_not_found");

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // becameReady is computed before workspace.State is overwritten, because afterwards
            // the previous state can no longer be read.
            var becameReady = string.Equals(state, "ready", StringComparison.Ordinal) &&
                !string.Equals(workspace.State, "ready", StringComparison.Ordinal);
            workspace.State = state;
            // A blank lastError clears any earlier error, so a successful update does not keep an
            // old failure message.
            workspace.LastError = string.IsNullOrWhiteSpace(lastError) ? null : lastError.Trim();
            // A blank checkpointId keeps the previous checkpoint, unlike lastError, which is
            // cleared.
            workspace.LastCheckpointId = string.IsNullOrWhiteSpace(checkpointId) ? workspace.LastCheckpointId : checkpointId.Trim();
            workspace.LastSyncedAt = becameReady ? now : workspace.LastSyncedAt;
            workspace.SyncRevision = becameReady ? workspace.SyncRevision + 1 : workspace.SyncRevision;
            workspace.UpdatedAt = now;
            Save(db);
            return ToWorkspaceDto(db, workspace);
        }
    }

    /// <summary>
    /// After one execution environment writes to a project, flips that project's other "ready"
    /// workspaces to "stale". For example, if A and B are ready, C is failed and A is the writer,
    /// only B changes. A and C stay as they were.
    /// </summary>
    public void MarkOtherMaterializationsStale(
        string accountId,
        string projectId,
        string writerExecutionEnvironmentId)
    {
        lock (_gate)
        {
            var db = Load();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var changed = false;
            foreach (var workspace in db.Workspaces.Where(workspace =>
                string.Equals(workspace.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(workspace.ProjectId, projectId, StringComparison.Ordinal) &&
                !string.Equals(workspace.ExecutionEnvironmentId, writerExecutionEnvironmentId, StringComparison.Ordinal) &&
                string.Equals(workspace.State, "ready", StringComparison.Ordinal)))
            {
                workspace.State = "stale";
                workspace.UpdatedAt = now;
                changed = true;
            }

            // Nothing is saved when no row matched, so a call that changes nothing does not
            // rewrite the store.
            if (changed)
                Save(db);
        }
    }

    /// <summary>
    /// Moves a session onto another project and workspace of the same account and returns false
    /// instead of throwing. That happens when the session is missing, the project is missing, or
    /// the workspace does not belong to that project.
    /// </summary>
    public bool RebindSession(string accountId, string sessionId, string projectId, string workspaceId)
    {
        lock (_gate)
        {
            var db = Load();
            var session = db.Sessions.FirstOrDefault(candidate =>
                string.Equals(candidate.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(candidate.Id, sessionId, StringComparison.Ordinal));
            if (session is null)
                return false;
            if (!db.Projects.Any(project =>
                string.Equals(project.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(project.Id, projectId, StringComparison.Ordinal)) ||
                !db.Workspaces.Any(workspace =>
                    string.Equals(workspace.AccountId, accountId, StringComparison.Ordinal) &&
                    string.Equals(workspace.Id, workspaceId, StringComparison.Ordinal) &&
                    string.Equals(workspace.ProjectId, projectId, StringComparison.Ordinal)))
            {
                return false;
            }

            session.ProjectId = projectId;
            session.WorkspaceId = workspaceId;
            // The session takes its execution environment from the target workspace. The Any check
            // above guarantees at least one match, and Single also expects no second workspace
            // with the same id in that project.
            session.ExecutionEnvironmentId = db.Workspaces.Single(workspace =>
                string.Equals(workspace.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(workspace.Id, workspaceId, StringComparison.Ordinal) &&
                string.Equals(workspace.ProjectId, projectId, StringComparison.Ordinal)).ExecutionEnvironmentId;
            session.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(db);
            return true;
        }
    }

    /// <summary>
    /// Finds or creates the workspace for a project on one execution environment and returns the
    /// stored row. A missing project throws project_not_found.
    /// </summary>
    internal CellWorkspaceRow EnsureWorkspaceRow(string accountId, EnsureWorkspaceInput input)
    {
        lock (_gate)
        {
            var db = Load();
            var project = db.Projects.FirstOrDefault(p =>
                string.Equals(p.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(p.Id, input.ProjectId, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("project_not_found");

            // Builds the target path from the input and the project's title and id, and the result
            // is compared with any existing row's Cwd.
            var cwd = ResolveMaterializationCwd(
                input.Cwd,
                input.WorkspaceRoot,
                project.Title,
                project.Id);

            var existing = db.Workspaces.FirstOrDefault(w =>
                string.Equals(w.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(w.ProjectId, input.ProjectId, StringComparison.Ordinal) &&
                string.Equals(w.ExecutionEnvironmentId, input.ExecutionEnvironmentId, StringComparison.Ordinal));
            if (existing is not null)
            {
                // A path change is allowed only when the existing row is "failed" or "preparing"
                // and has no session pointing at it. For example, a preparing row with no sessions
                // is moved, while a ready row, or a failed row with one session, throws
                // workspace_path_conflict.
                if (!MaterializationPathsEqual(existing.Cwd, cwd))
                {
                    var hasSession = db.Sessions.Any(session =>
                        string.Equals(session.AccountId, accountId, StringComparison.Ordinal) &&
                        string.Equals(session.WorkspaceId, existing.Id, StringComparison.Ordinal));
                    var canRelocateRecoverable = existing.State is
                        "failed" or
                        "preparing" && !hasSession;
                    if (!canRelocateRecoverable)
                        throw new InvalidOperationException("workspace_path_conflict");

                    // Relocation clears LastError but leaves State alone, so a failed row stays
                    // "failed" until UpdateMaterialization changes it.
                    existing.Cwd = cwd;
                    existing.LastError = null;
                    existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    Save(db);
                }

                // When the paths already match, the row is returned without saving.
                return existing;
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A new row starts in "preparing". Its title is derived from the project title and the
            // environment name.
            var row = new CellWorkspaceRow
            {
                Id = NewId("ws"),
                AccountId = accountId,
                ProjectId = project.Id,
                Title = DeriveWorkspaceName(project.Title, input.EnvironmentName),
                Cwd = cwd,
                ExecutionEnvironmentId = RequiredExecutionEnvironment(input.ExecutionEnvironmentId),
                State = "preparing",
                CreatedAt = now,
                UpdatedAt = now
            };
            db.Workspaces.Add(row);
            Save(db);
            return row;
        }
    }

    /// <summary>
    /// Creates a bare project with the caller's own id if none exists for this account. A blank
    /// projectId silently does nothing, and an existing project is left untouched, including its
    /// title.
    /// </summary>
    public void EnsureProject(string accountId, string projectId, string title)
    {
        if (string.IsNullOrWhiteSpace(projectId))
            return;
        lock (_gate)
        {
            var db = Load();
            if (db.Projects.Any(p =>
                string.Equals(p.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(p.Id, projectId, StringComparison.Ordinal)))
                return;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // No Origin or ImportSourceKey is set here, so EnsureImportedProject and
            // EnsureMachineSystemContext never match this project.
            db.Projects.Add(new CellProjectRow
            {
                Id = projectId,
                AccountId = accountId,
                Title = string.IsNullOrWhiteSpace(title) ? "Project" : title.Trim(),
                CreatedAt = now,
                UpdatedAt = now
            });
            Save(db);
        }
    }

    /// <summary>
    /// Finds or creates an imported project keyed by the trimmed source key. The result is an
    /// anonymous object with the project id, a created flag and a project DTO.
    /// </summary>
    public object EnsureImportedProject(string accountId, EnsureImportedProjectInput input)
    {
        var sourceKey = input.SourceKey?.Trim();
        if (string.IsNullOrWhiteSpace(sourceKey))
            throw new InvalidOperationException("source_key_required");
        // Both this method and EnsureMachineSystemContext look up projects by MachineControlOrigin
        // and ImportSourceKey. Refusing keys that start with MachineSystemSourcePrefix keeps
        // imported keys out of that prefix range.
        if (sourceKey.StartsWith(MachineSystemSourcePrefix, StringComparison.Ordinal))
            throw new InvalidOperationException("source_key_reserved");

        lock (_gate)
        {
            var db = Load();
            var existing = db.Projects.FirstOrDefault(p =>
                string.Equals(p.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(p.Origin, MachineControlOrigin, StringComparison.Ordinal) &&
                string.Equals(p.ImportSourceKey, sourceKey, StringComparison.Ordinal));
            // A match ignores the input's title, description and metadata, and returns the stored
            // project with created set to false.
            if (existing is not null)
            {
                var counts = CountSessionsByProject(db, accountId);
                return new { projectId = existing.Id, created = false, project = ToProjectDto(existing, counts.GetValueOrDefault(existing.Id), null) };
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A blank title or description falls back to the fixed default texts.
            var title = string.IsNullOrWhiteSpace(input.Title) ? "Imported project" : input.Title.Trim();
            var row = new CellProjectRow
            {
                Id = NewId("proj"),
                AccountId = accountId,
                Title = title,
                Description = string.IsNullOrWhiteSpace(input.Description)
                    ? "Historical project created from imported assistant sessions."
                    : input.Description.Trim(),
                Origin = MachineControlOrigin,
                ImportSourceKey = sourceKey,
                ImportMetadataJson = BuildImportedProjectMetadataJson(input),
                CreatedAt = now,
                UpdatedAt = now
            };
            db.Projects.Add(row);
            Save(db);
            // Session counts are taken from the same db that was just saved. A brand-new project
            // has no session rows yet.
            return new { projectId = row.Id, created = true, project = ToProjectDto(row, CountSessionsByProject(db, accountId).GetValueOrDefault(row.Id), null) };
        }
    }

    /// <summary>
    /// Packs one session, its messages, and its workspace path and project title into a roaming
    /// bundle. Returns null when the session does not exist under this account.
    /// </summary>
    public RoamingSessionData? ExportSession(string accountId, string sessionId)
    {
        lock (_gate)
        {
            var db = Load();
            CellSessionRow? s = db.Sessions.FirstOrDefault(s =>
                string.Equals(s.Id, sessionId, StringComparison.Ordinal) &&
                string.Equals(s.AccountId, accountId, StringComparison.Ordinal));
            if (s is null) return null;
            // Messages are selected by session id and sorted by Seq, so the bundle keeps their
            // stored order.
            CellMessageRow[] messages = [.. db.Messages
                .Where(m => string.Equals(m.SessionId, sessionId, StringComparison.Ordinal))
                .OrderBy(m => m.Seq)];
            // A missing or blank workspace id gives an empty WorkspaceCwd in the bundle, and a
            // missing project gives a null ProjectTitle.
            CellWorkspaceRow? workspace = string.IsNullOrWhiteSpace(s.WorkspaceId)
                ? null
                : db.Workspaces.FirstOrDefault(w =>
                    string.Equals(w.AccountId, accountId, StringComparison.Ordinal) &&
                    string.Equals(w.Id, s.WorkspaceId, StringComparison.Ordinal));
            var project = string.IsNullOrWhiteSpace(s.ProjectId)
                ? null
                : db.Projects.FirstOrDefault(p =>
                    string.Equals(p.AccountId, accountId, StringComparison.Ordinal) &&
                    string.Equals(p.Id, s.ProjectId, StringComparison.Ordinal));
            var messageRows = messages.Select(m => new ResumeBundleMessage
            {
                Id = m.Id,
                Seq = m.Seq,
                LocalId = m.LocalId,
                ContentType = m.ContentType,
                ContentCiphertext = m.ContentCiphertext,
                CreatedAt = m.CreatedAt
            }).ToList();

            // The message content and the session's DataEncryptionKey are copied as stored.
            // SourceMachineId is read from settings.json in the home directory each time a session
            // is exported.
            var data = new RoamingSessionData
            {
                Session = new ResumeBundleSession
                {
                    Metadata = s.Metadata,
                    MetadataVersion = s.MetadataVersion,
                    AgentState = s.AgentState,
                    AgentStateVersion = s.AgentStateVersion,
                    DataEncryptionKey = s.DataEncryptionKey,
                    Kind = s.Kind
                },
                Messages = messageRows,
                WorkspaceCwd = workspace?.Cwd ?? string.Empty,
                ProjectId = s.ProjectId,
                ProjectTitle = project?.Title,
                AccountId = accountId,
                SourceMachineId = ReadSettingsMachineId(Path.Combine(_homeDir, "settings.json"))
            };
            return data;
        }
    }

    /// <summary>
    /// Inserts a session from a bundle and always creates a new one. It passes a new 32-hex-digit
    /// GUID where ImportSessionIdempotent passes the caller's tag.
    /// </summary>
    public string ImportSession(string accountId, ResumeBundleSession session, IReadOnlyList<ResumeBundleMessage> messages, string? projectId, string? workspaceId)
    {
        lock (_gate)
        {
            var db = Load();
            var id = InsertImportedSession(db, accountId, Guid.NewGuid().ToString("N"), session, messages, projectId, workspaceId);
            Save(db);
            return id;
        }
    }

    /// <summary>
    /// Makes imports repeatable by tag within one account. When a session with the same tag exists,
    /// its id is returned with Created false, and the given messages are neither inserted nor
    /// saved.
    /// </summary>
    public (string SessionId, bool Created) ImportSessionIdempotent(string accountId, string tag, ResumeBundleSession session, IReadOnlyList<ResumeBundleMessage> messages, string? projectId, string? workspaceId)
    {
        lock (_gate)
        {
            var db = Load();
            var existing = db.Sessions.FirstOrDefault(s =>
                string.Equals(s.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(s.Tag, tag, StringComparison.Ordinal));
            if (existing is not null)
                return (existing.Id, false);
            var id = InsertImportedSession(db, accountId, tag, session, messages, projectId, workspaceId);
            Save(db);
            return (id, true);
        }
    }
}
