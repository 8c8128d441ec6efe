/*
 * Registers and revokes execution source repository records, each keyed by account, project and
 * repository identifier, in the cell database. Registration runs in a fixed order: local input
 * checks, then actor authorization through the management authority, then, for brokered
 * credentials only, a binding check with the credential authority, and finally an insert, a
 * reactivation or a no-op. Revocation follows the same validate-then-authorize order and marks the
 * row revoked rather than deleting it. Every denial raised here is an
 * ExecutionSourceWorkspaceException that carries a distinct code but the same generic message.
 */
using System.Text.RegularExpressions;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>Authority-owned registration contract; callers cannot supply actor or lifecycle identity.</summary>
public sealed record ExecutionSourceRepositoryRegistrationCommand(
    string AccountId,
    string ProjectId,
    string RepositoryId,
    string CanonicalRepositoryUrl,
    string CredentialMode,
    string? CredentialHandle,
    string? CredentialRevision);

/// <summary>Fail-closed default until a credential store can prove the requested repository/handle/revision binding.</summary>
/// <remarks>
/// Registering a brokered artifact legitimately asks for this boundary proof. The default therefore keeps the
/// capability inert instead of allowing an unrelated actor-supplied opaque artifact to enter execution.
/// </remarks>
public sealed class DenyExecutionSourceCredentialRegistrationAuthority
    : IExecutionSourceCredentialRegistrationAuthority
{
    public Task<bool> IsCredentialBoundToRepositoryAsync(
        ExecutionSourceRepositoryRegistrationCommand registration,
        CancellationToken cancellationToken = default)
    {
        // A cancelled token throws here. Otherwise the answer is false, so every brokered
        // registration stops at the binding check.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(false);
    }
}

/// <summary>
/// Authenticated lifecycle surface that registers only repository/game-project authority references.
/// It deliberately contains no checkout origin, executable path, execution hint, or private credential value.
/// </summary>
public sealed class ExecutionSourceRepositoryRegistrationService
{
    /// <summary>
    /// Accepts 1 to 128 characters, with the first one alphanumeric and the rest alphanumeric, dot,
    /// underscore or hyphen. \A and \z anchor the whole string, so a trailing newline fails. For
    /// example, "game-01.src" matches, while "-src" and "a b" do not. Regex.IsMatch throws
    /// ArgumentNullException on a null input.
    /// </summary>
    private static readonly Regex Identifier = new(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\z", RegexOptions.CultureInvariant);

    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly IExecutionSourceRepositoryManagementAuthority _managementAuthority;
    private readonly IExecutionSourceCredentialRegistrationAuthority _credentialAuthority;

    public ExecutionSourceRepositoryRegistrationService(
        IDbContextFactory<CellDbContext> contextFactory,
        IExecutionSourceRepositoryManagementAuthority managementAuthority,
        IExecutionSourceCredentialRegistrationAuthority? credentialAuthority = null)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _managementAuthority = managementAuthority ?? throw new ArgumentNullException(nameof(managementAuthority));
        // When no credential authority is injected, the deny default is used, which keeps brokered
        // mode unusable.
        _credentialAuthority = credentialAuthority ?? new DenyExecutionSourceCredentialRegistrationAuthority();
    }

