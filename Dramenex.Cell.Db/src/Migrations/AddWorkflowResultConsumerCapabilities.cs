/*
 * Extends the workflow grant and result-reference tables so a grant can carry a single
 * result-consumer capability and a reference can record where it came from and who revoked it. Up
 * first drops the grant checks and unique indexes whose rules change. It then adds nullable
 * columns to both tables. Last, it recreates the indexes and checks with rules per purpose and per
 * operation, so every new constraint names columns that already exist. Down throws, so this
 * migration cannot be rolled back through Entity Framework.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Adds result-consumer capability columns to workflow execution grants and
/// provenance and revocation audit columns to execution result references.
/// It replaces the purpose CHECK and the grant uniqueness index with
/// purpose-specific constraints and indexes.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261010130200_AddWorkflowResultConsumerCapabilities")]
public partial class AddWorkflowResultConsumerCapabilities : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The lifecycle check is replaced under the same name, so the old definition has to be
        // dropped before the new one can be added.
        migrationBuilder.DropCheckConstraint(
            name: "CK_workflow_run_execution_grants_lifecycle",
            table: "workflow_run_execution_grants");

        // Rows whose RevokedAt is null must also have a null RevocationReason. Once RevokedAt is
        // set, a result-consumer grant must also carry a non-empty reason, because with a null
        // reason its branch is false. For other purposes a null reason leaves the branch NULL, and
        // a CHECK accepts NULL, so only a reason that is present has to be non-empty.
        migrationBuilder.AddCheckConstraint(
            name: "CK_workflow_run_execution_grants_lifecycle",
            table: "workflow_run_execution_grants",
            sql: "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND (\"Purpose\" <> 'result-consumer' OR \"RevocationReason\" IS NOT NULL) AND length(\"RevocationReason\") > 0))");

        // The old unique index covers every purpose. Result-consumer grants need to repeat an
        // operation key under different intents, so this index is rebuilt below with a purpose
        // filter.
        migrationBuilder.DropIndex(
            name: "IX_workflow_run_execution_grants_AccountId_RunId_OperationKey",
            table: "workflow_run_execution_grants");

        // The purpose check is dropped here and added back only after the new columns exist,
        // because the new definition refers to them.
        migrationBuilder.DropCheckConstraint(
            name: "CK_workflow_run_execution_grants_purpose",
            table: "workflow_run_execution_grants");

        // This index is recreated below as two filtered indexes that split rows with and without a
        // ReferenceIntentId.
        migrationBuilder.DropIndex(
            name: "IX_execution_result_references_AccountId_ResultId_ConsumerRunId_ConsumerNodeId_ConsumerAttemptId_ReferenceKind",
            table: "execution_result_references");

        // Each new grant column is nullable and has no default, so existing rows get NULL. The
        // recreated purpose check requires exactly that for session-bootstrap and native-work
        // grants. The 200 and 71 lengths match the length() bounds that the purpose check enforces
        // at the database.
        migrationBuilder.AddColumn<string>(
            name: "ProducerAttemptId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ProducerExecutionId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ProducerIntentId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        // The 71-character digest columns hold "sha256:" (7 characters) followed by 64 lowercase
        // hex characters, as the purpose check's substr tests require.
        migrationBuilder.AddColumn<string>(
            name: "ProducerManifestDigest",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 71,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ProducerResultId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PublishedPermissionsDigest",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 71,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PublishedResultIntentDigest",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 71,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ReferenceId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ReferenceIntentId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        // The purpose check limits ReferenceKind to 'dependency' or 'pin', and it may be set only
        // on result.reference, result.pin and result.revoke grants.
        migrationBuilder.AddColumn<string>(
            name: "ReferenceKind",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 20,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ResultConsumptionPolicyDigest",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 71,
            nullable: true);

        // The purpose check limits ResultOperation to result.read, result.reference, result.pin or
        // result.revoke.
        migrationBuilder.AddColumn<string>(
            name: "ResultOperation",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 40,
            nullable: true);

        // This column is part of the result-consumer unique index created below, and the purpose
        // check requires it on those grants.
        migrationBuilder.AddColumn<string>(
            name: "ResultOperationIntentId",
            table: "workflow_run_execution_grants",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        // These reference columns are also nullable, so rows that already exist satisfy the
        // all-null branch of the provenance check added at the end.
        migrationBuilder.AddColumn<string>(
            name: "ConsumerGrantGeneration",
            table: "execution_result_references",
            type: "TEXT",
            maxLength: 71,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ProducerIntentId",
            table: "execution_result_references",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PublishedPermissionsDigest",
            table: "execution_result_references",
            type: "TEXT",
            maxLength: 71,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PublishedVersionId",
            table: "execution_result_references",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ReferenceIntentId",
            table: "execution_result_references",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        // This column, together with RevokedByGrantId and RevokedByIntentId, forms the revocation
        // audit, which the revoke-audit check requires to be all null or all set.
        migrationBuilder.AddColumn<string>(
            name: "RevokedByGrantGeneration",
            table: "execution_result_references",
            type: "TEXT",
            maxLength: 71,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "RevokedByGrantId",
            table: "execution_result_references",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "RevokedByIntentId",
            table: "execution_result_references",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        // The previous one-grant-per-(AccountId, RunId, OperationKey) rule now applies only to
        // session-bootstrap and native-work grants.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_AccountId_RunId_OperationKey",
            table: "workflow_run_execution_grants",
            columns: new[] { "AccountId", "RunId", "OperationKey" },
            unique: true,
            filter: "\"Purpose\" IN ('session-bootstrap', 'native-work')");

        // Adding ResultOperationIntentId lets one operation key hold several result-consumer
        // grants, one per intent. The purpose check forbids a null intent on these rows, so
        // SQLite's treatment of NULLs as distinct cannot create duplicates.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_AccountId_RunId_OperationKey_ResultOperationIntentId",
            table: "workflow_run_execution_grants",
            columns: new[] { "AccountId", "RunId", "OperationKey", "ResultOperationIntentId" },
            unique: true,
            filter: "\"Purpose\" = 'result-consumer'");

        // A row must match one of three branches, and any other Purpose text fails them all.
        // Session-bootstrap needs a SessionId and a published-version source, and every work,
        // result and new column must be null. Native-work needs the target, execution, work,
        // attempt and result ids plus three 71-character digests, and every new column must be
        // null. Result-consumer needs all of those, one operation, a one-element
        // AllowedOperationsJson matching that operation, empty roots and leases, producer ids, and
        // four well-formed sha256 digests.
        migrationBuilder.AddCheckConstraint(
            name: "CK_workflow_run_execution_grants_purpose",
            table: "workflow_run_execution_grants",
            sql: "(\"Purpose\" = 'session-bootstrap' AND \"SessionId\" IS NOT NULL AND length(\"SessionId\") BETWEEN 1 AND 200 AND \"ExecutionSourceKind\" = 'published-version' AND \"TargetId\" IS NULL AND \"ExecutionId\" IS NULL AND \"WorkId\" IS NULL AND \"AttemptId\" IS NULL AND \"ResultId\" IS NULL AND \"InvocationDigest\" IS NULL AND \"WorkIdentityDigest\" IS NULL AND \"PlanDigest\" IS NULL AND \"ResultOperationIntentId\" IS NULL AND \"ResultOperation\" IS NULL AND \"ProducerIntentId\" IS NULL AND \"ProducerExecutionId\" IS NULL AND \"ProducerResultId\" IS NULL AND \"ProducerAttemptId\" IS NULL AND \"ProducerManifestDigest\" IS NULL AND \"ResultConsumptionPolicyDigest\" IS NULL AND \"PublishedResultIntentDigest\" IS NULL AND \"PublishedPermissionsDigest\" IS NULL AND \"ReferenceKind\" IS NULL AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"Purpose\" = 'native-work' AND \"SessionId\" IS NULL AND \"TargetId\" IS NOT NULL AND length(\"TargetId\") BETWEEN 1 AND 200 AND \"ExecutionId\" IS NOT NULL AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND \"WorkId\" IS NOT NULL AND length(\"WorkId\") BETWEEN 1 AND 200 AND \"AttemptId\" IS NOT NULL AND length(\"AttemptId\") BETWEEN 1 AND 200 AND \"ResultId\" IS NOT NULL AND length(\"ResultId\") BETWEEN 1 AND 200 AND \"InvocationDigest\" IS NOT NULL AND length(\"InvocationDigest\") = 71 AND \"WorkIdentityDigest\" IS NOT NULL AND length(\"WorkIdentityDigest\") = 71 AND \"PlanDigest\" IS NOT NULL AND length(\"PlanDigest\") = 71 AND \"ProviderLeaseIdsJson\" = '[]' AND \"ResultOperationIntentId\" IS NULL AND \"ResultOperation\" IS NULL AND \"ProducerIntentId\" IS NULL AND \"ProducerExecutionId\" IS NULL AND \"ProducerResultId\" IS NULL AND \"ProducerAttemptId\" IS NULL AND \"ProducerManifestDigest\" IS NULL AND \"ResultConsumptionPolicyDigest\" IS NULL AND \"PublishedResultIntentDigest\" IS NULL AND \"PublishedPermissionsDigest\" IS NULL AND \"ReferenceKind\" IS NULL AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"Purpose\" = 'result-consumer' AND \"ExecutionSourceKind\" = 'published-version' AND \"SessionId\" IS NULL AND \"TargetId\" IS NOT NULL AND length(\"TargetId\") BETWEEN 1 AND 200 AND \"ExecutionId\" IS NOT NULL AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND \"WorkId\" IS NOT NULL AND length(\"WorkId\") BETWEEN 1 AND 200 AND \"AttemptId\" IS NOT NULL AND length(\"AttemptId\") BETWEEN 1 AND 200 AND \"ResultId\" IS NOT NULL AND length(\"ResultId\") BETWEEN 1 AND 200 AND \"InvocationDigest\" IS NOT NULL AND length(\"InvocationDigest\") = 71 AND \"WorkIdentityDigest\" IS NOT NULL AND length(\"WorkIdentityDigest\") = 71 AND \"PlanDigest\" IS NOT NULL AND length(\"PlanDigest\") = 71 AND \"ResultOperationIntentId\" IS NOT NULL AND length(\"ResultOperationIntentId\") BETWEEN 1 AND 200 AND \"ResultOperation\" IS NOT NULL AND ((\"ResultOperation\" = 'result.read' AND \"AllowedOperationsJson\" = '[\"result.read\"]') OR (\"ResultOperation\" = 'result.reference' AND \"AllowedOperationsJson\" = '[\"result.reference\"]') OR (\"ResultOperation\" = 'result.pin' AND \"AllowedOperationsJson\" = '[\"result.pin\"]') OR (\"ResultOperation\" = 'result.revoke' AND \"AllowedOperationsJson\" = '[\"result.revoke\"]')) AND \"AllowedRootsJson\" = '[]' AND \"ProviderLeaseIdsJson\" = '[]' AND \"ProducerIntentId\" IS NOT NULL AND length(\"ProducerIntentId\") BETWEEN 1 AND 200 AND \"ProducerExecutionId\" IS NOT NULL AND length(\"ProducerExecutionId\") BETWEEN 1 AND 200 AND \"ProducerResultId\" IS NOT NULL AND length(\"ProducerResultId\") BETWEEN 1 AND 200 AND \"ProducerAttemptId\" IS NOT NULL AND length(\"ProducerAttemptId\") BETWEEN 1 AND 200 AND \"ProducerManifestDigest\" IS NOT NULL AND length(\"ProducerManifestDigest\") = 71 AND substr(\"ProducerManifestDigest\", 1, 7) = 'sha256:' AND substr(\"ProducerManifestDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"ResultConsumptionPolicyDigest\" IS NOT NULL AND length(\"ResultConsumptionPolicyDigest\") = 71 AND substr(\"ResultConsumptionPolicyDigest\", 1, 7) = 'sha256:' AND substr(\"ResultConsumptionPolicyDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"PublishedResultIntentDigest\" IS NOT NULL AND length(\"PublishedResultIntentDigest\") = 71 AND substr(\"PublishedResultIntentDigest\", 1, 7) = 'sha256:' AND substr(\"PublishedResultIntentDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"PublishedPermissionsDigest\" IS NOT NULL AND length(\"PublishedPermissionsDigest\") = 71 AND substr(\"PublishedPermissionsDigest\", 1, 7) = 'sha256:' AND substr(\"PublishedPermissionsDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND ((\"ResultOperation\" = 'result.read' AND \"ReferenceKind\" IS NULL AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"ResultOperation\" = 'result.reference' AND \"ReferenceKind\" IS NOT NULL AND \"ReferenceKind\" = 'dependency' AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"ResultOperation\" = 'result.pin' AND \"ReferenceKind\" IS NOT NULL AND \"ReferenceKind\" = 'pin' AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"ResultOperation\" = 'result.revoke' AND \"ReferenceKind\" IS NOT NULL AND \"ReferenceKind\" IN ('dependency', 'pin') AND \"ReferenceId\" IS NOT NULL AND length(\"ReferenceId\") BETWEEN 1 AND 200 AND \"ReferenceIntentId\" IS NOT NULL AND length(\"ReferenceIntentId\") BETWEEN 1 AND 200)))");

        // This index covers references without provenance. Because of the
        // RevokedAtUnixMilliseconds filter, only unrevoked rows take part, so revoking a reference
        // frees its key for a new one.
        migrationBuilder.CreateIndex(
            name: "IX_execution_result_references_AccountId_ResultId_ConsumerRunId_ConsumerNodeId_ConsumerAttemptId_ReferenceKind",
            table: "execution_result_references",
            columns: new[] { "AccountId", "ResultId", "ConsumerRunId", "ConsumerNodeId", "ConsumerAttemptId", "ReferenceKind" },
            unique: true,
            filter: "\"RevokedAtUnixMilliseconds\" IS NULL AND \"ReferenceIntentId\" IS NULL");

        // Intent-bearing references are unique per ReferenceIntentId, so a consumer attempt can
        // hold several live references of the same kind if each has its own intent.
        migrationBuilder.CreateIndex(
            name: "IX_execution_result_references_AccountId_ResultId_ConsumerRunId_ConsumerNodeId_ConsumerAttemptId_ReferenceKind_ReferenceIntentId",
            table: "execution_result_references",
            columns: new[] { "AccountId", "ResultId", "ConsumerRunId", "ConsumerNodeId", "ConsumerAttemptId", "ReferenceKind", "ReferenceIntentId" },
            unique: true,
            filter: "\"RevokedAtUnixMilliseconds\" IS NULL AND \"ReferenceIntentId\" IS NOT NULL");

        // The five provenance columns are all null or all set. Each digest must be "sha256:" plus
        // 64 characters, and GLOB is case-sensitive, so the pattern rejects uppercase hex: a
        // digest containing 'A' fails.
        migrationBuilder.AddCheckConstraint(
            name: "CK_execution_reference_provenance",
            table: "execution_result_references",
            sql: "(\"ReferenceIntentId\" IS NULL AND \"ProducerIntentId\" IS NULL AND \"PublishedVersionId\" IS NULL AND \"PublishedPermissionsDigest\" IS NULL AND \"ConsumerGrantGeneration\" IS NULL) OR (\"ReferenceIntentId\" IS NOT NULL AND length(\"ReferenceIntentId\") BETWEEN 1 AND 200 AND \"ProducerIntentId\" IS NOT NULL AND length(\"ProducerIntentId\") BETWEEN 1 AND 200 AND \"PublishedVersionId\" IS NOT NULL AND length(\"PublishedVersionId\") BETWEEN 1 AND 200 AND \"PublishedPermissionsDigest\" IS NOT NULL AND length(\"PublishedPermissionsDigest\") = 71 AND substr(\"PublishedPermissionsDigest\", 1, 7) = 'sha256:' AND substr(\"PublishedPermissionsDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"ConsumerGrantGeneration\" IS NOT NULL AND length(\"ConsumerGrantGeneration\") = 71 AND substr(\"ConsumerGrantGeneration\", 1, 7) = 'sha256:' AND substr(\"ConsumerGrantGeneration\", 8, 64) NOT GLOB '*[^0-9a-f]*')");

        // A reference with a ReferenceIntentId can be revoked only with a full audit: grant id,
        // generation, intent, full provenance, a RevokedAtUnixMilliseconds no earlier than its
        // creation, and a RevokedByOperationKey of 1 to 500 characters. A reference without an
        // intent may still be revoked without an audit.
        migrationBuilder.AddCheckConstraint(
            name: "CK_execution_reference_revoke_audit",
            table: "execution_result_references",
            sql: "(\"RevokedByGrantId\" IS NULL AND \"RevokedByGrantGeneration\" IS NULL AND \"RevokedByIntentId\" IS NULL AND (\"ReferenceIntentId\" IS NULL OR \"RevokedAtUnixMilliseconds\" IS NULL)) OR (\"RevokedByGrantId\" IS NOT NULL AND length(\"RevokedByGrantId\") BETWEEN 1 AND 200 AND \"RevokedByGrantGeneration\" IS NOT NULL AND length(\"RevokedByGrantGeneration\") = 71 AND substr(\"RevokedByGrantGeneration\", 1, 7) = 'sha256:' AND substr(\"RevokedByGrantGeneration\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"RevokedByIntentId\" IS NOT NULL AND length(\"RevokedByIntentId\") BETWEEN 1 AND 200 AND \"ReferenceIntentId\" IS NOT NULL AND length(\"ReferenceIntentId\") BETWEEN 1 AND 200 AND \"ProducerIntentId\" IS NOT NULL AND length(\"ProducerIntentId\") BETWEEN 1 AND 200 AND \"PublishedVersionId\" IS NOT NULL AND length(\"PublishedVersionId\") BETWEEN 1 AND 200 AND \"PublishedPermissionsDigest\" IS NOT NULL AND length(\"PublishedPermissionsDigest\") = 71 AND substr(\"PublishedPermissionsDigest\", 1, 7) = 'sha256:' AND substr(\"PublishedPermissionsDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"ConsumerGrantGeneration\" IS NOT NULL AND length(\"ConsumerGrantGeneration\") = 71 AND substr(\"ConsumerGrantGeneration\", 1, 7) = 'sha256:' AND substr(\"ConsumerGrantGeneration\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"RevokedAtUnixMilliseconds\" IS NOT NULL AND \"RevokedAtUnixMilliseconds\" >= \"CreatedAtUnixMilliseconds\" AND \"RevokedByOperationKey\" IS NOT NULL AND length(\"RevokedByOperationKey\") BETWEEN 1 AND 500)");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rollback is refused outright, so undoing this schema change needs a restore rather than
        // a Down migration.
        throw new NotSupportedException(
            "workflow_result_consumer_capabilities_require_retained_schema");
    }
}
