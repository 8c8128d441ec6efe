using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// <c>code_search_project_memory</c> — search the project's run log (earlier questions and
/// answers in this project) through <see cref="ProjectMemoryStore"/>. Read-only.
/// </summary>
public static class SearchProjectMemoryTool
{
    public static ToolDefinition Build() => new()
    {
        Name = "code_search_project_memory",
        Description = "Search this project's memory of earlier runs (user requests and the answers " +
                      "given) for words in `query`. Read-only.",
        ParametersSchema = JsonSchemas.Parse("""
            {
              "type": "object",
              "required": ["query"],
              "properties": {
                "query": { "type": "string", "description": "Words to look for." },
                "limit": { "type": "integer", "description": "Maximum hits. Default: 10.", "minimum": 1, "maximum": 50 }
              }
            }
            """),
        ReadOnly = true,
        TitleFactory = input => JsonSchemas.GetString(input, "query") ?? "memory",
        Execute = ExecuteAsync,
    };

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        var query = JsonSchemas.GetString(input, "query");
        // A blank query comes back as error text rather than an exception, so the model sees why
        // the call did nothing.
        if (string.IsNullOrWhiteSpace(query))
            return "error: `query` is required.";
        // Matches the schema's range: missing gives 10, e.g. 200 becomes 50 and 0 becomes 1.
        var limit = Math.Clamp(JsonSchemas.GetInt(input, "limit") ?? 10, 1, 50);
        // The store is opened per call and disposed when this method returns; server URL, API key
        // and HTTP client are left null.
        using var store = new ProjectMemoryStore(
            ctx.WorkingDirectory,
            serverUrl: null,
            apiKey: null,
            httpClient: null,
            ctx.MemoryPack,
            workspaceId: ctx.WorkspaceId,
            sessionId: ctx.SessionId,
            dramenexHomeDir: ctx.DramenexHomeDir);
        return await store.SearchAsync(query, limit, ctx.CancellationToken).ConfigureAwait(false);
    }
}
