/*
 * Reverting this migration always throws instead of undoing any schema, so the work authority
 * records stay.
 */
namespace Dramenex.Cell.Db.Migrations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Migrations;

public partial class AddExecutionNativeAuthority : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The exception aborts any migration back past this point; rollback means restoring a
        // verified backup.
        throw new InvalidOperationException(
            "Native work authority records are retained. Restore a verified backup for rollback.");
    }
}
