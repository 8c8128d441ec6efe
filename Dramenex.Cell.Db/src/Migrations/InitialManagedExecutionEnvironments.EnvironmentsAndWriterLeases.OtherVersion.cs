/*
 * Up creates two tables: one for per-account execution environments and one for per-project writer
 * leases. Each table is keyed by account plus its own identifier. The lease table's foreign keys
 * point at the environment table and at accounts and projects tables that must already exist, so
 * the order of the two CreateTable calls matters. Check constraints make the database itself
 * enforce identifier lengths, a single allowed environment kind, a positive fencing token and an
 * expiry later than the last update.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Creates the Cell-owned managed execution environment and writer lease tables.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20260801020216_InitialManagedExecutionEnvironments")]
public partial class InitialManagedExecutionEnvironments : Migration
{
    #region Migration members
    /// <summary>
    /// Applies the managed-environment schema.
    /// </summary>
    /// <param name="migrationBuilder">The migration builder.</param>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // This table is created first because the lease table's composite foreign key references
        // its key.
        migrationBuilder.CreateTable(
            name: "execution_environments",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                Id = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                Kind = table.Column<string>(type: "text", nullable: false),
                HostId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                NetworkId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                Current = table.Column<string>(type: "text", nullable: false),
                Intended = table.Column<string>(type: "text", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                // The composite key lets the same Id appear under different accounts. It also
                // gives leases an (AccountId, Id) pair to reference.
                table.PrimaryKey("PK_execution_environments", x => new { x.AccountId, x.Id });
                // The database rejects any Kind other than this one literal, so allowing another
                // kind needs a new migration.
                table.CheckConstraint("CK_execution_environments_kind", "\"Kind\" = 'TrustedHost'");
                // Character lengths are checked on top of maxLength. For example, a four-character
                // HostId such as 'h-01' fails the insert, while 'h-001' passes.
                table.CheckConstraint("CK_execution_environments_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Id\") BETWEEN 5 AND 200 AND length(\"HostId\") BETWEEN 5 AND 200 AND length(\"NetworkId\") BETWEEN 5 AND 200");
                // Restrict blocks deleting an account while it still owns environment rows.
                table.ForeignKey("FK_execution_environments_accounts_AccountId", x => x.AccountId, "accounts", "Id", onDelete: ReferentialAction.Restrict);
            });

        // This table depends on execution_environments, accounts and projects all existing when it
        // is created.
        migrationBuilder.CreateTable(
            name: "project_writer_leases",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                ProjectId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                ExecutionEnvironmentId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                LeaseHolderId = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                FencingToken = table.Column<long>(type: "bigint", nullable: false),
                AcquiredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                RenewedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                // At most one lease row can exist for each project within an account.
                table.PrimaryKey("PK_project_writer_leases", x => new { x.AccountId, x.ProjectId });
                // The comparison is strict. With UpdatedAt at 10:00, an ExpiresAt of 10:00 is
                // rejected and an ExpiresAt of 10:05 is accepted.
                table.CheckConstraint("CK_project_writer_leases_expiry", "\"ExpiresAt\" > \"UpdatedAt\"");
                // Tokens start at 1, so a token of 0 or below is rejected.
                table.CheckConstraint("CK_project_writer_leases_fence", "\"FencingToken\" >= 1");
                // ProjectId may be a single character, unlike the other checked identifiers, which
                // need at least five.
                table.CheckConstraint("CK_project_writer_leases_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
                // Deleting the account removes its lease rows.
                table.ForeignKey("FK_project_writer_leases_accounts_AccountId", x => x.AccountId, "accounts", "Id", onDelete: ReferentialAction.Cascade);
                // An environment cannot be deleted while any lease still references it.
                table.ForeignKey("FK_writer_lease_execution_environment", x => new { x.AccountId, x.ExecutionEnvironmentId }, "execution_environments", new[] { "AccountId", "Id" }, onDelete: ReferentialAction.Restrict);
                // Deleting a project removes its lease row along with it.
                table.ForeignKey("FK_writer_lease_project", x => new { x.AccountId, x.ProjectId }, "projects", new[] { "AccountId", "Id" }, onDelete: ReferentialAction.Cascade);
            });
    }
    #endregion
}
