namespace Dramenex.Daemon.Mcp;

/// <summary>
/// Status of every registered MCP server.
/// </summary>
public sealed record McpStatusResponse(IReadOnlyList<McpServerStatus> Servers);

/// <summary>
/// One tool surface, with its safety hints and the effective read-only verdict.
/// </summary>
public sealed record McpToolCapability(
    string Name,
    string Description,
    bool ReadOnlyHint,
    bool DestructiveHint,
    bool? IdempotentHint,
    bool? OpenWorldHint,
    bool AnnotationsTrusted,
    bool EffectiveReadOnly);

/// <summary>
/// Request to probe-connect a single MCP server with the given configuration.
/// </summary>
public sealed record McpTestRequest(
    string Name,
    McpServerConfig Config,
    int? ExpectedToolCount = null,
    string? SessionId = null);

/// <summary>
/// Result of one probe-connect.
/// </summary>
public sealed record McpTestResponse(
    bool Ok,
    string Name,
    string Transport,
    int ToolCount,
    string? Error = null,
    bool Stale = false,
    int? ExpectedToolCount = null);
