/*
 * Adapts a Microsoft.Extensions.AI chat client to the Dramenex LLM provider contracts. It
 * validates provider configuration, turns request JSON into chat messages and options, streams
 * client updates back as provider events, and forwards request-budget and account-status queries
 * to the underlying transport. The chat client is either injected at construction or built lazily
 * from a transport factory once the host has bound a secret lease and HTTP factory. Every public
 * entry point first checks that the registration token has not been cancelled, so a retired
 * registration rejects further calls.
 */
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Dramenex.CodeAgent.Runtime;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Registry;

namespace Dramenex.CodeAgent.Providers;

/// <summary>
/// Each instance is bound to a host at most once, and it caches the chat client and account-status
/// reader it creates so later calls reuse them.
/// </summary>
public sealed class NativeChatClientLlmProvider
    : IDramenexLlmProvider, IDramenexLlmAccountStatusProvider, IHostBoundLlmProvider, IChatRequestBudgetProvider, IDisposable
{
    /// <summary>
    /// Names of configuration keys that must never hold a literal value. They are matched
    /// case-insensitively against the required keys during validation.
    /// </summary>
    private static readonly HashSet<string> SecretConfigKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "apiKey", "oauth", "access_token", "refresh_token", "clientSecret"
    };

    private readonly ProviderDescriptor _descriptor;
    private readonly IReadOnlyList<string> _requiredConfigKeys;
    /// <summary>
    /// Stays null when the instance is built around an existing chat client. In that case
    /// TryEnsureTransport can only return that client.
    /// </summary>
    private readonly ILlmTransportFactory? _transport;
    /// <summary>
    /// Linked into every streaming and budget call, so retiring the registration cancels work that
    /// is in flight as well as new calls.
    /// </summary>
    private readonly CancellationToken _registrationToken;
    private const string ReasoningEffortOptionKey = "reasoning_effort";
    private const string FastModeOptionKey = "dramenex.fast_mode";
    private const string RequireToolCallOptionKey = "dramenex.tool_choice.require";
    private const string RequireFunctionNameOptionKey = "dramenex.tool_choice.require_function";
    private const string MaxOutputTokensOptionKey = "dramenex.max_output_tokens";
    private const string ResponseFormatOptionKey = "dramenex.response_format";
    /// <summary>
    /// Upper bound accepted for the max-output-token extension. The lower bound of 1 is checked
    /// inline.
    /// </summary>
    private const int MaxOutputTokenLimit = 1_000_000;
    /// <summary>
    /// Limit on the UTF-8 size of a JSON schema's raw text in a json_schema response format.
    /// </summary>
    private const int MaxResponseSchemaBytes = 65_536;
    /// <summary>
    /// Applies in both directions: to images decoded from data URIs in history and to image bytes
    /// turned into data URIs in responses.
    /// </summary>
    private const int MaxInlineImageBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Set once, either by the constructor or on the first successful TryEnsureTransport, and
    /// reused for every later request.
    /// </summary>
    private IChatClient? _inner;
    private IHttpClientFactory? _http;
    private ILogger? _logger;
    private ProviderIdentity? _identity;
    /// <summary>
    /// Set in both places that assign _inner, and controls whether Dispose disposes the chat
    /// client.
    /// </summary>
    private bool _ownsInner;
    private LlmSecretLease _lease = LlmSecretLease.Empty;
    /// <summary>
    /// 0 until the first BindHost call and 1 afterwards. Interlocked.Exchange makes the one-time
    /// check atomic across threads.
    /// </summary>
    private int _bound;
    private HttpClient? _accountStatusHttp;
    /// <summary>
    /// Holds either a reader bound explicitly or one created lazily by CreateAccountStatusReader,
    /// and is reused once set.
    /// </summary>
    private IDramenexLlmAccountStatusProvider? _accountStatusReader;

    public NativeChatClientLlmProvider(
        ProviderDescriptor descriptor,
        IReadOnlyList<string> requiredConfigKeys,
        ILlmTransportFactory transport,
        CancellationToken registrationToken = default)
    {
        _descriptor = descriptor;
        _requiredConfigKeys = requiredConfigKeys;
        _transport = transport;
        _registrationToken = registrationToken;
    }

    public NativeChatClientLlmProvider(ProviderDescriptor descriptor, IReadOnlyList<string> requiredConfigKeys, IChatClient inner)
    {
        _descriptor = descriptor;
        _requiredConfigKeys = requiredConfigKeys;
        _inner = inner;
        _ownsInner = true;
    }

    /// <summary>
    /// Only this overload sets the HTTP factory, logger and identity, and TryEnsureTransport needs
    /// the HTTP factory before it can build a transport. A second call to either overload throws
    /// because _bound is already 1. A null lease is stored as the empty lease.
    /// </summary>
    public void BindHost(LlmSecretLease lease, IHttpClientFactory http, ILogger? logger = null, ProviderIdentity? identity = null)
    {
        EnsureActive();
        if (Interlocked.Exchange(ref _bound, 1) != 0)
        {
            throw new InvalidOperationException("A native LLM invocation cannot be rebound.");
        }
        _lease = lease ?? LlmSecretLease.Empty;
        _http = http;
        _logger = logger;
        _identity = identity;
    }

    /// <summary>
    /// Binds only the lease. The HTTP factory stays null, so a later lazy transport build reports
    /// setup_required, and BindAccountStatusReader refuses because no identity was set.
    /// </summary>
    void IHostBoundLlmProvider.BindHost(LlmSecretLease lease)
    {
        EnsureActive();
        if (Interlocked.Exchange(ref _bound, 1) != 0)
        {
            throw new InvalidOperationException("A native LLM invocation cannot be rebound.");
        }
        _lease = lease ?? LlmSecretLease.Empty;
    }

    public Task<ProviderDescriptor> DescribeAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Describe(cancellationToken));

    private ProviderDescriptor Describe(CancellationToken cancellationToken)
    {
        EnsureActive();
        cancellationToken.ThrowIfCancellationRequested();
        return _descriptor;
    }

    /// <summary>
    /// Builds a report listing every problem instead of stopping at the first. For example, a
    /// required key apiKey holding "abc" yields raw_secret_not_allowed_apiKey. An object with a
    /// non-empty secretRef string passes, as do the strings "secret-ref:x" and "host:x". A missing
    /// or blank value yields missing_apiKey.
    /// </summary>
    public Task<ConfigurationReport> ValidateConfigurationAsync(string configJson, CancellationToken cancellationToken = default)
    {
        EnsureActive();
        cancellationToken.ThrowIfCancellationRequested();
        var issues = new List<string>();
        // Blank input is parsed as an empty object, so with no required keys it validates as
        // valid. Input that does not parse, or whose root is not an object, gives the single issue
        // config_json_invalid.
        if (!TryReadObject(configJson, out var root))
            return Task.FromResult(new ConfigurationReport(false, ["config_json_invalid"]));

        using (root)
        {
            foreach (var key in _requiredConfigKeys)
            {
                // TryGetConfigValue returns false for blank strings and for objects without a
                // usable secretRef, so both count as missing.
                if (!TryGetConfigValue(root!.RootElement, key, out var kind, out var text))
                {
                    issues.Add("missing_" + key);
                    continue;
                }

                // Object values have already proved to carry a non-empty secretRef, so only string
                // values are inspected for raw secrets. A non-secret key is still rejected when
                // its text looks like a raw secret.
                if (kind != JsonValueKind.Object && !IsSecretRef(text))
                {
                    var secretField = SecretConfigKeys.Contains(key);
                    if (secretField || LlmPublicConfiguration.LooksLikeRawSecret(text))
                        issues.Add("raw_secret_not_allowed_" + key);
                }
            }
        }

        return Task.FromResult(new ConfigurationReport(issues.Count == 0, issues));
    }

    public Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(ListModels(cancellationToken));

    private IReadOnlyList<string> ListModels(CancellationToken cancellationToken)
    {
        EnsureActive();
        cancellationToken.ThrowIfCancellationRequested();
        return _descriptor.Models;
    }

    /// <summary>
    /// Parses the request JSON, resolves a model, gets or creates the chat client, converts history
    /// and sampling fields into ChatMessage and ChatOptions, and then relays the stream. Malformed
    /// JSON throws FormatException, and a missing transport throws InvalidOperationException, both
    /// before any event is produced.
    /// </summary>
    public async IAsyncEnumerable<ProviderEvent> StartAsync(string requestJson, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The caller's token is replaced by one linked to the registration token, so either source
        // stops the stream.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _registrationToken);
        cancellationToken = linked.Token;
        var doc = ProviderJson.Parse(requestJson, out var error);
        if (doc is null) throw new FormatException(error?.Message ?? "invalid_request_json");
        using var _ = doc;
        var request = ProviderJson.ReadLlmRequest(doc.RootElement);
        var history = ProviderJson.ReadMessages(doc.RootElement);

        // The model is taken from the first available source: the request, the bound identity,
        // then the descriptor's first model. If all of these are missing or blank, the literal
        // "default" is used.
        var model = request.Model ?? _identity?.ModelId ?? _descriptor.Models.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(model))
            model = "default";

        // The resolved model matters only when a transport is created here. An already cached
        // client is returned whatever model was asked for.
        if (!TryEnsureTransport(model, out var inner, out var transportError))
            throw new InvalidOperationException(transportError?.Message ?? "The local LiteRT provider transport could not be created.");

        var messages = history.Select(m => m.ChatMessage).ToList();
        // When history is empty, the request prompt becomes the single user message.
        if (messages.Count == 0)
            messages.Add(new ChatMessage(ChatRole.User, request.Prompt!));
        // History stores images as data: URIs. They are turned back into binary DataContent before
        // the client sees them.
        RestoreInlineImages(messages);

        // Only the extensions of the last history entry that has any are applied. Earlier entries'
        // extensions are ignored.
        var trustedExtensions = history.Select(m => m.Extensions).LastOrDefault(m => m is not null);
        var options = new ChatOptions
        {
            ModelId = model,
            MaxOutputTokens = request.MaxOutputTokens is null ? null : request.MaxOutputTokens.Value,
            Temperature = request.Temperature is null ? null : (float)request.Temperature.Value,
            TopP = request.TopP is null ? null : (float)request.TopP.Value,
            Instructions = request.System,
            StopSequences = request.Stop,
            Tools = ProviderJson.ReadTools(doc.RootElement)
        };
        // This runs after the sampling fields are set, so the max-output-token extension can be
        // checked against request.MaxOutputTokens.
        ApplyTrustedExtensions(trustedExtensions, options);

        await foreach (var item in StreamInnerAsync(inner, request.RequestId, options, messages, cancellationToken))
        {
            yield return item;
        }
    }

    /// <summary>
    /// Delegates to the chat client's own IChatRequestBudgetProvider service. If the client does
    /// not offer one, the method returns null and does not estimate a budget itself.
    /// </summary>
    public async ValueTask<ChatRequestBudget?> GetRequestBudgetAsync(
        IReadOnlyList<ChatMessage> messages,
        ChatOptions options,
        CancellationToken cancellationToken = default)
    {
        EnsureActive();
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(options);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _registrationToken);
        cancellationToken = linked.Token;
        var model = string.IsNullOrWhiteSpace(options.ModelId)
            ? _identity?.ModelId ?? _descriptor.Models.FirstOrDefault() ?? "default"
            : options.ModelId!;
        if (!TryEnsureTransport(model, out var inner, out var error))
            throw new InvalidOperationException(error?.Message ?? "The local LiteRT provider transport could not be created.");

        // The client is asked for the service through GetService with a null key, and a result of
        // a different type is treated as absent.
        var provider = inner.GetService(typeof(IChatRequestBudgetProvider), null) as IChatRequestBudgetProvider;
        if (provider is null)
            return null;

        // An empty message list is replaced by a single "ping" user message, so the inner provider
        // always receives something to measure.
        IReadOnlyList<ChatMessage> measured = messages.Count == 0
            ? [new ChatMessage(ChatRole.User, "ping")]
            : messages;

        return await provider.GetRequestBudgetAsync(measured, options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike GetRequestBudgetAsync, a transport that cannot be created gives false instead of an
    /// exception.
    /// </summary>
    public async ValueTask<bool> CanMeasureRequestAsync(
        ChatOptions options,
        CancellationToken cancellationToken = default)
    {
        EnsureActive();
        ArgumentNullException.ThrowIfNull(options);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _registrationToken);
        cancellationToken = linked.Token;
        cancellationToken.ThrowIfCancellationRequested();
        var model = string.IsNullOrWhiteSpace(options.ModelId)
            ? _identity?.ModelId ?? _descriptor.Models.FirstOrDefault() ?? "default"
            : options.ModelId!;
        // The transport error is discarded here because the caller only needs a yes or no answer.
        if (!TryEnsureTransport(model, out var inner, out _))
            return false;
        if (inner.GetService(typeof(IChatRequestBudgetProvider), null) is not IChatRequestBudgetProvider provider)
            return false;
        return await provider.CanMeasureRequestAsync(options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The account-status HttpClient is created by this class, so it is always disposed. The chat
    /// client is disposed only when _ownsInner is set.
    /// </summary>
    public void Dispose()
    {
        _accountStatusHttp?.Dispose();
        if (_ownsInner)
            _inner?.Dispose();
    }

    /// <summary>
    /// Returns the cached client if there is one. Otherwise it needs both a transport factory and a
    /// bound HTTP factory. Failures come back as a setup_required TypedError instead of an
    /// exception, unless the factory supplies its own error.
    /// </summary>
    private bool TryEnsureTransport(string model, out IChatClient inner, out TypedError? error)
    {
        EnsureActive();
        if (_inner is not null)
        {
            inner = _inner;
            error = null;
            return true;
        }
        if (_transport is null || _http is null)
        {
            inner = null!;
            error = new TypedError("setup_required", "Host secret lease and HTTP factory were not bound.", false, null);
            return false;
        }
        // Without a bound identity, one is made from the descriptor Id (used for both of its first
        // two values) and the requested model.
        var identity = _identity ?? ProviderIdentity.Create(_descriptor.Id, _descriptor.Id, null, model);
        // A factory that reports success but returns no client is treated as a failure too.
        if (!_transport.TryCreate(identity, _lease, _http, _logger, out var created, out error) || created is null)
        {
            inner = null!;
            error ??= new TypedError("setup_required", "Provider transport could not be constructed.", false, null);
            return false;
        }
        // Caching here means the model of the first successful call fixes the transport for every
        // later call.
        _inner = created; _ownsInner = true; inner = created;
        return true;
    }

    /// <summary>
    /// Used as a guard by every public member and before each lazy transport build, so a retired
    /// registration fails quickly with RegistrationRetiredException.
    /// </summary>
    private void EnsureActive()
    {
        if (_registrationToken.IsCancellationRequested) throw new RegistrationRetiredException();
    }

    /// <summary>
    /// C# does not allow yield return inside a try block that has a catch clause. Failures are
    /// therefore recorded in flags inside try/catch, and events are yielded outside it. After the
    /// content events, exactly one terminal event is emitted: Cancelled, Error with a mapped
    /// TypedError, or a final event carrying the last usage and finish reason, with Stop as the
    /// fallback.
    /// </summary>
    private static async IAsyncEnumerable<ProviderEvent> StreamInnerAsync(
        IChatClient inner,
        string requestId,
        ChatOptions options,
        List<ChatMessage> messages,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        Exception? terminalError = null;
        bool cancelled = false;
        string? providerRequestId = null;
        string? providerResponseId = null;
        Usage? usage = null;
        FinishReason? finish = null;

        IAsyncEnumerator<ChatResponseUpdate>? updates = null;
        try
        {
            // A synchronous throw while starting the stream counts as cancellation if the token
            // has fired, and as a terminal error otherwise. In both cases updates stays null and
            // the loop is skipped.
            try
            {
                updates = inner.GetStreamingResponseAsync(messages, options, cancellationToken).GetAsyncEnumerator(cancellationToken);
            }
            catch (Exception failure)
            {
                if (cancellationToken.IsCancellationRequested)
                    cancelled = true;
                else
                    terminalError = failure;
            }

            // Each MoveNextAsync is wrapped on its own so that an exception ends the loop but
            // still reaches the terminal event.
            while (updates is not null)
            {
                bool hasNext;
                try
                {
                    hasNext = await updates.MoveNextAsync();
                    if (!hasNext) break;
                    // The token is checked after each successful move, so an update that arrives
                    // after cancellation is dropped rather than relayed.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        cancelled = true;
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                    break;
                }
                catch (Exception failure)
                {
                    terminalError = failure;
                    break;
                }

                var update = updates.Current;
                // Both identifiers are taken from the first non-null ResponseId and are not
                // overwritten later.
                providerRequestId ??= update.ResponseId;
                providerResponseId ??= update.ResponseId;

                // Usage and finish keep the latest non-null values seen, and the terminal success
                // event reports those.
                var updateUsage = MapUsage(update);
                if (updateUsage is not null) usage = updateUsage;
                var finishReason = MapFinish(update.FinishReason);
                if (finishReason is not null) finish = finishReason;

                // The usage passed here is only this update's usage, not the accumulated value.
                foreach (var part in MapUpdate(requestId, update, updateUsage, providerRequestId, providerResponseId))
                {
                    yield return part;
                }
            }
        }
        finally
        {
            if (updates is not null)
                await updates.DisposeAsync();
        }

        // Cancellation takes priority over an error, which takes priority over normal completion.
        if (cancelled)
            yield return Event(requestId, finish: new FinishReason.Cancelled(), providerRequestId: providerRequestId, providerResponseId: providerResponseId);
        else if (terminalError is not null)
            yield return Event(requestId, error: MapFailure(terminalError), finish: new FinishReason.Error(), providerRequestId: providerRequestId, providerResponseId: providerResponseId);
        else
            yield return Event(requestId, usage: usage, finish: finish ?? new FinishReason.Stop(), providerRequestId: providerRequestId, providerResponseId: providerResponseId);
    }

    /// <summary>
    /// Turns one update into events. Every content part gets its own event, and each repeats the
    /// same usage and warning. An update without mappable content yields one event only when it
    /// carries usage or a warning, and otherwise yields nothing.
    /// </summary>
    private static IEnumerable<ProviderEvent> MapUpdate(
        string requestId,
        ChatResponseUpdate update,
        Usage? usage,
        string? providerRequestId,
        string? providerResponseId)
    {
        // The warning is read from the update's additional properties under "warning", then
        // "warnings", and must be a non-blank string.
        var warning = TryReadString(update.AdditionalProperties, "warning", "warnings");
        var content = update.Contents.SelectMany(MapContent).ToList();
        if (content.Count == 0)
        {
            if (usage is not null || warning is not null)
                yield return Event(requestId, usage: usage, warning: warning,
                    providerRequestId: providerRequestId, providerResponseId: providerResponseId);
            yield break;
        }

        foreach (var part in content)
            yield return Event(requestId, part: part, usage: usage, warning: warning,
                providerRequestId: providerRequestId, providerResponseId: providerResponseId);
    }

    /// <summary>
    /// Maps one AI content item to zero or more content parts. Usage content yields nothing here
    /// because MapUsage reports it separately.
    /// </summary>
    private static IEnumerable<ContentPart> MapContent(Microsoft.Extensions.AI.AIContent content)
    {
        switch (content)
        {
            case UsageContent:
                yield break;
            case TextContent text:
                // Text that begins with { and ends with } after trimming is emitted twice: first
                // as application/json structured output, then as plain text.
                if (LooksLikeJson(text.Text)) yield return new ContentPart.StructuredOutput("application/json", text.Text ?? "");
                yield return new ContentPart.Text(text.Text ?? "");
                break;
            case TextReasoningContent reasoning:
                yield return new ContentPart.Reasoning(reasoning.Text ?? "");
                break;
            case FunctionCallContent tool:
                // A function call can produce up to three parts: optional metadata, the tool name,
                // and the details. Arguments are serialized to JSON only when at least one exists,
                // otherwise they are null.
                if (ToolCallMetadata.Write(tool) is { } metadata) yield return metadata;
                var args = tool.Arguments is { Count: > 0 } ? JsonSerializer.Serialize(tool.Arguments) : null;
                yield return new ContentPart.ToolCall(tool.Name ?? "");
                yield return new ContentPart.ToolCallDetails(tool.CallId ?? "", tool.Name ?? "", args, true);
                break;
            case FunctionResultContent result:
                yield return new ContentPart.ToolResult(JsonSerializer.Serialize(new { call_id = result.CallId, result = result.Result }));
                break;
            case UriContent uri:
                yield return new ContentPart.MediaRef(uri.Uri.ToString());
                break;
            case DataContent data:
                var mediaType = data.MediaType;
                // Only image media types of at most MaxInlineImageBytes become data URIs. Any
                // other binary content is dropped without a part.
                if (mediaType is not null && mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                    && data.Data.Length <= MaxInlineImageBytes)
                    yield return new ContentPart.MediaRef($"data:{mediaType};base64,{Convert.ToBase64String(data.Data.ToArray())}");
                break;
            default:
                // Provider-specific annotation/citation objects are preserved as structured
                // diagnostic parts when they arrive. No unknown object is flattened to user text.
                var typeName = content.GetType().Name;
                if (typeName.Contains("Citation", StringComparison.OrdinalIgnoreCase))
                    yield return new ContentPart.Citation(content.ToString() ?? typeName);
                else if (typeName.Contains("Annotation", StringComparison.OrdinalIgnoreCase))
                    yield return new ContentPart.Annotation(content.ToString() ?? typeName);
                break;
        }
    }

    /// <summary>
    /// Applies a JSON object of extension options to the chat options and rejects invalid values
    /// with FormatException. Unrecognized names are skipped. Null means no extensions, while any
    /// non-object value throws.
    /// </summary>
    private static void ApplyTrustedExtensions(JsonElement? extensions, ChatOptions options)
    {
        if (extensions is null) return;
        if (extensions.Value.ValueKind != JsonValueKind.Object)
            throw new FormatException("Provider extensions must be an object.");
        var extraOptions = new AdditionalPropertiesDictionary();
        // The seen flags exist because a JSON object can repeat a property name and
        // EnumerateObject yields every occurrence. A repeated max-token or response-format key
        // throws.
        int maxOutputTokens = 0;
        bool seenMaxOutputTokens = false;
        bool seenResponseFormat = false;
        foreach (var item in extensions.Value.EnumerateObject())
        {
            if (item.Name == MaxOutputTokensOptionKey)
            {
                // The value must be an integer from 1 to 1,000,000 and must agree with a value
                // already set from the request. For example, 2048 here against a request
                // MaxOutputTokens of 4096 throws.
                if (seenMaxOutputTokens || item.Value.ValueKind != JsonValueKind.Number
                    || !item.Value.TryGetInt32(out maxOutputTokens)
                    || maxOutputTokens is < 1 or > MaxOutputTokenLimit
                    || (options.MaxOutputTokens is { } existing && existing != maxOutputTokens))
                    throw new FormatException("Max output token option is invalid or inconsistent with sampling.");
                options.MaxOutputTokens = maxOutputTokens;
                seenMaxOutputTokens = true;
            }
            else if (item.Name == ResponseFormatOptionKey)
            {
                if (seenResponseFormat) throw new FormatException("Response format option is duplicated.");
                options.ResponseFormat = ParseTrustedResponseFormat(item.Value);
                seenResponseFormat = true;
            }
            else if (item.Name == RequireToolCallOptionKey)
            {
                // This accepts a JSON boolean or a string that bool.TryParse accepts, such as
                // "True". Repeats of the key simply overwrite the earlier value.
                if (item.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    extraOptions[item.Name] = item.Value.GetBoolean();
                else if (item.Value.ValueKind == JsonValueKind.String && bool.TryParse(item.Value.GetString(), out var parsed))
                    extraOptions[item.Name] = parsed;
                else
                    throw new FormatException("Tool choice option must be a boolean.");
            }
            else if (item.Name == RequireFunctionNameOptionKey)
            {
                var toolName = item.Value.ValueKind == JsonValueKind.String ? item.Value.GetString() : null;
                // The tool name must be a non-blank string of at most 256 characters with no
                // control characters.
                if (string.IsNullOrWhiteSpace(toolName) || toolName.Length > 256 || toolName.Any(char.IsControl))
                    throw new FormatException("Required tool name is invalid.");
                extraOptions[RequireFunctionNameOptionKey] = toolName;
            }
            else if (item.Name == ReasoningEffortOptionKey)
            {
                // The effort is normalized by trimming and lowercasing before it is checked, so "
                // High " is stored as "high".
                var effort = item.Value.ValueKind == JsonValueKind.String ? item.Value.GetString()?.Trim().ToLowerInvariant() : null;
                if (!IsSupportedReasoningEffort(effort))
                    throw new FormatException("Reasoning effort option is invalid.");
                extraOptions[item.Name] = effort!;
            }
            else if (item.Name == FastModeOptionKey)
            {
                if (item.Value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                    throw new FormatException("Fast mode option must be a boolean.");
                extraOptions[item.Name] = item.Value.GetBoolean();
            }
        }

        // Options are collected first and only copied into AdditionalProperties after every entry
        // has validated. A throw partway through therefore adds none of them, although
        // MaxOutputTokens or ResponseFormat may already have been set on the options.
        if (extraOptions.Count > 0)
        {
            options.AdditionalProperties ??= new AdditionalPropertiesDictionary();
            foreach (var item in extraOptions)
                options.AdditionalProperties[item.Key] = item.Value;
        }
    }

    /// <summary>
    /// Only the properties type, name, description and schema are allowed, each at most once and
    /// with the expected JSON kind. Anything else throws. text and json must have type as their
    /// only property, so {"type":"json","name":"x"} throws.
    /// </summary>
    private static ChatResponseFormat ParseTrustedResponseFormat(JsonElement format)
    {
        if (format.ValueKind != JsonValueKind.Object) throw new FormatException("Response format option must be an object.");
        string? kind = null, schemaName = null, schemaDescription = null;
        JsonElement schema = default;
        bool hasKind = false, hasName = false, hasDescription = false, hasSchema = false;
        foreach (var property in format.EnumerateObject())
        {
            switch (property.Name)
            {
                case "type" when !hasKind && property.Value.ValueKind == JsonValueKind.String:
                    kind = property.Value.GetString();
                    hasKind = true;
                    break;
                case "name" when !hasName && property.Value.ValueKind == JsonValueKind.String:
                    schemaName = property.Value.GetString();
                    hasName = true;
                    break;
                case "description" when !hasDescription &&
                    (property.Value.ValueKind == JsonValueKind.String || property.Value.ValueKind == JsonValueKind.Null):
                    schemaDescription = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null;
                    hasDescription = true;
                    break;
                case "schema" when !hasSchema && property.Value.ValueKind == JsonValueKind.Object:
                    schema = property.Value;
                    hasSchema = true;
                    break;
                default: throw new FormatException("Response format option contains an unsupported or duplicated value.");
            }
        }

        if (!hasKind) throw new FormatException("Response format option is missing its kind.");
        // json_schema needs a valid name, a description that is absent, null, or at most 512
        // characters with no control characters, and a schema object within the byte limit. The
        // schema element is cloned so it outlives the request document.
        return kind switch
        {
            "text" when format.EnumerateObject().Count() == 1 => ChatResponseFormat.Text,
            "json" when format.EnumerateObject().Count() == 1 => ChatResponseFormat.Json,
            "json_schema" when hasName && IsValidResponseSchemaName(schemaName) && (!hasDescription || schemaDescription is null || schemaDescription.Length <= 512 && !schemaDescription.Any(char.IsControl)) &&
                hasSchema && Encoding.UTF8.GetByteCount(schema.GetRawText()) <= MaxResponseSchemaBytes =>
                ChatResponseFormat.ForJsonSchema(schema.Clone(), schemaName, schemaDescription),
            _ => throw new FormatException("Response format option is invalid.")
        };
    }

    /// <summary>
    /// Names are limited to 1 to 128 characters, each an ASCII letter, digit, hyphen or underscore.
    /// </summary>
    private static bool IsValidResponseSchemaName(string? name)
    {
        return !string.IsNullOrWhiteSpace(name) && name.Length <= 128 &&
            name.All(character => char.IsAsciiLetterOrDigit(character) || character == '-' || character == '_');
    }

    /// <summary>
    /// The check is case-sensitive, so callers lowercase the value first, as ApplyTrustedExtensions
    /// does.
    /// </summary>
    private static bool IsSupportedReasoningEffort(string? effort)
    {
        return effort is "minimal" or "low" or "medium" or "high" or "xhigh"
            or "max" or "auto" or "extra_high" or "extra-high" or "extrahigh";
    }

    /// <summary>
    /// Rebuilds every message with the same role, author, id and additional properties, replacing
    /// data: URIs with decoded image content. A data URI that is not a valid inline image is
    /// removed, not passed through.
    /// </summary>
    private static void RestoreInlineImages(List<ChatMessage> messages)
    {
        for (var messageIndex = 0; messageIndex < messages.Count; messageIndex++)
        {
            var message = messages[messageIndex];
            var contents = new List<Microsoft.Extensions.AI.AIContent>(message.Contents.Count);
            foreach (var content in message.Contents)
            {
                if (content is UriContent uri && uri.Uri.Scheme.Equals("data", StringComparison.OrdinalIgnoreCase))
                {
                    if (TryCreateImageContent(uri.Uri.ToString(), out var restored))
                        contents.Add(restored!);
                    continue;
                }
                contents.Add(content);
            }
            messages[messageIndex] = new ChatMessage(message.Role, contents)
            {
                AuthorName = message.AuthorName,
                MessageId = message.MessageId,
                AdditionalProperties = message.AdditionalProperties
            };
        }
    }

    /// <summary>
    /// Accepts only data:image/...;base64,&lt;payload&gt; strings. Anything else, or a payload that
    /// fails to decode, returns false with null content.
    /// </summary>
    private static bool TryCreateImageContent(string mediaRef, out Microsoft.Extensions.AI.AIContent? content)
    {
        content = null;
        if (!mediaRef.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return false;
        var comma = mediaRef.IndexOf(',');
        // The length cap is the base64 size of the byte limit plus 256 characters of header. With
        // a 10 MiB limit that is ((10485760 + 2) / 3) * 4 + 256 = 13981272 characters, checked
        // before any decoding.
        if (comma <= 0 || comma >= mediaRef.Length - 1 || mediaRef.Length > ((MaxInlineImageBytes + 2) / 3) * 4 + 256)
            return false;
        var metadata = mediaRef[..comma];
        if (!metadata.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return false;
        // The media type is the text between "data:" and ";base64". For example,
        // data:image/png;base64 gives image/png.
        var mediaType = metadata["data:".Length..^";base64".Length];
        try
        {
            var bytes = Convert.FromBase64String(mediaRef[(comma + 1)..]);
            if (bytes.Length > MaxInlineImageBytes) return false;
            content = new DataContent(bytes, mediaType);
            return true;
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Reads the first usage content in the update, if any. Missing input or output counts become
    /// 0, and optional counts that are present are clamped at zero before becoming uint.
    /// </summary>
    private static Usage? MapUsage(ChatResponseUpdate update)
    {
        var details = update.Contents.OfType<UsageContent>().FirstOrDefault()?.Details;
        return details is null ? null : new Usage(
            (uint)(details.InputTokenCount ?? 0),
            (uint)(details.OutputTokenCount ?? 0),
            details.CachedInputTokenCount is null ? null : (uint)Math.Max(0, details.CachedInputTokenCount.Value),
            details.ReasoningTokenCount is null ? null : (uint)Math.Max(0, details.ReasoningTokenCount.Value),
            details.TotalTokenCount is null ? null : (uint)Math.Max(0, details.TotalTokenCount.Value),
            ReadCacheWriteTokens(details));
    }

    /// <summary>
    /// The cache-write count comes from the additional count cache_creation_input_tokens and is
    /// used only when it fits in a uint.
    /// </summary>
    private static uint? ReadCacheWriteTokens(UsageDetails details)
        => details.AdditionalCounts?.TryGetValue("cache_creation_input_tokens", out var value) == true
            && value is >= 0 and <= uint.MaxValue ? (uint)value : null;

    /// <summary>
    /// Returns null when there is no reason, so the caller's last known finish stays in place.
    /// Unrecognized reasons are kept as Unknown with their string value.
    /// </summary>
    private static FinishReason? MapFinish(ChatFinishReason? reason)
    {
        if (reason is null) return null;
        return reason switch
        {
            var r when r == ChatFinishReason.Stop => new FinishReason.Stop(),
            var r when r == ChatFinishReason.Length => new FinishReason.Length(),
            var r when r == ChatFinishReason.ToolCalls => new FinishReason.Tool(),
            var r when r == ChatFinishReason.ContentFilter => new FinishReason.ContentFilter(),
            _ => new FinishReason.Unknown(reason.Value.ToString())
        };
    }

    /// <summary>
    /// Classifies by message text first and by HTTP status code second. For example, a message
    /// containing 429 gives rate_limit built with true and 1000, while auth and provider_error use
    /// false and null.
    /// </summary>
    private static TypedError MapFailure(Exception failure)
    {
        var message = Redact(failure.Message);
        // A 404 returns a fixed guidance message, never the provider's own message text.
        if (failure is HttpRequestException { StatusCode: HttpStatusCode.NotFound } || failure.Message.Contains(" 404", StringComparison.Ordinal) || failure.Message.Contains("HTTP 404", StringComparison.OrdinalIgnoreCase))
            return new TypedError("model_unavailable", "Provider returned HTTP 404. Check the selected model ID and provider endpoint, then choose a currently served model.", false, null);
        if (failure.Message.Contains("401", StringComparison.Ordinal) || failure.Message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase))
            return new TypedError("auth", message, false, null);
        if (failure.Message.Contains("429", StringComparison.Ordinal) || failure.Message.Contains("Too Many Requests", StringComparison.OrdinalIgnoreCase))
            return new TypedError("rate_limit", message, true, 1000);
        if (failure.Message.Contains("503", StringComparison.Ordinal) || failure.Message.Contains("502", StringComparison.Ordinal) || failure.Message.Contains("504", StringComparison.Ordinal))
            return new TypedError("retry", message, true, 1000);
        // This reaches status codes whose messages contain none of the searched numbers. Any 5xx
        // status here is classed as retry.
        if (failure is HttpRequestException { StatusCode: { } status })
        {
            if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return new TypedError("auth", message, false, null);
            if (status is HttpStatusCode.TooManyRequests) return new TypedError("rate_limit", message, true, 1000);
            if ((int)status >= 500) return new TypedError("retry", message, true, 1000);
        }

        return new TypedError("provider_error", message, false, null);
    }

    /// <summary>
    /// All events share this constructor, and any field not supplied is null.
    /// </summary>
    private static ProviderEvent Event(
        string requestId,
        ContentPart? part = null,
        Usage? usage = null,
        FinishReason? finish = null,
        string? warning = null,
        TypedError? error = null,
        string? providerRequestId = null,
        string? providerResponseId = null)
        => new(requestId, part, usage, finish, warning, error, providerRequestId, providerResponseId);

    /// <summary>
    /// Uses the explicit or lazily created status reader. Without one, it reports no capabilities
    /// and false.
    /// </summary>
    public Task<LlmAccountStatusCapabilities> DescribeAccountStatusAsync(CancellationToken cancellationToken = default)
    {
        EnsureActive();
        cancellationToken.ThrowIfCancellationRequested();
        return CreateAccountStatusReader()?.DescribeAccountStatusAsync(cancellationToken)
            ?? Task.FromResult(new LlmAccountStatusCapabilities(Array.Empty<string>(), false));
    }

    /// <summary>
    /// The reader can only be set after the public BindHost has supplied an identity, and only
    /// once.
    /// </summary>
    public void BindAccountStatusReader(IDramenexLlmAccountStatusProvider reader)
    {
        EnsureActive();
        ArgumentNullException.ThrowIfNull(reader);
        if (_bound == 0 || _identity is null || _accountStatusReader is not null)
            throw new InvalidOperationException("The status bridge requires one fresh host-bound invocation.");
        _accountStatusReader = reader;
    }

    /// <summary>
    /// Returns an Unsupported snapshot stamped with the current UTC time when no reader is
    /// available, rather than throwing.
    /// </summary>
    public async Task<LlmAccountStatusSnapshot> ReadAccountStatusAsync(
        LlmAccountStatusContext context,
        CancellationToken cancellationToken = default)
    {
        EnsureActive();
        ArgumentNullException.ThrowIfNull(context);
        // The caller's token is linked to the registration token, so retiring the registration
        // cancels a status read that is in progress.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _registrationToken);
        var reader = CreateAccountStatusReader();
        if (reader is null)
        {
            return LlmAccountStatusSnapshot.Unsupported(
                context,
                _identity?.ProviderId ?? _descriptor.Id,
                new LlmAccountStatusSource("none", _identity?.ProviderId ?? _descriptor.Id, "account-status/1.0.0"),
                DateTimeOffset.UtcNow,
                "This provider does not expose an account status interface.");
        }

        return await reader.ReadAccountStatusAsync(context, lifetime.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// A reader is created only when the transport factory also implements
    /// ILlmAccountStatusTransportFactory and an HTTP factory is bound. The result is cached.
    /// </summary>
    private IDramenexLlmAccountStatusProvider? CreateAccountStatusReader()
    {
        if (_accountStatusReader is not null) return _accountStatusReader;
        if (_transport is not ILlmAccountStatusTransportFactory factory || _http is null) return null;
        // A named client with a 20-second timeout is created and kept for disposal in Dispose.
        _accountStatusHttp = _http.CreateClient("LlmAccountStatus");
        _accountStatusHttp.Timeout = TimeSpan.FromSeconds(20);
        return _accountStatusReader = factory.CreateAccountStatusReader(
            _lease, _accountStatusHttp, _identity?.ProviderId ?? _descriptor.Id);
    }

    private static bool TryReadObject(string? configJson, out JsonDocument? document)
    {
        try
        {
            document = JsonDocument.Parse(string.IsNullOrWhiteSpace(configJson) ? "{}" : configJson);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            document = null;
            return false;
        }
    }

    /// <summary>
    /// Succeeds for non-blank strings, and for objects whose secretRef is a non-blank string, in
    /// which case text is that reference. Kind is reported whenever the key exists, even when the
    /// method returns false.
    /// </summary>
    private static bool TryGetConfigValue(JsonElement root, string key, out JsonValueKind kind, out string? text)
    {
        kind = JsonValueKind.Undefined;
        text = null;
        if (!root.TryGetProperty(key, out var value)) return false;
        kind = value.ValueKind;
        if (value.ValueKind == JsonValueKind.String)
        {
            text = value.GetString();
            return !string.IsNullOrWhiteSpace(text);
        }
        if (value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty("secretRef", out var secretRef)
            && secretRef.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(secretRef.GetString()))
        {
            text = secretRef.GetString();
            return true;
        }
        return false;
    }

    /// <summary>
    /// A value counts as a reference when it starts with secret-ref: or host:, ignoring case.
    /// </summary>
    private static bool IsSecretRef(string? value)
        => !string.IsNullOrWhiteSpace(value) && (value.StartsWith("secret-ref:", StringComparison.OrdinalIgnoreCase)
           || value.StartsWith("host:", StringComparison.OrdinalIgnoreCase));

    private static bool LooksLikeJson(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.TrimStart().StartsWith('{') && value.TrimEnd().EndsWith('}');

    /// <summary>
    /// Returns the first non-blank string found among the names, checked in order.
    /// </summary>
    private static string? TryReadString(AdditionalPropertiesDictionary? properties, params string[] names)
    {
        if (properties is null) return null;
        foreach (var name in names)
        {
            if (properties.TryGetValue(name, out var value) && value is string text && !string.IsNullOrWhiteSpace(text))
                return text;
        }

        return null;
    }

    /// <summary>
    /// If the message contains any of the listed key or token markers, the whole message is
    /// replaced by provider_error. Otherwise it is cut to at most 200 characters.
    /// </summary>
    private static string Redact(string message)
    {
        if (message.Contains("sk-", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Bearer ", StringComparison.OrdinalIgnoreCase)
            || message.Contains("apiKey", StringComparison.OrdinalIgnoreCase)
            || message.Contains("access_token", StringComparison.OrdinalIgnoreCase))
            return "provider_error";

        return message.Length <= 200 ? message : message[..200];
    }
}
