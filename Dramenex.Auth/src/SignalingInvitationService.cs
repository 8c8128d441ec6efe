using System.Collections.Concurrent;

namespace Dramenex.Auth;

/// <summary>
/// Lets a client device invite one of the account's machines into a signaling room. The client
/// gets its ticket at once; the machine lists its pending invitations and accepts one to get the
/// matching ticket. Invitations live in memory for the ticket lifetime.
/// </summary>
public sealed class SignalingInvitationService(SignalingTicketService tickets, DeviceAuthDatabase database)
{
    private sealed record Invitation(
        string Id, string AccountId, string SourceClientDeviceId, string SourceClientExchangePublicKey, string SourceTicketId,
        string TargetMachineId, string TargetMachineExchangePublicKey, int ProtocolVersion, IReadOnlyList<string> Capabilities,
        DateTimeOffset ExpiresAt, string State = "pending", string? TargetTicketId = null);

    private readonly ConcurrentDictionary<string, Invitation> _invitations = new(StringComparer.Ordinal);

    public async Task<CreateSignalingInvitationResponse> CreateAsync(AuthorizedAccountContext context, CreateSignalingInvitationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequireKind(context, client: true);
        context.Demand("signaling.connect");
        var (_, deviceId) = SignalingTicketService.SourcePeer(context);
        var sourceKey = await database.GetPeerExchangePublicKeyAsync(context.AccountId, SignalingPeerKinds.Client, deviceId, cancellationToken)
            ?? throw new SignalingInvitationException("source_peer_not_found", "The calling device is no longer active.");
        var machineId = request.TargetMachineId?.Trim() ?? string.Empty;
        var targetKey = await database.GetPeerExchangePublicKeyAsync(context.AccountId, SignalingPeerKinds.Machine, machineId, cancellationToken)
            ?? throw new SignalingInvitationException("target_peer_not_found", "The machine is not a live machine of this account.");
        var ticket = tickets.Issue(context, SignalingPeerKinds.Client, deviceId, SignalingPeerKinds.Machine, machineId,
            request.ProofPublicKey, request.ProtocolVersion, request.Capabilities);
        Purge();
        var invitation = new Invitation("sinv_" + Guid.NewGuid().ToString("N"), context.AccountId, deviceId, sourceKey, ticket.TicketId,
            machineId, targetKey, ticket.ProtocolVersion, ticket.Capabilities, DateTimeOffset.FromUnixTimeMilliseconds(ticket.ExpiresAtMs));
        _invitations[invitation.Id] = invitation;
        return new CreateSignalingInvitationResponse(invitation.Id, ticket, targetKey, ticket.ExpiresAtMs);
    }

    public Task<IReadOnlyList<SignalingInvitationListItem>> ListPendingAsync(AuthorizedAccountContext context, CancellationToken cancellationToken = default)
    {
        RequireKind(context, client: false);
        Purge();
        IReadOnlyList<SignalingInvitationListItem> pending = _invitations.Values
            .Where(i => i.State == "pending" && i.AccountId == context.AccountId && i.TargetMachineId == context.MachineId)
            .OrderBy(i => i.ExpiresAt)
            .Select(i => new SignalingInvitationListItem(i.Id, i.SourceClientDeviceId, i.SourceClientExchangePublicKey, i.SourceTicketId,
                i.ProtocolVersion, i.Capabilities, i.ExpiresAt.ToUnixTimeMilliseconds()))
            .ToArray();
        return Task.FromResult(pending);
    }

    public Task<AcceptSignalingInvitationResponse> AcceptAsync(AuthorizedAccountContext context, string invitationId, AcceptSignalingInvitationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequireKind(context, client: false);
        context.Demand("signaling.connect");
        var invitation = Find(context, invitationId, i => i.TargetMachineId == context.MachineId);
        if (invitation.State != "pending")
            throw new SignalingInvitationException("signaling_invitation_unavailable", "The invitation was already accepted.");
        var ticket = tickets.Issue(context, SignalingPeerKinds.Machine, invitation.TargetMachineId, SignalingPeerKinds.Client,
            invitation.SourceClientDeviceId, request.ProofPublicKey, invitation.ProtocolVersion, invitation.Capabilities);
        if (!_invitations.TryUpdate(invitation.Id, invitation with { State = "accepted", TargetTicketId = ticket.TicketId }, invitation))
            throw new SignalingInvitationException("signaling_invitation_unavailable", "The invitation was already accepted.");
        return Task.FromResult(new AcceptSignalingInvitationResponse(ticket, invitation.SourceClientExchangePublicKey, invitation.SourceTicketId,
            invitation.ExpiresAt.ToUnixTimeMilliseconds()));
    }

    public Task<SignalingInvitationStatusResponse> GetStatusAsync(AuthorizedAccountContext context, string invitationId, CancellationToken cancellationToken = default)
    {
        RequireKind(context, client: true);
        var invitation = Find(context, invitationId, i => i.SourceClientDeviceId == context.ClientDeviceId);
        return Task.FromResult(new SignalingInvitationStatusResponse(invitation.Id, invitation.TargetMachineId, invitation.TargetMachineExchangePublicKey,
            invitation.SourceTicketId, invitation.TargetTicketId ?? string.Empty, invitation.ProtocolVersion, invitation.Capabilities,
            invitation.ExpiresAt.ToUnixTimeMilliseconds(), invitation.State));
    }

    private static void RequireKind(AuthorizedAccountContext context, bool client)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (client && !context.IsClient)
            throw new SignalingInvitationException("client_principal_required", "Only a client device can do this.");
        if (!client && !context.IsMachine)
            throw new SignalingInvitationException("machine_principal_required", "Only a machine can do this.");
    }

    /// <summary>An unknown, expired or foreign invitation is reported alike.</summary>
    private Invitation Find(AuthorizedAccountContext context, string invitationId, Func<Invitation, bool> owns)
    {
        Purge();
        return _invitations.TryGetValue(invitationId ?? string.Empty, out var invitation) && invitation.AccountId == context.AccountId && owns(invitation)
            ? invitation
            : throw new SignalingInvitationException("signaling_invitation_unavailable", "The invitation is unknown or has expired.");
    }

    private void Purge()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var (id, invitation) in _invitations)
            if (invitation.ExpiresAt <= now) _invitations.TryRemove(id, out _);
    }
}
