/*
 * Serves account-scoped state from the bundled local store: a one-shot bootstrap snapshot,
 * patchable account defaults, a versioned key-value store, and per-session queued messages kept as
 * rows in that same key-value list. Every public method holds _gate for its whole body and works
 * on the database object returned by Load. Writers change that object, call Save, and only then
 * raise EntityChanged notifications. Because the notifications are raised inside the lock,
 * subscribers run while _gate is still held.
 */
using System.Text.Json;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.Roaming;

namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    /// <summary>
    /// Builds an anonymous snapshot of everything the account can see. Machine-system projects are
    /// hidden, and so are the workspaces that point at them. When the account has no stored
    /// defaults row, a fresh CellAccountDefaultsRow is used for the reply but is not added to db.
    /// Omitted always reports zero sessions. Machines is passed through unchanged, or becomes an
    /// empty array when null.
    /// </summary>
    public object GetAccountBootstrap(
        string accountId,
        IReadOnlyList<object>? machines = null,
        int authSchema = 2,
        string? accountDisplayName = null)
    {
        lock (_gate)
        {
            var db = Load();
            // Per-project session counts feed ToProjectDto; a project with no entry gets the
            // dictionary's default value through GetValueOrDefault.
            var counts = CountSessionsByProject(db, accountId);
            var hiddenProjectIds = db.Projects
                .Where(project => string.Equals(project.AccountId, accountId, StringComparison.Ordinal) && IsMachineSystemProject(project))
                .Select(project => project.Id)
                .ToHashSet(StringComparer.Ordinal);
            var defaults = db.AccountDefaults.TryGetValue(accountId, out var row) ? row : new CellAccountDefaultsRow();
            // Sessions are listed newest UpdatedAt first. EnqueueMessage bumps UpdatedAt, so a
            // session with freshly queued input moves to the top.
            var sessions = db.Sessions
                .Where(session => string.Equals(session.AccountId, accountId, StringComparison.Ordinal))
                .Where(IsUserVisibleSession)
                .OrderByDescending(session => session.UpdatedAt)
                .ToArray();
            // Preview tails are fetched once for the filtered sessions, and each session then
            // picks its own tail by id.
            var previewTails = QuerySessionPreviewTails(accountId, sessions);
            // One timestamp feeds ServerTime, Revision, Omitted.AsOf, SyncCursor.Since and
            // GeneratedAt, so they all agree; for account "acct" at 12345 ms the Revision is
            // "acct:12345".
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return new
            {
                AuthSchema = authSchema,
                AccountId = accountId,
                Account = new { Id = accountId, DisplayName = string.IsNullOrWhiteSpace(accountDisplayName) ? accountId : accountDisplayName },
                ServerTime = now,
                Revision = $"{accountId}:{now}",
                Projects = db.Projects.Where(project => string.Equals(project.AccountId, accountId, StringComparison.Ordinal))
                    .Where(project => !hiddenProjectIds.Contains(project.Id))
                    .Select(project => ToProjectDto(project, counts.GetValueOrDefault(project.Id)))
                    .ToArray(),
                Workspaces = db.Workspaces.Where(workspace => string.Equals(workspace.AccountId, accountId, StringComparison.Ordinal))
                    .Where(workspace => !hiddenProjectIds.Contains(workspace.ProjectId))
                    .Select(workspace => ToWorkspaceDto(db, workspace))
                    .ToArray(),
                Sessions = sessions.Select(session => ToSessionListDto(db, session, previewTails.GetValueOrDefault(session.Id))).ToArray(),
                Machines = machines ?? Array.Empty<object>(),
                IntegrationAccounts = db.IntegrationAccounts
                    .Where(integration => string.Equals(integration.AccountId, accountId, StringComparison.Ordinal))
                    .Select(ToIntegrationAccountDto)
                    .ToArray(),
                Defaults = ToAccountDefaultsDto(defaults, ReadMessageSendMode(db, accountId)),
                Omitted = new { Sessions = 0, AsOf = now },
                SyncCursor = new { Since = now },
                GeneratedAt = now
            };
        }
    }

    /// <summary>
    /// Returns null both when the account has no defaults row and when the row holds no model.
    /// </summary>
    public string? GetAccountDefaultModel(string accountId)
    {
        lock (_gate)
        {
            var db = Load();
            return db.AccountDefaults.TryGetValue(accountId, out var row) ? row.Model : null;
        }
    }

    public bool IsProviderFallbackEnabled(string accountId)
    {
        lock (_gate)
        {
            var db = Load();
            // With no stored row this returns true, so fallback stays on until a saved row turns
            // it off.
            return !db.AccountDefaults.TryGetValue(accountId, out var row) || row.ProviderFallbackEnabled;
        }
    }

    /// <summary>
    /// Works as a patch: each field is written only when its matching Provided flag is set, and
    /// every other stored value is kept. A missing row is created and registered before any field
    /// is applied.
    /// </summary>
    public object PutAccountDefaults(string accountId, PutAccountDefaultsInput input)
    {
        lock (_gate)
        {
            var db = Load();
            if (!db.AccountDefaults.TryGetValue(accountId, out var row))
            {
                row = new CellAccountDefaultsRow();
                db.AccountDefaults[accountId] = row;
            }

            if (input.IntegrationAccountPreferenceProvided)
            {
                // A null list clears the preference to empty. Blank ids are dropped and duplicates
                // collapse to their first position, so ["a"," ","a","b"] becomes ["a","b"].
                var normalized = (input.IntegrationAccountPreference ?? Array.Empty<string>())
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                row.IntegrationAccountPreference = normalized;
            }
            if (input.IntegrationAutoModelsProvided)
            {
                // The map is replaced as a whole, not merged. Pairs with a blank key or value are
                // dropped, and values are trimmed but keys are not, so {"x":" m1 ","y":""} becomes
                // {"x":"m1"}.
                var normalized = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var (integrationId, modelId) in input.IntegrationAutoModels ?? new Dictionary<string, string>())
                {
                    if (!string.IsNullOrWhiteSpace(integrationId) && !string.IsNullOrWhiteSpace(modelId))
                    {
                        normalized[integrationId] = modelId.Trim();
                    }
                }
                row.IntegrationAutoModels = normalized;
            }
            if (input.ProjectIdProvided) row.ProjectId = input.ProjectId;
            if (input.WorkspaceIdProvided) row.WorkspaceId = input.WorkspaceId;
            if (input.SessionIdProvided) row.SessionId = input.SessionId;
            if (input.ModelProvided) row.Model = input.Model;
            if (input.ReasoningEffortProvided) row.ReasoningEffort = input.ReasoningEffort;
            if (input.SystemPromptModeProvided) row.SystemPromptMode = NormalizeSystemPromptMode(input.SystemPromptMode);
            // Null prompt text and null rules are stored as empty strings, while the id and model
            // fields above store null as given.
            if (input.SystemPromptProvided) row.SystemPrompt = input.SystemPrompt ?? string.Empty;
            if (input.RulesMdProvided) row.RulesMd = input.RulesMd ?? string.Empty;
            if (input.ProviderFallbackEnabledProvided) row.ProviderFallbackEnabled = input.ProviderFallbackEnabled;
            if (input.CodeOnboardingVersionProvided)
            {
                // The throw happens before Save, so this call persists nothing when the flag is
                // set without a value.
                row.CodeOnboardingVersion = input.CodeOnboardingVersion
                    ?? throw new ArgumentException("Code onboarding version is required when provided.");
            }
            if (input.AutoRouterConfigProvided)
            {
                // A blank or whitespace-only router config is stored as null rather than as the
                // blank text.
                row.AutoRouterConfig = string.IsNullOrWhiteSpace(input.AutoRouterConfig)
                    ? null
                    : input.AutoRouterConfig;
            }
            // The send mode lives outside the defaults row, so it is written through its own
            // helper and read back the same way when the reply is built.
            if (input.MessageSendModeProvided) WriteMessageSendMode(db, accountId, input.MessageSendMode);
            Save(db);
            NotifyEntityChanged(accountId, "account-defaults", accountId);
            return ToAccountDefaultsDto(row, ReadMessageSendMode(db, accountId));
        }
    }

    /// <summary>
    /// Takes one read of the event delegate and calls each subscriber separately. An exception from
    /// one subscriber is swallowed, so the remaining subscribers and the calling write still go
    /// ahead.
    /// </summary>
    private void NotifyEntityChanged(string accountId, string entityType, string entityId)
    {
        var handler = EntityChanged;
        if (handler == null) return;
        var mutation = new EntityMutation(accountId, entityType, entityId, null);
        foreach (var subscriber in handler.GetInvocationList().Cast<Action<EntityMutation>>())
        {
            try { subscriber(mutation); } catch { }
        }
    }

    /// <summary>
    /// Works like NotifyEntityChanged, but sends a project mutation tagged "project-intelligence"
    /// in place of a null fourth field.
    /// </summary>
    private void NotifyProjectIntelligenceChanged(string accountId, string projectId)
    {
        var handler = EntityChanged;
        if (handler == null) return;
        var mutation = new EntityMutation(accountId, "project", projectId, "project-intelligence");
        foreach (var subscriber in handler.GetInvocationList().Cast<Action<EntityMutation>>())
        {
            try { subscriber(mutation); } catch { }
        }
    }

    public CellKvRow? GetKv(string accountId, string key)
    {
        lock (_gate)
        {
            // Keys under the internal prefix are reported as absent, and the store is not loaded
            // at all.
            if (key.StartsWith(InternalKvPrefix, StringComparison.Ordinal))
            {
                return null;
            }

            var db = Load();
            return db.KvEntries.FirstOrDefault(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal) && string.Equals(entry.Key, key, StringComparison.Ordinal));
        }
    }

    public IReadOnlyList<CellKvRow> ListKv(string accountId, string? prefix, int limit)
    {
        lock (_gate)
        {
            // Results keep the storage order of KvEntries with no sorting, and internal-prefix
            // keys never appear.
            IEnumerable<CellKvRow> entries = Load().KvEntries.Where(entry =>
                string.Equals(entry.AccountId, accountId, StringComparison.Ordinal) &&
                !entry.Key.StartsWith(InternalKvPrefix, StringComparison.Ordinal));
            // A null or blank prefix means no prefix filter, so all of the account's visible keys
            // qualify.
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                entries = entries.Where(entry => entry.Key.StartsWith(prefix, StringComparison.Ordinal));
            }

            // The limit applies after filtering; a zero or negative limit yields an empty array.
            return entries.Take(limit).ToArray();
        }
    }

    /// <summary>
    /// Applies a batch of sets and deletes with optimistic versioning. If any key carries the
    /// internal prefix, the whole batch is refused before the store is loaded. If any mutation
    /// conflicts, Save is skipped, no notification is sent, and every conflict found is returned.
    /// </summary>
    public object MutateKv(string accountId, IReadOnlyList<KvMutationInput> mutations)
    {
        lock (_gate)
        {
            if (mutations.Any(mutation => mutation.Key.StartsWith(InternalKvPrefix, StringComparison.Ordinal)))
            {
                return new { Ok = false, Conflicts = new[] { new { Error = "reserved_key" } } };
            }

            var db = Load();
            var conflicts = new List<object>();
            var results = new List<object>();
            foreach (var mutation in mutations)
            {
                var existing = db.KvEntries.FirstOrDefault(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal) && string.Equals(entry.Key, mutation.Key, StringComparison.Ordinal));
                // A negative mutation version skips the check. Against a stored version 3, a
                // mutation carrying 2 conflicts, while one carrying -1 overwrites. A key that does
                // not exist yet never conflicts.
                if (existing != null && mutation.Version >= 0 && existing.Version != mutation.Version)
                {
                    conflicts.Add(new { Key = mutation.Key, Reason = "version-mismatch", Version = existing.Version, Value = existing.Value });
                    continue;
                }

                // A null value deletes the key and reports version -1, even when the key did not
                // exist.
                if (mutation.Value == null)
                {
                    if (existing != null) db.KvEntries.Remove(existing);
                    results.Add(new { Key = mutation.Key, Version = -1 });
                    continue;
                }

                // New keys start at version 0 and existing ones go up by one, so a stored version
                // 3 becomes 4.
                var version = (existing?.Version ?? -1) + 1;
                if (existing == null)
                {
                    existing = new CellKvRow { AccountId = accountId, Key = mutation.Key };
                    db.KvEntries.Add(existing);
                }
                existing.Value = mutation.Value;
                existing.Version = version;
                results.Add(new { Key = mutation.Key, Version = version });
            }

            if (conflicts.Count > 0)
            {
                return new { Ok = false, Conflicts = conflicts };
            }

            Save(db);
            // Sends one notification per distinct key, deletes included, and only after the batch
            // is saved.
            foreach (var entityId in mutations.Select(mutation => mutation.Key).Distinct(StringComparer.Ordinal))
            {
                NotifyEntityChanged(accountId, "kv", entityId);
            }
            return new { Ok = true, Results = results };
        }
    }

    /// <summary>
    /// Returns "not_found" for an unknown session and "read_only" for imported sessions. A
    /// non-blank localId that matches an item already queued returns that item, and no second row
    /// is written.
    /// </summary>
    public QueueMessageResult EnqueueMessage(string accountId, string sessionId, string? localId, string content)
    {
        lock (_gate)
        {
            var db = Load();
            var session = db.Sessions.FirstOrDefault(row => string.Equals(row.AccountId, accountId, StringComparison.Ordinal) && string.Equals(row.Id, sessionId, StringComparison.Ordinal));
            if (session == null) return new QueueMessageResult("not_found", null);
            if (string.Equals(session.Kind, "imported", StringComparison.Ordinal)) return new QueueMessageResult("read_only", null);
            var items = ReadQueuedMessages(db, accountId, sessionId);
            if (!string.IsNullOrWhiteSpace(localId))
            {
                var existing = items.FirstOrDefault(item => string.Equals(item.LocalId, localId, StringComparison.Ordinal));
                if (existing != null) return new QueueMessageResult("ok", existing);
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The new message's position is one past the highest existing position, or 1 in an
            // empty queue; positions 1, 2 and 5 give 6. The version starts at 0.
            var dto = new QueuedMessageDto(
                NewId("queue"),
                string.IsNullOrWhiteSpace(localId) ? null : localId.Trim(),
                content,
                items.Select(entry => entry.Position).DefaultIfEmpty(0).Max() + 1,
                0,
                now,
                now);
            // The message is stored as JSON in a key-value row, and the row Version mirrors the
            // message Version.
            db.KvEntries.Add(new CellKvRow
            {
                AccountId = accountId,
                Key = QueuedMessageKey(sessionId, dto.Id),
                Value = JsonSerializer.Serialize(dto, JsonOptions),
                Version = dto.Version
            });
            session.UpdatedAt = now;
            Save(db);
            NotifyEntityChanged(accountId, "message-queue", sessionId);
            return new QueueMessageResult("ok", dto);
        }
    }

    public IReadOnlyList<QueuedMessageDto>? ListQueuedMessages(string accountId, string sessionId)
    {
        lock (_gate)
        {
            var db = Load();
            // Null means the session does not exist for this account, which callers can tell apart
            // from an empty queue.
            return db.Sessions.Any(row => string.Equals(row.AccountId, accountId, StringComparison.Ordinal) && string.Equals(row.Id, sessionId, StringComparison.Ordinal))
                ? ReadQueuedMessages(db, accountId, sessionId)
                : null;
        }
    }

    /// <summary>
    /// Finds the message by its key alone, without checking that the session exists. A negative
    /// expectedVersion skips the version check. The content is replaced and the version goes up by
    /// one.
    /// </summary>
    public QueueMessageResult UpdateQueuedMessage(string accountId, string sessionId, string queueId, string content, int? position, int expectedVersion)
    {
        lock (_gate)
        {
            var db = Load();
            var key = QueuedMessageKey(sessionId, queueId);
            var row = db.KvEntries.FirstOrDefault(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal) && string.Equals(entry.Key, key, StringComparison.Ordinal));
            if (row == null) return new QueueMessageResult("not_found", null);
            var current = ParseQueuedMessage(row);
            if (current == null) return new QueueMessageResult("not_found", null);
            if (expectedVersion >= 0 && current.Version != expectedVersion) return new QueueMessageResult("version_conflict", current);

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var updated = current with { Content = content, Version = current.Version + 1, UpdatedAt = now };
            // A positive position moves the message; null, zero or a negative position only
            // rewrites its content in place.
            if (position is > 0)
            {
                // The target is removed and then reinserted at a clamped index, so a position
                // beyond the end appends it. Moving C to position 1 in A1,B2,C3 gives C,A,B.
                var items = ReadQueuedMessages(db, accountId, sessionId).Where(item => !string.Equals(item.Id, queueId, StringComparison.Ordinal)).ToList();
                items.Insert(Math.Clamp(position.Value - 1, 0, items.Count), updated);
                // Renumbers from 1. Items whose position changed get a version bump and a new
                // UpdatedAt, while unmoved items keep both. In the C,A,B example, A and B become
                // versions +1 at positions 2 and 3.
                for (var index = 0; index < items.Count; index++)
                {
                    var item = items[index];
                    var reordered = item with {
                        Position = index + 1,
                        Version = string.Equals(item.Id, queueId, StringComparison.Ordinal) ? updated.Version : item.Version + (item.Position != index + 1 ? 1 : 0),
                        UpdatedAt = item.Position == index + 1 ? item.UpdatedAt : now
                    };
                    // Each item's row is found again by its key and overwritten with the
                    // renumbered JSON, which keeps the row Version in step with the message
                    // Version.
                    var reorderedRow = db.KvEntries.First(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal) && string.Equals(entry.Key, QueuedMessageKey(sessionId, item.Id), StringComparison.Ordinal));
                    reorderedRow.Value = JsonSerializer.Serialize(reordered, JsonOptions);
                    reorderedRow.Version = reordered.Version;
                    // Keeps the returned message equal to the stored one, including its final
                    // position.
                    if (string.Equals(item.Id, queueId, StringComparison.Ordinal)) updated = reordered;
                }
            }
            else
            {
                row.Value = JsonSerializer.Serialize(updated, JsonOptions);
                row.Version = updated.Version;
            }
            Save(db);
            NotifyEntityChanged(accountId, "message-queue", sessionId);
            return new QueueMessageResult("ok", updated);
        }
    }

    /// <summary>
    /// Removes a single row and does not renumber the rest, so gaps in positions can remain. A
    /// later enqueue still takes the highest position plus one. The reply returns the deleted
    /// message.
    /// </summary>
    public QueueMessageResult DeleteQueuedMessage(string accountId, string sessionId, string queueId, int expectedVersion)
    {
        lock (_gate)
        {
            var db = Load();
            var key = QueuedMessageKey(sessionId, queueId);
            var row = db.KvEntries.FirstOrDefault(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal) && string.Equals(entry.Key, key, StringComparison.Ordinal));
            if (row == null) return new QueueMessageResult("not_found", null);
            var current = ParseQueuedMessage(row);
            if (current == null) return new QueueMessageResult("not_found", null);
            if (expectedVersion >= 0 && current.Version != expectedVersion) return new QueueMessageResult("version_conflict", current);
            db.KvEntries.Remove(row);
            Save(db);
            NotifyEntityChanged(accountId, "message-queue", sessionId);
            return new QueueMessageResult("ok", current);
        }
    }
}
