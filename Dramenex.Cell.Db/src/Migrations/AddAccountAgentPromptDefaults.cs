/*
 * Adds three nullable TEXT columns, RulesMd, SystemPrompt and SystemPromptMode, to the accounts
 * table in Up, and drops the same three in Down so the schema can be rolled back.
 */
#pragma warning disable CA1861
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    public partial class AddAccountAgentPromptDefaults : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable and has no default, existing account rows simply hold
            // null after the migration.
            migrationBuilder.AddColumn<string>(
                name: "RulesMd",
                table: "accounts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SystemPrompt",
                table: "accounts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SystemPromptMode",
                table: "accounts",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any values stored in them, so a rollback loses that
            // data.
            migrationBuilder.DropColumn(
                name: "RulesMd",
                table: "accounts");

            migrationBuilder.DropColumn(
                name: "SystemPrompt",
                table: "accounts");

            migrationBuilder.DropColumn(
                name: "SystemPromptMode",
                table: "accounts");
        }
    }
}
