/*
 * Builds the Entity Framework Core model for the workflow tables: definitions, revisions, runs and
 * their nodes, triggers and deliveries, durable state, action receipts and event types. Each of
 * them carries an AccountId, and every child relation here uses a composite foreign key that
 * starts with AccountId and points at the parent's (AccountId, Id) key, so a child row cannot
 * reference a parent in another account. Every relationship cascades on delete, so removing a
 * workflow removes everything configured below it. Timestamp properties are mapped to BIGINT
 * columns. Check constraints repeat the length and value rules in the database itself.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using System;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext
{
    /// <summary>
    /// Registers the workflow entities one after another on the given builder; it only declares
    /// mappings, and no query or write happens here.
    /// </summary>
    private static void ConfigureWorkflows(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellWorkflow>(entity =>
        {
            entity.ToTable("workflows", table =>
            {
                // The Id must begin with 'wf_', and its total length must be between 5 and 200.
                // For example, 'wf_ab' passes and 'wf_a' fails because it is only 4 characters.
                // The Slug limit of 1 to 80 matches HasMaxLength(80) and also rejects an empty
                // slug.
                table.HasCheckConstraint(
                    "CK_workflows_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 3) = 'wf_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200 AND length(\"Slug\") BETWEEN 1 AND 80");
                // TriggerKind allows 'manual', but the workflow_triggers table only accepts
                // 'schedule' and 'event', so a manual workflow has no trigger row to match it.
                table.HasCheckConstraint(
                    "CK_workflows_trigger",
                    "\"TriggerKind\" IN ('manual', 'schedule', 'event')");
                // DeployedRevision may be absent, but if it is set it can never run ahead of
                // Revision. With Revision 3, a DeployedRevision of 3 passes, 4 fails and 0 fails.
                // Writers must raise Revision before or together with DeployedRevision in the same
                // update.
                table.HasCheckConstraint(
                    "CK_workflows_revision",
                    "\"Revision\" >= 1 AND (\"DeployedRevision\" IS NULL OR \"DeployedRevision\" BETWEEN 1 AND \"Revision\")");
                // ContentHash must be exactly 64 characters, not merely at most 64. DocumentJson
                // needs at least 2 characters, such as an empty JSON object or array, and at most
                // 16000, which matches its HasMaxLength.
                table.HasCheckConstraint(
                    "CK_workflows_payload",
                    "length(\"ContentHash\") = 64 AND length(\"DocumentJson\") BETWEEN 2 AND 16000 AND length(\"Name\") BETWEEN 1 AND 200");
            });
            entity.HasKey(row => row.Id);
            // Declares (AccountId, Id) as a key so it can serve as the principal key for the
            // account-scoped foreign keys from revisions, runs, triggers, state namespaces and
            // event types.
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProjectId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Slug).HasMaxLength(80).IsRequired();
            entity.Property(row => row.Name).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Description).HasMaxLength(2000);
            entity.Property(row => row.ContentHash).HasMaxLength(64).IsRequired();
            entity.Property(row => row.DocumentJson).HasMaxLength(16_000).IsRequired();
            entity.Property(row => row.SourceText).HasMaxLength(16_000);
            entity.Property(row => row.TriggerKind).HasMaxLength(20).IsRequired();
            entity.Property(row => row.ExecutionAuthJson).HasMaxLength(4000);
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            // Slugs are unique only within one workspace of one account, so the same slug may
            // exist in other workspaces.
            entity.HasIndex(row => new { row.AccountId, row.WorkspaceId, row.Slug }).IsUnique();
            entity.HasOne(row => row.Account).WithMany()
                .HasForeignKey(row => row.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
            // The workspace is matched on account, id and project together, so a workflow's
            // ProjectId must equal the ProjectId of the workspace it names, or the insert fails.
            entity.HasOne(row => row.Workspace).WithMany()
                .HasForeignKey(row => new { row.AccountId, row.WorkspaceId, row.ProjectId })
                .HasPrincipalKey(workspace => new { workspace.AccountId, workspace.Id, workspace.ProjectId })
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Stores historical documents for a workflow; each row carries its own hash and document
        // so a revision can be read without the parent's current content.
        modelBuilder.Entity<CellWorkflowRevision>(entity =>
        {
            entity.ToTable("workflow_revisions", table =>
            {
                // Unlike the workflows table, no Id prefix is checked here, only lengths.
                table.HasCheckConstraint(
                    "CK_workflow_revisions_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkflowId\") BETWEEN 5 AND 200");
                table.HasCheckConstraint(
                    "CK_workflow_revisions_revision",
                    "\"Revision\" >= 1");
                table.HasCheckConstraint(
                    "CK_workflow_revisions_payload",
                    "length(\"ContentHash\") = 64 AND length(\"DocumentJson\") BETWEEN 2 AND 16000");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkflowId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ContentHash).HasMaxLength(64).IsRequired();
            entity.Property(row => row.DocumentJson).HasMaxLength(16_000).IsRequired();
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            // Allows at most one row per revision number per workflow, so a second save with the
            // same number fails instead of adding a duplicate.
            entity.HasIndex(row => new { row.AccountId, row.WorkflowId, row.Revision }).IsUnique();
            entity.HasOne(row => row.Workflow).WithMany(workflow => workflow.Revisions)
                .HasForeignKey(row => new { row.AccountId, row.WorkflowId })
                .HasPrincipalKey(workflow => new { workflow.AccountId, workflow.Id })
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Holds one execution of a workflow together with its claim lease and backoff columns,
        // which are used when running it.
        modelBuilder.Entity<CellWorkflowRun>(entity =>
        {
            entity.ToTable("workflow_runs", table =>
            {
                // Ids need the 6-character 'wfrun_' prefix plus at least 2 more characters, which
                // is why the minimum is 8 and not 7.
                table.HasCheckConstraint(
                    "CK_workflow_runs_identity",
                    "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wfrun_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                table.HasCheckConstraint(
                    "CK_workflow_runs_state",
                    "\"State\" IN ('queued', 'running', 'succeeded', 'failed', 'cancelled')");
                // Ties FinishedAt to the state. A run moved to 'succeeded', 'failed' or
                // 'cancelled' must get FinishedAt in the same update, and one moved back to
                // 'queued' or 'running' must have it cleared, or the database rejects the row.
                table.HasCheckConstraint(
                    "CK_workflow_runs_finished_state",
                    "(\"State\" IN ('succeeded', 'failed', 'cancelled') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'cancelled') AND \"FinishedAt\" IS NULL)");
            });
            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkflowId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Slug).HasMaxLength(80).IsRequired();
            entity.Property(row => row.State).HasMaxLength(20).IsRequired();
            entity.Property(row => row.TriggerKind).HasMaxLength(20).IsRequired();
            entity.Property(row => row.ErrorCode).HasMaxLength(80);
            entity.Property(row => row.InputJson).HasMaxLength(8000);
            entity.Property(row => row.AuthContextJson).HasMaxLength(4000);
            entity.Property(row => row.ClaimId).HasMaxLength(80);
            entity.Property(row => row.ClaimOwner).HasMaxLength(200);
            entity.Property(row => row.ClaimLeaseExpiresAt).HasColumnType("BIGINT");
            entity.Property(row => row.BackoffUntil).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.FinishedAt).HasColumnType("BIGINT");
            // Non-unique index for looking up a workspace's runs of one slug, with UpdatedAt last
            // so results can be ranged or ordered by it.
            entity.HasIndex(row => new { row.AccountId, row.WorkspaceId, row.Slug, row.UpdatedAt });
            // Serves lookups by account and state, narrowed by when the claim lease expires.
            entity.HasIndex(row => new { row.AccountId, row.State, row.ClaimLeaseExpiresAt });
            // The run points at its workflow through (AccountId, WorkflowId). WorkspaceId and Slug
            // are stored on the run but are not tied to the workflow's values by any key here.
            entity.HasOne(row => row.Workflow).WithMany(workflow => workflow.Runs)
                .HasForeignKey(row => new { row.AccountId, row.WorkflowId })
                .HasPrincipalKey(workflow => new { workflow.AccountId, workflow.Id })
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkflowRunNode>(entity =>
        {
            // Node states add 'waiting' and 'skipped', which are not valid states for the run
            // itself.
            entity.ToTable(
                "workflow_run_nodes",
                table => table.HasCheckConstraint(
                    "CK_workflow_run_nodes_state",
                    "\"State\" IN ('queued', 'running', 'waiting', 'succeeded', 'failed', 'cancelled', 'skipped')"));
            // There is no separate Id column: a node is identified within its run by NodeId, so
            // each node id can have only one row per run.
            entity.HasKey(row => new { row.AccountId, row.RunId, row.NodeId });
            entity.Property(row => row.AccountId).HasMaxLength(200);
            entity.Property(row => row.RunId).HasMaxLength(200);
            entity.Property(row => row.NodeId).HasMaxLength(80);
            entity.Property(row => row.State).HasMaxLength(20).IsRequired();
            entity.Property(row => row.OutputJson).HasMaxLength(4000);
            entity.Property(row => row.ErrorCode).HasMaxLength(80);
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            entity.HasOne(row => row.Run).WithMany(run => run.Nodes)
                .HasForeignKey(row => new { row.AccountId, row.RunId })
                .HasPrincipalKey(run => new { run.AccountId, run.Id })
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Durable trigger schedule state: cursor, conditional snapshot, misfire/overlap,
        // next/last fire and backoff.
        modelBuilder.Entity<CellWorkflowTrigger>(entity =>
        {
            entity.ToTable("workflow_triggers", table =>
            {
                // Same shape as the run id rule: the 'wtrig_' prefix is 6 characters, and at least
                // 2 more are required.
                table.HasCheckConstraint(
                    "CK_workflow_triggers_identity",
                    "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wtrig_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                table.HasCheckConstraint(
                    "CK_workflow_triggers_kind",
                    "\"Kind\" IN ('schedule', 'event')");
            });
            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkflowId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Slug).HasMaxLength(80).IsRequired();
            entity.Property(row => row.Kind).HasMaxLength(20).IsRequired();
            // Columns from Cron through ConsentedByPrincipalId are all optional, because a
            // schedule trigger and an event trigger each fill only the fields relevant to their
            // kind.
            entity.Property(row => row.Cron).HasMaxLength(80);
            entity.Property(row => row.Timezone).HasMaxLength(80);
            entity.Property(row => row.Misfire).HasMaxLength(20);
            entity.Property(row => row.Overlap).HasMaxLength(20);
            entity.Property(row => row.SourceKind).HasMaxLength(20);
            entity.Property(row => row.SourceId).HasMaxLength(200);
            entity.Property(row => row.Collection).HasMaxLength(200);
            entity.Property(row => row.ChangeKind).HasMaxLength(40);
            entity.Property(row => row.Observation).HasMaxLength(40);
            entity.Property(row => row.CursorJson).HasMaxLength(4000);
            entity.Property(row => row.SnapshotJson).HasMaxLength(8000);
            entity.Property(row => row.FilterJson).HasMaxLength(2000);
            entity.Property(row => row.PublisherPackageId).HasMaxLength(200);
            entity.Property(row => row.PublisherPackageDigest).HasMaxLength(80);
            entity.Property(row => row.PublisherEventType).HasMaxLength(200);
            entity.Property(row => row.PublisherScope).HasMaxLength(40);
            entity.Property(row => row.ConsentApplicationId).HasMaxLength(200);
            entity.Property(row => row.ConsentedByPrincipalId).HasMaxLength(200);
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.StartAt).HasColumnType("BIGINT");
            entity.Property(row => row.EndAt).HasColumnType("BIGINT");
            entity.Property(row => row.NextFireAt).HasColumnType("BIGINT");
            entity.Property(row => row.LastFireAt).HasColumnType("BIGINT");
            entity.Property(row => row.BackoffUntil).HasColumnType("BIGINT");
            entity.Property(row => row.LastError).HasMaxLength(400);
            // Unique on workspace and workflow, so a workflow can have at most one trigger row per
            // workspace.
            entity.HasIndex(row => new { row.AccountId, row.WorkspaceId, row.WorkflowId }).IsUnique();
            // Lets a poller find enabled triggers in an account ordered or ranged by their next
            // fire time.
            entity.HasIndex(row => new { row.AccountId, row.Enabled, row.NextFireAt });
            entity.HasOne(row => row.Workflow).WithMany()
                .HasForeignKey(row => new { row.AccountId, row.WorkflowId })
                .HasPrincipalKey(workflow => new { workflow.AccountId, workflow.Id })
                .OnDelete(DeleteBehavior.Cascade);
        });
        // Delivery records link a trigger firing to the run it produced.
        modelBuilder.Entity<CellWorkflowTriggerDelivery>(entity =>
        {
            entity.ToTable("workflow_trigger_deliveries");
            // The key is the account plus DeliveryKey. Inserting a delivery whose key has already
            // been recorded for that account fails, which is how a repeated delivery is detected.
            entity.HasKey(row => new { row.AccountId, row.DeliveryKey });
            entity.Property(row => row.AccountId).HasMaxLength(200);
            entity.Property(row => row.DeliveryKey).HasMaxLength(400);
            entity.Property(row => row.TriggerId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.RunId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            // Supports listing a trigger's deliveries by time, for example to page through or trim
            // older rows.
            entity.HasIndex(row => new { row.AccountId, row.TriggerId, row.CreatedAt });
            entity.HasOne(row => row.Trigger).WithMany(trigger => trigger.Deliveries)
                .HasForeignKey(row => new { row.AccountId, row.TriggerId })
                .HasPrincipalKey(trigger => new { trigger.AccountId, trigger.Id })
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Durable workflow state: one namespace per workflow per state-schema version,
        // items as keyed records under it.
        modelBuilder.Entity<CellWorkflowStateNamespace>(entity =>
        {
            // The namespace Id needs the 'wfstn_' prefix and at least 8 characters in total.
            entity.ToTable("workflow_state_namespaces", table => table.HasCheckConstraint(
                "CK_workflow_state_namespaces_identity",
                "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wfstn_' AND length(\"AccountId\") BETWEEN 5 AND 200"));
            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkflowId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.SchemaJson).HasMaxLength(4000).IsRequired();
            entity.Property(row => row.MigratedAt).HasColumnType("BIGINT");
            entity.HasIndex(row => new { row.AccountId, row.WorkspaceId, row.WorkflowId, row.SchemaVersion }).IsUnique();
            entity.HasOne(row => row.Workflow).WithMany(workflow => workflow.StateNamespaces)
                .HasForeignKey(row => new { row.AccountId, row.WorkflowId })
                .HasPrincipalKey(workflow => new { workflow.AccountId, workflow.Id })
                .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<CellWorkflowStateItem>(entity =>
        {
            entity.ToTable("workflow_state_items");
            // The item key is unique inside its namespace, so writing an existing key must update
            // the row rather than insert a new one.
            entity.HasKey(row => new { row.AccountId, row.NamespaceId, row.Key });
            entity.Property(row => row.AccountId).HasMaxLength(200);
            entity.Property(row => row.NamespaceId).HasMaxLength(200);
            entity.Property(row => row.Key).HasMaxLength(80);
            entity.Property(row => row.ValueJson).HasMaxLength(4000).IsRequired();
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            // Items belong to a namespace, not directly to a workflow. Deleting a workflow removes
            // its namespaces, and that in turn removes their items.
            entity.HasOne(row => row.Namespace).WithMany(ns => ns.Items)
                .HasForeignKey(row => new { row.AccountId, row.NamespaceId })
                .HasPrincipalKey(ns => new { ns.AccountId, ns.Id })
                .HasConstraintName("FK_workflow_state_items_namespace")
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Action receipts: per-run record of each external action's idempotency key and outcome.
        modelBuilder.Entity<CellWorkflowActionReceipt>(entity =>
        {
            // The status check only limits the allowed values. It does not require ConfirmedAt for
            // 'confirmed'.
            entity.ToTable("workflow_action_receipts", table => table.HasCheckConstraint(
                "CK_workflow_action_receipts_status",
                "\"Status\" IN ('pending', 'dispatched', 'confirmed', 'outcome_unknown')"));
            // The idempotency key is unique across the whole account, not only within one run, so
            // two runs cannot record the same key.
            entity.HasKey(row => new { row.AccountId, row.IdempotencyKey });
            entity.Property(row => row.AccountId).HasMaxLength(200);
            entity.Property(row => row.IdempotencyKey).HasMaxLength(200);
            entity.Property(row => row.RunId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.NodeId).HasMaxLength(80).IsRequired();
            entity.Property(row => row.Action).HasMaxLength(40).IsRequired();
            entity.Property(row => row.Status).HasMaxLength(20).IsRequired();
            entity.Property(row => row.ProviderKey).HasMaxLength(200);
            // OutcomeJson is required for every status, including 'pending', so a row must be
            // written with some JSON value before any outcome exists.
            entity.Property(row => row.OutcomeJson).HasMaxLength(2000).IsRequired();
            entity.Property(row => row.ConfirmedAt).HasColumnType("BIGINT");
            entity.HasOne(row => row.Run).WithMany(run => run.Receipts)
                .HasForeignKey(row => new { row.AccountId, row.RunId })
                .HasPrincipalKey(run => new { run.AccountId, run.Id })
                .HasConstraintName("FK_workflow_action_receipts_run")
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Custom event-type registry: a schema per event type, owned by a workflow.
        modelBuilder.Entity<CellWorkflowEventType>(entity =>
        {
            entity.ToTable("workflow_event_types");
            // One schema per event type name per account. Registering a type name that already
            // exists in the account fails, even when the owner workflow is different.
            entity.HasKey(row => new { row.AccountId, row.Type });
            entity.Property(row => row.AccountId).HasMaxLength(200);
            entity.Property(row => row.Type).HasMaxLength(200);
            entity.Property(row => row.SchemaJson).HasMaxLength(4000).IsRequired();
            entity.Property(row => row.OwnerWorkflowId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Scope).HasMaxLength(20).IsRequired();
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            // The owner relationship cascades, so deleting the owning workflow also removes the
            // event types it registered.
            entity.HasOne(row => row.OwnerWorkflow).WithMany(workflow => workflow.EventTypes)
                .HasForeignKey(row => new { row.AccountId, row.OwnerWorkflowId })
                .HasPrincipalKey(workflow => new { workflow.AccountId, workflow.Id })
                .HasConstraintName("FK_workflow_event_types_owner")
                .OnDelete(DeleteBehavior.Cascade);
        });
    }
}
