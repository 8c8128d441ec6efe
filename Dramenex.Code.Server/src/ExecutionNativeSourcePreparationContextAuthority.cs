/*
 * Decides whether a machine daemon may prepare a repository checkout for one running workflow node
 * attempt, and if so issues a short-lived authorization carrying the transport URL, its origin and
 * an authorization header; in verify mode it issues a receipt-backed authorization without them.
 * Every check rebuilds the attempt's full context from stored rows, the coordination store's
 * writer lease, the host target policy and the published version, then compares it field by field
 * with what the caller claims. AuthorizeAsync adds permission evidence, the requested revision,
 * the current source authority and the repository row on top of that context. The other entry
 * points reuse the same context builder to re-validate a scope, match a runtime evidence request,
 * or accept retained evidence after the execution lease is gone. Rejected input yields null rather
 * than an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Holds only injected collaborators and no per-request state; each call opens its own database
/// contexts.
/// </summary>
internal sealed class ExecutionNativeSourcePreparationContextAuthority
{
    /// <summary>
    /// Only repository rows whose credential mode equals this value pass the repository check; the
    /// authorization header comes from the access resolver, not from stored repository credentials.
    /// </summary>
    private const string AnonymousCredentialMode = "anonymous";
    /// <summary>
    /// Limits applied in TryReadStaticRecipe: an argv with more than 256 entries, or any entry
    /// longer than 16384 characters, rejects the recipe.
    /// </summary>
    private const int MaximumArgumentCount = 256;
    private const int MaximumArgumentLength = 16 * 1024;
    /// <summary>
    /// Caps nesting at 32 when parsing recipe and graph interface JSON; a deeper document throws
    /// JsonException, which both parsers turn into a false result.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new() { MaxDepth = 32 };
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly CellCoordinationStore _coordination;
    private readonly ExecutionNativePublishedPermissionAuthority _permissions;
    private readonly IExecutionSourceCurrentPlannerRequestedSourceAuthority _requestedSourceAuthority;
    private readonly IExecutionSourceRequestAuthority _currentSourceAuthority;
    private readonly IExecutionSourceRepositoryAccessResolver _repositoryAccess;
    private readonly ExecutionNativeSourcePreparationReceiptStore _receipts;
    /// <summary>
    /// Optional; when absent, ResolveCurrentContextCoreAsync has no target policy and returns null
    /// for every request, so every authorization and validation path fails.
    /// </summary>
    private readonly IExecutionNativeHostTargetPolicyAuthority? _hostTargetPolicies;

    public ExecutionNativeSourcePreparationContextAuthority(
        IDbContextFactory<CellDbContext> contextFactory,
        CellCoordinationStore coordination,
        ExecutionNativePublishedPermissionAuthority permissions,
        IExecutionSourceCurrentPlannerRequestedSourceAuthority requestedSourceAuthority,
        IExecutionSourceRequestAuthority currentSourceAuthority,
        IExecutionSourceRepositoryAccessResolver repositoryAccess,
        ExecutionNativeSourcePreparationReceiptStore receipts,
        IExecutionNativeHostTargetPolicyAuthority? hostTargetPolicies = null)
    {
        _contextFactory = contextFactory;
        _coordination = coordination;
        _permissions = permissions;
        _requestedSourceAuthority = requestedSourceAuthority;
        _currentSourceAuthority = currentSourceAuthority;
        _repositoryAccess = repositoryAccess;
        _receipts = receipts;
        _hostTargetPolicies = hostTargetPolicies;
    }

    /// <summary>
    /// Runs its checks in a fixed order and returns null at the first failure: protocol shape and
    /// time, machine identity, recomputed context, published permissions, requested revision,
    /// current source authorization and repository row, then either the stored receipt (verify
    /// mode) or the repository access and header. A null request and cancellation are the only
    /// cases this method itself raises as exceptions.
    /// </summary>
    public async Task<ExecutionNativeSourcePreparationAuthorization?> AuthorizeAsync(
        ExecutionNativeSourcePreparationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        ExecutionNativeSourcePreparationRequest validated;
        try
        {
            // The validator gets the current Unix milliseconds for its time checks; the returned
            // validated request, not the raw one, is used from here on, and any protocol exception
            // maps to null.
            validated = ExecutionNativeSourcePreparationProtocol.RequireRequest(
                request,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        catch (ExecutionNativeSourcePreparationProtocolException)
        {
            return null;
        }

        // The ambient machine context and its authenticated scope must both exist, belong to the
        // expected daemon application, and agree on account, principal and machine. Only the
        // account, target and machine of the requested scope are compared here; the rest of it is
        // checked against the recomputed context below.
        var machine = ExecutionNativeMachineOperationContext.Current;
        var authenticated = ExecutionNativeMachineOperationContext.CurrentScope;
        if (machine == null
            || authenticated == null
            || !machine.IsMachine
            || machine.ApplicationId != "app.dramenex-daemon"
            || string.IsNullOrWhiteSpace(machine.AccountId)
            || string.IsNullOrWhiteSpace(machine.MachineId)
            || authenticated.AccountId != machine.AccountId
            || authenticated.PrincipalId != machine.PrincipalId
            || authenticated.MachineId != machine.MachineId
            || !SameScopeSelector(validated.Scope, authenticated))
        {
            return null;
        }

        // The context is rebuilt from the request's run, node and attempt but the authenticated
        // target and machine, so a request cannot point at another target. The whole recomputed
        // scope must then equal the requested one, and the caller's credential version must equal
        // the principal's current version, so a credential issued under an older version fails.
        var current = await ResolveCurrentContextAsync(
                authenticated.AccountId,
                validated.Scope.RunId,
                validated.Scope.NodeId,
                validated.Scope.AttemptNumber,
                authenticated.TargetId,
                authenticated.MachineId,
                cancellationToken)
            .ConfigureAwait(false);
        if (current == null || current.Scope != validated.Scope || machine.CredentialVersion != current.MachineCredentialVersion)
        {
            return null;
        }

        // Published permissions must still resolve for the recomputed evidence request; a null
        // result stops authorization.
        var permissionEvidence = await _permissions.ResolveAsync(current.EvidenceRequest, cancellationToken).ConfigureAwait(false);
        if (permissionEvidence == null)
        {
            return null;
        }

        // The revision the planner requested for this attempt must match the scope on every
        // identity field, with its work id expected to equal the attempt id. Commit SHAs compare
        // case-insensitively because the scope stores the SHA lowercased. Its canonical URL
        // becomes the reference URL that the later sources must equal exactly.
        var requestedRevision = await _requestedSourceAuthority
            .ResolveCurrentAsync(current.Scope.AccountId, current.Scope.AttemptId, cancellationToken)
            .ConfigureAwait(false);
        if (requestedRevision == null
            || requestedRevision.AccountId != current.Scope.AccountId
            || requestedRevision.ProjectId != current.Scope.ProjectId
            || requestedRevision.WorkId != current.Scope.AttemptId
            || requestedRevision.AttemptId != current.Scope.AttemptId
            || requestedRevision.WorkspaceId != current.Scope.WorkspaceId
            || requestedRevision.TargetId != current.Scope.TargetId
            || requestedRevision.MachineId != current.Scope.MachineId
            || requestedRevision.RepositoryId != current.Scope.RepositoryId
            || !string.Equals(requestedRevision.CommitSha, current.Scope.CommitSha, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Built from the scope with no credential handle, the requested revision's URL and the
        // pinned submodule and LFS policies; the same object is later passed to the repository
        // access resolver, so both authorities see identical input.
        var plannerRequest = new ExecutionSourceWorkspaceRequest
        {
            ContractVersion = "dramenex.execution.v1",
            AccountId = current.Scope.AccountId,
            WorkId = current.Scope.AttemptId,
            AttemptId = current.Scope.AttemptId,
            WorkspaceId = current.Scope.WorkspaceId,
            RepositoryId = current.Scope.RepositoryId,
            RepositoryUrl = requestedRevision.CanonicalRepositoryUrl,
            CommitSha = current.Scope.CommitSha,
            CredentialHandle = null,
            SubmodulePolicy = current.SubmodulePolicy,
            LfsPolicy = current.LfsPolicy,
        };
        // The current source authority must independently approve the same account, project,
        // attempt, repository and commit, and its canonical URL must be ordinally equal to the
        // requested revision's.
        var currentSource = await _currentSourceAuthority.AuthorizeAsync(plannerRequest, cancellationToken).ConfigureAwait(false);
        if (currentSource == null
            || currentSource.AccountId != current.Scope.AccountId
            || currentSource.ProjectId != current.Scope.ProjectId
            || currentSource.WorkId != current.Scope.AttemptId
            || currentSource.AttemptId != current.Scope.AttemptId
            || currentSource.RepositoryId != current.Scope.RepositoryId
            || !string.Equals(
                currentSource.CanonicalRepositoryUrl,
                requestedRevision.CanonicalRepositoryUrl,
                StringComparison.Ordinal)
            || !string.Equals(currentSource.AuthorizedCommitSha, current.Scope.CommitSha, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The database context lives only for this block. The repository row must be unique for
        // account, project and repository (SingleOrDefaultAsync throws on duplicates), active,
        // anonymous with no stored credential handle or revision, and carry the same canonical
        // URL.
        await using (var database = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
        {
            var repositoryRow = await database.Set<CellExecutionSourceRepository>()
                .AsNoTracking()
                .SingleOrDefaultAsync(
                    row => row.AccountId == current.Scope.AccountId
                        && row.ProjectId == current.Scope.ProjectId
                        && row.RepositoryId == current.Scope.RepositoryId,
                    cancellationToken)
                .ConfigureAwait(false);
            if (repositoryRow == null
                || repositoryRow.State != "active"
                || repositoryRow.CredentialMode != AnonymousCredentialMode
                || repositoryRow.CredentialHandle != null
                || repositoryRow.CredentialRevision != null
                || !string.Equals(
                    repositoryRow.CanonicalRepositoryUrl,
                    requestedRevision.CanonicalRepositoryUrl,
                    StringComparison.Ordinal))
            {
                return null;
            }
        }

        // Verify mode issues an authorization without transport URL, origin or header, so the
        // repository access resolver is never consulted. It requires a stored receipt anchor for
        // this exact scope and URL whose recomputed digest equals the digest the caller sent.
        if (validated.Mode == "verify")
        {
            var receipt = await _receipts.ReadAnchorAsync(current.Scope, cancellationToken).ConfigureAwait(false);
            if (receipt == null
                || receipt.Scope != current.Scope
                || !string.Equals(receipt.CanonicalRepositoryUrl, requestedRevision.CanonicalRepositoryUrl, StringComparison.Ordinal)
                || !string.Equals(
                    ExecutionNativeSourcePreparationProtocol.ComputeReceiptDigest(receipt),
                    validated.ReceiptDigest,
                    StringComparison.Ordinal))
            {
                return null;
            }

            // The window starts at the later of now and the requested issue time and ends at the
            // earlier of the requested expiry and start plus 30 seconds, since Math.Min of the two
            // constants is 30000. Example: now 1000, issued 500, expires 50000 gives start 1000
            // and expiry 31000; a requested expiry of 900 leaves an empty window and null is
            // returned.
            var issued = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var start = Math.Max(issued, validated.IssuedAtUnixMilliseconds);
            var expiry = Math.Min(
                validated.ExpiresAtUnixMilliseconds,
                checked(start + Math.Min(30_000L, 120_000L)));
            if (expiry <= start)
            {
                return null;
            }

            var verifyAuthorization = new ExecutionNativeSourcePreparationAuthorization(
                current.Scope,
                receipt.CanonicalRepositoryUrl,
                null,
                null,
                null,
                start,
                expiry);
            try
            {
                // The protocol checks the built authorization against the validated request at the
                // issue time; a protocol exception maps to null.
                return ExecutionNativeSourcePreparationProtocol.RequireAuthorization(
                    verifyAuthorization,
                    validated,
                    issued);
            }
            catch (ExecutionNativeSourcePreparationProtocolException)
            {
                return null;
            }
        }

        // Prepare mode resolves the real fetch transport: it must not allow local transport, must
        // match the repository id and canonical URL, and must be an absolute https URL with no
        // user info or fragment, so the only credential travels in the header read below.
        var access = await _repositoryAccess.ResolveAsync(plannerRequest, cancellationToken).ConfigureAwait(false);
        if (access == null
            || access.AllowLocalTransport
            || access.RepositoryId != current.Scope.RepositoryId
            || !string.Equals(access.RepositoryUrl, requestedRevision.CanonicalRepositoryUrl, StringComparison.Ordinal)
            || !Uri.TryCreate(access.TransportUrl, UriKind.Absolute, out var transport)
            || transport.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(transport.UserInfo)
            || !string.IsNullOrEmpty(transport.Fragment))
        {
            return null;
        }

        // The credential comes only from the resolver's git extra-header environment entry, which
        // must start with the exact "Authorization: " prefix; a missing environment, a missing
        // entry or any other header name yields null.
        if (access.Environment == null
            || !access.Environment.TryGetValue("DRAMENEX_GIT_HTTP_EXTRAHEADER", out var rawHeader)
            || !rawHeader.StartsWith("Authorization: ", StringComparison.Ordinal))
        {
            return null;
        }

        // Strips the prefix so only the header value is carried, e.g. "Authorization: Bearer x"
        // becomes "Bearer x".
        var header = rawHeader["Authorization: ".Length..];

        // Same window rule as verify mode, using a fresh clock reading taken after access
        // resolution; checked arithmetic throws OverflowException rather than wrapping.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var notBefore = Math.Max(now, validated.IssuedAtUnixMilliseconds);
        var notAfter = Math.Min(
            validated.ExpiresAtUnixMilliseconds,
            checked(notBefore + Math.Min(30_000L, 120_000L)));
        if (notAfter <= notBefore)
        {
            return null;
        }

        // The origin passed on is the transport's scheme and authority only, without path, query
        // or fragment.
        var authorization = new ExecutionNativeSourcePreparationAuthorization(
            current.Scope,
            requestedRevision.CanonicalRepositoryUrl,
            access.TransportUrl,
            transport.GetLeftPart(UriPartial.Authority),
            header,
            notBefore,
            notAfter);
        try
        {
            return ExecutionNativeSourcePreparationProtocol.RequireAuthorization(
                authorization,
                validated,
                now);
        }
        catch (ExecutionNativeSourcePreparationProtocolException)
        {
            return null;
        }
    }

    /// <summary>
    /// Matches a runtime evidence request against the freshly rebuilt context and returns the
    /// rebuilt scope only if every scope field, the permissions JSON, the argument list, the
    /// binding and both source pin policies agree. The request must carry exactly one source pin
    /// equal to the binding's single pin, a non-null argument list, no resources, and a binding for
    /// the same node.
    /// </summary>
    internal async Task<ExecutionNativeSourcePreparationScope?> ResolveCurrentScopeAsync(
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.AccountId)
            || string.IsNullOrWhiteSpace(request.TargetId)
            || string.IsNullOrWhiteSpace(request.MachineId)
            || request.Binding == null
            || request.Binding.SourcePins is not { Count: 1 }
            || request.SourcePins is not { Count: 1 }
            || request.Arguments == null
            || request.Resources is not { Count: 0 }
            || !request.Binding.SourcePins.SequenceEqual(request.SourcePins.Select(sourcePin => sourcePin.Reference))
            || request.Binding.NodeId != request.NodeId)
        {
            return null;
        }

        // The request's single pin; its commit SHA is lowercased before comparison because the
        // scope stores it lowercased, so a mixed-case pin still matches.
        var sourcePin = request.SourcePins[0];
        var current = await ResolveCurrentContextAsync(
                request.AccountId,
                request.RunId,
                request.NodeId,
                request.AttemptNumber,
                request.TargetId,
                request.MachineId,
                cancellationToken)
            .ConfigureAwait(false);
        if (current == null)
        {
            return null;
        }

        var scope = current.Scope;
        // The request's workspace root is compared with the scope's declared workspace root and
        // its published permissions digest with the scope's permissions digest; arguments must
        // match ordinally and in the same order.
        return scope.AccountId == request.AccountId
            && scope.RunId == request.RunId
            && scope.NodeId == request.NodeId
            && scope.AttemptId == request.AttemptId
            && scope.AttemptNumber == request.AttemptNumber
            && scope.ProjectId == request.ProjectId
            && scope.WorkspaceId == request.WorkspaceId
            && scope.TargetId == request.TargetId
            && scope.MachineId == request.MachineId
            && scope.ExecutionEnvironmentId == request.ExecutionEnvironmentId
            && scope.PrincipalId == request.PrincipalId
            && scope.DefinitionId == request.DefinitionId
            && scope.InstanceId == request.InstanceId
            && scope.VersionId == request.VersionId
            && scope.SourceContentHash == request.SourceContentHash
            && scope.WriterFencingToken == request.WriterFencingToken
            && scope.OriginalExecutionOwner == request.OriginalExecutionOwner
            && scope.OperationKey == request.OperationKey
            && scope.DeclaredWorkspaceRoot == request.WorkspaceRoot
            && scope.RepositoryId == sourcePin.Reference.RepositoryId
            && scope.CommitSha == sourcePin.Reference.CommitSha.ToLowerInvariant()
            && scope.ToolchainId == request.ToolchainReference.Id
            && scope.ToolchainVersion == request.ToolchainReference.Version
            && scope.LogicalExecutable == request.LogicalExecutable
            && scope.WorkingDirectoryRelative == request.WorkingDirectoryRelative
            && scope.TimeoutMs == request.TimeoutMs
            && scope.InvocationDigest == request.InvocationDigest
            && scope.PermissionsDigest == request.PublishedPermissionsDigest
            && string.Equals(current.EvidenceRequest.PublishedPermissionsJson, request.PublishedPermissionsJson, StringComparison.Ordinal)
            && current.EvidenceRequest.Arguments.SequenceEqual(request.Arguments, StringComparer.Ordinal)
            && SameBinding(current.EvidenceRequest.Binding, request.Binding)
            && current.SubmodulePolicy == sourcePin.SubmodulePolicy
            && current.LfsPolicy == sourcePin.LfsPolicy
            ? scope
            : null;
    }

    /// <summary>
    /// Re-checks a previously issued scope: the selector ids must be non-blank, the live context
    /// must rebuild to an equal scope, and published permissions must still resolve. It returns the
    /// rebuilt context so callers get the current evidence request, credential version and pin
    /// policies.
    /// </summary>
    internal async Task<ExecutionNativeSourcePreparationCurrentContext?> ValidateCurrentScopeAsync(
        ExecutionNativeSourcePreparationScope scope,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        if (string.IsNullOrWhiteSpace(scope.AccountId)
            || string.IsNullOrWhiteSpace(scope.RunId)
            || string.IsNullOrWhiteSpace(scope.NodeId)
            || string.IsNullOrWhiteSpace(scope.TargetId)
            || string.IsNullOrWhiteSpace(scope.MachineId))
        {
            return null;
        }

        var current = await ResolveCurrentContextAsync(
                scope.AccountId,
                scope.RunId,
                scope.NodeId,
                scope.AttemptNumber,
                scope.TargetId,
                scope.MachineId,
                cancellationToken)
            .ConfigureAwait(false);
        if (current == null
            || current.Scope != scope
            || await _permissions.ResolveAsync(current.EvidenceRequest, cancellationToken).ConfigureAwait(false) == null)
        {
            return null;
        }

        return current;
    }

    /// <summary>
    /// Live mode: requires an unexpired execution lease with an owner, and takes the owner and
    /// fencing token from current state rather than from the caller.
    /// </summary>
    internal async Task<ExecutionNativeSourcePreparationCurrentContext?> ResolveCurrentContextAsync(
        string accountId,
        string runId,
        string nodeId,
        int attemptNumber,
        string targetId,
        string machineId,
        CancellationToken cancellationToken = default)
    {
        return await ResolveCurrentContextCoreAsync(
                accountId,
                runId,
                nodeId,
                attemptNumber,
                targetId,
                machineId,
                retainedOriginalExecutionOwner: null,
                retainedWriterFencingToken: null,
                allowDetachedController: false,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Terminal-evidence and retained-continuation lookups share one implementation that accepts a
    /// detached controller.
    /// </summary>
    internal async Task<ExecutionNativeSourcePreparationCurrentContext?> ResolveTerminalEvidenceContextAsync(
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request,
        CancellationToken cancellationToken = default)
    {
        return await ResolveRetainedEvidenceContextAsync(request, cancellationToken)
            .ConfigureAwait(false);
    }

    internal async Task<ExecutionNativeSourcePreparationCurrentContext?> ResolveRetainedContinuationContextAsync(
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request,
        CancellationToken cancellationToken = default)
    {
        return await ResolveRetainedEvidenceContextAsync(request, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds the context in retained mode using the request's original owner and writer fencing
    /// token, then accepts it only if its scope equals the scope the request itself implies.
    /// </summary>
    private async Task<ExecutionNativeSourcePreparationCurrentContext?> ResolveRetainedEvidenceContextAsync(
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Blank account, run, node, target or machine ids are not checked here; the core resolver
        // rejects them.
        if (request.Binding == null
            || request.Binding.SourcePins is not { Count: 1 }
            || request.SourcePins is not { Count: 1 }
            || !request.Binding.SourcePins.SequenceEqual(request.SourcePins.Select(pin => pin.Reference)))
        {
            return null;
        }

        var context = await ResolveCurrentContextCoreAsync(
                request.AccountId,
                request.RunId,
                request.NodeId,
                request.AttemptNumber,
                request.TargetId,
                request.MachineId,
                request.OriginalExecutionOwner,
                request.WriterFencingToken,
                allowDetachedController: true,
                cancellationToken)
            .ConfigureAwait(false);
        if (context == null)
        {
            return null;
        }

        var pin = request.SourcePins[0];
        // Every field is taken from the request, with the pin's commit SHA lowercased; the target
        // operating system and isolation profile are copied from the rebuilt scope, so the
        // comparison turns only on the request-derived fields.
        var expectedScope = new ExecutionNativeSourcePreparationScope(
            request.AccountId,
            request.RunId,
            request.NodeId,
            request.AttemptId,
            request.AttemptNumber,
            request.ProjectId,
            request.WorkspaceId,
            request.TargetId,
            request.MachineId,
            request.ExecutionEnvironmentId,
            request.PrincipalId,
            request.DefinitionId,
            request.InstanceId,
            request.VersionId,
            request.SourceContentHash,
            request.WriterFencingToken,
            request.OriginalExecutionOwner,
            request.OperationKey,
            request.WorkspaceRoot,
            pin.Reference.RepositoryId,
            pin.Reference.CommitSha.ToLowerInvariant(),
            request.ToolchainReference.Id,
            request.ToolchainReference.Version,
            request.LogicalExecutable,
            request.WorkingDirectoryRelative,
            request.TimeoutMs,
            request.InvocationDigest,
            request.PublishedPermissionsDigest)
        {
            TargetOperatingSystem = context.Scope.TargetOperatingSystem,
            TargetIsolationProfile = context.Scope.TargetIsolationProfile,
        };
        return context.Scope == expectedScope ? context : null;
    }

    /// <summary>
    /// Builds the authoritative context for one node attempt from stored state and returns null at
    /// the first inconsistency, in this order: latest attempt, run, a repeated latest-attempt
    /// check, workspace, execution environment with machine and principal, host target policy,
    /// instance, published version and node source, static recipe, writer lease; only then are keys
    /// and digests derived. allowDetachedController swaps the live execution lease requirement for
    /// a caller-retained original owner, and a retained fencing token must equal the current
    /// writer's.
    /// </summary>
    private async Task<ExecutionNativeSourcePreparationCurrentContext?> ResolveCurrentContextCoreAsync(
        string accountId,
        string runId,
        string nodeId,
        int attemptNumber,
        string targetId,
        string machineId,
        string? retainedOriginalExecutionOwner,
        long? retainedWriterFencingToken,
        bool allowDetachedController,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(accountId)
            || string.IsNullOrWhiteSpace(runId)
            || string.IsNullOrWhiteSpace(nodeId)
            || attemptNumber < 1
            || string.IsNullOrWhiteSpace(targetId)
            || string.IsNullOrWhiteSpace(machineId))
        {
            return null;
        }

        await using var database = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Loads every attempt for the node, newest first. The requested number must be the highest
        // and appear exactly once. Example: stored numbers 3, 2, 1 with a request for 2 fail
        // because a newer attempt exists; two rows numbered 3 also fail.
        var attempts = await database.WorkflowVNextNodeAttempts
            .AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == runId && row.NodeId == nodeId)
            .OrderByDescending(row => row.AttemptNumber)
            .Select(row => new { row.Id, row.AttemptNumber })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        if (attempts.Length == 0
            || attempts[0].AttemptNumber != attemptNumber
            || attempts.Count(row => row.AttemptNumber == attempts[0].AttemptNumber) != 1)
        {
            return null;
        }

        // Reloads the full row by id and re-checks that it is running, unfinished and still for
        // the same run, node and number.
        var attempt = await database.WorkflowVNextNodeAttempts
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.AccountId == accountId && row.Id == attempts[0].Id,
                cancellationToken)
            .ConfigureAwait(false);
        if (attempt == null
            || attempt.State != "running"
            || attempt.FinishedAt != null
            || attempt.AttemptNumber < 1
            || string.IsNullOrWhiteSpace(attempt.NodeId)
            || string.IsNullOrWhiteSpace(attempt.RunId)
            || attempt.RunId != runId
            || attempt.NodeId != nodeId
            || attempt.AttemptNumber != attemptNumber)
        {
            return null;
        }

        var run = await database.WorkflowVNextRuns
            .AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == attempt.RunId, cancellationToken)
            .ConfigureAwait(false);
        // One clock reading serves both the run's execution lease here and the writer lease check
        // later, so both are judged at the same instant.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The run must be running and unfinished and execute a published version with no draft
        // source, with instance, project and workspace set. In live mode its execution lease must
        // expire after now and have an owner; in retained mode the lease is ignored but the caller
        // must supply the original owner.
        if (run == null
            || run.State != "running"
            || run.FinishedAt != null
            || (!allowDetachedController
                && (run.ExecutionLeaseExpiresAt == null
                    || run.ExecutionLeaseExpiresAt.Value <= now
                    || string.IsNullOrWhiteSpace(run.ExecutionOwner)))
            || (allowDetachedController && string.IsNullOrWhiteSpace(retainedOriginalExecutionOwner))
            || run.ExecutionSourceKind != "published-version"
            || string.IsNullOrWhiteSpace(run.VersionId)
            || run.ExecutionSourceId != run.VersionId
            || run.DraftExecutionSourceId != null
            || string.IsNullOrWhiteSpace(run.InstanceId)
            || string.IsNullOrWhiteSpace(run.ProjectId)
            || string.IsNullOrWhiteSpace(run.WorkspaceId)
            || run.Id != runId)
        {
            return null;
        }

        // Repeats the latest-attempt test keyed by the loaded run's id: the newest attempt must
        // still be this one, unique at its number, running and unfinished, so an attempt added or
        // finished after the first read is rejected.
        var latestAttempt = await database.WorkflowVNextNodeAttempts
            .AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == run.Id && row.NodeId == attempt.NodeId)
            .OrderByDescending(row => row.AttemptNumber)
            .Select(row => new
            {
                row.Id,
                row.AttemptNumber,
                row.State,
                row.FinishedAt,
            })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (latestAttempt == null
            || latestAttempt.AttemptNumber != attempt.AttemptNumber
            || await database.WorkflowVNextNodeAttempts
                .AsNoTracking()
                .CountAsync(
                    row => row.AccountId == accountId
                        && row.RunId == run.Id
                        && row.NodeId == attempt.NodeId
                        && row.AttemptNumber == latestAttempt.AttemptNumber,
                    cancellationToken)
                .ConfigureAwait(false)
                != 1
            || latestAttempt.Id != attempt.Id
            || latestAttempt.State != "running"
            || latestAttempt.FinishedAt != null)
        {
            return null;
        }

        // The workspace must belong to the run's project, be bound to the requested target as its
        // execution environment and have a working directory; that equality is why the scope can
        // use the workspace's environment id for both its target and environment fields.
        var workspace = await database.Workspaces
            .AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == run.WorkspaceId, cancellationToken)
            .ConfigureAwait(false);
        if (workspace == null
            || workspace.ProjectId != run.ProjectId
            || string.IsNullOrWhiteSpace(workspace.ExecutionEnvironmentId)
            || workspace.ExecutionEnvironmentId != targetId
            || string.IsNullOrWhiteSpace(workspace.Cwd))
        {
            return null;
        }

        // The target must be a host environment on the requested machine whose machine and
        // principal belong to the account and are of machine kind, with the principal unrevoked
        // and at credential version 1 or more, and the environment online by its lifecycle and
        // health status.
        var environment = await database.ExecutionEnvironments
            .AsNoTracking()
            .Include(row => row.Machine)
            .ThenInclude(machine => machine!.Principal)
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == targetId, cancellationToken)
            .ConfigureAwait(false);
        if (environment == null
            || environment.Kind != "host"
            || environment.MachineId != machineId
            || environment.Machine == null
            || environment.Machine.AccountId != accountId
            || environment.Machine.Id != machineId
            || environment.Machine.PrincipalKind != "machine"
            || environment.Machine.Principal == null
            || environment.Machine.Principal.AccountId != accountId
            || environment.Machine.Principal.Id != environment.Machine.PrincipalId
            || environment.Machine.Principal.Kind != "machine"
            || environment.Machine.Principal.RevokedAt != null
            || environment.Machine.Principal.CredentialVersion < 1
            || !ExecutionTargetMapping.IsOnline(environment.LifecycleState, environment.HealthStatus))
        {
            return null;
        }

        // Its credential version becomes part of the returned context.
        var principal = environment.Machine.Principal;

        // The registered host target policy must exist for the exact account, machine and target,
        // name a supported operating system, carry a digest-form isolation policy revision, and
        // pair its isolation profile with the matching limits.
        var targetPolicy = _hostTargetPolicies == null
            ? null
            : await _hostTargetPolicies.ResolveRegisteredTargetAsync(accountId, machineId, targetId, cancellationToken)
                .ConfigureAwait(false);
        if (targetPolicy == null
            || targetPolicy.AccountId != accountId
            || targetPolicy.MachineId != machineId
            || targetPolicy.TargetId != targetId
            || !ExecutionNativeRemotePaths.IsSupportedOperatingSystem(targetPolicy.TargetOperatingSystem)
            || !ExecutionWorkIdentityPolicy.IsDigest(targetPolicy.IsolationPolicyRevision)
            || !IsTargetPolicyIsolationPairValid(targetPolicy))
        {
            return null;
        }

        // The workflow instance must be active and point at the run's version, project and
        // workspace, with a definition id.
        var instance = await database.WorkflowVNextInstances
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.AccountId == accountId && row.Id == run.InstanceId,
                cancellationToken)
            .ConfigureAwait(false);
        if (instance == null
            || instance.LifecycleStatus != "active"
            || instance.VersionId != run.VersionId
            || instance.ProjectId != run.ProjectId
            || instance.WorkspaceId != run.WorkspaceId
            || string.IsNullOrWhiteSpace(instance.DefinitionId))
        {
            return null;
        }

        // Reads the persisted version and the node's published native execution source through a
        // store built on the same context factory; the listed store and JSON exceptions map to
        // null, others propagate.
        var store = new WorkflowVNextStore(_contextFactory);
        WorkflowVNextVersionRecord? persistedVersion;
        WorkflowNativeExecutionPublishedSource? publishedSource;
        try
        {
            persistedVersion = await store.GetVersionAsync(accountId, run.VersionId, cancellationToken)
                .ConfigureAwait(false);
            publishedSource = persistedVersion == null
                ? null
                : await store.ReadPublishedNativeExecutionSourceAsync(
                        accountId,
                        persistedVersion.Id,
                        persistedVersion.ContentHash,
                        attempt.NodeId!,
                        cancellationToken)
                    .ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is WorkflowVNextConflictException
                or WorkflowVNextNotFoundException
                or WorkflowVNextValidationException
                or JsonException)
        {
            return null;
        }
        // The version must be immutable, match the run and instance definition, and have a content
        // hash of exactly 64 lowercase hex characters (an uppercase letter fails). The node must
        // be a static durable command node for this target, and the published source must be
        // present, match account, definition, version, hash and node, have exactly one source pin,
        // agree with the declaration's binding for this node, and resolve that pin in the
        // declaration.
        if (persistedVersion == null
            || !persistedVersion.Immutable
            || persistedVersion.Id != run.VersionId
            || persistedVersion.DefinitionId != instance.DefinitionId
            || persistedVersion.ContentHash is not { Length: 64 }
            || persistedVersion.ContentHash.Any(character =>
                (character is < '0' or > '9') && (character is < 'a' or > 'f'))
            || !ExecutionNativePublishedWorkPlanQualificationAuthority.IsStaticDurableCommandNode(
                persistedVersion.Graph,
                attempt.NodeId!,
                targetId)
            || publishedSource is not { DeclarationPresent: true, Binding: not null, Declaration: not null }
            || publishedSource.AccountId != accountId
            || publishedSource.DefinitionId != instance.DefinitionId
            || publishedSource.VersionId != persistedVersion.Id
            || publishedSource.ContentHash != persistedVersion.ContentHash
            || publishedSource.NodeId != attempt.NodeId
            || publishedSource.Binding.NodeId != attempt.NodeId
            || publishedSource.Binding.SourcePins.Count != 1
            || !publishedSource.Declaration.BindingsByNodeId.TryGetValue(attempt.NodeId!, out var declarationBinding)
            || !SameBinding(publishedSource.Binding, declarationBinding)
            || !publishedSource.Declaration.SourcePins.TryGetValue(
                publishedSource.Binding.SourcePins[0],
                out var sourcePin))
        {
            return null;
        }

        // Recipe and graph interface must both satisfy the static shape rules in the helpers
        // below.
        if (!TryReadStaticRecipe(publishedSource.Binding, out var recipe)
            || !HasEmptyGraphInterface(publishedSource.Binding.CanonicalGraphInterfaceContentJson))
        {
            return null;
        }

        // The coordination store's current writer lease for the project must belong to the same
        // environment, have a fencing token of at least 1 and expire after now; in retained mode
        // its token must also equal the retained one, so a lease held by a newer writer fails.
        var writer = _coordination.CurrentWriterLease(accountId, run.ProjectId);
        if (writer == null
            || writer.AccountId != accountId
            || writer.ProjectId != run.ProjectId
            || writer.ExecutionEnvironmentId != workspace.ExecutionEnvironmentId
            || writer.FencingToken < 1
            || writer.ExpiresAt <= now
            || (retainedWriterFencingToken.HasValue && writer.FencingToken != retainedWriterFencingToken.Value))
        {
            return null;
        }

        // Joins instance, run and version ids with colons. The operation key uses the "effect"
        // phase, and its checked cast throws OverflowException instead of wrapping if the attempt
        // number exceeds int range.
        var principalId = $"workflow-vnext:{instance.Id}:{run.Id}:{persistedVersion.Id}";
        var operationKey = WorkflowVNextReceipts.OperationKey(
            run.Id,
            attempt.NodeId!,
            checked((int)attempt.AttemptNumber),
            "effect");
        // Missing permissions become an empty JSON array before hashing; the same text is carried
        // in the evidence request and later compared ordinally in ResolveCurrentScopeAsync.
        var permissionsJson = persistedVersion.Permissions?.GetRawText() ?? "[]";
        var permissionsDigest = Digest(Encoding.UTF8.GetBytes(permissionsJson));
        string invocationDigest;
        try
        {
            // The invocation digest covers only the recipe arguments, with empty parameter and
            // environment lists; a validation failure maps to null.
            invocationDigest = ExecutionInputPolicy.ComputeInvocationDigest(
                recipe.Arguments,
                Array.Empty<ExecutionParameter>(),
                Array.Empty<ExecutionEnvironmentEntry>());
        }
        catch (ExecutionInputValidationException)
        {
            return null;
        }

        // Built from the same values as the scope below; the owner is the retained one in retained
        // mode and the run's current owner otherwise. Source pins hold only the resolved pin and
        // resources are empty, which is what ResolveCurrentScopeAsync demands of incoming
        // requests.
        var evidenceRequest = new ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest(
            accountId,
            run.Id,
            attempt.NodeId!,
            attempt.Id,
            checked((int)attempt.AttemptNumber),
            run.ProjectId,
            run.WorkspaceId,
            workspace.ExecutionEnvironmentId,
            machineId,
            principalId,
            instance.DefinitionId,
            instance.Id,
            persistedVersion.Id,
            persistedVersion.ContentHash,
            writer.FencingToken,
            allowDetachedController ? retainedOriginalExecutionOwner! : run.ExecutionOwner!,
            workspace.Cwd,
            workspace.ExecutionEnvironmentId,
            operationKey,
            permissionsJson,
            permissionsDigest,
            invocationDigest,
            recipe.Arguments.ToArray().AsReadOnly(),
            publishedSource.Binding,
            recipe.Toolchain,
            recipe.LogicalExecutable,
            recipe.WorkingDirectoryRelative,
            recipe.TimeoutMs,
            [sourcePin],
            []);
        var scope = new ExecutionNativeSourcePreparationScope(
            accountId,
            run.Id,
            attempt.NodeId!,
            attempt.Id,
            checked((int)attempt.AttemptNumber),
            run.ProjectId,
            run.WorkspaceId,
            workspace.ExecutionEnvironmentId,
            machineId,
            workspace.ExecutionEnvironmentId,
            principalId,
            instance.DefinitionId,
            instance.Id,
            persistedVersion.Id,
            persistedVersion.ContentHash,
            writer.FencingToken,
            allowDetachedController ? retainedOriginalExecutionOwner! : run.ExecutionOwner!,
            operationKey,
            workspace.Cwd,
            sourcePin.Reference.RepositoryId,
            sourcePin.Reference.CommitSha.ToLowerInvariant(),
            recipe.Toolchain.Id,
            recipe.Toolchain.Version,
            recipe.LogicalExecutable,
            recipe.WorkingDirectoryRelative,
            recipe.TimeoutMs,
            invocationDigest,
            permissionsDigest)
        {
            // Only the scope carries the target operating system and isolation profile, taken from
            // the host target policy.
            TargetOperatingSystem = targetPolicy.TargetOperatingSystem,
            TargetIsolationProfile = targetPolicy.IsolationProfile,
        };
        // The principal's credential version travels with the context so AuthorizeAsync can
        // compare it with the caller's machine credential version.
        return new ExecutionNativeSourcePreparationCurrentContext(
            scope,
            evidenceRequest,
            principal.CredentialVersion,
            sourcePin.SubmodulePolicy,
            sourcePin.LfsPolicy);
    }

    /// <summary>
    /// Each known isolation profile fixes its operating system and limits: the Windows host profile
    /// allows no container image, runtime, process or CPU limit; the Windows LPAC profile requires
    /// 128 processes and 2000 millicores; the Podman profile requires a valid image digest and the
    /// runsc runtime; the bwrap profile requires no image and the mxc-bwrap runtime; both Linux
    /// profiles use the same limits. Any other profile is rejected.
    /// </summary>
    private static bool IsTargetPolicyIsolationPairValid(ExecutionNativeHostTargetPolicySnapshot policy) =>
        policy.IsolationProfile switch
        {
            "trusted-host-v1" =>
                policy.TargetOperatingSystem == "windows"
                    && policy.ContainerImageDigest == null
                    && policy.ContainerRuntimeId == null
                    && policy.ProcessLimit is null
                    && policy.CpuLimitMillicores is null,
            "windows-lpac-v1" =>
                policy.TargetOperatingSystem == "windows"
                    && policy.ContainerImageDigest == null
                    && policy.ContainerRuntimeId == null
                    && policy.ProcessLimit == 128
                    && policy.CpuLimitMillicores == 2000,
            "linux-podman-v1" =>
                policy.TargetOperatingSystem == "linux"
                    && ExecutionNativeIsolationPolicy.IsValidContainerImageDigest(policy.ContainerImageDigest)
                    && policy.ContainerRuntimeId == "runsc"
                    && policy.ProcessLimit == 128
                    && policy.CpuLimitMillicores == 2000,
            "linux-mxc-bwrap-v1" =>
                policy.TargetOperatingSystem == "linux"
                    && policy.ContainerImageDigest == null
                    && policy.ContainerRuntimeId == "mxc-bwrap"
                    && policy.ProcessLimit == 128
                    && policy.CpuLimitMillicores == 2000,
            _ => false,
        };

    /// <summary>
    /// Compares only the selector fields that tie a request to the authenticated caller.
    /// </summary>
    private static bool SameScopeSelector(
        ExecutionNativeSourcePreparationScope requested,
        ExecutionNativeMachineAuthenticatedScope authenticated)
    {
        return requested.AccountId == authenticated.AccountId
            && requested.TargetId == authenticated.TargetId
            && requested.MachineId == authenticated.MachineId;
    }

    /// <summary>
    /// Accepts only a fixed recipe shape: a non-blank executable, working directory exactly ".",
    /// integer timeoutMs from 1 to 1200000, an argv array of at most 256 non-empty strings each at
    /// most 16384 characters, an empty resources array, an empty outputs object, and a toolchainRef
    /// with non-blank id and version. Example: timeoutMs 0 or 1200001 fails, and a numeric argv
    /// entry is mapped to null and then rejected. Malformed JSON yields false instead of throwing.
    /// </summary>
    private static bool TryReadStaticRecipe(
        WorkflowNativeExecutionBinding binding,
        out StaticRecipe recipe)
    {
        // The out value is meaningful only when the method returns true.
        recipe = null!;
        try
        {
            using var document = JsonDocument.Parse(binding.CanonicalRecipeContentJson, JsonOptions);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !TryString(root, "executable", out var logicalExecutable)
                || !TryString(root, "workingDirectory", out var workingDirectoryRelative)
                || workingDirectoryRelative != "."
                || !root.TryGetProperty("timeoutMs", out var timeoutElement)
                || !timeoutElement.TryGetInt32(out var timeoutMs)
                || timeoutMs is < 1 or > 1200000
                || !root.TryGetProperty("argv", out var argv)
                || argv.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            var parsedArguments = argv.EnumerateArray()
                .Select(value => value.ValueKind == JsonValueKind.String ? value.GetString() : null)
                .ToArray();
            if (parsedArguments.Length > MaximumArgumentCount
                || parsedArguments.Any(value => string.IsNullOrEmpty(value) || value!.Length > MaximumArgumentLength)
                || !root.TryGetProperty("resources", out var resources)
                || resources.ValueKind != JsonValueKind.Array
                || resources.GetArrayLength() != 0
                || !root.TryGetProperty("outputs", out var outputs)
                || outputs.ValueKind != JsonValueKind.Object
                || outputs.EnumerateObject().Any()
                || !root.TryGetProperty("toolchainRef", out var toolchain)
                || !TryString(toolchain, "id", out var toolchainId)
                || !TryString(toolchain, "version", out var toolchainVersion))
            {
                return false;
            }

            // Null and empty arguments were ruled out above, so the null-forgiving projection
            // cannot yield null.
            recipe = new StaticRecipe(
                logicalExecutable,
                Array.AsReadOnly(parsedArguments.Select(value => value!).ToArray()),
                workingDirectoryRelative,
                timeoutMs,
                new WorkflowNativeExecutionReference(toolchainId, toolchainVersion));
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Both the graph interface's inputs and outputs must pass the same empty-schema check; a
    /// non-object root, a missing property or a parse failure gives false.
    /// </summary>
    private static bool HasEmptyGraphInterface(string canonicalGraphInterfaceContentJson)
    {
        try
        {
            using var document = JsonDocument.Parse(canonicalGraphInterfaceContentJson, JsonOptions);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("inputs", out var inputs)
                && ExecutionNativePublishedWorkPlanQualificationAuthority.IsEmptyInputSchema(inputs)
                && root.TryGetProperty("outputs", out var outputs)
                && ExecutionNativePublishedWorkPlanQualificationAuthority.IsEmptyInputSchema(outputs);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whitespace-only strings count as missing; on failure the out value is empty.
    /// </summary>
    private static bool TryString(JsonElement parent, string property, out string value)
    {
        value = string.Empty;
        if (parent.ValueKind != JsonValueKind.Object
            || !parent.TryGetProperty(property, out var element)
            || element.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(element.GetString()))
        {
            return false;
        }

        value = element.GetString()!;
        return true;
    }

    /// <summary>
    /// Compares every binding field, and source pins element by element in order, so the same pins
    /// in another order count as different.
    /// </summary>
    private static bool SameBinding(
        WorkflowNativeExecutionBinding left,
        WorkflowNativeExecutionBinding right) =>
        left.NodeId == right.NodeId
        && left.JobRef == right.JobRef
        && left.StageRef == right.StageRef
        && left.RecipeRef == right.RecipeRef
        && left.InterfaceRef == right.InterfaceRef
        && left.SourcePins.SequenceEqual(right.SourcePins)
        && left.CanonicalRecipeContentJson == right.CanonicalRecipeContentJson
        && left.RecipeContentDigest == right.RecipeContentDigest
        && left.CanonicalGraphInterfaceContentJson == right.CanonicalGraphInterfaceContentJson
        && left.GraphInterfaceContentDigest == right.GraphInterfaceContentDigest;

    /// <summary>
    /// Produces "sha256:" followed by the 64 lowercase hex characters of the SHA-256 hash; used
    /// here as the permissions digest.
    /// </summary>
    private static string Digest(ReadOnlySpan<byte> bytes) =>
        "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Carries the parsed static recipe from TryReadStaticRecipe into the evidence request,
    /// invocation digest and scope.
    /// </summary>
    private sealed record StaticRecipe(
        string LogicalExecutable,
        IReadOnlyList<string> Arguments,
        string WorkingDirectoryRelative,
        int TimeoutMs,
        WorkflowNativeExecutionReference Toolchain);
}
