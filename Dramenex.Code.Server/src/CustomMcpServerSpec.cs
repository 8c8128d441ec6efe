namespace Dramenex.Code.Server;

/// <summary>A user-entered MCP server, in the order McpCustomBody.ToSpec passes its fields.</summary>
internal sealed record CustomMcpServerSpec(
    string Transport,
    string? Command,
    string[]? Args,
    string[]? EnvNames,
    string DisplayName,
    string VersionLabel);
