using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

// The MCP registry's server documents (GET /v0/servers, /v0/servers/{name}/versions/{version}),
// with the members McpRegistryModuleMapper reads.

public sealed record McpRegistryListResponse
{
    /// <summary>
    /// An absent "servers" member reads as an empty list.
    /// </summary>
    [JsonPropertyName("servers")] public IReadOnlyList<McpRegistryServerEntry> Servers { get; init; } = [];
    [JsonPropertyName("metadata")] public McpRegistryListMetadata? Metadata { get; init; }
}

public sealed record McpRegistryListMetadata
{
    [JsonPropertyName("nextCursor")] public string? NextCursor { get; init; }
    [JsonPropertyName("count")] public int? Count { get; init; }
}

public sealed record McpRegistryServerEntry
{
    [JsonPropertyName("server")] public McpRegistryServerDetail? Server { get; init; }
    /// <summary>
    /// The "_meta" member is kept as raw JSON and not interpreted here.
    /// </summary>
    [JsonPropertyName("_meta")] public System.Text.Json.JsonElement? Meta { get; init; }
}

public sealed record McpRegistryServerDetail
{
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("version")] public string? Version { get; init; }
    [JsonPropertyName("packages")] public IReadOnlyList<McpRegistryPackage>? Packages { get; init; }
    [JsonPropertyName("remotes")] public IReadOnlyList<McpRegistryRemote>? Remotes { get; init; }
}

public sealed record McpRegistryPackage
{
    [JsonPropertyName("registryType")] public string? RegistryType { get; init; }
    [JsonPropertyName("identifier")] public string? Identifier { get; init; }
    [JsonPropertyName("version")] public string? Version { get; init; }
    [JsonPropertyName("runtimeHint")] public string? RuntimeHint { get; init; }
    /// <summary>
    /// The argument and variable lists default to empty when absent. Packages and Remotes on the
    /// server detail stay null instead.
    /// </summary>
    [JsonPropertyName("runtimeArguments")] public IReadOnlyList<McpRegistryArgument> RuntimeArguments { get; init; } = [];
    [JsonPropertyName("packageArguments")] public IReadOnlyList<McpRegistryArgument> PackageArguments { get; init; } = [];
    [JsonPropertyName("environmentVariables")] public IReadOnlyList<McpRegistryEnvVar> EnvironmentVariables { get; init; } = [];
}

public sealed record McpRegistryRemote
{
    [JsonPropertyName("type")] public string? Type { get; init; }
    [JsonPropertyName("url")] public string? Url { get; init; }
    [JsonPropertyName("headers")] public IReadOnlyList<McpRegistryHeader> Headers { get; init; } = [];
}

/// <summary>The input fields an argument, variable, header or environment entry share.</summary>
public record McpRegistryArgumentInput
{
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("isRequired")] public bool? IsRequired { get; init; }
    [JsonPropertyName("format")] public string? Format { get; init; }
    [JsonPropertyName("value")] public string? Value { get; init; }
    [JsonPropertyName("isSecret")] public bool? IsSecret { get; init; }
    [JsonPropertyName("default")] public string? Default { get; init; }
    [JsonPropertyName("placeholder")] public string? Placeholder { get; init; }
    [JsonPropertyName("choices")] public IReadOnlyList<string>? Choices { get; init; }
}

public sealed record McpRegistryArgument : McpRegistryArgumentInput
{
    [JsonPropertyName("type")] public string? Type { get; init; }
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("valueHint")] public string? ValueHint { get; init; }
    [JsonPropertyName("isRepeated")] public bool? IsRepeated { get; init; }
    /// <summary>
    /// This maps variable names to their input fields.
    /// </summary>
    [JsonPropertyName("variables")] public IReadOnlyDictionary<string, McpRegistryArgumentInput>? Variables { get; init; }
}

public sealed record McpRegistryEnvVar : McpRegistryArgumentInput
{
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("type")] public string? Type { get; init; }
    [JsonPropertyName("templateBinding")] public string? TemplateBinding { get; init; }
}

public sealed record McpRegistryHeader : McpRegistryArgumentInput
{
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("type")] public string? Type { get; init; }
    [JsonPropertyName("templateBinding")] public string? TemplateBinding { get; init; }
}

/// <summary>
/// Reads the MCP registry. The base address comes from DRAMENEX_MCP_REGISTRY_URL, else the public
/// registry.
/// </summary>
public sealed class McpRegistryClient : IMcpRegistryClient, IDisposable
{
    public const string BaseUrlEnvironmentVariable = "DRAMENEX_MCP_REGISTRY_URL";
    private const string DefaultBaseUrl = "https://registry.modelcontextprotocol.io/";
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    /// <summary>
    /// A client created here gets a 30-second timeout and is disposed with this object. A client
    /// passed in is left open, and its own BaseAddress is kept when it has one.
    /// </summary>
    public McpRegistryClient(HttpClient? httpClient = null)
    {
        _ownsHttp = httpClient is null;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The environment variable and the default are consulted only when the client has no
        // BaseAddress yet.
        if (_http.BaseAddress is null)
        {
            var configured = Environment.GetEnvironmentVariable(BaseUrlEnvironmentVariable);
            var baseUrl = string.IsNullOrWhiteSpace(configured) ? DefaultBaseUrl : configured.Trim();
            _http.BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/");
        }
    }

    public async Task<McpRegistryListResponse> SearchAsync(string? search, int limit, string? cursor, CancellationToken ct = default)
    {
        // The limit is clamped to 1..100, so 0 asks for 1 and 500 asks for 100.
        var query = $"v0/servers?limit={Math.Clamp(limit, 1, 100)}";
        // The search text and cursor are trimmed and escaped, and whitespace-only values are left
        // out of the query.
        if (!string.IsNullOrWhiteSpace(search)) query += "&search=" + Uri.EscapeDataString(search.Trim());
        if (!string.IsNullOrWhiteSpace(cursor)) query += "&cursor=" + Uri.EscapeDataString(cursor.Trim());
        // A non-success status throws from GetFromJsonAsync. A JSON null body becomes an empty
        // list response.
        return await _http.GetFromJsonAsync<McpRegistryListResponse>(query, ct).ConfigureAwait(false) ?? new McpRegistryListResponse();
    }

    public async Task<McpRegistryServerDetail> GetServerAsync(string name, string version, CancellationToken ct = default)
    {
        // A blank version asks for "latest". The name is escaped as a single segment, so a '/' in
        // it is sent as %2F.
        var path = $"v0/servers/{Uri.EscapeDataString(name)}/versions/{Uri.EscapeDataString(string.IsNullOrWhiteSpace(version) ? "latest" : version)}";
        using var response = await _http.GetAsync(path, ct).ConfigureAwait(false);
        // A 404 yields null rather than an exception, whatever the declared return type.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null!;
        response.EnsureSuccessStatusCode();
        var entry = await response.Content.ReadFromJsonAsync<McpRegistryServerEntry>(ct).ConfigureAwait(false);
        // This is also null when the body is null or has no "server" member.
        return entry?.Server!;
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}
