/*
 * Creates the table that records, for each account and application, which dependency-graph
 * generation is active and which is pending, along with a phase whose value decides which of those
 * two pointers must be set. Check constraints hold identifier formats, the phase-to-pointer rules
 * and timestamp ordering, and composite foreign keys tie both generation pointers to generations
 * of the same account.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations {
    public partial class AddNativeDependencyGraph : Migration {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "native_dependency_active_pointers",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", nullable: false),
                    ApplicationId = table.Column<string>(type: "TEXT", nullable: false),
                    ActiveGenerationId = table.Column<string>(type: "TEXT", nullable: true),
                    PendingGenerationId = table.Column<string>(type: "TEXT", nullable: true),
                    Phase = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_native_dependency_active_pointers", x => x.Id);
                    // At most one pointer row can exist for a given application within an account.
                    table.UniqueConstraint("AK_native_dependency_active_pointers_AccountId_ApplicationId", x => new { x.AccountId, x.ApplicationId });
                    // Exposes (AccountId, Id) as an alternate key, so composite foreign keys can
                    // target this pair.
                    table.UniqueConstraint("AK_native_dependency_active_pointers_AccountId_Id", x => new { x.AccountId, x.Id });
                    // Ids need their prefix plus at least one more character. For example,
                    // "ndptr_a" has length 7 and passes, while "ndptr_" alone has length 6 and
                    // fails. Generation ids may be null, but when set they follow the same rule
                    // with 'ndgen_'.
                    table.CheckConstraint("CK_native_dependency_active_pointers_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'ndptr_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND (\"ActiveGenerationId\" IS NULL OR (length(\"ActiveGenerationId\") BETWEEN 7 AND 200 AND substr(\"ActiveGenerationId\", 1, 6) = 'ndgen_')) AND (\"PendingGenerationId\" IS NULL OR (length(\"PendingGenerationId\") BETWEEN 7 AND 200 AND substr(\"PendingGenerationId\", 1, 6) = 'ndgen_'))");
                    // The 'candidate_pending' phase requires only a pending id and leaves the
                    // active id free to be null or set. The 'rolling_back' phase needs both ids.
                    // Revision starts at 1, and UpdatedAt may never precede CreatedAt.
                    table.CheckConstraint("CK_native_dependency_active_pointers_phase", "\"Phase\" IN ('none', 'candidate_pending', 'active', 'rolling_back') AND ((\"Phase\" = 'none' AND \"ActiveGenerationId\" IS NULL AND \"PendingGenerationId\" IS NULL) OR (\"Phase\" = 'candidate_pending' AND \"PendingGenerationId\" IS NOT NULL) OR (\"Phase\" = 'active' AND \"ActiveGenerationId\" IS NOT NULL AND \"PendingGenerationId\" IS NULL) OR (\"Phase\" = 'rolling_back' AND \"ActiveGenerationId\" IS NOT NULL AND \"PendingGenerationId\" IS NOT NULL)) AND \"Revision\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                    // Deleting an account deletes its pointer rows with it.
                    table.ForeignKey(
                        name: "FK_native_dependency_active_pointers_account",
                        column: x => x.AccountId,
                        principalTable: "accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Because the key pairs AccountId with the generation id, a pointer can only
                    // reference a generation of its own account. With Restrict, a generation
                    // cannot be deleted while a pointer references it. A null ActiveGenerationId
                    // leaves this key unchecked.
                    table.ForeignKey(
                        name: "FK_native_dependency_active_pointers_active_generation",
                        columns: x => new { x.AccountId, x.ActiveGenerationId },
                        principalTable: "native_dependency_graph_generations",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                    // The pending pointer gets the same same-account and Restrict rules, and is
                    // likewise unchecked when null.
                    table.ForeignKey(
                        name: "FK_native_dependency_active_pointers_pending_generation",
                        columns: x => new { x.AccountId, x.PendingGenerationId },
                        principalTable: "native_dependency_graph_generations",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });
        }
    }
}
