/*
 * Creates the table of native dependency graph nodes, each scoped to an account and belonging to
 * one graph generation. Column lengths are declared first, then check constraints enforce ID
 * prefixes, length bounds, digest shape and JSON validity in the database itself. A composite
 * foreign key ties each node to a generation row with the same AccountId, and deleting that
 * generation removes its nodes.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    public partial class AddNativeDependencyGraph : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "native_dependency_graph_nodes",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    GenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Version = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Rid = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    ArtifactDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                    Required = table.Column<bool>(type: "INTEGER", nullable: false),
                    ServiceAbi = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CapabilitiesJson = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_native_dependency_graph_nodes", x => x.Id);
                    // This alternate key on (AccountId, Id) gives foreign keys a composite target,
                    // so a reference to a node can also require a matching AccountId.
                    table.UniqueConstraint("AK_native_dependency_graph_nodes_AccountId_Id", x => new { x.AccountId, x.Id });
                    // The prefix checks set the minimum lengths: 'ndnode_' is 7 characters, so an
                    // Id needs at least 8 (one character after the prefix), and 'ndgen_' is 6, so
                    // a GenerationId needs at least 7.
                    table.CheckConstraint("CK_native_dependency_graph_nodes_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'ndnode_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"GenerationId\") BETWEEN 7 AND 200 AND substr(\"GenerationId\", 1, 6) = 'ndgen_' AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"Rid\") BETWEEN 1 AND 32");
                    // A digest is exactly 71 characters: the 7-character 'sha256:' prefix plus 64,
                    // the length of a hex SHA-256. Required is stored as INTEGER and limited to 0
                    // or 1. CapabilitiesJson needs at least 2 characters, as in '{}' or '[]', and
                    // must pass json_valid.
                    table.CheckConstraint("CK_native_dependency_graph_nodes_shape", "length(\"Version\") BETWEEN 1 AND 100 AND length(\"ArtifactDigest\") = 71 AND substr(\"ArtifactDigest\", 1, 7) = 'sha256:' AND \"Required\" IN (0, 1) AND length(\"ServiceAbi\") BETWEEN 1 AND 200 AND length(\"CapabilitiesJson\") >= 2 AND json_valid(\"CapabilitiesJson\")");
                    // Because the key includes AccountId, a node cannot point at another account's
                    // generation.
                    table.ForeignKey(
                        name: "FK_native_dependency_graph_nodes_generation",
                        columns: x => new { x.AccountId, x.GenerationId },
                        principalTable: "native_dependency_graph_generations",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