    public async Task RegisterAsync(
        AuthorizedAccountContext actor,
        ExecutionSourceRepositoryRegistrationCommand command,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(command);

        // Keep registration invalid independently from the caller-supplied actor. Otherwise rejected input
        // would first emit an authorization allow trace only to be denied later for an unrelated reason.
        if (!Identifier.IsMatch(command.AccountId) || !Identifier.IsMatch(command.ProjectId) ||
            !Identifier.IsMatch(command.RepositoryId) ||
            !ExecutionSourceRepositoryAuthority.IsCanonicalHttpsRepository(command.CanonicalRepositoryUrl))
        {
            throw RegistrationDenied("source_repository_registration_invalid");
        }

        // Modes are compared ordinally. "Anonymous" or a null mode sets neither flag and is
        // reported as unsupported.
        var anonymous = command.CredentialMode == "anonymous";
        var brokered = command.CredentialMode == "brokered";
        if (!anonymous && !brokered)
        {
            throw RegistrationDenied("source_credential_mode_unsupported");
        }

        if (anonymous)
        {
            // Anonymous mode requires both credential fields to be null; an empty string counts as
            // supplied and is rejected.
            if (command.CredentialHandle is not null || command.CredentialRevision is not null)
            {
                throw RegistrationDenied("source_credential_registration_invalid");
            }
        }
        else if (command.CredentialHandle is null ||
                 !Identifier.IsMatch(command.CredentialHandle) ||
                 string.IsNullOrWhiteSpace(command.CredentialRevision) ||
                 command.CredentialRevision.Length > 128 ||
                 command.CredentialRevision.Any(char.IsControl))
        {
            throw RegistrationDenied("source_credential_registration_invalid");
        }

        // Runs only after all input checks pass, so malformed input never reaches authorization.
        // No result is read from the call.
        await _managementAuthority.AuthorizeAsync(
            actor,
            command.AccountId,
            command.ProjectId,
            cancellationToken).ConfigureAwait(false);

        // The credential authority is consulted only for brokered mode and only after actor
        // authorization completes.
        if (brokered && await _credentialAuthority.IsCredentialBoundToRepositoryAsync(
            command,
            cancellationToken).ConfigureAwait(false) is false)
        {
            throw RegistrationDenied("source_credential_registration_denied");
        }

        await using var database = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var repositories = database.Set<CellExecutionSourceRepository>();
        // The lookup ignores State, so a revoked row for the same triple is found and reused.
        // SingleOrDefaultAsync throws if more than one row matches.
        var existing = await repositories.SingleOrDefaultAsync(candidate =>
            candidate.AccountId == command.AccountId &&
            candidate.ProjectId == command.ProjectId &&
            candidate.RepositoryId == command.RepositoryId,
            cancellationToken).ConfigureAwait(false);

        // An identical request on an active row returns without saving, which makes repeated
        // registration idempotent. Any ordinal difference in URL, mode, handle or revision is a
        // conflict, so even a URL that differs only in letter case is rejected.
        if (existing is { State: "active" })
        {
            if (existing.CanonicalRepositoryUrl != command.CanonicalRepositoryUrl ||
                existing.CredentialMode != command.CredentialMode ||
                existing.CredentialHandle != command.CredentialHandle ||
                existing.CredentialRevision != command.CredentialRevision)
            {
                // Never mutate the authority target/handle of an already effective registration.
                throw RegistrationDenied("source_repository_registration_conflict");
            }

            return;
        }

        // Timestamps are UTC Unix milliseconds; a new row gets the same value for CreatedAt and
        // UpdatedAt.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (existing is null)
        {
            // The Id is "src_repo_" followed by 32 hex digits, because the "N" format drops the
            // hyphens.
            repositories.Add(new CellExecutionSourceRepository
            {
                Id = $"src_repo_{Guid.NewGuid():N}",
                AccountId = command.AccountId,
                ProjectId = command.ProjectId,
                RepositoryId = command.RepositoryId,
                CanonicalRepositoryUrl = command.CanonicalRepositoryUrl,
                CredentialMode = command.CredentialMode,
                CredentialHandle = command.CredentialHandle,
                CredentialRevision = command.CredentialRevision,
                State = "active",
                CreatedAt = now,
                UpdatedAt = now,
            });
        }
        else
        {
            // Reactivation deliberately revalidates the exact target and credential reference.
            existing.CanonicalRepositoryUrl = command.CanonicalRepositoryUrl;
            existing.CredentialMode = command.CredentialMode;
            existing.CredentialHandle = command.CredentialHandle;
            existing.CredentialRevision = command.CredentialRevision;
            // Any non-active state reaches this branch, not only "revoked". CreatedAt keeps its
            // original value.
            existing.State = "active";
            existing.UpdatedAt = now;
        }

        // Nothing is written before this single save, so a rejection earlier in the method leaves
        // the database untouched.
        await database.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RevokeAsync(
        AuthorizedAccountContext actor,
        string accountId,
        string projectId,
        string repositoryId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Revocation checks only the identifiers, since it stores no URL or credential.
        if (!Identifier.IsMatch(accountId) || !Identifier.IsMatch(projectId) || !Identifier.IsMatch(repositoryId))
        {
            throw RegistrationDenied("source_repository_registration_invalid");
        }

        // Authorization comes before the lookup, so an unauthorized caller learns nothing about
        // whether the row exists.
        await _managementAuthority.AuthorizeAsync(actor, accountId, projectId, cancellationToken).ConfigureAwait(false);

        await using var database = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var record = await database.Set<CellExecutionSourceRepository>().SingleOrDefaultAsync(candidate =>
            candidate.AccountId == accountId &&
            candidate.ProjectId == projectId &&
            candidate.RepositoryId == repositoryId,
            cancellationToken).ConfigureAwait(false);
        // A missing row and an already revoked row both return like a success. UpdatedAt is not
        // touched, so repeated revokes write nothing.
        if (record is null || record.State == "revoked")
        {
            // Do not reveal whether a hostile caller-supplied identity exists beyond the exact repository named.
            return;
        }

        // The row is kept, so a later RegisterAsync for the same triple reactivates it with the
        // newly supplied values.
        record.State = "revoked";
        record.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await database.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Callers can tell denials apart only by the code, because the message is identical for all of
    /// them.
    /// </summary>
    private static ExecutionSourceWorkspaceException RegistrationDenied(string code) =>
        new(code, "The execution source repository registration was rejected.");
}
