using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Git;

namespace Dramenex.Code.Server.Git;

/// <summary>
/// The built-in GitHub provider: github.com (API at api.github.com) or a GitHub Enterprise
/// server (API at &lt;base&gt;/api/v3/), a personal access token or OAuth token as bearer, HTTPS
/// clone with the token as password. Redirects are not followed.
/// </summary>
public sealed class GitHubGitProvider : IDramenexGitProvider, IDisposable
{
    public const string ProviderId = "builtin.git.github/github";
    public const string ExtensionId = "builtin.git.github";
    public const string ImplementationId = "git.github";
    public const string PatMethodId = "personal-access-token";
    public const string OAuthMethodId = "oauth";
    public const string DefaultInstanceUrl = "https://github.com";
    private static readonly string[] SupportedEnvironments =
        ["dramenex-ai-browser", "code-web-server", "tauri-windows", "tauri-macos", "tauri-linux", "android-companion", "android-paired", "ios"];
    /// <summary>
    /// Methods are trimmed and upper-cased before this check, so "get" is accepted.
    /// </summary>
    private static readonly HashSet<string> AllowedMethods = new(StringComparer.Ordinal) { "GET", "HEAD", "POST", "PUT", "PATCH", "DELETE" };
    private readonly HttpClient _http;

    public GitProviderDescriptor Descriptor { get; } = new()
    {
        Id = ProviderId,
        ExtensionId = ExtensionId,
        ImplementationId = ImplementationId,
        Label = "GitHub",
        Description = "GitHub repositories, pull requests and Actions.",
        ContractId = "dramenex.adapter.git.v1",
        Instance = new GitProviderInstanceDescriptor
        {
            DefaultUrl = DefaultInstanceUrl, Label = "GitHub instance", UrlLabel = "GitHub URL",
            Placeholder = "https://github.example.com", AllowCustomUrl = true
        },
        AuthMethods =
        [
            new GitProviderAuthMethodDescriptor
            {
                Id = PatMethodId, Label = "Personal access token", Description = "Connect with a GitHub personal access token.",
                Kind = "credential", Flow = "manual-entry", Protocol = "api-key", Transports = ["credential-form"],
                SupportedEnvironments = SupportedEnvironments, RequiredCapabilities = ["provider.credentials.write"],
                CredentialBindings = ["accessToken"],
                CredentialFields =
                [
                    new GitProviderCredentialField { Id = "accessToken", Label = "Personal access token", Type = "secret", Required = true, Secret = true }
                ]
            },
            new GitProviderAuthMethodDescriptor
            {
                Id = OAuthMethodId, Label = "Authorize with GitHub", Description = "Use a registered GitHub OAuth application.",
                Kind = "oauth", Flow = "browser-authorization", Protocol = "oauth2-authorization-code-pkce",
                Transports = ["browser-popup", "system-browser"], SupportedEnvironments = SupportedEnvironments,
                RequiredCapabilities = ["provider.oauth.pkce", "network.https-egress"], CredentialBindings = ["accessToken", "refreshToken"]
            }
        ],
        SupportedCapabilities = ["repositories.read", "repositories.clone", "api.read", "api.write", "pullRequests.read", "pullRequests.write", "ci.read"],
    };

    public GitHubGitProvider(HttpMessageHandler? handler = null)
    {
        // The handler is disposed only when created here, and requests time out after 30 seconds.
        _http = new HttpClient(handler ?? GitLabHttp.CreateNoRedirectHandler(), handler is null) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Same URL rules as GitLab; github.com's API lives on api.github.com, any other host's under api/v3/.</summary>
    public GitProviderInstance NormalizeInstance(string instanceUrl)
    {
        var instance = GitLabInstancePolicy.Normalize(instanceUrl);
        return string.Equals(instance.BaseUri.Host, "github.com", StringComparison.OrdinalIgnoreCase)
            ? instance with { ApiBaseUri = new Uri("https://api.github.com/") }
            : instance with { ApiBaseUri = new Uri(instance.BaseUri, "api/v3/") };
    }

    public GitProviderCredentialProfile ExtractCredentialProfile(GitProviderConnection connection, IReadOnlyDictionary<string, string> credentialValues)
    {
        ValidateConnection(connection);
        ArgumentNullException.ThrowIfNull(credentialValues);
        if (connection.AuthMethodId is not (PatMethodId or OAuthMethodId))
            throw new GitProviderException("auth_method_unsupported", "The selected GitHub account uses an unsupported authentication method.");
        // The token is trimmed, and a blank or absent one throws credential_missing.
        var token = credentialValues.TryGetValue("accessToken", out var value) ? value?.Trim() : null;
        if (string.IsNullOrWhiteSpace(token))
            throw new GitProviderException("credential_missing", "The selected GitHub account has no access token.");
        // A refresh token is kept only for OAuth; a PAT connection's refreshToken value is
        // dropped.
        var refresh = connection.AuthMethodId == OAuthMethodId ? credentialValues.GetValueOrDefault("refreshToken") : null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal) { ["accessToken"] = token };
        if (!string.IsNullOrWhiteSpace(refresh)) values["refreshToken"] = refresh;
        return new GitProviderCredentialProfile
        {
            AccessToken = token, RefreshToken = string.IsNullOrWhiteSpace(refresh) ? null : refresh, TokenType = "Bearer",
            ExpiresAt = connection.ExpiresAt, Scopes = connection.Scopes, CredentialValues = values
        };
    }

