/*
 * Adds three nullable columns to the product_install_receipts table through an Entity Framework
 * Core migration, and Down drops the same three so the table returns to its earlier shape. The
 * identifier in the Migration attribute sets where this step runs among the context's other
 * migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20261009035425_AddProductInstallAttestationProvenance")]
    public partial class AddProductInstallAttestationProvenance : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get null and need no default value.
            migrationBuilder.AddColumn<int>(
                name: "AttestationCanonicalizationVersion",
                table: "product_install_receipts",
                type: "INTEGER",
                nullable: true);

            // maxLength limits stored text to 64 characters.
            migrationBuilder.AddColumn<string>(
                name: "AttestationIdentityDigest",
                table: "product_install_receipts",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // Stored as a 64-bit integer column rather than a date type.
            migrationBuilder.AddColumn<long>(
                name: "VerifiedAt",
                table: "product_install_receipts",
                type: "BIGINT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns deletes any values stored in them, so a rollback loses that
            // data.
            migrationBuilder.DropColumn(
                name: "AttestationCanonicalizationVersion",
                table: "product_install_receipts");

            migrationBuilder.DropColumn(
                name: "AttestationIdentityDigest",
                table: "product_install_receipts");

            migrationBuilder.DropColumn(
                name: "VerifiedAt",
                table: "product_install_receipts");
        }
    }
}
