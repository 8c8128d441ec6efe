/*
 * Describes a scoped record moving from an expected to a next revision, and commit ranges.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceCommitRange(string FromCommit, string ThroughCommit);

public sealed record ProjectIntelligenceRevisionTransition(
    string RecordKind,
    string RecordId,
    ProjectIntelligenceScope Scope,
    long ExpectedRevision,
    long NextRevision);
