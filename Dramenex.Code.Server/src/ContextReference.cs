namespace Dramenex.Code.Server;

/// <summary>
/// A piece of context a client attaches to a code-agent session or prompt (CodeAgentDtos): what
/// kind of thing it is and which one.
/// </summary>
public sealed record ContextReference(string Kind, string Value);

/// <summary>
/// A context reference as the server rendered it into the prompt.
/// </summary>
public sealed record RenderedContextReference(string Kind, string Value, string Text);
