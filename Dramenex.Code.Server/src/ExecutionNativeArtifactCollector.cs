/*
 * Decides whether a producer-submitted artifact may be admitted as a result of a finished native
 * command execution. AttestAsync first checks the request's shape, size and content digest. It
 * then loads the command row, resolves a terminal-evidence work plan and matches a declared
 * output, which it materializes. Admission further requires that the collector receipt, the
 * authenticated machine scope and the current output grant all agree on claim, fence, digests and
 * isolation evidence. Each rejection returns null instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ExecutionNativeArtifactCollector : IExecutionFoundationArtifactAttestor
{
    /// <summary>
    /// Returns null for every rejection path shown here, so callers see a decision only when the
    /// whole chain of evidence agrees.
    /// </summary>
    public async Task<ExecutionResultArtifactAdmissionDecision?> AttestAsync(
        ExecutionResultArtifactAdmissionRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // The content must match its claimed digest by ordinal string comparison, and its length
        // must equal InputSizeBytes within 1 to 33,554,432 bytes; for example, 10 bytes declared
        // as 10 passes, while 10 bytes declared as 11 is rejected.
        if (request.Producer is null
            || !ExecutionResultManifestPolicy.IsSafeToken(request.Kind)
            || request.CollectorReceiptId is null
            || !IsSafeArtifactPath(request.RelativePath)
            || !IsValidMediaType(request.MediaType)
            || !ExecutionWorkIdentityPolicy.IsDigest(request.InputDigest)
            || !string.Equals(Digest(request.InputContent.Span), request.InputDigest, StringComparison.Ordinal)
            || request.InputSizeBytes <= 0
            || request.InputSizeBytes != request.InputContent.Length
            || request.InputSizeBytes > 33_554_432L)
            return null;

        // A fresh context is created and disposed per call, and the row is read without tracking;
        // SingleOrDefaultAsync throws rather than returning null if more than one row matches the
        // account and result.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var command = await db.CommandExecutions.AsNoTracking()
            .SingleOrDefaultAsync(row =>
                    row.AccountId == request.Producer.AccountId
                    && row.ExecutionResultId == request.Producer.ResultId,
                cancellationToken).ConfigureAwait(false);

        // Only commands in one of the five listed terminal states, with both work identity and
        // canonical invocation recorded, can have artifacts attested.
        if (command?.WorkIdentityJson is null
            || command.CanonicalInvocationJson is null
            || command.State is not ("succeeded" or "failed" or "timed_out" or "cancelled" or "transport_lost"))
            return null;
        // A plan is resolved only when the resolver also implements the terminal-evidence
        // interface; otherwise plan stays null and the request is rejected below.
        var plan = _planResolver is IExecutionNativeTerminalEvidenceWorkPlanResolver resolver
            ? await resolver.ResolveTerminalEvidenceAsync(
                command.AccountId,
                command.Id,
                cancellationToken).ConfigureAwait(false)
            : null;
        // The plan must be for terminal evidence, describe the producer's identity, match the
        // command, retain the same admission claim, allow producer collection and declare no
        // secrets in the invocation.
        if (plan is null
            || plan.Use is not ExecutionNativeWorkPlanUse.TerminalEvidence
            || !SameIdentity(request.Producer, plan.Identity)
            || !CommandMatches(command, plan)
            || !string.Equals(
                plan.RetainedClaimId,
                command.NativeAdmissionClaimId,
                StringComparison.Ordinal)
            || !AllowsProducerCollection(plan)
            || !HasNoDeclaredSecrets(command.CanonicalInvocationJson, plan))
            return null;
        // The kind, path and media type must match an output declared by the plan; no match
        // rejects the request.
        var declaration = ResolveDeclaration(
            plan,
            request.Kind,
            request.RelativePath,
            request.MediaType);
        if (declaration is null)
            return null;
        byte[] materializedFile;
        string materializedDigest;
        // Only ArgumentException from PrepareContent becomes a rejection; any other exception
        // propagates to the caller.
        try
        {
            materializedFile = PrepareContent(
                declaration,
                request.InputContent.Span,
                out materializedDigest);
        }
        catch (ArgumentException)
        {
            return null;
        }
        // The input digest covers the raw request bytes, while the output digest covers the
        // materialized bytes; the receipt lookup uses both, along with both sizes.
        var inputDigest = Digest(request.InputContent.Span);
        var outputDigest = Digest(materializedFile);
        var collectionTime = _timeProvider.GetUtcNow();
        var collectedAt = collectionTime.ToUnixTimeMilliseconds();
        var admissionFence = plan.RetainedFence;
        // A missing or empty retained fence rejects before the durable identity is built around
        // it.
        if (admissionFence is not { Length: > 0 })
            return null;
        var durableIdentity = new DurableNativeExecutionIdentity(
            plan.AccountId,
            plan.Identity.WorkerMachineId,
            plan.Identity.WorkerTargetId,
            plan.Identity.RunId,
            plan.Identity.AttemptId,
            plan.Identity.OperationKey,
            plan.ExecutionId,
            admissionFence);

        // Item3 of this evidence is passed to the receipt lookup and later compared with the
        // receipt's isolation evidence JSON.
        var startedIsolationEvidence = await ResolveStartedIsolationEvidenceAsync(
            plan,
            durableIdentity,
            plan.RetainedClaimId ?? string.Empty,
            cancellationToken).ConfigureAwait(false);
        if (startedIsolationEvidence is null)
            return null;

        var receipt = await ResolveMatchingReceiptAsync(
                plan,
                declaration,
                request.CollectorReceiptId,
                inputDigest,
                request.InputSizeBytes,
                outputDigest,
                materializedFile.Length,
                startedIsolationEvidence.Value.Item3,
                collectedAt,
                cancellationToken)
            .ConfigureAwait(false);
        // The caller's authenticated machine scope must belong to the plan's account, worker
        // machine and target, and the receipt must name the same principal.
        var authenticatedScope = ExecutionNativeMachineOperationContext.CurrentScope;
        var operationContext = ExecutionNativeMachineOperationContext.Current;
        // The receipt must also carry the command's claim, the digest of the UTF-8 work identity
        // JSON, the plan's invocation digest, the durable fence and the exact started isolation
        // evidence.
        if (receipt is null
            || authenticatedScope is null
            || operationContext is null
            || !IsTrustedMachineScope(authenticatedScope, operationContext)
            || authenticatedScope.AccountId != plan.AccountId
            || authenticatedScope.MachineId != plan.Identity.WorkerMachineId
            || authenticatedScope.TargetId != plan.Identity.WorkerTargetId
            || receipt.AuthenticatedPrincipalId != authenticatedScope.PrincipalId
            || receipt.ClaimId != command.NativeAdmissionClaimId
            || receipt.WorkIdentityDigest
            != Digest(Encoding.UTF8.GetBytes(command.WorkIdentityJson))
            || receipt.InvocationDigest != plan.InvocationDigest
            || receipt.NativeFence != durableIdentity.Fence
            || receipt.NativeIsolationEvidenceJson != startedIsolationEvidence.Value.Item3)
            return null;
        var durableOutputGrant = durableIdentity;
        // The live output grant is fetched so the receipt can be checked against its current id,
        // generation, writer fencing token and derived fence.
        var currentGrant = await ResolveCurrentOutputGrantAsync(
                operationContext,
                plan,
                durableOutputGrant,
                cancellationToken).ConfigureAwait(false);
        // The receipt may not be issued after the command finished; for example, a command
        // finished at 1000 ms with a receipt issued at 1001 ms is rejected.
        if (currentGrant is null
            || currentGrant.GrantId != receipt.GrantId
            || currentGrant.GrantGeneration != receipt.GrantGeneration
            || currentGrant.Binding.WriterFencingToken != receipt.WriterFencingToken
            || receipt.NativeFence != ExecutionNativeGrantFence.Create(currentGrant)
            || !await _nativeAuthority.IsAuthorizedAsync(
                    durableOutputGrant,
                    DurableNativeExecutionOperation.Receipt,
                    cancellationToken)
                .ConfigureAwait(false)
            || receipt.CollectorId != CollectorId
            || receipt.CollectorVersion != CollectorVersion
            || command.FinishedAt is null
            || receipt.IssuedAtUnixMilliseconds > command.FinishedAt.Value)
            return null;
        // The decision reports the declaration's relative path and carries the request's original
        // digest and size together with the materialized digest and bytes.
        return new ExecutionResultArtifactAdmissionDecision(
            CollectorId,
            CollectorVersion,
            plan.Identity,
            plan.Identity.AttemptId,
            declaration.RelativePath,
            request.InputDigest,
            request.InputSizeBytes,
            materializedDigest,
            materializedFile,
            request.CollectorReceiptId);
    }
}
