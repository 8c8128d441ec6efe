namespace Dramenex.Code.Server;

/// <summary>Why a worker could not be admitted for a piece of work now, so the work stays queued.</summary>
internal enum ExecutionWorkerAdmissionQueueReason
{
    Unauthorized,
    Offline,
    Draining,
    Incompatible,
    NoCapacity,
}
