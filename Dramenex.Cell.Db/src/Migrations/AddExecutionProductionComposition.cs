/*
 * Adds nullable columns to execution_environments and command_executions, then a check constraint
 * tying the new command_executions column to two existing ones. Down always throws, so this
 * migration cannot be reverted.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261010043645_AddExecutionProductionComposition")]
public partial class AddExecutionProductionComposition : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The added columns are nullable, so existing rows stay valid and hold NULL with no
        // backfill.
        migrationBuilder.AddColumn<string>(
            name: "WorkerReportJson",
            table: "execution_environments",
            type: "TEXT",
            maxLength: 16384,
            nullable: true);

        migrationBuilder.AddColumn<long>(
            name: "WorkerReportReceivedAt",
            table: "execution_environments",
            type: "BIGINT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "CanonicalInvocationJson",
            table: "command_executions",
            type: "TEXT",
            maxLength: 2097152,
            nullable: true);

        // A NULL CanonicalInvocationJson always passes. Otherwise it must be 1 to 2097152 long,
        // and WorkIdentityJson and InvocationDigest must both be set. For example, an empty string
        // fails because its length is 0.
        migrationBuilder.AddCheckConstraint(
            name: "CK_command_executions_canonical_invocation",
            table: "command_executions",
            sql: "\"CanonicalInvocationJson\" IS NULL OR (length(\"CanonicalInvocationJson\") BETWEEN 1 AND 2097152 AND \"WorkIdentityJson\" IS NOT NULL AND \"InvocationDigest\" IS NOT NULL)");
    }

    /// <summary>
    /// Rolling back fails here with NotSupportedException rather than dropping the added columns
    /// and constraint.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
        => throw new NotSupportedException("execution_production_composition_downgrade_requires_retained_schema");
}
