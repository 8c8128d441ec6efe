using Dramenex.Auth;

namespace Dramenex.Code.Server;

/// <summary>
/// The Workflow Designer as the suite launches it for the workflow creator: its registered
/// application and the launch route whose policy needs only workflows.read.
/// </summary>
internal static class WorkflowCreatorDescriptor
{
    public const string ApplicationId = RegisteredApplications.WorkflowDesigner;
    public const string DefaultRoute = "workflow.creator.open";
}
