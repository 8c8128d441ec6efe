/*
 * An exception type carrying a fixed message that tells the user to attach a workspace.
 */
namespace Dramenex.CodeAgent.Runtime;

internal sealed class PlanWorkspaceRequiredException : InvalidOperationException
{
    public PlanWorkspaceRequiredException()
        : base("Plan mode needs a workspace before it can inspect source. Open or attach a project folder, then request the plan again. No code changes were made.")
    {
    }
}
