/*
 * Carries a publication outcome as an immutable record with value equality.
 */
namespace Dramenex.Code.Server;

using Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Ok, Code and Revision are required; the others default to null or false.
/// </summary>
internal sealed record ProjectIntelligencePublicationResult(
    bool Ok,
    string Code,
    long Revision,
    string EventId = null,
    bool Replayed = false,
    ProjectIntelligencePublicationManifest? Manifest = null,
    IReadOnlyList<ProjectIntelligenceValidationIssue>? Issues = null);
