/*
 * Records for a workflow's MCP source request in one workspace, each grant tying a provider
 * account to a server config.
 */
namespace Dramenex.Daemon.Mcp;

public sealed record WorkflowMcpSourceRequest(
    string AccountId,
    string WorkspaceId,
    IReadOnlyList<WorkflowMcpServerGrant> Sources);

public sealed record WorkflowMcpServerGrant(
    string SourceId,
    string ProviderAccountId,
    string Name,
    McpServerConfig Config,
    string? ProposalDigest = null,
    int Revision = 0);
