using System.Text.Json;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Llm;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Providers;

/// <summary>The request fields a native provider reads from the canonical provider request.</summary>
internal sealed record ProviderLlmRequest(
    string RequestId,
    string? Model,
    string? Prompt,
    string? System,
    int? MaxOutputTokens,
    float? Temperature,
    float? TopP,
    IList<string>? Stop);

/// <summary>One message of the request history; the request's trusted extensions ride on the last.</summary>
internal sealed record ProviderHistoryMessage(ChatMessage ChatMessage, JsonElement? Extensions);

/// <summary>
/// Reads the canonical provider request JSON (validated by <see cref="LlmRequestCodec"/>) into
/// chat messages, options and tools, through <see cref="LlmChatRequestMapper"/>.
/// </summary>
internal static class ProviderJson
{
    /// <summary>
    /// Returns null with a TypedError when the codec rejects the text. The error falls back to a
    /// generic invalid_request when the codec supplies none.
    /// </summary>
    public static JsonDocument? Parse(string json, out TypedError? error)
    {
        if (!LlmRequestCodec.TryParse(json, out _, out var failure))
        {
            error = failure.Error ?? new TypedError("invalid_request", "Request JSON was not a provider request.", false, null);
            return null;
        }

        error = null;
        // Blank input that the codec accepted becomes "{}", so JsonDocument.Parse does not throw
        // here.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
    }

    /// <summary>
    /// Prompt, System and Stop are always null from this reader. A blank model becomes null so the
    /// provider's default applies.
    /// </summary>
    public static ProviderLlmRequest ReadLlmRequest(JsonElement root)
    {
        var request = Canonical(root);
        return new ProviderLlmRequest(
            request.RequestId,
            string.IsNullOrWhiteSpace(request.Model) ? null : request.Model,
            Prompt: null,
            System: null,
            request.Sampling?.MaxOutputTokens,
            request.Sampling?.Temperature,
            request.Sampling?.TopP,
            Stop: null);
    }

    public static IReadOnlyList<ProviderHistoryMessage> ReadMessages(JsonElement root)
    {
        var request = Canonical(root);
        var messages = LlmChatRequestMapper.ReadMessages(request);
        // Only the last message carries the request's ExtensionsJson. An empty history gives an
        // empty list.
        return [.. messages.Select((message, index) => new ProviderHistoryMessage(
            message,
            index == messages.Count - 1 ? request.ExtensionsJson : null))];
    }

    public static IList<AITool>? ReadTools(JsonElement root)
    {
        var request = Canonical(root);
        // Returns null, not an empty list, when the request declares no tools.
        return request.Tools.Count == 0 ? null : LlmChatRequestMapper.ReadOptions(request, request.Model).Tools;
    }

    /// <summary>
    /// Every reader parses the raw text again and throws FormatException on failure. Callers are
    /// expected to have passed Parse first.
    /// </summary>
    private static CanonicalLlmRequest Canonical(JsonElement root)
        => LlmRequestCodec.TryParse(root.GetRawText(), out var request, out var failure)
            ? request
            : throw new FormatException(failure.Error?.Message ?? "invalid_request_json");
}
