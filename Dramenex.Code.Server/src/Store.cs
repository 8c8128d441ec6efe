using System.Text.Json;
using Dramenex.Daemon;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>One proposal awaiting the user: the proposal verbatim, the exact identity the user approves (its
/// digest), and the exact original command line it would run - what the confirmation quotes.</summary>
internal sealed record McpProposalView(McpServerProposal Proposal, string Digest, string CommandLine,
    string? Confirmation = null, bool LocalApprovalRequired = false);

/// <summary>
/// One MCP management call's outcome: on success <c>Server</c> (and, for an <c>add</c>, the pending
/// <c>Proposal</c> awaiting the user). On a refusal the code + message, and for an <c>add</c> the
/// <c>Proposal</c> that refusal carries AS DATA (the unknown connector, or - with <c>risk-ack-required</c> -
/// the exact hazard) so the surface can name it and show the verbatim confirmation.
/// </summary>
internal sealed record McpOutcome(bool Ok, string Code, McpServerView? Server = null,
    McpProposalView? Proposal = null, string? Message = null)
{
    /// <summary>A refusal, carrying the proposal the authority refused as data when there is one.</summary>
    public static McpOutcome Refused(string code, string? message = null,
        McpProposalView? proposal = null) => new(false, code, null, proposal, message);
}
