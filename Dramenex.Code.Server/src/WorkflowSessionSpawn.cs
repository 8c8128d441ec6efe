namespace Dramenex.Code.Server;

/// <summary>The session a workflow node spawned on a machine.</summary>
internal sealed record WorkflowSessionSpawn(string SessionId);
