/*
 * Creates the project_intelligence_read_grants table in the project_intelligence schema, holding
 * one row per project, source and user, and drops it again on rollback. Up adds five columns, all
 * non-null, and a composite primary key; Down removes the whole table, so any grants stored in it
 * are lost.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    public partial class AddProjectIntelligenceReadGrants : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Up makes no EnsureSchema call, so the project_intelligence schema has to exist
            // before this table can be created in it.
            migrationBuilder.CreateTable(
                name: "project_intelligence_read_grants",
                schema: "project_intelligence",
                columns: table => new
                {
                    project_id = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                    source_id = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                    user_id = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                    created_by = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                    created_on = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // The key allows only one grant per project, source and user, so inserting the
                    // same triple twice fails. Key columns cannot be null.
                    table.PrimaryKey("PK_project_intelligence_read_grants", x => new { x.project_id, x.source_id, x.user_id });
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The schema name is given here as well, so the table is dropped from
            // project_intelligence and not from the default schema.
            migrationBuilder.DropTable(
                name: "project_intelligence_read_grants",
                schema: "project_intelligence");
        }
    }
}
