namespace Dramenex.Code.Server;

/// <summary>
/// On success Error is null; on failure SessionId is empty and Reused is false.
/// </summary>
internal sealed record WorkbenchQueueLaunchResult(string SessionId, bool Reused, string Error);
