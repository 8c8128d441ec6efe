/*
 * Keeps each account's projects, workspaces, sessions and integration accounts in one snapshot,
 * and exposes credential profiles built from integration accounts. Every member that reads or
 * changes the snapshot holds _gate around the Load call and, when it changes data, around Save and
 * the change event too, so one update on this instance cannot interleave with another. Changes
 * follow the same order: Load, edit the row lists in memory, Save, then NotifyEntityChanged with
 * the account, an entity kind and an id. An integration account's stored token payload is turned
 * into an LLM, git, MCP, storage or managed CLI-proxy view, depending on which converter accepts
 * it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.CodeAgent.Providers;
using static Dramenex.CodeAgent.Providers.ExternalCliProxyConnection;
using Dramenex.Hosting.Abstractions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    /// <summary>
    /// Both tests must pass: origin exactly "import" and a source key starting with
    /// "system:machine-". A key such as "system:machine-control:x" matches, because the control,
    /// browse and chat prefixes all begin with that shared prefix.
    /// </summary>
    internal static bool IsMachineSystemProject(CellProjectRow project) => string.Equals(project.Origin, MachineControlOrigin, StringComparison.Ordinal) && (project.ImportSourceKey?.StartsWith(MachineSystemSourcePrefix, StringComparison.Ordinal) ?? false);
    /// <summary>
    /// Marks a placeholder session: it is archived, has blank metadata and a "pending:" tag. Tags
    /// using the workflow prefix also begin with "pending:", so archived workflow placeholders with
    /// blank metadata match as well.
    /// </summary>
    private static bool IsUnclaimedAuthV3SessionReservation(CellSessionRow session) => session.Archived && string.IsNullOrWhiteSpace(session.Metadata) && session.Tag.StartsWith(PendingSessionTagPrefix, StringComparison.Ordinal);
    /// <summary>
    /// A session is hidden either when its kind is exactly "machine-control" or when it is an
    /// unclaimed reservation.
    /// </summary>
    private static bool IsUserVisibleSession(CellSessionRow session) => !string.Equals(session.Kind, MachineControlSessionKind, StringComparison.Ordinal) && !IsUnclaimedAuthV3SessionReservation(session);
    /// <summary>
    /// Raised after Save succeeds, inside the lock, so handlers run while _gate is held.
    /// </summary>
    public event Action<Dramenex.Code.Server.BundledLocalDataStore.EntityMutation>? EntityChanged;
    /// <summary>
    /// Single lock that serializes every Load/modify/Save sequence in this class.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dramenex.Cell.Db.CellSnapshotStore _snapshotStore;
    private readonly string _homeDir;
    private readonly InstalledLlmProviderRegistry _llmProviders;
    private readonly InstalledStorageProviderRegistry _storageProviders;
    private readonly InstalledGitProviderRegistry _gitProviders;
    /// <summary>
    /// The two scheme names label which protection was applied to a stored value.
    /// </summary>
    private const string ProtectedValuesDpapiScheme = "dpapi-current-user-v1";
    private const string ProtectedValuesLocalAesGcmScheme = "local-aes-gcm-v1";
    /// <summary>
    /// AES-GCM sizes in bytes: a 256-bit key, the usual 96-bit nonce and a 128-bit authentication
    /// tag.
    /// </summary>
    private const int LocalAesGcmKeyBytes = 32;
    private const int LocalAesGcmNonceBytes = 12;
    private const int LocalAesGcmTagBytes = 16;
    private const string MachineControlOrigin = "import";
    private const string MachineSystemSourcePrefix = "system:machine-";
    private const string MachineControlSourcePrefix = "system:machine-control:";
    private const string MachineBrowseSourcePrefix = "system:machine-browse:";
    private const string MachineChatSourcePrefix = "system:machine-chat:";
    private const string MachineControlSessionKind = "machine-control";
    private const string PlainChatSessionKind = "plain-chat";
    private const string PendingSessionTagPrefix = "pending:";
    private const string WorkflowSessionOperationTagPrefix = "pending:workflow-vnext:";
    /// <summary>
    /// All internal key/value keys below start with this prefix, and each feature adds its own
    /// versioned segment.
    /// </summary>
    private const string InternalKvPrefix = "$dramenex.internal:";
    private const string QueuedMessageKvPrefix = "$dramenex.internal:message-queue:v1:";
    private const string MessageSendModeKvKey = "$dramenex.internal:account-defaults:message-send-mode:v1";
    private const int SessionPreviewEncryptedTailSize = 8;
    internal const string WorkbenchQueueRunning = "running";
    internal const string WorkbenchQueuePaused = "paused";
    private const string WorkbenchQueueKvPrefix = "$dramenex.internal:workbench-queue:v1:";
    internal const string WorkbenchRecoveryPrepared = "prepared";
    internal const string WorkbenchRecoveryDispatching = "dispatching";
    internal const string WorkbenchRecoveryCompleted = "completed";
    private const string WorkbenchRecoveryKvPrefix = "$dramenex.internal:workbench-recovery:v1:";
    /// <summary>
    /// Size limits for recovery records: 131_072 is 128 × 1024 and 65_536 is 64 × 1024.
    /// </summary>
    private const int WorkbenchRecoveryMaxPromptLength = 131_072;
    private const int WorkbenchRecoveryMaxLaunchSettingsLength = 65_536;
    private const int WorkbenchRecoveryMaxStepHeads = 128;
    private const string WorkbenchSessionPolicyPrefix = "$dramenex.internal:workbench-session-policy:v1:";
    /// <summary>
    /// The storage and git registries are optional; when omitted, new ones rooted at homeDir are
    /// created. The LLM registry is always supplied by the caller.
    /// </summary>
    public BundledLocalDataStore(Dramenex.Cell.Db.CellSnapshotStore snapshotStore, string homeDir, InstalledLlmProviderRegistry llmProviders, InstalledStorageProviderRegistry? storageProviders = null, InstalledGitProviderRegistry? gitProviders = null)
    {
        _snapshotStore = snapshotStore;
        _homeDir = homeDir;
        _llmProviders = llmProviders;
        _storageProviders = storageProviders ?? new InstalledStorageProviderRegistry(homeDir);
        _gitProviders = gitProviders ?? new InstalledGitProviderRegistry(homeDir);
    }

    /// <summary>
    /// Returns the account's projects, leaving out machine system projects. Each project carries
    /// its session count, and a project with no entry in the count map gets the default value.
    /// </summary>
    public IReadOnlyList<object> ListProjects(string accountId)
    {
        lock (_gate)
        {
            var data = Load();
            var counts = CountSessionsByProject(data, accountId);
            return data.Projects.Where(project => string.Equals(project.AccountId, accountId, StringComparison.Ordinal) && !IsMachineSystemProject(project)).Select(project => (object)ToProjectDto(project, counts.GetValueOrDefault(project.Id))).ToArray();
        }
    }

    /// <summary>
    /// Creates a project together with its first workspace and saves both in one Save. A blank
    /// workspace title comes from DeriveWorkspaceName, using the project title and the environment
    /// name. A blank cwd becomes "~". Titles and description are trimmed, and a blank description
    /// is stored as null.
    /// </summary>
    public object CreateProject(string accountId, string title, string? description, CreateWorkspaceInput? workspaceInput)
    {
        lock (_gate)
        {
            var data = Load();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var auth = new CellProjectRow { Id = NewId("proj"), AccountId = accountId, Title = title.Trim(), Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(), CreatedAt = now, UpdatedAt = now };
            data.Projects.Add(auth);
            var workspace = new CellWorkspaceRow { Id = NewId("ws"), AccountId = accountId, ProjectId = auth.Id, Title = string.IsNullOrWhiteSpace(workspaceInput?.Title) ? DeriveWorkspaceName(auth.Title, workspaceInput?.EnvironmentName) : workspaceInput.Title.Trim(), Cwd = string.IsNullOrWhiteSpace(workspaceInput?.Cwd) ? "~" : workspaceInput.Cwd.Trim(), ExecutionEnvironmentId = RequiredExecutionEnvironment(workspaceInput?.ExecutionEnvironmentId), CreatedAt = now, UpdatedAt = now };
            data.Workspaces.Add(workspace);
            Save(data);
            NotifyEntityChanged(accountId, "project", auth.Id);
            // Counts are recomputed from the saved data, and the new workspace id is passed so the
            // caller gets it back with the project.
            return ToProjectDto(auth, CountSessionsByProject(data, accountId).GetValueOrDefault(auth.Id), workspace.Id);
        }
    }

    /// <summary>
    /// Returns null when the project does not exist under this account, so an id owned by another
    /// account deletes nothing.
    /// </summary>
    public ProjectDeletionResult? DeleteProject(string accountId, string projectId)
    {
        lock (_gate)
        {
            var data = Load();
            var project = data.Projects.FirstOrDefault(p => string.Equals(p.AccountId, accountId, StringComparison.Ordinal) && string.Equals(p.Id, projectId, StringComparison.Ordinal));
            if (project is null) return null;
            var workspaceIds = data.Workspaces.Where(w => string.Equals(w.AccountId, accountId, StringComparison.Ordinal) && string.Equals(w.ProjectId, projectId, StringComparison.Ordinal)).Select(w => w.Id).ToHashSet(StringComparer.Ordinal);
            // A session is removed when it points at the project directly or at any of the
            // project's workspaces. This catches sessions whose ProjectId was never set but whose
            // workspace belongs to the project.
            var sessionIds = data.Sessions.Where(s => string.Equals(s.AccountId, accountId, StringComparison.Ordinal) && (string.Equals(s.ProjectId, projectId, StringComparison.Ordinal) || (s.WorkspaceId is not null && workspaceIds.Contains(s.WorkspaceId)))).Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
            // Messages are removed first, using the id set built before any removal. The RemoveAll
            // results give the counts that are returned.
            var messages = data.Messages.RemoveAll(message => string.Equals(message.AccountId, accountId, StringComparison.Ordinal) && sessionIds.Contains(message.SessionId));
            var sessions = data.Sessions.RemoveAll(session => string.Equals(session.AccountId, accountId, StringComparison.Ordinal) && sessionIds.Contains(session.Id));
            var workspaces = data.Workspaces.RemoveAll(workspace => string.Equals(workspace.AccountId, accountId, StringComparison.Ordinal) && workspaceIds.Contains(workspace.Id));
            data.Projects.Remove(project);
            // Clears account defaults that point at removed rows, so they never refer to a deleted
            // project, workspace or session.
            if (data.AccountDefaults.TryGetValue(accountId, out var defaults))
            {
                if (string.Equals(defaults.ProjectId, projectId, StringComparison.Ordinal)) defaults.ProjectId = null;
                if (defaults.WorkspaceId is not null && workspaceIds.Contains(defaults.WorkspaceId)) defaults.WorkspaceId = null;
                if (defaults.SessionId is not null && sessionIds.Contains(defaults.SessionId)) defaults.SessionId = null;
            }
            Save(data);
            NotifyEntityChanged(accountId, "project", projectId);
            // The first value is the project count, which is always 1 on this path.
            return new ProjectDeletionResult(1, workspaces, sessions, messages);
        }
    }

    public IReadOnlyList<object> ListIntegrationAccounts(string accountId)
    {
        // Lists every integration account of the account, whatever its provider.
        lock (_gate) return Load().IntegrationAccounts.Where(account => string.Equals(account.AccountId, accountId, StringComparison.Ordinal)).Select(ToIntegrationAccountDto).ToArray();
    }

    public LlmCredentialProfile? GetLlmCredentialProfile(string accountId, string integrationAccountId)
    {
        // A blank id returns null without taking the lock or loading data.
        if (string.IsNullOrWhiteSpace(integrationAccountId)) return null;
        lock (_gate)
        {
            var account = Load().IntegrationAccounts.FirstOrDefault(a => string.Equals(a.AccountId, accountId, StringComparison.Ordinal) && string.Equals(a.Id, integrationAccountId, StringComparison.Ordinal));
            return account is null ? null : ToLlmCredentialProfile(account);
        }
    }

    internal IReadOnlyList<string> GetCliProxyDiscoveryBaseUrls(string accountId)
    {
        // Collects base URLs from LLM-style accounts whose profile is CLI-proxy compatible.
        // Profiles without a "baseUrl" secret are dropped, duplicates are removed by exact match,
        // and at most the first 16 are kept.
        lock (_gate) return Load().IntegrationAccounts.Where(row => row.AccountId == accountId && (IsProvider(row.Provider) || row.Provider == "openai-compatible")).Select(ToLlmCredentialProfile).Select(p => p is not null && IsCliProxyCompatibleProfile(p) ? p.Secrets.GetValueOrDefault("baseUrl") : null).OfType<string>().Distinct(StringComparer.Ordinal).Take(16).ToArray();
    }

    public ProviderCredentialProfile? GetProviderCredentialProfile(string accountId, string integrationAccountId)
    {
        if (string.IsNullOrWhiteSpace(integrationAccountId)) return null;
        lock (_gate)
        {
            var account = Load().IntegrationAccounts.FirstOrDefault(a => string.Equals(a.AccountId, accountId, StringComparison.Ordinal) && string.Equals(a.Id, integrationAccountId, StringComparison.Ordinal));
            if (account is null) return null;
            // Tries the converters in a fixed order: LLM first, then git, then MCP. The first one
            // that accepts the row decides the adapter and scope. Each result includes a
            // fingerprint of the raw token payload.
            var llm = ToLlmCredentialProfile(account); if (llm is not null) return new ProviderCredentialProfile(llm.Id, llm.Provider, llm.Adapter, llm.SecretScope, llm.Secrets, llm.MachineId, ProviderCredentialFingerprint(account.TokenPayload));
            var git = ToGitProviderAccount(account); if (git is not null) return new ProviderCredentialProfile(account.Id, account.Provider, git.Provider.Descriptor.ImplementationId, GitSecretScope(git.Provider), git.Credentials.CredentialValues, account.MachineId, ProviderCredentialFingerprint(account.TokenPayload));
            if (!IsMcpCredentialProvider(account.Provider)) return null;
            // MCP accounts use the fixed adapter "mcp-bearer" and scope "mcp". An unreadable
            // secret payload gives null.
            var values = ReadProviderSecretValues(account.TokenPayload); return values is null ? null : new ProviderCredentialProfile(account.Id, account.Provider, "mcp-bearer", "mcp", values, account.MachineId, ProviderCredentialFingerprint(account.TokenPayload));
        }
    }

    public ProviderCredentialProfile? GetMcpCredentialProfile(string accountId, string integrationAccountId)
    {
        // Takes the lock through GetProviderCredentialProfile, then keeps the result only if its
        // provider counts as MCP.
        var profile = GetProviderCredentialProfile(accountId, integrationAccountId);
        return profile is not null && IsMcpCredentialProvider(profile.Provider) ? profile : null;
    }

    internal ManagedCliProxyAccountReference? GetManagedCliProxyAccount(string accountId, string integrationAccountId)
    {
        if (string.IsNullOrWhiteSpace(integrationAccountId)) return null;
        // Returns null when the row is missing or when it does not convert to a managed CLI-proxy
        // reference.
        lock (_gate) { var account = Load().IntegrationAccounts.FirstOrDefault(candidate => string.Equals(candidate.AccountId, accountId, StringComparison.Ordinal) && string.Equals(candidate.Id, integrationAccountId, StringComparison.Ordinal)); return account is null ? null : ToManagedCliProxyAccountReference(account); }
    }

    internal IReadOnlyList<ManagedCliProxyAccountReference> ListManagedCliProxyAccounts(string accountId, string? machineId = null)
    {
        // A blank machineId means all machines. Rows that do not convert are dropped.
        lock (_gate) return Load().IntegrationAccounts.Where(candidate => string.Equals(candidate.AccountId, accountId, StringComparison.Ordinal)).Where(candidate => string.IsNullOrWhiteSpace(machineId) || string.Equals(candidate.MachineId, machineId, StringComparison.Ordinal)).Select(ToManagedCliProxyAccountReference).Where(candidate => candidate is not null).Select(candidate => candidate!).ToArray();
    }

    internal bool UpdateManagedCliProxyRuntime(string accountId, string integrationAccountId, string runtimeId, string baseUrl, string apiKey, string healthStatus, string? healthDetail)
    {
        // The runtime id, a loopback base URL and a non-blank key are checked before the lock, so
        // invalid input never loads data.
        if (!IsSafeManagedRuntimeId(runtimeId) || !IsSafeManagedLoopbackBaseUrl(baseUrl) || string.IsNullOrWhiteSpace(apiKey)) return false;
        lock (_gate)
        {
            var data = Load();
            var account = data.IntegrationAccounts.FirstOrDefault(candidate => string.Equals(candidate.AccountId, accountId, StringComparison.Ordinal) && string.Equals(candidate.Id, integrationAccountId, StringComparison.Ordinal));
            // The stored reference must already carry the same runtime id, so one runtime cannot
            // overwrite another's account.
            if (account is null || ToManagedCliProxyAccountReference(account) is not { } before || !string.Equals(before.RuntimeId, runtimeId, StringComparison.Ordinal)) return false;
            var values = ReadProviderSecretValues(account.TokenPayload); if (values is null) return false;
            // Keeps the existing secrets and overwrites only these four keys, trimming the URL and
            // the key.
            var next = new Dictionary<string, string>(values, StringComparer.Ordinal) { ["oauth"] = "managed", ["baseUrl"] = baseUrl.Trim(), ["apiKey"] = apiKey.Trim(), ["managedRuntimeId"] = runtimeId };
            var normalizedHealth = NormalizeManagedRuntimeHealth(healthStatus);
            var normalizedDetail = string.IsNullOrWhiteSpace(healthDetail) ? null : healthDetail.Trim();
            // The API key is compared in fixed time. When URL, key, health and detail are all
            // unchanged, the method returns true without saving or raising an event.
            var unchanged = values.TryGetValue("baseUrl", out var previousBaseUrl) && string.Equals(previousBaseUrl, next["baseUrl"], StringComparison.Ordinal) && values.TryGetValue("apiKey", out var previousApiKey) && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(previousApiKey), Encoding.UTF8.GetBytes(next["apiKey"])) && string.Equals(account.HealthStatus, normalizedHealth, StringComparison.Ordinal) && string.Equals(account.HealthDetail, normalizedDetail, StringComparison.Ordinal);
            if (unchanged) return true;
            // The merged secrets are serialized and passed through the provider-specific payload
            // normalizer before they replace the stored payload.
            account.TokenPayload = NormalizeProviderTokenPayload(account.Provider, JsonSerializer.Serialize(next, JsonOptions));
            account.HealthStatus = normalizedHealth;
            account.HealthDetail = normalizedDetail;
            account.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(data);
            NotifyEntityChanged(accountId, "integration", integrationAccountId);
            return true;
        }
    }

    /// <summary>
    /// Updates only health status and detail, leaving secrets as they are. It returns false when
    /// the row is missing or is not a managed CLI-proxy account.
    /// </summary>
    internal bool UpdateManagedCliProxyRuntimeHealth(string accountId, string integrationAccountId, string healthStatus, string? healthDetail)
    {
        lock (_gate)
        {
            var data = Load();
            var account = data.IntegrationAccounts.FirstOrDefault(candidate => string.Equals(candidate.AccountId, accountId, StringComparison.Ordinal) && string.Equals(candidate.Id, integrationAccountId, StringComparison.Ordinal));
            if (account is null || ToManagedCliProxyAccountReference(account) is null) return false;
            var normalizedHealth = NormalizeManagedRuntimeHealth(healthStatus);
            var normalizedDetail = string.IsNullOrWhiteSpace(healthDetail) ? null : healthDetail.Trim();
            // Returns true with no Save and no event when the normalized health and the trimmed
            // detail already match.
            if (string.Equals(account.HealthStatus, normalizedHealth, StringComparison.Ordinal) && string.Equals(account.HealthDetail, normalizedDetail, StringComparison.Ordinal)) return true;
            account.HealthStatus = normalizedHealth;
            account.HealthDetail = normalizedDetail;
            account.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(data);
            NotifyEntityChanged(accountId, "integration", integrationAccountId);
            return true;
        }
    }

    public IReadOnlyList<object> ListStorageCredentials(string accountId)
    {
        lock (_gate)
        {
            var data = Load();
            // Skips accounts with a blank token payload and accounts that
            // ToStorageCredentialProfile rejects.
            return data.IntegrationAccounts.Where(a => string.Equals(a.AccountId, accountId, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(a.TokenPayload)).Select(ToStorageCredentialProfile).Where(profile => profile is not null).Select(profile => (object)profile!).ToArray();
        }
    }

    /// <summary>
    /// Uses the same lookup as the other Get methods: a blank id gives null, and the account id
    /// must match along with the integration id.
    /// </summary>
    public StorageCredentialProfile? GetStorageCredentialProfile(string accountId, string integrationAccountId)
    {
        if (string.IsNullOrWhiteSpace(integrationAccountId)) return null;
        lock (_gate)
        {
            var account = Load().IntegrationAccounts.FirstOrDefault(a => string.Equals(a.AccountId, accountId, StringComparison.Ordinal) && string.Equals(a.Id, integrationAccountId, StringComparison.Ordinal));
            return account is null ? null : ToStorageCredentialProfile(account);
        }
    }
}
