/*
 * Defines the built-in LLM transport factories and the catalog that collects them. Each factory
 * turns a provider identity and a secret lease into an IChatClient, or reports a TypedError. Every
 * TryCreate sets client to null first and checks the required secrets, returning false with a
 * "setup_required" or "invalid_configuration" error on failure. On success it wraps a named
 * HttpClient from the factory in a protocol-specific chat client and sets error to null. The model
 * is identity.ModelId when set, else the factory's first listed model. Factories that also
 * implement ILlmAccountStatusTransportFactory build account-status readers from the same lease.
 */
using System.Text.Json;
using System.Net.Http.Headers;
using Dramenex.CodeAgent.Runtime;
using Dramenex.CodeAgent.Cli;
using Dramenex.CodeAgent.Providers.AccountStatus;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Llm;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Providers;

/// <summary>
/// Transport for an on-device model service reached over loopback; it needs no config keys and
/// authenticates with a token instead of lease secrets.
/// </summary>
internal sealed class AndroidLiteRtTransportFactory : ILlmTransportFactory
{
    /// <summary>
    /// Called on every TryCreate, so a token that appears or changes is picked up without
    /// rebuilding the factory.
    /// </summary>
    private readonly Func<string?> _tokenReader;
    public AndroidLiteRtTransportFactory(Func<string?>? tokenReader = null)
    {
        _tokenReader = tokenReader ?? ReadToken;
        Models = ["gemma-4-E2B-it"];
        RequiredConfigKeys = [];
    }

    /// <summary>
    /// The direct variable wins when it is not blank; otherwise the file named by the second
    /// variable is read and trimmed if it exists. A file that holds only whitespace yields an empty
    /// token, which TryCreate treats as missing.
    /// </summary>
    private static string? ReadToken()
    {
        var direct = Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_LITERT_TOKEN");
        if (!string.IsNullOrWhiteSpace(direct)) return direct;
        var tokenFile = Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_LITERT_TOKEN_FILE");
        return !string.IsNullOrWhiteSpace(tokenFile) && File.Exists(tokenFile)
            ? File.ReadAllText(tokenFile).Trim()
            : null;
    }

    public string ImplementationId => "android-litert";
    public string DisplayName => "Gemma on this phone";
    public IReadOnlyList<string> Models { get; }
    public IReadOnlyList<string> RequiredConfigKeys { get; }

    public bool TryCreate(
        ProviderIdentity identity,
        LlmSecretLease lease,
        IHttpClientFactory http,
        ILogger? logger,
        out IChatClient? client,
        out TypedError? error)
    {
        client = null;
        var token = _tokenReader();
        // No token means the service is not attached, so the lease is never consulted for this
        // transport.
        if (string.IsNullOrWhiteSpace(token))
        {
            error = new TypedError(
                "setup_required",
                "The on-phone Gemma service is not attached to this local cell.",
                false, null);
            return false;
        }

        var cell = http.CreateClient("CliProxyClient");
        // Sets a six-minute timeout on this client instance, overriding whatever the named client
        // was configured with.
        cell.Timeout = TimeSpan.FromMinutes(6);
        // Fixed loopback endpoint ending in /v1, with the token passed as the proxy credential.
        var proxy = new CliProxyClient(cell, "http://127.0.0.1:13042/v1", token);
        client = new CliProxyChatClient(proxy, identity.ModelId ?? Models[0], null);
        error = null;
        return true;
    }
}

/// <summary>
/// Generic OpenAI-style endpoint: baseUrl is required and apiKey is optional. CLIProxy provider ids
/// get their URL normalized to a /v1 root.
/// </summary>
internal sealed class OpenAiCompatibleTransportFactory : ILlmTransportFactory
{
    public string ImplementationId => "openai-compatible";
    public string DisplayName => "OpenAI Compatible";
    public IReadOnlyList<string> Models { get; } = ["llama3"];
    public IReadOnlyList<string> RequiredConfigKeys { get; } = ["baseUrl"];

