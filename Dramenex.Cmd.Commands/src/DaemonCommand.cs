/*
 * Implements the `daemon` command with `start`, `stop` and `status` subcommands. `start` resolves
 * the home directory, takes the extension-state maintenance lease, and applies the desktop
 * standalone policy. It may then hand control to the membership supervisor; otherwise it runs the
 * daemon host until cancelled and returns an exit code based on whether the daemon recorded state.
 * `status` builds a host only to resolve the status inspector and prints the snapshot as JSON or
 * text, with an exit code for each status kind. `stop` delegates to ByeCommand.StopDaemonAsync.
 */
using System.CommandLine;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Hosting;
using Dramenex.PlatformServices;
using Dramenex.ServiceCatalog;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dramenex.Cmd.Commands;

internal static class DaemonCommand
{
    /// <summary>
    /// Used only by `status --json`: properties are indented and camelCase, enums are written as
    /// camelCase strings instead of numbers, and null members such as an absent ReadError or
    /// ControlPing are left out.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static Command Build()
    {
        var cmd = new Command("daemon", "Manage the on-machine dramenex daemon.");

        var start = new Command("start", "Run the daemon in the foreground (Ctrl-C to stop).");
        // The parse result is ignored; the System.CommandLine cancellation token is what ends the
        // foreground daemon on Ctrl-C.
        start.SetAction(
            (_, ct) => RunAsync(ct));

        cmd.Subcommands.Add(start);

        var stop = new Command("stop", "Ask the running daemon to shut down.");
        stop.SetAction(
            (_, ct)
                => ByeCommand.StopDaemonAsync(ct));

        cmd.Subcommands.Add(stop);
        cmd.Subcommands.Add(BuildStatus());
        return cmd;
    }

    private static Command BuildStatus()
    {
        var statusCmd = new Command("status", "Inspect the running daemon (state file, PID, control-plane ping, sessions).");

        var jsonOpt = new Option<bool>("--json") { Description = "Emit the inspector result as JSON instead of a human-readable summary." };
        statusCmd.Options.Add(jsonOpt);

        statusCmd.SetAction(
            async (parseResult, ct) =>
            {
                // The host is built only to resolve the inspector from DI and is never run; the
                // using declaration disposes it when the action finishes.
                using var host = HostSetup.Create().Build();
                var inspector = host.Services.GetRequiredService<DaemonStatusInspector>();
                DaemonStatus snapshot = await inspector.InspectAsync(ct).ConfigureAwait(false);

                if (parseResult.GetValue(jsonOpt))
                {
                    Console.WriteLine(JsonSerializer.Serialize(snapshot, JsonOpts));
                }
                else
                {
                    PrintHumanReadable(snapshot);
                }

                // Scripts can branch on the exit code without parsing output: Running gives 0,
                // Unresponsive 2, Stale 3, and NotRunning or any other kind 1.
                return snapshot.Kind switch
                {
                    DaemonStatusKind.Running => 0,
                    DaemonStatusKind.Unresponsive => 2,
                    DaemonStatusKind.Stale => 3,
                    _ => 1,
                };
            });

        return statusCmd;
    }

