/*
 * Extends the SQLite schema for native controller recovery. It adds two nullable JSON columns,
 * each guarded by a check constraint. It creates the execution_native_live_scope_challenges table,
 * keyed by nonce, whose rows snapshot an execution's identity, lease, admission, grant and digest
 * values. A row moves from pending to consumed only when a live kernel-scope proof is recorded
 * inside its issue window. Most of the validation lives in the database as check constraints, so a
 * row that breaks them is refused on insert or update whatever code writes it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Adds execution-scoped present-bound live-scope proof persistence for native controller recovery policy.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261010170000_AddExecutionNativeControllerRecovery")]
public partial class AddExecutionNativeControllerRecovery : Migration
{
    /// <summary>
    /// Each column is added before the check constraint that names it. The constraint expression
    /// refers to the column, so reversing that order would leave the constraint pointing at a
    /// column that does not exist yet.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing command_executions rows get NULL here. NULL is always allowed by the constraint
        // below, so adding the column cannot break rows that are already stored.
        migrationBuilder.AddColumn<string>("NativeStartedIsolationProofJson", "command_executions", "TEXT", maxLength: 16384, nullable: true);
        // A non-null proof is only allowed on an execution with StartedAt above zero, profile
        // 'durable-v1' and a non-null AtStartCleanupPinJson. Its size is measured in bytes through
        // the BLOB cast, from 2 to 16384; 2 is the size of "{}". The text must pass SQLite's
        // json_valid, and after ltrim strips leading spaces it must start with '{'. For example, '
        // {"a":1}' passes, while '[1]' fails because the value is valid JSON but not an object.
        migrationBuilder.AddCheckConstraint("CK_command_executions_native_started_isolation_proof", "command_executions", "\"NativeStartedIsolationProofJson\" IS NULL OR (\"StartedAt\" IS NOT NULL AND \"StartedAt\" > 0 AND \"ExecutionProfile\" = 'durable-v1' AND \"AtStartCleanupPinJson\" IS NOT NULL AND length(CAST(\"NativeStartedIsolationProofJson\" AS BLOB)) BETWEEN 2 AND 16384 AND json_valid(\"NativeStartedIsolationProofJson\") AND substr(ltrim(\"NativeStartedIsolationProofJson\"), 1, 1) = '{')");
        // This column has a smaller 4096 limit. Unlike the command_executions proof, its check
        // below does not depend on any other column of the receipt row.
        migrationBuilder.AddColumn<string>("NativeIsolationEvidenceJson", "execution_artifact_collection_receipts", "TEXT", maxLength: 4096, nullable: true);
        // This uses the same shape check as the execution proof: NULL, or a JSON object of 2 to
        // 4096 bytes that starts with '{' after leading spaces are trimmed. No other column is
        // involved.
        migrationBuilder.AddCheckConstraint(
            "CK_execution_collection_native_isolation_evidence",
            "execution_artifact_collection_receipts",
            "\"NativeIsolationEvidenceJson\" IS NULL OR (length(CAST(\"NativeIsolationEvidenceJson\" AS BLOB)) BETWEEN 2 AND 4096 AND json_valid(\"NativeIsolationEvidenceJson\") AND substr(ltrim(\"NativeIsolationEvidenceJson\"), 1, 1) = '{')");

        // Each row is one issued challenge. The required columns fix the execution, run, attempt,
        // claim, admission, credential, grant and plan values that were observed at issue time.
        // The nullable group from ProofKind to ConsumedAtUnixMilliseconds stays empty until the
        // challenge is consumed. The 71-character limits fit a 'sha256:' prefix plus 64 hex
        // digits, as the fields constraint enforces.
        migrationBuilder.CreateTable(
            name: "execution_native_live_scope_challenges",
            columns: table => new
            {
                Nonce = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                Purpose = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                RequestDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                MachineId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                TargetId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                NodeId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AttemptNumber = table.Column<int>(type: "INTEGER", nullable: false),
                AttemptId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                OperationKey = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                ObservedRunOwner = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ObservedRunLeaseExpiresAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: false),
                ObservedRunRevision = table.Column<int>(type: "INTEGER", nullable: false),
                ClaimLeaseExpiresAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: false),
                ClaimId = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                AdmissionLeaseId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AdmissionClaimId = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                AdmissionReservationDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                MachinePrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                MachineCredentialVersion = table.Column<int>(type: "INTEGER", nullable: false),
                AccountSecurityVersion = table.Column<int>(type: "INTEGER", nullable: false),
                PolicyVersion = table.Column<int>(type: "INTEGER", nullable: false),
                MachineBindingGeneration = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                GrantId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                GrantGeneration = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                WriterFencingToken = table.Column<long>(type: "BIGINT", nullable: false),
                WorkIdentityDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                PayloadHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                CanonicalWorkPlanDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                InvocationDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                PlanVersion = table.Column<int>(type: "INTEGER", nullable: false),
                NativeOperationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PinJson = table.Column<string>(type: "TEXT", maxLength: 32768, nullable: false),
                PinDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                ProposedControllerOwner = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                IssuedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: false),
                ExpiresAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: false),
                State = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                ProofKind = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                ObservedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: true),
                KernelScopeProcessCount = table.Column<int>(type: "INTEGER", nullable: true),
                OwnerGeneration = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                ConsumedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: true),
                CreatedAtUnixMilliseconds = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                // The nonce is the whole key, so inserting a second row with the same nonce fails,
                // and each nonce names at most one challenge.
                table.PrimaryKey("PK_execution_native_live_scope_challenges", x => x.Nonce);
                // Purpose must be one of two values, and each value fixes whether
                // ProposedControllerOwner is present. 'controller_adoption.v1' requires an owner
                // of 1 to 200 characters. 'retained_maintenance.v1' requires NULL. An adoption row
                // with no owner, or a maintenance row with one, is rejected.
                table.CheckConstraint("CK_execution_native_live_scope_challenge_scope", "\"Purpose\" IN ('controller_adoption.v1', 'retained_maintenance.v1') AND ((\"Purpose\" = 'controller_adoption.v1' AND \"ProposedControllerOwner\" IS NOT NULL AND length(\"ProposedControllerOwner\") BETWEEN 1 AND 200) OR (\"Purpose\" = 'retained_maintenance.v1' AND \"ProposedControllerOwner\" IS NULL))");
                // A row is either pending, with all five proof columns NULL, or consumed, with
                // ProofKind exactly 'live_kernel_scope.v1', a positive observation time, a process
                // count above zero and an OwnerGeneration of 1 to 512 characters. ConsumedAt must
                // satisfy IssuedAt <= ConsumedAt < ExpiresAt. For example, with IssuedAt 1000 and
                // ExpiresAt 16000, consuming at 16000 fails, while 15999 passes. Any other State
                // value matches neither branch and is refused.
                table.CheckConstraint("CK_execution_native_live_scope_challenge_state", "(\"State\" = 'pending' AND \"ProofKind\" IS NULL AND \"ObservedAtUnixMilliseconds\" IS NULL AND \"KernelScopeProcessCount\" IS NULL AND \"OwnerGeneration\" IS NULL AND \"ConsumedAtUnixMilliseconds\" IS NULL) OR (\"State\" = 'consumed' AND \"ProofKind\" IS NOT NULL AND \"ProofKind\" = 'live_kernel_scope.v1' AND \"ObservedAtUnixMilliseconds\" IS NOT NULL AND \"ObservedAtUnixMilliseconds\" > 0 AND \"KernelScopeProcessCount\" IS NOT NULL AND \"KernelScopeProcessCount\" > 0 AND \"OwnerGeneration\" IS NOT NULL AND length(\"OwnerGeneration\") BETWEEN 1 AND 512 AND \"ConsumedAtUnixMilliseconds\" IS NOT NULL AND \"ConsumedAtUnixMilliseconds\" >= \"IssuedAtUnixMilliseconds\" AND \"ConsumedAtUnixMilliseconds\" < \"ExpiresAtUnixMilliseconds\")");
                // Each nested replace chain removes the characters 0-9 and a-f, and the check
                // requires an empty result. That admits only lowercase hex: in 'abc0' everything
                // is removed and the length is 0, but 'ABC0' leaves 'ABC' and fails. The nonce and
                // PayloadHash must be exactly 64 such characters. Each digest column must be
                // 'sha256:' followed by 64 of them, 71 characters in all. The claim lease must end
                // after issue, PlanVersion must equal 4, and NativeOperationId must equal
                // ExecutionId. ExpiresAt minus IssuedAt may be at most 15000 ms: with IssuedAt
                // 1000000, ExpiresAt 1015000 passes and 1015001 fails. PinJson is limited by
                // character length, not byte length, and is not checked with json_valid.
                table.CheckConstraint(
                    "CK_execution_native_live_scope_challenge_fields",
                    "\"Nonce\" IS NOT NULL AND length(\"Nonce\") = 64 AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(\"Nonce\", \'0\', \'\'), \'1\', \'\'), \'2\', \'\'), \'3\', \'\'), \'4\', \'\'), \'5\', \'\'), \'6\', \'\'), \'7\', \'\'), \'8\', \'\'), \'9\', \'\'), \'a\', \'\'), \'b\', \'\'), \'c\', \'\'), \'d\', \'\'), \'e\', \'\'), \'f\', \'\')) = 0 " +
                    "AND length(\"Purpose\") BETWEEN 1 AND 64 AND \"RequestDigest\" IS NOT NULL AND length(\"RequestDigest\") = 71 AND substr(\"RequestDigest\", 1, 7) = \'sha256:\' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"RequestDigest\", 8), \'0\', \'\'), \'1\', \'\'), \'2\', \'\'), \'3\', \'\'), \'4\', \'\'), \'5\', \'\'), \'6\', \'\'), \'7\', \'\'), \'8\', \'\'), \'9\', \'\'), \'a\', \'\'), \'b\', \'\'), \'c\', \'\'), \'d\', \'\'), \'e\', \'\'), \'f\', \'\')) = 0 " +
                    "AND length(\"AccountId\") BETWEEN 1 AND 200 AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"TargetId\") BETWEEN 1 AND 200 AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND length(\"RunId\") BETWEEN 1 AND 200 AND length(\"NodeId\") BETWEEN 1 AND 200 AND \"AttemptNumber\" >= 1 AND length(\"AttemptId\") BETWEEN 1 AND 200 AND length(\"OperationKey\") BETWEEN 1 AND 500 AND length(\"ObservedRunOwner\") BETWEEN 1 AND 200 AND \"ObservedRunLeaseExpiresAtUnixMilliseconds\" > 0 AND \"ObservedRunRevision\" >= 1 AND \"ClaimLeaseExpiresAtUnixMilliseconds\" > \"IssuedAtUnixMilliseconds\" AND length(\"ClaimId\") BETWEEN 1 AND 512 AND length(\"AdmissionLeaseId\") BETWEEN 1 AND 200 AND length(\"AdmissionClaimId\") BETWEEN 1 AND 512 AND \"AdmissionReservationDigest\" IS NOT NULL AND length(\"AdmissionReservationDigest\") = 71 AND substr(\"AdmissionReservationDigest\", 1, 7) = \'sha256:\' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"AdmissionReservationDigest\", 8), \'0\', \'\'), \'1\', \'\'), \'2\', \'\'), \'3\', \'\'), \'4\', \'\'), \'5\', \'\'), \'6\', \'\'), \'7\', \'\'), \'8\', \'\'), \'9\', \'\'), \'a\', \'\'), \'b\', \'\'), \'c\', \'\'), \'d\', \'\'), \'e\', \'\'), \'f\', \'\')) = 0 " +
                    "AND length(\"MachinePrincipalId\") BETWEEN 1 AND 200 AND \"MachineCredentialVersion\" > 0 AND \"AccountSecurityVersion\" > 0 AND \"PolicyVersion\" > 0 AND length(\"MachineBindingGeneration\") BETWEEN 1 AND 512 AND length(\"GrantId\") BETWEEN 1 AND 200 AND \"GrantGeneration\" IS NOT NULL AND length(\"GrantGeneration\") = 71 AND substr(\"GrantGeneration\", 1, 7) = \'sha256:\' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"GrantGeneration\", 8), \'0\', \'\'), \'1\', \'\'), \'2\', \'\'), \'3\', \'\'), \'4\', \'\'), \'5\', \'\'), \'6\', \'\'), \'7\', \'\'), \'8\', \'\'), \'9\', \'\'), \'a\', \'\'), \'b\', \'\'), \'c\', \'\'), \'d\', \'\'), \'e\', \'\'), \'f\', \'\')) = 0 " +
                    "AND \"WriterFencingToken\" >= 1 AND \"WorkIdentityDigest\" IS NOT NULL AND length(\"WorkIdentityDigest\") = 71 AND substr(\"WorkIdentityDigest\", 1, 7) = \'sha256:\' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"WorkIdentityDigest\", 8), \'0\', \'\'), \'1\', \'\'), \'2\', \'\'), \'3\', \'\'), \'4\', \'\'), \'5\', \'\'), \'6\', \'\'), \'7\', \'\'), \'8\', \'\'), \'9\', \'\'), \'a\', \'\'), \'b\', \'\'), \'c\', \'\'), \'d\', \'\'), \'e\', \'\'), \'f\', \'\')) = 0 " +
                    "AND \"PayloadHash\" IS NOT NULL AND length(\"PayloadHash\") = 64 AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(\"PayloadHash\", \'0\', \'\'), \'1\', \'\'), \'2\', \'\'), \'3\', \'\'), \'4\', \'\'), \'5\', \'\'), \'6\', \'\'), \'7\', \'\'), \'8\', \'\'), \'9\', \'\'), \'a\', \'\'), \'b\', \'\'), \'c\', \'\'), \'d\', \'\'), \'e\', \'\'), \'f\', \'\')) = 0 " +
                    "AND \"CanonicalWorkPlanDigest\" IS NOT NULL AND length(\"CanonicalWorkPlanDigest\") = 71 AND substr(\"CanonicalWorkPlanDigest\", 1, 7) = \'sha256:\' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"CanonicalWorkPlanDigest\", 8), \'0\', \'\'), \'1\', \'\'), \'2\', \'\'), \'3\', \'\'), \'4\', \'\'), \'5\', \'\'), \'6\', \'\'), \'7\', \'\'), \'8\', \'\'), \'9\', \'\'), \'a\', \'\'), \'b\', \'\'), \'c\', \'\'), \'d\', \'\'), \'e\', \'\'), \'f\', \'\')) = 0 " +
                    "AND \"InvocationDigest\" IS NOT NULL AND length(\"InvocationDigest\") = 71 AND substr(\"InvocationDigest\", 1, 7) = \'sha256:\' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"InvocationDigest\", 8), \'0\', \'\'), \'1\', \'\'), \'2\', \'\'), \'3\', \'\'), \'4\', \'\'), \'5\', \'\'), \'6\', \'\'), \'7\', \'\'), \'8\', \'\'), \'9\', \'\'), \'a\', \'\'), \'b\', \'\'), \'c\', \'\'), \'d\', \'\'), \'e\', \'\'), \'f\', \'\')) = 0 " +
                    "AND \"PlanVersion\" = 4 AND \"NativeOperationId\" = \"ExecutionId\" AND length(\"PinJson\") BETWEEN 1 AND 32768 AND \"PinDigest\" IS NOT NULL AND length(\"PinDigest\") = 71 AND substr(\"PinDigest\", 1, 7) = \'sha256:\' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"PinDigest\", 8), \'0\', \'\'), \'1\', \'\'), \'2\', \'\'), \'3\', \'\'), \'4\', \'\'), \'5\', \'\'), \'6\', \'\'), \'7\', \'\'), \'8\', \'\'), \'9\', \'\'), \'a\', \'\'), \'b\', \'\'), \'c\', \'\'), \'d\', \'\'), \'e\', \'\'), \'f\', \'\')) = 0 " +
                    "AND \"IssuedAtUnixMilliseconds\" > 0 AND \"ExpiresAtUnixMilliseconds\" > \"IssuedAtUnixMilliseconds\" AND \"ExpiresAtUnixMilliseconds\" - \"IssuedAtUnixMilliseconds\" <= 15000 AND length(\"State\") BETWEEN 1 AND 16 AND \"CreatedAtUnixMilliseconds\" > 0");
                // With Restrict, deleting an accounts row that still has challenge rows is
                // refused. Those rows must be removed first.
                table.ForeignKey(
                    name: "FK_execution_native_live_scope_challenges_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });
        // This index on AccountId alone also backs the foreign key, so the account-delete check
        // can find referencing challenges without scanning the table.
        migrationBuilder.CreateIndex("IX_execution_native_live_scope_challenges_Account", "execution_native_live_scope_challenges", "AccountId");
        // None of these indexes is unique, so several challenges may share the same account,
        // execution and claim. This one serves lookups that filter on all three columns, or on the
        // AccountId and ExecutionId prefix.
        migrationBuilder.CreateIndex("IX_execution_native_live_scope_challenges_ExecutionClaim", "execution_native_live_scope_challenges", new[] { "AccountId", "ExecutionId", "ClaimId" });
        // Serves queries that find challenges for one account's run, optionally narrowed to a
        // single ObservedRunRevision.
        migrationBuilder.CreateIndex("IX_execution_native_live_scope_challenges_RunRevision", "execution_native_live_scope_challenges", new[] { "AccountId", "RunId", "ObservedRunRevision" });
        // State is the leading column here, so the index can serve queries that select rows of one
        // state ordered or bounded by expiry time, such as pending challenges that have passed
        // ExpiresAtUnixMilliseconds.
        migrationBuilder.CreateIndex("IX_execution_native_live_scope_challenges_StateExpiry", "execution_native_live_scope_challenges", new[] { "State", "ExpiresAtUnixMilliseconds" });
    }
}
