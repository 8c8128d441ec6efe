namespace Dramenex.Auth;

/// <summary>
/// Read-only view of whether the desktop is currently connected.
///
/// <para>Distinct from <see cref="DevicePushTarget"/>: there's no token,
/// just enough to render an "is online" badge plus a relative
/// "last seen" timestamp.</para>
/// </summary>
public sealed record DeviceRuntimePresence(bool Online, long LastActiveAtMs);
