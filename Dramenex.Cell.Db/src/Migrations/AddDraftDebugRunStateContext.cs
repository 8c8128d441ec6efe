using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261008160000_AddDraftDebugRunStateContext")]
public partial class AddDraftDebugRunStateContext : Migration
{
    /// <summary>
    /// Aborts a SQLite downgrade before the destructive table rebuild
    /// whenever noncanonical wait rows or draft namespaces/items exist.
    /// </summary>
    private const string SqliteDowngradePreflight =
    """
    DROP TRIGGER IF EXISTS temp."__wf25_draft_context_downgrade_guard_trigger";
    DROP TABLE IF EXISTS temp."__wf25_draft_context_downgrade_guard";
    CREATE TEMP TABLE "__wf25_draft_context_downgrade_guard" ("Allowed" INTEGER NOT NULL);
    CREATE TEMP TRIGGER "__wf25_draft_context_downgrade_guard_trigger"
    BEFORE INSERT ON "__wf25_draft_context_downgrade_guard"
    WHEN
        EXISTS (
            SELECT 1 FROM "workflow_vnext_waits" w
            WHERE w."ExecutionSourceKind" IS NOT 'published-version'
               OR w."ExecutionSourceId" IS NOT w."VersionId"
               OR w."InstanceId" IS NULL OR w."VersionId" IS NULL
               OR NOT EXISTS (
                    SELECT 1 FROM "workflow_vnext_runs" r
                    WHERE r."AccountId" = w."AccountId" AND r."Id" = w."RunId"
                      AND r."ExecutionSourceKind" = 'published-version'
                      AND r."ExecutionSourceId" = w."ExecutionSourceId"
                      AND r."InstanceId" = w."InstanceId" AND r."VersionId" = w."VersionId"
               )
        )
        OR EXISTS (
            SELECT 1 FROM "workflow_vnext_graph_wait_sets" g
            WHERE g."ExecutionSourceKind" IS NOT 'published-version'
               OR g."ExecutionSourceId" IS NOT g."VersionId"
               OR g."InstanceId" IS NULL OR g."VersionId" IS NULL
               OR NOT EXISTS (
                    SELECT 1 FROM "workflow_vnext_runs" r
                    WHERE r."AccountId" = g."AccountId" AND r."Id" = g."RunId"
                      AND r."ExecutionSourceKind" = 'published-version'
                      AND r."ExecutionSourceId" = g."ExecutionSourceId"
                      AND r."InstanceId" = g."InstanceId" AND r."VersionId" = g."VersionId"
               )
        )
        OR EXISTS (SELECT 1 FROM "workflow_vnext_draft_state_namespaces")
        OR EXISTS (SELECT 1 FROM "workflow_vnext_draft_state_items")
    BEGIN
        SELECT RAISE(ABORT, 'cannot downgrade while draft or noncanonical workflow execution data exists');
    END;
    INSERT INTO "__wf25_draft_context_downgrade_guard" ("Allowed") VALUES (1);
    DROP TRIGGER "__wf25_draft_context_downgrade_guard_trigger";
    DROP TABLE "__wf25_draft_context_downgrade_guard";
    """;

