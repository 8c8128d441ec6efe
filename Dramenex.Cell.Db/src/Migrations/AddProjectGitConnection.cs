/*
 * An Entity Framework Core migration that adds three string columns to the projects table in Up
 * and removes them in Down, so the schema can be rolled forward or back.
 */
#pragma warning disable CA1861 // Avoid constant arrays as arguments

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// A project's repository connection: the selected git connection, repository URL and
/// default branch. All three columns are nullable.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261010130000_AddProjectGitConnection")]
public sealed partial class AddProjectGitConnection : Migration
{
    /// <summary>
    /// Each column is added with no default value, so rows that already exist get null in all
    /// three.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The length limits differ per column: 200 for the connection id, 1024 for the branch and
        // 4000 for the URL.
        migrationBuilder.AddColumn<string>(
            name: "GitConnectionId",
            table: "projects",
            type: "TEXT",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "RepositoryDefaultBranch",
            table: "projects",
            type: "TEXT",
            maxLength: 1024,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "RepositoryUrl",
            table: "projects",
            type: "TEXT",
            maxLength: 4000,
            nullable: true);
    }

    /// <summary>
    /// Drops the same three columns, so any values stored in them are lost on rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(name: "GitConnectionId", table: "projects");
        migrationBuilder.DropColumn(name: "RepositoryDefaultBranch", table: "projects");
        migrationBuilder.DropColumn(name: "RepositoryUrl", table: "projects");
    }
}
