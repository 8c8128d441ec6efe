namespace Dramenex.Daemon.Browser;

internal sealed record BrowserRpcRequest(string Id, string Action, object? Payload);

/// <summary>
/// Result and Error default to null when only Id and Ok are given.
/// </summary>
internal sealed record BrowserRpcResponse(string Id, bool Ok, object? Result = null, string? Error = null);