    public async Task<GitProviderIdentity> GetIdentityAsync(GitProviderConnection connection, GitProviderCredentialProfile credentials, CancellationToken cancellationToken = default)
    {
        var response = await SendApiAsync(connection, credentials, new GitProviderApiOperation { Method = "GET", RelativePath = "user" }, cancellationToken).ConfigureAwait(false);
        // A non-success status, a non-object body or a missing id all give the same error, with
        // the HTTP status attached.
        if (!response.IsSuccess || response.Body is not { ValueKind: JsonValueKind.Object } body || Scalar(body, "id") is not { } id)
            throw new GitProviderException("invalid_identity_response", "GitHub could not validate this credential.", response.StatusCode);
        return new GitProviderIdentity
        {
            Id = id, Username = Text(body, "login"), DisplayName = Text(body, "name"), Email = Text(body, "email"), AvatarUrl = Text(body, "avatar_url")
        };
    }

    public async Task<GitProviderRepositoryPage> GetRepositoriesAsync(GitProviderConnection connection, GitProviderCredentialProfile credentials,
        GitProviderRepositoryQuery? query = null, CancellationToken cancellationToken = default)
    {
        // The page is at least 1 and the page size is clamped to 1..100. Example: 500 becomes 100,
        // and 0 becomes 1.
        var page = Math.Max(1, query?.Page ?? 1);
        var pageSize = Math.Clamp(query?.PageSize ?? 30, 1, 100);
        var response = await SendApiAsync(connection, credentials, new GitProviderApiOperation
        {
            Method = "GET", RelativePath = "user/repos",
            Query = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["page"] = page.ToString(CultureInfo.InvariantCulture), ["per_page"] = pageSize.ToString(CultureInfo.InvariantCulture), ["sort"] = "updated"
            }
        }, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccess || response.Body is not { ValueKind: JsonValueKind.Array } items)
            throw new GitProviderException("repository_list_failed", "GitHub did not return the repository list.", response.StatusCode);
        // Search filters only the returned page, by a case-insensitive full_name substring, and is
        // never sent to GitHub. A page can therefore hold fewer matches than pageSize.
        var repositories = items.EnumerateArray()
            .Where(item => string.IsNullOrWhiteSpace(query?.Search) || (Text(item, "full_name") ?? "").Contains(query.Search, StringComparison.OrdinalIgnoreCase))
            .Select(item => new GitProviderRepository
            {
                Id = Scalar(item, "id") ?? "", Name = Text(item, "name") ?? "", FullName = Text(item, "full_name") ?? "",
                Description = Text(item, "description"), WebUrl = Text(item, "html_url") ?? "", CloneUrl = Text(item, "clone_url") ?? "",
                DefaultBranch = Text(item, "default_branch"), IsPrivate = item.TryGetProperty("private", out var isPrivate) && isPrivate.ValueKind == JsonValueKind.True,
                IsArchived = item.TryGetProperty("archived", out var archived) && archived.ValueKind == JsonValueKind.True,
            }).ToArray();
        // Next page comes from the unfiltered count. A full page, such as 30 of 30, implies
        // another page, while a short page ends the list. A full last page costs one extra, empty
        // request.
        int? nextPage = items.GetArrayLength() == pageSize ? page + 1 : null;
        return new GitProviderRepositoryPage(repositories, nextPage, nextPage?.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>The path must stay relative to the instance's API root; tokens travel only in the Authorization header.</summary>
    public async Task<GitProviderApiResult> SendApiAsync(GitProviderConnection connection, GitProviderCredentialProfile credentials,
        GitProviderApiOperation operation, CancellationToken cancellationToken = default)
    {
        ValidateConnection(connection);
        ArgumentNullException.ThrowIfNull(operation);
        var token = credentials?.AccessToken;
        if (string.IsNullOrWhiteSpace(token))
            throw new GitProviderException("credential_missing", "The selected GitHub account has no access token.");
        var path = operation.RelativePath?.Trim() ?? "";
        // Empty, rooted, query- or fragment-bearing paths and unsafe segments are rejected, so the
        // URI stays under ApiBaseUri. Query values go only through operation.Query.
        if (path.Length == 0 || path.StartsWith('/') || path.Contains('?') || path.Contains('#') || path.Split('/').Any(segment => !GitLabUriPath.IsSafeSegment(segment)))
            throw new GitProviderException("api_path_invalid", "GitHub API paths must be relative to the selected provider instance.");
        var method = operation.Method?.Trim().ToUpperInvariant() ?? "";
        if (!AllowedMethods.Contains(method))
            throw new GitProviderException("unsupported_http_method", "This GitHub API HTTP method is not supported.");
        // Null values are dropped, keys sorted ordinally and both escaped. Example: {per_page:30,
        // page:2} gives "page=2&per_page=30".
        var query = string.Join('&', (operation.Query ?? new Dictionary<string, string>()).Where(pair => pair.Value is not null)
            .OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        var uri = new Uri(connection.Instance.ApiBaseUri, path + (query.Length == 0 ? "" : "?" + query));
        using var request = new HttpRequestMessage(new HttpMethod(method), uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("dramenex", "1"));
        // A body is ignored for GET and HEAD.
        if (operation.Body is { } body && method is not ("GET" or "HEAD"))
            request.Content = new StringContent(body.GetRawText(), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read whatever the status. Failures come back as a result with that status,
        // not as an exception.
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        JsonElement? parsed = null;
        if (text.Length > 0)
        {
            // Clone is required because the element must outlive the disposed document. Non-JSON
            // text leaves the body null.
            try { using var document = JsonDocument.Parse(text); parsed = document.RootElement.Clone(); }
            catch (JsonException) { }
        }
        return new GitProviderApiResult((int)response.StatusCode, response.Content.Headers.ContentType?.MediaType, parsed);
    }

    /// <summary>HTTPS links of the connection's own host (owner/repo, optional ".git") and git@host:owner/repo; nothing else.</summary>
    public GitProviderRepositoryUrlValidation ValidateRepositoryUrl(GitProviderConnection connection, string repositoryUrl)
    {
        ValidateConnection(connection);
        var trimmed = repositoryUrl?.Trim() ?? "";
        var host = connection.Instance.BaseUri.Host;
        string? path = null;
        if (trimmed.StartsWith("git@", StringComparison.Ordinal) && trimmed.IndexOf(':') is > 4 and var colon)
        {
            if (!string.Equals(trimmed[4..colon], host, StringComparison.OrdinalIgnoreCase))
                return new(false, null, "repository_host_mismatch", "The repository URL belongs to a different GitHub instance.");
            path = trimmed[(colon + 1)..];
        }
        else if (Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(parsed.UserInfo) && string.IsNullOrEmpty(parsed.Query) && string.IsNullOrEmpty(parsed.Fragment))
        {
            if (!string.Equals(parsed.Host, host, StringComparison.OrdinalIgnoreCase))
                return new(false, null, "repository_host_mismatch", "The repository URL belongs to a different GitHub instance.");
            path = parsed.AbsolutePath.Trim('/');
        }
        if (path is null)
            return new(false, null, "repository_url_invalid", "Use a credential-free HTTPS or SSH GitHub repository URL.");
        // Only one trailing ".git" is stripped, and the match is case-sensitive.
        if (path.EndsWith(".git", StringComparison.Ordinal)) path = path[..^4];
        var segments = path.Split('/');
        // Exactly two segments are allowed: owner and repo.
        if (segments.Length != 2 || segments.Any(segment => !GitLabUriPath.IsSafeSegment(segment)))
            return new(false, null, "repository_path_invalid", "The repository URL path is not valid.");
        var canonical = trimmed.StartsWith("git@", StringComparison.Ordinal)
            ? $"git@{host}:{path}.git"
            : new Uri(connection.Instance.BaseUri, path).AbsoluteUri + ".git";
        return new(true, canonical);
    }

    public GitTransportCredential GetTransportCredential(GitProviderConnection connection, GitProviderCredentialProfile credentials, string repositoryUrl)
    {
        var validation = ValidateRepositoryUrl(connection, repositoryUrl);
        if (!validation.IsValid || validation.CanonicalUrl is null)
            throw new GitProviderException(validation.ReasonCode ?? "repository_url_invalid", validation.Reason ?? "The repository URL is not valid for this GitHub account.");
        // SSH URLs pass validation but never receive a credential.
        if (!validation.CanonicalUrl.StartsWith("https://", StringComparison.Ordinal))
            throw new GitProviderException("git_transport_unsupported", "Account credentials are available for HTTPS Git operations only.");
        return new GitTransportCredential
        {
            Username = "x-access-token",
            Password = credentials?.AccessToken ?? throw new GitProviderException("credential_missing", "The selected GitHub account has no access token.")
        };
    }

    public void Dispose() => _http.Dispose();

    private static void ValidateConnection(GitProviderConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (!string.Equals(connection.ProviderId, ProviderId, StringComparison.Ordinal))
            throw new GitProviderException("provider_mismatch", "The selected account belongs to a different Git provider.");
        if (connection.Instance?.BaseUri is null || connection.Instance.ApiBaseUri is null)
            throw new GitProviderException("instance_binding_invalid", "The selected GitHub instance binding is invalid.");
    }

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Numbers are kept as their raw text, so an id of 12345 becomes "12345".
    /// </summary>
    private static string? Scalar(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.Number or JsonValueKind.String ? value.ToString() : null;
}
