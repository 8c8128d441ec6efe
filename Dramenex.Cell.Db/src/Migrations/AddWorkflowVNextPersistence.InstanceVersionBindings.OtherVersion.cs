#pragma warning disable CA1861

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    public partial class AddWorkflowVNextPersistence : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "workflow_vnext_instance_version_bindings",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    InstanceId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    BindingKind = table.Column<string>(type: "text", maxLength: 32, nullable: false),
                    FromVersionId = table.Column<string>(type: "text", maxLength: 200, nullable: true),
                    VersionId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    BoundAt = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // The key is Id alone, so one instance can hold many bindings over time.
                    table.PrimaryKey("PK_workflow_vnext_instance_version_bindings", x => x.Id);
                    // Each minimum length is one more than its prefix, so an id needs at least one
                    // character after it: "wbind_a" (7) passes, "wbind_" (6) fails.
                    table.CheckConstraint("CK_workflow_vnext_bindings_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wbind_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_'");
                    // BindingKind must be one of four literals, and BoundAt cannot be negative.
                    table.CheckConstraint("CK_workflow_vnext_bindings_kind", "\"BindingKind\" IN ('bind', 'migrate', 'clone', 'rollback') AND \"BoundAt\" >= 0");
                    // AccountId is in both keys, so the instance must belong to the same account;
                    // deleting an instance deletes its bindings.
                    table.ForeignKey(
                        name: "FK_workflow_vnext_bindings_instance",
                        columns: x => new { x.AccountId, x.InstanceId },
                        principalTable: "workflow_vnext_instances",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Cascade);
                    // Restrict blocks deleting a published version while any binding still points
                    // at it.
                    table.ForeignKey(
                        name: "FK_workflow_vnext_bindings_version",
                        columns: x => new { x.AccountId, x.VersionId },
                        principalTable: "workflow_vnext_published_versions",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });
        }
    }
}
