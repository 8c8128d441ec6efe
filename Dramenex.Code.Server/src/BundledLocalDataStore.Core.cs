using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db.Snapshot;

namespace Dramenex.Code.Server;

/// <summary>
/// The snapshot cycle and the shared helpers the other pieces of the store call: load and save
/// through the cell snapshot store, ids, JSON options, session rows and their DTOs, the message
/// queue and account-default keys kept in the KV table.
/// </summary>
internal sealed partial class BundledLocalDataStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly JsonSerializerOptions WorkbenchRecoveryJsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly byte[] ProviderSecretAssociatedData = Encoding.UTF8.GetBytes("dramenex-provider-secret-v1");
    /// <summary>
    /// An active session that has not been active for this long is marked inactive when the
    /// account's sessions are read.
    /// </summary>
    private static readonly TimeSpan ActiveSessionLifetime = TimeSpan.FromMinutes(30);

    private CellDataSnapshot Load() => _snapshotStore.Load();

    private void Save(CellDataSnapshot snapshot) => _snapshotStore.Save(snapshot);

    private static string NewId(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N");

    private static string RequiredExecutionEnvironment(string? executionEnvironmentId) =>
        string.IsNullOrWhiteSpace(executionEnvironmentId)
            ? throw new InvalidOperationException("execution_environment_required")
            : executionEnvironmentId.Trim();

    /// <summary>
    /// Session numbers run per account: one above the highest in use.
    /// </summary>
    private static int AllocateSeq(CellDataSnapshot db, string accountId) =>
        db.Sessions.Where(session => string.Equals(session.AccountId, accountId, StringComparison.Ordinal))
            .Select(session => session.Seq).DefaultIfEmpty(0).Max() + 1;

    private static int DeactivateStaleActiveSessions(CellDataSnapshot db, string accountId, DateTimeOffset now)
    {
        var cutoff = now.Subtract(ActiveSessionLifetime).ToUnixTimeMilliseconds();
        var changed = 0;
        foreach (var session in db.Sessions.Where(session => session.Active
                     && string.Equals(session.AccountId, accountId, StringComparison.Ordinal)
                     && session.LastActiveAt < cutoff))
        {
            session.Active = false;
            changed++;
        }
        return changed;
    }

    private static void TouchSessionCreation(CellSessionRow session)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        session.UpdatedAt = now;
        session.LastActiveAt = now;
    }

    /// <summary>
    /// An explicit kind wins; otherwise a session in a machine system project is a machine-control
    /// session and any other is a code session.
    /// </summary>
    private static string ResolveSessionKind(CellProjectRow? project, string? kind) =>
        !string.IsNullOrWhiteSpace(kind) ? kind.Trim()
        : project is not null && IsMachineSystemProject(project) ? MachineControlSessionKind
        : "code";

    private static string? NormalizeSessionPurpose(string? purpose) =>
        string.IsNullOrWhiteSpace(purpose) ? null : purpose.Trim();

    private static string? NormalizeSystemPromptMode(string? mode) =>
        BundledSpawnConfigResolver.NormalizeSystemPromptMode(mode);

    /// <summary>
    /// The last few encrypted messages of each session, oldest first, for the list preview.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<CellMessageRow>> QuerySessionPreviewTails(string accountId, IReadOnlyCollection<CellSessionRow> sessions) =>
        _snapshotStore.QueryLatestMessages(accountId, sessions.Select(session => session.Id).ToArray(), SessionPreviewEncryptedTailSize);

    private static object ToSessionCreateDto(CellDataSnapshot db, CellSessionRow session) => ToSessionDto(session, null);

    private static object ToSessionListDto(CellDataSnapshot db, CellSessionRow session, IReadOnlyList<CellMessageRow>? previewTail) =>
        ToSessionDto(session, previewTail ?? Array.Empty<CellMessageRow>());

    private static object ToSessionDto(CellSessionRow session, IReadOnlyList<CellMessageRow>? previewTail) => new
    {
        id = session.Id,
        tag = session.Tag,
        seq = session.Seq,
        metadata = session.Metadata,
        metadataVersion = session.MetadataVersion,
        agentState = session.AgentState,
        agentStateVersion = session.AgentStateVersion,
        dataEncryptionKey = session.DataEncryptionKey,
        active = session.Active,
        archived = session.Archived,
        attention = session.Attention,
        workspaceId = session.WorkspaceId,
        projectId = session.ProjectId,
        executionEnvironmentId = session.ExecutionEnvironmentId,
        parentSessionId = session.ParentSessionId,
        createdByAgentId = session.CreatedByAgentId,
        spawnReason = session.SpawnReason,
        kind = session.Kind,
        sessionPurpose = session.SessionPurpose,
        createdAt = session.CreatedAt,
        updatedAt = session.UpdatedAt,
        activeAt = session.LastActiveAt,
        lastMessageAt = session.LastMessageAt,
        previewTail = previewTail?.OrderBy(message => message.Seq).Select(message => new
        {
            id = message.Id,
            seq = message.Seq,
            localId = message.LocalId,
            content = new { t = message.ContentType, c = message.ContentCiphertext },
            createdAt = message.CreatedAt,
        }).ToArray(),
    };

    private static object ToAccountDefaultsDto(CellAccountDefaultsRow row, string messageSendMode) => new
    {
        codeOnboardingVersion = row.CodeOnboardingVersion,
        integrationAccountPreference = row.IntegrationAccountPreference,
        integrationAutoModels = row.IntegrationAutoModels,
        projectId = row.ProjectId,
        workspaceId = row.WorkspaceId,
        sessionId = row.SessionId,
        model = row.Model,
        reasoningEffort = row.ReasoningEffort,
        systemPromptMode = row.SystemPromptMode,
        systemPrompt = row.SystemPrompt,
        rulesMd = row.RulesMd,
        providerFallbackEnabled = row.ProviderFallbackEnabled,
        autoRouterConfig = row.AutoRouterConfig,
        memoryProvider = row.MemoryProvider,
        mem0IntegrationAccountId = row.Mem0IntegrationAccountId,
        messageSendMode,
    };

    /// <summary>
    /// The send mode lives in the account's internal KV space; "queue" unless set to "steer".
    /// </summary>
    private static string ReadMessageSendMode(CellDataSnapshot db, string accountId)
    {
        var value = db.KvEntries.FirstOrDefault(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal)
            && string.Equals(entry.Key, MessageSendModeKvKey, StringComparison.Ordinal))?.Value;
        return string.Equals(value, "steer", StringComparison.Ordinal) ? "steer" : "queue";
    }

    private static void WriteMessageSendMode(CellDataSnapshot db, string accountId, string? mode)
    {
        var value = string.Equals(mode?.Trim(), "steer", StringComparison.OrdinalIgnoreCase) ? "steer" : "queue";
        var row = db.KvEntries.FirstOrDefault(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal)
            && string.Equals(entry.Key, MessageSendModeKvKey, StringComparison.Ordinal));
        if (row is null)
            db.KvEntries.Add(new CellKvRow { AccountId = accountId, Key = MessageSendModeKvKey, Value = value, Version = 1 });
        else if (!string.Equals(row.Value, value, StringComparison.Ordinal))
        {
            row.Value = value;
            row.Version++;
        }
    }

    private static string QueuedMessageKey(string sessionId, string queueId) => QueuedMessageKvPrefix + sessionId + ":" + queueId;

    private static QueuedMessageDto? ParseQueuedMessage(CellKvRow row)
    {
        try { return JsonSerializer.Deserialize<QueuedMessageDto>(row.Value, JsonOptions); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A session's queued messages in queue order; unreadable entries are skipped.
    /// </summary>
    private static List<QueuedMessageDto> ReadQueuedMessages(CellDataSnapshot db, string accountId, string sessionId)
    {
        var prefix = QueuedMessageKvPrefix + sessionId + ":";
        return db.KvEntries
            .Where(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal)
                && entry.Key is not null && entry.Key.StartsWith(prefix, StringComparison.Ordinal))
            .Select(ParseQueuedMessage)
            .OfType<QueuedMessageDto>()
            .OrderBy(item => item.Position)
            .ThenBy(item => item.CreatedAt)
            .ToList();
    }

    private static string NormalizeWorkspaceCwd(string? cwd)
    {
        if (string.IsNullOrWhiteSpace(cwd)) return "~";
        var trimmed = cwd.Trim();
        return trimmed.Length > 1 ? trimmed.TrimEnd('/', '\\') : trimmed;
    }

    /// <summary>
    /// The project name is the last segment of the working directory.
    /// </summary>
    private static string DeriveProjectName(string cwd)
    {
        var name = Path.GetFileName(cwd.TrimEnd('/', '\\'));
        return string.IsNullOrWhiteSpace(name) || name == "~" ? "Home" : name;
    }

    /// <summary>
    /// A name already used by a project of the account gets " 2", " 3", ... until it is free.
    /// </summary>
    private static string ResolveProjectNameCollision(CellDataSnapshot db, string accountId, string name)
    {
        var taken = db.Projects.Where(project => string.Equals(project.AccountId, accountId, StringComparison.Ordinal))
            .Select(project => project.Title).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name)) return name;
        for (var suffix = 2; ; suffix++)
            if (!taken.Contains($"{name} {suffix}")) return $"{name} {suffix}";
    }

    private static string DeriveWorkspaceName(string projectTitle, string? environmentName) =>
        string.IsNullOrWhiteSpace(environmentName) ? projectTitle : $"{projectTitle} ({environmentName.Trim()})";

    /// <summary>
    /// An explicit cwd wins; otherwise the project gets a folder under the workspace root named
    /// after its title (the id when the title has no usable characters).
    /// </summary>
    private static string ResolveMaterializationCwd(string? cwd, string? workspaceRoot, string projectTitle, string projectId)
    {
        if (!string.IsNullOrWhiteSpace(cwd)) return NormalizeWorkspaceCwd(cwd);
        if (string.IsNullOrWhiteSpace(workspaceRoot)) throw new InvalidOperationException("workspace_root_required");
        var folder = new string(projectTitle.Trim().Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' or '.' ? ch : '-').ToArray()).Trim('-', '.');
        return NormalizeWorkspaceCwd(Path.Combine(workspaceRoot.Trim(), string.IsNullOrEmpty(folder) ? projectId : folder));
    }

    private static bool MaterializationPathsEqual(string? left, string? right) =>
        string.Equals(NormalizeWorkspaceCwd(left), NormalizeWorkspaceCwd(right),
            OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// A profile a CLI proxy can serve: an OpenAI-compatible adapter with a loopback base URL.
    /// </summary>
    private static bool IsCliProxyCompatibleProfile(LlmCredentialProfile profile) =>
        profile.Secrets.TryGetValue("baseUrl", out var baseUrl)
        && Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) && uri.IsLoopback
        && profile.Adapter.Contains("openai", StringComparison.OrdinalIgnoreCase);
}

