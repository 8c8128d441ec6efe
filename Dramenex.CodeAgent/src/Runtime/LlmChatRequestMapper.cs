/*
 * Converts chat history and options between Microsoft.Extensions.AI types and a JSON request
 * format, in both directions. Write builds the outgoing JSON string from messages and ChatOptions.
 * ReadMessages and ReadOptions rebuild native objects from a CanonicalLlmRequest. Content passes
 * through ToWireParts and ToWireContent on the way out, and through ReadParts and ToNativeContent
 * on the way in. Each incoming message gets its own ToolCallMetadata, which pairs annotation parts
 * with the tool calls they describe. Unsupported content throws NotSupportedException, and
 * malformed extension values throw FormatException or JsonException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Mapping;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Maps chat messages and options to the wire request format and back, rejecting
/// unsupported content.
/// </summary>
internal static class LlmChatRequestMapper
{
    /// <summary>
    /// This bound applies only to the dramenex.max_output_tokens extension.
    /// </summary>
    private const int MaxOutputTokenLimit = 1_000_000;

    /// <summary>
    /// ReadAdditionalProperties fills these keys and Write reads them back, so identifiers survive
    /// a read-then-write round trip, except the request id: Write always mints a fresh one.
    /// </summary>
    internal const string ProviderRequestIdKey = "dramenex.provider_request_id";
    internal const string ProviderTurnIdKey = "dramenex.provider_turn_id";
    internal const string AcceptedMessageIdKey = "dramenex.accepted_message_id";

    internal static string Write(IEnumerable<ChatMessage> messages, ChatOptions? options, string defaultModel)
    {
        // Copying into a list lets non-blank Instructions be inserted as a leading system message
        // without touching the caller's sequence.
        var all = messages.ToList();
        if (!string.IsNullOrWhiteSpace(options?.Instructions))
            all.Insert(0, new ChatMessage(ChatRole.System, options!.Instructions));
        // request-id is a new GUID in "N" form, which is 32 hex digits without hyphens, so two
        // calls with identical input still differ. Only AIFunctionDeclaration tools survive
        // OfType, and any other AITool is dropped. Each tool is serialized by WitMapper and then
        // reparsed into a node.
        var request = new JsonObject
        {
            ["request-id"] = Guid.NewGuid().ToString("N"),
            ["model"] = options?.ModelId ?? defaultModel,
            ["messages"] = new JsonArray(all.Select(WriteMessage).ToArray()),
            ["tools"] = new JsonArray((options?.Tools ?? []).OfType<AIFunctionDeclaration>().Select(tool =>
                JsonNode.Parse(WitMapper.Write(new Dramenex.Extensions.Abstractions.Llm.ToolDefinition(tool.Name, tool.Description ?? "", ParametersSchema(tool).GetRawText()))))
                .ToArray())
        };
        // The sampling object appears when any one of the three values is set, and unset ones are
        // written as JSON null. For example, Temperature 0.2 alone yields
        // {"temperature":0.2,"top-p":null,"max-output-tokens":null}.
        if (options?.Temperature != null || options?.TopP != null || options?.MaxOutputTokens != null)
        {
            request["sampling"] = new JsonObject
            {
                ["temperature"] = options?.Temperature,
                ["top-p"] = options?.TopP,
                ["max-output-tokens"] = options?.MaxOutputTokens
            };
        }
        // Only these three keys with non-null values are copied, still raw. A reasoning effort the
        // top-level check rejects therefore still travels inside extensions-json. With no
        // AdditionalProperties, extensions stays null.
        var extensions = options?.AdditionalProperties?.Where(pair =>
            pair.Key is "reasoning_effort" or "dramenex.fast_mode" or "dramenex.tool_choice.require" &&
            pair.Value is not null).ToDictionary(
                pair => pair.Key,
                pair => pair.Value!,
                StringComparer.Ordinal);
        if (ChatToolChoice.RequiresToolCall(options))
        {
            // Created here only when no key was copied above. A copied require value is then
            // overwritten with true.
            extensions ??= new Dictionary<string, object>(StringComparer.Ordinal);
            extensions["dramenex.tool_choice.require"] = true;
        }
        var requiredToolName = ChatToolChoice.RequiredFunctionName(options);
        if (requiredToolName is not null)
        {
            extensions ??= new Dictionary<string, object>(StringComparer.Ordinal);
            extensions["dramenex.tool_choice.require_function"] = requiredToolName;
        }
        // The dictionary is embedded as a serialized JSON string, not as a nested object, and an
        // empty or null dictionary is omitted entirely.
        if (extensions is { Count: > 0 })
            request["extensions-json"] = JsonSerializer.Serialize(extensions);
        var reasoningEffort = ReadReasoningEffort(options);
        if (reasoningEffort is not null)
            request["reasoning-effort"] = reasoningEffort;
        var fastMode = ReadFastMode(options);
        if (fastMode.HasValue)
            request["fast-mode"] = fastMode.Value;
        // Turn and accepted-message ids are emitted only when they pass the 128-character checks
        // in ReadBoundedStringOption, and otherwise the field is left out.
        var turnId = ReadBoundedStringOption(options, ProviderTurnIdKey, 128);
        if (turnId is not null)
            request["turn-id"] = turnId;
        var acceptedMessageId = ReadBoundedStringOption(options, AcceptedMessageIdKey, 128);
        if (acceptedMessageId is not null)
            request["accepted-message-id"] = acceptedMessageId;
        return request.ToJsonString();
    }

    /// <summary>
    /// Each message's contents are flattened part by part through ToWireParts, and author-name is
    /// added only when non-blank.
    /// </summary>
    private static JsonNode WriteMessage(ChatMessage message)
    {
        var node = JsonNode.Parse(WitMapper.Write(new LlmMessage(
            message.Role.Value,
            message.Contents.SelectMany(ToWireParts).ToArray())))!;
        if (!string.IsNullOrWhiteSpace(message.AuthorName))
            node["author-name"] = message.AuthorName;
        return node;
    }

    /// <summary>
    /// The dramenex.parametersSchema override wins over JsonSchema. A JsonDocument root is cloned
    /// so it stays valid if its owner disposes the document, and values of any other type fall back
    /// to JsonSchema.
    /// </summary>
    private static JsonElement ParametersSchema(AIFunctionDeclaration tool) =>
        tool.AdditionalProperties?.TryGetValue("dramenex.parametersSchema", out var value) == true
            ? value switch
            {
                JsonElement element => element,
                JsonDocument document => document.RootElement.Clone(),
                _ => tool.JsonSchema
            }
            : tool.JsonSchema;

    /// <summary>
    /// For a function call, any metadata part is yielded ahead of its call details. This is the
    /// same order in which ReadParts hands an annotation to its ToolCallMetadata before applying it
    /// to the call.
    /// </summary>
    internal static IEnumerable<ContentPart> ToWireParts(AIContent content)
    {
        if (content is FunctionCallContent call &&
            ToolCallMetadata.Write(call) is { } metadata)
            yield return metadata;
        yield return ToWireContent(content);
    }

    /// <summary>
    /// Null call arguments serialize as "{}", and the trailing true marks the call complete, which
    /// is the only form ToNativeContent accepts back. Function results are wrapped as
    /// {"id":…,"result":…} for ReadToolResult. Bytes become a data URI, such as
    /// "data:image/png;base64,…". Any other content type throws.
    /// </summary>
    private static ContentPart ToWireContent(AIContent content) => content switch
    {
        TextContent text => new ContentPart.Text(text.Text),
        TextReasoningContent reasoning => new ContentPart.Reasoning(reasoning.Text),
        FunctionCallContent call => new ContentPart.ToolCallDetails(
            call.CallId,
            call.Name,
            JsonSerializer.Serialize(call.Arguments ?? new Dictionary<string, object?>()),
            true),
        FunctionResultContent result => new ContentPart.ToolResult(JsonSerializer.Serialize(new
        {
            id = result.CallId,
            result = result.Result
        })),
        DataContent data => new ContentPart.MediaRef($"data:{data.MediaType};base64,{Convert.ToBase64String(data.Data.ToArray())}"),
        UriContent uri => new ContentPart.MediaRef(uri.Uri.AbsoluteUri),
        _ => throw new NotSupportedException($"Unsupported LLM history content: {content.GetType().Name}.")
    };

    /// <summary>
    /// The role string is wrapped in a new ChatRole as is, and each message's parts are converted
    /// independently.
    /// </summary>
    internal static List<ChatMessage> ReadMessages(CanonicalLlmRequest request) =>
        [.. request.Messages.Select(message => new ChatMessage(new ChatRole(message.Role), [.. ReadParts(message.Parts)])
        {
            AuthorName = message.AuthorName
        })];

    private static List<AIContent> ReadParts(IReadOnlyList<ContentPart> parts)
    {
        // One tracker per message means annotations never carry over to a call in a later message.
        var calls = new ToolCallMetadata();
        var contents = new List<AIContent>();
        foreach (var part in parts)
        {
            // An annotation that Read declines falls through to ToNativeContent, which has no
            // Annotation arm and throws.
            if (part is ContentPart.Annotation annotation && calls.Read(annotation))
                continue;
            var content = ToNativeContent(part);
            if (content is FunctionCallContent call)
                calls.Apply(call);
            contents.Add(content);
        }
        // Called only after the loop, so every part of the message has been seen first.
        calls.EnsureConsumed();
        return contents;
    }

    /// <summary>
    /// The model comes from the caller rather than the request. Tool schemas are parsed into cloned
    /// elements that outlive their documents.
    /// </summary>
    internal static ChatOptions ReadOptions(CanonicalLlmRequest request, string model)
    {
        var options = new ChatOptions
        {
            ModelId = model,
            Temperature = request.Sampling?.Temperature,
            TopP = request.Sampling?.TopP,
            MaxOutputTokens = request.Sampling?.MaxOutputTokens,
            AdditionalProperties = ReadAdditionalProperties(request),
            Tools = [.. request.Tools.Select(tool => AIFunctionFactory.CreateDeclaration(
                tool.Name,
                tool.Description,
                ParseJson(tool.SchemaJson)))]
        };
        // Runs after AdditionalProperties is built, so extension values can validate and overwrite
        // what was set from sampling.
        ApplyBudgetRelevantExtensions(request.ExtensionsJson, options);
        return options;
    }

    private static void ApplyBudgetRelevantExtensions(JsonElement? extensions, ChatOptions options)
    {
        if (extensions is not { ValueKind: JsonValueKind.Object } document)
            return;
        if (document.TryGetProperty("dramenex.max_output_tokens", out var maximum))
        {
            // Suppose sampling already says 4096: an extension of 4096 passes, while 8192 throws.
            // Values of 0, 1_000_001, or 12.5 (which fails TryGetInt32) also throw. With no
            // sampling value, any integer from 1 to the limit is adopted.
            if (maximum.ValueKind != JsonValueKind.Number || !maximum.TryGetInt32(out var requested) ||
                requested is < 1 or > MaxOutputTokenLimit ||
                options.MaxOutputTokens is { } existing && existing != requested)
                throw new FormatException("Max output token option is invalid or inconsistent with sampling.");
            options.MaxOutputTokens = requested;
        }
        if (document.TryGetProperty("dramenex.tool_choice.require", out var requiresToolCall))
        {
            bool requires;
            switch (requiresToolCall.ValueKind)
            {
                case JsonValueKind.True:
                    requires = true;
                    break;
                case JsonValueKind.False:
                    requires = false;
                    break;
                // bool.TryParse accepts "true" or "False" in any case, but a string such as "yes"
                // fails the guard and reaches the default arm.
                case JsonValueKind.String when bool.TryParse(requiresToolCall.GetString(), out requires):
                    break;
                default:
                    throw new FormatException("Tool choice option must be a boolean.");
            }
            // This overwrites the copy made in ReadAdditionalProperties, which took only JSON
            // booleans, so string forms end up stored as a bool too.
            options.AdditionalProperties!["dramenex.tool_choice.require"] = requires;
        }
        if (document.TryGetProperty("dramenex.tool_choice.require_function", out var requiredTool))
        {
            var name = requiredTool.ValueKind == JsonValueKind.String ? requiredTool.GetString() : null;
            // Validation only: the name must be non-blank, at most 256 characters, and free of
            // control characters. ReadAdditionalProperties stores any string value without these
            // checks.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 256 || name.Any(char.IsControl))
                throw new FormatException("Required tool name is invalid.");
        }
    }

    /// <summary>
    /// The request id is always stored. An effort of "auto" in any casing is dropped, so it reads
    /// back as no setting at all.
    /// </summary>
    private static AdditionalPropertiesDictionary ReadAdditionalProperties(CanonicalLlmRequest request)
    {
        var properties = new AdditionalPropertiesDictionary
        {
            [ProviderRequestIdKey] = request.RequestId
        };
        if (request.ReasoningEffort is { } reasoningEffort &&
            !string.Equals(reasoningEffort, "auto", StringComparison.OrdinalIgnoreCase))
            properties["reasoning_effort"] = reasoningEffort;
        if (request.FastMode is { } fastMode)
            properties["dramenex.fast_mode"] = fastMode;
        if (request.TurnId is { } turnId)
            properties[ProviderTurnIdKey] = turnId;
        if (request.AcceptedMessageId is { } acceptedMessageId)
            properties[AcceptedMessageIdKey] = acceptedMessageId;
        if (request.ExtensionsJson is { ValueKind: JsonValueKind.Object } document)
        {
            if (document.TryGetProperty("dramenex.tool_choice.require", out var requires) &&
                requires.ValueKind is JsonValueKind.True or JsonValueKind.False)
                properties["dramenex.tool_choice.require"] = requires.GetBoolean();
            if (document.TryGetProperty("dramenex.tool_choice.require_function", out var requiredTool) &&
                requiredTool.ValueKind == JsonValueKind.String)
                properties["dramenex.tool_choice.require_function"] = requiredTool.GetString();
        }
        return properties;
    }

    private static string? ReadReasoningEffort(ChatOptions? options)
    {
        if (options?.AdditionalProperties is not { } properties ||
            !properties.TryGetValue("reasoning_effort", out var raw))
            return null;
        // Case and surrounding spaces are normalized, so " High " becomes "high" and is accepted,
        // while "extreme" yields null.
        var value = raw switch
        {
            string text => text.Trim().ToLowerInvariant(),
            JsonElement element when element.ValueKind == JsonValueKind.String =>
                element.GetString()?.Trim().ToLowerInvariant(),
            _ => null
        };
        return value is "low" or "medium" or "high" or "xhigh" or "minimal" or "max"
            ? value
            : null;
    }

    private static bool? ReadFastMode(ChatOptions? options)
    {
        if (options?.AdditionalProperties is not { } properties ||
            !properties.TryGetValue("dramenex.fast_mode", out var raw))
            return null;
        // Only real booleans or JSON true/false count, so the string "true" yields null and no
        // fast-mode field.
        return raw switch
        {
            bool value => value,
            JsonElement { ValueKind: JsonValueKind.True } => true,
            JsonElement { ValueKind: JsonValueKind.False } => false,
            _ => null
        };
    }

    private static string? ReadBoundedStringOption(ChatOptions? options, string key, int maxLength)
    {
        if (options?.AdditionalProperties is not { } properties ||
            !properties.TryGetValue(key, out var raw))
            return null;
        var value = raw switch
        {
            string text => text,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            _ => null
        };
        // For example, "turn-42" passes, while " turn-42" fails the trim check. An empty string,
        // or one over maxLength (say 129 characters against 128), returns null.
        return value is { Length: > 0 } bounded && bounded.Length <= maxLength &&
            string.Equals(bounded, bounded.Trim(), StringComparison.Ordinal) && !bounded.Any(char.IsControl)
                ? value
                : null;
    }

    /// <summary>
    /// A ToolCallDetails with Complete false reaches the default arm and throws, and a missing
    /// argument fragment is read as "{}". Non-data media must parse as an absolute Uri and is
    /// always typed application/octet-stream.
    /// </summary>
    private static AIContent ToNativeContent(ContentPart part) => part switch
    {
        ContentPart.Text text => new TextContent(text.Value),
        ContentPart.Reasoning reasoning => new TextReasoningContent(reasoning.Value),
        ContentPart.ToolCallDetails { Complete: true } call => FunctionCallContent.CreateFromParsedArguments(
            call.ArgumentsFragment ?? "{}",
            call.Id,
            call.Name,
            ParseArguments),
        ContentPart.ToolResult result => ReadToolResult(result.Value),
        ContentPart.MediaRef media => media.Value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            ? new DataContent(media.Value)
            : new UriContent(new Uri(media.Value), "application/octet-stream"),
        _ => throw new NotSupportedException($"Unsupported LLM history part: {part.GetType().Name}.")
    };

    private static FunctionResultContent ReadToolResult(string payload)
    {
        // GetProperty throws when "id" or "result" is absent, and a blank id throws JsonException,
        // so every result keeps its call identity.
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        var id = root.GetProperty("id").GetString();
        if (string.IsNullOrWhiteSpace(id))
            throw new JsonException("A tool result requires its call identity.");
        // Clone before disposing the document so the result element outlives it.
        return new FunctionResultContent(id, root.GetProperty("result").Clone());
    }

    private static JsonElement ParseJson(string json)
    {
        // Cloning lets the returned element stay usable after the using block disposes the
        // document.
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    private static IDictionary<string, object?> ParseArguments(string json)
    {
        var element = ParseJson(json);
        if (element.ValueKind != JsonValueKind.Object)
            throw new JsonException("Tool arguments must be an object.");
        // Only a JSON object is accepted, so "[1,2]" throws. Each property value is cloned.
        // Duplicate property names in the JSON make ToDictionary throw ArgumentException.
        return element.EnumerateObject()
            .ToDictionary(property => property.Name, property => (object?)property.Value.Clone());
    }
}
