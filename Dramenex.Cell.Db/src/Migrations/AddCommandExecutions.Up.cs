using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// command_executions as `.CommandExecutionsTable` creates it, then the output table and the indexes as the model
/// holds them (less what later migrations add, and the claim lease index: `.CommandExecutionsTable` has no
/// ClaimLeaseExpiresAt). The .cs piece creates both tables in another
/// version; `.Down.OtherVersion` repeats the Down.
/// </summary>
public partial class AddCommandExecutions
{
    /// <summary>
    /// Order matters: the output table's foreign key needs command_executions to exist before it is
    /// created.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        CreateCommandExecutions(migrationBuilder);
        migrationBuilder.CreateTable(
            name: "command_execution_outputs",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Stream = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                Sequence = table.Column<int>(type: "INTEGER", nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                Text = table.Column<string>(type: "TEXT", maxLength: 8192, nullable: false),
                Truncated = table.Column<bool>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // Sequence is numbered per stream, so stdout 0 and stderr 0 can both exist for one
                // execution.
                table.PrimaryKey("PK_command_execution_outputs", x => new { x.AccountId, x.ExecutionId, x.Stream, x.Sequence });
                table.CheckConstraint("CK_command_execution_outputs_identity", "length(\"ExecutionId\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");
                table.CheckConstraint("CK_command_execution_outputs_sequence", "\"Sequence\" >= 0");
                table.CheckConstraint("CK_command_execution_outputs_stream", "\"Stream\" IN ('stdout', 'stderr')");
                // A zero-length chunk passes this check, and the upper bound matches the column's
                // maxLength of 8192.
                table.CheckConstraint("CK_command_execution_outputs_text", "length(\"Text\") BETWEEN 0 AND 8192");
                // Deleting an execution deletes all of its output rows with it.
                table.ForeignKey(
                    name: "FK_command_execution_outputs_command_executions_AccountId_ExecutionId",
                    columns: x => new { x.AccountId, x.ExecutionId },
                    principalTable: "command_executions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        // Stream is left out, so one execution's chunks from both streams can be read in Sequence
        // order.
        migrationBuilder.CreateIndex(
            name: "IX_command_execution_outputs_AccountId_ExecutionId_Sequence",
            table: "command_execution_outputs",
            columns: new[] { "AccountId", "ExecutionId", "Sequence" });

        // An idempotency key can be used once per account; other accounts can reuse the same key.
        migrationBuilder.CreateIndex(
            name: "IX_command_executions_AccountId_IdempotencyKey",
            table: "command_executions",
            columns: new[] { "AccountId", "IdempotencyKey" },
            unique: true);


        migrationBuilder.CreateIndex(
            name: "IX_command_executions_AccountId_State_UpdatedAt",
            table: "command_executions",
            columns: new[] { "AccountId", "State", "UpdatedAt" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The outputs must be dropped first, because their foreign key refers to
        // command_executions.
        migrationBuilder.DropTable(name: "command_execution_outputs");
        DropCommandExecutions(migrationBuilder);
    }
}
