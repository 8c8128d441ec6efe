using Dramenex.PlatformServices.Update;
using Microsoft.AspNetCore.Builder;

namespace Dramenex.Code.Server;

/// <summary>
/// Update-guardian gate wired into the cell startup path:
/// <list type="bullet">
///   <item>At startup, before binding the Core API port, ask
///   <see cref="UpdateGuardian"/> for the launch state (step 13). If it
///   reverted to a prior version the reverted process must exit cleanly.</item>
///   <item>On <c>ApplicationStarted</c>, confirm healthy (fire-and-forget) only
///   after both Cell and Core are alive (step 15).</item>
/// </list>
/// </summary>
internal static class CellUpdateGate
{
    /// <summary>
    /// Outcome of the startup guardian check. Held as a record so the caller can
    /// branch cleanly: <see cref="StopRequested"/> short-circuits the host
    /// (revert and terminal paths); otherwise the startup flow continues normally.
    /// </summary>
    internal sealed record BeginResult(bool RelaunchRequested, bool StopRequested, string? AttemptId)
    {
        /// <summary>
        /// The record is immutable, so one shared instance serves every path that has no attempt.
        /// </summary>
        public static BeginResult ContinueWithoutAttempt { get; } = new(RelaunchRequested: false, StopRequested: false, AttemptId: null);
    }

    /// <summary>
    /// Step 13: at process start, check whether the launch succeeded. Best-effort —
    /// non-Velopack installs just return <see cref="BeginResult.ContinueWithoutAttempt"/>;
    /// exceptions in the guardian call must never prevent cell startup.
    /// </summary>
    public static async Task<BeginResult> BeginAsync()
    {
        // The try also covers constructing the installation and guardian, so failures there still
        // fall back to a normal start.
        try
        {
            var installation = new VelopackUpdateInstallation();

            // Non-Velopack installs skip guardian logic entirely.
            if (!installation.Packaged)
            {
                return BeginResult.ContinueWithoutAttempt;
            }

            var guardian = installation.CreateGuardian();

            // Without a guardian the launch proceeds unmanaged.
            if (guardian is null)
            {
                return BeginResult.ContinueWithoutAttempt;
            }

            var outcome = await guardian.BeginLaunchAsync().ConfigureAwait(false);
            return MapOutcome(outcome);
        }
        catch (Exception ex)
        {
            // Update guardian failures must never block normal startup.
            // Console output only, since this runs early in startup.
            Console.WriteLine($"[dramenex-cell] update guardian begin-launch skipped (non-fatal): {ex.Message}");
            return BeginResult.ContinueWithoutAttempt;
        }
    }

    /// <summary>
    /// Maps a guardian <see cref="LaunchOutcome"/> onto the startup decision: a
    /// reverted process must exit cleanly without binding ports; a terminal
    /// repair state must stop before binding; otherwise the normal startup
    /// continues. Extracted so the branching is unit-testable without spinning up
    /// a host.
    /// </summary>
    internal static BeginResult MapOutcome(LaunchOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        // Checked before the terminal-state branch, so a reverted launch takes the clean-exit path
        // whatever its State is.
        if (outcome.RelaunchRequested)
        {
            // The detached apply helper handles the relaunch; we just exit cleanly here.
            Console.WriteLine(
                $"[dramenex-cell] update guardian reverted {outcome.RevertedFromVersion} → {outcome.Version}; " +
                "exiting cleanly; the detached apply helper owns relaunch.");
            // The detached helper owns relaunch, so this process only asks the host to stop and
            // never reports RelaunchRequested itself.
            return new BeginResult(RelaunchRequested: false, StopRequested: true, AttemptId: outcome.AttemptId);
        }

        // Terminal (manual-repair) → stop cleanly before binding.
        if (outcome.State is GuardianState.RecoveryRequired or GuardianState.Failed)
        {
            Console.Error.WriteLine(
                $"[dramenex-cell] update recovery for {outcome.Version} is terminal; " +
                "stopping until explicit installer repair.");
            return new BeginResult(RelaunchRequested: false, StopRequested: true, AttemptId: outcome.AttemptId);
        }

        // The attempt id travels on even when continuing, so RegisterConfirmOnStarted and
        // AbandonAddressConflictAsync target this same attempt; a null id makes both do nothing.
        return new BeginResult(RelaunchRequested: false, StopRequested: false, AttemptId: outcome.AttemptId);
    }

