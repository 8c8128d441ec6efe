/*
 * Persists the Cell data set through Entity Framework Core, with each call taking a short-lived
 * context from the injected factory. Load hands back a snapshot whose sections are fetched lazily
 * by delegates, each running in its own untracked context. Save writes back only the sections the
 * snapshot reports as loaded, reconciling each table against its stored rows in a single context
 * and one SaveChanges. Targeted methods read message pages, latest-message previews and cursors,
 * flip a session's active flag, and append messages with LocalId-based retries without building a
 * whole snapshot. Each write method enters SqliteDatabaseWriteCoordinator on the context's
 * connection before reading the rows it will change, and keeps it until the method returns.
 */
using System.Text.Json;
using Dramenex.Cell.Db.Entities;
using Dramenex.Cell.Db.Snapshot;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace Dramenex.Cell.Db;

/// <summary>
/// Loads + saves the whole Cell store as a snapshot. Each section is read on
/// demand; saving writes every loaded section back via an in-memory diff
/// against the stored rows.
/// </summary>
public sealed class CellSnapshotStore
{
    /// <summary>
    /// Every public method creates and disposes its own context from this factory, so no tracked
    /// entity or open connection outlives a call, and the store keeps no other state between calls.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> _contextFactory;

    public CellSnapshotStore(IDbContextFactory<CellDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Builds the snapshot without querying anything. Each delegate runs only when the snapshot
    /// asks for that section, opens its own context, reads the table without change tracking and
    /// maps every row to a detached row object. Because sections are read at different times in
    /// different contexts, two sections loaded separately can reflect different database states.
    /// </summary>
    public CellDataSnapshot Load()
    {
        return new CellDataSnapshot(
            loadProjects: () =>
            {
                using var context = _contextFactory.CreateDbContext();
                // ToList runs inside the using scope, so the rows are fully materialized before
                // the context is disposed; the returned list no longer depends on the context.
                return context.Projects.AsNoTracking().Select(MapProject).ToList();
            },
            loadWorkspaces: () =>
            {
                using var context = _contextFactory.CreateDbContext();
                return context.Workspaces.AsNoTracking().Select(MapWorkspace).ToList();
            },
            loadSessions: () =>
            {
                using var context = _contextFactory.CreateDbContext();
                return context.Sessions.AsNoTracking().Select(MapSession).ToList();
            },
            loadMessages: () =>
            {
                using var context = _contextFactory.CreateDbContext();
                return context.SessionMessages.AsNoTracking().Select(MapMessage).ToList();
            },
            loadKv: () =>
            {
                using var context = _contextFactory.CreateDbContext();
                return context.UserKv.AsNoTracking().Select(MapKv).ToList();
            },
            loadIntegrations: () =>
            {
                using var context = _contextFactory.CreateDbContext();
                return context.IntegrationAccounts.AsNoTracking().Select(MapIntegration).ToList();
            },
            loadAccountDefaults: LoadAccountDefaults);
    }

    /// <summary>
    /// Rebuilds per-account default settings from the account table plus the ordered integration
    /// preferences and the per-integration auto-model choices. Accounts whose settings all equal
    /// the values HasDefaults treats as unset are left out, so the dictionary holds only accounts
    /// with something to write back. Keys compare ordinally.
    /// </summary>
    private Dictionary<string, CellAccountDefaultsRow> LoadAccountDefaults()
    {
        using var context = _contextFactory.CreateDbContext();
        var loadedDefaults = new Dictionary<string, CellAccountDefaultsRow>(StringComparer.Ordinal);

        // Sorting by Position before grouping keeps each account's list in position order, because
        // in-memory GroupBy preserves source order within a group. Example: rows (acc1, x, 2) and
        // (acc1, y, 0) become acc1 → [y, x]. ToList switches to in-memory LINQ so the ordinal
        // comparer can be used for grouping.
        var preferencesByAccount = context.IntegrationPreferences
            .AsNoTracking()
            .OrderBy(preference => preference.Position)
            .ToList()
            .GroupBy(preference => preference.AccountId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Select(preference => preference.IntegrationAccountId).ToList(),
                StringComparer.Ordinal);
        // Builds a dictionary per account from integration id to model. ToDictionary throws
        // ArgumentException if one account has two rows for the same integration id, and that
        // makes the whole section load fail.
        var autoModelsByAccount = context.IntegrationAutoModels
            .AsNoTracking()
            .ToList()
            .GroupBy(selection => selection.AccountId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.ToDictionary(
                    selection => selection.IntegrationAccountId,
                    selection => selection.Model,
                    StringComparer.Ordinal),
                StringComparer.Ordinal);

        // The two lookups above are already in memory, so enumerating accounts issues one query
        // and no further query per account.
        foreach (var account in context.Accounts.AsNoTracking())
        {
            // Accounts with no preference or auto-model rows get empty collections instead of
            // null, so HasDefaults can read Count and the row never carries null collections.
            var preferences = preferencesByAccount.GetValueOrDefault(account.Id) ?? [];
            var autoModels = autoModelsByAccount.GetValueOrDefault(account.Id)
                ?? new Dictionary<string, string>(StringComparer.Ordinal);
            // Skipped accounts are absent from the result. SyncAccountDefaults writes only
            // accounts present in the dictionary, so such an account is not written on Save unless
            // a caller adds it.
            if (!HasDefaults(account, preferences, autoModels)) continue;
            loadedDefaults[account.Id] = new CellAccountDefaultsRow
            {
                CodeOnboardingVersion = account.CodeOnboardingVersion,
                IntegrationAccountPreference = preferences,
                IntegrationAutoModels = autoModels,
                ProjectId = account.DefaultProjectId,
                WorkspaceId = account.DefaultWorkspaceId,
                SessionId = account.DefaultSessionId,
                Model = account.DefaultModel,
                ReasoningEffort = account.DefaultReasoningEffort,
                SystemPromptMode = account.SystemPromptMode,
                SystemPrompt = account.SystemPrompt,
                RulesMd = account.RulesMd,
                ProviderFallbackEnabled = account.ProviderFallbackEnabled,
                AutoRouterConfig = account.AutoRouterConfig,
                MemoryProvider = account.MemoryProvider,
                Mem0IntegrationAccountId = account.Mem0IntegrationAccountId
            };
        }
        return loadedDefaults;
    }

    /// <summary>
    /// Writes back a snapshot in one context. The write lock is entered first, each loaded section
    /// is reconciled by its Sync helper, and a single SaveChanges flushes all tracked inserts,
    /// updates and deletes together. Sections the snapshot never loaded are not read or changed, so
    /// loading only sessions and saving leaves projects untouched. The one write sent before that
    /// flush is the position shift inside SyncIntegrationPreferences.
    /// </summary>
    public void Save(CellDataSnapshot snapshot)
    {
        using var context = _contextFactory.CreateDbContext();
        // The lock is held until the method returns. It covers the reads the Sync helpers make to
        // build their diffs as well as the final SaveChanges.
        using var writeLock = SqliteDatabaseWriteCoordinator.Enter(context.Database.GetDbConnection());

        // Each check reads a flag on the snapshot, so the delegate of an unloaded section is never
        // triggered here and its table is left as stored.
        if (snapshot.ProjectsLoaded) SyncProjects(context, snapshot.Projects);
        if (snapshot.WorkspacesLoaded) SyncWorkspaces(context, snapshot.Workspaces);
        if (snapshot.SessionsLoaded) SyncSessions(context, snapshot.Sessions);
        if (snapshot.MessagesLoaded) SyncMessages(context, snapshot.Messages);
        if (snapshot.KvEntriesLoaded) SyncKv(context, snapshot.KvEntries);
        if (snapshot.IntegrationAccountsLoaded) SyncIntegrations(context, snapshot.IntegrationAccounts);
        if (snapshot.AccountDefaultsLoaded) SyncAccountDefaults(context, snapshot.AccountDefaults);
        // EF Core wraps this SaveChanges in a transaction by default, so a failure leaves none of
        // these tracked changes applied. Position shifts already run by ExecuteUpdate in
        // SyncIntegrationPreferences are not part of that transaction.
        context.SaveChanges();
    }

    /// <summary>Cheap existence check used by per-account append guards.</summary>
    public bool SessionExists(string accountId, string sessionId)
    {
        using var context = _contextFactory.CreateDbContext();
        // Both id and account must match, so a session id that belongs to another account reports
        // false.
        return context.Sessions.AsNoTracking().Any(s => s.Id == sessionId && s.AccountId == accountId);
    }

    /// <summary>
    /// Targeted Active flag flip, so a single active-state update does not
    /// load and write every account's rows.
    /// Returns false when the session does not exist for the account.
    /// </summary>
    public bool SetSessionActive(string accountId, string sessionId, bool active, long nowUnixMs)
    {
        using var context = _contextFactory.CreateDbContext();
        using var writeLock = SqliteDatabaseWriteCoordinator.Enter(context.Database.GetDbConnection());
        // Loaded with tracking (no AsNoTracking) so the assignments below are detected by the
        // change tracker and written by SaveChanges.
        var entity = context.Sessions.FirstOrDefault(s => s.Id == sessionId && s.AccountId == accountId);
        if (entity is null) return false;
        // Captured before the assignment, since afterwards the comparison would always be equal.
        // Example: deactivating an already inactive session leaves UpdatedAt unchanged, while
        // activating an already active one still moves both timestamps to nowUnixMs.
        var changed = entity.Active != active;
        entity.Active = active;
        // Activating always advances LastActiveAt and UpdatedAt; deactivating only
        // advances UpdatedAt when the flag actually changed.
        if (active)
        {
            entity.LastActiveAt = nowUnixMs;
            entity.UpdatedAt = nowUnixMs;
        }
        else if (changed)
        {
            entity.UpdatedAt = nowUnixMs;
        }
        // Runs whenever the session exists, even when no property changed; in that case the change
        // tracker has nothing to write, and the method still returns true.
        context.SaveChanges();
        return true;
    }

    /// <summary>
    /// Reads a page of a session's ciphertext messages after the given sequence
    /// number, so callers do not have to load the whole transcript.
    /// </summary>
    public IReadOnlyList<CellMessageRow> QueryMessages(string accountId, string sessionId, int afterSeq, int limit)
    {
        using var context = _contextFactory.CreateDbContext();
        // afterSeq is exclusive and results are ascending by Seq, so passing the last Seq of one
        // page fetches the next one. Example: afterSeq 10 and limit 50 return the messages with
        // Seq 11 onward, at most 50 of them. Filtering, ordering and Take run in SQL; mapping
        // happens in memory after ToList.
        return context.SessionMessages
            .AsNoTracking()
            .Where(m => m.AccountId == accountId && m.SessionId == sessionId && m.Seq > afterSeq)
            .OrderBy(m => m.Seq)
            .Take(limit)
            .ToList()
            .Select(MapMessage)
            .ToList();
    }

    /// <summary>
    /// Reads only the newest messages for each requested session. This avoids
    /// hydrating every account/session message just to build the sidebar
    /// preview projection on a fresh cache load.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<CellMessageRow>> QueryLatestMessages(
        string accountId, IReadOnlyCollection<string> sessionIds, int limitPerSession)
    {
        // Returns an empty dictionary without opening a context when no session ids are given or
        // the per-session limit is zero or negative.
        if (sessionIds.Count == 0 || limitPerSession <= 0)
            return new Dictionary<string, IReadOnlyList<CellMessageRow>>(StringComparer.Ordinal);

        using var context = _contextFactory.CreateDbContext();
        // Duplicate ids are dropped so each session is queried once and the result never holds two
        // entries for one session.
        var targetSessionIds = sessionIds.Distinct(StringComparer.Ordinal).ToArray();
        var byId = new Dictionary<string, IReadOnlyList<CellMessageRow>>(StringComparer.Ordinal);

        // Issues one query per distinct session, so the cost grows with the number of ids
        // requested rather than with the length of their transcripts.
        foreach (var sessionId in targetSessionIds)
        {
            // Seq is authoritative for transcript order; createdAt/updatedAt can collide inside one tick.
            var descending = context.SessionMessages
                .AsNoTracking()
                .Where(m => m.AccountId == accountId && m.SessionId == sessionId)
                .OrderByDescending(m => m.Seq)
                .Take(limitPerSession)
                .ToList();
            // Sessions without stored messages get no entry, so a missing key in the result means
            // an empty transcript, not an error.
            if (descending.Count == 0) continue;
            // Rows are fetched newest-first so Take keeps the latest ones, then reordered
            // oldest-first for the caller. Example: Seq 1..7 with limit 3 reads 7, 6, 5 and
            // returns 5, 6, 7.
            byId[sessionId] = descending
                .Select(MapMessage)
                .OrderBy(m => m.Seq)
                .ToArray();
        }

        return byId;
    }

