using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Make synced model checkboxes durable.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261012120000_AddIntegrationAccountModels")]
public sealed class AddIntegrationAccountModels : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows start as NULL and the seed below can tell untouched rows
        // apart.
        migrationBuilder.AddColumn<string>(
            name: "ModelsJson",
            table: "integration_accounts",
            type: "TEXT",
            nullable: true);

        // Legacy local accounts had a single status field; the old UI inferred every
        // LiteRT model from that status. Preserve only those exact-account effects.
        migrationBuilder.Sql(
            "UPDATE \"integration_accounts\"\r\nSET \"ModelsJson\" = '[\"qwen3-0.6b\"]'\r\nWHERE \"ModelsJson\" IS NULL\r\n  AND LOWER(TRIM(\"Provider\")) IN ('local-litert', 'local-browser');");

        // Do not seed cloud inventory: Catalog and Models are load-time sync actions.
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Always throws, so this migration cannot be rolled back and stored model selections
        // survive.
        throw new NotSupportedException("integration_account_models_are_preserved");
    }
}