internal sealed partial class BundledLocalDataStore
{
    /// <summary>
    /// An id field of a workbench recovery intent: present and at most 200 characters.
    /// </summary>
    private static bool IsValidIntentId(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 200;

    /// <summary>
    /// The workbench policy bound to a session, from the account's internal KV space.
    /// </summary>
    public WorkbenchSessionPolicy? GetWorkbenchSessionPolicy(string accountId, string sessionId)
    {
        lock (_gate)
        {
            var row = Load().KvEntries.FirstOrDefault(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(entry.Key, WorkbenchSessionPolicyStorageKey(sessionId), StringComparison.Ordinal));
            return row is null ? null : JsonSerializer.Deserialize<WorkbenchSessionPolicy>(row.Value, JsonOptions);
        }
    }

    /// <summary>
    /// Binds a policy to its session once; binding the same policy again is a no-op, another one
    /// is refused.
    /// </summary>
    private void BindWorkbenchSessionPolicy(WorkbenchSessionPolicy policy)
    {
        lock (_gate)
        {
            var db = Load();
            var key = WorkbenchSessionPolicyStorageKey(policy.SessionId);
            var row = db.KvEntries.FirstOrDefault(entry => string.Equals(entry.AccountId, policy.AccountId, StringComparison.Ordinal)
                && string.Equals(entry.Key, key, StringComparison.Ordinal));
            if (row is not null)
            {
                if (JsonSerializer.Deserialize<WorkbenchSessionPolicy>(row.Value, JsonOptions) != policy)
                    throw new InvalidOperationException("workbench_session_policy_conflict");
                return;
            }
            db.KvEntries.Add(new CellKvRow { AccountId = policy.AccountId, Key = key, Value = JsonSerializer.Serialize(policy, JsonOptions), Version = 1 });
            Save(db);
        }
    }
}
