namespace Dramenex.Code.Server;

/// <summary>
/// Reuse of sealed execution results for consumer work. AddExecutionFoundation registers it; no caller in the first commit calls a member of it yet.
/// </summary>
internal sealed class ExecutionResultReuseService
{
}
