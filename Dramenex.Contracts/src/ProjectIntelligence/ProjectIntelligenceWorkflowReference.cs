/*
 * Immutable record locating a workflow definition, instance, run and version within a workspace by
 * string ids.
 */
namespace Dramenex.Contracts.ProjectIntelligence;
public sealed record ProjectIntelligenceWorkflowReference(
    string DefinitionId,
    string InstanceId,
    string RunId,
    string VersionId,
    string WorkspaceId);
