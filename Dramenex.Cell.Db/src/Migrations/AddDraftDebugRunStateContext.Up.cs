using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up the model implies: the draft state namespaces as `.DraftStateNamespacesTable` creates them, then the draft state items no migration creates.
/// </summary>
public partial class AddDraftDebugRunStateContext
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The namespaces are created first, because the items' foreign key refers to them.
        CreateDraftStateNamespaces(migrationBuilder);
        migrationBuilder.CreateTable(
            name: "workflow_vnext_draft_state_items",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                NamespaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Key = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                Id = table.Column<string>(type: "TEXT", nullable: true),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                ValueJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                Version = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // A key is unique within one namespace of one account, and Id is not part of the
                // key.
                table.PrimaryKey("PK_workflow_vnext_draft_state_items", x => new { x.AccountId, x.NamespaceId, x.Key });
                // An empty Key is rejected, NamespaceId needs at least 7 characters, and Version
                // starts at 1.
                table.CheckConstraint("CK_workflow_vnext_draft_state_items_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"NamespaceId\") BETWEEN 7 AND 200 AND length(\"Key\") BETWEEN 1 AND 80 AND \"Version\" >= 1 AND \"UpdatedAt\" >= 0");
                // Deleting a namespace deletes its items.
                table.ForeignKey(
                    name: "FK_workflow_vnext_draft_state_items_namespace",
                    columns: x => new { x.AccountId, x.NamespaceId },
                    principalTable: "workflow_vnext_draft_state_namespaces",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });
    }
}
