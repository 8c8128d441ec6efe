/*
 * Up creates three tables in dependency order through the one migrationBuilder: graph generations
 * first, then one active pointer per account and application, then binding records. Pointers
 * reference generations, and bindings reference both generations and pointers, so each table must
 * exist before any table whose foreign key names it. Each reference to a generation goes through
 * the composite key (AccountId, Id), which ties the referenced generation to the referencing row's
 * account. Check constraints written as raw SQL enforce identifier prefixes and lengths, numeric
 * lower bounds, the digest format and the document shape in the database itself.
 */
#pragma warning disable CA1861

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <summary>
    /// Adds native dependency graph generation and binding records.
    /// </summary>
    public partial class AddNativeDependencyGraph : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row describes one generation of an application's graph. Its columns are stored
            // as TEXT or INTEGER, and PublishedAt is kept as a plain integer rather than a date
            // type.
            _ = migrationBuilder.CreateTable(
                name: "native_dependency_graph_generations",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    GenerationNumber = table.Column<long>(type: "INTEGER", nullable: false),
                    PreviousGenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    RevisionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PublicationSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    Digest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                    ImmutableDocumentJson = table.Column<string>(type: "TEXT", nullable: false),
                    PublishedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    PublisherNodeId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    FencingToken = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    _ = table.PrimaryKey("PK_native_dependency_graph_generations", x => x.Id);
                    // The pair (AccountId, Id) is unique because Id already is; the alternate key
                    // exists so both later tables can point at it with (AccountId, GenerationId).
                    // A row under account "acct1" can then never reference a generation owned by
                    // "acct2".
                    _ = table.UniqueConstraint("AK_native_dependency_graph_generations_AccountId_Id", x => new { x.AccountId, x.Id });
                    // Each prefixed identifier needs at least one character after its prefix. For
                    // example, 'ndgen_' is 6 characters and the minimum length is 7, so "ndgen_"
                    // alone fails while "ndgen_a" passes. The literal '*' is rejected as an
                    // account id.
                    _ = table.CheckConstraint(
                        "CK_native_dependency_graph_generations_identity",
                        "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'ndgen_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND \"AccountId\" <> '*' AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"RevisionId\") BETWEEN 7 AND 200 AND substr(\"RevisionId\", 1, 6) = 'ndrev_' AND length(\"PublisherNodeId\") BETWEEN 1 AND 200");
                    // SQL binds AND tighter than OR, so the middle clause reads as (first
                    // generation with no predecessor) OR (later generation with a predecessor).
                    // GenerationNumber 1 with a PreviousGenerationId, or GenerationNumber 3 with
                    // NULL, is rejected.
                    _ = table.CheckConstraint(
                        "CK_native_dependency_graph_generations_numbers",
                        "\"GenerationNumber\" >= 1 AND (\"GenerationNumber\" = 1 AND \"PreviousGenerationId\" IS NULL OR \"GenerationNumber\" > 1 AND \"PreviousGenerationId\" IS NOT NULL) AND (\"PreviousGenerationId\" IS NULL OR (length(\"PreviousGenerationId\") BETWEEN 7 AND 200 AND substr(\"PreviousGenerationId\", 1, 6) = 'ndgen_')) AND \"PublicationSequence\" >= 1 AND \"PublishedAt\" >= 0 AND \"FencingToken\" >= 1");
                    // The length of 71 is 7 for 'sha256:' plus 64 digest characters. The nested
                    // replace calls strip every hex digit from the lowercased remainder, and the
                    // check passes only if nothing is left. A single 'g' among the 64 would remain
                    // and fail, while uppercase hex passes because lower runs first.
                    _ = table.CheckConstraint(
                        "CK_native_dependency_graph_generations_digest",
                        "length(\"Digest\") = 71 AND substr(\"Digest\", 1, 7) = 'sha256:' AND replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(lower(substr(\"Digest\", 8)), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '') = ''");
                    // This only requires the text to start like a JSON object after ltrim drops
                    // leading spaces; it does not parse the JSON. The length cap is 1,000,000
                    // characters, and 2 is the length of "{}".
                    _ = table.CheckConstraint(
                        "CK_native_dependency_graph_generations_document",
                        "length(\"ImmutableDocumentJson\") BETWEEN 2 AND 1000000 AND substr(ltrim(\"ImmutableDocumentJson\"), 1, 1) = '{'");
                });
            // The row denormalizes the active generation's revision, numbers and fencing token
            // next to the binding that made it active.
            _ = migrationBuilder.CreateTable(
                name: "native_dependency_active_pointers",
                columns: table => new
                {
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    GenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    RevisionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    GenerationNumber = table.Column<long>(type: "INTEGER", nullable: false),
                    PublicationSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    FencingToken = table.Column<long>(type: "INTEGER", nullable: false),
                    ActivatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    BindingId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
                },
                constraints: table =>
                {
                    // The composite primary key allows at most one active pointer per application
                    // within an account.
                    _ = table.PrimaryKey("PK_native_dependency_active_pointers", x => new { x.AccountId, x.ApplicationId });
                    // Binding ids use the 7-character 'ndbind_' prefix, so their minimum length is
                    // 8. The other identifiers follow the same rules as in the generations table.
                    _ = table.CheckConstraint(
                        "CK_native_dependency_active_pointers_identity",
                        "length(\"AccountId\") BETWEEN 5 AND 200 AND \"AccountId\" <> '*' AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"GenerationId\") BETWEEN 7 AND 200 AND substr(\"GenerationId\", 1, 6) = 'ndgen_' AND length(\"RevisionId\") BETWEEN 7 AND 200 AND substr(\"RevisionId\", 1, 6) = 'ndrev_' AND length(\"BindingId\") BETWEEN 8 AND 200 AND substr(\"BindingId\", 1, 7) = 'ndbind_'");
                    _ = table.CheckConstraint(
                        "CK_native_dependency_active_pointers_numbers",
                        "\"GenerationNumber\" >= 1 AND \"PublicationSequence\" >= 1 AND \"FencingToken\" >= 1 AND \"ActivatedAt\" >= 0");
                    // No onDelete is given here, unlike the binding table's two foreign keys. The
                    // pointer's (AccountId, GenerationId) must match an existing generation's
                    // (AccountId, Id).
                    _ = table.ForeignKey(
                        name: "FK_native_dependency_active_pointers_generation",
                        columns: x => new { x.AccountId, x.GenerationId },
                        principalTable: "native_dependency_graph_generations",
                        principalColumns: new[] { "AccountId", "Id" });
                });
            // Each row records one binding of an application to a generation, with an optional
            // previous generation and source snapshot. Both of those are nullable, and neither is
            // tied to a generation by a foreign key.
            _ = migrationBuilder.CreateTable(
                name: "native_dependency_generation_bindings",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    GenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    RevisionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PreviousGenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    BindingKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    SourceSnapshotId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    BoundAt = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    _ = table.PrimaryKey("PK_native_dependency_generation_bindings", x => x.Id);
                    _ = table.CheckConstraint(
                        "CK_native_dependency_generation_bindings_identity",
                        "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'ndbind_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"GenerationId\") BETWEEN 7 AND 200 AND substr(\"GenerationId\", 1, 6) = 'ndgen_' AND (\"PreviousGenerationId\" IS NULL OR (length(\"PreviousGenerationId\") BETWEEN 7 AND 200 AND substr(\"PreviousGenerationId\", 1, 6) = 'ndgen_'))");
                    // BindingKind is limited to three lowercase words, and its column is capped at
                    // 20 characters. BoundAt, like the other timestamps, only has to be
                    // non-negative.
                    _ = table.CheckConstraint(
                        "CK_native_dependency_generation_bindings_kind",
                        "\"BindingKind\" IN ('activate', 'rollback', 'supersede') AND \"BoundAt\" >= 0");
                    // Restrict blocks deleting a generation while any binding still names it.
                    _ = table.ForeignKey(
                        name: "FK_native_dependency_generation_bindings_generation",
                        columns: x => new { x.AccountId, x.GenerationId },
                        principalTable: "native_dependency_graph_generations",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                    // Binding rows need an existing pointer for the same account and application.
                    // Deleting that pointer deletes its bindings through the cascade.
                    _ = table.ForeignKey(
                        name: "FK_native_dependency_generation_bindings_pointer",
                        columns: x => new { x.AccountId, x.ApplicationId },
                        principalTable: "native_dependency_active_pointers",
                        principalColumns: new[] { "AccountId", "ApplicationId" },
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
