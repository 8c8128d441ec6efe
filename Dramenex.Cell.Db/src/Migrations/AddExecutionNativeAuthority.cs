/*
 * Extends the cell database schema so that execution grants, command executions and several new
 * tables can record work run by native executors alongside the earlier session-bootstrap grants.
 * Up first drops two check constraints on workflow_run_execution_grants. It then relaxes three of
 * that table's columns to nullable and adds the new columns to it and to command_executions. Next
 * it creates four new tables. Only after every column exists does it re-add the grant constraints
 * in their new form, add the command_executions checks, build the indexes and link grants to draft
 * execution sources. This order matters because a check or key cannot name a column that has not
 * yet been added.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <inheritdoc />
[DbContext(typeof(CellDbContext))]
[Migration("20261010074454_AddExecutionNativeAuthority")]
public partial class AddExecutionNativeAuthority : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Dropped here and re-added further down with a new definition, so the column changes
        // below are not checked against the old rule.
        migrationBuilder.DropCheckConstraint(
            name: "CK_workflow_run_execution_grants_identity",
            table: "workflow_run_execution_grants");

        // The old source rule is removed for the same reason. Its replacement also covers draft
        // snapshots through DraftExecutionSourceId, which does not exist until the AddColumn calls
        // below.
        migrationBuilder.DropCheckConstraint(
            name: "CK_workflow_run_execution_grants_source",
            table: "workflow_run_execution_grants");

        // VersionId, SessionId and InstanceId become nullable because a native-work grant has no
        // session and a draft-snapshot grant has no version. The re-added checks decide which of
        // them must still be present for each kind of grant.
        migrationBuilder.AlterColumn<string>(
            name: "VersionId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true,
            oldClrType: typeof(string),
            oldType: "TEXT",
            oldMaxLength: 200,
            oldNullable: false);

        migrationBuilder.AlterColumn<string>(
            name: "SessionId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true,
            oldClrType: typeof(string),
            oldType: "TEXT",
            oldMaxLength: 200,
            oldNullable: false);

        migrationBuilder.AlterColumn<string>(
            name: "InstanceId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true,
            oldClrType: typeof(string),
            oldType: "TEXT",
            oldMaxLength: 200,
            oldNullable: false);

        // These grant columns start as NULL on every existing row. That is the shape the
        // session-bootstrap branch of the purpose check expects, since it requires all the
        // native-work identifiers to be NULL.
        migrationBuilder.AddColumn<string>(
            name: "AttemptId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "DraftExecutionSourceId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ExecutionId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        // The three digest columns below hold at most 71 characters. The purpose check added later
        // requires exactly 71 when a native-work grant sets them.
        migrationBuilder.AddColumn<string>(
            name: "InvocationDigest",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 71,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PlanDigest",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 71,
            nullable: true);

        // The default gives every existing row the purpose 'session-bootstrap'. Such a row then
        // passes the re-added purpose check when its SessionId is set, which the old NOT NULL rule
        // guaranteed, and when its ExecutionSourceKind is 'published-version'.
        migrationBuilder.AddColumn<string>(
            name: "Purpose",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 40,
            nullable: false,
            defaultValue: "session-bootstrap");

        migrationBuilder.AddColumn<string>(
            name: "ResultId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "TargetId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "WorkId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "WorkIdentityDigest",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 71,
            nullable: true);

        // The command_executions additions are all nullable, so rows written before this migration
        // stay valid. The checks added later only constrain rows that fill these columns in.
        migrationBuilder.AddColumn<string>(
            name: "CanonicalWorkPlanDigest",
            table: "command_executions",
            type: "TEXT",
            maxLength: 128,
            nullable: true);

        // The maxLength of 2097152 is matched by the BETWEEN 1 AND 2097152 bound in
        // CK_command_executions_canonical_plan.
        migrationBuilder.AddColumn<string>(
            name: "CanonicalWorkPlanJson",
            table: "command_executions",
            type: "TEXT",
            maxLength: 2097152,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ExecutionProfile",
            table: "command_executions",
            type: "TEXT",
            maxLength: 40,
            nullable: true);

        // The admission lease and claim ids are added as a pair.
        // CK_command_executions_native_admission allows them only both NULL or both set.
        migrationBuilder.AddColumn<string>(
            name: "NativeAdmissionClaimId",
            table: "command_executions",
            type: "TEXT",
            maxLength: 128,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "NativeAdmissionLeaseId",
            table: "command_executions",
            type: "TEXT",
            maxLength: 128,
            nullable: true);

        // A non-null CanonicalWorkPlanJson requires this owner to be set, with a length from 1 to
        // 200.
        migrationBuilder.AddColumn<string>(
            name: "OriginalExecutionOwner",
            table: "command_executions",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        // Creates one row per collected artifact. Each row ties the artifact to an execution, work
        // item, attempt, result, admission lease, claim and upload. It also records when the
        // artifact was collected and when it was consumed.
        migrationBuilder.CreateTable(
            name: "execution_artifact_collection_receipts",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                TargetId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AttemptId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ResultId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SourceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AdmissionLeaseId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ClaimId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                GrantExecutionOwner = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ArtifactOrdinal = table.Column<int>(type: "INTEGER", nullable: false),
                OperationKey = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                InvocationDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                WorkIdentityDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                RegistrationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PlanDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                ClaimFencingToken = table.Column<long>(type: "INTEGER", nullable: false),
                UploadReceiptId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                RelativePath = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: false),
                ContentDigest = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                StorageObjectId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                CollectionDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                SizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                DigestManifestDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                UploadEpoch = table.Column<long>(type: "INTEGER", nullable: false),
                UploadVisibilityCookieDigest = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                DigestMode = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                StoredSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                CollectedAtUnixMilliseconds = table.Column<long>(type: "INTEGER", nullable: false),
                ConsumedAtUnixMilliseconds = table.Column<long>(type: "INTEGER", nullable: false),
                StoredSizeBytes = table.Column<long>(type: "INTEGER", nullable: true),
                SupersededByRegistrationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                StoredContentDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: true)
            },
            constraints: table =>
            {
                // The primary key is the receipt Id alone, so the same artifact can appear in
                // several receipts with different ids.
                table.PrimaryKey("PK_execution_artifact_collection_receipts", x => x.Id);
                // A row is rejected unless every identifier is non-empty and within its bound.
                // Each listed digest must be exactly 71 characters and ContentDigest exactly 64.
                // DigestMode must be one of the two listed strings, UploadEpoch must be at least 1
                // and ConsumedAtUnixMilliseconds above 0. StoredSizeBytes, StoredContentDigest and
                // SupersededByRegistrationId are left unchecked and may be NULL.
                table.CheckConstraint("CK_execution_artifact_collection_shape", "length(\"ExecutionId\") BETWEEN 1 AND 200 AND length(\"TargetId\") BETWEEN 1 AND 200 AND length(\"WorkId\") BETWEEN 1 AND 200 AND length(\"AttemptId\") BETWEEN 1 AND 200 AND length(\"ResultId\") BETWEEN 1 AND 200 AND length(\"InvocationDigest\") = 71 AND length(\"WorkIdentityDigest\") = 71 AND length(\"SourceId\") BETWEEN 5 AND 200 AND length(\"AdmissionLeaseId\") BETWEEN 1 AND 200 AND length(\"ClaimId\") BETWEEN 1 AND 200 AND length(\"GrantExecutionOwner\") BETWEEN 1 AND 200 AND length(\"OperationKey\") BETWEEN 1 AND 200 AND length(\"PlanDigest\") = 71 AND length(\"CollectionDigest\") = 71 AND length(\"RelativePath\") BETWEEN 1 AND 2048 AND length(\"ContentDigest\") = 64 AND \"DigestMode\" IN ('completion-digest-v1','stored-sha256') AND length(\"UploadReceiptId\") BETWEEN 1 AND 128 AND \"UploadEpoch\" >= 1 AND length(\"UploadVisibilityCookieDigest\") = 71 AND length(\"DigestManifestDigest\") = 71 AND length(\"RegistrationId\") BETWEEN 1 AND 200 AND \"ConsumedAtUnixMilliseconds\" > 0");
                // With cascade, deleting an account also deletes all of its collection receipts.
                table.ForeignKey(
                    name: "FK_execution_artifact_collection_receipts_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Creates one row for each reference a consumer run, node and attempt holds on a producer
        // execution's result. ReferenceKind and the optional revocation pair track its lifecycle.
        migrationBuilder.CreateTable(
            name: "execution_result_references",
            columns: table => new
            {
                ReferenceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProducerExecutionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ResultId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProducerManifestDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                ConsumerRunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ConsumerNodeId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ConsumerAttemptId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ConsumerWorkIdentityDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                ConsumerInvocationDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                OperationKey = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                ProducerAttemptId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ReferenceKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                ConsumerWriterFencingToken = table.Column<long>(type: "INTEGER", nullable: false),
                CreatedAtUnixMilliseconds = table.Column<long>(type: "INTEGER", nullable: false),
                RevokedAtUnixMilliseconds = table.Column<long>(type: "INTEGER", nullable: true),
                RevokedByOperationKey = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true)
            },
            constraints: table =>
            {
                // ReferenceId is the only key. Uniqueness of live references is enforced by the
                // filtered index further down.
                table.PrimaryKey("PK_execution_result_references", x => x.ReferenceId);
                // Each of the three digests must be exactly 71 characters.
                table.CheckConstraint("CK_execution_reference_digests", "length(\"ProducerManifestDigest\") = 71 AND length(\"ConsumerWorkIdentityDigest\") = 71 AND length(\"ConsumerInvocationDigest\") = 71");
                // A reference is either a 'dependency' or a 'pin'. No other value is accepted.
                table.CheckConstraint("CK_execution_reference_kind", "\"ReferenceKind\" IN ('dependency','pin')");
                // The two revocation columns must be both NULL (a live reference) or both set.
                // When set, the revocation time cannot precede creation. For example, a row
                // created at 1000 and revoked at 999 is rejected, while one revoked at 1000
                // passes. The fencing token must be at least 1.
                table.CheckConstraint("CK_execution_reference_lifecycle", "\"ConsumerWriterFencingToken\" >= 1 AND \"CreatedAtUnixMilliseconds\" > 0 AND ((\"RevokedAtUnixMilliseconds\" IS NULL AND \"RevokedByOperationKey\" IS NULL) OR (\"RevokedAtUnixMilliseconds\" IS NOT NULL AND \"RevokedAtUnixMilliseconds\" >= \"CreatedAtUnixMilliseconds\" AND \"RevokedByOperationKey\" IS NOT NULL AND length(\"RevokedByOperationKey\") BETWEEN 1 AND 500))");
                // Restrict means an account cannot be deleted while any of its result references
                // remain, unlike the cascade on collection receipts.
                table.ForeignKey(
                    name: "FK_execution_result_references_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Records the list of repositories for an execution source as a JSON array. The array is
        // stored together with its declared count and digests.
        migrationBuilder.CreateTable(
            name: "execution_source_repositories",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionSourceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionSourceKind = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ClosureDigest = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RepositoriesJson = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: false),
                DigestAlgorithm = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                LedgerDigest = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                LastOperationKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                LedgerState = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                RepositoryCount = table.Column<long>(type: "INTEGER", nullable: false),
                CreatedAtUnixMilliseconds = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // Neither SQLite nor PostgreSQL admits a subquery in a check, so the per-entry test of the
                // repository list over json_each is not part of it.
                table.CheckConstraint("CK_execution_source_repositories_shape", "length(\"ExecutionSourceId\") BETWEEN 5 AND 200 AND (\"ExecutionSourceKind\" IN ('published-version','draft-snapshot')) AND length(\"ClosureDigest\") = 71 AND length(\"RepositoriesJson\") BETWEEN 1 AND 2048 AND json_valid(\"RepositoriesJson\") AND \"RepositoryCount\" BETWEEN 0 AND 16 AND json_type(\"RepositoriesJson\") = 'array' AND json_array_length(\"RepositoriesJson\") = \"RepositoryCount\" AND length(\"LedgerDigest\") = 71");
            });

        // Stores the closure JSON of an execution source and its migration state. Each source is
        // keyed by account and source id, and the workflow is recorded as well.
        migrationBuilder.CreateTable(
            name: "execution_source_closures",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionSourceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkflowId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionSourceKind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                SourceFormat = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                ClosureDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                DigestAlgorithm = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                MigrationStatus = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                ClosureJson = table.Column<string>(type: "TEXT", maxLength: 262144, nullable: false),
                MigrationStateJson = table.Column<string>(type: "TEXT", maxLength: 262144, nullable: false),
                LastMigrationSchemaFingerprint = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: false),
                LastMigrationOperationKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                LastMigrationDigest = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                CanonicalizationVersion = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // Both JSON columns must be valid JSON of 1 to 262144 characters, and the kind
                // must be 'published-version' or 'draft-snapshot'. DigestAlgorithm must equal
                // 'SHA-256' and ClosureDigest must be 71 characters long. CanonicalizationVersion
                // must lie between 1 and 100. The last-migration columns are tested only when they
                // are not NULL.
                table.CheckConstraint("CK_execution_source_closures_shape", "length(\"ExecutionSourceId\") BETWEEN 5 AND 200 AND (\"ExecutionSourceKind\" IN ('published-version','draft-snapshot')) AND length(\"ClosureJson\") BETWEEN 1 AND 262144 AND json_valid(\"ClosureJson\") AND length(\"MigrationStateJson\") BETWEEN 1 AND 262144 AND json_valid(\"MigrationStateJson\") AND (\"LastMigrationSchemaFingerprint\" IS NULL OR length(\"LastMigrationSchemaFingerprint\") BETWEEN 1 AND 2048) AND (\"LastMigrationOperationKey\" IS NULL OR length(\"LastMigrationOperationKey\") BETWEEN 1 AND 200) AND (\"LastMigrationDigest\" IS NULL OR length(\"LastMigrationDigest\") = 64) AND length(\"ClosureDigest\") = 71 AND \"DigestAlgorithm\" = 'SHA-256' AND \"CanonicalizationVersion\" BETWEEN 1 AND 100");
            });

        // Indexes the same two columns as the foreign key added at the end, so lookups from a
        // draft source back to its grants can use an index.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_AccountId_DraftExecutionSourceId",
            table: "workflow_run_execution_grants",
            columns: ["AccountId", "DraftExecutionSourceId"]);

        // Fits queries that find the grants for one execution on one machine within an account,
        // with ExpiresAt available for filtering or ordering by expiry.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_AccountId_ExecutionId_MachineId_ExpiresAt",
            table: "workflow_run_execution_grants",
            columns: ["AccountId", "ExecutionId", "MachineId", "ExpiresAt"]);

        // The identity rule holds for every grant whatever its purpose. Each id must be non-empty
        // and within its bound, and some ids need at least 5 characters.
        migrationBuilder.AddCheckConstraint(
            name: "CK_workflow_run_execution_grants_identity",
            table: "workflow_run_execution_grants",
            sql: "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkflowPrincipalId\") BETWEEN 1 AND 200 AND length(\"WorkflowId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"MachineId\") BETWEEN 5 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200 AND length(\"NodeId\") BETWEEN 1 AND 200 AND length(\"OperationKey\") BETWEEN 1 AND 500 AND length(\"ExecutionOwner\") BETWEEN 1 AND 200");

        // A grant matches exactly one of two shapes. A 'session-bootstrap' grant needs a
        // SessionId, a published version as its source, and NULL in every native-work column. A
        // 'native-work' grant needs no SessionId, and needs every target, execution, work, attempt
        // and result id. It also needs the three 71-character digests and ProviderLeaseIdsJson
        // equal to '[]'. Any other Purpose value fails both branches.
        migrationBuilder.AddCheckConstraint(
            name: "CK_workflow_run_execution_grants_purpose",
            table: "workflow_run_execution_grants",
            sql: "(\"Purpose\" = 'session-bootstrap' AND \"SessionId\" IS NOT NULL AND length(\"SessionId\") BETWEEN 1 AND 200 AND \"ExecutionSourceKind\" = 'published-version' AND \"TargetId\" IS NULL AND \"ExecutionId\" IS NULL AND \"WorkId\" IS NULL AND \"AttemptId\" IS NULL AND \"ResultId\" IS NULL AND \"InvocationDigest\" IS NULL AND \"WorkIdentityDigest\" IS NULL AND \"PlanDigest\" IS NULL) OR (\"Purpose\" = 'native-work' AND \"SessionId\" IS NULL AND \"TargetId\" IS NOT NULL AND length(\"TargetId\") BETWEEN 1 AND 200 AND \"ExecutionId\" IS NOT NULL AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND \"WorkId\" IS NOT NULL AND length(\"WorkId\") BETWEEN 1 AND 200 AND \"AttemptId\" IS NOT NULL AND length(\"AttemptId\") BETWEEN 1 AND 200 AND \"ResultId\" IS NOT NULL AND length(\"ResultId\") BETWEEN 1 AND 200 AND \"InvocationDigest\" IS NOT NULL AND length(\"InvocationDigest\") = 71 AND \"WorkIdentityDigest\" IS NOT NULL AND length(\"WorkIdentityDigest\") = 71 AND \"PlanDigest\" IS NOT NULL AND length(\"PlanDigest\") = 71 AND \"ProviderLeaseIdsJson\" = '[]')");

        // A published-version grant needs VersionId and InstanceId, its ExecutionSourceId must
        // equal VersionId, and it must have no draft source. A draft-snapshot grant is allowed
        // only for native-work, needs a NULL VersionId, and its DraftExecutionSourceId must equal
        // ExecutionSourceId. A session-bootstrap grant can therefore never point at a draft.
        migrationBuilder.AddCheckConstraint(
            name: "CK_workflow_run_execution_grants_source",
            table: "workflow_run_execution_grants",
            sql: "length(\"ExecutionSourceId\") BETWEEN 5 AND 200 AND ((\"ExecutionSourceKind\" = 'published-version' AND \"VersionId\" IS NOT NULL AND \"InstanceId\" IS NOT NULL AND length(\"InstanceId\") BETWEEN 5 AND 200 AND \"ExecutionSourceId\" = \"VersionId\" AND \"DraftExecutionSourceId\" IS NULL) OR (\"Purpose\" = 'native-work' AND \"ExecutionSourceKind\" = 'draft-snapshot' AND \"VersionId\" IS NULL AND \"DraftExecutionSourceId\" IS NOT NULL AND \"DraftExecutionSourceId\" = \"ExecutionSourceId\"))");

        // A row with no canonical plan is unconstrained. Once the plan JSON is set, the row also
        // needs a 71-character plan digest, an original owner, and non-null WorkIdentityJson and
        // InvocationDigest, so a plan is never stored without the identity it belongs to.
        migrationBuilder.AddCheckConstraint(
            name: "CK_command_executions_canonical_plan",
            table: "command_executions",
            sql: "\"CanonicalWorkPlanJson\" IS NULL OR (length(\"CanonicalWorkPlanJson\") BETWEEN 1 AND 2097152 AND \"CanonicalWorkPlanDigest\" IS NOT NULL AND length(\"CanonicalWorkPlanDigest\") = 71 AND \"OriginalExecutionOwner\" IS NOT NULL AND length(\"OriginalExecutionOwner\") BETWEEN 1 AND 200 AND \"WorkIdentityJson\" IS NOT NULL AND \"InvocationDigest\" IS NOT NULL)");

        // A half-set admission pair is rejected. A lease id without a claim id fails both
        // branches, as does a claim id without a lease id.
        migrationBuilder.AddCheckConstraint(
            name: "CK_command_executions_native_admission",
            table: "command_executions",
            sql: "(\"NativeAdmissionLeaseId\" IS NULL AND \"NativeAdmissionClaimId\" IS NULL) OR (\"NativeAdmissionLeaseId\" IS NOT NULL AND length(\"NativeAdmissionLeaseId\") BETWEEN 1 AND 128 AND \"NativeAdmissionClaimId\" IS NOT NULL AND length(\"NativeAdmissionClaimId\") BETWEEN 1 AND 128)");

        // 'durable-v1' is the only profile accepted besides NULL.
        migrationBuilder.AddCheckConstraint(
            name: "CK_command_executions_native_profile",
            table: "command_executions",
            sql: "\"ExecutionProfile\" IS NULL OR \"ExecutionProfile\" = 'durable-v1'");

        // This is a plain, non-unique lookup index. Repeated receipts for the same path and
        // content under one claim are allowed.
        migrationBuilder.CreateIndex(
            name: "IX_execution_artifact_collection_receipts_AccountId_ExecutionId_ClaimId_RelativePath_ContentDigest_ConsumedAtUnixMilliseconds",
            table: "execution_artifact_collection_receipts",
            columns: ["AccountId", "ExecutionId", "ClaimId", "RelativePath", "ContentDigest", "ConsumedAtUnixMilliseconds"]);

        // Fits queries that list all references held by one consumer attempt within an account.
        migrationBuilder.CreateIndex(
            name: "IX_execution_result_references_AccountId_ConsumerRunId_ConsumerNodeId_ConsumerAttemptId",
            table: "execution_result_references",
            columns: ["AccountId", "ConsumerRunId", "ConsumerNodeId", "ConsumerAttemptId"]);

        // Allows at most one live reference of each kind per result and consumer attempt. Revoked
        // rows fall outside the filter, so revoking a reference frees the slot for a new one.
        // Because ReferenceKind is part of the key, a 'dependency' and a 'pin' can exist together
        // for the same consumer attempt.
        migrationBuilder.CreateIndex(
            name: "IX_execution_result_references_AccountId_ResultId_ConsumerRunId_ConsumerNodeId_ConsumerAttemptId_ReferenceKind",
            table: "execution_result_references",
            columns: ["AccountId", "ResultId", "ConsumerRunId", "ConsumerNodeId", "ConsumerAttemptId", "ReferenceKind"],
            unique: true,
            filter: "\"RevokedAtUnixMilliseconds\" IS NULL");

        // Fits queries that find the references to one result and separate them by revocation
        // time, for example those with RevokedAtUnixMilliseconds still NULL.
        migrationBuilder.CreateIndex(
            name: "IX_execution_result_references_AccountId_ResultId_RevokedAtUnixMilliseconds",
            table: "execution_result_references",
            columns: ["AccountId", "ResultId", "RevokedAtUnixMilliseconds"]);

        // This runs last, after the index on the same columns exists. A grant with a NULL
        // DraftExecutionSourceId is not checked against the draft source table. With Restrict, a
        // draft source cannot be deleted while any grant still names it.
        migrationBuilder.AddForeignKey(
            name: "FK_workflow_run_grant_draft_source",
            table: "workflow_run_execution_grants",
            columns: ["AccountId", "DraftExecutionSourceId"],
            principalTable: "workflow_vnext_draft_execution_sources",
            principalColumns: ["AccountId", "Id"],
            onDelete: ReferentialAction.Restrict);
    }
}
