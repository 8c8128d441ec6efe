namespace Dramenex.CodeAgent;

/// <summary>
/// A connected integration (an MCP server such as "gitlab") as a tool call sees it: its host URL
/// and token. <see cref="Unavailable"/> means the integration is not configured.
/// </summary>
public sealed record IntegrationCredential(string? BaseUrl, string? Token)
{
    public static IntegrationCredential Unavailable { get; } = new(null, null);
}
