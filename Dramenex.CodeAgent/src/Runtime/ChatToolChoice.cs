/*
 * Decides whether chat options demand a tool call, and which function name is required, if any. A
 * typed RequiredChatToolMode is checked before the string keys in AdditionalProperties.
 */
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.Extensions.AI;
using System.Linq;
using System.Text.Json;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Canonical MEAI application cue for the public required-tool-call outcome. Native-service
/// adapters translate this to their provider-specific tool-choice encoding; other IChatClient
/// decorators may ignore it unless they advertise and enforce the same capability.
/// </summary>
internal static class ChatToolChoice
{
    internal const string RequireToolCallKey = "dramenex.tool_choice.require";
    internal const string RequireFunctionNameKey = "dramenex.tool_choice.require_function";

    internal static bool RequiresToolCall(ChatOptions? options)
    {
        // Any required function name, typed or from the property, makes a tool call required even
        // when no tools are listed; an invalid name throws here rather than returning false.
        if (options?.ToolMode is RequiredChatToolMode ||
            RequiredFunctionName(options) is not null)
            return true;
        // The boolean flag property counts only when at least one tool is present.
        if (options?.Tools is not { Count: > 0 } ||
            options.AdditionalProperties is not { } properties ||
            !properties.TryGetValue(RequireToolCallKey, out var value)) return false;
        // Only a bool or a string that bool.TryParse reads as true enables the flag; any other
        // value type gives false.
        return value switch
        {
            bool required => required,
            string text => bool.TryParse(text, out var parsed) && parsed,
            _ => false
        };
    }

    internal static string? RequiredFunctionName(ChatOptions? options)
    {
        // A RequiredChatToolMode with no function name falls through to the property lookup.
        if (options?.ToolMode is RequiredChatToolMode required &&
            required.RequiredFunctionName is { } typedName)
            return ValidateRequiredFunctionName(typedName);

        if (options?.AdditionalProperties is not { } properties ||
            !properties.TryGetValue(RequireFunctionNameKey, out var value)) return null;
        // Only a string or a string-kind JsonElement is accepted; any other value, such as a
        // number, becomes null and throws below.
        var name = value switch
        {
            string text => text,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            _ => null
        };
        if (name is null)
            throw new ArgumentException("Required tool name must be a string.", nameof(options));
        return ValidateRequiredFunctionName(name);
    }

    private static string ValidateRequiredFunctionName(string name)
    {
        // Rejects blank names, names longer than 256 characters and names containing any control
        // character.
        if (string.IsNullOrWhiteSpace(name) ||
            name.Length > 256 ||
            name.Any(char.IsControl))
            throw new ArgumentException("Required tool name is invalid.", "options");
        return name;
    }
}
