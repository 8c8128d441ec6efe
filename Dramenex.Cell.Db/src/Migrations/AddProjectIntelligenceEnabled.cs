using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20261017120000_AddProjectIntelligenceEnabled")]
    public partial class AddProjectIntelligenceEnabled : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-null with a default of false, so every existing project starts
            // with the flag off.
            migrationBuilder.AddColumn<bool>(
                name: "ProjectIntelligenceEnabled",
                table: "projects",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every project's flag, and applying Up again resets them all to
            // false.
            migrationBuilder.DropColumn(
                name: "ProjectIntelligenceEnabled",
                table: "projects");
        }
    }
}
