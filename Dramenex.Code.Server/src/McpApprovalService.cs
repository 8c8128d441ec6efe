namespace Dramenex.Code.Server;

internal sealed record McpApprovalTicketView(
    string TicketId,
    string ProposalDigest,
    long ExpiresAt);

internal sealed record McpApprovalOutcome(
    bool Ok,
    string Code,
    McpApprovalTicketView? Ticket = null,
    string? Message = null)
{
    /// <summary>
    /// Refusals never carry a ticket and always report Ok as false.
    /// </summary>
    public static McpApprovalOutcome Refused(string code, string? message = null)
        => new(false, code, null, message);

    public static McpApprovalOutcome Issued(McpApprovalTicketView ticket)
        => new(true, "approval_issued", ticket);
}
