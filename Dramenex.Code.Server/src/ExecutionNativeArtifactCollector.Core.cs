using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Attests a finished native attempt's uploaded file against its retained plan, the collection
/// receipt issued for it, the started isolation proof and the current native-work grant.
/// </summary>
internal sealed partial class ExecutionNativeArtifactCollector
{
    /// <summary>The collector name and version that receipts and sealed collection evidence carry.</summary>
    internal const string CollectorId = "dramenex-native-attempt-collector";
    internal const string CollectorVersion = "v1";
    /// <summary>
    /// Plain outputs are kept unscanned. This disposition pairs with the rule that admits unscanned
    /// files only when no secret input is declared.
    /// </summary>
    private const string UnscannedDisposition = "unscanned_no_declared_secret_inputs";

    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly IExecutionNativeWorkPlanResolver _planResolver;
    private readonly IDurableNativeExecutionAuthority _nativeAuthority;
    private readonly ExecutionGrantService _grants;
    private readonly CellExecutionArtifactCollectionReceiptRepository _receipts;
    private readonly WorkflowVNextCodeArtifactStore? _blobs;
    private readonly IExecutionNativeStartedIsolationProofStore? _proofStore;
    private readonly TimeProvider _timeProvider;

    public ExecutionNativeArtifactCollector(
        IDbContextFactory<CellDbContext> contextFactory,
        IExecutionNativeWorkPlanResolver planResolver,
        IDurableNativeExecutionAuthority nativeAuthority,
        ExecutionGrantService grants,
        CellExecutionArtifactCollectionReceiptRepository receipts,
        WorkflowVNextCodeArtifactStore? codeArtifactStore = null,
        IExecutionNativeStartedIsolationProofStore? proofStore = null,
        TimeProvider? timeProvider = null)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _planResolver = planResolver ?? throw new ArgumentNullException(nameof(planResolver));
        _nativeAuthority = nativeAuthority ?? throw new ArgumentNullException(nameof(nativeAuthority));
        _grants = grants ?? throw new ArgumentNullException(nameof(grants));
        _receipts = receipts ?? throw new ArgumentNullException(nameof(receipts));
        _blobs = codeArtifactStore;
        _proofStore = proofStore;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// The same "sha256:" lowercase hex form as the other digests. Receipts compare these strings
    /// exactly.
    /// </summary>
    private static string Digest(ReadOnlySpan<byte> content)
        => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(content));

    private static bool IsSafeArtifactPath(string? value)
    {
        if (value is null) return false;
        // Only ArgumentException means an unsafe path; any other exception from the validator
        // propagates.
        try { ExecutionResultManifestPolicy.ValidateRelativePath(value); return true; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>Exactly one '/', 3 to 128 characters of ASCII letters, digits, '+', '.' and '-'.</summary>
    private static bool IsValidMediaType(string? value)
        => value is { Length: > 2 and <= 128 } && value.Count(character => character == '/') == 1
            && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '+' or '.' or '-' or '/');

    private static bool SameIdentity(ValidatedExecutionWorkIdentitySnapshot left, ValidatedExecutionWorkIdentitySnapshot right)
        => left == right;

    /// <summary>The durable command row is the plan's execution, on its machine, target, invocation and result.</summary>
    private static bool CommandMatches(CellCommandExecution command, ExecutionNativeWorkPlanBinding plan)
        => command.AccountId == plan.AccountId
            && command.Id == plan.ExecutionId
            && command.MachineId == plan.Identity.WorkerMachineId
            && command.TargetId == plan.Identity.WorkerTargetId
            && command.InvocationDigest == plan.InvocationDigest
            && command.CanonicalWorkPlanDigest == plan.CanonicalWorkPlanDigest
            && command.ExecutionResultId == plan.Identity.ResultId;

    /// <summary>Collection reads produced files: trusted source and a workflow that allows files.read.</summary>
    private static bool AllowsProducerCollection(ExecutionNativeWorkPlanBinding plan)
        => plan.SourceTrust != ExecutionNativeSourcePreparationProtocol.UntrustedSourceTrust
            && plan.Workflow?.AllowedNativeOperations is { } operations
            && operations.Contains("files.read");

    /// <summary>Unscanned files are only admitted when the invocation declares no secret input.</summary>
    private static bool HasNoDeclaredSecrets(string? canonicalInvocationJson, ExecutionNativeWorkPlanBinding plan)
        => canonicalInvocationJson is { Length: > 0 }
            && plan.Invocation is { } invocation
            && invocation.SecretHandles.Count == 0
            && invocation.Parameters.All(parameter => parameter.Kind != ExecutionParameterKind.SecretHandle);

    /// <summary>
    /// No outputs gives null. Two declarations matching path, kind and media type make
    /// SingleOrDefault throw InvalidOperationException.
    /// </summary>
    private static ExecutionNativeWorkOutputDeclaration? ResolveDeclaration(
        ExecutionNativeWorkPlanBinding plan, string kind, string relativePath, string mediaType)
        => plan.Outputs?.SingleOrDefault(output =>
            string.Equals(output.RelativePath, relativePath, StringComparison.Ordinal)
            && string.Equals(output.Kind, kind, StringComparison.Ordinal)
            && string.Equals(output.MediaType, mediaType, StringComparison.Ordinal));

    /// <summary>
    /// A plain output is kept unchanged; a declared raw test report is parsed and redacted. Rejected
    /// content throws ArgumentException.
    /// </summary>
    private static byte[] PrepareContent(ExecutionNativeWorkOutputDeclaration declaration, ReadOnlySpan<byte> content, out string disposition)
    {
        // Plain outputs are copied unchanged, so their prepared digest equals the uploaded one.
        if (declaration.RawReportFormat is null)
        {
            disposition = UnscannedDisposition;
            return content.ToArray();
        }
        // Only the supported report format declared as application/json can be redacted; anything
        // else is rejected.
        if (declaration.RawReportFormat != NodeJsonExecutionTestReportAdapter.SupportedFormat || declaration.MediaType != "application/json")
            throw new ArgumentException("The raw report format is not supported.", nameof(declaration));
        JsonElement redacted;
        try
        {
            // Nesting deeper than 64 throws JsonException, which is turned into ArgumentException
            // below.
            using var document = JsonDocument.Parse(content.ToArray(), new JsonDocumentOptions { MaxDepth = 64 });
            redacted = ExecutionResultStore.RedactTestReport(document.RootElement);
        }
        catch (JsonException exception)
        {
            throw new ArgumentException("The raw report is not valid JSON.", nameof(content), exception);
        }
        disposition = "redacted";
        // The report is re-serialized, so prepared bytes differ from the upload. That is why the
        // receipt carries separate input and content digests.
        return JsonSerializer.SerializeToUtf8Bytes(redacted);
    }

    /// <summary>
    /// The started isolation proof of this execution must belong to the claim, identity, plan and
    /// start pin; returns the proof, its evidence and the evidence's canonical JSON.
    /// </summary>
    private async Task<(ExecutionNativeStartedIsolationProof Proof, ExecutionNativeStartedIsolationEvidence Evidence, string EvidenceJson)?> ResolveStartedIsolationEvidenceAsync(
        ExecutionNativeWorkPlanBinding plan, DurableNativeExecutionIdentity identity, string claimId, CancellationToken cancellationToken)
    {
        // Without a proof store or a claim no isolation evidence exists, and collection cannot be
        // attested.
        if (_proofStore is null || string.IsNullOrEmpty(claimId)) return null;
        var proof = await _proofStore.ReadValidatedAsync(identity.AccountId, identity.ExecutionId, cancellationToken).ConfigureAwait(false);
        // The start pin digest is compared only when the plan retains one. Every other field must
        // match the identity exactly.
        if (proof is null
            || proof.ClaimId != claimId
            || proof.CanonicalWorkPlanDigest != plan.CanonicalWorkPlanDigest
            || (plan.RetainedStartPinDigest is not null && proof.StartPinDigest != plan.RetainedStartPinDigest)
            || proof.Identity.AccountId != identity.AccountId
            || proof.Identity.MachineId != identity.MachineId
            || proof.Identity.TargetId != identity.TargetId
            || proof.Identity.RunId != identity.RunId
            || proof.Identity.AttemptId != identity.AttemptId
            || proof.Identity.OperationId != identity.OperationId
            || proof.Identity.ExecutionId != identity.ExecutionId
            || proof.Identity.Fence != identity.Fence)
            return null;
        // A proof that the evidence policy rejects counts as no proof.
        try
        {
            var evidence = ExecutionNativeStartedIsolationEvidencePolicy.FromProof(proof);
            return (proof, evidence, ExecutionNativeStartedIsolationEvidencePolicy.SerializeCanonical(evidence));
        }
        catch (ExecutionNativeStartedIsolationProofProtocolException)
        {
            return null;
        }
    }

    /// <summary>
    /// The named collection receipt must be fresh and unconsumed and describe exactly this plan's
    /// attempt, declaration, uploaded and prepared bytes and isolation evidence.
    /// </summary>
    private async Task<CellExecutionArtifactCollectionReceipt?> ResolveMatchingReceiptAsync(
        ExecutionNativeWorkPlanBinding plan, ExecutionNativeWorkOutputDeclaration declaration, string receiptId,
        string inputDigest, long inputSizeBytes, string contentDigest, long contentSizeBytes,
        string isolationEvidenceJson, long nowUnixMilliseconds, CancellationToken cancellationToken)
    {
        // Freshness and consumption are judged by the repository at the given instant; anything
        // but exactly one row is no receipt.
        var rows = await _receipts.ResolveSelectedAsync(plan.AccountId, plan.ExecutionId, [receiptId], nowUnixMilliseconds, cancellationToken).ConfigureAwait(false);
        var receipt = rows is { Count: 1 } ? rows[0] : null;
        // The isolation evidence is compared as canonical JSON text, so both sides must come from
        // the same canonical serializer.
        return receipt is not null
            && receipt.Id == receiptId
            && receipt.MachineId == plan.Identity.WorkerMachineId
            && receipt.TargetId == plan.Identity.WorkerTargetId
            && receipt.WorkId == plan.Identity.WorkId
            && receipt.RunId == plan.Identity.RunId
            && receipt.NodeId == plan.Identity.NodeId
            && receipt.AttemptId == plan.Identity.AttemptId
            && receipt.AttemptNumber == plan.Identity.AttemptNumber
            && receipt.OperationKey == plan.Identity.OperationKey
            && receipt.RelativePath == declaration.RelativePath
            && receipt.Kind == declaration.Kind
            && receipt.MediaType == declaration.MediaType
            && receipt.InputDigest == inputDigest
            && receipt.InputSizeBytes == inputSizeBytes
            && receipt.ContentDigest == contentDigest
            && receipt.ContentSizeBytes == contentSizeBytes
            && receipt.NativeIsolationEvidenceJson == isolationEvidenceJson
            ? receipt
            : null;
    }

    /// <summary>The authenticated scope and the ambient machine authorization name one account, principal and machine.</summary>
    private static bool IsTrustedMachineScope(ExecutionNativeMachineAuthenticatedScope scope, AuthorizedAccountContext? machine)
        => machine is not null
            && machine.IsMachine
            && scope.AccountId == machine.AccountId
            && scope.PrincipalId == machine.PrincipalId
            && scope.MachineId == machine.MachineId
            && !string.IsNullOrWhiteSpace(scope.TargetId);

    /// <summary>
    /// Resolves the machine's current native-work grant for the plan's retained claim, by the plan's
    /// use, and requires it to be the retained grant whose fence the identity carries.
    /// </summary>
    private async Task<WorkflowRunNativeWorkExecutionGrantContext?> ResolveCurrentOutputGrantAsync(
        AuthorizedAccountContext? machine, ExecutionNativeWorkPlanBinding plan, DurableNativeExecutionIdentity identity, CancellationToken cancellationToken)
    {
        // A plan with no retained claim has no grant to resolve.
        if (machine is null || plan.RetainedClaimId is not { Length: > 0 } claimId) return null;
        // Only the terminal-evidence and retained-continuation uses can resolve a grant; every
        // other use yields none.
        var grant = plan.Use switch
        {
            ExecutionNativeWorkPlanUse.TerminalEvidence => await _grants.ResolveNativeTerminalEvidenceGrantForMachineAsync(
                machine, plan.ExecutionId, claimId, cancellationToken).ConfigureAwait(false),
            ExecutionNativeWorkPlanUse.RetainedContinuationCandidate => await _grants.ResolveRetainedNativeWorkGrantForMachineAsync(
                machine, plan.ExecutionId, claimId, "files.read", cancellationToken).ConfigureAwait(false),
            _ => null
        };
        // The retained grant id and generation are enforced only when the plan carries them.
        if (grant is null
            || (plan.RetainedGrantId is not null && grant.GrantId != plan.RetainedGrantId)
            || (plan.RetainedGrantGeneration is not null && grant.GrantGeneration != plan.RetainedGrantGeneration))
            return null;
        try
        {
            // The fence derived from the current grant must equal the identity's fence. A grant
            // the fence builder rejects yields no grant.
            return ExecutionNativeGrantFence.Create(grant) == identity.Fence ? grant : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
