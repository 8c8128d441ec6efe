/*
 * Reverses the draft-run log migration on the workflow_vnext_log_records table. It first aborts if
 * any row was logged from a draft snapshot, so no such rows are discarded along with the columns
 * that record their source. On SQLite, which cannot drop constraints or change nullability in
 * place, it rebuilds the table: it creates a copy with the older columns, copies the rows, drops
 * the original, renames the copy, then recreates the indexes and the update-blocking trigger. On
 * any other provider it drops the foreign key, the index, both check constraints and the two
 * source columns directly, makes VersionId and InstanceId required again and restores the identity
 * check.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations
{
    public partial class AddWorkflowVNextDraftRunLogs : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The guard runs before any schema change, so a failure leaves the table as it was.
            // The temp table only accepts Valid = 1; when a 'draft-snapshot' row exists the SELECT
            // yields 0, the insert breaks the CHECK and the whole migration aborts. When no such
            // row exists it inserts 1, and the temp table is then dropped.
            migrationBuilder.Sql(
                """
                CREATE TEMP TABLE _workflow_vnext_log_downgrade_guard
                    (Valid INTEGER NOT NULL CHECK (Valid = 1));
                INSERT INTO _workflow_vnext_log_downgrade_guard (Valid)
                SELECT CASE WHEN EXISTS (
                    SELECT 1
                    FROM "workflow_vnext_log_records"
                    WHERE "ExecutionSourceKind" = 'draft-snapshot'
                ) THEN 0 ELSE 1 END;
                DROP TABLE _workflow_vnext_log_downgrade_guard;
                """,
                suppressTransaction: false);

            // The provider name is matched exactly, and every other provider takes the in-place
            // branch below.
            if (ActiveProvider == "Microsoft.EntityFrameworkCore.Sqlite")
            {
                // The copy omits ExecutionSourceKind and ExecutionSourceId and declares VersionId
                // and InstanceId NOT NULL. Every copied row must therefore hold non-null values in
                // both columns.
                migrationBuilder.CreateTable(
                    name: "__workflow_vnext_log_records_downgrade",
                    columns: table => new
                    {
                        Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                        AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                        ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                        WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                        ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                        DefinitionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                        VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                        InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                        RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                        NodeId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                        AttemptId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                        AttemptNumber = table.Column<int>(type: "INTEGER", nullable: true),
                        CorrelationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                        CausationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                        Level = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                        Source = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                        EventKind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                        Message = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                        FieldsJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                        Redaction = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                        Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                        CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                        ExpiresAt = table.Column<long>(type: "BIGINT", nullable: false),
                        DueAt = table.Column<long>(type: "BIGINT", nullable: true)
                    },
                    constraints: table =>
                    {
                        // The constraint keeps the original table's name, so it still matches once
                        // the copy is renamed.
                        table.PrimaryKey("PK_workflow_vnext_log_records", x => x.Id);
                        // Each minimum length is the prefix length plus one: 'wlog_' is 5
                        // characters so Id needs at least 6, and 'winst_' is 6 so InstanceId needs
                        // at least 7. An Id of exactly 'wlog_' fails the check.
                        table.CheckConstraint("CK_workflow_vnext_log_records_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wlog_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_'");
                    });

                // Columns are listed by name on both sides, so column order does not matter and
                // the two source columns are left behind.
                migrationBuilder.Sql(
                    """
                    INSERT INTO "__workflow_vnext_log_records_downgrade" (
                        "Id", "AccountId", "ProjectId", "WorkspaceId", "ApplicationId", "DefinitionId",
                        "VersionId", "InstanceId", "RunId", "NodeId", "AttemptId", "AttemptNumber",
                        "CorrelationId", "CausationId", "Level", "Source", "EventKind", "Message",
                        "FieldsJson", "Redaction", "Sequence", "CreatedAt", "ExpiresAt", "DueAt")
                    SELECT
                        "Id", "AccountId", "ProjectId", "WorkspaceId", "ApplicationId", "DefinitionId",
                        "VersionId", "InstanceId", "RunId", "NodeId", "AttemptId", "AttemptNumber",
                        "CorrelationId", "CausationId", "Level", "Source", "EventKind", "Message",
                        "FieldsJson", "Redaction", "Sequence", "CreatedAt", "ExpiresAt", "DueAt"
                    FROM "workflow_vnext_log_records";
                    """,
                    suppressTransaction: false);

                // Dropping the original also removes its indexes and trigger. They are recreated
                // below, after the rename, so they attach to the final table name.
                migrationBuilder.DropTable(name: "workflow_vnext_log_records");
                migrationBuilder.RenameTable(
                    name: "__workflow_vnext_log_records_downgrade",
                    newName: "workflow_vnext_log_records");

                // Unique, so two records in the same run of one account cannot share a Sequence. A
                // duplicate in the copied data would make this step fail.
                migrationBuilder.CreateIndex(
                    name: "IX_workflow_vnext_log_records_AccountId_RunId_Sequence",
                    table: "workflow_vnext_log_records",
                    columns: new[] { "AccountId", "RunId", "Sequence" },
                    unique: true);
                // Id is appended after CreatedAt, so records created at the same instant still
                // have a fixed order within the index.
                migrationBuilder.CreateIndex(
                    name: "IX_workflow_vnext_log_records_AccountId_InstanceId_CreatedAt",
                    table: "workflow_vnext_log_records",
                    columns: new[] { "AccountId", "InstanceId", "CreatedAt", "Id" });
                migrationBuilder.CreateIndex(
                    name: "IX_workflow_vnext_log_records_AccountId_ExpiresAt",
                    table: "workflow_vnext_log_records",
                    columns: new[] { "AccountId", "ExpiresAt" });
                migrationBuilder.CreateIndex(
                    name: "IX_workflow_vnext_log_records_AccountId_Level_CreatedAt",
                    table: "workflow_vnext_log_records",
                    columns: new[] { "AccountId", "Level", "CreatedAt" });
                // Any UPDATE on a row aborts with 'log_record_immutable', so rows can only be
                // inserted or deleted. The trigger is created last, after the copy has finished
                // inserting rows.
                migrationBuilder.Sql(
                    """
                    CREATE TRIGGER TR_workflow_vnext_log_records_immutable
                    BEFORE UPDATE ON workflow_vnext_log_records
                    BEGIN
                        SELECT RAISE(ABORT, 'log_record_immutable');
                    END;
                    """,
                    suppressTransaction: false);
            }
            else
            {
                // The foreign key is dropped first because it depends on the source columns
                // removed below.
                migrationBuilder.DropForeignKey(
                    name: "FK_workflow_vnext_log_records_run_source",
                    table: "workflow_vnext_log_records");
                // The index includes both source columns, so it has to go before they are dropped.
                migrationBuilder.DropIndex(
                    name: "IX_workflow_vnext_log_records_AccountId_RunId_ExecutionSourceKind_ExecutionSourceId",
                    table: "workflow_vnext_log_records");
                // This check refers to the source columns and would block dropping them.
                migrationBuilder.DropCheckConstraint(
                    name: "CK_workflow_vnext_log_records_execution_source",
                    table: "workflow_vnext_log_records");
                // The identity check covers InstanceId, so it is dropped before that column is
                // altered and added again afterward.
                migrationBuilder.DropCheckConstraint(
                    name: "CK_workflow_vnext_log_records_identity",
                    table: "workflow_vnext_log_records");
                migrationBuilder.DropColumn(name: "ExecutionSourceId", table: "workflow_vnext_log_records");
                migrationBuilder.DropColumn(name: "ExecutionSourceKind", table: "workflow_vnext_log_records");
                // The empty default is what EF Core requires when a column is switched to NOT
                // NULL.
                migrationBuilder.AlterColumn<string>(
                    name: "VersionId",
                    table: "workflow_vnext_log_records",
                    type: "TEXT", maxLength: 200, nullable: false, defaultValue: "",
                    oldClrType: typeof(string), oldType: "TEXT", oldMaxLength: 200, oldNullable: true);
                migrationBuilder.AlterColumn<string>(
                    name: "InstanceId",
                    table: "workflow_vnext_log_records",
                    type: "TEXT", maxLength: 200, nullable: false, defaultValue: "",
                    oldClrType: typeof(string), oldType: "TEXT", oldMaxLength: 200, oldNullable: true);
                // This is the same predicate the SQLite branch sets, so both providers end with
                // one identity rule.
                migrationBuilder.AddCheckConstraint(
                    name: "CK_workflow_vnext_log_records_identity",
                    table: "workflow_vnext_log_records",
                    sql: "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wlog_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_'");
            }
        }
    }
}
