/*
 * Immutable records for a list of machines, one item per machine with keys and timestamps.
 */
namespace Dramenex.Auth;

/// <summary>
/// LastSeenAtMs, RevokedAtMs and Priority are nullable; both public keys default to empty strings
/// and HostInstanceId to null when omitted.
/// </summary>
public sealed record MachineListItem(
    string MachineId,
    string PrincipalId, string Label, long CreatedAtMs,
    long? LastSeenAtMs, long? RevokedAtMs,
    string ProjectRoot, int? Priority, string Platform, string CapabilitiesJson,
    string SigningPublicKey = "", string KeyExchangePublicKey = "", string? HostInstanceId = null);

public sealed record MachineListResponse(IReadOnlyList<MachineListItem> Machines);
