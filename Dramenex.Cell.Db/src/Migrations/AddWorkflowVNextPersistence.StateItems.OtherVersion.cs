/*
 * Defines an Entity Framework Core migration step for PostgreSQL. Its Up method creates the
 * workflow_vnext_state_items table, where each row is a key inside a namespace owned by an
 * account.
 */
using System;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260914213754_AddWorkflowVNextPersistence")]
    public partial class AddWorkflowVNextPersistence : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All three columns are non-null, so every item must name its account, namespace and
            // key.
            migrationBuilder.CreateTable(
                name: "workflow_vnext_state_items",
                columns: table => new
                {
                    AccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    NamespaceId = table.Column<Guid>(type: "uuid", nullable: false),
                    Key = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // The same Key may repeat across namespaces or accounts, but a repeated
                    // (AccountId, NamespaceId, Key) triple is rejected.
                    table.PrimaryKey("PK_workflow_vnext_state_items", x => new { x.AccountId, x.NamespaceId, x.Key });
                    // workflow_vnext_state_namespaces must already exist with a unique (AccountId,
                    // Id) key. Deleting a namespace row also deletes its items. Because AccountId
                    // is part of the link, an item can only point at a namespace owned by the same
                    // account.
                    table.ForeignKey(
                        name: "FK_workflow_vnext_state_items_namespace",
                        columns: x => new { x.AccountId, x.NamespaceId },
                        principalTable: "workflow_vnext_state_namespaces",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
