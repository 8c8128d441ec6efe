/*
 * Entity Framework Core migration for CellDbContext whose rollback drops the project intelligence
 * idempotency receipt and revision tables.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20261001150000_AddProjectIntelligenceRevisionStorage")]
    public partial class AddProjectIntelligenceRevisionStorage : Migration
    {
        /// <summary>
        /// Rolling back deletes both tables outright, so every stored revision and receipt row is
        /// lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("project_intelligence_idempotency_receipts");
            migrationBuilder.DropTable("project_intelligence_revisions");
        }
    }
}
