/*
 * Returns a JSON snapshot of one background shell command from the context's manager, either after
 * cancelling it or by plain lookup, passing the call context along with the task id.
 */
using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

/// <summary>Session-scoped process-table access for long-running shell commands.</summary>
public static class BackgroundCommandTool
{
    /// <summary>
    /// ReadOnly is false because the cancel option can stop a running task.
    /// </summary>
    public static ToolDefinition Build() => new()
    {
        Name = "code_background_task",
        Description = "Read output and state of an owned background shell task, or cancel it. A running server does not require waiting for it to exit: verify HTTP readiness and finish the turn. Only this session's tasks are accessible.",
        ReadOnly = false,
        ParametersSchema = JsonSchemas.Parse("""
        {"type":"object","required":["task_id"],"properties":{
          "task_id":{"type":"string"},"cancel":{"type":"boolean","default":false}}}
        """),
        Execute = async (input, ctx) =>
        {
            // Hosts without a background command manager make every call fail here, before the
            // input is read.
            var manager = ctx.BackgroundCommands ?? throw new InvalidOperationException("Background commands are unavailable in this execution host.");
            var id = JsonSchemas.GetString(input, "task_id") ?? throw new ArgumentException("task_id is required.");
            // Cancel only when "cancel" is the JSON literal true; a missing flag, false, or the
            // string "true" all fall through to a plain lookup.
            var snapshot = input.TryGetProperty("cancel", out var c) && c.ValueKind == JsonValueKind.True
                ? await manager.CancelCommandAsync(id, ctx)
                : manager.GetCommand(id, ctx);
            // Web defaults serialize the snapshot with camelCase property names.
            return JsonSerializer.Serialize(snapshot, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        },
    };
}
