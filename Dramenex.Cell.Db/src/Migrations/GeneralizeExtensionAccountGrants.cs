/*
 * Moves the extension_account_grants table to a shape where a grant need not be tied to an event,
 * and adds audit and scope data to each grant; Down puts the earlier shape back. Up first removes
 * the unique index and the identity check, then lets the four event columns hold NULL and adds six
 * nullable columns. It then rebuilds uniqueness as two filtered indexes and adds four check
 * constraints. Down runs the steps in reverse, removing the new indexes and checks before the
 * columns they name, and restores the single unique index and the wider identity check last.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20260921085025_GeneralizeExtensionAccountGrants")]
    public partial class GeneralizeExtensionAccountGrants : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old unique index is removed here and rebuilt below as two filtered indexes, so
            // that grants with an EventType and grants without one each get their own uniqueness
            // rule.
            migrationBuilder.DropIndex(
                name: "IX_extension_account_grants_Account_Package_Capability",
                table: "extension_account_grants");

            // The old identity check also demanded non-empty event columns on every row. It is
            // recreated at the end of Up without them, and their rules move into
            // CK_extension_account_grants_event.
            migrationBuilder.DropCheckConstraint(
                name: "CK_extension_account_grants_identity",
                table: "extension_account_grants");

            // Each of the four event columns keeps its type and length and only becomes nullable,
            // so a grant row can now exist without any event data.
            migrationBuilder.AlterColumn<string>(
                name: "SchemaVersions",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 400,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldMaxLength: 400);

            migrationBuilder.AlterColumn<string>(
                name: "ExportIdentity",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 80,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldMaxLength: 80);

            migrationBuilder.AlterColumn<string>(
                name: "EventType",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 160,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldMaxLength: 160);

            migrationBuilder.AlterColumn<string>(
                name: "ComponentId",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 200,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldMaxLength: 200);

            // GrantedAt and RevokedAt are BIGINT timestamps that the audit check below compares
            // with zero and with CreatedAt. Every audit column is nullable, so existing rows stay
            // valid without any values filled in.
            migrationBuilder.AddColumn<long>(
                name: "GrantedAt",
                table: "extension_account_grants",
                type: "BIGINT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "GrantedBy",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RevocationReason",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "RevokedAt",
                table: "extension_account_grants",
                type: "BIGINT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RevokedBy",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // ScopeJson holds an optional JSON object of up to 4000 characters, and the scope
            // check at the end of Up enforces its shape.
            migrationBuilder.AddColumn<string>(
                name: "ScopeJson",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 4000,
                nullable: true);

            // Covers only rows whose EventType is set. Two grants for the same account, package,
            // digest, capability and contribution may coexist only if their EventType values
            // differ.
            migrationBuilder.CreateIndex(
                name: "IX_extension_account_grants_Account_Package_Capability",
                table: "extension_account_grants",
                columns: new[] { "AccountId", "PackageId", "PackageDigest", "Capability", "ContributionId", "EventType" },
                unique: true,
                filter: "\"EventType\" IS NOT NULL");

            // Covers rows without an EventType and leaves EventType out of the key, so at most one
            // such grant exists per account, package, digest, capability and contribution. The two
            // filters put every row into exactly one of the two indexes.
            migrationBuilder.CreateIndex(
                name: "IX_extension_account_grants_Account_Package_Capability_NoEvent",
                table: "extension_account_grants",
                columns: new[] { "AccountId", "PackageId", "PackageDigest", "Capability", "ContributionId" },
                unique: true,
                filter: "\"EventType\" IS NULL");

            // Revoking requires Enabled = 0 and a RevokedAt no earlier than CreatedAt, so
            // CreatedAt 100 with RevokedAt 90 is rejected while 100 with 100 passes. GrantedAt
            // must not be negative. GrantedBy, RevokedBy and RevocationReason may be NULL but
            // never the empty string, since their length must be 1 to 200.
            migrationBuilder.AddCheckConstraint(
                name: "CK_extension_account_grants_audit",
                table: "extension_account_grants",
                sql: "(\"RevokedAt\" IS NULL OR (\"Enabled\" = 0 AND \"RevokedAt\" >= \"CreatedAt\")) AND (\"GrantedAt\" IS NULL OR \"GrantedAt\" >= 0) AND (\"GrantedBy\" IS NULL OR length(\"GrantedBy\") BETWEEN 1 AND 200) AND (\"RevokedBy\" IS NULL OR length(\"RevokedBy\") BETWEEN 1 AND 200) AND (\"RevocationReason\" IS NULL OR length(\"RevocationReason\") BETWEEN 1 AND 200)");

            // All-or-nothing rule for event data: either all six event columns are NULL, or
            // EventType, ComponentId, ExportIdentity and SchemaVersions are all set within their
            // lengths. A row with EventType set but ComponentId NULL fails both branches. The
            // second branch does not limit PublisherPackageId or PublisherKinds, so they may be
            // set only on event grants.
            migrationBuilder.AddCheckConstraint(
                name: "CK_extension_account_grants_event",
                table: "extension_account_grants",
                sql: "(\"EventType\" IS NULL AND \"ComponentId\" IS NULL AND \"ExportIdentity\" IS NULL AND \"SchemaVersions\" IS NULL AND \"PublisherPackageId\" IS NULL AND \"PublisherKinds\" IS NULL) OR (\"EventType\" IS NOT NULL AND \"ComponentId\" IS NOT NULL AND \"ExportIdentity\" IS NOT NULL AND \"SchemaVersions\" IS NOT NULL AND length(\"EventType\") BETWEEN 1 AND 160 AND length(\"ComponentId\") BETWEEN 1 AND 200 AND length(\"ExportIdentity\") BETWEEN 1 AND 80 AND length(\"SchemaVersions\") BETWEEN 3 AND 400)");

            // Same rule as the dropped identity check, minus the event columns. An Id must start
            // with 'ceg_' and be at least 5 characters long, so 'ceg_a' passes but 'ceg_' alone
            // fails. PackageDigest needs at least 8 characters.
            migrationBuilder.AddCheckConstraint(
                name: "CK_extension_account_grants_identity",
                table: "extension_account_grants",
                sql: "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'ceg_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") BETWEEN 8 AND 200 AND length(\"Capability\") BETWEEN 1 AND 80 AND length(\"ContributionId\") BETWEEN 1 AND 200");

            // A non-NULL ScopeJson must parse as JSON, and its first character after any leading
            // spaces must be '{'. So '{}' passes, but '[]' is rejected even though it is valid
            // JSON of length 2.
            migrationBuilder.AddCheckConstraint(
                name: "CK_extension_account_grants_scope",
                table: "extension_account_grants",
                sql: "\"ScopeJson\" IS NULL OR (length(\"ScopeJson\") BETWEEN 2 AND 4000 AND json_valid(\"ScopeJson\") AND substr(ltrim(\"ScopeJson\"), 1, 1) = '{')");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both indexes and all four checks are removed before any column changes, since they
            // name the columns that are dropped or altered below.
            migrationBuilder.DropIndex(
                name: "IX_extension_account_grants_Account_Package_Capability",
                table: "extension_account_grants");

            migrationBuilder.DropIndex(
                name: "IX_extension_account_grants_Account_Package_Capability_NoEvent",
                table: "extension_account_grants");

            migrationBuilder.DropCheckConstraint(
                name: "CK_extension_account_grants_audit",
                table: "extension_account_grants");

            migrationBuilder.DropCheckConstraint(
                name: "CK_extension_account_grants_event",
                table: "extension_account_grants");

            migrationBuilder.DropCheckConstraint(
                name: "CK_extension_account_grants_identity",
                table: "extension_account_grants");

            migrationBuilder.DropCheckConstraint(
                name: "CK_extension_account_grants_scope",
                table: "extension_account_grants");

            // Dropping the six audit and scope columns discards any grant, revocation and scope
            // data stored in them.
            migrationBuilder.DropColumn(
                name: "GrantedAt",
                table: "extension_account_grants");

            migrationBuilder.DropColumn(
                name: "GrantedBy",
                table: "extension_account_grants");

            migrationBuilder.DropColumn(
                name: "RevocationReason",
                table: "extension_account_grants");

            migrationBuilder.DropColumn(
                name: "RevokedAt",
                table: "extension_account_grants");

            migrationBuilder.DropColumn(
                name: "RevokedBy",
                table: "extension_account_grants");

            migrationBuilder.DropColumn(
                name: "ScopeJson",
                table: "extension_account_grants");

            // The four event columns become NOT NULL again, each with an empty-string default.
            migrationBuilder.AlterColumn<string>(
                name: "SchemaVersions",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 400,
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldMaxLength: 400,
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "ExportIdentity",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 80,
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldMaxLength: 80,
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "EventType",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 160,
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldMaxLength: 160,
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "ComponentId",
                table: "extension_account_grants",
                type: "TEXT",
                maxLength: 200,
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldMaxLength: 200,
                oldNullable: true);

            // Restores the single unfiltered unique index over all six key columns, EventType
            // included.
            migrationBuilder.CreateIndex(
                name: "IX_extension_account_grants_Account_Package_Capability",
                table: "extension_account_grants",
                columns: new[] { "AccountId", "PackageId", "PackageDigest", "Capability", "ContributionId", "EventType" },
                unique: true);

            // Restores the identity check in its earlier, wider form, which again requires
            // non-empty ComponentId, ExportIdentity, EventType and SchemaVersions on every row.
            migrationBuilder.AddCheckConstraint(
                name: "CK_extension_account_grants_identity",
                table: "extension_account_grants",
                sql: "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'ceg_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") BETWEEN 8 AND 200 AND length(\"Capability\") BETWEEN 1 AND 80 AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"ComponentId\") BETWEEN 1 AND 200 AND length(\"ExportIdentity\") BETWEEN 1 AND 80 AND length(\"EventType\") BETWEEN 1 AND 160 AND length(\"SchemaVersions\") BETWEEN 3 AND 400");
        }
    }
}
