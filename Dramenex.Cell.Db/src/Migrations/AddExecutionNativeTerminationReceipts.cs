/*
 * Defines an Entity Framework Core migration that creates a table of native process termination
 * receipts, in which each row starts as pending and may become proven. The table's check
 * constraints enforce the field lengths, the allowed terminal states, the timestamp windows and
 * the state transition rules, so an invalid row is rejected by the database itself rather than
 * only by application code. After the table, the migration adds a unique index on the request
 * nonce and a lookup index by account, execution and claim. The migration cannot be reverted: its
 * Down step throws instead of dropping anything.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// These attributes bind the migration to CellDbContext and give it the identifier that EF uses to
/// order it and record it in the migrations history; changing the identifier makes EF treat it as a
/// new, unapplied migration.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261010130000_AddExecutionNativeTerminationReceipts")]
public sealed class AddExecutionNativeTerminationReceipts : Migration
{
    /// <summary>
    /// The table, with its keys and checks, is created first, and the two indexes come after
    /// because they refer to the table.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each maxLength here matches the length limit in the fields check constraint. The
        // nullable columns are exactly those that the state constraint requires to be null while
        // pending, so a changed limit or a new nullable column needs the matching check updated
        // too.
        migrationBuilder.CreateTable(
            name: "execution_native_process_termination_receipts",
            columns: table => new
            {
                EvidenceDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                RequestNonce = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                RequestDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                MachineId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                TargetId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AttemptId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                OperationId = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                Fence = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                ClaimId = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                AdmissionLeaseId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AdmissionReservationDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                GrantId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PayloadHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                CanonicalWorkPlanDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                InvocationDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                TerminalState = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                FinishedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: false),
                IssuedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: false),
                ExpiresAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: false),
                CurrentGrantGeneration = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                MachineBindingGeneration = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                State = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                ProofKind = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                ObservedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: true),
                ConsumedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: true),
                OwnerGeneration = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                AcknowledgedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: true),
                CreatedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                // EvidenceDigest is the key, so a second insert with the same digest fails and
                // each evidence digest has at most one receipt.
                table.PrimaryKey("PK_execution_native_process_termination_receipts", x => x.EvidenceDigest);
                // With Restrict, an account that still has receipts cannot be deleted until those
                // rows are removed.
                table.ForeignKey(
                    name: "FK_execution_native_process_termination_receipts_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                // A pending row must have all five proof columns null. A proven row needs
                // ProofKind equal to that exact value, an Observed time above zero, a Consumed
                // time inside [Issued, Expires), an OwnerGeneration of 1 to 512 characters, and an
                // Acknowledged time that is either null or not earlier than Created. A State
                // outside these two values fails both branches. For example, with Issued 1000 and
                // Expires 61000, a Consumed of 60999 passes and 61000 is rejected.
                table.CheckConstraint(
                    "CK_execution_native_termination_receipt_state",
                    "(\"State\" = 'pending' AND \"ProofKind\" IS NULL AND \"ObservedAtUnixMilliseconds\" IS NULL AND \"ConsumedAtUnixMilliseconds\" IS NULL AND \"OwnerGeneration\" IS NULL AND \"AcknowledgedAtUnixMilliseconds\" IS NULL) OR (\"State\" = 'proven' AND \"ProofKind\" IS NOT NULL AND \"ProofKind\" = 'retained_kernel_scope_empty.v1' AND \"ObservedAtUnixMilliseconds\" IS NOT NULL AND \"ObservedAtUnixMilliseconds\" > 0 AND \"ConsumedAtUnixMilliseconds\" IS NOT NULL AND \"ConsumedAtUnixMilliseconds\" >= \"IssuedAtUnixMilliseconds\" AND \"ConsumedAtUnixMilliseconds\" < \"ExpiresAtUnixMilliseconds\" AND \"OwnerGeneration\" IS NOT NULL AND length(\"OwnerGeneration\") BETWEEN 1 AND 512 AND (\"AcknowledgedAtUnixMilliseconds\" IS NULL OR \"AcknowledgedAtUnixMilliseconds\" >= \"CreatedAtUnixMilliseconds\"))");
                // Digest, nonce and hash columns must have their exact fixed lengths, identifiers
                // must be between 1 and the column maximum so empty strings are refused,
                // TerminalState is limited to four values, and the timestamps must be positive.
                // Expiry must come after issue by at most 60000 ms: with Issued 1000, an Expires
                // of 61000 passes, while 61001, or 1000 itself, fails.
                table.CheckConstraint(
                    "CK_execution_native_termination_receipt_fields",
                    "length(\"EvidenceDigest\") = 71 AND length(\"RequestNonce\") = 64 AND length(\"RequestDigest\") = 71 AND length(\"AccountId\") BETWEEN 1 AND 200 AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"TargetId\") BETWEEN 1 AND 200 AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND length(\"RunId\") BETWEEN 1 AND 200 AND length(\"AttemptId\") BETWEEN 1 AND 200 AND length(\"OperationId\") BETWEEN 1 AND 512 AND length(\"Fence\") BETWEEN 1 AND 512 AND length(\"ClaimId\") BETWEEN 1 AND 512 AND length(\"AdmissionLeaseId\") BETWEEN 1 AND 200 AND length(\"AdmissionReservationDigest\") = 71 AND length(\"GrantId\") BETWEEN 1 AND 200 AND length(\"PayloadHash\") = 64 AND length(\"CanonicalWorkPlanDigest\") = 71 AND length(\"InvocationDigest\") = 71 AND length(\"CurrentGrantGeneration\") = 71 AND length(\"MachineBindingGeneration\") BETWEEN 1 AND 512 AND \"TerminalState\" IN ('succeeded','failed','timed_out','cancelled') AND \"FinishedAtUnixMilliseconds\" > 0 AND \"IssuedAtUnixMilliseconds\" > 0 AND \"ExpiresAtUnixMilliseconds\" > \"IssuedAtUnixMilliseconds\" AND \"ExpiresAtUnixMilliseconds\" - \"IssuedAtUnixMilliseconds\" <= 60000 AND \"CreatedAtUnixMilliseconds\" > 0");
            });

        // Because this index is unique, a request nonce can appear in only one receipt, even when
        // the evidence digests differ.
        migrationBuilder.CreateIndex(
            name: "UX_execution_native_termination_receipts_RequestNonce",
            table: "execution_native_process_termination_receipts",
            column: "RequestNonce",
            unique: true);

        // This index is not unique, so one claim may hold several receipts. Its column order
        // serves lookups that filter by account, optionally narrowed by execution and then by
        // claim.
        migrationBuilder.CreateIndex(
            name: "IX_execution_native_termination_receipts_ExecutionClaim",
            table: "execution_native_process_termination_receipts",
            columns: new[] { "AccountId", "ExecutionId", "ClaimId" });
    }

    /// <summary>
    /// A migration down past this point stops at this exception, so the table and its rows stay in
    /// place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Native work authority/fencing records are never silently destroyed. A rollback
        // must be an explicit restore from a verified backup.
        throw new InvalidOperationException(
            "Native work authority records are retained. Restore a verified backup for rollback.");
    }
}
