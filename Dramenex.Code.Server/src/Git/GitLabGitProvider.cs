/*
 * Implements a Git provider for GitLab instances. It publishes a descriptor of its auth methods
 * and MCP binding, turns stored credential values into a bearer-token profile, and sends
 * authenticated REST calls that stay inside the instance API root. Every API call passes through
 * SendApiCoreAsync, which checks the connection, builds the URI with BuildApiUri, refuses
 * redirects, caps the response size and parses JSON only for JSON media types. Identity lookup and
 * repository listing use that path, and listing follows GitLab pagination headers. Repository URLs
 * are canonicalized against the connection's host, and transport credentials are issued only for
 * HTTPS canonical URLs.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Git;

namespace Dramenex.Code.Server.Git;

/// <summary>
/// The only per-instance state is the HttpClient and the descriptor. Every other member is a
/// constant or a static helper, so the methods share nothing else between calls.
/// </summary>
public sealed class GitLabGitProvider : IDramenexGitProvider, IDisposable {
  /// <summary>
  /// ValidateConnection compares this ordinally with connection.ProviderId and throws
  /// provider_mismatch on any difference, including a difference in case.
  /// </summary>
  public const string ProviderId = "builtin.git.gitlab/gitlab";
  public const string ExtensionId = "builtin.git.gitlab";
  public const string ImplementationId = "git.gitlab";
  /// <summary>
  /// ExtractCredentialProfile accepts only these three method ids. Only the two OAuth ids carry a
  /// refresh token, and ResolveMcp accepts only OAuthMcpMethodId.
  /// </summary>
  public const string PatMethodId = "personal-access-token";
  public const string OAuthMethodId = "oauth-pkce";
  public const string OAuthMcpMethodId = "oauth-pkce-mcp";
  /// <summary>
  /// ResolveMcp accepts only this id, and the descriptor's single resource binding must declare the
  /// same id or the lookup fails.
  /// </summary>
  public const string McpBindingId = "gitlab-mcp";
  public const string DefaultInstanceUrl = "https://gitlab.com";

  /// <summary>
  /// 2 MiB, or 2,097,152 bytes. ReadBoundedContentAsync enforces it against Content-Length and
  /// again while streaming the body.
  /// </summary>
  private const int MaximumResponseBytes = 2 * 1024 * 1024;
  /// <summary>
  /// Measured in UTF-8 bytes of the raw JSON text, not in characters, so multi-byte text reaches
  /// the limit with fewer characters.
  /// </summary>
  private const int MaximumRequestBodyBytes = 2 * 1024 * 1024;

  /// <summary>
  /// The set uses ordinal comparison, but SendApiCoreAsync trims and upper-cases the method before
  /// the lookup, so "get" is accepted as GET.
  /// </summary>
  private static readonly HashSet<string> AllowedMethods = new(StringComparer.Ordinal) {
    "GET",
    "POST",
    "PUT",
    "PATCH",
    "DELETE",
    "HEAD"
  };

  /// <summary>
  /// Shared by all three auth method descriptors, so each auth method advertises the same
  /// environments.
  /// </summary>
  private static readonly IReadOnlyList<string> SupportedEnvironments = [
    "dramenex-ai-browser",
    "code-web-server",
    "tauri-windows",
    "tauri-macos",
    "tauri-linux",
    "android-companion",
    "android-paired",
    "ios"
  ];

  private readonly HttpClient _http;

  /// <summary>
  /// Built once per provider instance. ResolveMcp reads its MCP resource binding from here.
  /// </summary>
  public GitProviderDescriptor Descriptor { get; } = CreateDescriptor();

  /// <summary>
  /// When a handler is passed in, the client is created with disposeHandler false, so the caller
  /// keeps ownership of it. Otherwise the no-redirect handler from GitLabHttp is created here and
  /// disposed together with the client. The 30-second timeout applies to each send.
  /// </summary>
  public GitLabGitProvider(HttpMessageHandler? handler = null) {
    _http = new HttpClient(handler ?? GitLabHttp.CreateNoRedirectHandler(), handler is null)
    {
      Timeout = TimeSpan.FromSeconds(30)
    };
  }

  /// <summary>
  /// ValidateConnection uses the same policy to check that a connection's stored URIs still match
  /// their normalized form.
  /// </summary>
  public GitProviderInstance NormalizeInstance(string instanceUrl) =>
    GitLabInstancePolicy.Normalize(instanceUrl);

  /// <summary>
  /// Validates the connection and the auth method first. A missing "accessToken" key, a null value
  /// or a whitespace value all end in credential_missing.
  /// </summary>
  public GitProviderCredentialProfile ExtractCredentialProfile(
    GitProviderConnection connection,
    IReadOnlyDictionary<string, string> credentialValues) {
    ValidateConnection(connection);
    ArgumentNullException.ThrowIfNull(credentialValues);
    if (connection.AuthMethodId is not (PatMethodId or OAuthMethodId or OAuthMcpMethodId))
      throw new GitProviderException("auth_method_unsupported", "The selected GitLab account uses an unsupported authentication method.");
    // The access token is trimmed. The refresh token read below is not trimmed.
    var token = credentialValues.TryGetValue("accessToken", out var value) ? value?.Trim() : null;
    if (string.IsNullOrWhiteSpace(token))
      throw new GitProviderException("credential_missing", "The selected GitLab account has no access token.");
    // Personal-access-token connections never get a refresh token, even when the credential values
    // contain one.
    var refresh = connection.AuthMethodId is OAuthMethodId or OAuthMcpMethodId
      ? credentialValues.GetValueOrDefault("refreshToken")
      : null;
    // TokenType is always "Bearer", which RequireAccessToken later requires. A whitespace refresh
    // token becomes a null RefreshToken but is still copied into CredentialValues, because that
    // branch tests only for null.
    return new GitProviderCredentialProfile
    {
      AccessToken = token,
      RefreshToken = string.IsNullOrWhiteSpace(refresh) ? null : refresh,
      TokenType = "Bearer",
      ExpiresAt = connection.ExpiresAt,
      Scopes = connection.Scopes,
      CredentialValues = refresh is null
        ? new Dictionary<string, string>(StringComparer.Ordinal) { ["accessToken"] = token }
        : new Dictionary<string, string>(StringComparer.Ordinal)
        {
          ["accessToken"] = token,
          ["refreshToken"] = refresh
        }
    };
  }

  /// <summary>
  /// Goes through SendApiAsync, so it gets the same connection, path, redirect and size checks as
  /// any API call. A non-success status throws gitlab_api_failed with that status code.
  /// </summary>
  public async Task<GitProviderIdentity> GetIdentityAsync(
    GitProviderConnection connection,
    GitProviderCredentialProfile credentials,
    CancellationToken cancellationToken = default) {
    var response = await SendApiAsync(
      connection,
      credentials,
      new GitProviderApiOperation { Method = "GET", RelativePath = "user" },
      cancellationToken).ConfigureAwait(false);
    if (!response.IsSuccess) throw ApiFailure("GitLab could not validate this credential.", response.StatusCode);
    if (response.Body is not { ValueKind: JsonValueKind.Object } body)
      throw new GitProviderException("invalid_identity_response", "GitLab returned an invalid user identity response.");
    // ReadScalar accepts a numeric id, so a JSON id of 42 becomes "42". A missing or blank id
    // fails the whole identity lookup.
    var id = ReadScalar(body, "id");
    if (string.IsNullOrWhiteSpace(id)) throw new GitProviderException("invalid_identity_response", "GitLab did not return a stable user id.");
    var avatarUrl = ReadString(body, "avatar_url");
    // An avatar URL that is not absolute http or https is dropped to null, and the identity is
    // still returned.
    if (!string.IsNullOrWhiteSpace(avatarUrl) &&
        (!Uri.TryCreate(avatarUrl, UriKind.Absolute, out var parsedAvatarUrl) ||
         parsedAvatarUrl.Scheme is not ("https" or "http")))
      avatarUrl = null;
    return new GitProviderIdentity
    {
      Id = id,
      Username = ReadString(body, "username"),
      DisplayName = ReadString(body, "name"),
      Email = ReadString(body, "email"),
      AvatarUrl = avatarUrl
    };
  }

  /// <summary>
  /// Lists projects the account belongs to, newest activity first. Items that fail validation are
  /// skipped rather than failing the page.
  /// </summary>
  public async Task<GitProviderRepositoryPage> GetRepositoriesAsync(
    GitProviderConnection connection,
    GitProviderCredentialProfile credentials,
    GitProviderRepositoryQuery? query = null,
    CancellationToken cancellationToken = default) {
    ValidateConnection(connection);
    // NumberStyles.None allows digits only, so "3" parses while " 3", "-1", "+3" and values that
    // overflow int all fail.
    var cursorPage = int.TryParse(
      query?.Cursor,
      NumberStyles.None,
      CultureInfo.InvariantCulture,
      out var parsedCursor) ? parsedCursor : (int?)null;
    // A cursor that is present but does not parse, including an empty string, throws rather than
    // falling back to page 1.
    if (query?.Cursor is not null && cursorPage is null)
      throw new GitProviderException("repository_cursor_invalid", "The GitLab repository page cursor is invalid.");
    // An explicit Page wins over the cursor, and the result is clamped to 1–10,000. For example,
    // Page 0 gives 1, and cursor "20000" gives 10,000.
    var page = Math.Clamp(query?.Page ?? cursorPage ?? 1, 1, 10_000);
    // Defaults to 50 items and is clamped to 1–100, so PageSize 500 requests 100 items.
    var pageSize = Math.Clamp(query?.PageSize ?? 50, 1, 100);
    var parameters = new Dictionary<string, string>(StringComparer.Ordinal) {
      ["membership"] = "true",
      ["simple"] = "true",
      ["per_page"] = pageSize.ToString(CultureInfo.InvariantCulture),
      ["page"] = page.ToString(CultureInfo.InvariantCulture),
      ["order_by"] = "last_activity_at",
      ["sort"] = "desc"
    };
    if (!string.IsNullOrWhiteSpace(query?.Search)) parameters["search"] = query.Search.Trim();
    // Calls the core method directly because pagination needs the X-Next-Page and Link headers
    // that SendApiAsync discards.
    var response = await SendApiCoreAsync(
      connection,
      credentials,
      new GitProviderApiOperation { Method = "GET", RelativePath = "projects", Query = parameters },
      cancellationToken).ConfigureAwait(false);
    if (!response.Result.IsSuccess) throw ApiFailure("GitLab could not list repositories for this account.", response.Result.StatusCode);
    if (response.Result.Body is not { ValueKind: JsonValueKind.Array } body)
      throw new GitProviderException("invalid_repository_response", "GitLab returned an invalid repository list.");
    var repositories = new List<GitProviderRepository>();
    foreach (var item in body.EnumerateArray()) {
      // Non-object items, and items missing any of the five required string fields, are skipped
      // silently.
      if (item.ValueKind != JsonValueKind.Object) continue;
      var providerId = ReadScalar(item, "id");
      var name = ReadString(item, "name");
      var fullName = ReadString(item, "path_with_namespace");
      var webUrl = ReadString(item, "web_url");
      var cloneUrl = ReadString(item, "http_url_to_repo");
      if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(name) ||
          string.IsNullOrWhiteSpace(fullName) || string.IsNullOrWhiteSpace(webUrl) || string.IsNullOrWhiteSpace(cloneUrl))
        continue;
      // The clone URL must first be HTTPS on the instance host and port, with userinfo, query and
      // fragment removed. Only then is it canonicalized by ValidateRepositoryUrl. A null result is
      // turned into an invalid validation instead of being passed on.
      var providerSanitizedCloneUrl = StripProviderReturnedUrlComponents(connection.Instance, cloneUrl);
      var validation = providerSanitizedCloneUrl is null
        ? InvalidRepositoryUrl(
          "repository_url_invalid",
          "The repository URL is not valid for this GitLab instance.")
        : ValidateRepositoryUrl(connection, providerSanitizedCloneUrl);
      // The web URL must also sit under the instance web path. A repository is added only when
      // both URLs pass.
      var safeWebUrl = ValidateWebUrl(connection.Instance, webUrl);
      if (!validation.IsValid || validation.CanonicalUrl is null || safeWebUrl is null)
        continue;
      repositories.Add(new GitProviderRepository
      {
        Id = providerId,
        Name = name,
        FullName = fullName,
        Description = ReadString(item, "description"),
        WebUrl = safeWebUrl,
        CloneUrl = validation.CanonicalUrl,
        DefaultBranch = ReadString(item, "default_branch"),
        IsPrivate = !string.Equals(ReadString(item, "visibility"), "public", StringComparison.OrdinalIgnoreCase),
        IsArchived = ReadBoolean(item, "archived")
      });
    }
    // Uses the raw array length, which includes skipped items, so filtering invalid projects does
    // not end pagination early.
    var nextPage = ReadNextPage(response, connection.Instance, page, pageSize, body.GetArrayLength());
    // The cursor is the next page number as text, so passing it back as Cursor resumes at that
    // page. A null next page ends the listing.
    return new GitProviderRepositoryPage(repositories, nextPage, nextPage?.ToString(CultureInfo.InvariantCulture));
  }

  public async Task<GitProviderApiResult> SendApiAsync(
    GitProviderConnection connection,
    GitProviderCredentialProfile credentials,
    GitProviderApiOperation operation,
    CancellationToken cancellationToken = default) {
    var response = await SendApiCoreAsync(
      connection,
      credentials,
      operation,
      cancellationToken).ConfigureAwait(false);
    return response.Result;
  }

  /// <summary>
  /// The order matters. The connection is checked first, then the token, then the URI. BuildApiUri
  /// needs the credentials so that it can scan the path and query for secret values.
  /// </summary>
  private async Task<GitLabApiResponse> SendApiCoreAsync(
    GitProviderConnection connection,
    GitProviderCredentialProfile credentials,
    GitProviderApiOperation operation,
    CancellationToken cancellationToken) {
    ValidateConnection(connection);
    ArgumentNullException.ThrowIfNull(operation);
    var token = RequireAccessToken(credentials);
    var uri = BuildApiUri(connection.Instance, operation, credentials);
    // Normalizes case before the allow-list check, so a null, blank or unlisted method throws
    // unsupported_http_method.
    var method = operation.Method?.Trim().ToUpperInvariant();
    if (string.IsNullOrWhiteSpace(method) || !AllowedMethods.Contains(method))
      throw new GitProviderException("unsupported_http_method", "This GitLab API HTTP method is not supported.");
    using var request = new HttpRequestMessage(new HttpMethod(method), uri);
    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    // A body on GET or HEAD is ignored rather than rejected. The size check counts UTF-8 bytes of
    // the raw JSON.
    if (operation.Body is { } body && method is not ("GET" or "HEAD")) {
      var text = body.GetRawText();
      if (Encoding.UTF8.GetByteCount(text) > MaximumRequestBodyBytes)
        throw new GitProviderException("api_request_too_large", "The GitLab API request body exceeds the supported size.");
      request.Content = new StringContent(text, Encoding.UTF8, "application/json");
    }

    // ResponseHeadersRead lets the redirect check and the Content-Length cap run before any body
    // bytes are buffered.
    using var response = await _http.SendAsync(
      request,
      HttpCompletionOption.ResponseHeadersRead,
      cancellationToken).ConfigureAwait(false);
    // Runs before the body is read, so nothing from a redirected or foreign-origin response is
    // consumed.
    EnsureNoRedirectOrOriginChange(response, uri, connection.Instance.ApiBaseUri);
    var bytes = await ReadBoundedContentAsync(response.Content, cancellationToken).ConfigureAwait(false);
    JsonElement? json = null;
    // An empty body, or a non-JSON media type, leaves Body null while the status and media type
    // are still returned.
    if (bytes.Length > 0) {
      var mediaType = response.Content.Headers.ContentType?.MediaType;
      // Matches any media type that contains "json", such as application/json or
      // application/vnd.api+json.
      if (mediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true ||
          mediaType?.EndsWith("+json", StringComparison.OrdinalIgnoreCase) == true)
        try {
          using var document = JsonDocument.Parse(bytes);
          // The element is cloned because the JsonDocument is disposed at the end of this block.
          json = document.RootElement.Clone();
        } catch (JsonException) {
          // Malformed JSON throws even when the status is an error, and the status code is carried
          // on the exception.
          throw new GitProviderException(
            "invalid_api_response",
            "GitLab returned malformed JSON.",
            (int)response.StatusCode);
        }
    }
    var result = new GitProviderApiResult(
      (int)response.StatusCode,
      response.Content.Headers.ContentType?.MediaType,
      json);
    // Whether the header is present is kept separately from its value. A present but empty
    // X-Next-Page therefore means no further page, instead of falling back to the Link header.
    var hasNextPageHeader = response.Headers.TryGetValues(
      "X-Next-Page",
      out var nextPageValues);
    var nextPageHeader = hasNextPageHeader
      ? nextPageValues?.FirstOrDefault()
      : null;
    var linkHeaders = response.Headers.TryGetValues(
      "Link",
      out var values) ? values?.ToArray() : null;
    return new GitLabApiResponse(result, hasNextPageHeader, nextPageHeader, linkHeaders);
  }

  /// <summary>
  /// The sources are checked in order: the X-Next-Page header if present, then Link headers if
  /// present, then a guess from the item count. The first source that exists decides the result,
  /// even when it yields null.
  /// </summary>
  private static int? ReadNextPage(
    GitLabApiResponse response,
    GitProviderInstance instance,
    int currentPage,
    int pageSize,
    int responseItemCount) {
    if (response.HasNextPageHeader)
      return ParseNextPage(response.NextPageHeader, currentPage);
    if (response.LinkHeaders is not null)
      return ReadNextPageFromLink(response.LinkHeaders, instance, currentPage);
    // A full page implies there may be more. On page 3 with pageSize 50, 50 items give 4 and 49
    // items give null.
    return responseItemCount >= pageSize && currentPage < 10_000
      ? currentPage + 1
      : null;
  }

  private static int? ReadNextPageFromLink(
    IReadOnlyList<string> linkHeaders,
    GitProviderInstance instance,
    int currentPage) {
    // Relative Link targets are resolved against this URI, and an accepted target must have
    // exactly its path.
    var expectedPath = new Uri(instance.ApiBaseUri, "projects");
    foreach (var header in linkHeaders)
      foreach (var entry in header.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
        var parts = entry.Split(
          ';',
          StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An entry needs a target plus at least one parameter. A bare `<url>` is skipped.
        if (parts.Length < 2) continue;
        // Takes the first parameter that starts with rel=, and strips surrounding double or single
        // quotes. A missing rel gives null, which is not "next".
        var relation = parts.Skip(1)
          .Select(parameter => parameter.StartsWith("rel=", StringComparison.OrdinalIgnoreCase)
            ? parameter[4..].Trim().Trim('"', '\'')
            : null)
          .FirstOrDefault(value => value is not null);
        if (!string.Equals(relation, "next", StringComparison.OrdinalIgnoreCase)) continue;
        var target = entry.IndexOf('<');
        var end = target >= 0 ? entry.IndexOf('>', target + 1) : -1;
        // Skips entries with no angle brackets or an empty target such as `<>`.
        if (target < 0 || end <= target + 1) continue;
        // The target must parse, keep the API origin and the exact projects path, and carry no
        // userinfo or fragment. Otherwise the next entry is tried.
        if (!Uri.TryCreate(
              expectedPath,
              entry[(target + 1)..end],
              out var nextUri) ||
            !SameOrigin(nextUri, instance.ApiBaseUri) ||
            !string.Equals(
              nextUri.AbsolutePath,
              expectedPath.AbsolutePath,
              StringComparison.Ordinal) ||
            !string.IsNullOrEmpty(nextUri.UserInfo) ||
            !string.IsNullOrEmpty(nextUri.Fragment)) continue;
        // The first entry that passes decides the result. If its page value is unusable, null is
        // returned without trying later entries.
        return ParseNextPage(ReadPageQueryValue(nextUri.Query), currentPage);
      }
    return null;
  }

  /// <summary>
  /// Returns the decoded value of the single "page" key, matched case-sensitively. If page appears
  /// twice, the result is null. If page has no '=', the value is empty, which ParseNextPage
  /// rejects.
  /// </summary>
  private static string? ReadPageQueryValue(string query) {
    string? pageValue = null;
    foreach (var assignment in query
      .TrimStart('?')
      .Split('&', StringSplitOptions.RemoveEmptyEntries)) {
      var parts = assignment.Split('=', 2, StringSplitOptions.None);
      var key = WebUtility.UrlDecode(parts[0]);
      if (!string.Equals(key, "page", StringComparison.Ordinal)) continue;
      if (pageValue is not null) return null;
      pageValue = WebUtility.UrlDecode(parts.Length == 2 ? parts[1] : string.Empty);
    }
    return pageValue;
  }

  /// <summary>
  /// The next page must be digits only, strictly greater than the current page and at most 10,000.
  /// With current page 3, "3" gives null, "4" gives 4, and "10001" gives null.
  /// </summary>
  private static int? ParseNextPage(string? value, int currentPage) =>
    int.TryParse(
          value,
          NumberStyles.None,
          CultureInfo.InvariantCulture,
          out var page) &&
        page > currentPage &&
        page <= 10_000
      ? page
      : null;

  public GitProviderRepositoryUrlValidation ValidateRepositoryUrl(
    GitProviderConnection connection,
    string repositoryUrl) {
    ValidateConnection(connection);
    if (string.IsNullOrWhiteSpace(repositoryUrl))
      return InvalidRepositoryUrl("repository_url_missing", "A repository URL is required.");
    var trimmed = repositoryUrl.Trim();
    // Passes no explicit secrets, so only the listed credential prefixes and leftover
    // percent-escapes, after repeated decoding, cause rejection here.
    if (ContainsCredentialValue(trimmed, Array.Empty<string>()))
      return InvalidRepositoryUrl("credential_in_url_rejected", "GitLab credentials cannot appear in repository URLs.");
    if (TryParseScpStyleUrl(trimmed, out var hostComponent, out var pathComponent)) {
      var scpHost = NormalizeHost(hostComponent);
      if (!string.Equals(scpHost, connection.Instance.BaseUri.Host, StringComparison.OrdinalIgnoreCase))
        return InvalidRepositoryUrl("repository_host_mismatch", "The repository URL belongs to a different GitLab instance.");
      if (!IsSafeRepositoryPath(pathComponent))
        return InvalidRepositoryUrl("repository_path_invalid", "The repository URL path is not valid.");
      return ValidRepositoryUrl($"git@{scpHost}:{TrimGitSuffix(pathComponent)}.git");
    }
    // Only https and ssh are accepted, and System.Uri stores the scheme in lower case, so the ==
    // comparisons hold. HTTPS must have no userinfo. SSH may have no user or the user "git"
    // without a password. Queries and fragments are always refused.
    if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed) ||
        !parsed.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) &&
        !parsed.Scheme.Equals("ssh", StringComparison.OrdinalIgnoreCase) ||
        parsed.Scheme == "https" && !string.IsNullOrEmpty(parsed.UserInfo) ||
        parsed.Scheme == "ssh" && (parsed.UserInfo is not ("" or "git") || parsed.UserInfo.Contains(':', StringComparison.Ordinal)) ||
        !string.IsNullOrEmpty(parsed.Query) ||
        !string.IsNullOrEmpty(parsed.Fragment))
      return InvalidRepositoryUrl("repository_url_invalid", "Use a credential-free HTTPS or SSH GitLab repository URL.");
    // Only HTTPS URLs must match the instance port. SSH URLs may use any port.
    if (!string.Equals(
          NormalizeHost(parsed.Host),
          connection.Instance.BaseUri.Host,
          StringComparison.OrdinalIgnoreCase) ||
        (parsed.Scheme == "https" && parsed.Port != connection.Instance.BaseUri.Port))
      return InvalidRepositoryUrl("repository_host_mismatch", "The repository URL belongs to a different GitLab instance.");
    var basePath = connection.Instance.BaseUri.AbsolutePath.TrimEnd('/');
    var linkPath = parsed.AbsolutePath;
    var underInstance = basePath.Length == 0 ||
      linkPath.StartsWith(basePath + "/", StringComparison.Ordinal) ||
      string.Equals(linkPath, basePath, StringComparison.Ordinal);
    // SSH URLs outside the base path are still accepted, and their whole path is treated as the
    // repository path.
    if (!underInstance && parsed.Scheme != "ssh")
      return InvalidRepositoryUrl("repository_path_invalid", "The repository URL is outside the configured GitLab instance path.");
    var relativePath = (underInstance ? linkPath[basePath.Length..] : linkPath).Trim('/');
    if (!IsSafeRepositoryPath(relativePath))
      return InvalidRepositoryUrl("repository_path_invalid", "The repository URL path is not valid.");
    var repositoryPath = TrimGitSuffix(relativePath);
    var canonical = parsed.Scheme == "https"
      ? new UriBuilder(
          "https",
          parsed.Host,
          parsed.IsDefaultPort ? -1 : parsed.Port,
          CombinePath(basePath, repositoryPath)).Uri.AbsoluteUri.TrimEnd('/') + ".git"
      : BuildSshCloneUri(parsed, CombinePath(basePath, repositoryPath));
    return ValidRepositoryUrl(canonical);
  }

  /// <summary>
  /// Returns the MCP endpoint binding only for OAuth-MCP connections that hold every required
  /// scope. The endpoint must resolve to the instance API root plus "mcp".
  /// </summary>
  public GitProviderMcpBinding ResolveMcp(GitProviderConnection connection, string bindingId) {
    ValidateConnection(connection);
    if (!string.Equals(bindingId, McpBindingId, StringComparison.Ordinal))
      throw new GitProviderException("mcp_binding_unknown", "The requested GitLab MCP resource is not declared by this provider.");
    var binding = Descriptor.Mcp?.ResourceBindings.FirstOrDefault(binding => binding.Id == bindingId)
      ?? throw new GitProviderException("mcp_binding_unknown", "The requested GitLab MCP resource is not declared by this provider.");
    // A binding that declares no required scopes is also refused, so MCP access always needs at
    // least one granted scope.
    if (!string.Equals(connection.AuthMethodId, OAuthMcpMethodId, StringComparison.Ordinal) ||
        connection.Scopes is null || binding.RequiredScopes.Count == 0 ||
        binding.RequiredScopes.Any(scope => !connection.Scopes.Contains(scope, StringComparer.Ordinal)))
      throw new GitProviderException(
        "mcp_scope_missing",
        "Connect this GitLab account with the optional MCP OAuth scope before sharing it.");
    // The binding must be relative, with no absolute Url, and must send the access token as
    // "Authorization: Bearer ...". Any other shape throws mcp_binding_invalid.
    if (string.IsNullOrWhiteSpace(binding.RelativePath) ||
        !string.IsNullOrWhiteSpace(binding.Url) ||
        !string.Equals(binding.HeaderName, "Authorization", StringComparison.Ordinal) ||
        !string.Equals(binding.HeaderValuePrefix, "Bearer ", StringComparison.Ordinal) ||
        !string.Equals(binding.CredentialBinding, "accessToken", StringComparison.Ordinal))
      throw new GitProviderException("mcp_binding_invalid", "The GitLab MCP resource binding is not valid.");
    var endpoint = new Uri(connection.Instance.BaseUri, binding.RelativePath.TrimStart('/'));
    var expected = new Uri(connection.Instance.ApiBaseUri, "mcp");
    if (!UriComparer.Equals(endpoint, expected))
      throw new GitProviderException("mcp_binding_invalid", "The GitLab MCP resource endpoint is outside the configured instance.");
    return new GitProviderMcpBinding(
      connection.IntegrationAccountId,
      Descriptor.Id,
      binding.Id,
      binding.ResourceType,
      endpoint,
      binding.HeaderName,
      binding.HeaderValuePrefix,
      binding.CredentialBinding,
      binding.RequiredScopes,
      binding.Audience);
  }

  public GitTransportCredential GetTransportCredential(
    GitProviderConnection connection,
    GitProviderCredentialProfile credentials,
    string repositoryUrl) {
    ValidateConnection(connection);
    var validation = ValidateRepositoryUrl(connection, repositoryUrl);
    if (!validation.IsValid || validation.CanonicalUrl is null)
      throw new GitProviderException(
        validation.ReasonCode ?? "repository_url_invalid",
        validation.Reason ?? "The repository URL is not valid for this GitLab account.");
    if (!Uri.TryCreate(validation.CanonicalUrl, UriKind.Absolute, out var canonicalUri) ||
        !string.Equals(canonicalUri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
      throw new GitProviderException(
        "git_transport_unsupported",
        "Account credentials are available for HTTPS Git operations only.");
    // The access token is sent as the password with the fixed username "oauth2". It must pass the
    // same bearer checks as API calls.
    return new GitTransportCredential
    {
      Username = "oauth2",
      Password = RequireAccessToken(credentials)
    };
  }

  /// <summary>
  /// Also disposes the handler when the constructor created it. A handler passed in by the caller
  /// is left open.
  /// </summary>
  public void Dispose() => _http.Dispose();

  /// <summary>
  /// Built once per instance through the Descriptor property. The ids used here must match the
  /// constants that the validation methods compare against.
  /// </summary>
  private static GitProviderDescriptor CreateDescriptor() => new() {
    Id = ProviderId,
    ExtensionId = ExtensionId,
    ImplementationId = ImplementationId,
    Label = "GitLab",
    Description = "GitLab repositories, merge requests, CI, and an optional account-bound MCP endpoint.",
    ContractId = "dramenex.adapter.git.v1",
    Instance = new GitProviderInstanceDescriptor {
      DefaultUrl = DefaultInstanceUrl,
      Label = "GitLab instance",
      UrlLabel = "GitLab URL",
      Placeholder = "https://gitlab.example.com",
      AllowCustomUrl = true
    },
    AuthMethods = [
      new GitProviderAuthMethodDescriptor {
        // This is the only method with a manual credential form. Its field id is the key that
        // ExtractCredentialProfile reads.
        Id = PatMethodId,
        Label = "Personal access token",
        Description = "Connect with a GitLab personal access token.",
        Kind = "credential",
        Flow = "manual-entry",
        Protocol = "api-key",
        Transports = ["credential-form"],
        SupportedEnvironments = SupportedEnvironments,
        RequiredCapabilities = ["provider.credentials.write"],
        CredentialBindings = ["accessToken"],
        CredentialFields = [
          new GitProviderCredentialField {
            Id = "accessToken",
            Label = "Personal access token",
            Type = "secret",
            Required = true,
            Secret = true,
            HelpText = "Use read_user or api for account validation; read_api or api for repository listing; read_repository or api for private clone; api for merge request and CI writes."
          }
        ]
      },
      new GitProviderAuthMethodDescriptor {
        Id = OAuthMethodId,
        Label = "Authorize with GitLab",
        Description = "Use a registered GitLab OAuth application with PKCE.",
        Kind = "oauth",
        Flow = "browser-authorization",
        Protocol = "oauth2-authorization-code-pkce",
        Transports = ["browser-popup", "system-browser"],
        SupportedEnvironments = SupportedEnvironments,
        RequiredCapabilities = ["provider.oauth.pkce", "network.https-egress"],
        CredentialBindings = ["accessToken", "refreshToken"]
      },
      new GitProviderAuthMethodDescriptor {
        Id = OAuthMcpMethodId,
        Label = "Authorize with GitLab MCP access",
        Description = "Use PKCE with the additional GitLab MCP OAuth scope before sharing this account with MCP clients.",
        Kind = "oauth",
        Flow = "browser-authorization",
        Protocol = "oauth2-authorization-code-pkce",
        Transports = ["browser-popup", "system-browser"],
        SupportedEnvironments = SupportedEnvironments,
        RequiredCapabilities = ["provider.oauth.pkce", "network.https-egress"],
        CredentialBindings = ["accessToken", "refreshToken"]
      }
    ],
    SupportedCapabilities = ["repositories.read", "repositories.clone", "api.read", "api.write", "pullRequests.read", "pullRequests.write", "ci.read", "mcp"],
    Mcp = new GitProviderMcpDescriptor {
      ResourceBindings = [
        new GitProviderMcpResourceBindingDescriptor {
          // ResolveMcp resolves RelativePath against the instance BaseUri and needs RequiredScopes
          // to be non-empty.
          Id = McpBindingId,
          ResourceType = "mcp-endpoint",
          RelativePath = "/api/v4/mcp",
          HeaderName = "Authorization",
          HeaderValuePrefix = "Bearer ",
          CredentialBinding = "accessToken",
          Required = false,
          RequiredScopes = ["mcp"]
        }
      ]
    }
  };

  /// <summary>
  /// Rejects a null connection, another provider's connection, a missing account binding, or
  /// missing instance URIs. It then re-normalizes BaseUri and requires all three stored URIs to
  /// equal the normalized ones exactly, so hand-altered or stale instance data is refused.
  /// </summary>
  private static void ValidateConnection(GitProviderConnection connection) {
    ArgumentNullException.ThrowIfNull(connection);
    if (!string.Equals(connection.ProviderId, ProviderId, StringComparison.Ordinal))
      throw new GitProviderException("provider_mismatch", "The selected account belongs to a different Git provider.");
    if (string.IsNullOrWhiteSpace(connection.IntegrationAccountId))
      throw new GitProviderException("account_binding_missing", "The selected GitLab account binding is missing.");
    if (connection.Instance?.BaseUri is null ||
        connection.Instance.ApiBaseUri is null ||
        connection.Instance.WebBaseUri is null)
      throw new GitProviderException("instance_binding_invalid", "The selected GitLab instance binding is invalid.");
    var normalized = GitLabInstancePolicy.Normalize(connection.Instance.BaseUri.AbsoluteUri);
    if (!UriComparer.Equals(normalized.BaseUri, connection.Instance.BaseUri) ||
        !UriComparer.Equals(normalized.ApiBaseUri, connection.Instance.ApiBaseUri) ||
        !UriComparer.Equals(normalized.WebBaseUri, connection.Instance.WebBaseUri))
      throw new GitProviderException("instance_binding_invalid", "The selected GitLab instance binding is invalid.");
  }

  /// <summary>
  /// Builds the request URI under ApiBaseUri. Query keys are sorted ordinally, so the listing call
  /// produces
  /// "projects?membership=true&amp;order_by=last_activity_at&amp;page=2&amp;per_page=50&amp;simple=true&amp;sort=desc"
  /// before "?search=" is merged in by key order.
  /// </summary>
  private static Uri BuildApiUri(
    GitProviderInstance instance,
    GitProviderApiOperation operation,
    GitProviderCredentialProfile credentials) {
    var relativePath = operation.RelativePath?.Trim();
    var secretValues = GetSecretValues(credentials);
    // The path must be non-blank, at most 4,096 characters, relative, and free of backslashes,
    // '?', '#' and any secret value. Query text must come through operation.Query instead.
    if (string.IsNullOrWhiteSpace(relativePath) ||
        relativePath.Length > 4096 ||
        relativePath.StartsWith("/", StringComparison.Ordinal) ||
        relativePath.StartsWith('\\') || relativePath.Contains('\\') ||
        relativePath.Contains('?') || relativePath.Contains('#') ||
        Uri.TryCreate(relativePath, UriKind.Absolute, out _) ||
        ContainsCredentialValue(relativePath, secretValues))
      throw new GitProviderException("api_path_invalid", "GitLab API paths must be relative to the selected provider instance.");
    // Empty segments from "a//b" or a trailing slash also go through the segment check.
    foreach (var segment in relativePath.Split('/')) {
      if (!GitLabUriPath.IsSafeSegment(segment))
        throw new GitProviderException("api_path_invalid", "GitLab API paths cannot traverse outside the provider API root.");
    }

    // These are exact names. IsCredentialQueryKey also rejects any key that contains words such as
    // token, secret or password.
    var credentialQueryKeys = new HashSet<string>(
      new[] {
        "access_token", "private_token", "oauth_token", "refresh_token", "client_secret"
      },
      StringComparer.OrdinalIgnoreCase);
    var query = operation.Query ?? new Dictionary<string, string>(StringComparer.Ordinal);
    // There are at most 128 pairs, keys of at most 256 characters and values of at most 4,096
    // characters. Null values pass here and are dropped below.
    if (query.Count > 128 || query.Any(pair =>
        pair.Key == null ||
        pair.Key.Length > 256 ||
        pair.Value?.Length > 4096))
      throw new GitProviderException("api_query_invalid", "The GitLab API query exceeds the supported size.");
    if (query.Keys.Any(key =>
        IsCredentialQueryKey(key, credentialQueryKeys) ||
        ContainsCredentialValue(key, secretValues)) ||
        query.Values.Any(value => value is not null && ContainsCredentialValue(value, secretValues)))
      throw new GitProviderException("credential_in_url_rejected", "GitLab credentials cannot be supplied in API query parameters.");
    // Null-valued pairs are left out. Keys and values are escaped with EscapeDataString, and the
    // ordinal sort keeps the same query in the same URL.
    var queryString = query
      .Where(pair => pair.Value is not null)
      .OrderBy(pair => pair.Key, StringComparer.Ordinal)
      .Select(pair => Uri.EscapeDataString(pair.Key) + "=" +
        Uri.EscapeDataString(pair.Value!))
      .ToArray();
    var relative = relativePath + (queryString.Length == 0
      ? string.Empty
      : "?" + string.Join('&', queryString));
    // The resolved URI must keep the API origin and stay under the API root path. This guards
    // against anything that resolution might move outside it.
    if (!Uri.TryCreate(instance.ApiBaseUri, relative, out var uri) ||
        !SameOrigin(uri, instance.ApiBaseUri) ||
        !uri.AbsolutePath.StartsWith(instance.ApiBaseUri.AbsolutePath, StringComparison.Ordinal))
      throw new GitProviderException("api_path_invalid", "GitLab API requests must remain within the selected instance API root.");
    // The whole URI is capped at 16 KiB, or 16,384 characters, after escaping.
    if (uri.AbsoluteUri.Length > 16 * 1024)
      throw new GitProviderException("api_query_invalid", "The GitLab API request URL exceeds the supported size.");
    return uri;
  }

  /// <summary>
  /// Percent-decodes the key up to eight times, checking after each round. For example, "%74oken"
  /// does not match at first but decodes to "token" and is rejected. A key that stops changing is
  /// accepted, and a decode error counts as sensitive.
  /// </summary>
  private static bool IsCredentialQueryKey(
    string key,
    HashSet<string> blocked) {
    var candidate = key;
    for (var iteration = 0; iteration < 8; iteration++) {
      if (blocked.Contains(candidate) ||
          candidate.Contains(
            "token",
            StringComparison.OrdinalIgnoreCase) ||
          candidate.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
          candidate.Contains(
            "authorization",
            StringComparison.OrdinalIgnoreCase) ||
          candidate.Contains("api_key", StringComparison.OrdinalIgnoreCase) ||
          candidate.Contains("apikey", StringComparison.OrdinalIgnoreCase) ||
          candidate.Contains(
            "password",
            StringComparison.OrdinalIgnoreCase) ||
          candidate.Contains(
            "credential",
            StringComparison.OrdinalIgnoreCase))
        return true;
      try {
        var next = Uri.UnescapeDataString(candidate);
        if (string.Equals(next, candidate, StringComparison.Ordinal))
          return false;
        candidate = next;
      } catch (UriFormatException) {
        return true;
      }
    }
    // Reached only after eight rounds that still change the key. The key is then rejected if it is
    // sensitive or still holds an escape.
    return IsSensitiveQueryKey(candidate) || ContainsEscapedOctet(candidate);
  }

  /// <summary>
  /// The same substring test as the loop above, without the exact-name set.
  /// </summary>
  private static bool IsSensitiveQueryKey(string decoded) =>
    decoded.Contains("token", StringComparison.OrdinalIgnoreCase) ||
    decoded.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
    decoded.Contains("authorization", StringComparison.OrdinalIgnoreCase) ||
    decoded.Contains("api_key", StringComparison.OrdinalIgnoreCase) ||
    decoded.Contains("apikey", StringComparison.OrdinalIgnoreCase) ||
    decoded.Contains("password", StringComparison.OrdinalIgnoreCase) ||
    decoded.Contains("credential", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Finds '%' followed by two hex digits. "a%2Fb" gives true, while "100%" and "%2" give false
  /// because the loop needs two characters after '%'.
  /// </summary>
  private static bool ContainsEscapedOctet(string value) {
    for (var index = 0; index + 2 < value.Length; index++) {
      if (value[index] == '%' && Uri.IsHexDigit(value[index + 1]) &&
          Uri.IsHexDigit(value[index + 2]))
        return true;
    }
    return false;
  }

  /// <summary>
  /// Collects the access token, the refresh token and every credential value, trimmed, non-blank
  /// and deduplicated. In SendApiCoreAsync, RequireAccessToken has already rejected null
  /// credentials before this runs.
  /// </summary>
  private static string[] GetSecretValues(GitProviderCredentialProfile credentials) =>
    new[] { credentials.AccessToken, credentials.RefreshToken }
      .Concat(credentials.CredentialValues.Values)
      .Where(secret => !string.IsNullOrWhiteSpace(secret))
      .Select(secret => secret!.Trim())
      .Where(secret => secret.Length > 0)
      .Distinct(StringComparer.Ordinal)
      .ToArray();

  /// <summary>
  /// Like IsCredentialQueryKey, this decodes up to eight times. It reports true if any round
  /// contains a secret exactly, ordinal and case-sensitive, or one of the listed prefixes. It
  /// reports false once decoding stops changing the text.
  /// </summary>
  private static bool ContainsCredentialValue(
    string value,
    IReadOnlyList<string> secrets) {
    var decoded = value;
    for (var iteration = 0; iteration < 8; iteration++) {
      if (secrets.Any(secret => decoded.Contains(secret, StringComparison.Ordinal)) ||
          ContainsKnownGitLabCredential(decoded))
        return true;
      try {
        var next = Uri.UnescapeDataString(decoded);
        if (string.Equals(next, decoded, StringComparison.Ordinal))
          return false;
        decoded = next;
      } catch (UriFormatException) {
        return true;
      }
    }
    // After eight changing rounds, a remaining escape is treated as a credential too.
    return secrets.Any(secret => decoded.Contains(secret, StringComparison.Ordinal)) ||
      ContainsKnownGitLabCredential(decoded) ||
      ContainsEscapedOctet(decoded);
  }

  /// <summary>
  /// The match is case-insensitive and anywhere in the text, so any path or query that merely
  /// contains one of these prefixes is rejected.
  /// </summary>
  private static bool ContainsKnownGitLabCredential(string value) => new[] {
    "glpat-", "gldt-", "glrt-", "glrtr-", "glcbt-", "glptt-", "gloas-",
    "glimt-", "glsoat-", "glagent-", "glffct-", "glwt-"
  }.Any(prefix => value.Contains(prefix, StringComparison.OrdinalIgnoreCase));

  /// <summary>
  /// Any 3xx status is refused even when the handler returned it unfollowed. The final request URI,
  /// when one is available, must also equal the requested URI on the API origin and path.
  /// </summary>
  private static void EnsureNoRedirectOrOriginChange(
    HttpResponseMessage response,
    Uri requested,
    Uri apiBase) {
    var final = response.RequestMessage?.RequestUri;
    if ((int)response.StatusCode is >= 300 and < 400 ||
        final is not null && (
          !SameOrigin(final, apiBase) ||
          !final.AbsolutePath.StartsWith(apiBase.AbsolutePath, StringComparison.Ordinal) ||
          !UriComparer.Equals(final, requested)))
      throw new GitProviderException(
        "redirect_rejected",
        "GitLab API redirects are not followed for credential-bearing requests.",
        (int)response.StatusCode);
  }

  /// <summary>
  /// A declared Content-Length over the cap fails before reading, so 3 MiB is refused at once.
  /// Without a length, reading stops as soon as the bytes read plus the next chunk would pass
  /// 2,097,152.
  /// </summary>
  private static async Task<byte[]> ReadBoundedContentAsync(
    HttpContent content,
    CancellationToken cancellationToken) {
    if (content.Headers.ContentLength is { } length &&
        length > MaximumResponseBytes)
      throw new GitProviderException("api_response_too_large", "GitLab returned a response larger than the supported limit.");
    await using var stream = await content.ReadAsStreamAsync(cancellationToken)
      .ConfigureAwait(false);
    using var output = new MemoryStream();
    var buffer = new byte[16 * 1024];
    while (true) {
      var read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken)
        .ConfigureAwait(false);
      if (read == 0) break;
      if (output.Length + read > MaximumResponseBytes)
        throw new GitProviderException("api_response_too_large", "GitLab returned a response larger than the supported limit.");
      output.Write(buffer, 0, read);
    }
    return output.ToArray();
  }

  /// <summary>
  /// Carries the public result together with the pagination headers that only GetRepositoriesAsync
  /// uses.
  /// </summary>
  private sealed record GitLabApiResponse(
    GitProviderApiResult Result,
    bool HasNextPageHeader,
    string? NextPageHeader,
    IReadOnlyList<string>? LinkHeaders);

  private static GitProviderException ApiFailure(string message, int statusCode) =>
    new("gitlab_api_failed", message, statusCode);

  /// <summary>
  /// The token is trimmed, must contain no inner whitespace or control characters, and the
  /// profile's TokenType must be "Bearer" in any case. Null credentials give credential_missing.
  /// </summary>
  private static string RequireAccessToken(GitProviderCredentialProfile? credentials) {
    var token = credentials?.AccessToken?.Trim();
    if (string.IsNullOrWhiteSpace(token))
      throw new GitProviderException("credential_missing", "The selected GitLab account has no access token.");
    if (token.Any(char.IsWhiteSpace) || token.Any(char.IsControl) ||
        !string.Equals(credentials!.TokenType, "Bearer", StringComparison.OrdinalIgnoreCase))
      throw new GitProviderException("credential_type_unsupported", "This GitLab credential does not use a supported bearer token.");
    return token;
  }

  private static GitProviderRepositoryUrlValidation ValidRepositoryUrl(string canonical) =>
    new(true, canonical, null, null);

  private static GitProviderRepositoryUrlValidation InvalidRepositoryUrl(
    string code,
    string reason) =>
    new(false, null, code, reason);

  /// <summary>
  /// Recognizes only "git@host:path" with the git@ prefix in any case and no "://". A colon at
  /// position 0, or any other user, returns false, and the caller then tries URI parsing.
  /// </summary>
  private static bool TryParseScpStyleUrl(string raw, out string host, out string path) {
    host = string.Empty;
    path = string.Empty;
    var separator = raw.IndexOf(':');
    if (separator <= 0 || raw.Contains("://", StringComparison.Ordinal)) return false;
    var authority = raw[..separator];
    if (!authority.StartsWith("git@", StringComparison.OrdinalIgnoreCase)) return false;
    host = authority[4..];
    path = raw[(separator + 1)..];
    return true;
  }

  /// <summary>
  /// Rejects blank paths, leading slashes, backslashes, '?' and '#'. Every slash-separated segment,
  /// including empty ones, must pass the segment check.
  /// </summary>
  private static bool IsSafeRepositoryPath(string path) {
    if (string.IsNullOrWhiteSpace(path) || path.StartsWith("/", StringComparison.Ordinal) ||
        path.Contains('\\') || path.Contains('?') || path.Contains('#')) return false;
    foreach (var segment in path.Split('/')) {
      if (!GitLabUriPath.IsSafeSegment(segment)) return false;
    }
    return true;
  }

  /// <summary>
  /// Strips one trailing ".git" in any case, so "project.GIT" becomes "project" and "project" is
  /// unchanged.
  /// </summary>
  private static string TrimGitSuffix(string path) =>
    path.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? path[..^4] : path;

  /// <summary>
  /// Drops empty parts and edge slashes. CombinePath("/gitlab/", "group/p") gives "gitlab/group/p",
  /// and CombinePath("", "group/p") gives "group/p".
  /// </summary>
  private static string CombinePath(string root, string suffix) =>
    string.Join('/', new[] { root.Trim('/'), suffix.Trim('/') }.Where(part => part.Length > 0));

  /// <summary>
  /// Forces the user "git", clears password, query and fragment, and keeps the source host and
  /// port.
  /// </summary>
  private static string BuildSshCloneUri(Uri source, string path) {
    var builder = new UriBuilder(source) {
      UserName = "git",
      Password = string.Empty,
      Path = "/" + path,
      Query = string.Empty,
      Fragment = string.Empty
    };
    return builder.Uri.AbsoluteUri;
  }

  /// <summary>
  /// Origins match when the scheme, the IDN-normalized host and the port all match. The path is not
  /// compared.
  /// </summary>
  private static bool SameOrigin(Uri left, Uri right) =>
    string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase) &&
    string.Equals(
      NormalizeHost(left.Host),
      NormalizeHost(right.Host),
      StringComparison.OrdinalIgnoreCase) &&
    left.Port == right.Port;

  /// <summary>
  /// Converts internationalized host names to their ASCII form in lower case. Hosts that IdnMapping
  /// rejects fall back to simple lower-casing.
  /// </summary>
  private static string NormalizeHost(string host) {
    try {
      return new IdnMapping().GetAscii(host).ToLowerInvariant();
    } catch (ArgumentException) {
      return host.ToLowerInvariant();
    }
  }

  /// <summary>
  /// Only JSON strings are read. Numbers, booleans, null and missing properties all give null.
  /// </summary>
  private static string? ReadString(JsonElement element, string property) =>
    element.TryGetProperty(property, out var value) &&
    value.ValueKind == JsonValueKind.String ? value.GetString() : null;

  /// <summary>
  /// A number is returned as its raw JSON text, for example 42 becomes "42". Other kinds give null.
  /// </summary>
  private static string? ReadScalar(JsonElement element, string property) =>
    element.TryGetProperty(property, out var value) ? value.ValueKind switch {
      JsonValueKind.String => value.GetString(),
      JsonValueKind.Number => value.ToString(),
      _ => null
    } : null;

  /// <summary>
  /// Only a JSON true gives true. A missing property, false, or the string "true" gives false.
  /// </summary>
  private static bool ReadBoolean(JsonElement element, string property) =>
    element.TryGetProperty(property, out var value) &&
    value.ValueKind == JsonValueKind.True;

  /// <summary>
  /// Accepts an HTTPS project URL on the instance host and port whose path lies under the web base
  /// path. The result has userinfo, query and fragment removed.
  /// </summary>
  private static string? ValidateWebUrl(
    GitProviderInstance instance,
    string value) {
    if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
        !string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) ||
        !string.Equals(
          NormalizeHost(uri.Host),
          instance.BaseUri.Host,
          StringComparison.OrdinalIgnoreCase) ||
        uri.Port != instance.BaseUri.Port) return null;
    var webPath = instance.WebBaseUri.AbsolutePath.TrimEnd('/');
    if (webPath.Length > 0 && !uri.AbsolutePath.StartsWith(webPath + "/", StringComparison.Ordinal) &&
        !string.Equals(uri.AbsolutePath, webPath, StringComparison.Ordinal)) return null;
    // The path below the web base must be a safe, non-empty repository path, so the instance root
    // itself is rejected.
    var relativePath = (webPath.Length == 0 ? uri.AbsolutePath.Trim('/') : uri.AbsolutePath[webPath.Length..].Trim('/'));
    if (!IsSafeRepositoryPath(relativePath)) return null;
    return StripProviderReturnedUrlComponents(instance, value);
  }

  private static string? StripProviderReturnedUrlComponents(
    GitProviderInstance instance,
    string value) {
    if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
        !string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) ||
        !string.Equals(
          NormalizeHost(uri.Host),
          NormalizeHost(instance.BaseUri.Host),
          StringComparison.OrdinalIgnoreCase) ||
        uri.Port != instance.BaseUri.Port) return null;
    var builder = new UriBuilder(uri) {
      UserName = string.Empty,
      Password = string.Empty,
      Query = string.Empty,
      Fragment = string.Empty
    };
    return builder.Uri.AbsoluteUri;
  }


  /// <summary>
  /// Compares AbsoluteUri text ordinally. System.Uri lower-cases the scheme and host, but
  /// differences in path case or escaping still count as unequal.
  /// </summary>
  private static class UriComparer {
    public static bool Equals(Uri left, Uri right) =>
      string.Equals(left.AbsoluteUri, right.AbsoluteUri, StringComparison.Ordinal);
  }
}
