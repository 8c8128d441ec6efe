/*
 * Creates the memory_write_receipts table, one row per provider event, with check constraints that
 * bound identity lengths, allowed Status and SourceKind values, and timestamp order, plus three
 * indexes; Down removes the table again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20260928140000_AddMemoryWriteReceipts")]
public partial class AddMemoryWriteReceipts : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "memory_write_receipts",
            // The columns MigrateMemoryWriteReceiptsToOperationIdentity copies from and restores.
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Provider = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                ProviderEventId = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                SourceKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                SourceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                                ReconcileAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                LastCheckedAt = table.Column<long>(type: "BIGINT", nullable: true),
                Error = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                LastCheckError = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_memory_write_receipts", x => x.Id);
                // The Id must start with 'mwr_' and be at least five characters long, so 'mwr_a'
                // passes while 'mwr_' alone fails. The Provider and ProviderEventId lower bounds
                // of 1 reject empty strings, and their upper bounds repeat the column max lengths.
                table.CheckConstraint(
                    "CK_memory_write_receipts_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'mwr_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Provider\") BETWEEN 1 AND 80 AND length(\"ProviderEventId\") BETWEEN 1 AND 500");
                // Only these three status strings are stored, so any new status needs a migration
                // that replaces this constraint.
                table.CheckConstraint(
                    "CK_memory_write_receipts_status",
                    "\"Status\" IN ('pending', 'indexed', 'failed')");
                table.CheckConstraint(
                    "CK_memory_write_receipts_source",
                    "\"SourceKind\" IN ('code_note', 'fact')");
                // UpdatedAt may never precede CreatedAt: CreatedAt 100 with UpdatedAt 99 is
                // rejected, while equal values pass. LastCheckedAt is not constrained here.
                table.CheckConstraint(
                    "CK_memory_write_receipts_payload",
                    "\"ReconcileAttempts\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
            });

        // The same ProviderEventId may occur under two different Providers, but inserting the same
        // pair twice fails.
        migrationBuilder.CreateIndex(
            name: "UX_memory_write_receipts_provider_event",
            table: "memory_write_receipts",
            columns: ["Provider", "ProviderEventId"],
            unique: true);

        // With Status as the leading column, queries that filter on one status and range or sort
        // on UpdatedAt can use this index.
        migrationBuilder.CreateIndex(
            name: "IX_memory_write_receipts_status_updated",
            table: "memory_write_receipts",
            columns: ["Status", "UpdatedAt"]);

        // Serves per-account lookups, optionally narrowed by status.
        migrationBuilder.CreateIndex(
            name: "IX_memory_write_receipts_account_status",
            table: "memory_write_receipts",
            columns: ["AccountId", "Status"]);
    }

    /// <summary>
    /// Dropping the table also discards its indexes and every stored receipt.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "memory_write_receipts");
    }
}
