/*
 * Moves the schema forward to support custom MCP server adoption and reverses that change in Down.
 * Up widens two existing check constraints to allow a 'custom' server source and three new audit
 * actions. It also creates the user_mcp_approval_tickets table, whose checks and indexes govern
 * ticket identity, digest format, lifetime and one-time consumption. Down drops the table and
 * restores the narrower checks.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <inheritdoc />
[DbContext(typeof(CellDbContext))]
[Migration("20260921191023_AddUserMcpCustomAdoption")]
public partial class AddUserMcpCustomAdoption : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // A check constraint cannot be altered in place, so the old source and audit-action checks
        // are dropped here and re-added under the same names later in Up.
        migrationBuilder.DropCheckConstraint(
            name: "CK_user_mcp_servers_source",
            table: "user_mcp_servers");

        migrationBuilder.DropCheckConstraint(
            name: "CK_user_mcp_server_audit_action",
            table: "user_mcp_server_audit");

        migrationBuilder.CreateTable(
            name: "user_mcp_approval_tickets",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                HostInstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProposalDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                ProofNonce = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                IssuedAt = table.Column<long>(type: "BIGINT", nullable: false),
                ExpiresAt = table.Column<long>(type: "BIGINT", nullable: false),
                ConsumedAt = table.Column<long>(type: "BIGINT", nullable: true),
                ConsumedServerId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_user_mcp_approval_tickets", x => x.Id);
                // Length 71 is the 7-character 'sha256:' prefix plus 64 characters, the hex length
                // of a SHA-256 digest; substr is 1-based, so positions 1 to 7 hold the prefix.
                table.CheckConstraint(
                    "CK_user_mcp_approval_tickets_digest",
                    "length(\"ProposalDigest\") = 71 AND substr(\"ProposalDigest\", 1, 7) = 'sha256:'");
                // Ids must start with 'mat_' and be at least 5 long, so at least one character
                // follows the prefix. ApplicationId has only an upper bound, so an empty string
                // passes.
                table.CheckConstraint(
                    "CK_user_mcp_approval_tickets_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'mat_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 1 AND 200 AND length(\"ApplicationId\") <= 200 AND length(\"HostInstanceId\") BETWEEN 1 AND 200 AND length(\"ProofNonce\") BETWEEN 16 AND 128");
                // ExpiresAt must exceed IssuedAt by at most 600000: issued 1000 allows expiry up
                // to 601000, and 601001 fails. Any consumption must fall inside that window, and
                // ConsumedAt and ConsumedServerId are either both null or both set.
                table.CheckConstraint(
                    "CK_user_mcp_approval_tickets_lifetime",
                    "\"IssuedAt\" >= 0 AND \"ExpiresAt\" > \"IssuedAt\" AND \"ExpiresAt\" - \"IssuedAt\" <= 600000 AND (\"ConsumedAt\" IS NULL OR (\"ConsumedAt\" >= \"IssuedAt\" AND \"ConsumedAt\" <= \"ExpiresAt\")) AND ((\"ConsumedAt\" IS NULL) = (\"ConsumedServerId\" IS NULL))");
                // Deleting an account deletes its tickets with it.
                table.ForeignKey(
                    name: "FK_user_mcp_approval_tickets_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // A 'custom' source is accepted only with the 'stdio' transport, while 'registry' and
        // 'synthetic-package' keep no transport restriction.
        migrationBuilder.AddCheckConstraint(
            name: "CK_user_mcp_servers_source",
            table: "user_mcp_servers",
            sql: "\"Source\" IN ('registry', 'synthetic-package', 'custom') AND (\"Source\" <> 'custom' OR \"Transport\" = 'stdio') AND (\"SourceDigest\" IS NULL OR length(\"SourceDigest\") BETWEEN 8 AND 200)");

        // The five earlier actions are kept, with 'custom-proposed', 'approval-issued' and
        // 'approval-refused' added; the digest and detail limits are unchanged.
        migrationBuilder.AddCheckConstraint(
            name: "CK_user_mcp_server_audit_action",
            table: "user_mcp_server_audit",
            sql: "\"Action\" IN ('adopted', 'updated', 'enabled', 'disabled', 'deleted', 'custom-proposed', 'approval-issued', 'approval-refused') AND (\"ProposalDigest\" IS NULL OR length(\"ProposalDigest\") = 71) AND (\"Detail\" IS NULL OR length(\"Detail\") <= 1000)");

        // Covers lookups of one account's tickets filtered or ordered by expiry.
        migrationBuilder.CreateIndex(
            name: "IX_user_mcp_approval_tickets_Account_ExpiresAt",
            table: "user_mcp_approval_tickets",
            columns: ["AccountId", "ExpiresAt"]);

        // Unique, so inserting a second ticket with an existing proof nonce is rejected.
        migrationBuilder.CreateIndex(
            name: "IX_user_mcp_approval_tickets_ProofNonce",
            table: "user_mcp_approval_tickets",
            column: "ProofNonce",
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The table is dropped first. Re-adding the narrower checks below fails if rows with a
        // 'custom' source or one of the new audit actions still exist.
        migrationBuilder.DropTable(
            name: "user_mcp_approval_tickets");

        migrationBuilder.DropCheckConstraint(
            name: "CK_user_mcp_servers_source",
            table: "user_mcp_servers");

        migrationBuilder.DropCheckConstraint(
            name: "CK_user_mcp_server_audit_action",
            table: "user_mcp_server_audit");

        migrationBuilder.AddCheckConstraint(
            name: "CK_user_mcp_servers_source",
            table: "user_mcp_servers",
            sql: "\"Source\" IN ('registry', 'synthetic-package') AND (\"SourceDigest\" IS NULL OR length(\"SourceDigest\") BETWEEN 8 AND 200)");

        migrationBuilder.AddCheckConstraint(
            name: "CK_user_mcp_server_audit_action",
            table: "user_mcp_server_audit",
            sql: "\"Action\" IN ('adopted', 'updated', 'enabled', 'disabled', 'deleted') AND (\"ProposalDigest\" IS NULL OR length(\"ProposalDigest\") = 71) AND (\"Detail\" IS NULL OR length(\"Detail\") <= 1000)");
    }
}
