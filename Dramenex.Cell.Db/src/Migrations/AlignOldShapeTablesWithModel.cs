using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Brings the tables that earlier migrations created in an older shape to the shape the model
/// holds. Tables whose key or most columns differ (execution source repositories and closures,
/// artifact collection receipts, extension event dead letters, creator activations, vNext waits
/// and agent event subscriptions) are created again; the others get their missing columns,
/// constraints and indexes. The run-source foreign keys come here, after RunSourceLogPrincipalKey
/// added the runs key they point at.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261015120000_AlignOldShapeTablesWithModel")]
public sealed class AlignOldShapeTablesWithModel : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // PostgreSQL drops no table that another table's foreign key still points at.
        migrationBuilder.DropForeignKey(
            name: "FK_workflow_vnext_agent_event_deliveries_subscription",
            table: "workflow_vnext_agent_event_deliveries");

        // Each drop discards the table's rows, and the tables recreated below start empty. Nothing
        // here copies data from the old shape into the new one.
        migrationBuilder.DropTable(
            name: "workflow_vnext_waits");

        migrationBuilder.DropTable(
            name: "workflow_vnext_agent_event_subscriptions");

        migrationBuilder.DropTable(
            name: "execution_source_closures");

        migrationBuilder.DropTable(
            name: "execution_source_repositories");

        migrationBuilder.DropTable(
            name: "extension_event_dead_letters");

        migrationBuilder.DropTable(
            name: "execution_artifact_collection_receipts");

        migrationBuilder.DropTable(
            name: "workflow_creator_activations");

        migrationBuilder.CreateTable(
            name: "workflow_creator_activations",
            columns: table => new
            {
                Id = table.Column<string>(maxLength: 200, nullable: false),
                AccountId = table.Column<string>(maxLength: 200, nullable: false),
                NonceExpiresAt = table.Column<long>(nullable: false),
                ProfileRevisionId = table.Column<string>(nullable: false),
                PackageDigest = table.Column<string>(nullable: false),
                RuntimeDocumentSetHash = table.Column<string>(nullable: false),
                HostInstanceId = table.Column<string>(maxLength: 80, nullable: false),
                HostNonce = table.Column<long>(nullable: false),
                WorkflowPrincipalId = table.Column<string>(maxLength: 200, nullable: false),
                WorkflowIncarnationId = table.Column<string>(nullable: false),
                WorkflowCredentialRevocationProof = table.Column<string>(nullable: false),
                NonceHash = table.Column<string>(maxLength: 44, nullable: false),
                HostAttestationHash = table.Column<string>(nullable: true),
                OperationAuthorityIngressId = table.Column<string>(nullable: true),
                State = table.Column<string>(maxLength: 32, nullable: false),
                ExpiresAt = table.Column<long>(nullable: false),
                CreatedAt = table.Column<long>(nullable: false),
                CompletedAt = table.Column<long>(nullable: true),
                FailedAt = table.Column<long>(nullable: true),
                WorkflowDpopPublicKey = table.Column<string>(maxLength: 200, nullable: false),
                WorkflowKeyExchangePublicKey = table.Column<string>(maxLength: 64, nullable: false),
                ApplicationId = table.Column<string>(maxLength: 200, nullable: false),
                WorkflowDeviceId = table.Column<string>(maxLength: 200, nullable: true),
                CodeDeviceId = table.Column<string>(maxLength: 200, nullable: true),
                WorkflowSigningPublicKey = table.Column<string>(maxLength: 64, nullable: false),
                LaunchTicketId = table.Column<string>(maxLength: 200, nullable: false),
                CodePrincipalId = table.Column<string>(maxLength: 200, nullable: false),
                LifecycleGeneration = table.Column<long>(nullable: false),
                ConsumedAt = table.Column<long>(nullable: true),
                RevokedAt = table.Column<long>(nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_creator_activations", x => x.Id);
                // Expiry must be strictly later than creation, so equal timestamps are rejected.
                table.CheckConstraint("CK_workflow_creator_activations_expiry", "\"ExpiresAt\" > \"CreatedAt\"");
                // Ids start with 'wfa_' and host instance ids with 'hst_' and run 20 to 80
                // characters. NonceHash must be exactly 44, its full column width.
                table.CheckConstraint("CK_workflow_creator_activations_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'wfa_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_' AND length(\"NonceHash\") = 44");
                // The nonce expiry is bounded only by CreatedAt, not by ExpiresAt.
                table.CheckConstraint("CK_workflow_creator_activations_nonce_expiry", "\"NonceExpiresAt\" > \"CreatedAt\"");
            });

        // A nonce hash can appear in only one activation, whatever its state, so a used nonce
        // cannot be registered again.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_creator_activations_NonceHash",
            table: "workflow_creator_activations",
            column: "NonceHash",
            unique: true);

        // This index is not unique, so a principal may have several activations in the same state.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_creator_activations_Principal_State",
            table: "workflow_creator_activations",
            columns: new[] { "AccountId", "WorkflowPrincipalId", "State" });

        // The column is nullable, so existing events get NULL and stay outside the unique index
        // below.
        migrationBuilder.AddColumn<string>(
            name: "IdempotencyKey",
            table: "domain_events",
            maxLength: 200,
            nullable: true);

        // Uniqueness covers only 'suite.notification' events that carry a key. Two such events
        // with the same account, producer and key conflict, while events of other types or with a
        // NULL key never do.
        migrationBuilder.CreateIndex(
            name: "UX_domain_events_suite_notification_idempotency",
            table: "domain_events",
            columns: new[] { "AccountId", "Producer", "IdempotencyKey" },
            unique: true,
            filter: "\"IdempotencyKey\" IS NOT NULL AND \"Type\" = 'suite.notification'");

        migrationBuilder.CreateTable(
            name: "execution_artifact_collection_receipts",
            columns: table => new
            {
                Id = table.Column<string>(maxLength: 200, nullable: false),
                AccountId = table.Column<string>(maxLength: 200, nullable: false),
                AuthenticatedPrincipalId = table.Column<string>(maxLength: 200, nullable: false),
                ExecutionId = table.Column<string>(maxLength: 200, nullable: false),
                MachineId = table.Column<string>(maxLength: 200, nullable: false),
                TargetId = table.Column<string>(maxLength: 200, nullable: false),
                ClaimId = table.Column<string>(maxLength: 200, nullable: false),
                WorkId = table.Column<string>(maxLength: 200, nullable: false),
                RunId = table.Column<string>(maxLength: 200, nullable: false),
                NodeId = table.Column<string>(maxLength: 200, nullable: false),
                AttemptId = table.Column<string>(maxLength: 200, nullable: false),
                OperationKey = table.Column<string>(maxLength: 500, nullable: false),
                WorkIdentityDigest = table.Column<string>(maxLength: 71, nullable: false),
                InvocationDigest = table.Column<string>(maxLength: 71, nullable: false),
                GrantId = table.Column<string>(maxLength: 200, nullable: false),
                GrantGeneration = table.Column<string>(maxLength: 71, nullable: false),
                NativeFence = table.Column<string>(maxLength: 128, nullable: false),
                AttemptNumber = table.Column<int>(nullable: false),
                WriterFencingToken = table.Column<long>(nullable: false),
                RelativePath = table.Column<string>(maxLength: 1024, nullable: false),
                Kind = table.Column<string>(maxLength: 64, nullable: false),
                MediaType = table.Column<string>(maxLength: 128, nullable: false),
                InputSizeBytes = table.Column<long>(nullable: false),
                ContentSizeBytes = table.Column<long>(nullable: false),
                InputDigest = table.Column<string>(maxLength: 71, nullable: false),
                ContentDigest = table.Column<string>(maxLength: 71, nullable: false),
                NativeIsolationEvidenceJson = table.Column<string>(maxLength: 4096, nullable: false),
                CollectorId = table.Column<string>(maxLength: 200, nullable: false),
                CollectorVersion = table.Column<string>(maxLength: 64, nullable: false),
                Disposition = table.Column<string>(maxLength: 64, nullable: false),
                IssuedAtUnixMilliseconds = table.Column<long>(nullable: false),
                ExpiresAtUnixMilliseconds = table.Column<long>(nullable: false),
                ConsumedAtUnixMilliseconds = table.Column<long>(nullable: true),
                SealedResultId = table.Column<string>(maxLength: 200, nullable: true),
                SealedManifestDigest = table.Column<string>(maxLength: 71, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_execution_artifact_collection_receipts", x => x.Id);
                // Id alone is already unique. The (AccountId, Id) pair gives other tables a key
                // target that carries the account.
                table.UniqueConstraint("AK_execution_artifact_collection_receipts_AccountId_Id", x => new { x.AccountId, x.Id });
                // Both sizes run from 1 to 33554432 bytes (32 × 1024 × 1024), so empty content is
                // rejected. The expiry must be strictly after issue, and consumption may happen at
                // the issue instant. Nothing here bounds consumption by the expiry.
                table.CheckConstraint("CK_execution_collection_bounds", "\"InputSizeBytes\" BETWEEN 1 AND 33554432 AND \"ContentSizeBytes\" BETWEEN 1 AND 33554432 AND \"AttemptNumber\" >= 1 AND \"ExpiresAtUnixMilliseconds\" > \"IssuedAtUnixMilliseconds\" AND (\"ConsumedAtUnixMilliseconds\" IS NULL OR \"ConsumedAtUnixMilliseconds\" >= \"IssuedAtUnixMilliseconds\")");
                // All four digests must be exactly 71 characters, which is also their column
                // limit, so a shorter value fails the insert rather than being padded.
                table.CheckConstraint("CK_execution_collection_digests", "length(\"WorkIdentityDigest\") = 71 AND length(\"InvocationDigest\") = 71 AND length(\"InputDigest\") = 71 AND length(\"ContentDigest\") = 71");
                // Only these three dispositions are accepted, and the values are case-sensitive.
                table.CheckConstraint("CK_execution_collection_disposition", "\"Disposition\" IN ('clean','redacted','unscanned_no_declared_secret_inputs')");
                // The writer fencing token starts at 1, and the grant generation is exactly 71
                // characters.
                table.CheckConstraint("CK_execution_collection_grant", "length(\"GrantId\") BETWEEN 1 AND 200 AND length(\"GrantGeneration\") = 71 AND length(\"NativeFence\") BETWEEN 1 AND 128 AND \"WriterFencingToken\" >= 1");
                // Evidence, when present, must be a JSON object of 2 to 4096 bytes. The smallest
                // accepted value is {}, and leading whitespace before the opening brace passes.
                table.CheckConstraint("CK_execution_collection_native_isolation_evidence", "\"NativeIsolationEvidenceJson\" IS NULL OR (length(CAST(\"NativeIsolationEvidenceJson\" AS BLOB)) BETWEEN 2 AND 4096 AND json_valid(\"NativeIsolationEvidenceJson\") AND substr(ltrim(\"NativeIsolationEvidenceJson\"), 1, 1) = '{')");
                // Sealed fields may be set only once the receipt is consumed, and then
                // SealedResultId and SealedManifestDigest come as a pair. For example, a consumed
                // row with SealedResultId set but SealedManifestDigest NULL is rejected, and so is
                // an unconsumed row with both set.
                table.CheckConstraint("CK_execution_collection_seal_link", "(\"ConsumedAtUnixMilliseconds\" IS NOT NULL OR (\"SealedResultId\" IS NULL AND \"SealedManifestDigest\" IS NULL)) AND ((\"SealedResultId\" IS NULL AND \"SealedManifestDigest\" IS NULL) OR (\"SealedResultId\" IS NOT NULL AND \"SealedManifestDigest\" IS NOT NULL AND length(\"SealedResultId\") BETWEEN 1 AND 200 AND length(\"SealedManifestDigest\") = 71))");
                // An account with collection receipts cannot be deleted while they remain.
                table.ForeignKey(
                    name: "FK_execution_artifact_collection_receipts_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // This index is not unique, so the same path and content digest can have several receipts,
        // consumed or not.
        migrationBuilder.CreateIndex(
            name: "IX_execution_artifact_collection_receipts_AccountId_ExecutionId_ClaimId_RelativePath_ContentDigest_ConsumedAtUnixMilliseconds",
            table: "execution_artifact_collection_receipts",
            columns: new[] { "AccountId", "ExecutionId", "ClaimId", "RelativePath", "ContentDigest", "ConsumedAtUnixMilliseconds" });

        // Reference rows already present get an empty operation key here and an empty grant id
        // below. Readers must cope with "" on those rows.
        migrationBuilder.AddColumn<string>(
            name: "ConsumerOperationKey",
            table: "execution_result_references",
            maxLength: 500,
            nullable: false,
            defaultValue: "");

        migrationBuilder.AddColumn<string>(
            name: "ConsumerGrantId",
            table: "execution_result_references",
            maxLength: 200,
            nullable: false,
            defaultValue: "");

        // Temporary is a 0/1 flag stored as an integer, and grants already present become
        // non-temporary.
        migrationBuilder.AddColumn<int>(
            name: "Temporary",
            table: "extension_account_grants",
            nullable: false,
            defaultValue: 0);

        // Adding the key checks existing grants, so every AccountId must already exist in
        // accounts. Deleting an account from now on deletes its grants.
        migrationBuilder.AddForeignKey(
            name: "FK_extension_account_grants_account",
            table: "extension_account_grants",
            column: "AccountId",
            principalTable: "accounts",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);

        // Existing grants are checked as well: Enabled must already be 0 or 1, and UpdatedAt must
        // not precede CreatedAt. Temporary passes because of its default of 0.
        migrationBuilder.AddCheckConstraint(
            name: "CK_extension_account_grants_flags",
            table: "extension_account_grants",
            sql: "\"Enabled\" IN (0, 1) AND \"Temporary\" IN (0, 1) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"ExpiresAt\" IS NULL OR \"ExpiresAt\" >= \"CreatedAt\")");

        migrationBuilder.AddUniqueConstraint(
            name: "AK_extension_account_grants_AccountId_Id",
            table: "extension_account_grants",
            columns: new[] { "AccountId", "Id" });

        migrationBuilder.CreateTable(
            name: "extension_event_dead_letters",
            columns: table => new
            {
                Id = table.Column<string>(maxLength: 200, nullable: false),
                AccountId = table.Column<string>(maxLength: 200, nullable: false),
                AttemptCount = table.Column<int>(nullable: false),
                ConsumerId = table.Column<string>(maxLength: 200, nullable: false),
                ContributionId = table.Column<string>(maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(nullable: false),
                EventCursor = table.Column<long>(nullable: false),
                EventId = table.Column<string>(maxLength: 200, nullable: true),
                PackageDigest = table.Column<string>(maxLength: 200, nullable: false),
                PackageId = table.Column<string>(maxLength: 200, nullable: false),
                ReasonCode = table.Column<string>(maxLength: 80, nullable: false),
                Resolution = table.Column<string>(maxLength: 80, nullable: true),
                ResolvedAt = table.Column<long>(nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_extension_event_dead_letters", x => x.Id);
                table.UniqueConstraint("AK_extension_event_dead_letters_AccountId_Id", x => new { x.AccountId, x.Id });
                // ResolvedAt may equal CreatedAt. Resolution and ResolvedAt are not tied to each
                // other by any check.
                table.CheckConstraint("CK_extension_event_dead_letters_cursor", "\"EventCursor\" >= 0 AND \"AttemptCount\" >= 0 AND \"CreatedAt\" >= 0 AND (\"ResolvedAt\" IS NULL OR \"ResolvedAt\" >= \"CreatedAt\")");
                // Ids start with 'ced_' and consumer ids with 'cec_'. The package digest needs at
                // least 8 characters.
                table.CheckConstraint("CK_extension_event_dead_letters_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'ced_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ConsumerId\") BETWEEN 5 AND 200 AND substr(\"ConsumerId\", 1, 4) = 'cec_' AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") BETWEEN 8 AND 200 AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"ReasonCode\") BETWEEN 1 AND 80");
                table.ForeignKey(
                    name: "FK_extension_event_dead_letters_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Keying on (AccountId, ConsumerId) means the consumer must belong to the same
                // account as the dead letter. Deleting the consumer or the account removes its
                // dead letters.
                table.ForeignKey(
                    name: "FK_extension_event_dead_letters_consumer",
                    columns: x => new { x.AccountId, x.ConsumerId },
                    principalTable: "extension_event_consumers",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateIndex(
            name: "IX_extension_event_dead_letters_AccountId_ConsumerId_CreatedAt",
            table: "extension_event_dead_letters",
            columns: new[] { "AccountId", "ConsumerId", "CreatedAt" });

        migrationBuilder.CreateTable(
            name: "execution_source_repositories",
            columns: table => new
            {
                Id = table.Column<string>(maxLength: 200, nullable: false),
                AccountId = table.Column<string>(maxLength: 200, nullable: false),
                ExecutionSourceId = table.Column<string>(nullable: false),
                ExecutionSourceKind = table.Column<string>(nullable: false),
                ClosureDigest = table.Column<string>(nullable: false),
                RepositoriesJson = table.Column<string>(nullable: false),
                DigestAlgorithm = table.Column<string>(nullable: false),
                LedgerDigest = table.Column<string>(nullable: true),
                LastOperationKey = table.Column<string>(nullable: true),
                LedgerState = table.Column<string>(nullable: false),
                RepositoryCount = table.Column<long>(nullable: false),
                CreatedAtUnixMilliseconds = table.Column<long>(nullable: false),
                ProjectId = table.Column<string>(maxLength: 200, nullable: false),
                CredentialMode = table.Column<string>(maxLength: 20, nullable: false),
                RepositoryId = table.Column<string>(maxLength: 200, nullable: false),
                CanonicalRepositoryUrl = table.Column<string>(maxLength: 2048, nullable: false),
                State = table.Column<string>(maxLength: 20, nullable: false),
                CredentialHandle = table.Column<string>(maxLength: 200, nullable: true),
                CredentialRevision = table.Column<string>(maxLength: 200, nullable: true),
                CreatedAt = table.Column<long>(nullable: false),
                UpdatedAt = table.Column<long>(nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_execution_source_repositories", x => x.Id);
                // Besides the Id key, a repository is unique per account and project by
                // RepositoryId. This triple is the target of the closures key.
                table.UniqueConstraint("AK_execution_source_repositories_AccountId_ProjectId_RepositoryId", x => new { x.AccountId, x.ProjectId, x.RepositoryId });
                // An anonymous repository carries no credential handle or revision. A brokered one
                // needs both, each 1 to 200 characters, and any other mode is rejected.
                table.CheckConstraint("CK_execution_source_repository_credentials", "(\"CredentialMode\" = 'anonymous' AND \"CredentialHandle\" IS NULL AND \"CredentialRevision\" IS NULL) OR (\"CredentialMode\" = 'brokered' AND \"CredentialHandle\" IS NOT NULL AND length(\"CredentialHandle\") BETWEEN 1 AND 200 AND \"CredentialRevision\" IS NOT NULL AND length(\"CredentialRevision\") BETWEEN 1 AND 200)");
                // CreatedAt must be positive, not just non-negative as in other tables here.
                table.CheckConstraint("CK_execution_source_repository_state", "\"State\" IN ('active','revoked') AND \"CreatedAt\" > 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // The composite key keeps a repository in the same account as its project, and a
                // project with repositories cannot be deleted.
                table.ForeignKey(
                    name: "FK_execution_source_repositories_projects_AccountId_ProjectId",
                    columns: x => new { x.AccountId, x.ProjectId },
                    principalTable: "projects",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });

        // This table is created after repositories because its foreign key points at the
        // repositories' (AccountId, ProjectId, RepositoryId) alternate key.
        migrationBuilder.CreateTable(
            name: "execution_source_closures",
            columns: table => new
            {
                AccountId = table.Column<string>(maxLength: 200, nullable: false),
                ProjectId = table.Column<string>(maxLength: 200, nullable: false),
                RepositoryId = table.Column<string>(maxLength: 200, nullable: false),
                CommitSha = table.Column<string>(maxLength: 40, nullable: false),
                TreeSha = table.Column<string>(maxLength: 40, nullable: false),
                SourceClosureDigest = table.Column<string>(maxLength: 71, nullable: false),
                SubmodulePolicy = table.Column<string>(maxLength: 40, nullable: false),
                LfsPolicy = table.Column<string>(maxLength: 40, nullable: false),
                VerifiedAt = table.Column<long>(nullable: false),
                SubmodulesJson = table.Column<string>(maxLength: 262144, nullable: false),
                MaterializerContractVersion = table.Column<long>(maxLength: 64, nullable: false),
                RepositoryUrl = table.Column<string>(maxLength: 2048, nullable: false),
                LfsObjectsJson = table.Column<string>(maxLength: 262144, nullable: false),
                CredentialRevision = table.Column<long>(maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                // The key holds one verified closure per commit of a repository within a project
                // and account. Verifying the same commit again must update that row.
                table.PrimaryKey("PK_execution_source_closures", x => new { x.AccountId, x.ProjectId, x.RepositoryId, x.CommitSha });
                // CommitSha and TreeSha must be exactly 40 characters, and the digest exactly 71.
                // VerifiedAt must be positive, so 0 cannot stand for "not verified".
                table.CheckConstraint("CK_execution_source_closure_digests", "length(\"CommitSha\") = 40 AND length(\"TreeSha\") = 40 AND length(\"SourceClosureDigest\") = 71 AND \"VerifiedAt\" > 0");
                table.CheckConstraint("CK_execution_source_closure_policy", "\"SubmodulePolicy\" IN ('deny','pinned') AND \"LfsPolicy\" IN ('deny','required')");
                // A repository that has closures cannot be deleted until they are removed.
                table.ForeignKey(
                    name: "FK_execution_source_closures_execution_source_repositories_AccountId_ProjectId_RepositoryId",
                    columns: x => new { x.AccountId, x.ProjectId, x.RepositoryId },
                    principalTable: "execution_source_repositories",
                    principalColumns: new[] { "AccountId", "ProjectId", "RepositoryId" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_agent_event_subscriptions",
            columns: table => new
            {
                Id = table.Column<string>(maxLength: 200, nullable: false),
                AccountId = table.Column<string>(maxLength: 200, nullable: false),
                BuildProfileId = table.Column<string>(nullable: false),
                ConsumerWorkerId = table.Column<string>(nullable: false),
                ContractRef = table.Column<string>(nullable: false),
                OutputArtifactId = table.Column<string>(nullable: false),
                BoundLockHash = table.Column<string>(nullable: false),
                OwnershipSignalFamily = table.Column<string>(nullable: false),
                OwnershipSignalKey = table.Column<string>(nullable: false),
                OwnershipSignalVersion = table.Column<string>(nullable: false),
                AuthorityProfileJson = table.Column<string>(nullable: false),
                Status = table.Column<string>(maxLength: 24, nullable: false),
                LastDeliveredCursor = table.Column<int>(nullable: false),
                CreatedAt = table.Column<long>(nullable: false),
                UpdatedAt = table.Column<long>(nullable: false),
                Cursor = table.Column<long>(nullable: false),
                GrantPrincipalId = table.Column<string>(maxLength: 200, nullable: false),
                GrantedAt = table.Column<long>(nullable: false),
                GrantApplicationId = table.Column<string>(maxLength: 120, nullable: false),
                SourceEventType = table.Column<string>(maxLength: 200, nullable: false),
                SourceDefinitionId = table.Column<string>(maxLength: 200, nullable: false),
                InstructionTemplate = table.Column<string>(maxLength: 4000, nullable: false),
                SourceVersionId = table.Column<string>(maxLength: 200, nullable: false),
                SourceSchemaVersion = table.Column<int>(nullable: false),
                ProjectId = table.Column<string>(maxLength: 200, nullable: false),
                AgentId = table.Column<string>(maxLength: 120, nullable: false),
                ExecutionEnvironmentId = table.Column<string>(maxLength: 200, nullable: false),
                PayloadMappingJson = table.Column<string>(nullable: false),
                GrantClientDeviceId = table.Column<string>(maxLength: 200, nullable: false),
                TargetId = table.Column<string>(maxLength: 200, nullable: false),
                RevokedAt = table.Column<long>(nullable: true),
                LeaseExpiresAt = table.Column<long>(nullable: true),
                WorkspaceId = table.Column<string>(maxLength: 200, nullable: false),
                LeaseOwner = table.Column<string>(maxLength: 120, nullable: true),
                MachineId = table.Column<string>(maxLength: 200, nullable: false),
                SessionId = table.Column<string>(maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                // The key is the (AccountId, Id) pair, not Id alone, and it is the target of the
                // deliveries key restored at the end.
                table.PrimaryKey("PK_workflow_vnext_agent_event_subscriptions", x => new { x.AccountId, x.Id });
                // TargetId must equal ExecutionEnvironmentId, and GrantApplicationId accepts
                // exactly one literal value, so any other application id is rejected.
                // PayloadMappingJson may be empty but no longer than 32768 characters. UpdatedAt
                // may equal CreatedAt.
                table.CheckConstraint("CK_workflow_vnext_agent_event_subscriptions_identity", "length(\"Id\") BETWEEN 8 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"SourceVersionId\") BETWEEN 6 AND 200 AND length(\"SourceDefinitionId\") BETWEEN 6 AND 200 AND length(\"SourceEventType\") BETWEEN 1 AND 200 AND \"SourceSchemaVersion\" > 0 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200 AND \"TargetId\" = \"ExecutionEnvironmentId\" AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"AgentId\") BETWEEN 1 AND 120 AND length(\"GrantPrincipalId\") BETWEEN 1 AND 200 AND length(\"GrantClientDeviceId\") BETWEEN 1 AND 200 AND \"GrantApplicationId\" = 'app.dramenex-workflow-designer' AND length(\"InstructionTemplate\") BETWEEN 1 AND 4000 AND length(\"PayloadMappingJson\") <= 32768 AND \"Cursor\" >= 0 AND \"GrantedAt\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // A lease is all or nothing: owner and expiry are set together or cleared
                // together.
                table.CheckConstraint("CK_workflow_vnext_agent_event_subscriptions_lease", "(\"LeaseOwner\" IS NULL AND \"LeaseExpiresAt\" IS NULL) OR (\"LeaseOwner\" IS NOT NULL AND \"LeaseExpiresAt\" IS NOT NULL)");
                // RevokedAt is set exactly when Status is 'revoked'. Moving a row out of 'revoked'
                // means clearing RevokedAt in the same update.
                table.CheckConstraint("CK_workflow_vnext_agent_event_subscriptions_status", "\"Status\" IN ('active', 'revoked', 'blocked', 'expired') AND ((\"Status\" = 'revoked' AND \"RevokedAt\" IS NOT NULL) OR (\"Status\" <> 'revoked' AND \"RevokedAt\" IS NULL))");
                // Deleting a session deletes its subscriptions.
                table.ForeignKey(
                    name: "FK_workflow_vnext_agent_event_subscriptions_session",
                    columns: x => new { x.AccountId, x.SessionId },
                    principalTable: "sessions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // A published version with subscriptions cannot be deleted.
                table.ForeignKey(
                    name: "FK_workflow_vnext_agent_event_subscriptions_source_version",
                    columns: x => new { x.AccountId, x.SourceVersionId },
                    principalTable: "workflow_vnext_published_versions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateIndex(
            name: "IX_wf_vnext_aes_acct_sess_status",
            table: "workflow_vnext_agent_event_subscriptions",
            columns: new[] { "AccountId", "SessionId", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_wf_vnext_aes_acct_status_updated",
            table: "workflow_vnext_agent_event_subscriptions",
            columns: new[] { "AccountId", "Status", "UpdatedAt" });

        // Only rows with Status 'active' fall under this index. An account can have at most one
        // active subscription per source version, event type, schema version and session, while
        // revoked, blocked or expired rows for the same combination may pile up.
        migrationBuilder.CreateIndex(
            name: "IX_wf_vnext_agent_event_subscription_active_identity",
            table: "workflow_vnext_agent_event_subscriptions",
            columns: new[] { "AccountId", "SourceVersionId", "SourceEventType", "SourceSchemaVersion", "SessionId" },
            unique: true,
            filter: "\"Status\" = 'active'");

        // These delivery columns are all nullable, so existing deliveries get NULL.
        migrationBuilder.AddColumn<long>(
            name: "LastStatusAt",
            table: "workflow_vnext_agent_event_deliveries",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "LastError",
            table: "workflow_vnext_agent_event_deliveries",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "MessageId",
            table: "workflow_vnext_agent_event_deliveries",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<long>(
            name: "Sequence",
            table: "workflow_vnext_agent_event_deliveries",
            nullable: true);

        migrationBuilder.CreateIndex(
            name: "IX_wf_vnext_aed_acct_status_updated",
            table: "workflow_vnext_agent_event_deliveries",
            columns: new[] { "AccountId", "Status", "UpdatedAt" });

        // Each cursor is delivered at most once per subscription within an account. Building the
        // index fails if existing deliveries already repeat a cursor for the same subscription.
        migrationBuilder.CreateIndex(
            name: "IX_wf_vnext_aed_acct_sub_cursor",
            table: "workflow_vnext_agent_event_deliveries",
            columns: new[] { "AccountId", "SubscriptionId", "Cursor" },
            unique: true);

        migrationBuilder.AddColumn<string>(
            name: "CursorJson",
            table: "workflow_vnext_lifecycle_holds",
            maxLength: 2000,
            nullable: true);

        // Existing holds get an empty Action, since the column is required.
        migrationBuilder.AddColumn<string>(
            name: "Action",
            table: "workflow_vnext_lifecycle_holds",
            maxLength: 40,
            nullable: false,
            defaultValue: "");

        migrationBuilder.AddColumn<long>(
            name: "DueAt",
            table: "workflow_vnext_lifecycle_holds",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "DetailsJson",
            table: "workflow_vnext_lifecycle_holds",
            maxLength: 4000,
            nullable: true);

        // Existing transitions get empty ProjectId, WorkspaceId, FromObserved and ToObserved
        // values from these defaults.
        migrationBuilder.AddColumn<string>(
            name: "ProjectId",
            table: "workflow_vnext_lifecycle_transitions",
            maxLength: 200,
            nullable: false,
            defaultValue: "");

        migrationBuilder.AddColumn<string>(
            name: "Actor",
            table: "workflow_vnext_lifecycle_transitions",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "WorkSnapshotJson",
            table: "workflow_vnext_lifecycle_transitions",
            maxLength: 8000,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "FromObserved",
            table: "workflow_vnext_lifecycle_transitions",
            maxLength: 32,
            nullable: false,
            defaultValue: "");

        migrationBuilder.AddColumn<string>(
            name: "WorkspaceId",
            table: "workflow_vnext_lifecycle_transitions",
            maxLength: 200,
            nullable: false,
            defaultValue: "");

        migrationBuilder.AddColumn<string>(
            name: "ToObserved",
            table: "workflow_vnext_lifecycle_transitions",
            maxLength: 32,
            nullable: false,
            defaultValue: "");

        // Existing namespaces get an empty schema and workspace.
        migrationBuilder.AddColumn<string>(
            name: "SchemaJson",
            table: "workflow_vnext_draft_state_namespaces",
            maxLength: 8000,
            nullable: false,
            defaultValue: "");

        migrationBuilder.AddColumn<string>(
            name: "WorkspaceId",
            table: "workflow_vnext_draft_state_namespaces",
            maxLength: 200,
            nullable: false,
            defaultValue: "");

        // Each run has at most one state namespace per account. Existing duplicates for a run make
        // this index fail to build.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_draft_state_namespaces_AccountId_RunId",
            table: "workflow_vnext_draft_state_namespaces",
            columns: new[] { "AccountId", "RunId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_draft_state_namespaces_run_source",
            table: "workflow_vnext_draft_state_namespaces",
            columns: new[] { "AccountId", "RunId", "ExecutionSourceKind", "ExecutionSourceId" });

        migrationBuilder.AddColumn<string>(
            name: "InstanceId",
            table: "workflow_vnext_graph_wait_sets",
            maxLength: 200,
            nullable: true);

        // Existing wait sets get empty source kind and id. The check and foreign key added below
        // test those values.
        migrationBuilder.AddColumn<string>(
            name: "ExecutionSourceId",
            table: "workflow_vnext_graph_wait_sets",
            maxLength: 200,
            nullable: false,
            defaultValue: "");

        migrationBuilder.AddColumn<string>(
            name: "VersionId",
            table: "workflow_vnext_graph_wait_sets",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ExecutionSourceKind",
            table: "workflow_vnext_graph_wait_sets",
            maxLength: 32,
            nullable: false,
            defaultValue: "");

        // Existing wait sets get a retention expiry of 0, which puts them first in the retention
        // index.
        migrationBuilder.AddColumn<long>(
            name: "RetentionExpiresAt",
            table: "workflow_vnext_graph_wait_sets",
            nullable: false,
            defaultValue: 0L);

        // The key spans kind and source id as well as the run, so a wait set cannot name a
        // different execution source than its run. Deleting the run deletes its wait sets.
        // Existing rows must match a run on all four columns for the key to be added.
        migrationBuilder.AddForeignKey(
            name: "FK_wf_vnext_graph_wait_run_source",
            table: "workflow_vnext_graph_wait_sets",
            columns: new[] { "AccountId", "RunId", "ExecutionSourceKind", "ExecutionSourceId" },
            principalTable: "workflow_vnext_runs",
            principalColumns: new[] { "AccountId", "Id", "ExecutionSourceKind", "ExecutionSourceId" },
            onDelete: ReferentialAction.Cascade);

        // Existing rows are checked too, and the defaults above leave ExecutionSourceKind and
        // ExecutionSourceId as empty strings, which match neither branch. For published-version,
        // ExecutionSourceId must equal VersionId and both InstanceId and VersionId are set. For
        // draft-snapshot, both are NULL, and ExecutionSourceId is left free.
        migrationBuilder.AddCheckConstraint(
            name: "CK_wf_vnext_graph_wait_sets_execution_source",
            table: "workflow_vnext_graph_wait_sets",
            sql: "(\"ExecutionSourceKind\" = 'published-version' AND \"ExecutionSourceId\" = \"VersionId\" AND \"InstanceId\" IS NOT NULL AND \"VersionId\" IS NOT NULL) OR (\"ExecutionSourceKind\" = 'draft-snapshot' AND \"InstanceId\" IS NULL AND \"VersionId\" IS NULL)");

        // Status is constant inside the filter, so this allows at most one waiting set per run.
        migrationBuilder.CreateIndex(
            name: "IX_wf_vnext_graph_wait_active",
            table: "workflow_vnext_graph_wait_sets",
            columns: new[] { "AccountId", "RunId", "Status" },
            unique: true,
            filter: "\"Status\" = 'waiting'");

        migrationBuilder.CreateIndex(
            name: "IX_wf_vnext_graph_wait_retention",
            table: "workflow_vnext_graph_wait_sets",
            columns: new[] { "AccountId", "Status", "RetentionExpiresAt" });

        migrationBuilder.CreateIndex(
            name: "IX_wf_vnext_graph_wait_run_source",
            table: "workflow_vnext_graph_wait_sets",
            columns: new[] { "AccountId", "RunId", "ExecutionSourceKind", "ExecutionSourceId" });

        // Existing checkpoints get a NULL Id.
        migrationBuilder.AddColumn<string>(
            name: "Id",
            table: "workflow_vnext_maf_checkpoints",
            nullable: true);

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_maf_checkpoints_RunOrder",
            table: "workflow_vnext_maf_checkpoints",
            columns: new[] { "AccountId", "RunId", "SessionId", "CreatedAt" });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_waits",
            columns: table => new
            {
                Id = table.Column<string>(maxLength: 200, nullable: false),
                AccountId = table.Column<string>(maxLength: 200, nullable: false),
                ContinuationNodeId = table.Column<string>(maxLength: 200, nullable: true),
                ContinuationInputJson = table.Column<string>(maxLength: 262144, nullable: true),
                ContinuationRunRevision = table.Column<int>(nullable: true),
                RunId = table.Column<string>(maxLength: 200, nullable: false),
                StepId = table.Column<string>(nullable: false),
                ResumeTrigger = table.Column<string>(nullable: false),
                WaitKind = table.Column<string>(maxLength: 20, nullable: false),
                DueAt = table.Column<long>(nullable: false),
                Status = table.Column<string>(maxLength: 20, nullable: false),
                FenceGeneration = table.Column<long>(nullable: false),
                CreatedAt = table.Column<long>(nullable: false),
                ResumedAt = table.Column<long>(nullable: true),
                DecisionJson = table.Column<string>(nullable: true),
                CancelledAt = table.Column<long>(nullable: true),
                Timezone = table.Column<string>(maxLength: 100, nullable: false),
                ExecutionSourceKind = table.Column<string>(maxLength: 32, nullable: false),
                RetentionExpiresAt = table.Column<long>(nullable: false),
                ProjectId = table.Column<string>(maxLength: 200, nullable: false),
                ConsumesConcurrencySlot = table.Column<int>(nullable: false),
                InstanceId = table.Column<string>(maxLength: 200, nullable: true),
                GraphWaitSetId = table.Column<string>(maxLength: 200, nullable: true),
                IsGraphWait = table.Column<int>(nullable: false),
                LeaseExpiresAt = table.Column<long>(nullable: true),
                VersionId = table.Column<string>(maxLength: 200, nullable: true),
                AuditJson = table.Column<string>(maxLength: 32000, nullable: false),
                WorkspaceId = table.Column<string>(maxLength: 200, nullable: false),
                LeaseOwner = table.Column<string>(maxLength: 200, nullable: true),
                Released = table.Column<int>(nullable: false),
                ConditionJson = table.Column<string>(maxLength: 4000, nullable: true),
                IdempotencyKey = table.Column<string>(maxLength: 640, nullable: false),
                ExecutionSourceId = table.Column<string>(maxLength: 200, nullable: false),
                NodeId = table.Column<string>(maxLength: 200, nullable: false),
                ResumeToken = table.Column<string>(maxLength: 200, nullable: false),
                DueMarkedAt = table.Column<long>(nullable: true),
                AttemptId = table.Column<string>(maxLength: 200, nullable: false),
                Clock = table.Column<string>(maxLength: 20, nullable: false),
                ConcurrencyPolicy = table.Column<string>(maxLength: 20, nullable: false),
                Signal = table.Column<string>(maxLength: 80, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_waits", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_waits_AccountId_Id", x => new { x.AccountId, x.Id });
                // This is the same execution-source rule as on graph wait sets, so a wait and its
                // wait set describe their source in one way.
                table.CheckConstraint("CK_workflow_vnext_waits_execution_source", "(\"ExecutionSourceKind\" = 'published-version' AND \"ExecutionSourceId\" = \"VersionId\" AND \"InstanceId\" IS NOT NULL AND \"VersionId\" IS NOT NULL) OR (\"ExecutionSourceKind\" = 'draft-snapshot' AND \"InstanceId\" IS NULL AND \"VersionId\" IS NULL)");
                // Ids must start with 'wwait_' and carry at least one more character, which gives
                // the minimum length of 7.
                table.CheckConstraint("CK_workflow_vnext_waits_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wwait_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                // Wait kinds and statuses are limited to these lists. DueAt, FenceGeneration and
                // CreatedAt may be 0 but not negative.
                table.CheckConstraint("CK_workflow_vnext_waits_state", "\"WaitKind\" IN ('duration', 'timestamp', 'signal') AND \"Status\" IN ('scheduled', 'due', 'resumed', 'cancelled') AND \"DueAt\" >= 0 AND \"FenceGeneration\" >= 0 AND \"CreatedAt\" >= 0");
                // A graph wait set that still has waits cannot be deleted on its own.
                // GraphWaitSetId is nullable, so waits outside a graph set are not tied to any
                // set.
                table.ForeignKey(
                    name: "FK_wf_vnext_waits_graphset",
                    columns: x => new { x.AccountId, x.GraphWaitSetId },
                    principalTable: "workflow_vnext_graph_wait_sets",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                // Like the wait sets, a wait must agree with its run on execution source kind and
                // id. Deleting the run deletes the waits.
                table.ForeignKey(
                    name: "FK_workflow_vnext_waits_run_source",
                    columns: x => new { x.AccountId, x.RunId, x.ExecutionSourceKind, x.ExecutionSourceId },
                    principalTable: "workflow_vnext_runs",
                    principalColumns: new[] { "AccountId", "Id", "ExecutionSourceKind", "ExecutionSourceId" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateIndex(
            name: "IX_wf_vnext_waits_graphset_status",
            table: "workflow_vnext_waits",
            columns: new[] { "AccountId", "GraphWaitSetId", "Status" });

        // An idempotency key is unique per account across all statuses, so a cancelled or resumed
        // wait still blocks reuse of its key.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_waits_AccountId_IdempotencyKey",
            table: "workflow_vnext_waits",
            columns: new[] { "AccountId", "IdempotencyKey" },
            unique: true);

        // A node in a run holds at most one wait row. A later wait for the same node has to reuse
        // or replace that row rather than insert a second one.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_waits_AccountId_RunId_NodeId",
            table: "workflow_vnext_waits",
            columns: new[] { "AccountId", "RunId", "NodeId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_waits_AccountId_RunId_Status_ContinuationRunRevision",
            table: "workflow_vnext_waits",
            columns: new[] { "AccountId", "RunId", "Status", "ContinuationRunRevision" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_waits_AccountId_Status_DueAt",
            table: "workflow_vnext_waits",
            columns: new[] { "AccountId", "Status", "DueAt" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_waits_run_source",
            table: "workflow_vnext_waits",
            columns: new[] { "AccountId", "RunId", "ExecutionSourceKind", "ExecutionSourceId" });

        // The subscriptions table now has the composite key (AccountId, Id), and the deliveries
        // key is restored against that pair only after the table is recreated. Restoring the key
        // checks every existing delivery row, so each (AccountId, SubscriptionId) must match a row
        // in the recreated table. That table starts empty.
        migrationBuilder.AddForeignKey(
            name: "FK_workflow_vnext_agent_event_deliveries_subscription",
            table: "workflow_vnext_agent_event_deliveries",
            columns: new[] { "AccountId", "SubscriptionId" },
            principalTable: "workflow_vnext_agent_event_subscriptions",
            principalColumns: new[] { "AccountId", "Id" },
            onDelete: ReferentialAction.Cascade);
    }
}
