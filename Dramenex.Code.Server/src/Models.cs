/*
 * Holds the records exchanged between the admission flow for execution workers and an admission
 * authority: the evidence resolved for a request, a lease carrying its reserved resource units,
 * and result records that hold either a lease or a queue reason. The authority interface resolves
 * evidence for a request and judges whether a lease may be released. It also judges whether a
 * holder account may be shown to a viewer, and may re-resolve evidence for a retained plan
 * binding.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Claims;
using System.Security.Cryptography;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Extensions.Abstractions;
using Dramenex.Hosting.Abstractions;
using Dramenex.NativeProcessIsolation;
using Microsoft.AspNetCore.DataProtection;
using ModelContextProtocol.Server;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.IO.Enumeration;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http;
using System.Security;
using System.Net.Security;
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using Dramenex.CodeAgent.Runtime;
using Dramenex.CodeAgent.Tools;
using Dramenex.ControlPlane;
using Dramenex.Extensions;
using Dramenex.ExtensionHost;
using Dramenex.ServiceCatalog;
using Dramenex.Roaming;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Npgsql;

namespace Dramenex.Code.Server;

/// <summary>
/// Carries the authority's verdict in Authorized alongside the resolved target, capabilities,
/// requirements and resources; nothing here checks that the fields agree with each other.
/// </summary>
internal sealed record ExecutionWorkerAdmissionEvidence(
    bool Authorized,
    string AccountId,
    string WorkId,
    string AttemptId,
    ExecutionTargetDescriptor Target,
    ExecutionWorkerCapabilitySnapshot Capabilities,
    ExecutionWorkerWorkRequirements Requirements,
    IReadOnlyList<ExecutionWorkerResolvedResource> Resources);

internal interface IExecutionWorkerAdmissionAuthority
{
    Task<ExecutionWorkerAdmissionEvidence> ResolveAsync(
        ExecutionWorkerAdmissionRequest request,
        CancellationToken cancellationToken);

    Task<bool> CanReleaseAsync(
        ExecutionWorkerAdmissionLease lease,
        ExecutionWorkerReleaseDisposition disposition,
        CancellationToken cancellationToken);

    Task<bool> CanDiscloseHolderAccountAsync(
        string viewerAccountId,
        string holderAccountId,
        string resourceReferenceId,
        CancellationToken cancellationToken);

    /// <summary>
    /// The default body returns null, so an implementer that does not override this reports no
    /// retained evidence, and callers must handle the null case.
    /// </summary>
    Task<ExecutionWorkerAdmissionEvidence?> ResolveRetainedAsync(
        ExecutionWorkerAdmissionLease lease,
        ExecutionNativeWorkPlanBinding retainedCandidate,
        CancellationToken cancellationToken)
        => Task.FromResult<ExecutionWorkerAdmissionEvidence?>(null);
}

/// <summary>
/// Marks one reserved unit, by UnitIndex, of the resource named by ResourceKey, with its fence
/// number and the resource reference it was reserved for.
/// </summary>
internal sealed record ExecutionWorkerOccupancyFence(
    string ResourceKey,
    int UnitIndex,
    long Fence,
    string ResourceReferenceId);

/// <summary>
/// Nothing here checks that ExpiresAt is later than AcquiredAt or that Reservations is non-empty.
/// </summary>
internal sealed record ExecutionWorkerAdmissionLease(
    string LeaseId,
    string AccountId,
    string WorkId,
    string AttemptId,
    string TargetId,
    DateTimeOffset AcquiredAt,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<ExecutionWorkerOccupancyFence> Reservations);

internal sealed record ExecutionWorkerAdmissionResult(
    ExecutionWorkerAdmissionLease? Lease,
    ExecutionWorkerAdmissionQueueReason? QueueReason)
{
    /// <summary>
    /// Depends only on Lease, so a record built through the constructor with both a lease and a
    /// queue reason still counts as admitted.
    /// </summary>
    public bool Admitted => Lease is not null;

    /// <summary>
    /// Queued and Accepted set exactly one of Lease and QueueReason, which keeps Admitted
    /// consistent with the presence of a reason.
    /// </summary>
    public static ExecutionWorkerAdmissionResult Queued(ExecutionWorkerAdmissionQueueReason reason)
        => new(null, reason);

    public static ExecutionWorkerAdmissionResult Accepted(ExecutionWorkerAdmissionLease lease)
        => new(lease, null);
}

internal sealed record ExecutionWorkerLeaseUseResult(
    bool Allowed,
    ExecutionWorkerAdmissionQueueReason? QueueReason)
{
    /// <summary>
    /// Denied pairs Allowed false with a reason, while Granted pairs Allowed true with a null
    /// reason.
    /// </summary>
    public static ExecutionWorkerLeaseUseResult Denied(
        ExecutionWorkerAdmissionQueueReason reason)
        => new(false, reason);

    public static ExecutionWorkerLeaseUseResult Granted()
        => new(true, null);
}
