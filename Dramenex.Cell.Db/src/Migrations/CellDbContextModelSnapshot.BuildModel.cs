// Generated from CellDbContext's model: the model snapshot the migrations diff against.
using System;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    partial class CellDbContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAccount", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AutoRouterConfig")
                        .HasColumnType("TEXT");

                    b.Property<int>("CodeOnboardingVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultModel")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultPermissionMode")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultProjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultReasoningEffort")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultSessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultWorkspaceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Mem0IntegrationAccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("MemoryProvider")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("local");

                    b.Property<long>("NextWriterFencingToken")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("BIGINT")
                        .HasDefaultValue(1L);

                    b.Property<int>("PolicyVersion")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ProviderFallbackEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<string>("RulesMd")
                        .HasColumnType("TEXT");

                    b.Property<int>("SecurityVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SystemPrompt")
                        .HasColumnType("TEXT");

                    b.Property<string>("SystemPromptMode")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Id", "DefaultProjectId");

                    b.HasIndex("Id", "DefaultSessionId");

                    b.HasIndex("Id", "DefaultWorkspaceId", "DefaultProjectId");

                    b.ToTable("accounts", null, t =>
                        {
                            t.HasCheckConstraint("CK_accounts_default_workspace_project", "\"DefaultWorkspaceId\" IS NULL OR \"DefaultProjectId\" IS NOT NULL");

                            t.HasCheckConstraint("CK_accounts_display_name", "length(\"DisplayName\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_accounts_id", "length(\"Id\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_accounts_memory_provider", "\"MemoryProvider\" IN ('local', 'mem0')");

                            t.HasCheckConstraint("CK_accounts_versions", "\"SecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"NextWriterFencingToken\" >= 1 AND \"CodeOnboardingVersion\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAppEntitlement", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Capability")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContributionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<int>("Enabled")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("PackageDigest")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "ApplicationId", "PackageId", "PackageDigest", "Capability", "ContributionId")
                        .IsUnique()
                        .HasDatabaseName("IX_app_entitlements_Account_App_Package_Capability");

                    b.HasIndex("AccountId", "ApplicationId", "PackageId", "Capability", "ContributionId")
                        .IsUnique()
                        .HasDatabaseName("IX_app_entitlements_Account_App_Package_Capability_NoDigest")
                        .HasFilter("\"PackageDigest\" IS NULL AND \"ContributionId\" IS NOT NULL");

                    b.HasIndex("AccountId", "ApplicationId", "PackageId", "PackageDigest", "Capability")
                        .IsUnique()
                        .HasDatabaseName("IX_app_entitlements_Account_App_Package_Capability_NoContribution")
                        .HasFilter("\"PackageDigest\" IS NOT NULL AND \"ContributionId\" IS NULL");

                    b.HasIndex("AccountId", "ApplicationId", "PackageId", "Capability")
                        .IsUnique()
                        .HasDatabaseName("IX_app_entitlements_Account_App_Package_Capability_NoDigestNoContribution")
                        .HasFilter("\"PackageDigest\" IS NULL AND \"ContributionId\" IS NULL");

                    b.ToTable("app_entitlements", null, t =>
                        {
                            t.HasCheckConstraint("CK_app_entitlements_flags", "\"Enabled\" IN (0, 1) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"ExpiresAt\" IS NULL OR \"ExpiresAt\" >= \"CreatedAt\") AND (\"PackageDigest\" IS NULL OR (length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:'))");

                            t.HasCheckConstraint("CK_app_entitlements_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'aet_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"Capability\") BETWEEN 1 AND 80");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAuthPrincipal", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("CredentialVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("KeyExchangePublicKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("LastSeenAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("SigningPublicKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KeyExchangePublicKey")
                        .IsUnique();

                    b.HasIndex("SigningPublicKey")
                        .IsUnique();

                    b.HasIndex("AccountId", "LastSeenAt");

                    b.HasIndex("AccountId", "Kind", "RevokedAt");

                    b.ToTable("auth_principals", null, t =>
                        {
                            t.HasCheckConstraint("CK_auth_principals_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_auth_principals_keys", "length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");

                            t.HasCheckConstraint("CK_auth_principals_kind", "\"Kind\" IN ('client', 'machine', 'extension-service', 'platform', 'workflow')");

                            t.HasCheckConstraint("CK_auth_principals_lifecycle", "(\"LastSeenAt\" IS NULL OR \"LastSeenAt\" >= \"CreatedAt\") AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"CreatedAt\")");

                            t.HasCheckConstraint("CK_auth_principals_version", "\"CredentialVersion\" >= 1");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAuthSignatureNonce", b =>
                {
                    b.Property<string>("SignatureHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("SignatureHash");

                    b.HasIndex("ExpiresAt");

                    b.ToTable("auth_signature_nonces", null, t =>
                        {
                            t.HasCheckConstraint("CK_auth_signature_nonces_expiry", "\"ExpiresAt\" > \"CreatedAt\"");

                            t.HasCheckConstraint("CK_auth_signature_nonces_hash", "length(\"SignatureHash\") = 44");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellBackgroundTask", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<bool>("CanCancel")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DeepLink")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorCode")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionEnvironmentId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("FinishedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("MachineId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ParentTaskId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProducerKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<long>("ProducerVersion")
                        .HasColumnType("BIGINT");

                    b.Property<double?>("ProgressCurrent")
                        .HasColumnType("REAL");

                    b.Property<double?>("ProgressTotal")
                        .HasColumnType("REAL");

                    b.Property<string>("ProgressUnit")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceId")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<long?>("StartedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Summary")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("WarningCode")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "UpdatedAt");

                    b.HasIndex("AccountId", "ExecutionEnvironmentId", "UpdatedAt");

                    b.HasIndex("AccountId", "Kind", "SourceId");

                    b.HasIndex("AccountId", "MachineId", "UpdatedAt");

                    b.HasIndex("AccountId", "SessionId", "UpdatedAt");

                    b.HasIndex("AccountId", "State", "UpdatedAt");

                    b.HasIndex("AccountId", "WorkspaceId", "UpdatedAt");

                    b.ToTable("background_tasks", null, t =>
                        {
                            t.HasCheckConstraint("CK_background_tasks_finished_state", "(\"State\" IN ('succeeded', 'failed', 'cancelled', 'interrupted') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'cancelled', 'interrupted') AND \"FinishedAt\" IS NULL)");

                            t.HasCheckConstraint("CK_background_tasks_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Kind\") BETWEEN 1 AND 100 AND length(\"Title\") BETWEEN 1 AND 300");

                            t.HasCheckConstraint("CK_background_tasks_producer_version", "\"ProducerVersion\" >= 0");

                            t.HasCheckConstraint("CK_background_tasks_progress", "(\"ProgressCurrent\" IS NULL OR \"ProgressCurrent\" >= 0) AND (\"ProgressTotal\" IS NULL OR \"ProgressTotal\" > 0) AND (\"ProgressCurrent\" IS NULL OR \"ProgressTotal\" IS NULL OR \"ProgressCurrent\" <= \"ProgressTotal\")");

                            t.HasCheckConstraint("CK_background_tasks_state", "\"State\" IN ('queued', 'running', 'waiting_for_user', 'cancelling', 'succeeded', 'failed', 'cancelled', 'interrupted')");

                            t.HasCheckConstraint("CK_background_tasks_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"StartedAt\" IS NULL OR \"StartedAt\" >= \"CreatedAt\") AND (\"FinishedAt\" IS NULL OR \"FinishedAt\" >= \"CreatedAt\")");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellBrowserSession", b =>
                {
                    b.Property<string>("SessionIdHash")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("AbsoluteExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("AccountSecurityVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ClientDeviceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("CookieVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("CredentialVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("IdleExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LastSeenAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("PolicyVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProofPublicKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevocationReason")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("UserVerifiedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("SessionIdHash");

                    b.HasIndex("AbsoluteExpiresAt");

                    b.HasIndex("IdleExpiresAt");

                    b.HasIndex("AccountId", "ClientDeviceId", "RevokedAt");

                    b.HasIndex("AccountId", "PrincipalId", "RevokedAt");

                    b.ToTable("browser_sessions", null, t =>
                        {
                            t.HasCheckConstraint("CK_browser_sessions_expiry", "\"LastSeenAt\" >= \"CreatedAt\" AND \"IdleExpiresAt\" > \"CreatedAt\" AND \"AbsoluteExpiresAt\" > \"CreatedAt\" AND \"IdleExpiresAt\" <= \"AbsoluteExpiresAt\"");

                            t.HasCheckConstraint("CK_browser_sessions_hash", "length(\"SessionIdHash\") = 64");

                            t.HasCheckConstraint("CK_browser_sessions_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200 AND length(\"ClientDeviceId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_browser_sessions_proof_key", "length(\"ProofPublicKey\") = 44");

                            t.HasCheckConstraint("CK_browser_sessions_revocation", "(\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND \"RevokedAt\" >= \"CreatedAt\" AND length(\"RevocationReason\") BETWEEN 1 AND 200)");

                            t.HasCheckConstraint("CK_browser_sessions_verification", "\"UserVerifiedAt\" IS NULL OR (\"UserVerifiedAt\" >= \"CreatedAt\" AND \"UserVerifiedAt\" <= \"LastSeenAt\")");

                            t.HasCheckConstraint("CK_browser_sessions_versions", "\"CookieVersion\" >= 1 AND \"AccountSecurityVersion\" >= 1 AND \"CredentialVersion\" >= 1 AND \"PolicyVersion\" >= 1");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellClientDevice", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Label")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Platform")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalKind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Product")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("PushProvider")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("PushToken")
                        .HasMaxLength(4096)
                        .HasColumnType("TEXT");

                    b.Property<string>("PushUpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "Product");

                    b.HasIndex("AccountId", "PushProvider");

                    b.HasIndex("AccountId", "PrincipalId", "PrincipalKind")
                        .IsUnique();

                    b.HasIndex("AccountId", "PushProvider", "PushToken")
                        .IsUnique()
                        .HasFilter("\"PushToken\" IS NOT NULL");

                    b.ToTable("client_devices", null, t =>
                        {
                            t.HasCheckConstraint("CK_client_devices_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_client_devices_kind", "\"PrincipalKind\" = 'client'");

                            t.HasCheckConstraint("CK_client_devices_product", "lower(\"Product\") <> 'dramenex-daemon'");

                            t.HasCheckConstraint("CK_client_devices_product_nonempty", "length(\"Product\") > 0");

                            t.HasCheckConstraint("CK_client_devices_push", "(\"PushToken\" IS NULL AND \"PushProvider\" IS NULL AND \"PushUpdatedAt\" IS NULL) OR (length(\"PushToken\") BETWEEN 1 AND 4096 AND \"PushProvider\" IN ('fcm', 'apns', 'expo') AND \"PushUpdatedAt\" IS NOT NULL)");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellCommandExecution", b =>
                {
                    b.Property<string>("RemoteManagementAuthority")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionLockOwner")
                        .HasColumnType("TEXT");

                    b.Property<long?>("ExecutionLockOwnerExpiresAt")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("StartResourceDisposition")
                        .HasColumnType("INTEGER");

                    b.Property<int>("StartResourceDispositionVersion")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("StartResourceTransitionAt")
                        .HasColumnType("INTEGER");

                    b.Property<bool?>("AdmissionHeldAtStart")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RemoteDispatchTerminalCode")
                        .HasColumnType("TEXT");

                    b.Property<string>("RootPrincipalId")
                        .HasColumnType("TEXT");

                    b.Property<int>("RequiredResourceSlotCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AtStartCleanupPinDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("AtStartCleanupPinJson")
                        .HasMaxLength(32768)
                        .HasColumnType("TEXT");

                    b.Property<int>("AttemptCount")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("CancelRequested")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CanonicalInvocationJson")
                        .HasMaxLength(2097152)
                        .HasColumnType("TEXT");

                    b.Property<string>("CanonicalWorkPlanDigest")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("CanonicalWorkPlanJson")
                        .HasMaxLength(2097152)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClaimId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ClaimLeaseExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Command")
                        .IsRequired()
                        .HasMaxLength(16000)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Cwd")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<long?>("DispatchedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ErrorCode")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionProfile")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionResultId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<int?>("ExitCode")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("FinishedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("InvocationDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NativeAdmissionClaimId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("NativeAdmissionLeaseId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("NativeStartedIsolationProofJson")
                        .IsConcurrencyToken()
                        .HasMaxLength(16384)
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginalExecutionOwner")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<bool>("OutputTruncated")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PayloadHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResultReceiptJson")
                        .IsConcurrencyToken()
                        .HasMaxLength(4096)
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceTrust")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<long?>("StartedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("TimeoutMs")
                        .HasColumnType("INTEGER");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("WorkIdentityJson")
                        .IsConcurrencyToken()
                        .HasMaxLength(16384)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "ExecutionResultId")
                        .IsUnique()
                        .HasFilter("\"ExecutionResultId\" IS NOT NULL");

                    b.HasIndex("AccountId", "IdempotencyKey")
                        .IsUnique();

                    b.HasIndex("AccountId", "State", "UpdatedAt");

                    b.HasIndex("AccountId", "MachineId", "State", "ClaimLeaseExpiresAt");

                    b.ToTable("command_executions", null, t =>
                        {
                            t.HasCheckConstraint("CK_command_executions_at_start_cleanup_pin", "(\"AtStartCleanupPinJson\" IS NULL AND \"AtStartCleanupPinDigest\" IS NULL) OR (\"StartedAt\" IS NOT NULL AND \"StartedAt\" > 0 AND \"AtStartCleanupPinJson\" IS NOT NULL AND length(\"AtStartCleanupPinJson\") BETWEEN 1 AND 32768 AND \"AtStartCleanupPinDigest\" IS NOT NULL AND length(\"AtStartCleanupPinDigest\") = 71 AND substr(\"AtStartCleanupPinDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"AtStartCleanupPinDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND \"NativeAdmissionLeaseId\" IS NOT NULL AND length(\"NativeAdmissionLeaseId\") BETWEEN 1 AND 128 AND \"NativeAdmissionClaimId\" IS NOT NULL AND length(\"NativeAdmissionClaimId\") BETWEEN 1 AND 128)");

                            t.HasCheckConstraint("CK_command_executions_attempts", "\"AttemptCount\" >= 0");

                            t.HasCheckConstraint("CK_command_executions_canonical_invocation", "\"CanonicalInvocationJson\" IS NULL OR (length(\"CanonicalInvocationJson\") BETWEEN 1 AND 2097152 AND \"WorkIdentityJson\" IS NOT NULL AND \"InvocationDigest\" IS NOT NULL)");

                            t.HasCheckConstraint("CK_command_executions_canonical_plan", "\"CanonicalWorkPlanJson\" IS NULL OR (length(\"CanonicalWorkPlanJson\") BETWEEN 1 AND 2097152 AND \"CanonicalWorkPlanDigest\" IS NOT NULL AND length(\"CanonicalWorkPlanDigest\") = 71 AND \"OriginalExecutionOwner\" IS NOT NULL AND length(\"OriginalExecutionOwner\") BETWEEN 1 AND 200 AND \"WorkIdentityJson\" IS NOT NULL AND \"InvocationDigest\" IS NOT NULL)");

                            t.HasCheckConstraint("CK_command_executions_finished_state", "(\"State\" IN ('succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost') AND \"FinishedAt\" IS NULL)");

                            t.HasCheckConstraint("CK_command_executions_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"TargetId\") BETWEEN 1 AND 200 AND length(\"IdempotencyKey\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_command_executions_native_admission", "(\"NativeAdmissionLeaseId\" IS NULL AND \"NativeAdmissionClaimId\" IS NULL) OR (\"NativeAdmissionLeaseId\" IS NOT NULL AND length(\"NativeAdmissionLeaseId\") BETWEEN 1 AND 128 AND \"NativeAdmissionClaimId\" IS NOT NULL AND length(\"NativeAdmissionClaimId\") BETWEEN 1 AND 128)");

                            t.HasCheckConstraint("CK_command_executions_native_profile", "\"ExecutionProfile\" IS NULL OR \"ExecutionProfile\" = 'durable-v1'");

                            t.HasCheckConstraint("CK_command_executions_native_started_isolation_proof", "\"NativeStartedIsolationProofJson\" IS NULL OR (\"StartedAt\" IS NOT NULL AND \"StartedAt\" > 0 AND \"ExecutionProfile\" = 'durable-v1' AND \"AtStartCleanupPinJson\" IS NOT NULL AND length(CAST(\"NativeStartedIsolationProofJson\" AS BLOB)) BETWEEN 2 AND 16384 AND json_valid(\"NativeStartedIsolationProofJson\") AND substr(ltrim(\"NativeStartedIsolationProofJson\"), 1, 1) = '{')");

                            t.HasCheckConstraint("CK_command_executions_payload", "length(\"PayloadHash\") = 64 AND length(\"Command\") BETWEEN 1 AND 16000 AND length(\"Cwd\") BETWEEN 1 AND 4000");

                            t.HasCheckConstraint("CK_command_executions_state", "\"State\" IN ('queued', 'dispatched', 'running', 'succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost')");

                            t.HasCheckConstraint("CK_command_executions_timeout", "\"TimeoutMs\" BETWEEN 1 AND 86400000");

                            t.HasCheckConstraint("CK_command_executions_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"DispatchedAt\" IS NULL OR \"DispatchedAt\" >= \"CreatedAt\") AND (\"StartedAt\" IS NULL OR \"StartedAt\" >= \"CreatedAt\") AND (\"FinishedAt\" IS NULL OR \"FinishedAt\" >= \"CreatedAt\")");

                            t.HasCheckConstraint("CK_command_executions_work_binding", "(\"WorkIdentityJson\" IS NULL AND \"InvocationDigest\" IS NULL AND \"ExecutionResultId\" IS NULL AND \"SourceTrust\" IS NULL AND \"ResultReceiptJson\" IS NULL) OR (\"WorkIdentityJson\" IS NOT NULL AND length(\"WorkIdentityJson\") BETWEEN 1 AND 16384 AND \"InvocationDigest\" IS NOT NULL AND length(\"InvocationDigest\") = 71 AND \"ExecutionResultId\" IS NOT NULL AND length(\"ExecutionResultId\") BETWEEN 1 AND 128 AND \"SourceTrust\" IS NOT NULL AND \"SourceTrust\" IN ('trusted', 'untrusted', 'unknown') AND (\"ResultReceiptJson\" IS NULL OR length(\"ResultReceiptJson\") BETWEEN 1 AND 4096))");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellCommandExecutionOutput", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Stream")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<int>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasMaxLength(8192)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Truncated")
                        .HasColumnType("INTEGER");

                    b.HasKey("AccountId", "ExecutionId", "Stream", "Sequence");

                    b.HasIndex("AccountId", "ExecutionId", "Sequence");

                    b.ToTable("command_execution_outputs", null, t =>
                        {
                            t.HasCheckConstraint("CK_command_execution_outputs_identity", "length(\"ExecutionId\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_command_execution_outputs_sequence", "\"Sequence\" >= 0");

                            t.HasCheckConstraint("CK_command_execution_outputs_stream", "\"Stream\" IN ('stdout', 'stderr')");

                            t.HasCheckConstraint("CK_command_execution_outputs_text", "length(\"Text\") BETWEEN 0 AND 8192");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellContributionConfiguration", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConfigurationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContributionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ETag")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("NormalizedJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Origin")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageDigest")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SchemaJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("SchemaVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Scope")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<string>("SecretSlotsJson")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ValidationState")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "UpdatedAt")
                        .HasDatabaseName("IX_contribution_configurations_Account_UpdatedAt");

                    b.HasIndex("AccountId", "Scope", "ResourceId", "PackageId", "PackageDigest", "ContributionId", "ConfigurationId")
                        .IsUnique()
                        .HasDatabaseName("IX_contribution_configurations_Account_Scope_Binding");

                    b.ToTable("contribution_configurations", null, t =>
                        {
                            t.HasCheckConstraint("CK_contribution_configurations_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'ccf_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:' AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"ConfigurationId\") BETWEEN 1 AND 200 AND length(\"ResourceId\") BETWEEN 0 AND 200");

                            t.HasCheckConstraint("CK_contribution_configurations_origin", "\"Origin\" IN ('user', 'builtin', 'system', 'migration', 'reset')");

                            t.HasCheckConstraint("CK_contribution_configurations_scope", "\"Scope\" IN ('installation', 'account', 'user', 'workspace', 'project', 'session')");

                            t.HasCheckConstraint("CK_contribution_configurations_state", "\"ValidationState\" IN ('valid', 'invalid', 'pending-migration', 'incompatible', 'rolled-back') AND \"SchemaVersion\" >= 1 AND \"Revision\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellContributionConfigurationRevision", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ActorPrincipalId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConfigurationRowId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("NormalizedJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Origin")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<long>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SchemaJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("SchemaVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SecretSlotsJson")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ValidationState")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId");

                    b.HasIndex("AccountId", "ConfigurationRowId", "Revision")
                        .IsUnique()
                        .HasDatabaseName("IX_contribution_configuration_revisions_Row_Revision");

                    b.ToTable("contribution_configuration_revisions", null, t =>
                        {
                            t.HasCheckConstraint("CK_contribution_configuration_revisions_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'ccr_' AND length(\"ConfigurationRowId\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_contribution_configuration_revisions_state", "\"Revision\" >= 1 AND \"SchemaVersion\" >= 1 AND \"CreatedAt\" >= 0 AND \"Origin\" IN ('user', 'builtin', 'system', 'migration', 'reset') AND \"ValidationState\" IN ('valid', 'invalid', 'pending-migration', 'incompatible', 'rolled-back')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellDevicePairing", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApprovingDeviceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClaimSecretHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsumedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EncryptedContentKey")
                        .HasMaxLength(5500)
                        .HasColumnType("TEXT");

                    b.Property<string>("EnrolledDeviceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("KeyExchangePublicKey")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Label")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Platform")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("Product")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("SigningPublicKey")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ClaimSecretHash")
                        .IsUnique();

                    b.HasIndex("KeyExchangePublicKey")
                        .IsUnique()
                        .HasFilter("\"KeyExchangePublicKey\" IS NOT NULL");

                    b.HasIndex("SigningPublicKey")
                        .IsUnique()
                        .HasFilter("\"SigningPublicKey\" IS NOT NULL");

                    b.HasIndex("AccountId", "ApprovingDeviceId");

                    b.HasIndex("AccountId", "EnrolledDeviceId")
                        .IsUnique()
                        .HasFilter("\"EnrolledDeviceId\" IS NOT NULL");

                    b.HasIndex("State", "ExpiresAt");

                    b.HasIndex("AccountId", "State", "ExpiresAt");

                    b.ToTable("device_pairings", null, t =>
                        {
                            t.HasCheckConstraint("CK_device_pairings_consumed", "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_device_pairings_content_key", "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");

                            t.HasCheckConstraint("CK_device_pairings_distinct_keys", "\"SigningPublicKey\" IS NULL OR \"KeyExchangePublicKey\" IS NULL OR \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");

                            t.HasCheckConstraint("CK_device_pairings_expiry", "\"ExpiresAt\" > \"CreatedAt\"");

                            t.HasCheckConstraint("CK_device_pairings_hashes", "length(\"ClaimSecretHash\") = 44 AND (\"SigningPublicKey\" IS NULL OR length(\"SigningPublicKey\") = 44) AND (\"KeyExchangePublicKey\" IS NULL OR length(\"KeyExchangePublicKey\") = 44)");

                            t.HasCheckConstraint("CK_device_pairings_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'pair_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApprovingDeviceId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_device_pairings_payload", "(\"State\" = 'waiting' AND \"SigningPublicKey\" IS NULL AND \"KeyExchangePublicKey\" IS NULL\n    AND \"Product\" IS NULL AND \"ConsumedAt\" IS NULL AND \"EnrolledDeviceId\" IS NULL\n    AND \"EncryptedContentKey\" IS NULL)\nOR (\"State\" = 'claimed' AND \"SigningPublicKey\" IS NOT NULL AND \"KeyExchangePublicKey\" IS NOT NULL\n    AND \"Product\" IS NOT NULL AND \"ConsumedAt\" IS NULL AND \"EnrolledDeviceId\" IS NULL\n    AND \"EncryptedContentKey\" IS NULL)\nOR (\"State\" = 'approved' AND \"SigningPublicKey\" IS NOT NULL AND \"KeyExchangePublicKey\" IS NOT NULL\n    AND \"Product\" IS NOT NULL AND \"ConsumedAt\" IS NOT NULL AND \"EnrolledDeviceId\" IS NOT NULL\n    AND \"EncryptedContentKey\" IS NOT NULL)\nOR (\"State\" IN ('cancelled', 'expired') AND \"ConsumedAt\" IS NOT NULL\n    AND \"EnrolledDeviceId\" IS NULL AND \"EncryptedContentKey\" IS NULL)");

                            t.HasCheckConstraint("CK_device_pairings_product", "\"Product\" IS NULL OR (length(\"Product\") > 0 AND lower(\"Product\") <> 'dramenex-daemon')");

                            t.HasCheckConstraint("CK_device_pairings_state", "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");

                            t.HasCheckConstraint("CK_device_pairings_terminal_time", "(\"State\" IN ('approved', 'cancelled') AND \"ConsumedAt\" <= \"ExpiresAt\") OR (\"State\" = 'expired' AND \"ConsumedAt\" >= \"ExpiresAt\") OR \"State\" IN ('waiting', 'claimed')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellDomainEvent", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CausationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CorrelationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("Cursor")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DataJson")
                        .IsRequired()
                        .HasMaxLength(16000)
                        .HasColumnType("TEXT");

                    b.Property<string>("IdempotencyKey")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("OccurredAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Producer")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProvenanceJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<int>("SchemaVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SubjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SubjectKind")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(160)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "Cursor")
                        .IsUnique();

                    b.HasIndex("AccountId", "OccurredAt");

                    b.HasIndex("AccountId", "Producer", "IdempotencyKey")
                        .IsUnique()
                        .HasDatabaseName("UX_domain_events_suite_notification_idempotency")
                        .HasFilter("\"IdempotencyKey\" IS NOT NULL AND \"Type\" = 'suite.notification'");

                    b.ToTable("domain_events", null, t =>
                        {
                            t.HasCheckConstraint("CK_domain_events_cursor", "\"Cursor\" >= 1 AND \"SchemaVersion\" >= 1 AND \"OccurredAt\" >= 0 AND \"CreatedAt\" >= 0");

                            t.HasCheckConstraint("CK_domain_events_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'evt_' AND length(\"AccountId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_domain_events_payload", "length(\"Type\") BETWEEN 1 AND 160 AND length(\"SubjectKind\") BETWEEN 1 AND 80 AND length(\"SubjectId\") BETWEEN 1 AND 200 AND length(\"Producer\") BETWEEN 1 AND 200 AND length(\"DataJson\") BETWEEN 2 AND 16000");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellDomainEventWatermark", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("NextCursor")
                        .HasColumnType("BIGINT");

                    b.Property<long>("OldestCursor")
                        .HasColumnType("BIGINT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("AccountId");

                    b.ToTable("domain_event_watermarks", null, t =>
                        {
                            t.HasCheckConstraint("CK_domain_event_watermarks_cursors", "\"NextCursor\" >= 1 AND \"OldestCursor\" >= 1 AND \"OldestCursor\" <= \"NextCursor\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionArtifactCollectionReceipt", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AttemptId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("AttemptNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AuthenticatedPrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClaimId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CollectorId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CollectorVersion")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ConsumedAtUnixMilliseconds")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ContentDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<long>("ContentSizeBytes")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Disposition")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("ExpiresAtUnixMilliseconds")
                        .HasColumnType("INTEGER");

                    b.Property<string>("GrantGeneration")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("GrantId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("InputDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<long>("InputSizeBytes")
                        .HasColumnType("INTEGER");

                    b.Property<string>("InvocationDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<long>("IssuedAtUnixMilliseconds")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("MediaType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("NativeFence")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("NativeIsolationEvidenceJson")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .HasMaxLength(4096)
                        .HasColumnType("TEXT");

                    b.Property<string>("NodeId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("OperationKey")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("RelativePath")
                        .IsRequired()
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SealedManifestDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("SealedResultId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkIdentityDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<long>("WriterFencingToken")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "ExecutionId", "ClaimId", "RelativePath", "ContentDigest", "ConsumedAtUnixMilliseconds");

                    b.ToTable("execution_artifact_collection_receipts", null, t =>
                        {
                            t.HasCheckConstraint("CK_execution_collection_bounds", "\"InputSizeBytes\" BETWEEN 1 AND 33554432 AND \"ContentSizeBytes\" BETWEEN 1 AND 33554432 AND \"AttemptNumber\" >= 1 AND \"ExpiresAtUnixMilliseconds\" > \"IssuedAtUnixMilliseconds\" AND (\"ConsumedAtUnixMilliseconds\" IS NULL OR \"ConsumedAtUnixMilliseconds\" >= \"IssuedAtUnixMilliseconds\")");

                            t.HasCheckConstraint("CK_execution_collection_digests", "length(\"WorkIdentityDigest\") = 71 AND length(\"InvocationDigest\") = 71 AND length(\"InputDigest\") = 71 AND length(\"ContentDigest\") = 71");

                            t.HasCheckConstraint("CK_execution_collection_disposition", "\"Disposition\" IN ('clean','redacted','unscanned_no_declared_secret_inputs')");

                            t.HasCheckConstraint("CK_execution_collection_grant", "length(\"GrantId\") BETWEEN 1 AND 200 AND length(\"GrantGeneration\") = 71 AND length(\"NativeFence\") BETWEEN 1 AND 128 AND \"WriterFencingToken\" >= 1");

                            t.HasCheckConstraint("CK_execution_collection_native_isolation_evidence", "\"NativeIsolationEvidenceJson\" IS NULL OR (length(CAST(\"NativeIsolationEvidenceJson\" AS BLOB)) BETWEEN 2 AND 4096 AND json_valid(\"NativeIsolationEvidenceJson\") AND substr(ltrim(\"NativeIsolationEvidenceJson\"), 1, 1) = '{')");

                            t.HasCheckConstraint("CK_execution_collection_seal_link", "(\"ConsumedAtUnixMilliseconds\" IS NOT NULL OR (\"SealedResultId\" IS NULL AND \"SealedManifestDigest\" IS NULL)) AND ((\"SealedResultId\" IS NULL AND \"SealedManifestDigest\" IS NULL) OR (\"SealedResultId\" IS NOT NULL AND \"SealedManifestDigest\" IS NOT NULL AND length(\"SealedResultId\") BETWEEN 1 AND 200 AND length(\"SealedManifestDigest\") = 71))");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Backend")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("CapabilitiesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Color")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("HealthDetail")
                        .HasColumnType("TEXT");

                    b.Property<string>("HealthStatus")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Image")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<int>("IsDefault")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long?>("LastStartedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long?>("LastStoppedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("LifecycleState")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<string>("MachineId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("OperationTaskId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PersistentRoot")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("PersistentStorageId")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourceLimitsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourceUsageJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("WorkerReportJson")
                        .HasMaxLength(16384)
                        .HasColumnType("TEXT");

                    b.Property<long?>("WorkerReportReceivedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "LifecycleState", "UpdatedAt");

                    b.HasIndex("AccountId", "MachineId", "IsDefault")
                        .IsUnique()
                        .HasFilter("\"IsDefault\" = 1");

                    b.HasIndex("AccountId", "MachineId", "Kind", "Name")
                        .IsUnique();

                    b.ToTable("execution_environments", null, t =>
                        {
                            t.HasCheckConstraint("CK_execution_environments_backend", "length(\"Backend\") BETWEEN 1 AND 80");

                            t.HasCheckConstraint("CK_execution_environments_color", "length(\"Color\") BETWEEN 4 AND 32");

                            t.HasCheckConstraint("CK_execution_environments_default", "\"IsDefault\" IN (0, 1) AND (\"IsDefault\" = 0 OR \"Kind\" = 'sandbox')");

                            t.HasCheckConstraint("CK_execution_environments_health", "\"HealthStatus\" IN ('healthy', 'degraded', 'unhealthy', 'unknown')");

                            t.HasCheckConstraint("CK_execution_environments_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Name\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_execution_environments_kind_format", "length(\"Kind\") BETWEEN 1 AND 80");

                            t.HasCheckConstraint("CK_execution_environments_lifecycle", "\"LifecycleState\" IN ('provisioning', 'stopped', 'starting', 'running', 'stopping', 'repairing', 'failed', 'destroying', 'destroyed')");

                            t.HasCheckConstraint("CK_execution_environments_owner", "(\"Kind\" NOT IN ('host', 'sandbox', 'browser') AND (\"MachineId\" IS NULL OR length(\"MachineId\") BETWEEN 1 AND 200)) OR (\"Kind\" IN ('host', 'sandbox') AND \"MachineId\" IS NOT NULL) OR (\"Kind\" = 'browser' AND \"MachineId\" IS NULL)");

                            t.HasCheckConstraint("CK_execution_environments_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionGrant", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("AccountSecurityVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AllowedOperationsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AllowedRootsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ClientCredentialVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ClientPrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientPrincipalKind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionEnvironmentId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("IssuedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("MachineCredentialVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NonceHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("PolicyVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderLeaseIdsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RevocationReason")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("WriterFencingToken")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("NonceHash")
                        .IsUnique();

                    b.HasIndex("TokenHash")
                        .IsUnique();

                    b.HasIndex("AccountId", "ProjectId");

                    b.HasIndex("AccountId", "ClientPrincipalId", "ClientPrincipalKind");

                    b.HasIndex("AccountId", "ClientPrincipalId", "ExpiresAt");

                    b.HasIndex("AccountId", "ExecutionEnvironmentId", "ExpiresAt");

                    b.HasIndex("AccountId", "SessionId", "ExpiresAt");

                    b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

                    b.ToTable("execution_grants", null, t =>
                        {
                            t.HasCheckConstraint("CK_execution_grants_client_kind", "\"ClientPrincipalKind\" = 'client'");

                            t.HasCheckConstraint("CK_execution_grants_fence", "\"WriterFencingToken\" >= 0");

                            t.HasCheckConstraint("CK_execution_grants_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");

                            t.HasCheckConstraint("CK_execution_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_execution_grants_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");

                            t.HasCheckConstraint("CK_execution_grants_payload", "length(\"AllowedOperationsJson\") > 2 AND length(\"AllowedRootsJson\") >= 2 AND length(\"ProviderLeaseIdsJson\") >= 2");

                            t.HasCheckConstraint("CK_execution_grants_versions", "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"ClientCredentialVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionNativeAtStartCleanupReceipt", b =>
                {
                    b.Property<string>("EvidenceDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("AcknowledgedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("AdmissionLeaseId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("AdmissionReleasedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("AdmissionReservationDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClaimId")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<long>("CommandFinishedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("CommandState")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<long>("CommandUpdatedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<long?>("ConsumedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<long>("CreatedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ExecutionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("ExpiresAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<long>("IssuedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<int>("MachineAccountSecurityVersion")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MachineCredentialVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("MachinePrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ObservedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("OwnerGeneration")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("PinDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("PinJson")
                        .IsRequired()
                        .HasMaxLength(32768)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProofKind")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("RequestDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("RequestNonce")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("EvidenceDigest");

                    b.HasIndex("RequestNonce")
                        .IsUnique()
                        .HasDatabaseName("UX_execution_native_start_cleanup_receipts_RequestNonce");

                    b.HasIndex("AccountId", "ExecutionId", "ClaimId")
                        .HasDatabaseName("IX_execution_native_start_cleanup_receipts_ExecutionClaim");

                    b.ToTable("execution_native_at_start_cleanup_receipts", null, t =>
                        {
                            t.HasCheckConstraint("CK_execution_native_start_cleanup_receipt_fields", "\"EvidenceDigest\" IS NOT NULL AND length(\"EvidenceDigest\") = 71 AND substr(\"EvidenceDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"EvidenceDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND \"PinDigest\" IS NOT NULL AND length(\"PinDigest\") = 71 AND substr(\"PinDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"PinDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND length(\"PinJson\") BETWEEN 1 AND 32768 AND length(\"AccountId\") BETWEEN 1 AND 200 AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"TargetId\") BETWEEN 1 AND 200 AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND length(\"ClaimId\") BETWEEN 1 AND 512 AND length(\"AdmissionLeaseId\") BETWEEN 1 AND 200 AND \"AdmissionReservationDigest\" IS NOT NULL AND length(\"AdmissionReservationDigest\") = 71 AND substr(\"AdmissionReservationDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"AdmissionReservationDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND length(\"MachinePrincipalId\") BETWEEN 1 AND 200 AND \"MachineCredentialVersion\" > 0 AND \"MachineAccountSecurityVersion\" > 0 AND \"CommandState\" IN ('succeeded','failed','timed_out','cancelled','transport_lost') AND \"CommandFinishedAtUnixMilliseconds\" > 0 AND \"CommandUpdatedAtUnixMilliseconds\" >= \"CommandFinishedAtUnixMilliseconds\" AND \"RequestNonce\" IS NOT NULL AND length(\"RequestNonce\") = 64 AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(\"RequestNonce\", '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND \"IssuedAtUnixMilliseconds\" > 0 AND \"ExpiresAtUnixMilliseconds\" > \"IssuedAtUnixMilliseconds\" AND \"ExpiresAtUnixMilliseconds\" - \"IssuedAtUnixMilliseconds\" <= 60000 AND \"RequestDigest\" IS NOT NULL AND length(\"RequestDigest\") = 71 AND substr(\"RequestDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"RequestDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND \"CreatedAtUnixMilliseconds\" > 0");

                            t.HasCheckConstraint("CK_execution_native_start_cleanup_receipt_state", "(\"State\" = 'pending' AND \"ProofKind\" IS NULL AND \"ObservedAtUnixMilliseconds\" IS NULL AND \"ConsumedAtUnixMilliseconds\" IS NULL AND \"OwnerGeneration\" IS NULL AND \"AdmissionReleasedAtUnixMilliseconds\" IS NULL AND \"AcknowledgedAtUnixMilliseconds\" IS NULL) OR (\"State\" = 'proven' AND \"ProofKind\" IS NOT NULL AND \"ProofKind\" = 'retained_kernel_scope_empty.v1' AND \"ObservedAtUnixMilliseconds\" IS NOT NULL AND \"ObservedAtUnixMilliseconds\" > 0 AND \"ConsumedAtUnixMilliseconds\" IS NOT NULL AND \"ConsumedAtUnixMilliseconds\" >= \"IssuedAtUnixMilliseconds\" AND \"ConsumedAtUnixMilliseconds\" < \"ExpiresAtUnixMilliseconds\" AND \"OwnerGeneration\" IS NOT NULL AND length(\"OwnerGeneration\") BETWEEN 1 AND 512 AND (\"AdmissionReleasedAtUnixMilliseconds\" IS NULL OR \"AdmissionReleasedAtUnixMilliseconds\" >= \"ConsumedAtUnixMilliseconds\") AND (\"AcknowledgedAtUnixMilliseconds\" IS NULL OR (\"AdmissionReleasedAtUnixMilliseconds\" IS NOT NULL AND \"AcknowledgedAtUnixMilliseconds\" >= \"AdmissionReleasedAtUnixMilliseconds\")))");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionNativeLiveScopeChallenge", b =>
                {
                    b.Property<string>("Nonce")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("AccountSecurityVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AdmissionClaimId")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("AdmissionLeaseId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AdmissionReservationDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("AttemptId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("AttemptNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CanonicalWorkPlanDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClaimId")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<long>("ClaimLeaseExpiresAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<long?>("ConsumedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<long>("CreatedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ExecutionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("ExpiresAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("GrantGeneration")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("GrantId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("InvocationDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<long>("IssuedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<int?>("KernelScopeProcessCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MachineBindingGeneration")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<int>("MachineCredentialVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("MachinePrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NativeOperationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NodeId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ObservedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<long>("ObservedRunLeaseExpiresAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ObservedRunOwner")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("ObservedRunRevision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OperationKey")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("OwnerGeneration")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("PayloadHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("PinDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("PinJson")
                        .IsRequired()
                        .HasMaxLength(32768)
                        .HasColumnType("TEXT");

                    b.Property<int>("PlanVersion")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PolicyVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProofKind")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProposedControllerOwner")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Purpose")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("RequestDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkIdentityDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<long>("WriterFencingToken")
                        .HasColumnType("BIGINT");

                    b.HasKey("Nonce");

                    b.HasIndex("AccountId")
                        .HasDatabaseName("IX_execution_native_live_scope_challenges_Account");

                    b.HasIndex("State", "ExpiresAtUnixMilliseconds")
                        .HasDatabaseName("IX_execution_native_live_scope_challenges_StateExpiry");

                    b.HasIndex("AccountId", "ExecutionId", "ClaimId")
                        .HasDatabaseName("IX_execution_native_live_scope_challenges_ExecutionClaim");

                    b.HasIndex("AccountId", "RunId", "ObservedRunRevision")
                        .HasDatabaseName("IX_execution_native_live_scope_challenges_RunRevision");

                    b.ToTable("execution_native_live_scope_challenges", null, t =>
                        {
                            t.HasCheckConstraint("CK_execution_native_live_scope_challenge_fields", "\"Nonce\" IS NOT NULL AND length(\"Nonce\") = 64 AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(\"Nonce\", '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND length(\"Purpose\") BETWEEN 1 AND 64 AND \"RequestDigest\" IS NOT NULL AND length(\"RequestDigest\") = 71 AND substr(\"RequestDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"RequestDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND length(\"AccountId\") BETWEEN 1 AND 200 AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"TargetId\") BETWEEN 1 AND 200 AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND length(\"RunId\") BETWEEN 1 AND 200 AND length(\"NodeId\") BETWEEN 1 AND 200 AND \"AttemptNumber\" >= 1 AND length(\"AttemptId\") BETWEEN 1 AND 200 AND length(\"OperationKey\") BETWEEN 1 AND 500 AND length(\"ObservedRunOwner\") BETWEEN 1 AND 200 AND \"ObservedRunLeaseExpiresAtUnixMilliseconds\" > 0 AND \"ObservedRunRevision\" >= 1 AND \"ClaimLeaseExpiresAtUnixMilliseconds\" > \"IssuedAtUnixMilliseconds\" AND length(\"ClaimId\") BETWEEN 1 AND 512 AND length(\"AdmissionLeaseId\") BETWEEN 1 AND 200 AND length(\"AdmissionClaimId\") BETWEEN 1 AND 512 AND \"AdmissionReservationDigest\" IS NOT NULL AND length(\"AdmissionReservationDigest\") = 71 AND substr(\"AdmissionReservationDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"AdmissionReservationDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND length(\"MachinePrincipalId\") BETWEEN 1 AND 200 AND \"MachineCredentialVersion\" > 0 AND \"AccountSecurityVersion\" > 0 AND \"PolicyVersion\" > 0 AND length(\"MachineBindingGeneration\") BETWEEN 1 AND 512 AND length(\"GrantId\") BETWEEN 1 AND 200 AND \"GrantGeneration\" IS NOT NULL AND length(\"GrantGeneration\") = 71 AND substr(\"GrantGeneration\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"GrantGeneration\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND \"WriterFencingToken\" >= 1 AND \"WorkIdentityDigest\" IS NOT NULL AND length(\"WorkIdentityDigest\") = 71 AND substr(\"WorkIdentityDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"WorkIdentityDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND \"PayloadHash\" IS NOT NULL AND length(\"PayloadHash\") = 64 AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(\"PayloadHash\", '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND \"CanonicalWorkPlanDigest\" IS NOT NULL AND length(\"CanonicalWorkPlanDigest\") = 71 AND substr(\"CanonicalWorkPlanDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"CanonicalWorkPlanDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND \"InvocationDigest\" IS NOT NULL AND length(\"InvocationDigest\") = 71 AND substr(\"InvocationDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"InvocationDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND \"PlanVersion\" = 4 AND \"NativeOperationId\" = \"ExecutionId\" AND length(\"PinJson\") BETWEEN 1 AND 32768 AND \"PinDigest\" IS NOT NULL AND length(\"PinDigest\") = 71 AND substr(\"PinDigest\", 1, 7) = 'sha256:' AND length(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(substr(\"PinDigest\", 8), '0', ''), '1', ''), '2', ''), '3', ''), '4', ''), '5', ''), '6', ''), '7', ''), '8', ''), '9', ''), 'a', ''), 'b', ''), 'c', ''), 'd', ''), 'e', ''), 'f', '')) = 0 AND \"IssuedAtUnixMilliseconds\" > 0 AND \"ExpiresAtUnixMilliseconds\" > \"IssuedAtUnixMilliseconds\" AND \"ExpiresAtUnixMilliseconds\" - \"IssuedAtUnixMilliseconds\" <= 15000 AND length(\"State\") BETWEEN 1 AND 16 AND \"CreatedAtUnixMilliseconds\" > 0");

                            t.HasCheckConstraint("CK_execution_native_live_scope_challenge_scope", "\"Purpose\" IN ('controller_adoption.v1', 'retained_maintenance.v1') AND ((\"Purpose\" = 'controller_adoption.v1' AND \"ProposedControllerOwner\" IS NOT NULL AND length(\"ProposedControllerOwner\") BETWEEN 1 AND 200) OR (\"Purpose\" = 'retained_maintenance.v1' AND \"ProposedControllerOwner\" IS NULL))");

                            t.HasCheckConstraint("CK_execution_native_live_scope_challenge_state", "(\"State\" = 'pending' AND \"ProofKind\" IS NULL AND \"ObservedAtUnixMilliseconds\" IS NULL AND \"KernelScopeProcessCount\" IS NULL AND \"OwnerGeneration\" IS NULL AND \"ConsumedAtUnixMilliseconds\" IS NULL) OR (\"State\" = 'consumed' AND \"ProofKind\" IS NOT NULL AND \"ProofKind\" = 'live_kernel_scope.v1' AND \"ObservedAtUnixMilliseconds\" IS NOT NULL AND \"ObservedAtUnixMilliseconds\" > 0 AND \"KernelScopeProcessCount\" IS NOT NULL AND \"KernelScopeProcessCount\" > 0 AND \"OwnerGeneration\" IS NOT NULL AND length(\"OwnerGeneration\") BETWEEN 1 AND 512 AND \"ConsumedAtUnixMilliseconds\" IS NOT NULL AND \"ConsumedAtUnixMilliseconds\" >= \"IssuedAtUnixMilliseconds\" AND \"ConsumedAtUnixMilliseconds\" < \"ExpiresAtUnixMilliseconds\")");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionNativeProcessTerminationReceipt", b =>
                {
                    b.Property<string>("EvidenceDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("AcknowledgedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("AdmissionLeaseId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AdmissionReservationDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("AttemptId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CanonicalWorkPlanDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClaimId")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ConsumedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<long>("CreatedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("CurrentGrantGeneration")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("ExpiresAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Fence")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<long>("FinishedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("GrantId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("InvocationDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<long>("IssuedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("MachineBindingGeneration")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ObservedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("OperationId")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("OwnerGeneration")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("PayloadHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProofKind")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("RequestDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("RequestNonce")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TerminalState")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.HasKey("EvidenceDigest");

                    b.HasIndex("RequestNonce")
                        .IsUnique()
                        .HasDatabaseName("UX_execution_native_termination_receipts_RequestNonce");

                    b.HasIndex("AccountId", "ExecutionId", "ClaimId")
                        .HasDatabaseName("IX_execution_native_termination_receipts_ExecutionClaim");

                    b.ToTable("execution_native_process_termination_receipts", null, t =>
                        {
                            t.HasCheckConstraint("CK_execution_native_termination_receipt_fields", "length(\"EvidenceDigest\") = 71 AND length(\"RequestNonce\") = 64 AND length(\"RequestDigest\") = 71 AND length(\"AccountId\") BETWEEN 1 AND 200 AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"TargetId\") BETWEEN 1 AND 200 AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND length(\"RunId\") BETWEEN 1 AND 200 AND length(\"AttemptId\") BETWEEN 1 AND 200 AND length(\"OperationId\") BETWEEN 1 AND 512 AND length(\"Fence\") BETWEEN 1 AND 512 AND length(\"ClaimId\") BETWEEN 1 AND 512 AND length(\"AdmissionLeaseId\") BETWEEN 1 AND 200 AND length(\"AdmissionReservationDigest\") = 71 AND length(\"GrantId\") BETWEEN 1 AND 200 AND length(\"PayloadHash\") = 64 AND length(\"CanonicalWorkPlanDigest\") = 71 AND length(\"InvocationDigest\") = 71 AND length(\"CurrentGrantGeneration\") = 71 AND length(\"MachineBindingGeneration\") BETWEEN 1 AND 512 AND \"TerminalState\" IN ('succeeded','failed','timed_out','cancelled') AND \"FinishedAtUnixMilliseconds\" > 0 AND \"IssuedAtUnixMilliseconds\" > 0 AND \"ExpiresAtUnixMilliseconds\" > \"IssuedAtUnixMilliseconds\" AND \"ExpiresAtUnixMilliseconds\" - \"IssuedAtUnixMilliseconds\" <= 60000 AND \"CreatedAtUnixMilliseconds\" > 0");

                            t.HasCheckConstraint("CK_execution_native_termination_receipt_state", "(\"State\" = 'pending' AND \"ProofKind\" IS NULL AND \"ObservedAtUnixMilliseconds\" IS NULL AND \"ConsumedAtUnixMilliseconds\" IS NULL AND \"OwnerGeneration\" IS NULL AND \"AcknowledgedAtUnixMilliseconds\" IS NULL) OR (\"State\" = 'proven' AND \"ProofKind\" IS NOT NULL AND \"ProofKind\" = 'retained_kernel_scope_empty.v1' AND \"ObservedAtUnixMilliseconds\" IS NOT NULL AND \"ObservedAtUnixMilliseconds\" > 0 AND \"ConsumedAtUnixMilliseconds\" IS NOT NULL AND \"ConsumedAtUnixMilliseconds\" >= \"IssuedAtUnixMilliseconds\" AND \"ConsumedAtUnixMilliseconds\" < \"ExpiresAtUnixMilliseconds\" AND \"OwnerGeneration\" IS NOT NULL AND length(\"OwnerGeneration\") BETWEEN 1 AND 512 AND (\"AcknowledgedAtUnixMilliseconds\" IS NULL OR \"AcknowledgedAtUnixMilliseconds\" >= \"CreatedAtUnixMilliseconds\"))");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionResourceOccupancy", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("AcquiredAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("CapacityMode")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<long?>("CreatedAt")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("Fence")
                        .IsConcurrencyToken()
                        .HasColumnType("BIGINT");

                    b.Property<string>("HolderAccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("HolderAttemptId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("HolderLeaseId")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("HolderTargetId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("HolderWorkId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ReleasedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ResourceIdentityDigest")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourceKey")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourceKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourceReferenceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourceReferenceName")
                        .HasColumnType("TEXT");

                    b.Property<int>("UnitIndex")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("HolderLeaseId")
                        .HasDatabaseName("IX_execution_resource_occupancies_HolderLease");

                    b.HasIndex("ResourceKey", "UnitIndex")
                        .IsUnique()
                        .HasDatabaseName("UX_execution_resource_occupancies_Resource_Unit");

                    b.HasIndex("ResourceReferenceId", "UnitIndex")
                        .HasDatabaseName("IX_execution_resource_occupancies_Reference_Unit");

                    b.ToTable("execution_resource_occupancies", null, t =>
                        {
                            t.HasCheckConstraint("CK_execution_resource_occupancies_holder", "(\"HolderLeaseId\" IS NULL AND \"HolderAccountId\" IS NULL AND \"HolderWorkId\" IS NULL AND \"HolderAttemptId\" IS NULL AND \"HolderTargetId\" IS NULL AND \"AcquiredAt\" IS NULL AND \"ExpiresAt\" IS NULL) OR (\"HolderLeaseId\" IS NOT NULL AND \"HolderAccountId\" IS NOT NULL AND \"HolderWorkId\" IS NOT NULL AND \"HolderAttemptId\" IS NOT NULL AND \"HolderTargetId\" IS NOT NULL AND \"AcquiredAt\" IS NOT NULL AND \"ExpiresAt\" IS NOT NULL AND \"ExpiresAt\" > \"AcquiredAt\")");

                            t.HasCheckConstraint("CK_execution_resource_occupancies_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"ResourceKey\") BETWEEN 1 AND 400 AND length(\"ResourceKind\") BETWEEN 1 AND 32 AND \"UnitIndex\" >= 0 AND \"Fence\" >= 0");

                            t.HasCheckConstraint("CK_execution_resource_occupancies_kind", "(\"ResourceKind\" = 'worker-slot' AND \"ResourceReferenceId\" IS NULL AND \"CapacityMode\" = 'counting') OR (\"ResourceKind\" = 'suite-resource' AND \"ResourceReferenceId\" IS NOT NULL AND \"CapacityMode\" IN ('exclusive', 'counting'))");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionResultReference", b =>
                {
                    b.Property<string>("ReferenceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsumerAttemptId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsumerGrantGeneration")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsumerGrantId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsumerInvocationDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsumerNodeId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsumerOperationKey")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsumerRunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsumerWorkIdentityDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<long>("ConsumerWriterFencingToken")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAtUnixMilliseconds")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OperationKey")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ProducerAttemptId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProducerExecutionId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ProducerIntentId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProducerManifestDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("PublishedPermissionsDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("PublishedVersionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReferenceIntentId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReferenceKind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResultId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("RevokedAtUnixMilliseconds")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RevokedByGrantGeneration")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedByGrantId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedByIntentId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedByOperationKey")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.HasKey("ReferenceId");

                    b.HasIndex("AccountId", "ResultId", "RevokedAtUnixMilliseconds");

                    b.HasIndex("AccountId", "ConsumerRunId", "ConsumerNodeId", "ConsumerAttemptId");

                    b.HasIndex("AccountId", "ResultId", "ConsumerRunId", "ConsumerNodeId", "ConsumerAttemptId", "ReferenceKind")
                        .IsUnique()
                        .HasFilter("\"RevokedAtUnixMilliseconds\" IS NULL AND \"ReferenceIntentId\" IS NULL");

                    b.HasIndex("AccountId", "ResultId", "ConsumerRunId", "ConsumerNodeId", "ConsumerAttemptId", "ReferenceKind", "ReferenceIntentId")
                        .IsUnique()
                        .HasFilter("\"RevokedAtUnixMilliseconds\" IS NULL AND \"ReferenceIntentId\" IS NOT NULL");

                    b.ToTable("execution_result_references", null, t =>
                        {
                            t.HasCheckConstraint("CK_execution_reference_digests", "length(\"ProducerManifestDigest\") = 71 AND length(\"ConsumerWorkIdentityDigest\") = 71 AND length(\"ConsumerInvocationDigest\") = 71");

                            t.HasCheckConstraint("CK_execution_reference_kind", "\"ReferenceKind\" IN ('dependency','pin')");

                            t.HasCheckConstraint("CK_execution_reference_lifecycle", "\"ConsumerWriterFencingToken\" >= 1 AND \"CreatedAtUnixMilliseconds\" > 0 AND ((\"RevokedAtUnixMilliseconds\" IS NULL AND \"RevokedByOperationKey\" IS NULL) OR (\"RevokedAtUnixMilliseconds\" IS NOT NULL AND \"RevokedAtUnixMilliseconds\" >= \"CreatedAtUnixMilliseconds\" AND \"RevokedByOperationKey\" IS NOT NULL AND length(\"RevokedByOperationKey\") BETWEEN 1 AND 500))");

                            t.HasCheckConstraint("CK_execution_reference_provenance", "(\"ReferenceIntentId\" IS NULL AND \"ProducerIntentId\" IS NULL AND \"PublishedVersionId\" IS NULL AND \"PublishedPermissionsDigest\" IS NULL AND \"ConsumerGrantGeneration\" IS NULL) OR (\"ReferenceIntentId\" IS NOT NULL AND length(\"ReferenceIntentId\") BETWEEN 1 AND 200 AND \"ProducerIntentId\" IS NOT NULL AND length(\"ProducerIntentId\") BETWEEN 1 AND 200 AND \"PublishedVersionId\" IS NOT NULL AND length(\"PublishedVersionId\") BETWEEN 1 AND 200 AND \"PublishedPermissionsDigest\" IS NOT NULL AND length(\"PublishedPermissionsDigest\") = 71 AND substr(\"PublishedPermissionsDigest\", 1, 7) = 'sha256:' AND substr(\"PublishedPermissionsDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"ConsumerGrantGeneration\" IS NOT NULL AND length(\"ConsumerGrantGeneration\") = 71 AND substr(\"ConsumerGrantGeneration\", 1, 7) = 'sha256:' AND substr(\"ConsumerGrantGeneration\", 8, 64) NOT GLOB '*[^0-9a-f]*')");

                            t.HasCheckConstraint("CK_execution_reference_revoke_audit", "(\"RevokedByGrantId\" IS NULL AND \"RevokedByGrantGeneration\" IS NULL AND \"RevokedByIntentId\" IS NULL AND (\"ReferenceIntentId\" IS NULL OR \"RevokedAtUnixMilliseconds\" IS NULL)) OR (\"RevokedByGrantId\" IS NOT NULL AND length(\"RevokedByGrantId\") BETWEEN 1 AND 200 AND \"RevokedByGrantGeneration\" IS NOT NULL AND length(\"RevokedByGrantGeneration\") = 71 AND substr(\"RevokedByGrantGeneration\", 1, 7) = 'sha256:' AND substr(\"RevokedByGrantGeneration\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"RevokedByIntentId\" IS NOT NULL AND length(\"RevokedByIntentId\") BETWEEN 1 AND 200 AND \"ReferenceIntentId\" IS NOT NULL AND length(\"ReferenceIntentId\") BETWEEN 1 AND 200 AND \"ProducerIntentId\" IS NOT NULL AND length(\"ProducerIntentId\") BETWEEN 1 AND 200 AND \"PublishedVersionId\" IS NOT NULL AND length(\"PublishedVersionId\") BETWEEN 1 AND 200 AND \"PublishedPermissionsDigest\" IS NOT NULL AND length(\"PublishedPermissionsDigest\") = 71 AND substr(\"PublishedPermissionsDigest\", 1, 7) = 'sha256:' AND substr(\"PublishedPermissionsDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"ConsumerGrantGeneration\" IS NOT NULL AND length(\"ConsumerGrantGeneration\") = 71 AND substr(\"ConsumerGrantGeneration\", 1, 7) = 'sha256:' AND substr(\"ConsumerGrantGeneration\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"RevokedAtUnixMilliseconds\" IS NOT NULL AND \"RevokedAtUnixMilliseconds\" >= \"CreatedAtUnixMilliseconds\" AND \"RevokedByOperationKey\" IS NOT NULL AND length(\"RevokedByOperationKey\") BETWEEN 1 AND 500)");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionSourceClosure", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RepositoryId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CommitSha")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long>("CredentialRevision")
                        .HasMaxLength(200)
                        .HasColumnType("INTEGER");

                    b.Property<string>("LfsObjectsJson")
                        .IsRequired()
                        .HasMaxLength(262144)
                        .HasColumnType("TEXT");

                    b.Property<string>("LfsPolicy")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long>("MaterializerContractVersion")
                        .HasMaxLength(64)
                        .HasColumnType("INTEGER");

                    b.Property<string>("RepositoryUrl")
                        .IsRequired()
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceClosureDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("SubmodulePolicy")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("SubmodulesJson")
                        .IsRequired()
                        .HasMaxLength(262144)
                        .HasColumnType("TEXT");

                    b.Property<string>("TreeSha")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long>("VerifiedAt")
                        .HasColumnType("INTEGER");

                    b.HasKey("AccountId", "ProjectId", "RepositoryId", "CommitSha");

                    b.ToTable("execution_source_closures", null, t =>
                        {
                            t.HasCheckConstraint("CK_execution_source_closure_digests", "length(\"CommitSha\") = 40 AND length(\"TreeSha\") = 40 AND length(\"SourceClosureDigest\") = 71 AND \"VerifiedAt\" > 0");

                            t.HasCheckConstraint("CK_execution_source_closure_policy", "\"SubmodulePolicy\" IN ('deny','pinned') AND \"LfsPolicy\" IN ('deny','required')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionSourceRepository", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CanonicalRepositoryUrl")
                        .IsRequired()
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClosureDigest")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAtUnixMilliseconds")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CredentialHandle")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CredentialMode")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("CredentialRevision")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("DigestAlgorithm")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionSourceId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionSourceKind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LastOperationKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("LedgerDigest")
                        .HasColumnType("TEXT");

                    b.Property<string>("LedgerState")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RepositoriesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("RepositoryCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RepositoryId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("execution_source_repositories", null, t =>
                        {
                            t.HasCheckConstraint("CK_execution_source_repository_credentials", "(\"CredentialMode\" = 'anonymous' AND \"CredentialHandle\" IS NULL AND \"CredentialRevision\" IS NULL) OR (\"CredentialMode\" = 'brokered' AND \"CredentialHandle\" IS NOT NULL AND length(\"CredentialHandle\") BETWEEN 1 AND 200 AND \"CredentialRevision\" IS NOT NULL AND length(\"CredentialRevision\") BETWEEN 1 AND 200)");

                            t.HasCheckConstraint("CK_execution_source_repository_state", "\"State\" IN ('active','revoked') AND \"CreatedAt\" > 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExtensionAccountGrant", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Capability")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("ComponentId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContributionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<int>("Enabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("EventType")
                        .HasMaxLength(160)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ExportComponentId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ExportIdentity")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long?>("GrantedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("GrantedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageDigest")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PublisherKinds")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("PublisherPackageId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevocationReason")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("RevokedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("RevokedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("RowVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SchemaVersions")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("ScopeJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<int>("Temporary")
                        .HasColumnType("INTEGER");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("PackageId", "PackageDigest", "Enabled", "ExpiresAt")
                        .HasDatabaseName("IX_extension_account_grants_Package_Enabled_ExpiresAt");

                    b.HasIndex("AccountId", "PackageId", "PackageDigest", "Capability", "ContributionId")
                        .IsUnique()
                        .HasDatabaseName("IX_extension_account_grants_Account_Package_Capability_NoEvent")
                        .HasFilter("\"EventType\" IS NULL");

                    b.HasIndex("AccountId", "PackageId", "PackageDigest", "Capability", "ContributionId", "EventType", "ApplicationId")
                        .IsUnique()
                        .HasDatabaseName("IX_extension_account_grants_Account_Package_Capability_App")
                        .HasFilter("\"EventType\" IS NOT NULL");

                    b.ToTable("extension_account_grants", null, t =>
                        {
                            t.HasCheckConstraint("CK_extension_account_grants_audit", "(\"RevokedAt\" IS NULL OR (\"Enabled\" = 0 AND \"RevokedAt\" >= \"CreatedAt\")) AND (\"GrantedAt\" IS NULL OR \"GrantedAt\" >= 0) AND (\"GrantedBy\" IS NULL OR length(\"GrantedBy\") BETWEEN 1 AND 200) AND (\"RevokedBy\" IS NULL OR length(\"RevokedBy\") BETWEEN 1 AND 200) AND (\"RevocationReason\" IS NULL OR length(\"RevocationReason\") BETWEEN 1 AND 200)");

                            t.HasCheckConstraint("CK_extension_account_grants_event", "(\"EventType\" IS NULL AND \"ApplicationId\" IS NULL AND \"ComponentId\" IS NULL AND \"ExportIdentity\" IS NULL AND \"SchemaVersions\" IS NULL AND \"PublisherPackageId\" IS NULL AND \"PublisherKinds\" IS NULL) OR (\"EventType\" IS NOT NULL AND \"ApplicationId\" IS NOT NULL AND \"ComponentId\" IS NOT NULL AND \"ExportIdentity\" IS NOT NULL AND \"SchemaVersions\" IS NOT NULL AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"EventType\") BETWEEN 1 AND 160 AND length(\"ComponentId\") BETWEEN 1 AND 200 AND length(\"ExportIdentity\") BETWEEN 1 AND 80 AND length(\"SchemaVersions\") BETWEEN 3 AND 400)");

                            t.HasCheckConstraint("CK_extension_account_grants_flags", "\"Enabled\" IN (0, 1) AND \"Temporary\" IN (0, 1) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"ExpiresAt\" IS NULL OR \"ExpiresAt\" >= \"CreatedAt\")");

                            t.HasCheckConstraint("CK_extension_account_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'ceg_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") BETWEEN 8 AND 200 AND length(\"Capability\") BETWEEN 1 AND 80 AND length(\"ContributionId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_extension_account_grants_scope", "\"ScopeJson\" IS NULL OR (length(\"ScopeJson\") BETWEEN 2 AND 4000 AND json_valid(\"ScopeJson\") AND substr(ltrim(\"ScopeJson\"), 1, 1) = '{')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExtensionEventConsumer", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("AttemptCount")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("BackoffUntil")
                        .HasColumnType("BIGINT");

                    b.Property<int>("CausationDepthLimit")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ComponentId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContributionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("Cursor")
                        .HasColumnType("BIGINT");

                    b.Property<int>("DeadLetterCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Enabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(160)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExportIdentity")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("LastErrorCode")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("LastEventId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageDigest")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PublisherKinds")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("PublisherPackageId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("Quarantined")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SchemaVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SchemaVersions")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "Enabled", "BackoffUntil")
                        .HasDatabaseName("IX_extension_event_consumers_AccountId_Enabled_BackoffUntil");

                    b.HasIndex("AccountId", "PackageDigest", "ContributionId", "EventType", "ApplicationId")
                        .IsUnique()
                        .HasDatabaseName("IX_extension_event_consumers_AccountId_Digest_Contribution_Type_App");

                    b.ToTable("extension_event_consumers", null, t =>
                        {
                            t.HasCheckConstraint("CK_extension_event_consumers_cursor", "\"Cursor\" >= 0 AND \"SchemaVersion\" >= 1 AND \"AttemptCount\" >= 0 AND \"DeadLetterCount\" >= 0 AND \"CausationDepthLimit\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_extension_event_consumers_flags", "\"Enabled\" IN (0, 1) AND \"Quarantined\" IN (0, 1)");

                            t.HasCheckConstraint("CK_extension_event_consumers_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'cec_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") BETWEEN 8 AND 200 AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"ComponentId\") BETWEEN 1 AND 200 AND length(\"ExportIdentity\") BETWEEN 1 AND 80 AND length(\"EventType\") BETWEEN 1 AND 160 AND length(\"SchemaVersions\") BETWEEN 3 AND 400");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExtensionEventDeadLetter", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("AttemptCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ConsumerId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContributionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("EventCursor")
                        .HasColumnType("BIGINT");

                    b.Property<string>("EventId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageDigest")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReasonCode")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("Resolution")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ResolvedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "ConsumerId", "CreatedAt")
                        .HasDatabaseName("IX_extension_event_dead_letters_AccountId_ConsumerId_CreatedAt");

                    b.ToTable("extension_event_dead_letters", null, t =>
                        {
                            t.HasCheckConstraint("CK_extension_event_dead_letters_cursor", "\"EventCursor\" >= 0 AND \"AttemptCount\" >= 0 AND \"CreatedAt\" >= 0 AND (\"ResolvedAt\" IS NULL OR \"ResolvedAt\" >= \"CreatedAt\")");

                            t.HasCheckConstraint("CK_extension_event_dead_letters_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'ced_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ConsumerId\") BETWEEN 5 AND 200 AND substr(\"ConsumerId\", 1, 4) = 'cec_' AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") BETWEEN 8 AND 200 AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"ReasonCode\") BETWEEN 1 AND 80");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExtensionServiceCheckpoint", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageDigest")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContributionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CheckpointJson")
                        .HasColumnType("TEXT");

                    b.Property<long>("ConsecutiveFailures")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("Generation")
                        .HasColumnType("BIGINT");

                    b.Property<long?>("InitializedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("IntervalMs")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastErrorCode")
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<long?>("LastStartedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long?>("LastSucceededAt")
                        .HasColumnType("BIGINT");

                    b.Property<long?>("LeaseExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("LeaseId")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long?>("NextRunAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("AccountId", "PackageId", "PackageDigest", "ContributionId");

                    b.HasIndex("AccountId", "NextRunAt", "Status")
                        .HasDatabaseName("IX_extension_service_checkpoints_due");

                    b.ToTable("extension_service_checkpoints", null, t =>
                        {
                            t.HasCheckConstraint("CK_extension_service_checkpoints_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:' AND length(\"ContributionId\") BETWEEN 1 AND 200 AND \"IntervalMs\" BETWEEN 1000 AND 86400000 AND \"Generation\" >= 0 AND \"ConsecutiveFailures\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_extension_service_checkpoints_state", "\"Status\" IN ('pending', 'running', 'healthy', 'degraded', 'failed', 'stopped', 'revoked') AND (\"LeaseId\" IS NULL) = (\"LeaseExpiresAt\" IS NULL) AND (\"CheckpointJson\" IS NULL OR length(\"CheckpointJson\") <= 1048576)");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExtensionServiceOutbox", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ContributionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DataJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("DomainEventCursor")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DomainEventId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageDigest")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Producer")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<bool>("RequiresServiceActivation")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("RetryAt")
                        .HasColumnType("BIGINT");

                    b.Property<int>("SchemaVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<string>("SubjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SubjectKind")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("Status", "RetryAt", "CreatedAt")
                        .HasDatabaseName("IX_extension_service_outbox_pending");

                    b.HasIndex("AccountId", "PackageId", "PackageDigest", "ContributionId", "EventType", "IdempotencyKey")
                        .IsUnique()
                        .HasDatabaseName("IX_extension_service_outbox_idempotency");

                    b.ToTable("extension_service_outbox", null, t =>
                        {
                            t.HasCheckConstraint("CK_extension_service_outbox_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'esob_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:' AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"Producer\") BETWEEN 1 AND 300 AND length(\"EventType\") BETWEEN 1 AND 200 AND \"SchemaVersion\" >= 1 AND length(\"SubjectKind\") BETWEEN 1 AND 80 AND length(\"SubjectId\") BETWEEN 1 AND 200 AND length(\"IdempotencyKey\") BETWEEN 1 AND 200 AND length(\"DataJson\") <= 16000 AND \"Attempts\" >= 0 AND \"RequiresServiceActivation\" IN (0, 1) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_extension_service_outbox_state", "\"Status\" IN ('pending', 'published', 'revoked') AND ((\"Status\" = 'pending' AND \"DomainEventId\" IS NULL AND \"DomainEventCursor\" IS NULL) OR (\"Status\" = 'published' AND \"DomainEventId\" IS NOT NULL AND \"DomainEventCursor\" IS NOT NULL) OR (\"Status\" = 'revoked' AND \"DomainEventId\" IS NULL AND \"DomainEventCursor\" IS NULL))");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellInstalledApplication", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("HostInstanceId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("Lifecycle")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<string>("Origin")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageDigest")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProductVersion")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("HostInstanceId", "ApplicationId")
                        .IsUnique()
                        .HasDatabaseName("IX_installed_applications_Host_Application");

                    b.HasIndex("HostInstanceId", "Lifecycle", "UpdatedAt")
                        .HasDatabaseName("IX_installed_applications_Host_Lifecycle_UpdatedAt");

                    b.ToTable("installed_applications", null, t =>
                        {
                            t.HasCheckConstraint("CK_installed_applications_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'iap_' AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_' AND length(\"ApplicationId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_installed_applications_lifecycle", "\"Lifecycle\" IN ('installed', 'disabled', 'quarantined')");

                            t.HasCheckConstraint("CK_installed_applications_origin", "\"Origin\" IN ('product', 'extension-package')");

                            t.HasCheckConstraint("CK_installed_applications_payload", "(\"Origin\" = 'product' AND \"PackageId\" IS NULL AND \"PackageDigest\" IS NULL AND (\"ProductVersion\" IS NULL OR length(\"ProductVersion\") BETWEEN 1 AND 80)) OR (\"Origin\" = 'extension-package' AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:' AND \"ProductVersion\" IS NULL)");

                            t.HasCheckConstraint("CK_installed_applications_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellIntegrationAccount", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountHandle")
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AuthMethodId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("HealthDetail")
                        .HasColumnType("TEXT");

                    b.Property<string>("HealthStatus")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Label")
                        .HasColumnType("TEXT");

                    b.Property<long?>("LastUsedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("MachineId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ModelsJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Provider")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<string>("ScopesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("ScopesProviderObserved")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("SiteOrOrg")
                        .HasColumnType("TEXT");

                    b.Property<long?>("TokenExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("TokenPayload")
                        .HasColumnType("TEXT");

                    b.Property<string>("Transport")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "MachineId");

                    b.HasIndex("AccountId", "HealthStatus", "UpdatedAt");

                    b.HasIndex("AccountId", "Provider", "UpdatedAt");

                    b.ToTable("integration_accounts", null, t =>
                        {
                            t.HasCheckConstraint("CK_integration_accounts_auth_method", "\"AuthMethodId\" IS NULL OR length(\"AuthMethodId\") BETWEEN 1 AND 64");

                            t.HasCheckConstraint("CK_integration_accounts_health", "\"HealthStatus\" IN ('healthy', 'degraded', 'error', 'unknown')");

                            t.HasCheckConstraint("CK_integration_accounts_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_integration_accounts_lifecycle", "(\"TokenExpiresAt\" IS NULL OR \"TokenExpiresAt\" >= 0) AND (\"LastUsedAt\" IS NULL OR \"LastUsedAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")");

                            t.HasCheckConstraint("CK_integration_accounts_provider", "length(\"Provider\") BETWEEN 1 AND 120");

                            t.HasCheckConstraint("CK_integration_accounts_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_integration_accounts_transport", "\"Transport\" IS NULL OR length(\"Transport\") BETWEEN 1 AND 80");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellIntegrationAutoModel", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("IntegrationAccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Model")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.HasKey("AccountId", "IntegrationAccountId");

                    b.ToTable("integration_auto_models", null, t =>
                        {
                            t.HasCheckConstraint("CK_integration_auto_models_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"IntegrationAccountId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_integration_auto_models_model", "length(\"Model\") BETWEEN 1 AND 300");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellIntegrationPreference", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("IntegrationAccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.HasKey("AccountId", "IntegrationAccountId");

                    b.HasIndex("AccountId", "Position")
                        .IsUnique();

                    b.ToTable("integration_preferences", null, t =>
                        {
                            t.HasCheckConstraint("CK_integration_preferences_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"IntegrationAccountId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_integration_preferences_position", "\"Position\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellLaunchWitness", b =>
                {
                    b.Property<string>("EventId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Cwd")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("EnvironmentId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("MachineId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RequestedMachineId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Stage")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkItemContextId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("EventId");

                    b.HasIndex("AccountId", "CreatedAt");

                    b.HasIndex("AccountId", "ProjectId");

                    b.HasIndex("AccountId", "SessionId")
                        .IsUnique();

                    b.HasIndex("AccountId", "MachineId", "CreatedAt");

                    b.HasIndex("AccountId", "RequestedMachineId", "CreatedAt");

                    b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

                    b.ToTable("launch_witnesses", null, t =>
                        {
                            t.HasCheckConstraint("CK_launch_witnesses_identity", "length(\"EventId\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_launch_witnesses_timestamp", "\"CreatedAt\" >= 0");

                            t.HasCheckConstraint("CK_launch_witnesses_workspace_project", "\"WorkspaceId\" IS NULL OR \"ProjectId\" IS NOT NULL");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMachineMembership", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CapabilitiesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DaemonVersion")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("HostInstanceId")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("Label")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Platform")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalKind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int?>("Priority")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProjectRoot")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "HostInstanceId");

                    b.HasIndex("AccountId", "Platform");

                    b.HasIndex("AccountId", "Priority");

                    b.HasIndex("AccountId", "PrincipalId", "PrincipalKind")
                        .IsUnique();

                    b.ToTable("machine_memberships", null, t =>
                        {
                            t.HasCheckConstraint("CK_machine_memberships_capabilities", "length(\"CapabilitiesJson\") > 0");

                            t.HasCheckConstraint("CK_machine_memberships_host_instance", "\"HostInstanceId\" IS NULL OR (length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_')");

                            t.HasCheckConstraint("CK_machine_memberships_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_machine_memberships_kind", "\"PrincipalKind\" = 'machine'");

                            t.HasCheckConstraint("CK_machine_memberships_priority", "\"Priority\" IS NULL OR \"Priority\" >= 0");

                            t.HasCheckConstraint("CK_machine_memberships_root", "length(\"ProjectRoot\") > 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMachinePairing", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApprovingDeviceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClaimSecretHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsumedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EncryptedContentKey")
                        .HasMaxLength(5500)
                        .HasColumnType("TEXT");

                    b.Property<string>("EnrolledMachineId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("HostInstanceId")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("KeyExchangePublicKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Label")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Platform")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectRoot")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("SigningPublicKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ClaimSecretHash")
                        .IsUnique();

                    b.HasIndex("KeyExchangePublicKey")
                        .IsUnique();

                    b.HasIndex("SigningPublicKey")
                        .IsUnique();

                    b.HasIndex("AccountId", "ApprovingDeviceId");

                    b.HasIndex("AccountId", "EnrolledMachineId")
                        .IsUnique()
                        .HasFilter("\"EnrolledMachineId\" IS NOT NULL");

                    b.HasIndex("State", "ExpiresAt");

                    b.HasIndex("AccountId", "State", "ExpiresAt");

                    b.ToTable("machine_pairings", null, t =>
                        {
                            t.HasCheckConstraint("CK_machine_pairings_consumed", "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_machine_pairings_content_key", "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");

                            t.HasCheckConstraint("CK_machine_pairings_expiry", "\"ExpiresAt\" > \"CreatedAt\"");

                            t.HasCheckConstraint("CK_machine_pairings_host_instance", "\"HostInstanceId\" IS NULL OR (length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_')");

                            t.HasCheckConstraint("CK_machine_pairings_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'mpair_'");

                            t.HasCheckConstraint("CK_machine_pairings_keys", "length(\"ClaimSecretHash\") = 44 AND length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");

                            t.HasCheckConstraint("CK_machine_pairings_owner", "(\"AccountId\" IS NULL AND \"ApprovingDeviceId\" IS NULL) OR (\"AccountId\" IS NOT NULL AND \"ApprovingDeviceId\" IS NOT NULL)");

                            t.HasCheckConstraint("CK_machine_pairings_payload", "(\"State\" = 'waiting' AND \"AccountId\" IS NULL AND \"ConsumedAt\" IS NULL\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)\nOR (\"State\" = 'claimed' AND \"AccountId\" IS NOT NULL AND \"ConsumedAt\" IS NULL\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)\nOR (\"State\" = 'approved' AND \"AccountId\" IS NOT NULL AND \"ConsumedAt\" IS NOT NULL\n    AND \"EnrolledMachineId\" IS NOT NULL AND \"EncryptedContentKey\" IS NOT NULL)\nOR (\"State\" IN ('cancelled', 'expired') AND \"ConsumedAt\" IS NOT NULL\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)");

                            t.HasCheckConstraint("CK_machine_pairings_project_root", "length(\"ProjectRoot\") BETWEEN 1 AND 2000");

                            t.HasCheckConstraint("CK_machine_pairings_state", "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");

                            t.HasCheckConstraint("CK_machine_pairings_terminal_time", "(\"State\" IN ('approved', 'cancelled') AND \"ConsumedAt\" <= \"ExpiresAt\") OR (\"State\" = 'expired' AND \"ConsumedAt\" >= \"ExpiresAt\") OR \"State\" IN ('waiting', 'claimed')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMemoryWriteReceipt", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("OperationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("AttemptCount")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ClaimLeaseExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ClaimOwner")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("EntityType")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<long?>("NextPollAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Provider")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderEventId")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderMemoryId")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ResolvedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("WorkspaceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("AccountId", "OperationId");

                    b.HasIndex("AccountId", "WorkspaceId")
                        .HasDatabaseName("IX_memory_write_receipts_account_workspace");

                    b.HasIndex("Status", "NextPollAt")
                        .HasDatabaseName("IX_memory_write_receipts_status_next_poll");

                    b.ToTable("memory_write_receipts", null, t =>
                        {
                            t.HasCheckConstraint("CK_memory_write_receipts_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"OperationId\") BETWEEN 1 AND 200 AND (\"WorkspaceId\" IS NULL OR length(\"WorkspaceId\") BETWEEN 1 AND 200) AND length(\"Provider\") BETWEEN 1 AND 40 AND length(\"EntityType\") BETWEEN 1 AND 80");

                            t.HasCheckConstraint("CK_memory_write_receipts_payload", "(\"ProviderEventId\" IS NULL OR length(\"ProviderEventId\") BETWEEN 1 AND 500) AND (\"ProviderMemoryId\" IS NULL OR length(\"ProviderMemoryId\") BETWEEN 1 AND 500) AND \"AttemptCount\" >= 0 AND (\"ClaimOwner\" IS NULL OR length(\"ClaimOwner\") BETWEEN 1 AND 300) AND (\"LastError\" IS NULL OR length(\"LastError\") BETWEEN 1 AND 2000) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"ResolvedAt\" IS NULL OR \"ResolvedAt\" >= \"CreatedAt\")");

                            t.HasCheckConstraint("CK_memory_write_receipts_status", "\"Status\" IN ('pending', 'indexed', 'failed', 'outcome_unknown')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellNativeDependencyActivePointer", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ActiveGenerationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("PendingGenerationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Phase")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<int>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "ActiveGenerationId");

                    b.HasIndex("AccountId", "PendingGenerationId");

                    b.ToTable("native_dependency_active_pointers", null, t =>
                        {
                            t.HasCheckConstraint("CK_native_dependency_active_pointers_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'ndptr_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND (\"ActiveGenerationId\" IS NULL OR (length(\"ActiveGenerationId\") BETWEEN 7 AND 200 AND substr(\"ActiveGenerationId\", 1, 6) = 'ndgen_')) AND (\"PendingGenerationId\" IS NULL OR (length(\"PendingGenerationId\") BETWEEN 7 AND 200 AND substr(\"PendingGenerationId\", 1, 6) = 'ndgen_'))");

                            t.HasCheckConstraint("CK_native_dependency_active_pointers_phase", "\"Phase\" IN ('none', 'candidate_pending', 'active', 'rolling_back') AND ((\"Phase\" = 'none' AND \"ActiveGenerationId\" IS NULL AND \"PendingGenerationId\" IS NULL) OR (\"Phase\" = 'candidate_pending' AND \"PendingGenerationId\" IS NOT NULL) OR (\"Phase\" = 'active' AND \"ActiveGenerationId\" IS NOT NULL AND \"PendingGenerationId\" IS NULL) OR (\"Phase\" = 'rolling_back' AND \"ActiveGenerationId\" IS NOT NULL AND \"PendingGenerationId\" IS NOT NULL)) AND \"Revision\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellNativeDependencyConsent", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CapabilityDeltaJson")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<long>("GrantedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("GrantedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("GraphDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<long?>("RevokedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "ApplicationId", "GrantedAt")
                        .HasDatabaseName("IX_native_dependency_consents_Account_App_GrantedAt");

                    b.HasIndex("AccountId", "ApplicationId", "GraphDigest", "RevokedAt")
                        .HasDatabaseName("IX_native_dependency_consents_Account_App_Digest_RevokedAt");

                    b.ToTable("native_dependency_consents", null, t =>
                        {
                            t.HasCheckConstraint("CK_native_dependency_consents_grant", "length(\"CapabilityDeltaJson\") >= 2 AND json_valid(\"CapabilityDeltaJson\") AND length(\"GrantedBy\") BETWEEN 1 AND 200 AND \"GrantedAt\" >= 0 AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"GrantedAt\")");

                            t.HasCheckConstraint("CK_native_dependency_consents_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'ndcon_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"GraphDigest\") = 71 AND substr(\"GraphDigest\", 1, 7) = 'sha256:'");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellNativeDependencyGenerationBinding", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("BindingKind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("BoundAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("GenerationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PreviousGenerationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "GenerationId");

                    b.HasIndex("AccountId", "ApplicationId", "BoundAt")
                        .HasDatabaseName("IX_native_dependency_generation_bindings_Account_App_BoundAt");

                    b.ToTable("native_dependency_generation_bindings", null, t =>
                        {
                            t.HasCheckConstraint("CK_native_dependency_generation_bindings_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'ndbind_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"GenerationId\") BETWEEN 7 AND 200 AND substr(\"GenerationId\", 1, 6) = 'ndgen_' AND (\"PreviousGenerationId\" IS NULL OR (length(\"PreviousGenerationId\") BETWEEN 7 AND 200 AND substr(\"PreviousGenerationId\", 1, 6) = 'ndgen_'))");

                            t.HasCheckConstraint("CK_native_dependency_generation_bindings_kind", "\"BindingKind\" IN ('activate', 'rollback', 'supersede') AND \"BoundAt\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellNativeDependencyGraphGeneration", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("ConsumesImportsEvaluated")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("GraphDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<int>("GraphRevision")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "ApplicationId", "CreatedAt")
                        .HasDatabaseName("IX_native_dependency_graph_generations_Account_App_CreatedAt");

                    b.HasIndex("AccountId", "ApplicationId", "GraphDigest")
                        .IsUnique()
                        .HasDatabaseName("UX_native_dependency_graph_generations_Account_App_Digest");

                    b.ToTable("native_dependency_graph_generations", null, t =>
                        {
                            t.HasCheckConstraint("CK_native_dependency_graph_generations_digest", "length(\"GraphDigest\") = 71 AND substr(\"GraphDigest\", 1, 7) = 'sha256:' AND \"GraphRevision\" >= 1 AND \"CreatedAt\" >= 0");

                            t.HasCheckConstraint("CK_native_dependency_graph_generations_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'ndgen_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellNativeDependencyGraphNode", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ArtifactDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("CapabilitiesJson")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("GenerationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("Required")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Rid")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ServiceAbi")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Version")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "GenerationId", "PackageId", "Rid")
                        .IsUnique()
                        .HasDatabaseName("UX_native_dependency_graph_nodes_Generation_Package_Rid");

                    b.ToTable("native_dependency_graph_nodes", null, t =>
                        {
                            t.HasCheckConstraint("CK_native_dependency_graph_nodes_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'ndnode_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"GenerationId\") BETWEEN 7 AND 200 AND substr(\"GenerationId\", 1, 6) = 'ndgen_' AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"Rid\") BETWEEN 1 AND 32");

                            t.HasCheckConstraint("CK_native_dependency_graph_nodes_shape", "length(\"Version\") BETWEEN 1 AND 100 AND length(\"ArtifactDigest\") = 71 AND substr(\"ArtifactDigest\", 1, 7) = 'sha256:' AND \"Required\" IN (0, 1) AND length(\"ServiceAbi\") BETWEEN 1 AND 200 AND length(\"CapabilitiesJson\") >= 2 AND json_valid(\"CapabilitiesJson\")");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellNativeDependencyServiceBinding", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsumedPackagesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("GenerationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PortName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ProcessRef")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("ServiceName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "GenerationId");

                    b.HasIndex("AccountId", "ApplicationId", "PackageId")
                        .IsUnique()
                        .HasDatabaseName("UX_native_dependency_service_bindings_Account_App_Package");

                    b.ToTable("native_dependency_service_bindings", null, t =>
                        {
                            t.HasCheckConstraint("CK_native_dependency_service_bindings_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'ndsvc_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"GenerationId\") BETWEEN 7 AND 200 AND substr(\"GenerationId\", 1, 6) = 'ndgen_' AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"ProcessRef\") BETWEEN 0 AND 400");

                            t.HasCheckConstraint("CK_native_dependency_service_bindings_status", "\"Status\" IN ('pending', 'active', 'draining', 'stopped') AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProductInstallOperation", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("FromGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<string>("HostInstanceId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("Operation")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReceiptId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<long>("ToGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("HostInstanceId", "ApplicationId", "State")
                        .HasDatabaseName("IX_product_install_operations_Host_App_State");

                    b.ToTable("product_install_operations", null, t =>
                        {
                            t.HasCheckConstraint("CK_product_install_operations_generation", "\"FromGeneration\" >= 0 AND \"ToGeneration\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_product_install_operations_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'pio_' AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_'");

                            t.HasCheckConstraint("CK_product_install_operations_op", "\"Operation\" IN ('install', 'upgrade', 'rollback', 'remove')");

                            t.HasCheckConstraint("CK_product_install_operations_state", "\"State\" IN ('started', 'committed', 'aborted')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProductInstallReceipt", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ArtifactDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<int?>("AttestationCanonicalizationVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AttestationIdentityDigest")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("HostInstanceId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("InstallationGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<string>("InstalledRoot")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<string>("Lifecycle")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<string>("Origin")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PlatformProtocol")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProductVersion")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("ShellProtocol")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("SignedAttestationJson")
                        .HasMaxLength(65536)
                        .HasColumnType("TEXT");

                    b.Property<string>("TrustedSigner")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long?>("VerifiedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("HostInstanceId", "ApplicationId", "InstallationGeneration")
                        .IsUnique()
                        .HasDatabaseName("IX_product_install_receipts_Host_App_Generation");

                    b.ToTable("product_install_receipts", null, t =>
                        {
                            t.HasCheckConstraint("CK_product_install_receipts_digest", "length(\"ArtifactDigest\") = 71 AND substr(\"ArtifactDigest\", 1, 7) = 'sha256:'");

                            t.HasCheckConstraint("CK_product_install_receipts_generation", "\"InstallationGeneration\" >= 1 AND \"CreatedAt\" >= 0");

                            t.HasCheckConstraint("CK_product_install_receipts_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'pir_' AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_' AND length(\"ApplicationId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_product_install_receipts_lifecycle", "\"Lifecycle\" IN ('installed', 'disabled', 'quarantined')");

                            t.HasCheckConstraint("CK_product_install_receipts_origin", "\"Origin\" IN ('product', 'extension-package')");

                            t.HasCheckConstraint("CK_product_install_receipts_signer", "length(\"TrustedSigner\") BETWEEN 1 AND 80");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProject", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DefaultModel")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultPermissionMode")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultReasoningEffort")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<string>("GitConnectionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ImportMetadataJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImportSourceKey")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("McpDefaultsJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("MemoryRoot")
                        .HasColumnType("TEXT");

                    b.Property<string>("Origin")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<bool>("ProjectIntelligenceEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("RepositoryDefaultBranch")
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT");

                    b.Property<string>("RepositoryUrl")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("RulesMd")
                        .HasColumnType("TEXT");

                    b.Property<string>("SystemPrompt")
                        .HasColumnType("TEXT");

                    b.Property<string>("SystemPromptMode")
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "ImportSourceKey")
                        .IsUnique()
                        .HasFilter("\"Origin\" = 'import' AND \"ImportSourceKey\" IS NOT NULL");

                    b.HasIndex("AccountId", "UpdatedAt");

                    b.ToTable("projects", null, t =>
                        {
                            t.HasCheckConstraint("CK_projects_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_projects_origin", "(\"Origin\" IS NULL AND \"ImportSourceKey\" IS NULL AND \"ImportMetadataJson\" IS NULL) OR (\"Origin\" = 'import' AND length(\"ImportSourceKey\") BETWEEN 1 AND 2000)");

                            t.HasCheckConstraint("CK_projects_prompt", "(\"SystemPromptMode\" IS NULL AND \"SystemPrompt\" IS NULL) OR (\"SystemPromptMode\" IN ('append', 'override') AND length(\"SystemPrompt\") > 0)");

                            t.HasCheckConstraint("CK_projects_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_projects_title", "length(\"Title\") BETWEEN 1 AND 500");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProjectIntelligenceIdempotencyReceipt", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RequestDigest")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResultJson")
                        .HasMaxLength(65536)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "ProjectId", "CreatedAt")
                        .HasDatabaseName("IX_pi_idempotency_project_created");

                    b.HasIndex("AccountId", "ProjectId", "IdempotencyKey")
                        .IsUnique()
                        .HasDatabaseName("UX_pi_idempotency_project_key");

                    b.ToTable("project_intelligence_idempotency_receipts", null, t =>
                        {
                            t.HasCheckConstraint("CK_project_intelligence_idempotency_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 5) = 'piop_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"IdempotencyKey\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_project_intelligence_idempotency_receipt", "length(\"RequestDigest\") BETWEEN 1 AND 128 AND length(\"Status\") BETWEEN 1 AND 40 AND (\"ResultJson\" IS NULL OR length(\"ResultJson\") BETWEEN 2 AND 65536) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProjectIntelligenceReadGrant", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<bool>("AllowsChildSessions")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("ClientPrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientPrincipalKind")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("client");

                    b.Property<string>("ExecutionEnvironmentId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("IssuedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ParentGrantId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevocationReason")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("TokenHash")
                        .IsUnique();

                    b.HasIndex("AccountId", "ExecutionEnvironmentId");

                    b.HasIndex("AccountId", "ParentGrantId");

                    b.HasIndex("AccountId", "ProjectId");

                    b.HasIndex("AccountId", "ClientPrincipalId", "ClientPrincipalKind");

                    b.HasIndex("AccountId", "ClientPrincipalId", "ExpiresAt");

                    b.HasIndex("AccountId", "SessionId", "ExpiresAt");

                    b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

                    b.ToTable("project_intelligence_read_grants", null, t =>
                        {
                            t.HasCheckConstraint("CK_pi_read_grants_hash", "length(\"TokenHash\") = 64");

                            t.HasCheckConstraint("CK_pi_read_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND \"ClientPrincipalKind\" = 'client' AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_pi_read_grants_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProjectIntelligenceRecordRevision", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("IdempotencyKey")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("IsCurrent")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PayloadJson")
                        .IsRequired()
                        .HasMaxLength(65536)
                        .HasColumnType("TEXT");

                    b.Property<long?>("PredecessorRevision")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RecordId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RecordKind")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("Revision")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ScopeJson")
                        .IsRequired()
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "ProjectId", "CreatedAt")
                        .HasDatabaseName("IX_pi_revisions_project_created");

                    b.HasIndex("AccountId", "ProjectId", "RecordKind", "RecordId")
                        .IsUnique()
                        .HasDatabaseName("UX_pi_revisions_current")
                        .HasFilter("\"IsCurrent\" = 1");

                    b.HasIndex("AccountId", "ProjectId", "RecordKind", "RecordId", "Revision")
                        .IsUnique()
                        .HasDatabaseName("UX_pi_revisions_identity_revision");

                    b.ToTable("project_intelligence_revisions", null, t =>
                        {
                            t.HasCheckConstraint("CK_project_intelligence_revisions_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 6) = 'pirev_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"RecordKind\") BETWEEN 1 AND 80 AND length(\"RecordId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_project_intelligence_revisions_payload", "length(\"ScopeJson\") BETWEEN 2 AND 8000 AND length(\"PayloadJson\") BETWEEN 2 AND 65536 AND length(\"CreatedBy\") BETWEEN 1 AND 200 AND (\"IdempotencyKey\" IS NULL OR length(\"IdempotencyKey\") BETWEEN 1 AND 200) AND \"CreatedAt\" >= 0");

                            t.HasCheckConstraint("CK_project_intelligence_revisions_revision", "\"Revision\" >= 1 AND ((\"Revision\" = 1 AND \"PredecessorRevision\" IS NULL) OR (\"Revision\" > 1 AND \"PredecessorRevision\" = \"Revision\" - 1))");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProjectIntelligenceSessionExecutionGrant", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientPrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientPrincipalKind")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("client");

                    b.Property<string>("ExecutionEnvironmentId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("IssuedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevocationReason")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkItemId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("TokenHash")
                        .IsUnique();

                    b.HasIndex("AccountId", "ExecutionEnvironmentId");

                    b.HasIndex("AccountId", "ProjectId");

                    b.HasIndex("AccountId", "SessionId")
                        .IsUnique()
                        .HasDatabaseName("IX_pi_session_execution_grant_one_active_per_session")
                        .HasFilter("\"RevokedAt\" IS NULL");

                    b.HasIndex("AccountId", "ClientPrincipalId", "ClientPrincipalKind");

                    b.HasIndex("AccountId", "ClientPrincipalId", "ExpiresAt");

                    b.HasIndex("AccountId", "SessionId", "ExpiresAt");

                    b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

                    b.ToTable("project_intelligence_session_execution_grants", null, t =>
                        {
                            t.HasCheckConstraint("CK_pi_session_execution_grants_hash", "length(\"TokenHash\") = 64");

                            t.HasCheckConstraint("CK_pi_session_execution_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND \"ClientPrincipalKind\" = 'client' AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200 AND length(\"WorkItemId\") BETWEEN 0 AND 200");

                            t.HasCheckConstraint("CK_pi_session_execution_grants_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProjectWriterLease", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionEnvironmentId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("ExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("FencingToken")
                        .HasColumnType("BIGINT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("AccountId", "ProjectId");

                    b.HasIndex("ExpiresAt");

                    b.HasIndex("AccountId", "FencingToken")
                        .IsUnique();

                    b.HasIndex("AccountId", "ExecutionEnvironmentId", "ExpiresAt");

                    b.ToTable("project_writer_leases", null, t =>
                        {
                            t.HasCheckConstraint("CK_project_writer_leases_expiry", "\"ExpiresAt\" > \"UpdatedAt\"");

                            t.HasCheckConstraint("CK_project_writer_leases_fence", "\"FencingToken\" >= 1");

                            t.HasCheckConstraint("CK_project_writer_leases_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProviderApplicationGrant", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("CreatedByApplicationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("Enabled")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ProviderAccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "ProviderAccountId", "ApplicationId")
                        .IsUnique()
                        .HasDatabaseName("IX_provider_application_grants_Account_Provider_App");

                    b.ToTable("provider_application_grants", null, t =>
                        {
                            t.HasCheckConstraint("CK_provider_application_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'pag_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProviderAccountId\") BETWEEN 1 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_provider_application_grants_timestamps", "\"CreatedAt\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProviderCredentialLease", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("AccountSecurityVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Capability")
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClaimedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("ClientCredentialVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ClientPrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientPrincipalKind")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("client");

                    b.Property<string>("ExecutionEnvironmentId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("IssuedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("MachineCredentialVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Model")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("NonceHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("PolicyVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProviderAccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("SealedCredential")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("WriterFencingToken")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("NonceHash")
                        .IsUnique();

                    b.HasIndex("TokenHash")
                        .IsUnique();

                    b.HasIndex("AccountId", "ClientPrincipalId", "ClientPrincipalKind");

                    b.HasIndex("AccountId", "ClientPrincipalId", "ExpiresAt");

                    b.HasIndex("AccountId", "ExecutionEnvironmentId", "ExpiresAt");

                    b.HasIndex("AccountId", "ProviderAccountId", "ExpiresAt");

                    b.HasIndex("AccountId", "SessionId", "ExpiresAt");

                    b.ToTable("provider_credential_leases", null, t =>
                        {
                            t.HasCheckConstraint("CK_provider_credential_leases_fence", "\"WriterFencingToken\" >= 0");

                            t.HasCheckConstraint("CK_provider_credential_leases_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");

                            t.HasCheckConstraint("CK_provider_credential_leases_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND \"ClientPrincipalKind\" = 'client' AND length(\"ProviderAccountId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_provider_credential_leases_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"ClaimedAt\" IS NULL OR \"ClaimedAt\" BETWEEN \"IssuedAt\" AND \"ExpiresAt\") AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\")");

                            t.HasCheckConstraint("CK_provider_credential_leases_sealed", "length(\"SealedCredential\") > 0");

                            t.HasCheckConstraint("CK_provider_credential_leases_target", "length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_provider_credential_leases_versions", "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"ClientCredentialVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRecoveryChallenge", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsumedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RecoveryCredentialId")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Value")
                        .IsUnique();

                    b.HasIndex("AccountId", "RecoveryCredentialId");

                    b.HasIndex("AccountId", "ExpiresAt", "ConsumedAt");

                    b.ToTable("recovery_challenges", null, t =>
                        {
                            t.HasCheckConstraint("CK_recovery_challenges_consumed", "\"ConsumedAt\" IS NULL OR (\"ConsumedAt\" >= \"CreatedAt\" AND \"ConsumedAt\" <= \"ExpiresAt\")");

                            t.HasCheckConstraint("CK_recovery_challenges_expiry", "\"ExpiresAt\" > \"CreatedAt\"");

                            t.HasCheckConstraint("CK_recovery_challenges_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'rch_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RecoveryCredentialId\") BETWEEN 1 AND 300");

                            t.HasCheckConstraint("CK_recovery_challenges_value", "length(\"Value\") = 44");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRecoveryCredential", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EncryptionPublicKey")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("SigningPublicKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("AccountId")
                        .IsUnique()
                        .HasFilter("\"RevokedAt\" IS NULL");

                    b.HasIndex("EncryptionPublicKey")
                        .IsUnique()
                        .HasFilter("\"EncryptionPublicKey\" IS NOT NULL");

                    b.HasIndex("SigningPublicKey")
                        .IsUnique();

                    b.HasIndex("AccountId", "RevokedAt");

                    b.HasIndex("AccountId", "Version")
                        .IsUnique();

                    b.ToTable("recovery_credentials", null, t =>
                        {
                            t.HasCheckConstraint("CK_recovery_credentials_identity", "length(\"Id\") BETWEEN 1 AND 300 AND length(\"AccountId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_recovery_credentials_keys", "length(\"SigningPublicKey\") = 44 AND (\"EncryptionPublicKey\" IS NULL OR (length(\"EncryptionPublicKey\") = 44 AND \"EncryptionPublicKey\" <> \"SigningPublicKey\"))");

                            t.HasCheckConstraint("CK_recovery_credentials_lifecycle", "\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_recovery_credentials_version", "\"Version\" >= 1");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRefreshSession", b =>
                {
                    b.Property<string>("TokenHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsumedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DpopJkt")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FamilyId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("IssuedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReplacedByTokenHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("TokenHash");

                    b.HasIndex("ExpiresAt");

                    b.HasIndex("AccountId", "FamilyId");

                    b.HasIndex("AccountId", "ReplacedByTokenHash")
                        .IsUnique();

                    b.HasIndex("AccountId", "PrincipalId", "RevokedAt");

                    b.HasIndex("AccountId", "PrincipalId", "FamilyId", "ReplacedByTokenHash");

                    b.ToTable("refresh_sessions", null, t =>
                        {
                            t.HasCheckConstraint("CK_refresh_sessions_consumed", "\"ConsumedAt\" IS NULL OR (\"ConsumedAt\" >= \"IssuedAt\" AND \"ConsumedAt\" <= \"ExpiresAt\")");

                            t.HasCheckConstraint("CK_refresh_sessions_dpop", "length(\"DpopJkt\") BETWEEN 40 AND 100");

                            t.HasCheckConstraint("CK_refresh_sessions_expiry", "\"ExpiresAt\" > \"IssuedAt\"");

                            t.HasCheckConstraint("CK_refresh_sessions_hashes", "length(\"TokenHash\") = 64 AND (\"ReplacedByTokenHash\" IS NULL OR (length(\"ReplacedByTokenHash\") = 64 AND \"ReplacedByTokenHash\" <> \"TokenHash\"))");

                            t.HasCheckConstraint("CK_refresh_sessions_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200 AND length(\"FamilyId\") BETWEEN 5 AND 200 AND substr(\"FamilyId\", 1, 4) = 'fam_'");

                            t.HasCheckConstraint("CK_refresh_sessions_replacement", "(\"ConsumedAt\" IS NULL AND \"ReplacedByTokenHash\" IS NULL) OR (\"ConsumedAt\" IS NOT NULL AND \"ReplacedByTokenHash\" IS NOT NULL)");

                            t.HasCheckConstraint("CK_refresh_sessions_revoked", "\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSecurityAuditEvent", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ActorKind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("ActorPrincipalId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<string>("MetadataJson")
                        .IsRequired()
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourceIdHash")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourceKind")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "CreatedAt");

                    b.HasIndex("AccountId", "ActorPrincipalId", "CreatedAt");

                    b.HasIndex("AccountId", "EventType", "CreatedAt");

                    b.ToTable("security_audit_events", null, t =>
                        {
                            t.HasCheckConstraint("CK_security_audit_events_actor", "\"ActorKind\" IN ('client', 'machine', 'extension-service', 'platform', 'workflow', 'recovery', 'system') AND ((\"ActorKind\" IN ('client', 'machine', 'extension-service', 'platform', 'workflow')) = (\"ActorPrincipalId\" IS NOT NULL))");

                            t.HasCheckConstraint("CK_security_audit_events_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'aud_' AND length(\"AccountId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_security_audit_events_outcome", "\"Outcome\" IN ('success', 'failure', 'denied')");

                            t.HasCheckConstraint("CK_security_audit_events_payload", "length(\"EventType\") BETWEEN 1 AND 120 AND length(\"MetadataJson\") BETWEEN 2 AND 8000 AND (\"ResourceIdHash\" IS NULL OR length(\"ResourceIdHash\") = 64)");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSession", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("Active")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AgentState")
                        .HasColumnType("TEXT");

                    b.Property<int>("AgentStateVersion")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Archived")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Attention")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("CreatedByAgentId")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("DataEncryptionKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultModel")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultPermissionMode")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultReasoningEffort")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionEnvironmentId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("LastActiveAt")
                        .HasColumnType("BIGINT");

                    b.Property<long?>("LastMessageAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Metadata")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("MetadataVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ParentSessionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("Seq")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SessionPurpose")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("SpawnReason")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("Tag")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("WorkspaceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "UpdatedAt");

                    b.HasIndex("AccountId", "Active", "LastActiveAt");

                    b.HasIndex("AccountId", "Archived", "LastActiveAt");

                    b.HasIndex("AccountId", "ExecutionEnvironmentId", "LastActiveAt");

                    b.HasIndex("AccountId", "ParentSessionId", "CreatedAt");

                    b.HasIndex("AccountId", "ProjectId", "LastActiveAt");

                    b.HasIndex("AccountId", "WorkspaceId", "LastActiveAt");

                    b.HasIndex("AccountId", "WorkspaceId", "ProjectId", "ExecutionEnvironmentId");

                    b.ToTable("sessions", null, t =>
                        {
                            t.HasCheckConstraint("CK_sessions_archived", "NOT (\"Archived\" = 1 AND \"Active\" = 1)");

                            t.HasCheckConstraint("CK_sessions_attention", "\"Attention\" IS NULL OR \"Attention\" IN ('warning', 'error')");

                            t.HasCheckConstraint("CK_sessions_boolean", "\"Active\" IN (0, 1) AND \"Archived\" IN (0, 1)");

                            t.HasCheckConstraint("CK_sessions_execution_environment", "(\"ExecutionEnvironmentId\" IS NULL OR length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200) AND (\"WorkspaceId\" IS NULL OR \"ExecutionEnvironmentId\" IS NOT NULL)");

                            t.HasCheckConstraint("CK_sessions_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_sessions_kind", "length(\"Kind\") BETWEEN 1 AND 80");

                            t.HasCheckConstraint("CK_sessions_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND \"LastActiveAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\" AND (\"LastMessageAt\" IS NULL OR \"LastMessageAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")");

                            t.HasCheckConstraint("CK_sessions_versions", "\"MetadataVersion\" >= 0 AND \"AgentStateVersion\" >= 0 AND \"Seq\" >= 0");

                            t.HasCheckConstraint("CK_sessions_workspace_project", "\"WorkspaceId\" IS NULL OR \"ProjectId\" IS NOT NULL");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSessionDigestCandidateClaim", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("Attempt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CandidateId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ClaimedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ClaimedBy")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("Error")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("MemoryWriteOperationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Provider")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderEventId")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("RequestDigest")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "MemoryWriteOperationId")
                        .HasDatabaseName("IX_session_digest_candidate_claims_account_memory_operation");

                    b.HasIndex("AccountId", "UpdatedAt")
                        .HasDatabaseName("IX_session_digest_candidate_claims_account_updated");

                    b.HasIndex("AccountId", "WorkspaceId", "SessionId", "CandidateId")
                        .IsUnique()
                        .HasDatabaseName("UX_session_digest_candidate_claims_tuple");

                    b.ToTable("session_digest_candidate_claims", null, t =>
                        {
                            t.HasCheckConstraint("CK_session_digest_candidate_claims_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 5) = 'sdcc_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"CandidateId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_session_digest_candidate_claims_payload", "length(\"RequestDigest\") = 64 AND length(\"ClaimedBy\") BETWEEN 1 AND 300 AND \"Attempt\" >= 1 AND \"ClaimedAt\" >= 0 AND \"UpdatedAt\" >= \"ClaimedAt\"");

                            t.HasCheckConstraint("CK_session_digest_candidate_claims_status", "\"Status\" IN ('Claimed', 'ProviderConfirmed', 'ProviderIndexed', 'DefinitelyFailed', 'OutcomeUnknown')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSessionMessage", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContentCiphertext")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("LocalId")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<int>("Seq")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SessionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "SessionId", "LocalId")
                        .IsUnique();

                    b.HasIndex("AccountId", "SessionId", "Seq")
                        .IsUnique();

                    b.ToTable("session_messages", null, t =>
                        {
                            t.HasCheckConstraint("CK_session_messages_content_type", "length(\"ContentType\") BETWEEN 1 AND 100");

                            t.HasCheckConstraint("CK_session_messages_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_session_messages_seq", "\"Seq\" >= 0");

                            t.HasCheckConstraint("CK_session_messages_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSigningKey", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Algorithm")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("NotBefore")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ProtectedPrivateKey")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PublicKey")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RetireAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ServerIdentity")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("RetireAt");

                    b.HasIndex("ServerIdentity", "State")
                        .IsUnique()
                        .HasFilter("\"State\" = 'active'");

                    b.ToTable("signing_keys", null, t =>
                        {
                            t.HasCheckConstraint("CK_signing_keys_algorithm", "\"Algorithm\" IN ('ES256')");

                            t.HasCheckConstraint("CK_signing_keys_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"ServerIdentity\") BETWEEN 5 AND 300");

                            t.HasCheckConstraint("CK_signing_keys_lifecycle", "\"RetireAt\" IS NULL OR \"RetireAt\" > \"NotBefore\"");

                            t.HasCheckConstraint("CK_signing_keys_material", "length(\"PublicKey\") > 0 AND length(\"ProtectedPrivateKey\") > 0");

                            t.HasCheckConstraint("CK_signing_keys_state", "\"State\" IN ('active', 'retiring', 'verification-only')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSuiteHostLease", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("Generation")
                        .HasColumnType("INTEGER");

                    b.Property<string>("HostInstanceId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProcessGraphId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("HostInstanceId")
                        .IsUnique()
                        .HasDatabaseName("IX_suite_host_leases_Host");

                    b.ToTable("suite_host_leases", null, t =>
                        {
                            t.HasCheckConstraint("CK_suite_host_leases_generation", "\"Generation\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_suite_host_leases_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'shl_' AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_' AND length(\"ProcessGraphId\") BETWEEN 5 AND 200 AND substr(\"ProcessGraphId\", 1, 4) = 'spg_'");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSuiteLaunchTicket", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("CallerApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ExpiresAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("HostInstanceId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("LifecycleGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Nonce")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("RedeemedAt")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("RejectedAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RejectionCode")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourcesJson")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Route")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("SupersededAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TargetApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetArtifactDigest")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetHandoffProtocol")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetIdentityDigest")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetLaunchEntryPointId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetOrigin")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetPackageId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetProductVersion")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Nonce")
                        .IsUnique()
                        .HasDatabaseName("IX_suite_launch_tickets_Nonce");

                    b.HasIndex("AccountId", "CreatedAt")
                        .HasDatabaseName("IX_suite_launch_tickets_Account_CreatedAt");

                    b.ToTable("suite_launch_tickets", null, t =>
                        {
                            t.HasCheckConstraint("CK_suite_launch_tickets_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'stk_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Nonce\") BETWEEN 8 AND 80");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSuiteResourceAudit", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "CreatedAt")
                        .HasDatabaseName("IX_suite_resource_audit_Account_CreatedAt");

                    b.ToTable("suite_resource_audit", null, t =>
                        {
                            t.HasCheckConstraint("CK_suite_resource_audit_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'sra_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Action\") BETWEEN 1 AND 40");

                            t.HasCheckConstraint("CK_suite_resource_audit_timestamps", "\"CreatedAt\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSuiteResourceGrant", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<int>("Enabled")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("Generation")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "ApplicationId", "Kind", "ResourceId")
                        .IsUnique()
                        .HasDatabaseName("IX_suite_resource_grants_Account_App_Kind_Id");

                    b.ToTable("suite_resource_grants", null, t =>
                        {
                            t.HasCheckConstraint("CK_suite_resource_grants_flags", "\"Enabled\" IN (0, 1) AND \"Generation\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"ExpiresAt\" IS NULL OR \"ExpiresAt\" >= \"CreatedAt\")");

                            t.HasCheckConstraint("CK_suite_resource_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'srg_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"PrincipalId\") BETWEEN 1 AND 200 AND length(\"Kind\") BETWEEN 1 AND 40 AND length(\"ResourceId\") BETWEEN 1 AND 200");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSuiteResourceReference", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long?>("RemovedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ResourceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SubjectId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "Kind", "ResourceId")
                        .IsUnique()
                        .HasDatabaseName("IX_suite_resource_references_Account_Kind_Id");

                    b.ToTable("suite_resource_references", null, t =>
                        {
                            t.HasCheckConstraint("CK_suite_resource_references_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'srr_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Kind\") BETWEEN 1 AND 40 AND length(\"ResourceId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_suite_resource_references_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"RemovedAt\" IS NULL OR \"RemovedAt\" >= \"CreatedAt\")");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSuiteSetupStep", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CompletionGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CompletionWorkspaceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DependenciesJson")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<int>("Required")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Retryable")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Scope")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<string>("StepId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "Scope", "StepId")
                        .HasDatabaseName("IX_suite_setup_steps_Account_Scope_Step");

                    b.HasIndex("Scope", "AccountId", "ApplicationId", "StepId")
                        .IsUnique()
                        .HasDatabaseName("IX_suite_setup_steps_Scope_Account_App_Step");

                    b.ToTable("suite_setup_steps", null, t =>
                        {
                            t.HasCheckConstraint("CK_suite_setup_steps_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'sst_' AND length(\"StepId\") BETWEEN 1 AND 200 AND length(\"Scope\") BETWEEN 1 AND 40");

                            t.HasCheckConstraint("CK_suite_setup_steps_state", "\"State\" IN ('pending', 'completed', 'skipped', 'failed') AND \"Version\" >= 1 AND \"CompletionGeneration\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSuiteSlot", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("HostInstanceId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("Owner")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("SlotId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("HostInstanceId", "SlotId")
                        .IsUnique()
                        .HasDatabaseName("IX_suite_slots_Host_Slot");

                    b.ToTable("suite_slots", null, t =>
                        {
                            t.HasCheckConstraint("CK_suite_slots_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'slt_' AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_' AND length(\"SlotId\") BETWEEN 1 AND 200");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellTask", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("AttemptCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ClaimGeneration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ExecutionEnvironmentId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("LeaseExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("MessagesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Progress")
                        .HasColumnType("INTEGER");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("tasks");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellUserKv", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Key")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("AccountId", "Key");

                    b.ToTable("user_kv_store", null, t =>
                        {
                            t.HasCheckConstraint("CK_user_kv_store_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Key\") BETWEEN 1 AND 1000");

                            t.HasCheckConstraint("CK_user_kv_store_version", "\"Version\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellUserMcpApprovalTicket", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ConsumedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ConsumedServerId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("ExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("HostInstanceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("IssuedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("PrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProofNonce")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProposalDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ProofNonce")
                        .IsUnique()
                        .HasDatabaseName("IX_user_mcp_approval_tickets_ProofNonce");

                    b.HasIndex("AccountId", "ExpiresAt")
                        .HasDatabaseName("IX_user_mcp_approval_tickets_Account_ExpiresAt");

                    b.ToTable("user_mcp_approval_tickets", null, t =>
                        {
                            t.HasCheckConstraint("CK_user_mcp_approval_tickets_digest", "length(\"ProposalDigest\") = 71 AND substr(\"ProposalDigest\", 1, 7) = 'sha256:'");

                            t.HasCheckConstraint("CK_user_mcp_approval_tickets_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'mat_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 1 AND 200 AND length(\"ApplicationId\") <= 200 AND length(\"HostInstanceId\") BETWEEN 1 AND 200 AND length(\"ProofNonce\") BETWEEN 16 AND 128");

                            t.HasCheckConstraint("CK_user_mcp_approval_tickets_lifetime", "\"IssuedAt\" >= 0 AND \"ExpiresAt\" > \"IssuedAt\" AND \"ExpiresAt\" - \"IssuedAt\" <= 600000 AND (\"ConsumedAt\" IS NULL OR (\"ConsumedAt\" >= \"IssuedAt\" AND \"ConsumedAt\" <= \"ExpiresAt\")) AND ((\"ConsumedAt\" IS NULL) = (\"ConsumedServerId\" IS NULL))");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellUserMcpServer", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ArgsJson")
                        .IsRequired()
                        .HasMaxLength(65536)
                        .HasColumnType("TEXT");

                    b.Property<string>("Command")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConfiguredEnvJson")
                        .IsRequired()
                        .HasMaxLength(16384)
                        .HasColumnType("TEXT");

                    b.Property<long>("ConsentedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ConsentedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long?>("DisabledAt")
                        .HasColumnType("BIGINT");

                    b.Property<int>("Enabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProposalDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProposalJson")
                        .IsRequired()
                        .HasMaxLength(65536)
                        .HasColumnType("TEXT");

                    b.Property<int>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceDigest")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceName")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<long>("SourceVersion")
                        .HasMaxLength(200)
                        .HasColumnType("INTEGER");

                    b.Property<string>("Transport")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Url")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique()
                        .HasDatabaseName("IX_user_mcp_servers_Account_Name");

                    b.ToTable("user_mcp_servers", null, t =>
                        {
                            t.HasCheckConstraint("CK_user_mcp_servers_flags", "\"Enabled\" IN (0, 1) AND \"Revision\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND \"ConsentedAt\" >= 0 AND (\"DisabledAt\" IS NULL OR (\"Enabled\" = 0 AND \"DisabledAt\" >= \"CreatedAt\"))");

                            t.HasCheckConstraint("CK_user_mcp_servers_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'mcs_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Name\") BETWEEN 1 AND 100 AND length(\"SourceName\") BETWEEN 1 AND 300 AND length(\"SourceVersion\") BETWEEN 1 AND 200 AND length(\"ConsentedBy\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_user_mcp_servers_proposal", "length(\"ProposalDigest\") = 71 AND substr(\"ProposalDigest\", 1, 7) = 'sha256:' AND length(\"ProposalJson\") BETWEEN 2 AND 65536 AND json_valid(\"ProposalJson\") AND json_valid(\"ArgsJson\") AND json_valid(\"ConfiguredEnvJson\")");

                            t.HasCheckConstraint("CK_user_mcp_servers_source", "\"Source\" IN ('registry', 'synthetic-package', 'custom', 'git-provider') AND (\"Source\" <> 'custom' OR \"Transport\" = 'stdio') AND (\"SourceDigest\" IS NULL OR length(\"SourceDigest\") BETWEEN 8 AND 200)");

                            t.HasCheckConstraint("CK_user_mcp_servers_transport", "(\"Transport\" = 'stdio' AND \"Command\" IS NOT NULL AND length(\"Command\") BETWEEN 1 AND 4000) OR (\"Transport\" IN ('http', 'sse') AND \"Url\" IS NOT NULL AND length(\"Url\") BETWEEN 1 AND 4000)");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellUserMcpServerAudit", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("ActorPrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("At")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Detail")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProposalDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("ServerId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ServerName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "At")
                        .HasDatabaseName("IX_user_mcp_server_audit_Account_At");

                    b.ToTable("user_mcp_server_audit", null, t =>
                        {
                            t.HasCheckConstraint("CK_user_mcp_server_audit_action", "\"Action\" IN ('adopted', 'updated', 'enabled', 'disabled', 'deleted', 'custom-proposed', 'approval-issued', 'approval-refused') AND (\"ProposalDigest\" IS NULL OR length(\"ProposalDigest\") = 71) AND (\"Detail\" IS NULL OR length(\"Detail\") <= 1000)");

                            t.HasCheckConstraint("CK_user_mcp_server_audit_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'mca_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ServerId\") BETWEEN 5 AND 200 AND length(\"ServerName\") BETWEEN 1 AND 100 AND length(\"ActorPrincipalId\") BETWEEN 1 AND 200 AND \"At\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflow", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContentHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<int?>("DeployedRevision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Description")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("DocumentJson")
                        .IsRequired()
                        .HasMaxLength(16000)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ExecutionAuthJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Slug")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceText")
                        .HasMaxLength(16000)
                        .HasColumnType("TEXT");

                    b.Property<string>("TriggerKind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

                    b.HasIndex("AccountId", "WorkspaceId", "Slug")
                        .IsUnique();

                    b.ToTable("workflows", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflows_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 3) = 'wf_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200 AND length(\"Slug\") BETWEEN 1 AND 80");

                            t.HasCheckConstraint("CK_workflows_payload", "length(\"ContentHash\") = 64 AND length(\"DocumentJson\") BETWEEN 2 AND 16000 AND length(\"Name\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_workflows_revision", "\"Revision\" >= 1 AND (\"DeployedRevision\" IS NULL OR \"DeployedRevision\" BETWEEN 1 AND \"Revision\")");

                            t.HasCheckConstraint("CK_workflows_trigger", "\"TriggerKind\" IN ('manual', 'schedule', 'event')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowActionReceipt", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("IdempotencyKey")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ConfirmedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("NodeId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("OutcomeJson")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderKey")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("AccountId", "IdempotencyKey");

                    b.HasIndex("AccountId", "RunId");

                    b.ToTable("workflow_action_receipts", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_action_receipts_status", "\"Status\" IN ('pending', 'dispatched', 'confirmed', 'outcome_unknown')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowCreatorActivation", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CodeDeviceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CodePrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("CompletedAt")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ConsumedAt")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ExpiresAt")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("FailedAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("HostAttestationHash")
                        .HasColumnType("TEXT");

                    b.Property<string>("HostInstanceId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("HostNonce")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LaunchTicketId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("LifecycleGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<long>("NonceExpiresAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NonceHash")
                        .IsRequired()
                        .HasMaxLength(44)
                        .HasColumnType("TEXT");

                    b.Property<string>("OperationAuthorityIngressId")
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageDigest")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ProfileRevisionId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("RevokedAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RuntimeDocumentSetHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowCredentialRevocationProof")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowDeviceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowDpopPublicKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowIncarnationId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowKeyExchangePublicKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowPrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowSigningPublicKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("NonceHash")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_creator_activations_NonceHash");

                    b.HasIndex("AccountId", "WorkflowPrincipalId", "State")
                        .HasDatabaseName("IX_workflow_creator_activations_Principal_State");

                    b.ToTable("workflow_creator_activations", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_creator_activations_expiry", "\"ExpiresAt\" > \"CreatedAt\"");

                            t.HasCheckConstraint("CK_workflow_creator_activations_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'wfa_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_' AND length(\"NonceHash\") = 44");

                            t.HasCheckConstraint("CK_workflow_creator_activations_nonce_expiry", "\"NonceExpiresAt\" > \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowEventType", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("OwnerWorkflowId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SchemaJson")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<int>("SchemaVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Scope")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("AccountId", "Type");

                    b.HasIndex("AccountId", "OwnerWorkflowId");

                    b.ToTable("workflow_event_types", (string)null);
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowPackageExport", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DefinitionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("DescriptorJson")
                        .IsRequired()
                        .HasMaxLength(131072)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExportName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExportedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("IdentityDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<int>("InterfaceVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PackageId")
                        .IsRequired()
                        .HasMaxLength(127)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageJson")
                        .IsRequired()
                        .HasMaxLength(262144)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageVersion")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("RevokedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ScopeKey")
                        .IsRequired()
                        .HasMaxLength(220)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceImportId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("VersionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Visibility")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "DefinitionId");

                    b.HasIndex("AccountId", "VersionId");

                    b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

                    b.HasIndex("AccountId", "WorkspaceId", "State");

                    b.HasIndex("AccountId", "ScopeKey", "PackageId", "PackageVersion", "ExportName", "InterfaceVersion")
                        .IsUnique()
                        .HasDatabaseName("UX_workflow_package_exports_scope_identity");

                    b.ToTable("workflow_package_exports", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_package_exports_identity", "length(\"Id\") BETWEEN 10 AND 200 AND substr(\"Id\", 1, 9) = 'wpexport_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 5 AND 200 AND length(\"DefinitionId\") BETWEEN 6 AND 200 AND length(\"VersionId\") BETWEEN 6 AND 200");

                            t.HasCheckConstraint("CK_workflow_package_exports_payload", "length(\"PackageId\") BETWEEN 1 AND 127 AND length(\"PackageVersion\") BETWEEN 1 AND 64 AND length(\"ExportName\") BETWEEN 1 AND 128 AND \"InterfaceVersion\" >= 1 AND length(\"IdentityDigest\") = 71 AND length(\"ScopeKey\") BETWEEN 1 AND 220 AND length(\"DescriptorJson\") BETWEEN 2 AND 131072 AND length(\"PackageJson\") BETWEEN 2 AND 262144");

                            t.HasCheckConstraint("CK_workflow_package_exports_visibility", "\"Visibility\" IN ('workspace', 'account') AND \"State\" IN ('active', 'revoked') AND ((\"State\" = 'active' AND \"RevokedAt\" IS NULL) OR (\"State\" = 'revoked' AND \"RevokedAt\" IS NOT NULL))");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowPackageImport", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AppliedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("AppliedDefinitionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AppliedGraphJson")
                        .HasMaxLength(262144)
                        .HasColumnType("TEXT");

                    b.Property<string>("AppliedNodeIdMapJson")
                        .HasMaxLength(32768)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ETag")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ImportLog")
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageDigest")
                        .IsRequired()
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageJson")
                        .IsRequired()
                        .HasMaxLength(262144)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PublicInputsJson")
                        .HasColumnType("TEXT");

                    b.Property<int>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("RootDescriptorJson")
                        .IsRequired()
                        .HasMaxLength(131072)
                        .HasColumnType("TEXT");

                    b.Property<string>("RootIdentityKey")
                        .IsRequired()
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StagedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "WorkspaceId", "CreatedAt");

                    b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

                    b.ToTable("workflow_package_imports", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_package_imports_identity", "length(\"Id\") BETWEEN 10 AND 200 AND substr(\"Id\", 1, 9) = 'wpimport_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_workflow_package_imports_payload", "length(\"PackageJson\") BETWEEN 2 AND 262144 AND length(\"RootDescriptorJson\") BETWEEN 2 AND 131072 AND length(\"PackageDigest\") = 71 AND length(\"PackageName\") BETWEEN 1 AND 256 AND length(\"RootIdentityKey\") BETWEEN 1 AND 1024");

                            t.HasCheckConstraint("CK_workflow_package_imports_state", "\"Status\" IN ('staged', 'applied') AND \"Revision\" >= 1 AND ((\"Status\" = 'staged' AND \"AppliedDefinitionId\" IS NULL AND \"AppliedGraphJson\" IS NULL AND \"AppliedNodeIdMapJson\" IS NULL AND \"AppliedAt\" IS NULL) OR (\"Status\" = 'applied' AND \"AppliedDefinitionId\" IS NOT NULL AND \"AppliedGraphJson\" IS NOT NULL AND \"AppliedNodeIdMapJson\" IS NOT NULL AND \"AppliedAt\" IS NOT NULL))");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRevision", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContentHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DocumentJson")
                        .IsRequired()
                        .HasMaxLength(16000)
                        .HasColumnType("TEXT");

                    b.Property<int>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkflowId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "WorkflowId", "Revision")
                        .IsUnique();

                    b.ToTable("workflow_revisions", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_revisions_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkflowId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_workflow_revisions_payload", "length(\"ContentHash\") = 64 AND length(\"DocumentJson\") BETWEEN 2 AND 16000");

                            t.HasCheckConstraint("CK_workflow_revisions_revision", "\"Revision\" >= 1");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRun", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("AttemptCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AuthContextJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<long?>("BackoffUntil")
                        .HasColumnType("BIGINT");

                    b.Property<bool>("CancelRequested")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ClaimId")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ClaimLeaseExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ClaimOwner")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ErrorCode")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long?>("FinishedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("InputJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<int>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Slug")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("TriggerKind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("WorkflowId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "WorkflowId");

                    b.HasIndex("AccountId", "State", "ClaimLeaseExpiresAt");

                    b.HasIndex("AccountId", "WorkspaceId", "Slug", "UpdatedAt");

                    b.ToTable("workflow_runs", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_runs_finished_state", "(\"State\" IN ('succeeded', 'failed', 'cancelled') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'cancelled') AND \"FinishedAt\" IS NULL)");

                            t.HasCheckConstraint("CK_workflow_runs_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wfrun_' AND length(\"AccountId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_workflow_runs_state", "\"State\" IN ('queued', 'running', 'succeeded', 'failed', 'cancelled')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRunExecutionGrant", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("AccountSecurityVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AllowedOperationsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AllowedRootsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AttemptId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("AttemptNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DeclaredWorkspaceRoot")
                        .HasMaxLength(4096)
                        .HasColumnType("TEXT");

                    b.Property<string>("DraftExecutionSourceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionEnvironmentId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionOwner")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionSourceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionSourceKind")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("InvocationDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("IssuedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("MachineCredentialVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NodeId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NonceHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("OperationKey")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("PlanDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<int>("PolicyVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProducerAttemptId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProducerExecutionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProducerIntentId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProducerManifestDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProducerResultId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderLeaseIdsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PublishedPermissionsDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("PublishedResultIntentDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("Purpose")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("session-bootstrap");

                    b.Property<string>("ReferenceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReferenceIntentId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReferenceKind")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResultConsumptionPolicyDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResultId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResultOperation")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResultOperationIntentId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevocationReason")
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("VersionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkIdentityDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowPrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceRoot")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("WriterFencingToken")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("NonceHash")
                        .IsUnique();

                    b.HasIndex("TokenHash")
                        .IsUnique();

                    b.HasIndex("AccountId", "DraftExecutionSourceId");

                    b.HasIndex("AccountId", "ExecutionEnvironmentId");

                    b.HasIndex("AccountId", "InstanceId");

                    b.HasIndex("AccountId", "ProjectId");

                    b.HasIndex("AccountId", "SessionId");

                    b.HasIndex("AccountId", "VersionId");

                    b.HasIndex("AccountId", "MachineId", "ExpiresAt");

                    b.HasIndex("AccountId", "RunId", "OperationKey")
                        .IsUnique()
                        .HasFilter("\"Purpose\" IN ('session-bootstrap', 'native-work')");

                    b.HasIndex("AccountId", "WorkflowPrincipalId", "ExpiresAt");

                    b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

                    b.HasIndex("AccountId", "ExecutionId", "MachineId", "ExpiresAt");

                    b.HasIndex("AccountId", "RunId", "OperationKey", "ResultOperationIntentId")
                        .IsUnique()
                        .HasFilter("\"Purpose\" = 'result-consumer'");

                    b.ToTable("workflow_run_execution_grants", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_run_execution_grants_attempt", "\"AttemptNumber\" >= 1 AND length(\"WorkspaceRoot\") > 0");

                            t.HasCheckConstraint("CK_workflow_run_execution_grants_declared_workspace_root", "(\"DeclaredWorkspaceRoot\" IS NULL OR (\"Purpose\" = 'native-work' AND length(\"DeclaredWorkspaceRoot\") BETWEEN 1 AND 4096))");

                            t.HasCheckConstraint("CK_workflow_run_execution_grants_fence", "\"WriterFencingToken\" >= 1");

                            t.HasCheckConstraint("CK_workflow_run_execution_grants_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");

                            t.HasCheckConstraint("CK_workflow_run_execution_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkflowPrincipalId\") BETWEEN 1 AND 200 AND length(\"WorkflowId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"MachineId\") BETWEEN 5 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200 AND length(\"NodeId\") BETWEEN 1 AND 200 AND length(\"OperationKey\") BETWEEN 1 AND 500 AND length(\"ExecutionOwner\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_workflow_run_execution_grants_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND (\"Purpose\" <> 'result-consumer' OR \"RevocationReason\" IS NOT NULL) AND length(\"RevocationReason\") > 0))");

                            t.HasCheckConstraint("CK_workflow_run_execution_grants_payload", "length(\"AllowedOperationsJson\") > 2 AND length(\"AllowedRootsJson\") >= 2 AND length(\"ProviderLeaseIdsJson\") >= 2");

                            t.HasCheckConstraint("CK_workflow_run_execution_grants_purpose", "(\"Purpose\" = 'session-bootstrap' AND \"SessionId\" IS NOT NULL AND length(\"SessionId\") BETWEEN 1 AND 200 AND \"ExecutionSourceKind\" = 'published-version' AND \"TargetId\" IS NULL AND \"ExecutionId\" IS NULL AND \"WorkId\" IS NULL AND \"AttemptId\" IS NULL AND \"ResultId\" IS NULL AND \"InvocationDigest\" IS NULL AND \"WorkIdentityDigest\" IS NULL AND \"PlanDigest\" IS NULL AND \"ResultOperationIntentId\" IS NULL AND \"ResultOperation\" IS NULL AND \"ProducerIntentId\" IS NULL AND \"ProducerExecutionId\" IS NULL AND \"ProducerResultId\" IS NULL AND \"ProducerAttemptId\" IS NULL AND \"ProducerManifestDigest\" IS NULL AND \"ResultConsumptionPolicyDigest\" IS NULL AND \"PublishedResultIntentDigest\" IS NULL AND \"PublishedPermissionsDigest\" IS NULL AND \"ReferenceKind\" IS NULL AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"Purpose\" = 'native-work' AND \"SessionId\" IS NULL AND \"TargetId\" IS NOT NULL AND length(\"TargetId\") BETWEEN 1 AND 200 AND \"ExecutionId\" IS NOT NULL AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND \"WorkId\" IS NOT NULL AND length(\"WorkId\") BETWEEN 1 AND 200 AND \"AttemptId\" IS NOT NULL AND length(\"AttemptId\") BETWEEN 1 AND 200 AND \"ResultId\" IS NOT NULL AND length(\"ResultId\") BETWEEN 1 AND 200 AND \"InvocationDigest\" IS NOT NULL AND length(\"InvocationDigest\") = 71 AND \"WorkIdentityDigest\" IS NOT NULL AND length(\"WorkIdentityDigest\") = 71 AND \"PlanDigest\" IS NOT NULL AND length(\"PlanDigest\") = 71 AND \"ProviderLeaseIdsJson\" = '[]' AND \"ResultOperationIntentId\" IS NULL AND \"ResultOperation\" IS NULL AND \"ProducerIntentId\" IS NULL AND \"ProducerExecutionId\" IS NULL AND \"ProducerResultId\" IS NULL AND \"ProducerAttemptId\" IS NULL AND \"ProducerManifestDigest\" IS NULL AND \"ResultConsumptionPolicyDigest\" IS NULL AND \"PublishedResultIntentDigest\" IS NULL AND \"PublishedPermissionsDigest\" IS NULL AND \"ReferenceKind\" IS NULL AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"Purpose\" = 'result-consumer' AND \"ExecutionSourceKind\" = 'published-version' AND \"SessionId\" IS NULL AND \"TargetId\" IS NOT NULL AND length(\"TargetId\") BETWEEN 1 AND 200 AND \"ExecutionId\" IS NOT NULL AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND \"WorkId\" IS NOT NULL AND length(\"WorkId\") BETWEEN 1 AND 200 AND \"AttemptId\" IS NOT NULL AND length(\"AttemptId\") BETWEEN 1 AND 200 AND \"ResultId\" IS NOT NULL AND length(\"ResultId\") BETWEEN 1 AND 200 AND \"InvocationDigest\" IS NOT NULL AND length(\"InvocationDigest\") = 71 AND \"WorkIdentityDigest\" IS NOT NULL AND length(\"WorkIdentityDigest\") = 71 AND \"PlanDigest\" IS NOT NULL AND length(\"PlanDigest\") = 71 AND \"ResultOperationIntentId\" IS NOT NULL AND length(\"ResultOperationIntentId\") BETWEEN 1 AND 200 AND \"ResultOperation\" IS NOT NULL AND ((\"ResultOperation\" = 'result.read' AND \"AllowedOperationsJson\" = '[\"result.read\"]') OR (\"ResultOperation\" = 'result.reference' AND \"AllowedOperationsJson\" = '[\"result.reference\"]') OR (\"ResultOperation\" = 'result.pin' AND \"AllowedOperationsJson\" = '[\"result.pin\"]') OR (\"ResultOperation\" = 'result.revoke' AND \"AllowedOperationsJson\" = '[\"result.revoke\"]')) AND \"AllowedRootsJson\" = '[]' AND \"ProviderLeaseIdsJson\" = '[]' AND \"ProducerIntentId\" IS NOT NULL AND length(\"ProducerIntentId\") BETWEEN 1 AND 200 AND \"ProducerExecutionId\" IS NOT NULL AND length(\"ProducerExecutionId\") BETWEEN 1 AND 200 AND \"ProducerResultId\" IS NOT NULL AND length(\"ProducerResultId\") BETWEEN 1 AND 200 AND \"ProducerAttemptId\" IS NOT NULL AND length(\"ProducerAttemptId\") BETWEEN 1 AND 200 AND \"ProducerManifestDigest\" IS NOT NULL AND length(\"ProducerManifestDigest\") = 71 AND substr(\"ProducerManifestDigest\", 1, 7) = 'sha256:' AND substr(\"ProducerManifestDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"ResultConsumptionPolicyDigest\" IS NOT NULL AND length(\"ResultConsumptionPolicyDigest\") = 71 AND substr(\"ResultConsumptionPolicyDigest\", 1, 7) = 'sha256:' AND substr(\"ResultConsumptionPolicyDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"PublishedResultIntentDigest\" IS NOT NULL AND length(\"PublishedResultIntentDigest\") = 71 AND substr(\"PublishedResultIntentDigest\", 1, 7) = 'sha256:' AND substr(\"PublishedResultIntentDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"PublishedPermissionsDigest\" IS NOT NULL AND length(\"PublishedPermissionsDigest\") = 71 AND substr(\"PublishedPermissionsDigest\", 1, 7) = 'sha256:' AND substr(\"PublishedPermissionsDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND ((\"ResultOperation\" = 'result.read' AND \"ReferenceKind\" IS NULL AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"ResultOperation\" = 'result.reference' AND \"ReferenceKind\" IS NOT NULL AND \"ReferenceKind\" = 'dependency' AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"ResultOperation\" = 'result.pin' AND \"ReferenceKind\" IS NOT NULL AND \"ReferenceKind\" = 'pin' AND \"ReferenceId\" IS NULL AND \"ReferenceIntentId\" IS NULL) OR (\"ResultOperation\" = 'result.revoke' AND \"ReferenceKind\" IS NOT NULL AND \"ReferenceKind\" IN ('dependency', 'pin') AND \"ReferenceId\" IS NOT NULL AND length(\"ReferenceId\") BETWEEN 1 AND 200 AND \"ReferenceIntentId\" IS NOT NULL AND length(\"ReferenceIntentId\") BETWEEN 1 AND 200)))");

                            t.HasCheckConstraint("CK_workflow_run_execution_grants_source", "length(\"ExecutionSourceId\") BETWEEN 5 AND 200 AND ((\"ExecutionSourceKind\" = 'published-version' AND \"VersionId\" IS NOT NULL AND \"InstanceId\" IS NOT NULL AND length(\"InstanceId\") BETWEEN 5 AND 200 AND \"ExecutionSourceId\" = \"VersionId\" AND \"DraftExecutionSourceId\" IS NULL) OR (\"Purpose\" = 'native-work' AND \"ExecutionSourceKind\" = 'draft-snapshot' AND \"VersionId\" IS NULL AND \"DraftExecutionSourceId\" IS NOT NULL AND \"DraftExecutionSourceId\" = \"ExecutionSourceId\"))");

                            t.HasCheckConstraint("CK_workflow_run_execution_grants_versions", "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRunNode", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RunId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NodeId")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorCode")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("OutputJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("AccountId", "RunId", "NodeId");

                    b.ToTable("workflow_run_nodes", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_run_nodes_state", "\"State\" IN ('queued', 'running', 'waiting', 'succeeded', 'failed', 'cancelled', 'skipped')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRunProviderCredentialLease", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("AccountSecurityVersion")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AttemptNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("BootstrapApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Capability")
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClaimedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionEnvironmentId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionOwner")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionSourceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionSourceKind")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("IssuedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("MachineCredentialVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Model")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("NodeId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NonceHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("OperationKey")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<int>("PolicyVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderAccountCredentialFingerprint")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderAccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevocationReason")
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SealedCredential")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("VersionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowPrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("WriterFencingToken")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("NonceHash")
                        .IsUnique();

                    b.HasIndex("TokenHash")
                        .IsUnique();

                    b.HasIndex("AccountId", "ExecutionEnvironmentId");

                    b.HasIndex("AccountId", "InstanceId");

                    b.HasIndex("AccountId", "ProjectId");

                    b.HasIndex("AccountId", "SessionId");

                    b.HasIndex("AccountId", "VersionId");

                    b.HasIndex("AccountId", "MachineId", "ExpiresAt");

                    b.HasIndex("AccountId", "ProviderAccountId", "ExpiresAt");

                    b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

                    b.HasIndex("AccountId", "RunId", "OperationKey", "ProviderAccountId")
                        .IsUnique();

                    b.ToTable("workflow_run_provider_credential_leases", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_run_provider_leases_fence", "\"WriterFencingToken\" >= 1");

                            t.HasCheckConstraint("CK_workflow_run_provider_leases_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");

                            t.HasCheckConstraint("CK_workflow_run_provider_leases_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkflowPrincipalId\") BETWEEN 1 AND 200 AND length(\"WorkflowId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 5 AND 200 AND length(\"VersionId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"MachineId\") BETWEEN 5 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"NodeId\") BETWEEN 1 AND 200 AND length(\"OperationKey\") BETWEEN 1 AND 500 AND length(\"ExecutionOwner\") BETWEEN 1 AND 200 AND length(\"ProviderAccountId\") BETWEEN 1 AND 200 AND length(\"ProviderAccountCredentialFingerprint\") = 64 AND length(\"BootstrapApplicationId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_workflow_run_provider_leases_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"ClaimedAt\" IS NULL OR \"ClaimedAt\" BETWEEN \"IssuedAt\" AND \"ExpiresAt\") AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");

                            t.HasCheckConstraint("CK_workflow_run_provider_leases_sealed", "length(\"SealedCredential\") > 0");

                            t.HasCheckConstraint("CK_workflow_run_provider_leases_source", "\"ExecutionSourceKind\" = 'published-version' AND \"ExecutionSourceId\" = \"VersionId\" AND length(\"ExecutionSourceId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_workflow_run_provider_leases_versions", "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowStateItem", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NamespaceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Key")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ValueJson")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("AccountId", "NamespaceId", "Key");

                    b.ToTable("workflow_state_items", (string)null);
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowStateNamespace", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("MigratedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("SchemaJson")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<int>("SchemaVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkflowId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "WorkflowId");

                    b.HasIndex("AccountId", "WorkspaceId", "WorkflowId", "SchemaVersion")
                        .IsUnique();

                    b.ToTable("workflow_state_namespaces", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_state_namespaces_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wfstn_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowTrigger", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("BackoffUntil")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ChangeKind")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Collection")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsentApplicationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ConsentedAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ConsentedByPrincipalId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Cron")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("CursorJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<int?>("DeployedRevision")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("EndAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("FilterJson")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<long?>("LastFireAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Misfire")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long?>("NextFireAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Observation")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Overlap")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("PublisherEventType")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PublisherPackageDigest")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("PublisherPackageId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int?>("PublisherSchemaVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PublisherScope")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Slug")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("SnapshotJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceKind")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long?>("StartAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Timezone")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("WorkflowId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "WorkflowId");

                    b.HasIndex("AccountId", "Enabled", "NextFireAt");

                    b.HasIndex("AccountId", "WorkspaceId", "WorkflowId")
                        .IsUnique();

                    b.ToTable("workflow_triggers", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_triggers_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wtrig_' AND length(\"AccountId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_workflow_triggers_kind", "\"Kind\" IN ('schedule', 'event')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowTriggerDelivery", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("DeliveryKey")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TriggerId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("AccountId", "DeliveryKey");

                    b.HasIndex("AccountId", "TriggerId", "CreatedAt");

                    b.ToTable("workflow_trigger_deliveries", (string)null);
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextAgentEventDelivery", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Id")
                        .HasMaxLength(69)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("Cursor")
                        .HasColumnType("BIGINT");

                    b.Property<string>("EventEnvelopeJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EventId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("LastStatusAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("MessageId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("Sequence")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<string>("SubscriptionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TurnId")
                        .IsRequired()
                        .HasMaxLength(68)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("AccountId", "Id");

                    b.HasIndex("AccountId", "Status", "UpdatedAt")
                        .HasDatabaseName("IX_wf_vnext_aed_acct_status_updated");

                    b.HasIndex("AccountId", "SubscriptionId", "Cursor")
                        .IsUnique()
                        .HasDatabaseName("IX_wf_vnext_aed_acct_sub_cursor");

                    b.ToTable("workflow_vnext_agent_event_deliveries", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_agent_event_deliveries_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Id\") = 69 AND substr(\"Id\", 1, 5) = 'wfev_' AND length(\"SubscriptionId\") BETWEEN 8 AND 200 AND length(\"EventId\") BETWEEN 1 AND 200 AND \"Cursor\" > 0 AND length(\"EventEnvelopeJson\") <= 1048576 AND length(\"TurnId\") = 68 AND substr(\"TurnId\", 1, 4) = 'wft_' AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_workflow_vnext_agent_event_deliveries_status", "\"Status\" IN ('pending', 'accepted', 'started', 'completed', 'outcome-unknown', 'rejected', 'blocked')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextAgentEventSubscription", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AgentId")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<string>("AuthorityProfileJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("BoundLockHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("BuildProfileId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsumerWorkerId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ContractRef")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("Cursor")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ExecutionEnvironmentId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("GrantApplicationId")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<string>("GrantClientDeviceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("GrantPrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("GrantedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("InstructionTemplate")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<int>("LastDeliveredCursor")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("LeaseExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("LeaseOwner")
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("OutputArtifactId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OwnershipSignalFamily")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OwnershipSignalKey")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OwnershipSignalVersion")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PayloadMappingJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("RevokedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("SessionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceDefinitionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceEventType")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("SourceSchemaVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SourceVersionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("AccountId", "Id");

                    b.HasIndex("AccountId", "SessionId", "Status")
                        .HasDatabaseName("IX_wf_vnext_aes_acct_sess_status");

                    b.HasIndex("AccountId", "Status", "UpdatedAt")
                        .HasDatabaseName("IX_wf_vnext_aes_acct_status_updated");

                    b.HasIndex("AccountId", "SourceVersionId", "SourceEventType", "SourceSchemaVersion", "SessionId")
                        .IsUnique()
                        .HasDatabaseName("IX_wf_vnext_agent_event_subscription_active_identity")
                        .HasFilter("\"Status\" = 'active'");

                    b.ToTable("workflow_vnext_agent_event_subscriptions", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_agent_event_subscriptions_identity", "length(\"Id\") BETWEEN 8 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"SourceVersionId\") BETWEEN 6 AND 200 AND length(\"SourceDefinitionId\") BETWEEN 6 AND 200 AND length(\"SourceEventType\") BETWEEN 1 AND 200 AND \"SourceSchemaVersion\" > 0 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200 AND \"TargetId\" = \"ExecutionEnvironmentId\" AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"AgentId\") BETWEEN 1 AND 120 AND length(\"GrantPrincipalId\") BETWEEN 1 AND 200 AND length(\"GrantClientDeviceId\") BETWEEN 1 AND 200 AND \"GrantApplicationId\" = 'app.dramenex-workflow-designer' AND length(\"InstructionTemplate\") BETWEEN 1 AND 4000 AND length(\"PayloadMappingJson\") <= 32768 AND \"Cursor\" >= 0 AND \"GrantedAt\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_workflow_vnext_agent_event_subscriptions_lease", "(\"LeaseOwner\" IS NULL AND \"LeaseExpiresAt\" IS NULL) OR (\"LeaseOwner\" IS NOT NULL AND \"LeaseExpiresAt\" IS NOT NULL)");

                            t.HasCheckConstraint("CK_workflow_vnext_agent_event_subscriptions_status", "\"Status\" IN ('active', 'revoked', 'blocked', 'expired') AND ((\"Status\" = 'revoked' AND \"RevokedAt\" IS NOT NULL) OR (\"Status\" <> 'revoked' AND \"RevokedAt\" IS NULL))");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDefinition", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ArchivedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Description")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<long>("LastDebugRunNumber")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("BIGINT")
                        .HasDefaultValue(0L);

                    b.Property<string>("LegacyCatalogId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("LifecycleStatus")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Slug")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("TemplateId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

                    b.HasIndex("AccountId", "WorkspaceId", "Slug")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_definitions_AccountId_WorkspaceId_Slug");

                    b.ToTable("workflow_vnext_definitions", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_definitions_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wdef_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200 AND length(\"Slug\") BETWEEN 1 AND 80");

                            t.HasCheckConstraint("CK_workflow_vnext_definitions_lifecycle", "\"LifecycleStatus\" IN ('active', 'archived', 'deleted')");

                            t.HasCheckConstraint("CK_workflow_vnext_definitions_revision", "\"Revision\" >= 1 AND length(\"Name\") BETWEEN 1 AND 200 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraft", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DefinitionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("GraphJson")
                        .IsRequired()
                        .HasMaxLength(262144)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "DefinitionId")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_drafts_AccountId_DefinitionId");

                    b.ToTable("workflow_vnext_drafts", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_drafts_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'wdraft_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"DefinitionId\") BETWEEN 6 AND 200 AND substr(\"DefinitionId\", 1, 5) = 'wdef_'");

                            t.HasCheckConstraint("CK_workflow_vnext_drafts_revision", "\"Revision\" >= 1 AND length(\"GraphJson\") BETWEEN 2 AND 262144");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraftExecutionSource", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AdmissionCommandId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AdmissionFingerprint")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContentHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("CreatedByApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedByPrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("DefinitionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("DraftId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("DraftRevision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ExtensionBindingsJson")
                        .IsRequired()
                        .HasMaxLength(2097152)
                        .HasColumnType("TEXT");

                    b.Property<string>("GraphJson")
                        .IsRequired()
                        .HasMaxLength(262144)
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceInputSchemaJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("OutputSchemaJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("PermissionsJson")
                        .IsRequired()
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RunInputSchemaJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("RuntimeJson")
                        .HasMaxLength(16384)
                        .HasColumnType("TEXT");

                    b.Property<string>("StateSchemaJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "CreatedByPrincipalId", "AdmissionCommandId")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_draft_execution_sources_AccountId_CreatedByPrincipalId_AdmissionCommandId");

                    b.HasIndex("AccountId", "DraftId", "DefinitionId");

                    b.HasIndex("AccountId", "DefinitionId", "DraftId", "DraftRevision")
                        .HasDatabaseName("IX_workflow_vnext_draft_execution_sources_AccountId_DefinitionId_DraftId_DraftRevision");

                    b.ToTable("workflow_vnext_draft_execution_sources", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_draft_execution_sources_identity", "length(\"Id\") BETWEEN 8 AND 64 AND substr(\"Id\", 1, 7) = 'wdsnap_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"DefinitionId\") BETWEEN 6 AND 200 AND substr(\"DefinitionId\", 1, 5) = 'wdef_' AND length(\"DraftId\") BETWEEN 8 AND 200 AND substr(\"DraftId\", 1, 7) = 'wdraft_' AND length(\"ContentHash\") = 64");

                            t.HasCheckConstraint("CK_workflow_vnext_draft_execution_sources_schema_json", "(\"RuntimeJson\" IS NULL OR length(\"RuntimeJson\") BETWEEN 2 AND 16384) AND (\"InstanceInputSchemaJson\" IS NULL OR length(\"InstanceInputSchemaJson\") BETWEEN 2 AND 8000) AND (\"RunInputSchemaJson\" IS NULL OR length(\"RunInputSchemaJson\") BETWEEN 2 AND 8000) AND (\"OutputSchemaJson\" IS NULL OR length(\"OutputSchemaJson\") BETWEEN 2 AND 8000) AND (\"StateSchemaJson\" IS NULL OR length(\"StateSchemaJson\") BETWEEN 2 AND 8000)");

                            t.HasCheckConstraint("CK_workflow_vnext_draft_execution_sources_snapshot", "\"DraftRevision\" >= 1 AND length(\"GraphJson\") BETWEEN 2 AND 262144 AND length(\"PermissionsJson\") BETWEEN 2 AND 8000 AND length(\"ExtensionBindingsJson\") BETWEEN 2 AND 2097152 AND length(\"CreatedByPrincipalId\") BETWEEN 1 AND 200 AND length(\"CreatedByApplicationId\") BETWEEN 1 AND 200 AND length(\"AdmissionCommandId\") BETWEEN 1 AND 200 AND length(\"AdmissionFingerprint\") = 64 AND \"CreatedAt\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraftRevision", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DefinitionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("DraftId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("GraphJson")
                        .IsRequired()
                        .HasMaxLength(262144)
                        .HasColumnType("TEXT");

                    b.Property<long>("Revision")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "DraftId", "Revision")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_draft_revisions_AccountId_DraftId_Revision");

                    b.ToTable("workflow_vnext_draft_revisions", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_draft_revisions_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wdrev_' AND length(\"AccountId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_workflow_vnext_draft_revisions_revision", "\"Revision\" >= 1 AND length(\"GraphJson\") BETWEEN 2 AND 262144");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraftStateItem", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NamespaceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Key")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ValueJson")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<long>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("AccountId", "NamespaceId", "Key");

                    b.ToTable("workflow_vnext_draft_state_items", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_draft_state_items_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"NamespaceId\") BETWEEN 7 AND 200 AND length(\"Key\") BETWEEN 1 AND 80 AND \"Version\" >= 1 AND \"UpdatedAt\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraftStateNamespace", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionSourceId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionSourceKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<long>("MigratedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SchemaJson")
                        .IsRequired()
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<int>("SchemaVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "RunId")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_draft_state_namespaces_AccountId_RunId");

                    b.HasIndex("AccountId", "RunId", "ExecutionSourceKind", "ExecutionSourceId")
                        .HasDatabaseName("IX_workflow_vnext_draft_state_namespaces_run_source");

                    b.ToTable("workflow_vnext_draft_state_namespaces", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_draft_state_namespaces_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wvdns_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND \"ExecutionSourceKind\" = 'draft-snapshot' AND length(\"ExecutionSourceId\") BETWEEN 8 AND 64 AND substr(\"ExecutionSourceId\", 1, 7) = 'wdsnap_' AND \"SchemaVersion\" >= 1 AND \"MigratedAt\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextEventDelivery", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("DeliveryKey")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("EventId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TriggerId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("AccountId", "DeliveryKey");

                    b.HasIndex("AccountId", "RunId");

                    b.HasIndex("AccountId", "TriggerId", "CreatedAt");

                    b.ToTable("workflow_vnext_event_deliveries", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_event_deliveries_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"DeliveryKey\") = 64 AND length(\"TriggerId\") BETWEEN 8 AND 200 AND length(\"EventId\") BETWEEN 1 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND \"CreatedAt\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextExtensionNodeBinding", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConfigurationJson")
                        .IsRequired()
                        .HasMaxLength(65536)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContributionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DefinitionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ETag")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("InputSchemaJson")
                        .IsRequired()
                        .HasMaxLength(65536)
                        .HasColumnType("TEXT");

                    b.Property<string>("NodeId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("OutputSchemaJson")
                        .IsRequired()
                        .HasMaxLength(65536)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageDigest")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageVersion")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SecretSlotsJson")
                        .IsRequired()
                        .HasMaxLength(8192)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "DefinitionId", "NodeId")
                        .IsUnique();

                    b.ToTable("workflow_vnext_extension_node_bindings", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_extension_node_bindings_revision", "\"Revision\" >= 1");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextGraphWaitSet", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ActiveGroupId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ExecutionSourceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionSourceKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<int>("ExpectedWaitCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("InstanceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("IterationId")
                        .HasColumnType("TEXT");

                    b.Property<string>("NodeId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("NodeStateId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourceSetHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("RetentionExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("VersionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowRunId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "RunId", "Status")
                        .IsUnique()
                        .HasDatabaseName("IX_wf_vnext_graph_wait_active")
                        .HasFilter("\"Status\" = 'waiting'");

                    b.HasIndex("AccountId", "Status", "RetentionExpiresAt")
                        .HasDatabaseName("IX_wf_vnext_graph_wait_retention");

                    b.HasIndex("AccountId", "RunId", "ExecutionSourceKind", "ExecutionSourceId")
                        .HasDatabaseName("IX_wf_vnext_graph_wait_run_source");

                    b.ToTable("workflow_vnext_graph_wait_sets", null, t =>
                        {
                            t.HasCheckConstraint("CK_wf_vnext_graph_wait_sets_execution_source", "(\"ExecutionSourceKind\" = 'published-version' AND \"ExecutionSourceId\" = \"VersionId\" AND \"InstanceId\" IS NOT NULL AND \"VersionId\" IS NOT NULL) OR (\"ExecutionSourceKind\" = 'draft-snapshot' AND \"InstanceId\" IS NULL AND \"VersionId\" IS NULL)");

                            t.HasCheckConstraint("CK_wf_vnext_graph_wait_sets_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wgset_' AND length(\"AccountId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_wf_vnext_graph_wait_sets_state", "\"Status\" IN ('waiting', 'resuming', 'resumed', 'cancelled', 'superseded', 'completed') AND \"ExpectedWaitCount\" BETWEEN 1 AND 256 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextHumanTask", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContinuationInputJson")
                        .HasMaxLength(262144)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContinuationNodeId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int?>("ContinuationRunRevision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CreateKey")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("ExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("InstanceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NodeId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("RecordJson")
                        .IsRequired()
                        .HasMaxLength(262144)
                        .HasColumnType("TEXT");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "CreateKey")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_human_tasks_AccountId_CreateKey");

                    b.HasIndex("AccountId", "Status", "ExpiresAt")
                        .HasDatabaseName("IX_workflow_vnext_human_tasks_AccountId_Status_ExpiresAt");

                    b.HasIndex("AccountId", "RunId", "NodeId", "CreatedAt")
                        .HasDatabaseName("IX_workflow_vnext_human_tasks_AccountId_RunId_NodeId_CreatedAt");

                    b.HasIndex("AccountId", "RunId", "Status", "ContinuationRunRevision")
                        .HasDatabaseName("IX_workflow_vnext_human_tasks_AccountId_RunId_Status_ContinuationRunRevision");

                    b.ToTable("workflow_vnext_human_tasks", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_human_tasks_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'whtask_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") >= 6 AND \"Version\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_workflow_vnext_human_tasks_status", "\"Status\" IN ('pending', 'resolved', 'expired', 'cancelled')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextHumanTaskAdmission", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Id")
                        .HasColumnType("TEXT");

                    b.Property<int>("Paused")
                        .HasColumnType("INTEGER");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("AccountId", "InstanceId");

                    b.ToTable("workflow_vnext_human_task_admissions", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_human_task_admissions_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND \"UpdatedAt\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConcurrencyJson")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DefinitionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("DesiredState")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceInputsJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<long>("LastRunNumber")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("BIGINT")
                        .HasDefaultValue(0L);

                    b.Property<string>("LegacyWorkflowId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("LifecycleStatus")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("ObservedState")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Slug")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("VersionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "DefinitionId");

                    b.HasIndex("AccountId", "VersionId")
                        .HasDatabaseName("IX_workflow_vnext_instances_AccountId_VersionId");

                    b.HasIndex("AccountId", "WorkspaceId", "Slug")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_instances_AccountId_WorkspaceId_Slug");

                    b.ToTable("workflow_vnext_instances", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_instances_desired", "\"DesiredState\" IN ('configured', 'invalid', 'starting', 'running', 'paused', 'stopping', 'stopped', 'degraded', 'failed', 'awaiting-recovery') AND (\"ObservedState\" IS NULL OR \"ObservedState\" IN ('configured', 'invalid', 'starting', 'running', 'paused', 'stopping', 'stopped', 'degraded', 'failed', 'awaiting-recovery'))");

                            t.HasCheckConstraint("CK_workflow_vnext_instances_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'winst_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"DefinitionId\") BETWEEN 6 AND 200 AND substr(\"DefinitionId\", 1, 5) = 'wdef_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_' AND length(\"Slug\") BETWEEN 1 AND 80");

                            t.HasCheckConstraint("CK_workflow_vnext_instances_lifecycle", "\"LifecycleStatus\" IN ('active', 'archived', 'deleted')");

                            t.HasCheckConstraint("CK_workflow_vnext_instances_revision", "\"Revision\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstanceTrigger", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ChangeKind")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Collection")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsentApplicationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ConsentedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ConsentedByPrincipalId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Cron")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("CursorJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("FilterJson")
                        .HasMaxLength(4096)
                        .HasColumnType("TEXT");

                    b.Property<string>("InputSchemaJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Observation")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("PublisherEventType")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PublisherPackageDigest")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("PublisherPackageId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int?>("PublisherSchemaVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PublisherScope")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("ScheduleJson")
                        .HasMaxLength(16000)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceConfigJson")
                        .HasMaxLength(16000)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceKind")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Timezone")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "InstanceId")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_triggers_AccountId_InstanceId");

                    b.ToTable("workflow_vnext_instance_triggers", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_triggers_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'witrig_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_'");

                            t.HasCheckConstraint("CK_workflow_vnext_triggers_kind", "\"Kind\" IN ('manual', 'schedule', 'event')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstanceVersionBinding", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("BindingKind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("BoundAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("FromVersionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PreviousVersionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("VersionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "VersionId");

                    b.HasIndex("AccountId", "InstanceId", "BoundAt")
                        .HasDatabaseName("IX_workflow_vnext_bindings_AccountId_InstanceId_BoundAt");

                    b.ToTable("workflow_vnext_instance_version_bindings", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_bindings_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wbind_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_'");

                            t.HasCheckConstraint("CK_workflow_vnext_bindings_kind", "\"BindingKind\" IN ('bind', 'migrate', 'clone', 'rollback') AND \"BoundAt\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextLifecycleHold", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("CursorJson")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("DescriptorDigest")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DescriptorFacts")
                        .HasColumnType("TEXT");

                    b.Property<string>("DetailsJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<long?>("DueAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("HoldKind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Message")
                        .HasColumnType("TEXT");

                    b.Property<long?>("ReleasedAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("WorkId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "InstanceId", "Status")
                        .HasDatabaseName("IX_workflow_vnext_lifecycle_holds_AccountId_InstanceId_Status");

                    b.HasIndex("AccountId", "InstanceId", "WorkKind", "WorkId")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_lifecycle_holds_AccountId_InstanceId_Work");

                    b.ToTable("workflow_vnext_lifecycle_holds", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_lifecycle_holds_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wlch_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"WorkId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_workflow_vnext_lifecycle_holds_kind", "\"WorkKind\" IN ('schedule', 'event-cursor', 'queued-run', 'wait', 'human-task', 'active-node', 'service') AND \"HoldKind\" IN ('pause', 'stop', 'none') AND \"Status\" IN ('open', 'held', 'released', 'cancelled', 'draining') AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextLifecycleTransition", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Actor")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Command")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("CommandId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConfigurationEtag")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("FromActual")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FromDesired")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("FromObserved")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<int>("Idempotent")
                        .HasColumnType("INTEGER");

                    b.Property<string>("InstanceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("LifecycleScope")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Message")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RequestedBy")
                        .HasColumnType("TEXT");

                    b.Property<string>("ToActual")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ToDesired")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ToObserved")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkSnapshotJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "InstanceId", "CommandId")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_lifecycle_transitions_AccountId_InstanceId_CommandId")
                        .HasFilter("\"CommandId\" IS NOT NULL");

                    b.HasIndex("AccountId", "InstanceId", "CreatedAt")
                        .HasDatabaseName("IX_workflow_vnext_lifecycle_transitions_AccountId_InstanceId_CreatedAt");

                    b.ToTable("workflow_vnext_lifecycle_transitions", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_lifecycle_transitions_command", "\"Command\" IN ('start-instance', 'stop-instance', 'pause-instance', 'resume-instance', 'run-now', 'cancel-run', 'restart-service', 'reconcile') AND \"FromDesired\" IN ('configured', 'invalid', 'starting', 'running', 'paused', 'stopping', 'stopped', 'degraded', 'failed', 'awaiting-recovery') AND \"ToDesired\" IN ('configured', 'invalid', 'starting', 'running', 'paused', 'stopping', 'stopped', 'degraded', 'failed', 'awaiting-recovery') AND \"CreatedAt\" >= 0 AND \"Idempotent\" IN (0, 1)");

                            t.HasCheckConstraint("CK_workflow_vnext_lifecycle_transitions_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wlct_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_'");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextLogRecord", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AttemptId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CausationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CorrelationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DefinitionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("DueAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("EventKind")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionSourceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionSourceKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<long>("ExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("FieldsJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Level")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Message")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("NodeId")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Redaction")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("VersionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "ExpiresAt")
                        .HasDatabaseName("IX_workflow_vnext_log_records_AccountId_ExpiresAt");

                    b.HasIndex("AccountId", "Level", "CreatedAt")
                        .HasDatabaseName("IX_workflow_vnext_log_records_AccountId_Level_CreatedAt");

                    b.HasIndex("AccountId", "RunId", "Sequence")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_log_records_AccountId_RunId_Sequence");

                    b.HasIndex("AccountId", "InstanceId", "CreatedAt", "Id")
                        .HasDatabaseName("IX_workflow_vnext_log_records_AccountId_InstanceId_CreatedAt");

                    b.HasIndex("AccountId", "RunId", "ExecutionSourceKind", "ExecutionSourceId");

                    b.ToTable("workflow_vnext_log_records", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_log_records_execution_source", "(\"ExecutionSourceKind\" = 'published-version' AND \"VersionId\" IS NOT NULL AND \"InstanceId\" IS NOT NULL AND \"ExecutionSourceId\" = \"VersionId\" AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_' AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_') OR (\"ExecutionSourceKind\" = 'draft-snapshot' AND \"VersionId\" IS NULL AND \"InstanceId\" IS NULL AND length(\"ExecutionSourceId\") BETWEEN 8 AND 64 AND substr(\"ExecutionSourceId\", 1, 7) = 'wdsnap_')");

                            t.HasCheckConstraint("CK_workflow_vnext_log_records_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wlog_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_'");

                            t.HasCheckConstraint("CK_workflow_vnext_log_records_level", "\"Level\" IN ('trace', 'debug', 'information', 'warning', 'error') AND \"Source\" IN ('lifecycle', 'log-node') AND \"EventKind\" IN ('run-queued', 'run-started', 'run-completed', 'run-cancelled', 'node-queued', 'node-started', 'node-progress', 'node-completed', 'node-failed', 'node-cancelled', 'retry-scheduled', 'wait-scheduled', 'wait-due', 'human-pending', 'human-resolved', 'trigger-received', 'service-health', 'log-node') AND \"Sequence\" >= 1 AND length(\"Message\") BETWEEN 1 AND 2000 AND \"CreatedAt\" >= 0 AND \"ExpiresAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextLogWindow", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RunId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("WindowStart")
                        .HasColumnType("BIGINT");

                    b.Property<int>("Count")
                        .HasColumnType("INTEGER");

                    b.HasKey("AccountId", "RunId", "WindowStart");

                    b.ToTable("workflow_vnext_log_windows", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_log_windows_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND \"WindowStart\" >= 0 AND \"Count\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextMafCheckpoint", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RunId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CheckpointId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CheckpointJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("ParentCheckpointId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("AccountId", "RunId", "SessionId", "CheckpointId");

                    b.HasIndex("AccountId", "RunId", "SessionId", "CreatedAt")
                        .HasDatabaseName("IX_workflow_vnext_maf_checkpoints_RunOrder");

                    b.ToTable("workflow_vnext_maf_checkpoints", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_maf_checkpoints_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"CheckpointId\") BETWEEN 1 AND 200 AND (\"ParentCheckpointId\" IS NULL OR length(\"ParentCheckpointId\") BETWEEN 1 AND 200) AND length(\"CheckpointJson\") BETWEEN 2 AND 1048576 AND \"CreatedAt\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextNodeAttempt", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("AttemptNumber")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ErrorJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<long?>("FinishedAt")
                        .HasColumnType("BIGINT");

                    b.Property<int?>("NativeSourcePreparationMachineCredentialVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NativeSourcePreparationReceiptDigest")
                        .HasMaxLength(71)
                        .HasColumnType("TEXT");

                    b.Property<string>("NativeSourcePreparationReceiptJson")
                        .HasMaxLength(131072)
                        .HasColumnType("TEXT");

                    b.Property<long?>("NativeSourcePreparationValidatedAtUnixMilliseconds")
                        .HasColumnType("BIGINT");

                    b.Property<string>("NodeId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("Outcome")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("OutputJson")
                        .HasMaxLength(262144)
                        .HasColumnType("TEXT");

                    b.Property<int?>("RetryIteration")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RetryScheduleId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "RunId", "NodeId", "AttemptNumber")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_attempts_AccountId_RunId_NodeId_AttemptNumber");

                    b.HasIndex("AccountId", "RunId", "RetryScheduleId", "RetryIteration", "NodeId")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_attempts_retry_group_member")
                        .HasFilter("\"RetryScheduleId\" IS NOT NULL AND \"RetryIteration\" IS NOT NULL");

                    b.ToTable("workflow_vnext_node_attempts", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_node_attempts_identity", "length(\"Id\") BETWEEN 10 AND 200 AND substr(\"Id\", 1, 9) = 'wattempt_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND length(\"NodeId\") BETWEEN 1 AND 80");

                            t.HasCheckConstraint("CK_workflow_vnext_node_attempts_native_source_preparation_receipt", "(\"NativeSourcePreparationReceiptJson\" IS NULL AND \"NativeSourcePreparationReceiptDigest\" IS NULL AND \"NativeSourcePreparationValidatedAtUnixMilliseconds\" IS NULL AND \"NativeSourcePreparationMachineCredentialVersion\" IS NULL) OR (\"NativeSourcePreparationReceiptJson\" IS NOT NULL AND length(\"NativeSourcePreparationReceiptJson\") BETWEEN 2 AND 131072 AND \"NativeSourcePreparationReceiptDigest\" IS NOT NULL AND length(\"NativeSourcePreparationReceiptDigest\") = 71 AND substr(\"NativeSourcePreparationReceiptDigest\", 1, 7) = 'sha256:' AND substr(\"NativeSourcePreparationReceiptDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND ((\"NativeSourcePreparationValidatedAtUnixMilliseconds\" IS NULL AND \"NativeSourcePreparationMachineCredentialVersion\" IS NULL) OR (\"NativeSourcePreparationValidatedAtUnixMilliseconds\" IS NOT NULL AND \"NativeSourcePreparationMachineCredentialVersion\" IS NOT NULL AND \"NativeSourcePreparationValidatedAtUnixMilliseconds\" > 0 AND \"NativeSourcePreparationMachineCredentialVersion\" > 0)))");

                            t.HasCheckConstraint("CK_workflow_vnext_node_attempts_number", "\"AttemptNumber\" >= 1 AND (\"Outcome\" IS NULL OR \"Outcome\" IN ('success', 'failed', 'cancelled', 'skipped', 'timed-out', 'denied', 'outcome-unknown', 'suppressed', 'effect-started'))");

                            t.HasCheckConstraint("CK_workflow_vnext_node_attempts_state", "\"State\" IN ('queued', 'running', 'awaiting-human-input', 'waiting', 'retry-scheduled', 'succeeded', 'failed', 'cancelled', 'skipped', 'timed-out', 'denied', 'outcome-unknown')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextNotificationAction", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("BindingVersion")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("ChoiceId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DeepLink")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<long>("ExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NotificationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ResolvedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("SourceApplicationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourcePrincipalId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("TaskId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("TaskVersion")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("TokenHash")
                        .IsUnique()
                        .HasDatabaseName("UX_workflow_vnext_notification_actions_TokenHash");

                    b.HasIndex("AccountId", "NotificationId", "ChoiceId")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_notification_actions_AccountId_NotificationId_ChoiceId");

                    b.HasIndex("AccountId", "TaskId", "State")
                        .HasDatabaseName("IX_workflow_vnext_notification_actions_AccountId_TaskId_State");

                    b.HasIndex("AccountId", "SourceApplicationId", "IdempotencyKey", "ChoiceId")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_notification_actions_AccountId_Source_Idempotency_Choice");

                    b.ToTable("workflow_vnext_notification_actions", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_notification_actions_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'ntact_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"NotificationId\") BETWEEN 5 AND 200 AND substr(\"NotificationId\", 1, 4) = 'ntf_' AND length(\"TaskId\") BETWEEN 8 AND 200 AND substr(\"TaskId\", 1, 7) = 'whtask_' AND length(\"ChoiceId\") BETWEEN 1 AND 80 AND length(\"TokenHash\") = 64 AND \"TaskVersion\" >= 1 AND \"BindingVersion\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_workflow_vnext_notification_actions_state", "\"State\" IN ('active', 'resolved', 'expired', 'revoked')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextNotificationActionGrant", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ActionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ChoiceId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("ExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("IssuedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("NotificationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("RevokedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("TaskId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("TaskVersion")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("TokenHash")
                        .IsUnique()
                        .HasDatabaseName("UX_workflow_vnext_notification_action_grants_TokenHash");

                    b.HasIndex("AccountId", "ActionId", "State")
                        .HasDatabaseName("IX_workflow_vnext_notification_action_grants_AccountId_ActionId_State");

                    b.HasIndex("AccountId", "TaskId", "State")
                        .HasDatabaseName("IX_workflow_vnext_notification_action_grants_AccountId_TaskId_State");

                    b.ToTable("workflow_vnext_notification_action_grants", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_notification_action_grants_identity", "length(\"Id\") BETWEEN 10 AND 200 AND substr(\"Id\", 1, 8) = 'ntgrant_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ActionId\") BETWEEN 8 AND 200 AND substr(\"ActionId\", 1, 6) = 'ntact_' AND length(\"NotificationId\") BETWEEN 5 AND 200 AND substr(\"NotificationId\", 1, 4) = 'ntf_' AND length(\"TaskId\") BETWEEN 8 AND 200 AND substr(\"TaskId\", 1, 7) = 'whtask_' AND length(\"ChoiceId\") BETWEEN 1 AND 80 AND length(\"TokenHash\") = 64 AND \"TaskVersion\" >= 1 AND \"IssuedAt\" >= 0 AND \"ExpiresAt\" > \"IssuedAt\" AND \"UpdatedAt\" >= \"IssuedAt\"");

                            t.HasCheckConstraint("CK_workflow_vnext_notification_action_grants_state", "\"State\" IN ('active', 'expired', 'revoked')");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedExtensionNodeBinding", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("BindingId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConfigurationJson")
                        .IsRequired()
                        .HasMaxLength(65536)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContributionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("InputSchemaJson")
                        .IsRequired()
                        .HasMaxLength(65536)
                        .HasColumnType("TEXT");

                    b.Property<string>("NodeId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("OutputSchemaJson")
                        .IsRequired()
                        .HasMaxLength(65536)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageDigest")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageVersion")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("SecretSlotsJson")
                        .IsRequired()
                        .HasMaxLength(8192)
                        .HasColumnType("TEXT");

                    b.Property<string>("VersionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "VersionId", "NodeId")
                        .IsUnique();

                    b.ToTable("workflow_vnext_published_extension_node_bindings", (string)null);
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedVersion", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContentHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DefinitionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("GraphJson")
                        .IsRequired()
                        .HasMaxLength(262144)
                        .HasColumnType("TEXT");

                    b.Property<int>("Immutable")
                        .HasColumnType("INTEGER");

                    b.Property<string>("InstanceInputSchemaJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("OutputSchemaJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("PermissionsJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RunInputSchemaJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("RuntimeJson")
                        .HasMaxLength(16384)
                        .HasColumnType("TEXT");

                    b.Property<string>("StateSchemaJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<long>("VersionNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "ContentHash")
                        .HasDatabaseName("IX_workflow_vnext_versions_AccountId_ContentHash");

                    b.HasIndex("AccountId", "DefinitionId", "VersionNumber")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_versions_AccountId_DefinitionId_VersionNumber");

                    b.ToTable("workflow_vnext_published_versions", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_published_versions_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wver_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"DefinitionId\") BETWEEN 6 AND 200 AND substr(\"DefinitionId\", 1, 5) = 'wdef_'");

                            t.HasCheckConstraint("CK_workflow_vnext_published_versions_immutable", "\"Immutable\" = 1 AND \"VersionNumber\" >= 1 AND length(\"ContentHash\") = 64 AND length(\"GraphJson\") BETWEEN 2 AND 262144 AND (\"RuntimeJson\" IS NULL OR length(\"RuntimeJson\") BETWEEN 2 AND 16384)");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextRetrySchedule", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AttemptId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("AttemptNumber")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ClaimedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long?>("CompletedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("DeadlineAt")
                        .HasColumnType("BIGINT");

                    b.Property<long?>("DueAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("EffectStatus")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("FailedAttemptId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("FailedNodeId")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("FirstAttemptAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("MaxAttempts")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NodeId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("PolicyJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Reason")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<int>("Released")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetNodeId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("VersionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "IdempotencyKey")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_retry_schedules_AccountId_IdempotencyKey");

                    b.HasIndex("AccountId", "Status", "DueAt")
                        .HasDatabaseName("IX_workflow_vnext_retry_schedules_AccountId_Status_DueAt");

                    b.HasIndex("AccountId", "RunId", "NodeId", "AttemptNumber")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_retry_schedules_AccountId_RunId_NodeId_AttemptNumber");

                    b.ToTable("workflow_vnext_retry_schedules", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_retry_schedules_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'wretry_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND length(\"NodeId\") BETWEEN 1 AND 80 AND length(\"TargetNodeId\") BETWEEN 1 AND 80 AND length(\"IdempotencyKey\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_workflow_vnext_retry_schedules_status", "\"Status\" IN ('scheduled', 'claimed', 'released', 'completed', 'cancelled', 'exhausted') AND \"EffectStatus\" IN ('none', 'claimed', 'completed', 'skipped') AND \"AttemptNumber\" >= 1 AND \"MaxAttempts\" >= 1 AND \"MaxAttempts\" <= 20 AND \"DueAt\" >= 0 AND \"FirstAttemptAt\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND \"Released\" IN (0, 1)");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextRun", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Cause")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DraftExecutionSourceId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ExecutionLeaseExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ExecutionOwner")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionSourceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionSourceKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<long?>("FinishedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("InputSnapshotJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceInputsSnapshotJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("LegacyRunId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Outcome")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ParentActivationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResultJson")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<long>("RunNumber")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("BIGINT")
                        .HasDefaultValue(0L);

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<long?>("SubworkflowParentAttemptNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SubworkflowParentExecutionSourceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("SubworkflowParentExecutionSourceKind")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("SubworkflowParentNodeId")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("SubworkflowParentRunId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TriggerKind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("VersionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "DraftExecutionSourceId");

                    b.HasIndex("AccountId", "VersionId");

                    b.HasIndex("InstanceId", "RunNumber")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_runs_InstanceId_RunNumber");

                    b.HasIndex("AccountId", "InstanceId", "UpdatedAt")
                        .HasDatabaseName("IX_workflow_vnext_runs_AccountId_InstanceId_UpdatedAt");

                    b.HasIndex("AccountId", "SubworkflowParentRunId", "SubworkflowParentNodeId", "SubworkflowParentAttemptNumber")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_runs_subworkflow_parent_attempt")
                        .HasFilter("\"SubworkflowParentRunId\" IS NOT NULL");

                    b.ToTable("workflow_vnext_runs", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_runs_execution_source", "(\"ExecutionSourceKind\" = 'published-version' AND \"ExecutionSourceId\" = \"VersionId\" AND \"DraftExecutionSourceId\" IS NULL AND \"TriggerKind\" <> 'draft-debug') OR (\"ExecutionSourceKind\" = 'draft-snapshot' AND \"ExecutionSourceId\" = \"DraftExecutionSourceId\" AND \"DraftExecutionSourceId\" IS NOT NULL AND \"TriggerKind\" = 'draft-debug')");

                            t.HasCheckConstraint("CK_workflow_vnext_runs_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wrun_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND ((\"ExecutionSourceKind\" = 'published-version' AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_') OR (\"ExecutionSourceKind\" = 'draft-snapshot' AND \"InstanceId\" IS NULL AND \"VersionId\" IS NULL))");

                            t.HasCheckConstraint("CK_workflow_vnext_runs_state", "\"State\" IN ('queued', 'running', 'awaiting-human-input', 'waiting', 'retry-scheduled', 'succeeded', 'failed', 'cancelled', 'skipped', 'timed-out', 'denied', 'outcome-unknown')");

                            t.HasCheckConstraint("CK_workflow_vnext_runs_subworkflow_parent", "(\"SubworkflowParentRunId\" IS NULL AND \"SubworkflowParentNodeId\" IS NULL AND \"SubworkflowParentAttemptNumber\" IS NULL AND \"SubworkflowParentExecutionSourceKind\" IS NULL AND \"SubworkflowParentExecutionSourceId\" IS NULL) OR (\"TriggerKind\" = 'sub-workflow' AND \"SubworkflowParentRunId\" IS NOT NULL AND length(\"SubworkflowParentRunId\") BETWEEN 6 AND 200 AND substr(\"SubworkflowParentRunId\", 1, 5) = 'wrun_' AND \"SubworkflowParentNodeId\" IS NOT NULL AND length(\"SubworkflowParentNodeId\") BETWEEN 1 AND 80 AND \"SubworkflowParentAttemptNumber\" IS NOT NULL AND \"SubworkflowParentAttemptNumber\" >= 1 AND \"SubworkflowParentExecutionSourceKind\" IS NOT NULL AND \"SubworkflowParentExecutionSourceKind\" = 'published-version' AND \"SubworkflowParentExecutionSourceId\" IS NOT NULL AND length(\"SubworkflowParentExecutionSourceId\") BETWEEN 6 AND 200 AND substr(\"SubworkflowParentExecutionSourceId\", 1, 5) = 'wver_')");

                            t.HasCheckConstraint("CK_workflow_vnext_runs_trigger", "\"TriggerKind\" IN ('manual', 'schedule', 'event', 'sub-workflow', 'service-event', 'draft-debug') AND \"Revision\" >= 1");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextSchedule", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DefinitionHash")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<long>("FenceGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<string>("InstanceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("LastFireAt")
                        .HasColumnType("BIGINT");

                    b.Property<long?>("LeaseExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("LeaseOwner")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("NextFireAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ScheduleId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ScheduleJson")
                        .IsRequired()
                        .HasMaxLength(16000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("VersionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "VersionId")
                        .HasDatabaseName("IX_workflow_vnext_schedules_AccountId_VersionId");

                    b.HasIndex("AccountId", "InstanceId", "ScheduleId")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_schedules_AccountId_InstanceId_ScheduleId");

                    b.HasIndex("AccountId", "Status", "NextFireAt")
                        .HasDatabaseName("IX_workflow_vnext_schedules_AccountId_Status_NextFireAt");

                    b.ToTable("workflow_vnext_schedules", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_schedules_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wsked_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 6 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_' AND length(\"ScheduleId\") BETWEEN 1 AND 200 AND length(\"DefinitionHash\") BETWEEN 1 AND 80");

                            t.HasCheckConstraint("CK_workflow_vnext_schedules_state", "\"Status\" IN ('enabled', 'paused', 'disabled') AND \"FenceGeneration\" >= 0 AND (\"NextFireAt\" IS NULL OR \"NextFireAt\" >= 0) AND (\"LastFireAt\" IS NULL OR \"LastFireAt\" >= 0) AND (\"LeaseExpiresAt\" IS NULL OR \"LeaseExpiresAt\" >= 0) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextServiceActivation", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CheckpointJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("CursorJson")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("DesiredState")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<long>("EmittedEventCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Health")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("LastErrorJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<long?>("LastEventAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("LastEventId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("LeaseExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("LeaseGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LeaseId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("LeaseOwner")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("NextRetryAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ObservedState")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProcessOwner")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("ReconnectAttempt")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("SessionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("VersionId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "InstanceId")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_service_activations_AccountId_InstanceId");

                    b.HasIndex("AccountId", "VersionId")
                        .HasDatabaseName("IX_workflow_vnext_service_activations_AccountId_VersionId");

                    b.ToTable("workflow_vnext_service_activations", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_service_activations_desired", "\"DesiredState\" IN ('configured', 'invalid', 'starting', 'running', 'paused', 'stopping', 'stopped', 'degraded', 'failed', 'awaiting-recovery')");

                            t.HasCheckConstraint("CK_workflow_vnext_service_activations_health", "\"Health\" IN ('ok', 'degraded', 'failed', 'unknown') AND \"Revision\" >= 1 AND \"ReconnectAttempt\" >= 0 AND \"EmittedEventCount\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                            t.HasCheckConstraint("CK_workflow_vnext_service_activations_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wsact_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_'");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextServiceEvent", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ActivationId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("CursorJson")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("DeliveryKey")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("HandlerRunId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PayloadJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "ActivationId", "CreatedAt")
                        .HasDatabaseName("IX_workflow_vnext_service_events_AccountId_ActivationId_CreatedAt");

                    b.HasIndex("AccountId", "ActivationId", "DeliveryKey")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_service_events_AccountId_ActivationId_DeliveryKey")
                        .HasFilter("\"DeliveryKey\" IS NOT NULL");

                    b.ToTable("workflow_vnext_service_events", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_service_events_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wsevt_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ActivationId\") BETWEEN 7 AND 200 AND substr(\"ActivationId\", 1, 6) = 'wsact_' AND length(\"EventType\") BETWEEN 1 AND 200");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextStateItem", b =>
                {
                    b.Property<string>("AccountId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NamespaceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Key")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ValueJson")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<long>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("AccountId", "NamespaceId", "Key");

                    b.ToTable("workflow_vnext_state_items", (string)null);
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextStateNamespace", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int?>("ActiveStateVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CompletionCondition")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("CurrentLogicalRevision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CurrentRecordId")
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("LastCommittedEventSequence")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("MigratedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("SchemaJson")
                        .IsRequired()
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<int>("SchemaVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SelectionPolicyKey")
                        .HasColumnType("TEXT");

                    b.Property<int?>("SelectionPolicyVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("UpdatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowKey")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("WorkflowVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "InstanceId")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_state_namespaces_AccountId_InstanceId");

                    b.ToTable("workflow_vnext_state_namespaces", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_state_namespaces_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wvns_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_'");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextWait", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AttemptId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AuditJson")
                        .IsRequired()
                        .HasMaxLength(32000)
                        .HasColumnType("TEXT");

                    b.Property<long?>("CancelledAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Clock")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConcurrencyPolicy")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConditionJson")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<int>("ConsumesConcurrencySlot")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ContinuationInputJson")
                        .HasMaxLength(262144)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContinuationNodeId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int?>("ContinuationRunRevision")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("DecisionJson")
                        .HasColumnType("TEXT");

                    b.Property<long>("DueAt")
                        .HasColumnType("BIGINT");

                    b.Property<long?>("DueMarkedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("ExecutionSourceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionSourceKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<long>("FenceGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<string>("GraphWaitSetId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasMaxLength(640)
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("IsGraphWait")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("LeaseExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("LeaseOwner")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NodeId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("Released")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ResumeToken")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResumeTrigger")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("ResumedAt")
                        .HasColumnType("BIGINT");

                    b.Property<long>("RetentionExpiresAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("RunId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Signal")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("StepId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Timezone")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("VersionId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("WaitKind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkspaceId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasAlternateKey("AccountId", "Id");

                    b.HasIndex("AccountId", "IdempotencyKey")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_waits_AccountId_IdempotencyKey");

                    b.HasIndex("AccountId", "GraphWaitSetId", "Status")
                        .HasDatabaseName("IX_wf_vnext_waits_graphset_status");

                    b.HasIndex("AccountId", "RunId", "NodeId")
                        .IsUnique()
                        .HasDatabaseName("IX_workflow_vnext_waits_AccountId_RunId_NodeId");

                    b.HasIndex("AccountId", "Status", "DueAt")
                        .HasDatabaseName("IX_workflow_vnext_waits_AccountId_Status_DueAt");

                    b.HasIndex("AccountId", "RunId", "ExecutionSourceKind", "ExecutionSourceId")
                        .HasDatabaseName("IX_workflow_vnext_waits_run_source");

                    b.HasIndex("AccountId", "RunId", "Status", "ContinuationRunRevision")
                        .HasDatabaseName("IX_workflow_vnext_waits_AccountId_RunId_Status_ContinuationRunRevision");

                    b.ToTable("workflow_vnext_waits", null, t =>
                        {
                            t.HasCheckConstraint("CK_workflow_vnext_waits_execution_source", "(\"ExecutionSourceKind\" = 'published-version' AND \"ExecutionSourceId\" = \"VersionId\" AND \"InstanceId\" IS NOT NULL AND \"VersionId\" IS NOT NULL) OR (\"ExecutionSourceKind\" = 'draft-snapshot' AND \"InstanceId\" IS NULL AND \"VersionId\" IS NULL)");

                            t.HasCheckConstraint("CK_workflow_vnext_waits_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wwait_' AND length(\"AccountId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_workflow_vnext_waits_state", "\"WaitKind\" IN ('duration', 'timestamp', 'signal') AND \"Status\" IN ('scheduled', 'due', 'resumed', 'cancelled') AND \"DueAt\" >= 0 AND \"FenceGeneration\" >= 0 AND \"CreatedAt\" >= 0");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkspace", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Cwd")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultModel")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultPermissionMode")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultReasoningEffort")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExecutionEnvironmentId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("LastCheckpointId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    b.Property<long?>("LastSyncedAt")
                        .HasColumnType("BIGINT");

                    b.Property<string>("MemoryRoot")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("SyncRevision")
                        .HasColumnType("BIGINT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("BIGINT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "ExecutionEnvironmentId", "UpdatedAt");

                    b.HasIndex("AccountId", "ProjectId", "ExecutionEnvironmentId")
                        .IsUnique();

                    b.HasIndex("AccountId", "ProjectId", "UpdatedAt");

                    b.HasIndex("AccountId", "ProjectId", "State", "UpdatedAt");

                    b.ToTable("workspaces", null, t =>
                        {
                            t.HasCheckConstraint("CK_workspaces_execution_environment", "length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");

                            t.HasCheckConstraint("CK_workspaces_failure", "(\"State\" = 'failed' AND length(\"LastError\") > 0) OR (\"State\" <> 'failed' AND \"LastError\" IS NULL)");

                            t.HasCheckConstraint("CK_workspaces_identity", "length(\"Title\") BETWEEN 1 AND 500 AND length(\"Cwd\") BETWEEN 1 AND 4000");

                            t.HasCheckConstraint("CK_workspaces_ids", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200");

                            t.HasCheckConstraint("CK_workspaces_revision", "\"SyncRevision\" >= 0");

                            t.HasCheckConstraint("CK_workspaces_state", "\"State\" IN ('preparing', 'ready', 'stale', 'failed')");

                            t.HasCheckConstraint("CK_workspaces_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"LastSyncedAt\" IS NULL OR \"LastSyncedAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")");
                        });
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAccount", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellProject", null)
                        .WithMany()
                        .HasForeignKey("Id", "DefaultProjectId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_account_default_project");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellSession", null)
                        .WithMany()
                        .HasForeignKey("Id", "DefaultSessionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_account_default_session");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", null)
                        .WithMany()
                        .HasForeignKey("Id", "DefaultWorkspaceId", "DefaultProjectId")
                        .HasPrincipalKey("AccountId", "Id", "ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_account_default_workspace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAppEntitlement", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_app_entitlements_account");

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAuthPrincipal", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("AuthPrincipals")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellBackgroundTask", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellBrowserSession", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("BrowserSessions")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellClientDevice", "ClientDevice")
                        .WithMany("BrowserSessions")
                        .HasForeignKey("AccountId", "ClientDeviceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_browser_session_device");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "Principal")
                        .WithMany("BrowserSessions")
                        .HasForeignKey("AccountId", "PrincipalId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_browser_session_principal");

                    b.Navigation("Account");

                    b.Navigation("ClientDevice");

                    b.Navigation("Principal");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellClientDevice", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("ClientDevices")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "Principal")
                        .WithOne("ClientDevice")
                        .HasForeignKey("Dramenex.Cell.Db.Entities.CellClientDevice", "AccountId", "PrincipalId", "PrincipalKind")
                        .HasPrincipalKey("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "AccountId", "Id", "Kind")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_client_device_principal_kind");

                    b.Navigation("Account");

                    b.Navigation("Principal");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellCommandExecution", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellCommandExecutionOutput", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellCommandExecution", "Execution")
                        .WithMany("Outputs")
                        .HasForeignKey("AccountId", "ExecutionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Execution");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellContributionConfiguration", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_contribution_configurations_account");

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellContributionConfigurationRevision", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_contribution_configuration_revisions_account");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellContributionConfiguration", "Configuration")
                        .WithMany("Revisions")
                        .HasForeignKey("AccountId", "ConfigurationRowId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_contribution_configuration_revisions_configuration");

                    b.Navigation("Account");

                    b.Navigation("Configuration");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellDevicePairing", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellClientDevice", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "ApprovingDeviceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_device_pairing_approver");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellClientDevice", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "EnrolledDeviceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_device_pairing_enrolled_device");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellDomainEvent", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellDomainEventWatermark", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionArtifactCollectionReceipt", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("ExecutionEnvironments")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellMachineMembership", "Machine")
                        .WithMany("ExecutionEnvironments")
                        .HasForeignKey("AccountId", "MachineId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_execution_environment_machine");

                    b.Navigation("Account");

                    b.Navigation("Machine");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionGrant", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("ExecutionGrants")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                        .WithMany()
                        .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_execution_grant_execution_environment");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                        .WithMany()
                        .HasForeignKey("AccountId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_execution_grant_project");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellSession", "Session")
                        .WithMany()
                        .HasForeignKey("AccountId", "SessionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_execution_grant_session");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "ClientPrincipal")
                        .WithMany()
                        .HasForeignKey("AccountId", "ClientPrincipalId", "ClientPrincipalKind")
                        .HasPrincipalKey("AccountId", "Id", "Kind")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_execution_grant_client_principal");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", "Workspace")
                        .WithMany()
                        .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_execution_grant_workspace");

                    b.Navigation("Account");

                    b.Navigation("ClientPrincipal");

                    b.Navigation("ExecutionEnvironment");

                    b.Navigation("Project");

                    b.Navigation("Session");

                    b.Navigation("Workspace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionNativeAtStartCleanupReceipt", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionNativeLiveScopeChallenge", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionNativeProcessTerminationReceipt", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionResultReference", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionSourceClosure", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionSourceRepository", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "ProjectId", "RepositoryId")
                        .HasPrincipalKey("AccountId", "ProjectId", "RepositoryId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionSourceRepository", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellProject", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExtensionAccountGrant", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_extension_account_grants_account");

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExtensionEventConsumer", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_extension_event_consumers_account");

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExtensionEventDeadLetter", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_extension_event_dead_letters_account");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellExtensionEventConsumer", "Consumer")
                        .WithMany()
                        .HasForeignKey("AccountId", "ConsumerId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_extension_event_dead_letters_consumer");

                    b.Navigation("Account");

                    b.Navigation("Consumer");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExtensionServiceCheckpoint", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_extension_service_checkpoints_account");

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExtensionServiceOutbox", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_extension_service_outbox_account");

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellIntegrationAccount", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("IntegrationAccounts")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellMachineMembership", "Machine")
                        .WithMany()
                        .HasForeignKey("AccountId", "MachineId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_integration_account_machine");

                    b.Navigation("Account");

                    b.Navigation("Machine");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellIntegrationAutoModel", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("IntegrationAutoModels")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellIntegrationAccount", "IntegrationAccount")
                        .WithMany()
                        .HasForeignKey("AccountId", "IntegrationAccountId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_integration_auto_model_account");

                    b.Navigation("Account");

                    b.Navigation("IntegrationAccount");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellIntegrationPreference", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("IntegrationPreferences")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellIntegrationAccount", "IntegrationAccount")
                        .WithMany()
                        .HasForeignKey("AccountId", "IntegrationAccountId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_integration_preference_account");

                    b.Navigation("Account");

                    b.Navigation("IntegrationAccount");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellLaunchWitness", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellMachineMembership", "Machine")
                        .WithMany()
                        .HasForeignKey("AccountId", "MachineId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                        .WithMany()
                        .HasForeignKey("AccountId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Dramenex.Cell.Db.Entities.CellMachineMembership", "RequestedMachine")
                        .WithMany()
                        .HasForeignKey("AccountId", "RequestedMachineId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Dramenex.Cell.Db.Entities.CellSession", "Session")
                        .WithMany()
                        .HasForeignKey("AccountId", "SessionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_launch_witness_session");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", "Workspace")
                        .WithMany()
                        .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id", "ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_launch_witness_workspace");

                    b.Navigation("Account");

                    b.Navigation("Machine");

                    b.Navigation("Project");

                    b.Navigation("RequestedMachine");

                    b.Navigation("Session");

                    b.Navigation("Workspace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMachineMembership", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("MachineMemberships")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "Principal")
                        .WithOne("MachineMembership")
                        .HasForeignKey("Dramenex.Cell.Db.Entities.CellMachineMembership", "AccountId", "PrincipalId", "PrincipalKind")
                        .HasPrincipalKey("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "AccountId", "Id", "Kind")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_machine_membership_principal_kind");

                    b.Navigation("Account");

                    b.Navigation("Principal");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMachinePairing", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellClientDevice", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "ApprovingDeviceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .HasConstraintName("FK_machine_pairing_approver");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellMachineMembership", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "EnrolledMachineId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_machine_pairing_enrolled_machine");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellNativeDependencyActivePointer", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_native_dependency_active_pointers_account");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellNativeDependencyGraphGeneration", "ActiveGeneration")
                        .WithMany()
                        .HasForeignKey("AccountId", "ActiveGenerationId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_native_dependency_active_pointers_active_generation");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellNativeDependencyGraphGeneration", "PendingGeneration")
                        .WithMany()
                        .HasForeignKey("AccountId", "PendingGenerationId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_native_dependency_active_pointers_pending_generation");

                    b.Navigation("Account");

                    b.Navigation("ActiveGeneration");

                    b.Navigation("PendingGeneration");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellNativeDependencyConsent", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_native_dependency_consents_account");

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellNativeDependencyGenerationBinding", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellNativeDependencyActivePointer", "Pointer")
                        .WithMany()
                        .HasForeignKey("AccountId", "ApplicationId")
                        .HasPrincipalKey("AccountId", "ApplicationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_native_dependency_generation_bindings_pointer");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellNativeDependencyGraphGeneration", "Generation")
                        .WithMany()
                        .HasForeignKey("AccountId", "GenerationId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_native_dependency_generation_bindings_generation");

                    b.Navigation("Generation");

                    b.Navigation("Pointer");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellNativeDependencyGraphGeneration", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_native_dependency_graph_generations_account");

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellNativeDependencyGraphNode", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellNativeDependencyGraphGeneration", "Generation")
                        .WithMany("Nodes")
                        .HasForeignKey("AccountId", "GenerationId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_native_dependency_graph_nodes_generation");

                    b.Navigation("Generation");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellNativeDependencyServiceBinding", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_native_dependency_service_bindings_account");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellNativeDependencyGraphGeneration", "Generation")
                        .WithMany()
                        .HasForeignKey("AccountId", "GenerationId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_native_dependency_service_bindings_generation");

                    b.Navigation("Account");

                    b.Navigation("Generation");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProject", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("Projects")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProjectIntelligenceIdempotencyReceipt", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                        .WithMany()
                        .HasForeignKey("AccountId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_pi_idempotency_project");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProjectIntelligenceReadGrant", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("ProjectIntelligenceReadGrants")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                        .WithMany()
                        .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_pi_read_grant_execution_environment");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                        .WithMany()
                        .HasForeignKey("AccountId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_pi_read_grant_project");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellSession", "Session")
                        .WithMany()
                        .HasForeignKey("AccountId", "SessionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_pi_read_grant_session");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "ClientPrincipal")
                        .WithMany()
                        .HasForeignKey("AccountId", "ClientPrincipalId", "ClientPrincipalKind")
                        .HasPrincipalKey("AccountId", "Id", "Kind")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_pi_read_grant_client_principal");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", "Workspace")
                        .WithMany()
                        .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_pi_read_grant_workspace");

                    b.Navigation("Account");

                    b.Navigation("ClientPrincipal");

                    b.Navigation("ExecutionEnvironment");

                    b.Navigation("Project");

                    b.Navigation("Session");

                    b.Navigation("Workspace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProjectIntelligenceRecordRevision", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                        .WithMany()
                        .HasForeignKey("AccountId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_pi_revisions_project");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProjectIntelligenceSessionExecutionGrant", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_pi_session_execution_grant_execution_environment");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellProject", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_pi_session_execution_grant_project");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellSession", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "SessionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_pi_session_execution_grant_session");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "ClientPrincipalId", "ClientPrincipalKind")
                        .HasPrincipalKey("AccountId", "Id", "Kind")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_pi_session_execution_grant_client_principal");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_pi_session_execution_grant_workspace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProjectWriterLease", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                        .WithMany()
                        .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_writer_lease_execution_environment");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                        .WithOne()
                        .HasForeignKey("Dramenex.Cell.Db.Entities.CellProjectWriterLease", "AccountId", "ProjectId")
                        .HasPrincipalKey("Dramenex.Cell.Db.Entities.CellProject", "AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_writer_lease_project");

                    b.Navigation("Account");

                    b.Navigation("ExecutionEnvironment");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProviderApplicationGrant", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_provider_application_grants_account");

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProviderCredentialLease", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("ProviderCredentialLeases")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                        .WithMany()
                        .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_provider_lease_execution_environment");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellIntegrationAccount", "ProviderAccount")
                        .WithMany()
                        .HasForeignKey("AccountId", "ProviderAccountId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_provider_lease_provider_account");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellSession", "Session")
                        .WithMany()
                        .HasForeignKey("AccountId", "SessionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_provider_lease_session");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "ClientPrincipal")
                        .WithMany()
                        .HasForeignKey("AccountId", "ClientPrincipalId", "ClientPrincipalKind")
                        .HasPrincipalKey("AccountId", "Id", "Kind")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_provider_lease_client_principal");

                    b.Navigation("Account");

                    b.Navigation("ClientPrincipal");

                    b.Navigation("ExecutionEnvironment");

                    b.Navigation("ProviderAccount");

                    b.Navigation("Session");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRecoveryChallenge", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellRecoveryCredential", "RecoveryCredential")
                        .WithMany("Challenges")
                        .HasForeignKey("AccountId", "RecoveryCredentialId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_recovery_challenge_credential");

                    b.Navigation("RecoveryCredential");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRecoveryCredential", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("RecoveryCredentials")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRefreshSession", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "Principal")
                        .WithMany("RefreshSessions")
                        .HasForeignKey("AccountId", "PrincipalId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_refresh_session_principal");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellRefreshSession", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "PrincipalId", "FamilyId", "ReplacedByTokenHash")
                        .HasPrincipalKey("AccountId", "PrincipalId", "FamilyId", "TokenHash")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_refresh_session_replacement");

                    b.Navigation("Principal");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSecurityAuditEvent", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("SecurityAuditEvents")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "ActorPrincipal")
                        .WithMany("SecurityAuditEvents")
                        .HasForeignKey("AccountId", "ActorPrincipalId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_security_audit_actor");

                    b.Navigation("Account");

                    b.Navigation("ActorPrincipal");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSession", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("Sessions")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                        .WithMany()
                        .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_session_execution_environment");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                        .WithMany("Sessions")
                        .HasForeignKey("AccountId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_session_project");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", "Workspace")
                        .WithMany("Sessions")
                        .HasForeignKey("AccountId", "WorkspaceId", "ProjectId", "ExecutionEnvironmentId")
                        .HasPrincipalKey("AccountId", "Id", "ProjectId", "ExecutionEnvironmentId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_session_workspace_project");

                    b.Navigation("Account");

                    b.Navigation("ExecutionEnvironment");

                    b.Navigation("Project");

                    b.Navigation("Workspace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSessionMessage", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellSession", "Session")
                        .WithMany("Messages")
                        .HasForeignKey("AccountId", "SessionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_session_message_session");

                    b.Navigation("Session");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSuiteResourceAudit", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_suite_resource_audit_account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSuiteResourceGrant", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_suite_resource_grants_account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSuiteResourceReference", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_suite_resource_references_account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellUserKv", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellUserMcpApprovalTicket", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_user_mcp_approval_tickets_account");

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellUserMcpServer", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_user_mcp_servers_account");

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellUserMcpServerAudit", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_user_mcp_server_audit_account");

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflow", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", "Workspace")
                        .WithMany()
                        .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Account");

                    b.Navigation("Workspace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowActionReceipt", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowRun", "Run")
                        .WithMany("Receipts")
                        .HasForeignKey("AccountId", "RunId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_action_receipts_run");

                    b.Navigation("Run");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowEventType", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflow", "OwnerWorkflow")
                        .WithMany("EventTypes")
                        .HasForeignKey("AccountId", "OwnerWorkflowId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_event_types_owner");

                    b.Navigation("OwnerWorkflow");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowPackageExport", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_package_exports_account");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextDefinition", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "DefinitionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_package_exports_definition");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedVersion", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "VersionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_package_exports_version");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_package_exports_workspace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowPackageImport", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_package_imports_account");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_package_imports_workspace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRevision", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflow", "Workflow")
                        .WithMany("Revisions")
                        .HasForeignKey("AccountId", "WorkflowId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Workflow");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRun", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflow", "Workflow")
                        .WithMany("Runs")
                        .HasForeignKey("AccountId", "WorkflowId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Workflow");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRunExecutionGrant", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_run_execution_grants_accounts_AccountId");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraftExecutionSource", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "DraftExecutionSourceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_workflow_run_grant_draft_source");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_run_grant_environment");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "InstanceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .HasConstraintName("FK_workflow_run_grant_instance");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellProject", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_run_grant_project");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellSession", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "SessionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .HasConstraintName("FK_workflow_run_grant_session");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedVersion", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "VersionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .HasConstraintName("FK_workflow_run_grant_version");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_run_grant_workspace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRunNode", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowRun", "Run")
                        .WithMany("Nodes")
                        .HasForeignKey("AccountId", "RunId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Run");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRunProviderCredentialLease", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_run_provider_credential_leases_accounts_AccountId");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_run_provider_lease_environment");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "InstanceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_run_provider_lease_instance");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellProject", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_run_provider_lease_project");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellIntegrationAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "ProviderAccountId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_run_provider_lease_provider_account");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellSession", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "SessionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_run_provider_lease_session");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedVersion", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "VersionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_run_provider_lease_version");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_run_provider_lease_workspace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowStateItem", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowStateNamespace", "Namespace")
                        .WithMany("Items")
                        .HasForeignKey("AccountId", "NamespaceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_state_items_namespace");

                    b.Navigation("Namespace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowStateNamespace", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflow", "Workflow")
                        .WithMany("StateNamespaces")
                        .HasForeignKey("AccountId", "WorkflowId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Workflow");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowTrigger", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflow", "Workflow")
                        .WithMany()
                        .HasForeignKey("AccountId", "WorkflowId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Workflow");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowTriggerDelivery", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowTrigger", "Trigger")
                        .WithMany("Deliveries")
                        .HasForeignKey("AccountId", "TriggerId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Trigger");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextAgentEventDelivery", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextAgentEventSubscription", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "SubscriptionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_agent_event_deliveries_subscription");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextAgentEventSubscription", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellSession", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "SessionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_agent_event_subscriptions_session");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedVersion", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "SourceVersionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_agent_event_subscriptions_source_version");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDefinition", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", "Workspace")
                        .WithMany()
                        .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_definitions_workspace");

                    b.Navigation("Account");

                    b.Navigation("Workspace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraft", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextDefinition", "Definition")
                        .WithMany("Drafts")
                        .HasForeignKey("AccountId", "DefinitionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_drafts_definition");

                    b.Navigation("Definition");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraftExecutionSource", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraft", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "DraftId", "DefinitionId")
                        .HasPrincipalKey("AccountId", "Id", "DefinitionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_draft_execution_sources_draft");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraftRevision", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraft", "Draft")
                        .WithMany("Revisions")
                        .HasForeignKey("AccountId", "DraftId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_draft_revisions_draft");

                    b.Navigation("Draft");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraftStateItem", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraftStateNamespace", "Namespace")
                        .WithMany("Items")
                        .HasForeignKey("AccountId", "NamespaceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_draft_state_items_namespace");

                    b.Navigation("Namespace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraftStateNamespace", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextRun", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "RunId", "ExecutionSourceKind", "ExecutionSourceId")
                        .HasPrincipalKey("AccountId", "Id", "ExecutionSourceKind", "ExecutionSourceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_draft_state_namespaces_run_source");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextEventDelivery", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextRun", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "RunId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstanceTrigger", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "TriggerId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextGraphWaitSet", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextRun", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "RunId", "ExecutionSourceKind", "ExecutionSourceId")
                        .HasPrincipalKey("AccountId", "Id", "ExecutionSourceKind", "ExecutionSourceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_wf_vnext_graph_wait_run_source");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextHumanTask", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_human_tasks_account");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextRun", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "RunId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_human_tasks_run");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextHumanTaskAdmission", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "InstanceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_human_task_admissions_instance");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextDefinition", "Definition")
                        .WithMany("Instances")
                        .HasForeignKey("AccountId", "DefinitionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_instances_definition");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedVersion", "Version")
                        .WithMany("Instances")
                        .HasForeignKey("AccountId", "VersionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_instances_version");

                    b.Navigation("Definition");

                    b.Navigation("Version");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstanceTrigger", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", "Instance")
                        .WithOne("Trigger")
                        .HasForeignKey("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstanceTrigger", "AccountId", "InstanceId")
                        .HasPrincipalKey("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", "AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_triggers_instance");

                    b.Navigation("Instance");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstanceVersionBinding", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", "Instance")
                        .WithMany("Bindings")
                        .HasForeignKey("AccountId", "InstanceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_bindings_instance");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedVersion", "Version")
                        .WithMany("Bindings")
                        .HasForeignKey("AccountId", "VersionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_bindings_version");

                    b.Navigation("Instance");

                    b.Navigation("Version");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextLifecycleHold", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", "Instance")
                        .WithMany()
                        .HasForeignKey("AccountId", "InstanceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_lifecycle_holds_instance");

                    b.Navigation("Instance");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextLifecycleTransition", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", "Instance")
                        .WithMany()
                        .HasForeignKey("AccountId", "InstanceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_lifecycle_transitions_instance");

                    b.Navigation("Instance");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextLogRecord", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextRun", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "RunId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_log_records_run");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextRun", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "RunId", "ExecutionSourceKind", "ExecutionSourceId")
                        .HasPrincipalKey("AccountId", "Id", "ExecutionSourceKind", "ExecutionSourceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_log_records_run_source");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextMafCheckpoint", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextRun", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "RunId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_maf_checkpoints_run");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextNodeAttempt", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextRun", "Run")
                        .WithMany("Attempts")
                        .HasForeignKey("AccountId", "RunId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_attempts_run");

                    b.Navigation("Run");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextNotificationAction", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_notification_actions_account");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextHumanTask", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "TaskId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_notification_actions_task");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextNotificationActionGrant", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_notification_action_grants_account");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextNotificationAction", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "ActionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_notification_action_grants_action");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextHumanTask", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "TaskId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_notification_action_grants_task");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedExtensionNodeBinding", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedVersion", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "VersionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedVersion", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextDefinition", "Definition")
                        .WithMany("Versions")
                        .HasForeignKey("AccountId", "DefinitionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_versions_definition");

                    b.Navigation("Definition");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextRetrySchedule", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextRun", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "RunId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_retry_schedules_run");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextRun", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraftExecutionSource", "DraftExecutionSource")
                        .WithMany("Runs")
                        .HasForeignKey("AccountId", "DraftExecutionSourceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_workflow_vnext_runs_draft_execution_source");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", "Instance")
                        .WithMany("Runs")
                        .HasForeignKey("AccountId", "InstanceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_workflow_vnext_runs_instance");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedVersion", "Version")
                        .WithMany("Runs")
                        .HasForeignKey("AccountId", "VersionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_workflow_vnext_runs_version");

                    b.Navigation("DraftExecutionSource");

                    b.Navigation("Instance");

                    b.Navigation("Version");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextSchedule", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", "Instance")
                        .WithMany()
                        .HasForeignKey("AccountId", "InstanceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_schedules_instance");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedVersion", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "VersionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_schedules_version");

                    b.Navigation("Instance");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextServiceActivation", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", "Instance")
                        .WithMany()
                        .HasForeignKey("AccountId", "InstanceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_service_activations_instance");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedVersion", "Version")
                        .WithMany()
                        .HasForeignKey("AccountId", "VersionId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_service_activations_version");

                    b.Navigation("Instance");

                    b.Navigation("Version");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextServiceEvent", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextServiceActivation", "Activation")
                        .WithMany("Events")
                        .HasForeignKey("AccountId", "ActivationId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_service_events_activation");

                    b.Navigation("Activation");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextStateItem", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextStateNamespace", "Namespace")
                        .WithMany("Items")
                        .HasForeignKey("AccountId", "NamespaceId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_state_items_namespace");

                    b.Navigation("Namespace");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextStateNamespace", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", "Instance")
                        .WithOne("StateNamespace")
                        .HasForeignKey("Dramenex.Cell.Db.Entities.CellWorkflowVNextStateNamespace", "AccountId", "InstanceId")
                        .HasPrincipalKey("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", "AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_state_namespaces_instance");

                    b.Navigation("Instance");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextWait", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextGraphWaitSet", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "GraphWaitSetId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("FK_wf_vnext_waits_graphset");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowVNextRun", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "RunId", "ExecutionSourceKind", "ExecutionSourceId")
                        .HasPrincipalKey("AccountId", "Id", "ExecutionSourceKind", "ExecutionSourceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workflow_vnext_waits_run_source");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkspace", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                        .WithMany("Workspaces")
                        .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("FK_workspace_execution_environment");

                    b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                        .WithMany("Workspaces")
                        .HasForeignKey("AccountId", "ProjectId")
                        .HasPrincipalKey("AccountId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_workspace_project");

                    b.Navigation("Account");

                    b.Navigation("ExecutionEnvironment");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAccount", b =>
                {
                    b.Navigation("AuthPrincipals");

                    b.Navigation("BrowserSessions");

                    b.Navigation("ClientDevices");

                    b.Navigation("ExecutionEnvironments");

                    b.Navigation("ExecutionGrants");

                    b.Navigation("IntegrationAccounts");

                    b.Navigation("IntegrationAutoModels");

                    b.Navigation("IntegrationPreferences");

                    b.Navigation("MachineMemberships");

                    b.Navigation("ProjectIntelligenceReadGrants");

                    b.Navigation("Projects");

                    b.Navigation("ProviderCredentialLeases");

                    b.Navigation("RecoveryCredentials");

                    b.Navigation("SecurityAuditEvents");

                    b.Navigation("Sessions");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAuthPrincipal", b =>
                {
                    b.Navigation("BrowserSessions");

                    b.Navigation("ClientDevice");

                    b.Navigation("MachineMembership");

                    b.Navigation("RefreshSessions");

                    b.Navigation("SecurityAuditEvents");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellClientDevice", b =>
                {
                    b.Navigation("BrowserSessions");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellCommandExecution", b =>
                {
                    b.Navigation("Outputs");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellContributionConfiguration", b =>
                {
                    b.Navigation("Revisions");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", b =>
                {
                    b.Navigation("Workspaces");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMachineMembership", b =>
                {
                    b.Navigation("ExecutionEnvironments");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellNativeDependencyGraphGeneration", b =>
                {
                    b.Navigation("Nodes");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProject", b =>
                {
                    b.Navigation("Sessions");

                    b.Navigation("Workspaces");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRecoveryCredential", b =>
                {
                    b.Navigation("Challenges");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSession", b =>
                {
                    b.Navigation("Messages");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflow", b =>
                {
                    b.Navigation("EventTypes");

                    b.Navigation("Revisions");

                    b.Navigation("Runs");

                    b.Navigation("StateNamespaces");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRun", b =>
                {
                    b.Navigation("Nodes");

                    b.Navigation("Receipts");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowStateNamespace", b =>
                {
                    b.Navigation("Items");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowTrigger", b =>
                {
                    b.Navigation("Deliveries");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDefinition", b =>
                {
                    b.Navigation("Drafts");

                    b.Navigation("Instances");

                    b.Navigation("Versions");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraft", b =>
                {
                    b.Navigation("Revisions");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraftExecutionSource", b =>
                {
                    b.Navigation("Runs");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextDraftStateNamespace", b =>
                {
                    b.Navigation("Items");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextInstance", b =>
                {
                    b.Navigation("Bindings");

                    b.Navigation("Runs");

                    b.Navigation("StateNamespace");

                    b.Navigation("Trigger");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextPublishedVersion", b =>
                {
                    b.Navigation("Bindings");

                    b.Navigation("Instances");

                    b.Navigation("Runs");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextRun", b =>
                {
                    b.Navigation("Attempts");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextServiceActivation", b =>
                {
                    b.Navigation("Events");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowVNextStateNamespace", b =>
                {
                    b.Navigation("Items");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkspace", b =>
                {
                    b.Navigation("Sessions");
                });
#pragma warning restore 612, 618
        }
    }
}
