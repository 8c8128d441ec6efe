/*
 * Adapts a Git provider packaged as an installed contribution to the host's IDramenexGitProvider
 * contract. Each public operation first checks that the provider still holds host authority,
 * re-validates the stored connection, and checks the declared capability. InvokeAsync then
 * serializes an operation envelope, sends it through the invoker with credential material split
 * into ordinary and secret parts, and rejects any reply that is not a JSON object or that echoes a
 * stored credential. Replies are parsed field by field with length limits. Every instance,
 * repository and MCP URL is confined to HTTPS hosts in the accepted network grant.
 * NormalizeInstance sets the instance shape that ValidateConnection later re-derives and compares.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Git;

namespace Dramenex.Code.Server;

/// <summary>
/// Instances are immutable in practice: every field is set once in the constructor, and the grant,
/// host set and authority callback decide what each later call may reach.
/// </summary>
internal sealed class InstalledWasmGitProvider : IDramenexGitProvider
{
    /// <summary>
    /// The Web defaults give camelCase names for the anonymous envelope in InvokeAsync. Null
    /// members are left out, and nesting is capped at 32 levels.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        MaxDepth = 32,
    };
    /// <summary>
    /// Only unreserved URL characters and '/' are allowed, 1 to 2048 of them. '%', '?', '#', '\\'
    /// and ':' can never reach a request path.
    /// </summary>
    private static readonly Regex SafePath = new("^[A-Za-z0-9._~/-]{1,2048}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Query parameter names use the same character set as paths but without '/', and are limited
    /// to 128 characters.
    /// </summary>
    private static readonly Regex SafeQueryName = new("^[A-Za-z0-9._~-]{1,128}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Binding names must start with a letter and be at most 64 characters, so they stay usable as
    /// plain dictionary and JSON keys in BuildMaterial.
    /// </summary>
    private static readonly Regex SafeCredentialName = new("^[A-Za-z][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// This is the descriptor exactly as supplied. DemandAnyCapability and HasCapability read its
    /// full capability list, not the filtered one exposed by Descriptor.
    /// </summary>
    private GitProviderDescriptor descriptor;
    private string packageDigest;
    private IInstalledContributionInvoker invoker;
    private InstalledGitProviderInvocationContextAccessor contexts;
    private IReadOnlySet<string> allowedHttpHosts;
    private bool httpClientGrantAccepted;
    /// <summary>
    /// Called at the start of most operations, and on every invocation, so a provider that was
    /// replaced or revoked after construction fails with provider_authority_changed instead of
    /// running.
    /// </summary>
    private Func<bool> isCurrentAuthority;

    public InstalledWasmGitProvider(
        GitProviderDescriptor descriptor,
        string packageDigest,
        IInstalledContributionInvoker invoker,
        InstalledGitProviderInvocationContextAccessor contexts,
        IReadOnlySet<string> allowedHttpHosts,
        bool httpClientGrantAccepted,
        Func<bool> isCurrentAuthority)
    {
        this.descriptor = descriptor;
        this.packageDigest = packageDigest;
        this.invoker = invoker;
        this.contexts = contexts;
        this.allowedHttpHosts = allowedHttpHosts;
        this.httpClientGrantAccepted = httpClientGrantAccepted;
        this.isCurrentAuthority = isCurrentAuthority;
        // The public Descriptor is computed once here. It drops repositories.clone and mcp when
        // the grant and auth methods cannot back them.
        Descriptor = ProjectRunnableDescriptor(descriptor, allowedHttpHosts, httpClientGrantAccepted);
    }

    public GitProviderDescriptor Descriptor { get; }
    /// <summary>
    /// True only when the HTTP grant was accepted and names at least one host. An accepted grant
    /// with an empty host set still counts as no network origin.
    /// </summary>
    internal bool HasAcceptedNetworkOrigin => httpClientGrantAccepted && allowedHttpHosts.Count > 0;

    /// <summary>
    /// Turns user input, or the descriptor default when input is blank, into the canonical base,
    /// web and API URIs. It throws GitProviderException on any rejected shape.
    /// </summary>
    public GitProviderInstance NormalizeInstance(string instanceUrl)
    {
        var fallback = descriptor.Instance?.DefaultUrl;
        // Blank input falls back to Instance.DefaultUrl. If that is also missing, the first check
        // below rejects with provider_instance_invalid.
        var raw = string.IsNullOrWhiteSpace(instanceUrl) ? fallback : instanceUrl.Trim();
        // Rejects non-HTTPS, embedded user info, any query or fragment, and unknown host kinds. It
        // also rejects backslashes or percent escapes in the path, and "." or ".." segments after
        // unescaping.
        if (string.IsNullOrWhiteSpace(raw) ||
            !Uri.TryCreate(raw, UriKind.Absolute, out var parsed) ||
            !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(parsed.UserInfo) ||
            !string.IsNullOrEmpty(parsed.Query) ||
            !string.IsNullOrEmpty(parsed.Fragment) ||
            parsed.HostNameType == UriHostNameType.Unknown ||
            parsed.AbsolutePath.Contains('\\') ||
            parsed.AbsolutePath.Contains('%') ||
            Uri.UnescapeDataString(parsed.AbsolutePath)
                .Split('/', StringSplitOptions.None)
                .Any(part => part is "." or ".."))
        {
            throw new GitProviderException("provider_instance_invalid",
                "Use an HTTPS provider URL without credentials, query data, or path traversal.");
        }
        var path = parsed.AbsolutePath.TrimEnd('/');
        var result = new UriBuilder(Uri.UriSchemeHttps, parsed.IdnHost,
            parsed.IsDefaultPort ? -1 : parsed.Port, path).Uri;
        // Unless custom URLs are allowed, the result must match the default URL in scheme, host,
        // port and path, ignoring trailing slashes. A missing or unparsable default throws
        // provider_instance_default_missing.
        if (descriptor.Instance?.AllowCustomUrl != true &&
            !SameRoot(result, ParseRequiredDefault(fallback)))
        {
            throw new GitProviderException("provider_instance_custom_url_unsupported",
                "This provider does not allow a custom instance URL.");
        }
        var baseUri = new Uri(result.AbsoluteUri.TrimEnd('/') + "/", UriKind.Absolute);
        // The host check uses IdnHost and is case-insensitive, so an internationalized host must
        // appear in the grant in its punycode form.
        if (!httpClientGrantAccepted || !IsHostDeclared(allowedHttpHosts, baseUri.IdnHost))
            throw new GitProviderException("provider_network_grant_missing",
                "This provider instance is outside the package's accepted HTTPS network origins.");
        // Base and web URIs are the same value. The API root is always the "api/" child of the
        // base.
        return new GitProviderInstance(baseUri, baseUri, new Uri(baseUri, "api/"));
    }

    public GitProviderCredentialProfile ExtractCredentialProfile(GitProviderConnection connection,
        IReadOnlyDictionary<string, string> credentialValues)
    {
        // Validation runs before the authority check, so a bad connection reports its own error
        // code even when authority has also been lost.
        ValidateConnection(connection);
        ArgumentNullException.ThrowIfNull(credentialValues);
        DemandCurrentAuthority();
        var method = AuthMethod(connection.AuthMethodId);
        var declaredFields = method.CredentialFields
            .ToDictionary(field => field.Id, StringComparer.Ordinal);
        var allowed = method.CredentialBindings.ToHashSet(StringComparer.Ordinal);
        // A key is accepted if it is a binding or a declared field. A declared field that is not a
        // binding passes this check but is never stored.
        if (credentialValues.Keys.Any(key => !allowed.Contains(key) && !declaredFields.ContainsKey(key)))
        {
            throw new GitProviderException("credential_fields_invalid",
                "Only credentials declared by this provider may be stored.");
        }
        // Required fields must be present and non-blank. Whitespace-only values fail here even
        // though the keys passed the check above.
        foreach (var field in method.CredentialFields.Where(field => field.Required))
        {
            if (!credentialValues.TryGetValue(field.Id, out var value) || string.IsNullOrWhiteSpace(value))
            {
                throw new GitProviderException("credential_missing",
                    "Complete the provider's declared credential fields.");
            }
        }
        // Only binding names are kept, and blank values are dropped. This dictionary is what
        // BuildMaterial, IsCredential and GetTransportCredential later read.
        var bindings = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var binding in method.CredentialBindings)
        {
            if (credentialValues.TryGetValue(binding, out var value) && !string.IsNullOrWhiteSpace(value))
                bindings[binding] = value;
        }
        // The well-known binding names also fill the typed properties. TokenType defaults to
        // "Bearer" when no tokenType binding was supplied.
        return new GitProviderCredentialProfile
        {
            AccessToken = bindings.TryGetValue("accessToken", out var accessToken) ? accessToken : null,
            RefreshToken = bindings.TryGetValue("refreshToken", out var refreshToken) ? refreshToken : null,
            TokenType = bindings.TryGetValue("tokenType", out var tokenType) ? tokenType : "Bearer",
            ExpiresAt = connection.ExpiresAt,
            Scopes = connection.Scopes,
            CredentialValues = bindings,
        };
    }

    public async Task<GitProviderIdentity> GetIdentityAsync(GitProviderConnection connection,
        GitProviderCredentialProfile credentials, CancellationToken cancellationToken = default)
    {
        // Any one of these read capabilities is enough, checked after stripping a "git." prefix.
        DemandAnyCapability("repositories.read", "api.read", "pullRequests.read", "ci.read");
        var response = await InvokeAsync("getIdentity", connection, credentials, new { },
            cancellationToken).ConfigureAwait(false);
        // The guest may wrap the result as {"identity": {...}} or return the fields at the top
        // level. Both shapes are accepted.
        var value = response.TryGetProperty("identity", out var identity) ? identity : response;
        // "id" is required, non-empty and free of control characters. The other fields may be
        // absent or null, but when present must be strings within their limits.
        if (value.ValueKind != JsonValueKind.Object ||
            !TryReadString(value, "id", 256, out var id) ||
            !TryReadOptionalString(value, "username", 128, out var username) ||
            !TryReadOptionalString(value, "displayName", 256, out var displayName) ||
            !TryReadOptionalString(value, "email", 256, out var email) ||
            !TryReadOptionalString(value, "avatarUrl", 2048, out var avatar))
        {
            throw InvalidProviderResponse("identity");
        }
        // An avatar URL that is not credential-free HTTPS on the instance origin is quietly
        // dropped, not treated as an error, so the identity still loads.
        if (avatar is not null && (!Uri.TryCreate(avatar, UriKind.Absolute, out var avatarUri) ||
            avatarUri.Scheme != Uri.UriSchemeHttps ||
            !SameOrigin(avatarUri, connection.Instance.BaseUri) ||
            !string.IsNullOrEmpty(avatarUri.UserInfo) ||
            !string.IsNullOrEmpty(avatarUri.Query) ||
            !string.IsNullOrEmpty(avatarUri.Fragment)))
        {
            avatar = null;
        }
        return new GitProviderIdentity
        {
            Id = id,
            Username = username,
            DisplayName = displayName,
            Email = email,
            AvatarUrl = avatar,
        };
    }

    /// <summary>
    /// Returns one page of repositories and rejects the whole page if any item is malformed or
    /// points outside the connected instance.
    /// </summary>
    public async Task<GitProviderRepositoryPage> GetRepositoriesAsync(GitProviderConnection connection,
        GitProviderCredentialProfile credentials, GitProviderRepositoryQuery? query = null,
        CancellationToken cancellationToken = default)
    {
        DemandAnyCapability("repositories.read");
        query ??= new GitProviderRepositoryQuery();
        // Page ranges from 1 to 10000 and page size from 1 to 100. A null cursor or search passes,
        // because a null length comparison is false.
        if (query.Page is < 1 or > 10000 || query.PageSize is < 1 or > 100 ||
            query.Cursor?.Length > 4096 || query.Search?.Length > 256)
        {
            throw new GitProviderException("repository_query_invalid",
                "Use a valid repository page and search query.");
        }
        var response = await InvokeAsync("getRepositories", connection, credentials, new { query },
            cancellationToken).ConfigureAwait(false);
        // A missing or non-array "items" fails, and so does more than 100 items, the same ceiling
        // as the largest allowed page size.
        if (!response.TryGetProperty("items", out var itemsValue) ||
            itemsValue.ValueKind != JsonValueKind.Array ||
            itemsValue.GetArrayLength() > 100)
        {
            throw InvalidProviderResponse("repositories");
        }
        var items = new List<GitProviderRepository>();
        foreach (var element in itemsValue.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object ||
                !TryReadString(element, "id", 256, out var id) ||
                !TryReadString(element, "name", 256, out var name) ||
                !TryReadString(element, "fullName", 512, out var fullName) ||
                !TryReadOptionalString(element, "description", 2048, out var description) ||
                !TryReadString(element, "webUrl", 2048, out var webUrl) ||
                !TryReadString(element, "cloneUrl", 2048, out var cloneUrl) ||
                !TryReadOptionalString(element, "defaultBranch", 256, out var defaultBranch) ||
                !TryReadBoolean(element, "isPrivate", out var isPrivate) ||
                !TryReadBoolean(element, "isArchived", out var isArchived))
            {
                throw InvalidProviderResponse("repository");
            }
            // Both URLs must lie under the instance path with at least two segments below it. The
            // web URL is checked against WebBaseUri and the clone URL against BaseUri.
            if (!IsWithinInstance(connection.Instance.WebBaseUri, webUrl, true) ||
                !IsWithinInstance(connection.Instance.BaseUri, cloneUrl, true))
            {
                throw new GitProviderException("repository_origin_invalid",
                    "The provider returned a repository outside this selected instance.");
            }
            items.Add(new GitProviderRepository
            {
                Id = id,
                Name = name,
                FullName = fullName,
                Description = description,
                WebUrl = webUrl,
                CloneUrl = CanonicalRepositoryUrl(connection.Instance.BaseUri, cloneUrl),
                DefaultBranch = defaultBranch,
                IsPrivate = isPrivate,
                IsArchived = isArchived,
            });
        }
        // A non-numeric, non-positive or out-of-Int32 "nextPage" is read as no further page rather
        // than an error.
        int? nextPage = response.TryGetProperty("nextPage", out var nextPageValue) &&
            nextPageValue.ValueKind == JsonValueKind.Number &&
            nextPageValue.TryGetInt32(out var value) && value > 0 ? value : null;
        // A cursor longer than 4096 characters is dropped, which keeps it within the limit this
        // method enforces on incoming cursors.
        string? nextCursor = response.TryGetProperty("nextCursor", out var nextCursorValue) &&
            nextCursorValue.ValueKind == JsonValueKind.String &&
            nextCursorValue.GetString() is { Length: <= 4096 } next ? next : null;
        return new GitProviderRepositoryPage(items, nextPage, nextCursor);
    }

    public async Task<GitProviderApiResult> SendApiAsync(GitProviderConnection connection,
        GitProviderCredentialProfile credentials, GitProviderApiOperation operation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // The method name is normalized before the capability check, because DemandApiCapability
        // compares exact upper-case verbs such as "GET".
        var normalized = ValidateApiOperation(operation, credentials);
        DemandApiCapability(normalized);
        var response = await InvokeAsync("sendApi", connection, credentials, new { operation = normalized },
                cancellationToken)
            .ConfigureAwait(false);
        // The status must be an integer from 100 to 599. A non-string or over-long contentType
        // also fails the response.
        if (!response.TryGetProperty("statusCode", out var statusElement) ||
            !statusElement.TryGetInt32(out var statusCode) ||
            statusCode is < 100 or > 599 ||
            !TryReadOptionalString(response, "contentType", 256, out var contentType))
        {
            throw InvalidProviderResponse("api");
        }
        // Clone makes the body independent of the response's JsonDocument, so it stays usable
        // after the invocation result goes away. A JSON null body becomes a C# null.
        JsonElement? body = response.TryGetProperty("body", out var bodyValue) && bodyValue.ValueKind != JsonValueKind.Null
            ? bodyValue.Clone() : null;
        // InvokeAsync already scans the whole reply, so this second scan of the body repeats that
        // guard right at the point where the result is built.
        if (body is { } bodyElement && ContainsCredential(bodyElement, credentials))
            throw new GitProviderException("provider_response_sensitive",
                "The provider returned protected credential data.");
        return new GitProviderApiResult(statusCode, contentType, body);
    }

    public GitProviderRepositoryUrlValidation ValidateRepositoryUrl(GitProviderConnection connection,
        string repositoryUrl)
    {
        // Converts GitProviderException into a failed validation result, so callers get a reason
        // code instead of an exception. A null connection still throws ArgumentNullException.
        try
        {
            ValidateConnection(connection);
            if (!IsWithinInstance(connection.Instance.BaseUri, repositoryUrl, true))
            {
                return new GitProviderRepositoryUrlValidation(false, null, "repository_origin_invalid",
                    "Use a credential-free HTTPS repository URL from this provider instance.");
            }
            return new GitProviderRepositoryUrlValidation(true,
                CanonicalRepositoryUrl(connection.Instance.BaseUri, repositoryUrl));
        }
        catch (GitProviderException exception)
        {
            return new GitProviderRepositoryUrlValidation(false, null, exception.Code, exception.Message);
        }
    }

    public GitProviderMcpBinding ResolveMcp(GitProviderConnection connection, string bindingId)
    {
        DemandCurrentAuthority();
        ValidateConnection(connection);
        // The binding id is looked up by ordinal equality in the declared MCP bindings. If two
        // bindings share the id, SingleOrDefault throws InvalidOperationException.
        var binding = descriptor.Mcp?.ResourceBindings.SingleOrDefault(item => item.Id == bindingId)
            ?? throw new GitProviderException("mcp_binding_unknown",
                "The requested MCP resource is not declared by this provider.");
        var method = AuthMethod(connection.AuthMethodId);
        // The binding's credential must be one the account's own auth method supplies, not just
        // any method in the descriptor.
        if (!method.CredentialBindings.Contains(binding.CredentialBinding, StringComparer.Ordinal))
        {
            throw new GitProviderException("mcp_credential_binding_unavailable",
                "This account authorization method does not provide the declared MCP credential.");
        }
        // Each required scope must appear exactly, compared ordinally, among the scopes stored on
        // the connection.
        if (binding.RequiredScopes.Any(scope => !connection.Scopes.Contains(scope, StringComparer.Ordinal)))
        {
            throw new GitProviderException("mcp_scope_missing",
                "This account was not connected with the scopes required for the declared MCP resource.");
        }
        Uri endpoint;
        if (!string.IsNullOrWhiteSpace(binding.Url))
        {
            if (!httpClientGrantAccepted || !IsTrustedHttpsUrl(binding.Url, allowedHttpHosts))
                throw new GitProviderException("mcp_network_grant_missing",
                    "The MCP endpoint is outside this provider package's accepted network origins.");
            endpoint = new Uri(binding.Url, UriKind.Absolute);
        }
        else if (!string.IsNullOrWhiteSpace(binding.RelativePath) &&
            binding.RelativePath.StartsWith("/", StringComparison.Ordinal) &&
            IsHostDeclared(allowedHttpHosts, connection.Instance.BaseUri.IdnHost) && httpClientGrantAccepted)
            endpoint = new Uri(connection.Instance.BaseUri, binding.RelativePath.TrimStart('/'));
        else
            throw new GitProviderException("mcp_network_grant_missing",
                "The MCP endpoint is outside this provider package's accepted network origins.");

        return new GitProviderMcpBinding(
            connection.IntegrationAccountId,
            descriptor.Id,
            binding.Id,
            binding.ResourceType,
            endpoint,
            binding.HeaderName,
            binding.HeaderValuePrefix,
            binding.CredentialBinding,
            binding.RequiredScopes,
            binding.Audience);
    }

    public GitTransportCredential GetTransportCredential(GitProviderConnection connection,
        GitProviderCredentialProfile credentials, string repositoryUrl)
    {
        // The authority check comes first, and ValidateRepositoryUrl below validates the
        // connection again. That second check is absorbed into its result.
        DemandCurrentAuthority();
        ValidateConnection(connection);
        var validation = ValidateRepositoryUrl(connection, repositoryUrl);
        if (!validation.IsValid || validation.CanonicalUrl is null)
        {
            throw new GitProviderException(validation.ReasonCode ?? "repository_url_invalid",
                validation.Reason ?? "The repository URL is not valid for this provider.");
        }
        var method = AuthMethod(connection.AuthMethodId);
        var allowed = method.CredentialBindings.ToHashSet(StringComparer.Ordinal);
        var values = credentials.CredentialValues;
        // The git-prefixed names win when both forms are bindings. This mirrors the pair selection
        // in ProjectRunnableDescriptor.
        var usernameName = allowed.Contains("gitUsername") ? "gitUsername" :
            allowed.Contains("username") ? "username" : null;
        var passwordName = allowed.Contains("gitPassword") ? "gitPassword" :
            allowed.Contains("password") ? "password" : null;
        // HTTPS Basic credentials join the name and password with ':', so a colon in the username
        // is refused. CR, LF and NUL are refused in the password.
        if (usernameName is null || passwordName is null ||
            !values.TryGetValue(usernameName, out var username) ||
            !values.TryGetValue(passwordName, out var password) ||
            string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password) ||
            username.Contains(':') || username.Any(char.IsControl) || password.Any(character =>
                character is '\0' or '\r' or '\n'))
        {
            throw new GitProviderException("git_transport_unsupported",
                "This provider does not declare a safe host-managed HTTPS Git credential pair.");
        }
        return new GitTransportCredential { Username = username, Password = password };
    }

    private async Task<JsonElement> InvokeAsync(string operation, GitProviderConnection connection,
        GitProviderCredentialProfile credentials, object arguments, CancellationToken cancellationToken)
    {
        // Order matters: authority, connection shape, context acceptance and then credential
        // material are all settled before anything reaches the guest.
        DemandCurrentAuthority();
        ValidateConnection(connection);
        // The first item of the value returned by Require is forwarded to the invoker unchanged.
        var accepted = contexts.Require(descriptor.Id, connection, credentials);
        var materials = BuildMaterial(connection, credentials);
        // The envelope carries the operation name, provider id, auth method, validated instance,
        // scopes and operation arguments. Credentials travel only in the separate invocation
        // material.
        var input = JsonSerializer.SerializeToElement(new
        {
            operation,
            provider = new
            {
                id = descriptor.Id,
                authMethod = connection.AuthMethodId,
                instance = connection.Instance,
                scopes = connection.Scopes,
            },
            arguments,
        }, JsonOptions);
        try
        {
            // The local contribution id is evaluated here, so a descriptor id outside its
            // extension's namespace fails inside the try and surfaces as
            // provider_invocation_failed.
            var response = await invoker.InvokeAsync(descriptor.ExtensionId, LocalContributionId,
                "gitProviders", input, accepted.Item1, cancellationToken, packageDigest,
                invocationMaterial: materials).ConfigureAwait(false);
            // A reply that quotes any stored credential anywhere in its tree is rejected as
            // invalid, so secrets cannot come back to callers through provider output.
            if (response.ValueKind != JsonValueKind.Object || ContainsCredential(response, credentials))
                throw InvalidProviderResponse(operation);
            return response;
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps its own exception type, so callers can tell an abort from a
            // provider failure.
            throw;
        }
        catch (GitProviderException)
        {
            // Provider-level errors already carry a public code and message, so they pass through
            // unchanged.
            throw;
        }
        catch (Exception)
        {
            // Never rethrow port secrets, provider wrapper stack fragments, or
            // host invocation details through the public callback boundary.
            throw new GitProviderException("provider_invocation_failed",
                "The installed provider could not complete this operation.");
        }
    }

    private void DemandCurrentAuthority()
    {
        // The callback is evaluated fresh on every call. The answer is never cached.
        if (!isCurrentAuthority())
            throw new GitProviderException("provider_authority_changed",
                "The installed provider changed or lost authorization. Refresh the provider and try again.");
    }

    private InstalledContributionInvocationMaterial BuildMaterial(GitProviderConnection connection,
        GitProviderCredentialProfile credentials)
    {
        // Each binding value goes either into a JSON header object visible to the guest, or into a
        // separate secret dictionary handed to the invoker.
        var method = AuthMethod(connection.AuthMethodId);
        var declaredFields = method.CredentialFields.ToDictionary(field => field.Id, StringComparer.Ordinal);
        var header = new JsonObject();
        var ordinaryValues = new JsonObject();
        var credentialValues = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var binding in method.CredentialBindings)
        {
            // Binding names are checked on every invocation because they become keys in the header
            // and material. One bad name fails the whole call.
            if (!SafeCredentialName.IsMatch(binding))
            {
                throw new GitProviderException("credential_binding_invalid",
                    "The provider declares an invalid credential binding.");
            }
            // The access and refresh tokens fall back to the typed profile properties when the
            // bindings dictionary lacks them.
            var supplied = credentials.CredentialValues.TryGetValue(binding, out var value);
            if (!supplied && binding == "accessToken" &&
                credentials.AccessToken is { Length: > 0 } access)
            {
                value = access; supplied = true;
            }
            if (!supplied && binding == "refreshToken" &&
                credentials.RefreshToken is { Length: > 0 } refresh)
            {
                value = refresh; supplied = true;
            }
            // Missing or blank values are skipped, so optional bindings simply do not appear in
            // the material.
            if (!supplied || string.IsNullOrWhiteSpace(value)) continue;
            // Values of bindings with no declared field, or of declared Secret fields, go to the
            // secret dictionary. Only declared non-secret fields are placed in the header.
            if (!declaredFields.TryGetValue(binding, out var field) || field.Secret)
            {
                credentialValues.Add(binding, value);
            }
            else ordinaryValues[binding] = value;
        }
        // The header key is written only when at least one ordinary value exists, so the guest
        // sees no empty credential object.
        if (ordinaryValues.Count > 0)
        {
            header["gitProviderCredentialValues"] = ordinaryValues;
        }
        return new InstalledContributionInvocationMaterial(
            header, credentialValues, connection.IntegrationAccountId);
    }

    private GitProviderApiOperation ValidateApiOperation(GitProviderApiOperation operation,
        GitProviderCredentialProfile credentials)
    {
        // The method is trimmed and upper-cased, so " get " becomes "GET". The caller's record is
        // not modified; a copy is returned.
        var method = operation.Method.Trim().ToUpperInvariant();
        // The path must match SafePath and contain no "..", backslash, '?', '#', leading "//",
        // scheme separator or encoded slash. At most 128 query entries are allowed.
        if (method is not ("GET" or "POST" or "PUT" or "PATCH" or "DELETE" or "HEAD") ||
            !SafePath.IsMatch(operation.RelativePath) ||
            operation.RelativePath.Contains("..", StringComparison.Ordinal) ||
            operation.RelativePath.Contains('\\') ||
            operation.RelativePath.Contains('?') ||
            operation.RelativePath.Contains('#') ||
            operation.RelativePath.StartsWith("//", StringComparison.Ordinal) ||
            operation.RelativePath.Contains("://", StringComparison.OrdinalIgnoreCase) ||
            operation.RelativePath.Contains("%2f", StringComparison.OrdinalIgnoreCase) ||
            operation.RelativePath.Contains("%5c", StringComparison.OrdinalIgnoreCase) ||
            operation.Query is null || operation.Query.Count > 128 ||
            operation.Query.Any(query => !SafeQueryName.IsMatch(query.Key) ||
                IsCredentialQueryName(query.Key) || query.Value?.Length > 4096 ||
                query.Value is not null && IsCredential(query.Value, credentials)))
        {
            throw new GitProviderException("api_operation_invalid",
                "Use a safe provider-relative API request.");
        }
        // The request body is scanned the same way as responses. Any string that contains a stored
        // credential fails the operation.
        if (operation.Body is { } body && ContainsCredential(body, credentials))
            throw new GitProviderException("api_operation_sensitive",
                "API request data cannot contain a stored provider credential.");
        return operation with { Method = method };
    }

    private void ValidateConnection(GitProviderConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The connection must belong to this provider id and carry a host-owned account id and a
        // stored instance.
        if (!string.Equals(connection.ProviderId, descriptor.Id, StringComparison.Ordinal))
            throw new GitProviderException("provider_mismatch",
                "The selected account belongs to a different Git provider.");
        if (string.IsNullOrWhiteSpace(connection.IntegrationAccountId))
            throw new GitProviderException("account_binding_missing",
                "The selected provider account has no host-owned account binding.");
        if (connection.Instance is null)
            throw new GitProviderException("provider_instance_invalid",
                "The selected account has no validated provider instance.");
        // Re-normalizing the stored URL applies the current HTTPS, custom-URL and grant rules to
        // older connections, and confirms their stored base and API URIs still match.
        var normalized = NormalizeInstance(connection.Instance.InstanceUrl);
        if (!SameRoot(normalized.BaseUri, connection.Instance.BaseUri) ||
            !SameRoot(normalized.ApiBaseUri, connection.Instance.ApiBaseUri))
        {
            throw new GitProviderException("provider_instance_mismatch",
                "The selected account instance is not valid for this provider.");
        }
        // Called only for its exception, so an undeclared auth method rejects the connection.
        AuthMethod(connection.AuthMethodId);
    }

    private GitProviderAuthMethodDescriptor AuthMethod(string id)
    {
        // Ids are matched ordinally. A duplicate id among the declared methods makes
        // SingleOrDefault throw InvalidOperationException rather than return a match.
        var result = descriptor.AuthMethods.SingleOrDefault(method => string.Equals(method.Id, id, StringComparison.Ordinal));
        return result ?? throw new GitProviderException("auth_method_unsupported",
            "The selected account uses an undeclared provider authorization method.");
    }

    /// <summary>
    /// Example: extension "pkg" with provider id "pkg/git" yields "git". An id without the "pkg/"
    /// prefix throws.
    /// </summary>
    private string LocalContributionId =>
        descriptor.Id.StartsWith(descriptor.ExtensionId + "/", StringComparison.Ordinal)
            ? descriptor.Id[(descriptor.ExtensionId.Length + 1)..]
            : throw new GitProviderException("provider_identity_invalid",
                "The installed provider identity is invalid.");

    /// <summary>
    /// A null or relative default fails TryCreate and becomes provider_instance_default_missing.
    /// </summary>
    private static Uri ParseRequiredDefault(string? value) => Uri.TryCreate(value,
        UriKind.Absolute, out var uri)
        ? uri
        : throw new GitProviderException("provider_instance_default_missing",
            "This provider has no default instance URL.");

    private static bool SameRoot(Uri left, Uri right) =>
        SameOrigin(left, right) &&
        string.Equals(left.AbsolutePath.TrimEnd('/'), right.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal);

    /// <summary>
    /// Hosts are compared in IdnHost form and ignoring case. Ports are compared after default-port
    /// resolution, so an explicit 443 equals none.
    /// </summary>
    private static bool SameOrigin(Uri left, Uri right) => string.Equals(left.Scheme, right.Scheme,
        StringComparison.OrdinalIgnoreCase) && string.Equals(left.IdnHost, right.IdnHost,
        StringComparison.OrdinalIgnoreCase) && left.Port == right.Port;

    /// <summary>
    /// Returns true only for a credential-free HTTPS URL on the root's origin whose path lies under
    /// the root's path and uses plain ASCII segments.
    /// </summary>
    private static bool IsWithinInstance(Uri root, string? rawUrl, bool requireRepositorySegments)
    {
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !SameOrigin(uri, root) ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath.Contains('\\') ||
            // Canonical provider URLs are not percent-encoded. Decoding here permits
            // %2e%2e traversal and encoded control characters to escape these checks.
            uri.AbsolutePath.Contains('%')) return false;
        // Trailing slashes are removed on both sides, so a root of "/" becomes "" and the prefix
        // test below becomes "/".
        var rootPath = root.AbsolutePath.TrimEnd('/');
        var path = uri.AbsolutePath.TrimEnd('/');
        // The added "/" stops sibling prefixes. With root "/gl", the path "/glx/team/app" fails
        // while "/gl/team/app" passes.
        if (!path.StartsWith(rootPath.Length == 0 ? "/" : rootPath + "/", StringComparison.Ordinal))
            return false;
        // Drops the root prefix and its slash, so "/gl/team/app" under "/gl" leaves "team/app".
        var remainder = path[(rootPath.Length == 0 ? 1 : rootPath.Length + 1)..];
        var segments = remainder.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Segments may hold only ASCII letters, digits, '-', '.' and '_', and may not be "." or
        // "..". Empty segments from doubled slashes were removed by the split.
        if (segments.Any(segment => segment is "." or ".." || segment.Any(char.IsControl) ||
            segment.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '.' and not '_')))
            return false;
        // Repository URLs need at least owner and name, so "team/app" passes and "app" alone
        // fails.
        return !requireRepositorySegments || segments.Length >= 2;
    }

    /// <summary>
    /// Rebuilds a repository URL on the root's host and port with a ".git" suffix. Callers run
    /// IsWithinInstance first, so the path has already been checked.
    /// </summary>
    private static string CanonicalRepositoryUrl(Uri root, string? rawUrl)
    {
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri))
            throw new GitProviderException("repository_url_invalid",
                "Use a credential-free HTTPS repository URL.");
        var path = uri.AbsolutePath.TrimEnd('/');
        // The suffix test ignores case, so "/team/app.GIT" is kept as is, while "/team/app/"
        // becomes "/team/app.git".
        if (!path.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) path += ".git";
        return new UriBuilder(Uri.UriSchemeHttps, root.IdnHost,
            root.IsDefaultPort ? -1 : root.Port, path).Uri.AbsoluteUri;
    }

    private static bool TryReadString(JsonElement value, string property, int maximum, out string result)
    {
        // The output is "" on failure. The final assignment in the expression sets it only after
        // every check has passed.
        result = "";
        return value.TryGetProperty(property, out var element) &&
            element.ValueKind == JsonValueKind.String &&
            element.GetString() is { Length: > 0 } text && text.Length <= maximum &&
            !text.Any(char.IsControl) &&
            (result = text) is { Length: > 0 };
    }

    private static bool TryReadOptionalString(JsonElement value, string property, int maximum, out string? result)
    {
        result = null;
        // An absent or null property counts as success with a null result, which is how optional
        // fields stay optional.
        if (!value.TryGetProperty(property, out var element) || element.ValueKind == JsonValueKind.Null) return true;
        if (element.ValueKind != JsonValueKind.String || element.GetString() is not { } text ||
            text.Length > maximum || text.Any(char.IsControl)) return false;
        result = text;
        return true;
    }

    private static bool TryReadBoolean(JsonElement value, string property, out bool result)
    {
        result = false;
        // Only real JSON booleans are accepted. Strings such as "true" and numbers fail.
        if (!value.TryGetProperty(property, out var element) ||
            element.ValueKind is not JsonValueKind.True and not JsonValueKind.False) return false;
        result = element.GetBoolean();
        return true;
    }

    /// <summary>
    /// Substring tests ignoring case, so "access_token", "Client_Secret" and "Authorization" are
    /// all refused as query names.
    /// </summary>
    private static bool IsCredentialQueryName(string name) => name.Contains("token", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("password", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("authorization", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks strings, arrays and object values recursively. Property names and non-string scalars
    /// are never compared with secrets.
    /// </summary>
    private static bool ContainsCredential(JsonElement element, GitProviderCredentialProfile credentials)
    {
        if (element.ValueKind == JsonValueKind.String)
            return IsCredential(element.GetString() ?? "", credentials);
        if (element.ValueKind == JsonValueKind.Array)
            return element.EnumerateArray().Any(value => ContainsCredential(value, credentials));
        return element.ValueKind == JsonValueKind.Object &&
            element.EnumerateObject().Any(property => ContainsCredential(property.Value, credentials));
    }
    private static bool ContainsCredential(JsonElement? element, GitProviderCredentialProfile credentials) =>
        element is { } value && ContainsCredential(value, credentials);

    /// <summary>
    /// A match is any ordinal substring occurrence of a non-empty stored value. A body that embeds
    /// a token inside a longer string is therefore still caught.
    /// </summary>
    private static bool IsCredential(string value, GitProviderCredentialProfile credentials) =>
        credentials.CredentialValues.Values.Any(secret => secret.Length > 0 &&
            value.Contains(secret, StringComparison.Ordinal)) ||
        credentials.AccessToken is { Length: > 0 } access &&
        value.Contains(access, StringComparison.Ordinal) ||
        credentials.RefreshToken is { Length: > 0 } refresh &&
        value.Contains(refresh, StringComparison.Ordinal);

    private static GitProviderException InvalidProviderResponse(string operation) =>
        new("provider_response_invalid",
            $"The installed provider returned an invalid {operation} response.");

    /// <summary>
    /// Computes the descriptor callers see: repositories.clone stays only if a usable Git
    /// credential pair exists, and mcp only if every MCP binding has a granted endpoint.
    /// </summary>
    private static GitProviderDescriptor ProjectRunnableDescriptor(GitProviderDescriptor source,
        IReadOnlySet<string> allowedHttpHosts, bool httpClientGrantAccepted)
    {
        // Capabilities are plugin promises. They are projected against host
        // authority before the provider reaches clone, API, or MCP consumers,
        // so a manifest cannot advertise unavailable behavior or mask a defect.
        var supportsHttpsCredentialPair = source.AuthMethods.All(method =>
        {
            // For each auth method, a username binding and a password binding must both exist. If
            // the password is a declared field, it must be marked Secret.
            var credentials = method.CredentialBindings.ToHashSet(StringComparer.Ordinal);
            var user = credentials.Contains("gitUsername") ? "gitUsername" :
                credentials.Contains("username") ? "username" : null;
            var password = credentials.Contains("gitPassword") ? "gitPassword" :
                credentials.Contains("password") ? "password" : null;
            // Undeclared password bindings are accepted, because BuildMaterial already treats
            // undeclared bindings as secret. With no auth methods at all, All returns true.
            return user is not null && password is not null &&
                (!method.CredentialFields.Any(field => field.Id == password) ||
                 method.CredentialFields.Single(field => field.Id == password).Secret);
        });
        // Capability names are compared after removing a "git." prefix, so "git.mcp" and "mcp"
        // both count.
        var hasMcpCapability = source.SupportedCapabilities.Any(capability =>
            NormalizeCapability(capability) == "mcp");
        // A single binding that lacks a granted endpoint removes the whole MCP capability. An
        // empty binding list removes it as well.
        var hasTrustedMcpEndpoint = hasMcpCapability && httpClientGrantAccepted &&
            source.Mcp is not null && source.Mcp.ResourceBindings.Count > 0 &&
            source.Mcp.ResourceBindings.All(binding =>
                HasDeclaredMcpEndpoint(binding, source, allowedHttpHosts, httpClientGrantAccepted));
        var capabilities = source.SupportedCapabilities.Where(capability =>
        {
            var normalized = NormalizeCapability(capability);
            // Clone is dropped when any auth method lacks a secret-safe pair, because
            // GetTransportCredential could then fail for that method's accounts.
            if (normalized is "repositories.clone" && !supportsHttpsCredentialPair) return false;
            return normalized is not "mcp" || hasTrustedMcpEndpoint;
        }).ToArray();
        // The MCP section is nulled together with the capability, so ResolveMcp finds no bindings
        // to resolve on this projected copy.
        return source with
        {
            SupportedCapabilities = capabilities,
            Mcp = hasTrustedMcpEndpoint ? source.Mcp : null,
        };
    }

    private void DemandAnyCapability(params string[] capabilityNames)
    {
        // Passes when any declared capability, after stripping "git.", equals one of the given
        // names.
        if (!descriptor.SupportedCapabilities.Any(value =>
                capabilityNames.Contains(NormalizeCapability(value), StringComparer.Ordinal)))
        {
            throw new GitProviderException("provider_capability_unsupported",
                "The installed provider does not declare the capability required for this operation.");
        }
    }

    private void DemandApiCapability(GitProviderApiOperation operation)
    {
        // HEAD counts as a read. Every other accepted verb counts as a write.
        var read = operation.Method is "GET" or "HEAD";
        var path = operation.RelativePath.ToLowerInvariant();
        // Routing uses substrings of the lower-cased path. Example: GET "repos/o/r/pulls" needs
        // pullRequests.read or merge-requests, while POST to the same path needs
        // pullRequests.write or merge-requests.
        if (path.Contains("pull", StringComparison.Ordinal) ||
            path.Contains("merge_request", StringComparison.Ordinal) ||
            path.Contains("merge-request", StringComparison.Ordinal))
        {
            var required = read ? "pullRequests.read" : "pullRequests.write";
            if (HasCapability(required) || HasCapability("merge-requests")) return;
        }
        else if (path.Contains("pipeline", StringComparison.Ordinal) ||
                 path.Contains("/jobs", StringComparison.Ordinal) ||
                 path.Contains("actions/", StringComparison.Ordinal) ||
                 path.Contains("workflow/runs", StringComparison.Ordinal))
        {
            // CI paths are allowed only for reads, with ci.read or ci. Any write to a CI-looking
            // path falls through to the throw.
            if (read && (HasCapability("ci.read") || HasCapability("ci"))) return;
        }
        else if (HasCapability(read ? "api.read" : "api.write")) return;
        // This is reached when the matching path branch found no suitable capability. The generic
        // api.read or api.write check applies only to paths that are neither pull-request nor CI
        // paths.
        throw new GitProviderException("provider_capability_unsupported",
            "The installed provider did not declare the capability required for this API operation.");
    }

    private bool HasCapability(string expected) =>
        descriptor.SupportedCapabilities.Any(value => NormalizeCapability(value) == expected);

    /// <summary>
    /// Only a leading "git." is removed, so "git.api.read" becomes "api.read". Matching stays
    /// case-sensitive.
    /// </summary>
    private static string NormalizeCapability(string value) =>
        value.StartsWith("git.", StringComparison.Ordinal) ? value[4..] : value;

    private static bool HasDeclaredMcpEndpoint(GitProviderMcpResourceBindingDescriptor binding,
        GitProviderDescriptor provider, IReadOnlySet<string> allowedHttpHosts, bool httpClientGrantAccepted)
    {
        // The guest can name a resource, but only a host-owned integration
        // account may decide whether a credential is attached or where cleartext
        // crosses the network. Never accept either value from guest input.
        if (!httpClientGrantAccepted || string.IsNullOrWhiteSpace(binding.HeaderName) ||
            string.IsNullOrWhiteSpace(binding.CredentialBinding) ||
            binding.CredentialBinding is not null &&
            !provider.AuthMethods.Any(method => method.CredentialBindings.Contains(
                binding.CredentialBinding, StringComparer.Ordinal)))
            return false;
        // An absolute URL must be HTTPS, free of credentials, query and fragment, and on a granted
        // host.
        if (!string.IsNullOrEmpty(binding.Url))
            return IsTrustedHttpsUrl(binding.Url, allowedHttpHosts);
        // A relative path resolves against the default instance, so that default host must be
        // granted.
        if (binding.RelativePath is not null &&
            Uri.TryCreate(provider.Instance?.DefaultUrl, UriKind.Absolute, out var declaredRoot))
        {
            return IsHostDeclared(allowedHttpHosts, declaredRoot.IdnHost);
        }
        // With no parsable default, a relative path is allowed only when custom instances are
        // permitted and some host is granted. NormalizeInstance then checks each actual instance
        // host.
        return binding.RelativePath is not null && allowedHttpHosts.Count > 0 &&
            provider.Instance?.AllowCustomUrl == true;
    }

    /// <summary>
    /// Path contents are not inspected here. Only scheme, user info, query, fragment and host
    /// decide trust.
    /// </summary>
    private static bool IsTrustedHttpsUrl(string value, IReadOnlySet<string> allowedHttpHosts) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo) &&
        string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) &&
        IsHostDeclared(allowedHttpHosts, uri.IdnHost);

    /// <summary>
    /// A linear scan with a case-insensitive comparison, so host matching does not depend on the
    /// comparer of the supplied set.
    /// </summary>
    private static bool IsHostDeclared(IReadOnlySet<string> allowedHttpHosts, string host) =>
        allowedHttpHosts.Any(candidate => string.Equals(candidate, host, StringComparison.OrdinalIgnoreCase));
}
