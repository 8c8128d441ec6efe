/*
 * Schema migration for CellDbContext that adds a SchemaVersions list column to extension event
 * consumers and creates an extension_account_grants table with two indexes. Up drops the consumer
 * check constraint, adds and backfills the column, creates the grants table, then re-adds the
 * constraint with a length rule for SchemaVersions before building the indexes. Down reverses
 * this: it drops the grants table, removes the constraint so the column can go, drops the column,
 * and restores the constraint without the SchemaVersions clause.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260912085825_AddExtensionAccountGrantsAndSchemaVersions")]
    public partial class AddExtensionAccountGrantsAndSchemaVersions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint is removed first because it is recreated below with an extra clause
            // for SchemaVersions, and that column does not yet exist at this point.
            migrationBuilder.DropCheckConstraint(
                name: "CK_extension_event_consumers_identity",
                table: "extension_event_consumers");

            // Existing rows receive the default '[1]', which satisfies NOT NULL at once and is
            // then replaced by the backfill that follows.
            migrationBuilder.AddColumn<string>(
                name: "SchemaVersions",
                table: "extension_event_consumers",
                type: "TEXT",
                maxLength: 400,
                nullable: false,
                defaultValue: "[1]");
            // Copies each row's single SchemaVersion into a one-element bracketed list, so
            // SchemaVersion 3 becomes '[3]'. Rows still holding the default '[1]' are matched,
            // which means a version-1 row is rewritten to the same '[1]'.
            migrationBuilder.Sql(
                """
                UPDATE "extension_event_consumers"
                SET "SchemaVersions" = '[' || CAST("SchemaVersion" AS TEXT) || ']'
                WHERE "SchemaVersions" IS NULL OR "SchemaVersions" = '' OR "SchemaVersions" = '[1]';
                """);

            // Grant rows carry the same identity columns as event consumers (package, digest,
            // contribution, component, export identity, event type, schema versions) and add
            // Capability, Enabled, RowVersion and a nullable ExpiresAt. The timestamps are stored
            // as 64-bit integers.
            migrationBuilder.CreateTable(
                name: "extension_account_grants",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageDigest = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Capability = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    ContributionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ExportComponentId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    // GeneralizeExtensionAccountGrants makes this column nullable; the model keeps it.
                    ComponentId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ExportIdentity = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    EventType = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false),
                    SchemaVersions = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    Enabled = table.Column<int>(type: "INTEGER", nullable: false),
                    RowVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    ExpiresAt = table.Column<long>(type: "BIGINT", nullable: true),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                    UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key; the unique index below separately enforces uniqueness of
                    // the grant tuple.
                    table.PrimaryKey("PK_extension_account_grants", x => x.Id);
                });

            // Keeps the same rules as before and adds a length bound on SchemaVersions, where the
            // minimum of 3 admits the shortest one-element list such as '[1]'. It is added after
            // the backfill, so existing rows already hold a bracketed value.
            migrationBuilder.AddCheckConstraint(
                name: "CK_extension_event_consumers_identity",
                table: "extension_event_consumers",
                sql: "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'cec_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") BETWEEN 8 AND 200 AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"ComponentId\") BETWEEN 1 AND 200 AND length(\"ExportIdentity\") BETWEEN 1 AND 80 AND length(\"EventType\") BETWEEN 1 AND 160 AND length(\"SchemaVersions\") BETWEEN 3 AND 400");

            // Allows at most one grant per account, package digest, capability, contribution and
            // event type, so a second insert with the same six values fails. ExportComponentId and
            // ComponentId are not part of this key.
            migrationBuilder.CreateIndex(
                name: "IX_extension_account_grants_Account_Package_Capability",
                table: "extension_account_grants",
                columns: new[] { "AccountId", "PackageId", "PackageDigest", "Capability", "ContributionId", "EventType" },
                unique: true);

            // Non-unique; its column order serves lookups by package and digest, narrowed by
            // Enabled and then ExpiresAt.
            migrationBuilder.CreateIndex(
                name: "IX_extension_account_grants_Package_Enabled_ExpiresAt",
                table: "extension_account_grants",
                columns: new[] { "PackageId", "PackageDigest", "Enabled", "ExpiresAt" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes both of its indexes.
            migrationBuilder.DropTable(
                name: "extension_account_grants");

            // The constraint references SchemaVersions, so it has to be removed before that column
            // is dropped.
            migrationBuilder.DropCheckConstraint(
                name: "CK_extension_event_consumers_identity",
                table: "extension_event_consumers");

            // The per-row version lists are discarded, leaving only the single SchemaVersion
            // column.
            migrationBuilder.DropColumn(
                name: "SchemaVersions",
                table: "extension_event_consumers");

            // Restores the earlier rule set, which matches the Up version except for the
            // SchemaVersions length clause.
            migrationBuilder.AddCheckConstraint(
                name: "CK_extension_event_consumers_identity",
                table: "extension_event_consumers",
                sql: "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'cec_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") BETWEEN 8 AND 200 AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"ComponentId\") BETWEEN 1 AND 200 AND length(\"ExportIdentity\") BETWEEN 1 AND 80 AND length(\"EventType\") BETWEEN 1 AND 160");
        }
    }
}
