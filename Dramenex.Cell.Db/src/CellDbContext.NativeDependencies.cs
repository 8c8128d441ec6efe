/*
 * Maps six tables for native dependency graphs into the EF Core model, each with SQL check
 * constraints built from length, substr and json_valid. A generation stores one graph, identified
 * by its digest, and owns its nodes. One pointer row per application names an active and a pending
 * generation. Binding rows keep a history of pointer changes, consent rows record grants per graph
 * digest, and service bindings tie a package to a generation on a machine. Each reference to a
 * generation goes through the composite key (AccountId, Id), so a row can only point at a
 * generation in its own account.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// Only adds configuration to the given builder and touches no database. The check constraints
    /// are raw SQL and must be kept in step with the HasMaxLength limits below, which they repeat.
    /// </summary>
    private static void ConfigureNativeDependencies(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellNativeDependencyGraphGeneration>(entity =>
        {
            entity.ToTable("native_dependency_graph_generations", table =>
            {
                // The prefix 'ndgen_' is 6 characters and the minimum length is 7, so at least one
                // character must follow the prefix; an Id of just 'ndgen_' is rejected.
                table.HasCheckConstraint(
                    "CK_native_dependency_graph_generations_identity",
                    "length(\"Id\") BETWEEN 7 AND 200 " +
                    "AND substr(\"Id\", 1, 6) = 'ndgen_' " +
                    "AND length(\"AccountId\") BETWEEN 5 AND 200 " +
                    "AND length(\"ApplicationId\") BETWEEN 1 AND 200");
                // 71 is the 7-character 'sha256:' prefix plus 64 further characters, which is the
                // length of a hex-encoded SHA-256 value. Only the prefix and the length are
                // checked, not the characters after it.
                table.HasCheckConstraint(
                    "CK_native_dependency_graph_generations_digest",
                    "length(\"GraphDigest\") = 71 " +
                    "AND substr(\"GraphDigest\", 1, 7) = 'sha256:' " +
                    "AND \"GraphRevision\" >= 1 AND \"CreatedAt\" >= 0");
            });
            entity.HasKey(row => row.Id);
            // Id alone is already unique, so this pair is unique as well. It is declared so other
            // tables can use it as a principal key, which makes their foreign keys carry AccountId
            // and match it against the generation's own AccountId.
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.GraphDigest).HasMaxLength(71).IsRequired();
            // The CreatedAt value is stored as a 64-bit integer, and the check above only requires
            // it to be non-negative.
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            // Storing the same graph digest twice for one account and application breaks this
            // unique index, and the insert fails. An existing generation has to be looked up by
            // digest rather than added again.
            entity.HasIndex(row => new { row.AccountId, row.ApplicationId, row.GraphDigest })
                .IsUnique(true)
                .HasDatabaseName("UX_native_dependency_graph_generations_Account_App_Digest");
            entity.HasIndex(row => new { row.AccountId, row.ApplicationId, row.CreatedAt })
                .HasDatabaseName("IX_native_dependency_graph_generations_Account_App_CreatedAt");
            // Deleting an account removes its generations, and through the node relationship
            // below, their nodes.
            entity.HasOne(row => row.Account).WithMany().HasForeignKey(row => row.AccountId)
                .HasConstraintName("FK_native_dependency_graph_generations_account")
                .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<CellNativeDependencyGraphNode>(entity =>
        {
            entity.ToTable("native_dependency_graph_nodes", table =>
            {
                // The same prefix rule holds for nodes: 'ndnode_' is 7 characters, so the minimum
                // length is 8. GenerationId must also carry the generation prefix, and Rid is
                // limited to 32 characters.
                table.HasCheckConstraint(
                    "CK_native_dependency_graph_nodes_identity",
                    "length(\"Id\") BETWEEN 8 AND 200 " +
                    "AND substr(\"Id\", 1, 7) = 'ndnode_' " +
                    "AND length(\"AccountId\") BETWEEN 5 AND 200 " +
                    "AND length(\"GenerationId\") BETWEEN 7 AND 200 " +
                    "AND substr(\"GenerationId\", 1, 6) = 'ndgen_' " +
                    "AND length(\"PackageId\") BETWEEN 1 AND 200 " +
                    "AND length(\"Rid\") BETWEEN 1 AND 32");
                // Required is limited to 0 and 1 to match the int conversion below. A minimum
                // length of 2 plus json_valid means CapabilitiesJson must be well-formed JSON of
                // at least two characters, for example "{}" or "[]".
                table.HasCheckConstraint(
                    "CK_native_dependency_graph_nodes_shape",
                    "length(\"Version\") BETWEEN 1 AND 100 " +
                    "AND length(\"ArtifactDigest\") = 71 " +
                    "AND substr(\"ArtifactDigest\", 1, 7) = 'sha256:' " +
                    "AND \"Required\" IN (0, 1) " +
                    "AND length(\"ServiceAbi\") BETWEEN 1 AND 200 " +
                    "AND length(\"CapabilitiesJson\") >= 2 " +
                    "AND json_valid(\"CapabilitiesJson\")");
            });
            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.GenerationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PackageId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Version).HasMaxLength(100).IsRequired();
            entity.Property(row => row.Rid).HasMaxLength(32).IsRequired();
            entity.Property(row => row.ArtifactDigest).HasMaxLength(71).IsRequired();
            // The bool is stored as 0 or 1 in an INTEGER column.
            entity.Property(row => row.Required).HasConversion<int>().HasColumnType("INTEGER");
            entity.Property(row => row.ServiceAbi).HasMaxLength(200).IsRequired();
            entity.Property(row => row.CapabilitiesJson).HasMaxLength(4000).IsRequired();
            // A generation holds at most one node per package and runtime identifier. The same
            // package can appear several times in one generation, once for each different Rid.
            entity.HasIndex(row => new { row.AccountId, row.GenerationId, row.PackageId, row.Rid })
                .IsUnique(true)
                .HasDatabaseName("UX_native_dependency_graph_nodes_Generation_Package_Rid");
            // Because the foreign key includes AccountId, a node cannot reference a generation
            // from another account. Deleting a generation removes its nodes.
            entity.HasOne(row => row.Generation).WithMany(
                    generation => generation.Nodes)
                .HasForeignKey(row => new { row.AccountId, row.GenerationId })
                .HasPrincipalKey(generation => new
                {
                    generation.AccountId,
                    generation.Id
                })
                .HasConstraintName("FK_native_dependency_graph_nodes_generation")
                .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<CellNativeDependencyActivePointer>(entity =>
        {
            entity.ToTable("native_dependency_active_pointers", table =>
            {
                // Both generation ids may be null. When present, each must be a well-formed
                // generation id.
                table.HasCheckConstraint(
                    "CK_native_dependency_active_pointers_identity",
                    "length(\"Id\") BETWEEN 7 AND 200 " +
                    "AND substr(\"Id\", 1, 6) = 'ndptr_' " +
                    "AND length(\"AccountId\") BETWEEN 5 AND 200 " +
                    "AND length(\"ApplicationId\") BETWEEN 1 AND 200 " +
                    "AND (\"ActiveGenerationId\" IS NULL OR (length(\"ActiveGenerationId\") BETWEEN 7 AND 200 " +
                    "AND substr(\"ActiveGenerationId\", 1, 6) = 'ndgen_')) " +
                    "AND (\"PendingGenerationId\" IS NULL OR (length(\"PendingGenerationId\") BETWEEN 7 AND 200 " +
                    "AND substr(\"PendingGenerationId\", 1, 6) = 'ndgen_'))");
                // Ties each phase to which generation ids may be set. 'none' needs both null,
                // 'active' needs only an active id, and 'rolling_back' needs both.
                // 'candidate_pending' needs a pending id and leaves the active id free, so it is
                // allowed either with or without an earlier active generation. For example, Phase
                // 'active' with ActiveGenerationId 'ndgen_a' and PendingGenerationId 'ndgen_b' is
                // rejected. A row whose UpdatedAt is below its CreatedAt is also rejected.
                table.HasCheckConstraint(
                    "CK_native_dependency_active_pointers_phase",
                    "\"Phase\" IN ('none', 'candidate_pending', 'active', 'rolling_back') " +
                    "AND ((\"Phase\" = 'none' AND \"ActiveGenerationId\" IS NULL AND \"PendingGenerationId\" IS NULL) " +
                    "OR (\"Phase\" = 'candidate_pending' AND \"PendingGenerationId\" IS NOT NULL) " +
                    "OR (\"Phase\" = 'active' AND \"ActiveGenerationId\" IS NOT NULL AND \"PendingGenerationId\" IS NULL) " +
                    "OR (\"Phase\" = 'rolling_back' AND \"ActiveGenerationId\" IS NOT NULL AND \"PendingGenerationId\" IS NOT NULL)) " +
                    "AND \"Revision\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
            });
            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            // Limits each account to one pointer per application. This pair is also the principal
            // key that generation bindings reference.
            entity.HasAlternateKey(row => new { row.AccountId, row.ApplicationId });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ActiveGenerationId).HasMaxLength(200);
            entity.Property(row => row.PendingGenerationId).HasMaxLength(200);
            entity.Property(row => row.Phase).HasMaxLength(24).IsRequired();
            // EF Core adds the original Revision to the WHERE clause of each update. If another
            // writer has changed it, no row matches and SaveChanges throws
            // DbUpdateConcurrencyException. EF does not generate new values for this token, so the
            // code that updates the row must set the new Revision, and the check requires it to be
            // at least 1.
            entity.Property(row => row.Revision).IsConcurrencyToken();
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            entity.HasOne(row => row.Account).WithMany().HasForeignKey(row => row.AccountId)
                .HasConstraintName("FK_native_dependency_active_pointers_account")
                .OnDelete(DeleteBehavior.Cascade);
            // While ActiveGenerationId is null the composite key has a null part, so the database
            // does not check it; this is how phase 'none' passes. Restrict blocks deleting a
            // generation that is still referenced as active.
            entity.HasOne(row => row.ActiveGeneration).WithMany()
                .HasForeignKey(row => new { row.AccountId, row.ActiveGenerationId })
                .HasPrincipalKey(generation => new
                {
                    generation.AccountId,
                    generation.Id
                })
                .HasConstraintName("FK_native_dependency_active_pointers_active_generation")
                .OnDelete(DeleteBehavior.Restrict);
            // Restrict likewise blocks deleting a generation that is still referenced as pending.
            entity.HasOne(row => row.PendingGeneration).WithMany()
                .HasForeignKey(row => new { row.AccountId, row.PendingGenerationId })
                .HasPrincipalKey(generation => new
                {
                    generation.AccountId,
                    generation.Id
                })
                .HasConstraintName("FK_native_dependency_active_pointers_pending_generation")
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<CellNativeDependencyGenerationBinding>(entity =>
        {
            entity.ToTable("native_dependency_generation_bindings", table =>
            {
                // PreviousGenerationId is optional. No relationship is configured for it, so only
                // its format is checked, not whether that generation exists.
                table.HasCheckConstraint(
                    "CK_native_dependency_generation_bindings_identity",
                    "length(\"Id\") BETWEEN 8 AND 200 " +
                    "AND substr(\"Id\", 1, 7) = 'ndbind_' " +
                    "AND length(\"AccountId\") BETWEEN 5 AND 200 " +
                    "AND length(\"ApplicationId\") BETWEEN 1 AND 200 " +
                    "AND length(\"GenerationId\") BETWEEN 7 AND 200 " +
                    "AND substr(\"GenerationId\", 1, 6) = 'ndgen_' " +
                    "AND (\"PreviousGenerationId\" IS NULL OR (length(\"PreviousGenerationId\") BETWEEN 7 AND 200 " +
                    "AND substr(\"PreviousGenerationId\", 1, 6) = 'ndgen_'))");
                // BindingKind must be one of three fixed strings, and BoundAt must be
                // non-negative.
                table.HasCheckConstraint(
                    "CK_native_dependency_generation_bindings_kind",
                    "\"BindingKind\" IN ('activate', 'rollback', 'supersede') " +
                    "AND \"BoundAt\" >= 0");
            });
            // The key is Id alone, so nothing stops several bindings for the same generation or
            // the same kind.
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.GenerationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PreviousGenerationId).HasMaxLength(200);
            entity.Property(row => row.BindingKind).HasMaxLength(20).IsRequired();
            entity.Property(row => row.BoundAt).HasColumnType("BIGINT");
            // Supports reading an application's binding history ordered by BoundAt.
            entity.HasIndex(row => new { row.AccountId, row.ApplicationId, row.BoundAt })
                .HasDatabaseName("IX_native_dependency_generation_bindings_Account_App_BoundAt");
            // A binding can only be stored for an application that already has a pointer in the
            // same account. Deleting the pointer deletes its binding history.
            entity.HasOne(row => row.Pointer).WithMany()
                .HasForeignKey(row => new { row.AccountId, row.ApplicationId })
                .HasPrincipalKey(pointer => new { pointer.AccountId, pointer.ApplicationId })
                .HasConstraintName("FK_native_dependency_generation_bindings_pointer")
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict means a generation named by any binding row cannot be deleted while that
            // row exists.
            entity.HasOne(row => row.Generation).WithMany()
                .HasForeignKey(row => new { row.AccountId, row.GenerationId })
                .HasPrincipalKey(generation => new
                {
                    generation.AccountId,
                    generation.Id
                })
                .HasConstraintName("FK_native_dependency_generation_bindings_generation")
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<CellNativeDependencyConsent>(entity =>
        {
            entity.ToTable("native_dependency_consents", table =>
            {
                // Consents are tied to a graph by digest value only. No relationship to the
                // generations table is configured, so a consent row does not require a matching
                // generation.
                table.HasCheckConstraint(
                    "CK_native_dependency_consents_identity",
                    "length(\"Id\") BETWEEN 7 AND 200 " +
                    "AND substr(\"Id\", 1, 6) = 'ndcon_' " +
                    "AND length(\"AccountId\") BETWEEN 5 AND 200 " +
                    "AND length(\"ApplicationId\") BETWEEN 1 AND 200 " +
                    "AND length(\"GraphDigest\") = 71 " +
                    "AND substr(\"GraphDigest\", 1, 7) = 'sha256:'");
                // A null RevokedAt passes the check. When RevokedAt is set, it must not be earlier
                // than GrantedAt.
                table.HasCheckConstraint(
                    "CK_native_dependency_consents_grant",
                    "length(\"CapabilityDeltaJson\") >= 2 " +
                    "AND json_valid(\"CapabilityDeltaJson\") " +
                    "AND length(\"GrantedBy\") BETWEEN 1 AND 200 " +
                    "AND \"GrantedAt\" >= 0 " +
                    "AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"GrantedAt\")");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.GraphDigest).HasMaxLength(71).IsRequired();
            entity.Property(row => row.CapabilityDeltaJson).HasMaxLength(4000).IsRequired();
            entity.Property(row => row.GrantedBy).HasMaxLength(200).IsRequired();
            entity.Property(row => row.GrantedAt).HasColumnType("BIGINT");
            entity.Property(row => row.RevokedAt).HasColumnType("BIGINT");
            entity.HasIndex(row => new { row.AccountId, row.ApplicationId, row.GrantedAt })
                .HasDatabaseName("IX_native_dependency_consents_Account_App_GrantedAt");
            // This index is not unique, so one digest can have several consents, for example a
            // revoked one and a later grant. Including RevokedAt lets lookups filter on it after
            // matching the digest.
            entity.HasIndex(row => new { row.AccountId, row.ApplicationId, row.GraphDigest, row.RevokedAt })
                .HasDatabaseName("IX_native_dependency_consents_Account_App_Digest_RevokedAt");
            entity.HasOne(row => row.Account).WithMany().HasForeignKey(row => row.AccountId)
                .HasConstraintName("FK_native_dependency_consents_account")
                .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<CellNativeDependencyServiceBinding>(entity =>
        {
            entity.ToTable("native_dependency_service_bindings", table =>
            {
                // ProcessRef is required but may be empty, because the check allows a length of 0.
                // Status is limited separately below.
                table.HasCheckConstraint(
                    "CK_native_dependency_service_bindings_identity",
                    "length(\"Id\") BETWEEN 7 AND 200 " +
                    "AND substr(\"Id\", 1, 6) = 'ndsvc_' " +
                    "AND length(\"AccountId\") BETWEEN 5 AND 200 " +
                    "AND length(\"ApplicationId\") BETWEEN 1 AND 200 " +
                    "AND length(\"PackageId\") BETWEEN 1 AND 200 " +
                    "AND length(\"GenerationId\") BETWEEN 7 AND 200 " +
                    "AND substr(\"GenerationId\", 1, 6) = 'ndgen_' " +
                    "AND length(\"MachineId\") BETWEEN 1 AND 200 " +
                    "AND length(\"ProcessRef\") BETWEEN 0 AND 400");
                // Status must be one of four fixed strings, and UpdatedAt may not be earlier than
                // CreatedAt.
                table.HasCheckConstraint(
                    "CK_native_dependency_service_bindings_status",
                    "\"Status\" IN ('pending', 'active', 'draining', 'stopped') " +
                    "AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PackageId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.GenerationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.MachineId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProcessRef).HasMaxLength(400).IsRequired();
            entity.Property(row => row.Status).HasMaxLength(20).IsRequired();
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            // Each application has at most one service binding per package, whatever its
            // generation or machine. Moving a package to another generation or machine means
            // changing the existing row, because a second insert fails.
            entity.HasIndex(row => new { row.AccountId, row.ApplicationId, row.PackageId })
                .IsUnique(true)
                .HasDatabaseName("UX_native_dependency_service_bindings_Account_App_Package");
            entity.HasOne(row => row.Account).WithMany().HasForeignKey(row => row.AccountId)
                .HasConstraintName("FK_native_dependency_service_bindings_account")
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict blocks deleting a generation while any service binding still references it.
            entity.HasOne(row => row.Generation).WithMany()
                .HasForeignKey(row => new { row.AccountId, row.GenerationId })
                .HasPrincipalKey(generation => new
                {
                    generation.AccountId,
                    generation.Id
                })
                .HasConstraintName("FK_native_dependency_service_bindings_generation")
                .OnDelete(DeleteBehavior.Restrict);
        });
    }
}
