namespace Dramenex.Code.Server;

/// <summary>
/// Result consumption for workflow SDK actions. AddExecutionFoundation registers it and WorkflowVNextSdkActionExecutor takes it; no caller in the first commit calls a member of it yet.
/// </summary>
internal sealed partial class ExecutionResultConsumerService
{
}
