using System;
using System.Collections.Generic;
using Dramenex.Contracts;

namespace Dramenex.Auth;

/// <summary>
/// One pending signaling invitation sent by a source client to a target machine.
/// </summary>
public sealed record SignalingInvitationListItem(
    string InvitationId,
    string SourceClientDeviceId,
    string SourceClientExchangePublicKey,
    string SourceTicketId,
    int ProtocolVersion,
    IReadOnlyList<string> Capabilities,
    long ExpiresAtMs
);

/// <summary>
/// Acceptance request sent by the target machine.
/// </summary>
public sealed record AcceptSignalingInvitationRequest(
    string ProofPublicKey
);

/// <summary>
/// Acceptance response returned after an invitation is accepted.
/// </summary>
public sealed record AcceptSignalingInvitationResponse(
    SignalingTicketResponse Ticket,
    string SourceClientExchangePublicKey,
    string SourceTicketId,
    long ExpiresAtMs
);

/// <summary>
/// Status response exposed while polling a signaling invitation.
/// </summary>
public sealed record SignalingInvitationStatusResponse(
    string InvitationId,
    string TargetMachineId,
    string TargetMachineExchangePublicKey,
    string SourceTicketId,
    string TargetTicketId,
    int ProtocolVersion,
    IReadOnlyList<string> Capabilities,
    long ExpiresAtMs,
    string State
);

/// <summary>
/// Domain exception for invitation errors.
/// </summary>
public sealed class SignalingInvitationException : Exception
{
    /// <summary>
    /// Creates a new invitation exception.
    /// </summary>
    /// <param name="code">Error code.</param>
    /// <param name="message">Error message.</param>
    public SignalingInvitationException(string code, string message)
        : base(message)
    {
        // The code is kept apart from the message, which goes to the base exception, so callers
        // can match on it without parsing text. It is get-only and set only here, so it never
        // changes after construction. Neither argument is checked, so a null or empty code is
        // stored as given.
        Code = code;
    }

    /// <summary>
    /// Error code.
    /// </summary>
    public string Code { get; }
}
