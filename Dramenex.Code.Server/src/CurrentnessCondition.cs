namespace Dramenex.Code.Server;

/// <summary>
/// Whether a project's intelligence is current with the project (ConfigureProjectIntelligenceRequest).
/// </summary>
public enum CurrentnessCondition
{
    Unknown,
    Current,
    Stale
}
