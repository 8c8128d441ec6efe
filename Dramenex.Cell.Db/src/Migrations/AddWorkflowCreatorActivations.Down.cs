/*
 * Rolls the workflow creator activations migration back by dropping its table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    public partial class AddWorkflowCreatorActivations : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also discards every row stored in it.
            migrationBuilder.DropTable(
                name: "workflow_creator_activations");
        }
    }
}
