using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Issues, consumes and audits the Task 7 "local approval" for a global
/// user MCP proposal.
///
/// Approval is an authority decision, so it never rides the browser's
/// existing account session (Framework 0.2.4 §4.3, Security R). The
/// ticket is bound to this exact host install, so an XSS that obtains the
/// session and keyboard synthesis cannot reach that host (Client 0.2.1 §5.3).
///
/// <para>This service never holds a raw bearer and never writes the config
/// document: it mints/burns tickets and appends audit rows. The caller
/// invokes the reference-counted resource writer between
/// <see cref="IssueAsync"/> and <see cref="ConsumeAsync"/>
/// (Resources 0.1.27 §8.1).</para>
/// </summary>
internal sealed class McpApprovalService
{
    private readonly IDbContextFactory<CellDbContext> _db;
    private readonly string _homeDir;
    private readonly TimeProvider _clock;

    /// <summary>Placeholder ticket for refusals that precede ticket use,
    /// so the audit column stays NOT NULL.</summary>
    public const string NoTicket = "mat_none";

    public McpApprovalService(
        IDbContextFactory<CellDbContext> contextFactory,
        string homeDir,
        TimeProvider? clock = null)
    {
        _db = contextFactory;
        _homeDir = homeDir;
        // Tests may inject a clock; otherwise the system clock is used.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// All ticket times are Unix milliseconds. ConsumeAsync takes its now from the caller instead.
    /// </summary>
    private long Now => _clock.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// Phase one of approval: mints a one-use ticket bound to this install
    /// once the admin tool's signed grant verifies, and returns that ticket
    /// (Framework 0.2.4 §4.3, Accounts 0.1.17 §3.4).
    /// </summary>
    public async Task<McpApprovalOutcome> IssueAsync(
        AuthorizedAccountContext actor,
        McpApprovalIssueRequest request,
        CancellationToken cancellationToken = default)
    {
        string? proposalDigest = request.ProposalDigest;
        // A null digest is tested as an empty string, which cannot match, so it is refused rather
        // than throwing.
        if (!DigestPattern.IsMatch(proposalDigest ?? string.Empty))
            return await RefuseAsync(actor, "proposal_digest_invalid", proposalDigest, cancellationToken).ConfigureAwait(false);

        // Read the identity now so an uninitialised host fails before it
        // mints anything that can never be honoured.
        string network = await HostInstanceIdentity.GetOrCreateAsync(_homeDir, cancellationToken).ConfigureAwait(false);

        // The grant must carry a well-formed nonce, proof and expiry, live no longer than a proof
        // may, and verify under this host's local approval key for this actor and install.
        if (request.ExpiresAt is not long expiresAt
            || !NoncePattern.IsMatch(request.Nonce ?? string.Empty)
            || !ProofPattern.IsMatch(request.Proof ?? string.Empty))
            return await RefuseAsync(actor, "approval_request_invalid", proposalDigest, cancellationToken).ConfigureAwait(false);
        if (expiresAt <= Now)
            return await RefuseAsync(actor, "approval_expired", proposalDigest, cancellationToken).ConfigureAwait(false);
        if (expiresAt > Now + (long)LocalApprovalProof.MaxLifetime.TotalMilliseconds)
            return await RefuseAsync(actor, "approval_lifetime_invalid", proposalDigest, cancellationToken).ConfigureAwait(false);
        LocalApprovalKey? key = LocalApprovalKey.TryLoad(_homeDir);
        if (key is null)
            return await RefuseAsync(actor, "local_approval_unavailable", proposalDigest, cancellationToken).ConfigureAwait(false);
        if (!LocalApprovalProof.Verify(key, actor.AccountId, actor.PrincipalId, actor.ApplicationId, network,
                proposalDigest!, expiresAt, request.Nonce!, request.Proof!))
            return await RefuseAsync(actor, "local_approval_invalid", proposalDigest, cancellationToken).ConfigureAwait(false);

        CellUserMcpApprovalTicket ticket = new()
        {
            Id = "mat_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            AccountId = actor.AccountId,
            ApplicationId = actor.ApplicationId,
            PrincipalId = actor.PrincipalId,
            HostInstanceId = network,
            ProposalDigest = proposalDigest!,
            ProofNonce = request.Nonce!,
            IssuedAt = Now,
            ExpiresAt = expiresAt,
        };

        await using CellDbContext context = await _db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // The wallet writer and this ticket must agree on which install
        // they are stamping (Accounts 0.1.17 §3.3).
        string signingNetwork = await HostInstanceIdentity.GetOrCreateAsync(_homeDir, cancellationToken).ConfigureAwait(false);

        // A proof's nonce can mint one ticket only; the unique nonce index backs this check up.
        if (await context.UserMcpApprovalTickets.AnyAsync(row => row.ProofNonce == ticket.ProofNonce, cancellationToken).ConfigureAwait(false))
            return await RefuseAsync(actor, "approval_replayed", proposalDigest, cancellationToken).ConfigureAwait(false);

        if (context.Database.IsRelational())
        {
            // BEGIN IMMEDIATE takes the write lock before the insert, so the host identity read
            // just above and the stored row cannot be split by another writer. The statements share
            // one open connection, and the save runs inside this transaction instead of its own.
            await context.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            context.Database.AutoTransactionBehavior = AutoTransactionBehavior.Never;
            await context.Database.ExecuteSqlRawAsync(
                "BEGIN IMMEDIATE",
                Array.Empty<object>(),
                cancellationToken).ConfigureAwait(false);
            try
            {
                ticket.HostInstanceId = signingNetwork;
                context.UserMcpApprovalTickets.Add(ticket);
                await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                await context.Database.ExecuteSqlRawAsync(
                    "COMMIT",
                    Array.Empty<object>(),
                    cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A failed rollback is swallowed so the original exception reaches the caller.
                try
                {
                    await context.Database.ExecuteSqlRawAsync(
                        "ROLLBACK",
                        Array.Empty<object>(),
                        cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // The original failure is the one callers need.
                }

                throw;
            }
        }
        else
        {
            // Providers that are not relational cannot run the raw statements, so the same
            // stamping and save run without the explicit transaction.
            ticket.HostInstanceId = signingNetwork;
            context.UserMcpApprovalTickets.Add(ticket);
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        return McpApprovalOutcome.Issued(new McpApprovalTicketView(ticket.Id, ticket.ProposalDigest, ticket.ExpiresAt));
    }

    /// <summary>
    /// Phase two of approval: checks the ticket against this host install
    /// and the proposal, and burns it compare-and-swap so at most one racing
    /// apply wins its change (Resources 0.1.27 §8.1.2). Runs inside the
    /// caller's wallet transaction, before the projection writes, so a failed
    /// apply leaves the ticket unconsumed and nothing else moved.
    ///
    /// <para>Returns null on success, or the closed error code of the
    /// refusal.</para>
    /// </summary>
    internal async Task<string?> ConsumeAsync(
        CellDbContext context,
        AuthorizedAccountContext actor,
        string? ticketId,
        string? proposalDigest,
        string serverId,
        long now,
        CancellationToken cancellationToken)
    {
        // A missing ticket gets its own code so the renderer can prompt for approval instead of
        // reporting an error.
        if (string.IsNullOrWhiteSpace(ticketId))
            return "local_approval_required";
        // A malformed id is refused before any database work is done.
        if (!TicketPattern.IsMatch(ticketId))
            return "approval_invalid";

        // Reading the identity here means a ticket can only be burned on the install whose
        // identity it was stamped with.
        string network = await HostInstanceIdentity.GetOrCreateAsync(_homeDir, cancellationToken).ConfigureAwait(false);

        DbSet<CellUserMcpApprovalTicket> tickets = context.UserMcpApprovalTickets;

        // Atomic consume (Resources 0.1.27 §8.1.2). The bound columns pin
        // account, user principal, client application, host installation AND
        // the proposal digest (Accounts 0.1.17 §3.4) — one install's code or
        // desktop client cannot burn another account's ticket.
        int burned = await tickets
            .Where(row =>
                row.Id == ticketId
                && row.AccountId == actor.AccountId
                && row.PrincipalId == actor.PrincipalId
                && row.ApplicationId == actor.ApplicationId
                && row.HostInstanceId == network
                && row.ProposalDigest == proposalDigest
                && row.ConsumedAt == null
                && row.IssuedAt <= now
                && row.ExpiresAt > now)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(row => row.ConsumedAt, now)
                .SetProperty(row => row.ConsumedServerId, serverId), cancellationToken).ConfigureAwait(false);

        // ExecuteUpdateAsync returns the number of rows changed. Only a still-unconsumed row
        // matches the filter, so of several racing applies only the first to update sees 1; the
        // rest see 0 and fall through to diagnosis.
        if (burned == 1) return null;

        // Diagnosed after the fact so the refusal tells the renderer whether
        // to re-prompt or give up (Accounts 0.1.17 §3.4, Cell 0.1.30 §8.1.2).
        CellUserMcpApprovalTicket? existing = await context.UserMcpApprovalTickets
            .AsNoTracking()
            .SingleOrDefaultAsync(row =>
                row.Id == ticketId && row.AccountId == actor.AccountId, cancellationToken).ConfigureAwait(false);
        // The lookup is filtered by account, so a ticket belonging to another account reads as
        // invalid, the same as one that does not exist.
        if (existing is null) return "approval_invalid";
        // Order matters: used is reported before expired, so a burned ticket never invites a
        // re-prompt as if it had merely timed out.
        if (existing.ConsumedAt is not null) return "approval_used";
        if (existing.ExpiresAt <= now) return "approval_expired";
        // Covers a live ticket whose principal, application, host install or digest differs, or
        // whose IssuedAt lies after the caller's now.
        return "approval_mismatch";
    }

    /// <summary>
    /// Appends one audit row in its own transaction (Resources 0.1.27
    /// §8.3). Account-scoped and keyed only by non-secret identifiers plus
    /// the proposal digest: no token, nonce, proof, config value or
    /// absolute path ever reaches the ledger.
    /// </summary>
    internal async Task RecordAsync(
        AuthorizedAccountContext actor,
        string action,
        string serverId,
        string serverName,
        string? digest,
        string? detail,
        CancellationToken cancellationToken)
    {
        await using CellDbContext context = await _db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Uses a separate context and save, so the row commits even if the caller's own
        // transaction later rolls back.
        context.UserMcpServerAudit.Add(Audit(actor, action, serverId, serverName, digest, detail, Now));
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<McpApprovalOutcome> RefuseAsync(
        AuthorizedAccountContext actor, string code, string? digest, CancellationToken cancellationToken)
    {
        // The digest is logged only when it is well formed, so arbitrary caller input never
        // reaches the audit ledger.
        string? safeDigest = digest is not null && DigestPattern.IsMatch(digest) ? digest : null;
        await RecordAsync(actor, "approval-refused", NoTicket, "-", safeDigest, code, cancellationToken).ConfigureAwait(false);
        return McpApprovalOutcome.Refused(code, null);
    }

    /// <summary>Builds one bounded audit row; callers add it to their own
    /// context so it commits atomically with the state it describes.</summary>
    internal static CellUserMcpServerAudit Audit(
        AuthorizedAccountContext actor, string action, string serverId,
        string serverName, string? digest, string? detail, long at) => new()
        {
            Id = "mca_" + Guid.NewGuid().ToString("N"),
            AccountId = actor.AccountId,
            ServerId = serverId,
            ServerName = serverName.Length == 0 ? "-"
                : serverName.Length > 100 ? serverName[..100] : serverName,
            Action = action,
            ActorPrincipalId = actor.PrincipalId,
            ProposalDigest = digest,
            Detail = detail is not null && detail.Length > 1000 ? detail[..1000] : detail,
            At = at,
        };

    /// <summary>
    /// Only lowercase hex is accepted. For example, "sha256:" followed by 64 uppercase hex digits
    /// is refused.
    /// </summary>
    private static readonly Regex DigestPattern = new("^sha256:[0-9a-f]{64}$", RegexOptions.Compiled);
    private static readonly Regex NoncePattern = new("^[A-Za-z0-9_-]{16,128}$", RegexOptions.Compiled);
    private static readonly Regex ProofPattern = new("^[0-9a-f]{64}$", RegexOptions.Compiled);
    /// <summary>
    /// NoTicket ("mat_none") can never match this pattern, so the audit placeholder can never be
    /// presented and consumed as a real ticket.
    /// </summary>
    private static readonly Regex TicketPattern = new("^mat_[0-9a-f]{32}$", RegexOptions.Compiled);
}
