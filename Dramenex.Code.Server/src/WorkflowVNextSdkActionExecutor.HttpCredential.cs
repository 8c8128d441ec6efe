namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextSdkActionExecutor
{
    // The lease audience of a direct HTTP credential: one workflow definition and one canonical host.
    internal static string HttpCredentialAudience(string definitionId, string host) =>
        "workflow-http:" + definitionId + ":" + host;
}
