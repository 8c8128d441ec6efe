/*
 * Adds an ApplicationId column to the extension event consumer and account grant tables, and
 * rebuilds their unique indexes and check constraints to include it, so event registrations are
 * kept apart per application. Up first drops the old index and check on each table, then adds the
 * columns and fills in existing event grants, and only then creates the new index and check. That
 * order matters because the new checks require ApplicationId to be present and non-empty on
 * existing rows. Down takes the same steps in reverse and restores the earlier definitions.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260923140924_ExtensionEventApplicationIsolation")]
    public partial class ExtensionEventApplicationIsolation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old unique key would still block one consumer from registering for the same
            // event under two applications, so it is dropped here and replaced by the wider key
            // later in Up.
            migrationBuilder.DropIndex(
                name: "IX_extension_event_consumers_AccountId_Digest_Contribution_Type",
                table: "extension_event_consumers");

            // The check is dropped so it can be re-added with an ApplicationId length rule, which
            // can only refer to the column once it exists.
            migrationBuilder.DropCheckConstraint(
                name: "CK_extension_event_consumers_identity",
                table: "extension_event_consumers");

            migrationBuilder.DropIndex(
                name: "IX_extension_account_grants_Account_Package_Capability",
                table: "extension_account_grants");

            migrationBuilder.DropCheckConstraint(
                name: "CK_extension_account_grants_event",
                table: "extension_account_grants");

            // The column is non-nullable with a default, so every existing consumer row receives
            // 'app.dramenex-code'. That value passes the 1 to 200 length rule added below.
            migrationBuilder.AddColumn<string>(
                name: "ApplicationId",
                table: "extension_event_consumers",
                type: "TEXT",
                maxLength: 200,
                nullable: false,
                defaultValue: "app.dramenex-code");

            // This column is nullable because grants without an EventType must keep ApplicationId
            // null under the new event check.
            migrationBuilder.AddColumn<string>(
                name: "ApplicationId",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // This backfill must run before the event check is added. Otherwise an existing event
            // grant with a null ApplicationId would fail the check's second branch. Grants with a
            // null EventType stay null and still satisfy its first branch.
            migrationBuilder.Sql(
                "UPDATE extension_account_grants SET ApplicationId = 'app.dramenex-code' WHERE EventType IS NOT NULL;");

            // With ApplicationId in the key, one account, digest, contribution and event type can
            // appear once for each application instead of once in total.
            migrationBuilder.CreateIndex(
                name: "IX_extension_event_consumers_AccountId_Digest_Contribution_Type_App",
                table: "extension_event_consumers",
                columns: new[] { "AccountId", "PackageDigest", "ContributionId", "EventType", "ApplicationId" },
                unique: true);

            // Apart from the added ApplicationId length of 1 to 200, this is the same rule that
            // Down restores.
            migrationBuilder.AddCheckConstraint(
                name: "CK_extension_event_consumers_identity",
                table: "extension_event_consumers",
                sql: "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'cec_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") BETWEEN 8 AND 200 AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"ComponentId\") BETWEEN 1 AND 200 AND length(\"ExportIdentity\") BETWEEN 1 AND 80 AND length(\"EventType\") BETWEEN 1 AND 160 AND length(\"SchemaVersions\") BETWEEN 3 AND 400");

            // The filter leaves rows with a null EventType out of the index, so uniqueness applies
            // only to event grants.
            migrationBuilder.CreateIndex(
                name: "IX_extension_account_grants_Account_Package_Capability_App",
                table: "extension_account_grants",
                columns: new[] { "AccountId", "PackageId", "PackageDigest", "Capability", "ContributionId", "EventType", "ApplicationId" },
                unique: true,
                filter: "\"EventType\" IS NOT NULL");

            // Event fields are all or nothing. Either every event column, including the publisher
            // ones, is null, or EventType, ApplicationId, ComponentId, ExportIdentity and
            // SchemaVersions are all set and within their lengths. PublisherPackageId and
            // PublisherKinds are left unconstrained in the second branch.
            migrationBuilder.AddCheckConstraint(
                name: "CK_extension_account_grants_event",
                table: "extension_account_grants",
                sql: "(\"EventType\" IS NULL AND \"ApplicationId\" IS NULL AND \"ComponentId\" IS NULL AND \"ExportIdentity\" IS NULL AND \"SchemaVersions\" IS NULL AND \"PublisherPackageId\" IS NULL AND \"PublisherKinds\" IS NULL) OR (\"EventType\" IS NOT NULL AND \"ApplicationId\" IS NOT NULL AND \"ComponentId\" IS NOT NULL AND \"ExportIdentity\" IS NOT NULL AND \"SchemaVersions\" IS NOT NULL AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"EventType\") BETWEEN 1 AND 160 AND length(\"ComponentId\") BETWEEN 1 AND 200 AND length(\"ExportIdentity\") BETWEEN 1 AND 80 AND length(\"SchemaVersions\") BETWEEN 3 AND 400)");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The new index and check refer to ApplicationId, so they are removed before that
            // column is dropped.
            migrationBuilder.DropIndex(
                name: "IX_extension_event_consumers_AccountId_Digest_Contribution_Type_App",
                table: "extension_event_consumers");

            migrationBuilder.DropCheckConstraint(
                name: "CK_extension_event_consumers_identity",
                table: "extension_event_consumers");

            migrationBuilder.DropIndex(
                name: "IX_extension_account_grants_Account_Package_Capability_App",
                table: "extension_account_grants");

            migrationBuilder.DropCheckConstraint(
                name: "CK_extension_account_grants_event",
                table: "extension_account_grants");

            // Dropping the column discards the application values. If two rows differed only by
            // ApplicationId, the narrower unique index recreated below would fail on them.
            migrationBuilder.DropColumn(
                name: "ApplicationId",
                table: "extension_event_consumers");

            migrationBuilder.DropColumn(
                name: "ApplicationId",
                table: "extension_account_grants");

            migrationBuilder.CreateIndex(
                name: "IX_extension_event_consumers_AccountId_Digest_Contribution_Type",
                table: "extension_event_consumers",
                columns: new[] { "AccountId", "PackageDigest", "ContributionId", "EventType" },
                unique: true);

            // This restores the identity check as it was before, without the ApplicationId rule.
            migrationBuilder.AddCheckConstraint(
                name: "CK_extension_event_consumers_identity",
                table: "extension_event_consumers",
                sql: "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'cec_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") BETWEEN 8 AND 200 AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"ComponentId\") BETWEEN 1 AND 200 AND length(\"ExportIdentity\") BETWEEN 1 AND 80 AND length(\"EventType\") BETWEEN 1 AND 160 AND length(\"SchemaVersions\") BETWEEN 3 AND 400");

            migrationBuilder.CreateIndex(
                name: "IX_extension_account_grants_Account_Package_Capability",
                table: "extension_account_grants",
                columns: new[] { "AccountId", "PackageId", "PackageDigest", "Capability", "ContributionId", "EventType" },
                unique: true,
                filter: "\"EventType\" IS NOT NULL");

            // This is the earlier all-or-nothing rule, which does not mention ApplicationId.
            migrationBuilder.AddCheckConstraint(
                name: "CK_extension_account_grants_event",
                table: "extension_account_grants",
                sql: "(\"EventType\" IS NULL AND \"ComponentId\" IS NULL AND \"ExportIdentity\" IS NULL AND \"SchemaVersions\" IS NULL AND \"PublisherPackageId\" IS NULL AND \"PublisherKinds\" IS NULL) OR (\"EventType\" IS NOT NULL AND \"ComponentId\" IS NOT NULL AND \"ExportIdentity\" IS NOT NULL AND \"SchemaVersions\" IS NOT NULL AND length(\"EventType\") BETWEEN 1 AND 160 AND length(\"ComponentId\") BETWEEN 1 AND 200 AND length(\"ExportIdentity\") BETWEEN 1 AND 80 AND length(\"SchemaVersions\") BETWEEN 3 AND 400)");
        }
    }
}
