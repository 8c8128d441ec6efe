/*
 * Looks up a machine's native-work execution grants and checks whether a grant context obtained
 * earlier still matches what the grant service resolves now. The interface supplies default bodies
 * for the retained and cancellation-completion paths that first honour cancellation and then
 * resolve nothing or report not-current. Implementers that do not override them therefore deny
 * those paths. The sealed resolver passes each call through to ExecutionGrantService, except the
 * cancellation-completion currency check. That check re-resolves the grant and compares it with
 * the expected context field by field, using ordinal string comparison. Two records carry a
 * resolved resource capacity and the evidence recorded when an owned native process terminates.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Collections.Immutable;

using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Contracts;
using Dramenex.Code.Server;
using Dramenex.Daemon.Sessions.Isolation;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Primitives;

using IOPath = System.IO.Path;

namespace Dramenex.Code.Server;

/// <summary>
/// Grant lookups and currency checks keyed by the calling machine's authorized context.
/// ResolveCurrentAsync and IsCurrentAsync have no default body, so every implementer must supply
/// them.
/// </summary>
internal interface IExecutionNativeAdmissionGrantResolver
{
    /// <summary>
    /// A null result means no current grant was resolved for this execution and operation.
    /// </summary>
    Task<WorkflowRunNativeWorkExecutionGrantContext?> ResolveCurrentAsync(
        AuthorizedAccountContext machine,
        string executionId,
        string operation,
        CancellationToken cancellationToken);

    /// <summary>
    /// Reports whether the expected context is still the current grant for the operation, for
    /// callers that resolved it earlier and must not act on a stale one.
    /// </summary>
    Task<bool> IsCurrentAsync(
        AuthorizedAccountContext machine,
        WorkflowRunNativeWorkExecutionGrantContext expected,
        string operation,
        CancellationToken cancellationToken);

    /// <summary>
    /// Default body: retained-grant resolution is unavailable, so the result is null unless
    /// cancellation was already requested.
    /// </summary>
    public Task<WorkflowRunNativeWorkExecutionGrantContext?> ResolveRetainedAsync(
        AuthorizedAccountContext machine,
        string executionId,
        string expectedClaimId,
        string operation,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before the default denial, so a cancelled caller gets an
        // OperationCanceledException rather than a null result.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<WorkflowRunNativeWorkExecutionGrantContext?>(null);
    }

    /// <summary>
    /// Default body: cancellation-completion grants are never resolved here. An implementer that
    /// does not override this cannot complete a cancellation through it.
    /// </summary>
    public Task<WorkflowRunNativeWorkExecutionGrantContext?> ResolveCancellationCompletionAsync(
        AuthorizedAccountContext machine,
        string executionId,
        string expectedClaimId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<WorkflowRunNativeWorkExecutionGrantContext?>(null);
    }

    /// <summary>
    /// Default body: a retained grant is never reported current, which makes the safe default a
    /// refusal.
    /// </summary>
    public Task<bool> IsRetainedCurrentAsync(
        AuthorizedAccountContext machine,
        WorkflowRunNativeWorkExecutionGrantContext expected,
        string expectedClaimId,
        string operation,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(false);
    }

    /// <summary>
    /// Default body: mirrors IsRetainedCurrentAsync for the cancellation-completion path and always
    /// yields false once cancellation is checked.
    /// </summary>
    public Task<bool> IsCancellationCompletionCurrentAsync(
        AuthorizedAccountContext machine,
        WorkflowRunNativeWorkExecutionGrantContext expected,
        string expectedClaimId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(false);
    }
}

/// <summary>
/// Overrides every interface member, including the defaulted ones, so all retained and
/// cancellation-completion paths reach ExecutionGrantService.
/// </summary>
internal sealed class ExecutionNativeAdmissionGrantResolver : IExecutionNativeAdmissionGrantResolver
{
    private readonly ExecutionGrantService grants;

    public ExecutionNativeAdmissionGrantResolver(ExecutionGrantService grants)
    {
        this.grants = grants;
    }

    public Task<WorkflowRunNativeWorkExecutionGrantContext?> ResolveCurrentAsync(
        AuthorizedAccountContext machine,
        string executionId,
        string operation,
        CancellationToken cancellationToken)
        => grants.ResolveCurrentNativeWorkGrantForMachineAsync(
            machine,
            executionId,
            operation,
            cancellationToken);

    public Task<WorkflowRunNativeWorkExecutionGrantContext?> ResolveRetainedAsync(
        AuthorizedAccountContext machine,
        string executionId,
        string expectedClaimId,
        string operation,
        CancellationToken cancellationToken)
        => grants.ResolveRetainedNativeWorkGrantForMachineAsync(
            machine,
            executionId,
            expectedClaimId,
            operation,
            cancellationToken);

    public Task<WorkflowRunNativeWorkExecutionGrantContext?> ResolveCancellationCompletionAsync(
        AuthorizedAccountContext machine,
        string executionId,
        string expectedClaimId,
        CancellationToken cancellationToken)
        => grants.ResolveNativeCancellationCompletionGrantForMachineAsync(
            machine,
            executionId,
            expectedClaimId,
            cancellationToken);

    public Task<bool> IsCurrentAsync(
        AuthorizedAccountContext machine,
        WorkflowRunNativeWorkExecutionGrantContext expected,
        string operation,
        CancellationToken cancellationToken)
        => grants.IsWorkflowRunNativeWorkGrantCurrentAsync(machine, expected, operation, cancellationToken);

    public Task<bool> IsRetainedCurrentAsync(
        AuthorizedAccountContext machine,
        WorkflowRunNativeWorkExecutionGrantContext expected,
        string expectedClaimId,
        string operation,
        CancellationToken cancellationToken)
        => grants.IsRetainedNativeWorkGrantCurrentForMachineAsync(
            machine,
            expected,
            expectedClaimId,
            operation,
            cancellationToken);

    /// <summary>
    /// ExecutionGrantService has no dedicated check for this path, so the grant is resolved again
    /// and compared here with the same rules used for a fresh lookup.
    /// </summary>
    public async Task<bool> IsCancellationCompletionCurrentAsync(
        AuthorizedAccountContext machine,
        WorkflowRunNativeWorkExecutionGrantContext expected,
        string expectedClaimId,
        CancellationToken cancellationToken)
    {
        // The execution id is taken from the expected binding, so the lookup targets the execution
        // the caller's grant was issued for. This requires expected.Binding to be non-null.
        var current = await grants.ResolveNativeCancellationCompletionGrantForMachineAsync(
            machine,
            expected.Binding.ExecutionId,
            expectedClaimId,
            cancellationToken).ConfigureAwait(false);
        // A missing grant means not current. The field comparison runs only when something was
        // resolved.
        return current is not null && SameNativeWorkContext(expected, current);
    }

    /// <summary>
    /// Treats two contexts as the same grant only when identity, generation, binding, permissions,
    /// expiry and every version number agree. AllowedOperations is compared as a set, so order is
    /// ignored. AllowedRoots is compared as an ordered sequence with ordinal comparison: roots
    /// ["a","b"] against ["b","a"] give false, while operations {read, write} against {write, read}
    /// give true. Any bump in account security, policy or machine credential version makes a stored
    /// context stale.
    /// </summary>
    private static bool SameNativeWorkContext(
        WorkflowRunNativeWorkExecutionGrantContext expected,
        WorkflowRunNativeWorkExecutionGrantContext current)
        => string.Equals(expected.Purpose, current.Purpose, StringComparison.Ordinal)
           && string.Equals(expected.GrantId, current.GrantId, StringComparison.Ordinal)
           && string.Equals(
               expected.GrantGeneration,
               current.GrantGeneration,
               StringComparison.Ordinal)
           && SameNativeWorkBinding(expected.Binding, current.Binding)
           && expected.AllowedOperations.SetEquals(current.AllowedOperations)
           && expected.AllowedRoots.SequenceEqual(
               current.AllowedRoots,
               StringComparer.Ordinal)
           && expected.ExpiresAt == current.ExpiresAt
           && expected.AccountSecurityVersion == current.AccountSecurityVersion
           && expected.PolicyVersion == current.PolicyVersion
           && expected.MachineCredentialVersion == current.MachineCredentialVersion;

    /// <summary>
    /// Compares every binding field. Strings use ordinal comparison, so "Run1" and "run1" differ. A
    /// changed WriterFencingToken or AttemptNumber alone makes the binding differ.
    /// RetainedStartAuthority and IsolationBinding use their own Equals, which is reference
    /// equality unless those types override it. Identity is delegated to
    /// ExecutionNativeWorkflowCapabilityAuthority.SameIdentity. AllowedOperations is checked here
    /// as a set as well as on the outer context.
    /// </summary>
    private static bool SameNativeWorkBinding(
        WorkflowRunNativeWorkCapabilityBinding expected,
        WorkflowRunNativeWorkCapabilityBinding current)
        => expected.PlanVersion == current.PlanVersion
           && Equals(expected.RetainedStartAuthority, current.RetainedStartAuthority)
           && Equals(expected.IsolationBinding, current.IsolationBinding)
           && string.Equals(expected.NativeOperationId, current.NativeOperationId, StringComparison.Ordinal)
           && string.Equals(expected.AccountId, current.AccountId, StringComparison.Ordinal)
           && string.Equals(
               expected.WorkflowPrincipalId,
               current.WorkflowPrincipalId,
               StringComparison.Ordinal)
           && string.Equals(
               expected.WorkflowId,
               current.WorkflowId,
               StringComparison.Ordinal)
           && string.Equals(expected.RunId, current.RunId, StringComparison.Ordinal)
           && string.Equals(
               expected.InstanceId,
               current.InstanceId,
               StringComparison.Ordinal)
           && string.Equals(
               expected.ExecutionSourceKind,
               current.ExecutionSourceKind,
               StringComparison.Ordinal)
           && string.Equals(
               expected.ExecutionSourceId,
               current.ExecutionSourceId,
               StringComparison.Ordinal)
           && string.Equals(
               expected.VersionId,
               current.VersionId,
               StringComparison.Ordinal)
           && string.Equals(
               expected.DraftExecutionSourceId,
               current.DraftExecutionSourceId,
               StringComparison.Ordinal)
           && string.Equals(
               expected.ProjectId,
               current.ProjectId,
               StringComparison.Ordinal)
           && string.Equals(
               expected.WorkspaceId,
               current.WorkspaceId,
               StringComparison.Ordinal)
           && string.Equals(
               expected.MachineId,
               current.MachineId,
               StringComparison.Ordinal)
           && string.Equals(
               expected.TargetId,
               current.TargetId,
               StringComparison.Ordinal)
           && string.Equals(
               expected.ExecutionEnvironmentId,
               current.ExecutionEnvironmentId,
               StringComparison.Ordinal)
           && string.Equals(
               expected.NodeId,
               current.NodeId,
               StringComparison.Ordinal)
           && expected.AttemptNumber == current.AttemptNumber
           && string.Equals(
               expected.AttemptId,
               current.AttemptId,
               StringComparison.Ordinal)
           && string.Equals(
               expected.OperationKey,
               current.OperationKey,
               StringComparison.Ordinal)
           && string.Equals(
               expected.ExecutionOwner,
               current.ExecutionOwner,
               StringComparison.Ordinal)
           && string.Equals(
               expected.WorkspaceRoot,
               current.WorkspaceRoot,
               StringComparison.Ordinal)
           && string.Equals(
               expected.DeclaredWorkspaceRoot,
               current.DeclaredWorkspaceRoot,
               StringComparison.Ordinal)
           && expected.WriterFencingToken == current.WriterFencingToken
           && string.Equals(
               expected.ExecutionId,
               current.ExecutionId,
               StringComparison.Ordinal)
           && string.Equals(
               expected.WorkId,
               current.WorkId,
               StringComparison.Ordinal)
           && string.Equals(
               expected.ResultId,
               current.ResultId,
               StringComparison.Ordinal)
           && string.Equals(
               expected.InvocationDigest,
               current.InvocationDigest,
               StringComparison.Ordinal)
           && string.Equals(
               expected.WorkIdentityDigest,
               current.WorkIdentityDigest,
               StringComparison.Ordinal)
           && string.Equals(
               expected.PlanDigest,
               current.PlanDigest,
               StringComparison.Ordinal)
           && expected.AllowedOperations.SetEquals(current.AllowedOperations)
           && ExecutionNativeWorkflowCapabilityAuthority.SameIdentity(
               expected.Identity,
               current.Identity)
           && string.Equals(
               expected.TargetOperatingSystem,
               current.TargetOperatingSystem,
               StringComparison.Ordinal);
}

/// <summary>
/// Positional record that ties a capacity mode and limit to one account, work, attempt, target and
/// resource reference. Record value equality compares all nine members.
/// </summary>
internal sealed record ExecutionNativeResourceCapacityResolution(
    string AccountId,
    string WorkId,
    string AttemptId,
    string TargetId,
    string ResourceReferenceId,
    string ResourceKey,
    string IdentityDigest,
    ExecutionResourceCapacityMode Mode,
    int Capacity);

/// <summary>
/// Positional record of a terminated owned process. It carries the claim, admission lease and
/// reservation digest, the grant and its generations, the terminal state and finish time, and
/// payload, invocation and plan digests, so a termination can be tied to the grant it ran under.
/// </summary>
internal sealed record ExecutionNativeOwnedProcessTerminationEvidence(
    DurableNativeExecutionIdentity Identity,
    string ClaimId,
    string AdmissionLeaseId,
    string AdmissionReservationDigest,
    string GrantId,
    string CurrentGrantGeneration,
    string MachineBindingGeneration,
    string TerminalState,
    long FinishedAt,
    string PayloadHash,
    string InvocationDigest,
    string CanonicalWorkPlanDigest);
