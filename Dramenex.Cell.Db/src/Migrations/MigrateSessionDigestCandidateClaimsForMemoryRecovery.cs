/*
 * Rebuilds the session_digest_candidate_claims table so that it gains a nullable
 * MemoryWriteOperationId column and accepts 'ProviderIndexed' as a Status. Up creates a v2 table
 * with the wider CHECK rules and copies every row across. Existing rows get NULL for the new
 * column, and their Status values are kept, since each old value is still allowed. It then drops
 * the old table, renames v2 into its place and recreates the indexes, which were dropped with the
 * old table. One of these indexes is a new lookup by AccountId and MemoryWriteOperationId. Down
 * does the same copy-and-swap in reverse, back to the narrower schema.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260928180000_MigrateSessionDigestCandidateClaimsForMemoryRecovery")]
    public partial class MigrateSessionDigestCandidateClaimsForMemoryRecovery : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // PostgreSQL names a primary key's index in the schema, so the old table's key gives up its
            // name before the rebuilt table takes it.
            if (migrationBuilder.IsNpgsql())
            {
                // The constraint renamed here belongs to the old table, so it is removed when that
                // table is dropped later in Up. The v2 table can therefore keep the original key
                // name once the rename is done. This step must run before the CREATE TABLE below,
                // or PostgreSQL rejects the duplicate name while both tables exist.
                migrationBuilder.Sql("ALTER TABLE \"session_digest_candidate_claims\" RENAME CONSTRAINT \"PK_session_digest_candidate_claims\" TO \"PK_session_digest_candidate_claims_old\";");
            }

            // SQLite cannot alter a table-level CHECK expression in place.
            // This adds the memory operation anchor and ProviderIndexed status.
            migrationBuilder.Sql("""
CREATE TABLE "session_digest_candidate_claims_v2" (
    "Id" TEXT NOT NULL,
    "AccountId" TEXT NOT NULL,
    "WorkspaceId" TEXT NOT NULL,
    "SessionId" TEXT NOT NULL,
    "CandidateId" TEXT NOT NULL,
    "Status" TEXT NOT NULL,
    "RequestDigest" TEXT NOT NULL,
    "MemoryWriteOperationId" TEXT NULL,
    "Provider" TEXT NULL,
    "ProviderEventId" TEXT NULL,
    "Error" TEXT NULL,
    "Attempt" INTEGER NOT NULL,
    "ClaimedBy" TEXT NOT NULL,
    "ClaimedAt" BIGINT NOT NULL,
    "UpdatedAt" BIGINT NOT NULL,
    CONSTRAINT "PK_session_digest_candidate_claims" PRIMARY KEY ("Id"),
    CONSTRAINT "CK_session_digest_candidate_claims_identity" CHECK (length("Id") BETWEEN 5 AND 200 AND substr("Id", 1, 5) = 'sdcc_' AND length("AccountId") BETWEEN 5 AND 200 AND length("WorkspaceId") BETWEEN 1 AND 200 AND length("SessionId") BETWEEN 1 AND 200 AND length("CandidateId") BETWEEN 1 AND 200),
    CONSTRAINT "CK_session_digest_candidate_claims_status" CHECK ("Status" IN ('Claimed', 'ProviderConfirmed', 'ProviderIndexed', 'DefinitelyFailed', 'OutcomeUnknown')),
    CONSTRAINT "CK_session_digest_candidate_claims_payload" CHECK (length("RequestDigest") = 64 AND length("ClaimedBy") BETWEEN 1 AND 300 AND "Attempt" >= 1 AND "ClaimedAt" >= 0 AND "UpdatedAt" >= "ClaimedAt")
);

INSERT INTO "session_digest_candidate_claims_v2" (
    "Id", "AccountId", "WorkspaceId", "SessionId", "CandidateId", "Status",
    "RequestDigest", "MemoryWriteOperationId", "Provider", "ProviderEventId", "Error",
    "Attempt", "ClaimedBy", "ClaimedAt", "UpdatedAt")
SELECT
    "Id", "AccountId", "WorkspaceId", "SessionId", "CandidateId", "Status",
    "RequestDigest", NULL, "Provider", "ProviderEventId", "Error",
    "Attempt", "ClaimedBy", "ClaimedAt", "UpdatedAt"
FROM "session_digest_candidate_claims";

DROP TABLE "session_digest_candidate_claims";
ALTER TABLE "session_digest_candidate_claims_v2" RENAME TO "session_digest_candidate_claims";

CREATE INDEX "IX_session_digest_candidate_claims_account_updated"
    ON "session_digest_candidate_claims" ("AccountId", "UpdatedAt");
CREATE INDEX "IX_session_digest_candidate_claims_account_memory_operation"
    ON "session_digest_candidate_claims" ("AccountId", "MemoryWriteOperationId");
CREATE UNIQUE INDEX "UX_session_digest_candidate_claims_tuple"
    ON "session_digest_candidate_claims" ("AccountId", "WorkspaceId", "SessionId", "CandidateId");
""");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The legacy table has no MemoryWriteOperationId column, so any operation anchors
            // stored in that column are discarded on the copy. The legacy status CHECK also lacks
            // 'ProviderIndexed'. The CASE in the SELECT maps that status to 'ProviderConfirmed';
            // without it, the INSERT would fail on the first such row. For example, a row with
            // Status 'ProviderIndexed' and an operation id comes back as 'ProviderConfirmed' with
            // no operation id. Rows in every other status are copied unchanged. Only the
            // account/UpdatedAt index and the unique tuple index are recreated, because the
            // memory-operation index refers to a column that no longer exists.
            migrationBuilder.Sql("""
CREATE TABLE "session_digest_candidate_claims_legacy" (
    "Id" TEXT NOT NULL,
    "AccountId" TEXT NOT NULL,
    "WorkspaceId" TEXT NOT NULL,
    "SessionId" TEXT NOT NULL,
    "CandidateId" TEXT NOT NULL,
    "Status" TEXT NOT NULL,
    "RequestDigest" TEXT NOT NULL,
    "Provider" TEXT NULL,
    "ProviderEventId" TEXT NULL,
    "Error" TEXT NULL,
    "Attempt" INTEGER NOT NULL,
    "ClaimedBy" TEXT NOT NULL,
    "ClaimedAt" BIGINT NOT NULL,
    "UpdatedAt" BIGINT NOT NULL,
    CONSTRAINT "PK_session_digest_candidate_claims" PRIMARY KEY ("Id"),
    CONSTRAINT "CK_session_digest_candidate_claims_identity" CHECK (length("Id") BETWEEN 5 AND 200 AND substr("Id", 1, 5) = 'sdcc_' AND length("AccountId") BETWEEN 5 AND 200 AND length("WorkspaceId") BETWEEN 1 AND 200 AND length("SessionId") BETWEEN 1 AND 200 AND length("CandidateId") BETWEEN 1 AND 200),
    CONSTRAINT "CK_session_digest_candidate_claims_status" CHECK ("Status" IN ('Claimed', 'ProviderConfirmed', 'DefinitelyFailed', 'OutcomeUnknown')),
    CONSTRAINT "CK_session_digest_candidate_claims_payload" CHECK (length("RequestDigest") = 64 AND length("ClaimedBy") BETWEEN 1 AND 300 AND "Attempt" >= 1 AND "ClaimedAt" >= 0 AND "UpdatedAt" >= "ClaimedAt")
);

INSERT INTO "session_digest_candidate_claims_legacy" (
    "Id", "AccountId", "WorkspaceId", "SessionId", "CandidateId", "Status",
    "RequestDigest", "Provider", "ProviderEventId", "Error", "Attempt", "ClaimedBy",
    "ClaimedAt", "UpdatedAt")
SELECT
    "Id", "AccountId", "WorkspaceId", "SessionId", "CandidateId",
    CASE WHEN "Status" = 'ProviderIndexed' THEN 'ProviderConfirmed' ELSE "Status" END,
    "RequestDigest", "Provider", "ProviderEventId", "Error", "Attempt", "ClaimedBy",
    "ClaimedAt", "UpdatedAt"
FROM "session_digest_candidate_claims";

DROP TABLE "session_digest_candidate_claims";
ALTER TABLE "session_digest_candidate_claims_legacy" RENAME TO "session_digest_candidate_claims";

CREATE INDEX "IX_session_digest_candidate_claims_account_updated"
    ON "session_digest_candidate_claims" ("AccountId", "UpdatedAt");
CREATE UNIQUE INDEX "UX_session_digest_candidate_claims_tuple"
    ON "session_digest_candidate_claims" ("AccountId", "WorkspaceId", "SessionId", "CandidateId");
""");
        }
    }
}
