/*
 * Builds the fixed set of built-in LLM provider descriptors and loads provider family branding
 * from resources embedded in this assembly. Helper methods assemble auth methods, execution
 * declarations and credential fields. Descriptor then combines them into a base record, and each
 * entry in All adjusts that record with a `with` expression. Families is read once from an
 * embedded JSON catalog and checked for identity rules. ReadFamilyAssets uses that catalog to
 * locate each branding resource and checks it against the recorded SHA-256 digest before returning
 * the bytes. Static initializers run in textual order, so the arrays declared first must stay
 * above Families and All, which use them.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Dramenex.Code.Server;

static class BuiltInLlmDescriptors
{
    /// <summary>
    /// Environments offered by every credential-form auth method: ApiKeyMethod,
    /// ExistingServiceMethod, the legacy CLIProxy method and the local-litert "none" method. Unlike
    /// HostManagedOAuthEnvironments, it includes dramenex-ai-browser.
    /// </summary>
    static readonly string[] CredentialEnvironments =
    [
        "dramenex-ai-browser", "code-web-server", "tauri-windows", "tauri-macos", "tauri-linux",
        "android-companion", "android-paired", "ios"
    ];
    /// <summary>
    /// The same as CredentialEnvironments without dramenex-ai-browser, because host-managed OAuth
    /// needs a host process.
    /// </summary>
    static readonly string[] HostManagedOAuthEnvironments =
    [
        "code-web-server", "tauri-windows", "tauri-macos", "tauri-linux",
        "android-companion", "android-paired", "ios"
    ];
    /// <summary>
    /// Default execution environments from ServerExecution, so every descriptor that keeps the
    /// Descriptor default execution runs only on these two hosts.
    /// </summary>
    static readonly string[] ServerEnvironments = ["code-web-server", "android-companion"];
    /// <summary>
    /// Execution hosts for local-litert only: the web server and the three desktop shells, with no
    /// mobile environment.
    /// </summary>
    static readonly string[] LocalLiteRtExecutionEnvironments =
    [
        "code-web-server", "tauri-windows", "tauri-macos", "tauri-linux"
    ];
    /// <summary>
    /// Prefix for ExtensionId and FamilyId of each descriptor. ReadFamilies also requires every
    /// catalog family Id to equal this prefix, a slash and its LocalId.
    /// </summary>
    const string BuiltInOwner = "builtin.llm";
    /// <summary>
    /// Exact manifest name of the family catalog. ReadFamilies looks it up by this full name, while
    /// ReadAsset finds branding files by name suffix.
    /// </summary>
    const string CatalogResourceName = "Dramenex.Code.Server.ProviderBranding.catalog.json";
    /// <summary>
    /// Expression-bodied, so each access builds a new list. It replaces the single apiKey field
    /// that Descriptor would add, and only apiKey is marked required.
    /// </summary>
    static IReadOnlyList<ServiceCatalog.LlmProviderCredentialField> ApiStatusCredentialFields =>
    [
        new() { Id = "apiKey", Label = "API key", Type = "secret", Required = true, Secret = true },
        new() { Id = "adminApiKey", Label = "Admin API key for organization usage (optional)", Type = "secret", Secret = true }
    ];
    /// <summary>
    /// Also built fresh on each access. It is attached to the descriptors that declare account
    /// status support.
    /// </summary>
    static ServiceCatalog.LlmProviderAccountStatusDeclaration StatusDeclaration => new()
    {
        InterfaceVersion = "account-status/1.0.0"
    };

    /// <summary>
    /// Ordinal case-insensitive match against the three ids passed to ManagedCliProxyDescriptor in
    /// All, so "CLIPROXY-GEMINI-OAUTH" also returns true.
    /// </summary>
    public static bool IsManagedCliProxyProviderId(string id) =>
        string.Equals(id, "cliproxy-gemini-oauth", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(id, "cliproxy-anthropic-oauth", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(id, "cliproxy-openai-oauth", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a host-managed CLIProxy OAuth descriptor. Because the implementation id is
    /// "openai-compatible", Descriptor sets execution without the https-egress capability. Passing
    /// true to HostManagedOAuthMethod adds provider.cli-proxy to the required capabilities. The
    /// four credential fields replace the single oauth field from Descriptor, and they match the
    /// method's bindings. For routing, "gpt" becomes ["gpt*", "o*"], while any other family becomes
    /// one prefix pattern, e.g. "claude" gives ["claude*"].
    /// </summary>
    static ServiceCatalog.LlmProviderContribution ManagedCliProxyDescriptor(string id, string label, string modelFamily, string providerFamily) => Descriptor(
        id, label, "openai-compatible", "oauth", providerFamily,
        HostManagedOAuthMethod("provider-account", "Provider account", "provider.managed-cliproxy-oauth", ["oauth", "baseUrl", "apiKey", "managedRuntimeId"], true)) with {
        AccountStatus = StatusDeclaration,
        Description = "Host-owned managed CLIProxy account",
        CredentialFields = [
            new() { Id = "oauth", Label = "OAuth", Type = "oauth", Required = true, Secret = true },
            new() { Id = "baseUrl", Label = "Local runtime URL", Type = "url", Required = true },
            new() { Id = "apiKey", Label = "Local runtime key", Type = "secret", Required = true, Secret = true },
            new() { Id = "managedRuntimeId", Label = "Managed runtime", Type = "secret", Required = true, Secret = true }
        ],
        ModelDiscovery = new ServiceCatalog.LlmProviderModelDiscovery { Kind = "openai-compatible-models", Path = "/models" },
        ModelRouting = new ServiceCatalog.LlmProviderModelRouting
        {
            Families = [modelFamily],
            Patterns = modelFamily == "gpt" ? ["gpt*", "o*"] : [modelFamily + "*"]
        },
        Capabilities = ["chat", "streaming", "tools"]
    };
    /// <summary>
    /// Builds a descriptor for a user-run CLIProxy endpoint, with no AccountStatus. The gpt
    /// patterns here are narrower than in the managed variant: "o1*", "o3*" and "o4*" instead of
    /// "o*", plus "chatgpt*". Other families again get one prefix pattern.
    /// </summary>
    static ServiceCatalog.LlmProviderContribution ExternalCliProxyDescriptor(string id, string label, string modelFamily, string providerFamily) => Descriptor(
        id, label, "openai-compatible", "baseUrl", providerFamily,
        ExistingServiceMethod("endpoint", "Existing CLIProxy endpoint", "cli-proxy", ["baseUrl", "apiKey"])) with {
        Description = "Connect to a CLIProxy server you already configured.",
        CredentialFields = [
            new() { Id = "baseUrl", Label = "CLIProxy URL", Type = "url", Required = true, HelpText = "Your proxy address, for example http://127.0.0.1:8317. You can also include /v1." },
            new() { Id = "apiKey", Label = "CLIProxy API key (optional)", Type = "secret", Secret = true, HelpText = "The key configured in CLIProxy, not a provider API key. Provider sign-ins stay in your proxy." }
        ],
        ModelDiscovery = new ServiceCatalog.LlmProviderModelDiscovery { Kind = "openai-compatible-models", Path = "/models" },
        ModelRouting = new ServiceCatalog.LlmProviderModelRouting
        {
            Families = [modelFamily],
            Patterns = modelFamily == "gpt" ? ["gpt*", "o1*", "o3*", "o4*", "chatgpt*"] : [modelFamily + "*"]
        },
        Capabilities = ["chat", "streaming", "tools"]
    };
    /// <summary>
    /// Manual API-key entry. Bindings name credential field ids, so each caller passes the ids its
    /// CredentialFields define, e.g. apiKey plus adminApiKey for the account-status providers.
    /// </summary>
    static ServiceCatalog.LlmProviderAuthMethod ApiKeyMethod(string id, IReadOnlyList<string> bindings) => new()
    {
        Id = id, Label = "API key", Kind = "credential", Flow = "manual-entry", Protocol = "api-key",
        Transports = ["credential-form"], SupportedEnvironments = CredentialEnvironments,
        RequiredCapabilities = ["provider.credentials.write", "host.secure-secret-store"], CredentialBindings = bindings
    };
    /// <summary>
    /// Same shape as ApiKeyMethod, except the label, the flow and the protocol come from the
    /// caller. It is used for endpoints the user already runs.
    /// </summary>
    static ServiceCatalog.LlmProviderAuthMethod ExistingServiceMethod(string id, string label, string protocol, IReadOnlyList<string> bindings) => new()
    {
        Id = id, Label = label, Kind = "credential", Flow = "connect-existing-service", Protocol = protocol,
        Transports = ["credential-form"], SupportedEnvironments = CredentialEnvironments,
        RequiredCapabilities = ["provider.credentials.write", "host.secure-secret-store"], CredentialBindings = bindings
    };
    /// <summary>
    /// OAuth performed by the host through the system browser, limited to
    /// HostManagedOAuthEnvironments. requiresCliProxy only adds provider.cli-proxy, between the
    /// PKCE and secret-store capabilities.
    /// </summary>
    static ServiceCatalog.LlmProviderAuthMethod HostManagedOAuthMethod(string id, string label, string protocol, IReadOnlyList<string> bindings, bool requiresCliProxy = false) => new()
    {
        Id = id, Label = label, Kind = "oauth", Flow = "system-browser-authorization", Protocol = protocol,
        Transports = ["host-managed"], SupportedEnvironments = HostManagedOAuthEnvironments,
        RequiredCapabilities = requiresCliProxy
            ? ["provider.oauth.pkce", "provider.cli-proxy", "host.secure-secret-store"]
            : ["provider.oauth.pkce", "host.secure-secret-store"],
        CredentialBindings = bindings
    };
    /// <summary>
    /// Sets no RequiredCapabilities, so the record's own default applies. Unlike the host-managed
    /// method it lists CredentialEnvironments, including the browser, and binds only the oauth
    /// field.
    /// </summary>
    static ServiceCatalog.LlmProviderAuthMethod LegacyCliProxyOAuthMethod() => new()
    {
        Id = "oauth-account", Label = "Existing CLIProxy account", Kind = "oauth", Flow = "connect-existing-service",
        Protocol = "builtin.llm/legacy-cliproxy-oauth", Transports = ["host-managed"],
        SupportedEnvironments = CredentialEnvironments, CredentialBindings = ["oauth"]
    };
    /// <summary>
    /// Uses its own environment list and transports instead of the shared arrays. Its only binding
    /// is apiKey, so the exchange fills the same field that the API-key method of
    /// openrouter-api-key uses.
    /// </summary>
    static ServiceCatalog.LlmProviderAuthMethod OpenRouterAccountMethod() => new()
    {
        Id = "openrouter-account",
        Label = "OpenRouter account",
        Kind = "oauth",
        Flow = "browser-authorization",
        Protocol = "provider.openrouter-pkce-key-exchange",
        Transports = ["browser-popup", "native-app-link"],
        SupportedEnvironments = ["dramenex-ai-browser", "code-web-server", "android-companion", "android-paired"],
        RequiredCapabilities = ["provider.oauth.pkce", "host.secure-secret-store"],
        CredentialBindings = ["apiKey"]
    };

    /// <summary>
    /// Default execution for every descriptor. Passing false drops network.https-egress, leaving
    /// only llm.execution.server.
    /// </summary>
    static ServiceCatalog.LlmProviderExecutionDeclaration ServerExecution(bool requiresHttpsEgress = true) => new()
    {
        Target = "server",
        SupportedEnvironments = ServerEnvironments,
        RequiredCapabilities = requiresHttpsEgress ? ["llm.execution.server", "network.https-egress"] : ["llm.execution.server"]
    };

    /// <summary>
    /// Evaluated once in the static initializer. A catalog that fails validation makes the first
    /// use of this class throw TypeInitializationException wrapping the InvalidDataException.
    /// </summary>
    public static IReadOnlyList<ServiceCatalog.LlmProviderFamilyContribution> Families { get; } = ReadFamilies();

    /// <summary>
    /// Base descriptor that callers refine with `with`. The family id is prefixed, e.g. "openai"
    /// gives "builtin.llm/openai". Execution requires https egress unless implementationId is
    /// "openai-compatible". Models come from HostModelCatalog.Defaults by id, or stay empty. The
    /// one generated credential field gets type url for "baseUrl", oauth for "oauth" and secret
    /// otherwise, and it is secret unless it is baseUrl. For example, "apiKey" yields a required
    /// secret field labelled "apiKey".
    /// </summary>
    static ServiceCatalog.LlmProviderContribution Descriptor(
        string id, string label, string implementationId, string credentialId, string familyId,
        params ServiceCatalog.LlmProviderAuthMethod[] authMethods) => new()
    {
        ExtensionId = BuiltInOwner,
        Id = id,
        FamilyId = BuiltInOwner + "/" + familyId,
        AuthMethods = authMethods,
        Execution = ServerExecution(implementationId != "openai-compatible"),
        Label = label,
        Description = "Built-in " + label,
        ContractId = "dramenex.adapter.llm.v1",
        ImplementationId = implementationId,
        SecretScope = "builtin.llm/" + id,
        Origin = "built-in",
        Models = HostModelCatalog.Defaults.TryGetValue(id, out var models) ? models : [],
        Capabilities = ["chat", "streaming"],
        CredentialFields =
        [
            new() { Id = credentialId, Label = credentialId, Type = credentialId == "baseUrl" ? "url" : credentialId == "oauth" ? "oauth" : "secret", Required = true, Secret = credentialId != "baseUrl" }
        ]
    };
    /// <summary>
    /// Returns branding only for the family that matches the catalog entry with the same Id under
    /// the type's != operator. An unknown or differing family yields an empty list instead of an
    /// exception.
    /// </summary>
    public static IReadOnlyList<ServiceCatalog.LlmProviderBrandAsset> ReadFamilyAssets(ServiceCatalog.LlmProviderFamilyContribution family)
    {
        ArgumentNullException.ThrowIfNull(family);
        var canonical = Families.SingleOrDefault(candidate => string.Equals(candidate.Id, family.Id, StringComparison.Ordinal));
        if (canonical is null || canonical != family)
        {
            return [];
        }

        // The resource names are read once and shared by both ReadAsset calls. The result is
        // always two assets, monochrome SVG first and color PNG second, or an exception.
        var names = typeof(BuiltInLlmDescriptors).Assembly.GetManifestResourceNames();
        return
        [
            ReadAsset(canonical, "monochrome-svg", canonical.Branding.MonochromeSvg, names),
            ReadAsset(canonical, "color-png", canonical.Branding.ColorPng, names)
        ];
    }
    static ServiceCatalog.LlmProviderBrandAsset ReadAsset(ServiceCatalog.LlmProviderFamilyContribution family, string kind, ServiceCatalog.LlmProviderAssetReference reference, string[] resources)
    {
        // Rejects any path outside provider-branding/ and any path that contains ".." or a
        // backslash, before the path is mapped to a resource name.
        if (!reference.Path.StartsWith("provider-branding/", StringComparison.Ordinal) ||
            reference.Path.Contains("..", StringComparison.Ordinal) || reference.Path.Contains('\\'))
        {
            throw new InvalidDataException("Built-in provider branding path is not canonical.");
        }

        // Maps the path to a manifest name suffix. For example, "provider-branding/a/b.svg"
        // becomes ".ProviderBranding.provider-branding.a.b.svg".
        var resourceSuffix = ".ProviderBranding." + reference.Path.Replace('/', '.');
        // SingleOrDefault throws InvalidOperationException if two resource names share this
        // suffix. Zero matches give the InvalidDataException.
        var resourceName = resources.SingleOrDefault(name => name.EndsWith(resourceSuffix, StringComparison.Ordinal))
            ?? throw new InvalidDataException("Built-in provider branding resource is missing.");
        using var stream = typeof(BuiltInLlmDescriptors).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidDataException("Built-in provider branding resource could not be loaded.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var bytes = memory.ToArray();
        // Produces "sha256:" followed by 64 lowercase hex digits. The ordinal comparison below
        // means the catalog digest must use that exact prefix and lowercase hex.
        var digest = "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!string.Equals(digest, reference.Digest, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Built-in provider branding resource digest does not match the canonical catalog.");
        }
        // Only the color asset has its content checked against the eight-byte PNG signature. The
        // digest check above has already run for both kinds.
        if (kind == "color-png" && !bytes.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
        {
            throw new InvalidDataException("Built-in color branding resource is not PNG data.");
        }
        // For SVG only the declared media type is checked, not the bytes themselves.
        if (kind == "monochrome-svg" && !reference.MediaType.Equals("image/svg+xml", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Built-in monochrome branding resource is not SVG data.");
        }
        // Returns the bytes together with the catalog's own path, media type and digest.
        return new ServiceCatalog.LlmProviderBrandAsset(family.Id, kind, reference.Path, reference.MediaType, reference.Digest, bytes);
    }
    static IReadOnlyList<ServiceCatalog.LlmProviderFamilyContribution> ReadFamilies()
    {
        using var stream = typeof(BuiltInLlmDescriptors).Assembly.GetManifestResourceStream(CatalogResourceName)
            ?? throw new InvalidDataException("Built-in provider family catalog resource is missing.");
        // Property names match case-insensitively. A JSON literal null deserializes to null and is
        // turned into InvalidDataException.
        var catalog = JsonSerializer.Deserialize<BuiltInProviderFamilyCatalog>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Built-in provider family catalog is invalid.");
        // Requires version 1, at least one family, ids unique under ordinal comparison, each
        // ExtensionId equal to builtin.llm, a non-blank LocalId, and Id exactly "builtin.llm/"
        // plus LocalId. For example, LocalId "openai" needs Id "builtin.llm/openai".
        if (catalog.Version != 1 || catalog.Families.Count == 0 ||
            catalog.Families.Select(family => family.Id).Distinct(StringComparer.Ordinal).Count() != catalog.Families.Count ||
            catalog.Families.Any(family => family.ExtensionId != BuiltInOwner || string.IsNullOrWhiteSpace(family.LocalId) ||
                family.Id != BuiltInOwner + "/" + family.LocalId))
        {
            throw new InvalidDataException("Built-in provider family catalog identity is invalid.");
        }
        return catalog.Families;
    }
    /// <summary>
    /// Shape of the embedded JSON: a version number and the list of family entries.
    /// </summary>
    sealed record BuiltInProviderFamilyCatalog(int Version, IReadOnlyList<ServiceCatalog.LlmProviderFamilyContribution> Families);

    /// <summary>
    /// Declared last, so the arrays and helpers above are already initialized when it is built.
    /// local-litert and android-litert pass an empty credential id, then clear CredentialFields and
    /// replace Execution with on-device requirements. Ollama, the custom provider and the CLIProxy
    /// entries use "openai-compatible", so they need no https egress. The openai and anthropic
    /// entries swap in ApiStatusCredentialFields to match their apiKey and adminApiKey bindings.
    /// The three managed CLIProxy ids here must stay in step with IsManagedCliProxyProviderId.
    /// </summary>
    public static IReadOnlyList<ServiceCatalog.LlmProviderContribution> All { get; } =
    [
        Descriptor("local-litert", "RT Lite", "local-litert", "", "local-litert",
            new ServiceCatalog.LlmProviderAuthMethod
            {
                Id = "none", Label = "Use local model", Kind = "credential", Flow = "manual-entry", Protocol = "none",
                Transports = ["credential-form"], SupportedEnvironments = CredentialEnvironments,
                RequiredCapabilities = ["provider.credentials.write"], CredentialBindings = []
            }) with
        {
            Description = "Runs Qwen3 or Gemma 4 E2B on the connected host with LiteRT-LM.",
            Icon = "hardware-chip-outline",
            CredentialFields = [],
            Execution = new ServiceCatalog.LlmProviderExecutionDeclaration
            {
                Target = "server",
                SupportedEnvironments = LocalLiteRtExecutionEnvironments,
                RequiredCapabilities = ["llm.execution.on-device", "builtin.llm/local-model-download", "builtin.llm/local-litert-runtime"]
            },
            ModelRouting = new ServiceCatalog.LlmProviderModelRouting { Families = ["qwen", "gemma"], Patterns = ["qwen3-0.6b", "qwen3-1.7b", "gemma-4-e2b-it"] },
            Capabilities = ["chat", "streaming", "tools"],
            ModelCatalog = new Dictionary<string, ServiceCatalog.ModelCatalogEntry>
            {
                ["qwen3-0.6b"] = new() { Modality = "chat", Context = 4096, MaxOutput = 768, Capabilities = ["tools"] },
                ["qwen3-1.7b"] = new() { Modality = "chat", Context = 4096, MaxOutput = 768, Capabilities = ["tools"] },
                ["gemma-4-e2b-it"] = new() { Modality = "chat", Context = 8192, MaxOutput = 1024, Capabilities = ["tools"] }
            }
        },
        Descriptor("android-litert", "Gemma on this phone", "android-litert", "", "android-litert",
            new ServiceCatalog.LlmProviderAuthMethod
            {
                Id = "none", Label = "Use on-phone model", Kind = "credential", Flow = "manual-entry", Protocol = "none",
                Transports = ["credential-form"], SupportedEnvironments = ["android-companion"],
                RequiredCapabilities = ["provider.credentials.write"], CredentialBindings = []
            }) with
        {
            Description = "Runs on this phone with LiteRT. Downloads and verifies the 2.6 GB model when selected.",
            Icon = "hardware-chip-outline",
            CredentialFields = [],
            Execution = new ServiceCatalog.LlmProviderExecutionDeclaration
            {
                Target = "server",
                SupportedEnvironments = ["android-companion"],
                RequiredCapabilities = ["llm.execution.on-device"]
            },
            ModelRouting = new ServiceCatalog.LlmProviderModelRouting { Families = ["gemma"], Patterns = ["gemma-4-E2B-it"] },
            Capabilities = ["chat", "tools"],
            ModelCatalog = new Dictionary<string, ServiceCatalog.ModelCatalogEntry>
            {
                ["gemma-4-E2B-it"] = new() { Modality = "chat", Context = 8192, MaxOutput = 1024, Capabilities = ["tools"] }
            }
        },
        Descriptor("openai", "OpenAI", "openai", "apiKey", "openai", ApiKeyMethod("api-key", ["apiKey", "adminApiKey"])) with { ModelDiscovery = new ServiceCatalog.LlmProviderModelDiscovery { Kind = "openai-compatible-models", Path = "/models" }, CredentialFields = ApiStatusCredentialFields, AccountStatus = StatusDeclaration, ModelCatalog = new Dictionary<string, ServiceCatalog.ModelCatalogEntry>(StringComparer.Ordinal) { ["gpt-5-mini"] = new ServiceCatalog.ModelCatalogEntry { Modality = "chat", Capabilities = ["thinking"] }, ["gpt-6-sol"] = new ServiceCatalog.ModelCatalogEntry { Modality = "chat", Capabilities = ["thinking"] }, ["gpt-6-luna"] = new ServiceCatalog.ModelCatalogEntry { Modality = "chat", Capabilities = ["thinking"] }, ["gpt-6.1-sol"] = new ServiceCatalog.ModelCatalogEntry { Modality = "chat", Capabilities = ["thinking"] }, ["gpt-6-astra"] = new ServiceCatalog.ModelCatalogEntry { Modality = "chat", Capabilities = ["thinking"] } } },
        Descriptor("openai-oauth", "OpenAI (ChatGPT)", "openai-oauth", "oauth", "openai", HostManagedOAuthMethod("chatgpt-account", "ChatGPT account", "provider.openai-codex-oauth", ["oauth"])) with { AccountStatus = StatusDeclaration, ModelDiscovery = new ServiceCatalog.LlmProviderModelDiscovery { Kind = "openai-codex-models", Path = "/models" }, ModelRouting = new ServiceCatalog.LlmProviderModelRouting { Patterns = ["gpt*", "o*", "chatgpt*"] }, Capabilities = ["chat", "streaming", "tools", "images", "reasoning"] },
        Descriptor("openrouter-api-key", "OpenRouter (API key)", "openrouter-api-key", "apiKey", "openrouter", ApiKeyMethod("api-key", ["apiKey"]), OpenRouterAccountMethod()),
        Descriptor("openai-compatible", "Custom provider", "openai-compatible", "baseUrl", "openai-compatible",
            ExistingServiceMethod("endpoint", "OpenAI-compatible endpoint", "api-key", ["baseUrl", "apiKey"])) with
        {
            Description = "Connect a server using the OpenAI-compatible API.",
            CredentialFields =
            [
                new() { Id = "baseUrl", Label = "Server URL", Type = "url", Required = true },
                new() { Id = "apiKey", Label = "API key (if required)", Type = "secret", Secret = true }
            ]
        },
        Descriptor("anthropic", "Anthropic", "anthropic", "apiKey", "anthropic", ApiKeyMethod("api-key", ["apiKey", "adminApiKey"])) with { ModelDiscovery = new ServiceCatalog.LlmProviderModelDiscovery { Kind = "anthropic-models", Path = "/v1/models" }, CredentialFields = ApiStatusCredentialFields, AccountStatus = StatusDeclaration },
        Descriptor("gemini", "Gemini", "gemini", "apiKey", "gemini", ApiKeyMethod("api-key", ["apiKey"])) with { AccountStatus = StatusDeclaration, ModelDiscovery = new ServiceCatalog.LlmProviderModelDiscovery { Kind = "gemini-models", Path = "/v1beta/models" } },
        Descriptor("gemini-oauth", "Gemini OAuth", "gemini-oauth", "oauth", "gemini", HostManagedOAuthMethod("google-account", "Google account", "provider.gemini-oauth", ["oauth", "googleCloudProjectId"])) with { AccountStatus = StatusDeclaration, CredentialFields = [new() { Id = "oauth", Label = "Google account", Type = "oauth", Required = true, Secret = true }, new() { Id = "googleCloudProjectId", Label = "Google Cloud project", Type = "text" }], ModelDiscovery = new ServiceCatalog.LlmProviderModelDiscovery { Kind = "gemini-models", Path = "/v1/models" } },
        Descriptor("ollama", "Ollama", "openai-compatible", "baseUrl", "ollama",
            ExistingServiceMethod("endpoint", "Ollama server", "api-key", ["baseUrl", "apiKey", "numCtx", "numPredict", "keepAlive"])) with
        {
            Description = "Run local Ollama models through its OpenAI-compatible endpoint.",
            CredentialFields =
            [
                new() { Id = "baseUrl", Label = "Base URL", Type = "url", Required = true },
                new() { Id = "apiKey", Label = "API key", Type = "secret", Secret = true },
                new() { Id = "numCtx", Label = "Context size (num_ctx)", Type = "text" },
                new() { Id = "numPredict", Label = "Max tokens (num_predict)", Type = "text" },
                new() { Id = "keepAlive", Label = "Keep alive", Type = "text" }
            ],
            ModelDiscovery = new ServiceCatalog.LlmProviderModelDiscovery { Kind = "openai-compatible-models", Path = "/models" },
            ModelRouting = new ServiceCatalog.LlmProviderModelRouting
            {
                Families = ["ollama"],
                Patterns = ["llama*", "qwen*", "mistral*", "gemma*", "phi*", "codellama*"]
            },
            Capabilities = ["chat", "streaming", "tools"]
        },
        Descriptor("cliproxy-oauth", "CLI Proxy OAuth", "openai-compatible", "oauth", "cliproxy", LegacyCliProxyOAuthMethod()),
        ManagedCliProxyDescriptor("cliproxy-gemini-oauth", "CLI Proxy Gemini OAuth", "gemini", "gemini"),
        ManagedCliProxyDescriptor("cliproxy-anthropic-oauth", "CLI Proxy Anthropic OAuth", "claude", "anthropic"),
        ManagedCliProxyDescriptor("cliproxy-openai-oauth", "OpenAI (Codex) via CLIProxy", "gpt", "openai"),
        ExternalCliProxyDescriptor("cliproxy-openai", "OpenAI via existing CLIProxy", "gpt", "openai"),
        ExternalCliProxyDescriptor("cliproxy-anthropic", "Claude via existing CLIProxy", "claude", "anthropic"),
        ExternalCliProxyDescriptor("cliproxy-gemini", "Gemini via existing CLIProxy", "gemini", "gemini")
    ];
}
