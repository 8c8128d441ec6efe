/*
 * Defines the string state names written to the journal for background tasks, and the Active set
 * of those not yet finished; Succeeded, Failed, Cancelled and Interrupted are outside it.
 */
namespace Dramenex.Daemon.BackgroundTasks;

public static class DaemonBackgroundTaskStates
{
    public const string Queued = "queued";
    public const string Running = "running";
    public const string WaitingForUser = "waiting_for_user";
    public const string Cancelling = "cancelling";
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string Interrupted = "interrupted";

    /// <summary>
    /// Ordinal comparison, so only the exact lowercase names count as active.
    /// </summary>
    public static readonly IReadOnlySet<string> Active = new HashSet<string>(StringComparer.Ordinal)
    {
        Queued,
        Running,
        WaitingForUser,
        Cancelling,
    };
}
