#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261008160000_AddDraftDebugRunStateContext")]
public partial class AddDraftDebugRunStateContext : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(name: "ContextJson", table: "draft_debug_run_states", type: "text", nullable: false, defaultValue: "{}");
    }
}
