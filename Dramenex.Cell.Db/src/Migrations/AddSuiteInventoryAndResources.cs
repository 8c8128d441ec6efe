/*
 * Reverts the AddSuiteInventoryAndResources schema change for CellDbContext by dropping six
 * tables: product install operations and receipts, suite host leases, and suite resource audit,
 * grants and references.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <inheritdoc />
[DbContext(typeof(CellDbContext))]
[Migration("20260913034751_AddSuiteInventoryAndResources")]
public partial class AddSuiteInventoryAndResources : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a table discards its rows, so rolling back this migration loses any install,
        // lease or resource data already stored.
        migrationBuilder.DropTable(name: "product_install_operations");
        migrationBuilder.DropTable(name: "product_install_receipts");
        migrationBuilder.DropTable(name: "suite_host_leases");
        migrationBuilder.DropTable(name: "suite_resource_audit");
        migrationBuilder.DropTable(name: "suite_resource_grants");
        migrationBuilder.DropTable(name: "suite_resource_references");
    }
}
