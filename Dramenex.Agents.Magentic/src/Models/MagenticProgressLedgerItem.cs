using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.Extensions.AI;

namespace Dramenex.Agents.Magentic.Models;

/// <summary>
/// Serializes a parsed value of <typeparamref name="T"/> from something that represents the Magentic state as json.
/// </summary>
public sealed class MagenticProgressLedgerItem<T>
{
    /// <summary>
    /// A verbose answer from the model.
    /// </summary>
    [JsonPropertyName("answer")]
    public required T Answer { get; init; }

    /// <summary>
    /// Provide reasons for the decision or response.
    /// </summary>
    [JsonPropertyName("reason")]
    public string Reason { get; init; } = string.Empty;
}

/// <summary>
/// The Magentic Progress Ledger - an internal, Magentic's, representation of the current state
/// of task and sub-task progress, and likely future steps.
/// </summary>
/// <remarks>
/// This type maps and represents the MagenticProgressLedger Pydantic model from the Python implementation.
/// </remarks>
public sealed class MagenticProgressLedger
{
    /// <summary>
    /// Web defaults would camelCase property names, but the explicit JsonPropertyName attributes
    /// take precedence, so keys stay snake_case, as in "is_request_satisfied". Case-insensitive
    /// matching lets keys with different casing still bind on read.
    /// </summary>
    internal static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Gets or sets whether the request has been fully satisfied.
    /// </summary>
    [JsonPropertyName("is_request_satisfied")]
    public required MagenticProgressLedgerItem<bool> IsRequestSatisfied { get; init; }

    /// <summary>
    /// Gets or sets whether the team is in a loop.
    /// </summary>
    [JsonPropertyName("is_in_loop")]
    public required MagenticProgressLedgerItem<bool> IsInLoop { get; init; }

    /// <summary>
    /// Gets or sets whether we are making forward progress.
    /// </summary>
    [JsonPropertyName("is_progress_being_made")]
    public required MagenticProgressLedgerItem<bool> IsProgressBeingMade { get; init; }

    /// <summary>
    /// Gets or sets the team member to speak next.
    /// </summary>
    [JsonPropertyName("next_speaker")]
    public required MagenticProgressLedgerItem<string> NextSpeaker { get; init; }

    /// <summary>
    /// Gets or sets the instruction or question being asked.
    /// </summary>
    [JsonPropertyName("instruction_or_question")]
    public required MagenticProgressLedgerItem<string> InstructionOrQuestion { get; init; }

    /// <summary>
    /// Converts the progress ledger to a dictionary representation.
    /// </summary>
    /// <returns>A dictionary representation of this progress ledger.</returns>
    public Dictionary<string, object> ToDict()
    {
        // Round-tripping through JSON turns each nested item into a JsonElement value rather than
        // a MagenticProgressLedgerItem, bool or string. For example, "is_in_loop" maps to a
        // JsonElement holding {"answer": false, "reason": "..."}.
        var json = JsonSerializer.Serialize(this, SerializerOptions);
        // Serializing a non-null instance never produces the literal null, so the empty-dictionary
        // fallback only satisfies the nullable return.
        return JsonSerializer.Deserialize<Dictionary<string, object>>(json, SerializerOptions) ?? [];
    }

    /// <summary>
    /// Creates a <see cref="MagenticProgressLedger"/> from a dictionary representation.
    /// </summary>
    /// <param name="data">The dictionary representation of a progress ledger.</param>
    /// <returns>A <see cref="MagenticProgressLedger"/> instance populated from the dictionary.</returns>
    public static MagenticProgressLedger FromDict(IReadOnlyDictionary<string, object> data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Re-serializing accepts values that came from ToDict as JsonElement as well as plain
        // nested dictionaries, because both serialize to the same JSON shape.
        var json = JsonSerializer.Serialize(data, SerializerOptions);
        // A missing required key throws JsonException during deserialization. A missing "reason"
        // falls back to the empty string.
        return JsonSerializer.Deserialize<MagenticProgressLedger>(json, SerializerOptions)
            ?? throw new JsonException("Failed to deserialize progress ledger.");
    }
}
