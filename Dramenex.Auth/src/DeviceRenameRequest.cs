namespace Dramenex.Auth;

/// <summary>
/// Body of <c>PATCH /auth/v1/devices/{id}</c>: updates the device's
/// human-readable label shown in the device picker.
/// </summary>
public sealed record DeviceRenameRequest(string Label);
