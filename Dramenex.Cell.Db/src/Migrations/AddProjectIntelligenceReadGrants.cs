/*
 * Creates, through raw PostgreSQL, a table of read grants between two tenants, with foreign keys
 * to the tenants table and an index on each tenant column, and drops it again on rollback. Each
 * statement uses IF NOT EXISTS or IF EXISTS, so a rerun skips objects that are already there.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20260928215213_AddProjectIntelligenceReadGrants")]
    public partial class AddProjectIntelligenceReadGrants : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The composite primary key rejects a second grant for the same consumer and
            // contributor pair. RESTRICT blocks deleting any tenant that still appears on either
            // side of a grant.
            migrationBuilder.Sql(
                """
                CREATE TABLE IF NOT EXISTS "project_intelligence_read_grants" (
                    "consumer_tenant_id" TEXT NOT NULL,
                    "contributor_tenant_id" TEXT NOT NULL,
                    "granted_at" TEXT NOT NULL,
                    CONSTRAINT "PK_project_intelligence_read_grants" PRIMARY KEY ("consumer_tenant_id", "contributor_tenant_id"),
                    CONSTRAINT "FK_project_intelligence_read_grants_consumer_tenant_tenant_id_consu~" FOREIGN KEY ("consumer_tenant_id") REFERENCES "tenants" ("tenant_id") ON DELETE RESTRICT,
                    CONSTRAINT "FK_project_intelligence_read_grants_contributor_tenant_tenant_id_co~" FOREIGN KEY ("contributor_tenant_id") REFERENCES "tenants" ("tenant_id") ON DELETE RESTRICT
                );
                """);

            migrationBuilder.Sql("""
                CREATE INDEX IF NOT EXISTS "IX_project_intelligence_read_grants_consumer_tenant_id" ON "project_intelligence_read_grants" ("consumer_tenant_id");
                """);

            // The primary key's index starts with the consumer column, so lookups by contributor
            // alone rely on this separate index.
            migrationBuilder.Sql("""
                CREATE INDEX IF NOT EXISTS "IX_project_intelligence_read_grants_contributor_tenant_id" ON "project_intelligence_read_grants" ("contributor_tenant_id");
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its indexes and constraints, so no separate drop
            // statements are needed.
            migrationBuilder.Sql("""
                DROP TABLE IF EXISTS "project_intelligence_read_grants";
                """);
        }
    }
}
