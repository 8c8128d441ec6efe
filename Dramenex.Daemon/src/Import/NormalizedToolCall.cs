/*
 * A tool invocation with its call id, its name and string-keyed arguments whose values may be
 * null.
 */
namespace Dramenex.Daemon.Import;

public sealed record NormalizedToolCall(
    string CallId,
    string Name,
    IReadOnlyDictionary<string, object?> Args);
