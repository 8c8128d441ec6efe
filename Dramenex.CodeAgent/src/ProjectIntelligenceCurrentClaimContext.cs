namespace Dramenex.CodeAgent;

using Dramenex.Contracts.ProjectIntelligence;
using System.Buffers;

/// <summary>Current usable claims selected for one later context assembly.</summary>
public sealed record ProjectIntelligenceCurrentClaimContext(
    ProjectIntelligenceScope Scope,
    long KnowledgeRevision,
    string SerializedContext,
    IReadOnlyList<ProjectIntelligenceClaimContextItem> Claims,
    ProjectIntelligenceCurrentClaimContextReceipt Receipt);
