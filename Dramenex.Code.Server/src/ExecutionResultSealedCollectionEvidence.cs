/*
 * Decides whether a completed native execution's sealed result may be retained, returning true
 * only when every check agrees and false at the first mismatch. ValidateAsync first runs the
 * in-memory checks: the execution row against the producer plan and sealed receipt, then the
 * verified artifact bytes against the manifest. Only then does it read the database, using
 * no-tracking queries, for the collection receipt, the authenticating principal, that principal's
 * machine membership and the execution grant. All digests are computed by the same local helper,
 * so text digests depend on exact UTF-8 bytes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Performs the closed, read-only discovery required after an embedded native
/// executor reports completed. Every handle, identity, authority tuple, sealed
/// manifest, and receipt tuple is checked before any native raw artifact or
/// result byte may be retained as eligible.
/// </summary>
internal static class ExecutionResultSealedCollectionEvidence
{
    /// <summary>
    /// Used both to read the persisted result receipt and to serialize it again for the
    /// byte-for-byte comparison, so the two directions share one set of settings.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ReceiptJson = new()
    {
        PropertyNameCaseInsensitive = false
    };

    /// <summary>
    /// Each later step relies on an earlier one. The receipt and grant checks read WorkIdentityJson
    /// with a null-forgiving operator, which holds only because ProducerAndSealMatch has already
    /// rejected a null value.
    /// </summary>
    internal static async Task<bool> ValidateAsync(
        CellDbContext context,
        CellCommandExecution producerRow,
        ExecutionResultSealedProducerPlanEvidence plan,
        ExecutionVerifiedResult verified,
        CancellationToken cancellationToken = default)
    {
        if (!ProducerAndSealMatch(producerRow, plan, verified)
            || !VerifiedBytesMatchManifest(verified))
        {
            return false;
        }

        // The filter binds each receipt to this execution and to the plan's full work identity.
        // Ordering by Id keeps receipts[0] the same across calls whenever several rows exist.
        var receipts = await context.ExecutionArtifactCollectionReceipts
            .AsNoTracking()
            .Where(row => row.ExecutionId == producerRow.Id
                && row.AccountId == plan.Identity.AccountId
                && row.WorkId == plan.Identity.WorkId
                && row.RunId == plan.Identity.RunId
                && row.NodeId == plan.Identity.NodeId
                && row.AttemptId == plan.Identity.AttemptId
                && row.AttemptNumber == plan.Identity.AttemptNumber
                && row.OperationKey == plan.Identity.OperationKey)
            .OrderBy(row => row.Id)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        string[] receiptIds = receipts.Select(row => row.Id).ToArray();
        string[] principals = receipts.Select(row => row.AuthenticatedPrincipalId).Distinct(StringComparer.Ordinal).ToArray();
        // The principal is loaded only when exactly one receipt exists and it names a non-null
        // principal; otherwise principal stays null and the next condition returns false.
        var principal = receiptIds.Length is 1 && principals.Length is 1 && principals[0] is not null
            ? await context.AuthPrincipals.AsNoTracking()
                .SingleOrDefaultAsync(candidate => candidate.Id == principals[0], cancellationToken)
                .ConfigureAwait(false)
            : null;
        // Requires an active machine principal bound to the plan's worker machine, with an active
        // membership on that machine. The receipt's snapshot of kind, status and machine must
        // equal the live principal, and the receipt must record no session and no revocation.
        if (receiptIds.Length is not 1
            || receiptIds.Distinct(StringComparer.Ordinal).Count() != 1
            || principal is null
            || !string.Equals(principal.Kind, CellPrincipalKind.Machine, StringComparison.Ordinal)
            || !string.Equals(principal.Status, CellAuthPrincipalStatus.Active, StringComparison.Ordinal)
            || !string.Equals(principal.MachineId, plan.Identity.WorkerMachineId, StringComparison.Ordinal)
            || await context.MachineMemberships.AsNoTracking().FirstOrDefaultAsync(membership =>
                membership.MachineId == plan.Identity.WorkerMachineId
                && membership.MemberPrincipalId == principal.Id
                && membership.Status == CellMachineMembershipStatus.Active, cancellationToken).ConfigureAwait(false) is null
            || receipts.Any(row => !ReceiptMatchesProducer(row, producerRow, plan, verified))
            || principal.Kind != receipts[0].AuthenticatedPrincipalKind
            || !string.Equals(principal.Status, receipts[0].AuthenticatedPrincipalStatus, StringComparison.Ordinal)
            || principal.MachineId != receipts[0].AuthenticatedMachineId
            || receipts[0].AuthenticatedSessionId is not null
            || receipts[0].AuthenticatedPrincipalRevokedAt is not null
            || receipts[0].AuthenticatedSessionRevokedAt is not null)
        {
            return false;
        }

        // Exactly one receipt remains at this point, so this holds a single grant id; a null id
        // leaves grant null and the result false.
        string[] grantIds = receipts.Select(row => row.GrantId).ToArray();
        var grant = grantIds.Length is 1 && grantIds[0] is not null
            ? await context.WorkflowRunExecutionGrants.AsNoTracking()
                .SingleOrDefaultAsync(candidate => candidate.Id == grantIds[0], cancellationToken)
                .ConfigureAwait(false)
            : null;
        return grant is not null && GrantMatchesProducer(grant, producerRow, plan, receipts);
    }

    private static bool ProducerAndSealMatch(
        CellCommandExecution row,
        ExecutionResultSealedProducerPlanEvidence plan,
        ExecutionVerifiedResult verified)
    {
        ExecutionResultManifest manifest = verified.Manifest;
        ExecutionResultReceipt receipt = verified.Receipt;
        // Hashing the stored JSON text and comparing it with a hash of the freshly serialized plan
        // identity means the row must hold exactly the serializer's output, not merely an
        // equivalent document.
        string? rowWorkDigest = row.WorkIdentityJson is null
            ? null
            : Digest(Encoding.UTF8.GetBytes(row.WorkIdentityJson));
        string planWorkDigest = Digest(Encoding.UTF8.GetBytes(ExecutionNativeWorkPlanner.SerializeWorkIdentity(plan.Identity)));
        // A null result here is not rejected at once; it fails the combined check below through
        // rowIsolation is null.
        var rowIsolation = ExecutionNativeStartedIsolationProofStore.ReadValidatedPersistedRow(row);
        // A receipt digest must be 71 characters long, the length Digest produces: seven for
        // "sha256:" plus 64 lowercase hex characters.
        if (row.AccountId != plan.Identity.AccountId
            || row.ExecutionProfile != "durable-v1"
            || row.ExecutionResultId != plan.Identity.ResultId
            || row.WorkIdentityJson is null
            || row.CanonicalWorkPlanDigest != plan.CanonicalWorkPlanDigest
            || row.InvocationDigest != plan.InvocationDigest
            || row.SourceTrust != plan.SourceTrust
            || !ExecutionNativeWorkPlanner.SameIdentity(manifest.Producer, plan.Identity)
            || manifest.InvocationDigest != plan.InvocationDigest
            || manifest.ProducerStatus != "succeeded"
            || manifest.ProcessOutcome != "succeeded"
            || manifest.ProcessExitCode != 0
            || manifest.SealedAtUnixMilliseconds <= 0
            || !string.Equals(manifest.StorageIdentity, receipt.StorageIdentity, StringComparison.Ordinal)
            || receipt.AccountId != plan.Identity.AccountId
            || receipt.ResultId != plan.Identity.ResultId
            || receipt.ProducerAttemptId != plan.Identity.AttemptId
            || receipt.ManifestDigest.Length != 71
            || !ExecutionWorkIdentityPolicy.IsDigest(receipt.ManifestDigest)
            || receipt.ManifestSizeBytes <= 0
            || receipt.StorageIdentity.Length == 0
            || rowWorkDigest != planWorkDigest
            || rowIsolation is null
            || manifest.NativeIsolationEvidence is null)
        {
            return false;
        }

        ExecutionNativeStartedIsolationEvidence manifestIsolation = manifest.NativeIsolationEvidence;
        // Both isolation calls run for their effect and their results are not read; the method
        // goes on to the persisted receipt only after both return.
        ExecutionNativeStartedIsolationEvidencePolicy.Require(manifestIsolation, rowIsolation, plan.IsolationBinding, plan.CanonicalWorkPlanDigest, plan.StartPinDigest, plan.OperatingSystem);
        ExecutionNativeStartedIsolationProofProtocol.RequirePlanBinding(
            rowIsolation,
            plan.IsolationBinding,
            plan.OperatingSystem,
            plan.ContainerImageDigest,
            plan.ContainerRuntimeId,
            plan.ProcessLimit,
            plan.CpuLimitMillicores,
            plan.ProcessMemoryLimitBytes);
        if (row.ResultReceiptJson is null)
        {
            return false;
        }
        // The stored receipt must equal the verified one, and re-serializing it must reproduce the
        // stored text exactly, so both the values and the stored form are pinned.
        ExecutionResultReceipt persisted = JsonSerializer.Deserialize<ExecutionResultReceipt>(row.ResultReceiptJson, ReceiptJson)!;
        return persisted == receipt
            && string.Equals(row.ResultReceiptJson, JsonSerializer.Serialize(persisted, ReceiptJson), StringComparison.Ordinal);
    }

    private static bool VerifiedBytesMatchManifest(ExecutionVerifiedResult verified)
    {
        // The expected set joins three sources: plain artifacts, each raw report's artifact, and
        // the normalized structured-test artifact when one is present.
        ExecutionResultArtifact[] manifestArtifacts = verified.Manifest.Artifacts
            .Concat(verified.Manifest.RawReports.Select(report => report.Artifact))
            .Concat(verified.Manifest.StructuredTests?.NormalizedArtifact is { } normalized ? [normalized] : Array.Empty<ExecutionResultArtifact>())
            .ToArray();
        // For example, a manifest with two artifacts and one raw report expects exactly three
        // verified artifacts; any other count fails before any hashing.
        if (manifestArtifacts.Length != verified.Artifacts.Count)
        {
            return false;
        }

        var expected = new Dictionary<string, ExecutionResultArtifact>(StringComparer.Ordinal);
        foreach (ExecutionResultArtifact artifact in manifestArtifacts)
        {
            // Digest, path and kind are joined with newlines to form one key. A second manifest
            // entry with the same key is rejected, so each key maps to exactly one artifact.
            string key = $"{artifact.Digest}\n{artifact.RelativePath}\n{artifact.Kind}";
            if (!expected.TryAdd(key, artifact))
            {
                return false;
            }
        }

        foreach (ExecutionVerifiedArtifact candidate in verified.Artifacts)
        {
            string key = $"{candidate.Reference.Digest}\n{candidate.Reference.RelativePath}\n{candidate.Reference.Kind}";
            // Each candidate must find its key, equal the manifest entry, and have content whose
            // length and SHA-256 digest match what the manifest declares.
            if (!expected.TryGetValue(key, out ExecutionResultArtifact? artifact)
                || artifact != candidate.Reference
                || candidate.Content.Length != artifact.SizeBytes
                || !string.Equals(Digest(candidate.Content), artifact.Digest, StringComparison.Ordinal))
            {
                return false;
            }
            // Removing the matched key makes a repeated candidate fail its lookup, and an empty
            // dictionary at the end shows every manifest entry was matched once.
            expected.Remove(key);
        }
        return expected.Count == 0;
    }

    private static bool ReceiptMatchesProducer(
        CellExecutionArtifactCollectionReceipt receipt,
        CellCommandExecution row,
        ExecutionResultSealedProducerPlanEvidence plan,
        ExecutionVerifiedResult verified)
    {
        long? consumedAt = receipt.ConsumedAtUnixMilliseconds;
        long? finishedAt = row.FinishedAt;
        long? startedAt = row.StartedAt;
        long sealedAt = verified.Manifest.SealedAtUnixMilliseconds;
        string workDigest = Digest(Encoding.UTF8.GetBytes(row.WorkIdentityJson!));
        // The expected fence is rebuilt from the receipt's own token and generation; token 42 with
        // generation g yields "native-v1:42:g".
        string fence = NativeFence(receipt.WriterFencingToken, receipt.GrantGeneration);
        // The timestamps must form a chain: started ≤ issued ≤ finished ≤ sealed ≤ consumed, with
        // expiry after issue. For example, started 100, issued 150, finished 200, sealed 210 and
        // consumed 220 pass, but a seal at 190 fails because it comes before finish.
        return receipt.AccountId == plan.Identity.AccountId
            && receipt.ExecutionId == row.Id
            && receipt.MachineId == plan.Identity.WorkerMachineId
            && receipt.TargetId == plan.Identity.WorkerTargetId
            && !string.IsNullOrEmpty(row.NativeAdmissionClaimId)
            && receipt.ClaimId == row.NativeAdmissionClaimId
            && receipt.WorkId == plan.Identity.WorkId
            && receipt.RunId == plan.Identity.RunId
            && receipt.NodeId == plan.Identity.NodeId
            && receipt.AttemptId == plan.Identity.AttemptId
            && receipt.AttemptNumber == plan.Identity.AttemptNumber
            && receipt.OperationKey == plan.Identity.OperationKey
            && receipt.WorkIdentityDigest == workDigest
            && receipt.InvocationDigest == plan.InvocationDigest
            && receipt.WriterFencingToken == plan.WriterFencingToken
            && receipt.CollectorId == "dramenex-native-attempt-collector"
            && receipt.CollectorVersion == "v1"
            && receipt.IssuedAtUnixMilliseconds > 0
            && receipt.ExpiresAtUnixMilliseconds > receipt.IssuedAtUnixMilliseconds
            && consumedAt is not null
            && consumedAt >= receipt.IssuedAtUnixMilliseconds
            && startedAt is not null
            && finishedAt is not null
            && receipt.IssuedAtUnixMilliseconds >= startedAt
            && receipt.IssuedAtUnixMilliseconds <= finishedAt
            && receipt.IssuedAtUnixMilliseconds <= sealedAt
            && sealedAt >= finishedAt
            && sealedAt <= consumedAt
            && receipt.SealedResultId == verified.Receipt.ResultId
            && receipt.SealedManifestDigest == verified.Receipt.ManifestDigest
            && receipt.NativeFence == fence
            && ExecutionWorkIdentityPolicy.IsDigest(receipt.GrantGeneration);
    }

    private static bool GrantMatchesProducer(
        CellWorkflowRunExecutionGrant grant,
        CellCommandExecution row,
        ExecutionResultSealedProducerPlanEvidence plan,
        IReadOnlyList<CellExecutionArtifactCollectionReceipt> receipts)
    {
        // Expects a non-empty list. ValidateAsync calls this only after confirming exactly one
        // receipt, so receipts[0] exists.
        var receipt = receipts[0];
        var identity = plan.Identity;
        string[] expectedOperations = plan.AllowedNativeOperations.ToArray();
        string[] expectedRoots = [plan.WorkspaceRoot];
        string workDigest = Digest(Encoding.UTF8.GetBytes(row.WorkIdentityJson!));
        // Operations and roots are compared as serialized JSON strings, so order and formatting
        // must match exactly. Roots must be a one-element array holding the plan's workspace root,
        // and the provider lease list must be empty.
        return grant.Purpose == "native-work"
            && grant.WorkflowPrincipalId == plan.WorkflowPrincipalId
            && grant.WorkflowId == plan.DefinitionId
            && grant.RunId == identity.RunId
            && grant.InstanceId == plan.InstanceId
            && grant.ExecutionSourceKind == plan.SourceKind
            && grant.ExecutionSourceId == plan.SourceId
            && grant.VersionId == plan.VersionId
            && grant.DraftExecutionSourceId is null
            && grant.ProjectId == plan.ProjectId
            && grant.WorkspaceId == plan.WorkspaceId
            && grant.MachineId == identity.WorkerMachineId
            && grant.TargetId == identity.WorkerTargetId
            && grant.ExecutionEnvironmentId == plan.ExecutionEnvironmentId
            && grant.SessionId is null
            && grant.ExecutionId == row.Id
            && grant.WorkId == identity.WorkId
            && grant.AttemptId == identity.AttemptId
            && grant.ResultId == identity.ResultId
            && grant.InvocationDigest == plan.InvocationDigest
            && grant.WorkIdentityDigest == workDigest
            && grant.PlanDigest == plan.CanonicalWorkPlanDigest
            && grant.NodeId == identity.NodeId
            && grant.AttemptNumber == identity.AttemptNumber
            && grant.OperationKey == identity.OperationKey
            && grant.ExecutionOwner == row.OriginalExecutionOwner
            && grant.WorkspaceRoot == plan.WorkspaceRoot
            && grant.WriterFencingToken == plan.WriterFencingToken
            && grant.AllowedOperationsJson == JsonSerializer.Serialize(expectedOperations)
            && grant.AllowedRootsJson == JsonSerializer.Serialize(expectedRoots)
            && grant.ProviderLeaseIdsJson == "[]"
            && receipts.All(candidate =>
                candidate.GrantId == grant.Id
                && candidate.GrantGeneration == receipt.GrantGeneration
                && ExecutionWorkIdentityPolicy.IsDigest(candidate.GrantGeneration)
                && candidate.WriterFencingToken == grant.WriterFencingToken);
    }

    private static string NativeFence(long writerFencingToken, string grantGeneration)
        => string.Concat("native-v1:", writerFencingToken.ToString(CultureInfo.InvariantCulture), ":", grantGeneration);

    /// <summary>
    /// Hashes the bytes with SHA-256 and renders them as "sha256:" followed by 64 lowercase hex
    /// characters, the format compared against manifest and receipt digests.
    /// </summary>
    private static string Digest(ReadOnlySpan<byte> value)
        => string.Concat("sha256:", Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant());
}
