/*
 * Adds an Entity Framework Core migration with two account-scoped tables that hang off
 * workflow_vnext_instances. One is a log of lifecycle transitions, where each row records a
 * command and the desired and actual states before and after it. The other holds one row per piece
 * of work under an instance, recording its hold kind and status. Both tables use an (AccountId,
 * Id) alternate key, prefix checks on their ids, and a composite foreign key that cascades on
 * instance deletion. Up creates the tables before their indexes, and Down removes both tables.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The DbContext attribute binds this migration to CellDbContext, and the migration id string sets
/// its place in the ordered migration history.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20260915200000_AddWorkflowVNextLifecycle")]
public class AddWorkflowVNextLifecycle : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Idempotent is stored as an INTEGER flag and CreatedAt as a BIGINT. Both are
        // range-checked by the command constraint below.
        migrationBuilder.CreateTable(
            name: "workflow_vnext_lifecycle_transitions",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Command = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Reason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                LifecycleScope = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                CommandId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                FromDesired = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                ToDesired = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                FromActual = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                ToActual = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Idempotent = table.Column<int>(type: "INTEGER", nullable: false),
                RequestedBy = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ConfigurationEtag = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Message = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_lifecycle_transitions", x => x.Id);
                // The (AccountId, Id) alternate key lets other rows reference a transition by an
                // account-qualified key rather than by Id alone.
                table.UniqueConstraint(
                    "AK_workflow_vnext_lifecycle_transitions_AccountId_Id",
                    x => new { x.AccountId, x.Id });
                // Id must start with 'wlct_' and be at least 6 characters long, so 'wlct_' alone
                // (5 characters) is rejected while 'wlct_a' passes. InstanceId likewise needs
                // 'winst_' plus at least one more character.
                table.CheckConstraint(
                    "CK_workflow_vnext_lifecycle_transitions_identity",
                    "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wlct_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_'");
                // Only Command, FromDesired, ToDesired, CreatedAt and Idempotent are restricted
                // here. FromActual, ToActual and LifecycleScope carry no value list and are
                // limited only by their declared lengths.
                table.CheckConstraint(
                    "CK_workflow_vnext_lifecycle_transitions_command",
                    "\"Command\" IN ('start-instance', 'stop-instance', 'pause-instance', 'resume-instance', 'run-now', 'cancel-run', 'restart-service', 'reconcile') AND \"FromDesired\" IN ('configured', 'invalid', 'starting', 'running', 'paused', 'stopping', 'stopped', 'degraded', 'failed', 'awaiting-recovery') AND \"ToDesired\" IN ('configured', 'invalid', 'starting', 'running', 'paused', 'stopping', 'stopped', 'degraded', 'failed', 'awaiting-recovery') AND \"CreatedAt\" >= 0 AND \"Idempotent\" IN (0, 1)");
                // The foreign key pairs AccountId with InstanceId, so a transition can only point
                // at an instance of the same account. Deleting the instance deletes its
                // transitions.
                table.ForeignKey(
                    "FK_workflow_vnext_lifecycle_transitions_instance",
                    x => new { x.AccountId, x.InstanceId },
                    "workflow_vnext_instances",
                    new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        // Each hold row ties one unit of work, named by WorkKind and WorkId, to an instance along
        // with its HoldKind and Status. ReleasedAt is nullable and is not constrained against the
        // other timestamps.
        migrationBuilder.CreateTable(
            name: "workflow_vnext_lifecycle_holds",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkKind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                WorkId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                HoldKind = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                DescriptorDigest = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                DescriptorFacts = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                ReleasedAt = table.Column<long>(type: "BIGINT", nullable: true),
                Message = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_lifecycle_holds", x => x.Id);
                table.UniqueConstraint(
                    "AK_workflow_vnext_lifecycle_holds_AccountId_Id",
                    x => new { x.AccountId, x.Id });
                // The Id prefix here is 'wlch_' with the same minimum of one extra character, and
                // WorkId must be non-empty.
                table.CheckConstraint(
                    "CK_workflow_vnext_lifecycle_holds_identity",
                    "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wlch_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"WorkId\") BETWEEN 1 AND 200");
                // UpdatedAt must be at least CreatedAt. For example, a row with CreatedAt 100
                // accepts UpdatedAt 100 or later and rejects 99.
                table.CheckConstraint(
                    "CK_workflow_vnext_lifecycle_holds_kind",
                    "\"WorkKind\" IN ('schedule', 'event-cursor', 'queued-run', 'wait', 'human-task', 'active-node', 'service') AND \"HoldKind\" IN ('pause', 'stop', 'none') AND \"Status\" IN ('open', 'held', 'released', 'cancelled', 'draining') AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // Like transitions, holds belong to an instance within the same account and are
                // removed with it by cascade.
                table.ForeignKey(
                    "FK_workflow_vnext_lifecycle_holds_instance",
                    x => new { x.AccountId, x.InstanceId },
                    "workflow_vnext_instances",
                    new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        // This index serves scans of one instance's transitions in CreatedAt order.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_lifecycle_transitions_AccountId_InstanceId_CreatedAt",
            table: "workflow_vnext_lifecycle_transitions",
            columns: new[] { "AccountId", "InstanceId", "CreatedAt" });

        // A non-null CommandId can appear only once per account and instance. For example, a
        // second 'c1' on the same instance is rejected, while 'c1' on another instance is
        // accepted. Rows with a null CommandId fall outside the filter, so any number of them may
        // exist.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_lifecycle_transitions_AccountId_InstanceId_CommandId",
            table: "workflow_vnext_lifecycle_transitions",
            columns: new[] { "AccountId", "InstanceId", "CommandId" },
            unique: true,
            filter: "\"CommandId\" IS NOT NULL");

        // At most one hold row can exist per account, instance, WorkKind and WorkId, so inserting
        // a second row for the same work fails.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_lifecycle_holds_AccountId_InstanceId_Work",
            table: "workflow_vnext_lifecycle_holds",
            columns: new[] { "AccountId", "InstanceId", "WorkKind", "WorkId" },
            unique: true);

        // This non-unique index supports finding an instance's holds by Status.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_lifecycle_holds_AccountId_InstanceId_Status",
            table: "workflow_vnext_lifecycle_holds",
            columns: new[] { "AccountId", "InstanceId", "Status" });
    }

    /// <summary>
    /// Dropping each table also removes its indexes and constraints. Neither table references the
    /// other, so the drop order carries no foreign-key dependency.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable("workflow_vnext_lifecycle_holds");
        migrationBuilder.DropTable("workflow_vnext_lifecycle_transitions");
    }
}
