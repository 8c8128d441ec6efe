/*
 * Changes the PostgreSQL schema behind CellDbContext. Up adds four columns to three existing
 * service tables and creates five new tables. Every new table is keyed by the pair
 * (workflow_run_instance_key, checkpoint_ordinal) plus, except for workflow_checkpoints, one
 * per-table ordinal. Up then adds unique indexes over that pair plus one identifier column per
 * table. Down reverses all of it, dropping the five tables first and then the four columns. No
 * foreign key links the new tables, so writers alone keep child rows matched to a checkpoint row,
 * and rolling back discards all stored checkpoint data.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260928170000_AddWorkflowVNextMafCheckpoints")]
    public partial class AddWorkflowVNextMafCheckpoints : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with a default of 0. Every row already in
            // service_work_items receives 0 when the column is added, and inserts that omit the
            // column also get 0. Nothing here limits the range, so negative values are accepted.
            migrationBuilder.AddColumn<long>(
                name: "lease_version",
                table: "service_work_items",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            // The column is nullable with no default, so existing run instances start with NULL.
            // It is bigint, like checkpoint_ordinal in the tables below, so any ordinal stored
            // there fits here.
            migrationBuilder.AddColumn<long>(
                name: "latest_checkpoint_ordinal",
                table: "service_run_instances",
                type: "bigint",
                nullable: true);

            // The default of false lets the NOT NULL rule hold for run instances created before
            // this column existed, and for inserts that leave it out.
            migrationBuilder.AddColumn<bool>(
                name: "replay_uncertain",
                table: "service_run_instances",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Existing lifecycle instances get the text 'healthy'. PostgreSQL rejects an insert or
            // update longer than 32 characters instead of truncating it, so any new liveness value
            // must fit that width.
            migrationBuilder.AddColumn<string>(
                name: "liveness_state",
                table: "service_lifecycle_instances",
                type: "character varying(32)",
                maxLength: 32,
                nullable: false,
                defaultValue: "healthy");

            // Holds one row per checkpoint of a run. The payload column is unbounded text, while
            // every hash column is capped at 128 characters. Only state_schema_version and
            // metadata_hash accept NULL.
            migrationBuilder.CreateTable(
                name: "workflow_checkpoints",
                columns: table => new
                {
                    workflow_run_instance_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    checkpoint_ordinal = table.Column<long>(type: "bigint", nullable: false),
                    checkpoint_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    workflow_type_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    state_format = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    state_schema_version = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    state_compatibility_identity = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    state_payload_json = table.Column<string>(type: "text", nullable: false),
                    state_content_hash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    queue_checkpoint_hash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    pending_requests_hash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    integrity_hash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    metadata_hash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    state_hash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    epoch = table.Column<long>(type: "bigint", nullable: false),
                    committed_by_fence_token = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    created_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Under this composite key an ordinal may repeat across runs but not within
                    // one run. For example, run A can hold ordinals 1 and 2 and run B can also
                    // hold 1, but a second (A, 1) row fails.
                    table.PrimaryKey("PK_workflow_checkpoints", x => new { x.workflow_run_instance_key, x.checkpoint_ordinal });
                });

            // Queue tokens sit under their checkpoint's key pair. queue_ordinal and position are
            // both plain integers, and only queue_ordinal is part of the key, so two tokens of one
            // checkpoint may share a position value.
            migrationBuilder.CreateTable(
                name: "workflow_checkpoint_queue_tokens",
                columns: table => new
                {
                    workflow_run_instance_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    checkpoint_ordinal = table.Column<long>(type: "bigint", nullable: false),
                    queue_ordinal = table.Column<int>(type: "integer", nullable: false),
                    input_seal_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    request_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    input_hash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    position = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Within one checkpoint, queue_ordinal must be unique. The index added later
                    // also makes request_id unique per checkpoint, so both columns identify a
                    // token.
                    table.PrimaryKey("PK_workflow_checkpoint_queue_tokens", x => new { x.workflow_run_instance_key, x.checkpoint_ordinal, x.queue_ordinal });
                });

            // Drafts allow NULL in execution_contract_key, contract_release_identity, request_id
            // and request_hash. In the outbox table below, request_id and request_hash are
            // required.
            migrationBuilder.CreateTable(
                name: "workflow_pending_activity_drafts",
                columns: table => new
                {
                    workflow_run_instance_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    checkpoint_ordinal = table.Column<long>(type: "bigint", nullable: false),
                    draft_ordinal = table.Column<int>(type: "integer", nullable: false),
                    draft_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    work_kind = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    capability_binding_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    execution_contract_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    contract_release_identity = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    request_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    request_hash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    action_kind = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    dispatch_disposition = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    sibling_policy = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    requested_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // draft_ordinal separates drafts within one checkpoint, and a repeated (run,
                    // checkpoint, draft) triple is rejected.
                    table.PrimaryKey("PK_workflow_pending_activity_drafts", x => new { x.workflow_run_instance_key, x.checkpoint_ordinal, x.draft_ordinal });
                });

            // Besides the key columns, each row records one activity's attempt, lease, timing and
            // resume fields. The lease, heartbeat, progress, resume and terminal timestamps, the
            // observed fence token and epoch, and the lifecycle, site and session keys are all
            // nullable. side_effect_barrier, loss_truth and resume_kind are required.
            // lease_duration_ms is an integer, capping a lease at 2,147,483,647 ms, about 24.8
            // days.
            migrationBuilder.CreateTable(
                name: "workflow_checkpoint_activity_tokens",
                columns: table => new
                {
                    workflow_run_instance_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    checkpoint_ordinal = table.Column<long>(type: "bigint", nullable: false),
                    activity_ordinal = table.Column<int>(type: "integer", nullable: false),
                    work_instance_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    activity_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    attempt = table.Column<int>(type: "integer", nullable: false),
                    retry_generation_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    cell_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    dispatch_idempotency_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    status = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    terminal_state = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    input_seal_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    input_identity = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    input_hash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    outcome_envelope_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    outcome_envelope_hash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    started_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    observed_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    updated_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    lease_expires_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    lease_duration_ms = table.Column<int>(type: "integer", nullable: true),
                    last_heartbeat_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    last_progress_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    resume_ready_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    terminal_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    observed_fence_token = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    observed_epoch = table.Column<long>(type: "bigint", nullable: true),
                    lifecycle_instance_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    runtime_site_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    session_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    side_effect_barrier = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    loss_truth = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    resume_kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    resume_token = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    observation_identity = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false)
                },
                constraints: table =>
                {
                    // activity_ordinal distinguishes the activity rows of one checkpoint. The
                    // separate unique index further down also constrains these rows by activity
                    // identity and attempt.
                    table.PrimaryKey("PK_workflow_checkpoint_activity_tokens", x => new { x.workflow_run_instance_key, x.checkpoint_ordinal, x.activity_ordinal });
                });

            // Unlike drafts, outbox rows require request_id, request_hash, work_instance_key,
            // activity_id and dispatch_idempotency_key. A row cannot be written until all of them
            // are known.
            migrationBuilder.CreateTable(
                name: "workflow_pending_outbox_requests",
                columns: table => new
                {
                    workflow_run_instance_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    checkpoint_ordinal = table.Column<long>(type: "bigint", nullable: false),
                    request_ordinal = table.Column<int>(type: "integer", nullable: false),
                    request_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    work_instance_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    activity_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    request_hash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    action_kind = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    dispatch_idempotency_key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    delivery_path = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    sibling_policy = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    requested_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // request_ordinal is unique within one checkpoint. Two other unique indexes
                    // below also constrain request_id and activity_id.
                    table.PrimaryKey("PK_workflow_pending_outbox_requests", x => new { x.workflow_run_instance_key, x.checkpoint_ordinal, x.request_ordinal });
                });

            // This index is not unique, so many checkpoints may share one committed_by_fence_token
            // while lookups by token still use it.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_checkpoints_committed_by_fence_token",
                table: "workflow_checkpoints",
                column: "committed_by_fence_token");

            // The trailing '~' marks a name that EF Core's PostgreSQL provider shortened to fit
            // PostgreSQL's 63-character identifier limit. A later migration that drops or renames
            // this index must use this exact text.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_checkpoints_workflow_run_instance_key_checkpo~",
                table: "workflow_checkpoints",
                columns: new[] { "workflow_run_instance_key", "checkpoint_ordinal", "checkpoint_id" },
                unique: true);

            // A second queue token with the same request_id in the same checkpoint is rejected,
            // even if its queue_ordinal differs.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_checkpoint_queue_tokens_workflow_run_instance_~",
                table: "workflow_checkpoint_queue_tokens",
                columns: new[] { "workflow_run_instance_key", "checkpoint_ordinal", "request_id" },
                unique: true);

            // draft_id may appear only once per checkpoint, in addition to the draft_ordinal
            // uniqueness from the key.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_pending_activity_drafts_workflow_run_instance_~",
                table: "workflow_pending_activity_drafts",
                columns: new[] { "workflow_run_instance_key", "checkpoint_ordinal", "draft_id" },
                unique: true);

            // The '~1' suffix keeps this shortened name distinct from the previous index, whose
            // truncated form is identical. request_id is nullable, and PostgreSQL treats NULLs as
            // distinct in a unique index by default. So any number of drafts with the same
            // work_kind and a NULL request_id can coexist in one checkpoint, and only non-NULL
            // request_ids are deduplicated per work_kind.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_pending_activity_drafts_workflow_run_instance_~1",
                table: "workflow_pending_activity_drafts",
                columns: new[] { "workflow_run_instance_key", "checkpoint_ordinal", "work_kind", "request_id" },
                unique: true);

            // retry_generation_key and cell_key are nullable, so under PostgreSQL's default NULL
            // handling a NULL in either one prevents a conflict. For example, (run, 1, 'a', 1,
            // NULL, 'c') can appear twice if the two rows differ in activity_ordinal. Only rows
            // where both columns are non-NULL are deduplicated.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_checkpoint_activity_tokens_workflow_run_instanc~",
                table: "workflow_checkpoint_activity_tokens",
                columns: new[] { "workflow_run_instance_key", "checkpoint_ordinal", "activity_id", "attempt", "retry_generation_key", "cell_key" },
                unique: true);

            // request_id is NOT NULL in this table, so this uniqueness rule applies to every
            // outbox row in a checkpoint, with no NULL exceptions.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_pending_outbox_requests_workflow_run_instance_k~",
                table: "workflow_pending_outbox_requests",
                columns: new[] { "workflow_run_instance_key", "checkpoint_ordinal", "request_id" },
                unique: true);

            // This index allows at most one pending outbox request per activity in each
            // checkpoint. Two requests for activity 'a' under the same checkpoint fail even when
            // their request_ids differ.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_pending_outbox_requests_workflow_run_instance_k~1",
                table: "workflow_pending_outbox_requests",
                columns: new[] { "workflow_run_instance_key", "checkpoint_ordinal", "activity_id" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its primary key and indexes, so the indexes from Up need
            // no DropIndex calls. No foreign key is declared between these tables here, so the
            // drop order is not forced by constraints.
            migrationBuilder.DropTable(
                name: "workflow_checkpoints");

            // Every stored queue token is lost, and applying Up again recreates the table empty.
            migrationBuilder.DropTable(
                name: "workflow_checkpoint_queue_tokens");

            // The draft rows and both unique indexes on this table go with it.
            migrationBuilder.DropTable(
                name: "workflow_pending_activity_drafts");

            // All activity token rows, including their lease and resume fields, are discarded.
            migrationBuilder.DropTable(
                name: "workflow_checkpoint_activity_tokens");

            // Pending outbox requests are removed together with both of their unique indexes.
            migrationBuilder.DropTable(
                name: "workflow_pending_outbox_requests");

            // Removing the column discards every lease_version value. If Up is applied again,
            // every existing work item restarts at the default 0.
            migrationBuilder.DropColumn(
                name: "lease_version",
                table: "service_work_items");

            // Stored ordinals are lost. After Up runs again, every existing run instance starts at
            // NULL.
            migrationBuilder.DropColumn(
                name: "latest_checkpoint_ordinal",
                table: "service_run_instances");

            // After a later Up, every existing run instance reads false here, whatever it held
            // before.
            migrationBuilder.DropColumn(
                name: "replay_uncertain",
                table: "service_run_instances");

            // After a later Up, every existing lifecycle instance reads 'healthy', whatever state
            // it held before the rollback.
            migrationBuilder.DropColumn(
                name: "liveness_state",
                table: "service_lifecycle_instances");
        }
    }
}
