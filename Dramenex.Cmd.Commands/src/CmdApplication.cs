using System.CommandLine;
using Dramenex.Cmd.Commands;

namespace Dramenex.Cmd;

/// <summary>
/// The `dramenex` command line: every verb that is not `cell` or `server` lands here. Parse errors
/// (an unknown verb or option) print the usage and return System.CommandLine's error exit code.
/// </summary>
public static class CmdApplication
{
    public static Task<int> RunAsync(string[] args, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(args);
        var root = new RootCommand("Dramenex: the cell, its daemon and the machine tools.");
        root.Subcommands.Add(DaemonCommand.Build());
        root.Subcommands.Add(DoctorCommand.Build());
        root.Subcommands.Add(EvidenceCommand.Build());
        root.Subcommands.Add(InstallCommand.Build());
        root.Subcommands.Add(MachineCommand.Build());
        root.Subcommands.Add(PlatformServiceCommand.Build());
        root.Subcommands.Add(StackCommand.Build());
        return root.Parse(args).InvokeAsync(cancellationToken: cancellationToken);
    }
}
