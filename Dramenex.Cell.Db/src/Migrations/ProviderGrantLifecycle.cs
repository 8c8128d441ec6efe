/*
 * Adds three columns to provider_application_grants: a required Enabled integer, a nullable
 * ExpiresAt BIGINT and a nullable CreatedByApplicationId text column, and Down drops the same
 * three.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <summary>Adds the administrative lifecycle to app↔app provider grants: enable/disable, optional expiry, and who granted it. Existing grants become enabled and non-expiring.</summary>
    [DbContext(typeof(CellDbContext))]
    [Migration("20260912220000_ProviderGrantLifecycle")]
    public class ProviderGrantLifecycle : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A NOT NULL column needs a value for rows that already exist, and defaultValue 1 is
            // what makes every existing grant enabled.
            migrationBuilder.AddColumn<int>(
                name: "Enabled",
                table: "provider_application_grants",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // The column is nullable with no default, so existing grants get null, which is the
            // non-expiring state named in the summary.
            migrationBuilder.AddColumn<long>(
                name: "ExpiresAt",
                table: "provider_application_grants",
                type: "BIGINT",
                nullable: true);

            // Existing grants get null here because this migration records no creator for them.
            migrationBuilder.AddColumn<string>(
                name: "CreatedByApplicationId",
                table: "provider_application_grants",
                type: "TEXT",
                maxLength: 200,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping Enabled also drops the default it carried.
            migrationBuilder.DropColumn(
                name: "Enabled",
                table: "provider_application_grants");

            migrationBuilder.DropColumn(
                name: "ExpiresAt",
                table: "provider_application_grants");

            migrationBuilder.DropColumn(
                name: "CreatedByApplicationId",
                table: "provider_application_grants");
        }
    }
}
