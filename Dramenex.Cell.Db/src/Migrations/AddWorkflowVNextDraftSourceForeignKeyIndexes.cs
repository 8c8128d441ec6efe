/*
 * Adds two composite indexes to workflow tables through an Entity Framework Core migration: Up
 * creates one on workflow_vnext_runs by account and draft execution source, and one on
 * workflow_vnext_draft_execution_sources by account, draft and definition. Down drops both by the
 * same names to reverse Up.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Dramenex.Cell.Db.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

/// <inheritdoc />
[DbContext(typeof(CellDbContext))]
[Migration("20261002223256_AddWorkflowVNextDraftSourceForeignKeyIndexes")]
public partial class AddWorkflowVNextDraftSourceForeignKeyIndexes : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // AccountId leads, so this index also serves lookups filtered by account alone.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_runs_AccountId_DraftExecutionSourceId",
            table: "workflow_vnext_runs",
            columns: new[] { "AccountId", "DraftExecutionSourceId" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_draft_execution_sources_AccountId_DraftId_DefinitionId",
            table: "workflow_vnext_draft_execution_sources",
            columns: new[] { "AccountId", "DraftId", "DefinitionId" });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Names must match those created in Up exactly, or the drop fails.
        migrationBuilder.DropIndex(
            name: "IX_workflow_vnext_runs_AccountId_DraftExecutionSourceId",
            table: "workflow_vnext_runs");

        migrationBuilder.DropIndex(
            name: "IX_workflow_vnext_draft_execution_sources_AccountId_DraftId_DefinitionId",
            table: "workflow_vnext_draft_execution_sources");
    }
}
