using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20261016120000_AddWorkflowVNextExtensionNodeBindings")]
    public partial class AddWorkflowVNextExtensionNodeBindings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A draft definition's extension node bindings, at most one per node.
            migrationBuilder.CreateTable(
                name: "workflow_vnext_extension_node_bindings",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    DefinitionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    NodeId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    PackageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageVersion = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    PackageDigest = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    ContributionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    InputSchemaJson = table.Column<string>(type: "TEXT", maxLength: 65536, nullable: false),
                    OutputSchemaJson = table.Column<string>(type: "TEXT", maxLength: 65536, nullable: false),
                    ConfigurationJson = table.Column<string>(type: "TEXT", maxLength: 65536, nullable: false),
                    SecretSlotsJson = table.Column<string>(type: "TEXT", maxLength: 8192, nullable: false),
                    ETag = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                    UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table =>
                {
                    // Id alone is the key. No foreign key is declared, so the database neither
                    // checks DefinitionId nor deletes bindings along with a definition.
                    table.PrimaryKey("PK_workflow_vnext_extension_node_bindings", x => x.Id);
                    // Revision starts at 1, so 0 and negative values are rejected.
                    table.CheckConstraint("CK_workflow_vnext_extension_node_bindings_revision", "\"Revision\" >= 1");
                });

            // The bindings a published version carries; they go with their version.
            migrationBuilder.CreateTable(
                name: "workflow_vnext_published_extension_node_bindings",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    NodeId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    BindingId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageVersion = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    PackageDigest = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    ContributionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    InputSchemaJson = table.Column<string>(type: "TEXT", maxLength: 65536, nullable: false),
                    OutputSchemaJson = table.Column<string>(type: "TEXT", maxLength: 65536, nullable: false),
                    ConfigurationJson = table.Column<string>(type: "TEXT", maxLength: 65536, nullable: false),
                    SecretSlotsJson = table.Column<string>(type: "TEXT", maxLength: 8192, nullable: false),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_workflow_vnext_published_extension_node_bindings", x => x.Id);
                    // workflow_vnext_published_versions must already exist with an (AccountId, Id)
                    // key. A binding can only belong to a version in its own account, and deleting
                    // the version deletes its bindings.
                    table.ForeignKey(
                        name: "FK_workflow_vnext_published_extension_node_bindings_workflow_vnext_published_versions_AccountId_VersionId",
                        columns: x => new { x.AccountId, x.VersionId },
                        principalTable: "workflow_vnext_published_versions",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Cascade);
                });

            // Enforces the at-most-one-binding-per-node rule for each definition within an
            // account. A second binding for the same node fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_vnext_extension_node_bindings_AccountId_DefinitionId_NodeId",
                table: "workflow_vnext_extension_node_bindings",
                columns: new[] { "AccountId", "DefinitionId", "NodeId" },
                unique: true);

            // The same rule applied per published version: one binding per node in each version.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_vnext_published_extension_node_bindings_AccountId_VersionId_NodeId",
                table: "workflow_vnext_published_extension_node_bindings",
                columns: new[] { "AccountId", "VersionId", "NodeId" },
                unique: true);
        }
    }
}
