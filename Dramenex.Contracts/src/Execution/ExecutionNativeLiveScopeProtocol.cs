/*
 * Validates, canonically serializes, parses and digests the challenge request and live-scope proof
 * response of the native live-scope contract. Every entry point funnels through RequireRequest,
 * which checks each request field, the challenge time window and the embedded cleanup pin (via
 * ExecutionNativeAtStartCleanupPinProtocol), then returns a copy holding the normalized pin.
 * Serializers re-validate before writing. Parsers rebuild the object, validate it and then require
 * the input bytes to equal its own canonical serialization, so only one byte form of each message
 * is accepted. Response checks embed the request: the echoed request must serialize identically to
 * the expected one and the response must carry its digest.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Execution;

public static class ExecutionNativeLiveScopeProtocol
{
    public const string ContractVersion = "dramenex.native-live-scope.v1";
    public const string PurposeControllerAdoption = "controller_adoption.v1";
    public const string PurposeRetainedMaintenance = "retained_maintenance.v1";
    public const string ProofKindLiveKernelScope = "live_kernel_scope.v1";
    public const string StateLive = "live";
    /// <summary>
    /// Matches the 64 in NoncePattern.
    /// </summary>
    public const int RequestNonceHexLength = 64;
    /// <summary>
    /// Upper bound on expires minus issued; a window of exactly 15,000 ms is still accepted.
    /// </summary>
    public const long MaximumChallengeLifetimeMilliseconds = 15_000;
    public const int MaximumRequestJsonBytes = 65_536;
    /// <summary>
    /// Larger than the request limit because a response embeds a full request echo.
    /// </summary>
    public const int MaximumResponseJsonBytes = 73_728;

    /// <summary>
    /// Exactly 64 lowercase hex characters; \A and \z reject a trailing newline that $ would allow.
    /// </summary>
    private static readonly Regex NoncePattern = new("\\A[a-f0-9]{64}\\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// One to 512 characters, none of them a C0 control (U+0000 to U+001F) or DEL.
    /// </summary>
    private static readonly Regex SafeValue = new("\\A[^\\u0000-\\u001F\\u007F]{1,512}\\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// No byte-order mark, and invalid data throws instead of being replaced, so lone surrogates
    /// and malformed bytes fail.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Order matters: RequireExactProperties compares the parsed property sequence against this
    /// list, and WriteRequest emits the same order.
    /// </summary>
    private static readonly string[] RequestProperties =
    [
        "contractVersion", "purpose", "nonce", "issuedAtUnixMilliseconds", "expiresAtUnixMilliseconds",
        "nodeId", "attemptNumber", "observedRunOwner", "observedRunLeaseExpiresAtUnixMilliseconds",
        "observedRunRevision", "claimLeaseExpiresAtUnixMilliseconds", "machineCredentialVersion",
        "expectedMachineBindingGeneration", "pin", "pinDigest"
    ];
    private static readonly string[] ResponseProperties =
    [
        "contractVersion", "requestEcho", "requestDigest", "pinDigest", "proofKind", "state",
        "kernelScopeProcessCount", "observedAtUnixMilliseconds", "ownerGeneration"
    ];

    /// <summary>
    /// Checks run in a fixed order and the first failure throws its code. The account, machine and
    /// target ids are checked for shape here and are matched against the pin inside RequirePin.
    /// </summary>
    public static ExecutionNativeLiveScopeRequest RequireRequest(
        ExecutionNativeLiveScopeRequest request,
        string accountId,
        string machineId,
        string targetId,
        long nowUnixMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequireSafe(accountId, 200, "expected_account_invalid");
        RequireSafe(machineId, 200, "expected_machine_invalid");
        RequireSafe(targetId, 200, "expected_target_invalid");
        if (request.Pin is null)
            throw Invalid("request_pin_invalid");
        if (nowUnixMilliseconds <= 0)
            throw Invalid("clock_invalid");
        if (!string.Equals(request.ContractVersion, ContractVersion, StringComparison.Ordinal))
            throw Invalid("unsupported_contract_version");
        // Only the two purpose constants are accepted; a null purpose matches neither.
        if (request.Purpose is not (PurposeControllerAdoption or PurposeRetainedMaintenance))
            throw Invalid("purpose_invalid");
        if (request.Nonce is null || !NoncePattern.IsMatch(request.Nonce))
            throw Invalid("nonce_invalid");
        // Issued must be positive and not in the future, expires must be strictly later but at
        // most 15,000 ms later, and now must be before expires. Example: issued 1,000 and expires
        // 16,000 pass at now 1,000 through 15,999 and fail at now 16,000.
        if (request.IssuedAtUnixMilliseconds <= 0
            || request.ExpiresAtUnixMilliseconds <= request.IssuedAtUnixMilliseconds
            || request.ExpiresAtUnixMilliseconds - request.IssuedAtUnixMilliseconds > MaximumChallengeLifetimeMilliseconds
            || request.IssuedAtUnixMilliseconds > nowUnixMilliseconds
            || nowUnixMilliseconds >= request.ExpiresAtUnixMilliseconds)
        {
            throw Invalid("challenge_window_invalid");
        }
        RequireSafe(request.NodeId, 200, "node_id_invalid");
        if (request.AttemptNumber <= 0)
            throw Invalid("attempt_number_invalid");
        RequireSafe(request.ObservedRunOwner, 512, "run_owner_invalid");
        // The claim lease must outlast the challenge issue time; equality fails.
        if (request.ObservedRunLeaseExpiresAtUnixMilliseconds <= 0
            || request.ObservedRunRevision <= 0
            || request.ClaimLeaseExpiresAtUnixMilliseconds <= request.IssuedAtUnixMilliseconds)
        {
            throw Invalid("observed_lease_or_revision_invalid");
        }
        // Adoption requires the observed run lease to have ended by issue time. Example: lease
        // 5,000 with issued 5,000 passes, while lease 5,001 fails.
        if (request.Purpose == PurposeControllerAdoption
            && request.ObservedRunLeaseExpiresAtUnixMilliseconds > request.IssuedAtUnixMilliseconds)
        {
            throw Invalid("controller_lease_not_expired");
        }
        if (request.MachineCredentialVersion <= 0)
            throw Invalid("machine_credential_version_invalid");
        RequireSafe(request.ExpectedMachineBindingGeneration, 512, "machine_binding_generation_invalid");
        ExecutionNativeAtStartCleanupPin pin;
        // Pin failures are rethrown with the pin protocol's own code, so callers see a single
        // exception type.
        try { pin = ExecutionNativeAtStartCleanupPinProtocol.RequirePin(request.Pin, accountId, machineId, targetId); }
        catch (ExecutionNativeAtStartCleanupContractException exception) { throw Invalid(exception.Code); }
        if (!string.Equals(pin.MachineBindingGeneration, request.ExpectedMachineBindingGeneration, StringComparison.Ordinal))
            throw Invalid("machine_binding_generation_mismatch");
        // A pin started after the challenge was issued cannot back this challenge.
        if (pin.StartedAtUnixMilliseconds > request.IssuedAtUnixMilliseconds)
            throw Invalid("pin_started_after_challenge");
        var pinDigest = ExecutionNativeAtStartCleanupPinProtocol.ComputePinDigest(pin);
        // The digest is recomputed from the normalized pin, so any pin field change breaks the
        // match.
        if (!string.Equals(request.PinDigest, pinDigest, StringComparison.Ordinal))
            throw Invalid("pin_digest_mismatch");
        // Returns a copy carrying the normalized pin; the caller's instance is left as it was.
        return request with { Pin = pin };
    }

    /// <summary>Route-bound form for callers that already authenticated the executor and server-owned queue route.</summary>
    public static ExecutionNativeLiveScopeRequest RequireRequest(
        ExecutionNativeLiveScopeRequest request,
        ExecutionNativeWorkRouteBinding expectedRoute,
        long nowUnixMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(expectedRoute);
        // Adds one check on top of the general form: the pin's execution id must match the route.
        var normalized = RequireRequest(request, expectedRoute.AccountId, expectedRoute.MachineId, expectedRoute.TargetId, nowUnixMilliseconds);
        if (!string.Equals(normalized.Pin.ExecutionId, expectedRoute.ExecutionId, StringComparison.Ordinal))
            throw Invalid("request_route_mismatch");
        return normalized;
    }

    /// <summary>Daemon verification uses the queue's authenticated route and challenge timestamp.</summary>
    public static ExecutionNativeLiveScopeRequest RequireDaemonRequest(
        ExecutionNativeLiveScopeRequest request,
        ExecutionNativeWorkRouteBinding authenticatedServerQueueRoute)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(authenticatedServerQueueRoute);
        // Passing the issue time as now reduces the window check to the challenge's own shape.
        // Example: issued 1,000 and expires 16,000 pass at any later real time, because issued is
        // never after now and now (1,000) is before expires.
        return RequireRequest(request, authenticatedServerQueueRoute, request.IssuedAtUnixMilliseconds);
    }

    /// <summary>
    /// Re-checks the request against the caller's clock, using the pin's own ids as the expected
    /// route, then applies the clock-free daemon response checks.
    /// </summary>
    public static ExecutionNativeLiveScopeResponse RequireResponse(
        ExecutionNativeLiveScopeResponse response,
        ExecutionNativeLiveScopeRequest request,
        long nowUnixMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Pin);
        var normalizedRequest = RequireRequest(request, request.Pin.AccountId, request.Pin.MachineId, request.Pin.TargetId, nowUnixMilliseconds);
        return RequireDaemonResponse(response, normalizedRequest);
    }

    /// <summary>
    /// Validates the response without any clock. Observed-at time is only required to be positive
    /// and is not compared with the request window.
    /// </summary>
    public static ExecutionNativeLiveScopeResponse RequireDaemonResponse(
        ExecutionNativeLiveScopeResponse response,
        ExecutionNativeLiveScopeRequest request)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Pin);
        if (response.RequestEcho is null)
            throw Invalid("response_echo_invalid");
        // The route comes from the request's own pin, so the echo is checked against the same
        // account, machine, target and execution.
        var route = new ExecutionNativeWorkRouteBinding(request.Pin.AccountId, request.Pin.MachineId, request.Pin.TargetId, request.Pin.ExecutionId);
        var normalizedRequest = RequireDaemonRequest(request, route);
        var normalizedEcho = RequireDaemonRequest(response.RequestEcho, route);
        // Canonical string equality compares every echoed field, including the nested pin, not
        // just the digest.
        if (!string.Equals(SerializeCanonical(normalizedEcho), SerializeCanonical(normalizedRequest), StringComparison.Ordinal))
            throw Invalid("response_challenge_echo_mismatch");
        // Any mismatch or out-of-range value here yields the single code live_scope_proof_invalid.
        // The process count must lie in 1 to 1,000,000.
        if (!string.Equals(response.ContractVersion, ContractVersion, StringComparison.Ordinal)
            || !string.Equals(response.RequestDigest, ComputeRequestDigest(normalizedRequest), StringComparison.Ordinal)
            || !string.Equals(response.PinDigest, normalizedRequest.PinDigest, StringComparison.Ordinal)
            || !string.Equals(response.ProofKind, ProofKindLiveKernelScope, StringComparison.Ordinal)
            || !string.Equals(response.State, StateLive, StringComparison.Ordinal)
            || response.KernelScopeProcessCount is <= 0 or > 1_000_000
            || response.ObservedAtUnixMilliseconds <= 0)
        {
            throw Invalid("live_scope_proof_invalid");
        }
        RequireSafe(response.OwnerGeneration, 512, "owner_generation_invalid");
        // The stored echo is the normalized one, keeping its pin in normalized form.
        return response with { RequestEcho = normalizedEcho };
    }

    /// <summary>
    /// Validates using the issue time as now, so serializing an older request does not fail on
    /// expiry.
    /// </summary>
    public static string SerializeCanonical(ExecutionNativeLiveScopeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var normalized = RequireRequest(request, request.Pin.AccountId, request.Pin.MachineId, request.Pin.TargetId, request.IssuedAtUnixMilliseconds);
        var output = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = false, MaxDepth = 8 }))
            WriteRequest(writer, normalized);
        // The size cap is checked after writing; a valid request that serializes larger than
        // 65,536 bytes is rejected.
        if (output.WrittenCount > MaximumRequestJsonBytes)
            throw Invalid("request_too_large");
        return StrictUtf8.GetString(output.WrittenSpan);
    }

    /// <summary>
    /// The digest covers the canonical JSON prefixed with a NUL-terminated domain label. Output is
    /// "sha256:" followed by 64 lowercase hex characters, 71 characters in total.
    /// </summary>
    public static string ComputeRequestDigest(ExecutionNativeLiveScopeRequest request)
    {
        var bytes = StrictUtf8.GetBytes(SerializeCanonical(request));
        var domain = StrictUtf8.GetBytes("dramenex.native-live-scope/request-digest/v1\0");
        var material = new byte[domain.Length + bytes.Length];
        domain.CopyTo(material, 0);
        bytes.CopyTo(material, domain.Length);
        return "sha256:" + Convert.ToHexStringLower(SHA256.HashData(material));
    }

    /// <summary>
    /// Steps are size check, strict parse, exact property order, pin parse, field reads,
    /// RequireRequest, and finally a byte-for-byte comparison with the canonical form.
    /// </summary>
    public static ExecutionNativeLiveScopeRequest ParseRequestJson(
        ReadOnlySpan<byte> json,
        string accountId,
        string machineId,
        string targetId,
        long nowUnixMilliseconds)
    {
        // Empty input is rejected with the same too-large code.
        if (json.Length > MaximumRequestJsonBytes || json.Length == 0)
            throw Invalid("request_json_too_large");
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json.ToArray(), new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 8,
            });
        }
        catch (JsonException)
        {
            throw Invalid("request_json_invalid");
        }
        using (document)
        {
            var root = document.RootElement;
            // Unknown, missing, duplicate or reordered properties all fail before any value is
            // read.
            RequireExactProperties(root, RequestProperties, "request_json_properties_invalid");
            if (!root.TryGetProperty("pin", out var pinElement) || pinElement.ValueKind != JsonValueKind.Object)
                throw Invalid("request_pin_invalid");
            ExecutionNativeAtStartCleanupPin pin;
            // The pin's raw JSON text goes to the pin parser, which applies its own canonical
            // checks and account, machine and target matching.
            try { pin = ExecutionNativeAtStartCleanupPinProtocol.ParseCanonicalPin(pinElement.GetRawText(), accountId, machineId, targetId); }
            catch (ExecutionNativeAtStartCleanupContractException exception) { throw Invalid(exception.Code); }
            var request = new ExecutionNativeLiveScopeRequest
            {
                ContractVersion = ReadString(root, "contractVersion"),
                Purpose = ReadString(root, "purpose"),
                Nonce = ReadString(root, "nonce"),
                IssuedAtUnixMilliseconds = ReadInt64(root, "issuedAtUnixMilliseconds"),
                ExpiresAtUnixMilliseconds = ReadInt64(root, "expiresAtUnixMilliseconds"),
                NodeId = ReadString(root, "nodeId"),
                AttemptNumber = ReadInt32(root, "attemptNumber"),
                ObservedRunOwner = ReadString(root, "observedRunOwner"),
                ObservedRunLeaseExpiresAtUnixMilliseconds = ReadInt64(root, "observedRunLeaseExpiresAtUnixMilliseconds"),
                ObservedRunRevision = ReadInt64(root, "observedRunRevision"),
                ClaimLeaseExpiresAtUnixMilliseconds = ReadInt64(root, "claimLeaseExpiresAtUnixMilliseconds"),
                MachineCredentialVersion = ReadInt32(root, "machineCredentialVersion"),
                ExpectedMachineBindingGeneration = ReadString(root, "expectedMachineBindingGeneration"),
                Pin = pin,
                PinDigest = ReadString(root, "pinDigest"),
            };
            var normalized = RequireRequest(request, accountId, machineId, targetId, nowUnixMilliseconds);
            // Rejects any alternative encoding of the same values, such as added whitespace,
            // different escaping or another number form.
            if (!string.Equals(SerializeCanonical(normalized), StrictUtf8.GetString(json), StringComparison.Ordinal))
                throw Invalid("request_json_not_canonical");
            return normalized;
        }
    }

    /// <summary>
    /// Same pipeline as ParseRequestJson, with the request echo parsed as a full request that must
    /// itself be canonical.
    /// </summary>
    public static ExecutionNativeLiveScopeResponse ParseResponseJson(
        ReadOnlySpan<byte> json,
        ExecutionNativeLiveScopeRequest request,
        long nowUnixMilliseconds)
    {
        if (json.Length > MaximumResponseJsonBytes || json.Length == 0)
            throw Invalid("response_json_too_large");
        JsonDocument document;
        try
        {
            // One level deeper than the request limit, because the request and its pin sit one
            // level further down inside the response.
            document = JsonDocument.Parse(json.ToArray(), new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 10,
            });
        }
        catch (JsonException)
        {
            throw Invalid("response_json_invalid");
        }
        using (document)
        {
            var root = document.RootElement;
            RequireExactProperties(root, ResponseProperties, "response_json_properties_invalid");
            if (!root.TryGetProperty("requestEcho", out var echoElement) || echoElement.ValueKind != JsonValueKind.Object)
                throw Invalid("response_echo_invalid");
            // The expected request is validated against now before the echo is parsed, so an
            // expired expected request fails first.
            var validatedRequest = RequireRequest(request, request.Pin.AccountId, request.Pin.MachineId, request.Pin.TargetId, nowUnixMilliseconds);
            // The echo is parsed against the expected request's ids and the same clock, so it must
            // also be within its challenge window.
            var echo = ParseRequestJson(StrictUtf8.GetBytes(echoElement.GetRawText()), validatedRequest.Pin.AccountId, validatedRequest.Pin.MachineId, validatedRequest.Pin.TargetId, nowUnixMilliseconds);
            var normalized = RequireResponse(new ExecutionNativeLiveScopeResponse
            {
                ContractVersion = ReadString(root, "contractVersion"),
                RequestEcho = echo,
                RequestDigest = ReadString(root, "requestDigest"),
                PinDigest = ReadString(root, "pinDigest"),
                ProofKind = ReadString(root, "proofKind"),
                State = ReadString(root, "state"),
                KernelScopeProcessCount = ReadInt32(root, "kernelScopeProcessCount"),
                ObservedAtUnixMilliseconds = ReadInt64(root, "observedAtUnixMilliseconds"),
                OwnerGeneration = ReadString(root, "ownerGeneration"),
            }, validatedRequest, nowUnixMilliseconds);
            // The canonical form re-runs the response checks, then must equal the input text
            // exactly.
            if (!string.Equals(SerializeCanonical(normalized, validatedRequest, nowUnixMilliseconds), StrictUtf8.GetString(json), StringComparison.Ordinal))
                throw Invalid("response_json_not_canonical");
            return normalized;
        }
    }

    public static string SerializeCanonical(
        ExecutionNativeLiveScopeResponse response,
        ExecutionNativeLiveScopeRequest request,
        long nowUnixMilliseconds)
    {
        var normalized = RequireResponse(response, request, nowUnixMilliseconds);
        var output = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = false, MaxDepth = 10 }))
        {
            writer.WriteStartObject();
            writer.WriteString("contractVersion", normalized.ContractVersion);
            writer.WritePropertyName("requestEcho");
            // RequireResponse has already rejected a null echo, so the null-forgiving operator
            // holds here.
            WriteRequest(writer, normalized.RequestEcho!);
            writer.WriteString("requestDigest", normalized.RequestDigest);
            writer.WriteString("pinDigest", normalized.PinDigest);
            writer.WriteString("proofKind", normalized.ProofKind);
            writer.WriteString("state", normalized.State);
            writer.WriteNumber("kernelScopeProcessCount", normalized.KernelScopeProcessCount);
            writer.WriteNumber("observedAtUnixMilliseconds", normalized.ObservedAtUnixMilliseconds);
            writer.WriteString("ownerGeneration", normalized.OwnerGeneration);
            writer.WriteEndObject();
        }
        // Checked after writing, as with requests.
        if (output.WrittenCount > MaximumResponseJsonBytes)
            throw Invalid("response_too_large");
        return StrictUtf8.GetString(output.WrittenSpan);
    }

    /// <summary>
    /// Emits fields in the RequestProperties order; changing this order changes digests and breaks
    /// canonical parsing.
    /// </summary>
    private static void WriteRequest(Utf8JsonWriter writer, ExecutionNativeLiveScopeRequest request)
    {
        writer.WriteStartObject();
        writer.WriteString("contractVersion", request.ContractVersion);
        writer.WriteString("purpose", request.Purpose);
        writer.WriteString("nonce", request.Nonce);
        writer.WriteNumber("issuedAtUnixMilliseconds", request.IssuedAtUnixMilliseconds);
        writer.WriteNumber("expiresAtUnixMilliseconds", request.ExpiresAtUnixMilliseconds);
        writer.WriteString("nodeId", request.NodeId);
        writer.WriteNumber("attemptNumber", request.AttemptNumber);
        writer.WriteString("observedRunOwner", request.ObservedRunOwner);
        writer.WriteNumber("observedRunLeaseExpiresAtUnixMilliseconds", request.ObservedRunLeaseExpiresAtUnixMilliseconds);
        writer.WriteNumber("observedRunRevision", request.ObservedRunRevision);
        writer.WriteNumber("claimLeaseExpiresAtUnixMilliseconds", request.ClaimLeaseExpiresAtUnixMilliseconds);
        writer.WriteNumber("machineCredentialVersion", request.MachineCredentialVersion);
        writer.WriteString("expectedMachineBindingGeneration", request.ExpectedMachineBindingGeneration);
        writer.WritePropertyName("pin");
        // Embeds the pin's own canonical JSON verbatim; passing false keeps the writer's
        // validation of that raw value.
        writer.WriteRawValue(ExecutionNativeAtStartCleanupPinProtocol.SerializeCanonical(request.Pin), false);
        writer.WriteString("pinDigest", request.PinDigest);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The object must have exactly the expected property names, in the same order, with no
    /// duplicates. Example: a request with nonce before purpose fails even when every value is
    /// valid.
    /// </summary>
    private static void RequireExactProperties(JsonElement root, IReadOnlyList<string> expected, string code)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw Invalid(code);
        var actual = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            // Duplicate names are rejected explicitly because RootElement lookups would otherwise
            // see only one of them.
            if (!seen.Add(property.Name))
                throw Invalid(code);
            actual.Add(property.Name);
        }
        if (!actual.SequenceEqual(expected, StringComparer.Ordinal))
            throw Invalid(code);
    }

    private static string ReadString(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var element) || element.ValueKind != JsonValueKind.String)
            throw Invalid("json_value_invalid");
        return element.GetString() ?? throw Invalid("json_value_invalid");
    }

    /// <summary>
    /// Non-integral numbers, numbers out of range and numbers supplied as strings all fail with
    /// json_value_invalid.
    /// </summary>
    private static long ReadInt64(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var element)
            || element.ValueKind != JsonValueKind.Number
            || !element.TryGetInt64(out var value))
        {
            throw Invalid("json_value_invalid");
        }
        return value;
    }

    private static int ReadInt32(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var element)
            || element.ValueKind != JsonValueKind.Number
            || !element.TryGetInt32(out var value))
        {
            throw Invalid("json_value_invalid");
        }
        return value;
    }

    /// <summary>
    /// Rejects null, text longer than the limit, whitespace-only text, control characters, and text
    /// that cannot encode as strict UTF-8, such as a lone surrogate.
    /// </summary>
    private static void RequireSafe(string? value, int maximumLength, string code)
    {
        if (value is null || value.Length > maximumLength || string.IsNullOrWhiteSpace(value) || !SafeValue.IsMatch(value))
            throw Invalid(code);
        try { _ = StrictUtf8.GetByteCount(value); }
        catch (EncoderFallbackException) { throw Invalid(code); }
    }

    /// <summary>
    /// Builds but does not throw the exception; callers write throw Invalid(...) so the compiler
    /// sees the branch end.
    /// </summary>
    private static ExecutionNativeLiveScopeProtocolException Invalid(string code)
        => new(code);
}

/// <summary>
/// The message and Code both hold the short failure code. Because it derives from
/// ArgumentException, a handler for ArgumentException also catches it.
/// </summary>
public sealed class ExecutionNativeLiveScopeProtocolException(string code) : ArgumentException(code)
{
    public string Code { get; } = code;
}
