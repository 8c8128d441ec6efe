/*
 * Adapts a streaming CLI proxy client to the IChatClient interface so callers can use standard
 * chat messages and options. Both response methods first call BuildRequest, which picks the model,
 * chooses the token-limit field by model name, converts messages through ToCliMessages and
 * BuildContent, and turns tool declarations into specs with sanitized text. The non-streaming path
 * maps one completion result back into a single assistant message of reasoning, text and tool
 * calls. The streaming path yields reasoning and text deltas as they arrive, then one closing
 * update with tool calls, usage, finish reason and model. The constructor sets three readonly
 * fields, and calls never change them.
 */
using System.Runtime.CompilerServices;
using Dramenex.CodeAgent.Cli;
using Microsoft.Extensions.AI;
using ChatMessage = Microsoft.Extensions.AI.ChatMessage;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Exposes the local CLI proxy through Microsoft.Extensions.AI abstractions.
/// </summary>
public sealed class CliProxyChatClient : IChatClient
{
    /// <summary>
    /// Key that ResolveReasoningEffort looks up in ChatOptions.AdditionalProperties to fill the
    /// request's reasoning effort.
    /// </summary>
    internal const string ReasoningEffortKey = "reasoning_effort";

    private readonly CliProxyClient _client;
    private readonly string _defaultModel;
    /// <summary>
    /// When this is non-null, BuildRequest forwards reasoning effort for any model and copies
    /// NumCtx, NumPredict and KeepAlive into the request.
    /// </summary>
    private readonly OpenAiCompatibleRequestDefaults? _requestDefaults;

    /// <summary>
    /// Creates a chat client backed by the local CLI proxy.
    /// </summary>
    /// <param name="client">The streaming CLI proxy client.</param>
    /// <param name="defaultModel">The model used when request options do not specify one.</param>
    /// <param name="requestDefaults">Optional request defaults applied to each chat completion.</param>
    public CliProxyChatClient(
        CliProxyClient client,
        string defaultModel,
        OpenAiCompatibleRequestDefaults? requestDefaults = null)
    {
        _client = client;
        _defaultModel = defaultModel;
        _requestDefaults = requestDefaults;
    }

    /// <inheritdoc />
    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Materialized because BuildRequest takes an IReadOnlyList, so the caller's sequence is
        // enumerated only once.
        var materialized = messages.ToList();
        var result = await _client.ChatCompletionAsync(BuildRequest(materialized, options), cancellationToken)
            .ConfigureAwait(false);

        var contents = new List<AIContent>();
        // Whitespace-only reasoning or text is dropped. Contents are ordered reasoning, then text,
        // then tool calls, and the message can end up with no contents at all.
        if (!string.IsNullOrWhiteSpace(result.ReasoningContent))
        {
            contents.Add(new TextReasoningContent(result.ReasoningContent));
        }

        if (!string.IsNullOrWhiteSpace(result.Content))
        {
            contents.Add(new TextContent(result.Content));
        }

        foreach (var toolCall in result.ToolCalls)
        {
            // Raw argument JSON is parsed by ParseToolArguments into a name-to-JsonElement
            // dictionary.
            contents.Add(FunctionCallContent.CreateFromParsedArguments(
                toolCall.ArgumentsJson,
                toolCall.Id,
                toolCall.Name,
                ParseToolArguments));
        }

