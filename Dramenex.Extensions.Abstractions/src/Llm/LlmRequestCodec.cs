/*
 * Turns a loosely formatted JSON request into a validated CanonicalLlmRequest, and holds host
 * secret material for one scope in LlmSecretLease. TryParse normalizes key casing, rejects unknown
 * or identity keys, then reads each section in a fixed order. Each section either fills in a value
 * or stops at the first problem and returns a ProviderEvent describing it. Nested message parts,
 * tools and capabilities are handed to WitMapper as raw JSON text. The lease fills in defaults for
 * null inputs and filters secrets on lookup.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Extensions.Abstractions.Mapping;

namespace Dramenex.Extensions.Abstractions.Llm;

/// <summary>
/// Validated request produced by LlmRequestCodec.TryParse; the optional init-only properties stay
/// null when the request omits them.
/// </summary>
public sealed record CanonicalLlmRequest(
    string RequestId, string Model, IReadOnlyList<LlmMessage> Messages,
    IReadOnlyList<ToolDefinition> Tools, IReadOnlyList<Capability> Capabilities,
    JsonElement? ExtensionsJson = null, LlmSamplingOptions? Sampling = null)
{
    public string? ReasoningEffort { get; init; }
    public bool? FastMode { get; init; }
    public string? TurnId { get; init; }
    public string? AcceptedMessageId { get; init; }
}

public static class LlmRequestCodec
{
    /// <summary>
    /// Every top-level key must be in this set, so one unlisted key fails the whole request.
    /// </summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.Ordinal) {
        "request-id","model","messages","tools","capabilities","response-format","sampling",
        "reasoning-effort","fast-mode","turn-id","accepted-message-id","extensions-json",
        "upstream-url","deny","trap","timeout","partial","fidelity",
        "close-without-terminal","after-terminal","duplicate-terminal",
        "never-close-after-terminal","error-terminal","malformed","flood",
        "trap-after-text","grow-memory"
    };
    private static readonly HashSet<string> AllowedRoles = new(StringComparer.Ordinal) { "system","developer","user","assistant","tool" };
    /// <summary>
    /// Keys naming caller identity are rejected outright, even though none of them appear in
    /// Allowed, so the caller gets a more specific error.
    /// </summary>
    private static readonly HashSet<string> IdentityKeys = new(StringComparer.Ordinal) {
        "account-id","application-id","calling-application-id","principal-id",
        "calling-principal-id","session-id","invocation-id","contribution-id","package-digest","identity-source"
    };

    public static bool TryParse(string json, out CanonicalLlmRequest request, out ProviderEvent failure)
    {
        // Placeholder the caller receives on every failure path; the real request is only assigned
        // at the end.
        request = new("req", "", [], [], []);
        failure = null!;
        JsonNode? root;
        // Blank input parses as an empty object, which succeeds with request id "req", an empty
        // model and empty lists. The text goes through ToKebabJson first because every lookup
        // below uses kebab-case keys.
        try { root = JsonNode.Parse(LlmWireNormalize.ToKebabJson(string.IsNullOrWhiteSpace(json) ? "{}" : json)); }
        catch (JsonException) { failure = Fail("invalid_request", "Request JSON was not a provider request."); return false; }
        if (root is not JsonObject obj)
        {
            failure = Fail("invalid_request", "Request JSON was not a provider request.");
            return false;
        }
        foreach (var key in obj.Select(property => property.Key))
        {
            if (IdentityKeys.Contains(key))
            {
                failure = Fail("unsupported_feature", $"Caller-supplied identity field '{key}' is rejected.");
                return false;
            }
            if (!Allowed.Contains(key))
            {
                failure = Fail("unsupported_feature", $"Unsupported request field '{key}'.");
                return false;
            }
        }
        // A JSON null parses to a null node, so null and missing fields both fall back to the
        // defaults below; only non-string values fail.
        if (IsNonString(obj["request-id"]) || IsNonString(obj["model"]))
        {
            failure = Fail("invalid_request", "Request id and model must be strings.");
            return false;
        }
        var requestId = obj["request-id"]?.GetValue<string>() ?? "req";
        var model = obj["model"]?.GetValue<string>() ?? "";
        JsonElement? extensions = null;
        // extensions-json may be a string holding JSON or an inline object or array. A blank
        // string, or any other value kind such as a number, leaves extensions null without
        // failing.
        if (obj["extensions-json"] is JsonValue extensionsValue && extensionsValue.TryGetValue<string>(out var extensionsText) && !string.IsNullOrWhiteSpace(extensionsText))
        {
            // Clone copies the element out, so it stays usable after the using block disposes the
            // document.
            try { using var document = JsonDocument.Parse(extensionsText); extensions = document.RootElement.Clone(); }
            catch (JsonException) { failure = Fail("invalid_request", "extensions-json must contain valid JSON."); return false; }
        }
        else if (obj["extensions-json"] is JsonObject or JsonArray)
        {
            using var document = JsonDocument.Parse(obj["extensions-json"]!.ToJsonString());
            extensions = document.RootElement.Clone();
        }
        var messages = new List<LlmMessage>();
        // Array entries that are not objects are skipped rather than rejected.
        if (obj["messages"] is JsonArray messagesNode)
            foreach (var messageObject in messagesNode.OfType<JsonObject>())
            {
                // When a parts array is present, text and content are neither checked nor used.
                // Without one, text must be a string if present, and content is checked only when
                // text is absent.
                if (IsNonString(messageObject["role"]) || IsNonString(messageObject["author-name"])
                    || (messageObject["parts"] is not JsonArray && (IsNonString(messageObject["text"]) || (messageObject["text"] is null && IsNonString(messageObject["content"])))))
                {
                    failure = Fail("invalid_request", "Message role, text, content and author name must be strings.");
                    return false;
                }
                // A missing or null role defaults to "user" before the allow-list check.
                var role = messageObject["role"]?.GetValue<string>() ?? "user";
                if (!AllowedRoles.Contains(role))
                {
                    failure = Fail("unsupported_feature", $"Unsupported message role '{role}'.");
                    return false;
                }
                var parts = new List<ContentPart>();
                // Sources are tried in order: parts, then text, then content. If none is present
                // the message is kept with an empty part list.
                if (messageObject["parts"] is JsonArray partsNode)
                    foreach (var part in partsNode)
                        parts.Add(WitMapper.ParseContentPart(part!.ToJsonString()));
                else if (messageObject["text"]?.GetValue<string>() is { } text)
                    parts.Add(new ContentPart.Text(text));
                else if (messageObject["content"]?.GetValue<string>() is { } wireContent)
                    parts.Add(new ContentPart.Text(wireContent));
                var authorName = messageObject["author-name"]?.GetValue<string>();
                messages.Add(new LlmMessage(role, parts, authorName));
            }
        // Each tool and capability entry is serialized back to JSON text and parsed by WitMapper;
        // no shape check happens here.
        var tools = new List<ToolDefinition>();
        if (obj["tools"] is JsonArray toolsNode)
            foreach (var tool in toolsNode)
                tools.Add(WitMapper.ParseToolDefinition(tool!.ToJsonString()));
        var capabilities = new List<Capability>();
        if (obj["capabilities"] is JsonArray capabilitiesNode)
            foreach (var capability in capabilitiesNode)
                capabilities.Add(WitMapper.ParseCapability(capability!.ToJsonString()));
        LlmSamplingOptions? sampling = null;
        // A JSON null sampling leaves sampling null. An empty object yields an options object with
        // all three values null.
        if (obj["sampling"] is { } samplingNode)
        {
            var samplingElement = JsonSerializer.SerializeToElement(samplingNode);
            // Any key other than the three supported names rejects the whole sampling object.
            if (samplingElement.ValueKind != JsonValueKind.Object
                || samplingElement.EnumerateObject().Any(property => property.Name is not ("temperature" or "top-p" or "max-output-tokens")))
            {
                failure = Fail("invalid_request", "Sampling must contain supported sampling options.");
                return false;
            }
            float? temperature = null;
            float? topP = null;
            int? maxOutputTokens = null;
            foreach (var property in samplingElement.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.Null)
                    continue;
                if (property.Name == "max-output-tokens")
                {
                    // TryGetInt32 fails for fractions and out-of-range numbers, so 2.5 and
                    // 3000000000 both fail, and so does 0. A value of 4096 passes.
                    if (property.Value.ValueKind != JsonValueKind.Number
                        || !property.Value.TryGetInt32(out var tokens)
                        || tokens is < 1 or > 1_000_000)
                    {
                        failure = Fail("invalid_request", "Maximum output tokens are outside the supported range.");
                        return false;
                    }
                    maxOutputTokens = tokens;
                    continue;
                }
                // Temperature only needs to be finite and non-negative, with no upper bound. top-p
                // must also be at most 1, so {"temperature":0.7,"top-p":1.2} fails on top-p.
                if (property.Value.ValueKind != JsonValueKind.Number
                    || !property.Value.TryGetSingle(out var value)
                    || !float.IsFinite(value)
                    || value < 0
                    || (property.Name == "top-p" && value > 1))
                {
                    failure = Fail("invalid_request", "Sampling values must be finite and within their supported range.");
                    return false;
                }
                if (property.Name == "temperature")
                    temperature = value;
                else
                    topP = value;
            }
            sampling = new LlmSamplingOptions(temperature, topP, maxOutputTokens);
        }
        string? reasoningEffort = null;
        if (obj["reasoning-effort"] is { } reasoningNode)
        {
            if (reasoningNode.GetValueKind() != JsonValueKind.String)
            {
                failure = Fail("invalid_request", "Reasoning effort must be a supported string.");
                return false;
            }
            // The value is trimmed and lowercased before matching, so " HIGH " is stored as
            // "high".
            reasoningEffort = reasoningNode.GetValue<string>().Trim().ToLowerInvariant();
            if (reasoningEffort.Length > 16 || reasoningEffort is not ("auto" or "high" or "minimal" or "low" or "max" or "medium" or "xhigh"))
            {
                failure = Fail("invalid_request", "Reasoning effort must be a supported tier.");
                return false;
            }
        }
        bool? fastMode = null;
        if (obj["fast-mode"] is { } fastModeNode)
        {
            if (fastModeNode.GetValueKind() is not JsonValueKind.True and not JsonValueKind.False)
            {
                failure = Fail("invalid_request", "Fast mode must be a boolean.");
                return false;
            }
            // Only JSON true or false get here, so GetValue<bool> cannot meet another kind.
            fastMode = fastModeNode.GetValue<bool>();
        }
        string? turnId = null;
        if (obj["turn-id"] is { } turnNode)
        {
            if (turnNode.GetValueKind() != JsonValueKind.String)
            {
                failure = Fail("invalid_request", "Turn id must be a bounded string.");
                return false;
            }
            turnId = turnNode.GetValue<string>();
            // Unlike reasoning effort, the value is not trimmed. " t1" fails because it differs
            // from its trimmed form, and "" fails the length check of 1 to 128.
            if (turnId.Length is < 1 or > 128 || turnId.Any(char.IsControl) || !string.Equals(turnId, turnId.Trim(), StringComparison.Ordinal))
            {
                failure = Fail("invalid_request", "Turn id must be a bounded nonblank string without control characters.");
                return false;
            }
        }
        string? acceptedMessageId = null;
        if (obj["accepted-message-id"] is { } acceptedMessageNode)
        {
            if (acceptedMessageNode.GetValueKind() != JsonValueKind.String)
            {
                failure = Fail("invalid_request", "Accepted message id must be a bounded string.");
                return false;
            }
            acceptedMessageId = acceptedMessageNode.GetValue<string>();
            // Same rules as turn-id: 1 to 128 characters, no control characters, no leading or
            // trailing whitespace.
            if (acceptedMessageId.Length is < 1 or > 128 || acceptedMessageId.Any(char.IsControl) || !string.Equals(acceptedMessageId, acceptedMessageId.Trim(), StringComparison.Ordinal))
            {
                failure = Fail("invalid_request", "Accepted message id must be a bounded nonblank string without control characters.");
                return false;
            }
        }
        // Reached only after every section has passed.
        request = new(requestId, model, messages, tools, capabilities, extensions, sampling) { ReasoningEffort = reasoningEffort, FastMode = fastMode, TurnId = turnId, AcceptedMessageId = acceptedMessageId };
        return true;
    }

    /// <summary>
    /// Treats a missing node or a JSON null as acceptable and fails every other non-string kind.
    /// </summary>
    private static bool IsNonString(JsonNode? node) => node is not null && node.GetValueKind() != JsonValueKind.String;

    /// <summary>
    /// The error event always carries "req" as its id, whatever request-id the input held, and ends
    /// with FinishReason.Error.
    /// </summary>
    private static ProviderEvent Fail(string code, string message) => new(
        "req", null, null, new FinishReason.Error(), null,
        new TypedError(code, message, false, null), null, null);
}

/// <summary>
/// Carries secret values for one scope, along with optional public configuration, slot names and a
/// native credential binding.
/// </summary>
public sealed class LlmSecretLease
{
    public LlmSecretLease(
        string scope,
        IReadOnlyDictionary<string, string> secrets,
        JsonElement? publicConfiguration = null,
        IReadOnlyList<string>? secretSlotNames = null,
        Context.NativeServiceCredentialBinding? nativeServiceCredentialBinding = null)
    {
        Scope = scope ?? string.Empty;
        NativeServiceCredentialBinding = nativeServiceCredentialBinding;
        // A caller-supplied dictionary is kept as given, with its own key comparer. Only the null
        // fallback, or FromHostSecrets which copies the secrets, gives case-insensitive lookup.
        Secrets = secrets ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // An Undefined element counts as absent. Any other element is cloned, so it does not
        // depend on the caller's document.
        PublicConfiguration = publicConfiguration is { ValueKind: not JsonValueKind.Undefined } value ? value.Clone() : null;
        // Blank names are dropped and duplicates are removed with case-sensitive comparison. Null
        // input stays null rather than becoming an empty list.
        SecretSlotNames = secretSlotNames is null
            ? null
            : Array.AsReadOnly(secretSlotNames.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal).ToArray());
    }

    public string Scope { get; }
    public Context.NativeServiceCredentialBinding? NativeServiceCredentialBinding { get; }
    public IReadOnlyDictionary<string, string> Secrets { get; }
    public JsonElement? PublicConfiguration { get; }
    public IReadOnlyList<string>? SecretSlotNames { get; }

    public bool TryGet(string key, out string value)
    {
        // An entry whose value is empty or whitespace is reported as missing, and value is set to
        // an empty string.
        if (Secrets.TryGetValue(key, out var found) && !string.IsNullOrWhiteSpace(found)) { value = found; return true; }
        value = string.Empty; return false;
    }

    /// <summary>Create a Lease explicitly from host-owned secret material.</summary>
    public static LlmSecretLease FromHostSecrets(string scope, IReadOnlyDictionary<string, string> secrets, JsonElement? publicConfiguration = null, IReadOnlyList<string>? secretSlotNames = null, Context.NativeServiceCredentialBinding? nativeServiceCredentialBinding = null) =>
        new(scope ?? string.Empty, secrets is null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>(secrets, StringComparer.OrdinalIgnoreCase), publicConfiguration, secretSlotNames, nativeServiceCredentialBinding);

    /// <summary>
    /// A single shared instance with an empty scope and no secrets, configuration or slot names.
    /// </summary>
    public static LlmSecretLease Empty { get; } = new(string.Empty, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
}
