namespace Dramenex.CodeAgent.Providers;

/// <summary>
/// Framework-neutral representation of a LiteRT-LM conversation message.
/// </summary>
public sealed class LocalLiteRtMessage
{
    public LocalLiteRtMessage(
        LocalLiteRtMessageRole role,
        IEnumerable<LocalLiteRtMessageContent> contents)
    {
        ArgumentNullException.ThrowIfNull(contents);
        Role = role;
        // The caller's sequence is enumerated once and copied, so later changes to it never reach
        // this message. A null sequence throws; an empty one gives a message with no contents.
        Contents = Array.AsReadOnly(contents.ToArray());
    }

    public LocalLiteRtMessageRole Role { get; }
    public IReadOnlyList<LocalLiteRtMessageContent> Contents { get; }

    /// <summary>
    /// The constructor copies Contents again, so the snapshot gets its own read-only array while
    /// sharing the immutable content records.
    /// </summary>
    internal LocalLiteRtMessage Snapshot() => new(Role, Contents);
}

/// <summary>Base type of the message content hierarchy.</summary>
public abstract record LocalLiteRtMessageContent;

public sealed record LocalLiteRtTextContent(string Text) : LocalLiteRtMessageContent;

/// <summary>Model-requested tool invocation preserved in the native transcript.</summary>
public sealed record LocalLiteRtFunctionCall(
    string CallId,
    string Name,
    string ArgumentsJson) : LocalLiteRtMessageContent;

/// <summary>Tool result supplied back to LiteRT-LM after local execution.</summary>
public sealed record LocalLiteRtFunctionResult(
    string CallId,
    string ResultJson) : LocalLiteRtMessageContent;

/// <summary>Tool advertised to the native LiteRT-LM runtime.</summary>
public sealed record LocalLiteRtTool(
    string Name,
    string Description,
    string ParametersJson);

/// <summary>
/// Event emitted by the native LiteRT-LM conversation stream.
/// </summary>
public sealed class LocalLiteRtConversationUpdate
{
    public LocalLiteRtConversationUpdate(
        string? text = null,
        IEnumerable<LocalLiteRtFunctionCall>? functionCalls = null,
        bool isFinal = false,
        bool isTruncated = false)
    {
        Text = text;
        // A null or omitted functionCalls becomes an empty list, so consumers can iterate
        // FunctionCalls without a null check.
        FunctionCalls = Array.AsReadOnly((functionCalls ?? []).ToArray());
        IsFinal = isFinal;
        IsTruncated = isTruncated;
    }

    public string? Text { get; }
    public IReadOnlyList<LocalLiteRtFunctionCall> FunctionCalls { get; }
    public bool IsFinal { get; }
    public bool IsTruncated { get; }
}

public readonly record struct LocalLiteRtToken(string Text, bool IsTruncated = false);
