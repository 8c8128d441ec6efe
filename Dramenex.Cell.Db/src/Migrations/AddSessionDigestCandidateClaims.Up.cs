using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up its name and the model imply: the candidate claim table, less what later migrations add.
/// </summary>
public partial class AddSessionDigestCandidateClaims
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "session_digest_candidate_claims",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Attempt = table.Column<long>(type: "INTEGER", nullable: false),
                CandidateId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ClaimedAt = table.Column<long>(type: "BIGINT", nullable: true),
                ClaimedBy = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                Error = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                MemoryWriteOperationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Provider = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                ProviderEventId = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                RequestDigest = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                SessionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_session_digest_candidate_claims", x => x.Id);
                // Ids start with "sdcc_".
                table.CheckConstraint("CK_session_digest_candidate_claims_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 5) = 'sdcc_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"CandidateId\") BETWEEN 1 AND 200");
                // RequestDigest must be exactly 64 characters, and Attempt starts at 1. ClaimedAt
                // is nullable. A null ClaimedAt makes both of its comparisons unknown, which a
                // CHECK accepts, so the timestamp rules bind only once ClaimedAt is set.
                table.CheckConstraint("CK_session_digest_candidate_claims_payload", "length(\"RequestDigest\") = 64 AND length(\"ClaimedBy\") BETWEEN 1 AND 300 AND \"Attempt\" >= 1 AND \"ClaimedAt\" >= 0 AND \"UpdatedAt\" >= \"ClaimedAt\"");
                // Status must match one of these five values exactly as written, and a new status
                // needs this constraint changed.
                table.CheckConstraint("CK_session_digest_candidate_claims_status", "\"Status\" IN ('Claimed', 'ProviderConfirmed', 'ProviderIndexed', 'DefinitelyFailed', 'OutcomeUnknown')");
            });

        // Serves finding claims by memory write operation within an account.
        migrationBuilder.CreateIndex(
            name: "IX_session_digest_candidate_claims_account_memory_operation",
            table: "session_digest_candidate_claims",
            columns: new[] { "AccountId", "MemoryWriteOperationId" });

        migrationBuilder.CreateIndex(
            name: "IX_session_digest_candidate_claims_account_updated",
            table: "session_digest_candidate_claims",
            columns: new[] { "AccountId", "UpdatedAt" });

        // Allows one claim per candidate within an account, workspace and session.
        migrationBuilder.CreateIndex(
            name: "UX_session_digest_candidate_claims_tuple",
            table: "session_digest_candidate_claims",
            columns: new[] { "AccountId", "WorkspaceId", "SessionId", "CandidateId" },
            unique: true);
    }
}
