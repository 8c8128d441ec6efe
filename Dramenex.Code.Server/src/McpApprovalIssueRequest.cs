namespace Dramenex.Code.Server;

/// <summary>What a browser sends to ask this host for a local MCP approval ticket.</summary>
internal sealed record McpApprovalIssueRequest(
    string ProposalDigest,
    long? ExpiresAt,
    string Nonce,
    string Proof);
