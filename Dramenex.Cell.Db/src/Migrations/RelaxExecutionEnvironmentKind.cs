/*
 * Widens the allowed values of the Kind column on execution_environments, and Down brings back the
 * closed set. Up and Down each branch on the active provider. On SQLite the table is rebuilt
 * through RebuildSqlite, because its check constraints cannot be changed in place. Every other
 * provider drops and re-adds the named checks. Both paths use the same four SQL constants, so a
 * given direction produces the same check text and constraint names on any provider.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <summary>
    /// Opens <c>execution_environments.Kind</c> to any identifier of 1 to 80 characters. Host and
    /// sandbox environments still need a machine owner, browser environments still have none, and
    /// environments of any other kind may have an owning machine or none.
    ///
    /// <para>
    /// The closed kind check is dropped and replaced by a length check on the kind column. The owner
    /// check is replaced by one that also admits the open kinds. Reverting restores the closed checks.
    /// </para>
    /// </summary>
    [DbContext(typeof(CellDbContext))]
    [Migration("20260903101500_RelaxExecutionEnvironmentKind")]
    public class RelaxExecutionEnvironmentKind : Migration
    {
        /// <summary>
        /// Only bounds the length, so 'host' (4 characters) passes while an empty kind or one of 81
        /// characters is rejected.
        /// </summary>
        private const string KindFormat = "length(\"Kind\") BETWEEN 1 AND 80";

        /// <summary>
        /// Three OR'd branches, one per kind family. Kind 'gpu' with a NULL MachineId passes the
        /// first branch. 'host' with a NULL MachineId fails all three, because the first excludes
        /// host, the second needs a machine and the third needs browser. 'gpu' with a 250-character
        /// MachineId also fails.
        /// </summary>
        private const string OwnerOpen =
            "(\"Kind\" NOT IN ('host', 'sandbox', 'browser')"
            + " AND (\"MachineId\" IS NULL OR length(\"MachineId\") BETWEEN 1 AND 200))"
            + " OR (\"Kind\" IN ('host', 'sandbox') AND \"MachineId\" IS NOT NULL)"
            + " OR (\"Kind\" = 'browser' AND \"MachineId\" IS NULL)";

        /// <summary>
        /// Used only by Down, where the kind check goes back to the three built-in values.
        /// </summary>
        private const string KindClosed = "\"Kind\" IN ('host', 'sandbox', 'browser')";

        /// <summary>
        /// OwnerOpen without its first branch, so any kind other than the three fails this check
        /// too.
        /// </summary>
        private const string OwnerClosed =
            "(\"Kind\" IN ('host', 'sandbox') AND \"MachineId\" IS NOT NULL)"
            + " OR (\"Kind\" = 'browser' AND \"MachineId\" IS NULL)";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The SQLite path returns early; the Drop/Add calls below run for every other
            // provider.
            if (IsSqlite(migrationBuilder))
            {
                RebuildSqlite(migrationBuilder, KindFormat, OwnerOpen);
                return;
            }

            // Both old checks are dropped before anything is added, because the new owner check
            // reuses the name CK_execution_environments_owner.
            migrationBuilder.DropCheckConstraint("CK_execution_environments_kind", "execution_environments");
            migrationBuilder.DropCheckConstraint("CK_execution_environments_owner", "execution_environments");
            // The kind check comes back under a new name ending in _format, and Down drops it by
            // that name.
            migrationBuilder.AddCheckConstraint(
                "CK_execution_environments_kind_format", "execution_environments", KindFormat);
            migrationBuilder.AddCheckConstraint(
                "CK_execution_environments_owner", "execution_environments", OwnerOpen);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            if (IsSqlite(migrationBuilder))
            {
                // closedKind gives the rebuilt table the original kind constraint name. Every row
                // is copied into a table that carries the closed checks, so on SQLite the rebuild
                // only succeeds when no row holds a kind outside host, sandbox and browser or
                // breaks the closed owner rule.
                RebuildSqlite(migrationBuilder, KindClosed, OwnerClosed, closedKind: true);
                return;
            }

            // Mirror of Up: removes the _format check and the open owner check, then re-adds the
            // closed pair.
            migrationBuilder.DropCheckConstraint("CK_execution_environments_kind_format", "execution_environments");
            migrationBuilder.DropCheckConstraint("CK_execution_environments_owner", "execution_environments");
            migrationBuilder.AddCheckConstraint(
                "CK_execution_environments_kind", "execution_environments", KindClosed);
            migrationBuilder.AddCheckConstraint(
                "CK_execution_environments_owner", "execution_environments", OwnerClosed);
        }

        /// <summary>
        /// Exact ordinal match on the provider name; any other value, including a null
        /// ActiveProvider, selects the Drop/Add path.
        /// </summary>
        private static bool IsSqlite(MigrationBuilder migrationBuilder) =>
            string.Equals(migrationBuilder.ActiveProvider, "Microsoft.EntityFrameworkCore.Sqlite", System.StringComparison.Ordinal);

        /// <summary>
        /// SQLite cannot alter a check constraint in place, so the table is rebuilt: the replacement is
        /// created under a temporary name with the new constraints, the rows are copied across, the old
        /// table is dropped and the replacement takes its name, with its indexes recreated.
        /// </summary>
        private static void RebuildSqlite(
            MigrationBuilder migrationBuilder, string kindConstraint, string ownerConstraint, bool closedKind = false)
        {
            // Matches the name that the non-SQLite path uses for the same direction, so the kind
            // check is named alike whichever provider ran the migration.
            var kindConstraintName = closedKind
                ? "CK_execution_environments_kind"
                : "CK_execution_environments_kind_format";

            migrationBuilder.Sql(
                "PRAGMA foreign_keys=OFF;\r\n"
                + "CREATE TABLE \"execution_environments_kind_relax\" (\r\n"
                + "    \"Id\" TEXT NOT NULL,\r\n"
                + "    \"AccountId\" TEXT NOT NULL,\r\n"
                + "    \"MachineId\" TEXT NULL,\r\n"
                + "    \"Kind\" TEXT NOT NULL,\r\n"
                + "    \"Name\" TEXT NOT NULL,\r\n"
                + "    \"IsDefault\" INTEGER NOT NULL,\r\n"
                + "    \"Backend\" TEXT NOT NULL,\r\n"
                + "    \"Image\" TEXT NULL,\r\n"
                + "    \"LifecycleState\" TEXT NOT NULL,\r\n"
                + "    \"HealthStatus\" TEXT NOT NULL,\r\n"
                + "    \"HealthDetail\" TEXT NULL,\r\n"
                + "    \"PersistentStorageId\" TEXT NULL,\r\n"
                + "    \"PersistentRoot\" TEXT NULL,\r\n"
                + "    \"OperationTaskId\" TEXT NULL,\r\n"
                + "    \"ResourceLimitsJson\" TEXT NOT NULL,\r\n"
                + "    \"ResourceUsageJson\" TEXT NOT NULL,\r\n"
                + "    \"CapabilitiesJson\" TEXT NOT NULL,\r\n"
                + "    \"Color\" TEXT NOT NULL,\r\n"
                + "    \"CreatedAt\" BIGINT NOT NULL,\r\n"
                + "    \"UpdatedAt\" BIGINT NOT NULL,\r\n"
                + "    \"LastStartedAt\" BIGINT NULL,\r\n"
                + "    \"LastStoppedAt\" BIGINT NULL,\r\n"
                + "    CONSTRAINT \"PK_execution_environments\" PRIMARY KEY (\"Id\"),\r\n"
                + "    CONSTRAINT \"AK_execution_environments_AccountId_Id\" UNIQUE (\"AccountId\", \"Id\"),\r\n"
                + "    CONSTRAINT \"CK_execution_environments_backend\" "
                + "CHECK (length(\"Backend\") BETWEEN 1 AND 80),\r\n"
                + "    CONSTRAINT \"CK_execution_environments_color\" CHECK (length(\"Color\") BETWEEN 4 AND 32),\r\n"
                + "    CONSTRAINT \"CK_execution_environments_default\" CHECK (\"IsDefault\" IN (0, 1) AND "
                + "(\"IsDefault\" = 0 OR \"Kind\" = 'sandbox')),\r\n"
                + "    CONSTRAINT \"CK_execution_environments_health\" CHECK (\"HealthStatus\" IN "
                + "('healthy', 'degraded', 'unhealthy', 'unknown')),\r\n"
                + "    CONSTRAINT \"CK_execution_environments_identity\" CHECK (length(\"Id\") BETWEEN 5 AND 200 "
                + "AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Name\") BETWEEN 1 AND 200),\r\n"
                + $"    CONSTRAINT \"{kindConstraintName}\" CHECK ({kindConstraint}),\r\n"
                + "    CONSTRAINT \"CK_execution_environments_lifecycle\" CHECK (\"LifecycleState\" IN "
                + "('provisioning', 'stopped', 'starting', 'running', 'stopping', 'repairing', 'failed', "
                + "'destroying', 'destroyed')),\r\n"
                + $"    CONSTRAINT \"CK_execution_environments_owner\" CHECK ({ownerConstraint}),\r\n"
                + "    CONSTRAINT \"CK_execution_environments_timestamps\" CHECK (\"CreatedAt\" >= 0 AND "
                + "\"UpdatedAt\" >= \"CreatedAt\"),\r\n"
                + "    CONSTRAINT \"FK_execution_environment_machine\" FOREIGN KEY (\"AccountId\", \"MachineId\") "
                + "REFERENCES \"machine_memberships\" (\"AccountId\", \"Id\") ON DELETE RESTRICT,\r\n"
                + "    CONSTRAINT \"FK_execution_environments_accounts_AccountId\" FOREIGN KEY (\"AccountId\") "
                + "REFERENCES \"accounts\" (\"Id\") ON DELETE CASCADE\r\n"
                + ");\r\n"
                + "INSERT INTO \"execution_environments_kind_relax\"\r\n"
                + "SELECT \"Id\", \"AccountId\", \"MachineId\", \"Kind\", \"Name\", \"IsDefault\", \"Backend\", "
                + "\"Image\",\r\n"
                + "       \"LifecycleState\", \"HealthStatus\", \"HealthDetail\", \"PersistentStorageId\", "
                + "\"PersistentRoot\",\r\n"
                + "       \"OperationTaskId\", \"ResourceLimitsJson\", \"ResourceUsageJson\", "
                + "\"CapabilitiesJson\", \"Color\",\r\n"
                + "       \"CreatedAt\", \"UpdatedAt\", \"LastStartedAt\", \"LastStoppedAt\"\r\n"
                + "FROM \"execution_environments\";\r\n"
                + "DROP TABLE \"execution_environments\";\r\n"
                + "ALTER TABLE \"execution_environments_kind_relax\" RENAME TO \"execution_environments\";\r\n"
                + "CREATE INDEX \"IX_execution_environments_AccountId_LifecycleState_UpdatedAt\"\r\n"
                + "    ON \"execution_environments\" (\"AccountId\", \"LifecycleState\", \"UpdatedAt\");\r\n"
                + "CREATE UNIQUE INDEX \"IX_execution_environments_AccountId_MachineId_IsDefault\"\r\n"
                + "    ON \"execution_environments\" (\"AccountId\", \"MachineId\", \"IsDefault\")\r\n"
                + "    WHERE \"IsDefault\" = 1;\r\n"
                + "CREATE UNIQUE INDEX \"IX_execution_environments_AccountId_MachineId_Kind_Name\"\r\n"
                + "    ON \"execution_environments\" (\"AccountId\", \"MachineId\", \"Kind\", \"Name\");\r\n"
                + "PRAGMA foreign_keys=ON;",
                suppressTransaction: true);
        }
    }
}