        var message = new ChatMessage(ChatRole.Assistant, contents);
        // If the proxy reports no model, the model that was requested, or the default, is used as
        // ModelId.
        return new ChatResponse(message)
        {
            FinishReason = MapFinishReason(result.FinishReason),
            Usage = MapUsage(result.Usage),
            ModelId = string.IsNullOrWhiteSpace(result.Model) ? ResolveModel(options) : result.Model
        };
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var materialized = messages.ToList();
        // The request is built once and kept, because the closing update falls back to
        // request.Model when the result carries no model.
        var request = BuildRequest(materialized, options);
        await foreach (var streamEvent in _client.ChatCompletionStreamAsync(request, cancellationToken)
                           .ConfigureAwait(false))
        {
            // Stream event types other than the three handled here are skipped and produce no
            // update.
            switch (streamEvent)
            {
                case ChatStreamReasoningDelta reasoning:
                    yield return new ChatResponseUpdate(
                        ChatRole.Assistant,
                        [new TextReasoningContent(reasoning.Text)]);
                    break;
                case ChatStreamTextDelta text:
                    yield return new ChatResponseUpdate(
                        ChatRole.Assistant,
                        [new TextContent(text.Text)]);
                    break;
                // Text and reasoning from the final result are not re-emitted here. This update
                // carries only tool calls, usage, finish reason and model id.
                case ChatStreamFinal final:
                    var finalContents = new List<AIContent>();
                    foreach (var toolCall in final.Result.ToolCalls)
                    {
                        finalContents.Add(FunctionCallContent.CreateFromParsedArguments(
                            toolCall.ArgumentsJson,
                            toolCall.Id,
                            toolCall.Name,
                            ParseToolArguments));
                    }

                    var usage = MapUsage(final.Result.Usage);
                    // UsageContent is added only when the proxy reported usage, so the closing
                    // update may have no contents at all.
                    if (usage is not null)
                    {
                        finalContents.Add(new UsageContent(usage));
                    }

                    yield return new ChatResponseUpdate(ChatRole.Assistant, finalContents)
                    {
                        FinishReason = MapFinishReason(final.Result.FinishReason),
                        ModelId = string.IsNullOrWhiteSpace(final.Result.Model)
                            ? request.Model
                            : final.Result.Model
                    };
                    break;
            }
        }
    }

    /// <inheritdoc />
    public object? GetService(Type serviceType, object? serviceKey = null)
    {
        // No service of any type is exposed, including this client itself or the inner proxy
        // client.
        return null;
    }

    /// <inheritdoc />
    public void Dispose()
    {
    }

    /// <summary>
    /// Translates chat options into the proxy request. Tool choice is set to "required" only when
    /// ChatToolChoice.RequiresToolCall says so, and each input message may expand into several
    /// proxy messages.
    /// </summary>
    private ChatCompletionRequest BuildRequest(
        IReadOnlyList<ChatMessage> messages,
        ChatOptions? options)
    {
        var model = ResolveModel(options);
        // Zero, negative or absent output limits become null, so no limit is sent.
        int? requestedMaxTokens = options?.MaxOutputTokens is > 0
            ? options.MaxOutputTokens
            : null;
        // Example: with a limit of 500, model "gpt-5-mini" gets MaxCompletionTokens=500 and
        // MaxTokens=null, while "llama3" gets MaxTokens=500. The same check decides whether
        // reasoning effort is sent when there are no request defaults.
        var usesCompletionTokenLimit = ModelSupportsReasoningEffort(model);

        ChatCompletionProviderOptions? providerOptions = null;
        // Provider options are created only if the defaults set NumCtx or NumPredict; otherwise
        // Options stays null.
        if (_requestDefaults is { } defaults &&
            (defaults.NumCtx is not null || defaults.NumPredict is not null))
        {
            providerOptions = new ChatCompletionProviderOptions
            {
                NumCtx = defaults.NumCtx,
                NumPredict = defaults.NumPredict
            };
        }

        return new ChatCompletionRequest
        {
            Model = model,
            Messages = new List<Dramenex.CodeAgent.Cli.ChatMessage>(
                messages.SelectMany(ToCliMessages)),
            Tools = BuildToolSpecs(options?.Tools),
            ToolChoice = ChatToolChoice.RequiresToolCall(options) ? "required" : null,
            MaxTokens = usesCompletionTokenLimit ? null : requestedMaxTokens,
            MaxCompletionTokens = usesCompletionTokenLimit ? requestedMaxTokens : null,
            ReasoningEffort = _requestDefaults is not null || usesCompletionTokenLimit
                ? ResolveReasoningEffort(options)
                : null,
            Options = providerOptions,
            KeepAlive = _requestDefaults?.KeepAlive,
            ResponseFormat = ToResponseFormat(options?.ResponseFormat)
        };
    }

    /// <summary>A schema goes out as json_schema, plain JSON as json_object; text sends none.</summary>
    private static object? ToResponseFormat(ChatResponseFormat? format) => format switch
    {
        ChatResponseFormatJson { Schema: { } schema } json => new
        {
            type = "json_schema",
            json_schema = new { name = json.SchemaName ?? "structured_response", description = json.SchemaDescription, schema }
        },
        ChatResponseFormatJson => new { type = "json_object" },
        _ => null
    };

    private string ResolveModel(ChatOptions? options)
    {
        // Whitespace-only model ids count as missing and fall back to the constructor's default
        // model.
        return string.IsNullOrWhiteSpace(options?.ModelId)
            ? _defaultModel
            : options.ModelId;
    }

    private static string? ResolveReasoningEffort(ChatOptions? options)
    {
        if (options?.AdditionalProperties is null ||
            !options.AdditionalProperties.TryGetValue(ReasoningEffortKey, out var value))
        {
            return null;
        }

        // A non-blank string is used as is, and a JSON string element is unwrapped. An explicit
        // null gives null, and any other value falls through to its ToString text.
        return value switch
        {
            string text when !string.IsNullOrWhiteSpace(text) => text,
            System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.String } element
                => element.GetString(),
            null => null,
            _ => value.ToString()
        };
    }

    /// <summary>
    /// Returns true for "auto" and for names starting with o1, o3, o4 or gpt-5 after trimming and
    /// lowercasing. For example, " O3-mini " becomes "o3-mini" and returns true, while "gpt-4o"
    /// returns false.
    /// </summary>
    private static bool ModelSupportsReasoningEffort(string? model)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return false;
        }

        var normalized = model.Trim().ToLowerInvariant();
        if (normalized == "auto")
        {
            return true;
        }

        return normalized.StartsWith("o1", StringComparison.Ordinal) ||
               normalized.StartsWith("o3", StringComparison.Ordinal) ||
               normalized.StartsWith("o4", StringComparison.Ordinal) ||
               normalized.StartsWith("gpt-5", StringComparison.Ordinal);
    }

    private static ChatFinishReason MapFinishReason(FinishReason reason)
    {
        // Any finish reason not listed, including unrecognized values, maps to a custom "other"
        // reason.
        return reason switch
        {
            FinishReason.Stop => ChatFinishReason.Stop,
            FinishReason.ToolCalls => ChatFinishReason.ToolCalls,
            FinishReason.Length => ChatFinishReason.Length,
            FinishReason.ContentFilter => ChatFinishReason.ContentFilter,
            _ => new ChatFinishReason("other")
        };
    }

    /// <summary>
    /// A null usage yields null, so callers can skip attaching usage. Otherwise the counts are
    /// copied field by field.
    /// </summary>
    private static UsageDetails? MapUsage(ChatCompletionUsage? usage)
    {
        if (usage is null)
        {
            return null;
        }

        return new UsageDetails
        {
            InputTokenCount = usage.PromptTokens,
            OutputTokenCount = usage.CompletionTokens,
            TotalTokenCount = usage.TotalTokens,
            ReasoningTokenCount = usage.ReasoningTokens,
            CachedInputTokenCount = usage.CachedPromptTokens
        };
    }

    /// <summary>
    /// A message with any tool result becomes one "tool" message per result, plus a user message
    /// for embedded image data. That message's other contents, such as text, function calls and URI
    /// images, are not sent.
    /// </summary>
    private static IEnumerable<Dramenex.CodeAgent.Cli.ChatMessage> ToCliMessages(ChatMessage message)
    {
        // Tool-result contents map to their own `role: "tool"` messages so the
        // tool-call round trip matches the OpenAI chat schema.
        var functionResults = message.Contents.OfType<FunctionResultContent>().ToList();
        if (functionResults.Count > 0)
        {
            foreach (var result in functionResults)
            {
                yield return new Dramenex.CodeAgent.Cli.ChatMessage
                {
                    Role = "tool",
                    ToolCallId = result.CallId,
                    Content = SerializeResult(result.Result)
                };
            }

            var nonFunctionContents = message.Contents.Where(content =>
                content is DataContent { MediaType: { } mediaType } &&
                    mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)).ToList();

            if (nonFunctionContents.Count > 0)
            {
                yield return new Dramenex.CodeAgent.Cli.ChatMessage
                {
                    Role = "user",
                    Content = BuildContent(new ChatMessage(ChatRole.User, nonFunctionContents))
                };
            }

            // Stops here so the same message is not also emitted as a normal message below.
            yield break;
        }

        var functionCalls = message.Contents.OfType<FunctionCallContent>().ToList();

        // ToolCalls stays null rather than an empty list when the message has no calls. Each
        // call's arguments are re-serialized to JSON, so null arguments become the text "null".
        yield return new Dramenex.CodeAgent.Cli.ChatMessage
        {
            Role = ToRole(message.Role),
            Content = BuildContent(message),
            ToolCalls = functionCalls.Count == 0
                ? null
                : functionCalls.Select(call => new ChatToolCallSpec(
                        call.CallId,
                        "function",
                        new ChatToolCallFunction(
                            call.Name,
                            System.Text.Json.JsonSerializer.Serialize(call.Arguments)))
                ).ToList()
        };
    }

    /// <summary>
    /// Returns a plain string when no images are present, otherwise a list of parts with the text
    /// part first, then images in content order. The return type is object because the proxy
    /// message content can be either shape.
    /// </summary>
    private static object BuildContent(ChatMessage message)
    {
        var imageParts = new List<ChatContentPart>();

        foreach (var content in message.Contents)
        {
            switch (content)
            {
                case UriContent { } uri when uri.HasTopLevelMediaType("image"):
                    imageParts.Add(new ChatContentPart
                    {
                        Type = "image_url",
                        ImageUrl = new ChatImageUrl(uri.Uri.ToString())
                    });
                    break;
                // Inline image bytes become a data URI. For example, PNG bytes become
                // "data:image/png;base64,<base64 of the bytes>".
                case DataContent { MediaType: { } mediaType } data
                    when mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase):
                    imageParts.Add(new ChatContentPart
                    {
                        Type = "image_url",
                        ImageUrl = new ChatImageUrl(
                            $"data:{data.MediaType};base64,{Convert.ToBase64String(data.Data.ToArray())}")
                    });
                    break;
            }
        }

        if (imageParts.Count == 0)
        {
            return message.Text;
        }

        var parts = new List<ChatContentPart>();
        if (!string.IsNullOrEmpty(message.Text))
        {
            parts.Add(new ChatContentPart { Type = "text", Text = message.Text });
        }

        parts.AddRange(imageParts);
        return parts;
    }

    private static IReadOnlyList<ChatToolSpec>? BuildToolSpecs(IList<AITool>? tools)
    {
        // Returning null rather than an empty list lets the request omit tools entirely.
        if (tools is null || tools.Count == 0)
        {
            return null;
        }

        var specs = new List<ChatToolSpec>(tools.Count);
        // Tools that carry a curated parameter schema in dramenex.parametersSchema
        // use it; other declarations expose theirs through JsonSchema.
        foreach (var declaration in tools.OfType<AIFunctionDeclaration>())
        {
            // A JsonElement or JsonDocument stored under the dramenex.parametersSchema key takes
            // precedence over the declaration's own JsonSchema.
            var parametersSchema = TryGetDramenexParametersSchema(declaration) ?? declaration.JsonSchema;
            specs.Add(new ChatToolSpec(
                "function",
                new ChatToolFunctionSpec(
                    declaration.Name,
                    SanitizeProviderText(declaration.Description),
                    SanitizeJsonElement(parametersSchema))));
        }

        // Tools that are not AIFunctionDeclaration are skipped, so a list holding only those also
        // yields null.
        return specs.Count == 0 ? null : specs;
    }

    /// <summary>
    /// Each char outside printable ASCII (0x20–0x7E) becomes a space, and runs of spaces collapse
    /// to one. Leading spaces are skipped while the builder is empty, and the result is trimmed.
    /// Example: "Read\tfile\n\nnow é" becomes "Read file now".
    /// </summary>
    private static string SanitizeProviderText(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(value.Length);
        var previousWasSpace = false;
        foreach (var character in value)
        {
            var normalized = character is >= (char)0x20 and <= (char)0x7e
                ? character
                : ' ';
            if (char.IsWhiteSpace(normalized))
            {
                if (!previousWasSpace && builder.Length > 0)
                {
                    builder.Append(' ');
                    previousWasSpace = true;
                }
                continue;
            }

            builder.Append(normalized);
            previousWasSpace = false;
        }

        return builder.ToString().Trim();
    }

    private static System.Text.Json.JsonElement SanitizeJsonElement(System.Text.Json.JsonElement value)
    {
        using var stream = new MemoryStream();
        // The writer is disposed in its own block so it flushes into the stream before
        // stream.ToArray() reads the bytes.
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream))
        {
            WriteSanitizedJson(value, writer);
        }

        using var document = System.Text.Json.JsonDocument.Parse(stream.ToArray());
        // Cloned because the parsed document is disposed when the method returns.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Rebuilds the JSON recursively. Only string values pass through SanitizeProviderText, so
    /// descriptions and enum values are cleaned, while property names, numbers, booleans and nulls
    /// are copied unchanged.
    /// </summary>
    private static void WriteSanitizedJson(
        System.Text.Json.JsonElement value,
        System.Text.Json.Utf8JsonWriter writer)
    {
        switch (value.ValueKind)
        {
            case System.Text.Json.JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in value.EnumerateObject())
                {
                    writer.WritePropertyName(property.Name);
                    WriteSanitizedJson(property.Value, writer);
                }
                writer.WriteEndObject();
                break;
            case System.Text.Json.JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray())
                {
                    WriteSanitizedJson(item, writer);
                }
                writer.WriteEndArray();
                break;
            case System.Text.Json.JsonValueKind.String:
                writer.WriteStringValue(SanitizeProviderText(value.GetString()));
                break;
            default:
                value.WriteTo(writer);
                break;
        }
    }

    private static System.Text.Json.JsonElement? TryGetDramenexParametersSchema(AITool tool)
    {
        if (tool.AdditionalProperties is null ||
            !tool.AdditionalProperties.TryGetValue("dramenex.parametersSchema", out var value))
        {
            return null;
        }

        // A JsonDocument's root is cloned so it stays valid apart from that document. Any other
        // stored value type yields null, which makes the caller fall back to JsonSchema.
        return value switch
        {
            System.Text.Json.JsonElement element => element,
            System.Text.Json.JsonDocument document => document.RootElement.Clone(),
            _ => null
        };
    }

    private static IDictionary<string, object?> ParseToolArguments(string argumentsJson)
    {
        // Blank argument text is treated as "{}". Malformed JSON makes JsonDocument.Parse throw.
        using var document = System.Text.Json.JsonDocument.Parse(
            string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);

        // A valid but non-object root, such as "[1,2]", yields an empty dictionary instead of
        // failing.
        if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return new Dictionary<string, object?>(StringComparer.Ordinal);
        }

        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // Each value is cloned because the document is disposed on return; duplicate names
            // keep the last value.
            result[property.Name] = property.Value.Clone();
        }

        return result;
    }

    private static string SerializeResult(object? result)
    {
        // Strings pass through, JSON elements keep their text, and other
        // objects are serialized to JSON for the model.
        return result switch
        {
            null => string.Empty,
            string text => text,
            System.Text.Json.JsonElement element when element.ValueKind != System.Text.Json.JsonValueKind.String =>
                element.GetRawText(),
            System.Text.Json.JsonElement element => element.GetString() ?? string.Empty,
            _ => System.Text.Json.JsonSerializer.Serialize(result)
        };
    }

    private static string ToRole(ChatRole role)
    {
        // Roles are compared against the well-known values. Any other role, including custom ones,
        // is sent as "user".
        if (role == ChatRole.System)
        {
            return "system";
        }

        if (role == ChatRole.Assistant)
        {
            return "assistant";
        }

        if (role == ChatRole.Tool)
        {
            return "tool";
        }

        return "user";
    }
}
