using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up its Down implies: the eleven tables it drops, as the model holds them less what later migrations add, and the run-time workflow tables (service activations and events, log records and windows, retry schedules) that no checked-in migration creates and later ones alter. `.InstanceVersionBindings.OtherVersion`, `.StateNamespaces.OtherVersion` and `.StateItems.OtherVersion` create three of the tables in another version, `.CellProtocolTables.OtherVersion` creates another product's tables.
/// </summary>
public partial class AddWorkflowVNextPersistence
{
    /// <summary>
    /// All tables are created first and every index afterwards, so each index's table already
    /// exists when the index is built.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // This table comes first because it has no foreign key. Each table after it follows every
        // table its foreign keys name: definitions, then drafts and versions, then instances,
        // runs, activations and namespaces, and then the tables under those.
        migrationBuilder.CreateTable(
            name: "workflow_vnext_log_windows",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WindowStart = table.Column<long>(type: "BIGINT", nullable: false),
                Count = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // There is one Count per run per WindowStart, so a second row for the same window
                // is rejected.
                table.PrimaryKey("PK_workflow_vnext_log_windows", x => new { x.AccountId, x.RunId, x.WindowStart });
                // A run id must start with 'wrun_' and have at least one character after it: the
                // 5-character prefix plus 1 gives the minimum of 6. Windows carry no foreign key,
                // so deleting a run leaves its windows in place.
                table.CheckConstraint("CK_workflow_vnext_log_windows_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND \"WindowStart\" >= 0 AND \"Count\" >= 0");
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_definitions",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ArchivedAt = table.Column<long>(type: "BIGINT", nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                Description = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                LegacyCatalogId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                LifecycleStatus = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Revision = table.Column<long>(type: "INTEGER", nullable: false),
                Slug = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                TemplateId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_definitions", x => x.Id);
                // (AccountId, Id) is already unique through the primary key. It is declared as a
                // key so child tables can reference it. Every child reference carries AccountId,
                // so a row can only point at a parent in its own account. The same pattern repeats
                // on the tables below.
                table.UniqueConstraint("AK_workflow_vnext_definitions_AccountId_Id", x => new { x.AccountId, x.Id });
                // Each id check pairs a prefix with a minimum one character longer than it.
                // 'wdef_' is 5 characters and the minimum is 6, so an id is never the bare prefix.
                // substr is 1-based. Account and workspace ids are only length-checked, at 5..200
                // characters.
                table.CheckConstraint("CK_workflow_vnext_definitions_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wdef_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200 AND length(\"Slug\") BETWEEN 1 AND 80");
                // 'deleted' is a status value, so a deleted definition remains a row.
                table.CheckConstraint("CK_workflow_vnext_definitions_lifecycle", "\"LifecycleStatus\" IN ('active', 'archived', 'deleted')");
                // Name must be 1..200 characters. UpdatedAt may equal CreatedAt but never precede
                // it.
                table.CheckConstraint("CK_workflow_vnext_definitions_revision", "\"Revision\" >= 1 AND length(\"Name\") BETWEEN 1 AND 200 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // Deleting an account cascades to its definitions and, through them, to drafts and
                // draft revisions. Published versions and instances point at definitions with
                // Restrict, so a definition that still has either blocks that delete, and the
                // account's delete with it.
                table.ForeignKey(
                    name: "FK_workflow_vnext_definitions_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // This is a three-column key into workspaces. The definition's ProjectId must
                // equal that workspace's ProjectId, not merely name some project.
                table.ForeignKey(
                    name: "FK_workflow_vnext_definitions_workspace",
                    columns: x => new { x.AccountId, x.WorkspaceId, x.ProjectId },
                    principalTable: "workspaces",
                    principalColumns: new[] { "AccountId", "Id", "ProjectId" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_drafts",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                DefinitionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                GraphJson = table.Column<string>(type: "TEXT", maxLength: 262144, nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Revision = table.Column<long>(type: "INTEGER", nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_drafts", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_drafts_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'wdraft_' is 7 characters, hence the minimum of 8. DefinitionId must carry the
                // definition prefix, in line with the foreign key's target.
                table.CheckConstraint("CK_workflow_vnext_drafts_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'wdraft_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"DefinitionId\") BETWEEN 6 AND 200 AND substr(\"DefinitionId\", 1, 5) = 'wdef_'");
                // The lower bound of 2 is the length of "{}" or "[]", the shortest JSON object or
                // array. The upper bound equals maxLength, 262144 = 256 × 1024.
                table.CheckConstraint("CK_workflow_vnext_drafts_revision", "\"Revision\" >= 1 AND length(\"GraphJson\") BETWEEN 2 AND 262144");
                // Drafts are removed with their definition.
                table.ForeignKey(
                    name: "FK_workflow_vnext_drafts_definition",
                    columns: x => new { x.AccountId, x.DefinitionId },
                    principalTable: "workflow_vnext_definitions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_published_versions",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                DefinitionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ContentHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                GraphJson = table.Column<string>(type: "TEXT", maxLength: 262144, nullable: false),
                Immutable = table.Column<int>(type: "INTEGER", nullable: false),
                InstanceInputSchemaJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
                OutputSchemaJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
                PermissionsJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RunInputSchemaJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
                RuntimeJson = table.Column<string>(type: "TEXT", maxLength: 16384, nullable: true),
                StateSchemaJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
                VersionNumber = table.Column<long>(type: "INTEGER", nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_published_versions", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_published_versions_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'wver_' is 5 characters, hence the minimum of 6.
                table.CheckConstraint("CK_workflow_vnext_published_versions_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wver_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"DefinitionId\") BETWEEN 6 AND 200 AND substr(\"DefinitionId\", 1, 5) = 'wdef_'");
                // Immutable can only ever hold 1. ContentHash must be exactly 64 characters.
                // RuntimeJson may be NULL, but when present it must be at least 2 characters long.
                table.CheckConstraint("CK_workflow_vnext_published_versions_immutable", "\"Immutable\" = 1 AND \"VersionNumber\" >= 1 AND length(\"ContentHash\") = 64 AND length(\"GraphJson\") BETWEEN 2 AND 262144 AND (\"RuntimeJson\" IS NULL OR length(\"RuntimeJson\") BETWEEN 2 AND 16384)");
                // With Restrict, a definition cannot be deleted while any published version of it
                // exists. Its draft, by contrast, cascades.
                table.ForeignKey(
                    name: "FK_workflow_vnext_versions_definition",
                    columns: x => new { x.AccountId, x.DefinitionId },
                    principalTable: "workflow_vnext_definitions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_draft_revisions",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                DraftId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                DefinitionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                GraphJson = table.Column<string>(type: "TEXT", maxLength: 262144, nullable: false),
                Revision = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_draft_revisions", x => x.Id);
                // 'wdrev_' is 6 characters, hence the minimum of 7. DraftId must name a draft in
                // the same account through the foreign key.
                table.CheckConstraint("CK_workflow_vnext_draft_revisions_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wdrev_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                table.CheckConstraint("CK_workflow_vnext_draft_revisions_revision", "\"Revision\" >= 1 AND length(\"GraphJson\") BETWEEN 2 AND 262144");
                // Revisions cascade with their draft, so a definition's delete removes its draft
                // and that draft's revisions together.
                table.ForeignKey(
                    name: "FK_workflow_vnext_draft_revisions_draft",
                    columns: x => new { x.AccountId, x.DraftId },
                    principalTable: "workflow_vnext_drafts",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_instances",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                DefinitionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ConcurrencyJson = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                DesiredState = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                InstanceInputsJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
                LegacyWorkflowId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                LifecycleStatus = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                ObservedState = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Revision = table.Column<long>(type: "INTEGER", nullable: false),
                Slug = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                // An instance with runs or service activations cannot be deleted, since both
                // reference it with Restrict. Its triggers, version bindings and state namespaces
                // cascade with it, and state items follow through their namespace.
                table.PrimaryKey("PK_workflow_vnext_instances", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_instances_AccountId_Id", x => new { x.AccountId, x.Id });
                // DesiredState must be one of ten values. ObservedState may be NULL; otherwise it
                // must come from the same ten.
                table.CheckConstraint("CK_workflow_vnext_instances_desired", "\"DesiredState\" IN ('configured', 'invalid', 'starting', 'running', 'paused', 'stopping', 'stopped', 'degraded', 'failed', 'awaiting-recovery') AND (\"ObservedState\" IS NULL OR \"ObservedState\" IN ('configured', 'invalid', 'starting', 'running', 'paused', 'stopping', 'stopped', 'degraded', 'failed', 'awaiting-recovery'))");
                // Each reference column must carry its target's prefix as well: 'wdef_' for the
                // definition and 'wver_' for the version.
                table.CheckConstraint("CK_workflow_vnext_instances_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'winst_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"DefinitionId\") BETWEEN 6 AND 200 AND substr(\"DefinitionId\", 1, 5) = 'wdef_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_' AND length(\"Slug\") BETWEEN 1 AND 80");
                table.CheckConstraint("CK_workflow_vnext_instances_lifecycle", "\"LifecycleStatus\" IN ('active', 'archived', 'deleted')");
                // This is the same revision and timestamp rule as on definitions, without the name
                // bound.
                table.CheckConstraint("CK_workflow_vnext_instances_revision", "\"Revision\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // Neither the definition nor the version can be deleted while an instance uses it.
                table.ForeignKey(
                    name: "FK_workflow_vnext_instances_definition",
                    columns: x => new { x.AccountId, x.DefinitionId },
                    principalTable: "workflow_vnext_definitions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                // A published version stays while anything names it. Instances, bindings, runs and
                // service activations all reference it with Restrict.
                table.ForeignKey(
                    name: "FK_workflow_vnext_instances_version",
                    columns: x => new { x.AccountId, x.VersionId },
                    principalTable: "workflow_vnext_published_versions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_instance_triggers",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ChangeKind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                Collection = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                Cron = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                InputSchemaJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
                Kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                Observation = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                SourceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                SourceKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                Timezone = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_instance_triggers", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_instance_triggers_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'witrig_' is 7 characters, so its minimum is 8. 'winst_' is 6, so its minimum is
                // 7.
                table.CheckConstraint("CK_workflow_vnext_triggers_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'witrig_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_'");
                table.CheckConstraint("CK_workflow_vnext_triggers_kind", "\"Kind\" IN ('manual', 'schedule', 'event')");
                table.ForeignKey(
                    name: "FK_workflow_vnext_triggers_instance",
                    columns: x => new { x.AccountId, x.InstanceId },
                    principalTable: "workflow_vnext_instances",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_instance_version_bindings",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                BindingKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                BoundAt = table.Column<long>(type: "BIGINT", nullable: false),
                FromVersionId = table.Column<string>(type: "TEXT", nullable: true),
                PreviousVersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_instance_version_bindings", x => x.Id);
                table.CheckConstraint("CK_workflow_vnext_bindings_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wbind_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_'");
                // BindingKind takes one of four values, and BoundAt is never negative.
                table.CheckConstraint("CK_workflow_vnext_bindings_kind", "\"BindingKind\" IN ('bind', 'migrate', 'clone', 'rollback') AND \"BoundAt\" >= 0");
                table.ForeignKey(
                    name: "FK_workflow_vnext_bindings_instance",
                    columns: x => new { x.AccountId, x.InstanceId },
                    principalTable: "workflow_vnext_instances",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // A version cannot be deleted while a binding names it.
                table.ForeignKey(
                    name: "FK_workflow_vnext_bindings_version",
                    columns: x => new { x.AccountId, x.VersionId },
                    principalTable: "workflow_vnext_published_versions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_runs",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Cause = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                ErrorJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                FinishedAt = table.Column<long>(type: "BIGINT", nullable: true),
                InputSnapshotJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
                LegacyRunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Outcome = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                ParentActivationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ResultJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
                Revision = table.Column<long>(type: "INTEGER", nullable: false),
                State = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                TriggerKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_runs", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_runs_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_workflow_vnext_runs_state", "\"State\" IN ('queued', 'running', 'awaiting-human-input', 'waiting', 'retry-scheduled', 'succeeded', 'failed', 'cancelled', 'skipped', 'timed-out', 'denied', 'outcome-unknown')");
                // Both of a run's foreign keys go through nullable columns. Under SQL's default
                // match rule a composite key with any NULL part is not checked, so a run without
                // an InstanceId or VersionId is tied to no instance or version and is never
                // blocked by one.
                table.ForeignKey(
                    name: "FK_workflow_vnext_runs_instance",
                    columns: x => new { x.AccountId, x.InstanceId },
                    principalTable: "workflow_vnext_instances",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_workflow_vnext_runs_version",
                    columns: x => new { x.AccountId, x.VersionId },
                    principalTable: "workflow_vnext_published_versions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_service_activations",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CheckpointJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                CursorJson = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                DesiredState = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                EmittedEventCount = table.Column<long>(type: "INTEGER", nullable: false),
                Health = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                LastErrorJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                LastEventAt = table.Column<long>(type: "BIGINT", nullable: true),
                LastEventId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                NextRetryAt = table.Column<long>(type: "BIGINT", nullable: true),
                ObservedState = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                ProcessOwner = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ReconnectAttempt = table.Column<int>(type: "INTEGER", nullable: false),
                Revision = table.Column<long>(type: "INTEGER", nullable: false),
                SessionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_service_activations", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_service_activations_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_workflow_vnext_service_activations_desired", "\"DesiredState\" IN ('configured', 'invalid', 'starting', 'running', 'paused', 'stopping', 'stopped', 'degraded', 'failed', 'awaiting-recovery')");
                // Besides Health, this check bounds the counters. Revision starts at 1,
                // ReconnectAttempt and EmittedEventCount are never negative, and UpdatedAt never
                // precedes CreatedAt.
                table.CheckConstraint("CK_workflow_vnext_service_activations_health", "\"Health\" IN ('ok', 'degraded', 'failed', 'unknown') AND \"Revision\" >= 1 AND \"ReconnectAttempt\" >= 0 AND \"EmittedEventCount\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                table.CheckConstraint("CK_workflow_vnext_service_activations_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wsact_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_'");
                // With Restrict towards both instance and version, an activation must be removed
                // before either of them. Its events cascade with it.
                table.ForeignKey(
                    name: "FK_workflow_vnext_service_activations_instance",
                    columns: x => new { x.AccountId, x.InstanceId },
                    principalTable: "workflow_vnext_instances",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_workflow_vnext_service_activations_version",
                    columns: x => new { x.AccountId, x.VersionId },
                    principalTable: "workflow_vnext_published_versions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_state_namespaces",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ActiveStateVersion = table.Column<int>(type: "INTEGER", nullable: true),
                CompletionCondition = table.Column<string>(type: "TEXT", nullable: true),
                CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                CurrentLogicalRevision = table.Column<int>(type: "INTEGER", nullable: false),
                CurrentRecordId = table.Column<string>(type: "TEXT", nullable: true),
                LastCommittedEventSequence = table.Column<int>(type: "INTEGER", nullable: false),
                MigratedAt = table.Column<long>(type: "BIGINT", nullable: true),
                SchemaJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: false),
                SchemaVersion = table.Column<int>(type: "INTEGER", nullable: false),
                SelectionPolicyKey = table.Column<string>(type: "TEXT", nullable: true),
                SelectionPolicyVersion = table.Column<int>(type: "INTEGER", nullable: true),
                Status = table.Column<string>(type: "TEXT", nullable: false),
                UpdatedAt = table.Column<string>(type: "TEXT", nullable: false),
                WorkflowKey = table.Column<string>(type: "TEXT", nullable: false),
                WorkflowVersion = table.Column<int>(type: "INTEGER", nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_state_namespaces", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_state_namespaces_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'wvns_' is 5 characters, hence the minimum of 6. InstanceId must carry 'winst_'.
                table.CheckConstraint("CK_workflow_vnext_state_namespaces_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wvns_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_'");
                table.ForeignKey(
                    name: "FK_workflow_vnext_state_namespaces_instance",
                    columns: x => new { x.AccountId, x.InstanceId },
                    principalTable: "workflow_vnext_instances",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_log_records",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AttemptId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CausationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CorrelationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                DefinitionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                DueAt = table.Column<long>(type: "BIGINT", nullable: true),
                EventKind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                ExpiresAt = table.Column<long>(type: "BIGINT", nullable: false),
                FieldsJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Level = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                Message = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                NodeId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Redaction = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                Source = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_log_records", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_log_records_AccountId_Id", x => new { x.AccountId, x.Id });
                // Source is 'lifecycle' or 'log-node', and 'log-node' is also one of the eighteen
                // EventKind values. Message must be non-empty, Sequence starts at 1, and ExpiresAt
                // may not precede CreatedAt.
                table.CheckConstraint("CK_workflow_vnext_log_records_level", "\"Level\" IN ('trace', 'debug', 'information', 'warning', 'error') AND \"Source\" IN ('lifecycle', 'log-node') AND \"EventKind\" IN ('run-queued', 'run-started', 'run-completed', 'run-cancelled', 'node-queued', 'node-started', 'node-progress', 'node-completed', 'node-failed', 'node-cancelled', 'retry-scheduled', 'wait-scheduled', 'wait-due', 'human-pending', 'human-resolved', 'trigger-received', 'service-health', 'log-node') AND \"Sequence\" >= 1 AND length(\"Message\") BETWEEN 1 AND 2000 AND \"CreatedAt\" >= 0 AND \"ExpiresAt\" >= \"CreatedAt\"");
                // Only the run is a foreign key here. InstanceId, DefinitionId and VersionId are
                // plain columns, so records are removed with their run and are held back by
                // nothing else.
                table.ForeignKey(
                    name: "FK_workflow_vnext_log_records_run",
                    columns: x => new { x.AccountId, x.RunId },
                    principalTable: "workflow_vnext_runs",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_node_attempts",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AttemptNumber = table.Column<long>(type: "INTEGER", nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                ErrorJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                FinishedAt = table.Column<long>(type: "BIGINT", nullable: true),
                NodeId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                Outcome = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                State = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_node_attempts", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_node_attempts_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'wattempt_' is 9 characters, hence the minimum of 10.
                table.CheckConstraint("CK_workflow_vnext_node_attempts_identity", "length(\"Id\") BETWEEN 10 AND 200 AND substr(\"Id\", 1, 9) = 'wattempt_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND length(\"NodeId\") BETWEEN 1 AND 80");
                // Outcome uses 'success' where State uses 'succeeded', and it adds 'suppressed'
                // and 'effect-started', which no state has. Outcome may be NULL; State may not.
                table.CheckConstraint("CK_workflow_vnext_node_attempts_number", "\"AttemptNumber\" >= 1 AND (\"Outcome\" IS NULL OR \"Outcome\" IN ('success', 'failed', 'cancelled', 'skipped', 'timed-out', 'denied', 'outcome-unknown', 'suppressed', 'effect-started'))");
                // These are the same twelve values as the runs' State check. Changing one list
                // without the other lets the two tables accept different states.
                table.CheckConstraint("CK_workflow_vnext_node_attempts_state", "\"State\" IN ('queued', 'running', 'awaiting-human-input', 'waiting', 'retry-scheduled', 'succeeded', 'failed', 'cancelled', 'skipped', 'timed-out', 'denied', 'outcome-unknown')");
                table.ForeignKey(
                    name: "FK_workflow_vnext_attempts_run",
                    columns: x => new { x.AccountId, x.RunId },
                    principalTable: "workflow_vnext_runs",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_retry_schedules",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AttemptId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                AttemptNumber = table.Column<long>(type: "INTEGER", nullable: false),
                ClaimedAt = table.Column<long>(type: "BIGINT", nullable: true),
                CompletedAt = table.Column<long>(type: "BIGINT", nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                DeadlineAt = table.Column<long>(type: "BIGINT", nullable: false),
                DueAt = table.Column<long>(type: "BIGINT", nullable: true),
                EffectStatus = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                ErrorJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                FirstAttemptAt = table.Column<long>(type: "BIGINT", nullable: false),
                IdempotencyKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                MaxAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                NodeId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                PolicyJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Reason = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                Released = table.Column<int>(type: "INTEGER", nullable: false),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                TargetNodeId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_retry_schedules", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_retry_schedules_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'wretry_' is 7 characters, hence the minimum of 8. NodeId, TargetNodeId and
                // IdempotencyKey must all be non-empty.
                table.CheckConstraint("CK_workflow_vnext_retry_schedules_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'wretry_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND length(\"NodeId\") BETWEEN 1 AND 80 AND length(\"TargetNodeId\") BETWEEN 1 AND 80 AND length(\"IdempotencyKey\") BETWEEN 1 AND 200");
                // A NULL DueAt passes "DueAt" >= 0, because a CHECK rejects a row only when it is
                // false and a comparison with NULL is unknown. MaxAttempts stays within 1..20, and
                // Released is a 0/1 flag stored as INTEGER.
                table.CheckConstraint("CK_workflow_vnext_retry_schedules_status", "\"Status\" IN ('scheduled', 'claimed', 'released', 'completed', 'cancelled', 'exhausted') AND \"EffectStatus\" IN ('none', 'claimed', 'completed', 'skipped') AND \"AttemptNumber\" >= 1 AND \"MaxAttempts\" >= 1 AND \"MaxAttempts\" <= 20 AND \"DueAt\" >= 0 AND \"FirstAttemptAt\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND \"Released\" IN (0, 1)");
                // Schedules cascade with their run. AttemptId, InstanceId and VersionId are plain
                // columns, not foreign keys.
                table.ForeignKey(
                    name: "FK_workflow_vnext_retry_schedules_run",
                    columns: x => new { x.AccountId, x.RunId },
                    principalTable: "workflow_vnext_runs",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_service_events",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ActivationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                CursorJson = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                DeliveryKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                EventType = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                HandlerRunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PayloadJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_service_events", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_service_events_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'wsevt_' and 'wsact_' are 6 characters each, so both ids need at least 7.
                table.CheckConstraint("CK_workflow_vnext_service_events_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wsevt_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ActivationId\") BETWEEN 7 AND 200 AND substr(\"ActivationId\", 1, 6) = 'wsact_' AND length(\"EventType\") BETWEEN 1 AND 200");
                table.ForeignKey(
                    name: "FK_workflow_vnext_service_events_activation",
                    columns: x => new { x.AccountId, x.ActivationId },
                    principalTable: "workflow_vnext_service_activations",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_state_items",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                NamespaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Key = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                Id = table.Column<string>(type: "TEXT", nullable: true),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                ValueJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                Version = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // There is one value per Key within a namespace. AccountId leads the key, and the
                // foreign key below reuses it, so an item sits under its namespace's account.
                table.PrimaryKey("PK_workflow_vnext_state_items", x => new { x.AccountId, x.NamespaceId, x.Key });
                // Items are removed with their namespace, which is removed with its instance.
                table.ForeignKey(
                    name: "FK_workflow_vnext_state_items_namespace",
                    columns: x => new { x.AccountId, x.NamespaceId },
                    principalTable: "workflow_vnext_state_namespaces",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        // The columns match the three-column foreign key into workspaces.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_definitions_AccountId_WorkspaceId_ProjectId",
            table: "workflow_vnext_definitions",
            columns: new[] { "AccountId", "WorkspaceId", "ProjectId" });

        // The unique index spans every LifecycleStatus. An archived or deleted definition
        // therefore keeps its slug, and no other definition in the same workspace can take it.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_definitions_AccountId_WorkspaceId_Slug",
            table: "workflow_vnext_definitions",
            columns: new[] { "AccountId", "WorkspaceId", "Slug" },
            unique: true);

        // Each revision number appears once per draft.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_draft_revisions_AccountId_DraftId_Revision",
            table: "workflow_vnext_draft_revisions",
            columns: new[] { "AccountId", "DraftId", "Revision" },
            unique: true);

        // A definition has at most one draft.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_drafts_AccountId_DefinitionId",
            table: "workflow_vnext_drafts",
            columns: new[] { "AccountId", "DefinitionId" },
            unique: true);

        // An instance has at most one trigger row.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_triggers_AccountId_InstanceId",
            table: "workflow_vnext_instance_triggers",
            columns: new[] { "AccountId", "InstanceId" },
            unique: true);

        // This index is not unique, so two bindings of one instance may share a BoundAt.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_bindings_AccountId_InstanceId_BoundAt",
            table: "workflow_vnext_instance_version_bindings",
            columns: new[] { "AccountId", "InstanceId", "BoundAt" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_instance_version_bindings_AccountId_VersionId",
            table: "workflow_vnext_instance_version_bindings",
            columns: new[] { "AccountId", "VersionId" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_instances_AccountId_DefinitionId",
            table: "workflow_vnext_instances",
            columns: new[] { "AccountId", "DefinitionId" });

        // This index leads with the (AccountId, VersionId) pair that the version foreign key uses,
        // so finding the instances of a version does not scan the table.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_instances_AccountId_VersionId",
            table: "workflow_vnext_instances",
            columns: new[] { "AccountId", "VersionId" });

        // As with definitions, archived and deleted instances keep their slug within the
        // workspace.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_instances_AccountId_WorkspaceId_Slug",
            table: "workflow_vnext_instances",
            columns: new[] { "AccountId", "WorkspaceId", "Slug" },
            unique: true);

        // This lets an account's rows be found by ExpiresAt alone.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_log_records_AccountId_ExpiresAt",
            table: "workflow_vnext_log_records",
            columns: new[] { "AccountId", "ExpiresAt" });

        // Id follows CreatedAt so rows with equal CreatedAt still have a fixed order within an
        // instance. The index name leaves Id out, and dropping the index goes by that name.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_log_records_AccountId_InstanceId_CreatedAt",
            table: "workflow_vnext_log_records",
            columns: new[] { "AccountId", "InstanceId", "CreatedAt", "Id" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_log_records_AccountId_Level_CreatedAt",
            table: "workflow_vnext_log_records",
            columns: new[] { "AccountId", "Level", "CreatedAt" });

        // Sequence is unique within a run.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_log_records_AccountId_RunId_Sequence",
            table: "workflow_vnext_log_records",
            columns: new[] { "AccountId", "RunId", "Sequence" },
            unique: true);

        // There is at most one attempt per number for a node in a run.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_attempts_AccountId_RunId_NodeId_AttemptNumber",
            table: "workflow_vnext_node_attempts",
            columns: new[] { "AccountId", "RunId", "NodeId", "AttemptNumber" },
            unique: true);

        // This index is not unique, so several versions in an account may share a ContentHash.
        // Only VersionNumber is unique per definition.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_versions_AccountId_ContentHash",
            table: "workflow_vnext_published_versions",
            columns: new[] { "AccountId", "ContentHash" });

        // Version numbers are unique per definition and start at 1, per the check.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_versions_AccountId_DefinitionId_VersionNumber",
            table: "workflow_vnext_published_versions",
            columns: new[] { "AccountId", "DefinitionId", "VersionNumber" },
            unique: true);

        // IdempotencyKey is unique per account, so a second schedule with the same key is rejected
        // rather than stored.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_retry_schedules_AccountId_IdempotencyKey",
            table: "workflow_vnext_retry_schedules",
            columns: new[] { "AccountId", "IdempotencyKey" },
            unique: true);

        // There is one schedule per attempt number of a node within a run, and AttemptNumber
        // starts at 1.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_retry_schedules_AccountId_RunId_NodeId_AttemptNumber",
            table: "workflow_vnext_retry_schedules",
            columns: new[] { "AccountId", "RunId", "NodeId", "AttemptNumber" },
            unique: true);

        // Status leads DueAt, so the rows in one status can be read in due order.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_retry_schedules_AccountId_Status_DueAt",
            table: "workflow_vnext_retry_schedules",
            columns: new[] { "AccountId", "Status", "DueAt" });

        // The index leads with (AccountId, InstanceId), the instance foreign key's columns, and
        // orders each instance's runs by UpdatedAt.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_runs_AccountId_InstanceId_UpdatedAt",
            table: "workflow_vnext_runs",
            columns: new[] { "AccountId", "InstanceId", "UpdatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_runs_AccountId_VersionId",
            table: "workflow_vnext_runs",
            columns: new[] { "AccountId", "VersionId" });

        // An instance has at most one service activation.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_service_activations_AccountId_InstanceId",
            table: "workflow_vnext_service_activations",
            columns: new[] { "AccountId", "InstanceId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_service_activations_AccountId_VersionId",
            table: "workflow_vnext_service_activations",
            columns: new[] { "AccountId", "VersionId" });

        // The index leads with the activation foreign key's columns and orders each activation's
        // events by CreatedAt.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_service_events_AccountId_ActivationId_CreatedAt",
            table: "workflow_vnext_service_events",
            columns: new[] { "AccountId", "ActivationId", "CreatedAt" });

        // This is a partial unique index. Rows without a DeliveryKey are left out, so any number
        // of them may exist, while a repeated key under one activation is rejected.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_service_events_AccountId_ActivationId_DeliveryKey",
            table: "workflow_vnext_service_events",
            columns: new[] { "AccountId", "ActivationId", "DeliveryKey" },
            unique: true,
            filter: "\"DeliveryKey\" IS NOT NULL");

        // An instance has at most one state namespace.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_state_namespaces_AccountId_InstanceId",
            table: "workflow_vnext_state_namespaces",
            columns: new[] { "AccountId", "InstanceId" },
            unique: true);
    }
}
