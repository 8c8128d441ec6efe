namespace Dramenex.Code.Server;

/// <summary>The account, project and workspace a vNext workflow record belongs to.</summary>
internal sealed record WorkflowVNextOwner(string AccountId, string ProjectId, string WorkspaceId);
