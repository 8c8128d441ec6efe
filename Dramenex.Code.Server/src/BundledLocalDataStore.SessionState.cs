/*
 * Keeps per-account session and project rows in a snapshot store. Most methods take _gate, load
 * the whole snapshot, find rows by ordinal account and id matches, change them, save, and often
 * call NotifyEntityChanged. Workflow reservations are session rows whose Tag starts with a prefix
 * hashed from an operation key. TryMarkWorkflowSessionDispatching moves a reserved row to the
 * dispatching tag, TryResetWorkflowSessionDispatch moves it back, and
 * DeleteWorkflowSessionReservation removes a row only while it is still reserved.
 * QuiesceProjectSessions returns the ids it deactivated, and RestoreQuiescedSessions reactivates
 * exactly those ids. Metadata and agent state writes are dropped unless their version is newer
 * than the stored one.
 */
using Dramenex.Cell.Db.Snapshot;
using Dramenex.Daemon.Sessions;

namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    /// <summary>
    /// Claims a reserved workflow session for dispatch. The row must belong to the account, have
    /// this id and carry the prefix for operationKey. If such a row is bound to a different
    /// workspace or project, the method throws instead of returning false, so a key reused for
    /// other work does not fail silently. Only an archived row with blank Metadata and a tag of
    /// exactly prefix + "reserved" is changed; any other state returns false.
    /// </summary>
    public bool TryMarkWorkflowSessionDispatching(string accountId, string operationKey, string sessionId, string workspaceId, string projectId)
    {
        // The lock spans load through save, so two callers cannot both read the reserved tag and
        // both return true.
        lock (_gate)
        {
            var snapshot = Load();
            var prefix = WorkflowSessionOperationTag(operationKey);
            var row = snapshot.Sessions.FirstOrDefault(session => string.Equals(session.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(session.Id, sessionId, StringComparison.Ordinal)
                && session.Tag.StartsWith(prefix, StringComparison.Ordinal));
            if (row is null)
            {
                return false;
            }
            if (!string.Equals(row.WorkspaceId, workspaceId, StringComparison.Ordinal)
                || !string.Equals(row.ProjectId, projectId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("workflow_session_operation_binding_mismatch");
            }
            // Archived with blank Metadata marks a row as a bare reservation rather than a session
            // holding real data; any other row is left untouched.
            if (!row.Archived || !string.IsNullOrWhiteSpace(row.Metadata))
            {
                return false;
            }
            // A row that is already dispatching returns false instead of being claimed again, so a
            // second dispatch attempt for the same operation sees a failed claim.
            if (row.Tag.EndsWith(WorkbenchRecoveryDispatching, StringComparison.Ordinal))
            {
                return false;
            }
            if (!string.Equals(row.Tag, prefix + "reserved", StringComparison.Ordinal))
            {
                return false;
            }
            // The row keeps the same prefix, so later lookups by this operation key still find it.
            row.Tag = prefix + WorkbenchRecoveryDispatching;
            row.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(snapshot);
            NotifyEntityChanged(accountId, "session", sessionId);
            return true;
        }
    }

    /// <summary>
    /// Undoes TryMarkWorkflowSessionDispatching. Only a row whose tag is exactly prefix +
    /// WorkbenchRecoveryDispatching matches, and its tag is set back to prefix + "reserved" so it
    /// can be claimed again or deleted. It uses the same binding check and the same archived,
    /// blank-metadata rule as the claim; a row in any other state returns false.
    /// </summary>
    public bool TryResetWorkflowSessionDispatch(string accountId, string operationKey, string sessionId, string workspaceId, string projectId)
    {
        lock (_gate)
        {
            var snapshot = Load();
            var prefix = WorkflowSessionOperationTag(operationKey);
            var row = snapshot.Sessions.FirstOrDefault(session => string.Equals(session.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(session.Id, sessionId, StringComparison.Ordinal)
                && string.Equals(session.Tag, prefix + WorkbenchRecoveryDispatching, StringComparison.Ordinal));
            if (row is null)
            {
                return false;
            }
            if (!string.Equals(row.WorkspaceId, workspaceId, StringComparison.Ordinal)
                || !string.Equals(row.ProjectId, projectId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("workflow_session_operation_binding_mismatch");
            }
            if (!row.Archived || !string.IsNullOrWhiteSpace(row.Metadata))
            {
                return false;
            }
            row.Tag = prefix + "reserved";
            row.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(snapshot);
            NotifyEntityChanged(accountId, "session", sessionId);
            return true;
        }
    }

    /// <summary>
    /// Removes a reservation that was never dispatched. The lookup matches only the exact reserved
    /// tag, so a row that is currently dispatching is not found and false is returned. On success
    /// it clears the same dependent data as DeleteSession: the session's messages, its policy
    /// key-value entry, its recovery intent and any account default that points at it.
    /// </summary>
    public bool DeleteWorkflowSessionReservation(string accountId, string operationKey, string sessionId, string workspaceId, string projectId)
    {
        lock (_gate)
        {
            var snapshot = Load();
            var prefix = WorkflowSessionOperationTag(operationKey);
            var row = snapshot.Sessions.FirstOrDefault(session => string.Equals(session.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(session.Id, sessionId, StringComparison.Ordinal)
                && string.Equals(session.Tag, prefix + "reserved", StringComparison.Ordinal));
            if (row is null)
            {
                return false;
            }
            if (!string.Equals(row.WorkspaceId, workspaceId, StringComparison.Ordinal)
                || !string.Equals(row.ProjectId, projectId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("workflow_session_operation_binding_mismatch");
            }
            if (!row.Archived || !string.IsNullOrWhiteSpace(row.Metadata))
            {
                return false;
            }
            // All removals act on the loaded snapshot and are written together by the single Save
            // below.
            snapshot.Messages.RemoveAll(message => string.Equals(message.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(message.SessionId, sessionId, StringComparison.Ordinal));
            snapshot.Sessions.Remove(row);
            snapshot.KvEntries.RemoveAll(entry => entry.AccountId == accountId
                && entry.Key == $"{WorkbenchSessionPolicyPrefix}{sessionId}");
            RemoveWorkbenchRecoveryIntent(snapshot, accountId, sessionId);
            // Clears the account's default session only when it names this session, so the default
            // never points at the removed row.
            if (snapshot.AccountDefaults.TryGetValue(accountId, out var defaults)
                && string.Equals(defaults.SessionId, sessionId, StringComparison.Ordinal))
            {
                defaults.SessionId = null;
            }
            Save(snapshot);
            NotifyEntityChanged(accountId, "session", sessionId);
            return true;
        }
    }

    /// <summary>
    /// Builds the tag prefix for an operation key. The key is trimmed, UTF-8 encoded and hashed
    /// with SHA-256, and the hash is written as 64 lowercase hex characters between
    /// WorkflowSessionOperationTagPrefix and a trailing colon. Because of the trim, "op-1" and "
    /// op-1 " give the same prefix. A null, empty or whitespace key throws ArgumentException before
    /// any hashing. The callers append a state word after the colon, such as "reserved".
    /// </summary>
    internal static string WorkflowSessionOperationTagPrefixFor(string operationKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationKey);
        var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(operationKey.Trim())))
            .ToLowerInvariant();
        return $"{WorkflowSessionOperationTagPrefix}{digest}:";
    }

    /// <summary>
    /// Private alias used by the reservation methods; it gives the same result and throws the same
    /// ArgumentException for a blank key.
    /// </summary>
    private static string WorkflowSessionOperationTag(string operationKey)
    {
        return WorkflowSessionOperationTagPrefixFor(operationKey);
    }

    /// <summary>
    /// Returns null when the account has no session with this id. Otherwise it removes the session,
    /// its messages, its policy entry and its recovery intent, and clears a matching account
    /// default. Unlike the reservation delete, it checks no tag, archive or metadata state.
    /// </summary>
    public SessionDeletionResult? DeleteSession(string accountId, string sessionId)
    {
        lock (_gate)
        {
            var snapshot = Load();
            var session = snapshot.Sessions.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, sessionId, StringComparison.Ordinal) &&
                string.Equals(candidate.AccountId, accountId, StringComparison.Ordinal));
            if (session is null)
            {
                return null;
            }

            // RemoveAll returns how many messages it removed, and that count becomes the second
            // value of the result; a session with no messages gives 0.
            var messagesDeleted = snapshot.Messages.RemoveAll(message =>
                string.Equals(message.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(message.SessionId, session.Id, StringComparison.Ordinal));
            snapshot.Sessions.Remove(session);
            snapshot.KvEntries.RemoveAll(entry => entry.AccountId == accountId
                && entry.Key == $"{WorkbenchSessionPolicyPrefix}{sessionId}");
            RemoveWorkbenchRecoveryIntent(snapshot, accountId, sessionId);
            if (snapshot.AccountDefaults.TryGetValue(accountId, out var defaults) &&
                string.Equals(defaults.SessionId, session.Id, StringComparison.Ordinal))
            {
                defaults.SessionId = null;
            }

            Save(snapshot);
            NotifyEntityChanged(accountId, "session", sessionId);
            return new SessionDeletionResult(1, messagesDeleted);
        }
    }

    /// <summary>
    /// Returns false only when the session is not found.
    /// </summary>
    public bool SetSessionArchived(string accountId, string sessionId, bool archived)
    {
        lock (_gate)
        {
            var snapshot = Load();
            var session = snapshot.Sessions.FirstOrDefault(s => string.Equals(s.Id, sessionId, StringComparison.Ordinal) && string.Equals(s.AccountId, accountId, StringComparison.Ordinal));
            if (session is null)
            {
                return false;
            }

            session.Archived = archived;
            // Archiving also clears Active, so this method never leaves a row both archived and
            // active; unarchiving leaves Active as it was.
            if (archived)
            {
                session.Active = false;
            }
            session.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(snapshot);
            NotifyEntityChanged(accountId, "session", sessionId);
            return true;
        }
    }

    /// <summary>
    /// Delegates to _snapshotStore with a timestamp taken here. Holding _gate keeps this write from
    /// interleaving with the load-modify-save sequences of the other methods.
    /// </summary>
    public bool SetSessionActive(string accountId, string sessionId, bool active)
    {
        lock (_gate)
        {
            var changedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return _snapshotStore.SetSessionActive(accountId, sessionId, active, changedAt);
        }
    }

    /// <summary>
    /// Deactivates every active session of the account in this project and returns their ids for a
    /// later RestoreQuiescedSessions call. Sessions that are already inactive are not in the list,
    /// so a restore does not activate something that was inactive before. Save is skipped when
    /// nothing changed, and this method raises no change notification.
    /// </summary>
    public IReadOnlyList<string> QuiesceProjectSessions(string accountId, string projectId)
    {
        lock (_gate)
        {
            var snapshot = Load();
            var changedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // ToArray captures the matches before the loop flips Active, so the returned ids are
            // exactly the sessions this call changed.
            var changed = snapshot.Sessions.Where(session =>
                    string.Equals(session.AccountId, accountId, StringComparison.Ordinal)
                    && string.Equals(session.ProjectId, projectId, StringComparison.Ordinal)
                    && session.Active)
                .ToArray();
            foreach (var session in changed)
            {
                session.Active = false;
                session.UpdatedAt = changedAt;
            }
            if (changed.Length > 0)
            {
                Save(snapshot);
            }
            return changed.Select(session => session.Id).ToArray();
        }
    }

    public void RestoreQuiescedSessions(string accountId, IReadOnlyCollection<string> sessionIds)
    {
        // An empty list returns before the method takes the lock or loads anything.
        if (sessionIds.Count == 0)
        {
            return;
        }
        // The ordinal set gives a cheap membership test per session and collapses duplicate ids;
        // ids with no session for this account are ignored.
        var ids = new HashSet<string>(sessionIds, StringComparer.Ordinal);
        lock (_gate)
        {
            var snapshot = Load();
            var changedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (var session in snapshot.Sessions.Where(session =>
                         string.Equals(session.AccountId, accountId, StringComparison.Ordinal)
                         && ids.Contains(session.Id)))
            {
                session.Active = true;
                session.UpdatedAt = changedAt;
                // LastActiveAt is set to the restore time, along with UpdatedAt.
                session.LastActiveAt = changedAt;
            }
            Save(snapshot);
        }
    }

    public bool SetSessionAttention(string accountId, string sessionId, string attention)
    {
        lock (_gate)
        {
            var snapshot = Load();
            var session = snapshot.Sessions.FirstOrDefault(s =>
                string.Equals(s.Id, sessionId, StringComparison.Ordinal) &&
                string.Equals(s.AccountId, accountId, StringComparison.Ordinal));
            if (session is null)
            {
                return false;
            }

            // Only "error" and "warning" are kept. Any other value clears Attention to null,
            // including null, a different casing such as "Error", or a word such as "info".
            var normalized = attention is "error" or "warning" ? attention : null;
            // When the value is unchanged, the method returns true without touching UpdatedAt or
            // saving, so repeated calls don't rewrite the snapshot.
            if (string.Equals(session.Attention, normalized, StringComparison.Ordinal))
            {
                return true;
            }
            session.Attention = normalized;
            session.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(snapshot);
            return true;
        }
    }

    public bool UpdateSessionMetadata(string accountId, string sessionId, string encryptedMetadata, int metadataVersion)
    {
        lock (_gate)
        {
            var snapshot = Load();
            var session = snapshot.Sessions.FirstOrDefault(s => string.Equals(s.Id, sessionId, StringComparison.Ordinal) && string.Equals(s.AccountId, accountId, StringComparison.Ordinal));
            if (session is null)
            {
                return false;
            }

            // A stored version of 0 accepts any incoming version; otherwise the write goes through
            // only when the incoming version is strictly newer. With stored 3, an incoming 3
            // returns true and changes nothing, while an incoming 4 replaces Metadata and the
            // version. The caller gets true in both cases.
            if (metadataVersion <= session.MetadataVersion && session.MetadataVersion != 0)
            {
                return true;
            }

            session.Metadata = encryptedMetadata;
            session.MetadataVersion = metadataVersion;
            session.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(snapshot);
            NotifyEntityChanged(accountId, "session", sessionId);
            return true;
        }
    }

    public SessionAgentStateUpdateResult UpdateSessionAgentState(string accountId, string sessionId, string encryptedAgentState, int agentStateVersion)
    {
        lock (_gate)
        {
            var snapshot = Load();
            var session = snapshot.Sessions.FirstOrDefault(s => string.Equals(s.Id, sessionId, StringComparison.Ordinal) && string.Equals(s.AccountId, accountId, StringComparison.Ordinal));
            if (session is null)
            {
                return SessionAgentStateUpdateResult.NotFound;
            }

            // Uses the same guard as metadata, but a dropped write reports Stale with the stored
            // version. With stored 5, an incoming 2 gives Stale(5).
            if (agentStateVersion <= session.AgentStateVersion && session.AgentStateVersion != 0)
            {
                return SessionAgentStateUpdateResult.Stale(session.AgentStateVersion);
            }

            session.AgentState = encryptedAgentState;
            session.AgentStateVersion = agentStateVersion;
            session.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(snapshot);
            // Updated carries the version just stored.
            return SessionAgentStateUpdateResult.Updated(session.AgentStateVersion);
        }
    }

    public bool SessionExists(string accountId, string sessionId)
    {
        lock (_gate)
        {
            return Load().Sessions.Any(s => string.Equals(s.Id, sessionId, StringComparison.Ordinal) && string.Equals(s.AccountId, accountId, StringComparison.Ordinal));
        }
    }

    public object? GetProject(string accountId, string projectId)
    {
        lock (_gate)
        {
            var snapshot = Load();
            var project = snapshot.Projects.FirstOrDefault(p => string.Equals(p.AccountId, accountId, StringComparison.Ordinal) && string.Equals(p.Id, projectId, StringComparison.Ordinal));
            // The session count comes from CountSessionsByProject over the whole account;
            // GetValueOrDefault gives 0 for a project with no sessions.
            return project is null ? null : ToProjectDto(project, CountSessionsByProject(snapshot, accountId).GetValueOrDefault(project.Id));
        }
    }

    /// <summary>
    /// Applies a partial update and returns null when the project is not found. A blank Title,
    /// DefaultModel, DefaultReasoningEffort or DefaultPermissionMode is ignored, so this method
    /// cannot clear those fields. A blank Description, RulesMd or SystemPrompt clears the field.
    /// Unsupplied repository fields keep their stored values.
    /// </summary>
    public object? PatchProject(string accountId, string projectId, PatchProjectInput input)
    {
        lock (_gate)
        {
            var snapshot = Load();
            var project = snapshot.Projects.FirstOrDefault(p => string.Equals(p.AccountId, accountId, StringComparison.Ordinal) && string.Equals(p.Id, projectId, StringComparison.Ordinal));
            if (project is null)
            {
                return null;
            }

            // Captured before any edit, so the intelligence notification below fires only when the
            // flag actually changes.
            var previousIntelligenceEnabled = project.ProjectIntelligenceEnabled;
            if (!string.IsNullOrWhiteSpace(input.Title))
            {
                project.Title = input.Title.Trim();
            }
            if (input.Description is not null)
            {
                project.Description = string.IsNullOrWhiteSpace(input.Description) ? null : input.Description.Trim();
            }
            if (!string.IsNullOrWhiteSpace(input.DefaultModel))
            {
                project.DefaultModel = input.DefaultModel.Trim();
            }
            if (!string.IsNullOrWhiteSpace(input.DefaultReasoningEffort))
            {
                project.DefaultReasoningEffort = input.DefaultReasoningEffort.Trim();
            }
            if (!string.IsNullOrWhiteSpace(input.DefaultPermissionMode))
            {
                project.DefaultPermissionMode = input.DefaultPermissionMode.Trim();
            }
            if (input.McpDefaultsJson is not null)
            {
                project.McpDefaultsJson = SanitizeMcpDefaultsJson(input.McpDefaultsJson);
            }
            if (input.RulesMd is not null)
            {
                // RulesMd is stored exactly as given, while Description is trimmed.
                project.RulesMd = string.IsNullOrWhiteSpace(input.RulesMd) ? null : input.RulesMd;
            }
            if (input.SystemPromptMode is not null)
            {
                project.SystemPromptMode = BundledSpawnConfigResolver.NormalizeSystemPromptMode(input.SystemPromptMode);
                // Keeps mode and prompt consistent: if the mode normalizes to null and the input
                // carries no prompt, the stored prompt is cleared too.
                if (project.SystemPromptMode is null && input.SystemPrompt is null)
                {
                    project.SystemPrompt = null;
                }
            }
            if (input.SystemPrompt is not null)
            {
                project.SystemPrompt = string.IsNullOrWhiteSpace(input.SystemPrompt) ? null : input.SystemPrompt.Trim();
                // A non-blank prompt with no mode gets the mode "append". A blank prompt clears
                // both prompt and mode, even when a mode was set just above.
                if (project.SystemPrompt is not null && project.SystemPromptMode is null)
                {
                    project.SystemPromptMode = "append";
                }
                else if (project.SystemPrompt is null)
                {
                    project.SystemPromptMode = null;
                }
            }
            if (input.ProjectIntelligenceEnabled.HasValue)
            {
                project.ProjectIntelligenceEnabled = input.ProjectIntelligenceEnabled.Value;
            }
            // null with *Provided sentinel clears that persisted Git repository binding.
            if (input.RepoUrlProvided || input.ConnectionIdProvided || input.DefaultBranch is not null)
            {
                // Fields that are not provided fall back to the stored values. So an input that
                // changes only DefaultBranch still revalidates the stored URL and connection.
                var nextRepositoryUrl = input.RepoUrlProvided
                    ? input.RepoUrl?.Trim()
                    : project.RepositoryUrl;
                var nextConnectionId = input.ConnectionIdProvided
                    ? input.ConnectionId
                    : project.GitConnectionId;

                // A blank resulting URL clears URL, connection and default branch together; a
                // DefaultBranch sent in the same input is dropped in that case.
                if (string.IsNullOrWhiteSpace(nextRepositoryUrl))
                {
                    project.RepositoryUrl = null;
                    project.GitConnectionId = null;
                    project.RepositoryDefaultBranch = null;
                }
                else
                {
                    // Every throw in this block happens before Save, so a rejected repository
                    // input makes this call save nothing.
                    if (nextRepositoryUrl.Length > 4000)
                    {
                        throw new ArgumentException("repository_url_invalid");
                    }
                    // The URL must pass CredentialFreeRemoteUrl.TryParse. The canonical form it
                    // returns is what gets validated or stored next.
                    if (!CredentialFreeRemoteUrl.TryParse(
                        nextRepositoryUrl,
                        out var canonicalRepositoryUrl,
                        out var userinfoError))
                    {
                        throw new ArgumentException("repository_url_must_not_contain_credentials");
                    }
                    nextRepositoryUrl = canonicalRepositoryUrl;
                    // With a connection id, the provider account must exist and its provider must
                    // accept the URL, and the provider's canonical URL replaces the parsed one.
                    // Without a connection id, the parsed URL is stored and GitConnectionId
                    // becomes null.
                    if (!string.IsNullOrWhiteSpace(nextConnectionId))
                    {
                        var account = GetGitProviderAccount(accountId, nextConnectionId)
                            ?? throw new ArgumentException("git_connection_not_found");
                        var validation = account.Provider.ValidateRepositoryUrl(account.Connection, nextRepositoryUrl);
                        if (!validation.IsValid || validation.CanonicalUrl is null)
                        {
                            throw new ArgumentException("repository_connection_mismatch");
                        }
                        nextRepositoryUrl = validation.CanonicalUrl;
                    }
                    project.RepositoryUrl = nextRepositoryUrl;
                    project.GitConnectionId = string.IsNullOrWhiteSpace(nextConnectionId) ? null : nextConnectionId;
                    if (input.DefaultBranch is not null)
                    {
                        // A branch longer than 1024 characters, or one containing any control
                        // character, throws. Otherwise the branch is stored untrimmed; a null
                        // DefaultBranch keeps the stored branch.
                        if (input.DefaultBranch.Length > 1024 || input.DefaultBranch.Any(char.IsControl))
                        {
                            throw new ArgumentException("repository_branch_invalid");
                        }
                        project.RepositoryDefaultBranch = input.DefaultBranch;
                    }
                }
            }
            // UpdatedAt is bumped and the snapshot saved even when the input changed no field.
            project.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(snapshot);
            NotifyEntityChanged(accountId, "project", projectId);
            if (previousIntelligenceEnabled != project.ProjectIntelligenceEnabled)
            {
                NotifyProjectIntelligenceChanged(accountId, projectId);
            }
            return ToProjectDto(project, CountSessionsByProject(snapshot, accountId).GetValueOrDefault(project.Id));
        }
    }
    public CellSessionRow? FindSession(string accountId, string sessionId)
    {
        lock (_gate)
        {
            return Load().Sessions.FirstOrDefault(s => string.Equals(s.Id, sessionId, StringComparison.Ordinal) && string.Equals(s.AccountId, accountId, StringComparison.Ordinal));
        }
    }

    /// <summary>Binds the account's session to the execution environment (on the given device's machine) and saves it.</summary>
    public void ReassignSessionExecutionEnvironment(string accountId, string sessionId, string deviceId, string executionEnvironmentId)
    {
        lock (_gate)
        {
            var db = Load();
            var session = db.Sessions.FirstOrDefault(s => string.Equals(s.Id, sessionId, StringComparison.Ordinal) && string.Equals(s.AccountId, accountId, StringComparison.Ordinal));
            // Does nothing, and saves nothing, when the session is missing or already bound to
            // this environment.
            if (session is null || string.Equals(session.ExecutionEnvironmentId, executionEnvironmentId, StringComparison.Ordinal))
                return;
            session.ExecutionEnvironmentId = executionEnvironmentId;
            session.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(db);
        }
    }

    public int CountOpenChildSessions(string accountId, string parentSessionId)
    {
        lock (_gate)
        {
            // Counts children that are not archived, plus archived children whose tag starts with
            // PendingSessionTagPrefix; other archived children are left out.
            return Load().Sessions.Count(session =>
                string.Equals(session.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(session.ParentSessionId, parentSessionId, StringComparison.Ordinal)
                && (!session.Archived || session.Tag.StartsWith(PendingSessionTagPrefix, StringComparison.Ordinal)));
        }
    }

    public object? GetSession(string accountId, string sessionId)
    {
        lock (_gate)
        {
            var snapshot = Load();
            // Stale active sessions for the account are deactivated first, with a save only when
            // at least one changed, so the returned DTO reflects current activity.
            var deactivated = DeactivateStaleActiveSessions(snapshot, accountId, DateTimeOffset.UtcNow);
            if (deactivated > 0)
            {
                Save(snapshot);
            }
            var session = snapshot.Sessions.FirstOrDefault(candidate =>
                string.Equals(candidate.AccountId, accountId, StringComparison.Ordinal) &&
                string.Equals(candidate.Id, sessionId, StringComparison.Ordinal));
            // Returns null both for a missing session and for one that IsUserVisibleSession
            // rejects. The preview tail is queried for this single session only.
            return session is null || !IsUserVisibleSession(session) ? null : ToSessionListDto(snapshot, session, QuerySessionPreviewTails(accountId, [session]).GetValueOrDefault(session.Id));
        }
    }

    public object GetAccountDefaults(string accountId)
    {
        lock (_gate)
        {
            var snapshot = Load();
            // An account with no stored defaults gets a new row for building the DTO; that row is
            // not added to the snapshot or saved.
            if (!snapshot.AccountDefaults.TryGetValue(accountId, out var defaults))
            {
                defaults = new CellAccountDefaultsRow();
            }

            return ToAccountDefaultsDto(defaults, ReadMessageSendMode(snapshot, accountId));
        }
    }
}
