namespace Dramenex.ControlPlane;

/// <summary>
/// Record equality compares every field, so statuses that differ only in LastCheckedAt or
/// Message are unequal.
/// </summary>
public sealed record UpdateStatus(
    string CurrentVersion,
    string? AvailableVersion,
    UpdateChannel Channel,
    bool DownloadAvailable,
    DateTimeOffset? LastCheckedAt,
    string? ErrorMessage,
    string Message);
