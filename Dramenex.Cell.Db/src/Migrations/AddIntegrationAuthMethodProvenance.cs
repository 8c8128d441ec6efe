/*
 * Adds two columns to integration_accounts and a check constraint on the first; Down removes them
 * in reverse order. The attributes tie the migration to CellDbContext and give the id EF Core uses
 * to order and record it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Records which auth method a linked integration account is using and
/// whether the provider reported requested scopes for that grant.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261010110000_AddIntegrationAuthMethodProvenance")]
public sealed partial class AddIntegrationAuthMethodProvenance : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows keep null.
        migrationBuilder.AddColumn<string>(
            name: "AuthMethodId",
            table: "integration_accounts",
            type: "TEXT",
            maxLength: 64,
            nullable: true);

        // Non-nullable, so existing rows are filled with false by the default.
        migrationBuilder.AddColumn<bool>(
            name: "ScopesProviderObserved",
            table: "integration_accounts",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        // Null passes, but an empty string (length 0) or a 65-character value is rejected.
        migrationBuilder.AddCheckConstraint(
            name: "CK_integration_accounts_auth_method",
            table: "integration_accounts",
            sql: "\"AuthMethodId\" IS NULL OR length(\"AuthMethodId\") BETWEEN 1 AND 64");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropped before AuthMethodId because the constraint references that column.
        migrationBuilder.DropCheckConstraint(
            name: "CK_integration_accounts_auth_method",
            table: "integration_accounts");
        migrationBuilder.DropColumn(name: "ScopesProviderObserved", table: "integration_accounts");
        migrationBuilder.DropColumn(name: "AuthMethodId", table: "integration_accounts");
    }
}
