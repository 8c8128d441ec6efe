/*
 * Declares the interfaces the cell server uses to reach outside components: a daemon runtime
 * demand, a client and a process factory for the core Pglite owner, a host secret service, and a
 * store that moves machine-bound integration accounts between machines. Only signatures are given,
 * so hosts or tests can swap in implementations behind them.
 */
using System.Diagnostics;
using Dramenex.PlatformServices;

namespace Dramenex.Code.Server;

internal interface ICellDaemonRuntimeDemand { Task<bool> EnsureRuntimeAsync(string accountId, CancellationToken cancellationToken); }

internal interface ICorePgliteOwnerClient
{
    Task<bool> IsHealthyAsync(LanvedorCellCapabilities.PgliteCapability capability, CancellationToken cancellationToken);
    Task<bool> RequestStopAsync(LanvedorCellCapabilities.PgliteCapability capability, CancellationToken cancellationToken);
}

internal interface ICorePgliteProcessFactory
{
    /// <summary>
    /// Start and GetById both return an IDisposable handle, so the caller owns each handle and must
    /// dispose it, whether the process was launched or only looked up.
    /// </summary>
    ICorePgliteProcessHandle Start(ProcessStartInfo startInfo);
    ICorePgliteProcessHandle GetById(int processId);
}

internal interface ICorePgliteProcessHandle : IDisposable
{
    int Id { get; }
    bool HasExited { get; }
    int ExitCode { get; }
    string ProcessName { get; }
    DateTime StartTimeUtc { get; }
    TextReader StandardOutput { get; }
    TextReader StandardError { get; }
    Task WaitForExitAsync(CancellationToken cancellationToken);
    void Kill(bool entireProcessTree);
}

public interface IHostSecretService
{
    HostSecretSlot Put(string key, string value);
    bool TryReveal(string key, out string value);
    bool TryRevealVersion(string key, int version, out string value);
    HostSecretSlot Metadata(string key);
    bool Delete(string key);
    bool Revoke(string key);
    /// <summary>
    /// The operationId given here is the key later passed to RollbackCopiedSlots or
    /// FinalizeCopiedSlots, so the caller must keep it to settle the copied slots.
    /// </summary>
    IReadOnlyList<HostSecretSlot> CopySlots(string operationId, IReadOnlyList<HostSecretSlotCopyRequest> requests);
    void RollbackCopiedSlots(string operationId);
    void FinalizeCopiedSlots(string operationId);
}

public interface IMachineBoundIntegrationAccountStore { int ReassignMachineBoundIntegrationAccounts(string accountId, string oldMachineId, string newMachineId); }
