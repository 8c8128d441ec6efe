/*
 * Immutable records that the update service hands to callers: a snapshot of update status and the
 * outcome of a download or apply request. The static factories set the fixed fields for each
 * outcome, so Started, Reason and AppliedVersion always match the case that was chosen.
 */
namespace Dramenex.PlatformServices.Update;

public sealed record UpdateStatus
{
    public required string CurrentVersion { get; init; }

    public required bool Packaged { get; init; }

    public bool UpdateAvailable { get; init; }

    public string? LatestVersion { get; init; }

    /// <summary>
    /// Free-form state string; the status service produces "unsupported", "downloading",
    /// "downloaded", "ready", "update-available" and "up-to-date".
    /// </summary>
    public required string State { get; init; }

    /// <summary>
    /// Null unless a download is running or finished; 0–100 otherwise.
    /// </summary>
    public int? DownloadPercent { get; init; }

    public DateTime? LastCheckedUtc { get; init; }

    public GuardianState GuardianState { get; init; }

    /// <summary>
    /// Snapshot for builds without an update install. DownloadPercent is left at its null default
    /// and GuardianState is Idle.
    /// </summary>
    public static UpdateStatus Unsupported(string currentVersion)
    {
        return new UpdateStatus
        {
            CurrentVersion = currentVersion,
            Packaged = false,
            UpdateAvailable = false,
            LatestVersion = null,
            State = "unsupported",
            LastCheckedUtc = null,
            GuardianState = GuardianState.Idle,
        };
    }
}

public sealed record UpdateApplyResult
{
    public required bool Started { get; init; }

    /// <summary>
    /// Short machine-readable code: "applied" or "downloaded" from the factories, or whatever the
    /// caller passes to NotAvailable, such as "no-update" or "error".
    /// </summary>
    public required string Reason { get; init; }

    public required string Message { get; init; }

    public string? AppliedVersion { get; init; }

    public required UpdateStatus Status { get; init; }

    public static UpdateApplyResult Applied(string version, UpdateStatus status)
    {
        return new UpdateApplyResult
        {
            Started = true,
            Reason = "applied",
            Message = $"Applying update {version}.",
            AppliedVersion = version,
            Status = status,
        };
    }

    /// <summary>
    /// Started is true even though nothing has been installed yet. AppliedVersion carries the
    /// version that was downloaded.
    /// </summary>
    public static UpdateApplyResult Downloaded(string version, UpdateStatus status)
    {
        return new UpdateApplyResult
        {
            Started = true,
            Reason = "downloaded",
            Message = $"Downloaded update {version}; ready to restart.",
            AppliedVersion = version,
            Status = status,
        };
    }

    /// <summary>
    /// Started is false and AppliedVersion is null; the caller chooses the reason code and message.
    /// </summary>
    public static UpdateApplyResult NotAvailable(string reason, string message, UpdateStatus status)
    {
        return new UpdateApplyResult
        {
            Started = false,
            Reason = reason,
            Message = message,
            AppliedVersion = null,
            Status = status,
        };
    }
}
