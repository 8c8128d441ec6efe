/*
 * Maps session digest candidate claims: one row per candidate within a session, whose status moves
 * through a fixed set of states. Check constraints fix the Id prefix, the allowed statuses, an
 * exact digest length and the timestamp order. Unlike the project intelligence tables, this table
 * has no foreign key, so rows are not deleted along with any parent.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext
{
    private static void ConfigureSessionDigest(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellSessionDigestCandidateClaim>(entity =>
        {
            entity.ToTable("session_digest_candidate_claims", table =>
            {
                table.HasCheckConstraint("CK_session_digest_candidate_claims_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 5) = 'sdcc_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"CandidateId\") BETWEEN 1 AND 200");
                // Any status outside these five names is rejected by the database; the longest
                // one, 'DefinitelyFailed', fits well inside the 40-character column.
                table.HasCheckConstraint("CK_session_digest_candidate_claims_status", "\"Status\" IN ('Claimed', 'ProviderConfirmed', 'ProviderIndexed', 'DefinitelyFailed', 'OutcomeUnknown')");
                // RequestDigest must be exactly 64 characters, not just at most 64; Attempt starts
                // at 1, and UpdatedAt may not precede ClaimedAt.
                table.HasCheckConstraint("CK_session_digest_candidate_claims_payload", "length(\"RequestDigest\") = 64 AND length(\"ClaimedBy\") BETWEEN 1 AND 300 AND \"Attempt\" >= 1 AND \"ClaimedAt\" >= 0 AND \"UpdatedAt\" >= \"ClaimedAt\"");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.SessionId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.CandidateId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Status).HasMaxLength(40).IsRequired();
            entity.Property(row => row.RequestDigest).HasMaxLength(64).IsRequired();
            entity.Property(row => row.MemoryWriteOperationId).HasMaxLength(200);
            entity.Property(row => row.Provider).HasMaxLength(80);
            entity.Property(row => row.ProviderEventId).HasMaxLength(500);
            entity.Property(row => row.Error).HasMaxLength(2000);
            entity.Property(row => row.Attempt).HasColumnType("INTEGER");
            entity.Property(row => row.ClaimedBy).HasMaxLength(300).IsRequired();
            entity.Property(row => row.ClaimedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            // A second insert for the same account, workspace, session and candidate fails, so any
            // later state for that candidate must update the existing row.
            entity.HasIndex(row => new { row.AccountId, row.WorkspaceId, row.SessionId, row.CandidateId }).IsUnique().HasDatabaseName("UX_session_digest_candidate_claims_tuple");
            entity.HasIndex(row => new { row.AccountId, row.UpdatedAt }).HasDatabaseName("IX_session_digest_candidate_claims_account_updated");
            // Not unique, and MemoryWriteOperationId is nullable, so many claims may share one
            // operation id or have none.
            entity.HasIndex(row => new { row.AccountId, row.MemoryWriteOperationId }).HasDatabaseName("IX_session_digest_candidate_claims_account_memory_operation");
        });
    }
}
