using System;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20260801020216_InitialManagedExecutionEnvironments")]
    public partial class InitialManagedExecutionEnvironments : Migration
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.0");

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAccount", b =>
                {
                    b.Property<string>("Id")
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

                    b.Property<int>("SecurityVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Id", "DefaultProjectId");

                    b.HasIndex("Id", "DefaultSessionId");

                    b.HasIndex("Id", "DefaultWorkspaceId", "DefaultProjectId");

                    b.ToTable("accounts", t =>
                        {
                            t.HasCheckConstraint("CK_accounts_default_workspace_project", "\"DefaultWorkspaceId\" IS NULL OR \"DefaultProjectId\" IS NOT NULL");
                            t.HasCheckConstraint("CK_accounts_display_name", "length(\"DisplayName\") BETWEEN 1 AND 200");
                            t.HasCheckConstraint("CK_accounts_id", "length(\"Id\") BETWEEN 5 AND 200");
                            t.HasCheckConstraint("CK_accounts_memory_provider", "\"MemoryProvider\" IN ('local', 'mem0')");
                            t.HasCheckConstraint("CK_accounts_versions", "\"SecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"NextWriterFencingToken\" >= 1 AND \"CodeOnboardingVersion\" >= 0");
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

                    b.ToTable("auth_principals", t =>
                        {
                            t.HasCheckConstraint("CK_auth_principals_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");
                            t.HasCheckConstraint("CK_auth_principals_keys", "length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");
                            t.HasCheckConstraint("CK_auth_principals_kind", "\"Kind\" IN ('client', 'machine')");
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

                    b.ToTable("auth_signature_nonces", t =>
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

                    b.ToTable("background_tasks", t =>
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

                    b.ToTable("browser_sessions", t =>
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

                    b.ToTable("client_devices", t =>
                        {
                            t.HasCheckConstraint("CK_client_devices_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");
                            t.HasCheckConstraint("CK_client_devices_kind", "\"PrincipalKind\" = 'client'");
                            t.HasCheckConstraint("CK_client_devices_product", "lower(\"Product\") <> 'dramenex-daemon'");
                            t.HasCheckConstraint("CK_client_devices_product_nonempty", "length(\"Product\") > 0");
                            t.HasCheckConstraint("CK_client_devices_push", "(\"PushToken\" IS NULL AND \"PushProvider\" IS NULL AND \"PushUpdatedAt\" IS NULL) OR (length(\"PushToken\") BETWEEN 1 AND 4096 AND \"PushProvider\" IN ('fcm', 'apns', 'expo') AND \"PushUpdatedAt\" IS NOT NULL)");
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

                    b.ToTable("device_pairings", t =>
                        {
                            t.HasCheckConstraint("CK_device_pairings_consumed", "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");
                            t.HasCheckConstraint("CK_device_pairings_content_key", "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");
                            t.HasCheckConstraint("CK_device_pairings_distinct_keys", "\"SigningPublicKey\" IS NULL OR \"KeyExchangePublicKey\" IS NULL OR \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");
                            t.HasCheckConstraint("CK_device_pairings_expiry", "\"ExpiresAt\" > \"CreatedAt\"");
                            t.HasCheckConstraint("CK_device_pairings_hashes", "length(\"ClaimSecretHash\") = 44 AND (\"SigningPublicKey\" IS NULL OR length(\"SigningPublicKey\") = 44) AND (\"KeyExchangePublicKey\" IS NULL OR length(\"KeyExchangePublicKey\") = 44)");
                            t.HasCheckConstraint("CK_device_pairings_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'pair_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApprovingDeviceId\") BETWEEN 5 AND 200");
                            t.HasCheckConstraint("CK_device_pairings_payload", "(\"State\" = 'waiting' AND \"SigningPublicKey\" IS NULL AND \"KeyExchangePublicKey\" IS NULL\r\n    AND \"Product\" IS NULL AND \"ConsumedAt\" IS NULL AND \"EnrolledDeviceId\" IS NULL\r\n    AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'claimed' AND \"SigningPublicKey\" IS NOT NULL AND \"KeyExchangePublicKey\" IS NOT NULL\r\n    AND \"Product\" IS NOT NULL AND \"ConsumedAt\" IS NULL AND \"EnrolledDeviceId\" IS NULL\r\n    AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'approved' AND \"SigningPublicKey\" IS NOT NULL AND \"KeyExchangePublicKey\" IS NOT NULL\r\n    AND \"Product\" IS NOT NULL AND \"ConsumedAt\" IS NOT NULL AND \"EnrolledDeviceId\" IS NOT NULL\r\n    AND \"EncryptedContentKey\" IS NOT NULL)\r\nOR (\"State\" IN ('cancelled', 'expired') AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledDeviceId\" IS NULL AND \"EncryptedContentKey\" IS NULL)");
                            t.HasCheckConstraint("CK_device_pairings_product", "\"Product\" IS NULL OR (length(\"Product\") > 0 AND lower(\"Product\") <> 'dramenex-daemon')");
                            t.HasCheckConstraint("CK_device_pairings_state", "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");
                            t.HasCheckConstraint("CK_device_pairings_terminal_time", "(\"State\" IN ('approved', 'cancelled') AND \"ConsumedAt\" <= \"ExpiresAt\") OR (\"State\" = 'expired' AND \"ConsumedAt\" >= \"ExpiresAt\") OR \"State\" IN ('waiting', 'claimed')");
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
                        .HasMaxLength(20)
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

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "LifecycleState", "UpdatedAt");

                    b.HasIndex("AccountId", "MachineId", "IsDefault")
                        .IsUnique()
                        .HasFilter("\"IsDefault\" = 1");

                    b.HasIndex("AccountId", "MachineId", "Kind", "Name")
                        .IsUnique();

                    b.ToTable("execution_environments", t =>
                        {
                            t.HasCheckConstraint("CK_execution_environments_backend", "length(\"Backend\") BETWEEN 1 AND 80");
                            t.HasCheckConstraint("CK_execution_environments_color", "length(\"Color\") BETWEEN 4 AND 32");
                            t.HasCheckConstraint("CK_execution_environments_default", "\"IsDefault\" IN (0, 1) AND (\"IsDefault\" = 0 OR \"Kind\" = 'sandbox')");
                            t.HasCheckConstraint("CK_execution_environments_health", "\"HealthStatus\" IN ('healthy', 'degraded', 'unhealthy', 'unknown')");
                            t.HasCheckConstraint("CK_execution_environments_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Name\") BETWEEN 1 AND 200");
                            t.HasCheckConstraint("CK_execution_environments_kind", "\"Kind\" IN ('host', 'sandbox', 'browser')");
                            t.HasCheckConstraint("CK_execution_environments_lifecycle", "\"LifecycleState\" IN ('provisioning', 'stopped', 'starting', 'running', 'stopping', 'repairing', 'failed', 'destroying', 'destroyed')");
                            t.HasCheckConstraint("CK_execution_environments_owner", "(\"Kind\" IN ('host', 'sandbox') AND \"MachineId\" IS NOT NULL) OR (\"Kind\" = 'browser' AND \"MachineId\" IS NULL)");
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

                    b.ToTable("execution_grants", t =>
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

                    b.Property<string>("Provider")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<string>("ScopesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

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

                    b.ToTable("integration_accounts", t =>
                        {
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

                    b.ToTable("integration_auto_models", t =>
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

                    b.ToTable("integration_preferences", t =>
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

                    b.ToTable("launch_witnesses", t =>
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

                    b.HasIndex("AccountId", "Platform");

                    b.HasIndex("AccountId", "Priority");

                    b.HasIndex("AccountId", "PrincipalId", "PrincipalKind")
                        .IsUnique();

                    b.ToTable("machine_memberships", t =>
                        {
                            t.HasCheckConstraint("CK_machine_memberships_capabilities", "length(\"CapabilitiesJson\") > 0");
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

                    b.ToTable("machine_pairings", t =>
                        {
                            t.HasCheckConstraint("CK_machine_pairings_consumed", "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");
                            t.HasCheckConstraint("CK_machine_pairings_content_key", "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");
                            t.HasCheckConstraint("CK_machine_pairings_expiry", "\"ExpiresAt\" > \"CreatedAt\"");
                            t.HasCheckConstraint("CK_machine_pairings_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'mpair_'");
                            t.HasCheckConstraint("CK_machine_pairings_keys", "length(\"ClaimSecretHash\") = 44 AND length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");
                            t.HasCheckConstraint("CK_machine_pairings_owner", "(\"AccountId\" IS NULL AND \"ApprovingDeviceId\" IS NULL) OR (\"AccountId\" IS NOT NULL AND \"ApprovingDeviceId\" IS NOT NULL)");
                            t.HasCheckConstraint("CK_machine_pairings_project_root", "length(\"ProjectRoot\") BETWEEN 1 AND 2000");
                            t.HasCheckConstraint("CK_machine_pairings_payload", "(\"State\" = 'waiting' AND \"AccountId\" IS NULL AND \"ConsumedAt\" IS NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'claimed' AND \"AccountId\" IS NOT NULL AND \"ConsumedAt\" IS NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'approved' AND \"AccountId\" IS NOT NULL AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledMachineId\" IS NOT NULL AND \"EncryptedContentKey\" IS NOT NULL)\r\nOR (\"State\" IN ('cancelled', 'expired') AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)");
                            t.HasCheckConstraint("CK_machine_pairings_state", "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");
                            t.HasCheckConstraint("CK_machine_pairings_terminal_time", "(\"State\" IN ('approved', 'cancelled') AND \"ConsumedAt\" <= \"ExpiresAt\") OR (\"State\" = 'expired' AND \"ConsumedAt\" >= \"ExpiresAt\") OR \"State\" IN ('waiting', 'claimed')");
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

                    b.ToTable("projects", t =>
                        {
                            t.HasCheckConstraint("CK_projects_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");
                            t.HasCheckConstraint("CK_projects_origin", "(\"Origin\" IS NULL AND \"ImportSourceKey\" IS NULL AND \"ImportMetadataJson\" IS NULL) OR (\"Origin\" = 'import' AND length(\"ImportSourceKey\") BETWEEN 1 AND 2000)");
                            t.HasCheckConstraint("CK_projects_prompt", "(\"SystemPromptMode\" IS NULL AND \"SystemPrompt\" IS NULL) OR (\"SystemPromptMode\" IN ('append', 'override') AND length(\"SystemPrompt\") > 0)");
                            t.HasCheckConstraint("CK_projects_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                            t.HasCheckConstraint("CK_projects_title", "length(\"Title\") BETWEEN 1 AND 500");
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

                    b.ToTable("project_writer_leases", t =>
                        {
                            t.HasCheckConstraint("CK_project_writer_leases_expiry", "\"ExpiresAt\" > \"UpdatedAt\"");
                            t.HasCheckConstraint("CK_project_writer_leases_fence", "\"FencingToken\" >= 1");
                            t.HasCheckConstraint("CK_project_writer_leases_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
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

                    b.ToTable("provider_credential_leases", t =>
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

                    b.ToTable("recovery_challenges", t =>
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

                    b.ToTable("recovery_credentials", t =>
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

                    b.ToTable("refresh_sessions", t =>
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

                    b.ToTable("security_audit_events", t =>
                        {
                            t.HasCheckConstraint("CK_security_audit_events_actor", "\"ActorKind\" IN ('client', 'machine', 'recovery', 'system') AND ((\"ActorKind\" IN ('client', 'machine')) = (\"ActorPrincipalId\" IS NOT NULL))");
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

                    b.ToTable("sessions", t =>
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

                    b.ToTable("session_messages", t =>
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

                    b.ToTable("signing_keys", t =>
                        {
                            t.HasCheckConstraint("CK_signing_keys_algorithm", "\"Algorithm\" IN ('ES256')");
                            t.HasCheckConstraint("CK_signing_keys_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"ServerIdentity\") BETWEEN 5 AND 300");
                            t.HasCheckConstraint("CK_signing_keys_lifecycle", "\"RetireAt\" IS NULL OR \"RetireAt\" > \"NotBefore\"");
                            t.HasCheckConstraint("CK_signing_keys_material", "length(\"PublicKey\") > 0 AND length(\"ProtectedPrivateKey\") > 0");
                            t.HasCheckConstraint("CK_signing_keys_state", "\"State\" IN ('active', 'retiring', 'verification-only')");
                        });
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

                    b.ToTable("user_kv_store", t =>
                        {
                            t.HasCheckConstraint("CK_user_kv_store_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Key\") BETWEEN 1 AND 1000");
                            t.HasCheckConstraint("CK_user_kv_store_version", "\"Version\" >= 0");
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

                    b.ToTable("workspaces", t =>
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

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProject", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                        .WithMany("Projects")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Account");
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

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellUserKv", b =>
                {
                    b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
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

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", b =>
                {
                    b.Navigation("Workspaces");
                });

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMachineMembership", b =>
                {
                    b.Navigation("ExecutionEnvironments");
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

            modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkspace", b =>
                {
                    b.Navigation("Sessions");
                });
#pragma warning restore 612, 618
        }
    }
}
