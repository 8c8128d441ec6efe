/*
 * Reverts this migration by dropping the extension service checkpoint and outbox tables, which
 * removes their schema.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;
/// <inheritdoc />
public partial class AddExtensionServiceLifecycle : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a table deletes all its rows, so rolling back loses stored checkpoints.
        migrationBuilder.DropTable(
            name: "extension_service_checkpoints");

        // Any outbox entries are discarded here.
        migrationBuilder.DropTable(
            name: "extension_service_outbox");
    }
}
