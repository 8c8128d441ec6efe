/*
 * Rolling back this migration always throws, so the schema can't be reverted past this point.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

public partial class AddExecutionNativeAtStartCleanup : Migration
{
    /// <summary>
    /// Throwing stops any rollback here, before the schema is changed.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) =>
        throw new NotSupportedException(
            "native_at_start_cleanup_receipts_require_retained_schema");
}
