/*
 * Defines the schema for the command_executions table, which holds commands queued for a machine
 * and target under an account, along with each command's state, lease, attempt count, results and
 * timestamps. CreateCommandExecutions builds the table's columns, check constraints, foreign key
 * and alternate key in one CreateTable call. DropCommandExecutions removes the table.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

#pragma warning disable CA1861 // Avoid constant arrays as arguments

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260903074807_AddCommandExecutions")]
    public partial class AddCommandExecutions : Migration
    {
        /// <inheritdoc />
        private static void CreateCommandExecutions(MigrationBuilder migrationBuilder)
        {

            // The text columns have no length limit of their own, so the length limits are
            // enforced by the check constraints below.
            migrationBuilder.CreateTable(
                name: "command_executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    MachineId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    TargetId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    IdempotencyKey = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    PayloadHash = table.Column<string>(type: "text", maxLength: 64, nullable: false),
                    Command = table.Column<string>(type: "text", maxLength: 16000, nullable: false),
                    Cwd = table.Column<string>(type: "text", maxLength: 4000, nullable: false),
                    TimeoutMs = table.Column<int>(type: "integer", nullable: false),
                    State = table.Column<string>(type: "text", nullable: false),
                    LeaseId = table.Column<string>(type: "text", nullable: true),
                    AttemptCount = table.Column<int>(type: "integer", nullable: false),
                    ExitCode = table.Column<int>(type: "integer", nullable: true),
                    FailureCode = table.Column<string>(type: "text", nullable: true),
                    StdoutTail = table.Column<string>(type: "text", nullable: true),
                    StderrTail = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<long>(type: "bigint", nullable: false),
                    UpdatedAt = table.Column<long>(type: "bigint", nullable: false),
                    DispatchedAt = table.Column<long>(type: "bigint", nullable: true),
                    StartedAt = table.Column<long>(type: "bigint", nullable: true),
                    FinishedAt = table.Column<long>(type: "bigint", nullable: true)
                },
                constraints: table =>
                {
                    // Id on its own is the primary key, so it must be unique across all accounts.
                    table.PrimaryKey("PK_command_executions", x => x.Id);
                    table.CheckConstraint("CK_command_executions_attempts", "\"AttemptCount\" >= 0");
                    // The five terminal states require FinishedAt to be set, and queued,
                    // dispatched and running require it to be null. For example, an update that
                    // sets State to 'failed' without also setting FinishedAt is rejected.
                    table.CheckConstraint("CK_command_executions_finished_state", "(\"State\" IN ('succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost') AND \"FinishedAt\" IS NULL)");
                    // Id and AccountId must be at least 5 characters long, and the other identity
                    // columns at least 1, so empty strings are rejected even though the columns
                    // are non-nullable.
                    table.CheckConstraint("CK_command_executions_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"TargetId\") BETWEEN 1 AND 200 AND length(\"IdempotencyKey\") BETWEEN 1 AND 200");
                    // PayloadHash must be exactly 64 characters long, and Command and Cwd cannot
                    // be empty.
                    table.CheckConstraint("CK_command_executions_payload", "length(\"PayloadHash\") = 64 AND length(\"Command\") BETWEEN 1 AND 16000 AND length(\"Cwd\") BETWEEN 1 AND 4000");
                    // State is limited to these eight values. No constraint governs which
                    // transitions between them are allowed.
                    table.CheckConstraint("CK_command_executions_state", "\"State\" IN ('queued', 'dispatched', 'running', 'succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost')");
                    // The timeout must be between 1 and 600000 milliseconds, so a timeout of zero
                    // is rejected.
                    table.CheckConstraint("CK_command_executions_timeout", "\"TimeoutMs\" BETWEEN 1 AND 600000");
                    // Each optional timestamp is checked only against CreatedAt. DispatchedAt,
                    // StartedAt and FinishedAt are not ordered against each other, and UpdatedAt
                    // is not checked against them.
                    table.CheckConstraint("CK_command_executions_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"DispatchedAt\" IS NULL OR \"DispatchedAt\" >= \"CreatedAt\") AND (\"StartedAt\" IS NULL OR \"StartedAt\" >= \"CreatedAt\") AND (\"FinishedAt\" IS NULL OR \"FinishedAt\" >= \"CreatedAt\")");
                    // Deleting an account also deletes all of its command executions.
                    table.ForeignKey(
                        name: "FK_command_executions_accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The (AccountId, Id) pair forms an alternate key that a foreign key can
                    // target, which ties a reference to both the command and its account.
                    table.UniqueConstraint("AK_command_executions_AccountId_Id", x => new { x.AccountId, x.Id });
                });

        }

        /// <inheritdoc />
        private static void DropCommandExecutions(MigrationBuilder migrationBuilder)
        {

            // Dropping the table also removes its rows and every constraint defined in
            // CreateCommandExecutions.
            migrationBuilder.DropTable(
                name: "command_executions");

        }
    }
}
