/*
 * Lets a workflow run execute either a published version or a stored draft snapshot. It adds a key
 * on drafts, the draft execution source table and its indexes, then adds source columns to runs.
 * Existing runs are backfilled as published-version, and version and instance ids become optional.
 * The run check constraints are replaced, and runs are linked to sources through a foreign key
 * that includes the account. The order matters: a column is filled before it becomes non-null, and
 * the new checks are added only after existing rows meet them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Adds workflow DRAFT execution sources and the concrete execution
/// source carried by every workflow run. Published-version runs retain their
/// existing version/instance identity; draft-backed runs must use the
/// explicit draft-debug trigger.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261002169000_AddWorkflowVNextDraftExecutionSources")]
public partial class AddWorkflowVNextDraftExecutionSources : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Makes the account, draft and definition triple a unique alternate key, which a composite
        // foreign key can reference.
        migrationBuilder.AddUniqueConstraint(
            name: "AK_workflow_vnext_drafts_AccountId_Id_DefinitionId",
            table: "workflow_vnext_drafts",
            columns: new[] { "AccountId", "Id", "DefinitionId" });

        // The snapshot table as `.DraftExecutionSourcesTable` creates it; the one first written here is another version.
        CreateDraftExecutionSources(migrationBuilder);

        // Unique index: a given principal in an account can create only one source per admission
        // command id, so inserting the same triple again fails.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_draft_execution_sources_AccountId_CreatedByPrincipalId_AdmissionCommandId",
            table: "workflow_vnext_draft_execution_sources",
            columns: new[] { "AccountId", "CreatedByPrincipalId", "AdmissionCommandId" },
            unique: true);

        // Lookup index only; several sources may point at the same draft revision.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_draft_execution_sources_AccountId_DefinitionId_DraftId_DraftRevision",
            table: "workflow_vnext_draft_execution_sources",
            columns: new[] { "AccountId", "DefinitionId", "DraftId", "DraftRevision" });

        // Non-null with a default, so existing runs receive 'published-version' when the column is
        // added.
        migrationBuilder.AddColumn<string>(
            name: "ExecutionSourceKind",
            table: "workflow_vnext_runs",
            type: "TEXT",
            maxLength: 32,
            nullable: false,
            defaultValue: "published-version");

        // Starts nullable because existing rows have no value yet; the update below fills it
        // before it becomes non-null.
        migrationBuilder.AddColumn<string>(
            name: "ExecutionSourceId",
            table: "workflow_vnext_runs",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        // Stays nullable, because published-version runs leave it empty.
        migrationBuilder.AddColumn<string>(
            name: "DraftExecutionSourceId",
            table: "workflow_vnext_runs",
            type: "TEXT",
            maxLength: 64,
            nullable: true);

        // Existing rows can only be published-version executions.
        migrationBuilder.Sql(
            """UPDATE workflow_vnext_runs SET "ExecutionSourceId" = "VersionId";""",
            suppressTransaction: false);

        // Drops the default, so every new insert must state its kind explicitly.
        migrationBuilder.AlterColumn<string>(
            name: "ExecutionSourceKind",
            table: "workflow_vnext_runs",
            type: "TEXT",
            maxLength: 32,
            nullable: false,
            oldClrType: typeof(string),
            oldType: "TEXT",
            oldMaxLength: 32,
            oldDefaultValue: "published-version");

        // Safe to make required only after the backfill has copied VersionId into every existing
        // row.
        migrationBuilder.AlterColumn<string>(
            name: "ExecutionSourceId",
            table: "workflow_vnext_runs",
            type: "TEXT",
            maxLength: 200,
            nullable: false,
            oldClrType: typeof(string),
            oldType: "TEXT",
            oldMaxLength: 200,
            oldNullable: true);

        // Draft-snapshot runs carry no instance, so the column must accept null.
        migrationBuilder.AlterColumn<string>(
            name: "InstanceId",
            table: "workflow_vnext_runs",
            type: "TEXT",
            maxLength: 200,
            nullable: true,
            oldClrType: typeof(string),
            oldType: "TEXT",
            oldMaxLength: 200);

        migrationBuilder.AlterColumn<string>(
            name: "VersionId",
            table: "workflow_vnext_runs",
            type: "TEXT",
            maxLength: 200,
            nullable: true,
            oldClrType: typeof(string),
            oldType: "TEXT",
            oldMaxLength: 200);

        // A check constraint cannot be altered in place, so each old rule is dropped and then
        // added again with new SQL.
        migrationBuilder.DropCheckConstraint(
            name: "CK_workflow_vnext_runs_identity",
            table: "workflow_vnext_runs");

        migrationBuilder.DropCheckConstraint(
            name: "CK_workflow_vnext_runs_trigger",
            table: "workflow_vnext_runs");

        // For a published run, "winst_a" (7 characters) passes, but "winst_" alone (6) fails. A
        // draft-snapshot run must have both InstanceId and VersionId null.
        migrationBuilder.AddCheckConstraint(
            name: "CK_workflow_vnext_runs_identity",
            table: "workflow_vnext_runs",
            sql: "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wrun_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND ((\"ExecutionSourceKind\" = 'published-version' AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_') OR (\"ExecutionSourceKind\" = 'draft-snapshot' AND \"InstanceId\" IS NULL AND \"VersionId\" IS NULL))");

        // Same rule as before, with 'draft-debug' added to the allowed trigger kinds.
        migrationBuilder.AddCheckConstraint(
            name: "CK_workflow_vnext_runs_trigger",
            table: "workflow_vnext_runs",
            sql: "\"TriggerKind\" IN ('manual', 'schedule', 'event', 'sub-workflow', 'service-event', 'draft-debug') AND \"Revision\" >= 1");

        // Binds kind, source id and trigger together. For example, a draft-debug run whose kind is
        // published-version is rejected. Backfilled rows satisfy this rule, because
        // ExecutionSourceId equals VersionId and DraftExecutionSourceId is still null.
        migrationBuilder.AddCheckConstraint(
            name: "CK_workflow_vnext_runs_execution_source",
            table: "workflow_vnext_runs",
            sql: "(\"ExecutionSourceKind\" = 'published-version' AND \"ExecutionSourceId\" = \"VersionId\" AND \"DraftExecutionSourceId\" IS NULL AND \"TriggerKind\" <> 'draft-debug') OR (\"ExecutionSourceKind\" = 'draft-snapshot' AND \"ExecutionSourceId\" = \"DraftExecutionSourceId\" AND \"DraftExecutionSourceId\" IS NOT NULL AND \"TriggerKind\" = 'draft-debug')");

        // Including AccountId keeps a run from pointing at another account's source. Restrict
        // blocks deleting a source that a run still references, and a null DraftExecutionSourceId
        // is not checked.
        migrationBuilder.AddForeignKey(
            name: "FK_workflow_vnext_runs_draft_execution_source",
            table: "workflow_vnext_runs",
            columns: new[] { "AccountId", "DraftExecutionSourceId" },
            principalTable: "workflow_vnext_draft_execution_sources",
            principalColumns: new[] { "AccountId", "Id" },
            onDelete: ReferentialAction.Restrict);
    }
}
