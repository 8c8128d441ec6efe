using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
#pragma warning disable CS8981

namespace Dramenex.Cell.Db.Migrations
{
    /// <summary>
    /// Migration registering the run input snapshot column on workflow_vnext_runs.
    /// The column stores a serialized snapshot of the run's workflow inputs.
    /// </summary>
    [DbContext(typeof(CellDbContext))]
    [Migration("20260923212215_Wn14WorkflowVNextRunInputSnapshots")]
    public partial class WorkflowVNextRunInputSnapshots : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable column, backward compatible for rows written before this migration.
            migrationBuilder.AddColumn<string>(
                name: "InstanceInputsSnapshotJson",
                table: "workflow_vnext_runs",
                type: "TEXT",
                maxLength: 8000,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes every stored input snapshot along with the column. Re-applying
            // Up brings the column back empty, so every existing run then reads null, just like
            // runs created before this migration.
            migrationBuilder.DropColumn(
                name: "InstanceInputsSnapshotJson",
                table: "workflow_vnext_runs");
        }
    }
}