    public bool TryCreate(
        ProviderIdentity identity,
        LlmSecretLease lease,
        System.Net.Http.IHttpClientFactory http,
        ILogger? logger,
        out IChatClient? client,
        out TypedError? error)
    {
        client = null;
        if (!lease.TryGet("baseUrl", out var baseUrl)) { error = Missing("baseUrl"); return false; }
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var endpoint) ||
            endpoint.Scheme is not ("http" or "https") ||
            !string.IsNullOrEmpty(endpoint.UserInfo) ||
            !string.IsNullOrEmpty(endpoint.Query) ||
            !string.IsNullOrEmpty(endpoint.Fragment))
        {
            error = new TypedError(
                "invalid_configuration",
                "baseUrl must be an HTTP(S) URL without credentials, query, or fragment.", false, null);
            return false;
        }
        // The return value is ignored because the key is optional; a missing or blank key becomes
        // null below, so the proxy gets no key.
        lease.TryGet("apiKey", out var apiKey);
        if (ExternalCliProxyConnection.IsProvider(identity.ProviderId) &&
            !ExternalCliProxyConnection.TryNormalizeBaseUri(baseUrl, out endpoint))
        {
            error = new TypedError(
                "invalid_configuration",
                "Enter a valid CLIProxy HTTP(S) URL without credentials, query, or fragment.", false, null);
            return false;
        }
        var proxy = new CliProxyClient(http.CreateClient("CliProxyClient"), endpoint.AbsoluteUri,
            string.IsNullOrWhiteSpace(apiKey) ? null : apiKey);
        // Request defaults come from all lease secrets. Among the CliProxyChatClient instances
        // built here, this is the only one given non-null defaults.
        var drivingDefaults = OpenAiCompatibleRequestDefaults.FromSecrets(lease.Secrets);
        client = new CliProxyChatClient(proxy, identity.ModelId ?? Models[0], drivingDefaults);
        error = null;
        return true;
    }

    private static TypedError Missing(string key) =>
        new("setup_required", $"Missing required field '{key}'.", false, null);
}

/// <summary>
/// Fixed OpenRouter endpoint; only apiKey is read from the lease, and no driving defaults are
/// passed.
/// </summary>
internal sealed class OpenRouterApiKeyTransportFactory : ILlmTransportFactory
{
    private const string BaseUrl = "https://openrouter.ai/api/v1";

    public string ImplementationId => "openrouter-api-key";
    public string DisplayName => "OpenRouter (API key)";
    public IReadOnlyList<string> Models { get; } = ["openrouter/free"];
    public IReadOnlyList<string> RequiredConfigKeys { get; } = ["apiKey"];

    public bool TryCreate(
        ProviderIdentity identity,
        LlmSecretLease lease,
        System.Net.Http.IHttpClientFactory http,
        ILogger? logger,
        out IChatClient? client,
        out TypedError? error)
    {
        client = null;
        if (!lease.TryGet("apiKey", out var apiKey))
        {
            error = new TypedError("setup_required", "Missing required field 'apiKey'.", false, null);
            return false;
        }

        var proxy = new CliProxyClient(http.CreateClient("CliProxyClient"), BaseUrl, apiKey);
        client = new CliProxyChatClient(proxy, identity.ModelId ?? Models[0], null);
        error = null;
        return true;
    }
}

/// <summary>
/// OpenAI API-key transport using the Responses client. An optional baseUrl secret overrides the
/// Responses endpoint.
/// </summary>
internal sealed class OpenAiTransportFactory : ILlmTransportFactory, ILlmAccountStatusTransportFactory
{
    public string ImplementationId => "openai";
    public string DisplayName => "OpenAI";
    public IReadOnlyList<string> Models { get; } = ["gpt-4.1"];
    public IReadOnlyList<string> RequiredConfigKeys { get; } = ["apiKey"];
    public IDramenexLlmAccountStatusProvider CreateAccountStatusReader(
        LlmSecretLease lease, HttpClient http, string providerId) => new OpenAiAccountStatusReader(lease, http, providerId);
    public bool TryCreate(ProviderIdentity identity, LlmSecretLease lease, IHttpClientFactory http,
        ILogger? logger, out IChatClient? client, out TypedError? error)
    {
        client = null;
        if (!lease.TryGet("apiKey", out var apiKey)) { error = new("setup_required", "Missing required field 'apiKey'.", false, null); return false; }
        // With no baseUrl secret this succeeds and leaves endpoint null, which is passed through
        // as is.
        if (!TryResolveOpenAiResponsesEndpoint(lease, out var endpoint))
        {
            error = new("invalid_configuration", "baseUrl must be an HTTP(S) URL without credentials, query, or fragment.", false, null);
            return false;
        }
        var resolved = http.CreateClient("OpenAIResponsesChatClient");
        // The wire-trace observer comes from process environment settings and is passed with the
        // identity's integration account id.
        var wireTrace = AcceptanceProviderWireTraceObserver.FromProcessEnvironment();
        client = new OpenAIResponsesChatClient(resolved, apiKey, identity.ModelId ?? Models[0], identity.IntegrationAccountId, wireTrace,
            endpoint: endpoint);
        error = null;
        return true;
    }

