/*
 * Undoes the AddCommandExecutions migration by dropping its two tables, removing the outputs table
 * before the executions table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    public partial class AddCommandExecutions : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first so that any constraint it holds on command_executions cannot block the
            // next drop.
            migrationBuilder.DropTable(
                name: "command_execution_outputs");

            // Dropping this table also discards every stored execution row.
            migrationBuilder.DropTable(
                name: "command_executions");
        }
    }
}
