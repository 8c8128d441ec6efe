/*
 * Lists five roles for normalized session entries, including tool calls.
 */
namespace Dramenex.Daemon.Import;

public enum NormalizedRole
{
    User,
    Assistant,
    Thinking,
    ToolCall,
    ToolResult
}
