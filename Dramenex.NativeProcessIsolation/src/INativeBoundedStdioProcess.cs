namespace Dramenex.NativeProcessIsolation;

/// <summary>
/// One process started by <see cref="NativeBoundedStdioProcess.Start(string, IReadOnlyList{string}, string, IReadOnlyDictionary{string, string}, long, CancellationToken)"/>:
/// its standard streams, its exit, and the scope of processes it may have left behind.
/// </summary>
public interface INativeBoundedStdioProcess : IDisposable
{
    Stream StandardInput { get; }
    Stream StandardOutput { get; }
    Stream StandardError { get; }
    int ProcessId { get; }
    Task<int> WaitForExitAsync(CancellationToken cancellationToken = default);
    int GetActiveScopeProcessCount();
    Task<bool> WaitForScopeEmptyAsync(TimeSpan timeout, CancellationToken cancellationToken = default);
    void Kill();
}
