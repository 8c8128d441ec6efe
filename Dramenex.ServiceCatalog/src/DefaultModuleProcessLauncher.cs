/*
 * Starts a module as an operating-system process and wraps it behind IModuleProcess, so callers
 * read its id, start time, exit state and redirected output, wait for it or kill it without
 * touching Process directly. Start hands the ProcessStartInfo to Process.Start, and the private
 * wrapper forwards each member to that single Process.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Dramenex.ControlPlane;

namespace Dramenex.ServiceCatalog;

public sealed class DefaultModuleProcessLauncher : IModuleProcessLauncher
{
    public IModuleProcess Start(System.Diagnostics.ProcessStartInfo startInfo)
    {
        // Process.Start yields null when no new process was launched; that case becomes an
        // exception so the wrapper never holds null.
        return new ProcessModuleProcess(System.Diagnostics.Process.Start(startInfo)
            ?? throw new InvalidOperationException("Process did not start."));
    }

    private sealed class ProcessModuleProcess : IModuleProcess
    {
        private readonly System.Diagnostics.Process _process;

        public ProcessModuleProcess(System.Diagnostics.Process process)
        {
            _process = process;
        }

        public int Id => _process.Id;
        /// <summary>
        /// StartTime throws once the process has exited or cannot be queried, and those cases
        /// report null instead of failing the caller.
        /// </summary>
        public long? StartTimeUtcTicks
        {
            get
            {
                try
                {
                    return _process.StartTime.ToUniversalTime().Ticks;
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    return null;
                }
            }
        }
        public bool HasExited => _process.HasExited;
        /// <summary>
        /// Reading ExitCode before exit throws, so null here stands for still running.
        /// </summary>
        public int? ExitCode => _process.HasExited ? _process.ExitCode : null;
        public TextReader? StandardOutput => _process.StandardOutput;
        public TextReader? StandardError => _process.StandardError;

        public Task WaitForExitAsync(CancellationToken ct)
        {
            return _process.WaitForExitAsync(ct);
        }

        public void Kill(bool entireProcessTree)
        {
            _process.Kill(entireProcessTree);
        }
    }
}