    /// <summary>
    /// Reads baseUrl from Secrets directly. If it is absent the method returns true with a null
    /// endpoint; if it is present but blank it returns false.
    /// </summary>
    private static bool TryResolveOpenAiResponsesEndpoint(LlmSecretLease lease, out Uri? endpoint)
    {
        endpoint = null;
        if (!lease.Secrets.TryGetValue("baseUrl", out var explicitBaseUrl))
        {
            return true;
        }

        // Any raw '?' or '#' is rejected before parsing, in addition to the parsed query and
        // fragment checks. Scheme and user-info rules match the OpenAI-compatible transport.
        if (string.IsNullOrWhiteSpace(explicitBaseUrl) ||
            explicitBaseUrl.Contains('?') ||
            explicitBaseUrl.Contains('#') ||
            !Uri.TryCreate(explicitBaseUrl.Trim(), UriKind.Absolute, out var root) ||
            root.Scheme is not ("http" or "https") ||
            !string.IsNullOrEmpty(root.UserInfo) ||
            !string.IsNullOrEmpty(root.Query) ||
            !string.IsNullOrEmpty(root.Fragment))
        {
            return false;
        }

        var normalized = root.AbsoluteUri.TrimEnd('/');
        var candidate = normalized.EndsWith("/responses", StringComparison.OrdinalIgnoreCase)
            ? normalized
            : $"{normalized}/responses";
        return Uri.TryCreate(candidate, UriKind.Absolute, out endpoint);
    }
}

/// <summary>
/// OAuth variant of the OpenAI transport: the access token replaces the API key, the endpoint is
/// fixed to the OAuth backend's Responses URL, and the account id is sent as chatGptAccountId.
/// </summary>
internal sealed class OpenAiOAuthTransportFactory : ILlmTransportFactory, ILlmAccountStatusTransportFactory
{
    public string ImplementationId => "openai-oauth";
    public string DisplayName => "OpenAI OAuth";
    public IReadOnlyList<string> Models { get; } = ["gpt-5.1"];
    public IReadOnlyList<string> RequiredConfigKeys { get; } = ["oauth"];
    public IDramenexLlmAccountStatusProvider CreateAccountStatusReader(
        LlmSecretLease lease, HttpClient http, string providerId) => new OpenAiAccountStatusReader(lease, http, providerId);
    public bool TryCreate(ProviderIdentity identity, LlmSecretLease lease, IHttpClientFactory http,
        ILogger? logger, out IChatClient? client, out TypedError? error)
    {
        client = null;
        // The token is checked before the account id, and each error names the missing oauth
        // sub-field.
        var token = OAuthCredentialSecrets.TryResolveAccessToken(lease.Secrets);
        if (string.IsNullOrWhiteSpace(token))
        {
            error = new TypedError("setup_required", "Missing required field 'oauth.access_token'.", false, null);
            return false;
        }

        var accountId = OAuthCredentialSecrets.TryResolveAccountId(lease.Secrets);
        if (string.IsNullOrWhiteSpace(accountId))
        {
            error = new TypedError("setup_required", "Missing required field 'oauth.account_id'.", false, null);
            return false;
        }

        var resolved = http.CreateClient("OpenAIResponsesChatClient");
        var wireTrace = AcceptanceProviderWireTraceObserver.FromProcessEnvironment();
        client = new OpenAIResponsesChatClient(resolved, token, identity.ModelId ?? Models[0], identity.IntegrationAccountId, wireTrace,
            endpoint: OpenAiOAuthBackend.ResponsesEndpoint,
            chatGptAccountId: accountId);
        error = null;
        return true;
    }
}

/// <summary>
/// Only apiKey is required; the logger is forwarded to the chat client.
/// </summary>
internal sealed class AnthropicTransportFactory : ILlmTransportFactory, ILlmAccountStatusTransportFactory
{
    public string ImplementationId => "anthropic";
    public string DisplayName => "Anthropic";
    public IReadOnlyList<string> Models { get; } = ["claude-sonnet-4-5"];
    public IReadOnlyList<string> RequiredConfigKeys { get; } = ["apiKey"];
    public IDramenexLlmAccountStatusProvider CreateAccountStatusReader(
        LlmSecretLease lease, HttpClient http, string providerId) => new AnthropicAccountStatusReader(lease, http, providerId);
    public bool TryCreate(ProviderIdentity identity, LlmSecretLease lease, IHttpClientFactory http,
        ILogger? logger, out IChatClient? client, out TypedError? error)
    {
        client = null;
        if (!lease.TryGet("apiKey", out var apiKey)) { error = new("setup_required", "Missing required field 'apiKey'.", false, null); return false; }
        var resolved = http.CreateClient("AnthropicChatClient");
        client = new AnthropicChatClient(resolved, apiKey, identity.ModelId ?? Models[0], logger, null);
        error = null;
        return true;
    }
}

