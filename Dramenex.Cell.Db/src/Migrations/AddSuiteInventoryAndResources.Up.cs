using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up its Down implies: the six tables it drops, as the model holds them less what later migrations add.
/// </summary>
public partial class AddSuiteInventoryAndResources
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "product_install_operations",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                FromGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                HostInstanceId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                Operation = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                ReceiptId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                State = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                ToGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_product_install_operations", x => x.Id);
                // Generations may be 0 here. Receipts, leases and grants require 1 or more.
                table.CheckConstraint("CK_product_install_operations_generation", "\"FromGeneration\" >= 0 AND \"ToGeneration\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // Ids start with "pio_". HostInstanceId must start with "hst_" and be 20 to 80
                // characters long, so at least 16 characters follow the prefix.
                table.CheckConstraint("CK_product_install_operations_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'pio_' AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_'");
                // Operation is limited to these four values, and a new operation kind needs this
                // constraint changed.
                table.CheckConstraint("CK_product_install_operations_op", "\"Operation\" IN ('install', 'upgrade', 'rollback', 'remove')");
                // State is limited to these three values.
                table.CheckConstraint("CK_product_install_operations_state", "\"State\" IN ('started', 'committed', 'aborted')");
            });

        migrationBuilder.CreateTable(
            name: "product_install_receipts",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ArtifactDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                HostInstanceId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                InstallationGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                Lifecycle = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                Origin = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                PackageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                PlatformProtocol = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                ProductVersion = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                ShellProtocol = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                TrustedSigner = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_product_install_receipts", x => x.Id);
                // 71 is the 7-character "sha256:" prefix plus 64 hex characters, which matches the
                // column's maxLength of 71.
                table.CheckConstraint("CK_product_install_receipts_digest", "length(\"ArtifactDigest\") = 71 AND substr(\"ArtifactDigest\", 1, 7) = 'sha256:'");
                // Receipt generations start at 1.
                table.CheckConstraint("CK_product_install_receipts_generation", "\"InstallationGeneration\" >= 1 AND \"CreatedAt\" >= 0");
                // Ids start with "pir_", and the host id follows the same "hst_" rule of 20 to 80
                // characters as install operations.
                table.CheckConstraint("CK_product_install_receipts_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'pir_' AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_' AND length(\"ApplicationId\") BETWEEN 1 AND 200");
                // Lifecycle is limited to these three values.
                table.CheckConstraint("CK_product_install_receipts_lifecycle", "\"Lifecycle\" IN ('installed', 'disabled', 'quarantined')");
                // Origin is limited to these two values.
                table.CheckConstraint("CK_product_install_receipts_origin", "\"Origin\" IN ('product', 'extension-package')");
                table.CheckConstraint("CK_product_install_receipts_signer", "length(\"TrustedSigner\") BETWEEN 1 AND 80");
            });

        migrationBuilder.CreateTable(
            name: "suite_host_leases",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                Generation = table.Column<long>(type: "INTEGER", nullable: false),
                HostInstanceId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                ProcessGraphId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_suite_host_leases", x => x.Id);
                // Lease generations start at 1, and UpdatedAt may never precede CreatedAt.
                table.CheckConstraint("CK_suite_host_leases_generation", "\"Generation\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // Lease ids start with "shl_" and process graph ids with "spg_". The host id
                // follows the same "hst_" rule of 20 to 80 characters.
                table.CheckConstraint("CK_suite_host_leases_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'shl_' AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_' AND length(\"ProcessGraphId\") BETWEEN 5 AND 200 AND substr(\"ProcessGraphId\", 1, 4) = 'spg_'");
            });

        migrationBuilder.CreateTable(
            name: "suite_resource_audit",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Action = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                PrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ResourceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_suite_resource_audit", x => x.Id);
                // Audit ids start with "sra_", and Action must not be empty.
                table.CheckConstraint("CK_suite_resource_audit_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'sra_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Action\") BETWEEN 1 AND 40");
                table.CheckConstraint("CK_suite_resource_audit_timestamps", "\"CreatedAt\" >= 0");
                // Deleting an account deletes its audit rows along with it.
                table.ForeignKey(
                    name: "FK_suite_resource_audit_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "suite_resource_grants",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                Enabled = table.Column<int>(type: "INTEGER", nullable: false),
                ExpiresAt = table.Column<long>(type: "BIGINT", nullable: true),
                Generation = table.Column<long>(type: "INTEGER", nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                PrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ResourceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_suite_resource_grants", x => x.Id);
                // Enabled is stored only as 0 or 1, and generations start at 1. ExpiresAt, when
                // set, may not precede CreatedAt. A null ExpiresAt passes.
                table.CheckConstraint("CK_suite_resource_grants_flags", "\"Enabled\" IN (0, 1) AND \"Generation\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"ExpiresAt\" IS NULL OR \"ExpiresAt\" >= \"CreatedAt\")");
                // Grant ids start with "srg_", and every identifying column must be non-empty.
                table.CheckConstraint("CK_suite_resource_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'srg_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"PrincipalId\") BETWEEN 1 AND 200 AND length(\"Kind\") BETWEEN 1 AND 40 AND length(\"ResourceId\") BETWEEN 1 AND 200");
                // Deleting an account deletes its grants.
                table.ForeignKey(
                    name: "FK_suite_resource_grants_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "suite_resource_references",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                RemovedAt = table.Column<long>(type: "BIGINT", nullable: true),
                ResourceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SubjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_suite_resource_references", x => x.Id);
                // Reference ids start with "srr_".
                table.CheckConstraint("CK_suite_resource_references_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'srr_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Kind\") BETWEEN 1 AND 40 AND length(\"ResourceId\") BETWEEN 1 AND 200");
                // RemovedAt, when set, may not precede CreatedAt. A null RemovedAt passes.
                table.CheckConstraint("CK_suite_resource_references_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"RemovedAt\" IS NULL OR \"RemovedAt\" >= \"CreatedAt\")");
                // Deleting an account deletes its references.
                table.ForeignKey(
                    name: "FK_suite_resource_references_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // This index is not unique, so several operations may share a host, application and state.
        migrationBuilder.CreateIndex(
            name: "IX_product_install_operations_Host_App_State",
            table: "product_install_operations",
            columns: new[] { "HostInstanceId", "ApplicationId", "State" });

        // Allows one receipt per host, application and installation generation.
        migrationBuilder.CreateIndex(
            name: "IX_product_install_receipts_Host_App_Generation",
            table: "product_install_receipts",
            columns: new[] { "HostInstanceId", "ApplicationId", "InstallationGeneration" },
            unique: true);

        // Allows one lease row per host instance.
        migrationBuilder.CreateIndex(
            name: "IX_suite_host_leases_Host",
            table: "suite_host_leases",
            column: "HostInstanceId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_suite_resource_audit_Account_CreatedAt",
            table: "suite_resource_audit",
            columns: new[] { "AccountId", "CreatedAt" });

        // PrincipalId is not part of this unique key. That allows one grant per account,
        // application, kind and resource, whichever principal it names.
        migrationBuilder.CreateIndex(
            name: "IX_suite_resource_grants_Account_App_Kind_Id",
            table: "suite_resource_grants",
            columns: new[] { "AccountId", "ApplicationId", "Kind", "ResourceId" },
            unique: true);

        // SubjectId is not part of this unique key. That allows one reference row per account,
        // kind and resource id, and a second row for the same resource fails on insert.
        migrationBuilder.CreateIndex(
            name: "IX_suite_resource_references_Account_Kind_Id",
            table: "suite_resource_references",
            columns: new[] { "AccountId", "Kind", "ResourceId" },
            unique: true);
    }
}
