/*
 * Immutable record pairing a numeric status code with accompanying text.
 */
namespace Dramenex.Daemon.Sessions.Isolation;

internal sealed record ServerOnlyControlDispatchResult(int StatusCode, string Text)
{
}
