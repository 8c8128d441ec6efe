/*
 * Adds routing columns to extension_event_consumers and creates an extension_event_dead_letters
 * table with an index. Up drops the consumer identity check, adds ComponentId and ExportIdentity,
 * then re-creates the check so that it also bounds the new columns' lengths. Down removes the
 * table, drops the check before dropping the columns it names, and restores the earlier check
 * expression.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260912065131_AddExtensionEventRoutingAndDeadLetters")]
    public partial class AddExtensionEventRoutingAndDeadLetters : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropCheckConstraint(
                name: "CK_extension_event_consumers_identity",
                table: "extension_event_consumers");

            // Existing rows receive "handler" (7 characters), which passes the re-created check's
            // 1 to 200 length bound on this column.
            migrationBuilder.AddColumn<string>(
                name: "ComponentId",
                table: "extension_event_consumers",
                type: "TEXT",
                maxLength: 200,
                nullable: false,
                defaultValue: "handler");

            // The "handler" default is 7 characters, which is within this column's 80-character
            // limit and the check's 1 to 80 bound.
            migrationBuilder.AddColumn<string>(
                name: "ExportIdentity",
                table: "extension_event_consumers",
                type: "TEXT",
                maxLength: 80,
                nullable: false,
                defaultValue: "handler");

            // Timestamps are stored as BIGINT integers rather than date types. Only
            // BillingSourceId, LeaseExpiresAt and LeaseId may be null. ConsumerId is a plain
            // column with no foreign key declared.
            migrationBuilder.CreateTable(
                name: "extension_event_dead_letters",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ConsumerId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageDigest = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ProviderEventId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    EventType = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    BillingSourceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    EventOccurredAt = table.Column<long>(type: "BIGINT", nullable: false),
                    FailureClass = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                    LeaseExpiresAt = table.Column<long>(type: "BIGINT", nullable: true),
                    LeaseId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true)
                },
                constraints: table =>
                {
                    // The key covers Id alone, so the schema does not stop two rows sharing a
                    // ProviderEventId and ConsumerId.
                    table.PrimaryKey("PK_extension_event_dead_letters", x => x.Id);
                });

            // This is the dropped expression plus the ComponentId and ExportIdentity bounds. Id
            // still needs the 'cec_' prefix and at least 5 characters, so at least one character
            // must follow the prefix.
            migrationBuilder.AddCheckConstraint(
                name: "CK_extension_event_consumers_identity",
                table: "extension_event_consumers",
                sql: "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'cec_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") BETWEEN 8 AND 200 AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"ComponentId\") BETWEEN 1 AND 200 AND length(\"ExportIdentity\") BETWEEN 1 AND 80 AND length(\"EventType\") BETWEEN 1 AND 160");

            // The column order serves lookups by AccountId, or by AccountId and ConsumerId, with
            // rows ordered by CreatedAt.
            migrationBuilder.CreateIndex(
                name: "IX_extension_event_dead_letters_AccountId_ConsumerId_CreatedAt",
                table: "extension_event_dead_letters",
                columns: new[] { "AccountId", "ConsumerId", "CreatedAt" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "extension_event_dead_letters");

            // This check must go before ComponentId and ExportIdentity are dropped, because its
            // expression references both columns.
            migrationBuilder.DropCheckConstraint(
                name: "CK_extension_event_consumers_identity",
                table: "extension_event_consumers");

            // Values stored in ComponentId and ExportIdentity are discarded and are not restored
            // by a later Up.
            migrationBuilder.DropColumn(
                name: "ComponentId",
                table: "extension_event_consumers");

            migrationBuilder.DropColumn(
                name: "ExportIdentity",
                table: "extension_event_consumers");

            // This re-creates the check as it stood before Up, without the two new column bounds.
            migrationBuilder.AddCheckConstraint(
                name: "CK_extension_event_consumers_identity",
                table: "extension_event_consumers",
                sql: "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'cec_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") BETWEEN 8 AND 200 AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"EventType\") BETWEEN 1 AND 160");
        }
    }
}
