/*
 * Creates the installed_applications table through an Entity Framework Core migration, with check
 * constraints that validate identifiers, allowed values, origin-dependent package fields and
 * timestamp order, plus two indexes keyed by host; Down removes the table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260912145232_AddInstalledApplications")]
    public partial class AddInstalledApplications : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "installed_applications",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    HostInstanceId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Origin = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    PackageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    PackageDigest = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ProductVersion = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    Lifecycle = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                    UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_installed_applications", x => x.Id);
                    // Each prefix check is paired with a length range, so Id needs at least one
                    // character after 'iap_' and HostInstanceId needs 16 to 76 characters after
                    // 'hst_'.
                    table.CheckConstraint("CK_installed_applications_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'iap_' AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_' AND length(\"ApplicationId\") BETWEEN 1 AND 200");
                    table.CheckConstraint("CK_installed_applications_lifecycle", "\"Lifecycle\" IN ('installed', 'disabled', 'quarantined')");
                    table.CheckConstraint("CK_installed_applications_origin", "\"Origin\" IN ('product', 'extension-package')");
                    // Product rows carry no package fields and may have a 1–80 character version;
                    // extension-package rows need a package id and a digest of exactly 71
                    // characters ('sha256:' is 7, plus 64 for a hex SHA-256), and no version.
                    table.CheckConstraint("CK_installed_applications_payload", "(\"Origin\" = 'product' AND \"PackageId\" IS NULL AND \"PackageDigest\" IS NULL AND (\"ProductVersion\" IS NULL OR length(\"ProductVersion\") BETWEEN 1 AND 80)) OR (\"Origin\" = 'extension-package' AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:' AND \"ProductVersion\" IS NULL)");
                    // Times are stored as integers; UpdatedAt may equal CreatedAt but never
                    // precede it.
                    table.CheckConstraint("CK_installed_applications_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                });

            // Allows one row per application per host, so a second insert of the same pair fails,
            // while the same ApplicationId under different hosts is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_installed_applications_Host_Application",
                table: "installed_applications",
                columns: new[] { "HostInstanceId", "ApplicationId" },
                unique: true);

            // Column order lets queries by host, or by host and lifecycle, use this index with
            // rows ordered by UpdatedAt.
            migrationBuilder.CreateIndex(
                name: "IX_installed_applications_Host_Lifecycle_UpdatedAt",
                table: "installed_applications",
                columns: new[] { "HostInstanceId", "Lifecycle", "UpdatedAt" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its rows, indexes and constraints.
            migrationBuilder.DropTable(
                name: "installed_applications");
        }
    }
}
