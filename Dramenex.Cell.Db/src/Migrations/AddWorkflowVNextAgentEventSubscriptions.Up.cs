/*
 * Creates two SQLite tables, one for agent-event subscriptions and one for the deliveries made
 * under them. CHECK constraints enforce identifier lengths and prefixes, hash format, JSON size
 * limits, timestamp order and allowed status values. Deliveries reference their subscription
 * through the composite (AccountId, SubscriptionId) key. The subscriptions table is created first
 * because the deliveries foreign key points at it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Adds the workflow-vNext agent-event subscription and delivery tables.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261007153000_AddWorkflowVNextAgentEventSubscriptions")]
public sealed partial class AddWorkflowVNextAgentEventSubscriptions : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Timestamps are stored as 64-bit integers, and the cursor is a 32-bit integer.
        migrationBuilder.CreateTable(
            name: "workflow_vnext_agent_event_subscriptions",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", nullable: false),
                Id = table.Column<string>(type: "TEXT", nullable: false),
                BuildProfileId = table.Column<string>(type: "TEXT", nullable: false),
                ConsumerWorkerId = table.Column<string>(type: "TEXT", nullable: false),
                ContractRef = table.Column<string>(type: "TEXT", nullable: false),
                OutputArtifactId = table.Column<string>(type: "TEXT", nullable: false),
                BoundLockHash = table.Column<string>(type: "TEXT", nullable: false),
                OwnershipSignalFamily = table.Column<string>(type: "TEXT", nullable: false),
                OwnershipSignalKey = table.Column<string>(type: "TEXT", nullable: false),
                OwnershipSignalVersion = table.Column<string>(type: "TEXT", nullable: false),
                AuthorityProfileJson = table.Column<string>(type: "TEXT", nullable: false),
                Status = table.Column<string>(type: "TEXT", nullable: false),
                LastDeliveredCursor = table.Column<int>(type: "INTEGER", nullable: false),
                CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                UpdatedAt = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // The key is composite, so the same Id can appear under different accounts, and
                // every lookup needs both values.
                table.PrimaryKey("PK_workflow_vnext_agent_event_subscriptions", x => new { x.AccountId, x.Id });
                // BoundLockHash must be exactly 64 lowercase hex characters, because NOT GLOB
                // rejects any character outside 0-9a-f. For example, a 64-character value
                // containing "A" fails both the lower() test and the GLOB test.
                // LastDeliveredCursor may be 0, which is below every delivery Cursor since those
                // must be at least 1. UpdatedAt may equal CreatedAt but never precede it.
                table.CheckConstraint("CK_workflow_vnext_agent_event_subscriptions_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Id\") BETWEEN 8 AND 200 AND length(\"BuildProfileId\") BETWEEN 8 AND 200 AND length(\"ConsumerWorkerId\") BETWEEN 9 AND 200 AND length(\"ContractRef\") BETWEEN 9 AND 200 AND length(\"OutputArtifactId\") BETWEEN 1 AND 400 AND length(\"BoundLockHash\") = 64 AND lower(\"BoundLockHash\") = \"BoundLockHash\" AND \"BoundLockHash\" NOT GLOB '*[^0-9a-f]*' AND length(\"OwnershipSignalFamily\") BETWEEN 8 AND 200 AND length(\"OwnershipSignalKey\") BETWEEN 8 AND 200 AND length(\"OwnershipSignalVersion\") BETWEEN 8 AND 100 AND length(\"AuthorityProfileJson\") <= 65536 AND \"LastDeliveredCursor\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // Status values are case-sensitive string literals, so "Active" is rejected.
                table.CheckConstraint("CK_workflow_vnext_agent_event_subscriptions_status", "\"Status\" IN ('active', 'blocked', 'revoked')");
            });

        // Created after the subscriptions table so the foreign key below has an existing target.
        migrationBuilder.CreateTable(
            name: "workflow_vnext_agent_event_deliveries",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", nullable: false),
                Id = table.Column<string>(type: "TEXT", nullable: false),
                SubscriptionId = table.Column<string>(type: "TEXT", nullable: false),
                EventId = table.Column<string>(type: "TEXT", nullable: false),
                Cursor = table.Column<int>(type: "INTEGER", nullable: false),
                EventEnvelopeJson = table.Column<string>(type: "TEXT", nullable: false),
                Status = table.Column<string>(type: "TEXT", nullable: false),
                TurnId = table.Column<string>(type: "TEXT", nullable: true),
                CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                UpdatedAt = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_agent_event_deliveries", x => new { x.AccountId, x.Id });
                // Id is the 5-character "wfev_" prefix plus 64 more characters (5 + 64 = 69).
                // TurnId is "wft_" plus 64 characters (4 + 64 = 68). TurnId is nullable, and a SQL
                // CHECK passes when its expression is NULL, so a missing TurnId satisfies this
                // constraint while a present one must match the length and prefix. The event
                // envelope is capped at 1,048,576 characters, as length() counts characters.
                table.CheckConstraint("CK_workflow_vnext_agent_event_deliveries_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Id\") = 69 AND substr(\"Id\", 1, 5) = 'wfev_' AND length(\"SubscriptionId\") BETWEEN 8 AND 200 AND length(\"EventId\") BETWEEN 1 AND 200 AND \"Cursor\" > 0 AND length(\"EventEnvelopeJson\") <= 1048576 AND length(\"TurnId\") = 68 AND substr(\"TurnId\", 1, 4) = 'wft_' AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                table.CheckConstraint("CK_workflow_vnext_agent_event_deliveries_status", "\"Status\" IN ('pending', 'accepted', 'started', 'completed', 'outcome-unknown', 'rejected', 'blocked')");
                // Including AccountId in the foreign key means a delivery can only point at a
                // subscription in the same account. Deleting a subscription removes all of its
                // deliveries.
                table.ForeignKey("FK_workflow_vnext_agent_event_deliveries_subscription", x => new { x.AccountId, x.SubscriptionId }, "workflow_vnext_agent_event_subscriptions", new[] { "AccountId", "Id" }, onDelete: ReferentialAction.Cascade);
            });
    }
}