    /// <summary>
    /// Step 15: hook <see cref="Microsoft.Extensions.Hosting.IHostApplicationLifetime.ApplicationStarted"/>
    /// and confirm the launch via the platform guardian only after Cell and Core are
    /// both alive. Fire-and-forget — confirmation must not block the host startup
    /// task.
    /// </summary>
    public static void RegisterConfirmOnStarted(WebApplication app, string? attemptId)
    {
        ArgumentNullException.ThrowIfNull(app);

        // An empty or null id means BeginAsync did not start an attempt, so there is nothing to
        // confirm.
        if (string.IsNullOrEmpty(attemptId))
        {
            // Nothing to confirm — skip cleanly.
            return;
        }

        // ApplicationStarted callbacks run synchronously while the host signals startup; the
        // Task.Run below keeps the probe and confirm off that path.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            // Fire-and-forget. The host has been signalled "started"; we don't
            // want the confirm flow to participate in the host startup task.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The class keeps no state, so the installation and guardian are created again
                    // here instead of reused from BeginAsync.
                    var installation = new VelopackUpdateInstallation();
                    if (!installation.Packaged)
                    {
                        return;
                    }

                    var guardian = installation.CreateGuardian();
                    if (guardian is null)
                    {
                        return;
                    }

                    var probe = new DaemonHealthProbe();
                    // Waits up to 30 seconds for the core daemon. If it is not ready, the launch
                    // is left pending rather than abandoned or confirmed.
                    var daemonReady = await probe.ProbeReadyAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                    if (!daemonReady)
                    {
                        Console.WriteLine(
                            "[dramenex-cell] update guardian left launch pending: core daemon did not become ready.");
                        return;
                    }

                    // Confirmation happens only after both the host start signal and a ready
                    // daemon, matching the step 15 rule.
                    await guardian.ConfirmHealthyAsync(attemptId).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Non-fatal — confirmation failure logged and continue.
                    Console.WriteLine(
                        $"[dramenex-cell] update guardian confirm-healthy skipped (non-fatal): {ex.Message}");
                }
            });
        });
    }

    /// <summary>
    /// When Kestrel cannot bind the Core API port because the address is already
    /// in use, abandon the just-begun launch immediately. Best-effort — failures
    /// are logged and ignored.
    /// </summary>
    public static async Task AbandonAddressConflictAsync(string? attemptId)
    {
        // With no attempt id, there is no launch to abandon.
        if (string.IsNullOrEmpty(attemptId))
        {
            return;
        }

        try
        {
            var installation = new VelopackUpdateInstallation();
            if (!installation.Packaged)
            {
                return;
            }

            var guardian = installation.CreateGuardian();
            if (guardian is null)
            {
                return;
            }

            await guardian.AbandonLaunchAsync(attemptId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[dramenex-cell] update guardian abandon-launch skipped (non-fatal): {ex.Message}");
        }
    }

    internal static bool IsAddressAlreadyInUse(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // A bind conflict may be nested inside wrapper exceptions, so the whole InnerException
        // chain is walked. Only InnerException is followed, so sibling exceptions inside an
        // AggregateException are not inspected.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            // Either the Kestrel-specific exception or a raw socket error with AddressAlreadyInUse
            // counts as a port conflict.
            if (current is Microsoft.AspNetCore.Connections.AddressInUseException
                || current is System.Net.Sockets.SocketException
                {
                    SocketErrorCode: System.Net.Sockets.SocketError.AddressAlreadyInUse,
                })
            {
                return true;
            }
        }

        return false;
    }
}
