/*
 * Migration that creates the SQLite tables for execution environment profiles and their child
 * tables, plus the machine memberships table. Strings and timestamps are stored as TEXT, and
 * integers and booleans as INTEGER. Up creates the tables one after another. Of these tables, only
 * the profile and membership tables declare foreign keys: profiles reference service_instances by
 * (AccountId, Id), and memberships reference auth_principals and accounts, each with a cascading
 * delete.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Metadata;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20260801020216_InitialManagedExecutionEnvironments")]
public partial class InitialManagedExecutionEnvironments : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each account keeps one assignment row per workspace name, and the profile and generation
        // columns record the profile generation that row selects.
        migrationBuilder.CreateTable(
            name: "execution_environment_assignments",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", nullable: false),
                WorkspaceName = table.Column<string>(type: "TEXT", nullable: false),
                AssignedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                ProviderId = table.Column<string>(type: "TEXT", nullable: false),
                ProfileId = table.Column<string>(type: "TEXT", nullable: false),
                Generation = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // The two-column key means that a second assignment for the same workspace in the
                // same account conflicts instead of adding a row.
                table.PrimaryKey("PK_execution_environment_assignments", x => new { x.AccountId, x.WorkspaceName });
            });

        migrationBuilder.CreateTable(
            name: "execution_environment_env_values",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", nullable: false),
                ProviderId = table.Column<string>(type: "TEXT", nullable: false),
                ProfileId = table.Column<string>(type: "TEXT", nullable: false),
                Generation = table.Column<int>(type: "INTEGER", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                Value = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // A variable name can occur once per profile generation, and a second row with
                // that name in the same generation violates this key.
                table.PrimaryKey("PK_execution_environment_env_values", x => new { x.AccountId, x.ProviderId, x.ProfileId, x.Generation, x.Name });
            });

        migrationBuilder.CreateTable(
            name: "execution_environment_mounts",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", nullable: false),
                ProviderId = table.Column<string>(type: "TEXT", nullable: false),
                ProfileId = table.Column<string>(type: "TEXT", nullable: false),
                Generation = table.Column<int>(type: "INTEGER", nullable: false),
                Ordinal = table.Column<int>(type: "INTEGER", nullable: false),
                Source = table.Column<string>(type: "TEXT", nullable: false),
                Target = table.Column<string>(type: "TEXT", nullable: false),
                ReadOnly = table.Column<bool>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // Mount order within a generation comes from Ordinal, which must be distinct for
                // each mount of that generation.
                table.PrimaryKey("PK_execution_environment_mounts", x => new { x.AccountId, x.ProviderId, x.ProfileId, x.Generation, x.Ordinal });
            });

        migrationBuilder.CreateTable(
            name: "execution_environment_profiles",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", nullable: false),
                ProviderId = table.Column<string>(type: "TEXT", nullable: false),
                ProfileId = table.Column<string>(type: "TEXT", nullable: false),
                Generation = table.Column<int>(type: "INTEGER", nullable: false),
                RuntimeKind = table.Column<string>(type: "TEXT", nullable: false),
                Image = table.Column<string>(type: "TEXT", nullable: false),
                DevelopmentCommandPrefixJson = table.Column<string>(type: "TEXT", nullable: true),
                ProductionCommandPrefixJson = table.Column<string>(type: "TEXT", nullable: true),
                IsProductionBuildable = table.Column<bool>(type: "INTEGER", nullable: false),
                BuildCommandPrefixJson = table.Column<string>(type: "TEXT", nullable: false),
                RestoreCommandPrefixJson = table.Column<string>(type: "TEXT", nullable: false),
                VerificationCommandPrefixJson = table.Column<string>(type: "TEXT", nullable: false),
                NetworkPolicy = table.Column<string>(type: "TEXT", nullable: false),
                NetworkName = table.Column<string>(type: "TEXT", nullable: true),
                ContributionsAllowed = table.Column<bool>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // The four-column key lets several generations of one profile exist side by side.
                table.PrimaryKey("PK_execution_environment_profiles", x => new { x.AccountId, x.ProviderId, x.ProfileId, x.Generation });
                // ProviderId works as the instance id within the account, so a profile points at
                // the service instance row that has the same AccountId and Id. The referenced pair
                // has to be unique on service_instances, and deleting the instance deletes the
                // profile row.
                table.ForeignKey(
                    name: "FK_execution_environment_profiles_service_instances_AccountId_ProviderId",
                    columns: x => new { x.AccountId, x.ProviderId },
                    principalTable: "service_instances",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "execution_environment_published_script_snapshots",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", nullable: false),
                ProviderId = table.Column<string>(type: "TEXT", nullable: false),
                ProfileId = table.Column<string>(type: "TEXT", nullable: false),
                Generation = table.Column<int>(type: "INTEGER", nullable: false),
                ScriptId = table.Column<string>(type: "TEXT", nullable: false),
                Ordinal = table.Column<int>(type: "INTEGER", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                Kind = table.Column<string>(type: "TEXT", nullable: false),
                ArgvJson = table.Column<string>(type: "TEXT", nullable: false),
                Condition = table.Column<string>(type: "TEXT", nullable: false),
                TimeoutSeconds = table.Column<int>(type: "INTEGER", nullable: false),
                Source = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // The key uses Ordinal rather than ScriptId, so a ScriptId may repeat within a
                // generation as long as the ordinals differ.
                table.PrimaryKey("PK_execution_environment_published_script_snapshots", x => new { x.AccountId, x.ProviderId, x.ProfileId, x.Generation, x.Ordinal });
            });

        migrationBuilder.CreateTable(
            name: "execution_environment_secret_routes",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", nullable: false),
                ProviderId = table.Column<string>(type: "TEXT", nullable: false),
                ProfileId = table.Column<string>(type: "TEXT", nullable: false),
                Generation = table.Column<int>(type: "INTEGER", nullable: false),
                Ordinal = table.Column<int>(type: "INTEGER", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                Source = table.Column<string>(type: "TEXT", nullable: false),
                Key = table.Column<string>(type: "TEXT", nullable: false),
                Required = table.Column<bool>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // Secret routes are keyed like mounts, with one route per ordinal in each profile
                // generation.
                table.PrimaryKey("PK_execution_environment_secret_routes", x => new { x.AccountId, x.ProviderId, x.ProfileId, x.Generation, x.Ordinal });
            });

        // Priority and RevokedAt are the only nullable columns in this table, and every other
        // column must be supplied on insert.
        migrationBuilder.CreateTable(
            name: "machine_memberships",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", nullable: false),
                AccountId = table.Column<string>(type: "TEXT", nullable: false),
                PrincipalId = table.Column<string>(type: "TEXT", nullable: false),
                PrincipalKind = table.Column<string>(type: "TEXT", nullable: false),
                ProjectIdentity = table.Column<string>(type: "TEXT", nullable: false),
                ProjectRootHash = table.Column<string>(type: "TEXT", nullable: false),
                ProjectRoot = table.Column<string>(type: "TEXT", nullable: false),
                CapabilitiesJson = table.Column<string>(type: "TEXT", nullable: false),
                Priority = table.Column<int>(type: "INTEGER", nullable: true),
                Status = table.Column<string>(type: "TEXT", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                RevokedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                FencingToken = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_machine_memberships", x => x.Id);
                // This unique pair backs the reference from the membership project index, which
                // points at memberships by (AccountId, Id) rather than by Id alone.
                table.UniqueConstraint("AK_machine_memberships_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_machine_memberships_capabilities", "length(\"CapabilitiesJson\") > 0");
                // A 4-character AccountId, for example, fails this combined check, and the error
                // reports the whole constraint rather than the offending column.
                table.CheckConstraint("CK_machine_memberships_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");
                // Combined with the composite principal reference below, which includes
                // PrincipalKind, this means only a principal whose Kind is 'machine' can be
                // referenced.
                table.CheckConstraint("CK_machine_memberships_kind", "\"PrincipalKind\" = 'machine'");
                table.CheckConstraint("CK_machine_memberships_priority", "\"Priority\" IS NULL OR \"Priority\" >= 0");
                table.CheckConstraint("CK_machine_memberships_root", "length(\"ProjectRoot\") > 0");
                // The reference covers the principal's full three-column key, so deleting the
                // principal deletes its memberships.
                table.ForeignKey(
                    name: "FK_machine_membership_principal_kind",
                    columns: x => new { x.AccountId, x.PrincipalId, x.PrincipalKind },
                    principalTable: "auth_principals",
                    principalColumns: new[] { "AccountId", "Id", "Kind" },
                    onDelete: ReferentialAction.Cascade);
                // A second reference at account level means that deleting an account removes its
                // memberships directly as well as through its principals.
                table.ForeignKey(
                    name: "FK_machine_memberships_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });
    }
}
