using System.Diagnostics;

namespace Dramenex.ExtensionHost;

/// <summary>A sidecar process instance that is safe to act on after an arbitrary delay.</summary>
/// <remarks>
/// A pid on its own is not an identity: operating systems recycle pids, so an integer recorded at launch
/// may by the time a caller acts on it name an unrelated process. The start time makes the pair — pid and
/// its start time — identify one process instance; the pair is what the session invariant is about.
/// </remarks>
public readonly record struct SidecarProcessIdentity(int ProcessId, DateTimeOffset StartTimeUtc)
{
    /// <inheritdoc />
    public override string ToString() => $"{ProcessId}@{StartTimeUtc:O}";
}

/// <summary>Run-time probing of process instances by their <see cref="SidecarProcessIdentity"/>.</summary>
public static class SidecarProcesses
{
    /// <summary>
    /// How far a currently-observed start time may differ from a recorded one and still denote the same
    /// instance.
    /// </summary>
    public static readonly TimeSpan StartTimeTolerance = TimeSpan.FromSeconds(2);

    /// <summary>Snapshots <paramref name="process"/> as an identity, or <see langword="null"/> once it has exited.</summary>
    public static SidecarProcessIdentity? TryIdentify(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        try
        {
            // StartTime throws InvalidOperationException once the process has exited, which is
            // what makes this return null. Converting to UTC keeps the recorded instant comparable
            // with later reads in any local zone.
            return new SidecarProcessIdentity(process.Id, new DateTimeOffset(process.StartTime.ToUniversalTime()));
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether <paramref name="process"/> is still the live instance <paramref name="identity"/> names —
    /// the same pid, not having exited, and started at the recorded instant. A process that cannot be
    /// inspected at all is not the instance this probe can vouch for.
    /// </summary>
    public static bool Matches(Process process, SidecarProcessIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(process);
        try
        {
            // The pid is compared first. HasExited is checked before StartTime so an exited
            // instance never matches on start time alone.
            if (process.Id != identity.ProcessId || process.HasExited)
            {
                return false;
            }

            // A 2-second window: recorded 12:00:00.000 and observed 12:00:01.500 match, but
            // observed 12:00:02.500 does not.
            return Within(process.StartTime.ToUniversalTime(), identity.StartTimeUtc);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Probes the sidecar with no live handle in hand. A missing pid means the sidecar is gone; a present
    /// pid counts as live only while it still matches <paramref name="identity"/>.
    /// </summary>
    public static SidecarProcessState Probe(SidecarProcessIdentity identity)
    {
        Process process;
        try
        {
            // GetProcessById throws ArgumentException when no process has this pid, so the sidecar
            // counts as gone.
            process = Process.GetProcessById(identity.ProcessId);
        }
        catch (ArgumentException)
        {
            return SidecarProcessState.Gone;
        }
        catch (InvalidOperationException)
        {
            return SidecarProcessState.Gone;
        }

        // A process that exits between resolution and the read below has been ended, not recycled.
        using (process)
        {
            try
            {
                // Matches catches only InvalidOperationException, so a start time that cannot be
                // read (Win32Exception) reaches the catch below. That result is Unverifiable
                // rather than Gone, because the pid still exists.
                return Matches(process, identity) ? SidecarProcessState.Live : SidecarProcessState.Gone;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return SidecarProcessState.Unverifiable;
            }
        }
    }

    /// <summary>
    /// left is a UTC DateTime, so the offset is zero. Duration makes the comparison symmetric, so a
    /// clock read early or late is treated alike.
    /// </summary>
    private static bool Within(DateTime left, DateTimeOffset right) =>
        (new DateTimeOffset(left) - right).Duration() <= StartTimeTolerance;
}
