/*
 * Maps two project-scoped tables into the shared context's model: versioned revisions of project
 * records and idempotency receipts. Each table repeats its rules twice, as column lengths on the
 * properties and as SQL check constraints that the database itself enforces. In the revision
 * table, the unique indexes and the revision check together make each record a gap-free numbered
 * chain with at most one current row. Both tables key to the project on the pair of account and
 * project id, so deleting a project deletes its revisions and receipts.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext
{
    public DbSet<CellProjectIntelligenceRecordRevision> ProjectIntelligenceRevisions => Set<CellProjectIntelligenceRecordRevision>();
    public DbSet<CellProjectIntelligenceIdempotencyReceipt> ProjectIntelligenceIdempotencyReceipts => Set<CellProjectIntelligenceIdempotencyReceipt>();

    private static void ConfigureProjectIntelligence(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellProjectIntelligenceRecordRevision>(entity =>
        {
            entity.ToTable("project_intelligence_revisions", table =>
            {
                // The minimum Id length of 6 equals the length of the 'pirev_' prefix, so an Id of
                // just the prefix passes; AccountId needs at least 5 characters, a tighter floor
                // than the other identity columns.
                table.HasCheckConstraint("CK_project_intelligence_revisions_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 6) = 'pirev_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"RecordKind\") BETWEEN 1 AND 80 AND length(\"RecordId\") BETWEEN 1 AND 200");
                // Links each revision to the one before it: revision 1 must have a null
                // predecessor, and revision 3 must name predecessor 2, so revision 3 with
                // predecessor 1 or null is rejected.
                table.HasCheckConstraint("CK_project_intelligence_revisions_revision", "\"Revision\" >= 1 AND ((\"Revision\" = 1 AND \"PredecessorRevision\" IS NULL) OR (\"Revision\" > 1 AND \"PredecessorRevision\" = \"Revision\" - 1))");
                // The JSON floors of 2 characters let the shortest JSON object or array, such as
                // {}, pass; IdempotencyKey may be null, but when present it cannot be empty.
                table.HasCheckConstraint("CK_project_intelligence_revisions_payload", "length(\"ScopeJson\") BETWEEN 2 AND 8000 AND length(\"PayloadJson\") BETWEEN 2 AND 65536 AND length(\"CreatedBy\") BETWEEN 1 AND 200 AND (\"IdempotencyKey\" IS NULL OR length(\"IdempotencyKey\") BETWEEN 1 AND 200) AND \"CreatedAt\" >= 0");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProjectId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.RecordKind).HasMaxLength(80).IsRequired();
            entity.Property(row => row.RecordId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Revision).HasColumnType("BIGINT");
            entity.Property(row => row.PredecessorRevision).HasColumnType("BIGINT");
            // Stores the bool as 0 or 1 so that the filtered current-row index can compare it with
            // the literal 1.
            entity.Property(row => row.IsCurrent).HasConversion<int>().HasColumnType("INTEGER");
            entity.Property(row => row.ScopeJson).HasMaxLength(8000).IsRequired();
            entity.Property(row => row.PayloadJson).HasMaxLength(65536).IsRequired();
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedBy).HasMaxLength(200).IsRequired();
            entity.Property(row => row.IdempotencyKey).HasMaxLength(200);
            // Along with the revision check, this blocks two rows claiming the same number for one
            // record, so a chain cannot fork.
            entity.HasIndex(row => new { row.AccountId, row.ProjectId, row.RecordKind, row.RecordId, row.Revision }).IsUnique().HasDatabaseName("UX_pi_revisions_identity_revision");
            // Allows at most one row with IsCurrent = 1 per record; any write that leaves two
            // current rows for the same record fails, while non-current rows are not limited.
            entity.HasIndex(row => new { row.AccountId, row.ProjectId, row.RecordKind, row.RecordId }).IsUnique().HasFilter("\"IsCurrent\" = 1").HasDatabaseName("UX_pi_revisions_current");
            entity.HasIndex(row => new { row.AccountId, row.ProjectId, row.CreatedAt }).HasDatabaseName("IX_pi_revisions_project_created");
            // The foreign key targets the project's (AccountId, Id) pair rather than its primary
            // key alone, so a revision cannot point to a project under another account.
            entity.HasOne(row => row.Project).WithMany().HasForeignKey(row => new { row.AccountId, row.ProjectId }).HasPrincipalKey(project => new { project.AccountId, project.Id }).HasConstraintName("FK_pi_revisions_project").OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellProjectIntelligenceIdempotencyReceipt>(entity =>
        {
            entity.ToTable("project_intelligence_idempotency_receipts", table =>
            {
                table.HasCheckConstraint("CK_project_intelligence_idempotency_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 5) = 'piop_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"IdempotencyKey\") BETWEEN 1 AND 200");
                // Status is checked only for length, with no fixed set of values; ResultJson may
                // be null, and UpdatedAt may never fall below CreatedAt.
                table.HasCheckConstraint("CK_project_intelligence_idempotency_receipt", "length(\"RequestDigest\") BETWEEN 1 AND 128 AND length(\"Status\") BETWEEN 1 AND 40 AND (\"ResultJson\" IS NULL OR length(\"ResultJson\") BETWEEN 2 AND 65536) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProjectId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.IdempotencyKey).HasMaxLength(200).IsRequired();
            entity.Property(row => row.RequestDigest).HasMaxLength(128).IsRequired();
            entity.Property(row => row.Status).HasMaxLength(40).IsRequired();
            entity.Property(row => row.ResultJson).HasMaxLength(65536);
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            // One receipt per key within a project; the same key may recur in another project or
            // account.
            entity.HasIndex(row => new { row.AccountId, row.ProjectId, row.IdempotencyKey }).IsUnique().HasDatabaseName("UX_pi_idempotency_project_key");
            entity.HasIndex(row => new { row.AccountId, row.ProjectId, row.CreatedAt }).HasDatabaseName("IX_pi_idempotency_project_created");
            entity.HasOne(row => row.Project).WithMany().HasForeignKey(row => new { row.AccountId, row.ProjectId }).HasPrincipalKey(project => new { project.AccountId, project.Id }).HasConstraintName("FK_pi_idempotency_project").OnDelete(DeleteBehavior.Cascade);
        });
    }
}
