/*
 * Maps two account-scoped tables in the EF Core model: event consumer rows and the dead-letter
 * rows that point back at them. Each table pairs raw SQL check constraints (length ranges, Id
 * prefixes, non-negative counters, timestamp order) with matching EF length limits, so the same
 * bounds hold in the database and in the model. Consumers expose (AccountId, Id) as an alternate
 * key. The dead-letter composite foreign key targets that key, so a dead letter can only reference
 * a consumer in its own account. Deleting an account cascades to both tables, and deleting a
 * consumer cascades to its dead letters.
 */
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    private static void ConfigureExtensionEventConsumers(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<CellExtensionEventConsumer>(
            entity =>
            {
                entity.ToTable(
                    "extension_event_consumers",
                    table =>
                    {
                        // Id needs the 'cec_' prefix plus at least one more character: "cec_a"
                        // (length 5) passes, while "cec_" (length 4) fails. These upper bounds
                        // repeat the HasMaxLength values below, so a change to one must be made to
                        // the other. SchemaVersions needs at least 3 characters.
                        table.HasCheckConstraint(
                            "CK_extension_event_consumers_identity",
                            "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'cec_' " +
                            "AND length(\"AccountId\") BETWEEN 5 AND 200 " +
                            "AND length(\"PackageId\") BETWEEN 1 AND 200 " +
                            "AND length(\"PackageDigest\") BETWEEN 8 AND 200 " +
                            "AND length(\"ContributionId\") BETWEEN 1 AND 200 " +
                            "AND length(\"ApplicationId\") BETWEEN 1 AND 200 " +
                            "AND length(\"ComponentId\") BETWEEN 1 AND 200 " +
                            "AND length(\"ExportIdentity\") BETWEEN 1 AND 80 " +
                            "AND length(\"EventType\") BETWEEN 1 AND 160 " +
                            "AND length(\"SchemaVersions\") BETWEEN 3 AND 400");
                        // UpdatedAt may never be earlier than CreatedAt: a row with CreatedAt 100
                        // and UpdatedAt 99 is rejected on insert or update. Nullable BackoffUntil
                        // is not checked here.
                        table.HasCheckConstraint(
                            "CK_extension_event_consumers_cursor",
                            "\"Cursor\" >= 0 AND \"SchemaVersion\" >= 1 AND \"AttemptCount\" >= 0 " +
                            "AND \"DeadLetterCount\" >= 0 AND \"CausationDepthLimit\" >= 1 " +
                            "AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                        // Limits the flag columns to 0 and 1, the values produced by the
                        // bool-to-int conversions on Enabled and Quarantined.
                        table.HasCheckConstraint(
                            "CK_extension_event_consumers_flags",
                            "\"Enabled\" IN (0, 1) AND \"Quarantined\" IN (0, 1)");
                    });
                entity.HasKey(row => row.Id);
                // Id alone is already unique, so this pair adds no uniqueness. It exists so the
                // dead-letter composite foreign key has a principal key that includes AccountId.
                entity.HasAlternateKey(row => new
                {
                    row.AccountId,
                    row.Id,
                });
                // Id needs no IsRequired because EF Core always treats key properties as required.
                entity.Property(row => row.Id).HasMaxLength(200);
                entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
                entity.Property(row => row.PackageId).HasMaxLength(200).IsRequired();
                entity.Property(row => row.PackageDigest).HasMaxLength(200).IsRequired();
                entity.Property(row => row.ContributionId).HasMaxLength(200).IsRequired();
                entity.Property(row => row.ApplicationId).HasMaxLength(200).IsRequired();
                entity.Property(row => row.ComponentId).HasMaxLength(200).IsRequired();
                entity.Property(row => row.ExportIdentity).HasMaxLength(80).IsRequired();
                entity.Property(row => row.EventType).HasMaxLength(160).IsRequired();
                entity.Property(row => row.SchemaVersions).HasMaxLength(400).IsRequired();
                // These columns have a length limit but no IsRequired, so they may hold NULL.
                entity.Property(row => row.PublisherPackageId).HasMaxLength(200);
                entity.Property(row => row.PublisherKinds).HasMaxLength(400);
                entity.Property(row => row.LastEventId).HasMaxLength(200);
                entity.Property(row => row.LastErrorCode).HasMaxLength(80);
                // Stores the bool as 0 or 1 in an INTEGER column, which the flags check constraint
                // relies on.
                entity.Property(row => row.Enabled).HasConversion<int>().HasColumnType("INTEGER");
                entity.Property(row => row.Quarantined).HasConversion<int>().HasColumnType("INTEGER");
                entity.Property(row => row.Cursor).HasColumnType("BIGINT");
                entity.Property(row => row.BackoffUntil).HasColumnType("BIGINT");
                entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
                entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
                // Allows at most one consumer per account, package digest, contribution, event
                // type and application. A second row with the same five values fails on insert.
                // PackageId and ComponentId are not part of this tuple.
                entity.HasIndex(row => new
                    {
                        row.AccountId,
                        row.PackageDigest,
                        row.ContributionId,
                        row.EventType,
                        row.ApplicationId,
                    })
                    .IsUnique()
                    .HasDatabaseName("IX_extension_event_consumers_AccountId_Digest_Contribution_Type_App");
                // The column order lets queries filter on account and Enabled and then range over
                // BackoffUntil using this one index.
                entity.HasIndex(row => new
                    {
                        row.AccountId,
                        row.Enabled,
                        row.BackoffUntil,
                    })
                    .HasDatabaseName("IX_extension_event_consumers_AccountId_Enabled_BackoffUntil");
                // Removing the account row deletes all of its consumers.
                entity.HasOne(row => row.Account)
                    .WithMany()
                    .HasForeignKey(row => row.AccountId)
                    .HasConstraintName("FK_extension_event_consumers_account")
                    .OnDelete(DeleteBehavior.Cascade);
            });

    private static void ConfigureExtensionEventDeadLetters(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<CellExtensionEventDeadLetter>(
            entity =>
            {
                entity.ToTable(
                    "extension_event_dead_letters",
                    table =>
                    {
                        // ConsumerId must carry the same 'cec_' prefix and length range that the
                        // consumer table enforces on its Id, and dead-letter Ids use their own
                        // 'ced_' prefix.
                        table.HasCheckConstraint(
                            "CK_extension_event_dead_letters_identity",
                            "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'ced_' " +
                            "AND length(\"AccountId\") BETWEEN 5 AND 200 " +
                            "AND length(\"ConsumerId\") BETWEEN 5 AND 200 " +
                            "AND substr(\"ConsumerId\", 1, 4) = 'cec_' " +
                            "AND length(\"PackageId\") BETWEEN 1 AND 200 " +
                            "AND length(\"PackageDigest\") BETWEEN 8 AND 200 " +
                            "AND length(\"ContributionId\") BETWEEN 1 AND 200 " +
                            "AND length(\"ReasonCode\") BETWEEN 1 AND 80");
                        // ResolvedAt may stay NULL; once set, it must be no earlier than
                        // CreatedAt.
                        table.HasCheckConstraint(
                            "CK_extension_event_dead_letters_cursor",
                            "\"EventCursor\" >= 0 AND \"AttemptCount\" >= 0 " +
                            "AND \"CreatedAt\" >= 0 AND (\"ResolvedAt\" IS NULL OR \"ResolvedAt\" >= \"CreatedAt\")");
                    });
                entity.HasKey(row => row.Id);
                entity.HasAlternateKey(row => new
                {
                    row.AccountId,
                    row.Id,
                });
                entity.Property(row => row.Id).HasMaxLength(200);
                entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
                entity.Property(row => row.ConsumerId).HasMaxLength(200).IsRequired();
                entity.Property(row => row.PackageId).HasMaxLength(200).IsRequired();
                entity.Property(row => row.PackageDigest).HasMaxLength(200).IsRequired();
                entity.Property(row => row.ContributionId).HasMaxLength(200).IsRequired();
                // EventId and Resolution are optional, unlike ReasonCode, which the identity check
                // requires to be 1 to 80 characters.
                entity.Property(row => row.EventId).HasMaxLength(200);
                entity.Property(row => row.ReasonCode).HasMaxLength(80).IsRequired();
                entity.Property(row => row.Resolution).HasMaxLength(80);
                entity.Property(row => row.EventCursor).HasColumnType("BIGINT");
                entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
                entity.Property(row => row.ResolvedAt).HasColumnType("BIGINT");
                // Supports listing one consumer's dead letters within an account, ordered or
                // ranged by CreatedAt.
                entity.HasIndex(row => new
                    {
                        row.AccountId,
                        row.ConsumerId,
                        row.CreatedAt,
                    })
                    .HasDatabaseName("IX_extension_event_dead_letters_AccountId_ConsumerId_CreatedAt");
                entity.HasOne(row => row.Account)
                    .WithMany()
                    .HasForeignKey(row => row.AccountId)
                    .HasConstraintName("FK_extension_event_dead_letters_account")
                    .OnDelete(DeleteBehavior.Cascade);
                // The foreign key covers both AccountId and ConsumerId and matches the consumer's
                // (AccountId, Id) alternate key. A dead letter whose AccountId differs from its
                // consumer's AccountId therefore has no matching principal row. Deleting the
                // consumer removes its dead letters.
                entity.HasOne(row => row.Consumer)
                    .WithMany()
                    .HasForeignKey(row => new
                    {
                        row.AccountId,
                        row.ConsumerId,
                    })
                    .HasPrincipalKey(consumer => new
                    {
                        consumer.AccountId,
                        consumer.Id,
                    })
                    .HasConstraintName("FK_extension_event_dead_letters_consumer")
                    .OnDelete(DeleteBehavior.Cascade);
            });
}
