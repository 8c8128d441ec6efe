namespace Dramenex.Cell.Db.Snapshot;

/// <summary>
/// An account's defaults as the snapshot carries them. A new row holds the same values a new
/// CellAccount has, so writing it back changes nothing.
/// </summary>
public sealed class CellAccountDefaultsRow
{
    public int CodeOnboardingVersion { get; set; } = 1;
    public List<string> IntegrationAccountPreference { get; set; } = [];
    public Dictionary<string, string> IntegrationAutoModels { get; set; } = new(StringComparer.Ordinal);
    public string? ProjectId { get; set; }
    public string? WorkspaceId { get; set; }
    public string? SessionId { get; set; }
    public string? Model { get; set; }
    public string? ReasoningEffort { get; set; }
    public string? SystemPromptMode { get; set; }
    public string? SystemPrompt { get; set; }
    public string? RulesMd { get; set; }
    public bool ProviderFallbackEnabled { get; set; } = true;
    public string? AutoRouterConfig { get; set; }
    public string? MemoryProvider { get; set; } = "local";
    public string? Mem0IntegrationAccountId { get; set; }
}

/// <summary>
/// The cell store as sections that load on first access. CellSnapshotStore.Save writes back only
/// the sections that were loaded.
/// </summary>
public sealed class CellDataSnapshot
{
    private readonly Lazy<List<CellProjectRow>> _projects;
    private readonly Lazy<List<CellWorkspaceRow>> _workspaces;
    private readonly Lazy<List<CellSessionRow>> _sessions;
    private readonly Lazy<List<CellMessageRow>> _messages;
    private readonly Lazy<List<CellKvRow>> _kv;
    private readonly Lazy<List<CellIntegrationAccountRow>> _integrations;
    private readonly Lazy<Dictionary<string, CellAccountDefaultsRow>> _accountDefaults;

    public CellDataSnapshot(
        Func<List<CellProjectRow>> loadProjects,
        Func<List<CellWorkspaceRow>> loadWorkspaces,
        Func<List<CellSessionRow>> loadSessions,
        Func<List<CellMessageRow>> loadMessages,
        Func<List<CellKvRow>> loadKv,
        Func<List<CellIntegrationAccountRow>> loadIntegrations,
        Func<Dictionary<string, CellAccountDefaultsRow>> loadAccountDefaults)
    {
        _projects = new(loadProjects);
        _workspaces = new(loadWorkspaces);
        _sessions = new(loadSessions);
        _messages = new(loadMessages);
        _kv = new(loadKv);
        _integrations = new(loadIntegrations);
        _accountDefaults = new(loadAccountDefaults);
    }

    public List<CellProjectRow> Projects => _projects.Value;
    public List<CellWorkspaceRow> Workspaces => _workspaces.Value;
    public List<CellSessionRow> Sessions => _sessions.Value;
    public List<CellMessageRow> Messages => _messages.Value;
    public List<CellKvRow> KvEntries => _kv.Value;
    public List<CellIntegrationAccountRow> IntegrationAccounts => _integrations.Value;
    public Dictionary<string, CellAccountDefaultsRow> AccountDefaults => _accountDefaults.Value;

    public bool ProjectsLoaded => _projects.IsValueCreated;
    public bool WorkspacesLoaded => _workspaces.IsValueCreated;
    public bool SessionsLoaded => _sessions.IsValueCreated;
    public bool MessagesLoaded => _messages.IsValueCreated;
    public bool KvEntriesLoaded => _kv.IsValueCreated;
    public bool IntegrationAccountsLoaded => _integrations.IsValueCreated;
    public bool AccountDefaultsLoaded => _accountDefaults.IsValueCreated;
}
