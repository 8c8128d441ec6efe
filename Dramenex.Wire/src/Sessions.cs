/*
 * Defines the JSON shapes of session protocol messages and builds and checks session envelopes.
 * SessionEnvelopeFactory.Create fills in a missing id and timestamp, then passes the envelope to
 * SessionEnvelopeValidator before returning it, so callers never receive an envelope that breaks
 * its rules. The validator ties six event kinds to the agent role and limits the subagent and
 * agent fields. SessionEvent and its subtypes are read and written through a "t" discriminator,
 * and unrecognised kinds fall back to the base record.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Wire;

public sealed record SessionProtocolMessage(SessionEnvelope Content)
{
    /// <summary>
    /// Getter-only, yet System.Text.Json still writes it, so every serialized message carries
    /// "role": "session".
    /// </summary>
    [JsonPropertyName("role")]
    public string Role => "session";

    public MessageMeta? Meta { get; init; }
}

public sealed record MessageMeta
{
    public string? SentFrom { get; init; }

    public string? PermissionMode { get; init; }

    public string? Model { get; init; }

    public string? CustomSystemPrompt { get; init; }

    public string? AppendSystemPrompt { get; init; }

    public IReadOnlyList<string>? AllowedTools { get; init; }

    public IReadOnlyList<string>? DisallowedTools { get; init; }

    public string? DisplayText { get; init; }

    public IReadOnlyList<AgentFlagMeta>? AgentFlags { get; init; }
}

public sealed record AgentFlagMeta
{
    public string? Id { get; init; }

    public string? Command { get; init; }

    public string? Title { get; init; }

    public string? Owner { get; init; }

    public string? OwnerLabel { get; init; }

    public bool? Recommended { get; init; }

    public int? Count { get; init; }
}

public sealed record AgentFlagControl
{
    public string? Command { get; init; }

    public string? Action { get; init; }
}

public static class SessionEnvelopeFactory
{
    public static SessionEnvelope Create(
        SessionRole role,
        SessionEvent ev,
        string? id = null,
        long? time = null,
        string? turnId = null,
        string? subagent = null,
        string? agentId = null,
        string? model = null,
        SessionEnvelopeA2UI? a2ui = null)
    {
        // A missing id comes from CuidLite.New(), and a missing time becomes the current UTC
        // instant in Unix milliseconds. Explicit values are kept as given.
        var envelope = new SessionEnvelope(
            id ?? CuidLite.New(),
            time ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            role,
            ev)
        {
            Turn = turnId,
            Subagent = subagent,
            Agent = agentId,
            Model = model,
            A2ui = a2ui,
        };

        // Runs after the envelope is built, so Create throws InvalidEnvelopeException instead of
        // returning a bad envelope.
        SessionEnvelopeValidator.ThrowIfInvalid(envelope);

        return envelope;
    }
}

public sealed class InvalidEnvelopeException(string message) : Exception(message)
{
}

public static class SessionEnvelopeValidator
{
    public static void ThrowIfInvalid(SessionEnvelope envelope)
    {
        // Only these six event types are tied to SessionRole.Agent. Text, turn, tool-call, file
        // and usage events have no case here and accept any role.
        switch (envelope.Ev)
        {
            case SessionServiceEvent: if (envelope.Role != SessionRole.Agent) throw new InvalidEnvelopeException("service events must use role \"agent\""); break;
            case SessionCommandRuntimeEvent: if (envelope.Role != SessionRole.Agent) throw new InvalidEnvelopeException("command-runtime events must use role \"agent\""); break;
            case SessionNotificationEvent: if (envelope.Role != SessionRole.Agent) throw new InvalidEnvelopeException("notification events must use role \"agent\""); break;
            case SessionProviderUsageLimitStatusEvent: if (envelope.Role != SessionRole.Agent) throw new InvalidEnvelopeException("provider-status events must use role \"agent\""); break;
            case SessionStartEvent: if (envelope.Role != SessionRole.Agent) throw new InvalidEnvelopeException("start events must use role \"agent\""); break;
            case SessionStopEvent: if (envelope.Role != SessionRole.Agent) throw new InvalidEnvelopeException("stop events must use role \"agent\""); break;
        }

        // A null subagent passes. Only a value that is present must satisfy CuidLite.IsCuid.
        if (envelope.Subagent != null && !CuidLite.IsCuid(envelope.Subagent))
        {
            throw new InvalidEnvelopeException("subagent must be a cuid2 value");
        }

        // A null agent is allowed. A present label must be 1 to 64 characters, so 65 characters
        // fails here and "" fails the next check.
        if (envelope.Agent is { Length: > 64 })
        {
            throw new InvalidEnvelopeException("agent label must be at most 64 characters");
        }

        if (envelope.Agent is { Length: 0 })
        {
            throw new InvalidEnvelopeException("agent label must not be empty when present");
        }
    }

    /// <summary>
    /// Only InvalidEnvelopeException becomes a false result with its message in error. Any other
    /// exception from ThrowIfInvalid still propagates.
    /// </summary>
    public static bool TryValidate(SessionEnvelope envelope, [NotNullWhen(false)] out string? error)
    {
        try
        {
            ThrowIfInvalid(envelope);
            error = null;
            return true;
        }
        catch (InvalidEnvelopeException exception)
        {
            error = exception.Message;
            return false;
        }
    }
}

/// <summary>
/// Unrecognised "t" values are read as a plain SessionEvent rather than failing. Unregistered
/// subtypes are written as their nearest registered ancestor.
/// </summary>
[JsonPolymorphic(
    TypeDiscriminatorPropertyName = "t",
    UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FallBackToNearestAncestor,
    IgnoreUnrecognizedTypeDiscriminators = true)]
[JsonDerivedType(typeof(SessionTextEvent), "text")]
[JsonDerivedType(typeof(SessionServiceEvent), "service")]
[JsonDerivedType(typeof(SessionCommandRuntimeEvent), "command-runtime")]
[JsonDerivedType(typeof(SessionStartEvent), "start")]
[JsonDerivedType(typeof(SessionStopEvent), "stop")]
[JsonDerivedType(typeof(SessionTurnStartEvent), "turn-start")]
[JsonDerivedType(typeof(SessionTurnEndEvent), "turn-end")]
[JsonDerivedType(typeof(SessionToolCallStartEvent), "tool-call-start")]
[JsonDerivedType(typeof(SessionToolCallEndEvent), "tool-call-end")]
[JsonDerivedType(typeof(SessionFileEvent), "file")]
[JsonDerivedType(typeof(SessionUsageEvent), "usage")]
[JsonDerivedType(typeof(SessionProviderUsageLimitStatusEvent), "provider-status")]
[JsonDerivedType(typeof(SessionNotificationEvent), "notification")]
public record SessionEvent
{
    /// <summary>
    /// Collects JSON properties that match no member. When an unknown event falls back to
    /// SessionEvent, its payload fields survive here.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}

/// <summary>
/// Thinking defaults to null, which keeps it distinct from an explicit false.
/// </summary>
public sealed record SessionTextEvent(string Text, bool? Thinking = null) : SessionEvent;
