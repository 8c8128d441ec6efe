/*
 * Creates two account-owned tables, one holding per-package capability entitlements and one
 * holding provider-to-application grants, and reverses this by dropping both. Each table gets
 * prefix and length checks on its text keys, timestamp ordering checks, and a cascading link to
 * accounts so an account's rows go when the account is deleted. Uniqueness for entitlements needs
 * four indexes, because two key columns are nullable and one plain unique index cannot cover every
 * null pattern.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260912163000_AddAppEntitlementsAndProviderGrants")]
    public class AddAppEntitlementsAndProviderGrants : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A row ties an account, application, package and capability together, optionally
            // pinned to a package digest and a contribution, with an enabled flag and an optional
            // expiry.
            migrationBuilder.CreateTable(
                name: "app_entitlements",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageDigest = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Capability = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    ContributionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Enabled = table.Column<int>(type: "INTEGER", nullable: false),
                    ExpiresAt = table.Column<long>(type: "BIGINT", nullable: true),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                    UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_app_entitlements", x => x.Id);
                    // The Id must be the 'aet_' prefix plus at least one more character, so
                    // "aet_x" passes while "aet_" alone fails. AccountId must be at least 5
                    // characters long.
                    table.CheckConstraint(
                        "CK_app_entitlements_identity",
                        "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'aet_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"Capability\") BETWEEN 1 AND 80");
                    // Enabled is stored as an integer limited to 0 or 1. A row can neither be
                    // updated nor expire before its CreatedAt. A digest is 71 characters: the
                    // 7-character 'sha256:' prefix plus 64 hex characters of a SHA-256 hash.
                    table.CheckConstraint(
                        "CK_app_entitlements_flags",
                        "\"Enabled\" IN (0, 1) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"ExpiresAt\" IS NULL OR \"ExpiresAt\" >= \"CreatedAt\") AND (\"PackageDigest\" IS NULL OR (length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:'))");
                    // Deleting an account also deletes its entitlement rows.
                    table.ForeignKey(
                        name: "FK_app_entitlements_account",
                        column: x => x.AccountId,
                        principalTable: "accounts",
                        principalColumn: "Id",
                        onUpdate: ReferentialAction.NoAction,
                        onDelete: ReferentialAction.Cascade);
                });

            // The unique index created last keeps one row per account, provider account and
            // application.
            migrationBuilder.CreateTable(
                name: "provider_application_grants",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ProviderAccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_provider_application_grants", x => x.Id);
                    // Uses the same Id pattern as entitlements but with the 'pag_' prefix.
                    // ProviderAccountId is only length-checked, because AccountId is the only
                    // column linked to accounts.
                    table.CheckConstraint(
                        "CK_provider_application_grants_identity",
                        "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'pag_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProviderAccountId\") BETWEEN 1 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200");
                    // A grant has no update or expiry timestamp, so CreatedAt is the only value
                    // checked.
                    table.CheckConstraint(
                        "CK_provider_application_grants_timestamps",
                        "\"CreatedAt\" >= 0");
                    table.ForeignKey(
                        name: "FK_provider_application_grants_account",
                        column: x => x.AccountId,
                        principalTable: "accounts",
                        principalColumn: "Id",
                        onUpdate: ReferentialAction.NoAction,
                        onDelete: ReferentialAction.Cascade);
                });

            // Both SQLite and PostgreSQL treat NULLs as distinct in unique indexes. Rows whose
            // PackageDigest or ContributionId is NULL therefore never collide here, and the
            // filtered indexes below keep those rows unique.
            migrationBuilder.CreateIndex(
                name: "IX_app_entitlements_Account_App_Package_Capability",
                table: "app_entitlements",
                columns: new[] { "AccountId", "ApplicationId", "PackageId", "PackageDigest", "Capability", "ContributionId" },
                unique: true);

            // Covers rows with no digest but with a contribution. For example, two rows that match
            // on account, application, package, capability and contribution, both with a NULL
            // digest, pass the full index but collide here.
            migrationBuilder.CreateIndex(
                name: "IX_app_entitlements_Account_App_Package_Capability_NoDigest",
                table: "app_entitlements",
                columns: new[] { "AccountId", "ApplicationId", "PackageId", "Capability", "ContributionId" },
                unique: true,
                filter: "\"PackageDigest\" IS NULL AND \"ContributionId\" IS NOT NULL");

            // Covers rows that have a digest but no contribution. It works like the index above,
            // with the roles of the two columns swapped.
            migrationBuilder.CreateIndex(
                name: "IX_app_entitlements_Account_App_Package_Capability_NoContribution",
                table: "app_entitlements",
                columns: new[] { "AccountId", "ApplicationId", "PackageId", "PackageDigest", "Capability" },
                unique: true,
                filter: "\"PackageDigest\" IS NOT NULL AND \"ContributionId\" IS NULL");

            // Covers rows with neither a digest nor a contribution, so at most one such row can
            // exist per account, application, package and capability.
            migrationBuilder.CreateIndex(
                name: "IX_app_entitlements_Account_App_Package_Capability_NoDigestNoContribution",
                table: "app_entitlements",
                columns: new[] { "AccountId", "ApplicationId", "PackageId", "Capability" },
                unique: true,
                filter: "\"PackageDigest\" IS NULL AND \"ContributionId\" IS NULL");

            // All three columns are non-nullable, so a single plain unique index enforces the rule
            // without filtered companions.
            migrationBuilder.CreateIndex(
                name: "IX_provider_application_grants_Account_Provider_App",
                table: "provider_application_grants",
                columns: new[] { "AccountId", "ProviderAccountId", "ApplicationId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Neither table references the other, so the drop order does not matter. Dropping a
            // table also removes its indexes, checks and foreign keys.
            migrationBuilder.DropTable(
                name: "app_entitlements");

            migrationBuilder.DropTable(
                name: "provider_application_grants");
        }
    }
}
