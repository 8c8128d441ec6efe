/*
 * Creates the account-scoped workflow schedule table as an Entity Framework Core migration step.
 * Each row links a schedule to a workflow instance and a published version, and carries definition
 * and schedule hashes, a status, a fence counter, optional fire times and an optional lease. Check
 * constraints are written as raw SQL strings.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

public partial class AddWorkflowVNextSchedules : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Times are stored as integer columns. The fire times, lease owner and lease expiry are
        // nullable, and the state check below lets them be null.
        migrationBuilder.CreateTable(
            name: "workflow_vnext_schedules",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                DefinitionHash = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                ScheduleId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ScheduleHash = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                FenceGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                NextFireAt = table.Column<long>(type: "INTEGER", nullable: true),
                LastFireAt = table.Column<long>(type: "INTEGER", nullable: true),
                LeaseOwnerId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                LeaseExpiresAt = table.Column<long>(type: "INTEGER", nullable: true),
                CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                UpdatedAt = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_schedules", x => x.Id);
                // Id is already the primary key, so the (AccountId, Id) pair is unique anyway; the
                // alternate key lets other tables point at a schedule through an account-scoped
                // composite foreign key.
                table.UniqueConstraint("AK_workflow_vnext_schedules_AccountId_Id", x => new { x.AccountId, x.Id });
                // Minimum lengths are measured against the prefixes. For example, "wsked_ab" (8
                // characters) passes, while "wsked_a" (7) fails. The six-character "winst_" on its
                // own passes the InstanceId minimum of 6, and VersionId needs at least one
                // character after "wver_". ScheduleHash has no check here.
                table.CheckConstraint("CK_workflow_vnext_schedules_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wsked_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 6 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_' AND length(\"ScheduleId\") BETWEEN 1 AND 200 AND length(\"DefinitionHash\") BETWEEN 1 AND 80");
                // Status must be one of three values. The counter and any present times must not
                // be negative. UpdatedAt may never fall below CreatedAt.
                table.CheckConstraint("CK_workflow_vnext_schedules_state", "\"Status\" IN ('enabled', 'paused', 'disabled') AND \"FenceGeneration\" >= 0 AND (\"NextFireAt\" IS NULL OR \"NextFireAt\" >= 0) AND (\"LastFireAt\" IS NULL OR \"LastFireAt\" >= 0) AND (\"LeaseExpiresAt\" IS NULL OR \"LeaseExpiresAt\" >= 0) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // Deleting an instance that still has schedules is refused, while changes to the
                // instance's AccountId or Id flow into its schedule rows.
                table.ForeignKey(
                    name: "FK_workflow_vnext_schedules_instance",
                    columns: x => new { x.AccountId, x.InstanceId },
                    principalTable: "workflow_vnext_instances",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.NoAction,
                    onUpdate: ReferentialAction.Cascade);
                // Unlike the instance key, a change to a referenced version's key is refused, as
                // is deleting that version.
                table.ForeignKey(
                    name: "FK_workflow_vnext_schedules_version",
                    columns: x => new { x.AccountId, x.VersionId },
                    principalTable: "workflow_vnext_published_versions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.NoAction,
                    onUpdate: ReferentialAction.Restrict);
            });
    }
}
