/*
 * Extends the workflow_vnext_node_attempts table with four nullable columns that hold a native
 * source preparation receipt, its digest and optional validation details, then adds one check
 * constraint so the columns are filled in a consistent combination. Down refuses to run, so this
 * migration cannot be rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20261010130100_AddExecutionNativeSourcePreparationReceipts")]
    public partial class AddExecutionNativeSourcePreparationReceipts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Must be null exactly when ValidatedAtUnixMilliseconds is null, and positive
            // otherwise, per the check constraint below.
            migrationBuilder.AddColumn<int>(
                name: "NativeSourcePreparationMachineCredentialVersion",
                table: "workflow_vnext_node_attempts",
                type: "INTEGER",
                nullable: true);

            // The length of 71 is the 7-character "sha256:" prefix plus 64 hex characters, which
            // the check constraint enforces.
            migrationBuilder.AddColumn<string>(
                name: "NativeSourcePreparationReceiptDigest",
                table: "workflow_vnext_node_attempts",
                type: "TEXT",
                maxLength: 71,
                nullable: true);

            // The 131072-character cap here matches the upper bound in the check constraint.
            migrationBuilder.AddColumn<string>(
                name: "NativeSourcePreparationReceiptJson",
                table: "workflow_vnext_node_attempts",
                type: "TEXT",
                maxLength: 131072,
                nullable: true);

            // Paired with MachineCredentialVersion: both null, or both set and greater than zero.
            migrationBuilder.AddColumn<long>(
                name: "NativeSourcePreparationValidatedAtUnixMilliseconds",
                table: "workflow_vnext_node_attempts",
                type: "BIGINT",
                nullable: true);

            // Rows pass in one of two states. In the first, all four columns are null. In the
            // second, the JSON is 2 to 131072 characters and the digest is "sha256:" followed by
            // 64 lowercase hex characters. The GLOB rejects any character outside 0-9a-f, so
            // uppercase hex fails. The two validation columns are then both null or both positive.
            migrationBuilder.AddCheckConstraint(
                name: "CK_workflow_vnext_node_attempts_native_source_preparation_receipt",
                table: "workflow_vnext_node_attempts",
                sql: "(\"NativeSourcePreparationReceiptJson\" IS NULL AND \"NativeSourcePreparationReceiptDigest\" IS NULL AND " +
                     "\"NativeSourcePreparationValidatedAtUnixMilliseconds\" IS NULL AND \"NativeSourcePreparationMachineCredentialVersion\" IS NULL) OR " +
                     "(\"NativeSourcePreparationReceiptJson\" IS NOT NULL AND length(\"NativeSourcePreparationReceiptJson\") BETWEEN 2 AND 131072 AND " +
                     "\"NativeSourcePreparationReceiptDigest\" IS NOT NULL AND length(\"NativeSourcePreparationReceiptDigest\") = 71 AND " +
                     "substr(\"NativeSourcePreparationReceiptDigest\", 1, 7) = 'sha256:' AND " +
                     "substr(\"NativeSourcePreparationReceiptDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND " +
                     "((\"NativeSourcePreparationValidatedAtUnixMilliseconds\" IS NULL AND \"NativeSourcePreparationMachineCredentialVersion\" IS NULL) OR " +
                     "(\"NativeSourcePreparationValidatedAtUnixMilliseconds\" IS NOT NULL AND \"NativeSourcePreparationMachineCredentialVersion\" IS NOT NULL AND " +
                     "\"NativeSourcePreparationValidatedAtUnixMilliseconds\" > 0 AND \"NativeSourcePreparationMachineCredentialVersion\" > 0)))");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Throws instead of dropping the columns, so stored receipts are never discarded by a
            // rollback.
            throw new NotSupportedException("native_source_preparation_receipts_require_retained_schema");
        }
    }
}
