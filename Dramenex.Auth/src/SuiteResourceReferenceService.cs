/*
 * Keeps per-account records of typed resource references and of per-application access grants to
 * them in the cell database, and decides whether an installed application may use a given
 * resource. PutAsync registers or revives a reference from a client JSON document, GrantAsync and
 * RevokeAsync record one application's enabled and expiry decision, RemoveAsync soft-deletes the
 * reference and disables its grants, and ResolveAsync checks all of these before handing a
 * reference back. Each async operation resolves database options, awaits MigrateLegacyJsonAsync,
 * then opens its own context and disposes it in a finally block. Every write adds one audit row in
 * the same SaveChangesAsync call. The synchronous wrappers block on the async versions and pass no
 * host context.
 */
namespace Dramenex.Auth;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;

/// <summary>
/// Stores small typed references only. Host authorization supplies the app and account.
/// Each resource type owns its authoritative subject registry and reuses its
/// existing unpredictable id; do not invent a global resource model.
/// </summary>
public sealed partial class SuiteResourceReferenceService
{
    /// <summary>
    /// Ids must start with a lowercase letter or digit, followed by 1 to 199 characters from
    /// lowercase letters, digits, '.', '_', ':' and '-'. That gives a total length of 2 to 200, so
    /// "a" fails and "doc_1" passes. \z rejects a trailing newline that $ would allow.
    /// </summary>
    private static readonly Regex OpaqueId = new(
        "^[a-z0-9][a-z0-9._:-]{1,199}\\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// These are top-level document keys that make PutAsync reject the whole document. The
    /// comparison is ordinal, so a key must match one of these spellings exactly.
    /// </summary>
    private static readonly HashSet<string> ForbiddenClientKeys = new(StringComparer.Ordinal)
    {
        // Laundering an authorization ticket or grant through a resource body is still
        // a cross-application brokered-access breach.
        "authorized", "authorizationTicket", "grantedEntitlements", "entitlements",
        "path", "secret", "token",
    };

    /// <summary>
    /// When options are passed, they fix the database for every call. When null, each call resolves
    /// options from the home directory it receives.
    /// </summary>
    public SuiteResourceReferenceService(CellDatabaseOptions? options = null)
    {
        _options = options;
    }

    private readonly CellDatabaseOptions? _options;

    /// <summary>
    /// The sync wrapper passes no host context, so PutAsync skips both the account and the
    /// application match checks.
    /// </summary>
    public SuiteResourceReference Put(string homeDirectory, JsonObject document)
        => PutAsync(homeDirectory, document).GetAwaiter().GetResult();

    public async Task<SuiteResourceReference> PutAsync(
        string homeDirectory,
        JsonObject document,
        SuiteResourceHostContext? context = null,
        CancellationToken cancellationToken = default)
    {
        // The forbidden-key check runs before Parse, so such a document fails with
        // client_claimed_authority even if it is otherwise malformed.
        RejectClientAuthority(document);
        var parsed = Parse(document);
        var options = OptionsFor(homeDirectory);
        await MigrateLegacyJsonAsync(homeDirectory, cancellationToken).ConfigureAwait(false);
        // Without a host context, the document's accountId is stored as given.
        if (context is not null)
        {
            if (!string.Equals(parsed.AccountId, context.AccountId, StringComparison.Ordinal))
                throw new AccountAuthorizationException(
                    "account_mismatch", "Resource accountId must match the authenticated account.");
            // An absent or empty applicationId passes. A present one must equal the caller's own
            // application.
            if (!string.IsNullOrEmpty(parsed.ApplicationId)
                && !string.Equals(parsed.ApplicationId, context.ApplicationId, StringComparison.Ordinal))
            {
                // applicationId is never a reference-creation or authority field. Providers
                // may echo their server-issued id, but another application is not.
                throw new AccountAuthorizationException(
                    "application_mismatch", "Client applicationId is not register or grant authority.");
            }
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var db = NewContext(options);
        try
        {
            // The lookup key (account, kind, resource id) ignores RemovedAt, so a soft-deleted row
            // is found and revived rather than duplicated. SingleOrDefaultAsync throws if more
            // than one row matches.
            var existing = await db.SuiteResourceReferences
                .SingleOrDefaultAsync(
                    row => row.AccountId == parsed.AccountId
                        && row.Kind == parsed.Kind
                        && row.ResourceId == parsed.Id,
                    cancellationToken).ConfigureAwait(false);
            if (existing is null)
            {
                // Row ids are a prefix plus the first 16 of the 32 hex digits of a GUID in "N"
                // format, e.g. "srr_" followed by 16 hex characters.
                db.SuiteResourceReferences.Add(new CellSuiteResourceReference
                {
                    Id = "srr_" + Guid.NewGuid().ToString("N")[..16],
                    AccountId = parsed.AccountId,
                    Kind = parsed.Kind,
                    ResourceId = parsed.Id,
                    SubjectId = parsed.Id,
                    CreatedAt = now,
                    UpdatedAt = now,
                });
            }
            else
            {
                // Clearing RemovedAt makes the reference resolvable again. Grants disabled by
                // RemoveAsync stay disabled until GrantAsync enables them.
                existing.RemovedAt = null;
                existing.UpdatedAt = now;
                existing.SubjectId = parsed.Id;
            }

            // Without a context, the audit row has null ApplicationId and PrincipalId.
            db.SuiteResourceAudits.Add(new CellSuiteResourceAudit
            {
                Id = "sra_" + Guid.NewGuid().ToString("N")[..16],
                AccountId = parsed.AccountId,
                Action = "register",
                Kind = parsed.Kind,
                ResourceId = parsed.Id,
                ApplicationId = context?.ApplicationId,
                PrincipalId = context?.PrincipalId,
                CreatedAt = now,
            });
            // The reference change and its audit row are saved in one SaveChangesAsync call.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // The returned applicationId is always null, even when the document carried one.
            return new SuiteResourceReference(
                parsed.Kind, parsed.Id, parsed.AccountId, null);
        }
        finally
        {
            if (db is not null) await db.DisposeAsync();
        }
    }

    public void Grant(string homeDirectory, SuiteResourceGrant grant)
        => GrantAsync(homeDirectory, grant).GetAwaiter().GetResult();

    public async Task GrantAsync(
        string homeDirectory,
        SuiteResourceGrant grant,
        SuiteResourceHostContext? context = null,
        CancellationToken cancellationToken = default)
    {
        // Only kind and id format are checked here. Account and application are compared only when
        // a host context is present.
        if (!SuiteResourceKinds.All.Contains(grant.Kind) || !OpaqueId.IsMatch(grant.Id))
            throw new AccountAuthorizationException("invalid_resource", "Resource grant is malformed.");
        if (context is not null)
        {
            // A host session may grant only its own account and application.
            if (!string.Equals(grant.AccountId, context.AccountId, StringComparison.Ordinal))
                throw new AccountAuthorizationException(
                    "account_mismatch", "Grant accountId must match the authenticated account.");
            if (!string.Equals(grant.ApplicationId, context.ApplicationId, StringComparison.Ordinal))
                throw new AccountAuthorizationException(
                    "application_mismatch", "Grant applicationId must match the authenticated application.");
        }

        var options = OptionsFor(homeDirectory);
        await MigrateLegacyJsonAsync(homeDirectory, cancellationToken).ConfigureAwait(false);

        // The recorded principal comes from the host context first, then from the grant itself,
        // and falls back to the literal "host".
        var principalId = context?.PrincipalId ?? grant.PrincipalId ?? "host";
        DbUpdateException? lastConflict = null;
        // There are four attempts at most (0 to 3). Each attempt opens a fresh context, so a retry
        // re-reads the row a concurrent writer just inserted and takes the update branch instead
        // of inserting again.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var db = NewContext(options);
            try
            {
                // One candidate row per resource decision. The unique
                // (AccountId, ApplicationId, Kind, ResourceId) index allows only one
                // envelope, so every grant/revoke for the same resource funnels through
                // it. A naive SELECT-then-INSERT let two concurrent first-grants both
                // see no row, then one lost the insert race with a raw 500. Re-check
                // under the SELECT instead: a fresher decision replaces the envelope
                // wholesale; a lost race retries as a revoke/grant update.
                var existing = await db.SuiteResourceGrants
                    .SingleOrDefaultAsync(
                        row => row.AccountId == grant.AccountId
                            && row.ApplicationId == grant.ApplicationId
                            && row.Kind == grant.Kind
                            && row.ResourceId == grant.Id,
                        cancellationToken).ConfigureAwait(false);
                // A first decision creates the single row for this (account, application, kind,
                // resource) with Generation 1.
                if (existing is null)
                {
                    db.SuiteResourceGrants.Add(new CellSuiteResourceGrant
                    {
                        Id = "srg_" + Guid.NewGuid().ToString("N")[..16],
                        AccountId = grant.AccountId,
                        ApplicationId = grant.ApplicationId,
                        PrincipalId = principalId,
                        Kind = grant.Kind,
                        ResourceId = grant.Id,
                        Enabled = grant.Enabled,
                        ExpiresAt = grant.ExpiresAt,
                        Generation = 1,
                        CreatedAt = now,
                        UpdatedAt = now,
                    });
                }
                else
                {
                    // Never merge revocation into an older enablement row: replace the
                    // candidate envelope with the newest external grant/revoke decision.
                    existing.Enabled = grant.Enabled;
                    // A null ExpiresAt overwrites any earlier expiry, which makes the grant
                    // open-ended.
                    existing.ExpiresAt = grant.ExpiresAt;
                    existing.PrincipalId = principalId;
                    // Generation counts decisions on this row: 1 at creation, then +1 for each
                    // grant, revoke or remove. For example, after one create, one regrant and one
                    // RevokeAsync, it reads 3.
                    existing.Generation += 1;
                    existing.UpdatedAt = now;
                }

                db.SuiteResourceAudits.Add(new CellSuiteResourceAudit
                {
                    Id = "sra_" + Guid.NewGuid().ToString("N")[..16],
                    AccountId = grant.AccountId,
                    Action = grant.Enabled ? "grant" : "revoke",
                    Kind = grant.Kind,
                    ResourceId = grant.Id,
                    ApplicationId = grant.ApplicationId,
                    PrincipalId = principalId,
                    CreatedAt = now,
                });
                // Only constraint failures on attempts 0 to 2 are caught and retried. On attempt 3
                // the filter is false, so the exception propagates straight from SaveChangesAsync.
                try
                {
                    await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (DbUpdateException exception) when (IsUniqueConstraint(exception) && attempt < 3)
                {
                    lastConflict = exception;
                    continue;
                }

                // A successful save ends the loop. The finally block still disposes the context.
                return;
            }
            finally
            {
                if (db is not null) await db.DisposeAsync();
            }
        }

        // This is reached only if the loop finishes without returning. lastConflict then holds the
        // most recent caught conflict.
        throw lastConflict!;
    }

    public void Revoke(
        string homeDirectory,
        string accountId,
        string kind,
        string id,
        string? applicationId = null)
        => RevokeAsync(homeDirectory, accountId, kind, id, applicationId).GetAwaiter().GetResult();

    /// <summary>
    /// Fail-closed local-datastore revocation so a newly permitted but still running
    /// application cannot keep using the previous typed access decision.
    /// </summary>
    public async Task RevokeAsync(
        string homeDirectory,
        string accountId,
        string kind,
        string id,
        string? applicationId = null,
        CancellationToken cancellationToken = default)
    {
        var options = OptionsFor(homeDirectory);
        await MigrateLegacyJsonAsync(homeDirectory, cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var db = NewContext(options);
        try
        {
            // A null applicationId matches every application's grant for this resource, so all of
            // them are disabled together.
            var grants = await db.SuiteResourceGrants
                .Where(row => row.AccountId == accountId && row.Kind == kind
                    && row.ResourceId == id
                    && (applicationId == null || row.ApplicationId == applicationId))
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            // Revocation only flips Enabled and bumps Generation. ExpiresAt and PrincipalId are
            // left as they were.
            foreach (var grant in grants)
            {
                grant.Enabled = false;
                grant.UpdatedAt = now;
                grant.Generation++;
            }
            // An audit row is written even when no grant matched.
            db.SuiteResourceAudits.Add(new CellSuiteResourceAudit
            {
                Id = "sra_" + Guid.NewGuid().ToString("N")[..16],
                AccountId = accountId,
                Action = "revoke",
                Kind = kind,
                ResourceId = id,
                ApplicationId = applicationId,
                CreatedAt = now,
            });
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (db is not null) await db.DisposeAsync();
        }
    }

    public async Task RemoveAsync(
        string homeDirectory,
        string accountId,
        string kind,
        string id,
        CancellationToken cancellationToken = default)
    {
        var options = OptionsFor(homeDirectory);
        await MigrateLegacyJsonAsync(homeDirectory, cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var db = NewContext(options);
        try
        {
            // Only live references are stamped, so a second removal leaves the first RemovedAt
            // value unchanged.
            var references = await db.SuiteResourceReferences
                .Where(row => row.AccountId == accountId && row.Kind == kind
                    && row.ResourceId == id
                    && row.RemovedAt == null)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var reference in references)
            {
                reference.RemovedAt = now;
                reference.UpdatedAt = now;
            }
            // Grants for every application are disabled, whether or not a live reference was
            // found.
            var grants = await db.SuiteResourceGrants
                .Where(row => row.AccountId == accountId && row.Kind == kind
                    && row.ResourceId == id)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var grant in grants)
            {
                grant.Enabled = false;
                grant.UpdatedAt = now;
                grant.Generation++;
            }
            // The remove audit records neither an application nor a principal.
            db.SuiteResourceAudits.Add(new CellSuiteResourceAudit
            {
                Id = "sra_" + Guid.NewGuid().ToString("N")[..16],
                AccountId = accountId,
                Action = "remove",
                Kind = kind,
                ResourceId = id,
                CreatedAt = now,
            });
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (db is not null) await db.DisposeAsync();
        }
    }

    public async Task<SuiteResourceReference> ResolveAsync(
        string homeDirectory,
        string accountId,
        string applicationId,
        string kind,
        string id,
        IInstalledApplicationRegistry registry,
        string hostInstanceId,
        IProviderApplicationGrantStore? providerGrants = null,
        long? now = null,
        CancellationToken cancellationToken = default)
    {
        // Checks run cheapest first: id format, then the installed-application lookup, then the
        // database reads.
        if (!SuiteResourceKinds.All.Contains(kind) || !OpaqueId.IsMatch(id))
            throw new AccountAuthorizationException("invalid_resource_id", "Resource id must be opaque.");
        // The application must be registered under this host instance and have Lifecycle exactly
        // "installed". Any other value is denied.
        var installed = await registry.GetAsync(hostInstanceId, applicationId, cancellationToken).ConfigureAwait(false);
        if (installed is null || installed.Lifecycle != "installed")
            throw new AccountAuthorizationException("application_not_installed", "Calling application is not installed.");
        var options = OptionsFor(homeDirectory);
        await MigrateLegacyJsonAsync(homeDirectory, cancellationToken).ConfigureAwait(false);
        // Callers may pass the instant to check against, which is also forwarded to the provider
        // grant check.
        var checkedAt = now ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var db = NewContext(options);
        try
        {
            var grant = await db.SuiteResourceGrants.SingleOrDefaultAsync(
                row => row.AccountId == accountId && row.ApplicationId == applicationId
                    && row.Kind == kind && row.ResourceId == id, cancellationToken).ConfigureAwait(false);
            // && binds tighter than ||, so expiry is tested only when ExpiresAt has a value, and a
            // null ExpiresAt never expires. With ExpiresAt 1000, a check at 1000 passes and a
            // check at 1001 is denied.
            if (grant is null || !grant.Enabled || grant.ExpiresAt is long expires && expires < checkedAt)
                throw new AccountAuthorizationException("resource_grant_denied", "Resource grant is missing, revoked, or expired.");
            // The grant is checked first, so a removed resource whose grant RemoveAsync disabled
            // fails with resource_grant_denied, not resource_not_found.
            var reference = await db.SuiteResourceReferences.SingleOrDefaultAsync(
                row => row.AccountId == accountId && row.Kind == kind && row.ResourceId == id
                    && row.RemovedAt == null, cancellationToken).ConfigureAwait(false);
            if (reference is null)
                throw new AccountAuthorizationException("resource_not_found", "The resource reference was not found.");

            // The type-specific subject table is authoritative. You cannot mint a
            // reference to or grant access for an arbitrary id.
            if (!await SuiteResourceSubjectResolver.ExistsAsync(options, accountId, kind, id, cancellationToken).ConfigureAwait(false))
                throw new AccountAuthorizationException("resource_not_found", "The authoritative resource was not found.");

            // Provider accounts need a second grant from a store scoped to the calling
            // application, checked at the same instant.
            if (kind == "provider-account")
            {
                // Fail closed without an app-scoped provider store; never infer from the
                // global capability store, which would share it across applications.
                if (providerGrants is null
                    || !await providerGrants.HasGrantAsync(accountId, id, applicationId, checkedAt, cancellationToken).ConfigureAwait(false))
                    throw new AccountAuthorizationException("provider_grant_denied", "Provider account is not granted to this application.");
            }
            // Values come from the stored row, and the applicationId is the caller's, which
            // differs from PutAsync's null.
            return new SuiteResourceReference(reference.Kind, reference.ResourceId, reference.AccountId, applicationId);
        }
        finally
        {
            if (db is not null) await db.DisposeAsync();
        }
    }

    public SuiteResourceReference Parse(JsonObject document)
    {
        // A missing contractKind yields null, which fails this comparison.
        if (document["contractKind"]?.GetValue<string>() != "suite-resource-ref")
            throw new AccountAuthorizationException("wrong_contract", "Expected suite-resource-ref.");
        var kind = document["kind"]?.GetValue<string>();
        // id and accountId are validated before kind, so a document with several faults reports
        // the id or account error first.
        var id = SuiteOpaqueKeys.RequireOpaque(document["id"]?.GetValue<string>(), "invalid_resource_id", "Resource id must be opaque.");
        var accountId = SuiteOpaqueKeys.RequireOpaque(document["accountId"]?.GetValue<string>(), "missing_account", "accountId is required.");
        if (kind is null || !SuiteResourceKinds.All.Contains(kind))
            throw new AccountAuthorizationException("invalid_resource_kind", "Resource kind is required.");
        var applicationId = document["applicationId"]?.GetValue<string>();
        // applicationId is optional. When present, it is replaced by whatever RequireApplicationId
        // returns.
        if (applicationId is not null) applicationId = SuiteOpaqueKeys.RequireApplicationId(applicationId);
        return new SuiteResourceReference(kind, id, accountId, applicationId);
    }

    private static void RejectClientAuthority(JsonObject document)
    {
        // Only top-level properties are examined. Nested objects are not searched.
        foreach (var field in document)
        {
            if (ForbiddenClientKeys.Contains(field.Key))
                throw new AccountAuthorizationException("client_claimed_authority", "Client fields are not resource authority.");
        }
    }

    /// <summary>
    /// When options were injected, homeDirectory no longer chooses the database, though callers
    /// still pass it to MigrateLegacyJsonAsync.
    /// </summary>
    private CellDatabaseOptions OptionsFor(string homeDirectory) => _options ?? CellDatabaseOptions.Resolve(homeDirectory);

    private static CellDbContext NewContext(CellDatabaseOptions options)
        => new(CellDbContextFactory.CreateOptions(options));

    private static Task<bool> AccountExistsAsync(CellDbContext db, string accountId, CancellationToken cancellationToken)
        => db.Accounts.AnyAsync(row => row.Id == accountId, cancellationToken);

    private static bool IsUniqueConstraint(DbUpdateException exception)
    {
        // Result code 19 is SQLite's constraint-violation code. GrantAsync treats it as a lost
        // insert race and retries.
        return exception.InnerException is SqliteException { SqliteErrorCode: 19 };
    }
}
