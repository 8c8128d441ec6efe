namespace Dramenex.Extensions.Abstractions.Middleware;

/// <summary>
/// Finite message part exposed to message middleware.
/// </summary>
/// <param name="Id">Provider-specific unique part identifier.</param>
/// <param name="Kind">Part kind string such as <c>text</c>, <c>attachment</c>, <c>tool_call</c>, or <c>tool_result</c>.</param>
/// <param name="Text">Text payload for text parts.</param>
/// <param name="MediaType">Optional media type for non-text payloads.</param>
/// <param name="ApproximateBytes">Optional approximate byte size.</param>
/// <param name="ToolCallId">Correlation identifier for tool calls/results.</param>
/// <param name="ToolName">Optional tool name metadata.</param>
/// <param name="SchemaId">Optional schema identifier for structured parts.</param>
public sealed record MessageMiddlewarePart(
    string Id,
    string Kind,
    string? Text = null,
    string? MediaType = null,
    long? ApproximateBytes = null,
    string? ToolCallId = null,
    string? ToolName = null,
    string? SchemaId = null);

/// <summary>
/// Message observed by message middleware.
/// </summary>
/// <param name="Id">Provider-specific message identifier.</param>
/// <param name="Role">Message role such as <c>user</c>, <c>assistant</c>, <c>system</c>, or <c>tool</c>.</param>
/// <param name="Parts">Finite part collection supplied to middleware.</param>
/// <param name="IsHostAuthority">Whether the message represents host authority content.</param>
/// <param name="ToolResultCallIds">Optional tool-result correlation identifiers observed on this message.</param>
public sealed record MessageMiddlewareMessage(
    string Id,
    string Role,
    IReadOnlyList<MessageMiddlewarePart> Parts,
    bool IsHostAuthority,
    IReadOnlyList<string>? ToolResultCallIds = null);

/// <summary>
/// Finite conversation projection exposed to <c>message.model_request</c>.
/// </summary>
/// <param name="Messages">Bounded message collection included in the projection.</param>
/// <param name="AvailableToolNames">Optional names of tools available to the model request.</param>
public sealed record MessageMiddlewareConversation(
    IReadOnlyList<MessageMiddlewareMessage> Messages,
    IReadOnlyList<string>? AvailableToolNames = null);
