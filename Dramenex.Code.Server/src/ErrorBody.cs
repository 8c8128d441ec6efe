namespace Dramenex.Code.Server;

/// <summary>
/// A JSON error answer: { "error": code }.
/// </summary>
internal sealed record ErrorBody(string Error);
