namespace Dramenex.Code.Server;

using Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Manifest and Issues stay null unless a caller supplies them.
/// </summary>
internal sealed record ProjectIntelligencePublicationResult(
    bool Ok,
    string Code,
    long Revision,
    string EventId,
    bool Replayed,
    ProjectIntelligencePublicationManifest? Manifest = null,
    IReadOnlyList<ProjectIntelligenceValidationIssue>? Issues = null);
