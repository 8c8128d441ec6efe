namespace Dramenex.Cmd.Commands;

/// <summary>
/// `daemon stop` and `stack stop`: asks the running daemon to shut down through its control server
/// (POST /stop with the bearer token from the daemon state file). Exit 0 when the stop was
/// requested or no daemon is running, 1 when the daemon could not be reached or refused.
/// </summary>
internal static class ByeCommand
{
    public static async Task<int> StopDaemonAsync(CancellationToken ct)
    {
        // The daemon's state file stands in the machine's home (a linked home's membership home).
        var paths = Dramenex.HostSupervisor.DramenexHostPaths.Resolve(new Dictionary<string, string?> { ["DRAMENEX_HOME_DIR"] = HostSetup.ResolveMachinePaths().HomeDir });
        var supervisor = new Dramenex.HostSupervisor.HostSupervisor(paths, new Dramenex.HostSupervisor.BinaryLocator(),
            new Dramenex.HostSupervisor.DefaultProcessLauncher(), new Dramenex.HostSupervisor.DefaultFileOpener(), new HttpClient());
        var result = await supervisor.StopDaemonAsync(ct).ConfigureAwait(false);
        var text = result.Detail is null ? result.UserMessage : result.UserMessage + " (" + result.Detail + ")";
        (result.Success ? Console.Out : Console.Error).WriteLine(text);
        return result.Success ? 0 : 1;
    }
}
