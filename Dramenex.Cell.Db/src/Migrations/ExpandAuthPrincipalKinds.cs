/*
 * Widens the allowed credential kinds on auth_principals from client and machine to also include
 * extension-service, platform and workflow, and widens the security audit actor check to match. Up
 * applies the open constraint texts and Down applies the closed ones. Each picks its path by
 * provider: SQLite tables are rebuilt with the new CHECK text, while other providers drop and
 * re-add the named check constraints. Down needs every row to fit the closed sets, since the added
 * check, or the copy into a rebuilt SQLite table, rejects rows holding the wider kinds.
 */
using System;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Expands the closed credential kind contract for platform, Extension Service,
/// and workflow principals. The audit actor invariant is expanded to match while
/// keeping principal-id pairing.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20260912140000_ExpandAuthPrincipalKinds")]
public class ExpandAuthPrincipalKinds : Migration
{
    /// <summary>
    /// Raw string literals holding only the CHECK body; they are passed to AddCheckConstraint as
    /// is, or interpolated into CHECK (...) in the SQLite rebuild.
    /// </summary>
    private const string PrincipalKindsOpen = """
        "Kind" IN ('client', 'machine', 'extension-service', 'platform', 'workflow')
        """;

    private const string PrincipalKindsClosed = """
        "Kind" IN ('client', 'machine')
        """;

    /// <summary>
    /// Two clauses: ActorKind must be one of seven values, and a principal id must be present
    /// exactly when the kind is a principal kind. For example, 'workflow' with a null
    /// ActorPrincipalId fails, and so does 'system' with a non-null one.
    /// </summary>
    private const string AuditActorOpen = """
        "ActorKind" IN ('client', 'machine', 'extension-service', 'platform', 'workflow', 'recovery', 'system') AND (("ActorKind" IN ('client', 'machine', 'extension-service', 'platform', 'workflow')) = ("ActorPrincipalId" IS NOT NULL))
        """;

