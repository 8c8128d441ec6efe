/*
 * Adds five nullable columns to command_executions that bind an execution to a work identity, and
 * creates execution_resource_occupancies, where each row is one numbered unit of a resource with
 * optional holder fields and a fence counter. Check constraints make each group of related columns
 * all-or-nothing, so a partial binding or partial holder cannot be stored. The timeout constraint
 * is dropped first and added back after the new columns, and a filtered unique index keeps result
 * ids distinct per account.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <inheritdoc />
[DbContext(typeof(CellDbContext))]
[Migration("20261010015609_AddExecutionWorkBinding")]
public partial class AddExecutionWorkBinding : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Recreated further down with the range 1 to 86400000 ms, so the constraint is back in
        // place once Up completes.
        migrationBuilder.DropCheckConstraint(
            name: "CK_command_executions_timeout",
            table: "command_executions");

        // The new columns are nullable so existing rows stay valid; the work-binding check below
        // accepts them only all null or all set, with the receipt as the one optional part.
        migrationBuilder.AddColumn<string>(
            name: "ExecutionResultId",
            table: "command_executions",
            type: "TEXT",
            maxLength: 128,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "InvocationDigest",
            table: "command_executions",
            type: "TEXT",
            maxLength: 71,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ResultReceiptJson",
            table: "command_executions",
            type: "TEXT",
            maxLength: 4096,
            nullable: true);

        // The work-binding check accepts only 'trusted', 'untrusted' or 'unknown' here.
        migrationBuilder.AddColumn<string>(
            name: "SourceTrust",
            table: "command_executions",
            type: "TEXT",
            maxLength: 16,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "WorkIdentityJson",
            table: "command_executions",
            type: "TEXT",
            maxLength: 16384,
            nullable: true);

        // ResourceKey plus UnitIndex identifies a unit; the holder columns are filled while the
        // unit is held and all null while it is free.
        migrationBuilder.CreateTable(
            name: "execution_resource_occupancies",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ResourceKey = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                ResourceKind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                CapacityMode = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                UnitIndex = table.Column<int>(type: "INTEGER", nullable: false),
                ResourceReferenceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ResourceReferenceName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                Fence = table.Column<long>(type: "BIGINT", nullable: false),
                HolderLeaseId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                HolderAccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                HolderWorkId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                HolderAttemptId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                HolderTargetId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                AcquiredAt = table.Column<long>(type: "BIGINT", nullable: true),
                ExpiresAt = table.Column<long>(type: "BIGINT", nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_execution_resource_occupancies", x => x.Id);
                // Holder fields are either all null or all set with ExpiresAt strictly after
                // AcquiredAt, so AcquiredAt 1000 with ExpiresAt 1000 is rejected.
                table.CheckConstraint("CK_execution_resource_occupancies_holder", "(\"HolderLeaseId\" IS NULL AND \"HolderAccountId\" IS NULL AND \"HolderWorkId\" IS NULL AND \"HolderAttemptId\" IS NULL AND \"HolderTargetId\" IS NULL AND \"AcquiredAt\" IS NULL AND \"ExpiresAt\" IS NULL) OR (\"HolderLeaseId\" IS NOT NULL AND \"HolderAccountId\" IS NOT NULL AND \"HolderWorkId\" IS NOT NULL AND \"HolderAttemptId\" IS NOT NULL AND \"HolderTargetId\" IS NOT NULL AND \"AcquiredAt\" IS NOT NULL AND \"ExpiresAt\" IS NOT NULL AND \"ExpiresAt\" > \"AcquiredAt\")");
                // Id must be 5 to 200 characters, which is stricter than the column length alone,
                // and UnitIndex and Fence cannot be negative.
                table.CheckConstraint("CK_execution_resource_occupancies_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"ResourceKey\") BETWEEN 1 AND 400 AND length(\"ResourceKind\") BETWEEN 1 AND 32 AND \"UnitIndex\" >= 0 AND \"Fence\" >= 0");
                // worker-slot units carry no ResourceReferenceId and must be counting;
                // suite-resource units need a reference and may be exclusive or counting; any
                // other kind is rejected.
                table.CheckConstraint("CK_execution_resource_occupancies_kind", "(\"ResourceKind\" = 'worker-slot' AND \"ResourceReferenceId\" IS NULL AND \"CapacityMode\" = 'counting') OR (\"ResourceKind\" = 'suite-resource' AND \"ResourceReferenceId\" IS NOT NULL AND \"CapacityMode\" IN ('exclusive', 'counting'))");
            },
            comment: null);

        // The filter leaves unbound rows out, so many rows with a null ExecutionResultId can share
        // an AccountId, while each bound result id appears at most once per account.
        migrationBuilder.CreateIndex(
            name: "IX_command_executions_AccountId_ExecutionResultId",
            table: "command_executions",
            columns: new[] { "AccountId", "ExecutionResultId" },
            unique: true,
            filter: "\"ExecutionResultId\" IS NOT NULL");

        // 86400000 ms is 24 hours, so timeouts from 1 ms up to one day are accepted.
        migrationBuilder.AddCheckConstraint(
            name: "CK_command_executions_timeout",
            table: "command_executions",
            sql: "\"TimeoutMs\" BETWEEN 1 AND 86400000");

        // A bound row needs all four of WorkIdentityJson, InvocationDigest (exactly 71
        // characters), ExecutionResultId and SourceTrust; ResultReceiptJson may stay null, but
        // when present it must be 1 to 4096 characters.
        migrationBuilder.AddCheckConstraint(
            name: "CK_command_executions_work_binding",
            table: "command_executions",
            sql: "(\"WorkIdentityJson\" IS NULL AND \"InvocationDigest\" IS NULL AND \"ExecutionResultId\" IS NULL AND \"SourceTrust\" IS NULL AND \"ResultReceiptJson\" IS NULL) OR (\"WorkIdentityJson\" IS NOT NULL AND length(\"WorkIdentityJson\") BETWEEN 1 AND 16384 AND \"InvocationDigest\" IS NOT NULL AND length(\"InvocationDigest\") = 71 AND \"ExecutionResultId\" IS NOT NULL AND length(\"ExecutionResultId\") BETWEEN 1 AND 128 AND \"SourceTrust\" IS NOT NULL AND \"SourceTrust\" IN ('trusted', 'untrusted', 'unknown') AND (\"ResultReceiptJson\" IS NULL OR length(\"ResultReceiptJson\") BETWEEN 1 AND 4096))");

        // Supports finding every unit held under one lease.
        migrationBuilder.CreateIndex(
            name: "IX_execution_resource_occupancies_HolderLease",
            table: "execution_resource_occupancies",
            column: "HolderLeaseId");

        migrationBuilder.CreateIndex(
            name: "IX_execution_resource_occupancies_Reference_Unit",
            table: "execution_resource_occupancies",
            columns: new[] { "ResourceReferenceId", "UnitIndex" });

        // Each unit number of a resource key can exist at most once.
        migrationBuilder.CreateIndex(
            name: "UX_execution_resource_occupancies_Resource_Unit",
            table: "execution_resource_occupancies",
            columns: new[] { "ResourceKey", "UnitIndex" },
            unique: true);
    }
}
