/*
 * Attests a native execution result by checking a verified receipt and manifest against several
 * sources: the persisted command row, the sealed-evidence work plan, the started isolation
 * evidence, the selected artifact collection receipt rows and, when rows exist, a single workflow
 * execution grant. Each stage returns null at the first mismatch, so null means nothing was
 * attested or linked. Only after every check passes does it ask the receipt store to link the
 * selected rows to the verified result. The command row is checked twice, once as passed in and
 * once re-read from the database, so changes made in between cause rejection.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol;
using ModelContextProtocol.Client;

namespace Dramenex.Code.Server;

internal sealed partial class ExecutionNativeArtifactCollector : IExecutionFoundationArtifactAttestor
{
    /// <summary>
    /// nowUnixMilliseconds reaches only the final linking call; receipt resolution and linking are
    /// both bounded by the manifest's seal time instead.
    /// </summary>
    public async ValueTask<Dramenex.Contracts.Execution.ExecutionResultReceipt?> AttestAsync(
        DurableNativeExecutionIdentity identity,
        ExecutionNativeMachineAuthenticatedScope authenticatedScope,
        Dramenex.Cell.Db.Entities.CellCommandExecution initialRow,
        ExecutionResultReceiptPersistedIdentity persistedIdentity,
        ExecutionNativeFoundationReceiptOutcome verified,
        IReadOnlyList<string> receiptIds,
        long nowUnixMilliseconds,
        CancellationToken cancellationToken)
    {
        string processOutcome;
        int? exitCode;
        // Blob storage must be configured and the initial row must yield a terminal outcome. The
        // receipt must match the row and persisted identity on account, result and attempt ids.
        // The manifest must match the row on invocation digest, producer status, process outcome
        // and exit code.
        if (_blobs is null ||
            !TryReadTerminalOutcome(initialRow, out processOutcome, out exitCode) ||
            verified.Receipt.AccountId != initialRow.AccountId ||
            verified.Receipt.ResultId != persistedIdentity.ResultId ||
            verified.Receipt.ProducerAttemptId != persistedIdentity.AttemptId ||
            verified.Manifest.InvocationDigest != initialRow.InvocationDigest ||
            verified.Manifest.ProducerStatus != MapProducerStatus(initialRow.State) ||
            verified.Manifest.ProcessOutcome != processOutcome ||
            verified.Manifest.ProcessExitCode != exitCode ||
            !string.Equals(verified.Manifest.StorageIdentity, verified.Receipt.StorageIdentity, StringComparison.Ordinal) ||
            !ManifestNamesExactReceiptIds(verified, receiptIds))
            return null;

        // Only a resolver implementing the sealed-evidence interface can supply a plan; with any
        // other resolver the plan stays null and the method returns null.
        ExecutionNativeWorkPlanBinding? plan = _planResolver is IExecutionNativeSealedEvidenceWorkPlanResolver sealedResolver
            ? await sealedResolver.ResolveSealedEvidenceAsync(identity.AccountId, identity.ExecutionId, cancellationToken).ConfigureAwait(false)
            : null;
        // The plan must be for sealed-evidence use, describe the same execution and persisted
        // identity, and retain the row's admission claim. Its invocation and work plan digests
        // must be well formed, and it must declare no secrets for this invocation.
        if (plan is null || plan.Use != ExecutionNativeWorkPlanUse.SealedEvidence ||
            !PlanMatchesIdentity(plan, identity) || !SameIdentity(persistedIdentity, plan.Identity) ||
            !string.Equals(plan.RetainedClaimId, initialRow.NativeAdmissionClaimId, StringComparison.Ordinal) ||
            !AllowsProducerCollection(plan) || !ExecutionWorkIdentityPolicy.IsDigest(plan.InvocationDigest) ||
            !ExecutionWorkIdentityPolicy.IsDigest(plan.CanonicalWorkPlanDigest) ||
            !CommandMatches(initialRow, plan) || !HasNoDeclaredSecrets(initialRow.CanonicalInvocationJson, plan))
            return null;

        (ExecutionNativeStartedIsolationProof Proof, ExecutionNativeStartedIsolationEvidence Evidence, string DescriptorDigest)? startedHandoff =
            await ResolveStartedIsolationEvidenceAsync(plan, identity, plan.RetainedClaimId ?? string.Empty, cancellationToken).ConfigureAwait(false);
        // The manifest must carry exactly the isolation evidence resolved from the started
        // handoff; a null retained claim id was passed to that lookup as an empty string.
        if (startedHandoff is null ||
            verified.Manifest.NativeIsolationEvidence != startedHandoff.Value.Evidence)
            return null;

        // With no receipt ids the store is not queried and an empty list is used, so the count
        // check below passes with zero rows.
        IReadOnlyList<CellExecutionArtifactCollectionReceipt>? rows = receiptIds.Count == 0
            ? []
            : await _receipts.ResolveSelectedForVerifiedResultAsync(
                plan.AccountId,
                plan.ExecutionId,
                receiptIds,
                verified.Receipt,
                verified.Manifest.SealedAtUnixMilliseconds,
                cancellationToken).ConfigureAwait(false);
        // A row count that differs from the id count means some id did not resolve; for example,
        // three ids returning two rows rejects.
        if (rows is null || rows.Count != receiptIds.Count || !ManifestBindsReceiptRows(verified, rows, plan))
            return null;

        // A fresh context re-reads the row without tracking, so a claim taken or a finish time
        // changed after initialRow was loaded rejects the attestation.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        CellCommandExecution? currentRow = await db.CommandExecutions.AsNoTracking()
            .SingleOrDefaultAsync(command => command.AccountId == identity.AccountId && command.Id == identity.ExecutionId, cancellationToken)
            .ConfigureAwait(false);
        // The stored receipt JSON must equal the serialized verified receipt character for
        // character, and the row must hold no active claim or lease.
        if (currentRow is null || !CommandMatches(currentRow, plan) || !PersistedIdentityMatchesRequest(currentRow, identity) ||
            currentRow.State != initialRow.State || currentRow.FinishedAt != initialRow.FinishedAt ||
            currentRow.ResultReceiptJson is null ||
            currentRow.ResultReceiptJson != JsonSerializer.Serialize(verified.Receipt) ||
            currentRow.InvocationDigest != verified.Manifest.InvocationDigest ||
            currentRow.NativeAdmissionClaimId != plan.RetainedClaimId ||
            currentRow.ClaimId is not null || currentRow.ClaimLeaseExpiresAt is not null)
            return null;
        // Every receipt row must record the digest of the current row's work identity JSON, hashed
        // as UTF-8 bytes.
        string workIdentityDigest = Digest(Encoding.UTF8.GetBytes(currentRow.WorkIdentityJson));
        if (rows.Any(receipt => !receipt.WorkIdentityDigest.Equals(workIdentityDigest, StringComparison.Ordinal)))
            return null;
        if (rows.Count > 0)
        {
            // All rows must share one non-blank grant id; for example, two distinct ids give a
            // length of 2 and reject.
            string[] grantIds = rows.Select(receipt => receipt.GrantId).Distinct(StringComparer.Ordinal).ToArray();
            if (grantIds.Length != 1 || string.IsNullOrWhiteSpace(grantIds[0]))
                return null;
            CellWorkflowRunExecutionGrant? grant = await db.WorkflowRunExecutionGrants.AsNoTracking()
                .SingleOrDefaultAsync(candidate => candidate.Id == grantIds[0] && candidate.AccountId == plan.AccountId, cancellationToken)
                .ConfigureAwait(false);
            if (grant is null || !SealedGrantMatches(grant, currentRow, plan, rows, workIdentityDigest))
                return null;
        }

        // Each expectation mirrors a checked row. The checked cast throws OverflowException for a
        // byte length above int.MaxValue instead of truncating it.
        ExecutionArtifactCollectionReceiptExpectation[] expectations = rows.Select(receipt => new ExecutionArtifactCollectionReceiptExpectation(
            receipt.Id,
            receipt.CollectorName,
            receipt.CollectorVersion,
            receipt.CollectorProfile,
            receipt.CollectionProfileDigest,
            receipt.ArtifactSealDigest,
            receipt.ArtifactName,
            DecodeDigest(receipt.ArtifactContentDigest),
            checked((int)receipt.ArtifactByteLength))).ToArray();
        // The verified receipt is returned only when the store reports that linking succeeded; a
        // false result yields null.
        return await _receipts.LinkSelectedToVerifiedResultAsync(
            plan.AccountId,
            plan.ExecutionId,
            expectations,
            verified.Receipt,
            verified.Manifest.SealedAtUnixMilliseconds,
            nowUnixMilliseconds,
            cancellationToken).ConfigureAwait(false) ? verified.Receipt : null;
    }
}
