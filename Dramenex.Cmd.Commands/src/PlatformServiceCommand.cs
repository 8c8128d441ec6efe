/*
 * Builds the "platform-service start" command, which checks a module id against the supported list
 * and finds the host executable next to the running binary or one directory above it. It then
 * starts that executable as a separate process with the module id as its argument. The command
 * returns 0 once the process has started, and 1 when the module is unknown, the binary is missing
 * or the start throws. It does not wait for the host process.
 */
using System.CommandLine;
using System.Diagnostics;
using Dramenex.PlatformServices;

namespace Dramenex.Cmd.Commands;

/// <summary>
/// <c>dramenex platform-service start --module {id}</c> — spawn the packaged out-of-process platform service host.
/// </summary>
internal static class PlatformServiceCommand
{
    public static Command Build()
    {
        var command = new Command(
            "platform-service",
            "Run a machine platform service module out-of-process.");

        var start = new Command(
            "start",
            "Start a platform service module.");

        var moduleOpt = new Option<string>("--module", "-m")
        {
            Description = "Platform service module id (e.g. dramenex.machine.remote).",
            Required = true,
        };
        start.Options.Add(moduleOpt);

        // Checks run cheapest first: the module id is checked before any file-system lookup. The
        // Process returned by Process.Start is not kept, so the command ends as soon as the child
        // has started.
        start.SetAction((ParseResult parseResult, CancellationToken _) =>
        {
            // The option is marked Required, so the parser rejects a missing --module before this
            // action runs; the null-forgiving operator relies on that.
            var moduleId = parseResult.GetValue(moduleOpt)!;

            if (!PlatformServiceDeployment.IsSupportedModule(moduleId))
            {
                Console.Error.WriteLine($"Unknown platform service module: {moduleId}");
                Console.Error.WriteLine($"Supported: {string.Join(", ", PlatformServiceModuleIds.All)}");
                return Task.FromResult(1);
            }

            var binaryPath = LocatePlatformServiceBinary();
            if (binaryPath is null)
            {
                Console.Error.WriteLine(
                    "dramenex-platform-service not found. Build Dramenex.PlatformServices.Host or publish win-x64.");
                return Task.FromResult(1);
            }

            try
            {
                // ArgumentList passes "--module" and the id as separate arguments, so an id
                // containing spaces is not split. With UseShellExecute false, the file is executed
                // directly rather than opened through the shell.
                var psi = new ProcessStartInfo
                {
                    FileName = binaryPath,
                    ArgumentList = { "--module", moduleId },
                    UseShellExecute = false,
                };
                Process.Start(psi);
                Console.WriteLine($"Started {moduleId} via {binaryPath}.");
                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to start platform service: {ex.Message}");
                return Task.FromResult(1);
            }
        });

        command.Subcommands.Add(start);
        return command;
    }

    /// <summary>
    /// Tries two paths in order: the directory of the current process's main module, then its
    /// parent. For a main module at /opt/d/bin/dramenex, it tries
    /// /opt/d/bin/dramenex-platform-service and then /opt/d/dramenex-platform-service, adding
    /// ".exe" on Windows. Returns null when the main module path is unavailable or neither file
    /// exists.
    /// </summary>
    private static string? LocatePlatformServiceBinary()
    {
        var baseDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);
        if (string.IsNullOrEmpty(baseDir))
        {
            return null;
        }

        var isWindows = OperatingSystem.IsWindows();
        var candidateName = isWindows
            ? "dramenex-platform-service.exe"
            : "dramenex-platform-service";

        var candidates = new[]
        {
            Path.Combine(baseDir, candidateName),
            Path.Combine(baseDir, "..", candidateName),
        };

        foreach (var candidate in candidates)
        {
            try
            {
                // GetFullPath collapses the ".." so the returned path is absolute. A candidate
                // whose path cannot be normalised is skipped instead of failing the search.
                var full = Path.GetFullPath(candidate);
                if (File.Exists(full))
                {
                    return full;
                }
            }
            catch
            {
                // Skip invalid candidates.
            }
        }

        return null;
    }
}
