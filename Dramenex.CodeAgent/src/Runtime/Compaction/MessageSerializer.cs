/*
 * Turns a ChatMessage into a compact, single-line JSON string. The string holds the role, the
 * message id passed in by the caller, the joined text, an optional author name, and any function
 * calls and function results. Serialize walks the message contents once and builds private records
 * from them, and SerializeResult flattens tool result values to strings. Content types other than
 * text, function call and function result are dropped.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime.Compaction;

internal static class MessageSerializer
{
    /// <summary>
    /// No naming policy is set, so JSON property names keep the records' PascalCase names. Null
    /// properties such as Name or ToolCalls are still written, as null.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false
    };

    public static string Serialize(ChatMessage message, string messageId)
    {
        // Stays null until the first TextContent, so a message with no text gets an empty Content
        // rather than null.
        string? text = null;
        // An empty author name is treated as missing, so Name serializes as null.
        string? name = string.IsNullOrEmpty(message.AuthorName)
            ? null
            : message.AuthorName;

        List<SerializedToolCall>? toolCalls = null;
        List<SerializedToolResult>? toolResults = null;

        foreach (AIContent content in message.Contents)
        {
            if (content is TextContent textContent)
            {
                // Text parts are joined with no separator: "Hi" then " there" gives "Hi there".
                text = text is null ? textContent.Text : text + textContent.Text;
                continue;
            }

            if (content is FunctionCallContent functionCall)
            {
                // The lists are created lazily, so messages without calls or results serialize
                // those fields as null, not as empty arrays.
                toolCalls ??= [];
                toolCalls.Add(new SerializedToolCall(
                    functionCall.CallId,
                    "function",
                    functionCall.Name,
                    functionCall.Arguments is null
                        ? null
                        : JsonSerializer.Serialize(functionCall.Arguments, Options)));
                continue;
            }

            if (content is FunctionResultContent functionResult)
            {
                toolResults ??= [];
                toolResults.Add(new SerializedToolResult(
                    functionResult.CallId,
                    SerializeResult(functionResult.Result)));
            }
        }

        SerializedMessage payload = new(
            Role: message.Role.Value,
            MessageId: messageId,
            Content: text ?? string.Empty,
            Name: name,
            ToolCalls: toolCalls?.ToArray(),
            ToolResults: toolResults?.ToArray());

        return JsonSerializer.Serialize(payload, Options);
    }

    /// <summary>
    /// A JSON string element is unwrapped: an element holding "ok" yields ok without quotes.
    /// Objects, arrays and numbers keep their raw JSON text.
    /// </summary>
    private static string SerializeResult(object? result)
    {
        if (result is null)
            return string.Empty;

        if (result is string text)
            return text;

        if (result is JsonElement element)
        {
            return element.ValueKind == JsonValueKind.String
                ? element.GetString() ?? string.Empty
                : element.GetRawText();
        }

        return JsonSerializer.Serialize(result, Options);
    }

    private sealed record SerializedMessage(
        string Role,
        string MessageId,
        string Content,
        string? Name,
        SerializedToolCall[]? ToolCalls,
        SerializedToolResult[]? ToolResults);

    private sealed record SerializedToolCall(
        string Id,
        string Type,
        string Name,
        string? Arguments);

    private sealed record SerializedToolResult(string Id, string Result);
}
