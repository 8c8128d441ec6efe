/*
 * Adds database checks that keep wait-set member ordering and join counters consistent, then
 * creates a table recording each member region run that joins a wait set. Up first places check
 * constraints on the existing graph_wait_set_members and graph_wait_sets tables. It then creates
 * graph_wait_set_joins, linked to graph_wait_sets by a cascading foreign key, and adds lookup and
 * uniqueness indexes. Down undoes this in reverse: it drops the joins table, then the new
 * graph_wait_sets index, then each constraint.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <inheritdoc />
[DbContext(typeof(CellDbContext))]
[Migration("20261008113000_AddWorkflowVNextGraphWaitSets")]
public partial class AddWorkflowVNextGraphWaitSets : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Member order is one-based. The optional start_root_order on the next constraint is
        // allowed to be zero.
        migrationBuilder.AddCheckConstraint(
            name: "ck_graph_wait_set_members_member_order_positive",
            table: "graph_wait_set_members",
            sql: "member_order >= 1");

        migrationBuilder.AddCheckConstraint(
            name: "ck_graph_wait_set_members_root_order_positive",
            table: "graph_wait_set_members",
            sql: "start_root_order IS NULL OR start_root_order >= 0");

        migrationBuilder.AddCheckConstraint(
            name: "ck_graph_wait_sets_join_arrived_non_negative",
            table: "graph_wait_sets",
            sql: "join_arrived_count >= 0");

        migrationBuilder.AddCheckConstraint(
            name: "ck_graph_wait_sets_join_member_positive",
            table: "graph_wait_sets",
            sql: "join_member_count >= 1");

        // The join member count may not exceed the expected member count, so with
        // expected_member_count 5 a join_member_count of 6 is rejected.
        migrationBuilder.AddCheckConstraint(
            name: "ck_graph_wait_sets_join_member_within_cardinality",
            table: "graph_wait_sets",
            sql: "join_member_count <= expected_member_count");

        // A non-null quorum must lie between 1 and join_member_count. With join_member_count 3,
        // quorums 1, 2 and 3 pass, while 0 or 4 fail.
        migrationBuilder.AddCheckConstraint(
            name: "ck_graph_wait_sets_join_quorum_in_range",
            table: "graph_wait_sets",
            sql: "join_quorum IS NULL OR (join_quorum >= 1 AND join_quorum <= join_member_count)");

        // A set quorum needs at least that many unsettled joins. With join_quorum 2, a row with
        // join_unsettled_count 1 is rejected unless the quorum is cleared to NULL.
        migrationBuilder.AddCheckConstraint(
            name: "ck_graph_wait_sets_join_quorum_unsettled_when_present",
            table: "graph_wait_sets",
            sql: "join_quorum IS NULL OR join_unsettled_count >= join_quorum");

        migrationBuilder.AddCheckConstraint(
            name: "ck_graph_wait_sets_join_settled_within_cardinality",
            table: "graph_wait_sets",
            sql: "join_settled_count <= expected_member_count");

        // At most one of the two counters may be nonzero. For example, unsettled 0 with settled 4
        // passes, but unsettled 2 with settled 1 fails.
        migrationBuilder.AddCheckConstraint(
            name: "ck_graph_wait_sets_join_unsettled_absent_when_settled",
            table: "graph_wait_sets",
            sql: "join_unsettled_count = 0 OR join_settled_count = 0");

        // Despite the constraint name, the condition allows zero and only rejects negative counts.
        migrationBuilder.AddCheckConstraint(
            name: "ck_graph_wait_sets_join_unsettled_positive",
            table: "graph_wait_sets",
            sql: "join_unsettled_count >= 0");

        migrationBuilder.AddCheckConstraint(
            name: "ck_graph_wait_sets_settled_within_cardinality",
            table: "graph_wait_sets",
            sql: "settled_count <= expected_member_count");

        // Each row records one member region run joining one wait set, together with the UTC time
        // it settled.
        migrationBuilder.CreateTable(
            name: "graph_wait_set_joins",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                wait_set_id = table.Column<long>(type: "INTEGER", nullable: false),
                member_region_run_id = table.Column<int>(type: "INTEGER", nullable: false),
                settled_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_graph_wait_set_joins", x => x.id);
                // Region run ids are one-based here, matching the >= 1 rule used for member order.
                table.CheckConstraint("ck_graph_wait_set_joins_member_region_run_id_positive", "member_region_run_id >= 1");
                // Deleting a wait set also deletes its join rows, so callers need not clear them
                // first.
                table.ForeignKey(
                    name: "fk_graph_wait_set_joins_graph_wait_sets_wait_set_id",
                    column: x => x.wait_set_id,
                    principalTable: "graph_wait_sets",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // The column order lets lookups filter by target parent region run, then resume-request
        // time and unsettled count, and finally order by creation time.
        migrationBuilder.CreateIndex(
            name: "ix_graph_wait_sets_target_parent_resume_unsettled",
            table: "graph_wait_sets",
            columns: new[] { "target_parent_region_run_id", "join_resume_requested_at_utc", "join_unsettled_count", "created_at_utc" });

        // Supports finding every join for a given member region run without scanning the table.
        migrationBuilder.CreateIndex(
            name: "ix_graph_wait_set_joins_member_region_run_id",
            table: "graph_wait_set_joins",
            column: "member_region_run_id");

        // One join row per member per wait set. A second insert of the same pair fails instead of
        // double-counting.
        migrationBuilder.CreateIndex(
            name: "ux_graph_wait_set_joins_wait_set_member",
            table: "graph_wait_set_joins",
            columns: new[] { "wait_set_id", "member_region_run_id" },
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The joins table is dropped first. Its indexes and foreign key are defined on it, so they
        // go with it and need no separate drops.
        migrationBuilder.DropTable(
            name: "graph_wait_set_joins");

        migrationBuilder.DropIndex(
            name: "ix_graph_wait_sets_target_parent_resume_unsettled",
            table: "graph_wait_sets");

        migrationBuilder.DropCheckConstraint(
            name: "ck_graph_wait_set_members_member_order_positive",
            table: "graph_wait_set_members");

        migrationBuilder.DropCheckConstraint(
            name: "ck_graph_wait_set_members_root_order_positive",
            table: "graph_wait_set_members");

        migrationBuilder.DropCheckConstraint(
            name: "ck_graph_wait_sets_join_arrived_non_negative",
            table: "graph_wait_sets");

        migrationBuilder.DropCheckConstraint(
            name: "ck_graph_wait_sets_join_member_positive",
            table: "graph_wait_sets");

        migrationBuilder.DropCheckConstraint(
            name: "ck_graph_wait_sets_join_member_within_cardinality",
            table: "graph_wait_sets");

        migrationBuilder.DropCheckConstraint(
            name: "ck_graph_wait_sets_join_quorum_in_range",
            table: "graph_wait_sets");

        migrationBuilder.DropCheckConstraint(
            name: "ck_graph_wait_sets_join_quorum_unsettled_when_present",
            table: "graph_wait_sets");

        migrationBuilder.DropCheckConstraint(
            name: "ck_graph_wait_sets_join_settled_within_cardinality",
            table: "graph_wait_sets");

        migrationBuilder.DropCheckConstraint(
            name: "ck_graph_wait_sets_join_unsettled_absent_when_settled",
            table: "graph_wait_sets");

        migrationBuilder.DropCheckConstraint(
            name: "ck_graph_wait_sets_join_unsettled_positive",
            table: "graph_wait_sets");

        migrationBuilder.DropCheckConstraint(
            name: "ck_graph_wait_sets_settled_within_cardinality",
            table: "graph_wait_sets");
    }
}
