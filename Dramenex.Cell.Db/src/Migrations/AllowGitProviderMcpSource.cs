/*
 * Widens the check constraint on user_mcp_servers so Source may also be 'git-provider', keeping
 * the rules that custom sources use stdio and that SourceDigest, when set, is 8 to 200 characters
 * long. Up and Down each replace the constraint by dropping it and re-adding it under the same
 * name.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20261010140000_AllowGitProviderMcpSource")]
    public sealed partial class AllowGitProviderMcpSource : Migration
    {
        /// <summary>
        /// Down re-adds this list without 'git-provider', so any row already holding that value
        /// would violate it.
        /// </summary>
        private const string PreviousConstraint =
            "\"Source\" IN ('registry', 'synthetic-package', 'custom') " +
            "AND (\"Source\" <> 'custom' OR \"Transport\" = 'stdio') " +
            "AND (\"SourceDigest\" IS NULL OR length(\"SourceDigest\") BETWEEN 8 AND 200)";

        /// <summary>
        /// Only the allowed Source values differ: a 'custom' row with Transport 'http' is still
        /// rejected, as is a 7-character SourceDigest.
        /// </summary>
        private const string CurrentConstraint =
            "\"Source\" IN ('registry', 'synthetic-package', 'custom', 'git-provider') " +
            "AND (\"Source\" <> 'custom' OR \"Transport\" = 'stdio') " +
            "AND (\"SourceDigest\" IS NULL OR length(\"SourceDigest\") BETWEEN 8 AND 200)";

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraint is dropped first because the new one reuses its name.
            migrationBuilder.DropCheckConstraint(
                name: "CK_user_mcp_servers_source",
                table: "user_mcp_servers");

            migrationBuilder.AddCheckConstraint(
                name: "CK_user_mcp_servers_source",
                table: "user_mcp_servers",
                sql: CurrentConstraint);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropCheckConstraint(
                name: "CK_user_mcp_servers_source",
                table: "user_mcp_servers");

            migrationBuilder.AddCheckConstraint(
                name: "CK_user_mcp_servers_source",
                table: "user_mcp_servers",
                sql: PreviousConstraint);
        }
    }
}
