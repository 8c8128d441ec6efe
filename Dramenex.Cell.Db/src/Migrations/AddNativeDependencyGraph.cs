/*
 * Builds the relational schema for per-application native dependency graphs: consent records,
 * graph generations, the per-application pointer to active and pending generations, per-generation
 * package nodes and service bindings, and deployment-to-generation bindings. Each stored graph is
 * a generation row keyed by account, application and SHA-256 digest. Nodes and service bindings
 * hang off a generation and are deleted with it, while pointers and deployment bindings block its
 * deletion. Tables are created before anything that references them, so generations precede
 * pointers, nodes and bindings. Check constraints enforce formats in the database, so rows written
 * by any code path must already satisfy them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260925050420_AddNativeDependencyGraph")]
    public partial class AddNativeDependencyGraph : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Consents refer to a graph only by digest, not by a generation foreign key, so a
            // consent row can exist before or after any generation with that digest.
            migrationBuilder.CreateTable(
                name: "native_dependency_consents",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    GraphDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                    CapabilityDeltaJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    GrantedBy = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    GrantedAt = table.Column<long>(type: "BIGINT", nullable: false),
                    RevokedAt = table.Column<long>(type: "BIGINT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_native_dependency_consents", x => x.Id);
                    // Worked lengths: 'ndcon_' is 6 characters, so the minimum Id length of 7
                    // requires at least one character after the prefix; a digest is 'sha256:' (7)
                    // plus 64 hex characters of a SHA-256 hash, giving exactly 71.
                    table.CheckConstraint("CK_native_dependency_consents_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'ndcon_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"GraphDigest\") = 71 AND substr(\"GraphDigest\", 1, 7) = 'sha256:'");
                    // The minimum length of 2 rejects one-character JSON such as "1" while still
                    // admitting "{}" or "[]". A NULL RevokedAt marks an unrevoked grant, and a
                    // revocation time earlier than GrantedAt is rejected.
                    table.CheckConstraint("CK_native_dependency_consents_grant", "length(\"CapabilityDeltaJson\") >= 2 AND json_valid(\"CapabilityDeltaJson\") AND length(\"GrantedBy\") BETWEEN 1 AND 200 AND \"GrantedAt\" >= 0 AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"GrantedAt\")");
                    // Deleting an account removes its consent rows with it.
                    table.ForeignKey(
                        name: "FK_native_dependency_consents_account",
                        column: x => x.AccountId,
                        principalTable: "accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row is one stored graph for an account and application; the unique index
            // created below allows only one generation per digest for that pair.
            migrationBuilder.CreateTable(
                name: "native_dependency_graph_generations",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    GraphDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                    ConsumesImportsEvaluated = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_native_dependency_graph_generations", x => x.Id);
                    // The keys the foreign keys of the pointer, node and binding tables name.
                    table.UniqueConstraint("AK_native_dependency_graph_generations_AccountId_Id", x => new { x.AccountId, x.Id });
                    // Putting AccountId and ApplicationId in the referenced key means a
                    // referencing row only matches a generation of its own account and
                    // application, e.g. a pointer (acctA, app1, ndgenX) fails if ndgenX belongs to
                    // app2.
                    table.UniqueConstraint("AK_native_dependency_graph_generations_AccountId_ApplicationId_Id", x => new { x.AccountId, x.ApplicationId, x.Id });
                    // Unlike consents, the 'ndgen' prefix has 5 characters with no separator, and
                    // the minimum length of 7 requires at least two more characters after it.
                    table.CheckConstraint("CK_native_dependency_generation_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 5) = 'ndgen' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"GraphDigest\") = 71 AND substr(\"GraphDigest\", 1, 7) = 'sha256:'");
                    // Stored as an integer used as a boolean, limited to 0 or 1.
                    table.CheckConstraint("CK_native_dependency_generation_quality_booleans", "\"ConsumesImportsEvaluated\" IN (0,1)");
                    table.CheckConstraint("CK_native_dependency_generation_metadata", "\"CreatedAt\" >= 0");
                    // Restrict means an account cannot be deleted while it still owns generations;
                    // those must be removed first, which in turn requires clearing the pointers
                    // and deployment bindings that restrict generation deletion.
                    table.ForeignKey(
                        name: "FK_native_dependency_graph_generations_account",
                        column: x => x.AccountId,
                        principalTable: "accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "native_dependency_active_pointers",
                columns: table => new
                {
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    LockGeneration = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ActiveGenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    PendingGenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Phase = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                    UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows at most one pointer row per account and
                    // application.
                    table.PrimaryKey("PK_native_dependency_active_pointers", x => new { x.AccountId, x.ApplicationId });
                    table.CheckConstraint("CK_native_dependency_pointer_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200");
                    // Any other phase string is rejected on insert or update; the longest allowed
                    // value, 'migration_required', fits within the column's 24 characters.
                    table.CheckConstraint("CK_native_dependency_pointer_phase", "\"Phase\" IN ('unpublished','published','staged','migration_required','rollback_available')");
                    // Under standard foreign key rules a row whose referencing columns include a
                    // NULL is not checked, so a NULL ActiveGenerationId or PendingGenerationId is
                    // accepted; a non-NULL one must name a generation of the same account and
                    // application.
                    table.ForeignKey(
                        name: "FK_native_dependency_active_pointers_active_generation",
                        columns: x => new { x.AccountId, x.ApplicationId, x.ActiveGenerationId },
                        principalTable: "native_dependency_graph_generations",
                        principalColumns: new[] { "AccountId", "ApplicationId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_native_dependency_active_pointers_pending_generation",
                        columns: x => new { x.AccountId, x.ApplicationId, x.PendingGenerationId },
                        principalTable: "native_dependency_graph_generations",
                        principalColumns: new[] { "AccountId", "ApplicationId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                    // Deleting an account deletes its pointer rows, but the account delete still
                    // fails while generations remain because of their Restrict rule.
                    table.ForeignKey(
                        name: "FK_native_dependency_active_pointers_account",
                        column: x => x.AccountId,
                        principalTable: "accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Nodes store one resolved package per runtime identifier within a generation.
            migrationBuilder.CreateTable(
                name: "native_dependency_graph_nodes",
                columns: table => new
                {
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    GenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    RequestedVersion = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ResolvedVersion = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Rid = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    PackageDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                    IsSafe = table.Column<int>(type: "INTEGER", nullable: false),
                    JobId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CapabilitiesJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_native_dependency_graph_nodes", x => new { x.AccountId, x.GenerationId, x.PackageId, x.Rid });
                    // PackageId may contain only letters, digits, '.', '_' and '-', and must not
                    // start with '.', '_' or '-'. For example 'Foo.Bar_1' passes, while 'foo bar'
                    // (space) and '.cache' (leading dot) fail. Rid must be one of the listed
                    // values, ending in 'neutral', and IsSafe is limited to 0 or 1.
                    table.CheckConstraint("CK_native_dependency_node_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"GenerationId\") BETWEEN 7 AND 200 AND substr(\"GenerationId\", 1, 5) = 'ndgen' AND length(\"PackageId\") BETWEEN 1 AND 100 AND \"PackageId\" NOT GLOB '*[^A-Za-z0-9._-]*' AND substr(\"PackageId\", 1, 1) NOT IN ('.', '_', '-') AND \"PackageId\" <> '.' AND \"PackageId\" <> '..' AND \"Rid\" IN ('win-x64','win-arm64','linux-x64','linux-arm64','osx-x64','osx-arm64','browser-wasm','browser-wasm-threads','wasi-wasm','neutral') AND length(\"RequestedVersion\") BETWEEN 1 AND 200 AND length(\"ResolvedVersion\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:' AND length(\"JobId\") BETWEEN 1 AND 200 AND length(\"CapabilitiesJson\") >= 2 AND json_valid(\"CapabilitiesJson\") AND \"IsSafe\" IN (0,1)");
                    // Deleting a generation deletes all its nodes.
                    table.ForeignKey(
                        name: "FK_native_dependency_graph_nodes_generation",
                        columns: x => new { x.AccountId, x.GenerationId },
                        principalTable: "native_dependency_graph_generations",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Cascade);
                });

            // Service bindings record, per generation and package, a service name with its
            // consumed packages as JSON.
            migrationBuilder.CreateTable(
                name: "native_dependency_service_bindings",
                columns: table => new
                {
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    GenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ServiceName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PortName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ConsumedPackagesJson = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                    UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_native_dependency_service_bindings", x => new { x.AccountId, x.GenerationId, x.PackageId });
                    // Uses the same PackageId character and first-character rules as nodes, so at
                    // most 100 characters pass even though the column is declared longer.
                    table.CheckConstraint("CK_native_dependency_binding_evidence_shape", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"GenerationId\") BETWEEN 7 AND 200 AND substr(\"GenerationId\", 1, 5) = 'ndgen' AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 100 AND \"PackageId\" NOT GLOB '*[^A-Za-z0-9._-]*' AND substr(\"PackageId\", 1, 1) NOT IN ('.', '_', '-') AND \"PackageId\" <> '.' AND \"PackageId\" <> '..' AND length(\"ServiceName\") BETWEEN 1 AND 200 AND length(\"ConsumedPackagesJson\") >= 2 AND json_valid(\"ConsumedPackagesJson\")");
                    // Deleting a generation deletes its service bindings as well.
                    table.ForeignKey(
                        name: "FK_native_dependency_service_bindings_generation",
                        columns: x => new { x.AccountId, x.GenerationId },
                        principalTable: "native_dependency_graph_generations",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row ties one release deployment to the generation it was built or bound
            // against.
            migrationBuilder.CreateTable(
                name: "native_dependency_generation_bindings",
                columns: table => new
                {
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    DeploymentId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    GenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    BoundBy = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    BindingKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    BoundAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table =>
                {
                    // Because DeploymentId is in the key but GenerationId is not, a deployment of
                    // an application can be bound to at most one generation.
                    table.PrimaryKey("PK_native_dependency_generation_bindings", x => new { x.AccountId, x.ApplicationId, x.DeploymentId });
                    // 'deploy' is 6 characters, so the minimum length of 7 requires at least one
                    // character after it.
                    table.CheckConstraint("CK_native_dependency_binding_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"DeploymentId\") BETWEEN 7 AND 200 AND substr(\"DeploymentId\", 1, 6) = 'deploy'");
                    table.CheckConstraint("CK_native_dependency_binding_time", "\"BoundAt\" >= 0");
                    // The principal table must have a key over (AccountId, ApplicationId, Id);
                    // while a binding exists, the referenced deployment row cannot be deleted.
                    table.ForeignKey(
                        name: "FK_native_dependency_generation_bindings_deployment",
                        columns: x => new { x.AccountId, x.ApplicationId, x.DeploymentId },
                        principalTable: "release_deployments",
                        principalColumns: new[] { "AccountId", "ApplicationId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                    // Likewise a bound generation cannot be deleted until its deployment bindings
                    // are removed.
                    table.ForeignKey(
                        name: "FK_native_dependency_generation_bindings_generation",
                        columns: x => new { x.AccountId, x.ApplicationId, x.GenerationId },
                        principalTable: "native_dependency_graph_generations",
                        principalColumns: new[] { "AccountId", "ApplicationId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });

            // These two indexes let the pointers referring to a given generation of an account be
            // found without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_native_dependency_active_pointers_AccountId_ActiveGenerationId",
                table: "native_dependency_active_pointers",
                columns: new[] { "AccountId", "ActiveGenerationId" });

            migrationBuilder.CreateIndex(
                name: "IX_native_dependency_active_pointers_AccountId_PendingGenerationId",
                table: "native_dependency_active_pointers",
                columns: new[] { "AccountId", "PendingGenerationId" });

            // Lets lookups by account, application and digest also filter on RevokedAt, such as
            // finding unrevoked grants, from the index.
            migrationBuilder.CreateIndex(
                name: "IX_native_dependency_consents_Account_App_Digest_RevokedAt",
                table: "native_dependency_consents",
                columns: new[] { "AccountId", "ApplicationId", "GraphDigest", "RevokedAt" });

            // Supports listing an application's consents in grant order.
            migrationBuilder.CreateIndex(
                name: "IX_native_dependency_consents_Account_App_GrantedAt",
                table: "native_dependency_consents",
                columns: new[] { "AccountId", "ApplicationId", "GrantedAt" });

            // Supports listing an application's deployment bindings in time order.
            migrationBuilder.CreateIndex(
                name: "IX_native_dependency_generation_bindings_Account_App_BoundAt",
                table: "native_dependency_generation_bindings",
                columns: new[] { "AccountId", "ApplicationId", "BoundAt" });

            // Finds the deployments bound to a given generation.
            migrationBuilder.CreateIndex(
                name: "IX_native_dependency_generation_bindings_AccountId_GenerationId",
                table: "native_dependency_generation_bindings",
                columns: new[] { "AccountId", "GenerationId" });

            // Supports listing an application's generations in creation order.
            migrationBuilder.CreateIndex(
                name: "IX_native_dependency_graph_generations_Account_App_CreatedAt",
                table: "native_dependency_graph_generations",
                columns: new[] { "AccountId", "ApplicationId", "CreatedAt" });

            // A second generation with the same digest for the same account and application fails
            // to insert.
            migrationBuilder.CreateIndex(
                name: "UX_native_dependency_graph_generations_Account_App_Digest",
                table: "native_dependency_graph_generations",
                columns: new[] { "AccountId", "ApplicationId", "GraphDigest" },
                unique: true);

            // Covers the same columns as the node primary key, so a duplicate package and runtime
            // identifier within one generation is rejected.
            migrationBuilder.CreateIndex(
                name: "UX_native_dependency_graph_nodes_Generation_Package_Rid",
                table: "native_dependency_graph_nodes",
                columns: new[] { "AccountId", "GenerationId", "PackageId", "Rid" },
                unique: true);

            // Finds a generation's service bindings by account and generation.
            migrationBuilder.CreateIndex(
                name: "IX_native_dependency_service_bindings_AccountId_GenerationId",
                table: "native_dependency_service_bindings",
                columns: new[] { "AccountId", "GenerationId" });

            // ApplicationId is in this key but GenerationId is not, so a package can have only one
            // service binding per application across all its generations; e.g. if ndgenA of app1
            // binds 'redis', inserting a 'redis' binding for ndgenB of app1 fails.
            migrationBuilder.CreateIndex(
                name: "UX_native_dependency_service_bindings_Account_App_Package",
                table: "native_dependency_service_bindings",
                columns: new[] { "AccountId", "ApplicationId", "PackageId" },
                unique: true);
        }
    }
}
