/*
 * Checks and fingerprints the messages of a challenge-and-acknowledgement exchange about cleanup
 * at start, all tied to one route made of an account, machine, target and execution.
 * RequireRequest checks a challenge request against that route and recomputes its pin digest.
 * ComputeRequestDigest hashes the request's fields in a fixed, length-prefixed layout, and
 * RequireResponse rebuilds that digest itself before requiring the response to echo every scope
 * field. Acknowledgement messages follow the same echo pattern. Contract failures throw the
 * exception below with a short code, null arguments throw ArgumentNullException, and the only
 * shared state is the read-only compiled regexes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Execution;

public static class ExecutionNativeAtStartCleanupProtocol
{
    public const string ContractVersion = "dramenex.native-at-start-cleanup.v1";
    public const string ProofKindRetainedKernelScopeEmpty =
        "retained_kernel_scope_empty.v1";
    public const string OutcomeProven = "proven";
    public const string OutcomeUnavailable = "unavailable";
    /// <summary>
    /// Matches the 64 in NoncePattern; 64 hex characters encode 32 bytes.
    /// </summary>
    public const int RequestNonceHexLength = 64;
    /// <summary>
    /// Largest allowed gap between issue and expiry. The check uses a strict greater-than, so a gap
    /// of exactly 60_000 passes.
    /// </summary>
    public const long MaximumChallengeLifetimeMilliseconds = 60_000;

    /// <summary>
    /// Exactly 64 lowercase hex characters. \A and \z anchor the whole string, so a trailing
    /// newline fails; a $ anchor would have let it through.
    /// </summary>
    private static readonly Regex NoncePattern = new(
        "\\A[a-f0-9]{64}\\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Allows 1 to 512 characters with no C0 control character or DEL. IsSafe also rejects values
    /// that are only whitespace.
    /// </summary>
    private static readonly Regex SafeValue = new(
        "\\A[^\\u0000-\\u001f\\u007f]{1,512}\\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Hashes the pin digest rather than the pin itself. The domain string ends in a NUL byte that
    /// separates it from the payload.
    /// </summary>
    public static string ComputeEvidenceDigest(
        ExecutionNativeAtStartCleanupPin pin)
    {
        var pinDigest = ExecutionNativeAtStartCleanupPinProtocol.ComputePinDigest(pin);
        return Hash("dramenex.native-at-start-cleanup/evidence/v1\0", pinDigest);
    }

    /// <summary>
    /// The route is built from the pin's own fields, so the check here is that the request agrees
    /// with itself, not with an outside route.
    /// </summary>
    public static string ComputeRequestDigest(
        ExecutionNativeAtStartCleanupChallengeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Needed before the pin's fields are read to build the route; without it that read would
        // throw NullReferenceException.
        ArgumentNullException.ThrowIfNull(request.Pin);

        var route = new ExecutionNativeWorkRouteBinding(
            request.Pin.AccountId,
            request.Pin.MachineId,
            request.Pin.TargetId,
            request.Pin.ExecutionId);
        var safeRequest = RequireRequest(request, route);

        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the writer is disposed. The inner using block
        // flushes the writer before ToArray reads the bytes.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            // The constant and the checked request version are equal at this point, but both are
            // hashed. Each string is written as a 4-byte length and then its bytes, so "ab","c"
            // and "a","bc" hash differently.
            Write(writer, ContractVersion);
            Write(writer, safeRequest.ContractVersion);
            Write(writer, safeRequest.RequestNonce);
            // BinaryWriter writes each long as 8 little-endian bytes.
            writer.Write(safeRequest.IssuedAtUnixMilliseconds);
            writer.Write(safeRequest.ExpiresAtUnixMilliseconds);
            Write(writer, safeRequest.PinDigest);
        }

        // The result is "sha256:" followed by 64 lowercase hex digits.
        return "sha256:" + Convert.ToHexStringLower(
            SHA256.HashData(stream.ToArray()));
    }

    /// <summary>
    /// Checks run in order: route, version, nonce, window, pin, execution ID, then pin digest, and
    /// the first failure throws.
    /// </summary>
    public static ExecutionNativeAtStartCleanupChallengeRequest RequireRequest(
        ExecutionNativeAtStartCleanupChallengeRequest request,
        ExecutionNativeWorkRouteBinding expectedRoute)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(expectedRoute);
        RequireRoute(expectedRoute);

        if (!string.Equals(
                request.ContractVersion,
                ContractVersion,
                StringComparison.Ordinal))
        {
            throw Invalid("unsupported_contract_version");
        }
        if (request.RequestNonce is null
            || !NoncePattern.IsMatch(request.RequestNonce))
        {
            throw Invalid("request_nonce_invalid");
        }
        // Example: issued 1_000 and expires 61_000 pass, while expires 61_001 fails. Both values
        // are positive here, so the subtraction cannot overflow.
        if (request.IssuedAtUnixMilliseconds <= 0
            || request.ExpiresAtUnixMilliseconds
                <= request.IssuedAtUnixMilliseconds
            || request.ExpiresAtUnixMilliseconds
                - request.IssuedAtUnixMilliseconds
                > MaximumChallengeLifetimeMilliseconds)
        {
            throw Invalid("challenge_window_invalid");
        }

        // RequirePin receives only account, machine and target, so the execution ID is compared
        // separately just below.
        var pin = ExecutionNativeAtStartCleanupPinProtocol.RequirePin(
            request.Pin,
            expectedRoute.AccountId,
            expectedRoute.MachineId,
            expectedRoute.TargetId);
        if (!string.Equals(
                pin.ExecutionId,
                expectedRoute.ExecutionId,
                StringComparison.Ordinal))
        {
            throw Invalid("request_route_mismatch");
        }
        var actualPinDigest = ExecutionNativeAtStartCleanupPinProtocol
            .ComputePinDigest(pin);
        // The digest must be well formed and also equal the one recomputed from the checked pin.
        if (!ExecutionWorkIdentityPolicy.IsDigest(request.PinDigest)
            || !string.Equals(
                request.PinDigest,
                actualPinDigest,
                StringComparison.Ordinal))
        {
            throw Invalid("pin_digest_mismatch");
        }

        // Returns a copy that carries the pin RequirePin returned instead of the caller's pin.
        return request with { Pin = pin };
    }

    /// <summary>
    /// The request is checked again and its digest recomputed locally, so the response cannot
    /// supply the value it is compared with. The claim ID is taken from the checked pin. Scope is
    /// checked before outcome, so a scope mismatch is reported first.
    /// </summary>
    public static ExecutionNativeAtStartCleanupChallengeResponse RequireResponse(
        ExecutionNativeAtStartCleanupChallengeResponse response,
        ExecutionNativeAtStartCleanupChallengeRequest request,
        ExecutionNativeWorkRouteBinding expectedRoute)
    {
        ArgumentNullException.ThrowIfNull(response);
        var safeRequest = RequireRequest(request, expectedRoute);
        var requestDigest = ComputeRequestDigest(safeRequest);
        if (!string.Equals(
                response.ContractVersion,
                ContractVersion,
                StringComparison.Ordinal)
            || !string.Equals(
                response.RequestNonce,
                safeRequest.RequestNonce,
                StringComparison.Ordinal)
            || !string.Equals(
                response.RequestDigest,
                requestDigest,
                StringComparison.Ordinal)
            || !string.Equals(
                response.PinDigest,
                safeRequest.PinDigest,
                StringComparison.Ordinal)
            || !string.Equals(
                response.AccountId,
                expectedRoute.AccountId,
                StringComparison.Ordinal)
            || !string.Equals(
                response.MachineId,
                expectedRoute.MachineId,
                StringComparison.Ordinal)
            || !string.Equals(
                response.TargetId,
                expectedRoute.TargetId,
                StringComparison.Ordinal)
            || !string.Equals(
                response.ExecutionId,
                expectedRoute.ExecutionId,
                StringComparison.Ordinal)
            || !string.Equals(
                response.ClaimId,
                safeRequest.Pin.ClaimId,
                StringComparison.Ordinal))
        {
            throw Invalid("response_scope_mismatch");
        }

        // An unavailable outcome must carry no proof fields at all; any one of them being set
        // fails.
        if (string.Equals(response.Outcome, OutcomeUnavailable, StringComparison.Ordinal))
        {
            if (response.ProofKind is not null
                || response.ObservedAtUnixMilliseconds is not null
                || response.OwnerGeneration is not null)
            {
                throw Invalid("unavailable_response_has_proof");
            }
            // An empty with expression returns a shallow copy.
            return response with { };
        }

        // Any outcome other than the two constants fails here, including null.
        if (!string.Equals(response.Outcome, OutcomeProven, StringComparison.Ordinal))
        {
            throw Invalid("outcome_invalid");
        }
        // "is not > 0" rejects both null and values at or below zero.
        if (!string.Equals(
                response.ProofKind,
                ProofKindRetainedKernelScopeEmpty,
                StringComparison.Ordinal)
            || response.ObservedAtUnixMilliseconds is not > 0
            || !IsSafe(response.OwnerGeneration))
        {
            throw Invalid("cleanup_proof_invalid");
        }
        return response with { };
    }

    /// <summary>
    /// The request and pin digests are checked for format only; nothing here recomputes them. Route
    /// fields must match exactly, and the claim ID and owner generation must pass IsSafe.
    /// </summary>
    public static ExecutionNativeAtStartCleanupAcknowledgementRequest
        RequireAcknowledgementRequest(
            ExecutionNativeAtStartCleanupAcknowledgementRequest request,
            ExecutionNativeWorkRouteBinding expectedRoute)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(expectedRoute);
        RequireRoute(expectedRoute);
        if (!string.Equals(
                request.ContractVersion,
                ContractVersion,
                StringComparison.Ordinal)
            || request.RequestNonce is null
            || !NoncePattern.IsMatch(request.RequestNonce)
            || !ExecutionWorkIdentityPolicy.IsDigest(request.RequestDigest)
            || !ExecutionWorkIdentityPolicy.IsDigest(request.PinDigest)
            || !string.Equals(
                request.AccountId,
                expectedRoute.AccountId,
                StringComparison.Ordinal)
            || !string.Equals(
                request.MachineId,
                expectedRoute.MachineId,
                StringComparison.Ordinal)
            || !string.Equals(
                request.TargetId,
                expectedRoute.TargetId,
                StringComparison.Ordinal)
            || !string.Equals(
                request.ExecutionId,
                expectedRoute.ExecutionId,
                StringComparison.Ordinal)
            || !IsSafe(request.ClaimId)
            || !IsSafe(request.OwnerGeneration))
        {
            throw Invalid("acknowledgement_request_invalid");
        }
        return request with { };
    }

    /// <summary>
    /// Every field of the checked acknowledgement request must be echoed exactly. Accepted is not
    /// examined, so both true and false pass.
    /// </summary>
    public static ExecutionNativeAtStartCleanupAcknowledgementResponse
        RequireAcknowledgementResponse(
            ExecutionNativeAtStartCleanupAcknowledgementResponse response,
            ExecutionNativeAtStartCleanupAcknowledgementRequest request,
            ExecutionNativeWorkRouteBinding expectedRoute)
    {
        ArgumentNullException.ThrowIfNull(response);
        var safeRequest = RequireAcknowledgementRequest(request, expectedRoute);
        if (!string.Equals(
                response.ContractVersion,
                ContractVersion,
                StringComparison.Ordinal)
            || !string.Equals(
                response.RequestNonce,
                safeRequest.RequestNonce,
                StringComparison.Ordinal)
            || !string.Equals(
                response.RequestDigest,
                safeRequest.RequestDigest,
                StringComparison.Ordinal)
            || !string.Equals(
                response.PinDigest,
                safeRequest.PinDigest,
                StringComparison.Ordinal)
            || !string.Equals(
                response.AccountId,
                safeRequest.AccountId,
                StringComparison.Ordinal)
            || !string.Equals(
                response.MachineId,
                safeRequest.MachineId,
                StringComparison.Ordinal)
            || !string.Equals(
                response.TargetId,
                safeRequest.TargetId,
                StringComparison.Ordinal)
            || !string.Equals(
                response.ExecutionId,
                safeRequest.ExecutionId,
                StringComparison.Ordinal)
            || !string.Equals(
                response.ClaimId,
                safeRequest.ClaimId,
                StringComparison.Ordinal)
            || !string.Equals(
                response.OwnerGeneration,
                safeRequest.OwnerGeneration,
                StringComparison.Ordinal))
        {
            throw Invalid("acknowledgement_response_mismatch");
        }
        return response with { };
    }

    /// <summary>
    /// Each of the four route fields must pass IsSafe; null, blank or control-containing values
    /// throw.
    /// </summary>
    private static void RequireRoute(ExecutionNativeWorkRouteBinding route)
    {
        if (!IsSafe(route.AccountId)
            || !IsSafe(route.MachineId)
            || !IsSafe(route.TargetId)
            || !IsSafe(route.ExecutionId))
        {
            throw Invalid("expected_route_invalid");
        }
    }

    /// <summary>
    /// Null and whitespace-only values such as "   " return false, and "a\tb" fails the regex.
    /// </summary>
    private static bool IsSafe(string value)
    {
        return value
            is not null
            && !string.IsNullOrWhiteSpace(value)
            && SafeValue.IsMatch(value);
    }

    /// <summary>
    /// Joins the UTF-8 domain and value bytes with no length prefix; the domain's final NUL marks
    /// where the value starts.
    /// </summary>
    private static string Hash(string domain, string value)
    {
        var prefix = Encoding.UTF8.GetBytes(domain);
        var payload = Encoding.UTF8.GetBytes(value);
        var input = new byte[prefix.Length + payload.Length];
        prefix.CopyTo(input, 0);
        payload.CopyTo(input, prefix.Length);
        return "sha256:" + Convert.ToHexStringLower(SHA256.HashData(input));
    }

    private static void Write(BinaryWriter writer, string value)
    {
        // A null value writes a zero length and no bytes, the same as an empty string. The prefix
        // counts bytes, not characters, so "é" writes 2.
        var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so callers write "throw Invalid(...)" and the
    /// compiler sees that the branch ends there.
    /// </summary>
    private static ExecutionNativeAtStartCleanupContractException Invalid(
        string code)
    {
        return new ExecutionNativeAtStartCleanupContractException(code);
    }
}

public sealed partial class ExecutionNativeAtStartCleanupContractException
    : ArgumentException
{
    /// <summary>
    /// The code becomes both the message and Code. Because the type derives from ArgumentException,
    /// handlers for that base type also catch it.
    /// </summary>
    public ExecutionNativeAtStartCleanupContractException(string code) : base(code) => Code = code;

    public string Code { get; }
}

/// <summary>
/// System.Text.Json deserialization fails when the JSON has a property this record does not
/// declare.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(
    System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record ExecutionNativeColdCleanupRecoveryDescriptor
{
    public required string ContractVersion { get; init; }

    public required ExecutionNativeAtStartCleanupPin Pin { get; init; }

    public required ExecutionNativeStartedIsolationProof StartedIsolationProof
    {
        get;
        init;
    }
}

/// <summary>
/// The fields echo the acknowledgement request and are compared one by one in
/// RequireAcknowledgementResponse.
/// </summary>
public sealed record ExecutionNativeAtStartCleanupAcknowledgementResponse
{
    public required string ContractVersion { get; init; }
    public required string RequestNonce { get; init; }
    public required string RequestDigest { get; init; }
    public required string PinDigest { get; init; }
    public required string AccountId { get; init; }
    public required string MachineId { get; init; }
    public required string TargetId { get; init; }
    public required string ExecutionId { get; init; }
    public required string ClaimId { get; init; }
    public required string OwnerGeneration { get; init; }
    public required bool Accepted { get; init; }
}
