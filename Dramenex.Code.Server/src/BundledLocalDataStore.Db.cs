/*
 * Helpers for the bundled local data store, in four groups. Some read a machine id from a settings
 * file. Some turn integration-account, project and workspace rows into anonymous DTO objects,
 * removing secret values. Some rebuild git provider accounts from the encrypted token payloads and
 * store them again. The rest manage workbench queue registrations, which live in key-value entries
 * keyed by project. Methods that touch the snapshot take the _gate lock, call Load, change the
 * rows, then Save and send a change notification before the lock is released. Queue writes use a
 * revision number for optimistic concurrency.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.Contracts;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Git;
using Dramenex.NativeProcessIsolation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRuns();

    /// <summary>
    /// Returns null when the file is absent, the JSON is malformed, or neither key holds a string.
    /// </summary>
    private static string? ReadSettingsMachineId(string settingsPath)
    {
        if (!File.Exists(settingsPath))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
            // The camelCase key is checked before the PascalCase one, so when both are present
            // "machineId" wins.
            if (document.RootElement.TryGetProperty("machineId", out var exact) &&
                exact.ValueKind == JsonValueKind.String)
            {
                return exact.GetString();
            }

            if (document.RootElement.TryGetProperty("MachineId", out var pascal) &&
                pascal.ValueKind == JsonValueKind.String)
            {
                return pascal.GetString();
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Yields a reference only for the three managed cliproxy providers, and only for rows bound to
    /// a machine. The decrypted secret values must also hold a "managedRuntimeId" that passes
    /// IsSafeManagedRuntimeId. Any failed check gives null rather than an exception.
    /// </summary>
    private ManagedCliProxyAccountReference? ToManagedCliProxyAccountReference(CellIntegrationAccountRow row)
    {
        if (!IsManagedCliProxyProvider(row.Provider) || string.IsNullOrWhiteSpace(row.MachineId))
        {
            return null;
        }

        var values = ReadProviderSecretValues(row.TokenPayload);
        if (values is null || !values.TryGetValue("managedRuntimeId", out var managedRuntimeId) ||
            !IsSafeManagedRuntimeId(managedRuntimeId))
        {
            return null;
        }
        return new ManagedCliProxyAccountReference(row.Id, row.Provider, row.MachineId, managedRuntimeId);
    }

    /// <summary>
    /// Ordinal comparison, so "CLIProxy-Gemini-OAuth" or a value with surrounding spaces is not
    /// treated as managed.
    /// </summary>
    private static bool IsManagedCliProxyProvider(string provider) =>
        string.Equals(provider, "cliproxy-gemini-oauth", StringComparison.Ordinal) ||
        string.Equals(provider, "cliproxy-anthropic-oauth", StringComparison.Ordinal) ||
        string.Equals(provider, "cliproxy-openai-oauth", StringComparison.Ordinal);

    /// <summary>
    /// Accepts only lowercase hex whose length equals LocalAesGcmKeyBytes. An uppercase "A" or a
    /// dash makes the id fail.
    /// </summary>
    private static bool IsSafeManagedRuntimeId(string value) =>
        value.Length == LocalAesGcmKeyBytes && value.All(character => character is >= 'a' and <= 'f' or >= '0' and <= '9');

    private static bool IsSafeManagedLoopbackBaseUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return uri.Host is "127.0.0.1" or "localhost" &&
            uri.Port is > 0 and <= 65535 &&
            string.Equals(uri.AbsolutePath.TrimEnd('/'), "/v1", StringComparison.Ordinal) &&
            string.IsNullOrEmpty(uri.Query) &&
            string.IsNullOrEmpty(uri.Fragment) &&
            string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// Collapses provider-reported statuses onto four values. For example "ready" becomes "healthy"
    /// and "failed" becomes "error". Null or any unlisted string becomes "degraded".
    /// </summary>
    private static string NormalizeManagedRuntimeHealth(string? status) => status switch
    {
        "healthy" or "ready" => "healthy",
        "error" or "failed" => "error",
        "unknown" => "unknown",
        _ => "degraded"
    };

    /// <summary>
    /// The token payload is not part of this DTO. Millisecond Unix times are rendered as round-trip
    /// ISO 8601 strings, and null optional times stay null. An empty model list is sent as null
    /// rather than [].
    /// </summary>
    private static object ToIntegrationAccountDto(CellIntegrationAccountRow row) =>
        new
        {
            id = row.Id,
            provider = row.Provider,
            authMethodId = row.AuthMethodId,
            label = row.Label,
            siteOrOrg = row.SiteOrOrg,
            accountHandle = row.AccountHandle,
            scopes = row.Scopes,
            models = row.Models.Count == 0 ? null : row.Models.ToArray(),
            scopesProviderObserved = row.ScopesProviderObserved,
            tokenExpiresAt = row.TokenExpiresAt is { } expires ? DateTimeOffset.FromUnixTimeMilliseconds(expires).ToString("o") : null,
            lastUsedAt = row.LastUsedAt is { } lastUsed ? DateTimeOffset.FromUnixTimeMilliseconds(lastUsed).ToString("o") : null,
            healthStatus = row.HealthStatus,
            healthDetail = row.HealthDetail,
            transport = row.Transport,
            machineId = row.MachineId,
            createdAt = DateTimeOffset.FromUnixTimeMilliseconds(row.CreatedAt).ToString("o"),
            updatedAt = DateTimeOffset.FromUnixTimeMilliseconds(row.UpdatedAt).ToString("o"),
        };

    /// <summary>
    /// Counts unarchived sessions per project for one account. A session with no ProjectId falls
    /// back to its workspace's project. Example: workspace w1 maps to p1, and session s1 has an
    /// empty ProjectId and WorkspaceId w1, so p1 gets 1. A session with neither value is not
    /// counted.
    /// </summary>
    internal static Dictionary<string, int> CountSessionsByProject(
        CellDataSnapshot db,
        string accountId)
    {
        // Only this account's workspaces are indexed, so a workspace id owned by another account
        // cannot resolve a project here.
        var workspaceProject = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var workspace in db.Workspaces.Where(workspace =>
            string.Equals(workspace.AccountId, accountId, StringComparison.Ordinal)))
        {
            workspaceProject[workspace.Id] = workspace.ProjectId;
        }

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var session in db.Sessions.Where(session =>
            string.Equals(session.AccountId, accountId, StringComparison.Ordinal)))
        {
            if (session.Archived)
            {
                continue;
            }
            var projectId = !string.IsNullOrEmpty(session.ProjectId)
                ? session.ProjectId
                : session.WorkspaceId is { } wsId
                    && workspaceProject.TryGetValue(wsId, out var mapped)
                    && !string.IsNullOrEmpty(mapped)
                    ? mapped
                    : null;
            if (projectId is not null)
            {
                counts[projectId] = counts.GetValueOrDefault(projectId) + 1;
            }
        }
        return counts;
    }

    /// <summary>
    /// sessionsCount and initialWorkspaceId come from the caller; the other counts are fixed at 0
    /// here. A project carries at most one repository, built from its own columns.
    /// </summary>
    private static object ToProjectDto(CellProjectRow row, int sessionsCount = 0, string? initialWorkspaceId = null) =>
        new
        {
            id = row.Id,
            initialWorkspaceId,
            title = row.Title,
            description = row.Description,
            projectIntelligenceEnabled = row.ProjectIntelligenceEnabled,
            defaultModel = row.DefaultModel,
            defaultReasoningEffort = row.DefaultReasoningEffort,
            defaultPermissionMode = row.DefaultPermissionMode,
            mcpDefaultsJson = SanitizeMcpDefaultsJson(row.McpDefaultsJson),
            rulesMd = row.RulesMd,
            systemPromptMode = row.SystemPromptMode,
            systemPrompt = row.SystemPrompt,
            memoryRoot = row.MemoryRoot,
            origin = row.Origin,
            importSourceKey = row.ImportSourceKey,
            importMetadataJson = row.ImportMetadataJson,
            repositories = row.RepositoryUrl is null
                ? Array.Empty<object>()
                : new object[]
                {
                    new
                    {
                        // Repository ids are derived from the project id, e.g. project "p1" yields
                        // "p1:primary".
                        id = row.Id + ":primary",
                        kind = "git",
                        url = row.RepositoryUrl,
                        authSecretId = (string?)null,
                        defaultBranch = row.RepositoryDefaultBranch,
                        gitConnectionId = row.GitConnectionId,
                    },
                },
            repositoriesCount = row.RepositoryUrl is null ? 0 : 1,
            skillsCount = 0,
            mcpServersCount = 0,
            sessionsCount,
            filesCount = 0,
            createdAt = row.CreatedAt,
            updatedAt = row.UpdatedAt,
        };

    /// <summary>
    /// Blank input, the JSON literal null, or malformed JSON all give null. Otherwise the token
    /// keys are stripped and the JSON is re-serialized.
    /// </summary>
    private static string? SanitizeMcpDefaultsJson(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try
        {
            var node = JsonNode.Parse(value);
            if (node is null) return null;
            RedactMcpSecrets(node);
            return node.ToJsonString();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Walks the whole tree, so token keys nested at any depth inside objects or arrays are
    /// removed.
    /// </summary>
    private static void RedactMcpSecrets(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
                // Keys are copied to an array first because removing from a JsonObject while
                // enumerating it would throw.
                foreach (var key in obj.Select(property => property.Key).ToArray())
                {
                    // Matching ignores case, so "GithubToken" and "GITLABTOKEN" are removed too.
                    if (string.Equals(key, "githubToken", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(key, "gitlabToken", StringComparison.OrdinalIgnoreCase))
                    {
                        obj.Remove(key);
                        continue;
                    }
                    if (obj[key] is { } value)
                    {
                        RedactMcpSecrets(value);
                    }
                }
                break;
            case JsonArray array:
                foreach (var item in array)
                {
                    if (item is not null) RedactMcpSecrets(item);
                }
                break;
        }
    }

    /// <summary>
    /// Counts are clamped at zero, so a negative SessionCount is stored as 0. A blank RepositoryUrl
    /// is stored as null.
    /// </summary>
    private static string BuildImportedProjectMetadataJson(EnsureImportedProjectInput input) =>
        JsonSerializer.Serialize(
            new
            {
                sourceKey = input.SourceKey?.Trim(),
                repositoryUrl = string.IsNullOrWhiteSpace(input.RepositoryUrl) ? null : input.RepositoryUrl.Trim(),
                observedPaths = CleanStringList(input.ObservedPaths),
                sourceTools = CleanStringList(input.SourceTools),
                sessionCount = Math.Max(0, input.SessionCount),
                messageCount = Math.Max(0, input.MessageCount),
                approxBytes = Math.Max(0L, input.ApproxBytes),
                importedFrom = "import-tool",
                importedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            },
            JsonOptions);

    /// <summary>
    /// Trims, drops blanks and nulls, and removes duplicates ignoring case, keeping the first
    /// spelling. Example: [" a ", "A", null, ""] becomes ["a"]. A null list becomes an empty array.
    /// </summary>
    private static IReadOnlyList<string> CleanStringList(IReadOnlyList<string>? values) =>
        values?
            .Select(value => value?.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(value => value!)
            .ToArray() ?? Array.Empty<string>();

    /// <summary>
    /// The project lookup is scoped to the workspace's account. A missing project reports
    /// intelligence as disabled.
    /// </summary>
    private static object ToWorkspaceDto(CellDataSnapshot db, CellWorkspaceRow row)
    {
        var project = db.Projects.FirstOrDefault(candidate =>
            string.Equals(candidate.AccountId, row.AccountId, StringComparison.Ordinal)
            && string.Equals(candidate.Id, row.ProjectId, StringComparison.Ordinal));
        return ToWorkspaceDto(row, project?.ProjectIntelligenceEnabled ?? false);
    }

    /// <summary>
    /// sessionsCount is always 0 in this DTO.
    /// </summary>
    private static object ToWorkspaceDto(CellWorkspaceRow row, bool projectIntelligenceEnabled) =>
        new
        {
            id = row.Id,
            projectId = row.ProjectId,
            projectIntelligenceEnabled,
            title = row.Title,
            cwd = row.Cwd,
            executionEnvironmentId = row.ExecutionEnvironmentId,
            defaultModel = row.DefaultModel,
            defaultReasoningEffort = row.DefaultReasoningEffort,
            defaultPermissionMode = row.DefaultPermissionMode,
            memoryRoot = row.MemoryRoot,
            state = row.State,
            syncRevision = row.SyncRevision,
            lastCheckpointId = row.LastCheckpointId,
            lastSyncedAt = row.LastSyncedAt,
            lastError = row.LastError,
            sessionsCount = 0,
            createdAt = row.CreatedAt,
            updatedAt = row.UpdatedAt,
        };

    /// <summary>
    /// This scope must match the scope stored in the token payload's secret identity for
    /// ToGitProviderAccount to accept the row.
    /// </summary>
    private static string GitSecretScope(IDramenexGitProvider provider) =>
        "git:" + provider.Descriptor.ImplementationId;

    internal GitProviderAccount? GetGitProviderAccount(string accountId, string integrationAccountId)
    {
        lock (_gate)
        {
            // Matches on both the owning account and the row id, so another account's integration
            // id returns null.
            var row = Load().IntegrationAccounts.FirstOrDefault(candidate => candidate.AccountId == accountId && candidate.Id == integrationAccountId);
            return row is null ? null : ToGitProviderAccount(row);
        }
    }

    /// <summary>
    /// Rejects the row in any of these cases: the provider is not registered, the auth method is
    /// not one the provider declares, or the payload's secret identity does not use stage C. It is
    /// also rejected when the identity's provider id, extension id or scope differ from the current
    /// provider, so a payload encrypted for another provider is never handed to it.
    /// </summary>
    private GitProviderAccount? ToGitProviderAccount(CellIntegrationAccountRow row)
    {
        var provider = _gitProviders.FindProvider(row.Provider);
        if (provider is null || row.AuthMethodId is null ||
            !provider.Descriptor.AuthMethods.Any(method => method.Id == row.AuthMethodId) ||
            !TryReadProviderSecretIdentity(row.TokenPayload, out var secretProviderId, out var secretExtensionId, out var secretScope, out var usesStageC) ||
            !usesStageC || secretProviderId != provider.Descriptor.Id ||
            secretExtensionId != provider.Descriptor.ExtensionId || secretScope != GitSecretScope(provider))
            return null;
        var values = ReadProviderSecretValues(row.TokenPayload);
        if (values is null) return null;
        // A GitProviderException from instance normalization or credential extraction turns into
        // null rather than propagating.
        try
        {
            var connection = new GitProviderConnection
            {
                IntegrationAccountId = row.Id, ProviderId = row.Provider, AuthMethodId = row.AuthMethodId,
                Instance = provider.NormalizeInstance(row.SiteOrOrg),
                Identity = new GitProviderIdentity { Id = row.AccountHandle ?? "" }, Label = row.Label, Scopes = [..row.Scopes],
                ExpiresAt = row.TokenExpiresAt is { } expiresAt ? DateTimeOffset.FromUnixTimeMilliseconds(expiresAt) : null
            };
            return new GitProviderAccount(provider, connection, provider.ExtractCredentialProfile(connection, values));
        }
        catch (GitProviderException) { return null; }
    }

    /// <summary>
    /// The label falls back from the connection label to display name, username, then identity id.
    /// An existing IntegrationAccountId on the connection is passed through as the row id.
    /// </summary>
    internal CreatedIntegrationAccount SaveGitProviderAccount(string accountId, IDramenexGitProvider provider, GitProviderConnection connection, GitProviderIdentity identity, IReadOnlyDictionary<string, string> credentials)
    {
        if (string.IsNullOrWhiteSpace(identity.Id))
            throw new GitProviderException("identity_missing", "The provider did not return an account identity.");
        return CreateIntegrationAccountWithId(accountId, new CreateIntegrationAccountInput
        {
            Provider = provider.Descriptor.Id, AuthMethodId = connection.AuthMethodId,
            Label = connection.Label ?? identity.DisplayName ?? identity.Username ?? identity.Id, SiteOrOrg = connection.Instance.InstanceUrl,
            AccountHandle = identity.Id, TokenPayload = JsonSerializer.Serialize(credentials), Scopes = connection.Scopes, ScopesProviderObserved = connection.Scopes.Count > 0,
            TokenExpiresAt = connection.ExpiresAt?.ToUnixTimeMilliseconds(), Transport = "host-managed"
        }, connection.IntegrationAccountId);
    }

    internal bool UpdateGitProviderTokens(string accountId, string id, GitProviderOAuthTokenSet tokens)
    {
        lock (_gate)
        {
            var db = Load();
            var row = db.IntegrationAccounts.FirstOrDefault(candidate => candidate.AccountId == accountId && candidate.Id == id);
            // Returns false without saving when the row is missing or its provider cannot be
            // found.
            if (row is null || _gitProviders.FindProvider(row.Provider, false) is null) return false;
            // The whole token payload is replaced, not merged. Expiry and scopes are overwritten
            // from the new token set, so a set with no scopes clears them.
            row.TokenPayload = NormalizeProviderTokenPayload(
                row.Provider,
                JsonSerializer.Serialize(GitProviderAccountService.TokenValues(tokens)));
            row.TokenExpiresAt = tokens.ExpiresAt?.ToUnixTimeMilliseconds();
            row.Scopes = [.. tokens.Scopes];
            row.ScopesProviderObserved = tokens.Scopes.Count > 0;
            row.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save(db); NotifyEntityChanged(accountId, "integration", id); return true;
        }
    }

    /// <summary>
    /// Blank ids return null without taking the lock.
    /// </summary>
    public WorkbenchQueueRegistration? GetWorkbenchQueue(string accountId, string projectId)
    {
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(projectId))
        {
            return null;
        }

        lock (_gate)
        {
            return ReadWorkbenchQueue(Load(), accountId, projectId);
        }
    }

    /// <summary>
    /// Scans every key-value entry with the queue prefix across all accounts. Entries that fail to
    /// parse are dropped, as are those not running. The result is ordered by account, then project,
    /// for a stable order.
    /// </summary>
    public IReadOnlyList<WorkbenchQueueRegistration> ListRunningWorkbenchQueues()
    {
        lock (_gate)
        {
            var db = Load();
            return db.KvEntries
                .Where(row => row.Key.StartsWith(WorkbenchQueueKvPrefix, StringComparison.Ordinal))
                .Select(row => ReadWorkbenchQueueRow(row.AccountId, row.Key, row.Value))
                .Where(registration => registration is not null &&
                                       registration.Status == WorkbenchQueueRunning)
                .Cast<WorkbenchQueueRegistration>()
                .OrderBy(registration => registration.AccountId, StringComparer.Ordinal)
                .ThenBy(registration => registration.ProjectId, StringComparer.Ordinal)
                .ToArray();
        }
    }

    /// <summary>
    /// Optimistic concurrency: the caller passes the revision it last saw. A project with no
    /// registration counts as revision 0, so the first call must pass 0 and produces revision 1.
    /// </summary>
    public WorkbenchQueueRegistration SetWorkbenchQueue(
        DeviceAuthClaims caller,
        string projectId,
        string workspaceId,
        long expectedRevision,
        bool running)
    {
        ArgumentNullException.ThrowIfNull(caller);
        if (string.IsNullOrWhiteSpace(caller.AccountId) ||
            string.IsNullOrWhiteSpace(projectId) ||
            string.IsNullOrWhiteSpace(workspaceId))
        {
            throw new InvalidOperationException("workbench_queue_scope_required");
        }
        if (expectedRevision < 0)
        {
            throw new InvalidOperationException("revision_invalid");
        }

        lock (_gate)
        {
            var db = Load();
            // The project and workspace are both looked up within the caller's account. The
            // workspace must also belong to that project.
            var project = db.Projects.FirstOrDefault(row =>
                string.Equals(row.AccountId, caller.AccountId, StringComparison.Ordinal) &&
                string.Equals(row.Id, projectId, StringComparison.Ordinal));
            if (project is null)
            {
                throw new InvalidOperationException("project_not_found");
            }
            var workspace = db.Workspaces.FirstOrDefault(row =>
                string.Equals(row.AccountId, caller.AccountId, StringComparison.Ordinal) &&
                string.Equals(row.Id, workspaceId, StringComparison.Ordinal));
            if (workspace is null)
            {
                throw new InvalidOperationException("workspace_not_found");
            }
            if (!string.Equals(workspace.ProjectId, projectId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("workspace_project_mismatch");
            }

            var current = ReadWorkbenchQueue(db, caller.AccountId, projectId);
            var currentRevision = current?.Revision ?? 0;
            // A stale revision throws instead of overwriting another writer's change.
            if (currentRevision != expectedRevision)
            {
                throw new InvalidOperationException("revision_conflict");
            }

            // checked makes the increment throw OverflowException at long.MaxValue rather than
            // wrapping. Starting the queue clears any stored error, while pausing keeps the
            // previous one.
            var next = new WorkbenchQueueRegistration(
                caller.AccountId,
                projectId,
                workspaceId,
                checked(currentRevision + 1),
                running ? WorkbenchQueueRunning : WorkbenchQueuePaused,
                DateTimeOffset.UtcNow,
                running ? null : current?.LastError,
                IdentityStampsOnly(caller));
            WriteWorkbenchQueue(db, next);
            Save(db);
            NotifyProjectIntelligenceChanged(caller.AccountId, projectId);
            return next;
        }
    }

    /// <summary>
    /// Returns null instead of throwing for blank ids, a revision below 1, or a revision that no
    /// longer matches. A late report from an older queue run is therefore ignored.
    /// </summary>
    public WorkbenchQueueRegistration? ReportWorkbenchQueueError(
        string accountId,
        string projectId,
        long queueRevision,
        string? error)
    {
        if (string.IsNullOrWhiteSpace(accountId) ||
            string.IsNullOrWhiteSpace(projectId) ||
            queueRevision < 1)
        {
            return null;
        }

        lock (_gate)
        {
            var db = Load();
            var current = ReadWorkbenchQueue(db, accountId, projectId);
            if (current is null || current.Revision != queueRevision)
            {
                return null;
            }

            // Example: "  boom  " is stored as "boom", and a 2000-character error is cut to its
            // first 1024 characters.
            var sanitized = string.IsNullOrWhiteSpace(error)
                ? null
                : error.Trim();
            if (sanitized is not null && sanitized.Length > 1024)
            {
                sanitized = sanitized[..1024];
            }
            // A non-empty error pauses the queue. A blank error only clears LastError and keeps
            // the status. Either way the revision is bumped, so later reports carrying the old
            // revision are ignored.
            var next = current with
            {
                Revision = checked(current.Revision + 1),
                Status = sanitized is null ? current.Status : WorkbenchQueuePaused,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                LastError = sanitized,
            };
            WriteWorkbenchQueue(db, next);
            Save(db);
            NotifyProjectIntelligenceChanged(accountId, projectId);
            return next;
        }
    }

    /// <summary>
    /// When queueRevision is given, the queue check and the dispatch mark run under one hold of
    /// _gate, so the queue cannot be paused or changed in between. A null revision skips the queue
    /// check.
    /// </summary>
    public bool TryMarkWorkbenchSessionDispatching(
        string accountId,
        string operationKey,
        string sessionId,
        string workspaceId,
        string projectId,
        long? queueRevision)
    {
        lock (_gate)
        {
            if (queueRevision is { } expectedRevision)
            {
                var outerQueue = ReadWorkbenchQueue(Load(), accountId, projectId);
                // A paused queue, or one with a different revision, just declines the dispatch.
                if (outerQueue is null ||
                    outerQueue.Status != WorkbenchQueueRunning ||
                    outerQueue.Revision != expectedRevision)
                {
                    return false;
                }
                // A running queue bound to a different workspace is an error rather than a silent
                // refusal.
                if (!string.Equals(outerQueue.WorkspaceId, workspaceId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("workbench_queue_binding_mismatch");
                }
            }
            return TryMarkWorkflowSessionDispatching(
                accountId,
                operationKey,
                sessionId,
                workspaceId,
                projectId);
        }
    }

    /// <summary>
    /// Queue entries are stored per account with a key of prefix plus project id.
    /// ListRunningWorkbenchQueues finds them by this prefix.
    /// </summary>
    private static string WorkbenchQueueKey(string projectId) =>
        WorkbenchQueueKvPrefix + projectId;
}
