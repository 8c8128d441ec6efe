using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The command_executions columns the pinned native start reads and writes: lock owner, start
/// resource disposition, admission held at start, remote dispatch terminal code, root principal and
/// required resource slots.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261028120000_AddNativePinnedStart")]
public sealed class AddNativePinnedStart : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every added column is nullable or carries a default, so existing rows need no backfill.
        migrationBuilder.AddColumn<string>(name: "ExecutionLockOwner", table: "command_executions", type: "TEXT", nullable: true);
        migrationBuilder.AddColumn<long>(name: "ExecutionLockOwnerExpiresAt", table: "command_executions", type: "BIGINT", nullable: true);
        migrationBuilder.AddColumn<int>(name: "StartResourceDisposition", table: "command_executions", type: "INTEGER", nullable: true);
        // Existing rows start at disposition version 0.
        migrationBuilder.AddColumn<int>(name: "StartResourceDispositionVersion", table: "command_executions", type: "INTEGER", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<long>(name: "StartResourceTransitionAt", table: "command_executions", type: "BIGINT", nullable: true);
        migrationBuilder.AddColumn<bool>(name: "AdmissionHeldAtStart", table: "command_executions", type: "INTEGER", nullable: true);
        migrationBuilder.AddColumn<string>(name: "RemoteDispatchTerminalCode", table: "command_executions", type: "TEXT", nullable: true);
        migrationBuilder.AddColumn<string>(name: "RootPrincipalId", table: "command_executions", type: "TEXT", nullable: true);
        // Existing rows are given one required slot.
        migrationBuilder.AddColumn<int>(name: "RequiredResourceSlotCount", table: "command_executions", type: "INTEGER", nullable: false, defaultValue: 1);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // This list must name exactly the nine columns Up adds. A column added in Up but left out
        // here would survive a rollback.
        foreach (var column in new[] { "ExecutionLockOwner", "ExecutionLockOwnerExpiresAt", "StartResourceDisposition", "StartResourceDispositionVersion",
                     "StartResourceTransitionAt", "AdmissionHeldAtStart", "RemoteDispatchTerminalCode", "RootPrincipalId", "RequiredResourceSlotCount" })
            migrationBuilder.DropColumn(name: column, table: "command_executions");
    }
}
