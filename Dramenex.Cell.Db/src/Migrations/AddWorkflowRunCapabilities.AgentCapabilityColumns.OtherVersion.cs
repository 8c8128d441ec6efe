/*
 * Schema migration that adds columns to four tables (capabilities, agents, agent_health_checks,
 * agent_capabilities) and creates two new tables: workflow runs and their per-stage executions. Up
 * adds every column first, then creates workflow_runs, then workflow_stage_executions, whose
 * foreign key needs the runs table to exist already, and last the two unique indexes. Down works
 * in reverse dependency order: it drops the child table before its parent, then removes each added
 * column table by table, so every column and table Up adds is removed again. The DbContext and
 * Migration attributes bind the class to CellDbContext and give the id under which the tooling
 * records that it has run.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20261008143000_AddWorkflowRunCapabilities")]
    public partial class AddWorkflowRunCapabilities : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A non-nullable column added to a table that already has rows needs a default,
            // because PostgreSQL refuses a NOT NULL column with no value for the existing rows;
            // after this step every existing capability reads AuditScope as CellOperation.
            migrationBuilder.AddColumn<string>(
                name: "AuditScope",
                table: "capabilities",
                type: "text",
                maxLength: 32,
                nullable: false,
                defaultValue: "CellOperation");

            // Nullable text columns like this one have no length limit and no default, so every
            // row that predates the migration reads null here until something writes it; readers
            // must treat null as a normal value.
            migrationBuilder.AddColumn<string>(
                name: "BudgetJson",
                table: "capabilities",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CallerScopesJson",
                table: "capabilities",
                type: "text",
                nullable: true);

            // agent_capabilities gets a column of the same name, length and default further down,
            // so existing rows in both tables start out as ServiceCapability.
            migrationBuilder.AddColumn<string>(
                name: "CapabilityKind",
                table: "capabilities",
                type: "text",
                maxLength: 32,
                nullable: false,
                defaultValue: "ServiceCapability");

            migrationBuilder.AddColumn<string>(
                name: "ClaimsJson",
                table: "capabilities",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CredentialScopesJson",
                table: "capabilities",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DispatcherEndpointJson",
                table: "capabilities",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EffectClassesJson",
                table: "capabilities",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EffectPreviewSchemaJson",
                table: "capabilities",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EgressIntentSchemaJson",
                table: "capabilities",
                type: "text",
                nullable: true);

            // Existing capabilities are classed as Fast until updated; new rows that omit the
            // column get the same value from the database default.
            migrationBuilder.AddColumn<string>(
                name: "ExecutionClass",
                table: "capabilities",
                type: "text",
                maxLength: 32,
                nullable: false,
                defaultValue: "Fast");

            // Existing capabilities get Optional here, while the agents table gets a separate
            // boolean IdempotencyRequired that defaults to false.
            migrationBuilder.AddColumn<string>(
                name: "IdempotencyRequirement",
                table: "capabilities",
                type: "text",
                maxLength: 32,
                nullable: false,
                defaultValue: "Optional");

            migrationBuilder.AddColumn<string>(
                name: "InvocationTemplatesJson",
                table: "capabilities",
                type: "text",
                nullable: true);

            // Despite lacking a Json suffix, this column has the same shape as the Json columns:
            // unbounded, nullable text with no default.
            migrationBuilder.AddColumn<string>(
                name: "PromotionIntentRequiredIds",
                table: "capabilities",
                type: "text",
                nullable: true);

            // The matching agent_capabilities column is named QueryBindingsJson, not
            // QueryBindings; Down drops each one by its own name, so renaming either means
            // changing both Up and Down.
            migrationBuilder.AddColumn<string>(
                name: "QueryBindings",
                table: "capabilities",
                type: "text",
                nullable: true);

            // Nullable with a 120 length, so existing capabilities have no rate limit value (null)
            // rather than a default.
            migrationBuilder.AddColumn<string>(
                name: "RateLimit",
                table: "capabilities",
                type: "text",
                maxLength: 120,
                nullable: true);

            // Every pre-existing capability is marked ReadOnly by this default until it is
            // explicitly reclassified.
            migrationBuilder.AddColumn<string>(
                name: "SafetyClass",
                table: "capabilities",
                type: "text",
                maxLength: 32,
                nullable: false,
                defaultValue: "ReadOnly");

            migrationBuilder.AddColumn<string>(
                name: "SecretRequirementsJson",
                table: "capabilities",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SpiffeRequirementsJson",
                table: "capabilities",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TimeoutPolicyJson",
                table: "capabilities",
                type: "text",
                nullable: true);

            // A long maps to bigint; with no default and nullable, existing agents read null here,
            // not zero.
            migrationBuilder.AddColumn<long>(
                name: "ConcurrencyLimit",
                table: "agents",
                type: "bigint",
                nullable: true);

            // Existing agents are classed as Internal via this default.
            migrationBuilder.AddColumn<string>(
                name: "DataSensitivity",
                table: "agents",
                type: "text",
                maxLength: 32,
                nullable: false,
                defaultValue: "Internal");

            // This is the only added column with a 64 length; existing agents get
            // WorkflowExecution.
            migrationBuilder.AddColumn<string>(
                name: "HandlerPurpose",
                table: "agents",
                type: "text",
                maxLength: 64,
                nullable: false,
                defaultValue: "WorkflowExecution");

            migrationBuilder.AddColumn<string>(
                name: "HandlerVersionContract",
                table: "agents",
                type: "text",
                maxLength: 120,
                nullable: true);

            // A bool maps to PostgreSQL boolean; existing agents read false.
            migrationBuilder.AddColumn<bool>(
                name: "IdempotencyRequired",
                table: "agents",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "IdentityTokenPath",
                table: "agents",
                type: "text",
                maxLength: 512,
                nullable: true);

            // PostgreSQL has no one-byte integer type, so a byte column is stored as smallint; the
            // (byte) cast keeps the default's type matching the generic argument, and existing
            // agents get 0.
            migrationBuilder.AddColumn<byte>(
                name: "MinimumTrustLevel",
                table: "agents",
                type: "smallint",
                nullable: false,
                defaultValue: (byte)0);

            migrationBuilder.AddColumn<string>(
                name: "NetworkNamespace",
                table: "agents",
                type: "text",
                maxLength: 512,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SandboxProfileId",
                table: "agents",
                type: "text",
                maxLength: 128,
                nullable: true);

            // Existing agents receive the declared empty default rather than null, so code that
            // tests only for null will not notice rows that predate this migration.
            migrationBuilder.AddColumn<string>(
                name: "SocketPath",
                table: "agents",
                type: "text",
                maxLength: 512,
                nullable: false,
                defaultValue: "");

            // Same rule as SocketPath: non-nullable with an empty default, so rows created earlier
            // hold that default instead of null.
            migrationBuilder.AddColumn<string>(
                name: "WorkspaceRootPath",
                table: "agents",
                type: "text",
                maxLength: 512,
                nullable: false,
                defaultValue: "");

            // Health check rows already stored are tagged Dispatch by this default.
            migrationBuilder.AddColumn<string>(
                name: "CheckType",
                table: "agent_health_checks",
                type: "text",
                maxLength: 32,
                nullable: false,
                defaultValue: "Dispatch");

            // Nullable smallint holding a byte; health checks recorded before this migration read
            // null.
            migrationBuilder.AddColumn<byte>(
                name: "TimingOutcome",
                table: "agent_health_checks",
                type: "smallint",
                nullable: true);

            // Mirrors capabilities.CapabilityKind in type, length and default.
            migrationBuilder.AddColumn<string>(
                name: "CapabilityKind",
                table: "agent_capabilities",
                type: "text",
                maxLength: 32,
                nullable: false,
                defaultValue: "ServiceCapability");

            migrationBuilder.AddColumn<string>(
                name: "HandlerVersionContract",
                table: "agent_capabilities",
                type: "text",
                maxLength: 120,
                nullable: true);

            // Unbounded, nullable text; existing agent-capability links read null.
            migrationBuilder.AddColumn<string>(
                name: "QueryBindingsJson",
                table: "agent_capabilities",
                type: "text",
                nullable: true);

            // The table is new and starts empty, so its NOT NULL columns need no defaults; instead
            // every insert must supply RunId, OrganizationId, WorkflowRef, Priority, State,
            // IdempotencyKey, CreatedAt, UpdatedAt and ResolvedBinding.
            migrationBuilder.CreateTable(
                name: "workflow_runs",
                columns: table => new
                {
                    RunId = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: true),
                    WorkflowRef = table.Column<string>(type: "text", maxLength: 512, nullable: false),
                    InputPayloadJson = table.Column<string>(type: "text", nullable: true),
                    Priority = table.Column<byte>(type: "smallint", nullable: false),
                    State = table.Column<string>(type: "text", maxLength: 32, nullable: false),
                    CurrentStageId = table.Column<string>(type: "text", maxLength: 128, nullable: true),
                    DispatcherAgentId = table.Column<Guid>(type: "uuid", nullable: true),
                    CallerPrincipalId = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                    IdempotencyKey = table.Column<string>(type: "text", maxLength: 256, nullable: false),
                    AcceptedEvidenceId = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ResolvedBinding = table.Column<string>(type: "text", nullable: false),
                    Metadata = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // RunId is the column that workflow_stage_executions references, so it must be
                    // the key here.
                    table.PrimaryKey("PK_workflow_runs", x => x.RunId);
                });

            // Must come after workflow_runs: its foreign key constraint is created together with
            // the table and references workflow_runs.RunId.
            migrationBuilder.CreateTable(
                name: "workflow_stage_executions",
                columns: table => new
                {
                    StageExecutionId = table.Column<Guid>(type: "uuid", nullable: false),
                    RunId = table.Column<Guid>(type: "uuid", nullable: false),
                    StageId = table.Column<string>(type: "text", maxLength: 128, nullable: false),
                    StageIndex = table.Column<int>(type: "integer", nullable: false),
                    CapabilityId = table.Column<Guid>(type: "uuid", nullable: false),
                    WorkAssignmentId = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                    State = table.Column<string>(type: "text", maxLength: 32, nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CompletedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    OutputPayloadJson = table.Column<string>(type: "text", nullable: true),
                    Error = table.Column<string>(type: "text", nullable: true),
                    HandlerContractChecksum = table.Column<string>(type: "text", maxLength: 128, nullable: false),
                    HandlerExecutionDescriptor = table.Column<string>(type: "text", nullable: true),
                    IdempotencyKey = table.Column<string>(type: "text", maxLength: 256, nullable: false),
                    ObservedResultChecksum = table.Column<string>(type: "text", maxLength: 128, nullable: true)
                },
                constraints: table =>
                {
                    // The surrogate key identifies one execution row; uniqueness of a stage within
                    // a run is enforced separately by the RunId/StageId index below.
                    table.PrimaryKey("PK_workflow_stage_executions", x => x.StageExecutionId);
                    // With cascade, deleting a workflow_runs row deletes its stage executions in
                    // the same statement, so callers need not remove the children first; inserting
                    // an execution whose RunId has no run fails.
                    table.ForeignKey(
                        name: "FK_workflow_stage_executions_workflow_runs_RunId",
                        column: x => x.RunId,
                        principalTable: "workflow_runs",
                        principalColumn: "RunId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Idempotency is scoped per organization: inserting a second run for organization A
            // with key k1 is rejected, while organization B may also use k1. With OrganizationId
            // as the leading column, the index can also serve lookups by organization alone.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_runs_OrganizationId_IdempotencyKey",
                table: "workflow_runs",
                columns: new[] { "OrganizationId", "IdempotencyKey" },
                unique: true);

            // Each StageId may appear once per run: a second insert for run R and stage s1 fails,
            // but another run can reuse s1. With RunId leading, this index also speeds the lookups
            // the cascade delete and per-run queries make.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_stage_executions_RunId_StageId",
                table: "workflow_stage_executions",
                columns: new[] { "RunId", "StageId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The stage executions table goes first because its foreign key references
            // workflow_runs; dropping the parent first would fail on that dependency.
            migrationBuilder.DropTable(
                name: "workflow_stage_executions");

            // Dropping a table also removes its primary key and unique index, which is why Down
            // has no DropIndex calls.
            migrationBuilder.DropTable(
                name: "workflow_runs");

            // Dropping columns discards whatever data they hold; running Up again restores the
            // columns only with their defaults or null, not the earlier values.
            migrationBuilder.DropColumn(
                name: "AuditScope",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "BudgetJson",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "CallerScopesJson",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "CapabilityKind",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "ClaimsJson",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "CredentialScopesJson",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "DispatcherEndpointJson",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "EffectClassesJson",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "EffectPreviewSchemaJson",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "EgressIntentSchemaJson",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "ExecutionClass",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "IdempotencyRequirement",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "InvocationTemplatesJson",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "PromotionIntentRequiredIds",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "QueryBindings",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "RateLimit",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "SafetyClass",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "SecretRequirementsJson",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "SpiffeRequirementsJson",
                table: "capabilities");

            migrationBuilder.DropColumn(
                name: "TimeoutPolicyJson",
                table: "capabilities");

            // The agents columns are removed in the same order Up added them, each by its exact
            // name.
            migrationBuilder.DropColumn(
                name: "ConcurrencyLimit",
                table: "agents");

            migrationBuilder.DropColumn(
                name: "DataSensitivity",
                table: "agents");

            migrationBuilder.DropColumn(
                name: "HandlerPurpose",
                table: "agents");

            migrationBuilder.DropColumn(
                name: "HandlerVersionContract",
                table: "agents");

            migrationBuilder.DropColumn(
                name: "IdempotencyRequired",
                table: "agents");

            migrationBuilder.DropColumn(
                name: "IdentityTokenPath",
                table: "agents");

            migrationBuilder.DropColumn(
                name: "MinimumTrustLevel",
                table: "agents");

            migrationBuilder.DropColumn(
                name: "NetworkNamespace",
                table: "agents");

            migrationBuilder.DropColumn(
                name: "SandboxProfileId",
                table: "agents");

            migrationBuilder.DropColumn(
                name: "SocketPath",
                table: "agents");

            migrationBuilder.DropColumn(
                name: "WorkspaceRootPath",
                table: "agents");

            // Both health check columns go here; their stored values are lost.
            migrationBuilder.DropColumn(
                name: "CheckType",
                table: "agent_health_checks");

            migrationBuilder.DropColumn(
                name: "TimingOutcome",
                table: "agent_health_checks");

            // The name here must match the one used in Up; the QueryBindingsJson drop below
            // likewise differs from the capabilities column QueryBindings.
            migrationBuilder.DropColumn(
                name: "CapabilityKind",
                table: "agent_capabilities");

            migrationBuilder.DropColumn(
                name: "HandlerVersionContract",
                table: "agent_capabilities");

            migrationBuilder.DropColumn(
                name: "QueryBindingsJson",
                table: "agent_capabilities");
        }
    }
}
