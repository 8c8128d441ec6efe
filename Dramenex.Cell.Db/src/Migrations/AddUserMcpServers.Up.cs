using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up its Down implies: the two tables it drops, as the model holds them less what later migrations add.
/// </summary>
public partial class AddUserMcpServers
{
    /// <summary>
    /// Creates the audit table and the server table, then their indexes. Both tables cascade from
    /// accounts.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "user_mcp_server_audit",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Action = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                ActorPrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                At = table.Column<long>(type: "BIGINT", nullable: false),
                Detail = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                ProposalDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: true),
                ServerId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ServerName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_user_mcp_server_audit", x => x.Id);
                table.CheckConstraint("CK_user_mcp_server_audit_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'mca_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ServerId\") BETWEEN 5 AND 200 AND length(\"ServerName\") BETWEEN 1 AND 100 AND length(\"ActorPrincipalId\") BETWEEN 1 AND 200 AND \"At\" >= 0");
                // ServerId has no foreign key to user_mcp_servers, so the database keeps audit
                // rows when a server row is deleted. Only deleting the account removes them.
                table.ForeignKey(
                    name: "FK_user_mcp_server_audit_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "user_mcp_servers",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ArgsJson = table.Column<string>(type: "TEXT", maxLength: 65536, nullable: false),
                Command = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                ConfiguredEnvJson = table.Column<string>(type: "TEXT", maxLength: 16384, nullable: false),
                ConsentedAt = table.Column<long>(type: "BIGINT", nullable: false),
                ConsentedBy = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                DisabledAt = table.Column<long>(type: "BIGINT", nullable: true),
                Enabled = table.Column<int>(type: "INTEGER", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                ProposalDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                ProposalJson = table.Column<string>(type: "TEXT", maxLength: 65536, nullable: false),
                Revision = table.Column<int>(type: "INTEGER", nullable: false),
                Source = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                SourceDigest = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                SourceName = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                SourceVersion = table.Column<long>(type: "INTEGER", maxLength: 200, nullable: false),
                Transport = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                Url = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_user_mcp_servers", x => x.Id);
                // A row with DisabledAt set must have Enabled = 0 and DisabledAt no earlier than
                // CreatedAt, but a disabled row may leave DisabledAt null. Re-enabling a server
                // therefore requires clearing DisabledAt in the same update.
                table.CheckConstraint("CK_user_mcp_servers_flags", "\"Enabled\" IN (0, 1) AND \"Revision\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND \"ConsentedAt\" >= 0 AND (\"DisabledAt\" IS NULL OR (\"Enabled\" = 0 AND \"DisabledAt\" >= \"CreatedAt\"))");
                table.CheckConstraint("CK_user_mcp_servers_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'mcs_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Name\") BETWEEN 1 AND 100 AND length(\"SourceName\") BETWEEN 1 AND 300 AND length(\"SourceVersion\") BETWEEN 1 AND 200 AND length(\"ConsentedBy\") BETWEEN 1 AND 200");
                // ProposalDigest is 'sha256:' (7) plus 64 characters, 71 in all. ProposalJson,
                // ArgsJson and ConfiguredEnvJson must each be well-formed JSON, and ProposalJson
                // needs at least 2 characters, as in "{}".
                table.CheckConstraint("CK_user_mcp_servers_proposal", "length(\"ProposalDigest\") = 71 AND substr(\"ProposalDigest\", 1, 7) = 'sha256:' AND length(\"ProposalJson\") BETWEEN 2 AND 65536 AND json_valid(\"ProposalJson\") AND json_valid(\"ArgsJson\") AND json_valid(\"ConfiguredEnvJson\")");
                // 'stdio' needs a non-empty Command, and 'http' or 'sse' need a non-empty Url. Any
                // other Transport fails both branches, and the field the transport does not use is
                // left unchecked.
                table.CheckConstraint("CK_user_mcp_servers_transport", "(\"Transport\" = 'stdio' AND \"Command\" IS NOT NULL AND length(\"Command\") BETWEEN 1 AND 4000) OR (\"Transport\" IN ('http', 'sse') AND \"Url\" IS NOT NULL AND length(\"Url\") BETWEEN 1 AND 4000)");
                table.ForeignKey(
                    name: "FK_user_mcp_servers_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateIndex(
            name: "IX_user_mcp_server_audit_Account_At",
            table: "user_mcp_server_audit",
            columns: new[] { "AccountId", "At" });

        // Server names are unique per account.
        migrationBuilder.CreateIndex(
            name: "IX_user_mcp_servers_Account_Name",
            table: "user_mcp_servers",
            columns: new[] { "AccountId", "Name" },
            unique: true);
    }
}
