/*
 * Adds ten nullable columns to the suite_launch_tickets table, and removes them again on rollback.
 * Up adds two long columns and eight string columns, each string column with its own length cap.
 * Down drops the same ten columns by name, so running Down after Up restores the earlier column
 * set but loses any values stored in those columns. Every new column is nullable and has no
 * default, so existing rows get null in each one and no backfill step is needed. The DbContext
 * attribute binds the migration to CellDbContext, so it runs only against that context's database.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20261009034141_AddSuiteLaunchTargetBinding")]
    public partial class AddSuiteLaunchTargetBinding : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This column is a nullable long. Tickets that existed before this migration read back
            // as null here, and the same holds for every column added below.
            migrationBuilder.AddColumn<long>(
                name: "RejectedAt",
                table: "suite_launch_tickets",
                type: "INTEGER",
                nullable: true);

            // The 80-character cap should stay in step with the length configured in the model,
            // because EF Core compares the two when it generates later migrations.
            migrationBuilder.AddColumn<string>(
                name: "RejectionCode",
                table: "suite_launch_tickets",
                type: "TEXT",
                maxLength: 80,
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "SupersededAt",
                table: "suite_launch_tickets",
                type: "INTEGER",
                nullable: true);

            // The digest columns have different caps: this one allows 128 characters, while
            // TargetIdentityDigest below allows 64.
            migrationBuilder.AddColumn<string>(
                name: "TargetArtifactDigest",
                table: "suite_launch_tickets",
                type: "TEXT",
                maxLength: 128,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetHandoffProtocol",
                table: "suite_launch_tickets",
                type: "TEXT",
                maxLength: 80,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetIdentityDigest",
                table: "suite_launch_tickets",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetLaunchEntryPointId",
                table: "suite_launch_tickets",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetOrigin",
                table: "suite_launch_tickets",
                type: "TEXT",
                maxLength: 40,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetPackageId",
                table: "suite_launch_tickets",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetProductVersion",
                table: "suite_launch_tickets",
                type: "TEXT",
                maxLength: 100,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its stored values. If the migration is rolled back and Up
            // is applied again, these columns are null on every row.
            migrationBuilder.DropColumn(
                name: "RejectedAt",
                table: "suite_launch_tickets");

            migrationBuilder.DropColumn(
                name: "RejectionCode",
                table: "suite_launch_tickets");

            migrationBuilder.DropColumn(
                name: "SupersededAt",
                table: "suite_launch_tickets");

            migrationBuilder.DropColumn(
                name: "TargetArtifactDigest",
                table: "suite_launch_tickets");

            migrationBuilder.DropColumn(
                name: "TargetHandoffProtocol",
                table: "suite_launch_tickets");

            migrationBuilder.DropColumn(
                name: "TargetIdentityDigest",
                table: "suite_launch_tickets");

            migrationBuilder.DropColumn(
                name: "TargetLaunchEntryPointId",
                table: "suite_launch_tickets");

            migrationBuilder.DropColumn(
                name: "TargetOrigin",
                table: "suite_launch_tickets");

            migrationBuilder.DropColumn(
                name: "TargetPackageId",
                table: "suite_launch_tickets");

            // Down drops only the columns that Up added, in the same order. None of the columns
            // depends on another, so the order of the drops does not matter.
            migrationBuilder.DropColumn(
                name: "TargetProductVersion",
                table: "suite_launch_tickets");
        }
    }
}
