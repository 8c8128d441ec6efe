/*
 * Configures part of the Entity Framework Core model for CellDbContext: column sizes and database
 * check constraints for command executions and for live-scope challenge rows, plus four DbSet
 * accessors. Each of the two static methods takes a ModelBuilder and only registers model
 * metadata. The check constraints chain conditions across columns, so the database itself rejects
 * rows whose optional columns are filled in the wrong order, such as an isolation proof without a
 * cleanup pin or a consumed challenge without its proof fields. Several constraint strings are
 * assembled in C# before they are handed to EF.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db
{
    public sealed partial class CellDbContext : DbContext
    {
        /// <summary>
        /// Sets maximum lengths on the command execution's invocation, plan, admission and
        /// cleanup-pin columns, and adds check constraints that tie them together. An isolation
        /// proof requires a cleanup pin, and a cleanup pin requires a started time plus an
        /// admission lease and claim. A canonical plan or invocation requires WorkIdentityJson and
        /// InvocationDigest.
        /// </summary>
        private static void ConfigureExecutionInvocation(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<CellCommandExecution>(entity =>
            {
                // The 2 * 1024 * 1024 limit (2097152) is the same upper bound the canonical
                // invocation and canonical plan check constraints use, so EF's length and the
                // database rule agree.
                entity.Property(row => row.CanonicalInvocationJson)
                    .HasMaxLength(2 * 1024 * 1024);
                entity.Property(row => row.ExecutionProfile)
                    .HasMaxLength(40);
                entity.Property(row => row.CanonicalWorkPlanJson)
                    .HasMaxLength(2 * 1024 * 1024);
                entity.Property(row => row.CanonicalWorkPlanDigest)
                    .HasMaxLength(128);
                entity.Property(row => row.OriginalExecutionOwner)
                    .HasMaxLength(200);
                // Lease and claim ids are capped at 128 characters here; the native admission
                // constraint below enforces the same 1 to 128 range and also requires them as a
                // pair.
                entity.Property(row => row.NativeAdmissionLeaseId)
                    .HasMaxLength(128);
                entity.Property(row => row.NativeAdmissionClaimId)
                    .HasMaxLength(128);
                entity.Property(row => row.AtStartCleanupPinJson)
                    .HasMaxLength(32768);
                // 71 characters is the 7-character 'sha256:' prefix plus 64 hex digits, which is
                // the exact length the cleanup pin constraint demands.
                entity.Property(row => row.AtStartCleanupPinDigest)
                    .HasMaxLength(71);
                // Marked as a concurrency token, so EF puts the value it loaded into the WHERE
                // clause of updates; if another writer changed the proof first, SaveChanges
                // affects no row and throws DbUpdateConcurrencyException.
                entity.Property(row => row.NativeStartedIsolationProofJson)
                    .HasMaxLength(16 * 1024)
                    .IsConcurrencyToken();
                // Starts a SQL expression from the digest text beginning at character 8, which is
                // the part after the 7-character 'sha256:' prefix.
                string cleanupDigestHexRemainder =
                    "substr(\"AtStartCleanupPinDigest\", 8)";
                const string lowercaseHexDigits = "0123456789abcdef";
                // Wraps the expression in one replace() per lowercase hex digit, giving 16 nested
                // calls; the result is empty only when every remaining character was 0-9 or a-f.
                // For 'sha256:ab', removing 'a' and then 'b' leaves '' (length 0). An uppercase
                // 'A' survives every replacement and leaves length 1, so the constraint fails.
                foreach (char digit in lowercaseHexDigits)
                {
                    cleanupDigestHexRemainder =
                        $"replace({cleanupDigestHexRemainder}, '{digit}', '')";
                }
                entity.ToTable("command_executions", table =>
                {
                    // Only a null profile or 'durable-v1' is accepted; the isolation proof
                    // constraint below additionally requires the non-null value.
                    table.HasCheckConstraint(
                        "CK_command_executions_native_profile",
                        "\"ExecutionProfile\" IS NULL OR " +
                        "\"ExecutionProfile\" = " +
                        "'durable-v1'");
                    // An isolation proof may be stored only after the row has a positive
                    // StartedAt, the durable-v1 profile and a cleanup pin. Casting to BLOB makes
                    // length count bytes, between 2 and 16384, and 2 is the size of the smallest
                    // object '{}'. json_valid together with '{' as the first character after
                    // leading spaces limits the value to a JSON object rather than an array or
                    // scalar.
                    table.HasCheckConstraint(
                        "CK_command_executions_native_started_isolation_proof",
                        "\"NativeStartedIsolationProofJson\" IS NULL OR " +
                        "(\"StartedAt\" IS NOT NULL AND " +
                        "\"StartedAt\" > 0 AND " +
                        "\"ExecutionProfile\" = " +
                        "'durable-v1' AND " +
                        "\"AtStartCleanupPinJson\" IS NOT NULL AND " +
                        "length(CAST(" +
                        "\"NativeStartedIsolationProofJson\" AS BLOB)) " +
                        "BETWEEN 2 AND 16384 AND " +
                        "json_valid(" +
                        "\"NativeStartedIsolationProofJson\") AND " +
                        "substr(ltrim(" +
                        "\"NativeStartedIsolationProofJson\"), 1, 1) = '{')");
                    // A canonical plan of 1 to 2097152 characters requires a digest of exactly 71
                    // characters, an owner of 1 to 200 characters, and non-null WorkIdentityJson
                    // and InvocationDigest. Only the digest's length is checked here, not its
                    // characters.
                    table.HasCheckConstraint(
                        "CK_command_executions_canonical_plan",
                        "\"CanonicalWorkPlanJson\" IS NULL OR " +
                        "(length(\"CanonicalWorkPlanJson\") BETWEEN 1 AND " +
                        "2097152 AND " +
                        "\"CanonicalWorkPlanDigest\" IS NOT NULL AND " +
                        "length(\"CanonicalWorkPlanDigest\") = 71 AND " +
                        "\"OriginalExecutionOwner\" IS NOT NULL AND " +
                        "length(\"OriginalExecutionOwner\") BETWEEN 1 AND 200 " +
                        "AND \"WorkIdentityJson\" IS NOT NULL AND " +
                        "\"InvocationDigest\" IS NOT NULL)");
                    // Lease and claim ids come as a pair: either both are null, or both are
                    // present with 1 to 128 characters each. A row that has only one of them is
                    // rejected.
                    table.HasCheckConstraint(
                        "CK_command_executions_native_admission",
                        "(\"NativeAdmissionLeaseId\" IS NULL AND " +
                        "\"NativeAdmissionClaimId\" IS NULL) OR " +
                        "(\"NativeAdmissionLeaseId\" IS NOT NULL AND " +
                        "length(\"NativeAdmissionLeaseId\") BETWEEN 1 AND 128 " +
                        "AND \"NativeAdmissionClaimId\" IS NOT NULL AND " +
                        "length(\"NativeAdmissionClaimId\") BETWEEN 1 AND 128)");
                    // Pin JSON and pin digest must likewise be both null or both set. When set,
                    // the row must already be started (StartedAt > 0) and the digest must be
                    // 'sha256:' followed by exactly 64 lowercase hex digits, checked with the
                    // nested replace expression built above. The admission lease and claim must
                    // also be present, so admission has to be recorded no later than the pin.
                    table.HasCheckConstraint(
                        "CK_command_executions_at_start_cleanup_pin",
                        "(\"AtStartCleanupPinJson\" IS NULL AND " +
                        "\"AtStartCleanupPinDigest\" IS NULL) OR " +
                        "(\"StartedAt\" IS NOT NULL AND " +
                        "\"StartedAt\" > 0 AND " +
                        "\"AtStartCleanupPinJson\" IS NOT NULL AND " +
                        "length(\"AtStartCleanupPinJson\") BETWEEN 1 AND 32768 " +
                        "AND \"AtStartCleanupPinDigest\" IS NOT NULL AND " +
                        "length(\"AtStartCleanupPinDigest\") = 71 AND " +
                        "substr(\"AtStartCleanupPinDigest\", 1, 7) = " +
                        "'sha256:' " +
                        "AND length(" +
                        cleanupDigestHexRemainder +
                        ") = 0 AND \"NativeAdmissionLeaseId\" IS NOT NULL " +
                        "AND length(\"NativeAdmissionLeaseId\") BETWEEN 1 " +
                        "AND 128 " +
                        "AND \"NativeAdmissionClaimId\" IS NOT NULL AND " +
                        "length(\"NativeAdmissionClaimId\") BETWEEN 1 AND 128)");
                });
                // Calls ToTable again with the same table name, so this constraint is added to
                // command_executions alongside the ones above. It gives the canonical invocation
                // the same size bound as the plan and the same WorkIdentityJson and
                // InvocationDigest prerequisites.
                entity.ToTable("command_executions", table =>
                    table.HasCheckConstraint(
                        "CK_command_executions_canonical_invocation",
                        "\"CanonicalInvocationJson\" IS NULL OR " +
                        "(length(\"CanonicalInvocationJson\") BETWEEN 1 AND " +
                        "2097152 AND " +
                        "\"WorkIdentityJson\" IS NOT NULL AND " +
                        "\"InvocationDigest\" IS NOT NULL)"));
            });
        }

        /// <summary>
        /// Maps CellExecutionNativeLiveScopeChallenge to its own table keyed by Nonce. Check
        /// constraints fix the two allowed purposes, the shape of a pending or consumed row, and
        /// the format of the identity, digest and timing columns. Indexes support lookups by
        /// account, execution claim, run revision, and state with expiry, and every row must
        /// reference an existing CellAccount.
        /// </summary>
        internal static void ConfigureExecutionNativeControllerRecovery(
            ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<CellExecutionNativeLiveScopeChallenge>(
                entity =>
                {
                    // Each digest or hex rule is rendered once from its quoted column name by the
                    // helper methods and then spliced between ' AND ' separators in the fields
                    // constraint below.
                    string nonceConstraint = LowercaseHex64Constraint("\"Nonce\"");
                    string requestDigestConstraint =
                        LowercaseSha256DigestConstraint("\"RequestDigest\"");
                    string pinDigestConstraint =
                        LowercaseSha256DigestConstraint("\"PinDigest\"");
                    string reservationDigestConstraint =
                        LowercaseSha256DigestConstraint(
                            "\"AdmissionReservationDigest\"");
                    string generationConstraint =
                        LowercaseSha256DigestConstraint("\"GrantGeneration\"");
                    string identityDigestConstraint =
                        LowercaseSha256DigestConstraint("\"WorkIdentityDigest\"");
                    string payloadHashConstraint =
                        LowercaseHex64Constraint("\"PayloadHash\"");
                    string planDigestConstraint =
                        LowercaseSha256DigestConstraint(
                            "\"CanonicalWorkPlanDigest\"");
                    string invocationDigestConstraint =
                        LowercaseSha256DigestConstraint("\"InvocationDigest\"");
                    entity.ToTable(
                        "execution_native_live_scope_challenges",
                        table =>
                        {
                            // Purpose must be one of two values: controller_adoption.v1 requires a
                            // ProposedControllerOwner of 1 to 200 characters, while
                            // retained_maintenance.v1 requires that column to be null.
                            table.HasCheckConstraint(
                                "CK_execution_native_live_scope_challenge_scope",
                                "\"Purpose\" IN ('controller_adoption.v1', " +
                                "'retained_maintenance.v1') AND " +
                                "((\"Purpose\" = 'controller_adoption.v1' AND " +
                                "\"ProposedControllerOwner\" IS NOT NULL AND " +
                                "length(\"ProposedControllerOwner\") BETWEEN 1 " +
                                "AND 200) OR " +
                                "(\"Purpose\" = 'retained_maintenance.v1' AND " +
                                "\"ProposedControllerOwner\" IS NULL))");
                            // A pending row has every proof column null. A consumed row needs
                            // ProofKind live_kernel_scope.v1, a positive observation time and
                            // process count, an OwnerGeneration of 1 to 512 characters, and a
                            // ConsumedAt inside [IssuedAt, ExpiresAt). With issued 1000 and
                            // expires 16000, consumption at 1000 or 15999 passes but 16000 is
                            // rejected. Any other State value fails both branches.
                            table.HasCheckConstraint(
                                "CK_execution_native_live_scope_challenge_state",
                                "(\"State\" = 'pending' AND " +
                                "\"ProofKind\" IS NULL AND " +
                                "\"ObservedAtUnixMilliseconds\" IS NULL AND " +
                                "\"KernelScopeProcessCount\" IS NULL AND " +
                                "\"OwnerGeneration\" IS NULL AND " +
                                "\"ConsumedAtUnixMilliseconds\" IS NULL) OR " +
                                "(\"State\" = 'consumed' AND " +
                                "\"ProofKind\" IS NOT NULL AND " +
                                "\"ProofKind\" = 'live_kernel_scope.v1' AND " +
                                "\"ObservedAtUnixMilliseconds\" IS NOT NULL AND " +
                                "\"ObservedAtUnixMilliseconds\" > 0 AND " +
                                "\"KernelScopeProcessCount\" IS NOT NULL AND " +
                                "\"KernelScopeProcessCount\" > 0 AND " +
                                "\"OwnerGeneration\" IS NOT NULL AND " +
                                "length(\"OwnerGeneration\") BETWEEN 1 AND 512 " +
                                "AND \"ConsumedAtUnixMilliseconds\" IS NOT NULL " +
                                "AND \"ConsumedAtUnixMilliseconds\" >= " +
                                "\"IssuedAtUnixMilliseconds\" AND " +
                                "\"ConsumedAtUnixMilliseconds\" < " +
                                "\"ExpiresAtUnixMilliseconds\")");
                            // Checks the format of the required columns. The challenge window is
                            // bounded: ExpiresAt must exceed IssuedAt by at most 15000 ms, so a
                            // challenge issued at 1000 may expire no later than 16000. PlanVersion
                            // must equal 4, NativeOperationId must equal ExecutionId, and the
                            // claim lease must end after issuance.
                            table.HasCheckConstraint(
                                "CK_execution_native_live_scope_challenge_fields",
                                nonceConstraint +
                                " AND length(\"Purpose\") BETWEEN 1 AND 64 AND " +
                                requestDigestConstraint +
                                " AND length(\"AccountId\") BETWEEN 1 AND 200 " +
                                "AND length(\"MachineId\") BETWEEN 1 AND 200 " +
                                "AND length(\"TargetId\") BETWEEN 1 AND 200 " +
                                "AND length(\"ExecutionId\") BETWEEN 1 AND 200 " +
                                "AND length(\"RunId\") BETWEEN 1 AND 200 " +
                                "AND length(\"NodeId\") BETWEEN 1 AND 200 " +
                                "AND \"AttemptNumber\" >= 1 AND " +
                                "length(\"AttemptId\") BETWEEN 1 AND 200 " +
                                "AND length(\"OperationKey\") BETWEEN 1 AND 500 " +
                                "AND length(\"ObservedRunOwner\") BETWEEN 1 AND " +
                                "200 AND \"ObservedRunLeaseExpiresAtUnixMilliseconds\" > 0 " +
                                "AND \"ObservedRunRevision\" >= 1 AND " +
                                "\"ClaimLeaseExpiresAtUnixMilliseconds\" > " +
                                "\"IssuedAtUnixMilliseconds\" AND " +
                                "length(\"ClaimId\") BETWEEN 1 AND 512 AND " +
                                "length(\"AdmissionLeaseId\") BETWEEN 1 AND 200 " +
                                "AND length(\"AdmissionClaimId\") BETWEEN 1 AND " +
                                "512 AND " +
                                reservationDigestConstraint +
                                " AND length(\"MachinePrincipalId\") BETWEEN 1 " +
                                "AND 200 AND \"MachineCredentialVersion\" > 0 " +
                                "AND \"AccountSecurityVersion\" > 0 AND " +
                                "\"PolicyVersion\" > 0 AND " +
                                "length(\"MachineBindingGeneration\") BETWEEN 1 " +
                                "AND 512 AND length(\"GrantId\") BETWEEN 1 AND " +
                                "200 AND " +
                                generationConstraint +
                                " AND \"WriterFencingToken\" >= 1 AND " +
                                identityDigestConstraint +
                                " AND " +
                                payloadHashConstraint +
                                " AND " +
                                planDigestConstraint +
                                " AND " +
                                invocationDigestConstraint +
                                " AND \"PlanVersion\" = 4 AND " +
                                "\"NativeOperationId\" = \"ExecutionId\" AND " +
                                "length(\"PinJson\") BETWEEN 1 AND 32768 AND " +
                                pinDigestConstraint +
                                " AND \"IssuedAtUnixMilliseconds\" > 0 AND " +
                                "\"ExpiresAtUnixMilliseconds\" > " +
                                "\"IssuedAtUnixMilliseconds\" AND " +
                                "\"ExpiresAtUnixMilliseconds\" - " +
                                "\"IssuedAtUnixMilliseconds\" <= 15000 AND " +
                                "length(\"State\") BETWEEN 1 AND 16 AND " +
                                "\"CreatedAtUnixMilliseconds\" > 0");
                        });
                    // Nonce is the primary key, so inserting a challenge whose nonce is already
                    // stored fails.
                    entity.HasKey(row => row.Nonce);
                    entity.Property(row => row.Nonce)
                        .HasMaxLength(64)
                        .IsRequired();
                    entity.Property(row => row.Purpose)
                        .HasMaxLength(64)
                        .IsRequired();
                    entity.Property(row => row.RequestDigest)
                        .HasMaxLength(71)
                        .IsRequired();
                    // Identifier columns that share the 200-character limit are configured by name
                    // in one loop; Property<string> looks up each one as a string-typed property.
                    foreach (string required in new[]
                    {
                        nameof(CellExecutionNativeLiveScopeChallenge.AccountId),
                        nameof(CellExecutionNativeLiveScopeChallenge.MachineId),
                        nameof(CellExecutionNativeLiveScopeChallenge.TargetId),
                        nameof(CellExecutionNativeLiveScopeChallenge.ExecutionId),
                        nameof(CellExecutionNativeLiveScopeChallenge.RunId),
                        nameof(CellExecutionNativeLiveScopeChallenge.NodeId),
                        nameof(CellExecutionNativeLiveScopeChallenge.AttemptId),
                        nameof(CellExecutionNativeLiveScopeChallenge
                            .MachinePrincipalId),
                        nameof(CellExecutionNativeLiveScopeChallenge.GrantId),
                        nameof(
                            CellExecutionNativeLiveScopeChallenge
                                .NativeOperationId)
                    })
                    {
                        entity.Property<string>(required)
                            .HasMaxLength(200)
                            .IsRequired();
                    }
                    entity.Property(row => row.OperationKey)
                        .HasMaxLength(500)
                        .IsRequired();
                    entity.Property(row => row.ObservedRunOwner)
                        .HasMaxLength(200)
                        .IsRequired();
                    entity.Property(row => row.ClaimId)
                        .HasMaxLength(512)
                        .IsRequired();
                    entity.Property(row => row.AdmissionLeaseId)
                        .HasMaxLength(200)
                        .IsRequired();
                    entity.Property(row => row.AdmissionClaimId)
                        .HasMaxLength(512)
                        .IsRequired();
                    entity.Property(row => row.AdmissionReservationDigest)
                        .HasMaxLength(71)
                        .IsRequired();
                    entity.Property(row => row.MachineBindingGeneration)
                        .HasMaxLength(512)
                        .IsRequired();
                    entity.Property(row => row.GrantGeneration)
                        .HasMaxLength(71)
                        .IsRequired();
                    entity.Property(row => row.WorkIdentityDigest)
                        .HasMaxLength(71)
                        .IsRequired();
                    entity.Property(row => row.PayloadHash)
                        .HasMaxLength(64)
                        .IsRequired();
                    entity.Property(row => row.CanonicalWorkPlanDigest)
                        .HasMaxLength(71)
                        .IsRequired();
                    entity.Property(row => row.InvocationDigest)
                        .HasMaxLength(71)
                        .IsRequired();
                    entity.Property(row => row.PinJson)
                        .HasMaxLength(32768)
                        .IsRequired();
                    entity.Property(row => row.PinDigest)
                        .HasMaxLength(71)
                        .IsRequired();
                    entity.Property(row => row.ProposedControllerOwner)
                        .HasMaxLength(200);
                    // State is a concurrency token, so an update from pending to consumed carries
                    // the loaded State in its WHERE clause. If two callers consume the same
                    // challenge, the second update matches no row and EF throws
                    // DbUpdateConcurrencyException instead of consuming the challenge twice.
                    entity.Property(row => row.State)
                        .HasMaxLength(16)
                        .IsRequired()
                        .IsConcurrencyToken();
                    entity.Property(row => row.ProofKind)
                        .HasMaxLength(64);
                    entity.Property(row => row.OwnerGeneration)
                        .HasMaxLength(512);
                    // Timestamp, lease-expiry and fencing-token columns are given an explicit
                    // BIGINT column type in the schema.
                    foreach (string signed64Column in new[]
                    {
                        nameof(CellExecutionNativeLiveScopeChallenge
                            .ObservedRunLeaseExpiresAtUnixMilliseconds),
                        nameof(CellExecutionNativeLiveScopeChallenge
                            .ClaimLeaseExpiresAtUnixMilliseconds),
                        nameof(CellExecutionNativeLiveScopeChallenge
                            .WriterFencingToken),
                        nameof(CellExecutionNativeLiveScopeChallenge
                            .IssuedAtUnixMilliseconds),
                        nameof(CellExecutionNativeLiveScopeChallenge
                            .ExpiresAtUnixMilliseconds),
                        nameof(CellExecutionNativeLiveScopeChallenge
                            .ObservedAtUnixMilliseconds),
                        nameof(CellExecutionNativeLiveScopeChallenge
                            .ConsumedAtUnixMilliseconds),
                        nameof(CellExecutionNativeLiveScopeChallenge
                            .CreatedAtUnixMilliseconds)
                    })
                    {
                        entity.Property(signed64Column)
                            .HasColumnType("BIGINT");
                    }
                    entity
                        .HasIndex(row => row.AccountId)
                        .HasDatabaseName(
                            "IX_execution_native_live_scope_challenges_Account");
                    // Account, execution and claim together index the lookup of challenges issued
                    // for one execution claim within an account.
                    entity
                        .HasIndex(row => new
                        {
                            row.AccountId,
                            row.ExecutionId,
                            row.ClaimId
                        })
                        .HasDatabaseName(
                            "IX_execution_native_live_scope_challenges_ExecutionClaim");
                    entity
                        .HasIndex(row => new
                        {
                            row.AccountId,
                            row.RunId,
                            row.ObservedRunRevision
                        })
                        .HasDatabaseName(
                            "IX_execution_native_live_scope_challenges_RunRevision");
                    // State leads this index, so a query that fixes one State can range over its
                    // rows in ExpiresAt order.
                    entity
                        .HasIndex(row => new
                        {
                            row.State,
                            row.ExpiresAtUnixMilliseconds
                        })
                        .HasDatabaseName(
                            "IX_execution_native_live_scope_challenges_StateExpiry");
                    // Restrict delete means an account that still has challenge rows cannot be
                    // deleted until those rows are removed.
                    entity.HasOne<CellAccount>()
                        .WithMany()
                        .HasForeignKey(row => row.AccountId)
                        .OnDelete(DeleteBehavior.Restrict);
                });
        }

        /// <summary>
        /// Each of these expression-bodied accessors calls Set&lt;T&gt;() on every read instead of
        /// reading a stored field.
        /// </summary>
        public DbSet<CellExecutionArtifactCollectionReceipt>
            ExecutionArtifactCollectionReceipts =>
            Set<CellExecutionArtifactCollectionReceipt>();

        public DbSet<CellExecutionResultReference> ExecutionResultReferences =>
            Set<CellExecutionResultReference>();

        public DbSet<CellExecutionSourceRepository> ExecutionSourceRepositories =>
            Set<CellExecutionSourceRepository>();

        public DbSet<CellExecutionSourceClosure> ExecutionSourceClosures =>
            Set<CellExecutionSourceClosure>();
    }
}
