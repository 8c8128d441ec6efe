/*
 * Creates the extension_event_consumers table, its keys, check constraints, account foreign key
 * and two indexes, and removes it again on rollback. Up creates the table first and then the
 * indexes, because each index needs the table to exist. Each row holds one account's consumer for
 * a single event type. Each consumer is identified by package digest and contribution, and carries
 * a cursor, retry counters, backoff time and on/off flags.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    public partial class AddExtensionEventConsumers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "extension_event_consumers",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageDigest = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ContributionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    EventType = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false),
                    SchemaVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    Cursor = table.Column<long>(type: "BIGINT", nullable: false),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    DeadLetterCount = table.Column<int>(type: "INTEGER", nullable: false),
                    BackoffUntil = table.Column<long>(type: "BIGINT", nullable: true),
                    CausationDepthLimit = table.Column<int>(type: "INTEGER", nullable: false),
                    Enabled = table.Column<int>(type: "INTEGER", nullable: false),
                    Quarantined = table.Column<int>(type: "INTEGER", nullable: false),
                    LastEventId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    LastErrorCode = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                    UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table =>
                {
                    // Id alone is the primary key, so an Id is unique across all accounts, not
                    // just within one.
                    table.PrimaryKey("PK_extension_event_consumers", x => x.Id);
                    // The (AccountId, Id) pair is also unique, so it can act as the principal key
                    // of a composite foreign key that keeps a reference inside one account.
                    table.UniqueConstraint("AK_extension_event_consumers_AccountId_Id", x => new { x.AccountId, x.Id });
                    // Counters and Cursor may start at 0, but SchemaVersion and
                    // CausationDepthLimit must be at least 1. UpdatedAt may never precede
                    // CreatedAt: CreatedAt 100 with UpdatedAt 99 is rejected.
                    table.CheckConstraint("CK_extension_event_consumers_cursor", "\"Cursor\" >= 0 AND \"SchemaVersion\" >= 1 AND \"AttemptCount\" >= 0 AND \"DeadLetterCount\" >= 0 AND \"CausationDepthLimit\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                    // The two flags are stored as integers, so this limits them to 0 or 1 instead
                    // of any number.
                    table.CheckConstraint("CK_extension_event_consumers_flags", "\"Enabled\" IN (0, 1) AND \"Quarantined\" IN (0, 1)");
                    // Id must start with cec_ and have at least one more character. For example,
                    // cec_a (length 5) passes, while cec_ alone (length 4) fails. PackageDigest
                    // must be 8 to 200 characters long.
                    table.CheckConstraint("CK_extension_event_consumers_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'cec_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") BETWEEN 8 AND 200 AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"EventType\") BETWEEN 1 AND 160");
                    // AccountId must match an existing accounts.Id.
                    table.ForeignKey(
                        name: "FK_extension_event_consumers_account",
                        column: x => x.AccountId,
                        principalTable: "accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Allows one row per account, package digest, contribution and event type. Inserting
            // the same four values again fails.
            migrationBuilder.CreateIndex(
                name: "IX_extension_event_consumers_AccountId_Digest_Contribution_Type",
                table: "extension_event_consumers",
                columns: new[] { "AccountId", "PackageDigest", "ContributionId", "EventType" },
                unique: true);

            // The order AccountId, Enabled, BackoffUntil suits finding one account's enabled
            // consumers by backoff time.
            migrationBuilder.CreateIndex(
                name: "IX_extension_event_consumers_AccountId_Enabled_BackoffUntil",
                table: "extension_event_consumers",
                columns: new[] { "AccountId", "Enabled", "BackoffUntil" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its indexes and constraints, and deletes every
            // stored consumer row.
            migrationBuilder.DropTable(
                name: "extension_event_consumers");
        }
    }
}
