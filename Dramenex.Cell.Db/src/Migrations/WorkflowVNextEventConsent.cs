/*
 * Adds nine nullable columns to the workflow_vnext_instance_triggers table for consent details, a
 * JSON cursor and publisher identity fields, and Down drops the same nine. Because every column
 * allows nulls, the change applies to a table that already has rows without needing defaults or a
 * backfill. EF Core finds this migration through its attributes and applies Up or Down according
 * to the recorded migration history.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to CellDbContext, and the Migration id is what
    /// EF sorts by to order it among other migrations and records once it is applied.
    /// </summary>
    [DbContext(typeof(CellDbContext))]
    [Migration("20260923201000_Wn14WorkflowVNextEventConsent")]
    public sealed class WorkflowVNextEventConsent : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // String lengths bound each column: 200 for the ids, principal and event type, 80 for
            // the digest, 40 for the scope and 4000 for the cursor JSON.
            migrationBuilder.AddColumn<string>(
                name: "ConsentApplicationId",
                table: "workflow_vnext_instance_triggers",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CursorJson",
                table: "workflow_vnext_instance_triggers",
                maxLength: 4000,
                nullable: true);

            // The column type is set explicitly to BIGINT, so the store uses a 64-bit integer
            // rather than whatever the provider would choose for long.
            migrationBuilder.AddColumn<long>(
                name: "ConsentedAt",
                table: "workflow_vnext_instance_triggers",
                type: "BIGINT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ConsentedByPrincipalId",
                table: "workflow_vnext_instance_triggers",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PublisherEventType",
                table: "workflow_vnext_instance_triggers",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PublisherPackageDigest",
                table: "workflow_vnext_instance_triggers",
                maxLength: 80,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PublisherPackageId",
                table: "workflow_vnext_instance_triggers",
                maxLength: 200,
                nullable: true);

            // No column type is given here, so the provider maps int to its default integer type.
            migrationBuilder.AddColumn<int>(
                name: "PublisherSchemaVersion",
                table: "workflow_vnext_instance_triggers",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PublisherScope",
                table: "workflow_vnext_instance_triggers",
                maxLength: 40,
                nullable: true);
        }

        /// <summary>
        /// Rolling back deletes these columns and any values stored in them. No index or constraint
        /// in this migration refers to them, so the drop order does not matter.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ConsentApplicationId",
                table: "workflow_vnext_instance_triggers");

            migrationBuilder.DropColumn(
                name: "CursorJson",
                table: "workflow_vnext_instance_triggers");

            migrationBuilder.DropColumn(
                name: "ConsentedAt",
                table: "workflow_vnext_instance_triggers");

            migrationBuilder.DropColumn(
                name: "ConsentedByPrincipalId",
                table: "workflow_vnext_instance_triggers");

            migrationBuilder.DropColumn(
                name: "PublisherEventType",
                table: "workflow_vnext_instance_triggers");

            migrationBuilder.DropColumn(
                name: "PublisherPackageDigest",
                table: "workflow_vnext_instance_triggers");

            migrationBuilder.DropColumn(
                name: "PublisherPackageId",
                table: "workflow_vnext_instance_triggers");

            migrationBuilder.DropColumn(
                name: "PublisherSchemaVersion",
                table: "workflow_vnext_instance_triggers");

            migrationBuilder.DropColumn(
                name: "PublisherScope",
                table: "workflow_vnext_instance_triggers");
        }
    }
}
