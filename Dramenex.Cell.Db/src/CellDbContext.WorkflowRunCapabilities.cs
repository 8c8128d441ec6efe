/*
 * Defines the database model for two workflow-run tables: execution grants and provider credential
 * leases. A single static method configures each entity in turn: check constraints first, then
 * keys, column lengths, indexes, timestamp conversion through Iso and NullableIso, and finally
 * foreign keys. Most foreign keys pair AccountId with the referenced id, so a row can only point
 * at parents in its own account. In the grants table, Purpose and ExecutionSourceKind decide which
 * optional columns must be filled and which must stay null. The constraint SQL uses length, substr
 * and GLOB, which SQLite provides.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// Takes the shared ModelBuilder and adds both entity configurations to it. It reads no context
    /// state, which is why it can be static; the two entity blocks do not depend on each other's
    /// order.
    /// </summary>
    private static void ConfigureWorkflowRunCapabilities(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellWorkflowRunExecutionGrant>(entity =>
        {
            // The table callback holds the database-level rules. They are enforced on every insert
            // and update, including rows written outside EF.
            entity.ToTable("workflow_run_execution_grants", table =>
            {
                // Checks only lengths: ids at 5 to 200 characters, some scoping ids at 1 to 200,
                // and OperationKey up to 500. Every column named here is required in the property
                // mapping below, so none of these length tests can be skipped by a null.
                table.HasCheckConstraint(
                    "CK_workflow_run_execution_grants_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkflowPrincipalId\") BETWEEN 1 AND 200 AND length(\"WorkflowId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"MachineId\") BETWEEN 5 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200 AND length(\"NodeId\") BETWEEN 1 AND 200 AND length(\"OperationKey\") BETWEEN 1 AND 500 AND length(\"ExecutionOwner\") BETWEEN 1 AND 200");
                // Allows two source shapes only. In the first, ExecutionSourceKind is
                // 'published-version', VersionId and InstanceId are set, ExecutionSourceId equals
                // VersionId and there is no draft id. In the second, a 'native-work' row is
                // 'draft-snapshot' with VersionId null and ExecutionSourceId equal to
                // DraftExecutionSourceId. So a session-bootstrap or result-consumer row can never
                // run from a draft.
                table.HasCheckConstraint(
                    "CK_workflow_run_execution_grants_source",
                    "length(\"ExecutionSourceId\") BETWEEN 5 AND 200 AND ((\"ExecutionSourceKind\" = 'published-version' AND \"VersionId\" IS NOT NULL AND \"InstanceId\" IS NOT NULL AND length(\"InstanceId\") BETWEEN 5 AND 200 AND \"ExecutionSourceId\" = \"VersionId\" AND \"DraftExecutionSourceId\" IS NULL) OR (\"Purpose\" = 'native-work' AND \"ExecutionSourceKind\" = 'draft-snapshot' AND \"VersionId\" IS NULL AND \"DraftExecutionSourceId\" IS NOT NULL AND \"DraftExecutionSourceId\" = \"ExecutionSourceId\"))");
                // Splits rows by Purpose into three exclusive shapes. 'session-bootstrap' needs
                // SessionId, and every work, result, producer and reference column must be null.
                // 'native-work' has no SessionId, requires the five work ids and three
                // 71-character digests, and has an empty lease list. 'result-consumer' requires
                // all of that plus a producer block. Any other Purpose value fails every branch
                // and is rejected.
                table.HasCheckConstraint(
                    "CK_workflow_run_execution_grants_purpose",
                    "(\"Purpose\" = 'session-bootstrap' AND \"SessionId\" IS NOT NULL AND length(\"SessionId\") BETWEEN 1 AND 200 AND \"ExecutionSourceKind\" = 'published-version' AND \"TargetId\" IS NULL AND \"ExecutionId\" IS NULL AND \"WorkId\" IS NULL AND \"AttemptId\" IS NULL AND \"ResultId\" IS NULL AND \"InvocationDigest\" IS NULL AND \"WorkIdentityDigest\" IS NULL AND \"PlanDigest\" IS NULL AND \"ResultOperationIntentId\" IS NULL AND \"ResultOperation\" IS NULL AND \"ProducerIntentId\" IS NULL AND \"ProducerExecutionId\" IS NULL AND \"ProducerResultId\" IS NULL AND \"ProducerAttemptId\" IS NULL AND \"ProducerManifestDigest\" IS NULL AND \"ResultConsumptionPolicyDigest\" IS NULL AND \"PublishedResultIntentDigest\" IS NULL AND \"PublishedPermissionsDigest\" IS NULL AND \"ReferenceKind\" IS NULL AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"Purpose\" = 'native-work' AND \"SessionId\" IS NULL AND \"TargetId\" IS NOT NULL AND length(\"TargetId\") BETWEEN 1 AND 200 AND \"ExecutionId\" IS NOT NULL AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND \"WorkId\" IS NOT NULL AND length(\"WorkId\") BETWEEN 1 AND 200 AND \"AttemptId\" IS NOT NULL AND length(\"AttemptId\") BETWEEN 1 AND 200 AND \"ResultId\" IS NOT NULL AND length(\"ResultId\") BETWEEN 1 AND 200 AND \"InvocationDigest\" IS NOT NULL AND length(\"InvocationDigest\") = 71 AND \"WorkIdentityDigest\" IS NOT NULL AND length(\"WorkIdentityDigest\") = 71 AND \"PlanDigest\" IS NOT NULL AND length(\"PlanDigest\") = 71 AND \"ProviderLeaseIdsJson\" = '[]' AND \"ResultOperationIntentId\" IS NULL AND \"ResultOperation\" IS NULL AND \"ProducerIntentId\" IS NULL AND \"ProducerExecutionId\" IS NULL AND \"ProducerResultId\" IS NULL AND \"ProducerAttemptId\" IS NULL AND \"ProducerManifestDigest\" IS NULL AND \"ResultConsumptionPolicyDigest\" IS NULL AND \"PublishedResultIntentDigest\" IS NULL AND \"PublishedPermissionsDigest\" IS NULL AND \"ReferenceKind\" IS NULL AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"Purpose\" = 'result-consumer' AND \"ExecutionSourceKind\" = 'published-version' AND \"SessionId\" IS NULL AND \"TargetId\" IS NOT NULL AND length(\"TargetId\") BETWEEN 1 AND 200 AND \"ExecutionId\" IS NOT NULL AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND \"WorkId\" IS NOT NULL AND length(\"WorkId\") BETWEEN 1 AND 200 AND \"AttemptId\" IS NOT NULL AND length(\"AttemptId\") BETWEEN 1 AND 200 AND \"ResultId\" IS NOT NULL AND length(\"ResultId\") BETWEEN 1 AND 200 AND \"InvocationDigest\" IS NOT NULL AND length(\"InvocationDigest\") = 71 AND \"WorkIdentityDigest\" IS NOT NULL AND length(\"WorkIdentityDigest\") = 71 AND \"PlanDigest\" IS NOT NULL AND length(\"PlanDigest\") = 71 AND \"ResultOperationIntentId\" IS NOT NULL AND length(\"ResultOperationIntentId\") BETWEEN 1 AND 200 AND \"ResultOperation\" IS NOT NULL AND ((\"ResultOperation\" = 'result.read' AND \"AllowedOperationsJson\" = '[\"result.read\"]') OR (\"ResultOperation\" = 'result.reference' AND \"AllowedOperationsJson\" = '[\"result.reference\"]') OR (\"ResultOperation\" = 'result.pin' AND \"AllowedOperationsJson\" = '[\"result.pin\"]') OR (\"ResultOperation\" = 'result.revoke' AND \"AllowedOperationsJson\" = '[\"result.revoke\"]')) AND \"AllowedRootsJson\" = '[]' AND \"ProviderLeaseIdsJson\" = '[]' AND \"ProducerIntentId\" IS NOT NULL AND length(\"ProducerIntentId\") BETWEEN 1 AND 200 AND \"ProducerExecutionId\" IS NOT NULL AND length(\"ProducerExecutionId\") BETWEEN 1 AND 200 AND \"ProducerResultId\" IS NOT NULL AND length(\"ProducerResultId\") BETWEEN 1 AND 200 AND \"ProducerAttemptId\" IS NOT NULL AND length(\"ProducerAttemptId\") BETWEEN 1 AND 200 AND \"ProducerManifestDigest\" IS NOT NULL AND length(\"ProducerManifestDigest\") = 71 AND substr(\"ProducerManifestDigest\", 1, 7) = 'sha256:' AND substr(\"ProducerManifestDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"ResultConsumptionPolicyDigest\" IS NOT NULL AND length(\"ResultConsumptionPolicyDigest\") = 71 AND substr(\"ResultConsumptionPolicyDigest\", 1, 7) = 'sha256:' AND substr(\"ResultConsumptionPolicyDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"PublishedResultIntentDigest\" IS NOT NULL AND length(\"PublishedResultIntentDigest\") = 71 AND substr(\"PublishedResultIntentDigest\", 1, 7) = 'sha256:' AND substr(\"PublishedResultIntentDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"PublishedPermissionsDigest\" IS NOT NULL AND length(\"PublishedPermissionsDigest\") = 71 AND substr(\"PublishedPermissionsDigest\", 1, 7) = 'sha256:' AND substr(\"PublishedPermissionsDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND ((\"ResultOperation\" = 'result.read' AND \"ReferenceKind\" IS NULL AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"ResultOperation\" = 'result.reference' AND \"ReferenceKind\" IS NOT NULL AND \"ReferenceKind\" = 'dependency' AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"ResultOperation\" = 'result.pin' AND \"ReferenceKind\" IS NOT NULL AND \"ReferenceKind\" = 'pin' AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"ResultOperation\" = 'result.revoke' AND \"ReferenceKind\" IS NOT NULL AND \"ReferenceKind\" IN ('dependency', 'pin') AND \"ReferenceId\" IS NOT NULL AND length(\"ReferenceId\") BETWEEN 1 AND 200 AND \"ReferenceIntentId\" IS NOT NULL AND length(\"ReferenceIntentId\") BETWEEN 1 AND 200)))");
                // Both hashes are 64 characters, and a row's token hash may not equal its nonce
                // hash. Together with the unique indexes below, each hash identifies at most one
                // grant.
                table.HasCheckConstraint(
                    "CK_workflow_run_execution_grants_hashes",
                    "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");
                // Length above 2 means AllowedOperationsJson can never be the empty array '[]'.
                // The roots and lease-id lists may be '[]' but not shorter.
                table.HasCheckConstraint(
                    "CK_workflow_run_execution_grants_payload",
                    "length(\"AllowedOperationsJson\") > 2 AND length(\"AllowedRootsJson\") >= 2 AND length(\"ProviderLeaseIdsJson\") >= 2");
                // Attempt numbering starts at 1, and WorkspaceRoot may not be an empty string.
                // WorkspaceRoot has no maximum length in the mapping.
                table.HasCheckConstraint(
                    "CK_workflow_run_execution_grants_attempt",
                    "\"AttemptNumber\" >= 1 AND length(\"WorkspaceRoot\") > 0");
                // A declared workspace root is allowed only on native-work rows and is capped at
                // 4096 characters, matching HasMaxLength below. Other purposes must leave it null.
                table.HasCheckConstraint(
                    "CK_workflow_run_execution_grants_declared_workspace_root",
                    "(\"DeclaredWorkspaceRoot\" IS NULL OR (\"Purpose\" = 'native-work' AND length(\"DeclaredWorkspaceRoot\") BETWEEN 1 AND 4096))");
                // A fencing token of 0 or less is rejected; the column is stored as BIGINT.
                table.HasCheckConstraint(
                    "CK_workflow_run_execution_grants_fence",
                    "\"WriterFencingToken\" >= 1");
                // All three version counters start at 1, so a zero or negative version never
                // reaches the table.
                table.HasCheckConstraint(
                    "CK_workflow_run_execution_grants_versions",
                    "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
                // A grant must expire strictly after it is issued, and it cannot be revoked before
                // issue. RevokedAt and RevocationReason are null together while the grant is live.
                // After revocation an empty reason is rejected, and a result-consumer row must
                // carry a non-null reason. For the other purposes, a null reason makes length()
                // yield NULL, which a CHECK accepts.
                table.HasCheckConstraint(
                    "CK_workflow_run_execution_grants_lifecycle",
                    "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND (\"Purpose\" <> 'result-consumer' OR \"RevocationReason\" IS NOT NULL) AND length(\"RevocationReason\") > 0))");
            });
            // Id alone is the primary key. The alternate key on (AccountId, Id) adds a unique pair
            // that composite foreign keys can target.
            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200);
            // Rows inserted without a Purpose become 'session-bootstrap'. That is the shape
            // requiring SessionId and a published version, so such an insert still has to meet
            // that branch of the purpose check.
            entity.Property(row => row.Purpose).HasMaxLength(40).HasDefaultValue("session-bootstrap").IsRequired();
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkflowPrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkflowId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.RunId).HasMaxLength(200).IsRequired();
            // InstanceId is optional here because draft-snapshot rows are not required by the
            // source check to have one.
            entity.Property(row => row.InstanceId).HasMaxLength(200);
            entity.Property(row => row.ExecutionSourceKind).HasMaxLength(40).IsRequired();
            entity.Property(row => row.ExecutionSourceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.VersionId).HasMaxLength(200);
            entity.Property(row => row.DraftExecutionSourceId).HasMaxLength(200);
            entity.Property(row => row.ProjectId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.MachineId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ExecutionEnvironmentId).HasMaxLength(200).IsRequired();
            // The columns from SessionId to ReferenceIntentId are nullable in the mapping. Whether
            // each must be null or set is decided per Purpose by the purpose check above.
            entity.Property(row => row.SessionId).HasMaxLength(200);
            entity.Property(row => row.TargetId).HasMaxLength(200);
            entity.Property(row => row.ExecutionId).HasMaxLength(200);
            entity.Property(row => row.WorkId).HasMaxLength(200);
            entity.Property(row => row.AttemptId).HasMaxLength(200);
            entity.Property(row => row.ResultId).HasMaxLength(200);
            // 71 is the length of 'sha256:' (7) plus a 64-character hex digest, the same size the
            // purpose check enforces.
            entity.Property(row => row.InvocationDigest).HasMaxLength(71);
            entity.Property(row => row.WorkIdentityDigest).HasMaxLength(71);
            entity.Property(row => row.PlanDigest).HasMaxLength(71);
            entity.Property(row => row.ResultOperationIntentId).HasMaxLength(200);
            entity.Property(row => row.ResultOperation).HasMaxLength(40);
            entity.Property(row => row.ProducerIntentId).HasMaxLength(200);
            entity.Property(row => row.ProducerExecutionId).HasMaxLength(200);
            entity.Property(row => row.ProducerResultId).HasMaxLength(200);
            entity.Property(row => row.ProducerAttemptId).HasMaxLength(200);
            entity.Property(row => row.ProducerManifestDigest).HasMaxLength(71);
            entity.Property(row => row.ResultConsumptionPolicyDigest).HasMaxLength(71);
            entity.Property(row => row.PublishedResultIntentDigest).HasMaxLength(71);
            entity.Property(row => row.PublishedPermissionsDigest).HasMaxLength(71);
            // 20 characters covers the only allowed values, 'dependency' and 'pin'.
            entity.Property(row => row.ReferenceKind).HasMaxLength(20);
            entity.Property(row => row.ReferenceId).HasMaxLength(200);
            entity.Property(row => row.ReferenceIntentId).HasMaxLength(200);
            entity.Property(row => row.NodeId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.OperationKey).HasMaxLength(500).IsRequired();
            entity.Property(row => row.ExecutionOwner).HasMaxLength(200).IsRequired();
            // WorkspaceRoot is required but unbounded here; the attempt check only forbids the
            // empty string.
            entity.Property(row => row.WorkspaceRoot).IsRequired();
            entity.Property(row => row.DeclaredWorkspaceRoot).HasMaxLength(4096);
            entity.Property(row => row.TokenHash).HasMaxLength(64).IsRequired();
            entity.Property(row => row.NonceHash).HasMaxLength(64).IsRequired();
            // The three JSON columns are required text; their exact contents are constrained by
            // the payload and purpose checks.
            entity.Property(row => row.AllowedOperationsJson).IsRequired();
            entity.Property(row => row.AllowedRootsJson).IsRequired();
            entity.Property(row => row.ProviderLeaseIdsJson).IsRequired();
            // The 120-character limit is the only upper bound on the reason; the lifecycle check
            // supplies the lower bound.
            entity.Property(row => row.RevocationReason).HasMaxLength(120);
            entity.Property(row => row.WriterFencingToken).HasColumnType("BIGINT");
            // Unique indexes on each hash let a presented token or nonce resolve to a single
            // grant.
            entity.HasIndex(row => row.TokenHash).IsUnique();
            entity.HasIndex(row => row.NonceHash).IsUnique();
            // The filter covers both session-bootstrap and native-work, so one unique index spans
            // both purposes. An account, run and operation key can hold only one such grant,
            // whichever of the two purposes it has.
            entity.HasIndex(row => new { row.AccountId, row.RunId, row.OperationKey })
                .IsUnique()
                .HasFilter("\"Purpose\" IN ('session-bootstrap', 'native-work')");
            // Result-consumer rows add ResultOperationIntentId to the key. One operation key can
            // therefore have several consumer grants, one per result-operation intent, and a
            // repeated intent is rejected.
            entity.HasIndex(row => new
                {
                    row.AccountId,
                    row.RunId,
                    row.OperationKey,
                    row.ResultOperationIntentId
                })
                .IsUnique()
                .HasFilter("\"Purpose\" = 'result-consumer'");
            // These three non-unique indexes end in ExpiresAt. They support lookups by execution,
            // by machine and by workflow principal within an account, ordered or ranged by expiry.
            entity.HasIndex(row => new { row.AccountId, row.ExecutionId, row.MachineId, row.ExpiresAt });
            entity.HasIndex(row => new { row.AccountId, row.MachineId, row.ExpiresAt });
            entity.HasIndex(row => new
                {
                    row.AccountId,
                    row.WorkflowPrincipalId,
                    row.ExpiresAt
                });
            // Issue and expiry times are required and go through Iso. RevokedAt stays null until
            // revocation, so it uses NullableIso.
            Iso(entity.Property(row => row.IssuedAt));
            Iso(entity.Property(row => row.ExpiresAt));
            NullableIso(entity.Property(row => row.RevokedAt));

            // Deleting an account deletes its grants.
            entity.HasOne<CellAccount>()
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .HasConstraintName("FK_workflow_run_execution_grants_accounts_AccountId")
                .OnDelete(DeleteBehavior.Cascade);
            // Composite keys scope each parent to the row's account. When InstanceId is null, as
            // it may be on draft rows, the database skips this composite key check.
            entity.HasOne<CellWorkflowVNextInstance>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.InstanceId })
                .HasPrincipalKey(instance => new { instance.AccountId, instance.Id })
                .HasConstraintName("FK_workflow_run_grant_instance")
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<CellWorkflowVNextPublishedVersion>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.VersionId })
                .HasPrincipalKey(version => new { version.AccountId, version.Id })
                .HasConstraintName("FK_workflow_run_grant_version")
                .OnDelete(DeleteBehavior.Cascade);
            // Unlike the other parents, a draft execution source cannot be deleted while any grant
            // still references it. Published-version rows leave DraftExecutionSourceId null, so
            // this key applies only to draft-snapshot grants.
            entity.HasOne<CellWorkflowVNextDraftExecutionSource>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.DraftExecutionSourceId })
                .HasPrincipalKey(source => new { source.AccountId, source.Id })
                .HasConstraintName("FK_workflow_run_grant_draft_source")
                .OnDelete(DeleteBehavior.Restrict);
            entity.HasOne<CellProject>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.ProjectId })
                .HasPrincipalKey(project => new { project.AccountId, project.Id })
                .HasConstraintName("FK_workflow_run_grant_project")
                .OnDelete(DeleteBehavior.Cascade);
            // The workspace key includes ProjectId, so the referenced workspace must belong to the
            // same project the grant names, not just the same account.
            entity.HasOne<CellWorkspace>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.WorkspaceId, row.ProjectId })
                .HasPrincipalKey(workspace => new
                {
                    workspace.AccountId,
                    workspace.Id,
                    workspace.ProjectId
                })
                .HasConstraintName("FK_workflow_run_grant_workspace")
                .OnDelete(DeleteBehavior.Cascade);
            // Only session-bootstrap rows set SessionId. For the other purposes the column is null
            // and this key is not checked.
            entity.HasOne<CellSession>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.SessionId })
                .HasPrincipalKey(session => new { session.AccountId, session.Id })
                .HasConstraintName("FK_workflow_run_grant_session")
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<CellExecutionEnvironment>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.ExecutionEnvironmentId })
                .HasPrincipalKey(environment => new { environment.AccountId, environment.Id })
                .HasConstraintName("FK_workflow_run_grant_environment")
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Provider credential leases repeat the grant's run, machine and scope columns, with no
        // Purpose column. Every lease comes from a published version and always names a session
        // and a provider account.
        modelBuilder.Entity<CellWorkflowRunProviderCredentialLease>(entity =>
        {
            entity.ToTable("workflow_run_provider_credential_leases", table =>
            {
                // Unlike grants, leases require InstanceId, VersionId and SessionId. The provider
                // credential fingerprint must be exactly 64 characters.
                table.HasCheckConstraint(
                    "CK_workflow_run_provider_leases_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkflowPrincipalId\") BETWEEN 1 AND 200 AND length(\"WorkflowId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 5 AND 200 AND length(\"VersionId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"MachineId\") BETWEEN 5 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"NodeId\") BETWEEN 1 AND 200 AND length(\"OperationKey\") BETWEEN 1 AND 500 AND length(\"ExecutionOwner\") BETWEEN 1 AND 200 AND length(\"ProviderAccountId\") BETWEEN 1 AND 200 AND length(\"ProviderAccountCredentialFingerprint\") = 64 AND length(\"BootstrapApplicationId\") BETWEEN 1 AND 200");
                // Only published-version sources are allowed, and ExecutionSourceId must equal
                // VersionId. A draft snapshot therefore cannot hold a provider lease.
                table.HasCheckConstraint(
                    "CK_workflow_run_provider_leases_source",
                    "\"ExecutionSourceKind\" = 'published-version' AND \"ExecutionSourceId\" = \"VersionId\" AND length(\"ExecutionSourceId\") BETWEEN 5 AND 200");
                // Same hash rule as grants: two distinct 64-character values.
                table.HasCheckConstraint(
                    "CK_workflow_run_provider_leases_hashes",
                    "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");
                // The sealed credential is required and may not be empty.
                table.HasCheckConstraint(
                    "CK_workflow_run_provider_leases_sealed",
                    "length(\"SealedCredential\") > 0");
                table.HasCheckConstraint(
                    "CK_workflow_run_provider_leases_fence",
                    "\"WriterFencingToken\" >= 1");
                table.HasCheckConstraint(
                    "CK_workflow_run_provider_leases_versions",
                    "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
                // A claim must fall within the lease's own window. For example, a lease issued at
                // 10:00 and expiring at 10:05 accepts a ClaimedAt of exactly 10:05 but not 10:06.
                // Revocation follows the grant rule: not before issue, and a reason only together
                // with RevokedAt, never empty.
                table.HasCheckConstraint(
                    "CK_workflow_run_provider_leases_lifecycle",
                    "\"ExpiresAt\" > \"IssuedAt\" AND (\"ClaimedAt\" IS NULL OR \"ClaimedAt\" BETWEEN \"IssuedAt\" AND \"ExpiresAt\") AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");
            });
            // As with grants, Id is the key and (AccountId, Id) is a unique pair for composite
            // references.
            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkflowPrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkflowId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.RunId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.InstanceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ExecutionSourceKind).HasMaxLength(40).IsRequired();
            entity.Property(row => row.ExecutionSourceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.VersionId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProjectId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.MachineId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ExecutionEnvironmentId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.SessionId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.NodeId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.OperationKey).HasMaxLength(500).IsRequired();
            entity.Property(row => row.ExecutionOwner).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProviderAccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProviderAccountCredentialFingerprint)
                .HasMaxLength(64).IsRequired();
            entity.Property(row => row.BootstrapApplicationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.TokenHash).HasMaxLength(64).IsRequired();
            entity.Property(row => row.NonceHash).HasMaxLength(64).IsRequired();
            entity.Property(row => row.SealedCredential).IsRequired();
            // Model and Capability are optional and bounded only by length; no check constraint
            // covers them.
            entity.Property(row => row.Model).HasMaxLength(300);
            entity.Property(row => row.Capability).HasMaxLength(120);
            entity.Property(row => row.RevocationReason).HasMaxLength(120);
            entity.Property(row => row.WriterFencingToken).HasColumnType("BIGINT");
            entity.HasIndex(row => row.TokenHash).IsUnique();
            entity.HasIndex(row => row.NonceHash).IsUnique();
            // One lease per account, run, operation key and provider account. The same operation
            // can hold leases for different provider accounts but only one for each.
            entity.HasIndex(row => new
                {
                    row.AccountId,
                    row.RunId,
                    row.OperationKey,
                    row.ProviderAccountId
                })
                .IsUnique();
            // Non-unique expiry indexes support lookups by machine and by provider account within
            // an account.
            entity.HasIndex(row => new { row.AccountId, row.MachineId, row.ExpiresAt });
            entity.HasIndex(row => new
                {
                    row.AccountId,
                    row.ProviderAccountId,
                    row.ExpiresAt
                });
            Iso(entity.Property(row => row.IssuedAt));
            Iso(entity.Property(row => row.ExpiresAt));
            // ClaimedAt and RevokedAt stay null until the lease is claimed or revoked, hence
            // NullableIso for both.
            NullableIso(entity.Property(row => row.ClaimedAt));
            NullableIso(entity.Property(row => row.RevokedAt));

            // Leases are removed with their account.
            entity.HasOne<CellAccount>()
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .HasConstraintName(
                    "FK_workflow_run_provider_credential_leases_accounts_AccountId")
                .OnDelete(DeleteBehavior.Cascade);
            // Deleting the provider integration account deletes every lease issued against it in
            // that account.
            entity.HasOne<CellIntegrationAccount>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.ProviderAccountId })
                .HasPrincipalKey(provider => new { provider.AccountId, provider.Id })
                .HasConstraintName("FK_workflow_run_provider_lease_provider_account")
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<CellWorkflowVNextInstance>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.InstanceId })
                .HasPrincipalKey(instance => new { instance.AccountId, instance.Id })
                .HasConstraintName("FK_workflow_run_provider_lease_instance")
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<CellWorkflowVNextPublishedVersion>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.VersionId })
                .HasPrincipalKey(version => new { version.AccountId, version.Id })
                .HasConstraintName("FK_workflow_run_provider_lease_version")
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<CellProject>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.ProjectId })
                .HasPrincipalKey(project => new { project.AccountId, project.Id })
                .HasConstraintName("FK_workflow_run_provider_lease_project")
                .OnDelete(DeleteBehavior.Cascade);
            // As for grants, the workspace must match both the account and the project named on
            // the lease.
            entity.HasOne<CellWorkspace>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.WorkspaceId, row.ProjectId })
                .HasPrincipalKey(workspace => new
                {
                    workspace.AccountId,
                    workspace.Id,
                    workspace.ProjectId
                })
                .HasConstraintName("FK_workflow_run_provider_lease_workspace")
                .OnDelete(DeleteBehavior.Cascade);
            // SessionId is required on leases, so this key is always checked and deleting the
            // session deletes its leases.
            entity.HasOne<CellSession>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.SessionId })
                .HasPrincipalKey(session => new { session.AccountId, session.Id })
                .HasConstraintName("FK_workflow_run_provider_lease_session")
                .OnDelete(DeleteBehavior.Cascade);
            // Deleting the execution environment deletes leases that reference it.
            entity.HasOne<CellExecutionEnvironment>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.ExecutionEnvironmentId })
                .HasPrincipalKey(environment => new
                {
                    environment.AccountId,
                    environment.Id
                })
                .HasConstraintName("FK_workflow_run_provider_lease_environment")
                .OnDelete(DeleteBehavior.Cascade);
        });
    }
}
