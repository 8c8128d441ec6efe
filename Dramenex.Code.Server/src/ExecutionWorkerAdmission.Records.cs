/*
 * Immutable records passed around execution-worker admission: who holds a resource unit, the
 * outcome of a lease renewal, and the fields of an extension account grant to write.
 */
using System.Collections.Concurrent;

namespace Dramenex.Code.Server;

internal sealed record ExecutionResourceHolder(
    string ResourceReferenceId,
    int UnitIndex,
    bool IsHeldByViewer,
    bool IsAccountRedacted,
    string? HolderAccountId,
    string? WorkId,
    string? AttemptId,
    string? TargetId,
    DateTimeOffset? ExpiresAt,
    bool IsExpired);

internal sealed record ExecutionWorkerLeaseRenewalResult(
    ExecutionWorkerAdmissionLease? Lease,
    ExecutionWorkerAdmissionQueueReason? QueueReason)
{
    /// <summary>
    /// Success is exactly a non-null lease; Denied sets only the queue reason, Granted sets only
    /// the lease.
    /// </summary>
    public bool Renewed => Lease is not null;

    public static ExecutionWorkerLeaseRenewalResult Denied(
        ExecutionWorkerAdmissionQueueReason reason)
        => new(null, reason);

    public static ExecutionWorkerLeaseRenewalResult Granted(
        ExecutionWorkerAdmissionLease lease)
        => new(lease, null);
}

/// <summary>
/// By default, a grant is a non-temporary events.subscribe for the handler component and export,
/// with no expiry.
/// </summary>
internal sealed record ExtensionAccountGrantWrite(
    string AccountId,
    string PackageId,
    string PackageDigest,
    string EventType,
    string ContributionId = "",
    string ComponentId = "handler",
    string ExportIdentity = "handler",
    IReadOnlyList<int>? SchemaVersions = null,
    string Capability = "events.subscribe",
    bool Temporary = false,
    long? ExpiresAt = null,
    string? PublisherPackageId = null,
    IReadOnlyList<string>? PublisherKinds = null,
    string? ApplicationId = null);
