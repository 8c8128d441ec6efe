/*
 * Request and response records for creating a signaling invitation; the response adds a ticket,
 * the target's exchange key and an expiry in milliseconds.
 */
namespace Dramenex.Auth;

public sealed record CreateSignalingInvitationRequest(
    string TargetMachineId,
    string ProofPublicKey,
    int ProtocolVersion,
    IReadOnlyList<string> Capabilities);

public sealed record CreateSignalingInvitationResponse(
    string InvitationId,
    SignalingTicketResponse Ticket,
    string TargetMachineExchangePublicKey,
    long ExpiresAtMs);
