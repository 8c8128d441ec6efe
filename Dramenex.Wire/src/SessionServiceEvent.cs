/*
 * Defines a service-message SessionEvent whose Presentation sets how it is shown, with four
 * factories that each fix one Presentation value.
 */
namespace Dramenex.Wire;

/// <summary>
/// Presentation defaults to Detail, so new(text) builds the same record as Detail(text, null).
/// </summary>
public sealed record SessionServiceEvent(
    string Text,
    SessionServicePresentation Presentation = SessionServicePresentation.Detail,
    string Code = null,
    string Summary = null) : SessionEvent
{
    public static SessionServiceEvent Detail(string text, string code, string summary = null) =>
        new(text, SessionServicePresentation.Detail, code, summary);

    public static SessionServiceEvent Milestone(string text, string code, string summary = null) =>
        new(text, SessionServicePresentation.Milestone, code, summary);

    public static SessionServiceEvent Warning(string text, string code, string summary = null) =>
        new(text, SessionServicePresentation.Warning, code, summary);

    /// <summary>
    /// Unlike the constructor, each factory requires a code argument, though null is still
    /// accepted.
    /// </summary>
    public static SessionServiceEvent Error(string text, string code, string summary = null) =>
        new(text, SessionServicePresentation.Error, code, summary);
}
