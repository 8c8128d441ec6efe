namespace Dramenex.Code.Server;

/// <summary>
/// References from consumer executions to stored results. AddExecutionFoundation registers it; no caller in the first commit calls a member of it yet.
/// </summary>
internal sealed class ExecutionResultReferenceStore
{
}
