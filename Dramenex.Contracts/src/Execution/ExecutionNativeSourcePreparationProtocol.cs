/*
 * Validates, normalizes, serializes and hashes the JSON frames of a native-source preparation
 * call: the request, the gateway's response, the fetch authorization and the evidence-refresh
 * envelope. Each Parse method caps the raw byte size, deserializes with strict options, then runs
 * the matching Require method, so a decoded frame is either fully checked or an exception carrying
 * a short code is thrown. The Require methods share RequireScope, SameScope and the format
 * helpers, and the clock-dependent ones first re-validate the request against the supplied current
 * time. Digests are SHA-256 over a fixed-order JSON rendering, which ties a response to its
 * request and a verify request to an earlier receipt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Execution;

/// <summary>
/// Nucleus-owned contract for an agent-gateway native-source preparation/verification call.
///
/// This Contracts boundary does not select natural executables, perform filesystem I/O, resolve
/// credentials, prepare sources, reap processes, attempt submission, write accounting, or choose a
/// command string. It only defines the deterministic contract consumed by the separately-owned
/// agent-gateway adapter and validates each strictly decoded frame before that adapter performs IO.
/// </summary>
public static class ExecutionNativeSourcePreparationProtocol
{
    /// <summary>
    /// The contract version is compared ordinally in both request validators, so any other spelling
    /// or casing fails with unsupported_contract_version.
    /// </summary>
    public const string ContractVersion = "dramenex.execution.native-source.v1";
    public const string PrepareMode = "prepare";
    public const string VerifyMode = "verify";
    public const string WindowsOperatingSystem = "windows";
    public const string LinuxOperatingSystem = "linux";
    public const string ProcessCapability = "process";
    public const string UntrustedSourceTrust = "untrusted";
    /// <summary>
    /// A cap of 131,072 bytes (128 KiB). It is applied to every parsed frame before deserialization
    /// and to the serialized evidence refresh, and the same checks also reject zero-length input.
    /// </summary>
    public const int MaximumJsonBytes = 131_072;
    /// <summary>
    /// Upper bound on the UTF-8 byte count of the prepare-mode HTTP authorization value. It is
    /// checked before the regex runs.
    /// </summary>
    public const int MaximumAuthorizationHeaderBytes = 8_192;
    /// <summary>
    /// 120,000 ms (two minutes) is the largest allowed span from issued to expires, for both the
    /// request and the authorization.
    /// </summary>
    public const long MaximumTtlMilliseconds = 120_000;
    /// <summary>
    /// 1,200,000 ms (twenty minutes) is the largest scope TimeoutMs, and the smallest accepted
    /// value is 1.
    /// </summary>
    public const int MaximumTimeoutMilliseconds = 1_200_000;

    /// <summary>
    /// Every pattern is anchored with \A and \z, so the whole string must match and, unlike $, a
    /// trailing newline is not accepted. Identifiers are 1 to 128 characters: a letter or digit
    /// first, then letters, digits, dot, underscore or hyphen.
    /// </summary>
    private static readonly Regex IdentifierPattern = new(
        "\\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Principals follow the identifier shape but also allow colons and run to 256 characters.
    /// </summary>
    private static readonly Regex PrincipalPattern = new(
        "\\A[A-Za-z0-9][A-Za-z0-9._:-]{0,255}\\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Operation keys may reach 384 characters. RequireScope also pins the exact value to run, node
    /// and attempt number.
    /// </summary>
    private static readonly Regex OperationKeyPattern = new(
        "\\A[A-Za-z0-9][A-Za-z0-9._:-]{0,383}\\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Tokens are used for the logical executable, versions and architecture. They also allow plus
    /// signs and run to 128 characters.
    /// </summary>
    private static readonly Regex TokenPattern = new(
        "\\A[A-Za-z0-9][A-Za-z0-9._+-]{0,127}\\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly 40 lowercase hex characters, so uppercase hex is rejected. This pattern is used for
    /// both CommitSha and TreeSha40.
    /// </summary>
    private static readonly Regex CommitPattern = new(
        "\\A[a-f0-9]{40}\\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// A nonce is exactly 32 lowercase hex characters.
    /// </summary>
    private static readonly Regex NoncePattern = new(
        "\\A[a-f0-9]{32}\\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// The digest format matches what Hash produces: the sha256: prefix followed by 64 lowercase
    /// hex characters.
    /// </summary>
    private static readonly Regex DigestPattern = new(
        "\\Asha256:[a-f0-9]{64}\\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// SourceContentHash is 64 lowercase hex characters with no prefix, so a value in digest format
    /// fails here.
    /// </summary>
    private static readonly Regex ContentHashPattern = new(
        "\\A[a-f0-9]{64}\\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// A scheme of 1 to 32 characters starting with a letter, exactly one space, then 1 to 8190
    /// printable non-space ASCII characters. For example, "Bearer abc" passes, while "Bearer a b",
    /// a double space or a leading space fails.
    /// </summary>
    private static readonly Regex AuthorizationPattern = new(
        "\\A[A-Za-z][A-Za-z0-9_-]{0,31} [\\x21-\\x7E]{1,8190}\\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Web defaults give camelCase property names, and case-insensitive matching is switched back
    /// off. Any JSON member without a matching property, or nesting deeper than 24, makes
    /// deserialization throw, and the Parse methods report that as invalid_json.
    /// </summary>
    private static readonly JsonSerializerOptions StrictJson = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 24
    };
    /// <summary>
    /// A denied response must carry one of these codes, compared ordinally. Case variants or
    /// unlisted codes fail with invalid_denied_response.
    /// </summary>
    private static readonly HashSet<string> DenialCodes = new(StringComparer.Ordinal)
    {
        "authority_denied",
        "binding_mismatch",
        "expired",
        "materialization_failed",
        "replay_rejected",
        "source_unavailable",
        "toolchain_unavailable",
        "validation_failed"
    };

    /// <summary>
    /// Full request check against the supplied clock. The rules run in order, so the first failing
    /// rule decides the code. It returns a copy whose Scope is a fresh instance, so the caller's
    /// scope object is not shared with the result.
    /// </summary>
    public static ExecutionNativeSourcePreparationRequest RequireRequest(
        ExecutionNativeSourcePreparationRequest request,
        long nowUnixMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (!string.Equals(request.ContractVersion, ContractVersion, StringComparison.Ordinal))
        {
            throw Invalid("unsupported_contract_version");
        }

        if (request.Mode is not (PrepareMode or VerifyMode))
        {
            throw Invalid("invalid_mode");
        }

        if (request.Nonce is null || !NoncePattern.IsMatch(request.Nonce))
        {
            throw Invalid("invalid_nonce");
        }

        if (request.Scope is null)
        {
            throw Invalid("missing_scope");
        }

        RequireScope(request.Scope);

        // The lifetime must start after zero and span at most the TTL cap. For example, issued
        // 1,000 and expires 121,000 gives 120,000 ms and passes, while expires 121,001 fails.
        if (request.IssuedAtUnixMilliseconds <= 0
            || request.ExpiresAtUnixMilliseconds <= request.IssuedAtUnixMilliseconds
            || request.ExpiresAtUnixMilliseconds - request.IssuedAtUnixMilliseconds > MaximumTtlMilliseconds)
        {
            throw Invalid("invalid_request_lifetime");
        }

        // A clock value of zero or below is reported as request_from_future. A request issued even
        // one millisecond after now also fails here.
        if (nowUnixMilliseconds <= 0 || request.IssuedAtUnixMilliseconds > nowUnixMilliseconds)
        {
            throw Invalid("request_from_future");
        }

        // Expiry is exclusive: when now equals ExpiresAt, the request is already expired.
        if (request.ExpiresAtUnixMilliseconds <= nowUnixMilliseconds)
        {
            throw Invalid("request_expired");
        }

        // Prepare requests must not carry a receipt digest. Verify requests must carry one in
        // digest format, and RequireResponse later compares it with the digest of the returned
        // receipt.
        if (request.Mode == PrepareMode)
        {
            if (request.ReceiptDigest is not null)
            {
                throw Invalid("unexpected_receipt_digest");
            }
        }
        else
        {
            RequireDigest(request.ReceiptDigest, "receipt_digest_required");
        }

        // The record `with` expression builds new instances. Only the scope gets its own copy; any
        // other reference-typed members of the request are carried over as the same objects.
        return request with { Scope = request.Scope with { } };
    }

    /// <summary>
    /// Validates a response against the request it answers. The request is re-checked with the same
    /// clock, so a response that arrives after the request expired fails with request_expired
    /// before any response rule runs.
    /// </summary>
    public static ExecutionNativeSourcePreparationResponse RequireResponse(
        ExecutionNativeSourcePreparationResponse response,
        ExecutionNativeSourcePreparationRequest request,
        long nowUnixMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(response);
        var validatedRequest = RequireRequest(request, nowUnixMilliseconds);

        if (!string.Equals(response.Nonce, validatedRequest.Nonce, StringComparison.Ordinal))
        {
            throw Invalid("response_nonce_mismatch");
        }

        // The response must echo ComputeRequestDigest of the validated request. That digest covers
        // the nonce, lifetime, mode, scope and receipt digest, so a response replayed for a
        // different request fails here even when the nonce matches.
        if (!string.Equals(
                response.RequestDigest,
                ComputeRequestDigest(validatedRequest),
                StringComparison.Ordinal))
        {
            throw Invalid("response_request_digest_mismatch");
        }

        // ValidatedAt must fall inside the request's issued-to-expires window, with both ends
        // inclusive, and must not be later than now.
        if (response.ValidatedAtUnixMilliseconds < validatedRequest.IssuedAtUnixMilliseconds
            || response.ValidatedAtUnixMilliseconds > validatedRequest.ExpiresAtUnixMilliseconds
            || response.ValidatedAtUnixMilliseconds > nowUnixMilliseconds)
        {
            throw Invalid("invalid_response_time");
        }

        // An accepted response carries a receipt and no denial code. Any other response is treated
        // as denied and must carry a listed denial code and no receipt.
        if (response.Accepted)
        {
            if (response.DenialCode is not null || response.Receipt is null)
            {
                throw Invalid("invalid_accepted_response");
            }

            // RequireReceipt requires the receipt scope to equal the request scope field by field,
            // in addition to its own content checks.
            var receipt = RequireReceipt(response.Receipt, validatedRequest.Scope);
            if (receipt.PreparedAtUnixMilliseconds > response.ValidatedAtUnixMilliseconds)
            {
                throw Invalid("invalid_prepared_at");
            }

            // In verify mode, the recomputed receipt digest must equal the digest the request was
            // issued with. In prepare mode the digest is computed, which re-runs the receipt
            // checks, but it is not compared with anything.
            var receiptDigest = ComputeReceiptDigest(receipt);
            if (validatedRequest.Mode == VerifyMode
                && !string.Equals(
                    validatedRequest.ReceiptDigest,
                    receiptDigest,
                    StringComparison.Ordinal))
            {
                throw Invalid("receipt_digest_mismatch");
            }

            // Returns the response with the normalized receipt copy from RequireReceipt in place
            // of the decoded one.
            return response with { Receipt = receipt };
        }

        if (response.Receipt is not null
            || response.DenialCode is null
            || !DenialCodes.Contains(response.DenialCode))
        {
            throw Invalid("invalid_denied_response");
        }

        return response;
    }

    /// <summary>
    /// Validates the fetch authority handed to the adapter for one request. The authorization scope
    /// must equal the request scope, and the repository URL must pass the canonical repository
    /// checks in both modes.
    /// </summary>
    public static ExecutionNativeSourcePreparationAuthorization RequireAuthorization(
        ExecutionNativeSourcePreparationAuthorization authorization,
        ExecutionNativeSourcePreparationRequest request,
        long nowUnixMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        var validatedRequest = RequireRequest(request, nowUnixMilliseconds);

        if (authorization.Scope is null || !SameScope(authorization.Scope, validatedRequest.Scope))
        {
            throw Invalid("authorization_scope_mismatch");
        }

        RequireRepositoryUrl(authorization.CanonicalRepositoryUrl, "invalid_repository_url");

        // Verify mode must carry none of the three fetch fields, while prepare mode must carry all
        // three. Each missing field in prepare mode yields the same code.
        if (validatedRequest.Mode == VerifyMode)
        {
            if (authorization.GitTransportUrl is not null
                || authorization.GatewayOrigin is not null
                || authorization.HttpAuthorization is not null)
            {
                throw Invalid("verify_authorization_contains_fetch_authority");
            }
        }
        else
        {
            if (authorization.GitTransportUrl is null)
            {
                throw Invalid("prepare_authorization_missing_fetch_authority");
            }
            if (authorization.GatewayOrigin is null)
            {
                throw Invalid("prepare_authorization_missing_fetch_authority");
            }
            if (authorization.HttpAuthorization is null)
            {
                throw Invalid("prepare_authorization_missing_fetch_authority");
            }

            // The gateway origin must be scheme and host only. The transport URL is parsed again
            // because the Uri returned for it above is not kept, and the two URLs must then share
            // scheme, host and port.
            RequireHttpsUri(authorization.GitTransportUrl, "invalid_git_transport_url");
            var origin = RequireHttpsUri(
                authorization.GatewayOrigin,
                "invalid_gateway_origin",
                requireOriginOnly: true);
            if (!Uri.TryCreate(
                    authorization.GitTransportUrl,
                    UriKind.Absolute,
                    out var transport) || !SameOrigin(origin, transport))
            {
                throw Invalid("git_transport_gateway_mismatch");
            }

            // The byte length is measured before matching, so an oversized value fails without
            // running the regex. The pattern admits only printable ASCII, so for any value that
            // passes, characters and bytes coincide.
            var utf8AuthorizationLength = Encoding.UTF8.GetByteCount(
                authorization.HttpAuthorization);
            if (utf8AuthorizationLength > MaximumAuthorizationHeaderBytes
                || !AuthorizationPattern.IsMatch(authorization.HttpAuthorization))
            {
                throw Invalid("invalid_http_authorization");
            }
        }

        // The authorization window must sit inside the request window. It must be issued no
        // earlier and expire no later than the request, span more than zero and at most 120,000
        // ms, already be issued at now, and not yet be expired.
        if (authorization.IssuedAtUnixMilliseconds
                < validatedRequest.IssuedAtUnixMilliseconds
            || authorization.ExpiresAtUnixMilliseconds
                > validatedRequest.ExpiresAtUnixMilliseconds
            || authorization.ExpiresAtUnixMilliseconds
                <= authorization.IssuedAtUnixMilliseconds
            || authorization.ExpiresAtUnixMilliseconds
                - authorization.IssuedAtUnixMilliseconds
                > MaximumTtlMilliseconds
            || authorization.IssuedAtUnixMilliseconds > nowUnixMilliseconds
            || authorization.ExpiresAtUnixMilliseconds <= nowUnixMilliseconds)
        {
            throw Invalid("invalid_authorization_lifetime");
        }

        // Returns a copy carrying a fresh scope instance.
        return authorization with
        {
            Scope = authorization.Scope with { }
        };
    }

    /// <summary>
    /// The size check runs on the raw bytes before deserializing. A JSON literal null deserializes
    /// to null and yields request_required. Only JsonException is wrapped as invalid_json; protocol
    /// exceptions thrown by RequireRequest pass through the catch unchanged.
    /// </summary>
    public static ExecutionNativeSourcePreparationRequest ParseRequestJson(
        ReadOnlySpan<byte> json,
        long nowUnixMilliseconds)
    {
        if (json.Length > MaximumJsonBytes || json.Length == 0)
        {
            throw Invalid("json_size_invalid");
        }

        try
        {
            var request = JsonSerializer.Deserialize<
                ExecutionNativeSourcePreparationRequest>(json, StrictJson)
                ?? throw Invalid("request_required");
            return RequireRequest(request, nowUnixMilliseconds);
        }
        catch (JsonException exception)
        {
            throw Invalid("invalid_json", exception);
        }
    }

    /// <summary>
    /// Same flow as ParseRequestJson. The caller supplies the request it sent, which
    /// RequireResponse re-validates against the clock and hashes for the binding check.
    /// </summary>
    public static ExecutionNativeSourcePreparationResponse ParseResponseJson(
        ReadOnlySpan<byte> json,
        ExecutionNativeSourcePreparationRequest request,
        long nowUnixMilliseconds)
    {
        if (json.Length > MaximumJsonBytes || json.Length == 0)
        {
            throw Invalid("json_size_invalid");
        }

        try
        {
            var response = JsonSerializer.Deserialize<
                ExecutionNativeSourcePreparationResponse>(json, StrictJson)
                ?? throw Invalid("response_required");
            return RequireResponse(response, request, nowUnixMilliseconds);
        }
        catch (JsonException exception)
        {
            throw Invalid("invalid_json", exception);
        }
    }

    /// <summary>
    /// Same size check, strict decoding and error mapping, followed by RequireAuthorization against
    /// the supplied request.
    /// </summary>
    public static ExecutionNativeSourcePreparationAuthorization ParseAuthorizationJson(
        ReadOnlySpan<byte> json,
        ExecutionNativeSourcePreparationRequest request,
        long nowUnixMilliseconds)
    {
        if (json.Length > MaximumJsonBytes || json.Length == 0)
        {
            throw Invalid("json_size_invalid");
        }

        try
        {
            var authorization = JsonSerializer.Deserialize<
                ExecutionNativeSourcePreparationAuthorization>(json, StrictJson)
                ?? throw Invalid("authorization_required");
            return RequireAuthorization(authorization, request, nowUnixMilliseconds);
        }
        catch (JsonException exception)
        {
            throw Invalid("invalid_json", exception);
        }
    }

    /// <summary>
    /// Uses the clock-free checks, so a well-formed request that is past its expiry still
    /// serializes. The output is not measured against MaximumJsonBytes here.
    /// </summary>
    public static byte[] SerializeRequestJson(
        ExecutionNativeSourcePreparationRequest request)
    {
        var validated = RequireRequestWithoutClock(request);
        return JsonSerializer.SerializeToUtf8Bytes(validated, StrictJson);
    }

    /// <summary>
    /// Serializes with the strict options' camelCase naming. A null response throws
    /// response_required.
    /// </summary>
    public static byte[] SerializeResponseJson(
        ExecutionNativeSourcePreparationResponse response)
    {
        return JsonSerializer.SerializeToUtf8Bytes(
            response ?? throw Invalid("response_required"),
            StrictJson);
    }

    /// <summary>
    /// Serializes with the strict options. A null authorization throws authorization_required.
    /// </summary>
    public static byte[] SerializeAuthorizationJson(
        ExecutionNativeSourcePreparationAuthorization authorization)
    {
        return JsonSerializer.SerializeToUtf8Bytes(
            authorization ?? throw Invalid("authorization_required"),
            StrictJson);
    }

    /// <summary>
    /// Validates the envelope the gateway adapter sends to a separately-owned evidence client.
    /// The envelope is transport-private and deliberately contains neither source-service credentials
    /// nor gateway HTTP authority.
    /// </summary>
    public static ExecutionNativeSourcePreparationEvidenceRefresh RequireEvidenceRefresh(
        ExecutionNativeSourcePreparationEvidenceRefresh refresh,
        long nowUnixMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(refresh);
        if (refresh.Request is null || refresh.Response is null)
        {
            throw Invalid("evidence_refresh_required");
        }

        // Refresh envelopes are valid only for verify requests. As a result, whenever the response
        // is accepted, its receipt digest is compared with the request's.
        var request = RequireRequest(refresh.Request, nowUnixMilliseconds);
        if (request.Mode != VerifyMode)
        {
            throw Invalid("evidence_refresh_requires_verify_mode");
        }

        var response = RequireResponse(refresh.Response, request, nowUnixMilliseconds);
        // Returns the envelope holding the validated request and response copies instead of the
        // decoded ones.
        return refresh with { Request = request, Response = response };
    }

    /// <summary>
    /// Same flow as the other Parse methods. A JSON literal null yields evidence_refresh_required.
    /// </summary>
    public static ExecutionNativeSourcePreparationEvidenceRefresh
        ParseEvidenceRefreshJson(ReadOnlySpan<byte> json, long nowUnixMilliseconds)
    {
        if (json.Length > MaximumJsonBytes || json.Length == 0)
        {
            throw Invalid("json_size_invalid");
        }

        try
        {
            var refresh = JsonSerializer.Deserialize<
                ExecutionNativeSourcePreparationEvidenceRefresh>(json, StrictJson)
                ?? throw Invalid("evidence_refresh_required");
            return RequireEvidenceRefresh(refresh, nowUnixMilliseconds);
        }
        catch (JsonException exception)
        {
            throw Invalid("invalid_json", exception);
        }
    }

    /// <summary>
    /// Validates with the clock, then checks the output length against the 131,072-byte cap that
    /// ParseEvidenceRefreshJson applies, so the emitted bytes pass the receiving side's size check.
    /// </summary>
    public static byte[] SerializeEvidenceRefreshJson(
        ExecutionNativeSourcePreparationEvidenceRefresh refresh,
        long nowUnixMilliseconds)
    {
        var validated = RequireEvidenceRefresh(refresh, nowUnixMilliseconds);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(validated, StrictJson);
        if (bytes.Length > MaximumJsonBytes)
        {
            throw Invalid("json_size_invalid");
        }
        return bytes;
    }

    /// <summary>
    /// Computes the frame binding independently of field order and whitespace. Callers pass an exact
    /// parsed frame; this method does not trim or normalize caller data before hashing.
    /// </summary>
    public static string ComputeRequestDigest(
        ExecutionNativeSourcePreparationRequest request)
    {
        // Validates without the clock, so a digest can be computed for any well-formed request
        // regardless of time. Properties are written by hand in a fixed order, so the digest does
        // not depend on record member order or serializer options, and a missing receipt digest is
        // written as an explicit null.
        var validated = RequireRequestWithoutClock(request);
        using var stream = new MemoryStream();
        // The inner using disposes the writer, which flushes its buffered output into the stream
        // before ToArray reads it.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("contractVersion", validated.ContractVersion);
            writer.WriteString("mode", validated.Mode);
            writer.WriteString("nonce", validated.Nonce);
            writer.WriteNumber("issuedAtUnixMilliseconds", validated.IssuedAtUnixMilliseconds);
            writer.WriteNumber("expiresAtUnixMilliseconds", validated.ExpiresAtUnixMilliseconds);
            writer.WritePropertyName("scope");
            WriteScope(writer, validated.Scope);
            if (validated.ReceiptDigest is null)
            {
                writer.WriteNull("receiptDigest");
            }
            else
            {
                writer.WriteString("receiptDigest", validated.ReceiptDigest);
            }
            writer.WriteEndObject();
        }

        // Hashes the compact UTF-8 JSON bytes that the writer produced.
        return Hash(stream.ToArray());
    }

    /// <summary>
    /// Computes the digest over validated receipt content only. The Response envelope, including its
    /// outer request digest, is deliberately excluded from this value.
    /// </summary>
    public static string ComputeReceiptDigest(
        ExecutionNativeSourcePreparationReceipt receipt)
    {
        // Passes the receipt's own scope as the expected scope, so the scope equality check cannot
        // fail here. A null receipt throws ArgumentNullException inside RequireReceipt. Changing
        // any field written below changes the digest, and a verify request pinned to the earlier
        // digest then fails.
        var validated = RequireReceipt(receipt, receipt?.Scope);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("scope");
            WriteScope(writer, validated.Scope);
            writer.WriteString("receiptId", validated.ReceiptId);
            writer.WriteNumber(
                "preparedAtUnixMilliseconds",
                validated.PreparedAtUnixMilliseconds);
            writer.WriteString("canonicalRepositoryUrl", validated.CanonicalRepositoryUrl);
            writer.WriteString(
                "materializedWorkspaceRoot",
                validated.MaterializedWorkspaceRoot);
            writer.WriteString("sourceRoot", validated.SourceRoot);
            writer.WriteString("treeSha40", validated.TreeSha40);
            writer.WriteString("pinnedTreeDigest", validated.PinnedTreeDigest);
            writer.WriteString("sourceClosureDigest", validated.SourceClosureDigest);
            writer.WriteString("materializationDigest", validated.MaterializationDigest);
            writer.WritePropertyName("toolchain");
            WriteToolchain(writer, validated.Toolchain);
            writer.WriteString("sourceTrust", validated.SourceTrust);
            writer.WriteEndObject();
        }

        return Hash(stream.ToArray());
    }

    /// <summary>
    /// Applies the same rules and codes in the same order as RequireRequest, but without the three
    /// clock-based checks. It backs ComputeRequestDigest and SerializeRequestJson, which therefore
    /// accept requests regardless of the current time.
    /// </summary>
    private static ExecutionNativeSourcePreparationRequest RequireRequestWithoutClock(
        ExecutionNativeSourcePreparationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!string.Equals(request.ContractVersion, ContractVersion, StringComparison.Ordinal))
        {
            throw Invalid("unsupported_contract_version");
        }
        if (request.Mode is not (PrepareMode or VerifyMode))
        {
            throw Invalid("invalid_mode");
        }
        if (request.Nonce is null || !NoncePattern.IsMatch(request.Nonce))
        {
            throw Invalid("invalid_nonce");
        }
        if (request.Scope is null)
        {
            throw Invalid("missing_scope");
        }
        RequireScope(request.Scope);

        if (request.IssuedAtUnixMilliseconds <= 0
            || request.ExpiresAtUnixMilliseconds <= request.IssuedAtUnixMilliseconds
            || request.ExpiresAtUnixMilliseconds - request.IssuedAtUnixMilliseconds > MaximumTtlMilliseconds)
        {
            throw Invalid("invalid_request_lifetime");
        }
        if (request.Mode == PrepareMode && request.ReceiptDigest is not null)
        {
            throw Invalid("unexpected_receipt_digest");
        }
        if (request.Mode == VerifyMode)
        {
            RequireDigest(request.ReceiptDigest, "receipt_digest_required");
        }

        return request with { Scope = request.Scope with { } };
    }

    /// <summary>
    /// Checks every scope field and throws that field's own code at the first failure. The target
    /// id and execution environment id must be the same string.
    /// </summary>
    private static void RequireScope(ExecutionNativeSourcePreparationScope scope)
    {
        RequireIdentifier(scope.AccountId, "invalid_account_id");
        RequireIdentifier(scope.RunId, "invalid_run_id");
        RequireIdentifier(scope.NodeId, "invalid_node_id");
        RequireIdentifier(scope.AttemptId, "invalid_attempt_id");
        RequireIdentifier(scope.ProjectId, "invalid_project_id");
        RequireIdentifier(scope.WorkspaceId, "invalid_workspace_id");
        RequireIdentifier(scope.TargetId, "invalid_target_id");
        RequireIdentifier(scope.MachineId, "invalid_machine_id");
        RequireIdentifier(scope.ExecutionEnvironmentId, "invalid_execution_environment_id");
        if (!string.Equals(
                scope.TargetId,
                scope.ExecutionEnvironmentId,
                StringComparison.Ordinal))
        {
            throw Invalid("target_environment_mismatch");
        }

        RequirePrincipal(scope.PrincipalId, "invalid_principal_id");
        RequireIdentifier(scope.DefinitionId, "invalid_definition_id");
        RequireIdentifier(scope.InstanceId, "invalid_instance_id");
        RequireIdentifier(scope.VersionId, "invalid_version_id");
        if (scope.SourceContentHash is null || !ContentHashPattern.IsMatch(scope.SourceContentHash))
        {
            throw Invalid("invalid_source_content_hash");
        }
        // AttemptNumber and WriterFencingToken start at 1; zero and negative values fail.
        if (scope.AttemptNumber < 1)
        {
            throw Invalid("invalid_attempt_number");
        }
        if (scope.WriterFencingToken < 1)
        {
            throw Invalid("invalid_writer_fencing_token");
        }
        RequirePrincipal(scope.OriginalExecutionOwner, "invalid_original_execution_owner");
        // The key must equal run, node and attempt number joined by colons. For example, RunId r1,
        // NodeId n2 and AttemptNumber 3 require exactly "r1:n2:3". A null key is matched as empty,
        // so it fails the pattern instead of throwing.
        if (!OperationKeyPattern.IsMatch(scope.OperationKey ?? string.Empty)
            || !string.Equals(
                scope.OperationKey,
                $"{scope.RunId}:{scope.NodeId}:{scope.AttemptNumber}",
                StringComparison.Ordinal))
        {
            throw Invalid("operation_key_mismatch");
        }

        // Only the exact lowercase strings "windows" and "linux" are accepted.
        if (scope.TargetOperatingSystem is not (WindowsOperatingSystem or LinuxOperatingSystem))
        {
            throw Invalid("unsupported_target_operating_system");
        }

        // Windows allows trusted-host-v1 or windows-lpac-v1, and Linux allows linux-podman-v1 or
        // linux-mxc-bwrap-v1. RequireToolchain later requires the proof to name this same profile.
        if (!IsIsolationProfileForOperatingSystem(
                scope.TargetIsolationProfile,
                scope.TargetOperatingSystem))
        {
            throw Invalid("target_isolation_profile_mismatch");
        }

        // Whether the path is canonical and absolute is decided by ExecutionNativeRemotePaths for
        // the target operating system.
        RequireCanonicalPath(
            scope.DeclaredWorkspaceRoot,
            "invalid_declared_workspace_root",
            scope.TargetOperatingSystem);

        RequireIdentifier(scope.RepositoryId, "invalid_repository_id");
        if (scope.CommitSha is null || !CommitPattern.IsMatch(scope.CommitSha))
        {
            throw Invalid("invalid_commit_sha");
        }

        RequireIdentifier(scope.ToolchainId, "invalid_toolchain_id");
        // The version must be a token and must not be one of the floating labels below, compared
        // ignoring case. For example, "HEAD" and "Latest" both fail.
        RequireExactVersion(scope.ToolchainVersion, "invalid_toolchain_version");
        if (!TokenPattern.IsMatch(scope.LogicalExecutable ?? string.Empty))
        {
            throw Invalid("invalid_logical_executable");
        }
        // Relative working-directory rules depend on the operating system, because Windows adds
        // segment restrictions.
        RequireSafeRelativeWorkingDirectory(
            scope.WorkingDirectoryRelative,
            scope.TargetOperatingSystem);
        // The pattern accepts 1 through 1,200,000 inclusive, so 0 and 1,200,001 both fail.
        if (scope.TimeoutMs is < 1 or > MaximumTimeoutMilliseconds)
        {
            throw Invalid("invalid_timeout_ms");
        }
        RequireDigest(scope.InvocationDigest, "invalid_invocation_digest");
        RequireDigest(scope.PermissionsDigest, "invalid_permissions_digest");
    }

    /// <summary>
    /// Validates a receipt and returns a normalized copy. The receipt's scope must itself be valid
    /// and equal the expected scope; a null expected scope counts as a mismatch.
    /// </summary>
    private static ExecutionNativeSourcePreparationReceipt RequireReceipt(
        ExecutionNativeSourcePreparationReceipt receipt,
        ExecutionNativeSourcePreparationScope? expectedScope)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        if (receipt.Scope is null)
        {
            throw Invalid("missing_receipt_scope");
        }
        RequireScope(receipt.Scope);

        if (expectedScope is null || !SameScope(receipt.Scope, expectedScope))
        {
            throw Invalid("receipt_scope_mismatch");
        }

        RequireIdentifier(receipt.ReceiptId, "invalid_receipt_id");
        // Only a positive PreparedAt passes here. RequireResponse separately bounds it by the
        // response's ValidatedAt.
        if (receipt.PreparedAtUnixMilliseconds <= 0)
        {
            throw Invalid("invalid_prepared_at");
        }
        RequireRepositoryUrl(receipt.CanonicalRepositoryUrl, "invalid_repository_url");

        var operatingSystem = receipt.Scope.TargetOperatingSystem;
        RequireCanonicalPath(
            receipt.MaterializedWorkspaceRoot,
            "invalid_materialized_workspace_root",
            operatingSystem);
        RequireCanonicalPath(
            receipt.SourceRoot,
            "invalid_source_root",
            operatingSystem);
        // The source root must lie strictly inside the materialized workspace root. IsWithin must
        // report true and IsEqual false, so a source root equal to the workspace root fails.
        if (ExecutionNativeRemotePaths.IsEqual(
                receipt.SourceRoot,
                receipt.MaterializedWorkspaceRoot,
                operatingSystem)
            || !ExecutionNativeRemotePaths.IsWithin(
                receipt.SourceRoot,
                receipt.MaterializedWorkspaceRoot,
                operatingSystem))
        {
            throw Invalid("source_root_outside_materialized_workspace");
        }
        if (!CommitPattern.IsMatch(receipt.TreeSha40 ?? string.Empty))
        {
            throw Invalid("invalid_tree_sha");
        }
        RequireDigest(receipt.PinnedTreeDigest, "invalid_pinned_tree_digest");
        RequireDigest(receipt.SourceClosureDigest, "invalid_source_closure_digest");
        RequireDigest(receipt.MaterializationDigest, "invalid_materialization_digest");
        // The value must be exactly "untrusted"; string inequality in C# is ordinal, so
        // "Untrusted" fails.
        if (receipt.SourceTrust != UntrustedSourceTrust)
        {
            throw Invalid("invalid_source_trust");
        }

        // Returns a copy with a fresh scope instance and the normalized toolchain proof.
        var toolchain = RequireToolchain(receipt.Toolchain, receipt.Scope);
        return receipt with
        {
            Scope = receipt.Scope with { },
            Toolchain = toolchain
        };
    }

    /// <summary>
    /// Checks that the toolchain proof matches the scope and is internally consistent, and returns
    /// a copy whose capabilities list is detached from the decoded one.
    /// </summary>
    private static ExecutionNativeSourcePreparationToolchainProof RequireToolchain(
        ExecutionNativeSourcePreparationToolchainProof toolchain,
        ExecutionNativeSourcePreparationScope scope)
    {
        ArgumentNullException.ThrowIfNull(toolchain);
        // Id, declared Version, ObservedVersion and LogicalExecutable must all equal the scope's
        // values. Both version fields are compared with the scope's ToolchainVersion, so the
        // observed and declared versions must agree.
        if (!string.Equals(toolchain.Id, scope.ToolchainId, StringComparison.Ordinal)
            || !string.Equals(toolchain.Version, scope.ToolchainVersion, StringComparison.Ordinal)
            || !string.Equals(
                toolchain.ObservedVersion,
                scope.ToolchainVersion,
                StringComparison.Ordinal)
            || !string.Equals(
                toolchain.LogicalExecutable,
                scope.LogicalExecutable,
                StringComparison.Ordinal))
        {
            throw Invalid("toolchain_identity_mismatch");
        }
        var targetOperatingSystem = scope.TargetOperatingSystem;
        if (toolchain.OperatingSystem != targetOperatingSystem)
        {
            throw Invalid("unsupported_target_operating_system");
        }
        // A null architecture is matched as empty and fails.
        if (!TokenPattern.IsMatch(toolchain.Architecture ?? string.Empty))
        {
            throw Invalid("invalid_toolchain_architecture");
        }
        RequireCanonicalPath(
            toolchain.Executable,
            "invalid_toolchain_executable",
            targetOperatingSystem);
        RequireCanonicalPath(
            toolchain.ToolchainDirectory,
            "invalid_toolchain_directory",
            targetOperatingSystem);
        // The executable must lie strictly inside the toolchain directory: IsWithin must report
        // true and IsEqual false.
        if (!ExecutionNativeRemotePaths.IsWithin(
                toolchain.Executable,
                toolchain.ToolchainDirectory,
                targetOperatingSystem)
            || ExecutionNativeRemotePaths.IsEqual(
                toolchain.Executable,
                toolchain.ToolchainDirectory,
                targetOperatingSystem))
        {
            throw Invalid("toolchain_executable_outside_inventory");
        }
        RequireDigest(toolchain.ExpectedContentDigest, "invalid_expected_toolchain_digest");
        RequireDigest(toolchain.MeasuredContentDigest, "invalid_measured_toolchain_digest");
        // After both pass the format check, the expected and measured content digests must be
        // identical strings.
        if (!string.Equals(
                toolchain.ExpectedContentDigest,
                toolchain.MeasuredContentDigest,
                StringComparison.Ordinal))
        {
            throw Invalid("toolchain_content_digest_mismatch");
        }
        RequireDigest(toolchain.VersionProbeDigest, "invalid_version_probe_digest");
        RequireDigest(toolchain.ExecutableDigest, "invalid_executable_digest");
        RequireDigest(toolchain.InventoryDigest, "invalid_inventory_digest");
        if (!string.Equals(
                toolchain.IsolationProfile,
                scope.TargetIsolationProfile,
                StringComparison.Ordinal))
        {
            throw Invalid("toolchain_isolation_profile_mismatch");
        }
        RequireDigest(toolchain.IsolationCapabilityDigest, "invalid_isolation_capability_digest");

        // Per-profile container rules. The two Windows profiles forbid both container fields.
        // linux-podman-v1 needs an image digest and the runtime id "runsc". linux-mxc-bwrap-v1
        // forbids an image digest and needs the runtime id "mxc-bwrap". Any other profile name
        // fails.
        switch (toolchain.IsolationProfile)
        {
            case "trusted-host-v1":
                if (toolchain.ContainerImageDigest is not null
                    || toolchain.ContainerRuntimeId is not null
                    || targetOperatingSystem != WindowsOperatingSystem)
                {
                    throw Invalid("toolchain_isolation_profile_mismatch");
                }
                break;
            case "windows-lpac-v1":
                if (toolchain.ContainerImageDigest is not null
                    || toolchain.ContainerRuntimeId is not null
                    || targetOperatingSystem != WindowsOperatingSystem)
                {
                    throw Invalid("toolchain_isolation_profile_mismatch");
                }
                break;
            case "linux-podman-v1":
                RequireDigest(
                    toolchain.ContainerImageDigest,
                    "container_image_digest_required");
                if (toolchain.ContainerRuntimeId != "runsc"
                    || targetOperatingSystem != LinuxOperatingSystem)
                {
                    throw Invalid("toolchain_isolation_profile_mismatch");
                }
                break;
            case "linux-mxc-bwrap-v1":
                if (toolchain.ContainerImageDigest is not null
                    || toolchain.ContainerRuntimeId != "mxc-bwrap"
                    || targetOperatingSystem != LinuxOperatingSystem)
                {
                    throw Invalid("toolchain_isolation_profile_mismatch");
                }
                break;
            default:
                throw Invalid("toolchain_isolation_profile_mismatch");
        }

        // The list must hold exactly one entry, "process". An empty list, a duplicate or any extra
        // entry fails.
        if (toolchain.Capabilities is null
            || toolchain.Capabilities.Count != 1
            || !string.Equals(
                toolchain.Capabilities[0],
                ProcessCapability,
                StringComparison.Ordinal))
        {
            throw Invalid("invalid_toolchain_capabilities");
        }

        // ToArray copies the entries into a new array behind a read-only wrapper, so later edits
        // to the decoded list do not reach the returned proof.
        return toolchain with
        {
            Capabilities = Array.AsReadOnly(toolchain.Capabilities.ToArray())
        };
    }

    /// <summary>
    /// Validates a slash-separated relative working directory in three stages: whole-string rules,
    /// per-segment rules, then a join onto a fixed root that the paths helper must accept.
    /// </summary>
    private static void RequireSafeRelativeWorkingDirectory(
        string relative,
        string operatingSystem)
    {
        // Whole-string rules reject the following: null or blank values, more than 1,024
        // characters, control characters, backslashes, colons, and a leading or trailing slash.
        if (string.IsNullOrWhiteSpace(relative)
            || relative.Length > 1_024
            || relative.Any(char.IsControl)
            || relative.Contains('\\')
            || relative.Contains(':')
            || relative.StartsWith('/')
            || relative.EndsWith('/'))
        {
            throw Invalid("invalid_working_directory_relative");
        }
        // A lone "." names the root itself and skips the segment checks. "./src" still fails
        // below, because its first segment is ".".
        if (relative == ".")
        {
            return;
        }
        // Segment rules. "a//b" yields an empty segment and fails, as do "." and ".." segments and
        // the characters listed. On Windows, a segment ending in a dot or space, or naming a
        // device such as "nul.txt", also fails.
        if (relative.Split('/').Any(segment => segment.Length == 0
            || segment is "." or ".."
            || segment.Any(character => character is '"' or '*' or '<' or '>'
                or '?' or '|')
            || (operatingSystem == WindowsOperatingSystem
                && (segment.EndsWith(".", StringComparison.Ordinal)
                    || segment.EndsWith(" ", StringComparison.Ordinal)
                    || IsWindowsDeviceName(segment)))))
        {
            throw Invalid("invalid_working_directory_relative");
        }

        // Joins the relative path onto a fixed root for the target OS and requires the result to
        // be canonical and inside that root. For example, "src/app" becomes
        // "/source_prepare_root/src/app" on Linux and "C:\source_prepare_root\src\app" on Windows.
        const string posixRoot = "/source_prepare_root";
        const string windowsRoot = "C:\\source_prepare_root";
        var root = operatingSystem == LinuxOperatingSystem ? posixRoot : windowsRoot;
        var candidate = operatingSystem == LinuxOperatingSystem
            ? $"{root}/{relative}"
            : $"{root}\\{relative.Replace('/', '\\')}";
        if (!ExecutionNativeRemotePaths.IsCanonicalAbsolute(candidate, operatingSystem)
            || !ExecutionNativeRemotePaths.IsWithin(candidate, root, operatingSystem))
        {
            throw Invalid("invalid_working_directory_relative");
        }
    }

    /// <summary>
    /// Takes the stem before the first dot and compares it ignoring case. "nul.tar.gz" gives "nul"
    /// and matches, "com1.txt" gives "com1" and matches, while "COM0", "COM10" and "CONFIG" do not.
    /// </summary>
    private static bool IsWindowsDeviceName(string segment)
    {
        var dot = segment.IndexOf('.', StringComparison.Ordinal);
        var stem = dot >= 0 ? segment[..dot] : segment;
        return stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || (stem.Length == 4
                && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                    || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                && stem[3] is >= '1' and <= '9');
    }

    /// <summary>
    /// Maps each operating system to its allowed profiles. An unknown operating system allows none.
    /// </summary>
    private static bool IsIsolationProfileForOperatingSystem(
        string profile,
        string operatingSystem)
        => operatingSystem switch
        {
            WindowsOperatingSystem => profile is "trusted-host-v1" or "windows-lpac-v1",
            LinuxOperatingSystem => profile is "linux-podman-v1" or "linux-mxc-bwrap-v1",
            _ => false
        };

    /// <summary>
    /// Turns a failed canonical-absolute check from ExecutionNativeRemotePaths into the caller's
    /// code.
    /// </summary>
    private static void RequireCanonicalPath(
        string path,
        string code,
        string operatingSystem)
    {
        if (!ExecutionNativeRemotePaths.IsCanonicalAbsolute(path, operatingSystem))
        {
            throw Invalid(code);
        }
    }

    /// <summary>
    /// A repository URL must pass the HTTPS checks and also be in the exact form that Uri
    /// reproduces, with at least one non-dot path segment.
    /// </summary>
    private static void RequireRepositoryUrl(string value, string code)
    {
        var uri = RequireHttpsUri(value, code);
        // The URL needs a default port, a lowercase DNS host with no trailing dot, and no percent
        // escapes or control characters. AbsoluteUri must equal the input exactly, so any spelling
        // that Uri would rewrite fails.
        if (!uri.IsDefaultPort
            || uri.HostNameType != UriHostNameType.Dns
            || !string.Equals(uri.Host, uri.Host.ToLowerInvariant(), StringComparison.Ordinal)
            || uri.Host.EndsWith(".", StringComparison.Ordinal)
            || value.Contains('%')
            || value.Any(char.IsControl)
            || uri.AbsoluteUri != value)
        {
            throw Invalid(code);
        }

        // Slashes are trimmed from both ends before splitting, so a bare root path fails and a
        // single trailing slash is ignored for this check.
        var trimmed = uri.AbsolutePath.Trim('/');
        if (trimmed.Length == 0 || trimmed.Split('/').Any(segment => segment is "." or ".."))
        {
            throw Invalid(code);
        }
    }

    /// <summary>
    /// Requires an absolute HTTPS URL on port 443 with a DNS host, no user info, query or fragment,
    /// and at most 2,048 characters. Returns the parsed Uri so callers can apply further rules.
    /// </summary>
    private static Uri RequireHttpsUri(
        string value,
        string code,
        bool requireOriginOnly = false)
    {
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > 2_048
            || value.Any(char.IsControl)
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.Port != 443
            || !uri.IsDefaultPort
            || uri.UserInfo.Length != 0
            || uri.Query.Length != 0
            || uri.Fragment.Length != 0
            || uri.HostNameType != UriHostNameType.Dns
            || uri.Host.EndsWith(".", StringComparison.Ordinal))
        {
            throw Invalid(code);
        }
        // In origin-only mode, the value must equal scheme and authority with nothing after them,
        // so a trailing slash or any path fails.
        if (requireOriginOnly
            && (uri.AbsolutePath != "/" || value != uri.GetLeftPart(UriPartial.Authority)))
        {
            throw Invalid(code);
        }
        return uri;
    }

    /// <summary>
    /// Compares scheme and IDN host ignoring case, plus the port number. The path is not part of
    /// the comparison.
    /// </summary>
    private static bool SameOrigin(Uri left, Uri right)
        => string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.IdnHost, right.IdnHost, StringComparison.OrdinalIgnoreCase)
            && left.Port == right.Port;

    /// <summary>
    /// A null value is matched as empty and fails the pattern first, so the Equals calls never run
    /// on null.
    /// </summary>
    private static void RequireExactVersion(string value, string code)
    {
        if (!TokenPattern.IsMatch(value ?? string.Empty)
            || value.Equals("latest", StringComparison.OrdinalIgnoreCase)
            || value.Equals("current", StringComparison.OrdinalIgnoreCase)
            || value.Equals("default", StringComparison.OrdinalIgnoreCase)
            || value.Equals("main", StringComparison.OrdinalIgnoreCase)
            || value.Equals("master", StringComparison.OrdinalIgnoreCase)
            || value.Equals("head", StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid(code);
        }
    }
    /// <summary>
    /// A null value is matched as empty, so it fails with the caller's code instead of throwing.
    /// </summary>
    private static void RequireIdentifier(string value, string code)
    {
        if (!IdentifierPattern.IsMatch(value ?? string.Empty))
        {
            throw Invalid(code);
        }
    }

    private static void RequirePrincipal(string value, string code)
    {
        if (!PrincipalPattern.IsMatch(value ?? string.Empty))
        {
            throw Invalid(code);
        }
    }

    /// <summary>
    /// A null digest is matched as empty, so it fails with the caller's code.
    /// </summary>
    private static void RequireDigest(string value, string code)
    {
        if (!DigestPattern.IsMatch(value ?? string.Empty))
        {
            throw Invalid(code);
        }
    }

    /// <summary>
    /// Compares all scope fields with ordinal string equality and numeric equality. It covers the
    /// same fields that WriteScope writes, so scopes that compare equal here produce the same
    /// digest rendering.
    /// </summary>
    private static bool SameScope(
        ExecutionNativeSourcePreparationScope left,
        ExecutionNativeSourcePreparationScope right)
    {
        return left.AccountId == right.AccountId
            && left.RunId == right.RunId
            && left.NodeId == right.NodeId
            && left.AttemptId == right.AttemptId
            && left.AttemptNumber == right.AttemptNumber
            && left.ProjectId == right.ProjectId
            && left.WorkspaceId == right.WorkspaceId
            && left.TargetId == right.TargetId
            && left.MachineId == right.MachineId
            && left.ExecutionEnvironmentId == right.ExecutionEnvironmentId
            && left.PrincipalId == right.PrincipalId
            && left.DefinitionId == right.DefinitionId
            && left.InstanceId == right.InstanceId
            && left.VersionId == right.VersionId
            && left.SourceContentHash == right.SourceContentHash
            && left.WriterFencingToken == right.WriterFencingToken
            && left.OriginalExecutionOwner == right.OriginalExecutionOwner
            && left.OperationKey == right.OperationKey
            && left.DeclaredWorkspaceRoot == right.DeclaredWorkspaceRoot
            && left.RepositoryId == right.RepositoryId
            && left.CommitSha == right.CommitSha
            && left.ToolchainId == right.ToolchainId
            && left.ToolchainVersion == right.ToolchainVersion
            && left.LogicalExecutable == right.LogicalExecutable
            && left.WorkingDirectoryRelative == right.WorkingDirectoryRelative
            && left.TimeoutMs == right.TimeoutMs
            && left.InvocationDigest == right.InvocationDigest
            && left.PermissionsDigest == right.PermissionsDigest
            && left.TargetOperatingSystem == right.TargetOperatingSystem
            && left.TargetIsolationProfile == right.TargetIsolationProfile;
    }

    /// <summary>
    /// Writes the scope fields in a fixed order. This rendering feeds both the request and receipt
    /// digests, so reordering, renaming or adding a field changes every digest.
    /// </summary>
    private static void WriteScope(
        Utf8JsonWriter writer,
        ExecutionNativeSourcePreparationScope scope)
    {
        writer.WriteStartObject();
        writer.WriteString("accountId", scope.AccountId);
        writer.WriteString("runId", scope.RunId);
        writer.WriteString("nodeId", scope.NodeId);
        writer.WriteString("attemptId", scope.AttemptId);
        writer.WriteNumber("attemptNumber", scope.AttemptNumber);
        writer.WriteString("projectId", scope.ProjectId);
        writer.WriteString("workspaceId", scope.WorkspaceId);
        writer.WriteString("targetId", scope.TargetId);
        writer.WriteString("machineId", scope.MachineId);
        writer.WriteString("executionEnvironmentId", scope.ExecutionEnvironmentId);
        writer.WriteString("principalId", scope.PrincipalId);
        writer.WriteString("definitionId", scope.DefinitionId);
        writer.WriteString("instanceId", scope.InstanceId);
        writer.WriteString("versionId", scope.VersionId);
        writer.WriteString("sourceContentHash", scope.SourceContentHash);
        writer.WriteNumber("writerFencingToken", scope.WriterFencingToken);
        writer.WriteString("originalExecutionOwner", scope.OriginalExecutionOwner);
        writer.WriteString("operationKey", scope.OperationKey);
        writer.WriteString("declaredWorkspaceRoot", scope.DeclaredWorkspaceRoot);
        writer.WriteString("repositoryId", scope.RepositoryId);
        writer.WriteString("commitSha", scope.CommitSha);
        writer.WriteString("toolchainId", scope.ToolchainId);
        writer.WriteString("toolchainVersion", scope.ToolchainVersion);
        writer.WriteString("logicalExecutable", scope.LogicalExecutable);
        writer.WriteString("workingDirectoryRelative", scope.WorkingDirectoryRelative);
        writer.WriteNumber("timeoutMs", scope.TimeoutMs);
        writer.WriteString("invocationDigest", scope.InvocationDigest);
        writer.WriteString("permissionsDigest", scope.PermissionsDigest);
        writer.WriteString("targetOperatingSystem", scope.TargetOperatingSystem);
        writer.WriteString("targetIsolationProfile", scope.TargetIsolationProfile);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes the proof in a fixed order, with capabilities in list order. RequireToolchain has
    /// already limited that list to the single "process" entry.
    /// </summary>
    private static void WriteToolchain(
        Utf8JsonWriter writer,
        ExecutionNativeSourcePreparationToolchainProof proof)
    {
        writer.WriteStartObject();
        writer.WriteString("id", proof.Id);
        writer.WriteString("version", proof.Version);
        writer.WriteString("logicalExecutable", proof.LogicalExecutable);
        writer.WriteString("operatingSystem", proof.OperatingSystem);
        writer.WriteString("architecture", proof.Architecture);
        writer.WriteString("executable", proof.Executable);
        writer.WriteString("toolchainDirectory", proof.ToolchainDirectory);
        writer.WriteString("observedVersion", proof.ObservedVersion);
        writer.WriteString("expectedContentDigest", proof.ExpectedContentDigest);
        writer.WriteString("measuredContentDigest", proof.MeasuredContentDigest);
        writer.WriteString("versionProbeDigest", proof.VersionProbeDigest);
        writer.WriteString("executableDigest", proof.ExecutableDigest);
        writer.WriteString("inventoryDigest", proof.InventoryDigest);
        writer.WriteString("containerImageDigest", proof.ContainerImageDigest);
        writer.WriteString("isolationProfile", proof.IsolationProfile);
        writer.WriteString(
            "isolationCapabilityDigest",
            proof.IsolationCapabilityDigest);
        writer.WriteString("containerRuntimeId", proof.ContainerRuntimeId);
        writer.WritePropertyName("capabilities");
        writer.WriteStartArray();
        foreach (var capability in proof.Capabilities)
        {
            writer.WriteStringValue(capability);
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Produces the sha256: prefix followed by 64 lowercase hex characters, which is the shape
    /// DigestPattern accepts.
    /// </summary>
    private static string Hash(ReadOnlySpan<byte> bytes)
    {
        return "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Builds, but does not throw, the protocol exception carrying the code and any inner
    /// exception; every caller throws the result.
    /// </summary>
    private static ExecutionNativeSourcePreparationProtocolException Invalid(
        string code,
        Exception? inner = null) => new(code, inner);
}
