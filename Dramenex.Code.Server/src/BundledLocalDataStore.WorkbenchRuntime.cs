/*
 * Stores workbench queue registrations and workbench recovery intents as JSON values in the
 * per-account key-value rows of a loaded data snapshot. A recovery intent moves from prepared to
 * dispatching to completed, and can go back from dispatching to prepared or be removed while still
 * prepared. Each public recovery method takes `_gate`, loads the snapshot, reads and checks the
 * stored row, and checks the intent's project, workspace, session and session policy again. It
 * then writes the new state, saves, and calls `NotifyEntityChanged` for the session. Before it
 * claims, resets or discards an intent, it scans the session's messages for the intent's initial
 * local id and refuses the step once that message exists; completion instead requires that message
 * at the receipt's sequence number.
 */
namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    /// <summary>
    /// Looks up the row by exact ordinal account id and key, taking the first match. It returns
    /// null both when no row exists and when `ReadWorkbenchQueueRow` rejects the row.
    /// </summary>
    private static WorkbenchQueueRegistration? ReadWorkbenchQueue(
        Dramenex.Cell.Db.Snapshot.CellDataSnapshot db,
        string accountId,
        string projectId)
    {
        var key = WorkbenchQueueKey(projectId);
        var row = db.KvEntries.FirstOrDefault(item =>
            string.Equals(item.AccountId, accountId, StringComparison.Ordinal)
            && string.Equals(item.Key, key, StringComparison.Ordinal));
        return row is null ? null : ReadWorkbenchQueueRow(row.AccountId, row.Key, row.Value);
    }

    /// <summary>
    /// Returns null rather than throwing when a row is malformed or disagrees with its own key, so
    /// callers see such a row as missing. Only `JsonException` is caught here; any other exception
    /// from deserialization propagates.
    /// </summary>
    private static WorkbenchQueueRegistration? ReadWorkbenchQueueRow(string rowAccountId, string key, string value)
    {
        try
        {
            var registration = System.Text.Json.JsonSerializer.Deserialize<WorkbenchQueueRegistration>(value, JsonOptions);
            // The project id comes from the key, not only from the JSON. A key of the queue prefix
            // followed by "p1" yields "p1", and the stored `ProjectId` must equal it. A key
            // without the prefix yields an empty id, and the row is then rejected.
            var projectId = key.StartsWith(WorkbenchQueueKvPrefix, StringComparison.Ordinal)
                ? key[WorkbenchQueueKvPrefix.Length..]
                : string.Empty;
            // The row's account must match the registration's account and the caller's account.
            // The registration also needs a non-blank workspace, a revision of at least 1, and a
            // status of running or paused.
            if (registration is null
                || string.IsNullOrWhiteSpace(projectId)
                || !string.Equals(registration.AccountId, rowAccountId, StringComparison.Ordinal)
                || !string.Equals(registration.ProjectId, projectId, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(registration.WorkspaceId)
                || registration.Revision < 1
                || registration.Status is not (WorkbenchQueueRunning or WorkbenchQueuePaused)
                || registration.Caller is null
                || !string.Equals(registration.Caller.AccountId, rowAccountId, StringComparison.Ordinal))
                return null;
            return registration;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Inserts or updates the queue row for the registration's account and project. It does not
    /// validate the registration and does not save, so the caller must call `Save` afterwards.
    /// </summary>
    private static void WriteWorkbenchQueue(Dramenex.Cell.Db.Snapshot.CellDataSnapshot db, WorkbenchQueueRegistration registration)
    {
        var key = WorkbenchQueueKey(registration.ProjectId);
        var row = db.KvEntries.FirstOrDefault(item =>
            string.Equals(item.AccountId, registration.AccountId, StringComparison.Ordinal)
            && string.Equals(item.Key, key, StringComparison.Ordinal));
        if (row is null)
        {
            // A new row starts at version 0.
            row = new Dramenex.Cell.Db.Snapshot.CellKvRow { AccountId = registration.AccountId, Key = key, Version = 0 };
            db.KvEntries.Add(row);
        }
        else
        {
            // Each rewrite adds 1 to the version. `checked` makes an overflow throw
            // `OverflowException` instead of wrapping to a negative version.
            row.Version = checked(row.Version + 1);
        }
        row.Value = System.Text.Json.JsonSerializer.Serialize(registration, JsonOptions);
    }

    /// <summary>
    /// Builds new claims from the caller's claims by positional constructor. It keeps the account,
    /// principal, product, principal kind, device, machine, application and version values, and
    /// passes an empty string array and null in the two positions that are not copied.
    /// </summary>
    private static Dramenex.Auth.DeviceAuthClaims IdentityStampsOnly(Dramenex.Auth.DeviceAuthClaims caller)
        => new(
            caller.AccountId,
            caller.PrincipalId,
            caller.Product,
            Array.Empty<string>(),
            caller.PrincipalKind,
            caller.ClientDeviceId,
            caller.MachineId,
            caller.AccountSecurityVersion,
            caller.CredentialVersion,
            caller.PolicyVersion,
            null,
            caller.ApplicationId);

    /// <summary>
    /// Binding is idempotent per account and session. The intent's shape is validated before the
    /// lock is taken, so a malformed intent throws without touching the store.
    /// </summary>
    public WorkbenchRecoveryBindResult BindWorkbenchRecoveryIntent(WorkbenchRecoveryIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        ValidateWorkbenchRecoveryIntent(intent);
        lock (_gate)
        {
            var db = Load();
            var existing = ReadWorkbenchRecovery(db, intent.AccountId, intent.SessionId);
            // A stored intent for the same session is compared by canonical JSON. Any field
            // difference throws a conflict, and an identical intent returns the stored snapshot
            // with the flag set to true.
            if (existing is not null)
            {
                if (!string.Equals(
                        CanonicalWorkbenchRecoveryIntentJson(existing.Intent),
                        CanonicalWorkbenchRecoveryIntentJson(intent),
                        StringComparison.Ordinal))
                    throw new InvalidOperationException("workbench_recovery_intent_conflict");
                // A replayed bind checks the scope without the finalized-inactive rule, so the
                // session's archived, active and metadata state is not checked here.
                ValidateWorkbenchRecoveryScope(db, existing.Intent, requireFinalizedInactive: false);
                return new WorkbenchRecoveryBindResult(ToWorkbenchRecoverySnapshot(existing), true);
            }

            // A first bind requires the session to be neither archived nor active and to carry
            // non-blank metadata. The intent's initial message must not be in the session yet.
            ValidateWorkbenchRecoveryScope(db, intent, requireFinalizedInactive: true);
            if (HasWorkbenchRecoveryInitialMessage(intent.AccountId, intent.SessionId, intent.InitialLocalId))
                throw new InvalidOperationException("workbench_recovery_initial_message_exists");
            var identity = ComputeWorkbenchRecoveryIntentIdentity(intent);
            // The new record uses schema version 1 and starts prepared with no receipt. It holds
            // its own copy of the `StepHeads` array, so later changes to the caller's list do not
            // reach it.
            var stored = new WorkbenchRecoveryStoredValue(1, CopyWorkbenchRecoveryIntent(intent), identity, WorkbenchRecoveryPrepared, null);
            WriteWorkbenchRecovery(db, stored);
            // The snapshot is saved before listeners are notified, so a listener that reloads sees
            // the new state.
            Save(db);
            NotifyEntityChanged(intent.AccountId, "session", intent.SessionId);
            return new WorkbenchRecoveryBindResult(ToWorkbenchRecoverySnapshot(stored), false);
        }
    }

    /// <summary>
    /// Blank ids return null without locking. A stored row that fails the checks in
    /// `ReadWorkbenchRecovery` throws `workbench_recovery_state_invalid` instead of returning null.
    /// </summary>
    public WorkbenchRecoverySnapshot? GetWorkbenchRecoveryIntent(string accountId, string sessionId)
    {
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(sessionId)) return null;
        lock (_gate)
        {
            var stored = ReadWorkbenchRecovery(Load(), accountId, sessionId);
            return stored is null ? null : ToWorkbenchRecoverySnapshot(stored);
        }
    }

    /// <summary>
    /// Moves a prepared intent to dispatching only when the caller presents the matching identity
    /// hash. A wrong state, a wrong identity or an existing initial message returns false. A scope
    /// mismatch or a session that is not finalized and inactive throws instead.
    /// </summary>
    public bool TryClaimWorkbenchRecoveryDispatch(string accountId, string sessionId, string intentIdentity)
    {
        if (string.IsNullOrWhiteSpace(accountId)
            || string.IsNullOrWhiteSpace(sessionId)
            || string.IsNullOrWhiteSpace(intentIdentity))
            return false;
        lock (_gate)
        {
            var db = Load();
            var stored = ReadWorkbenchRecovery(db, accountId, sessionId);
            if (stored is null
                || stored.DispatchState != WorkbenchRecoveryPrepared
                || !string.Equals(stored.IntentIdentity, intentIdentity, StringComparison.Ordinal))
                return false;
            ValidateWorkbenchRecoveryScope(db, stored.Intent, requireFinalizedInactive: true);
            if (HasWorkbenchRecoveryInitialMessage(accountId, sessionId, stored.Intent.InitialLocalId))
                return false;
            var dispatching = stored with { DispatchState = WorkbenchRecoveryDispatching };
            WriteWorkbenchRecovery(db, dispatching);
            Save(db);
            NotifyEntityChanged(accountId, "session", sessionId);
            return true;
        }
    }

    /// <summary>
    /// `receiptSeq` is limited to 1 through `int.MaxValue`, so the `(int)` cast in the message
    /// query cannot overflow. A receipt id longer than 200 characters is rejected.
    /// </summary>
    public bool CompleteWorkbenchRecovery(string accountId, string sessionId, string receiptId, long receiptSeq)
    {
        if (string.IsNullOrWhiteSpace(accountId)
            || string.IsNullOrWhiteSpace(sessionId)
            || string.IsNullOrWhiteSpace(receiptId)
            || receiptId.Length > 200
            || receiptSeq is < 1 or > int.MaxValue)
            return false;
        lock (_gate)
        {
            var db = Load();
            var current = ReadWorkbenchRecovery(db, accountId, sessionId);
            if (current is null) return false;
            // Scope is checked without the finalized-inactive rule, since completion follows
            // dispatch.
            ValidateWorkbenchRecoveryScope(db, current.Intent, requireFinalizedInactive: false);
            // A repeated completion is idempotent: it returns true only for the same receipt id
            // and sequence that are already stored, and false for any other receipt.
            if (current.DispatchState == WorkbenchRecoveryCompleted)
                return string.Equals(current.ReceiptId, receiptId, StringComparison.Ordinal) && current.ReceiptSeq == receiptSeq;
            if (current.DispatchState != WorkbenchRecoveryDispatching) return false;
            // Fetches the single message after offset `receiptSeq - 1`. For a receipt seq of 5
            // this queries offset 4 with limit 1. The row must have Seq 5, the receipt id, and the
            // intent's initial local id, or completion returns false and the state stays
            // dispatching.
            var message = _snapshotStore.QueryMessages(accountId, sessionId, (int)receiptSeq - 1, 1)
                .FirstOrDefault(row => row.Seq == receiptSeq
                    && row.Id == receiptId
                    && row.LocalId == current.Intent.InitialLocalId);
            if (message is null) return false;
            var completed = current with
            {
                DispatchState = WorkbenchRecoveryCompleted,
                ReceiptId = receiptId,
                ReceiptSeq = receiptSeq,
            };
            WriteWorkbenchRecovery(db, completed);
            Save(db);
            NotifyEntityChanged(accountId, "session", sessionId);
            return true;
        }
    }

    /// <summary>
    /// Moves a dispatching intent back to prepared and clears any receipt fields. This succeeds
    /// only while the initial message is still absent from the session, which keeps the receipt
    /// rule in `ReadWorkbenchRecovery` true.
    /// </summary>
    public bool ResetWorkbenchRecoveryBeforeEffect(string accountId, string sessionId, string intentIdentity)
    {
        if (string.IsNullOrWhiteSpace(accountId)
            || string.IsNullOrWhiteSpace(sessionId)
            || string.IsNullOrWhiteSpace(intentIdentity))
            return false;
        lock (_gate)
        {
            var db = Load();
            var current = ReadWorkbenchRecovery(db, accountId, sessionId);
            if (current is null
                || current.DispatchState != WorkbenchRecoveryDispatching
                || !string.Equals(current.IntentIdentity, intentIdentity, StringComparison.Ordinal))
                return false;
            ValidateWorkbenchRecoveryScope(db, current.Intent, requireFinalizedInactive: true);
            if (HasWorkbenchRecoveryInitialMessage(accountId, sessionId, current.Intent.InitialLocalId))
                return false;
            var reset = current with
            {
                DispatchState = WorkbenchRecoveryPrepared,
                ReceiptId = null,
                ReceiptSeq = null,
            };
            WriteWorkbenchRecovery(db, reset);
            Save(db);
            NotifyEntityChanged(accountId, "session", sessionId);
            return true;
        }
    }

    /// <summary>
    /// Deletes a prepared intent outright. It needs the same identity, a scope check and the
    /// absence of the initial message as the other transitions, and it cannot remove an intent that
    /// is dispatching or completed.
    /// </summary>
    public bool DiscardWorkbenchRecoveryBeforeEffect(string accountId, string sessionId, string intentIdentity)
    {
        if (string.IsNullOrWhiteSpace(accountId)
            || string.IsNullOrWhiteSpace(sessionId)
            || string.IsNullOrWhiteSpace(intentIdentity))
            return false;
        lock (_gate)
        {
            var db = Load();
            var current = ReadWorkbenchRecovery(db, accountId, sessionId);
            if (current is null
                || current.DispatchState != WorkbenchRecoveryPrepared
                || !string.Equals(current.IntentIdentity, intentIdentity, StringComparison.Ordinal))
                return false;
            ValidateWorkbenchRecoveryScope(db, current.Intent, requireFinalizedInactive: true);
            if (HasWorkbenchRecoveryInitialMessage(accountId, sessionId, current.Intent.InitialLocalId))
                return false;
            RemoveWorkbenchRecoveryIntent(db, accountId, sessionId);
            Save(db);
            NotifyEntityChanged(accountId, "session", sessionId);
            return true;
        }
    }

    /// <summary>
    /// Blank ids are ignored. `RemoveAll` deletes every row with this account and key, including
    /// duplicates. It does not save; the caller must call `Save`.
    /// </summary>
    internal static void RemoveWorkbenchRecoveryIntent(
        Dramenex.Cell.Db.Snapshot.CellDataSnapshot db,
        string accountId,
        string sessionId)
    {
        ArgumentNullException.ThrowIfNull(db);
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(sessionId)) return;
        var key = WorkbenchRecoveryKey(sessionId);
        db.KvEntries.RemoveAll(row => row.AccountId == accountId && row.Key == key);
    }

    /// <summary>
    /// Produces the lowercase hex SHA-256 of the UTF-8 canonical JSON, which is 64 characters.
    /// Intents that serialize to the same text get the same identity.
    /// </summary>
    public static string ComputeWorkbenchRecoveryIntentIdentity(WorkbenchRecoveryIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        var canonical = CanonicalWorkbenchRecoveryIntentJson(intent);
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static WorkbenchRecoveryIntent CopyWorkbenchRecoveryIntent(WorkbenchRecoveryIntent intent)
        => intent with { StepHeads = intent.StepHeads.ToArray() };

    /// <summary>
    /// Storage and hashing both use `WorkbenchRecoveryJsonOptions`. That shared setting lets
    /// `ReadWorkbenchRecovery` recompute the identity from a stored intent and get the stored
    /// value.
    /// </summary>
    private static string CanonicalWorkbenchRecoveryIntentJson(WorkbenchRecoveryIntent intent)
        => System.Text.Json.JsonSerializer.Serialize(CopyWorkbenchRecoveryIntent(intent), WorkbenchRecoveryJsonOptions);

    /// <summary>
    /// Throws `workbench_recovery_intent_invalid` on the first broken rule.
    /// `OriginalReviewedWorkRevision` may not be `long.MaxValue`, so adding 1 cannot overflow.
    /// `CurrentWorkRevision` must be exactly one higher, for example 7 and 8. `MaxAgents` must be 1
    /// to 8. The initial local id must equal the one derived from the work item and the original
    /// revision. Step ids must be valid and must not repeat under ordinal comparison.
    /// </summary>
    private static void ValidateWorkbenchRecoveryIntent(WorkbenchRecoveryIntent intent)
    {
        if (!IsValidIntentId(intent.AccountId)
            || !IsValidIntentId(intent.ProjectId)
            || !IsValidIntentId(intent.WorkspaceId)
            || !IsValidIntentId(intent.ExecutionEnvironmentId)
            || !IsValidIntentId(intent.SessionId)
            || !IsValidIntentId(intent.WorkItemId)
            || intent.OriginalReviewedWorkRevision is < 1 or long.MaxValue
            || intent.CurrentWorkRevision != intent.OriginalReviewedWorkRevision + 1
            || intent.PlanRevision < 1
            || intent.MaxAgents is < 1 or > 8
            || !string.Equals(
                intent.InitialLocalId,
                Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceWorkbenchInitialMessage.CreateLocalId(intent.WorkItemId, intent.OriginalReviewedWorkRevision),
                StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(intent.Prompt)
            || intent.Prompt.Length > WorkbenchRecoveryMaxPromptLength
            || string.IsNullOrWhiteSpace(intent.ScopeDigest)
            || intent.ScopeDigest.Length > 256
            || intent.ScopeDigest.Any(char.IsWhiteSpace)
            || intent.StepHeads is null
            || intent.StepHeads.Count > WorkbenchRecoveryMaxStepHeads
            || intent.StepHeads.Any(step => step is null || !IsValidIntentId(step.StepId) || step.Revision < 1)
            || intent.StepHeads.Select(step => step.StepId).Distinct(StringComparer.Ordinal).Count() != intent.StepHeads.Count
            || string.IsNullOrWhiteSpace(intent.LaunchSettingsJson)
            || intent.LaunchSettingsJson.Length > WorkbenchRecoveryMaxLaunchSettingsLength)
            throw new InvalidOperationException("workbench_recovery_intent_invalid");
        // The launch settings must parse as a JSON object and must equal, character for character,
        // the result of serializing their parsed root. Text that carries extra whitespace
        // therefore fails.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(intent.LaunchSettingsJson);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                || !string.Equals(
                    System.Text.Json.JsonSerializer.Serialize(document.RootElement),
                    intent.LaunchSettingsJson,
                    StringComparison.Ordinal))
                throw new InvalidOperationException("workbench_recovery_launch_settings_invalid");
        }
        catch (System.Text.Json.JsonException)
        {
            throw new InvalidOperationException("workbench_recovery_launch_settings_invalid");
        }
    }

    /// <summary>
    /// Throws unless the intent still matches live data. The project must have project intelligence
    /// enabled. The workspace must be ready in the same project and environment. The session must
    /// be a "code" session with no purpose and the active launch tag. The session policy must agree
    /// on account, project, workspace, session, work item, plan revision and max agents.
    /// </summary>
    private static Dramenex.Cell.Db.Snapshot.CellSessionRow ValidateWorkbenchRecoveryScope(
        Dramenex.Cell.Db.Snapshot.CellDataSnapshot db,
        WorkbenchRecoveryIntent intent,
        bool requireFinalizedInactive)
    {
        var project = db.Projects.FirstOrDefault(row => row.AccountId == intent.AccountId && row.Id == intent.ProjectId);
        var workspace = db.Workspaces.FirstOrDefault(row => row.AccountId == intent.AccountId && row.Id == intent.WorkspaceId);
        var session = db.Sessions.FirstOrDefault(row => row.AccountId == intent.AccountId && row.Id == intent.SessionId);
        // For project "p1" and work item "w1" this is the JSON array text
        // ["pi-workbench-launch","p1","w1"]. The session tag must equal that text after the
        // operation-tag prefix, followed by the dispatching state value.
        var requiredTag = System.Text.Json.JsonSerializer.Serialize(new[]
        {
            "pi-workbench-launch",
            intent.ProjectId,
            intent.WorkItemId,
        });
        var activeTag = WorkflowSessionOperationTagPrefixFor(requiredTag) + WorkbenchRecoveryDispatching;
        var policy = db.KvEntries.FirstOrDefault(row =>
            row.AccountId == intent.AccountId
            && row.Key == WorkbenchSessionPolicyStorageKey(intent.SessionId));
        WorkbenchSessionPolicy? policyValue = null;
        // A policy row that is not valid JSON throws `workbench_recovery_policy_invalid`. A
        // missing policy row or one that deserializes to null falls through to the scope-mismatch
        // error below.
        if (policy is not null)
        {
            try
            {
                policyValue = System.Text.Json.JsonSerializer.Deserialize<WorkbenchSessionPolicy>(policy.Value, JsonOptions);
            }
            catch (System.Text.Json.JsonException)
            {
                throw new InvalidOperationException("workbench_recovery_policy_invalid");
            }
        }
        if (project?.ProjectIntelligenceEnabled != true
            || workspace is null
            || workspace.ProjectId != intent.ProjectId
            || workspace.State != "ready"
            || workspace.ExecutionEnvironmentId != intent.ExecutionEnvironmentId
            || session is null
            || session.ProjectId != intent.ProjectId
            || session.WorkspaceId != intent.WorkspaceId
            || session.ExecutionEnvironmentId != intent.ExecutionEnvironmentId
            || session.Kind != "code"
            || session.SessionPurpose is not null
            || session.Tag != activeTag
            || policyValue is null
            || policyValue.AccountId != intent.AccountId
            || policyValue.ProjectId != intent.ProjectId
            || policyValue.WorkspaceId != intent.WorkspaceId
            || policyValue.SessionId != intent.SessionId
            || policyValue.WorkItemId != intent.WorkItemId
            || policyValue.PlanRevision != intent.PlanRevision
            || policyValue.MaxAgents != intent.MaxAgents)
            throw new InvalidOperationException("workbench_recovery_scope_mismatch");
        // The finalized-inactive rule applies only when `requireFinalizedInactive` is true; the
        // scope checks above always run.
        if (requireFinalizedInactive && (session.Archived || session.Active || string.IsNullOrWhiteSpace(session.Metadata)))
            throw new InvalidOperationException("workbench_recovery_session_not_ready");
        return session;
    }

    /// <summary>
    /// Unlike the queue reader, this throws `workbench_recovery_state_invalid` for any corrupt row
    /// instead of treating it as missing. The only null result is a missing row.
    /// </summary>
    private static WorkbenchRecoveryStoredValue? ReadWorkbenchRecovery(
        Dramenex.Cell.Db.Snapshot.CellDataSnapshot db,
        string accountId,
        string sessionId)
    {
        var key = WorkbenchRecoveryKey(sessionId);
        var row = db.KvEntries.FirstOrDefault(item => item.AccountId == accountId && item.Key == key);
        if (row is null) return null;
        WorkbenchRecoveryStoredValue? stored;
        try
        {
            stored = System.Text.Json.JsonSerializer.Deserialize<WorkbenchRecoveryStoredValue>(row.Value, WorkbenchRecoveryJsonOptions);
        }
        catch (System.Text.Json.JsonException)
        {
            throw new InvalidOperationException("workbench_recovery_state_invalid");
        }
        if (stored is null
            || stored.SchemaVersion != 1
            || stored.Intent is null
            || stored.Intent.AccountId != accountId
            || stored.Intent.SessionId != sessionId
            || stored.DispatchState is not (WorkbenchRecoveryPrepared or WorkbenchRecoveryDispatching or WorkbenchRecoveryCompleted))
            throw new InvalidOperationException("workbench_recovery_state_invalid");
        // Intent rule failures, including bad launch settings, are reported as
        // `workbench_recovery_state_invalid`, because here they describe stored data rather than
        // caller input.
        try { ValidateWorkbenchRecoveryIntent(stored.Intent); }
        catch (InvalidOperationException) { throw new InvalidOperationException("workbench_recovery_state_invalid"); }
        // A stored identity that does not match the hash of the stored intent is rejected.
        if (!string.Equals(stored.IntentIdentity, ComputeWorkbenchRecoveryIntentIdentity(stored.Intent), StringComparison.Ordinal))
            throw new InvalidOperationException("workbench_recovery_state_invalid");
        var completed = stored.DispatchState == WorkbenchRecoveryCompleted;
        // A completed state requires a non-blank receipt id and a receipt seq above 0, and any
        // other state requires both fields to be null. For example, completed with seq 0 fails the
        // first test, and prepared with seq 3 fails the second.
        if (completed != (!string.IsNullOrWhiteSpace(stored.ReceiptId) && stored.ReceiptSeq is > 0)
            || (!completed && (stored.ReceiptId is not null || stored.ReceiptSeq is not null)))
            throw new InvalidOperationException("workbench_recovery_state_invalid");
        return stored;
    }

    /// <summary>
    /// Inserts or updates the recovery row keyed by the intent's account and session. A new row
    /// starts at version 0 and a rewrite increments the version with `checked`. It does not save.
    /// </summary>
    private static void WriteWorkbenchRecovery(Dramenex.Cell.Db.Snapshot.CellDataSnapshot db, WorkbenchRecoveryStoredValue stored)
    {
        var key = WorkbenchRecoveryKey(stored.Intent.SessionId);
        var row = db.KvEntries.FirstOrDefault(item => item.AccountId == stored.Intent.AccountId && item.Key == key);
        if (row is null)
        {
            db.KvEntries.Add(new Dramenex.Cell.Db.Snapshot.CellKvRow
            {
                AccountId = stored.Intent.AccountId,
                Key = key,
                Value = System.Text.Json.JsonSerializer.Serialize(stored, WorkbenchRecoveryJsonOptions),
                Version = 0,
            });
            return;
        }
        row.Version = checked(row.Version + 1);
        row.Value = System.Text.Json.JsonSerializer.Serialize(stored, WorkbenchRecoveryJsonOptions);
    }

    /// <summary>
    /// The snapshot gets its own `StepHeads` array, so callers cannot change the stored intent
    /// through it.
    /// </summary>
    private static WorkbenchRecoverySnapshot ToWorkbenchRecoverySnapshot(WorkbenchRecoveryStoredValue stored)
        => new(CopyWorkbenchRecoveryIntent(stored.Intent), stored.IntentIdentity, stored.DispatchState, stored.ReceiptId, stored.ReceiptSeq);

    private static string WorkbenchRecoveryKey(string sessionId) => WorkbenchRecoveryKvPrefix + sessionId;

    /// <summary>
    /// Pages through the session's messages 256 at a time, using the last returned seq as the next
    /// offset. For example, a full page ending at seq 300 leads to a query from offset 300.
    /// </summary>
    private bool HasWorkbenchRecoveryInitialMessage(string accountId, string sessionId, string initialLocalId)
    {
        var offset = 0;
        while (true)
        {
            var messages = _snapshotStore.QueryMessages(accountId, sessionId, offset, 256);
            if (messages.Any(message => string.Equals(message.LocalId, initialLocalId, StringComparison.Ordinal)))
                return true;
            // A page shorter than 256 is the last one, so the local id is absent.
            if (messages.Count < 256) return false;
            var lastSeq = messages[^1].Seq;
            // If the seq does not move past the offset, the method throws rather than loop on the
            // same page.
            if (lastSeq <= offset) throw new InvalidOperationException("workbench_recovery_message_cursor_invalid");
            // A last seq of `int.MaxValue` leaves no higher offset to query, so the scan ends with
            // false.
            if (lastSeq == int.MaxValue) return false;
            offset = lastSeq;
        }
    }
    internal static string WorkbenchSessionPolicyStorageKey(string sessionId)
        => WorkbenchSessionPolicyPrefix + sessionId;

    /// <summary>
    /// On a first admission this binds the requested policy and returns it. On a replayed admission
    /// a stored policy must already exist and match on project, workspace and work item. The stored
    /// policy is then returned, so any other differing fields come from the stored copy, not the
    /// request.
    /// </summary>
    public WorkbenchSessionPolicy BindWorkbenchSessionPolicyForAdmission(
        WorkbenchSessionPolicy requested,
        bool replayed)
    {
        if (!replayed)
        {
            BindWorkbenchSessionPolicy(requested);
            return requested;
        }

        var existing = GetWorkbenchSessionPolicy(requested.AccountId, requested.SessionId)
            ?? throw new InvalidOperationException("workbench_session_policy_required");
        if (existing.ProjectId != requested.ProjectId
            || existing.WorkspaceId != requested.WorkspaceId
            || existing.WorkItemId != requested.WorkItemId)
            throw new InvalidOperationException("workbench_session_policy_scope_mismatch");
        return existing;
    }

    /// <summary>
    /// The policy held in this store is returned first. Otherwise, a durable execution grant for
    /// the account and session with a non-empty work item means a policy should exist, and the
    /// method throws. With no such grant the result is null.
    /// </summary>
    public async System.Threading.Tasks.Task<WorkbenchSessionPolicy?>
        ResolveWorkbenchResumePolicyAsync(
            Microsoft.EntityFrameworkCore.IDbContextFactory<Dramenex.Cell.Db.CellDbContext> contextFactory,
            string accountId,
            string sessionId,
            System.Threading.CancellationToken cancellationToken)
    {
        var exact = GetWorkbenchSessionPolicy(accountId, sessionId);
        if (exact is not null) return exact;

        // The context is created per call and disposed by `await using`, and the `AsNoTracking`
        // query does not track the grant rows.
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var durablePolicyExists = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AnyAsync(
            Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(context.ProjectIntelligenceSessionExecutionGrants),
            grant => grant.AccountId == accountId
                && grant.SessionId == sessionId
                && grant.WorkItemId != "",
            cancellationToken).ConfigureAwait(false);
        if (durablePolicyExists) throw new InvalidOperationException("workbench_session_policy_required");
        return null;
    }
}
