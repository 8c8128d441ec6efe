/*
 * Maps the workflow event tables of the cell database onto EF Core: one table for trigger-driven
 * event deliveries, and two linked tables for agent event subscriptions and the deliveries made
 * under them. The two static configure methods only register entity shapes, keys, indexes, check
 * constraints and foreign keys on the ModelBuilder they are given. Every key configured here is
 * composite and starts with AccountId. Every foreign key pairs AccountId with the parent's Id, so
 * a row can only point at a parent in its own account. The check constraints repeat and tighten
 * the EF length limits inside the database, as raw SQL.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// These properties hold no field; each read calls Set&lt;T&gt;() for its entity type.
    /// </summary>
    public DbSet<CellWorkflowVNextAgentEventSubscription> WorkflowVNextAgentEventSubscriptions =>
        Set<CellWorkflowVNextAgentEventSubscription>();

    public DbSet<CellWorkflowVNextAgentEventDelivery> WorkflowVNextAgentEventDeliveries =>
        Set<CellWorkflowVNextAgentEventDelivery>();

    public DbSet<CellWorkflowVNextEventDelivery> WorkflowVNextEventDeliveries =>
        Set<CellWorkflowVNextEventDelivery>();

    public DbSet<CellWorkflowVNextLifecycleTransition> WorkflowVNextLifecycleTransitions =>
        Set<CellWorkflowVNextLifecycleTransition>();

    public DbSet<CellWorkflowVNextLifecycleHold> WorkflowVNextLifecycleHolds =>
        Set<CellWorkflowVNextLifecycleHold>();

    private static void ConfigureWorkflowVNextEvents(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellWorkflowVNextEventDelivery>(entity =>
        {
            // The constraint is raw SQL over quoted column names. RunId must start with 'wrun_'
            // and be at least 6 characters long, so at least one character follows the prefix.
            // DeliveryKey must be exactly 64 characters, which matches its maximum length.
            entity.ToTable(
                "workflow_vnext_event_deliveries",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_event_deliveries_identity",
                    "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"DeliveryKey\") = 64 AND length(\"TriggerId\") BETWEEN 8 AND 200 AND length(\"EventId\") BETWEEN 1 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND \"CreatedAt\" >= 0"));

            // Because the key is (AccountId, DeliveryKey), inserting the same delivery key twice
            // in one account fails, which turns a repeated delivery into a key violation.
            entity.HasKey(row => new { row.AccountId, row.DeliveryKey });
            entity.Property(row => row.AccountId).HasMaxLength(200);
            entity.Property(row => row.DeliveryKey).HasMaxLength(64);
            entity.Property(row => row.TriggerId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.EventId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.RunId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            // Serves lookups of one trigger's deliveries in CreatedAt order within an account.
            entity.HasIndex(row => new { row.AccountId, row.TriggerId, row.CreatedAt });
            // Deleting a trigger removes its deliveries through the cascade.
            entity.HasOne<CellWorkflowVNextInstanceTrigger>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.TriggerId })
                .HasPrincipalKey(trigger => new { trigger.AccountId, trigger.Id })
                .OnDelete(DeleteBehavior.Cascade);
            // Deleting a run removes the deliveries that point at it.
            entity.HasOne<CellWorkflowVNextRun>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.RunId })
                .HasPrincipalKey(run => new { run.AccountId, run.Id })
                .OnDelete(DeleteBehavior.Cascade);
        });
    }

    private static void ConfigureWorkflowVNextAgentEvents(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellWorkflowVNextAgentEventSubscription>(entity =>
        {
            entity.ToTable(
                "workflow_vnext_agent_event_subscriptions",
                table =>
                {
                    // Besides length ranges, the constraint requires TargetId to equal
                    // ExecutionEnvironmentId and GrantApplicationId to equal one fixed literal.
                    // PayloadMappingJson is capped at 32768 characters here only, since its
                    // property sets no maximum length. UpdatedAt may not be earlier than
                    // CreatedAt.
                    table.HasCheckConstraint(
                        "CK_workflow_vnext_agent_event_subscriptions_identity",
                        "length(\"Id\") BETWEEN 8 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 " +
                        "AND length(\"SourceVersionId\") BETWEEN 6 AND 200 " +
                        "AND length(\"SourceDefinitionId\") BETWEEN 6 AND 200 " +
                        "AND length(\"SourceEventType\") BETWEEN 1 AND 200 AND \"SourceSchemaVersion\" > 0 " +
                        "AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 " +
                        "AND length(\"WorkspaceId\") BETWEEN 1 AND 200 " +
                        "AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200 " +
                        "AND \"TargetId\" = \"ExecutionEnvironmentId\" AND length(\"MachineId\") BETWEEN 1 AND 200 " +
                        "AND length(\"AgentId\") BETWEEN 1 AND 120 AND length(\"GrantPrincipalId\") BETWEEN 1 AND 200 " +
                        "AND length(\"GrantClientDeviceId\") BETWEEN 1 AND 200 " +
                        "AND \"GrantApplicationId\" = 'app.dramenex-workflow-designer' " +
                        "AND length(\"InstructionTemplate\") BETWEEN 1 AND 4000 " +
                        "AND length(\"PayloadMappingJson\") <= 32768 AND \"Cursor\" >= 0 " +
                        "AND \"GrantedAt\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                    // RevokedAt is set exactly when Status is 'revoked'. For example, a row with
                    // Status 'blocked' and a RevokedAt value is rejected, and so is a 'revoked'
                    // row with a null RevokedAt.
                    table.HasCheckConstraint(
                        "CK_workflow_vnext_agent_event_subscriptions_status",
                        "\"Status\" IN ('active', 'revoked', 'blocked', 'expired') " +
                        "AND ((\"Status\" = 'revoked' AND \"RevokedAt\" IS NOT NULL) " +
                        "OR (\"Status\" <> 'revoked' AND \"RevokedAt\" IS NULL))");
                    // A lease is either fully absent or fully present. An owner without an expiry,
                    // or an expiry without an owner, fails the check.
                    table.HasCheckConstraint(
                        "CK_workflow_vnext_agent_event_subscriptions_lease",
                        "(\"LeaseOwner\" IS NULL AND \"LeaseExpiresAt\" IS NULL) " +
                        "OR (\"LeaseOwner\" IS NOT NULL AND \"LeaseExpiresAt\" IS NOT NULL)");
                });

            entity.HasKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.AccountId).HasMaxLength(200);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.SourceVersionId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.SourceDefinitionId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.SourceEventType).HasMaxLength(200).IsRequired();
            entity.Property(row => row.SessionId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProjectId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ExecutionEnvironmentId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.TargetId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.MachineId).HasMaxLength(200).IsRequired();
            // The 120-character limit matches the upper bound on AgentId in the identity check.
            entity.Property(row => row.AgentId).HasMaxLength(120).IsRequired();
            entity.Property(row => row.GrantPrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.GrantClientDeviceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.GrantApplicationId).HasMaxLength(120).IsRequired();
            entity.Property(row => row.InstructionTemplate).HasMaxLength(4000).IsRequired();
            // No HasMaxLength is set, so the 32768-character cap in the identity check is the only
            // size limit on this column.
            entity.Property(row => row.PayloadMappingJson).IsRequired();
            entity.Property(row => row.Status).HasMaxLength(24).IsRequired();
            entity.Property(row => row.LeaseOwner).HasMaxLength(120);
            // Cursor and the timestamp columns are stored as 64-bit integers. The identity check
            // keeps Cursor, GrantedAt and CreatedAt non-negative.
            entity.Property(row => row.Cursor).HasColumnType("BIGINT");
            entity.Property(row => row.LeaseExpiresAt).HasColumnType("BIGINT");
            entity.Property(row => row.GrantedAt).HasColumnType("BIGINT");
            entity.Property(row => row.RevokedAt).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");

            entity.HasIndex(row => new { row.AccountId, row.Status, row.UpdatedAt })
                .HasDatabaseName("IX_wf_vnext_aes_acct_status_updated");
            entity.HasIndex(row => new { row.AccountId, row.SessionId, row.Status })
                .HasDatabaseName("IX_wf_vnext_aes_acct_sess_status");
            // The filter makes the uniqueness apply only to 'active' rows. An account can
            // therefore hold one active subscription per source version, event type, schema
            // version and session, plus any number of revoked, blocked or expired ones. After a
            // subscription leaves 'active', a new active one with the same identity can be
            // inserted.
            entity.HasIndex(row => new
                {
                    row.AccountId,
                    row.SourceVersionId,
                    row.SourceEventType,
                    row.SourceSchemaVersion,
                    row.SessionId,
                })
                .IsUnique()
                .HasDatabaseName("IX_wf_vnext_agent_event_subscription_active_identity")
                .HasFilter("\"Status\" = 'active'");

            // Deleting a session cascades to its subscriptions, and from there to their deliveries
            // through the delivery foreign key below.
            entity.HasOne<CellSession>()
                .WithMany()
                .HasConstraintName("FK_workflow_vnext_agent_event_subscriptions_session")
                .HasForeignKey(row => new { row.AccountId, row.SessionId })
                .HasPrincipalKey(session => new { session.AccountId, session.Id })
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict blocks deleting a published version while any subscription still references
            // it, whatever the subscription's status.
            entity.HasOne<CellWorkflowVNextPublishedVersion>()
                .WithMany()
                .HasConstraintName("FK_workflow_vnext_agent_event_subscriptions_source_version")
                .HasForeignKey(row => new { row.AccountId, row.SourceVersionId })
                .HasPrincipalKey(version => new { version.AccountId, version.Id })
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CellWorkflowVNextAgentEventDelivery>(entity =>
        {
            entity.ToTable(
                "workflow_vnext_agent_event_deliveries",
                table =>
                {
                    // Id must be 69 characters and start with the 5-character prefix 'wfev_',
                    // which leaves exactly 64 characters after it. TurnId must be 68 characters
                    // with the 4-character prefix 'wft_', which also leaves 64. Cursor must be
                    // greater than zero, while subscriptions allow a Cursor of 0.
                    // EventEnvelopeJson is limited to 1048576 characters.
                    table.HasCheckConstraint(
                        "CK_workflow_vnext_agent_event_deliveries_identity",
                        "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Id\") = 69 " +
                        "AND substr(\"Id\", 1, 5) = 'wfev_' AND length(\"SubscriptionId\") BETWEEN 8 AND 200 " +
                        "AND length(\"EventId\") BETWEEN 1 AND 200 AND \"Cursor\" > 0 " +
                        "AND length(\"EventEnvelopeJson\") <= 1048576 " +
                        "AND length(\"TurnId\") = 68 AND substr(\"TurnId\", 1, 4) = 'wft_' " +
                        "AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                    // Only the set of status values is enforced. Unlike subscriptions, no other
                    // column is tied to any particular status.
                    table.HasCheckConstraint(
                        "CK_workflow_vnext_agent_event_deliveries_status",
                        "\"Status\" IN ('pending', 'accepted', 'started', 'completed', " +
                        "'outcome-unknown', 'rejected', 'blocked')");
                });

            entity.HasKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.AccountId).HasMaxLength(200);
            // 69 matches the exact Id length required by the identity check.
            entity.Property(row => row.Id).HasMaxLength(69);
            entity.Property(row => row.SubscriptionId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.EventId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.EventEnvelopeJson).IsRequired();
            // 68 matches the exact TurnId length required by the identity check.
            entity.Property(row => row.TurnId).HasMaxLength(68).IsRequired();
            entity.Property(row => row.Status).HasMaxLength(24).IsRequired();
            entity.Property(row => row.MessageId).HasMaxLength(200);
            entity.Property(row => row.Sequence).HasColumnType("BIGINT");
            entity.Property(row => row.LastError).HasMaxLength(200);
            entity.Property(row => row.Cursor).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.LastStatusAt).HasColumnType("BIGINT");

            // At most one delivery can exist per subscription and cursor value. A second insert
            // for the same (AccountId, SubscriptionId, Cursor) fails.
            entity.HasIndex(row => new { row.AccountId, row.SubscriptionId, row.Cursor })
                .IsUnique()
                .HasDatabaseName("IX_wf_vnext_aed_acct_sub_cursor");
            // Serves scans of deliveries by status ordered by UpdatedAt within an account.
            entity.HasIndex(row => new { row.AccountId, row.Status, row.UpdatedAt })
                .HasDatabaseName("IX_wf_vnext_aed_acct_status_updated");

            // Deleting a subscription removes all of its deliveries.
            entity.HasOne<CellWorkflowVNextAgentEventSubscription>()
                .WithMany()
                .HasConstraintName("FK_workflow_vnext_agent_event_deliveries_subscription")
                .HasForeignKey(row => new { row.AccountId, row.SubscriptionId })
                .HasPrincipalKey(subscription => new { subscription.AccountId, subscription.Id })
                .OnDelete(DeleteBehavior.Cascade);
        });
    }
}
