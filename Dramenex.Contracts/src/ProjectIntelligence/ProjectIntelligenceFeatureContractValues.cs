/*
 * Immutable positional records linking a feature to implementations, test verifications,
 * initiatives and work items; each compares by value over every field.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceFeatureImplementationReference(
    string ReferenceId,
    string Version,
    string Platform,
    string Locator,
    string Commit,
    ProjectIntelligenceEvidenceLink Evidence);

public sealed record ProjectIntelligenceFeatureTestReference(
    string VerificationId,
    string Version,
    string Platform,
    string Locator,
    string Outcome,
    ProjectIntelligenceEvidenceLink Evidence);

/// <summary>
/// Carries the initiative's revision with its id, so references to different revisions of one
/// initiative are unequal.
/// </summary>
public sealed record ProjectIntelligenceFeatureInitiativeReference(
    string InitiativeId,
    long InitiativeRevision,
    string Relation,
    ProjectIntelligenceScope Scope);

public sealed record ProjectIntelligenceFeatureWorkReference(
    string WorkItemId,
    long WorkItemRevision,
    string Relation,
    ProjectIntelligenceScope Scope);
