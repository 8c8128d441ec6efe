/*
 * Builds and removes the table of draft execution sources, in which each row stores a draft
 * revision's graph, permissions, extension bindings, optional schema JSON, content hash and
 * admission details. The create helper declares the columns and then the keys, SQL checks and
 * foreign key. The drop helper removes the whole table, so the two can undo each other. The checks
 * use length and substr on TEXT columns, and their bounds match each column's maxLength.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Dramenex.Cell.Db.Migrations;

public partial class AddWorkflowVNextDraftExecutionSources : Migration
{
   /// <summary>
   /// Creates the table with all its keys and checks in one CreateTable call, and links each row to
   /// an existing draft row.
   /// </summary>
   private static void CreateDraftExecutionSources(MigrationBuilder migrationBuilder)
   {
      migrationBuilder.CreateTable(
          name: "workflow_vnext_draft_execution_sources",
          columns: table => new
          {
             Id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
             AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
             // ExpandWorkflowVNextRuntimeMetadata copies these two from every snapshot.
             ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
             WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
             DefinitionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
             DraftId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
             DraftRevision = table.Column<long>(type: "INTEGER", nullable: false),
             ContentHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
             GraphJson = table.Column<string>(type: "TEXT", maxLength: 262144, nullable: false),
             PermissionsJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: false),
             ExtensionBindingsJson = table.Column<string>(type: "TEXT", maxLength: 2_097_152, nullable: false),
             RuntimeJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
             InstanceInputSchemaJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
             RunInputSchemaJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
             OutputSchemaJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
             StateSchemaJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
             CreatedByPrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
             CreatedByApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
             AdmissionCommandId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
             AdmissionFingerprint = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
             CreatedAt = table.Column<long>(type: "INTEGER", nullable: false)
          },
          constraints: table =>
          {
             // The primary key uses only Id, so a snapshot Id is unique across all accounts.
             table.PrimaryKey("PK_workflow_vnext_draft_execution_sources", row => row.Id);
             // The alternate key on (AccountId, Id) gives a composite key that another table's
             // foreign key can target with the account included.
             table.UniqueConstraint("AK_workflow_vnext_draft_execution_sources_AccountId_Id", row => new
             {
                row.AccountId,
                row.Id
             });
             // Each prefix sets the minimum length at one character more than the prefix. For
             // example, 'wdsnap_' has 7 characters, so the Id "wdsnap_a" (8 characters) passes and
             // a bare "wdsnap_" fails. 'wdef_' has 5 characters, giving a minimum of 6.
             // ContentHash must be exactly 64 characters.
             table.CheckConstraint("CK_workflow_vnext_draft_execution_sources_identity", "length(\"Id\") BETWEEN 8 AND 64 AND substr(\"Id\", 1, 7) = 'wdsnap_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"DefinitionId\") BETWEEN 6 AND 200 AND substr(\"DefinitionId\", 1, 5) = 'wdef_' AND length(\"DraftId\") BETWEEN 8 AND 200 AND substr(\"DraftId\", 1, 7) = 'wdraft_' AND length(\"ContentHash\") = 64");
             // A minimum length of 2 allows the shortest JSON containers, such as "{}" or "[]",
             // and rejects empty strings. DraftRevision starts at 1, and CreatedAt may not be
             // negative.
             table.CheckConstraint("CK_workflow_vnext_draft_execution_sources_snapshot", "\"DraftRevision\" >= 1 AND length(\"GraphJson\") BETWEEN 2 AND 262144 AND length(\"PermissionsJson\") BETWEEN 2 AND 8000 AND length(\"ExtensionBindingsJson\") BETWEEN 2 AND 2097152 AND length(\"CreatedByPrincipalId\") BETWEEN 1 AND 200 AND length(\"CreatedByApplicationId\") BETWEEN 1 AND 200 AND length(\"AdmissionCommandId\") BETWEEN 1 AND 200 AND length(\"AdmissionFingerprint\") = 64 AND \"CreatedAt\" >= 0");
             // Each optional JSON column is either NULL or 2 to its maxLength characters long, so
             // an empty string can never stand in for "absent".
             table.CheckConstraint("CK_workflow_vnext_draft_execution_sources_schema_json", "(\"RuntimeJson\" IS NULL OR length(\"RuntimeJson\") BETWEEN 2 AND 4000) AND (\"InstanceInputSchemaJson\" IS NULL OR length(\"InstanceInputSchemaJson\") BETWEEN 2 AND 8000) AND (\"RunInputSchemaJson\" IS NULL OR length(\"RunInputSchemaJson\") BETWEEN 2 AND 8000) AND (\"OutputSchemaJson\" IS NULL OR length(\"OutputSchemaJson\") BETWEEN 2 AND 8000) AND (\"StateSchemaJson\" IS NULL OR length(\"StateSchemaJson\") BETWEEN 2 AND 8000)");
             // The composite key makes the draft match the row's own account and definition, not
             // just the draft Id. Restrict blocks deleting a draft while any snapshot still refers
             // to it.
             table.ForeignKey(
                name: "FK_workflow_vnext_draft_execution_sources_draft",
                columns: row => new
                {
                   row.AccountId,
                   row.DraftId,
                   row.DefinitionId
                },
                principalTable: "workflow_vnext_drafts",
                principalColumns: new[] { "AccountId", "Id", "DefinitionId" },
                onDelete: ReferentialAction.Restrict);
          });
   }

   /// <summary>
   /// Dropping the table also removes its keys, checks and foreign key, so nothing needs to be
   /// dropped separately.
   /// </summary>
   private static void DropDraftExecutionSources(MigrationBuilder migrationBuilder)
   {
      migrationBuilder.DropTable(
          name: "workflow_vnext_draft_execution_sources");
   }
}
