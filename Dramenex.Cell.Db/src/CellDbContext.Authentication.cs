/*
 * Maps the cell's authentication data to database tables: signing keys, recovery credentials and
 * challenges, signature nonces, principals, client devices, machine memberships, refresh and
 * browser sessions, device and machine pairings, and security audit events. Each entity gets
 * column widths, indexes, relationships and check constraints covering value sets, lengths,
 * state-dependent payloads and timestamp order. Auth principals sit at the centre: devices,
 * memberships, sessions and audit events reference them through composite keys that begin with
 * AccountId, which keeps each child in its parent's account. Devices and memberships also carry
 * the principal's Kind in their foreign key, which pins each one to a single kind of principal.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// HasPrincipalKey makes the named column set a key on the referenced entity, so the composite
    /// targets used below exist regardless of the order in which these blocks run.
    /// </summary>
    private static void ConfigureAuthentication(ModelBuilder modelBuilder)
    {
        // Server signing keys. HasMaxLength only caps a column's size; the check constraints add
        // the lower bounds, the allowed value sets and the cross-column ordering, so a value that
        // fits the column can still be rejected by the database.
        modelBuilder.Entity<CellSigningKey>(entity =>
        {
            entity.ToTable("signing_keys", table =>
            {
                // Both bounds are inclusive: an Id of 4 characters or a ServerIdentity of 301
                // characters fails. The upper bounds of 200 and 300 match the HasMaxLength values
                // set further down.
                table.HasCheckConstraint(
                    "CK_signing_keys_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND length(\"ServerIdentity\") BETWEEN 5 AND 300");
                // ES256 is the only accepted Algorithm value; storing any other algorithm requires
                // widening this list as well as fitting the 20-character column.
                table.HasCheckConstraint(
                    "CK_signing_keys_algorithm",
                    "\"Algorithm\" IN ('ES256')");
                // The three lifecycle values are matched as exact strings. The filtered unique
                // index below also uses the literal 'active', so renaming that state means
                // changing both places.
                table.HasCheckConstraint(
                    "CK_signing_keys_state",
                    "\"State\" IN ('active', 'retiring', 'verification-only')");
                // Together with IsRequired, this means neither key column may be null or
                // zero-length.
                table.HasCheckConstraint(
                    "CK_signing_keys_material",
                    "length(\"PublicKey\") > 0 AND length(\"ProtectedPrivateKey\") > 0");
                // RetireAt must be strictly later than NotBefore: with NotBefore at 10:00, a
                // RetireAt of 10:00 is rejected and 10:01 passes. A null RetireAt always passes.
                table.HasCheckConstraint(
                    "CK_signing_keys_lifecycle",
                    "\"RetireAt\" IS NULL OR \"RetireAt\" > \"NotBefore\"");
            });

            entity.HasKey(key => key.Id);
            entity.Property(key => key.Id).HasMaxLength(200);
            entity.Property(key => key.ServerIdentity).HasMaxLength(300).IsRequired();
            entity.Property(key => key.Algorithm).HasMaxLength(20).IsRequired();
            entity.Property(key => key.PublicKey).IsRequired();
            entity.Property(key => key.ProtectedPrivateKey).IsRequired();
            entity.Property(key => key.State).HasMaxLength(30).IsRequired();
            entity.HasIndex(key => new { key.ServerIdentity, key.State });
            // Uniqueness applies only to rows whose State is 'active'. Each ServerIdentity can
            // therefore have at most one active key, while any number of its retiring or
            // verification-only keys can coexist. Promoting a new key means moving the old one out
            // of 'active' no later than the new one is written as active.
            entity.HasIndex(key => new { key.ServerIdentity, key.State })
                .IsUnique()
                .HasFilter("\"State\" = 'active'");
            // Lets rows be found or ordered by RetireAt without scanning the table.
            entity.HasIndex(key => key.RetireAt);
            // NotBefore and CreatedAt go through Iso. RetireAt, the one column here that the
            // lifecycle constraint lets be null, goes through NullableIso.
            Iso(entity.Property(key => key.NotBefore));
            NullableIso(entity.Property(key => key.RetireAt));
            Iso(entity.Property(key => key.CreatedAt));
        });

        // Account recovery credentials. An account can hold several rows over time, numbered by
        // Version, but the filtered index below allows only one unrevoked row per account.
        modelBuilder.Entity<CellRecoveryCredential>(entity =>
        {
            entity.ToTable("recovery_credentials", table =>
            {
                // Id may be as short as one character and as long as 300. AccountId keeps the same
                // 5 to 200 range as principals and devices.
                table.HasCheckConstraint(
                    "CK_recovery_credentials_identity",
                    "length(\"Id\") BETWEEN 1 AND 300 AND length(\"AccountId\") BETWEEN 5 AND 200");
                // Versions start at 1. With the unique (AccountId, Version) index, a new
                // credential must take a version number that no earlier row of the account uses,
                // revoked rows included.
                table.HasCheckConstraint(
                    "CK_recovery_credentials_version",
                    "\"Version\" >= 1");
                // Both keys must be exactly 44 characters even though the columns allow 200. The
                // encryption key is optional, but when present it must differ from the signing
                // key, so one value cannot serve both roles.
                table.HasCheckConstraint(
                    "CK_recovery_credentials_keys",
                    "length(\"SigningPublicKey\") = 44 AND (\"EncryptionPublicKey\" IS NULL OR (length(\"EncryptionPublicKey\") = 44 AND \"EncryptionPublicKey\" <> \"SigningPublicKey\"))");
                // Revocation cannot predate creation; equal timestamps pass.
                table.HasCheckConstraint(
                    "CK_recovery_credentials_lifecycle",
                    "\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"CreatedAt\"");
            });

            entity.HasKey(credential => credential.Id);
            // The recovery-challenge foreign key references this (AccountId, Id) key, so a
            // challenge's AccountId must equal its credential's.
            entity.HasAlternateKey(credential => new { credential.AccountId, credential.Id });
            entity.Property(credential => credential.Id).HasMaxLength(300);
            entity.Property(credential => credential.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(credential => credential.SigningPublicKey).HasMaxLength(200).IsRequired();
            entity.Property(credential => credential.EncryptionPublicKey).HasMaxLength(200);
            // Signing keys are unique across all credentials of all accounts, revoked rows
            // included, so a key already used by any row cannot be stored again.
            entity.HasIndex(credential => credential.SigningPublicKey).IsUnique();
            // The filter exempts rows without an encryption key, so any number of credentials may
            // lack one while every present value stays unique.
            entity.HasIndex(credential => credential.EncryptionPublicKey)
                .IsUnique()
                .HasFilter("\"EncryptionPublicKey\" IS NOT NULL");
            // Two credentials of one account cannot share a version number.
            entity.HasIndex(credential => new { credential.AccountId, credential.Version }).IsUnique();
            entity.HasIndex(credential => new { credential.AccountId, credential.RevokedAt });
            // Only rows with a null RevokedAt take part, so each account has at most one unrevoked
            // credential. Replacing it means setting RevokedAt on the current row no later than
            // the new unrevoked row is written; otherwise the insert violates this index.
            entity.HasIndex(credential => credential.AccountId)
                .IsUnique()
                .HasFilter("\"RevokedAt\" IS NULL");
            Iso(entity.Property(credential => credential.CreatedAt));
            NullableIso(entity.Property(credential => credential.RevokedAt));

            // Deleting an account deletes its credentials, and through the cascading challenge
            // foreign key further down, their recovery challenges as well.
            entity.HasOne(credential => credential.Account)
                .WithMany(account => account.RecoveryCredentials)
                .HasForeignKey(credential => credential.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Signature nonces keyed by a signature hash. Because the hash is the primary key, the
        // database rejects a second row with the same SignatureHash for as long as the first row
        // is kept.
        modelBuilder.Entity<CellAuthSignatureNonce>(entity =>
        {
            entity.ToTable("auth_signature_nonces", table =>
            {
                // The hash must be exactly 44 characters, although the key column allows up to
                // 128.
                table.HasCheckConstraint(
                    "CK_auth_signature_nonces_hash",
                    "length(\"SignatureHash\") = 44");
                // A nonce must expire strictly after it was created.
                table.HasCheckConstraint(
                    "CK_auth_signature_nonces_expiry",
                    "\"ExpiresAt\" > \"CreatedAt\"");
            });

            entity.HasKey(nonce => nonce.SignatureHash);
            entity.Property(nonce => nonce.SignatureHash).HasMaxLength(128);
            // Indexing ExpiresAt lets expired nonces be selected by time range instead of scanning
            // the whole table.
            entity.HasIndex(nonce => nonce.ExpiresAt);
            Iso(entity.Property(nonce => nonce.CreatedAt));
            Iso(entity.Property(nonce => nonce.ExpiresAt));
        });

        // Authenticated principals of an account. Client devices, machine memberships, refresh
        // sessions, browser sessions and audit events all reference this table.
        modelBuilder.Entity<CellAuthPrincipal>(entity =>
        {
            entity.ToTable("auth_principals", table =>
            {
                table.HasCheckConstraint(
                    "CK_auth_principals_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");
                // Kind is one of five fixed values. The audit-event actor constraint repeats the
                // same five names, and the device and membership tables each pin their
                // PrincipalKind to one of them, so these lists must stay in step.
                table.HasCheckConstraint(
                    "CK_auth_principals_kind",
                    "\"Kind\" IN ('client', 'machine', 'extension-service', 'platform', 'workflow')");
                table.HasCheckConstraint(
                    "CK_auth_principals_version",
                    "\"CredentialVersion\" >= 1");
                // Both public keys are exactly 44 characters and must differ from each other. With
                // the unique indexes below, no signing key can belong to two principals, and no
                // key-exchange key can either.
                table.HasCheckConstraint(
                    "CK_auth_principals_keys",
                    "length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");
                // LastSeenAt and RevokedAt are each optional but, when set, cannot precede
                // CreatedAt.
                table.HasCheckConstraint(
                    "CK_auth_principals_lifecycle",
                    "(\"LastSeenAt\" IS NULL OR \"LastSeenAt\" >= \"CreatedAt\") AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"CreatedAt\")");
            });

            entity.HasKey(principal => principal.Id);
            // Refresh sessions, browser sessions and audit events reference this (AccountId, Id)
            // key, which forces each of them to carry the same AccountId as the principal.
            entity.HasAlternateKey(principal => new { principal.AccountId, principal.Id });
            // Adding Kind gives a second key, which client devices and machine memberships
            // reference together with their own PrincipalKind. Each of those tables fixes
            // PrincipalKind by constraint, so a device row naming a principal whose Kind is
            // 'machine' finds no row matching its AccountId, PrincipalId and 'client', and is
            // rejected. EF Core does not allow key properties to change after saving, so Kind and
            // AccountId cannot be updated in place.
            entity.HasAlternateKey(principal => new { principal.AccountId, principal.Id, principal.Kind });
            entity.Property(principal => principal.Id).HasMaxLength(200);
            entity.Property(principal => principal.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(principal => principal.Kind).HasMaxLength(20).IsRequired();
            entity.Property(principal => principal.SigningPublicKey).HasMaxLength(200).IsRequired();
            entity.Property(principal => principal.KeyExchangePublicKey).HasMaxLength(200).IsRequired();
            // Signing keys are unique across all principals, revoked ones included.
            entity.HasIndex(principal => principal.SigningPublicKey).IsUnique();
            entity.HasIndex(principal => principal.KeyExchangePublicKey).IsUnique();
            // These composite indexes let an account's principals be filtered by kind and
            // revocation state, or by last activity time.
            entity.HasIndex(principal => new { principal.AccountId, principal.Kind, principal.RevokedAt });
            entity.HasIndex(principal => new { principal.AccountId, principal.LastSeenAt });
            Iso(entity.Property(principal => principal.CreatedAt));
            NullableIso(entity.Property(principal => principal.LastSeenAt));
            NullableIso(entity.Property(principal => principal.RevokedAt));

            // Deleting an account deletes its principals, which in turn cascades to their devices,
            // memberships, refresh sessions and browser sessions configured below.
            entity.HasOne(principal => principal.Account)
                .WithMany(account => account.AuthPrincipals)
                .HasForeignKey(principal => principal.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Client devices, each bound one-to-one to a principal of kind 'client'.
        modelBuilder.Entity<CellClientDevice>(entity =>
        {
            entity.ToTable("client_devices", table =>
            {
                table.HasCheckConstraint(
                    "CK_client_devices_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");
                // lower() makes the comparison case-insensitive, so the reserved product name is
                // refused in any letter case. The separate constraint below refuses an empty
                // Product.
                table.HasCheckConstraint(
                    "CK_client_devices_product",
                    "lower(\"Product\") <> 'dramenex-daemon'");
                table.HasCheckConstraint(
                    "CK_client_devices_product_nonempty",
                    "length(\"Product\") > 0");
                // Pins the kind column that is part of the composite foreign key to the principal,
                // so only 'client' principals can own a device row.
                table.HasCheckConstraint(
                    "CK_client_devices_kind",
                    "\"PrincipalKind\" = 'client'");
                // The three push columns are either all null or all set. When set, the token is 1
                // to 4096 characters and the provider is one of the three listed values. Clearing
                // a push registration therefore means nulling all three in the same update.
                table.HasCheckConstraint(
                    "CK_client_devices_push",
                    "(\"PushToken\" IS NULL AND \"PushProvider\" IS NULL AND \"PushUpdatedAt\" IS NULL) OR (length(\"PushToken\") BETWEEN 1 AND 4096 AND \"PushProvider\" IN ('fcm', 'apns', 'expo') AND \"PushUpdatedAt\" IS NOT NULL)");
            });

            entity.HasKey(device => device.Id);
            // Browser sessions and both pairing tables reference this (AccountId, Id) key, which
            // keeps those rows in the device's account.
            entity.HasAlternateKey(device => new { device.AccountId, device.Id });
            entity.Property(device => device.Id).HasMaxLength(200);
            entity.Property(device => device.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(device => device.PrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(device => device.PrincipalKind).HasMaxLength(20).IsRequired();
            entity.Property(device => device.Product).HasMaxLength(80).IsRequired();
            entity.Property(device => device.Platform).HasMaxLength(80);
            entity.Property(device => device.Label).HasMaxLength(200);
            entity.Property(device => device.PushProvider).HasMaxLength(20);
            entity.Property(device => device.PushToken).HasMaxLength(4096);
            entity.HasIndex(device => new { device.AccountId, device.PushProvider });
            // A given provider and token can be registered only once per account. Rows without a
            // token fall outside the filter, and different accounts may hold the same token.
            entity.HasIndex(device => new { device.AccountId, device.PushProvider, device.PushToken })
                .IsUnique()
                .HasFilter("\"PushToken\" IS NOT NULL");
            entity.HasIndex(device => new { device.AccountId, device.Product });
            NullableIso(entity.Property(device => device.PushUpdatedAt));

            // Two cascade paths reach a device: directly from its account here, and through its
            // principal below. Either deletion removes the device.
            entity.HasOne(device => device.Account)
                .WithMany(account => account.ClientDevices)
                .HasForeignKey(device => device.AccountId)
                .OnDelete(DeleteBehavior.Cascade);

            // This is one-to-one: besides matching the principal's (AccountId, Id, Kind) key, EF
            // makes the three foreign-key columns unique, so a principal owns at most one device.
            // Deleting the principal deletes the device, which then deletes its browser sessions
            // and the pairings it approved. That deletion is blocked while a device pairing names
            // the device as EnrolledDeviceId.
            entity.HasOne(device => device.Principal)
                .WithOne(principal => principal.ClientDevice)
                .HasForeignKey<CellClientDevice>(device => new
                {
                    device.AccountId,
                    device.PrincipalId,
                    device.PrincipalKind,
                })
                .HasPrincipalKey<CellAuthPrincipal>(principal => new
                {
                    principal.AccountId,
                    principal.Id,
                    principal.Kind,
                })
                .HasConstraintName("FK_client_device_principal_kind")
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Machine memberships bind one principal of kind 'machine' to a project root and a
        // capability set.
        modelBuilder.Entity<CellMachineMembership>(entity =>
        {
            entity.ToTable("machine_memberships", table =>
            {
                table.HasCheckConstraint(
                    "CK_machine_memberships_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");
                table.HasCheckConstraint(
                    "CK_machine_memberships_kind",
                    "\"PrincipalKind\" = 'machine'");
                // ProjectRoot and CapabilitiesJson must both be non-empty. The capabilities column
                // has no width limit, and its JSON content is not checked here.
                table.HasCheckConstraint(
                    "CK_machine_memberships_root",
                    "length(\"ProjectRoot\") > 0");
                table.HasCheckConstraint(
                    "CK_machine_memberships_capabilities",
                    "length(\"CapabilitiesJson\") > 0");
                // Priority is optional; when present it must be zero or more.
                table.HasCheckConstraint(
                    "CK_machine_memberships_priority",
                    "\"Priority\" IS NULL OR \"Priority\" >= 0");
                // HostInstanceId, if set, is 20 to 80 characters and starts with the
                // four-character prefix, so at least 16 characters follow it. Machine pairings
                // repeat the same rule.
                table.HasCheckConstraint(
                    "CK_machine_memberships_host_instance",
                    "\"HostInstanceId\" IS NULL OR (length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_')");
            });

            entity.HasKey(machine => machine.Id);
            entity.HasAlternateKey(machine => new { machine.AccountId, machine.Id });
            entity.Property(machine => machine.Id).HasMaxLength(200);
            entity.Property(machine => machine.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(machine => machine.PrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(machine => machine.PrincipalKind).HasMaxLength(20).IsRequired();
            entity.Property(machine => machine.Label).HasMaxLength(200);
            entity.Property(machine => machine.Platform).HasMaxLength(80);
            entity.Property(machine => machine.DaemonVersion).HasMaxLength(80);
            entity.Property(machine => machine.HostInstanceId).HasMaxLength(80);
            entity.Property(machine => machine.CapabilitiesJson).IsRequired();
            entity.Property(machine => machine.ProjectRoot).HasMaxLength(2000).IsRequired();
            entity.HasIndex(machine => new { machine.AccountId, machine.Platform });
            entity.HasIndex(machine => new { machine.AccountId, machine.Priority });
            entity.HasIndex(machine => new { machine.AccountId, machine.HostInstanceId });

            entity.HasOne(machine => machine.Account)
                .WithMany(account => account.MachineMemberships)
                .HasForeignKey(machine => machine.AccountId)
                .OnDelete(DeleteBehavior.Cascade);

            // This has the same shape as the device link. The (AccountId, PrincipalId,
            // PrincipalKind) foreign key only matches a principal of kind 'machine', is unique as
            // a one-to-one, and cascades from the principal. A membership named by a machine
            // pairing's EnrolledMachineId cannot be deleted while that pairing row exists.
            entity.HasOne(machine => machine.Principal)
                .WithOne(principal => principal.MachineMembership)
                .HasForeignKey<CellMachineMembership>(machine => new
                {
                    machine.AccountId,
                    machine.PrincipalId,
                    machine.PrincipalKind,
                })
                .HasPrincipalKey<CellAuthPrincipal>(principal => new
                {
                    principal.AccountId,
                    principal.Id,
                    principal.Kind,
                })
                .HasConstraintName("FK_machine_membership_principal_kind")
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Rotating refresh tokens. Each row is one token, stored by hash, in a family of tokens
        // for one principal. Consuming a token records the hash of the token that replaced it, and
        // that successor must be a row in the same account, principal and family.
        modelBuilder.Entity<CellRefreshSession>(entity =>
        {
            entity.ToTable("refresh_sessions", table =>
            {
                // FamilyId must start with the four-character prefix and be 5 to 200 characters
                // long, so at least one character follows the prefix.
                table.HasCheckConstraint(
                    "CK_refresh_sessions_identity",
                    "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200 AND length(\"FamilyId\") BETWEEN 5 AND 200 AND substr(\"FamilyId\", 1, 4) = 'fam_'");
                table.HasCheckConstraint(
                    "CK_refresh_sessions_dpop",
                    "length(\"DpopJkt\") BETWEEN 40 AND 100");
                table.HasCheckConstraint(
                    "CK_refresh_sessions_expiry",
                    "\"ExpiresAt\" > \"IssuedAt\"");
                // A token can only be consumed inside its validity window; a ConsumedAt equal to
                // IssuedAt or ExpiresAt is allowed.
                table.HasCheckConstraint(
                    "CK_refresh_sessions_consumed",
                    "\"ConsumedAt\" IS NULL OR (\"ConsumedAt\" >= \"IssuedAt\" AND \"ConsumedAt\" <= \"ExpiresAt\")");
                table.HasCheckConstraint(
                    "CK_refresh_sessions_revoked",
                    "\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\"");
                // ConsumedAt and ReplacedByTokenHash are set together or not at all, so a token
                // cannot be marked consumed without naming its successor.
                table.HasCheckConstraint(
                    "CK_refresh_sessions_replacement",
                    "(\"ConsumedAt\" IS NULL AND \"ReplacedByTokenHash\" IS NULL) OR (\"ConsumedAt\" IS NOT NULL AND \"ReplacedByTokenHash\" IS NOT NULL)");
                // Token hashes are exactly 64 characters in a 128-wide column, and a token cannot
                // name itself as its successor.
                table.HasCheckConstraint(
                    "CK_refresh_sessions_hashes",
                    "length(\"TokenHash\") = 64 AND (\"ReplacedByTokenHash\" IS NULL OR (length(\"ReplacedByTokenHash\") = 64 AND \"ReplacedByTokenHash\" <> \"TokenHash\"))");
            });

            // The token hash is the primary key, so the same hash cannot be stored twice.
            entity.HasKey(session => session.TokenHash);
            // This wider key repeats TokenHash, which is already unique on its own. It serves as
            // the target of the self-referencing replacement foreign key below, whose matching
            // forces the successor to share AccountId, PrincipalId and FamilyId.
            entity.HasAlternateKey(session => new
            {
                session.AccountId,
                session.PrincipalId,
                session.FamilyId,
                session.TokenHash,
            });
            entity.Property(session => session.TokenHash).HasMaxLength(128);
            entity.Property(session => session.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(session => session.PrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(session => session.FamilyId).HasMaxLength(200).IsRequired();
            entity.Property(session => session.DpopJkt).HasMaxLength(100).IsRequired();
            entity.Property(session => session.ReplacedByTokenHash).HasMaxLength(128);
            entity.HasIndex(session => new { session.AccountId, session.FamilyId });
            // Each successor hash is unique within an account, so one token can be named as the
            // replacement of only one predecessor.
            entity.HasIndex(session => new
                {
                    session.AccountId,
                    session.ReplacedByTokenHash,
                })
                .IsUnique();
            entity.HasIndex(session => new { session.AccountId, session.PrincipalId, session.RevokedAt });
            // Indexes ExpiresAt so that expired tokens can be selected by time.
            entity.HasIndex(session => session.ExpiresAt);
            Iso(entity.Property(session => session.IssuedAt));
            NullableIso(entity.Property(session => session.ConsumedAt));
            Iso(entity.Property(session => session.ExpiresAt));
            NullableIso(entity.Property(session => session.RevokedAt));

            // Deleting a principal deletes its refresh sessions.
            entity.HasOne(session => session.Principal)
                .WithMany(principal => principal.RefreshSessions)
                .HasForeignKey(session => new { session.AccountId, session.PrincipalId })
                .HasPrincipalKey(principal => new { principal.AccountId, principal.Id })
                .HasConstraintName("FK_refresh_session_principal")
                .OnDelete(DeleteBehavior.Cascade);

            // This is a self-reference without a navigation. A consumed row's (AccountId,
            // PrincipalId, FamilyId, ReplacedByTokenHash) must match an existing row's key, so
            // during rotation the successor row must exist no later than the old row is marked
            // consumed. While ReplacedByTokenHash is null, the reference is not checked. Restrict
            // means a token that another row names as its successor cannot be deleted before that
            // predecessor.
            entity.HasOne<CellRefreshSession>()
                .WithMany()
                .HasForeignKey(session => new
                {
                    session.AccountId,
                    session.PrincipalId,
                    session.FamilyId,
                    session.ReplacedByTokenHash,
                })
                .HasPrincipalKey(session => new
                {
                    session.AccountId,
                    session.PrincipalId,
                    session.FamilyId,
                    session.TokenHash,
                })
                .HasConstraintName("FK_refresh_session_replacement")
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Browser sessions, keyed by a hash of the session id and tied to an account, a principal
        // and a client device that must all belong to the same account.
        modelBuilder.Entity<CellBrowserSession>(entity =>
        {
            entity.ToTable("browser_sessions", table =>
            {
                table.HasCheckConstraint(
                    "CK_browser_sessions_hash",
                    "length(\"SessionIdHash\") = 64");
                table.HasCheckConstraint(
                    "CK_browser_sessions_identity",
                    "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200 AND length(\"ClientDeviceId\") BETWEEN 5 AND 200");
                // The proof public key must be exactly 44 characters in a 200-wide column.
                table.HasCheckConstraint(
                    "CK_browser_sessions_proof_key",
                    "length(\"ProofPublicKey\") = 44");
                // All four version counters start at 1.
                table.HasCheckConstraint(
                    "CK_browser_sessions_versions",
                    "\"CookieVersion\" >= 1 AND \"AccountSecurityVersion\" >= 1 AND \"CredentialVersion\" >= 1 AND \"PolicyVersion\" >= 1");
                // LastSeenAt cannot precede creation, both expiries must be strictly after
                // creation, and the idle expiry may not pass the absolute one. For example, a
                // session created at 12:00 with an absolute expiry of 20:00 accepts an idle expiry
                // of 12:30 but rejects 20:15, so any sliding extension must be capped at
                // AbsoluteExpiresAt.
                table.HasCheckConstraint(
                    "CK_browser_sessions_expiry",
                    "\"LastSeenAt\" >= \"CreatedAt\" AND \"IdleExpiresAt\" > \"CreatedAt\" AND \"AbsoluteExpiresAt\" > \"CreatedAt\" AND \"IdleExpiresAt\" <= \"AbsoluteExpiresAt\"");
                // UserVerifiedAt, when set, must lie between CreatedAt and LastSeenAt. Recording a
                // verification therefore also requires LastSeenAt to be at least that late after
                // the same write.
                table.HasCheckConstraint(
                    "CK_browser_sessions_verification",
                    "\"UserVerifiedAt\" IS NULL OR (\"UserVerifiedAt\" >= \"CreatedAt\" AND \"UserVerifiedAt\" <= \"LastSeenAt\")");
                // RevokedAt and RevocationReason go together: a revoked row needs a reason of 1 to
                // 200 characters and a revocation time no earlier than creation.
                table.HasCheckConstraint(
                    "CK_browser_sessions_revocation",
                    "(\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND \"RevokedAt\" >= \"CreatedAt\" AND length(\"RevocationReason\") BETWEEN 1 AND 200)");
            });

            entity.HasKey(session => session.SessionIdHash);
            entity.Property(session => session.SessionIdHash).HasMaxLength(64);
            entity.Property(session => session.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(session => session.PrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(session => session.ClientDeviceId).HasMaxLength(200).IsRequired();
            entity.Property(session => session.ProofPublicKey).HasMaxLength(200).IsRequired();
            entity.Property(session => session.RevocationReason).HasMaxLength(200);
            entity.HasIndex(session => new { session.AccountId, session.PrincipalId, session.RevokedAt });
            entity.HasIndex(session => new { session.AccountId, session.ClientDeviceId, session.RevokedAt });
            entity.HasIndex(session => session.IdleExpiresAt);
            entity.HasIndex(session => session.AbsoluteExpiresAt);
            Iso(entity.Property(session => session.CreatedAt));
            Iso(entity.Property(session => session.LastSeenAt));
            Iso(entity.Property(session => session.IdleExpiresAt));
            Iso(entity.Property(session => session.AbsoluteExpiresAt));
            NullableIso(entity.Property(session => session.UserVerifiedAt));
            NullableIso(entity.Property(session => session.RevokedAt));

            // The account, principal and device links each cascade, so deleting any one of the
            // three removes the session. The principal and device keys both begin with AccountId,
            // which keeps all three in one account.
            entity.HasOne(session => session.Account)
                .WithMany(account => account.BrowserSessions)
                .HasForeignKey(session => session.AccountId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasOne(session => session.Principal)
                .WithMany(principal => principal.BrowserSessions)
                .HasForeignKey(session => new { session.AccountId, session.PrincipalId })
                .HasPrincipalKey(principal => new { principal.AccountId, principal.Id })
                .HasConstraintName("FK_browser_session_principal")
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasOne(session => session.ClientDevice)
                .WithMany(device => device.BrowserSessions)
                .HasForeignKey(session => new { session.AccountId, session.ClientDeviceId })
                .HasPrincipalKey(device => new { device.AccountId, device.Id })
                .HasConstraintName("FK_browser_session_device")
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Device pairings move from waiting to claimed and then to approved, cancelled or expired.
        // The payload constraint below ties the columns that may be set to each state.
        modelBuilder.Entity<CellDevicePairing>(entity =>
        {
            entity.ToTable("device_pairings", table =>
            {
                // Id starts with the five-character prefix and is 6 to 200 characters long, so the
                // prefix alone is rejected.
                table.HasCheckConstraint(
                    "CK_device_pairings_identity",
                    "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'pair_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApprovingDeviceId\") BETWEEN 5 AND 200");
                table.HasCheckConstraint(
                    "CK_device_pairings_state",
                    "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");
                table.HasCheckConstraint(
                    "CK_device_pairings_expiry",
                    "\"ExpiresAt\" > \"CreatedAt\"");
                table.HasCheckConstraint(
                    "CK_device_pairings_consumed",
                    "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");
                // Once a pairing is terminal, ConsumedAt is placed relative to ExpiresAt: approved
                // or cancelled no later than expiry, expired at or after it. For example, with
                // ExpiresAt at 10:05, an 'expired' row needs a ConsumedAt of 10:05 or later.
                table.HasCheckConstraint(
                    "CK_device_pairings_terminal_time",
                    "(\"State\" IN ('approved', 'cancelled') AND \"ConsumedAt\" <= \"ExpiresAt\") OR (\"State\" = 'expired' AND \"ConsumedAt\" >= \"ExpiresAt\") OR \"State\" IN ('waiting', 'claimed')");
                // Each state fixes which columns are filled. Waiting has no keys, product,
                // consumption time, enrolled device or content key. Claimed adds both public keys
                // and the product. Approved also adds ConsumedAt, EnrolledDeviceId and
                // EncryptedContentKey. Cancelled and expired have ConsumedAt but neither an
                // enrolled device nor a content key, while their keys may be present or absent. A
                // state change must therefore write State and these columns in one update.
                table.HasCheckConstraint(
                    "CK_device_pairings_payload",
                    @"(""State"" = 'waiting' AND ""SigningPublicKey"" IS NULL AND ""KeyExchangePublicKey"" IS NULL
    AND ""Product"" IS NULL AND ""ConsumedAt"" IS NULL AND ""EnrolledDeviceId"" IS NULL
    AND ""EncryptedContentKey"" IS NULL)
OR (""State"" = 'claimed' AND ""SigningPublicKey"" IS NOT NULL AND ""KeyExchangePublicKey"" IS NOT NULL
    AND ""Product"" IS NOT NULL AND ""ConsumedAt"" IS NULL AND ""EnrolledDeviceId"" IS NULL
    AND ""EncryptedContentKey"" IS NULL)
OR (""State"" = 'approved' AND ""SigningPublicKey"" IS NOT NULL AND ""KeyExchangePublicKey"" IS NOT NULL
    AND ""Product"" IS NOT NULL AND ""ConsumedAt"" IS NOT NULL AND ""EnrolledDeviceId"" IS NOT NULL
    AND ""EncryptedContentKey"" IS NOT NULL)
OR (""State"" IN ('cancelled', 'expired') AND ""ConsumedAt"" IS NOT NULL
    AND ""EnrolledDeviceId"" IS NULL AND ""EncryptedContentKey"" IS NULL)");
                // A product, once set, follows the same rules as on client devices: it must be
                // non-empty and never the reserved name in any letter case.
                table.HasCheckConstraint(
                    "CK_device_pairings_product",
                    "\"Product\" IS NULL OR (length(\"Product\") > 0 AND lower(\"Product\") <> 'dramenex-daemon')");
                // The claim secret hash is always exactly 44 characters, and each public key, when
                // present, is too.
                table.HasCheckConstraint(
                    "CK_device_pairings_hashes",
                    "length(\"ClaimSecretHash\") = 44 AND (\"SigningPublicKey\" IS NULL OR length(\"SigningPublicKey\") = 44) AND (\"KeyExchangePublicKey\" IS NULL OR length(\"KeyExchangePublicKey\") = 44)");
                // When both keys are present, they must differ.
                table.HasCheckConstraint(
                    "CK_device_pairings_distinct_keys",
                    "\"SigningPublicKey\" IS NULL OR \"KeyExchangePublicKey\" IS NULL OR \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");
                // The content key, when present, is 1 to 5500 characters, the same as the column
                // width.
                table.HasCheckConstraint(
                    "CK_device_pairings_content_key",
                    "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");
            });

            entity.HasKey(pairing => pairing.Id);
            entity.Property(pairing => pairing.Id).HasMaxLength(200);
            entity.Property(pairing => pairing.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(pairing => pairing.ApprovingDeviceId).HasMaxLength(200).IsRequired();
            entity.Property(pairing => pairing.ClaimSecretHash).HasMaxLength(128).IsRequired();
            entity.Property(pairing => pairing.State).HasMaxLength(20).IsRequired();
            entity.Property(pairing => pairing.SigningPublicKey).HasMaxLength(200);
            entity.Property(pairing => pairing.KeyExchangePublicKey).HasMaxLength(200);
            entity.Property(pairing => pairing.Product).HasMaxLength(80);
            entity.Property(pairing => pairing.Platform).HasMaxLength(80);
            entity.Property(pairing => pairing.Label).HasMaxLength(200);
            entity.Property(pairing => pairing.EnrolledDeviceId).HasMaxLength(200);
            entity.Property(pairing => pairing.EncryptedContentKey).HasMaxLength(5500);
            // No two pairings can share a claim secret hash.
            entity.HasIndex(pairing => pairing.ClaimSecretHash).IsUnique();
            // Public keys are unique among the pairings that have them; waiting rows, whose keys
            // are null, fall outside these filters.
            entity.HasIndex(pairing => pairing.SigningPublicKey)
                .IsUnique()
                .HasFilter("\"SigningPublicKey\" IS NOT NULL");
            entity.HasIndex(pairing => pairing.KeyExchangePublicKey)
                .IsUnique()
                .HasFilter("\"KeyExchangePublicKey\" IS NOT NULL");
            entity.HasIndex(pairing => new { pairing.AccountId, pairing.State, pairing.ExpiresAt });
            entity.HasIndex(pairing => new { pairing.State, pairing.ExpiresAt });
            // A device can be the enrolled result of only one pairing per account.
            entity.HasIndex(pairing => new { pairing.AccountId, pairing.EnrolledDeviceId })
                .IsUnique()
                .HasFilter("\"EnrolledDeviceId\" IS NOT NULL");
            Iso(entity.Property(pairing => pairing.CreatedAt));
            Iso(entity.Property(pairing => pairing.ExpiresAt));
            NullableIso(entity.Property(pairing => pairing.ConsumedAt));

            // Deleting the approving device deletes its pairings. Both device references include
            // AccountId, so the approver and the enrolled device belong to the pairing's account.
            entity.HasOne<CellClientDevice>()
                .WithMany()
                .HasForeignKey(pairing => new { pairing.AccountId, pairing.ApprovingDeviceId })
                .HasPrincipalKey(device => new { device.AccountId, device.Id })
                .HasConstraintName("FK_device_pairing_approver")
                .OnDelete(DeleteBehavior.Cascade);

            // With Restrict, a device named as EnrolledDeviceId cannot be deleted while the
            // pairing row exists. The reference is not checked while EnrolledDeviceId is null,
            // which the payload constraint requires in every state except approved.
            entity.HasOne<CellClientDevice>()
                .WithMany()
                .HasForeignKey(pairing => new { pairing.AccountId, pairing.EnrolledDeviceId })
                .HasPrincipalKey(device => new { device.AccountId, device.Id })
                .HasConstraintName("FK_device_pairing_enrolled_device")
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Recovery challenges issued against a recovery credential.
        modelBuilder.Entity<CellRecoveryChallenge>(entity =>
        {
            entity.ToTable("recovery_challenges", table =>
            {
                // Id starts with the four-character prefix. RecoveryCredentialId uses the same 1
                // to 300 range as the credential's Id.
                table.HasCheckConstraint(
                    "CK_recovery_challenges_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'rch_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RecoveryCredentialId\") BETWEEN 1 AND 300");
                table.HasCheckConstraint(
                    "CK_recovery_challenges_expiry",
                    "\"ExpiresAt\" > \"CreatedAt\"");
                // A challenge can only be marked consumed within its validity window, from
                // CreatedAt to ExpiresAt inclusive.
                table.HasCheckConstraint(
                    "CK_recovery_challenges_consumed",
                    "\"ConsumedAt\" IS NULL OR (\"ConsumedAt\" >= \"CreatedAt\" AND \"ConsumedAt\" <= \"ExpiresAt\")");
                // Value is exactly 44 characters, and the unique index below keeps two challenges
                // from sharing it.
                table.HasCheckConstraint(
                    "CK_recovery_challenges_value",
                    "length(\"Value\") = 44");
            });

            entity.HasKey(challenge => challenge.Id);
            entity.Property(challenge => challenge.Id).HasMaxLength(200);
            entity.Property(challenge => challenge.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(challenge => challenge.RecoveryCredentialId).HasMaxLength(300).IsRequired();
            entity.Property(challenge => challenge.Value).HasMaxLength(200).IsRequired();
            entity.HasIndex(challenge => new { challenge.AccountId, challenge.ExpiresAt, challenge.ConsumedAt });
            entity.HasIndex(challenge => challenge.Value).IsUnique();
            Iso(entity.Property(challenge => challenge.CreatedAt));
            Iso(entity.Property(challenge => challenge.ExpiresAt));
            NullableIso(entity.Property(challenge => challenge.ConsumedAt));

            // The foreign key matches (AccountId, RecoveryCredentialId) against the credential's
            // alternate key, so a challenge can only point at a credential of its own account.
            // Deleting the credential deletes its challenges.
            entity.HasOne(challenge => challenge.RecoveryCredential)
                .WithMany(credential => credential.Challenges)
                .HasForeignKey(challenge => new
                {
                    challenge.AccountId,
                    challenge.RecoveryCredentialId,
                })
                .HasPrincipalKey(credential => new
                {
                    credential.AccountId,
                    credential.Id,
                })
                .HasConstraintName("FK_recovery_challenge_credential")
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Security audit events per account, each with an optional actor principal.
        modelBuilder.Entity<CellSecurityAuditEvent>(entity =>
        {
            entity.ToTable("security_audit_events", table =>
            {
                // Id must start with the four-character prefix and be 5 to 200 characters long.
                table.HasCheckConstraint(
                    "CK_security_audit_events_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'aud_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                // ActorKind is one of seven values, and the second half compares two booleans:
                // ActorPrincipalId is set exactly when the kind is one of the five principal
                // kinds. For example, 'system' with a principal id fails because false does not
                // equal true, and 'client' without one fails the other way. 'recovery' and
                // 'system' must leave the id null.
                table.HasCheckConstraint(
                    "CK_security_audit_events_actor",
                    "\"ActorKind\" IN ('client', 'machine', 'extension-service', 'platform', 'workflow', 'recovery', 'system') AND ((\"ActorKind\" IN ('client', 'machine', 'extension-service', 'platform', 'workflow')) = (\"ActorPrincipalId\" IS NOT NULL))");
                table.HasCheckConstraint(
                    "CK_security_audit_events_outcome",
                    "\"Outcome\" IN ('success', 'failure', 'denied')");
                // EventType is 1 to 120 characters. MetadataJson is 2 to 8000 characters, so '{}'
                // is the shortest value that passes. ResourceIdHash, when present, is exactly 64
                // characters.
                table.HasCheckConstraint(
                    "CK_security_audit_events_payload",
                    "length(\"EventType\") BETWEEN 1 AND 120 AND length(\"MetadataJson\") BETWEEN 2 AND 8000 AND (\"ResourceIdHash\" IS NULL OR length(\"ResourceIdHash\") = 64)");
            });

            entity.HasKey(audit => audit.Id);
            entity.Property(audit => audit.Id).HasMaxLength(200);
            entity.Property(audit => audit.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(audit => audit.ActorPrincipalId).HasMaxLength(200);
            entity.Property(audit => audit.ActorKind).HasMaxLength(20).IsRequired();
            entity.Property(audit => audit.EventType).HasMaxLength(120).IsRequired();
            entity.Property(audit => audit.Outcome).HasMaxLength(20).IsRequired();
            entity.Property(audit => audit.ResourceKind).HasMaxLength(80);
            entity.Property(audit => audit.ResourceIdHash).HasMaxLength(64);
            entity.Property(audit => audit.MetadataJson).HasMaxLength(8000).IsRequired();
            // All three indexes start with AccountId and end with CreatedAt, serving per-account
            // reads ordered by time, optionally narrowed by event type or actor.
            entity.HasIndex(audit => new { audit.AccountId, audit.CreatedAt });
            entity.HasIndex(audit => new { audit.AccountId, audit.EventType, audit.CreatedAt });
            entity.HasIndex(audit => new
            {
                audit.AccountId,
                audit.ActorPrincipalId,
                audit.CreatedAt,
            });
            Iso(entity.Property(audit => audit.CreatedAt));

            entity.HasOne(audit => audit.Account)
                .WithMany(account => account.SecurityAuditEvents)
                .HasForeignKey(audit => audit.AccountId)
                .OnDelete(DeleteBehavior.Cascade);

            // The actor link matches (AccountId, ActorPrincipalId), so an actor must belong to the
            // event's account. With Restrict, a principal that appears as an actor cannot be
            // deleted while those events remain. Rows with a null ActorPrincipalId are not
            // checked.
            entity.HasOne(audit => audit.ActorPrincipal)
                .WithMany(principal => principal.SecurityAuditEvents)
                .HasForeignKey(audit => new { audit.AccountId, audit.ActorPrincipalId })
                .HasPrincipalKey(principal => new { principal.AccountId, principal.Id })
                .HasConstraintName("FK_security_audit_actor")
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Machine pairings differ from device pairings: the machine's keys and project root are
        // present from the start, and the pairing has no account while it is waiting.
        modelBuilder.Entity<CellMachinePairing>(entity =>
        {
            entity.ToTable("machine_pairings", table =>
            {
                // Id starts with the six-character prefix and is 7 to 200 characters long, so at
                // least one character follows it.
                table.HasCheckConstraint(
                    "CK_machine_pairings_identity",
                    "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'mpair_'");
                table.HasCheckConstraint(
                    "CK_machine_pairings_state",
                    "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");
                table.HasCheckConstraint(
                    "CK_machine_pairings_expiry",
                    "\"ExpiresAt\" > \"CreatedAt\"");
                // All three values are required and exactly 44 characters long, and the two public
                // keys must differ.
                table.HasCheckConstraint(
                    "CK_machine_pairings_keys",
                    "length(\"ClaimSecretHash\") = 44 AND length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");
                table.HasCheckConstraint(
                    "CK_machine_pairings_project_root",
                    "length(\"ProjectRoot\") BETWEEN 1 AND 2000");
                table.HasCheckConstraint(
                    "CK_machine_pairings_host_instance",
                    "\"HostInstanceId\" IS NULL OR (length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_')");
                // AccountId and ApprovingDeviceId are null together or set together, so any row
                // with an account also records an approving device.
                table.HasCheckConstraint(
                    "CK_machine_pairings_owner",
                    "(\"AccountId\" IS NULL AND \"ApprovingDeviceId\" IS NULL) OR (\"AccountId\" IS NOT NULL AND \"ApprovingDeviceId\" IS NOT NULL)");
                table.HasCheckConstraint(
                    "CK_machine_pairings_consumed",
                    "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");
                table.HasCheckConstraint(
                    "CK_machine_pairings_content_key",
                    "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");
                // Waiting rows have no account. Claimed rows gain an account, and through the
                // owner constraint an approving device. Approved rows add ConsumedAt,
                // EnrolledMachineId and EncryptedContentKey. Cancelled and expired rows have
                // ConsumedAt only, with or without an account.
                table.HasCheckConstraint(
                    "CK_machine_pairings_payload",
                    @"(""State"" = 'waiting' AND ""AccountId"" IS NULL AND ""ConsumedAt"" IS NULL
    AND ""EnrolledMachineId"" IS NULL AND ""EncryptedContentKey"" IS NULL)
OR (""State"" = 'claimed' AND ""AccountId"" IS NOT NULL AND ""ConsumedAt"" IS NULL
    AND ""EnrolledMachineId"" IS NULL AND ""EncryptedContentKey"" IS NULL)
OR (""State"" = 'approved' AND ""AccountId"" IS NOT NULL AND ""ConsumedAt"" IS NOT NULL
    AND ""EnrolledMachineId"" IS NOT NULL AND ""EncryptedContentKey"" IS NOT NULL)
OR (""State"" IN ('cancelled', 'expired') AND ""ConsumedAt"" IS NOT NULL
    AND ""EnrolledMachineId"" IS NULL AND ""EncryptedContentKey"" IS NULL)");
                // This is the same timing rule as for device pairings: approved or cancelled rows
                // are consumed by ExpiresAt, and expired rows at or after it.
                table.HasCheckConstraint(
                    "CK_machine_pairings_terminal_time",
                    "(\"State\" IN ('approved', 'cancelled') AND \"ConsumedAt\" <= \"ExpiresAt\") OR (\"State\" = 'expired' AND \"ConsumedAt\" >= \"ExpiresAt\") OR \"State\" IN ('waiting', 'claimed')");
            });

            entity.HasKey(pairing => pairing.Id);
            entity.Property(pairing => pairing.Id).HasMaxLength(200);
            entity.Property(pairing => pairing.ClaimSecretHash).HasMaxLength(128).IsRequired();
            entity.Property(pairing => pairing.State).HasMaxLength(20).IsRequired();
            entity.Property(pairing => pairing.SigningPublicKey).HasMaxLength(200).IsRequired();
            entity.Property(pairing => pairing.KeyExchangePublicKey).HasMaxLength(200).IsRequired();
            entity.Property(pairing => pairing.Platform).HasMaxLength(80);
            entity.Property(pairing => pairing.HostInstanceId).HasMaxLength(80);
            entity.Property(pairing => pairing.ProjectRoot).HasMaxLength(2000).IsRequired();
            entity.Property(pairing => pairing.Label).HasMaxLength(200);
            entity.Property(pairing => pairing.AccountId).HasMaxLength(200);
            entity.Property(pairing => pairing.ApprovingDeviceId).HasMaxLength(200);
            entity.Property(pairing => pairing.EnrolledMachineId).HasMaxLength(200);
            entity.Property(pairing => pairing.EncryptedContentKey).HasMaxLength(5500);
            // The claim secret hash and both public keys are unique across all machine pairings,
            // with no filter, because none of them is ever null.
            entity.HasIndex(pairing => pairing.ClaimSecretHash).IsUnique();
            entity.HasIndex(pairing => new { pairing.State, pairing.ExpiresAt });
            entity.HasIndex(pairing => new { pairing.AccountId, pairing.State, pairing.ExpiresAt });
            entity.HasIndex(pairing => pairing.SigningPublicKey).IsUnique();
            entity.HasIndex(pairing => pairing.KeyExchangePublicKey).IsUnique();
            // A machine membership can be the enrolled result of only one pairing per account.
            entity.HasIndex(pairing => new { pairing.AccountId, pairing.EnrolledMachineId })
                .IsUnique()
                .HasFilter("\"EnrolledMachineId\" IS NOT NULL");
            Iso(entity.Property(pairing => pairing.CreatedAt));
            Iso(entity.Property(pairing => pairing.ExpiresAt));
            NullableIso(entity.Property(pairing => pairing.ConsumedAt));

            // Deleting the approving device deletes the pairings it approved. While a pairing is
            // still waiting, its null AccountId leaves both references unchecked.
            entity.HasOne<CellClientDevice>()
                .WithMany()
                .HasForeignKey(pairing => new { pairing.AccountId, pairing.ApprovingDeviceId })
                .HasPrincipalKey(device => new { device.AccountId, device.Id })
                .HasConstraintName("FK_machine_pairing_approver")
                .OnDelete(DeleteBehavior.Cascade);

            // With Restrict, an enrolled membership cannot be deleted while its pairing row
            // remains.
            entity.HasOne<CellMachineMembership>()
                .WithMany()
                .HasForeignKey(pairing => new { pairing.AccountId, pairing.EnrolledMachineId })
                .HasPrincipalKey(machine => new { machine.AccountId, machine.Id })
                .HasConstraintName("FK_machine_pairing_enrolled_machine")
                .OnDelete(DeleteBehavior.Restrict);
        });
    }
}
