/*
 * Forwards anonymous Git smart-HTTP fetches to one authorized upstream repository and pins them to
 * one commit. An ExecutionSourceHttpGatewayAuthorization is built first, and its constructor
 * rejects any repository URL, commit or credential that is not in one exact canonical form. The
 * gateway is built from validated options and passes that authorization, an endpoint and a body to
 * SendAsync. For upload-pack, SendAsync checks the request's want lines against the authorized
 * commit before sending. For both endpoints it accepts only a 200 reply with the expected Git
 * media type and a body within the size limit, and failures surface as
 * ExecutionSourceHttpGatewayException with a short code.
 */
using System.Text.RegularExpressions;

namespace Dramenex.Code.Server;

/// <summary>
/// Carries a short machine-readable code, which is also the exception message. After the upstream
/// has answered, it also holds the HTTP status; SendAsync passes 200 when the status was fine but
/// the content type or size was not.
/// </summary>
public sealed class ExecutionSourceHttpGatewayException : InvalidOperationException
{
    public ExecutionSourceHttpGatewayException(string code, int? upstreamStatusCode = null) : base(code)
    {
        Code = code;
        UpstreamStatusCode = upstreamStatusCode;
    }
    public string Code { get; }
    public int? UpstreamStatusCode { get; }
}

public sealed class ExecutionSourceHttpGatewayOptions
{
    /// <summary>
    /// Hard ceiling of 32 MiB (33,554,432 bytes) that Validate applies to both body limits; the
    /// response limit defaults to it and the request limit to 1 MiB.
    /// </summary>
    public const int AbsoluteMaxBodyBytes = 32 * 1024 * 1024;
    public int MaxRequestBytes { get; init; } = 1 * 1024 * 1024;
    public int MaxResponseBytes { get; init; } = AbsoluteMaxBodyBytes;
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The gateway constructor calls this, so a bad option fails at construction: each body limit
    /// must lie in 1 to 32 MiB, the request timeout in (0, 10 min] and the connect timeout in (0, 2
    /// min].
    /// </summary>
    internal void Validate()
    {
        if (MaxRequestBytes < 1 || MaxRequestBytes > AbsoluteMaxBodyBytes) throw new ArgumentOutOfRangeException(nameof(MaxRequestBytes));
        if (MaxResponseBytes < 1 || MaxResponseBytes > AbsoluteMaxBodyBytes) throw new ArgumentOutOfRangeException(nameof(MaxResponseBytes));
        if (RequestTimeout <= TimeSpan.Zero || RequestTimeout > TimeSpan.FromMinutes(10)) throw new ArgumentOutOfRangeException(nameof(RequestTimeout));
        if (ConnectTimeout <= TimeSpan.Zero || ConnectTimeout > TimeSpan.FromMinutes(2)) throw new ArgumentOutOfRangeException(nameof(ConnectTimeout));
    }
}

