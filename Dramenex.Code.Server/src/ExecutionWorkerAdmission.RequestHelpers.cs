/*
 * Validates and canonicalizes worker admission requests, rebuilds a request from a lease, and
 * derives hashed keys for worker slots and occupancy rows. It also clears occupancy holders,
 * compares worker requirements and classifies database conflicts. NormalizeRequest merges repeated
 * demands into per-reference totals sorted by ordinal key. RequestFromLease rebuilds demands from
 * a lease's reservations in that same sorted shape, with one unit per reservation. The key helpers
 * hash NUL-joined text with SHA-256, so equal inputs always give the same key.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dramenex.Code.Server;

internal sealed partial class ExecutionWorkerAdmission
{
    public static readonly TimeSpan DefaultSnapshotFreshness = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan DefaultLeaseDuration = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Demands that repeat a reference are summed, then emitted in ordinal key order. For example,
    /// (b,2),(a,1),(b,3) becomes (a,1),(b,5), with six units in total.
    /// </summary>
    private static ExecutionWorkerAdmissionRequest NormalizeRequest(ExecutionWorkerAdmissionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequireId(request.AccountId, nameof(request.AccountId));
        RequireId(request.WorkId, nameof(request.WorkId));
        RequireId(request.AttemptId, nameof(request.AttemptId));
        RequireId(request.TargetId, nameof(request.TargetId));
        Dictionary<string, int> totals = new(StringComparer.Ordinal);
        int totalUnits = 0;
        // A null Resources list is treated as empty, so the request comes back with an empty
        // array.
        foreach (ExecutionWorkerResourceDemand demand in request.Resources ?? [])
        {
            if (demand is null)
            {
                throw new ArgumentException(
                    "Resource demands cannot contain null entries.",
                    nameof(request));
            }
            RequireId(demand.ResourceReferenceId, nameof(demand.ResourceReferenceId));
            if (demand.Units <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(request),
                    "Resource units must be positive.");
            }
            // GetValueOrDefault gives 0 the first time a reference is seen.
            int previouslyTotal = totals.GetValueOrDefault(demand.ResourceReferenceId);
            // Only a reference not yet in totals counts against the reference limit. The unit
            // check subtracts rather than adds, so the running total cannot overflow int before it
            // is compared.
            if ((!totals.ContainsKey(demand.ResourceReferenceId)
                    && totals.Count
                        >= MaximumResourceReferencesPerAdmission)
                || demand.Units > MaximumUnitsPerAdmission - totalUnits)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(request),
                    "Admission exceeds the resource reference/unit bound.");
            }
            totals[demand.ResourceReferenceId] = previouslyTotal + demand.Units;
            totalUnits += demand.Units;
        }
        return request with
        {
            Resources = totals
                .OrderBy(item => item.Key, StringComparer.Ordinal)
                .Select(item => new ExecutionWorkerResourceDemand(
                    item.Key,
                    item.Value))
                .ToArray()
        };
    }

    private static void RequireId(string value, string name)
    {
        // Ids must be non-blank and at most 200 characters long.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 200)
        {
            throw new ArgumentException(
                "A bounded, non-empty identity is required.",
                name);
        }
    }

    /// <summary>
    /// Each reservation counts as one unit, and reservations with no reference id are dropped. For
    /// example, three reservations on r1 become the single demand (r1,3).
    /// </summary>
    private static ExecutionWorkerAdmissionRequest RequestFromLease(
        ExecutionWorkerAdmissionLease lease)
    {
        return new ExecutionWorkerAdmissionRequest(
            lease.AccountId,
            lease.WorkId,
            lease.AttemptId,
            lease.TargetId,
            lease.Reservations
                .Where(reservation => reservation.ResourceReferenceId is not null)
                .GroupBy(
                    reservation => reservation.ResourceReferenceId!,
                    StringComparer.Ordinal)
                .OrderBy(group => group.Key, StringComparer.Ordinal)
                .Select(group => new ExecutionWorkerResourceDemand(
                    group.Key,
                    group.Count()))
                .ToArray());
    }

    internal static string WorkerResourceKey(string accountId, string targetId)
    {
        // The NUL separator keeps ("ab","c") and ("a","bc") from hashing the same.
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(
            $"{accountId}\0{targetId}");
        // The key is the prefix followed by 64 lowercase hex characters of the SHA-256 digest.
        return "worker-slot:"
            + Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(bytes))
                .ToLowerInvariant();
    }

    /// <summary>
    /// Each unit index of a resource key maps to its own fixed id, so the same unit always names
    /// the same occupancy row.
    /// </summary>
    private static string OccupancyId(string resourceKey, int unitIndex)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(
            $"{resourceKey}\0{unitIndex}");
        return "ocp_" + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(bytes))
            .ToLowerInvariant();
    }
    private sealed record OccupancyDemand(
        string ResourceKey,
        string ResourceKind,
        string CapacityMode,
        string? ResourceReferenceId,
        string? IdentityDigest,
        int Capacity,
        int Units);
    /// <summary>
    /// All holder fields are nulled, but ReleasedAt is stamped, so a cleared row still records when
    /// it was freed.
    /// </summary>
    private static void ClearHolder(
        Dramenex.Cell.Db.Entities.CellExecutionResourceOccupancy row,
        long releasedAt)
    {
        row.HolderLeaseId = null;
        row.HolderAccountId = null;
        row.HolderWorkId = null;
        row.HolderAttemptId = null;
        row.HolderTargetId = null;
        row.AcquiredAt = null;
        row.ExpiresAt = null;
        row.ReleasedAt = releasedAt;
    }
    /// <summary>
    /// Any value other than the two named modes throws.
    /// </summary>
    private static string CapacityModeName(ExecutionResourceCapacityMode mode)
        => mode switch
        {
            ExecutionResourceCapacityMode.Exclusive => "exclusive",
            ExecutionResourceCapacityMode.Counting => "counting",
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
    private static bool IsContendedSlotConflict(
    Microsoft.EntityFrameworkCore.DbUpdateException exception)
    {
        // GetBaseException unwraps to the innermost exception, where the provider error sits.
        Exception root = exception.GetBaseException();
        // SQLite codes 5, 6 and 19 are busy, locked and constraint. PostgreSQL states 23505, 40001
        // and 40P01 are unique violation, serialization failure and deadlock.
        if (root is Microsoft.Data.Sqlite.SqliteException sqlite
            && sqlite.SqliteErrorCode is 5 or 6 or 19)
            return true;
        return root is Npgsql.PostgresException postgres
            && postgres.SqlState is "23505" or "40001" or "40P01";
    }
    /// <summary>
    /// A blank requirement matches any actual value. Otherwise both values are trimmed and compared
    /// without case.
    /// </summary>
    private static bool MatchesRequirement(string? required, string actual)
        => string.IsNullOrWhiteSpace(required)
            || string.Equals(
                required.Trim(),
                actual.Trim(),
                StringComparison.OrdinalIgnoreCase);
    private static bool WorkRequirementsMatch(
        ExecutionWorkerWorkRequirements resolved,
        ExecutionWorkerWorkRequirements expected)
    {
        // The toolchain digest must match exactly, including case. Capabilities are compared as
        // sorted sequences, so order is ignored but duplicates count: ["b","a"] matches ["a","b"],
        // but ["a","a"] does not match ["a"].
        return resolved is not null
            && expected is not null
            && resolved.Capabilities is not null
            && expected.Capabilities is not null
            && SameOptionalRequirement(
                resolved.OperatingSystem,
                expected.OperatingSystem)
            && SameOptionalRequirement(resolved.Architecture, expected.Architecture)
            && string.Equals(
                resolved.ToolchainDigest,
                expected.ToolchainDigest,
                StringComparison.Ordinal)
            && resolved.Capabilities
                .OrderBy(value => value, StringComparer.Ordinal)
                .SequenceEqual(
                    expected.Capabilities
                        .OrderBy(value => value, StringComparer.Ordinal),
                    StringComparer.Ordinal);
    }
    /// <summary>
    /// Blank or whitespace values become null, so null and "  " match each other. Non-blank values
    /// are trimmed and compared without case.
    /// </summary>
    private static bool SameOptionalRequirement(string? left, string? right)
        => string.Equals(
            string.IsNullOrWhiteSpace(left) ? null : left.Trim(),
            string.IsNullOrWhiteSpace(right) ? null : right.Trim(),
            StringComparison.OrdinalIgnoreCase);
}
