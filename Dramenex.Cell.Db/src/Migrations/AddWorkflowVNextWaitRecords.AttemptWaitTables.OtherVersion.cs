/*
 * Changes the database schema to track workflow attempts. Up adds eight nullable columns to
 * workflow_steps and creates three new tables. Each new table is keyed by a text id and gets a
 * unique composite index. Down reverses this by dropping the same columns and tables. The new
 * tables declare no foreign keys to each other or to workflow_steps, so rows are linked only by
 * matching id values that application code writes. Entity Framework Core calls Up when the
 * migration is applied and Down when it is reverted.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    public partial class AddWorkflowVNextWaitRecords : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column added to workflow_steps is nullable and has no default. Rows that
            // already exist get NULL in each new column, so the migration needs no backfill and
            // cannot fail on existing data.
            migrationBuilder.AddColumn<string>(
                name: "attempt_id",
                table: "workflow_steps",
                type: "text",
                nullable: true);

            // Unlike the text column above, attempt_no is an integer. It can be compared and
            // sorted numerically, for example attempt 10 after attempt 9, which would not hold for
            // the strings "10" and "9".
            migrationBuilder.AddColumn<int>(
                name: "attempt_no",
                table: "workflow_steps",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "failure_kind",
                table: "workflow_steps",
                type: "text",
                nullable: true);

            // Because the column is nullable, is_terminal_failure can be true, false or NULL. NULL
            // is what every pre-existing step row reads until code sets it, so readers must not
            // treat NULL as false without deciding to.
            migrationBuilder.AddColumn<bool>(
                name: "is_terminal_failure",
                table: "workflow_steps",
                type: "boolean",
                nullable: true);

            // Timestamps here are stored as text. The database does not check their format or
            // convert them, and it compares them as strings. Correct ordering and range filters
            // therefore depend on the code writing one consistent, sortable format.
            migrationBuilder.AddColumn<string>(
                name: "next_retry_at",
                table: "workflow_steps",
                type: "text",
                nullable: true);

            // resume_token_id is a plain text column with no foreign key. Nothing in the database
            // ties it to a row in another table.
            migrationBuilder.AddColumn<string>(
                name: "resume_token_id",
                table: "workflow_steps",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "started_at",
                table: "workflow_steps",
                type: "text",
                nullable: true);

            // wait_status is free text with no check constraint. The database accepts any string
            // or NULL, so the set of allowed values is kept only by the application.
            migrationBuilder.AddColumn<string>(
                name: "wait_status",
                table: "workflow_steps",
                type: "text",
                nullable: true);

            // The table is created empty, so its non-nullable columns need no default. After this
            // migration, every insert must supply each of them: the ids, step_id, attempt_no, the
            // two fingerprints, runtime_version, is_browser_terminated and updated_at.
            migrationBuilder.CreateTable(
                name: "workflow_attempt_runtime_states",
                columns: table => new
                {
                    id = table.Column<string>(type: "text", nullable: false),
                    tenant_id = table.Column<string>(type: "text", nullable: false),
                    aggregate_root_id = table.Column<string>(type: "text", nullable: false),
                    workflow_step_execution_uid = table.Column<string>(type: "text", nullable: false),
                    workflow_attempt_id = table.Column<string>(type: "text", nullable: false),
                    agent_turn_id = table.Column<string>(type: "text", nullable: false),
                    agent_turn_state_id = table.Column<string>(type: "text", nullable: false),
                    step_id = table.Column<string>(type: "text", nullable: false),
                    attempt_no = table.Column<int>(type: "integer", nullable: false),
                    workflow_fingerprint = table.Column<string>(type: "text", nullable: false),
                    step_definition_fingerprint = table.Column<string>(type: "text", nullable: false),
                    runtime_version = table.Column<string>(type: "text", nullable: false),
                    selected_provider_id = table.Column<string>(type: "text", nullable: true),
                    selected_provider_model = table.Column<string>(type: "text", nullable: true),
                    selected_provider_snapshot_id = table.Column<string>(type: "text", nullable: true),
                    resolved_target_framework = table.Column<string>(type: "text", nullable: true),
                    resolved_native_target_framework = table.Column<string>(type: "text", nullable: true),
                    is_browser_terminated = table.Column<bool>(type: "boolean", nullable: false),
                    interruption_reason = table.Column<string>(type: "text", nullable: true),
                    updated_at = table.Column<string>(type: "text", nullable: false),
                    metadata_json = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key is the text id rather than a generated number. Whoever
                    // inserts a row must supply a unique id value.
                    table.PrimaryKey("PK_workflow_attempt_runtime_states", x => x.id);
                });

            // Each wait row carries a required status for all four kinds of wait: retry, human
            // input, timer and event. The detail columns for each kind are nullable. A row
            // therefore fills every status, even for kinds that do not apply, and leaves the
            // unused details NULL.
            migrationBuilder.CreateTable(
                name: "workflow_attempt_waits",
                columns: table => new
                {
                    id = table.Column<string>(type: "text", nullable: false),
                    tenant_id = table.Column<string>(type: "text", nullable: false),
                    aggregate_root_id = table.Column<string>(type: "text", nullable: false),
                    workflow_step_execution_uid = table.Column<string>(type: "text", nullable: false),
                    workflow_attempt_id = table.Column<string>(type: "text", nullable: false),
                    agent_turn_id = table.Column<string>(type: "text", nullable: false),
                    agent_turn_state_id = table.Column<string>(type: "text", nullable: false),
                    retry_not_before = table.Column<string>(type: "text", nullable: true),
                    retry_reason = table.Column<string>(type: "text", nullable: true),
                    retry_last_failure_kind = table.Column<string>(type: "text", nullable: true),
                    retry_primary_resume_at = table.Column<string>(type: "text", nullable: true),
                    retry_buffer_expires_at = table.Column<string>(type: "text", nullable: true),
                    retry_consumed_primary_window_id = table.Column<string>(type: "text", nullable: true),
                    retry_first_observed_outage_at = table.Column<string>(type: "text", nullable: true),
                    retry_policy_snapshot_id = table.Column<string>(type: "text", nullable: true),
                    retry_transport_endpoint_snapshot_id = table.Column<string>(type: "text", nullable: true),
                    retry_status = table.Column<string>(type: "text", nullable: false),
                    retry_attempt_count = table.Column<int>(type: "integer", nullable: false),
                    human_input_request_id = table.Column<string>(type: "text", nullable: true),
                    manual_resume_validation_snapshot_json = table.Column<string>(type: "text", nullable: true),
                    human_input_status = table.Column<string>(type: "text", nullable: false),
                    timer_fire_at = table.Column<string>(type: "text", nullable: true),
                    timer_status = table.Column<string>(type: "text", nullable: false),
                    event_condition_id = table.Column<string>(type: "text", nullable: true),
                    event_condition_fingerprint = table.Column<string>(type: "text", nullable: true),
                    event_timeout_at = table.Column<string>(type: "text", nullable: true),
                    event_status = table.Column<string>(type: "text", nullable: false),
                    execution_semantics = table.Column<string>(type: "text", nullable: false),
                    cancellation_semantics = table.Column<string>(type: "text", nullable: false),
                    is_browser_terminated = table.Column<bool>(type: "boolean", nullable: false),
                    interruption_reason = table.Column<string>(type: "text", nullable: true),
                    created_at = table.Column<string>(type: "text", nullable: false),
                    updated_at = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // As with the other tables, the key is a caller-supplied text id. Uniqueness
                    // per attempt is enforced separately by the index created below.
                    table.PrimaryKey("PK_workflow_attempt_waits", x => x.id);
                });

            // Unlike the other two tables, this one requires a blocked_human_input_request_id and
            // a validation_token_hash on every row. consumed_resume_token_id and expires_at stay
            // NULL until set.
            migrationBuilder.CreateTable(
                name: "workflow_manual_resume_validations",
                columns: table => new
                {
                    id = table.Column<string>(type: "text", nullable: false),
                    aggregate_root_id = table.Column<string>(type: "text", nullable: false),
                    tenant_id = table.Column<string>(type: "text", nullable: false),
                    workflow_attempt_id = table.Column<string>(type: "text", nullable: false),
                    agent_turn_id = table.Column<string>(type: "text", nullable: false),
                    agent_turn_state_id = table.Column<string>(type: "text", nullable: false),
                    blocked_human_input_request_id = table.Column<string>(type: "text", nullable: false),
                    separation_summary_snapshot_json = table.Column<string>(type: "text", nullable: true),
                    suggested_input_ids_json = table.Column<string>(type: "text", nullable: true),
                    scheduler_status = table.Column<string>(type: "text", nullable: false),
                    provider_available = table.Column<bool>(type: "boolean", nullable: true),
                    missing_provider_ids_json = table.Column<string>(type: "text", nullable: true),
                    capability_met_provider_ids_json = table.Column<string>(type: "text", nullable: true),
                    permission_met_provider_ids_json = table.Column<string>(type: "text", nullable: true),
                    terminology_met_provider_ids_json = table.Column<string>(type: "text", nullable: true),
                    workspace_met_provider_ids_json = table.Column<string>(type: "text", nullable: true),
                    framework_met_provider_ids_json = table.Column<string>(type: "text", nullable: true),
                    credential_met_provider_ids_json = table.Column<string>(type: "text", nullable: true),
                    selected_provider_id = table.Column<string>(type: "text", nullable: true),
                    selected_provider_snapshot_id = table.Column<string>(type: "text", nullable: true),
                    resolved_target_framework = table.Column<string>(type: "text", nullable: true),
                    resolved_native_target_framework = table.Column<string>(type: "text", nullable: true),
                    manual_input_status = table.Column<string>(type: "text", nullable: false),
                    checked_at = table.Column<string>(type: "text", nullable: false),
                    expires_at = table.Column<string>(type: "text", nullable: true),
                    validation_token_hash = table.Column<string>(type: "text", nullable: false),
                    consumed_resume_token_id = table.Column<string>(type: "text", nullable: true),
                    created_at = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key id is independent of the five-column natural key. Two rows
                    // with different ids still collide if they share that key.
                    table.PrimaryKey("PK_workflow_manual_resume_validations", x => x.id);
                });

            // This unique index allows at most one runtime-state row per attempt within one
            // aggregate root and tenant. All three columns are non-nullable, so NULLs cannot let
            // duplicates through. A second insert with the same three values fails, so writers
            // must update the existing row rather than insert again.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_attempt_runtime_states_aggregate_root_id_tenant_id_workflow_attempt_id",
                table: "workflow_attempt_runtime_states",
                columns: new[] { "aggregate_root_id", "tenant_id", "workflow_attempt_id" },
                unique: true);

            // The same one-row-per-attempt rule applies to waits. For example, rows for attempts
            // "a1" and "a2" under the same root and tenant can coexist, but two rows for "a1"
            // cannot.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_attempt_waits_aggregate_root_id_tenant_id_workflow_attempt_id",
                table: "workflow_attempt_waits",
                columns: new[] { "aggregate_root_id", "tenant_id", "workflow_attempt_id" },
                unique: true);

            // Uniqueness here also includes the agent turn and the blocked human-input request.
            // One attempt can hold several validation rows, one for each distinct (agent_turn_id,
            // blocked_human_input_request_id) pair, but a repeated pair is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_manual_resume_validations_aggregate_root_id_tenant_id_workflow_attempt_id_agent_turn_id_human_input_request_id",
                table: "workflow_manual_resume_validations",
                columns: new[] { "aggregate_root_id", "tenant_id", "workflow_attempt_id", "agent_turn_id", "blocked_human_input_request_id" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards whatever attempt data the steps hold. Reverting this
            // migration loses that data and does not restore it.
            migrationBuilder.DropColumn(
                name: "attempt_id",
                table: "workflow_steps");

            migrationBuilder.DropColumn(
                name: "attempt_no",
                table: "workflow_steps");

            migrationBuilder.DropColumn(
                name: "failure_kind",
                table: "workflow_steps");

            migrationBuilder.DropColumn(
                name: "is_terminal_failure",
                table: "workflow_steps");

            migrationBuilder.DropColumn(
                name: "next_retry_at",
                table: "workflow_steps");

            migrationBuilder.DropColumn(
                name: "resume_token_id",
                table: "workflow_steps");

            migrationBuilder.DropColumn(
                name: "started_at",
                table: "workflow_steps");

            migrationBuilder.DropColumn(
                name: "wait_status",
                table: "workflow_steps");

            // The unique indexes created in Up are not dropped separately because dropping a table
            // also removes its indexes. The drop order of these three tables is free, since no
            // foreign keys link them.
            migrationBuilder.DropTable(
                name: "workflow_attempt_runtime_states");

            migrationBuilder.DropTable(
                name: "workflow_attempt_waits");

            // After this, the schema matches its state before Up, apart from the data held in the
            // dropped columns and tables.
            migrationBuilder.DropTable(
                name: "workflow_manual_resume_validations");
        }
    }
}
