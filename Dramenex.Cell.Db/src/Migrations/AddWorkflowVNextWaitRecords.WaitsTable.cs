/*
 * Adds the workflow_vnext_waits table through an Entity Framework Core migration. Each row is one
 * wait that belongs to a step of a workflow run, and the row is tied to that run within the same
 * account. Check constraints hold the id format and the allowed kind and status values in the
 * database.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations {
    /// <inheritdoc />
    public partial class AddWorkflowVNextWaitRecords : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DueAt, CreatedAt and ResumedAt are stored as INTEGER longs. Only ResumedAt and
            // DecisionJson may be null.
            migrationBuilder.CreateTable(name: "workflow_vnext_waits",
                columns: table => new {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    StepId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ResumeTrigger = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    WaitKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    DueAt = table.Column<long>(type: "INTEGER", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    FenceGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    ResumedAt = table.Column<long>(type: "INTEGER", nullable: true),
                    DecisionJson = table.Column<string>(type: "TEXT", maxLength: 12000, nullable: true)
                },
                constraints: table => {
                    table.PrimaryKey("PK_workflow_vnext_waits", x => x.Id);
                    // Makes the (AccountId, Id) pair unique, so other tables can point at a wait
                    // with a key that is scoped to an account.
                    table.UniqueConstraint("AK_workflow_vnext_waits_AccountId_Id", x => new { x.AccountId, x.Id });
                    // The 6-character "wwait_" prefix and a minimum length of 7 mean at least one
                    // character must follow it. "wwait_a" passes, but "wwait_" alone is rejected.
                    table.CheckConstraint("CK_workflow_vnext_waits_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wwait_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                    // DueAt, FenceGeneration and CreatedAt only reject negative values, and
                    // ResumedAt has no check.
                    table.CheckConstraint("CK_workflow_vnext_waits_state", "\"WaitKind\" IN ('duration', 'timestamp', 'signal') AND \"Status\" IN ('scheduled', 'due', 'resumed', 'cancelled') AND \"DueAt\" >= 0 AND \"FenceGeneration\" >= 0 AND \"CreatedAt\" >= 0");
                    // The workflow_vnext_runs key on (AccountId, Id) must already exist for this
                    // to apply. Deleting a run deletes its waits.
                    table.ForeignKey(name: "FK_workflow_vnext_waits_run",
                        columns: x => new { x.AccountId, x.RunId },
                        principalTable: "workflow_vnext_runs",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Cascade);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}