/// <summary>
/// Immutable grant naming the single repository and commit a gateway call may reach, plus an
/// optional Authorization header value sent upstream; the constructor does all validation, so every
/// instance holds inputs that passed these checks.
/// </summary>
public sealed class ExecutionSourceHttpGatewayAuthorization
{
    private const int MaxRepositoryUriLength = 2_048;
    private const int MaxHttpAuthorizationLength = 8_192;
    /// <summary>
    /// Exactly 40 lowercase hex digits; \A and \z anchor the whole string, so a trailing newline or
    /// uppercase hex does not match.
    /// </summary>
    private static readonly Regex CommitShape = new("\\A[0-9a-f]{40}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// One or more segments, each a slash followed by unreserved characters or uppercase percent
    /// escapes; an empty segment fails, so "/" alone or a trailing slash is rejected while
    /// "/org/repo.git" matches.
    /// </summary>
    private static readonly Regex PathShape = new("\\A(?:/(?:[A-Za-z0-9._~+-]|%[0-9A-F]{2})+)+\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Basic or Bearer, one space, then token characters with optional trailing '=' padding; other
    /// schemes or extra whitespace do not match.
    /// </summary>
    private static readonly Regex HttpAuthorizationShape = new("\\A(?:Basic|Bearer) [A-Za-z0-9._~+/-]+=*\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Top-level labels that IsCanonicalDnsHost refuses, compared case-sensitively against hosts
    /// that must already be lowercase.
    /// </summary>
    private static readonly HashSet<string> ReservedTopLevelDomains = new(StringComparer.Ordinal)
    {
        "localhost", "local", "localdomain", "internal", "lan", "intranet", "corp", "home", "arpa", "onion", "invalid", "test", "example"
    };

    public ExecutionSourceHttpGatewayAuthorization(Uri repositoryUri, string authorizedCommitSha, string? httpAuthorization = null)
    {
        RepositoryUri = ValidateRepositoryUri(repositoryUri);
        if (authorizedCommitSha == null || !CommitShape.IsMatch(authorizedCommitSha)) throw new ExecutionSourceHttpGatewayException("commit_invalid");
        AuthorizedCommitSha = authorizedCommitSha;
        if (httpAuthorization is not null && (httpAuthorization.Length > MaxHttpAuthorizationLength || !HttpAuthorizationShape.IsMatch(httpAuthorization))) throw new ExecutionSourceHttpGatewayException("http_authorization_invalid");
        HttpAuthorization = httpAuthorization;
    }
    public Uri RepositoryUri { get; }
    public string AuthorizedCommitSha { get; }
    /// <summary>
    /// ToString prints only whether this is set, never its value.
    /// </summary>
    internal string? HttpAuthorization { get; }
    internal string RepositoryBaseUrl => RepositoryUri.AbsoluteUri;
    public override string ToString() => $"ExecutionSourceHttpGatewayAuthorization(Repository={RepositoryUri.AbsoluteUri}, Commit={AuthorizedCommitSha}, " +
        $"HttpAuthorization={(HttpAuthorization is null ? "none" : "[redacted]")})";
    /// <summary>
    /// Checks run in a fixed order and the first failure picks the code: raw text and scheme, then
    /// host, then port, then canonical form, then path shape and the shared public-repository
    /// policy. The '@', '?', '#' and '\\' test runs on OriginalString, in addition to the parsed
    /// UserInfo, Query and Fragment checks.
    /// </summary>
    private static Uri ValidateRepositoryUri(Uri uri)
    {
        if (uri is null || !uri.IsAbsoluteUri) throw new ExecutionSourceHttpGatewayException("repository_uri_invalid");
        string raw = uri.OriginalString;
        if (raw.Length > MaxRepositoryUriLength || raw.IndexOfAny(['?', '#', '\\', '@']) >= 0 || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0) throw new ExecutionSourceHttpGatewayException("repository_uri_invalid");
        if (uri.HostNameType != UriHostNameType.Dns || !IsCanonicalDnsHost(uri.Host)) throw new ExecutionSourceHttpGatewayException("repository_host_invalid");
        if (uri.Port != 443) throw new ExecutionSourceHttpGatewayException("repository_port_invalid");
        if (!string.Equals(raw, uri.AbsoluteUri, StringComparison.Ordinal)) throw new ExecutionSourceHttpGatewayException("repository_uri_not_canonical");
        if (!PathShape.IsMatch(uri.AbsolutePath) || !Dramenex.Contracts.Execution.ExecutionSourcePolicy.IsPublicRepositoryUrl(raw)) throw new ExecutionSourceHttpGatewayException("repository_uri_invalid");
        return uri;
    }
    /// <summary>
    /// A host passes only when it is 4 to 253 characters long and has at least two dot-separated
    /// labels. Each label must be 1 to 63 lowercase letters, digits or inner hyphens, and the last
    /// label must be neither all digits nor reserved. "a.io" passes; "git.internal" fails on its
    /// reserved label and "host.org." fails on its empty last label.
    /// </summary>
    private static bool IsCanonicalDnsHost(string host)
    {
        if (host.Length is < 4 or > 253) return false;
        string[] labels = host.Split('.');
        if (labels.Length < 2) return false;
        foreach (string label in labels)
        {
            if (label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-') return false;
            foreach (char c in label) if (!char.IsAsciiLetterLower(c) && !char.IsAsciiDigit(c) && c != '-') return false;
        }
        string top = labels[^1];
        return !top.All(char.IsAsciiDigit) && !ReservedTopLevelDomains.Contains(top);
    }
}

/// <summary>
/// Buffered result of one successful upstream call; StatusCode is fixed at 200 because SendAsync
/// throws for any other status, and AdvertisesAuthorizedCommit is null for upload-pack replies.
/// </summary>
public sealed class ExecutionSourceHttpGatewayResponse
{
    internal ExecutionSourceHttpGatewayResponse(ExecutionSourceHttpGatewayEndpoint endpoint, Uri repositoryUri, string authorizedCommitSha, string contentType, ReadOnlyMemory<byte> body, bool? advertisesAuthorizedCommit)
    { Endpoint = endpoint; RepositoryUri = repositoryUri; AuthorizedCommitSha = authorizedCommitSha; ContentType = contentType; Body = body; AdvertisesAuthorizedCommit = advertisesAuthorizedCommit; }
    public ExecutionSourceHttpGatewayEndpoint Endpoint { get; }
    public Uri RepositoryUri { get; }
    public string AuthorizedCommitSha { get; }
    public int StatusCode => 200;
    public string ContentType { get; }
    public ReadOnlyMemory<byte> Body { get; }
    public bool? AdvertisesAuthorizedCommit { get; }
}

/// <summary>
/// The upstream Git transport behind the anonymous source gateway, bound to validated options: it
/// fetches the upload-pack ref advertisement and upload packs of the authorized repository, and lets
/// a pack request want only the authorized commit.
/// </summary>
public sealed class ExecutionSourceHttpGateway
{
    internal const string AdvertisementContentType = "application/x-git-upload-pack-advertisement";
    internal const string UploadPackRequestContentType = "application/x-git-upload-pack-request";
    internal const string UploadPackResultContentType = "application/x-git-upload-pack-result";
    private readonly HttpClient _http;

    /// <summary>
    /// A supplied handler is used as given; the connect timeout and disabled redirects are set only
    /// on the default SocketsHttpHandler, while the request timeout applies either way.
    /// </summary>
    public ExecutionSourceHttpGateway(ExecutionSourceHttpGatewayOptions options, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        Options = options;
        _http = new HttpClient(handler ?? new SocketsHttpHandler { ConnectTimeout = options.ConnectTimeout, AllowAutoRedirect = false })
        {
            Timeout = options.RequestTimeout,
        };
    }

    public ExecutionSourceHttpGatewayOptions Options { get; }

    public async Task<ExecutionSourceHttpGatewayResponse> SendAsync(
        ExecutionSourceHttpGatewayAuthorization authorization,
        ExecutionSourceHttpGatewayEndpoint endpoint,
        ReadOnlyMemory<byte> requestBody,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        var baseUrl = authorization.RepositoryBaseUrl.TrimEnd('/');
        // For UploadPack the body is checked before any request is built and is then forwarded
        // byte for byte; InfoRefs ignores requestBody.
        using var request = endpoint switch
        {
            ExecutionSourceHttpGatewayEndpoint.InfoRefs => new HttpRequestMessage(HttpMethod.Get, baseUrl + "/info/refs?service=git-upload-pack"),
            ExecutionSourceHttpGatewayEndpoint.UploadPack => new HttpRequestMessage(HttpMethod.Post, baseUrl + "/git-upload-pack")
            {
                Content = new ByteArrayContent(CheckUploadPackRequest(requestBody, authorization.AuthorizedCommitSha).ToArray())
                {
                    Headers = { { "Content-Type", UploadPackRequestContentType } },
                },
            },
            _ => throw new ExecutionSourceHttpGatewayException("endpoint_invalid"),
        };
        // Asks upstream for Git protocol version 0, whose request layout is the want lines, then
        // flush, that CheckUploadPackRequest parses.
        request.Headers.TryAddWithoutValidation("Git-Protocol", "version=0");
        if (authorization.HttpAuthorization is not null)
            request.Headers.TryAddWithoutValidation("Authorization", authorization.HttpAuthorization);
        // ResponseHeadersRead returns once headers arrive, so status, type and declared length are
        // checked before any body is read.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // The default handler does not follow redirects, so a 3xx reply fails here with its own
        // status code.
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
            throw new ExecutionSourceHttpGatewayException("upstream_status", (int)response.StatusCode);
        var expectedType = endpoint == ExecutionSourceHttpGatewayEndpoint.InfoRefs ? AdvertisementContentType : UploadPackResultContentType;
        if (!string.Equals(response.Content.Headers.ContentType?.MediaType, expectedType, StringComparison.OrdinalIgnoreCase))
            throw new ExecutionSourceHttpGatewayException("upstream_content_type_invalid", 200);
        // A missing Content-Length makes this lifted comparison false, which leaves the limit to
        // the read loop.
        if (response.Content.Headers.ContentLength > Options.MaxResponseBytes)
            throw new ExecutionSourceHttpGatewayException("upstream_response_too_large", 200);
        // The body is read up to the limit, so an unsized reply cannot exceed it either.
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var body = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so the buffer never grows past MaxResponseBytes; with a
            // 1,000-byte limit, 900 buffered bytes plus a 200-byte read fails.
            if (body.Length + read > Options.MaxResponseBytes)
                throw new ExecutionSourceHttpGatewayException("upstream_response_too_large", 200);
            body.Write(buffer, 0, read);
        }
        var bytes = body.ToArray();
        // Found by an ordinal substring search for the authorized SHA anywhere in the
        // ASCII-decoded advertisement.
        bool? advertises = endpoint == ExecutionSourceHttpGatewayEndpoint.InfoRefs
            ? System.Text.Encoding.ASCII.GetString(bytes).Contains(authorization.AuthorizedCommitSha, StringComparison.Ordinal)
            : null;
        return new ExecutionSourceHttpGatewayResponse(endpoint, authorization.RepositoryUri, authorization.AuthorizedCommitSha, expectedType, bytes, advertises);
    }

    /// <summary>
    /// Reads the pkt-lines of an upload-pack request up to its first flush: every want must name
    /// the authorized commit, and at least one must.
    /// </summary>
    private ReadOnlyMemory<byte> CheckUploadPackRequest(ReadOnlyMemory<byte> body, string authorizedCommitSha)
    {
        // An empty body or one over MaxRequestBytes is refused before parsing.
        if (body.Length == 0 || body.Length > Options.MaxRequestBytes)
            throw new ExecutionSourceHttpGatewayException("upload_pack_request_invalid");
        var span = body.Span;
        var offset = 0;
        var wants = 0;
        while (true)
        {
            // Each pkt-line starts with four hex digits giving its total length, prefix included.
            // A non-hex prefix, or running out of data before a flush, rejects the request, so a
            // flush packet is required.
            if (offset + 4 > span.Length || !int.TryParse(System.Text.Encoding.ASCII.GetString(span.Slice(offset, 4)), System.Globalization.NumberStyles.HexNumber, null, out var length))
                throw new ExecutionSourceHttpGatewayException("upload_pack_request_invalid");
            // "0000" is the flush that ends the want section; anything after it, such as have
            // lines, is forwarded without being parsed.
            if (length == 0) break;
            // Lengths 1 to 3 cannot cover their own prefix and are refused, as is a line claiming
            // more bytes than remain.
            if (length < 4 || offset + length > span.Length)
                throw new ExecutionSourceHttpGatewayException("upload_pack_request_invalid");
            var line = System.Text.Encoding.ASCII.GetString(span.Slice(offset + 4, length - 4));
            // Lines that are not wants, such as shallow or deepen lines, pass through uncounted.
            if (line.StartsWith("want ", StringComparison.Ordinal))
            {
                // Only characters 5 to 44 are compared, so capabilities after the SHA are allowed.
                // For "0032want <40 hex>\n", 0x32 is 50 bytes: 4 of prefix, 5 for "want ", 40 for
                // the SHA and 1 newline. The match is ordinal, so an uppercase SHA is refused.
                if (line.Length < 45 || !string.Equals(line.Substring(5, 40), authorizedCommitSha, StringComparison.Ordinal))
                    throw new ExecutionSourceHttpGatewayException("want_not_authorized");
                wants++;
            }
            offset += length;
        }
        // A want section with no want line, such as a bare "0000", is refused as well.
        if (wants == 0) throw new ExecutionSourceHttpGatewayException("want_not_authorized");
        return body;
    }
}
