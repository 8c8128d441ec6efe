namespace Dramenex.Auth;

/// <summary>
/// Body of <c>GET /auth/v1/devices</c>: every device row enrolled under
/// the calling account, including ones with <c>RevokedAtMs</c> set
/// (clients use the null check to distinguish active vs revoked).
/// </summary>
public sealed record DeviceListResponse(IReadOnlyList<DeviceListItem> Devices);

/// <summary>
/// One row of the device list. Never exposes
/// <c>SignPublicKeyBase64</c>, revoke tokens, or the bearer-token hash —
/// the wire shape is deliberately narrow so a leaked response can't be
/// used to impersonate any of the listed devices.
///
/// <para><see cref="Online"/> + <see cref="LastActiveAtMs"/> report the
/// device's runtime presence.</para>
/// </summary>
public sealed record DeviceListItem(
    string DeviceId,
    string Product,
    string? Label,
    long CreatedAtMs,
    long? LastSeenAtMs,
    long? RevokedAtMs,
    bool IsCurrentDevice,
    bool Online = false,
    long? LastActiveAtMs = null,
    string PrincipalKind = "client");
