/*
 * Turns the result of a memory write into a message for the model, choosing the message from
 * Status alone.
 */
using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Runtime;

public sealed record MemoryWriteResult(bool Success, string Provider, string? EventId = null, string? Error = null)
{
    /// <summary>
    /// Defaults to outcome_unknown, whose message warns against blind retries. Success is never
    /// consulted when building the message.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "outcome_unknown";

    public string ToToolMessage() => Status switch
    {
        "indexed" => $"Indexed in {Provider} memory.",
        "pending" => $"Accepted by {Provider}; indexing is pending{(EventId is null ? "" : $" (event {EventId})")}.",
        "failed" => $"{Provider} memory write failed: {Error ?? "unknown error"}.",
        _ => $"{Provider} memory write outcome is unknown; it may have been accepted, so do not retry blindly."
    };
}
