/*
 * Reverses the workflow vNext persistence schema for CellDbContext. Down first removes the
 * immutability trigger on the published-versions table. It then drops eleven workflow_vnext tables
 * one by one, finishing with workflow_vnext_definitions.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260914213754_AddWorkflowVNextPersistence")]
    public partial class AddWorkflowVNextPersistence : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // PostgreSQL requires the owning table to be named after ON when dropping a trigger,
            // while the other branch names the trigger alone. IF EXISTS lets this step succeed
            // even when the trigger is absent.
            migrationBuilder.Sql(
                migrationBuilder.IsNpgsql()
                    ? "DROP TRIGGER IF EXISTS TR_workflow_vnext_published_versions_immutable ON workflow_vnext_published_versions;"
                    : "DROP TRIGGER IF EXISTS TR_workflow_vnext_published_versions_immutable;");

            // Tables are dropped in the listed order: revisions, triggers, bindings and attempts
            // come before the drafts, runs and instances tables that share their name prefixes.
            migrationBuilder.DropTable(
                name: "workflow_vnext_draft_revisions");

            migrationBuilder.DropTable(
                name: "workflow_vnext_instance_triggers");

            migrationBuilder.DropTable(
                name: "workflow_vnext_instance_version_bindings");

            migrationBuilder.DropTable(
                name: "workflow_vnext_node_attempts");

            migrationBuilder.DropTable(
                name: "workflow_vnext_state_items");

            migrationBuilder.DropTable(
                name: "workflow_vnext_drafts");

            migrationBuilder.DropTable(
                name: "workflow_vnext_runs");

            migrationBuilder.DropTable(
                name: "workflow_vnext_state_namespaces");

            migrationBuilder.DropTable(
                name: "workflow_vnext_instances");

            migrationBuilder.DropTable(
                name: "workflow_vnext_published_versions");

            migrationBuilder.DropTable(
                name: "workflow_vnext_definitions");
        }
    }
}
