using System.Text.Json;
using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.Extensions.Broker;

public sealed partial class ExtensionCapabilityBroker
{
    /// <summary>
    /// http.fetch / http.client, buffered. Order of checks: request shape, URL expansion, declared
    /// host and method, headers and idempotency, DNS pinning, then secret injection and the call.
    /// The secret is fetched only after every non-secret check has passed, and the response is
    /// redacted of it before it is handed back.
    /// </summary>
    private BrokerResult EvaluateHttp(
        BrokerRequest request,
        ExtensionExecutionContext execution,
        string permission,
        SandboxBudgets budgets,
        JsonElement declaration,
        JsonElement grant)
    {
        if (!BrokerHttpSpec.TryCreate(request, budgets, out var spec, out var code))
            return FinishHttp(code, request, execution, permission);
        if (!spec.TryExpandUrl(out var uri, out code))
            return FinishHttp(code, request, execution, permission);
        var host = uri.IdnHost;
        // The host must appear in both the declaration and the grant, but the method is checked
        // against the declaration only.
        if (!HostListed(declaration, host) || !HostListed(grant, host, false) || !MethodListed(declaration, spec.Method))
            return FinishHttp("scope_mismatch", request, execution, permission, host);
        // Runtime header checks win: idempotency is checked only when they return null, so one
        // request reports at most one header code.
        if ((spec.ValidateRuntimeHeaders() ?? spec.ValidateIdempotency()) is { } headerCode)
            return FinishHttp(headerCode, request, execution, permission, host);

        // DNS is resolved once and the addresses are pinned for the connection.
        if (!_dns.TryResolve(host, out var addresses) || addresses.Count == 0)
            return FinishHttp("network", request, execution, permission, host);
        // One forbidden address rejects the whole answer rather than being filtered out, so a
        // mixed answer cannot reach a forbidden address.
        if (addresses.Any(BrokerHttpDestination.IsForbiddenAddress))
            return FinishHttp("rebinding", request, execution, permission, host);
        if (request.Cancellation.IsCancellationRequested)
            return FinishHttp("cancelled", request, execution, permission, host);

        // Case-insensitive copy, so "authorization" from the caller is caught below and an
        // injected header replaces any same-named caller header.
        var headers = new Dictionary<string, string>(spec.Headers, StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(spec.IdempotencyKey)) headers["Idempotency-Key"] = spec.IdempotencyKey!;
        string? injectedSecret = null;
        IReadOnlyList<string> knownValues = [];
        if (!string.IsNullOrEmpty(spec.Handle))
        {
            if (SecretUseDenial(request, execution, spec.Handle!) is { } deniedSecret)
                return FinishHttp(deniedSecret, request, execution, permission, host, spec.Handle);
            if (!_secrets.TryInject(spec.Handle!, request.Bundle.ExtensionId ?? "", execution.AccountId, out injectedSecret,
                request.Digest, execution.ContributionId, execution.CallingApplicationId, execution.ProviderAccountId,
                execution.CallingPrincipalId, execution.SessionId, execution.InvocationId))
                return FinishHttp("scope_mismatch", request, execution, permission, host, spec.Handle);
            // Scheme "header" sends the raw secret; other schemes send the formatted value,
            // falling back to the raw secret when formatting yields null.
            headers[spec.AuthHeader] = string.Equals(spec.AuthScheme, "header", StringComparison.OrdinalIgnoreCase)
                ? injectedSecret
                : BrokerHttpRedaction.Authorization(spec.AuthScheme, injectedSecret)?.ToString() ?? injectedSecret;
            // These values are removed from the response body before it is returned.
            knownValues = BrokerHttpRedaction.KnownCredentialValues(spec.AuthScheme, injectedSecret);
        }
        else if (headers.ContainsKey("Authorization"))
        {
            // Without a handle, a caller-supplied Authorization header is refused, so credentials
            // only ever come from the secret store.
            return FinishHttp("credential_forwarding", request, execution, permission, host);
        }

        BrokerHttpWireResult response;
        try
        {
            // The pinned, de-duplicated addresses travel with the request; the finally clears the
            // secret even when Send throws.
            response = _http.Send(new BrokerHttpWireRequest(spec.Method, uri, addresses.Distinct().ToArray(), headers,
                spec.Body, spec.ContentType, spec.MaxResponseBytes, spec.TimeoutMs), request.Cancellation);
        }
        finally { ZeroSecret(injectedSecret); }

        // Transport outcomes are checked before any status code, with cancellation taking
        // precedence over timeout.
        if (response.Canceled) return FinishHttp("cancelled", request, execution, permission, host);
        if (response.TimedOut) return FinishHttp("timeout", request, execution, permission, host);
        if (response.TooLarge) return FinishHttp("payload_too_large", request, execution, permission, host);
        if (response.NetworkFailure) return FinishHttp("network", request, execution, permission, host);
        // Redirects are never followed; the status travels in the denial.
        if (response.Status is >= 300 and <= 399)
            return FinishHttp("redirect", request, execution, permission, host, httpStatus: response.Status);
        // 429 becomes "rate_limited" with a retry time; any other status outside the accepted
        // range becomes "http_<status>", e.g. "http_503".
        if (response.Status < spec.AcceptedMin || response.Status > spec.AcceptedMax)
            return FinishHttp(response.Status == 429 ? "rate_limited" : $"http_{response.Status}", request, execution,
                permission, host, httpStatus: response.Status,
                retryAfter: BrokerHttpErrors.ParseRetryAfter(response.RetryAfterHeader, response.RateLimitResetHeader, _clock));

        // Only filtered headers and the redacted body are returned.
        var payload = JsonSerializer.Serialize(new
        {
            status = response.Status,
            headers = BrokerHttpRedaction.SafeHeaders(response.Headers),
            body = BrokerHttpRedaction.RedactBody(response.Body, spec.ResponseMode, knownValues),
        }, HostProtocolOptions);
        return BrokerResult.Ok(payload, AuditAllow(request, execution, permission, host), response.Status);
    }
}
