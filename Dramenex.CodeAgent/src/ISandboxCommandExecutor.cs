/*
 * Shell executor that also builds process start info for a command.
 */
using System.Diagnostics;

namespace Dramenex.CodeAgent;

public interface ISandboxCommandExecutor : IShellCommandExecutor
{
    ProcessStartInfo BuildShellCommand(string command, string workingDirectory);
}
