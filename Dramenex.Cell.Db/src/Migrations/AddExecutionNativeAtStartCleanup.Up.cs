using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up its name and the model imply: the execution's cleanup pin and the at-start cleanup receipt
/// table, less what later migrations add.
/// </summary>
public partial class AddExecutionNativeAtStartCleanup
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The pin a started execution records for its at-start cleanup.
        migrationBuilder.AddColumn<string>(
            name: "AtStartCleanupPinJson",
            table: "command_executions",
            type: "TEXT",
            maxLength: 32768,
            nullable: true);

        // 71 characters is the 7-character "sha256:" prefix plus 64 hex characters.
        migrationBuilder.AddColumn<string>(
            name: "AtStartCleanupPinDigest",
            table: "command_executions",
            type: "TEXT",
            maxLength: 71,
            nullable: true);

        // The pin columns are either both null or both set. When set, the execution must have
        // started (StartedAt > 0) and hold native admission lease and claim ids of 1 to 128
        // characters. The digest must be "sha256:" plus 64 characters, all lowercase hex. The
        // nested replace calls strip 0-9 and a-f, and anything left means the digest fails. This
        // check reads StartedAt and the NativeAdmission columns, so they must already exist on
        // command_executions.
        migrationBuilder.AddCheckConstraint(
            name: "CK_command_executions_at_start_cleanup_pin",
            table: "command_executions",
            sql: "(\"AtStartCleanupPinJson\" IS NULL AND \"AtStartCleanupPinDigest\" IS NULL) OR (\"StartedAt\" IS NOT NULL AND \"StartedAt\" > 0 AND \"AtStartCleanupPinJson\" IS NOT NULL AND length(\"AtStartCleanupPinJson\") BETWEEN 1 AND 32768 AND \"AtStartCleanupPinDigest\" IS NOT NULL AND length(\"AtStartCleanupPinDigest\") = 71 AND substr(\"AtStartCleanupPinDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"AtStartCleanupPinDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND \"NativeAdmissionLeaseId\" IS NOT NULL AND length(\"NativeAdmissionLeaseId\") BETWEEN 1 AND 128 AND \"NativeAdmissionClaimId\" IS NOT NULL AND length(\"NativeAdmissionClaimId\") BETWEEN 1 AND 128)");

        migrationBuilder.CreateTable(
            name: "execution_native_at_start_cleanup_receipts",
            columns: table => new
            {
                EvidenceDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AcknowledgedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: true),
                AdmissionLeaseId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AdmissionReleasedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: true),
                AdmissionReservationDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                ClaimId = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                CommandFinishedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: false),
                CommandState = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                CommandUpdatedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: false),
                ConsumedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: true),
                CreatedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: false),
                ExecutionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExpiresAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: false),
                IssuedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: false),
                MachineAccountSecurityVersion = table.Column<int>(type: "INTEGER", nullable: false),
                MachineCredentialVersion = table.Column<int>(type: "INTEGER", nullable: false),
                MachineId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                MachinePrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ObservedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: true),
                OwnerGeneration = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                PinDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                PinJson = table.Column<string>(type: "TEXT", maxLength: 32768, nullable: false),
                ProofKind = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                RequestDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                RequestNonce = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                State = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                TargetId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                // Each evidence digest can have only one receipt.
                table.PrimaryKey("PK_execution_native_at_start_cleanup_receipts", x => x.EvidenceDigest);
                // The four digests use the same lowercase-hex check as the pin digest.
                // RequestNonce is 64 hex characters with no prefix. A request may stay valid for
                // at most 60000 ms, so a request issued at 1000 must expire by 61000. CommandState
                // must be one of the five listed values, and the command's update time can't be
                // earlier than its finish time.
                table.CheckConstraint("CK_execution_native_start_cleanup_receipt_fields", "\"EvidenceDigest\" IS NOT NULL AND length(\"EvidenceDigest\") = 71 AND substr(\"EvidenceDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"EvidenceDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND \"PinDigest\" IS NOT NULL AND length(\"PinDigest\") = 71 AND substr(\"PinDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"PinDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND length(\"PinJson\") BETWEEN 1 AND 32768 AND length(\"AccountId\") BETWEEN 1 AND 200 AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"TargetId\") BETWEEN 1 AND 200 AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND length(\"ClaimId\") BETWEEN 1 AND 512 AND length(\"AdmissionLeaseId\") BETWEEN 1 AND 200 AND \"AdmissionReservationDigest\" IS NOT NULL AND length(\"AdmissionReservationDigest\") = 71 AND substr(\"AdmissionReservationDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"AdmissionReservationDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND length(\"MachinePrincipalId\") BETWEEN 1 AND 200 AND \"MachineCredentialVersion\" > 0 AND \"MachineAccountSecurityVersion\" > 0 AND \"CommandState\" IN ('succeeded','failed','timed_out','cancelled','transport_lost') AND \"CommandFinishedAtUnixMilliseconds\" > 0 AND \"CommandUpdatedAtUnixMilliseconds\" >= \"CommandFinishedAtUnixMilliseconds\" AND \"RequestNonce\" IS NOT NULL AND length(\"RequestNonce\") = 64 AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(\"RequestNonce\", '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND \"IssuedAtUnixMilliseconds\" > 0 AND \"ExpiresAtUnixMilliseconds\" > \"IssuedAtUnixMilliseconds\" AND \"ExpiresAtUnixMilliseconds\" - \"IssuedAtUnixMilliseconds\" <= 60000 AND \"RequestDigest\" IS NOT NULL AND length(\"RequestDigest\") = 71 AND substr(\"RequestDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"RequestDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND \"CreatedAtUnixMilliseconds\" > 0");
                // Only 'pending' and 'proven' are allowed. A pending receipt has every proof field
                // null. A proven receipt needs the one named ProofKind, an owner generation, and a
                // consumption time inside [issued, expires); with issued 1000 and expires 61000,
                // it must be 1000 to 60999. Release is optional but not before consumption.
                // Acknowledgement requires a release and can't come before it.
                table.CheckConstraint("CK_execution_native_start_cleanup_receipt_state", "(\"State\" = 'pending' AND \"ProofKind\" IS NULL AND \"ObservedAtUnixMilliseconds\" IS NULL AND \"ConsumedAtUnixMilliseconds\" IS NULL AND \"OwnerGeneration\" IS NULL AND \"AdmissionReleasedAtUnixMilliseconds\" IS NULL AND \"AcknowledgedAtUnixMilliseconds\" IS NULL) OR (\"State\" = 'proven' AND \"ProofKind\" IS NOT NULL AND \"ProofKind\" = 'retained_kernel_scope_empty.v1' AND \"ObservedAtUnixMilliseconds\" IS NOT NULL AND \"ObservedAtUnixMilliseconds\" > 0 AND \"ConsumedAtUnixMilliseconds\" IS NOT NULL AND \"ConsumedAtUnixMilliseconds\" >= \"IssuedAtUnixMilliseconds\" AND \"ConsumedAtUnixMilliseconds\" < \"ExpiresAtUnixMilliseconds\" AND \"OwnerGeneration\" IS NOT NULL AND length(\"OwnerGeneration\") BETWEEN 1 AND 512 AND (\"AdmissionReleasedAtUnixMilliseconds\" IS NULL OR \"AdmissionReleasedAtUnixMilliseconds\" >= \"ConsumedAtUnixMilliseconds\") AND (\"AcknowledgedAtUnixMilliseconds\" IS NULL OR (\"AdmissionReleasedAtUnixMilliseconds\" IS NOT NULL AND \"AcknowledgedAtUnixMilliseconds\" >= \"AdmissionReleasedAtUnixMilliseconds\")))");
                // Restrict: an account that has receipts can't be deleted until those receipts are
                // removed.
                table.ForeignKey(
                    name: "FK_execution_native_at_start_cleanup_receipts_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // This index is not unique, so several receipts can share one execution and claim.
        migrationBuilder.CreateIndex(
            name: "IX_execution_native_start_cleanup_receipts_ExecutionClaim",
            table: "execution_native_at_start_cleanup_receipts",
            columns: new[] { "AccountId", "ExecutionId", "ClaimId" });

        // A nonce can appear in only one receipt, so a second insert with the same nonce fails.
        migrationBuilder.CreateIndex(
            name: "UX_execution_native_start_cleanup_receipts_RequestNonce",
            table: "execution_native_at_start_cleanup_receipts",
            column: "RequestNonce",
            unique: true);
    }
}
