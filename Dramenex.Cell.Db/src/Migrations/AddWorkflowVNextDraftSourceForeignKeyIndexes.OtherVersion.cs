/*
 * Adds a database index on the previous_descriptor_id column of
 * workflow_source_descriptor_revision when the migration is applied, and removes it by the same
 * name when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <inheritdoc />
public partial class AddWorkflowVNextDraftSourceForeignKeyIndexes : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // No unique flag is passed, so the index is non-unique and several revisions may share one
        // previous_descriptor_id.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_source_descriptor_revision_previous_descriptor_id",
            table: "workflow_source_descriptor_revision",
            column: "previous_descriptor_id");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The name and table must match those in Up exactly, or rollback cannot locate the index
        // to drop.
        migrationBuilder.DropIndex(
            name: "IX_workflow_source_descriptor_revision_previous_descriptor_id",
            table: "workflow_source_descriptor_revision");
    }
}
