/*
 * Maps termination receipt rows onto their table, pairing column lengths and nullability with two
 * database check constraints. A row the database accepts is either a bare pending receipt or a
 * fully populated proven one. State serves as an optimistic concurrency token, and the nonce index
 * and evidence digest key reject duplicate receipts at insert time.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    private static void ConfigureExecutionNativeProcessTerminationReceipts(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellExecutionNativeProcessTerminationReceipt>(entity =>
        {
            entity.ToTable("execution_native_process_termination_receipts", table =>
            {
                // A pending row has every proof column null. A proven row needs all of them except
                // the acknowledgement time, accepts only the one listed proof kind, and must be
                // consumed inside its issue window. With Issued 1000 and Expires 61000, Consumed
                // 1000 passes but 61000 fails, because the upper bound is exclusive.
                table.HasCheckConstraint(
                    "CK_execution_native_termination_receipt_state",
                    "(\"State\" = 'pending' AND \"ProofKind\" IS NULL AND \"ObservedAtUnixMilliseconds\" IS NULL AND \"ConsumedAtUnixMilliseconds\" IS NULL AND \"OwnerGeneration\" IS NULL AND \"AcknowledgedAtUnixMilliseconds\" IS NULL) OR (\"State\" = 'proven' AND \"ProofKind\" IS NOT NULL AND \"ProofKind\" = 'retained_kernel_scope_empty.v1' AND \"ObservedAtUnixMilliseconds\" IS NOT NULL AND \"ObservedAtUnixMilliseconds\" > 0 AND \"ConsumedAtUnixMilliseconds\" IS NOT NULL AND \"ConsumedAtUnixMilliseconds\" >= \"IssuedAtUnixMilliseconds\" AND \"ConsumedAtUnixMilliseconds\" < \"ExpiresAtUnixMilliseconds\" AND \"OwnerGeneration\" IS NOT NULL AND length(\"OwnerGeneration\") BETWEEN 1 AND 512 AND (\"AcknowledgedAtUnixMilliseconds\" IS NULL OR \"AcknowledgedAtUnixMilliseconds\" >= \"CreatedAtUnixMilliseconds\"))");
                // Digest and nonce columns need an exact length, not just a maximum. Expiry may be
                // at most 60000 ms after issuance, so Issued 1000 allows Expires from 1001 to
                // 61000.
                table.HasCheckConstraint(
                    "CK_execution_native_termination_receipt_fields",
                    "length(\"EvidenceDigest\") = 71 AND length(\"RequestNonce\") = 64 AND length(\"RequestDigest\") = 71 AND length(\"AccountId\") BETWEEN 1 AND 200 AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"TargetId\") BETWEEN 1 AND 200 AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND length(\"RunId\") BETWEEN 1 AND 200 AND length(\"AttemptId\") BETWEEN 1 AND 200 AND length(\"OperationId\") BETWEEN 1 AND 512 AND length(\"Fence\") BETWEEN 1 AND 512 AND length(\"ClaimId\") BETWEEN 1 AND 512 AND length(\"AdmissionLeaseId\") BETWEEN 1 AND 200 AND length(\"AdmissionReservationDigest\") = 71 AND length(\"GrantId\") BETWEEN 1 AND 200 AND length(\"PayloadHash\") = 64 AND length(\"CanonicalWorkPlanDigest\") = 71 AND length(\"InvocationDigest\") = 71 AND length(\"CurrentGrantGeneration\") = 71 AND length(\"MachineBindingGeneration\") BETWEEN 1 AND 512 AND \"TerminalState\" IN ('succeeded','failed','timed_out','cancelled') AND \"FinishedAtUnixMilliseconds\" > 0 AND \"IssuedAtUnixMilliseconds\" > 0 AND \"ExpiresAtUnixMilliseconds\" > \"IssuedAtUnixMilliseconds\" AND \"ExpiresAtUnixMilliseconds\" - \"IssuedAtUnixMilliseconds\" <= 60000 AND \"CreatedAtUnixMilliseconds\" > 0");
            });

            // The evidence digest is the primary key, so inserting a second receipt with the same
            // digest fails.
            entity.HasKey(row => row.EvidenceDigest);
            entity.Property(row => row.EvidenceDigest).HasMaxLength(71).IsRequired();
            entity.Property(row => row.RequestNonce).HasMaxLength(64).IsRequired();
            entity.Property(row => row.RequestDigest).HasMaxLength(71).IsRequired();
            // These string name lists apply one limit to several columns at once. Renaming an
            // entity property means updating its name here, and each limit should match the bound
            // in the fields constraint.
            foreach (var property in new[] { "AccountId", "MachineId", "TargetId", "ExecutionId", "RunId", "AttemptId", "AdmissionLeaseId", "GrantId" })
            {
                entity.Property<string>(property).HasMaxLength(200).IsRequired();
            }

            foreach (var property in new[] { "OperationId", "Fence", "ClaimId", "MachineBindingGeneration" })
            {
                entity.Property<string>(property).HasMaxLength(512).IsRequired();
            }

            // Optional because the state constraint requires it to be null on pending rows.
            entity.Property(row => row.OwnerGeneration).HasMaxLength(512);
            foreach (var property in new[] { "PayloadHash" })
            {
                entity.Property<string>(property).HasMaxLength(64).IsRequired();
            }

            foreach (var property in new[] { "AdmissionReservationDigest", "CanonicalWorkPlanDigest", "InvocationDigest", "CurrentGrantGeneration" })
            {
                entity.Property<string>(property).HasMaxLength(71).IsRequired();
            }

            entity.Property(row => row.TerminalState).HasMaxLength(32).IsRequired();
            entity.Property(row => row.State).HasMaxLength(16).IsRequired();
            entity.Property(row => row.ProofKind).HasMaxLength(64);
            // Millisecond Unix times exceed the 32-bit range, hence the 64-bit columns.
            entity.Property(row => row.FinishedAtUnixMilliseconds).HasColumnType("BIGINT");
            entity.Property(row => row.IssuedAtUnixMilliseconds).HasColumnType("BIGINT");
            entity.Property(row => row.ExpiresAtUnixMilliseconds).HasColumnType("BIGINT");
            entity.Property(row => row.ObservedAtUnixMilliseconds).HasColumnType("BIGINT");
            entity.Property(row => row.ConsumedAtUnixMilliseconds).HasColumnType("BIGINT");
            entity.Property(row => row.AcknowledgedAtUnixMilliseconds).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAtUnixMilliseconds).HasColumnType("BIGINT");
            // Updates put the loaded State in their WHERE clause. If two writers both advance the
            // same pending receipt, the later save matches no row and Entity Framework throws a
            // concurrency exception.
            entity.Property(row => row.State).IsConcurrencyToken();

            // Each request nonce can back only one receipt.
            entity.HasIndex(row => row.RequestNonce).IsUnique().HasDatabaseName("UX_execution_native_termination_receipts_RequestNonce");
            // Not unique, so one claim may hold several receipts; it only speeds lookups by
            // account, execution and claim.
            entity.HasIndex(row => new { row.AccountId, row.ExecutionId, row.ClaimId }).HasDatabaseName("IX_execution_native_termination_receipts_ExecutionClaim");
            // Restrict blocks deleting an account while receipts still reference it.
            entity.HasOne<CellAccount>().WithMany().HasForeignKey(row => row.AccountId).OnDelete(DeleteBehavior.Restrict);
        });
    }
}