    /// <summary>
    /// Returns the highest Seq stored for the session, or 0 when it has no messages or does not
    /// belong to the account. The nullable cast makes Max yield null on an empty set instead of
    /// throwing, and ?? turns that null into 0.
    /// </summary>
    public int GetLastMessageSeq(string accountId, string sessionId)
    {
        using var context = _contextFactory.CreateDbContext();
        return context.SessionMessages
            .AsNoTracking()
            .Where(m => m.AccountId == accountId && m.SessionId == sessionId)
            .Max(m => (int?)m.Seq) ?? 0;
    }

    /// <summary>
    /// Projects only Id and Seq of the highest-Seq message in SQL. Returns null when the session
    /// has no messages or does not belong to the account.
    /// </summary>
    public CellMessageCursor? QueryLatestMessageCursor(string accountId, string sessionId)
    {
        using var context = _contextFactory.CreateDbContext();
        return context.SessionMessages
            .AsNoTracking()
            .Where(m => m.AccountId == accountId && m.SessionId == sessionId)
            .OrderByDescending(m => m.Seq)
            .Select(m => new CellMessageCursor(m.Id, m.Seq))
            .FirstOrDefault();
    }

    /// <summary>
    /// Appends messages to a session as encrypted content and returns one row per input in input
    /// order, or null when the session does not exist for the account. An input whose LocalId is
    /// already stored in the session returns the stored row instead of inserting, so a resent batch
    /// does not duplicate messages. New rows get consecutive Seq values after the current maximum.
    /// The optional stageEvents callback sees only newly inserted rows and runs on the same context
    /// before SaveChanges, so whatever it adds goes out in the same flush.
    /// </summary>
    public IReadOnlyList<CellMessageRow>? AppendSessionMessages(
        string accountId,
        string sessionId,
        IReadOnlyList<MessageAppendInput> inputs,
        Func<string> newId,
        long nowUnixMs,
        Action<CellDbContext, CellSession, IReadOnlyList<CellMessageRow>, long>? stageEvents = null)
    {
        using var context = _contextFactory.CreateDbContext();
        // Entered before the maximum Seq is read and released only after SaveChanges, when the
        // method returns, so the Seq values are derived and written while the lock is held.
        using var writeLock = SqliteDatabaseWriteCoordinator.Enter(context.Database.GetDbConnection());
        var session = context.Sessions.FirstOrDefault(s => s.Id == sessionId && s.AccountId == accountId);
        if (session is null) return null;

        // Resolve idempotent retries without materializing a growing transcript.
        var incomingLocalIds = inputs
            .Where(input => !string.IsNullOrWhiteSpace(input.LocalId))
            .Select(input => input.LocalId!)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Only stored rows matching the incoming LocalIds are loaded, not the whole transcript;
        // with no LocalIds the query is skipped. ToDictionary throws if the session already stores
        // two messages with the same LocalId.
        var existingByLocalId = incomingLocalIds.Count == 0
            ? new Dictionary<string, CellSessionMessage>(StringComparer.Ordinal)
            : context.SessionMessages
                .Where(message => message.AccountId == accountId
                    && message.SessionId == sessionId
                    && message.LocalId != null
                    && incomingLocalIds.Contains(message.LocalId))
                .ToDictionary(message => message.LocalId!, message => message, StringComparer.Ordinal);
        // Seq continues from the current maximum, or from 0 for an empty session, so the first
        // message of a session gets Seq 1.
        var seqBase = context.SessionMessages
            .Where(m => m.AccountId == accountId && m.SessionId == sessionId)
            .Max(m => (int?)m.Seq) ?? 0;
        var seq = seqBase + 1;
        var allAdded = new List<CellMessageRow>(inputs.Count);
        var newlyAdded = new List<CellMessageRow>(inputs.Count);
        // Example: maximum Seq 4, inputs A (LocalId x, new), B (LocalId y, already stored with Seq
        // 3) and C (no LocalId). A gets Seq 5, B returns its stored row with Seq 3, and C gets Seq
        // 6. The result is A, B, C, and only A and C reach stageEvents.
        foreach (var input in inputs)
        {
            // A retried input reuses the stored row and takes no Seq, so the new messages in the
            // same batch stay consecutive.
            if (!string.IsNullOrWhiteSpace(input.LocalId)
                && existingByLocalId.TryGetValue(input.LocalId, out var existing))
            {
                allAdded.Add(MapMessage(existing));
                continue;
            }

            // Every new message in the batch shares the caller's nowUnixMs for CreatedAt and
            // UpdatedAt, and ContentType is fixed to "encrypted". Seq, not time, orders messages
            // written in the same batch.
            var entity = new CellSessionMessage
            {
                Id = newId(),
                AccountId = accountId,
                SessionId = sessionId,
                Seq = seq++,
                LocalId = input.LocalId,
                ContentType = "encrypted",
                ContentCiphertext = input.Content,
                CreatedAt = nowUnixMs,
                UpdatedAt = nowUnixMs
            };
            context.SessionMessages.Add(entity);
            // Registering the new entity makes a repeated LocalId later in the same batch resolve
            // to this message instead of inserting a second copy.
            if (!string.IsNullOrWhiteSpace(entity.LocalId))
                existingByLocalId[entity.LocalId] = entity;
            // Mapped before SaveChanges; the row carries the values set above, including the id
            // returned by newId.
            var row = MapMessage(entity);
            allAdded.Add(row);
            newlyAdded.Add(row);
        }

        // The session's timestamps advance even when every input was a retry and nothing new was
        // inserted.
        session.LastMessageAt = nowUnixMs;
        session.UpdatedAt = nowUnixMs;
        session.LastActiveAt = nowUnixMs;
        // A batch made only of retries skips stageEvents.
        if (newlyAdded.Count > 0)
            stageEvents?.Invoke(context, session, newlyAdded, nowUnixMs);
        context.SaveChanges();
        return allAdded;
    }