    /// <summary>
    /// The lines printed depend on the status kind, and any section whose snapshot data is null is
    /// skipped rather than printed empty.
    /// </summary>
    private static void PrintHumanReadable(DaemonStatus snapshot)
    {
        Console.WriteLine();
        Console.WriteLine("  Daemon status");
        Console.WriteLine("  state file:   " + snapshot.StateFile);
        switch (snapshot.Kind)
        {
            case DaemonStatusKind.NotRunning:
                Console.WriteLine("  status:       not running");
                // A read error wins. The start hint appears only when there was no read error and
                // the state file is absent, so an existing but unreadable file gets neither the
                // hint nor a second message.
                if (snapshot.ReadError is { } err) Console.WriteLine("  read error:   " + err);
                else if (!File.Exists(snapshot.StateFile)) Console.WriteLine("  hint:         start it with `dramenex daemon start`");
                Console.WriteLine();
                return;

            case DaemonStatusKind.Stale:
                Console.WriteLine("  status:       stale (state file present, process gone)");
                // The recorded pid and the delete hint need the parsed state; without it, only the
                // status line is printed.
                if (snapshot.State is { } st)
                {
                    Console.WriteLine($"  recorded pid: {st.Pid}");
                    Console.WriteLine("  hint:         delete " + snapshot.StateFile + " or restart the daemon");
                }
                Console.WriteLine();
                return;

            case DaemonStatusKind.Running:
            case DaemonStatusKind.Unresponsive:
                // Running and Unresponsive share all the detail output below and differ only in
                // this status line.
                Console.WriteLine(snapshot.Kind == DaemonStatusKind.Running
                    ? "  status:       running"
                    : "  status:       process alive but control plane unreachable");
                if (snapshot.State is { } sr)
                {
                    Console.WriteLine($"  pid:          {sr.Pid}");
                    Console.WriteLine($"  control port: {sr.HttpPort}");
                    if (!string.IsNullOrEmpty(sr.StartedWithCliVersion))
                        Console.WriteLine("  cli version:  " + sr.StartedWithCliVersion);
                    // The start line is left out when the recorded timestamp is missing or cannot
                    // be parsed.
                    if (TryFormatUptime(sr.StartTimeIso, out var uptime, out var startedAt))
                        Console.WriteLine($"  started:      {startedAt} ({uptime} ago)");
                }
                if (snapshot.ControlPing is { } ping)
                {
                    var label = ping.Reachable ? "ok" : "unreachable";
                    // An empty or null reason adds nothing, so the line ends after the label.
                    var reason = string.IsNullOrEmpty(ping.Reason) ? "" : " — " + ping.Reason;
                    Console.WriteLine("  /ping:        " + label + reason);
                }
                if (snapshot.Sessions is { } sessions)
                {
                    Console.WriteLine($"  sessions:     {sessions.Count}");
                    foreach (var s in sessions.Items)
                    {
                        var id = s.SessionId ?? "?";
                        // A pid of zero or less is treated as unknown and omitted from the session
                        // line.
                        var pid = s.Pid > 0 ? $", pid={s.Pid}" : string.Empty;
                        var startedBy = string.IsNullOrEmpty(s.StartedBy) ? string.Empty : ", started-by=" + s.StartedBy;
                        Console.WriteLine($"      • flavor={s.Flavor}, id={id}{pid}{startedBy}");
                    }
                }
                Console.WriteLine();
                return;
        }
    }

    /// <summary>
    /// Returns false with both outputs empty when the timestamp is null, empty or unparsable; a
    /// string with no offset is read as UTC. Uptime shows the two largest units, for example 1 day
    /// 3 h 20 min becomes "1d 3h", 2 h 5 min becomes "2h 5m", and 45 s becomes "0m 45s".
    /// </summary>
    private static bool TryFormatUptime(string? startTimeIso, out string uptime, out string startedAt)
    {
        uptime = string.Empty;
        startedAt = string.Empty;
        if (string.IsNullOrEmpty(startTimeIso)) return false;
        if (!DateTimeOffset.TryParse(
                startTimeIso,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.RoundtripKind,
                out var parsed))
            return false;
        // The start time is shown in the local time zone, and the explicit offset keeps it
        // unambiguous.
        startedAt = parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
        var delta = DateTimeOffset.UtcNow - parsed;
        // A recorded start later than the current clock would produce a negative span; clamping
        // shows "0m 0s" instead of negative parts.
        if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;
        uptime = delta.TotalDays >= 1
            ? $"{delta.Days}d {delta.Hours}h"
            : delta.TotalHours >= 1
                ? $"{delta.Hours}h {delta.Minutes}m"
                : $"{delta.Minutes}m {delta.Seconds}s";
        return true;
    }

    /// <summary>
    /// Start is refused only when policy requires a cell host and none is alive; every other
    /// combination is allowed. The result depends on the two inputs alone.
    /// </summary>
    internal static StandaloneStartDecision EvaluateStandaloneStart(bool requiresCellHost, bool cellHostAlive)
    {
        if (!requiresCellHost || cellHostAlive)
        {
            return new StandaloneStartDecision(Allowed: true, Rejection: null);
        }

        const string rejection =
            "Dramenex daemon cannot start standalone on a desktop GUI session.\n" +
            "  Start Dramenex from the desktop app, or run:  dramenex cell\n" +
            "  (the cell hosts the daemon + REST + Web UI in one supervised process).\n" +
            "  On headless servers (no GUI), run:  dramenex daemon start";
        return new StandaloneStartDecision(Allowed: false, Rejection: rejection);
    }

