/*
 * Callers write input, resize, read Output, and await or force exit; Pid and ExitCode are nullable
 * until known.
 */
namespace Dramenex.Daemon.Sessions;

/// <summary>Pseudo-terminal backend behind a shell session.</summary>
internal interface IPtyBackend : IDisposable
{
    int? Pid { get; }
    int? ExitCode { get; }
    Stream Output { get; }

    Task WriteAsync(string data, CancellationToken ct);
    void Resize(int cols, int rows);
    Task WaitForExitAsync(CancellationToken ct);
    Task KillAsync(string signal, CancellationToken ct);
}
