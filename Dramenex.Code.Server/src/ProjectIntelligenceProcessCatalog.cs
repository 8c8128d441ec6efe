namespace Dramenex.Code.Server;

/// <summary>
/// The project processes a user can start: the modes of ProjectIntelligenceWorkflowTemplates,
/// under their template names. Both run in the guided lane of the template revision.
/// </summary>
internal static class ProjectIntelligenceProcessCatalog
{
    internal sealed record Option(string Id, string Label, string Lane);

    internal static readonly IReadOnlyList<Option> I =
    [
        new("onboarding", "Understand this project", ProjectIntelligenceWorkflowTemplates.Revision),
        new("review", "Review this project", ProjectIntelligenceWorkflowTemplates.Revision),
    ];
}
