using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

internal sealed partial record ProjectIntelligenceSessionExecutionGrantScope
{
    /// <summary>The scope a session's own Quick work items are filed under.</summary>
    public ProjectIntelligenceScope ScopeIdentity => new(AccountId, ProjectId);
}
