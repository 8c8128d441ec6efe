/*
 * Widens the allowed length of RuntimeJson on the published-version and draft-execution-source
 * tables from 4000 to 16384 characters, and narrows it back on rollback. Up and Down take the same
 * path with a different limit and different check text. Each first refuses to go on if any
 * existing non-null RuntimeJson lies outside 2 to the target limit, so rows are refused rather
 * than truncated, and then swaps the check constraints. PostgreSQL drops and re-adds the two
 * constraints inside the migration transaction. SQLite cannot alter a CHECK, so both tables are
 * rebuilt in one batch run outside EF's transaction with foreign keys switched off.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20261007050000_ExpandWorkflowVNextRuntimeMetadata")]
    public partial class ExpandWorkflowVNextRuntimeMetadata : Migration
    {
        private const string PublishedTable = "workflow_vnext_published_versions";
        private const string DraftSourceTable = "workflow_vnext_draft_execution_sources";
        private const string PublishedImmutableConstraint = "CK_workflow_vnext_published_versions_immutable";
        private const string DraftSourceSchemaConstraint = "CK_workflow_vnext_draft_execution_sources_schema_json";
        /// <summary>
        /// These limits feed only the data guards; the constraint strings below spell out 4000 and
        /// 16384 as literals, so a change here must be made there too.
        /// </summary>
        private const int PreviousRuntimeJsonLimit = 4000;
        private const int CurrentRuntimeJsonLimit = 16384;

        /// <summary>
        /// Used only by the SQLite rebuild, which must recreate every constraint of the table and
        /// not just the changed one. A 6-character minimum with a 5-character prefix means an Id
        /// such as "wver_a" is the shortest accepted.
        /// </summary>
        private const string PublishedIdentityCheck =
            "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wver_'" +
            " AND length(\"AccountId\") BETWEEN 5 AND 200" +
            " AND length(\"DefinitionId\") BETWEEN 6 AND 200 AND substr(\"DefinitionId\", 1, 5) = 'wdef_'";

        /// <summary>
        /// Has no RuntimeJson clause, so after Down the published immutable constraint puts no
        /// bound on RuntimeJson; only the Down guard checks existing rows against 4000.
        /// </summary>
        private const string PublishedImmutablePreviousCheck =
            "\"Immutable\" = 1 AND \"VersionNumber\" >= 1" +
            " AND length(\"ContentHash\") = 64" +
            " AND length(\"GraphJson\") BETWEEN 2 AND 262144";

        /// <summary>
        /// NULL stays allowed; otherwise the lower bound of 2 admits the shortest JSON text such as
        /// "{}".
        /// </summary>
        private const string PublishedImmutableCurrentCheck = PublishedImmutablePreviousCheck +
            " AND (\"RuntimeJson\" IS NULL OR length(\"RuntimeJson\") BETWEEN 2 AND 16384)";

        /// <summary>
        /// Like the published identity check, this is reapplied unchanged by the SQLite rebuild;
        /// PostgreSQL never touches it.
        /// </summary>
        private const string DraftSourceIdentityCheck =
            "length(\"Id\") BETWEEN 8 AND 64 AND substr(\"Id\", 1, 7) = 'wdsnap_'" +
            " AND length(\"AccountId\") BETWEEN 5 AND 200" +
            " AND length(\"DefinitionId\") BETWEEN 6 AND 200 AND substr(\"DefinitionId\", 1, 5) = 'wdef_'" +
            " AND length(\"DraftId\") BETWEEN 8 AND 200 AND substr(\"DraftId\", 1, 7) = 'wdraft_'" +
            " AND length(\"ContentHash\") = 64";

        /// <summary>
        /// Also reapplied unchanged by the SQLite rebuild only.
        /// </summary>
        private const string DraftSourceSnapshotCheck =
            "\"DraftRevision\" >= 1" +
            " AND length(\"GraphJson\") BETWEEN 2 AND 262144" +
            " AND length(\"PermissionsJson\") BETWEEN 2 AND 8000" +
            " AND length(\"ExtensionBindingsJson\") BETWEEN 2 AND 2097152" +
            " AND length(\"CreatedByPrincipalId\") BETWEEN 1 AND 200" +
            " AND length(\"CreatedByApplicationId\") BETWEEN 1 AND 200" +
            " AND length(\"AdmissionCommandId\") BETWEEN 1 AND 200" +
            " AND length(\"AdmissionFingerprint\") = 64 AND \"CreatedAt\" >= 0";

        /// <summary>
        /// Differs from the current check only in the RuntimeJson upper bound of 4000; the other
        /// four schema columns keep 8000 in both directions.
        /// </summary>
        private const string DraftSourceSchemaPreviousCheck =
            "(\"RuntimeJson\" IS NULL OR length(\"RuntimeJson\") BETWEEN 2 AND 4000)" +
            " AND (\"InstanceInputSchemaJson\" IS NULL OR length(\"InstanceInputSchemaJson\") BETWEEN 2 AND 8000)" +
            " AND (\"RunInputSchemaJson\" IS NULL OR length(\"RunInputSchemaJson\") BETWEEN 2 AND 8000)" +
            " AND (\"OutputSchemaJson\" IS NULL OR length(\"OutputSchemaJson\") BETWEEN 2 AND 8000)" +
            " AND (\"StateSchemaJson\" IS NULL OR length(\"StateSchemaJson\") BETWEEN 2 AND 8000)";

        /// <summary>
        /// Same clauses as the previous check, with RuntimeJson raised to 16384.
        /// </summary>
        private const string DraftSourceSchemaCurrentCheck =
            "(\"RuntimeJson\" IS NULL OR length(\"RuntimeJson\") BETWEEN 2 AND 16384)" +
            " AND (\"InstanceInputSchemaJson\" IS NULL OR length(\"InstanceInputSchemaJson\") BETWEEN 2 AND 8000)" +
            " AND (\"RunInputSchemaJson\" IS NULL OR length(\"RunInputSchemaJson\") BETWEEN 2 AND 8000)" +
            " AND (\"OutputSchemaJson\" IS NULL OR length(\"OutputSchemaJson\") BETWEEN 2 AND 8000)" +
            " AND (\"StateSchemaJson\" IS NULL OR length(\"StateSchemaJson\") BETWEEN 2 AND 8000)";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The SQLite branch does the guard, the rebuild and the new constraints in one batch,
            // so nothing else runs for it.
            if (IsSqlite(migrationBuilder))
            {
                RebuildSqliteTables(migrationBuilder, CurrentRuntimeJsonLimit,
                    PublishedImmutableCurrentCheck, DraftSourceSchemaCurrentCheck);
                return;
            }

            // Guards run before the constraints are replaced and inside the migration transaction,
            // so a bad row raises a named error and nothing is dropped.
            migrationBuilder.Sql(
                PostgresRuntimeJsonGuard(PublishedTable, CurrentRuntimeJsonLimit), suppressTransaction: false);
            migrationBuilder.Sql(
                PostgresRuntimeJsonGuard(DraftSourceTable, CurrentRuntimeJsonLimit), suppressTransaction: false);
            // Runs only after both guards have passed.
            ReplacePostgresChecks(migrationBuilder, PublishedImmutableCurrentCheck, DraftSourceSchemaCurrentCheck);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            if (IsSqlite(migrationBuilder))
            {
                // Rebuilding with 4000 means any RuntimeJson longer than 4000 written after Up,
                // for example one of 5000 characters, makes the guard refuse the rollback instead
                // of shortening data.
                RebuildSqliteTables(migrationBuilder, PreviousRuntimeJsonLimit,
                    PublishedImmutablePreviousCheck, DraftSourceSchemaPreviousCheck);
                return;
            }

            // The same guards with the previous limit; they must stay ahead of the constraint swap
            // for the same reason as in Up.
            migrationBuilder.Sql(
                PostgresRuntimeJsonGuard(PublishedTable, PreviousRuntimeJsonLimit), suppressTransaction: false);
            migrationBuilder.Sql(
                PostgresRuntimeJsonGuard(DraftSourceTable, PreviousRuntimeJsonLimit), suppressTransaction: false);
            ReplacePostgresChecks(migrationBuilder, PublishedImmutablePreviousCheck, DraftSourceSchemaPreviousCheck);
        }

        /// <summary>
        /// Ordinal match on the EF SQLite provider name; every other provider takes the PostgreSQL
        /// path.
        /// </summary>
        private static bool IsSqlite(MigrationBuilder migrationBuilder) =>
            string.Equals(migrationBuilder.ActiveProvider, "Microsoft.EntityFrameworkCore.Sqlite",
                StringComparison.Ordinal);

        /// <summary>
        /// Drops and re-adds each constraint under the same name. On PostgreSQL the re-add checks
        /// every existing row, so the guards are what give a clear message first.
        /// </summary>
        private static void ReplacePostgresChecks(
            MigrationBuilder migrationBuilder,
            string publishedImmutableCheck,
            string draftSourceSchemaCheck)
        {
            migrationBuilder.DropCheckConstraint(PublishedImmutableConstraint, PublishedTable);
            migrationBuilder.AddCheckConstraint(
                PublishedImmutableConstraint, PublishedTable, publishedImmutableCheck);
            migrationBuilder.DropCheckConstraint(DraftSourceSchemaConstraint, DraftSourceTable);
            migrationBuilder.AddCheckConstraint(
                DraftSourceSchemaConstraint, DraftSourceTable, draftSourceSchemaCheck);
        }

        /// <summary>
        /// Builds a DO block for one table. RAISE EXCEPTION with SQLSTATE 23514, PostgreSQL's
        /// check_violation code, aborts the block and so the migration transaction. The message
        /// names the table and limit.
        /// </summary>
        private static string PostgresRuntimeJsonGuard(string table, int limit) =>
            $"""
            DO $$
            BEGIN
                IF EXISTS (
                    SELECT 1 FROM "{table}"
                    WHERE "RuntimeJson" IS NOT NULL AND NOT (length("RuntimeJson") BETWEEN 2 AND {limit})
                ) THEN
                    RAISE EXCEPTION 'migration_refused: {table}.RuntimeJson must be 2 to {limit} characters; existing rows are never truncated'
                        USING ERRCODE = '23514';
                END IF;
            END $$;
            """;

        /// <summary>
        /// Follows the SQLite rebuild order: create a new table, copy the rows, drop the old table,
        /// rename the new one, then recreate the indexes and trigger, since DROP TABLE removes
        /// them.
        /// </summary>
        private static void RebuildSqliteTables(
            MigrationBuilder migrationBuilder,
            int runtimeJsonLimit,
            string publishedImmutableCheck,
            string draftSourceSchemaCheck)
        {
            // SQLite reports the failing constraint by name, so the name carries the message. With
            // limit 4000 it reads
            // migration_refused_workflow_vnext_published_versions_RuntimeJson_outside_2_to_4000_chars.
            var publishedGuard = SqliteGuard(
                $"migration_refused_{PublishedTable}_RuntimeJson_outside_2_to_{runtimeJsonLimit}_chars",
                PublishedTable, runtimeJsonLimit);
            // Same guard for the draft source table, checked before any table is rebuilt.
            var draftSourceGuard = SqliteGuard(
                $"migration_refused_{DraftSourceTable}_RuntimeJson_outside_2_to_{runtimeJsonLimit}_chars",
                DraftSourceTable, runtimeJsonLimit);
            var foreignKeysOffGuard = SqliteForeignKeysOffGuard();
            migrationBuilder.Sql(
                $$"""
                {{publishedGuard}}
                {{draftSourceGuard}}
                PRAGMA foreign_keys=OFF;
                {{foreignKeysOffGuard}}
                BEGIN IMMEDIATE;
                DROP TABLE IF EXISTS temp."_runtime_metadata_fk_before";
                CREATE TEMP TABLE "_runtime_metadata_fk_before" AS
                    SELECT "table" AS "Child", "parent" AS "Parent", "fkid" AS "FkId", COUNT(*) AS "Violations"
                    FROM pragma_foreign_key_check
                    GROUP BY "table", "parent", "fkid";
                CREATE TABLE "{{PublishedTable}}_runtime_expand" (
                    "Id" TEXT NOT NULL,
                    "AccountId" TEXT NOT NULL,
                    "ProjectId" TEXT NOT NULL,
                    "WorkspaceId" TEXT NOT NULL,
                    "DefinitionId" TEXT NOT NULL,
                    "VersionNumber" INTEGER NOT NULL,
                    "ContentHash" TEXT NOT NULL,
                    "Immutable" INTEGER NOT NULL,
                    "GraphJson" TEXT NOT NULL,
                    "RuntimeJson" TEXT NULL,
                    "PermissionsJson" TEXT NULL,
                    "InstanceInputSchemaJson" TEXT NULL,
                    "RunInputSchemaJson" TEXT NULL,
                    "OutputSchemaJson" TEXT NULL,
                    "StateSchemaJson" TEXT NULL,
                    "CreatedAt" BIGINT NOT NULL,
                    CONSTRAINT "PK_workflow_vnext_published_versions" PRIMARY KEY ("Id"),
                    CONSTRAINT "AK_workflow_vnext_published_versions_AccountId_Id" UNIQUE ("AccountId", "Id"),
                    CONSTRAINT "CK_workflow_vnext_published_versions_identity" CHECK ({{PublishedIdentityCheck}}),
                    CONSTRAINT "{{PublishedImmutableConstraint}}" CHECK ({{publishedImmutableCheck}}),
                    CONSTRAINT "FK_workflow_vnext_versions_definition" FOREIGN KEY ("AccountId", "DefinitionId") REFERENCES "workflow_vnext_definitions" ("AccountId", "Id") ON DELETE RESTRICT
                );
                INSERT OR ROLLBACK INTO "{{PublishedTable}}_runtime_expand" (
                    rowid, "Id", "AccountId", "ProjectId", "WorkspaceId", "DefinitionId", "VersionNumber", "ContentHash",
                    "Immutable", "GraphJson", "RuntimeJson", "PermissionsJson", "InstanceInputSchemaJson",
                    "RunInputSchemaJson", "OutputSchemaJson", "StateSchemaJson", "CreatedAt")
                SELECT
                    rowid, "Id", "AccountId", "ProjectId", "WorkspaceId", "DefinitionId", "VersionNumber", "ContentHash",
                    "Immutable", "GraphJson", "RuntimeJson", "PermissionsJson", "InstanceInputSchemaJson",
                    "RunInputSchemaJson", "OutputSchemaJson", "StateSchemaJson", "CreatedAt"
                FROM "{{PublishedTable}}";
                DROP TABLE "{{PublishedTable}}";
                ALTER TABLE "{{PublishedTable}}_runtime_expand" RENAME TO "{{PublishedTable}}";
                CREATE INDEX "IX_workflow_vnext_versions_AccountId_ContentHash"
                    ON "{{PublishedTable}}" ("AccountId", "ContentHash");
                CREATE UNIQUE INDEX "IX_workflow_vnext_versions_AccountId_DefinitionId_VersionNumber"
                    ON "{{PublishedTable}}" ("AccountId", "DefinitionId", "VersionNumber");
                CREATE TRIGGER TR_workflow_vnext_published_versions_immutable
                BEFORE UPDATE ON {{PublishedTable}}
                BEGIN
                  SELECT RAISE(ABORT, 'published_version_immutable')
                  WHERE NEW."GraphJson" IS NOT OLD."GraphJson"
                     OR NEW."ContentHash" IS NOT OLD."ContentHash"
                     OR NEW."RuntimeJson" IS NOT OLD."RuntimeJson"
                     OR NEW."PermissionsJson" IS NOT OLD."PermissionsJson"
                     OR NEW."InstanceInputSchemaJson" IS NOT OLD."InstanceInputSchemaJson"
                     OR NEW."RunInputSchemaJson" IS NOT OLD."RunInputSchemaJson"
                     OR NEW."OutputSchemaJson" IS NOT OLD."OutputSchemaJson"
                     OR NEW."StateSchemaJson" IS NOT OLD."StateSchemaJson"
                     OR NEW."Immutable" IS NOT OLD."Immutable"
                     OR NEW."VersionNumber" IS NOT OLD."VersionNumber"
                     OR NEW."DefinitionId" IS NOT OLD."DefinitionId";
                END;
                CREATE TABLE "{{DraftSourceTable}}_runtime_expand" (
                    "Id" TEXT NOT NULL,
                    "AccountId" TEXT NOT NULL,
                    "ProjectId" TEXT NOT NULL,
                    "WorkspaceId" TEXT NOT NULL,
                    "DefinitionId" TEXT NOT NULL,
                    "DraftId" TEXT NOT NULL,
                    "DraftRevision" INTEGER NOT NULL,
                    "ContentHash" TEXT NOT NULL,
                    "GraphJson" TEXT NOT NULL,
                    "RuntimeJson" TEXT NULL,
                    "PermissionsJson" TEXT NOT NULL,
                    "InstanceInputSchemaJson" TEXT NULL,
                    "RunInputSchemaJson" TEXT NULL,
                    "OutputSchemaJson" TEXT NULL,
                    "StateSchemaJson" TEXT NULL,
                    "ExtensionBindingsJson" TEXT NOT NULL,
                    "CreatedByPrincipalId" TEXT NOT NULL,
                    "CreatedByApplicationId" TEXT NOT NULL,
                    "AdmissionCommandId" TEXT NOT NULL,
                    "AdmissionFingerprint" TEXT NOT NULL,
                    "CreatedAt" BIGINT NOT NULL,
                    CONSTRAINT "PK_workflow_vnext_draft_execution_sources" PRIMARY KEY ("Id"),
                    CONSTRAINT "AK_workflow_vnext_draft_execution_sources_AccountId_Id" UNIQUE ("AccountId", "Id"),
                    CONSTRAINT "CK_workflow_vnext_draft_execution_sources_identity" CHECK ({{DraftSourceIdentityCheck}}),
                    CONSTRAINT "CK_workflow_vnext_draft_execution_sources_snapshot" CHECK ({{DraftSourceSnapshotCheck}}),
                    CONSTRAINT "{{DraftSourceSchemaConstraint}}" CHECK ({{draftSourceSchemaCheck}}),
                    CONSTRAINT "FK_workflow_vnext_draft_execution_sources_draft" FOREIGN KEY ("AccountId", "DraftId", "DefinitionId") REFERENCES "workflow_vnext_drafts" ("AccountId", "Id", "DefinitionId") ON DELETE RESTRICT
                );
                INSERT OR ROLLBACK INTO "{{DraftSourceTable}}_runtime_expand" (
                    rowid, "Id", "AccountId", "ProjectId", "WorkspaceId", "DefinitionId", "DraftId", "DraftRevision",
                    "ContentHash", "GraphJson", "RuntimeJson", "PermissionsJson", "InstanceInputSchemaJson",
                    "RunInputSchemaJson", "OutputSchemaJson", "StateSchemaJson", "ExtensionBindingsJson",
                    "CreatedByPrincipalId", "CreatedByApplicationId", "AdmissionCommandId", "AdmissionFingerprint", "CreatedAt")
                SELECT
                    rowid, "Id", "AccountId", "ProjectId", "WorkspaceId", "DefinitionId", "DraftId", "DraftRevision",
                    "ContentHash", "GraphJson", "RuntimeJson", "PermissionsJson", "InstanceInputSchemaJson",
                    "RunInputSchemaJson", "OutputSchemaJson", "StateSchemaJson", "ExtensionBindingsJson",
                    "CreatedByPrincipalId", "CreatedByApplicationId", "AdmissionCommandId", "AdmissionFingerprint", "CreatedAt"
                FROM "{{DraftSourceTable}}";
                DROP TABLE "{{DraftSourceTable}}";
                ALTER TABLE "{{DraftSourceTable}}_runtime_expand" RENAME TO "{{DraftSourceTable}}";
                CREATE UNIQUE INDEX "IX_workflow_vnext_draft_execution_sources_AccountId_CreatedByPrincipalId_AdmissionCommandId"
                    ON "{{DraftSourceTable}}" ("AccountId", "CreatedByPrincipalId", "AdmissionCommandId");
                CREATE INDEX "IX_workflow_vnext_draft_execution_sources_AccountId_DefinitionId_DraftId_DraftRevision"
                    ON "{{DraftSourceTable}}" ("AccountId", "DefinitionId", "DraftId", "DraftRevision");
                CREATE INDEX "IX_workflow_vnext_draft_execution_sources_AccountId_DraftId_DefinitionId"
                    ON "{{DraftSourceTable}}" ("AccountId", "DraftId", "DefinitionId");
                DROP TABLE IF EXISTS temp."_runtime_metadata_fk_guard";
                CREATE TEMP TABLE "_runtime_metadata_fk_guard" (
                    "Valid" INTEGER NOT NULL CONSTRAINT "migration_refused_runtime_metadata_rebuild_introduced_foreign_key_violations" CHECK ("Valid" = 1));
                INSERT OR ROLLBACK INTO "_runtime_metadata_fk_guard" ("Valid")
                SELECT CASE WHEN EXISTS (
                    SELECT "table", "parent", "fkid", COUNT(*) FROM pragma_foreign_key_check GROUP BY "table", "parent", "fkid"
                    EXCEPT
                    SELECT "Child", "Parent", "FkId", "Violations" FROM "_runtime_metadata_fk_before"
                ) THEN 0 ELSE 1 END;
                DROP TABLE "_runtime_metadata_fk_guard";
                DROP TABLE "_runtime_metadata_fk_before";
                COMMIT;
                PRAGMA foreign_keys=ON;
                """, suppressTransaction: true);
        }

        /// <summary>
        /// SQLite has no standalone RAISE, so a temp table whose CHECK demands 1 acts as an
        /// assertion: inserting 0 fails with the constraint name. The plain INSERT runs before
        /// BEGIN IMMEDIATE, so there is nothing to roll back. DROP IF EXISTS clears a leftover from
        /// an earlier failed run on the same connection. The final DROP frees the shared name for
        /// the next guard.
        /// </summary>
        private static string SqliteGuard(string name, string table, int runtimeJsonLimit) =>
            $"""
            DROP TABLE IF EXISTS temp."_runtime_metadata_guard";
            CREATE TEMP TABLE "_runtime_metadata_guard" (
                "Valid" INTEGER NOT NULL CONSTRAINT "{name}" CHECK ("Valid" = 1));
            INSERT INTO "_runtime_metadata_guard" ("Valid")
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM "{table}"
                WHERE "RuntimeJson" IS NOT NULL AND NOT (length("RuntimeJson") BETWEEN 2 AND {runtimeJsonLimit})
            ) THEN 0 ELSE 1 END;
            DROP TABLE "_runtime_metadata_guard";
            """;

        private static string SqliteForeignKeysOffGuard() =>
            """
            DROP TABLE IF EXISTS temp."_runtime_metadata_guard";
            CREATE TEMP TABLE "_runtime_metadata_guard" (
                "Valid" INTEGER NOT NULL CONSTRAINT "migration_refused_foreign_keys_still_enforced_for_runtime_metadata_rebuild" CHECK ("Valid" = 1));
            INSERT INTO "_runtime_metadata_guard" ("Valid")
            SELECT CASE WHEN EXISTS (SELECT 1 FROM pragma_foreign_keys WHERE "foreign_keys" <> 0) THEN 0 ELSE 1 END;
            DROP TABLE "_runtime_metadata_guard";
            """;
    }
}
