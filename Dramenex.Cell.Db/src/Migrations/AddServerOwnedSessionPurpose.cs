/*
 * An Entity Framework Core migration that adds a nullable SessionPurpose text column to the
 * sessions table on Up and removes it again on Down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20261005120000_AddServerOwnedSessionPurpose")]
    public partial class AddServerOwnedSessionPurpose : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable means existing session rows need no backfill and simply read as null.
            migrationBuilder.AddColumn<string>(
                name: "SessionPurpose",
                table: "sessions",
                type: "TEXT",
                maxLength: 80,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting discards every stored purpose value, so a later Up brings the column back
            // empty.
            migrationBuilder.DropColumn(
                name: "SessionPurpose",
                table: "sessions");
        }
    }
}
