/*
 * Checks a machine's artifact upload for a running native execution, stores the prepared bytes as
 * a blob and issues a collection receipt, returning the receipt id or null. Checks run in order:
 * the caller's scope against the ambient operation context, the retained continuation plan,
 * started isolation evidence, authority, the artifact declaration, the output grant, then the
 * durable command row. Failed checks return null rather than throwing. The blob is written before
 * the receipt, so a receipt is only issued for content the store has accepted.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Cell;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

internal sealed partial class ExecutionNativeArtifactCollector
    : IExecutionFoundationArtifactAttestor
{
    public async Task<string?> CollectAndIssueAsync(
        DurableNativeExecutionIdentity identity,
        ExecutionNativeMachineAuthenticatedScope authenticatedScope,
        ExecutionNativeArtifactUpload upload,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authenticatedScope);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(upload);
        cancellationToken.ThrowIfCancellationRequested();
        // Captured once so the lease check, the issue time and the expiry all use the same
        // instant.
        var now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        // The passed scope must be the very scope active in the ambient operation context, not
        // just a well-formed one. Without a blob store nothing can be collected.
        if (!Equals(
                ExecutionNativeMachineOperationContext.CurrentScope,
                authenticatedScope)
            || !IsTrustedMachineScope(
                authenticatedScope,
                ExecutionNativeMachineOperationContext.Current!)
            || !MatchesAuthenticatedScope(authenticatedScope, identity)
            || _blobs is null
            || !IsValidUpload(upload))
            return null;

        var plan = await _planResolver
            .ResolveRetainedContinuationCandidateAsync(
                identity.AccountId,
                identity.ExecutionId,
                cancellationToken)
            .ConfigureAwait(false);
        // Bounding AttemptNumber to 1..int.MaxValue here is what lets the checked int cast when
        // the receipt is built never overflow.
        if (plan is null
            || plan.Use != ExecutionNativeWorkPlanUse.RetainedContinuationCandidate
            || !string.Equals(
                plan.RetainedClaimId,
                upload.ClaimId,
                StringComparison.Ordinal)
            || !PlanMatchesIdentity(plan, identity)
            || plan.Identity.AttemptNumber is < 1 or > int.MaxValue
            || !AllowsProducerCollection(plan)
            || !ExecutionWorkIdentityPolicy.IsDigest(plan.InvocationDigest)
            || !ExecutionWorkIdentityPolicy.IsDigest(plan.CanonicalWorkPlanDigest))
            return null;
        // The third element of this result is stored on the receipt as the isolation evidence
        // JSON.
        var isolation = await ResolveStartedIsolationEvidenceAsync(
            plan,
            identity,
            upload.ClaimId,
            cancellationToken).ConfigureAwait(false);
        if (isolation is null)
            return null;
        // Authorization is checked here and again after the database read, so a revocation during
        // the intervening awaits still blocks issuance.
        if (!await _nativeAuthority.IsAuthorizedAsync(
                identity,
                DurableNativeExecutionOperation.CompleteExecutionState,
                cancellationToken).ConfigureAwait(false))
            return null;
        var declaration = ResolveDeclaration(plan, upload);
        if (declaration is null)
            return null;
        // The grant supplies the grant id, generation and writer fencing token recorded on the
        // receipt.
        var grant = await ResolveCurrentOutputGrantAsync(
            ExecutionNativeMachineOperationContext.Current!,
            plan,
            identity,
            cancellationToken).ConfigureAwait(false);
        if (grant is null)
            return null;

        byte[] content;
        string disposition;
        try
        {
            // PrepareContent can yield bytes that differ from the upload and reports how it
            // handled them in disposition. An ArgumentException from it means the upload is
            // rejected.
            content = PrepareContent(
                declaration,
                upload.Content.Span,
                out disposition);
        }
        catch (ArgumentException)
        {
            return null;
        }
        // Input digest and size describe the bytes the machine sent. Content digest and size
        // describe the bytes actually stored. The two pairs differ whenever preparation changed
        // the content.
        var accepted = upload.Content.ToArray();
        var inputDigest = Digest(accepted);
        var digest = Digest(content);
        var size = content.LongLength;
        // A fresh context per call, disposed when the method returns.
        await using var durableIntent = await _contextFactory
            .CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Read-only snapshot of the execution row. Nothing here is written back through this
        // context.
        var durableRow = await durableIntent.CommandExecutions
            .AsNoTracking()
            .SingleOrDefaultAsync(
                command => command.AccountId == identity.AccountId
                    && command.Id == identity.ExecutionId,
                cancellationToken).ConfigureAwait(false);
        // The lease must expire strictly after now. With a lease ending at 5000 and now at 5000,
        // the upload is rejected.
        if (durableRow is null
            || !CommandMatches(durableRow, plan)
            || durableRow.State != "running"
            || durableRow.ClaimId != upload.ClaimId
            || !(durableRow.ClaimLeaseExpiresAt > now)
            || durableRow.StartedAt is null
            || durableRow.CancelRequested
            || durableRow.ExecutionResultId != plan.Identity.ResultId
            || !HasNoDeclaredSecrets(durableRow.CanonicalInvocationJson, plan))
            return null;
        if (!await _nativeAuthority.IsAuthorizedAsync(
                identity,
                DurableNativeExecutionOperation.CompleteExecutionState,
                cancellationToken).ConfigureAwait(false))
            return null;
        // Id is "eac_" followed by 32 lowercase hex characters from 16 random bytes.
        var receipt = new CellExecutionArtifactCollectionReceipt
        {
            Id = "eac_" + Convert.ToHexString(
                RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            AccountId = plan.AccountId,
            AuthenticatedPrincipalId = authenticatedScope.PrincipalId,
            ExecutionId = plan.ExecutionId,
            MachineId = plan.Identity.WorkerMachineId,
            TargetId = plan.Identity.WorkerTargetId,
            ClaimId = upload.ClaimId,
            WorkId = plan.Identity.WorkId,
            RunId = plan.Identity.RunId,
            NodeId = plan.Identity.NodeId,
            AttemptId = plan.Identity.AttemptId,
            AttemptNumber = checked((int)plan.Identity.AttemptNumber),
            OperationKey = plan.Identity.OperationKey,
            WorkIdentityDigest = Digest(
                Encoding.UTF8.GetBytes(durableRow.WorkIdentityJson)),
            InvocationDigest = plan.InvocationDigest,
            GrantId = grant.GrantId,
            GrantGeneration = grant.GrantGeneration,
            WriterFencingToken = grant.Binding.WriterFencingToken,
            NativeFence = identity.Fence,
            RelativePath = declaration.RelativePath,
            Kind = declaration.Kind,
            MediaType = declaration.MediaType,
            InputDigest = inputDigest,
            InputSizeBytes = accepted.LongLength,
            ContentDigest = digest,
            ContentSizeBytes = size,
            CollectorId = CollectorId,
            CollectorVersion = CollectorVersion,
            NativeIsolationEvidenceJson = isolation.Value.Item3,
            Disposition = disposition,
            IssuedAtUnixMilliseconds = now,
            ExpiresAtUnixMilliseconds = checked(
                now + (long)ReceiptLifetime.TotalMilliseconds)
        };
        try
        {
            var written = await _blobs.PutAsync(
                plan.AccountId,
                content,
                cancellationToken).ConfigureAwait(false);
            // The value returned by the store, once prefixed with "sha256:", must equal the digest
            // computed locally. Otherwise no receipt is issued.
            if (!string.Equals("sha256:" + written, digest, StringComparison.Ordinal))
                return null;
            // Runs only after the blob write succeeded and matched.
            var issued = await _receipts.IssueAsync(
                receipt,
                cancellationToken).ConfigureAwait(false);
            return issued.Id;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (DbUpdateException)
        {
            // A failed receipt write returns null even though the blob has already been stored.
            return null;
        }
    }
}
