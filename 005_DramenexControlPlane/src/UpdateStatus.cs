namespace Dramenex.ControlPlane;

/// <summary>
/// Record equality compares every field, so statuses that differ only in LastChecked or
/// FriendlyMessage are unequal.
/// </summary>
public sealed record UpdateStatus(
    string CurrentVersion,
    string LatestVersion,
    UpdateChannel Channel,
    bool UpdateAvailable,
    DateTimeOffset? LastChecked,
    string? Error,
    string FriendlyMessage);
