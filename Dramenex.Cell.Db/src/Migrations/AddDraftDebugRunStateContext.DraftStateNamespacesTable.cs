/*
 * Adds the table of draft state namespaces, each tied to one run that was started from a draft
 * snapshot, as a helper of this migration class; the table's check and foreign key constraints
 * hold its rules in the database.
 */
using System;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    public partial class AddDraftDebugRunStateContext : Migration
    {
        /// <inheritdoc />
        private static void CreateDraftStateNamespaces(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "workflow_vnext_draft_state_namespaces",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    RunId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    ExecutionSourceKind = table.Column<string>(type: "text", maxLength: 64, nullable: false),
                    ExecutionSourceId = table.Column<string>(type: "text", maxLength: 64, nullable: false),
                    SchemaVersion = table.Column<int>(type: "integer", nullable: false),
                    MigratedAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_workflow_vnext_draft_state_namespaces", x => x.Id);
                    // This unique pair (AccountId, Id) lets a foreign key that carries the account
                    // reference a namespace row.
                    table.UniqueConstraint("AK_workflow_vnext_draft_state_namespaces_AccountId_Id", x => new { x.AccountId, x.Id });
                    // Each prefix check pairs with a minimum length one above the prefix's size,
                    // so the value needs at least one character after it: "wvdns_" is six
                    // characters, so Id needs length 7 or more. The kind is fixed to
                    // 'draft-snapshot', and ExecutionSourceId is capped at 64.
                    table.CheckConstraint("CK_workflow_vnext_draft_state_namespaces_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wvdns_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND \"ExecutionSourceKind\" = 'draft-snapshot' AND length(\"ExecutionSourceId\") BETWEEN 8 AND 64 AND substr(\"ExecutionSourceId\", 1, 7) = 'wdsnap_' AND \"SchemaVersion\" >= 1 AND \"MigratedAt\" >= 0");
                    // A matching run must exist with the same account, id, kind and source id.
                    // Since the kind is fixed, only draft-snapshot runs qualify, and deleting the
                    // run deletes its namespaces.
                    table.ForeignKey(
                        name: "FK_workflow_vnext_draft_state_namespaces_run_source",
                        columns: x => new { x.AccountId, x.RunId, x.ExecutionSourceKind, x.ExecutionSourceId },
                        principalTable: "workflow_vnext_runs",
                        principalColumns: new[] { "AccountId", "Id", "ExecutionSourceKind", "ExecutionSourceId" },
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
