using Dramenex.Wire;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Resolved child-process launch settings for an adapter.
/// </summary>
public sealed record AdapterProcessConfig(
    string Command,
    IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, string> Env,
    string? WorkingDirectory = null,
    TimeSpan? ReadTimeout = null);

/// <summary>
/// A single chat message exchanged with an adapter's model.
/// </summary>
public sealed record AdapterChatMessage(string Role, string Content);