/// <summary>
/// API-key Gemini transport: it passes false for the flag that the OAuth variant sets to true, and
/// gives no project id.
/// </summary>
internal sealed class GeminiTransportFactory : ILlmTransportFactory, ILlmAccountStatusTransportFactory
{
    public string ImplementationId => "gemini";
    public string DisplayName => "Gemini";
    public IReadOnlyList<string> Models { get; } = ["gemini-3.8-flash", "gemini-2.5-pro"];
    public IReadOnlyList<string> RequiredConfigKeys { get; } = ["apiKey"];
    public IDramenexLlmAccountStatusProvider CreateAccountStatusReader(
        LlmSecretLease lease, HttpClient http, string providerId) => new GeminiAccountStatusReader(lease, http, providerId);
    public bool TryCreate(ProviderIdentity identity, LlmSecretLease lease, IHttpClientFactory http,
        ILogger? logger, out IChatClient? client, out TypedError? error)
    {
        client = null;
        if (!lease.TryGet("apiKey", out var apiKey)) { error = new("setup_required", "Missing required field 'apiKey'.", false, null); return false; }
        var resolved = http.CreateClient("GeminiChatClient");
        client = new GeminiChatClient(resolved, apiKey, false, identity.ModelId ?? Models[0], logger, null);
        error = null;
        return true;
    }
}

/// <summary>
/// OAuth Gemini transport: it uses the access token with the flag set to true and requires a Google
/// Cloud project id.
/// </summary>
internal sealed class GeminiOAuthTransportFactory : ILlmTransportFactory, ILlmAccountStatusTransportFactory
{
    public string ImplementationId => "gemini-oauth";
    public string DisplayName => "Gemini OAuth";
    public IReadOnlyList<string> Models { get; } = ["gemini-3.8-flash", "gemini-2.5-pro"];
    public IReadOnlyList<string> RequiredConfigKeys { get; } = ["oauth"];
    public IDramenexLlmAccountStatusProvider CreateAccountStatusReader(
        LlmSecretLease lease, HttpClient http, string providerId) => new GeminiAccountStatusReader(lease, http, providerId);
    public bool TryCreate(ProviderIdentity identity, LlmSecretLease lease, IHttpClientFactory http,
        ILogger? logger, out IChatClient? client, out TypedError? error)
    {
        client = null;
        var token = OAuthCredentialSecrets.TryResolveAccessToken(lease.Secrets);
        if (string.IsNullOrWhiteSpace(token))
        {
            error = new TypedError("setup_required", "Missing required field 'oauth.access_token'.", false, null);
            return false;
        }
        // Checked only after the token, so a lease missing both reports the token first.
        if (!lease.TryGet("googleCloudProjectId", out var projectId))
        {
            error = new TypedError("setup_required", "Missing required field 'googleCloudProjectId'.", false, null);
            return false;
        }

        var resolved = http.CreateClient("GeminiChatClient");
        client = new GeminiChatClient(resolved, token, true, identity.ModelId ?? Models[0], logger, projectId);
        error = null;
        return true;
    }
}

/// <summary>
/// Builds the transport map used to seed the built-in registry.
/// </summary>
public static class BuiltInLlmTransportCatalog
{
    /// <summary>The catalog with the local LiteRT transport on the given runtime.</summary>
    public static IReadOnlyDictionary<string, ILlmTransportFactory> Create(ILocalLiteRtRuntime? runtime) =>
        Create(androidLiteRtTokenReader: null, localLiteRtRuntime: runtime);

    /// <summary>
    /// With the default arguments this yields eight transports; a local runtime adds a ninth.
    /// </summary>
    public static IReadOnlyDictionary<string, ILlmTransportFactory> Create(
        Func<string?>? androidLiteRtTokenReader = null,
        ILocalLiteRtRuntime? localLiteRtRuntime = null)
    {
        var factories = new List<ILlmTransportFactory>
        {
            new AndroidLiteRtTransportFactory(androidLiteRtTokenReader),
            new OpenAiCompatibleTransportFactory(),
            new OpenRouterApiKeyTransportFactory(),
            new OpenAiTransportFactory(),
            new OpenAiOAuthTransportFactory(),
            new AnthropicTransportFactory(),
            new GeminiTransportFactory(),
            new GeminiOAuthTransportFactory()
        };
        // The local LiteRT transport exists only when a runtime is supplied.
        if (localLiteRtRuntime is not null)
        {
            factories.Add(new LocalLiteRtTransportFactory(localLiteRtRuntime));
        }
        // Keys ignore case, so "OpenAI" finds "openai". ToDictionary throws ArgumentException if
        // two factories share an id under that comparer.
        return factories.ToDictionary(
            static factory => factory.ImplementationId,
            static factory => factory,
            StringComparer.OrdinalIgnoreCase);
    }
}
