/*
 * Adds a required NonceExpiresAt column to workflow_creator_activations, fills it from each row's
 * existing timestamps, then enforces that it is later than CreatedAt; Down undoes these steps in
 * reverse order.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20260923183135_SeparateWorkflowActivationNonceExpiry")]
    public partial class SeparateWorkflowActivationNonceExpiry : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 0 lets existing rows satisfy NOT NULL until the backfill below
            // replaces it.
            migrationBuilder.AddColumn<long>(
                name: "NonceExpiresAt",
                table: "workflow_creator_activations",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Pending rows get the earlier of ExpiresAt and CreatedAt + 120000, so CreatedAt 1000
            // with ExpiresAt 500000 gives 121000; other states copy ExpiresAt.
            migrationBuilder.Sql("""
UPDATE workflow_creator_activations
SET NonceExpiresAt = CASE
    WHEN State = 'pending' AND ExpiresAt < CreatedAt + 120000 THEN ExpiresAt
    WHEN State = 'pending' THEN CreatedAt + 120000
    ELSE ExpiresAt
END;
""");

            // This runs after the backfill, so it fails if any row ends with NonceExpiresAt at or
            // before CreatedAt.
            migrationBuilder.AddCheckConstraint(
                name: "CK_workflow_creator_activations_nonce_expiry",
                table: "workflow_creator_activations",
                sql: "\"NonceExpiresAt\" > \"CreatedAt\"");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint references the column, so it is dropped first.
            migrationBuilder.DropCheckConstraint(
                name: "CK_workflow_creator_activations_nonce_expiry",
                table: "workflow_creator_activations");

            migrationBuilder.DropColumn(
                name: "NonceExpiresAt",
                table: "workflow_creator_activations");
        }
    }
}
