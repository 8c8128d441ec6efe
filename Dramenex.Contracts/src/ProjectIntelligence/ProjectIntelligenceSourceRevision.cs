/*
 * Describes one captured source revision in a scope, with optional predecessor revision and
 * content digest.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceSourceRevision(
    string SourceId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string Kind,
    string ContentDigest,
    string Locator,
    DateTimeOffset CapturedAtUtc);
