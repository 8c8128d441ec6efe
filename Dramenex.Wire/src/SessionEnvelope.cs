using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Wire;

/// <summary>
/// One session message on the wire: id (cuid2), Unix-millisecond time, role and event, with the
/// optional turn, subagent, agent label, model and A2UI fields that SessionEnvelopeFactory sets.
/// </summary>
public sealed record SessionEnvelope(string Id, long Time, SessionRole Role, SessionEvent Ev)
{
    public string? Turn { get; init; }

    public string? Subagent { get; init; }

    public string? Agent { get; init; }

    public string? Model { get; init; }

    public SessionEnvelopeA2UI? A2ui { get; init; }
}

/// <summary>
/// An A2UI surface operation carried beside the event; fields other than the op are kept as they came.
/// </summary>
public sealed record SessionEnvelopeA2UI(SessionEnvelopeA2UIOp Op)
{
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
