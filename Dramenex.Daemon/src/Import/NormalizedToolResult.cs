/*
 * A tool's output text with its call id and a flag that marks it as an error.
 */
namespace Dramenex.Daemon.Import;

public sealed record NormalizedToolResult(
    string CallId,
    string Text,
    bool IsError);
