/*
 * Holds the result of a native controller recovery: its outcome, plus an optional owner and attach
 * ticket.
 */
using System.Text.Json;
using Dramenex.NativeProcessIsolation;

namespace Dramenex.Code.Server;

internal sealed record ExecutionNativeControllerRecoveryResult(
    ExecutionNativeControllerRecoveryOutcome Outcome,
    string? Owner = null,
    WorkflowVNextNativeAttachTicket? Ticket = null
)
{
    /// <summary>
    /// True only for the Adopted outcome.
    /// </summary>
    public bool Adopted => Outcome == ExecutionNativeControllerRecoveryOutcome.Adopted;
}
