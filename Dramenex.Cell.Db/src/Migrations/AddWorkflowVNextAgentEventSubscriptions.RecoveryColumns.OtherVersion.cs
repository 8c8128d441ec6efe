/*
 * Reshapes the agent workflow run and agent event subscription tables as one Entity Framework Core
 * migration. Up gives the subscription table a new auto-numbered id column as its primary key. It
 * also adds nullable recovery and sub-agent columns and retypes existing run columns to SQL Server
 * types (nvarchar(max), bigint, bit). Down drops the added columns and returns the retyped ones to
 * TEXT and INTEGER. EF Core calls Up when applying this migration and Down when reverting it, and
 * the partial class merges with any other declaration of the same type.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    public sealed partial class AddWorkflowVNextAgentEventSubscriptions : Migration
    {
        /// <summary>
        /// Each step is queued on the builder and runs in the order written, so the key must be
        /// dropped first and re-created last.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The primary key constraint is dropped before the key column is added, because a
            // table can hold only one primary key and the same constraint name is reused at the
            // end of Up.
            migrationBuilder.DropPrimaryKey(
                name: "PK_AgentEventSubscriptions",
                table: "AgentEventSubscriptions");

            // The new key column is non-nullable with a default of 0. The annotations ask SQL
            // Server for an identity seeded at 1 and stepping by 1, and ask SQLite for an
            // autoincrementing column, so the provider can generate values instead of requiring
            // them from the caller.
            migrationBuilder.AddColumn<int>(
                name: "id",
                table: "AgentEventSubscriptions",
                type: "int",
                nullable: false,
                defaultValue: 0)
                .Annotation("SqlServer:Identity", "1, 1")
                .Annotation("Sqlite:Autoincrement", true);

            // No old type is given, so the builder sees only the new type nvarchar(max) and the
            // NOT NULL rule for this column.
            migrationBuilder.AlterColumn<string>(
                name: "state",
                table: "agentworkflowruns",
                type: "nvarchar(max)",
                nullable: false);

            migrationBuilder.AlterColumn<string>(
                name: "last_host",
                table: "agentworkflowruns",
                type: "nvarchar(max)",
                nullable: false);

            migrationBuilder.AlterColumn<string>(
                name: "claim_owner",
                table: "agentworkflowruns",
                type: "nvarchar(max)",
                nullable: false);

            // Every column added to the run table is nullable, so existing rows get NULL and no
            // default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "recovery_reason",
                table: "agentworkflowruns",
                type: "nvarchar(max)",
                nullable: true);

            // bigint matches the long CLR type, which gives the revision a 64-bit range.
            migrationBuilder.AddColumn<long>(
                name: "recovery_revision",
                table: "agentworkflowruns",
                type: "bigint",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "sub_agent_assigned_executor",
                table: "agentworkflowruns",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "sub_agent_cancelled_from_state",
                table: "agentworkflowruns",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "sub_agent_parent_run_id",
                table: "agentworkflowruns",
                type: "nvarchar(max)",
                nullable: true);

            // The priority is a nullable int, so a row can have no priority at all rather than a
            // zero.
            migrationBuilder.AddColumn<int>(
                name: "sub_agent_priority",
                table: "agentworkflowruns",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "sub_agent_request_json",
                table: "agentworkflowruns",
                type: "nvarchar(max)",
                nullable: true);

            // The CLR type stays long and only the store type changes from INTEGER to bigint, so
            // mapped code is unaffected.
            migrationBuilder.AlterColumn<long>(
                name: "revision",
                table: "agentworkflowruns",
                type: "bigint",
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // The old column was marked non-Unicode TEXT. The new nvarchar(max) type stores
            // Unicode text.
            migrationBuilder.AlterColumn<string>(
                name: "record_version",
                table: "agentworkflowruns",
                type: "nvarchar(max)",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldUnicode: false);

            migrationBuilder.AlterColumn<string>(
                name: "reclaim_policy",
                table: "agentworkflowruns",
                type: "nvarchar(max)",
                nullable: false);

            migrationBuilder.AlterColumn<string>(
                name: "native_workflow_status",
                table: "agentworkflowruns",
                type: "nvarchar(max)",
                nullable: false);

            // The boolean moves from an INTEGER store type to bit, and the CLR type stays bool.
            migrationBuilder.AlterColumn<bool>(
                name: "native_workflow_faulted",
                table: "agentworkflowruns",
                type: "bit",
                nullable: false,
                oldClrType: typeof(bool),
                oldType: "INTEGER");

            // These two recovery columns match the ones added to the run table in name and type.
            migrationBuilder.AddColumn<string>(
                name: "recovery_reason",
                table: "agenteventsubscriptions",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "recovery_revision",
                table: "agenteventsubscriptions",
                type: "bigint",
                nullable: true);

            // The key is re-created on the new id column under the name that was dropped at the
            // start of Up.
            migrationBuilder.AddPrimaryKey(
                name: "PK_AgentEventSubscriptions",
                table: "AgentEventSubscriptions",
                column: "id");
        }

        /// <summary>
        /// Undoes Up in reverse, starting with the key, then the added columns, then the column
        /// types.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key is dropped before its id column, since a column that a primary key covers
            // cannot be dropped first.
            migrationBuilder.DropPrimaryKey(
                name: "PK_AgentEventSubscriptions",
                table: "AgentEventSubscriptions");

            // Dropping id removes the generated values along with the column.
            migrationBuilder.DropColumn(
                name: "id",
                table: "AgentEventSubscriptions");

            // Dropping the nullable columns discards any recovery and sub-agent data written after
            // Up ran.
            migrationBuilder.DropColumn(
                name: "recovery_reason",
                table: "agentworkflowruns");

            migrationBuilder.DropColumn(
                name: "recovery_revision",
                table: "agentworkflowruns");

            migrationBuilder.DropColumn(
                name: "sub_agent_assigned_executor",
                table: "agentworkflowruns");

            migrationBuilder.DropColumn(
                name: "sub_agent_cancelled_from_state",
                table: "agentworkflowruns");

            migrationBuilder.DropColumn(
                name: "sub_agent_parent_run_id",
                table: "agentworkflowruns");

            migrationBuilder.DropColumn(
                name: "sub_agent_priority",
                table: "agentworkflowruns");

            migrationBuilder.DropColumn(
                name: "sub_agent_request_json",
                table: "agentworkflowruns");

            // These drops target the subscription table by the same lower-case name used when the
            // columns were added.
            migrationBuilder.DropColumn(
                name: "recovery_reason",
                table: "agenteventsubscriptions");

            migrationBuilder.DropColumn(
                name: "recovery_revision",
                table: "agenteventsubscriptions");

            // Each non-null text column returns to TEXT with an empty-string default, so a row
            // lacking a value still satisfies NOT NULL.
            migrationBuilder.AlterColumn<string>(
                name: "state",
                table: "agentworkflowruns",
                type: "TEXT",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            migrationBuilder.AlterColumn<string>(
                name: "last_host",
                table: "agentworkflowruns",
                type: "TEXT",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            migrationBuilder.AlterColumn<string>(
                name: "claim_owner",
                table: "agentworkflowruns",
                type: "TEXT",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            // Only the store type changes back to INTEGER, and no default is given because the
            // column keeps NOT NULL and long.
            migrationBuilder.AlterColumn<long>(
                name: "revision",
                table: "agentworkflowruns",
                type: "INTEGER",
                nullable: false,
                oldClrType: typeof(long),
                oldType: "bigint");

            // unicode: false puts back the non-Unicode marking that Up recorded as oldUnicode on
            // this column.
            migrationBuilder.AlterColumn<string>(
                name: "record_version",
                table: "agentworkflowruns",
                type: "TEXT",
                unicode: false,
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            migrationBuilder.AlterColumn<string>(
                name: "reclaim_policy",
                table: "agentworkflowruns",
                type: "TEXT",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            migrationBuilder.AlterColumn<string>(
                name: "native_workflow_status",
                table: "agentworkflowruns",
                type: "TEXT",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            // The boolean goes back to INTEGER storage, the reverse of the bit change made in Up.
            migrationBuilder.AlterColumn<bool>(
                name: "native_workflow_faulted",
                table: "agentworkflowruns",
                type: "INTEGER",
                nullable: false,
                oldClrType: typeof(bool),
                oldType: "bit");

        }
    }
}
