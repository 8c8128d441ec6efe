/*
 * Creates the storage for workflow package imports and exports when this Entity Framework Core
 * migration is applied. Up builds both tables first and only then adds their indexes, because each
 * CreateIndex names a table that must already exist at that point. Both tables use a composite
 * primary key that leads with AccountId, so an import or export id only has to be distinct within
 * one account. JSON payloads are kept in TEXT columns, and CreatedAt and RevokedAt are 64-bit
 * integers rather than date types.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20261009120000_AddWorkflowPackagePersistence")]
    public sealed partial class AddWorkflowPackagePersistence : Migration
    {
        /// <summary>
        /// Runs the schema steps in the order written; moving an index step above its table's
        /// CreateTable would make that step fail, since the table would not yet exist.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Import rows pair file details (name, size, digest and digest algorithm) with several
            // JSON text columns. Only EffectiveAssumptionProfileId, WarningsJson, DiagnosticsJson
            // and CreatedAt accept null, so every other column needs a value on insert. For
            // example, ImportId "a" stored under accounts X and Y gives two distinct keys, (X, a)
            // and (Y, a).
            migrationBuilder.CreateTable(
                name: "workflow_package_imports",
                columns: table => new
                {
                    ImportId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    SchemaIdsJson = table.Column<string>(type: "TEXT", maxLength: 262144, nullable: false),
                    DigestAlgorithm = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                    Digest = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    FileName = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: false),
                    ManifestJson = table.Column<string>(type: "TEXT", maxLength: 131072, nullable: false),
                    EvidenceKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    FormatVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    InputRecipeId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    EffectiveAssumptionProfileId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    WarningsJson = table.Column<string>(type: "TEXT", maxLength: 262144, nullable: true),
                    DiagnosticsJson = table.Column<string>(type: "TEXT", maxLength: 32768, nullable: true),
                    SizeBytes = table.Column<long>(type: "BIGINT", nullable: false),
                    DuplicateCount = table.Column<long>(type: "BIGINT", nullable: false),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_workflow_package_imports", x => new { x.AccountId, x.ImportId }));

            // Export rows carry a State string plus RevokedBy and RevokedAt, which are the only
            // nullable columns in this table. CreatedAt is required here, unlike in the imports
            // table.
            migrationBuilder.CreateTable(
                name: "workflow_package_exports",
                columns: table => new
                {
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ExportId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    DefinitionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageId = table.Column<string>(type: "TEXT", maxLength: 127, nullable: false),
                    PackageVersion = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    ExportName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    InterfaceVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    ScopeKey = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                    InterfaceId = table.Column<string>(type: "TEXT", maxLength: 220, nullable: false),
                    OutputType = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    BundlePayloadUri = table.Column<string>(type: "TEXT", maxLength: 131072, nullable: false),
                    EnvelopeJson = table.Column<string>(type: "TEXT", maxLength: 262144, nullable: false),
                    State = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    RevokedBy = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                    RevokedAt = table.Column<long>(type: "BIGINT", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_workflow_package_exports", x => new { x.AccountId, x.ExportId }));

            // Leads with AccountId and WorkspaceId, so it supports lookups by that pair that are
            // optionally narrowed or ordered by CreatedAt. A query on WorkspaceId alone does not
            // match its leading column.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_package_imports_AccountId_WorkspaceId_CreatedAt",
                table: "workflow_package_imports",
                columns: new[] { "AccountId", "WorkspaceId", "CreatedAt" });

            // Supports finding the imports of one account, workspace and project. AccountId plus
            // WorkspaceId alone also match its leading columns.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_package_imports_AccountId_WorkspaceId_ProjectId",
                table: "workflow_package_imports",
                columns: new[] { "AccountId", "WorkspaceId", "ProjectId" });

            // Supports listing an account's exports that belong to one definition.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_package_exports_AccountId_DefinitionId",
                table: "workflow_package_exports",
                columns: new[] { "AccountId", "DefinitionId" });

            // Same account, workspace and project lookup as on imports, applied here to exports.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_package_exports_AccountId_WorkspaceId_ProjectId",
                table: "workflow_package_exports",
                columns: new[] { "AccountId", "WorkspaceId", "ProjectId" });

            // Supports filtering an account's exports in one workspace by their State value.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_package_exports_AccountId_WorkspaceId_State",
                table: "workflow_package_exports",
                columns: new[] { "AccountId", "WorkspaceId", "State" });

            // Supports finding an account's exports made from one version.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_package_exports_AccountId_VersionId",
                table: "workflow_package_exports",
                columns: new[] { "AccountId", "VersionId" });

            // Makes the six columns unique together, so a second export with the same account,
            // scope key, package id, package version, export name and interface version is
            // rejected on insert. For example, changing only InterfaceVersion from 1 to 2 gives a
            // distinct entry and is allowed. ExportId is not in this index, so giving the export a
            // new ExportId does not avoid the check.
            migrationBuilder.CreateIndex(
                name: "UX_workflow_package_exports_scope_identity",
                table: "workflow_package_exports",
                columns: new[] { "AccountId", "ScopeKey", "PackageId", "PackageVersion", "ExportName", "InterfaceVersion" },
                unique: true);
        }
    }
}
