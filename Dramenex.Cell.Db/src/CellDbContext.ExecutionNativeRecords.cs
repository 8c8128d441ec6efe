/*
 * Maps five execution record types onto relational tables: start-cleanup receipts, artifact
 * collection receipts, result references, source repositories and source closures. The single
 * static method registers each entity in turn with column lengths, keys, indexes and foreign keys.
 * Most row rules are also written as check constraints in SQLite SQL (json_valid, GLOB, CAST AS
 * BLOB), so the database itself rejects rows that break them. Every entity has a foreign key with
 * restricted delete to an account, project or repository, so the parent row cannot be deleted
 * while these rows still point at it. Source closures reference the repository alternate key
 * declared just before them.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// Adds all five entity mappings to the given model builder. Each configuration block is
    /// independent except the last, whose foreign key targets the composite alternate key set up
    /// for source repositories.
    /// </summary>
    private static void ConfigureExecutionNativeRecords(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellExecutionNativeAtStartCleanupReceipt>(entity =>
        {
            // Each helper call returns a SQL fragment for one quoted column name, and the fragment
            // is interpolated into the fields constraint below. The double quotes are part of the
            // identifier, so a renamed property must be changed here as well as in the mapping.
            var evidenceDigestConstraint = LowercaseSha256DigestConstraint("\"EvidenceDigest\"");
            var pinDigestConstraint = LowercaseSha256DigestConstraint("\"PinDigest\"");
            var reservationDigestConstraint = LowercaseSha256DigestConstraint("\"AdmissionReservationDigest\"");
            var requestDigestConstraint = LowercaseSha256DigestConstraint("\"RequestDigest\"");
            var requestNonceConstraint = LowercaseHex64Constraint("\"RequestNonce\"");

            entity.ToTable("execution_native_at_start_cleanup_receipts", table =>
            {
                // A receipt is either pending, with every proof column null, or proven, with all
                // of them filled and ordered in time. Example: with Issued 1000 and Expires 61000,
                // Consumed 1000 passes and Consumed 61000 fails, because the window is half-open.
                // Acknowledged may be set only after AdmissionReleased is set, and it must not be
                // earlier than that release time.
                table.HasCheckConstraint(
                    "CK_execution_native_start_cleanup_receipt_state",
                    "(\"State\" = 'pending' AND \"ProofKind\" IS NULL AND \"ObservedAtUnixMilliseconds\" IS NULL AND \"ConsumedAtUnixMilliseconds\" IS NULL AND \"OwnerGeneration\" IS NULL AND \"AdmissionReleasedAtUnixMilliseconds\" IS NULL AND \"AcknowledgedAtUnixMilliseconds\" IS NULL) OR (\"State\" = 'proven' AND \"ProofKind\" IS NOT NULL AND \"ProofKind\" = 'retained_kernel_scope_empty.v1' AND \"ObservedAtUnixMilliseconds\" IS NOT NULL AND \"ObservedAtUnixMilliseconds\" > 0 AND \"ConsumedAtUnixMilliseconds\" IS NOT NULL AND \"ConsumedAtUnixMilliseconds\" >= \"IssuedAtUnixMilliseconds\" AND \"ConsumedAtUnixMilliseconds\" < \"ExpiresAtUnixMilliseconds\" AND \"OwnerGeneration\" IS NOT NULL AND length(\"OwnerGeneration\") BETWEEN 1 AND 512 AND (\"AdmissionReleasedAtUnixMilliseconds\" IS NULL OR \"AdmissionReleasedAtUnixMilliseconds\" >= \"ConsumedAtUnixMilliseconds\") AND (\"AcknowledgedAtUnixMilliseconds\" IS NULL OR (\"AdmissionReleasedAtUnixMilliseconds\" IS NOT NULL AND \"AcknowledgedAtUnixMilliseconds\" >= \"AdmissionReleasedAtUnixMilliseconds\")))");
                // Bounds every identity and timing column. The request window, Expires minus
                // Issued, is positive and at most 60000 ms. For example, Issued 5000 with Expires
                // 65000 is accepted, but Expires 65001 is rejected. CommandState accepts only the
                // five listed terminal values, and CommandUpdated may not precede CommandFinished.
                table.HasCheckConstraint(
                    "CK_execution_native_start_cleanup_receipt_fields",
                    $"{evidenceDigestConstraint} AND {pinDigestConstraint} AND length(\"PinJson\") BETWEEN 1 AND 32768 AND length(\"AccountId\") BETWEEN 1 AND 200 AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"TargetId\") BETWEEN 1 AND 200 AND length(\"ExecutionId\") BETWEEN 1 AND 200 AND length(\"ClaimId\") BETWEEN 1 AND 512 AND length(\"AdmissionLeaseId\") BETWEEN 1 AND 200 AND {reservationDigestConstraint} AND length(\"MachinePrincipalId\") BETWEEN 1 AND 200 AND \"MachineCredentialVersion\" > 0 AND \"MachineAccountSecurityVersion\" > 0 AND \"CommandState\" IN ('succeeded','failed','timed_out','cancelled','transport_lost') AND \"CommandFinishedAtUnixMilliseconds\" > 0 AND \"CommandUpdatedAtUnixMilliseconds\" >= \"CommandFinishedAtUnixMilliseconds\" AND {requestNonceConstraint} AND \"IssuedAtUnixMilliseconds\" > 0 AND \"ExpiresAtUnixMilliseconds\" > \"IssuedAtUnixMilliseconds\" AND \"ExpiresAtUnixMilliseconds\" - \"IssuedAtUnixMilliseconds\" <= 60000 AND {requestDigestConstraint} AND \"CreatedAtUnixMilliseconds\" > 0");
            });

            // The evidence digest alone identifies a receipt, so inserting the same evidence a
            // second time fails on the primary key instead of adding a row.
            entity.HasKey(row => row.EvidenceDigest);
            // 71 characters fits a "sha256:" prefix (7) plus 64 hex digits. The other digest
            // columns in this file use the same length.
            entity.Property(row => row.EvidenceDigest).HasMaxLength(71).IsRequired();
            entity.Property(row => row.PinDigest).HasMaxLength(71).IsRequired();
            entity.Property(row => row.PinJson).HasMaxLength(32_768).IsRequired();
            // These four identifiers share the 200-character limit that the fields check
            // constraint enforces from the database side as 1..200.
            foreach (var text in new[]
            {
                nameof(CellExecutionNativeAtStartCleanupReceipt.AccountId),
                nameof(CellExecutionNativeAtStartCleanupReceipt.MachineId),
                nameof(CellExecutionNativeAtStartCleanupReceipt.TargetId),
                nameof(CellExecutionNativeAtStartCleanupReceipt.ExecutionId),
            })
            {
                entity.Property<string>(text).HasMaxLength(200).IsRequired();
            }

            entity.Property(row => row.ClaimId).HasMaxLength(512).IsRequired();
            entity.Property(row => row.AdmissionLeaseId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.AdmissionReservationDigest).HasMaxLength(71).IsRequired();
            entity.Property(row => row.MachinePrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.CommandState).HasMaxLength(32).IsRequired();
            entity.Property(row => row.RequestNonce).HasMaxLength(64).IsRequired();
            entity.Property(row => row.RequestDigest).HasMaxLength(71).IsRequired();
            // State is a concurrency token. EF Core puts its original value in the WHERE clause of
            // updates, so a pending-to-proven update that races another writer affects no row and
            // raises a concurrency exception instead of overwriting.
            entity.Property(row => row.State).HasMaxLength(16).IsRequired().IsConcurrencyToken();
            // ProofKind and OwnerGeneration are nullable because they stay empty while a receipt
            // is pending, as the state constraint requires.
            entity.Property(row => row.ProofKind).HasMaxLength(64);
            entity.Property(row => row.OwnerGeneration).HasMaxLength(512);
            entity.Property(row => row.MachineCredentialVersion).IsRequired();
            entity.Property(row => row.MachineAccountSecurityVersion).IsRequired();
            // Every timestamp is stored as a 64-bit integer of Unix milliseconds, which the
            // ordering comparisons in the check constraints rely on.
            foreach (var text in new[]
            {
                nameof(CellExecutionNativeAtStartCleanupReceipt.CommandFinishedAtUnixMilliseconds),
                nameof(CellExecutionNativeAtStartCleanupReceipt.CommandUpdatedAtUnixMilliseconds),
                nameof(CellExecutionNativeAtStartCleanupReceipt.IssuedAtUnixMilliseconds),
                nameof(CellExecutionNativeAtStartCleanupReceipt.ExpiresAtUnixMilliseconds),
                nameof(CellExecutionNativeAtStartCleanupReceipt.ObservedAtUnixMilliseconds),
                nameof(CellExecutionNativeAtStartCleanupReceipt.ConsumedAtUnixMilliseconds),
                nameof(CellExecutionNativeAtStartCleanupReceipt.AdmissionReleasedAtUnixMilliseconds),
                nameof(CellExecutionNativeAtStartCleanupReceipt.AcknowledgedAtUnixMilliseconds),
                nameof(CellExecutionNativeAtStartCleanupReceipt.CreatedAtUnixMilliseconds),
            })
            {
                entity.Property(text).HasColumnType("BIGINT");
            }

            // A unique nonce means a request nonce can back at most one receipt. A replayed
            // request fails with a unique-index violation.
            entity.HasIndex(row => row.RequestNonce)
                .IsUnique()
                .HasDatabaseName("UX_execution_native_start_cleanup_receipts_RequestNonce");
            // This index is not unique, so one execution claim may accumulate several receipts. It
            // only speeds lookups by account, execution and claim.
            entity.HasIndex(row => new { row.AccountId, row.ExecutionId, row.ClaimId })
                .HasDatabaseName("IX_execution_native_start_cleanup_receipts_ExecutionClaim");

            // Restrict makes deleting an account fail while any receipt still references it.
            entity.HasOne<CellAccount>()
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CellExecutionArtifactCollectionReceipt>(entity =>
        {
            entity.ToTable(
                "execution_artifact_collection_receipts",
                table =>
                {
                    // Input and content sizes must lie between 1 byte and 33554432 bytes (32 ×
                    // 1024 × 1024). Consumption may not be dated before issue, and a null
                    // ConsumedAt marks a receipt that has not been used yet.
                    table.HasCheckConstraint(
                        "CK_execution_collection_bounds",
                        "\"InputSizeBytes\" BETWEEN 1 AND 33554432 AND \"ContentSizeBytes\" BETWEEN 1 AND 33554432 AND \"AttemptNumber\" >= 1 AND \"ExpiresAtUnixMilliseconds\" > \"IssuedAtUnixMilliseconds\" AND (\"ConsumedAtUnixMilliseconds\" IS NULL OR \"ConsumedAtUnixMilliseconds\" >= \"IssuedAtUnixMilliseconds\")");
                    // The sealed result id and manifest digest are set together or not at all, and
                    // only on a consumed receipt. A row with ConsumedAt null and SealedResultId
                    // set is rejected.
                    table.HasCheckConstraint(
                        "CK_execution_collection_seal_link",
                        "(\"ConsumedAtUnixMilliseconds\" IS NOT NULL OR (\"SealedResultId\" IS NULL AND \"SealedManifestDigest\" IS NULL)) AND ((\"SealedResultId\" IS NULL AND \"SealedManifestDigest\" IS NULL) OR (\"SealedResultId\" IS NOT NULL AND \"SealedManifestDigest\" IS NOT NULL AND length(\"SealedResultId\") BETWEEN 1 AND 200 AND length(\"SealedManifestDigest\") = 71))");
                    // This constraint checks only the lengths of these digests, not any prefix or
                    // hex alphabet.
                    table.HasCheckConstraint(
                        "CK_execution_collection_digests",
                        "length(\"WorkIdentityDigest\") = 71 AND length(\"InvocationDigest\") = 71 AND length(\"InputDigest\") = 71 AND length(\"ContentDigest\") = 71");
                    table.HasCheckConstraint(
                        "CK_execution_collection_disposition",
                        "\"Disposition\" IN ('clean','redacted','unscanned_no_declared_secret_inputs')");
                    // GrantGeneration has the same 71-character digest length, and the writer
                    // fencing token starts at 1.
                    table.HasCheckConstraint(
                        "CK_execution_collection_grant",
                        "length(\"GrantId\") BETWEEN 1 AND 200 AND length(\"GrantGeneration\") = 71 AND length(\"NativeFence\") BETWEEN 1 AND 128 AND \"WriterFencingToken\" >= 1");
                    // The evidence is optional. When it is present, length of the BLOB cast counts
                    // bytes, not characters, so multi-byte UTF-8 text reaches the 4096 limit
                    // sooner. It must be valid JSON whose first character after leading spaces are
                    // trimmed is '{', so arrays and scalars are refused. Two bytes is the smallest
                    // possible object, "{}".
                    table.HasCheckConstraint(
                        "CK_execution_collection_native_isolation_evidence",
                        "\"NativeIsolationEvidenceJson\" IS NULL OR (length(CAST(\"NativeIsolationEvidenceJson\" AS BLOB)) BETWEEN 2 AND 4096 AND json_valid(\"NativeIsolationEvidenceJson\") AND substr(ltrim(\"NativeIsolationEvidenceJson\"), 1, 1) = '{')");
                });

            // Id is the primary key. The alternate key on (AccountId, Id) also makes that pair
            // unique, giving other tables an account-scoped composite target.
            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            foreach (var text in new[]
            {
                nameof(CellExecutionArtifactCollectionReceipt.Id),
                nameof(CellExecutionArtifactCollectionReceipt.AccountId),
                nameof(CellExecutionArtifactCollectionReceipt.ExecutionId),
                nameof(CellExecutionArtifactCollectionReceipt.AuthenticatedPrincipalId),
                nameof(CellExecutionArtifactCollectionReceipt.MachineId),
                nameof(CellExecutionArtifactCollectionReceipt.TargetId),
                nameof(CellExecutionArtifactCollectionReceipt.ClaimId),
                nameof(CellExecutionArtifactCollectionReceipt.WorkId),
                nameof(CellExecutionArtifactCollectionReceipt.RunId),
                nameof(CellExecutionArtifactCollectionReceipt.NodeId),
                nameof(CellExecutionArtifactCollectionReceipt.AttemptId),
                nameof(CellExecutionArtifactCollectionReceipt.CollectorId),
            })
            {
                // All twelve identifier columns are required and capped at 200 characters.
                entity.Property<string>(text).HasMaxLength(200).IsRequired();
            }

            entity.Property(row => row.OperationKey).HasMaxLength(500).IsRequired();
            foreach (var text in new[]
            {
                nameof(CellExecutionArtifactCollectionReceipt.WorkIdentityDigest),
                nameof(CellExecutionArtifactCollectionReceipt.InvocationDigest),
                nameof(CellExecutionArtifactCollectionReceipt.InputDigest),
                nameof(CellExecutionArtifactCollectionReceipt.ContentDigest),
            })
            {
                entity.Property<string>(text).HasMaxLength(71).IsRequired();
            }

            entity.Property(row => row.RelativePath).HasMaxLength(1_024).IsRequired();
            entity.Property(row => row.Kind).HasMaxLength(64).IsRequired();
            entity.Property(row => row.MediaType).HasMaxLength(128).IsRequired();
            entity.Property(row => row.CollectorVersion).HasMaxLength(64).IsRequired();
            // The evidence JSON is a concurrency token, so an update fails if another writer
            // changed the stored evidence after this row was loaded.
            entity.Property(row => row.NativeIsolationEvidenceJson)
                .HasMaxLength(4_096)
                .IsConcurrencyToken();
            entity.Property(row => row.Disposition).HasMaxLength(64).IsRequired();
            entity.Property(row => row.GrantId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.GrantGeneration).HasMaxLength(71).IsRequired();
            entity.Property(row => row.NativeFence).HasMaxLength(128).IsRequired();
            entity.Property(row => row.SealedResultId).HasMaxLength(200);
            entity.Property(row => row.SealedManifestDigest).HasMaxLength(71);
            // This index is not unique and only supports lookups. Two receipts with the same path
            // and content digest can coexist, for example one consumed and one not.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.ExecutionId,
                row.ClaimId,
                row.RelativePath,
                row.ContentDigest,
                row.ConsumedAtUnixMilliseconds,
            });

            // Execution-owned evidence accounts must not delete records that
            // future retention, retry, and release gates still need.
            entity.HasOne<CellAccount>()
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Result references link a produced result to a consumer attempt. They may carry intent
        // and provenance fields, and they may be revoked later.
        modelBuilder.Entity<CellExecutionResultReference>(entity =>
        {
            entity.ToTable(
                "execution_result_references",
                table =>
                {
                    // A reference is live when both revoke columns are null. When revoked,
                    // RevokedAt must be at least CreatedAt and RevokedByOperationKey must have
                    // 1..500 characters. A row with only one of the two set is rejected.
                    table.HasCheckConstraint(
                        "CK_execution_reference_lifecycle",
                        "\"ConsumerWriterFencingToken\" >= 1 AND \"CreatedAtUnixMilliseconds\" > 0 AND ((\"RevokedAtUnixMilliseconds\" IS NULL AND \"RevokedByOperationKey\" IS NULL) OR (\"RevokedAtUnixMilliseconds\" IS NOT NULL AND \"RevokedAtUnixMilliseconds\" >= \"CreatedAtUnixMilliseconds\" AND \"RevokedByOperationKey\" IS NOT NULL AND length(\"RevokedByOperationKey\") BETWEEN 1 AND 500))");
                    table.HasCheckConstraint(
                        "CK_execution_reference_kind",
                        "\"ReferenceKind\" IN ('dependency','pin')");
                    table.HasCheckConstraint(
                        "CK_execution_reference_digests",
                        "length(\"ProducerManifestDigest\") = 71 AND length(\"ConsumerWorkIdentityDigest\") = 71 AND length(\"ConsumerInvocationDigest\") = 71");
                    // The five provenance columns are all null or all present. When present, the
                    // two digest columns must be "sha256:" followed by 64 characters from 0-9a-f.
                    // The NOT GLOB '*[^0-9a-f]*' test rejects any character outside that set,
                    // including uppercase hex.
                    table.HasCheckConstraint(
                        "CK_execution_reference_provenance",
                        "(\"ReferenceIntentId\" IS NULL AND \"ProducerIntentId\" IS NULL AND \"PublishedVersionId\" IS NULL AND \"PublishedPermissionsDigest\" IS NULL AND \"ConsumerGrantGeneration\" IS NULL) OR (\"ReferenceIntentId\" IS NOT NULL AND length(\"ReferenceIntentId\") BETWEEN 1 AND 200 AND \"ProducerIntentId\" IS NOT NULL AND length(\"ProducerIntentId\") BETWEEN 1 AND 200 AND \"PublishedVersionId\" IS NOT NULL AND length(\"PublishedVersionId\") BETWEEN 1 AND 200 AND \"PublishedPermissionsDigest\" IS NOT NULL AND length(\"PublishedPermissionsDigest\") = 71 AND substr(\"PublishedPermissionsDigest\", 1, 7) = 'sha256:' AND substr(\"PublishedPermissionsDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"ConsumerGrantGeneration\" IS NOT NULL AND length(\"ConsumerGrantGeneration\") = 71 AND substr(\"ConsumerGrantGeneration\", 1, 7) = 'sha256:' AND substr(\"ConsumerGrantGeneration\", 8, 64) NOT GLOB '*[^0-9a-f]*')");
                    // Revocation audit columns are all null or all set. When they are null, a
                    // reference that carries an intent may not be revoked. When they are set, full
                    // provenance and revoke fields must also be present. A reference without an
                    // intent can therefore be revoked with no audit columns, while one with an
                    // intent needs the grant, its generation and the revoking intent.
                    table.HasCheckConstraint(
                        "CK_execution_reference_revoke_audit",
                        "(\"RevokedByGrantId\" IS NULL AND \"RevokedByGrantGeneration\" IS NULL AND \"RevokedByIntentId\" IS NULL AND (\"ReferenceIntentId\" IS NULL OR \"RevokedAtUnixMilliseconds\" IS NULL)) OR (\"RevokedByGrantId\" IS NOT NULL AND length(\"RevokedByGrantId\") BETWEEN 1 AND 200 AND \"RevokedByGrantGeneration\" IS NOT NULL AND length(\"RevokedByGrantGeneration\") = 71 AND substr(\"RevokedByGrantGeneration\", 1, 7) = 'sha256:' AND substr(\"RevokedByGrantGeneration\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"RevokedByIntentId\" IS NOT NULL AND length(\"RevokedByIntentId\") BETWEEN 1 AND 200 AND \"ReferenceIntentId\" IS NOT NULL AND length(\"ReferenceIntentId\") BETWEEN 1 AND 200 AND \"ProducerIntentId\" IS NOT NULL AND length(\"ProducerIntentId\") BETWEEN 1 AND 200 AND \"PublishedVersionId\" IS NOT NULL AND length(\"PublishedVersionId\") BETWEEN 1 AND 200 AND \"PublishedPermissionsDigest\" IS NOT NULL AND length(\"PublishedPermissionsDigest\") = 71 AND substr(\"PublishedPermissionsDigest\", 1, 7) = 'sha256:' AND substr(\"PublishedPermissionsDigest\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"ConsumerGrantGeneration\" IS NOT NULL AND length(\"ConsumerGrantGeneration\") = 71 AND substr(\"ConsumerGrantGeneration\", 1, 7) = 'sha256:' AND substr(\"ConsumerGrantGeneration\", 8, 64) NOT GLOB '*[^0-9a-f]*' AND \"RevokedAtUnixMilliseconds\" IS NOT NULL AND \"RevokedAtUnixMilliseconds\" >= \"CreatedAtUnixMilliseconds\" AND \"RevokedByOperationKey\" IS NOT NULL AND length(\"RevokedByOperationKey\") BETWEEN 1 AND 500)");
                });

            // ReferenceId is the sole primary key. Duplicate detection among live references
            // relies on the filtered unique indexes below.
            entity.HasKey(row => row.ReferenceId);

            foreach (var text in new[]
            {
                nameof(CellExecutionResultReference.ReferenceId),
                nameof(CellExecutionResultReference.AccountId),
                nameof(CellExecutionResultReference.ResultId),
                nameof(CellExecutionResultReference.ProducerAttemptId),
                nameof(CellExecutionResultReference.ConsumerRunId),
                nameof(CellExecutionResultReference.ConsumerNodeId),
                nameof(CellExecutionResultReference.ConsumerAttemptId),
                nameof(CellExecutionResultReference.ConsumerGrantId),
            })
            {
                entity.Property<string>(text).HasMaxLength(200).IsRequired();
            }

            foreach (var text in new[]
            {
                nameof(CellExecutionResultReference.ProducerManifestDigest),
                nameof(CellExecutionResultReference.ConsumerWorkIdentityDigest),
                nameof(CellExecutionResultReference.ConsumerInvocationDigest),
            })
            {
                entity.Property<string>(text).HasMaxLength(71).IsRequired();
            }

            // These optional identifiers may be null, but the check constraints require 1..200
            // characters whenever they are set.
            foreach (var text in new[]
            {
                nameof(CellExecutionResultReference.ReferenceIntentId),
                nameof(CellExecutionResultReference.ProducerIntentId),
                nameof(CellExecutionResultReference.PublishedVersionId),
                nameof(CellExecutionResultReference.RevokedByGrantId),
                nameof(CellExecutionResultReference.RevokedByIntentId),
            })
            {
                entity.Property<string>(text).HasMaxLength(200);
            }

            // The optional digests are capped at 71 characters here. The sha256-prefix format is
            // enforced only by the provenance and audit constraints.
            foreach (var text in new[]
            {
                nameof(CellExecutionResultReference.PublishedPermissionsDigest),
                nameof(CellExecutionResultReference.ConsumerGrantGeneration),
                nameof(CellExecutionResultReference.RevokedByGrantGeneration),
            })
            {
                entity.Property<string>(text).HasMaxLength(71);
            }

            entity.Property(row => row.ReferenceKind).HasMaxLength(20).IsRequired();
            entity.Property(row => row.ConsumerOperationKey).HasMaxLength(500).IsRequired();
            entity.Property(row => row.RevokedByOperationKey).HasMaxLength(500);
            // Supports finding references to a result, with RevokedAt last so that live (null)
            // rows can be separated from revoked ones.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.ResultId,
                row.RevokedAtUnixMilliseconds,
            });
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.ConsumerRunId,
                row.ConsumerNodeId,
                row.ConsumerAttemptId,
            });
            // Among live references without an intent, each result may be referenced only once per
            // consumer attempt and kind. Revoked rows fall outside the filter, so a reference can
            // be created again after it is revoked.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.ResultId,
                row.ConsumerRunId,
                row.ConsumerNodeId,
                row.ConsumerAttemptId,
                row.ReferenceKind,
            })
                .IsUnique()
                .HasFilter("\"RevokedAtUnixMilliseconds\" IS NULL AND \"ReferenceIntentId\" IS NULL");
            // References that carry an intent include ReferenceIntentId in the uniqueness.
            // Different intents may therefore hold live references of the same kind from the same
            // attempt, but one intent may not hold two.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.ResultId,
                row.ConsumerRunId,
                row.ConsumerNodeId,
                row.ConsumerAttemptId,
                row.ReferenceKind,
                row.ReferenceIntentId,
            })
                .IsUnique()
                .HasFilter("\"RevokedAtUnixMilliseconds\" IS NULL AND \"ReferenceIntentId\" IS NOT NULL");

            entity.HasOne<CellAccount>()
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CellExecutionSourceRepository>(entity =>
        {
            entity.ToTable("execution_source_repositories", table =>
            {
                // Repository state is limited to active or revoked, and UpdatedAt may not precede
                // CreatedAt, which must be positive.
                table.HasCheckConstraint("CK_execution_source_repository_state",
                    "\"State\" IN ('active','revoked') AND \"CreatedAt\" > 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // Anonymous repositories have no credential handle or revision. Brokered
                // repositories must have both, each 1..200 characters. A brokered row missing its
                // revision is rejected.
                table.HasCheckConstraint("CK_execution_source_repository_credentials",
                    "(\"CredentialMode\" = 'anonymous' AND \"CredentialHandle\" IS NULL AND \"CredentialRevision\" IS NULL) OR (\"CredentialMode\" = 'brokered' AND \"CredentialHandle\" IS NOT NULL AND length(\"CredentialHandle\") BETWEEN 1 AND 200 AND \"CredentialRevision\" IS NOT NULL AND length(\"CredentialRevision\") BETWEEN 1 AND 200)");
            });

            entity.HasKey(row => row.Id);
            foreach (var text in new[]
            {
                nameof(CellExecutionSourceRepository.Id),
                nameof(CellExecutionSourceRepository.AccountId),
                nameof(CellExecutionSourceRepository.ProjectId),
                nameof(CellExecutionSourceRepository.RepositoryId),
            })
            {
                entity.Property<string>(text).HasMaxLength(200).IsRequired();
            }
            // The URL limit is 2048 characters, written as 2000 + 48. The closure's RepositoryUrl
            // below uses the same limit.
            entity.Property(row => row.CanonicalRepositoryUrl).HasMaxLength(2000 + 48).IsRequired();
            entity.Property(row => row.CredentialMode).HasMaxLength(20).IsRequired();
            entity.Property(row => row.CredentialHandle).HasMaxLength(200);
            entity.Property(row => row.CredentialRevision).HasMaxLength(200);
            entity.Property(row => row.State).HasMaxLength(20).IsRequired();
            // The alternate key makes (AccountId, ProjectId, RepositoryId) unique and is the
            // principal key that source closures point at.
            entity.HasAlternateKey(row => new { row.AccountId, row.ProjectId, row.RepositoryId });
            // The project foreign key pairs AccountId and ProjectId with the project's (AccountId,
            // Id), so a repository can only point at a project in its own account.
            entity.HasOne<CellProject>().WithMany()
                .HasForeignKey(row => new { row.AccountId, row.ProjectId })
                .HasPrincipalKey(row => new { row.AccountId, row.Id })
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CellExecutionSourceClosure>(entity =>
        {
            entity.ToTable("execution_source_closures", table =>
            {
                // CommitSha and TreeSha must be exactly 40 characters, matching their column
                // length. The closure digest uses the 71-character form, and VerifiedAt must be
                // positive.
                table.HasCheckConstraint("CK_execution_source_closure_digests",
                    "length(\"CommitSha\") = 40 AND length(\"TreeSha\") = 40 AND length(\"SourceClosureDigest\") = 71 AND \"VerifiedAt\" > 0");
                table.HasCheckConstraint("CK_execution_source_closure_policy",
                    "\"SubmodulePolicy\" IN ('deny','pinned') AND \"LfsPolicy\" IN ('deny','required')");
            });

            // The key includes the commit, so each repository has at most one verified closure per
            // commit. Recording the same commit again conflicts instead of adding a row.
            entity.HasKey(row => new { row.AccountId, row.ProjectId, row.RepositoryId, row.CommitSha });
            foreach (var text in new[]
            {
                nameof(CellExecutionSourceClosure.AccountId),
                nameof(CellExecutionSourceClosure.ProjectId),
                nameof(CellExecutionSourceClosure.RepositoryId),
            })
            {
                entity.Property<string>(text).HasMaxLength(200).IsRequired();
            }
            entity.Property(row => row.CommitSha).HasMaxLength(40).IsRequired();
            entity.Property(row => row.TreeSha).HasMaxLength(40).IsRequired();
            entity.Property(row => row.SourceClosureDigest).HasMaxLength(71).IsRequired();
            entity.Property(row => row.SubmodulePolicy).HasMaxLength(40).IsRequired();
            entity.Property(row => row.LfsPolicy).HasMaxLength(40).IsRequired();
            // Both JSON columns allow up to 262144 characters (256 × 1024). No check constraint
            // validates them as JSON, unlike the native isolation evidence.
            entity.Property(row => row.SubmodulesJson).HasMaxLength(256 * 1024).IsRequired();
            entity.Property(row => row.LfsObjectsJson).HasMaxLength(256 * 1024).IsRequired();
            entity.Property(row => row.RepositoryUrl).HasMaxLength(2000 + 48).IsRequired();
            // CredentialRevision is nullable here, in line with the repository rule that anonymous
            // repositories have no revision.
            entity.Property(row => row.CredentialRevision).HasMaxLength(200);
            entity.Property(row => row.MaterializerContractVersion).HasMaxLength(64).IsRequired();
            // The closure references the repository through its composite alternate key. Restrict
            // blocks deleting a repository that still has closures.
            entity.HasOne<CellExecutionSourceRepository>().WithMany()
                .HasForeignKey(row => new { row.AccountId, row.ProjectId, row.RepositoryId })
                .HasPrincipalKey(row => new { row.AccountId, row.ProjectId, row.RepositoryId })
                .OnDelete(DeleteBehavior.Restrict);
        });
    }
}
