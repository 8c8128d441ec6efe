/*
 * Keeps in-memory custody of a cold cleanup whose start scope was positively proven empty, and
 * answers acknowledgement requests tied to that proof. Each evidence-taking overload of the
 * interface falls back to the overload with one fewer argument when its newest evidence argument
 * is null, and returns false otherwise unless an implementation overrides it. The custody
 * validates the pin, challenge and proof response in the constructor against a route built from
 * the pin. It rejects a challenge carrying a different pin and any proof that is not a positive
 * empty-scope proof. Later matching methods revalidate candidates against the same route, compare
 * ordinally, and turn contract exceptions into false. CreateAcknowledgementReceipt yields a
 * receipt that holds no reference to the custody and can itself match and answer acknowledgements;
 * Dispose releases the verified-empty scope at most once.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Contracts.Execution;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Only the first overload has no body; an implementation that overrides none of the others accepts
/// only calls whose extra scope evidence arguments are all null.
/// </summary>
internal interface IDurableNativeExecutionStartedIsolationProofClient
{
    ValueTask<bool> RecordStartedIsolationProofAsync(
        DurableNativeExecutionIdentity identity,
        string claimId,
        ExecutionNativeAtStartCleanupPin startPin,
        ExecutionNativeIsolationBinding actualIsolationBinding,
        string processScopeId,
        int processId,
        long processStartedAtUnixMilliseconds,
        CancellationToken cancellationToken);

    ValueTask<bool> RecordStartedIsolationProofAsync(
        DurableNativeExecutionIdentity identity,
        string claimId,
        ExecutionNativeAtStartCleanupPin startPin,
        ExecutionNativeIsolationBinding actualIsolationBinding,
        string processScopeId,
        int processId,
        long processStartedAtUnixMilliseconds,
        CancellationToken cancellationToken,
        ExecutionNativeStartedContainerScopeEvidence containerScopeEvidence)
    {
        // Null container evidence falls back to the base overload; non-null evidence returns false
        // without recording anything, so recording container scopes needs an override of this
        // overload.
        return containerScopeEvidence is null
            ? RecordStartedIsolationProofAsync(
                identity,
                claimId,
                startPin,
                actualIsolationBinding,
                processScopeId,
                processId,
                processStartedAtUnixMilliseconds,
                cancellationToken)
            : ValueTask.FromResult(false);
    }

    ValueTask<bool> RecordStartedIsolationProofAsync(
        DurableNativeExecutionIdentity identity,
        string claimId,
        ExecutionNativeAtStartCleanupPin startPin,
        ExecutionNativeIsolationBinding actualIsolationBinding,
        string processScopeId,
        int processId,
        long processStartedAtUnixMilliseconds,
        CancellationToken cancellationToken,
        ExecutionNativeStartedContainerScopeEvidence containerScopeEvidence,
        ExecutionNativeStartedMxcScopeEvidence mxcScopeEvidence)
    {
        // Null mxcScopeEvidence delegates with containerScopeEvidence passed through, so a call
        // carrying only container evidence reaches the previous overload's own check.
        return mxcScopeEvidence is null
            ? RecordStartedIsolationProofAsync(
                identity,
                claimId,
                startPin,
                actualIsolationBinding,
                processScopeId,
                processId,
                processStartedAtUnixMilliseconds,
                cancellationToken,
                containerScopeEvidence)
            : ValueTask.FromResult(false);
    }

    ValueTask<bool> RecordStartedIsolationProofAsync(
        DurableNativeExecutionIdentity identity,
        string claimId,
        ExecutionNativeAtStartCleanupPin startPin,
        ExecutionNativeIsolationBinding actualIsolationBinding,
        string processScopeId,
        int processId,
        long processStartedAtUnixMilliseconds,
        CancellationToken cancellationToken,
        ExecutionNativeStartedContainerScopeEvidence containerScopeEvidence,
        ExecutionNativeStartedMxcScopeEvidence mxcScopeEvidence,
        ExecutionNativeStartedWindowsLpacScopeEvidence windowsLpacScopeEvidence)
    {
        // With every evidence argument null, the call walks down the chain to the base overload;
        // any single non-null one returns false at its own level unless that overload is
        // overridden.
        return windowsLpacScopeEvidence is null
            ? RecordStartedIsolationProofAsync(
                identity,
                claimId,
                startPin,
                actualIsolationBinding,
                processScopeId,
                processId,
                processStartedAtUnixMilliseconds,
                cancellationToken,
                containerScopeEvidence,
                mxcScopeEvidence)
            : ValueTask.FromResult(false);
    }
}

internal sealed class ExecutionNativeColdCleanupRecoveryCustody : IDisposable
{
    private readonly ExecutionNativeAtStartCleanupPin _pin;
    private readonly ExecutionNativeAtStartCleanupChallengeRequest _challenge;
    private readonly ExecutionNativeAtStartCleanupChallengeResponse _proofResponse;
    /// <summary>
    /// Disposed by this custody's Dispose, so its lifetime is tied to the custody.
    /// </summary>
    private readonly IDurableNativeExecutionVerifiedEmptyScopeCustody
        _verifiedEmptyScope;
    /// <summary>
    /// 0 until the first Dispose atomically sets it to 1; it keeps the scope from being disposed
    /// twice.
    /// </summary>
    private int _disposed;

    internal ExecutionNativeColdCleanupRecoveryCustody(
        ExecutionNativeAtStartCleanupPin pin,
        ExecutionNativeAtStartCleanupChallengeRequest challenge,
        ExecutionNativeAtStartCleanupChallengeResponse proofResponse,
        IDurableNativeExecutionVerifiedEmptyScopeCustody verifiedEmptyScope)
    {
        // Null checks run before any use, so a null argument throws ArgumentNullException before
        // any protocol validation.
        ArgumentNullException.ThrowIfNull(pin);
        ArgumentNullException.ThrowIfNull(challenge);
        ArgumentNullException.ThrowIfNull(proofResponse);
        _verifiedEmptyScope = verifiedEmptyScope
            ?? throw new ArgumentNullException(nameof(verifiedEmptyScope));
        // The route comes from the pin itself, so the challenge and response are checked against
        // the pin's own account, machine, target and execution ids.
        var route = new ExecutionNativeWorkRouteBinding(
            pin.AccountId,
            pin.MachineId,
            pin.TargetId,
            pin.ExecutionId);
        // RequirePin is given the account, machine and target ids but not ExecutionId; _pin holds
        // the value it returns.
        _pin = ExecutionNativeAtStartCleanupPinProtocol.RequirePin(
            pin,
            route.AccountId,
            route.MachineId,
            route.TargetId);
        _challenge = ExecutionNativeAtStartCleanupProtocol.RequireRequest(
            challenge,
            route);
        // Compares canonical serializations with ordinal equality, so the challenge counts as
        // carrying the same pin only if the serialized text matches character for character.
        if (!string.Equals(
            ExecutionNativeAtStartCleanupPinProtocol.SerializeCanonical(_pin),
            ExecutionNativeAtStartCleanupPinProtocol.SerializeCanonical(
                _challenge.Pin),
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "cold_cleanup_custody_pin_mismatch");
        }

        // The response is validated against the already validated _challenge, so this step has to
        // follow the challenge check.
        _proofResponse = ExecutionNativeAtStartCleanupProtocol.RequireResponse(
            proofResponse,
            _challenge,
            route);
        // Passing validation is not enough: only an outcome of "proven" together with proof kind
        // "retained_kernel_scope_empty.v1" is accepted, and any other pair throws.
        if (!string.Equals(
                _proofResponse.Outcome,
                "proven",
                StringComparison.Ordinal)
            || !string.Equals(
                _proofResponse.ProofKind,
                "retained_kernel_scope_empty.v1",
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "cold_cleanup_custody_requires_positive_empty_proof");
        }
    }

    /// <summary>
    /// Expiry and pin digest are read from the challenge, not from the proof response.
    /// </summary>
    internal long ExpiresAtUnixMilliseconds => _challenge.ExpiresAtUnixMilliseconds;
    internal string PinDigest => _challenge.PinDigest;

    /// <summary>
    /// Returns a shallow record copy made with `with { }`, so callers cannot change the stored
    /// response through it.
    /// </summary>
    internal ExecutionNativeAtStartCleanupChallengeResponse ProofResponse =>
        _proofResponse with { };

    internal bool MatchesPin(ExecutionNativeAtStartCleanupPin? candidate)
    {
        // Contract exceptions from validation become false; any other exception type still
        // propagates to the caller.
        try
        {
            // The route is rebuilt from the stored pin on each call, so candidates are validated
            // against the same ids the constructor used.
            var route = new ExecutionNativeWorkRouteBinding(
                _pin.AccountId,
                _pin.MachineId,
                _pin.TargetId,
                _pin.ExecutionId);
            ExecutionNativeAtStartCleanupPin validated =
                ExecutionNativeAtStartCleanupPinProtocol.RequirePin(
                    candidate,
                    route.AccountId,
                    route.MachineId,
                    route.TargetId);
            // Equality is by canonical serialization, the same rule the constructor applied to the
            // challenge's pin.
            return string.Equals(
                ExecutionNativeAtStartCleanupPinProtocol.SerializeCanonical(
                    _pin),
                ExecutionNativeAtStartCleanupPinProtocol.SerializeCanonical(
                    validated),
                StringComparison.Ordinal);
        }
        catch (ExecutionNativeAtStartCleanupContractException)
        {
            return false;
        }
    }

    internal bool MatchesChallenge(
        ExecutionNativeAtStartCleanupChallengeRequest? candidate)
    {
        try
        {
            var route = new ExecutionNativeWorkRouteBinding(
                _pin.AccountId,
                _pin.MachineId,
                _pin.TargetId,
                _pin.ExecutionId);
            ExecutionNativeAtStartCleanupChallengeRequest validated =
                ExecutionNativeAtStartCleanupProtocol.RequireRequest(
                    candidate,
                    route);
            // A match needs both the same nonce and the same computed request digest, so a request
            // that reuses the nonce with different content is rejected.
            return string.Equals(
                    validated.RequestNonce,
                    _challenge.RequestNonce,
                    StringComparison.Ordinal)
                && string.Equals(
                    ExecutionNativeAtStartCleanupProtocol.ComputeRequestDigest(
                        validated),
                    ExecutionNativeAtStartCleanupProtocol.ComputeRequestDigest(
                        _challenge),
                    StringComparison.Ordinal);
        }
        catch (ExecutionNativeAtStartCleanupContractException)
        {
            return false;
        }
    }

    internal bool MatchesAcknowledgement(
        ExecutionNativeAtStartCleanupAcknowledgementRequest? candidate)
    {
        try
        {
            var route = new ExecutionNativeWorkRouteBinding(
                _pin.AccountId,
                _pin.MachineId,
                _pin.TargetId,
                _pin.ExecutionId);
            ExecutionNativeAtStartCleanupAcknowledgementRequest validated =
                ExecutionNativeAtStartCleanupProtocol
                    .RequireAcknowledgementRequest(candidate, route);
            // Nonce, request digest, pin digest and owner generation are compared with the proof
            // response, and ClaimId with the pin. The route ids are not compared here; they are
            // passed to RequireAcknowledgementRequest instead.
            return string.Equals(
                    validated.RequestNonce,
                    _proofResponse.RequestNonce,
                    StringComparison.Ordinal)
                && string.Equals(
                    validated.RequestDigest,
                    _proofResponse.RequestDigest,
                    StringComparison.Ordinal)
                && string.Equals(
                    validated.PinDigest,
                    _proofResponse.PinDigest,
                    StringComparison.Ordinal)
                && string.Equals(
                    validated.ClaimId,
                    _pin.ClaimId,
                    StringComparison.Ordinal)
                && string.Equals(
                    validated.OwnerGeneration,
                    _proofResponse.OwnerGeneration,
                    StringComparison.Ordinal);
        }
        catch (ExecutionNativeAtStartCleanupContractException)
        {
            return false;
        }
    }

    internal ExecutionNativeAtStartCleanupAcknowledgementResponse
        CreateAcknowledgementResponse(
            ExecutionNativeAtStartCleanupAcknowledgementRequest request)
    {
        var route = new ExecutionNativeWorkRouteBinding(
            _pin.AccountId,
            _pin.MachineId,
            _pin.TargetId,
            _pin.ExecutionId);
        // Throws rather than returning false, so a request that does not match never receives a
        // response with Accepted = true.
        if (!MatchesAcknowledgement(request))
        {
            throw new InvalidOperationException(
                "cold_cleanup_acknowledgement_mismatch");
        }

        // The response echoes the request's nonce and digests, which the match above proved equal
        // to the proof response's values. It is then validated against the request and route
        // before being returned.
        return ExecutionNativeAtStartCleanupProtocol
            .RequireAcknowledgementResponse(
                new ExecutionNativeAtStartCleanupAcknowledgementResponse
                {
                    ContractVersion = "dramenex.native-at-start-cleanup.v1",
                    RequestNonce = request.RequestNonce,
                    RequestDigest = request.RequestDigest,
                    PinDigest = request.PinDigest,
                    AccountId = route.AccountId,
                    MachineId = route.MachineId,
                    TargetId = route.TargetId,
                    ExecutionId = route.ExecutionId,
                    ClaimId = _pin.ClaimId,
                    OwnerGeneration = _proofResponse.OwnerGeneration,
                    Accepted = true
                },
                request,
                route);
    }

    /// <summary>
    /// Builds, from the proof response and pin, the acknowledgement request this custody's
    /// MatchesAcknowledgement accepts, and wraps it in a receipt keyed by ownerKey. A null ownerKey
    /// throws in the receipt constructor.
    /// </summary>
    internal ExecutionNativeColdCleanupAcknowledgementReceipt
        CreateAcknowledgementReceipt(string ownerKey)
    {
        var request = new ExecutionNativeAtStartCleanupAcknowledgementRequest
        {
            ContractVersion = "dramenex.native-at-start-cleanup.v1",
            RequestNonce = _proofResponse.RequestNonce,
            RequestDigest = _proofResponse.RequestDigest,
            PinDigest = _proofResponse.PinDigest,
            AccountId = _pin.AccountId,
            MachineId = _pin.MachineId,
            TargetId = _pin.TargetId,
            ExecutionId = _pin.ExecutionId,
            ClaimId = _pin.ClaimId,
            OwnerGeneration = _proofResponse.OwnerGeneration
        };
        return new ExecutionNativeColdCleanupAcknowledgementReceipt(
            ownerKey,
            request);
    }

    public void Dispose()
    {
        // Only the call that changes _disposed from 0 to 1 disposes the scope, so repeated or
        // concurrent Dispose calls release it once.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _verifiedEmptyScope.Dispose();
        }
    }
}

internal sealed class ExecutionNativeColdCleanupAcknowledgementReceipt
{
    private readonly ExecutionNativeAtStartCleanupAcknowledgementRequest _request;
    private readonly ExecutionNativeWorkRouteBinding _route;

    internal ExecutionNativeColdCleanupAcknowledgementReceipt(
        string ownerKey,
        ExecutionNativeAtStartCleanupAcknowledgementRequest request)
    {
        ArgumentNullException.ThrowIfNull(ownerKey);
        ArgumentNullException.ThrowIfNull(request);
        // The route comes from the request itself, and later candidates are validated against it.
        _route = new ExecutionNativeWorkRouteBinding(
            request.AccountId,
            request.MachineId,
            request.TargetId,
            request.ExecutionId);
        _request = ExecutionNativeAtStartCleanupProtocol
            .RequireAcknowledgementRequest(request, _route);
        // Joins the owner key and pin digest with a colon; for example, ownerKey "a" and PinDigest
        // "d" give "a:d".
        PinReplayKey = ownerKey + ":" + _request.PinDigest;
    }

    internal string PinReplayKey { get; }
    /// <summary>
    /// Returns a shallow record copy, so the stored request cannot be changed through this
    /// property.
    /// </summary>
    internal ExecutionNativeAtStartCleanupAcknowledgementRequest Request =>
        _request with { };

    internal bool MatchesAcknowledgement(
        ExecutionNativeAtStartCleanupAcknowledgementRequest? candidate)
    {
        try
        {
            ExecutionNativeAtStartCleanupAcknowledgementRequest validated =
                ExecutionNativeAtStartCleanupProtocol
                    .RequireAcknowledgementRequest(candidate, _route);
            // Unlike the custody's check, all nine identifying fields are compared here, including
            // the route ids; ContractVersion is not compared.
            return string.Equals(
                    validated.RequestNonce,
                    _request.RequestNonce,
                    StringComparison.Ordinal)
                && string.Equals(
                    validated.RequestDigest,
                    _request.RequestDigest,
                    StringComparison.Ordinal)
                && string.Equals(
                    validated.PinDigest,
                    _request.PinDigest,
                    StringComparison.Ordinal)
                && string.Equals(
                    validated.AccountId,
                    _request.AccountId,
                    StringComparison.Ordinal)
                && string.Equals(
                    validated.MachineId,
                    _request.MachineId,
                    StringComparison.Ordinal)
                && string.Equals(
                    validated.TargetId,
                    _request.TargetId,
                    StringComparison.Ordinal)
                && string.Equals(
                    validated.ExecutionId,
                    _request.ExecutionId,
                    StringComparison.Ordinal)
                && string.Equals(
                    validated.ClaimId,
                    _request.ClaimId,
                    StringComparison.Ordinal)
                && string.Equals(
                    validated.OwnerGeneration,
                    _request.OwnerGeneration,
                    StringComparison.Ordinal);
        }
        catch (ExecutionNativeAtStartCleanupContractException)
        {
            return false;
        }
    }

    internal ExecutionNativeAtStartCleanupAcknowledgementResponse
        CreateAcknowledgementResponse(
            ExecutionNativeAtStartCleanupAcknowledgementRequest request)
    {
        // A mismatch throws before any response is built.
        if (!MatchesAcknowledgement(request))
        {
            throw new InvalidOperationException(
                "cold_cleanup_acknowledgement_mismatch");
        }

        // Fields come from the stored request rather than the argument; after the match above the
        // two agree on every compared field.
        return ExecutionNativeAtStartCleanupProtocol
            .RequireAcknowledgementResponse(
                new ExecutionNativeAtStartCleanupAcknowledgementResponse
                {
                    ContractVersion = "dramenex.native-at-start-cleanup.v1",
                    RequestNonce = _request.RequestNonce,
                    RequestDigest = _request.RequestDigest,
                    PinDigest = _request.PinDigest,
                    AccountId = _request.AccountId,
                    MachineId = _request.MachineId,
                    TargetId = _request.TargetId,
                    ExecutionId = _request.ExecutionId,
                    ClaimId = _request.ClaimId,
                    OwnerGeneration = _request.OwnerGeneration,
                    Accepted = true
                },
                request,
                _route);
    }
}
