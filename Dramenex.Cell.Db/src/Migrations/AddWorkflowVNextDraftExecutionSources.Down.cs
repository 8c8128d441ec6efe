/*
 * Blocks rolling back this migration: Down never changes the schema and always throws
 * NotSupportedException, so any downgrade through it stops here with that message.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

public partial class AddWorkflowVNextDraftExecutionSources : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        throw new NotSupportedException(
            "Draft execution sources are durable run history and cannot be safely downgraded.");
    }
}
