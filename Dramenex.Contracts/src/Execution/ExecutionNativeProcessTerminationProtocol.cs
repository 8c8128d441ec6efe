/*
 * Validates and fingerprints a four-message exchange about native-process termination: a
 * termination request, its response, an acknowledgement request and the acknowledgement response.
 * RequireRequest checks a request's fields and that it names the expected account, machine and
 * target. RequireResponse revalidates that request against a route binding, then requires the
 * response to echo its nonce, a recomputed SHA-256 request digest and its scope, with proof fields
 * present only on a "proven" outcome. The acknowledgement pair is checked the same way, with the
 * response echoing every identifying field of the validated request. Failed checks other than null
 * arguments throw the protocol exception with a snake_case code, and successful checks return a
 * `with` copy.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Execution;

/// <summary>Desired-terminal request minted from an authoritative cancellation desire.</summary>
public sealed record ExecutionNativeProcessTerminationRequest
{
    public required string ContractVersion { get; init; }
    public required string RequestNonce { get; init; }
    public required string AccountId { get; init; }
    public required string MachineId { get; init; }
    public required string TargetId { get; init; }
    public required string ExecutionId { get; init; }
    public required string RunId { get; init; }
    public required string AttemptId { get; init; }
    public required string OperationId { get; init; }
    public required string Fence { get; init; }
    public required string ClaimId { get; init; }
    public required string AdmissionLeaseId { get; init; }
    public required string AdmissionReservationDigest { get; init; }
    public required string GrantId { get; init; }
    /// <summary>
    /// Must be exactly 64 lowercase hex characters with no "sha256:" prefix, unlike the
    /// digest-checked fields around it.
    /// </summary>
    public required string PayloadHash { get; init; }
    public required string CanonicalWorkPlanDigest { get; init; }
    public required string InvocationDigest { get; init; }
    /// <summary>
    /// Must be one of the four ordinal strings in TerminalStates.
    /// </summary>
    public required string TerminalState { get; init; }
    public required long FinishedAtUnixMilliseconds { get; init; }
    public required string CurrentGrantGeneration { get; init; }
    public required string MachineBindingGeneration { get; init; }
    /// <summary>
    /// With IssuedAt 1,000, an ExpiresAt of 61,000 passes (60,000 ms window) while 61,001 fails as
    /// challenge_window_invalid.
    /// </summary>
    public required long IssuedAtUnixMilliseconds { get; init; }
    public required long ExpiresAtUnixMilliseconds { get; init; }
}

/// <summary>
/// Authentic non-lossy answer. Only a positive answer may carry proof; absence,
/// exception, malformed data or timeout remains "unavailable" without a resolution.
/// </summary>
public sealed record ExecutionNativeProcessTerminationResponse
{
    public required string ContractVersion { get; init; }
    public required string RequestNonce { get; init; }
    /// <summary>
    /// RequireResponse requires this to equal ComputeRequestDigest of the request being answered,
    /// which includes that request's nonce and window.
    /// </summary>
    public required string RequestDigest { get; init; }
    public required string AccountId { get; init; }
    public required string MachineId { get; init; }
    public required string TargetId { get; init; }
    public required string ExecutionId { get; init; }
    public required string ClaimId { get; init; }
    /// <summary>
    /// Only "proven" or "unavailable" is accepted; anything else fails as outcome_invalid.
    /// </summary>
    public required string Outcome { get; init; }
    /// <summary>
    /// On "unavailable" this and the next two must all be null. On "proven" it must equal
    /// ProofKindRetainedKernelScopeEmpty, ObservedAt must be positive, and OwnerGeneration must be
    /// non-blank, at most 200 chars and free of control characters.
    /// </summary>
    public string? ProofKind { get; init; }
    public long? ObservedAtUnixMilliseconds { get; init; }
    public string? OwnerGeneration { get; init; }
}

/// <summary>Explicit, duplicate-safe consumption of an imported positive proof.</summary>
public sealed record ExecutionNativeProcessTerminationAcknowledgementRequest
{
    public required string ContractVersion { get; init; }
    public required string RequestNonce { get; init; }
    /// <summary>
    /// RequireAcknowledgementRequest checks only that this has digest form; it does not recompute
    /// it from a termination request.
    /// </summary>
    public required string RequestDigest { get; init; }
    public required string AccountId { get; init; }
    public required string MachineId { get; init; }
    public required string TargetId { get; init; }
    public required string ExecutionId { get; init; }
    public required string ClaimId { get; init; }
    public required string OwnerGeneration { get; init; }
}

/// <summary>Receipt binder for explicit imported-proof consumption.</summary>
public sealed record ExecutionNativeProcessTerminationAcknowledgementResponse
{
    public required string ContractVersion { get; init; }
    public required string RequestNonce { get; init; }
    public required string RequestDigest { get; init; }
    public required string AccountId { get; init; }
    public required string MachineId { get; init; }
    public required string TargetId { get; init; }
    public required string ExecutionId { get; init; }
    public required string ClaimId { get; init; }
    public required string OwnerGeneration { get; init; }
    /// <summary>
    /// RequireAcknowledgementResponse compares only the identifying fields above and returns this
    /// flag as received.
    /// </summary>
    public required bool Accepted { get; init; }
}

/// <summary>
/// Derives from ArgumentException, so handlers catching ArgumentException also receive these; Code
/// repeats the message string.
/// </summary>
public sealed class ExecutionNativeProcessTerminationProtocolException(string code) : ArgumentException(code)
{
    public string Code { get; } = code;
}

/// <summary>
/// Deterministic native-process termination proof protocol. The agent may only
/// prove that its retained kernel scope is empty. It never asserts orchestrator
/// business execution truth.
/// </summary>
public static class ExecutionNativeProcessTerminationProtocol
{
    /// <summary>
    /// Written into every digest and required verbatim on all four message kinds.
    /// </summary>
    public const string ContractVersion = "dramenex.native-process-termination.v1";
    public const string ProofKindRetainedKernelScopeEmpty = "retained_kernel_scope_empty.v1";
    public const string OutcomeProven = "proven";
    public const string OutcomeUnavailable = "unavailable";
    /// <summary>
    /// Also used as the required length of PayloadHash.
    /// </summary>
    public const int RequestNonceHexLength = 64;
    public const long MaximumChallengeLifetimeMilliseconds = 60_000;

    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline fails; only lowercase hex matches.
    /// </summary>
    private static readonly Regex NoncePattern = new(
        "\\A[a-f0-9]{64}\\z",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Allows 1 to 512 UTF-16 chars excluding U+0000–U+001F and U+007F; C1 controls pass here,
    /// unlike the char.IsControl checks used elsewhere.
    /// </summary>
    private static readonly Regex SafeValuePattern = new(
        "\\A[^\\u0000-\\u001f\\u007f]{1,512}\\z",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly IReadOnlySet<string> TerminalStates = new HashSet<string>(StringComparer.Ordinal)
    {
        "succeeded",
        "failed",
        "timed_out",
        "cancelled"
    };

    /// <summary>
    /// Expected ids are checked before the request, so a bad caller route fails with an expected_*
    /// code first.
    /// </summary>
    public static ExecutionNativeProcessTerminationRequest RequireRequest(
        ExecutionNativeProcessTerminationRequest request,
        string expectedAccountId,
        string expectedMachineId,
        string expectedTargetId)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequireValue(expectedAccountId, "expected_account_invalid");
        RequireValue(expectedMachineId, "expected_machine_invalid");
        RequireValue(expectedTargetId, "expected_target_invalid");
        if (!string.Equals(request.ContractVersion, ContractVersion, StringComparison.Ordinal)) throw Invalid("unsupported_contract_version");
        if (request.RequestNonce is null || !NoncePattern.IsMatch(request.RequestNonce)) throw Invalid("request_nonce_invalid");
        // Each listed id must pass RequireValue: non-empty, not all whitespace, and matching
        // SafeValuePattern.
        foreach (var (value, code) in new[]
        {
            (request.AccountId, "account_id_invalid"),
            (request.MachineId, "machine_id_invalid"),
            (request.TargetId, "target_id_invalid"),
            (request.ExecutionId, "execution_id_invalid"),
            (request.RunId, "run_id_invalid"),
            (request.AttemptId, "attempt_id_invalid"),
            (request.OperationId, "operation_id_invalid"),
            (request.Fence, "fence_invalid"),
            (request.ClaimId, "claim_id_invalid"),
            (request.AdmissionLeaseId, "admission_lease_id_invalid"),
            (request.GrantId, "grant_id_invalid")
        }) RequireValue(value, code);
        RequirePayloadHash(request.PayloadHash);
        RequireDigest(request.AdmissionReservationDigest, "admission_reservation_digest_invalid");
        RequireDigest(request.CanonicalWorkPlanDigest, "work_plan_digest_invalid");
        RequireDigest(request.InvocationDigest, "invocation_digest_invalid");
        RequireDigest(request.CurrentGrantGeneration, "grant_generation_invalid");
        RequireValue(request.MachineBindingGeneration, "machine_binding_generation_invalid");
        if (!TerminalStates.Contains(request.TerminalState)) throw Invalid("terminal_state_invalid");
        if (request.FinishedAtUnixMilliseconds <= 0) throw Invalid("finished_at_invalid");
        // Rejects a zero window, an inverted window and any window longer than
        // MaximumChallengeLifetimeMilliseconds.
        if (request.IssuedAtUnixMilliseconds <= 0 ||
            request.ExpiresAtUnixMilliseconds <= request.IssuedAtUnixMilliseconds ||
            request.ExpiresAtUnixMilliseconds - request.IssuedAtUnixMilliseconds > MaximumChallengeLifetimeMilliseconds)
            throw Invalid("challenge_window_invalid");
        // Execution id is not compared here; RequireResponse adds that check against its route.
        if (!string.Equals(request.AccountId, expectedAccountId, StringComparison.Ordinal)
            || !string.Equals(request.MachineId, expectedMachineId, StringComparison.Ordinal)
            || !string.Equals(request.TargetId, expectedTargetId, StringComparison.Ordinal))
            throw Invalid("route_scope_mismatch");
        // Returns a new record instance holding the same values as the validated request.
        return request with { };
    }

    /// <summary>
    /// Includes nonce and challenge window, so two challenges for the same run yield different
    /// digests.
    /// </summary>
    public static string ComputeRequestDigest(ExecutionNativeProcessTerminationRequest request)
        => ComputeDigest(request, includeNonce: true);

    // Deliberately excludes the per-attempt nonce and freshness window. The
    // accepted response is bound to the exact transferred request; once durably
    // imported, later polls may present a fresh validity window but must retain
    // this stable business/run scope.
    public static string ComputeEvidenceDigest(ExecutionNativeProcessTerminationRequest request)
        => ComputeDigest(request, includeNonce: false);

    /// <summary>
    /// Performs no validation; null strings are hashed as empty.
    /// </summary>
    private static string ComputeDigest(ExecutionNativeProcessTerminationRequest request, bool includeNonce)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        // Each string is written as a 4-byte byte count followed by its UTF-8 bytes, so "ab","c"
        // and "a","bc" hash differently; longs are written as 8 bytes.
        Write(writer, ContractVersion); Write(writer, request.ContractVersion);
        if (includeNonce)
        {
            Write(writer, request.RequestNonce);
            writer.Write(request.IssuedAtUnixMilliseconds);
            writer.Write(request.ExpiresAtUnixMilliseconds);
        }
        // Field order is part of the digest, so reordering these writes changes every request and
        // evidence digest.
        Write(writer, request.AccountId); Write(writer, request.MachineId); Write(writer, request.TargetId);
        Write(writer, request.ExecutionId); Write(writer, request.RunId); Write(writer, request.AttemptId);
        Write(writer, request.OperationId); Write(writer, request.Fence); Write(writer, request.ClaimId);
        Write(writer, request.AdmissionLeaseId); Write(writer, request.AdmissionReservationDigest);
        Write(writer, request.GrantId); Write(writer, request.PayloadHash);
        Write(writer, request.CanonicalWorkPlanDigest); Write(writer, request.InvocationDigest);
        Write(writer, request.TerminalState); writer.Write(request.FinishedAtUnixMilliseconds);
        Write(writer, request.CurrentGrantGeneration); Write(writer, request.MachineBindingGeneration);
        // Produces "sha256:" followed by 64 lowercase hex characters.
        return "sha256:" + Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    public static ExecutionNativeProcessTerminationResponse RequireResponse(
        ExecutionNativeProcessTerminationResponse response,
        ExecutionNativeProcessTerminationRequest request,
        ExecutionNativeWorkRouteBinding expectedRoute)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(expectedRoute);
        // The route is checked before the request so malformed route values fail with expected_*
        // codes.
        RequireRoute(expectedRoute);
        // RequireRequest covers account, machine and target; execution id is compared here because
        // RequireRequest takes no expected execution.
        if (!string.Equals(RequireRequest(request, expectedRoute.AccountId, expectedRoute.MachineId, expectedRoute.TargetId).ExecutionId, expectedRoute.ExecutionId, StringComparison.Ordinal))
            throw Invalid("request_route_mismatch");
        if (!string.Equals(response.ContractVersion, ContractVersion, StringComparison.Ordinal)) throw Invalid("unsupported_contract_version");
        // Binds the response to this exact request: a different nonce or any changed hashed field
        // yields request_binding_mismatch.
        if (!string.Equals(response.RequestNonce, request.RequestNonce, StringComparison.Ordinal)
            || !string.Equals(response.RequestDigest, ComputeRequestDigest(request), StringComparison.Ordinal))
            throw Invalid("request_binding_mismatch");
        // ClaimId is compared with the request, not the route, which carries no claim.
        if (!string.Equals(response.AccountId, expectedRoute.AccountId, StringComparison.Ordinal)
            || !string.Equals(response.MachineId, expectedRoute.MachineId, StringComparison.Ordinal)
            || !string.Equals(response.TargetId, expectedRoute.TargetId, StringComparison.Ordinal)
            || !string.Equals(response.ExecutionId, expectedRoute.ExecutionId, StringComparison.Ordinal)
            || !string.Equals(response.ClaimId, request.ClaimId, StringComparison.Ordinal))
            throw Invalid("response_scope_mismatch");
        if (response.Outcome == OutcomeUnavailable)
        {
            // Any proof field on an unavailable answer is rejected rather than ignored.
            if (response.ProofKind is not null || response.ObservedAtUnixMilliseconds is not null || response.OwnerGeneration is not null)
                throw Invalid("unavailable_response_has_proof");
        }
        else if (response.Outcome == OutcomeProven)
        {
            // OwnerGeneration is limited to 200 chars here versus 512 in the acknowledgement
            // request, and char.IsControl also rejects C1 controls.
            if (!string.Equals(response.ProofKind, ProofKindRetainedKernelScopeEmpty, StringComparison.Ordinal)
                || response.ObservedAtUnixMilliseconds is not > 0
                || string.IsNullOrWhiteSpace(response.OwnerGeneration)
                || response.OwnerGeneration.Length > 200
                || response.OwnerGeneration.Any(char.IsControl))
                throw Invalid("termination_proof_invalid");
        }
        else throw Invalid("outcome_invalid");
        return response with { };
    }

    /// <summary>
    /// Checks only format and route; nothing here ties the acknowledgement to a particular
    /// termination request or response.
    /// </summary>
    public static ExecutionNativeProcessTerminationAcknowledgementRequest RequireAcknowledgementRequest(
        ExecutionNativeProcessTerminationAcknowledgementRequest request,
        ExecutionNativeWorkRouteBinding expectedRoute)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(expectedRoute);
        RequireRoute(expectedRoute);
        // The `?? string.Empty` keeps null away from IsMatch, and empty then fails the pattern;
        // ClaimId is checked inline with IsControl instead of SafeValuePattern.
        if (!string.Equals(request.ContractVersion, ContractVersion, StringComparison.Ordinal)
            || request.RequestNonce is null || !NoncePattern.IsMatch(request.RequestNonce)
            || !ExecutionWorkIdentityPolicy.IsDigest(request.RequestDigest)
            || !SafeValuePattern.IsMatch(request.OwnerGeneration ?? string.Empty) || string.IsNullOrWhiteSpace(request.OwnerGeneration)
            || !string.Equals(request.AccountId, expectedRoute.AccountId, StringComparison.Ordinal)
            || !string.Equals(request.MachineId, expectedRoute.MachineId, StringComparison.Ordinal)
            || !string.Equals(request.TargetId, expectedRoute.TargetId, StringComparison.Ordinal)
            || !string.Equals(request.ExecutionId, expectedRoute.ExecutionId, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(request.ClaimId) || request.ClaimId!.Length > 512 || request.ClaimId.Any(char.IsControl))
            throw Invalid("acknowledgement_request_invalid");
        // Returns a new record instance with the validated values.
        return request with { };
    }

    public static ExecutionNativeProcessTerminationAcknowledgementResponse RequireAcknowledgementResponse(
        ExecutionNativeProcessTerminationAcknowledgementResponse response,
        ExecutionNativeProcessTerminationAcknowledgementRequest request,
        ExecutionNativeWorkRouteBinding expectedRoute)
    {
        ArgumentNullException.ThrowIfNull(response);
        // Validating the request first means a malformed request throws
        // acknowledgement_request_invalid before any response field is compared.
        var expected = RequireAcknowledgementRequest(request, expectedRoute);
        // Every echoed field must match the validated request exactly under ordinal comparison.
        if (!string.Equals(response.ContractVersion, ContractVersion, StringComparison.Ordinal)
            || !string.Equals(response.RequestNonce, expected.RequestNonce, StringComparison.Ordinal)
            || !string.Equals(response.RequestDigest, expected.RequestDigest, StringComparison.Ordinal)
            || !string.Equals(response.AccountId, expected.AccountId, StringComparison.Ordinal)
            || !string.Equals(response.MachineId, expected.MachineId, StringComparison.Ordinal)
            || !string.Equals(response.TargetId, expected.TargetId, StringComparison.Ordinal)
            || !string.Equals(response.ExecutionId, expected.ExecutionId, StringComparison.Ordinal)
            || !string.Equals(response.ClaimId, expected.ClaimId, StringComparison.Ordinal)
            || !string.Equals(response.OwnerGeneration, expected.OwnerGeneration, StringComparison.Ordinal))
            throw Invalid("acknowledgement_response_mismatch");
        return response with { };
    }

    /// <summary>
    /// Requires all four route ids to be usable values before they are compared with message
    /// fields.
    /// </summary>
    private static void RequireRoute(ExecutionNativeWorkRouteBinding route)
    {
        RequireValue(route.AccountId, "expected_account_invalid");
        RequireValue(route.MachineId, "expected_machine_invalid");
        RequireValue(route.TargetId, "expected_target_invalid");
        RequireValue(route.ExecutionId, "expected_execution_invalid");
    }
    private static void RequireDigest(string value, string code) { if (!ExecutionWorkIdentityPolicy.IsDigest(value)) throw Invalid(code); }
    /// <summary>
    /// Accepts exactly 64 chars of 0–9 and a–f; uppercase hex or a null value fails.
    /// </summary>
    private static void RequirePayloadHash(string value) { if (value is not { Length: RequestNonceHexLength } || value.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))) throw Invalid("payload_hash_invalid"); }
    /// <summary>
    /// The property pattern rejects null and empty, and IsNullOrWhiteSpace rejects values such as "
    /// " that the pattern would accept.
    /// </summary>
    private static void RequireValue(string value, string code) { if (value is not { Length: > 0 } || !SafeValuePattern.IsMatch(value) || string.IsNullOrWhiteSpace(value)) throw Invalid(code); }
    /// <summary>
    /// Null becomes a zero-length entry, so null and "" produce identical digest bytes.
    /// </summary>
    private static void Write(BinaryWriter writer, string value) { var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty); writer.Write(bytes.Length); writer.Write(bytes); }
    private static ExecutionNativeProcessTerminationProtocolException Invalid(string code) => new(code);
}
