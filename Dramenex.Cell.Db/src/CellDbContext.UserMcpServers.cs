/*
 * Sets up the EF Core model for three account-owned tables: MCP server records, an audit log of
 * actions on them, and approval tickets with a bounded lifetime. ConfigureUserMcpServers is a
 * private static part of the partial CellDbContext and receives the ModelBuilder from the
 * context's model setup. Each table follows the same pattern: raw SQL check constraints enforce
 * ranges and allowed values in the database, EF property limits mirror those ranges, then come the
 * indexes and a cascading foreign key to the account. The constraint strings call SQL functions
 * such as length, substr and json_valid, so they depend on a database that provides them.
 */
using Microsoft.EntityFrameworkCore;
using Dramenex.Cell.Db.Entities;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext
{
    private static void ConfigureUserMcpServers(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellUserMcpServer>(entity =>
        {
            entity.ToTable("user_mcp_servers", table =>
            {
                // The Id must begin with the four-character 'mcs_' prefix and have at least one
                // more character, which is why its minimum length is 5.
                table.HasCheckConstraint(
                    "CK_user_mcp_servers_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'mcs_' " +
                    "AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Name\") BETWEEN 1 AND 100 " +
                    "AND length(\"SourceName\") BETWEEN 1 AND 300 AND length(\"SourceVersion\") BETWEEN 1 AND 200 " +
                    "AND length(\"ConsentedBy\") BETWEEN 1 AND 200");

                // A 'custom' source may only use the stdio transport. SourceDigest is optional,
                // but when present it must be 8 to 200 characters long.
                table.HasCheckConstraint(
                    "CK_user_mcp_servers_source",
                    "\"Source\" IN ('registry', 'synthetic-package', 'custom', 'git-provider') " +
                    "AND (\"Source\" <> 'custom' OR \"Transport\" = 'stdio') " +
                    "AND (\"SourceDigest\" IS NULL OR length(\"SourceDigest\") BETWEEN 8 AND 200)");

                // 71 is the 7 characters of 'sha256:' plus 64, the length of a hex-encoded SHA-256
                // digest. A ProposalJson length of at least 2 still admits the smallest JSON
                // documents, such as {}. All three JSON columns must parse.
                table.HasCheckConstraint(
                    "CK_user_mcp_servers_proposal",
                    "length(\"ProposalDigest\") = 71 AND substr(\"ProposalDigest\", 1, 7) = 'sha256:' " +
                    "AND length(\"ProposalJson\") BETWEEN 2 AND 65536 " +
                    "AND json_valid(\"ProposalJson\") AND json_valid(\"ArgsJson\") " +
                    "AND json_valid(\"ConfiguredEnvJson\")");

                // Transport decides which target column is required: stdio needs Command, while
                // http and sse need Url. Any other Transport value fails both branches and the row
                // is rejected.
                table.HasCheckConstraint(
                    "CK_user_mcp_servers_transport",
                    "(\"Transport\" = 'stdio' AND \"Command\" IS NOT NULL AND length(\"Command\") BETWEEN 1 AND 4000) " +
                    "OR (\"Transport\" IN ('http', 'sse') AND \"Url\" IS NOT NULL " +
                    "AND length(\"Url\") BETWEEN 1 AND 4000)");

                // DisabledAt may only be set while Enabled is 0, but a disabled row with a null
                // DisabledAt still passes. Revision starts at 1.
                table.HasCheckConstraint(
                    "CK_user_mcp_servers_flags",
                    "\"Enabled\" IN (0, 1) AND \"Revision\" >= 1 AND \"CreatedAt\" >= 0 " +
                    "AND \"UpdatedAt\" >= \"CreatedAt\" AND \"ConsentedAt\" >= 0 " +
                    "AND (\"DisabledAt\" IS NULL OR (\"Enabled\" = 0 AND \"DisabledAt\" >= \"CreatedAt\"))");
            });

            // The EF limits below mirror the SQL checks above, so a length change has to be made
            // in both places.
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Name).HasMaxLength(100).IsRequired();
            entity.Property(row => row.Source).HasMaxLength(40).IsRequired();
            entity.Property(row => row.SourceName).HasMaxLength(300).IsRequired();
            entity.Property(row => row.SourceVersion).HasMaxLength(200).IsRequired();
            entity.Property(row => row.SourceDigest).HasMaxLength(200);
            entity.Property(row => row.ProposalDigest).HasMaxLength(71).IsRequired();
            entity.Property(row => row.ProposalJson).HasMaxLength(65536).IsRequired();
            entity.Property(row => row.Transport).HasMaxLength(16).IsRequired();
            entity.Property(row => row.Command).HasMaxLength(4000);
            entity.Property(row => row.ArgsJson).HasMaxLength(65536).IsRequired();
            entity.Property(row => row.Url).HasMaxLength(4000);
            entity.Property(row => row.ConfiguredEnvJson).HasMaxLength(16384).IsRequired();
            // Enabled is stored as an INTEGER so the flags check can compare it with 0 and 1.
            entity.Property(row => row.Enabled).HasConversion<int>().HasColumnType("INTEGER");
            entity.Property(row => row.ConsentedBy).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ConsentedAt).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.DisabledAt).HasColumnType("BIGINT");

            // Names are unique per account only, so two accounts can each have a server with the
            // same Name.
            entity.HasIndex(row => new { row.AccountId, row.Name })
                .IsUnique()
                .HasDatabaseName("IX_user_mcp_servers_Account_Name");
            // WithMany() without an argument means the account has no collection navigation back
            // to these rows. Deleting an account deletes its servers.
            entity.HasOne(row => row.Account)
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_user_mcp_servers_account");
        });

        modelBuilder.Entity<CellUserMcpServerAudit>(entity =>
        {
            entity.ToTable("user_mcp_server_audit", table =>
            {
                // Audit ids use the 'mca_' prefix. ServerId and ServerName are plain columns with
                // no foreign key here, so audit rows are removed only through the account cascade,
                // not when a server row is deleted.
                table.HasCheckConstraint(
                    "CK_user_mcp_server_audit_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'mca_' " +
                    "AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ServerId\") BETWEEN 5 AND 200 " +
                    "AND length(\"ServerName\") BETWEEN 1 AND 100 " +
                    "AND length(\"ActorPrincipalId\") BETWEEN 1 AND 200 AND \"At\" >= 0");

                // Only the length of ProposalDigest is checked here, not the 'sha256:' prefix. The
                // longest allowed action, 'approval-refused', is exactly 16 characters, which
                // matches the HasMaxLength(16) on Action.
                table.HasCheckConstraint(
                    "CK_user_mcp_server_audit_action",
                    "\"Action\" IN ('adopted', 'updated', 'enabled', 'disabled', 'deleted', " +
                    "'custom-proposed', 'approval-issued', 'approval-refused') " +
                    "AND (\"ProposalDigest\" IS NULL OR length(\"ProposalDigest\") = 71) " +
                    "AND (\"Detail\" IS NULL OR length(\"Detail\") <= 1000)");
            });

            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ServerId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ServerName).HasMaxLength(100).IsRequired();
            entity.Property(row => row.Action).HasMaxLength(16).IsRequired();
            entity.Property(row => row.ActorPrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProposalDigest).HasMaxLength(71);
            entity.Property(row => row.Detail).HasMaxLength(1000);
            entity.Property(row => row.At).HasColumnType("BIGINT");

            // This index is non-unique, since one account can have many audit entries, even at the
            // same At value.
            entity.HasIndex(row => new { row.AccountId, row.At })
                .HasDatabaseName("IX_user_mcp_server_audit_Account_At");
            entity.HasOne(row => row.Account)
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_user_mcp_server_audit_account");
        });

        modelBuilder.Entity<CellUserMcpApprovalTicket>(entity =>
        {
            entity.ToTable("user_mcp_approval_tickets", table =>
            {
                // ApplicationId has only an upper bound, so an empty string passes even though the
                // column is required. ProofNonce must be 16 to 128 characters long.
                table.HasCheckConstraint(
                    "CK_user_mcp_approval_tickets_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'mat_' " +
                    "AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 1 AND 200 " +
                    "AND length(\"ApplicationId\") <= 200 AND length(\"HostInstanceId\") BETWEEN 1 AND 200 " +
                    "AND length(\"ProofNonce\") BETWEEN 16 AND 128");

                table.HasCheckConstraint(
                    "CK_user_mcp_approval_tickets_digest",
                    "length(\"ProposalDigest\") = 71 AND substr(\"ProposalDigest\", 1, 7) = 'sha256:'");

                // A ticket may live at most 600000 units, so IssuedAt 1000 with ExpiresAt 601000
                // passes, while 601001 fails. Consumption must fall inside that window, and
                // ConsumedAt and ConsumedServerId must be set or cleared together.
                table.HasCheckConstraint(
                    "CK_user_mcp_approval_tickets_lifetime",
                    "\"IssuedAt\" >= 0 AND \"ExpiresAt\" > \"IssuedAt\" AND \"ExpiresAt\" - \"IssuedAt\" <= 600000 " +
                    "AND (\"ConsumedAt\" IS NULL OR (\"ConsumedAt\" >= \"IssuedAt\" AND \"ConsumedAt\" <= \"ExpiresAt\")) " +
                    "AND ((\"ConsumedAt\" IS NULL) = (\"ConsumedServerId\" IS NULL))");
            });

            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.HostInstanceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProposalDigest).HasMaxLength(71).IsRequired();
            entity.Property(row => row.ProofNonce).HasMaxLength(128).IsRequired();
            entity.Property(row => row.IssuedAt).HasColumnType("BIGINT");
            entity.Property(row => row.ExpiresAt).HasColumnType("BIGINT");
            entity.Property(row => row.ConsumedAt).HasColumnType("BIGINT");
            entity.Property(row => row.ConsumedServerId).HasMaxLength(200);

            // The unique index rejects a second ticket that reuses an existing ProofNonce.
            entity.HasIndex(row => row.ProofNonce)
                .IsUnique()
                .HasDatabaseName("IX_user_mcp_approval_tickets_ProofNonce");
            entity.HasIndex(row => new { row.AccountId, row.ExpiresAt })
                .HasDatabaseName("IX_user_mcp_approval_tickets_Account_ExpiresAt");
            // As with the other two tables, deleting an account also deletes its tickets.
            entity.HasOne(row => row.Account)
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_user_mcp_approval_tickets_account");
        });
    }
}