    /// <summary>
    /// Rebuilds the wait and graph wait set tables with their published-version-only
    /// schemas and drops the draft state tables.
    /// </summary>
    private const string SqlitePublishedOnlyRebuild =
    """
    CREATE TEMP TABLE "__wf25_workflow_vnext_waits_backup" AS
        SELECT * FROM "workflow_vnext_waits";
    CREATE TEMP TABLE "__wf25_graph_wait_sets_backup" AS
        SELECT * FROM "workflow_vnext_graph_wait_sets";

    DROP TABLE "workflow_vnext_waits";
    DROP TABLE "workflow_vnext_graph_wait_sets";

    CREATE TABLE "workflow_vnext_graph_wait_sets" (
        "Id" TEXT NOT NULL,
        "AccountId" TEXT NOT NULL,
        "RunId" TEXT NOT NULL,
        "InstanceId" TEXT NOT NULL,
        "VersionId" TEXT NOT NULL,
        "ExpectedWaitCount" INTEGER NOT NULL,
        "Status" TEXT NOT NULL,
        "CreatedAt" BIGINT NOT NULL,
        "UpdatedAt" BIGINT NOT NULL,
        "RetentionExpiresAt" BIGINT NULL,
        CONSTRAINT "PK_workflow_vnext_graph_wait_sets" PRIMARY KEY ("Id"),
        CONSTRAINT "AK_workflow_vnext_graph_wait_sets_AccountId_Id" UNIQUE ("AccountId", "Id"),
        CONSTRAINT "CK_wf_vnext_graph_wait_sets_identity"
            CHECK (length("Id") BETWEEN 7 AND 200 AND substr("Id", 1, 6) = 'wgset_' AND length("AccountId") BETWEEN 5 AND 200),
        CONSTRAINT "CK_wf_vnext_graph_wait_sets_state"
            CHECK ("Status" IN ('waiting', 'resuming', 'resumed', 'cancelled', 'superseded', 'completed') AND "ExpectedWaitCount" BETWEEN 1 AND 256 AND "CreatedAt" >= 0 AND "UpdatedAt" >= "CreatedAt"),
        CONSTRAINT "FK_wf_vnext_graph_wait_run"
            FOREIGN KEY ("AccountId", "RunId") REFERENCES "workflow_vnext_runs" ("AccountId", "Id") ON DELETE CASCADE
    );
    INSERT INTO "workflow_vnext_graph_wait_sets"
        ("Id", "AccountId", "RunId", "InstanceId", "VersionId", "ExpectedWaitCount", "Status", "CreatedAt", "UpdatedAt", "RetentionExpiresAt")
    SELECT "Id", "AccountId", "RunId", "InstanceId", "VersionId", "ExpectedWaitCount", "Status", "CreatedAt", "UpdatedAt", "RetentionExpiresAt"
    FROM "__wf25_graph_wait_sets_backup";
    CREATE UNIQUE INDEX "IX_wf_vnext_graph_wait_active"
        ON "workflow_vnext_graph_wait_sets" ("AccountId", "RunId", "Status") WHERE "Status" = 'waiting';
    CREATE INDEX "IX_wf_vnext_graph_wait_retention"
        ON "workflow_vnext_graph_wait_sets" ("AccountId", "Status", "RetentionExpiresAt");

    CREATE TABLE "workflow_vnext_waits" (
        "Id" TEXT NOT NULL,
        "AccountId" TEXT NOT NULL,
        "ProjectId" TEXT NOT NULL,
        "WorkspaceId" TEXT NOT NULL,
        "RunId" TEXT NOT NULL,
        "InstanceId" TEXT NOT NULL,
        "VersionId" TEXT NOT NULL,
        "NodeId" TEXT NOT NULL,
        "AttemptId" TEXT NOT NULL,
        "IsGraphWait" INTEGER NOT NULL DEFAULT 0,
        "GraphWaitSetId" TEXT NULL,
        "ContinuationNodeId" TEXT NULL,
        "ContinuationInputJson" TEXT NULL,
        "ContinuationRunRevision" INTEGER NULL,
        "WaitKind" TEXT NOT NULL,
        "DueAt" BIGINT NOT NULL,
        "Timezone" TEXT NOT NULL,
        "Clock" TEXT NOT NULL,
        "Status" TEXT NOT NULL,
        "ResumeToken" TEXT NOT NULL,
        "Signal" TEXT NULL,
        "ConditionJson" TEXT NULL,
        "Released" INTEGER NOT NULL,
        "ConsumesConcurrencySlot" INTEGER NOT NULL,
        "ConcurrencyPolicy" TEXT NOT NULL,
        "LeaseOwner" TEXT NULL,
        "FenceGeneration" INTEGER NOT NULL,
        "LeaseExpiresAt" BIGINT NULL,
        "CreatedAt" BIGINT NOT NULL,
        "DueMarkedAt" BIGINT NULL,
        "ResumedAt" BIGINT NULL,
        "CancelledAt" BIGINT NULL,
        "RetentionExpiresAt" BIGINT NULL,
        "IdempotencyKey" TEXT NOT NULL,
        "AuditJson" TEXT NOT NULL,
        CONSTRAINT "PK_workflow_vnext_waits" PRIMARY KEY ("Id"),
        CONSTRAINT "AK_workflow_vnext_waits_AccountId_Id" UNIQUE ("AccountId", "Id"),
        CONSTRAINT "CK_workflow_vnext_waits_identity"
            CHECK (length("Id") BETWEEN 7 AND 200 AND substr("Id", 1, 6) = 'wwait_' AND length("AccountId") BETWEEN 5 AND 200),
        CONSTRAINT "CK_workflow_vnext_waits_state"
            CHECK ("WaitKind" IN ('duration', 'timestamp', 'signal') AND "Status" IN ('scheduled', 'due', 'resumed', 'cancelled') AND "DueAt" >= 0 AND "FenceGeneration" >= 0 AND "CreatedAt" >= 0),
        CONSTRAINT "FK_workflow_vnext_waits_run"
            FOREIGN KEY ("AccountId", "RunId") REFERENCES "workflow_vnext_runs" ("AccountId", "Id") ON DELETE CASCADE,
        CONSTRAINT "FK_wf_vnext_waits_graphset"
            FOREIGN KEY ("AccountId", "GraphWaitSetId") REFERENCES "workflow_vnext_graph_wait_sets" ("AccountId", "Id") ON DELETE RESTRICT
    );
    INSERT INTO "workflow_vnext_waits" (
        "Id", "AccountId", "ProjectId", "WorkspaceId", "RunId", "InstanceId", "VersionId", "NodeId", "AttemptId",
        "IsGraphWait", "GraphWaitSetId", "ContinuationNodeId", "ContinuationInputJson", "ContinuationRunRevision",
        "WaitKind", "DueAt", "Timezone", "Clock", "Status", "ResumeToken", "Signal", "ConditionJson", "Released",
        "ConsumesConcurrencySlot", "ConcurrencyPolicy", "LeaseOwner", "FenceGeneration", "LeaseExpiresAt", "CreatedAt",
        "DueMarkedAt", "ResumedAt", "CancelledAt", "RetentionExpiresAt", "IdempotencyKey", "AuditJson")
    SELECT
        "Id", "AccountId", "ProjectId", "WorkspaceId", "RunId", "InstanceId", "VersionId", "NodeId", "AttemptId",
        "IsGraphWait", "GraphWaitSetId", "ContinuationNodeId", "ContinuationInputJson", "ContinuationRunRevision",
        "WaitKind", "DueAt", "Timezone", "Clock", "Status", "ResumeToken", "Signal", "ConditionJson", "Released",
        "ConsumesConcurrencySlot", "ConcurrencyPolicy", "LeaseOwner", "FenceGeneration", "LeaseExpiresAt", "CreatedAt",
        "DueMarkedAt", "ResumedAt", "CancelledAt", "RetentionExpiresAt", "IdempotencyKey", "AuditJson"
    FROM "__wf25_workflow_vnext_waits_backup";
    CREATE UNIQUE INDEX "IX_workflow_vnext_waits_AccountId_IdempotencyKey"
        ON "workflow_vnext_waits" ("AccountId", "IdempotencyKey");
    CREATE INDEX "IX_wf_vnext_waits_graphset_status"
        ON "workflow_vnext_waits" ("AccountId", "GraphWaitSetId", "Status");
    CREATE UNIQUE INDEX "IX_workflow_vnext_waits_AccountId_RunId_NodeId"
        ON "workflow_vnext_waits" ("AccountId", "RunId", "NodeId");
    CREATE INDEX "IX_workflow_vnext_waits_AccountId_Status_DueAt"
        ON "workflow_vnext_waits" ("AccountId", "Status", "DueAt");
    CREATE INDEX "IX_workflow_vnext_waits_AccountId_RunId_Status_ContinuationRunRevision"
        ON "workflow_vnext_waits" ("AccountId", "RunId", "Status", "ContinuationRunRevision");

    DROP TABLE "__wf25_workflow_vnext_waits_backup";
    DROP TABLE "__wf25_graph_wait_sets_backup";
    DROP TABLE "workflow_vnext_draft_state_items";
    DROP TABLE "workflow_vnext_draft_state_namespaces";
    """;

