/*
 * Holds one account row: its identity, version counters that start at 1, per-account default
 * settings kept as optional strings, and navigation collections for every kind of row that belongs
 * to the account. Each collection starts empty rather than null, so code can add to it or
 * enumerate it on a new instance without checking for null first.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellAccount
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// SecurityVersion and PolicyVersion both start at 1. CellBrowserSession and CellExecutionGrant
    /// keep their own AccountSecurityVersion and PolicyVersion ints, and this class never updates
    /// those copies.
    /// </summary>
    public int SecurityVersion { get; set; } = 1;
    public int PolicyVersion { get; set; } = 1;
    /// <summary>
    /// This is a long that starts at 1. Grants and artifact receipts each hold a WriterFencingToken
    /// of the same type, but nothing in this class hands out a value or advances it.
    /// </summary>
    public long NextWriterFencingToken { get; set; } = 1;
    public int CodeOnboardingVersion { get; set; } = 1;
    public bool ProviderFallbackEnabled { get; set; } = true;
    public string? MemoryProvider { get; set; } = "local";
    public string? DefaultProjectId { get; set; }
    public string? DefaultWorkspaceId { get; set; }
    public string? DefaultSessionId { get; set; }
    public string? DefaultModel { get; set; }
    public string? DefaultReasoningEffort { get; set; }
    public string? DefaultPermissionMode { get; set; }
    public string? SystemPromptMode { get; set; }
    public string? SystemPrompt { get; set; }
    public string? RulesMd { get; set; }
    public string? AutoRouterConfig { get; set; }
    public string? Mem0IntegrationAccountId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public ICollection<CellAuthPrincipal> AuthPrincipals { get; set; } = [];
    public ICollection<CellClientDevice> ClientDevices { get; set; } = [];
    public ICollection<CellBrowserSession> BrowserSessions { get; set; } = [];
    public ICollection<CellRecoveryCredential> RecoveryCredentials { get; set; } = [];
    public ICollection<CellSecurityAuditEvent> SecurityAuditEvents { get; set; } = [];
    public ICollection<CellExecutionGrant> ExecutionGrants { get; set; } = [];
    public ICollection<CellProviderCredentialLease> ProviderCredentialLeases { get; set; } = [];
    public ICollection<CellProjectIntelligenceReadGrant> ProjectIntelligenceReadGrants { get; set; } = [];
    public ICollection<CellIntegrationAccount> IntegrationAccounts { get; set; } = [];
    public ICollection<CellIntegrationPreference> IntegrationPreferences { get; set; } = [];
    public ICollection<CellIntegrationAutoModel> IntegrationAutoModels { get; set; } = [];
    public ICollection<CellMachineMembership> MachineMemberships { get; set; } = [];
    public ICollection<CellExecutionEnvironment> ExecutionEnvironments { get; set; } = [];
    public ICollection<CellProject> Projects { get; set; } = [];
    public ICollection<CellSession> Sessions { get; set; } = [];
}
