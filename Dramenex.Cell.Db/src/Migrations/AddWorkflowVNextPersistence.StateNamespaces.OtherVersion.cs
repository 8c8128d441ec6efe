/*
 * Adds the workflow_vnext_state_namespaces table as part of the AddWorkflowVNextPersistence
 * migration. Each row belongs to one workflow instance within one account, and the table's keys
 * and check constraint keep identifiers prefixed and account-scoped.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20260914213754_AddWorkflowVNextPersistence")]
    public partial class AddWorkflowVNextPersistence : Migration
    {
        /// <summary>
        /// The foreign key below needs the workflow_vnext_instances table, keyed on (AccountId,
        /// Id), to exist already when this runs.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The 200-character limits on Id, AccountId and InstanceId match the upper bounds in
            // the identity check constraint.
            migrationBuilder.CreateTable(
                name: "workflow_vnext_state_namespaces",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    WorkflowKey = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    WorkflowVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    SelectionPolicyKey = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    SelectionPolicyVersion = table.Column<int>(type: "INTEGER", nullable: true),
                    CurrentLogicalRevision = table.Column<int>(type: "INTEGER", nullable: false),
                    CurrentRecordId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    CompletionCondition = table.Column<string>(type: "jsonb", nullable: true),
                    ActiveStateVersion = table.Column<int>(type: "INTEGER", nullable: true),
                    LastCommittedEventSequence = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_workflow_vnext_state_namespaces", x => x.Id);
                    // Pairing AccountId with Id gives a composite key that a foreign key can
                    // target, so a reference carries the account along with the namespace id.
                    table.UniqueConstraint("AK_workflow_vnext_state_namespaces_AccountId_Id", x => new { x.AccountId, x.Id });
                    // Ids need the prefix plus at least one character: "wvns_a" (length 6) passes,
                    // while a bare "wvns_" (length 5) fails. InstanceId likewise needs "winst_"
                    // and at least 7 characters.
                    table.CheckConstraint("CK_workflow_vnext_state_namespaces_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wvns_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_'");
                    // Matching on both AccountId and InstanceId stops a namespace from pointing at
                    // another account's instance. Deleting the instance deletes its namespaces.
                    table.ForeignKey(
                        name: "FK_workflow_vnext_state_namespaces_instance",
                        columns: x => new { x.AccountId, x.InstanceId },
                        principalTable: "workflow_vnext_instances",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
