using Dramenex.Auth;
using Dramenex.Contracts;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextSdkActionExecutor : IWorkflowVNextSdkActionExecutor
{
}

