/*
 * Extends the SQLite schema for workflow graphs. It adds nullable columns to existing tables and
 * creates a draft-run log with its entries, plus a group of stage-centred tables with their
 * indexes. It also links DataStatements to DataStatementKinds and inserts kind rows. All of the
 * work sits in the single Up override: EF Core's migration runner passes it a MigrationBuilder
 * that records each operation in the order written. Each new table is created after every table
 * its foreign keys point at, and all indexes come after the tables they cover. Several structures
 * are stored as serialized JSON in plain TEXT columns, while stages, transitions, coordinates and
 * geneses get their own relational rows keyed by GUIDs stored as TEXT.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Sqlite.Metadata.Internal;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20261005231709_AddWorkflowVNextDraftRunLogs")]
    public partial class AddWorkflowVNextDraftRunLogs : Migration
    {
        /// <summary>
        /// Runs when the migration is applied, turning each builder call below into one schema
        /// operation in written order. Keep that order when editing: parents such as WorkflowStages
        /// and WorkflowDraftRunLogs must exist before the tables that reference them, and indexes
        /// must follow their tables.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so every WorkflowRuns row that existed before this
            // migration reads NULL here until code writes a value.
            migrationBuilder.AddColumn<int>(
                name: "RunRetentionStageVersion",
                table: "WorkflowRuns",
                type: "INTEGER",
                nullable: true);

            // The maxLength of 64 is kept in the model, but the emitted column type is plain TEXT
            // and SQLite does not enforce a length on TEXT, so the cap holds only where the
            // application checks it.
            migrationBuilder.AddColumn<string>(
                name: "RunRetentionStageCode",
                table: "WorkflowRuns",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // First of ten serialized-JSON columns added to WorkflowGraphs. Each is nullable, so
            // graphs saved earlier read NULL rather than an empty JSON value, and any reader must
            // treat NULL as absent.
            migrationBuilder.AddColumn<string>(
                name: "UnresolvedIntentsJson",
                table: "WorkflowGraphs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "StagesJson",
                table: "WorkflowGraphs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "StageRetentionPoliciesJson",
                table: "WorkflowGraphs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SelectedAlternativesJson",
                table: "WorkflowGraphs",
                type: "TEXT",
                nullable: true);

            // A column with the same name is added to WorkflowCompiledContracts further down. The
            // two are independent columns, and nothing in the schema keeps their contents in step.
            migrationBuilder.AddColumn<string>(
                name: "ProofSpinesJson",
                table: "WorkflowGraphs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ImplicitStageGenesJson",
                table: "WorkflowGraphs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ImplicitRequirementGenesJson",
                table: "WorkflowGraphs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ForkPointsJson",
                table: "WorkflowGraphs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ElaborationsJson",
                table: "WorkflowGraphs",
                type: "TEXT",
                nullable: true);

            // Last of the WorkflowGraphs JSON columns. No index is created on any of them, so a
            // query that filters on their content scans the table.
            migrationBuilder.AddColumn<string>(
                name: "CompositeBindingsJson",
                table: "WorkflowGraphs",
                type: "TEXT",
                nullable: true);

            // Nullable like the graph-side ProofSpinesJson, so existing compiled contracts read
            // NULL.
            migrationBuilder.AddColumn<string>(
                name: "ProofSpinesJson",
                table: "WorkflowCompiledContracts",
                type: "TEXT",
                nullable: true);

            // Models gains two nullable TEXT columns with no length, both NULL on existing rows.
            migrationBuilder.AddColumn<string>(
                name: "LayoutProfile",
                table: "Models",
                type: "TEXT",
                nullable: true);

            // DerivationKind is also added to Actions below; the two columns are separate and
            // unconstrained.
            migrationBuilder.AddColumn<string>(
                name: "DerivationKind",
                table: "Models",
                type: "TEXT",
                nullable: true);

            // First of four nullable TEXT columns on Actions. None is indexed or constrained, so
            // the database accepts any text or NULL in them.
            migrationBuilder.AddColumn<string>(
                name: "OriginWorkflowName",
                table: "Actions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OriginInputName",
                table: "Actions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DerivationKind",
                table: "Actions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ApplyDerivationPolicy",
                table: "Actions",
                type: "TEXT",
                nullable: true);

            // Parent table for draft-run log entries. WorkflowGraphId is indexed below but has no
            // foreign key, so the database neither checks that the graph exists nor removes these
            // rows when a graph is deleted. CreatedAtUtc is required, while StartedAtUtc and
            // CompletedAtUtc are nullable, so a row can exist before a run starts or finishes.
            migrationBuilder.CreateTable(
                name: "WorkflowDraftRunLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkflowGraphId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RootAnnotation = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    State = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Station = table.Column<string>(type: "TEXT", nullable: false),
                    StageManifestJson = table.Column<string>(type: "TEXT", nullable: true),
                    PolicyEvaluationJson = table.Column<string>(type: "TEXT", nullable: true),
                    DiagnosticMessage = table.Column<string>(type: "TEXT", nullable: true),
                    StartedAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CompletedAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // No database default is declared for the GUID Id, so every insert has to
                    // supply one.
                    table.PrimaryKey("PK_WorkflowDraftRunLogs", x => x.Id);
                });

            // Created ahead of the four tables that reference it. Code is made unique per graph by
            // an index below. The hash-like columns share the 64 model cap, and RequiredAt and
            // CompletedAt stay NULL until set.
            migrationBuilder.CreateTable(
                name: "WorkflowStages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkflowGraphId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    CodeHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    ContractVersion = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    BindingKind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    CreationKind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    RequiredAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CompletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ArtifactHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    VerdictCode = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    GenesisHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    SpineOccurrenceHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    IterationPath = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkflowStages", x => x.Id);
                    // Cascade means deleting a WorkflowGraphs row also deletes all of its stages.
                    table.ForeignKey(
                        name: "FK_WorkflowStages_WorkflowGraphs_WorkflowGraphId",
                        column: x => x.WorkflowGraphId,
                        principalTable: "WorkflowGraphs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The Sqlite:Autoincrement annotation makes Id an AUTOINCREMENT integer key, so SQLite
            // assigns it when an insert omits it and never reuses the id of a deleted row. The
            // seen timestamps and OccurrenceCount sit beside the unique triple indexed below.
            migrationBuilder.CreateTable(
                name: "WorkflowDraftRunLogEntries",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DraftRunLogId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: false),
                    FirstSeenAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastSeenAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    OccurrenceCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkflowDraftRunLogEntries", x => x.Id);
                    // Cascade: deleting a draft-run log removes all of its entries.
                    table.ForeignKey(
                        name: "FK_WorkflowDraftRunLogEntries_WorkflowDraftRunLogs_DraftRunLogId",
                        column: x => x.DraftRunLogId,
                        principalTable: "WorkflowDraftRunLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each elaboration coordinate belongs to one graph and optionally to one stage. All
            // four hash columns and VerdictCode are required.
            migrationBuilder.CreateTable(
                name: "WorkflowElaborationCoordinates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkflowGraphId = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkflowStageId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ElaborationOccurrenceHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    RequirementGraphHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    ImplementationGraphHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    ConformanceEvidenceHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    VerdictCode = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    IterationPath = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkflowElaborationCoordinates", x => x.Id);
                    // Cascade from the graph, so deleting the graph deletes its elaboration
                    // coordinates.
                    table.ForeignKey(
                        name: "FK_WorkflowElaborationCoordinates_WorkflowGraphs_WorkflowGraphId",
                        column: x => x.WorkflowGraphId,
                        principalTable: "WorkflowGraphs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // SetNull keeps the coordinate when its stage is deleted and clears
                    // WorkflowStageId. This works only because that column is nullable.
                    table.ForeignKey(
                        name: "FK_WorkflowElaborationCoordinates_WorkflowStages_WorkflowStageId",
                        column: x => x.WorkflowStageId,
                        principalTable: "WorkflowStages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Links a predecessor stage to a successor stage within a graph. Either end may be
            // NULL, and Code is required.
            migrationBuilder.CreateTable(
                name: "WorkflowStageTransitions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkflowGraphId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PredecessorStageId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SuccessorStageId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Label = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    SourcePath = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkflowStageTransitions", x => x.Id);
                    // Cascade: deleting a graph deletes its transitions.
                    table.ForeignKey(
                        name: "FK_WorkflowStageTransitions_WorkflowGraphs_WorkflowGraphId",
                        column: x => x.WorkflowGraphId,
                        principalTable: "WorkflowGraphs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict: a stage cannot be deleted while any transition names it as
                    // predecessor, so those transitions must be removed or repointed first.
                    table.ForeignKey(
                        name: "FK_WorkflowStageTransitions_WorkflowStages_PredecessorStageId",
                        column: x => x.PredecessorStageId,
                        principalTable: "WorkflowStages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The same Restrict rule applies to a stage named as successor.
                    table.ForeignKey(
                        name: "FK_WorkflowStageTransitions_WorkflowStages_SuccessorStageId",
                        column: x => x.SuccessorStageId,
                        principalTable: "WorkflowStages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Tracks requirement geneses per graph with an optional stage. Status is required,
            // while RequirementAssertionHash, ResumePointer and CompletedAt stay NULL until
            // filled.
            migrationBuilder.CreateTable(
                name: "WorkflowImplicitRequirementGeneses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkflowGraphId = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkflowStageId = table.Column<Guid>(type: "TEXT", nullable: true),
                    GenesisHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    SiteKind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    RequirementAssertionHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    ResumePointer = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CompletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkflowImplicitRequirementGeneses", x => x.Id);
                    // Cascade: deleting a graph deletes its geneses.
                    table.ForeignKey(
                        name: "FK_WorkflowImplicitRequirementGeneses_WorkflowGraphs_WorkflowGraphId",
                        column: x => x.WorkflowGraphId,
                        principalTable: "WorkflowGraphs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // SetNull: deleting a stage keeps its geneses but clears their
                    // WorkflowStageId.
                    table.ForeignKey(
                        name: "FK_WorkflowImplicitRequirementGeneses_WorkflowStages_WorkflowStageId",
                        column: x => x.WorkflowStageId,
                        principalTable: "WorkflowStages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Unlike the elaboration coordinates, WorkflowStageId here is required, so every proof
            // coordinate must name a stage.
            migrationBuilder.CreateTable(
                name: "WorkflowProofCoordinates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkflowGraphId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProofSpineCode = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    WorkflowStageId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SpineOccurrenceHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    IterationPath = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkflowProofCoordinates", x => x.Id);
                    // Cascade from the graph.
                    table.ForeignKey(
                        name: "FK_WorkflowProofCoordinates_WorkflowGraphs_WorkflowGraphId",
                        column: x => x.WorkflowGraphId,
                        principalTable: "WorkflowGraphs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict together with the non-null column: a stage cannot be deleted while
                    // any proof coordinate points at it, and the coordinate cannot be detached by
                    // nulling.
                    table.ForeignKey(
                        name: "FK_WorkflowProofCoordinates_WorkflowStages_WorkflowStageId",
                        column: x => x.WorkflowStageId,
                        principalTable: "WorkflowStages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Indexes are created only after every table above exists.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowDraftRunLogEntries_DraftRunLogId",
                table: "WorkflowDraftRunLogEntries",
                column: "DraftRunLogId");

            // Unique triple. For example, a second insert for the same log with Type "Error" and
            // the same Code fails, so a repeated message must update the existing row (its
            // OccurrenceCount and LastSeenAtUtc) instead of inserting another.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowDraftRunLogEntries_DraftRunLogId_Type_Code",
                table: "WorkflowDraftRunLogEntries",
                columns: new[] { "DraftRunLogId", "Type", "Code" },
                unique: true);

            // Speeds lookups of logs by graph; it is not unique, so a graph can have any number of
            // logs.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowDraftRunLogs_WorkflowGraphId",
                table: "WorkflowDraftRunLogs",
                column: "WorkflowGraphId");

            // ElaborationOccurrenceHash is unique within a graph but may repeat across graphs.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowElaborationCoordinates_WorkflowGraphId_ElaborationOccurrenceHash",
                table: "WorkflowElaborationCoordinates",
                columns: new[] { "WorkflowGraphId", "ElaborationOccurrenceHash" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_WorkflowElaborationCoordinates_WorkflowStageId",
                table: "WorkflowElaborationCoordinates",
                column: "WorkflowStageId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkflowImplicitRequirementGeneses_WorkflowGraphId",
                table: "WorkflowImplicitRequirementGeneses",
                column: "WorkflowGraphId");

            // GenesisHash is unique per graph: inserting the same hash twice for one graph fails,
            // while two graphs may share a hash.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowImplicitRequirementGeneses_WorkflowGraphId_GenesisHash",
                table: "WorkflowImplicitRequirementGeneses",
                columns: new[] { "WorkflowGraphId", "GenesisHash" },
                unique: true);

            // Non-unique index for finding a graph's geneses by Status.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowImplicitRequirementGeneses_WorkflowGraphId_Status",
                table: "WorkflowImplicitRequirementGeneses",
                columns: new[] { "WorkflowGraphId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_WorkflowImplicitRequirementGeneses_WorkflowStageId",
                table: "WorkflowImplicitRequirementGeneses",
                column: "WorkflowStageId");

            // SpineOccurrenceHash is unique within a graph.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowProofCoordinates_WorkflowGraphId_SpineOccurrenceHash",
                table: "WorkflowProofCoordinates",
                columns: new[] { "WorkflowGraphId", "SpineOccurrenceHash" },
                unique: true);

            // Non-unique, so one stage may carry several proof coordinates in the same graph.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowProofCoordinates_WorkflowGraphId_WorkflowStageId",
                table: "WorkflowProofCoordinates",
                columns: new[] { "WorkflowGraphId", "WorkflowStageId" });

            migrationBuilder.CreateIndex(
                name: "IX_WorkflowProofCoordinates_WorkflowStageId",
                table: "WorkflowProofCoordinates",
                column: "WorkflowStageId");

            // Stage Code is unique only within a graph. Two graphs may each have a stage with the
            // same code, but one graph cannot have two.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowStages_WorkflowGraphId_Code",
                table: "WorkflowStages",
                columns: new[] { "WorkflowGraphId", "Code" },
                unique: true);

            // Single-column indexes on each transition end let lookups by stage, such as the
            // Restrict checks when a stage is deleted, avoid scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowStageTransitions_PredecessorStageId",
                table: "WorkflowStageTransitions",
                column: "PredecessorStageId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkflowStageTransitions_SuccessorStageId",
                table: "WorkflowStageTransitions",
                column: "SuccessorStageId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkflowStageTransitions_WorkflowGraphId",
                table: "WorkflowStageTransitions",
                column: "WorkflowGraphId");

            // Composite indexes serve lookups of a graph's transitions by either end.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowStageTransitions_WorkflowGraphId_PredecessorStageId",
                table: "WorkflowStageTransitions",
                columns: new[] { "WorkflowGraphId", "PredecessorStageId" });

            migrationBuilder.CreateIndex(
                name: "IX_WorkflowStageTransitions_WorkflowGraphId_SuccessorStageId",
                table: "WorkflowStageTransitions",
                columns: new[] { "WorkflowGraphId", "SuccessorStageId" });

            // Indexes on the existing DataStatements table. All three are non-unique, so they add
            // no new duplicate rule.
            migrationBuilder.CreateIndex(
                name: "IX_DataStatements_ActionId_DataStatementKindId_IsInput_Name",
                table: "DataStatements",
                columns: new[] { "ActionId", "DataStatementKindId", "IsInput", "Name" });

            migrationBuilder.CreateIndex(
                name: "IX_DataStatements_WorkflowId_Ordinal",
                table: "DataStatements",
                columns: new[] { "WorkflowId", "Ordinal" });

            migrationBuilder.CreateIndex(
                name: "IX_DataStatements_IsInput_PositionMode_IsMultiple",
                table: "DataStatements",
                columns: new[] { "IsInput", "PositionMode", "IsMultiple" });

            // Restrict: a DataStatementKinds row cannot be deleted while any DataStatements row
            // references it.
            migrationBuilder.AddForeignKey(
                name: "FK_DataStatements_DataStatementKinds_DataStatementKindId",
                table: "DataStatements",
                column: "DataStatementKindId",
                principalTable: "DataStatementKinds",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Inserts kind rows through raw SQL with fixed Id strings, names and descriptions, all
            // with the same CreatedUtc and ModifiedUtc text. Because this is plain SQL, the rows
            // are not part of the EF model's seed data and run exactly as written when the
            // migration is applied.
            migrationBuilder.Sql(
                """
                INSERT INTO "DataStatementKinds" ("Id", "Name", "Description", "CreatedUtc", "ModifiedUtc")
                VALUES
                    ('bb1981c7-fb87-41a3-b0nnf-7ee7298c34d2', 'Note', 'Authored continuity note', '2026-07-05 00:00:00+00:00', '2026-07-05 00:00:00+00:00'),
                    ('bb1981c7-fb87-41a3-b0d0f-7ee7298c34d2', 'Stage', 'First-class spine-path address', '2026-07-05 00:00:00+00:00', '2026-07-05 00:00:00+00:00'),
                    ('bb1981c7-fb87-41a3-b0d1f-7ee7298c34d2', 'Requirement', 'Declared need', '2026-07-05 00:00:00+00:00', '2026-07-05 00:00:00+00:00'),
                    ('bb1981c7-fb87-41a3-b0d2f-7ee7298c34d2', 'Evidence', 'Acceptance-critical evidence', '2026-07-05 00:00:00+00:00', '2026-07-05 00:00:00+00:00'),
                    ('bb1981c7-fb87-41a3-b0d3f-7ee7298c34d2', 'Artifact', 'Materialized resource', '2026-07-05 00:00:00+00:00', '2026-07-05 00:00:00+00:00'),
                    ('bb1981c7-fb87-41a3-b0d4f-7ee7298c34d2', 'Verification', 'Verification verdict', '2026-07-05 00:00:00+00:00', '2026-07-05 00:00:00+00:00'),
                    ('bb1981c7-fb87-41a3-b0d5f-7ee7298c34d2', 'Selector', 'Bounded selector declaration', '2026-07-05 00:00:00+00:00', '2026-07-05 00:00:00+00:00'),
                    ('bb1981c7-fb87-41a3-b0d6f-7ee7298c34d2', 'Preconditions', 'Gate ensures witness', '2026-07-05 00:00:00+00:00', '2026-07-05 00:00:00+00:00'),
                    ('bb1981c7-fb87-41a3-b0d7f-7ee7298c34d2', 'Conformance', 'Conformance verdict', '2026-07-05 00:00:00+00:00', '2026-07-05 00:00:00+00:00'),
                    ('bb1981c7-fb87-41a3-b0nnf-7ee7298c34d2', 'Expression', 'Expression evaluation', '2026-07-05 00:00:00+00:00', '2026-07-05 00:00:00+00:00'),
                    ('bb1981c7-fb87-41a3-b0nnf-7ee7298c34d2', 'Invariant', 'Invariant', '2026-07-05 00:00:00+00:00', '2026-07-05 00:00:00+00:00'),
                    ('bb1981c7-fb87-41a3-b0nnf-7ee7298c34d2', 'Composite', 'Composite', '2026-07-05 00:00:00+00:00', '2026-07-05 00:00:00+00:00');
                """);
        }
    }
}
