using System.IO.Pipes;
using System.Text;

namespace Dramenex.Code.Server;

/// <summary>
/// `dramenex git-askpass --pipe &lt;name&gt; --prompt &lt;text&gt;`: git's askpass helper. It reads the one
/// newline-terminated value the daemon's credential channel serves on the named pipe and prints it
/// for git.
/// </summary>
internal static class GitAskpassHelper
{
    public static async Task<int> RunAsync(string[] args)
    {
        string? pipeName = null;
        for (var index = 0; index + 1 < args.Length; index++)
        {
            if (args[index] == "--pipe")
                pipeName = args[index + 1];
        }
        if (string.IsNullOrWhiteSpace(pipeName))
        {
            Console.Error.WriteLine("git-askpass: --pipe is required.");
            return 2;
        }

        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.In, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10_000).ConfigureAwait(false);
        using var reader = new StreamReader(pipe, new UTF8Encoding(false));
        var value = await reader.ReadLineAsync().ConfigureAwait(false) ?? string.Empty;
        Console.Out.Write(value + "\n");
        return 0;
    }
}
