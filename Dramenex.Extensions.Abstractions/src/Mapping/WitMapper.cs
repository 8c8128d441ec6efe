/*
 * Converts between JSON text and the extension model types for providers, LLM content, storage and
 * events. Plain record types go through JsonSerializer with the shared Options. Union-like types
 * (content parts, finish reasons, storage errors, handler results) are read by hand from a
 * JsonDocument and written by hand: a tag-only case becomes a bare string, and a case with data
 * becomes a single-key object named after the case. Messages and provider events reuse those
 * private readers and writers for each field. Unrecognised names or shapes become Unknown variants
 * that carry the name and raw JSON instead of throwing, and WriteUnknown emits the
 * {"unknown":{...}} shape that the readers accept back.
 */
namespace Dramenex.Extensions.Abstractions.Mapping;

using System.Text.Json;
using System.Text.Json.Nodes;

using Dramenex.Extensions.Abstractions.Events;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Storage;

public static class WitMapper
{
    /// <summary>
    /// Kebab-case lower turns a property such as InputTokens into "input-tokens", the same spelling
    /// the hand-written keys in ParseProviderEvent and Write(ProviderEvent) use. Every
    /// serializer-based Parse/Write pair shares this instance, so both directions agree. Changing
    /// the policy renames the wire keys of all those types at once.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.KebabCaseLower,
        WriteIndented = false,
    };

    /// <summary>
    /// Deserialize returns null only when the input is the JSON literal null, and that case is
    /// turned into an InvalidOperationException carrying the type's kebab name. Malformed JSON
    /// still surfaces as the serializer's own JsonException. The other serializer-based Parse
    /// methods below follow the same pattern.
    /// </summary>
    public static ProviderDescriptor ParseProviderDescriptor(string json) =>
        JsonSerializer.Deserialize<ProviderDescriptor>(json, Options) ?? throw new InvalidOperationException("provider-descriptor");

    public static string Write(ProviderDescriptor value) =>
        JsonSerializer.Serialize(value, Options);

    public static ConfigurationReport ParseConfigurationReport(string json) =>
        JsonSerializer.Deserialize<ConfigurationReport>(json, Options) ?? throw new InvalidOperationException("configuration-report");

    public static string Write(ConfigurationReport value) =>
        JsonSerializer.Serialize(value, Options);

    public static Capability ParseCapability(string json) =>
        JsonSerializer.Deserialize<Capability>(json, Options) ?? throw new InvalidOperationException("capability");

    public static string Write(Capability value) =>
        JsonSerializer.Serialize(value, Options);

    public static Usage ParseUsage(string json) =>
        JsonSerializer.Deserialize<Usage>(json, Options) ?? throw new InvalidOperationException("usage");

    public static string Write(Usage value) =>
        JsonSerializer.Serialize(value, Options);

    public static ToolDefinition ParseToolDefinition(string json) =>
        JsonSerializer.Deserialize<ToolDefinition>(json, Options) ?? throw new InvalidOperationException("tool-definition");

    public static string Write(ToolDefinition value) =>
        JsonSerializer.Serialize(value, Options);

    public static TypedError ParseTypedError(string json) =>
        JsonSerializer.Deserialize<TypedError>(json, Options) ?? throw new InvalidOperationException("typed-error");

    public static string Write(TypedError value) =>
        JsonSerializer.Serialize(value, Options);

    public static UnknownVariant ParseUnknownVariant(string json) =>
        JsonSerializer.Deserialize<UnknownVariant>(json, Options) ?? throw new InvalidOperationException("unknown-variant");

    public static string Write(UnknownVariant value) =>
        JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// The document is disposed at the end of this method. This works because ReadContentPart
    /// copies every value out as strings or raw text before it returns.
    /// </summary>
    public static ContentPart ParseContentPart(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return ReadContentPart(doc.RootElement);
    }

    /// <summary>
    /// Every part, including plain text, is written as a single-key object such as {"text":"hi"},
    /// although the reader also accepts a bare string.
    /// </summary>
    public static string Write(ContentPart part) =>
        WriteContentPart(part).ToJsonString();

    public static FinishReason ParseFinishReason(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return ReadFinishReason(doc.RootElement);
    }

    public static string Write(FinishReason reason) =>
        WriteFinishReason(reason);

    /// <summary>
    /// "role" and "parts" are required: GetProperty throws if either key is missing, and "parts"
    /// must be an array. A JSON null role becomes an empty string.
    /// </summary>
    public static LlmMessage ParseMessage(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var element = doc.RootElement;
        var role = element.GetProperty("role").GetString() ?? "";
        var parts = element.GetProperty("parts").EnumerateArray().Select(ReadContentPart).ToArray();
        return new LlmMessage(role, parts);
    }

    /// <summary>
    /// Each part is written as a JsonObject and the sequence is typed as JsonNode for the JsonArray
    /// constructor. The result has the same shape that ParseMessage reads.
    /// </summary>
    public static string Write(LlmMessage message)
    {
        var obj = new JsonObject
        {
            ["role"] = message.Role,
            ["parts"] = new JsonArray(message.Parts.Select(WriteContentPart).ToArray<JsonNode>()),
        };
        return obj.ToJsonString();
    }

    /// <summary>
    /// Every field is optional. A missing request-id becomes an empty string. For part, usage and
    /// finish, an explicit null counts as absent. Warning and the two provider ids are kept only
    /// when they are strings, and error only when it is an object; any other kind is dropped.
    /// </summary>
    public static ProviderEvent ParseProviderEvent(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var element = doc.RootElement;
        var requestId = element.TryGetProperty("request-id", out var requestIdElement)
            ? requestIdElement.GetString() ?? ""
            : "";
        var part = element.TryGetProperty("part", out var partElement) && partElement.ValueKind != JsonValueKind.Null
            ? ReadContentPart(partElement)
            : null;
        // Inside usage, input-tokens and output-tokens are required. The other counters are read
        // only when their key exists, and must then be whole numbers in uint range, or GetUInt32
        // throws.
        var usage = element.TryGetProperty("usage", out var usageElement) && usageElement.ValueKind != JsonValueKind.Null
            ? new Usage(
                usageElement.GetProperty("input-tokens").GetUInt32(),
                usageElement.GetProperty("output-tokens").GetUInt32(),
                usageElement.TryGetProperty("cached-tokens", out var cached) ? cached.GetUInt32() : null,
                usageElement.TryGetProperty("reasoning-tokens", out var reasoning) ? reasoning.GetUInt32() : null,
                usageElement.TryGetProperty("total-tokens", out var total) ? total.GetUInt32() : null,
                usageElement.TryGetProperty("cache-write-tokens", out var cacheWrite) ? cacheWrite.GetUInt32() : null)
            : null;
        var finish = element.TryGetProperty("finish", out var finishElement) && finishElement.ValueKind != JsonValueKind.Null
            ? ReadFinishReason(finishElement)
            : null;
        var warning = element.TryGetProperty("warning", out var warningElement) && warningElement.ValueKind == JsonValueKind.String
            ? warningElement.GetString()
            : null;
        // Uses the same serializer options as ParseTypedError, but a literal null here leaves
        // error as null instead of throwing.
        var error = element.TryGetProperty("error", out var errorElement) && errorElement.ValueKind == JsonValueKind.Object
            ? JsonSerializer.Deserialize<TypedError>(errorElement.GetRawText(), Options)
            : null;
        var providerRequestId = element.TryGetProperty("provider-request-id", out var providerRequestElement) && providerRequestElement.ValueKind == JsonValueKind.String
            ? providerRequestElement.GetString()
            : null;
        var providerResponseId = element.TryGetProperty("provider-response-id", out var providerResponseElement) && providerResponseElement.ValueKind == JsonValueKind.String
            ? providerResponseElement.GetString()
            : null;
        return new ProviderEvent(requestId, part, usage, finish, warning, error, providerRequestId, providerResponseId);
    }

    /// <summary>
    /// Null fields are left out rather than written as null, and ParseProviderEvent reads a missing
    /// key back as null. Only request-id is always present. Key order differs from the parser's
    /// order, which does not matter because the parser looks keys up by name.
    /// </summary>
    public static string Write(ProviderEvent value)
    {
        var obj = new JsonObject { ["request-id"] = value.RequestId };
        if (value.Part is not null)
            obj["part"] = WriteContentPart(value.Part);
        if (value.Usage is not null)
        {
            var usage = new JsonObject
            {
                ["input-tokens"] = value.Usage.InputTokens,
                ["output-tokens"] = value.Usage.OutputTokens,
            };
            // Optional counters are written only when set, so a round trip keeps an absent count
            // as null instead of turning it into 0.
            if (value.Usage.CachedTokens is { } cached) usage["cached-tokens"] = cached;
            if (value.Usage.ReasoningTokens is { } reasoning) usage["reasoning-tokens"] = reasoning;
            if (value.Usage.TotalTokens is { } total) usage["total-tokens"] = total;
            if (value.Usage.CacheWriteTokens is { } cacheWrite) usage["cache-write-tokens"] = cacheWrite;
            obj["usage"] = usage;
        }
        if (value.ProviderRequestId is not null)
            obj["provider-request-id"] = value.ProviderRequestId;
        if (value.ProviderResponseId is not null)
            obj["provider-response-id"] = value.ProviderResponseId;
        // The finish and error writers produce JSON text. Reparsing that text into a JsonNode
        // nests it as JSON, whereas assigning the string would embed it as an escaped string
        // value.
        if (value.Finish is not null)
            obj["finish"] = JsonNode.Parse(WriteFinishReason(value.Finish));
        if (value.Warning is not null)
            obj["warning"] = value.Warning;
        if (value.Error is not null)
            obj["error"] = JsonNode.Parse(Write(value.Error));
        return obj.ToJsonString();
    }

    /// <summary>
    /// Storage records use the same serializer path and kebab-case naming as the provider records
    /// above.
    /// </summary>
    public static StorageDescriptor ParseStorageDescriptor(string json) =>
        JsonSerializer.Deserialize<StorageDescriptor>(json, Options) ?? throw new InvalidOperationException("storage-descriptor");

    public static string Write(StorageDescriptor value) =>
        JsonSerializer.Serialize(value, Options);

    public static ObjectMeta ParseObjectMeta(string json) =>
        JsonSerializer.Deserialize<ObjectMeta>(json, Options) ?? throw new InvalidOperationException("object-meta");

    public static string Write(ObjectMeta value) =>
        JsonSerializer.Serialize(value, Options);

    public static ListPage ParseListPage(string json) =>
        JsonSerializer.Deserialize<ListPage>(json, Options) ?? throw new InvalidOperationException("list-page");

    public static string Write(ListPage value) =>
        JsonSerializer.Serialize(value, Options);

    public static PublicUrl ParsePublicUrl(string json) =>
        JsonSerializer.Deserialize<PublicUrl>(json, Options) ?? throw new InvalidOperationException("public-url");

    public static string Write(PublicUrl value) =>
        JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Storage errors are a union, so parsing goes through ReadStorageError rather than the
    /// serializer.
    /// </summary>
    public static StorageError ParseStorageError(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return ReadStorageError(doc.RootElement);
    }

    public static string Write(StorageError error) =>
        WriteStorageError(error);

    /// <summary>
    /// Event envelopes and publish requests are plain records handled entirely by the serializer
    /// with the shared Options.
    /// </summary>
    public static ExtensionEventEnvelope ParseEventEnvelope(string json) =>
        JsonSerializer.Deserialize<ExtensionEventEnvelope>(json, Options) ?? throw new InvalidOperationException("event-envelope");

    public static string Write(ExtensionEventEnvelope value) =>
        JsonSerializer.Serialize(value, Options);

    public static ExtensionPublishRequest ParsePublishRequest(string json) =>
        JsonSerializer.Deserialize<ExtensionPublishRequest>(json, Options) ?? throw new InvalidOperationException("publish-request");

    public static string Write(ExtensionPublishRequest value) =>
        JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// A bare string root goes through ReadHandlerResult. An object is checked for retry,
    /// dead-letter and unknown keys in that order, and the first match wins. Any other object
    /// becomes Unknown("unknown", raw text). A root that is neither a string nor an object makes
    /// TryGetProperty throw.
    /// </summary>
    public static HandlerResult ParseHandlerResult(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var element = doc.RootElement;
        if (element.ValueKind == JsonValueKind.String)
            return ReadHandlerResult(element.GetString() ?? "");
        if (element.TryGetProperty("retry", out var retry))
            return new HandlerResult.Retry(retry.GetString() ?? "");
        if (element.TryGetProperty("dead-letter", out var deadLetter))
            return new HandlerResult.DeadLetter(deadLetter.GetString() ?? "");
        if (element.TryGetProperty("unknown", out var unknown))
            return new HandlerResult.Unknown(
                unknown.GetProperty("name").GetString() ?? "",
                unknown.TryGetProperty("payload-json", out var payloadJson) ? payloadJson.GetString() : null);
        return new HandlerResult.Unknown("unknown", element.GetRawText());
    }

    /// <summary>
    /// Ack is the only bare-string case. Reasons go through JsonSerializer.Serialize(string) so
    /// quotes and control characters are escaped, for example Retry("busy") gives {"retry":"busy"}.
    /// An unlisted subtype is written as unknown under its runtime type name.
    /// </summary>
    public static string Write(HandlerResult result) =>
        result switch
        {
            HandlerResult.Ack => "\"ack\"",
            HandlerResult.Retry retry => $"{{\"retry\":{JsonSerializer.Serialize(retry.Reason)}}}",
            HandlerResult.DeadLetter deadLetter => $"{{\"dead-letter\":{JsonSerializer.Serialize(deadLetter.Reason)}}}",
            HandlerResult.Unknown unknown => WriteUnknown(unknown.Name, unknown.PayloadJson),
            _ => WriteUnknown(result.GetType().Name),
        };

    /// <summary>
    /// Only "ack" is valid as a bare string. A bare "retry" or "dead-letter" therefore becomes
    /// Unknown with that name, because those cases need an object carrying a reason.
    /// </summary>
    private static HandlerResult ReadHandlerResult(string name) =>
        name switch
        {
            "ack" => new HandlerResult.Ack(),
            _ => new HandlerResult.Unknown(name),
        };

    /// <summary>
    /// Keys are tested in a fixed order and the first match wins, so {"text":"a","reasoning":"b"}
    /// reads as Text("a"). tool-call-details and structured-output are accepted only with object
    /// values; otherwise checking falls through to later keys. The final fallback keeps the first
    /// property, for example {"image":{"x":1}} becomes Unknown("image", "{\"x\":1}").
    /// </summary>
    private static ContentPart ReadContentPart(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String)
            return new ContentPart.Text(element.GetString() ?? "");
        if (element.TryGetProperty("text", out var text))
            return new ContentPart.Text(text.GetString() ?? "");
        if (element.TryGetProperty("tool-call", out var toolCall))
            return new ContentPart.ToolCall(toolCall.GetString() ?? "");
        // Missing id or name default to an empty string, and a missing arguments fragment stays
        // null. Complete is true only for the JSON literal true, so "true" as a string or 1 reads
        // as false.
        if (element.TryGetProperty("tool-call-details", out var details) && details.ValueKind == JsonValueKind.Object)
            return new ContentPart.ToolCallDetails(
                details.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                details.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "",
                details.TryGetProperty("arguments", out var args) ? args.GetString() : null,
                details.TryGetProperty("complete", out var complete) && complete.ValueKind == JsonValueKind.True);
        if (element.TryGetProperty("tool-result", out var toolResult))
            return new ContentPart.ToolResult(toolResult.GetString() ?? "");
        if (element.TryGetProperty("reasoning", out var reasoning))
            return new ContentPart.Reasoning(reasoning.GetString() ?? "");
        if (element.TryGetProperty("structured-output", out var structured) && structured.ValueKind == JsonValueKind.Object)
            return new ContentPart.StructuredOutput(
                structured.TryGetProperty("schema-id", out var schemaId) ? schemaId.GetString() ?? "" : "",
                structured.TryGetProperty("json", out var json) ? json.GetString() ?? "" : "");
        if (element.TryGetProperty("media-ref", out var mediaRef))
            return new ContentPart.MediaRef(mediaRef.GetString() ?? "");
        if (element.TryGetProperty("citation", out var citation))
            return new ContentPart.Citation(citation.GetString() ?? "");
        if (element.TryGetProperty("annotation", out var annotation))
            return new ContentPart.Annotation(annotation.GetString() ?? "");
        // Here the nested name is required and GetProperty throws without it, unlike
        // TryReadUnknown, which falls back to an empty string.
        if (element.TryGetProperty("unknown", out var unknown))
            return new ContentPart.Unknown(unknown.GetProperty("name").GetString() ?? "", unknown.TryGetProperty("payload-json", out var payloadJson) ? payloadJson.GetString() : null);
        var first = element.EnumerateObject().FirstOrDefault();
        return new ContentPart.Unknown(first.Name, first.Value.ValueKind == JsonValueKind.Undefined ? null : first.Value.GetRawText());
    }

    /// <summary>
    /// Each case mirrors a key that ReadContentPart recognises, so written parts read back as the
    /// same case. A null arguments fragment or payload is written as JSON null, which GetString
    /// reads back as null. An unlisted subtype is written as unknown with its runtime type name and
    /// no payload.
    /// </summary>
    private static JsonObject WriteContentPart(ContentPart part) =>
        part switch
        {
            ContentPart.Text text => new JsonObject { ["text"] = text.Value },
            ContentPart.ToolCall call => new JsonObject { ["tool-call"] = call.Value },
            ContentPart.ToolCallDetails details => new JsonObject
            {
                ["tool-call-details"] = new JsonObject
                {
                    ["id"] = details.Id,
                    ["name"] = details.Name,
                    ["arguments"] = details.ArgumentsFragment,
                    ["complete"] = details.Complete,
                },
            },
            ContentPart.ToolResult result => new JsonObject { ["tool-result"] = result.Value },
            ContentPart.Reasoning reasoning => new JsonObject { ["reasoning"] = reasoning.Value },
            ContentPart.StructuredOutput structured => new JsonObject
            {
                ["structured-output"] = new JsonObject
                {
                    ["schema-id"] = structured.SchemaId,
                    ["json"] = structured.Json,
                },
            },
            ContentPart.MediaRef media => new JsonObject { ["media-ref"] = media.Value },
            ContentPart.Citation citation => new JsonObject { ["citation"] = citation.Value },
            ContentPart.Annotation annotation => new JsonObject { ["annotation"] = annotation.Value },
            ContentPart.Unknown unknown => new JsonObject { ["unknown"] = new JsonObject { ["name"] = unknown.Name, ["payload-json"] = unknown.PayloadJson } },
            _ => new JsonObject { ["unknown"] = new JsonObject { ["name"] = part.GetType().Name } },
        };

    /// <summary>
    /// A recognised string maps to its case, and any other string becomes Unknown carrying that
    /// string. A non-string value is tried as an unknown object, first nested and then flat. If
    /// that fails, the value is kept as raw text under the name "unknown".
    /// </summary>
    private static FinishReason ReadFinishReason(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String)
        {
            var value = element.GetString();
            return value switch
            {
                "stop" => new FinishReason.Stop(),
                "length" => new FinishReason.Length(),
                "tool" => new FinishReason.Tool(),
                "cancelled" => new FinishReason.Cancelled(),
                "content-filter" => new FinishReason.ContentFilter(),
                "error" => new FinishReason.Error(),
                _ => new FinishReason.Unknown(value ?? "unknown"),
            };
        }
        if (TryReadUnknown(element, out var name, out var payloadJson))
            return new FinishReason.Unknown(name, payloadJson);
        return new FinishReason.Unknown("unknown", element.GetRawText());
    }

    /// <summary>
    /// Returns JSON text rather than a node. Tag cases come out as quoted strings such as
    /// "\"stop\"", and Write(ProviderEvent) reparses the result before nesting it.
    /// </summary>
    private static string WriteFinishReason(FinishReason reason) =>
        reason switch
        {
            FinishReason.Stop => "\"stop\"",
            FinishReason.Length => "\"length\"",
            FinishReason.Tool => "\"tool\"",
            FinishReason.Cancelled => "\"cancelled\"",
            FinishReason.ContentFilter => "\"content-filter\"",
            FinishReason.Error => "\"error\"",
            FinishReason.Unknown unknown => WriteUnknown(unknown.Name, unknown.PayloadJson),
            _ => WriteUnknown(reason.GetType().Name),
        };

    /// <summary>
    /// Strings map to tag cases. An object with a throttled key is checked before any unknown
    /// shape, so {"throttled":{"retry-after-ms":500}} gives Throttled with 500, and
    /// {"throttled":{}} gives Throttled with null.
    /// </summary>
    private static StorageError ReadStorageError(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String)
        {
            var value = element.GetString();
            return value switch
            {
                "not-found" => new StorageError.NotFound(),
                "empty" => new StorageError.Empty(),
                "conflict" => new StorageError.Conflict(),
                "quota" => new StorageError.Quota(),
                "throttled" => new StorageError.Throttled(),
                "integrity" => new StorageError.Integrity(),
                "auth-expired" => new StorageError.AuthExpired(),
                "cancelled" => new StorageError.Cancelled(),
                "public-url-denied" => new StorageError.PublicUrlDenied(),
                _ => new StorageError.Unknown(value ?? "unknown"),
            };
        }
        if (element.TryGetProperty("throttled", out var throttled))
            return new StorageError.Throttled(throttled.TryGetProperty("retry-after-ms", out var retry) ? retry.GetUInt32() : null);
        if (TryReadUnknown(element, out var name, out var payloadJson))
            return new StorageError.Unknown(name, payloadJson);
        return new StorageError.Unknown("unknown", element.GetRawText());
    }

    /// <summary>
    /// The guarded Throttled arm has to come before the unguarded one, or every Throttled would
    /// match the bare form. With RetryAfterMs 500 the output is
    /// {"throttled":{"retry-after-ms":500}}; with null it is "throttled", which ReadStorageError
    /// maps back to the same case.
    /// </summary>
    private static string WriteStorageError(StorageError error) =>
        error switch
        {
            StorageError.NotFound => "\"not-found\"",
            StorageError.Empty => "\"empty\"",
            StorageError.Conflict => "\"conflict\"",
            StorageError.Quota => "\"quota\"",
            StorageError.Throttled throttled when throttled.RetryAfterMs.HasValue => $"{{\"throttled\":{{\"retry-after-ms\":{throttled.RetryAfterMs}}}}}",
            StorageError.Throttled => "\"throttled\"",
            StorageError.Integrity => "\"integrity\"",
            StorageError.AuthExpired => "\"auth-expired\"",
            StorageError.Cancelled => "\"cancelled\"",
            StorageError.PublicUrlDenied => "\"public-url-denied\"",
            StorageError.Unknown unknown => WriteUnknown(unknown.Name, unknown.PayloadJson),
            _ => WriteUnknown(error.GetType().Name),
        };

    /// <summary>
    /// Accepts either the nested form {"unknown":{"name":..,"payload-json":..}} that WriteUnknown
    /// produces, or a flat object with a name key. The nested form defaults a missing name to an
    /// empty string. On false, both outputs are still assigned because C# requires out parameters
    /// to be set on every path.
    /// </summary>
    private static bool TryReadUnknown(JsonElement element, out string name, out string? payloadJson)
    {
        if (element.TryGetProperty("unknown", out var nested))
        {
            name = nested.TryGetProperty("name", out var nestedName) ? nestedName.GetString() ?? "" : "";
            payloadJson = nested.TryGetProperty("payload-json", out var nestedPayload) ? nestedPayload.GetString() : null;
            return true;
        }
        if (element.TryGetProperty("name", out var value))
        {
            name = value.GetString() ?? "";
            payloadJson = element.TryGetProperty("payload-json", out var payload) ? payload.GetString() : null;
            return true;
        }
        name = "";
        payloadJson = null;
        return false;
    }

    /// <summary>
    /// payload-json is always written, as JSON null when absent. TryReadUnknown reads that null
    /// back as a null payload, so the round trip preserves it.
    /// </summary>
    private static string WriteUnknown(string name, string? payloadJson = null) =>
        new JsonObject { ["unknown"] = new JsonObject { ["name"] = name, ["payload-json"] = payloadJson } }.ToJsonString();
}
