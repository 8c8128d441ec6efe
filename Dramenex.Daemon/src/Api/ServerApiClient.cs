/*
 * Wraps the daemon's HTTP calls to the server. Each public method builds its URL by appending a
 * fixed path to the configured server URL. It then serializes a JSON body with one shared options
 * instance, attaches credentials through request extension helpers, sends through the injected
 * HttpClient and decodes the reply. Most calls throw on a non-success status and on a null
 * deserialized body. The token probe and run reconciliation instead absorb failures: the probe
 * rethrows only cancellation and otherwise returns true, while reconciliation logs a warning. The
 * execution-environment calls share one private helper that returns a cloned JsonElement and puts
 * the response text into its exception message.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Auth;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Api;

/// <summary>
/// Holds no mutable state of its own; the options are read through Value on every URL resolution
/// rather than copied into a field, so all calls resolve against whatever EffectiveServerUrl
/// currently returns.
/// </summary>
public sealed class ServerApiClient
{
    private readonly HttpClient _http;
    private readonly IOptions<DramenexOptions> _options;
    private readonly ILogger<ServerApiClient> _logger;

    // Marks the token-acceptance probe request so it can be told apart from ordinary calls.
    internal static readonly HttpRequestOptionsKey<bool> AuthProbeOption = new("dramenex-auth-probe");

    /// <summary>
    /// Shared by every request body and typed response here: property names are camelCase in both
    /// directions, and null properties are left out when writing, so a null projectId or
    /// workspaceId in a tool invocation is omitted rather than sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions AuthJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public ServerApiClient(HttpClient http, IOptions<DramenexOptions> options, ILogger<ServerApiClient> logger)
    {
        _http = http;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Refreshes an Auth V3 session via POST /v3/auth/native/refresh, signing the refresh proof
    /// locally with the given seed. Returns the rotated access and refresh tokens.
    /// </summary>
    public async Task<AuthV3RefreshTokens> RefreshAuthV3SessionAsync(
        string refreshToken,
        byte[] dpopSigningSeed,
        CancellationToken ct = default)
    {
        // A null, empty or whitespace token is rejected before any request is built; the token is
        // trimmed before sending, so surrounding whitespace never reaches the server.
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);

        var request = new HttpRequestMessage(HttpMethod.Post, ResolveUrl("/v3/auth/native/refresh"))
        {
            Content = JsonContent.Create(new DeviceRefreshRequest(refreshToken.Trim()), options: AuthJson),
        };
        // The try starts before the proof is attached, so the request and its JSON content are
        // disposed in the finally block even when AddRefreshProof throws.
        try
        {
            request.AddRefreshProof(dpopSigningSeed);

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A JSON null body is turned into an InvalidOperationException instead of a null
            // result.
            var body = await response.Content.ReadFromJsonAsync<DeviceRefreshResponse>(AuthJson, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Auth V3 refresh returned an empty body.");
            // Both tokens must be non-blank; a reply carrying only a new access token is rejected
            // rather than handing the caller a half-rotated pair.
            if (string.IsNullOrWhiteSpace(body.AccessToken) || string.IsNullOrWhiteSpace(body.RefreshToken))
            {
                throw new InvalidOperationException("Auth V3 refresh returned incomplete credentials.");
            }
            return new AuthV3RefreshTokens(body.AccessToken, body.RefreshToken);
        }
        finally
        {
            request.Dispose();
        }
    }

    /// <summary>
    /// Returns false only when the server explicitly answers 401 or 403; any other status,
    /// including 404 or 500, counts as the token still being accepted.
    /// </summary>
    public async Task<bool> TokenStillAcceptedAsync(Credentials credentials, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        try
        {
            var url = ResolveUrl("/v3/auth/principal");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Tags the request with AuthProbeOption so handlers in the client pipeline can tell
            // the probe apart from ordinary calls.
            request.Options.Set(AuthProbeOption, true);
            request.AddDramenexAuthorization(credentials);
            // ResponseHeadersRead lets the call complete as soon as headers arrive; only the
            // status code is inspected and the body is never read.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            return response.StatusCode is not (System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that a cancelled probe is not reported as an accepted
            // token by the catch-all below.
            throw;
        }
        catch (Exception ex)
        {
            // Server unreachable: keep the token.
            _logger.LogDebug(ex, "Token probe failed to reach the server; keeping the stored token.");
            return true;
        }
    }

    /// <summary>
    /// Claims the current provider credential lease from the server and returns the lease
    /// with its delivery envelope.
    /// </summary>
    public async Task<ClaimedProviderCredentialLeaseDto> ClaimProviderCredentialLeaseAsync(
        Credentials credentials,
        string leaseToken,
        string executionGrantToken,
        long writerFencingToken,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        // Neither token string is checked here; because AuthJson omits nulls, a null leaseToken or
        // executionGrantToken is dropped from the body, while writerFencingToken is a long and is
        // always sent, even as 0.
        var url = ResolveUrl("/v3/provider-credential-leases/claim");
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new
            {
                leaseToken,
                executionGrantToken,
                writerFencingToken,
            }, options: AuthJson),
        };
        request.AddDramenexAuthorization(credentials);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A non-2xx status throws before this read; a JSON null body throws here, so callers never
        // receive a null lease.
        return await response.Content.ReadFromJsonAsync<ClaimedProviderCredentialLeaseDto>(AuthJson, cancellationToken: ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Provider lease claim returned an empty body.");
    }

    /// <summary>
    /// Renews a claimed provider credential lease and returns the renewed lease.
    /// </summary>
    public async Task<ClaimedProviderCredentialLeaseDto> RenewProviderCredentialLeaseAsync(
        Credentials credentials,
        string leaseId,
        string executionGrantToken,
        long writerFencingToken,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        // Only leaseId is validated; the grant token and fencing token go to the server as given.
        ArgumentException.ThrowIfNullOrWhiteSpace(leaseId);
        var url = ResolveUrl("/v3/provider-credential-leases/renew");
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new
            {
                leaseId,
                executionGrantToken,
                writerFencingToken,
            }, options: AuthJson),
        };
        request.AddDramenexAuthorization(credentials);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ClaimedProviderCredentialLeaseDto>(AuthJson, cancellationToken: ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Provider lease renewal returned an empty body.");
    }

    /// <summary>
    /// Renews both the read and the execution grant of a Project Intelligence session in one call.
    /// </summary>
    public async Task<RenewProjectIntelligenceGrantPairDto> RenewProjectIntelligenceGrantPairAsync(
        Credentials credentials,
        string sessionId,
        string readGrantToken,
        string executionGrantToken,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(readGrantToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(executionGrantToken);
        // The session id is escaped into a single path segment, so "a/b" becomes "a%2Fb" and
        // cannot change the route.
        var url = ResolveUrl($"/v1/sessions/{Uri.EscapeDataString(sessionId)}/project-intelligence/renew-grants");
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new
            {
                readGrantToken,
                executionGrantToken,
            }, options: AuthJson),
        };
        request.AddDramenexAuthorization(credentials);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<RenewProjectIntelligenceGrantPairDto>(AuthJson, cancellationToken: ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Project Intelligence grant renewal returned an empty body.");
    }

    /// <summary>
    /// Validates an execution grant for the given operation and returns the server's view of it.
    /// </summary>
    public async Task<ValidatedExecutionGrantDto> ValidateExecutionGrantAsync(
        Credentials credentials,
        string executionGrantToken,
        string operation,
        long writerFencingToken,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(executionGrantToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        // Both the grant token and the operation must be non-blank; the fencing token is sent
        // alongside so the server can judge the grant for this writer.
        var url = ResolveUrl("/v3/execution-grants/validate");
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new
            {
                executionGrantToken,
                operation,
                writerFencingToken,
            }, options: AuthJson),
        };
        request.AddDramenexAuthorization(credentials);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ValidatedExecutionGrantDto>(AuthJson, cancellationToken: ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Execution grant validation returned an empty body.");
    }

    /// <summary>
    /// Lists this machine's execution environments. The machine credential carries the daemon
    /// scope, so the machine routes under /v1/execution-environments/daemon/tooling serve it.
    /// </summary>
    public Task<System.Text.Json.JsonElement> ListExecutionEnvironmentsAsync(
        Credentials credentials,
        CancellationToken ct = default) =>
        SendExecutionEnvironmentRequestAsync(credentials, HttpMethod.Get, "/v1/execution-environments/daemon/tooling", body: null, ct);

    /// <summary>
    /// Publishes a daemon execution worker's report for the given target. The target id must be
    /// canonical and the server origin well-formed; a redirect response is rejected.
    /// </summary>
    public async Task PublishExecutionWorkerReportAsync(
        Credentials credentials,
        string targetId,
        ExecutionWorkerReport report,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetId);
        // The value returned by RequireValid, not the caller's report, is what gets serialized
        // below.
        var normalizedReport = ExecutionWorkerReport.RequireValid(report);
        // A target id is accepted only if it has at most 128 characters, no leading or trailing
        // whitespace and no control characters; " abc" fails because Trim yields "abc", which
        // differs from the input.
        const int MaxTargetIdLength = 128;
        if (targetId.Length > MaxTargetIdLength ||
            !string.Equals(targetId, targetId.Trim(), StringComparison.Ordinal) ||
            targetId.Any(char.IsControl))
        {
            throw new ArgumentException("worker_report_target_invalid", nameof(targetId));
        }

        // Accepted ids are used as given; the only transformation is the URL escaping applied
        // below.
        var normalizedTargetId = targetId;
        // The configured server URL must parse as an absolute http or https URI with a host and no
        // user info, query or fragment; a query would otherwise end up ahead of the appended path.
        if (!Uri.TryCreate(_options.Value.EffectiveServerUrl, UriKind.Absolute, out var serverOrigin) ||
            serverOrigin.Scheme is not ("http" or "https") ||
            string.IsNullOrWhiteSpace(serverOrigin.Host) ||
            !string.IsNullOrEmpty(serverOrigin.UserInfo) ||
            !string.IsNullOrEmpty(serverOrigin.Query) ||
            !string.IsNullOrEmpty(serverOrigin.Fragment))
        {
            throw new InvalidOperationException("worker_report_server_origin_invalid");
        }
        // ResolveUrl builds the worker-report URL by string concatenation, so it is parsed again
        // and compared with the validated origin before any credentials are attached.
        var url = new Uri(ResolveUrl($"/v1/execution-environments/daemon/{Uri.EscapeDataString(normalizedTargetId)}/worker-report"), UriKind.Absolute);
        if (!SameOrigin(serverOrigin, url))
        {
            throw new InvalidOperationException("worker_report_server_origin_mismatch");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(normalizedReport, options: AuthJson),
        };
        request.AddDramenexAuthorization(credentials);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // Any 3xx response that reaches this point raises its own HttpRequestException carrying
        // the status code, with a message naming the redirect, instead of the generic
        // EnsureSuccessStatusCode error.
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            throw new HttpRequestException(
                "Worker report endpoint returned a redirect; authenticated report redirects are rejected.",
                inner: null,
                statusCode: response.StatusCode);
        }
        response.EnsureSuccessStatusCode();
    }

    // ---------------------------------------------------------------------
    // Extension tools.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Lists the installed extension tools exposed to the given session, optionally narrowed
    /// to a project and workspace.
    /// </summary>
    public async Task<IReadOnlyList<InstalledContributionToolDto>> ListInstalledContributionToolsAsync(
        Credentials credentials,
        string sessionId,
        string? projectId,
        string? workspaceId,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        // Null project and workspace ids leave their parameters out, but an empty string is still
        // sent; for example, sessionId "s 1", projectId null and workspaceId "w" give
        // "sessionId=s%201&workspaceId=w".
        var query =
            $"sessionId={Uri.EscapeDataString(sessionId)}" +
            (projectId is null ? "" : $"&projectId={Uri.EscapeDataString(projectId)}") +
            (workspaceId is null ? "" : $"&workspaceId={Uri.EscapeDataString(workspaceId)}");
        var url = ResolveUrl("/api/extensions/tools?" + query);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.AddDramenexAuthorization(credentials);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var list = await response.Content.ReadFromJsonAsync<InstalledContributionToolListDto>(AuthJson, cancellationToken: ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Extension tool inventory returned an empty body.");
        // Returns the list exactly as deserialized from the "tools" property.
        return list.Tools;
    }

    /// <summary>
    /// Invokes an installed tool with the given arguments, pinned to the tool's package digest,
    /// and returns the result element as the server sent it.
    /// </summary>
    public async Task<JsonElement> InvokeInstalledContributionToolAsync(
        Credentials credentials,
        InstalledContributionToolDto tool,
        JsonElement payload,
        string sessionId,
        string? projectId,
        string? workspaceId,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(tool);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        // The tool id is escaped into one path segment, and the body repeats the package and
        // contribution ids so the server can match the call to the listed tool.
        var url = ResolveUrl("/api/extensions/tools/" + Uri.EscapeDataString(tool.ToolId) + "/invoke");
        // expectedPackageDigest carries the digest from the listing, pinning the invocation to the
        // package version the caller saw.
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new
            {
                packageId = tool.PackageId,
                contributionId = tool.ContributionId,
                arguments = payload,
                sessionId,
                expectedPackageDigest = tool.PackageDigest,
                projectId,
                workspaceId,
            }, options: AuthJson),
        };
        request.AddDramenexAuthorization(credentials);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The response is parsed from a stream into a JsonDocument, which is disposed when the
        // method returns.
        using var body = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
        // Clone copies the root element out of the document, because the element would otherwise
        // refer to the document's buffers after disposal.
        return body.RootElement.Clone();
    }

    /// <summary>
    /// Creates a sandbox execution environment on the given machine, the one the credential's
    /// token names.
    /// </summary>
    public Task<JsonElement> CreateSandboxEnvironmentAsync(
        Credentials credentials,
        string machineId,
        string name,
        bool isDefault,
        CancellationToken ct = default) =>
        SendExecutionEnvironmentRequestAsync(
            credentials,
            HttpMethod.Post,
            "/v1/execution-environments/daemon/tooling",
            new { name, isDefault },
            ct);

    /// <summary>
    /// Applies an action to one execution environment.
    /// </summary>
    public Task<JsonElement> MutateExecutionEnvironmentAsync(
        Credentials credentials,
        string executionEnvironmentId,
        string action,
        bool force,
        CancellationToken ct = default) =>
        SendExecutionEnvironmentRequestAsync(
            credentials,
            HttpMethod.Post,
            "/v1/execution-environments/daemon/tooling/" + Uri.EscapeDataString(executionEnvironmentId) + "/" + Uri.EscapeDataString(action),
            new { force },
            ct);

    private async Task<JsonElement> SendExecutionEnvironmentRequestAsync(
        Credentials credentials,
        HttpMethod method,
        string path,
        object? body,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        using var request = new HttpRequestMessage(method, ResolveUrl(path));
        // A null body, as used by the listing call, sends the request with no content.
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: AuthJson);
        }
        request.AddDramenexAuthorization(credentials);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read as text before the status check so that it can be used either as the
        // error message or as the JSON to parse.
        var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Falls back to the reason phrase when the body is blank; for example, a 409 with an
            // empty body yields "Server returned HTTP 409: Conflict".
            var message = string.IsNullOrWhiteSpace(responseBody) ? response.ReasonPhrase : responseBody;
            throw new HttpRequestException(
                $"Server returned HTTP {(int)response.StatusCode}: {message}",
                inner: null,
                statusCode: response.StatusCode);
        }
        // A success reply whose body is empty or not JSON makes Parse throw a JsonException.
        using var document = JsonDocument.Parse(responseBody);
        // The element is cloned because the parsed document is disposed when the method returns.
        return document.RootElement.Clone();
    }

    // -----------------------------------------------------------------------
    // Workflow-run reconciliation
    // -----------------------------------------------------------------------

    /// <summary>
    /// Posts the workflow run ids the daemon has on record so the server can reconcile them.
    /// </summary>
    public async Task ReconcileWorkflowRunsAsync(Credentials credentials, IReadOnlyList<string> runIds, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        // A null or empty list returns without contacting the server.
        if (runIds is null || runIds.Count == 0)
        {
            return;
        }

        var url = ResolveUrl("/v1/workflow-runs/reconcile");
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new { runIds }, options: AuthJson),
        };
        // Authorization is attached outside the try, so an exception from it reaches the caller;
        // only sending and the status check are guarded.
        request.AddDramenexAuthorization(credentials);
        try
        {
            // The catch below takes every exception, cancellation included, so this method
            // completes normally on every failure of the POST.
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            _logger.LogDebug("Posted {Count} run id(s) to workflow-runs/reconcile.", runIds.Count);
        }
        catch (Exception ex)
        {
            // Reconciliation is best effort; a failed POST must not fault the caller.
            _logger.LogWarning(ex, "workflow-runs/reconcile POST failed; runs will rely on lease-check at next poll.");
        }
    }

    private string ResolveUrl(string path) => _options.Value.EffectiveServerUrl.TrimEnd('/') + path;

    private static bool SameOrigin(Uri left, Uri right) =>
        string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.IdnHost, right.IdnHost, StringComparison.OrdinalIgnoreCase) &&
        left.Port == right.Port;
}

/// <summary>
/// Envelope for the tool inventory reply; the explicit "tools" name pins the JSON property
/// independently of the naming policy in AuthJson.
/// </summary>
public sealed record InstalledContributionToolListDto(
    [property: JsonPropertyName("tools")] IReadOnlyList<InstalledContributionToolDto> Tools);
