/*
 * Adds two nullable text columns to the product_install_receipts table and removes them on
 * rollback. Because both allow null, rows that already exist stay valid with no backfill.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20261009035646_AddProductInstallAttestationEvidence")]
    public partial class AddProductInstallAttestationEvidence : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "InstalledRoot",
                table: "product_install_receipts",
                type: "TEXT",
                maxLength: 2048,
                nullable: true);

            // This column gets a much larger length limit than InstalledRoot: 65536 against 2048.
            migrationBuilder.AddColumn<string>(
                name: "SignedAttestationJson",
                table: "product_install_receipts",
                type: "TEXT",
                maxLength: 65536,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the same two columns that Up adds, so rolling back discards any values
            // stored in them since the upgrade.
            migrationBuilder.DropColumn(
                name: "InstalledRoot",
                table: "product_install_receipts");

            migrationBuilder.DropColumn(
                name: "SignedAttestationJson",
                table: "product_install_receipts");
        }
    }
}
