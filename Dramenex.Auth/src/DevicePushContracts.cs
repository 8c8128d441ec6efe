namespace Dramenex.Auth;

/// <summary>
/// Body of <c>POST /auth/v1/devices/me/push-token</c>: registers an APNs
/// (iOS) or FCM (Android) token for push wakes.
/// </summary>
public sealed record DevicePushTokenRequest(string Token, string Provider);

/// <summary>
/// One device's push-target tuple.
/// </summary>
public sealed record DevicePushTarget(string DeviceId, string Token, string Provider);
