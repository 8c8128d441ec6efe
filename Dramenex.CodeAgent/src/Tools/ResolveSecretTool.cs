using System.Text.Json;
using Dramenex.CodeAgent.Memory;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// <c>code_resolve_secret</c> — tells whether a named secret is set for this session or project
/// and how shell commands reach it. The value itself never enters the prompt: shell commands get
/// it as an environment variable.
/// </summary>
public static class ResolveSecretTool
{
    public static ToolDefinition Build() => new()
    {
        Name = "code_resolve_secret",
        Description = "Check whether a secret (project or session variable) is set. The value is " +
                      "never returned; shell commands receive it as the environment variable of " +
                      "the same name.",
        ParametersSchema = JsonSchemas.Parse("""
            {
              "type": "object",
              "required": ["name"],
              "properties": {
                "name": { "type": "string", "description": "Secret name, e.g. GITLAB_TOKEN." }
              }
            }
            """),
        ReadOnly = true,
        TitleFactory = input => JsonSchemas.GetString(input, "name") ?? "secret",
        Execute = ExecuteAsync,
    };

    private static Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        var name = JsonSchemas.GetString(input, "name")?.Trim();
        if (string.IsNullOrEmpty(name))
            return Task.FromResult("error: `name` is required.");

        // The session vault overrides the project vault, as in the shell tool's environment.
        var sessionVault = SessionEnvironment.TryCreateVault(ctx.DramenexHomeDir, ctx.SessionId);
        if (sessionVault is not null && sessionVault.TryGetValue(name, out _))
            return Task.FromResult($"`{name}` is set (session secret). Shell commands see it as ${name}; the value is not shown.");

        var projectRoot = ProjectSecretsVault.ExpandWorkingDirectory(ctx.WorkingDirectory);
        var projectVault = string.IsNullOrEmpty(projectRoot)
            ? null
            : ProjectSecretsVault.TryCreate(ctx.DramenexHomeDir, ctx.WorkspaceId, projectRoot);
        if (projectVault is not null && projectVault.TryGetValue(name, out _))
            return Task.FromResult($"`{name}` is set (project secret). Shell commands see it as ${name}; the value is not shown.");

        return Task.FromResult($"`{name}` is not set for this project or session. Ask the user to add it.");
    }
}