    /// <summary>
    /// Rejection is null when Allowed is true; otherwise it holds the message written to stderr.
    /// </summary>
    internal readonly record struct StandaloneStartDecision(bool Allowed, string? Rejection);

    private static async Task<int> RunAsync(CancellationToken ct)
    {
        // The same home directory is passed to both the lease and the run, so both act on one
        // home.
        string homeDir = DramenexPaths.Resolve().HomeDir;
        return await RunUnderExtensionStateLeaseAsync(
            homeDir,
            () => RunOwnedAsync(homeDir, ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs runAsync only while holding the extension-state maintenance lease. The using
    /// declaration keeps the lease until the awaited run completes, then releases it.
    /// </summary>
    internal static async Task<int> RunUnderExtensionStateLeaseAsync(string homeDir, Func<Task<int>> runAsync)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        ArgumentNullException.ThrowIfNull(runAsync);

        using ExtensionStateMaintenanceLease? extensionStateLease
            = ExtensionStateMaintenanceLease.TryAcquire(homeDir);
        if (extensionStateLease is null)
        {
            Console.Error.WriteLine("[extension-state] the home is owned by a running host or maintenance operation.");
            // Failing to get the lease is reported on stderr but still exits 0, so it does not
            // count as a command failure.
            return 0;
        }

        return await runAsync().ConfigureAwait(false);
    }

    private static async Task<int> RunOwnedAsync(string homeDir, CancellationToken ct)
    {
        // The desktop policy is checked before any lock is taken or host built; a refused start
        // exits 1.
        StandaloneStartDecision decision = EvaluateStandaloneStart(
            requiresCellHost: DesktopDaemonPolicy.RequiresCellHostForDaemon(),
            cellHostAlive: CellHostPresenceStore.IsCellHostAlive());
        if (!decision.Allowed)
        {
            Console.Error.WriteLine(decision.Rejection);
            return 1;
        }

        // The supervisor branch runs only when DRAMENEX_MACHINE_MEMBERSHIP_RUNTIME is not exactly
        // "1" (ordinal comparison) and at least one membership home is found under the home
        // directory.
        if (!string.Equals(Environment.GetEnvironmentVariable("DRAMENEX_MACHINE_MEMBERSHIP_RUNTIME"), "1", StringComparison.Ordinal)
            && MachineMembershipDaemonSupervisor.DiscoverMembershipHomes(homeDir).Count > 0)
        {
            var paths = DramenexPaths.Resolve();
            // The lock is scoped to this block. If TryRunAsync returns false, the lock is released
            // before the ordinary daemon host below is built.
            await using var supervisorLock = DaemonInstanceLock.TryAcquire(paths.DaemonLockFile);
            if (supervisorLock is null)
            {
                Console.WriteLine($"A daemon membership supervisor already owns {paths.HomeDir}.");
                // A supervisor that already owns the home is not treated as an error, so the exit
                // code is 0.
                return 0;
            }

            if (await MachineMembershipDaemonSupervisor.TryRunAsync(homeDir, ct).ConfigureAwait(false))
            {
                return 0;
            }
        }

        var builder = HostSetup.Create();
        builder.ConfigureServices((ctx, services) => services.AddDramenexDaemonHost(ctx.Configuration));
        using var host = builder.Build();
        // The daemon records its state only once it is up; a run that ended before that was a
        // refusal (no credentials, another daemon on the home, a missing account binding).
        var daemon = host.Services.GetRequiredService<Dramenex.Hosting.Abstractions.IDaemonHost>();
        try
        {
            // Cancellation from Ctrl-C ends the run normally, and the exit code then depends only
            // on whether the daemon recorded state.
            await host.RunAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        return daemon.State is null ? 1 : 0;
    }
}
