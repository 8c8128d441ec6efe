namespace Dramenex.Auth;

/// <summary>
/// Body of <c>GET /auth/v1/me</c>, shared with clients so the wire
/// shape has a single source of truth.
///
/// <para><see cref="AccountId"/> is bare (no "acc-" or "t-" prefix) —
/// the UUID-only form of the account id for device-bound callers, or
/// the unprefixed member UUID for end-user web-session callers.</para>
///
/// <para><see cref="PrincipalKind"/> is "client" for a paired device,
/// "user" for an end-user signed in via HttpOnly cookie or PAT.</para>
/// </summary>
public sealed record DeviceMeResponse(
    string AccountId,
    string PrincipalId,
    string DeviceId,
    string Product,
    string Label,
    IReadOnlyList<string> Scopes,
    long? LastSeenAtMs,
    string PrincipalKind = "client");
