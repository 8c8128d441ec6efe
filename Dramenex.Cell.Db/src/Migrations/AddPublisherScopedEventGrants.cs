/*
 * Adds the same two nullable text columns, PublisherPackageId (up to 200) and PublisherKinds (up
 * to 400), to both extension_account_grants and extension_event_consumers, and Down removes
 * exactly those four columns, so the two methods must stay in step.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260912180000_AddPublisherScopedEventGrants")]
    public class AddPublisherScopedEventGrants : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable with no default, so every row already in the table gets null
            // here, and nothing in this migration backfills it.
            migrationBuilder.AddColumn<string>(
                name: "PublisherPackageId",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // This column has twice the length of the package id column, and existing rows get
            // null here as well.
            migrationBuilder.AddColumn<string>(
                name: "PublisherKinds",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 400,
                nullable: true);

            // These columns mirror the grant-table columns with the same names, types and lengths
            // on the consumer table.
            migrationBuilder.AddColumn<string>(
                name: "PublisherPackageId",
                table: "extension_event_consumers",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PublisherKinds",
                table: "extension_event_consumers",
                type: "TEXT",
                maxLength: 400,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored since Up ran, and reapplying Up later
            // cannot bring them back.
            migrationBuilder.DropColumn(
                name: "PublisherPackageId",
                table: "extension_account_grants");

            migrationBuilder.DropColumn(
                name: "PublisherKinds",
                table: "extension_account_grants");

            migrationBuilder.DropColumn(
                name: "PublisherPackageId",
                table: "extension_event_consumers");

            migrationBuilder.DropColumn(
                name: "PublisherKinds",
                table: "extension_event_consumers");
        }
    }
}
