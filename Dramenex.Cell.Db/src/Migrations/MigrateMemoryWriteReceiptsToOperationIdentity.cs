/*
 * Rebuilds the memory write receipts table so that each receipt is keyed by account and operation
 * instead of by a single receipt id. Up copies every old row into the new shape, and Down maps
 * rows back to the old shape. Each direction follows the same order: create a side table, copy and
 * convert the rows, drop the old table, rename the side table, then recreate the indexes. Both SQL
 * batches pass suppressTransaction false, so EF Core runs each batch inside the migration
 * transaction and a failed copy leaves the old table in place.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20260928150000_MigrateMemoryWriteReceiptsToOperationIdentity")]
public partial class MigrateMemoryWriteReceiptsToOperationIdentity : Migration
{
    /// <summary>
    /// On PostgreSQL the old primary key constraint is renamed first, so the new table can reuse
    /// the name PK_memory_write_receipts.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // PostgreSQL names a primary key's index in the schema, so the old table's key gives up its
        // name before the rebuilt table takes it.
        if (migrationBuilder.IsNpgsql())
        {
            migrationBuilder.Sql("ALTER TABLE \"memory_write_receipts\" RENAME CONSTRAINT \"PK_memory_write_receipts\" TO \"PK_memory_write_receipts_old\";");
        }

        // The old Id becomes OperationId, and SourceKind becomes EntityType. Empty WorkspaceId,
        // LastCheckError and Error strings count as absent, since the new checks demand length at
        // least 1 or NULL. LastError takes LastCheckError first and falls back to Error; for
        // example, '' and 'timeout' give 'timeout', and '' with '' gives NULL. Provider and
        // LastError are cut to 40 and 2000 characters to pass the checks. ResolvedAt gets
        // UpdatedAt only for the indexed and failed statuses. The claim, poll and provider memory
        // columns start as NULL.
        migrationBuilder.Sql("""
CREATE TABLE "memory_write_receipts_v2" (
    "AccountId" TEXT NOT NULL,
    "OperationId" TEXT NOT NULL,
    "WorkspaceId" TEXT NULL,
    "Provider" TEXT NOT NULL,
    "EntityType" TEXT NOT NULL,
    "Status" TEXT NOT NULL,
    "ProviderEventId" TEXT NULL,
    "ProviderMemoryId" TEXT NULL,
    "AttemptCount" INTEGER NOT NULL,
    "ClaimOwner" TEXT NULL,
    "ClaimLeaseExpiresAt" BIGINT NULL,
    "NextPollAt" BIGINT NULL,
    "LastError" TEXT NULL,
    "CreatedAt" BIGINT NOT NULL,
    "UpdatedAt" BIGINT NOT NULL,
    "ResolvedAt" BIGINT NULL,
    CONSTRAINT "PK_memory_write_receipts" PRIMARY KEY ("AccountId", "OperationId"),
    CONSTRAINT "CK_memory_write_receipts_identity" CHECK (length("AccountId") BETWEEN 5 AND 200 AND length("OperationId") BETWEEN 1 AND 200 AND ("WorkspaceId" IS NULL OR length("WorkspaceId") BETWEEN 1 AND 200) AND length("Provider") BETWEEN 1 AND 40 AND length("EntityType") BETWEEN 1 AND 80),
    CONSTRAINT "CK_memory_write_receipts_status" CHECK ("Status" IN ('pending', 'indexed', 'failed', 'outcome_unknown')),
    CONSTRAINT "CK_memory_write_receipts_payload" CHECK (("ProviderEventId" IS NULL OR length("ProviderEventId") BETWEEN 1 AND 500) AND ("ProviderMemoryId" IS NULL OR length("ProviderMemoryId") BETWEEN 1 AND 500) AND "AttemptCount" >= 0 AND ("ClaimOwner" IS NULL OR length("ClaimOwner") BETWEEN 1 AND 300) AND ("LastError" IS NULL OR length("LastError") BETWEEN 1 AND 2000) AND "CreatedAt" >= 0 AND "UpdatedAt" >= "CreatedAt" AND ("ResolvedAt" IS NULL OR "ResolvedAt" >= "CreatedAt"))
);

INSERT INTO "memory_write_receipts_v2" (
    "AccountId", "OperationId", "WorkspaceId", "Provider", "EntityType", "Status",
    "ProviderEventId", "ProviderMemoryId", "AttemptCount", "ClaimOwner",
    "ClaimLeaseExpiresAt", "NextPollAt", "LastError", "CreatedAt", "UpdatedAt", "ResolvedAt")
SELECT
    "AccountId",
    "Id",
    NULLIF("WorkspaceId", ''),
    substr("Provider", 1, 40),
    "SourceKind",
    "Status",
    "ProviderEventId",
    NULL,
    "ReconcileAttempts",
    NULL,
    NULL,
    NULL,
    substr(COALESCE(NULLIF("LastCheckError", ''), NULLIF("Error", '')), 1, 2000),
    "CreatedAt",
    "UpdatedAt",
    CASE WHEN "Status" IN ('indexed', 'failed') THEN "UpdatedAt" ELSE NULL END
FROM "memory_write_receipts";

DROP TABLE "memory_write_receipts";
ALTER TABLE "memory_write_receipts_v2" RENAME TO "memory_write_receipts";

CREATE INDEX "IX_memory_write_receipts_status_next_poll"
    ON "memory_write_receipts" ("Status", "NextPollAt");
CREATE INDEX "IX_memory_write_receipts_account_workspace"
    ON "memory_write_receipts" ("AccountId", "WorkspaceId");
""", suppressTransaction: false);
    }

    /// <summary>
    /// Converts the new rows back to the legacy layout. Columns the legacy table lacks, such as
    /// ResolvedAt, ProviderMemoryId and the claim fields, are not carried over.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The ranked CTE supports two legacy rules: Id is the sole key, and (Provider,
        // ProviderEventId) must be unique and non-null. OperationId is kept as Id only when it
        // starts with 'mwr_', has a length of 5 to 200, and appears under a single account.
        // Otherwise Id gets 'mwr_' plus 64 hex characters from 32 random bytes. Among rows that
        // share a provider event, only the earliest by CreatedAt, AccountId, OperationId keeps
        // ProviderEventId; later rows and NULL ids get 'legacy:account:operation', cut to 500
        // characters. The outcome_unknown status becomes failed, and any EntityType other than
        // code_note becomes fact.
        migrationBuilder.Sql("""
CREATE TABLE "memory_write_receipts_legacy" (
    "Id" TEXT NOT NULL,
    "AccountId" TEXT NOT NULL,
    "WorkspaceId" TEXT NULL,
    "Provider" TEXT NOT NULL,
    "ProviderEventId" TEXT NOT NULL,
    "Status" TEXT NOT NULL,
    "SourceKind" TEXT NOT NULL,
    "SourceId" TEXT NULL,
    "Error" TEXT NULL,
    "ReconcileAttempts" INTEGER NOT NULL,
    "LastCheckedAt" BIGINT NULL,
    "LastCheckError" TEXT NULL,
    "CreatedAt" BIGINT NOT NULL,
    "UpdatedAt" BIGINT NOT NULL,
    CONSTRAINT "PK_memory_write_receipts" PRIMARY KEY ("Id"),
    CONSTRAINT "CK_memory_write_receipts_identity" CHECK (length("Id") BETWEEN 5 AND 200 AND substr("Id", 1, 4) = 'mwr_' AND length("AccountId") BETWEEN 5 AND 200 AND length("Provider") BETWEEN 1 AND 80 AND length("ProviderEventId") BETWEEN 1 AND 500),
    CONSTRAINT "CK_memory_write_receipts_status" CHECK ("Status" IN ('pending', 'indexed', 'failed')),
    CONSTRAINT "CK_memory_write_receipts_source" CHECK ("SourceKind" IN ('code_note', 'fact')),
    CONSTRAINT "CK_memory_write_receipts_payload" CHECK ("ReconcileAttempts" >= 0 AND "CreatedAt" >= 0 AND "UpdatedAt" >= "CreatedAt")
);

WITH ranked AS (
    SELECT *,
        ROW_NUMBER() OVER (PARTITION BY "Provider", "ProviderEventId" ORDER BY "CreatedAt", "AccountId", "OperationId") AS "EventRank",
        COUNT(*) OVER (PARTITION BY "OperationId") AS "OperationIdCount"
    FROM "memory_write_receipts"
)
INSERT INTO "memory_write_receipts_legacy" (
    "Id", "AccountId", "WorkspaceId", "Provider", "ProviderEventId", "Status",
    "SourceKind", "SourceId", "Error", "ReconcileAttempts", "LastCheckedAt",
    "LastCheckError", "CreatedAt", "UpdatedAt")
SELECT
    CASE
        WHEN substr("OperationId", 1, 4) = 'mwr_' AND length("OperationId") BETWEEN 5 AND 200 AND "OperationIdCount" = 1
            THEN "OperationId"
        ELSE 'mwr_' || lower(hex(randomblob(32)))
    END,
    "AccountId",
    "WorkspaceId",
    "Provider",
    CASE
        WHEN "ProviderEventId" IS NOT NULL AND "EventRank" = 1 THEN "ProviderEventId"
        ELSE substr('legacy:' || "AccountId" || ':' || "OperationId", 1, 500)
    END,
    CASE WHEN "Status" = 'outcome_unknown' THEN 'failed' ELSE "Status" END,
    CASE WHEN "EntityType" = 'code_note' THEN 'code_note' ELSE 'fact' END,
    NULL,
    "LastError",
    "AttemptCount",
    NULL,
    NULL,
    "CreatedAt",
    "UpdatedAt"
FROM ranked;

DROP TABLE "memory_write_receipts";
ALTER TABLE "memory_write_receipts_legacy" RENAME TO "memory_write_receipts";

CREATE UNIQUE INDEX "UX_memory_write_receipts_provider_event"
    ON "memory_write_receipts" ("Provider", "ProviderEventId");
CREATE INDEX "IX_memory_write_receipts_status_updated"
    ON "memory_write_receipts" ("Status", "UpdatedAt");
CREATE INDEX "IX_memory_write_receipts_account_status"
    ON "memory_write_receipts" ("AccountId", "Status");
""", suppressTransaction: false);
    }
}
