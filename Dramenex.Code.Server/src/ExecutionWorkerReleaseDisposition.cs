namespace Dramenex.Code.Server;

/// <summary>How a worker admission lease ends when its hold is released.</summary>
internal enum ExecutionWorkerReleaseDisposition
{
    Completed,
    Failed,
    Cancelled,
}
