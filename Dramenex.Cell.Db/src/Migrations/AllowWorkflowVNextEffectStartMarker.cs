/*
 * Database migration that widens the check constraint on workflow_vnext_node_attempts so Outcome
 * may also be 'effect-started'. Down restores the earlier list of outcomes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261002165000_AllowWorkflowVNextEffectStartMarker")]
public partial class AllowWorkflowVNextEffectStartMarker : Migration
{
    private const string Constraint = "CK_workflow_vnext_node_attempts_number";
    private const string Table = "workflow_vnext_node_attempts";
    /// <summary>
    /// Rule that Down puts back; it must match the constraint as it stood before Up.
    /// </summary>
    private const string PreviousSql =
        "\"AttemptNumber\" >= 1 AND (\"Outcome\" IS NULL OR \"Outcome\" IN " +
        "('success', 'failed', 'cancelled', 'skipped', 'timed-out', 'denied', " +
        "'outcome-unknown', 'suppressed'))";
    /// <summary>
    /// Only adds 'effect-started'; AttemptNumber must still be at least 1, and a null Outcome still
    /// passes.
    /// </summary>
    private const string CurrentSql =
        "\"AttemptNumber\" >= 1 AND (\"Outcome\" IS NULL OR \"Outcome\" IN " +
        "('success', 'failed', 'cancelled', 'skipped', 'timed-out', 'denied', " +
        "'outcome-unknown', 'suppressed', 'effect-started'))";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The constraint keeps its name, so it is dropped first; adding it first would clash with
        // the existing name.
        migrationBuilder.DropCheckConstraint(Constraint, Table);
        migrationBuilder.AddCheckConstraint(Constraint, Table, CurrentSql);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropCheckConstraint(Constraint, Table);
        // If rows already hold 'effect-started', the database will typically reject this narrower
        // check.
        migrationBuilder.AddCheckConstraint(Constraint, Table, PreviousSql);
    }
}
