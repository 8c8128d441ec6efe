using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up this migration's target model implies: what it holds beyond AddWorkflowTriggers's target model, for the
/// tables this migration owns.
/// </summary>
public partial class AddWorkflowStateAndActions
{
    /// <summary>
    /// Adds one nullable column and four tables. None of these tables declares a foreign key, so
    /// the order of the steps below does not matter to the database.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Being nullable lets existing workflow_runs rows take null, so no default value is needed
        // for them.
        migrationBuilder.AddColumn<string>(
            name: "InputJson",
            table: "workflow_runs",
            type: "TEXT",
            maxLength: 8000,
            nullable: true);

        migrationBuilder.CreateTable(
            name: "workflow_action_receipts",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                IdempotencyKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Action = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                ConfirmedAt = table.Column<long>(type: "BIGINT", nullable: false),
                NodeId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                OutcomeJson = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                // Idempotency keys are scoped per account. A second receipt with the same key in
                // one account fails on insert, while two accounts may use the same key.
                table.PrimaryKey("PK_workflow_action_receipts", x => new { x.AccountId, x.IdempotencyKey });
            });

        migrationBuilder.CreateTable(
            name: "workflow_event_types",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Type = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                OwnerWorkflowId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SchemaJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                SchemaVersion = table.Column<int>(type: "INTEGER", nullable: false),
                Scope = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false)
            },
            constraints: table =>
            {
                // An event type name is unique within an account, not across accounts.
                table.PrimaryKey("PK_workflow_event_types", x => new { x.AccountId, x.Type });
            });

        migrationBuilder.CreateTable(
            name: "workflow_state_items",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                NamespaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Key = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                ValueJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                Version = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // A Key is unique only within its account and NamespaceId.
                table.PrimaryKey("PK_workflow_state_items", x => new { x.AccountId, x.NamespaceId, x.Key });
            });

        migrationBuilder.CreateTable(
            name: "workflow_state_namespaces",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                MigratedAt = table.Column<long>(type: "BIGINT", nullable: false),
                SchemaJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                SchemaVersion = table.Column<int>(type: "INTEGER", nullable: false),
                WorkflowId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_state_namespaces", x => x.Id);
                // Id alone is already unique. This pair gives foreign keys a target that ties a
                // child row to the same account.
                table.UniqueConstraint("AK_workflow_state_namespaces_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'wfstn_' is 6 characters and Id needs at least 8, so at least two characters
                // must follow the prefix. For example, 'wfstn_a' (7) is rejected.
                table.CheckConstraint("CK_workflow_state_namespaces_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wfstn_' AND length(\"AccountId\") BETWEEN 5 AND 200");
            });

        // At most one namespace per account, workspace, workflow and schema version. A new schema
        // version needs its own row.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_state_namespaces_AccountId_WorkspaceId_WorkflowId_SchemaVersion",
            table: "workflow_state_namespaces",
            columns: new[] { "AccountId", "WorkspaceId", "WorkflowId", "SchemaVersion" },
            unique: true);
    }
}
