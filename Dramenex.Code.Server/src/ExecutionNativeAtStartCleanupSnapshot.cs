/*
 * Checks whether a stored command-execution row and its resource-occupancy rows still agree
 * exactly with an at-start cleanup pin. TryReadCommand compares the row's fields, digests and
 * canonical JSON against the pin, then rebuilds the work identity, work plan, invocation and
 * payload hash and requires each to reproduce its stored form. On success it returns Facts, the
 * validated identity plus the plan's resource demands, which MatchesOccupancy then needs to check
 * the held worker slot and suite resources. Every mismatch or parse error gives false; only
 * cancellation escapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;

namespace Dramenex.Code.Server;

internal static class ExecutionNativeAtStartCleanupSnapshot
{
    /// <summary>
    /// Caps the UTF-8 size of the stored work identity JSON at 16 KiB before it is parsed.
    /// </summary>
    private const int MaximumWorkIdentityBytes = 16 * 1024;

    /// <summary>
    /// Output of TryReadCommand and required input of MatchesOccupancy, so the two checks must run
    /// in that order.
    /// </summary>
    internal sealed record Facts(
        ValidatedExecutionWorkIdentitySnapshot Identity,
        IReadOnlyList<ExecutionWorkerResourceDemand> ResourceDemands);

    internal static bool MatchesCommand(
        CellCommandExecution row,
        ExecutionNativeAtStartCleanupPin pin)
        => TryReadCommand(row, pin, out _);

    internal static bool TryReadCommand(
        CellCommandExecution row,
        ExecutionNativeAtStartCleanupPin pin,
        out Facts? facts)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(pin);
        facts = null;
        try
        {
            // A row qualifies only with the durable-v1 profile, an eligible state, positive start
            // and finish times, no live claim or lease, every stored JSON and digest non-empty,
            // and each pin field equal ordinal to the row's; a null StartedAt or FinishedAt fails
            // the "is not > 0L" tests.
            if (row.ExecutionProfile != "durable-v1"
                || !IsCleanupEligibleState(row)
                || row.StartedAt is not > 0L
                || row.FinishedAt is not > 0L
                || row.ClaimId is not null
                || row.ClaimLeaseExpiresAt is not null
                || row.AtStartCleanupPinJson is not { Length: > 0 } pinJson
                || row.AtStartCleanupPinDigest is not { Length: > 0 } pinDigest
                || row.WorkIdentityJson is not { Length: > 0 } identityJson
                || row.CanonicalWorkPlanJson is not { Length: > 0 } planJson
                || row.CanonicalWorkPlanDigest is not { Length: > 0 } planDigest
                || row.CanonicalInvocationJson is not { Length: > 0 } invocationJson
                || row.InvocationDigest is not { Length: > 0 } invocationDigest
                || row.OriginalExecutionOwner is not { Length: > 0 } executionOwner
                || row.SourceTrust is not { Length: > 0 } sourceTrust
                || row.ExecutionResultId is not { Length: > 0 } resultId
                || row.NativeAdmissionLeaseId is not { Length: > 0 } admissionLeaseId
                || row.NativeAdmissionClaimId is not { Length: > 0 } admissionClaimId
                || Encoding.UTF8.GetByteCount(identityJson) > MaximumWorkIdentityBytes
                || !string.Equals(
                    pinJson,
                    ExecutionNativeAtStartCleanupPinProtocol.SerializeCanonical(pin),
                    StringComparison.Ordinal)
                || !string.Equals(
                    pinDigest,
                    ExecutionNativeAtStartCleanupPinProtocol.ComputePinDigest(pin),
                    StringComparison.Ordinal)
                || !string.Equals(pin.AccountId, row.AccountId, StringComparison.Ordinal)
                || !string.Equals(pin.MachineId, row.MachineId, StringComparison.Ordinal)
                || !string.Equals(pin.TargetId, row.TargetId, StringComparison.Ordinal)
                || !string.Equals(pin.ExecutionId, row.Id, StringComparison.Ordinal)
                || pin.StartedAtUnixMilliseconds != row.StartedAt
                || !string.Equals(pin.AdmissionLeaseId, admissionLeaseId, StringComparison.Ordinal)
                || !string.Equals(pin.ClaimId, admissionClaimId, StringComparison.Ordinal)
                || !string.Equals(pin.PayloadHash, row.PayloadHash, StringComparison.Ordinal)
                || !string.Equals(pin.InvocationDigest, invocationDigest, StringComparison.Ordinal)
                || !string.Equals(
                    pin.CanonicalWorkPlanDigest,
                    planDigest,
                    StringComparison.Ordinal))
            {
                return false;
            }
            // The strict encoding throws on invalid surrogates; the catch below turns that into
            // false.
            var identityBytes = StrictUtf8.GetBytes(identityJson);
            var identityDocument = JsonDocument.Parse(
                identityBytes,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 32
                });
            using var identityJsonDocument = identityDocument;
            var identity = JsonSerializer.Deserialize<ExecutionWorkIdentity>(
                identityJsonDocument.RootElement,
                IdentityJsonOptions);
            var validatedIdentity = ExecutionNativeWorkPlanner.ValidateIdentity(identity);
            // Re-serializing the validated identity must give the stored text exactly, and the
            // pin's digest must be "sha256:" plus the lowercase hex SHA-256 of those same bytes,
            // so any change in whitespace or key order fails.
            if (!string.Equals(
                    ExecutionNativeWorkPlanner.SerializeWorkIdentity(validatedIdentity),
                    identityJson,
                    StringComparison.Ordinal)
                || !string.Equals(
                    "sha256:" + Convert.ToHexStringLower(SHA256.HashData(identityBytes)),
                    pin.WorkIdentityDigest,
                    StringComparison.Ordinal)
                || !IdentityMatchesPin(validatedIdentity, pin)
                || !string.Equals(
                    validatedIdentity.ResultId,
                    resultId,
                    StringComparison.Ordinal))
            {
                return false;
            }
            // The plan must carry the same identity, hash to the stored plan digest, repeat the
            // stored invocation digest, owner and source trust, and have every section that the
            // later steps read.
            var plan = ExecutionNativeWorkPlanner.Deserialize(planJson);
            var planIdentity = ExecutionNativeWorkPlanner.ValidateIdentity(plan.Identity);
            var planBytes = StrictUtf8.GetBytes(planJson);
            if (!ExecutionNativeWorkPlanner.SameIdentity(validatedIdentity, planIdentity)
                || !string.Equals(
                    ExecutionNativeWorkPlanner.ComputePlanDigest(planBytes),
                    planDigest,
                    StringComparison.Ordinal)
                || !string.Equals(
                    plan.InvocationDigest,
                    invocationDigest,
                    StringComparison.Ordinal)
                || !string.Equals(
                    plan.OriginalExecutionOwner,
                    executionOwner,
                    StringComparison.Ordinal)
                || !string.Equals(plan.SourceTrust, sourceTrust, StringComparison.Ordinal)
                || plan.Workflow is null
                || plan.Process is null
                || plan.AllowedEnvironmentNames is null
                || plan.ResourceDemands is null
                || !WorkflowMatchesIdentity(
                    plan.Workflow,
                    validatedIdentity,
                    plan.OriginalExecutionOwner,
                    plan.WriterFencingToken))
            {
                return false;
            }
            // Only environment names the plan allows are accepted when the invocation snapshot is
            // read back.
            var invocation = ExecutionInvocationSnapshot.Deserialize(
                plan.InvocationSnapshotJson,
                new HashSet<string>(
                    plan.AllowedEnvironmentNames,
                    StringComparer.Ordinal));
            if (!ExecutionNativeWorkPlanner.SameIdentity(
                    validatedIdentity,
                    invocation.Identity)
                || !string.Equals(
                    invocation.InvocationDigest,
                    invocationDigest,
                    StringComparison.Ordinal))
            {
                return false;
            }
            // The process descriptor and invocation binding are rebuilt from plan and invocation,
            // and the binding must equal the stored canonical invocation JSON.
            var processDescriptor = ExecutionNativeWorkPlanner.ToProcessDescriptor(
                plan,
                invocation,
                row.PayloadHash);
            var invocationBinding = ExecutionNativeWorkPlanner.SerializeInvocationBinding(
                invocation,
                processDescriptor);
            // Rebuilds the submission from the row's own columns and the invocation's arguments,
            // so the payload hash proves that the stored command, cwd, timeout and arguments were
            // not altered.
            var submit = new DurableExecutionSubmit(
                row.AccountId,
                row.MachineId,
                row.TargetId,
                row.IdempotencyKey,
                row.Command,
                row.Cwd,
                row.TimeoutMs,
                row.SessionId,
                row.PrincipalId,
                invocation.Arguments,
                null,
                row.Id,
                row.ExecutionProfile);
            var canonicalPayloadHash = DurableExecutionStore.HashPayload(submit);
            if (!string.Equals(invocationBinding, invocationJson, StringComparison.Ordinal)
                || !string.Equals(
                    processDescriptor.PayloadHash,
                    row.PayloadHash,
                    StringComparison.Ordinal)
                || !string.Equals(canonicalPayloadHash, row.PayloadHash, StringComparison.Ordinal))
            {
                return false;
            }
            // The demands are copied into a new array, so later changes to the plan's list do not
            // reach the returned facts.
            facts = new Facts(
                validatedIdentity,
                Array.AsReadOnly(plan.ResourceDemands.ToArray()));
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Requires the occupancy rows to be exactly the reservation named by the pin: one worker slot
    /// plus one row per unit of each demanded suite resource, all held by the pinned lease, work
    /// and attempt.
    /// </summary>
    internal static bool MatchesOccupancy(
        IReadOnlyList<CellExecutionResourceOccupancy> rows,
        ExecutionNativeAtStartCleanupPin pin,
        Facts facts)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(pin);
        ArgumentNullException.ThrowIfNull(facts);
        try
        {
            // Allows 1 to 257 rows, each (ResourceKey, UnitIndex) at most once, all unreleased
            // with positive fence and times, one shared AcquiredAt and ExpiresAt, and a
            // reservation digest equal to the pin's; only suite-resource rows must carry a
            // reference id of at most 200 characters.
            if (rows.Count is < 1 or > 257
                || rows.Select(row => (row.ResourceKey, row.UnitIndex)).Distinct().Count()
                    != rows.Count
                || rows.Any(row =>
                    row.ReleasedAt is not null
                    || !string.Equals(
                        row.HolderLeaseId,
                        pin.AdmissionLeaseId,
                        StringComparison.Ordinal)
                    || !string.Equals(row.HolderAccountId, pin.AccountId, StringComparison.Ordinal)
                    || !string.Equals(
                        row.HolderWorkId,
                        facts.Identity.WorkId,
                        StringComparison.Ordinal)
                    || !string.Equals(
                        row.HolderAttemptId,
                        facts.Identity.AttemptId,
                        StringComparison.Ordinal)
                    || !string.Equals(row.HolderTargetId, pin.TargetId, StringComparison.Ordinal)
                    || row.AcquiredAt is not > 0L
                    || row.ExpiresAt is not > 0L
                    || row.Fence <= 0L
                    || row.UnitIndex < 0
                    || string.IsNullOrWhiteSpace(row.ResourceKey)
                    || row.ResourceKey.Length > 400
                    || row.ResourceKind == "suite-resource"
                        && (string.IsNullOrWhiteSpace(row.ResourceReferenceId)
                            || row.ResourceReferenceId.Length > 200))
                || rows.Select(row => row.AcquiredAt).Distinct().Count() != 1
                || rows.Select(row => row.ExpiresAt).Distinct().Count() != 1
                || !string.Equals(
                    ExecutionNativeAdmissionAuthority.ComputeAdmissionReservationDigest(rows),
                    pin.AdmissionReservationDigest,
                    StringComparison.Ordinal))
            {
                return false;
            }
            // Exactly one worker-slot row, counting, without a reference id, keyed to the pin's
            // account and target.
            var worker = rows.Where(row => row.ResourceKind == "worker-slot").ToArray();
            if (worker.Length != 1
                || worker[0].ResourceReferenceId is not null
                || worker[0].ResourceIdentityDigest != "worker-slot-v1"
                || worker[0].CapacityMode != "counting"
                || worker[0].ResourceKey != ExecutionWorkerAdmission.WorkerResourceKey(
                    pin.AccountId,
                    pin.TargetId))
            {
                return false;
            }
            // Sums units per reference id; if two demands share an id the dictionary gets fewer
            // entries than there are demands and the next check rejects them. Example: demands A:2
            // and B:1 give {A:2, B:1}, so exactly 1 + 3 = 4 rows are required.
            var expected = facts.ResourceDemands
                .GroupBy(demand => demand.ResourceReferenceId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Sum(demand => demand.Units), StringComparer.Ordinal);
            if (expected.Count != facts.ResourceDemands.Count
                || rows.Count != 1 + expected.Values.Sum())
            {
                return false;
            }
            // The reference id is non-blank for every suite-resource row, as the earlier check
            // already required.
            var resourceRows = rows
                .Where(row => row.ResourceKind == "suite-resource")
                .GroupBy(row => row.ResourceReferenceId!, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
            // Any other resource kind fails; each referenced resource must have exactly its
            // demanded number of rows, each with a non-empty identity digest of at most 128
            // characters and an exclusive or counting capacity mode.
            return rows.All(row => row.ResourceKind is "worker-slot" or "suite-resource")
                && resourceRows.Count == expected.Count && expected.All(pair =>
                    resourceRows.TryGetValue(pair.Key, out var actual)
                    && actual.Length == pair.Value
                    && actual.All(row => !string.IsNullOrEmpty(row.ResourceIdentityDigest)
                        && row.ResourceIdentityDigest.Length <= 128
                        && row.CapacityMode is "exclusive" or "counting"));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// The four terminal states qualify as they are; transport_lost qualifies only when the worker
    /// was lost with an unknown outcome.
    /// </summary>
    internal static bool IsCleanupEligibleState(CellCommandExecution row)
        => row.State is "succeeded" or "failed" or "timed_out" or "cancelled"
            || row.State == "transport_lost"
                && string.Equals(
                    row.ErrorCode,
                    "outcome_unknown_worker_lost",
                    StringComparison.Ordinal);

    /// <summary>
    /// Compares with == on strings, which in C# is an ordinal comparison, as elsewhere in this
    /// class.
    /// </summary>
    private static bool IdentityMatchesPin(
        ValidatedExecutionWorkIdentitySnapshot identity,
        ExecutionNativeAtStartCleanupPin pin)
        => identity.AccountId == pin.AccountId
            && identity.WorkerMachineId == pin.MachineId
            && identity.WorkerTargetId == pin.TargetId
            && identity.RunId == pin.RunId
            && identity.AttemptId == pin.AttemptId
            && identity.OperationKey == pin.OperationId;

    /// <summary>
    /// The workflow's execution environment must be the identity's worker target, and its fencing
    /// token and owner must equal the plan's own values.
    /// </summary>
    private static bool WorkflowMatchesIdentity(
        ExecutionNativeWorkPlanWorkflowDocument workflow,
        ValidatedExecutionWorkIdentitySnapshot identity,
        string originalExecutionOwner,
        long writerFencingToken)
        => workflow.NodeId == identity.NodeId
            && workflow.AttemptId == identity.AttemptId
            && workflow.AttemptNumber == identity.AttemptNumber
            && workflow.OperationKey == identity.OperationKey
            && workflow.ExecutionEnvironmentId == identity.WorkerTargetId
            && workflow.WriterFencingToken == writerFencingToken
            && workflow.OriginalExecutionOwner == originalExecutionOwner;

    /// <summary>
    /// Uses the same depth limit of 32 as the JsonDocument parse above.
    /// </summary>
    private static readonly JsonSerializerOptions IdentityJsonOptions = new()
    {
        MaxDepth = 32
    };
    /// <summary>
    /// No byte-order mark is emitted, and invalid input throws instead of being replaced, so the
    /// hashed bytes are exactly the stored string.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
}
