namespace Dramenex.Code.Server;

/// <summary>
/// How a submitted prompt's work runs: with the user approving steps, or on its own
/// (SubmitCodeAgentPromptRequest.Mode).
/// </summary>
public enum SupervisedWorkMode
{
    Supervised,
    Autonomous
}
