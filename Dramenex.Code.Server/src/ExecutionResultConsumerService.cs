namespace Dramenex.Code.Server;

/// <summary>
/// Result consumption for workflow SDK actions (read, reference or pin, revoke). AddExecutionFoundation registers it and WorkflowVNextSdkActionExecutor takes it.
/// </summary>
internal sealed partial class ExecutionResultConsumerService
{
}
