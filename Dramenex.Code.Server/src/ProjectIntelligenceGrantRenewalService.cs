/*
 * Renews a Workbench session's paired read grant and execution grant by pushing both expiries
 * forward together. The execution grant is validated first and its scope is checked against the
 * protected policy. The read grant is then validated against that same scope, and the selected
 * work item is read to confirm this session owns it and that it is still active. Achieved work
 * items get back the current pair untouched. Running or verifying items have both grant rows
 * re-read and conditionally extended inside one transaction, but only when either grant is close
 * to expiring. Grant rows are looked up by the lowercase hex SHA-256 of the token.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Auth;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;

namespace Dramenex.Code.Server;

/// <summary>
/// Each call opens its own database context from the factory, so no tracked entities or
/// transactions are kept between renewals.
/// </summary>
internal sealed class ProjectIntelligenceGrantRenewalService
{
    private Microsoft.EntityFrameworkCore.IDbContextFactory<Dramenex.Cell.Db.CellDbContext> _contextFactory;
    private ProjectIntelligenceReadGrantService _readGrants;
    private ProjectIntelligenceSessionExecutionGrantService _executionGrants;
    private readonly TimeProvider _clock;
    /// <summary>
    /// When no TimeProvider is passed, system time is used; passing one fixes the "now" used for
    /// the expiry checks and for the new expiry.
    /// </summary>
    public ProjectIntelligenceGrantRenewalService(Microsoft.EntityFrameworkCore.IDbContextFactory<Dramenex.Cell.Db.CellDbContext> contextFactory, ProjectIntelligenceReadGrantService readGrants, ProjectIntelligenceSessionExecutionGrantService executionGrants, TimeProvider? clock = null)
    {
        this._contextFactory = contextFactory;
        this._readGrants = readGrants;
        this._executionGrants = executionGrants;
        this._clock = clock ?? TimeProvider.System;
    }
    /// <summary>
    /// Renewal is skipped while both grants have more than this much time left; for example, with
    /// 25 minutes left on each, nothing is written.
    /// </summary>
    private static readonly TimeSpan RenewalMargin = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The new expiry is counted from the current time, not from the old expiry; renewing at 12:05
    /// with 3 minutes left gives 12:35.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Returns renewed true only when both rows were actually updated, and workItemStillRunning
    /// false only for achieved items; every rejection is thrown as
    /// ProjectIntelligenceSessionExecutionGrantException with a machine-readable code.
    /// </summary>
    public async Task<RenewProjectIntelligenceGrantPairResponse> RenewWorkbenchPairAsync(
        DeviceAuthClaims machine,
        string sessionId,
        string readGrantToken,
        string executionGrantToken,
        WorkbenchSessionPolicy policy,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(policy);
        var scope = await _executionGrants
            .ValidateAsync(machine, executionGrantToken, sessionId, cancellationToken)
            .ConfigureAwait(false);
        // An empty or blank WorkItemId on the execution scope is rejected even when the policy
        // matches it, so renewal needs a selected work item.
        if (string.IsNullOrWhiteSpace(scope.WorkItemId)
            || policy.AccountId != scope.AccountId
            || policy.ProjectId != scope.ProjectId
            || policy.WorkspaceId != scope.WorkspaceId
            || policy.SessionId != scope.SessionId
            || policy.WorkItemId != scope.WorkItemId)
        {
            throw new ProjectIntelligenceSessionExecutionGrantException(
                "workbench_session_policy_scope_mismatch",
                "The selected task no longer matches its protected Workbench policy.");
        }
        // The read grant is validated against the workspace taken from the execution scope, which
        // ties it to that scope before the field-by-field comparison below.
        var read = await _readGrants
            .ValidateAsync(machine, readGrantToken, sessionId, scope.WorkspaceId, cancellationToken)
            .ConfigureAwait(false);
        if (read.AccountId != scope.AccountId ||
            read.ProjectId != scope.ProjectId ||
            read.WorkspaceId != scope.WorkspaceId ||
            read.SessionId != scope.SessionId ||
            read.ExecutionEnvironmentId != scope.ExecutionEnvironmentId)
        {
            throw new ProjectIntelligenceSessionExecutionGrantException(
                "grant_pair_scope_mismatch",
                "The read and execution grants do not share the same live session scope.");
        }
        var selected = await _executionGrants
            .ReadSelectedWorkItemAsync(machine, executionGrantToken, sessionId, cancellationToken)
            .ConfigureAwait(false);
        // Ordinal comparison, so the owner session id must match exactly, including case.
        if (!string.Equals(
                selected.OwnerSessionId,
                sessionId,
                StringComparison.Ordinal))
        {
            throw new ProjectIntelligenceSessionExecutionGrantException(
                "session_not_owner",
                "The selected task is no longer owned by this session.");
        }

        // ExecutionStatus takes precedence, and Status is used only when ExecutionStatus is null.
        var executionStatus = selected.ExecutionStatus ?? selected.Status;
        if (executionStatus == "achieved")
        {
            // Terminal status is returned without mutating grant rows.
            var current = await ReadCurrentGrantPairAsync(
                machine.AccountId, sessionId, readGrantToken, executionGrantToken, cancellationToken)
                    .ConfigureAwait(false);
            return ToResponse(current.read, current.execution, false, false);
        }
        // Only "running" and "verifying" go on to renewal; any other status, null included,
        // throws.
        if (executionStatus is not (
            "running" or
            "verifying"))
        {
            throw new ProjectIntelligenceSessionExecutionGrantException(
                "selected_work_item_not_running",
                "The selected task is paused, blocked, cancelled, or otherwise no longer running.");
        }

        await using var context = await _contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // The re-read and both updates share this transaction, so the two new expiries are
        // committed together; an exception before commit leaves it uncommitted when it is
        // disposed.
        await using var transaction = await context.Database
            .BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        // Rows are matched by token hash within the caller's account; SingleOrDefaultAsync throws
        // if more than one row matches.
        var readRow = await context.ProjectIntelligenceReadGrants
            .SingleOrDefaultAsync(row =>
                row.TokenHash == Hash(readGrantToken) &&
                row.AccountId == machine.AccountId,
                cancellationToken)
            .ConfigureAwait(false);
        var executionRow = await context.ProjectIntelligenceSessionExecutionGrants
            .SingleOrDefaultAsync(row =>
                row.TokenHash == Hash(executionGrantToken) &&
                row.AccountId == machine.AccountId,
                cancellationToken)
            .ConfigureAwait(false);
        var now = _clock.GetUtcNow();
        // Rechecks the stored rows directly: neither may be revoked or expired, the read grant
        // must be top-level (no parent and no child sessions), both must belong to this session
        // and share principal, project, workspace and environment, and the execution grant must
        // still point at the policy's work item.
        if (readRow == null
            || executionRow == null
            || readRow.RevokedAt.HasValue
            || executionRow.RevokedAt.HasValue
            || readRow.ExpiresAt <= now
            || executionRow.ExpiresAt <= now
            || readRow.ParentGrantId != null
            || readRow.AllowsChildSessions
            || readRow.SessionId != sessionId
            || executionRow.SessionId != sessionId
            || readRow.ClientPrincipalId != executionRow.ClientPrincipalId
            || readRow.ProjectId != executionRow.ProjectId
            || readRow.WorkspaceId != executionRow.WorkspaceId
            || readRow.ExecutionEnvironmentId != executionRow.ExecutionEnvironmentId
            || executionRow.WorkItemId != policy.WorkItemId)
        {
            throw new ProjectIntelligenceSessionExecutionGrantException(
                "grant_pair_changed",
                "The original Workbench grant pair is no longer valid for renewal.");
        }
        // Both grants must be outside the margin to skip renewal; if either is inside it, both are
        // extended. Example: read has 20 minutes left and execution has 5, so both move to now
        // plus 30 minutes.
        if (readRow.ExpiresAt - now > RenewalMargin &&
            executionRow.ExpiresAt - now > RenewalMargin)
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return ToResponse(readRow, executionRow, false, true);
        }
        var nextExpiry = now + Lifetime;
        // The update repeats the token hash, not-revoked and not-expired filters, so a row revoked
        // or expired since it was read matches zero rows and is left unchanged.
        var readUpdated = await context.ProjectIntelligenceReadGrants
            .Where(row =>
                row.Id == readRow.Id &&
                row.TokenHash == readRow.TokenHash &&
                row.RevokedAt == null &&
                row.ExpiresAt > now)
            .ExecuteUpdateAsync(
                setters => setters.SetProperty(row => row.ExpiresAt, nextExpiry),
                cancellationToken)
            .ConfigureAwait(false);
        var executionUpdated = await context.ProjectIntelligenceSessionExecutionGrants
            .Where(row =>
                row.Id == executionRow.Id &&
                row.TokenHash == executionRow.TokenHash &&
                row.RevokedAt == null &&
                row.ExpiresAt > now)
            .ExecuteUpdateAsync(
                setters => setters.SetProperty(row => row.ExpiresAt, nextExpiry),
                cancellationToken)
            .ConfigureAwait(false);
        // A count other than 1 for either table throws before commit, so neither new expiry is
        // persisted.
        if (readUpdated != 1 || executionUpdated != 1)
            throw new ProjectIntelligenceSessionExecutionGrantException(
                "grant_pair_changed",
                "The original Workbench grant pair changed during renewal.");
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteUpdateAsync writes straight to the database without touching these loaded
        // entities, so their ExpiresAt is set here for the response.
        readRow.ExpiresAt = nextExpiry;
        executionRow.ExpiresAt = nextExpiry;
        return ToResponse(readRow, executionRow, true, true);
    }

    /// <summary>
    /// Used only on the achieved path; reads without tracking, also filters by session id, and
    /// repeats the revocation and pairing checks. It does not compare ExpiresAt with the clock.
    /// </summary>
    private async Task<(CellProjectIntelligenceReadGrant read, CellProjectIntelligenceSessionExecutionGrant execution)>
        ReadCurrentGrantPairAsync(
            string accountId,
            string sessionId,
            string readGrantToken,
            string executionGrantToken,
            CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var read = await context.ProjectIntelligenceReadGrants.AsNoTracking()
                .SingleOrDefaultAsync(row => row.TokenHash == Hash(readGrantToken) && row.AccountId == accountId && row.SessionId == sessionId, cancellationToken)
                .ConfigureAwait(false)
            ?? throw new ProjectIntelligenceSessionExecutionGrantException("grant_pair_changed", "The original read grant is unavailable.");
        var execution = await context.ProjectIntelligenceSessionExecutionGrants.AsNoTracking()
                .SingleOrDefaultAsync(row => row.TokenHash == Hash(executionGrantToken) && row.AccountId == accountId && row.SessionId == sessionId, cancellationToken)
                .ConfigureAwait(false)
            ?? throw new ProjectIntelligenceSessionExecutionGrantException("grant_pair_changed", "The original execution grant is unavailable.");
        if (read.RevokedAt.HasValue || execution.RevokedAt.HasValue || read.ParentGrantId != null || read.AllowsChildSessions ||
            read.ClientPrincipalId != execution.ClientPrincipalId || read.ProjectId != execution.ProjectId || read.WorkspaceId != execution.WorkspaceId || read.ExecutionEnvironmentId != execution.ExecutionEnvironmentId)
            throw new ProjectIntelligenceSessionExecutionGrantException("grant_pair_changed", "The original Workbench grant pair changed.");
        return (read, execution);
    }

    /// <summary>
    /// Expiries are sent as Unix epoch milliseconds.
    /// </summary>
    private static RenewProjectIntelligenceGrantPairResponse ToResponse(
        CellProjectIntelligenceReadGrant read,
        CellProjectIntelligenceSessionExecutionGrant execution,
        bool renewed,
        bool workItemStillRunning)
        => new(read.Id, read.ExpiresAt.ToUnixTimeMilliseconds(), execution.Id, execution.ExpiresAt.ToUnixTimeMilliseconds(), renewed, workItemStillRunning);

    /// <summary>
    /// UTF-8 bytes hashed with SHA-256 and written as 64 hex characters, lowercased because
    /// Convert.ToHexString returns uppercase; stored TokenHash values must use this same form to
    /// match.
    /// </summary>
    private static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
}
