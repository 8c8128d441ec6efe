/*
 * Converts normalized coding-agent messages into JSON message payloads, keeping the order of the
 * input. Map calls MapOne for each message, drops any that produce no element, and pairs each
 * result with the message's own timestamp. User rows become a plain anonymous object. Assistant,
 * thinking, tool-call and tool-result rows are wrapped by Envelope as agent session events marked
 * as sent from import. Truncate caps text lengths using the limits in ImportCaps.
 */
using System.Text.Json;
using Dramenex.Wire;

namespace Dramenex.Daemon.Import;

/// <summary>
/// Maps normalized coding-agent rows onto Dramenex's existing imported message format.
/// Tool and thinking blocks are flattened to <c>session.*</c> wire shapes.
/// </summary>
public static class ImportMessageMapper
{
    public static IReadOnlyList<ImportMappedMessage> Map(IReadOnlyList<NormalizedMessage> messages, ImportCaps caps)
    {
        // Capacity assumes every message maps, but the list can end up shorter because MapOne
        // returns null for rows it skips.
        var list = new List<ImportMappedMessage>(messages.Count);
        foreach (var msg in messages)
        {
            JsonElement? element = MapOne(msg, caps);
            if (element.HasValue) list.Add(new ImportMappedMessage(element.Value, msg.TimestampMs));
        }
        return list;
    }

    private static JsonElement? MapOne(NormalizedMessage msg, ImportCaps caps)
    {
        switch (msg.Role)
        {
            case NormalizedRole.User:
            {
                // User rows bypass Envelope, so the JSON has no time field, and the timestamp
                // survives only as CreatedAtMs on ImportMappedMessage.
                var text = Truncate(msg.Text ?? string.Empty, caps.MaxTextChars);
                var legacy = new
                {
                    type = "user",
                    message = new { type = "text", text },
                    source = "import",
                };
                return JsonSerializer.SerializeToElement(legacy, WireJson.Default);
            }
            case NormalizedRole.Assistant:
            {
                var text = Truncate(msg.Text ?? string.Empty, caps.MaxTextChars);
                return Envelope(new SessionTextEvent(text), msg.TimestampMs);
            }
            case NormalizedRole.Thinking:
            {
                var text = Truncate(msg.Text ?? string.Empty, caps.MaxTextChars);
                // Thinking text that is blank after truncation is dropped, while blank assistant
                // text is still emitted as an empty text event.
                if (string.IsNullOrWhiteSpace(text)) return null;
                return Envelope(new SessionTextEvent(text, Thinking: true), msg.TimestampMs);
            }
            // A ToolCall or ToolResult row whose payload is null fails its pattern and falls to
            // default, so it is dropped.
            case NormalizedRole.ToolCall when msg.ToolCall is { } call:
            {
                return Envelope(
                    new SessionToolCallStartEvent(
                        Call: call.CallId,
                        Name: call.Name,
                        Title: call.Name,
                        Description: null,
                        Args: call.Args),
                    msg.TimestampMs);
            }
            case NormalizedRole.ToolResult when msg.ToolResult is { } result:
            {
                // Tool results use their own cap, MaxToolResultChars, while tool-call Args are
                // passed through without any size limit.
                var body = Truncate(result.Text, caps.MaxToolResultChars);
                return Envelope(
                    new SessionToolCallEndEvent(
                        Call: result.CallId,
                        Permissions: null,
                        Result: body,
                        IsError: result.IsError ? true : null),
                    msg.TimestampMs);
            }
            default:
                return null;
        }
    }

    private static JsonElement Envelope(SessionEvent ev, long timeMs)
    {
        var msg = new SessionProtocolMessage(SessionEnvelopeFactory.Create(SessionRole.Agent, ev, time: timeMs))
        {
            Meta = new MessageMeta { SentFrom = "import" },
        };
        return JsonSerializer.SerializeToElement(msg, WireJson.Default);
    }

    /// <summary>
    /// Returns the input unchanged when it fits, otherwise the first max characters plus a marker.
    /// For example, 120 chars with max 100 gives the 100-char head followed by " … [truncated 20
    /// chars]". The result is therefore longer than max.
    /// </summary>
    private static string Truncate(string value, int max)
    {
        if (value.Length <= max) return value;
        var head = value[..max];
        return $"{head} … [truncated {value.Length - max} chars]";
    }
}

/// <summary>
/// Pairs one serialized message with the creation time, in milliseconds, of its source row.
/// </summary>
public sealed record ImportMappedMessage(JsonElement Content, long CreatedAtMs);
