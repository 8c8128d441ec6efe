/*
 * An Entity Framework Core migration whose Up step creates two tables and four indexes. The
 * command_executions table holds one row per execution, scoped by account. The
 * command_execution_outputs table holds numbered rows per spool for an execution. The two tables
 * share AccountId and ExecutionId values, but no foreign key is declared between them. Both tables
 * are created before the indexes because each index names a table that must already exist.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260903074807_AddCommandExecutions")]
    public partial class AddCommandExecutions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the first ten columns are declared non-nullable, together with StandardOutput,
            // SystemMessage, Version, OutputSequence and IsPartial, so inserts must supply all of
            // them. The maxLength values become part of the column definition.
            migrationBuilder.CreateTable(
                name: "command_executions",
                columns: table => new
                {
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ExecutionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CommandId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    MachineId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    IdempotencyKey = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                    RequestHash = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ClaimToken = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    ClaimOwner = table.Column<string>(type: "TEXT", maxLength: 16000, nullable: false),
                    ClaimedAt = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    ClaimLeaseExpiresAt = table.Column<int>(type: "INTEGER", nullable: false),
                    State = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ExecutionTimeoutMs = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ArtifactSize = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Stderr = table.Column<long>(type: "BIGINT", nullable: true),
                    StandardOutput = table.Column<int>(type: "INTEGER", nullable: false),
                    SystemMessage = table.Column<bool>(type: "INTEGER", nullable: false),
                    Artifact = table.Column<int>(type: "INTEGER", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Version = table.Column<bool>(type: "INTEGER", nullable: false),
                    OutputSequence = table.Column<long>(type: "BIGINT", nullable: false),
                    IsPartial = table.Column<long>(type: "BIGINT", nullable: false),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: true),
                    UpdatedAt = table.Column<long>(type: "BIGINT", nullable: true),
                    TerminalAt = table.Column<long>(type: "BIGINT", nullable: true)
                },
                constraints: table =>
                {
                    // The composite key makes ExecutionId unique only within an account. For
                    // example, ("a1","e1") and ("a2","e1") can both exist, while a second
                    // ("a1","e1") row is rejected.
                    table.PrimaryKey("PK_command_executions", x => new { x.AccountId, x.ExecutionId });
                });

            // Each row is keyed to an execution through AccountId and ExecutionId. Every column
            // here is required, and Content is declared with a maximum length of 8192.
            migrationBuilder.CreateTable(
                name: "command_execution_outputs",
                columns: table => new
                {
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ExecutionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    SpoolId = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    Sequence = table.Column<int>(type: "INTEGER", nullable: false),
                    Content = table.Column<string>(type: "TEXT", maxLength: 8192, nullable: false),
                    IsPartial = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReceivedAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table =>
                {
                    // Because SpoolId is part of the key, the same Sequence value may repeat
                    // across spools of one execution. For example, spools "s1" and "s2" may each
                    // have sequence 0, but a repeated (account, execution, spool, sequence) row
                    // fails.
                    table.PrimaryKey("PK_command_execution_outputs", x => new { x.AccountId, x.ExecutionId, x.SpoolId, x.Sequence });
                });

            // This index is non-unique because one sequence number can occur in several spools. It
            // serves lookups by account, execution and sequence without first naming a spool.
            migrationBuilder.CreateIndex(
                name: "IX_command_execution_outputs_AccountId_ExecutionId_Sequence",
                table: "command_execution_outputs",
                columns: new[] { "AccountId", "ExecutionId", "Sequence" });

            // This unique index lets each account use an IdempotencyKey at most once, and a second
            // insert with the same pair fails. Different accounts may reuse the same key.
            migrationBuilder.CreateIndex(
                name: "IX_command_executions_AccountId_IdempotencyKey",
                table: "command_executions",
                columns: new[] { "AccountId", "IdempotencyKey" },
                unique: true);

            // The column order lets one index serve equality on AccountId, MachineId and State,
            // followed by a range or ordering on ClaimLeaseExpiresAt. It also covers queries that
            // use only a leading prefix of these columns.
            migrationBuilder.CreateIndex(
                name: "IX_command_executions_AccountId_MachineId_State_ClaimLeaseExpiresAt",
                table: "command_executions",
                columns: new[] { "AccountId", "MachineId", "State", "ClaimLeaseExpiresAt" });

            // This index serves queries that filter by account and State and then range over or
            // sort by UpdatedAt. State and UpdatedAt are nullable, so rows with null values are
            // also stored in the index.
            migrationBuilder.CreateIndex(
                name: "IX_command_executions_AccountId_State_UpdatedAt",
                table: "command_executions",
                columns: new[] { "AccountId", "State", "UpdatedAt" });
        }
    }
}
