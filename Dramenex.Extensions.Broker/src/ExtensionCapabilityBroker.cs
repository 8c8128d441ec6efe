/*
 * Mediates each capability request an extension makes by checking the capability bundle's
 * declarations and grants, the registry of authoritative package digests and the caller's
 * execution identity before any effect happens. EvaluateCore routes the synchronous operations.
 * DispatchHttpStreamAsync runs outbound HTTP as long-lived handles stored in _httpStreams and
 * bound to the starting invocation. Activate, Unregister and Quarantine change the shared
 * _authoritative and _revoked maps; TicketStale and the HTTP and event paths consult those maps,
 * so lifecycle calls affect later requests for the same package. Nearly every outcome is written
 * to the audit sink through Finish, FinishHttp or AuditAllow, and denials carry string codes.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Extensions;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Mapping;
using Dramenex.Extensions.Abstractions.Events;
using Dramenex.Extensions.Abstractions.Filesystem;

namespace Dramenex.Extensions.Broker;

public sealed partial class ExtensionCapabilityBroker : IExtensionCapabilityBroker
{
    /// <summary>
    /// This is the upper limit on a decoded request body. TryParseHttpStart also uses it, plus
    /// 65,536 bytes, as the limit on the whole JSON start message.
    /// </summary>
    public const int MaxHttpRequestBodyBytes = 1_048_576;
    /// <summary>
    /// This is the upper limit for maxResponseBytes on a stream, applied even when the caller asks
    /// for more or the sandbox budget allows more.
    /// </summary>
    public const int MaxHttpStreamResponseBytes = 8_388_608;
    /// <summary>
    /// Each http.read returns at most this many bytes. For example, a requested 100000 is cut to
    /// 65536.
    /// </summary>
    public const int MaxHttpStreamChunkBytes = 65_536;
    /// <summary>
    /// This counts live streams whose Matches returns true for the same execution context, meaning
    /// the same account, package, digest, invocation, application, contribution and grant
    /// generation.
    /// </summary>
    public const int MaxHttpStreamsPerInvocation = 8;
    /// <summary>
    /// The start request and the replies use camelCase keys, for example "contractKind",
    /// "bodyBase64" and "bytesBase64".
    /// </summary>
    private static readonly JsonSerializerOptions HostProtocolOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private sealed record HttpHeaderValue(string Name, string Value);

    /// <summary>
    /// This is the JSON body of http.start. ContractKind must equal "http-request", and Headers,
    /// Url and Method must be present for TryParseHttpStart to accept it.
    /// </summary>
    private sealed record HttpStartRequest(
        string ContractKind,
        string Url,
        string Method,
        List<HttpHeaderValue> Headers,
        string? BodyBase64,
        string? ContentType,
        int? TimeoutMs,
        int? MaxResponseBytes,
        int? AcceptedStatusMin,
        int? AcceptedStatusMax,
        string? EndpointHandle,
        string? SecretHandle,
        string? AuthHeader,
        string? AuthScheme);

    private sealed record HttpStartReply(string Handle, int Status);
    private sealed record HttpChunkReply(string BytesBase64, bool Done);

    /// <summary>
    /// Holds one open streaming response together with its cancellation source and the identity
    /// that started it. It closes itself through the close callback when its timeout elapses or the
    /// starting invocation is cancelled.
    /// </summary>
    private sealed class ActiveHttpResponse : IDisposable
    {
        private readonly CancellationTokenRegistration _registration;
        private readonly Timer _expiryTimer;

        public ActiveHttpResponse(
            IBrokerHttpStreamResponse response,
            CancellationTokenSource cancellation,
            CancellationToken invocationCancellation,
            ExtensionExecutionContext execution,
            string packageId,
            string digest,
            string handle,
            Action<string> close,
            long? grantExpiresAtUnixMilliseconds,
            int timeoutMs)
        {
            Response = response;
            Cancellation = cancellation;
            AccountId = execution.AccountId;
            PackageId = packageId;
            Digest = digest;
            InvocationId = execution.InvocationId;
            ApplicationId = execution.CallingApplicationId;
            ContributionId = execution.ContributionId;
            // StartHttpStreamAsync denies any generation that is not greater than zero before it
            // builds this object, so the value is present here.
            GrantGeneration = execution.CapabilityGrantGeneration!.Value;
            GrantExpiresAtUnixMilliseconds = grantExpiresAtUnixMilliseconds;
            // If the grant expires in 5000 ms and timeoutMs is 30000, the timer uses 5000. An
            // already expired grant gives 1 ms, so the stream closes almost at once.
            var grantRemaining = grantExpiresAtUnixMilliseconds is { } value
                ? Math.Max(1, value - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                : timeoutMs;
            // The lifetime is never more than 120 seconds, whatever the grant or the timeout
            // allows.
            var timeout = Math.Clamp(Math.Min(timeoutMs, grantRemaining), 1, 120_000);
            _expiryTimer = new Timer(_ => close(handle), null, TimeSpan.FromMilliseconds(timeout), Timeout.InfiniteTimeSpan);
            // Cancelling the invocation cancels pending reads first, then runs close on a
            // thread-pool thread instead of inside the cancellation callback.
            // ObjectDisposedException is swallowed because Dispose may already have disposed the
            // source.
            _registration = invocationCancellation.Register(() =>
            {
                try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
                ThreadPool.QueueUserWorkItem(_ => close(handle));
            });
        }

        public IBrokerHttpStreamResponse Response { get; }
        public CancellationTokenSource Cancellation { get; }
        public string AccountId { get; }
        public string PackageId { get; }
        public string Digest { get; }
        public string InvocationId { get; }
        public string ApplicationId { get; }
        public string ContributionId { get; }
        public long GrantGeneration { get; }
        public long? GrantExpiresAtUnixMilliseconds { get; }

        /// <summary>
        /// All seven fields must be equal under ordinal comparison. Any difference, even in grant
        /// generation alone, makes the handle invisible to that caller.
        /// </summary>
        public bool Matches(ExtensionExecutionContext execution) =>
            AccountId == execution.AccountId && PackageId == execution.ExtensionId && Digest == execution.PackageDigest &&
            InvocationId == execution.InvocationId && ApplicationId == execution.CallingApplicationId &&
            ContributionId == execution.ContributionId && GrantGeneration == execution.CapabilityGrantGeneration;

        /// <summary>
        /// The registration and the timer are detached before the response is torn down. A close
        /// that still fires afterwards finds no entry, because CloseHttpStream only disposes what
        /// TryRemove returns.
        /// </summary>
        public void Dispose()
        {
            _registration.Dispose();
            _expiryTimer.Dispose();
            try { Cancellation.Cancel(); } catch (ObjectDisposedException) { }
            Response.Dispose();
            Cancellation.Dispose();
        }
    }

    private readonly IBrokerHttpStreamSender _streamSender;
    /// <summary>
    /// Maps a handle to its open stream with ordinal keys. Entries leave only through
    /// CloseHttpStream or CloseHttpStreams, which remove and dispose them.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveHttpResponse> _httpStreams = new(StringComparer.Ordinal);
    private readonly LocalHttpEndpointGrantStore _localHttpEndpoints;
    private readonly IBrokerAuditSink _audit;
    private readonly SecretLeaseStore _secrets;
    private readonly ExtensionStateStore _state;
    private readonly SandboxBudgets _ceilings;
    /// <summary>
    /// Keys are SubjectKey(packageId, digest) and are compared case-insensitively. One package can
    /// keep several digests here only until Activate supersedes the others.
    /// </summary>
    private readonly ConcurrentDictionary<string, AuthoritativePackageSubject> _authoritative;
    /// <summary>
    /// Holds the ids of packages passed to Unregister or Quarantine. Activate clears the entry. The
    /// byte value has no meaning.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _revoked;
    /// <summary>
    /// Keeps publish counts keyed by account, package, event type and UTC minute, used by
    /// TryAdmitPublishRate.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _publishWindow;
    private readonly IBrokerDnsResolver _dns;
    private readonly IBrokerHttpSender _http;
    private readonly TimeProvider _clock;
    private readonly ExtensionFilesystemWatchStore _filesystem;
    private readonly ExtensionTargetMaterializationStore _targets;
    private IExtensionEventPublisher? _publisher;
    private IExtensionSubscriptionObserver? _subscriptions;
    public LocalHttpEndpointGrantStore LocalHttpEndpoints => _localHttpEndpoints;

    /// <summary>
    /// Routes HTTP streaming operations. http.start opens a stream and returns a handle. The others
    /// look the handle up, check its owner and grant expiry, then report status or headers, read
    /// one chunk, or close it.
    /// </summary>
    public async ValueTask<BrokerResult> DispatchHttpStreamAsync(BrokerRequest request)
    {
        var execution = request.Execution ?? request.Bundle.ExecutionContext(null);
        if (request.Operation == "http.start")
            return await StartHttpStreamAsync(request, execution).ConfigureAwait(false);
        if (request.Operation is not ("http.status" or "http.read" or "http.cancel" or "http.drop" or "http.response-headers"))
            return BrokerResult.Denied("unsupported");
        // A missing handle and a handle owned by another identity return the same code, so callers
        // cannot tell them apart.
        if (string.IsNullOrWhiteSpace(request.Handle) || !_httpStreams.TryGetValue(request.Handle, out var active) || !active.Matches(execution))
            return BrokerResult.Denied("missing_handle");
        // Cancel and drop close the stream without the grant-expiry check, so an expired handle
        // can still be released.
        if (request.Operation is "http.cancel" or "http.drop")
        {
            CloseHttpStream(request.Handle);
            return BrokerResult.Ok();
        }
        // Grant expiry is checked on every status, headers or read call. An expired grant closes
        // the stream before any data is returned.
        if (active.GrantExpiresAtUnixMilliseconds is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
        {
            CloseHttpStream(request.Handle);
            return BrokerResult.Denied("missing_grant");
        }
        if (request.Operation == "http.status")
            return BrokerResult.Ok(active.Response.Status.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (request.Operation == "http.response-headers")
            return BrokerResult.Ok(JsonSerializer.Serialize(SafeResponseHeaders(active.Response.Headers), HostProtocolOptions));
        // Value carries the largest chunk the caller accepts and must be a positive integer.
        if (!int.TryParse(request.Value, out var maximum) || maximum < 1)
            return BrokerResult.Denied("schema_invalid");
        // The read ends when either the request is cancelled or the stream's own source is
        // cancelled by close, timeout or invocation cancellation.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(request.Cancellation, active.Cancellation.Token);
        try
        {
            var (bytes, done) = await active.Response.ReadNextAsync(Math.Min(maximum, MaxHttpStreamChunkBytes), linked.Token).ConfigureAwait(false);
            // The last chunk is still returned, with done set, after the handle has been removed.
            if (done)
                CloseHttpStream(request.Handle);
            return BrokerResult.Ok(JsonSerializer.Serialize(
                new HttpChunkReply(Convert.ToBase64String(bytes), done), HostProtocolOptions));
        }
        catch (BrokerHttpStreamException exception)
        {
            CloseHttpStream(request.Handle);
            return BrokerResult.Denied(exception.Code);
        }
        catch (OperationCanceledException)
        {
            CloseHttpStream(request.Handle);
            return BrokerResult.Denied("cancelled");
        }
    }

    /// <summary>
    /// Each argument narrows the match only when it is non-null. With every argument null, all open
    /// streams close. Returns how many were closed.
    /// </summary>
    public int CancelHttpStreams(
        string? accountId = null, string? packageId = null, string? digest = null, string? invocationId = null) =>
        CloseHttpStreams(active =>
            (accountId is null || active.AccountId == accountId) &&
            (packageId is null || active.PackageId == packageId) &&
            (digest is null || active.Digest == digest) &&
            (invocationId is null || active.InvocationId == invocationId));

    /// <summary>
    /// Runs every check before any network traffic, in this order: identity, active digest, parsed
    /// request, grant, privileged identity, ticket, URL, method, headers, body, destination, and
    /// then the secret. Only then does it start the request, check the status and register a
    /// handle.
    /// </summary>
    private async ValueTask<BrokerResult> StartHttpStreamAsync(BrokerRequest request, ExtensionExecutionContext execution)
    {
        if (request.Cancellation.IsCancellationRequested) return BrokerResult.Denied("cancelled");
        // The caller needs a complete installed Wasm identity and a positive grant generation. The
        // bundle's extension id and the request digest must equal the execution's, compared
        // ordinally.
        if (!execution.HasCompleteInstalledWasmIdentity || execution.CapabilityGrantGeneration is not > 0 ||
            !string.Equals(request.Bundle.ExtensionId, execution.ExtensionId, StringComparison.Ordinal) ||
            !string.Equals(request.Digest, execution.PackageDigest, StringComparison.Ordinal))
            return BrokerResult.Denied("missing_calling_application");
        if (!IsAuthoritative(execution.ExtensionId, execution.PackageDigest))
            return BrokerResult.Denied("digest_not_active");
        if (_revoked.ContainsKey(execution.ExtensionId) && !IsAuthoritative(execution.ExtensionId, execution.PackageDigest))
            return BrokerResult.Denied("grant_revoked");
        // A null, blank or oversized start message gives "payload_too_large". A JSON shape that
        // does not parse or match gives "schema_invalid".
        if (!TryParseHttpStart(request.Value!, out var http, out var parseCode))
            return BrokerResult.Denied(parseCode!);
        // An endpoint handle means a host-registered local endpoint under "http.connection".
        // Otherwise the call is a public request under "http.client".
        var permission = string.IsNullOrEmpty(http!.EndpointHandle) ? "http.client" : "http.connection";
        // The activated subject's capability list must also name the permission, compared
        // case-insensitively, on top of the bundle's declaration and grant.
        if (_authoritative.TryGetValue(SubjectKey(execution.ExtensionId, execution.PackageDigest), out var authoritativeSubject) &&
            !authoritativeSubject.GrantedCapabilities.Contains(permission, StringComparer.OrdinalIgnoreCase))
            return BrokerResult.Denied("missing_grant");
        // The denial code tells which is absent: without a declaration it is
        // "missing_declaration", and with a declaration but no grant it is "missing_grant".
        if (!request.Bundle.TryFindDeclaration(permission, out var declaration) ||
            !request.Bundle.TryFindGrant(permission, execution.AccountId, out var grant))
            return BrokerResult.Denied(request.Bundle.TryFindDeclaration(permission, out _) ? "missing_grant" : "missing_declaration");
        if (DenyPrivilegedWithoutHostIdentity(request, execution, permission) is { } privileged) return privileged;
        if (TicketStale(request, execution) is { } stale) return stale;
        // The URL must be absolute, carry no user info, have a non-empty IDN host and be at most
        // 8192 characters as an absolute URI.
        if (!Uri.TryCreate(http.Url, UriKind.Absolute, out var uri) || uri is null ||
            !string.IsNullOrEmpty(uri.UserInfo) || string.IsNullOrWhiteSpace(uri.IdnHost) || uri.AbsoluteUri.Length > 8192)
            return BrokerResult.Denied("schema_invalid");
        if (!AllowedMethod(http.Method)) return BrokerResult.Denied("schema_invalid");
        var method = http.Method.ToUpperInvariant();
        // A body on GET or HEAD is rejected even when it decodes to zero bytes, because only an
        // empty base64 string counts as no body.
        if (method is "GET" or "HEAD" && !string.IsNullOrEmpty(http.BodyBase64))
            return BrokerResult.Denied("schema_invalid");
        // Allows at most 32 headers. Names must be HTTP tokens of at most 256 characters, and
        // values at most 8192 characters with no CR, LF or NUL.
        if (http.Headers is null || http.Headers.Count > 32 || http.Headers.Any(pair =>
            string.IsNullOrWhiteSpace(pair.Name) || pair.Name.Length > 256 || pair.Value.Length > 8_192 ||
            !IsHeaderToken(pair.Name) || HasHeaderInjection(pair.Value)))
            return BrokerResult.Denied("header_injection");
        byte[]? body = null;
        if (http.BodyBase64 is not null)
        {
            // The body size is checked after decoding, against the 1 MiB limit.
            try { body = Convert.FromBase64String(http.BodyBase64); }
            catch (FormatException) { return BrokerResult.Denied("schema_invalid"); }
            if (body.Length > MaxHttpRequestBodyBytes) return BrokerResult.Denied("payload_too_large");
        }
        if (!string.IsNullOrWhiteSpace(http.ContentType))
        {
            if (http.ContentType.Length > 256 || HasHeaderInjection(http.ContentType) ||
                !System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(http.ContentType, out _))
                return BrokerResult.Denied("header_injection");
        }
        // Header names are case-insensitive here, so a later header with the same name replaces
        // the earlier value.
        var suppliedHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var header in http.Headers)
        {
            // Host, Cookie, Authorization, proxy auth and framing headers cannot be set by the
            // caller, and neither can a value that looks like secret material. Credentials can
            // only arrive through a secret handle.
            if (IsForbiddenHeader(header.Name)) return BrokerResult.Denied("credential_forwarding");
            if (SecretRedaction.ContainsSecretMaterial(header.Value)) return BrokerResult.Denied("credential_forwarding");
            suppliedHeaders[header.Name] = header.Value;
        }
        var host = uri.IdnHost;
        ResolvedLocalHttpEndpoint? localEndpoint = null;
        IReadOnlyList<System.Net.IPAddress> pinned;
        if (!string.IsNullOrEmpty(http.EndpointHandle))
        {
            // Local endpoint URLs must be http or https with no query or fragment, so only the
            // scheme, host and path are checked against the endpoint scope.
            if (uri.Scheme is not ("http" or "https") || uri.Query.Length > 0 || uri.Fragment.Length > 0)
                return BrokerResult.Denied("scope_mismatch");
            if (!_localHttpEndpoints.TryResolve(http.EndpointHandle!, execution, uri, method, out localEndpoint, out var endpointCode) ||
                localEndpoint is null)
                return BrokerResult.Denied(endpointCode!);
            // The endpoint name, the method and the absolute path must be allowed by both the
            // declaration and the grant.
            if (!LocalHttpEndpointGrantStore.ScopeAllows(declaration, localEndpoint.Name, method, uri.AbsolutePath) ||
                !LocalHttpEndpointGrantStore.ScopeAllows(grant, localEndpoint.Name, method, uri.AbsolutePath))
                return BrokerResult.Denied("scope_mismatch");
            // The connection is pinned to the endpoint's registered addresses instead of a fresh
            // DNS lookup.
            pinned = localEndpoint.PinnedAddresses;
        }
        else
        {
        // Public requests must pass the HTTPS destination check. The host must be listed in the
        // declaration; the grant restricts hosts only if it has a hosts array. The method must be
        // listed when the declaration lists methods.
        if (!BrokerHttpDestination.TryValidateAbsoluteHttps(uri.AbsoluteUri, out _, out var destinationCode))
            return BrokerResult.Denied(destinationCode!);
        if (!HostListed(declaration, host) || !HostListed(grant, host, false) || !MethodListed(declaration, method))
            return BrokerResult.Denied("scope_mismatch");
        var operation = new JsonObject
        {
            ["host"] = host,
            ["method"] = method,
            ["callingApplicationId"] = execution.CallingApplicationId
        };
        // The host, method and calling application go into the shared permission policy, the same
        // evaluation used for non-streaming operations.
        using var policyInput = JsonDocument.Parse(request.Bundle.PolicyInput(declaration, grant, operation).ToJsonString());
        var policy = ExtensionPermissionPolicy.Evaluate(policyInput.RootElement);
        if (!policy.Ok) return BrokerResult.Denied(policy.Code ?? "unsupported");

        // Every resolved address is checked. One forbidden address among several denies the
        // request with "rebinding", and the distinct set is pinned for the connection.
        if (!_dns.TryResolve(host, out var addresses) || addresses.Count == 0)
            return BrokerResult.Denied("network");
        if (addresses.Any(BrokerHttpDestination.IsForbiddenAddress))
            return BrokerResult.Denied("rebinding");
        pinned = addresses.Distinct().ToArray();
        }

        // Cancellation is checked again here so a request cancelled during validation or DNS does
        // not reach secret injection.
        if (request.Cancellation.IsCancellationRequested) return BrokerResult.Denied("cancelled");
        string? injectedSecret = null;
        if (!string.IsNullOrEmpty(http.SecretHandle))
        {
            // The secret handle must pass the secret.use declaration and grant checks. TryInject
            // then binds the lease to the package, digest, contribution, application, provider
            // account, principal, session and invocation.
            if (SecretUseDenial(request, execution, http.SecretHandle!) is { } deniedSecret) return BrokerResult.Denied(deniedSecret);
            if (!_secrets.TryInject(http.SecretHandle!, request.Bundle.ExtensionId ?? "", execution.AccountId, out injectedSecret,
                request.Digest, execution.ContributionId, execution.CallingApplicationId, execution.ProviderAccountId,
                execution.CallingPrincipalId, execution.SessionId, execution.InvocationId))
                return BrokerResult.Denied("scope_mismatch");
            // The header defaults to Authorization. Any other name must be an HTTP token of at
            // most 128 characters that is not otherwise forbidden, and the scheme must be bearer,
            // basic, header or absent.
            var authHeader = string.IsNullOrWhiteSpace(http.AuthHeader) ? "Authorization" : http.AuthHeader!;
            if (string.IsNullOrWhiteSpace(authHeader) || authHeader.Length > 128 || !IsHeaderToken(authHeader) || IsForbiddenHeader(authHeader, allowAuthorization: true) ||
                !string.IsNullOrWhiteSpace(http.AuthScheme) && !(new[] { "bearer", "basic", "header" }).Contains(http.AuthScheme, StringComparer.OrdinalIgnoreCase))
            {
                ZeroSecret(injectedSecret);
                return BrokerResult.Denied("credential_forwarding");
            }
            // Scheme "header" sends the raw secret as the value. Other schemes format it through
            // BrokerHttpRedaction.Authorization, which defaults to bearer, and fall back to the
            // raw secret if that yields null.
            suppliedHeaders[authHeader] = string.Equals(http.AuthScheme, "header", StringComparison.OrdinalIgnoreCase)
                ? injectedSecret
                : BrokerHttpRedaction.Authorization(http.AuthScheme ?? "bearer", injectedSecret)?.ToString() ?? injectedSecret;
        }
        else if (suppliedHeaders.Keys.Any(name => name.Equals("Authorization", StringComparison.OrdinalIgnoreCase)))
        {
            return BrokerResult.Denied("credential_forwarding");
        }
        // Request budgets are clamped to the ceilings. If the budget allows 2 MiB, an unset
        // maxResponseBytes gives 2 MiB and a request for 20 MiB is cut to min(8 MiB, 2 MiB).
        var effective = (request.Budgets ?? _ceilings).ClampToCeilings();
        var maxResponseBytes = Math.Clamp(http.MaxResponseBytes ?? effective.MaxHttpResponseBytes, 1,
            Math.Min(MaxHttpStreamResponseBytes, Math.Max(1, effective.MaxHttpResponseBytes)));
        // The timeout defaults to BrokerHttpDestination.DefaultTimeoutMs and is kept between 1 ms
        // and the effective wall-time budget.
        var timeoutMs = Math.Clamp(http.TimeoutMs ?? BrokerHttpDestination.DefaultTimeoutMs, 1, Math.Clamp(effective.WallTimeMs, 1, int.MaxValue));
        var minStatus = http.AcceptedStatusMin ?? BrokerHttpDestination.DefaultAcceptedMin;
        var maxStatus = http.AcceptedStatusMax ?? BrokerHttpDestination.DefaultAcceptedMax;
        // Both bounds must be valid HTTP status codes (100..599), and the minimum must not exceed
        // the maximum.
        if (minStatus is < 100 or > 599 || maxStatus is < 100 or > 599 || minStatus > maxStatus)
        {
            ZeroSecret(injectedSecret);
            return BrokerResult.Denied("schema_invalid");
        }
        // On success this source passes to ActiveHttpResponse, which disposes it. Every failure
        // path below disposes it directly.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(request.Cancellation);
        IBrokerHttpStreamResponse stream;
        try
        {
            // The last argument tells the sender whether the target is a local endpoint rather
            // than a public HTTPS host.
            stream = await _streamSender.StartAsync(
                new BrokerHttpWireRequest(method, uri, pinned, suppliedHeaders,
                    null, http.ContentType, maxResponseBytes, timeoutMs, body, localEndpoint is not null),
                cancellation.Token).ConfigureAwait(false);
        }
        catch (BrokerHttpStreamException exception)
        {
            cancellation.Dispose(); ZeroSecret(injectedSecret); return BrokerResult.Denied(exception.Code);
        }
        catch (OperationCanceledException)
        {
            cancellation.Dispose(); ZeroSecret(injectedSecret); return BrokerResult.Denied("cancelled");
        }
        catch
        {
            cancellation.Dispose(); ZeroSecret(injectedSecret); return BrokerResult.Denied("network");
        }
        finally { ZeroSecret(injectedSecret); }
        // Any 3xx is denied as "redirect" even inside the accepted range, so redirects are never
        // followed.
        if (stream.Status is >= 300 and <= 399)
        {
            stream.Dispose(); cancellation.Dispose();
            return BrokerResult.Denied("redirect", httpStatus: stream.Status);
        }
        if (stream.Status < minStatus || stream.Status > maxStatus)
        {
            var status = stream.Status;
            stream.Dispose(); cancellation.Dispose();
            // A status outside the accepted range becomes its own code. For example, 429 gives
            // "rate_limited" and 404 gives "http_404".
            return BrokerResult.Denied(status == 429 ? "rate_limited" : $"http_{status}", httpStatus: status);
        }
        // The per-invocation limit is checked after the response has started. The stream is
        // disposed if eight streams of this caller are already open.
        var active = _httpStreams.Count(stream => stream.Value.Matches(execution));
        if (active >= MaxHttpStreamsPerInvocation)
        {
            stream.Dispose(); cancellation.Dispose();
            return BrokerResult.Denied("quota_exceeded");
        }
        // The handle is "hps_" followed by 64 lowercase hex characters from 32 random bytes.
        var handle = "hps_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var activeResponse = new ActiveHttpResponse(stream, cancellation, request.Cancellation, execution,
            request.Bundle.ExtensionId, request.Digest, handle, CloseHttpStream, CapabilityBundle.GrantExpiresAtUnixMilliseconds(grant), timeoutMs);
        // A failed insert, for example a handle collision, disposes the new response and its
        // timer.
        if (!_httpStreams.TryAdd(handle, activeResponse))
        {
            activeResponse.Dispose(); return BrokerResult.Denied("unsupported");
        }
        // Denials earlier in this method return BrokerResult.Denied without writing an audit
        // record. This success path writes one.
        var audit = new BrokerAuditRecord("http", "allow", request.Operation, permission, execution.AccountId,
            execution.ExtensionId, host, null, null, true, execution.CallingApplicationId);
        _audit.Write(audit);
        return BrokerResult.Ok(
            JsonSerializer.Serialize(new HttpStartReply(handle, stream.Status), HostProtocolOptions),
            audit, stream.Status);
    }

    private int CloseHttpStreams(Func<ActiveHttpResponse, bool> predicate)
    {
        var closed = 0;
        // Works on a snapshot so entries can be removed while iterating. Because removal goes
        // through TryRemove, two concurrent closers dispose each response only once.
        foreach (var pair in _httpStreams.ToArray())
            if (predicate(pair.Value) && _httpStreams.TryRemove(pair.Key, out var removed))
            {
                removed.Dispose();
                closed++;
            }
        return closed;
    }

    private void CloseHttpStream(string handle)
    {
        // Calling this again with the same handle does nothing.
        if (_httpStreams.TryRemove(handle, out var active)) active.Dispose();
    }

    private static bool TryParseHttpStart(
        string json,
        out HttpStartRequest? request,
        out string? code)
    {
        request = null;
        code = "schema_invalid";
        // Oversized or blank input gives "payload_too_large". Every other failure leaves the
        // default "schema_invalid".
        if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > MaxHttpRequestBodyBytes + 65_536)
        {
            code = "payload_too_large";
            return false;
        }
        try
        {
            // The JSON literal null deserializes to null and fails the pattern below.
            request = JsonSerializer.Deserialize<HttpStartRequest>(json, HostProtocolOptions);
            return request is
            {
                ContractKind: "http-request",
                Headers: not null
            } && !string.IsNullOrWhiteSpace(request.Url) && !string.IsNullOrWhiteSpace(request.Method);
        }
        catch (JsonException) { return false; }
    }

    private static bool AllowedMethod(string method)
    {
        var upper = method.ToUpperInvariant();
        // Comparison ignores case. OPTIONS, TRACE and CONNECT are not allowed.
        return upper is "GET" or "POST" or "PUT" or "PATCH" or "DELETE" or "HEAD";
    }

    private static bool HasHeaderInjection(string value) => value.IndexOfAny(['\r', '\n', '\0']) >= 0;

    /// <summary>
    /// Accepts only the HTTP token characters, ASCII letters and digits plus the listed symbols. An
    /// empty name fails.
    /// </summary>
    private static bool IsHeaderToken(string value) =>
        value.Length > 0 && value.All(character =>
            char.IsAsciiLetterOrDigit(character) || "!#$%&'*+-.^_`|~".Contains(character));

    /// <summary>
    /// allowAuthorization lets the secret-injection path name Authorization while every other
    /// header on the list stays blocked.
    /// </summary>
    private static bool IsForbiddenHeader(string name, bool allowAuthorization = false) =>
        name.Equals("Host", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Cookie", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Proxy-Authenticate", StringComparison.OrdinalIgnoreCase) ||
        (!allowAuthorization && name.Equals("Authorization", StringComparison.OrdinalIgnoreCase)) ||
        name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Connection", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drops empty or overlong names, values over 2048 characters, CR/LF/NUL, and cookie or auth
    /// headers. Returns at most the first 32 headers that remain.
    /// </summary>
    private static IReadOnlyList<HttpHeaderValue> SafeResponseHeaders(
        IReadOnlyDictionary<string, string> headers) =>
        headers.Where(pair => pair.Key.Length is > 0 and <= 128 &&
            pair.Value.Length <= 2_048 && !HasHeaderInjection(pair.Key) && !HasHeaderInjection(pair.Value) &&
            !pair.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase) &&
            !pair.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase) &&
            !pair.Key.Equals("Proxy-Authenticate", StringComparison.OrdinalIgnoreCase) &&
            !pair.Key.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase)).Take(32)
            .Select(pair => new HttpHeaderValue(pair.Key, pair.Value)).ToArray();

    /// <summary>
    /// Every dependency is optional and gets a default instance. Tests can pass fakes for DNS,
    /// HTTP, clock and stores.
    /// </summary>
    public ExtensionCapabilityBroker(
        IBrokerAuditSink? audit = null,
        SecretLeaseStore? secrets = null,
        ExtensionStateStore? state = null,
        SandboxBudgets? ceilings = null,
        IExtensionEventPublisher? publisher = null,
        IExtensionSubscriptionObserver? subscriptions = null,
        ExtensionFilesystemWatchStore? filesystem = null,
        ExtensionTargetMaterializationStore? targets = null,
        IBrokerDnsResolver? dns = null,
        IBrokerHttpSender? http = null,
        TimeProvider? clock = null,
        LocalHttpEndpointGrantStore? localHttpEndpoints = null,
        IBrokerHttpStreamSender? httpStreamSender = null)
    {
        _audit = audit ?? new RecordingAuditSink();
        _secrets = secrets ?? new SecretLeaseStore();
        _state = state ?? new ExtensionStateStore();
        // Ceilings are clamped once here, and per-request budgets are clamped again in each
        // evaluation.
        _ceilings = (ceilings ?? SandboxBudgets.Defaults).ClampToCeilings();
        _authoritative = new(StringComparer.OrdinalIgnoreCase);
        _revoked = new(StringComparer.OrdinalIgnoreCase);
        _publishWindow = new(StringComparer.Ordinal);
        _publisher = publisher;
        _subscriptions = subscriptions;
        _filesystem = filesystem ?? new ExtensionFilesystemWatchStore();
        _targets = targets ?? new ExtensionTargetMaterializationStore();
        _dns = dns ?? new SystemBrokerDnsResolver();
        _http = http ?? new SocketsBrokerHttpSender();
        _clock = clock ?? TimeProvider.System;
        // The default local endpoint store shares the broker's clock.
        _localHttpEndpoints = localHttpEndpoints ?? new LocalHttpEndpointGrantStore(_clock);
        _streamSender = httpStreamSender ?? new SocketsBrokerHttpStreamSender();
    }

    public SecretLeaseStore Secrets => _secrets;
    public IBrokerAuditSink Audit => _audit;
    public ExtensionStateStore State => _state;
    public ContributionWorkspaceHandles WorkspaceHandles { get; } = new ContributionWorkspaceHandles();
    public ExtensionFilesystemWatchStore Filesystem => _filesystem;
    public ExtensionTargetMaterializationStore Targets => _targets;

    public void SetSubscriptionObserver(IExtensionSubscriptionObserver? observer) => _subscriptions = observer;
    public void SetEventPublisher(IExtensionEventPublisher? publisher) => _publisher = publisher;

    /// <summary>
    /// Clears any revocation of the package. It then makes this digest the only authoritative one:
    /// every other digest of the same package is removed, and its secrets, streams and local
    /// endpoints are revoked with a "superseded" notice. Activating an already active digest keeps
    /// it.
    /// </summary>
    public BrokerAuditRecord Activate(AuthoritativePackageSubject subject)
    {
        ArgumentNullException.ThrowIfNull(subject);
        _revoked.TryRemove(subject.PackageId, out _);
        var subjectKey = SubjectKey(subject.PackageId, subject.Digest);
        foreach (var other in _authoritative.ToArray())
        {
            if (string.Equals(other.Value.PackageId, subject.PackageId, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(other.Key, subjectKey, StringComparison.OrdinalIgnoreCase))
            {
                _authoritative.TryRemove(other.Key, out _);
                _secrets.RevokeMatching(packageId: other.Value.PackageId, digest: other.Value.Digest);
                CancelHttpStreams(packageId: other.Value.PackageId, digest: other.Value.Digest);
                _localHttpEndpoints.RevokePackage(other.Value.PackageId, other.Value.Digest);
                _subscriptions?.OnDeactivated(other.Value.PackageId, other.Value.Digest, "superseded");
            }
        }
        _authoritative[subjectKey] = subject;
        _subscriptions?.OnActivated(subject);
        var audit = new BrokerAuditRecord("lifecycle.activate", "allow", "lifecycle.activate", null, null,
            subject.PackageId, null, null, subject.Digest, true);
        _audit.Write(audit);
        return audit;
    }

    public BrokerAuditRecord Unregister(string packageId, string? digest, string reason)
    {
        // Streams are cancelled first, then the package is removed from the registry and marked
        // revoked. A null digest matches every digest of the package.
        CancelHttpStreams(packageId: packageId, digest: digest);
        RemoveAuthoritative(packageId, digest);
        _revoked[packageId] = 1;
        _secrets.RevokeMatching(packageId: packageId, digest: digest);
        _localHttpEndpoints.RevokePackage(packageId, digest);
        _subscriptions?.OnDeactivated(packageId, digest, reason);
        _filesystem.Evict(packageId: packageId, digest: digest);
        // Target materializations are evicted by package alone, across all digests.
        _targets.Evict(packageId: packageId);
        var audit = new BrokerAuditRecord("lifecycle.unregister", "allow", "lifecycle.unregister", null, null,
            packageId, null, null, digest, true);
        _audit.Write(audit);
        return audit;
    }

    public BrokerAuditRecord Quarantine(string packageId, string? digest, string reason)
    {
        // Performs the same teardown as Unregister. The audit record carries the reason where
        // Unregister writes "allow".
        CancelHttpStreams(packageId: packageId, digest: digest);
        RemoveAuthoritative(packageId, digest);
        _revoked[packageId] = 1;
        _secrets.RevokeMatching(packageId: packageId, digest: digest);
        _localHttpEndpoints.RevokePackage(packageId, digest);
        _subscriptions?.OnDeactivated(packageId, digest, reason);
        _filesystem.Evict(packageId: packageId, digest: digest);
        _targets.Evict(packageId: packageId);
        var audit = new BrokerAuditRecord("lifecycle.quarantine", reason, "lifecycle.quarantine", null, null,
            packageId, null, null, digest, true);
        _audit.Write(audit);
        return audit;
    }

    public bool IsAuthoritative(string packageId, string? digest) =>
        _authoritative.ContainsKey(SubjectKey(packageId, digest));

    public bool TryGetAuthoritative(string packageId, string? digest, out AuthoritativePackageSubject? subject) =>
        _authoritative.TryGetValue(SubjectKey(packageId, digest), out subject);

    /// <summary>
    /// A newline separates package id from digest. A null digest gives "packageId\n".
    /// </summary>
    private static string SubjectKey(string packageId, string? digest) => packageId + "\n" + digest;

    /// <summary>
    /// A null digest removes every authoritative digest of the package.
    /// </summary>
    private void RemoveAuthoritative(string packageId, string? digest)
    {
        // A non-null digest removes only that exact key.
        if (digest is not null)
        {
            _authoritative.TryRemove(SubjectKey(packageId, digest), out _);
            return;
        }
        foreach (var entry in _authoritative.ToArray())
            if (string.Equals(entry.Value.PackageId, packageId, StringComparison.OrdinalIgnoreCase))
                _authoritative.TryRemove(entry.Key, out _);
    }

    /// <summary>
    /// Evaluates a raw policy input with no bundle lookup. The audit code is the policy's code, or
    /// "allow" or "unsupported" when none is given.
    /// </summary>
    public BrokerResult EvaluatePolicy(JsonElement declarationGrantPolicyOperation)
    {
        var diag = ExtensionPermissionPolicy.Evaluate(declarationGrantPolicyOperation);
        var permission = diag.Code ?? (diag.Ok ? "allow" : "unsupported");
        var audit = new BrokerAuditRecord(diag.Ok ? "grant" : "denial", permission, null, null, null, null, null, null, null, true);
        _audit.Write(audit);
        if (!diag.Ok) return BrokerResult.Denied(permission, audit);
        return BrokerResult.Ok(auditRecord: audit);
    }

    public BrokerResult Evaluate(BrokerRequest request) => EvaluateCore(request, authorizeEventOnly: false);

    /// <summary>
    /// Authorizes an event publication without publishing it and returns the serialized publish call.
    /// </summary>
    public BrokerResult AuthorizeEventPublication(BrokerRequest request)
    {
        // Any operation other than events.publish is refused before the shared evaluation runs.
        if (!string.Equals(request.Operation, "events.publish", StringComparison.Ordinal))
            return BrokerResult.Denied("unsupported");
        return EvaluateCore(request, authorizeEventOnly: true);
    }

    private BrokerResult EvaluateCore(BrokerRequest request, bool authorizeEventOnly)
    {
        // Request budgets are clamped to the ceilings. A missing execution context comes from the
        // bundle.
        var budgets = (request.Budgets ?? _ceilings).ClampToCeilings();
        var execution = request.Execution ?? request.Bundle.ExecutionContext(null);

        // Daemon filesystem proxy requests are refused before any permission lookup.
        if (LooksLikeDaemonFsProxy(request))
            return Finish(false, "daemon_proxy", request, execution, PermissionIds.ForOperation(request.Operation));

        // The contribution operations return a result here, so state.get and state.set never reach
        // the general switch through this path.
        if (EvaluateContributionOperation(request, execution, budgets) is { } contribution) return contribution;

        var permission = PermissionIds.ForOperation(request.Operation);
        if (permission is null)
            return Finish(false, "unsupported", request, execution, null);
        // The HTTP gate runs before declaration and grant lookup, so cancelled, redirecting or
        // non-HTTPS requests are denied even without a grant.
        if (IsHttpOperation(request.Operation) &&
            EvaluateHttpDestinationGate(request, execution, permission) is { } gateDenied)
            return gateDenied;

        // events.publish has its own declaration lookup, by event type, so it branches off before
        // the generic lookup.
        if (request.Operation == "events.publish")
            return EvaluateEventsPublish(request, execution, permission, budgets, authorizeEventOnly);

        if (!request.Bundle.TryFindDeclaration(permission, out var declaration))
            return Finish(false, "missing_declaration", request, execution, permission);

        if (!request.Bundle.TryFindGrant(permission, execution.AccountId, out var grant))
            return Finish(false, "missing_grant", request, execution, permission);

        // The operation object includes only the fields present on the request, so policy rules
        // see the host, method, root and handle when they are given.
        var operation = BuildOperation(request, execution);
        using var doc = JsonDocument.Parse(request.Bundle.PolicyInput(declaration, grant, operation).ToJsonString());
        var diag = ExtensionPermissionPolicy.Evaluate(doc.RootElement);
        if (!diag.Ok)
            return Finish(false, diag.Code ?? "unsupported", request, execution, permission);

        // The privileged-identity and stale-ticket checks run after the policy check passes, so a
        // policy denial wins over them.
        if (DenyPrivilegedWithoutHostIdentity(request, execution, permission) is { } privileged)
            return privileged;
        if (TicketStale(request, execution) is { } stale)
            return stale;

        switch (request.Operation)
        {
            case "clock.read":
                return BrokerResult.Ok(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(), AuditAllow(request, execution, permission));
            case "random.read":
                // The value lies in 0..int.MaxValue-1 and comes from the cryptographic random
                // generator.
                var n = RandomNumberGenerator.GetInt32(0, int.MaxValue);
                return BrokerResult.Ok(n.ToString(), AuditAllow(request, execution, permission));
            case "log.emit":
                return EvaluateLog(request, execution, permission);
            case "state.get":
                return EvaluateStateGet(request, execution, permission);
            case "state.set":
                return EvaluateStateSet(request, execution, permission, budgets);
            case "secret.use":
                return EvaluateSecretUse(request, execution, permission);
            case "secret.reveal":
                return EvaluateSecretReveal(request, execution, permission);
            case "http.fetch":
            case "http.client":
                return EvaluateHttp(request, execution, permission, budgets, declaration, grant);
            case "mcp.call":
                return EvaluateMcpCall(request, execution, permission);
            case "tool.invoke":
                return EvaluateToolInvoke(request, execution, permission);
            case "data.query":
                return EvaluateDataQuery(request, execution, permission);
            case "fs.handle":
            case "fs.watch":
            case "fs.unwatch":
                return EvaluateFilesystem(request, execution, permission, declaration, grant);
            case "service.activate":
                return EvaluateServiceActivate(request, execution, permission);
            case "target.operate":
                return EvaluateTargetOperate(request, execution, permission);
            default:
                return Finish(false, "unsupported", request, execution, permission);
        }
    }

    private BrokerResult EvaluateEventsPublish(
        BrokerRequest request,
        ExtensionExecutionContext execution,
        string permission,
        SandboxBudgets budgets,
        bool authorizeOnly)
    {
        // Checks run in this order: parse, secret scan, revocation, authoritative capabilities,
        // declaration, grant, schema version, policy, privileged identity, namespace, subject
        // scope, payload, causation and rate. The publish call is built only after all of them
        // pass.
        if (!TryReadPublishRequest(request, out var publish, out var code))
            return Finish(false, code, request, execution, permission);
        if (SecretRedaction.ContainsSecretMaterial(publish.DataJson) ||
            SecretRedaction.ContainsSecretMaterial(publish.Type))
            return Finish(false, "schema_invalid", request, execution, permission);

        var packageId = request.Bundle.ExtensionId ?? "";
        // The digest comes from the request, else from the events.publish grant, else is empty.
        var digest = ReadDigest(request, publish);
        // A revoked package can still publish from a digest that was later reactivated. Packages
        // with no lifecycle entry skip this check.
        if (packageId.Length > 0 && _revoked.ContainsKey(packageId) && !IsAuthoritative(packageId, digest))
            return Finish(false, "grant_revoked", request, execution, permission);

        if (packageId.Length > 0 && TryGetAuthoritative(packageId, digest, out var authoritative) &&
            authoritative is not null &&
            !authoritative.GrantedCapabilities.Contains(permission, StringComparer.OrdinalIgnoreCase))
            return Finish(false, "missing_grant", request, execution, permission);

        // The declaration is found by permission and event type, so each published type must be
        // declared.
        if (!request.Bundle.TryFindEventDeclaration(permission, publish.Type, out var declaration))
            return Finish(false, "missing_declaration", request, execution, permission);
        if (!request.Bundle.TryFindGrant(permission, execution.AccountId, out var grant))
            return Finish(false, "missing_grant", request, execution, permission);
        if (!SchemaVersionAgrees(declaration, publish.SchemaVersion))
            return Finish(false, "schema_invalid", request, execution, permission);

        var operation = BuildOperation(request, execution);
        operation["type"] = publish.Type;
        operation["schemaVersion"] = publish.SchemaVersion;
        using var doc = JsonDocument.Parse(request.Bundle.PolicyInput(declaration, grant, operation).ToJsonString());
        var diag = ExtensionPermissionPolicy.Evaluate(doc.RootElement);
        if (!diag.Ok) return Finish(false, diag.Code ?? "unsupported", request, execution, permission);

        if (DenyPrivilegedWithoutHostIdentity(request, execution, permission) is { } privileged)
            return privileged;

        // Reserved platform event types need a principal of kind "platform". A type that imitates
        // another package's namespace is refused.
        var principal = EventPrincipals.Assign(
            execution.CallingPrincipalKind, execution.CallingApplicationId, execution.InvocationKind, packageId);
        if (EventPrincipals.IsReservedPlatformType(publish.Type) && !string.Equals(principal.Kind, "platform", StringComparison.Ordinal))
            return Finish(false, "reserved_namespace", request, execution, permission);
        if (EventPrincipals.IsPackageNamespaceSpoof(publish.Type, packageId))
            return Finish(false, "package_spoof", request, execution, permission);
        if (!SubjectInDeclaredScope(declaration, publish, execution.AccountId))
            return Finish(false, "scope_mismatch", request, execution, permission);

        // The payload must fit both the request budget and the fixed ceiling, counted in UTF-8
        // bytes.
        var payloadBytes = Encoding.UTF8.GetByteCount(publish.DataJson);
        if (payloadBytes > budgets.MaxEventPayloadBytes || payloadBytes > SandboxBudgets.CeilingEventPayloadBytes)
            return Finish(false, "payload_too_large", request, execution, permission);
        if (!TryValidatePayloadJson(publish.DataJson))
            return Finish(false, "schema_invalid", request, execution, permission);

        var causationLimit = ReadCausationLimit(declaration);
        // A host-invoked event handler must carry the parent event id, and that id becomes the
        // causation parent. In all other cases the parent is null.
        var hostInvokedHandle = string.Equals(execution.IdentitySource, "host", StringComparison.Ordinal) &&
                                string.Equals(execution.InvocationKind, "event-handle", StringComparison.Ordinal);
        var parentId = hostInvokedHandle ? execution.HostParentEventId : null;
        if (hostInvokedHandle && string.IsNullOrWhiteSpace(parentId))
            return Finish(false, "causation_depth", request, execution, permission);
        // The rate counter is incremented here, before the authorize-only branch, so
        // authorization-only calls also count toward the 60 per minute.
        if (!TryAdmitPublishRate(execution.AccountId, packageId, publish.Type))
            return Finish(false, "rate_limited", request, execution, permission);

        var call = new ExtensionPublishCall(
            execution.AccountId,
            packageId,
            digest,
            publish.Type,
            (int)publish.SchemaVersion,
            publish.SubjectKind,
            publish.SubjectId,
            publish.DataJson,
            publish.CorrelationId,
            parentId,
            0,
            principal.Kind,
            principal.Id,
            execution.CallingApplicationId,
            principal.PackageId,
            null,
            publish.SubjectKind,
            publish.SubjectId,
            causationLimit);

        // Authorize-only mode returns the serialized call for the caller to publish. Nothing is
        // published here.
        if (authorizeOnly)
            return BrokerResult.Ok(JsonSerializer.Serialize(call), AuditAllow(request, execution, permission));

        // With no publisher set, the call succeeds and returns "published" without delivering the
        // event.
        if (_publisher is null)
        {
            var audit = AuditAllow(request, execution, permission);
            return BrokerResult.Ok("published", audit);
        }

        var result = _publisher.Publish(call);
        return result.Allow
            ? BrokerResult.Ok(result.EventId ?? "published", AuditAllow(request, execution, permission))
            : Finish(false, result.Code, request, execution, permission);
    }

    private static void ZeroSecret(string? secret)
    {
        // Null or empty secrets return at once.
        if (string.IsNullOrEmpty(secret)) return;
        CryptographicOperations.ZeroMemory(Encoding.UTF8.GetBytes(secret));
    }

    private static string? TryHost(Uri? uri) => uri?.IdnHost;

    private BrokerResult FinishHttp(
        string code,
        BrokerRequest request,
        ExtensionExecutionContext execution,
        string permission,
        string? host = null,
        string? handle = null,
        int? httpStatus = null,
        long? retryAfter = null,
        string? message = null)
    {
        // The error JSON and outcome come from the code and optional HTTP status. A denial audit
        // is written with the host and handle.
        var error = BrokerHttpErrors.ToJson(code, httpStatus, retryAfter, message);
        var outcome = BrokerHttpErrors.OutcomeFor(code, httpStatus);
        var audit = new BrokerAuditRecord("denial", code, request.Operation, permission, execution.AccountId,
            request.Bundle.ExtensionId, host, handle, null, true, execution.CallingApplicationId);
        _audit.Write(audit);
        return BrokerResult.Denied(code, audit, error, outcome, httpStatus);
    }

    /// <summary>
    /// Checks that the extension may use the secret and that the lease matches the caller's
    /// identity. It returns only "secret-used", never the value.
    /// </summary>
    private BrokerResult EvaluateSecretUse(BrokerRequest request, ExtensionExecutionContext execution, string permission)
    {
        if (string.IsNullOrWhiteSpace(request.Handle))
            return Finish(false, "missing-secret-handle", request, execution, permission);

        var accountId = execution.AccountId;
        var packageId = request.Bundle.ExtensionId ?? "";
        if (SecretUseDenial(request, execution, request.Handle!) is { } denial)
            return Finish(false, denial, request, execution, permission, handle: request.Handle);
        if (!_secrets.TryInject(request.Handle!, packageId, accountId, out var value,
            request.Digest, execution.ContributionId, execution.CallingApplicationId, execution.ProviderAccountId,
            execution.CallingPrincipalId, execution.SessionId, execution.InvocationId))
            return Finish(false, "scope_mismatch", request, execution, permission, handle: request.Handle);

        System.Security.Cryptography.CryptographicOperations.ZeroMemory(System.Text.Encoding.UTF8.GetBytes(value));
        var audit = new BrokerAuditRecord("secret.use", "allow", request.Operation, permission, accountId,
            request.Bundle.ExtensionId, null, request.Handle, null, true, execution.CallingApplicationId);
        _audit.Write(audit);
        return BrokerResult.Ok("secret-used", audit);
    }

    /// <summary>
    /// Returns null when use is allowed, else a denial code. The declaration must list the secret's
    /// name or handle. The grant restricts further only when it has its own names array.
    /// </summary>
    private string? SecretUseDenial(BrokerRequest request, ExtensionExecutionContext execution, string handle)
    {
        if (!request.Bundle.TryFindDeclaration("secret.use", out var declaration))
            return "missing_declaration";
        if (!request.Bundle.TryFindGrant("secret.use", execution.AccountId, out var grant))
            return "missing_grant";
        if (!_secrets.TryGetMetadata(handle, out var metadata))
            return "scope_mismatch";
        // With a grant that has no scope.names, the declaration alone decides. With a names array,
        // the grant must list the name or handle too.
        if (!SecretListed(declaration, metadata.Name, handle) ||
            ListsNames(grant) && !SecretListed(grant, metadata.Name, handle))
            return "scope_mismatch";
        return null;
    }

    private static bool ListsNames(JsonElement node) =>
        node.TryGetProperty("scope", out var scope) && scope.ValueKind == System.Text.Json.JsonValueKind.Object &&
        scope.TryGetProperty("names", out var names) && names.ValueKind == System.Text.Json.JsonValueKind.Array;

    private static bool SecretListed(JsonElement node, string name, string handle)
    {
        // The scope must be an object holding a names array. Entries match the secret name or the
        // handle by ordinal equality, and non-string entries are skipped.
        if (!node.TryGetProperty("scope", out var scope) || scope.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !scope.TryGetProperty("names", out var names) || names.ValueKind != JsonValueKind.Array)
            return false;
        foreach (var entry in names.EnumerateArray())
            if (entry.ValueKind == System.Text.Json.JsonValueKind.String &&
                (string.Equals(entry.GetString(), name, StringComparison.Ordinal) ||
                 string.Equals(entry.GetString(), handle, StringComparison.Ordinal)))
                return true;
        return false;
    }

    private BrokerResult EvaluateSecretReveal(BrokerRequest request, ExtensionExecutionContext execution, string permission)
    {
        if (string.IsNullOrWhiteSpace(request.Handle))
            return Finish(false, "missing-secret-handle", request, execution, permission);

        var accountId = execution.AccountId;
        // The lease check passes null for the contribution id, unlike the use path, and the
        // revealed value is returned in the result.
        if (!_secrets.TryReveal(request.Handle!, request.Bundle.ExtensionId ?? "", accountId, out var value,
            request.Digest, null, execution.CallingApplicationId, execution.CallingPrincipalId, execution.SessionId, execution.InvocationId))
            return Finish(false, "scope_mismatch", request, execution, permission, handle: request.Handle);

        var audit = new BrokerAuditRecord("secret.reveal", "allow", request.Operation, permission, accountId,
            request.Bundle.ExtensionId, null, request.Handle, null, true, execution.CallingApplicationId);
        _audit.Write(audit);
        return BrokerResult.Ok(value, audit);
    }

    private BrokerResult EvaluateToolInvoke(BrokerRequest request, ExtensionExecutionContext execution, string permission)
    {
        // A tool name is required. DataJson may be at most 262,144 characters and, if present,
        // must parse to an object, array or null.
        if (string.IsNullOrWhiteSpace(request.ToolName))
            return Finish(false, "schema_invalid", request, execution, permission);
        var json = request.DataJson;
        const int maxToolPayloadBytes = 256 * 1024;
        if (json is { Length: > maxToolPayloadBytes })
            return Finish(false, "payload_too_large", request, execution, permission);
        // Confirmation is required only when InvokeConfirmation is set, and then a non-blank token
        // must be present.
        if (request.InvokeConfirmation && string.IsNullOrWhiteSpace(request.ConfirmationToken))
            return Finish(false, "confirmation_required", request, execution, permission);
        if (!string.IsNullOrWhiteSpace(request.DataJson))
        {
            try
            {
                using var doc = JsonDocument.Parse(request.DataJson);
                if (doc.RootElement.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Null))
                    return Finish(false, "schema_invalid", request, execution, permission);
            }
            catch (JsonException)
            {
                return Finish(false, "schema_invalid", request, execution, permission);
            }
        }

        // Success only acknowledges the call as "<tool>:accepted". No tool runs here.
        return BrokerResult.Ok($"{request.ToolName}:accepted", AuditAllow(request, execution, permission));
    }

    private BrokerResult EvaluateMcpCall(BrokerRequest request, ExtensionExecutionContext execution, string permission)
    {
        var transport = request.Transport ?? "";
        // Only three transports are recognized. stdio is always refused with its own code.
        if (transport is not ("remote-http" or "wasm-component" or "stdio"))
            return Finish(false, "unsupported", request, execution, permission);
        if (transport == "stdio")
            return Finish(false, "marketplace_stdio_mcp", request, execution, permission);
        if (transport == "remote-http")
        {
            if (string.IsNullOrWhiteSpace(request.Url) || !request.Url!.StartsWith("https://", StringComparison.Ordinal))
                return Finish(false, "tls", request, execution, permission);
            if (request.Redirect)
                return Finish(false, "redirect", request, execution, permission);
        }
        if (request.DataJson is { Length: > 262144 })
            return Finish(false, "payload_too_large", request, execution, permission);
        return BrokerResult.Ok($"mcp:{transport}:accepted", AuditAllow(request, execution, permission));
    }

    private BrokerResult EvaluateDataQuery(BrokerRequest request, ExtensionExecutionContext execution, string permission)
    {
        if (request.DataJson is { Length: > 262144 })
            return Finish(false, "payload_too_large", request, execution, permission);
        if (string.IsNullOrWhiteSpace(request.ToolName))
            return Finish(false, "schema_invalid", request, execution, permission);
        // A query without a bounded maxResults counts as unbounded. For example, {"maxResults":50}
        // succeeds as "<tool>:50".
        if (!TryReadBoundedQuery(request.DataJson, out var maxResults, out var cancelled))
            return Finish(false, "unbounded_data_source", request, execution, permission);
        if (cancelled)
            return Finish(false, "cancelled", request, execution, permission);
        return BrokerResult.Ok($"{request.ToolName}:{maxResults}", AuditAllow(request, execution, permission));
    }

    private BrokerResult EvaluateServiceActivate(BrokerRequest request, ExtensionExecutionContext execution, string permission)
    {
        var transport = request.Transport ?? "";
        // Only three background service kinds are accepted. Any mention of a loopback or wildcard
        // address in the data or URL is refused.
        if (transport is not ("event-handler" or "scheduled" or "webhook-ingest"))
            return Finish(false, "invalid_background_service", request, execution, permission);
        if (ContainsLocalhost(request.DataJson) || ContainsLocalhost(request.Url))
            return Finish(false, "undeclared_shared_os", request, execution, permission);
        return BrokerResult.Ok($"{transport}:accepted", AuditAllow(request, execution, permission));
    }

    private BrokerResult EvaluateTargetOperate(BrokerRequest request, ExtensionExecutionContext execution, string permission)
    {
        // Method selects the action. Each action is bound to the caller's account and package, and
        // success returns the watch id.
        var operation = request.Method ?? "";
        var packageId = request.Bundle.ExtensionId ?? "";
        var accountId = execution.AccountId;
        try
        {
            switch (operation)
            {
                case "materialize":
                    if (!TryReadTargetPlan(request.DataJson, out var requested, out var target, out var artifacts) ||
                        string.IsNullOrWhiteSpace(request.Digest))
                        return Finish(false, "schema_invalid", request, execution, permission);
                    var watchId = _targets.Materialize(accountId, packageId, request.Digest!, requested, target, artifacts);
                    return BrokerResult.Ok(watchId, AuditAllow(request, execution, permission));
                case "update":
                    if (string.IsNullOrWhiteSpace(request.WatchId) || string.IsNullOrWhiteSpace(request.Digest) ||
                        !_targets.TryUpdate(request.WatchId!, accountId, packageId, request.Digest!, out _))
                        return Finish(false, "schema_invalid", request, execution, permission);
                    return BrokerResult.Ok(request.WatchId!, AuditAllow(request, execution, permission));
                case "rollback":
                    if (string.IsNullOrWhiteSpace(request.WatchId) ||
                        !_targets.TryRollback(request.WatchId!, accountId, packageId, out _))
                        return Finish(false, "schema_invalid", request, execution, permission);
                    return BrokerResult.Ok(request.WatchId!, AuditAllow(request, execution, permission));
                case "disconnect":
                    if (string.IsNullOrWhiteSpace(request.WatchId) ||
                        !_targets.TryDisconnect(request.WatchId!, accountId, packageId, out _))
                        return Finish(false, "schema_invalid", request, execution, permission);
                    return BrokerResult.Ok(request.WatchId!, AuditAllow(request, execution, permission));
                case "reconnect":
                    if (string.IsNullOrWhiteSpace(request.WatchId) ||
                        !_targets.TryReconnect(request.WatchId!, accountId, packageId, out _))
                        return Finish(false, "schema_invalid", request, execution, permission);
                    return BrokerResult.Ok(request.WatchId!, AuditAllow(request, execution, permission));
                default:
                    return Finish(false, "unsupported", request, execution, permission);
            }
        }
        catch (QuotaExceededException)
        {
            return Finish(false, "quota_exceeded", request, execution, permission);
        }
        catch (InvalidOperationException exception) when (exception.Message is "incompatible_cell"
            or "missing_artifact_digest" or "schema_invalid")
        {
            return Finish(false, exception.Message, request, execution, permission);
        }
    }

    private static bool TryReadBoundedQuery(string? dataJson, out int maxResults, out bool cancelled)
    {
        maxResults = 0;
        cancelled = false;
        if (string.IsNullOrWhiteSpace(dataJson)) return false;
        try
        {
            using var doc = JsonDocument.Parse(dataJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            // "cancelled": true returns success early and marks the query cancelled, so maxResults
            // is not required then.
            if (doc.RootElement.TryGetProperty("cancelled", out var can) && can.ValueKind == System.Text.Json.JsonValueKind.True)
            {
                cancelled = true;
                return true;
            }
            // maxResults must be an int32 between 1 and 1000.
            if (!doc.RootElement.TryGetProperty("maxResults", out var max) || max.ValueKind != JsonValueKind.Number ||
                !max.TryGetInt32(out maxResults) || maxResults is < 1 or > 1000)
                return false;
            // When pagination is present it must be one of the four listed strings. Absent
            // pagination is accepted.
            if (doc.RootElement.TryGetProperty("pagination", out var pg))
            {
                var kind = pg.ValueKind == JsonValueKind.String ? pg.GetString() : null;
                if (kind is not ("none" or "page" or "cursor" or "stream")) return false;
            }
            return true;
        }
        catch (JsonException) { return false; }
    }

    private static bool TryReadTargetPlan(
        string? dataJson,
        out IReadOnlyList<string> requested,
        out IReadOnlyList<string> target,
        out IReadOnlyList<ExtensionTargetArtifact> artifacts)
    {
        requested = Array.Empty<string>();
        target = Array.Empty<string>();
        artifacts = Array.Empty<ExtensionTargetArtifact>();
        if (string.IsNullOrWhiteSpace(dataJson)) return false;
        try
        {
            using var document = JsonDocument.Parse(dataJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            // Both cell lists must be non-empty after blank entries are dropped. There must be at
            // least one artifact, and every artifact needs a non-blank path, digest and cell.
            requested = ReadStringArray(document.RootElement, "requestedCells");
            target = ReadStringArray(document.RootElement, "targetCells");
            if (requested.Count == 0 || target.Count == 0) return false;
            if (!document.RootElement.TryGetProperty("artifacts", out var artArray) ||
                artArray.ValueKind != JsonValueKind.Array)
                return false;
            var values = new List<ExtensionTargetArtifact>();
            foreach (var node in artArray.EnumerateArray())
            {
                var path = node.TryGetProperty("path", out var pathNode) ? pathNode.GetString() : null;
                var digest = node.TryGetProperty("digest", out var digestNode) ? digestNode.GetString() : null;
                var cell = node.TryGetProperty("cell", out var cellNode) ? cellNode.GetString() : null;
                if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(digest) || string.IsNullOrWhiteSpace(cell))
                    return false;
                values.Add(new ExtensionTargetArtifact(path, digest, cell));
            }
            artifacts = values;
            return artifacts.Count > 0;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Returns an empty list when the property is missing or not an array, and skips blank entries.
    /// </summary>
    private static IReadOnlyList<string> ReadStringArray(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var node) || node.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        var values = new List<string>();
        foreach (var item in node.EnumerateArray())
        {
            var value = item.GetString();
            if (!string.IsNullOrWhiteSpace(value)) values.Add(value);
        }
        return values;
    }

    private static bool ContainsLocalhost(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        return value.Contains("127.0.0.1", StringComparison.Ordinal) || value.Contains("0.0.0.0", StringComparison.Ordinal) ||
               value.Contains("localhost", StringComparison.OrdinalIgnoreCase) || value.Contains("[::1]", StringComparison.Ordinal);
    }

    private static bool ReadRecursive(JsonElement grant)
    {
        if (grant.ValueKind != JsonValueKind.Object) return false;
        if (!grant.TryGetProperty("scope", out var scope) || scope.ValueKind != JsonValueKind.Object) return false;
        // Recursion is allowed only when scope.recursive is the JSON literal true.
        return scope.TryGetProperty("recursive", out var recursive) && recursive.ValueKind == JsonValueKind.True;
    }

    private BrokerResult EvaluateLog(BrokerRequest request, ExtensionExecutionContext execution, string permission)
    {
        // Only the message text is scanned for secret material. Success writes an audit record and
        // returns no value.
        if (SecretRedaction.ContainsSecretMaterial(request.Message))
            return Finish(false, "scope_mismatch", request, execution, permission);
        var audit = AuditAllow(request, execution, permission);
        return BrokerResult.Ok(auditRecord: audit);
    }

    private BrokerResult EvaluateStateGet(BrokerRequest request, ExtensionExecutionContext execution, string permission)
    {
        if (EscalatedIdentity(request, execution))
            return Finish(false, "scope_mismatch", request, execution, permission);
        var extensionId = request.Bundle.ExtensionId ?? "";
        var accountId = execution.AccountId;
        // The key defaults to empty, and a missing key yields a null value with an allow audit.
        _state.TryGet(extensionId, accountId, request.Key ?? "", out var value);
        var audit = AuditAllow(request, execution, permission);
        return BrokerResult.Ok(value, audit);
    }

    private BrokerResult EvaluateStateSet(BrokerRequest request, ExtensionExecutionContext execution, string permission, SandboxBudgets budgets)
    {
        if (EscalatedIdentity(request, execution))
            return Finish(false, "scope_mismatch", request, execution, permission);
        try
        {
            var extensionId = request.Bundle.ExtensionId ?? "";
            var accountId = execution.AccountId;
            // Quota overflow from the store becomes "quota_exceeded".
            var copy = _state.Set(extensionId, accountId, request.Key ?? "", request.Value ?? "", budgets);
            var audit = AuditAllow(request, execution, permission);
            return BrokerResult.Ok(copy, audit);
        }
        catch (QuotaExceededException)
        {
            return Finish(false, "quota_exceeded", request, execution, permission);
        }
    }

    private BrokerResult EvaluateFilesystem(
        BrokerRequest request,
        ExtensionExecutionContext execution,
        string permission,
        JsonElement declaration,
        JsonElement grant)
    {
        // The request is parsed, then its serialized form is checked by the convergence validator.
        // Allowed roots are the intersection of declaration and grant roots, and an empty
        // intersection is refused.
        if (!TryReadFsWatch(request, out var watch, out var parseCode))
            return Finish(false, parseCode!, request, execution, permission, handle: request.Handle);
        using var framed = JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(watch));
        var frameCheck = ExtensionConvergenceEvaluation.Validate(framed.RootElement);
        if (!frameCheck.Ok)
            return Finish(false, frameCheck.Code ?? "path_forbidden", request, execution, permission, handle: watch.Handle);
        var packageId = request.Bundle.ExtensionId ?? "";
        var accountId = execution.AccountId;
        var allowedRoots = ReadRoots(declaration, grant);
        if (allowedRoots.Count == 0)
            return Finish(false, "scope_mismatch", request, execution, permission, handle: watch.Handle);

        return request.Operation switch
        {
            "fs.handle" => EvaluateFsHandle(request, execution, permission, watch, packageId, accountId, allowedRoots, grant),
            "fs.watch" => EvaluateFsWatch(request, execution, permission, watch, packageId, accountId, allowedRoots, grant, declaration),
            "fs.unwatch" => EvaluateFsUnwatch(request, execution, permission, watch, packageId, accountId),
            _ => Finish(false, "unsupported", request, execution, permission)
        };
    }

    private BrokerResult EvaluateFsHandle(
        BrokerRequest request,
        ExtensionExecutionContext execution,
        string permission,
        FsWatchRequest watch,
        string extensionId,
        string accountId,
        IReadOnlyList<string> grantRoots,
        JsonElement grant)
    {
        // The root must normalize and lie inside an allowed root. The handle is bound to the
        // caller, digest, grant id and grant expiry.
        if (!ExtensionFilesystemPaths.TryNormalize(watch.Root, out var normalized) ||
            !ExtensionFilesystemPaths.IsWithinAny(normalized, grantRoots))
            return Finish(false, "path_forbidden", request, execution, permission, handle: watch.Handle);
        var handle = _filesystem.IssueHandle(
            extensionId, accountId, normalized,
            execution.CallingApplicationId, execution.CallingPrincipalId,
            ReadFsDigest(request, grant), permission,
            ReadGrantId(grant), ReadExpiry(grant));
        return BrokerResult.Ok(handle, AuditAllow(request, execution, permission));
    }

    private BrokerResult EvaluateFsWatch(
        BrokerRequest request,
        ExtensionExecutionContext execution,
        string permission,
        FsWatchRequest watch,
        string extensionId,
        string accountId,
        IReadOnlyList<string> grantRoots,
        JsonElement grant,
        JsonElement declaration)
    {
        if (string.IsNullOrWhiteSpace(watch.Handle))
            return Finish(false, "missing_handle", request, execution, permission);
        // The handle must resolve to a root still inside the grant roots, either as a handle
        // issued by this store or as a resource handle.
        if (!TryResolveFsHandle(watch.Handle, extensionId, accountId, request, execution, grantRoots, grant, out var handleRoot))
            return Finish(false, "missing_handle", request, execution, permission, handle: watch.Handle);
        // A recursive watch is allowed if either the declaration or the grant sets recursive.
        // Asking for recursion without it is refused.
        var policyRecursive = ReadRecursive(declaration) || ReadRecursive(grant);
        if (watch.Recursive == true && !policyRecursive)
            return Finish(false, "recursive_forbidden", request, execution, permission, handle: watch.Handle);
        // With no root given, the watch uses the handle's root. Any given root must lie inside
        // both the handle root and a grant root.
        var watchRoot = string.IsNullOrWhiteSpace(watch.Root) ? handleRoot : watch.Root!;
        if (!ExtensionFilesystemPaths.TryNormalize(watchRoot, out var normalizedRoot) ||
            !ExtensionFilesystemPaths.IsWithinRoot(normalizedRoot, handleRoot) ||
            !ExtensionFilesystemPaths.IsWithinAny(normalizedRoot, grantRoots))
            return Finish(false, "path_forbidden", request, execution, permission, handle: watch.Handle);
        try
        {
            var watchId = _filesystem.Watch(watch.Handle!, extensionId, accountId, normalizedRoot,
                watch.Recursive == true && policyRecursive,
                execution.CallingApplicationId, execution.CallingPrincipalId,
                ReadFsDigest(request, grant), permission, ReadGrantId(grant), ReadExpiry(grant), grantRoots);
            return BrokerResult.Ok(watchId, AuditAllow(request, execution, permission));
        }
        catch (QuotaExceededException)
        {
            return Finish(false, "watch_quota", request, execution, permission, handle: watch.Handle);
        }
        catch (InvalidOperationException exception) when (exception.Message is "recursive_forbidden" or "path_forbidden")
        {
            return Finish(false, exception.Message, request, execution, permission, handle: watch.Handle);
        }
    }

    private BrokerResult EvaluateFsUnwatch(
        BrokerRequest request,
        ExtensionExecutionContext execution,
        string permission,
        FsWatchRequest watch,
        string extensionId,
        string accountId)
    {
        // A watch id is required, and the store decides whether the caller owns it.
        if (string.IsNullOrWhiteSpace(watch.WatchId) ||
            !_filesystem.TryUnwatch(watch.WatchId!, extensionId, accountId, watch.Handle, out _))
            return Finish(false, "missing_handle", request, execution, permission, handle: watch.Handle);
        return BrokerResult.Ok(watch.WatchId!, AuditAllow(request, execution, permission));
    }

    private bool TryResolveFsHandle(
        string handle,
        string extensionId,
        string accountId,
        BrokerRequest request,
        ExtensionExecutionContext execution,
        IReadOnlyList<string> grantRoots,
        JsonElement grant,
        out string root)
    {
        // A handle already issued by the store wins, but only while its root stays inside the
        // current grant roots.
        if (_filesystem.TryGetHandle(handle, extensionId, accountId, out var fsHandle))
        {
            root = fsHandle!.Root;
            return ExtensionFilesystemPaths.IsWithinAny(root, grantRoots);
        }
        // Resource handles known to the execution or the bundle are bound to an allowed root.
        if (TryMapResourceHandle(request.Bundle, execution, handle, out var mapped) &&
            ExtensionFilesystemPaths.TryNormalize(mapped!, out var normalized) &&
            ExtensionFilesystemPaths.IsWithinAny(normalized!, grantRoots) &&
            _filesystem.TryBindExisting(handle, extensionId, accountId, normalized!,
                execution.CallingApplicationId, execution.CallingPrincipalId,
                ReadFsDigest(request, grant), "fs.watch",
                ReadGrantId(grant), ReadExpiry(grant)))
        {
            root = normalized!;
            return true;
        }
        root = "";
        return false;
    }

    private static bool TryMapResourceHandle(
        CapabilityBundle bundle,
        ExtensionExecutionContext execution,
        string handle,
        out string? mapped)
    {
        // The execution's resource map is consulted before the bundle's.
        if (execution.ResourceHandles.TryGetValue(handle, out mapped)) return true;
        return bundle.ResourceHandles.TryGetValue(handle, out mapped);
    }

    private static bool TryReadFsWatch(
        BrokerRequest request,
        out FsWatchRequest watch,
        out string? code)
    {
        // Defaults come from request fields. The watch id falls back to the request key.
        watch = new FsWatchRequest
        {
            ContractKind = "fs-watch-request",
            Operation = request.Operation,
            Handle = request.Handle ?? string.Empty,
            Root = request.Root,
            Recursive = request.Recursive,
            WatchId = request.WatchId ?? request.Key
        };
        code = "schema_invalid";
        // A JSON message starting with '{' replaces the defaults entirely. Fields it leaves out
        // are filled in afterwards.
        if (!string.IsNullOrWhiteSpace(request.Message) && request.Message.TrimStart().StartsWith('{'))
        {
            try
            {
                var decoded = JsonSerializer.Deserialize<FsWatchRequest>(request.Message);
                if (decoded is null) return false;
                watch = decoded;
            }
            catch (JsonException) { return false; }
        }
        watch.ContractKind = string.IsNullOrWhiteSpace(watch.ContractKind) ? "fs-watch-request" : watch.ContractKind;
        watch.Operation = string.IsNullOrWhiteSpace(watch.Operation) ? request.Operation : watch.Operation;
        // fs.handle creates a handle, so it gets the "h_pending" placeholder. Other operations
        // without a handle fail.
        if (string.IsNullOrWhiteSpace(watch.Handle))
            watch.Handle = request.Operation == "fs.handle" ? "h_pending" : "";
        if (string.IsNullOrWhiteSpace(watch.WatchId)) watch.WatchId = request.WatchId ?? request.Key;
        if (string.IsNullOrWhiteSpace(watch.Handle) && request.Operation != "fs.handle")
            return false;
        // The parsed operation must equal the request operation, and the contract kind must be
        // "fs-watch-request".
        if (!string.Equals(watch.Operation, request.Operation, StringComparison.Ordinal) ||
            !string.Equals(watch.ContractKind, "fs-watch-request", StringComparison.Ordinal))
            return false;
        code = "allow";
        return true;
    }

    private static bool LooksLikeDaemonFsProxy(BrokerRequest request)
    {
        // Treated as a proxy: rpc: or session- operations, fs.watch/fs.unwatch as Method, such
        // markers in the URL, or a JSON message with maxDepth, sessionId, or path without
        // contractKind.
        if (request.Operation.StartsWith("rpc:", StringComparison.OrdinalIgnoreCase) ||
            request.Operation.Contains("session-", StringComparison.OrdinalIgnoreCase))
            return true;
        if (request.Method is "fs.watch" or "fs.unwatch") return true;
        var url = request.Url ?? "";
        if (url.Contains(":fs.watch", StringComparison.OrdinalIgnoreCase) ||
            url.Contains(":fs.unwatch", StringComparison.OrdinalIgnoreCase) ||
            url.Contains("rpc:fs.", StringComparison.OrdinalIgnoreCase))
            return true;
        var message = request.Message;
        if (string.IsNullOrWhiteSpace(message) || !message.TrimStart().StartsWith('{')) return false;
        try
        {
            using var doc = JsonDocument.Parse(message);
            return doc.RootElement.TryGetProperty("maxDepth", out _) ||
                   doc.RootElement.TryGetProperty("sessionId", out _) ||
                   (doc.RootElement.TryGetProperty("path", out _) && !doc.RootElement.TryGetProperty("contractKind", out _));
        }
        catch (JsonException) { return false; }
    }

    private static List<string> ReadRoots(JsonElement declaration, JsonElement grant) =>
        ExtensionFilesystemPaths.IntersectRoots(ReadRootList(declaration), ReadRootList(grant)).ToList();

    private static string ReadFsDigest(BrokerRequest request, JsonElement grant)
    {
        // The request digest wins, then the grant digest, else empty.
        if (!string.IsNullOrWhiteSpace(request.Digest)) return request.Digest!;
        if (grant.ValueKind == JsonValueKind.Object && grant.TryGetProperty("digest", out var d))
        {
            var value = d.GetString();
            if (!string.IsNullOrEmpty(value)) return value!;
        }
        return "";
    }

    private static string? ReadGrantId(JsonElement grant)
    {
        if (grant.ValueKind == JsonValueKind.Object && grant.TryGetProperty("id", out var id))
        {
            var value = id.GetString();
            if (!string.IsNullOrEmpty(value)) return value!;
        }
        return null;
    }

    private static long? ReadExpiry(JsonElement grant)
    {
        if (grant.ValueKind != JsonValueKind.Object || !grant.TryGetProperty("expiresAt", out var expires)) return null;
        // Only a positive int64 expiresAt counts. Zero, negatives and non-numbers give no expiry.
        return expires.TryGetInt64(out var value) && value > 0 ? value : null;
    }

    public int EvictFilesystemWatches(string? accountId = null, string? packageId = null, string? digest = null) =>
        _filesystem.Evict(accountId, packageId, digest);

    private static List<string> ReadRootList(JsonElement node)
    {
        var list = new List<string>();
        // Root entries are normalized, and entries that are empty or fail normalization are
        // dropped.
        if (!node.TryGetProperty("scope", out var scope) || !scope.TryGetProperty("roots", out var roots) ||
            roots.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var item in roots.EnumerateArray())
        {
            var value = item.GetString();
            if (value is { Length: > 0 } && ExtensionFilesystemPaths.TryNormalize(value, out var normalized))
                list.Add(normalized);
        }
        return list;
    }

    private BrokerResult Finish(
        bool allow,
        string code,
        BrokerRequest request,
        ExtensionExecutionContext execution,
        string? permission,
        string? host = null,
        string? handle = null)
    {
        // Every call writes an audit record. HTTP operations also get the structured error JSON
        // and outcome on denial.
        var audit = new BrokerAuditRecord(allow ? "grant" : "denial", code, request.Operation, permission,
            execution.AccountId, request.Bundle.ExtensionId, host, handle, null, true, execution.CallingApplicationId);
        _audit.Write(audit);
        if (!allow && IsHttpOperation(request.Operation))
        {
            var error = BrokerHttpErrors.ToJson(code);
            return BrokerResult.Denied(code, audit, error, BrokerHttpErrors.OutcomeFor(code));
        }
        return allow ? BrokerResult.Ok(auditRecord: audit) : BrokerResult.Denied(code, audit);
    }

    private static bool IsHttpOperation(string operation) =>
        operation is "http.fetch" or "http.client";

    /// <summary>
    /// Cheap local checks before permission grant or destination pinning.
    /// </summary>
    private BrokerResult? EvaluateHttpDestinationGate(
        BrokerRequest request, ExtensionExecutionContext execution, string permission)
    {
        if (request.Cancellation.IsCancellationRequested)
            return FinishHttp("cancelled", request, execution, permission);
        if (request.Redirect)
            return FinishHttp("redirect", request, execution, permission);

        // An absent URL passes the gate, and later checks deal with it. A present URL must pass
        // the absolute HTTPS check.
        if (string.IsNullOrWhiteSpace(request.Url)) return null;
        if (BrokerHttpDestination.TryValidateAbsoluteHttps(request.Url!, out var uri, out var code)) return null;
        return FinishHttp(code!, request, execution, permission, host: TryHost(uri));
    }

    private BrokerAuditRecord AuditAllow(
        BrokerRequest request,
        ExtensionExecutionContext execution,
        string permission,
        string? host = null)
    {
        // HTTP operations are audited with kind "http" and all others with "grant". The request's
        // handle goes into the record.
        var kind = request.Operation is "http.fetch" or "http.client" ? "http" : "grant";
        var audit = new BrokerAuditRecord(kind, "allow", request.Operation, permission, execution.AccountId,
            request.Bundle.ExtensionId, host, request.Handle, null, true, execution.CallingApplicationId);
        _audit.Write(audit);
        return audit;
    }

    private static bool EscalatedIdentity(BrokerRequest request, ExtensionExecutionContext execution)
    {
        // Empty requested account or extension fields mean no claim. Only a claim that differs
        // from the execution or bundle counts as escalation.
        if (!string.IsNullOrEmpty(request.RequestedAccount) &&
            !string.Equals(request.RequestedAccount, execution.AccountId, StringComparison.Ordinal))
            return true;
        if (!string.IsNullOrEmpty(request.RequestedExtension) && !string.IsNullOrEmpty(request.Bundle.ExtensionId) &&
            !string.Equals(request.RequestedExtension, request.Bundle.ExtensionId, StringComparison.Ordinal))
            return true;
        return false;
    }

    private BrokerResult? TicketStale(BrokerRequest request, ExtensionExecutionContext execution)
    {
        var packageId = request.Bundle.ExtensionId ?? "";
        var digest = request.Digest ?? "";
        // Staleness is checked only for requests with both a package id and a digest, and only for
        // packages with lifecycle state. For example, with p active at d2, a request for d1 gets
        // "digest_not_active".
        if (packageId.Length == 0 || digest.Length == 0) return null;
        if (!HasLifecycle(packageId)) return null;
        if (IsAuthoritative(packageId, digest)) return null;
        return Finish(false, "digest_not_active", request, execution, PermissionIds.ForOperation(request.Operation));
    }

    private bool HasLifecycle(string packageId)
    {
        // A package counts as having lifecycle state if it was revoked or has any authoritative
        // digest. Otherwise the registry is scanned.
        if (_revoked.ContainsKey(packageId)) return true;
        foreach (var subject in _authoritative.Values)
            if (string.Equals(subject.PackageId, packageId, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private BrokerResult? DenyPrivilegedWithoutHostIdentity(
        BrokerRequest request,
        ExtensionExecutionContext execution,
        string permission)
    {
        if (!InvokeCallingIdentity.IsPrivilegedOperation(request.Operation))
            return null;
        // For privileged operations, a declared identity source other than "host" is forged. A
        // blank source still needs a host calling identity.
        if (!string.IsNullOrWhiteSpace(execution.IdentitySource) &&
            !string.Equals(execution.IdentitySource, "host", StringComparison.Ordinal))
            return Finish(false, "forged_identity", request, execution, permission);
        if (!execution.HasHostCallingIdentity)
            return Finish(false, "missing_calling_application", request, execution, permission);
        return null;
    }

    private static System.Text.Json.Nodes.JsonObject BuildOperation(
        BrokerRequest request,
        ExtensionExecutionContext? execution = null)
    {
        var obj = new System.Text.Json.Nodes.JsonObject();
        if (HttpHost.TryGetHost(request.Url, out var host)) obj["host"] = host;
        if (request.Redirect) obj["redirect"] = true;
        if (!string.IsNullOrWhiteSpace(request.Method)) obj["method"] = request.Method;
        if (!string.IsNullOrWhiteSpace(execution?.CallingApplicationId))
            obj["callingApplicationId"] = execution!.CallingApplicationId;
        if (!string.IsNullOrWhiteSpace(request.Root)) obj["root"] = request.Root;
        if (!string.IsNullOrWhiteSpace(request.Handle)) obj["handle"] = request.Handle;
        return obj;
    }

    private static bool HostListed(JsonElement node, string host, bool required = true)
    {
        // Host names must match exactly and case-sensitively. A node without a hosts array passes
        // only when required is false.
        if (!node.TryGetProperty("scope", out var scope) || !scope.TryGetProperty("hosts", out var hosts) ||
            hosts.ValueKind != System.Text.Json.JsonValueKind.Array)
            return !required;
        foreach (var item in hosts.EnumerateArray())
        {
            if (item.GetString() == host) return true;
        }
        return false;
    }

    private static bool MethodListed(JsonElement declaration, string method)
    {
        // A declaration without a methods list allows every method. Otherwise the method must
        // appear in it, ignoring case.
        if (!declaration.TryGetProperty("scope", out var scope) || !scope.TryGetProperty("methods", out var methods) ||
            methods.ValueKind != JsonValueKind.Array)
            return true;
        foreach (var item in methods.EnumerateArray())
            if (string.Equals(item.GetString(), method, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool TryReadPublishRequest(
        BrokerRequest request,
        out ExtensionPublishRequest publish,
        out string code)
    {
        publish = new ExtensionPublishRequest("", 1, "account", "", "{}", null, null);
        code = "schema_invalid";
        var message = request.Message;
        // A JSON message is parsed as a publish request, and any parse failure fails. Without one,
        // EventType and the separate fields are used.
        if (!string.IsNullOrWhiteSpace(message) && message.TrimStart().StartsWith('{'))
        {
            try
            {
                publish = WitMapper.ParsePublishRequest(message);
            }
            catch (JsonException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        else if (!string.IsNullOrWhiteSpace(request.EventType))
        {
            // Defaults: schema version at least 1, subject kind "account", subject id the bundle's
            // account id, data "{}".
            publish = new ExtensionPublishRequest(
                request.EventType!,
                checked((uint)Math.Max(1, request.SchemaVersion ?? 1)),
                request.SubjectKind ?? "account",
                request.SubjectId ?? request.Bundle.AccountId ?? "",
                string.IsNullOrWhiteSpace(request.DataJson) ? "{}" : request.DataJson!,
                request.CorrelationId,
                request.CausationId);
        }
        else
        {
            return false;
        }
        // Type, subject kind and data must be non-blank.
        if (string.IsNullOrWhiteSpace(publish.Type) || string.IsNullOrWhiteSpace(publish.SubjectKind) ||
            string.IsNullOrWhiteSpace(publish.DataJson))
            return false;
        code = "allow";
        return true;
    }

    private static string ReadDigest(BrokerRequest request, ExtensionPublishRequest publish)
    {
        if (!string.IsNullOrWhiteSpace(request.Digest)) return request.Digest!;
        if (request.Bundle.TryFindGrant("events.publish", out var grant) &&
            grant.TryGetProperty("digest", out var d) &&
            d.GetString() is { Length: > 0 } digest)
            return digest!;
        return "";
    }

    private static bool SubjectInDeclaredScope(JsonElement declaration, ExtensionPublishRequest publish, string accountId)
    {
        // An account subject must be the caller's own account. Without a scope object, only that
        // case is accepted.
        if (string.Equals(publish.SubjectKind, "account", StringComparison.Ordinal) &&
            !string.Equals(publish.SubjectId, accountId, StringComparison.Ordinal))
            return false;
        if (!declaration.TryGetProperty("scope", out var scope) || scope.ValueKind != System.Text.Json.JsonValueKind.Object)
            return string.Equals(publish.SubjectKind, "account", StringComparison.Ordinal) &&
                   string.Equals(publish.SubjectId, accountId, StringComparison.Ordinal);
        // Scope account, subjectKind and subjectId restrict only when they are non-empty strings.
        if (scope.TryGetProperty("account", out var account) &&
            account.GetString() is { Length: > 0 } declaredAccount &&
            !string.Equals(declaredAccount, accountId, StringComparison.Ordinal))
            return false;
        if (scope.TryGetProperty("subjectKind", out var subjectKind) &&
            subjectKind.GetString() is { Length: > 0 } declaredKind &&
            !string.Equals(declaredKind, publish.SubjectKind, StringComparison.Ordinal))
            return false;
        if (scope.TryGetProperty("subjectId", out var subjectId) &&
            subjectId.GetString() is { Length: > 0 } declaredSubject &&
            !string.Equals(declaredSubject, publish.SubjectId, StringComparison.Ordinal))
            return false;
        // Project and workspace subjects must appear in the matching id field or array. Other
        // kinds are accepted only as the caller's account.
        if (string.Equals(publish.SubjectKind, "project", StringComparison.Ordinal))
            return ContainsScopedId(scope, "projects", "projectId", publish.SubjectId);
        if (string.Equals(publish.SubjectKind, "workspace", StringComparison.Ordinal))
            return ContainsScopedId(scope, "workspaces", "workspaceId", publish.SubjectId);
        return string.Equals(publish.SubjectKind, "account", StringComparison.Ordinal) &&
               string.Equals(publish.SubjectId, accountId, StringComparison.Ordinal);
    }

    private static bool ContainsScopedId(JsonElement scope, string arrayName, string idName, string subjectId)
    {
        // The single id field is tried first, then each entry of the array, by ordinal equality.
        if (scope.TryGetProperty(idName, out var direct) &&
            string.Equals(direct.GetString(), subjectId, StringComparison.Ordinal))
            return true;
        if (!scope.TryGetProperty(arrayName, out var items) || items.ValueKind != JsonValueKind.Array)
            return false;
        foreach (var item in items.EnumerateArray())
            if (string.Equals(item.GetString(), subjectId, StringComparison.Ordinal))
                return true;
        return false;
    }

    private static bool SchemaVersionAgrees(JsonElement declaration, uint schemaVersion)
    {
        // A top-level schemaVersion wins over one nested in scope.
        if (declaration.TryGetProperty("schemaVersion", out var top) &&
            top.TryGetInt32(out var topVersion))
            return topVersion == schemaVersion;
        if (declaration.TryGetProperty("scope", out var scope) &&
            scope.ValueKind == JsonValueKind.Object &&
            scope.TryGetProperty("schemaVersion", out var nested) &&
            nested.TryGetInt32(out var nestedVersion))
            return nestedVersion == schemaVersion;
        // Unversioned declarations must still be v1 at least.
        return schemaVersion >= 1;
    }

    private static int ReadCausationLimit(JsonElement declaration)
    {
        // The limit is kept between 1 and 8, and defaults to 8.
        if (declaration.TryGetProperty("causationDepthLimit", out var limit) && limit.TryGetInt32(out var value))
            return Math.Clamp(value, 1, 8);
        return 8;
    }

    private static bool TryValidatePayloadJson(string dataJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(dataJson);
            // Scalars such as a bare number or string are refused. Only objects and arrays pass.
            return doc.RootElement.ValueKind is JsonValueKind.Object or JsonValueKind.Array;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private bool TryAdmitPublishRate(string accountId, string packageId, string eventType)
    {
        const int maxPerMinute = 60;
        // Buckets are per UTC minute. Counts rise even when over the limit, so in the same minute
        // the 61st call and every call after it are denied.
        var nowMinute = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 60_000;
        var key = $"{accountId}\n{packageId}\n{eventType}\n{nowMinute}";
        var count = _publishWindow.AddOrUpdate(key, 1, (_, existing) => existing + 1);
        // Opportunistic cleanup of stale minute buckets.
        if (_publishWindow.Count > 256)
            foreach (var stale in _publishWindow.Keys)
                if (long.TryParse(stale.Split('\n')[^1], out var minute) && minute < nowMinute - 1)
                    _publishWindow.TryRemove(stale, out _);
        return count <= maxPerMinute;
    }
}
