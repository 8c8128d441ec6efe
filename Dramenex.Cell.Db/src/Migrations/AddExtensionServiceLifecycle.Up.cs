using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up its Down implies: the service checkpoint and outbox tables, as the model holds them less what later migrations add.
/// </summary>
public partial class AddExtensionServiceLifecycle
{
    /// <summary>
    /// Every index below names a table created in this method, so the CreateIndex calls must stay
    /// after both CreateTable calls.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The key is account, package, package digest and contribution, so a new digest of the
        // same package gets its own checkpoint row and does not reuse the old digest's state.
        migrationBuilder.CreateTable(
            name: "extension_service_checkpoints",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PackageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PackageDigest = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ContributionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CheckpointJson = table.Column<string>(type: "TEXT", nullable: true),
                ConsecutiveFailures = table.Column<long>(type: "INTEGER", nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                Generation = table.Column<long>(type: "BIGINT", nullable: false),
                InitializedAt = table.Column<long>(type: "BIGINT", nullable: true),
                IntervalMs = table.Column<long>(type: "INTEGER", nullable: false),
                LastErrorCode = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                LastStartedAt = table.Column<long>(type: "BIGINT", nullable: true),
                LastSucceededAt = table.Column<long>(type: "BIGINT", nullable: true),
                LeaseExpiresAt = table.Column<long>(type: "BIGINT", nullable: true),
                LeaseId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                NextRunAt = table.Column<long>(type: "BIGINT", nullable: true),
                Status = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_extension_service_checkpoints", x => new { x.AccountId, x.PackageId, x.PackageDigest, x.ContributionId });
                // A digest is 71 characters: the 7-character "sha256:" prefix plus 64 hex
                // characters. IntervalMs runs from 1000 (one second) to 86400000 (24 × 60 × 60 ×
                // 1000, one day). UpdatedAt may never precede CreatedAt.
                table.CheckConstraint("CK_extension_service_checkpoints_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:' AND length(\"ContributionId\") BETWEEN 1 AND 200 AND \"IntervalMs\" BETWEEN 1000 AND 86400000 AND \"Generation\" >= 0 AND \"ConsecutiveFailures\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // LeaseId and LeaseExpiresAt are set or cleared together, and a row holding only
                // one of them is rejected. CheckpointJson, when present, is at most 1048576 (1024
                // × 1024) characters. Status must be one of the seven listed values, so adding a
                // status means changing this constraint as well.
                table.CheckConstraint("CK_extension_service_checkpoints_state", "\"Status\" IN ('pending', 'running', 'healthy', 'degraded', 'failed', 'stopped', 'revoked') AND (\"LeaseId\" IS NULL) = (\"LeaseExpiresAt\" IS NULL) AND (\"CheckpointJson\" IS NULL OR length(\"CheckpointJson\") <= 1048576)");
                // Deleting an account deletes its checkpoints.
                table.ForeignKey(
                    name: "FK_extension_service_checkpoints_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "extension_service_outbox",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                ContributionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                DataJson = table.Column<string>(type: "TEXT", nullable: false),
                DomainEventCursor = table.Column<long>(type: "BIGINT", nullable: true),
                DomainEventId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                EventType = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                IdempotencyKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PackageDigest = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PackageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Producer = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                RequiresServiceActivation = table.Column<bool>(type: "INTEGER", nullable: false),
                RetryAt = table.Column<long>(type: "BIGINT", nullable: true),
                SchemaVersion = table.Column<int>(type: "INTEGER", nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                SubjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SubjectKind = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_extension_service_outbox", x => x.Id);
                // Ids start with "esob_" and need at least one character after it (length 6).
                // DataJson is capped at 16000 characters, and RequiresServiceActivation is stored
                // only as 0 or 1.
                table.CheckConstraint("CK_extension_service_outbox_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'esob_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:' AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"Producer\") BETWEEN 1 AND 300 AND length(\"EventType\") BETWEEN 1 AND 200 AND \"SchemaVersion\" >= 1 AND length(\"SubjectKind\") BETWEEN 1 AND 80 AND length(\"SubjectId\") BETWEEN 1 AND 200 AND length(\"IdempotencyKey\") BETWEEN 1 AND 200 AND length(\"DataJson\") <= 16000 AND \"Attempts\" >= 0 AND \"RequiresServiceActivation\" IN (0, 1) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // Only a published row carries a domain event, with both DomainEventId and
                // DomainEventCursor set. Pending and revoked rows must have both null, so a
                // publish has to write the status and the pair in the same update.
                table.CheckConstraint("CK_extension_service_outbox_state", "\"Status\" IN ('pending', 'published', 'revoked') AND ((\"Status\" = 'pending' AND \"DomainEventId\" IS NULL AND \"DomainEventCursor\" IS NULL) OR (\"Status\" = 'published' AND \"DomainEventId\" IS NOT NULL AND \"DomainEventCursor\" IS NOT NULL) OR (\"Status\" = 'revoked' AND \"DomainEventId\" IS NULL AND \"DomainEventCursor\" IS NULL))");
                table.ForeignKey(
                    name: "FK_extension_service_outbox_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Serves lookups of an account's checkpoints by next run time and status.
        migrationBuilder.CreateIndex(
            name: "IX_extension_service_checkpoints_due",
            table: "extension_service_checkpoints",
            columns: new[] { "AccountId", "NextRunAt", "Status" });

        // A second event with the same idempotency key for the same account, package digest,
        // contribution and event type fails on insert and does not add a duplicate row.
        migrationBuilder.CreateIndex(
            name: "IX_extension_service_outbox_idempotency",
            table: "extension_service_outbox",
            columns: new[] { "AccountId", "PackageId", "PackageDigest", "ContributionId", "EventType", "IdempotencyKey" },
            unique: true);

        // Status leads, so pending rows can be scanned by retry time and then by creation order.
        migrationBuilder.CreateIndex(
            name: "IX_extension_service_outbox_pending",
            table: "extension_service_outbox",
            columns: new[] { "Status", "RetryAt", "CreatedAt" });
    }
}