    /// <summary>
    /// True when any account setting differs from what this code treats as unset. The unset values
    /// are CodeOnboardingVersion 1, ProviderFallbackEnabled true, MemoryProvider "local", empty
    /// preference and auto-model collections, and null for every other field. Example: an account
    /// whose only difference is ProviderFallbackEnabled false is included; an account with all
    /// these values is skipped by LoadAccountDefaults.
    /// </summary>
    private static bool HasDefaults(
        CellAccount account,
        IReadOnlyCollection<string> integrationPreferences,
        IReadOnlyDictionary<string, string> integrationAutoModels)
    {
        return account.CodeOnboardingVersion != 1
            || integrationPreferences.Count > 0
            || integrationAutoModels.Count > 0
            || account.DefaultProjectId is not null
            || account.DefaultWorkspaceId is not null
            || account.DefaultSessionId is not null
            || account.DefaultModel is not null
            || account.DefaultReasoningEffort is not null
            || account.SystemPromptMode is not null
            || account.SystemPrompt is not null
            || account.RulesMd is not null
            || !account.ProviderFallbackEnabled
            || account.AutoRouterConfig is not null
            || account.MemoryProvider != "local"
            || account.Mem0IntegrationAccountId is not null;
    }

    // ---------------- Sync helpers (snapshot replace pattern) ----------------
    private static void SyncProjects(CellDbContext context, List<CellProjectRow> rows)
    {
        // Every stored project across all accounts is loaded and tracked, so the rows list has to
        // hold the full table: any stored id missing from it is deleted. A row whose id is already
        // stored overwrites every field of that entity; any other row is inserted. The other Sync
        // helpers follow the same pattern.
        var existing = context.Projects.ToDictionary(p => p.Id, StringComparer.Ordinal);
        var keep = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Ids are recorded before the lookup so that updated rows and inserted rows both
            // survive the delete step.
            keep.Add(row.Id);
            if (existing.TryGetValue(row.Id, out var entity))
            {
                entity.AccountId = row.AccountId;
                entity.Title = row.Title;
                entity.Description = row.Description;
                entity.RepositoryUrl = row.RepositoryUrl;
                entity.RepositoryDefaultBranch = row.RepositoryDefaultBranch;
                entity.GitConnectionId = row.GitConnectionId;
                entity.ProjectIntelligenceEnabled = row.ProjectIntelligenceEnabled;
                entity.DefaultModel = row.DefaultModel;
                entity.DefaultReasoningEffort = row.DefaultReasoningEffort;
                entity.DefaultPermissionMode = row.DefaultPermissionMode;
                entity.McpDefaultsJson = row.McpDefaultsJson;
                entity.RulesMd = row.RulesMd;
                entity.SystemPromptMode = row.SystemPromptMode;
                entity.SystemPrompt = row.SystemPrompt;
                entity.MemoryRoot = row.MemoryRoot;
                entity.Origin = row.Origin;
                entity.ImportSourceKey = row.ImportSourceKey;
                entity.ImportMetadataJson = row.ImportMetadataJson;
                entity.CreatedAt = row.CreatedAt;
                entity.UpdatedAt = row.UpdatedAt;
            }
            else
            {
                context.Projects.Add(new CellProject
                {
                    Id = row.Id,
                    AccountId = row.AccountId,
                    Title = row.Title,
                    Description = row.Description,
                    RepositoryUrl = row.RepositoryUrl,
                    RepositoryDefaultBranch = row.RepositoryDefaultBranch,
                    GitConnectionId = row.GitConnectionId,
                    ProjectIntelligenceEnabled = row.ProjectIntelligenceEnabled,
                    DefaultModel = row.DefaultModel,
                    DefaultReasoningEffort = row.DefaultReasoningEffort,
                    DefaultPermissionMode = row.DefaultPermissionMode,
                    McpDefaultsJson = row.McpDefaultsJson,
                    RulesMd = row.RulesMd,
                    SystemPromptMode = row.SystemPromptMode,
                    SystemPrompt = row.SystemPrompt,
                    MemoryRoot = row.MemoryRoot,
                    Origin = row.Origin,
                    ImportSourceKey = row.ImportSourceKey,
                    ImportMetadataJson = row.ImportMetadataJson,
                    CreatedAt = row.CreatedAt,
                    UpdatedAt = row.UpdatedAt
                });
            }
        }
        // Deletes are only tracked here and take effect with Save's SaveChanges. An empty rows
        // list deletes every stored project.
        context.Projects.RemoveRange(existing.Values.Where(p => !keep.Contains(p.Id)));
    }

    /// <summary>
    /// Same reconcile as projects, with field copying for existing rows in ApplyWorkspace. The
    /// insert branch lists the same fields separately, so a new column has to be added in both
    /// places.
    /// </summary>
    private static void SyncWorkspaces(CellDbContext context, List<CellWorkspaceRow> rows)
    {
        var existing = context.Workspaces.ToDictionary(workspace => workspace.Id, StringComparer.Ordinal);
        var keep = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Lookups consult only stored rows, so an id that appears twice in rows without being
            // stored would be added twice, and the change tracker rejects the second entity with
            // that key.
            keep.Add(row.Id);
            if (existing.TryGetValue(row.Id, out var entity))
            {
                ApplyWorkspace(entity, row);
            }
            else
            {
                context.Workspaces.Add(new CellWorkspace
                {
                    Id = row.Id,
                    AccountId = row.AccountId,
                    ProjectId = row.ProjectId,
                    Title = row.Title,
                    Cwd = row.Cwd,
                    ExecutionEnvironmentId = row.ExecutionEnvironmentId,
                    DefaultModel = row.DefaultModel,
                    DefaultReasoningEffort = row.DefaultReasoningEffort,
                    DefaultPermissionMode = row.DefaultPermissionMode,
                    MemoryRoot = row.MemoryRoot,
                    State = row.State,
                    SyncRevision = row.SyncRevision,
                    LastCheckpointId = row.LastCheckpointId,
                    LastSyncedAt = row.LastSyncedAt,
                    LastError = row.LastError,
                    CreatedAt = row.CreatedAt,
                    UpdatedAt = row.UpdatedAt
                });
            }
        }
        context.Workspaces.RemoveRange(existing.Values.Where(workspace => !keep.Contains(workspace.Id)));
    }

    /// <summary>
    /// Copies every mutable field from the row onto the tracked entity, including CreatedAt, so the
    /// snapshot's values replace the stored ones wholesale.
    /// </summary>
    private static void ApplyWorkspace(CellWorkspace entity, CellWorkspaceRow row)
    {
        entity.AccountId = row.AccountId;
        entity.ProjectId = row.ProjectId;
        entity.Title = row.Title;
        entity.Cwd = row.Cwd;
        entity.ExecutionEnvironmentId = row.ExecutionEnvironmentId;
        entity.DefaultModel = row.DefaultModel;
        entity.DefaultReasoningEffort = row.DefaultReasoningEffort;
        entity.DefaultPermissionMode = row.DefaultPermissionMode;
        entity.MemoryRoot = row.MemoryRoot;
        entity.State = row.State;
        entity.SyncRevision = row.SyncRevision;
        entity.LastCheckpointId = row.LastCheckpointId;
        entity.LastSyncedAt = row.LastSyncedAt;
        entity.LastError = row.LastError;
        entity.CreatedAt = row.CreatedAt;
        entity.UpdatedAt = row.UpdatedAt;
    }

    /// <summary>
    /// Reconciles sessions the same way as projects; their messages are a separate section handled
    /// by SyncMessages.
    /// </summary>
    private static void SyncSessions(CellDbContext context, List<CellSessionRow> rows)
    {
        var existing = context.Sessions.ToDictionary(s => s.Id, StringComparer.Ordinal);
        var keep = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            keep.Add(row.Id);
            if (existing.TryGetValue(row.Id, out var entity))
            {
                ApplySession(entity, row);
            }
            else
            {
                // Archived sessions are stored inactive: a row with Active true and Archived true
                // is written with Active false, both here and in ApplySession.
                context.Sessions.Add(new CellSession
                {
                    Id = row.Id,
                    AccountId = row.AccountId,
                    Tag = row.Tag,
                    Metadata = row.Metadata,
                    MetadataVersion = row.MetadataVersion,
                    AgentState = row.AgentState,
                    AgentStateVersion = row.AgentStateVersion,
                    DataEncryptionKey = row.DataEncryptionKey,
                    Seq = row.Seq,
                    Active = row.Active && !row.Archived,
                    Archived = row.Archived,
                    Attention = row.Attention,
                    WorkspaceId = row.WorkspaceId,
                    ProjectId = row.ProjectId,
                    ExecutionEnvironmentId = row.ExecutionEnvironmentId,
                    ParentSessionId = row.ParentSessionId,
                    CreatedByAgentId = row.CreatedByAgentId,
                    SpawnReason = row.SpawnReason,
                    Kind = row.Kind,
                    SessionPurpose = row.SessionPurpose,
                    CreatedAt = row.CreatedAt,
                    UpdatedAt = row.UpdatedAt,
                    LastActiveAt = row.LastActiveAt,
                    LastMessageAt = row.LastMessageAt
                });
            }
        }
        context.Sessions.RemoveRange(existing.Values.Where(s => !keep.Contains(s.Id)));
    }

    /// <summary>
    /// Overwrites every field of the tracked session with the snapshot row, including
    /// DataEncryptionKey and Seq.
    /// </summary>
    private static void ApplySession(CellSession entity, CellSessionRow row)
    {
        entity.AccountId = row.AccountId;
        entity.Tag = row.Tag;
        entity.Metadata = row.Metadata;
        entity.MetadataVersion = row.MetadataVersion;
        entity.AgentState = row.AgentState;
        entity.AgentStateVersion = row.AgentStateVersion;
        entity.DataEncryptionKey = row.DataEncryptionKey;
        entity.Seq = row.Seq;
        // Example: a row with Active true and Archived true leaves the entity with Active false,
        // so the stored flags never show an archived session as active.
        entity.Active = row.Active && !row.Archived;
        entity.Archived = row.Archived;
        entity.Attention = row.Attention;
        entity.WorkspaceId = row.WorkspaceId;
        entity.ProjectId = row.ProjectId;
        entity.ExecutionEnvironmentId = row.ExecutionEnvironmentId;
        entity.ParentSessionId = row.ParentSessionId;
        entity.CreatedByAgentId = row.CreatedByAgentId;
        entity.SpawnReason = row.SpawnReason;
        entity.Kind = row.Kind;
        entity.SessionPurpose = row.SessionPurpose;
        entity.CreatedAt = row.CreatedAt;
        entity.UpdatedAt = row.UpdatedAt;
        entity.LastActiveAt = row.LastActiveAt;
        entity.LastMessageAt = row.LastMessageAt;
    }

    /// <summary>
    /// Reconciles the full message table by id. Every stored message of every session is loaded and
    /// tracked first, so the cost grows with total transcript size, unlike the targeted query and
    /// append methods. A message omitted from rows is deleted.
    /// </summary>
    private static void SyncMessages(CellDbContext context, List<CellMessageRow> rows)
    {
        var existing = context.SessionMessages.ToDictionary(m => m.Id, StringComparer.Ordinal);
        var keep = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            keep.Add(row.Id);
            if (existing.TryGetValue(row.Id, out var entity))
            {
                entity.AccountId = row.AccountId;
                entity.SessionId = row.SessionId;
                entity.Seq = row.Seq;
                entity.LocalId = row.LocalId;
                entity.ContentType = row.ContentType;
                entity.ContentCiphertext = row.ContentCiphertext;
                entity.CreatedAt = row.CreatedAt;
                entity.UpdatedAt = row.UpdatedAt;
            }
            else
            {
                context.SessionMessages.Add(new CellSessionMessage
                {
                    Id = row.Id,
                    AccountId = row.AccountId,
                    SessionId = row.SessionId,
                    Seq = row.Seq,
                    LocalId = row.LocalId,
                    ContentType = row.ContentType,
                    ContentCiphertext = row.ContentCiphertext,
                    CreatedAt = row.CreatedAt,
                    UpdatedAt = row.UpdatedAt
                });
            }
        }
        context.SessionMessages.RemoveRange(existing.Values.Where(m => !keep.Contains(m.Id)));
    }

    private static void SyncKv(CellDbContext context, List<CellKvRow> rows)
    {
        // Keyed by the (AccountId, Key) tuple. Default tuple equality compares strings ordinally,
        // in line with the comparers used elsewhere. The same key under two accounts forms two
        // separate entries.
        var existing = context.UserKv.ToDictionary(entry => (entry.AccountId, entry.Key));
        var keep = new HashSet<(string, string)>();
        foreach (var row in rows)
        {
            var tuple = (row.AccountId, row.Key);
            keep.Add(tuple);
            if (existing.TryGetValue(tuple, out var entity))
            {
                // Only Value and Version change on an existing entry, because AccountId and Key
                // are its identity.
                entity.Value = row.Value;
                entity.Version = row.Version;
            }
            else
            {
                context.UserKv.Add(new CellUserKv
                {
                    AccountId = row.AccountId,
                    Key = row.Key,
                    Value = row.Value,
                    Version = row.Version
                });
            }
        }
        // Each unkept key is looked up again in the dictionary to reach its tracked entity for
        // removal.
        context.UserKv.RemoveRange(existing.Keys.Where(key => !keep.Contains(key)).Select(key => existing[key]));
    }

    /// <summary>
    /// Reconciles integration accounts by id. List fields are stored as JSON text, and
    /// ApplyIntegration copies fields onto existing rows.
    /// </summary>
    private static void SyncIntegrations(CellDbContext context, List<CellIntegrationAccountRow> rows)
    {
        var existing = context.IntegrationAccounts.ToDictionary(account => account.Id, StringComparer.Ordinal);
        var keep = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            keep.Add(row.Id);
            if (existing.TryGetValue(row.Id, out var entity))
            {
                ApplyIntegration(entity, row);
            }
            else
            {
                context.IntegrationAccounts.Add(new CellIntegrationAccount
                {
                    Id = row.Id,
                    AccountId = row.AccountId,
                    Provider = row.Provider,
                    AuthMethodId = row.AuthMethodId,
                    Label = row.Label,
                    SiteOrOrg = row.SiteOrOrg,
                    AccountHandle = row.AccountHandle,
                    ScopesJson = JsonSerializer.Serialize(row.Scopes),
                    ModelsJson = row.Models.Count == 0 ? null : JsonSerializer.Serialize(row.Models),
                    ScopesProviderObserved = row.ScopesProviderObserved,
                    TokenPayload = row.TokenPayload,
                    TokenExpiresAt = row.TokenExpiresAt,
                    Transport = row.Transport,
                    MachineId = row.MachineId,
                    HealthStatus = row.HealthStatus,
                    HealthDetail = row.HealthDetail,
                    LastUsedAt = row.LastUsedAt,
                    CreatedAt = row.CreatedAt,
                    UpdatedAt = row.UpdatedAt
                });
            }
        }
        context.IntegrationAccounts.RemoveRange(existing.Values.Where(account => !keep.Contains(account.Id)));
    }

    private static void ApplyIntegration(CellIntegrationAccount entity, CellIntegrationAccountRow row)
    {
        entity.AccountId = row.AccountId;
        entity.Provider = row.Provider;
        entity.AuthMethodId = row.AuthMethodId;
        entity.Label = row.Label;
        entity.SiteOrOrg = row.SiteOrOrg;
        entity.AccountHandle = row.AccountHandle;
        // Scopes are always serialized, so an empty list is stored as an empty JSON array.
        entity.ScopesJson = JsonSerializer.Serialize(row.Scopes);
        // Models are stored as null when empty. MapIntegration reads null or blank ModelsJson back
        // as an empty list, so an empty list comes back unchanged after a save and reload.
        entity.ModelsJson = row.Models.Count == 0 ? null : JsonSerializer.Serialize(row.Models);
        entity.ScopesProviderObserved = row.ScopesProviderObserved;
        entity.TokenPayload = row.TokenPayload;
        entity.TokenExpiresAt = row.TokenExpiresAt;
        entity.Transport = row.Transport;
        entity.MachineId = row.MachineId;
        entity.HealthStatus = row.HealthStatus;
        entity.HealthDetail = row.HealthDetail;
        entity.LastUsedAt = row.LastUsedAt;
        entity.CreatedAt = row.CreatedAt;
        entity.UpdatedAt = row.UpdatedAt;
    }

    /// <summary>
    /// Writes account settings for each entry in the dictionary. Accounts not present are neither
    /// read nor changed, so dropping an account from the dictionary keeps its stored settings.
    /// Nothing is inserted here: each account row has to exist already.
    /// </summary>
    private static void SyncAccountDefaults(CellDbContext context, Dictionary<string, CellAccountDefaultsRow> defaults)
    {
        foreach (var (accountId, row) in defaults)
        {
            // Find returns an already tracked entity if there is one, and otherwise queries by
            // primary key.
            var account = context.Accounts.Find(accountId);
            // A missing account aborts Save with InvalidOperationException before SaveChanges
            // runs, so changes tracked so far in this context are not written. Position shifts
            // already executed by SyncIntegrationPreferences for earlier accounts in the loop
            // remain in the database.
            if (account is null)
                throw new InvalidOperationException($"account_not_found: '{accountId}' must be created by Auth V3 before account data is written.");

            // Preferences and auto-models are rewritten first, and then the account's scalar
            // fields are overwritten from the row.
            SyncIntegrationPreferences(context, accountId, row);
            account.CodeOnboardingVersion = row.CodeOnboardingVersion;
            account.DefaultProjectId = row.ProjectId;
            account.DefaultWorkspaceId = row.WorkspaceId;
            account.DefaultSessionId = row.SessionId;
            account.DefaultModel = row.Model;
            account.DefaultReasoningEffort = row.ReasoningEffort;
            account.SystemPromptMode = row.SystemPromptMode;
            account.SystemPrompt = row.SystemPrompt;
            account.RulesMd = row.RulesMd;
            account.ProviderFallbackEnabled = row.ProviderFallbackEnabled;
            account.AutoRouterConfig = row.AutoRouterConfig;
            account.MemoryProvider = row.MemoryProvider;
            account.Mem0IntegrationAccountId = row.Mem0IntegrationAccountId;
        }
    }

    /// <summary>
    /// Brings an account's ordered preference list and auto-model map in line with the row.
    /// Preferences are matched by integration id and renumbered 0..n-1 in the desired order.
    /// Auto-models are upserted, and any not in the row are removed.
    /// </summary>
    private static void SyncIntegrationPreferences(CellDbContext context, string accountId, CellAccountDefaultsRow row)
    {
        // Blank ids are dropped, and a duplicate keeps its first position. Example: [b, "", a, b]
        // becomes [b, a].
        var desiredPreferences = row.IntegrationAccountPreference
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Runs immediately as SQL rather than at SaveChanges and adds 1,000,000 to every stored
        // position of this account. The loop below then assigns positions from 0. As long as the
        // stored positions were below that offset, no new value equals a position still held by
        // another row of the account while the rows are updated.
        context.IntegrationPreferences
            .Where(preference => preference.AccountId == accountId)
            .ExecuteUpdate(setters => setters.SetProperty(
                preference => preference.Position,
                preference => preference.Position + 1_000_000));

        // Queried after the shift, so the tracked entities carry the shifted positions now in the
        // database, and the change tracker sees the reassignment below as a change from those
        // values.
        var existingPreferences = context.IntegrationPreferences
            .Where(preference => preference.AccountId == accountId)
            .ToDictionary(preference => preference.IntegrationAccountId, StringComparer.Ordinal);
        var keepPreferences = desiredPreferences.ToHashSet(StringComparer.Ordinal);
        // Preference rows for integrations no longer listed are deleted.
        foreach (var preference in existingPreferences.Values.Where(preference => !keepPreferences.Contains(preference.IntegrationAccountId)))
            context.IntegrationPreferences.Remove(preference);

        // Example: stored a at 0 and b at 1, desired [b, a]. After the shift they hold 1000000 and
        // 1000001; then b is set to 0 and a to 1. A newly listed integration gets a new row at its
        // index.
        for (var position = 0; position < desiredPreferences.Count; position++)
        {
            var integrationAccountId = desiredPreferences[position];
            if (!existingPreferences.TryGetValue(integrationAccountId, out var preference))
            {
                preference = new CellIntegrationPreference
                {
                    AccountId = accountId,
                    IntegrationAccountId = integrationAccountId
                };
                context.IntegrationPreferences.Add(preference);
            }
            preference.Position = position;
        }

        // Entries with a blank key or a blank model are dropped, and models are trimmed. A blank
        // model therefore removes that integration's auto-model row instead of storing an empty
        // value. Example: {x: " m1 ", y: " "} keeps only x → "m1".
        var normalizedModels = row.IntegrationAutoModels
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            .ToDictionary(pair => pair.Key, pair => pair.Value.Trim(), StringComparer.Ordinal);
        // Loaded with tracking so the model assignment below updates existing rows in place.
        var existingModels = context.IntegrationAutoModels
            .Where(selection => selection.AccountId == accountId)
            .ToDictionary(selection => selection.IntegrationAccountId, StringComparer.Ordinal);
        foreach (var selection in existingModels.Values.Where(selection => !normalizedModels.ContainsKey(selection.IntegrationAccountId)))
            context.IntegrationAutoModels.Remove(selection);
        foreach (var (integrationAccountId, model) in normalizedModels)
        {
            if (!existingModels.TryGetValue(integrationAccountId, out var selection))
            {
                selection = new CellIntegrationAutoModel
                {
                    AccountId = accountId,
                    IntegrationAccountId = integrationAccountId
                };
                context.IntegrationAutoModels.Add(selection);
            }
            selection.Model = model;
        }
    }

    // ---------------- Mapping helpers ----------------
    private static CellProjectRow MapProject(CellProject project) => new()
    {
        Id = project.Id,
        AccountId = project.AccountId,
        Title = project.Title,
        Description = project.Description,
        RepositoryUrl = project.RepositoryUrl,
        RepositoryDefaultBranch = project.RepositoryDefaultBranch,
        GitConnectionId = project.GitConnectionId,
        ProjectIntelligenceEnabled = project.ProjectIntelligenceEnabled,
        DefaultModel = project.DefaultModel,
        DefaultReasoningEffort = project.DefaultReasoningEffort,
        DefaultPermissionMode = project.DefaultPermissionMode,
        McpDefaultsJson = project.McpDefaultsJson,
        RulesMd = project.RulesMd,
        SystemPromptMode = project.SystemPromptMode,
        SystemPrompt = project.SystemPrompt,
        MemoryRoot = project.MemoryRoot,
        Origin = project.Origin,
        ImportSourceKey = project.ImportSourceKey,
        ImportMetadataJson = project.ImportMetadataJson,
        CreatedAt = project.CreatedAt,
        UpdatedAt = project.UpdatedAt
    };

    /// <summary>
    /// Each mapping helper copies entity fields one-to-one onto a detached row object. Each row
    /// shape has to carry every column its Sync helper writes back; otherwise a load followed by a
    /// save would overwrite that column with the row's default.
    /// </summary>
    private static CellWorkspaceRow MapWorkspace(CellWorkspace workspace) => new()
    {
        Id = workspace.Id,
        AccountId = workspace.AccountId,
        ProjectId = workspace.ProjectId,
        Title = workspace.Title,
        Cwd = workspace.Cwd,
        ExecutionEnvironmentId = workspace.ExecutionEnvironmentId,
        DefaultModel = workspace.DefaultModel,
        DefaultReasoningEffort = workspace.DefaultReasoningEffort,
        DefaultPermissionMode = workspace.DefaultPermissionMode,
        MemoryRoot = workspace.MemoryRoot,
        State = workspace.State,
        SyncRevision = workspace.SyncRevision,
        LastCheckpointId = workspace.LastCheckpointId,
        LastSyncedAt = workspace.LastSyncedAt,
        LastError = workspace.LastError,
        CreatedAt = workspace.CreatedAt,
        UpdatedAt = workspace.UpdatedAt
    };

    /// <summary>
    /// Reads Active as stored; the rule that archived sessions are inactive is applied only when
    /// writing.
    /// </summary>
    private static CellSessionRow MapSession(CellSession session) => new()
    {
        Id = session.Id,
        AccountId = session.AccountId,
        Tag = session.Tag,
        Metadata = session.Metadata,
        MetadataVersion = session.MetadataVersion,
        AgentState = session.AgentState,
        AgentStateVersion = session.AgentStateVersion,
        DataEncryptionKey = session.DataEncryptionKey,
        Seq = session.Seq,
        Active = session.Active,
        Archived = session.Archived,
        Attention = session.Attention,
        WorkspaceId = session.WorkspaceId,
        ProjectId = session.ProjectId,
        ExecutionEnvironmentId = session.ExecutionEnvironmentId,
        ParentSessionId = session.ParentSessionId,
        CreatedByAgentId = session.CreatedByAgentId,
        SpawnReason = session.SpawnReason,
        Kind = session.Kind,
        SessionPurpose = session.SessionPurpose,
        CreatedAt = session.CreatedAt,
        UpdatedAt = session.UpdatedAt,
        LastActiveAt = session.LastActiveAt,
        LastMessageAt = session.LastMessageAt
    };

    /// <summary>
    /// Shared by Load, the paged and latest-message queries and AppendSessionMessages, so all of
    /// them return the same row shape, with content still in ciphertext form.
    /// </summary>
    private static CellMessageRow MapMessage(CellSessionMessage message) => new()
    {
        Id = message.Id,
        AccountId = message.AccountId,
        SessionId = message.SessionId,
        Seq = message.Seq,
        LocalId = message.LocalId,
        ContentType = message.ContentType,
        ContentCiphertext = message.ContentCiphertext,
        CreatedAt = message.CreatedAt,
        UpdatedAt = message.UpdatedAt
    };

    private static CellKvRow MapKv(CellUserKv entry) => new()
    {
        AccountId = entry.AccountId,
        Key = entry.Key,
        Value = entry.Value,
        Version = entry.Version
    };

    /// <summary>
    /// Deserializes the JSON list columns written by SyncIntegrations. A JSON null in either column
    /// yields an empty list, while malformed JSON throws JsonException and fails the whole section
    /// load.
    /// </summary>
    private static CellIntegrationAccountRow MapIntegration(CellIntegrationAccount account) => new()
    {
        Id = account.Id,
        AccountId = account.AccountId,
        Provider = account.Provider,
        AuthMethodId = account.AuthMethodId,
        Label = account.Label,
        SiteOrOrg = account.SiteOrOrg,
        AccountHandle = account.AccountHandle,
        Scopes = JsonSerializer.Deserialize<List<string>>(account.ScopesJson, JsonOptions) ?? new List<string>(),
        Models = string.IsNullOrWhiteSpace(account.ModelsJson)
            ? new List<string>()
            : JsonSerializer.Deserialize<List<string>>(account.ModelsJson, JsonOptions) ?? new List<string>(),
        ScopesProviderObserved = account.ScopesProviderObserved,
        TokenPayload = account.TokenPayload,
        TokenExpiresAt = account.TokenExpiresAt,
        Transport = account.Transport,
        MachineId = account.MachineId,
        HealthStatus = account.HealthStatus,
        HealthDetail = account.HealthDetail,
        LastUsedAt = account.LastUsedAt,
        CreatedAt = account.CreatedAt,
        UpdatedAt = account.UpdatedAt
    };

    /// <summary>
    /// A single options instance shared by all MapIntegration calls. The Sync helpers serialize
    /// with the serializer defaults instead.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
}
