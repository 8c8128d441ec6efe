/*
 * Up creates nineteen PostgreSQL tables for workflow claims, heartbeats, receipts, zero-effect
 * proofs, repair, quarantine, completion gates, administrative operations and protocol messages,
 * then adds their indexes; Down drops the same nineteen tables. Most tables are linked to each
 * other only through text identifier columns that the database doesn't check. Five foreign keys
 * tie child tables to parents: read grants to dependency snapshots, artifact grants to repair
 * handoffs, barrier acknowledgements and state transitions to administrative operations, and
 * messages to idempotency records. Up creates each parent before its child, and Down drops each
 * child before its parent, because a foreign key can't name a table that doesn't exist and a
 * referenced table can't be dropped while the constraint remains. Unique indexes carry most of the
 * duplicate rules, such as one claim per step attempt, worker run and registration version.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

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
            // Administrative operations keyed by OperationId. EnvironmentId, CompletedAt and
            // RollbackRepairPlanId are the nullable columns, so a row can exist before it has a
            // completion time or a rollback plan. timestamp(3) keeps milliseconds only: a DateTime
            // of 10:15:30.1234567 is read back as 10:15:30.123, so code that compares a stored
            // time with an in-memory one must allow for the lost ticks.
            migrationBuilder.CreateTable(
                name: "cell_administrative_operations",
                columns: table => new
                {
                    OperationId = table.Column<string>(type: "text", nullable: false),
                    OperationClass = table.Column<string>(type: "text", nullable: false),
                    State = table.Column<string>(type: "text", nullable: false),
                    TenantId = table.Column<string>(type: "text", nullable: false),
                    ActorId = table.Column<string>(type: "text", nullable: false),
                    EnvironmentId = table.Column<string>(type: "text", nullable: true),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: false),
                    DefinitionFingerprint = table.Column<string>(type: "text", nullable: false),
                    StartedAt = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    CompletedAt = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: true),
                    RollbackRepairPlanId = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The text OperationId is the parent key for both barrier acknowledgements and
                    // state transitions, so renaming it or changing its type means changing those
                    // two foreign keys as well.
                    table.PrimaryKey("PK_cell_administrative_operations", x => x.OperationId);
                });

            // Each evaluation row records what it was computed from: aggregate, policy and
            // execution revisions, a reducer checkpoint, an input watermark range and one hash per
            // input set. Every hash column is NOT NULL while the two JSON columns, CorrelationId
            // and the close actor and time are nullable, so an insert must supply every hash even
            // when the JSON detail is left out.
            migrationBuilder.CreateTable(
                name: "cell_completion_gate_evaluations",
                columns: table => new
                {
                    EvaluationId = table.Column<string>(type: "text", nullable: false),
                    ExecutionId = table.Column<string>(type: "text", nullable: false),
                    AggregateVersion = table.Column<long>(type: "bigint", nullable: false),
                    PolicyVersion = table.Column<long>(type: "bigint", nullable: false),
                    State = table.Column<string>(type: "text", nullable: false),
                    ClosedBy = table.Column<string>(type: "text", nullable: false),
                    ClosedByActorId = table.Column<string>(type: "text", nullable: true),
                    ClosedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: true),
                    RequestHash = table.Column<string>(type: "text", nullable: false),
                    ExecutionRevision = table.Column<long>(type: "bigint", nullable: false),
                    ReducerCheckpointId = table.Column<string>(type: "text", nullable: false),
                    InputLowWatermark = table.Column<long>(type: "bigint", nullable: false),
                    InputHighWatermark = table.Column<long>(type: "bigint", nullable: false),
                    CompletedStepsHash = table.Column<string>(type: "text", nullable: false),
                    ExpectedStepsHash = table.Column<string>(type: "text", nullable: false),
                    FailedStepsHash = table.Column<string>(type: "text", nullable: false),
                    OpenWaitsHash = table.Column<string>(type: "text", nullable: false),
                    ActiveRepairsHash = table.Column<string>(type: "text", nullable: false),
                    DownstreamHandoffsHash = table.Column<string>(type: "text", nullable: false),
                    TerminalCausesHash = table.Column<string>(type: "text", nullable: false),
                    FacetsHash = table.Column<string>(type: "text", nullable: false),
                    DecisionReasonsHash = table.Column<string>(type: "text", nullable: false),
                    EvaluatedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    DecisionReasonsJson = table.Column<string>(type: "text", nullable: true),
                    FacetsJson = table.Column<string>(type: "text", nullable: true),
                    CorrelationId = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // EvaluationId is the row key; a separate unique index on ExecutionId and
                    // AggregateVersion further limits each execution to one evaluation per
                    // aggregate version.
                    table.PrimaryKey("PK_cell_completion_gate_evaluations", x => x.EvaluationId);
                });

            // Snapshot rows for dependency references. Every column is NOT NULL, including the
            // boolean RequiredForCompletion and the bigint FrozenAggregateVersion, so a row can't
            // be written with any field missing.
            migrationBuilder.CreateTable(
                name: "cell_dependency_reference_snapshots",
                columns: table => new
                {
                    DependencyReferenceId = table.Column<string>(type: "text", nullable: false),
                    DependencyKey = table.Column<string>(type: "text", nullable: false),
                    DependencyVersion = table.Column<string>(type: "text", nullable: false),
                    DependencyPath = table.Column<string>(type: "text", nullable: false),
                    ArtifactType = table.Column<string>(type: "text", nullable: false),
                    SchemaVersion = table.Column<string>(type: "text", nullable: false),
                    ProducerCapabilityId = table.Column<string>(type: "text", nullable: false),
                    WriterCapabilityId = table.Column<string>(type: "text", nullable: false),
                    AccessMode = table.Column<string>(type: "text", nullable: false),
                    RequiredForCompletion = table.Column<bool>(type: "boolean", nullable: false),
                    SnapshotHash = table.Column<string>(type: "text", nullable: false),
                    CapturedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    FrozenAggregateVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // DependencyReferenceId is the column that read grants point at. Their foreign
                    // key uses Restrict, so a snapshot row can't be deleted while any grant still
                    // references it.
                    table.PrimaryKey("PK_cell_dependency_reference_snapshots", x => x.DependencyReferenceId);
                });

            // Policy rows per capability version. RequiredReconciler and ExternalReferenceKind are
            // the two nullable columns; the rest must be set on insert. DefinitionFingerprint gets
            // a non-unique index below, so several policy versions may share one fingerprint.
            migrationBuilder.CreateTable(
                name: "cell_effect_uncertainty_policies",
                columns: table => new
                {
                    PolicyVersionId = table.Column<string>(type: "text", nullable: false),
                    CapabilityId = table.Column<string>(type: "text", nullable: false),
                    CapabilityVersion = table.Column<string>(type: "text", nullable: false),
                    IdempotencyMode = table.Column<string>(type: "text", nullable: false),
                    ResponseRecall = table.Column<string>(type: "text", nullable: false),
                    RedispatchPolicy = table.Column<string>(type: "text", nullable: false),
                    RequiredReconciler = table.Column<string>(type: "text", nullable: true),
                    ExternalReferenceKind = table.Column<string>(type: "text", nullable: true),
                    DefinitionFingerprint = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // PolicyVersionId is the key here and also gets its own named unique index
                    // further down.
                    table.PrimaryKey("PK_cell_effect_uncertainty_policies", x => x.PolicyVersionId);
                });

            // A claim row holds the versions and fingerprints a worker run had when it took a step
            // attempt, plus three required times (ClaimedAtUtc, RenewBy, DeadlineAt) and a State.
            // Expiry, abandonment, repair release, broker admission and dispatch fields are all
            // nullable, so the row can be written at claim time and those columns set later.
            // ActiveClaimLimit is a 32-bit integer while the version columns are 64-bit.
            migrationBuilder.CreateTable(
                name: "cell_protocol_claims",
                columns: table => new
                {
                    ProtocolClaimId = table.Column<string>(type: "text", nullable: false),
                    StepAttemptId = table.Column<string>(type: "text", nullable: false),
                    WorkerRunId = table.Column<string>(type: "text", nullable: false),
                    WorkerRunRegistrationVersion = table.Column<long>(type: "bigint", nullable: false),
                    CapabilityVersionId = table.Column<string>(type: "text", nullable: false),
                    CapabilityVersion = table.Column<string>(type: "text", nullable: false),
                    CapabilityAssignmentVersion = table.Column<long>(type: "bigint", nullable: false),
                    PluginVersionFingerprint = table.Column<string>(type: "text", nullable: false),
                    AssignmentPolicyVersion = table.Column<long>(type: "bigint", nullable: false),
                    BrokerPolicyVersion = table.Column<long>(type: "bigint", nullable: false),
                    ActiveClaimLimit = table.Column<int>(type: "integer", nullable: false),
                    EffectIsolationMode = table.Column<string>(type: "text", nullable: true),
                    EffectIdempotencyMode = table.Column<string>(type: "text", nullable: true),
                    ResponseRecallMode = table.Column<string>(type: "text", nullable: true),
                    EffectTimeoutObservability = table.Column<string>(type: "text", nullable: true),
                    DangerousEffectPolicy = table.Column<string>(type: "text", nullable: true),
                    ClaimedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    RenewBy = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    DeadlineAt = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    State = table.Column<string>(type: "text", nullable: false),
                    ExpiredAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: true),
                    AbandonedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: true),
                    AbandonReasonCodesJson = table.Column<string>(type: "text", nullable: true),
                    RepairReleaseState = table.Column<string>(type: "text", nullable: true),
                    RepairReleaseCode = table.Column<string>(type: "text", nullable: true),
                    RepairBlockingReferencesJson = table.Column<string>(type: "text", nullable: true),
                    ProtocolDefinitionSha256 = table.Column<string>(type: "text", nullable: true),
                    ProtocolUen = table.Column<string>(type: "text", nullable: true),
                    ExactVersionSetFingerprint = table.Column<string>(type: "text", nullable: true),
                    PluginAdmissionFingerprint = table.Column<string>(type: "text", nullable: true),
                    EffectLeaseRequirementsJson = table.Column<string>(type: "text", nullable: true),
                    NegotiatedCapabilitiesFingerprint = table.Column<string>(type: "text", nullable: true),
                    BrokerAdmissionIdempotencyKey = table.Column<string>(type: "text", nullable: true),
                    BrokerAdmissionId = table.Column<string>(type: "text", nullable: true),
                    WorkerDispatchLedgerEntryId = table.Column<string>(type: "text", nullable: true),
                    BrokerAdmittedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: true),
                    WorkerDispatchedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: true)
                },
                constraints: table =>
                {
                    // ProtocolClaimId is the row key. Heartbeats, receipts, zero-effect proofs,
                    // read grants and external reference opinions carry this id as plain text with
                    // no foreign key, so deleting a claim neither removes nor blocks those rows.
                    table.PrimaryKey("PK_cell_protocol_claims", x => x.ProtocolClaimId);
                });

            // Sequence is a bigserial, so PostgreSQL fills it from its own sequence on insert and
            // the writer leaves it unset. Each heartbeat repeats the claim's version and
            // fingerprint columns and its RenewBy and DeadlineAt, so those values can be compared
            // with the claim row. The three JSON-like text columns are nullable.
            migrationBuilder.CreateTable(
                name: "cell_protocol_heartbeats",
                columns: table => new
                {
                    Sequence = table.Column<long>(type: "bigserial", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ProtocolHeartbeatId = table.Column<string>(type: "text", nullable: false),
                    StepAttemptId = table.Column<string>(type: "text", nullable: false),
                    WorkerRunId = table.Column<string>(type: "text", nullable: false),
                    WorkerRunRegistrationVersion = table.Column<long>(type: "bigint", nullable: false),
                    ProtocolClaimId = table.Column<string>(type: "text", nullable: false),
                    HeartbeatSequence = table.Column<long>(type: "bigint", nullable: false),
                    ObservedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    RenewBy = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    DeadlineAt = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    CapabilityAssignmentVersion = table.Column<long>(type: "bigint", nullable: false),
                    PluginVersionFingerprint = table.Column<string>(type: "text", nullable: false),
                    AssignmentPolicyVersion = table.Column<long>(type: "bigint", nullable: false),
                    BrokerPolicyVersion = table.Column<long>(type: "bigint", nullable: false),
                    NegotiatedCapabilitiesFingerprint = table.Column<string>(type: "text", nullable: false),
                    ActivePluginInstanceHashesJson = table.Column<string>(type: "text", nullable: true),
                    ActiveTransportGenerations = table.Column<string>(type: "text", nullable: true),
                    LifecycleNamespaceGenerationsJson = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the database-assigned Sequence, not ProtocolHeartbeatId.
                    // Uniqueness of the heartbeat id, and of ProtocolClaimId with
                    // HeartbeatSequence, comes from separate unique indexes defined below.
                    table.PrimaryKey("PK_cell_protocol_heartbeats", x => x.Sequence);
                });

            // Receipts also take a bigserial Sequence as their key. PayloadSha256 and both
            // hash-set fingerprints are required; only SafeRedactedPayloadSummaryJson may be null.
            migrationBuilder.CreateTable(
                name: "cell_protocol_receipts",
                columns: table => new
                {
                    Sequence = table.Column<long>(type: "bigserial", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ProtocolReceiptId = table.Column<string>(type: "text", nullable: false),
                    StepAttemptId = table.Column<string>(type: "text", nullable: false),
                    ProtocolClaimId = table.Column<string>(type: "text", nullable: false),
                    ProtocolMessageId = table.Column<string>(type: "text", nullable: false),
                    ResultId = table.Column<string>(type: "text", nullable: false),
                    AcknowledgedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    PayloadSha256 = table.Column<string>(type: "text", nullable: false),
                    ExpectedHashSetFingerprint = table.Column<string>(type: "text", nullable: false),
                    VerifiedHashSetFingerprint = table.Column<string>(type: "text", nullable: false),
                    SafeRedactedPayloadSummaryJson = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Sequence is the key, but the unique index on ProtocolClaimId below allows at
                    // most one receipt per claim: a second receipt naming the same claim is
                    // rejected by the database.
                    table.PrimaryKey("PK_cell_protocol_receipts", x => x.Sequence);
                });

            // Quarantined state rows. The first five columns are required; release status,
            // inspection code and detail, and the two later timestamps are nullable, so a row can
            // be recorded at quarantine time and updated afterwards.
            migrationBuilder.CreateTable(
                name: "cell_quarantined_states",
                columns: table => new
                {
                    StateId = table.Column<string>(type: "text", nullable: false),
                    ExecutionId = table.Column<string>(type: "text", nullable: false),
                    Reason = table.Column<string>(type: "text", nullable: false),
                    QuarantinedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    PayloadHash = table.Column<string>(type: "text", nullable: false),
                    ReleaseStatus = table.Column<string>(type: "text", nullable: true),
                    InspectionCode = table.Column<string>(type: "text", nullable: true),
                    InspectionDetail = table.Column<string>(type: "text", nullable: true),
                    ReleasedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: true),
                    TurnedIntoRepairAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: true)
                },
                constraints: table =>
                {
                    // StateId is the key. Repair nodes point at it through their
                    // QuarantinedStateId column, which is indexed there but has no foreign key, so
                    // the database doesn't check that the state exists.
                    table.PrimaryKey("PK_cell_quarantined_states", x => x.StateId);
                });

            // Repair handoffs carry the same worker run, capability, plugin and policy version
            // columns as a claim, keyed by RepairHandoffId instead of a step attempt. Only
            // AssignmentProofJson is nullable.
            migrationBuilder.CreateTable(
                name: "cell_repair_handoffs",
                columns: table => new
                {
                    RepairHandoffId = table.Column<string>(type: "text", nullable: false),
                    RepairNodeId = table.Column<string>(type: "text", nullable: false),
                    WorkerRunId = table.Column<string>(type: "text", nullable: false),
                    WorkerRunRegistrationVersion = table.Column<long>(type: "bigint", nullable: false),
                    CapabilityVersionId = table.Column<string>(type: "text", nullable: false),
                    CapabilityVersion = table.Column<string>(type: "text", nullable: false),
                    CapabilityAssignmentVersion = table.Column<long>(type: "bigint", nullable: false),
                    PluginVersionFingerprint = table.Column<string>(type: "text", nullable: false),
                    AssignmentPolicyVersion = table.Column<long>(type: "bigint", nullable: false),
                    BrokerPolicyVersion = table.Column<long>(type: "bigint", nullable: false),
                    AssignmentProofJson = table.Column<string>(type: "text", nullable: true),
                    AdmittedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false)
                },
                constraints: table =>
                {
                    // RepairHandoffId is the parent key for artifact grants, whose foreign key
                    // cascades: deleting a handoff row deletes its grants too.
                    table.PrimaryKey("PK_cell_repair_handoffs", x => x.RepairHandoffId);
                });

            // Repair nodes record the trigger, reason and budget of one repair. BudgetDeadlineUtc,
            // MaxCount and MaxDepth are required; the capability columns and the two JSON lists
            // are nullable. QuarantinedStateId and PriorStepAttemptId are required text with no
            // foreign keys.
            migrationBuilder.CreateTable(
                name: "cell_repair_nodes",
                columns: table => new
                {
                    RepairNodeId = table.Column<string>(type: "text", nullable: false),
                    ExecutionId = table.Column<string>(type: "text", nullable: false),
                    PolicyVersion = table.Column<long>(type: "bigint", nullable: false),
                    QuarantinedStateId = table.Column<string>(type: "text", nullable: false),
                    PriorStepAttemptId = table.Column<string>(type: "text", nullable: false),
                    TriggerClass = table.Column<string>(type: "text", nullable: false),
                    ReasonCode = table.Column<string>(type: "text", nullable: false),
                    PriorEvidenceIdsJson = table.Column<string>(type: "text", nullable: true),
                    RepairCapabilityId = table.Column<string>(type: "text", nullable: true),
                    RepairCapabilityVersionId = table.Column<string>(type: "text", nullable: true),
                    RequiredCapabilityVersion = table.Column<string>(type: "text", nullable: true),
                    BudgetDeadlineUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    MaxCount = table.Column<int>(type: "integer", nullable: false),
                    MaxDepth = table.Column<int>(type: "integer", nullable: false),
                    ForbiddenPayloadSignaturesJson = table.Column<string>(type: "text", nullable: true),
                    RecordedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false)
                },
                constraints: table =>
                {
                    // RepairNodeId is the key; handoffs hold it in their own RepairNodeId column,
                    // indexed but not enforced by a foreign key.
                    table.PrimaryKey("PK_cell_repair_nodes", x => x.RepairNodeId);
                });

            // Versioned repair policies. RequiresPriorEvidence and PayloadSchemaMatch are required
            // booleans, MaxCount and MaxDepth required integers. PerRepairDeadline and
            // AggregateDeadline are timestamp columns, so they store points in time, not lengths
            // of time.
            migrationBuilder.CreateTable(
                name: "cell_repair_policy_versions",
                columns: table => new
                {
                    PolicyVersionId = table.Column<string>(type: "text", nullable: false),
                    AuthorityRef = table.Column<string>(type: "text", nullable: false),
                    TenantSafeVersionRef = table.Column<string>(type: "text", nullable: false),
                    TriggerClass = table.Column<string>(type: "text", nullable: false),
                    ReasonCode = table.Column<string>(type: "text", nullable: false),
                    RequiresPriorEvidence = table.Column<bool>(type: "boolean", nullable: false),
                    CapabilityId = table.Column<string>(type: "text", nullable: false),
                    RequiredCapabilityVersion = table.Column<string>(type: "text", nullable: false),
                    PayloadSchemaMatch = table.Column<bool>(type: "boolean", nullable: false),
                    DependencySnapshotPolicy = table.Column<string>(type: "text", nullable: false),
                    OldReferenceWritePermission = table.Column<string>(type: "text", nullable: false),
                    ReducerCheckpointChangePermission = table.Column<string>(type: "text", nullable: false),
                    MaxCount = table.Column<int>(type: "integer", nullable: false),
                    MaxDepth = table.Column<int>(type: "integer", nullable: false),
                    PerRepairDeadline = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    AggregateDeadline = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    ForbiddenSpawnRulesJson = table.Column<string>(type: "text", nullable: true),
                    ForbiddenPayloadSignaturesJson = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // PolicyVersionId is the key; a named unique index on the same column is added
                    // below.
                    table.PrimaryKey("PK_cell_repair_policy_versions", x => x.PolicyVersionId);
                });

            // Zero-effect proofs tie a step attempt, worker run and claim to a proven outcome with
            // frozen principal, scope, resource and policy fingerprints. The four checkpoint
            // columns are nullable bytea. ExternalEffectCount and ExternalEffectsObserved are
            // stored separately and the table has no check constraint relating them, so a count of
            // 0 with observed true would be accepted by the database.
            migrationBuilder.CreateTable(
                name: "cell_zero_effect_proofs",
                columns: table => new
                {
                    ProofId = table.Column<string>(type: "text", nullable: false),
                    StepAttemptId = table.Column<string>(type: "text", nullable: false),
                    WorkerRunId = table.Column<string>(type: "text", nullable: false),
                    WorkerRunRegistrationVersion = table.Column<long>(type: "bigint", nullable: false),
                    ProtocolClaimId = table.Column<string>(type: "text", nullable: false),
                    ProofClass = table.Column<string>(type: "text", nullable: false),
                    ExpectedEffectSetFingerprint = table.Column<string>(type: "text", nullable: false),
                    StartedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: true),
                    TerminalReasonCode = table.Column<string>(type: "text", nullable: false),
                    ProvenOutcome = table.Column<string>(type: "text", nullable: false),
                    ExecutionRevision = table.Column<long>(type: "bigint", nullable: false),
                    ReducerCheckpointId = table.Column<string>(type: "text", nullable: false),
                    CapabilityVersion = table.Column<string>(type: "text", nullable: false),
                    IsolationEvidenceRef = table.Column<string>(type: "text", nullable: true),
                    ExternalEffectCount = table.Column<int>(type: "integer", nullable: false),
                    ExternalEffectsObserved = table.Column<bool>(type: "boolean", nullable: false),
                    SideEffectClaim = table.Column<string>(type: "text", nullable: false),
                    FrozenPrincipalFingerprint = table.Column<string>(type: "text", nullable: false),
                    FrozenScopeFingerprint = table.Column<string>(type: "text", nullable: false),
                    FrozenResourceFingerprint = table.Column<string>(type: "text", nullable: false),
                    FrozenPolicyFingerprint = table.Column<string>(type: "text", nullable: false),
                    StartCheckpointLow = table.Column<byte[]>(type: "bytea", nullable: true),
                    StartCheckpointHigh = table.Column<byte[]>(type: "bytea", nullable: true),
                    TerminalCheckpointLow = table.Column<byte[]>(type: "bytea", nullable: true),
                    TerminalCheckpointHigh = table.Column<byte[]>(type: "bytea", nullable: true),
                    EffectivePluginHashesJson = table.Column<string>(type: "text", nullable: true),
                    BundleEvidencesJson = table.Column<string>(type: "text", nullable: true),
                    TransportEvidenceJson = table.Column<string>(type: "text", nullable: true),
                    LifecycleEvidenceJson = table.Column<string>(type: "text", nullable: true),
                    PluginAdmissionFingerprintsJson = table.Column<string>(type: "text", nullable: true),
                    PolicyVersionFingerprints = table.Column<string>(type: "text", nullable: true),
                    DispatchLedgerEntryId = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // ProofId is the key. StepAttemptId and ProtocolClaimId get non-unique indexes
                    // below, so several proofs may exist for the same claim or attempt.
                    table.PrimaryKey("PK_cell_zero_effect_proofs", x => x.ProofId);
                });

            // Read grants link a claim to a dependency snapshot. ProtocolClaimId is plain text
            // here; only DependencyReferenceId is enforced by a foreign key. ClaimSequence is the
            // one nullable column.
            migrationBuilder.CreateTable(
                name: "cell_dependency_read_grants",
                columns: table => new
                {
                    ProtocolClaimId = table.Column<string>(type: "text", nullable: false),
                    StepAttemptId = table.Column<string>(type: "text", nullable: false),
                    DependencyReferenceId = table.Column<string>(type: "text", nullable: false),
                    SnapshotHash = table.Column<string>(type: "text", nullable: false),
                    GrantedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    ClaimSequence = table.Column<long>(type: "bigint", nullable: true)
                },
                constraints: table =>
                {
                    // The composite key lets a claim hold at most one grant per dependency
                    // reference: after (c1, r1) is stored, inserting (c1, r1) again fails while
                    // (c1, r2) or (c2, r1) succeed.
                    table.PrimaryKey("PK_cell_dependency_read_grants", x => new { x.ProtocolClaimId, x.DependencyReferenceId });
                    // Restrict blocks deleting a snapshot that still has grants, so snapshots must
                    // outlive their grants. The trailing ~ belongs to the stored constraint name,
                    // so any later migration that drops or renames this constraint must use the
                    // name exactly as written.
                    table.ForeignKey(
                        name: "FK_cell_dependency_read_grants_cell_dependency_reference_snaps~",
                        column: x => x.DependencyReferenceId,
                        principalTable: "cell_dependency_reference_snapshots",
                        principalColumn: "DependencyReferenceId",
                        onDelete: ReferentialAction.Restrict);
                });

            // External reference opinions are keyed by a bigserial Sequence. OpinionId, every
            // identifier and every fingerprint column is required; only SafeReferenceSummaryJson
            // may be null.
            migrationBuilder.CreateTable(
                name: "cell_effect_external_reference_opinions",
                columns: table => new
                {
                    Sequence = table.Column<long>(type: "bigserial", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OpinionId = table.Column<string>(type: "text", nullable: false),
                    StepAttemptId = table.Column<string>(type: "text", nullable: false),
                    WorkerRunId = table.Column<string>(type: "text", nullable: false),
                    ProtocolClaimId = table.Column<string>(type: "text", nullable: false),
                    ResponsibleComputationInvocationId = table.Column<string>(type: "text", nullable: false),
                    ProtocolReceiptId = table.Column<string>(type: "text", nullable: false),
                    ProviderGenerationOrEpoch = table.Column<string>(type: "text", nullable: false),
                    TransportGeneration = table.Column<string>(type: "text", nullable: false),
                    EvidenceKind = table.Column<string>(type: "text", nullable: false),
                    ObservedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    PayloadHash = table.Column<string>(type: "text", nullable: false),
                    ObservationPrincipalFingerprint = table.Column<string>(type: "text", nullable: false),
                    ObservationAuthorityFingerprint = table.Column<string>(type: "text", nullable: false),
                    PluginInstanceHash = table.Column<string>(type: "text", nullable: false),
                    LocalIdempotencyKey = table.Column<string>(type: "text", nullable: false),
                    SafeReferenceSummaryJson = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The key is Sequence; OpinionId is kept unique by its own index further down.
                    table.PrimaryKey("PK_cell_effect_external_reference_opinions", x => x.Sequence);
                });

            // Artifact grants belong to a repair handoff. AccessTier, ArtifactHash,
            // GrantedByCapabilityId and the three booleans are required.
            migrationBuilder.CreateTable(
                name: "cell_repair_artifact_grants",
                columns: table => new
                {
                    RepairHandoffId = table.Column<string>(type: "text", nullable: false),
                    ArtifactReferenceId = table.Column<string>(type: "text", nullable: false),
                    AccessTier = table.Column<string>(type: "text", nullable: false),
                    ArtifactHash = table.Column<string>(type: "text", nullable: false),
                    QuarantinedReference = table.Column<bool>(type: "boolean", nullable: false),
                    GrantedByCapabilityId = table.Column<string>(type: "text", nullable: false),
                    RestrictMemberships = table.Column<bool>(type: "boolean", nullable: false),
                    NetworkClosure = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one grant per artifact reference per handoff; the
                    // same artifact may still be granted under different handoffs.
                    table.PrimaryKey("PK_cell_repair_artifact_grants", x => new { x.RepairHandoffId, x.ArtifactReferenceId });
                    // Cascade means a handoff's grants go away with it, so a handoff can be
                    // deleted without first deleting its grants.
                    table.ForeignKey(
                        name: "FK_cell_repair_artifact_grants_cell_repair_handoffs_RepairHando~",
                        column: x => x.RepairHandoffId,
                        principalTable: "cell_repair_handoffs",
                        principalColumn: "RepairHandoffId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Barrier acknowledgements record what each participant observed for an administrative
            // operation: an aggregate version, a quiesce token and a time, all required.
            migrationBuilder.CreateTable(
                name: "cell_administrative_barrier_acknowledgements",
                columns: table => new
                {
                    OperationId = table.Column<string>(type: "text", nullable: false),
                    ParticipantId = table.Column<string>(type: "text", nullable: false),
                    ObservedAggregateVersion = table.Column<long>(type: "bigint", nullable: false),
                    QuiesceToken = table.Column<string>(type: "text", nullable: false),
                    ObservedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false)
                },
                constraints: table =>
                {
                    // One acknowledgement per participant per operation: a repeat from the same
                    // participant for the same operation fails instead of replacing the earlier
                    // row.
                    table.PrimaryKey("PK_cell_administrative_barrier_acknowledgements", x => new { x.OperationId, x.ParticipantId });
                    // Cascade removes all acknowledgements when their operation row is deleted.
                    table.ForeignKey(
                        name: "FK_cell_administrative_barrier_acknowledgements_cell_administr~",
                        column: x => x.OperationId,
                        principalTable: "cell_administrative_operations",
                        principalColumn: "OperationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // State transitions of an administrative operation, ordered by the bigserial Sequence.
            // FromState is nullable while ToState is required, so a transition can be stored
            // without a prior state.
            migrationBuilder.CreateTable(
                name: "cell_administrative_state_transitions",
                columns: table => new
                {
                    Sequence = table.Column<long>(type: "bigserial", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    FromState = table.Column<string>(type: "text", nullable: true),
                    ToState = table.Column<string>(type: "text", nullable: false),
                    RecordedAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    OperationId = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // Sequence is the only key, so one operation can have any number of
                    // transitions, including repeats of the same pair of states.
                    table.PrimaryKey("PK_cell_administrative_state_transitions", x => x.Sequence);
                    // Cascade deletes an operation's transitions along with the operation.
                    table.ForeignKey(
                        name: "FK_cell_administrative_state_transitions_cell_administrative_op~",
                        column: x => x.OperationId,
                        principalTable: "cell_administrative_operations",
                        principalColumn: "OperationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Idempotency records for protocol messages. Every column but EnvironmentId, MessageId
            // and CorrelationId is required, including the three bigint epochs and the two policy
            // fingerprints.
            migrationBuilder.CreateTable(
                name: "protocol_message_idempotency",
                columns: table => new
                {
                    ProtocolMessageIdempotencyId = table.Column<string>(type: "text", nullable: false),
                    TenantId = table.Column<string>(type: "text", nullable: false),
                    EnvironmentId = table.Column<string>(type: "text", nullable: true),
                    Direction = table.Column<string>(type: "text", nullable: false),
                    ChannelId = table.Column<string>(type: "text", nullable: false),
                    MessageRole = table.Column<string>(type: "text", nullable: false),
                    SenderContractId = table.Column<string>(type: "text", nullable: false),
                    ReceiverContractId = table.Column<string>(type: "text", nullable: false),
                    LocalIdempotencyKey = table.Column<string>(type: "text", nullable: false),
                    PayloadHash = table.Column<string>(type: "text", nullable: false),
                    SchemaIdentity = table.Column<string>(type: "text", nullable: false),
                    SenderEpoch = table.Column<long>(type: "bigint", nullable: false),
                    ReceiverEpoch = table.Column<long>(type: "bigint", nullable: false),
                    RegistryEpoch = table.Column<long>(type: "bigint", nullable: false),
                    EnvelopeLimitsPolicyFingerprint = table.Column<string>(type: "text", nullable: false),
                    ReplayGuardStateFingerprint = table.Column<string>(type: "text", nullable: false),
                    State = table.Column<string>(type: "text", nullable: false),
                    MessageId = table.Column<string>(type: "text", nullable: true),
                    CorrelationId = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // ProtocolMessageIdempotencyId is the parent key that protocol messages
                    // reference through a Restrict foreign key.
                    table.PrimaryKey("PK_protocol_message_idempotency", x => x.ProtocolMessageIdempotencyId);
                });

            // Message rows repeat the routing, key, hash, epoch and fingerprint columns of their
            // idempotency record and add a required PayloadMediaType and ExpiresAtUtc.
            // EnvironmentId and CorrelationId are the nullable columns.
            migrationBuilder.CreateTable(
                name: "protocol_messages",
                columns: table => new
                {
                    ProtocolMessageId = table.Column<string>(type: "text", nullable: false),
                    ProtocolMessageIdempotencyId = table.Column<string>(type: "text", nullable: false),
                    TenantId = table.Column<string>(type: "text", nullable: false),
                    EnvironmentId = table.Column<string>(type: "text", nullable: true),
                    Direction = table.Column<string>(type: "text", nullable: false),
                    ChannelId = table.Column<string>(type: "text", nullable: false),
                    MessageRole = table.Column<string>(type: "text", nullable: false),
                    SenderContractId = table.Column<string>(type: "text", nullable: false),
                    ReceiverContractId = table.Column<string>(type: "text", nullable: false),
                    LocalIdempotencyKey = table.Column<string>(type: "text", nullable: false),
                    PayloadHash = table.Column<string>(type: "text", nullable: false),
                    SchemaIdentity = table.Column<string>(type: "text", nullable: false),
                    SenderEpoch = table.Column<long>(type: "bigint", nullable: false),
                    ReceiverEpoch = table.Column<long>(type: "bigint", nullable: false),
                    RegistryEpoch = table.Column<long>(type: "bigint", nullable: false),
                    EnvelopeLimitsPolicyFingerprint = table.Column<string>(type: "text", nullable: false),
                    ReplayGuardStateFingerprint = table.Column<string>(type: "text", nullable: false),
                    State = table.Column<string>(type: "text", nullable: false),
                    PayloadMediaType = table.Column<string>(type: "text", nullable: false),
                    ExpiresAtUtc = table.Column<DateTime>(type: "timestamp(3) with time zone", precision: 3, nullable: false),
                    CorrelationId = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // ProtocolMessageId is the key; receipts hold this id as text without a
                    // foreign key.
                    table.PrimaryKey("PK_protocol_messages", x => x.ProtocolMessageId);
                    // With Restrict, a message insert needs an existing idempotency row, and that
                    // row can't be deleted while any message points at it.
                    table.ForeignKey(
                        name: "FK_protocol_messages_protocol_message_idempotency_ProtocolMessageIdemp~",
                        column: x => x.ProtocolMessageIdempotencyId,
                        principalTable: "protocol_message_idempotency",
                        principalColumn: "ProtocolMessageIdempotencyId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Single-column index on the foreign key column of the barrier acknowledgements.
            migrationBuilder.CreateIndex(
                name: "IX_cell_administrative_barrier_acknowledgements_OperationId",
                table: "cell_administrative_barrier_acknowledgements",
                column: "OperationId");

            // Non-unique, so many operations may share one definition fingerprint.
            migrationBuilder.CreateIndex(
                name: "IX_cell_administrative_operations_DefinitionFingerprint",
                table: "cell_administrative_operations",
                column: "DefinitionFingerprint");

            // Unique on a nullable column: PostgreSQL treats NULLs as distinct in a unique index
            // by default, so any number of operations may lack a rollback plan, but a non-null
            // plan id can belong to one operation only.
            migrationBuilder.CreateIndex(
                name: "IX_cell_administrative_operations_RollbackRepairPlanId",
                table: "cell_administrative_operations",
                column: "RollbackRepairPlanId",
                unique: true);

            // Composite with State first, so it serves filters on State alone or on State plus a
            // StartedAt range; a query on StartedAt alone can't seek on it.
            migrationBuilder.CreateIndex(
                name: "IX_cell_administrative_operations_State_StartedAt",
                table: "cell_administrative_operations",
                columns: new[] { "State", "StartedAt" });

            // One operation per tenant, actor and idempotency key: (t1, a1, k1) twice fails, while
            // (t1, a2, k1) is accepted because the actor differs.
            migrationBuilder.CreateIndex(
                name: "IX_cell_administrative_operations_TenantId_ActorId_IdempotencyK~",
                table: "cell_administrative_operations",
                columns: new[] { "TenantId", "ActorId", "IdempotencyKey" },
                unique: true);

            // Lets transitions be found by operation, which both reads and cascade deletes from
            // cell_administrative_operations rely on.
            migrationBuilder.CreateIndex(
                name: "IX_cell_administrative_state_transitions_OperationId",
                table: "cell_administrative_state_transitions",
                column: "OperationId");

            // Supports time-ordered or time-range scans over evaluations.
            migrationBuilder.CreateIndex(
                name: "IX_cell_completion_gate_evaluations_EvaluatedAtUtc",
                table: "cell_completion_gate_evaluations",
                column: "EvaluatedAtUtc");

            // Enforces one evaluation per execution and aggregate version: a second row for
            // execution e1 at version 4 fails, while e1 at version 5 is accepted.
            migrationBuilder.CreateIndex(
                name: "IX_cell_completion_gate_evaluations_ExecutionId_AggregateVersi~",
                table: "cell_completion_gate_evaluations",
                columns: new[] { "ExecutionId", "AggregateVersion" },
                unique: true);

            // Non-unique, so two evaluations of the same execution may cover the same watermark
            // range as long as their aggregate versions differ.
            migrationBuilder.CreateIndex(
                name: "IX_cell_completion_gate_evaluations_ExecutionId_InputLowWaterma~",
                table: "cell_completion_gate_evaluations",
                columns: new[] { "ExecutionId", "InputLowWatermark", "InputHighWatermark" });

            // Non-unique index for filtering evaluations by State.
            migrationBuilder.CreateIndex(
                name: "IX_cell_completion_gate_evaluations_State",
                table: "cell_completion_gate_evaluations",
                column: "State");

            // The read grant key leads with ProtocolClaimId, so this index is what serves lookups
            // by dependency reference, including the Restrict check when a snapshot is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_cell_dependency_read_grants_DependencyReferenceId",
                table: "cell_dependency_read_grants",
                column: "DependencyReferenceId");

            // Non-unique with a nullable ClaimSequence, so a claim may have several grants with
            // the same or no sequence.
            migrationBuilder.CreateIndex(
                name: "IX_cell_dependency_read_grants_ProtocolClaimId_ClaimSequence",
                table: "cell_dependency_read_grants",
                columns: new[] { "ProtocolClaimId", "ClaimSequence" });

            // Non-unique, so several snapshots may share a dependency key and version.
            migrationBuilder.CreateIndex(
                name: "IX_cell_dependency_reference_snapshots_DependencyKey_Dependency~",
                table: "cell_dependency_reference_snapshots",
                columns: new[] { "DependencyKey", "DependencyVersion" });

            // Non-unique, so equal snapshot hashes may appear under different references.
            migrationBuilder.CreateIndex(
                name: "IX_cell_dependency_reference_snapshots_SnapshotHash",
                table: "cell_dependency_reference_snapshots",
                column: "SnapshotHash");

            // Supports time-range queries over opinions.
            migrationBuilder.CreateIndex(
                name: "IX_cell_effect_external_reference_opinions_ObservedAtUtc",
                table: "cell_effect_external_reference_opinions",
                column: "ObservedAtUtc");

            // OpinionId's uniqueness lives here, since the table's key is the database-assigned
            // Sequence.
            migrationBuilder.CreateIndex(
                name: "IX_cell_effect_external_reference_opinions_OpinionId",
                table: "cell_effect_external_reference_opinions",
                column: "OpinionId",
                unique: true);

            // Non-unique, so the same payload hash may occur in several opinions.
            migrationBuilder.CreateIndex(
                name: "IX_cell_effect_external_reference_opinions_PayloadHash",
                table: "cell_effect_external_reference_opinions",
                column: "PayloadHash");

            // Serves a claim's opinions in observation order; with ProtocolClaimId first, it also
            // serves lookups by claim alone.
            migrationBuilder.CreateIndex(
                name: "IX_cell_effect_external_reference_opinions_ProtocolClaimId_Obs~",
                table: "cell_effect_external_reference_opinions",
                columns: new[] { "ProtocolClaimId", "ObservedAtUtc" });

            // Non-unique lookup by the computation invocation column.
            migrationBuilder.CreateIndex(
                name: "IX_cell_effect_external_reference_opinions_ResponsibleComputat~",
                table: "cell_effect_external_reference_opinions",
                column: "ResponsibleComputationInvocationId");

            // Non-unique lookup by definition fingerprint.
            migrationBuilder.CreateIndex(
                name: "IX_cell_effect_uncertainty_policies_DefinitionFingerprint",
                table: "cell_effect_uncertainty_policies",
                column: "DefinitionFingerprint");

            // Adds a named unique index on the key column in addition to the primary key's own
            // index; dropping either still leaves the column unique.
            migrationBuilder.CreateIndex(
                name: "IX_cell_effect_uncertainty_policies_PolicyVersionId",
                table: "cell_effect_uncertainty_policies",
                column: "PolicyVersionId",
                unique: true);

            // Supports scans of claims by DeadlineAt, such as finding those past a given time.
            migrationBuilder.CreateIndex(
                name: "IX_cell_protocol_claims_DeadlineAt",
                table: "cell_protocol_claims",
                column: "DeadlineAt");

            // Named unique index on the claim key, beside the primary key's own index.
            migrationBuilder.CreateIndex(
                name: "IX_cell_protocol_claims_ProtocolClaimId",
                table: "cell_protocol_claims",
                column: "ProtocolClaimId",
                unique: true);

            // State first, then RenewBy, so claims in one state can be scanned by renewal time.
            migrationBuilder.CreateIndex(
                name: "IX_cell_protocol_claims_State_RenewBy",
                table: "cell_protocol_claims",
                columns: new[] { "State", "RenewBy" });

            // One claim per step attempt, worker run and registration version: attempt s1 by run
            // w1 at version 1 can be claimed once, but w1 at version 2 may claim s1 again.
            migrationBuilder.CreateIndex(
                name: "IX_cell_protocol_claims_StepAttemptId_WorkerRunId_WorkerRunReg~",
                table: "cell_protocol_claims",
                columns: new[] { "StepAttemptId", "WorkerRunId", "WorkerRunRegistrationVersion" },
                unique: true);

            // Lists a worker run's claims, optionally narrowed by State.
            migrationBuilder.CreateIndex(
                name: "IX_cell_protocol_claims_WorkerRunId_State",
                table: "cell_protocol_claims",
                columns: new[] { "WorkerRunId", "State" });

            // Supports time-range scans of heartbeats.
            migrationBuilder.CreateIndex(
                name: "IX_cell_protocol_heartbeats_ObservedAtUtc",
                table: "cell_protocol_heartbeats",
                column: "ObservedAtUtc");

            // A claim can't store the same heartbeat sequence twice: a second heartbeat numbered 7
            // for claim c1 fails, while 7 for claim c2 is accepted.
            migrationBuilder.CreateIndex(
                name: "IX_cell_protocol_heartbeats_ProtocolClaimId_HeartbeatSequence",
                table: "cell_protocol_heartbeats",
                columns: new[] { "ProtocolClaimId", "HeartbeatSequence" },
                unique: true);

            // Keeps heartbeat ids unique, since the key is Sequence.
            migrationBuilder.CreateIndex(
                name: "IX_cell_protocol_heartbeats_ProtocolHeartbeatId",
                table: "cell_protocol_heartbeats",
                column: "ProtocolHeartbeatId",
                unique: true);

            // Supports time-range scans of receipts.
            migrationBuilder.CreateIndex(
                name: "IX_cell_protocol_receipts_AcknowledgedAtUtc",
                table: "cell_protocol_receipts",
                column: "AcknowledgedAtUtc");

            // Unique, so each claim has at most one receipt.
            migrationBuilder.CreateIndex(
                name: "IX_cell_protocol_receipts_ProtocolClaimId",
                table: "cell_protocol_receipts",
                column: "ProtocolClaimId",
                unique: true);

            // Keeps receipt ids unique, since the key is Sequence.
            migrationBuilder.CreateIndex(
                name: "IX_cell_protocol_receipts_ProtocolReceiptId",
                table: "cell_protocol_receipts",
                column: "ProtocolReceiptId",
                unique: true);

            // Non-unique, so several quarantined states may share a payload hash.
            migrationBuilder.CreateIndex(
                name: "IX_cell_quarantined_states_PayloadHash",
                table: "cell_quarantined_states",
                column: "PayloadHash");

            // ReleaseStatus is nullable; PostgreSQL B-tree indexes include NULL entries, so rows
            // not yet released can be found through this index too.
            migrationBuilder.CreateIndex(
                name: "IX_cell_quarantined_states_ReleaseStatus",
                table: "cell_quarantined_states",
                column: "ReleaseStatus");

            // The artifact grant key leads with RepairHandoffId, so this index serves lookups by
            // artifact reference alone.
            migrationBuilder.CreateIndex(
                name: "IX_cell_repair_artifact_grants_ArtifactReferenceId",
                table: "cell_repair_artifact_grants",
                column: "ArtifactReferenceId");

            // Named unique index on the handoff key, beside the primary key's own index.
            migrationBuilder.CreateIndex(
                name: "IX_cell_repair_handoffs_RepairHandoffId",
                table: "cell_repair_handoffs",
                column: "RepairHandoffId",
                unique: true);

            // Non-unique, so one repair node may have several handoffs.
            migrationBuilder.CreateIndex(
                name: "IX_cell_repair_handoffs_RepairNodeId",
                table: "cell_repair_handoffs",
                column: "RepairNodeId");

            // Lists an execution's repair nodes in recorded order.
            migrationBuilder.CreateIndex(
                name: "IX_cell_repair_nodes_ExecutionId_RecordedAtUtc",
                table: "cell_repair_nodes",
                columns: new[] { "ExecutionId", "RecordedAtUtc" });

            // Non-unique, so several repair nodes may refer to the same quarantined state.
            migrationBuilder.CreateIndex(
                name: "IX_cell_repair_nodes_QuarantinedStateId",
                table: "cell_repair_nodes",
                column: "QuarantinedStateId");

            // Named unique index on the policy key, beside the primary key's own index.
            migrationBuilder.CreateIndex(
                name: "IX_cell_repair_policy_versions_PolicyVersionId",
                table: "cell_repair_policy_versions",
                column: "PolicyVersionId",
                unique: true);

            // Non-unique lookup of proofs by execution revision.
            migrationBuilder.CreateIndex(
                name: "IX_cell_zero_effect_proofs_ExecutionRevision",
                table: "cell_zero_effect_proofs",
                column: "ExecutionRevision");

            // Non-unique, so a claim may have several proofs.
            migrationBuilder.CreateIndex(
                name: "IX_cell_zero_effect_proofs_ProtocolClaimId",
                table: "cell_zero_effect_proofs",
                column: "ProtocolClaimId");

            // Non-unique, so a step attempt may have several proofs.
            migrationBuilder.CreateIndex(
                name: "IX_cell_zero_effect_proofs_StepAttemptId",
                table: "cell_zero_effect_proofs",
                column: "StepAttemptId");

            // Lists idempotency records per channel, optionally narrowed by State.
            migrationBuilder.CreateIndex(
                name: "IX_protocol_message_idempotency_ChannelId_State",
                table: "protocol_message_idempotency",
                columns: new[] { "ChannelId", "State" });

            // Non-unique: the same local idempotency key may be stored more than once, for example
            // under different channels or tenants.
            migrationBuilder.CreateIndex(
                name: "IX_protocol_message_idempotency_LocalIdempotencyKey",
                table: "protocol_message_idempotency",
                column: "LocalIdempotencyKey");

            // Named unique index on the idempotency key column, beside the primary key's own
            // index.
            migrationBuilder.CreateIndex(
                name: "IX_protocol_message_idempotency_ProtocolMessageIdempotencyId",
                table: "protocol_message_idempotency",
                column: "ProtocolMessageIdempotencyId",
                unique: true);

            // Lists messages per channel, optionally narrowed by State.
            migrationBuilder.CreateIndex(
                name: "IX_protocol_messages_ChannelId_State",
                table: "protocol_messages",
                columns: new[] { "ChannelId", "State" });

            // CorrelationId is nullable; rows without one are still included in the index.
            migrationBuilder.CreateIndex(
                name: "IX_protocol_messages_CorrelationId",
                table: "protocol_messages",
                column: "CorrelationId");

            // Non-unique lookup of messages by local idempotency key.
            migrationBuilder.CreateIndex(
                name: "IX_protocol_messages_LocalIdempotencyKey",
                table: "protocol_messages",
                column: "LocalIdempotencyKey");

            // Named unique index on the message key, beside the primary key's own index.
            migrationBuilder.CreateIndex(
                name: "IX_protocol_messages_ProtocolMessageId",
                table: "protocol_messages",
                column: "ProtocolMessageId",
                unique: true);

            // Allows one message per idempotency record for each combination of direction,
            // channel, role, sender and receiver: a record may have one inbound and one outbound
            // message, but a second message matching all six columns fails.
            migrationBuilder.CreateIndex(
                name: "IX_protocol_messages_ProtocolMessageIdempotencyId_Direction_Cha~",
                table: "protocol_messages",
                columns: new[] { "ProtocolMessageIdempotencyId", "Direction", "ChannelId", "MessageRole", "SenderContractId", "ReceiverContractId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dependent tables are dropped first: acknowledgements and transitions go before
            // cell_administrative_operations, because their foreign keys would block dropping it.
            // Dropping a table also removes its indexes and constraints.
            migrationBuilder.DropTable(
                name: "cell_administrative_barrier_acknowledgements");

            migrationBuilder.DropTable(
                name: "cell_administrative_state_transitions");

            // Tables without any foreign key in either direction, like this one, can be dropped at
            // any point in this sequence.
            migrationBuilder.DropTable(
                name: "cell_completion_gate_evaluations");

            // Read grants must be dropped before cell_dependency_reference_snapshots, whose drop
            // follows later, because their Restrict foreign key points at it.
            migrationBuilder.DropTable(
                name: "cell_dependency_read_grants");

            // Opinions have no foreign keys, so their position in this sequence doesn't matter.
            migrationBuilder.DropTable(
                name: "cell_effect_external_reference_opinions");

            migrationBuilder.DropTable(
                name: "cell_effect_uncertainty_policies");

            // Claims are referenced only through text columns, so dropping them before or after
            // heartbeats, receipts and proofs makes no difference to the database.
            migrationBuilder.DropTable(
                name: "cell_protocol_claims");

            migrationBuilder.DropTable(
                name: "cell_protocol_heartbeats");

            migrationBuilder.DropTable(
                name: "cell_protocol_receipts");

            migrationBuilder.DropTable(
                name: "cell_quarantined_states");

            // Artifact grants must go before cell_repair_handoffs, which their cascading foreign
            // key references.
            migrationBuilder.DropTable(
                name: "cell_repair_artifact_grants");

            // Repair nodes, policy versions and proofs have no foreign keys and may be dropped in
            // any order.
            migrationBuilder.DropTable(
                name: "cell_repair_nodes");

            migrationBuilder.DropTable(
                name: "cell_repair_policy_versions");

            migrationBuilder.DropTable(
                name: "cell_zero_effect_proofs");

            // Messages must go before protocol_message_idempotency, since their Restrict foreign
            // key points at it.
            migrationBuilder.DropTable(
                name: "protocol_messages");

            // From here on only parent tables remain, each of whose children has already been
            // dropped above.
            migrationBuilder.DropTable(
                name: "cell_administrative_operations");

            migrationBuilder.DropTable(
                name: "cell_dependency_reference_snapshots");

            migrationBuilder.DropTable(
                name: "cell_repair_handoffs");

            // The idempotency table goes last, after protocol_messages has been dropped.
            migrationBuilder.DropTable(
                name: "protocol_message_idempotency");
        }
    }
}
