/*
 * Adds six columns to three workflow tables through EF Core, and removes them again on rollback.
 * Node attempts gain output JSON, instance triggers gain source configuration JSON, and service
 * activations gain four lease columns: owner, id, generation and expiry. Up and Down touch the
 * same columns, so applying and then reverting the migration leaves the schema as it was before.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261002163000_AddWorkflowVNextNodeOutputs")]
public partial class AddWorkflowVNextNodeOutputs : Migration
{
    /// <summary>
    /// Five of the six columns are nullable, and LeaseGeneration has a default, so existing rows
    /// get valid values without any backfill step.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The 262144 cap (256 × 1024) is far above the other text limits here.
        migrationBuilder.AddColumn<string>(
            name: "OutputJson",
            table: "workflow_vnext_node_attempts",
            type: "TEXT",
            maxLength: 262144,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "SourceConfigJson",
            table: "workflow_vnext_instance_triggers",
            type: "TEXT",
            maxLength: 16000,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "LeaseOwner",
            table: "workflow_vnext_service_activations",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "LeaseId",
            table: "workflow_vnext_service_activations",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        // Because this column is non-nullable, the default of 0 is written into every existing
        // activation row when the column is added.
        migrationBuilder.AddColumn<long>(
            name: "LeaseGeneration",
            table: "workflow_vnext_service_activations",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0L);

        // Declared as long but given the BIGINT store type, while LeaseGeneration uses INTEGER.
        // Existing rows get null here.
        migrationBuilder.AddColumn<long>(
            name: "LeaseExpiresAt",
            table: "workflow_vnext_service_activations",
            type: "BIGINT",
            nullable: true);
    }

    /// <summary>
    /// Drops exactly the six columns that Up adds, and any data stored in them is lost.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "OutputJson",
            table: "workflow_vnext_node_attempts");

        migrationBuilder.DropColumn(
            name: "SourceConfigJson",
            table: "workflow_vnext_instance_triggers");

        migrationBuilder.DropColumn(
            name: "LeaseOwner",
            table: "workflow_vnext_service_activations");

        migrationBuilder.DropColumn(
            name: "LeaseId",
            table: "workflow_vnext_service_activations");

        migrationBuilder.DropColumn(
            name: "LeaseGeneration",
            table: "workflow_vnext_service_activations");

        migrationBuilder.DropColumn(
            name: "LeaseExpiresAt",
            table: "workflow_vnext_service_activations");
    }
}
