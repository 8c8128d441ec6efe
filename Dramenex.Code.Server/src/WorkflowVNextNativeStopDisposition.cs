/*
 * Ways a native stop is handled, from forwarding a cancel to detaching.
 */
namespace Dramenex.Code.Server;

internal enum WorkflowVNextNativeStopDisposition
{
    ForwardCancel,

    SuppressStaleCancel,

    Detach
}