    /// <summary>
    /// Aborts a Postgres downgrade while draft or noncanonical workflow
    /// execution data exists.
    /// </summary>
    private const string PostgresDowngradePreflight =
    """
    DO $wf25_draft_context_down$
    BEGIN
        IF EXISTS (
            SELECT 1 FROM "workflow_vnext_waits" w
            WHERE w."ExecutionSourceKind" IS DISTINCT FROM 'published-version'
               OR w."ExecutionSourceId" IS DISTINCT FROM w."VersionId"
               OR w."InstanceId" IS NULL OR w."VersionId" IS NULL
               OR NOT EXISTS (
                    SELECT 1 FROM "workflow_vnext_runs" r
                    WHERE r."AccountId" = w."AccountId" AND r."Id" = w."RunId"
                      AND r."ExecutionSourceKind" = 'published-version'
                      AND r."ExecutionSourceId" = w."ExecutionSourceId"
                      AND r."InstanceId" = w."InstanceId" AND r."VersionId" = w."VersionId"
               )
        ) OR EXISTS (
            SELECT 1 FROM "workflow_vnext_graph_wait_sets" g
            WHERE g."ExecutionSourceKind" IS DISTINCT FROM 'published-version'
               OR g."ExecutionSourceId" IS DISTINCT FROM g."VersionId"
               OR g."InstanceId" IS NULL OR g."VersionId" IS NULL
               OR NOT EXISTS (
                    SELECT 1 FROM "workflow_vnext_runs" r
                    WHERE r."AccountId" = g."AccountId" AND r."Id" = g."RunId"
                      AND r."ExecutionSourceKind" = 'published-version'
                      AND r."ExecutionSourceId" = g."ExecutionSourceId"
                      AND r."InstanceId" = g."InstanceId" AND r."VersionId" = g."VersionId"
               )
        ) OR EXISTS (SELECT 1 FROM "workflow_vnext_draft_state_namespaces")
          OR EXISTS (SELECT 1 FROM "workflow_vnext_draft_state_items") THEN
            RAISE EXCEPTION 'cannot downgrade while draft or noncanonical workflow execution data exists';
        END IF;
    END;
    $wf25_draft_context_down$;
    """;
}
