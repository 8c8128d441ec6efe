/*
 * Stores and reads back the latest worker report for a host or sandbox execution environment owned
 * by a machine principal. ReportAsync validates and serializes the report. It then checks the
 * machine membership and the environment inside one serializable transaction and overwrites the
 * stored JSON and receipt time. GetCurrentAsync loads that row only while the machine principal is
 * unrevoked, validates the stored JSON again, and builds a capability snapshot whose connectivity
 * depends on how recent the receipt time is. On the read side, blank input, a missing row or
 * malformed stored data yields null.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed class ExecutionEnvironmentWorkerReportStore(
    IDbContextFactory<CellDbContext> contextFactory)
{
    /// <summary>
    /// The cap counts UTF-8 bytes of the serialized JSON, not characters: 16 * 1024 = 16384 bytes.
    /// </summary>
    private const int MaximumSerializedReportBytes = 16 * 1_024;
    /// <summary>
    /// ReportAsync writes with these options and GetCurrentAsync reads with them, so property
    /// naming matches on both sides.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns the receipt time in Unix milliseconds, the same value written to the row.
    /// </summary>
    public async Task<long> ReportAsync(
        string accountId,
        string principalId,
        string machineId,
        string targetId,
        ExecutionWorkerReport report,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(principalId);
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetId);
        var validatedReport = ExecutionWorkerReport.RequireValid(report);
        var serialized = JsonSerializer.Serialize(validatedReport, JsonOptions);
        // Multi-byte characters count fully, so a 10000-character string of two-byte characters
        // (20000 bytes) is rejected.
        if (Encoding.UTF8.GetByteCount(serialized) >
            MaximumSerializedReportBytes)
        {
            throw new ArgumentException(
                "worker_report_too_large",
                nameof(report));
        }

        await using var context = await contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // Both existence checks and the update run under serializable isolation, so they see one
        // consistent state of the data.
        await using var transaction = await context.Database
            .BeginTransactionAsync(
                IsolationLevel.Serializable,
                cancellationToken)
            .ConfigureAwait(false);
        // The membership must match account, machine and principal, and the principal must be a
        // machine with no revocation time. A revoked machine gets the same error as a missing one.
        if (!await context.MachineMemberships
                .AsNoTracking()
                .AnyAsync(
                    machine =>
                        machine.AccountId == accountId &&
                        machine.Id == machineId &&
                        machine.PrincipalId == principalId &&
                        machine.PrincipalKind == "machine" &&
                        machine.Principal != null &&
                        machine.Principal.Kind == "machine" &&
                        machine.Principal.RevokedAt == null,
                    cancellationToken)
                .ConfigureAwait(false))
        {
            throw new InvalidOperationException(
                "execution_environment_not_found");
        }

        // The environment must belong to this machine and be of kind host or sandbox. It fails
        // with the same error code as the membership check.
        if (!await context.ExecutionEnvironments
                .AsNoTracking()
                .AnyAsync(
                    environment =>
                        environment.AccountId == accountId &&
                        environment.Id == targetId &&
                        environment.MachineId == machineId &&
                        (environment.Kind == "host" ||
                         environment.Kind == "sandbox"),
                    cancellationToken)
                .ConfigureAwait(false))
        {
            throw new InvalidOperationException(
                "execution_environment_not_found");
        }

        var receivedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // ExecuteUpdateAsync writes in the database without loading the entity. Its filter repeats
        // the environment check above.
        var updated = await context.ExecutionEnvironments
            .Where(environment =>
                environment.AccountId == accountId &&
                environment.Id == targetId &&
                environment.MachineId == machineId &&
                (environment.Kind == "host" ||
                 environment.Kind == "sandbox"))
            .ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(
                        environment => environment.WorkerReportJson,
                        serialized)
                    .SetProperty(
                        environment => environment.WorkerReportReceivedAt,
                        receivedAt),
                cancellationToken)
            .ConfigureAwait(false);
        // Any count other than one, such as zero, throws before CommitAsync, so the transaction is
        // disposed without committing.
        if (updated != 1)
        {
            throw new InvalidOperationException(
                "execution_environment_not_found");
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return receivedAt;
    }

    public async Task<ExecutionWorkerCapabilitySnapshot?> GetCurrentAsync(
        string accountId,
        string machineId,
        string targetId,
        CancellationToken cancellationToken)
    {
        // Blank identifiers return null here rather than throwing as ReportAsync does.
        if (string.IsNullOrWhiteSpace(accountId) ||
            string.IsNullOrWhiteSpace(machineId) ||
            string.IsNullOrWhiteSpace(targetId))
        {
            return null;
        }

        await using var context = await contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // The revocation check reaches the principal through Machine. SingleOrDefaultAsync throws
        // rather than returns null if more than one row matches.
        var environment = await context.ExecutionEnvironments
            .AsNoTracking()
            .Where(environment =>
                environment.AccountId == accountId &&
                environment.Id == targetId &&
                environment.MachineId == machineId &&
                (environment.Kind == "host" ||
                 environment.Kind == "sandbox") &&
                environment.Machine != null &&
                environment.Machine.PrincipalKind == "machine" &&
                environment.Machine.PrincipalId ==
                    environment.Machine.Principal!.Id &&
                environment.Machine.Principal.Kind == "machine" &&
                environment.Machine.Principal.RevokedAt == null)
            .Select(environment => new
            {
                environment.Id,
                environment.WorkerReportJson,
                environment.WorkerReportReceivedAt
            })
            .SingleOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        // The pattern is not > 0 covers a missing row, a null timestamp, and a zero or negative
        // timestamp.
        if (environment?.WorkerReportReceivedAt is not > 0 ||
            string.IsNullOrWhiteSpace(environment.WorkerReportJson))
        {
            return null;
        }

        ExecutionWorkerReport report;
        try
        {
            // Stored JSON that no longer parses or passes validation is treated as no report
            // instead of surfacing an error.
            report = ExecutionWorkerReport.RequireValid(
                JsonSerializer.Deserialize<ExecutionWorkerReport>(
                    environment.WorkerReportJson,
                    JsonOptions));
        }
        catch (JsonException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }

        DateTimeOffset receivedAt;
        try
        {
            // A stored value outside the range DateTimeOffset can represent throws, and this is
            // also treated as no report.
            receivedAt = DateTimeOffset.FromUnixTimeMilliseconds(
                environment.WorkerReportReceivedAt.Value);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }

        var now = DateTimeOffset.UtcNow;
        var age = now - receivedAt;
        // A receipt time in the future counts as not current. If the freshness window were 30
        // seconds, a report 45 seconds old would be NotConnected.
        var isCurrent = receivedAt <= now &&
            age <= ExecutionWorkerAdmission.DefaultSnapshotFreshness;
        // Matching is exact and case-sensitive, so "Healthy" or any unrecognized status maps to
        // Unknown.
        var health = report.HealthStatus switch
        {
            "healthy" =>
                ExecutionWorkerHealth.Healthy,
            "degraded" =>
                ExecutionWorkerHealth.Degraded,
            "unhealthy" =>
                ExecutionWorkerHealth.Unhealthy,
            _ => ExecutionWorkerHealth.Unknown
        };
        var snapshot = new ExecutionWorkerCapabilitySnapshot(
            environment.Id,
            receivedAt,
            report.OperatingSystem,
            report.Architecture,
            report.ToolchainDigest,
            new HashSet<string>(report.Capabilities, StringComparer.Ordinal),
            report.Enabled,
            report.Draining,
            isCurrent
                ? ExecutionWorkerConnectivity.Connected
                : ExecutionWorkerConnectivity.NotConnected,
            health,
            report.WorkerSlotCapacity);
        // Null isolation capabilities become an empty list. Each element is copied with an empty
        // with expression, so the read-only snapshot does not hand out the report's own instances.
        return snapshot with { IsolationCapabilities = Array.AsReadOnly((
            report.IsolationCapabilities ?? [])
            .Select(capability => capability with { })
            .ToArray()) };
    }
}
