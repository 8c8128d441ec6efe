/*
 * Message helpers for the orchestrator: clones that keep role, author, id, timestamp and
 * properties, and text extraction used to build the task.
 */
using Microsoft.Extensions.AI;

namespace Dramenex.Agents.Magentic.Utils;

internal static class ChatMessageUtilities
{
    /// <summary>
    /// AuthorName given to manager instructions and limit messages. It is also checked when a plan
    /// is approved.
    /// </summary>
    internal const string MagenticManagerName = "magentic_manager";

    public static ChatMessage Clone(ChatMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // The clone gets a new contents list and properties dictionary, but the content items and
        // RawRepresentation are the same objects.
        return new ChatMessage(message.Role, message.Contents.ToList())
        {
            AuthorName = message.AuthorName,
            MessageId = message.MessageId,
            CreatedAt = message.CreatedAt,
            AdditionalProperties = message.AdditionalProperties is null ? null : new AdditionalPropertiesDictionary(message.AdditionalProperties),
            RawRepresentation = message.RawRepresentation
        };
    }

    public static List<ChatMessage> CloneRange(this IEnumerable<ChatMessage> messages)
    {
        return messages.Select(Clone).ToList();
    }

    public static string GetText(ChatMessage message)
    {
        // Falls back to each content's ToString when Text is empty or whitespace.
        if (!string.IsNullOrWhiteSpace(message.Text))
        {
            return message.Text;
        }

        return string.Concat(message.Contents.Select(content => content.ToString()));
    }

    public static string GetText(IEnumerable<ChatMessage> messages)
    {
        // Messages "a" and "b" give "a", two newlines, then "b".
        return string.Join(Environment.NewLine + Environment.NewLine, messages.Select(GetText));
    }
}
