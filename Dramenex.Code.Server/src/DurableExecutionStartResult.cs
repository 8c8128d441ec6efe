namespace Dramenex.Code.Server;

/// <summary>The execution as it stands after a start attempt; Started is true only when this call moved it to running.</summary>
internal sealed record DurableExecutionStartResult(DurableExecutionSnapshot Snapshot, bool Started);
