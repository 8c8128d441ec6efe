/*
 * Undoes the user MCP server schema when the migration is rolled back, by dropping the audit table
 * and then the servers table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    public partial class AddUserMcpServers
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "user_mcp_server_audit");

            // Dropping the table also deletes its rows, so a rollback loses every stored user
            // server entry.
            migrationBuilder.DropTable(
                name: "user_mcp_servers");
        }
    }
}
