/*
 * Defines a runtime event that carries display text, an optional code and an optional summary,
 * along with four factory methods. Each factory sets one presentation level, so the caller picks
 * the severity by choosing which method to call.
 */
namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// CodeAgent-specific presentation events.
/// </summary>
public sealed record CodeAgentServiceEvent(
    string Text,
    Dramenex.Wire.SessionServicePresentation Presentation = Dramenex.Wire.SessionServicePresentation.Detail,
    string? Code = null,
    string? Summary = null) : CodeAgentRuntimeEvent
{
    /// <summary>
    /// Only this factory accepts a null code.
    /// </summary>
    public static CodeAgentServiceEvent Detail(string text, string? code, string? summary = null)
        => new(text, Dramenex.Wire.SessionServicePresentation.Detail, code, summary);

    /// <summary>
    /// Milestone, Warning and Error take a non-nullable code.
    /// </summary>
    public static CodeAgentServiceEvent Milestone(string text, string code, string? summary = null)
        => new(text, Dramenex.Wire.SessionServicePresentation.Milestone, code, summary);

    public static CodeAgentServiceEvent Warning(string text, string code, string? summary = null)
        => new(text, Dramenex.Wire.SessionServicePresentation.Warning, code, summary);

    /// <summary>
    /// Error only sets the presentation field and throws nothing.
    /// </summary>
    public static CodeAgentServiceEvent Error(string text, string code, string? summary = null)
        => new(text, Dramenex.Wire.SessionServicePresentation.Error, code, summary);
}
