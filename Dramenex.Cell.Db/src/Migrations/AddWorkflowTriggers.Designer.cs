#pragma warning disable CA1861 // Migration literals are literal defaults, not a repeated runtime allocation.

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Adds the workflow trigger tables.
///
/// A trigger belongs to exactly one workflow and names its `Kind`. A `schedule`
/// trigger carries its own `Cron` expression, `Timezone` and start/end bounds.
/// An `event` trigger names a `SourceId` and consumes its `Collection` +
/// `ChangeKind` through a stored cursor.
///
/// Row by row:
///   - **Workflow triggers** (`workflow_triggers`): kind, schedule
///     cron/timezone/bounds, event source/kind/collection, filter JSON,
///     enabled, next/last fire, misfire policy, overlap policy, cursor, last
///     error.
///   - **Trigger deliveries** (`workflow_trigger_deliveries`): one delivery
///     key per started run, unique per account as the table's key, so the same
///     delivery cannot start a second run.
/// </summary>
public partial class AddWorkflowTriggers : Migration
{
    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // This describes the schema as it stands once this migration has run, and it must match
        // what the migration's operations build. The version is that of the EF Core tooling that
        // generated it.
        modelBuilder.HasAnnotation("ProductVersion", "10.0.0");

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAccount", b =>
        {
            b.Property<string>("Id")
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            b.Property<string>("AutoRouterConfig")
                .HasColumnType("TEXT");

            // A database default with ValueGeneratedOnAdd makes EF Core leave the column out of
            // INSERT when the property still holds its CLR default. A new account written with 0
            // is stored as 1. The check still allows 0, but only through a later update.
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

            // A new row with a null MemoryProvider takes 'local'. The check below allows only
            // 'local' and 'mem0'.
            b.Property<string>("MemoryProvider")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasMaxLength(20)
                .HasColumnType("TEXT")
                .HasDefaultValue("local");

            // Starts at 1 through the default, and the versions check keeps it at 1 or above. It
            // is a BIGINT, so it will not overflow within any realistic number of increments.
            b.Property<long>("NextWriterFencingToken")
                .ValueGeneratedOnAdd()
                .HasColumnType("BIGINT")
                .HasDefaultValue(1L);

            b.Property<int>("PolicyVersion")
                .HasColumnType("INTEGER");

            // The same rule as above applies to bool. An account inserted with false gets the
            // default of true, and false only sticks when it is written by an update afterwards.
            b.Property<bool>("ProviderFallbackEnabled")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasDefaultValue(true);

            b.Property<int>("SecurityVersion")
                .HasColumnType("INTEGER");

            b.HasKey("Id");

            // These indexes match the column order of the three default foreign keys declared with
            // the relationships below.
            b.HasIndex("Id", "DefaultProjectId");

            b.HasIndex("Id", "DefaultSessionId");

            b.HasIndex("Id", "DefaultWorkspaceId", "DefaultProjectId");

            b.ToTable("accounts", t =>
            {
                // Without this, a default workspace with no default project would leave one column
                // of FK_account_default_workspace NULL. The key would then go unchecked, and any
                // workspace id would be accepted.
                t.HasCheckConstraint("CK_accounts_default_workspace_project", "\"DefaultWorkspaceId\" IS NULL OR \"DefaultProjectId\" IS NOT NULL");
                t.HasCheckConstraint("CK_accounts_display_name", "length(\"DisplayName\") BETWEEN 1 AND 200");
                // Ids are 5 to 200 characters. Nearly every AccountId column in this model repeats
                // the same bounds in its own identity check, so a change here has to be made in
                // those checks too.
                t.HasCheckConstraint("CK_accounts_id", "length(\"Id\") BETWEEN 5 AND 200");
                t.HasCheckConstraint("CK_accounts_memory_provider", "\"MemoryProvider\" IN ('local', 'mem0')");
                // Security, policy and fencing counters start at 1. CodeOnboardingVersion alone
                // may be 0.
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
                // Both keys have a fixed length and must differ from each other. The unique
                // indexes above make each key unique across all accounts, not just within one.
                t.HasCheckConstraint("CK_auth_principals_keys", "length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");
                t.HasCheckConstraint("CK_auth_principals_kind", "\"Kind\" IN ('client', 'machine')");
                // Timestamps on this and the other auth tables are TEXT, so checks like these
                // compare strings. They follow time order only if every row writes the same
                // fixed-width format. A value with fractional seconds compared against one without
                // can sort out of time order. The task, session, workflow and workspace tables
                // store BIGINT numbers instead.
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

            // The hash is the key, so a second insert of the same signature hash fails as a
            // duplicate.
            b.HasKey("SignatureHash");

            b.HasIndex("ExpiresAt");

            b.ToTable("auth_signature_nonces", t =>
            {
                // Expiry must be strictly after creation. The ExpiresAt index lets expired rows be
                // found by range without a full scan.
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

            // Not unique, so several tasks of the same kind can share a SourceId.
            b.HasIndex("AccountId", "Kind", "SourceId");

            b.HasIndex("AccountId", "MachineId", "UpdatedAt");

            b.HasIndex("AccountId", "SessionId", "UpdatedAt");

            b.HasIndex("AccountId", "State", "UpdatedAt");

            b.HasIndex("AccountId", "WorkspaceId", "UpdatedAt");

            b.ToTable("background_tasks", t =>
            {
                // FinishedAt is set exactly when the task is in one of the four terminal states.
                // Moving to a terminal state must stamp FinishedAt, and leaving one must clear it,
                // in the same update.
                t.HasCheckConstraint("CK_background_tasks_finished_state", "(\"State\" IN ('succeeded', 'failed', 'cancelled', 'interrupted') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'cancelled', 'interrupted') AND \"FinishedAt\" IS NULL)");
                t.HasCheckConstraint("CK_background_tasks_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Kind\") BETWEEN 1 AND 100 AND length(\"Title\") BETWEEN 1 AND 300");
                t.HasCheckConstraint("CK_background_tasks_producer_version", "\"ProducerVersion\" >= 0");
                // Progress is optional on both sides. When both are present, current may not
                // exceed total. Current 3 with total 10 passes, current 12 with total 10 fails,
                // and a total of 0 always fails.
                t.HasCheckConstraint("CK_background_tasks_progress", "(\"ProgressCurrent\" IS NULL OR \"ProgressCurrent\" >= 0) AND (\"ProgressTotal\" IS NULL OR \"ProgressTotal\" > 0) AND (\"ProgressCurrent\" IS NULL OR \"ProgressTotal\" IS NULL OR \"ProgressCurrent\" <= \"ProgressTotal\")");
                t.HasCheckConstraint("CK_background_tasks_state", "\"State\" IN ('queued', 'running', 'waiting_for_user', 'cancelling', 'succeeded', 'failed', 'cancelled', 'interrupted')");
                // Times are BIGINT, so these checks compare numbers. UpdatedAt, StartedAt and
                // FinishedAt may not go below CreatedAt. StartedAt and FinishedAt are not ordered
                // against each other.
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
                // Idle expiry can never exceed absolute expiry. Extending the idle window past the
                // absolute one is rejected, not capped.
                t.HasCheckConstraint("CK_browser_sessions_expiry", "\"LastSeenAt\" >= \"CreatedAt\" AND \"IdleExpiresAt\" > \"CreatedAt\" AND \"AbsoluteExpiresAt\" > \"CreatedAt\" AND \"IdleExpiresAt\" <= \"AbsoluteExpiresAt\"");
                t.HasCheckConstraint("CK_browser_sessions_hash", "length(\"SessionIdHash\") = 64");
                t.HasCheckConstraint("CK_browser_sessions_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200 AND length(\"ClientDeviceId\") BETWEEN 5 AND 200");
                t.HasCheckConstraint("CK_browser_sessions_proof_key", "length(\"ProofPublicKey\") = 44");
                // RevokedAt and RevocationReason go together. A revocation must give a reason of 1
                // to 200 characters.
                t.HasCheckConstraint("CK_browser_sessions_revocation", "(\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND \"RevokedAt\" >= \"CreatedAt\" AND length(\"RevocationReason\") BETWEEN 1 AND 200)");
                // UserVerifiedAt must fall between CreatedAt and LastSeenAt. Stamping verification
                // later than the stored LastSeenAt fails unless LastSeenAt is raised in the same
                // update.
                t.HasCheckConstraint("CK_browser_sessions_verification", "\"UserVerifiedAt\" IS NULL OR (\"UserVerifiedAt\" >= \"CreatedAt\" AND \"UserVerifiedAt\" <= \"LastSeenAt\")");
                // Each version snapshot starts at 1.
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

            // Together with the one-to-one relationship to the principal, this allows at most one
            // device row per client principal.
            b.HasIndex("AccountId", "PrincipalId", "PrincipalKind")
                .IsUnique();

            // A push token is unique per account and provider. Rows without a token are outside
            // the filter, so any number of devices can have no push token.
            b.HasIndex("AccountId", "PushProvider", "PushToken")
                .IsUnique()
                .HasFilter("\"PushToken\" IS NOT NULL");

            b.ToTable("client_devices", t =>
            {
                t.HasCheckConstraint("CK_client_devices_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");
                t.HasCheckConstraint("CK_client_devices_kind", "\"PrincipalKind\" = 'client'");
                // The one product name listed here is refused in any letter case, so a device row
                // cannot carry it.
                t.HasCheckConstraint("CK_client_devices_product", "lower(\"Product\") <> 'dramenex-daemon'");
                t.HasCheckConstraint("CK_client_devices_product_nonempty", "length(\"Product\") > 0");
                // The three push columns are set together or cleared together. A token of 1 to
                // 4096 characters needs one of the listed providers and an update time.
                t.HasCheckConstraint("CK_client_devices_push", "(\"PushToken\" IS NULL AND \"PushProvider\" IS NULL AND \"PushUpdatedAt\" IS NULL) OR (length(\"PushToken\") BETWEEN 1 AND 4096 AND \"PushProvider\" IN ('fcm', 'apns', 'expo') AND \"PushUpdatedAt\" IS NOT NULL)");
            });
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellCommandExecution", b =>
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

            b.Property<bool>("CancelRequested")
                .HasColumnType("INTEGER");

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

            b.Property<int?>("ExitCode")
                .HasColumnType("INTEGER");

            b.Property<long?>("FinishedAt")
                .HasColumnType("BIGINT");

            b.Property<string>("IdempotencyKey")
                .IsRequired()
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            b.Property<string>("MachineId")
                .IsRequired()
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

            b.Property<string>("SessionId")
                .HasMaxLength(200)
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

            b.HasKey("Id");

            // The idempotency key is unique per account. Resubmitting a command under the same key
            // fails on insert instead of creating a second execution.
            b.HasIndex("AccountId", "IdempotencyKey")
                .IsUnique();

            b.HasIndex("AccountId", "State", "UpdatedAt");

            // Leading columns suit finding one machine's executions in a given state ordered by
            // claim lease expiry.
            b.HasIndex("AccountId", "MachineId", "State", "ClaimLeaseExpiresAt");

            b.ToTable("command_executions", t =>
            {
                t.HasCheckConstraint("CK_command_executions_attempts", "\"AttemptCount\" >= 0");
                // FinishedAt is set exactly in the five terminal states, as with background tasks.
                t.HasCheckConstraint("CK_command_executions_finished_state", "(\"State\" IN ('succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost') AND \"FinishedAt\" IS NULL)");
                t.HasCheckConstraint("CK_command_executions_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"TargetId\") BETWEEN 1 AND 200 AND length(\"IdempotencyKey\") BETWEEN 1 AND 200");
                // PayloadHash has a fixed length of 64. Command and Cwd must be non-empty and no
                // longer than their column lengths.
                t.HasCheckConstraint("CK_command_executions_payload", "length(\"PayloadHash\") = 64 AND length(\"Command\") BETWEEN 1 AND 16000 AND length(\"Cwd\") BETWEEN 1 AND 4000");
                t.HasCheckConstraint("CK_command_executions_state", "\"State\" IN ('queued', 'dispatched', 'running', 'succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost')");
                // The timeout is in milliseconds, from 1 to 600000, which is at most ten minutes.
                // Zero is rejected.
                t.HasCheckConstraint("CK_command_executions_timeout", "\"TimeoutMs\" BETWEEN 1 AND 600000");
                t.HasCheckConstraint("CK_command_executions_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"DispatchedAt\" IS NULL OR \"DispatchedAt\" >= \"CreatedAt\") AND (\"StartedAt\" IS NULL OR \"StartedAt\" >= \"CreatedAt\") AND (\"FinishedAt\" IS NULL OR \"FinishedAt\" >= \"CreatedAt\")");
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

            // Sequence counts per stream. stdout 0 and stderr 0 can both exist for one execution.
            b.HasKey("AccountId", "ExecutionId", "Stream", "Sequence");

            // Not unique because the two streams reuse the same sequence numbers. It lets both
            // streams be read together in sequence order.
            b.HasIndex("AccountId", "ExecutionId", "Sequence");

            b.ToTable("command_execution_outputs", t =>
            {
                t.HasCheckConstraint("CK_command_execution_outputs_identity", "length(\"ExecutionId\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");
                t.HasCheckConstraint("CK_command_execution_outputs_sequence", "\"Sequence\" >= 0");
                t.HasCheckConstraint("CK_command_execution_outputs_stream", "\"Stream\" IN ('stdout', 'stderr')");
                // Empty chunks are allowed, since the lower bound is 0.
                t.HasCheckConstraint("CK_command_execution_outputs_text", "length(\"Text\") BETWEEN 0 AND 8192");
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

            // Unique across all accounts, not per account. Rows with no key yet are outside the
            // filter.
            b.HasIndex("KeyExchangePublicKey")
                .IsUnique()
                .HasFilter("\"KeyExchangePublicKey\" IS NOT NULL");

            b.HasIndex("SigningPublicKey")
                .IsUnique()
                .HasFilter("\"SigningPublicKey\" IS NOT NULL");

            b.HasIndex("AccountId", "ApprovingDeviceId");

            // An enrolled device appears in at most one pairing per account. Rows not yet approved
            // are outside the filter.
            b.HasIndex("AccountId", "EnrolledDeviceId")
                .IsUnique()
                .HasFilter("\"EnrolledDeviceId\" IS NOT NULL");

            b.HasIndex("State", "ExpiresAt");

            b.HasIndex("AccountId", "State", "ExpiresAt");

            b.ToTable("device_pairings", t =>
            {
                t.HasCheckConstraint("CK_device_pairings_consumed", "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");
                t.HasCheckConstraint("CK_device_pairings_content_key", "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");
                // When both keys are present they must differ.
                t.HasCheckConstraint("CK_device_pairings_distinct_keys", "\"SigningPublicKey\" IS NULL OR \"KeyExchangePublicKey\" IS NULL OR \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");
                t.HasCheckConstraint("CK_device_pairings_expiry", "\"ExpiresAt\" > \"CreatedAt\"");
                // All three values have a fixed length when present. The keys stay NULL until the
                // claim step fills them, as the payload check requires.
                t.HasCheckConstraint("CK_device_pairings_hashes", "length(\"ClaimSecretHash\") = 44 AND (\"SigningPublicKey\" IS NULL OR length(\"SigningPublicKey\") = 44) AND (\"KeyExchangePublicKey\" IS NULL OR length(\"KeyExchangePublicKey\") = 44)");
                // 'pair_' is five characters and the minimum length is 6, so the shortest valid id
                // is 'pair_' plus one character.
                t.HasCheckConstraint("CK_device_pairings_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'pair_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApprovingDeviceId\") BETWEEN 5 AND 200");
                // Each pairing state fixes which columns may be set. 'waiting' has no keys,
                // product, ConsumedAt, EnrolledDeviceId or EncryptedContentKey. 'claimed' adds
                // both public keys and the product. 'approved' also requires ConsumedAt,
                // EnrolledDeviceId and EncryptedContentKey. 'cancelled' and 'expired' require
                // ConsumedAt, forbid the enrolled device and content key, and leave keys and
                // product as they were. A state change has to set or clear all of these in the
                // same update, or the row fails the check. The CR LF breaks inside the literal are
                // only whitespace to SQL, but editing them changes the constraint text, and a
                // later migration would see that as a changed constraint.
                t.HasCheckConstraint("CK_device_pairings_payload", "(\"State\" = 'waiting' AND \"SigningPublicKey\" IS NULL AND \"KeyExchangePublicKey\" IS NULL\r\n    AND \"Product\" IS NULL AND \"ConsumedAt\" IS NULL AND \"EnrolledDeviceId\" IS NULL\r\n    AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'claimed' AND \"SigningPublicKey\" IS NOT NULL AND \"KeyExchangePublicKey\" IS NOT NULL\r\n    AND \"Product\" IS NOT NULL AND \"ConsumedAt\" IS NULL AND \"EnrolledDeviceId\" IS NULL\r\n    AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'approved' AND \"SigningPublicKey\" IS NOT NULL AND \"KeyExchangePublicKey\" IS NOT NULL\r\n    AND \"Product\" IS NOT NULL AND \"ConsumedAt\" IS NOT NULL AND \"EnrolledDeviceId\" IS NOT NULL\r\n    AND \"EncryptedContentKey\" IS NOT NULL)\r\nOR (\"State\" IN ('cancelled', 'expired') AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledDeviceId\" IS NULL AND \"EncryptedContentKey\" IS NULL)");
                t.HasCheckConstraint("CK_device_pairings_product", "\"Product\" IS NULL OR (length(\"Product\") > 0 AND lower(\"Product\") <> 'dramenex-daemon')");
                t.HasCheckConstraint("CK_device_pairings_state", "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");
                // Terminal rows are tied to expiry. 'approved' and 'cancelled' need ConsumedAt at
                // or before ExpiresAt, and 'expired' needs it at or after. With ExpiresAt equal to
                // T, an approval stamped one tick after T cannot be stored as 'approved'. A
                // ConsumedAt exactly equal to T satisfies every terminal state. Both columns are
                // TEXT, so the comparison is between strings.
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

            b.Property<long>("OccurredAt")
                .HasColumnType("BIGINT");

            b.Property<string>("Producer")
                .IsRequired()
                .HasMaxLength(200)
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

            // (AccountId, Id) becomes an alternate key so other rows can point at an event through
            // a composite key that keeps them within the account.
            b.HasAlternateKey("AccountId", "Id");

            // The cursor is unique per account and starts at 1. Two events of one account can
            // never share a cursor.
            b.HasIndex("AccountId", "Cursor")
                .IsUnique();

            b.HasIndex("AccountId", "OccurredAt");

            b.ToTable("domain_events", t =>
            {
                t.HasCheckConstraint("CK_domain_events_cursor", "\"Cursor\" >= 1 AND \"SchemaVersion\" >= 1 AND \"OccurredAt\" >= 0 AND \"CreatedAt\" >= 0");
                t.HasCheckConstraint("CK_domain_events_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'evt_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                // DataJson is at least two characters, the length of an empty JSON object '{}'.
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

            b.ToTable("domain_event_watermarks", t =>
            {
                // Both cursors start at 1, and the oldest may equal the next but never exceed it.
                // For example, 1 and 1 pass, and 5 with 4 fails.
                t.HasCheckConstraint("CK_domain_event_watermarks_cursors", "\"NextCursor\" >= 1 AND \"OldestCursor\" >= 1 AND \"OldestCursor\" <= \"NextCursor\"");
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

            b.HasKey("Id");

            b.HasIndex("AccountId", "LifecycleState", "UpdatedAt");

            // At most one default environment per account and machine. The filter keeps rows with
            // IsDefault = 0 out of the index. Moving the default means clearing the old row's flag
            // before setting the new one.
            b.HasIndex("AccountId", "MachineId", "IsDefault")
                .IsUnique()
                .HasFilter("\"IsDefault\" = 1");

            // Names are unique per account, machine and kind. Rows with a NULL MachineId count as
            // distinct in both SQLite and PostgreSQL unique indexes, so two browser environments
            // with the same kind and name are not stopped here.
            b.HasIndex("AccountId", "MachineId", "Kind", "Name")
                .IsUnique();

            b.ToTable("execution_environments", t =>
            {
                t.HasCheckConstraint("CK_execution_environments_backend", "length(\"Backend\") BETWEEN 1 AND 80");
                t.HasCheckConstraint("CK_execution_environments_color", "length(\"Color\") BETWEEN 4 AND 32");
                // IsDefault is an INTEGER held to 0 or 1, not a bool, so the filtered index above
                // can compare it to 1. Only a 'sandbox' may be the default. A sandbox always has a
                // machine (see the owner check), so a default row never has a NULL MachineId
                // slipping past the unique index.
                t.HasCheckConstraint("CK_execution_environments_default", "\"IsDefault\" IN (0, 1) AND (\"IsDefault\" = 0 OR \"Kind\" = 'sandbox')");
                t.HasCheckConstraint("CK_execution_environments_health", "\"HealthStatus\" IN ('healthy', 'degraded', 'unhealthy', 'unknown')");
                t.HasCheckConstraint("CK_execution_environments_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Name\") BETWEEN 1 AND 200");
                t.HasCheckConstraint("CK_execution_environments_kind_format", "length(\"Kind\") BETWEEN 1 AND 80");
                t.HasCheckConstraint("CK_execution_environments_lifecycle", "\"LifecycleState\" IN ('provisioning', 'stopped', 'starting', 'running', 'stopping', 'repairing', 'failed', 'destroying', 'destroyed')");
                // Ownership by kind: 'host' and 'sandbox' require a machine, 'browser' forbids
                // one, and any other kind may have a machine or not. A kind outside these three is
                // accepted here as long as it is 1 to 80 characters.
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

            b.ToTable("execution_grants", t =>
            {
                t.HasCheckConstraint("CK_execution_grants_client_kind", "\"ClientPrincipalKind\" = 'client'");
                // The grant's fencing token may be 0, while a writer lease's token starts at 1.
                t.HasCheckConstraint("CK_execution_grants_fence", "\"WriterFencingToken\" >= 0");
                // Token and nonce hashes are unique across all accounts through the indexes above,
                // and within one row they must differ.
                t.HasCheckConstraint("CK_execution_grants_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");
                t.HasCheckConstraint("CK_execution_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
                // RevokedAt and RevocationReason go together. ExpiresAt must be strictly after
                // IssuedAt. TEXT timestamps compare as strings.
                t.HasCheckConstraint("CK_execution_grants_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");
                // AllowedOperationsJson must be longer than two characters, which rules out an
                // empty '[]' or '{}'. The roots and provider-lease lists may be empty.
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
                // LastUsedAt must fall between CreatedAt and UpdatedAt. Recording a use means
                // raising UpdatedAt in the same update.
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

            // Position is unique per account. Swapping two preferences with two single-row updates
            // fails on the first update, because both rows briefly hold the same position. Move
            // one row to a free position first, or delete and reinsert.
            b.HasIndex("AccountId", "Position")
                .IsUnique();

            b.ToTable("integration_preferences", t =>
            {
                t.HasCheckConstraint("CK_integration_preferences_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"IntegrationAccountId\") BETWEEN 1 AND 200");
                // Positions start at 0. Gaps are allowed, since only uniqueness and the lower
                // bound are checked.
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

            // One launch witness per session within an account.
            b.HasIndex("AccountId", "SessionId")
                .IsUnique();

            b.HasIndex("AccountId", "MachineId", "CreatedAt");

            b.HasIndex("AccountId", "RequestedMachineId", "CreatedAt");

            b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

            b.ToTable("launch_witnesses", t =>
            {
                t.HasCheckConstraint("CK_launch_witnesses_identity", "length(\"EventId\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200");
                t.HasCheckConstraint("CK_launch_witnesses_timestamp", "\"CreatedAt\" >= 0");
                // Same reason as on accounts. Without a project, the three-column workspace key
                // would go unchecked.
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

            b.ToTable("machine_memberships", t =>
            {
                t.HasCheckConstraint("CK_machine_memberships_capabilities", "length(\"CapabilitiesJson\") > 0");
                // The prefix and length are checked only when a value is present.
                t.HasCheckConstraint("CK_machine_memberships_host_instance", "\"HostInstanceId\" IS NULL OR (length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_')");
                t.HasCheckConstraint("CK_machine_memberships_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");
                t.HasCheckConstraint("CK_machine_memberships_kind", "\"PrincipalKind\" = 'machine'");
                // Priority is optional. When set, it is zero or more.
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

            b.ToTable("machine_pairings", t =>
            {
                t.HasCheckConstraint("CK_machine_pairings_consumed", "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");
                t.HasCheckConstraint("CK_machine_pairings_content_key", "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");
                t.HasCheckConstraint("CK_machine_pairings_expiry", "\"ExpiresAt\" > \"CreatedAt\"");
                // When set, HostInstanceId is 20 to 80 characters and starts with 'hst_'. The same
                // rule appears on machine_memberships, so a value copied from one table passes the
                // other.
                t.HasCheckConstraint("CK_machine_pairings_host_instance", "\"HostInstanceId\" IS NULL OR (length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_')");
                // 'mpair_' is six characters and the minimum length is 7, which leaves room for
                // one character after the prefix.
                t.HasCheckConstraint("CK_machine_pairings_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'mpair_'");
                t.HasCheckConstraint("CK_machine_pairings_keys", "length(\"ClaimSecretHash\") = 44 AND length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");
                // AccountId and ApprovingDeviceId are set together. A pairing gains its owner and
                // its approver in one update.
                t.HasCheckConstraint("CK_machine_pairings_owner", "(\"AccountId\" IS NULL AND \"ApprovingDeviceId\" IS NULL) OR (\"AccountId\" IS NOT NULL AND \"ApprovingDeviceId\" IS NOT NULL)");
                // Same state table as device pairings, but here the owner columns move instead of
                // the keys. A 'waiting' row has no AccountId, so it belongs to no account until it
                // is claimed. From 'claimed' on, AccountId is required. The keys are required from
                // the first insert, since the columns are non-null. The cancelled and expired rows
                // do not constrain AccountId, so a pairing may end with or without an owner.
                t.HasCheckConstraint("CK_machine_pairings_payload", "(\"State\" = 'waiting' AND \"AccountId\" IS NULL AND \"ConsumedAt\" IS NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'claimed' AND \"AccountId\" IS NOT NULL AND \"ConsumedAt\" IS NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'approved' AND \"AccountId\" IS NOT NULL AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledMachineId\" IS NOT NULL AND \"EncryptedContentKey\" IS NOT NULL)\r\nOR (\"State\" IN ('cancelled', 'expired') AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)");
                t.HasCheckConstraint("CK_machine_pairings_project_root", "length(\"ProjectRoot\") BETWEEN 1 AND 2000");
                t.HasCheckConstraint("CK_machine_pairings_state", "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");
                // Same expiry rule as device pairings. 'approved' or 'cancelled' must be consumed
                // no later than ExpiresAt, and 'expired' no earlier. 'waiting' and 'claimed' are
                // not checked here.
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

            // An import source key is unique per account only for imported projects. Rows outside
            // the filter may repeat it or leave it NULL.
            b.HasIndex("AccountId", "ImportSourceKey")
                .IsUnique()
                .HasFilter("\"Origin\" = 'import' AND \"ImportSourceKey\" IS NOT NULL");

            b.HasIndex("AccountId", "UpdatedAt");

            b.ToTable("projects", t =>
            {
                t.HasCheckConstraint("CK_projects_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");
                // Either none of the import columns is set, or Origin is 'import' with a source
                // key of 1 to 2000 characters. Import metadata is optional in the second case.
                t.HasCheckConstraint("CK_projects_origin", "(\"Origin\" IS NULL AND \"ImportSourceKey\" IS NULL AND \"ImportMetadataJson\" IS NULL) OR (\"Origin\" = 'import' AND length(\"ImportSourceKey\") BETWEEN 1 AND 2000)");
                // A prompt mode needs a non-empty prompt, and no mode means no prompt.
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

            // The key is the project itself, so each project has at most one writer lease row.
            // Taking over a lease updates this row rather than adding a second one.
            b.HasKey("AccountId", "ProjectId");

            b.HasIndex("ExpiresAt");

            // Fencing tokens are unique across all current leases of an account, not just per
            // project. Two projects cannot hold the same token at the same time, and a project
            // cannot take a token another project still holds.
            b.HasIndex("AccountId", "FencingToken")
                .IsUnique();

            b.HasIndex("AccountId", "ExecutionEnvironmentId", "ExpiresAt");

            b.ToTable("project_writer_leases", t =>
            {
                // Every write must push expiry strictly past the write time. With UpdatedAt 1000,
                // ExpiresAt 1000 is rejected and 1001 is accepted, so a renewal that forgets to
                // raise ExpiresAt fails.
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

            // A new lease written with a null kind gets 'client', and the identity check accepts
            // no other value.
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
                // As with grants, 0 is an accepted fencing value here.
                t.HasCheckConstraint("CK_provider_credential_leases_fence", "\"WriterFencingToken\" >= 0");
                t.HasCheckConstraint("CK_provider_credential_leases_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");
                t.HasCheckConstraint("CK_provider_credential_leases_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND \"ClientPrincipalKind\" = 'client' AND length(\"ProviderAccountId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200");
                // ClaimedAt, when present, must fall within the lease window, endpoints included.
                // A claim stamped after ExpiresAt fails.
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

            // The challenge value is unique across all accounts and has a fixed length of 44.
            b.HasIndex("Value")
                .IsUnique();

            b.HasIndex("AccountId", "RecoveryCredentialId");

            b.HasIndex("AccountId", "ExpiresAt", "ConsumedAt");

            b.ToTable("recovery_challenges", t =>
            {
                // A challenge can only be consumed within its window. ConsumedAt after ExpiresAt
                // fails, even by one tick of the stored string.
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

            // At most one unrevoked recovery credential per account, because revoked rows fall
            // outside the filter. To rotate, set RevokedAt on the old row before inserting the new
            // one, or the insert hits this index.
            b.HasIndex("AccountId")
                .IsUnique()
                .HasFilter("\"RevokedAt\" IS NULL");

            b.HasIndex("EncryptionPublicKey")
                .IsUnique()
                .HasFilter("\"EncryptionPublicKey\" IS NOT NULL");

            b.HasIndex("SigningPublicKey")
                .IsUnique();

            b.HasIndex("AccountId", "RevokedAt");

            // Versions are unique per account and start at 1 (see
            // CK_recovery_credentials_version), so a replacement credential needs a version not
            // used before by that account, revoked rows included.
            b.HasIndex("AccountId", "Version")
                .IsUnique();

            b.ToTable("recovery_credentials", t =>
            {
                t.HasCheckConstraint("CK_recovery_credentials_identity", "length(\"Id\") BETWEEN 1 AND 300 AND length(\"AccountId\") BETWEEN 5 AND 200");
                // The encryption key is optional. When present, it has the same fixed length as
                // the signing key and must differ from it.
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

            // A token hash can be the successor of at most one row per account, so a chain cannot
            // fork. Unconsumed rows all hold NULL here. Unique indexes in SQLite and PostgreSQL
            // treat NULLs as distinct, so those rows never collide.
            b.HasIndex("AccountId", "ReplacedByTokenHash")
                .IsUnique();

            b.HasIndex("AccountId", "PrincipalId", "RevokedAt");

            // Covers the four columns of the replacement foreign key, so checks and cascades on it
            // can use an index.
            b.HasIndex("AccountId", "PrincipalId", "FamilyId", "ReplacedByTokenHash");

            b.ToTable("refresh_sessions", t =>
            {
                t.HasCheckConstraint("CK_refresh_sessions_consumed", "\"ConsumedAt\" IS NULL OR (\"ConsumedAt\" >= \"IssuedAt\" AND \"ConsumedAt\" <= \"ExpiresAt\")");
                // DpopJkt must be 40 to 100 characters.
                t.HasCheckConstraint("CK_refresh_sessions_dpop", "length(\"DpopJkt\") BETWEEN 40 AND 100");
                t.HasCheckConstraint("CK_refresh_sessions_expiry", "\"ExpiresAt\" > \"IssuedAt\"");
                // A row cannot name itself as its own successor. Both hashes must be exactly 64
                // characters.
                t.HasCheckConstraint("CK_refresh_sessions_hashes", "length(\"TokenHash\") = 64 AND (\"ReplacedByTokenHash\" IS NULL OR (length(\"ReplacedByTokenHash\") = 64 AND \"ReplacedByTokenHash\" <> \"TokenHash\"))");
                // FamilyId starts with 'fam_' and is at least five characters long.
                t.HasCheckConstraint("CK_refresh_sessions_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200 AND length(\"FamilyId\") BETWEEN 5 AND 200 AND substr(\"FamilyId\", 1, 4) = 'fam_'");
                // ConsumedAt and ReplacedByTokenHash are set together or not at all. Consuming a
                // token therefore needs its successor's hash in the same update, and a token can
                // never be consumed without a successor.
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
                // Ties the actor kind to the principal column. 'client' and 'machine' must name a
                // principal, and 'recovery' and 'system' must not. The right-hand side compares
                // two booleans, which works in SQLite (as 0/1) and in PostgreSQL. For example,
                // ActorKind 'system' with a principal id gives false = true and is rejected.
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
                // A session may be active or archived but not both. Archiving an active session
                // must clear Active in the same update.
                t.HasCheckConstraint("CK_sessions_archived", "NOT (\"Archived\" = 1 AND \"Active\" = 1)");
                t.HasCheckConstraint("CK_sessions_attention", "\"Attention\" IS NULL OR \"Attention\" IN ('warning', 'error')");
                t.HasCheckConstraint("CK_sessions_boolean", "\"Active\" IN (0, 1) AND \"Archived\" IN (0, 1)");
                // A session placed in a workspace must name an execution environment.
                // CK_sessions_workspace_project also requires a project.
                t.HasCheckConstraint("CK_sessions_execution_environment", "(\"ExecutionEnvironmentId\" IS NULL OR length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200) AND (\"WorkspaceId\" IS NULL OR \"ExecutionEnvironmentId\" IS NOT NULL)");
                t.HasCheckConstraint("CK_sessions_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");
                t.HasCheckConstraint("CK_sessions_kind", "length(\"Kind\") BETWEEN 1 AND 80");
                // LastActiveAt and LastMessageAt must fall between CreatedAt and UpdatedAt.
                // Bumping either one means raising UpdatedAt in the same update.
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

            // LocalId is unique per session, so a resend with the same LocalId fails as a
            // duplicate. Messages without a LocalId are NULL and never collide.
            b.HasIndex("AccountId", "SessionId", "LocalId")
                .IsUnique();

            // Seq is unique per session, so two messages cannot share a position.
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

            // Only one key per ServerIdentity may be 'active' at a time. Rows in 'retiring' or
            // 'verification-only' are outside the filter. When promoting a new key, move the
            // current active key out of 'active' first, or the promotion fails.
            b.HasIndex("ServerIdentity", "State")
                .IsUnique()
                .HasFilter("\"State\" = 'active'");

            b.ToTable("signing_keys", t =>
            {
                // The only algorithm the check accepts. Adding another one needs a new migration
                // for this constraint.
                t.HasCheckConstraint("CK_signing_keys_algorithm", "\"Algorithm\" IN ('ES256')");
                t.HasCheckConstraint("CK_signing_keys_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"ServerIdentity\") BETWEEN 5 AND 300");
                // RetireAt, when set, must be strictly after NotBefore. Both are TEXT, so the
                // comparison is between strings.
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

            // A slug is unique per account and workspace. Another workspace may reuse it.
            b.HasIndex("AccountId", "WorkspaceId", "Slug")
                .IsUnique();

            b.ToTable("workflows", t =>
            {
                // 'wf_' is three characters and the minimum length is 5, so at least two
                // characters follow the prefix.
                t.HasCheckConstraint("CK_workflows_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 3) = 'wf_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200 AND length(\"Slug\") BETWEEN 1 AND 80");
                t.HasCheckConstraint("CK_workflows_payload", "length(\"ContentHash\") = 64 AND length(\"DocumentJson\") BETWEEN 2 AND 16000 AND length(\"Name\") BETWEEN 1 AND 200");
                // DeployedRevision, when set, cannot pass Revision. With Revision 3, values 1 to 3
                // pass and 4 fails.
                t.HasCheckConstraint("CK_workflows_revision", "\"Revision\" >= 1 AND (\"DeployedRevision\" IS NULL OR \"DeployedRevision\" BETWEEN 1 AND \"Revision\")");
                t.HasCheckConstraint("CK_workflows_trigger", "\"TriggerKind\" IN ('manual', 'schedule', 'event')");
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

            // Each revision number appears once per workflow.
            b.HasIndex("AccountId", "WorkflowId", "Revision")
                .IsUnique();

            b.ToTable("workflow_revisions", t =>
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

            b.Property<bool>("CancelRequested")
                .HasColumnType("INTEGER");

            b.Property<long>("CreatedAt")
                .HasColumnType("BIGINT");

            b.Property<string>("ErrorCode")
                .HasMaxLength(80)
                .HasColumnType("TEXT");

            b.Property<long?>("FinishedAt")
                .HasColumnType("BIGINT");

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

            b.HasIndex("AccountId", "WorkspaceId", "Slug", "UpdatedAt");

            b.ToTable("workflow_runs", t =>
            {
                // FinishedAt is set exactly in the three terminal states.
                t.HasCheckConstraint("CK_workflow_runs_finished_state", "(\"State\" IN ('succeeded', 'failed', 'cancelled') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'cancelled') AND \"FinishedAt\" IS NULL)");
                // 'wfrun_' is six characters and the minimum length is 8.
                t.HasCheckConstraint("CK_workflow_runs_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wfrun_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                t.HasCheckConstraint("CK_workflow_runs_state", "\"State\" IN ('queued', 'running', 'succeeded', 'failed', 'cancelled')");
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

            // One row per node per run.
            b.HasKey("AccountId", "RunId", "NodeId");

            b.ToTable("workflow_run_nodes", t =>
            {
                t.HasCheckConstraint("CK_workflow_run_nodes_state", "\"State\" IN ('queued', 'running', 'succeeded', 'failed', 'cancelled', 'skipped')");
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

            b.Property<long>("CreatedAt")
                .HasColumnType("BIGINT");

            b.Property<string>("Cron")
                .HasMaxLength(80)
                .HasColumnType("TEXT");

            b.Property<string>("CursorJson")
                .HasMaxLength(4000)
                .HasColumnType("TEXT");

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

            // Leading columns suit a query that filters on account and Enabled and ranges over
            // NextFireAt.
            b.HasIndex("AccountId", "Enabled", "NextFireAt");

            // One trigger per workflow within an account and workspace, so a workflow cannot hold
            // both a schedule and an event trigger there. Changing a trigger's kind updates this
            // row rather than adding one.
            b.HasIndex("AccountId", "WorkspaceId", "WorkflowId")
                .IsUnique();

            b.ToTable("workflow_triggers", t =>
            {
                // 'wtrig_' is six characters and the minimum length is 8, so an id has at least
                // two characters after the prefix. substr is 1-based in both SQLite and
                // PostgreSQL.
                t.HasCheckConstraint("CK_workflow_triggers_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wtrig_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                // A trigger row is only ever 'schedule' or 'event'. A workflow whose own
                // TriggerKind is 'manual' has nothing that can go in this table.
                t.HasCheckConstraint("CK_workflow_triggers_kind", "\"Kind\" IN ('schedule', 'event')");
            });
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowTriggerDelivery", b =>
        {
            b.Property<string>("AccountId")
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            // Up to 400 characters, twice the id columns, so a key can combine several
            // identifiers.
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

            // The delivery key is unique per account, not per trigger. Two triggers of the same
            // account that produce the same key collide, and the second insert fails as a
            // duplicate. A key that must stay distinct across triggers has to carry something that
            // tells them apart. Inserting the delivery row in the same transaction as the run is
            // what lets the key stop a second run.
            b.HasKey("AccountId", "DeliveryKey");

            // Serves per-trigger history in time order, and gives the trigger foreign key an index
            // whose leading columns match it.
            b.HasIndex("AccountId", "TriggerId", "CreatedAt");

            b.ToTable("workflow_trigger_deliveries");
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

            // At most one workspace per project and execution environment.
            b.HasIndex("AccountId", "ProjectId", "ExecutionEnvironmentId")
                .IsUnique();

            b.HasIndex("AccountId", "ProjectId", "UpdatedAt");

            b.HasIndex("AccountId", "ProjectId", "State", "UpdatedAt");

            b.ToTable("workspaces", t =>
            {
                t.HasCheckConstraint("CK_workspaces_execution_environment", "length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
                // LastError is required in 'failed' and must be NULL in every other state. Leaving
                // 'failed' means clearing it in the same update.
                t.HasCheckConstraint("CK_workspaces_failure", "(\"State\" = 'failed' AND length(\"LastError\") > 0) OR (\"State\" <> 'failed' AND \"LastError\" IS NULL)");
                t.HasCheckConstraint("CK_workspaces_identity", "length(\"Title\") BETWEEN 1 AND 500 AND length(\"Cwd\") BETWEEN 1 AND 4000");
                t.HasCheckConstraint("CK_workspaces_ids", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200");
                t.HasCheckConstraint("CK_workspaces_revision", "\"SyncRevision\" >= 0");
                t.HasCheckConstraint("CK_workspaces_state", "\"State\" IN ('preparing', 'ready', 'stale', 'failed')");
                // LastSyncedAt must fall between CreatedAt and UpdatedAt.
                t.HasCheckConstraint("CK_workspaces_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"LastSyncedAt\" IS NULL OR \"LastSyncedAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")");
            });
        });

#pragma warning restore 612, 618

        // From here on only relationships are declared. Every entity is already defined above, so
        // each foreign key can name principal keys on entities anywhere in the list.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAccount", b =>
        {
            // The account's own Id fills the AccountId half of the key, so the default project
            // must be one of this account's projects. Restrict means the project cannot be deleted
            // while an account still names it as default. Clear the default first.
            b.HasOne("Dramenex.Cell.Db.Entities.CellProject", null)
                .WithMany()
                .HasForeignKey("Id", "DefaultProjectId")
                .HasPrincipalKey("AccountId", "Id")
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("FK_account_default_project");

            // Same pattern as the default project. The default session must belong to this account
            // and cannot be deleted while it is the default.
            b.HasOne("Dramenex.Cell.Db.Entities.CellSession", null)
                .WithMany()
                .HasForeignKey("Id", "DefaultSessionId")
                .HasPrincipalKey("AccountId", "Id")
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("FK_account_default_session");

            // The workspace key carries ProjectId, so the default workspace must belong to the
            // account's default project. EF Core makes (AccountId, Id, ProjectId) an alternate key
            // on workspaces for this. If any of the three columns is NULL, the foreign key is not
            // checked, which is why CK_accounts_default_workspace_project below requires a project
            // whenever a workspace is set.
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

            // Both the device and the principal are matched on AccountId as well as their id, so a
            // session cannot pair a device of one account with a principal of another. Deleting
            // either one removes its sessions.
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

            // The key includes Kind, so a client device can only attach to a principal of the same
            // account. CK_client_devices_kind pins the kind to 'client'. EF Core adds (AccountId,
            // Id, Kind) as an alternate key on auth_principals to serve as the target.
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

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellDevicePairing", b =>
        {
            // Deleting the approving device removes the pairings it approved.
            b.HasOne("Dramenex.Cell.Db.Entities.CellClientDevice", null)
                .WithMany()
                .HasForeignKey("AccountId", "ApprovingDeviceId")
                .HasPrincipalKey("AccountId", "Id")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired()
                .HasConstraintName("FK_device_pairing_approver");

            // Restrict stops a device from being deleted while some pairing still records it as
            // enrolled. Rows with a NULL EnrolledDeviceId skip the check.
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

            // Pins the grant to a principal of the same account and, with
            // CK_execution_grants_client_kind, to a client principal.
            b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "ClientPrincipal")
                .WithMany()
                .HasForeignKey("AccountId", "ClientPrincipalId", "ClientPrincipalKind")
                .HasPrincipalKey("AccountId", "Id", "Kind")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired()
                .HasConstraintName("FK_execution_grant_client_principal");

            // The workspace key carries ProjectId, so the grant's workspace must belong to the
            // grant's project.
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

            // Restrict stops a machine membership from being deleted while an integration account
            // is bound to it. Rows with no machine skip the check.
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

            // Both the auto model and the preference rows match the integration account on
            // AccountId as well, and disappear when it is deleted.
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

            // Optional references with Restrict. A NULL column skips its check, and a referenced
            // machine, project or workspace cannot be deleted while a witness names it.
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

            // Only the session reference cascades, so deleting a session removes its witness.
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

            // Same pattern as client devices. A membership only binds to a principal of the same
            // account, and CK_machine_memberships_kind pins that principal's kind to 'machine'.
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
            // No IsRequired, so while AccountId and ApprovingDeviceId are NULL the foreign key is
            // not checked. Once both are set, the approver must be a client device of that
            // account.
            b.HasOne("Dramenex.Cell.Db.Entities.CellClientDevice", null)
                .WithMany()
                .HasForeignKey("AccountId", "ApprovingDeviceId")
                .HasPrincipalKey("AccountId", "Id")
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_machine_pairing_approver");

            // Restrict stops a machine membership from being deleted while a pairing records it as
            // enrolled.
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

            // Restrict stops an execution environment from being deleted while it holds a writer
            // lease. The lease has to be removed or moved first.
            b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                .WithMany()
                .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                .HasPrincipalKey("AccountId", "Id")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("FK_writer_lease_execution_environment");

            // One-to-one with the project on (AccountId, Id). Deleting the project drops its
            // lease.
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
            // The credential is matched on AccountId as well as Id, so a challenge stays within
            // its credential's account. Removing the credential removes its challenges.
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

            // Self-reference from a consumed refresh token to the token that replaced it. The
            // foreign key carries AccountId, PrincipalId and FamilyId along with the hash, so a
            // replacement can only be a row of the same account, principal and family. Because the
            // key points forward, the successor row must exist before the predecessor is marked
            // consumed with its hash. Restrict means a successor cannot be deleted while an
            // earlier row still names it.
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

            // Composite key with the row's own AccountId, so the actor is a principal of the same
            // account. Rows with no actor skip the check. Restrict blocks deleting a principal
            // directly while an audit row names it.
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

            // The four-column key ties the session's workspace, project and environment together.
            // A session cannot sit in a workspace of another project or environment. If any column
            // is NULL the key is not checked, which the two checks above guard against for the
            // workspace case.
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

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflow", b =>
        {
            b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                .WithMany()
                .HasForeignKey("AccountId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // The workspace key carries ProjectId, so a workflow's workspace must belong to its
            // project. Deleting the workspace removes the workflow.
            b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", "Workspace")
                .WithMany()
                .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                .HasPrincipalKey("AccountId", "Id", "ProjectId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Account");

            b.Navigation("Workspace");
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

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowTrigger", b =>
        {
            // Deleting a workflow cascades to its triggers and from there to their deliveries. The
            // key includes AccountId, so a trigger can only point at a workflow of the same
            // account.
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
            // Deleting a trigger cascades to its delivery rows. Once they are gone, the same
            // delivery key can be inserted again for this account.
            b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowTrigger", "Trigger")
                .WithMany("Deliveries")
                .HasForeignKey("AccountId", "TriggerId")
                .HasPrincipalKey("AccountId", "Id")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Trigger");
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkspace", b =>
        {
            b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                .WithMany()
                .HasForeignKey("AccountId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Restrict stops an environment from being deleted while workspaces use it. Deleting
            // the project removes its workspaces instead.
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

        // These lines name the collection navigations on the principal side. They add no columns
        // or constraints.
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

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellCommandExecution", b =>
        {
            b.Navigation("Outputs");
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

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflow", b =>
        {
            b.Navigation("Revisions");

            b.Navigation("Runs");
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRun", b =>
        {
            b.Navigation("Nodes");
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowTrigger", b =>
        {
            b.Navigation("Deliveries");
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkspace", b =>
        {
            b.Navigation("Sessions");
        });
#pragma warning restore CA1861
    }
}
