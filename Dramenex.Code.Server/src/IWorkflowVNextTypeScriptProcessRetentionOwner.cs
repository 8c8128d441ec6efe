/*
 * Receives TypeScript stdio processes to retain while unconfirmed, and is notified when a
 * confirmed process's scope is disposed.
 */
using Dramenex.NativeProcessIsolation;

namespace Dramenex.Code.Server;

internal interface IWorkflowVNextTypeScriptProcessRetentionOwner
{
    void RetainForUnconfirmedProcess(INativeBoundedStdioProcess process);

    void OnConfirmedProcessScopeDisposed(INativeBoundedStdioProcess process);
}
