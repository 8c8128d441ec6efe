using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// Held for the whole run of the memory MCP worker (`dramenex server` with
/// DRAMENEX_MCP_TOOL_GROUP=memory), so a home has at most one memory worker. The cell that started
/// the worker keeps <see cref="ExtensionStateMaintenanceLease"/> meanwhile, so this lease has its
/// own lock file beside that one. Null from TryAcquire means another holder has it.
/// </summary>
internal sealed class ExtensionStateMemoryWorkerLease : IDisposable
{
    private readonly InstalledPackageFileLock _fileLock;
    private bool _disposed;

    private ExtensionStateMemoryWorkerLease(InstalledPackageFileLock fileLock) => _fileLock = fileLock;

    public static string LockPathForHome(string homeDirectory) => Path.Combine(
        Path.GetDirectoryName(ExtensionStateMaintenanceLease.LockPathForHome(homeDirectory))!,
        "extension-state-memory-worker.lock");

    public static ExtensionStateMemoryWorkerLease? TryAcquire(string homeDirectory)
    {
        var lockPath = LockPathForHome(homeDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
        var fileLock = InstalledPackageFileLock.TryAcquire(lockPath);
        return fileLock is null ? null : new ExtensionStateMemoryWorkerLease(fileLock);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _fileLock.Dispose();
    }
}
