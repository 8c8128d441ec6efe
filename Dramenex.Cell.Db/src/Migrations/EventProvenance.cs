/*
 * Adds one nullable ProvenanceJson text column, up to 4000 characters, to the domain_events table,
 * and Down drops it again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <summary>Adds an optional provenance envelope to domain events.</summary>
    [DbContext(typeof(CellDbContext))]
    [Migration("20260912233000_EventProvenance")]
    public class EventProvenance : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable with no default, so events written before this migration keep
            // null provenance.
            migrationBuilder.AddColumn<string>(
                name: "ProvenanceJson",
                table: "domain_events",
                type: "TEXT",
                maxLength: 4000,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the column along with any provenance stored in it.
            migrationBuilder.DropColumn(
                name: "ProvenanceJson",
                table: "domain_events");
        }
    }
}
