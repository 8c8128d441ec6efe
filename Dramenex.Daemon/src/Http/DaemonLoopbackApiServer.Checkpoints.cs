using System.Text.Json;
using Dramenex.CodeAgent.Runtime;

namespace Dramenex.Daemon.Http;

/// <summary>
/// The /agent-sessions/checkpoints/* handlers: each resolves the session's checkpoint control
/// (live, else detached) under its per-session operation lease.
/// </summary>
public sealed partial class DaemonLoopbackApiServer
{
    private async Task<object> CheckpointCapabilitiesAsync(JsonElement body, CancellationToken ct)
    {
        using var lease = await ResolveResumableSessionCheckpointControlAsync(
            body, RequireString(body, "sessionId", "session_id"), ct).ConfigureAwait(false);
        return new { ok = true, capabilities = lease.Control.Capabilities };
    }

    private async Task<object> CheckpointListAsync(JsonElement body, CancellationToken ct)
    {
        using var lease = await ResolveResumableSessionCheckpointControlAsync(
            body, RequireString(body, "sessionId", "session_id"), ct).ConfigureAwait(false);
        var list = await lease.Control.ListCheckpointsAsync(ct).ConfigureAwait(false);
        return new { ok = true, checkpoints = list.Checkpoints };
    }

    /// <summary>
    /// Runs one checkpoint operation when the control's capabilities allow it. The operation's
    /// text result must be non-null (and non-empty, unless requireNonEmpty is false).
    /// </summary>
    private async Task<object> CheckpointControlAsync(
        JsonElement body,
        CancellationToken ct,
        Func<ICodeAgentCheckpointControl, JsonElement, CancellationToken, Task<string>> operation,
        Func<CodeAgentCheckpointCapabilities, bool> isSupported,
        string unsupportedMessage,
        bool requireNonNull = true,
        bool requireNonEmpty = true)
    {
        using var lease = await ResolveResumableSessionCheckpointControlAsync(
            body, RequireString(body, "sessionId", "session_id"), ct).ConfigureAwait(false);
        if (!isSupported(lease.Control.Capabilities))
        {
            return new { ok = false, error = unsupportedMessage };
        }

        var result = await operation(lease.Control, body, ct).ConfigureAwait(false);
        if ((requireNonNull && result is null) || (requireNonEmpty && string.IsNullOrEmpty(result)))
        {
            return new { ok = false, error = "checkpoint operation returned no result" };
        }

        return new { ok = true, result };
    }

    private static CheckpointConversationAnchor ReadCheckpointConversationAnchor(JsonElement body)
        => new(GetString(body, "turnId", "turn_id"), GetString(body, "itemId", "item_id"));
}
