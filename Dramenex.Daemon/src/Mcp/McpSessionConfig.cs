namespace Dramenex.Daemon.Mcp;

public sealed record ProjectIntelligenceGrantHandle(
    string GrantId,
    string Token,
    long ExpiresAtUnixMs,
    string? ProjectId = null,
    string? SessionId = null,
    string? WorkspaceId = null,
    bool AllowsChildSessions = false);

/// <summary>
/// Local-only LANVEDOR MCP session configuration. Keyed by MCP server name.
/// </summary>
public sealed record McpSessionConfig
{
    /// <summary>
    /// Ordinal keys, so names differing only in case are distinct entries here even though
    /// LanvedorMcpDefaults compares names case-insensitively.
    /// </summary>
    public Dictionary<string, McpServerConfig> Servers { get; init; } = new(StringComparer.Ordinal);
}

public sealed record McpServerConfig
{
    /// <summary>Transport kind. Local daemon supports <c>sse</c> and <c>stdio</c>.</summary>
    public string Transport { get; init; } = string.Empty;

    /// <summary>Operator-disable marker.</summary>
    public bool Disabled { get; init; }

    // ---- stdio
    public string? Command { get; init; }
    /// <summary>
    /// Defaults to empty so callers can enumerate Args without a null check.
    /// </summary>
    public string[] Args { get; init; } = [];
    /// <summary>
    /// Env keys are case-sensitive. McpChildEnvironment.Build writes them over the tombstones.
    /// </summary>
    public Dictionary<string, string> Env { get; init; } = new(StringComparer.Ordinal);

    // ---- sse
    public string? Url { get; init; }
    /// <summary>
    /// Header names are case-insensitive, matching HTTP header semantics.
    /// </summary>
    public Dictionary<string, string> Headers { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Non-secret broker binding metadata.
    /// </summary>
    public string? CredentialAccountId { get; init; }
    public string? ProviderDescriptorDigest { get; init; }
    public McpProviderAccountBinding[] ProviderBindings { get; init; } = [];
}
