/*
 * Reports which backend an engine uses, why, and whether it fell back to CPU.
 */
namespace Dramenex.LiteRt.Runtime;

public interface ILocalLiteRtEngineDiagnostics
{
    LocalLiteRtBackend Backend { get; }

    string BackendReason { get; }

    bool UsedCpuFallback { get; }
}
