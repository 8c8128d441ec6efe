/*
 * One message in a common form: a role and a millisecond timestamp, plus optional text, tool call
 * or tool result.
 */
namespace Dramenex.Daemon.Import;

public sealed record NormalizedMessage(
    NormalizedRole Role,
    long TimestampMs,
    string? Text = null,
    NormalizedToolCall? ToolCall = null,
    NormalizedToolResult? ToolResult = null);
