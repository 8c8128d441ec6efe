/*
 * Entry point that first lets Velopack handle update hooks, then uses the first argument to
 * dispatch helper subcommands, and otherwise picks a CLI, server or cell mode. Crash telemetry and
 * the publisher trust-root check apply only to what follows them, so the git-askpass and
 * supervisor helpers run without either, and the update-apply and check subcommands run before the
 * trust-root check. Server and cell launches pass through a shared sequence before the web host is
 * built: the update gate (cell only), the cell instance lock, and then one home-directory lease.
 * Each conflict ends the process with a status code instead of starting a second host.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dramenex.Code.Server;
using Dramenex.Cmd;
using Dramenex.Daemon.Hosting;
using Dramenex.Daemon.Sessions;
using Dramenex.ExtensionHost;
using Dramenex.NativeProcessIsolation;
using Dramenex.PlatformServices.Telemetry;
using Dramenex.PlatformServices.Update;
using Dramenex.ServiceCatalog;

internal static class Program
{
    public static int Main(string[] args)
    {
        // Runs before any argument is inspected, so update handling comes ahead of every
        // subcommand, including the helper modes below.
        Velopack.VelopackApp.Build()
            // Automatic update apply on startup is disabled on macOS.
            .SetAutoApplyOnStartup(!OperatingSystem.IsMacOS())
            .Run();
        // args[1..] drops the subcommand name, so ["git-askpass", "Password:"] passes
        // ["Password:"] to the helper.
        if (args.Length > 0 && args[0] == "git-askpass")
        {
            // Invoked by git as the askpass helper.
            return GitAskpassHelper.RunAsync(args[1..]).GetAwaiter().GetResult();
        }

        if (args.Length > 0 && args[0] == "native-mxc-supervisor")
            return NativeMxcLinuxSupervisor.RunAsync(args[1..]).GetAwaiter().GetResult();

        // The using declaration keeps the reporter installed for the whole RunAsync call and
        // disposes it on return or exception.
        using var crashTelemetry = CrashTelemetryReporter.InstallFromEnvironment("dramenex-code", "dramenex", null);
        return RunAsync(args).GetAwaiter().GetResult();
    }

    private static async Task<int> RunAsync(string[] args)
    {
        // These subcommands return before the trust-root check. The later three compare ordinally,
        // so a differently cased flag falls through to normal routing.
        if (args.Length > 0 && args[0] == "--mac-update-apply")
            return await MacOsUpdateApply.RunCliAsync(args[1..]).ConfigureAwait(false);

        if (args.Length > 0 && string.Equals(args[0], "runner-pin-check", StringComparison.Ordinal))
            return RunnerPinCheck.RunCli(args[1..], Console.Out);

        if (args.Length > 0 && string.Equals(args[0], "--publisher-root-check", StringComparison.Ordinal))
            return PublisherRootCheck.Run(Console.Out, Console.Error);

        if (args.Length > 0 && string.Equals(args[0], "--native-runtime-check", StringComparison.Ordinal))
            return NativeRuntimeCheck.Run(Console.Out, Console.Error);

        // A nonzero status stops startup before any mode is chosen.
        var publisherRootStatus = EnsurePublisherRootForStartup(Console.Error);
        if (publisherRootStatus != 0)
            return publisherRootStatus;

        var mode = EntryRouter.Decide(args, Environment.GetEnvironmentVariable);
        switch (mode)
        {
            case EntryMode.Cli:
                return await CmdApplication.RunAsync(args).ConfigureAwait(false);

            case EntryMode.Server:
            case EntryMode.Cell:
            {
                var cellMode = mode == EntryMode.Cell;
                // Only cell mode begins an update attempt. Server mode gets
                // ContinueWithoutAttempt, so the gate's AttemptId matters only when cellMode is
                // true.
                var updateGate = cellMode
                    ? await CellUpdateGate.BeginAsync().ConfigureAwait(false)
                    : CellUpdateGate.BeginResult.ContinueWithoutAttempt;
                // A requested relaunch exits with 70, and a requested stop exits with 0, before
                // any lock is taken.
                if (updateGate.RelaunchRequested)
                    return 70;
                if (updateGate.StopRequested)
                    return 0;

                // When DRAMENEX_MCP_TOOL_GROUP equals "memory" (case-insensitive), the process
                // skips the cell instance lock. Every other cell launch must own
                // cell.instance.lock in the resolved home directory.
                var cellMutatingMemory = StringComparer.OrdinalIgnoreCase.Equals(
                    Environment.GetEnvironmentVariable("DRAMENEX_MCP_TOOL_GROUP"),
                    "memory");
                using var cellInstanceLock = cellMode && !cellMutatingMemory
                    ? DaemonInstanceLock.TryAcquire(Path.Combine(
                        CellWebHost.ResolveHomeDir(), "cell.instance.lock"))
                    : null;
                // A duplicate cell abandons its update attempt as an address conflict and exits 0.
                if (cellMode && cellInstanceLock is null && !cellMutatingMemory)
                {
                    await CellUpdateGate.AbandonAddressConflictAsync(updateGate.AttemptId).ConfigureAwait(false);
                    Console.Error.WriteLine("[dramenex-cell] this profile is already owned by another live cell; the duplicate launch will not be restarted.");
                    return 0;
                }

                var memoryMutatingWorker = StringComparer.OrdinalIgnoreCase.Equals(
                    Environment.GetEnvironmentVariable("DRAMENEX_MCP_TOOL_GROUP"),
                    "memory");
                var memoryHome = CellWebHost.ResolveHomeDir();
                // Exactly one lease is attempted: memory workers take the worker lease and every
                // other launch takes the maintenance lease. Each using declaration releases its
                // lease when RunAsync returns.
                using var memoryWorkerLease = memoryMutatingWorker
                    ? ExtensionStateMemoryWorkerLease.TryAcquire(memoryHome)
                    : null;
                if (memoryMutatingWorker && memoryWorkerLease is null)
                {
                    Console.Error.WriteLine("[extension-state] a recovery operation or memory worker already owns this home.");
                    return 0;
                }

                using var extensionStateLease = memoryMutatingWorker
                    ? null
                    : ExtensionStateMaintenanceLease.TryAcquire(memoryHome);
                if (!memoryMutatingWorker && extensionStateLease is null)
                {
                    // Server mode has no update attempt to abandon.
                    if (cellMode)
                        await CellUpdateGate.AbandonAddressConflictAsync(updateGate.AttemptId).ConfigureAwait(false);
                    Console.Error.WriteLine("[extension-state] the home is owned by a running host or maintenance operation.");
                    return 0;
                }

                var hostArgs = EntryRouter.ResolveHostArgs(
                    args, mode, Environment.GetEnvironmentVariable);
                var hostMode = cellMode ? CellHostOptions.Cell : CellHostOptions.CodeServer;
                var app = CellWebHost.Build(hostArgs, hostMode);
                // Confirmation of the update attempt is tied to the host starting, so a launch
                // that fails before that is never confirmed.
                if (cellMode)
                    CellUpdateGate.RegisterConfirmOnStarted(app, updateGate.AttemptId);
                Console.WriteLine($"[{(cellMode ? "dramenex-cell" : "dramenex-server")}] listening on {string.Join(", ", app.Urls)}");
                try
                {
                    // Waits until the host shuts down; a normal shutdown returns 0.
                    await app.RunAsync().ConfigureAwait(false);
                    return 0;
                }
                catch (Exception ex) when (cellMode && CellUpdateGate.IsAddressAlreadyInUse(ex))
                {
                    await CellUpdateGate.AbandonAddressConflictAsync(updateGate.AttemptId).ConfigureAwait(false);
                    Console.Error.WriteLine("[dramenex-cell] configured endpoint is already in use; launch attempt excluded from update health accounting.");
                    return 98;
                }
            }
        }

        // Reached only for an entry mode other than Cli, Server or Cell.
        throw new InvalidOperationException($"Unhandled entry mode {mode}.");
    }

    /// <summary>
    /// Ensures the publisher trust root before the host starts. A configuration
    /// refusal is reported as a startup failure.
    /// </summary>
    internal static int EnsurePublisherRootForStartup(TextWriter standardError)
        => EnsurePublisherRootForStartup(standardError, PublisherTrustRoot.EnsureDaemonStartup);
    /// <summary>
    /// The Action parameter lets the check be substituted. Only PublisherRootConfigurationException
    /// becomes status 78; any other exception propagates to the caller.
    /// </summary>
    internal static int EnsurePublisherRootForStartup(TextWriter standardError, Action ensurePublisherRoot)
    {
        try
        {
            ensurePublisherRoot();
            return 0;
        }
        catch (PublisherRootConfigurationException ex)
        {
            standardError.WriteLine($"[publisher-root] startup refused: {ex.Code}");
            return 78; // EX_CONFIG
        }
    }
}