    /// <summary>
    /// Same pairing rule limited to the two original principal kinds, so a row with ActorKind
    /// 'platform' fails both clauses.
    /// </summary>
    private const string AuditActorClosed = """
        "ActorKind" IN ('client', 'machine', 'recovery', 'system') AND (("ActorKind" IN ('client', 'machine')) = ("ActorPrincipalId" IS NOT NULL))
        """;

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SQLite gets a full table rebuild with the new constraint text baked into the new table
        // definition.
        if (IsSqlite(migrationBuilder))
        {
            RebuildSqliteTables(migrationBuilder, PrincipalKindsOpen, AuditActorOpen);
            return;
        }
        // The constraint is dropped and re-added under the same name, so later migrations can
        // still refer to it by that name.
        migrationBuilder.DropCheckConstraint("CK_auth_principals_kind", "auth_principals");
        migrationBuilder.AddCheckConstraint("CK_auth_principals_kind", "auth_principals", PrincipalKindsOpen);
        migrationBuilder.DropCheckConstraint("CK_security_audit_events_actor", "security_audit_events");
        migrationBuilder.AddCheckConstraint("CK_security_audit_events_actor", "security_audit_events", AuditActorOpen);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        if (IsSqlite(migrationBuilder))
        {
            RebuildSqliteTables(migrationBuilder, PrincipalKindsClosed, AuditActorClosed);
            return;
        }
        // Down reverses Up's order, restoring the audit actor check before the principal kind
        // check.
        migrationBuilder.DropCheckConstraint("CK_security_audit_events_actor", "security_audit_events");
        migrationBuilder.AddCheckConstraint("CK_security_audit_events_actor", "security_audit_events", AuditActorClosed);
        migrationBuilder.DropCheckConstraint("CK_auth_principals_kind", "auth_principals");
        migrationBuilder.AddCheckConstraint("CK_auth_principals_kind", "auth_principals", PrincipalKindsClosed);
    }

    /// <summary>
    /// Compared ordinally against the exact SQLite provider name; any other provider, or a null
    /// ActiveProvider, takes the drop-and-add path.
    /// </summary>
    private static bool IsSqlite(MigrationBuilder migrationBuilder) =>
        string.Equals(migrationBuilder.ActiveProvider, "Microsoft.EntityFrameworkCore.Sqlite", StringComparison.Ordinal);

    private static void RebuildSqliteTables(
        MigrationBuilder migrationBuilder,
        string kindConstraint,
        string actorConstraint)
    {
        // auth_principals is rebuilt first; the audit table's FK_security_audit_actor references
        // its (AccountId, Id) pair.
        RebuildAuthPrincipals(migrationBuilder, kindConstraint);
        RebuildSecurityAuditEvents(migrationBuilder, actorConstraint);
    }

    private static void RebuildAuthPrincipals(MigrationBuilder migrationBuilder, string kindConstraint)
    {
        migrationBuilder.Sql($"""
PRAGMA foreign_keys=OFF;
CREATE TABLE "auth_principals_kind_expand" (
    "Id" TEXT NOT NULL,
    "AccountId" TEXT NOT NULL,
    "Kind" TEXT NOT NULL,
    "SigningPublicKey" TEXT NOT NULL,
    "KeyExchangePublicKey" TEXT NOT NULL,
    "CredentialVersion" INTEGER NOT NULL,
    "CreatedAt" TEXT NOT NULL,
    "LastSeenAt" TEXT NULL,
    "RevokedAt" TEXT NULL,
    CONSTRAINT "PK_auth_principals" PRIMARY KEY ("Id"),
    CONSTRAINT "AK_auth_principals_AccountId_Id" UNIQUE ("AccountId", "Id"),
    CONSTRAINT "AK_auth_principals_AccountId_Id_Kind" UNIQUE ("AccountId", "Id", "Kind"),
    CONSTRAINT "CK_auth_principals_identity" CHECK (length("Id") BETWEEN 5 AND 200 AND length("AccountId") BETWEEN 5 AND 200),
    CONSTRAINT "CK_auth_principals_keys" CHECK (length("SigningPublicKey") = 44 AND length("KeyExchangePublicKey") = 44 AND "SigningPublicKey" <> "KeyExchangePublicKey"),
    CONSTRAINT "CK_auth_principals_kind" CHECK ({kindConstraint}),
    CONSTRAINT "CK_auth_principals_lifecycle" CHECK (("LastSeenAt" IS NULL OR "LastSeenAt" >= "CreatedAt") AND ("RevokedAt" IS NULL OR "RevokedAt" >= "CreatedAt")),
    CONSTRAINT "CK_auth_principals_version" CHECK ("CredentialVersion" >= 1),
    CONSTRAINT "FK_auth_principals_accounts_AccountId" FOREIGN KEY ("AccountId") REFERENCES "accounts" ("Id") ON DELETE CASCADE
);
INSERT INTO "auth_principals_kind_expand"
SELECT "Id", "AccountId", "Kind", "SigningPublicKey", "KeyExchangePublicKey",
       "CredentialVersion", "CreatedAt", "LastSeenAt", "RevokedAt"
FROM "auth_principals";
DROP TABLE "auth_principals";
ALTER TABLE "auth_principals_kind_expand" RENAME TO "auth_principals";
CREATE INDEX "IX_auth_principals_AccountId_Kind_RevokedAt"
    ON "auth_principals" ("AccountId", "Kind", "RevokedAt");
CREATE INDEX "IX_auth_principals_AccountId_LastSeenAt"
    ON "auth_principals" ("AccountId", "LastSeenAt");
CREATE UNIQUE INDEX "IX_auth_principals_KeyExchangePublicKey"
    ON "auth_principals" ("KeyExchangePublicKey");
CREATE UNIQUE INDEX "IX_auth_principals_SigningPublicKey"
    ON "auth_principals" ("SigningPublicKey");
PRAGMA foreign_keys=ON;
""", suppressTransaction: true);
    }

    private static void RebuildSecurityAuditEvents(MigrationBuilder migrationBuilder, string actorConstraint)
    {
        // Same rebuild pattern for the audit table, with the actor check swapped in. The composite
        // actor foreign key uses ON DELETE RESTRICT. Rows with a null ActorPrincipalId, the
        // recovery and system actors, are not checked against auth_principals by that key, so only
        // principal actors must match an existing (AccountId, Id) pair.
        migrationBuilder.Sql($"""
PRAGMA foreign_keys=OFF;
CREATE TABLE "security_audit_events_actor_expand" (
    "Id" TEXT NOT NULL,
    "AccountId" TEXT NOT NULL,
    "ActorPrincipalId" TEXT NULL,
    "ActorKind" TEXT NOT NULL,
    "EventType" TEXT NOT NULL,
    "Outcome" TEXT NOT NULL,
    "ResourceKind" TEXT NULL,
    "ResourceIdHash" TEXT NULL,
    "MetadataJson" TEXT NOT NULL,
    "CreatedAt" TEXT NOT NULL,
    CONSTRAINT "PK_security_audit_events" PRIMARY KEY ("Id"),
    CONSTRAINT "CK_security_audit_events_actor" CHECK ({actorConstraint}),
    CONSTRAINT "CK_security_audit_events_identity" CHECK (length("Id") BETWEEN 5 AND 200 AND substr("Id", 1, 4) = 'aud_' AND length("AccountId") BETWEEN 5 AND 200),
    CONSTRAINT "CK_security_audit_events_outcome" CHECK ("Outcome" IN ('success', 'failure', 'denied')),
    CONSTRAINT "CK_security_audit_events_payload" CHECK (length("EventType") BETWEEN 1 AND 120 AND length("MetadataJson") BETWEEN 2 AND 8000 AND ("ResourceIdHash" IS NULL OR length("ResourceIdHash") = 64)),
    CONSTRAINT "FK_security_audit_actor" FOREIGN KEY ("AccountId", "ActorPrincipalId") REFERENCES "auth_principals" ("AccountId", "Id") ON DELETE RESTRICT,
    CONSTRAINT "FK_security_audit_events_accounts_AccountId" FOREIGN KEY ("AccountId") REFERENCES "accounts" ("Id") ON DELETE CASCADE
);
INSERT INTO "security_audit_events_actor_expand"
SELECT "Id", "AccountId", "ActorPrincipalId", "ActorKind", "EventType", "Outcome",
       "ResourceKind", "ResourceIdHash", "MetadataJson", "CreatedAt"
FROM "security_audit_events";
DROP TABLE "security_audit_events";
ALTER TABLE "security_audit_events_actor_expand" RENAME TO "security_audit_events";
CREATE INDEX "IX_security_audit_events_AccountId_ActorPrincipalId_CreatedAt"
    ON "security_audit_events" ("AccountId", "ActorPrincipalId", "CreatedAt");
CREATE INDEX "IX_security_audit_events_AccountId_CreatedAt"
    ON "security_audit_events" ("AccountId", "CreatedAt");
CREATE INDEX "IX_security_audit_events_AccountId_EventType_CreatedAt"
    ON "security_audit_events" ("AccountId", "EventType", "CreatedAt");
PRAGMA foreign_keys=ON;
""", suppressTransaction: true);
    }
}
